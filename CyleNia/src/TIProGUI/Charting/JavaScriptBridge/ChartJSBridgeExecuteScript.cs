/*
 * Turns chart bars, indicators, trading state, settings and notices from the desktop side into
 * JavaScript source text and runs that text in an embedded CefSharp Chromium page. Every public
 * method builds one or more object or array literals into page-level variables, calls a page
 * function through a window.name && window.name(...) guard, and passes the text to the private
 * ExecuteScriptAsync. That method either queues the script until the page has loaded or runs it at
 * once on a thread-pool task. The only shared state is a pair of bar counters: an init sets the
 * bar total, history adds to it, and each 10-second update sends the difference. That difference
 * is kept for the indicator update that should follow it.
 */
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Remoting.Contexts;
using System.Threading.Tasks;
using DalneVia.Clients.MarketData;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting.Controls.CurrentPosition;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Mapper;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;
using CyleNia.TIProGUI.Charting.Controls.ComparisonSymbol;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge {
    /// <summary>
    /// Keeps no chart data of its own; a call builds its script from its arguments and a few static
    /// GuiEnvironment and settings values, then forgets it. Callers pick the method that matches
    /// the page function they need, and the two counter fields tie the init, history and update
    /// calls for the main chart together, so their order matters.
    /// </summary>
    public class ChartJSBridgeExecuteScript {
        /// <summary>
        /// Browser that receives every script; ExecuteScriptAsync reads it for null, disposal,
        /// initialisation and main-frame readiness before each send.
        /// </summary>
        private readonly ChromiumWebBrowser _browser;
        private readonly ChartJSBridgeInteractionObject _chartJSBridgeObj;
        private readonly ChartJSBridgeRenderProcessMessageHandler _chartJSBridgeRender;

        /// <summary>
        /// Number of bars the page is taken to hold for the main chart. It is set to the list count
        /// by both ExecuteChartDataInit overloads and by ExecuteChartDataSimpleTiDataPoints, is
        /// raised by ExecuteChartDataHistory, and is read and replaced by ExecuteChartDataUpdate.
        /// Example: an init with 300 bars and then a history batch of 200 leave it at 500.
        /// </summary>
        private int _totalDataPointCount = 0;
        /// <summary>
        /// Number of bars the last ExecuteChartDataUpdate asked the mapper for, never below 1 once
        /// that method has run. ExecuteChartIndicatorsDataUpdate passes this same count to its own
        /// mapper, so the indicator points it sends line up with the bars that were just sent. It
        /// stays 0 until the first update.
        /// </summary>
        public int _dataPointNumberToSend = 0;

        /// <summary>
        /// Stores the browser that scripts go to, together with the bridge interaction object and
        /// the render-process message handler passed in with it. Nothing is sent here; the page is
        /// reached only when a public Execute method is called.
        /// </summary>
        public ChartJSBridgeExecuteScript(ChromiumWebBrowser browser, 
            ChartJSBridgeInteractionObject chartJSBridgeObj,
            ChartJSBridgeRenderProcessMessageHandler chartJSBridgeRender) {
            _browser = browser;
            _chartJSBridgeObj = chartJSBridgeObj;
            _chartJSBridgeRender = chartJSBridgeRender;
        }

        #region ExecuteJS

        /// <summary>
        /// Asks the page to switch to another symbol. The symbol goes into a single-quoted literal
        /// and the timeframe goes in as its enum integer. The default wait flag holds the script
        /// until the page has loaded.
        /// </summary>
        public void ExecuteChartRequestingNewSymbol(string symbol, ChartTimeframe timeframe) {
            // The window.f && window.f(...) form is used throughout: if the page has not defined
            // the function, the && stops at undefined and the script does nothing instead of
            // throwing a TypeError. The integer is printed with the invariant culture so no group
            // separator can appear in the number.
            string javascript = "window.onChartRequestingNewSymbol && window.onChartRequestingNewSymbol('" + symbol + "', " + ((int)timeframe).ToString(CultureInfo.InvariantCulture) + ");";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Sends a full bar set for a fresh chart. The bars are first mapped to view models, then
        /// written as one chartData array literal, and passed with the timeframe and symbol to
        /// initChartData. This replaces the bar count rather than adding to it, so later 10-second
        /// updates measure new bars from this load.
        /// </summary>
        public void ExecuteChartDataInit(List<Charts.TIDataPoint> tIDataPoints, ChartTimeframe timeframe, string symbol) {
            // Reset, not added, because the page starts over with this list. Example: a previous
            // chart had 900 bars and the new list has 250; the total becomes 250, and a later
            // update with 251 bars sends 1.
            _totalDataPointCount = tIDataPoints.Count;
            var chartPointViewModels = ChartSeriesDataToChartPointViewModelMapper.Map(tIDataPoints);

            // The bar array can be large, and a StringBuilder appends in place, whereas repeated
            // string concatenation copies the whole growing text at each step.
            var builder = new System.Text.StringBuilder();
            builder.Append("var chartData = [");
            // The first element gets no leading comma and every later one does, so three points
            // give {..},{..},{..} with no trailing comma. An empty list gives var chartData = [];
            // and the page function still runs with an empty array.
            bool isFirst = true;
            foreach (var chartPoint in chartPointViewModels) {
                if (!isFirst) {
                    builder.Append(',');
                }
                else {
                    isFirst = false;
                }
                // Each bar becomes one object literal. Start and End use the "o" round-trip ISO
                // 8601 format inside new Date('...'). startMarketTimeZone is Start converted by
                // GuiEnvironment, and the pre/post-market flags are both judged from Start.
                // goLevel is null when the bar has none. The prices, volumes, times and xValue use
                // the invariant culture, so 12.5 prints as 12.5 and never 12,5, which JavaScript
                // would read as two values. bool.ToString gives True or False, so ToLower turns it
                // into the JavaScript literal.
                builder.Append('{')
                  .Append("start:new Date('").Append(chartPoint.Start.ToString("o")).Append("'),")
                    .Append("startMarketTimeZone:new Date('").Append(GuiEnvironment.ToMarketTimeZone(chartPoint.Start).ToString("o")).Append("'),")
                    .Append("end:new Date('").Append(chartPoint.End.ToString("o")).Append("'),")
                    .Append("isPreMarket:").Append(GuiEnvironment.IsPreMarket(chartPoint.Start).ToString().ToLower()).Append(',')
                    .Append("isPostMarket:").Append(GuiEnvironment.IsPostMarket(chartPoint.Start).ToString().ToLower()).Append(',')
                    .Append("goLevel:").Append(chartPoint.GoLevel.HasValue ? chartPoint.GoLevel.Value.ToString(CultureInfo.InvariantCulture) : "null").Append(',')
                    .Append("open:").Append(chartPoint.Open.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("high:").Append(chartPoint.High.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("low:").Append(chartPoint.Low.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("close:").Append(chartPoint.Close.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("volume:").Append(chartPoint.Volume.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("volumeAvg:").Append(chartPoint.VolumeAvg.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("startTimeT:").Append(chartPoint.StartTimeT.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("endTimeT:").Append(chartPoint.EndTimeT.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("xValue:").Append(chartPoint.XValue.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("symbol:'").Append(chartPoint.Symbol).Append('\'')
                  .Append('}');
            }
            // Closes the array statement; the space keeps the following call apart from the
            // semicolon.
            builder.Append("]; ");
            // The page receives the array, the timeframe integer and the symbol in that order.
            // Setting chartData back to null afterwards drops the page-level reference that var
            // created, so the array can be collected once the page function no longer holds it.
            builder.Append("window.initChartData && window.initChartData(chartData,").Append(((int)timeframe).ToString(CultureInfo.InvariantCulture)).Append(",'").Append(symbol).Append("'); chartData = null;");
            // The default wait flag is true, so this goes through the queue that waits for the
            // page to be loaded rather than the immediate path.
            ExecuteScriptAsync(builder.ToString());
        }

        /// <summary>
        /// Second init overload for callers that already hold bar and indicator view models. No
        /// mapper is called. The bars and the indicators are written as two arrays in one script,
        /// so the page gets both in a single initChartAndIndicatorsData call instead of two
        /// separate scripts that could arrive apart.
        /// </summary>
        public void ExecuteChartDataInit(List<ChartPointViewModel> chartPointViewModels, List<IndicatorDataViewModel> indicatorDataViewModels, ChartTimeframe timeframe, string symbol) {
            // The bar count is reset here as well, so ExecuteChartDataUpdate measures new bars
            // from this load whichever overload ran.
            _totalDataPointCount = chartPointViewModels.Count;
            var builder = new System.Text.StringBuilder();
            builder.Append("var chartData = [");
            bool isFirst = true;
            foreach (var chartPoint in chartPointViewModels) {
                if (!isFirst) {
                    builder.Append(',');
                }
                else {
                    isFirst = false;
                }
                // Uses the same keys and formats as the other overload; the page reads both
                // through the same fields, so a field added to one bar layout has to be added to
                // the other.
                builder.Append('{')
                  .Append("start:new Date('").Append(chartPoint.Start.ToString("o")).Append("'),")
                    .Append("startMarketTimeZone:new Date('").Append(GuiEnvironment.ToMarketTimeZone(chartPoint.Start).ToString("o")).Append("'),")
                    .Append("end:new Date('").Append(chartPoint.End.ToString("o")).Append("'),")
                    .Append("isPreMarket:").Append(GuiEnvironment.IsPreMarket(chartPoint.Start).ToString().ToLower()).Append(',')
                    .Append("isPostMarket:").Append(GuiEnvironment.IsPostMarket(chartPoint.Start).ToString().ToLower()).Append(',')
                    .Append("goLevel:").Append(chartPoint.GoLevel.HasValue ? chartPoint.GoLevel.Value.ToString(CultureInfo.InvariantCulture) : "null").Append(',')
                    .Append("open:").Append(chartPoint.Open.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("high:").Append(chartPoint.High.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("low:").Append(chartPoint.Low.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("close:").Append(chartPoint.Close.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("volume:").Append(chartPoint.Volume.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("volumeAvg:").Append(chartPoint.VolumeAvg.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("startTimeT:").Append(chartPoint.StartTimeT.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("endTimeT:").Append(chartPoint.EndTimeT.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("xValue:").Append(chartPoint.XValue.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("symbol:'").Append(chartPoint.Symbol).Append('\'')
                  .Append('}');
            }
            builder.Append("]; ");

            // Construct Indicators Data
            builder.Append("var indicatorsData = [");
            // The flag is reset and reused for the second array, so the indicator list also starts
            // without a leading comma.
            isFirst = true;
            foreach (var indicatorDataViewModel in indicatorDataViewModels) {
                if (!isFirst) {
                    builder.Append(',');
                }
                else {
                    isFirst = false;
                }
                // Each indicator becomes an object. The id, names, chart area name and colour are
                // written as single-quoted text; opacity is an invariant number and colorType is
                // the enum integer. points and childIndicators are built by the helper methods at
                // the end of this class, and the child helper recurses into nested indicators.
                builder.Append('{').Append("id:'").Append(indicatorDataViewModel.Id).Append("',")
                    .Append("name:'").Append(indicatorDataViewModel.Name).Append("',")
                    .Append("abbreviatedName:'").Append(indicatorDataViewModel.AbbreviatedName).Append("',")
                    .Append("chartAreaName:'").Append(indicatorDataViewModel.ChartAreaName).Append("',")
                    .Append("color:'").Append(indicatorDataViewModel.Color).Append("',")
                    .Append("opacity:").Append(indicatorDataViewModel.Opacity.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("colorType:").Append(((int)indicatorDataViewModel.ColorType).ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append("points:").Append(GetIndicatorPointJavaScriptObject(indicatorDataViewModel.Points)).Append(',')
                    .Append("childIndicators:").Append(GetChildIndicatorsJavaScriptObject(indicatorDataViewModel.ChildIndicators))
                  .Append('}');
            }
            builder.Append("]; ");
            // Both arrays go to the page in one call with the timeframe and symbol, and both page
            // variables are cleared afterwards so their data can be collected.
            builder.Append("window.initChartAndIndicatorsData && window.initChartAndIndicatorsData(chartData, indicatorsData, ").Append(((int)timeframe).ToString(CultureInfo.InvariantCulture)).Append(",'").Append(symbol).Append("'); chartData = null; indicatorsData = null;");
            ExecuteScriptAsync(builder.ToString());
        }

        /// <summary>
        /// Sends indicators for bars the page already holds. The mapper gets the TIQ columns with
        /// the full bar list and a false flag, and neither counter changes. These objects carry no
        /// id key, unlike the ones written by the view-model overload of ExecuteChartDataInit.
        /// </summary>
        public void ExecuteChartIndicatorsDataInit(List<TiqColumn> tiqColumns, List<Charts.TIDataPoint> tIDataPoints) {
            var indicatorViewModels = IndicatorTiqColumnsToIndicatorDataViewModelMapper.Map(tiqColumns, tIDataPoints, false);
            string javascript = "var indicatorsData = [";
            
            bool isFirst = true;
            foreach (var indicatorViewModel in indicatorViewModels) {
                if (!isFirst) {
                    javascript += ",";
                }
                else {
                    isFirst = false;
                }
                // Same field order as the indicator objects in the combined init, minus id. The
                // opacity and colorType numbers are printed with the invariant culture, and the
                // nested arrays come from the helpers.
                javascript += "{name:'" + indicatorViewModel.Name + "',abbreviatedName:'" + indicatorViewModel.AbbreviatedName + "',chartAreaName:'" + indicatorViewModel.ChartAreaName + "',color:'" + indicatorViewModel.Color + "',opacity:" + indicatorViewModel.Opacity.ToString(CultureInfo.InvariantCulture) + ",colorType:" + ((int)indicatorViewModel.ColorType).ToString(CultureInfo.InvariantCulture) + ",points:" + GetIndicatorPointJavaScriptObject(indicatorViewModel.Points) + ",childIndicators:" + GetChildIndicatorsJavaScriptObject(indicatorViewModel.ChildIndicators);
                javascript += "}";
            }
            javascript += "]; ";
            // The page gets only the indicator array; indicatorsData is nulled right after the
            // call.
            javascript += "window.initChartIndicatorsData && window.initChartIndicatorsData(indicatorsData); indicatorsData = null;";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Sends the rows that the indicator-management view lists. Each row has an indicator type,
        /// id, name, target chart area, up to three colour slots, two optional values and a flag.
        /// The script runs without waiting for page load when the browser is ready.
        /// </summary>
        public void ExecuteChartManageIndicatorsData(List<ManageIndicatorViewModel> models) {
            var javascript = "var chartManageIndicatorsData = [";

            bool isFirst = true;
            foreach (var model in models) {
                if (!isFirst) {
                    javascript += ",";
                }
                else {
                    isFirst = false;
                }

                // A missing ValueOne or ValueTwo becomes the JavaScript null literal instead of a
                // number, so the page can tell "not set" apart from 0.
                var valueOne = model.ValueOne.HasValue ? model.ValueOne.Value.ToString(CultureInfo.InvariantCulture) : "null";
                var valueTwo = model.ValueTwo.HasValue ? model.ValueTwo.Value.ToString(CultureInfo.InvariantCulture) : "null";

                // Each of the three colour slots carries a colour-type enum integer plus a plain,
                // up and down colour string. The key childIndicators here holds the model's
                // HighChartIndicator flag as true or false, not an array, unlike the
                // childIndicators key of the indicator data objects.
                javascript += "{indicatorType:" + ((int)model.IndicatorType).ToString(CultureInfo.InvariantCulture) + ",id:'" + model.Id + "',name:'" + model.Name + "',targetChartArea:'" + model.TargetChartArea + "',colorTypeOne:" + ((int)model.ColorTypeOne).ToString(CultureInfo.InvariantCulture) + ",colorOne:'" + model.ColorOne + "',upColorOne:'" + model.UpColorOne + "',downColorOne:'" + model.DownColorOne + "',colorTypeTwo:" + ((int)model.ColorTypeTwo).ToString(CultureInfo.InvariantCulture) + ",colorTwo:'" + model.ColorTwo + "',upColorTwo:'" + model.UpColorTwo + "',downColorTwo:'" + model.DownColorTwo + "',colorTypeThree:" + ((int)model.ColorTypeThree).ToString(CultureInfo.InvariantCulture) + ",colorThree:'" + model.ColorThree + "',upColorThree:'" + model.UpColorThree + "',downColorThree:'" + model.DownColorThree + "',valueOne:" + valueOne + ",valueTwo:" + valueTwo + ",childIndicators:" + model.HighChartIndicator.ToString().ToLower();
                javascript += "}";
            }
            javascript += "]; ";
            javascript += "window.updateChartManageIndicatorsData && window.updateChartManageIndicatorsData(chartManageIndicatorsData); chartManageIndicatorsData = null;";
            // Passing false lets the script run at once on a thread-pool task when the browser is
            // initialised and the main frame can run JavaScript; otherwise it is queued for page
            // load.
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Opens the indicator manager on the page. It takes no data and uses the immediate path
        /// when the browser is ready.
        /// </summary>
        public void ExecuteOpenIndicatorManager() {
            var javascript = "window.openIndicatorManager && window.openIndicatorManager();";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends the bars for a 10-second refresh. The number sent is the growth of the bar list
        /// since the last count, at least one, and that number is stored for
        /// ExecuteChartIndicatorsDataUpdate. The two counters are updated before the mapper runs.
        /// </summary>
        public void ExecuteChartDataUpdate(List<Charts.TIDataPoint> tIDataPoints) {
            var javascript = "var updateChartData = [";
            bool isFirst = true;
            // Example: the page holds 500 bars and the list now has 503, so 3 bars are asked for.
            // If no init or history call has set the total, it is 0 and the whole list count is
            // used.
            _dataPointNumberToSend = tIDataPoints.Count - _totalDataPointCount;
            // When the list has not grown, or has shrunk, the count is forced to 1. Example: 500
            // bars before and 500 now give 0, which becomes 1, so one bar is still sent and the
            // page can refresh it.
            if (_dataPointNumberToSend <= 0) {
                _dataPointNumberToSend = 1;
            }
            // The new list length becomes the baseline for the next update, whatever count was
            // sent.
            _totalDataPointCount = tIDataPoints.Count;
            // The mapper receives the whole list together with the count just worked out, so the
            // length of this array follows that count.
            var chartPointViewModels = ChartSeriesDataToChartPointViewModelMapper.Map(tIDataPoints, _dataPointNumberToSend);
            foreach (var chartPoint in chartPointViewModels) {
                if (!isFirst) {
                    javascript += ",";
                }
                else {
                    isFirst = false;
                }
                // Same bar fields and formats as the init arrays, built with string concatenation.
                // The values are printed with the invariant culture and the flags are lowercased,
                // so the page can treat update bars and init bars alike.
                javascript += "{start:new Date('" + chartPoint.Start.ToString("o") +
                  "'),startMarketTimeZone:new Date('" + GuiEnvironment.ToMarketTimeZone(chartPoint.Start).ToString("o") +
                  "'),end:new Date('" + chartPoint.End.ToString("o") +
                  "'),isPreMarket:" + GuiEnvironment.IsPreMarket(chartPoint.Start).ToString().ToLower() +
                  ",isPostMarket:" + GuiEnvironment.IsPostMarket(chartPoint.Start).ToString().ToLower() +
                  ",goLevel:" + (chartPoint.GoLevel.HasValue ? chartPoint.GoLevel.Value.ToString(CultureInfo.InvariantCulture) : "null") +
                  ",open:" + chartPoint.Open.ToString(CultureInfo.InvariantCulture) +
                  ",high:" + chartPoint.High.ToString(CultureInfo.InvariantCulture) +
                  ",low:" + chartPoint.Low.ToString(CultureInfo.InvariantCulture) +
                  ",close:" + chartPoint.Close.ToString(CultureInfo.InvariantCulture) +
                  ",volume:" + chartPoint.Volume.ToString(CultureInfo.InvariantCulture) +
                  ",volumeAvg:" + chartPoint.VolumeAvg.ToString(CultureInfo.InvariantCulture) +
                  ",startTimeT:" + chartPoint.StartTimeT.ToString(CultureInfo.InvariantCulture) +
                  ",endTimeT:" + chartPoint.EndTimeT.ToString(CultureInfo.InvariantCulture) +
                  ",xValue:" + chartPoint.XValue.ToString(CultureInfo.InvariantCulture) +
                  ",symbol:'" + chartPoint.Symbol +
                  "'}";
            }
            javascript += "]; ";
            // Calls the page's 10-second refresh handler and then clears updateChartData.
            javascript += "window.update10sRefreshChartData && window.update10sRefreshChartData(updateChartData); updateChartData = null;";
            // Immediate path when the browser is ready, so frequent refreshes are not held in the
            // page-load queue.
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends indicator points for a 10-second refresh. It relies on _dataPointNumberToSend from
        /// the preceding ExecuteChartDataUpdate, so calling it first would use the previous
        /// refresh's count, or 0 before any update has run.
        /// </summary>
        public void ExecuteChartIndicatorsDataUpdate(List<TiqColumn> tiqColumns, List<IndicatorDataViewModel> additionalIndicatorDataViewModels) {
            // The mapper gets the TIQ columns and the stored count, not the bar list, so the point
            // count matches the bars sent by the last update. Example: 3 new bars lead to a count
            // of 3 here.
            var indicatorViewModels = IndicatorTiqColumnsToIndicatorDataViewModelMapper.Map(tiqColumns, _dataPointNumberToSend);
            // Extra indicators built elsewhere go after the mapped ones in the same array; an
            // empty list adds nothing.
            if (additionalIndicatorDataViewModels.Any()) {
                indicatorViewModels.AddRange(additionalIndicatorDataViewModels);
            }

            var javascript = "var updateIndicatorsData = [";
            bool isFirst = true;

            foreach (var indicatorViewModel in indicatorViewModels) {
                if (!isFirst) {
                    javascript += ",";
                }
                else {
                    isFirst = false;
                }
                // Same layout as the other indicator objects that have no id: name, abbreviated
                // name, chart area, colour, opacity, colorType, points and children.
                javascript += "{name:'" + indicatorViewModel.Name + "',abbreviatedName:'" + indicatorViewModel.AbbreviatedName + "',chartAreaName:'" + indicatorViewModel.ChartAreaName + "',color:'" + indicatorViewModel.Color +
                  "',opacity:" + indicatorViewModel.Opacity.ToString(CultureInfo.InvariantCulture) +
                  ",colorType:" + ((int)indicatorViewModel.ColorType).ToString(CultureInfo.InvariantCulture) +
                  ",points:" + GetIndicatorPointJavaScriptObject(indicatorViewModel.Points) +
                  ",childIndicators:" + GetChildIndicatorsJavaScriptObject(indicatorViewModel.ChildIndicators);
                javascript += "}";
            }
            javascript += "]; ";
            // The page's 10-second indicator handler gets the array, and the variable is nulled
            // afterwards.
            javascript += "window.update10sRefreshIndicatorsData && window.update10sRefreshIndicatorsData(updateIndicatorsData); updateIndicatorsData = null;";

            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends a full bar list together with the symbol and timeframe to
        /// updateSimpleTiDataPoints. Like the inits, it resets the bar total to the list length, so
        /// later updates count new bars from this list.
        /// </summary>
        public void ExecuteChartDataSimpleTiDataPoints(List<Charts.TIDataPoint> tIDataPoints, string symbol, ChartTimeframe timeframe) {
            var javascript = "var chartDataSimpleTiDataPoints = [";
            bool isFirst = true;
            _totalDataPointCount = tIDataPoints.Count;
            var chartPointViewModels = ChartSeriesDataToChartPointViewModelMapper.Map(tIDataPoints);
            foreach (var chartPoint in chartPointViewModels) {
                if (!isFirst) {
                    javascript += ",";
                }
                else {
                    isFirst = false;
                }
                javascript += "{start:new Date('" + chartPoint.Start.ToString("o") +
                  "'),startMarketTimeZone:new Date('" + GuiEnvironment.ToMarketTimeZone(chartPoint.Start).ToString("o") +
                  "'),end:new Date('" + chartPoint.End.ToString("o") +
                  "'),isPreMarket:" + GuiEnvironment.IsPreMarket(chartPoint.Start).ToString().ToLower() +
                  ",isPostMarket:" + GuiEnvironment.IsPostMarket(chartPoint.Start).ToString().ToLower() +
                  ",goLevel:" + (chartPoint.GoLevel.HasValue ? chartPoint.GoLevel.Value.ToString(CultureInfo.InvariantCulture) : "null") +
                  ",open:" + chartPoint.Open.ToString(CultureInfo.InvariantCulture) +
                  ",high:" + chartPoint.High.ToString(CultureInfo.InvariantCulture) +
                  ",low:" + chartPoint.Low.ToString(CultureInfo.InvariantCulture) +
                  ",close:" + chartPoint.Close.ToString(CultureInfo.InvariantCulture) +
                  ",volume:" + chartPoint.Volume.ToString(CultureInfo.InvariantCulture) +
                  ",volumeAvg:" + chartPoint.VolumeAvg.ToString(CultureInfo.InvariantCulture) +
                  ",startTimeT:" + chartPoint.StartTimeT.ToString(CultureInfo.InvariantCulture) +
                  ",endTimeT:" + chartPoint.EndTimeT.ToString(CultureInfo.InvariantCulture) +
                  ",xValue:" + chartPoint.XValue.ToString(CultureInfo.InvariantCulture) +
                  ",symbol:'" + chartPoint.Symbol +
                  "'}";
            }
            javascript += "]; ";
            // The argument order here is array, symbol, timeframe, while initChartData takes the
            // timeframe before the symbol; the page function has to expect this order.
            javascript += "window.updateSimpleTiDataPoints && window.updateSimpleTiDataPoints(chartDataSimpleTiDataPoints,'" + symbol + "', " + ((int)timeframe).ToString(CultureInfo.InvariantCulture) + "); chartDataSimpleTiDataPoints = null;";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Sends saved drawing tools for a symbol and timeframe. The cached JSON text goes into a
        /// backtick template literal, so its double quotes and line breaks do not end the string.
        /// The page receives it as a string in the data property and parses it itself.
        /// </summary>
        public void ExecuteChartDrawingToolsInit(string symbol, ChartTimeframe timeframe, CacheableBrowserChartDrawingTools chartDrawingToolsCache) {
            var json = chartDrawingToolsCache.Content;
            var javascript = "var chartDrawingToolsInitData = {data:`"+json+"`};";
            // The symbol and the timeframe integer are passed first, then the wrapper object. This
            // script does not null the variable afterwards.
            javascript += "window.initChartDrawingTools && window.initChartDrawingTools('"+ symbol +"', "+ ((int)timeframe).ToString(CultureInfo.InvariantCulture) +", chartDrawingToolsInitData);";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Sends drawing-tool settings text in the same backtick wrapper used for the drawing
        /// tools, then calls initChartDrawingToolSettings.
        /// </summary>
        public void ExecuteChartDrawingToolSettingsInit(string data) {
            var javascript = "var chartDrawingToolSettingsInitData = {data:`" + data + "`};";
            javascript += "window.initChartDrawingToolSettings && window.initChartDrawingToolSettings(chartDrawingToolSettingsInitData); chartDrawingToolsInitData = null;";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Maps the row data to an AI view model and sends it as one object. A missing entry date
        /// becomes null, and a present one becomes new Date(...) built from its round-trip text.
        /// </summary>
        public void ExecuteChartAIData(RowData data) {
            var model = ChartAIRowDataToAIDataViewModelMapper.Map(data);
            var entryDateText = model.EntryDate.HasValue ? "new Date('" + model.EntryDate.Value.ToString("o") + "')" : "null";
            // long is a lowercased bool. The two day counts go in through string.Format, and the
            // prices and changes use the invariant culture. The symbol is single-quoted text.
            var javascript = "var aiData = {long:"+ model.Long.ToString().ToLower() + ","
                + string.Format("daysProfitable:{0},", model.DaysProfitable)
                + string.Format("totalDays:{0},", model.TotalDays)
                + "symbol:'" + model.Symbol + "',"
                + "entryPrice:" + model.EntryPrice.ToString(CultureInfo.InvariantCulture) + ","
                + "totalChange:" + model.TotalChange.ToString(CultureInfo.InvariantCulture) + ","
                + "totalChangePercent:" + model.TotalChangePercent.ToString(CultureInfo.InvariantCulture) + ","
                + "last:" + model.Last.ToString(CultureInfo.InvariantCulture) + ","
                + "entryDate:" + entryDateText + "};";
            // This script leaves aiData set on the page after the call.
            javascript += "window.updateAIData && window.updateAIData(aiData);";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Builds the emoji list for the drawing tools from code-point text such as "U+263A".
        /// Entries that are too short, cannot be parsed or fail in any way are skipped, and the
        /// rest still go out.
        /// </summary>
        public void ExecuteChartDrawingToolsEmojiDataInit(List<EmojiDataViewModel> emojis) {
            var javascript = "var chartDrawingToolsEmojiData = [";
            bool isFirst = true;
            foreach (var emoji in emojis) {
                try {
                    if (String.IsNullOrEmpty(emoji.Emoji) || emoji.Emoji.Length < 2) {
                        // we need to at least have U followed by
                        // some characters, to parse
                        continue;
                    }
                    // The uppercased text is written back into the caller's view model, so the
                    // list passed in is changed by this call.
                    emoji.Emoji = emoji.Emoji.ToUpper();
                    string text = emoji.Emoji;
                    // Only a '+' in the second position is stripped along with the first
                    // character. Example: "u+1f600" becomes "U+1F600" and then "1F600". An entry
                    // without the plus keeps its leading letter, fails the hex parse below and is
                    // skipped.
                    if (emoji.Emoji[1] == '+') {
                        text = emoji.Emoji.Substring(2);
                    }
                    // Parses the text as hexadecimal and turns the code point into UTF-16 text.
                    // Example: "263A" is 9786 and gives one char, while "1F600" is 128512 and
                    // gives a two-char surrogate pair. Values above 0x10FFFF or inside the
                    // surrogate range make ConvertFromUtf32 throw, which the catch turns into a
                    // skipped entry.
                    string convert = Char.ConvertFromUtf32(Int32.Parse(text, NumberStyles.HexNumber));
                    if (String.IsNullOrEmpty(convert)) {
                        continue;
                    }
                    // The comma logic comes after the parse checks, so a skipped first entry does
                    // not leave a leading comma before the next good one.
                    if (!isFirst) {
                        javascript += ",";
                    }
                    else {
                        isFirst = false;
                    }
                    // The converted character goes straight into a single-quoted literal with its
                    // label, and the page shows the real glyph rather than the code text.
                    javascript += "{emoji:'" + convert + "',label:'" + emoji.Label + "'";
                    javascript += "}";
                }
                catch { }
            }
            javascript += "]; ";
            javascript += "window.initEmojiData && window.initEmojiData(chartDrawingToolsEmojiData); chartDrawingToolsEmojiData = null;";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Sends one live trade tick for the main chart. shouldCreateNewBar tells the page whether
        /// to start a new bar or change the last one. Unlike the bar arrays, this object has no
        /// volume, goLevel or pre/post-market flags.
        /// </summary>
        public void ExecuteChartUpdateRealTimeTrade(UpdateRealTimeTradeDataViewModel updateModel) {
            var javascript = "var updateRealTimeTradeData = {shouldCreateNewBar:" + updateModel.ShouldCreateNewBar.ToString().ToLower() +
                 ",high:" + updateModel.High.ToString(CultureInfo.InvariantCulture) +
                 ",low:" + updateModel.Low.ToString(CultureInfo.InvariantCulture) +
                 ",open:" + updateModel.Open.ToString(CultureInfo.InvariantCulture) +
                 ",close:" + updateModel.Close.ToString(CultureInfo.InvariantCulture) +
                 ",symbol:'" + updateModel.Symbol +
                 "',start:new Date('" + updateModel.Start.ToString("o") +
                 "'),startMarketTimeZone:new Date('" + GuiEnvironment.ToMarketTimeZone(updateModel.Start).ToString("o") +
                 "'),end:new Date('" + updateModel.End.ToString("o") +
                 "'),startTimeT:" + updateModel.StartTimeT.ToString(CultureInfo.InvariantCulture) +
                 ",endTimeT:" + updateModel.EndTimeT.ToString(CultureInfo.InvariantCulture) +
                 ",xValue:" + updateModel.XValue.ToString(CultureInfo.InvariantCulture) +
                 "};";
            // Calls updateRealtimeData and then clears the variable. It uses the immediate path
            // when the browser is ready, since ticks arrive often.
            javascript += "window.updateRealtimeData && window.updateRealtimeData(updateRealTimeTradeData); updateRealTimeTradeData = null;";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Same tick object as the main-chart version plus isPreMarket and isPostMarket, both
        /// judged from Start, and sent to the PnP chart handler instead.
        /// </summary>
        public void ExecuteChartPnPUpdateRealTimeTrade(UpdateRealTimeTradeDataViewModel updateModel) {
            var javascript = "var updatePnPRealTimeTradeData = {shouldCreateNewBar:" + updateModel.ShouldCreateNewBar.ToString().ToLower() +
                 ",high:" + updateModel.High.ToString(CultureInfo.InvariantCulture) +
                 ",low:" + updateModel.Low.ToString(CultureInfo.InvariantCulture) +
                 ",open:" + updateModel.Open.ToString(CultureInfo.InvariantCulture) +
                 ",close:" + updateModel.Close.ToString(CultureInfo.InvariantCulture) +
                 ",symbol:'" + updateModel.Symbol +
                 "',start:new Date('" + updateModel.Start.ToString("o") +
                 "'),startMarketTimeZone:new Date('" + GuiEnvironment.ToMarketTimeZone(updateModel.Start).ToString("o") +
                 "'),end:new Date('" + updateModel.End.ToString("o") +
                 "'),isPreMarket:" + GuiEnvironment.IsPreMarket(updateModel.Start).ToString().ToLower() +
                 ",isPostMarket:" + GuiEnvironment.IsPostMarket(updateModel.Start).ToString().ToLower() +
                 ",startTimeT:" + updateModel.StartTimeT.ToString(CultureInfo.InvariantCulture) +
                 ",endTimeT:" + updateModel.EndTimeT.ToString(CultureInfo.InvariantCulture) +
                 ",xValue:" + updateModel.XValue.ToString(CultureInfo.InvariantCulture) +
                 "};";
            // The PnP handler gets its own page variable name, so this can run next to a
            // main-chart tick script without overwriting its data.
            javascript += "window.updatePnPRealtimeData && window.updatePnPRealtimeData(updatePnPRealTimeTradeData); updatePnPRealTimeTradeData = null;";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends older bars to go in front of the chart's data. The count is added to the running
        /// total rather than replacing it, so the next 10-second update does not treat these bars
        /// as new.
        /// </summary>
        public void ExecuteChartDataHistory(List<Charts.TIDataPoint> tIDataPoints) {
            var javascript = "var historyData = [";
            bool isFirst = true;
            // Example: 500 bars after init plus a history batch of 200 gives 700, and an update
            // with a 701-bar list then asks for 1 bar.
            _totalDataPointCount += tIDataPoints.Count;
            var chartPointViewModels = ChartSeriesDataToChartPointViewModelMapper.Map(tIDataPoints);
            foreach (var chartPoint in chartPointViewModels) {
                if (!isFirst) {
                    javascript += ",";
                }
                else {
                    isFirst = false;
                }
                javascript += "{start:new Date('" + chartPoint.Start.ToString("o") +
                  "'),startMarketTimeZone:new Date('" + GuiEnvironment.ToMarketTimeZone(chartPoint.Start).ToString("o") +
                  "'),end:new Date('" + chartPoint.End.ToString("o") +
                  "'),isPreMarket:" + GuiEnvironment.IsPreMarket(chartPoint.Start).ToString().ToLower() +
                  ",isPostMarket:" + GuiEnvironment.IsPostMarket(chartPoint.Start).ToString().ToLower() +
                  ",goLevel:" + (chartPoint.GoLevel.HasValue ? chartPoint.GoLevel.Value.ToString(CultureInfo.InvariantCulture) : "null") +
                  ",open:" + chartPoint.Open.ToString(CultureInfo.InvariantCulture) +
                  ",high:" + chartPoint.High.ToString(CultureInfo.InvariantCulture) +
                  ",low:" + chartPoint.Low.ToString(CultureInfo.InvariantCulture) +
                  ",close:" + chartPoint.Close.ToString(CultureInfo.InvariantCulture) +
                  ",volume:" + chartPoint.Volume.ToString(CultureInfo.InvariantCulture) +
                  ",volumeAvg:" + chartPoint.VolumeAvg.ToString(CultureInfo.InvariantCulture) +
                  ",startTimeT:" + chartPoint.StartTimeT.ToString(CultureInfo.InvariantCulture) +
                  ",endTimeT:" + chartPoint.EndTimeT.ToString(CultureInfo.InvariantCulture) +
                  ",xValue:" + chartPoint.XValue.ToString(CultureInfo.InvariantCulture) +
                  ",symbol:'" + chartPoint.Symbol +
                  "'}";
            }
            javascript += "]; ";
            // The page handler receives historyData; this script does not clear the variable, so
            // it stays set on the page until the next history call assigns it again.
            javascript += "window.updateChartHistoryData && window.updateChartHistoryData(historyData);";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Sends indicators for a history batch. The mapper gets the TIQ columns, this batch's bars
        /// and a true flag, and the extra indicators are then added at the end. The counters are
        /// not touched.
        /// </summary>
        public void ExecuteChartIndicatorsDataHistory(List<TiqColumn> tiqColumns, List<Charts.TIDataPoint> tIDataPoints, List<IndicatorDataViewModel> additionalIndicatorDataViewModels) {
            var indicatorViewModels = IndicatorTiqColumnsToIndicatorDataViewModelMapper.Map(tiqColumns, tIDataPoints, true);
            if (additionalIndicatorDataViewModels.Any()) {
                indicatorViewModels.AddRange(additionalIndicatorDataViewModels);
            }
            // The object layout matches the init and update indicator arrays, so the page can
            // merge these points into indicators it already has.
            string javascript = "var historyIndicatorsData = [";
            bool isFirst = true;

            foreach (var indicatorViewModel in indicatorViewModels) {
                if (!isFirst) {
                    javascript += ",";
                }
                else {
                    isFirst = false;
                }
                javascript += "{name:'" + indicatorViewModel.Name + "',abbreviatedName:'" + indicatorViewModel.AbbreviatedName + "',chartAreaName:'" + indicatorViewModel.ChartAreaName + "',color:'" + indicatorViewModel.Color + "',opacity:" + indicatorViewModel.Opacity.ToString(CultureInfo.InvariantCulture) + ",colorType:" + ((int)indicatorViewModel.ColorType).ToString(CultureInfo.InvariantCulture) + ",points:" + GetIndicatorPointJavaScriptObject(indicatorViewModel.Points) + ",childIndicators:" + GetChildIndicatorsJavaScriptObject(indicatorViewModel.ChildIndicators);
                javascript += "}";
            }
            javascript += "]; ";
            javascript += "window.updateHistoryIndicatorsData && window.updateHistoryIndicatorsData(historyIndicatorsData);";

            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Sends every enabled comparison symbol in one nested array. Each symbol gets an object
        /// with its name, its selected colour as {r,g,b} and its own points array, so the page can
        /// draw all overlays from a single call.
        /// </summary>
        public void ExecuteComparisonDataInit(List<EnabledComparisonSymbolData> enableComparisonDataSymbols) {
            var javascript = "var comparisonsData = [";
            // firstOuter is set to false after every element, not in an else branch; the effect is
            // the same, and only the first symbol goes without a leading comma.
            var firstOuter = true;
            foreach (var enableComparisonDataSymbol in enableComparisonDataSymbols) {
                if (!firstOuter) {
                    javascript += ",";
                }
                firstOuter = false;

                var firstInner = true;
                // Each symbol's OriginalPoints list is mapped on its own, so the symbols can have
                // different bar counts.
                var chartPointViewModels = ChartSeriesDataToChartPointViewModelMapper.Map(enableComparisonDataSymbol.OriginalPoints);

                // The colour channels are bytes printed with the invariant culture, e.g. {r:255,
                // g:128, b:0}. The inner points array is opened here and closed after the loop.
                javascript += "{symbol:'" + enableComparisonDataSymbol.Symbol +
                    "',color:{r:" + enableComparisonDataSymbol.SelectedColor.R.ToString(CultureInfo.InvariantCulture) +
                    ", g:" + enableComparisonDataSymbol.SelectedColor.G.ToString(CultureInfo.InvariantCulture) +
                    ", b:" + enableComparisonDataSymbol.SelectedColor.B.ToString(CultureInfo.InvariantCulture) +
                    "},points:[";
                foreach (var chartPoint in chartPointViewModels) {
                    if (!firstInner) {
                        javascript += ",";
                    }
                    firstInner = false;
                    // The comparison points use the same fields as main-chart bars except goLevel,
                    // which is never written for them.
                    javascript += "{start:new Date('" + chartPoint.Start.ToString("o") +
                      "'),startMarketTimeZone:new Date('" + GuiEnvironment.ToMarketTimeZone(chartPoint.Start).ToString("o") +
                      "'),end:new Date('" + chartPoint.End.ToString("o") +
                      "'),isPreMarket:" + GuiEnvironment.IsPreMarket(chartPoint.Start).ToString().ToLower() +
                      ",isPostMarket:" + GuiEnvironment.IsPostMarket(chartPoint.Start).ToString().ToLower() +
                      ",open:" + chartPoint.Open.ToString(CultureInfo.InvariantCulture) +
                      ",high:" + chartPoint.High.ToString(CultureInfo.InvariantCulture) +
                      ",low:" + chartPoint.Low.ToString(CultureInfo.InvariantCulture) +
                      ",close:" + chartPoint.Close.ToString(CultureInfo.InvariantCulture) +
                      ",volume:" + chartPoint.Volume.ToString(CultureInfo.InvariantCulture) +
                      ",volumeAvg:" + chartPoint.VolumeAvg.ToString(CultureInfo.InvariantCulture) +
                      ",startTimeT:" + chartPoint.StartTimeT.ToString(CultureInfo.InvariantCulture) +
                      ",endTimeT:" + chartPoint.EndTimeT.ToString(CultureInfo.InvariantCulture) +
                      ",xValue:" + chartPoint.XValue.ToString(CultureInfo.InvariantCulture) +
                      ",symbol:'" + chartPoint.Symbol +
                      "'}";
                }
                // Closes this symbol's points array and its object, so each outer element is
                // {symbol,color,points:[...]}.
                javascript += "]}";
            }
            javascript += "];";

            javascript += " window.initChartComparisonsData && window.initChartComparisonsData(comparisonsData); ";
            // The wait flag is passed as true explicitly, the same as the default, so this goes
            // through the page-load queue.
            ExecuteScriptAsync(javascript, true);
        }

        /// <summary>
        /// Sends older bars for one comparison symbol as a single object, not an array, with the
        /// symbol named once at the top and again inside each point.
        /// </summary>
        public void ExecuteComparisonDataHistory(string symbol, List<Charts.TIDataPoint> comparisonDataPoints) {
            var javascript = "var comparisonHistoryData = ";

            var firstInner = true;
            var chartPointViewModels = ChartSeriesDataToChartPointViewModelMapper.Map(comparisonDataPoints);
            javascript += "{symbol:'" + symbol + "',points:[";
            foreach (var chartPoint in chartPointViewModels) {
                if (!firstInner) {
                    javascript += ",";
                }
                firstInner = false;
                javascript += "{start:new Date('" + chartPoint.Start.ToString("o") +
                  "'),startMarketTimeZone:new Date('" + GuiEnvironment.ToMarketTimeZone(chartPoint.Start).ToString("o") +
                  "'),end:new Date('" + chartPoint.End.ToString("o") +
                  "'),isPreMarket:" + GuiEnvironment.IsPreMarket(chartPoint.Start).ToString().ToLower() +
                  ",isPostMarket:" + GuiEnvironment.IsPostMarket(chartPoint.Start).ToString().ToLower() +
                  ",open:" + chartPoint.Open.ToString(CultureInfo.InvariantCulture) +
                  ",high:" + chartPoint.High.ToString(CultureInfo.InvariantCulture) +
                  ",low:" + chartPoint.Low.ToString(CultureInfo.InvariantCulture) +
                  ",close:" + chartPoint.Close.ToString(CultureInfo.InvariantCulture) +
                  ",volume:" + chartPoint.Volume.ToString(CultureInfo.InvariantCulture) +
                  ",volumeAvg:" + chartPoint.VolumeAvg.ToString(CultureInfo.InvariantCulture) +
                  ",startTimeT:" + chartPoint.StartTimeT.ToString(CultureInfo.InvariantCulture) +
                  ",endTimeT:" + chartPoint.EndTimeT.ToString(CultureInfo.InvariantCulture) +
                  ",xValue:" + chartPoint.XValue.ToString(CultureInfo.InvariantCulture) +
                  ",symbol:'" + chartPoint.Symbol +
                  "'}";
            }
            // Closes the points array and the object; the page function then gets the object with
            // its symbol and points.
            javascript += "]};";

            javascript += " window.updateChartComparisonHistoryData && window.updateChartComparisonHistoryData(comparisonHistoryData); ";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Sends the initial bars for the PnP chart together with a timeframe value and the symbol.
        /// The bar counters are not touched, so PnP data does not affect the main-chart 10-second
        /// update count.
        /// </summary>
        public void ExecuteChartPnPDataInit(List<Charts.TIDataPoint> tIDataPoints, ChartTimeframe timeframe, PnPChartTimeFrameRange range, string symbol) {
            var javascript = "var chartPnPData = [";
            var firstInner = true;
            var chartPointViewModels = ChartSeriesDataToChartPointViewModelMapper.Map(tIDataPoints);
            foreach (var chartPoint in chartPointViewModels) {
                if (!firstInner) {
                    javascript += ",";
                }
                firstInner = false;
                javascript += "{start:new Date('" + chartPoint.Start.ToString("o") +
                  "'),startMarketTimeZone:new Date('" + GuiEnvironment.ToMarketTimeZone(chartPoint.Start).ToString("o") +
                  "'),end:new Date('" + chartPoint.End.ToString("o") +
                  "'),isPreMarket:" + GuiEnvironment.IsPreMarket(chartPoint.Start).ToString().ToLower() +
                  ",isPostMarket:" + GuiEnvironment.IsPostMarket(chartPoint.Start).ToString().ToLower() +
                  ",open:" + chartPoint.Open.ToString(CultureInfo.InvariantCulture) +
                  ",high:" + chartPoint.High.ToString(CultureInfo.InvariantCulture) +
                  ",low:" + chartPoint.Low.ToString(CultureInfo.InvariantCulture) +
                  ",close:" + chartPoint.Close.ToString(CultureInfo.InvariantCulture) +
                  ",volume:" + chartPoint.Volume.ToString(CultureInfo.InvariantCulture) +
                  ",volumeAvg:" + chartPoint.VolumeAvg.ToString(CultureInfo.InvariantCulture) +
                  ",startTimeT:" + chartPoint.StartTimeT.ToString(CultureInfo.InvariantCulture) +
                  ",endTimeT:" + chartPoint.EndTimeT.ToString(CultureInfo.InvariantCulture) +
                  ",xValue:" + chartPoint.XValue.ToString(CultureInfo.InvariantCulture) +
                  ",symbol:'" + chartPoint.Symbol +
                  "'}";
            }
            javascript += "]; ";

            // The range's integer value is sent when it is 21 or more; below that the timeframe's
            // integer is sent instead. Example: a range value of 30 sends 30, while a range value
            // of 5 with a timeframe value of 2 sends 2.
            int timeFrameAsInt = (int)range;
            if (timeFrameAsInt < 21) {
                timeFrameAsInt = (int)timeframe;
            }
            javascript += "window.initPnPChartData && window.initPnPChartData(chartPnPData," + timeFrameAsInt.ToString(CultureInfo.InvariantCulture) + ", '" + symbol + "'); ";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Sends a 10-second refresh for the PnP chart. The mapper is always given a count of 1
        /// here, rather than the growth-based count used for the main chart, and neither counter is
        /// read or changed.
        /// </summary>
        public void ExecuteChartPnPDataUpdate(List<Charts.TIDataPoint> tIDataPoints) {
            var javascript = "var updateChartPnPData = [";
            var firstInner = true;
            var chartPointViewModels = ChartSeriesDataToChartPointViewModelMapper.Map(tIDataPoints, 1);
            foreach (var chartPoint in chartPointViewModels) {
                if (!firstInner) {
                    javascript += ",";
                }
                firstInner = false;
                javascript += "{start:new Date('" + chartPoint.Start.ToString("o") +
                  "'),startMarketTimeZone:new Date('" + GuiEnvironment.ToMarketTimeZone(chartPoint.Start).ToString("o") +
                  "'),end:new Date('" + chartPoint.End.ToString("o") +
                  "'),isPreMarket:" + GuiEnvironment.IsPreMarket(chartPoint.Start).ToString().ToLower() +
                  ",isPostMarket:" + GuiEnvironment.IsPostMarket(chartPoint.Start).ToString().ToLower() +
                  ",open:" + chartPoint.Open.ToString(CultureInfo.InvariantCulture) +
                  ",high:" + chartPoint.High.ToString(CultureInfo.InvariantCulture) +
                  ",low:" + chartPoint.Low.ToString(CultureInfo.InvariantCulture) +
                  ",close:" + chartPoint.Close.ToString(CultureInfo.InvariantCulture) +
                  ",volume:" + chartPoint.Volume.ToString(CultureInfo.InvariantCulture) +
                  ",volumeAvg:" + chartPoint.VolumeAvg.ToString(CultureInfo.InvariantCulture) +
                  ",startTimeT:" + chartPoint.StartTimeT.ToString(CultureInfo.InvariantCulture) +
                  ",endTimeT:" + chartPoint.EndTimeT.ToString(CultureInfo.InvariantCulture) +
                  ",xValue:" + chartPoint.XValue.ToString(CultureInfo.InvariantCulture) +
                  ",symbol:'" + chartPoint.Symbol +
                  "'}";
            }
            javascript += "]; ";
            javascript += "window.update10sRefreshPnPChartData && window.update10sRefreshPnPChartData(updateChartPnPData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends older PnP bars. The counters stay as they are, and the variable is not cleared
        /// after the page call.
        /// </summary>
        public void ExecuteChartPnPDataHistory(List<Charts.TIDataPoint> tIDataPoints) {
            var javascript = "var historyPnPData = [";
            var firstInner = true;
            var chartPointViewModels = ChartSeriesDataToChartPointViewModelMapper.Map(tIDataPoints);
            foreach (var chartPoint in chartPointViewModels) {
                if (!firstInner) {
                    javascript += ",";
                }
                firstInner = false;
                javascript += "{start:new Date('" + chartPoint.Start.ToString("o") +
                  "'),startMarketTimeZone:new Date('" + GuiEnvironment.ToMarketTimeZone(chartPoint.Start).ToString("o") +
                  "'),end:new Date('" + chartPoint.End.ToString("o") +
                  "'),isPreMarket:" + GuiEnvironment.IsPreMarket(chartPoint.Start).ToString().ToLower() +
                  ",isPostMarket:" + GuiEnvironment.IsPostMarket(chartPoint.Start).ToString().ToLower() +
                  ",open:" + chartPoint.Open.ToString(CultureInfo.InvariantCulture) +
                  ",high:" + chartPoint.High.ToString(CultureInfo.InvariantCulture) +
                  ",low:" + chartPoint.Low.ToString(CultureInfo.InvariantCulture) +
                  ",close:" + chartPoint.Close.ToString(CultureInfo.InvariantCulture) +
                  ",volume:" + chartPoint.Volume.ToString(CultureInfo.InvariantCulture) +
                  ",volumeAvg:" + chartPoint.VolumeAvg.ToString(CultureInfo.InvariantCulture) +
                  ",startTimeT:" + chartPoint.StartTimeT.ToString(CultureInfo.InvariantCulture) +
                  ",endTimeT:" + chartPoint.EndTimeT.ToString(CultureInfo.InvariantCulture) +
                  ",xValue:" + chartPoint.XValue.ToString(CultureInfo.InvariantCulture) +
                  ",symbol:'" + chartPoint.Symbol +
                  "'}";
            }
            javascript += "]; ";
            javascript += "window.updatePnPChartHistoryData && window.updatePnPChartHistoryData(historyPnPData);";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Copies the PnL label's current text and fore colour from the WinForms control. The
        /// colour is sent as a CSS string such as 'rgb(0, 128, 0)', not as an {r,g,b} object, so
        /// the page can use it directly as a style value.
        /// </summary>
        public void ExecutePnLData(PnLDisplayControl pnLDisplayControl) {
            var javascript = "var pnlData = ";
            javascript += "{pnLText:'" + pnLDisplayControl.PnlLabel.Text +
              "',pnLColor:'rgb(" + pnLDisplayControl.PnlLabel.ForeColor.R.ToString(CultureInfo.InvariantCulture) + ", " + pnLDisplayControl.PnlLabel.ForeColor.G.ToString(CultureInfo.InvariantCulture) + ", " + pnLDisplayControl.PnlLabel.ForeColor.B.ToString(CultureInfo.InvariantCulture) + ")'";
            javascript += "};";
            javascript += "window.updatePnlData && window.updatePnlData(pnlData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends the logo URL with a fallback colour as an {r,g,b} object, and waits for page load
        /// before running.
        /// </summary>
        public void ExecuteCompanyLogoData(string companyLogoUrl, Color fallbackColor) {
            var javascript = "var companyLogoData = ";
            javascript += "{companyLogoUrl:'" + companyLogoUrl +
              "',fallbackColor:{r:" + fallbackColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + fallbackColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + fallbackColor.B.ToString(CultureInfo.InvariantCulture) + "}";
            javascript += "};";
            javascript += "window.updateCompanyLogoData && window.updateCompanyLogoData(companyLogoData);";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Sends the company profile. The summary goes through JsonConvert.SerializeObject, which
        /// gives a double-quoted JSON string literal with its quotes, backslashes and line breaks
        /// escaped; that is also valid JavaScript. A null summary becomes "". The other fields are
        /// single-quoted text.
        /// </summary>
        public void ExecuteCompanyProfileData(CompanyProfileInfo companyProfile) {
            var javascript = "var companyProfileData = ";
            javascript += "{symbol:'" + companyProfile.Symbol +
              "',summary:" + JsonConvert.SerializeObject(companyProfile.Summary ?? string.Empty) +
              ",country:'" + companyProfile.Country +
              "',website:'" + companyProfile.Website + "'";
            javascript += "};";
            javascript += "window.updateCompanyProfileData && window.updateCompanyProfileData(companyProfileData);";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Sends one object per position. The share-count and PnL texts are sent preformatted, and
        /// the PnL colour is a CSS rgb() string built from the colour's channels.
        /// </summary>
        public void ExecuteCurrentPositionData(List<CurrentPositionDataModel> currentPositions) {
            var javascript = "var currentPositionData = [";
            var first = true;
            foreach (var position in currentPositions) {
                if (!first) {
                    javascript += ",";
                }
                else {
                    first = false;
                }
                javascript += "{account:'" + position.Account +
                  "',sharesCountText:'" + position.SharesCountText +
                  "',sharesPnLText:'" + position.SharesPnLText +
                  "',shares:" + position.Shares.ToString(CultureInfo.InvariantCulture) +
                  ",netSharesTradedToday:" + position.NetSharesTradedToday.ToString(CultureInfo.InvariantCulture) +
                  ",totalProfit:" + position.TotalProfit.ToString(CultureInfo.InvariantCulture) +
                  ",sharesPnLColor:'rgb(" + position.SharesPnLColor.R.ToString(CultureInfo.InvariantCulture) + ", " + position.SharesPnLColor.G.ToString(CultureInfo.InvariantCulture) + ", " + position.SharesPnLColor.B.ToString(CultureInfo.InvariantCulture) + ")'}";
            }
            javascript += "];";
            javascript += "window.updateCurrentPositionData && window.updateCurrentPositionData(currentPositionData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends raw position numbers rather than preformatted text. The account id, prices, shares
        /// and profit figures all use the invariant culture; the object ends with a trailing comma
        /// before its brace, which JavaScript object literals accept.
        /// </summary>
        public void ExecuteCurrentPositionViewModels(List<CurrentPositionViewModel> currentPositions) {
            var javascript = "var currentPositionViewModels = [";
            var first = true;
            foreach (var position in currentPositions) {
                if (!first) {
                    javascript += ",";
                }
                else {
                    first = false;
                }
                javascript += "{accountId:" + position.AccountId.ToString(CultureInfo.InvariantCulture) +
                  ",accountName:'" + position.AccountName +
                  "',symbol:'" + position.Symbol +
                  "',averageCost:" + position.AverageCost.ToString(CultureInfo.InvariantCulture) +
                  ",lastPrice:" + position.LastPrice.ToString(CultureInfo.InvariantCulture) +
                  ",shares:" + position.Shares.ToString(CultureInfo.InvariantCulture) +
                  ",netSharesTradedToday:" + position.NetSharesTradedToday.ToString(CultureInfo.InvariantCulture) +
                  ",realizedProfitLoss:" + position.RealizedProfitLoss.ToString(CultureInfo.InvariantCulture) +
                  ",unrealizedProfit:" + position.UnrealizedProfit.ToString(CultureInfo.InvariantCulture) +
                  ",}";
            }
            javascript += "];";
            javascript += "window.updateCurrentPositionViewModels && window.updateCurrentPositionViewModels(currentPositionViewModels);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends every chart display and feature setting in one object. Two optional sub-objects,
        /// the picture-in-picture style and the primitive chart settings, are built first and stay
        /// the text null when the model has none. Then the main literal is assembled and passed to
        /// updateChartStyleData after page load.
        /// </summary>
        public void ExecuteChartStyleUpdate(ChartStyleSettingsViewModel model) {
            var javascript = string.Empty;
            // "null" is the default so the key still appears, holding JavaScript null, when the
            // model has no PIP settings.
            string chartStylePIPSettingsObject = "null";
            if (model.ChartStylePIPSettings != null) {
                // The PIP object repeats the main colour keys as {r,g,b} objects. A missing
                // watermark opacity is sent as 34 through GetValueOrDefault, so the page always
                // gets a number; for example, an unset value sends 34 and a set value of 50 sends
                // 50.
                chartStylePIPSettingsObject = "{" +
                    "selectedChartBackgroundColor:{r:" + model.ChartStylePIPSettings.SelectedChartBackgroundColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.ChartStylePIPSettings.SelectedChartBackgroundColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.ChartStylePIPSettings.SelectedChartBackgroundColor.B.ToString(CultureInfo.InvariantCulture) + "}," +
                    "selectedChartGradientColor:{r:" + model.ChartStylePIPSettings.SelectedChartGradientColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.ChartStylePIPSettings.SelectedChartGradientColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.ChartStylePIPSettings.SelectedChartGradientColor.B.ToString(CultureInfo.InvariantCulture) + "}," +
                    "selectedPriceTextColor:{r:" + model.ChartStylePIPSettings.SelectedPriceTextColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.ChartStylePIPSettings.SelectedPriceTextColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.ChartStylePIPSettings.SelectedPriceTextColor.B.ToString(CultureInfo.InvariantCulture) + "}," +
                    "selectedDateTextColor:{r:" + model.ChartStylePIPSettings.SelectedDateTextColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.ChartStylePIPSettings.SelectedDateTextColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.ChartStylePIPSettings.SelectedDateTextColor.B.ToString(CultureInfo.InvariantCulture) + "}," +
                    "selectedUpCandleColor:{r:" + model.ChartStylePIPSettings.SelectedUpCandleColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.ChartStylePIPSettings.SelectedUpCandleColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.ChartStylePIPSettings.SelectedUpCandleColor.B.ToString(CultureInfo.InvariantCulture) + "}," +
                    "selectedDownCandleColor:{r:" + model.ChartStylePIPSettings.SelectedDownCandleColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.ChartStylePIPSettings.SelectedDownCandleColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.ChartStylePIPSettings.SelectedDownCandleColor.B.ToString(CultureInfo.InvariantCulture) + "}," +
                    "selectedOutlineWickColor:{r:" + model.ChartStylePIPSettings.SelectedOutlineWickColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.ChartStylePIPSettings.SelectedOutlineWickColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.ChartStylePIPSettings.SelectedOutlineWickColor.B.ToString(CultureInfo.InvariantCulture) + "}," +
                    "selectedStatusLineTextColor:{r:" + model.ChartStylePIPSettings.SelectedStatusLineTextColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.ChartStylePIPSettings.SelectedStatusLineTextColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.ChartStylePIPSettings.SelectedStatusLineTextColor.B.ToString(CultureInfo.InvariantCulture) + "}," +
                    "selectedLineColor:{r:" + model.ChartStylePIPSettings.SelectedLineColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.ChartStylePIPSettings.SelectedLineColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.ChartStylePIPSettings.SelectedLineColor.B.ToString(CultureInfo.InvariantCulture) + "}," +
                    "watermarkOpacity:" + model.ChartStylePIPSettings.WatermarkOpacity.GetValueOrDefault(34).ToString(CultureInfo.InvariantCulture) + "," +
                    "watermarkColor:{r:" + model.ChartStylePIPSettings.WatermarkColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.ChartStylePIPSettings.WatermarkColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.ChartStylePIPSettings.WatermarkColor.B.ToString(CultureInfo.InvariantCulture) + "}," +
                    "isGradientAreaColorChecked:" + model.ChartStylePIPSettings.IsGradientAreaColorChecked.ToString().ToLower() + "," +
                    "isGradientChecked:" + model.ChartStylePIPSettings.IsGradientChecked.ToString().ToLower() +
                    "}";
            }

            // Like the PIP object, this stays the text null unless the model has primitive chart
            // settings.
            var primitiveChartSettingsObject = "null";
            if (model.PrimitiveChartSettings != null) {
                // A missing zoom time stays JavaScript null, and a present one becomes new
                // Date(...) from its round-trip text.
                string zoomChartTimeText = "null";
                if (model.PrimitiveChartSettings.ZoomChartTime.HasValue) {
                    zoomChartTimeText = "new Date('" + model.PrimitiveChartSettings.ZoomChartTime.Value.ToString("o") + "')";
                }
                primitiveChartSettingsObject = "{" +
                    "zoomChartTime:" + zoomChartTimeText + "," +
                    "paddingBarPercent:" + model.PrimitiveChartSettings.PaddingBarPercent.ToString(CultureInfo.InvariantCulture) + "," +
                    "totalBarCount:" + model.PrimitiveChartSettings.TotalBarCount.ToString(CultureInfo.InvariantCulture) + "," +
                    "isAIDataEnabled:" + model.PrimitiveChartSettings.IsAIDataEnabled.ToString().ToLower() + "," +
                    "primitiveMode:" + model.PrimitiveChartSettings.PrimitiveMode.ToString().ToLower() + "," +
                    "snapshotMode:" + model.PrimitiveChartSettings.SnapshotMode.ToString().ToLower() +
                    "}";
            }


            // Starts the script over from here; the empty string set at the top is replaced, and
            // the two sub-objects built above are inserted near the end of the literal.
            javascript = "var chartStyleSettingsData = ";
            // Colours go as {r,g,b} objects, enums as integers, flags as lowercased booleans, and
            // counts and sizes in invariant numbers. Text settings, including the YAxisState,
            // ChartSettings and AdvancedOEPState JSON strings, go as single-quoted text for the
            // page to parse. startTimeT is sent as a quoted string. The future-scrolling keys take
            // their values from the RightEdgePadding properties. goLevelColors is built from a new
            // LevelHexColorMaps on each call, one double-quoted string per map entry, in the order
            // of its list. The three nullable NewTradeUI values become null when unset.
            javascript += "{chartType:" + ((int)model.ChartType).ToString(CultureInfo.InvariantCulture) +
                       ",chartTypeLineWidth:" + model.ChartTypeLineWidth.ToString(CultureInfo.InvariantCulture) +
                       ",selectedLineColor:{r:" + model.SelectedLineColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.SelectedLineColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.SelectedLineColor.B.ToString(CultureInfo.InvariantCulture) + "}" +
                       ",selectedUpCandleColor:{r:" + model.SelectedUpCandleColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.SelectedUpCandleColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.SelectedUpCandleColor.B.ToString(CultureInfo.InvariantCulture) + "}" +
                       ",selectedDownCandleColor:{r:" + model.SelectedDownCandleColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.SelectedDownCandleColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.SelectedDownCandleColor.B.ToString(CultureInfo.InvariantCulture) + "}" +
                       ",selectedOutlineWickColor:{r:" + model.SelectedOutlineWickColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.SelectedOutlineWickColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.SelectedOutlineWickColor.B.ToString(CultureInfo.InvariantCulture) + "}" +
                       ",selectedDateTextColor:{r:" + model.SelectedDateTextColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.SelectedDateTextColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.SelectedDateTextColor.B.ToString(CultureInfo.InvariantCulture) + "}" +
                       ",selectedPriceTextColor:{r:" + model.SelectedPriceTextColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.SelectedPriceTextColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.SelectedPriceTextColor.B.ToString(CultureInfo.InvariantCulture) + "}" +
                       ",selectedStatusLineTextColor:{r:" + model.SelectedStatusLineTextColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.SelectedStatusLineTextColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.SelectedStatusLineTextColor.B.ToString(CultureInfo.InvariantCulture) + "}" +
                       ",selectedChartGradientColor:{r:" + model.SelectedChartGradientColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.SelectedChartGradientColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.SelectedChartGradientColor.B.ToString(CultureInfo.InvariantCulture) + "}" +
                       ",selectedChartBackgroundColor:{r:" + model.SelectedChartBackgroundColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.SelectedChartBackgroundColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.SelectedChartBackgroundColor.B.ToString(CultureInfo.InvariantCulture) + "}" +
                       ",selectedDisplayPriorDayCloseColor:{r:" + model.SelectedDisplayPriorDayCloseColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.SelectedDisplayPriorDayCloseColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.SelectedDisplayPriorDayCloseColor.B.ToString(CultureInfo.InvariantCulture) + "}" +
                       ",preMarketColor:{r:" + model.PreMarketColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.PreMarketColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.PreMarketColor.B.ToString(CultureInfo.InvariantCulture) + "}" +
                       ",postMarketColor:{r:" + model.PostMarketColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.PostMarketColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.PostMarketColor.B.ToString(CultureInfo.InvariantCulture) + "}" +
                       ",earningRectangleColor:{r:" + model.EarningRectangleColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.EarningRectangleColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.EarningRectangleColor.B.ToString(CultureInfo.InvariantCulture) + "}" +
                       ",watermarkColor:{r:" + model.WatermarkColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.WatermarkColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.WatermarkColor.B.ToString(CultureInfo.InvariantCulture) + "}" +
                       ",watermarkOpacity:" + model.WatermarkOpacity.GetValueOrDefault(34).ToString(CultureInfo.InvariantCulture) +
                       ",monthDayPattern:'" + model.MonthDayPattern +
                       "',dateSeparator:'" + model.DateSeparator +
                       "',decimalSeparator:'" + model.DecimalSeparator +
                       "',thousandSeparator:'" + model.ThousandSeparator +
                       "',timeZoneId:'" + model.TimeZoneId +
                       "',isDisplayPriorDayCloseChecked: " + model.IsDisplayPriorDayCloseChecked.ToString().ToLower() +
                       ",isGradientChecked: " + model.IsGradientChecked.ToString().ToLower() +
                       ",isGradientAreaColorChecked: " + model.IsGradientAreaColorChecked.ToString().ToLower() +
                       ",isDarkTheme: " + model.IsDarkTheme.ToString().ToLower() +
                       ",isOneColor: " + model.IsOneColor.ToString().ToLower() +
                       ",showPostMarket: " + model.ShowPostMarket.ToString().ToLower() +
                       ",isPostMarketDisabled: " + model.IsPostMarketDisabled.ToString().ToLower() +
                       ",showPreMarket: " + model.ShowPreMarket.ToString().ToLower() +
                       ",isPreMarketDisabled: " + model.IsPreMarketDisabled.ToString().ToLower() +
                       ",crossHairsEnabled: " + model.CrossHairsEnabled.ToString().ToLower() +
                       ",gridLinesEnabled: " + model.GridLinesEnabled.ToString().ToLower() +
                       ",showSmartRiskLevel: " + model.ShowSmartRiskLevel.ToString().ToLower() +
                       ",showWatermark: " + model.ShowWatermark.ToString().ToLower() +
                       ",pnpPosition: '" + model.PnPPosition +
                       "',pnpInitialed: " + model.PnPInitialed.ToString().ToLower() +
                       ",pnpExpanded: " + model.PnPExpanded.ToString().ToLower() +
                       ",pnpEnabled: " + model.PnPEnabled.ToString().ToLower() +
                       ",pnpPriceAlertEnabled: " + model.PnPPriceAlertEnabled.ToString().ToLower() +
                       ",goLevelColors: [" + string.Join(",", new GoLevelBarIndicator.LevelHexColorMaps().HexColorMaps.Select(x => "\"" + x.HexColor + "\"")) + "]" +
                       ",zoomLevel: " + model.ZoomLevel.ToString(CultureInfo.InvariantCulture) +
                       ",emojiDrawingToolsEnabled: " + model.EmojiDrawingToolsEnabled.ToString().ToLower() +
                       ",emojiDefaultSize: " + model.EmojiDefaultSize.ToString(CultureInfo.InvariantCulture) +
                       ",emojiFontSizes: '" + model.EmojiFontSizes +
                       "',isComparisonSymbolPercentageMode: " + model.IsComparisonSymbolPercentageMode.ToString().ToLower() +
                       ",curvedLineDisabled: " + model.CurvedLineDisabled.ToString().ToLower() +
                       ",getPrePostLastPriceDisabled: " + model.GetPrePostLastPriceDisabled.ToString().ToLower() +
                       ",startDrawingToolsExpanded: " + model.StartDrawingToolsExpanded.ToString().ToLower() +
                       ",highChartIndicatorsEnabled: " + model.HighChartIndicatorsEnabled.ToString().ToLower() +
                       ",highChartIndicators: '" + model.HighchartIndicators +
                       "',startTimeT: '" + model.StartTimeT.ToString(CultureInfo.InvariantCulture) +
                       "',supportsFutureScrolling: " + model.SupportsFutureScrolling.ToString().ToLower() +
                       ",futureScrollingEnabled: " + model.RightEdgePaddingEnabled.ToString().ToLower() +
                       ",futureScrollingBarCount: " + model.RightEdgePaddingBarCount.ToString(CultureInfo.InvariantCulture) +
                       ",futureScrollingMinDisplayBarCount: " + model.RightEdgePaddingMinDisplayBarCount.ToString(CultureInfo.InvariantCulture) +
                       ",extraFutureBarCount: " + model.ExtraFutureBarCount.ToString(CultureInfo.InvariantCulture) +
                       ",rightEdgePaddingSaveEnabled: " + model.RightEdgePaddingSaveEnabled.ToString().ToLower() +
                       ",companyProfileState: '" + model.CompanyProfileState +
                       "',singleStockSupported: " + model.SingleStockSupported.ToString().ToLower() +
                       ",singleStockEnabled: " + model.SingleStockEnabled.ToString().ToLower() +
                       ",singleStockBaseColor: '" + model.SingleStockBaseColor +
                       "',singleStockState: '" + model.SingleStockWindowState +
                       "',singleStockNoBackground: " + model.SingleStockNoBackground.ToString().ToLower() +
                       ",singleStockAutoCollapseHeight: " + model.SingleStockAutoCollapseHeight.ToString(CultureInfo.InvariantCulture) +
                       ",singleStockBGPercent: " + model.SingleStockBGPercent.ToString(CultureInfo.InvariantCulture) +
                       ",singleStockSeparatorDarkColor: '" + model.SingleStockSeparatorDarkColor +
                       "',singleStockSeparatorLightColor: '" + model.SingleStockSeparatorLightColor +
                       "',smallChartChangeWidth: " + model.SmallChartChangeWidth.ToString(CultureInfo.InvariantCulture) +
                       ",smallChartChangeHeight: " + model.SmallChartChangeHeight.ToString(CultureInfo.InvariantCulture) +
                       ",changeFromCloseUpColorLight: '" + model.ChangeFromCloseUpColorLight +
                       "',changeFromCloseDownColorLight: '" + model.ChangeFromCloseDownColorLight +
                       "',changeFromCloseUpColorDark: '" + model.ChangeFromCloseUpColorDark +
                       "',changeFromCloseDownColorDark: '" + model.ChangeFromCloseDownColorDark +
                       "',defaultEnableTradeOrderEntry: " + model.DefaultEnableTradeOrderEntry.ToString().ToLower() +
                       ",newTradeUITop: " + (model.NewTradeUITop.HasValue ? model.NewTradeUITop.Value.ToString(CultureInfo.InvariantCulture) : "null") +
                       ",newTradeUILeft: " + (model.NewTradeUILeft.HasValue ? model.NewTradeUILeft.Value.ToString(CultureInfo.InvariantCulture) : "null") +
                       ",newTradeUIOpen: " + model.NewTradeUIOpen.ToString().ToLower() +
                       ",newTradeUIType: '" + model.NewTradeUIType +
                       "',newTradeUITIF: '" + model.NewTradeUITIF +
                       "',newTradeUIQuantity: " + (model.NewTradeUIQuantity.HasValue ? model.NewTradeUIQuantity.Value.ToString(CultureInfo.InvariantCulture) : "null") +
                       ",chartStylePIPSettings: " + chartStylePIPSettingsObject +
                       ",primitiveMode: " + model.PrimitiveMode.ToString().ToLower() +
                       ",primitiveChartSettings: " + primitiveChartSettingsObject +
                       ",emaCloudEnabled: " + model.EMACloudEnabled.ToString().ToLower() +
                       ",emaCloudDisplayBuySellFlags: " + model.EMACloudDisplayBuySellFlags.ToString().ToLower() +
                       ",emaCloudDisplayOnlyLastTwoTrades: " + model.EmaCloudDisplayOnlyLastTwoTrades.ToString().ToLower() +
                       ",emaCloudSectionCount: " + model.EMACloudSectionCount.ToString(CultureInfo.InvariantCulture) +
                       ",zoomAndScrollEnabled: " + model.ZoomAndScrollEnabled.ToString().ToLower() +
                       ",displayChartSettingZoomAndScroll: " + model.DisplayChartSettingZoomAndScroll.ToString().ToLower() +
                       ",zoomAndScrollAbsoluteHeight: " + model.ZoomAndScrollAbsoluteHeight.ToString(CultureInfo.InvariantCulture) +
                       ",yAxisPanningEnabled: " + model.YAxisPanningEnabled.ToString().ToLower() +
                       ",yAxisStateJson: '" + model.YAxisStateJson +
                       "',chartSettingsPopupEnabled: " + model.ChartSettingsPopupEnabled.ToString().ToLower() +
                       ",chartSettingsJson: '" + model.ChartSettingsJson +
                       "',advancedOEPStateJson: '" + model.AdvancedOEPStateJson +
                       "',advancedOEPSupported: " + model.AdvancedOEPSupported.ToString().ToLower() +
                       ",advancedOEPTIFSupported: " + model.AdvancedOEPTIFSupported.ToString().ToLower() +
                       ",advancedOEPPopoutMode: " + model.AdvancedOEPPopoutMode.ToString().ToLower() +
                       ",advancedOEPOpen: " + model.AdvancedOEPOpen.ToString().ToLower() +
                       ",advancedOEPEnabled: " + model.AdvancedOEPEnabled.ToString().ToLower() +
                       ",advancedOEPTOSCount: " + model.AdvancedOEPTOSCount.ToString(CultureInfo.InvariantCulture) +
                       ",advancedOEPBasicTradeButtonText: '" + model.AdvancedOEPBasicTradeButtonText.ToString() +
                       "',advancedOEPAdvancedTradeButtonText: '" + model.AdvancedOEPAdvancedTradeButtonText.ToString() +
                       "',advancedOEPTOSDevModeEnabled: " + model.AdvancedOEPTOSDevModeEnabled.ToString().ToLower() +
                       ",advancedOEPTOSFourDecimalLessThan: " + model.AdvancedOEPTOSFourDecimalLessThan.ToString(CultureInfo.InvariantCulture) +
                       ",advancedOEPUseCurrentTNSPrice: " + model.AdvancedOEPUseCurrentTNSPrice.ToString().ToLower() +
                       ",chartLastUseCurrentTNSPrice: " + model.ChartLastUseCurrentTNSPrice.ToString().ToLower() +
                       ",changeFromCloseUseTradeQuote: " + model.ChangeFromCloseUseTradeQuote.ToString().ToLower() +
                       ",tradeOrderEntrySupported: " + model.TradeOrderEntrySupported.ToString().ToLower() +
                       ",tradeOrderEntryEnabled: " + model.TradeOrderEntryEnabled.ToString().ToLower() +
                       ",plusMenuEnabled: " + model.PlusMenuEnabled.ToString().ToLower() +
                       ",buySellSyncTradeSizeEnabled: " + model.BuySellSyncTradeSizeEnabled.ToString().ToLower() +
                       ",alertsOnChartSupported: " + model.AlertsOnChartSupported.ToString().ToLower() +
                       ",alertsTestModeEnabled: " + model.AlertsTestModeEnabled.ToString().ToLower() +
                       ",totalVolumeDisplayTopRight: " + model.TotalVolumeDisplayTopRight.ToString().ToLower() +
                       ",webBasedIndicatorManagerSupported: " + model.WebBasedIndicatorManagerSupported.ToString().ToLower() +
                       ",companyProfileSupported: " + model.CompanyProfileSupported.ToString().ToLower() +
                       ",chartSettingsWorkflowSupported: " + model.ChartSettingsWorkflowSupported.ToString().ToLower() +
                       ",constantResistanceSupported: " + model.ConstantResistanceSupported.ToString().ToLower() +
                       ",isMoneyMachineRunning: " + model.IsMoneyMachineRunning.ToString().ToLower() +
                       ",moneyMachineRemoveMessage: '" + model.MoneyMachineRemoveMessage +
                       "',moneyMachineTradeWaveStopLossCanMoveLower: " + model.MoneyMachineTradeWaveStopLossCanMoveLower.ToString().ToLower() +
                       ",moneyMachineTrailingStopStopLossCanMoveLower: " + model.MoneyMachineTrailingStopStopLossCanMoveLower.ToString().ToLower() +
                       ",constantResistanceStartingOpacity: " + model.ConstantResistanceStartingOpacity.ToString(CultureInfo.InvariantCulture) +
                       ",constantResistanceViewPaddingPercent: " + model.ConstantResistanceViewPaddingPercent.ToString(CultureInfo.InvariantCulture) +
                       ",constantHoverOpacity: " + model.ConstantHoverOpacity.ToString(CultureInfo.InvariantCulture) +
                       ",constantResistancePanThreshold: " + model.ConstantResistancePanThreshold.ToString(CultureInfo.InvariantCulture) +
                       ",constantResistanceDistancePixelsThreshold: " + model.ConstantResistanceDistancePixelsThreshold.ToString(CultureInfo.InvariantCulture) +
                       ",constantResistanceChartCompressEnabled: " + model.ConstantResistanceChartCompressEnabled.ToString().ToLower() +
                       ",constantResistanceEnabled: " + model.ConstantResistanceEnabled.ToString().ToLower() +
                       ",brokerStatusSupported: " + model.BrokerStatusSupported.ToString().ToLower() +
                       ",limitBracketOrdersSupported: " + model.LimitBracketOrdersSupported.ToString().ToLower() +
                       ",oepConnectBrokerMessage: '" + model.OEPConnectBrokerMessage +
                       "',orderProfitTargetPercentDefault: " + model.OrderProfitTargetPercentDefault.ToString(CultureInfo.InvariantCulture) +
                       ",orderStopLossPercentDefault: " + model.OrderStopLossPercentDefault.ToString(CultureInfo.InvariantCulture) +
                       ",chartStylePIPSettings: " + chartStylePIPSettingsObject;
            // Closes the settings object; the PIP sub-object is written inside it under
            // chartStylePIPSettings.
            javascript += "};";
            javascript += "window.updateChartStyleData && window.updateChartStyleData(chartStyleSettingsData);";
            // Default wait flag, so the settings run once the page is loaded.
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// The message is turned into a JSON string literal, so quotes and line breaks in it are
        /// escaped; a null message is sent as "".
        /// </summary>
        public void ExecuteOrderRejectionMessage(string message) {
            var javascript = "var messageData = " + JsonConvert.SerializeObject(message ?? string.Empty) + ";";
            javascript += "window.updateOrderRejectionMessage && window.updateOrderRejectionMessage(messageData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// The notification text is sent as a single-quoted literal and passed to
        /// updateEarningNotification on the immediate path.
        /// </summary>
        public void ExecuteEarningNotificationData(string earningNotification) {
            var javascript = "var earningNotificationData = '" + earningNotification + "';";
            javascript += "window.updateEarningNotification && window.updateEarningNotification(earningNotificationData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends an integer and an earnings date. The date is written in round-trip form inside new
        /// Date(...), and the integer uses the invariant culture.
        /// </summary>
        public void ExecuteDrawEarningNotificationData(int pastEarningsDateDecimal, DateTime earningDate) {
            var javascript = "var drawEarningNotificationData = ";
            javascript += "{pastEarningsDateDecimal:" + pastEarningsDateDecimal.ToString(CultureInfo.InvariantCulture) +
              ",earningDate:new Date('" + earningDate.ToString("o") + "')";
            javascript += "};";
            javascript += "window.updateDrawEarningNotificationData && window.updateDrawEarningNotificationData(drawEarningNotificationData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends a quote summary for one symbol. Every nullable figure becomes null when absent and
        /// an invariant number otherwise, so the page can tell "no data" apart from 0.
        /// </summary>
        public void ExecuteSingleStockData(TopListDataModel topListData) {
            var javascript = "var singleStockData = ";
            // In the company name each ' becomes \' so the name stays inside its single-quoted
            // literal; for example X's Co is written as X\'s Co. A null symbol or name is sent as
            // empty text. A missing Start or End leaves new Date('') in the script.
            javascript += "{symbol:'" + (topListData.Symbol ?? string.Empty).ToString(CultureInfo.InvariantCulture) +
              "',price:" + topListData.Price.ToString(CultureInfo.InvariantCulture) +
              ",start:new Date('" + (topListData.Start.HasValue ? topListData.Start.Value.ToString("o") : string.Empty) +
              "'),end:new Date('" + (topListData.End.HasValue ? topListData.End.Value.ToString("o") : string.Empty) +
              "'),lastPrice:" + topListData.LastPrice.ToString(CultureInfo.InvariantCulture) +
              ",earningsDateUnixtime:" + (topListData.EarningsDate.HasValue ? topListData.EarningsDate.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",changesFromCloseDollar:" + (topListData.ChangeFromCloseDollars.HasValue ? topListData.ChangeFromCloseDollars.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",changesFromClosePercentage:" + (topListData.ChangeFromClosePercentage.HasValue ? topListData.ChangeFromClosePercentage.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",companyName:'" + (topListData.CompanyName?.Replace("'", "\\'") ?? string.Empty).ToString(CultureInfo.InvariantCulture) +
              "',relativeVolume:" + (topListData.RelativeVolume.HasValue ? topListData.RelativeVolume.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",totalVolume:" + (topListData.TotalVolume.HasValue ? topListData.TotalVolume.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",float:" + (topListData.Float.HasValue ? topListData.Float.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",shortFloat:" + (topListData.SFloat.HasValue ? topListData.SFloat.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",todayRange:" + (topListData.TRangeD.HasValue ? topListData.TRangeD.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",daysToCover:" + (topListData.DaysToCover.HasValue ? topListData.DaysToCover.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",earningsPerShare:" + (topListData.EarningsPerShare.HasValue ? topListData.EarningsPerShare.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",marketCap:" + (topListData.MarketCap.HasValue ? topListData.MarketCap.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",volumeToday:" + (topListData.VolumeToday.HasValue ? topListData.VolumeToday.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ", revenue:" + (topListData.Revenue.HasValue ? topListData.Revenue.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",sharesOutstanding:" + (topListData.SharesOutstanding.HasValue ? topListData.SharesOutstanding.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",cash:" + (topListData.Cash.HasValue ? topListData.Cash.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",optionsVolumeToday:" + (topListData.OptionsVolumeToday.HasValue ? topListData.OptionsVolumeToday.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",changeSinceJanuary:" + (topListData.ChangeSinceJanuary.HasValue ? topListData.ChangeSinceJanuary.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",dollarVolume:" + (topListData.DollarVolume.HasValue ? topListData.DollarVolume.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",currentDebt:" + (topListData.CurrentDebt.HasValue ? topListData.CurrentDebt.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",positionInRange:" + (topListData.PositionInRange.HasValue ? topListData.PositionInRange.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",positionIn5DayRange:" + (topListData.PositionIn5DayRange.HasValue ? topListData.PositionIn5DayRange.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",positionInYearRange:" + (topListData.PositionInYearRange.HasValue ? topListData.PositionInYearRange.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",optionsVolume:" + (topListData.OptionsVolume.HasValue ? topListData.OptionsVolume.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",callVolumeToday:" + (topListData.CallVolumeToday.HasValue ? topListData.CallVolumeToday.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",putVolumeToday:" + (topListData.PutVolumeToday.HasValue ? topListData.PutVolumeToday.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",changeLastMonth:" + (topListData.ChangeLastMonth.HasValue ? topListData.ChangeLastMonth.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",changeIn20Days:" + (topListData.ChangeIn20Days.HasValue ? topListData.ChangeIn20Days.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",changeLastWeek:" + (topListData.ChangeLastWeek.HasValue ? topListData.ChangeLastWeek.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",changeIn5Days:" + (topListData.ChangeIn5Days.HasValue ? topListData.ChangeIn5Days.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",quarterlyEarningsGrowth:" + (topListData.QuarterlyEarningsGrowth.HasValue ? topListData.QuarterlyEarningsGrowth.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",sma200:" + (topListData.SMA200.HasValue ? topListData.SMA200.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",dailyRSI:" + (topListData.DailyRSI.HasValue ? topListData.DailyRSI.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",volume1Minute:" + (topListData.Volume1Minute.HasValue ? topListData.Volume1Minute.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",volatility:" + (topListData.Volatility.HasValue ? topListData.Volatility.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",";
            // The object ends with a comma before the closing brace, which JavaScript object
            // literals accept.
            javascript += "};";
            javascript += "window.updateSingleStockData && window.updateSingleStockData(singleStockData);";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Passes the connection flag straight as a true or false argument, with no data variable.
        /// </summary>
        public void ExecuteBrokerStatus(bool isConnected) {
            var javascript = "window.updateBrokerStatus && window.updateBrokerStatus(" + isConnected.ToString().ToLower() + ");";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// The flag and the single-quoted description are passed as two arguments to
        /// updateHaltedNotification.
        /// </summary>
        public void ExecuteHaltedNotificationData(bool onNotification, string description) {
            var javascript = "window.updateHaltedNotification && window.updateHaltedNotification(" + onNotification.ToString().ToLower() + ", '" + description + "');";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends whether to show the swing-exit mark, its price level, its colour as {r,g,b} and a
        /// single-quoted tooltip.
        /// </summary>
        public void ExecuteSwingExitData(SwingExistViewModel model) {
            var javascript = "var swingExitData = ";
            javascript += "{show:" + model.Show.ToString().ToLower() +
              ",swingExit:" + model.SwingExit.ToString(CultureInfo.InvariantCulture) +
              ",swingExitColor:{r:" + model.SwingExitColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.SwingExitColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.SwingExitColor.B.ToString(CultureInfo.InvariantCulture) + "}" +
              ",tooltip:'" + model.Tooltip + "'";
            javascript += "};";
            javascript += "window.updateSwingExit && window.updateSwingExit(swingExitData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends the smart stop and target lines. The entry, stop, target, profit and loss prices
        /// and both smart levels use the invariant culture, each smart line has its own {r,g,b}
        /// colour and tooltip, and isLong tells the page which side the position is on.
        /// </summary>
        public void ExecuteSmartStopLinesData(SmartStopLinesViewModel model) {
            var javascript = "var smartStopLinesData = ";
            javascript += "{show:" + model.Show.ToString().ToLower() +
              ",isLong:" + model.IsLong.ToString().ToLower() +
              ",profitPrice:" + model.ProfitPrice.ToString(CultureInfo.InvariantCulture) +
              ",lossPrice:" + model.LossPrice.ToString(CultureInfo.InvariantCulture) +
              ",entryPrice:" + model.EntryPrice.ToString(CultureInfo.InvariantCulture) +
              ",stopPrice:" + model.StopPrice.ToString(CultureInfo.InvariantCulture) +
              ",targetPrice:" + model.TargetPrice.ToString(CultureInfo.InvariantCulture) +
              ",smartStopLevel:" + model.SmartStopLevel.ToString(CultureInfo.InvariantCulture) +
              ",smartStopTooltip:'" + model.SmartStopTooltip +
              "',smartStopColor:{r:" + model.SmartStopColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.SmartStopColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.SmartStopColor.B.ToString(CultureInfo.InvariantCulture) + "}" +
              ",smartTargetLevel:" + model.SmartTargetLevel.ToString(CultureInfo.InvariantCulture) +
              ",smartTargetColor:{r:" + model.SmartTargetColor.R.ToString(CultureInfo.InvariantCulture) + ", g:" + model.SmartTargetColor.G.ToString(CultureInfo.InvariantCulture) + ", b:" + model.SmartTargetColor.B.ToString(CultureInfo.InvariantCulture) + "}" +
              ",smartTargetTooltip:'" + model.SmartTargetTooltip + "'";
            javascript += "};";
            javascript += "window.updateSmartStopLines && window.updateSmartStopLines(smartStopLinesData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Base64
        /// </summary>
        /// <param name="base64Logo"></param>
        public void ExecuteTICompanyLogoUpdate(string base64Logo) {
            // Base64 text uses only letters, digits, '+', '/' and '=', so it sits in the
            // single-quoted literal without escaping.
            var javascript = "var tiCompanyLogoData = '" + base64Logo + "';";
            javascript += "window.updateTICompanyLogoData && window.updateTICompanyLogoData(tiCompanyLogoData);";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Sends the long and short account names with two flags saying whether all requirements
        /// are met on each side.
        /// </summary>
        public void ExecuteChartRequirementsUpdate(ChartTradeRequirementsUpdateModel model) {
            var javascript = "var chartRequirementsData = ";
            javascript += "{shortAccountName:'" + model.ShortAccountName +
              "',longAccountName:'" + model.LongAccountName +
              "',allLongRequirements:" + model.AllLongRequirements.ToString().ToLower() +
              ",allShortRequirements:" + model.AllShortRequirements.ToString().ToLower();
            javascript += "};";
            javascript += "window.updateChartRequirementsData && window.updateChartRequirementsData(chartRequirementsData);";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Unlike most trading calls in this class, this one and ExecuteAllowChartSell use the
        /// default wait flag, so they are queued until the page is loaded.
        /// </summary>
        public void ExecuteAllowChartBuy() {
            var javascript = "window.allowChartBuy && window.allowChartBuy();";
            ExecuteScriptAsync(javascript);
        }

        public void ExecuteAllowChartSell() {
            var javascript = "window.allowChartSell && window.allowChartSell();";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Sends the orders to draw. The dictionary key becomes each object's id, and the array
        /// follows the dictionary's enumeration order. The colour is {r,g,b}, prices and shares use
        /// the invariant culture, and the texts are single-quoted.
        /// </summary>
        public void ExecuteDrawTradeOrders(Dictionary<string, DrawTradeOrderViewModel> tradeOrders) {
            var javascript = "var drawTradeOrdersData = [";
            var first = true;
            foreach (var tradeOrder in tradeOrders) {
                if (!first) {
                    javascript += ",";
                }
                else {
                    first = false;
                }
                // A missing entry time becomes null; a present one becomes new Date(...) from its
                // round-trip text.
                string entryTimeValue = tradeOrder.Value.EntryTime.HasValue ? "new Date('" + tradeOrder.Value.EntryTime.Value.ToString("o") + "')" : "null";
                // isEntryOrder is nullable, so it can be true, false or null. A set value goes
                // through Nullable ToString, which gives True or False, and is then lowercased.
                javascript += "{id:'" + tradeOrder.Key +
                  "',accountName:'" + tradeOrder.Value.AccountName +
                  "',price:" + tradeOrder.Value.Price.ToString(CultureInfo.InvariantCulture) +
                  ",color:{r:" + tradeOrder.Value.Color.R.ToString(CultureInfo.InvariantCulture) + ", g:" + tradeOrder.Value.Color.G.ToString(CultureInfo.InvariantCulture) + ", b:" + tradeOrder.Value.Color.B.ToString(CultureInfo.InvariantCulture) + "}" +
                  ",entryPrice:" + tradeOrder.Value.EntryPrice.ToString(CultureInfo.InvariantCulture) +
                  ",entryTime:" + entryTimeValue +
                  ",shares:" + tradeOrder.Value.Shares.ToString(CultureInfo.InvariantCulture) +
                  ",positionInfoShares:" + tradeOrder.Value.PositionInfoShares.ToString(CultureInfo.InvariantCulture) +
                  ",allowMoving:" + tradeOrder.Value.AllowMoving.ToString().ToLower() +
                  ",isEntryOrder:" + (tradeOrder.Value.IsEntryOrder.HasValue ? tradeOrder.Value.IsEntryOrder.ToString().ToLower() : "null") +
                  ",isLong:" + tradeOrder.Value.IsLong.ToString().ToLower() +
                  ",statusText:'" + tradeOrder.Value.StatusText +
                  "',ocaGroup:'" + tradeOrder.Value.OcaGroup +
                  "',tradeType:'" + tradeOrder.Value.TradeType +
                  "',symbol:'" + tradeOrder.Value.Symbol +
                  "',stopPrice:" + tradeOrder.Value.StopPrice.ToString(CultureInfo.InvariantCulture) +
                  ",limitPrice:" + tradeOrder.Value.LimitPrice.ToString(CultureInfo.InvariantCulture) +
                  ",currentShares:" + tradeOrder.Value.CurrentShares.ToString(CultureInfo.InvariantCulture);
                javascript += "}";
            }
            javascript += "];";
            javascript += "window.updateDrawTradeOrdersData && window.updateDrawTradeOrdersData(drawTradeOrdersData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Same order layout as ExecuteDrawTradeOrders plus a source field, sent to a separate page
        /// variable and handler for orders across all symbols.
        /// </summary>
        public void ExecuteAllSymbolsTradeOrders(Dictionary<string, DrawTradeOrderViewModel> tradeOrders) {
            var javascript = "var allSymbolsTradeOrdersData = [";
            var first = true;
            foreach (var tradeOrder in tradeOrders) {
                if (!first) {
                    javascript += ",";
                }
                else {
                    first = false;
                }
                string entryTimeValue = tradeOrder.Value.EntryTime.HasValue ? "new Date('" + tradeOrder.Value.EntryTime.Value.ToString("o") + "')" : "null";
                // A missing source becomes null. A present one is written with its ToString text
                // and is not quoted.
                string source = tradeOrder.Value.TradeOrderSource.HasValue ? tradeOrder.Value.TradeOrderSource.Value.ToString() : "null";
                javascript += "{id:'" + tradeOrder.Key +
                  "',accountName:'" + tradeOrder.Value.AccountName +
                  "',price:" + tradeOrder.Value.Price.ToString(CultureInfo.InvariantCulture) +
                  ",color:{r:" + tradeOrder.Value.Color.R.ToString(CultureInfo.InvariantCulture) + ", g:" + tradeOrder.Value.Color.G.ToString(CultureInfo.InvariantCulture) + ", b:" + tradeOrder.Value.Color.B.ToString(CultureInfo.InvariantCulture) + "}" +
                  ",entryPrice:" + tradeOrder.Value.EntryPrice.ToString(CultureInfo.InvariantCulture) +
                  ",entryTime:" + entryTimeValue +
                  ",shares:" + tradeOrder.Value.Shares.ToString(CultureInfo.InvariantCulture) +
                  ",positionInfoShares:" + tradeOrder.Value.PositionInfoShares.ToString(CultureInfo.InvariantCulture) +
                  ",allowMoving:" + tradeOrder.Value.AllowMoving.ToString().ToLower() +
                  ",isEntryOrder:" + (tradeOrder.Value.IsEntryOrder.HasValue ? tradeOrder.Value.IsEntryOrder.ToString().ToLower() : "null") +
                  ",isLong:" + tradeOrder.Value.IsLong.ToString().ToLower() +
                  ",statusText:'" + tradeOrder.Value.StatusText +
                  "',ocaGroup:'" + tradeOrder.Value.OcaGroup +
                  "',tradeType:'" + tradeOrder.Value.TradeType +
                  "',symbol:'" + tradeOrder.Value.Symbol +
                  "',source:" + source +
                  ",stopPrice:" + tradeOrder.Value.StopPrice.ToString(CultureInfo.InvariantCulture) +
                  ",limitPrice:" + tradeOrder.Value.LimitPrice.ToString(CultureInfo.InvariantCulture) +
                  ",currentShares:" + tradeOrder.Value.CurrentShares.ToString(CultureInfo.InvariantCulture);
                javascript += "}";
            }
            javascript += "];";
            javascript += "window.updateAllSymbolsTradeOrdersData && window.updateAllSymbolsTradeOrdersData(allSymbolsTradeOrdersData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Same object layout as ExecuteAllSymbolsTradeOrders, including source, sent to the
        /// updateAllTradeOrdersData handler.
        /// </summary>
        public void ExecuteAllTradeOrders(Dictionary<string, DrawTradeOrderViewModel> tradeOrders) {
            var javascript = "var allTradeOrdersData = [";
            var first = true;
            foreach (var tradeOrder in tradeOrders) {
                if (!first) {
                    javascript += ",";
                }
                else {
                    first = false;
                }
                string entryTimeValue = tradeOrder.Value.EntryTime.HasValue ? "new Date('" + tradeOrder.Value.EntryTime.Value.ToString("o") + "')" : "null";
                string source = tradeOrder.Value.TradeOrderSource.HasValue ? tradeOrder.Value.TradeOrderSource.Value.ToString() : "null";
                javascript += "{id:'" + tradeOrder.Key +
                  "',accountName:'" + tradeOrder.Value.AccountName +
                  "',price:" + tradeOrder.Value.Price.ToString(CultureInfo.InvariantCulture) +
                  ",color:{r:" + tradeOrder.Value.Color.R.ToString(CultureInfo.InvariantCulture) + ", g:" + tradeOrder.Value.Color.G.ToString(CultureInfo.InvariantCulture) + ", b:" + tradeOrder.Value.Color.B.ToString(CultureInfo.InvariantCulture) + "}" +
                  ",entryPrice:" + tradeOrder.Value.EntryPrice.ToString(CultureInfo.InvariantCulture) +
                  ",entryTime:" + entryTimeValue +
                  ",shares:" + tradeOrder.Value.Shares.ToString(CultureInfo.InvariantCulture) +
                  ",positionInfoShares:" + tradeOrder.Value.PositionInfoShares.ToString(CultureInfo.InvariantCulture) +
                  ",allowMoving:" + tradeOrder.Value.AllowMoving.ToString().ToLower() +
                  ",isEntryOrder:" + (tradeOrder.Value.IsEntryOrder.HasValue ? tradeOrder.Value.IsEntryOrder.ToString().ToLower() : "null") +
                  ",isLong:" + tradeOrder.Value.IsLong.ToString().ToLower() +
                  ",statusText:'" + tradeOrder.Value.StatusText +
                  "',ocaGroup:'" + tradeOrder.Value.OcaGroup +
                  "',tradeType:'" + tradeOrder.Value.TradeType +
                  "',symbol:'" + tradeOrder.Value.Symbol +
                  "',source:" + source +
                  ",stopPrice:" + tradeOrder.Value.StopPrice.ToString(CultureInfo.InvariantCulture) +
                  ",limitPrice:" + tradeOrder.Value.LimitPrice.ToString(CultureInfo.InvariantCulture) +
                  ",currentShares:" + tradeOrder.Value.CurrentShares.ToString(CultureInfo.InvariantCulture);
                javascript += "}";
            }
            javascript += "];";
            javascript += "window.updateAllTradeOrdersData && window.updateAllTradeOrdersData(allTradeOrdersData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends execution markers. Each one carries the trade accounts it belongs to, its
        /// execution ids, a template-literal tooltip and its x/y position, which is the exact entry
        /// X and the average price.
        /// </summary>
        public void ExecuteDrawOrderExecution(List<DrawOrderExecutionViewModel> drawOrderExutions) {
            // The account details come from GuiEnvironment's shared chart trade accounts, read
            // once before the loop.
            var accounts = GuiEnvironment.ChartTradeAccounts;
            var javascript = "var drawOrderExecutionsData = [";
            var first = true;
            foreach (var item in drawOrderExutions) {
                var firstEntry = true;
                var accountIds = "[";
                // Keeps the shared accounts whose Name matches one of the execution's account
                // names through EqualsIgnoreCase. A name with no shared account adds nothing, and
                // the array follows the order of the shared account list, not the item's order.
                var filteredAccounts = accounts.Where(x => item.Accounts.Any(y => y.EqualsIgnoreCase(x.Name)));
                foreach (var account in filteredAccounts) {
                    if (!firstEntry) {
                        accountIds += ",";
                    }
                    else {
                        firstEntry = false;
                    }
                    // Each account object has the numeric user account id, the privacy flag, the
                    // private name and the name, matching the objects sent by
                    // ExecuteTradeAccounts.
                    accountIds += "{" +
                      string.Format("id:{0},", account.UserAccountId) +
                      "enablePrivacy:" + account.EnablePrivacy.ToString().ToLower() +
                      ",privateName:'" + account.PrivateName +
                      "',name:'" + account.Name +
                      "'";
                    accountIds += "}";
                }
                accountIds += "]";
                // The same flag is reset and reused so the execution-id array also starts without
                // a leading comma.
                firstEntry = true;
                var executionIdsList = "[";
                foreach (var tempImage in item.ExecutionIds) {
                    if (!firstEntry) {
                        executionIdsList += ",";
                    }
                    else {
                        firstEntry = false;
                    }
                    // Each execution id is written as a single-quoted string, so ids go to the
                    // page as text even if they look numeric.
                    executionIdsList += "'" + tempImage + "'";
                }
                executionIdsList += "]";


                if (!first) {
                    javascript += ",";
                }
                else {
                    first = false;
                }
                // The tooltip goes in a backtick template literal, which may span lines; CRLF
                // pairs are first turned into LF, so the page sees \n line breaks. The image name
                // and symbol are single-quoted.
                javascript += "{tooltip:`" + item.Tooltip.Replace("\r\n", "\n") +
                  "`,imageAnnotationName:'" + item.Image +
                  "',symbol:'" + item.Symbol +
                  "',accounts:" + accountIds +
                  ",executionIds:" + executionIdsList +
                  ",x:" + item.ExactEntryX.ToString(CultureInfo.InvariantCulture) +
                  ",y:" + item.AveragePrice.ToString(CultureInfo.InvariantCulture);
                javascript += "}";
            }
            javascript += "];";
            javascript += "window.updateDrawOrderExecutionData && window.updateDrawOrderExecutionData(drawOrderExecutionsData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends the price-level alerts: id, price, image annotation name, a single-quoted tooltip
        /// and an {r,g,b} colour.
        /// </summary>
        public void ExecuteLimitAlertUpdate(List<LimitAlertViewModel> limitAlerts) {
            var javascript = "var limitAlertsData = [";
            bool first = true;
            foreach (var limitAlert in limitAlerts) {
                if (!first) {
                    javascript += ",";
                }
                else {
                    first = false;
                }
                javascript += "{id:'" + limitAlert.Id +
                  "',price:" + limitAlert.Price.ToString(CultureInfo.InvariantCulture) +
                  ",imageAnnotationName:'" + limitAlert.ImageAnnotationName +
                  "',tooltip:'" + limitAlert.Tooltip +
                  "',color:{r:" + limitAlert.Color.R.ToString(CultureInfo.InvariantCulture) + ", g:" + limitAlert.Color.G.ToString(CultureInfo.InvariantCulture) + ", b:" + limitAlert.Color.B.ToString(CultureInfo.InvariantCulture) + "}";
                javascript += "}";
            }
            javascript += "];";
            javascript += "window.updateLimitAlertsData && window.updateLimitAlertsData(limitAlertsData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends one alert image. The tooltip uses a template literal with CRLF turned into LF, a
        /// missing xValue is null, and up is a lowercased flag.
        /// </summary>
        public void ExecuteLimitAlertImageData(LimitAlertImageViewModel model) {
            var javascript = "var limitAlertImageData = ";
            javascript += "{tooltip:`" + model.Tooltip.Replace("\r\n", "\n") +
              "`,xValue:" + (model.XValue.HasValue ? model.XValue.Value.ToString(CultureInfo.InvariantCulture) : "null") +
              ",up:" + model.Up.ToString().ToLower();
            javascript += "};";
            javascript += "window.updateLimitAlertImageData && window.updateLimitAlertImageData(limitAlertImageData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends the heart status tooltip in a template literal, with the liked flag as a
        /// JavaScript boolean.
        /// </summary>
        public void ExecuteHeartStatusData(string tooltip, bool isLiked) {
            var javascript = "var heartStatusData = ";
            javascript += "{tooltip:`" + tooltip.Replace("\r\n", "\n") +
                "`,isLiked:" + isLiked.ToString().ToLower();
            javascript += "};";
            javascript += "window.updateHeartStatusData && window.updateHeartStatusData(heartStatusData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Only the number itself is sent; for example, 12.5 gives var lastPriceData = 12.5;
        /// whatever the current culture.
        /// </summary>
        public void ExecuteUpdateLastPriceData(double price) {
            var javascript = "var lastPriceData = " + price.ToString(CultureInfo.InvariantCulture) + ";";
            javascript += "window.updateLastPriceData && window.updateLastPriceData(lastPriceData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Default wait flag, so the minimise state is queued until the page is loaded.
        /// </summary>
        public void ExecuteWindowMinimizeUpdate(bool isChartsMinimized) {
            var javascript = "window.windowMinimizeUpdate && window.windowMinimizeUpdate(" + isChartsMinimized.ToString().ToLower() + ");";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Asks the page to focus its symbol lookup; it waits for page load like the default calls.
        /// </summary>
        public void FocusSymbolLookupRequest() {
            var javascript = "window.focusSymbolLookupRequest && window.focusSymbolLookupRequest();";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Sends trade price annotations. Each nullable number is cast to double and printed with
        /// the invariant culture, and an absent one becomes null. The colour is {r,g,b}, and the
        /// name and label are single-quoted.
        /// </summary>
        public void ExecuteDrawTradePriceAnnotations(List<DrawTradePriceAnnotationViewModel> annotations) {
            var javascript = "var drawTradePriceAnnotationsData = [";
            bool isFirst = true;
            foreach (var annotation in annotations) {
                if (!isFirst) {
                    javascript += ",";
                }
                else {
                    isFirst = false;
                }
                javascript += "{name:'" + annotation.Name + "',label:'" + annotation.Label + "',x:" + annotation.X.ToString(CultureInfo.InvariantCulture) + ",y:" + annotation.Y.ToString(CultureInfo.InvariantCulture) + ",isLong:" + annotation.IsLong.ToString().ToLower() + ",reward:" + (annotation.Reward.HasValue ? ((double)annotation.Reward).ToString(CultureInfo.InvariantCulture) : "null") + ",risk:" + (annotation.Risk.HasValue ? ((double)annotation.Risk).ToString(CultureInfo.InvariantCulture) : "null") + ",stopPrice:" + (annotation.StopPrice.HasValue ? ((double)annotation.StopPrice).ToString(CultureInfo.InvariantCulture) : "null") + ",targetPrice:" + (annotation.TargetPrice.HasValue ? ((double)annotation.TargetPrice).ToString(CultureInfo.InvariantCulture) : "null") + ",exitStartTimeT:" + (annotation.ExitStartTimeT.HasValue ? ((double)annotation.ExitStartTimeT).ToString(CultureInfo.InvariantCulture) : "null") + ",startTimeT:" + (annotation.StartTimeT.HasValue ? ((double)annotation.StartTimeT).ToString(CultureInfo.InvariantCulture) : "null") + ",color:{r:" + annotation.Color.R.ToString(CultureInfo.InvariantCulture) + ", g:" + annotation.Color.G.ToString(CultureInfo.InvariantCulture) + ", b:" + annotation.Color.B.ToString(CultureInfo.InvariantCulture) + "}";
                javascript += "}";
            }
            javascript += "];";
            javascript += "window.updateDrawTradePriceAnnotations && window.updateDrawTradePriceAnnotations(drawTradePriceAnnotationsData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends the trade accounts. The id is written through string.Format, followed by the
        /// privacy flag, the private name and the name.
        /// </summary>
        public void ExecuteTradeAccounts(BindingListWithRemoving<ChartTradeAccount> accounts) {
            var javascript = "var tradeAccountsData = [";
            var first = true;
            foreach (var chartTradeAccount in accounts) {
                if (!first) {
                    javascript += ",";
                }
                else {
                    first = false;
                }
                javascript += "{" + 
                  string.Format("id:{0},", chartTradeAccount.UserAccountId) +
                  "enablePrivacy:" + chartTradeAccount.EnablePrivacy.ToString().ToLower() +
                  ",privateName:'" + chartTradeAccount.PrivateName +
                  "',name:'" + chartTradeAccount.Name +
                  "'";
                javascript += "}";
            }
            javascript += "];";
            javascript += "window.updateTradeAccounts && window.updateTradeAccounts(tradeAccountsData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Each dictionary pair becomes {name,value}. The key is the single-quoted name and the
        /// bool is lowercased, in the dictionary's enumeration order.
        /// </summary>
        public void ExecuteAuthorizations(Dictionary<string, bool> authorizations) {
            var javascript = "var authorizationsData = [";
            var first = true;
            foreach (var authorization in authorizations) {
                if (!first) {
                    javascript += ",";
                }
                else {
                    first = false;
                }
                javascript += "{name:'" + authorization.Key +
                  "',value:" + authorization.Value.ToString().ToLower();
                javascript += "}";
            }
            javascript += "];";
            javascript += "window.updateAuthorizations && window.updateAuthorizations(authorizationsData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// The account name is passed directly as a single-quoted argument on the immediate path.
        /// </summary>
        public void ExecuteLastTradeAccount(string account) {
            var javascript = "window.updateLastTradeAccount && window.updateLastTradeAccount('" + account + "');";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Adds a temporary stop loss on the page. The stop type is sent as its enum integer, and
        /// the optional min/max price and entry time become null when absent. The verbatim string
        /// keeps its line breaks and indentation, which JavaScript treats as whitespace inside the
        /// object literal.
        /// </summary>
        public void ExecuteAddTemporaryStopLoss(string account, string symbol, double price, MoneyMachineChartPositionStopType? stopType, double? minMaxStopPrice, DateTime? entryTime) {
            var stopTypeValue = stopType.HasValue ? ((int)stopType.Value).ToString(CultureInfo.InvariantCulture) : "null";
            var minMaxStopPriceValue = minMaxStopPrice.HasValue ? ((double)minMaxStopPrice.Value).ToString(CultureInfo.InvariantCulture) : "null";
            var entryTimeValue = entryTime.HasValue ? "new Date('" + entryTime.Value.ToString("o") + "')" : "null";
            var javascript = @"window.addTemporaryStopLoss && window.addTemporaryStopLoss({
                accountName: '" + account + @"',
                symbol: '" + symbol + @"',
                price: " + price.ToString(CultureInfo.InvariantCulture) + @",
                stopType: " + stopTypeValue + @",
                minMaxStopPrice: " + minMaxStopPriceValue + @",
                entryTime: " + entryTimeValue + @"
            });";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Removes the temporary stop loss for one account, sent as the accountName of an object
        /// argument.
        /// </summary>
        public void ExecuteRemoveTemporaryStopLoss(string account) {
            var javascript = "window.removeTemporaryStopLoss && window.removeTemporaryStopLoss({accountName: '" + account + "'});";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends the holiday list together with the market schedule constants in one call, so the
        /// page gets both at once.
        /// </summary>
        public void ExecuteHolidays(List<Holiday> holidays) {
            var javascript = "var holidayData = [";
            bool isFirst = true;
            foreach (var holiday in holidays) {
                if (!isFirst) {
                    javascript += ",";
                }
                else {
                    isFirst = false;
                }
                // Each holiday date is converted to the market time zone before formatting. The
                // country is the enum member name; Enum.GetName returns null for a value with no
                // member, and concatenating null adds nothing. halfDay and closed are lowercased
                // flags.
                javascript += "{date:new Date('" + GuiEnvironment.ToMarketTimeZone(holiday.Day).ToString("o") +
                    "'),country:'" + Enum.GetName(typeof(HolidayCountry), holiday.Country) +
                    "',halfDay:" + holiday.HalfDay.ToString().ToLower() +
                    ",closed:" + holiday.Closed.ToString().ToLower();
                javascript += "}";
            }
            javascript += "];";
            // The schedule comes from static MarketHoursSettingsModel values, so the page gets the
            // market name and the minutes until open, the full-day and half-day open lengths, and
            // the pre- and post-market lengths.
            javascript += "var marketSchedule = {" +
              "market: '" + MarketHoursSettingsModel.MARKET +
              "',minutesUntilOpen: " + MarketHoursSettingsModel.MINUTES_UNTIL_MARKET_OPEN.ToString(CultureInfo.InvariantCulture) +
              ",fullDayOpenMinutes: " + MarketHoursSettingsModel.MARKET_OPEN_MINUTES_FULL_DAY.ToString(CultureInfo.InvariantCulture) +
              ",halfDayOpenMinutes: " + MarketHoursSettingsModel.MARKET_OPEN_MINUTES_HALF_DAY.ToString(CultureInfo.InvariantCulture) +
              ",preMarketMinutes: " + MarketHoursSettingsModel.PRE_MARKET_MINUTES.ToString(CultureInfo.InvariantCulture) +
              ",postMarketMinutes: " + MarketHoursSettingsModel.POST_MARKET_MINUTES.ToString(CultureInfo.InvariantCulture) +
              "};";
            javascript += "window.updateHolidaysAndMarketSchedules && window.updateHolidaysAndMarketSchedules(holidayData, marketSchedule);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends column descriptions for streaming alerts. The names, codes, units, format and size
        /// hint are single-quoted, widths use the invariant culture, and the flags are lowercased.
        /// </summary>
        public void ExecuteStreamingAlertsColumns(IList<ColumnInfo> columns) {
            var javascript = "var streamingAlertsColumnsData = [";
            var first = true;
            foreach (var column in columns) {
                if (!first) {
                    javascript += ",";
                }
                else {
                    first = false;
                }
                javascript += "{" +
                    "wireName:'" + column.WireName +
                    "',internalCode:'" + column.InternalCode +
                    "',description:'" + column.Description +
                    "',units:'" + column.Units +
                    "',format:'" + column.Format +
                    "',preferredWidth:" + column.PreferredWidth.ToString(CultureInfo.InvariantCulture) +
                    ",wrapMode:" + column.WrapMode.ToString().ToLower() +
                    ",sizeHint:'" + column.SizeHint +
                    "',defaultVisible:" + column.DefaultVisible.ToString().ToLower() +
                    ",realTimeUpdates:" + column.RealTimeUpdates.ToString().ToLower() +
                    ",hideProfitDigits:" + column.HideProfitDigits.ToString().ToLower() +
                    ",minimumWidth:" + column.MinimumWidth.ToString(CultureInfo.InvariantCulture) +
                    ",maximumWidth:" + column.MaximumWidth.ToString(CultureInfo.InvariantCulture);
                javascript += "}";
            }
            javascript += "];";
            javascript += "window.updateStreamingAlertsColumns && window.updateStreamingAlertsColumns(streamingAlertsColumnsData);";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Sends alert rows. Each row becomes an object whose keys are the row's own field names.
        /// When the row has an alert type, its PNG icon as a data URI and its friendly name are
        /// added.
        /// </summary>
        public void ExecuteStreamingAlertsData(List<RowData> data, ImageCacheManager imageCacheManager, GeneralInfo generalInfo) {
            var javascript = "var streamingAlertsData = [";
            var first = true;
            foreach (var item in data) {
                if (!first) {
                    javascript += ",";
                }
                else {
                    first = false;
                }
                javascript += "{";
                int fieldsAdded = 0;
                // The field names are written as bare object keys, so they have to be valid
                // JavaScript identifiers for the object literal to parse.
                foreach (var field in item.Data) {
                    var fieldName = field.Key.ToString();
                    // Fields whose key has no value are skipped before the comma logic, so they
                    // add neither a key nor a separator.
                    if (fieldName.DoesNotHaveValue()) {
                        continue;
                    }
                    if (fieldsAdded > 0) {
                        javascript += ",";
                    }
                    // Strings go through JsonConvert, giving escaped double-quoted literals. Ints
                    // and doubles use the invariant culture, and bools become true or false.
                    if (field.Value is string) {
                        javascript += string.Format("{0}:{1}", fieldName, JsonConvert.SerializeObject((string)field.Value));
                    }
                    else if (field.Value is int) {
                        int tempValue = (int)field.Value;
                        javascript += fieldName + ":" + tempValue.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (field.Value is double) {
                        double tempValue = (double)field.Value;
                        javascript += fieldName + ":" + tempValue.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (field.Value is bool) {
                        bool tempValue = (bool)field.Value;
                        javascript += fieldName + ":" + tempValue.ToString(CultureInfo.InvariantCulture).ToLower();
                    }

                    fieldsAdded++;
                }

                // The alert type is read from the row through CommonAlertFields, with "" as the
                // default; an empty result means the row gets no image or friendly name.
                var alertType = CommonAlertFields.GetAlertType(item, "");
                if (!string.IsNullOrEmpty(alertType)) {
                    var image = imageCacheManager.GetAlert(alertType, false);
                    var friendlyName = generalInfo.GetAlertName(alertType);
                    var imageValue = string.Empty;
                    // The icon is saved as PNG into memory, base64-encoded and prefixed to form a
                    // data:image/png URI. Any failure in this block is swallowed, which leaves
                    // image as an empty string, but the key is still written.
                    try {
                        if (image != null) {
                            using (var stream = new MemoryStream()) {
                                image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                                imageValue = Convert.ToBase64String(stream.GetBuffer());
                            }
                            imageValue = "data:image/png;base64," + imageValue;
                        }
                    }
                    catch {
                    }
                    // The comma goes in only when earlier fields were written, so a row with no
                    // usable fields starts straight with image.
                    if (fieldsAdded > 0) {
                        javascript += ",";
                    }
                    javascript += "image:'" + imageValue + "',";
                    javascript += "friendlyName:'" + friendlyName + "'";
                }

                javascript += "}";
            }
            javascript += "];";
            javascript += "window.updateStreamingAlertsData && window.updateStreamingAlertsData(streamingAlertsData);";
            ExecuteScriptAsync(javascript);
        }

        /// <summary>
        /// Sends support and resistance lines. The From and To times become new Date(...) or null,
        /// and the flag, symbol, code and price follow.
        /// </summary>
        public void ExecuteSupportResistanceLinesData(List<SupportResistanceLineViewModel> data) {
            var javascript = "var supportResistanceLinesData = [";
            var first = true;
            foreach (var item in data) {
                if (!first) {
                    javascript += ",";
                }
                else {
                    first = false;
                }
                var fromValue = item.From.HasValue ? "new Date('" + item.From.Value.ToString("o") + "')" : "null";
                var toValue = item.To.HasValue ? "new Date('" + item.To.Value.ToString("o") + "')" : "null";
                javascript += "{" +
                  "isSupport:" + item.IsSupport.ToString().ToLower() +
                  ",symbol:'" + item.Symbol +
                  "',code:'" + item.Code +
                  "',from:" + fromValue +
                  ",to:" + toValue +
                  ",price:" + item.Price.ToString(CultureInfo.InvariantCulture);
                javascript += "}";
            }

            javascript += "];";
            javascript += "window.updateSupportResistanceLines && window.updateSupportResistanceLines(supportResistanceLinesData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Uses the same page variable name as ExecuteSupportResistanceLinesData but adds count and
        /// calls a different handler, updateNextSupportResistanceLines.
        /// </summary>
        public void ExecuteNextSupportResistanceLinesData(List<SupportResistanceLineViewModel> data) {
            var javascript = "var supportResistanceLinesData = [";
            var first = true;
            foreach (var item in data) {
                if (!first) {
                    javascript += ",";
                }
                else {
                    first = false;
                }
                var fromValue = item.From.HasValue ? "new Date('" + item.From.Value.ToString("o") + "')" : "null";
                var toValue = item.To.HasValue ? "new Date('" + item.To.Value.ToString("o") + "')" : "null";
                javascript += "{" +
                  "symbol:'" + item.Symbol +
                  "',code:'" + item.Code +
                  "',isSupport:" + item.IsSupport.ToString().ToLower() +
                  ",from:" + fromValue +
                  ",to:" + toValue +
                  ",count:" + item.Count.ToString(CultureInfo.InvariantCulture) +
                  ",price:" + item.Price.ToString(CultureInfo.InvariantCulture);
                javascript += "}";
            }

            javascript += "];";
            javascript += "window.updateNextSupportResistanceLines && window.updateNextSupportResistanceLines(supportResistanceLinesData);";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Sends a main-chart tick and a PnP tick in one script, so both page updates come from a
        /// single script call. Either model may be null, and its part is then left out.
        /// </summary>
        public void ExecuteChartUpdateRealTimeTradeAndPnP(UpdateRealTimeTradeDataViewModel updateModel, UpdateRealTimeTradeDataViewModel pnpUpdateModel) {
            // Starts with room for 1200 characters; the builder grows by itself if both parts
            // together need more.
            var sb = new System.Text.StringBuilder(1200);
            // The main-chart part uses the same keys as ExecuteChartUpdateRealTimeTrade but does
            // not clear its variable afterwards.
            if (updateModel != null) {
                sb.Append("var updateRealTimeTradeData = {")
                  .Append("shouldCreateNewBar:").Append(updateModel.ShouldCreateNewBar.ToString().ToLower()).Append(',')
                  .Append("high:").Append(updateModel.High.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append("low:").Append(updateModel.Low.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append("open:").Append(updateModel.Open.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append("close:").Append(updateModel.Close.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append("symbol:'").Append(updateModel.Symbol).Append("',")
                  .Append("start:new Date('").Append(updateModel.Start.ToString("o")).Append("'),")
                  .Append("startMarketTimeZone:new Date('").Append(GuiEnvironment.ToMarketTimeZone(updateModel.Start).ToString("o")).Append("'),")
                  .Append("end:new Date('").Append(updateModel.End.ToString("o")).Append("'),")
                  .Append("startTimeT:").Append(updateModel.StartTimeT.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append("endTimeT:").Append(updateModel.EndTimeT.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append("xValue:").Append(updateModel.XValue.ToString(CultureInfo.InvariantCulture))
                  .Append("};")
                  .Append("window.updateRealtimeData && window.updateRealtimeData(updateRealTimeTradeData);");
            }
            // The PnP part adds the pre- and post-market flags judged from Start, as
            // ExecuteChartPnPUpdateRealTimeTrade does.
            if (pnpUpdateModel != null) {
                sb.Append("var updatePnPRealTimeTradeData = {")
                  .Append("shouldCreateNewBar:").Append(pnpUpdateModel.ShouldCreateNewBar.ToString().ToLower()).Append(',')
                  .Append("high:").Append(pnpUpdateModel.High.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append("low:").Append(pnpUpdateModel.Low.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append("open:").Append(pnpUpdateModel.Open.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append("close:").Append(pnpUpdateModel.Close.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append("symbol:'").Append(pnpUpdateModel.Symbol).Append("',")
                  .Append("start:new Date('").Append(pnpUpdateModel.Start.ToString("o")).Append("'),")
                  .Append("startMarketTimeZone:new Date('").Append(GuiEnvironment.ToMarketTimeZone(pnpUpdateModel.Start).ToString("o")).Append("'),")
                  .Append("end:new Date('").Append(pnpUpdateModel.End.ToString("o")).Append("'),")
                  .Append("isPreMarket:").Append(GuiEnvironment.IsPreMarket(pnpUpdateModel.Start).ToString().ToLower()).Append(',')
                  .Append("isPostMarket:").Append(GuiEnvironment.IsPostMarket(pnpUpdateModel.Start).ToString().ToLower()).Append(',')
                  .Append("startTimeT:").Append(pnpUpdateModel.StartTimeT.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append("endTimeT:").Append(pnpUpdateModel.EndTimeT.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append("xValue:").Append(pnpUpdateModel.XValue.ToString(CultureInfo.InvariantCulture))
                  .Append("};")
                  .Append("window.updatePnPRealtimeData && window.updatePnPRealtimeData(updatePnPRealTimeTradeData);");
            }
            // With both models null the builder stays empty, and the empty script is still handed
            // on.
            ExecuteScriptAsync(sb.ToString(), false);
        }

        /// <summary>
        /// Sends one bid/ask snapshot. The prices, sizes, participant counts and changes use the
        /// invariant culture, the trade and quote times go into new Date(...), and the symbol is
        /// single-quoted.
        /// </summary>
        public void ExecuteChartUpdateBidAsk(TradeQuote tradeQuote) {
            var javascript = "var updateBidAskData = {bid:" + tradeQuote.Bid.ToString(CultureInfo.InvariantCulture) +
              ",ask:" + tradeQuote.Ask.ToString(CultureInfo.InvariantCulture) +
              ",bidSize:" + tradeQuote.BidSize.ToString(CultureInfo.InvariantCulture) +
              ",askSize:" + tradeQuote.AskSize.ToString(CultureInfo.InvariantCulture) +
              ",tradePrice:" + tradeQuote.TradePrice.ToString(CultureInfo.InvariantCulture) +
              ",tradeSize:" + tradeQuote.TradeSize.ToString(CultureInfo.InvariantCulture) +
              ",bidParticipantCount:" + tradeQuote.BidParticipantCount.ToString(CultureInfo.InvariantCulture) +
              ",askParticipantCount:" + tradeQuote.AskParticipantCount.ToString(CultureInfo.InvariantCulture) +
              ",bidParticipantSize:" + tradeQuote.BidParticipantSize.ToString(CultureInfo.InvariantCulture) +
              ",askParticipantSize:" + tradeQuote.AskParticipantSize.ToString(CultureInfo.InvariantCulture) +
              ",dollarChange:" + tradeQuote.DollarChange.ToString(CultureInfo.InvariantCulture) +
              ",percentChange:" + tradeQuote.PercentChange.ToString(CultureInfo.InvariantCulture) +
              ",tradeTime:new Date('" + tradeQuote.TradeTime.ToString("o") +
              "'),quoteTime:new Date('" + tradeQuote.QuoteTime.ToString("o") +
              "'),symbol:'" + tradeQuote.Symbol + "'};";
            javascript += "window.updateBidAsk && window.updateBidAsk(updateBidAskData); updateBidAskData = null;";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Tells the page to cancel an immediate trade execution, on the immediate path when the
        /// browser is ready.
        /// </summary>
        public void ExecuteCancelExecuteTradeImmediately() {
            var javascript = "window.cancelExecuteTradeImmediately && window.cancelExecuteTradeImmediately();";
            ExecuteScriptAsync(javascript, false);
        }

        /// <summary>
        /// Routes every script built above. A null or disposed browser drops the script quietly.
        /// With the wait flag set, or when the browser cannot run JavaScript in the main frame yet,
        /// the script is queued to run once the page has loaded. Otherwise it runs at once from a
        /// thread-pool task. Exceptions are written to the console and never reach the caller.
        /// </summary>
        private void ExecuteScriptAsync(string script, bool waitForJSChartActive = true) {
            try {
                if (_browser == null || _browser.IsDisposed) {
                    return;
                }
                // Example: a 10-second update passes false, but if the browser is still
                // initialising, the script takes the queued path anyway, so it is not dropped.
                if (waitForJSChartActive || !_browser.IsBrowserInitialized || !_browser.CanExecuteJavascriptInMainFrame) {
                    // Hands the script to CefSharp's page-load helper with the one-time flag set
                    // to true.
                    _browser.ExecuteScriptAsyncWhenPageLoaded(script, true);
                }
                else {
                    // The checks are repeated inside the task because the browser may have been
                    // disposed or lost its main frame between scheduling and running.
                    Task.Run(() => {
                        try {
                            if (_browser != null && !_browser.IsDisposed && _browser.CanExecuteJavascriptInMainFrame) {
                                _browser.ExecuteScriptAsync(script);
                            }
                        }
                        catch(Exception e) {
                            // Errors raised while sending on the task are only written to the
                            // console; the caller has already returned.
                            Console.WriteLine(e.ToString());
                        }
                    });
                }
            }
            catch (Exception e) {
                // Errors from the checks or from queuing are also caught here and written to the
                // console.
                Console.WriteLine(e.ToString());
            }

        }

        /// <summary>
        /// Writes an indicator's points as an array of {value,color,xValue} objects. The value and
        /// xValue use the invariant culture, and the colour is single-quoted text. An empty list
        /// gives [].
        /// </summary>
        private string GetIndicatorPointJavaScriptObject(List<IndicatorPointViewModel> points) {
            bool isFirst = true;
            var javascript = "[";
            foreach (var point in points) {
                if (!isFirst) {
                    javascript += ",";
                }
                else {
                    isFirst = false;
                }
                javascript += "{value:" + point.Value.ToString(CultureInfo.InvariantCulture) + ",color:'" + point.Color + "',xValue:" + point.XValue.ToString(CultureInfo.InvariantCulture);
                javascript += "}";
            }
            javascript += "]";
            return javascript;
        }

        /// <summary>
        /// Writes child indicators and calls itself for each child's own ChildIndicators, so any
        /// depth of nesting is written; the recursion stops at an empty list. Child objects carry
        /// no chartAreaName or opacity, unlike the top-level indicator objects.
        /// </summary>
        private string GetChildIndicatorsJavaScriptObject(List<IndicatorDataViewModel> indicators) {
            bool isFirst = true;
            var javascript = "[";
            foreach (var indicator in indicators) {
                if (!isFirst) {
                    javascript += ",";
                }
                else {
                    isFirst = false;
                }
                // Each child writes its points through the point helper before its colour and
                // type, then its own children through the recursive call.
                javascript += "{id:'" + indicator.Id +
                  "',name:'" + indicator.Name +
                  "',abbreviatedName:'" + indicator.AbbreviatedName +
                  "',points:" + GetIndicatorPointJavaScriptObject(indicator.Points) +
                  ",color:'" + indicator.Color +
                  "',colorType:" + ((int)indicator.ColorType).ToString(CultureInfo.InvariantCulture) +
                  ",childIndicators:" + GetChildIndicatorsJavaScriptObject(indicator.ChildIndicators);
                javascript += "}";
            }
            javascript += "]";
            return javascript;
        }

        #endregion
    }

}
