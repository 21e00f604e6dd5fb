namespace CyleNia.TIProGUI.ModernCard
{
    /// <summary>
    /// Where a card window of one kind was last: its place, its size in card units, and its
    /// offset from the window it belongs to when that is worth keeping.
    /// </summary>
    public struct SavedCardBounds
    {
        public System.Drawing.Point Location { get; set; }
        public System.Drawing.Size UnitSize { get; set; }
        public System.Drawing.Point? Offset { get; set; }
    }
}
