/*
 * Nested helper types for the Charts control: theme color settings, state for highlighting pre-
 * and post-market spans, a DataPoint subclass for OHLC bars, a self-sizing status label,
 * annotation subclasses, small value holders, a top-list listener and an axis-scale calculator.
 * TIDataPoint is built from raw server values, refreshed in place from newer bars and rescaled for
 * comparison symbols. It also produces volume and indicator points that share its X position.
 * StatusLabel does not auto-size, so every text change has to go through SetText to remeasure it.
 * NiceScale recomputes its whole tick layout whenever any of its inputs changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using WeifenLuo.WinFormsUI.Docking;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.Controls.ComparisonSymbol;

namespace CyleNia.TIProGUI
{
    public partial class Charts : IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, 
        TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {
        /// <summary>
        /// Mutable state for drawing one pre- or post-market highlight: the strip line being built,
        /// the point index where it began, and two flags recording which kind of span is still
        /// open.
        /// </summary>
        public class HighlightPrePostMarketSettings
        {
            /// <summary>
            /// Starts as a fresh StripLine, so it is never null before the first span is drawn.
            /// </summary>
            public StripLine CurrentStripline { get; set; } = new StripLine();
            public int CurrentStripStartIndex {  get; set; }
            public bool PreStripLineInProgress { get; set; }
            public bool PostStripLineInProgress { get; set; }
        }

        /// <summary>
        /// Holds the chart's color and display options. The constructor and SetDarkTheme both run
        /// SetDefaultValues. That method resets only the colors, watermark values and gradient
        /// flags. ChartType, IsLogarithmicMode, the line-color and prior-day-close picker flags and
        /// ComparisonSymbolState keep their values when the theme switches.
        /// </summary>
        public class DefaultChartColorSettings
        {
            public Color BackgroundColor { get; set; }
            public Color TextColor { get; set; }
            public Color UpCandleColor { get; set; }
            public Color DownCandleColor { get; set; }
            public Color OutlineWickColor { get; set; }
            public Color StatusLineTextColor { get; set; }
            public Color DisplayPriorDayCloseColor { get; set; }
            public Color DataPointColor { get; set; }
            public int WatermarkOpacity { get; set; }
            public bool ColorPickerIsLineColorChecked { get; set; }
            public bool ColorPickerIsGradientChecked { get; set; }
            public bool ColorPickerIsGradientAreaColorChecked { get; set; }
            public bool ColorPickerIsDisplayPriorDayCloseChecked { get; set; }
            public bool IsWatermarkDarkTheme { get; set; }
            public bool IsLogarithmicMode { get; set; }
            /// <summary>
            /// Has a private setter, so the only way to change it is through the constructor or
            /// SetDarkTheme, which also reset the other defaults.
            /// </summary>
            public bool IsDarkTheme { get; private set; }
            public TIChartType ChartType { get; set; }

            /// <summary>
            /// Builds a new five-color list on every read, so a caller that edits the returned list
            /// does not change what the next caller gets.
            /// </summary>
            public List<Color> DefaultComparisonSymbolColors
            {
                get
                {
                    return new() { Color.FromArgb(255, 196, 38, 255), Color.FromArgb(255, 219, 164, 44),
                    Color.FromArgb(255, 67, 25, 255), Color.FromArgb(255, 255, 98, 63), Color.FromArgb(255, 13, 98, 255) };
                }
            }

            /// <summary>
            /// Created with the settings object and not touched by SetDefaultValues, so
            /// comparison-symbol state survives theme changes.
            /// </summary>
            public ComparisonSymbolCurrentStateModel ComparisonSymbolState { get; set; } = new ComparisonSymbolCurrentStateModel(); 

            public DefaultChartColorSettings(bool isDarkTheme)
            {
                SetDefaultValues(isDarkTheme);
            }

            public void SetDarkTheme(bool isDarkTheme)
            {
                SetDefaultValues(isDarkTheme);
            }

            /// <summary>
            /// Line and Area charts draw with a single color; every other chart type reports false.
            /// </summary>
            public bool IsOneColorMode(TIChartType chartType)
            {
                if (TIChartType.Line == chartType || TIChartType.Area == chartType)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }  

            /// <summary>
            /// Line charts get a 2-pixel stroke and every other type 1 pixel, for example a
            /// candlestick outline is 1.
            /// </summary>
            public int GetLineWidth(TIChartType chartType)
            {
                if (TIChartType.Line == chartType)
                {
                    return 2;
                }
                else
                {
                    return 1;
                }
            }

            /// <summary>
            /// For Line and Area the color is fixed and ignores the theme. For other types it is
            /// grey on the light theme and white on the dark theme.
            /// </summary>
            public Color GetLineColor(TIChartType chartType)
            {
                if (TIChartType.Line == chartType || TIChartType.Area == chartType)
                {
                    return Color.FromArgb(255, 0, 91, 129);
                }
                else if (!IsDarkTheme)
                {
                    return Color.FromArgb(255, 136, 136, 136);
                }
                else
                {
                    return Color.White;
                }
            }

            /// <summary>
            /// Runs on construction and on every theme switch, overwriting any custom candle, wick
            /// or text colors with the defaults for the chosen theme.
            /// </summary>
            private void SetDefaultValues(bool isDarkTheme) 
            {
                IsDarkTheme = isDarkTheme;

                // Each themed color is picked from the Charts constants for the matching theme.
                // The up and down candle colors below are the same in both themes.
                BackgroundColor = isDarkTheme ? Charts.THEME_BACKGROUND_COLOR_DARK : Charts.THEME_BACKGROUND_COLOR_LIGHT;
                TextColor = isDarkTheme ? Charts.THEME_TEXTLABEL_COLOR_DARK : Charts.THEME_TEXTLABEL_COLOR_LIGHT;
                UpCandleColor = Color.Lime;
                DownCandleColor = Color.Red;
                OutlineWickColor = isDarkTheme ? Charts.THEME_WICK_COLOR_DARK : Charts.THEME_WICK_COLOR_LIGHT;
                StatusLineTextColor = isDarkTheme ? Charts.THEME_AXISLABEL_COLOR_DARK : Charts.THEME_AXISLABEL_COLOR_LIGHT;
                DisplayPriorDayCloseColor = Color.FromArgb(255, 136, 136, 136);
                DataPointColor = Color.FromArgb(255, 115, 115, 117);

                WatermarkOpacity = 34;
                ColorPickerIsGradientChecked = true;
                ColorPickerIsGradientAreaColorChecked = true;
                // The watermark theme is the inverse of the chart theme: a dark chart gets
                // IsWatermarkDarkTheme false.
                IsWatermarkDarkTheme = !isDarkTheme;
            }
        }

        /// <summary>
        /// Menu item that carries its ChartTimeframe, so code holding the item can read the
        /// timeframe straight from it.
        /// </summary>
        private class TimeframeToolStripMenuItem : ToolStripMenuItem
        {
            public ChartTimeframe TimeFrame { get; set; }

            public TimeframeToolStripMenuItem(ChartTimeframe timeFrame) : base()
            {
                TimeFrame = timeFrame;
            }
        }

       

        /// <summary>
        /// Pairs a bar of the main symbol with the bar of a comparison symbol matched to it.
        /// </summary>
        public class PrimaryComparisonPointPair
        {
            public TIDataPoint PrimaryDataPoint { get; set; }
            public TIDataPoint MatchingComparisonDataPoint { get; set; }
        }

        /// <summary>
        /// Chart point for one bar. It keeps OHLC, volume and the raw server time values alongside
        /// the DataPoint's YValues. YValues is rebuilt from these fields by
        /// SetYAxisValueForChartType, so any change to Open, High, Low or Close only shows after
        /// that call.
        /// </summary>
        public class TIDataPoint : DataPoint
        {
            public DateTime Start { get; set; }
            public DateTime End { get; set; }
            public double Open { get; set; }
            public double High { get; set; }
            public double Low { get; set; }
            public double Close { get; set; }
            public long Volume { get; set; }
            public double VolumeAvg { get; set; }
            /// <summary>
            /// Raw numeric start time as received, kept next to the decoded Start.
            /// </summary>
            public double StartTimeT { get; set; }
            public double EndTimeT { get; set; }

            public RowData RowData { get; set; }

            public string? Symbol { get; set; }

            public TIDataPoint(){}

            /// <summary>
            /// Times arrive as doubles and are decoded through their string form by
            /// ServerFormats.DecodeServerTime. If decoding yields null, Start or End stays
            /// default(DateTime), while StartTimeT and EndTimeT always hold the raw input. The Y
            /// values are set last, so they reflect the prices assigned just before.
            /// </summary>
            public TIDataPoint(double start, double open, double high, double low, double close, long volume, double volumeAvg, RowData rowData, double end, TIChartType chartType)
            {
                DateTime? startTime = ServerFormats.DecodeServerTime(start.ToString());

                if (startTime.HasValue)
                {
                    Start = startTime.Value;
                }

                StartTimeT = start;

                DateTime? endTime = ServerFormats.DecodeServerTime(end.ToString());

                if (endTime.HasValue)
                {
                    End = endTime.Value;
                }

                EndTimeT = end;

                Open = open;
                High = high;
                Low = low;
                Close = close;
                Volume = volume;
                VolumeAvg = volumeAvg;
                RowData = rowData;
                SetYAxisValueForChartType(chartType);
            }

            /// <summary>
            /// A flat bar, where Close equals Open, counts as up. This decides the UpDown indicator
            /// color in GetIndicatorPoint.
            /// </summary>
            public bool IsUpBar()
            {
                return (Close >= Open);
            }

            /// <summary>
            /// Copies prices, volume, row data and times from a newer version of the same bar, then
            /// rebuilds YValues for the given chart type. XValue and Symbol are not copied, so the
            /// point keeps its position and symbol.
            /// </summary>
            public void UpdateFromPoint(TIDataPoint point, TIChartType chartType)
            {
                Open = point.Open;
                High = point.High;
                Low = point.Low;
                Close = point.Close;
                Volume = point.Volume;

                // A NaN average in the incoming point leaves the existing VolumeAvg in place
                // instead of erasing a known value.
                if (!double.IsNaN(point.VolumeAvg))
                {
                    VolumeAvg = point.VolumeAvg;
                }

                RowData = point.RowData;
                Start = point.Start;
                StartTimeT = point.StartTimeT;

                End = point.End;
                EndTimeT = point.EndTimeT;

                SetYAxisValueForChartType(chartType);
            }

            public void SetYAxisValueForChartType(TIChartType chartType)
            {
                YValues = GetYAxisValueForChartType(chartType);
            }

            /// <summary>
            /// Multiplies all four prices by the ratio and rebuilds YValues as a line chart, so
            /// only Close is plotted. For example, ratio 0.5 turns Close 200 into 100. Each call
            /// compounds on the current prices, so calling it twice with 0.5 gives a quarter.
            /// </summary>
            public void SetComparisonPointWithRatio(double ratio)
            {
                Open = Open * ratio;
                High = High * ratio;
                Low = Low * ratio;
                Close = Close * ratio;   
                
                SetYAxisValueForChartType(TIChartType.Line);
            }

            /// <summary>
            /// Always returns four values. Area, Line and Bar repeat Close four times. Other types
            /// get High, Low, Open, Close, which is the Y order the Chart control uses for stock
            /// and candlestick series. Bar 10/12/9/11 (O/H/L/C) gives [12, 9, 10, 11] for candles
            /// and [11, 11, 11, 11] for a line.
            /// </summary>
            private double[] GetYAxisValueForChartType(TIChartType chartType)
            {
                if (chartType == TIChartType.Area || chartType == TIChartType.Line || chartType == TIChartType.Bar)
                {
                    return [Close, Close, Close, Close];
                } 
                else
                {
                    return [High, Low, Open, Close];
                }
            }

            /// <summary>
            /// The volume and average points reuse this bar's XValue, so they line up under the
            /// price bar in a separate series.
            /// </summary>
            public DataPoint GetVolumePoint()
            {
                DataPoint volumePoint = new DataPoint(XValue, Volume);

                return volumePoint;
            }

            /// <summary>
            /// Reads the indicator's value from RowData. The point is colored through
            /// GetIndicatorColor, using this bar's direction for UpDown indicators.
            /// </summary>
            public DataPoint GetIndicatorPoint(TiqColumn indicator)
            {
                double indicatorValue = GetIndicatorValue(indicator);
                
                DataPoint indicatorPoint = new DataPoint(XValue, indicatorValue);

                Color pointColor = GetIndicatorColor(indicator, indicatorValue, IsUpBar());

                indicatorPoint.Color = pointColor;

                return indicatorPoint;
            }

            /// <summary>
            /// Any ColorType other than UpDown, Custom or Gradient falls through to black. For
            /// UpDown, the column named MACD_HIST is colored by the sign of its value, with zero
            /// counted as down. Every other UpDown indicator follows the bar's direction instead.
            /// </summary>
            public static Color GetIndicatorColor(TiqColumn indicator, double value, bool isUpBar)
            {
                Color pointColor = Color.Black;
                if (indicator.ColorType == IndicatorColorType.UpDown)
                {
                    if (indicator.DisplayName == "MACD_HIST")
                    {
                        pointColor = value > 0 ? indicator.UpColor : indicator.DownColor;
                    }
                    else if (isUpBar)
                    {
                        pointColor = indicator.UpColor;
                    }
                    else
                    {
                        pointColor = indicator.DownColor;
                    }
                }
                else if (indicator.ColorType == IndicatorColorType.Custom)
                {
                    pointColor = indicator.Color;
                }
                else if (indicator.ColorType == IndicatorColorType.Gradient)
                {
                    // A new two-stop gradient is built on each call from the indicator's top and
                    // bottom values and colors. GradientInfo.GetColor then maps the value onto it.
                    GradientInfo gradient = new();
                    gradient.Add(indicator.TopGradientValue, indicator.TopColor);
                    gradient.Add(indicator.BottomGradientValue, indicator.BottomColor);
                    pointColor = gradient.GetColor(value);
                }

                return pointColor;
            }

            /// <summary>
            /// Looks up the indicator by its resolved reference name and returns NaN when the row
            /// has no usable value.
            /// </summary>
            public double GetIndicatorValue(TiqColumn indicator)
            {
                return RowData.GetAsDouble(indicator.ResolvedReferenceName(), double.NaN);
            }

            public DataPoint GetVolumeAvgPoint()
            {
                return new DataPoint(XValue, VolumeAvg);
            }
        }

        /// <summary>
        /// Invisible, draggable horizontal line placed at the top edge of a chart area, so dragging
        /// it can resize that area. Its name is derived from the area's name, which lets it be
        /// found later by area.
        /// </summary>
        private class ChartAreaResizer : HorizontalLineAnnotation
        {
            public ChartArea ChartArea { get; set; }

            public ChartAreaResizer(ChartArea chartArea)
            {
                ChartArea = chartArea;
                AllowMoving = true;
                LineWidth = 2;
                // A transparent color keeps the 2-pixel line hidden while still leaving a target
                // that can be grabbed and moved.
                LineColor = Color.Transparent;
                Name = "Resizer-" + chartArea.Name;
                X = 0;
                Y = chartArea.Position.Y;
                // Makes the line span the full chart width instead of stopping at its X anchor.
                IsInfinitive = true;
            }
        }

        /// <summary>
        /// An open trade position: its share count, entry price and symbol. Shares and EntryPrice
        /// are fixed at construction.
        /// </summary>
        private class TradePositionInfo
        {
            public int Shares { get; }
            public double EntryPrice { get; }
            /// <summary>
            /// Only a positive share count is long, so a count of zero reports false here just like
            /// a short.
            /// </summary>
            public bool IsLong => Shares > 0;
            public string? Symbol { get; set; }

            public TradePositionInfo(int shares, double entryPrice, string symbol)
            {
                Shares = shares;
                EntryPrice = entryPrice;
                Symbol = symbol;
            }
        }

        /// <summary>
        /// A support or resistance level drawn from a start time. A null To leaves the end open.
        /// </summary>
        private class SupportResistanceLine
        {
            public DateTime From { get; set; }
            public DateTime? To { get; set; }
            public double Level { get; set; }
            public bool IsSupport { get; set; }
            public string? Source { get; set; }

            private Color _color = Color.Empty;
            public Color Color
            {
                get => _color;
                set => _color = value;
            }

            public SupportResistanceLine(
                DateTime from,
                double level,
                bool isSupport,
                DateTime? to = null,
                Color? color = null)
            {
                From = from;
                Level = level;
                IsSupport = isSupport;
                To = to;

                // With no color given, the line keeps Color.Empty.
                if (color.HasValue)
                    _color = color.Value;
            }

          
        }

        /// <summary>
        /// Immutable pairing of a symbol with a generation number, captured when a historical AI
        /// request is made.
        /// </summary>
        private sealed class HistoricalAiRequestContext
        {
            public string Symbol { get; }
            public long Generation { get; }

            public HistoricalAiRequestContext(string symbol, long generation)
            {
                Symbol = symbol;
                Generation = generation;
            }
        }

        /// <summary>
        /// Label for the chart's status line. AutoSize is off, so SetText measures the text and
        /// sets Width and Height itself. Painting goes through TextRenderer with a transparent
        /// background, so the area behind the text comes from the normal background painting in
        /// BackColor.
        /// </summary>
        public class StatusLabel : System.Windows.Forms.Label
        {
            public StatusLabelType StatusLabelType { get; set; }

            public Color SelectedBackgroundColor { get; set; }

            /// <summary>
            /// Source of the ExtraValue text color. It may be null, in which case SetColors uses
            /// orange.
            /// </summary>
            private DataPoint _indicatorPoint;

            /// <summary>
            /// Single-line text, centered vertically and drawn without TextRenderer's default
            /// padding, to match the zero Padding set in SetupSize.
            /// </summary>
            TextFormatFlags flags = TextFormatFlags.SingleLine
                                    | TextFormatFlags.VerticalCenter
                                    | TextFormatFlags.NoPadding;

            public StatusLabel()
            {
                SetupSize();
            }

            /// <summary>
            /// SetupSize runs first and zeroes Margin. OHLC, ExtraValue and DateTime labels then
            /// get a 5-pixel right margin as spacing between values. SetColors runs before SetText,
            /// and at that point SelectedBackgroundColor is still its zero default, so the theme
            /// background applies.
            /// </summary>
            public StatusLabel(string text, StatusLabelType type = StatusLabelType.Header, bool darkTheme = false,
                        Color? selectedLabelColor = null, Color? selectedPriceTextColor = null, DataPoint indicatorPoint = null)
            {
                FlatStyle = FlatStyle.System;
                SetupSize();
                _indicatorPoint = indicatorPoint;
                StatusLabelType = type;

                if(StatusLabelType == StatusLabelType.OHLC || StatusLabelType == StatusLabelType.ExtraValue || StatusLabelType == StatusLabelType.DateTime)
                {
                    Margin = new Padding(0, 0, 5, 0);
                }

                SetColors(darkTheme, selectedLabelColor, selectedPriceTextColor);
                SetText(text);
            }

            private void SetupSize()
            {
                Margin = new Padding(0);
                TextAlign = ContentAlignment.MiddleLeft;
                Padding = new Padding(0);
                FlatStyle = FlatStyle.System;
                AutoSize = false;
            }

            public void SetText(string text)
            {
                Text = text;
                SetSize();
            }
            /// <summary>
            /// Height comes from TextRenderer.MeasureText, but Width comes from GDI+
            /// character-range measuring through MeasureDisplayStringWidth. A Graphics object is
            /// created and disposed on each call.
            /// </summary>
            public void SetSize()
            {
                Size textSize = TextRenderer.MeasureText(Text, Font);
                Height = textSize.Height;
                using (Graphics g = CreateGraphics())
                {
                    Width = MeasureDisplayStringWidth(g, Text, Font);
                }
            }

            /// <summary>
            /// Measures the pixel extent of the text by asking GDI+ for the bounds of one range
            /// covering all characters, inside a 1000 by 1000 layout box. It returns the right edge
            /// of those bounds, so any left offset is included. Text containing AVWAP is measured
            /// with one extra narrow character, which widens the result slightly. Empty text
            /// returns 0.
            /// </summary>
            public int MeasureDisplayStringWidth(Graphics graphics, string text, Font font)
            {
                if(text.Contains("AVWAP"))
                {
                    text += "i";
                }

                StringFormat format = new StringFormat();
                RectangleF rect = new RectangleF(0, 0, 1000, 1000);
                CharacterRange[] ranges = { new CharacterRange(0, text.Length) };
                Region[] regions = new Region[1];

                if (text.Length == 0) return 0;
                format.SetMeasurableCharacterRanges(ranges);

                regions = graphics.MeasureCharacterRanges(text, font, rect, format);

                // If no region came back, rect keeps the 1000-wide layout box and the method would
                // return 1000.
                if (regions.Count() > 0)
                {
                    rect = regions[0].GetBounds(graphics);
                }

                return (int)rect.Right;
            }

            /// <summary>
            /// Works out three colors: the background, the header or label text color and the OHLC
            /// value color. It then assigns them according to StatusLabelType. Header, DateTime and
            /// ExtraHeader labels all use the label color.
            /// </summary>
            public void SetColors(bool dark, Color? selectedLabelColor, Color? selectedPriceTextColor)
            {
                var backgroundColor = dark ? THEME_BACKGROUND_COLOR_DARK : THEME_BACKGROUND_COLOR_LIGHT;

                // A SelectedBackgroundColor whose red, green and blue are all zero is treated as
                // unset, so a pure black choice falls back to the theme background.
                if (SelectedBackgroundColor.R != 0 || SelectedBackgroundColor.G != 0 || SelectedBackgroundColor.B != 0)
                {
                    backgroundColor = SelectedBackgroundColor;
                }

                var labelColor = dark ? THEME_AXISLABEL_COLOR_DARK : THEME_AXISLABEL_COLOR_LIGHT;

                if (selectedLabelColor != null && selectedLabelColor != Color.Empty)
                {
                    labelColor = (Color)selectedLabelColor;
                }

                var priceTextOHLCTextColor = Color.Green;
                var priceTextColor = dark ? THEME_TEXTLABEL_COLOR_DARK : THEME_TEXTLABEL_COLOR_LIGHT;

                // OHLC text stays green unless a color is supplied that differs from the theme's
                // price text color. For example, on the dark theme, passing
                // THEME_TEXTLABEL_COLOR_DARK still leaves the OHLC values green.
                if (selectedPriceTextColor != null && selectedPriceTextColor != Color.Empty && !priceTextColor.Equals(selectedPriceTextColor.Value))
                {
                    priceTextOHLCTextColor = (Color)selectedPriceTextColor;
                }

                if (StatusLabelType == StatusLabelType.Header || StatusLabelType == StatusLabelType.DateTime)
                {
                    ForeColor = labelColor;
                    BackColor = backgroundColor;
                }
                else if (StatusLabelType == StatusLabelType.OHLC)
                {
                    ForeColor = priceTextOHLCTextColor;
                    BackColor = backgroundColor;
                }
                else if (StatusLabelType == StatusLabelType.ExtraHeader)
                {
                    ForeColor = labelColor;
                    BackColor = backgroundColor;
                }
                else if (StatusLabelType == StatusLabelType.ExtraValue)
                {
                    // ExtraValue text uses the indicator point's color when one was supplied and
                    // orange otherwise.
                    ForeColor = Color.Orange;

                    if (_indicatorPoint != null)
                    {
                        ForeColor = _indicatorPoint.Color;
                    }
                    BackColor = backgroundColor;
                }
            }

            /// <summary>
            /// Replaces the base label painting, so text drawing ignores TextAlign and uses the
            /// flags field instead.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, Color.Transparent, flags);
            }
        }

        /// <summary>
        /// Links a RowData key to the name shown for it and the indicator column it belongs to.
        /// </summary>
        private class ExtraDataPoint
        {
            public string RowDataKey { get; set; }
            public string FriendlyName { get; set; }
            public TiqColumn ChartIndicator { get; set; }

            public ExtraDataPoint(string rowDataKey, string friendlyName, TiqColumn indicator)
            {
                RowDataKey = rowDataKey;
                FriendlyName = friendlyName;
                ChartIndicator = indicator;
            }
        }

        /// <summary>
        /// An object that represents a rectangle in our chart coordinates.  
        /// In the C# library, I find Y is too easy to mess up related to being flipped.
        /// </summary>
        /// <see cref="ChartRectangle(double, double, double, double)"/>
        public class ChartRectangle
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public ChartRectangle(double x, double y, double width, double height)
            {
                X = x;
                Y = y;
                Width = width;
                Height = height;
            }
        }

        /// <summary>
        /// A request carrying a symbol, a three-state Like value and a flag for whether the symbol
        /// list should be updated.
        /// </summary>
        private class HeartRequest
        {
            public string Symbol { get; set; }
            public bool? Like { get; set; }
            public bool UpdateSymbolList { get; set; }

            public HeartRequest(string symbol, bool? like, bool updateSymbolList)
            {
                Symbol = symbol;
                Like = like;
                UpdateSymbolList = updateSymbolList;
            }

            public HeartRequest()
            {

            }
        }

        /// <summary>
        /// A chart note anchored to a date and price, with an up/down direction.
        /// </summary>
        private class TIAnnotation
        {
            public DateTime Date { get; }
            public string Description { get; }
            public double Price { get; }
            public bool Up { get; }
            //Whether or not this annotation follows the y axis priceing or stays the same even when the y axis range changes
            public bool IsPriceSpecific { get; }

            public TIAnnotation()
            {
                // everything set to zero since it's just used for deserialization
            }

            public TIAnnotation(DateTime date, string description, double price, bool up, bool isPriceSpecific)
            {
                Date = date;
                Description = description;
                Price = price;
                Up = up;
                IsPriceSpecific = isPriceSpecific;
            }
        }

        /// <summary>
        /// Image annotation that also stores a light and a dark image name, its pixel size and the
        /// cursor to show while it is active. DrawingModeInitialized starts false for every new
        /// instance.
        /// </summary>
        public class ToolbarAnnotation : ImageAnnotation
        {
            public string LightImage { get; }
            public string DarkImage { get; }
            public int ImageWidth { get; }
            public int ImageHeight { get; }
            public string AnnotationName { get; }
            public bool DrawingModeInitialized { get; set; }
            public System.Windows.Forms.Cursor CursorWhenActive { get; }

            public ToolbarAnnotation(string name, string lightImage, string darkImage, int width, int height, System.Windows.Forms.Cursor cursor) : base()
            {
                AnnotationName = name;
                LightImage = lightImage;
                DarkImage = darkImage;
                ImageWidth = width;
                ImageHeight = height;
                DrawingModeInitialized = false;
                CursorWhenActive = cursor;
            }
        }

        private delegate void LastPriceReceivedHandler(TopListDataModel topListData);

        /// <summary>
        /// Listener for one top-list request that turns its first returned row into a
        /// TopListDataModel for Symbol. Disconnect and metadata callbacks are ignored.
        /// </summary>
        private class LastPriceRequest : TopListRequest.Listener
        {
            public event LastPriceReceivedHandler? LastPriceReceived;
            public string Symbol { get; set; }

            public LastPriceRequest(string symbol)
            {
                Symbol = symbol;
            }

            public void OnDisconnect(TopListRequest.Token token)
            {
            }

            public void OnMetaData(TopListRequest.Token token)
            {
            }

            /// <summary>
            /// Only rows[0] is read; an empty list does nothing. Each model field is read from its
            /// RowData key with GetAsDouble or GetAsString. The earnings date key is resolved
            /// through CommonAlertFields.GetFilterWireName instead of being written out.
            /// </summary>
            public void OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
            {
                if (rows.Count > 0)
                {
                    RowData data = rows[0];
                    TopListDataModel model = new TopListDataModel();
                    model.Symbol = Symbol;
                    model.Start = start;
                    model.End = end;
                    model.Price = CommonAlertFields.GetPrice(data);
                    model.EarningsDate = data.GetAsDouble(CommonAlertFields.GetFilterWireName("EarningD"));
                    // The default of 0.0 gives LastPrice zero when the row has no last_price
                    // value.
                    model.LastPrice = data.GetAsDouble("last_price", 0.0);
                    model.ChangeFromCloseDollars = data.GetAsDouble("c_FCD");
                    model.ChangeFromClosePercentage = data.GetAsDouble("c_FCP");
                    model.CompanyName = data.GetAsString("D_Name");
                    model.RelativeVolume = data.GetAsDouble("RV");
                    model.TotalVolume = data.GetAsDouble("TV");
                    model.Float = data.GetAsDouble("Float");
                    model.SFloat = data.GetAsDouble("SFloat");
                    model.TRangeD = data.GetAsDouble("TRangeD");
                    model.DaysToCover = data.GetAsDouble("DTC");
                    model.EarningsPerShare = data.GetAsDouble("EPS");
                    model.MarketCap = data.GetAsDouble("MCap");
                    model.VolumeToday = data.GetAsDouble("PV");
                    model.Revenue = data.GetAsDouble("Revenue");
                    model.SharesOutstanding = data.GetAsDouble("c_ShOut");
                    model.Cash = data.GetAsDouble("c_Cash");
                    model.OptionsVolumeToday = data.GetAsDouble("c_PCPV");
                    model.ChangeSinceJanuary = data.GetAsDouble("c_UpJan1P");
                    model.DollarVolume = data.GetAsDouble("c_DV");
                    model.CurrentDebt = data.GetAsDouble("c_Debt");
                    model.PositionInRange = data.GetAsDouble("RD");
                    model.PositionIn5DayRange = data.GetAsDouble("R5D");
                    model.PositionInYearRange = data.GetAsDouble("RY");
                    model.OptionsVolume = data.GetAsDouble("c_PCAV");
                    model.CallVolumeToday = data.GetAsDouble("c_CTV");
                    model.PutVolumeToday = data.GetAsDouble("c_PTV");
                    model.ChangeLastMonth = data.GetAsDouble("c_U20DD");
                    model.ChangeIn20Days = data.GetAsDouble("c_U20DP");
                    model.ChangeLastWeek = data.GetAsDouble("c_U5DD");
                    model.ChangeIn5Days = data.GetAsDouble("c_U5DP");
                    model.QuarterlyEarningsGrowth = data.GetAsDouble("c_QEarnG");
                    model.SMA200 = data.GetAsDouble("c_SMA200");
                    model.DailyRSI = data.GetAsDouble("c_DRSI");
                    model.Volume1Minute = data.GetAsDouble("c_Vol1");
                    model.Volatility = data.GetAsDouble("c_VWV");

                    // The event fires only when the price is positive and someone has subscribed,
                    // so a row without a usable price produces no callback.
                    if (model.Price > 0 && LastPriceReceived != null)
                    {
                        LastPriceReceived.Invoke(model);
                    }
                }
            }
        }

        /// <summary>
        /// Works out axis tick spacing and rounded axis ends that cover a data range with at most
        /// maxTicks ticks, 10 by default. Every setter recalculates at once, so the getters always
        /// match the latest inputs.
        /// </summary>
        public class NiceScale
        {
            private double minPoint;
            private double maxPoint;
            /// <summary>
            /// Kept as a double because it is used directly in the range / (maxTicks - 1) division.
            /// </summary>
            private double maxTicks = 10;
            private double tickSpacing;
            private double range;
            private double niceMin;
            private double niceMax;

            /**
             * Instantiates a new instance of the NiceScale class.
             *
             * @param min the minimum data point on the axis
             * @param max the maximum data point on the axis
             */
            public NiceScale(double min, double max)
            {
                minPoint = min;
                maxPoint = max;
                Calculate();
            }

            /**
             * Calculate and update values for tick spacing and nice
             * minimum and maximum data points on the axis.
             */
            private void Calculate()
            {
                // Traced for min 12.3 and max 87.6: the span 75.3 rounds up to 100, and 100 / 9 =
                // 11.1 rounds to a spacing of 10. The ends then snap outward to multiples of the
                // spacing, giving 10 and 90.
                range = NiceNum(maxPoint - minPoint, false);
                tickSpacing = NiceNum(range / (maxTicks - 1), true);
                // Math.Floor and Math.Ceiling move the ends outward, so the rounded range always
                // contains both data points.
                niceMin =
                    Math.Floor(minPoint / tickSpacing) * tickSpacing;
                niceMax =
                    Math.Ceiling(maxPoint / tickSpacing) * tickSpacing;
            }

            /**
             * Returns a "nice" number approximately equal to range Rounds
             * the number if round = true Takes the ceiling if round = false.
             *
             * @param range the data range
             * @param round whether to round the result
             * @return a "nice" number to be used for the data range
             */
            private double NiceNum(double range, bool round)
            {
                double exponent; /** exponent of range */
                double fraction; /** fractional part of range */
                double niceFraction; /** nice, rounded fraction */

                // Splits the value into a power of ten and a fraction from 1 up to 10. For
                // example, 75.3 gives exponent 1 and fraction 7.53.
                exponent = Math.Floor(Math.Log10(range));
                fraction = range / Math.Pow(10, exponent);

                // Rounding picks the nearest of 1, 2, 5 or 10, so 1.11 becomes 1. Without rounding
                // it takes the next one at or above, so 7.53 becomes 10.
                if (round)
                {
                    if (fraction < 1.5)
                        niceFraction = 1;
                    else if (fraction < 3)
                        niceFraction = 2;
                    else if (fraction < 7)
                        niceFraction = 5;
                    else
                        niceFraction = 10;
                }
                else
                {
                    if (fraction <= 1)
                        niceFraction = 1;
                    else if (fraction <= 2)
                        niceFraction = 2;
                    else if (fraction <= 5)
                        niceFraction = 5;
                    else
                        niceFraction = 10;
                }

                // Scales the chosen fraction back up by the power of ten. For example, fraction 10
                // with exponent 1 gives 100.
                return niceFraction * Math.Pow(10, exponent);
            }

            /**
             * Sets the minimum and maximum data points for the axis.
             *
             * @param minPoint the minimum data point on the axis
             * @param maxPoint the maximum data point on the axis
             */
            public void SetMinMaxPoints(double minPoint, double maxPoint)
            {
                this.minPoint = minPoint;
                this.maxPoint = maxPoint;
                Calculate();
            }

            /**
             * Sets maximum number of tick marks we're comfortable with
             *
             * @param maxTicks the maximum number of tick marks for the axis
             */
            public void SetMaxTicks(double maxTicks)
            {
                this.maxTicks = maxTicks;
                Calculate();
            }

            /**
             * Gets the tick spacing.
             *
             * @return the tick spacing for the scale
             */
            public double GetTickSpacing()
            {
                return tickSpacing;
            }


            /**
             * Gets the "nice" minimum axis value.
             *
             * @return the "nice" minimum data point on the axis
             */
            public double GetNiceMin()
            {
                return niceMin;
            }


            /**
             * Gets the "nice" maximum axis value.
             *
             * @return the "nice" maximum data point on the axis
             */
            public double GetNiceMax()
            {
                return niceMax;
            }
        }

        /// <summary>
        /// Choices for which trade orders the chart shows, from all of them down to none.
        /// </summary>
        private enum ShowOrdersMode
        {
            All,
            Live,
            Today,
            MostRecent,
            None
        }

        /// <summary>
        /// Horizontal line annotation that keeps the RowData it was drawn from, plus its right-edge
        /// image, description text and profit text. The Get methods hand these properties to the
        /// IHaveRightEdgeAnnotation and IContainTradeOrder interfaces, and any of them may still be
        /// null if it was never assigned.
        /// </summary>
        private class RowDataHorizontalLineAnnotation : HorizontalLineAnnotation, IHaveRightEdgeAnnotation, IContainTradeOrder
        {
            public RowData RowData { get; set; }
            public ImageAnnotation RightEdgeAnnotation { get; set; }
            public TextAnnotation TextDescription { get; set; }
            public TextAnnotation OrderProfitAnnotation { get; set; }

            public RowDataHorizontalLineAnnotation(RowData rowData)
            {
                RowData = rowData;
            }

            public ImageAnnotation GetRightEdgeAnnotation()
            {
                return RightEdgeAnnotation;
            }

            public TextAnnotation GetTextDescription()
            {
                return TextDescription;
            }

            public TextAnnotation GetOrderProfitAnnotation()
            {
                return OrderProfitAnnotation;
            }

            public RowData GetRowData()
            {
                return RowData;
            }
        }

        /// <summary>
        /// Chooses the margin and color rules a StatusLabel applies in its constructor and in
        /// SetColors.
        /// </summary>
        public enum StatusLabelType
        {
            Header,
            OHLC,
            ExtraHeader,
            ExtraValue,
            DateTime
        }
    }
}
