/*
 * Signature for parameterless, void callbacks run when the surf manager starts.
 */
namespace CyleNia.TIProGUI.Surfer
{
    public delegate void SurfManagerStartedHandler();
}
