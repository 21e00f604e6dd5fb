/*
 * Turns trade and execution data into chart overlays: markers for order fills, horizontal lines
 * for entry, stop and target levels, and shaded profit and loss backgrounds with dollar labels. It
 * also handles mouse-move hover state for the chart. Fill markers are drawn either as native chart
 * ImageAnnotations or queued as view models for the browser interface. The trade backgrounds go
 * through two BackgroundSeries objects, one for AI trades and one for smart-risk trades. These
 * must be created by SetupTradeBackgroundSeries before DrawTradeBackground runs. Drawing methods
 * reuse existing annotations by tooltip or name, so repeated calls update the chart rather than
 * stacking duplicates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Forms.DataVisualization.Charting.ChartTypes;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;
using CyleNia.TIProGUI.Properties;
using System.Collections.Concurrent;

namespace CyleNia.TIProGUI
{
    public partial class Charts : IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {
        /// <summary>
        /// Draws one marker for all fills grouped on a single bar. It is placed at the average fill
        /// price, with a tooltip listing every fill on its own line.
        /// </summary>
        private void DrawExecutionsForBar(DateTime barDateTime, List<RowData> executions)
        {
            try
            {
                // An empty list makes Average throw, and the catch at the end absorbs it, so
                // nothing is drawn.
                var averagePrice = executions.Average(x => x.GetAsDouble("Price", 0));
                // The buy or sell side comes from the first execution only, and every fill in the
                // group is labelled and drawn as that side.
                var buy = executions[0].GetAsBool("IsBuy");
                var priceKey = "Bought";

                // Only an explicit false switches the label to "Sold".
                if (buy != null && buy.Value == false)
                {
                    priceKey = "Sold";
                }

                List<string> executionIds = new List<string>();
                List<string> accounts = new List<string>();

                string toolTip = "";
                // The separator starts empty and becomes a newline after the first fill, so the
                // lines are joined without a leading blank line.
                string space = "";
                string symbol = "";

                foreach (var execution in executions)
                {
                    var account = execution.GetAsString("Account", "");
                    var executionId = execution.GetAsString("ExecId", "");

                    var price = execution.GetAsDouble("Price", 0);
                    var shares = (int)execution.GetAsDouble("Shares", 0);
                    var executionTime = execution.GetAsDateTime("FillTime");
                    // Overwritten on each pass, so the symbol of the last execution is the one
                    // sent to the browser.
                    symbol = CommonAlertFields.GetSymbol(execution, "");
                    // Fills entered by "Money Machine" (compared without regard to case) get an
                    // "MM " prefix on their tooltip line.
                    var moneyMachine = execution.GetAsString("EntryMethod", "").EqualsIgnoreCase("Money Machine");
                    toolTip += space;

                    if (moneyMachine)
                    {
                        toolTip += "MM ";
                    }
                    // "hh" gives the hour on a 12-hour clock, and the tooltip omits the date.
                    toolTip += priceKey + " " + shares + " at $" + price + " at " + executionTime.Value.ToString("hh:mm:ss");
                    space = Environment.NewLine;
                    accounts.Add(account);
                    executionIds.Add(executionId);
                }

                // Two x positions are computed. The native chart uses the current x value, while
                // the browser model receives the x value looked up from the initial data points.
                var xValue = GetCurrentXValue(barDateTime.ToTimeT());
                var initialPointXValue = GetCurrentXValueFromInitialDataPoints(barDateTime.ToTimeT());

                // The branch below treats a result of -1 as "no position", and in that case no
                // native annotation is drawn.
                var yValue = GetAiArrowYPosition(xValue, averagePrice, buy.Value);
                var imageName = GetNamedImageForHistoricalAiTrade(
                    buy.Value,
                    xValue,
                    averagePrice,
                    true,
                    "EXECUTION");

                // In browser mode the marker is only queued in _browserOrderExecutions, and the
                // yValue check does not apply.
                if (_useBrowserInterface)
                {
                    _browserOrderExecutions.Add(new DrawOrderExecutionViewModel
                    {
                        Tooltip = toolTip,
                        Image = imageName,
                        Symbol = symbol,
                        AveragePrice = averagePrice,
                        ExactEntryX = initialPointXValue,
                        Accounts = accounts,
                        ExecutionIds = executionIds
                    });
                }
                else if (yValue != -1)
                {
                    // An existing image annotation with the same tooltip is reused, so redrawing
                    // the same group of fills moves that marker instead of adding a second one.
                    var matchingAnnotations = chart1.Annotations.ToList()
                        .Where(y => y.ToolTip == toolTip)
                        .OfType<ImageAnnotation>()
                        .ToList();

                    // The name joins the prefix, x and average price with no separator. For
                    // example, x 12 and price 5.5 give the prefix followed by "125.5".
                    ImageAnnotation executionArrow = new ImageAnnotation
                    {
                        Name = EXECUTION_ANNOTATION_PREFIX + xValue.ToString() + averagePrice.ToString()
                    };

                    if (matchingAnnotations.Count > 0)
                    {
                        executionArrow = matchingAnnotations.First();
                    }

                    // Every execution image is sized from the sell_pointing_left resource,
                    // whichever image name was chosen.
                    var imageWidthPixels = Resources.sell_pointing_left.Width;

                    executionArrow.Image = imageName;
                    executionArrow.AxisX = _chartArea.AxisX;
                    executionArrow.AxisY = _chartArea.AxisY2;
                    executionArrow.X = GetAiArrowXPosition(executionArrow.Image, xValue, imageWidthPixels);
                    executionArrow.Y = yValue;
                    executionArrow.ToolTip = toolTip;
                    // Pixel sizes are converted to axis units, because IsSizeAlwaysRelative is
                    // false and the size is read in axis coordinates.
                    executionArrow.Width = GetAxisDistance(Resources.sell_pointing_left.Width, _chartArea.AxisX);
                    executionArrow.Height = GetAxisDistance(Resources.sell_pointing_left.Height, _chartArea.AxisY2);
                    executionArrow.IsSizeAlwaysRelative = false;
                    executionArrow.ClipToChartArea = _chartArea.Name;

                    // A new arrow is added only when no annotation with its name is already on the
                    // chart. A reused arrow is already in the collection.
                    if (chart1.Annotations.FindByName(executionArrow.Name) == null)
                    {
                        chart1.Annotations.Add(executionArrow);
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is discarded, so a bad row leaves no marker and the caller carries
                // on.
                _ = e.StackTrace;
            }
        }

        /// <summary>
        /// Draws a fixed 10x10 pixel marker for a single fill, centered on its bar and price. The
        /// image is chosen by side.
        /// </summary>
        private void DrawExecution(RowData execution)
        {
            try
            {
                var buy = execution.GetAsBool("IsBuy");
                var priceKey = "Bought";

                if (buy != null && buy.Value == false)
                {
                    priceKey = "Sold";
                }

                var executionId = execution.GetAsString("ExecId", "");
                var price = execution.GetAsDouble("Price", 0);
                var shares = (int)execution.GetAsDouble("Shares", 0);
                var executionTime = execution.GetAsDateTime("FillTime");

                // A fill with no FillTime is skipped entirely.
                if (executionTime != null)
                {
                    // This tooltip includes the full date and execution id. It also serves as the
                    // key for finding an earlier marker for the same fill.
                    var toolTip = priceKey + " " + shares + " at $" + price + " at " + executionTime.Value.ToString("yyyy-MM-dd hh:mm:ss") + " exec id: " + executionId;

                    var xValue = GetCurrentXValue(executionTime.Value.ToTimeT());
                    var yValue = GetAiArrowYPosition(xValue, price, buy.Value);

                    if (yValue != -1)
                    {
                        var width = 10;
                        var height = 10;

                        var matchingAnnotations = chart1.Annotations.ToList()
                            .Where(y => y.ToolTip == toolTip)
                            .OfType<ImageAnnotation>()
                            .ToList();

                        ImageAnnotation executionArrow = new ImageAnnotation();

                        if (matchingAnnotations.Count > 0)
                        {
                            executionArrow = matchingAnnotations.First();
                        }

                        executionArrow.Image = (buy.Value ? "EXECUTION_BUY" : "EXECUTION_SELL");
                        executionArrow.AxisX = _chartArea.AxisX;
                        executionArrow.AxisY = _chartArea.AxisY2;
                        // Half the marker's axis width is subtracted so the marker centers on the
                        // bar. For example, if 10 px equals 0.4 x-units, X becomes xValue minus
                        // 0.2.
                        executionArrow.X = xValue - GetAxisDistance(width, _chartArea.AxisX) / 2;
                        // Half the height is added because the annotation hangs down from Y, which
                        // centers the marker vertically on the price.
                        executionArrow.Y = yValue + GetAxisDistance(height, _chartArea.AxisY2) / 2;
                        executionArrow.ToolTip = toolTip;
                        executionArrow.Width = GetAxisDistance(width, _chartArea.AxisX);
                        executionArrow.Height = GetAxisDistance(height, _chartArea.AxisY2);
                        executionArrow.IsSizeAlwaysRelative = false;
                        executionArrow.ClipToChartArea = _chartArea.Name;

                        // This is a reference check, which is enough because a reused annotation
                        // came from this same collection.
                        if (!chart1.Annotations.Contains(executionArrow))
                        {
                            chart1.Annotations.Add(executionArrow);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _ = e.StackTrace;
            }
        }

        /// <summary>
        /// Returns the rendered pixel width of the label text in the label's own font.
        /// </summary>
        private double GetTextPixelWidth(YAxisLabelAnnotation annotation)
        {
            return MeasureChartText(annotation.Text, annotation.Font).Width;
        }

        private string GetStopPriceLabelDisplay(double stopPrice)
        {
            // The number is formatted with the price format chosen for this price, followed by the
            // "STP" tag.
            return stopPrice.ToString(GetPriceFormat(stopPrice)) + " STP";
        }

        private string GetEntryPriceLabelDisplay(double entryPrice)
        {
            // Later checks override earlier ones, so the precedence is AI (when IS_AI_TRADE is set
            // and _showAiTrades is on), then B+, then OM, and AI by default. For example,
            // FROM_OM=1 with IS_TRADE=1 gives "B+".
            var type = "AI";

            if (_tradeData != null)
            {
                if (_tradeData.GetAsInt("FROM_OM", null, 0) == 1)
                {
                    type = "OM";
                }

                if (_tradeData.GetAsInt("IS_TRADE", null, 0) == 1)
                {
                    type = "B+";
                }

                if (_tradeData.GetAsInt("IS_AI_TRADE", null, 0) == 1 && _showAiTrades)
                {
                    type = "AI";
                }
            }

            return entryPrice.ToString(GetPriceFormat(entryPrice)) + " " + type;
        }

        private string GetTargetPriceLabelDisplay(double targetPrice)
        {
            return targetPrice.ToString(GetPriceFormat(targetPrice)) + " TGT";
        }

        private void HideTrade()
        {
            _stopPriceLine.Visible = false;
            _stopPriceAnnotation.Visible = false;
            _targetPriceLine.Visible = false;
            _targetPriceAnnotation.Visible = false;
            _entryPriceLine.Visible = false;
            _entryPriceAnnotation.Visible = false;
        }

        /// <summary>
        /// A zero value counts as missing, so EntryPrice is used first, then AverageCost, and 0
        /// when neither is set.
        /// </summary>
        private double GetEntryPrice(RowData rowData)
        {
            if (rowData.GetAsDouble("EntryPrice", 0) != 0f)
                return rowData.GetAsDouble("EntryPrice", 0);

            if (rowData.GetAsDouble("AverageCost", 0) != 0f)
                return rowData.GetAsDouble("AverageCost", 0);

            return 0;
        }

        private double GetTargetPrice(RowData rowData)
        {
            if (rowData.GetAsDouble("TargetPrice", 0) != 0f)
                return rowData.GetAsDouble("TargetPrice", 0);
            return 0;
        }

        /// <summary>
        /// Same zero-as-missing rule: StopPrice, then StopLossPrice, then 0.
        /// </summary>
        private double GetStopPrice(RowData rowData)
        {
            if (rowData.GetAsDouble("StopPrice", 0) != 0f)
                return rowData.GetAsDouble("StopPrice", 0);
            if (rowData.GetAsDouble("StopLossPrice", 0) != 0f)
                return rowData.GetAsDouble("StopLossPrice", 0);
            return 0;
        }

        /// <summary>
        /// Configures a horizontal level line to span the trade's lifetime on the x axis at the
        /// given price level. The line becomes infinite when no start time is known.
        /// </summary>
        private void AddLineForTrade(
            RowData tradeData,
            double level,
            Color color,
            HorizontalLineAnnotation line,
            ChartDashStyle dashStyle = ChartDashStyle.Solid,
            int lineWidth = 1,
            double rightHandBorderMargin = 0)
        {
            var createdPriorToConnection = tradeData.GetAsBool("CreatedPriorToConnection");
            var entryTime = tradeData.GetAsDateTime("EntryTime");
            
            // Without an EntryTime, the row's Created time is used as the start.
            if (entryTime == null)
            {
                entryTime = tradeData.GetAsDateTime("Created");
            }
            // Trades created before the connection start at today's market open, replacing
            // whatever entry time was found.
            if (createdPriorToConnection != null && createdPriorToConnection.Value == true)
            {
                entryTime = GuiEnvironment.GetMarketOpenLocalTime();
            }

            var exitTime = tradeData.GetAsDateTime("ExitTime");
            var isAiTrade = tradeData.GetAsInt("IS_AI_TRADE", 0) == 1;

            line.IsSizeAlwaysRelative = false;
            line.AxisX = _chartArea.AxisX;
            line.AxisY = _chartArea.AxisY2;
            line.LineDashStyle = dashStyle;

            if (entryTime != null)
            {
                // An entry time that maps to -1 is not on the chart, so the line is given zero
                // width instead of being hidden.
                if (GetXValue(entryTime.Value) == -1)
                {
                    line.Width = 0;
                    line.IsInfinitive = false;
                }
                else
                {
                    // By default the line runs to the right edge of the x axis.
                    var maximumXValue = _chartArea.AxisX.Maximum;

                    // AI trades with an exit extend to the market close of the exit day, while
                    // other exited trades stop at the exit bar.
                    if (exitTime != null && isAiTrade)
                    {
                        maximumXValue = GetXValue(GuiEnvironment.GetMarketCloseLocalTime(exitTime));
                    }
                    else if (exitTime != null)
                    {
                        maximumXValue = GetXValue(exitTime.Value);
                    }

                    // Anchoring half a bar before entry starts the line at the left edge of the
                    // entry bar. For example, entry x 10 and maximum 20 give AnchorX 9.5 and width
                    // 11.5.
                    line.AnchorX = GetXValue(entryTime.Value) - 0.5;
                    var width = maximumXValue - line.AnchorX + 1;
                    line.Width = width;
                    line.IsInfinitive = false;
                }
            }
            else
            {
                // With no start time, the line is anchored at the axis minimum and drawn as an
                // infinite line at the level.
                line.AnchorX = _chartArea.AxisX.Minimum;
                line.Y = level;
                line.IsInfinitive = true;
            }

            line.AnchorY = level;
            line.ClipToChartArea = _chartArea.Name;
            line.LineWidth = lineWidth;
            
            // Passing Color.Empty keeps the line's current color.
            if (color != Color.Empty)
            {
                line.LineColor = color;
            }

            line.Visible = true;
        }

        /// <summary>
        /// Creates the two background series, one for AI trades and one for smart-risk trades, and
        /// registers both halves of each in _extraSeries. This must run before any trade background
        /// is drawn.
        /// </summary>
        private void SetupTradeBackgroundSeries()
        {
            InitializeTradeSeries();

            _aiTradeGradient = new BackgroundSeries(isAiTrade: true, chartAreaName: _chartArea.Name);
            _smartRiskTradeGradient = new BackgroundSeries(isAiTrade: false, chartAreaName: _chartArea.Name);

            AddExtraSeries(_aiTradeGradient);
            AddExtraSeries(_smartRiskTradeGradient);
        }

        /// <summary>
        /// Fills in missing stop and target levels from the visible price axis, then routes to the
        /// AI or smart-risk drawing path.
        /// </summary>
        private void DrawTradeBackground(RowData rowData, bool isSmartStop = false)
        {
            if (PrimitiveMode)
                return;
            if (rowData == null)
                return;

            var isAiTrade = rowData.GetAsInt("IS_AI_TRADE", 0) == 1;
            var tradeEntryTime = rowData.GetAsDateTime("EntryTime");
            var tradeExitTime = rowData.GetAsDateTime("ExitTime");
            var entryPrice = rowData.GetAsDouble("EntryPrice", 0);
            var stopPrice = rowData.GetAsDouble("StopPrice", 0);
            var longTrade = true;

            try
            {
                // If IsLong holds something other than a bool, the cast throws and the method
                // returns without drawing anything.
                if (rowData.GetAsObject("IsLong") != null)
                {
                    longTrade = (bool)rowData.GetAsObject("IsLong");
                }
            }
            catch
            {
                return;
            }
            
            // A missing stop becomes the axis edge on the losing side: the minimum for longs and
            // the maximum for shorts.
            if (stopPrice == 0)
            {
                stopPrice = longTrade ? chart1.ChartAreas[0].AxisY2.Minimum : chart1.ChartAreas[0].AxisY2.Maximum;
            }

            var targetPrice = rowData.GetAsDouble("TargetPrice", 0);
            var useTargetFromPriceAction = targetPrice == 0;
            var adjustmentOriginForLogging = "";
            
            // A missing target becomes the axis edge on the winning side. The note explains to the
            // user that this is a placeholder.
            if (useTargetFromPriceAction)
            {
                targetPrice = longTrade ? chart1.ChartAreas[0].AxisY2.Maximum : chart1.ChartAreas[0].AxisY2.Minimum;
                adjustmentOriginForLogging = "Calculated by chart area." + Environment.NewLine + "Will adjust when a target is determined.";
            }

            var exitPrice = rowData.GetAsDouble("ExitPrice", 0);

            // No background is drawn without an entry time or without any price bars.
            if (!tradeEntryTime.HasValue)
                return;
            
            if (_priceSeries == null || _priceSeries.Points.Count <= 0)
                return;

            if (isAiTrade)
            {
                _aiTradeGradient.IsLong = longTrade;

                // A trade counts as exited with a gain only if it has an exit time and exited on
                // the profitable side. For example, a long entered at 10 and exited at 12
                // qualifies.
                var isExit = tradeExitTime.HasValue && (longTrade ? exitPrice > entryPrice : exitPrice < entryPrice);
                // Only when the target was a placeholder does a profitable exit price take its
                // place.
                var replaceTargetWithExitPrice = useTargetFromPriceAction & isExit;

                if (replaceTargetWithExitPrice)
                {
                    adjustmentOriginForLogging = "Calculated by exit Price.";
                }

                DrawAITrade(tradeEntryTime, tradeExitTime, entryPrice, stopPrice, replaceTargetWithExitPrice ? exitPrice : targetPrice, adjustmentOriginForLogging);
                return;
            }

            _smartRiskTradeGradient.IsLong = longTrade;
            DrawSmartRiskLevelTrade(entryPrice, stopPrice, targetPrice);
        }

        /// <summary>
        /// Smart-risk backgrounds are drawn only in the empty right margin past the last bar. For
        /// example, last x 99 and 5 margin bars give points at 100.2 through 104.2.
        /// </summary>
        private void DrawSmartRiskLevelTrade(double entryPrice, double stopPrice, double targetPrice)
        {
            var max = _priceSeries.Points.Max(x => x.XValue);
            var end = max + 1.2;
            var start = end + _numberOfRightMarginBars;

            for (double i = end; i < start; i++)
            {
                // Positions that already have background points are skipped, so repeated calls do
                // not duplicate points.
                if (!_smartRiskTradeGradient.TradeBackgroundHere(i))
                {
                    _smartRiskTradeGradient.AddProfitAndLossPoints(i, entryPrice, stopPrice, targetPrice);
                }
            }

            DrawSubtleProfitLossAnnotations(_smartRiskTradeGradient, entryPrice, stopPrice, targetPrice);
        }

        /// <summary>
        /// Walks every price bar and adds AI trade background points from the entry bar onward. It
        /// then builds the profit and loss labels.
        /// </summary>
        private void DrawAITrade(DateTime? entryTime, DateTime? exitTime, double entryPrice, double stopPrice, double targetPrice, string origin)
        {
            var alreadyExited = false;

            for (int i = 0; i < _priceSeries.Points.Count; i++)
            {
                TIDataPoint nextPoint = null;

                DataPoint point = _priceSeries.Points[i];

                if (!(point is TIDataPoint dataPoint))
                    continue;

                if (i + 1 < _priceSeries.Points.Count)
                {
                    nextPoint = _priceSeries.Points[i + 1] as TIDataPoint;
                }

                // When an exit is known, only bars on the exit's calendar day are shaded.
                if (exitTime != null && !SameDay(exitTime.Value, dataPoint.Start))
                    continue;

                // Bars before entry are skipped, but the bar whose span contains the entry time is
                // kept even if it started earlier.
                if (!DateTimeIsOnThisBar(dataPoint, nextPoint, entryTime.Value) && dataPoint.Start <= entryTime.Value)
                    continue;

                // The first bar after the exit flags the rest as exited and records that bar's
                // start time for the browser. The bar is matched by its rounded x value in the
                // initial points.
                if (!alreadyExited && exitTime != null && dataPoint.Start > exitTime)
                {
                    alreadyExited = true;
                    _browserExitStartTimeT = _initialTIDataPoints.FirstOrDefault(x => x.XValue == Math.Round(dataPoint.XValue))?.StartTimeT;
                }

                // Bars that already carry background are skipped.
                if (_aiTradeGradient.TradeBackgroundHere(dataPoint.XValue))
                    continue;
                
                // Post-market bars are never shaded.
                if (GuiEnvironment.IsPostMarket(dataPoint.Start))
                    continue;

                _aiTradeGradient.AddProfitAndLossPoints(dataPoint.XValue, entryPrice, stopPrice, targetPrice, alreadyExited);
            }

            DrawSubtleProfitLossAnnotations(_aiTradeGradient, entryPrice, stopPrice, targetPrice, origin);
        }

        /// <summary>
        /// Builds or updates the profit and loss rectangle labels for a background series and adds
        /// them to the chart the first time they are visible. For AI trades it also stores the
        /// stop, target, reward and risk for the browser.
        /// </summary>
        private void DrawSubtleProfitLossAnnotations(BackgroundSeries series, double entryPrice, double stopPrice, double targetPrice, string origin = "")
        {
            if (!series.NeedsAnnotations())
                return;

            if (series.IsAiTrade)
            {
                _browserStopPrice = stopPrice;
                _browserTargetPrice = targetPrice;
            }

            if (targetPrice > 0)
            {
                // Only the label's vertical position is clamped to the visible price axis. The
                // profit is still computed from the unclamped target.
                var adjustedTargetPrice = targetPrice;

                if (adjustedTargetPrice > _chartArea.AxisY2.Maximum)
                {
                    adjustedTargetPrice = _chartArea.AxisY2.Maximum;
                }

                if (adjustedTargetPrice < _chartArea.AxisY2.Minimum)
                {
                    adjustedTargetPrice = _chartArea.AxisY2.Minimum;
                }

                var profit = series.GetProfit(targetPrice, entryPrice, stopPrice);

                if (profit > 0)
                {
                    if (series.IsAiTrade)
                    {
                        _browserReward = profit;
                    }

                    // The label annotation is created lazily on first use and then reused by every
                    // later call.
                    if (series.ProfitRectangleAnnotation == null)
                    {
                        series.SetUpProfitAnnotation(
                            font: Font.FontFamily,
                            x: _chartArea.AxisX,
                            y2: _chartArea.AxisY2);
                    }

                    var profitsText = "";
                    var rightSideProfitsText = "";
                    var originText = origin;

                    // AI labels read "REWARD $1,234", and that text is put in front of the origin
                    // note. Smart-risk labels show the smart target level in the note and use a
                    // short friendly amount on the right side.
                    if (series.IsAiTrade)
                    {
                        profitsText = "REWARD $" + profit.ToString(format: "N0");
                        rightSideProfitsText = "$" + profit.ToString(format: "N0");
                        originText = profitsText + ". " + originText;
                    }
                    else
                    {
                        var smartTarget = GetSmartTargetLevel();
                        series.SetSmartTargetStatus(smartTarget, _chartArea.AxisY2.Maximum, _chartArea.AxisY2.Minimum);
                        originText = "Smart Profit Target level for " + Symbol + ": " + smartTarget.ToString(GetPriceFormat(smartTarget));
                        profitsText = "$" + profit.ToString("N0");
                        rightSideProfitsText = "$" + GuiEnvironment.ToFriendlyString(profit, GuiEnvironment.GetDoubleFriendlyStringType(profit), "N1");
                    }

                    var profitTextPixelSize = MeasureChartText(profitsText, series.ProfitRectangleAnnotation.Font);
                    var rightSideProfitTextPixelSize = MeasureChartText(rightSideProfitsText, series.ProfitRectangleAnnotation.Font);

                    // Text pixel sizes are padded by 20 percent (25 percent for the right-side
                    // text) and converted to axis units for the rectangle size.
                    var chartProfitImageHeight = GetAxisDistance(pixels: profitTextPixelSize.Height * 1.2, axis: series.ProfitRectangleAnnotation.AxisY);
                    var chartProfitImageWidth = GetAxisDistance(pixels: profitTextPixelSize.Width * 1.2, axis: series.ProfitRectangleAnnotation.AxisX);
                    var rightSideChartProfitImageWidth = GetAxisDistance(pixels: rightSideProfitTextPixelSize.Width * 1.25, axis: series.ProfitRectangleAnnotation.AxisX);

                    series.SetProfitConfiguration(
                        adjustedTargetPrice,
                        chartProfitImageHeight,
                        profitsText,
                        rightSideProfitsText,
                        chartProfitImageWidth,
                        rightSideChartProfitImageWidth,
                        originText);
                }
            }

            var adjustedStopPrice = stopPrice;

            if (adjustedStopPrice > _chartArea.AxisY2.Maximum)
            {
                adjustedStopPrice = _chartArea.AxisY2.Maximum;
            }

            if (adjustedStopPrice < _chartArea.AxisY2.Minimum)
            {
                adjustedStopPrice = _chartArea.AxisY2.Minimum;
            }

            // A negative value means there is a loss to show. Zero or positive skips the loss
            // label.
            var loss = series.GetLoss(entryPrice, stopPrice);

            if (loss < 0)
            {
                if (series.IsAiTrade)
                {
                    _browserRisk = loss;
                }

                var originText = "";
                if (series.LossRectangleAnnotation == null)
                {
                    series.SetUpLossAnnotation(
                        font: Font.FontFamily,
                        x: _chartArea.AxisX,
                        y2: _chartArea.AxisY2);
                }

                string rightSideLossText, lossText;

                // For AI trades the "RISK" text is the right-side text and also the origin note.
                // For smart-risk trades the right-side text is the plain amount and the main text
                // uses the friendly form.
                if (series.IsAiTrade)
                {
                    rightSideLossText = "RISK $" + loss.ToString(format: "N0");
                    lossText = "$" + loss.ToString(format: "N0");
                    originText = rightSideLossText;
                }
                else
                {
                    var smartStop = GetSmartStopLevel();
                    series.SetSmartStopStatus(smartStop, _chartArea.AxisY2.Maximum, _chartArea.AxisY2.Minimum);
                    originText = "Smart Stop level for " + Symbol + ": " + smartStop.ToString(GetPriceFormat(smartStop));
                    rightSideLossText = "$" + loss.ToString("N0");
                    lossText = "$" + GuiEnvironment.ToFriendlyString(loss, GuiEnvironment.GetDoubleFriendlyStringType(loss), "N1");
                }

                // The loss label's height and main width are measured from rightSideLossText, and
                // its right-side width from lossText.
                var lossTextPixelSize = MeasureChartText(rightSideLossText, series.LossRectangleAnnotation.Font);
                var rightSideLossTextPixelSize = MeasureChartText(lossText, series.LossRectangleAnnotation.Font);

                var chartLossImageHeight = GetAxisDistance(lossTextPixelSize.Height * 1.2, series.LossRectangleAnnotation.AxisY);
                var chartLossImageWidth = GetAxisDistance(lossTextPixelSize.Width * 1.2, series.LossRectangleAnnotation.AxisX);
                var rightSideChartLossImageWidth = GetAxisDistance(rightSideLossTextPixelSize.Width * 1.25, series.LossRectangleAnnotation.AxisX);

                series.SetLossConfiguration(
                    adjustedStopPrice,
                    chartLossImageHeight,
                    rightSideLossText,
                    lossText,
                    chartLossImageWidth,
                    rightSideChartLossImageWidth,
                    originText);
                    
            }

            // The label is added only if no annotation with its name is already present, so
            // repeated calls do not add it twice.
            if (series.ProfitAnnotationVisible && GetAnnotation(series.ProfitRectangleAnnotation) == null)
            {
                if (series.IsAiTrade)
                {
                    // For AI trades, the series is told whether any price bar bodies fall under
                    // the label's text area.
                    var coveredRectangle = GetCoveredRectangle(series.ProfitRectangleAnnotation);
                    series.ProfitCovered(CoveredSeries(coveredRectangle) > 0);
                }

                chart1.Annotations.Add(series.ProfitRectangleAnnotation);
                if (!series.IsAiTrade)
                {
                    // Smart-risk labels are sent behind the other annotations.
                    series.ProfitRectangleAnnotation.SendToBack();
                }
            }

            if (series.LossAnnotationVisible && GetAnnotation(series.LossRectangleAnnotation) == null)
            {
                if (series.IsAiTrade)
                {
                    var coveredRectangle = GetCoveredRectangle(series.LossRectangleAnnotation);
                    series.LossCovered(CoveredSeries(coveredRectangle) > 0);
                }

                chart1.Annotations.Add(series.LossRectangleAnnotation);
                if (!series.IsAiTrade)
                {
                    series.LossRectangleAnnotation.SendToBack();
                }
            }
        }

        /// <summary>
        /// Returns null for a null annotation, and otherwise looks the annotation up by name.
        /// </summary>
        private Annotation GetAnnotation(Annotation annotation)
        {
            if (annotation == null)
                return null;

            return GetAnnotation(annotation.Name);
        }

        /// <summary>
        /// Returns the part of a label's rectangle covered by its text: 10 percent wider than the
        /// text and centered horizontally. For example, X 10, Right 20 and text width 4 give x 13.
        /// </summary>
        private RectangleF GetCoveredRectangle(RectangleAnnotation annotation)
        {
            var textPixelWidth = MeasureChartText(annotation.Text, annotation.Font);
            var width = GetAxisDistance(textPixelWidth.Width * 1.1, annotation.AxisX);
            var x = ((float)(annotation.Right - annotation.X - width) / 2) + annotation.X;
            var y = annotation.Y;
            var height = annotation.Height;

            return new RectangleF((float)x, (float)y, (float)width, (float)height);
        }

        /// <summary>
        /// Counts price bars whose candle body overlaps the rectangle both horizontally by x value
        /// and vertically by price. Wicks are ignored.
        /// </summary>
        private int CoveredSeries(RectangleF rectangle)
        {
            var covered = 0;

            List<TIDataPoint> points = _priceSeries.Points
                .OfType<TIDataPoint>()
                .ToList();

            foreach (var point in points)
            {
                if (point.XValue < rectangle.Left)
                    continue;

                if (point.XValue > rectangle.Right)
                    continue;

                if (point.IsUpBar())
                {
                    // For an up bar the body runs from Open to Close. A body wholly above Bottom
                    // or wholly below Top is not counted. For example, a rectangle spanning 5 to 6
                    // counts a body from 4 to 5.5.
                    if (point.Open >= rectangle.Bottom)
                        continue;

                    if (point.Close <= rectangle.Top)
                        continue;

                    covered++;
                }
                else
                {
                    // For a down bar the body runs from Close up to Open, so the two bounds are
                    // tested the other way round.
                    if (point.Close >= rectangle.Bottom)
                        continue;

                    if (point.Open <= rectangle.Top)
                        continue;

                    covered++;
                }
            }

            return covered;
        }

        /// <summary>
        /// Compares calendar dates only and ignores the time of day.
        /// </summary>
        private bool SameDay(DateTime time1, DateTime time2)
        {
            return (time1.ToString("yyyy-MM-dd") == time2.ToString("yyyy-MM-dd"));
        }

        /// <summary>
        /// Registers both the loss and profit background series of a trade series as extra chart
        /// series.
        /// </summary>
        private void AddExtraSeries(BackgroundSeries series)
        {
            _extraSeries.Add(series.TradeLossBackground);
            _extraSeries.Add(series.TradeProfitBackground);
        }

        /// <summary>
        /// Parses "month/day/year" text. Any other number of parts returns null.
        /// </summary>
        public static DateTime? GetAltDescriptionDateTime(string mdy)
        {
            DateTime? when = null;
            try
            {
                if (mdy != null)
                {
                    var justDateParts = mdy.Split('/');

                    if (justDateParts.Length == 3)
                    {
                        var month = 0;
                        // A part that fails to parse stays 0. The DateTime constructor then throws
                        // on it, and the catch below returns null.
                        int.TryParse(justDateParts[0], out month);

                        var day = 0;
                        int.TryParse(justDateParts[1], out day);

                        var year = 0;
                        int.TryParse(justDateParts[2], out year);

                        when = new DateTime(year, month, day);
                    }
                }
            }
            catch
            {
            }
            return when;
        }
        
        /// <summary>
        /// Updates the crosshair, reference line, legend, hover states and pending line drawing as
        /// the mouse moves. It does nothing until the chart has been drawn.
        /// </summary>
        private void Chart1_MouseMove(object sender, MouseEventArgs e)
        {
            try {
                if (_chartDrawn) {
                    _hoveringOnBuy = false;
                    _hoveringOnShort = false;

                    // Line drawing is armed only after the mouse actually moves once a drawing
                    // mode is set, so the click that picked the tool does not start a line.
                    var mouseMoved = e.X != _lastMousePositionX || e.Y != _lastMousePositionY;

                    if (!_lineDrawingModeReady && _currentDrawingMode != null && mouseMoved)
                    {
                        _lineDrawingModeReady = true;
                    }

                    _lastMousePositionX = e.X;
                    _lastMousePositionY = e.Y;

                    // The axis scale is recalculated first so the pixel-to-value conversions below
                    // match the current zoom.
                    _chartArea.RecalculateAxesScale();

                    double xValue = _chartArea.AxisX.PixelPositionToValue(e.X);
                    double yPrice = _chartArea.AxisY2.PixelPositionToValue(e.Y);

                    StackTrace stackTrace = new StackTrace();
                    var name = stackTrace.GetFrame(1).GetMethod().Name;

                    if (_currentDrawingMode == _toolBarTrendLineAnnotation && _lineAnnotation.X > 0 && _lineAnnotation.Y > 0)
                    {
                        // A trend line is only extended once its start point has been placed at
                        // positive coordinates.
                        DoLineAnnotation(xValue, yPrice);
                    }

                    DoReferenceLine(xValue, yPrice);
                    DoCrossHairs(xValue, yPrice);
                    // The line and crosshairs use the exact x value, while the legend and the
                    // linked-chart broadcast snap to the nearest bar.
                    xValue = Math.Round(xValue);
                    var tdp = GetTIDataPoint(xValue);
                    SetLegendOnChartHover(xValue, tdp);

                    if (tdp != null && NotPrimitiveMode)
                    {
                        // Other linked charts are told which bar span and price the crosshair is
                        // on. This is skipped in primitive mode.
                        ChartEnvironment.CrossHairMoved(tdp.Start, tdp.End, yPrice, _symbol, this);
                    }

                    var hoveringOnHeart = HoveringOnHeart(e.X, e.Y);

                    // The heart image is updated only when the hover state actually changes, not
                    // on every move.
                    if (hoveringOnHeart != _heartIsHovered)
                    {
                        _heartIsHovered = hoveringOnHeart;
                        HeartHoverStateChanged();
                    }

                    var hoveringOnSplitter = false;

                    // Each chart area other than the main one has its resizer checked. An area
                    // with no registered resizer passes null.
                    foreach (var chartArea in chart1.ChartAreas.ToList())
                    {
                        if (chartArea == _chartArea)
                        {
                            continue;
                        }
                        
                        ChartAreaResizer sliderResizer = null;

                        if (_chartAreaResizers.ContainsKey(chartArea))
                        {
                            sliderResizer = _chartAreaResizers[chartArea];
                        }

                        if (HoveringOnChartAreaSlider(e.X, e.Y, sliderResizer))
                        {
                            MarkSliderHovered(sliderResizer);
                            hoveringOnSplitter = true;
                        }
                    }

                    // All resizer lines are cleared only when no splitter is under the mouse.
                    if (!hoveringOnSplitter)
                    {
                        ResetChartAreaResizerHoverState();
                    }
                }
            } catch (Exception i) {
                i.ToString();
            }
        }

        private void MarkSliderHovered(ChartAreaResizer slider)
        {
            // A hovered resizer is shown in light gray. Resetting it makes it transparent again.
            slider.LineColor = Color.LightGray;
        }

        private void ResetChartAreaResizerHoverState()
        {
            foreach (var area in _chartAreaResizers.Values)
            {
                area.LineColor = Color.Transparent;
            }
        }

        /// <summary>
        /// Hit-tests the heart menu's bounds in chart pixels. The right edge counts as inside, but
        /// the bottom edge does not.
        /// </summary>
        private bool HoveringOnHeart(int x, int y)
        {
            if (x >= _MenuToolBar.HeartMenu.Location.X)
            {
                if (x <= _MenuToolBar.HeartMenu.Location.X + _MenuToolBar.HeartMenu.Width)
                {
                    if (y >= _MenuToolBar.HeartMenu.Location.Y)
                    {
                        if (y < _MenuToolBar.HeartMenu.Location.Y + _MenuToolBar.HeartMenu.Height)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private void HeartHoverStateChanged()
        {
            SetHeartAnnotationImage();
        }

        private bool HoveringOnBuy(int x, int y)
        {
            // The point is tested against the buy menu's client rectangle, whose origin is the
            // menu's own top-left corner and not its location on the chart.
            if (_MenuToolBar.BuyMenu.ClientRectangle.Contains(x, y))
            {
                return true;
            }
            return false;
        }
    }
}
