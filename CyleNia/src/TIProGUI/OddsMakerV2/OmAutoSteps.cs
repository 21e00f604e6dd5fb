namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// One step of the Auto run: a change that was tried and kept, or weighed and passed over.
    /// NetBefore and NetAfter are net P/L after costs; PfBefore and PfAfter are profit factors (NaN
    /// when there was nothing to win or lose).
    /// </summary>
    public sealed class OmAutoStep
    {
        /// <summary>
        /// Written when Auto records a step; Kept tells a change that was applied from one that was
        /// only weighed.
        /// </summary>
        public string Title = "";
        public double NetBefore, NetAfter;
        /// <summary>
        /// NaN rather than zero, so a step with no wins and no losses is not read as a profit
        /// factor of zero.
        /// </summary>
        public double PfBefore = double.NaN, PfAfter = double.NaN;
        public int TradesAfter;
        public bool Kept;
        public string Why = "";
    }

    /// <summary>One per-stock filter on a strategy: a min and/or a max.</summary>
    public sealed class OmStrategyFilter
    {
        public string Code = "";

        public string Description = "";

        /// <summary>
        /// Either bound may be null: a filter can carry only a min, only a max, or both.
        /// </summary>
        public double? Min, Max;
    }

    /// <summary>
    /// One filter the Auto run would remove: the Code, Description and side (min or max) exactly as a
    /// strategy uses them, with the value the filter has today. Enough to write the change back and to
    /// say it in a sentence.
    /// </summary>
    public sealed class OmFilterRemoval
    {
        public string Code = "";

        public string Description = "";

        /// <summary>
        /// True for the min side of the filter, false for the max side.
        /// </summary>
        public bool Min;

        public double Value;

        /// <summary>
        /// Reads as "Min &lt;Description&gt; &lt;value&gt;" or "Max &lt;Description&gt;
        /// &lt;value&gt;", with the value formatted by OmOptimize.Format.
        /// </summary>
        public string Words => (Min ? "Min " : "Max ") + Description + " " + OmOptimize.Format(Value);
    }

    /// <summary>
    /// One change Auto could make: the setup to run, what it changes, and what it would say about it.
    /// </summary>
    public sealed class OmAutoCandidate
    {
        public string Title = "";

        public OmSetup Setup;

        public System.Collections.Generic.List<OmRangeChoice> Ranges = new System.Collections.Generic.List<OmRangeChoice>();

        public System.Collections.Generic.List<OmFilterRemoval> Removals = new System.Collections.Generic.List<OmFilterRemoval>();

        /// <summary>
        /// True when the candidate touches filters at all, either by setting ranges or by removing
        /// filters.
        /// </summary>
        public bool ChangesFilters => Ranges.Count > 0 || Removals.Count > 0;

        public bool IsFilter;

        public string ChangeId = "";

        /// <summary>
        /// The sides a filter change ran with: one for a stock list, or one per side of a split.
        /// Empty for every other candidate.
        /// </summary>
        public System.Collections.Generic.List<string> FilterSides = new System.Collections.Generic.List<string>();

        /// <summary>
        /// The hold tested for this candidate, so the shipped run matches what Auto measured.
        /// Empty when it settled a plain exit.
        /// </summary>
        public string HoldLabel = "";
    }
}
