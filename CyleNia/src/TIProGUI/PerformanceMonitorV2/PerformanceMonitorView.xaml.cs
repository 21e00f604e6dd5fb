/*
 * Shows a performance report as a themed WPF panel for a Windows Forms host, with the whole body
 * built in code rather than in XAML. The constructor calls BuildBody first, which creates every
 * row and registers each numeric cell in _cells under its metric key. Render(null) then shows
 * placeholders. Each later Render call looks cells up by those keys, writes formatted text and
 * picks a brush key from the metric's level, applied with SetResourceReference so colours follow
 * the theme. Theme and font changes are queued on the dispatcher and recompute the amber warning
 * brush and the font sizes, then ColorsChanged lets the host follow. Dispose detaches the static
 * service events, which otherwise keep the control referenced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.PerformanceMonitorV2
{
    public partial class PerformanceMonitorView : UserControl, IDisposable
    {
        /// <summary>
        /// One number slot: a right-aligned host holding a severity dot and the value text, which
        /// Paint sets together.
        /// </summary>
        private sealed class ValueCell
        {
            public StackPanel Host;
            public Ellipse Dot;
            public TextBlock Text;
        }

        /// <summary>
        /// Describes one row of the windows table. The three keys name both the cells in _cells and
        /// the metrics asked of the report, and Tally picks that row's WindowTally out of the
        /// counts.
        /// </summary>
        private sealed class WindowRowSpec
        {
            public string Title;
            public string SettingType;
            public string CountKey;
            public string GridsKey;
            public string RowsKey;
            public Func<PerformanceCounts, WindowTally> Tally;
        }

        /// <summary>
        /// Drives both BuildWindowsTable and Render, and its order is the table's row order. Every
        /// key must be distinct, because _cells is indexed by key and a repeated key would leave
        /// the earlier cell unpainted.
        /// </summary>
        private static readonly WindowRowSpec[] WindowRows =
        {
            new WindowRowSpec { Title = "Alerts",          SettingType = "Alerts",        CountKey = "alerts",             GridsKey = "alert_grids",             RowsKey = "alert_rows",             Tally = (c) => c.Alerts },
            new WindowRowSpec { Title = "Price Alerts",    SettingType = "PriceAlerts",   CountKey = "price_alerts",       GridsKey = "price_alert_grids",       RowsKey = "price_alert_rows",       Tally = (c) => c.PriceAlerts },
            new WindowRowSpec { Title = "Top Lists",       SettingType = "TopLists",      CountKey = "top_lists",          GridsKey = "top_list_grids",          RowsKey = "top_list_rows",          Tally = (c) => c.TopLists },
            new WindowRowSpec { Title = "B+ Positions",    SettingType = "BrokeragePlus", CountKey = "brokerage_plus",     GridsKey = "brokerage_plus_grids",    RowsKey = "brokerage_plus_rows",    Tally = (c) => c.BrokeragePlus },
            new WindowRowSpec { Title = "Single Stock",    SettingType = "SSWs",          CountKey = "ssws",               GridsKey = "ssw_grids",               RowsKey = "ssw_rows",               Tally = (c) => c.SingleStocks },
        };

        /// <summary>
        /// These are resource keys, not brushes. Only PmWarnBrush is written by this control
        /// (ApplyWarnBrush); the rest resolve through normal resource lookup.
        /// </summary>
        private const string GoodBrush = "GainBrush";
        private const string WarningBrush = "PmWarnBrush";
        private const string CriticalBrush = "LossBrush";
        private const string NeutralBrush = "TextBrush";
        private const string DimBrush = "TextDimBrush";

        /// <summary>
        /// Maps a metric key to its cell; cells built with a null key are not added. Render indexes
        /// it with fixed keys, so each must have been registered in BuildBody or the lookup throws
        /// KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, ValueCell> _cells = new Dictionary<string, ValueCell>();
        /// <summary>
        /// Each info button with its setting type. Render revisits every pair on each pass, so a
        /// button appears as soon as its setting gains an info link.
        /// </summary>
        private readonly List<KeyValuePair<Button, string>> _infoButtons =
            new List<KeyValuePair<Button, string>>();
        /// <summary>
        /// Puts the copy button's label back two seconds after a copy attempt; callers Stop then
        /// Start it to restart the countdown.
        /// </summary>
        private readonly DispatcherTimer _copiedTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };

        /// <summary>
        /// Cells Render paints directly: cpu, memory and market have no key, while running and
        /// docks are also in _cells but are reached through these fields.
        /// </summary>
        private ValueCell _cpuCell;
        private ValueCell _memoryCell;
        private ValueCell _marketCell;
        private ValueCell _runningCell;
        private ValueCell _docksCell;
        private TextBlock _marketCaption;
        private TextBlock _gdiNote;
        private Grid _gdiFill;
        private Border _gdiFillBar;
        private FrameworkElement _marketRow;
        /// <summary>
        /// Kept for OnCopy, so the copied text matches what is on screen.
        /// </summary>
        private PerformanceReport _report;
        /// <summary>
        /// Checked by Render and by the queued theme and font callbacks, which can run after
        /// Dispose.
        /// </summary>
        private bool _disposed;

        public PerformanceMonitorView()
        {
            // Must run first: Body, CopyButton and the other named elements come from the XAML.
            InitializeComponent();

            // Before anything renders: the rows below pick up their brushes as they are
            // added, and the merged dictionaries decide which ones exist.
            ModernThemeService.Register(Resources);
            ModernFontService.Register(Resources);

            // The dictionaries are registered again whenever the control comes back into a window.
            Loaded += (s, e) => { ModernThemeService.Unregister(Resources); ModernThemeService.Register(Resources); ModernFontService.Unregister(Resources); ModernFontService.Register(Resources); RefreshColors(); ApplyFont(); };
            // Only the dictionaries are dropped here; the static Changed handlers stay attached
            // until Dispose.
            Unloaded += (s, e) => { ModernThemeService.Unregister(Resources); ModernFontService.Unregister(Resources); };

            // These static events hold a reference to this control until Dispose removes the
            // handlers.
            ModernThemeService.Changed += OnThemeChanged;
            ModernFontService.Changed += OnFontChanged;
            // Stopping inside Tick makes the timer fire once per Start.
            _copiedTimer.Tick += (s, e) => { _copiedTimer.Stop(); CopyButton.Content = "Copy"; };
            CopyButton.Click += OnCopy;

            // BuildBody has to come before any Render, which needs _cells, _gdiFill and the other
            // built parts. Render(null) fills in dashes and disables Copy.
            BuildBody();
            ApplyWarnBrush();
            Render(null);
        }

        public void Dispose()
        {
            // A second Dispose call does nothing.
            if (_disposed)
                return;
            _disposed = true;
            _copiedTimer.Stop();
            ModernThemeService.Changed -= OnThemeChanged;
            ModernThemeService.Unregister(Resources);
            ModernFontService.Changed -= OnFontChanged;
            ModernFontService.Unregister(Resources);
        }

        /// <summary>The last report rendered; null until there is one.</summary>
        public PerformanceReport Report { get { return _report; } }

        // ============================================================
        //  Building the body
        // ============================================================

        private void BuildBody()
        {
            Body.Children.Add(SectionLabel("WINDOWS"));
            Body.Children.Add(Card(BuildWindowsTable()));

            Body.Children.Add(SectionLabel("ALSO WATCHED"));
            StackPanel watched = new StackPanel();
            // Receives cells that Render reaches through _cells by key instead.
            ValueCell unused;
            watched.Children.Add(SimpleRow("Charts", null, "charts", "Charts", out unused));
            watched.Children.Add(SimpleRow("Symbol linking", "windows sending or taking symbols", "symbol_links", "SymbolLinking", out unused));
            watched.Children.Add(SimpleRow("Pinned windows", null, "pinned_windows", "PinnedWindows", out unused));
            watched.Children.Add(SimpleRow("Minimized windows", null, "minimized_windows", "MinimizedWindows", out unused));
            // This cell is also registered under dock_panel_windows, but Render paints it through
            // _docksCell because its text combines two counts.
            watched.Children.Add(SimpleRow("Dock windows", "docks / windows in them", "dock_panel_windows", "DockPanelWindows", out _docksCell));
            // Adds a divider to every row except the first.
            RuleBetween(watched);
            Body.Children.Add(Card(watched));

            Body.Children.Add(SectionLabel("THIS COMPUTER"));
            StackPanel computer = new StackPanel();
            // A null key keeps the processor and memory cells out of _cells, and a null setting
            // type gives no info button.
            computer.Children.Add(SimpleRow("Processor", "this app / the whole machine", null, null, out _cpuCell));
            computer.Children.Add(SimpleRow("Memory", "this app / free on the machine", null, null, out _memoryCell));
            computer.Children.Add(BuildGdiRow());
            computer.Children.Add(BuildMarketRow());
            computer.Children.Add(SimpleRow("Running", "since the application started", "time_running_minutes", "TimeRunningMinutes", out _runningCell));
            RuleBetween(computer);
            Body.Children.Add(Card(computer));
        }

        private Border Card(UIElement content)
        {
            return new Border
            {
                Style = (Style)Resources["Pm.Card"],
                Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(0, 0, 0, 12),
                Child = content
            };
        }

        private TextBlock SectionLabel(string text)
        {
            return new TextBlock
            {
                Style = (Style)Resources["Pm.Section"],
                Text = text
            };
        }

        /// <summary>Three numeric columns of fixed width under their captions, beside a name
        /// column that takes the rest.</summary>
        private Grid BuildWindowsTable()
        {
            // Column 0 stretches with a minimum width of 90; the three number columns are fixed at
            // 74, 74 and 92.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 90 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });

            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            foreach (string caption in new[] { "Windows", "Grids", "Rows" })
            {
                TextBlock header = new TextBlock
                {
                    Style = (Style)Resources["Pm.Caption"],
                    Text = caption,
                    TextAlignment = TextAlignment.Right,
                    Margin = new Thickness(0, 2, 0, 6)
                };
                // Column index is the caption's position plus one, so Windows goes to 1, Grids to
                // 2 and Rows to 3; all three sit in header row 0.
                Grid.SetColumn(header, Array.IndexOf(new[] { "Windows", "Grids", "Rows" }, caption) + 1);
                grid.Children.Add(header);
            }

            // Data rows start at 1 because row 0 holds the captions.
            int row = 1;
            foreach (WindowRowSpec spec in WindowRows)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });

                // A line across the top of every data row, including the first, so it also divides
                // the data from the captions.
                Rectangle rule = new Rectangle
                {
                    Height = 1,
                    VerticalAlignment = VerticalAlignment.Top
                };
                rule.SetResourceReference(Shape.FillProperty, "LineBrush");
                Grid.SetRow(rule, row);
                Grid.SetColumnSpan(rule, 4);
                grid.Children.Add(rule);

                StackPanel name = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                name.Children.Add(new TextBlock { Style = (Style)Resources["Pm.Label"], Text = spec.Title });
                // Starts collapsed; Render shows it only if the setting has an info URL.
                name.Children.Add(NewInfoButton(spec.SettingType));
                Grid.SetRow(name, row);
                grid.Children.Add(name);

                int column = 1;
                // The key order matches the caption columns: count in 1, grids in 2, rows in 3.
                foreach (string key in new[] { spec.CountKey, spec.GridsKey, spec.RowsKey })
                {
                    ValueCell cell = NewCell(key);
                    Grid.SetRow(cell.Host, row);
                    Grid.SetColumn(cell.Host, column++);
                    grid.Children.Add(cell.Host);
                }
                row++;
            }
            return grid;
        }

        /// <summary>A title with its info button and, optionally, a caption after it. The
        /// caption gives whatever width it is offered (ellipsised when cut), so it is the one
        /// that disappears on a narrow window.</summary>
        private Grid NameLine(string title, string settingType, TextBlock caption)
        {
            // Three columns: the title, an Auto column for the info button that shrinks to nothing
            // without one, and a star column for the caption.
            Grid row = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 3, 8, 3)
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(new TextBlock { Style = (Style)Resources["Pm.Label"], Text = title });
            if (settingType != null)
            {
                Button info = NewInfoButton(settingType);
                Grid.SetColumn(info, 1);
                row.Children.Add(info);
            }
            // The caption sits in the star column with no wrapping and a character ellipsis, so it
            // gets shorter or vanishes before the title or button does.
            if (caption != null)
            {
                caption.Margin = new Thickness(10, 0, 0, 0);
                caption.VerticalAlignment = VerticalAlignment.Center;
                caption.TextWrapping = TextWrapping.NoWrap;
                caption.TextTrimming = TextTrimming.CharacterEllipsis;
                Grid.SetColumn(caption, 2);
                row.Children.Add(caption);
            }
            return row;
        }

        private TextBlock NewCaption(string text)
        {
            return new TextBlock { Style = (Style)Resources["Pm.Caption"], Text = text };
        }

        /// <summary>
        /// The name line fills the star column and the value cell takes its natural width on the
        /// right. A null key creates a cell that is not in _cells, so the caller must keep it
        /// through the out parameter.
        /// </summary>
        private Grid SimpleRow(string title, string caption, string key, string settingType, out ValueCell cell)
        {
            Grid row = new Grid { MinHeight = 28 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(NameLine(title, settingType, caption == null ? null : NewCaption(caption)));
            cell = NewCell(key);
            Grid.SetColumn(cell.Host, 1);
            row.Children.Add(cell.Host);
            return row;
        }

        /// <summary>The one row with a fill bar under its number: how much of the drawing
        /// objects Windows allows this app is in use, with notches at 75% and 95%.</summary>
        private Grid BuildGdiRow()
        {
            // Row 0 holds the name line and the number; row 1 holds the gauge track, which spans
            // both columns.
            Grid row = new Grid { MinHeight = 42 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Left empty until Render writes the limit text.
            _gdiNote = NewCaption("");
            row.Children.Add(NameLine("Drawing objects (GDI)", null, _gdiNote));

            ValueCell cell = NewCell("gdi_handles");
            Grid.SetColumn(cell.Host, 1);
            row.Children.Add(cell.Host);

            Border track = new Border
            {
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 0, 8)
            };
            track.SetResourceReference(Border.BackgroundProperty, "InsetBrush");
            Grid.SetRow(track, 1);
            Grid.SetColumnSpan(track, 2);

            // The fill grid and the notch grid share one cell, so the notches draw on top of the
            // fill.
            Grid bar = new Grid();
            _gdiFill = new Grid();
            // SetGauge rewrites these two star widths. The fill bar sits in column 0 by default,
            // so its width is the share of the track; it starts at 0* and shows nothing.
            _gdiFill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) });
            _gdiFill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _gdiFillBar = new Border { CornerRadius = new CornerRadius(3) };
            _gdiFill.Children.Add(_gdiFillBar);
            bar.Children.Add(_gdiFill);

            Grid notches = new Grid();
            // Star weights of 7500, 2000 and 500 split the track 75%, 20% and 5%. Right-aligned
            // marks in the first two columns fall at 75% and 95%, so on a 200 px track they sit at
            // 150 px and 190 px.
            notches.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7500, GridUnitType.Star) });
            notches.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2000, GridUnitType.Star) });
            notches.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(500, GridUnitType.Star) });
            for (int column = 0; column < 2; column++)
            {
                Rectangle notch = new Rectangle
                {
                    Width = 1,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Opacity = 0.9
                };
                // Painted in the background brush so each notch reads as a gap in the fill.
                notch.SetResourceReference(Shape.FillProperty, "BgBrush");
                Grid.SetColumn(notch, column);
                notches.Children.Add(notch);
            }
            bar.Children.Add(notches);
            track.Child = bar;
            row.Children.Add(track);
            return row;
        }

        private Grid BuildMarketRow()
        {
            // The transparent background makes the whole row hit-testable, so clicks between the
            // texts still count.
            Grid row = new Grid { MinHeight = 28, Background = Brushes.Transparent };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _marketCaption = NewCaption("subscriptions / messages");
            row.Children.Add(NameLine("Market data", null, _marketCaption));
            // A null key keeps this cell out of _cells; both Render and PaintMarket reach it
            // through the field.
            _marketCell = NewCell(null);
            Grid.SetColumn(_marketCell.Host, 1);
            row.Children.Add(_marketCell.Host);
            // The click opens the market data window in every state; PaintMarket changes only the
            // cursor and tooltip.
            row.MouseLeftButtonUp += (s, e) => PerformanceMonitorService.ShowMarketDataWindow();
            _marketRow = row;
            return row;
        }

        private void RuleBetween(StackPanel rows)
        {
            // Starting at 1 leaves the first row without a rule. The cast needs every child to be
            // a Grid, which holds for each row builder used in BuildBody.
            for (int i = 1; i < rows.Children.Count; i++)
                AddRule((Grid)rows.Children[i]);
        }

        private void AddRule(Grid row)
        {
            // Added last, so it draws over the row. IsHitTestVisible is false so it does not catch
            // clicks meant for the market row.
            Rectangle rule = new Rectangle
            {
                Height = 1,
                VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false
            };
            rule.SetResourceReference(Shape.FillProperty, "LineBrush");
            // A Grid with no definitions still has one implicit row and column, hence the minimum
            // of 1. On the GDI row the rule spans both rows and stays at the top.
            Grid.SetColumnSpan(rule, Math.Max(1, row.ColumnDefinitions.Count));
            Grid.SetRowSpan(rule, Math.Max(1, row.RowDefinitions.Count));
            row.Children.Add(rule);
        }

        private ValueCell NewCell(string key)
        {
            // Collapsed until Paint finds a judged metric that is not Good.
            Ellipse dot = new Ellipse
            {
                Width = 7,
                Height = 7,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            // An en dash stands for no value until a report arrives.
            TextBlock text = new TextBlock
            {
                Style = (Style)Resources["Pm.Number"],
                Text = "–"
            };
            // The transparent background lets the tooltip show across the host's whole area, not
            // only over the glyphs.
            StackPanel host = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent
            };
            host.Children.Add(dot);
            host.Children.Add(text);
            ValueCell cell = new ValueCell { Host = host, Dot = dot, Text = text };
            // A repeated key replaces the earlier cell in the map.
            if (key != null)
                _cells[key] = cell;
            return cell;
        }

        private Button NewInfoButton(string settingType)
        {
            Button button = new Button
            {
                Style = (Style)Resources["Pm.IconButton"],
                Tag = (Geometry)Resources["Pm.Icon.Info"],
                ToolTip = "What these numbers mean",
                Visibility = Visibility.Collapsed
            };
            string type = settingType;
            // The setting is looked up when the button is clicked, not when it is built.
            button.Click += (s, e) => PerformanceMonitorService.OpenInfoLink(PerformanceMonitorService.SettingFor(type));
            _infoButtons.Add(new KeyValuePair<Button, string>(button, type));
            return button;
        }

        // ============================================================
        //  Rendering
        // ============================================================

        public void Render(PerformanceReport report)
        {
            // Calls after Dispose are ignored.
            if (_disposed)
                return;

            // Stored before painting so Copy uses the report on screen.
            _report = report;

            HeadlineText.Text = PerformanceText.Headline(report);
            DetailText.Text = PerformanceText.Detail(report);
            // The header dot takes the report's worst level, or the dim brush when there is no
            // report.
            StatusDot.SetResourceReference(Shape.FillProperty,
                report == null ? DimBrush : BrushFor(report.Worst, true));
            // The interval in the footer is fixed text, not read from any timer here.
            FooterText.Text = report == null
                ? ""
                : "Updated " + report.At.ToString("T", CultureInfo.CurrentCulture) +
                  "  ·  looks every " + 5 + " seconds";
            // Copy is off without a report; OnCopy checks again.
            CopyButton.IsEnabled = report != null;
            foreach (KeyValuePair<Button, string> info in _infoButtons)
            {
                PerformanceMonitorSetting setting = PerformanceMonitorService.SettingFor(info.Value);
                // Recomputed on every Render, so a setting whose link is added or removed shows
                // the change on the next report.
                info.Key.Visibility = setting != null && !string.IsNullOrEmpty(setting.InfoURL)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (report == null)
            {
                // Every keyed cell, including docks and running, is reset through the map; the
                // three keyless cells need their own calls.
                foreach (ValueCell cell in _cells.Values)
                    Paint(cell, "–", null);
                Paint(_cpuCell, "–", null);
                Paint(_memoryCell, "–", null);
                Paint(_marketCell, "–", null);
                SetGauge(0, PerformanceLevel.Good, false);
                _gdiNote.Text = "";
                return;
            }

            PerformanceCounts counts = report.Counts;
            // For each table row, the tally gives the three numbers and the report gives a metric
            // under each key; Paint handles a null metric as unjudged.
            foreach (WindowRowSpec spec in WindowRows)
            {
                WindowTally tally = spec.Tally(counts);
                Paint(_cells[spec.CountKey], PerformanceText.Count(tally.Windows), report.Metric(spec.CountKey));
                Paint(_cells[spec.GridsKey], PerformanceText.Count(tally.Grids), report.Metric(spec.GridsKey));
                Paint(_cells[spec.RowsKey], PerformanceText.Count(tally.Rows), report.Metric(spec.RowsKey));
            }
            Paint(_cells["charts"], PerformanceText.Count(counts.Charts), report.Metric("charts"));
            Paint(_cells["symbol_links"], PerformanceText.Count(counts.SymbolLinks), report.Metric("symbol_links"));
            Paint(_cells["pinned_windows"], PerformanceText.Count(counts.PinnedWindows), report.Metric("pinned_windows"));
            Paint(_cells["minimized_windows"], PerformanceText.Count(counts.MinimizedWindows), report.Metric("minimized_windows"));
            // Shows both the dock panel count and the docked window count, judged only by the
            // dock_panel_windows metric.
            Paint(_docksCell, PerformanceText.Docks(counts.DockPanelWindows, counts.DockedWindows),
                report.Metric("dock_panel_windows"));

            // Processor and memory get no metric, so they always paint neutral with no dot or
            // tooltip.
            Paint(_cpuCell, PerformanceText.Cpu(counts.AppCpuPercent, counts.TotalCpuPercent), null);
            _cpuCell.Host.ToolTip = "This app's figure counts 100% as one whole core, the way Windows reports a process; the second figure is the whole machine.";
            Paint(_memoryCell, PerformanceText.Memory(counts.AppMemoryMb, counts.FreeMemoryMb), null);

            MonitorMetric gdi = report.Metric("gdi_handles");
            Paint(_cells["gdi_handles"], PerformanceText.Count(counts.GdiHandles), gdi);
            // gdi.Level is read directly, so the report must return a metric for gdi_handles. The
            // share is handles divided by 10000; for example 7600 handles gives 0.76, just past
            // the 75% notch.
            SetGauge(counts.GdiHandles / 10000d, gdi.Level, true);
            _gdiNote.Text = "of " + PerformanceText.Count(10000) + " Windows allows";

            PaintMarket(report.MarketData);
            // Minutes are turned into a TimeSpan for the duration text; the same key drives the
            // colour and the tooltip.
            Paint(_runningCell, PerformanceText.Duration(TimeSpan.FromMinutes(counts.MinutesRunning)),
                report.Metric("time_running_minutes"));
        }

        private void PaintMarket(MarketDataInfo info)
        {
            // The colour follows the connection state, not a metric level.
            string brush;
            // Only NotInUse and unknown states fall to the dim brush; the market cell never
            // shows a dot, only a coloured number.
            switch (info.State)
            {
                case MarketDataState.Live: brush = GoodBrush; break;
                case MarketDataState.Quiet: brush = WarningBrush; break;
                case MarketDataState.Disconnected: brush = CriticalBrush; break;
                default: brush = DimBrush; break;
            }
            _marketCell.Text.Text = PerformanceText.MarketData(info);
            _marketCell.Text.SetResourceReference(TextBlock.ForegroundProperty, brush);
            _marketCell.Dot.Visibility = Visibility.Collapsed;

            // Live and Quiet add how long ago the last message came, Disconnected replaces the
            // caption with a warning, and any other state restores the plain caption.
            _marketCaption.Text = info.State == MarketDataState.Live || info.State == MarketDataState.Quiet
                ? "subscriptions / messages  ·  heard " + PerformanceText.Ago(info.SinceLastMessage)
                : info.State == MarketDataState.Disconnected
                    ? "the market data service is not connected"
                    : "subscriptions / messages";

            // The hand cursor and tooltip signal clickability in every state except NotInUse.
            bool open = info.State != MarketDataState.NotInUse;
            _marketRow.Cursor = open ? Cursors.Hand : Cursors.Arrow;
            _marketRow.ToolTip = open ? "Open the market data window" : null;
        }

        private void Paint(ValueCell cell, string text, MonitorMetric metric)
        {
            cell.Text.Text = text;
            // A metric counts as judged only when it is non-null and its Judged flag is set. An
            // unjudged cell gets neutral text, no dot and no tooltip.
            bool judged = metric != null && metric.Judged;
            string brush = !judged ? NeutralBrush : BrushFor(metric.Level, true);
            cell.Text.SetResourceReference(TextBlock.ForegroundProperty, brush);
            // A Good level colours the text but shows no dot; Warning or Critical shows a dot in
            // the same brush as the text, for example PmWarnBrush for both on Warning.
            bool severe = judged && metric.Level != PerformanceLevel.Good;
            cell.Dot.Visibility = severe ? Visibility.Visible : Visibility.Collapsed;
            if (severe)
                cell.Dot.SetResourceReference(Shape.FillProperty, brush);
            cell.Host.ToolTip = judged ? LinesTip(metric) : null;
        }

        /// <summary>
        /// Every call here passes true. Any level other than Critical or Warning falls to the good
        /// brush.
        /// </summary>
        private static string BrushFor(PerformanceLevel level, bool judged)
        {
            if (!judged)
                return NeutralBrush;
            switch (level)
            {
                case PerformanceLevel.Critical: return CriticalBrush;
                case PerformanceLevel.Warning: return WarningBrush;
                default: return GoodBrush;
            }
        }

        private static string LinesTip(MonitorMetric metric)
        {
            // Only running time counts in minutes; everything else is a whole number of things.
            bool time = metric.Key == "time_running_minutes";
            // Thresholds are rendered in the metric's own unit: a warning line of 120 on running
            // time shows as a two-hour duration, not as the count 120.
            Func<int, string> render = (v) => time
                ? PerformanceText.Duration(TimeSpan.FromMinutes(v))
                : PerformanceText.Count(v);

            List<string> lines = new List<string>();
            // A line of zero or less counts as not set and is left out.
            if (metric.WarningLine > 0)
                lines.Add("warning at " + render(metric.WarningLine));
            if (metric.CriticalLine > 0)
                lines.Add("critical at " + render(metric.CriticalLine));
            // With neither line set, the tooltip says so instead of showing an empty list.
            string join = lines.Count == 0 ? "No lines set for this one" : string.Join("  ·  ", lines);
            return PerformanceText.LabelFor(metric.Key) + ": " + join;
        }

        /// <summary>Two proportional columns split the track; the first holds the fill, which
        /// is hidden when the share is zero.</summary>
        private void SetGauge(double share, PerformanceLevel level, bool known)
        {
            // Clamped to 0..1, so 1.3 fills the track and a negative share empties it.
            share = Math.Max(0, Math.Min(1, share));
            // The two stars always sum to 1, so share 0.4 gives 0.4* to the fill and 0.6* to the
            // rest.
            _gdiFill.ColumnDefinitions[0].Width = new GridLength(share, GridUnitType.Star);
            _gdiFill.ColumnDefinitions[1].Width = new GridLength(1 - share, GridUnitType.Star);
            // With no report the fill takes the dim brush instead of a level colour.
            _gdiFillBar.SetResourceReference(Border.BackgroundProperty, known ? BrushFor(level, true) : DimBrush);
            _gdiFillBar.Visibility = share > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnCopy(object sender, RoutedEventArgs e)
        {
            if (_report == null)
                return;
            try
            {
                // Clipboard.SetText throws ExternalException when the clipboard cannot be opened.
                Clipboard.SetText(PerformanceText.ReportText(_report));
                CopyButton.Content = "Copied";
                _copiedTimer.Stop();
                // Restarting the timer puts the label back to Copy two seconds after the latest
                // attempt.
                _copiedTimer.Start();
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // The clipboard was busy; say so in the button.
                CopyButton.Content = "Try again";
                _copiedTimer.Stop();
                _copiedTimer.Start();
            }
        }

        private void OnFontChanged(object sender, EventArgs e)
        {
            // The work is queued on the control's dispatcher, and _disposed is checked again when
            // it runs because Dispose may come in between.
            Dispatcher.BeginInvoke((Action)delegate
            {
                if (!_disposed)
                    ApplyFont();
            });
        }

        /// <summary>Scales the control's own font sizes from fixed base sizes by the app's
        /// font scale.</summary>
        private void ApplyFont()
        {
            // The scale is read through resource lookup. A missing, non-double or non-positive
            // value falls back to 1.0.
            object scale = Resources["AppFontScale"];
            double factor = scale is double && (double)scale > 0 ? (double)scale : 1.0;
            // Base sizes 11, 18 and 13 are multiplied by the scale, so a factor of 1.25 gives
            // 13.75, 22.5 and 16.25.
            Resources["Pm.FontCaption"] = 11 * factor;
            Resources["Pm.FontHeading"] = 18 * factor;
            Resources["Pm.FontNumber"] = 13 * factor;
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke((Action)delegate
            {
                if (!_disposed)
                    RefreshColors();
            });
        }

        /// <summary>Raises ColorsChanged after the warning brush is in place.</summary>
        private void RefreshColors()
        {
            // The warning brush is replaced before the event fires, so handlers see the new amber.
            ApplyWarnBrush();
            if (ColorsChanged != null)
                ColorsChanged();
        }

        // ============================================================
        //  Severity amber
        // ============================================================

        public static Color WarningColor(bool light)
        {
            // Light themes get the second colour and all others the first. The method is public
            // static so the host can use the same amber.
            if (!light)
                return Color.FromRgb(245, 185, 58);
            return Color.FromRgb(180, 107, 0);
        }

        private void ApplyWarnBrush()
        {
            // A new frozen brush replaces the resource each time, so every SetResourceReference to
            // PmWarnBrush repaints. IsLight comes from the palette of the registered dictionaries.
            SolidColorBrush brush = new SolidColorBrush(WarningColor(ThemePalette.IsLight));
            brush.Freeze();
            Resources[WarningBrush] = brush;
        }

        // ============================================================
        //  What the host reads
        // ============================================================

        public ModernPalette ThemePalette { get { return ModernThemeService.PaletteFor(Resources); } }

        /// <summary>Fires after the view repaints itself, so the hosting window can make its
        /// own colours catch up.</summary>
        public event Action ColorsChanged;

        /// <summary>The view's background colour, for the hosting Forms window.</summary>
        public System.Drawing.Color BackgroundColor
        {
            get
            {
                // Alpha is dropped, and a fixed colour is used when the palette has no solid
                // BgBrush.
                SolidColorBrush bg = ThemePalette["BgBrush"] as SolidColorBrush;
                return bg != null
                    ? System.Drawing.Color.FromArgb(bg.Color.R, bg.Color.G, bg.Color.B)
                    : System.Drawing.Color.FromArgb(5, 8, 11);
            }
        }
    }
}
