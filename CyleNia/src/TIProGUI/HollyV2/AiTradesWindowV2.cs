using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CyleNia.TIProGUI.ModernActions;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// "Holly AI Signals" - the premium AI Strategy Trades window, as a window in
    /// its own right.
    ///
    /// <para>The window supplies the view, its feeds, its settings and its actions;
    /// the shell and the licence gate come from <see cref="HollyWindowV2"/>.</para>
    /// </summary>
    public sealed class AiTradesWindowV2 : HollyWindowV2
    {
        public const string FORM_TYPE = "AI_TRADES_WINDOW_V2";

        /// <summary>The file a new window of this kind starts from.</summary>
        public const string DefaultFileName = "DEFAULT_AITRADES_V2.WTI";

        /// <summary>
        /// Raised whenever a Holly AI Signals window is opened. A listener that throws
        /// is logged and does not stop the others, or the opening of the window.
        /// </summary>
        public static event System.Action Opened;

        /// <summary>See <see cref="Opened"/>.</summary>
        public static void AnnounceOpened()
        {
            // A copy of the event, so a listener added or removed during the loop leaves this pass
            // unchanged.
            System.Action listeners = Opened;
            if (listeners == null)
            {
                return;
            }
            // Each listener is called alone so that one that throws is logged and the rest still
            // run.
            foreach (System.Delegate listener in listeners.GetInvocationList())
            {
                try
                {
                    ((System.Action)listener).Invoke();
                }
                catch (Exception e)
                {
                    CyleNia.Logging.TILogger.Error("Holly AI Signals: a listener to the window opening threw: " + e.Message, e, "", "", null);
                }
            }
        }

        private readonly AiTradesView _view;
        private readonly AlertActions _actions;
        private readonly System.Windows.Controls.Button _actionsItem;
        private IHollyTodayFeed _todayFeed;
        private IHollyHistoryFeed _historyFeed;
        private IFocusBars _bars;
        private bool _running;

        public AiTradesWindowV2(CyleNia.ZenbeLio.Interfaces.IConnectionMaster connectionMaster)
            : base(connectionMaster)
        {
            Name = "AiTradesWindowV2";
            ClientSize = ScaledDefaultClientSize;

            // The view's log lines go to the program's log.
            AiTradesView.LogLine = line => GuiEnvironment.LogMessage(line);

            // The view has to exist before WireShell and the Shell property are used, since Shell
            // comes from the view.
            _view = new AiTradesView(new GuiHollyClock(), new UiOnlyArmSink());
            _view.SymbolActivated += (symbol, signal, doubleClick) => SendSymbol(symbol, signal, doubleClick);
            HostView(_view);
            WireShell();

            // Actions - what the window does when Holly's trades change. Docked is
            // read live from the window.
            _actions = new AlertActions(this, AlertActionsFor.AiTrade, () => OwnName)
            {
                Docked = () => IsDocked,
            };
            _view.TradeEvents += OnTradeEvents;

            // Where the P&L chart goes, chosen from the header's menu and written
            // down with the window.
            Shell.AddMoreChoice("P&L CHART",
                HollyCardDocks.All.Select(d => new KeyValuePair<string, string>(HollyCardDocks.Format(d), HollyCardDocks.Label(d))).ToList(),
                () => HollyCardDocks.Format(_view.CardDock),
                key => _view.SetCardDock(HollyCardDocks.Parse(key, CardDock.Auto)),
                "CardDock");

            _actionsItem = Shell.AddMoreAction("Actions…", "actions");
            Shell.AddMoreAction("Pop-ups…", "popups");
            // Called before any settings are loaded; LoadSettings calls it again once they are.
            ShowActionsState();

            TradesIcon.SetIcon(this, false);
            Text = "Holly AI Signals";
            SetOwnName(Text);

            SetSnapToGrid(GuiEnvironment.SnapToGrid);
            // Made for a layout, it waits for Restore before the full access check.
            CheckAccessOnOpen();
            // Raised last, so listeners see a window that is fully set up. A throwing listener
            // does not stop the window from opening.
            AnnounceOpened();
        }

        protected override string FormType
        {
            get { return FORM_TYPE; }
        }

        protected override string DefaultFile
        {
            get { return DefaultFileName; }
        }

        protected override string UseCase
        {
            get { return "AiTrades2"; }
        }

        protected override string KindName
        {
            get { return "Premium AI Strategy Trades windows v2"; }
        }

        protected override HollyShell Shell
        {
            get { return _view.Shell; }
        }

        protected override System.Drawing.Size DefaultClientSize
        {
            get { return new System.Drawing.Size(1280, 780); }
        }

        public override WindowIconCache WindowIconCache
        {
            get { return TradesIcon; }
        }

        protected override System.Windows.Media.Geometry FrameGlyph
        {
            get { return ModernTheme.ModernIcons.Get("Mc.Icon.Signals"); }
        }

        /// <summary>The view, for a test that loads it with a fake</summary>
        public AiTradesView View
        {
            get { return _view; }
        }

        #region Data

        protected override void StartFeeds()
        {
            // Repeated access checks call this each time; the flag keeps a second set of feeds
            // from being made.
            if (_running)
            {
                return;
            }
            _running = true;

            _todayFeed = new ServerTodayFeed(ConnectionMaster, this, new GuiHollyClock());
            _historyFeed = new ServerHistoryFeed(ConnectionMaster, this, new GuiHollyClock());
            _bars = new ServerFocusBars(ConnectionMaster, this);
            _view.Attach(_todayFeed, _historyFeed, _bars, new ServerHistoryArchive(ConnectionMaster, this, new GuiHollyClock()));
        }

        protected override void StopFeeds()
        {
            if (!_running)
            {
                return;
            }
            _running = false;
            // Passing nulls lets go of the live feeds; Start makes new ones, so the view never
            // gets the old ones back.
            _view.Attach(null, null, null, null);

            // The focus's bars are let go with the feeds. #G-86105-3.2-2
            _bars = null;
        }

        protected override void ShowLocked(string message, string link)
        {
            _view.SetAccess(false, message, link);
        }

        protected override void ShowUnlocked()
        {
            _view.SetAccess(true, null, null);
        }

        #endregion

        #region Settings

        protected override void SaveSettings(XmlNode description)
        {
            _view.Settings.Save(description);
            // The window's actions are saved with it.
            _actions.Save(description);
        }

        protected override void LoadSettings(XmlNode description)
        {
            HollyTradesSettings settings = new HollyTradesSettings();
            settings.Load(description);
            _view.ApplySettings(settings);
            _actions.Load(description);
            ShowActionsState();
        }

        #endregion

        #region Actions and their card

        /// <summary>The window's own actions.</summary>
        public AlertActions WindowActions
        { get { return _actions; } }

        /// <summary>The open Actions card, if there is one.</summary>
        public ActionsCardView ActionsCard
        {
            get; private set;
        }

        private void OnTradeEvents(IReadOnlyList<HollyTradeEvent> events)
        {
            _actions.AnnounceTrades(HollyAnnouncements.Build(events, OwnName));
        }

        // "popups" opens the pop-up settings and "actions" opens this window's own
        // Actions card, over the shell.
        protected override void OnAction(string action)
        {
            // The base records the use case and deals with the shared items first; "popups" and
            // "actions" fall through it because it has no case for them.
            base.OnAction(action);
            if (action == "popups")
            {
                Messaging.MessageCenter.ShowSettings("holly");
                return;
            }
            if (action != "actions")
            {
                return;
            }
            try
            {
                ShowActionsCard();
            }
            catch (Exception e)
            {
                Shell.ShowToast("Could not open the Actions: " + e.Message);
            }
        }

        private void ShowActionsCard()
        {
            HollyTradesSettings choices = _view.Choices;
            ActionsCardView card = new ActionsCardView
            {
                Width = 460,
                MaxHeight = System.Math.Max(320, Shell.ActualHeight - 48),
            };
            card.Applied += chosen =>
            {
                GuiEnvironment.RecordUseCase(UseCase + ".Actions", ConnectionMaster.SendManager);
                _actions.Adopt(chosen);
                // Applied after the actions are adopted, so ShowActionsState reads both new
                // states.
                HollyActionsCard.Apply(card.Events, _view.Choices);
                ShowActionsState();
            };
            card.Closed += () =>
            {
                Shell.HideOverlay();
                // Cleared on close, so ActionsCard is null whenever no card is open.
                ActionsCard = null;
            };
            card.Show(new ActionsCardRequest
            {
                Current = _actions.Settings,
                Owner = this,
                Kind = AlertActionsFor.AiTrade,
                WindowName = OwnName,
                CanPopUp = !IsDocked,
                Intro = "What this window does when Holly opens a trade, is stopped out of one, gets back into one, or ends one. "
                    + "Trades that were already there when the window opened make no sound.",
                Events = HollyActionsCard.Events(choices),
            });
            ActionsCard = card;
            Shell.ShowOverlay(card);
        }

        private void ShowActionsState()
        {
            if (_actionsItem == null)
            {
                return;
            }
            HollyTradesSettings choices = _view.Choices;
            // Marked on only when some action is set and at least one of the new, stop or re-entry
            // announcements is chosen.
            bool lit = _actions.IsLit && (choices.AnnounceNew || choices.AnnounceStop || choices.AnnounceReentry);
            _actionsItem.Content = lit ? "Actions…  ·  on" : "Actions…";
            _actionsItem.ToolTip = lit
                ? _actions.Summary
                : "Play a sound or voice, or pop this window up, when Holly opens a trade, is stopped out, or gets back in";
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            // Guarded because base constructors can raise this before _actions has been given a
            // value.
            if (_actions != null)
            {
                ShowActionsState();
            }
        }
        #endregion


        #region Layout registration

        /// <summary>
        /// Called once from application start-up to register the restore rule for
        /// this form type.
        /// </summary>
        public static void RegisterLayout()
        {
            Register(FORM_TYPE, connection => new AiTradesWindowV2(connection));
        }

        #endregion

        protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // The view is disposed after base closing has already stopped the feeds.
            _view.Dispose();
        }

        private static readonly WindowIconCache TradesIcon = new WindowIconCache("STRATEGY_TRADES_FORM");

    }
}
