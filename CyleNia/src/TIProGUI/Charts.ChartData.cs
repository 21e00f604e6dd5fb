/*
 * Turns CSV bar data for one symbol into a desktop chart, and builds the matching data for the
 * browser chart. UpdateChart resets the chart with InitializeChart and rebuilds the price, volume
 * and indicator series. It parses each CSV row into a RowData and turns it into a point with
 * MakeTIDataPoint, then runs the annotation, scaling, theming and resize steps in a fixed order
 * and finally calls StartUpdates. Several fields are shared across these steps: _priceSeries,
 * _dataList, _initialTIDataPoints, _tradeData and the Series objects attached to
 * CurrentChartIndicators. The two browser methods queue work on the UI thread, move it to a
 * background task, and return early when _chartJSBridgeExcuteScript is null.
 * InitialWebBrowserChartData parses the CSV body again into view models for the script bridge.
 * InitialWebBrowserAnnotationsAndAuthorizations then pushes logo, account, holiday, authorization
 * and annotation data, and UpdateChart triggers it after its own data load.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using LumenWorks.Framework.IO.Csv;
using System.IO;
using System.Xml.Serialization;
using CyleNia.TIProSpeechManager;
using CyleNia.TIProGUI.Charting;
using System.Threading.Tasks;
using CyleNiaMiscSupport = CyleNia.MiscSupport;
using CyleNia.TIProGUI.Charting.Controls;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;
using RadioButton = System.Windows.Forms.RadioButton;
using CheckBox = System.Windows.Forms.CheckBox;
using Button = System.Windows.Forms.Button;
using CyleNia.TIProGUI.Charting.Controls.ComparisonSymbol;
using CyleNia.TIProGUI.Charting.Controls.CustomHelpTooltip;
using CyleNia.Extensions;
using CefSharp;
using System.Windows.Forms.DataVisualization.Charting.ChartTypes;
using DataPoint = System.Windows.Forms.DataVisualization.Charting.DataPoint;
using System.Security.Cryptography;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using ZXing;

namespace CyleNia.TIProGUI
{
    public partial class Charts : Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {
        /// <summary>
        /// Builds one chart point from a parsed CSV row. The result is null when any of START,
        /// OPEN, HIGH, LOW, CLOSE, VOLUME or AVG_VOLUME comes back null. Otherwise it is a
        /// TIDataPoint that carries the row itself, the END time, the current ChartType and the
        /// row's symbol.
        /// </summary>
        public TIDataPoint MakeTIDataPoint(RowData rowData)
        {
            // Every numeric field is read with NaN as the fallback, so a value that is present but
            // unparsable can reach the point as NaN rather than causing a rejection.
            double? start = rowData.GetAsDouble("START", double.NaN);
            double? end = rowData.GetAsDouble("END", double.NaN);
            double? open = rowData.GetAsDouble("OPEN", double.NaN);
            double? high = rowData.GetAsDouble("HIGH", double.NaN);
            double? low = rowData.GetAsDouble("LOW", double.NaN);
            double? close = rowData.GetAsDouble("CLOSE", double.NaN);
            double? volume = rowData.GetAsDouble("VOLUME", double.NaN);
            double? volumeAvg = rowData.GetAsDouble("AVG_VOLUME", double.NaN);
            
            // UpdateChart adds a SYMBOL entry to each row before this call, so the symbol normally
            // comes from that entry; the empty string is the fallback.
            var symbol = CyleNia.ZenbeLio.CommonAlertFields.GetSymbol(rowData, "");
            
            // Because this is a tabular format we can't accept missing data.
            if (start == null || open == null || high == null || low == null || close == null || volume == null || volumeAvg == null)
            {
                // Callers get null here, not a partly filled point.
                return null;
            }

            // Volume is truncated to a whole number here, so a fractional volume loses its
            // fraction. END is not part of the null check above, so end.Value assumes END was
            // present.
            return new TIDataPoint(start.Value, open.Value, high.Value, low.Value, close.Value, (long)volume.Value, volumeAvg.Value, rowData, end.Value, ChartType) { Symbol = symbol };
        }

        /// <summary>
        /// Resets the chart to a single main area plus the areas of the current indicators, and
        /// removes all series, annotations, strip lines and hidden or future price points.
        /// UpdateChart calls this first and then adds fresh series. Any exception ends the reset at
        /// the failing step and is not rethrown.
        /// </summary>
        private void InitializeChart()
        {
            try
            {
                // Make sure we've got a trade data set up
                InitializeTradeSeries();

                // Can't retrieve this when blank constructor is initialised, otherwise won't display correct AI data when an AI window is not already open.
                if (_tradeData == null)
                {
                    // Trade data is fetched only when none is held yet, so trade data already set
                    // on the form is kept across redraws.
                    _tradeData = GetCurrentAiTrade(_symbol);
                }

                // Get a reference to the chart area to use for all charting.
                _chartArea = chart1.ChartAreas[0];
                var storedChartAreas = chart1.ChartAreas.Count; // If this changes after this point, we know TIQs got removed and have to resize the chart.

                // Clearing and re-adding only the main area removes every indicator area. The loop
                // below puts back only the areas of indicators still in CurrentChartIndicators, so
                // areas of removed indicators stay gone.
                chart1.ChartAreas.Clear();
                chart1.ChartAreas.Add(_chartArea);

                // Clear all series off the chart
                chart1.Series.Clear();
                chart1.Annotations.Clear();

                // Remove and reset TIQ series links available to the charting layer. Because the chart is about to be cleared
                // any series that were tied to data and areas hosted in the UI layer must be removed before the chart is updated.
                foreach (var indicator in CurrentChartIndicators.ToList())
                {
                    // Series references are dropped because chart1.Series was just cleared;
                    // UpdateChart assigns new Series objects to each indicator and its children.
                    indicator.Series = null;

                    if (indicator.ChartArea != null && !chart1.ChartAreas.Contains(indicator.ChartArea))
                    {
                        chart1.ChartAreas.Add(indicator.ChartArea);
                    }
                }

                // If chart areas were removed here, the chart areas have to be resized
                // before the data is added to the chart.
                if (storedChartAreas > chart1.ChartAreas.Count)
                {
                    SizeChartAreas();
                }

                // If we use the existing annotation that was placed on the chart, it starts from the previous position where the drag ended, which is not what we want.
                _barDescriptionAnnotation.Visible = false;
                // Hidden and future price points belong to the previous data set, so they are
                // emptied before new bars arrive.
                _hiddenPricePoints.Clear();
                _futurePricePoints.Clear();
                // This runs after the indicator areas are re-added, so their strip lines on the X
                // and secondary Y axes are cleared as well.
                foreach (var area in chart1.ChartAreas.ToList())
                {
                    area.AxisX.StripLines.Clear();
                    area.AxisY2.StripLines.Clear();
                }
                // The right-edge offset goes back to zero, so a fresh chart is positioned with no
                // offset from the newest bar.
                _rightEdgeBarsFromCurrent = 0;
                _priceSeries.ChartType = CurrentSeriesChartType;
            }
            catch (Exception ex)
            {
                // The stack trace is only read into a local; nothing is logged or rethrown.
                var st = ex.StackTrace;
            }
        }

        /// <summary>
        /// Computed anew on each access. It keeps enabled entries with a non-empty symbol and
        /// removes duplicates, so symbols SPY, QQQ, SPY with all enabled give the list SPY, QQQ.
        /// </summary>
        private List<string> _enableComparisonSymbols => ComparisonSymbols.Where(x => x.IsEnabled && !string.IsNullOrEmpty(x.Symbol))
            .Select(x => x.Symbol).Distinct().ToList();
        private int _recheckComparisonSymbolCount { get; set; }
        private int _comparisonBackfillCount { get; set; }
        private TIDataPoint _comparisonAnchorPoint { get; set; }
        private TIDataPoint _defaultComparisonSymbolDataPoint { get; set; }
        private bool _backfillComparisonSymbolsRequest { get; set; }
        private bool _comparisonAnchorDrawingMode { get; set; }
        private bool _comparisonAnchorUseBarBack { get; set; }
        private int _comparisonAnchorTotalBarBack { get; set; }
        private double _comparisonAnchorStartTime { get; set; }
        private bool _comparisonShouldDisplayTooltip { get; set; }
        private CustomHelpTooltipModal _customHelpTooltipModal { get; set; }

        /// <summary>
        /// Rebuilds the whole desktop chart from a CSV body with a header row. The steps run in
        /// this order: reset, create series, parse rows, set the axis interval and date range, then
        /// annotations, scaling, grid, labels, theme, last price, trade drawing, resize and
        /// StartUpdates. An empty or null body skips everything, and the chart drawn before stays
        /// as it was.
        /// </summary>
        public void UpdateChart(string body, string symbol)
        {
            _chartDrawn = false;

            try
            {
                if (!string.IsNullOrEmpty(body))
                {
                    _ = _extremeDebugging;

                    // Both values are overwritten for each plotted bar, so after the loop they
                    // hold the last plotted bar's close and its SWING_EXIT value, or 0 when no bar
                    // was plotted.
                    double lastPrice = 0;
                    double parentExitAnnotation = 0;

                    // This must come before any series is added, because InitializeChart clears
                    // chart1.Series.
                    InitializeChart();

                    // Highest and lowest prices found in the data
                    double max = 0;
                    // A min of 0 means no low has been seen yet. Only positive lows count, so lows
                    // of 0, 5.2 and 4.9 leave min at 4.9.
                    double min = 0;

                    SetupTradeBackgroundSeries();
                    SetAlertAnnotation(_tradeData);

                    // These series go into the collection before the indicator series and
                    // _priceSeries, so the price series is added last.
                    foreach (var series in _extraSeries.ToList())
                    {
                        chart1.Series.Add(series);
                    }

                    // Price is plotted on the secondary Y axis (AxisY2), which is the axis given
                    // currency labels and strip lines elsewhere in this code.
                    _priceSeries = new Series
                    {
                        ChartType = CurrentSeriesChartType,
                        BorderColor = Color.Black,
                        Color = Color.Black,
                        YAxisType = AxisType.Secondary
                    };

                    _volumeSeries = new Series
                    {
                        ChartType = SeriesChartType.Column,
                        BorderColor = LINE_COLOR,
                    };

                    _volumeAvgSeries = new Series
                    {
                        ChartType = SeriesChartType.Area,
                        Color = _colorVolumeAvg,
                    };

                    // The status-line entries are rebuilt to match the indicator series created
                    // below.
                    _extraDataPoints.Clear();

                    // Indicator series are created only outside primitive mode; in primitive mode
                    // the chart holds the extra series and price only.
                    if (NotPrimitiveMode)
                    {
                        foreach (var i in CurrentChartIndicators)
                        {
                            var series = new Series();
                            // When GetChartType returns null, the series keeps the Series defaults
                            // for chart type, area and Y axis.
                            var chartType = GetChartType(i.IndicatorType);

                            if (chartType != null)
                            {
                                series.ChartType = chartType.Value;
                                series.ChartArea = i.ChartArea.Name;
                                series.YAxisType = AxisType.Secondary;
                            }

                            i.Series = series;

                            // Indicators drawn in the main price area follow the show-indicators
                            // toggle; those in their own areas are always enabled.
                            if (i.ChartArea == _chartArea)
                            {
                                i.Series.Enabled = _showIndicatorsInMainChartArea;
                            }

                            chart1.Series.Add(series);

                            if (i.ShowInStatusLine)
                            {
                                _extraDataPoints.Add(new ExtraDataPoint(i.ResolvedReferenceName(), i.ResolvedAbbreviatedName(), i));
                            }

                            // Child indicators share the parent's chart area. Their chart type is
                            // derived from the parent's through GetIndicatorSeriesChartType.
                            foreach (var si in i.ChildIndicators)
                            {
                                var extraSeries = new Series();
                                if (chartType != null)
                                {
                                    extraSeries.ChartType = GetIndicatorSeriesChartType(si, chartType.Value);
                                    extraSeries.ChartArea = i.ChartArea.Name;
                                    extraSeries.YAxisType = AxisType.Secondary;
                                }

                                // The parent check above compares area objects, while this one
                                // compares area names; both single out the main area.
                                if (i.ChartArea.Name == _chartArea.Name)
                                {
                                    extraSeries.Enabled = _showIndicatorsInMainChartArea;
                                }

                                si.Series = extraSeries;
                                chart1.Series.Add(extraSeries);

                                if (i.ShowInStatusLine)
                                {
                                    _extraDataPoints.Add(new ExtraDataPoint(si.ResolvedReferenceName(), si.ResolvedAbbreviatedName(), si));
                                }
                            }
                        }
                    }

                    // The price series goes into the collection after every indicator series.
                    chart1.Series.Add(_priceSeries);

                    foreach (var area in chart1.ChartAreas.ToList())
                    {
                        area.AxisY2.LabelStyle.IsStaggered = false;
                        // C2 is the .NET currency format with two decimals, so 12.5 shows as
                        // $12.50 under an en-US culture.
                        area.AxisY2.LabelStyle.Format = "C2";
                        area.AxisX.LabelStyle.Angle = 0;
                        area.AxisX.LabelStyle.IsEndLabelVisible = false;
                        area.AxisY2.LabelStyle.IsEndLabelVisible = false;
                        // Only the main area keeps major tick marks on its price axis; indicator
                        // areas have theirs turned off.
                        if (area.Name != _chartArea.Name)
                        {
                            area.AxisY2.MajorTickMark.Enabled = false;
                        }
                    }

                    // Both lists get one entry per CSV row, in order, so index n in _dataList and
                    // _initialTIDataPoints refers to the same row.
                    _dataList.Clear();
                    _initialTIDataPoints.Clear();

                    double entryDate = 0;
                    double entryPrice = 0;
                    bool isLong = false;

                    if (_tradeData != null)
                    {
                        // Entry date and price default to 0 without trade data. A 0 entry date
                        // makes SetPrimitiveModeBuyOrSellPrice return without changes.
                        entryDate = _tradeData.GetAsDouble("EntryDate", 0);
                        entryPrice = _tradeData.GetAsDouble("EntryPrice", 0);
                        // Only the exact lowercase string "true" counts as long, so "True" is
                        // treated as short.
                        isLong = _tradeData.GetAsString("Long", string.Empty) == "true";
                    }

                    int count = 0;
                    
                    using (TextReader textReader = new StringReader(body))
                    {
                        // The true argument tells CsvReader that the first line holds headers,
                        // which become the RowData keys.
                        using ( CsvReader csv = new CsvReader(textReader, true) )
                        {
                            string[] headers = csv.GetFieldHeaders();
                            while (csv.ReadNextRecord())
                            {
                                RowData data = new RowData();
                                for (int i = 0; i < headers.Length; i++)
                                {
                                    data.Data.Add(headers[i], csv[headers[i]]);
                                }

                                // The caller's symbol is added to every row so MakeTIDataPoint can
                                // pick it up as the point's symbol.
                                data.Data.Add("SYMBOL", symbol);

                                var point = MakeTIDataPoint(data);

                                // High and low are tracked across every row, including rows that
                                // are not plotted below.
                                if (!double.IsNaN(point.High) && point.High > max)
                                {
                                    max = point.High;
                                }

                                if (!double.IsNaN(point.Low) && point.Low > 0)
                                {
                                    if (min == 0 || point.Low < min)
                                    {
                                        min = point.Low;
                                    }
                                }

                                // Only bars whose open, high, low and close pass the IsEmpty check
                                // are plotted. Every row is still stored in the two lists below.
                                if (!IsEmpty(point.Open, point.High, point.Low, point.Close))
                                {
                                    _priceSeries.Points.Add(point);
                                    // For MS Chart stock and candlestick series the Y values are
                                    // high, low, open, close, so index 3 is the close.
                                    lastPrice = point.YValues[3];
                                    parentExitAnnotation = point.RowData.GetAsDouble("SWING_EXIT", 0);
                                    
                                    // X is the plotted bar's index, not its time, so bars sit side
                                    // by side with no gaps for closed sessions. The first plotted
                                    // bar gets 0, the next 1.
                                    point.XValue = _priceSeries.Points.Count - 1;
                                    
                                    var volumePoint = point.GetVolumePoint();
                                    // Up-bar colors are the default. They are swapped for down-bar
                                    // colors only when open is above close, so a bar with open
                                    // equal to close shows as up.
                                    volumePoint.Color = _colorVolumeUpBar;
                                    volumePoint.BorderColor = _colorVolumeUpBarBorder;
                                    
                                    if (point.Open > point.Close)
                                    {
                                        volumePoint.Color = _colorVolumeDownBar;
                                        volumePoint.BorderColor = _colorVolumeDownBarBorder;
                                    }
                                    
                                    _volumeSeries.Points.Add(volumePoint);

                                    var volumeAveragePoint = point.GetVolumeAvgPoint();

                                    _volumeAvgSeries.Points.Add(volumeAveragePoint);

                                    // The tooltip goes on the point just added, using the average
                                    // volume taken from the volume-average point.
                                    _priceSeries.Points[_priceSeries.Points.Count - 1].ToolTip = GetTooltip(point.Start, point.Open, point.High, point.Low, point.Close, point.Volume, volumeAveragePoint.YValues[0]);

                                    if (NotPrimitiveMode)
                                    {
                                        foreach (var i in CurrentChartIndicators.ToAddToChartList())
                                        {
                                            // An indicator point is added only when its column
                                            // parses to a number. An indicator series can
                                            // therefore have fewer points than the price series,
                                            // and each point takes its X from the bar.
                                            if (!double.IsNaN(data.GetAsDouble(i.ResolvedReferenceName(), double.NaN)))
                                            {
                                                if (i.Series != null)
                                                {
                                                    i.Series.Points.Add(point.GetIndicatorPoint(i));
                                                }
                                            }

                                            foreach (var si in i.ChildIndicators.ToList().Where(x => !double.IsNaN(data.GetAsDouble(x.ResolvedReferenceName(), double.NaN))))
                                            {
                                                if (si.Series != null)
                                                {
                                                    si.Series.Points.Add(point.GetIndicatorPoint(si));
                                                }
                                            }
                                        }
                                    }
                                }

                                // Rows that were not plotted are kept here too, so these lists can
                                // be longer than _priceSeries.Points.
                                _initialTIDataPoints.Add(point);
                                _dataList.Add(data);

                                count++;
                            }
                        }
                    }

                    // do this after everything else so it doesn't retrigger previously added buy and sell price annotations, changed since these are created when data is populated
                    InitialWebBrowserAnnotationsAndAuthorizations();

                    foreach (var area in chart1.ChartAreas.ToList())
                    {
                        area.AxisX.IntervalOffset = 0;
                        // The interval is one more than the number of plotted bars, so with 100
                        // bars it is 101. That places at most one automatic interval mark in the
                        // data range, and SetDateLabels sets the labels afterwards.
                        area.AxisX.Interval = _priceSeries.Points.Count + 1;
                    }

                    // A body with no plottable bars leaves both dates as they were.
                    if (_priceSeries.HasPoints())
                    {
                        // Dates come from the first and last plotted bars, not from rows that were
                        // skipped.
                        _oldestDate = ((TIDataPoint)_priceSeries.Points[0]).Start;
                        _newestDate = ((TIDataPoint)_priceSeries.Points.Last()).Start;
                    }

                    AddAlertAnnotations();
                    // The steps from here on run after all points exist, because they size, label
                    // and annotate based on the filled series.
                    SetChartMaxAndMin();

                    SetGridLines();

                    SetDateLabels();

                    SetThemeColors();

                    SetChartBackgroundColorsFromSelectedIfSet();

                    SetLastPrice(lastPrice);

                    // A swing exit is taken only for non-intraday timeframes and only when it is
                    // positive; otherwise _swingExit keeps its previous value.
                    if (!TimeframeIntraday())
                    {
                        if (parentExitAnnotation > 0)
                        {
                            _swingExit = parentExitAnnotation;
                        }
                    }

                    SetLastPriceAnnotation();

                    SetIndicatorAnnotations();

                    // In primitive mode the bar that holds the trade's entry time has its close
                    // replaced by the entry price.
                    if (PrimitiveMode)
                    {
                        SetPrimitiveModeBuyOrSellPrice(entryDate, isLong, entryPrice);
                    }

                    if (_showPostMarket || _showPreMarket)
                    {
                        HighlightPrePostMarket();
                    }

                    // Previous annotations of this kind are removed before the menu state is reset
                    // and the trade is redrawn.
                    DeleteAllBPlusAnnotations();

                    ResetMenuState();

                    if (NeedsToDrawTradeData())
                    {
                        DrawTrade(_tradeData);
                    }
                    
                    AddSmartStopLines();

                    // Support and resistance are drawn only when there are stored lines.
                    if ( _supportResistanceLines.Count > 0 )
                        DrawSupportResistance();

                    // The chart is resized after everything is drawn, and StartUpdates is called
                    // only once the chart is fully built.
                    ResizeChart();

                    StartUpdates();
                }
            }
            catch (Exception e)
            {
                // Any exception stops the rebuild at the failing step; the stack trace is read
                // into a local and not rethrown.
                var st = e.StackTrace;
            }
        }

        /// <summary>
        /// The entry time comes in as Unix seconds. It finds the first bar whose Start to End range
        /// includes that time, with both ends inclusive, then sets that bar's close to the entry
        /// price and refreshes its Y values for the chart type. With an entry at 10:03 and a bar
        /// from 10:00 to 10:05, that bar's close becomes the entry price. Nothing changes when the
        /// epoch is 0 or less or when no bar matches.
        /// </summary>
        private void SetPrimitiveModeBuyOrSellPrice(double entryDateUnixEpoch, bool isLong, double entryPrice)
        {
            if (entryDateUnixEpoch <= 0)
            {
                return;
            }

            var entryDate = CyleNiaMiscSupport.ServerFormats.FromTimeT((long)entryDateUnixEpoch);

            // Both ends are inclusive, so a time equal to one bar's End and the next bar's Start
            // matches the earlier bar.
            var bar = _priceSeries.Points.OfType<TIDataPoint>()
                .FirstOrDefault(x => entryDate >= x.Start && entryDate <= x.End);

            if (bar == null)
            {
                return;
            }

            bar.Close = entryPrice;

            bar.SetYAxisValueForChartType(ChartType);
        }

        /// <summary>
        /// Sends the CSV bars and indicator values to the browser chart. The work is queued on the
        /// UI thread and then run on a background task. Unlike UpdateChart, every row becomes a
        /// point here, and XValue counts all rows, not just plotted bars.
        /// </summary>
        private void InitialWebBrowserChartData(string body)
        {
            this.BeginInvokeIfRequired(delegate
            {
                Task.Run(() =>
                {
                    // IHandleBrowserRequest.HasRequest() won't be true when the chart is initialized, as this is the method that registers the interface object to the browser.
                    if (_chartJSBridgeExcuteScript == null) return;

                    // XValue counts CSV rows from 0, so the browser's X positions match the row
                    // order of the body.
                    int xValue = 0;
                    GoLevelBarIndicator goLevelBarIndicator = new GoLevelBarIndicator();
                    List<ChartPointViewModel> chartPointViewModels = new List<ChartPointViewModel>();
                    List<IndicatorDataViewModel> indicators = new();
                    // Counters start at 1, so the second top-level indicator with reference name
                    // RSI is named TIQ_2_RSI. The child counter restarts at 1 for each parent.
                    int indicatorCount = 1;
                    foreach (var chartIndicator in CurrentChartIndicators.ToAddToChartList())
                    {
                        var indicatorData = new IndicatorDataViewModel()
                        {
                            Id = chartIndicator.HelperId,
                            Name = "TIQ_" + indicatorCount + "_" + chartIndicator.ResolvedReferenceName(),
                            AbbreviatedName = chartIndicator.ResolvedAbbreviatedName(),
                            ReferenceName = chartIndicator.ResolvedReferenceName(),
                            ChartAreaName = chartIndicator.ChartAreaName,
                            ColorType = chartIndicator.ColorType,
                            Color = $"rgb({chartIndicator.Color.R}, {chartIndicator.Color.G}, {chartIndicator.Color.B})",
                        };

                        var indicator = indicatorData;
                        int childIndicatorCount = 1;

                        foreach (var extraIndicator in chartIndicator.ChildIndicators.ToList())
                        {
                            var childIndicatorData = new IndicatorDataViewModel()
                            {
                                Id = extraIndicator.HelperId,
                                Name = "TIQ_" + childIndicatorCount + "_" + extraIndicator.ResolvedReferenceName(),
                                AbbreviatedName = extraIndicator.ResolvedAbbreviatedName(),
                                ReferenceName = extraIndicator.ResolvedReferenceName(),
                                ChartAreaName = extraIndicator.ChartAreaName,
                                ColorType = extraIndicator.ColorType,
                                Color = $"rgb({extraIndicator.Color.R}, {extraIndicator.Color.G}, {extraIndicator.Color.B})",
                            };
                            
                            var childIndicator = childIndicatorData;
                            indicator.ChildIndicators.Add(childIndicator);
                            childIndicatorCount++;
                        }

                        indicators.Add(indicator);
                        indicatorCount++;
                    }

                    // Check to see if the Ema Cloud indicator is set to be displayed on the chart. 
                    if(EmaCloudIndicator.ShouldDisplay)
                    {
                        // Add the indicators using the given configurations, so it can be initialised within the chart.
                        var emaCloudIndicators = EmaCloudIndicator.GenerateEmaCloudIndicatorViewModels();
                        indicators.AddRange(emaCloudIndicators);
                    }

                    using (TextReader textReader = new StringReader(body))
                    {
                        using (CsvReader csv = new CsvReader(textReader, true))
                        {
                            string[] headers = csv.GetFieldHeaders();
                            while (csv.ReadNextRecord())
                            {
                                RowData data = new RowData();
                                for (int i = 0; i < headers.Length; i++)
                                {
                                    data.Data.Add(headers[i], csv[headers[i]]);
                                }
                                // Missing or unparsable numbers stay NaN in the view model instead
                                // of causing the row to be dropped.
                                var tDataPoint = new ChartPointViewModel()
                                {
                                    Symbol = _symbol,
                                    High = data.GetAsDouble("HIGH", double.NaN),
                                    Low = data.GetAsDouble("LOW", double.NaN),
                                    Close = data.GetAsDouble("CLOSE", double.NaN),
                                    Volume = data.GetAsDouble("VOLUME", double.NaN),
                                    VolumeAvg = data.GetAsDouble("AVG_VOLUME", double.NaN),
                                    Open = data.GetAsDouble("OPEN", double.NaN),
                                    XValue = xValue,

                                    // IF THIS IS OUR GO_LEVEL, STORE IT
                                    GoLevel = goLevelBarIndicator.GetGoLevel(data),
                                };

                                var startEpoch = data.GetAsDouble("START", double.NaN);
                                // The epoch double is turned back into a string for
                                // DecodeServerTime. When decoding returns null, Start keeps its
                                // default, while StartTimeT still holds the raw value.
                                var start = CyleNiaMiscSupport.ServerFormats.DecodeServerTime(startEpoch.ToString());
                                if (start != null)
                                {
                                    tDataPoint.Start = start.Value;
                                }
                                tDataPoint.StartTimeT = startEpoch;
                                var endEpoch = data.GetAsDouble("END", double.NaN);
                                // END is handled the same way as START: the decoded time is set
                                // only when not null, and the raw value is always stored.
                                var end = CyleNiaMiscSupport.ServerFormats.DecodeServerTime(endEpoch.ToString());
                                if (end != null)
                                {
                                    tDataPoint.End = end.Value;
                                }
                                tDataPoint.EndTimeT = endEpoch;

                                foreach (var indicator in CurrentChartIndicators.ToAddToChartList())
                                {
                                    // View models are matched by reference name and chart area
                                    // name together. If two indicators share both, only the first
                                    // match receives points.
                                    var storedIndicator = indicators.FirstOrDefault(x => x.ReferenceName == indicator.ResolvedReferenceName() && x.ChartAreaName == indicator.ChartAreaName);
                                    if (storedIndicator != null)
                                    {
                                        var d = data.GetAsDouble(storedIndicator.ReferenceName, double.NaN);
                                        // Each point gets its own color from the indicator, its
                                        // value and whether the bar is up, so colors can change
                                        // bar by bar.
                                        var color = TIDataPoint.GetIndicatorColor(indicator, d, tDataPoint.IsUpBar());
                                        storedIndicator.Points.Add(new IndicatorPointViewModel() { XValue = xValue, Value = d, Color = $"rgb({color.R}, {color.G}, {color.B})" });

                                        foreach (var extraIndicator in indicator.ChildIndicators.ToList())
                                        {
                                            // Children are matched by reference name only, within
                                            // the parent view model already found.
                                            var storedChildIndicator = storedIndicator.ChildIndicators.FirstOrDefault(x => x.ReferenceName == extraIndicator.ResolvedReferenceName());
                                            if (storedChildIndicator != null)
                                            {
                                                var ed = data.GetAsDouble(storedChildIndicator.ReferenceName, double.NaN);
                                                var extraColor = TIDataPoint.GetIndicatorColor(extraIndicator, ed, tDataPoint.IsUpBar());
                                                storedChildIndicator.Points.Add(new IndicatorPointViewModel() { XValue = xValue, Value = ed, Color = $"rgb({extraColor.R}, {extraColor.G}, {extraColor.B})" });
                                            }
                                        }
                                    }
                                }

                                // Add ema cloud subscriptions to chart plotter 
                                if(EmaCloudIndicator.ShouldDisplay)
                                {
                                    // EMA cloud values for this row are added to the view models
                                    // that GenerateEmaCloudIndicatorViewModels created.
                                    EmaCloudIndicator.SetEmaCloudDataPoints(xValue, indicators, data);

                                }
                    
                                chartPointViewModels.Add(tDataPoint);
                                xValue++;
                            }
                        }
                    }
                    
                    // The null-conditional call is needed because the bridge is checked again at
                    // the end of the task, after parsing.
                    _chartJSBridgeExcuteScript?.ExecuteChartDataInit(chartPointViewModels, indicators, ChartTimeframe, _symbol);
                });
            });
        }

        /// <summary>
        /// Need to load these after initialising the chart data else it overwrites existing buy/sell annotations, nasty
        /// </summary>
        private void InitialWebBrowserAnnotationsAndAuthorizations()
        {
            // Pushes the non-bar data to the browser chart: logo, accounts, holidays,
            // authorizations, indicator settings, position, last account, temporary stop loss,
            // emoji, alerts, support and resistance lines and drawing tools. UpdateChart calls it
            // only after its row loop, and it runs on a background task queued from the UI thread.
            this.BeginInvokeIfRequired(delegate
            {
                Task.Run(() =>
                {
                    // IHandleBrowserRequest.HasRequest() won't be true when the chart is initialized, as this is the method that registers the interface object to the browser.
                    if (_chartJSBridgeExcuteScript == null) return;

                    // The logo is sent with a color derived from the symbol by CompanyLogoManager.
                    _chartJSBridgeExcuteScript.ExecuteCompanyLogoData(
                        picLogoCompany.ImageLocation,
                        CompanyLogoManager.ColorFromSymbol(Symbol));
                    
                    // Set Trade Accounts from GuiEnvironment
                    _chartJSBridgeExcuteScript.ExecuteTradeAccounts(
                        GuiEnvironment.ChartTradeAccounts);
                    
                    // The holiday list comes from the HolidayManager singleton.
                    _chartJSBridgeExcuteScript.ExecuteHolidays(HolidayManager.Instance().Holidays);

                    _chartJSBridgeExcuteScript.ExecuteAuthorizations(
                        GuiEnvironment.Authorizations);

                    var chartStyleUserSettings = ChartStyleUserSettings.GetInstance();
                    _chartJSBridgeExcuteScript.ExecuteChartManageIndicatorsData(
                        BrowserManageIndicatorViewModels);

                    // The current position is pushed after accounts and authorizations are set.
                    UpdateCurrentPositionBrowserChart();

                    // Set last Trade Account
                    if (!string.IsNullOrEmpty(_tradeDataAccount))
                    {
                        // The stored account is matched to a trade account by display name,
                        // ignoring case, and the bridge gets that account's PrivacyName. Nothing
                        // is sent when no account matches.
                        var account = GuiEnvironment.ChartTradeAccounts.FirstOrDefault(x => StringExtensions.EqualsIgnoreCase(x.DisplayName, _tradeDataAccount));
                        if (account != null)
                        {
                            _chartJSBridgeExcuteScript.ExecuteLastTradeAccount(account.PrivacyName);
                        }
                    }
                    
                    // Set temporary stop loss if exists
                    if (_tradeData != null)
                    {
                        // A temporary stop loss is added only when both the account string is
                        // non-empty and the price is present.
                        var temporaryStopLossAccount = _tradeData.GetAsString("TEMPORARY_STOP_LOSS_ACCOUNT", "");
                        var temporaryStopLossPrice = _tradeData.GetAsDouble("TEMPORARY_STOP_LOSS_PRICE", null);
                        if (!string.IsNullOrEmpty(temporaryStopLossAccount) && temporaryStopLossPrice != null)
                        {
                            AddTemporaryStopLoss(Symbol, temporaryStopLossAccount, temporaryStopLossPrice.Value);
                        }
                    }

                    // Handle ingress for GoNoGo Authorization
                    if (GuiEnvironment.Authorizations.TryGetValue(ChartAuthorization.GoNoGo, out bool goNoGoIsAuthed))
                    {
                        HasGoNoGoAuthorization = goNoGoIsAuthed;
                    }

                    // Support and resistance data is refreshed before emoji, alert annotations,
                    // support and resistance lines and drawing tools are sent, in that order.
                    StreamingAlertsNextSupportResistanceManager_DataUpdated();

                    AddBrowserEmojiData();
                    AddBrowserAlertAnnotations();
                    AddBrowserSupportResistanceLines();
                    AddBrowserDrawingTools();
                });
            });
        }
    }
}
