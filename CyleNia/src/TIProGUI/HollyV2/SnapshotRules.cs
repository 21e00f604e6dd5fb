using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.ChartV2;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// What the row's expansion SHOWS — pure, so the bars-per-row and path it asks for are
    /// headless-verifiable; the requests live in <see cref="SnapshotBars"/>.
    /// </summary>
    public static class SnapshotRules
    {
        /// <summary>
        /// Under an hour since entry a today row is still young and gets 1-minute bars; at exactly
        /// 60 minutes it moves to 5-minute bars.
        /// </summary>
        public const int YoungMinutes = 60;

        /// <summary>
        /// One window's resolution, one set of rows for every screen, so the fetch and the paint
        /// cannot drift apart. Today takes 5-minute bars; past days take 15-, 30- or 60-minute
        /// bars as the window grows, and daily bars past fifteen days.
        /// </summary>
        public static void Resolution(bool today, int days, out int minutes, out int rows)
        {
            if (today) { minutes = 5; rows = 84; return; }
            if (days <= 1) { minutes = 15; rows = 60; return; }
            // Rows count from (days + 2), so the window starts two sessions before the first day;
            // 3 days at 30 minutes asks (3 + 2) * 13 = 65 bars.
            if (days <= 5) { minutes = 30; rows = (days + 2) * 13; return; }
            if (days <= 15) { minutes = 60; rows = (days + 2) * 7; return; }
            // Minutes of 0 asks for daily bars; the 8 extra rows give room before the entry, so 20
            // days asks 28 bars.
            minutes = 0; rows = days + 8;
        }

        /// <summary>
        /// Until the entry is an hour old the stream gets 1-minute bars; after that the regular
        /// Today resolution applies.
        /// </summary>
        public static void ResolutionForToday(DateTime entryEt, DateTime nowEt, out int minutes, out int rows)
        {
            if ((nowEt - entryEt).TotalMinutes < YoungMinutes) { minutes = 1; rows = 75; return; }
            Resolution(true, 0, out minutes, out rows);
        }

        /// <summary>
        /// A recorded signal's resolution, sized by the days from its entry to now: 5-minute bars
        /// for a short recent window, 30-minute for a longer one, daily up to 400 days.
        /// </summary>
        public static void ResolutionForHistory(DateTime entryEt, DateTime nowEt, int days, out int minutes, out int rows)
        {
            // Counted in calendar dates, so weekends count as days; a clock running behind the
            // entry clamps to 0, not below.
            int span = Math.Max(0, (int)(nowEt.Date - entryEt.Date).TotalDays);
            // 78 five-minute bars fill one regular session; span 2 asks 3 * 78 + 10 = 244 rows.
            if (span <= 3 && days <= 1) { minutes = 5; rows = (span + 1) * 78 + 10; return; }
            if (span <= 12 && days <= 5) { minutes = 30; rows = (span + 1) * 13 + 26; return; }
            if (span <= 400) { minutes = 0; rows = span + 8; return; }
            // Rows of 0 makes Ask return without fetching, so a signal over 400 days old shows no
            // bars.
            minutes = 0; rows = 0;
        }

        /// <summary>
        /// A window that closes at its exit: the rows count back from that end.
        /// <paramref name="beforeTimeT"/> is the exclusive upper edge in UTC seconds. Returns false
        /// when the end is over 400 days old, lies before the entry, or cannot be converted.
        /// </summary>
        public static bool ResolutionEndingAt(DateTime entryEt, DateTime endEt, DateTime nowEt, out int minutes, out int rows, out long beforeTimeT)
        {
            minutes = 0; rows = 0; beforeTimeT = 0;
            // The 400-day limit matches ResolutionForHistory's daily cutoff, and an end before the
            // entry would make the span negative.
            if ((nowEt.Date - endEt.Date).TotalDays > 400 || endEt < entryEt) return false;
            // The span counts both end dates, so an exit on the entry day is 1 and the day after
            // is 2.
            int span = Math.Max(1, (int)(endEt.Date - entryEt.Date).TotalDays + 1);
            if (span <= 1) { minutes = 5; rows = 74 + 20; }
            else if (span <= 3) { minutes = 15; rows = span * 26 + 10; }
            else if (span <= 10) { minutes = 30; rows = span * 13 + 10; }
            else if (span <= 40) { minutes = 60; rows = span * 7 + 10; }
            else { minutes = 0; rows = span + 8; }
            // The exclusive upper edge lies one bar past the exit, or at the next midnight
            // Eastern for daily bars.
            var end = minutes > 0 ? endEt.AddMinutes(minutes + 1) : endEt.Date.AddDays(1);
            try
            {
                var zone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
                // Unspecified kind makes ConvertTimeToUtc read the wall time as Eastern, whatever
                // the machine's own zone; a missing zone or an invalid local time throws and lands
                // in the catch.
                beforeTimeT = (long)ChartBar.ToTimeT(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(end, DateTimeKind.Unspecified), zone));
                return true;
            }
            catch (Exception) { return false; }
        }

        public static SnapshotItem From(TodaySignal s, TodayRowText t, DateTime nowEt)
        {
            var item = new SnapshotItem
            {
                Id = s.Id, Symbol = s.Symbol, IsLong = s.IsLong, IsToday = true,
                SideText = t.SideText, Hero = t.ChangePercent, HeroTone = t.ChangeTone,
                Pnl = t.Pnl, PnlTone = t.PnlTone,
                EntryTime = s.EntryTime, EndTime = s.EndTime(nowEt), Entry = s.Entry, Stop = s.Stop,
                Last = s.Mark, SubLine = t.SubLine, ToolTip = t.ToolTip, Key = t.Key,
                FootLeft = t.EntryHm + " · " + t.Mins + " " + t.MinsNote,
            };
            // One window, two cells — the state and what HOLLY said about it.
            item.Chips.Add(new RowChip(t.StatusText, t.StatusTone));
            // The cue chip needs both a cue kind and some text; either one alone adds nothing.
            if (t.Cue != PulseCue.None && !string.IsNullOrEmpty(t.CueText))
                item.Chips.Add(new RowChip(t.CueText, t.CueTone));
            // A finished signal draws its exit at the last mark.
            if (s.Status == TodayStatus.Stopped || s.Status == TodayStatus.Closed ||
                s.Status == TodayStatus.ClosedEod)
            {
                // A finished signal without a mark draws no exit line at all.
                if (s.Mark.HasValue)
                {
                    item.ExitPrice = s.Mark;
                    // An end-of-day close with a stopped leg takes the decision time first and
                    // skips ExitTime; otherwise ExitTime comes first, then the decision time, then
                    // the window end.
                    item.ExitTime = s.Status == TodayStatus.ClosedEod && s.HasStoppedLeg
                        ? (s.DecisionTime ?? item.EndTime)
                        : (s.ExitTime ?? s.DecisionTime ?? item.EndTime);
                    item.ExitLabel = s.Status == TodayStatus.ClosedEod ? "EOD exit" : s.Status == TodayStatus.Stopped ? "Stopped" : "Exit";
                }
            }
            ResolutionForToday(s.EntryTime, nowEt, out int minutes, out int rows);
            item.Minutes = minutes; item.Rows = rows;
            return item;
        }

        public static SnapshotItem From(HistoricalSignal s, HistRowText t, DateTime nowEt)
        {
            var item = new SnapshotItem
            {
                Id = s.Id, Symbol = s.Symbol, IsLong = s.IsLong, IsToday = false,
                SideText = t.SideText, Hero = t.Hero, HeroTone = t.HeroTone,
                Pnl = t.Pnl, PnlTone = t.PnlTone,
                EntryTime = s.EntryTime, EndTime = nowEt, Entry = s.Entry,
                Stop = s.StopNow ?? HollyMath.DefaultStop(s.Entry, s.IsLong),
                Last = s.PathMark, Peak = s.PeakPrice,
                Day1Close = s.Day1Close, NextOpen = s.NextOpen,
                SubLine = t.SubLine, ToolTip = t.ToolTip, Key = t.Key,
                FootLeft = t.EntryDate + " " + (t.EntryHms ?? "").PadRight(5).Substring(0, 5).Trim() + " · " + t.TimeInTrade,
            };
            // Day one closes at 16:00 on the entry date; the next open is the next session's first bar.
            if (t.Outcome != null) item.Chips.Add(t.Outcome);
            if (t.Guide != null) item.Chips.Add(t.Guide);
            if (t.Gap != null) item.Chips.Add(t.Gap);
            if (t.Carried != null) item.Chips.Add(t.Carried);
            item.Chips.AddRange(t.Chips);
            // The time 16:00 is put on the entry date directly, even when that date is a weekend.
            if (s.Day1Close.HasValue) item.Day1Time = s.EntryTime.Date.AddHours(16);
            if (s.NextOpen.HasValue) item.NextOpenTime = NextSessionOpen(s.EntryTime);
            if (s.Gap == GapDecision.Exit && s.NextOpen.HasValue)
            {
                // A gap exit leaves at the next open.
                item.ExitPrice = s.NextOpen;
                item.ExitTime = item.NextOpenTime;
                item.ExitLabel = "Exited · gap";
            }
            int minutes, rows;
            // The order matters: this block overwrites the stop, end time and exit set above, so a
            // gap exit never shows on a recorded signal.
            if (s.FromHistory)
            {
                // A recorded signal freezes: recorded stop, window ends at the exit, no day-end marks.
                item.EndTime = s.ExitTime ?? nowEt;
                item.Stop = s.StopOriginal;
                item.NextOpen = null; item.Day1Close = null;
                item.Day1Time = null; item.NextOpenTime = null;
                if (s.ExitPrice.HasValue)
                {
                    item.ExitPrice = s.ExitPrice; item.ExitTime = s.ExitTime ?? item.EndTime;
                    item.ExitLabel = HistoricalBook.ExitLabel(s.ExitReason, true);
                }
                if (s.MinProfit.HasValue && s.MinProfit.Value < 0 && s.Entry > 0)
                    item.Trough = s.IsLong ? s.Entry + s.MinProfit.Value : s.Entry - s.MinProfit.Value;
                // Within three days of entry the open-ended history window still fits; after that
                // the window ends at the exit, so the rows are spent on the trade and not on the
                // days since.
                if (s.ExitTime.HasValue && (nowEt.Date - s.EntryTime.Date).TotalDays > 3 &&
                    ResolutionEndingAt(s.EntryTime, s.ExitTime.Value, nowEt, out minutes, out rows, out var before))
                {
                    item.BeforeTimeT = before;
                }
                else ResolutionForHistory(s.EntryTime, nowEt, s.Days, out minutes, out rows);
            }
            else Resolution(false, s.Days, out minutes, out rows);
            item.Minutes = minutes; item.Rows = rows;
            return item;
        }

        /// <summary>The next session's open — 09:30 ET, never a Saturday or Sunday.</summary>
        public static DateTime NextSessionOpen(DateTime entryEt)
        {
            // Only weekends are skipped, so an exchange holiday still counts as the next session.
            var day = entryEt.Date.AddDays(1);
            while (day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday) day = day.AddDays(1);
            return day.AddHours(9).AddMinutes(30);
        }

        public static List<SnapshotBar> Path(IReadOnlyList<ChartBar> bars, DateTime entryEt, DateTime endEt, int minutes, TimeZoneInfo zone)
        {
            var path = new List<SnapshotBar>();
            if (bars == null) return path;
            // Intraday paths start one bar before the entry so the bar holding the entry shows;
            // daily paths start at entry midnight.
            var from = minutes > 0 ? entryEt.AddMinutes(-minutes) : entryEt.Date;
            // The sort keeps the path in time order even when the source sends bars out of order.
            foreach (var b in bars.OrderBy(x => x.TimeT))
            {
                var et = TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(b.TimeT), zone);
                if (et < from || et > endEt) continue;
                path.Add(new SnapshotBar { Time = et, Open = b.Open, High = b.High, Low = b.Low, Close = b.Close });
            }
            return path;
        }

        /// <summary>
        /// The lines one row's chart draws, each labelled with its own price or distance from entry.
        /// </summary>
        public static List<SnapshotPoint> Points(SnapshotItem item, IReadOnlyList<SnapshotBar> path)
        {
            var points = new List<SnapshotPoint>();
            points.Add(new SnapshotPoint
            {
                Kind = SnapshotKind.Entry, Time = item.EntryTime, Price = item.Entry,
                Label = "Entry " + HollyMath.Price(item.Entry), Tone = Tone.Flat,
            });
            // The peak sits at the path's best bar; without bars it sits mid-window. It draws
            // only when it beats the entry and stands clear of the last price.
            var peak = item.Peak;
            // The midpoint is only a fallback; a non-empty path moves it to the best bar's time.
            var peakAt = item.EntryTime.AddTicks((item.EndTime - item.EntryTime).Ticks / 2);
            if (path != null && path.Count > 0)
            {
                int hi = 0;
                for (int i = 1; i < path.Count; i++)
                    if (item.IsLong ? path[i].High > path[hi].High : path[i].Low < path[hi].Low) hi = i;
                peakAt = path[hi].Time;
                // A recorded peak keeps its price and only borrows the bar's time.
                if (!peak.HasValue) peak = item.IsLong ? path[hi].High : path[hi].Low;
            }
            double drawn = item.Last ?? item.Entry;
            if (peak.HasValue && item.Entry > 0 &&
                (item.IsLong ? peak.Value > item.Entry : peak.Value < item.Entry) &&
                Math.Abs(peak.Value - drawn) / item.Entry >= 0.004)
            {
                points.Add(new SnapshotPoint
                {
                    Kind = SnapshotKind.Peak, Time = peakAt, Price = peak.Value, Tone = Tone.Gain,
                    Label = "Peak " + HollyMath.SignedPercent(HollyMath.DirectionalPercent(item.Entry, peak.Value, item.IsLong)),
                });
            }
            if (item.Trough.HasValue && item.Entry > 0 &&
                (item.IsLong ? item.Trough.Value < item.Entry : item.Trough.Value > item.Entry) &&
                Math.Abs(item.Trough.Value - drawn) / item.Entry >= 0.004)
            {
                // The trough sits at the path's worst bar; without bars it sits a third into the window.
                var troughAt = item.EntryTime.AddTicks((item.EndTime - item.EntryTime).Ticks / 3);
                if (path != null && path.Count > 0)
                {
                    int lo = 0;
                    for (int i = 1; i < path.Count; i++)
                        if (item.IsLong ? path[i].Low < path[lo].Low : path[i].High > path[lo].High) lo = i;
                    troughAt = path[lo].Time;
                }
                points.Add(new SnapshotPoint
                {
                    Kind = SnapshotKind.Trough, Time = troughAt,
                    Price = item.Trough.Value, Tone = Tone.Loss,
                    Label = "Low " + HollyMath.SignedPercent(HollyMath.DirectionalPercent(item.Entry, item.Trough.Value, item.IsLong)),
                });
            }
            if (item.Day1Close.HasValue && item.Day1Time.HasValue)
                points.Add(new SnapshotPoint { Kind = SnapshotKind.DayOneClose, Time = item.Day1Time.Value, Price = item.Day1Close.Value, Label = "D1 close " + HollyMath.Price(item.Day1Close), Tone = Tone.Blue });
            if (item.NextOpen.HasValue && item.NextOpenTime.HasValue)
                points.Add(new SnapshotPoint { Kind = SnapshotKind.NextOpen, Time = item.NextOpenTime.Value, Price = item.NextOpen.Value, Label = "Open " + HollyMath.Price(item.NextOpen), Tone = Tone.Amber });
            if (item.ExitPrice.HasValue && item.ExitTime.HasValue)
                points.Add(new SnapshotPoint { Kind = SnapshotKind.Exit, Time = item.ExitTime.Value, Price = item.ExitPrice.Value, Label = item.ExitLabel + " " + HollyMath.Price(item.ExitPrice), Tone = Tone.Loss });
            if (item.Stop.HasValue)
                points.Add(new SnapshotPoint { Kind = SnapshotKind.Stop, Time = item.EndTime, Price = item.Stop.Value, Label = "Stop " + HollyMath.Level(item.Stop), Tone = Tone.Amber });
            if (item.Last.HasValue)
            {
                double ret = HollyMath.DirectionalPercent(item.Entry, item.Last.Value, item.IsLong);
                points.Add(new SnapshotPoint
                {
                    Kind = SnapshotKind.Last, Time = item.EndTime, Price = item.Last.Value,
                    Label = HollyMath.Price(item.Last),
                    Tone = Math.Abs(ret) < 0.05 ? Tone.Flat : (ret > 0 ? Tone.Gain : Tone.Loss),
                });
            }
            return points;
        }

        /// <summary>The chart's vertical range — spread 10% beyond the furthest line.</summary>
        public static void Range(IEnumerable<double> values, out double lo, out double hi)
        {
            lo = double.MaxValue; hi = double.MinValue;
            foreach (var v in values)
            {
                // Zero, negative and non-finite values are skipped, so an unset price of 0 cannot
                // pull the range down.
                if (double.IsNaN(v) || double.IsInfinity(v) || v <= 0) continue;
                if (v < lo) lo = v;
                if (v > hi) hi = v;
            }
            // With no usable value the range falls back to 0 to 1.
            if (lo > hi) { lo = 0; hi = 1; return; }
            var pad = (hi - lo) * 0.10;
            // A flat set would give no height, so it pads 1% of the top value, at least 0.01; all
            // lines at 20 give 19.8 to 20.2.
            if (pad < 1e-9) pad = Math.Max(0.01, hi * 0.01);
            lo -= pad; hi += pad;
        }
    }

    /// <summary>
    /// Quiet requests for row snapshots: bounded, read-through, never blocking the caller.
    /// One per list.
    /// </summary>
    public sealed class SnapshotBars
    {
        public const int MaxInFlight = 4;
        static readonly TimeSpan TodayTtl = TimeSpan.FromSeconds(60);
        static readonly TimeSpan HistoricalTtl = TimeSpan.FromMinutes(5); // closed days rarely move

        readonly IFocusBars _source;
        readonly Func<DateTime> _now;
        readonly Action _arrived;
        /// <summary>
        /// Case-insensitive keys make "aapl" and "AAPL" share one entry.
        /// </summary>
        readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        readonly Queue<string> _waiting = new Queue<string>();
        int _inFlight;
        readonly TimeSpan _todayTtl;

        // Today and past days keep their bars for different times.
        sealed class Entry
        {
            public IReadOnlyList<ChartBar> Bars;
            public DateTime At;
            public bool InFlight;
            public bool Today;
            public int Rows, Minutes;
            public string Symbol = "";
            public long? Before;
        }

        public SnapshotBars(IFocusBars source, Action arrived, Func<DateTime> now = null, TimeSpan? todayTtl = null)
        {
            _source = source;
            _now = now ?? (() => DateTime.UtcNow);
            _arrived = arrived;
            _todayTtl = todayTtl ?? TodayTtl;
        }

        /// <summary>Observable load — one per real request the gate admits.</summary>
        public int Requests { get; private set; }

        /// <summary>The cached bars for a row, any age — the painter draws them and may ask again.</summary>
        public IReadOnlyList<ChartBar> Get(SnapshotItem item)
        {
            Entry e;
            return _entries.TryGetValue(item.BarsKey, out e) ? e.Bars : null;
        }

        public bool HasSource { get { return _source != null; } }

        /// <summary>
        /// Ask for a row's bars. Nothing is asked while a request for the same bars is in flight,
        /// while a window ending at its exit already has bars, or while the cached bars are
        /// younger than their time-to-live.
        /// </summary>
        public void Ask(SnapshotItem item)
        {
            if (_source == null || item == null || string.IsNullOrEmpty(item.Symbol) || item.Rows <= 0) return;
            string key = item.BarsKey;
            Entry e;
            if (!_entries.TryGetValue(key, out e))
            {
                // The entry keeps the window from the first ask; later asks with the same key but
                // other rows or minutes reuse it.
                e = new Entry { Symbol = item.Symbol, Minutes = item.Minutes, Rows = item.Rows, Today = item.IsToday, Before = item.BeforeTimeT };
                _entries[key] = e;
            }
            if (e.InFlight) return;
            // A window with a fixed end never changes, so once it has bars it is not asked again;
            // an empty answer is asked again after its time-to-live.
            if (e.Bars != null && ((e.Before.HasValue && e.Bars.Count > 0) || _now() - e.At < (e.Today ? _todayTtl : HistoricalTtl))) return;
            e.InFlight = true;
            _waiting.Enqueue(key);
            Pump();
        }

        void Pump()
        {
            while (_inFlight < MaxInFlight && _waiting.Count > 0)
            {
                var key = _waiting.Dequeue();
                Entry e;
                // Keys cleared by Clear are dropped here without taking a slot.
                if (!_entries.TryGetValue(key, out e)) continue;
                _inFlight++;
                Requests++;
                bool answered = false;
                Action<IReadOnlyList<ChartBar>> done = bars =>
                {
                    // The guard stops a source that calls back twice from lowering the in-flight
                    // count twice.
                    if (answered) return;                 // a request is answered once only
                    answered = true;
                    // The count drops even for an entry removed by Clear, so a slot is never
                    // leaked.
                    _inFlight--;
                    e.InFlight = false;
                    e.At = _now();
                    // null means the request was lost; it is stored as empty, which paints as unavailable.
                    e.Bars = bars ?? new List<ChartBar>();
                    // Pump runs before the arrival callback so the freed slot is refilled first.
                    Pump();
                    if (_arrived != null) _arrived();
                };
                var before = _source as IFocusBarsBefore;
                if (e.Before.HasValue && before != null)
                    before.RequestCandlesBefore(e.Symbol, e.Minutes, false, e.Rows, e.Before.Value, done);
                else _source.RequestCandles(e.Symbol, e.Minutes, false, e.Rows, done);
            }
        }

        /// <summary>A new session's bars belong to the new day — never the last one's.</summary>
        public void Clear()
        {
            _entries.Clear();
            // The in-flight count is left alone; answers still arriving lower it as they come in.
            _waiting.Clear();
        }
    }
}
