using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// Detection logic for the TI Wave indicator. It finds the moments the two lines cross,
    /// and calls the holds between wins and losses from each entry to the next flip.
    /// </summary>
    public static class TiWaveMath
    {
        /// <summary>
        /// Moments the two lines cross, by loop bar index. A step onto or off a flat
        /// patch (equal values) counts once, on the first step that leaves it. Bars
        /// before the first candidate value are skipped.
        /// </summary>
        public static List<TiWaveFlip> Flips(IList<double> fast, IList<double> slow)
        {
            List<TiWaveFlip> result = new List<TiWaveFlip>();
            if (fast == null || slow == null) { return result; }
            // Null until the first bar with two usable, unequal values, so that bar sets the side
            // without being reported as a flip.
            bool? blue = null;
            // Only bars both series have are read; extra bars on the longer one are ignored.
            int n = Math.Min(fast.Count, slow.Count);
            for (int i = 0; i < n; i++)
            {
                double f = fast[i];
                double s = slow[i];
                if (double.IsNaN(f) || double.IsNaN(s)) { continue; }
                // A bar where the lines are equal never starts or ends a side, so touching and
                // leaving on the same side adds no flip, and a cross through an equal bar is
                // reported on the first unequal bar after it.
                if (f == s) { continue; }
                bool now = f > s;
                if (blue.HasValue && blue.Value != now)
                {
                    result.Add(new TiWaveFlip { Index = i, Blue = now });
                }
                blue = now;
            }
            return result;
        }

        /// <summary>
        /// Pairs flips into round trips for the chosen side. A long is bought on becoming
        /// blue and sold on becoming orange; a short the other way round. A trailing entry
        /// with no exit is the line in progress, priced against the last close.
        ///
        /// onlyLastTwo keeps the most recent two.
        /// </summary>
        public static List<TiWaveTrade> Trades(IList<TiWaveFlip> flips, IList<ChartBar> bars,
            TiWaveSide side, bool onlyLastTwo)
        {
            List<TiWaveTrade> trades = new List<TiWaveTrade>();
            if (flips == null || bars == null || bars.Count == 0) { return trades; }
            bool openOnBlue = side == TiWaveSide.Long;
            TiWaveTrade current = null;
            foreach (TiWaveFlip flip in flips)
            {
                // Flips that point outside the bar list are skipped rather than priced.
                if (flip.Index < 0 || flip.Index >= bars.Count) { continue; }
                // A second opening flip while a trade is already open is ignored, so the first
                // entry holds until an exit flip.
                if (flip.Blue == openOnBlue)
                {
                    if (current == null)
                    {
                        current = new TiWaveTrade { Side = side, EntryIndex = flip.Index, EntryPrice = bars[flip.Index].Close };
                    }
                }
                else if (current != null)
                {
                    current.ExitIndex = flip.Index;
                    current.ExitPrice = bars[flip.Index].Close;
                    current.Profit = Percent(side, current.EntryPrice, current.ExitPrice);
                    trades.Add(current);
                    current = null;
                }
            }
            if (current != null)
            {
                // Still open: value it at the last bar. ExitIndex is left as it was so the
                // trade can be told apart from a finished one.
                current.ExitPrice = bars[bars.Count - 1].Close;
                current.Profit = Percent(side, current.EntryPrice, current.ExitPrice);
                trades.Add(current);
            }
            if (onlyLastTwo && trades.Count > 2)
            {
                // Keeps the latest two, which can include the still-open trade.
                trades.RemoveRange(0, trades.Count - 2);
            }
            return trades;
        }

        public static double Percent(TiWaveSide side, double entry, double exit)
        {
            // A zero entry price would divide by zero, so it scores as no change.
            if (entry == 0) { return 0; }
            // Short profit is entry minus exit, so entry 50 and exit 45 gives +10 for a short and
            // -10 for a long.
            return (side == TiWaveSide.Long ? exit - entry : entry - exit) / entry * 100d;
        }

        public static double Total(IList<TiWaveTrade> trades)
        {
            double sum = 0;
            foreach (TiWaveTrade trade in trades) { sum += trade.Profit; }
            return sum;
        }

        /// <summary>
        /// Side with the bigger combined profit over the trades being counted, so the
        /// indicator can show whether going long or short would have paid more.
        /// </summary>
        public static TiWaveSide BestSide(IList<TiWaveFlip> flips, IList<ChartBar> bars, bool onlyLastTwo)
        {
            double longTotal = Total(Trades(flips, bars, TiWaveSide.Long, onlyLastTwo));
            double shortTotal = Total(Trades(flips, bars, TiWaveSide.Short, onlyLastTwo));
            // Ties go to long.
            return shortTotal > longTotal ? TiWaveSide.Short : TiWaveSide.Long;
        }

        /// <summary>Buy/sell markers for the selected side's trades, in time order.</summary>
        public static List<TiWaveFlag> Flags(IList<TiWaveTrade> trades)
        {
            List<TiWaveFlag> flags = new List<TiWaveFlag>();
            foreach (TiWaveTrade trade in trades)
            {
                bool blue = trade.Side == TiWaveSide.Long;
                flags.Add(new TiWaveFlag { Index = trade.EntryIndex, Buy = blue });
                // An open trade gets only its buy or sell-short marker, since its ExitIndex was
                // never set.
                if (!trade.IsOpen)
                {
                    flags.Add(new TiWaveFlag { Index = trade.ExitIndex, Buy = !blue });
                }
            }
            // Entries and exits are sorted together by bar, so markers from several trades
            // interleave in time order.
            return flags.OrderBy(f => f.Index).ToList();
        }

        /// <summary>
        /// Runs of bars where one line is on the same side of the other, each run one
        /// fill. A run that starts where another ends shares that bar, so the seam closes
        /// instead of showing through in the unfilled band colour.
        /// </summary>
        public static List<TiWaveBand> Bands(IList<double> fast, IList<double> slow)
        {
            List<TiWaveBand> bands = new List<TiWaveBand>();
            if (fast == null || slow == null) { return bands; }
            TiWaveBand current = null;
            double prevDiff = 0;
            double prevFast = 0;
            int prevIndex = -1;
            int n = Math.Min(fast.Count, slow.Count);
            for (int i = 0; i < n; i++)
            {
                double f = fast[i];
                double s = slow[i];
                // A missing value breaks the run, and the next good bar starts a fresh band
                // without joining across the gap.
                if (double.IsNaN(f) || double.IsNaN(s)) { current = null; prevIndex = -1; continue; }
                double diff = f - s;
                // A flat step keeps whatever side the run is on; with no run it counts as
                // above.
                bool above = diff > 0 || (diff == 0 && (current == null || current.Blue));

                if (current == null)
                {
                    current = new TiWaveBand { Blue = above };
                    bands.Add(current);
                }
                else if (prevIndex == i - 1 && ((diff > 0 && prevDiff < 0) || (diff < 0 && prevDiff > 0)))
                {
                    // Genuine cross inside one bar step: cut where the sign change
                    // happened rather than at the next sampled bar.
                    double frac = prevDiff / (prevDiff - diff);
                    double bx = prevIndex + frac;
                    // At the cross fast equals slow, so the fast line's interpolated value serves
                    // for both.
                    double by = prevFast + (f - prevFast) * frac;
                    current.Position.Add(bx);
                    current.Fast.Add(by);
                    current.Slow.Add(by);

                    current = new TiWaveBand { Blue = above };
                    bands.Add(current);
                    current.Position.Add(bx);
                    current.Fast.Add(by);
                    current.Slow.Add(by);
                }
                else if (above != current.Blue)
                {
                    // Side change without a cross to interpolate: the new run starts
                    // from the old run's last point when the bars are adjacent.
                    TiWaveBand old = current;
                    current = new TiWaveBand { Blue = above };
                    bands.Add(current);
                    // Across a gap the new band starts bare, so no fill is drawn over the missing
                    // bars.
                    if (prevIndex == i - 1 && old.Position.Count > 0)
                    {
                        int last = old.Position.Count - 1;
                        current.Position.Add(old.Position[last]);
                        current.Fast.Add(old.Fast[last]);
                        current.Slow.Add(old.Slow[last]);
                    }
                }

                current.Position.Add(i);
                current.Fast.Add(f);
                current.Slow.Add(s);
                prevDiff = diff;
                prevFast = f;
                prevIndex = i;
            }
            // A single-point band cannot be filled, so bands with fewer than two points are
            // dropped.
            return bands.Where(b => b.Position.Count >= 2).ToList();
        }
    }
}
