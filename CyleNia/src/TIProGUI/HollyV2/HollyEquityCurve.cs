using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>The continuous bar-by-bar P/L of a day's signals at the armed size, as one curve.
    ///
    /// A stopped signal that was taken again is two legs: the stop leg from the entry up to the
    /// re-entry, and the re-entry leg from then on, each priced from its own basis.</summary>
    public static class HollyEquityCurve
    {
        /// <summary>
        /// Builds the curve from the day's signals; each point is a time and a summed P/L. An empty
        /// or unmarked input yields an empty list.
        /// </summary>
        public static List<EquityPoint> Build(
            IEnumerable<TodaySignal> signals,
            Func<TodaySignal, IReadOnlyList<SnapshotBar>> pathOf,
            int barMinutes,
            HollySize size,
            DateTime nowEt)
        {
            var legs = new List<Leg>();
            foreach (var s in signals)
            {
                // A signal with no mark has no final price to chart, so it is left out of the
                // curve entirely.
                if (s == null || !s.HasMark)
                    continue;
                var leg = new Leg { Signal = s, Basis = s.Basis, FinalPnl = s.Pnl(size), FinalPrice = s.Mark.Value };
                // For a re-entered stop, this leg is the re-entry leg and starts at the re-entry,
                // priced from Basis rather than Entry.
                leg.Start =
                    s.HasStoppedLeg && s.ReentryTime != null
                        ? s.ReentryTime.Value
                        : s.EntryTime;
                // A closed signal's P/L stops at its exit. An end-of-day close uses the decision
                // time when there is one; a stopped and re-entered name without one has no end.
                bool closed = s.Status == TodayStatus.Stopped
                    || s.Status == TodayStatus.Closed
                    || s.Status == TodayStatus.ClosedEod;
                // Open signals keep End null and run on bars up to now.
                if (closed)
                    leg.End =
                        s.Status == TodayStatus.ClosedEod && s.DecisionTime == null && s.HasStoppedLeg
                            ? (DateTime?)null
                            : (s.Status == TodayStatus.ClosedEod ? s.DecisionTime : null)
                                ?? s.ExitTime;
                // A closed signal with no end gets no bars and charts at its final price.
                var path =
                    closed && leg.End == null
                        ? null
                        : pathOf?.Invoke(s);
                // Both legs share one bar path; the stop leg takes every bar and ends at the
                // earlier of exit and re-entry, the re-entry leg drops bars that closed before it
                // started.
                if (s.HasStoppedLeg && s.ReentryTime != null)
                {
                    // The stop leg spans only up to the re-entry; the re-entry leg marks only
                    // the bars that end after its own start.
                    var reEntry = s.ReentryTime.Value;
                    var stop = new Leg
                    {
                        Signal = s,
                        Start = s.EntryTime,
                        End = s.ExitTime != null && s.ExitTime.Value < reEntry ? s.ExitTime.Value : reEntry,
                        Basis = s.Entry,
                        FinalPrice = s.StoppedLegExit,
                        FinalPnl = s.StoppedLegPnl(size),
                    };
                    // The stop leg is added before the re-entry leg, but the order does not change
                    // the sums.
                    SetBars(stop, path, barMinutes, null);
                    legs.Add(stop);
                    SetBars(leg, path, barMinutes, leg.Start);
                }
                else
                    SetBars(leg, path, barMinutes, null);
                legs.Add(leg);
            }

            var curve = new List<EquityPoint>();
            // With no legs there is nothing to chart, and no lone zero point at now is emitted.
            if (legs.Count == 0)
                return curve;

            // Every instant up to now where a leg starts, ends or closes a bar, plus now itself.
            var times = new SortedSet<DateTime> { nowEt };
            foreach (var l in legs)
            {
                if (l.Start <= nowEt)
                    times.Add(l.Start);
                if (l.End != null && l.End.Value <= nowEt)
                    times.Add(l.End.Value);
                foreach (var e in l.Ends)
                    if (e <= nowEt)
                        times.Add(e);
            }

            foreach (var t in times)
            {
                double total = 0, booked = 0;
                // At now and later the booked value is each leg's final P/L, so the curve's last
                // point matches the reported totals.
                bool live = t >= nowEt;
                foreach (var leg in legs)
                {
                    // total is the value just before t and booked the value at t; where they
                    // differ by more than half a cent the curve gets two points at t, making a
                    // vertical step. For example, a leg closing at 10:30 from +40 to a final +55
                    // gives points (10:30, 40) and (10:30, 55).
                    total += Contribution(leg, t, atAnElbow: true, size);
                    booked += live ? leg.FinalPnl : Contribution(leg, t, atAnElbow: false, size);
                }
                // The first point is always emitted, so the curve has a starting value before any
                // step.
                if (!live && (curve.Count == 0 || Math.Abs(total - booked) > 0.005))
                    curve.Add(new EquityPoint { Time = t, Total = total });
                curve.Add(new EquityPoint { Time = t, Total = booked });
            }

            // Drops a leading duplicate when the first instant had no real step.
            if (curve.Count >= 2 && curve[0].Time == curve[1].Time && Math.Abs(curve[0].Total - curve[1].Total) <= 0.005)
                curve.RemoveAt(0);
            return curve;
        }

        private static void SetBars(
            Leg leg,
            IReadOnlyList<SnapshotBar> path,
            int barMinutes,
            DateTime? onlyEndingAfter)
        {
            if (path == null || path.Count == 0) return;
            // Bars are sorted here so the binary search in Contribution can rely on ascending end
            // times.
            IEnumerable<SnapshotBar> bars = path.OrderBy(b => b.Time);
            if (onlyEndingAfter != null)
                bars = bars.Where(b => b.Time.AddMinutes(barMinutes) > onlyEndingAfter.Value);
            leg.Bars = bars.ToArray();
            // Ends[i] is the close time of Bars[i]: bar start plus barMinutes.
            leg.Ends = leg.Bars.Select(b => b.Time.AddMinutes(barMinutes)).ToArray();
        }

        /// <summary>This leg's contribution at time t: nothing before its start; its final price
        /// after its end or when it has no bars; otherwise the close of the last bar that has
        /// ended (the basis before the first one). With atAnElbow the value is taken just before
        /// t, so a start or end at t itself does not count yet.</summary>
        private static double Contribution(Leg leg, DateTime t, bool atAnElbow, HollySize size)
        {
            bool afterStart = atAnElbow ? t > leg.Start : t >= leg.Start;
            if (!afterStart) return 0;
            double price;
            bool afterEnd = leg.End != null && (atAnElbow ? t > leg.End.Value : t >= leg.End.Value);
            if (afterEnd || leg.Bars.Length == 0)
                price = leg.FinalPrice;
            else
            {
                // Binary search for the last bar whose end is at or before t; i stays -1 when no
                // bar has ended yet.
                int i = -1;
                int lo = 0, hi = leg.Ends.Length - 1;
                while (lo <= hi)
                {
                    int mid = (lo + hi) >> 1;
                    if (leg.Ends[mid] <= t) { i = mid; lo = mid + 1; }
                    else hi = mid - 1;
                }
                // Before the first bar closes, the price is the basis, so the leg contributes zero
                // P/L.
                price = i >= 0 ? leg.Bars[i].Close : leg.Basis;
            }
            return size.Pnl(leg.Basis, HollyMath.Directional(leg.Basis, price, leg.Signal.IsLong));
        }

        /// <summary>The curve's value at an instant (linear between points).</summary>
        public static double ValueAt(IReadOnlyList<EquityPoint> curve, DateTime t)
        {
            if (curve == null || curve.Count == 0) return 0;
            int hi = -1;
            // hi is the last point at or before t; the linear scan relies on the curve being in
            // time order.
            for (int i = 0; i < curve.Count && curve[i].Time <= t; i++) hi = i;
            // Before the first point the curve holds its first value instead of extrapolating.
            if (hi < 0) return curve[0].Total;
            if (hi >= curve.Count - 1) return curve[curve.Count - 1].Total;
            var a = curve[hi];
            var b = curve[hi + 1];
            double span = (b.Time - a.Time).TotalSeconds;
            // Two points at the same instant form a step; the later value wins.
            if (span <= 0) return b.Total;
            // For example, points (10:00, 0) and (10:10, 100) give 50 at 10:05.
            double f = (t - a.Time).TotalSeconds / span;
            return a.Total + (b.Total - a.Total) * f;
        }

        private sealed class Leg
        {
            public TodaySignal Signal;
            public DateTime Start;
            public DateTime? End;
            public double Basis;
            public double FinalPrice;
            public double FinalPnl;
            public SnapshotBar[] Bars = new SnapshotBar[0];
            public DateTime[] Ends = new DateTime[0];
        }
    }
}
