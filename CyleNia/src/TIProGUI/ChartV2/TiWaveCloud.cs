using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// One TiWave cloud: whether it is drawn, its two moving averages, and the
    /// colors and transparency it is drawn with.
    /// </summary>
    public sealed class TiWaveCloud
    {
        public bool Active;
        public string MAType = "EMA";   // EMA or SMA
        public int Fast;
        public int Slow;
        public string UpColor = "#9fc5e8";
        public string DownColor = "#f9cb9c";
        public int Opacity = 70;        // percent, 0-100
        /// <summary>
        /// Column names follow the pattern "EMA 8 CLOSE".
        /// </summary>
        public string FastColumn { get { return MAType + " " + Fast.ToString(CultureInfo.InvariantCulture) + " CLOSE"; } }
        public string SlowColumn { get { return MAType + " " + Slow.ToString(CultureInfo.InvariantCulture) + " CLOSE"; } }

        public TiWaveCloud Clone()
        {
            // A shallow copy is enough because every field is a value type or an immutable string.
            return (TiWaveCloud)MemberwiseClone();
        }
    }

    /// <summary>
    /// TiWave settings: three cloud rows - EMA 8/9, EMA 5/12 and EMA 34/50, the last
    /// one unchecked by default - plus the display toggles, persisted as compact JSON.
    /// </summary>
    public sealed class TiWaveSettings
    {
        public const int CloudCount = 3;
        public bool DisplayBuySellFlags = true;
        /// <summary>
        /// When set, only the last two trades are displayed. Off by default;
        /// persisted as DisplayOnlyLastTwoTrades.
        /// </summary>
        public bool DisplayOnlyLastTwoTrades;
        /// The cloud rows in grid order; Defaults() fills in CloudCount of them.
        public List<TiWaveCloud> Clouds = new List<TiWaveCloud>();

        /// The default worksheet: 8/9 and 5/12 checked, 34/50 unchecked.
        public static TiWaveSettings Defaults()
        {
            return new TiWaveSettings
            {
                Clouds =
                {
                    new TiWaveCloud { Active = true, MAType = "EMA", Fast = 8, Slow = 9,
                        UpColor = "#9fc5e8", DownColor = "#f9cb9c", Opacity = 70 },
                    new TiWaveCloud { Active = true, MAType = "EMA", Fast = 5, Slow = 12,
                        UpColor = "#006598", DownColor = "#F88605", Opacity = 90 },
                    new TiWaveCloud { Active = false, MAType = "EMA", Fast = 34, Slow = 50,
                        UpColor = "#267cc0", DownColor = "#c48d3c", Opacity = 46 }
                }
            };
        }

        public TiWaveSettings Clone()
        {
            // Each cloud is cloned so that edits to the copy never reach the original's rows.
            TiWaveSettings copy = new TiWaveSettings
            {
                DisplayBuySellFlags = DisplayBuySellFlags,
                DisplayOnlyLastTwoTrades = DisplayOnlyLastTwoTrades
            };
            foreach (TiWaveCloud cloud in Clouds) copy.Clouds.Add(cloud.Clone());
            return copy;
        }

        /// Checked clouds in grid order.
        public List<TiWaveCloud> ActiveClouds
        {
            get { return Clouds.Where(c => c.Active).ToList(); }
        }

        /// The cloud the BUY/SELL flags are placed against, index into Clouds: the
        /// second row when it is checked, otherwise the last checked one - -1 when none is checked.
        public int FlagCloudIndex
        {
            get
            {
                // The second row wins whenever it is checked; otherwise the search runs from the
                // bottom up.
                if (Clouds.Count > 1 && Clouds[1].Active) return 1;
                for (int index = Clouds.Count - 1; index >= 0; index--)
                    if (Clouds[index].Active) return index;
                return -1;
            }
        }

        /// The moving-average columns of the checked clouds, each listed once.
        public List<string> Columns()
        {
            List<string> columns = new List<string>();
            foreach (TiWaveCloud cloud in ActiveClouds)
            {
                // The check ignores case, so clouds that share a period add that column only once,
                // e.g. 8/9 and 9/21 list EMA 9 once.
                if (!columns.Contains(cloud.FastColumn, System.StringComparer.OrdinalIgnoreCase))
                    columns.Add(cloud.FastColumn);
                if (!columns.Contains(cloud.SlowColumn, System.StringComparer.OrdinalIgnoreCase))
                    columns.Add(cloud.SlowColumn);
            }
            return columns;
        }

        /// <summary>
        /// Removes UpColor/DownColor from every row of a saved settings blob. Input that
        /// is not a JSON object with an Items array comes back unchanged.
        /// </summary>
        public static string WithoutColors(string json)
        {
            // Null or blank input is returned as it came.
            if (string.IsNullOrWhiteSpace(json)) return json;
            JObject root;
            try { root = JObject.Parse(json); }
            catch (System.Exception) { return json; }
            JArray items = root["Items"] as JArray;
            if (items == null) return json;
            foreach (JToken token in items)
            {
                JObject cloud = token as JObject;
                if (cloud == null) continue;
                cloud.Remove("UpColor");
                cloud.Remove("DownColor");
            }
            // Rows that are not objects pass through untouched.
            return JsonConvert.SerializeObject(root);
        }

        /// <summary>
        /// Compact JSON: all rows in grid order (Active / Type / Fast / Slow /
        /// up / down / Transparency) and both toggles.
        /// </summary>
        public string ToJson()
        {
            JArray items = new JArray();
            foreach (TiWaveCloud cloud in Clouds)
                items.Add(new JObject
                {
                    { "Active", cloud.Active }, { "MAType", cloud.MAType },
                    { "Fast", cloud.Fast }, { "Slow", cloud.Slow },
                    { "UpColor", cloud.UpColor }, { "DownColor", cloud.DownColor },
                    { "Opacity", cloud.Opacity }
                });
            JObject root = new JObject
            {
                { "DisplayBuySellFlags", DisplayBuySellFlags },
                { "DisplayOnlyLastTwoTrades", DisplayOnlyLastTwoTrades },
                { "Items", items }
            };
            return JsonConvert.SerializeObject(root);
        }

        /// <summary>
        /// Parse field by field from the Defaults baseline: a missing or wrong-typed member
        /// keeps its default. Only CloudCount rows are read.
        /// </summary>
        public static TiWaveSettings FromJson(string json)
        {
            // Starts from Defaults, so a missing or short Items array leaves the remaining rows at
            // their defaults and any rows beyond CloudCount are ignored.
            TiWaveSettings settings = Defaults();
            if (string.IsNullOrWhiteSpace(json)) return settings;
            JObject root;
            try { root = JObject.Parse(json); }
            catch (System.Exception) { return settings; }
            JToken buy = root["DisplayBuySellFlags"], last = root["DisplayOnlyLastTwoTrades"];
            if (buy != null && buy.Type == JTokenType.Boolean)
                settings.DisplayBuySellFlags = (bool)buy;
            if (last != null && last.Type == JTokenType.Boolean)
                settings.DisplayOnlyLastTwoTrades = (bool)last;
            JArray items = root["Items"] as JArray;
            if (items == null) return settings;
            int count = System.Math.Min(CloudCount, items.Count);
            for (int index = 0; index < count; index++)
            {
                JObject row = items[index] as JObject;
                if (row == null) continue;
                TiWaveCloud cloud = settings.Clouds[index];
                JToken token = row["Active"];
                if (token != null && token.Type == JTokenType.Boolean) cloud.Active = (bool)token;
                token = row["MAType"];
                if (token != null && token.Type == JTokenType.String)
                    cloud.MAType = string.Equals((string)token, "SMA", System.StringComparison.OrdinalIgnoreCase)
                        ? "SMA" : "EMA";
                token = row["Fast"];
                if (token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float))
                    cloud.Fast = System.Math.Max(1, System.Math.Min(999, (int)token));
                token = row["Slow"];
                if (token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float))
                    cloud.Slow = System.Math.Max(1, System.Math.Min(999, (int)token));
                token = row["UpColor"];
                // A non-string token fails the string cast, and the exception leaves FromJson
                // uncaught.
                if (token != null && IsColor((string)token))
                    cloud.UpColor = (string)token;
                token = row["DownColor"];
                if (token != null && IsColor((string)token))
                    cloud.DownColor = (string)token;
                token = row["Opacity"];
                if (token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float))
                    cloud.Opacity = System.Math.Max(0, System.Math.Min(100, (int)token));
            }
            return settings;
        }

        public static bool IsColor(string text)
        {
            // Only the "#rrggbb" form with six hex digits is accepted; a three-digit short form is
            // rejected.
            if (text == null || text.Length != 7 || text[0] != '#') return false;
            for (int index = 1; index < 7; index++)
                if (!System.Uri.IsHexDigit(text[index])) return false;
            return true;
        }
    }
}
