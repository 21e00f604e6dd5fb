using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.TIProGUI.AssistantV2;

namespace CyleNia.TIProGUI.ModernConfig
{
    // What one question headed for the ASK box came back as.
    //
    // Failures come back as a flag rather than exception text, and "said"
    // comes ALREADY CLIPPED with any link markers stripped, so a window
    // never re-strips or re-clips a chat reply before storing it as a
    // caption.
    public sealed class InlineAnswer
    {
        public string Config;    // proposed config, or null
        public string Name;      // proposed name, or null
        public string Said;      // assistant's reply, clipped, markers gone
        public bool Failed;      // the question did not get an answer
    }

    // How one configuration window asks the assistant a question inside
    // its own fixed box, and what that question came back as.
    //
    // Unlike ConfigAssistantCover there is NO CHAT UI here: no ChatPage,
    // no card, no cover, no widened window. One line goes out, one answer
    // comes back.
    public sealed class ConfigInlineAsk : IConfigInlineAsk
    {
        private readonly ConfigurationType _kind;
        private readonly AssistantController _controller;
        private readonly Dispatcher _ui;

        // Whether the questions this asks are read as changes to the window
        // they are asked of. Decided per question in Ask, because one box has
        // one controller and the same person moves between saying what they
        // want and changing the setup in front of them.
        private bool _refinement;

        public ConfigInlineAsk(ConfigurationType kind, Func<string> currentSetup,
            IAssistantServer server = null, Dispatcher ui = null)
        {
            // Only TopList and AlertWindow are kept, so the kind check in Read compares against
            // one of these two.
            _kind = kind == ConfigurationType.TopList
                ? ConfigurationType.TopList
                : ConfigurationType.AlertWindow;   // MultiStrategy names as an alert window
            _ui = ui ?? Dispatcher.CurrentDispatcher;
            _controller = new AssistantController(
                server ?? new HttpAssistantServer(null, null),
                AssistantProfile.ForConfiguration(_kind),
                run => _ui.BeginInvoke(run),
                // Asked here once a question counts as a change, so a word
                // like "only" cannot redraw a window that has ignored it until now.
                () => _refinement && currentSetup != null ? currentSetup() : null);
        }

        // Subsequent lines that amend rather than restart.
        public static bool IsRefinement(string words)
        {
            return !string.IsNullOrEmpty(words) && Refinement.IsMatch(words);
        }

        public const string ForThisWindow = "Change this window's setup, and set it up now instead of explaining: ";

        // Asks one question. `done` runs on the UI thread when the reply
        // lands. forThisWindow reads the words as an instruction against the
        // setup in front of the person rather than a request to be answered.
        public void Ask(string words, Action<InlineAnswer> done, bool forThisWindow = false)
        {
            // Set before SendAsync so the setup callback sees this question's reading, not the
            // previous one's.
            _refinement = forThisWindow || IsRefinement(words);
            Log("asked: " + Clip(words, 300) + " | about this window " + forThisWindow
                + ", read as a change to it " + _refinement + ", kind " + _kind);
            _controller.SendAsync(forThisWindow ? ForThisWindow + words : words)
                .ContinueWith(_ => _ui.BeginInvoke(new Action(() => done(Read()))));
        }

        // Reads the controller's result. Prefers a setup; falls back to the
        // conversational reply (clipped, markers stripped) that explained
        // the question instead of proposing one.
        private InlineAnswer Read()
        {
            // Only the newest assistant message is read, so the answer is whatever that message
            // holds when the reply lands.
            var answer = _controller.Messages.LastOrDefault(
                m => m.Role == AssistantRole.Assistant);

            LogAnswer(answer);

            // A reply still streaming counts as failed, just as an error or a stop does.
            if (answer == null || answer.Status == AssistantMessageStatus.Error
                || answer.Status == AssistantMessageStatus.Stopped
                || answer.Status == AssistantMessageStatus.Streaming)
                return new InlineAnswer { Failed = true };

            var setup = answer.Setup;
            if (setup != null && !string.IsNullOrWhiteSpace(setup.Config))
            {
                // A window only ever builds its own kind.
                if (setup.Kind.HasValue && setup.Kind.Value != _kind)
                    return new InlineAnswer
                    {
                        Said = "That came back as " + AssistantLink.DescribeWithArticle(setup.Kind.Value)
                              + ", and this is " + AssistantLink.DescribeWithArticle(_kind) + ". Try saying it again."
                    };
                return new InlineAnswer { Config = setup.Config.Trim(), Name = setup.Name };
            }

            // No setup: show the conversational reply, clipped and stripped.
            var said = Sentences(answer.Text, 2);
            if (!string.IsNullOrEmpty(said))
                return new InlineAnswer { Said = said };

            return new InlineAnswer
            {
                Said = "The assistant had nothing to set up for that. Try saying it another way."
            };
        }

        // Diagnostic. The text that actually reached the server, and what came
        // back, so the next failure is one log away rather than a guessing game.
        private static void LogAnswer(AssistantMessage answer)
        {
            if (answer == null) { Log("answer: none"); return; }
            var setup = answer.Setup;
            Log("answer: service " + answer.Service + ", status " + answer.Status
                + " | sent: " + Clip(answer.SentText, 400)
                + " | setup: " + (setup == null ? "none"
                    : "name " + Clip(setup.Name, 80) + ", kind " + setup.Kind
                      + ", config " + Clip(setup.Config, 600))
                + " | said: " + Clip(answer.Text, 200));
        }

        // Never throws, never asks anything of the logger itself.
        private static void Log(string what)
        {
            try { SupportUploadLogger.Log("ConfigInlineAsk - " + what); }
            catch (Exception) { }
        }

        private static string Clip(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Runs of whitespace, line breaks included, fold to one space so each log entry stays
            // on one line.
            var single = Regex.Replace(text, @"\s+", " ").Trim();
            return single.Length <= max ? single : single.Substring(0, max) + "...";
        }

        // The first `count` sentences with any [text](url) markers reduced to
        // their label, clipped for the caption slot. Test-facing so the
        // transform can be exercised without a server.
        public static string Sentences(string text, int count)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            // Markdown links lose their address first, then bold and code marks are dropped,
            // before sentences are counted.
            var noLinks = MarkdownLink.Replace(text, "$1").Replace("**", "").Replace("`", "");
            var compact = Regex.Replace(noLinks, @"\s+", " ").Trim();
            // The split happens only after ., ! or ? followed by space, so text with no such
            // ending counts as one sentence.
            var parts = Regex.Split(compact, @"(?<=[.!?])\s+");
            var joined = string.Join(" ", parts.Take(count));
            // For example a 350-character join keeps 297 characters, trimmed, plus "...", never
            // more than 300 in all.
            return joined.Length <= 300 ? joined : joined.Substring(0, 297).TrimEnd() + "...";
        }

        private static readonly Regex Refinement = new Regex(
            @"^\s*(only|just|add|also|remove|drop|take|without|except|exclude|fewer|less|more|make|change|tighter|looser|raise|lower|and|but|same)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex MarkdownLink = new Regex(
            @"\[([^\]]*)\]\([^)]*\)", RegexOptions.Compiled);
    }
}
