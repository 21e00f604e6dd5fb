/*
 * Eight kinds of coach fix, numbered from zero in the order listed, so reordering changes their
 * values.
 */
namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>A fix the coach suggests.</summary>
    public enum OmCoachFixKind
    {
        NarrowWindow,
        AddStop,
        FlipDirection,
        TooFewTrades,
        FlipSide,
        ThinEdge,
        Concentrated,
        Clustered,
    }
}
