using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.TopListV2
{
    /// <summary>
    /// A strategy's timeframe and row count, read from and written to a config:
    /// hist=1 with exact_time is historical, omh=1 is live always, and count is the
    /// number of rows asked for.
    /// </summary>
    public sealed class TopListTimeFrame
    {
        /// <summary>The timeframe keys that <see cref="ApplyTo"/> replaces.</summary>
        private static readonly string[] Keys = { "omh", "hist", "exact_time", "count" };

        /// <summary>Older period keys that <see cref="Strip"/> also removes.</summary>
        private static readonly string[] LegacyKeys = { "h_d", "h_h", "h_m" };

        /// <summary>The row count a list asks for when nothing has been set.</summary>
        public const int DefaultCount = 100;

        public TimeFrameKind Kind { get; set; }

        /// <summary>null for the live timeframes.</summary>
        public DateTime? Time { get; set; }

        public int Count { get; set; } = DefaultCount;

        /// <summary>
        /// Reads the timeframe and count from a config. A config without the keys
        /// keeps the default kind.
        /// </summary>
        public static TopListTimeFrame FromConfig(string config)
        {
            var pairs = Split(config);
            var frame = new TopListTimeFrame();

            // A missing, unparsable, zero or negative count keeps the default of 100.
            if (pairs.TryGetValue("count", out var count) && int.TryParse(count, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var parsedCount) && parsedCount > 0)
                frame.Count = parsedCount;

            // hist=1 without a parsable exact_time is not historical, and falls through to the omh
            // check.
            if (pairs.TryGetValue("hist", out var hist) && hist == "1"
                && pairs.TryGetValue("exact_time", out var exactTime)
                && long.TryParse(exactTime, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
            {
                frame.Kind = TimeFrameKind.Historical;
                frame.Time = ServerFormats.FromTimeT(seconds);
            }
            else if (pairs.TryGetValue("omh", out var omh) && omh == "1")
            {
                frame.Kind = TimeFrameKind.LiveAlways;
            }

            return frame;
        }

        /// <summary>Writes the timeframe over a config, keeping every other key.</summary>
        public string ApplyTo(string config)
        {
            // Pairs with empty text are dropped and timeframe keys removed, so applying twice
            // never duplicates them; a key with no '=' still counts as its whole text.
            var keep = (config ?? "").Split('&').Where(p => p.Length > 0 && !Keys.Contains(KeyOf(p))).ToList();
            if (Kind == TimeFrameKind.LiveAlways)
                keep.Add("omh=1");
            // A historical kind with no time writes no hist keys, so reading it back gives a live
            // frame.
            if (Kind == TimeFrameKind.Historical && Time.HasValue)
            {
                // The sent time is truncated to the whole minute.
                var time = Time.Value;
                // Example: 10:32:47.250 becomes 10:32:00.000.
                time = time.AddMilliseconds(-time.Millisecond).AddSeconds(-time.Second);
                keep.Add("hist=1");
                keep.Add("exact_time=" + ServerFormats.ToTimeT(time).ToString(CultureInfo.InvariantCulture));
            }
            // A count below 1 is written as 1, so the server is never asked for zero or fewer
            // rows.
            keep.Add("count=" + Math.Max(1, Count).ToString(CultureInfo.InvariantCulture));
            return string.Join("&", keep);
        }

        /// <summary>
        /// A historical timeframe with a time in it.
        /// </summary>
        public bool IsHistorical => Kind == TimeFrameKind.Historical && Time.HasValue;

        /// <summary>
        /// The kind a run actually carries: a saved live-always list runs as live
        /// market hours on a closed day, unless the user made that choice.
        /// </summary>
        public static TimeFrameKind RunKind(TimeFrameKind saved, bool closedDay, bool userChose)
        {
            // Only the live-always kind is changed; historical and live-market-hours frames pass
            // through as saved.
            return saved == TimeFrameKind.LiveAlways && closedDay && !userChose
                ? TimeFrameKind.LiveMarketHours
                : saved;
        }

        /// <summary>
        /// The config with the timeframe keys and the older period keys struck.
        /// </summary>
        public static string Strip(string config)
        {
            // Unlike ApplyTo, this also removes the older period keys and adds no timeframe back.
            return string.Join("&", (config ?? "").Split('&')
                .Where(p => p.Length > 0 && !Keys.Contains(KeyOf(p)) && !LegacyKeys.Contains(KeyOf(p))));
        }

        /// <summary>A short description of the timeframe.</summary>
        public string Describe()
        {
            switch (Kind)
            {
                case TimeFrameKind.LiveAlways:
                    return "Live · extended hours";
                case TimeFrameKind.Historical:
                    return Time.HasValue
                        ? Time.Value.ToString("g", CultureInfo.CurrentCulture)
                        : "history";
                default:
                    return "Live";
            }
        }

        private static string KeyOf(string pair)
        {
            var equals = pair.IndexOf('=');
            return equals < 0 ? pair : pair.Substring(0, equals);
        }

        private static Dictionary<string, string> Split(string config)
        {
            var pairs = new Dictionary<string, string>();
            foreach (var pair in (config ?? "").Split('&'))
            {
                var equals = pair.IndexOf('=');
                // A pair with no '=' or an empty key is skipped, and a repeated key keeps its last
                // value.
                if (equals > 0)
                    pairs[pair.Substring(0, equals)] = pair.Substring(equals + 1);
            }
            return pairs;
        }
    }
}
