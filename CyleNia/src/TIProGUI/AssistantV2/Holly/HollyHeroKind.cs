namespace CyleNia.TIProGUI.AssistantV2.Holly
{
    /// <summary>The picture of Holly shown as the assistant's face.</summary>
    public enum HollyHeroKind
    {
        Blonde,
        Video,
    }
}
