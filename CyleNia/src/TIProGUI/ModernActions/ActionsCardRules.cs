using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CyleNia.TIProSpeechManager;

namespace CyleNia.TIProGUI.ModernActions
{
    // The Actions card's answers about a window's sound and pop-up settings, shared by the
    // dialog and the card so they cannot disagree.
    public static class ActionsCardRules
    {
        // What the card says when neither a sound nor a pop-up is on.
        public const string Idle = "Play a sound or voice, or pop this window up, when an alert arrives";

        public static string Label(SoundType type)
        {
            switch (type)
            {
                case SoundType.Beep:
                    return "Beep";
                case SoundType.Asterisk:
                    return "Asterisk";
                case SoundType.Exclamation:
                    return "Exclamation";
                case SoundType.Stop:
                    return "Stop";
                case SoundType.Question:
                    return "Question";
                case SoundType.TextToSpeech:
                    return "Voice";
                default:
                    // Any type not listed, Custom included, is shown as a sound file.
                    return "Sound file";
            }
        }

        // Overrides for the two switches; unset, the switches are read from the configuration.
        public static bool? VoiceAllowedOverride;
        public static bool? FileAllowedOverride;

        public static bool VoiceAllowed
            => VoiceAllowedOverride ?? SwitchOn("TEXTTOSPEECH");
        public static bool FileAllowed
            => FileAllowedOverride ?? SwitchOn("CUSTOMSOUNDS");

        static bool SwitchOn(string name)
        {
            try
            {
                // Reads SOUNDS/PHRASES/<name> ENABLED from the configuration, true when absent.
                return XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(
                    XML.XmlHelper.Node(GuiEnvironment.XmlConfig, "SOUNDS"),
                    "PHRASES"), name), "ENABLED", true);
            }
            catch (Exception)
            {
                // An unreadable configuration leaves the choice allowed.
                return true;
            }
        }

        // The choices the card offers, with the current one appended when it is no longer
        // allowed: the control must be able to show what is saved.
        public static IReadOnlyList<SoundType> Choices(SoundType current)
        {
            // The card's order, minus voice or file where they are switched off.
            List<SoundType> choices = Order.Where(type =>
                (type != SoundType.TextToSpeech || VoiceAllowed)
                && (type != SoundType.Custom || FileAllowed)).ToList();
            if (!choices.Contains(current))
                choices.Add(current);
            return choices;
        }

        public static bool ShowsVoice(SoundType type)
        {
            return type == SoundType.TextToSpeech;
        }

        public static bool ShowsFile(SoundType type)
        {
            return type == SoundType.Custom;
        }

        public static bool ShowsVolume(SoundType type)
        {
            return type == SoundType.Custom || type == SoundType.TextToSpeech;
        }

        public static bool ShowsBalance(SoundType type)
        {
            return type == SoundType.Custom;
        }

        public static readonly SoundType[] Order = new[]
        {
            SoundType.Beep,
            SoundType.Asterisk,
            SoundType.Exclamation,
            SoundType.Stop,
            SoundType.TextToSpeech,
            SoundType.Custom
        };

        public static IReadOnlyList<VoiceGender> Voices(VoiceGender current)
        {
            // The current gender is appended when it is not one of the two offered.
            List<VoiceGender> voices = new List<VoiceGender> { VoiceGender.NotSet, VoiceGender.Male };
            if (!voices.Contains(current))
                voices.Add(current);
            return voices;
        }

        public static string BalanceText(int balance)
        {
            // Clamped to 0..100: 30 gives "70% left, 30% right", 50 gives "Centered".
            balance = Math.Max(0, Math.Min(100, balance));
            if (balance == 50)
                return "Centered";
            return (100 - balance) + "% left, " + balance + "% right";
        }

        public static string FileText(string path, string defaultPath)
        {
            if (string.IsNullOrWhiteSpace(path))
                path = defaultPath;
            if (string.IsNullOrWhiteSpace(path))
                return "The default sound";
            string file;
            try
            {
                file = Path.GetFileName(path);
            }
            catch (ArgumentException)
            {
                file = path;                       // too malformed to parse; show it whole
            }
            if (string.IsNullOrEmpty(file))
                file = path;                       // drive or share root: nothing to factor out
            // The default mark appears only when the path equals the non-blank default, compared
            // without case.
            return !string.IsNullOrWhiteSpace(defaultPath) &&
                string.Equals(path, defaultPath, StringComparison.OrdinalIgnoreCase)
                ? file + " (the default)"
                : file;
        }

        // What is on, in the operator's words. "noun" is what an alert is called in the
        // window's own language.
        public static string Summary(Actions actions, bool docked, string noun = "alert")
        {
            List<string> on = new List<string>();
            if (actions.PlaySound)
                on.Add(SoundSummary(actions, noun));
            // Docked windows never pop up, so the pop-up is not reported for them.
            if (actions.ShowWindow && !docked)
                on.Add("pops up");
            return on.Count == 0 ? Idle : "On: " + string.Join(", ", on);
        }

        // Whether the settings change anything.
        public static bool IsLit(Actions actions, bool docked)
        {
            // Matches Summary: lit exactly when Summary says something other than Idle.
            return actions.PlaySound || (actions.ShowWindow && !docked);
        }

        static string SoundSummary(Actions actions, string noun)
        {
            switch (actions.SoundType)
            {
                case SoundType.TextToSpeech:
                    return (actions.VerboseTextToSpeech ? "says the whole " + noun : "says the symbol")
                        + " (" + actions.VoiceGender.ToString().ToLowerInvariant() + " voice)";
                case SoundType.Custom:
                    return string.IsNullOrWhiteSpace(actions.SoundFile)
                        ? "plays the default sound"
                        : "plays " + FileText(actions.SoundFile, null);
                default:
                    return "plays " + Label(actions.SoundType);
            }
        }

        // Whether the actions are still at their defaults, so that saving can leave them out.
        public static bool IsUntouched(Actions actions, bool verboseByDefault = false)
            => !actions.PlaySound
                && !actions.ShowWindow
                && (actions.SoundType == SoundType.Beep ||
                    (actions.SoundType == SoundType.Custom && string.IsNullOrEmpty(actions.SoundFile)))
                && actions.Volume == 75 && actions.Balance == 50
                && actions.VerboseTextToSpeech == verboseByDefault
                && actions.VoiceGender == VoiceGender.NotSet;
    }
}
