using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNia.TIProGUI.ChartV2.Drawings;
using CyleNia.TIProGUI.ChartV2.Indicators;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using UserControl = System.Windows.Controls.UserControl;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ToolTip = System.Windows.Controls.ToolTip;
using MenuItem = System.Windows.Controls.MenuItem;
using Binding = System.Windows.Data.Binding;
using RelativeSource = System.Windows.Data.RelativeSource;

namespace CyleNia.TIProGUI.ChartV2
{
    public partial class ChartV2View : UserControl
    {
        /// <summary>
        /// Points the chart at the current _symbol and _minutes. It drops the old trade
        /// subscription and state, then shows cached bars if any and asks the server for fresh
        /// ones. Generation numbering makes any answer from an earlier load a no-op.
        /// </summary>
        private void Reload()
        {
			if (_disposed)
            	return;
			int generation = ++_generation; // Makes an answer from a request made before this load harmless late.
            if (_alertCard != null && _alertCard.IsOpen && _alertCard.Draft.CleanSymbol != _symbol)
                _alertCard.Close();
            // Detach from the old symbol before changing it, so nothing can
            // arrive for the new one built on the old one's assumptions.
            StopTrades();
            ClearExitPlan();
			// This has to run before the bars are cleared and before _barsKey is nulled, or the
			// outgoing chart's bars are never cached.
			SaveBarsToCache();
            _bars.Clear();
            // Stays null until the server answers, so a save in the meantime cannot file the new
            // symbol's partial bars under the old key.
            _barsKey = null;
            _awaitingFresh = false;
            _noMoreHistory = false;
            _loadingOlder = false;
            _refreshing = false;
            _refreshingIndicators = false;
            _values.Clear();
            _pendingColumns.Clear();
            _failedColumns.Clear();
            _calendar = BuildCalendar();
            _axis = new SlotAxis(_calendar, _minutes);
            // The axis is bound to this list instance, so the list is only ever cleared and
            // refilled in place, never replaced.
            _axis.BindSequence(_bars);
            _tickBars.Reset();
            _hoursHinted = false;
            _liveDirty = false;
            _liveFresh = true;
            string label = LabelOf(_minutes);
            // While this is set, OnViewChanged ignores the view changes these setters cause, so
            // refilling the canvas does not start an older-history load.
            _suppress = true;
            _canvas.SetAxis(_axis, label);
            _canvas.SetSymbol(_symbol, label);
            _canvas.SetBars(_bars);
            _canvas.SetMarkers(PriceAlertService.MarkersFor(_symbol));
            _canvas.SetIndicators(_indicators.AllSeries(), _values);
            _suppress = false;
            SymbolBox.Text = _symbol;
            ShowTimeframeChoice();

            UpdateTfDrop();
            SetStatus("Loading " + _symbol + "…");
            if (_pip != null)
                _pip.SetSymbol(_symbol);
            SetHeaderSymbol(_symbol);
            FollowAlerts(_symbol);
            FollowTrades();
            FollowTradingFeed();
            FollowStockPanel();
            // Live timeframes request no bars. Their bars are built only from trades, so the
            // subscription starts straight away.
            if (LiveFrames.IsLive(_minutes)) {
                SetStatus("Waiting for " + _symbol + " trades for the " + ChartTimeframes.LongName(_minutes) + " bars…");
                _trades = _source.SubscribeTrades(_symbol, OnTrade);
                RefreshMarkers();
                HookAlerts();
                RequestMissingIndicatorColumns();
                return;
            }
			string barsKey = BarCacheKey();
			// A hit is shown at once. _awaitingFresh then holds off RefreshTick until the server
			// answers, so the two requests cannot merge into the same list.
			List<ChartBar> cached = ChartV2Environment.BarCache.Get(barsKey, ChartBarCache.MaxAgeFor(_minutes));
            bool fromCache = cached != null && cached.Count > 0;
			if (fromCache) {
                    _bars.AddRange(cached);
                    _awaitingFresh = true;
					_suppress = true;
                    _canvas.SetBars(_bars);
                    _canvas.ScrollToLive();
                    _suppress = false;
                    ApplyPendingFit();
                    BringLinkedIntoView();
                    BringAlertIntoView();
                    SetStatus("Updating " + _symbol + "…");
            }
            _source.RequestBars(MakeRequest(OlderHistoryRows), delegate(BarsResult result) {
			    // An answer for an earlier symbol or timeframe, or one arriving after disposal, is
			    // dropped.
			    if (generation != _generation || _disposed)
                    return;

                // This is cleared before the failure check, so the periodic refresh resumes even
                // when the request fails.
                _awaitingFresh = false;
                if (result.Failed || result.Bars.Count == 0) {
                    if (fromCache)
                        SetStatus("Could not update " + _symbol + " from the server.");
                    else
                        SetStatus(_minutes > 60 && !BarPeriods.IsPeriod(_minutes) ? "No " + ChartTimeframes.LongName(_minutes) + " bars for " + _symbol + " from the server." : "No data for " + _symbol + "." );
                    return;
                }
                // When the server's bars overlap the cached ones, only the new bars are merged and
                // the user's scroll position is kept. Otherwise the server's set replaces the
                // cache and the view snaps to the live edge.
                if (fromCache && ChartBarCache.Overlaps(_bars, result.Bars)) {
                    // Only what the server has gained since.
                    LiveBars.Merge(_bars, _axis, result.Bars);
                    _suppress = true;
                    _canvas.SetBars(_bars);
                    _suppress = false;
                }
				else {
                    _bars.Clear();
                    _bars.AddRange(result.Bars);
                    _suppress = true;
                    _canvas.SetBars(_bars);
                    _canvas.ScrollToLive();
                    _suppress = false;
                    ApplyPendingFit();
                    BringLinkedIntoView();
                    BringAlertIntoView();
                }
                // The key is recorded only now, so SaveBarsToCache writes only bars that came back
                // for this load.
                _barsKey = barsKey;
                ChartV2Environment.BarCache.Put(barsKey, _bars);
                SetStatus("");
                if (!_haveQuote)
                    ShowFromBars();
                // Trades are subscribed only after the bars arrive. Before then, OnTrade would
                // drop trades on non-second timeframes because there is no bar to extend.
                _trades = _source.SubscribeTrades(_symbol, OnTrade);
                RefreshMarkers();
                HookAlerts();
                RequestMissingIndicatorColumns();
            });
        }

        // The cache key for the current symbol and timeframe. Keyed like the web API's request,
        // so a chart coming back in is a hit rather than a new entry.
        private string BarCacheKey()
        {
            return ChartBarCache.KeyOf(_symbol, _minutes, _extended, PreMinutes, PostMinutes, 0);
        }

        // Keeps the bars on screen for next time.
        private void SaveBarsToCache()
        {
            if (_barsKey != null && _bars.Count > 0)
                ChartV2Environment.BarCache.Put(_barsKey, _bars);
        }

        // Takes a batch of symbols, typically the watchlist, and brings the bar cache up to date for
        // each one: a fresh hit needs nothing doing, and the rest are
        // fetched a symbol at a time, behind whatever this chart is asking for. Live timeframes are
        // skipped: their bars are built from trades this view receives, and every symbol has its own set.
        public void Prefetch(IEnumerable<string> symbols)
        {
			if (_disposed || symbols == null || LiveFrames.IsLive(_minutes))
                return;
            foreach (string raw in symbols) {
                // Symbols are trimmed and upper-cased before the queue check, so case or spacing
                // variants of one symbol are queued once. Blank or null entries are dropped.
                string symbol = (raw ?? "").Trim().ToUpperInvariant();
                if (symbol.Length > 0 && !_prefetch.Contains(symbol))
                    _prefetch.Enqueue(symbol);
            }
            PumpPrefetch();
        }

        // Starts one fetch if none is running and there is somewhere for one to go. At most one runs
        // at a time.
        private void PumpPrefetch()
        {
            // Skipped symbols fall through to the next one. The return after a request starts
            // leaves the rest queued until its callback pumps again.
            while (!_prefetching && !_disposed && _prefetch.Count > 0) {
                string symbol = _prefetch.Dequeue();
                // The key uses this chart's current timeframe and hours, so the prefetched bars
                // match what a switch to that symbol would look up.
                string key = ChartBarCache.KeyOf(symbol, _minutes, _extended, PreMinutes, PostMinutes, 0);
                TimeSpan? age = ChartV2Environment.BarCache.AgeOf(key);
                if (symbol == _symbol)
                    continue; // The reload that put this view here already has it.
                if (age != null && age.Value < PrefetchFreshFor)
                    continue; // Nothing would come of a second copy of it.
                BarsRequest request = MakeRequest(OlderHistoryRows);
                request.Symbol = symbol;
                _prefetching = true;
                _source.RequestBars(request, delegate(BarsResult result) {
                    // This is cleared before the disposal check, so the flag never stays set. A
                    // failed or empty answer caches nothing, but the queue still moves on.
                    _prefetching = false;
                    if (_disposed)
                        return;
                    if (!result.Failed && result.Bars != null && result.Bars.Count > 0)
                        ChartV2Environment.BarCache.Put(key, result.Bars);
                    PumpPrefetch();
                });
                return;
            }
        }
        // A request for this chart's symbol, timeframe and extended-hours settings.
        private BarsRequest MakeRequest(int rows, long? before = null)
        {
            return new BarsRequest{
                Symbol      = _symbol,
                Minutes     = _minutes,
                Extended    = _extended,
                PreMinutes  = PreMinutes,
                PostMinutes = PostMinutes,
                RowCount    = rows,
                BeforeTimeT = before};
        }

        private void StopTrades()
        {
            // _trades is nulled before Dispose, so anything re-entering during Dispose sees no
            // subscription.
            IDisposable was = _trades;
            _trades = null;
            if (was != null)
                was.Dispose();
        }

        private void OnTrade(ChartTrade trade)
        {
			if (_disposed)
				return;
			// This hint is shown at most once per load, only on live timeframes that have no bar
			// yet.
			if (LiveFrames.IsLive(_minutes) && _bars.Count == 0 && !_hoursHinted && trade.Price > 0 && !_axis.IsInsideHours(trade.TimeT)) {
                _hoursHinted = true;
                SetStatus("Trades are coming outside the hours this chart shows: turn Pre or Post on to see them.");
            }
			// A sequence axis counts trades per bar rather than time, so the tick builder handles
			// it and time-slot logic is skipped.
			if (_axis.IsSequence) {
                TickBarBuilder.Result result = _tickBars.Apply(_bars, _axis, LiveFrames.TicksOf(_minutes), trade);
                if (result == TickBarBuilder.Result.Ignored)
                    return;
                if (_bars.Count == 1 && result == TickBarBuilder.Result.NewBar)// The first bar ends the wait.
                    SetStatus("");
                LiveBarsChanged();
                return;
            }
            // Minute and longer bars are only extended from trades. On second timeframes the first
            // trade may create the first bar.
            if (_bars.Count == 0 && !LiveFrames.IsSeconds(_minutes))
                return; // Nothing to extend.
            bool firstTrade = _bars.Count == 0;
            if (!LiveBars.ApplyTrade(_bars, _axis, trade))
                return;
            if (firstTrade)
                SetStatus("");
            // Live timeframes batch their repaints through the timer. Other timeframes repaint
            // just the last bar right away.
            if (LiveFrames.IsLive(_minutes))
                LiveBarsChanged();
            else
                _canvas.UpdateLastBar(_bars[_bars.Count - 1]);
        }

        // A trade changed the live chart's bars: remember it, and arm the timer that will paint them.
        private void LiveBarsChanged()
        {
            _liveDirty = true;
            if (_liveTimer == null) {
                // 40 ms gives at most about 25 repaints a second, however many trades arrive in
                // that time.
                _liveTimer = new DispatcherTimer(DispatcherPriority.Render);
                _liveTimer.Interval = TimeSpan.FromMilliseconds(40.0);
                _liveTimer.Tick += delegate { FlushLiveBars(); };
            }
            if (!_liveTimer.IsEnabled)
                _liveTimer.Start();
        }

        // Painting here, rather than on each trade, lets the bursts at the open
        // and around news land in one paint.
        private void FlushLiveBars()
        {
            // The timer stops itself on a tick with nothing new, so an idle chart is not
            // repainted. LiveBarsChanged starts it again.
            if (_disposed || !_liveDirty) {
                if (_liveTimer != null)
                    _liveTimer.Stop();
                return;
            }
            _liveDirty = false;
            _suppress = true;
            _canvas.SetBars(_bars);
            // The first snap to the live edge waits until a bar exists, since a scroll on an empty
            // chart has no edge to go to.
            if (_liveFresh && _bars.Count > 0) {
                // The deferred first snap to the live edge.
                _canvas.ScrollToLive();
                _liveFresh = false;
            }
            _suppress = false;
        }

        // The timer's tick: re-reads the recent bars so the chart picks up bars no trade landed in,
        // and fills in a quote when none has come yet. Nothing happens while the view is hidden.
        private void RefreshTick()
        {
            // No refresh overlaps another, and none runs before the first load's answer, on an
            // empty chart, or while the view is hidden.
            if (_disposed || _bars.Count == 0 || _refreshing || _awaitingFresh || !IsVisible)
                return;
            RefreshMarkers();
            if (_pip != null)
                _pip.Refresh();
            if (LiveFrames.IsLive(_minutes))
                return; // Live bars take care of themselves from the trade stream.
            _refreshing = true;
            int generation = _generation;
            _source.RequestBars(MakeRequest(RefreshIndicatorRows), delegate(BarsResult result) {
                // This is cleared before the generation check, so a stale answer still releases
                // the flag.
                _refreshing = false;
                if (generation != _generation || _disposed || result.Failed)
                    return;
                if (LiveBars.Merge(_bars, _axis, result.Bars))
                    _canvas.SetBars(_bars);
                if (!_haveQuote)
                    ShowFromBars();
                RefreshIndicatorValues();
            });
        }

        // Once the left edge of the view comes near the oldest bar in memory, the next stretch of
        // history is asked for.
        private void OnViewChanged()
        {
			if (_suppress || _disposed || _loadingOlder || _noMoreHistory || _bars.Count == 0 || LiveFrames.IsLive(_minutes))
                return;
            long[] slots = _canvas.BarSlots;
            // The next load starts once the first visible slot is within 40 slots of the oldest
            // bar.
            if (slots.Length == 0 || _canvas.View.FirstVisibleSlot > slots[0] + 40)	
                return;
            _loadingOlder = true;
            int generation = _generation;
            // The oldest bar's time is the bound the request loads history before.
            long oldestBefore = _bars[0].TimeT;
            SetStatus("Loading older bars…");
            _source.RequestBars(MakeRequest(OlderHistoryRows, oldestBefore), delegate(BarsResult result) {
                if (generation != _generation || _disposed)
                    return;
                _loadingOlder = false;
                SetStatus("");
                // A failure, or a merge that adds nothing, marks history as exhausted for this
                // load. Only Reload clears that.
                if (result.Failed || !LiveBars.Merge(_bars, _axis, result.Bars)) {
                    _noMoreHistory = true;
                    return;
                }
                _suppress = true;
                _canvas.SetBars(_bars);
                _suppress = false;
                // The older bars have no indicator values yet: ask for them too.
                RequestOlderIndicatorValues(oldestBefore);
            });
        }

        // Shows a status line: in the chip on the bottom band when that band is visible,
        // otherwise in the overlay on the chart.
        private void SetStatus(string text)
        {
            string value = text ?? "";
            StatusText.Text = value;
            // While the bottom band is visible, the text goes to the chip and the overlay stays
            // hidden. Otherwise the overlay shows it. Empty text hides both.
            bool handsOff = BottomBand.Visibility == Visibility.Visible;
            StatusChip.Visibility = handsOff && value.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_statusOverlay != null) {
                _statusOverlayText.Text = value;
                _statusOverlay.Visibility = !handsOff && value.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        // The status line over the chart, for when the bottom band is hidden.
        private void InitStatusOverlay()
        {
            _statusOverlayText = new TextBlock{
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center};
            _statusOverlayText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            _statusOverlayText.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font11");
            _statusOverlay = new Border{
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8,3,8,3),
                    Margin = new Thickness(8, 0, 0, _canvas.TimeAxisPx + 6), // above the time axis
                    IsHitTestVisible = false,
                    Visibility = Visibility.Collapsed,
                    Child = _statusOverlayText
                };
            _statusOverlay.SetResourceReference(Border.BackgroundProperty, "ChromeBrush");
            Panel.SetZIndex(_statusOverlay, 30); // over the canvas
            ChartHost.Children.Add(_statusOverlay);
        }

        // The palette switched: the canvas
        // and the small chart read the theme brushes at paint time, so a repaint is all there is to
        // do. Posted, because ThemeChanged is raised while the application is applying new resources,
        // and a measure here would reenter that.
        private void OnThemeChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke((Action)delegate {
                if (_disposed)
                    return;
                _canvas.RefreshTheme();
                if (_pip != null)
                    _pip.RefreshTheme();
                ColorRelVol();
                if (_stockPanel != null)
                    _stockPanel.InvalidateVisual();
            });
        }

        private void BuildRail()
        {
            AddTool(DrawingTool.Cursor, "Cv.Icon.Cursor", "Cursor  (Esc)");
            AddTool(DrawingTool.TrendLine, "Cv.Icon.TrendLine", "Trend line  (Alt+T)");
            AddTool(DrawingTool.Ray, "Cv.Icon.Ray", "Ray");
            AddTool(DrawingTool.ExtendedLine, "Cv.Icon.ExtendedLine", "Extended line");
            AddTool(DrawingTool.HorizontalLine, "Cv.Icon.HorizontalLine", "Horizontal line  (Alt+H)");
            AddTool(DrawingTool.HorizontalRay, "Cv.Icon.HorizontalRay", "Horizontal ray  (Alt+J)");
            AddTool(DrawingTool.VerticalLine, "Cv.Icon.VerticalLine", "Vertical line  (Alt+V)");
            AddTool(DrawingTool.Rectangle, "Cv.Icon.Rectangle", "Rectangle  (Alt+R)");
            _toolButtons[DrawingTool.Cursor].IsChecked = true;

            _magnetButton = Toggle("Cv.Icon.Magnet", "", "Magnet: off.  Click for weak (snaps "
                + "when near a candle's open, high, low or close), again for strong. Hold Ctrl for a strong magnet at any time.");
            _magnetButton.Click += delegate {
                // Each click cycles Off, then Weak, then Strong, then back to Off.
                _canvas.Controller.Magnet = _canvas.Controller.Magnet == MagnetMode.Off
                    ? MagnetMode.Weak
                    : (_canvas.Controller.Magnet == MagnetMode.Weak ? MagnetMode.Strong : MagnetMode.Off);
                ShowMagnet();
                if (StateChanged != null)
                    StateChanged();
            };
            _keepButton = Toggle("Cv.Icon.KeepDrawing", "", 
            "Stay in drawing mode: the tool stays selected after each drawing");
            _keepButton.Click += delegate {
                _canvas.Controller.StayInDrawingMode = _keepButton.IsChecked == true;
                if (StateChanged != null)
                    StateChanged();
            };
            ToolStack.Children.Add(new Border{
                Height = 1, 
                Background = (Brush)FindResource("LineBrush"),
                Margin = new Thickness(4, 6, 4, 8)});
            ToolStack.Children.Add(_magnetButton);
            ToolStack.Children.Add(_keepButton);

            _undoButton = ActionButton("Cv.Icon.Undo", "Undo  (Ctrl+Z)", delegate { _store.Undo(); });
            _redoButton = ActionButton("Cv.Icon.Redo", "Redo  (Ctrl+Y)", delegate { _store.Redo(); });
            Button remove = ActionButton("Cv.Icon.Trash", "Remove all drawings from this symbol",
                RemoveAllDrawings);
            ActionStack.Children.Add(_undoButton);
            ActionStack.Children.Add(_redoButton);
            ActionStack.Children.Add(remove);
            UpdateUndoButtons();
        }

        private void AddTool(DrawingTool tool, string iconKey, string tip)
        {
            RadioButton button = new RadioButton{
                Style = (Style)FindResource("Cv.ToolButton"),
                GroupName = "ChartV2Tools",
                ToolTip = tip,
                Tag = FindResource(iconKey)
            };
            // The Checked handler uses this copy of the tool.
            DrawingTool captured = tool;
            button.Checked += delegate {
                // SetTool raises ToolChanged, which comes back here through OnToolChanged;
                // the check keeps that from setting the tool twice.
                if (_canvas.Controller.Tool != captured)
                    _canvas.Controller.SetTool(captured);
                    _canvas.Focus();
            };
            _toolButtons[tool] = button;
            ToolStack.Children.Add(button);
        }

        private ToggleButton Toggle(string iconKey, string badge, string tip)
        {
            return new ToggleButton{
                Style = (Style)FindResource("Cv.ToolToggle"),
                ToolTip = tip,
                Tag = FindResource(iconKey),
                Content = badge};
        }

        // A flat, template-driven button (no pressed ring): undo, redo and the remove-drawings button.
        private Button ActionButton(string iconKey, string tip, Action click)
        {
            Button button = new Button{
                // The icon geometry lives in Tag; the template draws it.
                ToolTip = tip,
                Tag = FindResource(iconKey),
                Width = 38,
                Height = 34,
                Margin = new Thickness(0, 2, 0, 0),
                Focusable = false,
                Cursor = Cursors.Hand,
                // The template's icon path takes its stroke from this.
                Foreground = (Brush)FindResource("TextMutedBrush")};
            ControlTemplate template = new ControlTemplate(typeof(Button));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.Name = "bd";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            // The icon path is bound to the button's Tag and Foreground.
            FrameworkElementFactory icon = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            icon.SetBinding(System.Windows.Shapes.Path.DataProperty, new Binding("Tag") { RelativeSource = RelativeSource.TemplatedParent });
            icon.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new Binding("Foreground") { RelativeSource = RelativeSource.TemplatedParent });
            icon.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 1.75);
            icon.SetValue(System.Windows.Shapes.Shape.StrokeLineJoinProperty, PenLineJoin.Round);
            icon.SetValue(System.Windows.Shapes.Shape.StrokeStartLineCapProperty, PenLineCap.Round);
            icon.SetValue(System.Windows.Shapes.Shape.StrokeEndLineCapProperty, PenLineCap.Round);
            icon.SetValue(FrameworkElement.WidthProperty, 24.0);
            icon.SetValue(FrameworkElement.HeightProperty, 24.0);
            icon.SetValue(System.Windows.Shapes.Shape.StretchProperty, Stretch.None);
            icon.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(icon);
            template.VisualTree = border;
            Trigger hover = new Trigger{ Property = UIElement.IsMouseOverProperty, Value = true};
            hover.Setters.Add(new Setter(Border.BackgroundProperty, FindResource("ButtonFillBrush"), "bd"));
            hover.Setters.Add(new Setter(Control.ForegroundProperty, FindResource("TextBrush")));
            template.Triggers.Add(hover);
            Trigger disabled = new Trigger{ Property = UIElement.IsEnabledProperty, Value = false};
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.35));
            template.Triggers.Add(disabled);
            button.Template = template;
            button.Click += delegate {
                click();
                _canvas.Focus();
            };
            return button;
        }

        private void ShowMagnet()
        {
            if (_magnetButton == null)
                return;
            MagnetMode mode = _canvas.Controller.Magnet;
            _magnetButton.IsChecked = mode != MagnetMode.Off;
            // The badge shows S for strong, W for weak, and nothing when the magnet is off.
            _magnetButton.Content = mode == MagnetMode.Strong ? "S" : (mode == MagnetMode.Weak ? "W" : "");
        }

        private void OnToolChanged(DrawingTool tool)
        {
            RadioButton button;
            // Only an unchecked button is checked, so its Checked handler is not raised again for
            // a tool that is already selected.
            if (_toolButtons.TryGetValue(tool, out button))
                if (button.IsChecked != true)
                    button.IsChecked = true;
        }

        private void OnStoreChanged(string symbol)
        {
            UpdateUndoButtons();
            if (StateChanged != null)
                StateChanged();
        }

        private void UpdateUndoButtons()
        {
            if (_undoButton != null)
                _undoButton.IsEnabled = _store.CanUndo;
            if (_redoButton != null)
                _redoButton.IsEnabled = _store.CanRedo;
        }

        private void RemoveAllDrawings()
        {
            // This is a copy, because removing from the store while iterating its own collection
            // would change it mid-loop.
            List<ChartDrawing> drawings = new List<ChartDrawing>(_store.For(_symbol));
            if (drawings.Count == 0)
                return;
            // Anything but OK, including closing the box, leaves the drawings as they are.
            if (System.Windows.Forms.MessageBox.Show("Remove all " + drawings.Count + " drawings from " + _symbol
                + "? You can undo this with Ctrl+Z.", 
				"Remove drawings",
				System.Windows.Forms.MessageBoxButtons.OKCancel)
					!= System.Windows.Forms.DialogResult.OK)
                return;
            // Through the store one at a time so each removal is its own undo step.
            foreach (ChartDrawing drawing in drawings)
                _store.Remove(_symbol, drawing.Id);
        }

        private void OnSymbolKeyDown(object sender, KeyEventArgs e)
        {
			if (SymbolSuggestKey(e.Key)) {
                e.Handled = true; // moved the highlight: mustn't reach the chart's Down handler
                return;
            }

            if (e.Key == Key.Return) {
                UserChoseSymbol(SymbolBox.Text);
                _canvas.Focus();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape) {
                // Escape discards the typed text and shows the current symbol again.
                SymbolBox.Text = _symbol;
                _canvas.Focus();
                e.Handled = true;
            }
        }
    }
}
