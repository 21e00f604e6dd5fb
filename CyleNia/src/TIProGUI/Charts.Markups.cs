/*
 * Turns mouse clicks and menu commands on the chart into user markups: text, arrows, horizontal
 * and trend lines, anchored VWAP lines, trade requests and comparison anchor points. A click acts
 * only when _currentDrawingMode matches a toolbar annotation and _lineDrawingModeReady is true,
 * and each finished action ends with CancelDrawingMode. StartDrawingMode itself leaves the ready
 * flag false. Markups are written to GuiEnvironment.ChartAnnotationCache by symbol and timeframe,
 * and RestoreAnnotations rebuilds the chart from that cache. While an annotation is dragged, its
 * attached pin image, order text and profit text are moved with it, and the moving order or limit
 * alert is recorded in shared fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting;

namespace CyleNia.TIProGUI {

    public partial class Charts : Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel {
        /// <summary>
        /// Every drawing branch needs both the matching toolbar annotation and the ready flag. X
        /// pixels are converted on AxisX and Y pixels on AxisY2, the price axis. The comparison
        /// anchor branch is reached only when no drawing branch matched, so an active drawing mode
        /// takes precedence over anchor selection.
        /// </summary>
        private void chart1_Click(object sender, MouseEventArgs e) {
            if (_currentDrawingMode != null && _currentDrawingMode == _toolBarTextAnnotation && _lineDrawingModeReady) { // Text annotation                   
                var x = _chartArea.AxisX.PixelPositionToValue(e.X);
                var y = _chartArea.AxisY2.PixelPositionToValue(e.Y);
                // Creates an editable placeholder text 30 axis units wide, with a height scaled
                // from the clicked price, and caches it straight away.
                AddUserTextAnnotation(x, y, 30, GetTextAnnotationHeight(y), DEFAULT_ANNOTATION_COLOR, "Type Here", true, "");
                CancelDrawingMode();
            } else if (_currentDrawingMode != null && _currentDrawingMode == _toolBarBuyAnnotation && _lineDrawingModeReady) { // Buy annotation
                var y = _chartArea.AxisY2.PixelPositionToValue(e.Y);
                InitiateChartTrade(y, isLong: true);
                CancelDrawingMode();
            } else if (_currentDrawingMode != null && _currentDrawingMode == _toolBarShortAnnotation && _lineDrawingModeReady) { // Sell Short annotation
                var y = _chartArea.AxisY2.PixelPositionToValue(e.Y);
                InitiateChartTrade(y, isLong: false);
                CancelDrawingMode();
            } else if (_currentDrawingMode != null && _currentDrawingMode == _toolBarAnchorAnnotation && _lineDrawingModeReady) { //AVWAP
                var x = _chartArea.AxisX.PixelPositionToValue(e.X);
                var dataPoint = GetDataPoint(x);
                // When no bar lies under the click, the drawing mode stays active so the user can
                // click again.
                if(dataPoint != null) {
                    AddAnchoredVwap(dataPoint.Start);
                    CancelDrawingMode();
                }
            } else if (_currentDrawingMode != null && _currentDrawingMode == _toolBarHorizontalLineAnnotation && _lineDrawingModeReady) {
                var y = _chartArea.AxisY2.PixelPositionToValue(e.Y);
                AddHorizontalLineAnnotation(y, DEFAULT_ANNOTATION_COLOR, true, "", _userAnnotationTag);
                CancelDrawingMode();
            } else if (_currentDrawingMode != null && _currentDrawingMode == _toolBarTrendLineAnnotation && _lineDrawingModeReady) {
                var x = _chartArea.AxisX.PixelPositionToValue(e.X);
                var y = _chartArea.AxisY2.PixelPositionToValue(e.Y);
                // The trend line takes two clicks. A start point of (0,0), which the
                // insert-trendline menu handler sets, means no point has been stored yet. The
                // second click turns into width and height deltas. For example, a first click at
                // x=100, y=50 and a second at x=110, y=48 give width 10 and height -2.
                if (_lineAnnotation.X == 0 && _lineAnnotation.Y == 0) {
                    _lineAnnotation.X = x;
                    _lineAnnotation.Y = y;
                } else {

                    var width = x - _lineAnnotation.X;
                    var height = y - _lineAnnotation.Y;
                    AddTrendLineAnnotation(_lineAnnotation.X, _lineAnnotation.Y, width, height, DEFAULT_ANNOTATION_COLOR);
                    CancelDrawingMode();
                }
            } else if (_currentDrawingMode != null && _currentDrawingMode == _toolBarArrowAnnotation && _lineDrawingModeReady) {
                var x = _chartArea.AxisX.PixelPositionToValue(e.X);
                var y = _chartArea.AxisY2.PixelPositionToValue(e.Y);
                AddArrowAnnotation(x, y, 30, GetTextAnnotationHeight(y), DEFAULT_ANNOTATION_COLOR);
                CancelDrawingMode();
            } else if (_comparisonAnchorDrawingMode) {
                var x = _chartArea.AxisX.PixelPositionToValue(e.X);
                _comparisonAnchorPoint = GetDataPoint(x);
                // In percentage comparison mode the anchor is also stored in
                // ComparisonSymbolState, so that mode uses the manually chosen bar.
                if (IsComparisonPercentageMode()) {
                    ComparisonSymbolState.ManualSelectedAnchorPoint = _comparisonAnchorPoint;
                }
                CancelComparisonSymbolAnchorSelectionMode();
                // A null anchor, where the click missed every bar, skips the recheck. The counter
                // is reset before a new recheck pass starts.
                if (_comparisonAnchorPoint != null) {
                    _recheckComparisonSymbolCount = 0;
                    RecheckAllRatiosAreFromTheSameXValue(_comparisonAnchorPoint);
                }
            }
        }

        /// <summary>
        /// Sends the clicked price and the current last price to the global trade-initiated
        /// handler. The null-conditional call does nothing when no handler is attached.
        /// </summary>
        private void InitiateChartTrade(double price, bool isLong, string quoteType = null, string accountName = null, double? quoteQuantity = null) {
            var lastPrice = GetLastPrice();           
            GuiEnvironment.ChartTradeInitiated?.Invoke(_symbol, price, lastPrice, isLong, quoteType, accountName, quoteQuantity);
        }

        private void AddAnchoredVwap(DateTime anchorTime) {
            // The anchor is turned into Unix seconds. Only the first 10 digits of the string go
            // into the reference name, so an 11-digit value loses its last digit.
            long timeInSeconds = ServerFormats.ToTimeT(anchorTime);
            var dateTimestring = timeInSeconds.ToString();
            if (dateTimestring.Length > 10 ) {
                dateTimestring = dateTimestring.Substring(0, 10);
            }
            TiqColumn avwapIndicator = new TiqColumn();
            // A fresh GUID gives each AVWAP its own helper id, even when two lines share an anchor
            // time.
            avwapIndicator.HelperId = System.Guid.NewGuid().ToString();
            avwapIndicator.PrefersOwnPane = false;
            avwapIndicator.Chartable = true;
            avwapIndicator.ChartArea = _chartArea;
            avwapIndicator.IndicatorType = IndicatorType.Line;
            avwapIndicator.Format = "2";
            avwapIndicator.Code = "";
            avwapIndicator.AnchorTime = anchorTime;
            avwapIndicator.DisplayName = "AVWAP";
            avwapIndicator.ColorType = IndicatorColorType.One;
            avwapIndicator.Color = Color.BlueViolet;
            avwapIndicator.ReferenceName = "AVWAP " + dateTimestring;
            // Intraday charts label the line with the long annotation date format and other
            // timeframes with the short one, so the legend shows a useful level of detail.
            if(TimeframeIntraday()) {
                avwapIndicator.AbbreviatedName = "AVWAP " + anchorTime.ToString(GetAnnotationDateFormatLong(false));
            }
            else {
                avwapIndicator.AbbreviatedName = "AVWAP " + anchorTime.ToString(AnnotationShortDateFormat());
            }

            // Saving the AVWAP setting is posted to the form's UI thread when needed, so it can
            // run after the indicator has already been added below.
            MiscHelper.BeginInvokeIfRequired(this, () => {
                AVWAPSettingsHelper.Add(Symbol, avwapIndicator.ReferenceName, timeInSeconds);
            });

            // The chart data is reset and redrawn after the indicator is added, so the new line is
            // computed and shown at once.
            AddChartIndicator(avwapIndicator);
            ResetData();   
            DisplayChart();
        }

        /// <summary>
        /// Builds the same AVWAP indicator as AddAnchoredVwap for each anchor time, but saves it
        /// under the symbol passed in and does not reset or redraw the chart. The lines appear only
        /// after a later redraw.
        /// </summary>
        private void AddAnchoredVwapIndicatorsOnly(List<DateTime> anchorTimes, string symbol) {
            foreach (var anchorTime in anchorTimes) {
                long timeInSeconds = ServerFormats.ToTimeT(anchorTime);
                var dateTimestring = timeInSeconds.ToString();
                if (dateTimestring.Length > 10) {
                    dateTimestring = dateTimestring.Substring(0, 10);
                }
                TiqColumn avwapIndicator = new TiqColumn();
                avwapIndicator.HelperId = System.Guid.NewGuid().ToString();
                avwapIndicator.PrefersOwnPane = false;
                avwapIndicator.Chartable = true;
                avwapIndicator.ChartArea = _chartArea;
                avwapIndicator.IndicatorType = IndicatorType.Line;
                avwapIndicator.Format = "2";
                avwapIndicator.Code = "";
                avwapIndicator.AnchorTime = anchorTime;
                avwapIndicator.DisplayName = "AVWAP";
                avwapIndicator.ColorType = IndicatorColorType.One;
                avwapIndicator.Color = Color.BlueViolet;
                avwapIndicator.ReferenceName = "AVWAP " + dateTimestring;
                if (TimeframeIntraday()) {
                    avwapIndicator.AbbreviatedName = "AVWAP " + anchorTime.ToString(GetAnnotationDateFormatLong(false));
                } else {
                    avwapIndicator.AbbreviatedName = "AVWAP " + anchorTime.ToString(AnnotationShortDateFormat());
                }
                MiscHelper.BeginInvokeIfRequired(this, () => {
                    AVWAPSettingsHelper.Add(symbol, avwapIndicator.ReferenceName, timeInSeconds);
                });
                AddChartIndicator(avwapIndicator);
            }
        }

        private void AddGoNoGoIndicator() {
            // Matching is by display name, so at most one Go/No-Go line is added however often
            // this is called.
            if (CurrentChartIndicators.Exists(x => x.DisplayName == GoLevelBarIndicator.Name)) {
                return;
            }
            TiqColumn goNoGoIndicator = new TiqColumn();
            goNoGoIndicator.HelperId = System.Guid.NewGuid().ToString();
            goNoGoIndicator.PrefersOwnPane = false;
            goNoGoIndicator.Chartable = true;
            goNoGoIndicator.ChartArea = _chartArea;
            goNoGoIndicator.IndicatorType = IndicatorType.Line;
            goNoGoIndicator.Format = "2";
            goNoGoIndicator.Code = "";
            goNoGoIndicator.DisplayName = GoLevelBarIndicator.Name;
            goNoGoIndicator.ColorType = IndicatorColorType.One;
            goNoGoIndicator.Color = Color.BlueViolet;
            goNoGoIndicator.ReferenceName = GoLevelBarIndicator.Name;
            goNoGoIndicator.AbbreviatedName = GoLevelBarIndicator.Name;
            AddChartIndicator(goNoGoIndicator);
        }

        private void _toolStripMenuItemInsertTrendline_Click(object sender, EventArgs e) {
            StartDrawingMode(_toolBarTrendLineAnnotation);
            // Clears the stored start point so the next chart click counts as the first point of a
            // new trend line.
            _lineAnnotation.X = 0;
            _lineAnnotation.Y = 0;
        }

        /// <summary>
        /// Makes the given toolbar annotation the current mode and shows its cursor. The ready flag
        /// is cleared, so chart clicks are ignored until it is set to true again.
        /// </summary>
        private void StartDrawingMode(ToolbarAnnotation toolbarAnnotation) {
            toolbarAnnotation.DrawingModeInitialized = true;
            _currentDrawingMode = toolbarAnnotation;
            _lineDrawingModeReady = false;
            chart1.Cursor = toolbarAnnotation.CursorWhenActive;
        }

        /// <summary>
        /// Leaves every drawing mode, hides the preview line and restores the default cursor. The
        /// trend line start point is not cleared here; the insert handler clears it.
        /// </summary>
        private void CancelDrawingMode() {
            _currentDrawingMode = null;
            _lineDrawingModeReady = false;
            _lineAnnotation.Visible = false;
            chart1.Cursor = Cursors.Default;
        }

        private void _toolStripMenuItemInsertArrow_Click(object sender, EventArgs e) {
            // Places the arrow at the last context menu position. Its size comes from
            // GetTrendLineWidth and GetTrendLineHeight with factors of 0.5 and 0.8.
            AddArrowAnnotation(_lastContextMenuLocationX, _lastContextMenuLocationY, GetTrendLineWidth(_lastContextMenuLocationX, .5), GetTrendLineHeight(_lastContextMenuLocationY, .8), DEFAULT_ANNOTATION_COLOR);
        }

        private void _toolStripMenuItemEditColor_Click(object sender, EventArgs e) {
            EditAnnotationColor();
        }

        private void _toolStripMenuItemRemoveAllMarkups_Click(object sender, EventArgs e) {
            RemoveAllUserMarkups();
        }

        /// <summary>
        /// Works only on a selected user annotation. The dialog starts from the current line color.
        /// Arrows also get the chosen color as their fill, and text gets it as its font color. Each
        /// known annotation type is then cached again at the start time of its X, so the new color
        /// survives a restore. The dialog is disposed whether or not OK was pressed.
        /// </summary>
        private void EditAnnotationColor() {
            if (_userAnnotationSelected && _selectedAnnotation != null) {
                ColorDialog cd = new ColorDialog() { Color = _selectedAnnotation.LineColor };
                if (cd.ShowDialog() == DialogResult.OK) {
                    _selectedAnnotation.LineColor = cd.Color;
                    if (_selectedAnnotation is TIArrowAnnotation) {
                        _selectedAnnotation.BackColor = cd.Color;
                        var anno = (TIArrowAnnotation)_selectedAnnotation;
                        anno.UpdateCache(anno, GetStartTime(anno.X));
                    }
                    if (_selectedAnnotation is TITextAnnotation) {
                        _selectedAnnotation.ForeColor = cd.Color;
                        var anno = (TITextAnnotation)_selectedAnnotation;
                        anno.UpdateCache(anno, GetStartTime(anno.X));
                    }
                    if (_selectedAnnotation is TIHorizontalLineAnnotation) {
                        var anno = (TIHorizontalLineAnnotation)_selectedAnnotation;
                        anno.UpdateCache(anno, GetStartTime(anno.X));
                    }
                    if (_selectedAnnotation is TILineAnnotation) {
                        var anno = (TILineAnnotation)_selectedAnnotation;
                        anno.UpdateCache(anno, GetStartTime(anno.X));
                    }
                }
                cd.Dispose();
            }
        }

        private void _toolStripMenuItemShowGridLines_Click(object sender, EventArgs e) {
            // The menu item's checked state becomes the stored setting before the chart is
            // refreshed.
            _gridLineEnabled = _toolStripMenuItemShowGridLines.Checked;
            ShowHideGridLines();
        }

        /// <summary>
        /// Date labels are set before grid lines, and the browser chart styles are updated last so
        /// they match the new state.
        /// </summary>
        private void ShowHideGridLines() {
            SetDateLabels();
            SetGridLines();
            UpdateBrowserChartStyles();
        }

        private void _toolStripMenuItemShowCrossHairs_Click(object sender, EventArgs e) {
            _crossHairsEnabled = _toolStripMenuItemShowCrossHairs.Checked;
            ShowHideCrossHairs();
        }

        private void ShowHideCrossHairs() {
            _crossHairsHorizontal.Visible = _crossHairsEnabled;
            _crossHairsVertical.Visible = _crossHairsEnabled;
            UpdateBrowserChartStyles();
        }

        private void _toolStripMenuItemInsertHorizontalLine_Click(object sender, EventArgs e) {
            AddHorizontalLineAnnotation(_lastContextMenuLocationY, DEFAULT_ANNOTATION_COLOR, true, "", _userAnnotationTag);
        }

        /// <summary>
        /// Without a limit alert, the line spans the whole visible X range and is marked infinite.
        /// With a limit alert, any existing annotation for that alert is reused. Its line is then
        /// shortened to leave room for a pin image at the right edge. The line is inserted into the
        /// chart only when it was not found there.
        /// </summary>
        private void AddHorizontalLineAnnotation(double y, Color color, bool cache = true, string id = "", string type = _userAnnotationTag, int lineWidth = 2, ChartDashStyle lineDashStyle = ChartDashStyle.Solid, bool allowMoving = true, string toolTip = "", CyleNia.TIProGUI.LimitAlerts.LimitAlert limitAlert = null) {
            try {
                bool foundAnnotationInChart = false;
                TIHorizontalLineAnnotation hLine = new TIHorizontalLineAnnotation();
                // An empty id means a new annotation, which gets a fresh GUID. A given id keeps
                // its cached identity when the line is restored.
                if (id == "") {
                    hLine.Id = Guid.NewGuid().ToString();
                } else {
                    hLine.Id = id;
                }
                if (limitAlert != null) {
                    var existingAnnotation = GetAnnotation(limitAlert);
                    if (existingAnnotation != null && existingAnnotation is TIHorizontalLineAnnotation) {
                        foundAnnotationInChart = true;
                        hLine = (TIHorizontalLineAnnotation)existingAnnotation;
                    }
                    hLine.LimitAlert = limitAlert;
                }
                hLine.LineColor = color;
                hLine.LineWidth = lineWidth;
                hLine.LineDashStyle = lineDashStyle;
                hLine.IsSizeAlwaysRelative = false;
                // The line starts at the axis minimum, and its width is measured from that point.
                hLine.X = _chartArea.AxisX.Minimum;
                hLine.Y = y;
                if (limitAlert == null) {
                    hLine.IsInfinitive = true;
                    hLine.Width = _chartArea.AxisX.Maximum - _chartArea.AxisX.Minimum;
                } else {
                    hLine.IsInfinitive = false;
                    int imageWidthInPixels = Properties.Resources.light_blue_pin.Width;
                    int imageHeightInPixels = Properties.Resources.light_blue_pin.Height;
                    // Pixel sizes are converted to axis units. When the axis cannot convert and
                    // returns infinity, the raw pixel count is used as the fallback.
                    double imageWidth = GetAxisDistance(imageWidthInPixels, _chartArea.AxisX);
                    if (double.IsInfinity(imageWidth)) {
                        imageWidth = imageWidthInPixels;
                    }
                    double pixelWidth = GetAxisDistance(1, _chartArea.AxisX);
                    if (double.IsInfinity(pixelWidth)) {
                        pixelWidth = imageHeightInPixels;
                    }
                    // For example, an axis from 0 to 100 with an image 4 units wide and a pixel of
                    // 0.5 units gives a width of 100-0-4-3=93. The line then ends at 93 and the
                    // image starts at 100-4-1=95, leaving a gap of 4 pixels.
                    hLine.Width = _chartArea.AxisX.Maximum - _chartArea.AxisX.Minimum - imageWidth - (pixelWidth * 6);
                    // The pin image is created once per line and reused when the line is rebuilt.
                    // Its picture depends on the alert.
                    if (hLine.RightEdgeAnnotation == null) {
                        hLine.RightEdgeAnnotation = new ImageAnnotation();
                    }
                    hLine.RightEdgeAnnotation.Image = GetPriceAlertNamedImage(hLine.LimitAlert);
                    hLine.RightEdgeAnnotation.AxisX = _chartArea.AxisX;
                    hLine.RightEdgeAnnotation.AxisY = _chartArea.AxisY2;
                    hLine.RightEdgeAnnotation.X = _chartArea.AxisX.Maximum - imageWidth - (pixelWidth * 2);
                    // The image's Y is moved down by half its height, so the pin sits centred on
                    // the line.
                    hLine.RightEdgeAnnotation.Y = GetImageYLocation(y);
                    hLine.RightEdgeAnnotation.Width = imageWidth;
                    hLine.RightEdgeAnnotation.Height = GetAxisDistance(imageHeightInPixels, _chartArea.AxisY2);
                    hLine.RightEdgeAnnotation.IsSizeAlwaysRelative = false;
                    hLine.RightEdgeAnnotation.ToolTip = toolTip;
                    hLine.RightEdgeAnnotation.ClipToChartArea = _chartArea.Name;
                    // A reused line already has its image in the chart, so the image is added only
                    // when it is missing.
                    if (!chart1.Annotations.Contains(hLine.RightEdgeAnnotation)) {
                        chart1.Annotations.Add(hLine.RightEdgeAnnotation);
                    }
                }
                hLine.AxisX = _chartArea.AxisX;
                hLine.AxisY = _chartArea.AxisY2;
                hLine.AllowAnchorMoving = allowMoving;
                hLine.AllowMoving = allowMoving;
                hLine.AllowResizing = true;
                hLine.AllowSelecting = true;
                hLine.AllowTextEditing = true;
                hLine.Symbol = _symbol;
                hLine.ChartTimeframe = ChartTimeframe;
                hLine.ClipToChartArea = _chartArea.Name;
                hLine.ToolTip = toolTip;
                hLine.Tag = type;
                if (!foundAnnotationInChart) {
                    chart1.Annotations.Insert(0, hLine);  // add a horizontal line to the back of the z-order so it doesn't obscure other annotations
                }
                // Restores pass cache false, so a line that is being redrawn from the cache is not
                // written back to it.
                if (cache) {
                    CacheHorizontalLine(hLine);
                }
            } catch (Exception e) {
                // Any failure while building the line is printed to debug output, and the method
                // returns without rethrowing.
                Debug.Print(e.StackTrace);
            }
        }

        /// <summary>
        /// An image height of -1 stands for the limit alert pin and -2 for the right-margin buy
        /// image. Any other value is taken as pixels. The line width is subtracted before the
        /// height is converted to axis units, and half the result is taken off the line's Y. For
        /// example, a 16-pixel image and a line width of 1 give 15 pixels. If that equals 0.3
        /// units, the result is yForLine-0.15.
        /// </summary>
        private double GetImageYLocation(double yForLine, int imageHeight = -1, int lineWidth = 1) {
            if (imageHeight == -1) {
                imageHeight = Properties.Resources.light_blue_pin.Height;
            } else if (imageHeight == -2) {
                imageHeight = Properties.Resources.right_margin_buy1.Height;
            }
            int imageHeightInPixels = imageHeight - lineWidth;
            var imageHeightInAxisUnits = GetAxisDistance(imageHeightInPixels, _chartArea.AxisY2);
            return yForLine - (imageHeightInAxisUnits / 2);
        }

        /// <summary>
        /// Runs on every drag step. It keeps the pin image, order description and profit label
        /// aligned with the new Y. It also records which order or limit alert is being moved, and
        /// it passes chart area resizers on to their own handler.
        /// </summary>
        private void Chart1_AnnotationPositionChanging(object sender, AnnotationPositionChangingEventArgs e) {
            if (e.Annotation is IHaveRightEdgeAnnotation rightEdgeAnnotation) {
                var imageAnnotation = rightEdgeAnnotation.GetRightEdgeAnnotation();
                if (imageAnnotation != null) {
                    int imageHeight = Properties.Resources.right_margin_buy1.Height;
                    if (sender is TIHorizontalLineAnnotation limitAlertLine && limitAlertLine.Tag.ToString() == "limitalert") {
                        imageHeight = Properties.Resources.light_blue_pin.Height;
                    }
                    // Passing -ORDER_ANNOTATION_LINEWIDTH+1 as the line width makes
                    // GetImageYLocation add ORDER_ANNOTATION_LINEWIDTH-1 pixels to the image
                    // height before centring, instead of subtracting.
                    imageAnnotation.Y = GetImageYLocation(e.NewLocationY, imageHeight, -ORDER_ANNOTATION_LINEWIDTH + 1);
                    if (sender is RowDataHorizontalLineAnnotation orderLine && orderLine.Tag.ToString() == ORDER_ANNOTATION_PREFIX) {
                        // For order lines, the image is hidden while it would sit over the drawing
                        // toolbar, and always when the line itself is hidden.
                        if (orderLine.Visible) {
                            imageAnnotation.Visible = !DrawingOnToolbar(imageAnnotation.Y);
                        }
                        else {
                            imageAnnotation.Visible = false;
                        }
                    }
                }
            }
            if (e.Annotation is IContainTradeOrder hl) {
                var textAnnotation = hl.GetTextDescription();
                var rowData = hl.GetRowData();
                var legId = rowData.GetAsString("LocalOrderId", "");
                // The moving order's local id is recorded even when the annotation has no text
                // description.
                _orderCurrentlyBeingMoved = legId;
                if (textAnnotation != null) {
                    var status = rowData.GetAsString("Status", "");
                    var stopPrice = rowData.GetAsDouble("StopPrice", 0.0);
                    var shares = (int)rowData.GetAsDouble("Shares", 0.0);
                    var limitPrice = rowData.GetAsDouble("LimitPrice", 0.0);
                    var buyNullable = rowData.GetAsBool("Buy");
                    // A missing Buy value is treated as a buy.
                    var buy = !buyNullable.HasValue || buyNullable == true;
                    var currentPosition = GetCurrentPosition();
                    // The description is rebuilt for the price being dragged to, so the label
                    // shows the new level while the line moves.
                    textAnnotation.Text = GetBriefOrderDescription(status, currentPosition, stopPrice, limitPrice, shares, legId, buy, rowData, e.NewLocationY);
                    var sizeOfText = MeasureChartText(textAnnotation.Text, textAnnotation.Font);
                    // The text is placed just above the line, using its measured pixel size.
                    textAnnotation.Y = GetYForAboveLine(sizeOfText, e.NewLocationY, _chartArea.AxisY2, ORDER_ANNOTATION_LINEWIDTH);
                    RowDataHorizontalLineAnnotation hLine = null;
                    if (sender != null) {
                        hLine = (RowDataHorizontalLineAnnotation)sender;
                    }
                    // Only order-tagged lines are hidden over the toolbar, and their text is shown
                    // only while the line is visible.
                    if (hLine != null && hLine.Tag.ToString() == ORDER_ANNOTATION_PREFIX) {
                        hLine.Visible = !DrawingOnToolbar(hLine.AnchorY);
                        if (hLine.Visible) {
                            textAnnotation.Visible = !DrawingOnToolbar(textAnnotation.Y);
                        } else {
                            textAnnotation.Visible = false;
                        }
                    }
                    var accountName = rowData.GetAsString("Account", "");
                    var positionInfo = GetTradePositionInfo(_symbol, accountName);
                    // A profit label is shown only when the account holds a non-zero position in
                    // this symbol. If the annotation has no profit label, a new unattached
                    // TextAnnotation is formatted instead.
                    if (positionInfo != null && positionInfo.Shares != 0) {
                        var orderProfitTextAnnotation = hl.GetOrderProfitAnnotation() ?? new TextAnnotation();
                        FormatOrderProfitAnnotation(e.NewLocationY, positionInfo, orderProfitTextAnnotation, status, buy);
                        var sizeOfProfitText = MeasureChartText(orderProfitTextAnnotation.Text, orderProfitTextAnnotation.Font);
                        // The profit label is shifted right by the order text's pixel width,
                        // converted to X axis units, so it sits directly after that text.
                        var xOffset = GetAxisDistance(sizeOfText.Width, _chartArea.AxisX);
                        orderProfitTextAnnotation.X = textAnnotation.X + xOffset;
                        orderProfitTextAnnotation.Y = GetYForAboveLine(sizeOfProfitText, e.NewLocationY, _chartArea.AxisY2, ORDER_ANNOTATION_LINEWIDTH);
                        if (hLine != null && hLine.Tag.ToString() == ORDER_ANNOTATION_PREFIX) {
                            if (hLine.Visible) {
                                orderProfitTextAnnotation.Visible = !DrawingOnToolbar(orderProfitTextAnnotation.Y);
                            } else {
                                orderProfitTextAnnotation.Visible = false;
                            }
                        }
                    }
                }
            }
            if (sender is Annotation) {
                var t = sender as TIHorizontalLineAnnotation;
                // Dragging a limit alert line sets the changing flag and the alert id, so other
                // code can tell which alert is being edited.
                if (t != null && (t.Tag.ToString() == "limitalert")) {
                    var limitAlert = t.LimitAlert;
                    if (limitAlert != null) {
                        _limitAlertChanging = true;
                        _limitAlertChangingId = limitAlert.Id;
                    }
                }
            }
            if (e.Annotation is ChartAreaResizer areaResizer) {
                HandleChartAreaResizing(areaResizer);
            }
        }

        /// <summary>
        /// The profit is (level - entry) * shares. For example, a long 100 at 10 with a sell line
        /// at 10.5 gives +$50. A short -100 at 10 with a buy line at 10.5 gives -$50. Only orders
        /// that reduce the position (sell when long, buy when short) get text. Other orders, and a
        /// zero profit, get black text, and non-closing orders get empty text.
        /// </summary>
        private void FormatOrderProfitAnnotation(double yLevel, TradePositionInfo positionInfo, TextAnnotation orderProfitAnnotation, string status, bool isBuy) {
            var theoreticalProfit = (yLevel - positionInfo.EntryPrice) * positionInfo.Shares;
            bool isClosingOrder = ((positionInfo.Shares > 0) && !isBuy) || ((positionInfo.Shares < 0) & isBuy);
            var absProfitText = "$" + Math.Abs(theoreticalProfit).ToString(GetPriceFormat(Math.Abs(theoreticalProfit)));
            if (theoreticalProfit > 0 & isClosingOrder) {
                absProfitText = "+" + absProfitText;
                // Filled orders use the theme-dependent profit colors, while working orders use
                // plain green or red.
                if (status == "Filled") {
                    orderProfitAnnotation.ForeColor = _isDarkTheme ? _orderLineColorProfitTextPositiveDark : _orderLineColorProfitTextPositive;
                } else {
                    orderProfitAnnotation.ForeColor = Color.Green;
                }
            } else if (theoreticalProfit < 0 & isClosingOrder) {
                absProfitText = "-" + absProfitText;
                if (status == "Filled") {
                    orderProfitAnnotation.ForeColor = _isDarkTheme ? _orderLineColorProfitTextNegativeDark : _orderLineColorProfitTextNegative;
                } else {
                    orderProfitAnnotation.ForeColor = Color.Red;
                }
            } else {
                orderProfitAnnotation.ForeColor = Color.Black;
            }
            orderProfitAnnotation.Text = isClosingOrder ? absProfitText : "";
        }

        private TradePositionInfo GetTradePositionInfo(string symbol, string accountName) {
            // Only the first position row for this symbol and account is used.
            var positionList = GuiEnvironment.CurrentPositions.Where(x => x.GetAsString("Symbol", "") == symbol && x.GetAsString("Account", "") == accountName).ToList();
            if (positionList.Count <= 0) {
                return null;
            }
            var positionRowData = positionList[0];
            // int.MinValue marks a missing MostRecentShares value, and the method then returns
            // null. A missing AverageCost becomes an entry price of 0.
            var shares = positionRowData.GetAsInt("MostRecentShares", null, int.MinValue);
            if (shares == int.MinValue) {
                return null;
            }
            var entryPrice = positionRowData.GetAsDouble("AverageCost", 0.0);
            return new TradePositionInfo(shares, entryPrice, symbol);
        }

        private void CacheHorizontalLine(TIHorizontalLineAnnotation line, CacheableAnnotation cache = null) {
            // Lines are cached against the start time of the bar at their X, not the raw axis
            // value.
            line.Cache(line, GetStartTime(line.X), cache);
        }

        private void RemoveAllUserMarkups() {
            // The cache returns the ids it removed for this symbol, and those annotations are
            // taken off every chart. Restoring afterwards re-adds limit alerts and
            // support/resistance lines and refreshes the menu item state.
            var idsToRemove = GuiEnvironment.ChartAnnotationCache.RemoveAllAnnotation(_symbol);
            foreach (var id in idsToRemove) {
                RemoveAnnotationFromAllCharts(id, _symbol);
            }
            RestoreAnnotations();
        }

        /// <summary>
        /// Text edits are saved first so clearing does not lose them. Then user annotations that
        /// are not selected are cleared, so a markup being edited stays. Cached annotations for
        /// this symbol and timeframe are added when their id is not already on the chart. Limit
        /// alerts, support/resistance lines and area resizers follow.
        /// </summary>
        private void RestoreAnnotations() {
            if (IsComparisonPercentageMode()) {
                return; // Don't restore annotations for percentage plots
            }
            SaveTextAnnotationCache();
            ClearUserAnnotationsNotSelected();
            ChartTimeframe timeframeClass = ChartTimeframe;
            List<CacheableAnnotation> annotations = GuiEnvironment.ChartAnnotationCache.GetAnnotations(_symbol, timeframeClass);
            // Remove-all is enabled only when the cache holds markups for this symbol and
            // timeframe.
            _toolStripMenuItemRemoveAllMarkups.Enabled = annotations.Any();
            foreach (var annotation in annotations) {
                if (!TIAnnotationPresent(annotation.Id)) {
                    RestoreAnnotation(annotation);
                }
            }            
            AddLimitAlertAnnotations();
            
            DrawSupportResistance();
            
            // Each resizer is moved to the top of its chart area after the axes are recalculated,
            // so it matches the current layout.
            var chartAreas = chart1.ChartAreas.ToList();
            foreach (var chartArea in chartAreas) {
                if (_chartAreaResizers.ContainsKey(chartArea)) {
                    var chartAreaResizer = _chartAreaResizers[chartArea];
                    chartArea.AxisX.Interval = 1; //required. forces axis information to be recalculated.
                    chartArea.AxisY2.Interval = 1; //required. forces axis information to be recalculated.
                    chartArea.RecalculateAxesScale();
                    chartAreaResizer.Y = chartArea.Position.Y;
                    if (!chart1.Annotations.Contains(chartAreaResizer)) {
                        chart1.Annotations.Add(chartAreaResizer);
                    }
                }
            }
        }

        /// <summary>
        /// Looks for an annotation with this id among the four TI annotation types only.
        /// Annotations of other types never count as present.
        /// </summary>
        private bool TIAnnotationPresent(string idString) {
            bool found = false;
            if (chart1.Annotations.ToList().OfType<TIHorizontalLineAnnotation>().Where(x => x.Id == idString).Count() > 0) {
                return true;
            }
            if (chart1.Annotations.ToList().OfType<TILineAnnotation>().Where(x => x.Id == idString).Count() > 0) {
                return true;
            }
            if (chart1.Annotations.ToList().OfType<TIArrowAnnotation>().Where(x => x.Id == idString).Count() > 0) {
                return true;
            }
            if (chart1.Annotations.ToList().OfType<TITextAnnotation>().Where(x => x.Id == idString).Count() > 0) {
                return true;
            }
            return found;
        }

        private void ClearUserAnnotationsNotSelected() {
            // Iterating a copy lets annotations be removed from the chart collection during the
            // loop.
            foreach (var annotation in chart1.Annotations.ToList()) {
                if (annotation.Tag != null && annotation.Tag.ToString() == _userAnnotationTag && !annotation.IsSelected) {
                    chart1.Annotations.Remove(annotation);
                }
            }
        }
    }
}
