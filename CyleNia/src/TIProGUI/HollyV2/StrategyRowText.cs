/*
 * Turns one strategy row into the finished strings and tones that a catalogue line displays. From
 * reads the row's ratings, today's results and exit rules, formats numbers with the invariant
 * culture, and shows a dash wherever a value is missing. Graded and ToneOf pick the tones. The
 * caller supplies the clock, so the same row and inputs always give the same text. Check folds the
 * shown strings into one value that can be compared.
 */
using System;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>One catalogue row, already turned into the words and figures shown for it.</summary>
    public sealed class StrategyRowText
    {
        public string Key { get; private set; }
        /// <summary>
        /// Same value as Key under a second name.
        /// </summary>
        public string Id { get { return Key; } }
        public string Name { get; private set; }
        public string Badge { get; private set; }
        public string SubLine { get; private set; }     // segment, or segment and timeframe
        public bool IsLong { get; private set; }
        public string SideText { get; private set; }

        public string WinRate { get; private set; }
        public Tone WinRateTone { get; private set; }
        public string ProfitFactor { get; private set; }
        public Tone ProfitFactorTone { get; private set; }
        public string Trades { get; private set; }      // signals seen since the open
        public string TradesNote { get; private set; }  // "2 open" or "none yet"

        public string WinToday { get; private set; }
        public Tone WinTodayTone { get; private set; }
        public string ProfitToday { get; private set; }
        public Tone ProfitTodayTone { get; private set; }
        public string Average { get; private set; }
        public Tone AverageTone { get; private set; }

        public string LastSymbol { get; private set; }  // a dash when there is none
        public string LastNote { get; private set; }    // "$140.10 · 10:32 ago"

        public string StopRule { get; private set; }
        public string ExitNote { get; private set; }

        public string ToolTip { get; private set; }     // name (segment) · N trades · optimized date

        public string Check { get; private set; }

        public bool Dim { get { return false; } }

        /// <summary>
        /// Formats one strategy. <paramref name="size"/> decides how the profit and
        /// average are sized; everything else stays as the strategy record gives it.
        /// <paramref name="nowEt"/> and <paramref name="toEt"/> are passed in so the last
        /// signal can be aged without reading a clock here.
        /// </summary>
        public static StrategyRowText From(StrategyRow r, HollySize size, DateTime nowEt, Func<DateTime, DateTime> toEt)
        {
            // Profit and average depend on size, so the same row formats differently for each
            // size; today's win rate does not depend on it.
            double profit = r.ProfitToday(size);
            double? average = r.AverageToday(size);
            double? winToday = r.WinRateToday;

            var t = new StrategyRowText
            {
                Key = r.Key,
                Name = r.Name,
                Badge = TodayRowText.BadgeOf(r.Name),
                SubLine = string.Join(" · ", new[] { r.Segment, Capitalize(r.TimeFrame) }.Where(s => !string.IsNullOrEmpty(s))),
                IsLong = r.IsLong,
                SideText = r.IsLong ? "LONG" : "SHORT",

                WinRate = r.WinRate.HasValue ? r.WinRate.Value.ToString("0.0", CultureInfo.InvariantCulture) + "%" : "—",
                WinRateTone = r.WinRate.HasValue ? Graded(r.WinRate.Value, 40, 50, 65) : Tone.Neutral,
                ProfitFactor = r.ProfitFactor.HasValue ? r.ProfitFactor.Value.ToString("0.00", CultureInfo.InvariantCulture) : "—",
                ProfitFactorTone = r.ProfitFactor.HasValue ? Graded(r.ProfitFactor.Value, 0.8, 1.0, 2.5) : Tone.Neutral,
                Trades = r.TradesToday.ToString(CultureInfo.InvariantCulture),
                TradesNote = r.TradesToday == 0 ? "none yet" : r.OpenToday.ToString(CultureInfo.InvariantCulture) + " open",

                WinToday = winToday.HasValue ? Math.Round(winToday.Value).ToString("0", CultureInfo.InvariantCulture) + "%" : "—",
                WinTodayTone = winToday.HasValue ? Graded(winToday.Value, 15, 50, 85) : Tone.Neutral,
                ProfitToday = r.TradesToday == 0 ? "—" : HollyMath.SignedWholeDollars(profit),
                ProfitTodayTone = r.TradesToday == 0 ? Tone.Flat : ToneOf(profit),
                Average = average.HasValue ? HollyMath.SignedWholeDollars(average.Value) : "—",
                AverageTone = average.HasValue ? ToneOf(average.Value) : Tone.Neutral,

                LastSymbol = string.IsNullOrEmpty(r.LastSymbol) ? "—" : r.LastSymbol,
                LastNote = LastSignalNote(r, nowEt, toEt),

                StopRule = string.IsNullOrEmpty(r.StopLoss) ? "—" : "Stop " + r.StopLoss,
                ExitNote = string.Join(" · ", new[]
                {
                    string.IsNullOrEmpty(r.TimeStop) ? null : "Time " + r.TimeStop,
                    string.IsNullOrEmpty(r.ProfitTarget) ? null : "Target " + r.ProfitTarget,
                }.Where(s => s != null)),
            };

            // Each optional part is appended only when present; the trade count uses the N0
            // pattern, so 1234 becomes "1,234".
            t.ToolTip = r.Name + (string.IsNullOrEmpty(r.Segment) ? "" : " (" + r.Segment + ")") +
                (r.TotalTrades > 0 ? " · " + r.TotalTrades.ToString("N0", CultureInfo.InvariantCulture) + " trades in the record" : "") +
                (r.OptimizedDate.HasValue ? " · optimized " + r.OptimizedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "");

            // Because every displayed string is joined in, two results with equal Check show
            // identical text; Badge and the tones are not part of it.
            t.Check = string.Join("|", new[] { t.Key, t.Name, t.SubLine, t.SideText, t.WinRate, t.ProfitFactor, t.Trades, t.TradesNote,
                                               t.WinToday, t.ProfitToday, t.Average, t.LastSymbol, t.LastNote, t.StopRule, t.ExitNote, t.ToolTip });
            return t;
        }

        /// <summary>"$140.10 · 10:32 ago", or empty when there has been no signal today.</summary>
        private static string LastSignalNote(StrategyRow r, DateTime nowEt, Func<DateTime, DateTime> toEt)
        {
            // Price and time may each be missing; when one is, only the other shows, with no
            // separator.
            if (!r.LastSignalPrice.HasValue && !r.LastSignalTime.HasValue) return "";
            string price = r.LastSignalPrice.HasValue ? HollyMath.Price(r.LastSignalPrice) : "";
            string age = r.LastSignalTime.HasValue
                ? HollyMath.FormatMinutes(HollyMath.MinutesBetween(toEt(r.LastSignalTime.Value), nowEt)) + " ago"
                : "";
            return string.Join(" · ", new[] { price, age }.Where(s => s.Length > 0));
        }

        private static string Capitalize(string s)
        {
            // Only the first character changes and the rest keep their case; null or empty gives
            // an empty string.
            return string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        public static Tone Graded(double value, double low, double mid, double high)
        {
            // High is checked first, then low, and everything strictly between the two is Flat.
            return value >= high ? Tone.Gain : value <= low ? Tone.Loss : Tone.Flat;
        }

        public static Tone ToneOf(double v)
        {
            // Values within 0.5 of zero count as flat, so 0.4 and -0.4 are Flat, while 0.6 is Gain
            // and -0.6 is Loss.
            return Math.Abs(v) < 0.5 ? Tone.Flat : v > 0 ? Tone.Gain : Tone.Loss;
        }
    }
}
