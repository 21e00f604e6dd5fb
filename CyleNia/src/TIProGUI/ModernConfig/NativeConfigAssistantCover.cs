using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.AssistantV2;
using CyleNia.TIProGUI.AssistantV2.Holly;
using CyleNia.TIProGUI.AIAssistant;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// The assistant surface hosted in place of a configuration form's content area. When the person
    /// accepts, the STRUCTURED setup payload is passed on, never the display text.
    /// </summary>
    public sealed class NativeConfigAssistantCover : Panel, IConfigAssistantCover
    {
        public NativeConfigAssistantCover(
            ConfigurationType kind,
            Func<string> currentSetup,
            IAssistantServer server = null,
            ModernPalette palette = null,
            Color? accent = null,
            AssistantFace face = AssistantFace.Basic,
            HollyHeroKind hero = HollyHeroKind.Video,
            // Supplies the first name for the greeting; null uses the signed-in account.
            AssistantUserName names = null)
        {
            // Any kind other than Alert is treated as TopList, so the cover only ever has one of
            // the two window kinds and the mismatch check in OnSetup compares against one of them.
            _kind = kind == ConfigurationType.Alert ? ConfigurationType.Alert : ConfigurationType.TopList;
            _currentSetup = currentSetup;
            _server = server;
            _palette = palette;
            _accent = accent;
            _faceKind = face;
            _hero = hero;
            _names = names;
            // Fills its host and stays hidden until shown.
            Dock = DockStyle.Fill;
            // The face is built lazily, so hiding here avoids showing an empty panel before
            // EnsureFace runs; VisibleChanged then keeps the face's shown state in step.
            Visible = false;
            BackColor = System.Drawing.Color.FromArgb(5, 8, 11);
            // _face may still be null at this point, since the face is only created on first use;
            // the null check covers visibility changes before that.
            VisibleChanged += (s, e) => { if (_face != null) _face.SetShown(Visible); };
        }

        /// <summary>The control to host INSTEAD of the form content area when this cover is on.</summary>
        public Control Surface { get { return this; } }

        /// <summary>The basic face's chat view; null when the styled face is in charge.</summary>
        public AssistantChatView View { get { return EnsureFace() as BasicAssistantFace == null
            ? null
            : ((BasicAssistantFace)EnsureFace()).View; } }

        /// <summary>The face in charge, whichever kind it is.</summary>
        public IAssistantFace Face { get { return EnsureFace(); } }
        /// <summary>
        /// Reading this never creates the face, unlike View and Face; with no face yet it reports
        /// false.
        /// </summary>
        public bool CardShowing { get { return _face != null && _face.ProposalShowing; } }

        /// <summary>
        /// Builds the face and its controller once, on first use; every later call returns the same
        /// instance, so handlers are wired only once.
        /// </summary>
        private IAssistantFace EnsureFace()
        {
            if (_face != null) return _face;
            // Captured on the calling thread, which must be the UI thread, so the controller's
            // callbacks are marshalled back there through BeginInvoke.
            var ui = Dispatcher.CurrentDispatcher;
            var controller = new AssistantController(
                _server ?? new HttpAssistantServer(),
                AssistantProfile.ForConfiguration(_kind),
                action => ui.BeginInvoke(action),   // controller callbacks run on the UI thread
                _currentSetup);
            _face = AssistantFaces.Create(_faceKind, controller, FirstNameNow(), _hero);
            // The face keeps its own theme unless a palette or an accent was supplied.
            if (_palette != null || _accent != null) _face.SetOwnTheme(_palette, _accent);
            _face.BackRequested += () => SetItUpMyself?.Invoke();
            // Both a ready setup and an activated setup go through the same kind and emptiness
            // checks before reaching the window.
            _face.SetupReady += OnSetup;
            _face.SetupActivated += OnSetup;
            // Accepted proposals are forwarded untouched; the cover applies nothing itself.
            _face.ProposalAccepted += cfg => ProposalAccepted?.Invoke(cfg);
            // Keep the panel's backing in step with the face's colours.
            BackColor = _face.BackgroundColor;
            // The handler reads _face at run time, after the field is assigned, so later colour
            // changes repaint the panel backing.
            _face.ColorsChanged += () => BackColor = _face.BackgroundColor;
            Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = _face.Element });
            // Matches the face to the panel's current visibility, which VisibleChanged only
            // reports on a change.
            _face.SetShown(Visible);   // covers the window already being up when the assistant appears
            return _face;
        }

        private bool _started;
        /// <summary>
        /// Called when the assistant takes over the form area: the first time, fetches a sign-in token
        /// in the background if none is valid; then focuses the input.
        /// </summary>
        public void StartChat()
        {
            var face = EnsureFace();
            // _started keeps the background token fetch to one attempt per cover, however often
            // the chat is started.
            if (!_started)   // first time only
            {
                _started = true;
                // Fetch the token off the UI thread; its arrival personalizes the greeting.
                if (!TIUserSession.TokenNewIsValid())
                {
                    var ui = Dispatcher.CurrentDispatcher;
                    // The continuation runs whether the fetch succeeded or failed; TokenArrived
                    // only renames when a first name comes back.
                    System.Threading.Tasks.Task.Run(() => AIAssistantAuth.EnsureToken())
                        .ContinueWith(_ => ui.BeginInvoke(new Action(TokenArrived)));
                }
            }
            face.FocusInput();
        }

        /// <summary>The first name for the greeting: the supplied name source, else the signed-in account.</summary>
        private string FirstNameNow()
        {
            return _names == null ? AssistantEndpoint.FirstNameFromToken(TIUserSession.TokenNew)
                                  : _names.NameFor(TIUserSession.TokenNew);
        }

        /// <summary>Sign-in landed: personalize the greeting.</summary>
        public void TokenArrived()
        {
            // The token may arrive after the panel is disposed or before any face exists, so
            // either case ends the call without doing anything.
            if (IsDisposed || _face == null) return;
            var n = FirstNameNow();
            if (n != null) _face.SetFirstName(n);
        }
        /// <summary>Shows a proposal card with its summary sections and config.</summary>
        public void ShowProposal(string name, IReadOnlyList<SummarySection> sections, string config)
        {
            EnsureFace().ShowProposal(name, sections, config);
        }

        /// <summary>Shows a problem message in the assistant.</summary>
        public void ShowProblem(string text)
        {
            EnsureFace().ShowProblem(text);
        }

        private void OnSetup(AssistantSetup setup)
        {
            // A null setup, or one with a blank config, is reported as a problem and never raised
            // as a received proposal.
            if (setup == null || string.IsNullOrWhiteSpace(setup.Config)) { _face.ShowProblem("The assistant sent an empty setup."); return; }
            // A setup with no kind is accepted as this window's kind.
            if (setup.Kind != null && setup.Kind != _kind)
            {
                // Refuse a setup meant for the other kind of window instead of filing it as this window's answer.
                _face.ShowProblem("That setup is for " + AssistantLink.DescribeWithArticle(setup.Kind.Value) +
                                  ", and this is " + AssistantLink.DescribeWithArticle(_kind) + ".");
                return;
            }
            ProposalReceived?.Invoke(setup.Config.Trim(), setup.Name);
        }

        protected override void Dispose(bool disposing)
        {
            // The face is disposed only when it was ever created.
            if (disposing && _face != null) _face.Dispose();
            base.Dispose(disposing);
        }


        private readonly ConfigurationType _kind;
        private readonly Func<string> _currentSetup;
        private readonly IAssistantServer _server;
        private readonly ModernPalette _palette;
        private readonly Color? _accent;
        private readonly AssistantFace _faceKind;
        private readonly HollyHeroKind _hero;
        private readonly AssistantUserName _names;
        private IAssistantFace _face;

        public event Action SetItUpMyself;

        /// <summary>
        /// Handlers are ignored on purpose, so the event never fires for this cover.
        /// </summary>
        public event Action<string> LinkClicked { add { } remove { } }

        /// <summary>The trimmed config string of a received setup; arg2 is the setup's name, or null.</summary>
        public event Action<string, string> ProposalReceived;
        /// <summary>
        /// The adopted config string, fired the moment a proposal is accepted. The cover applies
        /// nothing itself.
        /// </summary>
        public event Action<string> ProposalAccepted;
    }
}
