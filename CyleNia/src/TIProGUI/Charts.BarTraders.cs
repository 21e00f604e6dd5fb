/*
 * Builds the chart's candle context-menu entries and runs a minute-aligned timer that hands
 * completed bars to the enabled bar traders. It also handles annotation moves and selection,
 * cross-hair sync from other charts, arrow-key and mouse-wheel scrolling and bar-width changes,
 * and the layout restore rule for chart windows. Menu clicks add and remove handlers in
 * _enabledBarTraders, and the timer tick reads that collection. Keys and the wheel change
 * _rightEdgeBarsFromCurrent or _pixelsPerBarMinimum and then call ResizeChart. Wheel events and
 * Delete request a backfill when _hiddenPricePoints drops below MIN_BUFFER_SIZE and no request is
 * already in flight.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using static CyleNia.ZenbeLio.TopListRequest;
using CyleNia.TIProGUI.LimitAlerts;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    public partial class Charts : System.Windows.Forms.Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {
        /// <summary>
        /// Does nothing unless candle handlers are registered and a point was hit. Each parent is
        /// taken out and put back at index 0, so a repeated right-click moves the existing parent
        /// to the top instead of adding a duplicate. The bar-trader parent is inserted second, so
        /// "Toggle Bar Trader" ends up above "Trade Candle Now".
        /// </summary>
        private void AddCandleMenuItems(TIDataPoint point)
        {
            if (GuiEnvironment.CandleDataHandlers.Count > 0 && point != null)
            {
                // Stamps the chart's symbol on the point so handlers receive it together with the
                // bar data.
                point.Symbol = _symbol;

                var existingParents = contextMenuStrip1.Items.OfType<TradeCandleParentMenu>().ToList();
                TradeCandleParentMenu tradeCandleParentMenuItem;
                if (existingParents.Any())
                {
                    // Reuse instead of adding a new one which would create a second parent menu item.
                    tradeCandleParentMenuItem = existingParents.First();
                    contextMenuStrip1.Items.Remove(tradeCandleParentMenuItem);
                }
                else
                    tradeCandleParentMenuItem = new TradeCandleParentMenu("Trade Candle Now");
                contextMenuStrip1.Items.Insert(0, tradeCandleParentMenuItem);
                // The child list is rebuilt on every call so that each item carries the point that
                // was just clicked, not one from an earlier menu.
                tradeCandleParentMenuItem.DropDownItems.Clear();

                foreach (ICandleDataHandler candleDataHandler in GuiEnvironment.CandleDataHandlers)
                {
                    // Each item keeps both its handler and the clicked point, and MenuItem_Click1
                    // reads them back. Passing true to GetHandlerDescription selects the text for
                    // the one-off trade action.
                    CandleDataMenuItem candleDataMenuItem = new CandleDataMenuItem(candleDataHandler, point)
                    {
                        Text = candleDataHandler.GetHandlerDescription(point, true)
                    };
                    candleDataMenuItem.Click += MenuItem_Click1;
                    tradeCandleParentMenuItem.DropDownItems.Add(candleDataMenuItem);
                }

                var existingAutoBarTraderParents = contextMenuStrip1.Items.OfType<AutoBarTraderParentMenuItem>().ToList();
                AutoBarTraderParentMenuItem autoBarTraderParentMenuItem = null;
                if (existingAutoBarTraderParents.Any())
                {
                    // Reuse instead of adding a new one which would create a second parent menu item.
                    autoBarTraderParentMenuItem = existingAutoBarTraderParents.First();
                    contextMenuStrip1.Items.Remove(autoBarTraderParentMenuItem);
                }
                else
                    autoBarTraderParentMenuItem = new AutoBarTraderParentMenuItem("Toggle Bar Trader");
                contextMenuStrip1.Items.Insert(0, autoBarTraderParentMenuItem);
                autoBarTraderParentMenuItem.DropDownItems.Clear();

                foreach (ICandleDataHandler candleDataHandler in GuiEnvironment.CandleDataHandlers)
                {
                    // Checked mirrors membership in _enabledBarTraders, so the menu shows which
                    // handlers the bar timer will call.
                    CandleDataMenuItem candleDataMenuItem = new CandleDataMenuItem(candleDataHandler, point)
                    {
                        Text = candleDataHandler.GetHandlerDescription(point, false),
                        Checked = _enabledBarTraders.Contains(candleDataHandler)
                    };
                    candleDataMenuItem.Click += BarTraderMenuItem_Click;
                    autoBarTraderParentMenuItem.DropDownItems.Add(candleDataMenuItem);
                }
            }
        }

        /// <summary>
        /// Removes the first parent menu of each kind from the context menu, and only when handlers
        /// are registered. AddCandleMenuItems creates them again the next time it runs.
        /// </summary>
        private void ClearCandleMenuItems()
        {
            if (GuiEnvironment.CandleDataHandlers.Count <= 0)
            {
                return;
            }

            var tradeCandleMenus = contextMenuStrip1.Items.OfType<TradeCandleParentMenu>().ToList();
            if (tradeCandleMenus.Any())
            {
                var menu = tradeCandleMenus.First();
                menu.Click -= MenuItem_Click1;
                contextMenuStrip1.Items.Remove(menu);
            }
            var tradeAutoBarMenus = contextMenuStrip1.Items.OfType<AutoBarTraderParentMenuItem>().ToList();
            if (tradeAutoBarMenus.Any())
            {
                var menu = tradeAutoBarMenus.First();
                menu.Click -= BarTraderMenuItem_Click;
                contextMenuStrip1.Items.Remove(menu);
            }
        }

        /// <summary>
        /// Toggles the clicked handler in or out of _enabledBarTraders. Checked is then read back
        /// from the collection rather than flipped, so the tick always matches the real state. The
        /// timer is then started or stopped to match.
        /// </summary>
        private void BarTraderMenuItem_Click(object sender, EventArgs e)
        {
            CandleDataMenuItem dataMenuItem = sender as CandleDataMenuItem;
            if (dataMenuItem == null)
            {
                return;
            }

            if (_enabledBarTraders.Contains(dataMenuItem.CandleDataHandler))
            {
                _enabledBarTraders.Remove(dataMenuItem.CandleDataHandler);
            }
            else
            {
                _enabledBarTraders.Add(dataMenuItem.CandleDataHandler);
            }

            dataMenuItem.Checked = _enabledBarTraders.Contains(dataMenuItem.CandleDataHandler);
            ManageBarTimer();
        }

        /// <summary>
        /// Stops a running timer once no trader is enabled. While any trader is enabled, it
        /// reschedules through StartBarTimer every time it is called, even if the timer is already
        /// running. With no traders and the timer already stopped, it does nothing.
        /// </summary>
        private void ManageBarTimer()
        {
            if (_enabledBarTraders.Count == 0 && _barTimer.Enabled)
            {
                _barTimer.Stop();
                return;
            }

            if (_enabledBarTraders.Count > 0)
            {
                StartBarTimer();
            }
        }

        /// <summary>
        /// Sets the interval to the time left until the next whole minute, plus 50 ms, so the tick
        /// lands just after the minute boundary. Example: at 10:31:42.300, future is 10:32:42.300
        /// and truncates to 10:32:00, giving 17,700 ms + 50 = 17,750 ms. The Tick handler is
        /// removed before it is added so that repeated calls never attach it twice.
        /// </summary>
        private void StartBarTimer()
        {
            int padding = 50;
            var now = DateTime.Now;
            var future = now.AddMinutes(1);
            var dateTime = new DateTime(future.Year, future.Month, future.Day, future.Hour, future.Minute, 0);
            var timeSpan = dateTime - DateTime.Now;
            _barTimer.Interval = (int) timeSpan.TotalMilliseconds + padding;
            _barTimer.Tick -= _barTimer_Tick;
            _barTimer.Tick += _barTimer_Tick;
            _barTimer.Start();
        }

        /// <summary>
        /// Counts whole minutes since the local market open (truncated) and tests them against a
        /// divisor chosen by the timeframe: 60 for Daily, 15 for SixtyMinute, 10 for ThirtyMinute,
        /// 5 for FifteenMinute, 3 for FiveMinute and 2 for ThreeMinute. OneMinute always matches,
        /// and any other timeframe never does. Example: open 9:30, now 10:00:00.05 gives 30
        /// minutes, which is true for ThirtyMinute, FifteenMinute and FiveMinute but false for
        /// SixtyMinute. Before the open the count is negative, and exact multiples still give 0
        /// under C# %.
        /// </summary>
        private bool IsBeginningOfBar(DateTime dateTime)
        {
            DateTime marketOpenLocalTime = GuiEnvironment.GetMarketOpenLocalTime();
            var timeSpan = dateTime - marketOpenLocalTime;
            int totalMinutes = (int) timeSpan.TotalMinutes;
            if (ChartTimeframe == ChartTimeframe.Daily && totalMinutes % 60 == 0)
            {
                return true;
            }
            if (ChartTimeframe == ChartTimeframe.SixtyMinute && totalMinutes % 15 == 0)
            {
                return true;
            }
            if (ChartTimeframe == ChartTimeframe.ThirtyMinute && totalMinutes % 10 == 0)
            {
                return true;
            }
            if (ChartTimeframe == ChartTimeframe.FifteenMinute && totalMinutes % 5 == 0)
            {
                return true;
            }
            if (ChartTimeframe == ChartTimeframe.FiveMinute && totalMinutes % 3 == 0)
            {
                return true;
            }
            if (ChartTimeframe == ChartTimeframe.ThreeMinute && totalMinutes % 2 == 0)
            {
                return true;
            }
            if (ChartTimeframe == ChartTimeframe.OneMinute)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stopping first makes the timer one-shot. ManageBarTimer at the end reschedules it for
        /// the next minute boundary.
        /// </summary>
        private void _barTimer_Tick(object sender, EventArgs e)
        {
            _barTimer.Stop();
            if (_enabledBarTraders.Count > 0 && IsBeginningOfBar(DateTime.Now))
            {
                // The points are rebuilt for each trader, so each one gets its own list. The empty
                // catch means a failing trader neither stops the others nor prevents the timer
                // from being rescheduled.
                foreach (ICandleDataHandler enabledBarTrader in _enabledBarTraders)
                {
                    try
                    {
                        TIDataPoint lastDataPoint = GetLastDataPoint(DateTime.Now);
                        List<TIDataPoint> allPoints = GetAllPoints(DateTime.Now);
                        enabledBarTrader.HandleCompletedCandle(lastDataPoint, allPoints);
                    }
                    catch
                    {
                    }
                }
            }

            ManageBarTimer();
        }

        /// <summary>
        /// Combines the visible price series with element 0 of each entry in _futurePricePoints,
        /// since each entry is a list whose first item is the bar. It then drops the final bar if
        /// its start minute equals the reference minute, treating it as the bar still forming. Only
        /// the Minute field is compared, so a 10:32 bar also matches an 11:32 reference.
        /// </summary>
        private List<TIDataPoint> GetAllPoints(DateTime referenceDate)
        {
            List<TIDataPoint> list = _priceSeries.Points.OfType<TIDataPoint>().ToList();
            if (_futurePricePoints.Count > 0)
            {
                foreach (List<DataPoint> futurePoint in _futurePricePoints)
                {
                    TIDataPoint item = (TIDataPoint) futurePoint[0];
                    list.Add(item);
                }
            }
            TIDataPoint tipoint = list.Last();
            if (tipoint != null)
            {
                var dateTime = tipoint.Start;
                if (dateTime.Minute == referenceDate.Minute)
                {
                    list.Remove(tipoint);
                }
            }
            return list;
        }

        /// <summary>
        /// Finds the last completed bar. It checks _futurePricePoints first and falls back to the
        /// price series, and returns null if neither yields one. In each source, the last bar is
        /// returned unless its start minute equals the reference minute, in which case the one
        /// before it is returned. Example: reference 10:32:00.05 and a last future bar starting at
        /// 10:32 returns the 10:31 entry. If only one future bar exists and it matches, the price
        /// series is checked next.
        /// </summary>
        private TIDataPoint GetLastDataPoint(DateTime referenceDate)
        {
            if (_futurePricePoints.Count > 0)
            {
                TIDataPoint tipoint = (TIDataPoint) _futurePricePoints.Last()[0];
                if (tipoint.Start.Minute != referenceDate.Minute)
                {
                    return tipoint;
                }

                if (_futurePricePoints.Count > 1)
                {
                    return (TIDataPoint)_futurePricePoints[_futurePricePoints.Count - 2][0];
                }
            }

            if (_priceSeries.HasPoints())
            {
                TIDataPoint tipoint = (TIDataPoint) _priceSeries.Points.Last();
                if (tipoint.Start.Minute != referenceDate.Minute)
                    return tipoint;

                if (_priceSeries.Points.Count > 1)
                    return (TIDataPoint) _priceSeries.Points[_priceSeries.Points.Count - 2];
            }

            return null;
        }

        /// <summary>
        /// Sends the point captured when the menu was built, together with all points computed at
        /// click time, to the chosen handler.
        /// </summary>
        private void MenuItem_Click1(object sender, EventArgs e)
        {
            CandleDataMenuItem dataMenuItem = sender as CandleDataMenuItem;
            if (dataMenuItem != null)
            {
                dataMenuItem.CandleDataHandler.HandleCandleData(dataMenuItem.Point, GetAllPoints(DateTime.Now));
            }
        }

        /// <summary>
        /// Reloads each menu item's caption from _phrases by key, using the TEXT property for the
        /// current culture.
        /// </summary>
        public void CultureChanged()
        {
            _toolStripMenuItemPreMarket.Text = _phrases.Node("SHOW_PRE_MARKET").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemPostMarket.Text = _phrases.Node("SHOW_POST_MARKET").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemInsertTextAnnotation.Text = _phrases.Node("INSERT_TEXT_ANNOTATION").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemInsertHorizontalLine.Text = _phrases.Node("INSERT_HORIZONTAL_LINE").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemInsertArrow.Text = _phrases.Node("INSERT_LINE_WITH_ARROW").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemInsertTrendline.Text = _phrases.Node("INSERT_TREND_LINE").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemEditColor.Text = _phrases.Node("EDIT_ANNOTATION_COLOR").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemRemoveAllMarkups.Text = _phrases.Node("REMOVE_ALL_MARKUPS").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemCreateLimitAlert.Text = _phrases.Node("CREATE_LIMIT_ALERT").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemDuplicate.Text = _phrases.Node("DUPLICATE").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemPinned.Text = _phrases.Node("PINNED").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemSymbolLinking.Text = _phrases.Node("SYMBOL_LINKING").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemShowCrossHairs.Text = _phrases.Node("SHOW_CROSS_HAIRS").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemCrossHairSync.Text = _phrases.Node("CROSS_HAIR_SYNC").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemSmallBorders.Text = _phrases.Node("SMALL_BORDERS").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemSaveAs.Text = _phrases.Node("SAVE_AS").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemSaveToCloud.Text = _phrases.Node("SAVE_TO_CLOUD").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemSaveAsDefault.Text = _phrases.Node("SAVE_AS_DEFAULT").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemShowBarDescription.Text = _phrases.Node("SHOW_BAR_DESCRIPTION").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemShowWatermark.Text = _phrases.Node("SHOW_WATERMARK").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemShowOrders.Text = _phrases.Node("SHOW_ORDERS_HISTORY").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemShowOrdersAll.Text = _phrases.Node("SHOW_ORDERS_HISTORY_ALL").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemShowOrdersToday.Text = _phrases.Node("SHOW_ORDERS_HISTORY_TODAY").PropertyForCulture("TEXT", "***");
            _toolStripMenuItemShowOrdersMostRecent.Text = _phrases.Node("SHOW_ORDERS_HISTORY_MOSTRECENT").PropertyForCulture("TEXT", "***");
        }

        /// <summary>
        /// Three independent checks, not an else-if chain: an order line, a limit-alert line and a
        /// user annotation. An annotation that matches more than one is handled by each.
        /// </summary>
        private void Chart1_AnnotationPositionChanged(object sender, EventArgs e)
        {
            if (!(sender is Annotation))
                return;

            Annotation annotation = (Annotation) sender;
            // For an order line, the drag state is cleared, the new price is rounded to 2
            // decimals, and the row, new price and last price go to the OrderChartMoved callback
            // when one is set.
            if (sender is RowDataHorizontalLineAnnotation && ((RowDataHorizontalLineAnnotation) sender).Tag.ToString() == ORDER_ANNOTATION_PREFIX)
            {
                _orderCurrentlyBeingMoved = "";
                var rowDataAnnotation = (RowDataHorizontalLineAnnotation) sender;
                RowData rowData = rowDataAnnotation.RowData;
                double roundedY = Math.Round(rowDataAnnotation.Y, 2);
                if (GuiEnvironment.OrderChartMoved != null)
                {
                    GuiEnvironment.OrderChartMoved(rowData, roundedY, GetLastPrice());
                }
            }

            // For a limit-alert line, IsLong is recomputed from which side of the last price the
            // line landed on. Example: last 50.00 and the line dropped at 52.347 gives IsLong true
            // and Price 52.35. Triggered and Status are reset, and the alert is resubmitted
            // through CreateNewLimitAlert.
            if (sender is TIHorizontalLineAnnotation && ((TIHorizontalLineAnnotation) sender).Tag.ToString() == "limitalert")
            {
                _limitAlertChanging = false;
                _limitAlertChangingId = "";
                var lineAnnotation = (TIHorizontalLineAnnotation) sender;
                LimitAlert limitAlert = lineAnnotation.LimitAlert;
                if (limitAlert != null)
                {
                    GuiEnvironment.LogMessage("[AnnotationPositionChanged] from: " + limitAlert.Price + " to " + lineAnnotation.Y);
                    // No longer can assume that they're long the symbol
                    limitAlert.IsLong = GetLastPrice() < lineAnnotation.Y;
                    limitAlert.Price = Math.Round(lineAnnotation.Y, 2);
                    limitAlert.Triggered = null;
                    limitAlert.Status = "";
                    GuiEnvironment.LimitAlertsMessageManager.CreateNewLimitAlert(limitAlert);
                }
            }

            // The cache is updated only when an entry already exists for this id and symbol, with
            // the bar start time derived from the annotation's X.
            if (sender is IUserAnnotation)
            {
                IUserAnnotation userAnnotation = (IUserAnnotation) sender;
                var id = userAnnotation.GetId();
                var cacheableAnnotation = GuiEnvironment.ChartAnnotationCache.GetAnnotation(id, _symbol);
                if (cacheableAnnotation != null)
                    userAnnotation.Cache(annotation, GetStartTime(annotation.X), cacheableAnnotation);
            }
        }

        /// <summary>
        /// The colour toolbar button works as a one-shot action: it is deselected, the last chosen
        /// annotation is reselected and the colour picker runs. After that the flags are reset and
        /// each selected toolbar annotation triggers its own handler.
        /// </summary>
        private void Chart1_AnnotationSelectionChanged(object sender, EventArgs e)
        {
            if (_toolBarColorAnnotation.IsSelected)
            {
                _toolBarColorAnnotation.IsSelected = false;

                if (_lastSelectedAnnotation != null)
                {
                    _userAnnotationSelected = true;
                    _lastSelectedAnnotation.IsSelected = true;
                    ToolbarColorSelected();
                }
            }

            // This runs right after ToolbarColorSelected returns, so the true value set above
            // lasts only during that call.
            _userAnnotationSelected = false;
            _toolStripMenuItemEditColor.Enabled = false;

            if (_heartAnnotation.IsSelected)
            {
                HeartSelected();
            }

            if (_toolBarHorizontalLineAnnotation.IsSelected)
            {
                ToolbarHorizontalLineSelected();
            }

            if (_toolBarTrendLineAnnotation.IsSelected)
            {
                ToolbarTrendLineSelected();
            }

            if (_toolBarTextAnnotation.IsSelected)
            {
                ToolbarTextSelected();
            }

            if (_toolBarAnchorAnnotation.IsSelected)
            {
                ToolbarAnchorSelected();
            }

            if (_toolBarBuyAnnotation.IsSelected)
            {
                ToolbarBuySelected();
            }

            if (_toolBarShortAnnotation.IsSelected)
            {
                ToolbarShortSelected();
            }

            // Iterates over a copy of the annotations. The first selected user annotation becomes
            // the current and last selection and enables Edit Color, then the method returns
            // early, so the historical-arrow check below is skipped.
            foreach (Annotation annotation in chart1.Annotations.ToList())
            {
                if (annotation.Tag != null && annotation.Tag.ToString() == _userAnnotationTag && annotation.IsSelected)
                {
                    _selectedAnnotation = annotation;
                    _lastSelectedAnnotation = _selectedAnnotation;
                    _userAnnotationSelected = true;
                    _toolStripMenuItemEditColor.Enabled = true;
                    return;
                }
            }

            // Clicking the historical arrow returns the view to the live edge (offset 0) and
            // redraws.
            if (_historicalArrowImage.IsSelected)
            {
                _historicalArrowImage.IsSelected = false;
                _rightEdgeBarsFromCurrent = 0;
                ResizeChart();
                SetComparisonAnchorPointForDefault(true);
            }
        }

        /// <summary>
        /// Ignores broadcasts from this same form and does nothing while sync is off or there are
        /// no bars. It walks back from the newest bar until the incoming start or end reaches the
        /// candidate bar. Y uses the sender's value only for the same symbol; otherwise it uses
        /// that bar's close. Example with bars at 10:00, 10:01 and 10:02 and a start of 10:01: the
        /// 10:02 candidate fails, 10:01 is taken next and matches, and its X is used.
        /// </summary>
        private void CrossHairSync(DateTime start, DateTime end, double yValue, String symbol, System.Windows.Forms.Form source)
        {
            if(this == source || (!_crossHairSyncEnabled))
            {
                return;
            }

            if(_priceSeries?.Points == null || _priceSeries.Points.Count <= 0)
            {
                return;
            }

            double x = -1;
            double y = -1;
            TIDataPoint lastPoint = (TIDataPoint) _priceSeries.Points.Last();
            for (int i = _priceSeries.Points.Count - 2; i >= 0; i--)
            {
                TIDataPoint tipoint = (TIDataPoint)_priceSeries.Points[i];
                if (end >= lastPoint.End || start >= lastPoint.Start)
                {
                    x = lastPoint.XValue;
                    y = (_symbol == symbol) ? yValue : lastPoint.Close;
                    break;
                }
                else
                    lastPoint = tipoint;
            }

            // A value of -1 means no bar matched, so no cross hair is drawn.
            if (x != -1)
                DoCrossHairs(x, y);
        }

        /// <summary>
        /// Ctrl+Left narrows bars by 3%, down to 1 pixel; Ctrl+Right widens them by 3%. Example: 10
        /// → 9.7 → 9.409. While Ctrl is held, the plain arrow branches below are never reached, and
        /// Ctrl+Left at the minimum falls through to the base handler.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if ((ModifierKeys & Keys.Control) == Keys.Control)
            {
                if (((keyData & Keys.KeyCode) == Keys.Left) && (_pixelsPerBarMinimum > 1))
                {
                    _pixelsPerBarMinimum = Math.Max(1d, _pixelsPerBarMinimum * 0.97);
                    ResizeChart();
                    return base.ProcessCmdKey(ref msg, keyData);
                }
                else if ((keyData & Keys.KeyCode) == Keys.Right)
                {
                    _pixelsPerBarMinimum *= 1.03;
                    ResizeChart();
                    return base.ProcessCmdKey(ref msg, keyData);
                }
            }
            else if (keyData == Keys.Right && _rightEdgeBarsFromCurrent > 0)
            {
                _rightEdgeBarsFromCurrent--;
                ResizeChart();
                return base.ProcessCmdKey(ref msg, keyData);
            }
            else if (keyData == Keys.Left)
            {
                _rightEdgeBarsFromCurrent++;
                ResizeChart();
                return base.ProcessCmdKey(ref msg, keyData);
            }
            else if(keyData == Keys.Delete)
            {
                // A copy is iterated because annotations are removed from chart1.Annotations
                // inside the loop.
                List<Annotation> list = chart1.Annotations.ToList();
                foreach (Annotation annotation in list)
                {
                    if(annotation.Tag != null && annotation.Tag.ToString() == _userAnnotationTag && annotation.IsSelected)
                    {
                        // remove this local annotation from cache
                        var id = GetAnnotationId(annotation);
                        chart1.Annotations.Remove(annotation);
                        GuiEnvironment.ChartAnnotationCache.RemoveAnnotation(id, _symbol);
                        // Remove from other charts that are open with the same id
                        RemoveAnnotationFromAllCharts(id, _symbol);
                    }
                    else if (annotation is TIHorizontalLineAnnotation && annotation.IsSelected)
                    {
                        TIHorizontalLineAnnotation lineAnnotation = annotation as TIHorizontalLineAnnotation;
                        if (lineAnnotation.LimitAlert != null)
                        {
                            LimitAlert limitAlert = lineAnnotation.LimitAlert;
                            // The alert is deleted only after the user confirms with OK.
                            DialogResult dialogResult = MessageBox.Show("Delete price alert? " + limitAlert.ToFriendlyString(), "Confirm deletion", MessageBoxButtons.OKCancel);
                            if (dialogResult == System.Windows.Forms.DialogResult.OK)
                                GuiEnvironment.LimitAlertsMessageManager.DeleteAlert(lineAnnotation.LimitAlert.Id);
                        }
                    }
                    else if (annotation is IContainTradeOrder && annotation.IsSelected)
                    {
                        var cancelableOrder = annotation as IContainTradeOrder;
                        if (cancelableOrder != null)
                        {
                            RowData rowData = cancelableOrder.GetRowData();
                            if (rowData != null)
                            {
                                DialogResult dialogResult = MessageBox.Show("Cancel this order?", "Confirm deletion", MessageBoxButtons.OKCancel);
                                if (dialogResult == System.Windows.Forms.DialogResult.OK)
                                {
                                    if (GuiEnvironment.OrderChartMoved != null)
                                    {
                                        // A confirmed cancel is reported by passing NaN for both
                                        // price arguments.
                                        GuiEnvironment.OrderChartMoved(rowData, Double.NaN, Double.NaN);
                                    }
                                }
                            }
                        }
                    }
                }
                // After the Delete pass, a backfill is requested when the hidden buffer is low and
                // no request is outstanding.
                if ((_hiddenPricePoints.Count < MIN_BUFFER_SIZE) && (!_backfillRequestInProcess))
                {
                    RequestBackfill();
                }
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Goes through every open, undisposed chart form, including this one, and removes user
        /// annotations whose id matches. The match uses the id alone.
        /// </summary>
        private void RemoveAnnotationFromAllCharts(string id, string symbol)
        {
            List<Charts> openCharts = Application.OpenForms.OfType<Charts>().Where(x => x.IsDisposed == false).ToList();
            foreach (Charts chart in openCharts)
            {
                if(chart.Annotations != null)
                {
                    List<Annotation> annotations = chart.Annotations.ToList();
                    foreach (Annotation annotation in annotations)
                    {
                        if ((annotation is IUserAnnotation) && (((IUserAnnotation)(annotation)).GetId() == id))
                        {
                            chart.Annotations.Remove(annotation);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ignored in PrimitiveMode. Ctrl+wheel changes bar width by one pixel per notch, and
        /// narrowing only happens while the width is above 1. Without Ctrl, wheel down moves the
        /// view back in history and wheel up moves it forward only while the offset is above 0. The
        /// backfill check then runs after every wheel event.
        /// </summary>
        private void Chart_MouseWheel(object sender, MouseEventArgs e)
        {
            if (PrimitiveMode) {
                return;
            }
            if ((ModifierKeys & Keys.Control) == Keys.Control)
            {
                if (e.Delta < 0 && _pixelsPerBarMinimum > 1)
                {
                    _pixelsPerBarMinimum--;
                    ResizeChart();
                    UpdatePointColors();
                    SetComparisonAnchorPointForDefault();
                }
                else if (e.Delta > 0)
                {
                    _pixelsPerBarMinimum++;
                    ResizeChart();
                    UpdatePointColors();
                    SetComparisonAnchorPointForDefault();
                }
            }
            //Scroll down
            else if (e.Delta < 0)
            {
                int scrollIncrement = GetScrollCancelIncrement();
                ZoomOut(scrollIncrement);
            }
            //Scroll up
            else if (e.Delta > 0 && _rightEdgeBarsFromCurrent > 0)
            {
                int scrollIncrement = GetScrollCancelIncrement();
                ZoomIn(scrollIncrement);
            }
            if (_hiddenPricePoints.Count < MIN_BUFFER_SIZE && !_backfillRequestInProcess)
            {
                RequestBackfill();
            }
        }

        /// <summary>
        /// Moves the right edge amount bars further from the newest bar, then redraws, recolours
        /// the points and re-anchors the comparison.
        /// </summary>
        public void ZoomOut(int amount)
        {
            _rightEdgeBarsFromCurrent += amount;
            ResizeChart();
            UpdatePointColors();
            SetComparisonAnchorPointForDefault();
        }

        /// <summary>
        /// Moves the right edge toward the newest bar, clamping at 0. Example: offset 2 with amount
        /// 5 gives 0.
        /// </summary>
        public void ZoomIn(int amount)
        {
            _rightEdgeBarsFromCurrent -= amount;
            if (_rightEdgeBarsFromCurrent < 0)
            {
                _rightEdgeBarsFromCurrent = 0;
            }

            ResizeChart();
            UpdatePointColors();
            SetComparisonAnchorPointForDefault();
        }

        /// <summary>
        /// Waits 2 s, then shifts back 3 bars and returns 3 bars 100 ms later. Because +3 then −3
        /// never hits the clamp, the offset ends where it started, and the chart is redrawn twice.
        /// </summary>
        public async Task TemporaryPrimitiveChartScaleFix()
        {
            // Reset the zoom for new charts after a short delay so they have time to load
            await Task.Delay(2000);
            ZoomOut(3);
            await Task.Delay(100);
            ZoomIn(3);
        }
        
        /// <summary>
        /// Returns 5% of the loaded bars, rounded down, with a minimum of 1. Example: 200 bars
        /// gives 10 and 19 bars gives 1.
        /// </summary>
        private int GetScrollCancelIncrement()
        {
            int value = (int)Math.Floor(_priceSeries.Points.Count * 0.05);
            if (value == 0)
                value = 1;
            return value;
        }

        /// <summary>
        /// The in-process flag is set before the request so that later wheel or key events don't
        /// issue a second one while it is outstanding. The request starts from _oldestDate.
        /// </summary>
        private void RequestBackfill()
        {
            _backfillRequestInProcess = true;
            RequestSymbolInitialData(_oldestDate, false);
        }

        /// <summary>
        /// Registers a restore rule under FORM_TYPE that builds a chart from a saved layout node.
        /// Nothing is restored when no connection master is found.
        /// </summary>
        public static void RegisterLayout()
        {
            Action<XmlNode, bool, bool, bool, string, string, string> charts = delegate(XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID)
            {
                CyleNia.ZenbeLio.Interfaces.IConnectionMaster connectionMaster = GuiEnvironment.FindConnectionMaster("");

                if (connectionMaster != null)
                {
                    // Counts only undisposed, non-snapshot charts. Once the count reaches
                    // maxCharts, the user is told and no chart is created.
                    int numOpen = Application.OpenForms.OfType<Charts>().Where(x => x.IsDisposed == false && x.SnapshotMode == false).Count();
                    if (numOpen >= maxCharts)
                    {
                        MessageBox.Show("You have exceeded the maximum number of charts to have open at once.  You have " + numOpen + " and the maximum is " + maxCharts + ".", "Max Number of Charts Exceeded");
                        return;
                    }
                    Charts chart = new Charts(connectionMaster, null, null);
                    chart.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                }
            };
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, new RestoreLayout(charts));
        }
    }
}
