using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerV2 {
    /// <summary>Checks whether a slice of a longer run may stand in for a run
    /// of its own.
    /// <para>
    /// With stops and profit targets off, a run over a long date range may be
    /// taken once and each shorter run made from it by selecting the trades
    /// whose entry day falls in the shorter range. This compares such a slice
    /// with a run made for that range in its own right.
    /// </para>
    /// <para>
    /// Trades are matched by symbol and entry time, and the exit prices are
    /// compared where both have the trade.
    /// </para></summary>
    public sealed class OmSliceCheck {
        public int Days;
        public DateTime From, To;
        public int SliceCount;      // Trades in the slice of the longer run.
        public int RealCount;       // Trades in the run made for the range in its own right.
        public int Common;          // Present in both.
        public int ExitPriceDiffers; // Present in both, but exit price differs.
        public int OnlyInSliceCount;
        public int OnlyInRealCount;
        public List<string> OnlyInSlice = new List<string>();
        public List<string> OnlyInReal = new List<string>();

        public bool Identical {
            get {
                // Identical means no trade is on one side only and no shared trade exits at a
                // different price; the two counts may still differ when duplicate keys collapse.
                return OnlyInSliceCount == 0 && OnlyInRealCount == 0 && ExitPriceDiffers == 0;
            }
        }
    }

public static class OmSliceCheckRunner {
        public static OmSliceCheck Compare(int days, DateTime from, DateTime to,
            IEnumerable<OmTrade> longRunRaw, IEnumerable<OmTrade> realRunRaw) {
            var r = new OmSliceCheck { Days = days, From = from, To = to };

            // Slice keyed by symbol + entry tick.
            var slice = new Dictionary<string, OmTrade>();
            // Both ends are whole days and both are included, so the slice runs from the start of
            // From through the end of To.
            foreach (var t in longRunRaw.Where(t => t.EntryDay >= from.Date && t.EntryDay <= to.Date))
                slice[Key(t)] = t;

            // RealRunRaw keyed by symbol + entry tick; last wins if duplicates (shouldn't happen).
            var real = new Dictionary<string, OmTrade>();
            foreach (var t in realRunRaw)
                real[Key(t)] = t;

            r.SliceCount = slice.Count;
            r.RealCount = real.Count;

            foreach (var kv in slice) {
                OmTrade rt;
                if (real.TryGetValue(kv.Key, out rt)) {
                    r.Common++;
                    // Exit prices within a millionth of each other count as equal, so rounding in
                    // the file is not reported as a difference.
                    if (Math.Abs(rt.ExitPrice - kv.Value.ExitPrice) > 0.000001)
                        r.ExitPriceDiffers++;
                } else {
                    r.OnlyInSliceCount++;
                    // Only the first eight trades are described, though the count covers all of
                    // them; which eight depends on dictionary order.
                    if (r.OnlyInSlice.Count < 8) r.OnlyInSlice.Add(Describe(kv.Value));
                }
            }

            foreach (var kv in real) {
                // Trades in both were counted in the loop above; this loop only counts the ones
                // the slice lacks.
                if (!slice.ContainsKey(kv.Key)) {
                    r.OnlyInRealCount++;
                    if (r.OnlyInReal.Count < 8) r.OnlyInReal.Add(Describe(kv.Value));
                }
            }

            return r;
        }

        static string Key(OmTrade t) {
            // Ticks are used so that trades a fraction of a second apart stay distinct, and the
            // invariant culture keeps the key the same on every machine.
            return t.Symbol + "|" + t.EntryTime.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        static string Describe(OmTrade t) {
            return t.Symbol + " " + t.EntryTime.ToString("MMM d h:mm tt", CultureInfo.CurrentCulture);
        }
    }
}
