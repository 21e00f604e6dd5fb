/*
 * Draws a symbol's trade orders and fills on the chart and sends the same data to the browser
 * chart through the JavaScript bridge. DrawOrders filters the incoming order rows by the current
 * show-orders mode. For each order that has a price it builds or reuses four annotations: a
 * horizontal line, a right-margin image handle, a status text and a profit text. All four are
 * named from ORDER_ANNOTATION_PREFIX plus the order id and recorded in _annotationOrderIds against
 * that id. GetDrawTradeOrderViewModels packs order rows into view models for the bridge, and those
 * updates are queued onto the UI thread. DrawExecutions splits fills into buys and sells, groups
 * each side by bar start time with GetExecutionsByBar, and draws one group per bar.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;
using CyleNia.XML;
using windowing = System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The detailed chart for a symbol!
    /// </summary>
    public partial class Charts : System.Windows.Forms.Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont,
        IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {
        #region Order/Trade Management and Display

        /// <summary>
        /// Redraws this chart's order lines from the given rows and builds one view model per order
        /// id for the bridge. The Live, Today and MostRecent filters read IsLive or Updated with
        /// .Value, so a row missing those fields throws and the catch below ends the whole pass.
        /// </summary>
        private void DrawOrders(List<CyleNia.MiscSupport.RowData> orders)
        {
            try
            {
                // Returns before anything is deleted or sent, so in primitive mode the existing
                // order annotations stay as they are.
                if (PrimitiveMode) { return; }

                List<CyleNia.MiscSupport.RowData> filteredOrders = new List<RowData>();

                // Only the MostRecent mode uses this cap.
                int maxOrdersDisplayed = ChartGlobalSettings.Charts.MAX_ORDERS_DISPLAY;
                switch (_showOrdersMode)
                {
                    case ShowOrdersMode.All:
                        filteredOrders = orders.ToList();
                        break;
                    case ShowOrdersMode.Live:
                        filteredOrders = orders.Where(order => order.GetAsBool("IsLive").Value).ToList();
                        break;
                    case ShowOrdersMode.Today:
                        // Compares only the calendar date of Updated with the local date, so the
                        // time of day is ignored.
                        filteredOrders = orders.Where(order => order.GetAsDateTime("Updated").Value.Date == DateTime.Today.Date).ToList();
                        break;
                    case ShowOrdersMode.MostRecent:
                        // Every live order is kept even past the cap; non-live orders only fill
                        // the slots left, newest Updated first. Example: with a cap of 10 and 3
                        // live orders, up to 7 non-live orders are appended. With 12 live orders,
                        // none are appended and the 12 are not trimmed.
                        filteredOrders = orders.Where(order => order.GetAsBool("IsLive").Value).ToList();
                        // Get most recent non-live orders
                        if (filteredOrders.Count < maxOrdersDisplayed)
                        {
                            filteredOrders = filteredOrders.Concat(orders.Where(order => !order.GetAsBool("IsLive").Value)
                                .OrderByDescending(order => order.GetAsDateTime("Updated").Value)
                                .Take(maxOrdersDisplayed - filteredOrders.Count)).ToList();
                        }
                        break;
                    case ShowOrdersMode.None:
                        // With an empty list no line is drawn, and an empty dictionary is still
                        // sent to the bridge at the end.
                        filteredOrders = new List<RowData>();
                        break;
                }

                // These bridge updates use the unfiltered input and the global order list, so the
                // mode filter above does not apply to them. They are queued to the UI thread and
                // may run after this method returns.
                UpdateBrowserAllSymbolsTradeOrders();
                UpdateBrowserAllTradeOrders(orders);

                // Runs before the loop. The loop then looks up each annotation by name and adds it
                // to chart1 only when no annotation of that name is found.
                DeleteOrderAnnotations();

                // Read once and shared by every order's brief text and view model in this pass.
                int currentShares = GetCurrentPosition();
                Dictionary<string, DrawTradeOrderViewModel> orderModels = new Dictionary<string, DrawTradeOrderViewModel>();
                foreach (CyleNia.MiscSupport.RowData order in filteredOrders)
                {
                    string status = order.GetAsString("Status", "");

                    // The comparison is exact and case-sensitive, unlike
                    // GetDrawTradeOrderViewModels, which ignores case.
                    if (status == "Canceled" || status == "Rejected")
                    {
                        continue;
                    }

                    // Filled orders get a full-width line that cannot be moved or selected and no
                    // right-margin handle. Any other status is treated as still adjustable.
                    bool isFilled = status == "Filled";
                    bool isNotFilled = !isFilled;

                    double stopPrice = order.GetAsDouble("StopPrice", 0);
                    // Fractional share counts are truncated by the int cast, for example 150.7
                    // becomes 150.
                    int shares = (int)order.GetAsDouble("Shares", 0);
                    double limitPrice = order.GetAsDouble("LimitPrice", 0);

                    // A positive stop price wins over the limit price; for example, stop 12.5 with
                    // limit 12.4 gives 12.5. A market order with both at 0 gives 0, so its view
                    // model is still built but no chart line is drawn below.
                    double orderPrice = stopPrice > 0 ? stopPrice : limitPrice;

                    string orderId = order.GetAsString("LocalOrderId", "");

                    // Skips the order the user is currently dragging, so this redraw does not
                    // reposition its line. An empty id never matches.
                    if (orderId != "" && orderId == _orderCurrentlyBeingMoved)
                    {
                        continue;
                    }

                    // Only an explicit false makes the order short; a missing Buy value counts as
                    // long.
                    bool? isBuy = order.GetAsBool("Buy");
                    bool isLong = true;
                    if (isBuy.HasValue && !isBuy.Value)
                    {
                        isLong = false;
                    }

                    Color orderColor = GetOrderLineColor(status, isLong, order);
                    string accountName = order.GetAsString("Account", "");
                    TradePositionInfo positionInfo = GetTradePositionInfo(_symbol, accountName);
                    string ocaGroup = order.GetAsString("OcaGroup", "");
                    string tradeType = order.GetAsString("TradeType", "");
                    // Matched by DisplayName; with no match the model's AccountName is null.
                    ChartTradeAccount account = GuiEnvironment.ChartTradeAccounts.FirstOrDefault(x => x.DisplayName == accountName);

                    // The model is built only for the browser interface, while the annotations
                    // below are built in both cases.
                    if (_useBrowserInterface)
                    {
                        // Unlike GetDrawTradeOrderViewModels, which uses Name, this model carries
                        // the account's PrivacyName.
                        DrawTradeOrderViewModel model = new DrawTradeOrderViewModel
                        {
                            Id = orderId,
                            AccountName = account?.PrivacyName,
                            Color = orderColor,
                            Price = orderPrice,
                            EntryTime = order.GetAsDateTime("EntryTime") ?? order.GetAsDateTime("Created"),
                            EntryPrice = positionInfo?.EntryPrice ?? 0,
                            PositionInfoShares = positionInfo?.Shares ?? 0,
                            Shares = shares,
                            AllowMoving = isNotFilled,
                            IsLong = isLong,
                            IsEntryOrder = order.GetAsBool("IsEntryOrder"),
                            StatusText = status,
                            StopPrice = stopPrice,
                            LimitPrice = limitPrice,
                            OcaGroup = ocaGroup,
                            TradeType = tradeType,
                            Symbol = order.GetSymbol(),
                            CurrentShares = currentShares
                        };

                        // For a repeated order id the later row replaces the earlier one. All rows
                        // with an empty id share the key "".
                        if (orderModels.ContainsKey(orderId))
                        {
                            orderModels[orderId] = model;
                        }
                        else
                        {
                            orderModels.Add(orderId, model);
                        }
                    }

                    // The buy image's size is used for both buy and sell handles.
                    int imageWidth = Properties.Resources.right_margin_buy1.Width;
                    int imageHeight = Properties.Resources.right_margin_buy1.Height;

                    if (orderPrice > 0)
                    {
                        // Converts the handle's pixel width, and below a one-pixel step, into
                        // X-axis units so the line can stop short of the handle.
                        double relativeXImageDistance = GetAxisDistance(imageWidth, _chartArea.AxisX);

                        double relativeXCharacterDistance = GetAxisDistance(1, _chartArea.AxisX);

                        RowDataHorizontalLineAnnotation orderLine = null;

                        // Reuses a line already tied to this order's OrderId if one exists;
                        // otherwise a new line is built from the row.
                        Annotation orderAnnotation = GetAnnotation(order, "OrderId");
                        if (orderAnnotation != null && orderAnnotation is RowDataHorizontalLineAnnotation)
                        {
                            orderLine = (RowDataHorizontalLineAnnotation)orderAnnotation;
                        }

                        if (orderLine == null)
                        {
                            orderLine = new RowDataHorizontalLineAnnotation(order);
                        }

                        // The prefix, role and order id make each of an order's annotations
                        // unique, so a later redraw can find it again by name.
                        string imageAnnotationName = ORDER_ANNOTATION_PREFIX + "_right_margin_image_" + orderId;
                        Annotation annotation = GetAnnotation(imageAnnotationName);
                        ImageAnnotation imageAnnotation = null;
                        if (annotation != null)
                        {
                            // This is a direct cast, so an annotation of another type under this
                            // name would throw into the catch.
                            imageAnnotation = (ImageAnnotation)annotation;

                        }
                        if (imageAnnotation == null)
                        {
                            imageAnnotation = new ImageAnnotation();
                        }

                        string textAnnotationName = ORDER_ANNOTATION_PREFIX + "_text_" + orderId;
                        annotation = GetAnnotation(textAnnotationName);
                        TextAnnotation textAnnotation = null;
                        if (annotation != null)
                        {
                            textAnnotation = (TextAnnotation)annotation;

                        }
                        if (textAnnotation == null)
                        {
                            textAnnotation = new TextAnnotation();
                        }

                        string textChangingAnnotationName = ORDER_ANNOTATION_PREFIX + "_textchanging_" + orderId;
                        annotation = GetAnnotation(textChangingAnnotationName);
                        TextAnnotation textChangingAnnotation = null;
                        if (annotation != null)
                        {
                            textChangingAnnotation = (TextAnnotation)annotation;
                        }
                        if (textChangingAnnotation == null)
                        {
                            textChangingAnnotation = new TextAnnotation();
                        }

                        string briefDescription = GetOrderDescription(status, stopPrice, limitPrice, shares, orderId, isLong, order);

                        // Places the line at orderPrice. Its AnchorY then decides, through
                        // DrawingOnToolbar, whether the line is hidden because it falls in the
                        // toolbar area.
                        AddLineForTrade(order, orderPrice, orderColor, orderLine, ChartDashStyle.Solid, ORDER_ANNOTATION_LINEWIDTH, relativeXImageDistance);

                        orderLine.Visible = !DrawingOnToolbar(orderLine.AnchorY);

                        // With AnchorX set to NaN, X and Width alone place the line, starting at
                        // the left edge of the visible X range.
                        orderLine.AnchorX = double.NaN;
                        orderLine.X = _chartArea.AxisX.Minimum;
                        if (isNotFilled)
                        {
                            // An adjustable order stops short of the right edge, leaving the
                            // handle's width plus three one-pixel steps for the margin image. A
                            // filled order spans the whole visible range.
                            orderLine.Width = _chartArea.AxisX.Maximum - _chartArea.AxisX.Minimum - relativeXImageDistance - relativeXCharacterDistance * 3;
                        }
                        else
                        {
                            orderLine.Width = _chartArea.AxisX.Maximum - _chartArea.AxisX.Minimum;
                        }

                        orderLine.ClipToChartArea = _chartArea.Name;

                        orderLine.RightEdgeAnnotation = imageAnnotation;
                        // The handle shows only for adjustable orders, and it is hidden further
                        // below whenever the line itself is hidden.
                        orderLine.RightEdgeAnnotation.Visible = isNotFilled;
                        orderLine.RightEdgeAnnotation.Tag = ORDER_ANNOTATION_PREFIX;
                        orderLine.RightEdgeAnnotation.Name = imageAnnotationName;
                        orderLine.RightEdgeAnnotation.Image = isLong ? "RIGHT_MARGIN_BUY_LIGHT" : "RIGHT_MARGIN_SELL_LIGHT";
                        orderLine.RightEdgeAnnotation.AxisX = _chartArea.AxisX;
                        orderLine.RightEdgeAnnotation.AxisY = _chartArea.AxisY2;
                        // Right-aligns the handle: its left edge sits one handle width before the
                        // axis maximum.
                        orderLine.RightEdgeAnnotation.X = _chartArea.AxisX.Maximum - relativeXImageDistance;
                        orderLine.RightEdgeAnnotation.Height = GetAxisDistance(imageHeight, _chartArea.AxisY2);
                        orderLine.RightEdgeAnnotation.Width = GetAxisDistance(imageWidth, _chartArea.AxisX);
                        orderLine.RightEdgeAnnotation.IsSizeAlwaysRelative = false;
                        if (!orderLine.Visible)
                        {
                            orderLine.RightEdgeAnnotation.Visible = false;
                        }
                        orderLine.RightEdgeAnnotation.Y = GetImageYLocation(orderPrice, -2, -ORDER_ANNOTATION_LINEWIDTH + 1);//decrement x a tad
                        orderLine.RightEdgeAnnotation.ClipToChartArea = _chartArea.Name;

                        // Adds the handle only when no annotation of that name is on the chart, so
                        // repeated redraws do not stack duplicates.
                        if (chart1.Annotations.Where(x => x.Name == imageAnnotationName).Count() == 0)
                        {
                            chart1.Annotations.Add(orderLine.RightEdgeAnnotation);
                        }

                        //StatusText
                        orderLine.TextDescription = textAnnotation;
                        orderLine.TextDescription.Name = textAnnotationName;
                        orderLine.TextDescription.Tag = ORDER_ANNOTATION_PREFIX;
                        orderLine.TextDescription.AxisX = _chartArea.AxisX;
                        orderLine.TextDescription.AxisY = _chartArea.AxisY2;
                        orderLine.TextDescription.X = _chartArea.AxisX.Minimum;
                        orderLine.TextDescription.ForeColor = orderColor;
                        // A bold font is derived from the annotation's current font on each
                        // redraw.
                        orderLine.TextDescription.Font = new Font(orderLine.TextDescription.Font, FontStyle.Bold);
                        // The text is measured right after it is set, and that size both places it
                        // above the line and offsets the profit text to its right.
                        orderLine.TextDescription.Text = GetBriefOrderDescription(status, currentShares, stopPrice, limitPrice, shares, orderId, isLong, order);
                        SizeF textSize = MeasureChartText(orderLine.TextDescription.Text, orderLine.TextDescription.Font);
                        // Places the text's Y so the whole label sits just above the line; see
                        // GetYForAboveLine.
                        orderLine.TextDescription.Y = GetYForAboveLine(textSize, orderPrice, _chartArea.AxisY2, ORDER_ANNOTATION_LINEWIDTH);
                        orderLine.TextDescription.ClipToChartArea = _chartArea.Name;
                        // The text is hidden when the line is hidden, and also on its own when the
                        // text's Y falls in the toolbar area.
                        if (orderLine.Visible)
                        {
                            orderLine.TextDescription.Visible = !DrawingOnToolbar(orderLine.TextDescription.Y);
                        }
                        else
                        {
                            orderLine.TextDescription.Visible = false;
                        }

                        if (chart1.Annotations.Where(x => x.Name == textAnnotationName).Count() == 0)
                        {
                            chart1.Annotations.Add(orderLine.TextDescription);
                        }


                        //OrderProfit
                        orderLine.OrderProfitAnnotation = textChangingAnnotation;
                        orderLine.OrderProfitAnnotation.Name = textChangingAnnotationName;
                        orderLine.OrderProfitAnnotation.Tag = ORDER_ANNOTATION_PREFIX;
                        orderLine.OrderProfitAnnotation.AxisX = _chartArea.AxisX;
                        orderLine.OrderProfitAnnotation.AxisY = _chartArea.AxisY2;
                        orderLine.OrderProfitAnnotation.ForeColor = orderColor;
                        orderLine.OrderProfitAnnotation.Font = new Font(orderLine.OrderProfitAnnotation.Font, FontStyle.Bold);
                        orderLine.OrderProfitAnnotation.X = _chartArea.AxisX.Minimum;
                        // Cleared first, so without position info the profit annotation stays
                        // empty at the left edge.
                        orderLine.OrderProfitAnnotation.Text = "";
                        orderLine.OrderProfitAnnotation.ClipToChartArea = _chartArea.Name;
                        if (positionInfo != null)
                        {
                            FormatOrderProfitAnnotation(orderPrice, positionInfo, orderLine.OrderProfitAnnotation, status, isLong);

                            // Puts the profit text directly after the status text: its X is the
                            // text's X plus the text's pixel width converted to axis units, on the
                            // same Y.
                            double xVal = GetAxisDistance(textSize.Width, _chartArea.AxisX);

                            orderLine.OrderProfitAnnotation.X = orderLine.TextDescription.X + xVal;
                            orderLine.OrderProfitAnnotation.Y = orderLine.TextDescription.Y;

                            if (orderLine.Visible)
                            {
                                orderLine.OrderProfitAnnotation.Visible = !DrawingOnToolbar(orderLine.OrderProfitAnnotation.Y);
                            }
                            else
                            {
                                orderLine.OrderProfitAnnotation.Visible = false;
                            }
                        }

                        // Read from the XML config for each order. When VALUE is 1 the profit
                        // annotation is not added to the chart, though it is still built and
                        // recorded below.
                        bool hideProfit = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "CHARTS"), "HIDE_ORDER_PROFIT"), "VALUE", 0) == 1;

                        if (chart1.Annotations.Where(x => x.Name == textChangingAnnotationName).Count() == 0 && !hideProfit)
                        {
                            chart1.Annotations.Add(orderLine.OrderProfitAnnotation);
                        }


                        // Every order's line uses the "_stop_" role in its name, whatever its
                        // order type.
                        orderLine.Name = ORDER_ANNOTATION_PREFIX + "_stop_" + orderId;
                        orderLine.AllowMoving = isNotFilled;
                        orderLine.AllowSelecting = isNotFilled;
                        orderLine.Tag = ORDER_ANNOTATION_PREFIX;
                        orderLine.ToolTip = briefDescription;
                        // All four annotations map to the same id, so any one of them can be
                        // resolved back to its order.
                        _annotationOrderIds[orderLine] = orderId;
                        _annotationOrderIds[orderLine.TextDescription] = orderId;
                        _annotationOrderIds[orderLine.RightEdgeAnnotation] = orderId;
                        _annotationOrderIds[orderLine.OrderProfitAnnotation] = orderId;

                        if (chart1.Annotations.FindByName(orderLine.Name) == null)
                        {
                            chart1.Annotations.Add(orderLine);
                        }
                    }
                }

                // Sends the models collected above, which may be empty; nothing is sent when no
                // bridge is set.
                _chartJSBridgeExcuteScript?.ExecuteDrawTradeOrders(orderModels);
                ChartPerfLog.Log(this, "Charts: Draw order, order length = " + orderModels.Count);
            }
            catch (Exception ex)
            {
                // Any exception ends the pass; annotations added before it stay on the chart and
                // no models are sent.
                var stackTrace = ex.StackTrace;
            }
        }

        /// <summary>
        /// Sends view models for the global CurrentOrders list, not only this chart's input, to the
        /// browser. The work is queued through BeginInvokeIfRequired, so it runs on the form's UI
        /// thread.
        /// </summary>
        private void UpdateBrowserAllSymbolsTradeOrders()
        {
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                Dictionary<string, DrawTradeOrderViewModel> orderModels = GetDrawTradeOrderViewModels(GuiEnvironment.CurrentOrders);
                _chartJSBridgeExcuteScript?.ExecuteAllSymbolsTradeOrders(orderModels);
            });
        }

        /// <summary>
        /// Sends view models for exactly the rows passed in, before any mode filter, on the form's
        /// UI thread.
        /// </summary>
        private void UpdateBrowserAllTradeOrders(List<CyleNia.MiscSupport.RowData> orders)
        {
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                Dictionary<string, DrawTradeOrderViewModel> orderModels = GetDrawTradeOrderViewModels(orders);
                _chartJSBridgeExcuteScript?.ExecuteAllTradeOrders(orderModels);
            });
        }


        /// <summary>
        /// Builds a bridge view model for every order except canceled or rejected ones (case
        /// ignored) and rows without a LocalOrderId. Unlike DrawOrders, it applies no show-orders
        /// mode and does not skip the order being dragged. For a repeated id the last row wins.
        /// </summary>
        private Dictionary<string, DrawTradeOrderViewModel> GetDrawTradeOrderViewModels(List<CyleNia.MiscSupport.RowData> orders)
        {
            Dictionary<string, DrawTradeOrderViewModel> orderModels = new Dictionary<string, DrawTradeOrderViewModel>();
            int currentShares = GetCurrentPosition();
            foreach (RowData order in orders)
            {
                string status = order.GetAsString("Status", "");
                if (status.EqualsIgnoreCase("Canceled") || status.EqualsIgnoreCase("Rejected"))
                {
                    continue;
                }

                var orderId = order.GetAsString("LocalOrderId", "");
                if (string.IsNullOrEmpty(orderId))
                {
                    continue;
                }

                bool? isBuy = order.GetAsBool("Buy");
                bool isLong = true;
                if (isBuy.HasValue && !isBuy.Value)
                {
                    isLong = false;
                }
                Color orderColor = GetOrderLineColor(status, isLong, order);

                // Falls back to Created when there is no EntryTime value.
                DateTime? entryTime = order.GetAsDateTime("EntryTime") ?? order.GetAsDateTime("Created");

                bool isFilled = status.EqualsIgnoreCase("Filled");

                double stopPrice = order.GetAsDouble("StopPrice", 0);
                int shares = (int)order.GetAsDouble("Shares", 0);
                double limitPrice = order.GetAsDouble("LimitPrice", 0);

                // Same rule as DrawOrders: a positive stop price wins, otherwise the limit price
                // is used, and 0 means neither is set.
                double orderPrice = stopPrice > 0 ? stopPrice : limitPrice;

                string ocaGroup = order.GetAsString("OcaGroup", "");
                string tradeType = order.GetAsString("TradeType", "");
                string orderSource = order.GetAsString("Source", "");
                if (!string.IsNullOrEmpty(orderSource))
                {
                    TradeOrderSource source;
                    Enum.TryParse(orderSource, out source);
                }
                string accountName = order.GetAsString("Account", "");
                TradePositionInfo positionInfo = GetTradePositionInfo(_symbol, accountName);
                // Matched by DisplayName; the model carries the account's Name, or null when none
                // matches.
                ChartTradeAccount account = GuiEnvironment.ChartTradeAccounts.FirstOrDefault(x => x.DisplayName == accountName);

                DrawTradeOrderViewModel model = new DrawTradeOrderViewModel
                {
                    Id = orderId,
                    AccountName = account?.Name,
                    Color = orderColor,
                    Price = orderPrice,
                    EntryTime = entryTime,
                    EntryPrice = positionInfo?.EntryPrice ?? 0,
                    PositionInfoShares = positionInfo?.Shares ?? 0,
                    Shares = shares,
                    AllowMoving = !isFilled,
                    IsLong = isLong,
                    IsEntryOrder = order.GetAsBool("IsEntryOrder"),
                    StatusText = status,
                    StopPrice = stopPrice,
                    LimitPrice = limitPrice,
                    OcaGroup = ocaGroup,
                    TradeType = tradeType,
                    Symbol = order.GetSymbol(),
                    CurrentShares = currentShares
                };

                if (orderModels.ContainsKey(orderId))
                {
                    orderModels[orderId] = model;
                }
                else
                {
                    orderModels.Add(orderId, model);
                }
            }
            return orderModels;
        }

        /// <summary>
        /// Returns the axis value at which a label of the given size sits just above the line at
        /// value. Pixel Y grows downward, so the text height, the line width and one more pixel are
        /// subtracted. Example: value at pixel 200, text 14 high, line width 2 gives pixel 183,
        /// which is converted back to a value.
        /// </summary>
        private double GetYForAboveLine(SizeF textSize, double value, Axis axis, int lineWidth)
        {
            double ret = value;
            try
            {
                // Returns the raw value when there is no axis or its range is not yet set.
                if (axis == null || axis.Maximum == double.NaN || double.IsNaN(axis.Maximum) || axis.Minimum == double.NaN || double.IsNaN(axis.Minimum))
                { return ret; }

                double max = axis.Maximum;
                double min = axis.Minimum;

                double maxPixelPosition = axis.ValueToPixelPosition(max);
                double minPixelPosition = axis.ValueToPixelPosition(min);
                double valuePixelPosition = axis.ValueToPixelPosition(value) - textSize.Height - lineWidth - 1;

                // On a normal vertical axis the maximum maps to the smaller pixel. A label that
                // would rise above the top is clamped to the maximum, and one below the bottom to
                // the minimum.
                if (valuePixelPosition < maxPixelPosition)
                {
                    ret = max;
                }
                else if (valuePixelPosition > minPixelPosition)
                {
                    ret = min;
                }
                else
                {
                    ret = axis.PixelPositionToValue(valuePixelPosition);
                }
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// Builds the on-chart label: an optional role prefix, then the side, then the price part.
        /// Example: a non-entry buy stop at 10.5 for 100 shares while the position is -100 gives
        /// "CLOSING ORDER BUY STOP @ 10.5". A non-entry order that does not match the position size
        /// is REDUCING. An entry order, or one with no IsEntryOrder value, is OPENING only when the
        /// position is flat; otherwise it gets no prefix. With neither price positive the result is
        /// an empty string.
        /// </summary>
        private string GetBriefOrderDescription(string status, int currentShares, double stopPrice, double limitPrice, int shares, string orderId, bool buy, RowData orderData, double? changedTo = null)
        {

            bool? isEntry = orderData.GetAsBool("IsEntryOrder");
            string tradeText = "";
            if (isEntry != null && isEntry == false && Math.Abs(currentShares) == shares)
            {
                tradeText = "CLOSING ORDER ";
            }
            else if (isEntry != null && isEntry == false && Math.Abs(currentShares) != shares)
            {
                tradeText = "REDUCING ORDER ";
            }
            else if (currentShares == 0)
            {
                tradeText = "OPENING ORDER ";
            }

            if (buy)
            {
                tradeText += "BUY ";
            }
            else
            {
                tradeText += "SELL ";
            }

            string desc = "";
            if (stopPrice > 0)
            {
                if (limitPrice > 0)
                {
                    desc = tradeText + "STOP @ " + stopPrice.ToString() + " LIMIT @ " + limitPrice.ToString();
                }
                else
                {
                    // A stop-limit order ignores changedTo. For a single stop or limit, changedTo
                    // replaces the stored price and is formatted with GetPriceFormat, while stored
                    // prices use the default ToString.
                    if (changedTo.HasValue)
                    {
                        desc = tradeText + "STOP @ " + changedTo.Value.ToString(GetPriceFormat(changedTo.Value));
                    }
                    else
                    {
                        desc = tradeText + "STOP @ " + stopPrice.ToString();
                    }
                }
            }
            else if (limitPrice > 0)
            {
                if (changedTo.HasValue)
                {
                    desc = tradeText + "LIMIT @ " + changedTo.Value.ToString(GetPriceFormat(changedTo.Value));
                }
                else
                {
                    desc = tradeText + "LIMIT @ " + limitPrice.ToString();
                }
            }

            return desc;
        }

        /// <summary>
        /// Builds the line's tooltip from the prices, side, shares, status and id. Example: stop 10
        /// and limit 9.9 on a 100-share buy gives "Stop Limit order to Buy 100 shrs at stop 10
        /// w/limit 9.9 (status, orderid: id)". With both prices at 0 the type is Market and no
        /// price part is appended.
        /// </summary>
        private string GetOrderDescription(string status, double stopPrice, double limitPrice, int shares, string orderId, bool buy, RowData orderData)
        {
            string type = "";
            if (stopPrice > 0)
            {
                if (limitPrice > 0)
                {
                    type = "Stop Limit";
                }
                else
                {
                    type = "Stop";
                }
            }
            else if (limitPrice > 0)
            {
                type = "Limit";
            }
            else
            {
                type = "Market";
            }

            string direction = "";
            if (buy)
            {
                direction = "Buy";
            }
            else
            {
                direction = "Sell";
            }

            string desc = type + " order to " + direction + " " + shares.ToString() + " shrs";

            if (stopPrice > 0)
            {
                desc = desc + " at stop " + stopPrice.ToString();
            }
            if (limitPrice > 0)
            {
                desc = desc + " w/limit " + limitPrice.ToString();
            }

            desc = desc + " (" + status + ", orderid: " + orderId + ")";
            return desc;
        }

        /// <summary>
        /// Sends this chart's fills to the browser list. The shared list is cleared first, so when
        /// executions are hidden an empty list is sent to the bridge; in primitive mode nothing is
        /// sent. Fills with no IsBuy value land in neither side and are not drawn. Buy bars are
        /// drawn before sell bars, and the list is sent once after both loops.
        /// </summary>
        private void DrawExecutions(List<RowData> executions)
        {
            _browserOrderExecutions.Clear();

            if (PrimitiveMode) { return; }

            if (!_showExecutions)
            {
                _chartJSBridgeExcuteScript?.ExecuteDrawOrderExecution(_browserOrderExecutions);
                return;
            }

            List<CyleNia.MiscSupport.RowData> buys = executions.ToList().Where(x => x.GetAsBool("IsBuy").HasValue && x.GetAsBool("IsBuy").Value).ToList();
            List<CyleNia.MiscSupport.RowData> sells = executions.ToList().Where(x => x.GetAsBool("IsBuy").HasValue && !x.GetAsBool("IsBuy").Value).ToList();

            Dictionary<DateTime, List<CyleNia.MiscSupport.RowData>> buyExecutionsByBar = GetExecutionsByBar(buys);
            foreach (DateTime dt in buyExecutionsByBar.Keys)
            {
                DrawExecutionsForBar(dt, buyExecutionsByBar[dt]);
            }

            Dictionary<DateTime, List<CyleNia.MiscSupport.RowData>> sellExecutionsByBar = GetExecutionsByBar(sells);
            foreach (DateTime dt in sellExecutionsByBar.Keys)
            {
                DrawExecutionsForBar(dt, sellExecutionsByBar[dt]);
            }

            _chartJSBridgeExcuteScript?.ExecuteDrawOrderExecution(_browserOrderExecutions);
        }

        /// <summary>
        /// Groups fills by the start time of the bar they fall in, keeping row order within each
        /// bar. Fills without a FillTime are dropped. For intraday timeframes the bar is counted in
        /// whole timeframe steps from market open. Example: open 9:30, fill 10:07, 5-minute bars
        /// gives 37 minutes, bar 7, key 10:05. Otherwise the key is midnight of the fill date.
        /// </summary>
        private Dictionary<DateTime, List<CyleNia.MiscSupport.RowData>> GetExecutionsByBar(List<CyleNia.MiscSupport.RowData> executions)
        {
            Dictionary<DateTime, List<CyleNia.MiscSupport.RowData>> executionsByBar = new Dictionary<DateTime, List<CyleNia.MiscSupport.RowData>>();
            // Iterates a copy made by ToList, so the loop does not walk the caller's list
            // directly.
            foreach (CyleNia.MiscSupport.RowData execution in executions.ToList())
            {
                DateTime? fillTime = execution.GetAsDateTime("FillTime");
                if (fillTime.HasValue)
                {
                    DateTime marketOpenTime = GuiEnvironment.GetMarketOpenLocalTime(fillTime);
                    TimeSpan startsFromMarketOpenSpan = fillTime.Value - marketOpenTime;
                    int minFromMarketOpen = (int)startsFromMarketOpenSpan.TotalMinutes;
                    DateTime barTime = fillTime.Value.Date;
                    if (TimeframeIntraday())
                    {
                        // Integer division truncates toward zero. A fill two minutes before open
                        // gives -2 / 5 = 0, so it is keyed to the opening bar rather than an
                        // earlier one.
                        int barNumber = minFromMarketOpen / ChartTimeframe.Minutes();
                        barTime = marketOpenTime.AddMinutes(barNumber * ChartTimeframe.Minutes());
                    }

                    List<CyleNia.MiscSupport.RowData> barExecutions = new List<RowData>();
                    if (executionsByBar.ContainsKey(barTime))
                    {
                        barExecutions = executionsByBar[barTime];
                    }

                    barExecutions.Add(execution);
                    // Writes the list back under its key; for a bar seen before this is the same
                    // list, already extended.
                    executionsByBar[barTime] = barExecutions;
                }
            }
            return executionsByBar;
        }
        #endregion
    }
}
