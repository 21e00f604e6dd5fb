/*
 * Shows Holly's strategies for the day and the Pulse feed in one dockable window. The constructor
 * builds an AiStrategyView, wires its symbol, button and trades events, hosts it, and then runs
 * the full access check. Depending on the outcome, that check either attaches fresh server feeds
 * or locks the view. Settings pass through HollyStrategySettings, both when the layout is saved
 * and when it is restored. RegisterLayout adds the rule that rebuilds this window from a saved
 * layout.
 */
using System;
using System.Drawing;
using System.Xml;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// "Holly AI Strategies" - today's strategies, with the Pulse feed, as a window
    /// in its own right.
    /// </summary>
    public sealed class AiStrategyWindowV2 : HollyWindowV2
    {
        /// <summary>
        /// Written into the layout by SaveLayout and used as the key of the restore rule, so a
        /// change here stops saved windows of this kind from being restored.
        /// </summary>
        public const string FORM_TYPE = "AI_STRATEGY_WINDOW_V2";

        /// <summary>The file a new window of this kind starts from.</summary>
        public const string DefaultFileName = "DEFAULT_AISTRATEGY_V2.WTI";

        private readonly AiStrategyView _view;
        private IHollyTodayFeed _feed;
        private IPulseFeed _pulse;
        /// <summary>
        /// CheckAccess runs on every account status change, so StartFeeds and StopFeeds check this
        /// flag first. Without it, a second pair of feeds would be made, or the view would be
        /// detached twice.
        /// </summary>
        private bool _running;

        public AiStrategyWindowV2(IConnectionMaster connectionMaster)
            : base(connectionMaster)
        {
            Name = "AiStrategyWindowV2";
            ClientSize = ScaledDefaultClientSize;

            _view = new AiStrategyView(new GuiHollyClock(), new UiOnlyArmSink());
            // No signal is passed on. SendSymbol ignores an empty symbol and any click whose
            // doubleClick matches the single-click integration setting.
            _view.SymbolActivated += (symbol, doubleClick) => SendSymbol(symbol, null, doubleClick);
            // The view's "pulsewindow" button opens the Compare Count window.
            _view.ActionRequested += key =>
            {
                if (key == "pulsewindow")
                {
                    OpenPulseWindow();
                }
            };
            _view.OpenTradesRequested += name => OpenTrades(name);
            // WireShell reads Shell, which is the view's shell, so the view must already exist.
            // HostView also creates the handle that onAccountStatusChanged needs for BeginInvoke.
            HostView(_view);
            WireShell();

            StrategyIcon.SetIcon(this, false);
            Text = "Holly AI Strategies";
            SetOwnName(Text);

            SetSnapToGrid(GuiEnvironment.SnapToGrid);
            // This comes last because ShowLocked, ShowUnlocked and StartFeeds all use the view.
            // Unlike CheckAccessOnOpen, it runs in full even while a restore rule is making the
            // window.
            CheckAccess();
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
            get { return "AiStrategy2"; }
        }

        protected override string KindName
        {
            get { return "Premium AI Strategy windows v2"; }
        }

        protected override HollyShell Shell
        {
            get { return _view.Shell; }
        }

        protected override System.Drawing.Size DefaultClientSize
        {
            get { return new System.Drawing.Size(1240, 740); }
        }

        public override WindowIconCache WindowIconCache
        {
            get { return StrategyIcon; }
        }

        protected override System.Windows.Media.Geometry FrameGlyph
        {
            get { return ModernTheme.ModernIcons.Get("Mc.Icon.Strategy"); }
        }

        /// <summary>The view, for a test that loads it with a fake</summary>
        public AiStrategyView View
        {
            get { return _view; }
        }

        #region Data

        /// <summary>
        /// Each start after a stop makes new feed objects and attaches them to the view.
        /// </summary>
        protected override void StartFeeds()
        {
            if (_running)
            {
                return;
            }
            _running = true;

            _feed = new ServerTodayFeed(ConnectionMaster, this, new GuiHollyClock());
            _pulse = new ServerPulseFeed(ConnectionMaster, this);
            _view.Attach(_feed, _pulse);
        }

        /// <summary>
        /// The view is detached by attaching nulls, while the old feeds stay in their fields until
        /// the next start replaces them.
        /// </summary>
        protected override void StopFeeds()
        {
            if (!_running)
            {
                return;
            }
            _running = false;
            _view.Attach(null, null);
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
            // Writes into the node that SaveLayout has already filled with position, connection,
            // link channel and theme.
            _view.Settings.Save(description);
        }

        protected override void LoadSettings(XmlNode description)
        {
            // Restore calls this after the base layout and the theme, and before the link channel,
            // so it always starts from a new settings object.
            HollyStrategySettings settings = new HollyStrategySettings();
            settings.Load(description);
            _view.ApplySettings(settings);
        }

        #endregion

        #region The buttons on its card

        /// <summary>
        /// Opens the Strategy Trades window for the strategy named.
        /// </summary>
        private void OpenTrades(string strategyName)
        {
            // Recorded before the availability check, so an attempt that fails still counts.
            GuiEnvironment.RecordUseCase(UseCase + ".OpenTrades", ConnectionMaster.SendManager);
            try
            {
                // The opener is a delegate that may be unset. In that case a toast replaces the
                // window.
                if (HollyWindows.OpenTrades == null)
                {
                    _view.Shell.ShowToast("The Strategy Trades window is not available.");
                    return;
                }
                HollyWindows.OpenTrades(strategyName);
            }
            catch (Exception e)
            {
                _view.Shell.ShowToast("Could not open the trades: " + e.Message);
            }
        }

        private void OpenPulseWindow()
        {
            try
            {
                if (HollyWindows.OpenCompareCount == null)
                {
                    _view.Shell.ShowToast("The Compare Count window is not available.");
                    return;
                }
                HollyWindows.OpenCompareCount();
            }
            catch (Exception e)
            {
                _view.Shell.ShowToast("Could not open the Compare Count window: " + e.Message);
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
            Register(FORM_TYPE, connection => new AiStrategyWindowV2(connection));
        }

        #endregion

        protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
        {
            // The base first calls StopFeeds, which detaches the feeds, and only then is the view
            // disposed.
            base.OnFormClosed(e);
            _view.Dispose();
        }

        /// <summary>
        /// Shared by every window of this kind, and also returned from WindowIconCache.
        /// </summary>
        private static readonly WindowIconCache StrategyIcon = new WindowIconCache("AI_FORM");

    }
}
