/*
 * Holds the surf's pacing numbers and the windows' on/off choices, and turns them into a
 * line-per-setting text block and back. Every numeric setter clamps, so stored values always sit
 * inside the Min and Max constants. Per-window overrides live in a dictionary whose entries are
 * dropped again once both of their numbers are cleared. Explicit On and Off sets take precedence
 * over the kind-based default in IsOn. IdeaSurfUserSettings keeps the ToText block as one
 * user-scoped string, and FromText rebuilds a SurfSettings from it, seeding seconds and per-window
 * count from optional defaults before the stored lines override them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CyleNia.TIProGUI.IdeaSurfV2
{
    // The surf's own numbers: the pace, how many stocks each window offers,
    // per-window overrides and which windows take part.
    public sealed class SurfSettings
    {
        public const int DefaultSeconds = 11;
        public const int MinSeconds = 3;
        public const int MaxSeconds = 60;
        public const int DefaultPerWindow = 3;
        public const int MinPerWindow = 1;
        public const int MaxPerWindow = 10;
        public const int DefaultHoldAfterSeconds = 3;
        public const int MinHoldAfterSeconds = 0;
        public const int MaxHoldAfterSeconds = 30;
        public const int DefaultRecentMinutes = 10;
        public const int MinRecentMinutes = 1;
        public const int MaxRecentMinutes = 120;

        // The values the seconds spinner steps through.
        public static readonly int[] SecondsSteps = { 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 20, 25, 30, 45, 60 };

        /// <summary>
        /// Each backing field starts at its default, which already lies inside its range; after
        /// that, only the clamping setters write these fields.
        /// </summary>
        private int _seconds = DefaultSeconds;
        private int _perWindow = DefaultPerWindow;
        private int _holdAfter = DefaultHoldAfterSeconds;
        private int _recentMinutes = DefaultRecentMinutes;
        /// <summary>
        /// Holds an entry only while at least one of its two numbers is set, because both setters
        /// call Tidy after every change. Keys are compared ordinally.
        /// </summary>
        private readonly Dictionary<string, WindowNumbers> _windows = new Dictionary<string, WindowNumbers>(StringComparer.Ordinal);

        public int Seconds
        {
            get => _seconds;
            // Out-of-range values are pulled to the nearest bound rather than rejected, so 2 is
            // stored as 3 and 90 as 60.
            set => _seconds = Clamp(value, MinSeconds, MaxSeconds);
        }

        public int PerWindow
        {
            get => _perWindow;
            set => _perWindow = Clamp(value, MinPerWindow, MaxPerWindow);
        }

        public int HoldAfterSeconds
        {
            get => _holdAfter;
            set => _holdAfter = Clamp(value, MinHoldAfterSeconds, MaxHoldAfterSeconds);
        }

        public int RecentAlertMinutes
        {
            get => _recentMinutes;
            set => _recentMinutes = Clamp(value, MinRecentMinutes, MaxRecentMinutes);
        }

        /// <summary>
        /// Written as "done" or "new"; on reading, anything other than "done" counts as false.
        /// </summary>
        public bool HeroDone { get; set; }

        /// <summary>
        /// Kept as an opaque string; ToText leaves the line out when it is empty.
        /// </summary>
        public string Bounds { get; set; } = "";

        /// <summary>
        /// SetOn and FromText keep a key in only one of Off and On. Callers can still add to both
        /// sets directly, and in that case IsOn lets On win because it checks On first.
        /// </summary>
        public HashSet<string> Off { get; } = new HashSet<string>(StringComparer.Ordinal);

        public HashSet<string> On { get; } = new HashSet<string>(StringComparer.Ordinal);

        // A window's own stock count, or the shared one.
        public int StocksFor(string key)
        {
            WindowNumbers own;
            // A null key is looked up as "", the same key OwnOf files it under. A window that has
            // only its seconds overridden still gets PerWindow here.
            if (!_windows.TryGetValue(key ?? "", out own) || !own.Stocks.HasValue)
                return PerWindow;
            return own.Stocks.Value;
        }

        // A window's own seconds, or the shared ones.
        public int SecondsFor(string key)
        {
            WindowNumbers own;
            if (!_windows.TryGetValue(key ?? "", out own) || !own.Seconds.HasValue)
                return Seconds;
            return own.Seconds.Value;
        }

        /// <summary>
        /// Because Tidy prunes empty entries, this means that at least one override is currently
        /// set.
        /// </summary>
        public bool HasOwnNumbers(string key) => _windows.ContainsKey(key ?? "");

        public int? OwnStocks(string key)
        {
            WindowNumbers own;
            // Unlike StocksFor, this gives the override itself and null when none is set, so a
            // caller can tell "shared" apart from "same as shared".
            return _windows.TryGetValue(key ?? "", out own) ? own.Stocks : null;
        }

        public int? OwnSeconds(string key)
        {
            WindowNumbers own;
            return _windows.TryGetValue(key ?? "", out own) ? own.Seconds : null;
        }

        // Null goes back to the shared number.
        public void SetWindowStocks(string key, int? stocks)
        {
            var own = OwnOf(key);
            // The clamp matches the shared PerWindow range, so an override of 15 is stored as 10.
            own.Stocks = stocks.HasValue ? Clamp(stocks.Value, MinPerWindow, MaxPerWindow) : (int?)null;
            // Tidy must follow every change, or clearing both numbers would leave an empty entry
            // and HasOwnNumbers would still report true.
            Tidy(key, own);
        }

        public void SetWindowSeconds(string key, int? seconds)
        {
            var own = OwnOf(key);
            own.Seconds = seconds.HasValue ? Clamp(seconds.Value, MinSeconds, MaxSeconds) : (int?)null;
            Tidy(key, own);
        }

        private WindowNumbers OwnOf(string key)
        {
            key = key ?? "";
            WindowNumbers own;
            // May create an empty entry. Every caller must fill it and then call Tidy.
            if (!_windows.TryGetValue(key, out own))
                _windows[key] = own = new WindowNumbers();
            return own;
        }

        // A window with no numbers of its own is forgotten.
        private void Tidy(string key, WindowNumbers own)
        {
            if (!own.Stocks.HasValue && !own.Seconds.HasValue)
                _windows.Remove(key ?? "");
        }

        // An explicit choice wins; otherwise the window's kind decides.
        public bool IsOn(string key, string kind)
        {
            key = key ?? "";
            if (On.Contains(key))
                return true;
            if (Off.Contains(key))
                return false;
            // The key does not affect the default; only the kind is compared.
            return OnByDefault(key, kind);
        }

        public void SetOn(string key, bool on)
        {
            key = key ?? "";
            // Removing from the opposite set keeps the two disjoint, so the last choice made is
            // the one IsOn sees.
            if (on)
            {
                Off.Remove(key);
                On.Add(key);
                return;
            }
            On.Remove(key);
            Off.Add(key);
        }

        public static bool OnByDefault(string key, string kind) =>
            kind == "Top List" || kind == "Alerts" || kind == "Price Alerts";

        /// <summary>
        /// Assumes min &lt;= max, which every constant pair above satisfies.
        /// </summary>
        private static int Clamp(int value, int min, int max) =>
            value < min ? min : value > max ? max : value;

        // The next step up (direction > 0) or down from the given seconds.
        public static int StepSeconds(int seconds, int direction)
        {
            // Values between steps snap to the listed neighbour. Going up, 15 gives 20 and 17 also
            // gives 20, while 60 has nothing larger and returns MaxSeconds. Any direction of 0 or
            // below goes down, so 15 gives 14 and 3 falls back to MinSeconds.
            if (direction > 0)
            {
                foreach (var step in SecondsSteps)
                {
                    if (step > seconds)
                        return step;
                }
                return MaxSeconds;
            }
            for (var i = SecondsSteps.Length - 1; i >= 0; i--)
            {
                if (SecondsSteps[i] < seconds)
                    return SecondsSteps[i];
            }
            return MinSeconds;
        }

        // Starts from the numbers the configuration gives, where it gives any.
        public static SurfSettings Defaults(int configuredMilliseconds, int configuredPerWindow)
        {
            var settings = new SurfSettings();
            if (configuredMilliseconds > 0)
                settings.Seconds = (int)Math.Round(configuredMilliseconds / 1000.0);
            // Zero or negative configured values leave the built-in defaults in place.
            if (configuredPerWindow > 0)
                settings.PerWindow = configuredPerWindow;
            return settings;
        }

        // One "name=value" line per setting.
        public string ToText()
        {
            var text = new StringBuilder();
            // Invariant culture keeps the digits readable by FromText's invariant TryParse
            // whatever the user's locale.
            text.Append("seconds=").Append(Seconds.ToString(CultureInfo.InvariantCulture)).Append('\n');
            text.Append("perWindow=").Append(PerWindow.ToString(CultureInfo.InvariantCulture)).Append('\n');
            text.Append("hero=").Append(HeroDone ? "done" : "new").Append('\n');
            if (!string.IsNullOrEmpty(Bounds))
                text.Append("bounds=").Append(Bounds).Append('\n');
            text.Append("holdAfter=").Append(HoldAfterSeconds.ToString(CultureInfo.InvariantCulture)).Append('\n');
            text.Append("recentAlerts=").Append(RecentAlertMinutes.ToString(CultureInfo.InvariantCulture)).Append('\n');

            // Sorting makes the output stable for the same settings. An unset half is written as
            // "-", which fails TryParse on reading and so stays unset.
            foreach (var window in _windows.OrderBy(w => w.Key, StringComparer.Ordinal))
            {
                var stocks = window.Value.Stocks.HasValue
                    ? window.Value.Stocks.Value.ToString(CultureInfo.InvariantCulture)
                    : "-";
                var seconds = window.Value.Seconds.HasValue
                    ? window.Value.Seconds.Value.ToString(CultureInfo.InvariantCulture)
                    : "-";
                // The key goes last, so it may itself contain ';', because FromText splits into at
                // most three parts. Line breaks inside a key become spaces, which means the key
                // read back is the altered one.
                text.Append("win=").Append(stocks).Append(';').Append(seconds).Append(';')
                    .Append(window.Key.Replace('\n', ' ').Replace('\r', ' ')).Append('\n');
            }
            foreach (var key in Off.OrderBy(k => k, StringComparer.Ordinal))
                text.Append("off=").Append(key.Replace('\n', ' ').Replace('\r', ' ')).Append('\n');
            foreach (var key in On.OrderBy(k => k, StringComparer.Ordinal))
                text.Append("on=").Append(key.Replace('\n', ' ').Replace('\r', ' ')).Append('\n');
            return text.ToString();
        }

        // Reads a ToText block. Unknown or unreadable lines are skipped.
        public static SurfSettings FromText(string text, SurfSettings defaults = null)
        {
            var settings = new SurfSettings();
            // Only these two are taken from defaults. Hold-after, recent-alert minutes, hero,
            // bounds and the window data start from this instance's own defaults.
            if (defaults != null)
            {
                settings.Seconds = defaults.Seconds;
                settings.PerWindow = defaults.PerWindow;
            }
            if (string.IsNullOrEmpty(text))
                return settings;

            // Splitting on '\n' and trimming a trailing '\r' reads both LF and CRLF text.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                var equals = line.IndexOf('=');
                // Skips lines with no '=' and lines that begin with '=' (an empty name). The value
                // keeps everything after the first '=', so it may contain more '=' signs.
                if (equals <= 0)
                    continue;
                var name = line.Substring(0, equals);
                var value = line.Substring(equals + 1);
                int number;
                // Unknown names fall through untouched. A repeated name simply overwrites the
                // earlier value, because lines are applied in order.
                switch (name)
                {
                    case "seconds":
                        // Parsed numbers still go through the clamping setters, so "seconds=200"
                        // loads as 60.
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                            settings.Seconds = number;
                        break;
                    case "perWindow":
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                            settings.PerWindow = number;
                        break;
                    case "hero":
                        settings.HeroDone = value == "done";
                        break;
                    case "bounds":
                        settings.Bounds = value;
                        break;
                    case "holdAfter":
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                            settings.HoldAfterSeconds = number;
                        break;
                    case "recentAlerts":
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                            settings.RecentAlertMinutes = number;
                        break;
                    case "win":
                        // For "win=5;-;A;B" the parts are "5", "-" and "A;B": the window "A;B"
                        // gets 5 stocks and keeps the shared seconds.
                        var parts = value.Split(new[] { ';' }, 3);
                        // A line with fewer than three parts, or an empty key, is ignored as a
                        // whole.
                        if (parts.Length != 3 || parts[2].Length == 0)
                            break;
                        if (int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                            settings.SetWindowStocks(parts[2], number);
                        if (int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                            settings.SetWindowSeconds(parts[2], number);
                        break;
                    case "off":
                        if (value.Length > 0)
                        {
                            // Each on/off line also removes the key from the other set, so a later
                            // line about the same key wins.
                            settings.Off.Add(value);
                            settings.On.Remove(value);
                        }
                        break;
                    case "on":
                        if (value.Length > 0)
                        {
                            settings.On.Add(value);
                            settings.Off.Remove(value);
                        }
                        break;
                }
            }
            return settings;
        }

        /// <summary>
        /// Each number is nullable on its own; null means that number follows the shared setting.
        /// </summary>
        private sealed class WindowNumbers
        {
            public int? Stocks;
            public int? Seconds;
        }
    }

    // The surf's own saved user settings, kept apart from the rest.
    public sealed class IdeaSurfUserSettings : ApplicationSettingsBase
    {
        // A SurfSettings.ToText block.
        [UserScopedSetting, DefaultSettingValue("")]
        public string State
        {
            // Read and written through the ApplicationSettingsBase indexer. The default is empty,
            // and FromText turns empty text into plain defaults.
            get => (string)this["State"];
            set => this["State"] = value;
        }

        /// <summary>
        /// Defaults to true; nothing in this class clears it.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool UpgradePending
        {
            get => (bool)this["UpgradePending"];
            set => this["UpgradePending"] = value;
        }
    }
}
