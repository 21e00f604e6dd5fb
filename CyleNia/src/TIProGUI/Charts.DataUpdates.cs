/*
 * Turns saved indicator settings and server CSV responses into the candlestick chart's price,
 * volume, volume-average and indicator series. Indicators are rebuilt either from the INDICATORS
 * XML node or from the browser-side view model list; PopulateBrowserManageIndicatorModel then
 * mirrors the restored list back into view models, matched by HelperId. Server data enters through
 * GatherInitialChartData, which either prepends older bars during a backfill or performs the first
 * load, and through GatherDataFromPeriodicUpdate, which parses a CSV batch and posts
 * UpdateChartWithRefreshedPoints to the UI thread. UpdateRecentBars then merges each bar into the
 * pending future bars, the visible series and the tail of the chart. Entries of _futurePricePoints
 * and _hiddenPricePoints are three-item lists of price, volume and volume-average points, and the
 * price, volume and average series are updated at the same index, so they must stay aligned.
 */
using CefSharp;
using HtmlAgilityPack;
using LumenWorks.Framework.IO.Csv;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Mapper;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;
using TimeZoneConverter;
using CyleNia.MiscSupport;
using CyleNia.XML;
using CyleNia.ZenbeLio;
using static System.Windows.Forms.AxHost;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// This is a window containing a candlestick chart.
    /// </summary>
    public partial class Charts
    {

        /// <summary>
        /// Returns early in primitive mode. Each INDICATORS child node becomes a TiqColumn. A child
        /// indicator is attached only if its parent's Id is already among the top-level indicators
        /// loaded before it, so parents must come earlier in the XML. A child whose parent is not
        /// found is kept in neither list.
        /// </summary>
        private void RestoreIndicators(XmlNode description)
        {
            if (PrimitiveMode) { return; }

            var userSettings = ChartStyleUserSettings.GetInstance();

            var urlIndicators = XmlHelper.Property(description, "BrowserManagerIndicators", "");
            // The list parsed here is cleared and refilled by PopulateBrowserManageIndicatorModel
            // at the end of this method.
            BrowserManageIndicatorViewModels = BrowserChartManageIndicatorMapper.ConvertToBrowserManageIndicators(urlIndicators);

            var descriptionIndicatorsNode = XmlHelper.Node(description, "INDICATORS");
            var loadedIndicators = new List<TiqColumn>();

            if (descriptionIndicatorsNode != null)
            {
                foreach (XmlNode node in descriptionIndicatorsNode.ChildNodes)
                {
                    var indicator = new TiqColumn();
                    indicator.Restore(node);
                    // A new GUID is assigned on every restore. HelperId is the key that
                    // PopulateBrowserManageIndicatorModel and RestoreBrowserChartIndicators use to
                    // pair view models with columns.
                    indicator.HelperId = Guid.NewGuid().ToString();
                    // An existing area is reused only when exactly one area carries the saved
                    // name. Zero or several matches create a new unnamed area, except for
                    // status-only indicators, which get no area here.
                    var chartArea = chart1.ChartAreas.Where(x => x.Name == indicator.ChartAreaName).ToList();
                    if (chartArea.Count == 1)
                    {
                        indicator.ChartArea = chartArea[0];
                    }
                    else if (indicator.IndicatorType != IndicatorType.StatusOnly)
                    {
                        indicator.ChartArea = AddNewChartArea(null);
                    }

                    // A child takes its parent's chart area, replacing any area chosen above, and
                    // is reachable only through the parent's ChildIndicators.
                    if (indicator.ParentId != null)
                    {
                        // If several loaded indicators share the parent Id, the first one wins.
                        var parentList = loadedIndicators.Where(x => x.Id == (int)indicator.ParentId).ToList();
                        if (parentList.Count > 0)
                        {
                            var parent = parentList[0];
                            indicator.Parent = parent;
                            indicator.ChartArea = parent.ChartArea;
                            parent.ChildIndicators.Add(indicator);
                        }
                    }
                    else
                    {
                        loadedIndicators.Add(indicator);
                    }

                }

            }

            // Replaces the whole top-level list. Child indicators stay reachable through their
            // parents.
            _currentChartIndicators = loadedIndicators;
            PopulateBrowserManageIndicatorModel();
        }

        /// <summary>
        /// Rebuilds the view models from CurrentChartIndicators after clearing them. If two
        /// indicators map to the same Id, the later one overwrites the earlier one in place. For
        /// example, HelperIds A, B, A give two view models: the third indicator's A, then B.
        /// </summary>
        private void PopulateBrowserManageIndicatorModel()
        {
            BrowserManageIndicatorViewModels.Clear();
            foreach (var currentChartIndicator in CurrentChartIndicators)
            {
                var viewModel = BrowserChartManageIndicatorMapper.Map(currentChartIndicator);
                var overridePosition = BrowserManageIndicatorViewModels.FindIndex(x => x.Id == currentChartIndicator.HelperId);
                if (overridePosition > -1)
                {
                    BrowserManageIndicatorViewModels[overridePosition] = viewModel;
                }
                else
                {
                    BrowserManageIndicatorViewModels.Add(viewModel);
                }
            }
        }

        /// <summary>
        /// Performs the reverse of PopulateBrowserManageIndicatorModel, rebuilding
        /// _currentChartIndicators from the browser view models. Nothing happens in primitive mode
        /// or when the new indicator manager is not displayed. The list is cleared before mapping,
        /// so view models that are skipped or fail to map leave no column behind.
        /// </summary>
        private void RestoreBrowserChartIndicators()
        {
            if (PrimitiveMode) { return; }
            if (!_browserChartSettings.DisplayNewIndicatorManager) { return; }

            // This is the same list object as the property, not a copy.
            var indicatorsToReturnLibraryNames = BrowserManageIndicatorViewModels;
            var allLibraryIndicators = AllLibraryIndicators;

            _currentChartIndicators.Clear();

            foreach (var indicator in indicatorsToReturnLibraryNames)
            {
                if (indicator.HighChartIndicator)
                {
                    continue;
                }

                var tiqColumn = BrowserChartManageIndicatorMapper.Map(indicator);

                if (tiqColumn == null) continue;

                // Carrying the view model's Id over lets a later
                // PopulateBrowserManageIndicatorModel replace this entry rather than add a
                // duplicate.
                tiqColumn.HelperId = indicator.Id;

                tiqColumn.ChartAreaName = indicator.TargetChartArea;

                // The area rule matches RestoreIndicators, except that a missing area is created
                // under the requested target name.
                var chartArea = chart1.ChartAreas.Where(x => x.Name == indicator.TargetChartArea).ToList();
                if (chartArea.Count == 1)
                {
                    tiqColumn.ChartArea = chartArea[0];
                }
                else if (tiqColumn.IndicatorType != IndicatorType.StatusOnly)
                {
                    tiqColumn.ChartArea = AddNewChartArea(indicator.TargetChartArea);
                }


                // Colour set One styles the column itself, while sets Two and Three style its
                // first and second child indicators. Any further children keep the colours the
                // mapper gave them. A string that cannot be parsed yields Color.Empty.
                tiqColumn.ColorType = indicator.ColorTypeOne;
                tiqColumn.Color = ParseColorFromString(indicator.ColorOne);
                tiqColumn.UpColor = ParseColorFromString(indicator.UpColorOne);
                tiqColumn.DownColor = ParseColorFromString(indicator.DownColorOne);

                if (tiqColumn.ChildIndicators != null)
                {
                    if (tiqColumn.ChildIndicators.Count > 0)
                    {
                        tiqColumn.ChildIndicators[0].ColorType = indicator.ColorTypeTwo;
                        tiqColumn.ChildIndicators[0].Color = ParseColorFromString(indicator.ColorTwo);
                        tiqColumn.ChildIndicators[0].UpColor = ParseColorFromString(indicator.UpColorTwo);
                        tiqColumn.ChildIndicators[0].DownColor = ParseColorFromString(indicator.DownColorTwo);
                    }

                    if (tiqColumn.ChildIndicators.Count > 1)
                    {
                        tiqColumn.ChildIndicators[1].ColorType = indicator.ColorTypeThree;
                        tiqColumn.ChildIndicators[1].Color = ParseColorFromString(indicator.ColorThree);
                        tiqColumn.ChildIndicators[1].UpColor = ParseColorFromString(indicator.UpColorThree);
                        tiqColumn.ChildIndicators[1].DownColor = ParseColorFromString(indicator.DownColorThree);
                    }

                }

                // ValueOne and ValueTwo override the first two parameters only when they are set.
                // Any later parameters keep the mapper's values.
                if (tiqColumn.Parameters != null)
                {
                    if (tiqColumn.Parameters.Count > 0)
                    {
                        if (indicator.ValueOne != null) tiqColumn.Parameters[0].Value = indicator.ValueOne.Value;
                    }


                    if (tiqColumn.Parameters.Count > 1)
                    {
                        if (indicator.ValueTwo != null) tiqColumn.Parameters[1].Value = indicator.ValueTwo.Value;
                    }

                }

                _currentChartIndicators.Add(tiqColumn);
            }

        }

        /// <summary>
        /// Reads CSS-style rgb()/rgba() text anywhere in the string. Channels are parsed
        /// culture-invariantly, capped at 255 and truncated to int. The optional alpha from 0 to 1
        /// is scaled to 0–255. For example, "rgba(300, 10.7, 0, 0.5)" gives r 255, g 10, b 0 and a
        /// (int)(0.5*255) = 127. Text that does not match goes to ColorTranslator.FromHtml, which
        /// handles hex and named colours. Any exception returns Color.Empty, including a null
        /// string or an alpha of 1.5, which scales to 382 and is rejected by Color.FromArgb.
        /// </summary>
        private Color ParseColorFromString(string color)
        {

            try
            {
                var rgbMatch = Regex.Match(color, @"rgba?\s*\(\s*(\d*\.?\d+)\s*,\s*(\d*\.?\d+)\s*,\s*(\d*\.?\d+)\s*(?:,\s*([0-1]?\.?[0-9]*))?\s*\)", RegexOptions.IgnoreCase);

                if (rgbMatch.Success)
                {
                    var red = float.Parse(rgbMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    var green = float.Parse(rgbMatch.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                    var blue = float.Parse(rgbMatch.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);

                    var r = (int)Math.Min(red, 255);
                    var g = (int)Math.Min(green, 255);
                    var b = (int)Math.Min(blue, 255);

                    var a = 255;
                    if (rgbMatch.Groups[4].Success)
                    {
                        a = (int)(float.Parse(rgbMatch.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture) * 255);
                    }

                    return Color.FromArgb(a, r, g, b);
                }

                // Handle hex or named colors
                return System.Drawing.ColorTranslator.FromHtml(color);
            }
            catch { }


            return Color.Empty;
        }

        /// <summary>
        /// Only stores the target time. A null time or missing settings leaves the previous value,
        /// and the zoom itself happens in ZoomPrimitiveChartToDate.
        /// </summary>
        public void SetSetPrimitiveModeZoomToDate(DateTime? zoomChartTime)
        {

            if (PrimitiveChartSettings != null && zoomChartTime != null)
            {
                PrimitiveChartSettings.ZoomChartTime = zoomChartTime;
            }
        }


        /// <summary>
        /// Works only in primitive mode with bars on the chart. It finds the bar whose Start..End
        /// range contains ZoomChartTime, then refills the price series with a window of
        /// TotalBarCount bars so the target lands paddingToLeft bars from the left edge. For
        /// example, TotalBarCount 100, PaddingBarPercent 0.2 and target index 50 give padding 20,
        /// start 31 and end 131, so the target becomes the 20th bar shown. The start is clamped at
        /// 0, and the window is shorter if the list ends first.
        /// </summary>
        public void ZoomPrimitiveChartToDate()
        {
            if (NotPrimitiveMode || _priceSeries.Points.Count == 0) return;
            var allPoints = GetAllPoints(DateTime.Now);

            if (_hiddenPricePoints.Count > 0)
            {
                // Walking backward while inserting at position 0 places the backfilled bars, in
                // their own order, ahead of the loaded points.
                for (var i = _hiddenPricePoints.Count - 1; i >= 0; i--)
                {
                    var p = (TIDataPoint)_hiddenPricePoints[i][0];
                    allPoints.Insert(0, p);
                }
            }
            // If ZoomChartTime is null, the lifted comparisons are false, nothing matches, and the
            // chart is left as it was.
            var zoomChartToTimeDataPoint = allPoints.FirstOrDefault(x => PrimitiveChartSettings.ZoomChartTime >= x.Start && PrimitiveChartSettings.ZoomChartTime <= x.End);
            if (zoomChartToTimeDataPoint == null) return;

            // The index is found by XValue. If XValues repeat, the first match is used.
            var indexPosition = allPoints.FindIndex(x => x.XValue == zoomChartToTimeDataPoint.XValue);
            var paddingToLeft = (int)(PrimitiveChartSettings.TotalBarCount * PrimitiveChartSettings.PaddingBarPercent);

            // A negative padding aborts before the series is cleared, so the current view
            // survives.
            if (paddingToLeft < 0) { return; }

            // Only the price series is rebuilt here, and the kept points are renumbered with
            // XValues 0, 1, 2 and so on.
            _priceSeries.Points.Clear();

            var startingIndex = indexPosition - paddingToLeft + 1;
            if (startingIndex < 0)
            {
                startingIndex = 0;
            }

            var endingIndex = startingIndex + PrimitiveChartSettings.TotalBarCount;

            double totalX = 0;
            for (var i = startingIndex; i < endingIndex; i++)
            {
                if (i > allPoints.Count - 1) { break; }
                var p = allPoints[i];
                p.XValue = totalX;
                _priceSeries.Points.Add(p);
                totalX++;
            }

            ResizeChart();
        }


        /// <summary>
        /// Records a support line spanning from to to at the given price level. The resistance
        /// variant below differs only in the isSupport flag.
        /// </summary>
        public void AddSupportLine(DateTime from, double level, DateTime to)
        {
            _supportResistanceLines.Add(new SupportResistanceLine(from, level, isSupport: true, to));
        }

        public void AddResistanceLine(DateTime from, double level, DateTime to)
        {
            _supportResistanceLines.Add(new SupportResistanceLine(from, level, isSupport: false, to));
        }

        /// <summary>
        /// This is used to update the chart once every X min.
        /// </summary>
        void GatherDataFromPeriodicUpdate(string body, string symbol)
        {
            // Ignored in snapshot mode. Each CSV record becomes a RowData keyed by header name,
            // with the request's symbol added under SYMBOL. swingExit ends up holding the
            // SWING_EXIT of the last record, using the default 0 passed for that column. Any
            // exception abandons the whole update silently.
            try
            {
                if (SnapshotMode) { return; }
                _updateList.Clear();
                double swingExit = 0;

                using (TextReader sr = new StringReader(body))
                using (CsvReader csvReader = new CsvReader(sr, true))
                {
                    string[] headers = csvReader.GetFieldHeaders();
                    while (csvReader.ReadNextRecord())
                    {
                        var row = new RowData();

                        for (int i = 0; i < headers.Length; i++)
                        {
                            row.Data.Add(headers[i].ToString(), csvReader[headers[i]]);
                        }
                        row.Data.Add("SYMBOL", symbol);
                        swingExit = row.GetAsDouble("SWING_EXIT", 0);

                        _updateList.Add(row);
                    }
                }

                // Keeps only the newest BARS_FOR_VOLUME_AVERAGE rows. For example, with 500 rows
                // and a constant of 200, the first 300 are skipped.
                if (_updateList.Count > BARS_FOR_VOLUME_AVERAGE)
                {
                    //We won't need this many bars but we'll keep them around in case they add another indicator.
                    _updateList = _updateList.Skip(Math.Max(0, _updateList.Count - BARS_FOR_VOLUME_AVERAGE)).ToList();
                }

                // Chart objects are touched only on the UI thread. swingExit is captured as a
                // value, while _updateList is read when the posted delegate runs.
                MiscHelper.BeginInvokeIfRequired(this, () =>
                {
                    UpdateChartWithRefreshedPoints(swingExit);
                });
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// Merges the bars first so the later steps see current prices. A swingExit of null or 0
        /// keeps the previous _swingExit. Trade annotations are deleted and redrawn only when
        /// NeedsToDrawTradeData says so. Invalidate then triggers a repaint. Exceptions are
        /// swallowed.
        /// </summary>
        private void UpdateChartWithRefreshedPoints(double? swingExit = null)
        {
            try
            {
                UpdateRecentBars(_updateList, false);
                SetLastPriceAnnotation(true);
                if (swingExit > 0)
                {
                    _swingExit = swingExit.Value;
                }

                DeleteAllBPlusAnnotations();
                if (NeedsToDrawTradeData())
                {
                    DrawTrade(_tradeData);
                }

                UpdatePointColors();
                CheckAnchorPointForNewBarCreated();
                AddSmartStopLines();
                chart1.Invalidate();
            }
            catch (Exception ex)
            {
                ex.ToString();
            }

        }

        /// <summary>
        /// Merges each record in three stages: the pending future bars, the bars already visible,
        /// then appending a newer bar. Records that cannot be made into a point, or that belong to
        /// another symbol, are skipped. Passing fromRealTime as true suppresses the _newestDate
        /// update, the indicator points for appended bars and the final browser and axis refresh.
        /// </summary>
        private void UpdateRecentBars(List<CyleNia.MiscSupport.RowData> recentRecords, bool fromRealTime)
        {
            try
            {
                foreach (var record in recentRecords)
                {
                    var updatePoint = MakeTIDataPoint(record);
                    if (updatePoint == null || updatePoint.Symbol != _symbol)
                    {
                        continue;
                    }

                    if (!fromRealTime)
                    {
                        // _newestDate only moves forward.
                        if (updatePoint.Start > _newestDate)
                        {
                            _newestDate = updatePoint.Start;
                        }
                    }

                    // Update any points that are in the future bars list
                    if (_futurePricePoints.Count > 0)
                    {
                        for (var i = _futurePricePoints.Count - 1; i > 0; i--)
                        {
                            var price = (TIDataPoint)_futurePricePoints[i][0];
                            if (price.StartTimeT == updatePoint.StartTimeT)
                            {
                                price.UpdateFromPoint(updatePoint, ChartType);
                                var volume = updatePoint.GetVolumePoint();
                                var volumeAvg = updatePoint.GetVolumeAvgPoint();
                                _futurePricePoints[i][1] = volume;
                                _futurePricePoints[i][2] = volumeAvg;
                                StyleVolumePoint(price, volume);
                                StyleVolumeAvgPoint(price, volumeAvg);
                            }
                        }

                        // When the update is newer than the last future bar, it is queued as a new
                        // future entry with an XValue one past that bar. Because stage three
                        // appends only when no future bars exist, new bars go here whenever the
                        // future list is non-empty.
                        var lastPoint = (TIDataPoint)_futurePricePoints.Last()[0];
                        //Check to see if this in a new bar
                        if (lastPoint.StartTimeT < updatePoint.StartTimeT)
                        {
                            var newPoint = new List<DataPoint>();

                            //Add new point to chart.
                            var x = _futurePricePoints.Last()[0].XValue;

                            updatePoint.XValue = x + 1;
                            newPoint.Add(updatePoint);
                            var volume = updatePoint.GetVolumePoint();
                            StyleVolumePoint(updatePoint, volume);
                            newPoint.Add(volume);

                            var amountAndSum = updatePoint.GetVolumeAvgPoint();
                            StyleVolumeAvgPoint(updatePoint, amountAndSum);
                            newPoint.Add(amountAndSum);
                            _futurePricePoints.Add(newPoint);

                        }
                    }


                    // Update any points that are on the chart already
                    for (var i = _priceSeries.Points.Count - 1; i > 0; i--)
                    {
                        var dataPoint = (TIDataPoint)_priceSeries.Points[i];
                        if (dataPoint.StartTimeT == updatePoint.StartTimeT)
                        {
                            // A matching bar is refreshed only when both volume and volume average
                            // are positive. Otherwise it stays as it was in this stage.
                            if (updatePoint.Volume > 0 && updatePoint.VolumeAvg > 0)
                            {
                                dataPoint.UpdateFromPoint(updatePoint, ChartType);
                                // The volume and average series are replaced at the same index as
                                // the price bar, which keeps the three series aligned.
                                _volumeSeries.Points[i] = dataPoint.GetVolumePoint();
                                _volumeAvgSeries.Points[i] = dataPoint.GetVolumeAvgPoint();
                                dataPoint.ToolTip = GetTooltip(dataPoint.Start, dataPoint.Open, dataPoint.High,
                                    dataPoint.Low, dataPoint.Close, dataPoint.Volume, _volumeAvgSeries.Points[i].YValues[0]);
                                StyleVolumeAvgPoint(dataPoint, _volumeAvgSeries.Points[i]);
                                StyleVolumePoint(dataPoint, _volumeSeries.Points[i]);

                                //Update the cndiciator points.
                                if (NotPrimitiveMode)
                                {
                                    // For each top-level indicator that has a series and a numeric
                                    // value for this bar, the point with the same XValue is
                                    // replaced, or added if there is none.
                                    foreach (var c in TiqColumnExtensions.ToAddToChartList(CurrentChartIndicators))
                                    {
                                        if (!double.IsNaN(dataPoint.RowData.GetAsDouble(c.ResolvedReferenceName(), double.NaN)) && c.Series != null)
                                        {
                                            var pointList = c.Series.Points
                                                .Where(x => x.XValue == dataPoint.XValue).ToList();

                                            if (pointList.Count > 0)
                                            {
                                                var index = c.Series.Points.IndexOf(pointList[0]);
                                                var time = ServerFormats.FromTimeT((long)dataPoint.StartTimeT);
                                                var p = dataPoint.GetIndicatorPoint(c);
                                                c.Series.Points[index] = p;
                                            }
                                            else
                                            {
                                                c.Series.Points.Add(dataPoint.GetIndicatorPoint(c));
                                            }
                                        }

                                        // Child indicators are checked against the incoming record
                                        // and located by the price-series index i rather than by
                                        // XValue. They are appended when their series is shorter.
                                        foreach (var cc in c.ChildIndicators.ToList())
                                        {
                                            if (!double.IsNaN(record.GetAsDouble(cc.ResolvedReferenceName(), double.NaN)) && cc.Series != null)
                                            {
                                                if (cc.Series.Points.Count > i)
                                                {
                                                    cc.Series.Points[i] = dataPoint.GetIndicatorPoint(cc);
                                                }
                                                else
                                                {
                                                    cc.Series.Points.Add(dataPoint.GetIndicatorPoint(cc));
                                                }
                                            }
                                        }
                                    }


                                }

                            }
                        }

                        if (dataPoint.StartTimeT < updatePoint.StartTimeT)
                        {
                            break;
                        }

                    }


                    // Update any points that are new
                    if (_priceSeries.HasPoints())
                    {
                        var lastPoint = (TIDataPoint)_priceSeries.Points.Last();
                        if (_futurePricePoints.Count == 0 &&
                            lastPoint.StartTimeT < updatePoint.StartTimeT)
                        {
                            var newPoint = new List<DataPoint>();

                            //Add new point to chart.
                            var lastXValue = _priceSeries.Points.Last().XValue;

                            updatePoint.XValue = lastXValue + 1;
                            _priceSeries.Points.Add(updatePoint);
                            var volume = updatePoint.GetVolumePoint();
                            StyleVolumePoint(updatePoint, volume);
                            _volumeSeries.Points.Add(volume);

                            var amountAndSum = updatePoint.GetVolumeAvgPoint();
                            _priceSeries.Points[_priceSeries.Points.Count - 1].ToolTip = GetTooltip(updatePoint.Start,
                                updatePoint.Open, updatePoint.High, updatePoint.Low, updatePoint.Close, updatePoint.Volume, amountAndSum.YValues[0]);
                            _volumeAvgSeries.Points.Add(amountAndSum);
                            StyleVolumeAvgPoint(updatePoint, amountAndSum);

                            if (!_initialTIDataPoints.Any(x => x.XValue == updatePoint.XValue))
                            {
                                //If we don't already have this data point in our cache then we need to add it.
                                _initialTIDataPoints.Add(updatePoint);
                            }

                            // Indicator points for an appended bar are added only for periodic
                            // batches outside primitive mode.
                            if (!fromRealTime && NotPrimitiveMode)
                            {
                                //Add Itdicator points for the new point added.
                                foreach (var c in TiqColumnExtensions.ToAddToChartList(CurrentChartIndicators))
                                {
                                    if (!double.IsNaN(updatePoint.RowData.GetAsDouble(c.ResolvedReferenceName(), double.NaN)) && c.Series != null)
                                    {
                                        c.Series.Points.Add(updatePoint.GetIndicatorPoint(c));
                                    }

                                    foreach (var cc in c.ChildIndicators.ToList())
                                    {
                                        if (!double.IsNaN(record.GetAsDouble(cc.ResolvedReferenceName(), double.NaN)) && cc.Series != null)
                                        {
                                            cc.Series.Points.Add(updatePoint.GetIndicatorPoint(cc));
                                        }
                                    }
                                }

                            }
                        }

                        // lastPoint was captured before any append. An update with the same start
                        // time refreshes that last bar in place, with no check on volume, unlike
                        // the loop above.
                        if (lastPoint.StartTimeT == updatePoint.StartTimeT)
                        {
                            lastPoint.UpdateFromPoint(updatePoint, ChartType);
                        }
                    }
                }


                // For periodic batches, the browser chart, axis range and layout are refreshed
                // once after all records. An exception in any record skips the remaining records
                // and this refresh.
                if (!fromRealTime)
                {
                    UpdateWebBrowserChartData();
                    SetChartMaxAndMin();
                    ResizeChart();
                }
            }
            catch (Exception ex)
            {
                var stack = ex.StackTrace;
            }
        }

        private void GatherInitialChartData(string body, string symbol)
        {
            // Handles two cases, chosen by _backfillRequestInProcess. A backfill parses older bars
            // into _dataList, prepends them through UpdateBackfill and recolours the points.
            // Otherwise the first load feeds the browser chart, rebuilds the native chart and
            // applies any primitive-mode zoom. Both cases then restore annotations, start the
            // initialized timer and clear _initialDataRequestInProcess. An exception skips every
            // remaining step, including clearing these flags.
            try
            {
                Boolean hasIncomingData = false;
                var chartLoaded = _chartLoaded;
                // Elapsed time is measured from SetTheSymbol, and a null body logs as length 0.
                ChartPerfLog.Log(this, $"[GatherInitialChartData] Server response received for {symbol} at +{_setSymbolStopwatch.ElapsedMilliseconds}ms from SetTheSymbol, bodyLen={body?.Length ?? 0}");
                if (_backfillRequestInProcess)
                {
                    _dataList.Clear();
                    using (TextReader sr = new StringReader(body))
                    using (CsvReader csvReader = new CsvReader(sr, true))
                    {
                        string[] headers = csvReader.GetFieldHeaders();
                        while (csvReader.ReadNextRecord())
                        {
                            var row = new RowData();

                            for (int i = 0; i < headers.Length; i++)
                            {
                                row.Data.Add(headers[i], csvReader[headers[i]]);
                            }
                            row.Data.Add("SYMBOL", symbol);
                            _dataList.Add(row);
                        }
                    }

                    if (_extremeDebugging)
                    {
                        if (_dataList.Count < 20)
                        {
                            var rowStrings = _dataList.ToString();
                        }
                    }

                    // UpdateBackfill must run before the flag is cleared, while _dataList still
                    // holds this response.
                    UpdateBackfill();
                    UpdatePointColors();
                    _backfillRequestInProcess = false;
                }
                else
                {
                    InitialWebBrowserChartData(body);
                    // Annotations are cleared before the rebuild and restored after it, below.
                    chart1.Annotations.Clear();
                    UpdateChart(body, symbol);
                    ZoomPrimitiveChartToDate();
                    hasIncomingData = true;
                }

                RestoreAnnotations();
                SetInitializedTimer();
                _initialDataRequestInProcess = false;
                // The comparison anchor is restored and rendered only after a first load, not
                // after a backfill.
                if (hasIncomingData)
                {
                    RestoreComparisonAnchorPointFromBarBackOrStartTime();

                    MiscHelper.BeginInvokeIfRequired(this, () =>
                    {
                        RenderInitialComparisonData(null);
                    });

                }
            }
            catch (Exception ex)
            {
                var stack = ex.StackTrace;
            }
        }

        /// <summary>
        /// A bar-back count n counts from the end of the cached bars. For example, with 300 bars
        /// and n = 10, index 290 is chosen, the tenth bar from the end. This applies only when 0
        /// &lt; n &lt; Count. Otherwise, a saved start time is matched exactly. If neither branch
        /// sets it, the previous anchor stays. If the anchor is still null, both saved settings are
        /// reset to 0.
        /// </summary>
        private void RestoreComparisonAnchorPointFromBarBackOrStartTime()
        {
            if (_initialTIDataPoints.Count == 0) { return; }
            var allPoints = _initialTIDataPoints;

            if (_comparisonAnchorUseBarBack &&
                _comparisonAnchorTotalBarBack > 0 &&
                _comparisonAnchorTotalBarBack < _initialTIDataPoints.Count)
            {
                _comparisonAnchorPoint = allPoints[_initialTIDataPoints.Count - _comparisonAnchorTotalBarBack];
            }
            else if (_comparisonAnchorStartTime > 0)
            {
                _comparisonAnchorPoint = allPoints.FirstOrDefault(x => x.StartTimeT == _comparisonAnchorStartTime);
            }

            if (_comparisonAnchorPoint == null)
            {
                _comparisonAnchorStartTime = 0;
                _comparisonAnchorTotalBarBack = 0;
            }
        }

        /// <summary>
        /// Walks the backfill records from the last toward the first, and only while the visible
        /// series has points. A record older than the current oldest bar is prepended to
        /// _hiddenPricePoints, newData and _initialTIDataPoints, with an XValue one below that bar.
        /// The oldest bar changes after each insert, so an ascending CSV yields XValues such as -1,
        /// -2, -3 when the oldest bar is at 0. Records that are not older are skipped. A failing
        /// record is skipped without stopping the loop.
        /// </summary>
        private void UpdateBackfill()
        {
            List<TIDataPoint> newData = new List<TIDataPoint>();
            for (var i = _dataList.Count - 1; i > 0; i--)
            {
                try
                {
                    if (_priceSeries.HasPoints())
                    {
                        var record = _dataList[i];
                        var newPoint = MakeTIDataPoint(record);
                        var itemAtTop = (int)_priceSeries.Points[0].XValue;
                        var itemDate = ((TIDataPoint)_priceSeries.Points[0]).Start;

                        // Once backfilled bars exist, the first hidden bar is the oldest reference
                        // instead of the first visible bar, and _oldestDate follows it.
                        if (_hiddenPricePoints.Count > 0)
                        {
                            itemAtTop = (int)_hiddenPricePoints[0][0].XValue;
                            itemDate = ((TIDataPoint)_hiddenPricePoints[0][0]).Start;
                            _oldestDate = itemDate;
                        }


                        if (newPoint != null && newPoint.Start < itemDate)
                        {

                            newPoint.XValue = itemAtTop - 1;
                            var volumeNewPoint = newPoint.GetVolumePoint();
                            var newHiddenPricePoint = new List<DataPoint> { newPoint, volumeNewPoint, newPoint.GetVolumeAvgPoint() };
                            _hiddenPricePoints.Insert(0, newHiddenPricePoint);
                            newData.Insert(0, newPoint);
                            _initialTIDataPoints.Insert(0, newPoint);
                        }
                    }
                }
                catch (Exception ex)
                {
                    var stack = ex.StackTrace;
                }
            }

            // The collected bars are sent to the browser chart oldest first.
            UpdateWebBrowserHistoryChartData(newData);
        }

        private void StyleVolumeAvgPoint(TIDataPoint dataPoint, DataPoint volumeAvgPoint)
        {
            // Every volume-average point gets the same colour, whatever the bar does.
            volumeAvgPoint.Color = _colorVolumeAvg;
        }

        /// <summary>
        /// A bar with open above close gets the down colours. An equal open and close counts as an
        /// up bar.
        /// </summary>
        private void StyleVolumePoint(TIDataPoint dataPoint, DataPoint volumePoint)
        {
            volumePoint.Color = _colorVolumeUpBar;
            volumePoint.BorderColor = _colorVolumeUpBarBorder;
            if (dataPoint.Open > dataPoint.Close)
            {
                volumePoint.Color = _colorVolumeDownBar;
                volumePoint.BorderColor = _colorVolumeDownBarBorder;
            }
        }






    }
}
