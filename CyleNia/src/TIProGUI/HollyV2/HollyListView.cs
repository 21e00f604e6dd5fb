namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>How the signals list shows: rows, or small charts.</summary>
    public enum HollyListView
    {
        List,
        Charts,
    }
}
