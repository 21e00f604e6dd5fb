using System;
using System.Windows;

namespace CyleNia.TIProGUI.ModernCard
{
    /// <summary>
    /// A card lifted out of its window into a window of its own.
    /// </summary>
    public interface ICardFloat
    {
        bool IsFloating { get; }

        /// <summary>
        /// Opens the floating window, sized in card units; closed is called once it closes.
        /// False when it could not open, and the card stays in its window.
        /// </summary>
        bool TryOpen(string title, Size preferredUnits, Size minimumUnits, Action<CardCloseReason> closed);

        void Close();

        void RefreshTheme();
    }
}
