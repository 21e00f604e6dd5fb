/*
 * Keeps the Windows Forms chart laid out for its current size. A control resize leads to
 * ResizeChart. On the browser interface it throttles calls and refreshes annotations. On the
 * legacy path it trims or restores bars, then recomputes scales, labels and annotations. Bars that
 * do not fit are parked as [price, volume, volume average] lists: old ones in _hiddenPricePoints
 * and right-edge ones in _futurePricePoints. They move back as width or the right-edge offset
 * allows, and matching indicator points are removed or rebuilt with them. _chartDrawn is shared
 * state: the first draw pass creates limit alert annotations and sets it, and from then on resizes
 * update those alerts and chart1_Resize acts.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Timers;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using System.Collections.Concurrent;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting;
using Font = System.Drawing.Font;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Timer = System.Timers.Timer;
using Image = System.Drawing.Image;
using Size = System.Drawing.Size;

namespace CyleNia.TIProGUI
{
    public partial class Charts : Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, CyleNia.ZenbeLio.TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {
        /// <summary>
        /// Paints the symbol-and-timeframe watermark and logo images behind the main chart area. It
        /// acts only when the painted element is a ChartArea, _showWatermark is on, the symbol is
        /// non-empty and the area is named MAIN_CHARTAREA_NAME.
        /// </summary>
        private void DrawChartWatermark(ChartPaintEventArgs e)
        {
            if (e.ChartElement is ChartArea)
            {
                if (!_showWatermark) return;
                if (_symbol != "" && ((ChartArea)e.ChartElement).Name == MAIN_CHARTAREA_NAME)
                {
                    // Axis limits stay NaN until the chart has computed a scale, and converting
                    // NaN to pixels gives no usable coordinates, so nothing is painted until then.
                    if (double.IsNaN(_chartArea.AxisX.Minimum) || double.IsNaN(_chartArea.AxisY2.Minimum) || double.IsNaN(_chartArea.AxisX.Maximum) || double.IsNaN(_chartArea.AxisY2.Maximum)) return;

                    // Get the rectangle in pixel points
                    RectangleF rect = new RectangleF(
                     (float)_chartArea.AxisX.ValueToPixelPosition(_chartArea.AxisX.Minimum),
                     (float)_chartArea.AxisY2.ValueToPixelPosition(_chartArea.AxisY2.Maximum), // Top
                     (float)_chartArea.AxisX.ValueToPixelPosition(_chartArea.AxisX.Maximum),
                     (float)_chartArea.AxisY2.ValueToPixelPosition(_chartArea.AxisY2.Minimum)  // Bottom
                 );

                    // RectangleF takes x, y, width and height, so the rect above holds the right
                    // and bottom pixel positions in its Width and Height. Every placement below is
                    // worked out as a fraction of those positions. The font starts at size 10 in
                    // the form's font family and is owned by this method.
                    Font _waterMarkFont = new Font(this.Font.FontFamily, 10);

                    string text = _symbol + ", " + GetTimeframeShort(ChartTimeframe);
                    // Measured once before the loop so the loop condition has a starting width.
                    SizeF measure = e.ChartGraphics.Graphics.MeasureString(text, _waterMarkFont);

                    try
                    {
                        // Grows the font by 1% per pass until the text is at least 60% of
                        // rect.Width. Example: with rect.Width 500 the target is 300 px, and text
                        // measuring 100 px at size 10 needs about 111 passes to end near size 30.
                        // If rect.Width is zero or negative the loop never runs and size 10 is
                        // used.
                        while (measure.Width < (rect.Width - 0.4 * rect.Width))
                        {
                            // A new Font is built before the old one is disposed because a Font's
                            // size cannot be changed. The finally block disposes whichever font is
                            // current at the end.
                            Font bigFont = new Font(this.Font.FontFamily, _waterMarkFont.Size * 1.01f);
                            _waterMarkFont.Dispose();
                            _waterMarkFont = bigFont;
                            measure = e.ChartGraphics.Graphics.MeasureString(text, _waterMarkFont);
                        }

                        // Centres the text between 0 and rect.Width and between 0 and rect.Height;
                        // for example, rect.Width 500 and text 300 wide give x = 100.
                        float x = (rect.Width / 2) - (measure.Width / 2);
                        float y = (rect.Height / 2) - (measure.Height / 2);
                        using (SolidBrush brush = new SolidBrush(_watermarkColor))
                        {
                            e.ChartGraphics.Graphics.DrawString(text, _waterMarkFont, brush, x, y);
                        }
                    }
                    finally
                    {
                        _waterMarkFont.Dispose();
                    }

                    // Without a current logo image none of the logo drawing below runs, including
                    // the centred logo drawn for non-OPTIMA builds.
                    if (_current_Logo == null) return;
                    if (GuiEnvironment.JALRATO)
                    {
                        // high becomes true when the last price point's first Y value is at or
                        // below the midpoint of the Y2 axis. Example: an axis from 10 to 20 has
                        // midpoint 15, so a value of 14 sets high and moves the logo from the
                        // bottom corner to the top.
                        bool high = false;
                        if (_priceSeries.HasPoints())
                        {
                            DataPoint dataPoint = _priceSeries.Points.Last();
                            double midValue = (_chartArea.AxisY2.Maximum - _chartArea.AxisY2.Minimum) / 2 + _chartArea.AxisY2.Minimum;
                            if (midValue >= dataPoint.YValues.First()) high = true;
                        }

                        // Logo height is 20% of rect.Height, and the width keeps _logo_SPC's
                        // aspect ratio, while _current_Logo is the image drawn. Example:
                        // rect.Height 400 and rect.Width 600 with a 200x100 _logo_SPC give height
                        // 80, scale 0.8 and width 160. That puts x at 600 - 176 = 424 and y at 400
                        // - 88 = 312, or y at 8 when high.
                        float logoHeightRatio = rect.Height * 0.20f;
                        float adjustingScale = logoHeightRatio / _logo_SPC.Height;
                        float logoWidthRatio = _logo_SPC.Width * adjustingScale;
                        float desiredLogoHeight = logoHeightRatio;
                        float logoLocationX = rect.Width - (logoWidthRatio * 1.1f); // Stay to the left-edge by 10%
                        float logoLocationY = rect.Height - (desiredLogoHeight * 1.1f); // Stay above the bottom by 10%
                        // If it's going to overlap the price label like for Low vs High draw it underneath
                        if (high) logoLocationY = desiredLogoHeight * 0.10f;

                        // The size is taken from _logo_JALRATO, but the image drawn is
                        // _current_Logo.
                        RectangleF destRect = new RectangleF(logoLocationX, logoLocationY, logoWidthRatio, desiredLogoHeight);
                        e.ChartGraphics.Graphics.DrawImage(_current_Logo, destRect);
                    }
                    else if (GuiEnvironment.MIBEVIO)
                    {
                        // Same placement rule as the branch above, using _logo_MIBEVIO's
                        // proportions and a 30% height; for example, rect.Height 400 gives a logo
                        // 120 high at y = 268, or y = 12 when high.
                        bool high = false;
                        if (_priceSeries.HasPoints())
                        {
                            DataPoint dataPoint = _priceSeries.Points.Last();
                            double midValue = (_chartArea.AxisY2.Maximum - _chartArea.AxisY2.Minimum) / 2d + _chartArea.AxisY2.Minimum;
                            if (midValue >= dataPoint.YValues.First()) high = true;
                        }

                        float logoHeightRatio = rect.Height * 0.3f;
                        float adjustingScale = logoHeightRatio / _logo_MIBEVIO.Height;
                        float logoWidthRatio = _logo_MIBEVIO.Width * adjustingScale;
                        float desiredLogoHeight = logoHeightRatio;
                        float logoLocationX = rect.Width - (logoWidthRatio * 1.1f); // Stay to the left-edge by 10%
                        float logoLocationY = rect.Height - (desiredLogoHeight * 1.1f); // Stay above the bottom by 10%
                                                                                        // If it's going to overlap the price label like for Low vs High draw it underneath
                        if (high) logoLocationY = desiredLogoHeight * 0.1f;

                        RectangleF destRect = new RectangleF(logoLocationX, logoLocationY, logoWidthRatio, desiredLogoHeight);
                        e.ChartGraphics.Graphics.DrawImage(_current_Logo, destRect);
                    }
                    else if (GuiEnvironment.QUADARO)
                    {
                        // Same rule using _logo_QuadaRo at 10% of rect.Height with a 15% right
                        // margin. Example: rect.Height 400 and a 300x50 logo give height 40, width
                        // 240 and x = rect.Width - 276.
                        bool high = false;
                        if (_priceSeries.HasPoints())
                        {
                            DataPoint dataPoint = _priceSeries.Points.Last();
                            double midValue = (_chartArea.AxisY2.Maximum - _chartArea.AxisY2.Minimum) / 2d + _chartArea.AxisY2.Minimum;
                            if (midValue >= dataPoint.YValues.First()) high = true;
                        }

                        float logoHeightRatio = rect.Height * 0.1f;
                        float adjustingScale = logoHeightRatio / _logo_QuadaRo.Height;
                        float logoWidthRatio = _logo_QuadaRo.Width * adjustingScale;
                        float desiredLogoHeight = logoHeightRatio;
                        float logoLocationX = rect.Width - (logoWidthRatio * 1.15f); // Stay to the left-edge by 15%
                        float logoLocationY = rect.Height - (desiredLogoHeight * 1.1f); // Stay above the bottom by 10%
                                                                                        // If it's going to overlap the price label like for Low vs High draw it underneath
                        if (high) logoLocationY = desiredLogoHeight * 0.1f;

                        RectangleF destRect = new RectangleF(logoLocationX, logoLocationY, logoWidthRatio, desiredLogoHeight);
                        e.ChartGraphics.Graphics.DrawImage(_current_Logo, destRect);
                    }

                    // Runs after whichever branch above matched, so a non-OPTIMA build also draws
                    // a second, centred copy of _current_Logo under the watermark text.
                    if (!GuiEnvironment.OPTIMA)
                    {
                        try
                        {
                            // Width is 58% of the final text width, capped at 260, and the height
                            // follows _logo's aspect ratio, then shrinks by 7%. Example: text 300
                            // wide gives a width of 174, and a 400x100 _logo then gives a height
                            // of 43.5, reduced to about 40.5.
                            float maxWidth = measure.Width * 0.58f; //both of the logo ratio set 58% 
                            if (maxWidth > 260) maxWidth = 260;//max width

                            float pictHeight = (_logo.Height * maxWidth) / _logo.Width;
                            pictHeight = pictHeight * 0.93f;//off the border height set ratio

                            // The centred logo is skipped at 80 px or narrower, which happens
                            // whenever the text is under about 138 px wide (80 / 0.58).
                            if (maxWidth > 80)
                            {
                                float x = rect.Width / 2 - maxWidth / 2;
                                // Places the logo 0.77 text heights below the vertical centre so
                                // it sits under the text. If its bottom would pass rect.Height, it
                                // is pulled up so its bottom sits at 102% of rect.Height.
                                float y = rect.Height / 2 - pictHeight / 2 + measure.Height * 0.77f;
                                if (y + pictHeight > rect.Height)
                                {
                                    y = rect.Height * 1.02f - pictHeight;
                                }
                                RectangleF destRect = new RectangleF(x, y, maxWidth, pictHeight); //(x,y,size width, max height)
                                e.ChartGraphics.Graphics.DrawImage(_current_Logo, destRect);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure here is swallowed, and the watermark text and corner logo
                            // already drawn stay on screen.
                            ex.ToString();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Control resize events are ignored until a draw pass has set _chartDrawn, which
        /// ResizeChart and UpdateBrowserChartComponentsFromResizeChart both do.
        /// </summary>
        private void chart1_Resize(object sender, EventArgs e)
        {
            if (_chartDrawn)
                ResizeChart();
        }

        /// <summary>
        /// Keeps the number of bars held back past the right edge equal to
        /// _rightEdgeBarsFromCurrent. Each held bar is a three-item list [price, volume, volume
        /// average]. _futurePricePoints is kept oldest first, so First() is the bar next to the
        /// visible data, and Insert(0) keeps that order when bars are pulled off the end.
        /// </summary>
        private void AdjustFutureBarsIfRequired()
        {
            try
            {
                // When too many bars are held back, the nearest held bar is appended back to the
                // price, volume and volume-average series until the counts match. Example: an
                // offset of 1 with 3 held moves two bars back, in date order.
                if (_futurePricePoints.Count > _rightEdgeBarsFromCurrent)
                {
                    while (_futurePricePoints.Count > _rightEdgeBarsFromCurrent)
                    {
                        var list = _futurePricePoints.First(); // DataPoint price
                        var price = list[0];
                        _priceSeries.Points.Add(price);

                        var tiPoint = (TIDataPoint)price;
                        // The tooltip is rebuilt from the bar's own values plus the volume
                        // average, which is read as the first Y value of the stored average point.
                        _priceSeries.Points[_priceSeries.Points.Count - 1].ToolTip = //toolTip
                        GetTooltip(tiPoint.Start,
                                    tiPoint.Open, tiPoint.High, tiPoint.Low,
                                    tiPoint.Close, tiPoint.Volume,
                                    list[2].YValues[0]);

                        DataPoint volume = list[1]; // DataPoint volume
                        // The volume point is styled from its price bar before it goes back into
                        // the volume series.
                        StyleVolumePoint((TIDataPoint)price, volume);
                        _volumeSeries.Points.Add(volume);

                        DataPoint volumeAvg = list[2]; // DataPoint volume average, not sure why is DataPoint instead of a double
                        _volumeAvgSeries.Points.Add(volumeAvg);

                        // Records the bar in _initialTIDataPoints only if no point with the same X
                        // is there, so scrolling back and forth does not duplicate entries.
                        if (!_initialTIDataPoints.Any(x => x.XValue == tiPoint.XValue))
                        {
                            _initialTIDataPoints.Add(tiPoint);
                        }

                        if (NotPrimitiveMode)
                        {
                            // Indicator points are rebuilt from the bar's RowData. A column or
                            // child column whose value is NaN gets no point, so indicator series
                            // can hold fewer points than the price series.
                            var tIQColumns = CurrentChartIndicators.ToAddToChartList();
                            foreach (var tiqColumn in tIQColumns)
                            {
                                double value = tiPoint.RowData.GetAsDouble(tiqColumn.ResolvedReferenceName(), Double.NaN);
                                if (!double.IsNaN(value)) //chart object now can hold null values, for missing points
                                {
                                    if (tiqColumn.Series != null)
                                        tiqColumn.Series.Points.Add(tiPoint.GetIndicatorPoint(tiqColumn));
                                }

                                foreach (var childTIQColumn in tiqColumn.ChildIndicators)
                                {
                                    if (!double.IsNaN(tiPoint.RowData.GetAsDouble(childTIQColumn.ResolvedReferenceName(), Double.NaN))) //chart object now can hold null values
                                    {
                                        if (childTIQColumn.Series != null)
                                            childTIQColumn.Series.Points.Add(tiPoint.GetIndicatorPoint(childTIQColumn));
                                    }
                                }
                            }
                        }
                        // Removing the list ends each pass, and the loop stops once the held count
                        // equals the offset.
                        _futurePricePoints.Remove(list);
                    }
                }
                else if (_futurePricePoints.Count < _rightEdgeBarsFromCurrent) //if last price overlaps with the right edge of the chart
                {
                    // When too few bars are held back, the newest bar is pulled off each of the
                    // three series and pushed to the front of _futurePricePoints. Example: an
                    // offset of 3 with 1 held moves the last two visible bars, leaving them
                    // ordered oldest first.
                    if (_priceSeries.HasPoints() && _volumeAvgSeries.HasPoints())
                    {
                        // The loop also stops if the price or volume-average series runs empty, so
                        // the held count can end below the offset.
                        while (_futurePricePoints.Count < _rightEdgeBarsFromCurrent && _priceSeries.Points.Count > 0 && _volumeAvgSeries.Points.Count > 0)
                        {
                            var list = new List<DataPoint>();

                            DataPoint price = _priceSeries.Points.Last();
                            DataPoint volume = _volumeSeries.Points.Last();
                            DataPoint avgVol = _volumeAvgSeries.Points.Last();
                            list.Add(price);
                            list.Add(volume);
                            list.Add(avgVol);

                            _priceSeries.Points.RemoveAt(_priceSeries.Points.Count - 1);
                            _volumeSeries.Points.RemoveAt(_volumeSeries.Points.Count - 1);
                            _volumeAvgSeries.Points.RemoveAt(_volumeAvgSeries.Points.Count - 1);

                            // The last point of every indicator and child indicator series is
                            // removed along with the bar. Unlike the left-side trimming in
                            // SetPriceSeriesDataPoints, its X value is not compared with the
                            // bar's.
                            if (NotPrimitiveMode)
                            {
                                var CurrentChartIndicatorsCopy = CurrentChartIndicators.ToList();
                                foreach (var tiqColumn in CurrentChartIndicatorsCopy)
                                {
                                    if (tiqColumn.Series.DoesNotHavePoints())
                                    {
                                        continue;
                                    }

                                    if (tiqColumn.Series.Points.Count > 0)
                                    {
                                        tiqColumn.Series.Points.RemoveAt(tiqColumn.Series.Points.Count - 1);
                                    }

                                    foreach (var childTIQColumn in tiqColumn.ChildIndicators)
                                    {
                                        if (childTIQColumn.Series.DoesNotHavePoints())
                                        {
                                            continue;
                                        }

                                        if (childTIQColumn.Series.Points.Count > 0)
                                        {
                                            childTIQColumn.Series.Points.RemoveAt(childTIQColumn.Series.Points.Count - 1);
                                        }
                                    }
                                }
                            }
                            _futurePricePoints.Insert(0, list);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the adjustment where it is and is not rethrown, so the resize
                // steps after this call still run.
                ex.ToString();
            }
        }

        /// <summary>
        /// Browser-interface counterpart of the legacy resize. It refreshes the last price
        /// annotation, swing exit, smart stop lines, limit alerts, primitive-mode AI trades and
        /// earnings annotations without touching series data.
        /// </summary>
        private void UpdateBrowserChartComponentsFromResizeChart()
        {
            SetLastPriceAnnotation(true);

            //require to redraw the chart annotations
            if ((_swingExit > 0) && (!TimeframeIntraday()) && _showSmartRiskLevels)
            {
                // A swing exit is drawn only for a positive _swingExit on a non-intraday timeframe
                // with smart risk levels on; otherwise any existing one is removed.
                DrawSwingExit();
            }
            else
            {
                RemoveSwingExit();
            }
            AddSmartStopLines();

            //At top again
            bool createAnnotation = false;
            // createAnnotation records whether this is the first draw before _chartDrawn is set.
            // That way limit alert annotations are created once and only updated on later passes,
            // and setting _chartDrawn also lets chart1_Resize start calling ResizeChart.
            if (!_chartDrawn)
            {
                createAnnotation = true;
            }
            _chartDrawn = true;
            //function for editing limit alert annotations
            if (createAnnotation)
            {
                AddLimitAlertAnnotations();
            }
            else
            {
                UpdateBrowserLimitAlerts();
            }

            //Required if open or change symbol in primitive mode
            if (_chartDrawn && PrimitiveMode)
            {
                // _chartDrawn is always true at this point, so whether this runs depends only on
                // PrimitiveMode.
                DisplayPrimitiveModeHistoricalAiTrade(_tradeData, _historicalAiTrades);
            }

            AddEarningsAnnotations();
        }

        /// <summary>
        /// Entry point for every layout refresh after a size change. It does nothing while the
        /// colour picker is open or in AdvancedOEPPopoutMode, and every exception is caught and
        /// discarded.
        /// </summary>
        private void ResizeChart()
        {
            try
            {
                if (colorPickerDialogIsOpen || AdvancedOEPPopoutMode)
                {
                    ChartPerfLog.Log(this, "[ResizeChart] SKIPPED");
                    return;
                }

                DateTime resizeStart = DateTime.Now;

                // Use throttling for browser interface to prevent rapid-fire updates
                if (_useBrowserInterface)
                {
                    // Browser resizes that arrive within CHART_RESIZE_THROTTLE_MS of the last
                    // accepted one are dropped. _lastResizeTime moves only when a resize is
                    // accepted, so with a 100 ms limit, calls at 0, 60 and 120 ms run only at 0
                    // and 120.
                    double timeSinceLastResize = (resizeStart - _lastResizeTime).TotalMilliseconds;
                    if (timeSinceLastResize < ChartGlobalSettings.Charts.CHART_RESIZE_THROTTLE_MS)
                    {
                        ChartPerfLog.Log(this, string.Format("[ResizeChart] THROTTLED - Symbol={0}, Time since last: {1:F1}ms",
                            _symbol, timeSinceLastResize));
                        return;
                    }
                    _lastResizeTime = resizeStart;

                    // The browser path returns here and skips every series and axis step below.
                    UpdateBrowserChartComponentsFromResizeChart();
                    return;
                }

                // Legacy Windows Forms Chart path for WPF mode
                DateTime legacyStart = DateTime.Now;
                ChartPerfLog.LogWithStackTrace(this, "[ResizeChart] Symbol=" + _symbol, 1, 8);

                // Bars are trimmed or restored first, so the axis limits, labels and annotation
                // sizes set afterwards are computed from the points that remain in the series.
                if (NotPrimitiveMode) SetPriceSeriesDataPoints();

                SetMarginSettings();

                SetChartMaxAndMin();

                SetBarDescriptionLocation();

                SizeBarDescription();

                // Each price or date annotation is resized only if it is currently in chart1's
                // annotation collection; the others are left alone.
                if (chart1.Annotations.Contains(_lastPriceAnnotation))
                {
                    SizePriceAnnotation(_lastPriceAnnotation);
                }

                if (chart1.Annotations.Contains(_yAxisAnnotation))
                {
                    SizePriceAnnotation(_yAxisAnnotation);
                }

                if (chart1.Annotations.Contains(_xAxisAnnotation))
                {
                    SizeDateAnnotation(_xAxisAnnotation);
                }

                if (chart1.Annotations.Contains(_entryPriceAnnotation))
                {
                    SizePriceAnnotation(_entryPriceAnnotation);
                }

                if (chart1.Annotations.Contains(_stopPriceAnnotation))
                {
                    SizePriceAnnotation(_stopPriceAnnotation);
                }

                if (chart1.Annotations.Contains(_targetPriceAnnotation))
                {
                    SizePriceAnnotation(_targetPriceAnnotation);
                }

                HighlightPrePostMarket();

                ResetTradeAnnotationLocations();

                // Pins the y-axis annotation to the current right end of the X axis.
                _yAxisAnnotation.X = _chartArea.AxisX.Maximum;

                SizeInnerPlot();

                SetGridLines();

                SetDateLabels();

                SetChartPriorDayCloseFromLastPriceListener(_current_last_Price);

                // Invalidate only queues a repaint, so the annotation steps below still complete
                // before the chart is next painted.
                chart1.Invalidate();

                AssignChartType();

                UpdateWindowTitle();

                ShowHideHistoricalArrow();

                RestoreAnnotations();

                SetLastPriceAnnotation(true);

                SetComparisonSymbolsCompareTypeAnnotations(ComparisonSymbolState.Mode);

                SetIndicatorAnnotations();

                //function for editing limit alert annotations, by editing those annotations it prevents's duplicated annotations
                ResizeAlertAnnotations();

                // Same swing-exit rule as in the browser path.
                if ((_swingExit > 0) && (!TimeframeIntraday()) && _showSmartRiskLevels)
                {
                    DrawSwingExit();
                }
                else
                {
                    RemoveSwingExit();
                }

                DeleteAllBPlusAnnotations();

                //Toolbar
                AddChartToolbar();

                if (NeedsToDrawTradeData())
                {
                    DrawTrade(_tradeData);
                }

                AddSmartStopLines();

                //At top again
                bool createAnnotation = false;
                // As in the browser path, limit alerts are created on the first completed draw and
                // updated on every later one.
                if (!_chartDrawn)
                {
                    createAnnotation = true;
                }
                _chartDrawn = true;
                //function for editing limit alert annotations
                if (createAnnotation)
                {
                    AddLimitAlertAnnotations();
                }
                else
                {
                    UpdateBrowserLimitAlerts();
                }
                AddHistoricalAiTrades();
                ArrangeYAxisLabels();

                if (!_chartLoaded)
                {
                    _ = DateTime.Now - _chartStartLoadTime;
                }
                // Set after the first completed legacy pass and not cleared here.
                _chartLoaded = true;

                // Earnings annotations are removed and added again on every pass, so each resize
                // rebuilds them instead of adding a second set.
                RemoveEarningsAnnotations();
                AddEarningsAnnotations();
                ResizeStatusNotification();

                // Timing runs from legacyStart, so the logged duration covers only the legacy
                // path.
                double resizeTime = (DateTime.Now - legacyStart).TotalMilliseconds;
                ChartPerfLog.Log(this, string.Format("[ResizeChart] COMPLETED in {0:F2}ms - Symbol={1}", resizeTime, _symbol));
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }
        /// <summary>
        /// Fits the visible bar count to the chart width. After settling the right-edge bars, it
        /// moves the oldest bars into _hiddenPricePoints when bars would be narrower than
        /// _pixelsPerBarMinimum. When there is room, it brings hidden bars back instead. It also
        /// sets chart1's minimum width.
        /// </summary>
        private void SetPriceSeriesDataPoints()
        {
            AdjustFutureBarsIfRequired();

            double segmentWidth = 0;
            int priceSeriesPointCount = 0;

            // Only move chart data with pixel spacing if data exists
            if (_priceSeries.DoesNotHavePoints())
            {
                return;
            }

            priceSeriesPointCount = _priceSeries.Points.Count;

            // The axis scale is recalculated first so pixel positions reflect the current size and
            // point count. segmentWidth is pixels per bar; for example, a 600 px plot with 200
            // points gives 3.
            _chartArea.RecalculateAxesScale();
            double segmentStart = _chartArea.AxisX.ValueToPixelPosition(_chartArea.AxisX.Minimum);
            double width = _chartArea.AxisX.ValueToPixelPosition(_chartArea.AxisX.Maximum) - segmentStart;
            segmentWidth = width / priceSeriesPointCount;

            // Count the number of bars that will comfortably fit in the chart window
            int maxBarsAllowed = (int)(Math.Floor(width / _pixelsPerBarMinimum));

            // Set the horizontal scroll width accordingly to MINIMUM_BARS_TO_DISPLAY
            int minimumWidth = (int)_pixelsPerBarMinimum * MINIMUM_BARS_TO_DISPLAY;
            // Don't allow the chart too small
            if (minimumWidth < MINIMUM_CHART_WIDTH)
                minimumWidth = MINIMUM_CHART_WIDTH;

            // The minimum width is the integer part of _pixelsPerBarMinimum times
            // MINIMUM_BARS_TO_DISPLAY, raised to MINIMUM_CHART_WIDTH if smaller. It is applied
            // before the width check, so it is set even when the plot has no width.
            chart1.MinimumSize = new Size(minimumWidth, 0);

            // With no positive plot width there is nothing to fit, so only a repaint is requested
            // and the series stay as they are.
            if (width <= 0)
            {
                chart1.Invalidate();
                return;
            }

            // Workaround for charting bug when x values in series
            // are not ascending (MAIN does not send volume points in correct order)
            checkVolumeXPointsInOrder(_volumeSeries);
            checkVolumeXPointsInOrder(_volumeAvgSeries);

            // Bars narrower than the minimum trigger trimming down to maxBarsAllowed = floor(width
            // / _pixelsPerBarMinimum). Example: 600 px with a minimum of 4 and 200 points gives
            // segmentWidth 3 and maxBarsAllowed 150, so the 50 oldest bars move to
            // _hiddenPricePoints.
            if ((segmentWidth != 0) && (segmentWidth < _pixelsPerBarMinimum))
            {
                // Remove price, volume and volume avg DataPoints
                while (_priceSeries.Points.Count > maxBarsAllowed)
                {
                    var list = new List<DataPoint>();

                    // The oldest bar of each series is taken at index 0, since the price, volume
                    // and volume-average series are kept with matching bars at the same index.
                    DataPoint price = _priceSeries.Points[0];
                    DataPoint volume = _volumeSeries.Points[0];
                    DataPoint volumeAvg = _volumeAvgSeries.Points[0];
                    list.Add(price);
                    list.Add(volume);
                    list.Add(volumeAvg);

                    // The price bar's X value is kept so that only indicator points at that same
                    // time are removed below, because indicator series may skip bars whose values
                    // are missing.
                    double dateTime = price.XValue;
                    if (_priceSeries.Points.Count > 0) _priceSeries.Points.RemoveAt(0);
                    if (_volumeSeries.Points.Count > 0) _volumeSeries.Points.RemoveAt(0);
                    if (_volumeAvgSeries.Points.Count > 0) _volumeAvgSeries.Points.RemoveAt(0);

                    if (NotPrimitiveMode)
                    {
                        var CurrentChartIndicatorsCopy = CurrentChartIndicators.ToList();
                        foreach (var tiqColumn in CurrentChartIndicatorsCopy)
                        {
                            if (tiqColumn.Series.DoesNotHavePoints())
                            {
                                continue;
                            }

                            if (tiqColumn.Series.Points.Count > 0)
                            {
                                if (tiqColumn.Series.Points[0].XValue == dateTime)
                                {
                                    tiqColumn.Series.Points.RemoveAt(0);
                                }
                            }

                            foreach (var childTIQColumn in tiqColumn.ChildIndicators)
                            {
                                if (childTIQColumn.Series.DoesNotHavePoints())
                                {
                                    continue;
                                }

                                if (childTIQColumn.Series.Points.Count > 0)
                                {
                                    if (childTIQColumn.Series.Points[0].XValue == dateTime)
                                    {
                                        childTIQColumn.Series.Points.RemoveAt(0);
                                    }
                                }
                            }
                        }
                    }
                    // Hidden bars are appended, so the last list in _hiddenPricePoints is the one
                    // next to the visible data, and it is the first one restored.
                    _hiddenPricePoints.Add(list);
                } return;
            }
            else if (_hiddenPricePoints.Count > 0 && _priceSeries.Points.Count < maxBarsAllowed)
            {
                // Add price, volume and volume avg DataPoints
                while (_priceSeries.Points.Count < maxBarsAllowed && _hiddenPricePoints.Count > 0)
                {
                    // Runs only when bars are wide enough, some are hidden and fewer than
                    // maxBarsAllowed are shown. Example: widening to 800 px with a minimum of 4
                    // allows 200 bars, so with 150 visible and 50 hidden, all 50 come back, most
                    // recently hidden first, each inserted at index 0.
                    var list = _hiddenPricePoints.Last();

                    DataPoint price = list[0];
                    _priceSeries.Points.Insert(0, price);

                    var tiPoint = (TIDataPoint)price;
                    // Tooltip, volume style and indicator points are rebuilt the same way as in
                    // AdjustFutureBarsIfRequired, but inserted at the front instead of appended.
                    _priceSeries.Points[0].ToolTip = //toolTip
                    GetTooltip(tiPoint.Start,
                                tiPoint.Open, tiPoint.High, tiPoint.Low,
                                tiPoint.Close, tiPoint.Volume, list[2].YValues[0]);

                    DataPoint volume = list[1]; // DataPoint volume
                    StyleVolumePoint((TIDataPoint)price, volume);
                    _volumeSeries.Points.Insert(0, volume);

                    DataPoint volumeAvg = list[2]; // DataPoint volume average, not sure why is DataPoint instead of a double
                    _volumeAvgSeries.Points.Insert(0, volumeAvg);

                    if (NotPrimitiveMode)
                    {
                        var tIQColumns = CurrentChartIndicators.ToAddToChartList();
                        foreach (var tiqColumn in tIQColumns)
                        {
                            double value = tiPoint.RowData.GetAsDouble(tiqColumn.ResolvedReferenceName(), Double.NaN);
                            if (!double.IsNaN(value)) //chart object now can hold null values, for missing points
                            {
                                if (tiqColumn.Series != null)
                                    tiqColumn.Series.Points.Insert(0, tiPoint.GetIndicatorPoint(tiqColumn));
                            }

                            foreach (var childTIQColumn in tiqColumn.ChildIndicators)
                            {
                                if (!double.IsNaN(tiPoint.RowData.GetAsDouble(childTIQColumn.ResolvedReferenceName(), Double.NaN))) //chart object now can hold null values
                                {
                                    if (childTIQColumn.Series != null)
                                        childTIQColumn.Series.Points.Insert(0, tiPoint.GetIndicatorPoint(childTIQColumn));
                                }
                            }
                        }
                    }
                    // Removing the restored list makes the next pass pick the bar before it.
                    _hiddenPricePoints.Remove(list);
                }
                return;
            }
        }

        /// <summary>
        /// Collapses or expands the earnings menu according to the free width in the toolbar panel
        /// and the panel's height, then resizes the status notification. It returns early when the
        /// toolbar or its earnings menu is missing.
        /// </summary>
        private void ResizeEarningsNotification()
        {
            try
            {
                if (_MenuToolBar == null || _MenuToolBar.EarningsMenu == null) return;

                flowLayoutPanelMenuContainer.SuspendLayout();

                // Free width is the panel width less the widths of controls tagged PnlLabel or
                // with a CurrentPosition_ prefix, compared case-insensitively. Example: a 600 px
                // panel holding 150 px of such controls leaves 450.
                int remainingControlsWidth = flowLayoutPanelMenuContainer.Width;

                foreach (var control in flowLayoutPanelMenuContainer.Controls.OfType<Control>().Where(x => (x.Tag != null && (x.Tag.ToString().EqualsIgnoreCase("PnlLabel") || x.Tag.ToString().StartWithIgnoreCase("CurrentPosition_")))))
                {
                    remainingControlsWidth -= control.Width;
                }

                // An expanded menu collapses when its Right plus 10 exceeds the free width; in the
                // example, a Right of 460 against 450 collapses it. It also collapses when the
                // panel is more than 7 px taller than the menu.
                if ((_MenuToolBar.EarningsMenu.IsExpanded && remainingControlsWidth < _MenuToolBar.EarningsMenu.Right + 10) ||
                    (flowLayoutPanelMenuContainer.Height > (_MenuToolBar.EarningsMenu.Height + 7))) //taking last character out of small menu because of TOOLTIP bug
                {
                    //If after expanding we can show the non-expanded versions
                    toolTip1.SetToolTip(_MenuToolBar.EarningsMenu.MenuPictureBox, _MenuToolBar.EarningsMenu.ToolTip);
                    // The menu's tooltip text is attached to its picture box just before
                    // collapsing.
                    _MenuToolBar.EarningsMenu.ToggleCollapse();
                }
                else if (_MenuToolBar.EarningsMenu.IsCollapsed && remainingControlsWidth > _MenuToolBar.EarningsMenu.ExpandedWidth + _MenuToolBar.EarningsMenu.Left + 5)
                {
                    // Expands only when the menu is collapsed, the free width exceeds
                    // ExpandedWidth plus Left plus 5, and the panel height passes the same 7 px
                    // test. That last test keeps the collapse condition above from firing again on
                    // the next call.
                    if ((flowLayoutPanelMenuContainer.Height <= (_MenuToolBar.EarningsMenu.Height + 7))) //taking last character out of small menu because of TOOLTIP bug
                    {
                        _MenuToolBar.EarningsMenu.ToggleExpand();
                    }
                }
                flowLayoutPanelMenuContainer.ResumeLayout();
                ResizeStatusNotification();
            }
            catch (Exception ex)
            {
                _ = ex.StackTrace;
            }
        }
        /// <summary>
        /// Writes a diagnostic dump of the chart to the GuiEnvironment log, labelled with the
        /// caller's from text. It covers counts, every series with all its points, each chart
        /// area's X and Y2 axis settings, and every annotation.
        /// </summary>
        private void LogChartSummary(string from)
        {
            GuiEnvironment.LogMessage("Chart Summary: from=" + from +
                ", symbol=" + _symbol +
                ", series=" + chart1.Series.Count +
                ", chartareas=" + chart1.ChartAreas.Count +
                ", timeframe=" + ChartTimeframe);

            var chartSeriesList = chart1.Series.ToList();
            foreach (var series in chartSeriesList)
            {
                string indicator = "";
                // If several indicators share the series, the last match in CurrentChartIndicators
                // supplies the label.
                foreach (var tiqColumn in CurrentChartIndicators)
                {
                    if (tiqColumn.Series == series)
                    {
                        indicator = " " + "(" + tiqColumn.ReferenceName + ")";
                    }
                }
                GuiEnvironment.LogMessage("Series: " + series.Name + indicator + ", chartarea=" + series.ChartArea);
                int i = 0;
                // One log line is written per point, so the dump grows with the number of bars.
                foreach (var point in series.Points)
                {
                    GuiEnvironment.LogMessage("Point for " + series.Name + indicator + ", i=" + i +
                        ", x=" + point.XValue + ", values=" + string.Join(", ", point.YValues));
                    i++;
                }
            }

            var chartAreasList = chart1.ChartAreas.ToList();
            foreach (var chartarea in chartAreasList)
            {
                GuiEnvironment.LogMessage("ChartArea: " + chartarea.Name);
                GuiEnvironment.LogMessage("AxisX Interval: " + chartarea.AxisX.Interval);
                GuiEnvironment.LogMessage("AxisX Minimum: " + chartarea.AxisX.Minimum);
                GuiEnvironment.LogMessage("AxisX Maximum: " + chartarea.AxisX.Maximum);
                GuiEnvironment.LogMessage("AxisX IntervalOffset: " + chartarea.AxisX.IntervalOffset);
                GuiEnvironment.LogMessage("AxisX IntervalAutoMode: " + chartarea.AxisX.IntervalAutoMode);
                GuiEnvironment.LogMessage("AxisY2 Interval: " + chartarea.AxisY2.Interval);
                GuiEnvironment.LogMessage("AxisY2 Minimum: " + chartarea.AxisY2.Minimum);
                GuiEnvironment.LogMessage("AxisY2 Maximum: " + chartarea.AxisY2.Maximum);
                GuiEnvironment.LogMessage("AxisY2 IntervalOffset: " + chartarea.AxisY2.IntervalOffset);
                GuiEnvironment.LogMessage("AxisY2 IntervalAutoMode: " + chartarea.AxisY2.IntervalAutoMode);
            }

            var chartAnnotationsList = chart1.Annotations.ToList();
            foreach (var annotation in chartAnnotationsList)
            {
                GuiEnvironment.LogMessage("Annotation: " + annotation.Name +
                    ", value=" + annotation.Y + ", width=" + annotation.Width + ", linewidth=" + annotation.LineColor +
                    ", isinfinitive=" + annotation.IsSelected +
                    ", color=" + annotation.LineColor.R + " " + annotation.LineColor.G + " " + annotation.LineColor.B +
                    ", visible=" + annotation.Visible + ", axisx=" + annotation.AxisX + ", axisy=" + annotation.AxisY);
            }
        }

        /// <summary>
        /// Shows the historical arrow while bars are held back past the right edge and hides it
        /// otherwise. Hiding only clears Visible and leaves the annotation in the collection.
        /// </summary>
        private void ShowHideHistoricalArrow()
        {
            if (InHistoryMode())
            {
                AddHistoricalArrowAnnotation();
            }
            else
            {
                _historicalArrowImage.Visible = false;

            }
        }

        private bool InHistoryMode()
        {
            // History mode means a nonzero right-edge offset outside primitive mode; it is the
            // same offset that AdjustFutureBarsIfRequired uses for _futurePricePoints.
            return (_rightEdgeBarsFromCurrent != 0) && NotPrimitiveMode;
        }

        /// <summary>
        /// Refreshes the arrow's image and position on every call but adds it only when no
        /// annotation named HISTORICAL_ARROW exists, so repeated resizes do not duplicate it.
        /// Failures are ignored.
        /// </summary>
        private void AddHistoricalArrowAnnotation()
        {
            try
            {
                _historicalArrowImage.Name = "HISTORICAL_ARROW";

                _historicalArrowImage.AllowSelecting = true;

                SetHistoricalArrowAnnotationImage();

                SetHistoricalArrowAnnotationLocation();

                _historicalArrowImage.Visible = true;

                if (chart1.Annotations.FindByName(_historicalArrowImage.Name) == null)
                {
                    chart1.Annotations.Add(_historicalArrowImage);
                }
            }
            catch (Exception ex)
            {
                _ = ex.StackTrace;
            }
        }

        /// <summary>
        /// Binds the arrow to the main area's X and Y2 axes with IsSizeAlwaysRelative off, so X, Y,
        /// Width and Height from GetHistoricalArrowRectangle are read in axis values rather than as
        /// chart percentages.
        /// </summary>
        private void SetHistoricalArrowAnnotationLocation()
        {
            ChartRectangle historicalArrowRectangle = GetHistoricalArrowRectangle();
            _historicalArrowImage.AxisX = _chartArea.AxisX;
            _historicalArrowImage.AxisY = _chartArea.AxisY2;
            _historicalArrowImage.IsSizeAlwaysRelative = false;
            _historicalArrowImage.X = historicalArrowRectangle.X;
            _historicalArrowImage.Y = historicalArrowRectangle.Y;
            _historicalArrowImage.Width = historicalArrowRectangle.Width;
            _historicalArrowImage.Height = historicalArrowRectangle.Height;
        }
    }
}
