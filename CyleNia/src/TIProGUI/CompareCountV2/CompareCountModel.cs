using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.CompareCountV2
{
    /// <summary>A recency-weighted average of a rate: each closed point blends a
    /// fresh reading with the faded past.</summary>
    public sealed class SmoothedRate
    {
        private double _previous;
        private double _previousWeight;

        public SmoothedRate(double weight)
        {
            // The negated test also rejects NaN, which would slip past a plain `weight <= 0`
            // check.
            if (!(weight > 0)) throw new ArgumentOutOfRangeException("weight", "A weight has to be above zero.");
            Weight = weight;
        }

        public double Weight { get; private set; }

        /// <summary>Blend a fresh reading with the faded past. Pure: the open
        /// point may be redrawn as often as the data demands.</summary>
        public double Preview(double recent)
        {
            // Worked example: with Weight 0.2, a past of 10 at weight 0.2, and a new reading of 0,
            // the result is (0 + 2) / 0.4 = 5.
            return (recent * Weight + _previous * _previousWeight) / (Weight + _previousWeight);
        }

        /// <summary>Blend and remember it, for a point that has closed.</summary>
        public double Freeze(double recent)
        {
            double value = Preview(recent);
            _previous = value;
            // The past's weight grows toward 1 as 1 - (1 - w)^n. With w 0.2 it is 0.2 after one
            // point, then 0.36, then 0.488.
            double staleness = 1.0 - _previousWeight;
            staleness *= 1.0 - Weight;
            _previousWeight = 1.0 - staleness;
            return value;
        }
    }

    public struct ComparePoint
    {
        public DateTime Time;
        public double BullFast, BearFast;
        public double BullSlow, BearSlow;
        public double Share;
        /// <summary>How many alerts the point is made of.</summary>
        public int BullCount, BearCount;

        public double Fast(CompareSide side)
        {
            return side == CompareSide.Bullish ? BullFast : BearFast;
        }

        public double Slow(CompareSide side)
        {
            return side == CompareSide.Bullish ? BullSlow : BearSlow;
        }
    }

    /// <summary>One interval of real alert volume, for laying a stretch of closed
    /// points down at once. An empty interval is included, because a quiet stretch
    /// has to pull the line down rather than be skipped over.</summary>
    public struct HistoryInterval
    {
        public DateTime End;
        public int Bull;
        public int Bear;

        public HistoryInterval(DateTime end, int bull, int bear)
        {
            End = end;
            Bull = bull;
            Bear = bear;
        }
    }

    /// <summary>The pure part of the Compare pane: two-stage recency averages
    /// over a fixed-interval grid.
    ///
    /// Nothing here reads the clock: the model only uses the times it is given.</summary>
    public sealed class CompareCountModel
    {
        public const int DefaultMaxPoints = 720;

        private readonly List<ComparePoint> _points = new List<ComparePoint>();
        private readonly SmoothedRate[] _fast = new SmoothedRate[2];
        private readonly SmoothedRate[] _slow = new SmoothedRate[2];
        private readonly double[] _recent = new double[2];
        private readonly int[] _count = new int[2];
        private readonly int _maxPoints;
        private bool _hasOpenPoint;
        private DateTime? _liveSince;
        private DateTime? _historySince;
        // The banked span, kept on its own so it can be shed before a
        // replacement arrives.
        private int _historyPoints;
        private long _historyBull;
        private long _historyBear;

        /// <summary>At a one-second grid, the default number of points is twelve
        /// minutes of history.</summary>
        public CompareCountModel(int secondsPerPoint, double fastWeight, double slowWeight, int maxPoints = DefaultMaxPoints)
        {
            if (secondsPerPoint < 1) throw new ArgumentOutOfRangeException("secondsPerPoint");
            if (maxPoints < 2) throw new ArgumentOutOfRangeException("maxPoints");
            SecondsPerPoint = secondsPerPoint;
            FastWeight = fastWeight;
            SlowWeight = slowWeight;
            _maxPoints = maxPoints;
            for (int i = 0; i < 2; i++)
            {
                _fast[i] = new SmoothedRate(fastWeight);
                _slow[i] = new SmoothedRate(slowWeight);
            }
        }

        public int SecondsPerPoint { get; private set; }
        public double FastWeight { get; private set; }
        public double SlowWeight { get; private set; }
        public bool OneLine { get { return FastWeight == SlowWeight; } }
        public IReadOnlyList<ComparePoint> Points { get { return _points; } }
        /// <summary>The last point is redrawn as alerts arrive until this goes
        /// false, and reads as the most recent reading.</summary>
        public bool LastPointIsOpen { get { return _hasOpenPoint; } }
        /// <summary>Bumped whenever Points changes, so a consumer can notice
        /// cheaply whether it needs to redraw.</summary>
        public int Version { get; private set; }
        /// <summary>Points ever added, including ones age has since dropped.</summary>
        public long PointsAdded { get; private set; }
        /// <summary>Alerts counted, live and from history.</summary>
        public long BullishTotal { get; private set; }
        public long BearishTotal { get; private set; }
        /// <summary>The earliest of either origin: live counting or backfilled
        /// history.</summary>
        public DateTime? CountingSince
        {
            get
            {
                if (_liveSince.HasValue && _historySince.HasValue)
                    return _liveSince.Value < _historySince.Value ? _liveSince : _historySince;
                return _liveSince ?? _historySince;
            }
        }

        /// <summary>The alerts counted on one side.</summary>
        public long Total(CompareSide side)
        {
            return side == CompareSide.Bullish ? BullishTotal : BearishTotal;
        }

        /// <summary>Bullish's share of everything counted, over bullish and bearish
        /// alike, as 0-100.
        ///
        /// Null when nothing has been counted, not 50.</summary>
        public double? OverallShare
        {
            get
            {
                long total = BullishTotal + BearishTotal;
                return total == 0 ? (double?)null : 100.0 * BullishTotal / total;
            }
        }

        public ComparePoint? Latest
        {
            get { return _points.Count == 0 ? (ComparePoint?)null : _points[_points.Count - 1]; }
        }

        /// <summary>Count live alerts into the open point (creating it if there is
        /// none). Scales the counts by the point width before feeding them in.</summary>
        public void Add(CompareSide side, int liveAlerts, DateTime time)
        {
            // Zero or negative counts are ignored outright; they don't even start _liveSince.
            if (liveAlerts <= 0) return;
            if (_liveSince == null) _liveSince = time;
            if (side == CompareSide.Bullish) BullishTotal += liveAlerts; else BearishTotal += liveAlerts;
            // The rate is alerts per second of point width, with the width floored at 5 by
            // Divisor. So 10 alerts on a 1-second grid adds 2, not 10.
            _recent[(int)side] += liveAlerts / Divisor;
            _count[(int)side] += liveAlerts;
            // Redraws the open point, or opens one at this time. Its Time is the latest alert's
            // time.
            Update(time, false);
        }

        /// <summary>The point width in seconds, at least five.</summary>
        double Divisor { get { return SecondsPerPoint < 5 ? 5.0 : SecondsPerPoint; } }

        /// <summary>Freeze the open point, or add a closed one if none is open,
        /// and start counting the next.</summary>
        public void ClosePoint(DateTime time)
        {
            // Freezes the open point with its accumulated counts. If nothing was open it adds a
            // closed point, so a quiet interval still records a zero reading.
            Update(time, true);
            _recent[0] = 0; _recent[1] = 0;
            _count[0] = 0; _count[1] = 0;
        }

        /// <summary>Lay a stretch of closed points down as the lower part of the
        /// series, replacing any history laid down before.
        ///
        /// The closed live points are replayed after it and an open point stays
        /// open. The history's points do not count toward PointsAdded, but its
        /// alerts do count toward the totals.</summary>
        public void PrependHistory(IReadOnlyList<HistoryInterval> older,
                                   DateTime coverageStart)
        {
            // A null or empty stretch changes nothing, including any history already laid down.
            if (older == null || older.Count == 0) return;

            // Old history must go first, both its points and its share of the totals, or replacing
            // it would count those alerts twice.
            DropHistory();
            var closedTail = new List<HistoryInterval>();
            bool hadLive = _hasOpenPoint;
            // Closed live points are saved only as their raw counts, and rebuilt below after the
            // history, because every smoothed value depends on all the points before it.
            int closedPoints = hadLive ? _points.Count - 1 : _points.Count;
            for (int i = 0; i < closedPoints; i++)
            {
                var p = _points[i];
                closedTail.Add(new HistoryInterval(p.Time, p.BullCount, p.BearCount));
            }
            DateTime liveOpenTime = hadLive ? _points[_points.Count - 1].Time
                                            : new DateTime();
            // The open point's half-counted interval is put aside now, since Replay zeroes the
            // accumulators.
            double restBull = _recent[0], restBear = _recent[1];
            int restBullAlerts = _count[0], restBearAlerts = _count[1];
            _points.Clear();
            _hasOpenPoint = false;
            // The smoothers restart from nothing so the replay reproduces the values a cold start
            // would give.
            for (int side = 0; side < 2; ++side)
            {
                _fast[side] = new SmoothedRate(FastWeight);
                _slow[side] = new SmoothedRate(SlowWeight);
            }
            long countedBefore = PointsAdded;
            foreach (var interval in older) Replay(interval);
            // Capped by the series length because the cap on points can drop early history during
            // the replay.
            _historyPoints = Math.Min(older.Count, _points.Count);
            foreach (var interval in closedTail) Replay(interval);
            _recent[0] = restBull; _recent[1] = restBear;
            _count[0] = restBullAlerts; _count[1] = restBearAlerts;
            // Redraws the open point at its old time over the replayed series; it stays open.
            if (hadLive) Update(liveOpenTime, false);
            // Replay bumped PointsAdded for every point it laid down; restoring the old count
            // keeps rebuilt and history points out of it.
            PointsAdded = countedBefore;
            foreach (var interval in older)
            {
                _historyBull += interval.Bull;
                _historyBear += interval.Bear;
            }
            BullishTotal += _historyBull;
            BearishTotal += _historyBear;
            _historySince = coverageStart;
            Version++;
        }

        /// <summary>Shed the banked span: its points, its since-when, and the counts it
        /// contributed to the totals. Counts are subtracted rather than zeroed, so live
        /// counts stay.</summary>
        void DropHistory()
        {
            // Point trimming lowers _historyPoints as it drops history points, so this removes
            // only what is left of the span.
            if (_historyPoints > 0)
                _points.RemoveRange(0, Math.Min(_historyPoints, _points.Count));
            BullishTotal -= _historyBull;
            BearishTotal -= _historyBear;
            _historyPoints = 0;
            _historyBull = 0;
            _historyBear = 0;
            _historySince = null;
        }

        void Replay(HistoryInterval interval)
        {
            // Unlike Add, this sets the readings rather than adding to them, so each interval
            // stands alone.
            _recent[(int)CompareSide.Bullish] = interval.Bull / Divisor;
            _recent[(int)CompareSide.Bearish] = interval.Bear / Divisor;
            _count[0] = interval.Bull;
            _count[1] = interval.Bear;
            Update(interval.End, true);
            _recent[0] = 0; _recent[1] = 0;
            _count[0] = 0; _count[1] = 0;
        }

        /// <summary>
        /// Resets everything except PointsAdded, which keeps counting across clears.
        /// </summary>
        public void Clear()
        {
            _points.Clear();
            _hasOpenPoint = false;
            _recent[0] = 0; _recent[1] = 0;
            _count[0] = 0; _count[1] = 0;
            BullishTotal = 0;
            BearishTotal = 0;
            _liveSince = null;
            for (int i = 0; i < 2; i++)
            {
                _fast[i] = new SmoothedRate(FastWeight);
                _slow[i] = new SmoothedRate(SlowWeight);
            }
            _historySince = null;
            _historyPoints = 0;
            _historyBull = 0;
            _historyBear = 0;
            Version++;
        }

        void Update(DateTime time, bool freeze)
        {
            var point = new ComparePoint { Time = time };
            point.BullFast = Rate(_fast[(int)CompareSide.Bullish], _recent[(int)CompareSide.Bullish], freeze);
            point.BullSlow = Rate(_slow[(int)CompareSide.Bullish], _recent[(int)CompareSide.Bullish], freeze);
            point.BearFast = Rate(_fast[(int)CompareSide.Bearish], _recent[(int)CompareSide.Bearish], freeze);
            point.BearSlow = Rate(_slow[(int)CompareSide.Bearish], _recent[(int)CompareSide.Bearish], freeze);
            point.Share = ShareOf(point.BullFast, point.BearFast);
            point.BullCount = _count[(int)CompareSide.Bullish];
            point.BearCount = _count[(int)CompareSide.Bearish];

            if (_hasOpenPoint) _points[_points.Count - 1] = point;
            else
            {
                // When full, the oldest point goes first. If it belonged to the history span, the
                // span's size shrinks to match.
                if (_points.Count == _maxPoints) { _points.RemoveAt(0); if (_historyPoints > 0) _historyPoints--; }
                _points.Add(point);
                PointsAdded++;
            }
            // A freeze closes this point; anything else leaves it open to be overwritten by the
            // next Update.
            _hasOpenPoint = !freeze;
            Version++;
        }

        static double Rate(SmoothedRate line, double recent, bool freeze)
        {
            double value = freeze ? line.Freeze(recent) : line.Preview(recent);
            // Tiny tails read as exact zero.
            return value < 1e-9 ? 0.0 : value;
        }

        /// <summary>Bullish's strength against the sum of both directions, as a 0-100
        /// share for the pane's one-line mode (an empty sum reads as even).</summary>
        public static double ShareOf(double bullish, double bearish)
        {
            double total = bullish + bearish;
            // With both rates at zero the share is 50, an even split, rather than a division by
            // zero.
            return total == 0 ? 50.0 : 100.0 * bullish / total;
        }
    }
}
