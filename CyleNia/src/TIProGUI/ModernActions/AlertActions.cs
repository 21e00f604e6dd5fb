using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.ModernActions
{
    // One alert window's actions: what it plays or pops up when alerts, fills or trade
    // events arrive, the words it speaks, and how the settings are saved.
    public sealed class AlertActions
    {
        readonly AlertActionsFor _kind;
        readonly Func<string> _windowName;
        readonly Func<AlertRowV2, string> _strategyName;

        // The window's name, as the templates' WINDOW_NAME tag gets it.
        public string WindowName
        {
            get
            {
                // An empty name when no name source was given or it returns null.
                return _windowName?.Invoke() ?? "";
            }
        }

        // Whether the window is docked; a docked window does not pop up.
        public Func<bool> Docked { get; set; } = () => false;

        public AlertActions(Form owner, AlertActionsFor kind, Func<string> windowName,
                Func<AlertRowV2, string> strategyName = null)
        {
            _kind = kind;
            _windowName = windowName;
            _strategyName = strategyName;
            Settings = new Actions(owner);
            // The construction default; Load and a failed load set it again.
            Settings.VerboseTextToSpeech = DefaultVerbose;
        }

        // The default each window ships with: only the strategy trade window speaks the
        // whole text.
        public bool DefaultVerbose
        {
            get
            {
                return _kind == AlertActionsFor.AiTrade;
            }
        }

        // Every setting the card shows and the dialog shares.
        public Actions Settings
        {
            get;
        }

        public AlertActionsFor Kind
        {
            get
            {
                return _kind;
            }
        }

        // Where the spoken words go instead of the settings' own playback, when set.
        public Action<List<string>> Player
        {
            get;
            set;
        }

        // True when the settings say something.
        public bool InUse
        {
            get
            {
                return Settings.InUse();
            }
        }

        // What the card's Playback box says.
        public string Summary
        {
            get
            {
                return ActionsCardRules.Summary(Settings, Docked(), AlertActionTexts.Noun(_kind));
            }
        }

        // Whether the actions would change anything.
        public bool IsLit
        {
            get
            {
                return ActionsCardRules.IsLit(Settings, Docked());
            }
        }

        // Announces the rows, one sentence each. Returns how many were spoken; when the
        // announcement fails it is logged and nothing is counted.
        public int OnLiveAlerts(IReadOnlyList<AlertRowV2> rows)
        {
            if (rows == null || rows.Count == 0 || !Settings.InUse())
                return 0;
            // Kept so the pop-up setting can be put back after a docked announcement.
            bool popUp = Settings.ShowWindow;
            try
            {
                // Texts are built before ShowWindow is touched, so a failure here never leaves the
                // setting changed.
                List<string> said = rows.Select(TextFor).ToList();
                // A docked window must not pop up, so the pop-up is turned off for this
                // announcement only.
                if (Docked())
                    Settings.ShowWindow = false;
                try
                {
                    Action<List<string>> player = Player;
                    if (player != null)
                        player(said);
                    else
                        Settings.Perform(said);
                }
                finally
                {
                    // Restored even when playback throws, so the saved settings never keep the
                    // docked override.
                    Settings.ShowWindow = popUp;
                }
                return said.Count;
            }
            catch (Exception exception)
            {
                // Any failure is logged and counted as nothing spoken; it never reaches the
                // caller.
                LogLine("AlertActions - could not announce " + rows.Count + " alert(s): "
                    + exception.GetType().Name + ": " + exception.Message);
                return 0;
            }
        }

        // An execution order has just filled. Said only when the window's actions are on.
        // Returns whether anything was announced.
        public bool AnnounceExecution(string direction, string symbol, double price)
        {
            if (!Settings.InUse())
                return false;
            bool popUp = Settings.ShowWindow;
            try
            {
                List<string> said = new List<string> { Say(AlertActionTexts.ExecutionRules(
                    direction, symbol, price, WindowName)) };
                if (Docked())
                    Settings.ShowWindow = false;
                try
                {
                    Action<List<string>> player = Player;
                    if (player != null)
                        player(said);
                    else
                        Settings.Perform(said);
                }
                finally
                {
                    Settings.ShowWindow = popUp;
                }
                return true;
            }
            catch (Exception exception)
            {
                LogLine("AlertActions - could not announce a fill of " + symbol + ": "
                    + exception.GetType().Name + ": " + exception.Message);
                return false;
            }
        }

        // The strategy trade events, one line each, said while the window's actions are on;
        // docked, the pop-up is set aside for the announcement only. Returns how many lines
        // were spoken.
        public int AnnounceTrades(IReadOnlyList<Dictionary<string, string>> events)
        {
            if (events == null || events.Count == 0 || !Settings.InUse())
                return 0;
            bool popUp = Settings.ShowWindow;
            try
            {
                // Each event's dictionary is used directly as the template rules, so its keys name
                // the tags it can fill.
                List<string> said = events.Select(Say).ToList();
                if (Docked())
                    Settings.ShowWindow = false;
                try
                {
                    Action<List<string>> player = Player;
                    if (player != null)
                        player(said);
                    else
                        Settings.Perform(said);
                }
                finally
                {
                    Settings.ShowWindow = popUp;
                }
                return said.Count;
            }
            catch (Exception exception)
            {
                LogLine("AlertActions - could not announce " + events.Count + " trade event(s): "
                    + exception.GetType().Name + ": " + exception.Message);
                return 0;
            }
        }

        // What is said about one alert row.
        public string TextFor(AlertRowV2 row)
        {
            // A row without its data cannot fill the rules, so only the symbol, or empty text, is
            // said.
            if (row.Source == null)
            {
                // A row without its data — the symbol alone still has to say something.
                return row.Symbol ?? "";
            }
            return Say(AlertActionTexts.Rules(row.Source, row.AlertName, WindowName, _strategyName?.Invoke(row), _kind));
        }

        // Fills the window's template from the rules; when that fails, the symbol is said.
        string Say(Dictionary<string, string> rules)
        {
            try
            {
                return Settings.GetTextToSpeak(AlertActionTexts.Template(_kind), rules);
            }
            catch (Exception exception)
            {
                LogLine("AlertActions - the speech template could not be filled in: "
                    + exception.GetType().Name + ": " + exception.Message);
                // Throws if the rules have no SYMBOL entry; every rules builder in this code adds
                // one.
                return rules["SYMBOL"];
            }
        }

        // Set once the actions were chosen, by Adopt or by a saved ACTIONS element, so Save
        // writes them even where they equal the defaults.
        bool _chosen;

        public void Adopt(Actions chosen)
        {
            Settings.CopyFrom(chosen);
            _chosen = true;
        }

        public void Load(XmlNode description)
        {
            if (description == null)
                return;
            try
            {
                // Loading replaces the current settings with what was saved.
                Settings.Load(description);
                // Only when this window was saved without any actions does it take the default.
                if (description.SelectSingleNode("ACTIONS") == null)
                    Settings.VerboseTextToSpeech = DefaultVerbose;
                else
                    _chosen = true;
            }
            catch (Exception exception)
            {
                LogLine("AlertActions - the saved actions could not be read, the window has none: "
                    + exception.GetType().Name + ": " + exception.Message);
                // After a failed read the settings go back to a fresh set, not half of what was
                // read.
                Settings.CopyFrom(new Actions(null));
                Settings.VerboseTextToSpeech = DefaultVerbose;
            }
        }

        // Untouched actions that were never chosen leave no record.
        public void Save(XmlNode description)
        {
            // A window that never chose actions and still has the defaults writes nothing, keeping
            // the description unchanged.
            if (!_chosen && ActionsCardRules.IsUntouched(Settings, DefaultVerbose))
                return;
            Settings.Save(description);
        }

        // The same settings in and out as the inner XML of a WINDOW element.
        public string SaveToText()
        {
            XmlDocument document = new XmlDocument();
            XmlElement representation = document.CreateElement("WINDOW");
            document.AppendChild(representation);
            Save(representation);
            // Only the children are returned, without the WINDOW wrapper that LoadFromText adds
            // back.
            return representation.InnerXml;
        }

        public void LoadFromText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            try
            {
                XmlDocument document = new XmlDocument();
                // The text is wrapped in a WINDOW element to match what SaveToText strips.
                document.LoadXml("<WINDOW>" + text + "</WINDOW>");
                Load(document.DocumentElement);
            }
            catch (Exception exception)
            {
                LogLine("AlertActions - the saved actions could not be read, the window has none: "
                    + exception.GetType().Name + ": " + exception.Message);
                Settings.CopyFrom(new Actions(null));
                Settings.VerboseTextToSpeech = DefaultVerbose;
            }
        }

        // Where a failure of ours is written.
        public static Action<string> LogLine = (line) =>
        {
            try
            {
                // Logging failures are swallowed, so a broken log never breaks an announcement.
                SupportUploadLogger.Log(line);
            }
            catch (Exception)
            {
            }
        };
    }
}
