namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// Which rows of the classic breakdown a range is taken from: the selected row, or the rows
    /// the user ticked (all of them, or their tightest range).
    /// </summary>
    public enum OmRangePick
    {
        Here,
        Best,
        Tightest,
    }
}
