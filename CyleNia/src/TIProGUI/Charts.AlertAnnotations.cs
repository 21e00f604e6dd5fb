/*
 * Places an alert arrow on the price chart at the bar that holds the alert time, and sends the
 * same alert, support/resistance lines and earnings marker to a browser chart through a script
 * bridge. It also builds bar tooltips, culture-aware date formats and the window title, and
 * computes the y-axis range. AddAlertAnnotations and ResizeAlertAnnotations walk _priceSeries and
 * use DateTimeIsOnThisBar to find the bar, then set the shared _arrowAnnotation.
 * AddBrowserAlertAnnotations instead searches _initialTIDataPoints and sends only an X value. Most
 * of these methods catch any exception and return without rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.Serialization;
using System.Globalization;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using static CyleNia.ZenbeLio.TopListRequest;


namespace CyleNia.TIProGUI
{
    public partial class Charts : System.Windows.Forms.Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, Listener, IHandlesAIData , IContextMenuStrip, ISymbolLinkingChannel

    {
        #region Object Instance Members

        void AddAlertAnnotations()
        {
            // In primitive mode neither the native arrow nor the browser alert is produced.
            if (PrimitiveMode)
                return;

            try
            {
                if (_alertAnnotation is not null)
                {
                    var _ = _alertAnnotation.Date;
                }
                else
                {
                    // With no alert set, the browser path still runs, so the bridge is sent an
                    // empty LimitAlertImageViewModel.
                    AddBrowserAlertAnnotations();
                    return;
                }

                // There is no break, so every matching bar repositions the same annotation, and
                // the last match decides where the arrow ends up.
                for (int i = 0; i < _priceSeries.Points.Count; i++)
                {
                    TIDataPoint dp = _priceSeries.Points[i] as TIDataPoint;
                    TIDataPoint dpNext = null;
                    if (dp is null)
                        continue;

                    // Find the next data point if not last item.
                    if (i + 1 < _priceSeries.Points.Count)
                        dpNext = _priceSeries.Points[i + 1] as TIDataPoint;
                    // The alert time is cut to the whole minute, so seconds and fractions are
                    // dropped: 09:31:45.8 becomes 09:31:00 before the bar test.
                    DateTime dateTime = _alertAnnotation.Date.Date.AddHours(_alertAnnotation.Date.Hour).AddMinutes(_alertAnnotation.Date.Minute);
                    if (DateTimeIsOnThisBar(dp, dpNext, dateTime))
                    {
                        // The arrow is plotted against AxisY2, the price axis used throughout this
                        // file, and is clipped to the main chart area.
                        _arrowAnnotation.ClipToChartArea = _chartArea.Name;
                        _arrowAnnotation.IsSizeAlwaysRelative = false;
                        _arrowAnnotation.ImageWrapMode = ChartImageWrapMode.Scaled;

                        _arrowAnnotation.AxisX = _chartArea.AxisX;
                        _arrowAnnotation.AxisY = _chartArea.AxisY2;
                        
                        // Because IsSizeAlwaysRelative is false, width and height are in axis
                        // units, converted from the arrow bitmap's pixel size so the arrow keeps
                        // its on-screen size as the axes zoom.
                        _arrowAnnotation.Width = GetAxisDistance(Properties.Resources.blue_arrow_down.Width, _chartArea.AxisX);
                        _arrowAnnotation.Height = GetAxisDistance(Properties.Resources.blue_arrow_down.Height, _chartArea.AxisY2);

                        _arrowAnnotation.AnchorX = dp.XValue;
                        // An up arrow sits below the bar's low, and a down arrow sits above the
                        // high plus its own height. GetArrowPosition then adds a margin of 2% of
                        // the axis range.
                        if (_alertAnnotation.Up)
                        {
                            _arrowAnnotation.Image = "ALERT_UP_ARROW";
                            _arrowAnnotation.AnchorY = GetArrowPosition(dp.Low, _alertAnnotation.Up);
                        }
                        else
                        {
                            _arrowAnnotation.Image = "ALERT_DOWN_ARROW";
                            _arrowAnnotation.AnchorY = GetArrowPosition(dp.High + _arrowAnnotation.Height, _alertAnnotation.Up);
                        }
                        _arrowAnnotation.ToolTip = "Alert from " + _alertAnnotation.Date.ToString("yyyy-MM-dd HH:mm:ss") + "\n" + _alertAnnotation.Description;
                        _arrowAnnotation.BackColor = _colorArrow;
                        // Repeat calls reuse the single _arrowAnnotation, and this check keeps it
                        // from being added to the collection twice.
                        if (!chart1.Annotations.Contains(_arrowAnnotation))
                        {
                            chart1.Annotations.Add(_arrowAnnotation);
                        }
                    }
                }
                // The browser chart is updated after the native arrow, using its own search over
                // _initialTIDataPoints.
                AddBrowserAlertAnnotations();
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }
        /// <summary>
        /// Finds the first bar in _initialTIDataPoints that holds the minute-truncated alert time
        /// and sends its XValue with the tooltip and direction to the script bridge. If no bar
        /// matches, XValue stays null but the model is still sent.
        /// </summary>
        void AddBrowserAlertAnnotations()
        {
            if (PrimitiveMode)
                return;

            try
            {
                if (_alertAnnotation is not null)
                {
                    var _ = _alertAnnotation.Date;
                }
                else
                {
                    // The null-conditional call skips the bridge entirely when no script executor
                    // is attached.
                    _chartJSBridgeExcuteScript?.ExecuteLimitAlertImageData(new CyleNia.TIProGUI.Charting.JavaScriptBridge.Models.LimitAlertImageViewModel());
                    return;
                }

                double? xValue = null;

                for (int i = 0; i < _initialTIDataPoints.Count; i++)
                {
                    TIDataPoint dp = _initialTIDataPoints[i];
                    TIDataPoint dpNext = null;
                    if (dp is null)
                        continue;

                    // Find the next data point if not last item.
                    if (i + 1 < _initialTIDataPoints.Count)
                        dpNext = _initialTIDataPoints[i + 1];
                    DateTime dateTime = _alertAnnotation.Date.Date.AddHours(_alertAnnotation.Date.Hour).AddMinutes(_alertAnnotation.Date.Minute);
                    if (DateTimeIsOnThisBar(dp, dpNext, dateTime))
                    {
                        xValue = dp.XValue;
                        // Unlike the native path, the search stops at the first matching bar.
                        break;
                    }
                }

                var limitAlertImage = new CyleNia.TIProGUI.Charting.JavaScriptBridge.Models.LimitAlertImageViewModel
                {
                    Tooltip = "Alert from " + _alertAnnotation.Date.ToString("yyyy-MM-dd HH:mm:ss") + "\n" + _alertAnnotation.Description,
                    Up = _alertAnnotation.Up,
                    XValue = xValue
                };
                _chartJSBridgeExcuteScript?.ExecuteLimitAlertImageData(limitAlertImage);
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// Copies each stored SupportResistanceLine into a view model for the browser chart. A null
        /// or empty list returns before the bridge is called, so nothing is sent.
        /// </summary>
        void AddBrowserSupportResistanceLines()
        {
            if (_supportResistanceLines == null || _supportResistanceLines.Count == 0)
                return;

            List<CyleNia.TIProGUI.Charting.JavaScriptBridge.Models.SupportResistanceLineViewModel> supportResistanceLines = [];
            foreach (SupportResistanceLine item in _supportResistanceLines)
            {
                supportResistanceLines.Add(new CyleNia.TIProGUI.Charting.JavaScriptBridge.Models.SupportResistanceLineViewModel
                {
                    Price = item.Level,
                    IsSupport = item.IsSupport,
                    From = item.From,
                    To = item.To,
                });
            }

            _chartJSBridgeExcuteScript?.ExecuteSupportResistanceLinesData(supportResistanceLines);
        }

        /// <summary>
        /// Builds the lines from alert rows through GetSupportResistanceLines. A null or empty list
        /// sends nothing.
        /// </summary>
        void AddBrowserSupportResistanceLines(List<RowData> alerts)
        {
            if (alerts == null || alerts.Count == 0)
                return;

            List<CyleNia.TIProGUI.Charting.JavaScriptBridge.Models.SupportResistanceLineViewModel> supportResistanceLines = GetSupportResistanceLines(alerts);
            _chartJSBridgeExcuteScript?.ExecuteSupportResistanceLinesData(supportResistanceLines);
        }

        /// <summary>
        /// Turns alert rows into support/resistance line models. The row's time becomes To, and the
        /// encoded description supplies the price ("p") and the start date ("mdy"). A row is
        /// skipped if it has no time, a code that is neither support nor resistance, a zero price
        /// or no start date. The result is sorted with the newest To first.
        /// </summary>
        public static List<CyleNia.TIProGUI.Charting.JavaScriptBridge.Models.SupportResistanceLineViewModel> GetSupportResistanceLines(List<RowData> alerts, bool nextSupportResistance = false)
        {
            List<CyleNia.TIProGUI.Charting.JavaScriptBridge.Models.SupportResistanceLineViewModel> supportResistanceLines = [];

            foreach (RowData alert in alerts)
            {
                DateTime? to = CommonAlertFields.GetTime(alert);
                if (to is null) continue;
                string alertCode = CommonAlertFields.GetAlertType(alert, "");
                string alertDescription = alert.GetAsString(CommonAlertFields.ALT_DESCRIPTION, "");
                // If a code counts as both support and resistance, IsSupport is true. The flag
                // nextSupportResistance is passed unchanged to both classifiers.
                bool isSupport = IsSupportAlertCode(alertCode, nextSupportResistance);
                bool isResistance = IsResistanceAlertCode(alertCode, nextSupportResistance);
                bool isNotSupport = !isSupport;
                if (!isResistance && isNotSupport) continue;
                System.Collections.Specialized.NameValueCollection description = DescriptionFormatter.ParseEncodedDescription(alertDescription);
                ServerFormats.TryParse(description["p"], out double resistancePrice);
                DateTime? from = GetAltDescriptionDateTime(description["mdy"]);
                // A zero price, which includes a "p" value that gave 0, drops the row.
                if (from is null || resistancePrice == 0) continue;

                supportResistanceLines.Add(new CyleNia.TIProGUI.Charting.JavaScriptBridge.Models.SupportResistanceLineViewModel
                {
                    IsSupport = isSupport,
                    Price = resistancePrice,
                    From = from,
                    To = to,
                    Symbol = CommonAlertFields.GetSymbol(alert, ""),
                    Code = alertCode,
                });
            }

            if (supportResistanceLines.Count == 0)
            {
                return [];
            }

            // Every To is non-null at this point, because rows without a time were skipped, so the
            // MinValue fallback never affects the order.
            supportResistanceLines = [.. supportResistanceLines.OrderByDescending(x => x.To.GetValueOrDefault(DateTime.MinValue))];
            return supportResistanceLines;
        }

        /// <summary>
        /// Recomputes only the arrow's size, anchor and image after a zoom or resize. Unlike
        /// AddAlertAnnotations, it adds nothing to the chart, leaves the tooltip and colour
        /// unchanged, skips the browser and has no primitive-mode check.
        /// </summary>
        void ResizeAlertAnnotations()
        {
            try
            {
                if (_alertAnnotation is not null)
                {
                    var _ = _alertAnnotation.Date;
                }
                else
                {
                    return;
                }
                for (int i = 0; i < _priceSeries.Points.Count; i++)
                {
                    TIDataPoint dp = _priceSeries.Points[i] as TIDataPoint;
                    TIDataPoint dpNext = null;
                    if (dp is null)
                        continue;

                    // Find the next data point if not last item.
                    if (i + 1 < _priceSeries.Points.Count)
                        dpNext = _priceSeries.Points[i + 1] as TIDataPoint;
                    DateTime dateTime = _alertAnnotation.Date.Date.AddHours(_alertAnnotation.Date.Hour).AddMinutes(_alertAnnotation.Date.Minute);
                    if (DateTimeIsOnThisBar(dp, dpNext, dateTime))
                    {
                        _arrowAnnotation.Width = GetAxisDistance(Properties.Resources.blue_arrow_down.Width, _chartArea.AxisX);
                        _arrowAnnotation.Height = GetAxisDistance(Properties.Resources.blue_arrow_down.Height, _chartArea.AxisY2);
                        _arrowAnnotation.AnchorX = dp.XValue;

                        if (_alertAnnotation.Up)
                        {
                            _arrowAnnotation.Image = "ALERT_UP_ARROW";
                            _arrowAnnotation.AnchorY = GetArrowPosition(dp.Low, _alertAnnotation.Up);
                        }
                        else
                        {
                            _arrowAnnotation.Image = "ALERT_DOWN_ARROW";
                            _arrowAnnotation.AnchorY = GetArrowPosition(dp.High + _arrowAnnotation.Height, _alertAnnotation.Up);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        void SetArrowTheme()
        {
            // Lets a theme change recolour the existing arrow without rebuilding it.
            _arrowAnnotation.BackColor = _colorArrow;
        }

        /// <summary>
        /// Decides whether a time falls in thisBar by three tests in order. First, it checks that
        /// the time lies in the range from this bar's start up to the next bar's start: a 09:30 bar
        /// followed by 09:35 matches 09:33. Second, on daily charts it checks for the same calendar
        /// date. Third, for the last intraday bar, it checks that the time is before the computed
        /// next start. Otherwise it returns false.
        /// </summary>
        bool DateTimeIsOnThisBar(TIDataPoint thisBar, TIDataPoint nextBar , DateTime dateTime)
        {
            bool ok = false;

            // The upper bound is exclusive, so a time equal to the next bar's start belongs to the
            // next bar.
            if(thisBar.Start <= dateTime && nextBar != null && nextBar.Start > dateTime) return true;

            if (ChartTimeframe == ChartTimeframe.Daily)
            {
                if (thisBar.Start.ToString("yyyy-MM-dd") == dateTime.ToString("yyyy-MM-dd"))
                {
                    return true;
                }
            }

            if (this.TimeframeIntraday())
            {
                if (thisBar.Start <= dateTime)
                {
                    // With no following bar, the end of the last bar comes from the timeframe: a
                    // 15-minute bar starting 15:45 covers times up to but not including 16:00.
                    if(nextBar == null && GetNextBarStart(thisBar.Start) > dateTime) return true;
                }
            }

            return ok;
        }

        /// <summary>
        /// Returns where the bar after thisBarStart would begin. Weekly adds 7 days, Monthly adds
        /// one calendar month, and any timeframe not listed, including Daily, adds one day.
        /// </summary>
        DateTime GetNextBarStart(DateTime thisBarStart)
        {
            if(ChartTimeframe == ChartTimeframe.OneMinute) return thisBarStart.AddMinutes(1);
            if (ChartTimeframe == ChartTimeframe.TwoMinute) return thisBarStart.AddMinutes(2);
            if (ChartTimeframe == ChartTimeframe.ThreeMinute) return thisBarStart.AddMinutes(3);
            if (ChartTimeframe == ChartTimeframe.FiveMinute) return thisBarStart.AddMinutes(5);
            if (ChartTimeframe == ChartTimeframe.TenMinute) return thisBarStart.AddMinutes(10);
            if (ChartTimeframe == ChartTimeframe.FifteenMinute) return thisBarStart.AddMinutes(15);
            if (ChartTimeframe == ChartTimeframe.ThirtyMinute) return thisBarStart.AddMinutes(30);
            if (ChartTimeframe == ChartTimeframe.SixtyMinute) return thisBarStart.AddMinutes(60);
            if (ChartTimeframe == ChartTimeframe.Monthly) return thisBarStart.AddMonths(1);
            if (ChartTimeframe == ChartTimeframe.Weekly) return thisBarStart.AddDays(7);
            else return thisBarStart.AddDays(1);
        }

        double GetArrowPosition(double price, bool up)
        {
            // The margin is 2% of the visible AxisY2 range. For an axis from 100 to 150 it is 1.0,
            // so an up arrow for a low of 120 is anchored at 119.
            var axis = (_chartArea.AxisY2.Maximum - _chartArea.AxisY2.Minimum) * 0.02;
            if (!up)
            {
                return price + axis;
            }
            else
            {
                return price - axis;
            }
        }
        /// <summary>
        /// Builds the multi-line bar tooltip. With a start time it leads with a Time line, using
        /// culture day/month order and adding HH:mm on intraday charts. Prices use GetPriceFormat,
        /// and volumes are truncated to whole numbers with group separators, so 1234.9 shows as
        /// "1,235" only after N0 formatting of the truncated 1234, giving "1,234".
        /// </summary>
        string GetTooltip(DateTime? start, double open, double high, double low, double close, double volume, double volumeAvg)
        {
            string date = "";
            // A NaN average is shown as 0, since casting NaN to an integer gives no usable value.
            if(double.IsNaN(volumeAvg))
            {
                volumeAvg = 0;
            }
            if (start.HasValue == true)
            {
                if (TimeframeIntraday() == true)
                {
                    date = start.Value.ToString(TooltipDateFormat() + " HH:mm");
                }
                else
                {
                    date = start.Value.ToString(TooltipDateFormat());
                }

                return "Time \t= " + date + 
                "\nOpen \t= $" + open.ToString(GetPriceFormat(open)) + 
                "\nHigh \t= $" + high.ToString(GetPriceFormat(high)) +
                "\nLow \t= $" + low.ToString(GetPriceFormat(low)) +
                "\nClose \t= $" + close.ToString(GetPriceFormat(close)) +
                "\nVolume \t= " + ((long)volume).ToString("N0") +
                "\nVol Avg \t= " + ((long)volumeAvg).ToString("N0");
            }
            else
            {
                // Without a start time the Open line uses the culture's currency format instead of
                // "$" plus GetPriceFormat, and the last label reads "Volume Avg".
                return "Open \t= " + open.ToString("C2") + 
                "\nHigh \t= $" + high.ToString(GetPriceFormat(high)) +
                "\nLow \t= $" + low.ToString(GetPriceFormat(low)) +
                "\nClose \t= $" + close.ToString(GetPriceFormat(close)) +
                "\nVolume \t= " + ((long)volume).ToString("N0") +
                "\nVolume Avg \t= " + ((long)volumeAvg).ToString("N0");
            }
        }
        
        /// <summary>
        /// Prices at or below 1 get two to four decimals, so 0.5 shows "0.50" and 0.1234 shows
        /// "0.1234". Larger prices get two decimals with group separators, so 1234.5 shows
        /// "1,234.50".
        /// </summary>
        string GetPriceFormat(double price)
        {
            string priceFormat = "N2";
            if (price <= 1)
            {
                priceFormat = "0.00##";
            }
            return priceFormat;
        }


        #endregion
        #region Earnings
        /// <summary>
        /// Chooses the earnings strip colour each time it is read, so a new strip follows the
        /// current theme.
        /// </summary>
        private Color _currentRectangleColor
        {
            get
            {
                if (IsDarkTheme)
                    return _rectangleColorDark;
                else
                    return _rectangleColorLight;
            }
        }

        /// <summary>
        /// Removes, disposes and clears both earnings objects. The null assignments let the null
        /// checks in later calls see that nothing is drawn.
        /// </summary>
        private void RemoveEarningsAnnotations()
        {
            if (_rectangleStripEarnings != null)
            {
                _chartArea.AxisX.StripLines.Remove(_rectangleStripEarnings);
                _rectangleStripEarnings?.Dispose();
                _rectangleStripEarnings = null;
            }

            if (_earningsAnnotation != null)
            {
                chart1.Annotations.Remove(_earningsAnnotation);
                _earningsAnnotation?.Dispose();
                _earningsAnnotation = null;
            }
        }

        /// <summary>
        /// Marks the most recent earnings date. It runs only when both the date and its timing code
        /// are set. It finds the first bar whose start falls on that date, anchors an image at the
        /// bottom of AxisY2 and adds a shaded strip line over that bar. The browser bridge is
        /// called whether or not a matching bar was found.
        /// </summary>
        private void AddEarningsAnnotations()
        {
            try
            {

                if (!_pastEarningsDate.HasValue || _pastEarningsDate is null) return;
                DateTime pastEarningsDateNotNull = _pastEarningsDate.Value;

                if (!_pastEarningsDateDecimal.HasValue || _pastEarningsDateDecimal is null) return;
                int pastEarningsDateDecimalNotNull = _pastEarningsDateDecimal.Value;

                int index = 0;
                foreach (TIDataPoint dp in _priceSeries.Points)
                {
                    if (dp.Start.Date == pastEarningsDateNotNull.Date)
                    {
                        _earningsAnnotation = new ImageAnnotation()
                        {
                            Image = "EARNINGS_PAST",
                            AnchorDataPoint = dp,
                            AxisX = _chartArea.AxisX,
                            AxisY = _chartArea.AxisY2,
                            AnchorY = _chartArea.AxisY2.Minimum,
                            ClipToChartArea = _chartArea.Name,
                            IsSizeAlwaysRelative = false,
                        };
                        string timeFrame = "During Market";
                        // The timing code -25 means post-market and -75 means pre-market. Any
                        // other value is labelled "During Market".
                        if (pastEarningsDateDecimalNotNull == -25)
                        {
                            timeFrame = "Post-Market";
                        }
                        else if (pastEarningsDateDecimalNotNull == -75)
                        {
                            timeFrame = "Pre-Market";
                        }
                        string toolTip = "Earnings - " + pastEarningsDateNotNull.ToString(AnnotationLongDateFormat(true)) + " " + timeFrame + " Hours.";
                        _earningsAnnotation.ToolTip = toolTip;

                        // The strip's offset comes from the bar's position in the series, not its
                        // XValue: the fourth bar (index 3) gets offset 3.6 and a width of 0.85.
                        _rectangleStripEarnings = new StripLine()
                        {
                            BackColor = _currentRectangleColor,
                            IntervalOffset = index + 0.6,
                            Interval = -1,
                            StripWidth = 0.85
                        };
                        _chartArea.AxisX.StripLines.Add(_rectangleStripEarnings);

                        chart1.Annotations.Add(_earningsAnnotation);
                        break;
                    }
                    index++;
                }

                _chartJSBridgeExcuteScript?.ExecuteDrawEarningNotificationData(pastEarningsDateDecimalNotNull, pastEarningsDateNotNull.Date);
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// ChartArea.Position is in percent of the whole chart, so each part is scaled by 1% of the
        /// client size. In an 800-pixel-wide chart, an area at X 10% starts at 80 pixels.
        /// </summary>
        private RectangleF ChartAreaClientRectangle(Chart chart, ChartArea chartArea)
        {
            RectangleF areaPosition = chartArea.Position.ToRectangleF();
            float percentWidth = chart.ClientSize.Width / 100f;
            float percentHeight = chart.ClientSize.Height / 100f;
            return new RectangleF(
                percentWidth * areaPosition.X,
                percentHeight * areaPosition.Y,
                percentWidth * areaPosition.Width,
                percentHeight * areaPosition.Height);
        }

        /// <summary>
        /// InnerPlotPosition is in percent of the chart area, not of the chart, so it is scaled by
        /// the area's own pixel rectangle and offset by the area's origin.
        /// </summary>
        private RectangleF InnerPlotPositionClientRectangle(Chart chart, ChartArea chartArea)
        {
            RectangleF innerPlotPosition = chartArea.InnerPlotPosition.ToRectangleF();
            RectangleF chartAreaClientRectangle = ChartAreaClientRectangle(chart, chartArea);
            float percentWidth = chartAreaClientRectangle.Width / 100;
            float percentHeight = chartAreaClientRectangle.Height / 100;
            return new RectangleF(
                chartAreaClientRectangle.X + percentWidth * innerPlotPosition.X,
                chartAreaClientRectangle.Y + percentHeight * innerPlotPosition.Y,
                percentWidth * innerPlotPosition.Width,
                percentHeight * innerPlotPosition.Height);
        }

        /// <summary>
        /// Converts a pixel size into percent of the inner plot area. A 40-pixel-wide image in a
        /// 400-pixel plot gives 10%.
        /// </summary>
        private SizeF PixelsToPercent(ChartArea chartArea, int width, int height)
        {
            RectangleF innerPlotPositionClientRectangle = InnerPlotPositionClientRectangle(chart1, chartArea);
            float widthPercent = 100.0f * width / innerPlotPositionClientRectangle.Width;
            float heightPercent = 100.0f * height / innerPlotPositionClientRectangle.Height;
            return new SizeF(widthPercent, heightPercent);
        }

        //The arrow works on percentage of the chart, where arrow were too small when zoom out. 
        //So we'll convert it to size of the axis to make sure it's large enough to be noticed.
        private void SizeImageAnnotation(ImageAnnotation imageAnnotation, Size size)
        {
            // The chart is based on percentages.
            // But this text is just put somewhere with absolute coordinates.
            // Calculate the space of the span of the chart in the window.
            // Use that to convert between pixels and percentages.

            SizeF percentf = PixelsToPercent(_chartArea, size.Width, size.Height);
            // Setting width and height in percent keeps the image at its pixel size only for the
            // current chart size, so it must be recomputed after a resize.
            imageAnnotation.Width = percentf.Width;
            imageAnnotation.Height = percentf.Height;
        }

        #endregion

        /// <summary>
        /// Builds an all-numeric date pattern from the current culture. If the month-day pattern
        /// starts with "d", the day comes first. The culture's separator is used, so en-US's "MMMM
        /// d" leads to "MM/dd/yyyy".
        /// </summary>
        string TooltipDateFormat()
        {
            string format = "";
            DateTimeFormatInfo dtfMS = CultureInfo.CurrentCulture.DateTimeFormat;
            string monthDayPattern = dtfMS.MonthDayPattern;
            string dateSeparator = dtfMS.DateSeparator;
            if (monthDayPattern.Substring(0,1).Equals("d"))
            {
                format = "dd" + dateSeparator + "MM" + dateSeparator + "yyyy";
            }
            else
            {
                format = "MM" + dateSeparator + "dd" + dateSeparator + "yyyy";
            }
            return format;
        }

        void CompanyNameCallback(CyleNia.ZenbeLio.SymbolDetailsCacheManager.Info info)
        {
            // The reply is applied on the form's UI thread, since it changes Text and fields read
            // by the form.
            CyleNia.TIProGUI.MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                // The reply may arrive after the symbol has changed, so a stale company name is
                // ignored. An unknown symbol comes back as no info: its title names no company.
                if (info != null && _symbol != info.Symbol)
                    return;

                // A null reply, meaning the symbol is unknown, sets an empty company name, and the
                // title is rebuilt without one.
                _companyName = info?.CompanyName ?? "";
                Text = GenerateWindowTitle();
                // The short window name is kept equal to the full generated title.
                _shortWindowName = Text;
            });
        }

        private void UpdateWindowTitle()
        {
            // The title is set at once, and CompanyNameCallback rebuilds it when the symbol
            // details cache replies.
            Text = GenerateWindowTitle();

            if (_symbol != null)
            {
                _connectionMaster.SymbolDetailsCacheManager.Request(
                    _symbol,
                    CompanyNameCallback);
            }
        }

        /// <summary>
        /// Marks the timeframe label with " (history)" while the chart is in history mode.
        /// </summary>
        string MakeTimeFrameDisplay(string timeFrame)
        {
            if (!InHistoryMode())
                return timeFrame;
            else
                return timeFrame + " (history)";
        }

        /// <summary>
        /// Measures the width and height of a string in the chart area using specified Graphics context based upon font.
        /// </summary>
        /// <param name="text">String to measure.</param>
        /// <param name="font">Font.</param>
        /// <returns>Width and height.</returns>
        private SizeF MeasureChartText(string text, Font font)
        {
            // The Graphics object is disposed as soon as the measurement is taken.
            using (var g = chart1.CreateGraphics())
                return g.MeasureString(text, font);
        }
        /// <summary>
        /// Sets the y-axis range from the price series. It takes the lowest Y value 1 and the
        /// highest Y value 0 over every point. When comparison symbols are enabled, it widens the
        /// range with each comparison series' points whose X lies between the first and last price
        /// points. An empty price series leaves the axis unchanged.
        /// </summary>
        public void SetChartMaxAndMin()
        {
            System.Windows.Forms.DataVisualization.Charting.DataPointCollection dataPointCollection = _priceSeries.Points;
            if(dataPointCollection == null || dataPointCollection.Count < 1) return;

            var min = dataPointCollection.Min(x => x.YValues[1]);
            var max = dataPointCollection.Max(x => x.YValues[0]);

            if (_enableComparisonSymbols is not null && _enableComparisonSymbols.Any())
            {
                var firstVisiblePrimaryDataPoint = dataPointCollection.FirstOrDefault();
                var lastVisiblePrimaryDataPoint = dataPointCollection.LastOrDefault();

                foreach (var symbol in _enableComparisonSymbols)
                {
                    var comparisonSeries = GetComparisonSeriesForSymbol(symbol);
                    if (!comparisonSeries.HasPoints()) continue;

                    var visibleComparisonPoints = comparisonSeries.Points.Where(x =>
                        (firstVisiblePrimaryDataPoint == null || x.XValue >= firstVisiblePrimaryDataPoint.XValue) &&
                        (lastVisiblePrimaryDataPoint == null || x.XValue <= lastVisiblePrimaryDataPoint.XValue));

                    // A comparison series with no points in that X range falls back to the current
                    // min and max, so it cannot narrow the range.
                    var comparisonMin = visibleComparisonPoints.Any()
                        ? visibleComparisonPoints.Min(x => x.YValues[1])
                        : min;

                    var comparisonMax = visibleComparisonPoints.Any()
                        ? visibleComparisonPoints.Max(x => x.YValues[0])
                        : max;

                    min = Math.Min(min, comparisonMin);
                    max = Math.Max(max, comparisonMax);
                }
            }

            SetChartMaxAndMin(min, max);
        }

        private bool ConsiderForMinMax(Annotation annotation)
        {
            // Only the last-price annotation is counted when annotations are considered for the
            // axis range.
            return annotation == _lastPriceAnnotation;
        }
    }
}
