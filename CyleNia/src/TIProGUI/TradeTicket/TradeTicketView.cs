using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using CyleNia.TIProGUI.SymbolPlus;

namespace CyleNia.TIProGUI.TradeTicket
{
    /// <summary>The ticket, drawn in WPF.</summary>
    /// <remarks>
    /// One view, three fits by width.  Below <see cref="NarrowBelow"/> the Buy / Sell buttons and the
    /// limit row stack; from <see cref="WideFrom"/> on, the quote and market rows go in a left column
    /// and the size, account and order rows in a right one.  Either way the same rows and the same
    /// model.
    ///
    /// The rows are built once per fit and repainted when the model says something changed; model
    /// events may come from any thread, so the repaint is queued on the view's dispatcher.
    /// </remarks>
    public sealed class TradeTicketView : UserControl
    {
        /// <summary>Below this width the ticket stacks.</summary>
        public const double NarrowBelow = 280;
        /// <summary>From this on there is room for the two columns.</summary>
        public const double WideFrom = 480;
        public const double Gap = 6;
        public const double FieldHeight = 30;
        public const double BigButtonHeight = 42;
        public const double ClassicRowHeight = 36;
        public const double MessageMinHeight = 24;

        /// <summary>Narrow enough to stack.</summary>
        private enum Fit { Narrow, Normal, Wide }
        private readonly ScrollViewer _scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        private readonly TradeTicketModel _model;
        private Fit? _fit;
        /// <summary>
        /// Text writes made while this is set are Paint's own, and the TextChanged handlers skip
        /// them.
        /// </summary>
        private bool _painting;                 // only ever set by Paint
        /// <summary>
        /// Written from any thread through Interlocked, and cleared on the dispatcher just before
        /// Paint.
        /// </summary>
        private int _paintQueued;               // a model Changed is never dropped: at most one wake-up is
                                                // outstanding, and the one that runs reads the model's latest
                                                // state

        // Controls the paint updates in place.  They are rebuilt whenever the width class changes.
        private Segmented _modeSeg;
        private Segmented _kindSeg;
        private Segmented _presetSeg;
        private TextBox _symbolBox;
        private TextBox _limitBox;
        private TextBox _qtyBox;
        private TextBlock _last, _change;
        private TextBlock _bidPrice, _askPrice, _spread, _bidSize, _askSize;
        private TextBlock _value, _unit;
        private Border _bidTile, _askTile;
        /// <summary>
        /// The round-lot chips with the size each one highlights for.
        /// </summary>
        private readonly List<(Border Chip, decimal Shares)> _qtyChips = new List<(Border, decimal)>();

        /// <summary>Which quote tile is flashing and which way, or <c>None</c> when neither is.</summary>
        public TicketPrintSide Flashing { get; private set; }

        /// <summary>The logo source for the symbol shown, while there is one.</summary>
        private LogoSource _logoSource;
        private Image _logo;
        private TextBlock _company;
        private string _infoSymbol;
        private int _paintedPrints;
        private DispatcherTimer _flashTimer;

        /// <summary>Looks up a symbol's company name and calls back with it, from any thread.</summary>
        public static Action<string, Action<string>> CompanyNameLookup;
        /// <summary>Finds the logo source for a symbol.</summary>
        public static Func<string, LogoSource> LogoLookup;

        /// <summary>How long a print flashes the quote tile.</summary>
        public static readonly TimeSpan PrintFlash = TimeSpan.FromMilliseconds(500);
        /// <summary>The ticket's account row.  Columns fill its width.</summary>
        private Grid _accountRow;
        /// <summary>The account cell the account-picker choice puts into place.</summary>
        private FrameworkElement _accountCell;
        /// <summary>The auto-send checkbox cell the account-picker choice puts into place.</summary>
        private FrameworkElement _autoSendCell;
        /// <summary>
        /// Star widths set on every paint from the bid's share of the quoted size.
        /// </summary>
        private ColumnDefinition _tugBid, _tugAsk;
        private FrameworkElement _priceRow, _presetRow, _simpleButtons, _proGrid, _confirm;
        private FrameworkElement _halfChip, _allChip;
        private readonly List<Border> _joinButtons = new List<Border>();
        private readonly Dictionary<TicketQuickAction,
            (TextBlock Title, TextBlock Eye)> _quick
            = new Dictionary<TicketQuickAction, (TextBlock, TextBlock)>();
        private TextBlock _confirmText, _status, _accountName, _accountBadge;
        private TextBlock _tif;
        private Border _accountBadgeBox;
        private TextBlock _cancelText;
        private Border _limitButton;
        private Border _rowBuy, _rowSell, _rowSubmit, _statusBox;
        private TextBlock _rowBuyText, _rowSellText;
        private TextBox _rowPriceBox;
        private FrameworkElement _limitRow;
        /// <summary>
        /// The Buy and Sell preview buttons' title and detail lines, filled from the model's plans.
        /// </summary>
        private (TextBlock Title, TextBlock Detail) _buy, _sell;
        private StackPanel _yours;
        private CheckBox _autoSendBox;
        // Tone cells the shared palettes may not hold, registered on load where missing - see
        // EnsureClassicTones.
        private static readonly (string Key, Color Light)[] ClassicTones =
        {
            ("TicketCancelBrush", Color.FromRgb(0xB8, 0x86, 0x0B)),
            ("TicketCancelFgBrush", Color.FromRgb(0x1A, 0x12, 0x00)),
            ("TicketLimitBrush", Color.FromRgb(0xB8, 0x86, 0x0B)),
            ("TicketLimitFgBrush", Color.FromRgb(0x1A, 0x12, 0x00)),
        };

        /// <summary>Point the company-name and logo lookups at the app's symbol details and logo provider.</summary>
        public static void UseAppSymbolInfo()
        {
            CompanyNameLookup = (symbol, done) =>
            {
                // Without a symbol-details cache the name lookup gives up, and done is never
                // called.
                var cache = GuiEnvironment.FindConnectionMaster("")?.SymbolDetailsCacheManager;
                if (cache == null)
                    return;
                cache.Request(symbol, info =>
                {
                    // When no details come back, done is never called and the name stays hidden.
                    if (info != null)
                        done(info.CompanyName ?? "");
                });
            };
            LogoLookup = symbol => CompanyLogoProvider.Shared.Get(symbol);
        }

        /// <summary>Build the view on <paramref name="model"/>.  Call from the window's thread.</summary>
        public TradeTicketView(TradeTicketModel model)
        {
            // The model outlives the view here. The view adds to Changed and never removes it.
            _model = model ?? throw new ArgumentNullException("model");
            _paintedPrints = model.PrintCount;
            Content = _scroll;
            SetResourceReference(BackgroundProperty, "SurfaceBrush");
            // Build returns at once unless the width class changed.
            SizeChanged += (s, e) => Build();
            // By Loaded the window's palette is reachable through resource lookup, so only the
            // keys it lacks get the classic brushes.
            Loaded += (s, e) => EnsureClassicTones();   // the window may have had its palette put on
            Loaded += (s, e) =>
            {
                // Unloaded cleared _infoSymbol through DropSymbolInfo, so a null here means the
                // view has come back into the layout and its logo and name must be filled again.
                if (_infoSymbol == null)                // back in the layout: repaint now rather than
                    PostPaint();                        // wait for the next model change
            };
            // This drops the logo source handler and the flash when the view leaves the tree.
            Unloaded += (s, e) => DropSymbolInfo();
            _model.Changed += PostPaint;
            Build();
        }

        /// <summary>Queue a repaint on the main thread, at most one in flight.</summary>
        /// <remarks>
        /// Changed may fire from any thread and many times a second.  The flag keeps one repaint in
        /// the queue, and Paint reads the model's latest state when it runs, so collapsing several
        /// signals costs nothing.
        /// </remarks>
        private void PostPaint()
        {
            // Exchange returns the old value: only the caller that moves it from 0 to 1 queues a
            // paint, and every caller after that returns until the queued paint clears it.
            if (Interlocked.Exchange(ref _paintQueued, 1) != 0)
                return;
            // The flag is cleared before Paint runs, not after, so a Changed that fires during the
            // paint queues a fresh one rather than being swallowed by a paint that has already
            // read the model.
            Dispatcher.BeginInvoke(new Action(() => { Volatile.Write(ref _paintQueued, 0); Paint(); }));
        }

        /// <summary>
        /// Register the ticket's tone cells - the cancel and limit gold and their inks - with their
        /// classic values, where no palette supplies them.
        /// </summary>
        /// <remarks>
        /// Called from Loaded, by when the window's palette is in place, so a palette that holds
        /// these keys wins.
        /// </remarks>
        private void EnsureClassicTones()
        {
            foreach (var tone in ClassicTones)
            {
                // TryFindResource searches up the tree and into the application, so a palette
                // brush anywhere above wins over the classic one.
                if (TryFindResource(tone.Key) != null)
                    continue;
                var brush = new SolidColorBrush(tone.Light);
                // A frozen brush can be shared and needs no change tracking.
                brush.Freeze();
                Resources[tone.Key] = brush;
            }
        }

        /// <summary>The model the view shows.</summary>
        public TradeTicketModel Model { get { return _model; } }

        private Fit FitFor(double width)
        {
            // ActualWidth is 0 before the first layout pass. Normal is the guess until SizeChanged
            // brings the real width.
            if (width <= 0) return Fit.Normal;          // not measured yet
            if (width < NarrowBelow) return Fit.Narrow;
            if (width >= WideFrom) return Fit.Wide;
            return Fit.Normal;
        }

        /// <summary>Rebuild the body for the current width.</summary>
        private void Build()
        {
            var fit = FitFor(ActualWidth);
            // Only a change of width class rebuilds. Resizing inside one class keeps the controls
            // and anything typed into them, and the first measured width (moving off the
            // unmeasured Normal) rebuilds only if it lands in another class.
            if (fit == _fit) return;

            _fit = fit;
            // These lists are refilled by the builders below. Clearing them first keeps Paint from
            // touching controls of the old fit that are no longer in the tree.
            _qtyChips.Clear();
            _quick.Clear();
            _joinButtons.Clear();
            bool narrow = fit == Fit.Narrow;

            // --- the rows -------------------------------------------------------------------
            var mode = _modeSeg = new Segmented(new[] { "Simple", "Pro" },
                i => _model.SetMode(i == 0 ? TicketMode.Simple : TicketMode.Pro));
            var modeRow = mode.Root;
            modeRow.HorizontalAlignment = HorizontalAlignment.Left;

            var head = BuildHead(narrow);
            var quote = BuildQuote(narrow);
            var kind = (_kindSeg = new Segmented(new[] { "Market", "Limit" },
                i => _model.SetKind(i == 0 ? TicketOrderKind.Market : TicketOrderKind.Limit),
                stretch: true)).Root;

            _priceRow = BuildPriceRow();
            _presetRow = (_presetSeg = new Segmented(new[] { "Bid", "Mid", "Ask", "Last" },
                i => _model.SetPreset((TicketPricePreset)i), stretch: true, chips: true)).Root;
            var quantity = BuildQuantity();
            var chips = BuildQuantityChips();

            var account = BuildAccountRow();

            _simpleButtons = BuildSimpleButtons(narrow);
            _proGrid = BuildProGrid(narrow);

            _confirm = BuildConfirm();
            var message = BuildMessageBox();

            _yours = new StackPanel();

            var marketColumn = Stack(6, kind, _priceRow, _presetRow);
            var actionColumn = Stack(6, _confirm, _simpleButtons, _proGrid, message);

            FrameworkElement body;
            if (fit == Fit.Wide)
            {
                // Two columns: the quote and market rows on the left, the order on the right.
                var columns = new Grid();
                columns.ColumnDefinitions.Add(new ColumnDefinition());                       // market
                columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
                columns.ColumnDefinitions.Add(new ColumnDefinition());                       // action

                var left = Stack(6, quote, marketColumn);
                var right = Stack(6, quantity, chips, account, actionColumn);
                Grid.SetColumn(right, 2);
                columns.Children.Add(left);
                columns.Children.Add(right);
                body = Stack(8, Row(modeRow, head), columns, _yours);
            }
            else
            {
                body = Stack(6, modeRow, head, quote, marketColumn, quantity, chips, account, actionColumn,
                    _yours);
            }

            var padding = new Border
            {
                Padding = new Thickness(10, 8, 10, 8),
                Child = body,
            };
            _scroll.Content = padding;
            Paint();
        }

        // ================================================================= construction

        /// <summary>The symbol box with the logo and company name, and the last price and change.</summary>
        private FrameworkElement BuildHead(bool narrow)
        {
            _symbolBox = new TextBox
            {
                FontSize = 14, FontWeight = FontWeights.Bold,
                CharacterCasing = CharacterCasing.Upper, MinWidth = 60,
                VerticalAlignment = VerticalAlignment.Center,     // its row is a little taller than it
                ToolTip = "Symbol - type and press Enter",
            };
            StyleInput(_symbolBox);
            _symbolBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return) _model.SetSymbol(_symbolBox.Text);
            };
            _symbolBox.LostKeyboardFocus += (s, e) => _model.SetSymbol(_symbolBox.Text);

            _last = Text("", narrow ? 14 : 15, FontWeights.Bold, "TextBrush");
            _last.HorizontalAlignment = HorizontalAlignment.Right;
            _change = Text("", 10, FontWeights.Normal, "TextMutedBrush");
            _change.HorizontalAlignment = HorizontalAlignment.Right;

            // The company's logo, where there is one for the symbol - see PaintSymbolInfo.
            _logo = new Image
            {
                Width = 26, Height = 26, Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
            };
            RenderOptions.SetBitmapScalingMode(_logo, BitmapScalingMode.HighQuality);

            _company = Text("", 10, FontWeights.Normal, "TextMutedBrush");
            _company.TextTrimming = TextTrimming.CharacterEllipsis;
            _company.Margin = new Thickness(2, 0, 0, 0);
            _company.Visibility = Visibility.Collapsed;

            var left = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children = { _symbolBox, _company },
            };
            var symbol = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(_logo, Dock.Left);
            symbol.Children.Add(_logo);
            symbol.Children.Add(left);

            var numbers = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
                Children = { _last, _change },
            };
            var panel = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(numbers, Dock.Right);
            panel.Children.Add(numbers);
            panel.Children.Add(symbol);

            // The new logo and company controls start empty, so the cached symbol is forgotten and
            // the next paint's PaintSymbolInfo fills them again.
            _infoSymbol = null;             // so the symbol is looked up afresh with the new controls
            return panel;
        }

        /// <summary>The bid and ask tiles with the spread between them, and the sizes under those.</summary>
        private FrameworkElement BuildQuote(bool narrow)
        {
            var bidLabel = Text("Bid", 9.5, FontWeights.Normal, "TextMutedBrush");
            var askLabel = Text("Ask", 9.5, FontWeights.Normal, "TextMutedBrush");
            askLabel.HorizontalAlignment = HorizontalAlignment.Right;
            _bidPrice = Text("-", narrow ? 14 : 16, FontWeights.Bold, "TextBrush");
            _askPrice = Text("-", narrow ? 14 : 16, FontWeights.Bold, "TextBrush");
            _askPrice.HorizontalAlignment = HorizontalAlignment.Right;

            _bidTile = Tile(new StackPanel { Children = { bidLabel, _bidPrice } },
                () => _model.PickQuoteSide(true));
            _askTile = Tile(new StackPanel { Children = { askLabel, _askPrice } },
                () => _model.PickQuoteSide(false));
            _bidTile.ToolTip = "Use the bid as the limit price (and in the Limit Order row)";
            _askTile.ToolTip = "Use the ask as the limit price (and in the Limit Order row)";

            _spread = Text("-", 12, FontWeights.Bold, "TextBrush");
            _spread.HorizontalAlignment = HorizontalAlignment.Center;
            var spreadLabel = Text("spread", 8.5, FontWeights.Normal, "TextMutedBrush");
            spreadLabel.HorizontalAlignment = HorizontalAlignment.Center;
            var spreadBox = Box(new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children = { _spread, spreadLabel },
            }, "SurfaceBrush", "LineHoverBrush", 8, new Thickness(6, 1, 6, 1));
            spreadBox.MinWidth = narrow ? 40 : 50;
            spreadBox.Margin = new Thickness(6, 0, 6, 0);
            spreadBox.VerticalAlignment = VerticalAlignment.Center;
            spreadBox.ToolTip = "Spread (ask - bid)";

            // Tile, spread, tile.  A bare Grid is used rather than a DockPanel so the tiles keep
            // filling the width.
            var columns = new Grid();
            columns.ColumnDefinitions.Add(new ColumnDefinition());
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            columns.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(spreadBox, 1);
            Grid.SetColumn(_askTile, 2);
            columns.Children.Add(_bidTile);
            columns.Children.Add(spreadBox);
            columns.Children.Add(_askTile);

            // And the tug under it: width in proportion to the bid's share against the ask's.
            var tug = new Grid { Height = 6, ClipToBounds = true };
            tug.ColumnDefinitions.Add(_tugBid = new ColumnDefinition());
            tug.ColumnDefinitions.Add(_tugAsk = new ColumnDefinition());
            var tugGain = new Border { CornerRadius = new CornerRadius(3, 0, 0, 3) };
            tugGain.SetResourceReference(Border.BackgroundProperty, "GainBrush");
            var tugLoss = new Border { CornerRadius = new CornerRadius(0, 3, 3, 0) };
            tugLoss.SetResourceReference(Border.BackgroundProperty, "LossBrush");
            Grid.SetColumn(tugLoss, 1);
            tug.Children.Add(tugGain);
            tug.Children.Add(tugLoss);
            // A small gap at the middle so the two halves do not look like one bar.
            var mid = new Border { Width = 2, HorizontalAlignment = HorizontalAlignment.Center };
            mid.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            Grid.SetColumnSpan(mid, 2);
            tug.Children.Add(mid);
            tug.ToolTip = "Size at the bid against size at the ask";

            _bidSize = Text("", 9.5, FontWeights.Normal, "TextMutedBrush");
            _askSize = Text("", 9.5, FontWeights.Normal, "TextMutedBrush");
            var sizes = new DockPanel { LastChildFill = false };
            DockPanel.SetDock(_askSize, Dock.Right);
            sizes.Children.Add(_bidSize);
            sizes.Children.Add(_askSize);

            return Stack(3, columns, tug, sizes);
        }

        /// <summary>The limit-price box with its tick buttons.</summary>
        private FrameworkElement BuildPriceRow()
        {
            _limitBox = new TextBox
            {
                FontSize = 13, FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,   // its row is taller than it is high
            };
            StyleInput(_limitBox);
            _limitBox.TextChanged += (s, e) =>
            {
                // Both conditions are needed. Paint writes Text under _painting, and only a box
                // with the keyboard focus is being typed into, so neither of those writes echoes
                // back to the model.
                if (!_painting && _limitBox.IsKeyboardFocusWithin)
                {
                    decimal typed;
                    // Text that does not parse, including an empty box, sends null, which the
                    // model reads as no price. The invariant culture means a comma is a group
                    // separator and never a decimal point.
                    _model.SetTypedPrice(decimal.TryParse(_limitBox.Text,
                        NumberStyles.Number, CultureInfo.InvariantCulture, out typed)
                            ? (decimal?)typed : null);
                }
            };
            var down = SmallButton("−", () => _model.Step(-1));
            var up = SmallButton("+", () => _model.Step(1));
            up.Margin = new Thickness(6, 0, 0, 0);

            var panel = new DockPanel { LastChildFill = true };
            var label = Text("Limit", 10.5, FontWeights.Normal, "TextMutedBrush");
            label.Margin = new Thickness(0, 0, 8, 0);
            label.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(label, Dock.Left);
            DockPanel.SetDock(up, Dock.Right);
            DockPanel.SetDock(down, Dock.Right);
            panel.Children.Add(label);
            panel.Children.Add(up);
            panel.Children.Add(down);
            panel.Children.Add(_limitBox);
            return Field(panel);
        }

        /// <summary>Quantity box + unit + value.</summary>
        private FrameworkElement BuildQuantity()
        {
            _qtyBox = new TextBox
            {
                FontSize = 13, FontWeight = FontWeights.Bold, MinWidth = 50,
                VerticalAlignment = VerticalAlignment.Center,   // its row is taller than it is high
            };
            StyleInput(_qtyBox);
            _qtyBox.TextChanged += (s, e) =>
            {
                if (!_painting && _qtyBox.IsKeyboardFocusWithin)
                {
                    decimal q;
                    // Text that does not parse sends 0, not null, so a cleared quantity box reads
                    // as zero size.
                    _model.SetQuantity(decimal.TryParse(_qtyBox.Text, NumberStyles.Number,
                        CultureInfo.InvariantCulture, out q) ? q : 0);
                }
            };
            _unit = Text("shares ▾", 10.5, FontWeights.Normal, "TextMutedBrush");
            _unit.VerticalAlignment = VerticalAlignment.Center;
            _unit.Margin = new Thickness(8, 0, 0, 0);
            _unit.Cursor = Cursors.Hand;
            _unit.ToolTip = "Shares or dollars";
            _unit.MouseLeftButtonUp += (s, e) => _model.SetSizeInDollars(!_model.SizeInDollars);

            _value = Text("", 10.5, FontWeights.Normal, "TextMutedBrush");
            _value.VerticalAlignment = VerticalAlignment.Center;

            var label = Text("Qty", 10.5, FontWeights.Normal, "TextMutedBrush");
            label.Margin = new Thickness(0, 0, 8, 0);
            label.VerticalAlignment = VerticalAlignment.Center;
            var panel = new DockPanel { LastChildFill = false };
            DockPanel.SetDock(_value, Dock.Right);
            panel.Children.Add(label);
            panel.Children.Add(_qtyBox);
            panel.Children.Add(_unit);
            panel.Children.Add(_value);
            return Field(panel);
        }

        /// <summary>
        /// The quick-size chips - three round-lot chips and the two position chips - as one full-width
        /// row of equal cells.
        /// </summary>
        /// <remarks>
        /// One <see cref="System.Windows.Controls.Primitives.UniformGrid"/> divides the row into
        /// equal cells.  The round-lot chips carry their size (the first press sets it, every press
        /// after adds it); the position chips size the order at half of what is held and all of it.
        /// </remarks>
        private FrameworkElement BuildQuantityChips()
        {
            var row = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1 };
            foreach (var shares in new[] { 100m, 500m, 1000m })
            {
                var fixedShares = shares;
                var chip = Chip(shares == 1000m ? "1K" : shares.ToString("0", CultureInfo.InvariantCulture),
                    () => _model.PressSizeChip(fixedShares));
                var shown = fixedShares.ToString("N0", CultureInfo.InvariantCulture);
                chip.ToolTip = "First press sets " + shown + " shares, each press after adds " + shown;
                _qtyChips.Add((chip, fixedShares));
                row.Children.Add(chip);
            }
            _halfChip = Chip("½", () => _model.SizeFromPosition(true));
            _halfChip.ToolTip = "Half of your position";
            _allChip = Chip("All", () => _model.SizeFromPosition(false));
            _allChip.ToolTip = "All of your position";
            row.Children.Add(_halfChip);
            row.Children.Add(_allChip);
            return row;
        }

        /// <summary>The account picker (dot + name + SIM badge), the time-in-force menu and auto-send.</summary>
        private FrameworkElement BuildAccountRow()
        {
            var dot = new Ellipse
            {
                Width = 7, Height = 7, Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            dot.SetResourceReference(Shape.FillProperty, "ConnectedBrush");

            _accountName = Text("No broker connected", 10.5, FontWeights.Normal, "TextBrush");
            _accountName.TextTrimming = TextTrimming.CharacterEllipsis;
            _accountName.VerticalAlignment = VerticalAlignment.Center;
            _accountBadge = Text("SIM", 8.5, FontWeights.Bold, "TextMutedBrush");
            _accountBadgeBox = Box(_accountBadge, "InsetBrush", "LineBrush", 4, new Thickness(4, 0, 4, 0));
            _accountBadgeBox.Margin = new Thickness(6, 0, 0, 0);
            _accountBadgeBox.VerticalAlignment = VerticalAlignment.Center;

            // One cell: the dot, the name and, right-anchored, the SIM / LIVE badge.
            var account = new DockPanel
            {
                LastChildFill = true, HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = Cursors.Hand, Background = Brushes.Transparent,
                ToolTip = "Account",
            };
            DockPanel.SetDock(dot, Dock.Left);
            DockPanel.SetDock(_accountBadgeBox, Dock.Right);
            account.Children.Add(dot);
            account.Children.Add(_accountBadgeBox);
            account.Children.Add(_accountName);
            account.MouseLeftButtonUp += (s, e) => ShowAccountMenu(account);
            account.Margin = new Thickness(0, 0, 6, 0);

            _tif = Text("Day ▾", 10.5, FontWeights.Normal, "TextMutedBrush");
            _tif.Cursor = Cursors.Hand;
            _tif.VerticalAlignment = VerticalAlignment.Center;
            _tif.HorizontalAlignment = HorizontalAlignment.Left;
            _tif.Margin = new Thickness(0, 0, 6, 0);
            _tif.ToolTip = "Time in force";
            _tif.MouseLeftButtonUp += (s, e) => ShowTifMenu(_tif);

            var autoSend = BuildAutoSend();
            autoSend.HorizontalAlignment = HorizontalAlignment.Left;

            var row = new Grid { Height = 18 };
            row.Children.Add(account);
            row.Children.Add(_tif);
            row.Children.Add(autoSend);

            // The columns are re-shared whenever the row's width changes (see GiveTheAccountRoom).
            _accountRow = row;
            _accountCell = account;
            _autoSendCell = autoSend;
            LayAccountRow(3);
            row.SizeChanged += (s, e) =>
            {
                if (e.WidthChanged)
                    GiveTheAccountRoom();
            };
            return row;
        }

        /// <summary>
        /// Lay the account row into <paramref name="columns"/> equal columns - 3 (the normal row:
        /// picker, TIF, auto-send) or 5 (while a position is held).
        /// TIF and auto-send then share the columns after the first.
        /// </summary>
        /// <remarks>
        /// The columns are then re-shared to the measured width of the account row - see
        /// <see cref="GiveTheAccountRoom"/>.
        /// </remarks>
        private void LayAccountRow(int columns)
        {
            if (_accountRow == null || _accountRow.ColumnDefinitions.Count == columns)
                return;
            _accountRow.ColumnDefinitions.Clear();
            for (int i = 0; i < columns; i++)
                _accountRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Three columns: the account, TIF and auto-send take one each. Five columns: the
            // account, TIF across columns 1 and 2, and auto-send across 3 and 4.
            int tifSpan = (columns > 3) ? 3 : 2;
            Grid.SetColumn(_accountCell, 0);
            Grid.SetColumn(_tif, 1);
            Grid.SetColumnSpan(_tif, tifSpan - 1);
            Grid.SetColumn(_autoSendCell, tifSpan);
            Grid.SetColumnSpan(_autoSendCell, columns - tifSpan);
            // The equal split is only the starting layout. The account cell is then widened to fit
            // its name.
            GiveTheAccountRoom();
        }

        /// <summary>
        /// Widen the account cell into the columns its name needs, as far as the TIF and auto-send
        /// cells allow.
        /// </summary>
        /// <remarks>
        /// The account cell is measured at an infinite width (it ellipsises, so its desired width is
        /// its widest text).
        /// </remarks>
        private void GiveTheAccountRoom()
        {
            if (_accountRow == null)
                return;
            int columns = _accountRow.ColumnDefinitions.Count;
            if (columns == 0)
                return;
            int tifSpan = (columns > 3) ? 3 : 2;
            // For example, a 300-pixel row in 3 columns gives a 100-pixel share. An account name
            // 140 pixels wide then asks for two columns.
            double share = _accountRow.ActualWidth / columns;            // width of one normal column
            int tifSpanWanted = 1;
            bool autoSendOnItsOwnHalf = false;
            double columnShift = 0;
            // Before layout ActualWidth is 0. In that case the account stays at one column and
            // nothing is measured.
            if (share > 0)
            {
                _accountCell.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double accountWanted = _accountCell.DesiredSize.Width;
                // Measuring at infinity leaves a stale DesiredSize. InvalidateMeasure makes the
                // next layout pass measure the cell again against its real column.
                _accountCell.InvalidateMeasure();
                if (tifSpan > 2)
                {
                    // five columns: the account takes as many as its name needs, up to two
                    for (; tifSpanWanted < tifSpan - 1 && accountWanted > share * tifSpanWanted; tifSpanWanted++)
                    { }
                }
                else if (accountWanted > share)
                {
                    _tif.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    double tifWanted = _tif.DesiredSize.Width;
                    _tif.InvalidateMeasure();
                    Thickness margin = _autoSendCell.Margin;
                    _autoSendCell.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    double autoSendWanted = _autoSendCell.DesiredSize.Width
                                            - margin.Left - margin.Right;
                    _autoSendCell.InvalidateMeasure();
                    // Only when TIF and auto-send fit one column together does the account take
                    // two. Otherwise it stays at one column and its name is ellipsised.
                    if (tifWanted + autoSendWanted <= share)
                    {
                        // TIF and auto-send fit one column together: the account takes two, and the
                        // auto-send box is pushed past the TIF text in the last one
                        tifSpanWanted = 2;
                        autoSendOnItsOwnHalf = true;
                        columnShift = tifWanted;
                    }
                }
            }
            // Once the account spans columns 0 and 1, TIF spans the rest of the row, and auto-send
            // sits in the same last cell, shifted right by TIF's width.
            int autoSendSpanWanted = autoSendOnItsOwnHalf ? columns - tifSpanWanted : tifSpan - tifSpanWanted;
            // Each property is written only when it differs. A write would invalidate the row's
            // layout, and this runs from the row's own SizeChanged and on every paint.
            if (Grid.GetColumnSpan(_accountCell) != tifSpanWanted)
                Grid.SetColumnSpan(_accountCell, tifSpanWanted);
            if (Grid.GetColumn(_tif) != tifSpanWanted)
                Grid.SetColumn(_tif, tifSpanWanted);
            if (Grid.GetColumnSpan(_tif) != autoSendSpanWanted)
                Grid.SetColumnSpan(_tif, autoSendSpanWanted);
            if (_autoSendCell.Margin.Left != columnShift)
                _autoSendCell.Margin = new Thickness(columnShift, 0, 0, 0);
        }

        /// <summary>
        /// The auto-send check box: off reads every order back before it goes, on sends straight
        /// away.
        /// </summary>
        private FrameworkElement BuildAutoSend()
        {
            _autoSendBox = new CheckBox
            {
                Content = "Auto send", FontSize = 10, VerticalAlignment = VerticalAlignment.Center,
                IsChecked = _model.AutoSend,
                ToolTip = "Off: every order is read back before it goes.\n"
                          + "On: the Buy and Sell buttons send straight away.\n"
                          + "A real-money account is asked about once a session either way.",
            };
            _autoSendBox.SetResourceReference(Control.ForegroundProperty, "TextMutedBrush");
            _autoSendBox.Checked += (s, e) => _model.SetAutoSend(true);
            _autoSendBox.Unchecked += (s, e) => _model.SetAutoSend(false);
            return _autoSendBox;
        }
        private FrameworkElement BuildSimpleButtons(bool narrow)
        {
            var buy = BigButton(true, false, out _buy, () => _model.Send(true));
            var sell = BigButton(false, false, out _sell, () => _model.Send(false));
            var grid = new Grid();
            if (narrow)
            {
                // Stacked, the way the mockup draws the narrow layout.
                grid.RowDefinitions.Add(new RowDefinition());
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) });
                grid.RowDefinitions.Add(new RowDefinition());
                Grid.SetRow(sell, 2);
            }
            else
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                Grid.SetColumn(sell, 2);
            }
            grid.Children.Add(buy);
            grid.Children.Add(sell);
            return grid;
        }

        /// <summary>The three quick-send pairs, Cancel + Limit Order, the limit row.</summary>
        private FrameworkElement BuildProGrid(bool narrow)
        {
            var stack = new StackPanel();

            Quick(stack, TicketQuickAction.SellBid, TicketQuickAction.BuyAsk, false, false);
            Quick(stack, TicketQuickAction.JoinBid, TicketQuickAction.JoinAsk, true, true);
            Quick(stack, TicketQuickAction.SellMarket, TicketQuickAction.BuyMarket, false, false);

            var cancel = BuildCancelAndLimit();
            cancel.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(cancel);

            _limitRow = BuildLimitRow(narrow);
            _limitRow.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(_limitRow);
            return stack;
        }

        /// <summary>One row of two compact quick-send buttons; <paramref name="join"/> marks the join pair.</summary>
        private void Quick(StackPanel stack, TicketQuickAction left, TicketQuickAction right, bool passive,
            bool join)
        {
            var row = new Grid { Margin = new Thickness(0, stack.Children.Count == 0 ? 0 : 6, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            (TextBlock, TextBlock) leftTexts, rightTexts;
            var leftButton = BigButton(TicketOrderPlanner.Describe(left).Buy, passive, out leftTexts,
                () => _model.SendQuick(left), compact: true);
            var rightButton = BigButton(TicketOrderPlanner.Describe(right).Buy, passive, out rightTexts,
                () => _model.SendQuick(right), compact: true);
            _quick[left] = leftTexts;
            _quick[right] = rightTexts;
            Grid.SetColumn(rightButton, 2);
            if (join)
            {
                _joinButtons.Add(leftButton);
                _joinButtons.Add(rightButton);
            }
            row.Children.Add(leftButton);
            row.Children.Add(rightButton);
            stack.Children.Add(row);
        }

        /// <summary>
        /// The Cancel button with its cancel-mode chooser, and the Limit Order button - one row,
        /// half and half.
        /// </summary>
        /// <remarks>
        /// The chooser is a separate little button at the right edge of Cancel rather than a
        /// <see cref="ContextMenu"/> on the whole thing, so a click on Cancel itself always cancels.
        /// </remarks>
        private FrameworkElement BuildCancelAndLimit()
        {
            _cancelText = Text("Cancel Order", 12, FontWeights.Bold, "TicketCancelFgBrush");
            _cancelText.TextTrimming = TextTrimming.CharacterEllipsis;
            var cancel = GoldButton(_cancelText, "TicketCancelBrush", () => _model.PressCancel());
            cancel.CornerRadius = new CornerRadius(8, 0, 0, 8);
            cancel.ToolTip = "Cancel the order this ticket last sent - or, from ▾, every order for the symbol. Stops are kept.";

            var arrowText = Text("▾", 12, FontWeights.Bold, "TicketCancelFgBrush");
            var arrow = GoldButton(arrowText, "TicketCancelBrush", null);
            arrow.CornerRadius = new CornerRadius(0, 8, 8, 0);
            arrow.Width = 26;
            arrow.Margin = new Thickness(1, 0, 0, 0);
            arrow.ToolTip = "Choose what Cancel does: this order, or all orders for the symbol";
            Clickable(arrow, () => ShowCancelMenu(arrow));

            var cancelPair = new Grid();
            cancelPair.ColumnDefinitions.Add(new ColumnDefinition());
            cancelPair.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(arrow, 1);
            cancelPair.Children.Add(cancel);
            cancelPair.Children.Add(arrow);

            // The same gold (rgb 184,134,11).
            _limitButton = GoldButton(Text("Limit Order", 12, FontWeights.Bold, "TicketLimitFgBrush"),
                "TicketLimitBrush", () => _model.ToggleLimitRow());
            _limitButton.ToolTip = "Show / hide the limit order row";

            // Cancel on the left, Limit Order on the right.
            var row = new Grid { ColumnDefinitions = { new ColumnDefinition() } };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(_limitButton, 2);
            row.Children.Add(cancelPair);
            row.Children.Add(_limitButton);
            return row;
        }

        /// <summary>The Limit-Order row: Buy / Sell, a price, − / +, Submit.</summary>
        private FrameworkElement BuildLimitRow(bool narrow)
        {
            _rowBuyText = Text("BUY", 11, FontWeights.Bold, "TextBrush");
            _rowSellText = Text("SELL", 11, FontWeights.Bold, "TextBrush");
            _rowBuy = SideButton(_rowBuyText, () => _model.SetLimitRowSide(true));
            _rowSell = SideButton(_rowSellText, () => _model.SetLimitRowSide(false));
            _rowSell.Margin = new Thickness(1, 0, 0, 0);

            _rowPriceBox = new TextBox
            {
                FontSize = 13, FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,   // its row is taller than it is high
                ToolTip = "Limit price",
            };
            StyleInput(_rowPriceBox);
            _rowPriceBox.TextChanged += (s, e) =>
            {
                if (!_painting && _rowPriceBox.IsKeyboardFocusWithin)
                {
                    decimal typed;
                    _model.SetLimitRowPrice(decimal.TryParse(_rowPriceBox.Text,
                        NumberStyles.Number, CultureInfo.InvariantCulture, out typed)
                            ? (decimal?)typed : null);
                }
            };
            var up = Stepper("▴", () => _model.StepLimitRow(1));
            up.ToolTip = "Up one tick";
            var down = Stepper("▾", () => _model.StepLimitRow(-1));
            down.ToolTip = "Down one tick";
            down.Margin = new Thickness(0, 1, 0, 0);
            var steps = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0),
                Children = { up, down },
            };
            var priceInner = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(steps, Dock.Right);
            priceInner.Children.Add(steps);
            priceInner.Children.Add(_rowPriceBox);
            var price = Box(priceInner, "InsetBrush", "LineBrush", 7, new Thickness(8, 0, 3, 0));
            price.Height = FieldHeight;

            var submitText = Text("Submit", 12, FontWeights.Bold, "BgBrush");
            submitText.HorizontalAlignment = HorizontalAlignment.Center;
            submitText.VerticalAlignment = VerticalAlignment.Center;
            _rowSubmit = new Border
            {
                CornerRadius = new CornerRadius(7), Height = FieldHeight,
                Padding = new Thickness(8, 0, 8, 0), Child = submitText,
            };
            _rowSubmit.SetResourceReference(Border.BackgroundProperty, "GainBrush");
            Clickable(_rowSubmit, () => _model.SubmitLimitRow());

            // Buy / Sell, the price box and Submit share the row 2 : 2 : 1.
            var sides = new Grid();
            sides.ColumnDefinitions.Add(new ColumnDefinition());
            sides.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(_rowSell, 1);
            sides.Children.Add(_rowBuy);
            sides.Children.Add(_rowSell);

            var grid = new Grid();
            if (narrow)
            {
                // The Buy/Sell pair on its own row and the price box with Submit beneath it - the
                // split the mockup gives its narrow layout.
                grid.RowDefinitions.Add(new RowDefinition());
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) });
                grid.RowDefinitions.Add(new RowDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                Grid.SetColumnSpan(sides, 3);
                Grid.SetRow(price, 2);
                Grid.SetRow(_rowSubmit, 2);
                Grid.SetColumn(_rowSubmit, 2);
            }
            else
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(price, 2);
                Grid.SetColumn(_rowSubmit, 4);
            }
            grid.Children.Add(sides);
            grid.Children.Add(price);
            grid.Children.Add(_rowSubmit);
            return grid;
        }

        /// <summary>The message box - one line of what happened, in red when it is a problem.</summary>
        /// <remarks>
        /// A plain box rather than a disabled <c>TextBox</c>, so the text keeps the normal ink on the
        /// inset fill; a problem turns the text, fill and border red.
        /// </remarks>
        private FrameworkElement BuildMessageBox()
        {
            _status = Text("", 10.5, FontWeights.SemiBold, "TextBrush");
            _status.TextWrapping = TextWrapping.Wrap;
            _statusBox = Box(_status, "InsetBrush", "LineBrush", 6, new Thickness(8, 4, 8, 4));
            _statusBox.MinHeight = MessageMinHeight;
            _statusBox.ToolTip = "Messages: what was sent, canceled or refused";
            return _statusBox;
        }

        /// <summary>The read-the-send-back confirmation bar.</summary>
        private FrameworkElement BuildConfirm()
        {
            _confirmText = Text("", 11.5, FontWeights.SemiBold, "TextBrush");
            _confirmText.TextWrapping = TextWrapping.Wrap;
            var yes = BigButtonPlain("Yes", "AccentBrush", "BgBrush", () => _model.AnswerPending());
            var no = BigButtonPlain("Not now", "ButtonFillBrush", "TextBrush",
                () => _model.CancelPending());
            no.Margin = new Thickness(8, 0, 0, 0);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            buttons.Children.Add(yes);
            buttons.Children.Add(no);
            return Box(new StackPanel { Children = { _confirmText, buttons } },
                "InsetBrush", "AccentBrush", 8, new Thickness(10, 6, 10, 6));
        }

        // ================================================================= painting

        /// <summary>Refresh every row from the model, in place.</summary>
        private void Paint()
        {
            if (_symbolBox == null) return;
            _painting = true;
            try { PaintCore(); }
            finally { _painting = false; }
        }

        private void PaintCore()
        {
            var m = _model;
            var q = m.Quote;
            int d = m.Decimals;

            string Money(decimal v)
            {
                return v.ToString("N" + d, CultureInfo.InvariantCulture);
            }

            _modeSeg.Select(m.Mode != TicketMode.Simple ? 1 : 0);
            // Text is written only when it differs, which keeps the caret where it is on a repaint
            // that changes nothing.
            if (!_symbolBox.IsKeyboardFocusWithin && _symbolBox.Text != m.Symbol)
                _symbolBox.Text = m.Symbol;

            _last.Text = q == null || q.Last <= 0 ? "-" : Money(q.Last);
            if (q != null && q.Last > 0 && q.PreviousClose > 0)
            {
                decimal diff = q.Last - q.PreviousClose;
                // The minus is U+2212, not a hyphen, to match the widths of the other figures.
                _change.Text = (diff >= 0 ? "+" : "−") + Money(Math.Abs(diff)) + "  "
                    + (diff >= 0 ? "+" : "−")
                    + (Math.Abs(diff) / q.PreviousClose * 100).ToString("0.00",
                        CultureInfo.InvariantCulture) + "%";
                _change.SetResourceReference(TextBlock.ForegroundProperty,
                    diff >= 0 ? "GainBrush" : "LossBrush");
            }
            else _change.Text = "";

            _bidPrice.Text = q == null || q.Bid <= 0 ? "-" : Money(q.Bid);
            _askPrice.Text = q == null || q.Ask <= 0 ? "-" : Money(q.Ask);
            _spread.Text = q == null || q.Spread == null ? "-" : Money(q.Spread.Value);
            // The bid's share of the width; never zero, so a quiet side still has a visible sliver.
            double share = q?.BidShare ?? 0.5;
            // A star width of 0 would collapse the column, so 0.001 keeps it.
            _tugBid.Width = new GridLength(Math.Max(0.001, share), GridUnitType.Star);
            _tugAsk.Width = new GridLength(Math.Max(0.001, 1 - share), GridUnitType.Star);
            _bidSize.Text = q == null ? ""
                : q.BidSize.ToString("N0", CultureInfo.InvariantCulture) + " sh"
                  + (q.BidCount > 0 ? " · " + q.BidCount + " quoting" : "");
            _askSize.Text = q == null ? ""
                : (q.AskCount > 0 ? q.AskCount + " quoting · " : "")
                  + q.AskSize.ToString("N0", CultureInfo.InvariantCulture) + " sh";

            bool simple = m.Mode == TicketMode.Simple;
            bool limit = m.Kind == TicketOrderKind.Limit;
            Highlight(_bidTile, simple && limit && m.Preset == TicketPricePreset.Bid);
            Highlight(_askTile, simple && limit && m.Preset == TicketPricePreset.Ask);
            PaintSymbolInfo(m.Symbol);
            // PrintCount is compared rather than LastPrintSide, so two prints in a row on the same
            // side still start a new flash. The count was taken in the constructor, so a print
            // from before the view existed does not flash.
            if (m.PrintCount != _paintedPrints)
            {
                _paintedPrints = m.PrintCount;
                StartFlash(m.LastPrintSide);
            }
            // This goes after Highlight on purpose: a flash overrides the tile's selected frame
            // until the timer clears it and Paint runs again.
            if (Flashing == TicketPrintSide.Bid)
                FlashFrame(_bidTile, "LossBrush");
            if (Flashing == TicketPrintSide.Ask)
                FlashFrame(_askTile, "GainBrush");

            _kindSeg.Root.Visibility = simple ? Visibility.Visible : Visibility.Collapsed;
            _kindSeg.Select(limit ? 1 : 0);
            _priceRow.Visibility = simple && limit ? Visibility.Visible : Visibility.Collapsed;
            _presetRow.Visibility = simple && limit ? Visibility.Visible : Visibility.Collapsed;
            // "Typed" matches no chip, so none is selected.
            _presetSeg.Select((int)m.Preset == (int)TicketPricePreset.Typed
                ? -1 : (int)m.Preset);
            // A box the user is typing in is never overwritten, so a quote tick cannot wipe a
            // half-typed price. The same rule applies to the quantity, symbol and limit-row boxes.
            if (!_limitBox.IsKeyboardFocusWithin)
                _limitBox.Text = m.LimitPrice == null ? "" : Money(m.LimitPrice.Value);
            if (!_qtyBox.IsKeyboardFocusWithin)
                _qtyBox.Text = m.Quantity.ToString("0.##", CultureInfo.InvariantCulture);
            _unit.Text = (m.SizeInDollars ? "dollars" : "shares") + " ▾";

            // In dollar mode the box holds dollars and this is the share count they buy. It may be
            // null, for example with no price to divide by.
            decimal? shares = TicketOrderPlanner.SharesFor(m.Quantity, m.SizeInDollars, q);
            // A market order is valued at the last price and a limit order at its limit. Without
            // either, the dollar value stays blank.
            decimal? worth = limit ? m.LimitPrice : (q != null && q.Last > 0 ? q.Last : (decimal?)null);
            _value.Text = m.SizeInDollars
                ? (shares == null ? "" : shares.Value.ToString("N0", CultureInfo.InvariantCulture) + " sh")
                : (shares == null || worth == null ? ""
                    : "$" + Math.Round(shares.Value * worth.Value).ToString("N0",
                        CultureInfo.InvariantCulture));

            // At most one round-lot chip is on, and none while the size is in dollars.
            foreach (var chip in _qtyChips)
                Highlight(chip.Chip, !m.SizeInDollars && m.Quantity == chip.Shares);

            // The position chips: half and all of the holding, hidden without one.
            var holding = m.Holding;
            bool positionHere = holding.Holds;
            decimal? halfChipShares = TicketOrderPlanner.SharesOfPosition(holding.Position, true);
            decimal? allChipShares = TicketOrderPlanner.SharesOfPosition(holding.Position, false);
            ChipText(_halfChip, TicketOrderPlanner.PositionChipLabel(true, halfChipShares));
            ChipText(_allChip, TicketOrderPlanner.PositionChipLabel(false, allChipShares));
            _halfChip.Visibility = positionHere ? Visibility.Visible : Visibility.Collapsed;
            _allChip.Visibility = positionHere ? Visibility.Visible : Visibility.Collapsed;
            // A chip takes a column, so the account, TIF and auto-send spread across the row to fit it.
            LayAccountRow(positionHere ? 5 : 3);
            // A chip lights only when the quantity equals its size exactly, so a size nudged away
            // by one share lights no chip.
            Highlight((Border)_halfChip, positionHere && !m.SizeInDollars
                && halfChipShares is decimal halfSize && m.Quantity == halfSize);
            Highlight((Border)_allChip, positionHere && !m.SizeInDollars
                && allChipShares is decimal allSize && m.Quantity == allSize);

            var account = m.Account;
            _accountName.Text = account?.Name ?? (m.Accounts.Count == 0 ? "No broker connected" : "Pick an account");
            _accountBadgeBox.Visibility = account == null ? Visibility.Collapsed : Visibility.Visible;
            _accountBadge.Text = account?.IsSim == true ? "SIM" : "LIVE";
            _accountBadge.SetResourceReference(TextBlock.ForegroundProperty,
                account?.IsSim == true ? "TextMutedBrush" : "LossBrush");
            _tif.Text = TifLabel(m.Tif) + " ▾";
            // This runs again after the account name and TIF text are set, because their new
            // widths can change how many columns the account needs.
            GiveTheAccountRoom();

            _simpleButtons.Visibility = simple ? Visibility.Visible : Visibility.Collapsed;
            _proGrid.Visibility = simple ? Visibility.Collapsed : Visibility.Visible;
            PaintButton(_buy, m.BuyPlan);
            PaintButton(_sell, m.SellPlan);
            foreach (var pair in _quick)
            {
                var plan = m.QuickPlan(pair.Key);
                var shape = TicketOrderPlanner.Describe(pair.Key);
                bool isBuy = shape.Buy;
                TicketOrderKind kind = shape.Kind;
                TicketPricePreset preset = shape.Preset;
                bool join = pair.Key == TicketQuickAction.JoinAsk
                            || pair.Key == TicketQuickAction.JoinBid;
                // The join pair has fixed titles. Other limit titles drop the symbol and name the
                // side of the quote they take, and market titles keep the plan's own text.
                pair.Value.Title.Text = join ? (isBuy ? "Join Bid · buy" : "Join Ask · sell")
                    : kind == TicketOrderKind.Market ? plan.Title
                    : plan.Title.Replace(" " + m.Symbol, "")
                      + (isBuy ? " at Ask" : " at Bid");
                pair.Value.Eye.Text = kind == TicketOrderKind.Market ? "Market"
                    : TicketOrderPlanner.PriceFor(preset, q, null) is decimal p
                        ? Money(p) : "no quote yet";
            }

            // The join buttons' tooltip: what the spread is worth on the size.
            decimal? spread = m.SpreadValue;
            string joinTip = "Join the bid or the ask: work the spread"
                + (spread is decimal gap && gap > 0
                    ? " ($" + gap.ToString("N2", CultureInfo.InvariantCulture) + " on "
                      + (shares ?? 0).ToString("N0", CultureInfo.InvariantCulture) + " sh)" : "");
            foreach (var button in _joinButtons)
                button.ToolTip = joinTip;

            string confirm = m.ConfirmQuestion;
            _confirm.Visibility = confirm == null ? Visibility.Collapsed : Visibility.Visible;
            if (confirm != null)
                _confirmText.Text = confirm;
            // Setting IsChecked to the model value fires Checked or Unchecked only on a real
            // change, and SetAutoSend then receives the value the model already holds.
            if (_autoSendBox != null)
                _autoSendBox.IsChecked = m.AutoSend;

            PaintCancelAndLimit(m, Money);
            _status.Text = m.Status;
            // An empty status is never drawn in red, whatever the flag says.
            bool bad = m.StatusIsProblem && !string.IsNullOrEmpty(m.Status);
            _status.SetResourceReference(TextBlock.ForegroundProperty, bad ? "LossBrush" : "TextBrush");
            _statusBox.SetResourceReference(Border.BackgroundProperty, bad ? "LossSoftBrush" : "InsetBrush");
            _statusBox.SetResourceReference(Border.BorderBrushProperty, bad ? "LossBrush" : "LineBrush");

            PaintYours(m, Money);
        }


        /// <summary>The Cancel label and the Limit-Order row, repainted.</summary>
        /// <remarks>
        /// The Cancel label's Text is assigned only when it has changed: these paints run several
        /// times a second, and resetting an unchanged value would make the label re-measure every time.
        /// </remarks>
        private void PaintCancelAndLimit(TradeTicketModel m, Func<decimal, string> price)
        {
            // Nothing to paint before the Pro grid is built.
            if (_cancelText == null) return;
            if (_cancelText.Text != m.CancelLabel)
                _cancelText.Text = m.CancelLabel;
            // The open state is shown by a 2-pixel accent border. The Limit Order button otherwise
            // has none.
            _limitButton.BorderThickness = new Thickness(m.LimitRowOpen ? 2 : 0);
            _limitButton.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            _limitRow.Visibility = m.LimitRowOpen ? Visibility.Visible : Visibility.Collapsed;
            PaintSide(_rowBuy, _rowBuyText, m.LimitRowBuy, "GainBrush");
            PaintSide(_rowSell, _rowSellText, !m.LimitRowBuy, "LossBrush");
            if (!_rowPriceBox.IsKeyboardFocusWithin)
                _rowPriceBox.Text = m.LimitRowPrice == null ? "" : price(m.LimitRowPrice.Value);
            _rowSubmit.SetResourceReference(Border.BackgroundProperty, m.LimitRowBuy ? "GainBrush" : "LossBrush");
            var submit = m.LimitRowPlan;
            _rowSubmit.ToolTip = submit.CanSend ? submit.Title + " · " + submit.Detail : submit.Problem;
        }

        private static void PaintSide(Border button, TextBlock text, bool chosen, string side)
        {
            button.SetResourceReference(Border.BackgroundProperty, chosen ? side : "ButtonFillBrush");
            text.SetResourceReference(TextBlock.ForegroundProperty, chosen ? "BgBrush" : "TextMutedBrush");
        }


        /// <summary>The label on a TIF choice.</summary>
        private static string TifLabel(TicketTif tif)
        {
            switch (tif)
            {
                case TicketTif.GtcPrePost: return "GTC + Pre/Post";
                case TicketTif.Gtc: return "GTC";
                case TicketTif.DayPrePost: return "Day + Pre/Post";
                default: return "Day";
            }
        }


        /// <summary>Give a plan's title and detail to the two-line preview buttons.</summary>
        private static void PaintButton((TextBlock Title, TextBlock Detail) target, TicketPlan plan)
        {
            if (target.Title == null || plan == null) return;
            target.Title.Text = plan.Title;
            target.Detail.Text = plan.Detail;
        }

        /// <summary>The "Your" block under the buttons: the position and its live orders.</summary>
        private void PaintYours(TradeTicketModel m, Func<decimal, string> price)
        {
            // The block is rebuilt in full on every paint. Its rows are few, and the cancel
            // handlers capture each order's id.
            _yours.Children.Clear();
            var holding = m.Holding;
            bool holds = holding.Holds;
            bool working = holding.Working.Count > 0;
            // Collapsed with no symbol, or with neither a position nor a working order.
            if (holding.Symbol.Length == 0 || (!holds && !working))
            {
                _yours.Visibility = Visibility.Collapsed;
                return;
            }
            _yours.Visibility = Visibility.Visible;
            var rule = new Border { Height = 1, Margin = new Thickness(0, 2, 0, 6) };
            rule.SetResourceReference(Border.BackgroundProperty, "LineBrush");
            _yours.Children.Add(rule);
            var head = new DockPanel { LastChildFill = false };
            head.Children.Add(Text("Your " + holding.Symbol, 12, FontWeights.SemiBold, "TextBrush"));
            if (holds)
            {
                var position = holding.Position;
                // This is the static Money (whole dollars with a sign), not PaintCore's local one.
                // It is shown red only below zero, so a flat day reads +$0.
                var pl = Text(Money(position.TodayProfit), 12d, FontWeights.SemiBold,
                    position.TodayProfit < 0 ? "LossBrush" : "GainBrush");
                var detail = Text((position.Shares > 0 ? "Long " : "Short ")
                                  + Math.Abs(position.Shares).ToString("N0", CultureInfo.InvariantCulture)
                                  + " · avg " + price(position.AverageCost) + "  ", 11, FontWeights.Normal,
                    "TextMutedBrush");
                DockPanel.SetDock(pl, Dock.Right);
                DockPanel.SetDock(detail, Dock.Right);
                head.Children.Add(pl);
                head.Children.Add(detail);
            }
            _yours.Children.Add(head);
            foreach (var order in holding.Working)
            {
                // The id is copied to a local so each ✕ cancels its own order, not whichever order
                // the loop variable ended on.
                string id = order.OrderId;
                var row = new DockPanel { LastChildFill = false };
                var side = Text(order.Buy ? "Buy" : "Sell", 11.5, FontWeights.Bold,
                    order.Buy ? "GainBrush" : "LossBrush");
                var what = Text("  " + order.Shares.ToString("N0", CultureInfo.InvariantCulture)
                                + (order.LimitPrice is decimal lp ? " at " + price(lp)
                                   : order.StopPrice is decimal sp ? " stop " + price(sp)
                                   : order.IsProtective ? " stop" : " market"),
                    11.5, FontWeights.Normal, "TextBrush");
                var cancel = Text("✕", 12, FontWeights.Normal, "TextMutedBrush");
                cancel.Cursor = Cursors.Hand;
                cancel.ToolTip = "Cancel this order";
                cancel.MouseLeftButtonUp += (s, e) => _model.CancelWorking(id);
                DockPanel.SetDock(cancel, Dock.Right);
                row.Children.Add(side);
                row.Children.Add(what);
                row.Children.Add(cancel);
                var wrapped = Box(row, "InsetBrush", "InsetBrush", 7, new Thickness(8, 4, 8, 4));
                wrapped.Margin = new Thickness(0, 4, 0, 0);
                _yours.Children.Add(wrapped);
            }
            // This count can be below the number of rows shown, which the Cancel button's tooltip
            // shows by keeping stops. The link only appears when at least one order can be
            // canceled.
            int cancellable = TradeTicketModel.CancelableIn(holding).Count;
            if (cancellable > 0)
            {
                var cancelAll = Text("Cancel " + (cancellable == 1 ? "it" : "all " + cancellable),
                    11.5, FontWeights.SemiBold, "LossBrush");
                cancelAll.HorizontalAlignment = HorizontalAlignment.Center;
                cancelAll.Margin = new Thickness(0, 6, 0, 0);
                cancelAll.Cursor = Cursors.Hand;
                cancelAll.MouseLeftButtonUp += (s, e) => _model.CancelAllWorking();
                _yours.Children.Add(cancelAll);
            }
        }

        /// <summary>Dollars rounded to a whole dollar with its sign - how the mockup writes a day's P&amp;L.</summary>
        private static string Money(decimal v)
        {
            // For example, -1234.5 rounds to -1234 (banker's rounding on .5) and shows as −$1,234.
            return (v < 0 ? "−$" : "+$")
                   + Math.Abs(Math.Round(v)).ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>The account picker menu, anchored under the account row.</summary>
        private void ShowAccountMenu(FrameworkElement anchor)
        {
            var menu = new ContextMenu { PlacementTarget = anchor };
            if (_model.Accounts.Count == 0)
            {
                menu.Items.Add(new MenuItem
                {
                    Header = "No broker connected - connect one from the toolbar", IsEnabled = false,
                });
            }
            foreach (var account in _model.Accounts)
            {
                string key = account.Key;
                var item = new MenuItem
                {
                    Header = account.Name + (account.IsSim ? "  (SIM)" : "  (LIVE)")
                             + (account.Connected ? "" : "  - not connected"),
                    IsCheckable = true, IsChecked = key == _model.AccountKey,
                    IsEnabled = account.Connected,
                };
                item.Click += (s, e) => _model.SetAccount(key);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        /// <summary>The Cancel button's cancel-mode chooser.</summary>
        private void ShowCancelMenu(FrameworkElement anchor)
        {
            var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
            var one = new MenuItem { Header = "Cancel Order", IsCheckable = true, IsChecked = !_model.CancelAllMode };
            one.Click += (s, e) => _model.SetCancelAllMode(false);
            var all = new MenuItem
            {
                Header = _model.Symbol.Length == 0 ? "Cancel All" : "Cancel All " + _model.Symbol,
                IsCheckable = true, IsChecked = _model.CancelAllMode,
            };
            all.Click += (s, e) => _model.SetCancelAllMode(true);
            menu.Items.Add(one);
            menu.Items.Add(all);
            menu.IsOpen = true;
        }

        /// <summary>The time-in-force menu.</summary>
        private void ShowTifMenu(FrameworkElement anchor)
        {
            var menu = new ContextMenu { PlacementTarget = anchor };
            foreach (var choice in new[] { TicketTif.Day, TicketTif.DayPrePost, TicketTif.Gtc, TicketTif.GtcPrePost })
            {
                var tif = choice;
                var item = new MenuItem
                {
                    Header = TifLabel(choice), IsCheckable = true, IsChecked = choice == _model.Tif,
                };
                item.Click += (s, e) => _model.SetTif(tif);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        // ================================================================= building helpers

        private static TextBlock Text(string text, double size, FontWeight weight, string brush)
        {
            var block = new TextBlock { Text = text, FontSize = size, FontWeight = weight };
            block.SetResourceReference(TextBlock.ForegroundProperty, brush);
            return block;
        }

        /// <summary>A bordered rounded box.</summary>
        private static Border Box(UIElement child, string background, string line, double radius,
            Thickness padding)
        {
            var border = new Border
            {
                Child = child, CornerRadius = new CornerRadius(radius),
                BorderThickness = new Thickness(1), Padding = padding,
            };
            border.SetResourceReference(Border.BackgroundProperty, background);
            border.SetResourceReference(Border.BorderBrushProperty, line);
            return border;
        }

        private static StackPanel Stack(double gap, params FrameworkElement[] children)
        {
            var panel = new StackPanel();
            foreach (var child in children)
            {
                if (panel.Children.Count > 0)
                    child.Margin = new Thickness(child.Margin.Left, gap, child.Margin.Right,
                        child.Margin.Bottom);
                panel.Children.Add(child);
            }
            return panel;
        }

        /// <summary>A left-hand cell and an expanding area on its right.</summary>
        private static FrameworkElement Row(FrameworkElement left, FrameworkElement fill)
        {
            var row = new DockPanel { LastChildFill = true };
            left.Margin = new Thickness(0, 0, 12, 0);
            left.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(left, Dock.Left);
            row.Children.Add(left);
            row.Children.Add(fill);
            return row;
        }

        /// <summary>A borderless, transparent text box: the box that holds it does the drawing.</summary>
        /// <remarks>
        /// WPF's default TextBox has a 1-pixel themed border and a white background, and either
        /// would fight with the box around it.
        /// </remarks>
        private static void StyleInput(TextBox box)
        {
            box.BorderThickness = new Thickness(0);
            box.Background = Brushes.Transparent;
            box.Padding = new Thickness(0);
            box.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            box.SetResourceReference(TextBoxBase.CaretBrushProperty, "TextBrush");
        }

        /// <summary>The bordered inset box the price and size editors sit in.</summary>
        private static Border Field(UIElement content)
        {
            var box = Box(content, "InsetBrush", "LineBrush", 7, new Thickness(10, 0, 6, 0));
            box.Height = FieldHeight;
            return box;
        }

        private static void Clickable(Border b, Action onClick)
        {
            b.Cursor = Cursors.Hand;
            // Handled stops the click from reaching a clickable parent, such as a Segmented cell
            // or the account cell.
            b.MouseLeftButtonUp += (s, e) => { onClick(); e.Handled = true; };
        }

        /// <summary>A quote tile: inset, rounded, with a hand cursor.</summary>
        private static Border Tile(UIElement content, Action onClick)
        {
            var b = Box(content, "InsetBrush", "LineBrush", 8, new Thickness(10, 3, 10, 3));
            b.MinHeight = 40;
            Clickable(b, onClick);
            return b;
        }

        /// <summary>
        /// Border colour and frame thickness - together, so a box that is on can be told apart
        /// from one that is off.
        /// </summary>
        /// <remarks>
        /// The thickness is changed while holding border plus padding constant, so the box does not
        /// change size.
        /// </remarks>
        private static void Highlight(Border b, bool on)
        {
            b.SetResourceReference(Border.BorderBrushProperty, on ? "AccentBrush" : "LineBrush");
            Frame(b, on ? 2 : 1);
        }

        private static void FlashFrame(Border b, string brush)
        {
            b.SetResourceReference(Border.BorderBrushProperty, brush);
            Frame(b, 2);
        }

        private static void Frame(Border b, double thickness)
        {
            // Border and padding change by the same amount, so the content stays in place. For
            // example, going from 1 to 2 takes one pixel off each padding side. The padding cannot
            // go below 0, so with tight padding the box can still grow.
            double delta = thickness - b.BorderThickness.Left;
            // The equality test is safe because thicknesses here are only 1, 1.5 or 2, all exact
            // in a double.
            if (delta == 0) return;
            Thickness p = b.Padding;
            b.Padding = new Thickness(Math.Max(0, p.Left - delta), Math.Max(0, p.Top - delta),
                                      Math.Max(0, p.Right - delta), Math.Max(0, p.Bottom - delta));
            b.BorderThickness = new Thickness(thickness);
        }

        private void StartFlash(TicketPrintSide side)
        {
            Flashing = side;
            // The timer is created once and reused. A new print restarts its interval, so a run of
            // prints keeps one tile lit until 500 ms after the last.
            if (_flashTimer == null)
            {
                // Background priority - a timer that only clears a flash has no business contending
                // with input and layout.
                _flashTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
                {
                    Interval = PrintFlash,
                };
                _flashTimer.Tick += (s, e) =>
                {
                    // Stop comes first so a one-shot flash never ticks again.
                    _flashTimer.Stop();
                    Flashing = TicketPrintSide.None;
                    Paint();
                };
            }
            _flashTimer.Stop();
            // None only stops the timer. DropSymbolInfo uses it to cut off a flash that belongs to
            // the previous symbol.
            if (side != TicketPrintSide.None)
                _flashTimer.Start();
        }


        /// <summary>The company's logo and name for <paramref name="symbol"/>.</summary>
        /// <remarks>
        /// Whatever was shown for the last symbol is dropped first.  The logo comes from
        /// <see cref="LogoLookup"/>, and the name from <see cref="CompanyNameLookup"/>, which may call
        /// back on a worker thread.
        /// </remarks>
        private void PaintSymbolInfo(string symbol)
        {
            symbol = symbol ?? "";
            // The lookups are done once per symbol. Later paints with the same symbol return here.
            if (symbol == _infoSymbol) return;
            DropSymbolInfo();
            _infoSymbol = symbol;
            if (symbol.Length == 0) return;
            // A failed logo lookup leaves no logo; it never breaks the paint.
            try { _logoSource = LogoLookup == null ? null : LogoLookup(symbol); }
            catch (Exception) { _logoSource = null; }
            if (_logoSource != null)
                _logoSource.PropertyChanged += LogoChanged;
            ShowLogo();
            try
            {
                if (CompanyNameLookup != null)
                    CompanyNameLookup(symbol, name => Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // A reply for an earlier symbol, or one that arrives after the view
                        // unloaded and cleared _infoSymbol, is dropped.
                        if (symbol != _infoSymbol || _company == null) return;   // gone stale
                        _company.Text = (name ?? "").Trim();
                        _company.Visibility = _company.Text.Length > 0
                            ? Visibility.Visible : Visibility.Collapsed;
                    })));
            }
            catch (Exception) { }                           // a failed lookup leaves the name empty
        }

        /// <summary>Forget the last symbol's logo and name - used when the symbol changes or the view unloads.</summary>
        private void DropSymbolInfo()
        {
            if (_logoSource != null)
                _logoSource.PropertyChanged -= LogoChanged;
            _logoSource = null;
            _infoSymbol = null;
            StartFlash(TicketPrintSide.None);
            if (_company != null)
            {
                _company.Text = "";
                _company.Visibility = Visibility.Collapsed;
            }
            ShowLogo();
        }

        /// <summary>The logo source changed (possibly on a worker thread): show it on the UI thread.</summary>
        private void LogoChanged(object sender, PropertyChangedEventArgs e)
        {
            // PropertyChanged may come from a worker thread. The image is only put in place on the
            // UI thread.
            Dispatcher.BeginInvoke(new Action(ShowLogo));
        }

        /// <summary>Put the held logo, or none, in its place.</summary>
        private void ShowLogo()
        {
            if (_logo == null) return;
            // A source with no image yet shows nothing until its PropertyChanged says the image
            // arrived.
            bool show = _logoSource != null && _logoSource.HasImage;
            _logo.Source = show ? _logoSource.Image : null;
            _logo.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Change a chip's label without rewriting it when it has not changed.</summary>
        /// <remarks>
        /// Paint runs several times a second; reassigning an unchanged Text would make the chip's
        /// label re-measure on every one of them.
        /// </remarks>
        private static void ChipText(FrameworkElement chip, string text)
        {
            // This changes only a chip built by Chip, a Border around a TextBlock. Anything else
            // is left as it is.
            if (chip is Border b && b.Child is TextBlock t && t.Text != text)
                t.Text = text;
        }

        /// <summary>A small chip - the quick-size row's buttons.</summary>
        private static Border Chip(string text, Action onClick)
        {
            var label = Text(text, 11, FontWeights.SemiBold, "TextBrush");
            label.HorizontalAlignment = HorizontalAlignment.Center;
            var b = Box(label, "ButtonFillBrush", "LineBrush", 6, new Thickness(4, 3, 4, 3));
            b.Margin = new Thickness(0, 0, 6, 0);
            Clickable(b, onClick);
            return b;
        }

        /// <summary>A small − / + button at the limit box's edge.</summary>
        private static Border SmallButton(string text, Action onClick)
        {
            var label = Text(text, 12, FontWeights.SemiBold, "TextBrush");
            label.HorizontalAlignment = HorizontalAlignment.Center;
            var b = Box(label, "ButtonFillBrush", "LineBrush", 5, new Thickness(0, 1, 0, 1));
            b.Width = 26;
            b.VerticalAlignment = VerticalAlignment.Center;   // its row is taller than it is high
            Clickable(b, onClick);
            return b;
        }

        /// <summary>A two-line gain- or loss-coloured send button: a title and a detail line.</summary>
        private static Border BigButton(bool buy, bool passive, out (TextBlock, TextBlock) texts,
            Action onClick, bool compact = false)
        {
            string main = buy ? "GainBrush" : "LossBrush";
            // Passive buttons use the side's colour for their text on a soft fill, and active ones
            // use background ink on a solid fill.
            string ink = passive ? main : "BgBrush";
            var title = Text("", compact ? 12 : 13, FontWeights.Bold, ink);
            var detail = Text("", 9.5, FontWeights.SemiBold, ink);
            title.HorizontalAlignment = detail.HorizontalAlignment =
                HorizontalAlignment.Center;
            detail.Opacity = 0.85;
            detail.TextTrimming = TextTrimming.CharacterEllipsis;
            var content = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children = { title, detail },
            };
            var b = new Border
            {
                CornerRadius = new CornerRadius(compact ? 8 : 10),
                MinHeight = compact ? ClassicRowHeight : BigButtonHeight,
                Padding = new Thickness(6, 2, 6, 2),
                BorderThickness = new Thickness(passive ? 1.5 : 0),
                Child = content,
            };
            b.SetResourceReference(Border.BackgroundProperty, passive
                ? (buy ? "GainSoftBrush" : "LossSoftBrush") : main);
            b.SetResourceReference(Border.BorderBrushProperty, main);
            Clickable(b, onClick);
            texts = (title, detail);
            return b;
        }


        /// <summary>A gold command button - the Cancel and Limit Order buttons.</summary>
        /// <remarks>
        /// Clicking is wired only when <paramref name="onClick"/> is given: the Cancel arrow's
        /// caller wires its own click.
        /// </remarks>
        private static Border GoldButton(TextBlock text, string background, Action onClick)
        {
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.VerticalAlignment = VerticalAlignment.Center;
            var b = new Border
            {
                CornerRadius = new CornerRadius(8), MinHeight = ClassicRowHeight,
                Padding = new Thickness(6, 2, 6, 2), Child = text,
            };
            b.SetResourceReference(Border.BackgroundProperty, background);
            if (onClick != null)
                Clickable(b, onClick);
            return b;
        }

        /// <summary>A Buy / Sell side button of the limit row.</summary>
        private static Border SideButton(TextBlock text, Action onClick)
        {
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.VerticalAlignment = VerticalAlignment.Center;
            var b = new Border { CornerRadius = new CornerRadius(6), Height = FieldHeight, Child = text };
            Clickable(b, onClick);
            return b;
        }

        /// <summary>The limit row's tiny up / down tick buttons.</summary>
        private static Border Stepper(string glyph, Action onClick)
        {
            var label = Text(glyph, 9, FontWeights.Normal, "TextBrush");
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            var b = Box(label, "ButtonFillBrush", "LineBrush", 3, new Thickness(0));
            b.Width = 20;
            b.Height = 12;
            Clickable(b, onClick);
            return b;
        }

        /// <summary>A small plain confirmation button.</summary>
        private static Border BigButtonPlain(string text, string background, string foreground,
            Action onClick)
        {
            var label = Text(text, 12, FontWeights.Bold, foreground);
            var b = new Border
            {
                CornerRadius = new CornerRadius(7), Padding = new Thickness(12, 5, 12, 5), Child = label,
            };
            b.SetResourceReference(Border.BackgroundProperty, background);
            Clickable(b, onClick);
            return b;
        }

        /// <summary>A row of segments, one of which is selected: an accent underline and a tab fill.</summary>
        private sealed class Segmented
        {
            public Border Root { get; }

            private readonly List<(Border Cell, TextBlock Label, Border Underline)> _items
                = new List<(Border, TextBlock, Border)>();

            public Segmented(string[] labels, Action<int> onPick, bool stretch = false, bool chips = false)
            {
                var grid = new Grid();
                for (int i = 0; i < labels.Length; i++)
                {
                    int index = i;
                    grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = stretch ? new GridLength(1, GridUnitType.Star) : GridLength.Auto,
                    });
                    var label = Text(labels[i], 10.5, FontWeights.SemiBold, "TextMutedBrush");
                    label.HorizontalAlignment = HorizontalAlignment.Center;
                    label.VerticalAlignment = VerticalAlignment.Center;
                    var underline = new Border
                    {
                        Height = 2, VerticalAlignment = VerticalAlignment.Bottom,
                        CornerRadius = new CornerRadius(1), Visibility = Visibility.Collapsed,
                    };
                    underline.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
                    var cell = new Border
                    {
                        CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 0, 10, 0),
                        Height = chips ? 24 : 22, Margin = new Thickness(i == 0 ? 0 : 2, 0, 0, 0),
                        Background = Brushes.Transparent,
                        Child = new Grid { Children = { label, underline } },
                    };
                    cell.Cursor = Cursors.Hand;
                    // The index is copied per loop pass so each cell reports its own position.
                    cell.MouseLeftButtonUp += (s, e) => { onPick(index); e.Handled = true; };
                    Grid.SetColumn(cell, i);
                    grid.Children.Add(cell);
                    _items.Add((cell, label, underline));
                }
                // Root has no control of its own; Select repaints the cells.
                Root = Box(grid, "InsetBrush", "LineBrush", 8, new Thickness(2));
            }

            /// <summary>Select segment <paramref name="index"/>; any other value selects none.</summary>
            public void Select(int index)
            {
                for (int i = 0; i < _items.Count; i++)
                {
                    bool on = i == index;
                    // Transparent, not null, so an unselected cell still takes clicks across its
                    // whole area.
                    if (on)
                        _items[i].Cell.SetResourceReference(Border.BackgroundProperty, "TabActiveBrush");
                    else
                        _items[i].Cell.Background = Brushes.Transparent;
                    _items[i].Label.SetResourceReference(TextBlock.ForegroundProperty,
                        on ? "TextBrush" : "TextMutedBrush");
                    _items[i].Underline.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }
    }
}
