namespace CyleNia.TIProGUI.ModernCard
{
    /// <summary>Where a card opens: inside its window, or floating above it.</summary>
    public enum CardPlacement
    {
        InWindow,
        Floating
    }

    /// <summary>Why a card closed.</summary>
    public enum CardCloseReason
    {
        /// <summary>The user closed it.</summary>
        User,
        /// <summary>The program closed it.</summary>
        Program,
        /// <summary>The window it belongs to closed.</summary>
        Owner
    }
}
