/*
 * Names four kinds of save rows: window, dock, dock child and special.
 */
namespace CyleNia.TIProGUI.SaveToCloudV2
{
    public enum SaveRowKind
    {
        Window,

        Dock,

        DockChild,

        Special
    }
}
