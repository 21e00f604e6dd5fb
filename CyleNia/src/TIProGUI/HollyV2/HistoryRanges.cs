using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyleNia.TIProGUI.HollyV2
{
    // Decides which days the History mode asks the server for. Kept out of the modes
    // themselves so the rules can be checked without the server or a screen.
    public static class HistoryRanges
    {
        public const string DateFormat = "yyyy-MM-dd";

        /// <summary>
        /// Works in Eastern time. Before the close, or on a closed day, history ends at the last
        /// open day before today. After the close on an open day, today counts.
        /// </summary>
        public static void Resolve(HistoryRange range, DateTime nowEt, DateTime closeEt,
            Func<DateTime, bool> isClosedDay, out DateTime from, out DateTime to)
        {
            var day = nowEt.Date;
            var afterClose = !isClosedDay(day) && nowEt >= closeEt;
            // The day still rolling up its results does not count as history yet.
            var upTo = afterClose ? day : PreviousOpenDay(day.AddDays(-1), isClosedDay);

            switch (range.Preset)
            {
                case HistoryPreset.PreviousDay:
                    // The day before the last finished one, not the last finished one itself. A
                    // Monday evening after the close gives upTo Monday, then walks back over the
                    // weekend to Friday.
                    from = to = PreviousOpenDay(upTo.AddDays(-1), isClosedDay);
                    break;
                case HistoryPreset.Days7:
                    to = upTo;
                    // Counts calendar days, not trading days. With upTo the 20th, the range runs
                    // from the 13th to the 20th, which is eight days inclusive.
                    from = upTo.AddDays(-7);
                    break;
                case HistoryPreset.Days30:
                    to = upTo;
                    from = upTo.AddDays(-30);
                    break;
                case HistoryPreset.Days60:
                    to = upTo;
                    from = upTo.AddDays(-60);
                    break;
                case HistoryPreset.Custom:
                    from = range.From.Date;
                    to = range.To.Date;
                    // A reversed custom range is swapped, so a user can pick the dates in either
                    // order.
                    if (from > to)
                    {
                        var swap = from; from = to; to = swap;
                    }
                    // A day not yet finished has nothing behind it; ending on the last finished day
                    // is the widest it can go.
                    if (to > upTo)
                    {
                        to = upTo;
                    }
                    // Both dates were after the last finished day, so clamping `to` left it before
                    // `from`. Both end up on the last finished day.
                    if (from > to)
                    {
                        from = to;
                    }
                    break;
                default:
                    // Unknown presets fall back to the single last finished day.
                    from = to = upTo;
                    break;
            }
        }

        // The day the market last gave results, walking back past holidays and weekends.
        static DateTime PreviousOpenDay(DateTime day, Func<DateTime, bool> isClosedDay)
        {
            var guard = 0;
            // Gives up after 15 closed days in a row, so a calendar that reports every day closed
            // cannot loop forever. The day returned may then still be a closed one.
            while (isClosedDay(day) && guard++ < 14)
            {
                day = day.AddDays(-1);
            }
            return day.Date;
        }

        public static string Describe(DateTime from, DateTime to)
        {
            if (from.Date == to.Date)
            {
                return from.ToString("MMM d", CultureInfo.InvariantCulture);
            }
            return from.ToString("MMM d", CultureInfo.InvariantCulture) + " to " + to.ToString("MMM d", CultureInfo.InvariantCulture);
        }

        // The form's own format, not whatever the user's culture would write.
        public static bool TryParseDate(string text, out DateTime date)
        {
            // Null and surrounding spaces are tolerated. Anything but exactly yyyy-MM-dd fails.
            return DateTime.TryParseExact((text ?? "").Trim(), DateFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out date);
        }
    }

    public sealed class HistoryQuery
    {
        public DateTime From;
        public DateTime To;
        public string Segment = "all";

        /// <summary>
        /// Identifies a query by its inclusive dates and segment. A null segment gives the same key
        /// as "all".
        /// </summary>
        public string Key
        {
            get
            {
                return From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|" +
                    To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|" +
                    (Segment ?? "all");
            }
        }
    }

    public sealed class HistoryResult
    {
        public HistoryQuery Query;
        public bool Failed;
        public string Message = "";
        public int RowsSent;
        /// <summary>
        /// Holds only the rows that converted; RowsSent counts every row the server sent, so the
        /// gap shows how many were dropped.
        /// </summary>
        public List<HistoricalSignal> Signals = new List<HistoricalSignal>();
    }
}
