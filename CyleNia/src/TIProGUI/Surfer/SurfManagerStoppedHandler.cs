/*
 * Signature for parameterless, void callbacks run when the surf manager stops.
 */
namespace CyleNia.TIProGUI.Surfer
{
    public delegate void SurfManagerStoppedHandler();
}
