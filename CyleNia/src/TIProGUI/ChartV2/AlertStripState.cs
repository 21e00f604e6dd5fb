using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// The alert strip's saved state - one JSON value, like the other chart blobs: the mode (the ticker,
    /// the "recent alert noted" list, or off), the mode to come back to, the strip's height and the
    /// repeat-suppression window. An absent or broken blob = the defaults: mode ticker, 120px tall,
    /// every alert shown.
    /// </summary>
    public sealed class AlertStripState
    {
        /// <summary>The default strip height.</summary>
        public const double DefaultHeight = 120;
        /// <summary>The strip's minimum height.</summary>
        public const double MinHeight = 60;
        /// <summary>The strip's maximum height.</summary>
        public const double MaxHeight = 600;

        // The strip's mode: the ticker, the "recent alert noted" list, or off.
        public AlertDisplay Mode = AlertDisplay.Ticker;
        /// <summary>The mode the strip re-appears in when Mode left it off.</summary>
        public AlertDisplay LastOn = AlertDisplay.Ticker;

        /// <summary>
        /// Load clamps this to MinHeight..MaxHeight. Save does not clamp it; it only rounds it to
        /// one decimal.
        /// </summary>
        public double Height = DefaultHeight;

        /// <summary>How often a near-identical alert repeats: 0 = every alert, else the
        /// <see cref="AlertTicker.RepeatChoices"/> minutes.</summary>
        public int RepeatMinutes;

        /// <summary>The strip is on, in either mode.</summary>
        public bool On { get { return Mode != AlertDisplay.Off; } }
        /// <summary>The ticker mode is on.</summary>
        public bool TickerVisible { get { return Mode == AlertDisplay.Ticker; } }
        /// <summary>The list mode is on.</summary>
        public bool ListVisible { get { return Mode == AlertDisplay.List; } }

        /// <summary>
        /// This is a shallow copy, but every field is a value type, so the clone is fully
        /// independent.
        /// </summary>
        public AlertStripState Clone() { return (AlertStripState)MemberwiseClone(); }

        /// <summary>
        /// Enums are written by name, so renaming an AlertDisplay member makes older blobs fall
        /// back to the defaults.
        /// </summary>
        public string Save()
        {
            var j = new JObject();
            j.Add("mode", Mode.ToString());
            j.Add("lastOn", LastOn.ToString());
            j.Add("height", Math.Round(Height, 1));
            j.Add("repeat", RepeatMinutes);
            return JsonConvert.SerializeObject(j, Formatting.None);
        }

        public static AlertStripState Load(string text)
        {
            var s = new AlertStripState();
            // An empty blob gives the defaults without an attempt to parse it.
            if (string.IsNullOrWhiteSpace(text)) return s;
            try
            {
                var j = JObject.Parse(text);
                AlertDisplay mode;
                // IsDefined rejects numeric strings such as "7", which TryParse would otherwise
                // accept as undefined values.
                if (Enum.TryParse((string)j["mode"] ?? "", out mode) && Enum.IsDefined(typeof(AlertDisplay), mode)) s.Mode = mode;
                // A blob with only the one-key "visible" still loads.
                else if (j["visible"] != null) s.Mode = (bool)j["visible"] ? AlertDisplay.List : AlertDisplay.Ticker;
                // A blob that left the strip off restarts on the ticker (or the stored lastOn, when that
                // parses).
                s.LastOn = s.Mode != AlertDisplay.Off ? s.Mode : AlertDisplay.Ticker;
                // The stored lastOn is read only when the mode is off. Otherwise it always equals
                // the current mode.
                if (s.Mode == AlertDisplay.Off)
                {
                    AlertDisplay last;
                    if (Enum.TryParse((string)j["lastOn"] ?? "", out last) && (last == AlertDisplay.Ticker || last == AlertDisplay.List)) s.LastOn = last;
                }
                double h = (double?)j["height"] ?? s.Height;
                // NaN would survive Min and Max, so it is mapped to the default first. For
                // example, 900 becomes 600 and 10 becomes 60.
                s.Height = double.IsNaN(h) ? DefaultHeight : Math.Max(MinHeight, Math.Min(MaxHeight, h));
                // A repeat value outside RepeatChoices (for example 7) falls back to 0, which
                // shows every alert.
                int rep = (int?)j["repeat"] ?? 0;
                s.RepeatMinutes = System.Array.IndexOf(AlertTicker.RepeatChoices, rep) >= 0 ? rep : 0;
            }
            catch (Exception) { return new AlertStripState(); }
            // Any parse or cast failure returns full defaults, not a partly filled state.
            return s;
        }
    }
}
