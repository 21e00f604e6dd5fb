/*
 * The states each Surfable reports through its SurfStatus method; the default value is Available.
 */
namespace CyleNia.TIProGUI.Surfer
{
    public enum SurfStatus
    {
        Available,
        Unavailable,
        Disabled,
    }
}
