/*
 * Pushes chart data to a JavaScript chart bridge and styles the native price series, one bar at a
 * time. History and the company logo are sent to the bridge from background tasks. On the native
 * side, ProcessAndRenderDataPoints makes one pass over the price series. For each point it calls
 * the per-point helpers that shade pre- and post-market runs, color the point, place date and time
 * labels and count points hidden behind overlay rectangles, passing state from one point to the
 * next through settings objects. The parameterless SetDateLabels and HighlightPrePostMarket each
 * make their own full pass instead. StartUpdates arms a timer whose ticks request fresh symbol
 * data, and DrawSupportResistance maps stored levels to horizontal line annotations using
 * GetXValue.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    public partial class Charts : Form,
        IAcceptSymbolLinking,
        ISaveLayout,
        ISnapToGrid,
        IDemoMode,
        IFont,
        ICultureListener,
        IAccountStatusChanged,
        CyleNia.ZenbeLio.TopListRequest.Listener,
        IHandlesAIData,
        IContextMenuStrip,
        ISymbolLinkingChannel
    {
        #region Begin Charting Methods

        /// <summary>
        /// Updates the web browser history chart data using the specified ti data points
        /// </summary>
        /// <param name="tiDataPoints">The ti data points</param>
        private void UpdateWebBrowserHistoryChartData(List<TIDataPoint> tiDataPoints)
        {
            // The work is queued with BeginInvokeIfRequired and then moved onto Task.Run, so the
            // script calls run on a worker thread. The lambdas capture tiDataPoints, so the caller
            // must not change that list after passing it in.
            this.BeginInvokeIfRequired(() =>
            {
                Task.Run(() =>
                {
                    // With no bridge object, this history update is dropped and nothing here
                    // retries it.
                    if (_chartJSBridgeExcuteScript == null)
                    {
                        return;
                    }
                    // Price history goes to the bridge before indicator history, so the indicator
                    // call follows the price data it belongs with.
                    _chartJSBridgeExcuteScript.ExecuteChartDataHistory(tiDataPoints);

                    // Set Ema_Cloud
                    var indicatorDataViewModels = new List<IndicatorDataViewModel>();
                    // When the EMA cloud is hidden, the empty list created above is still passed
                    // on, so the indicator call always gets a non-null list.
                    if (EmaCloudIndicator.ShouldDisplay)
                    {
                        indicatorDataViewModels = EmaCloudIndicator.GenerateEmaCloudIndicatorViewModels();
                        // The generated EMA cloud view models are filled from the same points that
                        // were just sent as price history, which keeps both sets aligned.
                        EmaCloudIndicator.SetEmaCloudDataPoints(indicatorDataViewModels, tiDataPoints);
                    }

                    // CurrentChartIndicators is read here on the worker thread, at the moment the
                    // task runs rather than when the method was called.
                    _chartJSBridgeExcuteScript.ExecuteChartIndicatorsDataHistory(CurrentChartIndicators, tiDataPoints, indicatorDataViewModels);
                });
            });
        }

        /// <summary>
        /// Updates the web browser t i company logo
        /// </summary>
        private void UpdateWebBrowserTICompanyLogo()
        {
            //Multi-thread
            this.BeginInvokeIfRequired(()
                =>
            {
                Task.Run(() =>
                {
                    // The update needs both a bridge and a logo; if either is missing, nothing is
                    // sent.
                    if (_chartJSBridgeExcuteScript == null || _current_Logo == null)
                    {
                        return;
                    }
                    using (var ms = new MemoryStream())
                    {
                        // The logo is encoded as PNG into memory, and the using block disposes the
                        // stream after the script call.
                        _current_Logo.Save(ms, ImageFormat.Png);
                        // Base64 turns the PNG bytes into text, so the image can be handed to the
                        // script bridge as a string argument.
                        var base64 = Convert.ToBase64String(ms.GetBuffer());
                        _chartJSBridgeExcuteScript.ExecuteTICompanyLogoUpdate(base64);
                    }
                });
            });
        }
        #endregion

        /// <summary>
        /// Resets the menu state
        /// </summary>
        private void ResetMenuState()
        {
            // Risk Graphics toolbar item
            if (!_toolStripMenuItemShowSmartRiskLevels.Enabled)
            {
                // This only runs while the item is disabled. It re-enables the item and restores
                // its checked state from the saved _showSmartRiskLevelsHist value. An item that is
                // already enabled is left alone.
                _toolStripMenuItemShowSmartRiskLevels.Enabled = true;
                _toolStripMenuItemShowSmartRiskLevels.Checked = _showSmartRiskLevelsHist;
                // The click handler is called directly with null arguments, so that it applies the
                // restored checked state as if the user had clicked.
                _toolStripMenuItemShowSmartRiskLevels_Click(null, null);
            }
        }

        /// <summary>
        /// Gets the chart type using the specified indicator type
        /// </summary>
        /// <param name="indicatorType">The indicator type</param>
        /// <returns>A SeriesChartType?</returns>
        private SeriesChartType? GetChartType(IndicatorType indicatorType)
        {
            // Maps an indicator's display type to a chart series type. StatusOnly returns null,
            // which means no series type. Any type not listed, not just Area, falls back to Area.
            switch (indicatorType)
            {
                case IndicatorType.Bar:
                    return SeriesChartType.Column;
                case IndicatorType.Line:
                    return SeriesChartType.Line;
                case IndicatorType.StatusOnly:
                    return null;
                default:
                    return SeriesChartType.Area;
            }
        }

        /// <summary>
        /// Sets the alert annotation using the specified trade data
        /// </summary>
        /// <param name="tradeData">The trade data</param>
        private void SetAlertAnnotation(RowData tradeData)
        {
            // A null row leaves the current _alertAnnotation unchanged.
            if (tradeData == null)
            {
                return;
            }
            double isTrade = tradeData.GetAsDouble("IS_TRADE", 0);
            // The trade counts as long unless IsLong is present and explicitly false, so a missing
            // or null flag gives a long annotation.
            var isLong = true;
            var longOrShort = tradeData.GetAsBool("IsLong");
            if (null != longOrShort && !longOrShort.Value)
            {
                isLong = false;
            }

            // The annotation is only replaced when EntryTime has a value; otherwise the previous
            // _alertAnnotation stays.
            var entryTime = tradeData.GetAsDateTime("EntryTime");
            if (entryTime != null)
            {
                // The annotation is placed at the entry time with price 0 and isPriceSpecific set
                // to false. Its text comes from the description formatter.
                _alertAnnotation = new TIAnnotation(entryTime.Value, _descriptionFormatter.FormatAltDescription(tradeData), 0, isLong, isPriceSpecific: false);
            }
        }
        #region Update Methods

        /// <summary>
        /// Starts the updates
        /// </summary>
        private void StartUpdates()
        {
            // The timer is stopped and the handler removed and then re-added, so calling
            // StartUpdates more than once still leaves exactly one Tick subscription. Removing a
            // handler that was never added does nothing.
            _updateTimer.Stop();
            _updateTimer.Tick -= _updateTimer_Tick;
            _updateTimer.Tick += _updateTimer_Tick;

            //Get Update time interval
            var chartUpdateFrequency = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "CHARTING"), "CHART_UPDATE_FREQUENCY", 10);
            // The config value is in seconds, and the interval is in milliseconds. With the
            // default of 10 when the setting is missing, this gives 10 * 1000 = 10000 ms between
            // ticks.
            _updateTimer.Interval = chartUpdateFrequency * 1000;
            _updateTimer.Enabled = true;
            _updateTimer.Start();
        }
        /// <summary>
        /// Handles the tick using the specified sender
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The </param>
        private void _updateTimer_Tick(object sender, EventArgs e)
        {
            // Each tick only issues a data request for the symbol; the tick does no drawing
            // itself.
            RequestSymbolUpdateData();
        }
        #endregion

        #region Render Data Points

        /// <summary>
        /// Processes the and render data points using the specified from resize chart
        /// </summary>
        /// <param name="fromResizeChart">The from resize chart</param>
        /// <param name="fromUpdateChart">The from update chart</param>
        /// <param name="fromUpdateTheme">The from update theme</param>
        public void ProcessAndRenderDataPoints(bool fromResizeChart, bool fromUpdateChart, bool fromUpdateTheme)
        {

            // Strip lines are cleared first because the per-point highlight calls below add new
            // strips. Without this, shading from earlier passes would pile up.
            _chartArea.AxisX.StripLines.Clear();

            // This settings object carries the open strip, its start position and the pre/post
            // flags from one loop iteration to the next.
            var preMarketSettings = new HighlightPrePostMarketSettings();
            SetDateLabelsSettings setDateLabelsSettings = null;
            // Date-label settings are only built for chart updates and resizes. On a theme-only
            // pass they stay null, and SetDateLabels is not called.
            if (fromUpdateChart || fromResizeChart)
            {
                setDateLabelsSettings = new SetDateLabelsSettings(IsDarkTheme, SelectedDateTextColor, GetTotalHoursInChart());
            }
            // The two counters are only built on resize and are only read inside the
            // fromResizeChart blocks. The argument true selects the price-label rectangle, and
            // false selects the bar-description rectangle.
            PointPartiallyHiddenSettings pricePartiallyHiddenSettings = null;
            PointPartiallyHiddenSettings barDescriptionPartiallyHiddenSettings = null;
            if (fromResizeChart)
            {
                pricePartiallyHiddenSettings = new PointPartiallyHiddenSettings(GetBarDescriptionRectangle(true));
                barDescriptionPartiallyHiddenSettings = new PointPartiallyHiddenSettings(GetBarDescriptionRectangle(false));
            }
            if (chart1.HasSeries() && _priceSeries.HasPoints())
            {
                // The points are copied into a list so that i follows their order. i + 1 is passed
                // as a 1-based position, which the strip logic compares with Points.Count to close
                // a strip at the last bar.
                var dataPoints = _priceSeries.Points.OfType<TIDataPoint>().ToList();
                for (var i = 0; i < dataPoints.Count; i++)
                {
                    var point = dataPoints[i];

                    // The highlight step is skipped when both shading options are off.
                    // ShowPointPreMarketShading and ShowPointPostMarketShading also check each
                    // flag and the intraday timeframe on their own.
                    if (_showPostMarket || _showPreMarket)
                    {
                        HighlightPrePostMarket(preMarketSettings, i + 1, point);
                    }

                    // Coloring runs for every point on every kind of pass, including theme-only
                    // passes.
                    SetPointColors(point);

                    if (fromUpdateChart || fromResizeChart)
                    {
                        // Label placement depends on settings state left by the previous point, so
                        // the points must be visited in series order, as this loop does.
                        SetDateLabels(setDateLabelsSettings, point);
                    }

                    if (fromResizeChart)
                    {
                        UpdatePointsPartiallyHidden(pricePartiallyHiddenSettings, point);
                        UpdatePointsPartiallyHidden(barDescriptionPartiallyHiddenSettings, point);
                    }
                }

                // The series chart type is synced after the points are styled, and is only
                // assigned when it differs.
                if (_priceSeries.ChartType != CurrentSeriesChartType)
                {
                    _priceSeries.ChartType = CurrentSeriesChartType;
                }


            }
            if (fromResizeChart)
            {
                // The normal bar-description layout is chosen when no point overlaps the
                // price-label area, or when more points overlap the description area than the
                // price area. For example, with a price count of 0 it is normal. With 3 in the
                // price area and 5 in the description area it is normal. With 5 and 2 it is not.
                _barDescriptionNormal = pricePartiallyHiddenSettings.PointsPartiallyHidden == 0 || barDescriptionPartiallyHiddenSettings.PointsPartiallyHidden > pricePartiallyHiddenSettings.PointsPartiallyHidden;
                SizeBarDescription();
            }
        }

        /// <summary>
        /// Sets the point colors using the specified point
        /// </summary>
        /// <param name="point">The point</param>
        private void SetPointColors(TIDataPoint point)
        {
            // Line width, line color and one-color mode are read again for each point, because
            // this method is called once per point.
            var currentLineWidth = GetCurrentChartTypeLineWidth();
            var currentLineColor = GetCurrentChartTypeLineColor();
            var isFromCustomSettings = IsCurrentChartTypeColorOnOneColorMode();

            // For HLC and OHLC bars, the color is either the single custom color or the up/down
            // candle color. The Go/NoGo color is applied afterwards, so it wins over both when the
            // user is authorized and the bar's indicator asks to be shown.
            if (ChartType == TIChartType.HLC || ChartType == TIChartType.OHLC)
            {
                if (isFromCustomSettings)
                {
                    point.Color = currentLineColor;
                }
                else
                {
                    point.Color = point.IsUpBar() ? SelectedUpCandleColor : SelectedDownCandleColor;
                }
                if (HasGoNoGoAuthorization && point.GoLevelBarIndicator().ShouldDisplayGoNoGoIndicator)
                {
                    // This relies on Color having a value whenever ShouldDisplayGoNoGoIndicator is
                    // true.
                    point.Color = point.GoLevelBarIndicator().Color.Value;
                }
                point.BorderWidth = currentLineWidth;
            }
            else if (ChartType == TIChartType.Area)
            {
                if (isFromCustomSettings)
                {
                    if (ColorPickerIsGradientAreaColorChecked)
                    {
                        // In gradient mode, the border is darkened by 3 unless the line color
                        // equals Color.FromArgb(0) or white; those two colors are used unchanged.
                        // Only the border is set in this branch.
                        point.BorderColor = currentLineColor == Color.FromArgb(0) || currentLineColor == Color.White ? currentLineColor : currentLineColor.Darken(3);
                    }
                    else
                    {
                        point.BorderColor = currentLineColor;
                        // The fill is the line color at alpha 60 out of 255, so the area below the
                        // line is see-through. For example, a line of (0,128,255) gives a fill of
                        // ARGB (60,0,128,255).
                        point.Color = Color.FromArgb(60, (int)currentLineColor.R, (int)currentLineColor.G, (int)currentLineColor.B);
                    }
                }
                else
                {
                    // Without custom settings, the border follows the bar's up/down color, but the
                    // translucent fill still comes from the current line color.
                    point.BorderColor = point.IsUpBar() ? SelectedUpCandleColor : SelectedDownCandleColor;
                    point.Color = Color.FromArgb(60, (int)currentLineColor.R, (int)currentLineColor.G, (int)currentLineColor.B);
                }

                point.BorderWidth = currentLineWidth;
            }
            else if (ChartType == TIChartType.Line)
            {
                point.BorderWidth = currentLineWidth;
                if (isFromCustomSettings)
                {
                    point.Color = currentLineColor;
                    point.BorderColor = currentLineColor;
                }
                else
                {
                    // Without custom settings, both the color and the border of a line segment
                    // follow whether the bar is up or down.
                    point.Color = point.IsUpBar() ? SelectedUpCandleColor : SelectedDownCandleColor;
                    point.BorderColor = point.IsUpBar() ? SelectedUpCandleColor : SelectedDownCandleColor;
                }
            }
            else if (ChartType == TIChartType.Bar)
            {
                if (isFromCustomSettings)
                {
                    point.Color = currentLineColor;
                }
                else
                {
                    point.Color = point.IsUpBar() ? SelectedUpCandleColor : SelectedDownCandleColor;
                }
                // Bars get a transparent border of width 1, so only the fill color shows.
                point.BorderWidth = 1;
                point.BorderColor = Color.Transparent;
            }
            else
            {
                point.Color = defaultChartColorSettings.DataPointColor;
                point.BorderWidth = 1;
                if (SelectedOutlineWickColor != Color.FromArgb(0))
                {
                    // Any other chart type uses the wick color for both the point and its border.
                    // The user's outline/wick color is used when it differs from
                    // Color.FromArgb(0); otherwise the dark or light theme wick constant is used.
                    point.Color = SelectedOutlineWickColor;
                    point.BorderColor = SelectedOutlineWickColor;
                }
                else
                {
                    point.Color = IsDarkTheme ? THEME_WICK_COLOR_DARK : THEME_WICK_COLOR_LIGHT;
                    point.BorderColor = IsDarkTheme ? THEME_WICK_COLOR_DARK : THEME_WICK_COLOR_LIGHT;
                }

            }
        }

        /// <summary>
        /// Updates the points partially hidden using the specified settings
        /// </summary>
        /// <param name="settings">The settings</param>
        /// <param name="point">The point</param>
        private void UpdatePointsPartiallyHidden(PointPartiallyHiddenSettings settings, TIDataPoint point)
        {
            // A point counts only if its X is at or left of the rectangle's right edge, and its
            // high or its low lies strictly between Bottom and Top. For example, with Top 100 and
            // Bottom 90, a bar with high 95 counts. A bar with high 105 and low 85 does not count,
            // even though it spans the band.
            if (point.XValue <= settings.Right)
            {
                if ((point.High < settings.Top && point.High > settings.Bottom) || (point.Low < settings.Top && point.Low > settings.Bottom))
                {
                    settings.PointsPartiallyHidden++;
                }
            }
        }
        #endregion

        #region Set Date Labels

        /// <summary>
        /// Sets the date labels
        /// </summary>
        public void SetDateLabels()
        {
            // The labels and custom gridlines are rebuilt from scratch. The annotations are copied
            // to a list first, so that removing from chart1.Annotations inside the loop does not
            // change the collection being enumerated.
            var axis = _chartArea.AxisX;
            axis.CustomLabels.Clear();
            var annotations = chart1.Annotations.ToList();
            //tag added when a custom gridline is added
            foreach (var annotation in annotations)
            {
                if (annotation.Tag != null && annotation.Tag.ToString() == "gridline")
                {
                    chart1.Annotations.Remove(annotation);
                }
            }

            // The total hours on screen set how dense the intraday labels are. Under 2 hours turns
            // on all tiers. Under 3 hours turns on quarter hours and whole hours. Under 48 hours
            // turns on whole hours only. For example, 5 hours gives whole-hour labels.
            double totalHoursInChart = GetTotalHoursInChart();

            bool showNoonAndThreePm = false;
            bool showQuarterHours = false;
            bool showAllHours = false;
            bool showFiveMinuteLabels = true;
            if (totalHoursInChart < 2)
            {
                showNoonAndThreePm = true;
                showQuarterHours = true;
                showAllHours = true;
            }
            else if (totalHoursInChart < 3)
            {
                showQuarterHours = true;
                showAllHours = true;
            }
            else if (totalHoursInChart < 8)
            {
                showAllHours = true;
            }
            else if (totalHoursInChart < 48)
            {
                showAllHours = true;
            }
            else if (totalHoursInChart < (24 * 4))
            {
                showFiveMinuteLabels = true;
            }

            // The theme's label color is used unless the user picked a date text color, meaning
            // one other than Color.Empty.
            var currentTextColor = IsDarkTheme ? THEME_TEXTLABEL_COLOR_DARK : THEME_TEXTLABEL_COLOR_LIGHT;
            if (SelectedDateTextColor != Color.Empty)
            {
                currentTextColor = SelectedDateTextColor;
            }
            // For timeframes that are not intraday, a label is placed where the year changes (with
            // the year shown). For timeframes other than Daily, a label is also placed where the
            // month changes. The first point never gets a label, because it has no previous point
            // to compare with.
            if (!TimeframeIntraday())
            {
                var rightEdge = Double.MinValue;
                TIDataPoint previous = null;
                foreach (var point in _priceSeries.Points.OfType<TIDataPoint>().ToList())
                {
                    //Show full format for first point
                    string label = "";

                    //Add Year label
                    if (previous != null)
                    {
                        if (previous.Start.ToString("yyyy") != point.Start.ToString("yyyy"))
                        {
                            label = point.Start.ToString(DateLabelFormat(yearIncluded: true));
                        }
                        else if (ChartTimeframe != ChartTimeframe.Daily && previous != null && previous.Start.ToString("yyyy-MM") != point.Start.ToString("yyyy-MM"))
                        {
                            label = point.Start.ToString(DateLabelFormat(yearIncluded: false));
                        }

                    }

                    // The label's pixel width is converted to axis units and halved, so the label
                    // is centered on the point's X value.
                    var size = TextRenderer.MeasureText(label, Font);
                    var dx = (GetAxisDistance(size.Width, _chartArea.AxisX) / 2);

                    double left = point.XValue - dx;
                    double right = point.XValue + dx;
                    // A label is only added when its left edge lies past the right edge of the
                    // last label added; otherwise it is dropped, and the earlier label wins. For
                    // example, with rightEdge 10.0, X 11 and dx 1.5, left is 9.5, which is not
                    // past 10.0, so the label is skipped.
                    if (label != "" && left > rightEdge)
                    {
                        axis.CustomLabels.Add(left, right, label).ForeColor = currentTextColor;
                        rightEdge = right;
                    }
                    // The gridline depends only on the label text and the grid setting, so it is
                    // drawn even when the label was dropped for overlapping.
                    if (label != "" && _gridLineEnabled)
                    {
                        AddCustomVerticalGridline(point.XValue, 50);
                    }
                    previous = point;
                }
            }
            else
            {
                var rightEdge = Double.MinValue;
                TIDataPoint previous = null;
                foreach (var point in _priceSeries.Points.OfType<TIDataPoint>().ToList())
                {
                    // Intraday gridlines use alpha 35 by default. Year and day changes raise it to
                    // MAJOR_DATE_MILESTONE_ALPHA, so date boundaries stand out.
                    int gridLineAlpha = 35;
                    //Show full time
                    string label = "";
                    // The first matching branch wins, in this order: year change, day change, top
                    // of any hour, top of hour 12 or 15 in the market time zone, minute 15, 30 or
                    // 45, then any multiple of 5 minutes. Each time tier also needs its own flag.
                    // The minutes are read from Start directly, while the 12/15 hour check
                    // converts Start to market time first.
                    if (previous != null)
                    {
                        if (previous.Start.ToString("yyyy") != point.Start.ToString("yyyy"))
                        {
                            label = point.Start.ToString(DateLabelFormat(yearIncluded: true));
                            gridLineAlpha = MAJOR_DATE_MILESTONE_ALPHA;
                        }
                        else if (previous != null && previous.Start.ToString("yyyy-MM-dd") != point.Start.ToString("yyyy-MM-dd"))
                        {
                            label = point.Start.ToString(DateLabelFormat(yearIncluded: false));
                            gridLineAlpha = MAJOR_DATE_MILESTONE_ALPHA;
                        }
                        else if (showAllHours && point.Start.Minute == 0)
                        {
                            label = point.Start.ToString("HH:mm");
                        }
                        else if (showFiveMinuteLabels && point.Start.Minute == 0 && (GuiEnvironment.ToMarketTimeZone(point.Start).Hour == 12 || GuiEnvironment.ToMarketTimeZone(point.Start).Hour == 15))
                        {
                            label = point.Start.ToString("HH:mm");
                        }
                        else if (showQuarterHours && (point.Start.Minute == 15 || point.Start.Minute == 30 || point.Start.Minute == 45))
                        {
                            label = point.Start.ToString("HH:mm");
                        }
                        else if (showNoonAndThreePm && point.Start.Minute % 5 == 0)
                        {
                            label = point.Start.ToString("HH:mm");
                        }

                    }

                    var size = TextRenderer.MeasureText(label, Font);
                    var dx = (GetAxisDistance(size.Width, _chartArea.AxisX) / 2);

                    double left = point.XValue - dx;
                    double right = point.XValue + dx;
                    // The label sits in row 0 with no mark. Its color is set before the overlap
                    // check, even though the label may not be added.
                    var customLabel = new CustomLabel(left, right, label, 0, LabelMarkStyle.None);
                    customLabel.ForeColor = currentTextColor;
                    if (label != "" && left > rightEdge)
                    {
                        axis.CustomLabels.Add(customLabel);
                        rightEdge = right;
                    }
                    if (label != "" && _gridLineEnabled)
                    {
                        AddCustomVerticalGridline(point.XValue, gridLineAlpha);
                    }
                    previous = point;
                }
            }
        }

        /// <summary>
        /// Sets the date labels using the specified settings
        /// </summary>
        /// <param name="settings">The settings</param>
        /// <param name="point">The point</param>
        private void SetDateLabels(SetDateLabelsSettings settings, TIDataPoint point)
        {
            // This local function handles the intraday case for a single point. It captures point
            // and settings, and majorMilestoneReached is a local copy. Unlike the parameterless
            // overload's if/else chain, the four time tests here are joined with OR, so any
            // enabled tier that matches produces an HH:mm label.
            void AddLabels(bool majorMilestoneReached, TIDataPoint previousPoint)
            {
                string label = "";
                if (previousPoint != null && previousPoint.Start.ToString("yyyy") != point.Start.ToString("yyyy"))
                {

                    label = point.Start.ToString(DateLabelFormat(true));
                    majorMilestoneReached = true;
                }
                else if (previousPoint != null && previousPoint.Start.ToString("yyyy-MM-dd") != point.Start.ToString("yyyy-MM-dd"))
                {
                    label = point.Start.ToString(DateLabelFormat(false));
                    majorMilestoneReached = true;
                }
                else if ((settings.ShowAllHours && point.Start.Minute == 0) ||
                    (settings.ShowNoonAndThreePm && (point.Start.Minute == 0 && (GuiEnvironment.ToMarketTimeZone(point.Start).Hour == 12 || GuiEnvironment.ToMarketTimeZone(point.Start).Hour == 15))) || 
                    (settings.ShowQuarterHours && (point.Start.Minute == 15 || point.Start.Minute == 30 || point.Start.Minute == 45)) ||
                    (settings.ShowFiveMinuteLabels && point.Start.Minute % 5 == 0)
                )
                {
                    label = point.Start.ToString("HH:mm");
                }

                var size = TextRenderer.MeasureText(label, Font);
                var dx = (GetAxisDistance(size.Width, _chartArea.AxisX) / 2);

                double left = point.XValue - dx;
                double right = point.XValue + dx;

                var customLabel = new CustomLabel(left, right, label, 0, LabelMarkStyle.None);
                customLabel.ForeColor = settings.CurrentLabelColor;
                // The right edge of the last placed label is kept on settings, so the overlap rule
                // carries across separate calls for consecutive points.
                if (label != "" && left > settings.PreviousRightEdge)
                {
                    _chartArea.AxisX.CustomLabels.Add(customLabel);
                    settings.PreviousRightEdge = right;
                }

                if (label != "")
                {
                    // Year and day changes draw the gridline at MAJOR_DATE_MILESTONE_ALPHA;
                    // time-of-day labels use alpha 35.
                    AddCustomVerticalGridline(point.XValue, majorMilestoneReached ? MAJOR_DATE_MILESTONE_ALPHA : 35);
                }
                // The current point becomes PreviousPoint, so the next call compares its date with
                // this point's date.
                settings.PreviousPoint = point;
            }

            // The non-intraday path follows the parameterless overload. It labels year changes,
            // and month changes on timeframes other than Daily, and it keeps its previous point
            // and right edge on settings instead of in locals.
            if (!TimeframeIntraday())
            {
                string label = "";

                if (settings.PreviousPoint != null && settings.PreviousPoint.Start.ToString("yyyy") != point.Start.ToString("yyyy"))
                {
                    label = point.Start.ToString(DateLabelFormat(true));
                }
                else if (ChartTimeframe != ChartTimeframe.Daily && settings.PreviousPoint != null && settings.PreviousPoint.Start.ToString("yyyy-MM") != point.Start.ToString("yyyy-MM"))
                {

                    label = point.Start.ToString(DateLabelFormat(false));
                }

                var size = TextRenderer.MeasureText(label, Font);
                var dx = (GetAxisDistance(size.Width, _chartArea.AxisX) / 2);

                double left = point.XValue - dx;
                double right = point.XValue + dx;

                if (label != "" && left > settings.PreviousRightEdge)
                {
                    _chartArea.AxisX.CustomLabels.Add(left, right, label).ForeColor = settings.CurrentLabelColor;
                    settings.PreviousRightEdge = right;
                }
                if (label != "")
                {
                    AddCustomVerticalGridline(point.XValue, 50);
                }
                settings.PreviousPoint = point;
            }
            else
            {
                AddLabels(false, settings.PreviousPoint);
            }

        }
        #endregion
        /// <summary>
        /// Handles the point pre market shading using the specified point
        /// </summary>
        /// <param name="point">The point</param>
        /// <returns>The bool</returns>
        private bool ShowPointPreMarketShading(TIDataPoint point)
        {
            // Pre-market shading needs all three conditions: GuiEnvironment puts the bar's start
            // in pre-market, shading is turned on, and the timeframe is intraday.
            return GuiEnvironment.IsPreMarket(point.Start) && _showPreMarket && TimeframeIntraday();
        }

        /// <summary>
        /// Handles the point post market shading using the specified point
        /// </summary>
        /// <param name="point">The point</param>
        /// <returns>The bool</returns>
        private bool ShowPointPostMarketShading(TIDataPoint point)
        {
            // Post-market shading works the same way, using the post-market flag and
            // classification.
            return GuiEnvironment.IsPostMarket(point.Start) && _showPostMarket && TimeframeIntraday();
        }

        #region Highlight Pre/Post Market
        /// <summary>
        /// Handles the highlight pre post market
        /// </summary>
        public void HighlightPrePostMarket()
        {
            // This is the standalone pass: it clears the strips, then treats each run of
            // consecutive pre-market or post-market bars as one strip line. startIndex is the
            // 1-based position of the current bar, and endIndex records where the open strip
            // began.
            _chartArea.AxisX.StripLines.Clear();
            if (chart1.HasSeries() && _priceSeries.HasPoints())
            {
                var strip = new StripLine();

                int startIndex = 0;
                int endIndex = 0;
                bool preStripLineInProgress = false;
                bool postStripLineInProgress = false;

                foreach (var point in _priceSeries.Points.OfType<TIDataPoint>().ToList())
                {
                    startIndex++;

                    if (ShowPointPreMarketShading(point))
                    {
                        //Make sure this is a new strip
                        if (postStripLineInProgress)
                        {
                            // Moving straight from post-market to pre-market closes the open post
                            // strip first, so the two colors never share one strip.
                            strip.StripWidth = (startIndex - endIndex);
                            _chartArea.AxisX.StripLines.Add(strip);
                            strip = new StripLine();
                            postStripLineInProgress = false;
                        }
                        if (!preStripLineInProgress)
                        {
                            preStripLineInProgress = true;
                            postStripLineInProgress = false;
                            // The interval is longer than the whole axis (points + 1 + right
                            // margin bars), so the strip does not repeat and draws once.
                            strip.Interval = _priceSeries.Points.Count + 1 + _numberOfRightMarginBars;
                            //0.5 Moves it over left another block
                            strip.IntervalOffset = startIndex - 0.5;
                            strip.BackColor = _currentPreMarketColor;
                            endIndex = startIndex;
                        }
                        if (startIndex == _priceSeries.Points.Count)
                        {
                            // At the last bar the strip is closed inclusively. For example, a run
                            // at positions 8 to 10 with 10 points gives width 10 - 8 + 1 = 3. Max
                            // keeps the width at least 1.
                            strip.StripWidth = Math.Max(startIndex - endIndex + 1, 1);
                            _chartArea.AxisX.StripLines.Add(strip);
                            strip = new StripLine();
                            preStripLineInProgress = false;
                        }
                    }
                    else
                    {
                        if (preStripLineInProgress)
                        {
                            // A run closed by a regular bar gets the width current minus start.
                            // For example, pre-market at 3, 4 and 5, closed at 6, gives width 3,
                            // covering offsets 2.5 to 5.5.
                            strip.StripWidth = (startIndex - endIndex);
                            _chartArea.AxisX.StripLines.Add(strip);
                            strip = new StripLine();
                            preStripLineInProgress = false;
                        }
                    }

                    if (ShowPointPostMarketShading(point))
                    {
                        //Make sure this is a new strip
                        if (preStripLineInProgress)
                        {
                            // Moving straight from pre-market to post-market closes the pre strip
                            // first; the post branch below then opens a new strip.
                            strip.StripWidth = (startIndex - endIndex);
                            _chartArea.AxisX.StripLines.Add(strip);
                            strip = new StripLine();
                            preStripLineInProgress = false;
                        }
                        if (!postStripLineInProgress)
                        {
                            postStripLineInProgress = true;
                            preStripLineInProgress = false;
                            // The post-market strip uses the same interval and half-bar offset as
                            // the pre-market one, but with the post-market color.
                            strip.Interval = _priceSeries.Points.Count + 1 + _numberOfRightMarginBars;
                            //0.5 Moves it over left another block
                            strip.IntervalOffset = startIndex - 0.5;
                            strip.BackColor = _currentPostMarketColor;
                            endIndex = startIndex;
                        }
                        if (startIndex == _priceSeries.Points.Count)
                        {
                            strip.StripWidth = Math.Max(startIndex - endIndex + 1, 1);
                            _chartArea.AxisX.StripLines.Add(strip);
                            strip = new StripLine();
                            postStripLineInProgress = false;
                        }
                    }
                    else
                    {
                        if (postStripLineInProgress)
                        {
                            // A bar outside post-market shading ends an open post strip, using the
                            // same width rule as pre-market.
                            strip.StripWidth = (startIndex - endIndex);
                            _chartArea.AxisX.StripLines.Add(strip);
                            strip = new StripLine();
                            postStripLineInProgress = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles the highlight pre post market using the specified settings
        /// </summary>
        /// <param name="settings">The settings</param>
        /// <param name="i">The </param>
        /// <param name="point">The point</param>
        private void HighlightPrePostMarket(HighlightPrePostMarketSettings settings, int i, TIDataPoint point)
        {
            // This is the same run-to-strip logic as the parameterless overload. The open strip,
            // its start and the in-progress flags live on settings between calls, and i is the
            // caller's 1-based position. The caller must clear the strip lines before the first
            // point and pass the points in order.
            if (ShowPointPreMarketShading(point))
            {
                //Make sure this is a new strip
                if (settings.PostStripLineInProgress)
                {
                    settings.CurrentStripline.StripWidth = (i - settings.CurrentStripStartIndex);
                    _chartArea.AxisX.StripLines.Add(settings.CurrentStripline);
                    settings.CurrentStripline = new StripLine();
                    settings.PostStripLineInProgress = false;
                }
                if (!settings.PreStripLineInProgress)
                {
                    settings.PreStripLineInProgress = true;
                    settings.PostStripLineInProgress = false;
                    settings.CurrentStripline.Interval = _priceSeries.Points.Count + 1 + _numberOfRightMarginBars;
                    //0.5 Moves it over left another block
                    settings.CurrentStripline.IntervalOffset = i - 0.5;
                    settings.CurrentStripline.BackColor = _currentPreMarketColor;
                    settings.CurrentStripStartIndex = i;
                }
                // Comparing i with Points.Count closes a strip that is still open at the final
                // bar, because no later bar will close it.
                if (i == _priceSeries.Points.Count)
                {
                    settings.CurrentStripline.StripWidth = Math.Max(i - settings.CurrentStripStartIndex + 1, 1);
                    _chartArea.AxisX.StripLines.Add(settings.CurrentStripline);
                    settings.CurrentStripline = new StripLine();
                    settings.PreStripLineInProgress = false;
                }
            }
            else
            {
                if (settings.PreStripLineInProgress)
                {
                    settings.CurrentStripline.StripWidth = (i - settings.CurrentStripStartIndex);
                    _chartArea.AxisX.StripLines.Add(settings.CurrentStripline);
                    settings.CurrentStripline = new StripLine();
                    settings.PreStripLineInProgress = false;
                }
            }

            // Post-market handling mirrors the pre-market block above, and an open pre strip is
            // closed before a post strip opens.
            if (ShowPointPostMarketShading(point))
            {
                //Make sure this is a new strip
                if (settings.PreStripLineInProgress)
                {
                    settings.CurrentStripline.StripWidth = (i - settings.CurrentStripStartIndex);
                    _chartArea.AxisX.StripLines.Add(settings.CurrentStripline);
                    settings.CurrentStripline = new StripLine();
                    settings.PreStripLineInProgress = false;
                }
                if (!settings.PostStripLineInProgress)
                {
                    settings.PostStripLineInProgress = true;
                    settings.PreStripLineInProgress = false;
                    settings.CurrentStripline.Interval = _priceSeries.Points.Count + 1 + _numberOfRightMarginBars;
                    //0.5 Moves it over left another block
                    settings.CurrentStripline.IntervalOffset = i - 0.5;
                    settings.CurrentStripline.BackColor = _currentPostMarketColor;
                    settings.CurrentStripStartIndex = i;
                }
                // A post strip still open at the last bar is closed inclusively, the same way as
                // the pre-market case.
                if (i == _priceSeries.Points.Count)
                {
                    settings.CurrentStripline.StripWidth = Math.Max(i - settings.CurrentStripStartIndex + 1, 1);
                    _chartArea.AxisX.StripLines.Add(settings.CurrentStripline);
                    settings.CurrentStripline = new StripLine();
                    settings.PostStripLineInProgress = false;
                }
            }
            else
            {
                if (settings.PostStripLineInProgress)
                {
                    settings.CurrentStripline.StripWidth = (i - settings.CurrentStripStartIndex);
                    _chartArea.AxisX.StripLines.Add(settings.CurrentStripline);
                    settings.CurrentStripline = new StripLine();
                    settings.PostStripLineInProgress = false;
                }
            }
        }

        #endregion

        /// <summary>
        /// Draws the support resistance
        /// </summary>
        private void DrawSupportResistance()
        {
            // Any exception is caught and only its stack trace is copied into a local, so a
            // failure stops the drawing partway, and the lines already handled stay as they are.
            try
            {
                if (_priceSeries.HasPoints())
                {
                    int count = 0;
                    foreach (var supportResistanceLine in _supportResistanceLines.ToList())
                    {
                        count++;
                        // Names are built from the symbol and a 1-based counter, so the nth level
                        // reuses the annotation with the same name across redraws, and that
                        // annotation is updated in place.
                        var annotationName = "SupportResistance-" + Symbol + "-" + count.ToString();
                        var hAnnotation = new HorizontalLineAnnotation();
                        var existingHAnnotations = chart1.Annotations.ToList().Where(x => x.Name == annotationName).ToList();

                        if (existingHAnnotations.Count > 0)
                        {
                            // When an annotation with this name already exists, the freshly
                            // created one is discarded and the existing one is edited instead.
                            hAnnotation = existingHAnnotations[0] as HorizontalLineAnnotation;
                        }

                        // The annotation uses absolute axis coordinates, with X on the primary X
                        // axis and the level measured on the secondary Y axis.
                        hAnnotation.IsSizeAlwaysRelative = false;
                        hAnnotation.AxisX = _chartArea.AxisX;
                        hAnnotation.AxisY = _chartArea.AxisY2;

                        hAnnotation.AnchorX = GetXValue(supportResistanceLine.From);

                        var lastPricePoint = _priceSeries.Points.Last().XValue;
                        if (supportResistanceLine.To != null)
                        {
                            // A level with a To date ends at that date's X value; otherwise it
                            // runs to the last price point.
                            lastPricePoint = GetXValue((DateTime)supportResistanceLine.To);
                        }

                        // The width in X units runs from the anchor to the end point, plus 1 and
                        // the right margin bars. For example, an anchor of 40, an end of 100 and 5
                        // margin bars give 100 - 40 + 1 + 5 = 66.
                        hAnnotation.Width = (lastPricePoint - hAnnotation.AnchorX) + 1 + _numberOfRightMarginBars;
                        hAnnotation.Y = supportResistanceLine.Level;
                        hAnnotation.ClipToChartArea = _chartArea.Name;
                        hAnnotation.Name = annotationName;
                        hAnnotation.LineWidth = 1;
                        if (supportResistanceLine.Color != Color.Empty)
                        {
                            hAnnotation.LineColor = Color.Pink;
                        }
                        else if (supportResistanceLine.IsSupport)
                        {
                            // Support levels without a Color are green; in the final else branch,
                            // every other uncolored level is red.
                            hAnnotation.LineColor = Color.Green;
                        }
                        else
                        {
                            hAnnotation.LineColor = Color.Red;
                        }

                        // Only new names are added to the chart. Annotations found earlier are
                        // already in the collection and were changed in place.
                        if (chart1.Annotations.FindByName(hAnnotation.Name) == null)
                        {
                            chart1.Annotations.Add(hAnnotation);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string error = e.StackTrace;
            }
        }

        /// <summary>
        /// Gets the    x value using the specified date time
        /// </summary>
        /// <param name="dateTime">The date time</param>
        /// <returns>The double</returns>
        private double GetXValue(DateTime dateTime)
        {
            // Walks back from the newest bar. It returns the X of the first bar found whose Start
            // is at or before dateTime. A dateTime after the latest End seen so far returns the
            // axis maximum. For example, with bars starting 9:30, 9:35 and 9:40 (the last ending
            // 9:45), 9:37 gives the 9:35 bar's X, and 9:50 gives Maximum.
            DateTime latestDateReceived = DateTime.MinValue;
            TIDataPoint lastPoint = null;
            // The loop stops at index 1. At that step the point at index 0 is only used as
            // previousPoint and is never returned directly.
            for (int i = _priceSeries.Points.Count - 1; i > 0; i--)
            {
                var currentPoint = _priceSeries.Points[i] as TIDataPoint;
                TIDataPoint previousPoint = null;
                if (currentPoint != null)
                {
                    if (latestDateReceived < currentPoint.End)
                    {
                        latestDateReceived = currentPoint.End;
                    }

                    if (dateTime > latestDateReceived)
                    {
                        return _chartArea.AxisX.Maximum;
                    }

                    if (i - 1 >= 0)
                    {
                        previousPoint = _priceSeries.Points[i - 1] as TIDataPoint;
                    }
                    // If the previous point is not a TIDataPoint, the current point's X is
                    // returned even when its Start is after dateTime.
                    if (previousPoint == null || currentPoint.Start <= dateTime)
                    {
                        return currentPoint.XValue;
                    }
                    lastPoint = currentPoint;
                }
            }
            // When no bar's Start is at or before dateTime, the result is the X of the last bar
            // examined. With fewer than two points the loop does not run, and 0 is returned.
            if (lastPoint != null)
            {
                return lastPoint.XValue;
            }
            return 0;
        }
    }
}
