namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// How a newly arrived row is marked.
    /// </summary>
    public enum AlertNewRowCue
    {
        Off,
        Wash,
        Bar,
        Outline,
        SlideWash,
        SlideBarWash
    }
}
