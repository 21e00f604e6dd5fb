using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Web;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Forms.Integration;
using CyleNia.TIProSpeechManager;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.Controls;
using CyleNia.TIProGUI.Charting.Controls.ComparisonSymbol;

namespace CyleNia.TIProGUI
{
    public partial class Charts : Form,
        IAcceptSymbolLinking,
        ISaveLayout,
        ISnapToGrid,
        IDemoMode,
        ICultureListener,
        IFont,
        IAccountStatusChanged,
        TopListRequest.Listener,
        IHandlesAIData,
        IContextMenuStrip,
        ISymbolLinkingChannel
    {
        private void RenderUpdateComparisonDataAnchorPoint(TIDataPoint anchorDataPoint, bool reset = false)
        {
            if (_priceSeries.Points.Count == 0)
            {
                return;
            }

            foreach (var enableComparisonData in _enableComparisonDataSymbols)
            {
                var series = GetComparisonSeriesForSymbol(enableComparisonData.Symbol);
                var isNewSeries = series == null;
                if (isNewSeries)
                {
                    series = new Series()
                    {
                        ChartType = SeriesChartType.Line,
                        BorderColor = enableComparisonData.SelectedColor,
                        Color = enableComparisonData.SelectedColor,
                        YAxisType = AxisType.Secondary,
                        ChartArea = _chartArea.Name,
                        Tag = "Comparison_" + enableComparisonData.Symbol
                    };
                }

                if(anchorDataPoint != null)
                {
                    CalculateComparisonPointRatioForPrice(enableComparisonData, anchorDataPoint.XValue);
                }

                series.Points.Clear();
                for (int i = 0; i < enableComparisonData.OriginalPoints.Count; i++)
                {
                    var originalPoint = enableComparisonData.OriginalPoints[i];
                    var p = MakeTIDataPointForChartComparison(originalPoint.RowData, enableComparisonData.Symbol);
                    if (reset || originalPoint.XValue >= enableComparisonData.XValue)
                    {
                        p.XValue = originalPoint.XValue;
                        p.BorderColor = enableComparisonData.SelectedColor;
                        p.Color = enableComparisonData.SelectedColor;
                        p.BorderWidth = ComparisonSymbolLineWidth;
                        p.SetComparisonPointWithRatio(enableComparisonData.Ratio);
                        series.Points.Add(p);
                    }
                }

                if (isNewSeries)
                {
                    chart1.Series.Add(series);
                }

                enableComparisonData.TotalRenderPoint = series.Points.Count;
                SetCurrentXForComparisonLabel(enableComparisonData.Symbol);
                UpdateComparisonSymbolCompareTypeAnnotation(enableComparisonData);
            }

            SetCurrentXForPrimarySymbolLegend();
            ResizeChart();
            SetComparisonAnchorPointDateLabel();
            RecheckAllRatiosAreFromTheSameXValue(_comparisonAnchorPoint);
        }

        private void ResetCurrentComparisonBarsBack()
        {
            ClearComparisonAnchorPointValue();
            var comparisonAnchorControl = flowLayoutPanelComparison.Controls
                .OfType<ComparisonSymbolAnchorControl>()
                .FirstOrDefault(x => x.Tag != null && x.Tag.ToString().EqualsIgnoreCase("ComparisonAnchor"));
            if (comparisonAnchorControl == null)
            {
                return;
            }

            comparisonAnchorControl.Reset();
        }

        private void SetComparisonAnchorPointDateLabel()
        {
            var currentBarBackValue = -1;
            if (_comparisonAnchorPoint != null)
            {
                var copyTIDataPoints = _initialTIDataPoints.OfType<TIDataPoint>().ToList();
                var comparisonAnchorPointIndex = copyTIDataPoints.FindIndex(x => x.XValue == _comparisonAnchorPoint.XValue);
                _comparisonAnchorStartTime = _comparisonAnchorPoint.StartTimeT;
                currentBarBackValue = comparisonAnchorPointIndex > -1 ? copyTIDataPoints.Count - comparisonAnchorPointIndex : currentBarBackValue;
            }

            var comparisonAnchorControl = flowLayoutPanelComparison.Controls
                .OfType<ComparisonSymbolAnchorControl>()
                .FirstOrDefault(x => x.Tag != null && x.Tag.ToString().EqualsIgnoreCase("ComparisonAnchor"));
            if (comparisonAnchorControl == null)
            {
                return;
            }

            if (comparisonAnchorControl.UseBarBack)
            {
                _comparisonAnchorUseBarBack = true;
                _comparisonAnchorTotalBarBack = currentBarBackValue;
            }
            else
            {
                _comparisonAnchorUseBarBack = false;
                _comparisonAnchorTotalBarBack = 0;
            }

            comparisonAnchorControl.SetLabel(_comparisonAnchorPoint, TimeframeIntraday(), currentBarBackValue);
            comparisonAnchorControl.ComparisonAnchorLabelMode();
        }


        private void RecheckAllRatiosAreFromTheSameXValue(TIDataPoint anchorPoint = null)
        {
            if (_recheckComparisonSymbolCount > 10 || _enableComparisonDataSymbols.Count == 0)
            {
                return;
            }

            double? recheckMaxXValue;
            if(anchorPoint == null)
            {
                recheckMaxXValue = _enableComparisonDataSymbols.Select(x => x.XValue).Max();
            }
            else
            {
                recheckMaxXValue = anchorPoint.XValue;
            }
            var differentXValueComparison = _enableComparisonDataSymbols.Any(x => x.XValue != recheckMaxXValue);
            var updateNormalPercentageMode = differentXValueComparison && anchorPoint == null;
            var updateWithAnchorPoint = differentXValueComparison && anchorPoint != null && recheckMaxXValue != null;
            if (updateNormalPercentageMode || updateWithAnchorPoint)
            {
                _recheckComparisonSymbolCount += 1;
                if (updateNormalPercentageMode)
                {
                    RenderInitialComparisonData(null, recheckMaxXValue);
                }

                if (updateWithAnchorPoint)
                {
                    RenderUpdateComparisonDataAnchorPoint(anchorPoint);
                }

                return;
            }

            if(anchorPoint == null && _comparisonAnchorPoint != null)
            {
                RenderUpdateComparisonDataAnchorPoint(_comparisonAnchorPoint);
            }
        }
        private void CalculateComparisonPointRatioForPrice(EnabledComparisonSymbolData comparisonData, double? xValue = null, bool init = false)
        {
            var ratio = 1.0;
            var maxXValue = -1.0;
            var matchingPrimaryComparison = FindMatchingPrimaryComparisonPointPair(comparisonData.OriginalPoints, xValue);
            if (matchingPrimaryComparison != null)
            {
                ratio = matchingPrimaryComparison.PrimaryDataPoint.Close / matchingPrimaryComparison.MatchingComparisonDataPoint.Close;
                maxXValue = matchingPrimaryComparison.PrimaryDataPoint.XValue;
                Console.WriteLine($"Primary symbol {matchingPrimaryComparison.PrimaryDataPoint.Symbol}, Comparison symbol {matchingPrimaryComparison.MatchingComparisonDataPoint.Symbol} Ratio: {ratio}");
                Console.WriteLine($"PrimaryDataPoint.Close {matchingPrimaryComparison.PrimaryDataPoint.Close}, PrimaryDataPint.StartTime {matchingPrimaryComparison.PrimaryDataPoint.Start} ComparisonDataPoint.Close {matchingPrimaryComparison.MatchingComparisonDataPoint.Close} ComparisonDataPoint.StartTime {matchingPrimaryComparison.MatchingComparisonDataPoint.Start}");
            }
            else
            {
                Console.WriteLine("matchingPrimaryComparison is null");
            }

            comparisonData.StartTime = matchingPrimaryComparison?.PrimaryDataPoint.Start;
            comparisonData.AnchorDataPoint = matchingPrimaryComparison?.MatchingComparisonDataPoint;
            comparisonData.Ratio = ratio;
            comparisonData.XValue = maxXValue;

            if (init)
            {
                _defaultComparisonSymbolDataPoint = matchingPrimaryComparison?.PrimaryDataPoint;
            }
        }
        private string CalculateComparisonPointPercentage(TIDataPoint tiDataPoint)
        {
            double closeValue = GetCurrentPrimaryAnchorPoint(); ;
            if (closeValue == 0 || tiDataPoint == null)
            {
                return "0%";
            }

            var rawPercentageValue = ((tiDataPoint.Close / closeValue) - 1) * 100;
            var percentageValue = Math.Abs(rawPercentageValue).ToString("F") + "%";
            if (percentageValue.EqualsIgnoreCase("0.00%"))
            {
                return percentageValue;
            }

            if (rawPercentageValue > 0)
            {
                percentageValue = "+" + percentageValue;
            }
            else if (rawPercentageValue < 0)
            {
                percentageValue = "-" + percentageValue;
            }
            return percentageValue;
        }
        private double GetCurrentPrimaryAnchorPoint()
        {
            var closeValue = 0.0;
            if(_comparisonAnchorPoint != null)
            {
                closeValue = _comparisonAnchorPoint.Close;
            }
            else if (_defaultComparisonSymbolDataPoint != null)
            {
                closeValue = _defaultComparisonSymbolDataPoint.Close;
            }
            return closeValue;
        }

        private PrimaryComparisonPointPair FindMatchingPrimaryComparisonPointPair(List<TIDataPoint> comparisonDataPoints, double? xValue = null)
        {
            var primaryDataPointStartIndex = 0;
            if(xValue != null)
            {
                primaryDataPointStartIndex = _initialTIDataPoints.FindIndex(x => x.XValue == xValue);
                for (int count = primaryDataPointStartIndex; count >= 0 && count < _initialTIDataPoints.Count; count++)
                {
                    var primaryDataPoint = _initialTIDataPoints[count];
                    TIDataPoint matchingComparisonDataPoint = null;
                    if (IsComparisonPercentageMode())
                    {
                        matchingComparisonDataPoint = comparisonDataPoints.FirstOrDefault(x => x.XValue == primaryDataPoint.XValue);
                    }

                    if (matchingComparisonDataPoint == null)
                    {
                        matchingComparisonDataPoint = comparisonDataPoints.FirstOrDefault(x => x.Start == primaryDataPoint.Start);
                    }

                    if (matchingComparisonDataPoint != null)
                    {
                        return new PrimaryComparisonPointPair()
                        {
                            PrimaryDataPoint = primaryDataPoint,
                            MatchingComparisonDataPoint = matchingComparisonDataPoint
                        };
                    }
                }
            }

            foreach (var primaryDataPoint in _initialTIDataPoints.OrderBy(x => x.StartTimeT))
            {
                var matchingComparisonDataPoint = comparisonDataPoints.FirstOrDefault(x => x.Start == primaryDataPoint.Start);
                if (matchingComparisonDataPoint != null)
                {
                    return new PrimaryComparisonPointPair()
                    {
                        PrimaryDataPoint = primaryDataPoint,
                        MatchingComparisonDataPoint = matchingComparisonDataPoint
                    };
                }
            }

            return null;
        }
        private void RenderUpdateComparisonLineChart(string csvData, string symbol)
        {
            List<TIDataPoint> dataPoints = GetTIDataPointsForChartComparison(csvData, symbol);
            MiscHelper.BeginInvokeIfRequired(this, () => { UpdateRecentComparisonsBars(dataPoints, symbol); });
        }
        private void UpdateRecentComparisonsBars(List<TIDataPoint> items, string symbol)
        {
            try
            {
                var series = GetComparisonSeriesForSymbol(symbol);
                var enableComparisonData = _enableComparisonDataSymbols.FirstOrDefault(x => x.Symbol.EqualsIgnoreCase(symbol));
                if (series == null || enableComparisonData == null)
                {
                    return;
                }
                var comparisonRatio = enableComparisonData.Ratio;
                foreach (var originalPoint in items)
                {
                    if (originalPoint == null || originalPoint.Symbol != symbol)
                    {
                        continue;
                    }
                    var latestPoint = MakeTIDataPointForChartComparison(originalPoint.RowData, originalPoint.Symbol);
                    latestPoint.SetComparisonPointWithRatio(comparisonRatio);
                    for (int count = series.Points.Count - 1; count > 0; count--)
                    {
                        var tempPoint = (TIDataPoint)series.Points[count];
                        if (tempPoint.StartTimeT == originalPoint.StartTimeT)
                        {
                            if(originalPoint.Volume > 0 && originalPoint.VolumeAvg > 0)
                            {
                                var tempOriginalPoint = enableComparisonData.OriginalPoints.FirstOrDefault(x => x.StartTimeT == originalPoint.StartTimeT);
                                if (tempOriginalPoint != null)
                                {
                                    tempOriginalPoint.UpdateFromPoint(originalPoint, TIChartType.Line);
                                }

                                tempPoint.UpdateFromPoint(latestPoint, TIChartType.Line);
                            }
                        }

                        if (tempPoint.StartTimeT < latestPoint.StartTimeT)
                        {
                            break;
                        }
                    }

                    if (series.HasPoints())
                    {
                        var lastTIDataPoint = (TIDataPoint)series.Points.Last();
                        System.Console.WriteLine("Update Comparison Symbol : {0}, Last Chart Data Point Start {1}", lastTIDataPoint.Symbol, lastTIDataPoint.Start.ToString());
                        if (lastTIDataPoint.StartTimeT < latestPoint.StartTimeT)
                        {
                            var nextXValue = lastTIDataPoint.XValue;
                            latestPoint.XValue = nextXValue + 1;
                            latestPoint.BorderColor = enableComparisonData.SelectedColor;
                            latestPoint.Color = enableComparisonData.SelectedColor;
                            series.Points.Add(latestPoint);

                            var copyOriginalPoint = MakeTIDataPointForChartComparison(originalPoint.RowData, originalPoint.Symbol);
                            copyOriginalPoint.XValue = latestPoint.XValue;
                            enableComparisonData.OriginalPoints.Add(copyOriginalPoint);
                        }
                    }
                }
                ResizeChart();
            }
            catch (Exception ex)
            {
#if DEBUG
                Debug.WriteLine("UpdateRecentComparisonsBars() catch error: {0}", ex.StackTrace);
#endif
            }
        }
        private void CheckAnchorPointForNewBarCreated()
        {
            if(_comparisonAnchorUseBarBack == false || _comparisonAnchorPoint == null)
            {
                return;
            }

            var currentBarBackValue = -1;
            var copyTIDataPoints = _initialTIDataPoints.OfType<TIDataPoint>().ToList();
            var comparisonAnchorPointIndex = copyTIDataPoints.FindIndex(x => x.XValue == _comparisonAnchorPoint.XValue);
            currentBarBackValue = comparisonAnchorPointIndex > -1 ? copyTIDataPoints.Count - comparisonAnchorPointIndex : currentBarBackValue;
            if (currentBarBackValue <= _comparisonAnchorTotalBarBack)
            {
                return;
            }

            var barBackIndexNumber = 1;
            comparisonAnchorPointIndex = comparisonAnchorPointIndex + barBackIndexNumber;
            if (copyTIDataPoints.Count > comparisonAnchorPointIndex)
            {
                _comparisonAnchorPoint = copyTIDataPoints[comparisonAnchorPointIndex];
                RenderUpdateComparisonDataAnchorPoint(_comparisonAnchorPoint);
            }
        }
        private void UpdateComparisonDataPointsColor()
        {
            foreach (var enabledComparison in _enableComparisonDataSymbols)
            {
                var series = GetComparisonSeriesForSymbol(enabledComparison.Symbol);
                if (series != null)
                {
                    series.BorderColor = enabledComparison.SelectedColor;
                    series.Color = enabledComparison.SelectedColor;
                    foreach(DataPoint point in series.Points)
                    {
                        point.BorderColor = enabledComparison.SelectedColor;
                        point.Color = enabledComparison.SelectedColor;
                    }
                }
            }
        }

        private void UpdateComparisonLegendColor()
        {
            foreach (var enabledComparison in _enableComparisonDataSymbols)
            {
                var comparisonUIControl = GetComparisonLegendForSymbol(enabledComparison.Symbol);
                if (comparisonUIControl != null)
                {
                    comparisonUIControl.SetLabelColor(enabledComparison.SelectedColor);
                }
            }
        }

        private bool ShouldRequestComparisonUpdate()
        {
            foreach (var symbol in _enableComparisonSymbols)
            {
                var enableComparisonData = _enableComparisonDataSymbols.FirstOrDefault(x => x.Symbol.EqualsIgnoreCase(symbol));
                if (enableComparisonData == null || string.IsNullOrEmpty(enableComparisonData.CsvData))
                {
                    return false;
                }
            }


            if (IsComparisonCompareTypeChange())
            {
                return false;
            }

            return true;
        }

        private bool IsComparisonCompareTypeChange()
        {
            var isPercentagePrevState = IsComparisonPercentageMode();
            var updatePercentageMode = isPercentagePrevState && chart1.Series.Any(x => _currentChartIndicators.Any(y => y.Series == x));
            var updateNormalMode = isPercentagePrevState == false && !chart1.Series.Any(x => _currentChartIndicators.Any(y => y.Series == x));

            return updatePercentageMode || updateNormalMode;
        }

        public bool IsComparisonPercentageMode()
        {
            return ComparisonSymbolState.Mode == ComparisonSymbolCompareMode.Percentage && _enableComparisonSymbols.Count > 0;
        }

        private void UpdateEnabledComparisonModel()
        {
            foreach (var dataSymbol in _enableComparisonDataSymbols)
            {
               var modelSymbol = ComparisonSymbols.FirstOrDefault(x => x.Symbol.EqualsIgnoreCase(dataSymbol.Symbol));
                if (modelSymbol != null)
                {
                    dataSymbol.SelectedColor = modelSymbol.SelectedColor;
                }
            }
        }
        private void PrepareEnabledComparisonModel(bool setupComparisonLegend)
        {
            _backfillComparisonSymbolsRequest = false;
            _enableComparisonDataSymbols.Clear();
            _recheckComparisonSymbolCount = 0;
            foreach (var symbol in _enableComparisonSymbols)
            {
                var modelSymbol = ComparisonSymbols.FirstOrDefault(x => x.IsEnabled && x.Symbol.EqualsIgnoreCase(symbol));
                if (modelSymbol != null)
                {
                    _enableComparisonDataSymbols.Add(new EnabledComparisonSymbolData()
                    {
                        Symbol = modelSymbol.Symbol,
                        SelectedColor = modelSymbol.SelectedColor
                    });
                }
            }

            if (_customHelpTooltipModal != null)
            {
                _customHelpTooltipModal.Hide();
            }

            SetComparisonAnchorPointDateLabel();

            if (setupComparisonLegend)
            {
                SetupComparisonLegend();
            }
        }
        private void RemoveDisableComparisonDataPoints()
        {
            var listToRemoves = new List<Series>();
            var comparisonDataSymbolToRemoves = new List<ComparisonSymbolLegendControl>();
            var yAxisSymbolToRemoves = new List<YAxisLabelAnnotation>();
            foreach (var serie in chart1.Series.Where(x => x.Tag != null && x.Tag.ToString().StartWithIgnoreCase("Comparison_")))
            {
                var symbolText = serie.Tag.ToString();
                var symbol = symbolText.Replace("Comparison_", string.Empty);
                var modelSymbol = ComparisonSymbols.FirstOrDefault(x => x.Symbol.EqualsIgnoreCase(symbol));
                if (modelSymbol == null || modelSymbol.IsEnabled == false)
                {
                    listToRemoves.Add(serie);

                    var comparisonSymbolLegendItem = GetComparisonLegendForSymbol(symbol);
                    if(comparisonSymbolLegendItem != null)
                    {
                        comparisonDataSymbolToRemoves.Add(comparisonSymbolLegendItem);
                    }

                    var enableComparisonDataSymbolToRemove = _enableComparisonDataSymbols.FirstOrDefault(x => symbol.EqualsIgnoreCase(x.Symbol));
                    if(enableComparisonDataSymbolToRemove != null)
                    {
                        _enableComparisonDataSymbols.Remove(enableComparisonDataSymbolToRemove);
                    }

                    var yAxisSymbolToRemove = GetComparisonSymbolCompareTypeAnnotation(symbol);
                    if (yAxisSymbolToRemove != null)
                    {
                        yAxisSymbolToRemoves.Add(yAxisSymbolToRemove);
                    }
                }
            }

            if (listToRemoves.Any())
            {
                foreach (var serie in listToRemoves)
                {
                    chart1.Series.Remove(serie);
                }
            }

            if (comparisonDataSymbolToRemoves.Any())
            {
                foreach (var item in comparisonDataSymbolToRemoves)
                {
                    flowLayoutPanelComparison.Controls.Remove(item);
                }
            }

            if (yAxisSymbolToRemoves.Any())
            {
                foreach (var item in yAxisSymbolToRemoves)
                {
                    if (chart1.Annotations.Contains(item))
                    {
                        chart1.Annotations.Remove(item);
                    }
                    _comparisonSymbolCompareTypeAnnotations.Remove(item);
                }
            }

            if (_enableComparisonSymbols.Count == 0)
            {
                ClearComparisonAnchorPointValue();
                ClearFlowLayoutPanelComparisonControls();
                PrepareEnabledComparisonModel(true);
            }

            SetChartMaxAndMin();
        }
        private void SetComparisonSymbolsLineWidth(int lineWidth)
        {
            if(ComparisonSymbolLineWidth == lineWidth)
            {
                return;
            }

            ComparisonSymbolLineWidth = lineWidth;
            foreach (var enableComparisonData in _enableComparisonDataSymbols)
            {
                var series = GetComparisonSeriesForSymbol(enableComparisonData.Symbol);
                if(series == null || series.Points == null || series.Points.Count == 0)
                {
                    continue;
                }

                foreach (var item in series.Points)
                {
                    item.BorderWidth = ComparisonSymbolLineWidth;
                }
            }
        }
        private Series GetComparisonSeriesForSymbol(string symbol)
        {
            if (chart1 == null || chart1.Series.Any() == false)
            {
                return null;
            }
            return chart1.Series.FirstOrDefault(x => x.Tag != null && x.Tag.ToString().EqualsIgnoreCase("Comparison_" + symbol));
        }
    }
}
