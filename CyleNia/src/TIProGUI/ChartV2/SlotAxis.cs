using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// The time a chart is drawn on.  Every bar takes one slot, and every
    /// slot has the same width.
    ///
    /// Intraday slots run along the sessions of trading days; a daily bar
    /// takes one slot per trading day, weekly and monthly bars one slot per
    /// week or month, and tick bars one slot per bar.
    ///
    /// Time is seconds as a double.
    /// </summary>
    public sealed class SlotAxis
    {
        /// <summary>
        /// The Monday weekly slots are counted from.
        /// </summary>
        private static readonly DateTime WeekEpoch = new DateTime(1969, 12, 29, 0, 0, 0, DateTimeKind.Unspecified);

        /// <summary>
        /// The month monthly slots are counted from.
        /// </summary>
        private static readonly DateTime MonthEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);

        public SlotAxis(SessionCalendar calendar, int minutes)
        {
            // Negative frames are allowed only in the seconds or tick ranges; zero is daily, and
            // positive values are minutes or a week or month period.
            if (minutes < 0 && !LiveFrames.IsSeconds(minutes) && !LiveFrames.IsTicks(minutes))
                throw new ArgumentOutOfRangeException("minutes");
            Calendar = calendar;
            Minutes = minutes;
            _zone = calendar.Zone;
            _sessionMinutes = calendar.SessionEndMinute - calendar.SessionStartMinute;
            // A tick frame has no time span, so its slot length is left at zero.
            SlotMinutes = minutes > 0 ? minutes : LiveFrames.IsSeconds(minutes) ? LiveFrames.SecondsOf(minutes) / 60.0 : 0.0;
            // Daily, weekly and monthly frames take one slot per day, tick frames none; otherwise
            // the session is split into slots and a short last slot is rounded up: 390 minutes in
            // 5-minute bars gives 78, in 7-minute bars 56.
            SlotsPerDay = minutes == 0 || BarPeriods.IsPeriod(minutes) ? 1 : IsSequence ? 0
                : IsSeconds ? (int)Math.Ceiling(_sessionMinutes * 60.0 / LiveFrames.SecondsOf(minutes))
                : (int)Math.Ceiling(_sessionMinutes / SlotMinutes);
        }

        public SessionCalendar Calendar { get; private set; }
        public int Minutes { get; private set; }
        /// <summary>Minutes in a slot; for a seconds frame, a fraction of one.</summary>
        public double SlotMinutes { get; private set; }
        /// <summary>True for second bars, the one other frame that is not in minutes.</summary>
        public bool IsSeconds { get { return LiveFrames.IsSeconds(Minutes); } }
        /// <summary>True for tick bars: no bar spans time, so slots are bars.</summary>
        public bool IsSequence { get { return LiveFrames.IsTicks(Minutes); } }

        /// <summary>
        /// The bars a tick frame's slots are drawn from.
        /// </summary>
        public void BindSequence(IList<ChartBar> bars) { _sequence = bars; }
        public int SequenceCount { get { return _sequence == null ? 0 : _sequence.Count; } }

        /// <summary>
        /// The average time between bars of the sequence, used for slots
        /// before the first bar and after the last one.
        /// </summary>
        private double SequenceBarSeconds
        {
            get
            {
                int count = SequenceCount;
                if (count < 2) return 1.0;
                // The span between first and last bar over the gaps between them, kept above 0.001
                // seconds so the divisions below never use zero.
                return Math.Max(0.001, (double)(_sequence[count - 1].TimeT - _sequence[0].TimeT) / (count - 1));
            }
        }

        private double SequenceSlotOf(double timeT)
        {
            int count = SequenceCount;
            if (count == 0) return 0.0;
            double barSeconds = SequenceBarSeconds;
            // Before the first bar, time maps to negative slots at the average bar rate.
            if (timeT < _sequence[0].TimeT) return (timeT - _sequence[0].TimeT) / barSeconds;
            int lo = 0, hi = count - 1;
            while (lo < hi)
            {
                // The upper middle, so lo always moves and the search ends on the last bar stamped
                // at or before timeT.
                int mid = (lo + hi + 1) / 2;
                if (_sequence[mid].TimeT <= timeT) lo = mid; else hi = mid - 1;
            }
            double start = _sequence[lo].TimeT;
            // The last bar has no successor, so it is given the average span.
            double span = lo + 1 < count ? _sequence[lo + 1].TimeT - start : barSeconds;
            // Bars with equal stamps have no span; the slot is then the bar's own index.
            return lo + (span > 0.0 ? (timeT - start) / span : 0.0);
        }

        private double SequenceTimeOf(double slot)
        {
            int count = SequenceCount;
            if (count == 0) return ChartBar.ToTimeT(DateTime.UtcNow);
            double barSeconds = SequenceBarSeconds;
            // Slots before the first bar and after the last run at the average bar rate, matching
            // SequenceSlotOf.
            if (slot < 0.0) return _sequence[0].TimeT + slot * barSeconds;
            int i = (int)Math.Floor(slot);
            if (i >= count - 1) return _sequence[count - 1].TimeT + (slot - (count - 1)) * barSeconds;
            return _sequence[i].TimeT + (slot - i) * (_sequence[i + 1].TimeT - _sequence[i].TimeT);
        }

        public bool IsDaily { get { return Minutes == 0 || IsWeekly || IsMonthly; } }
        /// <summary>True for weekly bars: a slot a whole week long, one per week.</summary>
        public bool IsWeekly { get { return Minutes == BarPeriods.WeekMinutes; } }
        /// <summary>True for monthly bars: a slot a whole month long, one per month.</summary>
        public bool IsMonthly { get { return Minutes == BarPeriods.MonthMinutes; } }
        public int SlotsPerDay { get; private set; }

        /// <summary>
        /// Where an instant lands on the axis.  Within a trading day the
        /// position is clamped to the session; a non-trading day gives the
        /// start of its ordinal's slots.
        /// </summary>
        public double SlotOf(double timeT)
        {
            if (IsSequence) return SequenceSlotOf(timeT);
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(timeT), _zone);
            if (IsMonthly)
                return (local.Year - 1970) * 12 + (local.Month - 1) + (local - new DateTime(local.Year, local.Month, 1)).TotalDays / DateTime.DaysInMonth(local.Year, local.Month);
            if (IsWeekly)
                return (local - WeekEpoch).TotalDays / 7.0;
            DateTime date = local.Date;
            int day = Calendar.Ordinal(date);
            double within = 0.0;
            if (Calendar.IsTradingDay(date))
            {
                double minutes = (local - date).TotalMinutes - Calendar.SessionStartMinute;
                // A daily slot spans the whole session, so the fraction through the session is the
                // fraction through the slot.
                double span = IsDaily ? _sessionMinutes : SlotMinutes;
                // Times before the session clamp to the day's first slot and times after it to its
                // end, the start of the next day's slots.
                within = Math.Max(0.0, Math.Min(minutes / span, SlotsPerDay));
            }
            return day * (double)SlotsPerDay + within;
        }

        /// <summary>The time a slot begins at.</summary>
        public double TimeOf(double slot)
        {
            if (IsSequence) return SequenceTimeOf(slot);
            if (IsMonthly || IsWeekly)
            {
                DateTime start;
                if (IsMonthly)
                {
                    int month = (int)Math.Floor(slot);
                    DateTime monthStart = MonthEpoch.AddMonths(month);
                    start = monthStart.AddDays((slot - month) * DateTime.DaysInMonth(monthStart.Year, monthStart.Month));
                }
                else
                    start = WeekEpoch.AddDays(slot * 7.0);
                return ChartBar.ToTimeT(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(start, DateTimeKind.Unspecified), _zone));
            }
            // Floor, not truncation, so a negative slot falls on the day before.
            int day = (int)Math.Floor(slot / SlotsPerDay);
            double within = slot - day * (double)SlotsPerDay;
            DateTime date = Calendar.DateOf(day);
            double span = IsDaily ? _sessionMinutes : SlotMinutes;
            double opened = Calendar.SessionStartMinute + within * span;
            return ChartBar.ToTimeT(TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(date.AddMinutes(opened), DateTimeKind.Unspecified), _zone));
        }

        /// <summary>The whole second at which the slot holding an instant begins.</summary>
        public long BarStartOf(double timeT)
        {
            // Flooring the slot drops the fraction through the bar, so every instant in a slot
            // maps to the same start.
            return (long)Math.Round(TimeOf(Math.Floor(SlotOf(timeT))));
        }

        /// <summary>The time a slot begins at, in the calendar's zone.</summary>
        public DateTime LocalOf(double slot)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(TimeOf(slot)), _zone);
        }

        /// <summary>The clock time a slot begins on, in DisplayZone.</summary>
        public DateTime DisplayOf(double slot)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(TimeOf(slot)), DisplayZone);
        }

        /// <summary>True when an instant falls inside the session of a trading day.</summary>
        public bool IsInsideHours(double timeT)
        {
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(timeT), _zone);
            if (!Calendar.IsTradingDay(local.Date)) return false;
            double minutes = (local - local.Date).TotalMinutes;
            return minutes >= Calendar.SessionStartMinute && minutes < Calendar.SessionEndMinute;
        }

        /// <summary>True when the slot is the first of its day.</summary>
        public bool IsDayStart(long slot)
        {
            if (IsSequence)
                return slot == 0 || DayOrdinalOf(slot) != DayOrdinalOf(slot - 1);
            // For daily, weekly and monthly frames every slot is its own day.
            return IsDaily || slot % SlotsPerDay == 0;
        }

        /// <summary>
        /// The trading day a slot's bar belongs to.  For a tick frame, the
        /// day of the bar at that slot.
        /// </summary>
        public int DayOrdinalOf(double slot)
        {
            if (IsSequence)
                return Calendar.Ordinal(TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(SequenceTimeOf(Math.Floor(slot))), _zone).Date);
            return (int)Math.Floor(slot / SlotsPerDay);
        }

        /// <summary>The zone times are shown in; the machine's own by default.</summary>
        public static TimeZoneInfo DisplayZone = TimeZoneInfo.Local;

        private readonly double _sessionMinutes;
        private readonly TimeZoneInfo _zone;
        private IList<ChartBar> _sequence;
    }

    /// <summary>Weekly and monthly bars: the periods whose length the clock does not know.</summary>
    public static class BarPeriods
    {
        public const int WeekMinutes = 10080;
        public const int MonthMinutes = 43200;

        public static bool IsPeriod(int minutes)
        {
            return minutes == WeekMinutes || minutes == MonthMinutes;
        }

        /// <summary>
        /// The instant a period's bar is labelled with: the Monday a week
        /// begins on, the first of the month a month does, both at
        /// midnight.  Every bar of the period restates this one stamp.
        /// </summary>
        public static long Canonical(long stampTimeT, int minutes, TimeZoneInfo zone)
        {
            if (!IsPeriod(minutes))
                return stampTimeT;
            // The stamp is read half a day later, so that one near midnight
            // still falls inside its period.
            DateTime date = TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(stampTimeT + 43200.0), zone);
            DateTime start = minutes == BarPeriods.MonthMinutes
                ? new DateTime(date.Year, date.Month, 1)
                : date.Date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
            return (long)Math.Round(ChartBar.ToTimeT(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(start, DateTimeKind.Unspecified), zone)));
        }

        /// <summary>Restates a read's periods so that one period is one bar.</summary>
        public static List<ChartBar> Normalize(List<ChartBar> bars, int minutes, TimeZoneInfo zone)
        {
            if (!IsPeriod(minutes) || bars == null)
                return bars;
            var normalized = new List<ChartBar>(bars.Count);
            foreach (ChartBar bar in bars)
            {
                ChartBar copy = bar;
                copy.TimeT = BarPeriods.Canonical(bar.TimeT, minutes, zone);
                // Bars that land on the same period collapse into one: the later one replaces the
                // earlier whole, its open and volume included.
                if (normalized.Count > 0 && normalized[normalized.Count - 1].TimeT == copy.TimeT)
                    normalized[normalized.Count - 1] = copy;
                else
                    normalized.Add(copy);
            }
            return normalized;
        }
    }

    /// <summary>The live frames: negative frames measured in seconds or trades rather than minutes.</summary>
    public static class LiveFrames
    {
        /// <summary>Tick frames are -(this + trades per bar): 5 trades is -100005, 20 is -100020.</summary>
        public const int TickBase = 100000;
        /// <summary>Second frames are 1 to 59 seconds: -1 to -59.</summary>
        public const int MostSeconds = 59;
        public const int MostTicks = 99999;

        public static bool IsLive(int minutes)
        {
            return minutes < 0;
        }

        /// <summary>True for second bars, -1 to -59.</summary>
        public static bool IsSeconds(int minutes)
        {
            return minutes < 0 && minutes >= -MostSeconds;
        }

        public static bool IsTicks(int minutes)
        {
            // 5 trades per bar is -100005; the range runs from -100001 to -199999.
            return minutes < -TickBase && minutes >= -TickBase - MostTicks;
        }

        public static int Seconds(int seconds)
        {
            return -seconds;
        }

        public static int Ticks(int trades)
        {
            return -(TickBase + trades);
        }

        public static int SecondsOf(int minutes)
        {
            return -minutes;
        }

        public static int TicksOf(int minutes)
        {
            return -minutes - TickBase;
        }
    }

    /// <summary>
    /// A tick frame: a bar closes every N trades, whenever they happen.
    /// A new bar is never stamped earlier than the one before it.
    /// </summary>
    public sealed class TickBarBuilder
    {
        public enum Result
        {
            Ignored,
            Updated,
            NewBar
        }

        public void Reset()
        {
            _inLast = 0;
        }

        public Result Apply(List<ChartBar> bars, SlotAxis axis, int tradesPerBar, ChartTrade trade)
        {
            if (trade.Price <= 0.0 || double.IsNaN(trade.Price) || tradesPerBar < 1)
                return Result.Ignored;
            if (!axis.IsInsideHours(trade.TimeT))
                return Result.Ignored;
            // A bar is full after tradesPerBar trades, and the next trade starts a new one.
            if (bars.Count == 0 || _inLast >= tradesPerBar)
            {
                long stamp = (long)Math.Floor(trade.TimeT);
                if (bars.Count > 0)
                    stamp = Math.Max(stamp, bars[bars.Count - 1].TimeT);
                bars.Add(new ChartBar(stamp, trade.Price, trade.Price, trade.Price, trade.Price, trade.Size));
                _inLast = 1;
                return Result.NewBar;
            }
            ChartBar b = bars[bars.Count - 1];
            b.High = Math.Max(b.High, trade.Price);
            b.Low = Math.Min(b.Low, trade.Price);
            b.Close = trade.Price;
            b.Volume += trade.Size;
            bars[bars.Count - 1] = b;
            ++_inLast;
            return Result.Updated;
        }

        private int _inLast;
    }

    /// <summary>
    /// Rebins fine bars onto a slot axis: one bar per slot, taking the
    /// first bar's open, the highest high, the lowest low, the last close
    /// and the summed volume of what shares a slot.  Bars outside the
    /// session are dropped.
    /// </summary>
    public static class BarAggregator
    {
        public static List<ChartBar> Aggregate(IList<ChartBar> fine, SlotAxis axis)
        {
            var result = new List<ChartBar>();
            long lastSlot = long.MinValue;
            for (int i = 0; i < fine.Count; ++i)
            {
                ChartBar bar = fine[i];
                // The slot is taken from the bar's own time and the bar is restamped with the
                // slot's start below.
                long slot = (long)Math.Floor(axis.SlotOf(bar.TimeT));
                if (!InsideHours(axis, bar.TimeT))
                    continue;
                // Bars are merged only into the slot before them, so fine bars must come in time
                // order; an earlier slot met later starts a new bar.
                if (slot == lastSlot && result.Count > 0)
                {
                    ChartBar b = result[result.Count - 1];
                    b.High = Math.Max(b.High, bar.High);
                    b.Low = Math.Min(b.Low, bar.Low);
                    b.Close = bar.Close;
                    b.Volume += bar.Volume;
                    result[result.Count - 1] = b;
                }
                else
                {
                    bar.TimeT = (long)Math.Round(axis.TimeOf(slot));
                    result.Add(bar);
                    lastSlot = slot;
                }
            }
            return result;
        }

        private static bool InsideHours(SlotAxis axis, long timeT)
        {
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(timeT), axis.Calendar.Zone);
            if (!axis.Calendar.IsTradingDay(local.Date)) return false;
            double minutes = (local - local.Date).TotalMinutes;
            return minutes >= axis.Calendar.SessionStartMinute && minutes < axis.Calendar.SessionEndMinute;
        }
    }
}
