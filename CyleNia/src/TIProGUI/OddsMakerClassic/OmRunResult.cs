/*
 * Holds one run's outcome: the loaded file, the engine summary and its reconciliation, the setup,
 * and the run's metadata and text. OmFilterChoice pairs a filter code with a description and shows
 * the description when displayed.
 */
using System;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    /// <summary>
    /// One offered firing filter, shown by its description.
    /// </summary>
    public sealed class OmFilterChoice
    {
        public string Code = "";
        public string Description = "";
        public override string ToString() { return Description; }
    }

    public sealed class OmRunResult
    {
        public OmLoadResult Loaded;
        /// <summary>
        /// Both start as empty objects, so Present and Compared read false until they are filled
        /// in.
        /// </summary>
        public OmServerSummary Server = new OmServerSummary();
        public OmReconciliation Reconciliation = new OmReconciliation();

        public OmSetup Setup;
        public DateTime? LastEntryDay;
        public bool FromFile;
        public int RunDays;

        public string Csv = "";
        public string AlertConfig = "";
        public string Name = "";
        /// <summary>
        /// Set to local time when the object is created.
        /// </summary>
        public DateTime RanAt = DateTime.Now;

        // Left absent rather than zero until known.
        public double Casino = double.NaN;
        public double Best = double.NaN;
        public double Worst = double.NaN;
    }
}
