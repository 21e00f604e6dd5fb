namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>Whether a setup can still be applied.</summary>
    public enum OmApplyCheck
    {
        Ok,
        ChangedMeanwhile,
        Gone,
    }
}
