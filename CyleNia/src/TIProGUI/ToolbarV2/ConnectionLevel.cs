/*
 * Lists five connection states; Unknown is first, so it is the default value.
 */
namespace CyleNia.TIProGUI.ToolbarV2
{
    public enum ConnectionLevel
    {
        Unknown,
        Good,
        Unstable,
        Disconnected,
        Resetting,
    }
}
