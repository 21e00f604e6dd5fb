/*
 * Checks the counts and money totals read from a loaded file against the engine's own summary, and
 * writes one sentence for each mismatch. Counts must match exactly, while money totals only need
 * to fall within a small tolerance. When either side is missing, the result comes back with
 * Compared false and no comparison is made.
 */
using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    /// <summary>
    /// The headline numbers the engine wrote, and a check that this reader
    /// read the same file.
    /// </summary>
    public sealed class OmServerSummary
    {
        /// <summary>
        /// When false, Check returns without comparing anything.
        /// </summary>
        public bool Present;

        public int TotalCount;
        public int TotalWinners;
        public int WinnerCount;
        public int LoserCount;
        /// <summary>
        /// Compared against the file's RawWinnerMove within Close's tolerance, not exactly.
        /// </summary>
        public double WinnerTotal;
        public double LoserTotal;
        public double Best;
        public double Worst;
    }

    /// <summary>
    /// A new instance has both Reconciled and Compared set to false. Reconciled becomes true only
    /// after a comparison that found no differences.
    /// </summary>
    public sealed class OmReconciliation
    {
        public bool Reconciled;
        /// <summary>False when there was no summary to check against.</summary>
        public bool Compared;
        public List<string> Differences = new List<string>();
    }

    public static class OmReconcile
    {
        /// <summary>
        /// Compare what was read against the engine's own totals. A
        /// mismatch means the parse is wrong somewhere.
        /// </summary>
        public static OmReconciliation Check(OmLoadResult file, OmServerSummary server)
        {
            OmReconciliation r = new OmReconciliation();
            // Returning here leaves Reconciled false even though nothing disagreed, so callers
            // must check Compared before treating that as a mismatch.
            if (file == null || server == null || !server.Present) return r;
            r.Compared = true;

            int n = file.RowsRead;
            // Counts must match exactly.
            if (n != server.TotalCount)
                r.Differences.Add("The file has " + n + " trades; the engine says "
                    + server.TotalCount + ".");
            if (file.RawWinners != server.WinnerCount)
                r.Differences.Add("The file has " + file.RawWinners
                    + " winners; the engine says " + server.WinnerCount + ".");
            if (file.RawLosers != server.LoserCount)
                r.Differences.Add("The file has " + file.RawLosers
                    + " losers; the engine says " + server.LoserCount + ".");
            // The figures are formatted with the current culture, so the decimal separator in the
            // message follows the user's locale.
            if (!Close(file.RawWinnerMove, server.WinnerTotal))
                r.Differences.Add("The winners made " + file.RawWinnerMove.ToString("0.####")
                    + " in the file; the engine says " + server.WinnerTotal.ToString("0.####") + ".");
            if (!Close(file.RawLoserMove, server.LoserTotal))
                r.Differences.Add("The losers lost " + file.RawLoserMove.ToString("0.####")
                    + " in the file; the engine says " + server.LoserTotal.ToString("0.####") + ".");

            // True only when every check above passed.
            r.Reconciled = r.Differences.Count == 0;
            return r;
        }

        private static bool Close(double a, double b)
        {
            // The tolerance is 0.01 plus one millionth of the larger magnitude. For 1000 against
            // 1000.01, the difference of about 0.01 is within 0.011, so they count as close. For
            // 1000 against 1000.02, the difference of 0.02 is not.
            return Math.Abs(a - b) <= 0.01 + 1e-6 * Math.Max(Math.Abs(a), Math.Abs(b));
        }
    }
}
