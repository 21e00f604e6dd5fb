/*
 * Runs the stock panel beside the chart. One StockPanelState holds its visibility, dock, collapse,
 * side width, active set and chosen codes; each setter changes it, then re-places the panel or
 * refollows the feed and raises StateChanged. FollowStockPanel works out which codes the panel and
 * the earnings marker need for the current symbol, fetches the metric catalogue once, and reopens
 * the feed only when the symbol-and-codes key changes. OnStockMetrics merges arriving values, and
 * RebuildStockItems and UpdateEarnings redraw the rows and the marker from them. The chooser card
 * lists the effective codes with buttons and drag-and-drop for reordering and removing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.ChartV2
{
    public partial class ChartV2View
    {
        // ---------------------------------------------------------------------------- stock panel

        private void InitStockPanel(string saved)
        {
            // The state is read first because the panel's initial dock and active set are taken
            // from it just below.
            _stockState = StockPanelState.Load(saved);

            _stockPanel = new StockPanelControl
            {
                Dock = _stockState.Dock,
                EmptyText = "Loading…",
                ShowSwitch = true,
                ActiveSet = _stockState.Set,
            };
            // A set picked on the panel's own switch goes through SetStockSet, so state, feed and
            // card follow it as for any other caller.
            _stockPanel.SetChosen += SetStockSet;
            System.Windows.Automation.AutomationProperties.SetAutomationId(_stockPanel, "StockPanel");
            System.Windows.Automation.AutomationProperties.SetName(_stockPanel, "Stock panel");

            // The panel scrolls within its measure, as the Options and the Indicator panels do,
            // instead of asking the grid for more room than the chart column has to give.
            _stockScroll = new System.Windows.Controls.ScrollViewer
            {
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Content = _stockPanel,
                Focusable = false,
            };

            // A thin strip down the panel's inner edge for dragging it wider or narrower. It
            // rides over the panel rather than taking a column of its own.
            _stockGrip = new System.Windows.Controls.Primitives.Thumb
            {
                Width = 6,
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.SizeWE,
                Visibility = System.Windows.Visibility.Collapsed,
                ToolTip = "Drag to make the panel wider or narrower",
            };
            // A bare transparent Border replaces the Thumb's default look, so the grip draws
            // nothing yet still takes the mouse across its 6-unit width.
            var gripBody = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            gripBody.SetValue(System.Windows.Controls.Border.BackgroundProperty,
                System.Windows.Media.Brushes.Transparent);
            _stockGrip.Template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Primitives.Thumb))
            {
                VisualTree = gripBody,
            };
            // Each drag step resizes at once, but StateChanged is raised only once, when the drag
            // ends, not on every step.
            _stockGrip.DragDelta += (s, e) => ResizeStockPanel(e.HorizontalChange);
            _stockGrip.DragCompleted += (s, e) => StateChanged?.Invoke();

            // Both children share the grid's single cell and the later one is drawn on top, so the
            // grip lies over the scroll viewer's edge.
            var host = new System.Windows.Controls.Grid();
            host.Children.Add(_stockScroll);
            host.Children.Add(_stockGrip);
            StockPanelHost.Child = host;

            _stockPanel.CollapseToggled += () => SetStockPanelCollapsed(!_stockState.Collapsed);

            // The indices are positions in the panel's current Items. They are turned into codes
            // because the move works by code, and a pair with either index out of range is
            // ignored.
            _stockPanel.ItemMoved += (fromIndex, toIndex) =>
            {
                var shown = _stockPanel.Items;
                if (fromIndex >= 0 && fromIndex < shown.Count && toIndex >= 0 && toIndex < shown.Count)
                    MoveStockMetricToCode(shown[fromIndex].Code, shown[toIndex].Code);
            };

            _stockPanel.MenuRequested += _ =>
            {
                // The menu is built anew on each request, so its labels, such as Expand versus
                // Collapse, match the state at that moment.
                var menu = BuildStockMenu();
                menu.PlacementTarget = _stockPanel;
                menu.IsOpen = true;
            };

            var pillStyle = (System.Windows.Style)FindResource("Mc.PillSmall");
            // One pill per dock name. The shared GroupName keeps only one checked, and the parsed
            // dock kept in Tag lets SyncStockPanel match pills to the state. Example tooltips: Top
            // gives "Put the stock panel above the chart" and Left gives "Put the stock panel at
            // the left of the chart".
            foreach (var name in StockDockNames)
            {
                var dock = (StockPanelDock)Enum.Parse(typeof(StockPanelDock), name);
                var pill = new System.Windows.Controls.RadioButton
                {
                    Style = pillStyle,
                    Content = name,
                    GroupName = "ChartV2StockDock",
                    Focusable = false,
                    Margin = new System.Windows.Thickness(0, 0, 4, 0),
                    Tag = dock,
                    ToolTip = "Put the stock panel " + (dock == StockPanelDock.Top || dock == StockPanelDock.Bottom
                        ? (dock == StockPanelDock.Top ? "above" : "below") + " the chart"
                        : "at the " + name.ToLowerInvariant() + " of the chart"),
                };
                FollowFont(pill, 11);
                pill.Checked += (s, e) =>
                {
                    // Checked events raised while _syncingMore is set are skipped, so pushing
                    // state into the pills does not loop back into SetStockDock.
                    if (_syncingMore) return;
                    SetStockDock(dock);
                    SyncMore();
                };
                _stockDockButtons.Add(pill);
                StockDockBar.Children.Add(pill);
            }

            MoreStockBox.Click += (s, e) =>
            {
                // A null (indeterminate) IsChecked counts as unchecked and hides the panel.
                SetStockPanelVisible(MoreStockBox.IsChecked == true);
                SyncMore();
            };
            StockCustomizeButton.Click += (s, e) =>
            {
                MorePopup.IsOpen = false;
                OpenStockCard();
            };

            // Every change to the search text refills the choice list.
            StockSearch.TextChanged += (s, e) => FillStockChoices();

            // Reset passes null, which SetStockCodes turns into an empty list of codes.
            StockResetButton.Click += (s, e) => SetStockCodes(null);

            // Before the first layout ActualWidth and ActualHeight are 0, so PlaceStockPanel skips
            // its room check on this first call.
            PlaceStockPanel();
        }


        /// <summary>
        /// Pushes the state into the More checkbox and the dock pills without changing the state.
        /// Checking a pill raises its Checked handler; unless it is skipped, it calls SetStockDock
        /// with the dock already stored, which returns at once.
        /// </summary>
        private void SyncStockPanel()
        {
            MoreStockBox.IsChecked = _stockState.Visible;
            for (int i = 0; i < _stockDockButtons.Count; i++)
            {
                var tagged = (StockPanelDock)_stockDockButtons[i].Tag;
                _stockDockButtons[i].IsChecked = tagged == _stockState.Dock;
            }
        }

        /// <summary>
        /// Like the other setters, this returns early when nothing changes, so no spurious
        /// StateChanged is raised. Visibility goes through FollowStockPanel because it also decides
        /// whether a feed is needed.
        /// </summary>
        public void SetStockPanelVisible(bool visible)
        {
            if (visible == _stockState.Visible) return;
            _stockState.Visible = visible;
            FollowStockPanel();
            StateChanged?.Invoke();
        }

        public void SetStockPanelCollapsed(bool collapsed)
        {
            // Collapse and dock only move or resize the panel, so they re-place it without
            // touching the feed.
            if (collapsed == _stockState.Collapsed) return;
            _stockState.Collapsed = collapsed;
            PlaceStockPanel();
            StateChanged?.Invoke();
        }

        public void SetStockDock(StockPanelDock dock)
        {
            if (dock == _stockState.Dock) return;
            _stockState.Dock = dock;
            PlaceStockPanel();
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Trims each code, drops null and blank ones, and keeps only the first of any
        /// case-insensitive duplicates. Example: [" PE", "pe", "", null, "Rev"] becomes ["PE",
        /// "Rev"].
        /// </summary>
        public void SetStockCodes(IList<string> codes)
        {
            var clean = new List<string>();
            if (codes != null)
                foreach (var code in codes)
                {
                    var trimmed = (code ?? "").Trim();
                    if (trimmed.Length > 0 && !clean.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                        clean.Add(trimmed);
                }

            // The comparison ignores case but not order, so a reorder counts as a change and a
            // change of case alone does not.
            if (clean.SequenceEqual(_stockState.ActiveCodes, StringComparer.OrdinalIgnoreCase))
                return;

            _stockState.ActiveCodes = clean;
            FollowStockPanel();
            // The card is refilled only while it is open; OpenStockCard fills it afresh on each
            // opening.
            if (StockPopup.IsOpen) FillStockCard();
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Replaces the whole state from a saved string, with no unchanged check. Unlike the
        /// setters it raises no StateChanged. It may run before InitStockPanel, which is why the
        /// panel is null-checked.
        /// </summary>
        public void SetStockPanel(string saved)
        {
            _stockState = StockPanelState.Load(saved);
            if (_stockPanel != null) _stockPanel.ActiveSet = _stockState.Set;
            FollowStockPanel();
            if (StockPopup.IsOpen) FillStockCard();
        }

        // The list the panel is reading from.
        public StockPanelSet StockSet { get { return _stockState.Set; } }

        public void SetStockSet(StockPanelSet set)
        {
            // Switching set changes which codes EffectiveStockCodes returns, so the feed and the
            // card are refollowed.
            if (set == _stockState.Set) return;
            _stockState.Set = set;
            if (_stockPanel != null) _stockPanel.ActiveSet = set;
            FollowStockPanel();
            if (StockPopup.IsOpen) FillStockCard();
            StateChanged?.Invoke();
        }


        // The panel's own side: where it sits, what room it takes, and whether there is room
        // for it at all.
        private void PlaceStockPanel()
        {
            if (_disposed || _stockPanel == null) return;

            // "wide" means a side dock, where the panel takes a width; top and bottom docks take a
            // height instead.
            bool wide = _stockState.Dock == StockPanelDock.Left || _stockState.Dock == StockPanelDock.Right;
            double w = ActualWidth, h = ActualHeight;
            bool measured = w >= 1 && h >= 1;
            // When the view is measured, the panel is hidden if the view is narrower than
            // StockSideMinWidth for a side dock, or lower than StockPanelMinHeight for top or
            // bottom. An unmeasured view always fits.
            bool fits = !measured || (wide ? w >= StockSideMinWidth : h >= StockPanelMinHeight);

            // The mini window is the chart and nothing else.
            bool show = _stockState.Visible && fits && !MiniHeader;
            StockPanelHost.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            _stockPanel.Dock = _stockState.Dock;
            _stockPanel.Collapsed = _stockState.Collapsed;

            // Top and bottom span columns 1 to 3 in row 0 or row 2. Left and right take column 1
            // or column 3 of row 1. The default branch covers Right and any other value.
            switch (_stockState.Dock)
            {
                case StockPanelDock.Top: Place(0, 1, 3); break;
                case StockPanelDock.Bottom: Place(2, 1, 3); break;
                case StockPanelDock.Left: Place(1, 1, 1); break;
                default: Place(1, 3, 1); break;
            }

            // What it will ask for when there is room to give, scaled with the font.
            double s = FontScale;
            // NaN lets top and bottom panels stretch. A collapsed side panel is 28 scaled units
            // wide. Otherwise the width is the scaled SideWidth capped at half the view. Example:
            // SideWidth 300 at scale 1.25 gives 375, and a 600-wide view caps it at 300.
            StockPanelHost.Width = !wide ? double.NaN
                : _stockState.Collapsed ? Math.Round(28 * s)
                : Math.Round(Math.Min(_stockState.SideWidth * s, measured ? w * 0.5 : double.MaxValue));
            // Top and bottom panels may take up to 40% of the height, floored, but never less than
            // 60. Example: h=500 gives 200, while h=100 gives 40 and so 60.
            StockPanelHost.MaxHeight = wide ? double.PositiveInfinity
                : measured ? Math.Max(60, Math.Floor(h * 0.4)) : double.PositiveInfinity;

            // The grip shows only on an expanded side panel and sits on its inner edge: the right
            // edge for a left dock and the left edge for a right dock.
            _stockGrip.Visibility = wide && !_stockState.Collapsed
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _stockGrip.HorizontalAlignment = _stockState.Dock == StockPanelDock.Left
                ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;
        }

        private void Place(int row, int column, int span)
        {
            System.Windows.Controls.Grid.SetRow(StockPanelHost, row);
            System.Windows.Controls.Grid.SetColumn(StockPanelHost, column);
            System.Windows.Controls.Grid.SetColumnSpan(StockPanelHost, span);
        }


        // The drag: the width is kept unscaled, between 200 and 520.
        private void ResizeStockPanel(double change)
        {
            // The stored width is unscaled, while the drag change is in scaled units. The scale is
            // floored at 0.5 before dividing. A left panel grows as the grip moves right, and a
            // right panel grows as it moves left. Example: SideWidth 300 at scale 1.5 is 450;
            // dragging a left panel +30 gives 480/1.5 = 320.
            double s = Math.Max(0.5, FontScale);
            double cur = _stockState.SideWidth * s;
            double next = _stockState.Dock == StockPanelDock.Left ? cur + change : cur - change;
            var clamped = Math.Max(200, Math.Min(520, next / s));
            // Steps of under half a unit are dropped to avoid needless relayouts. StateChanged
            // comes later, from DragCompleted.
            if (Math.Abs(clamped - _stockState.SideWidth) < 0.5) return;
            _stockState.SideWidth = clamped;
            PlaceStockPanel();
        }


        // The codes the panel should be showing: the desk's own list when there is one, the
        // options defaults for the options set, and otherwise the defaults found in the
        // server's list, with nothing until that has been delivered.
        private List<string> EffectiveStockCodes()
        {
            // Each branch returns a new list, so callers such as FollowStockPanel can add to it
            // without altering the state or the defaults.
            if (!_stockState.IsDefault)
                return new List<string>(_stockState.ActiveCodes);
            if (_stockState.Set == StockPanelSet.Options)
                return new List<string>(StockPanelDefaults.OptionCodes);
            return _stockCatalog == null
                ? new List<string>()
                : StockPanelDefaults.Resolve(_stockCatalog);
        }

        private StockMetricInfo CatalogInfo(string code)
        {
            // The lookup ignores case. It returns null both before the catalogue arrives and for
            // codes the catalogue lacks.
            return _stockCatalog == null ? null
                : _stockCatalog.FirstOrDefault(m => string.Equals(m.Code, code, StringComparison.OrdinalIgnoreCase));
        }

        private static string StockLabel(string code, StockMetricValue value, StockMetricInfo info)
        {
            // Order of preference: the value's own description unless it is empty or just the
            // code, then the catalogue's description, then the option name, then the code.
            // Example: a value describing code "pe" as "PE" is passed over as a bare code.
            if (value != null && value.Description.Length > 0
                && !string.Equals(value.Description, code, StringComparison.OrdinalIgnoreCase))
                return value.Description;
            if (info != null && info.Description.Length > 0) return info.Description;
            // An options pick the server has not described yet: its own name, not its code.
            var option = StockPanelDefaults.OptionName(code);
            // At this point any value description is empty or equal to the code ignoring case, so
            // the last branch shows the server's spelling of the code.
            return option.Length > 0 ? option : (value == null || value.Description.Length == 0 ? code : value.Description);
        }

        private HeaderAbbreviation Abbreviation()
        {
            // The table is built once and cached. Any exception reading the config leaves
            // HeaderAbbreviation.None, also cached, so labels still draw and the config is not
            // read again.
            if (_stockAbbreviation == null)
            {
                try { _stockAbbreviation = HeaderAbbreviation.FromConfig(GuiEnvironment.XmlConfig); }
                catch (Exception) { _stockAbbreviation = HeaderAbbreviation.None; }
            }
            return _stockAbbreviation;
        }

        // ---------------------------------------------------------------- stock feed lifecycle

        // The panel follows two things: whether it is being asked for at all, and which
        // symbol it is asked about.
        private void FollowStockPanel()
        {
            if (_disposed || _stockPanel == null) return;
            // Placing first keeps the host's visibility in step, since visibility changes arrive
            // through here.
            PlaceStockPanel();

            // Nobody is asking for the numbers, neither the panel nor the earnings marker, so
            // the feed is closed.
            if (!_stockState.Visible && !_showEarnings)
            {
                // Clearing the values before UpdateEarnings means the canvases are handed null and
                // drop any marker.
                StopStockFeed();
                _stockValues.Clear();
                UpdateEarnings();
                return;
            }

            // The server's list is asked for once, the first time someone asks.
            if (_stockState.Visible && _stockCatalog == null && !_stockCatalogAsked)
            {
                // The flag is set before the request, so calls made while waiting do not ask
                // again. A null list is stored as empty, so "arrived with nothing" differs from
                // "not yet arrived". The callback reruns FollowStockPanel with the catalogue in
                // hand.
                _stockCatalogAsked = true;
                _source.RequestMetricCatalog(list =>
                {
                    if (_disposed) return;
                    _stockCatalog = list ?? new List<StockMetricInfo>();
                    FollowStockPanel();
                    if (StockPopup.IsOpen) FillStockCard();
                });
            }

            // Until the catalogue arrives, the default fundamentals set has nothing to ask for.
            if (_stockState.Visible && _stockCatalog == null && _stockState.IsDefault && _stockState.Set == StockPanelSet.Fundamentals)
            {
                // In this case the method returns before any feed opens, so an "EarningD"
                // subscription for the marker also waits for the catalogue.
                RebuildStockItems();
                return;
            }

            // With the panel hidden only the marker wants data, so the list starts empty and gets
            // just "EarningD".
            var codes = _stockState.Visible ? EffectiveStockCodes() : new List<string>();
            // The earnings marker reads its date from the same feed, also while the panel is hidden.
            if (_showEarnings && !codes.Contains("EarningD", StringComparer.OrdinalIgnoreCase))
                codes.Add("EarningD");
            // Codes are sorted case-insensitively, so the same set in another order gives the same
            // key and keeps the feed. Example: symbol XYZ with [PE, EarningD] gives
            // "XYZ|EarningD,PE".
            var key = _symbol + "|" + string.Join(",", codes.OrderBy(c => c, StringComparer.OrdinalIgnoreCase));

            // Same key and a live feed: only the rows are rebuilt, which picks up reordering.
            if (key == _stockFeedKey && _stockFeed != null)
            {
                RebuildStockItems();
                return;
            }

            // Any other key tears the feed down and clears values, price and date, so one symbol's
            // numbers never show under another.
            StopStockFeed();
            _stockValues.Clear();
            _stockPrice = null;
            _stockDataDate = null;
            _stockFeedKey = key;

            RebuildStockItems();
            UpdateEarnings();
            // With no codes the key is kept but no feed opens; the check above also needs a feed,
            // so the next call passes it again.
            if (codes.Count == 0) return;

            // The symbol is captured so updates arriving after a symbol change can be recognised
            // and dropped in OnStockMetrics.
            var symbol = _symbol;
            _stockFeed = _source.SubscribeMetrics(symbol, codes, update => OnStockMetrics(symbol, update));
        }


        private void StopStockFeed()
        {
            // The fields are cleared before Dispose, and the key is reset to "", so the next
            // FollowStockPanel always resubscribes.
            var feed = _stockFeed;
            _stockFeed = null;
            _stockFeedKey = "";
            feed?.Dispose();
        }

        private void OnStockMetrics(string symbol, StockMetricsUpdate update)
        {
            // Updates may be partial: price and date are kept when absent, and each metric
            // overwrites only its own code's entry.
            if (_disposed || update == null) return;
            if (!string.Equals(symbol, _symbol, StringComparison.OrdinalIgnoreCase)) return;

            if (update.Price.HasValue) _stockPrice = update.Price;
            if (update.DataDate.HasValue) _stockDataDate = update.DataDate;
            foreach (var metric in update.Metrics)
                if (!string.IsNullOrEmpty(metric.Code)) _stockValues[metric.Code] = metric;

            RebuildStockItems();
            UpdateEarnings();
        }

        // ------------------------------------------------------------------------ earnings date

        // The earnings date the canvas marks, worked out from the earnings metric. While the
        // marker is off, nothing is handed to the canvas.
        private void UpdateEarnings()
        {
            // The earnings date comes from the raw metric, read against the feed's data date or
            // today. The same result, or null to clear, goes to both the main canvas and the _pip
            // canvas.
            if (_disposed || _canvas == null) return;
            ChartEarnings earnings = null;
            if (_showEarnings && _stockValues.TryGetValue("EarningD", out var metric) && metric != null)
                earnings = ChartEarnings.FromRaw(metric.Raw, _stockDataDate ?? DateTime.Today,
                    System.Globalization.CultureInfo.CurrentCulture);
            _canvas.SetEarnings(_symbol, earnings);
            if (_pip != null) _pip.Canvas.SetEarnings(_symbol, earnings);
        }

        /// <summary>
        /// Reads back whatever the canvas last accepted.
        /// </summary>
        public ChartEarnings EarningsShown { get { return _canvas.Earnings; } }

        // ------------------------------------------------------------------- stock panel items

        // The panel's items are rebuilt whole rather than patched row by row: the list is
        // short, a metric usually arrives alone, and a rebuilt run of a dozen grids is not
        // a cost anything can see.
        private void RebuildStockItems()
        {
            if (_stockPanel == null) return;

            // Rows follow EffectiveStockCodes, so a code with no value yet still gets a row with
            // its label and empty text.
            var codes = EffectiveStockCodes();
            var items = new List<StockPanelItem>();
            foreach (var code in codes)
            {
                var info = CatalogInfo(code);
                _stockValues.TryGetValue(code, out var value);
                var label = StockLabel(code, value, info);
                // Units and format come from the value when non-empty, else the catalogue, else
                // "".
                var units = value != null && value.Units.Length > 0 ? value.Units : (info?.Units ?? "");
                var format = value != null && value.Format.Length > 0 ? value.Format : (info?.Format ?? "");

                string text = value == null ? "" : StockPanelNumbers.Format(value.Raw, format, units, _stockPrice);
                var heat = StockPanelHeat.None;
                var note = "";

                // An earnings metric that reads as a number of days is written as a date, with
                // the raw figure kept as a note.
                if (StockPanelEarnings.IsEarnings(code) && value != null && !string.IsNullOrWhiteSpace(value.Raw)
                    && double.TryParse(value.Raw.Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var days)
                    && !double.IsNaN(days) && !double.IsInfinity(days))
                {
                    text = StockPanelEarnings.Text(days, _stockDataDate ?? DateTime.Today,
                        System.Globalization.CultureInfo.CurrentCulture);
                    heat = StockPanelEarnings.HeatOf(days);
                    note = value.Raw.Trim();
                }

                // ShortLabel is left empty when abbreviating changes nothing, so an empty short
                // label means there is no shorter form.
                var table = Abbreviation();
                var compact = table.Shorten(label);
                items.Add(new StockPanelItem
                {
                    Code = code,
                    Label = label,
                    ShortLabel = string.Equals(compact, label, StringComparison.Ordinal) ? "" : compact,
                    Value = text,
                    Sign = heat == StockPanelHeat.None ? StockPanelNumbers.SignOf(text) : 0,
                    Heat = heat,
                    Note = note,
                });
            }

            // With no rows the panel reads "Loading…", which also covers a chosen list that
            // resolves to nothing.
            _stockPanel.EmptyText = items.Count == 0 ? "Loading…" : "";
            _stockPanel.Items = items;
        }
        // ------------------------------------------------------------- menu, switch and chooser

        // The same menu, asked for from the panel's own marker row and from the setting.
        public System.Windows.Controls.ContextMenu BuildStockMenu()
        {
            return new System.Windows.Controls.ContextMenu
            {
                Style = (System.Windows.Style)FindResource("Cv.Menu"),
                Items =
                {
                    Item(_stockState.Collapsed ? "Expand Stock Panel" : "Collapse Stock Panel",
                        true, () => SetStockPanelCollapsed(!_stockState.Collapsed)),
                    StockDockMenu(),
                    Later("Choose What It Shows…", true, OpenStockCard),
                    Separator(),
                    Item("Hide Stock Panel", true, () => SetStockPanelVisible(false)),
                },
            };
        }

        private System.Windows.Controls.MenuItem StockDockMenu()
        {
            var items = new List<System.Windows.Controls.Control>();
            foreach (var name in StockDockNames)
            {
                var dock = (StockPanelDock)Enum.Parse(typeof(StockPanelDock), name);
                // The current dock shows checked, and each item sets its own parsed dock.
                items.Add(Check(name, _stockState.Dock == dock, () => SetStockDock(dock)));
            }
            return Sub("Dock", items);
        }

        private System.Windows.Controls.MenuItem StockPanelMenu()
        {
            var items = new List<System.Windows.Controls.Control>();
            items.Add(Check("Show Stock Panel", _stockState.Visible,
                () => SetStockPanelVisible(!_stockState.Visible)));
            items.Add(Check("Collapse Stock Panel", _stockState.Collapsed,
                () => SetStockPanelCollapsed(!_stockState.Collapsed), _stockState.Visible));
            items.Add(StockDockMenu());
            items.Add(Later("Choose What It Shows…", true, OpenStockCard));
            return Sub("Stock Panel", items);
        }


        // The chooser card: filled, then placed beside the panel.
        public void OpenStockCard()
        {
            // The card is filled before it is placed, so placement sees its current content.
            if (_disposed) return;
            FillStockCard();

            // Beside the panel when it is showing; under the More button when it is hidden.
            System.Windows.UIElement target = StockPanelHost.IsVisible
                ? (System.Windows.UIElement)StockPanelHost : _moreButton;
            StockPopup.PlacementTarget = target;
            if (!StockPanelHost.IsVisible)
            {
                StockPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                // Hidden panel: the card drops below the More button, shifted left by WholePx(430)
                // less the button's width and never shifted right. Example: a 30-wide button with
                // WholePx(430) at 430 gives -400.
                StockPopup.HorizontalOffset = Math.Min(0, _moreButton.ActualWidth - WholePx(430));
            }
            else
            {
                StockPopup.HorizontalOffset = 0;
                // The card opens on the side of the panel facing the chart: below a top panel,
                // above a bottom one, and beside a side panel.
                switch (_stockState.Dock)
                {
                    case StockPanelDock.Top: StockPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; break;
                    case StockPanelDock.Bottom: StockPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Top; break;
                    case StockPanelDock.Left: StockPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Right; break;
                    default: StockPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Left; break;
                }
            }
            StockPopup.IsOpen = true;
        }

        private void FillStockCard()
        {
            // The title and the reset tooltip follow the active set, since each set has its own
            // defaults.
            var options = _stockState.Set == StockPanelSet.Options;
            StockCardTitle.Text = options ? "Stock panel: Options" : "Stock panel: Fundamentals";
            StockResetButton.ToolTip = options
                ? "Back to put volume, call volume, options contracts today, options volume as a percent of the usual and the put/call ratio"
                : "Back to revenue, cash, debt, earnings per share, float, short float, days to cover, shares outstanding, earnings date, market cap, dollar volume and the 5 day range";
            FillStockOrder();
            FillStockChoices();
        }


        // A small button in a chooser row.
        private System.Windows.Controls.Button StockRowButton(string text, string tip, System.Action click)
        {
            var button = new System.Windows.Controls.Button
            {
                Content = text,
                Style = (System.Windows.Style)FindResource("Mc.RowButton"),
                Padding = new System.Windows.Thickness(7, 1, 7, 1),
                Focusable = false,
                ToolTip = tip,
            };
            FollowFont(button, 11);
            button.Click += (s, e) => click();
            return button;
        }

        private void FillStockOrder()
        {
            // The order list is rebuilt whole from EffectiveStockCodes, so it matches what the
            // panel shows.
            StockOrder.Children.Clear();
            var codes = EffectiveStockCodes();

            if (codes.Count == 0)
            {
                // The message tells waiting for the catalogue apart from an empty choice.
                StockOrder.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = _stockCatalog == null ? "Waiting for the server's list…" : "Nothing yet. Pick one below.",
                    Foreground = (System.Windows.Media.Brush)FindResource("TextMutedBrush"),
                    Margin = new System.Windows.Thickness(8, 6, 8, 6),
                });
            }

            for (int i = 0; i < codes.Count; i++)
            {
                // A copy of i is taken for the button lambdas; the for variable itself is shared,
                // and without the copy every row would act on the final count.
                int index = i;
                var code = codes[i];
                var info = CatalogInfo(code);
                _stockValues.TryGetValue(code, out var value);
                var label = StockLabel(code, value, info);

                var row = new System.Windows.Controls.DockPanel
                {
                    LastChildFill = true,
                    Margin = new System.Windows.Thickness(4, 1, 4, 1),
                };


                // DockPanel docks children in the order they are added, so ✕ ends up rightmost,
                // then ▼, then ▲. The handle goes left, and the name, added last, fills what
                // remains.
                var remove = StockRowButton("✕", "Take it off the panel", () => RemoveStockMetric(index));
                System.Windows.Controls.DockPanel.SetDock(remove, System.Windows.Controls.Dock.Right);
                var later = StockRowButton("▼", "Move it later", () => MoveStockMetric(index, 1));
                System.Windows.Controls.DockPanel.SetDock(later, System.Windows.Controls.Dock.Right);
                var earlier = StockRowButton("▲", "Move it earlier", () => MoveStockMetric(index, -1));
                System.Windows.Controls.DockPanel.SetDock(earlier, System.Windows.Controls.Dock.Right);
                // ▲ is off on the first row and ▼ on the last, so moves never leave the list.
                earlier.IsEnabled = index > 0;
                later.IsEnabled = index < codes.Count - 1;
                row.Children.Add(remove);
                row.Children.Add(later);
                row.Children.Add(earlier);

                var handle = new System.Windows.Controls.TextBlock
                {
                    Text = "≡",
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(4, 0, 0, 0),
                    Cursor = System.Windows.Input.Cursors.SizeAll,
                    ToolTip = "Drag to put it in another place",
                };
                handle.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextMutedBrush");
                handle.SetResourceReference(System.Windows.Controls.TextBlock.FontSizeProperty, "Cv.Font13");
                System.Windows.Controls.DockPanel.SetDock(handle, System.Windows.Controls.Dock.Left);
                row.Children.Add(handle);

                var name = new System.Windows.Controls.TextBlock
                {
                    Text = label,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    Margin = new System.Windows.Thickness(6, 0, 6, 0),
                    ToolTip = code + "  (drag to move)",
                };
                name.SetResourceReference(System.Windows.Controls.TextBlock.FontSizeProperty, "Cv.Font11");
                row.Children.Add(name);

                WireStockRowDrag(row, code);
                StockOrder.Children.Add(row);
            }
        }


        // Dragging a row onto another's line, said as the rest of the desktop does it: the
        // press is remembered until the cursor has walked far enough to stop being a click,
        // so the line stays clickable and the drag stays a drag.
        private void WireStockRowDrag(System.Windows.Controls.DockPanel row, string code)
        {
            // A filled row, so its transparent parts take the mouse and the drop.
            row.Background = System.Windows.Media.Brushes.Transparent;
            row.AllowDrop = true;

            // Each row keeps its own press point in this captured local; it is null when no drag
            // may start.
            System.Windows.Point? pressed = null;
            row.PreviewMouseLeftButtonDown += (s, e) =>
            {
                // A press that began on one of the row's own buttons is theirs — to take it
                // off, or ask it to be somewhere else — and a drag that starts there is not
                // asked for.
                var source = e.OriginalSource as System.Windows.DependencyObject;
                // Walks up from the hit element until it reaches the row or a Button. The logical
                // parent is used where there is no visual parent, as with text content elements.
                while (source != null && source != row && !(source is System.Windows.Controls.Button))
                    source = System.Windows.Media.VisualTreeHelper.GetParent(source) ?? System.Windows.LogicalTreeHelper.GetParent(source);
                pressed = source is System.Windows.Controls.Button ? null : (System.Windows.Point?)e.GetPosition(row);
            };
            // Releasing the button ends the press, so the next move starts nothing.
            row.PreviewMouseLeftButtonUp += (s, e) => pressed = null;
            row.PreviewMouseMove += (s, e) =>
            {
                // A move without a remembered press, or with the button no longer down, clears the
                // press.
                if (pressed == null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
                {
                    pressed = null;
                    return;
                }
                var now = e.GetPosition(row);
                // Below the system drag distance on both axes the press is still a click.
                if (Math.Abs(now.X - pressed.Value.X) < System.Windows.SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(now.Y - pressed.Value.Y) < System.Windows.SystemParameters.MinimumVerticalDragDistance)
                    return;

                // The press is cleared before DoDragDrop, which does not return until the drag
                // ends.
                pressed = null;
                var data = new System.Windows.DataObject(StockRowFormat, code);
                System.Windows.DragDrop.DoDragDrop(row, data, System.Windows.DragDropEffects.Move);
            };
            row.DragOver += (s, e) =>
            {
                // Only the rows' own format is accepted and highlighted; anything else shows no
                // drop effect.
                var carried = e.Data.GetDataPresent(StockRowFormat);
                e.Effects = carried ? System.Windows.DragDropEffects.Move : System.Windows.DragDropEffects.None;
                if (carried) row.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty, "AccentBrushSoft");
                e.Handled = true;
            };
            // Drop clears the highlight itself as well, since a drop ends the drag without a
            // DragLeave.
            row.DragLeave += (s, e) => row.Background = System.Windows.Media.Brushes.Transparent;
            row.Drop += (s, e) =>
            {
                row.Background = System.Windows.Media.Brushes.Transparent;
                // The carried code and this row's code go to MoveStockMetricToCode, so the move is
                // by code, not by position.
                var from = e.Data.GetDataPresent(StockRowFormat) ? e.Data.GetData(StockRowFormat) as string : null;
                if (from != null) MoveStockMetricToCode(from, code);
                e.Handled = true;
            };
        }
    }

}
