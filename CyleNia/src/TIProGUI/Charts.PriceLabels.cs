/*
 * Turns chart prices into right-edge price labels and keeps those labels and other annotations
 * positioned, ordered and sized on the main chart area. The last price comes from an after-hours
 * top-list or real-time trade value when one applies, and otherwise from the newest future or
 * plotted point. Label text follows the comparison percentage mode, and date formats follow the
 * current culture. During painting, image annotations whose geometry converts to non-finite or
 * oversized pixel values are hidden and logged once per key, paint failures are logged without
 * repeats, and a 100 ms timer keeps resizing the chart until it has been drawn. Obsolete-member
 * warnings are silenced for the whole file.
 */
#pragma warning disable CS0618
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Surfer;

namespace CyleNia.TIProGUI {
	public partial class Charts :
        Form,
        CyleNia.TIProGUI.IAcceptSymbolLinking,
        CyleNia.TIProGUI.ISaveLayout,
        CyleNia.TIProGUI.ISnapToGrid,
        IDemoMode,
        ICultureListener,
        IFont,
        IAccountStatusChanged,
        CyleNia.ZenbeLio.TopListRequest.Listener,
        IHandlesAIData,
        IContextMenuStrip,
        ISymbolLinkingChannel {

        /// <summary>
        /// Builds the last-price label text. Outside comparison percentage mode it is just
        /// lastPrice in the price format. In percentage mode lastPrice is ignored: the primary
        /// close (or the last initial point when none is passed) is compared with the current
        /// anchor. For example, close 105 and anchor 100 give (1.05 - 1) * 100 = 5, which is
        /// "5.00%" under a culture with a dot and two decimals, and "+5.00%" after the sign step.
        /// An empty string means there is no point or the anchor is zero.
        /// </summary>
        private string GetPrimarySymbolLastPriceOrPercentage(double lastPrice, TIDataPoint primaryDataPoint = null, bool fromLastPriceAnnotation = false) {
            var lastPriceString = lastPrice.ToString(GetPriceFormat(lastPrice));
            if (IsComparisonPercentageMode()) {
                if (primaryDataPoint == null && _initialTIDataPoints != null && _initialTIDataPoints.Count > 0) {
                    primaryDataPoint = _initialTIDataPoints.LastOrDefault();
                }

                if (primaryDataPoint == null) {
                    return String.Empty;
                }

                double price = primaryDataPoint.Close;
                double anchorPrice = GetCurrentPrimaryAnchorPoint();

                // Returning early here keeps the division below from producing infinity when no
                // anchor has been set.
                if (anchorPrice == 0) {
                    return String.Empty;
                }

                double priceOrPercentage = (price / anchorPrice - 1) * 100;


                // The magnitude is formatted without its sign so that the explicit "+" or "-"
                // below is the only sign shown.
                var percentageString = Math.Abs(priceOrPercentage).ToString("F") + "%";

                // Only the last-price annotation gets the symbol prefix, giving text such as
                // "Symbol +5.00%".
                lastPriceString = fromLastPriceAnnotation ? Symbol + " " : String.Empty;

                // A change that rounds to zero, such as 0.004, is shown unsigned as "0.00%" rather
                // than "+0.00%".
                if (percentageString.EqualsIgnoreCase("0.00%")) {
                    return lastPriceString + percentageString;
                }

                if (priceOrPercentage > 0) {
                    lastPriceString = lastPriceString + "+" + percentageString;
                } else if (priceOrPercentage < 0) {
                    lastPriceString = lastPriceString + "-" + percentageString;
                }
            }

            return lastPriceString;
        }


        /// <summary>
        /// Picks where a label goes in the annotation collection. The last-price label goes just
        /// before the y-axis label when that label is already present, so the y-axis label stays
        /// after it. The y-axis label is appended at the end, and every other annotation goes to
        /// index 0, ahead of everything else.
        /// </summary>
        private int GetInsertionIndex(Annotation annotation) {
            if (annotation == _lastPriceAnnotation) {
                if (chart1.Annotations.Contains(_yAxisAnnotation)) {
                    return chart1.Annotations.IndexOf(_yAxisAnnotation);
                }

                return chart1.Annotations.Count;
            }
            if (annotation == _yAxisAnnotation) {
                return chart1.Annotations.Count;
            }
            return 0;
        }

        /// <summary>
        /// Only names and background colours are set here. SetCustomPriceAnnotation later derives
        /// each label's text colour from this BackColor through GradientInfo.AltColor.
        /// </summary>
        private void InitializeCustomAnnotations() {
            _stopPriceAnnotation.Name = "stopPriceAnnotation";
            _stopPriceAnnotation.BackColor = System.Drawing.Color.Red;
            _entryPriceAnnotation.Name = "entryPriceAnnotation";
            _entryPriceAnnotation.BackColor = System.Drawing.Color.Blue;
            _targetPriceAnnotation.Name = "targetPriceAnnotation";
            _targetPriceAnnotation.BackColor = System.Drawing.Color.Green;
        }

        /// <summary>
        /// Places a price label at the right end of the x axis, on the secondary Y axis unless
        /// other axes are passed. It runs on the UI thread. A price of zero or below leaves the
        /// annotation untouched.
        /// </summary>
        private void SetCustomPriceAnnotation(YAxisLabelAnnotation annotation,
            double price, string text = "",
            System.Windows.Forms.DataVisualization.Charting.Axis xAxis = null,
            System.Windows.Forms.DataVisualization.Charting.Axis yAxis = null) {
            MiscHelper.InvokeIfRequired(this, delegate () {
                try {
                    // Axis scales are recalculated first so that Maximum and the pixel conversions
                    // used below reflect the current data.
                    if (annotation.ChartArea != null) {
                        annotation.ChartArea.RecalculateAxesScale();
                    } else {
                        _chartArea.RecalculateAxesScale();
                    }
                    if (price > 0) {
                        // Tag keeps the raw price that the label stands for.
                        annotation.Tag = price;
                        if (text != "") {
                            annotation.Text = text;
                        } else {
                            annotation.Text = price.ToString(GetPriceFormat(price));
                        }

                        annotation.IsSizeAlwaysRelative = false;

                        if (xAxis == null) {
                            annotation.AxisX = _chartArea.AxisX;
                        } else {
                            annotation.AxisX = xAxis;
                        }

                        if (yAxis == null) {
                            annotation.AxisY = _chartArea.AxisY2;
                        } else {
                            annotation.AxisY = yAxis;
                        }

                        annotation.X = _chartArea.AxisX.Maximum;

                        SizeF size = MeasureChartText(annotation.Text, annotation.Font);

                        // The Y value is nudged and clamped by half the text height, so a price
                        // near the top or bottom of the axis still leaves the label inside the
                        // plot.
                        annotation.Y = GetTextAnnotationYPosition(size.Height, price, annotation.AxisY);
                        annotation.PreferredYValue = annotation.Y;

                        var width = size.Width;

                        double axisWidthThing = GetAxisDistance(width, annotation.AxisX);

                        // When the width conversion yields infinity, the label is neither sized,
                        // made visible nor added to the chart.
                        if (!double.IsInfinity(axisWidthThing)) {
                            annotation.Width = Math.Abs(axisWidthThing);

                            if (PrimitiveMode && !_useBrowserInterface) {
                                annotation.Alignment = System.Drawing.ContentAlignment.MiddleLeft;
                                annotation.Width = Math.Abs(axisWidthThing) + 2;
                            }

                            annotation.LineWidth = 1;
                            annotation.LineColor = LINE_COLOR;

                            annotation.ForeColor = GradientInfo.AltColor(annotation.BackColor);

                            SizePriceAnnotation(annotation);

                            annotation.Visible = true;
                            // The label is inserted only once. Later calls just move and resize
                            // the copy that is already in the collection.
                            if (!chart1.Annotations.Contains(annotation)) {
                                int insertPos = GetInsertionIndex(annotation);
                                chart1.Annotations.Insert(insertPos, annotation);
                            }
                        }
                    }
                } catch (Exception e) {
                    e.ToString();
                }
            });
        }

        /// <summary>
        /// When smart stop lines were waiting on a price, they are drawn now. Any exception from
        /// that is discarded, so the stored price is kept either way.
        /// </summary>
        private void SetLastPrice(double price) {
            _lastPrice = price;
            if (_waitingForLastPrice) {
                try {
                    AddSmartStopLines();
                } catch (Exception e) {
                    var _ = e.StackTrace; // get rid of warning
                }
            }
        }

        /// <summary>
        /// Returns true when the date falls in pre-market while pre-market is hidden, or in
        /// post-market while post-market is hidden. It also returns true for any pre- or
        /// post-market date on a non-intraday timeframe. In those cases the bars do not carry the
        /// latest price, so the top-list or trade price is used instead.
        /// </summary>
        private bool ShouldShowAfterHoursPriceFromTopList(DateTime date) {
            return !((_showPreMarket || !GuiEnvironment.IsPreMarket(date)) && (_showPostMarket || !GuiEnvironment.IsPostMarket(date)))
                   || (!@TimeframeIntraday() && (GuiEnvironment.IsPostMarket(date) || GuiEnvironment.IsPreMarket(date)));
        }

        /// <summary>
        /// Returns the price in this order: the after-hours top-list or trade price, then the last
        /// future point, then the last plotted point. It returns 0 when none exists. Only the two
        /// bar-based branches store the value through SetLastPrice, which can also trigger pending
        /// smart stop lines.
        /// </summary>
        private double GetLastPrice() {
            double lastPrice = 0;

            double? nullableTopListOrRealTimePrice = GetPreOrPostMarketLastPriceFromTopListRequestOrRealTimeTrade();


            if (nullableTopListOrRealTimePrice != null) {
                return nullableTopListOrRealTimePrice.Value;
            }

            if (_futurePricePoints != null && _futurePricePoints.Count > 0) {
                // The price is the fourth Y value (index 3) of the first point in the newest
                // future entry.
                lastPrice = _futurePricePoints.Last()[0].YValues[3];
                SetLastPrice(lastPrice);
                return lastPrice;
            } else if (chart1.HasSeries() && _priceSeries.HasPoints()) {
                lastPrice = _priceSeries.Points.Last().YValues[3];
                SetLastPrice(lastPrice);
                return lastPrice;
            }

            return lastPrice;
        }

        private double? GetPreOrPostMarketLastPriceFromTopListRequestOrRealTimeTrade() {
            if (ShouldShowAfterHoursPriceFromTopList(ServerFormats.Now)) {
                return GetLastPriceFromTopListRequestOrRealTimeTrade();
            }

            return null;
        }

        private double? GetLastPriceFromTopListRequestOrRealTimeTrade() {
            // If top list data is available and newer, use it. Otherwise, use real-time trade data.
            if (_lastPriceFromTopListRequest != null && _lastPriceFromTopListDate != null) {
                // The top-list time is moved to the market time zone before it is compared with
                // the last real-time trade time.
                DateTime marketTimeZoneDate = GuiEnvironment.ToMarketTimeZone((DateTime)_lastPriceFromTopListDate);
                // The top-list price wins only when it is strictly newer or no trade time exists.
                // On a tie the real-time trade is used.
                if (_lastRealTimeTradeDate == null || marketTimeZoneDate > _lastRealTimeTradeDate) {
                    return (double)_lastPriceFromTopListRequest;
                }
            }

            if (_lastRealTimeTradePrice != null) {
                return _lastRealTimeTradePrice;
            }

            return null;
        }

        /// <summary>
        /// Walks the same bar sources as GetLastPrice and returns the start time of the newest bar.
        /// When future points exist but their last one is not a TIDataPoint, the result is null and
        /// the price series is not consulted.
        /// </summary>
        private DateTime? GetLastTiqQuoteDate() {
            if (_futurePricePoints != null && _futurePricePoints.Count > 0) {
                var tiDataPoint = _futurePricePoints.Last()[0] as TIDataPoint;
                if (tiDataPoint != null) {
                    return tiDataPoint.Start;
                }
            } else if (chart1.HasSeries() && _priceSeries.HasPoints()) {
                var tiDataPoint = _priceSeries.Points.Last() as TIDataPoint;
                if (tiDataPoint != null) {
                    return tiDataPoint.Start;
                }
            }

            return null;
        }

        /// <summary>
        /// Queued asynchronously onto the UI thread. The y-axis label is brought forward after the
        /// last-price label, so it ends up in front of it. The crosshair lines go to the back so
        /// they do not cover the price labels.
        /// </summary>
        private void SetAnnotationZOrder() {
            MiscHelper.BeginInvokeIfRequired(this, delegate () {
                if (_lastPriceAnnotation != null && chart1.Annotations.Contains(_lastPriceAnnotation)) {
                    _lastPriceAnnotation.BringToFront();
                }
                if (_yAxisAnnotation != null && chart1.Annotations.Contains(_yAxisAnnotation)) {
                    _yAxisAnnotation.BringToFront();
                }
                if (_crossHairsHorizontal != null && chart1.Annotations.Contains(_crossHairsHorizontal)) {
                    _crossHairsHorizontal.SendToBack();
                }
                if (_crossHairsVertical != null && chart1.Annotations.Contains(_crossHairsVertical)) {
                    _crossHairsVertical.SendToBack();
                }
            });
        }

        private string GetAnnotationDateFormat() {
            // Intraday charts add hours and minutes, for example "MM/dd/yy hh:mm" under a US-style
            // culture.
            if (@TimeframeIntraday()) {
                return AnnotationLongDateFormat() + " hh:mm";
            }

            return AnnotationLongDateFormat();
        }

        /// <summary>
        /// A status label on an intraday chart shows only the time, and on other timeframes only
        /// day and month. Non-status labels add the time on intraday charts and the two-digit year
        /// otherwise.
        /// </summary>
        private string GetAnnotationDateFormatLong(bool isStatus = false) {
            if (@TimeframeIntraday()) {
                return isStatus ? "hh:mm" : AnnotationShortDateFormat() + " hh:mm";
            }

            return isStatus ? AnnotationShortDateFormat() : AnnotationLongDateFormat();
        }

        /// <summary>
        /// Chooses day-first or month-first order from the first character of the culture's
        /// month-day pattern. A pattern starting with "d" under a "." separator gives "dd.MM", and
        /// any other pattern under "/" gives "MM/dd".
        /// </summary>
        private string AnnotationShortDateFormat() {
            string format = "MM/dd";
            var dateInfo = CultureInfo.CurrentCulture.DateTimeFormat;
            string shortDatePattern = dateInfo.MonthDayPattern;
            string dateSeparator = dateInfo.DateSeparator;

            if (shortDatePattern.Substring(0, 1).Equals("d")) {
                format = "dd" + dateSeparator + "MM";
            } else {
                format = "MM" + dateSeparator + "dd";
            }

            return format;
        }

        /// <summary>
        /// Appends the culture's separator and a year, for example "dd.MM.yy", or "dd.MM.yyyy" when
        /// longYear is set.
        /// </summary>
        private string AnnotationLongDateFormat(bool longYear = false) {
            string format = CultureInfo.CurrentCulture.DateTimeFormat.DateSeparator;
            return AnnotationShortDateFormat() + format + (longYear ? "yyyy" : "yy");
        }

        /// <summary>
        /// Linear search for the plotted point whose X value equals x rounded to a whole number.
        /// Math.Round rounds halves to even, so 2.5 matches X = 2. Returns null when nothing
        /// matches or the series is empty.
        /// </summary>
        private TIDataPoint GetDataPoint(double x) {
            TIDataPoint point = null;

            if (chart1.HasSeries() && _priceSeries.HasPoints()) {
                // The points are copied first, so the loop is not affected if the series changes
                // while it runs.
                foreach (TIDataPoint data in _priceSeries.Points.OfType<TIDataPoint>().ToList()) {
                    if (data.XValue == Math.Round(x, 0)) {
                        return data;
                    }
                }
            }

            return point;
        }

        /// <summary>
        /// Moves the label left of value by two thirds of the text width, measured in pixels. If
        /// that lands past the axis maximum or before its minimum, the matching bound is used
        /// instead. Conversion errors leave value unchanged.
        /// </summary>
        private double GetTextAnnotationXPosition(double textWidth, double value, System.Windows.Forms.DataVisualization.Charting.Axis axis) {
            var position = value;
            try {
                double max = axis.Maximum;
                double min = axis.Minimum;
                double maxPosition = axis.ValueToPixelPosition(max);
                double minPosition = axis.ValueToPixelPosition(min);
                // For example, a value at pixel 300 with a 60-pixel-wide text gives 300 - 40 =
                // 260.
                double annotationPosition = axis.ValueToPixelPosition(value) - (textWidth / 1.5);

                if (annotationPosition > maxPosition) {
                    position = max;
                } else if (annotationPosition < minPosition) {
                    position = min;
                } else if ((0 <= annotationPosition) && (annotationPosition <= 100)) {
                    position = axis.PixelPositionToValue(annotationPosition);
                }
            } catch {
            }

            return position;
        }

        /// <summary>
        /// Vertical counterpart of GetTextAnnotationXPosition. Pixel Y grows downward, so the
        /// maximum has the smaller pixel and the comparisons are reversed. Conversion errors leave
        /// value unchanged.
        /// </summary>
        private double GetTextAnnotationYPosition(double textHeight, double value, System.Windows.Forms.DataVisualization.Charting.Axis axis) {
            var position = value;
            try {
                double max = axis.Maximum;
                double min = axis.Minimum;
                double maxPosition = axis.ValueToPixelPosition(max);
                double minPosition = axis.ValueToPixelPosition(min);
                // For example, if the axis spans pixels 50 (maximum) to 450 (minimum) and the
                // value sits at 440 with a 30-pixel-high text, 440 + 15 = 455 passes 450 and the
                // label snaps to the minimum.
                double annotationPosition = axis.ValueToPixelPosition(value) + (textHeight / 2);

                if (annotationPosition < maxPosition) {
                    position = max;
                } else if (annotationPosition > minPosition) {
                    position = min;
                } else if ((0 <= annotationPosition) && (annotationPosition <= 100)) {
                    position = axis.PixelPositionToValue(annotationPosition);
                }
            } catch {
            }

            return position;
        }

        /// <summary>
        /// Styles a small, fixed, non-interactive label on the secondary Y axis at price y. When x
        /// is null, the label is placed just past the right end of the x axis.
        /// </summary>
        private void AddSubtleTextAnnotation(YAxisLabelAnnotation annotation, string text, double? x, double y, System.Drawing.Color color, System.Drawing.Color backColor, System.Drawing.Color lineColor, double fontMagnifier = 1) {
            _chartArea.RecalculateAxesScale();

            annotation.IsSizeAlwaysRelative = false;

            var width = GetAxisDistance(1, annotation.AxisX);

            if (x != null) {
                annotation.X = x.Value;
            } else {
                annotation.X = _chartArea.AxisX.Maximum + width;
            }

            System.Drawing.Font labelFont = new System.Drawing.Font(Font.FontFamily, Font.Size * (float)fontMagnifier);

            // The size is measured from a fixed sample string, not the real text, so every such
            // label gets the same box at a given font scale.
            var test = "XXXXX XXXXX";
            SizeF size = MeasureChartText(test, labelFont);

            annotation.Y = GetTextAnnotationYPosition(size.Height, y, _chartArea.AxisY2);
            annotation.PreferredYValue = annotation.Y;

            annotation.AxisX = _chartArea.AxisX;
            annotation.AxisY = _chartArea.AxisY2;

            annotation.Text = text;

            annotation.ForeColor = color;
            annotation.BackColor = backColor;
            annotation.LineColor = lineColor;
            annotation.Font = labelFont;
            annotation.Alignment = System.Drawing.ContentAlignment.MiddleCenter;
            // The box is 10% wider and 10% shorter than the sample text. Values that
            // ValidAnnotationHeightWidth rejects become NaN.
            var aWidth = size.Width * 1.1;
            var axisWidth = GetAxisDistance(aWidth, annotation.AxisX);
            try {
                annotation.Width = ValidAnnotationHeightWidth(axisWidth);
            } catch {
                annotation.Width = Double.NaN;
            }
            var aHeight = size.Height * 0.9;
            var axisHeight = GetAxisDistance(aHeight, _chartArea.AxisY2);
            try {
                annotation.Height = ValidAnnotationHeightWidth(axisHeight);
            } catch {
                annotation.Height = Double.NaN;
            }
            annotation.AllowTextEditing = false;
            annotation.AllowMoving = false;
            annotation.AllowSelecting = false;
            annotation.AllowResizing = false;

            // The "LineLabel" tag marks this as a line label rather than a user annotation.
            annotation.Tag = "LineLabel";

            annotation.Visible = true;
        }

        /// <summary>
        /// Adds a movable, resizable, editable text annotation on the main axes, tagged as a user
        /// annotation and bound to this symbol and timeframe. Exceptions are discarded, so a
        /// failure adds nothing and reports nothing.
        /// </summary>
        private void AddUserTextAnnotation(double x, double y, double width, double height, System.Drawing.Color color, string text, bool cache = true, string id = "") {
            try {
                TITextAnnotation annot = new TITextAnnotation() {
                    IsSizeAlwaysRelative = false,
                    X = x,
                    Y = y,
                    AxisX = _chartArea.AxisX,
                    AxisY = _chartArea.AxisY2,
                    Text = text,
                    ForeColor = color,
                    Width = width,
                    Height = height,
                    AllowTextEditing = true,
                    AllowMoving = true,
                    AllowSelecting = true,
                    AllowResizing = true,
                    Tag = _userAnnotationTag,
                    Symbol = _symbol,
                    ChartTimeframe = this.ChartTimeframe,
                    ClipToChartArea = _chartArea.Name,
                };

                annot.Font = new System.Drawing.Font(annot.Font.FontFamily, 18);
                chart1.Annotations.Add(annot);
                // An empty id gets a new GUID. Passing an existing id keeps the identity the
                // annotation already had.
                if (id == "") {
                    annot.Id = Guid.NewGuid().ToString();
                } else {
                    annot.Id = id;
                }

                // With cache set, the annotation is treated as newly created: editing starts, it
                // is selected, and it is written to the cache keyed by the start time at x.
                if (cache) {
                    annot.BeginTextEditing();
                    annot.IsSelected = true;
                    annot.Cache(annot, GetStartTime(x), null); // update cache
                }
            } catch {
            }
        }

        /// <summary>
        /// While the menu is open with linking enabled, surfing is stopped and _remainPaused stops
        /// UnPauseSurfing from restarting it.
        /// </summary>
        private void contextMenuStrip1_Opened(object sender, EventArgs e) {
            if (_linkingEnabled) {
                _remainPaused = true;
                PauseSurfing();
            }
        }

        private void PauseSurfing() {
            SurfManager manager = SurfManager.Instance();
            if (manager != null && manager.IsRunning) {
                manager.Stop(true);
            }
        }

        /// <summary>
        /// Clearing the flag lets a later UnPauseSurfing call restart surfing.
        /// </summary>
        private void contextMenuStrip1_Closed(object sender, ToolStripDropDownClosedEventArgs e) {
            _remainPaused = false;
        }

        /// <summary>
        /// Restarts surfing only when the manager is paused and no open context menu is holding it
        /// paused.
        /// </summary>
        private void UnPauseSurfing() {
            SurfManager manager = SurfManager.Instance();
            if (manager != null && manager.Paused && !_remainPaused) {
                manager.Start(false);
            }
        }

        /// <summary>
        /// Until the chart reports itself drawn, each paint resizes it and arms the retry timer. It
        /// also re-adds the last-price label if something has removed it.
        /// </summary>
        private void Chart1_PostPaint(object sender, ChartPaintEventArgs e) {
            try {
                if (!_chartDrawn) {
                    ResizeChart();
                    SetInitializedTimer();
                }
                if (!chart1.Annotations.Contains(_lastPriceAnnotation)) {
                    SetLastPriceAnnotation(false);
                }
            } catch (Exception ex) {
                LogChartPaintFailure(nameof(Chart1_PostPaint), ex);
            }
        }

        /// <summary>
        /// Suppresses only consecutive repeats of the same handler, exception type and message. For
        /// example, failures A, A, B, A log A, B, A.
        /// </summary>
        private void LogChartPaintFailure(string handler,
            Exception exc) {
            string key = handler + ": " + exc.GetType().Name + ": " + exc.Message;
            if (key == _lastChartPaintFailure) {
                return;
            }

            _lastChartPaintFailure = key;
            SupportUploadLogger.LogError("Charts." + key,
                exc);
        }

        /// <summary>
        /// Runs before the main chart area paints and hides visible image annotations whose
        /// coordinates would convert to non-finite or oversized pixels. An exception during the
        /// check counts as unsafe, and its type and message become the reason. Nothing here makes a
        /// hidden annotation visible again.
        /// </summary>
        private void HideImageAnnotationsWithUnsafeGeometry() {
            // The collection is copied first because Visible is changed inside the loop.
            foreach (ImageAnnotation annotation in chart1.Annotations
                .OfType<ImageAnnotation>()
                .ToList()) {
                if (!annotation.Visible) {
                    continue;
                }

                string unsafeReason;
                bool safe;
                try {
                    safe = ImageAnnotationGeometryIsSafe(annotation,
                        out unsafeReason);
                } catch (Exception exc) {
                    safe = false;
                    unsafeReason = exc.GetType().Name + ": " + exc.Message;
                }

                if (!safe) {
                    annotation.Visible = false;
                    LogUnsafeImageAnnotation(annotation,
                        unsafeReason);
                }
            }
        }

        /// <summary>
        /// Checks the position, anchor, size and anchor data point in that order. It returns the
        /// first failing reason, or an empty reason when all of them pass. NaN Y values of the
        /// anchor point are skipped.
        /// </summary>
        private bool ImageAnnotationGeometryIsSafe(ImageAnnotation annotation,
            out string reason) {
            if (!AnnotationPositionIsSafe(annotation.X,
                annotation.AxisX,
                chart1.ClientSize.Width,
                "X",
                out reason)) {
                return false;
            }
            if (!AnnotationPositionIsSafe(annotation.Y,
                annotation.AxisY,
                chart1.ClientSize.Height,
                "Y",
                out reason)) {
                return false;
            }
            if (!AnnotationPositionIsSafe(annotation.AnchorX,
                annotation.AxisX,
                chart1.ClientSize.Width,
                "AnchorX",
                out reason)) {
                return false;
            }
            if (!AnnotationPositionIsSafe(annotation.AnchorY,
                annotation.AxisY,
                chart1.ClientSize.Height,
                "AnchorY",
                out reason)) {
                return false;
            }
            if (!AnnotationSizeIsSafe(annotation.Width,
                annotation.AxisX,
                chart1.ClientSize.Width,
                annotation.IsSizeAlwaysRelative,
                "Width",
                out reason)) {
                return false;
            }
            if (!AnnotationSizeIsSafe(annotation.Height,
                annotation.AxisY,
                chart1.ClientSize.Height,
                annotation.IsSizeAlwaysRelative,
                "Height",
                out reason)) {
                return false;
            }

            if (annotation.AnchorDataPoint != null) {
                if (!AnnotationPositionIsSafe(annotation.AnchorDataPoint.XValue,
                    annotation.AxisX,
                    chart1.ClientSize.Width,
                    "AnchorDataPoint.X",
                    out reason)) {
                    return false;
                }

                foreach (double yValue in annotation.AnchorDataPoint.YValues) {
                    if (double.IsNaN(yValue)) {
                        continue;
                    }
                    if (!AnnotationPositionIsSafe(yValue,
                        annotation.AxisY,
                        chart1.ClientSize.Height,
                        "AnchorDataPoint.Y",
                        out reason)) {
                        return false;
                    }
                }
            }

            reason = "";
            return true;
        }

        /// <summary>
        /// NaN counts as an unset coordinate and passes. Without an axis the value is a percentage
        /// of the control size, so 50 on an 800-pixel-wide chart checks 400 pixels. With an axis,
        /// the axis bounds must be usable before the value is converted through it.
        /// </summary>
        private bool AnnotationPositionIsSafe(double value,
            Axis axis,
            int controlPixels,
            string propertyName,
            out string reason) {
            if (double.IsNaN(value)) {
                reason = "";
                return true;
            }
            if (double.IsInfinity(value)) {
                reason = propertyName + " is not finite";
                return false;
            }

            if (axis == null) {
                return AnnotationPixelValueIsSafe(value / 100 * controlPixels,
                    propertyName,
                    out reason);
            }

            if (!AxisIsUsableForAnnotation(axis)) {
                reason = propertyName + " axis bounds are not usable";
                return false;
            }

            return AnnotationPixelValueIsSafe(axis.ValueToPixelPosition(value),
                propertyName,
                out reason);
        }

        /// <summary>
        /// Zero, negative and infinite sizes fail, while NaN passes as unset. Relative sizes are
        /// percentages of the control size. Axis sizes are measured as the pixel distance from the
        /// axis minimum to minimum plus value, so on an axis of 0 to 100 drawn over 500 pixels, a
        /// size of 10 checks about 50 pixels.
        /// </summary>
        private bool AnnotationSizeIsSafe(double value,
            Axis axis,
            int controlPixels,
            bool isAlwaysRelative,
            string propertyName,
            out string reason) {
            if (double.IsNaN(value)) {
                reason = "";
                return true;
            }
            if (double.IsInfinity(value) || value <= 0) {
                reason = propertyName + " is not a positive finite value";
                return false;
            }

            if (isAlwaysRelative || axis == null) {
                return AnnotationPixelValueIsSafe(value / 100 * controlPixels,
                    propertyName,
                    out reason);
            }

            if (!AxisIsUsableForAnnotation(axis)) {
                reason = propertyName + " axis bounds are not usable";
                return false;
            }

            double comparison = axis.Minimum + value;
            // A huge value can turn minimum plus value into infinity, which would make the pixel
            // conversion meaningless.
            if (double.IsNaN(comparison) || double.IsInfinity(comparison)) {
                reason = propertyName + " overflows its axis";
                return false;
            }

            double zero = axis.ValueToPixelPosition(axis.Minimum);
            return AnnotationPixelValueIsSafe(Math.Abs(axis.ValueToPixelPosition(comparison) - zero),
                propertyName,
                out reason);
        }

        /// <summary>
        /// An axis is usable when both bounds are finite and the maximum is strictly greater than
        /// the minimum. For example, 5..5 and NaN..10 both fail.
        /// </summary>
        private static bool AxisIsUsableForAnnotation(Axis axis) {
            double minimum = axis.Minimum;
            double maximum = axis.Maximum;
            bool boundsAreFinite = !double.IsNaN(minimum) && !double.IsInfinity(minimum) &&
                !double.IsNaN(maximum) && !double.IsInfinity(maximum);
            bool boundsAreOrdered = maximum > minimum;
            return boundsAreFinite && boundsAreOrdered;
        }

        /// <summary>
        /// The limit is MAX_SAFE_IMAGE_ANNOTATION_PIXEL_VALUE on the absolute value. The failing
        /// value is written with round-trip "R" formatting under the invariant culture, so the log
        /// line is the same under every culture.
        /// </summary>
        private static bool AnnotationPixelValueIsSafe(double value,
            string propertyName,
            out string reason) {
            if (!double.IsNaN(value) && !double.IsInfinity(value) &&
                Math.Abs(value) <= MAX_SAFE_IMAGE_ANNOTATION_PIXEL_VALUE) {
                reason = "";
                return true;
            }

            reason = propertyName + " converts to an unsafe pixel value: " +
                value.ToString("R", CultureInfo.InvariantCulture);
            return false;
        }

        /// <summary>
        /// Logs each combination of symbol generation, name, image and reason once. The set keeps
        /// its keys, so a repeat within one generation is silent, while a new generation logs
        /// again.
        /// </summary>
        private void LogUnsafeImageAnnotation(ImageAnnotation annotation,
            string reason) {
            string name = string.IsNullOrEmpty(annotation.Name) ? "<unnamed>" : annotation.Name;
            string image = string.IsNullOrEmpty(annotation.Image) ? "<none>" : annotation.Image;
            string key = _symbolGeneration.ToString() + "|" + name + "|" + image + "|" + reason;
            if (!_invalidImageAnnotationLogKeys.Add(key)) {
                return;
            }

            SupportUploadLogger.LogError("Charts.ImageAnnotation hidden before paint symbol=" +
            Symbol + " generation=" + _symbolGeneration.ToString() +
            " name=" + name + " image=" + image + " reason=" + reason +
                " x=" + annotation.X.ToString("R", CultureInfo.InvariantCulture) +
                " y=" + annotation.Y.ToString("R", CultureInfo.InvariantCulture) +
                " width=" + annotation.Width.ToString("R", CultureInfo.InvariantCulture) +
                " height=" + annotation.Height.ToString("R", CultureInfo.InvariantCulture) +
                " anchorX=" + annotation.AnchorX.ToString("R", CultureInfo.InvariantCulture) +
                " anchorY=" + annotation.AnchorY.ToString("R", CultureInfo.InvariantCulture) +
                " axisX=" + FormatAnnotationAxis(annotation.AxisX) +
                " axisY=" + FormatAnnotationAxis(annotation.AxisY) +
                " chartWidth=" + chart1.ClientSize.Width.ToString() +
                " chartHeight=" + chart1.ClientSize.Height.ToString(),
                null);
        }

        private static string FormatAnnotationAxis(Axis axis) {
            if (axis == null) {
                return "<none>";
            }

            return axis.Minimum.ToString("R", CultureInfo.InvariantCulture) +
                ".." + axis.Maximum.ToString("R", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Removing the handler before adding it keeps a single subscription even if this is
        /// reached several times. A timer that is already enabled is left alone.
        /// </summary>
        private void SetInitializedTimer() {
            if (!_initializedTimer.Enabled) {
                _initializedTimer.Interval = 100;
                _initializedTimer.Tick -= initializedTimer_Tick;
                _initializedTimer.Tick += initializedTimer_Tick;
                _initializedTimer.Enabled = true;
                _initializedTimer.Start();
            }
        }

        /// <summary>
        /// Each tick is one shot: the timer is stopped, unhooked and disposed, then the chart is
        /// resized. If the chart is still not drawn, SetInitializedTimer is asked to arm it again,
        /// so resizing keeps being retried about every 100 ms.
        /// </summary>
        private void initializedTimer_Tick(object sender, EventArgs e) {
            _initializedTimer.Stop();
            _initializedTimer.Tick -= initializedTimer_Tick;
            _initializedTimer.Dispose();
            ResizeChart();
            if (!_chartDrawn) {
                SetInitializedTimer();
            }
        }

        public void SelectChart() {
            if (chart1 == null) {
                return;
            }

            FocusWebBrowserIfUseBrowserInterface();
        }

        /// <summary>
        /// Optionally brings the chart forward and focuses it, then does the same for the browser
        /// view when the browser interface is used. Finally it asks the script bridge, when one
        /// exists, to focus its symbol lookup.
        /// </summary>
        public void SelectAndFocusSymbolLookup(bool bringToFrontAndSetFocus = false) {
            if (chart1 == null) {
                return;
            }
            if (bringToFrontAndSetFocus) {
                chart1.BringToFront();
                chart1.Focus();
                chart1.Select();
            }

            FocusWebBrowserIfUseBrowserInterface(bringToFrontAndSetFocus);

            _chartJSBridgeExcuteScript?.FocusSymbolLookupRequest();

        }

        /// <summary>
        /// Returns at once unless the browser interface is in use and the caller asked for focus.
        /// </summary>
        private void FocusWebBrowserIfUseBrowserInterface(bool bringToFrontAndSetFocus = false) {
            if (!_useBrowserInterface) {
                return;
            }

            if (bringToFrontAndSetFocus) {
                _webBrowser.Focus();
                _webBrowser.Select();
            }
        }

        /// <summary>
        /// Pre-paint fires for each chart element, so the image geometry check is limited to the
        /// main chart area and runs once per paint. The watermark helper still receives every
        /// pre-paint event.
        /// </summary>
        private void chart1_PrePaint(object sender, ChartPaintEventArgs e) {
            try {
                ChartArea area = e.ChartElement as ChartArea;
                if (area != null &&
                    area.Name == MAIN_CHARTAREA_NAME) {
                    HideImageAnnotationsWithUnsafeGeometry();
                }
                DrawChartWatermark(e);
            } catch (Exception exc) {
                LogChartPaintFailure(nameof(chart1_PrePaint), exc);
            }
        }
    }
}
