namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Marks a source of Holly's live signals (the server's today feed).</summary>
    public interface IHollyFeed
    {
    }
}
