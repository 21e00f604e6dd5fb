using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Linq;
using CyleNia.TIProGUI.ChartV2;
using CyleNia.TIProGUI.TopListV2;

namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>One alert a scanner has accumulated.</summary>
    public sealed class AwayAlert
    {
        public string Symbol;
        public DateTime Time;
        public double Price;
        public string WindowName;
    }

    /// <summary>What one alert did after it was raised: from the price the alert carried to the newest bar received.</summary>
    public sealed class AwayStory
    {
        public AwayAlert Alert;
        public double StartPrice;
        public double EndPrice;
        public double ChangePercent;
        public double PeakPercent;    // the furthest the alert went in the direction it ended; never short of ChangePercent
    }

    /// <summary>
    /// Tells the user what happened to their alerts while they were away.
    /// 
    /// Everything it reports comes from the price an alert carried and the bars received for it,
    /// so it quotes nothing it cannot back with those numbers.
    /// </summary>
    public static class WhileAway
    {
        /// <summary>The command-line switch that shows this in development mode.</summary>
        public const string Switch = "WHILE_AWAY";

        /// <summary>A move this small is what every quote does; a story needs something to tell.</summary>
        public const double MinMovePercent = 2.0;

        public const int MaxStories = 3;

        /// <summary>How many of the alerts are looked up at all.</summary>
        public const int MaxCandidates = 12;

        public static bool IsSwitch(string argument)
        {
            // Accepts the switch with any leading '/' or '-', surrounding spaces and any case,
            // e.g. "-while_away".
            return argument != null && argument.Trim().TrimStart('/', '-').Equals(Switch, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Only in development mode, and only when the command line carries the switch.</summary>
        public static bool IsRequested(string[] commandLine, bool developmentMode)
        {
            // The first entry is skipped; it is taken to be the program itself rather than an
            // argument.
            return developmentMode && commandLine != null && commandLine.Skip(1).Any(IsSwitch);
        }

        /// <summary>
        /// The stretch of time to account for, or null when there is nothing to account for. While the market is
        /// open it is today's session so far; otherwise it is the session that ended at the last close. Either way
        /// it starts no earlier than when the app was last seen, and it can come out empty: then there is nothing to tell.
        /// </summary>
        public static Tuple<DateTime, DateTime> Range(DateTime? lastSeen, DateTime now, TopListLastClose.Calendar calendar)
        {
            DateTime start, end;
            // While the market is open the range is today's session up to now.
            if (!TopListLastClose.IsClosed(now, calendar))
            {
                start = calendar.Open(now);
                end = now;
            }
            else
            {
                DateTime? close = TopListLastClose.LastClose(now, calendar);
                // No known last close means there is no range.
                if (!close.HasValue) return null;
                start = calendar.Open(close.Value);
                end = close.Value;
            }
            // Never report on time the user was already present for.
            if (lastSeen.HasValue && lastSeen.Value > start) start = lastSeen.Value;
            // A start at or after the end yields null rather than an empty range.
            return start < end ? Tuple.Create(start, end) : null;
        }

        /// <summary>
        /// The alerts worth looking up, oldest first: one per symbol (its first alert), capped.
        /// Callers look up these alone, never every alert the files kept.
        /// </summary>
        public static List<AwayAlert> Candidates(IEnumerable<AwayAlert> alerts)
        {
            return (alerts ?? Enumerable.Empty<AwayAlert>())
                .Where(a => a != null && !string.IsNullOrWhiteSpace(a.Symbol))
                .GroupBy(a => a.Symbol.Trim().ToUpperInvariant())
                .Select(g => g.OrderBy(a => a.Time).First())
                .OrderBy(a => a.Time)
                .Take(MaxCandidates)
                .ToList();
        }

        /// <summary>
        /// One alert's story, from its minute's bars up to the newest bar received before the end.
        /// Null when no usable price came with the alert, or no bars cover its time: then there is no story,
        /// rather than a made-up one.
        /// </summary>
        public static AwayStory Story(AwayAlert alert, IList<ChartBar> bars, long alertTimeT, long endTimeT)
        {
            if (alert == null || bars == null) return null;
            // Rounds down to the alert's minute so its own bar counts, e.g. 34567 becomes 34560.
            // Bars with no positive close are dropped.
            long minute = alertTimeT - alertTimeT % 60;
            List<ChartBar> mine = bars.Where(b => b.TimeT >= minute && b.TimeT < endTimeT && b.Close > 0)
                .OrderBy(b => b.TimeT).ToList();
            if (mine.Count == 0) return null;
            // Without a positive alert price, the first bar's open stands in. The story is
            // abandoned if that is not positive either.
            double start = alert.Price > 0 ? alert.Price : mine[0].Open;
            if (start <= 0) return null;
            double end = mine[mine.Count - 1].Close;
            double change = (end - start) / start * 100;
            // The extreme is taken in the direction the move ended: the highest high for a gain,
            // the lowest low for a loss.
            double extreme = (change >= 0 ? mine.Max(b => b.High) : mine.Min(b => b.Low)) - start;
            double peak = extreme / start * 100;
            // The peak is never short of where the alert ended.
            if ((change >= 0 && peak < change) || (change < 0 && peak > change)) peak = change;
            return new AwayStory { Alert = alert, StartPrice = start, EndPrice = end, ChangePercent = change, PeakPercent = peak };
        }

        /// <summary>The biggest movers among the stories, most moved first.</summary>
        public static List<AwayStory> Pick(IEnumerable<AwayStory> stories)
        {
            return (stories ?? Enumerable.Empty<AwayStory>())
                .Where(s => s != null && Math.Abs(s.ChangePercent) >= MinMovePercent)
                .OrderByDescending(s => Math.Abs(s.ChangePercent))
                .Take(MaxStories)
                .ToList();
        }

        /// <summary>
        /// One line for the card. <paramref name="endedAtClose"/> is true when the story's last bar
        /// was the day's close; otherwise it is the newest bar received, and the line says so.
        /// </summary>
        public static string Line(AwayStory story, DateTime today, bool endedAtClose)
        {
            AwayAlert a = story.Alert;
            string window = string.IsNullOrWhiteSpace(a.WindowName) ? "your alerts" : a.WindowName.Trim();
            string day = DayWord(a.Time.Date, today.Date);
            string when = (day.Length > 0 ? day + " " : "") + "at " + a.Time.ToString("h:mm tt", CultureInfo.InvariantCulture);
            bool up = story.ChangePercent >= 0;
            string direction = Percent(story.ChangePercent) + (up ? " higher" : " lower");
            string tense = endedAtClose ? "It ended the day " + direction : "It is " + direction + " now";
            string peak = "";
            // The peak is mentioned only when it went at least one point further than where the
            // alert ended.
            if (Math.Abs(story.PeakPercent) - Math.Abs(story.ChangePercent) >= 1.0)
                peak = ", and was " + (up ? "up" : "down") + " as much as " + Percent(story.PeakPercent);
            return "Showed up in " + window + " " + when + ". " + tense + peak + ".";
        }

        /// <summary>The line's badge: always carries its sign.</summary>
        public static string Chip(double percent)
        {
            // The loss sign is U+2212, the typographic minus, not a hyphen.
            return (percent >= 0 ? "+" : "\u2212") + Percent(percent);
        }

        /// <summary>"yesterday", a weekday's name for the last week, and a date before that; "" when the alert is from today.</summary>
        public static string DayWord(DateTime day, DateTime today)
        {
            // A negative gap, meaning an alert dated after today, also falls into the "today"
            // case.
            int days = (int)(today.Date - day.Date).TotalDays;
            if (days <= 0) return "";
            if (days == 1) return "yesterday";
            // Names and dates use the invariant culture, so they are always in English.
            if (days < 7) return day.ToString("dddd", CultureInfo.InvariantCulture);
            return day.ToString("MMM d", CultureInfo.InvariantCulture);
        }

        private static string Percent(double percent)
        {
            return Math.Abs(percent).ToString("0.0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Whether this open is worth looking up: always on a forced open; otherwise not when the range
        /// was already told (LAST_TOLD_TO), and only on the first run of the day, when the app has never
        /// been seen, or when it was closed for at least MinAway.
        /// </summary>
        public static bool ShouldLook(bool forced, bool firstRunToday, DateTime? lastSeenUtc, DateTime nowUtc,
            DateTime? lastToldToUtc, DateTime rangeToUtc)
        {
            if (forced) return true;
            // A range ending no later than what was last told has nothing new to say.
            if (lastToldToUtc.HasValue && lastToldToUtc.Value >= rangeToUtc) return false;
            // Even a first run of the day is still skipped if its range was already told.
            return firstRunToday || !lastSeenUtc.HasValue || nowUtc - lastSeenUtc.Value >= MinAway;
        }

        /// <summary>How long the app has to be closed before there is anything for this to tell - opening the laptop and taking a call is not away.</summary>
        public static readonly TimeSpan MinAway = TimeSpan.FromHours(2);
    }

    /// <summary>What the card remembers between opens: when the app was last open, and how far it last told. Both UTC.</summary>
    public sealed class AwayClock
    {
        public const string FileName = WhileAway.Switch + "_V2.XML";

        public DateTime? LastSeenUtc { get; set; }

        /// <summary>The end of the range the card last told about.</summary>
        public DateTime? LastToldToUtc { get; set; }

        public static AwayClock Load(string dataDirectory)
        {
            var clock = new AwayClock();
            try
            {
                string path = Path.Combine(dataDirectory ?? "", FileName);
                // With no data directory the clock stays empty, just as on a first open.
                if (string.IsNullOrEmpty(dataDirectory) || !File.Exists(path)) return clock;
                var document = new XmlDocument();
                document.Load(path);
                // Absent or malformed attributes parse to null instead of failing the load.
                clock.LastSeenUtc = ParseUtc(document.DocumentElement?.GetAttribute("LAST_SEEN"));
                clock.LastToldToUtc = ParseUtc(document.DocumentElement?.GetAttribute("LAST_TOLD_TO"));
            }
            catch (Exception) { } // a missing or damaged file is the same as no clock: first open
            return clock;
        }

        public void Save(string dataDirectory)
        {
            try
            {
                // Nothing is written without a data directory, so the memory is lost.
                if (string.IsNullOrEmpty(dataDirectory)) return;
                XmlDocument document = new XmlDocument();
                XmlElement root = document.CreateElement(WhileAway.Switch);
                if (LastSeenUtc.HasValue) root.SetAttribute("LAST_SEEN", FormatUtc(LastSeenUtc.Value));
                if (LastToldToUtc.HasValue) root.SetAttribute("LAST_TOLD_TO", FormatUtc(LastToldToUtc.Value));
                document.AppendChild(root);
                document.Save(Path.Combine(dataDirectory, FileName));
            }
            catch (Exception e) { e.ToString(); } // an unwritable data directory only costs the card its memory
        }

        public static string FormatUtc(DateTime utc)
        {
            // This is the only format ParseUtc accepts; the two must change together.
            return utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        public static DateTime? ParseUtc(string text)
        {
            DateTime value;
            // AssumeUniversal plus AdjustToUniversal returns a value whose Kind is Utc. Null or
            // any other text gives null.
            return DateTime.TryParseExact(text ?? "", "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value)
                ? value : (DateTime?)null;
        }
    }
}
