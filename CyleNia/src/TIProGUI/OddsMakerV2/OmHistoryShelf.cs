using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// The Past Shelf: every strategy the trader has finished reading, so they
    /// can look at it again, test it again, or throw it away.
    ///
    /// Everything here is pure. It does not touch the panel, the disk, or TI Pro,
    /// so it is tested without any of that.
    /// </summary>
    public static class OmHistoryShelf
    {
        /// <summary>
        /// How many unpinned strategies are kept. Pinned strategies sit above
        /// this floor and are never cut.
        /// </summary>
        public const int Cap = 100;

        /// <summary>How many points are kept for the drawing.</summary>
        public const int CurvePoints = 200;

        /// <summary>The name of the strategy the shelf starts with.</summary>
        public const string StarterName = "Buy Breakouts";

        /// <summary>The settings of the strategy the shelf starts with.</summary>
        public const string StarterConfig = "form=1&Sh_NHP=on&MinFCP=2&MinRV=2&MinTV=300000&MinVol1=1000&MinVol5=300&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&WN=Buy+Breakouts";

        /// <summary>Thin a run's money curve to something worth keeping. Shape is what a drawing shows, and 200 points keeps it.</summary>
        public static double[] Thin(double[] curve, int max = CurvePoints)
        {
            // A null curve becomes an empty array so callers can take Length and enumerate without
            // checking.
            if (curve == null) return new double[0];
            // A curve already short enough comes back as the same array, not a copy. Below 2
            // points there is no first and last to span, so the curve is left whole.
            if (curve.Length <= max || max < 2) return curve;
            var thin = new double[max];
            for (var i = 0; i < max; i++)
            {
                // Indexes are spread evenly from first to last, so both ends are always kept. For
                // 1,000 points thinned to 200, point 1 reads index round(999/199) = 5 and point
                // 199 reads index 999.
                thin[i] = curve[(int)Math.Round(i * (curve.Length - 1) / (double)(max - 1))];
            }
            return thin;
        }

        /// <summary>The number the next run of this strategy gets: one more than the highest already used for that name.</summary>
        public static int NextRun(IEnumerable<OmStrategySnapshot> all, string name)
        {
            var highest = 0;
            foreach (var h in all ?? Enumerable.Empty<OmStrategySnapshot>())
            {
                // The name match is case-blind in the current culture, and a null name counts as
                // empty, so "buy breakouts" and "Buy Breakouts" share one run count.
                if (string.Equals(h.Name ?? "", name ?? "", StringComparison.CurrentCultureIgnoreCase) && h.RunNumber > highest) highest = h.RunNumber;
            }
            return highest + 1;
        }

        /// <summary>
        /// Give every unnumbered run of each strategy a number, in the order
        /// they were saved, after the highest number that name already has.
        /// </summary>
        public static void Number(List<OmStrategySnapshot> all)
        {
            if (all == null) return;
            // Grouping uses the upper-invariant name, which is close to, but not exactly, the
            // culture-blind match in NextRun.
            foreach (var group in all.GroupBy(h => (h.Name ?? "").ToUpperInvariant()))
            {
                // Unnumbered runs hold 0 or less, so a group with no numbered runs starts at 1.
                // With runs 1 and 3 present, new runs get 4, 5 and so on; the gap at 2 is never
                // filled.
                var next = group.Max(h => h.RunNumber) + 1;
                // The oldest unnumbered run gets the lowest new number, so numbers follow save
                // order.
                foreach (var h in group.Where(h => h.RunNumber <= 0).OrderBy(h => h.SavedAt)) h.RunNumber = next++;
            }
        }

        /// <summary><c>Run 03</c>, or nothing at all: the sentence must not say a run it does not know.</summary>
        public static string RunWords(OmStrategySnapshot h)
        {
            // A zero or negative number means the run was never numbered and shows as empty.
            // Numbers pad to two digits: 3 becomes "Run 03", while 120 stays "Run 120".
            return h != null && h.RunNumber > 0 ? "Run " + h.RunNumber.ToString("00", CultureInfo.CurrentCulture) : "";
        }

        /// <summary>
        /// Narrow what the shelf shows. Search is case-blind and every word must
        /// appear in the name.
        /// </summary>
        public static List<OmStrategySnapshot> Filter(IEnumerable<OmStrategySnapshot> all, string search, bool starredOnly, OmPastDays days, DateTime now)
        {
            DateTime from;
            switch (days)
            {
                case OmPastDays.Today: from = now.Date; break;
                // Six days back plus today makes seven calendar days. Month uses 29 days back for
                // thirty days in the same way.
                case OmPastDays.Week: from = now.Date.AddDays(-6); break;
                case OmPastDays.Month: from = now.Date.AddDays(-29); break;
                // Any other value sets no lower bound, so every saved date passes.
                default: from = DateTime.MinValue; break;
            }
            // Runs of spaces give no empty words. An empty search has no words, and All over no
            // words is true, so every row passes.
            var words = (search ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return (all ?? Enumerable.Empty<OmStrategySnapshot>()).Where(h =>
                (!starredOnly || h.Pinned)
                && h.SavedAt >= from
                && words.All(w => (h.Name ?? "").IndexOf(w, StringComparison.CurrentCultureIgnoreCase) >= 0))
                .OrderByDescending(h => h.SavedAt).ToList();
        }

        /// <summary>The opened drawer's named stretches: <c>Last 7 days</c>, not the bare word, because the drawer says what it keeps.</summary>
        public static string DaysWords(OmPastDays days)
        {
            switch (days)
            {
                case OmPastDays.Today: return "Today";
                case OmPastDays.Week: return "Last 7 days";
                case OmPastDays.Month: return "Last 30 days";
                default: return "All time";
            }
        }

        /// <summary>
        /// How often the strategy made money, or a dash when it has not been
        /// tested or has no trades.
        /// </summary>
        public static string WinRateWords(OmStrategySnapshot h)
        {
            return h == null || !Tested(h) || h.Trades <= 0 ? "—" : h.WinPercent.ToString("0.0", CultureInfo.CurrentCulture) + "%";
        }

        /// <summary>The drawer's last line: how long, what money, which way.</summary>
        public static string Footer(OmStrategySnapshot h)
        {
            if (h == null) return "";
            var parts = new List<string>();
            if (h.Days > 0) parts.Add(h.Days.ToString("N0", CultureInfo.CurrentCulture) + (h.Days == 1 ? " day" : " days"));
            if (Tested(h)) parts.Add((string.IsNullOrEmpty(h.SizeWords) ? "$1,000" : h.SizeWords) + " per trade");
            parts.Add(h.Long ? "Long" : "Short");
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// The heading a saved strategy sits under: Today, Yesterday, Earlier
        /// this week, and only then a date.
        /// </summary>
        public static string DayGroup(DateTime when, DateTime now)
        {
            var d = when.Date;
            var today = now.Date;
            // A save dated after today, for example when the clock moved back, still counts as
            // Today.
            if (d >= today) return "Today";
            if (d == today.AddDays(-1)) return "Yesterday";
            // This gives the Monday that starts the week. On a Sunday, (0 + 6) % 7 = 6 steps back
            // to Monday; on a Monday, (1 + 6) % 7 = 0.
            var weekStart = today.AddDays(-((int)today.DayOfWeek + 6) % 7);
            if (d >= weekStart) return "Earlier this week";
            // The year is shown only for dates outside the current year.
            return d.ToString(d.Year == today.Year ? "ddd MMM d" : "ddd MMM d, yyyy", CultureInfo.CurrentCulture);
        }

        /// <summary>Pinned first, then newest.</summary>
        public static List<OmStrategySnapshot> Ordered(IEnumerable<OmStrategySnapshot> all)
        {
            return (all ?? Enumerable.Empty<OmStrategySnapshot>()).OrderByDescending(h => h.Pinned).ThenByDescending(h => h.SavedAt).ToList();
        }

        /// <summary>Cut the oldest UNPINNED strategies back to <see cref="Cap"/>. Pinned ones outlive the cut: a strategy the trader chose to keep is not storage.</summary>
        public static void Trim(List<OmStrategySnapshot> all, int cap = Cap)
        {
            // The list is sorted newest first and copied with ToList before removing, so the
            // removal does not change the sequence being enumerated. A negative cap counts as 0,
            // which removes every unpinned row.
            foreach (var stale in all.Where(h => !h.Pinned).OrderByDescending(h => h.SavedAt).ToList().Skip(Math.Max(0, cap)))
            {
                all.Remove(stale);
            }
        }

        /// <summary>
        /// What this strategy amounted to, as short phrases: days, trades, how
        /// many of those trades made money, the stake, and the side.
        /// </summary>
        public static List<string> Chips(OmStrategySnapshot h)
        {
            var chips = new List<string>();
            if (!Tested(h)) return chips;
            if (h.Days > 0) chips.Add(h.Days.ToString("N0", CultureInfo.CurrentCulture) + (h.Days == 1 ? " day" : " days"));
            chips.Add(h.Trades.ToString("N0", CultureInfo.CurrentCulture) + (h.Trades == 1 ? " trade" : " trades"));
            // A Winners value of -1 means the count is unknown, which is the default when the file
            // has no value. The chip then shows the percentage instead.
            if (h.Trades > 0) chips.Add(h.Winners >= 0 ? h.Winners.ToString("N0", CultureInfo.CurrentCulture) + " made money" : h.WinPercent.ToString("0", CultureInfo.CurrentCulture) + "% winners");
            if (!double.IsNaN(h.Made)) chips.Add((string.IsNullOrEmpty(h.SizeWords) ? "$1,000" : h.SizeWords) + " a trade");
            chips.Add(OmDirectionSelection.SideWord(h.Long));
            return chips;
        }

        /// <summary>
        /// Whether a strategy has been tested: it has a run, trades, or what was made.
        /// </summary>
        public static bool Tested(OmStrategySnapshot h)
        {
            // Made is NaN when nothing was made, so a real 0 still counts as tested.
            return h != null && (h.Run != null || h.Trades > 0 || !double.IsNaN(h.Made));
        }

        /// <summary>Serialise the shelf for its file.</summary>
        public static string ToJson(IEnumerable<OmStrategySnapshot> all)
        {
            var rows = new JArray();
            foreach (var h in all ?? Enumerable.Empty<OmStrategySnapshot>())
            {
                var row = new JObject
                {
                    ["config"] = h.Config ?? "",
                    ["name"] = h.Name ?? "",
                    ["words"] = h.ResultWords ?? "",
                    ["pinned"] = h.Pinned,
                    ["saved"] = h.SavedAt.ToString("o", CultureInfo.InvariantCulture),
                    ["long"] = h.Long,
                    ["trades"] = h.Trades,
                    ["days"] = h.Days,
                    ["winners"] = h.Winners,
                    ["win"] = Num(h.WinPercent),
                    ["return"] = Num(h.ReturnPercent),
                    ["made"] = Num(h.Made),
                    ["size"] = h.SizeWords ?? "",
                    ["run"] = h.RunNumber,
                    ["curve"] = new JArray(Thin(h.Curve).Select(v => Math.Round(v, 2)))
                };
                // Setup is written only when present. The reader treats a missing setup as null.
                if (h.Setup != null) row["setup"] = JObject.FromObject(h.Setup);
                rows.Add(row);
            }
            // Rows whose config is empty are still written here, but FromJson drops them when the
            // file is read back.
            return new JObject { ["version"] = 1, ["recent"] = rows }.ToString(Formatting.None);
        }

        /// <summary>
        /// Read the shelf back. Never throws on a damaged or missing field: a
        /// shelf that stops opening because one number went missing has lost
        /// more than that number was worth.
        /// </summary>
        public static List<OmStrategySnapshot> FromJson(string json)
        {
            var all = new List<OmStrategySnapshot>();
            if (string.IsNullOrWhiteSpace(json)) return all;
            JObject root;
            // Only JSON parse errors are caught here. A root that is valid JSON but not an object
            // would throw out of this method, not return an empty list.
            try { root = JObject.Parse(json); } catch (JsonException) { return all; }
            var recent = root["recent"] as JArray;
            if (recent == null) return all;
            foreach (var row in recent.OfType<JObject>())
            {
                try
                {
                    var config = (string)row["config"] ?? "";
                    // The config is the row's identity in the store, so a row without one cannot
                    // be matched, replaced or removed, and is dropped.
                    if (config.Length == 0) continue;
                    var h = new OmStrategySnapshot
                    {
                        Config = config,
                        Name = (string)row["name"] ?? "",
                        ResultWords = (string)row["words"] ?? "",
                        Pinned = (bool?)row["pinned"] ?? false,
                        Long = (bool?)row["long"] ?? true,
                        Trades = (int?)row["trades"] ?? 0,
                        Days = (int?)row["days"] ?? 0,
                        Winners = (int?)row["winners"] ?? -1,
                        WinPercent = Read(row["win"]),
                        ReturnPercent = Read(row["return"]),
                        Made = Read(row["made"]),
                        SizeWords = (string)row["size"] ?? "",
                        RunNumber = (int?)row["run"] ?? 0,
                        Curve = row["curve"] is JArray c ? c.Select(t => (double)t).ToArray() : new double[0]
                    };
                    // A missing win percent reads as 0, not NaN, unlike return and made, which
                    // keep NaN to mean unknown.
                    if (double.IsNaN(h.WinPercent)) h.WinPercent = 0;
                    // RoundtripKind keeps the Kind written by the "o" format. An unreadable date
                    // becomes now, so that row sorts as the newest.
                    h.SavedAt = DateTime.TryParse((string)row["saved"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var saved) ? saved : DateTime.Now;
                    if (row["setup"] is JObject st)
                    {
                        // A setup that cannot be read costs only the setup, not the row.
                        try { h.Setup = st.ToObject<OmSetup>(); } catch (Exception) { h.Setup = null; }
                    }
                    all.Add(h);
                }
                catch (Exception)
                {
                    // One damaged row loses that row.
                }
            }
            return all;
        }

        private static JToken Num(double v)
        {
            // JSON has no NaN or infinity. Both are written as null, and Read turns null back into
            // NaN.
            return double.IsNaN(v) || double.IsInfinity(v) ? JValue.CreateNull() : new JValue(Math.Round(v, 4));
        }

        private static double Read(JToken t)
        {
            return t == null || t.Type == JTokenType.Null ? double.NaN : (double)t;
        }

        /// <summary>
        /// What a card leads with: dollars where the trader has money in it, a
        /// return where there is none to name, and a plain phrase where neither
        /// is true. A card that has never been tested reads as not having been
        /// tested, not as a 0.0% result that makes the panel look broken.
        /// </summary>
        public static string Headline(OmStrategySnapshot h)
        {
            if (!Tested(h)) return "Not tested yet";
            // The sign is added here because Dollars drops it. A made value of exactly 0 shows
            // with no sign.
            if (!double.IsNaN(h.Made)) return (h.Made > 0 ? "+" : h.Made < 0 ? "-" : "") + OmPlain.Dollars(h.Made);
            // A row can count as tested through trades or a run and still have no return, so this
            // case is caught again.
            if (double.IsNaN(h.ReturnPercent)) return "Not tested yet";
            return (h.ReturnPercent > 0 ? "+" : "") + OmResultStory.Pct(h.ReturnPercent);
        }
    }
}
