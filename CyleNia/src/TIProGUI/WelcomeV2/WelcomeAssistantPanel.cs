/*
 * Lets the Welcome page ask the real-time assistant questions and open the window setups it
 * returns. Questions go through Ask to an AssistantController whose callbacks are queued on the UI
 * dispatcher. A setup reaches Raise by two paths: OnSetupFound when the controller finds one in an
 * answer, and OnSetupActivated when the user picks one on the face. Both paths first pass CanOpen.
 * Raise then hands the kind and config to SetupRequested, and the face is told about the opened
 * window only when that succeeds.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Threading;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.TIProGUI.AssistantV2;
using CyleNia.TIProGUI.AssistantV2.Holly;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.TIProGUI.WelcomeV2;

namespace CyleNia.TIProGUI.WelcomeV2
{
    /// <summary>
    /// The Welcome page's own panel of the real-time assistant.
    /// Only alert and multi-window setups can be opened from here; anything else is offered as a copy.
    /// </summary>
    public sealed class WelcomeAssistantPanel : IWelcomeAssistant, IDisposable
    {
        private readonly AssistantController _controller;
        private readonly IAssistantFace _face;
        private bool _disposed;

        public WelcomeAssistantPanel(IAssistantServer server, string firstName, Dispatcher ui)
        {
            // A null server falls back to a new HttpAssistantServer. The controller receives a
            // delegate that queues each action with BeginInvoke on the given dispatcher.
            _controller = new AssistantController(server ?? new HttpAssistantServer(null, null), AssistantProfile.ForWelcome(),
                action => ui.BeginInvoke(action), null);
            _face = AssistantFaces.Create(AssistantFace.Basic, _controller, firstName, HollyHeroKind.Video);
            // Allowing setups to be opened here is what lets the face raise SetupActivated.
            _face.CanOpenSetups = true;
            _face.SetupActivated += OnSetupActivated;
            // The face's colour change is forwarded as this panel's ColorsChanged. The
            // null-conditional call means having no subscriber is harmless.
            _face.ColorsChanged += () => ColorsChanged?.Invoke();
            _controller.SetupFound += OnSetupFound;
        }

        public UIElement Element
        {
            get { return _face.Element; }
        }

        public AssistantController Controller
        {
            get { return _controller; }
        }

        /// <summary>Raised when the answer is a window to open. Config is live unless the person asked for an example.</summary>
        public event Action<ConfigurationType, string, bool> SetupRequested;

        /// <summary>Raised when the user changes the face's color, so the page repaints itself.</summary>
        public event Action ColorsChanged;

        public Color BackgroundColor
        {
            get { return _face.BackgroundColor; }
        }

        public void Ask(string question)
        {
            // Calls after Dispose and blank questions are ignored, and the question is trimmed
            // before sending. The result of SendAsync is not awaited here.
            if (_disposed || string.IsNullOrWhiteSpace(question)) return;
            _controller.SendAsync(question.Trim());
        }

        public void FocusInput()
        {
            if (!_disposed) _face.FocusInput();
        }

        public void SetShown(bool shown)
        {
            if (!_disposed) _face.SetShown(shown);
        }

        public void SetFirstName(string firstName)
        {
            if (!_disposed) _face.SetFirstName(firstName);
        }

        /// <summary>
        /// A setup can be opened only when it has a Kind, a non-blank Config, and is an Alert or a
        /// MultiConfig. For example, an Alert whose Config is only spaces is refused.
        /// </summary>
        private static bool CanOpen(AssistantSetup setup)
        {
            return setup != null && setup.Kind != null && !string.IsNullOrWhiteSpace(setup.Config)
                   && (setup.Kind.Value == ConfigurationType.Alert || setup.Kind.Value == ConfigurationType.MultiConfig);
        }

        private void OnSetupActivated(AssistantSetup setup)
        {
            // On the manual path, a refused setup gets a toast instead of being dropped silently.
            if (!CanOpen(setup))
            {
                _face.ShowToast("This kind of setup cannot be opened from here. Copy it instead.");
                return;
            }
            // This finds the message holding the setup, so its question can decide between live
            // and example config. With no such message, a null question is passed.
            AssistantMessage message = AnswerHolding(setup);
            // The message passed to NoteWindowOpened may be null here.
            if (Raise(setup, message == null ? null : message.Question, false))
                _face.NoteWindowOpened(message, setup);
        }

        private void OnSetupFound(AssistantMessage message, AssistantSetup setup)
        {
            // On the automatic path, setups are opened only when the message asked for a window.
            // Anything else is ignored without a toast.
            if (!message.Intent.IsWindowRequest() || !CanOpen(setup)) return;
            if (!Raise(setup, message.Question, true)) return;
            // The toast joins the described kind with ": " and the setup's name when that name is
            // not blank.
            _face.ShowToast("Opened " + AssistantLink.DescribeWithArticle(setup.Kind.Value) +
                            (string.IsNullOrWhiteSpace(setup.Name) ? "" : ": " + setup.Name));
            _face.NoteWindowOpened(message, setup);
        }

        private AssistantMessage AnswerHolding(AssistantSetup setup)
        {
            // The search runs from newest to oldest, so the latest message holding this setup
            // wins. Setup is matched by reference, and Setups by Contains.
            for (int i = _controller.Messages.Count - 1; i >= 0; i--)
            {
                AssistantMessage message = _controller.Messages[i];
                if (ReferenceEquals(message.Setup, setup) || System.Linq.Enumerable.Contains(message.Setups, setup)) return message;
            }
            return null;
        }

        private bool Raise(AssistantSetup setup, string question, bool automatic)
        {
            // The delegate is copied once, so the null check and the call use the same handler.
            Action<ConfigurationType, string, bool> handler = SetupRequested;
            if (handler == null)
            {
                // No main window behind Welcome to open this setup in.
                _face.ShowToast("Opening windows is not set up here.");
                return false;
            }
            try
            {
                // An exception from the handler becomes a toast and a false result. Then neither
                // the "Opened" toast nor NoteWindowOpened follows.
                handler(setup.Kind.Value, AssistantSetupFinder.LiveUnlessAsked(setup.Config, question), automatic);
                return true;
            }
            catch (Exception ex)
            {
                _face.ShowToast("Could not open the setup: " + ex.Message);
                return false;
            }
        }

        public void Dispose()
        {
            // A second Dispose does nothing. Afterwards, the public methods that check _disposed
            // become no-ops. Only the face is disposed here.
            if (_disposed) return;
            _disposed = true;
            _face.Dispose();
        }
    }
}
