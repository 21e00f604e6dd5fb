/*
 * Holds a stock panel's layout and its chosen metric codes, and round-trips them through a compact
 * JSON string. Save writes only the fields that differ from their defaults. Load reads them back,
 * ignores invalid values, and falls back to a fresh default state if parsing throws. The metric
 * classes carry each metric's code, description, units, format and raw text, plus an update's
 * price and data date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.ChartV2
{
    public sealed class StockMetricInfo
    {
        public string Code = "";
        public string Description = "";
        public string Units = "";
        public string Format = "";
    }

    public sealed class StockMetricValue
    {
        public string Code = "";
        public string Description = "";
        public string Units = "";
        public string Format = "";
        public string Raw = "";
    }

    public sealed class StockMetricsUpdate
    {
        public List<StockMetricValue> Metrics = new List<StockMetricValue>();
        public double? Price;
        public DateTime? DataDate;
    }

    public sealed class StockPanelState
    {
        public bool Visible = true;
        public List<string> Codes = new List<string>();
        public bool Collapsed;
        public StockPanelDock Dock;

        public StockPanelSet Set;

        public double SideWidth = 290;

        public List<string> OptionCodes = new List<string>();

        /// <summary>
        /// Reads and replaces whichever list Set selects; assigning null stores an empty list
        /// instead.
        /// </summary>
        public List<string> ActiveCodes
        {
            get
            {
                return Set == StockPanelSet.Options ? OptionCodes : Codes;
            }
            set
            {
                if (Set == StockPanelSet.Options) OptionCodes = value ?? new List<string>();
                else Codes = value ?? new List<string>();
            }
        }

        public bool IsDefault { get { return ActiveCodes.Count == 0; } }

        /// <summary>
        /// MemberwiseClone would share the lists, so both are copied to keep the clone's codes
        /// independent.
        /// </summary>
        public StockPanelState Clone()
        {
            var s = (StockPanelState)MemberwiseClone();
            s.Codes = new List<string>(Codes);
            s.OptionCodes = new List<string>(OptionCodes);
            return s;
        }

        public string Save()
        {
            var j = new JObject
            {
                { "visible", Visible },
                { "dock", Dock.ToString() }
            };
            if (Collapsed) j["collapsed"] = true;
            if (Set != StockPanelSet.Fundamentals) j["view"] = Set.ToString();
            if (Codes.Count > 0) j["codes"] = new JArray(Codes);
            if (OptionCodes.Count > 0) j["optionCodes"] = new JArray(OptionCodes);
            // Width is omitted within half a unit of the 290 default, so 290.4 reloads as 290;
            // other widths are rounded to whole units.
            if (Math.Abs(SideWidth - 290) > 0.5) j["width"] = Math.Round(SideWidth);
            return JsonConvert.SerializeObject(j, Formatting.None);
        }

        public const double LeastSideWidth = 200;
        public const double MostSideWidth = 520;

        public static string SavedOrFolded(string saved)
        {
            // A null saved string becomes a collapsed default state; any other string is returned
            // untouched.
            return saved ?? (new StockPanelState { Collapsed = true }).Save();
        }

        static void ReadCodes(JArray codes, List<string> into)
        {
            if (codes == null) return;
            foreach (JToken token in codes)
            {
                string code = ((string)token ?? "").Trim();
                // Keeps trimmed, non-empty codes in order and drops case-insensitive duplicates,
                // so "abc" after "ABC" is skipped.
                if (code.Length > 0 && !into.Contains(code, StringComparer.OrdinalIgnoreCase))
                    into.Add(code);
            }
        }

        public static StockPanelState Load(string text)
        {
            var state = new StockPanelState();
            if (string.IsNullOrWhiteSpace(text)) return state;
            try
            {
                JObject j = JObject.Parse(text);
                state.Visible = (bool?)j["visible"] ?? true;    // a written blob always carries it
                state.Collapsed = (bool?)j["collapsed"] ?? false;
                StockPanelDock dock;
                // TryParse also accepts numeric text such as "9", so IsDefined rejects values
                // outside the enum and the default Left stays.
                if (Enum.TryParse((string)j["dock"] ?? "", out dock) && Enum.IsDefined(typeof(StockPanelDock), dock))
                    state.Dock = dock;
                StockPanelSet set;
                if (Enum.TryParse((string)j["view"] ?? "", out set) && Enum.IsDefined(typeof(StockPanelSet), set))
                    state.Set = set;
                ReadCodes(j["codes"] as JArray, state.Codes);
                ReadCodes(j["optionCodes"] as JArray, state.OptionCodes);
                double? width = (double?)j["width"];
                // Stored widths are clamped to 200..520, so 600 loads as 520; NaN is ignored and
                // the 290 default is kept.
                if (width.HasValue && !double.IsNaN(width.Value))
                    state.SideWidth = Math.Max(LeastSideWidth, Math.Min(MostSideWidth, width.Value));
            }
            catch (Exception)
            {
                // Malformed text or a field of the wrong type throws, and every value read so far
                // is dropped in favour of a fresh default state.
                return new StockPanelState();
            }
            return state;
        }
    }
}
