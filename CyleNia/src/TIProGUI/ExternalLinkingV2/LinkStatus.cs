namespace CyleNia.TIProGUI.ExternalLinkingV2
{
    /// <summary>
    /// The state of one external link.
    /// </summary>
    public enum LinkStatus
    {
        Off,
        Ready,
        WindowGone,
        Api
    }
}
