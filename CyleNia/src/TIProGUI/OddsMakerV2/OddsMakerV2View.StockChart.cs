/*
 * Builds the "Stocks Like This" picker on the hand-shake screen: a card opens it, a symbol box
 * checks and stores a ticker, and a ChartV2 canvas with a dot overlay shows the bars, where a
 * click drops a dot. The picker's state lives in fields that outlast each rebuild. After every
 * change the code calls BuildHandshake, and BuildStockChart redraws the panel from those fields,
 * reusing the one cached chart host. While a lookup is pending, a one-second dispatcher timer
 * rewrites the status line, and it gives up once OmWait reports a timeout. A release within 4
 * units of the press counts as a click; anything farther is a drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.OddsMakerV2 {
    public partial class OddsMakerV2View {
        /// <summary>
        /// Which picker screen is up; None means the picker is closed, which StockPickShowing
        /// checks.
        /// </summary>
        private OddsMakerV2View.StockScreen _stockScreen;
        private string _stockSymbol;
        private string _stockError;
        private const double StockChartHeight = 300;
        private const int StockBarMinutes = 5;
        private const int StockBarRows = 390;
        /// <summary>
        /// Time and price of the dropped dot; a new symbol sets both to NaN.
        /// </summary>
        private double _dotTimeT;
        private double _dotPrice;
        private bool _stockAsking;
        private DateTime _stockAskedAt;
        private TextBlock _stockStatusText;
        private System.Windows.Threading.DispatcherTimer _stockClock;
        /// <summary>
        /// Counter that moves on whenever a lookup is abandoned, here on timeout or on backing out.
        /// </summary>
        private int _stockAsk;
        private OmSlProfile _stockProfile;
        private bool? _stockLong;
        private string _stockAlert;
        private OmSlSearch _stockSearch;
        private string _stockNoFiltersFor;
        private Grid _stockChart;
        private CyleNia.TIProGUI.ChartV2.ChartCanvas _stockCanvas;
        private CyleNia.TIProGUI.ChartV2.SlotAxis _stockAxis;
        private Canvas _dotLayer;
        private Ellipse _dotShape;
        private readonly System.Collections.Generic.List<CyleNia.TIProGUI.ChartV2.ChartBar> _stockBars =
            new System.Collections.Generic.List<CyleNia.TIProGUI.ChartV2.ChartBar>();
        /// <summary>
        /// Symbol the loaded bars belong to; a new symbol sets it to null so the old bars no longer
        /// match.
        /// </summary>
        private string _stockBarsFor;
        private int _stockBarsAsk;
        // Chart clicks vs drags: hold the press until the button comes up.
        private Point _chartDown;
        private bool _chartPressed;

        public event Action<string, double, Action<OmSlProfile, string>> StocksLikeThisRequested;
        public event Action<string, string> StockStrategyChosen;

        public Func<CyleNia.TIProGUI.ChartV2.IChartDataSource> ChartSourceFactory { get; set; }

        /// <summary>A lookup takes as long as it takes; the status line ticks on.</summary>
        private void StartLookupClock(string symbol) {
            // The start time is reset on every call, so the seconds counted always start from this
            // lookup.
            _stockAskedAt = DateTime.Now;
            // Only one timer is ever made, and every later lookup reuses it, so the Tick handler
            // is attached once.
            if (_stockClock == null) {
                _stockClock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _stockClock.Tick += (s, e) => {
                    // The timer stops itself once the view is disposed or no lookup is pending, so
                    // a finished lookup leaves no ticking timer behind.
                    if (_disposed || !_stockAsking) { _stockClock.Stop(); return; }
                    // The wait is cut to whole seconds: 2.9 s counts as 2.
                    int waited = (int)(DateTime.Now - _stockAskedAt).TotalSeconds;
                    if (OmWait.LookupTimedOut(waited)) {
                        _stockClock.Stop();
                        // Giving up moves the ask counter on and clears the asking flag, the same
                        // two steps LeaveStockPick takes.
                        _stockAsk++;
                        _stockAsking = false;
                        _stockError = OmWait.LookupGaveUp(_stockSymbol);
                        if (HandshakeShowing) BuildHandshake();
                        return;
                    }
                    // The text is set on the kept status TextBlock, so each tick updates one line
                    // without rebuilding the screen.
                    if (_stockStatusText != null) _stockStatusText.Text = OmWait.Lookup(_stockSymbol, waited);
                };
            }
            // Stopping before starting restarts the interval, so the first tick comes one full
            // second after this call.
            _stockClock.Stop();
            _stockClock.Start();
        }

        /// <summary>True while the stock picker is up on the hand-shake screen.</summary>
        public bool StockPickShowing { get { return HandshakeShowing && _stockScreen != OddsMakerV2View.StockScreen.None; } }
        public OmSlSearch StockSearch { get { return _stockSearch; } }
        public OmSlProfile StockProfile { get { return _stockProfile; } }

        // ---- The hand-shake card ----

        private Border StockCard(int column, int columns) {
            var card = PickWay("◎", "Stocks Like This", "Pick a stock, drop a dot on its chart", column, false, columns);
            AutomationProperties.SetAutomationId(card, "HandshakeStocksLikeThis");
            card.ToolTip = "Any stock, any moment: CyleNia finds the stocks that looked like it then, and tests them";
            card.MouseLeftButtonUp += (s, e) => OpenStockPick();
            return card;
        }

        /// <summary>First click on a <see cref="StockCard"/> opens the picker:
        /// type the symbol, then drop a dot on its chart.</summary>
        public void OpenStockPick() {
            // Opening is refused while automatic work runs, and the picker state is left as it
            // was.
            if (AutoWorking) { ShowToast("The work is still going. Stop it first, or wait for it to finish."); return; }
            _stockScreen = OddsMakerV2View.StockScreen.Chart;
            _stockError = "";
            // When the hand-shake screen is not up, the screen field is already set before
            // ShowHandshake runs, and the rebuild below is skipped.
            if (!HandshakeShowing) { ShowHandshake(); return; }
            // The intro flag is raised only for this one rebuild and lowered right after it.
            _handshakeIntro = true;
            BuildHandshake();
            _handshakeIntro = false;
        }

        /// <summary>Back out of the picker: nothing else is on the table.</summary>
        private void LeaveStockPick() {
            _stockScreen = OddsMakerV2View.StockScreen.None;
            _stockAsk++;
            _stockAsking = false;
            _stockError = "";
            if (HandshakeShowing) BuildHandshake();
        }

        /// <summary>
        /// Reads _stockSymbol.Length and _stockError.Length directly, so both must hold non-null
        /// strings before the first build.
        /// </summary>
        private void BuildStockChart(StackPanel p) {
            var title = new TextBlock { Text = "Stocks Like This", FontSize = 30, FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0) };
            AutomationProperties.SetAutomationId(title, "HandshakeTitle");
            p.Children.Add(title);
            var instruction = Muted("Pick a stock, then click its chart where you wish you had got in.", 14);
            instruction.TextAlignment = TextAlignment.Center;
            instruction.HorizontalAlignment = HorizontalAlignment.Center;
            instruction.Margin = new Thickness(0, 8, 0, 18);
            p.Children.Add(instruction);
            p.Children.Add(StockSymbolBox());
            // The chart appears only when there is a symbol and a way to get chart data; otherwise
            // the status line says what is missing.
            if (_stockSymbol.Length > 0 && ChartSourceFactory != null) {
                var host = StockChartHost();
                // A WPF element can have only one parent, so the cached host is taken out of the
                // panel from the last rebuild before it is added here.
                if (host.Parent is System.Windows.Controls.Panel old) old.Children.Remove(host);
                p.Children.Add(host);
                ShowStockBars();
            }
            var status = Muted(StockStatusWords(), 12);
            status.TextAlignment = TextAlignment.Center;
            status.HorizontalAlignment = HorizontalAlignment.Center;
            status.Margin = new Thickness(0, 10, 0, 0);
            if (_stockError.Length > 0) status.SetResourceReference(TextBlock.ForegroundProperty, "WorkingBrush");
            AutomationProperties.SetAutomationId(status, "StockStatus");
            // Kept so the lookup timer can rewrite this line between rebuilds.
            _stockStatusText = status;
            p.Children.Add(status);
            var back = new TextBlock { Text = "Back", FontSize = 12, Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 22, 0, 0) };
            back.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            AutomationProperties.SetAutomationId(back, "StockBack");
            back.MouseLeftButtonUp += (s, e) => LeaveStockPick();
            p.Children.Add(back);
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins. With an error set, the error shows
        /// even while a lookup is pending. With no error, no lookup, no symbol and no factory, the
        /// "any stock" hint shows.
        /// </summary>
        private string StockStatusWords() {
            if (_stockError.Length > 0) return _stockError;
            if (_stockAsking) return OmWait.Lookup(_stockSymbol, (int)(DateTime.Now - _stockAskedAt).TotalSeconds);
            if (_stockSymbol.Length == 0) return "Any stock: a big one or a runner.";
            if (ChartSourceFactory == null) return "The chart needs a connection to CyleNia.";
            return "Drag to go back in time, scroll to zoom. One click drops the dot.";
        }

        private UIElement StockSymbolBox() {
            var frame = new Border { CornerRadius = new CornerRadius(22), BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 4, 4, 4), MaxWidth = 360, HorizontalAlignment = HorizontalAlignment.Center,
                MinWidth = 260 };
            frame.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            frame.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var input = new TextBox { Text = _stockSymbol, BorderThickness = new Thickness(0),
                Background = Brushes.Transparent, FontSize = 15, FontWeight = FontWeights.SemiBold,
                VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(0, 6, 0, 6),
                CharacterCasing = CharacterCasing.Upper };
            input.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            input.SetResourceReference(TextBoxBase.CaretBrushProperty, "AccentBrush");
            ModernTheme.McHint.SetText(input, "Symbol, like NVDA");
            AutomationProperties.SetAutomationId(input, "StockSymbolBox");
            row.Children.Add(input);
            // Not focusable, so clicking the arrow leaves the caret in the text box.
            var go = new Button { Content = "→", Style = S("Mc.PrimaryButton"), FontSize = 16, Width = 40, Height = 34,
                Padding = new Thickness(0), Focusable = false };
            AutomationProperties.SetAutomationId(go, "StockSymbolGo");
            Grid.SetColumn(go, 1);
            row.Children.Add(go);
            frame.Child = row;
            go.Click += (s, e) => PickStockSymbol(input.Text);
            // Return submits the typed text, the same as the arrow button; Escape backs out of the
            // picker. Both mark the key handled.
            input.KeyDown += (s, e) => {
                if (e.Key == Key.Return) { PickStockSymbol(input.Text); e.Handled = true; }
                else if (e.Key == Key.Escape) { LeaveStockPick(); e.Handled = true; }
            };
            // Focus is posted at Input priority so it runs after the new box is in the tree. It is
            // asked for only when no symbol is chosen yet.
            if (_stockSymbol.Length == 0) Dispatcher.BeginInvoke(new Action(() => input.Focus()),
                System.Windows.Threading.DispatcherPriority.Input);
            return frame;
        }

        /// <summary>Checks the typed symbol; a new symbol clears the dot and the bars.</summary>
        public void PickStockSymbol(string text) {
            string symbol;
            // CheckSymbol returns a message when the text is rejected and null when it is
            // accepted, with the cleaned symbol in the out value.
            var ask = OmStocksLikeThis.CheckSymbol(text, out symbol);
            // A rejected entry shows the message and leaves the current symbol, dot and bars as
            // they were.
            if (ask != null) { _stockError = ask; BuildHandshake(); return; }
            _stockError = "";
            // Re-entering the same symbol keeps the dot and the loaded bars; a different one
            // clears both.
            if (symbol != _stockSymbol) { _stockSymbol = symbol; _dotTimeT = _dotPrice = double.NaN; _stockBarsFor = null; }
            BuildHandshake();
        }

        // ---- The chart itself: ChartV2 ----

        private FrameworkElement StockChartHost() {
            // The host is built once and then cached, so the canvas, axis and dot overlay keep
            // their state across rebuilds.
            if (_stockChart != null) return _stockChart;
            _stockAxis = new CyleNia.TIProGUI.ChartV2.SlotAxis(
                CyleNia.TIProGUI.ChartV2.SessionCalendar.UsEquities(false), 5);
            _stockCanvas = new CyleNia.TIProGUI.ChartV2.ChartCanvas(
                _stockAxis, new CyleNia.TIProGUI.ChartV2.Drawings.DrawingStore(new OmNoDrawings())) {
                Compact = true,
                Cursor = Cursors.Cross,
            };
            AutomationProperties.SetAutomationId(_stockCanvas, "StockChart");
            // The dot is placed again after every pan, zoom or resize, so it stays on its time and
            // price rather than on a fixed pixel.
            _stockCanvas.ViewChanged += PlaceDotShape;
            _stockCanvas.SizeChanged += (s, e) => PlaceDotShape();
            // Preview events run before the canvas's own mouse handling, so the press is recorded
            // even when the canvas goes on to pan.
            _stockCanvas.PreviewMouseLeftButtonDown += (s, e) => {
                _chartDown = e.GetPosition(_stockCanvas);
                _chartPressed = true;
            };
            _stockCanvas.PreviewMouseLeftButtonUp += (s, e) => {
                // Ignores a release whose press did not start on the canvas.
                if (!_chartPressed) return;
                _chartPressed = false;
                var at = e.GetPosition(_stockCanvas);
                // Distance between press and release: press at (100,50) and release at (103,52) is
                // about 3.6, so a dot drops; release at (105,50) is 5, so nothing happens.
                if ((at - _chartDown).Length > 4) return; // a drag or a scroll: back in time
                DropDotAt(at);
            };
            // The layer takes no hit tests, so clicks go through to the canvas below. Clipping
            // hides a dot that has scrolled out of view.
            _dotLayer = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
            // Stays collapsed until a dot is placed.
            _dotShape = new Ellipse { Width = 14, Height = 14, StrokeThickness = 2, Visibility = Visibility.Collapsed };
            _dotShape.SetResourceReference(Shape.FillProperty, "AccentBrush");
            _dotShape.SetResourceReference(Shape.StrokeProperty, "BgBrush");
            _dotLayer.Children.Add(_dotShape);
            // The frame and the dot layer share the grid's one cell; the layer is added second, so
            // the dot draws over the chart.
            _stockChart = new Grid { Height = StockChartHeight, Margin = new Thickness(0, 14, 0, 0) };
            var frame = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
                ClipToBounds = true, Child = _stockCanvas };
            frame.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            _stockChart.Children.Add(frame);
            _stockChart.Children.Add(_dotLayer);
            return _stockChart;
        }
    }
}
