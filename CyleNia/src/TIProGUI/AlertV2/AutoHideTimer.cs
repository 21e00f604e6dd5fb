namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// What the rail's auto-hide timer is asked to do next.
    /// </summary>
    public enum AutoHideTimer
    {
        None,
        StopAll,
        StartReveal,
        StartHide
    }
}
