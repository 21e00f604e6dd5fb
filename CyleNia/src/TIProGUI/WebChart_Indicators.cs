using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using CefSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;

using CyleNia.MiscSupport;
using static CyleNia.TIProGUI.Charts;
using System.Collections.Concurrent;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;
using System.Management;
using Facebook;
using System.Security.Cryptography;
using System.Net.Http;
using System.Security.Principal;
namespace CyleNia.TIProGUI
{
    public class EmaCloudIndicator
    {
        public EMACloudSettings Settings { get; set; }
        /// <summary>
        /// True only when there is at least one active fast/slow pair to draw.
        /// </summary>
        public bool ShouldDisplay => Settings != null && Settings.ActiveItems != null && Settings.ActiveItems.Count > 0;
        
        public void SetEmaCloudSettings(EMACloudSettings emaCloudSettings) {
            Settings = emaCloudSettings;
        }

        public List<IndicatorDataViewModel> GenerateEmaCloudIndicatorViewModels() {
            var toReturn = new List<IndicatorDataViewModel>();
            // A null Settings yields an empty list, but non-null Settings with a null ActiveItems
            // throws below.
            if (Settings == null) return toReturn;
            for (int i = 0; i < Settings.ActiveItems.Count; i++) {
                EMACloudSetting item = Settings.ActiveItems[i];
                // Name and ReferenceName use the position in ActiveItems, not any id of the
                // setting, giving "EMACLOUD_0", "EMACLOUD_1" and so on; AbbreviatedName adds the
                // periods, for example "EMACLOUD_0,8-21".
                IndicatorDataViewModel model = new IndicatorDataViewModel {
                    Name = "EMACLOUD_" + i.ToString(),
                    AbbreviatedName = "EMACLOUD_" + i.ToString() + "," + item.Fast.ToString() + "-" + item.Slow.ToString(),
                    ReferenceName = "EMACLOUD_" + i.ToString(),
                    ChartAreaName = "MainChartArea",
                    Color = item.UpColor,
                    Opacity = item.Opacity,
                    ChildIndicators = new List<IndicatorDataViewModel>() {
                        new IndicatorDataViewModel {
                            Name = "EMACLOUD_" + i.ToString() + "_CHILD_1",
                            AbbreviatedName = "EMACLOUD_" + i.ToString() + "_CHILD_1",
                            ReferenceName = "EMACLOUD_" + i.ToString() + "_CHILD_1",
                            Color = item.DownColor
                        }
                    }
                };
                toReturn.Add(model);
            }
            return toReturn;
        }

        public void SetEmaCloudDataPoints(int chartIndex, List<IndicatorDataViewModel> webChartIndicatorDataPoints, RowData rowData) {
            // Settings and Settings.ActiveItems must be non-null here; unlike
            // GenerateEmaCloudIndicatorViewModels there is no null check, so callers should test
            // ShouldDisplay first.
            for (int i = 0; i < Settings.ActiveItems.Count; i++) {
                EMACloudSetting item = Settings.ActiveItems[i];
                // Lookup relies on the names built in GenerateEmaCloudIndicatorViewModels: the
                // i-th active item matches only the model whose ReferenceName is "EMACLOUD_" + i,
                // so reordering ActiveItems between the two calls pairs data with the wrong
                // series.
                IndicatorDataViewModel webChartIndicatorDataPoint = webChartIndicatorDataPoints.FirstOrDefault(x => x.ReferenceName == "EMACLOUD_" + i.ToString());
                if (webChartIndicatorDataPoint != null) {
                    // A missing fast or slow value becomes NaN rather than being skipped, so every
                    // chart index still gets a point and the parent and child series stay the same
                    // length.
                    double val1 = rowData.GetAsDouble(item.GetFastReferenceName(), double.NaN);
                    double val2 = rowData.GetAsDouble(item.GetSlowReferenceName(), double.NaN);
                    webChartIndicatorDataPoint.Points.Add(new IndicatorPointViewModel { XValue = chartIndex, Value = val1 });
                    // The child series holds the slow line; the guard keeps a model without
                    // children from throwing, in which case only the fast line is plotted.
                    if (webChartIndicatorDataPoint.ChildIndicators.Count > 0) {
                        webChartIndicatorDataPoint.ChildIndicators[0].Points.Add(new IndicatorPointViewModel { XValue = chartIndex, Value = val2 });
                    }
                }
            }
        }

        public void SetEmaCloudDataPoints(List<IndicatorDataViewModel> webChartIndicatorDataPoints, List<TIDataPoint> tiDataPoints) {
            for (int i = 0; i < Settings.ActiveItems.Count; i++) {
                EMACloudSetting item = Settings.ActiveItems[i];
                IndicatorDataViewModel webChartIndicatorDataPoint = webChartIndicatorDataPoints.FirstOrDefault(x => x.ReferenceName == "EMACLOUD_" + i.ToString());
                if (webChartIndicatorDataPoint != null) {
                    // Each matched model receives one point per TIDataPoint, appended after any
                    // points already present, so calling this twice for the same data duplicates
                    // every point.
                    foreach (var tiDataPoint in tiDataPoints) {
                        double val1 = tiDataPoint.RowData.GetAsDouble(item.GetFastReferenceName(), double.NaN);
                        double val2 = tiDataPoint.RowData.GetAsDouble(item.GetSlowReferenceName(), double.NaN);
                        webChartIndicatorDataPoint.Points.Add(new IndicatorPointViewModel { XValue = tiDataPoint.XValue, Value = val1 });
                        if (webChartIndicatorDataPoint.ChildIndicators.Count > 0) {
                            webChartIndicatorDataPoint.ChildIndicators[0].Points.Add(new IndicatorPointViewModel { XValue = tiDataPoint.XValue, Value = val2 });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends each fast and slow grid request key, space separated, to the incoming code list.
        /// Contains is a substring test, so a key that appears inside a longer code already in the
        /// string is treated as present and not added.
        /// </summary>
        public string GetEmaCloudIndicatorCodes(string toReturn) {
            foreach (var item in Settings.ActiveItems) {
                string fastVal = item.GetFastGridRequestKey();
                // For example, with toReturn "ABC" and a fast key "XYZ", the result becomes "ABC
                // XYZ"; a second item with the same key adds nothing.
                if (!toReturn.Contains(fastVal)) {
                    toReturn += " " + fastVal;
                }
                string slowVal = item.GetSlowGridRequestKey();
                if (!toReturn.Contains(slowVal)) {
                    toReturn += " " + slowVal;
                }
            }
            return toReturn;
        }
    }

    /// <summary>
    /// User chart preferences stored as JSON. Properties with initialisers keep those defaults when
    /// the stored JSON omits them, and unknown keys are kept in the extension data so a save
    /// round-trip loses nothing.
    /// </summary>
    public class BrowserChartSettings
    {
        /// <summary>
        /// When enabled the symbol and price percent changed over the visible portion of the chart will display in main chart area when hovering
        /// </summary>
        public bool DisplayMainChartChangePercentVisibleCandles { get; set; }
        /// <summary>
        /// When enabled the buy, sell and Position labels for an existing position will display in the chart
        /// </summary>
        public bool DisplayBrowserChartExistingBuySellButtons { get; set; }
        /// <summary>
        /// When false Strategy related alerts will display below the chart otherwise they will display above the chart
        /// </summary>
        public bool DisplayAlertsOnChartPositionTop { get; set; }
        /// <summary>
        /// When enabled the order entry panel will include the default SL
        /// </summary>
        public bool UseDefaultStopLoss { get; set; }
        /// <summary>
        /// When <see cref="UseDefaultStopLoss"/> is enabled this value is used as the default
        /// </summary>
        public decimal DefaultStopLossValue { get; set; }
        /// <summary>
        /// When <see cref="UseDefaultStopLoss"/> is enabled this value is used as the default
        /// </summary>
        public string DefaultStopLossType { get; set; }
        /// <summary>
        /// When enabled the order entry panel will include the default LU
        /// </summary>
        public bool UseDefaultProfitTarget { get; set; }
        /// <summary>
        /// When <see cref="UseDefaultProfitTarget"/> is enabled this value is used as the default
        /// </summary>
        public decimal DefaultProfitTargetValue { get; set; }
        /// <summary>
        /// When <see cref="UseDefaultProfitTarget"/> is enabled this value is used as the default
        /// </summary>
        public string DefaultProfitTargetType { get; set; }
        /// <summary>
        /// This will store any key value pairs that are no longer used so it can be directly passed back in the save payload without any data being lost
        /// </summary>
        [JsonExtensionData]
        private IDictionary<string, JToken> _dynamicProperties = new Dictionary<string, JToken>();

        /// <summary>
        /// Displays the popup confirmation when placing an order from the chart.
        /// </summary>
        public bool DisplayOrderConfirmationPopup { get; set; } = true;
        public bool DisplayMoneyMachineConfirmationPopup { get; set; } = true;
        public decimal DefaultQuoteQuantity { get; set; } = 1000;
        public string DefaultQuoteType { get; set; } = "Shares";
        public bool DisplayPremarket { get; set; } = true;
        public bool DisplayPostmarket { get; set; } = true;
        public bool DisplayChartSettingZoomAndScroll { get; set; } = true;
        /// <summary>
        /// Displays pin flags when a buy or sell order is executed. Default is true
        /// </summary>
        public bool DisplayChartSettingBuySellFlags { get; set; } = true;

        /// <summary>
        /// Turn the candle bar padding on the far right edge on or off. Return false to turn the five candle padding off.
        /// </summary>
        public bool EnableRightEdgePadding { get; set; } = true;
        /// <summary>
        /// When charts are displayed should they automatically be popped out or displayed over the grid and only pop out when the maximize button is clicked? Default is true
        /// </summary>
        public bool PnPBrowserChartsByDefault { get; set; } = true;
        public bool DefaultEnableTradeOrderEntry { get; set; } = true;
        /// <summary>
        /// Displays shares available, MM tab, EtoE and ORand MFE
        /// </summary>
        public bool DisplayNewIndicatorManager { get; set; } = true;

        /// <summary>
        /// Displays alert flags on the chart. Default is true.
        /// </summary>
        public bool DisplayAlertsOnChart { get; set; } = true;

        /// <summary>
        /// Draws support and resistance points if they are available. Default is true.
        /// </summary>
        public bool DisplayResistanceAndSupport { get; set; } = true;
        /// <summary>
        /// Reads a field that is not a declared property; returns null when the key is absent, so a
        /// stored JSON null and a missing key look the same.
        /// </summary>
        public object GetDynamicProperty(string propertyName)
        {
            if (_dynamicProperties.TryGetValue(propertyName, out var jToken))
            {
                return jToken.ToObject<object>();
            }
            return null;
        }

        public void SetDynamicProperty(string propertyName, object value)
        {
            // Overwrites any earlier value under the same key; the value is converted to a JToken
            // immediately so later changes to the passed object are not reflected.
            _dynamicProperties[propertyName] = JToken.FromObject(value);
        }
        /// <summary>
        /// Returns an empty string if serialisation fails, so callers must treat an empty result as
        /// failure rather than as valid JSON.
        /// </summary>
        public string ToJson()
        {
            try
            {
                return JsonConvert.SerializeObject(this);
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Any parse error and any null or empty input yield a fresh instance with default values,
        /// so a corrupt stored value silently resets the user's preferences.
        /// </summary>
        public static BrowserChartSettings GetBrowserChartSettings(string json)
        {
            try
            {
                if (!string.IsNullOrEmpty(json))
                {
                    // A JSON literal "null" deserialises to null and is returned as-is, not
                    // replaced by defaults.
                    return JsonConvert.DeserializeObject<BrowserChartSettings>(json);
                }
            }
            catch
            {
            }
            return new BrowserChartSettings();
        }

    }

    /// <summary>
    /// Order-entry panel state stored as JSON, with unknown keys preserved through the extension
    /// data just as in BrowserChartSettings.
    /// </summary>
    public class AdvancedOEPState
    {
        /// <summary>
        /// Gets or sets a value indicating whether the advanced tab is expanded.
        /// </summary>
        public bool ExpandedTable { get; set; }
        /// <summary>
        /// Gets or sets the name of the default trade menu.
        /// </summary>
        public string DefaultTradeMenu { get; set; }
        /// <summary>
        /// Gets or sets the top position of the window or control.
        /// </summary>
        public string Top { get; set; }
        /// <summary>
        /// Gets or sets the left position of the window or control.
        /// </summary>
        public string Left { get; set; }
        /// <summary>
        /// Gets or sets the account information.
        /// </summary>
        /// <remarks>
        /// This can be account code or account key
        /// </remarks>
        public string Account { get; set; }
        /// <summary>
        /// This will store any key value pairs that are no longer used so it can be directly passed back in the save payload without any data being lost
        /// </summary>
        [JsonExtensionData]
        private IDictionary<string, JToken> _dynamicProperties = new Dictionary<string, JToken>();
        /// <summary>
        /// Returns null for an absent key, the same as for a stored JSON null.
        /// </summary>
        public object GetDynamicProperty(string propertyName)
        {
            if (_dynamicProperties.TryGetValue(propertyName, out var jToken))
            {
                return jToken.ToObject<object>();
            }
            return null;
        }

        public void SetDynamicProperty(string propertyName, object value)
        {
            _dynamicProperties[propertyName] = JToken.FromObject(value);
        }
        /// <summary>
        /// An empty string signals a serialisation failure.
        /// </summary>
        public string ToJson()
        {
            try
            {
                return JsonConvert.SerializeObject(this);
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Empty input or a parse error gives a default state; the JSON literal "null" still
        /// returns null.
        /// </summary>
        public static AdvancedOEPState GetState(string json)
        {
            try
            {
                if (!string.IsNullOrEmpty(json))
                {
                    return JsonConvert.DeserializeObject<AdvancedOEPState>(json);
                }
            }
            catch
            {
            }
            return new AdvancedOEPState();
        }
    }

    public static class ChartAuthorization
    {
        /// <summary>
        /// Permission key compared against granted chart permissions; changing the text breaks the
        /// match with stored values.
        /// </summary>
        public static readonly string GoNoGo = "gonogo";
    }
}
