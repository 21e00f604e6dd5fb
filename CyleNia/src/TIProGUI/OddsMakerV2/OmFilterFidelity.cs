namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// How far a filter's value in a backtest can be trusted to be what the live alert window
    /// sees, judged from the filter alone (a replication run checks it for real).
    /// </summary>
    public static class OmFilterFidelity
    {
        public static OmFidelity Of(string code, string description)
        {
            if (string.IsNullOrEmpty(code)) return OmFidelity.Unchecked;
            // A custom formula is worked out from the user's formula as it is now, which need not
            // be the formula the history was recorded with.
            if (OmCsv.IsCustomFormula(code)) return OmFidelity.MayDiffer;
            return OmFidelity.WasNotChecked;
        }
    }
}
