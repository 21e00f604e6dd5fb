/*
 * Turns a chosen stock and moment into a request for that stock's profile page, reads the returned
 * HTML into an OmSlProfile, and builds scan strategies for stocks like it from that profile. Parse
 * supplies the symbol, the alerts with their fire counts, and the filters with their ranges.
 * AlertChoices uses those counts to pick a default entry alert. StrategyAt then turns the profile,
 * the alert code and a step index into a form-encoded config, widening each carried-over range
 * through BandOf according to the shared Similarities and Steps tables. SupplyOf and VerdictWords
 * grade the number of trades a run returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI.OddsMakerV2 {

    /// <summary>
    /// Builds a scan for stocks like one picked on a chart, anchored at one
    /// moment on that stock.
    /// </summary>
    public static class OmStocksLikeThis {

        public const string OptionName = "Stocks Like This";

        /// <summary>Said on the option's card and in its menu.</summary>
        public const string CardLine = "Pick a stock, drop a dot on its chart";

        /// <summary>
        /// Url appends the query string built by Query to this base.
        /// </summary>
        public const string PageAddress = "https://www.screener.example/StockInfo/_StocksLikeThis.html";

        /// <summary>
        /// This is the default for the time parameter of Query and Url. Query raises anything below
        /// 1 to 1.
        /// </summary>
        public const int DotMinutes = 15;

        /// <summary>US_EST. The clock every date and every alert time is keyed to.</summary>
        public static readonly TimeZoneInfo NewYork  = Zone("Eastern Standard Time", "America/New_York");

        /// <summary>US_PST. The clock the start date is counted in.</summary>
        public static readonly TimeZoneInfo Pacific  = Zone("Pacific Standard Time", "America/Los_Angeles");

        /// <summary>
        /// Every timeT in this class is seconds since this UTC instant. AddSeconds keeps any
        /// fractional part.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The Windows id is tried first, and any exception falls back to the IANA id. If both
        /// lookups throw, the static field initializers fail, and the type fails to initialize.
        /// </summary>
        private static TimeZoneInfo Zone(string windowsId, string ianaId) {
            try { return TimeZoneInfo.FindSystemTimeZoneById(windowsId); }
            catch { return TimeZoneInfo.FindSystemTimeZoneById(ianaId); }
        }

        public static string StrategyName(string symbol) {
            // A null symbol gives "Stocks Like " with nothing after it.
            return "Stocks Like " + (symbol ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>The minute the dot is on, in the alerts' clock.</summary>
        public static DateTime NewYorkOf(double timeT) {
            // The UTC instant is converted to New York wall-clock time, so daylight saving is
            // applied by the zone rules.
            return TimeZoneInfo.ConvertTimeFromUtc(Epoch.AddSeconds(timeT), NewYork);
        }

        /// <summary>
        /// The start_date that is sent: midnight of that day in US_PST, as
        /// seconds since 1970.
        /// </summary>
        public static long StartDateOf(double timeT) {
            // The calendar day is taken in New York. For example, 02:00 UTC is still the previous
            // evening there, so the previous day is used.
            var day = NewYorkOf(timeT).Date;
            // That New York date's midnight is read as Pacific wall-clock time and converted to
            // UTC. SpecifyKind is needed because ConvertTimeToUtc rejects a Local-kind value when
            // the source zone is not the local one. The result is rounded to whole seconds.
            return (long) Math.Round((TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(day, DateTimeKind.Unspecified), Pacific) - Epoch).TotalSeconds);
        }

        public static string Query(string symbol, double timeT, int minutes = DotMinutes) {
            // Hour and minute are New York wall-clock values. For example, 14:30 UTC in summer
            // (UTC-4) sends start_hours=10 and start_minutes=30.
            var ny = NewYorkOf(timeT);
            // The symbol is trimmed, lowercased and percent-escaped, and a null symbol becomes
            // empty.
            return "symbol="           + Uri.EscapeDataString((symbol ?? "").Trim().ToLowerInvariant())
                 + "&start_date="      + StartDateOf(timeT).ToString(CultureInfo.InvariantCulture)
                 + "&start_hours="     + ny.Hour.ToString(CultureInfo.InvariantCulture)
                 + "&start_minutes="   + ny.Minute.ToString(CultureInfo.InvariantCulture)
                 + "&time="            + Math.Max(1, minutes).ToString(CultureInfo.InvariantCulture);
        }

        public static string Url(string symbol, double timeT, int minutes = DotMinutes) {
            return PageAddress + "?" + Query(symbol, timeT, minutes);
        }

        // =====================================================================
        // The profile page, read
        // =====================================================================

        private static double? Number(string s) {
            // Blank or null text gives null rather than zero.
            if (string.IsNullOrWhiteSpace(s)) return null;
            double v;
            // Commas are removed first, so "1,234.5" parses as 1234.5. TryParse accepts "NaN" and
            // "Infinity" text, so those are rejected explicitly.
            if (!double.TryParse(s.Replace(",", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) || double.IsNaN(v) || double.IsInfinity(v)) return null;
            return v;
        }

        private static string Strip(string html) {
            // Tags are removed before entities are decoded, so an encoded "&lt;" is not mistaken
            // for a tag. Non-breaking spaces become plain spaces so Trim and the empty-cell checks
            // treat them as blank.
            return WebUtility.HtmlDecode(Regex.Replace(html ?? "", "<[^>]+>", "")).Replace('\u00A0', ' ').Trim();
        }

        /// <summary>The symbol, the alerts with how often each fired, and the filters with their ranges.</summary>
        public static OmSlProfile Parse(string html) {
            var profile = new OmSlProfile();
            // Null or empty HTML yields a profile with an empty symbol and no alerts or filters.
            if (string.IsNullOrEmpty(html)) return profile;

            // The attribute order NAME then VALUE must match exactly. When it does not, the symbol
            // is left empty.
            var sym = Regex.Match(html, "<INPUT NAME=\"symbol\" VALUE=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            profile.Symbol = sym.Success ? sym.Groups[1].Value.Trim().ToUpperInvariant() : "";

            // Only the text from this marker onward is scanned for rows. Without the marker, the
            // profile keeps its symbol but gets no alerts or filters.
            var at = html.IndexOf("_StocksLikeThisConfig", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return profile;

            // Element 0 is the text before the first row, so the loop starts at 1.
            var rows = Regex.Split(html.Substring(at), "<TR", RegexOptions.IgnoreCase);
            for (var r = 1; r < rows.Length; r++) {
                var row   = rows[r];
                // Splitting on "<TD" leaves each cell as " ALIGN=right>12</TD>"-style text.
                // Prefixing "<x" turns the leftover into a whole tag that Strip removes, giving
                // "12". The text before the first cell is skipped.
                var cells = Regex.Split(row, "<TD", RegexOptions.IgnoreCase).Skip(1).Select(c => Strip("<x" + c)).ToList();
                // A row with an Sh_ checkbox is read as an alert even if it also has a Use_ box.
                // Rows with neither are ignored.
                var alert = Regex.Match(row, "NAME=\"Sh_([^\"]+)\"", RegexOptions.IgnoreCase);
                var use   = Regex.Match(row, "NAME=\"Use_([^\"]+)\"", RegexOptions.IgnoreCase);

                if (alert.Success) {
                    int count;
                    // The name is the first non-empty cell after the count cell. If there is none,
                    // the name falls back to the code.
                    var name = cells.Skip(1).FirstOrDefault(c => c.Length > 0) ?? alert.Groups[1].Value;
                    // Count comes from the first cell. NumberStyles.Integer rejects thousands
                    // separators, so "1,234" or an empty cell counts as 0.
                    profile.Alerts.Add(new OmSlAlert {
                        Code  = alert.Groups[1].Value,
                        Count = cells.Count > 0 && int.TryParse(cells[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out count) ? count : 0,
                        Name  = name
                    });
                } else if (use.Success) {
                    var code  = use.Groups[1].Value;
                    // The code is escaped because it is spliced into the Min/Max patterns. Those
                    // inputs are named "Min" or "Max" followed by the code.
                    var esc   = Regex.Escape(code);
                    var min   = Regex.Match(row, "NAME=\"Min" + esc + "\" VALUE=\"([^\"]*)\"", RegexOptions.IgnoreCase);
                    var max   = Regex.Match(row, "NAME=\"Max" + esc + "\" VALUE=\"([^\"]*)\"", RegexOptions.IgnoreCase);
                    var label = cells.FirstOrDefault(c => c.Length > 0) ?? code;
                    // A trailing parenthesised part is split off as the unit. "Price ($)" gives
                    // Name "Price" and Unit "$". A label without one keeps the whole label and an
                    // empty unit.
                    var unit  = Regex.Match(label, @"^(.*?)\s*\(([^)]*)\)\s*$");
                    // A Min or Max is null when its input is missing or its value is not a finite
                    // number.
                    profile.Filters.Add(new OmSlFilter {
                        Code = code,
                        Name = unit.Success ? unit.Groups[1].Value : label,
                        Unit = unit.Success ? unit.Groups[2].Value : "",
                        Min  = min.Success ? Number(min.Groups[1].Value) : null,
                        Max  = max.Success ? Number(max.Groups[1].Value) : null
                    });
                }
            }
            return profile;
        }

        // =====================================================================
        // Symbols
        // =====================================================================

        /// <summary>
        /// Says what is wrong with a symbol, or returns null when the symbol is
        /// usable. Letters and a possible class or share separator: B.RK and
        /// BF-B. One symbol only.
        /// </summary>
        public static string CheckSymbol(string text, out string symbol) {
            // The cleaned text is written to symbol even when a message is returned. "$brk.b"
            // becomes "BRK.B".
            symbol = (text ?? "").Trim().TrimStart('$').ToUpperInvariant();
            if (symbol.Length == 0)                             return "Type one stock symbol, like NVDA.";
            // Separators are checked before the pattern, so "AAPL MSFT" gets the one-stock message
            // rather than the format message.
            if (symbol.IndexOfAny(new[] { ' ', ',', ';', '\t' }) >= 0)
                                                                return "One stock at a time.";
            // The symbol must start with a letter, have up to 9 more letters or digits, and may
            // end with one "." or "-" followed by 1–3 more.
            if (!Regex.IsMatch(symbol, @"^[A-Z][A-Z0-9]{0,9}([.-][A-Z0-9]{1,3})?$"))
                                                                return "That does not look like a stock symbol. Use letters, like NVDA or BRK.B.";
            return null;
        }

        /// <summary>
        /// The order matters: AlertChoices keeps it and breaks ties toward the earlier entry.
        /// StrategyAt accepts only codes built from these values.
        /// </summary>
        public static readonly int[] EntryMinutes = { 5, 10, 15, 30 };

        /// <summary>The window picked when this stock fired none of them.</summary>
        public const int DefaultEntryMinutes = 15;

        public static string AlertCode(bool isLong, int minutes) {
            // Long with 10 minutes gives "IDH10". Short with 30 gives "IDL30".
            return (isLong ? "IDH" : "IDL") + minutes.ToString(CultureInfo.InvariantCulture);
        }

        public static string AlertLabel(bool isLong, int minutes) {
            return "New " + minutes.ToString(CultureInfo.InvariantCulture) + "-minute " + (isLong ? "high" : "low");
        }

        /// <summary>
        /// One card per window, in order, each with how many times this stock
        /// actually fired it.
        ///
        /// The one that fired most is the default; a tie goes to the narrower
        /// window. When none fired, or there is no profile, the default is the
        /// 15-minute one.
        /// </summary>
        public static List<OmSlAlertChoice> AlertChoices(bool isLong, OmSlProfile profile) {
            var choices = EntryMinutes.Select(m => {
                var code  = AlertCode(isLong, m);
                // Codes match case-insensitively. With a profile, a window the stock never fired
                // gets Fired 0. With no profile, Fired is null.
                var alert = profile == null ? null : profile.Alerts.FirstOrDefault(a => string.Equals(a.Code, code, StringComparison.OrdinalIgnoreCase));
                return new OmSlAlertChoice { Code = code, Label = AlertLabel(isLong, m), Minutes = m, Fired = profile == null ? (int?) null : alert == null ? 0 : alert.Count };
            }).ToList();

            // Null counts as 0. FirstOrDefault returns the earliest window with the top count, so
            // counts 3, 7, 7, 0 pick the 10-minute window.
            var most = choices.Max(c => c.Fired ?? 0);
            var pick = most > 0 ? choices.FirstOrDefault(c => c.Fired == most) : null;
            // This runs when nothing fired or there is no profile. It throws if
            // DefaultEntryMinutes is ever removed from EntryMinutes.
            if (pick == null) pick = choices.First(c => c.Minutes == DefaultEntryMinutes);
            // Exactly one choice is marked default.
            pick.IsDefault = true;
            return choices;
        }

        /// <summary>The numbers on a card, in words.</summary>
        public static string FiredWords(int n) {
            // 1 gives "fired once". 0 gives "fired 0 times".
            return n == 1 ? "fired once" : "fired " + n.ToString(CultureInfo.CurrentCulture) + " times";
        }

        // =====================================================================
        // Filters
        //
        // The characteristics of the day that are carried over from the
        // profile, with one tolerance each.
        // =====================================================================

        public static readonly IReadOnlyList<OmSimilarity> Similarities = new List<OmSimilarity> {
            new OmSimilarity("Price",    "a similar price",              OmBandKind.Log,     0.35, true),
            new OmSimilarity("MCap",     "a similar size",               OmBandKind.Log,     0.80, true),
            new OmSimilarity("Vol",      "trades about as much a day",   OmBandKind.Log,     0.70, false),
            new OmSimilarity("RV",       "is at least about as busy as usual", OmBandKind.AtLeast, 0.50, false),
            new OmSimilarity("GUP",      "a similar gap",                OmBandKind.Linear,  1.00, false),
            new OmSimilarity("FCP",      "a similar move from yesterday's close", OmBandKind.Linear, 1.00, false),
            new OmSimilarity("VWAP",     "a similar distance from VWAP", OmBandKind.Linear,  0.50, false),
            new OmSimilarity("Range15P", "a similar 15-minute range",    OmBandKind.AtMost,  0.50, false)
        };

        // =====================================================================
        // "Loosen it if it came up empty"
        //
        // Five steps. The first is the default. Each later one widens the
        // bands, then keeps only the core filters, and the last one also drops
        // the entry window.
        // =====================================================================

        public static readonly IReadOnlyList<OmLooseness> Steps = new List<OmLooseness> {
            new OmLooseness(1.0, false, false),
            new OmLooseness(2.0, false, false),
            new OmLooseness(3.0, false, false),
            new OmLooseness(3.0, true,  false),
            new OmLooseness(3.0, true,  true)
        };

        /// <summary>
        /// These exchange switches are added to every step's config, including the loosest.
        /// </summary>
        public static readonly string[] BigBoards = { "X_NYSE", "X_ARCA", "X_AMEX", "XN" };

        private static double Round(double n) {
            // Values of 100 or more round to whole numbers, and smaller ones to 3 decimals. 123.6
            // becomes 124, and 1.23456 becomes 1.235.
            return Math.Abs(n) >= 100 ? Math.Round(n) : Math.Round(n * 1000) / 1000;
        }

        public static void BandOf(OmBandKind kind, double sd, double min, double max, double w, out double? low, out double? high) {
            // k is the tolerance at this looseness. Price (sd 0.35) at width 2.0 gives k = 0.7.
            var k = sd * w;
            low = high = null;
            switch (kind) {
                case OmBandKind.Log:
                    // Scales outward by e^k. Price 20–22 at k 0.35 gives 20·0.7047 → 14.094 and
                    // 22·1.4191 → 31.219. A non-positive bound leaves both ends null.
                    if (min > 0 && max > 0) { low = Round(min * Math.Exp(-k)); high = Round(max * Math.Exp(k)); }
                    break;
                case OmBandKind.Linear:
                    // Shifts each end by k. Gap 1.2–1.8 at k 2 gives −0.8 to 3.8, so signs may
                    // cross zero.
                    low = Round(min - k);  high = Round(max + k);
                    break;
                case OmBandKind.AtLeast:
                    // Only a lower bound is set, never below 0.1. Minimum 1.2 at k 0.5 gives
                    // 1.2·0.6065 → 0.728.
                    if (min > 0) low = Round(Math.Max(.1, min * Math.Exp(-k)));
                    break;
                case OmBandKind.AtMost:
                    // Only an upper bound is set. A non-positive maximum leaves it open.
                    if (max > 0) high = Round(max * Math.Exp(k));
                    break;
            }
        }

        /// <summary>
        /// Up to three decimals with no grouping, so 14.094 gives "14.094" and 124 gives "124".
        /// </summary>
        private static string Num(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>
        /// ["a", "b", "c"] gives "a, b and c". An empty list gives "".
        /// </summary>
        private static string List(IList<string> xs) {
            if (xs.Count == 0) return "";
            if (xs.Count == 1) return xs[0];
            return string.Join(", ", xs.Take(xs.Count - 1)) + " and " + xs[xs.Count - 1];
        }

        // =====================================================================
        // From the profile, so the question is about when THIS stock moved
        //
        // The entry window is the profile's Time filter widened by 15 minutes
        // each side, given as minutes after the open and minutes before the
        // close.
        // =====================================================================

        public static bool ProfileEntry(OmSlProfile p, int sessionMinutes, out int entryStart, out int entryEnd) {
            entryStart = entryEnd = 0;
            // The Time filter's range is read as minutes after the open. Without it, or with
            // either bound missing, false is returned and both outputs stay 0.
            var t = p == null ? null : p.Filters.FirstOrDefault(f => f.Code == "Time");
            if (t == null || t.Min == null || t.Max == null) return false;
            // A Time range of 32.4–47.1 gives start floor(32.4)−15 = 17 and end ceil(47.1)+15 =
            // 63. In a 390-minute session, entryEnd is 390−63 = 327.
            var start = Math.Max(0, (int) Math.Floor(t.Min.Value) - 15);
            // Clamping end to the session length keeps entryEnd at zero or above.
            var end   = Math.Min(sessionMinutes, (int) Math.Ceiling(t.Max.Value) + 15);
            entryStart = start;
            entryEnd   = Math.Max(0, sessionMinutes - end);
            return true;
        }

        public static OmSlStrategy StrategyAt(OmSlProfile p, int step, bool isLong, string alertCode, int sessionMinutes = OmSetup.RegularSessionMinutes) {
            if (p == null) return null;

            var mins = EntryMinutes.FirstOrDefault(m => string.Equals(AlertCode(isLong, m), alertCode, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault returns 0 when alertCode is not one of this direction's four codes,
            // such as "IDL10" with isLong true. In that case no strategy is built.
            if (mins == 0) return null;

            // An out-of-range step is clamped, so −1 uses the first step and 9 uses the last.
            var s    = Steps[Math.Max(0, Math.Min(step, Steps.Count - 1))];
            var name = StrategyName(p.Symbol);

            var c = new System.Text.StringBuilder();
            // The code is rebuilt from mins, so a lowercase alertCode still sends the uppercase
            // form.
            c.Append("form=1&Sh_" + AlertCode(isLong, mins) + "=on");

            var words = new List<string>();

            var codes = new List<string>();
            foreach (var sim in Similarities) {
                // On core-only steps, only the entries marked core (Price and MCap) are kept.
                if (s.CoreOnly && !sim.Core) continue;

                var f = p.Filters.FirstOrDefault(x => x.Code == sim.Code);
                // Both bounds are required, even for kinds that use only one side.
                if (f == null || f.Min == null || f.Max == null) continue;

                double? low, high;
                BandOf(sim.Kind, sim.Sd, f.Min.Value, f.Max.Value, s.Width, out low, out high);
                // A band with neither end set, such as Log with a non-positive bound, adds no
                // parameter and no wording.
                if (low == null && high == null) continue;

                if (low  != null) c.Append("&Min" + sim.Code + "=" + Num(low.Value));
                if (high != null) c.Append("&Max" + sim.Code + "=" + Num(high.Value));
                // Words and codes are added only for filters that reached the config, so
                // FilterCodes matches what is sent.
                words.Add(sim.Words);
                codes.Add(sim.Code);
            }

            foreach (var b in BigBoards) c.Append("&" + b + "=on");

            // Spaces are sent as "+" form-style, so the name becomes "Stocks+Like+NVDA".
            c.Append("&WN=" + Uri.EscapeDataString(name).Replace("%20", "+"));

            int es = 0, ee = 0;
            // The whole-session step skips the window. Otherwise the window depends on the Time
            // filter, and es and ee stay 0 when there is none.
            var hasWin   = !s.WholeSession && ProfileEntry(p, sessionMinutes, out es, out ee);
            var label    = AlertLabel(isLong, mins);

            return new OmSlStrategy {
                Step              = Math.Max(0, Math.Min(step, Steps.Count - 1)),
                Config            = c.ToString(),
                Name              = name,
                Long              = isLong,
                AlertCode         = AlertCode(isLong, mins),
                AlertLabel        = label,
                HasEntryWindow    = hasWin,
                EntryStartMinutes = es,
                EntryEndMinutes   = ee,
                FilterCodes       = codes,
                Words             = (isLong ? "Buys" : "Shorts") + " any stock on the big exchanges with " + (words.Count > 0 ? List(words) : "no other limits")
                                  + ", as " + p.Symbol + " had, on a " + label.ToLowerInvariant() + "."
            };
        }

        /// <summary>The fewest trades worth judging, as set in the coach thresholds.</summary>
        public static int TradesToJudge { get { return new OmCoachThresholds().MinTrades; } }

        /// <summary>
        /// A third of this, 30, matches HeldTradesForAFilter, which is the held-out share
        /// VerdictWords describes.
        /// </summary>
        public const int TradesForFilters = 90;

        public static OmSlSupply SupplyOf(int trades) {
            // Zero or fewer is None. Below TradesToJudge is TooFew. From TradesToJudge up to 89 is
            // FewForFilters, and 90 or more is Enough. If TradesToJudge ever exceeds 90, counts
            // between the two fall to TooFew.
            if (trades <= 0)             return OmSlSupply.None;
            if (trades >= TradesToJudge) return trades >= TradesForFilters ? OmSlSupply.Enough : OmSlSupply.FewForFilters;
            return OmSlSupply.TooFew;
        }

        public const int HeldTradesForAFilter = 30;   // what a filter has to hold up on.

        private static string Plural(int n, string word) {
            // 1 gives "1 day". 0 or 2 gives the plural.
            return n.ToString(CultureInfo.CurrentCulture) + " " + word + (n == 1 ? "" : "s");
        }

        /// <summary>
        /// One card, after it has run, in words: how many trades came back and
        /// what they are enough for.
        /// </summary>
        public static string VerdictWords(string symbol, int trades, int days) {
            var s = "stocks like " + symbol;
            switch (SupplyOf(trades)) {
                case OmSlSupply.None:
                    return "No stock like " + symbol + " traded in the last " + Plural(days, "day") + " with that alert. Try a different moment on the chart, or more days.";
                case OmSlSupply.TooFew:
                    return "Only " + Plural(trades, "trade") + " in " + Plural(days, "day") + " with " + s + ". That is too few to tell skill from luck, so I will show the result but change nothing. Try another moment, or more days.";
                case OmSlSupply.FewForFilters:
                    // Integer division rounds down, so 75 trades reads "about 25" held-out trades.
                    return Plural(trades, "trade") + " in " + Plural(days, "day") + " with " + s + ". Enough to try the hold and the exits, not enough to tune filters: a filter has to hold up on at least "
                        + HeldTradesForAFilter.ToString(CultureInfo.CurrentCulture) + " trades it never saw, and this gives about " + (trades / 3).ToString(CultureInfo.CurrentCulture) + " there.";
                default:
                    return Plural(trades, "trade") + " in " + Plural(days, "day") + " with " + s + ". Enough to test everything. A change still has to hold up on the last third of the days it never saw.";
            }
        }

        /// <summary>What a dot is labelled with: the symbol, the time and, when known, the price.</summary>
        public static string DotWords(string symbol, double timeT, double price, TimeZoneInfo zone = null) {
            // With no zone given, the machine's local zone is used.
            var local = TimeZoneInfo.ConvertTimeFromUtc(Epoch.AddSeconds(timeT), zone ?? TimeZoneInfo.Local);
            var when  = local.ToString("ddd MMM d", CultureInfo.CurrentCulture) + " at " + local.ToString("h:mm tt", CultureInfo.CurrentCulture);
            // The price part is left out when the price is NaN, zero or negative.
            return symbol + ", " + when + (double.IsNaN(price) || price <= 0 ? "" : ", around $" + price.ToString("0.00", CultureInfo.CurrentCulture));
        }
    }

    /// <summary>
    /// Log scales both ends by e^±k. Linear adds or subtracts k. AtLeast sets only a lower bound,
    /// and AtMost only an upper one.
    /// </summary>
    public enum OmBandKind { Log, Linear, AtLeast, AtMost }

    public sealed class OmSlAlert {
        /// <summary>
        /// The number of times the stock fired this alert, read from the row's first cell, or 0
        /// when it is unreadable.
        /// </summary>
        public int    Count;
        public string Code = "";
        public string Name = "";
    }

    public sealed class OmSlFilter {
        /// <summary>
        /// Min and Max stay null when the page had no such input or a non-numeric value.
        /// </summary>
        public double? Min;
        public double? Max;
        public string  Code = "";
        public string  Name = "";
        public string  Unit = "";
    }

    /// <summary>
    /// Parse fills this. It has an empty symbol and no entries when the page is empty or has no
    /// config section.
    /// </summary>
    public sealed class OmSlProfile {
        public string Symbol = "";
        public readonly List<OmSlAlert>  Alerts  = new List<OmSlAlert>();
        public readonly List<OmSlFilter> Filters = new List<OmSlFilter>();
    }

    public sealed class OmSlAlertChoice {
        public int    Minutes;
        /// <summary>
        /// Null only when AlertChoices had no profile to count from.
        /// </summary>
        public int?   Fired;
        public bool   IsDefault;
        public string Code  = "";
        public string Label = "";
    }

    public sealed class OmSimilarity {
        public readonly string      Code;
        public readonly string      Words;   // "a similar price", "a similar gap"
        public readonly OmBandKind  Kind;
        public readonly double      Sd;      // band width at looseness 1.0
        /// <summary>
        /// Core entries are the only ones kept on core-only steps.
        /// </summary>
        public readonly bool        Core;

        public OmSimilarity(string code, string words, OmBandKind kind, double sd, bool core) {
            Code = code; Words = words; Kind = kind; Sd = sd; Core = core;
        }
    }

    public sealed class OmLooseness {
        public readonly double Width;      // multiplies sd
        public readonly bool   CoreOnly;   // keep only the core similarities
        /// <summary>
        /// When set, StrategyAt builds no entry window, even if the profile has a Time filter.
        /// </summary>
        public readonly bool   WholeSession;

        public OmLooseness(double width, bool coreOnly, bool wholeSession) {
            Width = width; CoreOnly = coreOnly; WholeSession = wholeSession;
        }
    }

    /// <summary>One step's strategy, ready to send.</summary>
    public sealed class OmSlStrategy {
        /// <summary>
        /// The step index after clamping into the Steps range.
        /// </summary>
        public int    Step;
        public bool   Long;
        public bool   HasEntryWindow;
        /// <summary>
        /// Minutes after the open and minutes before the close. Both are 0 when HasEntryWindow is
        /// false.
        /// </summary>
        public int    EntryStartMinutes;
        public int    EntryEndMinutes;

        /// <summary>
        /// The form-encoded screen settings: the alert switch, the Min/Max bounds, the exchange
        /// switches, and the name.
        /// </summary>
        public string Config = "";
        public string Name   = "";
        public string Words  = "";
        public string AlertCode  = "";   // e.g. IDH10
        public string AlertLabel = "";   // "New 10-minute high", for naming a dot
        public List<string> FilterCodes = new List<string>();
    }
}
