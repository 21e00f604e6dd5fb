/*
 * Turns a raw earnings offset, given in days from the data date, into one display record with a
 * date, a market-hours session, notice texts and a tooltip. FromRaw parses text and hands off to
 * From, which does all the work and returns null for values it will not show. The fractional part
 * of the day count picks the session. SlotsOn then maps the record's date onto a chart axis so the
 * marker can be drawn.
 */
using System;
using System.Globalization;

namespace CyleNia.TIProGUI.ChartV2
{
    public sealed class ChartEarnings
    {
        private ChartEarnings()
        {
        }

        /// <summary>
        /// Signed offset in days from the data date: negative means already reported, and the
        /// fraction encodes the session.
        /// </summary>
        public double Days { get; private set; }
        public DateTime Date { get; private set; }
        public EarningsWhen When { get; private set; }

        public bool Reported
        {
            get { return Days < 0d; }
        }

        public bool Soon
        {
            get { return Days > 0d && Days < 7d; }
        }

        public string Notice { get; private set; }
        public string NoticeStrong { get; private set; }
        public string NoticeShort { get; private set; }
        public string NoticeBare { get; private set; }
        public string Tooltip { get; private set; }

        /// <summary>
        /// Treats two nulls or one shared instance as the same; compares only Days, Date, Notice
        /// and Tooltip, so a change in other fields alone does not count as a difference.
        /// </summary>
        public static bool Same(ChartEarnings a, ChartEarnings b)
        {
            if (ReferenceEquals(a, b))
                return true;
            return a != null && b != null && a.Days == b.Days && a.Date == b.Date && a.Notice == b.Notice && a.Tooltip == b.Tooltip;
        }

        public static ChartEarnings FromRaw(string raw, DateTime dataDate, CultureInfo culture)
        {
            double days;
            // Parsing uses the invariant culture, so a comma decimal separator in the raw text
            // fails and yields null.
            if (string.IsNullOrWhiteSpace(raw) || !double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out days))
                return null;
            return From(days, dataDate, culture);
        }

        public static ChartEarnings From(double days, DateTime dataDate, CultureInfo culture)
        {
            culture = culture ?? CultureInfo.CurrentCulture;
            if (double.IsNaN(days) || double.IsInfinity(days))
                return null;
            // Keeps only past offsets and future ones strictly under a week; 0, 7 and anything
            // larger return null.
            if (!(days < 0d) && (!(days > 0d) || !(days < 7d)))
                return null;

            // Takes hundredths of the fractional part, keeping its sign: 2.75 gives 75 (After),
            // and -1.25 gives -0.25 and so -25 (also After), while -1.75 gives -75 (Before).
            int fraction = (int)Math.Round((days - Math.Truncate(days)) * 100d);
            EarningsWhen when = fraction == 25 || fraction == -75 ? EarningsWhen.Before
                : fraction == 75 || fraction == -25 ? EarningsWhen.After
                : EarningsWhen.During;
            DateTime date = StockPanelEarnings.DateOf(days, dataDate);
            ChartEarnings earnings = new ChartEarnings
            {
                Days = days,
                Date = date.Date,
                When = when,
                Notice = "",
                NoticeStrong = "",
                NoticeShort = "",
                NoticeBare = ""
            };

            string hours = when == EarningsWhen.After ? "Post-Market"
                : when == EarningsWhen.Before ? "Pre-Market"
                : "During Market";
            // The tooltip is built for every accepted offset, including past ones; the notices
            // stay empty unless Soon is true.
            earnings.Tooltip = "Earnings - " + date.ToString(culture.DateTimeFormat.LongDatePattern, culture) + " " + hours + " Hours.";

            if (earnings.Soon)
            {
                string longWhen = when == EarningsWhen.After ? "after mkt close"
                    : when == EarningsWhen.Before ? "before mkt open"
                    : "during mkt hours";
                string shortWhen = when == EarningsWhen.After ? "AMC"
                    : when == EarningsWhen.Before ? "BMO"
                    : "intraday";
                // Truncation toward zero means 0.25 counts as day 0, which is Today, while 1.75
                // counts as 1.
                int wholeDays = (int)Math.Truncate(days);
                if (wholeDays == 0)
                {
                    earnings.NoticeStrong = "Today";
                    earnings.Notice = "Earnings Today " + longWhen;
                    earnings.NoticeShort = "Earnings Today " + shortWhen;
                    earnings.NoticeBare = "Earnings Today";
                }
                else if (date.Date == dataDate.Date.AddDays(1d))
                {
                    earnings.NoticeStrong = "Tomorrow";
                    earnings.Notice = "Earnings Tomorrow " + longWhen;
                    earnings.NoticeShort = "Earnings Tomorrow " + shortWhen;
                    earnings.NoticeBare = "Earnings Tomorrow";
                }
                else
                {
                    // For example, 3.25 gives "3 days", and the notice reads "Earnings in 3 days
                    // on" followed by the weekday and MM/dd of the date.
                    earnings.NoticeStrong = wholeDays.ToString() + (wholeDays > 1 ? " days" : " day");
                    string dayText = date.ToString("ddd", culture) + " " + date.ToString("MM", culture) + "/" + date.ToString("dd", culture);
                    earnings.Notice = "Earnings in " + earnings.NoticeStrong + " on " + dayText + " " + longWhen;
                    earnings.NoticeShort = "Earnings in " + earnings.NoticeStrong + " " + dayText + " " + shortWhen;
                    earnings.NoticeBare = "Earnings in " + earnings.NoticeStrong;
                }
            }
            return earnings;
        }

        /// <summary>
        /// Returns false when the date cannot be placed on the axis; count defaults to one slot.
        /// </summary>
        public bool SlotsOn(SlotAxis axis, out double first, out double count)
        {
            first = 0d;
            count = 1d;
            if (axis == null || axis.IsSequence)
                return false;
            DateTime day = Date.Date;
            if (axis.IsWeekly || axis.IsMonthly)
            {
                // Weekly and monthly axes locate the day by its noon in the calendar zone, which
                // keeps the instant well inside that day after conversion to UTC; the slot is
                // floored and count stays 1.
                double timeT = ChartBar.ToTimeT(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(day.AddHours(12d), DateTimeKind.Unspecified), axis.Calendar.Zone));
                first = Math.Floor(axis.SlotOf(timeT));
                return true;
            }
            if (!axis.Calendar.IsTradingDay(day))
                return false;
            // Daily and intraday axes span every slot of the trading day, starting at the day's
            // ordinal times slots per day.
            first = (double)axis.Calendar.Ordinal(day) * (double)axis.SlotsPerDay;
            count = axis.SlotsPerDay;
            return true;
        }
    }
}
