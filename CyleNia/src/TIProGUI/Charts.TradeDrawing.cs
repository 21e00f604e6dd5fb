/*
 * Draws and removes trade-related annotations on the WinForms chart1 and sends matching data to
 * the browser chart through _chartJSBridgeExcuteScript. DrawTrade is the main path: it filters the
 * current orders and executions to this symbol, clears AI trade rectangles, redraws the trade
 * background, then the entry, stop and target lines and labels, forwards them to the browser in
 * one call, and widens the label area when a label is too wide. The Smart Risk Levels helpers
 * derive stop and target prices from _lastPrice and _smartStop and cache them in nullable fields.
 * Fixed annotation objects are reused and are inserted only when no annotation with their name is
 * already on the chart.
 */
using CefSharp;
using CefSharp.WinForms;
using HtmlAgilityPack;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Reflection;
using System.Timers;
using System.Web;
using System.Web.UI;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.Serialization;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;
using CyleNia.TIProSpeechManager;

namespace CyleNia.TIProGUI
{
    public partial class Charts : Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {
        /// <summary>
        /// Remove all AI Trade annotations.
        /// </summary>
        private void RemoveAiAnnotations()
        {
            // The removal runs inside a delegate handed to MiscHelper.BeginInvokeIfRequired with
            // this form, as the other chart-editing methods here do.
            MiscHelper.BeginInvokeIfRequired(this, (System.Windows.Forms.MethodInvoker)delegate
            {
                if (_aiTradeGradient != null)
                {
                    // GetAnnotation looks up the chart's annotation for the stored profit
                    // rectangle. A null result means it is not on the chart, so Remove is skipped
                    // rather than called with null.
                    var annotationProfit = GetAnnotation(_aiTradeGradient.ProfitRectangleAnnotation);

                    if (annotationProfit != null)
                    {
                        chart1.Annotations.Remove(annotationProfit);                        
                    }

                    var annotationLoss = GetAnnotation(_aiTradeGradient.LossRectangleAnnotation);

                    if (annotationLoss != null)
                    {
                        chart1.Annotations.Remove(annotationLoss);
                    }

                    // Clear is called on the gradient holder once both lookups are done, whether
                    // or not either rectangle was found.
                    _aiTradeGradient.Clear();
                }
            });
        }



        /// <summary>
        /// Draw a line to represent the level of the Swing Exit indicator.  Remove the previous Swing Exit.
        /// </summary>
        private void DrawSwingExit()
        {
            try
            {
                // In comparison percentage mode the method returns before doing anything, so an
                // existing swing exit line is neither redrawn nor removed.
                if (IsComparisonPercentageMode())
                {
                    return;
                }

                MiscHelper.BeginInvokeIfRequired(this, (System.Windows.Forms.MethodInvoker)delegate
                {
                    // Drawing happens only for a positive level on a timeframe that is not
                    // intraday. Otherwise nothing changes and no hide message goes to the browser;
                    // RemoveSwingExit is the only hide path here.
                    if (_swingExit > 0 && !TimeframeIntraday())
                    {
                        // The names must be set before the FindByName checks below, which use them
                        // to avoid inserting the same annotation object twice on later redraws.
                        _swingExitLine.Name = "SwingExit-Line";
                        var swingExitLineColor = Color.FromArgb(255, 255, 84, 84);
                        // An empty RowData is passed instead of trade data, and the dash style
                        // sets this line apart from the solid trade lines.
                        AddLineForTrade(new RowData(), _swingExit, swingExitLineColor, _swingExitLine, ChartDashStyle.Dash);
                        // IsInfinitive is set after AddLineForTrade so the line spans the whole
                        // plot whatever that call set up.
                        _swingExitLine.IsInfinitive = true;
                        _swingExitLine.ToolTip = $"Swing Exit level for {Symbol}: " + _swingExit.ToString(GetPriceFormat(_swingExit));

                        _swingExitAnnotation.Name = "SwingExit-Text";
                        // The text label takes the chart background, the subtle annotation color,
                        // the line color and the magnifier, so it matches the dashed line drawn
                        // above.
                        AddSubtleTextAnnotation(_swingExitAnnotation, "SWING EXIT", null, _swingExit, this.chart1.BackColor, _subtleAnnotationColor, swingExitLineColor, _subtleAnnotationMagnifier);

                        // Each insert goes at index 0, and the line is inserted after the text, so
                        // the line ends up ahead of its label in the collection.
                        if (chart1.Annotations.FindByName(_swingExitAnnotation.Name) == null)
                        {
                            chart1.Annotations.Insert(0, _swingExitAnnotation);
                        }

                        if (chart1.Annotations.FindByName(_swingExitLine.Name) == null)
                        {
                            chart1.Annotations.Insert(0, _swingExitLine);
                        }

                        // Y-axis labels are rearranged after both annotations are placed, so the
                        // new level is taken into account.
                        ArrangeYAxisLabels();

                        // The browser chart receives the same level, tooltip text and color with
                        // Show set to true. When no bridge is set, the null-conditional call is
                        // skipped.
                        _chartJSBridgeExcuteScript?.ExecuteSwingExitData(new Charting.JavaScriptBridge.Models.SwingExistViewModel()
                        {
                            Show = true,
                            SwingExit = _swingExit,
                            Tooltip = $"Swing Exit level for {Symbol}: " + _swingExit.ToString(GetPriceFormat(_swingExit)),
                            SwingExitColor = swingExitLineColor
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                // Failures are only written to debug output as a stack trace, and the method
                // returns normally.
                Debug.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Remove the chart Swing Exit.
        /// </summary>
        private void RemoveSwingExit()
        {
            // Contains checks for these exact objects, so each is removed only if it is actually
            // on the chart.
            MiscHelper.BeginInvokeIfRequired(this, (System.Windows.Forms.MethodInvoker)delegate
            {
                if (chart1.Annotations.Contains(_swingExitAnnotation))
                {
                    chart1.Annotations.Remove(_swingExitAnnotation);
                }

                if (chart1.Annotations.Contains(_swingExitLine))
                {
                    chart1.Annotations.Remove(_swingExitLine);
                }

                // The hide message is sent to the browser even when neither annotation was on the
                // WinForms chart.
                _chartJSBridgeExcuteScript?.ExecuteSwingExitData(new Charting.JavaScriptBridge.Models.SwingExistViewModel()
                {
                    Show = false
                });
            });
        }


        /// <summary>
        /// Get the entry time for the Smart Risk Levels indicator.
        /// </summary>
        /// <returns>
        /// The date of the alert annotation if there is one, otherwise the start of the candle 20 bars
        /// back from the end of the price data.  Null if there are more than 20 future price points or no candle is found.
        /// </returns>
        private DateTime? GetSmartStopTradeEntryTime()
        {
            if (_alertAnnotation != null)
            {
                // An alert annotation's date takes precedence over anything derived from the price
                // series.
                return _alertAnnotation.Date;
            }

            if (_priceSeries.HasPoints())
            {
                // The look-back is 20 candles. With 100 points and 5 future points, the index is
                // 100 - (20 - 5) = 85. With 0 future points, or exactly 20, and 100 points, the
                // index is 100 - 20 - 1 = 79.
                var secondLastCandle = 20;
                var indexSecondLastCandle = 0;

                // More than 20 future points gives no entry time at all.
                if (_futurePricePoints.Count > secondLastCandle)
                {
                    return null;
                }
                else if (_futurePricePoints.Count > 0 && _futurePricePoints.Count < secondLastCandle)
                {
                    indexSecondLastCandle = _priceSeries.Points.Count - (secondLastCandle - _futurePricePoints.Count);
                }
                else if (_priceSeries.Points.Count > secondLastCandle)
                {
                    indexSecondLastCandle = _priceSeries.Points.Count - secondLastCandle - 1;
                }

                // A short series can make the index negative, for example 10 points with 5 future
                // points gives 10 - 15 = -5, so it is clamped to the first candle. With 20 or
                // fewer points and no future points, it stays at 0.
                if (indexSecondLastCandle < 0)
                {
                    indexSecondLastCandle = 0;
                }

                // The point is cast with as, so a point that is not a TIDataPoint falls through to
                // the null return.
                var dataPoint = (_priceSeries.Points[indexSecondLastCandle] as TIDataPoint);

                if (dataPoint != null)
                {
                    return dataPoint.Start;
                }
            }

            return null;
        }


        /// <summary>
        /// Get the entry price for the Smart Risk Levels indicator.
        /// </summary>
        private Double GetCachedEntryPrice(double smartStop, double smartStopLevel)
        {
            // The stop distance and the stop level are simply added. For a long setup with last
            // price 50 and smart stop 2, the level is 48, and 2 + 48 gives back 50.
            return smartStop + smartStopLevel;
        }


        /// <summary>
        /// Get the Smart Risk Stop level.  If it does not already exist then the value is calculated from
        /// the last price and the smart risk value.
        /// </summary>
        /// <returns>The value of the smart stop.</returns>
        private Double GetSmartStopLevel()
        {
            // Once the level has a value it is returned unchanged, even if _lastPrice or
            // _smartStop change later.
            if (_smartStopLevel.HasValue)
            {
                return _smartStopLevel.Value;
            }

            if (_lastPrice.HasValue && _smartStop.HasValue)
            {
                // For a long setup the stop sits below the last price, and for a short setup above
                // it. With last 50 and smart stop 1.5, long gives 48.5 and short gives 51.5.
                if (_isSmartRiskLevelsLong)
                {
                    _smartStopLevel = _lastPrice.Value - _smartStop.Value;
                }
                else
                {
                    _smartStopLevel = _lastPrice.Value + _smartStop.Value;
                }

                return _smartStopLevel.Value;
            }

            // -1 marks a missing last price or smart stop. Nothing is cached in that case, so a
            // later call can still compute the level.
            return -1;
        }


        /// <summary>
        /// Get the Smart Risk Target level.  If it does not already exist then the value is calculated from
        /// the last price and the smart risk value.
        /// </summary>
        /// <returns>The value of the smart target.</returns>
        private Double GetSmartTargetLevel()
        {
            if (_smartTargetLevel.HasValue)
            {
                return _smartTargetLevel.Value;
            }

            if (_lastPrice.HasValue && _smartStop.HasValue)
            {
                // The target is twice the stop distance away, in the opposite direction to the
                // stop. With last 50 and smart stop 1.5, long gives 53 and short gives 47.
                if (_isSmartRiskLevelsLong)
                {
                    _smartTargetLevel = _lastPrice.Value + _smartStop.Value * 2;
                }
                else
                {
                    _smartTargetLevel = _lastPrice.Value - _smartStop.Value * 2;
                }

                return _smartTargetLevel.Value;
            }

            // -1 again means the inputs are missing, and nothing is cached.
            return -1;
        }


        /// <summary>
        /// Determine if the smart risk stop lines are needed.
        /// </summary>
        /// <returns>True if there is no trade data and no order for the symbol, else false.</returns>
        private Boolean NeedsSmartStopLines()
        {
            // The current orders are copied with ToList before filtering by symbol through
            // CommonAlertFields.GetSymbol. Any order for the symbol, like any set _tradeData,
            // means the lines are not needed.
            var ordersList = GuiEnvironment.CurrentOrders.ToList().AsQueryable().Where(x => CommonAlertFields.GetSymbol(x) == _symbol).ToList();

            return _tradeData == null && ordersList.Count == 0;
        }


        /// <summary>
        /// Clear and redraw the background, entry price, stop price, target price, and exit price if required.
        /// </summary>
        private void DrawTrade(RowData rowData)
        {
            // In PrimitiveMode no trade drawing or clearing happens, and existing annotations stay
            // as they are.
            if (PrimitiveMode)
            {
                return;
            }

            if (_tradeData != null)
            {
                // The AI flag comes from _tradeData with a default of 0, while the entry time
                // comes from the rowData argument.
                var isAiTrade = _tradeData.GetAsInt("IS_AI_TRADE", null, 0) == 1;
                var toDay = rowData.GetAsDateTime("EntryTime");

                // For an AI trade entered today, Smart Risk Levels are switched off. The previous
                // setting is kept in _showSmartRiskLevelsHist, and the menu item is unchecked and
                // disabled.
                if (isAiTrade && toDay.HasValue && SameDay(ServerFormats.Now, toDay.Value))
                {
                    if (_showSmartRiskLevels)
                    {
                        _showSmartRiskLevelsHist = _showSmartRiskLevels;
                        _toolStripMenuItemShowSmartRiskLevels.Checked = false;
                        _showSmartRiskLevels = false;
                        ShowSmartRiskLevels(_showSmartRiskLevels);
                    }

                    if (_toolStripMenuItemShowSmartRiskLevels.Enabled)
                    {
                        _toolStripMenuItemShowSmartRiskLevels.Enabled = false;
                    }
                }

                // Hidden AI trades return only after the Smart Risk Levels change above has
                // already been applied.
                if (isAiTrade && !_showAiTrades)
                {
                    return;
                }
            }

            try
            {
                var priceAnnotations = new List<Charting.JavaScriptBridge.Models.DrawTradePriceAnnotationViewModel>();

                // These are per-symbol snapshots taken once, and the execution and order lists are
                // drawn at the end of the method.
                var executionsList = GuiEnvironment.CurrentExecutions.ToList().AsQueryable().Where(x => CommonAlertFields.GetSymbol(x) == _symbol).ToList();
                var ordersList = GuiEnvironment.CurrentOrders.ToList().AsQueryable().Where(x => CommonAlertFields.GetSymbol(x) == _symbol).ToList();
                var positionsList = GuiEnvironment.CurrentPositions.ToList().AsQueryable().Where(x => CommonAlertFields.GetSymbol(x) == _symbol).ToList();

                // AI trade rectangles are removed at the start of each redraw.
                RemoveAiAnnotations();

                // These browser fields are cleared before the background and lines are drawn, so
                // the entry view model below carries only values set during this call.
                _browserReward = null;
                _browserRisk = null;
                _browserStopPrice = null;
                _browserTargetPrice = null;
                _browserExitStartTimeT = null;

                DrawTradeBackground(rowData, false);

                Double axisWidth;
                Double labelWidth;

                //////////////////////////////////////
                /////  Draw Trade Entry Price  ///////
                //////////////////////////////////////

                if (rowData != null && GetEntryPrice(rowData) != 0)
                {
                    // A zero entry price is treated as no entry, and the else branch then hides
                    // both the label and the line.
                    Double entryPrice = GetEntryPrice(rowData);

                    SetCustomPriceAnnotation(_entryPriceAnnotation, entryPrice, GetEntryPriceLabelDisplay(entryPrice));

                    _entryPriceLine.Name = "Trade_EntryPrice";
                    // The entry line uses alpha 200, while the stop and target lines use 120, so
                    // the entry stands out more.
                    var lineColor = Color.FromArgb(200, Color.Blue);
                    AddLineForTrade(_tradeData, entryPrice, lineColor, _entryPriceLine);

                    if (chart1.Annotations.FindByName(_entryPriceAnnotation.Name) == null)
                    {
                        chart1.Annotations.Insert(0, _entryPriceAnnotation);
                    }

                    if (chart1.Annotations.FindByName(_entryPriceLine.Name) == null)
                    {
                        chart1.Annotations.Insert(0, _entryPriceLine);
                    }

                    // StartTimeT is found by matching the rounded line anchor against the XValue
                    // of _initialTIDataPoints. It is null when no point matches.
                    priceAnnotations.Add(new Charting.JavaScriptBridge.Models.DrawTradePriceAnnotationViewModel()
                    {
                        Name = _entryPriceLine.Name,
                        Color = lineColor,
                        Label = GetEntryPriceLabelDisplay(entryPrice),
                        Y = entryPrice,
                        X = _entryPriceLine.AnchorX,
                        StartTimeT = _initialTIDataPoints.FirstOrDefault(x => x.XValue == Math.Round(_entryPriceLine.AnchorX))?.StartTimeT,
                        Reward = _browserReward,
                        Risk = _browserRisk,
                        StopPrice = _browserStopPrice,
                        TargetPrice = _browserTargetPrice,
                        ExitStartTimeT = _browserExitStartTimeT
                    });
                }
                else
                {
                    // Hidden annotations stay in the chart collection, so a later draw can reuse
                    // them by name.
                    _entryPriceAnnotation.Visible = false;
                    _entryPriceLine.Visible = false;
                }


                //////////////////////////////////////
                /////  Draw Trade Stop Price  ////////
                //////////////////////////////////////

                if (rowData != null && GetStopPrice(rowData) != 0)
                {
                    // The stop is drawn only when the exit time, converted to the market time
                    // zone, falls on today's server date. Without an exit time nothing is drawn,
                    // and the label's visibility is left as it was.
                    var exitTime = rowData.GetAsDateTime("ExitTime");
                    var toDay = ServerFormats.Now;
                    var isExitToday = exitTime.HasValue && GuiEnvironment.ToMarketTimeZone(exitTime.Value).Date == toDay.Date;

                    if (isExitToday)
                    {
                        Double stopPrice = GetStopPrice(rowData);

                        SetCustomPriceAnnotation(_stopPriceAnnotation, stopPrice, GetStopPriceLabelDisplay(stopPrice));

                        _stopPriceLine.Name = "Trade_StopPrice";
                        var lineColor = Color.FromArgb(120, Color.Red);
                        AddLineForTrade(_tradeData, stopPrice, lineColor, _stopPriceLine);

                        if (chart1.Annotations.FindByName(_stopPriceAnnotation.Name) == null)
                        {
                            chart1.Annotations.Insert(0, _stopPriceAnnotation);
                        }

                        if (chart1.Annotations.FindByName(_stopPriceLine.Name) == null)
                        {
                            chart1.Annotations.Insert(0, _stopPriceLine);
                        }

                        priceAnnotations.Add(new Charting.JavaScriptBridge.Models.DrawTradePriceAnnotationViewModel()
                        {
                            Name = _stopPriceLine.Name,
                            Color = lineColor,
                            Label = GetStopPriceLabelDisplay(stopPrice),
                            Y = stopPrice,
                            X = _stopPriceLine.X,
                            StartTimeT = _initialTIDataPoints.FirstOrDefault(x => x.XValue == Math.Round(_stopPriceLine.AnchorX))?.StartTimeT
                        });
                    }
                }
                else
                {
                    // Only the stop label is hidden here; the stop line keeps its current
                    // visibility.
                    _stopPriceAnnotation.Visible = false;
                }


                //////////////////////////////////////
                /////  Draw Trade Target Price  //////
                //////////////////////////////////////

                if (rowData != null && GetTargetPrice(rowData) != 0)
                {
                    Double targetPrice = GetTargetPrice(rowData);
                    SetCustomPriceAnnotation(_targetPriceAnnotation, targetPrice, GetTargetPriceLabelDisplay(targetPrice));

                    _targetPriceLine.Name = "Trade_TargetPrice";
                    var lineColor = Color.FromArgb(120, Color.Green);
                    AddLineForTrade(_tradeData, targetPrice, lineColor, _targetPriceLine);

                    if (chart1.Annotations.FindByName(_targetPriceAnnotation.Name) == null)
                    {
                        chart1.Annotations.Insert(0, _targetPriceAnnotation);
                    }

                    if (chart1.Annotations.FindByName(_targetPriceLine.Name) == null)
                    {
                        chart1.Annotations.Insert(0, _targetPriceLine);
                    }

                    priceAnnotations.Add(new Charting.JavaScriptBridge.Models.DrawTradePriceAnnotationViewModel()
                    {
                        Name = _targetPriceLine.Name,
                        Color = lineColor,
                        Label = GetTargetPriceLabelDisplay(targetPrice),
                        Y = targetPrice,
                        X = _targetPriceLine.AnchorX,
                        StartTimeT = _initialTIDataPoints.FirstOrDefault(x => x.XValue == Math.Round(_targetPriceLine.AnchorX))?.StartTimeT
                    });
                }
                else
                {
                    // As with the stop, only the target label is hidden, not the line.
                    _targetPriceAnnotation.Visible = false;
                }

                // DrawOrders is called even with an empty list, while executions are drawn only
                // when there are some.
                if (executionsList.Count > 0)
                {
                    DrawExecutions(executionsList);
                }

                DrawOrders(ordersList);

                // All collected entry, stop and target models go to the browser in one call. The
                // list is empty when none were drawn.
                _chartJSBridgeExcuteScript?.ExecuteDrawTradePriceAnnotations(priceAnnotations);

                // Fix for cut off y axis labels when imported from symbol alerts or hot lists
                axisWidth = 0;
                // axisWidth ends up as the pixel width of the widest visible label among stop,
                // entry and target.
                labelWidth = 0;

                if (_stopPriceAnnotation != null && _stopPriceAnnotation.Visible)
                {
                    axisWidth = GetTextPixelWidth(_stopPriceAnnotation);
                }
                if (_entryPriceAnnotation != null && _entryPriceAnnotation.Visible)
                {
                    labelWidth = GetTextPixelWidth(_entryPriceAnnotation);
                    if (axisWidth < labelWidth)
                    {
                        axisWidth = labelWidth;
                    }
                }
                if (_targetPriceAnnotation != null && _targetPriceAnnotation.Visible)
                {
                    labelWidth = GetTextPixelWidth(_targetPriceAnnotation);
                    if (axisWidth < labelWidth)
                    {
                        axisWidth = labelWidth;
                    }
                }
                // When that width exceeds DESIRED_AXIS_WIDTH, the inner plot width is set as a
                // percentage of the chart width. For a chart 800 wide and a 120-pixel label, (800
                // - 120) / 800 * 100 = 85.
                if (axisWidth > DESIRED_AXIS_WIDTH)
                {
                    var newInnerPosition = (this.chart1.Width - (float)axisWidth) / this.chart1.Width * 100;
                    this.chart1.ChartAreas[0].InnerPlotPosition.Width = (float)newInnerPosition;
                }

                // The axis labels, position panel, browser position and temporary stop losses are
                // refreshed after the lines are in place.
                ArrangeYAxisLabels();
                UpdateCurrentPositionLabelPanel();
                UpdateCurrentPositionBrowserChart();
                AddTemporaryStopLossesFromBindingList();
            }
            catch (Exception ex)
            {
                // Any failure in drawing is written to debug output only.
                Debug.WriteLine(ex.StackTrace);
            }
        }


        /// <summary>
        /// Determine the color of an order line.
        /// </summary>
        /// <param name="status">The order status: filled, unfilled.</param>
        /// <param name="buy">True if the order is a buy, else false.</param>
        /// <param name="rowData">The row of data for the order.</param>
        /// <returns>The color of the order.</returns>
        private Color GetOrderLineColor(String status, bool buy, RowData rowData)
        {
            // Only the exact string "Filled" selects a filled color; any other status gets the
            // unfilled color for its side.
            if (buy)
            {
                if (status == "Filled")
                {
                    return _orderLineColorBuyFilled;
                }

                return _orderLineColorBuy;
            }
            else
            {
                if (status == "Filled")
                {
                    return _orderLineColorSellFilled;
                }

                return _orderLineColorSell;
            }
        }


        /// <summary>
        /// Delete all order annotations from the chart.
        /// </summary>
        private void DeleteOrderAnnotations()
        {
            // Annotations are collected by name prefix before the loop, so the chart collection is
            // not changed while it is being enumerated.
            var annotationsToRemove = GetAnnotations(ORDER_ANNOTATION_PREFIX);

            foreach (var annotation in annotationsToRemove)
            {
                if (_annotationOrderIds.ContainsKey(annotation))
                {
                    var annotationOrderId = _annotationOrderIds[annotation];

                    // The annotation for the order currently being moved is kept, so the line
                    // being dragged is not deleted mid-move. Annotations with no mapped order id
                    // are always removed.
                    if (annotationOrderId != "" && annotationOrderId == _orderCurrentlyBeingMoved)
                    {
                        continue;
                    }
                }

                this.chart1.Annotations.Remove(annotation);
            }
        }


        /// <summary>
        /// Delete all execution annotations from the chart.
        /// </summary>
        private void DeleteExecutionAnnotations()
        {
            // Every annotation with the execution prefix is removed, with no exceptions.
            var annotationsToRemove = GetAnnotations(EXECUTION_ANNOTATION_PREFIX);

            foreach (var annotation in annotationsToRemove)
            {
                this.chart1.Annotations.Remove(annotation);
            }
        }


        /// <summary>
        /// Deletes all annotations for orders and executions.
        /// </summary>
        private void DeleteAllBPlusAnnotations()
        {
            // Orders are removed first, then executions; the order being moved still survives.
            DeleteOrderAnnotations();
            DeleteExecutionAnnotations();
        }


        /// <summary>
        /// Get the position size for the current symbol.
        /// </summary>
        /// <returns>The position size for the symbol.</returns>
        private Int32 GetCurrentPosition()
        {
            // This match uses the "Symbol" field directly, unlike the other filters here, which
            // use CommonAlertFields.GetSymbol.
            var currentPosition = GuiEnvironment.CurrentPositions.Where(x => x.GetAsString("Symbol", "") == _symbol).ToList();
            if (currentPosition.Count > 0)
            {
                // Only the first matching position is read, and its share count is cast to Int32,
                // so 150.7 becomes 150. The method returns 0 when there is no position or the
                // field is missing.
                return (Int32)currentPosition[0].GetAsDouble("Shares", 0);
            }
            return 0;
        }
    }
}
