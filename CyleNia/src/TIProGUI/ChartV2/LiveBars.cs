using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// Live intraday bars grown from trades and merged with fetched history.
    /// Pure and unit testable.
    /// </summary>
    public static class LiveBars
    {
        /// <summary>
        /// Grow the live slot from one trade: extend the newest bar when the trade
        /// falls in its slot, start a new bar for a later slot, ignore older trades.
        /// </summary>
        public static bool ApplyTrade(List<ChartBar> bars, SlotAxis axis, ChartTrade trade)
        {
            if (trade.Price <= 0 || double.IsNaN(trade.Price) || !axis.IsInsideHours(trade.TimeT))
                return false;
            // Floor maps every time inside a slot to that slot's index.
            long slot = (long)Math.Floor(axis.SlotOf(trade.TimeT));
            if (bars.Count > 0)
            {
                var last0 = bars[bars.Count - 1];
                long lastSlot = (long)Math.Floor(axis.SlotOf(last0.TimeT));
                // Returns false so the caller does not repaint.
                if (slot < lastSlot) return false;   // stale straggler: would rewrite a populated old slot
                if (slot == lastSlot)
                {
                    last0.High = Math.Max(last0.High, trade.Price);
                    last0.Low = Math.Min(last0.Low, trade.Price);
                    last0.Close = trade.Price;
                    last0.Volume += trade.Size;
                    bars[bars.Count - 1] = last0;
                    return true;
                }
            }
            // A new bar is stamped at its slot start, not the trade time, so later trades map back
            // to the same slot.
            bars.Add(new ChartBar((long)Math.Round(axis.TimeOf(slot)),
                trade.Price, trade.Price, trade.Price, trade.Price, trade.Size));
            return true;
        }

        /// <summary>
        /// Merge fetched bars into the live slot series. Fresh wins per slot; new slots
        /// are added in time order. Returns true when anything changed (caller repaints).
        /// </summary>
        public static bool Merge(List<ChartBar> bars, SlotAxis axis, IList<ChartBar> fresh)
        {
            if (fresh == null || fresh.Count == 0) return false;
            var bySlot = new Dictionary<long, int>();
            // If two existing bars share a slot, the later index wins.
            for (int i = 0; i < bars.Count; i++) bySlot[(long)Math.Floor(axis.SlotOf(bars[i].TimeT))] = i;
            bool changed = false;
            var added = new List<ChartBar>();
            foreach (var f in fresh)
            {
                long slot = (long)Math.Floor(axis.SlotOf(f.TimeT));
                if (bySlot.TryGetValue(slot, out int index))
                {
                    var old = bars[index];
                    // Only an actual value change counts, so an identical refetch triggers no
                    // repaint.
                    if (old.Open != f.Open || old.High != f.High || old.Low != f.Low
                        || old.Close != f.Close || old.Volume != f.Volume)
                    {
                        bars[index] = f;
                        changed = true;
                    }
                }
                else
                {
                    // Fresh bars in a new slot are all kept, even if two of them share that slot.
                    added.Add(f);
                }
            }
            if (added.Count > 0)
            {
                bars.AddRange(added);
                // New slots can land before existing ones, so the whole list is resorted.
                bars.Sort((x, y) => x.TimeT.CompareTo(y.TimeT));
                changed = true;
            }
            return changed;
        }
    }
}
