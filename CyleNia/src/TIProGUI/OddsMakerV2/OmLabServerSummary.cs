/*
 * Holds the engine's summary of a run and checks it against the counts and totals read from a
 * loaded file, producing a readable sentence for each mismatch. Trade, winner and loser counts
 * must match exactly, while winner and loser totals are compared within a tolerance that grows
 * with their size. Compared separates "nothing to compare" from a real disagreement.
 * OmFilterChoice pairs a display description with a code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    public sealed class OmServerSummary
    {
        /// <summary>
        /// When false, Check treats the summary as absent and compares nothing.
        /// </summary>
        public bool Present;

        public int TotalCount;
        public int TotalWinners;
        public int WinnerCount;
        public int LoserCount;

        public double WinnerTotal;
        public double LoserTotal;
        public double Best;
        public double Worst;
    }

    public sealed class OmReconciliation
    {
        /// <summary>True when the file and the engine say the same thing.</summary>
        public bool Reconciled;

        /// <summary>False when the engine did not echo enough to compare, which is not the same as disagreeing.</summary>
        public bool Compared;

        /// <summary>
        /// Holds one sentence per mismatch, in the order Check tests them.
        /// </summary>
        public List<string> Differences = new List<string>();
    }

    /// <summary>Compares a loaded file with the engine's summary.</summary>
    public static class OmReconcile
    {
        public static OmReconciliation Check(OmLoadResult file, OmServerSummary server)
        {
            OmReconciliation r = new OmReconciliation();
            // A null file, a null summary or an absent summary returns the default result:
            // Compared and Reconciled both false and no differences.
            if (file == null || server == null || !server.Present)
                return r;

            r.Compared = true;

            // The file's row count stands as its trade count.
            int rows = file.RowsRead;
            if (rows != server.TotalCount)
                r.Differences.Add("The file has " + rows + " trades; the engine says " + server.TotalCount + ".");

            if (file.RawWinners != server.WinnerCount)
                r.Differences.Add("The file has " + file.RawWinners + " winners; the engine says " + server.WinnerCount + ".");

            if (file.RawLosers != server.LoserCount)
                r.Differences.Add("The file has " + file.RawLosers + " losers; the engine says " + server.LoserCount + ".");

            // The tolerance scales with the size of the numbers.
            if (!Close(file.RawWinnerMove, server.WinnerTotal))
                r.Differences.Add("The winners made " + file.RawWinnerMove.ToString("0.####") + " in the file; the engine says " + server.WinnerTotal.ToString("0.####") + ".");

            if (!Close(file.RawLoserMove, server.LoserTotal))
                r.Differences.Add("The losers lost " + file.RawLoserMove.ToString("0.####") + " in the file; the engine says " + server.LoserTotal.ToString("0.####") + ".");

            // Reconciled is true only when every count and total passed.
            r.Reconciled = r.Differences.Count == 0;
            return r;
        }

        private static bool Close(double a, double b)
        {
            // The allowed gap is 0.01 plus one millionth of the larger magnitude. For example,
            // 1000 against 1000.0105 allows about 0.011 and passes, while 10 against 10.02 allows
            // about 0.01001 and fails.
            return Math.Abs(a - b) <= 0.01 + 1e-6 * Math.Max(Math.Abs(a), Math.Abs(b));
        }
    }

    public sealed class OmFilterChoice
    {
        public string Code = "";
        public string Description = "";

        public OmFilterChoice() { }

        /// <summary>A choice shown by its description, with its code.</summary>
        public OmFilterChoice(string description, string code)
        {
            // A null description or code is stored as an empty string.
            Description = description ?? "";
            Code = code ?? "";
        }

        public override string ToString()
        {
            return Description;
        }
    }
}
