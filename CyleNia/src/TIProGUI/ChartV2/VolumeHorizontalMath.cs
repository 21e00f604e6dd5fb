using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// One saved volume profile range: a window of time, either fixed or following a preset,
    /// and optionally running up to now.
    /// </summary>
    public struct VolumeRange
    {
        /// <summary>Time T of the window start, inclusive.</summary>
        public double StartTimeT;

        /// <summary>Time T of the window end, inclusive. Recomputed when <see cref="ToNow"/> is set.</summary>
        public double EndTimeT;

        /// <summary>End of the window is now; it ignores <see cref="EndTimeT"/> and slides with every bar.</summary>
        public bool ToNow;

        /// <summary>Start of the window is one of the presets; <see cref="StartTimeT"/> is ignored and recomputed.</summary>
        public VolumePreset Preset;

        public VolumeRange(double startTimeT, double endTimeT)
        {
            // Ends given in either order are swapped so Start is never after End.
            StartTimeT = Math.Min(startTimeT, endTimeT);
            EndTimeT = Math.Max(startTimeT, endTimeT);
            ToNow = false;
            Preset = VolumePreset.None;
        }

        public VolumeRange(double startTimeT, double endTimeT, bool toNow) : this(startTimeT, endTimeT) { ToNow = toNow; }

        /// <summary>
        /// A preset range always runs to now; its times are placeholders until resolved.
        /// </summary>
        public static VolumeRange Of(VolumePreset preset) { return new VolumeRange(0, 0, true) { Preset = preset }; }
    }

    /// <summary>Saved settings for one volume profile.</summary>
    public sealed class VolumeHorizontalSettings
    {
        /// <summary>Horizontal rule at each edge of the value area.</summary>
        public bool ShowValueAreaLines;
        public int Rows = 24;
        public bool UpDown = true;
        public int ValueAreaPercent = 70;
        public bool PlaceLeft = true;
        public int WidthPercent = 30;
        public bool ShowPoc = true;
        public bool ShowTotal = true;

        public string UpColor = "#3B82F6";
        public string DownColor = "#F59E0B";
        public string TotalColor = "#7C9CBF";
        public string PocColor = "#EF4444";

        public int Opacity = 80;
        public List<VolumeRange> Ranges = new List<VolumeRange>();

        public VolumeHorizontalSettings Clone()
        {
            // MemberwiseClone shares the list, so Ranges is copied to keep edits to the copy away
            // from the original.
            VolumeHorizontalSettings copy = (VolumeHorizontalSettings)MemberwiseClone();
            copy.Ranges = new List<VolumeRange>(Ranges);
            return copy;
        }

        public static VolumeHorizontalSettings Defaults() { return new VolumeHorizontalSettings(); }

        /// <summary>
        /// JSON for this profile's style, colors and ranges.
        /// </summary>
        public string ToJson()
        {
            Newtonsoft.Json.Linq.JArray rangeList = new Newtonsoft.Json.Linq.JArray();
            foreach (VolumeRange range in Ranges)
            {
                Newtonsoft.Json.Linq.JObject entry = new Newtonsoft.Json.Linq.JObject { { "Start", range.StartTimeT }, { "End", range.EndTimeT } };
                // Now and Preset are written only when set, so plain ranges stay short.
                if (range.ToNow) { entry["Now"] = true; }
                if (range.Preset != VolumePreset.None) { entry["Preset"] = PresetName(range.Preset); }
                rangeList.Add(entry);
            }
            Newtonsoft.Json.Linq.JObject json = new Newtonsoft.Json.Linq.JObject
            {
                { "Rows", Rows }, { "UpDown", UpDown }, { "ValueAreaPercent", ValueAreaPercent },
                { "PlaceLeft", PlaceLeft }, { "WidthPercent", WidthPercent }, { "ShowPoc", ShowPoc }, { "ShowValueAreaLines", ShowValueAreaLines },
                { "UpColor", UpColor }, { "DownColor", DownColor }, { "TotalColor", TotalColor }, { "PocColor", PocColor },
                { "Opacity", Opacity }, { "ShowTotal", ShowTotal }, { "Ranges", rangeList }
            };
            return Newtonsoft.Json.JsonConvert.SerializeObject(json);
        }

        /// <summary>
        /// Same, with the ranges left out and the presets given as a "Presets" array of names,
        /// which <see cref="FromJson"/> reads back.
        /// </summary>
        public string ToJsonForNextWindow()
        {
            VolumeHorizontalSettings presetsOnly = Clone();
            // Clearing the clone's ranges leaves this instance's Ranges intact; the loop below
            // still reads them.
            presetsOnly.Ranges.Clear();
            Newtonsoft.Json.Linq.JObject json = Newtonsoft.Json.Linq.JObject.Parse(presetsOnly.ToJson());
            Newtonsoft.Json.Linq.JArray presets = new Newtonsoft.Json.Linq.JArray();
            foreach (VolumeRange range in Ranges)
            {
                if (range.Preset != VolumePreset.None) { presets.Add(PresetName(range.Preset)); }
            }
            // With no presets the key is left out, so FromJson sees no ranges at all.
            if (presets.Count > 0) { json["Presets"] = presets; }
            return Newtonsoft.Json.JsonConvert.SerializeObject(json);
        }

        /// <summary>
        /// <paramref name="json"/> with its color keys removed. Blank or unparsable input is
        /// returned unchanged.
        /// </summary>
        public static string WithoutColors(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) { return json; }
            Newtonsoft.Json.Linq.JObject parsed;
            try { parsed = Newtonsoft.Json.Linq.JObject.Parse(json); }
            catch (Exception) { return json; }
            // Any other keys pass through as they are.
            foreach (string key in new[] { "UpColor", "DownColor", "TotalColor", "PocColor" }) { parsed.Remove(key); }
            return Newtonsoft.Json.JsonConvert.SerializeObject(parsed);
        }

        /// <summary>
        /// Starts from the defaults and applies only the keys present and valid, clamped to
        /// their allowed ranges.
        /// </summary>
        public static VolumeHorizontalSettings FromJson(string json)
        {
            VolumeHorizontalSettings result = Defaults();
            if (string.IsNullOrWhiteSpace(json)) { return result; }
            Newtonsoft.Json.Linq.JObject parsed;
            try { parsed = Newtonsoft.Json.Linq.JObject.Parse(json); }
            catch (Exception) { return result; }

            Newtonsoft.Json.Linq.JToken value;
            // Rows is clamped to 2..200 here, tighter than the 2..500 that Compute accepts.
            if (IsNumber(value = parsed["Rows"])) { result.Rows = Math.Max(2, Math.Min(200, (int)value)); }
            if (IsBool(value = parsed["UpDown"])) { result.UpDown = (bool)value; }
            if (IsNumber(value = parsed["ValueAreaPercent"])) { result.ValueAreaPercent = Math.Max(10, Math.Min(100, (int)value)); }
            if (IsBool(value = parsed["PlaceLeft"])) { result.PlaceLeft = (bool)value; }
            if (IsNumber(value = parsed["WidthPercent"])) { result.WidthPercent = Math.Max(5, Math.Min(100, (int)value)); }
            if (IsBool(value = parsed["ShowPoc"])) { result.ShowPoc = (bool)value; }
            if (IsBool(value = parsed["ShowValueAreaLines"])) { result.ShowValueAreaLines = (bool)value; }
            if (IsBool(value = parsed["ShowTotal"])) { result.ShowTotal = (bool)value; }
            if (IsNumber(value = parsed["Opacity"])) { result.Opacity = Math.Max(10, Math.Min(100, (int)value)); }
            if (IsColor(parsed["UpColor"])) { result.UpColor = (string)parsed["UpColor"]; }
            if (IsColor(parsed["DownColor"])) { result.DownColor = (string)parsed["DownColor"]; }
            if (IsColor(parsed["TotalColor"])) { result.TotalColor = (string)parsed["TotalColor"]; }
            if (IsColor(parsed["PocColor"])) { result.PocColor = (string)parsed["PocColor"]; }

            Newtonsoft.Json.Linq.JArray ranges = parsed["Ranges"] as Newtonsoft.Json.Linq.JArray;
            if (ranges != null)
            {
                // At most the first 20 saved ranges are read; bad entries still count toward those
                // 20.
                foreach (Newtonsoft.Json.Linq.JToken entry in Enumerable.Take(ranges, 20))
                {
                    if (!(entry is Newtonsoft.Json.Linq.JObject item) || !IsNumber(item["Start"]) || !IsNumber(item["End"])) { continue; }
                    VolumeRange range = new VolumeRange((double)item["Start"], (double)item["End"], IsBool(item["Now"]) && (bool)item["Now"]);
                    VolumePreset preset = item["Preset"] != null && item["Preset"].Type == Newtonsoft.Json.Linq.JTokenType.String ? PresetOf((string)item["Preset"]) : VolumePreset.None;
                    // A named preset forces ToNow, whatever the saved Now flag says.
                    if (preset != VolumePreset.None) { range.Preset = preset; range.ToNow = true; }
                    result.Ranges.Add(range);
                }
            }
            if (parsed["Presets"] is Newtonsoft.Json.Linq.JArray presets)
            {
                foreach (Newtonsoft.Json.Linq.JToken item in presets)
                {
                    VolumePreset preset = item != null && item.Type == Newtonsoft.Json.Linq.JTokenType.String ? PresetOf((string)item) : VolumePreset.None;
                    // Presets add no duplicates and respect the same 20-range cap after any ranges
                    // read above.
                    if (preset != VolumePreset.None && result.Ranges.Count < 20 && !Enumerable.Any(result.Ranges, r => r.Preset == preset)) { result.Ranges.Add(VolumeRange.Of(preset)); }
                }
            }
            return result;
        }

        private static string PresetName(VolumePreset preset)
        {
            switch (preset)
            {
                case VolumePreset.SinceTheOpen: return "open";
                case VolumePreset.ThisSession: return "session";
                case VolumePreset.LastFiveDays: return "days5";
                // None maps to an empty name, which PresetOf reads back as None.
                default: return "";
            }
        }

        private static VolumePreset PresetOf(string name)
        {
            switch (name)
            {
                case "open": return VolumePreset.SinceTheOpen;
                case "session": return VolumePreset.ThisSession;
                case "days5": return VolumePreset.LastFiveDays;
                default: return VolumePreset.None;
            }
        }

        private static bool IsNumber(Newtonsoft.Json.Linq.JToken t) { return t != null && (t.Type == Newtonsoft.Json.Linq.JTokenType.Integer || t.Type == Newtonsoft.Json.Linq.JTokenType.Float); }

        private static bool IsBool(Newtonsoft.Json.Linq.JToken t) { return t != null && t.Type == Newtonsoft.Json.Linq.JTokenType.Boolean; }

        private static bool IsColor(Newtonsoft.Json.Linq.JToken t) { return t != null && t.Type == Newtonsoft.Json.Linq.JTokenType.String && TiWaveSettings.IsColor((string)t); }
    }

    /// <summary>One row of a volume-at-price histogram, split by bar direction.</summary>
    public struct VolumeRow
    {
        public double Low;
        public double High;
        public double Up;
        public double Down;
        public bool InValueArea;
        public double Total { get { return Up + Down; } }
    }

    /// <summary>
    /// A computed profile: the price levels, where Point of Control is, and which rows make up
    /// the value area.
    /// </summary>
    public sealed class VolumeProfile
    {
        public VolumeRow[] Rows = new VolumeRow[0];
        public int PocIndex;

        /// <summary>Largest row total.</summary>
        public double MaxTotal;

        public double TotalVolume;

        public double ValueLow;

        public double ValueHigh;

        public double Poc { get { return Rows.Length == 0 ? 0 : (Rows[PocIndex].Low + Rows[PocIndex].High) / 2; } }
    }

    /// <summary>
    /// Pure math for the volume-at-price profile.
    /// </summary>
    public static class VolumeHorizontalMath
    {
        /// <summary>
        /// Builds a volume-at-price histogram across [<paramref name="first"/>, <paramref name="last"/>].
        /// Each bar's volume is spread over the rows its range touches, in proportion to the
        /// overlap.
        /// </summary>
        public static VolumeProfile Compute(IList<ChartBar> bars, int first, int last, int rows, int valueAreaPercent)
        {
            if (bars == null || first < 0 || last >= bars.Count || last < first) { return null; }
            // Clamped so the step below is never zero from a row count and the array stays
            // bounded.
            rows = Math.Max(2, Math.Min(500, rows));

            double low = double.MaxValue;
            double high = double.MinValue;
            for (int i = first; i <= last; i++)
            {
                low = Math.Min(low, bars[i].Low);
                high = Math.Max(high, bars[i].High);
            }
            // Also rejects a window where every bar has the same price, which would make step
            // zero.
            if (!(high > low)) { return null; }

            double step = (high - low) / rows;
            VolumeRow[] profile = new VolumeRow[rows];
            for (int i = 0; i < rows; i++)
            {
                profile[i].Low = low + i * step;
                // The top row ends exactly at the high, so rounding in i * step cannot leave the
                // highest price outside every row.
                profile[i].High = i == rows - 1 ? high : low + (i + 1) * step;
            }

            double total = 0;
            for (int i = first; i <= last; i++)
            {
                ChartBar bar = bars[i];
                // Zero, negative or NaN volume is skipped and not counted in the total.
                if (!(bar.Volume > 0)) { continue; }
                total += bar.Volume;
                // A flat bar where close equals open counts as up.
                bool up = bar.Close >= bar.Open;
                // A bar with no range has nothing to share out, so all its volume goes to the row
                // holding its price.
                if (!(bar.High > bar.Low))
                {
                    // Floor is clamped because the high lands exactly on index rows, one past the
                    // last row.
                    int r = Math.Max(0, Math.Min(rows - 1, (int)Math.Floor((bar.Low - low) / step)));
                    if (up) { profile[r].Up += bar.Volume; } else { profile[r].Down += bar.Volume; }
                    continue;
                }
                int from = Math.Max(0, Math.Min(rows - 1, (int)Math.Floor((bar.Low - low) / step)));
                int to = Math.Max(0, Math.Min(rows - 1, (int)Math.Floor((bar.High - low) / step)));
                for (int r = from; r <= to; r++)
                {
                    double overlap = Math.Min(bar.High, profile[r].High) - Math.Max(bar.Low, profile[r].Low);
                    if (overlap <= 0) { continue; }
                    // Volume per unit of price: a bar from 10 to 12 with 600 volume puts 150 into
                    // a row covering 11 to 11.5.
                    double part = bar.Volume * overlap / (bar.High - bar.Low);
                    if (up) { profile[r].Up += part; } else { profile[r].Down += part; }
                }
            }
            if (!(total > 0)) { return null; }

            int pocIndex = 0;
            for (int i = 1; i < rows; i++)
            {
                // Strict greater-than keeps the lowest row on ties.
                if (profile[i].Total > profile[pocIndex].Total) { pocIndex = i; }
            }

            // Value area: the band holding valueAreaPercent of the volume. Start at Point of
            // Control and take whichever neighbouring row holds more, repeating until that share
            // is covered. Rows, not a continuous price range, so a single thin row can never be
            // cut in half.
            int valueLow = pocIndex;
            int valueHigh = pocIndex;
            double covered = profile[pocIndex].Total;
            // The percent is clamped to 1..100; 70 of a total of 1000 gives a target of 700.
            double target = total * Math.Max(1, Math.Min(100, valueAreaPercent)) / 100;
            // The small tolerance stops float rounding from adding one extra row once the share is
            // reached; the loop also ends when every row is taken.
            while (covered < target - 1e-9 && (valueLow > 0 || valueHigh < rows - 1))
            {
                double above = valueHigh < rows - 1 ? profile[valueHigh + 1].Total : -1;
                double below = valueLow > 0 ? profile[valueLow - 1].Total : -1;
                // On a tie the row above is taken first; -1 marks a side with no rows left so it
                // is never picked.
                if (above >= below) { valueHigh++; covered += profile[valueHigh].Total; }
                else { valueLow--; covered += profile[valueLow].Total; }
            }
            for (int i = valueLow; i <= valueHigh; i++) { profile[i].InValueArea = true; }

            double maxRow = 0;
            foreach (VolumeRow row in profile) { maxRow = Math.Max(maxRow, row.Total); }
            return new VolumeProfile
            {
                Rows = profile,
                PocIndex = pocIndex,
                MaxTotal = maxRow,
                TotalVolume = total,
                ValueLow = profile[valueLow].Low,
                ValueHigh = profile[valueHigh].High
            };
        }

        /// <summary>
        /// Splits a length into the up part, in proportion to <paramref name="up"/> over
        /// <paramref name="total"/>, and the rest.
        /// </summary>
        public static void SplitLength(double length, double up, double total, out double upLength, out double downLength)
        {
            // Clamped to 0..length so a stale up value above total cannot overflow the bar; with
            // no total the whole length goes to down.
            upLength = total > 0 ? Math.Max(0, Math.Min(length, length * up / total)) : 0;
            downLength = length - upLength;
        }

        /// <summary>
        /// Pins a range's ends to the live bar line: a <see cref="VolumePreset"/> start is recomputed
        /// and a to-now end tracks the newest bar.
        /// </summary>
        public static VolumeRange Resolve(VolumeRange range, IList<ChartBar> bars, SessionCalendar calendar)
        {
            // With no bars the range is returned unresolved.
            if (bars == null || bars.Count == 0) { return range; }
            double latest = bars[bars.Count - 1].TimeT;
            // If the preset finds no bars, the old start is kept.
            if (range.Preset != VolumePreset.None && PresetStart(bars, calendar, range.Preset, out double start)) { range.StartTimeT = start; }
            // The end is never before the start, even if the newest bar is older than the start.
            if (range.ToNow || range.Preset != VolumePreset.None) { range.EndTimeT = Math.Max(range.StartTimeT, latest); }
            return range;
        }

        /// <summary>
        /// First bar's time T for one preset, relative to the newest bar: since the day's open -- the
        /// first bar at or after the session open -- this session, or the first bar of five days ago.
        /// A preset with no bars in that window has no start.
        /// </summary>
        public static bool PresetStart(IList<ChartBar> bars, SessionCalendar calendar, VolumePreset preset, out double startTimeT)
        {
            startTimeT = 0;
            if (bars == null || bars.Count == 0 || calendar == null || preset == VolumePreset.None) { return false; }
            DateTime latestDay = LocalTime(bars[bars.Count - 1], calendar).Date;
            // Five days counts the newest day, so the calendar ordinal goes back four, across
            // whatever days the calendar skips.
            DateTime firstDay = preset == VolumePreset.LastFiveDays ? calendar.DateOf(calendar.Ordinal(latestDay) - 4) : latestDay;
            int dayStart = -1;
            int sinceOpen = -1;
            // Walks back from the newest bar and stops at the first bar before the window, so
            // dayStart ends on the window's earliest bar.
            for (int i = bars.Count - 1; i >= 0; i--)
            {
                DateTime when = LocalTime(bars[i], calendar);
                if (when.Date < firstDay) { break; }
                dayStart = i;
                if (preset == VolumePreset.SinceTheOpen && when.Date == latestDay && when.TimeOfDay.TotalMinutes >= calendar.OpenMinute)
                {
                    sinceOpen = i;
                }
            }
            // Since the open falls back to the day's first bar when no bar is at or after the open
            // minute.
            int start = preset == VolumePreset.SinceTheOpen && sinceOpen >= 0 ? sinceOpen : dayStart;
            if (start < 0) { return false; }
            startTimeT = bars[start].TimeT;
            return true;
        }

        private static DateTime LocalTime(ChartBar bar, SessionCalendar calendar) { return TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(bar.TimeT), calendar.Zone); }

        /// <summary>
        /// Loop bar indices of the first and last bars inside a resolved range, or false when no bar
        /// in the loop is inside it.
        /// </summary>
        public static bool IndexRange(IList<ChartBar> bars, VolumeRange range, out int first, out int last)
        {
            first = -1;
            last = -1;
            if (bars == null) { return false; }
            // Bars are in time order, so the loop stops at the first bar past the range's end.
            for (int i = 0; i < bars.Count; i++)
            {
                // Time T values are inclusive at both ends.
                if (bars[i].TimeT < range.StartTimeT) { continue; }
                if (bars[i].TimeT > range.EndTimeT) { break; }
                if (first < 0) { first = i; }
                last = i;
            }
            return first >= 0;
        }
    }
}
