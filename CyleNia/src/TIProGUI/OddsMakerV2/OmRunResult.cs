using System;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    // One quant run, in the shape the board renders.
    public sealed class OmRunResult
    {
        public OmLoadResult Loaded;
        public OmSetup Setup;
        public DateTime? LastEntryDay;

        public bool FromFile;
        public int RunDays;
        public string Csv = "";
        public string AlertConfig = "";
        public string Name = "";

        public OmServerSummary Server = new OmServerSummary();
        /// <summary>
        /// Set to local time when the object is created, not when the run finishes.
        /// </summary>
        public DateTime RanAt = DateTime.Now;
        public OmReconciliation Reconciliation = new OmReconciliation();

        // NaN means 'not available' rather than zero.
        public double Casino = double.NaN;
        public double Best = double.NaN;
        public double Worst = double.NaN;
    }
}
