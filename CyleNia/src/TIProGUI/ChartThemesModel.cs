/*
 * Defines chart theme data and the helpers that load, store, map and copy it. The data is colour
 * and flag settings for a main chart and an optional Pip chart, wrapped in a named theme entry.
 * Built-in themes come from XML nodes in the global chart settings; each node carries its name and
 * type as properties and the theme's JSON as inner text. User-defined themes are kept as one JSON
 * list in the chart style user settings. ChartThemesMapper builds a layout from an XML node of
 * chart properties and makes field-by-field copies of a theme. The user-theme and JSON helpers
 * catch every exception and fall back to an empty list, null or an empty string, so callers see a
 * failure only as missing data.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{    
    /// <summary>
    /// One chart's style settings. WatermarkOpacity and SingleStockBaseColor are nullable so a
    /// missing value can be told apart from a set one. The XML mapper leaves WatermarkOpacity null
    /// when the stored text is not an integer, and it never sets SingleStockBaseColor.
    /// </summary>
    public class LayoutChartStyleModel
    {
        public Color SelectedChartBackgroundColor { get; set; }
        public bool IsWatermarkDarkTheme { get; set; }
        public bool ColorPickerIsGradientChecked { get; set; }
        public bool ColorPickerIsGradientAreaColorChecked { get; set; }
        public Color SelectedChartGradientColor { get; set; }
        public Color SelectedDateTextColor { get; set; }
        public Color SelectedPriceTextColor { get; set; }
        public Color SelectedUpCandleColor { get; set; }
        public Color SelectedDownCandleColor { get; set; }
        public Color SelectedOutlineWickColor { get; set; }
        public Color SelectedStatusLineTextColor { get; set; }
        public Color SelectedLineColor { get; set; }
        public int? WatermarkOpacity { get; set; }
        public string? SingleStockBaseColor { get; set; }
    }

    /// <summary>
    /// A theme's payload: the main chart layout and, optionally, the Pip chart layout.
    /// CloneChartThemesModel treats a missing main layout as no theme at all, while a missing Pip
    /// layout is allowed.
    /// </summary>
    public class ChartThemeModel
    {
        public LayoutChartStyleModel? MainChartStyleLayout { get; set; }
        public LayoutChartStyleModel? PipChartStyleLayout { get; set; }
    }

    /// <summary>
    /// One selectable theme entry. For built-in themes from GetTiChartThemes, Key and DropDownValue
    /// are both the node's NAME and TIThemeType is its THEMETYPE. IsDefault and IsUserDefined are
    /// not set by that loader and stay false.
    /// </summary>
    public class ChartThemesModel
    {
        public string Key { get; set; } = string.Empty;
        public string DropDownValue { get; set; } = string.Empty;
        public string? TIThemeType { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
        public bool IsUserDefined { get; set; }
        public ChartThemeModel? Value { get; set; }
    }

    public static class ChartThemesHelper
    {
        /// <summary>
        /// Key and drop-down value pairs for the default and custom layout entries, kept as
        /// separate strings because Key and DropDownValue are distinct fields of ChartThemesModel.
        /// </summary>
        public static readonly string DefaultLayoutKey = "Default Layout";
        public static readonly string DefaultLayoutDropdownValue = "DefaultLayout";

        public static readonly string CustomLayoutKey = "Custom";
        public static readonly string CustomLayoutDropdownValue = "CustomLayout";

        /// <summary>
        /// Theme type strings in the same form as ChartThemesModel.TIThemeType values.
        /// </summary>
        public static readonly string TIDarkThemeType = "TI_DARK";
        public static readonly string TILightThemeType = "TI_LIGHT";
        /// <summary>
        /// Mutable state shared by every caller of this static class. Nothing in this class resets
        /// it, so a value stays until something assigns a new one.
        /// </summary>
        public static string TemporarySelectedValue { get; set; } = string.Empty;
        public static LayoutChartStyleModel? TemporarySelectedPIPChartStyle { get; set; }
        public static ChartThemesModel? TemporaryDefaultLayout { get; set; } = null;

        /// <summary>
        /// Builds the built-in theme list from the TITHEMES XML nodes in ChartGlobalSettings. A
        /// node is skipped when its NAME is empty or its inner text does not deserialize to a
        /// ChartThemeModel, so one malformed node drops only that theme. When TITHEMES is null the
        /// result is an empty list, never null.
        /// </summary>
        public static List<ChartThemesModel> GetTiChartThemes()
        {
            List<ChartThemesModel> chartThemes = [];

            var tiChartThemes = ChartGlobalSettings.Charts.BrowserCharts.TITHEMES;

            if (tiChartThemes is not null)
            {
                foreach (XmlNode x in tiChartThemes)
                {
                    var key = XmlHelper.Property(x, "NAME", string.Empty);
                    var type = XmlHelper.Property(x, "THEMETYPE", string.Empty);
                    var myDeserializedClass = DeserializeChartThemeModel(x.InnerText);

                    if (!string.IsNullOrEmpty(key) && myDeserializedClass is not null)
                    {
                        chartThemes.Add(new ChartThemesModel { Key = key, TIThemeType = type, DropDownValue = key, Value = myDeserializedClass });
                    }
                }
            }


            return chartThemes;
        }

        /// <summary>
        /// Replaces the stored user-defined themes with the whole list as one JSON string, then
        /// saves the settings. Any exception is swallowed, so the caller is not told of a failed
        /// save. If Serialize fails it stores an empty string, which GetUserDefinedThemes then
        /// reads back as an empty list.
        /// </summary>
        public static void SaveUserDefinedThemes(List<ChartThemesModel> model)
        {
            try
            {
                var chartStyleUserSettings = Charting.ChartStyleUserSettings.GetInstance();

                chartStyleUserSettings.UserDefinedThemes = Serialize(model);
                chartStyleUserSettings.Save();
            }
            catch { }
        }

        /// <summary>
        /// Reads the user-defined theme list back from the settings. An exception from the
        /// settings, null JSON or unparsable JSON all give an empty list rather than null.
        /// </summary>
        public static List<ChartThemesModel> GetUserDefinedThemes()
        {
            List<ChartThemesModel> userDefinedThemes = [];

            try
            {
                var chartStyleUserSettings = Charting.ChartStyleUserSettings.GetInstance();

                userDefinedThemes = Deserialize(chartStyleUserSettings.UserDefinedThemes);
            }
            catch { }

            return userDefinedThemes;
        }

        /// <summary>
        /// Uses default Newtonsoft settings with no custom converters registered, unlike
        /// SerializeChartThemeModel. A null result or any exception yields an empty list.
        /// </summary>
        private static List<ChartThemesModel> Deserialize(string jsonString)
        {
            try
            {
                var deserializeObject = JsonConvert
                    .DeserializeObject<List<ChartThemesModel>>(jsonString);

                if (deserializeObject is not null)
                {
                    return deserializeObject;
                }

            }
            catch { }

            return [];
        }

        /// <summary>
        /// Parses one built-in theme's JSON from an XML node's inner text. Empty, "null" or invalid
        /// JSON gives null, which makes GetTiChartThemes skip the node.
        /// </summary>
        private static ChartThemeModel? DeserializeChartThemeModel(string jsonString)
        {
            try
            {
                var deserializeObject = JsonConvert
                    .DeserializeObject<ChartThemeModel>(jsonString);

                if (deserializeObject is not null)
                {
                    return deserializeObject;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Uses the same default settings as Deserialize, with no custom converters. Returns an
        /// empty string on failure.
        /// </summary>
        private static string Serialize(List<ChartThemesModel> model)
        {
            try
            {

                var jsonString = JsonConvert.SerializeObject(model);

                if (!string.IsNullOrEmpty(jsonString))
                {
                    return jsonString;
                }

            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Produces indented JSON for one theme in which every Color is written by
        /// ChartThemeRgbColorConverter as an "R, G, B" string. An exception gives an empty string.
        /// </summary>
        public static string SerializeChartThemeModel(ChartThemeModel model)
        {
            try
            {
                var jsonSettings = new JsonSerializerSettings();

                jsonSettings.Converters.Add(new ChartThemeRgbColorConverter()); // Add the  custom converter to the settings

                var jsonString = JsonConvert.SerializeObject(model, Newtonsoft.Json.Formatting.Indented, jsonSettings);

                if (!string.IsNullOrEmpty(jsonString))
                {
                    return jsonString;
                }

            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Null-safe extension checks. They can be called on a null ChartThemesModel and return
        /// false instead of throwing.
        /// </summary>
        public static bool HasValue(this ChartThemesModel? model)
        {
            return model is not null && model.Value is not null;
        }
        /// <summary>
        /// True only when both the theme and its Pip layout exist. CloneChartThemesModel relies on
        /// this before dereferencing PipChartStyleLayout.
        /// </summary>
        public static bool HasPIPChartStyleLayout(this ChartThemesModel? model)
        {
            return model.HasValue() && model?.Value?.PipChartStyleLayout is not null;
        }

        public static bool HasMainChartStyleLayout(this ChartThemesModel? model)
        {
            return model.HasValue() && model?.Value?.MainChartStyleLayout is not null;
        }
    }
    /// <summary>
    /// Converts stored XML chart properties into a LayoutChartStyleModel and makes independent
    /// copies of whole themes.
    /// </summary>
    public static class ChartThemesMapper
    {
        /// <summary>
        /// Reads each colour and flag from the node, falling back to White and false when a
        /// property is absent. The line colour is looked up under a key built from ChartType: the
        /// stored integer is cast to TIChartType, and its enum name follows "ChartTypeLineColor.".
        /// If the integer is not a defined member, the number itself is used instead.
        /// </summary>
        public static LayoutChartStyleModel? XmlNodeToLayoutChartStyleModel(XmlNode node)
        {
            if (node == null)
            {
                return null;
            }

            var chartType = (TIChartType)XmlHelper.Property(node, "ChartType", 0);

            var jsonModel = new LayoutChartStyleModel()
            {
                SelectedChartBackgroundColor = XmlHelper.Property(node, "SelectedChartBackgroundColor", Color.White),
                SelectedChartGradientColor = XmlHelper.Property(node, "SelectedChartGradientColor", Color.White),
                SelectedPriceTextColor = XmlHelper.Property(node, "SelectedPriceTextColor", Color.White),
                SelectedDateTextColor = XmlHelper.Property(node, "SelectedDateTextColor", Color.White),
                SelectedUpCandleColor = XmlHelper.Property(node, "SelectedUpCandleColor", Color.White),
                SelectedDownCandleColor = XmlHelper.Property(node, "SelectedDownCandleColor", Color.White),
                SelectedOutlineWickColor = XmlHelper.Property(node, "SelectedOutlineWickColor", Color.White),
                SelectedStatusLineTextColor = XmlHelper.Property(node, "SelectedStatusLineTextColor", Color.White),
                SelectedLineColor = XmlHelper.Property(node, $"ChartTypeLineColor.{chartType}", Color.White),
                IsWatermarkDarkTheme = XmlHelper.Property(node, "IsWatermarkDarkTheme", false),
                ColorPickerIsGradientAreaColorChecked = XmlHelper.Property(node, "ColorPickerIsGradientAreaColorChecked", false),
                ColorPickerIsGradientChecked = XmlHelper.Property(node, "ColorPickerIsGradientChecked", false),                
            };

            // WatermarkOpacity is read as text so that absence can stay null. For example, "75"
            // gives 75, while "" or "75%" leave it null.
            var temp = XmlHelper.Property(node, "WatermarkOpacity", string.Empty);

            jsonModel.WatermarkOpacity = null;

            if (!string.IsNullOrEmpty(temp) && int.TryParse(temp, out int value))
            {
                jsonModel.WatermarkOpacity = value;
            }

            return jsonModel;
        }

        /// <summary>
        /// Returns a new theme with its own layout objects, so edits to the copy never reach the
        /// source. Color is a struct and the other fields are value types or strings, so nothing
        /// mutable is shared. Returns null when the source, its Value or its main layout is null.
        /// Fields not listed keep their defaults: TIThemeType becomes an empty string, and the Pip
        /// copy's SingleStockBaseColor is null.
        /// </summary>
        public static ChartThemesModel? CloneChartThemesModel(ChartThemesModel? chartThemesModel)
        {
            if (chartThemesModel == null || chartThemesModel.Value == null || chartThemesModel.Value.MainChartStyleLayout == null)
            {
                return null;
            }

            return new ChartThemesModel
            {
                Key = chartThemesModel.Key,
                DropDownValue = chartThemesModel.DropDownValue,
                IsDefault = chartThemesModel.IsDefault,
                IsUserDefined = chartThemesModel.IsUserDefined,
                Value = new ChartThemeModel
                {
                    MainChartStyleLayout = new LayoutChartStyleModel
                    {                        
                        SelectedPriceTextColor = chartThemesModel.Value.MainChartStyleLayout.SelectedPriceTextColor,
                        SelectedChartBackgroundColor = chartThemesModel.Value.MainChartStyleLayout.SelectedChartBackgroundColor,
                        SelectedChartGradientColor = chartThemesModel.Value.MainChartStyleLayout.SelectedChartGradientColor,
                        SelectedDateTextColor = chartThemesModel.Value.MainChartStyleLayout.SelectedDateTextColor,
                        SelectedUpCandleColor = chartThemesModel.Value.MainChartStyleLayout.SelectedUpCandleColor,
                        SelectedDownCandleColor = chartThemesModel.Value.MainChartStyleLayout.SelectedDownCandleColor,
                        SelectedOutlineWickColor = chartThemesModel.Value.MainChartStyleLayout.SelectedOutlineWickColor,
                        SelectedStatusLineTextColor = chartThemesModel.Value.MainChartStyleLayout.SelectedStatusLineTextColor,
                        SelectedLineColor = chartThemesModel.Value.MainChartStyleLayout.SelectedLineColor,
                        IsWatermarkDarkTheme = chartThemesModel.Value.MainChartStyleLayout.IsWatermarkDarkTheme,
                        WatermarkOpacity = chartThemesModel.Value.MainChartStyleLayout.WatermarkOpacity,
                        ColorPickerIsGradientAreaColorChecked = chartThemesModel.Value.MainChartStyleLayout.ColorPickerIsGradientAreaColorChecked,
                        ColorPickerIsGradientChecked = chartThemesModel.Value.MainChartStyleLayout.ColorPickerIsGradientChecked,
                        SingleStockBaseColor = chartThemesModel.Value.MainChartStyleLayout.SingleStockBaseColor
                    },
                    PipChartStyleLayout = ChartThemesHelper.HasPIPChartStyleLayout(chartThemesModel) ? new LayoutChartStyleModel
                    {
                        SelectedPriceTextColor = chartThemesModel.Value.PipChartStyleLayout.SelectedPriceTextColor,
                        SelectedChartBackgroundColor = chartThemesModel.Value.PipChartStyleLayout.SelectedChartBackgroundColor,
                        SelectedChartGradientColor = chartThemesModel.Value.PipChartStyleLayout.SelectedChartGradientColor,
                        SelectedDateTextColor = chartThemesModel.Value.PipChartStyleLayout.SelectedDateTextColor,
                        SelectedUpCandleColor = chartThemesModel.Value.PipChartStyleLayout.SelectedUpCandleColor,
                        SelectedDownCandleColor = chartThemesModel.Value.PipChartStyleLayout.SelectedDownCandleColor,
                        SelectedOutlineWickColor = chartThemesModel.Value.PipChartStyleLayout.SelectedOutlineWickColor,
                        SelectedStatusLineTextColor = chartThemesModel.Value.PipChartStyleLayout.SelectedStatusLineTextColor,
                        SelectedLineColor = chartThemesModel.Value.PipChartStyleLayout.SelectedLineColor,
                        IsWatermarkDarkTheme = chartThemesModel.Value.PipChartStyleLayout.IsWatermarkDarkTheme,
                        WatermarkOpacity = chartThemesModel.Value.PipChartStyleLayout.WatermarkOpacity,
                        ColorPickerIsGradientAreaColorChecked = chartThemesModel.Value.PipChartStyleLayout.ColorPickerIsGradientAreaColorChecked,
                        ColorPickerIsGradientChecked = chartThemesModel.Value.PipChartStyleLayout.ColorPickerIsGradientChecked,
                    } : null
                }
            };
        }
    }

    /// <summary>
    /// Newtonsoft converter for Color, registered by SerializeChartThemeModel.
    /// </summary>
    public class ChartThemeRgbColorConverter : JsonConverter<Color>
    {
        public override void WriteJson(JsonWriter writer, Color value, JsonSerializer serializer)
        {
            // Writes the colour as one string of its red, green and blue bytes and drops alpha.
            // For example, Color.FromArgb(128, 10, 20, 30) becomes "10, 20, 30".
            var jToken = JToken.FromObject($"{value.R}, {value.G}, {value.B}");
            jToken.WriteTo(writer);
        }

        public override Color ReadJson(JsonReader reader, Type objectType, Color existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException("Deserialization is not supported for Color.");
        }
    }
}
