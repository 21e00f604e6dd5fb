/*
 * Builds immutable descriptions of an alert-history time window, and only through the four factory
 * methods because the constructor is private. Each factory sets Kind and a display Label. The
 * Today and Yesterday windows start from the current market-time date and step back over days that
 * GuiEnvironment reports as closed. PastDays stores a day count, and Between stores the two times
 * it is given.
 */
using System;
using System.Globalization;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// A timespan queried for in the alert history.
    /// </summary>
    public sealed class AlertHistoryRange
    {
        public HistoryKind Kind { get; private set; }
        public DateTime? Start { get; private set; }
        public DateTime? End { get; private set; }
        public string Label { get; private set; }
        /// <summary>
        /// Only ForPastDays sets this; the other factories leave it at 0.
        /// </summary>
        public int Days { get; private set; }

        private AlertHistoryRange()
        {
        }

        /// <summary>
        /// End is the midnight that starts the day shown and Start is the midnight after it, so
        /// Start is the later bound.
        /// </summary>
        public static AlertHistoryRange ForToday()
        {
            DateTime now = GuiEnvironment.GetNowInMarketTimeZone();
            DateTime end = now.Date;
            // Before premarket, the previous day still counts as today.
            if (GuiEnvironment.IsPriorToPremarket(now))
            {
                end = end.AddDays(-1);
                now = now.AddDays(-1);
            }
            DateTime start = now.Date.AddDays(1);
            // Both bounds move together, so the window stays one day wide. For example, if End is
            // a closed day and the day before is open, End moves back one day and Start moves to
            // the midnight after it.
            while (GuiEnvironment.IsMarketClosed(end))
            {
                end = end.AddDays(-1);
                start = start.AddDays(-1);
            }
            return new AlertHistoryRange
            {
                Kind = HistoryKind.Today,
                Start = start,
                End = end,
                Label = "Today",
            };
        }

        /// <summary>
        /// First finds the same day ForToday would, then finds the open day before it.
        /// </summary>
        public static AlertHistoryRange ForYesterday()
        {
            DateTime now = GuiEnvironment.GetNowInMarketTimeZone();
            DateTime end = now.Date;
            if (GuiEnvironment.IsPriorToPremarket(now))
            {
                end = end.AddDays(-1);
                now = now.AddDays(-1);
            }
            while (GuiEnvironment.IsMarketClosed(end))
            {
                end = end.AddDays(-1);
                now = now.AddDays(-1);
            }
            // Steps from the current trading day to the one before, so Start (now.Date) is the
            // midnight after End.
            end = end.AddDays(-1);
            DateTime start = now.Date;
            while (GuiEnvironment.IsMarketClosed(end))
            {
                end = end.AddDays(-1);
                start = start.AddDays(-1);
            }
            return new AlertHistoryRange
            {
                Kind = HistoryKind.Yesterday,
                Start = start,
                End = end,
                Label = "Yesterday",
            };
        }

        public static AlertHistoryRange ForPastDays(int days)
        {
            // Start stays null and End is ServerFormats.Today minus days. For example, 3 gives the
            // date three days back with the label "Past 3 days", and 1 gives "Past 1 day".
            return new AlertHistoryRange
            {
                Kind = HistoryKind.PastDays,
                Start = null,
                End = ServerFormats.Today.AddDays(-days),
                Days = days,
                Label = "Past " + days + (days == 1 ? " day" : " days"),
            };
        }

        public static AlertHistoryRange Between(DateTime oldest, DateTime newest)
        {
            // Start is the newest time and End the oldest.
            return new AlertHistoryRange
            {
                Kind = HistoryKind.Between,
                Start = newest,
                End = oldest,
                Label = oldest.ToString("g", CultureInfo.CurrentCulture)
                    + " – " + newest.ToString("g", CultureInfo.CurrentCulture),
            };
        }
    }
}
