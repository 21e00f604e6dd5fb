/*
 * Ten hold-time buttons numbered from zero, shortest first; inserting one renumbers all later
 * values.
 */
namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>The hold-time buttons, shortest first.</summary>
    public enum OmHold
    {
        M15,
        M30,
        M60,
        M120,
        M180,
        UntilClose,
        NextOpen,
        D1,
        D2,
        D5,
    }
}
