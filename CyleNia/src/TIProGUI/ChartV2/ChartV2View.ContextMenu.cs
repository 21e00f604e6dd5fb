/*
 * Builds the chart's right-click menu and holds the display switches that its rows flip. Each
 * switch property ignores a write of its current value; otherwise it stores the value, pushes it
 * to the canvas (and to the PIP canvas where there is one), brings the matching More-panel check
 * box into line and raises StateChanged. The menu is composed from small builders: Check, Sub and
 * Later all wrap Item. Divide keeps separators from doubling. Most rows depend on Services: a null
 * service or a null delegate on it leaves the row out or disables it. The Price Alert card
 * placement and the timed status line are also kept here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNia.TIProGUI.ChartV2.Drawings;
using CyleNia.TIProGUI.ChartV2.Indicators;
using CyleNia.TIProGUI.ModernTheme;
using WPFColor = System.Windows.Media.Color;

namespace CyleNia.TIProGUI.ChartV2
{
    public partial class ChartV2View
    {
        /// <summary>
        /// Puts the Price Alert card beside the point it was asked for: to its left when there is
        /// room, otherwise to its right, and always inside the chart.
        /// </summary>
        private void PlaceAlertCard(Point at)
        {
            _alertAt = at;
            // Four pixels are kept clear at the top and bottom, as the clamps below use. The room
            // never drops below ChartMinHeight, so a host 300 high gives 292, while a collapsed
            // host still gets ChartMinHeight.
            double room = Math.Max(ChartMinHeight, ChartHost.ActualHeight - 8);
            _alertCard.Width = WholePx(340);
            _alertCard.MaxHeight = room;
            // WPF counts Margin in DesiredSize, so the margin from the last placement is cleared
            // before measuring. Otherwise the card's size would be read with the old offset added
            // to it.
            _alertCard.Margin = new Thickness(0);
            _alertCard.Measure(new Size(Math.Max(0, ChartHost.ActualWidth), room));
            Size size = _alertCard.DesiredSize;
            // The card first goes 16 px left of the point. With at.X = 500 and a width of 340 that
            // is 144. With at.X = 200 it would be -156, which is under 4, so the card goes to the
            // right at 216 instead.
            double left = at.X - size.Width - 16;
            if (left < 4)
                left = at.X + 16;
            // Clamped to stay 4 px inside both edges. When the card is wider than the host, the
            // outer Max wins and left becomes 4.
            left = Math.Max(4, Math.Min(left, ChartHost.ActualWidth - size.Width - 4));
            // The card is centred on the point vertically, then clamped. With at.Y = 50 and a
            // height of 200, top would be -50, so it becomes 4.
            double top = Math.Max(4, Math.Min(at.Y - size.Height / 2, ChartHost.ActualHeight - size.Height - 4));
            _alertCard.Margin = new Thickness(left, top, 0, 0);
        }

        // One timeframe, one name, however it came to be chosen.
        private static string ClassicTimeframeName(int minutes)
        {
            // The position found in this table indexes TimeframeNames, so the two arrays must keep
            // the same order and count.
            int number = Array.IndexOf(new[] { 1, 2, 3, 5, 10, 15, 30, 60, 0, 10080, 43200 }, minutes);
            if (number >= 0)
                return TimeframeNames[number];
            // Minutes not in the table fall through in this order: a live frame's long name, then
            // whole hours, then plain minutes.
            if (LiveFrames.IsLive(minutes))
                return ChartTimeframes.LongName(minutes);
            // For example, 120 gives "2 Hour" and 90 gives "90 Minute".
            if (minutes % 60 == 0)
                return $"{minutes / 60} Hour";
            return $"{minutes} Minute";
        }

        public bool ShowGrid
        {
            get { return _showGrid; }
            set
            {
                // The early return means a check box writing the same value back ends here, with
                // no second StateChanged.
                if (_showGrid == value) return;
                _showGrid = value;
                _canvas.ShowGrid = value;
                StateChanged?.Invoke();
            }
        }

        public bool ShowCrosshair
        {
            get { return _showCrosshair; }
            set
            {
                if (_showCrosshair == value) return;
                _showCrosshair = value;
                _canvas.ShowCrosshair = value;
                if (_pip != null) _pip.Canvas.ShowCrosshair = value;
                // The box is written only when it differs, so a change made from the box does not
                // set it again.
                if (MoreCrosshairBox != null && MoreCrosshairBox.IsChecked != value)
                    MoreCrosshairBox.IsChecked = value;
                StateChanged?.Invoke();
            }
        }

        public bool ShowZoomPad
        {
            get { return _showZoomPad; }
            set
            {
                if (_showZoomPad == value) return;
                _showZoomPad = value;
                // Turning the setting off hides the pad at once. Turning it on does not show it
                // here.
                if (!value) ShowPad(false);
                if (MoreZoomPadBox != null && MoreZoomPadBox.IsChecked != value)
                    MoreZoomPadBox.IsChecked = value;
                StateChanged?.Invoke();
            }
        }

        public bool ShowEarnings
        {
            get { return _showEarnings; }
            set
            {
                if (_showEarnings == value) return;
                _showEarnings = value;
                if (MoreEarningsBox != null && MoreEarningsBox.IsChecked != value)
                    MoreEarningsBox.IsChecked = value;
                // The stock panel is brought in line before the earnings are refreshed.
                FollowStockPanel();
                UpdateEarnings();
                StateChanged?.Invoke();
            }
        }

        public bool ShowWatermark
        {
            get { return _showWatermark; }
            set
            {
                if (_showWatermark == value) return;
                _showWatermark = value;
                _canvas.ShowWatermark = value;
                if (WatermarkBox != null && WatermarkBox.IsChecked != value)
                    WatermarkBox.IsChecked = value;
                StateChanged?.Invoke();
            }
        }

        public bool ShowChangeLabel
        {
            get { return _showChangeLabel; }
            set
            {
                if (_showChangeLabel == value) return;
                _showChangeLabel = value;
                _canvas.ShowChangeLabel = value;
                if (_pip != null) _pip.Canvas.ShowChangeLabel = value;
                if (MoreChangeLabelBox != null && MoreChangeLabelBox.IsChecked != value)
                    MoreChangeLabelBox.IsChecked = value;
                StateChanged?.Invoke();
            }
        }

        public bool ShowDrawingTools
        {
            get { return _showDrawingTools; }
            set
            {
                if (_showDrawingTools == value) return;
                _showDrawingTools = value;
                if (DrawBox != null && DrawBox.IsChecked != value)
                    DrawBox.IsChecked = value;
                // The layout is recomputed, because the tool rail's room depends on this setting.
                ApplyResponsiveLayout();
                StateChanged?.Invoke();
            }
        }

        public bool DrawingToolsOnScreen
        {
            // Reports the rail as it is laid out, which is not the same thing as the
            // ShowDrawingTools setting.
            get { return ChartV2ToolRail.Visibility == Visibility.Visible; }
        }

        /// <summary>
        /// The status line says something for a few seconds and then stops saying it.
        /// </summary>
        public void Say(string text)
        {
            SetStatus(text);
            // One timer is made on first use and then shared by every later call.
            if (_sayTimer == null)
            {
                _sayTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                _sayTimer.Tick += delegate
                {
                    _sayTimer.Stop();
                    // A tick after the view is disposed stops the timer without touching the
                    // status line.
                    if (!_disposed)
                        SetStatus("");
                };
            }
            // Restarting the timer gives the newest text the full four seconds. A call at 0 s and
            // another at 3 s clear the line at 7 s.
            _sayTimer.Stop();
            _sayTimer.Start();
        }

        // ------------------------------------------------------------------------------------
        // Items for the right-click menu.
        // ------------------------------------------------------------------------------------

        /// <summary>
        /// The service the chart window installs: save, duplicate, send to other windows, X (Twitter)
        /// or the web, link to a channel. Absent and the submenus simply do not appear.
        /// </summary>
        public ChartWindowServices Services
        {
            get { return _services; }
            // The read-chart button depends on the services, so it is resynced whenever they
            // change.
            set { _services = value; SyncReadChartButton(); }
        }

        /// <summary>A check box row: a tick column and a check mark in it when on.</summary>
        private MenuItem Check(string header, bool on, Action toggle, bool enabled = true)
        {
            var menu = Item(header, enabled, toggle);
            menu.IsCheckable = true;
            menu.IsChecked = on;
            return menu;
        }

        /// <summary>
        /// A submenu: when any of its rows can be checked, the rows that cannot are given a
        /// gutter so their text lines up with the others.
        /// </summary>
        private MenuItem Sub(string header, IEnumerable<Control> children, bool enabled = true)
        {
            var menu = new MenuItem
                { Header = header, IsEnabled = enabled, Style = (Style)FindResource("Cv.MenuItem") };
            // The children are listed once, so the enumeration is not run twice.
            var items = children.ToList();
            // Separators are not MenuItems, so they neither count here nor get the tag.
            bool anyMark = items.OfType<MenuItem>().Any(m => m.IsCheckable);
            foreach (var child in items)
            {
                // The "gutter" Tag is set only when at least one sibling is checkable.
                if (anyMark && child is MenuItem item && !item.IsCheckable)
                    child.Tag = "gutter";
                menu.Items.Add(child);
            }
            return menu;
        }

        /// <summary>
        /// A row whose work is put off until the menu has had its turn to close.
        /// </summary>
        private MenuItem Later(string header, bool enabled, Action open)
        {
            // Background priority runs below input and render work, so the action runs only after
            // the click and the menu's closing have been handled.
            return Item(header, enabled, () => Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background, open));
        }

        private void Divide(ContextMenu menu)
        {
            // Divide adds nothing to an empty menu or after an existing separator, so groups that
            // add no rows leave no stray lines.
            if (menu.Items.Count > 0 && !(menu.Items[menu.Items.Count - 1] is Separator))
                menu.Items.Add(Separator());
        }

        /// <summary>The rows that are the same wherever the chart opens its menu.</summary>
        private void AddClassicItems(ContextMenu menu, ChartContextMenuArgs args)
        {
            Divide(menu);
            menu.Items.Add(TimeFrameItem());
            AddSendToItems(menu);
            var s = Services;
            // Reading the chart needs a loaded symbol with bars as well as the service.
            if (s != null && s.ReadChart != null && _bars.Count > 0 && !string.IsNullOrEmpty(_symbol))
                menu.Items.Add(Item("Read This Chart with AI", true, s.ReadChart));
            if (s != null && s.Duplicate != null)
                menu.Items.Add(Item("Duplicate", true, s.Duplicate));

            Divide(menu);
            menu.Items.Add(MarkupItem());
            menu.Items.Add(PropertiesItem());
            // OpenFromMore is given the popup, the button it is anchored to, a width and the
            // action that opens it. Here the popup is synced before it is shown.
            menu.Items.Add(Later("Select Chart Style…", true, () => OpenFromMore(CandlePopup, CandleButton, WholePx(290), () =>
            {
                SyncCandlePopup();
                CandlePopup.IsOpen = true;
            })));
            AddSaveItems(menu);

            Divide(menu);
            // The indicator list is opened by raising a Click on IndicatorsButton, so the button's
            // own handler does the work.
            menu.Items.Add(Later("Indicators…", true, () => OpenFromMore(IndicatorPopup, IndicatorsButton, WholePx(470),
                () => IndicatorsButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)))));
        }

        /// <summary>
        /// Only for a window whose host has an aspect ratio to hold.
        /// </summary>
        private void AddAspectItems(ContextMenu menu)
        {
            var s = Services;
            // Both delegates are needed, because the rows both read the state and set it.
            if (s == null || s.AspectState == null || s.SetAspect == null) return;
            var state = s.AspectState();
            if (state == null || !state.Available) return;
            // The mode is captured when the menu is built. Checking a row's own mode goes back to
            // Wide; any other mode switches to that row's mode. So from Square, "Maintain" sets
            // Current and "1:1" sets Wide.
            ChartAspectMode setting = state.Mode;
            Divide(menu);
            menu.Items.Add(Check("Maintain Aspect Ratio", setting == ChartAspectMode.Current,
                () => s.SetAspect(setting == ChartAspectMode.Current ? ChartAspectMode.Wide : ChartAspectMode.Current),
                state.Enabled));
            menu.Items.Add(Check("1:1 Aspect Ratio", setting == ChartAspectMode.Square,
                () => s.SetAspect(setting == ChartAspectMode.Square ? ChartAspectMode.Wide : ChartAspectMode.Square),
                state.Enabled));
        }

        /// <summary>The intervals the chart offers, the current one checked.</summary>
        private MenuItem TimeFrameItem()
        {
            var frames = new List<Control>();
            foreach (int minutes in AllTimeframes())
            {
                int chosen = minutes;
                frames.Add(Check(ClassicTimeframeName(chosen), chosen == _minutes,
                    () => SetTimeframe(chosen), true));
            }
            return Sub("Time Frame", frames);
        }

        /// <summary>
        /// Send to, the platform's windows. The submenu is what the window can do: with no send
        /// service there is nothing to send to, so it is not offered.
        /// </summary>
        private void AddSendToItems(ContextMenu menu)
        {
            var s = Services;
            if (s == null || _bars.Count == 0 || string.IsNullOrEmpty(_symbol)) return;
            // The symbol is captured now, so each send uses the symbol the menu was opened for,
            // even if the chart changes before the click.
            string symbol = _symbol;
            var sends = new List<Control>();
            if (s.SendToChart != null)
                sends.Add(Item("Chart Window", true, () => s.SendToChart(symbol)));
            if (s.SendToSingleStock != null)
                sends.Add(Item("Single Stock Window", true, () => s.SendToSingleStock(symbol)));
            if (s.SendToX != null)
                sends.Add(Item("X (Twitter)…", true, () => s.SendToX(symbol)));
            if (s.SendToWeb != null)
                sends.Add(Item("Web", true, () => s.SendToWeb(symbol)));
            // Reading the chart is offered here as well as at the top level of the menu.
            if (s.ReadChart != null)
                sends.Add(Item("AI Assistant (read this chart)", true, s.ReadChart));
            if (s.SymbolLists != null && s.AddToSymbolList != null)
                sends.Add(SymbolListsItem(s, symbol));
            // The submenu is added only when at least one target exists.
            if (sends.Count > 0)
                menu.Items.Add(Sub("Send " + symbol + " To", sends));
        }

        private MenuItem SymbolListsItem(ChartWindowServices s, string symbol)
        {
            var children = new List<Control>();
            if (s.ManageSymbolLists != null)
            {
                children.Add(Item("Manage Symbol Lists…", true, s.ManageSymbolLists));
                children.Add(Separator());
            }
            // A null result is treated as having no lists.
            ChartSymbolLists lists = s.SymbolLists() ?? new ChartSymbolLists();
            // Recent first, in bold, then all of them by name.
            foreach (ChartSymbolList recent in lists.Recent)
            {
                ChartSymbolList list = recent;
                MenuItem bold = Item(list.Name, true, () => s.AddToSymbolList(list.Id, symbol));
                bold.FontWeight = FontWeights.SemiBold;
                children.Add(bold);
            }
            // The clear row and the separator follow only when recent lists exist. A recent list
            // also appears again in the full list below.
            if (lists.Recent.Count > 0)
            {
                if (s.ClearRecentLists != null)
                    children.Add(Item("Clear Recent List…", true, s.ClearRecentLists));
                children.Add(Separator());
            }
            // The full list is sorted by name in the current culture, ignoring case.
            foreach (ChartSymbolList list in lists.All.OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                ChartSymbolList entry = list;
                children.Add(Item(entry.Name, true, () => s.AddToSymbolList(entry.Id, symbol)));
            }
            return Sub("Symbol Lists", children);
        }

        /// <summary>Markup: the drawing tool set and Remove all markups.</summary>
        private MenuItem MarkupItem()
        {
            var controller = _canvas.Controller;
            var children = new List<Control>();
            // This array and names are parallel: entry i of each describes the same tool.
            var tools = new[]
            {
                DrawingTool.HorizontalLine, DrawingTool.TrendLine, DrawingTool.Ray,
                DrawingTool.ExtendedLine, DrawingTool.HorizontalRay, DrawingTool.VerticalLine,
                DrawingTool.Rectangle
            };
            var names = new[]
            {
                "Horizontal Line", "Trend Line", "Ray", "Extended Line", "Horizontal Ray", "Vertical Line", "Rectangle"
            };
            for (int i = 0; i < tools.Length; i++)
            {
                DrawingTool tool = tools[i];
                // The row for the controller's current tool is shown ticked. A click hands its
                // tool to SetTool.
                children.Add(Check(names[i], controller.Tool == tool, () => controller.SetTool(tool)));
            }
            children.Add(Separator());
            children.Add(Check("Magnet", controller.Magnet != MagnetMode.Off,
                () => Magnet = controller.Magnet == MagnetMode.Off ? MagnetMode.On : MagnetMode.Off));
            children.Add(Check("Keep Drawing", KeepDrawing, () => KeepDrawing = !KeepDrawing));
            children.Add(Separator());
            // The selection is looked up when the menu is built. The colour row is disabled when
            // nothing is selected or the drawing is locked.
            Guid? id = controller.SelectedId;
            ChartDrawing selected = id.HasValue ? _store.Find(_symbol, id.Value) : null;
            children.Add(Later("Annotation Color…", selected != null && !selected.Locked,
                () => ChooseDrawingColor(selected)));
            // The row is enabled only when this symbol has drawings.
            children.Add(Item("Remove all markups", _store.For(_symbol).Count > 0, RemoveAllDrawings));
            return Sub("Markup", children);
        }

        private void ChooseDrawingColor(ChartDrawing drawing)
        {
            // The call is deferred, so the view may be disposed by the time it runs.
            if (drawing == null || _disposed) return;
            System.Drawing.Color current;
            try
            {
                // A colour string FromHtml cannot parse falls back to white as the starting
                // colour.
                current = System.Drawing.ColorTranslator.FromHtml(drawing.Style.Color);
            }
            catch (Exception)
            {
                current = System.Drawing.Color.White;
            }
            System.Drawing.Color picked = current;
            // When PickColor returns false, nothing is stored.
            if (!PickColor(MorePopup, ref picked)) return;

            // A drawing is a value: the store is given a changed copy.
            ChartDrawing changed = drawing.Clone();
            // Only red, green and blue are taken from the picked colour.
            changed.Style.Color = CandleStyle.ToHex(WPFColor.FromRgb(picked.R, picked.G, picked.B));
            _store.Update(_symbol, changed);
        }

        /// <summary>Properties: the per-chart display and study toggles.</summary>
        private MenuItem PropertiesItem()
        {
            var children = new List<Control>();
            // Both session flags are passed each time, with only the clicked one flipped.
            children.Add(Check("Show Pre Market", _pre, () => SetSessions(!_pre, _post)));
            children.Add(Check("Show Post Market", _post, () => SetSessions(_pre, !_post)));
            MenuItem linking = LinkingItem();
            if (linking != null) children.Add(linking);
            children.Add(Check("Show Grid-Lines", _showGrid, () => ShowGrid = !_showGrid));
            children.Add(Check("Show Cross-Hairs", _showCrosshair, () => ShowCrosshair = !_showCrosshair));
            children.Add(Check("Show Zoom Buttons", _showZoomPad, () => ShowZoomPad = !_showZoomPad));
            children.Add(Check("Symbol Lookup", _symbolLookupOn, () => SymbolLookupOn = !_symbolLookupOn));
            children.Add(Check("Show Symbol Watermark", _showWatermark,
                () => ShowWatermark = !_showWatermark));
            children.Add(Check("Compact Display", _compact, () => Compact = !_compact));
            children.Add(Check("Show Change Label", _showChangeLabel, () => ShowChangeLabel = !_showChangeLabel));
            children.Add(Check("Show Earnings", _showEarnings, () => ShowEarnings = !_showEarnings));
            children.Add(Check("Show POC (Value Area)", _studies.Poc, () => ShowPoc = !_studies.Poc));
            children.Add(Check("Show VWAP", _studies.Vwap, () => ShowVwap = !_studies.Vwap));
            children.Add(Check("Show Trend Line", _studies.Trend, () => ShowTrend = !_studies.Trend));
            children.Add(Check("Show Resistance and Support", _studies.Rs, () => ShowRs = !_studies.Rs));
            // Theme: this window's own, or the shared one for all windows.
            var own = new List<Control>();
            var shared = new List<Control>();
            foreach (ModernPalette candidate in ThemesInOrder)
            {
                ModernPalette chosen = candidate;
                // A row is ticked only when its palette is the very object held in ThemePalette.
                own.Add(Check(candidate.Name, ReferenceEquals(candidate, ThemePalette),
                    () => ChooseOwnTheme(chosen)));
                shared.Add(Item(candidate.Name, true, () => ChooseSharedTheme(chosen)));
            }
            own.Add(Separator());
            // This row is ticked when the window has no theme of its own, and it is enabled only
            // while it has one.
            own.Add(Check("Follow the shared theme", !HasOwnTheme, () => SetThemeScope(false), HasOwnTheme));
            own.Add(Sub("Change the shared theme (all windows) to", shared));
            children.Add(Sub("Theme (this window)", own));
            children.Add(Separator());
            children.Add(Check("Show AI Trades", _tradeState.Ai,
                () => SetTradeFlags(_tradeState.Fills, !_tradeState.Ai)));
            // The row is ticked when AiVerbose is off, and a click passes the current AiVerbose
            // value. It is enabled only while AI trades are shown.
            children.Add(Check("AI Signal Only (click one for details)", !_tradeState.AiVerbose,
                () => SetAiSignalOnly(_tradeState.AiVerbose), _tradeState.Ai));
            children.Add(Check("Keep AI Messages Off The Candles", _tradeState.ChipsOffCandles,
                () => SetChipsOffCandles(!_tradeState.ChipsOffCandles)));
            children.Add(Check("AI Trades Only View", _aiOnly, () => SetAiTradesOnly(!_aiOnly)));
            children.Add(Check("Show Executions", _tradeState.Fills,
                () => SetTradeFlags(!_tradeState.Fills, _tradeState.Ai)));
            children.Add(Check("Show Position, Stops and Targets", _tradeState.Positions,
                () => SetShowPositions(!_tradeState.Positions)));
            children.Add(Check("Show PIP Chart", _pipState.Visible,
                () => SetPipVisible(!_pipState.Visible)));
            children.Add(Check("Show Drawing Toolbar", _showDrawingTools, () => ShowDrawingTools = !_showDrawingTools));
            children.Add(StockPanelMenu());
            // Alerts: off, the ticker, or the list.
            var alerts = new List<Control>();
            foreach (AlertDisplay mode in new[] { AlertDisplay.Off, AlertDisplay.Ticker, AlertDisplay.List })
            {
                AlertDisplay chosen = mode;
                // Each row's text is the enum name of its mode.
                alerts.Add(Check(mode.ToString(), _alertState.Mode == mode, () => SetAlertMode(chosen)));
            }
            children.Add(Sub("Show Alerts", alerts));
            return Sub("Properties", children);
        }

        /// <summary>
        /// How this chart's window is linked to the others. Absent when the host window offers
        /// no linking.
        /// </summary>
        private MenuItem LinkingItem()
        {
            var s = Services;
            // When there is no link state, no linking row appears.
            if (s == null || s.LinkState == null) return null;
            ChartLinkState state = s.LinkState();
            if (state == null) return null;
            return Sub("Symbol Linking", LinkItems(s, state));
        }

        /// <summary>Linked, then the channel colours, clicking one joining it.</summary>
        private List<Control> LinkItems(ChartWindowServices s, ChartLinkState state)
        {
            var items = new List<Control>();
            if (s.SetLinkEnabled != null)
            {
                // The toggle flips the Enabled value read when the menu was built.
                items.Add(Check("Linked", state.Enabled,
                    () => s.SetLinkEnabled(!state.Enabled)));
                items.Add(Separator());
            }
            foreach (ChartLinkChoice choice in state.Choices)
            {
                string name = choice.Name;
                // A channel is ticked when its name matches the current channel. The rows are
                // disabled when there is no SetLinkChannel, and each row's text takes its
                // channel's colour.
                MenuItem item = Check(name, state.Channel == name, () => s.SetLinkChannel(name),
                    s.SetLinkChannel != null);
                item.Foreground = new SolidColorBrush(choice.Color);
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Save As and Save as Default, offered only where the window has them to give.
        /// </summary>
        private void AddSaveItems(ContextMenu menu)
        {
            var s = Services;
            // Because && binds tighter than ||, this returns when there are no services or when
            // both save delegates are null.
            if (s == null || s.SaveAs == null && s.SaveAsDefault == null) return;
            Divide(menu);
            if (s.SaveAs != null)
                menu.Items.Add(Item("Save As…", true, s.SaveAs));
            if (s.SaveAsDefault != null)
                menu.Items.Add(Item("Save as Default", true, s.SaveAsDefault));
            // Forget is offered only when HasSavedDefault reports a saved default.
            if (s.ForgetSavedDefault != null && s.HasSavedDefault != null && s.HasSavedDefault())
                menu.Items.Add(Item("Forget Saved Default", true, s.ForgetSavedDefault));
        }

        private void AddAlertItems(ContextMenu menu, ChartContextMenuArgs args, ChartCanvas on, double lastPrice)
        {
            // The clicked price is shown with two decimals in every label below.
            string price = AxisTicks.FormatPrice(args.Price, 2);
            bool can = PriceAlertService.Available;
            // Whether the price has to rise or fall to the level, measured from the last price.
            bool from = ChartPriceAlertRules.FromBelow(args.Price, lastPrice);

            // Where the alert opens is the point on the chart the menu was opened at, taken once
            // and used by the options dialog and the editor alike.
            Point openAt = on.TranslatePoint(args.Location, ChartHost);

            MenuItem quick = Item("Add price alert at " + price, can, () =>
            {
                // The quick row creates the alert straight away at the clicked price, using the
                // last price.
                PriceAlertService.Create(_symbol, args.Price, lastPrice);
            });
            quick.FontWeight = FontWeights.SemiBold;
            quick.ToolTip = can
                ? "At once, with no questions: it fires when the price " +
                    (from ? "rises" : "falls") + " to " + price +
                    ", and after hours as your last alert did."
                : "Price alerts are not available in this session.";
            menu.Items.Add(quick);
            menu.Items.Add(Item("Add price alert at " + price + " with options…", can,
                () => NewAlert(args.Price, lastPrice, openAt)));

            // The edit rows appear only when the right-click landed on an alert marker.
            if (args.Marker == null) return;
            // When no alert is found for the marker's id, edit and delete are shown disabled and
            // no rearm row is offered.
            var alert = PriceAlertService.Find(args.Marker.Id);
            menu.Items.Add(Separator());
            menu.Items.Add(Item("Edit price alert…", alert != null, () => EditAlert(alert, openAt)));
            // Rearm is offered only for an alert whose state is not Working.
            if (alert != null && ChartPriceAlertRules.StateOf(alert.Status) != ChartPriceAlertState.Working)
                menu.Items.Add(Item("Put price alert back to work", true, () => PriceAlertService.Rearm(alert)));
            // The delete label uses the marker's own price rather than the clicked price.
            menu.Items.Add(Item("Delete price alert at " + AxisTicks.FormatPrice(args.Marker.Price, 2),
                alert != null, () => PriceAlertService.Delete(alert, true)));
        }
    }
}
