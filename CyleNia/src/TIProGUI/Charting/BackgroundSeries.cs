using System;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;
using System.Drawing;
using CyleNia.TIProGUI.AI;

namespace CyleNia.TIProGUI.Charting
{
    /// <summary>
    /// Background series for trades or AI reports on the candle chart.
    /// </summary>
    public class BackgroundSeries
    {
        Series _tradeProfitBackground;
        Series _tradeLossBackground;

        RectangleAnnotation _profitRectangleAnnotation;
        RectangleAnnotation _lossRectangleAnnotation;

        /// <summary>
        /// Background series for trade profits
        /// </summary>
        public Series TradeProfitBackground
        {
            get { return _tradeProfitBackground; }
        }
        /// <summary>
        /// Background series for trade losses
        /// </summary>
        public Series TradeLossBackground
        {
            get { return _tradeLossBackground; }
        }
        /// <summary>
        /// Rectangle annotation for the trade profit value
        /// </summary>
        public RectangleAnnotation ProfitRectangleAnnotation
        {
            get { return _profitRectangleAnnotation; }
        }
        /// <summary>
        /// Rectangle annotation for the trade loss value
        /// </summary>
        public RectangleAnnotation LossRectangleAnnotation
        {
            get { return _lossRectangleAnnotation; }
        }
        /// <summary>
        /// True if the current theme is dark, false if it's light.
        /// </summary>
        public bool IsDarkTheme { get; set; }
        /// <summary>
        /// Is this for an AI Trade or a trade set by the user?
        /// </summary>
        public bool IsAiTrade { get; set; }
        /// <summary>
        /// Chart area name for the candle chart to use as tag to ensure these are painted on the candle chart
        /// </summary>
        public string ChartAreaName { get; }
        bool _isLong { get; set; }
        /// <summary>
        /// Is this study a long trade?
        /// </summary>
        public bool IsLong
        {
            get { return _isLong; }
            set { _isLong = value; }
        }
        /// <summary>
        /// Offset applied to the entry end of the profit range, so the profit and loss columns do
        /// not share the exact entry price.
        /// </summary>
        double _profitOffset
        {
            get
            {
                // Shorts get a negative offset so the profit band starts just past entry on the
                // side the target lies.
                if (!_isLong)
                    return -.01;
                return .01;
            }
        }
        /// <summary>
        /// Colors to use for the trade profit/loss bars if it's from the AI
        /// </summary>
        Color _tradeLossMaxColorLight = Color.FromArgb(185, 253, 191, 194);
        /// <summary>
        /// AI colours keep their own alpha; dark theme uses lower alpha so shading does not hide
        /// candles.
        /// </summary>
        Color _tradeLossMaxColorDark = Color.FromArgb(75, 203, 1, 1);
        Color _tradeProfitMaxColorLight = Color.FromArgb(185, 175, 235, 175);
        Color _tradeProfitMaxColorDark = Color.FromArgb(75, 1, 203, 15);
        /// <summary>
        /// Risk-on variants are paler than the regular AI colours so those bars stand apart.
        /// </summary>
        Color _tradeLossMaxColorRiskOnLight = Color.FromArgb(185, 252, 238, 238);
        Color _tradeLossMaxColorRiskOnDark = Color.FromArgb(35, 203, 1, 1);
        Color _tradeProfitMaxColorRiskOnLight = Color.FromArgb(185, 235, 249, 234);
        Color _tradeProfitMaxColorRiskOnDark = Color.FromArgb(35, 1, 203, 15);
        /// <summary>
        /// Colors to use for the trade bars
        /// </summary>
        Color _tradeLossMaxColorWithTheme
        {
            get
            {
                return !IsDarkTheme ? _tradeLossMaxColorLight : _tradeLossMaxColorDark;
            }
        }
        Color _tradeProfitMaxColorWithTheme
        {
            get
            {
                return !IsDarkTheme ? _tradeProfitMaxColorLight : _tradeProfitMaxColorDark;
            }
        }
        Color _tradeLossMaxColorRiskOn
        {
            get
            {
                return !IsDarkTheme ? _tradeLossMaxColorRiskOnLight : _tradeLossMaxColorRiskOnDark;
            }
        }
        Color _tradeProfitMaxColorRiskOn
        {
            get
            {
                return !IsDarkTheme ? _tradeProfitMaxColorRiskOnLight : _tradeProfitMaxColorRiskOnDark;
            }
        }

        /// <summary>
        /// Fully transparent end of each gradient, so each band fades from its strong colour toward
        /// transparent.
        /// </summary>
        Color _transparentGradientColor
        {
            get
            {
                return Color.Transparent;
            }
        }

        Color _annotationCoveredColor
        {
            get
            {
                return IsDarkTheme ? Color.White : Color.Black;
            }
        }

        /// <summary>
        /// Only AI trades follow the theme; user trades always use plain red and green.
        /// </summary>
        Color _tradeLossMaxColor
        {
            get
            {
                return IsAiTrade ? _tradeLossMaxColorWithTheme : Color.Red;
            }
        }

        Color _tradeProfitMaxColor
        {
            get
            {
                return IsAiTrade ? _tradeProfitMaxColorWithTheme : Color.Green;
            }
        }

        Color _profitTextColor
        {
            get
            {
                return IsAiTrade ? _aiProfitTextColor : Color.FromArgb(50, 205, 50);
            }
        }

        Color _lossTextColor
        {
            get
            {
                return IsAiTrade ? _aiLossTextColor : Color.Red;
            }
        }

        Color _aiProfitTextColor
        {
            get
            {
                return IsDarkTheme ? Color.FromArgb(57, 255, 20) : Color.Green;
            }
        }

        Color _aiLossTextColor
        {
            get
            {
                return IsDarkTheme ? Color.FromArgb(255, 87, 51) : Color.Red;
            }
        }

        /// <summary>
        /// Use in the getters below to make sure they don't show when they should not
        /// </summary>
        bool AnnotationsVisible
        {
            // The text needs the nearer annotation plus three of its own heights of space below
            // the farther one's bottom; otherwise both labels are hidden together.
            get
            {
                //only show when the annotations have enough room between them on the y axis
                if (_isLong)
                    return _lossRectangleAnnotation.Y + (_lossRectangleAnnotation.Height * 3) < _profitRectangleAnnotation.Bottom;
                else
                    return (_profitRectangleAnnotation.Y + (_profitRectangleAnnotation.Height * 3) < _lossRectangleAnnotation.Bottom);
            }
        }

        /// <summary>
        /// Is the loss annotation visible (painted on the chart) or not? E.g. if the height of the severeal bars
        /// combined are very tall compared to the height in price that we are currently looking at.
        /// </summary>
        public bool LossAnnotationVisible
        {
            get
            {
                // With only one annotation set up there is nothing to collide with, so the other
                // one is shown.
                if (_lossRectangleAnnotation == null)
                    return false;
                if (_profitRectangleAnnotation == null)
                    return true;
                return AnnotationsVisible;
            }
        }
        /// <summary>
        /// Is the profit annotation visible (painted on the chart) or not? E.g. if the height of the severeal bars 
        /// combined are very tall compared to the height in price that we are currently looking at.
        /// </summary>
        public bool ProfitAnnotationVisible
        {
            get 
            {
                if (_profitRectangleAnnotation == null)
                    return false;
                if (_lossRectangleAnnotation == null)
                    return true;
                return AnnotationsVisible;
            }
        }

        /// <summary>
        /// Constructor for this class that requries AI trade labeling and chart area name, which is used throughout this class
        /// </summary>
        /// <param name="isAiTrade"></param>
        /// <param name="chartAreaName"></param>
        public BackgroundSeries(bool isAiTrade, string chartAreaName)
        {
            IsAiTrade = isAiTrade;
            ChartAreaName = chartAreaName;

            // Loss gradient runs TopBottom from transparent to the loss colour; AddLossPoint later
            // sets each point's colours by direction.
            _tradeLossBackground = new Series()
            {
                ChartType = SeriesChartType.RangeColumn,
                BackGradientStyle = GradientStyle.TopBottom,
                Color = _transparentGradientColor,
                Tag = "TRADE",
                BackSecondaryColor = _tradeLossMaxColor,
                YAxisType = AxisType.Secondary,
                XAxisType = AxisType.Primary,
                ChartArea = ChartAreaName
            };

            //this will prevent the line from being drawn, otherwise you have these awful lines everywhere
            _tradeLossBackground["PointWidth"] = "1.0";
            _tradeLossBackground["DrawSideBySide"] = "False";

            _tradeProfitBackground = new Series()
            {
                ChartType = SeriesChartType.RangeColumn,
                BackGradientStyle = GradientStyle.TopBottom,
                Tag = "TRADE",
                Color = _tradeProfitMaxColor,
                BackSecondaryColor = _transparentGradientColor,
                YAxisType = AxisType.Secondary,
                XAxisType = AxisType.Primary,
                ChartArea = ChartAreaName
            };
            //this will prevent the line from being drawn, otherwise you have these awful lines everywhere
            _tradeProfitBackground["PointWidth"] = "1.0";
            _tradeProfitBackground["DrawSideBySide"] = "False";
        }

        /// <summary>
        /// If the trade is done before the current day then show the values as a text instead. 
        /// If the user crosses over the profit or loss line it also causes the color of the profit or loss annotation to change to indicate visually that the user hit their target or stop.
        /// </summary>
        /// <param name="smartTarget"></param>
        /// <param name="maxValue"></param>
        /// <param name="minValue"></param>
        public void SetSmartTargetStatus(double smartTarget, double maxValue, double minValue)
        {
            // AI trades keep their fixed colours; only user trades show the target-hit highlight.
            if (IsAiTrade)
                return;

            // Long: the target counts as hit once the high passes it, e.g. target 10, maxValue
            // 10.5 gives hit. Short: hit once the low drops below it.
            bool smartTargetHit = _isLong ? smartTarget < maxValue : smartTarget > minValue;

            if (_profitRectangleAnnotation != null)
            {
                _profitRectangleAnnotation.BackColor = smartTargetHit ? Color.Black : Color.Transparent;
                _profitRectangleAnnotation.ForeColor = smartTargetHit ? _profitTextColor : Color.Black;
            }
        }

        /// <summary>
        /// If the trade is done before the current day then show the values as a text instead. 
        /// If the user crosses over the profit or loss line it also causes the color of the profit or loss annotation to change to indicate visually that the user hit their target or stop.
        /// </summary>
        /// <param name="smartStop"></param>
        /// <param name="maxValue"></param>
        /// <param name="minValue"></param>
        public void SetSmartStopStatus(double smartStop, double maxValue, double minValue)
        {
            if (IsAiTrade)
                return;

            // Long: the stop counts as hit when the low falls under it, e.g. stop 9, minValue 8.8
            // gives hit. Short: hit when the high rises over it.
            bool smartStopHit = _isLong ? smartStop > minValue : smartStop < maxValue;

            if (_lossRectangleAnnotation != null)
            {
                _lossRectangleAnnotation.BackColor = smartStopHit ? Color.Black : Color.Transparent;
                _lossRectangleAnnotation.ForeColor = smartStopHit ? _lossTextColor : Color.Black;
            }
        }
        /// <summary>
        /// Do we need to show rectangle annotations for this study?
        /// </summary>
        /// <returns></returns>
        public bool NeedsAnnotations()
        {
            // AI trades need two or more points because the first may not be painted; user trades
            // need just one.
            return _tradeProfitBackground.Points.Any() && (!IsAiTrade || (IsAiTrade && _tradeProfitBackground.Points.Count() > 1));
        }

        /// <summary>
        /// Used when we have at least two points (the first might not be painted on chart) so we know where we can put the annotations 
        /// without them being off the chart or putting it in the middle of the bars. Must be called after the axis is set up.
        /// </summary>
        /// <param name="font"></param>
        /// <param name="x"></param>
        /// <param name="y2"></param>
        public void SetUpProfitAnnotation(FontFamily font, Axis x, Axis y2)
        {
            _profitRectangleAnnotation = new RectangleAnnotation()
            {
                //do not autosize because this causes the height to be REALLY HUGE sometimes, do not use font to determine width
                //in some cases this can be VERY slow.
                IsSizeAlwaysRelative = false,
                AxisX = x,
                AxisY = y2,
                //We want the background to be transparent so as not to show over the bars
                BackColor = Color.Transparent,
                ForeColor = _profitTextColor,
                AllowTextEditing = false,
                AllowMoving = false,
                AllowSelecting = false,
                AllowResizing = false,
                //this won't show on the charts unless we put it in identified in the chart tag in the XML, which the user cannot do.
                ClipToChartArea = ChartAreaName,
                Name = "_" + (IsAiTrade ? "aiP" : "p") + "rofitRectangleAnnotation",
                //no line
                LineWidth = 0,
                LineColor = Color.Transparent,
                Font = new Font(font, 6.5f),
                //bottom center is what we need, 
                Alignment = ContentAlignment.BottomCenter
            };
        }
        /// <summary>
        /// Used when we have at least two points (the first might not be painted on chart) so we know where we can put the annotations 
        /// without them being off the chart or putting it in the middle of the bars. Must be called after the axis is set up.
        /// </summary>
        /// <param name="font"></param>
        /// <param name="x"></param>
        /// <param name="y2"></param>
        public void SetUpLossAnnotation(FontFamily font, Axis x, Axis y2)
        {
            _lossRectangleAnnotation = new RectangleAnnotation()
            {
                //do not autosize because this causes the height to be REALLY HUGE sometimes, do not use font to determine width
                IsSizeAlwaysRelative = false,
                AxisX = x,
                AxisY = y2,
                //We want the background to be transparent so as not to show over the bars
                BackColor = Color.Transparent,
                ForeColor = _lossTextColor,
                AllowTextEditing = false,
                AllowMoving = false,
                AllowSelecting = false,
                AllowResizing = false,
                //this won't show on the charts unless we put it in identified in the chart tag in the XML, which the user cannot do.
                ClipToChartArea = ChartAreaName,
                Name = "_" + (IsAiTrade ? "aiL" : "l") + "ossRectangleAnnotation",
                //no line
                LineWidth = 0,
                LineColor = Color.Transparent,
                Font = new Font(font, 6.5f),
                //bottom center is what we need
                Alignment = ContentAlignment.BottomCenter
            };
        }

        /// <summary>
        /// To be set when the chart background is set. Used to determine which color to use for the annotations (black on light chart background or white on dark chart background)
        /// </summary>
        /// <param name="backColor"></param>
        public void SetTheme(Color backColor)
        {
            // A background colour at or past the 0.5 darkness threshold switches all theme-based
            // colours.
            IsDarkTheme = backColor.IsDark(0.5f);
        }

        /// <summary>
        /// Get the profit in dollars based on the target, entry, and stop. This is the actual trade profit as opposed to stop loss + or - supplemented.
        /// </summary>
        /// <param name="targetPrice"></param>
        /// <param name="entryPrice"></param>
        /// <param name="stopPrice"></param>
        /// <returns></returns>
        public double GetProfit(double targetPrice, double entryPrice, double stopPrice)
        {
            // Direction decides the sign: for a long entry 10 and target 12 give 2 a share, and a
            // short with the same prices gives -2.
            double priceMovement = _isLong ? (targetPrice - entryPrice) : (entryPrice - targetPrice);
            // Share count comes only from entry and stop, so profit and loss for one trade use the
            // same size.
            int shares = AiUtils.GetShares(entryPrice, stopPrice);
            return priceMovement * shares;
        }

        /// <summary>
        /// Get the loss in dollar based on entry, original stop price from when the trade was made.
        /// </summary>
        /// <param name="entryPrice"></param>
        /// <param name="stopPrice"></param>
        /// <returns></returns>
        public double GetLoss(double entryPrice, double stopPrice)
        {
            // For a long the result is negative when the stop is below entry, e.g. entry 10, stop
            // 9 gives -1 per share.
            double priceMovement = _isLong ? (stopPrice - entryPrice) : entryPrice - stopPrice;
            int shares = AiUtils.GetShares(entryPrice, stopPrice);
            return priceMovement * shares;
        }

        /// <summary>
        /// Add the points to the chart for the given trade. So this creates the data point underneath the given X point with a Y being the price for target or stop.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="entryPrice"></param>
        /// <param name="stopPrice"></param>
        /// <param name="targetPrice"></param>
        /// <param name="inRiskOn"></param>
        public void AddProfitAndLossPoints(double x, double entryPrice, double stopPrice, double targetPrice, bool inRiskOn = false)
        {
            // The profit range starts just off entry by _profitOffset and the loss range starts
            // exactly at entry.
            double[] profitValues = { entryPrice + _profitOffset, targetPrice };
            var profitPoint = new DataPoint(x, profitValues);

            double[] lossValues = { entryPrice, stopPrice };
            var lossPoint = new DataPoint(x, lossValues);
            AddProfitPoint(profitPoint, inRiskOn);
            AddLossPoint(lossPoint, inRiskOn);
        }

        /// <summary>
        /// Add points to their respective profit or loss background series to be added to the candle chart later. inRiskOn determines if we should use a different color or not.
        /// </summary>
        /// <param name="profitPoint"></param>
        /// <param name="lossPoint"></param>
        /// <param name="inRiskOn"></param>
        public void AddProfitAndLossPoints(DataPoint profitPoint, DataPoint lossPoint, bool inRiskOn = false)
        {
            AddProfitPoint(profitPoint, inRiskOn);
            AddLossPoint(lossPoint, inRiskOn);
        }

        /// <summary>
        /// Clear this object so it reflects all changes from the candle chart
        /// </summary>
        public void Clear()
        {
            _tradeLossBackground.Points.Clear();
            _tradeProfitBackground.Points.Clear();
            _profitRectangleAnnotation = null;
            _lossRectangleAnnotation = null;
        }

        /// <summary>
        /// Adds a profit data point that includes the target, entry, and direction (and when inRiskOn is true a slightly different color)
        /// </summary>
        /// <param name="point"></param>
        /// <param name="inRiskOn"></param>
        public void AddProfitPoint(DataPoint point, bool inRiskOn)
        {
            // The direction picks which gradient end is coloured, so the strong colour always sits
            // at the target end and fades toward entry.
            if (IsAiTrade)
            {
                if (inRiskOn)
                {
                    if (_isLong)
                    {
                        point.Color = _tradeProfitMaxColorRiskOn;
                        point.BackSecondaryColor = _transparentGradientColor;
                    }
                    else
                    {
                        point.BackSecondaryColor = _tradeProfitMaxColorRiskOn;
                        point.Color = _transparentGradientColor;
                    }
                }
                else
                {
                    if (_isLong)
                    {
                        point.Color = _tradeProfitMaxColor;
                        point.BackSecondaryColor = _transparentGradientColor;
                    }
                    else
                    {
                        point.BackSecondaryColor = _tradeProfitMaxColor;
                        point.Color = _transparentGradientColor;
                    }
                }
            }
            else
            {
                if (IsLong)
                {
                    point.Color = _tradeProfitMaxColor;
                    point.BackSecondaryColor = _transparentGradientColor;
                }
                else
                {
                    point.Color = _transparentGradientColor;
                    point.BackSecondaryColor = _tradeProfitMaxColor;
                }
            }

            _tradeProfitBackground.Points.Add(point);
        }

        /// <summary>
        /// Adds a loss data point that includes the stop, entry, and direction (and when inRiskOn is true a slightly different color)
        /// </summary>
        /// <param name="point"></param>
        /// <param name="isRiskOn"></param>
        public void AddLossPoint(DataPoint point, bool isRiskOn)
        {
            // Mirrors AddProfitPoint: the strong loss colour is placed at the stop end of the
            // TopBottom gradient.
            if (IsAiTrade)
            {
                if (isRiskOn)
                {
                    if (_isLong)
                    {
                        point.BackSecondaryColor = _tradeLossMaxColorRiskOn;
                        point.Color = _transparentGradientColor;
                    }
                    else
                    {
                        point.Color = _tradeLossMaxColorRiskOn;
                        point.BackSecondaryColor = _transparentGradientColor;
                    }
                }
                else
                {
                    if (IsLong)
                    {
                        point.BackSecondaryColor = _tradeLossMaxColor;
                        point.Color = _transparentGradientColor;
                    }
                    else
                    {
                        point.Color = _tradeLossMaxColor;
                        point.BackSecondaryColor = _transparentGradientColor;
                    }
                }
            }
            else
            {
                if (IsLong)
                {
                    point.Color = _transparentGradientColor;
                    point.BackSecondaryColor = _tradeLossMaxColor;
                }
                else
                {
                    point.Color = _tradeLossMaxColor;
                    point.BackSecondaryColor = _transparentGradientColor;
                }
            }

            _tradeLossBackground.Points.Add(point);
        }

        /// <summary>
        /// Returns if there is a trade present at this X value.
        /// </summary>
        /// <param name="xValue"></param>
        /// <returns></returns>
        public bool TradeBackgroundHere(double xValue)
        {
            // Exact double comparison; X values must be the same bar positions used when the
            // points were added.
            return _tradeProfitBackground.Points.Any(x => x.XValue == xValue) ||
                   _tradeLossBackground.Points.Any(x => x.XValue == xValue);
        }

        /// <summary>
        /// Sets up the profit annotation 
        /// </summary>
        /// <param name="targetY">The Y value on the chart to put the annotation</param>
        /// <param name="heightInAxis">How tall the entire annotation will be based on the axis size</param>
        /// <param name="profitAsStringLarge">The profit description for charts with plenty of room</param>
        /// <param name="profitAsStringSmall">The profit description for charts with less room</param>
        /// <param name="profitLargeWidthInAxis">The width the large profit description takes up in axis</param>
        /// <param name="profitSmallWidthInAxis">The width the small profit description takes up in axis</param>
        /// <param name="tooltip">The tooltip to show in case the profit description is not visible because there is not enough space for it and it's hidden.</param>
        public void SetProfitConfiguration(double targetY, double heightInAxis, string profitAsStringLarge, string profitAsStringSmall,
            double profitLargeWidthInAxis, double profitSmallWidthInAxis, string tooltip)
        {
            // Point count is the width in X units because each point is one bar wide (PointWidth
            // 1.0).
            int axisCount = _tradeProfitBackground.Points.Count();
            // Despite the name, true means the large text fits: its width in axis units is below
            // the band width.
            bool widthLargerThanChart = profitLargeWidthInAxis < axisCount;
            bool widthLargerThanChartSmall = profitSmallWidthInAxis < axisCount;
            // Longs keep the label under the target line inside the band; shorts place it from the
            // target downward, relying on the annotation's Y being its top.
            ProfitRectangleAnnotation.Y = IsLong ? targetY - heightInAxis : targetY;
            // Minus 0.5 lines the label up with the left edge of the first column, since a column
            // is centred on its X.
            ProfitRectangleAnnotation.X = _tradeProfitBackground.Points.Min(val => val.XValue) - 0.5;
            // Falls back to the short text and then to none; the tooltip still shows the value
            // when the text is hidden.
            ProfitRectangleAnnotation.Text = widthLargerThanChart ? profitAsStringLarge : widthLargerThanChartSmall ? profitAsStringSmall : "";
            ProfitRectangleAnnotation.ToolTip = tooltip;
            //The AI rectangles will be huge if the font size is larger, so lets play tighter with those
            if (IsAiTrade)
                ProfitRectangleAnnotation.Font = new Font(_profitRectangleAnnotation.Font.FontFamily, 7.5f);
            // Out-of-range sizes turn into NaN before they reach the chart, and any exception from
            // setting the size is swallowed, leaving the old size.
            try
            {
                ProfitRectangleAnnotation.Width = ValidAnnotationHeightWidth(axisCount);
                ProfitRectangleAnnotation.Height = ValidAnnotationHeightWidth(heightInAxis);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets up the loss annotation
        /// </summary>
        /// <param name="stopY">The Y value on the chart to put the annotation</param>
        /// <param name="lossHeightInAxis">How tall the loss annotation is in axis osition (since they're rectangles)</param>
        /// <param name="lossAsStringLarge">The loss description for charts with plenty of room</param>
        /// <param name="lossAsStringSmall">The loss description for charts with less room</param>
        /// <param name="lossWidthLargeInAxis">The width the large loss description takes up in axis</param>
        /// <param name="lossWidthSmallInAxis">The width the small loss description takes up in axis</param>
        /// <param name="tooltip">The tooltip to show in case the loss description is not visible because there is not enough space for it and it's hidden.</param>
        public void SetLossConfiguration(double stopY, double lossHeightInAxis, string lossAsStringLarge, string lossAsStringSmall,
            double lossWidthLargeInAxis, double lossWidthSmallInAxis, string tooltip)
        {
            double axisCount = _tradeLossBackground.Points.Count();
            bool widthLargerThanChart = lossWidthLargeInAxis < axisCount;
            bool widthLargerThanChartSmall = lossWidthSmallInAxis < axisCount;
            // The reverse of the profit label: for longs the label sits at the stop, for shorts it
            // sits one height below it.
            LossRectangleAnnotation.Y = _isLong ? stopY : stopY - lossHeightInAxis;
            LossRectangleAnnotation.X = _tradeLossBackground.Points.Min(val => val.XValue) - 0.5;
            LossRectangleAnnotation.Text = widthLargerThanChart ? lossAsStringLarge : widthLargerThanChartSmall ? lossAsStringSmall : "";
            LossRectangleAnnotation.ToolTip = tooltip;
            //The AI rectangles will be huge if the font size is larger, so lets play tighter with those
            if (IsAiTrade)
                LossRectangleAnnotation.Font = new Font(_lossRectangleAnnotation.Font.FontFamily, 7.5f);
            try
            {
                LossRectangleAnnotation.Width = ValidAnnotationHeightWidth(axisCount);
                LossRectangleAnnotation.Height = ValidAnnotationHeightWidth(lossHeightInAxis);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Do not work if set too high or too low!
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private double ValidAnnotationHeightWidth(double value)
        {
            // Sizes beyond this magnitude become NaN so the chart ignores them instead of failing;
            // NaN passes through unchanged.
            if (value < -290000000 || value > 290000000)
                value = double.NaN;
            return value;
        }

        /// <summary>
        /// Algorithm tells us that the trade annotations for profit or loss are covered and it's time to change the backcolor for clarity
        /// </summary>
        /// <param name="covered"></param>
        internal void ProfitCovered(bool covered)
        {
            // When covered, the text switches to black or white by theme so it stays readable over
            // the bars.
            ProfitRectangleAnnotation.ForeColor = covered ? _annotationCoveredColor : _profitTextColor;
            //trigger paint
            ProfitRectangleAnnotation.Text = ProfitRectangleAnnotation.Text;
        }

        /// <summary>
        /// Algorithm tells us that the trade annotations for loss are covered and it's time to change the backcolor for clarity
        /// </summary>
        /// <param name="covered"></param>
        internal void LossCovered(bool covered)
        {
            LossRectangleAnnotation.ForeColor = covered ? _annotationCoveredColor : _lossTextColor;
            //trigger paint
            LossRectangleAnnotation.Text = LossRectangleAnnotation.Text;
        }
    }
}
