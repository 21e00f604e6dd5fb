/*
 * Holds much of the chart view's state as fields, and in this part builds the exit-plan card,
 * routes a symbol the user chose, and supplies a reference price. InitExitPlan subscribes to three
 * exit events on _canvas. It then builds a collapsed bordered card with a wrapping summary line
 * above a row holding a share box, a GTC check box and Place and Clear buttons, and appends the
 * card to _tradeOverlay, so both the canvas and that panel must exist first. UserChoseSymbol
 * normalizes the text, lets UserSymbolHandler consume it, and otherwise calls SetSymbol.
 * ExitPlanNow and ExitCard expose the plan and the card read-only, and LastPriceNow prefers the
 * displayed Last over the final bar's close.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using CyleNia.TIProGUI.ChartV2.Drawings;
using CyleNia.TIProGUI.ChartV2.Indicators;
using CyleNia.TIProGUI.ModernCard;
using CyleNia.TIProGUI;

namespace CyleNia.TIProGUI.ChartV2
{
    public partial class ChartV2View : System.Windows.Controls.UserControl, System.IDisposable
    {
        /// <summary>Optional hook for a symbol the user typed or picked: returning true
        /// consumes it, so the chart does not switch to it itself.</summary>
        public System.Func<string, bool> UserSymbolHandler;
        // The exit-plan card and the plan behind it.
        private System.Windows.Controls.StackPanel _tradeOverlay;
        /// <summary>
        /// Created collapsed by InitExitPlan and appended to _tradeOverlay; it stays null until
        /// that method runs, and ExitCard hands out the same instance.
        /// </summary>
        private System.Windows.Controls.Border _exitCard;
        /// <summary>
        /// Wraps at a MaxWidth of 380 and takes its brush and font size through dynamic resource
        /// references, so a theme that replaces TextBrush or Cv.Font12 restyles it in place.
        /// </summary>
        private System.Windows.Controls.TextBlock _exitSummary;
        /// <summary>
        /// Every change to its text calls OnExitQuantityEdited, and WPF raises TextChanged for
        /// changes made in code as well as for typing.
        /// </summary>
        private System.Windows.Controls.TextBox _exitQuantity;
        private System.Windows.Controls.CheckBox _exitGtc;
        private System.Windows.Controls.Button _exitPlace;
        private System.Windows.Controls.Button _exitClear;
        /// <summary>
        /// Exposed through ExitPlanNow; like any reference field it is null until something assigns
        /// it.
        /// </summary>
        private CyleNia.TIProGUI.ChartV2.ChartExitPlan _exitPlan;
        private bool _syncingExit;
        /// <summary>
        /// Static, so one value is shared by every ChartV2View in the process instead of each chart
        /// keeping its own.
        /// </summary>
        private static bool _exitGtcDefault;
        private bool _exitSending;
        private System.DateTime _exitSentAt;
        private const int RefreshSeconds = 10;
        private const int OlderHistoryRows = 350;
        private string _barsKey;
        private bool _awaitingFresh;

        /// <summary>
        /// These three are readonly, so they can only be set in a constructor; InitExitPlan
        /// subscribes to _canvas events first thing and would throw a NullReferenceException if
        /// _canvas were still null.
        /// </summary>
        private readonly IChartDataSource _source;
        private readonly DrawingStore _store;
        private readonly ChartCanvas _canvas;

        private System.Windows.Controls.Primitives.ToggleButton _magnetButton;
        private System.Windows.Controls.Primitives.ToggleButton _keepButton;
        private System.Windows.Controls.Button _undoButton;
        private System.Windows.Controls.Button _redoButton;

        private IDisposable _trades;

        private SessionCalendar _calendar;
        private SlotAxis _axis;

        private int _generation;
        private bool _loadingOlder;
        private bool _noMoreHistory;
        private bool _refreshing;
        private bool _suppress;
        private bool _disposed;

        private bool _alertsHooked;
        private bool _prefetching;
        private bool _hoursHinted;

        private DispatcherTimer _liveTimer;
        private bool _liveDirty;

        private System.Windows.Controls.Border _statusOverlay;
        private System.Windows.Controls.TextBlock _statusOverlayText;

        private bool _syncingKind;
        private bool _syncingWeight;

        private StockPanelControl _stockPanel;
        private System.Windows.Controls.ScrollViewer _stockScroll;
        private System.Windows.Controls.Primitives.Thumb _stockGrip;
        private System.IDisposable _stockFeed;
        private IList<StockMetricInfo> _stockCatalog;
        private bool _stockCatalogAsked;
        private double? _stockPrice;
        private DateTime? _stockDataDate;
        private CyleNia.TIProGUI.AlertV2.HeaderAbbreviation _stockAbbreviation;
        private const double StockPanelMinHeight = 360;
        private const double StockSideMinWidth = 640;
        private const string StockRowFormat = "CyleNia.ChartV2.StockMetricCode";
        private System.Windows.Controls.Button _timeframePlus;
        private TiWaveSettings _tiWaveSettings;
        private System.Windows.Controls.Border _tiWaveBar;
        private System.Windows.Controls.Border _tiWavePanel;
        private System.Windows.Controls.TextBlock _tiWaveBarArrow;
        private System.Windows.Controls.TextBlock _tiWaveTotal;
        private System.Windows.Controls.StackPanel _tiWaveRows;
        private System.Windows.Controls.Border _tiWaveHeadHost;
        private System.Windows.Controls.ComboBox _tiWaveDirection;
        private bool _tiWaveDescending;
        private bool _tiWaveSyncing;
        private VolumeHorizontalSettings _vhSettings;
        private System.IDisposable _tradingFeed;
        private System.Windows.Controls.StackPanel _bannerPanel;
        private DispatcherTimer _tradingTimer;
        private ChartLinkedTrade _linkedTrade;
        private bool _bringLinkedIntoView;
        private bool _frameLinked;
        private int _linkedReturnMinutes;
        private string _framedKey;
        private ChartLinkedAlert _linkedAlert;
        private bool _bringAlertIntoView;
        private IChartLikeSource _likeSource;
        private bool _liked;
        private DateTime? _likedAt;
        private bool _likeBusy;
        private PriceAlertCard _alertCard;
        private System.Windows.Point _alertAt;
        private FloatingCard _alertFloating;
        private ChartWindowServices _services;
        private bool _showWatermark;
        private PipChart _pip;
        private SwapMemory _swap;
        private long? _pendingFitTimeT;
        private bool _swapping;
        private const int RefreshIndicatorRows = 60;
        private IIndicatorLibraryProvider _libraryProvider;
        private IndicatorLibrary _library;
        private bool _refreshingIndicators;
        private System.Windows.Controls.StackPanel _chartTools;
        private System.Windows.Controls.Button _swapButton;
        private const double ChartMinHeight = 120;
        private AlertStrip _alertStrip;
        private AlertMarquee _marquee;
        private IDisposable _alerts;
        private int _alertGeneration;
        private System.Windows.Controls.Button _moreButton;
        private bool _syncingMore;
        private const double MoreCardWidth = 350;
        private CyleNia.TIProGUI.TradeTicket.TradeTicketDrawer _ticketDrawer;
        private System.Windows.Controls.CheckBox _tradeBox;
        private System.Windows.Controls.RadioButton _scopeAll;
        private System.Windows.Controls.RadioButton _scopeOwn;
        private CyleNia.TIProGUI.ModernTheme.ColorLockButton _lockToggle;
        private IDisposable _colorLock;
        private IDisposable _fillFeed;
        private IDisposable _aiFeed;
        private bool _aiOnly;
        private bool _aiOnlyFitPending;
        private bool _aiOnlyTurnedAiOn;
        private bool _aiStepWanted;

        private const double ZoomStep = 1.12;
        private const double PanStep = 0.1;

        private const double PadBottomGap = 12;

        private const double PadApproachX = 110;

        private const double PadApproachTop = 90;

        private const double PadLeaveMargin = 40;

        private const double PadHideMilliseconds = 650;

        private System.Windows.Controls.Border _zoomPad;
        private System.Windows.Controls.Primitives.RepeatButton _zoomInButton;
        private System.Windows.Controls.Primitives.RepeatButton _zoomOutButton;
        private System.Windows.Controls.Primitives.RepeatButton _panBackButton;
        private System.Windows.Controls.Primitives.RepeatButton _panForwardButton;
        private System.Windows.Threading.DispatcherTimer _padHideTimer;
        private bool _padShown;

        private const int SymbolLookupDelayMilliseconds = 180;
        private bool _symbolLookupOn;
        private CyleNia.TIProGUI.WatchlistV2.IWatchlistSymbolLookup _symbolLookup;
        private DispatcherTimer _symbolLookupTimer;
        private System.Windows.Controls.Primitives.Popup _suggestPopup;
        private System.Windows.Controls.ListBox _suggestList;
        private int _symbolLookupGeneration;
        private bool _suggestShown;

        private const int HeaderSteps = 6;

        private const int MiniSteps = 3;

        private const double RailMinWidth = 520;

        private const double BottomBandMinHeight = 300;
        private const double TallHeader = 520;
        private const double MiniHeight = 420;
        private const double HeaderBandMinHeight = 49;
        private const double MiniWidth = 420;

        private bool _compact;

        private bool _compactRows;
        private System.Windows.Controls.Button _compactRowsButton;
        private System.Windows.Shapes.Path _compactRowsGlyph;
        private const int CompactSteps = 3;

        private const int QuoteIntervalMilliseconds = 250;
        private const double LiveQuoteMaxAgeMinutes = 15;
        private System.IDisposable _quotes;
        private System.IDisposable _stats;
        private CyleNia.TIProGUI.SymbolPlus.LogoSource _logo;
        private int _headerGeneration;
        private bool _haveQuote;
        private double _fallbackPreviousClose;
        private double _fallbackOpen;
        private double _shownLast;
        private double _lastQuoteTimeT;
        private ChartQuote _pendingQuote;
        private bool _hasPendingQuote;
        private bool _quoteCooling;
        private System.Windows.Threading.DispatcherTimer _quoteTimer;
        private System.Windows.Threading.DispatcherTimer _statusTimer;
        private const string LastFloor = "000.00";
        private string _lastBlockReservedFor;
        /// <summary>
        /// A public const is copied into the code of any assembly that reads it, so changing the
        /// value 3 needs those callers to be rebuilt before they see it.
        /// </summary>
        public const double RelVolBlueFrom = 3;
        private double? _relVol;
        private const SurfChipLook SlimSurfChip = SurfChipLook.Dot;
        private const double SurfChipTextMaxWidth = 220;
        private DispatcherTimer _sayTimer;
        /// <summary>
        /// Public const like RelVolBlueFrom, with the same rebuild rule for other assemblies that
        /// read the value 5.
        /// </summary>
        public const double BriefingWaitSeconds = 5;
        private double _quotePreviousClose;
        private bool _readChartWired;
        private bool _readingChart;
        private System.Windows.Controls.TextBlock _readChartText;
        private System.Windows.Shapes.Path _readChartGlyph;
        private ChartStudyState _studies;
        private bool _syncingRsLines;
        private System.Windows.Controls.Border _rsCard;
        private System.Windows.Controls.Border _rsPop;
        private System.Windows.Controls.TextBlock _rsTitle;
        private System.Windows.Controls.TextBlock _rsDefaultsText;
        private System.Windows.Controls.TextBlock _rsFooter;
        private System.Windows.Controls.CheckBox _rsBuyBox;
        private System.Windows.Controls.CheckBox _rsShortBox;
        private System.Windows.Controls.TextBlock _rsBuyText;
        private System.Windows.Controls.TextBlock _rsShortText;
        private System.Windows.Controls.Button _rsPlace;
        private System.Windows.Controls.Button _rsClose;
        private System.Windows.Controls.Button _rsCancel;
        private System.Windows.Controls.Button _rsReplace;
        private RsTradePlan _rsPlan;
        private System.Windows.Threading.DispatcherTimer _rsTimer;
        private bool _rsOpenWhenLevels;
        private bool _rsToCalrarelWhenLevels;
        private bool _rsModeSyncing;
        private System.Windows.Controls.TextBlock _rsPopText;
        private System.Windows.Controls.StackPanel _rsPopSteps;
        private System.Windows.Controls.StackPanel _rsPopAskButtons;
        private System.Windows.Controls.StackPanel _rsPopHowButtons;
        private double _rsSecondsWithLevels;
        private bool _rsSimReady;
        private bool _rsPopShownHere;
        private bool _rsPopTurnedRsOn;

        /// <summary>
        /// P/Invoke binding to the Win32 GetAncestor function, which returns an ancestor of the
        /// given window handle chosen by the flags argument.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetAncestor")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

        /// <summary>
        /// Takes the text from the symbol box or the suggestion list and decides whether the chart
        /// switches. Both early exits put SymbolBox back to the active _symbol, so rejected or
        /// consumed input never stays on screen. For example, " abc " becomes "ABC", which goes to
        /// the handler and then, if the handler declines, to SetSymbol.
        /// </summary>
        private void UserChoseSymbol(string text)
        {
            // A null input is treated as empty. Upper-casing with the invariant culture gives the
            // same result whatever the machine's locale, so "i" always maps to "I".
            string symbol = (text ?? "").Trim().ToUpperInvariant();
            if (symbol.Length == 0)
            {
                // Input that is empty or only whitespace restores the current symbol and leaves
                // the chart as it is.
                SymbolBox.Text = _symbol;
                return;
            }
            // Copying the delegate to a local means the null check and the call use the same value
            // even if the field is reassigned between them.
            System.Func<string, bool> handler = UserSymbolHandler;
            // Short-circuit evaluation skips the call when no handler is set. When the handler
            // returns true, the box reverts and SetSymbol is not called, so the chart keeps its
            // current symbol.
            if (handler != null && handler(symbol))
            {
                SymbolBox.Text = _symbol;
                return;
            }
            // Reached only with a non-empty upper-case symbol that no handler took.
            SetSymbol(symbol);
        }

        /// <summary>
        /// Builds the card once and wires it up. It needs _canvas and _tradeOverlay to be non-null,
        /// and a second call would subscribe the three events again and add a second card to the
        /// overlay.
        /// </summary>
        private void InitExitPlan()
        {
            // The canvas reports the exit button, a chosen exit price and a cancelled arm through
            // these events, and each one reaches a handler on this view.
            _canvas.ExitButtonPressed += OnExitButtonPressed;
            _canvas.ExitPriceChosen += OnExitPriceChosen;
            _canvas.ExitArmCancelled += OnExitArmCancelled;

            _exitSummary = new TextBlock
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                MaxWidth = 380,
                FontWeight = System.Windows.FontWeights.SemiBold,
            };
            // SetResourceReference does a dynamic lookup: a missing key leaves the default value
            // in place instead of throwing.
            _exitSummary.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            _exitSummary.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font12");

            var sharesLabel = new TextBlock
            {
                Text = "Shares",
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            };
            sharesLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            sharesLabel.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font11");

            // FindResource looks the style up once at build time and throws
            // ResourceNotFoundException if Mc.Input cannot be found, unlike the dynamic references
            // above.
            _exitQuantity = new TextBox
            {
                Width = 70,
                Style = (System.Windows.Style)FindResource("Mc.Input"),
                ToolTip = "How many shares each order closes (the whole position to start)",
            };
            // Automation IDs give UI Automation clients fixed names: ExitShares, ExitGtc,
            // ExitPlace, ExitClear and ExitPlanCard.
            AutomationProperties.SetAutomationId(_exitQuantity, "ExitShares");
            _exitQuantity.TextChanged += (s, e) => OnExitQuantityEdited();

            // IsChecked is not set here, so the box starts unchecked whatever _exitGtcDefault
            // holds at this point.
            _exitGtc = new CheckBox
            {
                Content = "GTC",
                Style = (System.Windows.Style)FindResource("Mc.Check"),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                ToolTip = "Good till cancelled; unticked the orders are for the day",
            };
            AutomationProperties.SetAutomationId(_exitGtc, "ExitGtc");

            // Because Place and Clear are not focusable, clicking them does not move keyboard
            // focus, so focus stays where it was, for example in the share box.
            _exitPlace = new Button
            {
                Content = "Place",
                Style = (System.Windows.Style)FindResource("Mc.Button"),
                Padding = new Thickness(12, 3, 12, 3),
                Margin = new Thickness(10, 0, 0, 0),
                Focusable = false,
                ToolTip = "Send the order or orders",
            };
            AutomationProperties.SetAutomationId(_exitPlace, "ExitPlace");
            // Each click runs PlaceExitPlan and Clear runs ClearExitPlan, with no guard here
            // against repeated clicks.
            _exitPlace.Click += (s, e) => PlaceExitPlan();

            _exitClear = new Button
            {
                Content = "Clear",
                Style = (System.Windows.Style)FindResource("Mc.Button"),
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(6, 0, 0, 0),
                Focusable = false,
                ToolTip = "Give the plan up",
            };
            AutomationProperties.SetAutomationId(_exitClear, "ExitClear");
            _exitClear.Click += (s, e) => ClearExitPlan();

            // Children are added left to right as label, share box, GTC, Place and Clear. The left
            // margins of 10, 10 and 6 space out the last three, and the top margin of 6 separates
            // the row from the summary line.
            var row = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 6, 0, 0),
            };
            row.Children.Add(sharesLabel);
            row.Children.Add(_exitQuantity);
            row.Children.Add(_exitGtc);
            row.Children.Add(_exitPlace);
            row.Children.Add(_exitClear);

            // A default vertical StackPanel puts the summary above the control row.
            var body = new StackPanel();
            body.Children.Add(_exitSummary);
            body.Children.Add(row);

            // Collapsed rather than Hidden, so the card takes no layout space in the overlay until
            // it is shown. Left alignment keeps it at its content width instead of stretching
            // across the panel.
            _exitCard = new Border
            {
                Child = body,
                CornerRadius = new System.Windows.CornerRadius(6),
                BorderThickness = new Thickness(1.5),
                Padding = new Thickness(9, 6, 9, 7),
                Margin = new Thickness(0, 0, 0, 4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Visibility = System.Windows.Visibility.Collapsed,
            };
            _exitCard.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            _exitCard.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            AutomationProperties.SetAutomationId(_exitCard, "ExitPlanCard");
            // Added last, after all its children are built, so the overlay only ever holds a
            // complete card.
            _tradeOverlay.Children.Add(_exitCard);
        }

        /// <summary>
        /// Returns the stored reference itself, so callers see any later change to that plan object
        /// and get null while no plan is set.
        /// </summary>
        public ChartExitPlan ExitPlanNow
        {
            get { return _exitPlan; }
        }

        /// <summary>
        /// Returns null if InitExitPlan has not run yet.
        /// </summary>
        public Border ExitCard
        {
            get { return _exitCard; }
        }

        // The Last on screen, falling back to the last bar's close.
        private double? LastPriceNow()
        {
            // A value of zero or below counts as no quote, so the default 0 held before any quote
            // arrives falls through to the bars. With _shownLast at 0 and a final close of 12.5,
            // the result is 12.5.
            if (_shownLast > 0)
            {
                return _shownLast;
            }
            // Only the newest bar is read, and its close is returned without the sign check
            // applied to _shownLast. With no Last and no bars the result is null, which callers
            // must handle.
            if (_bars.Count > 0)
            {
                return _bars[_bars.Count - 1].Close;
            }
            return null;
        }
    }
}
