using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Where a Holly window's Actions card can go: one of the window's sides, or
    /// Auto, where the window's width decides.</summary>
public static class HollyCardDocks
    {
        public static string Label(CardDock dock) => dock.ToString();

        /// <summary>What the setup screen's box shows: the setting's name, lower case, so
        /// Auto is "auto".</summary>
        public static string Format(CardDock dock) => dock.ToString().ToLowerInvariant();

        /// <summary>The box's text back: a place name in any case, padding ignored;
        /// anything that is none of the five is the fallback, so a slip cannot change the
        /// place.</summary>
        public static CardDock Parse(string text, CardDock fallback)
        {
            var word = (text ?? "").Trim();
            foreach (var place in All)
                if (string.Equals(word, place.ToString(), StringComparison.OrdinalIgnoreCase))
                    return place;
            return fallback;
        }

        /// <summary>Where the card goes for a setting and the window's width: a named place
        /// is its own side; Auto puts the card on a page of its own when the window is
        /// narrower than autoBesideWidth, and to the right otherwise.</summary>
        public static CardPlace PlaceFor(CardDock dock, double width, double autoBesideWidth)
        {
            switch (dock)
            {
                case CardDock.Left: return CardPlace.Left;
                case CardDock.Right: return CardPlace.Right;
                case CardDock.Top: return CardPlace.Above;
                case CardDock.Bottom: return CardPlace.Below;
            }
            // A width of zero or less, not measured yet, gives Right, not a page of its own.
            return width > 0 && width < autoBesideWidth
                ? CardPlace.Page : CardPlace.Right;
        }

        /// <summary>The places in menu order: Auto, then Left, Right, Top, Bottom.</summary>
        public static readonly IReadOnlyList<CardDock> All = new[]
        {
            CardDock.Auto, CardDock.Left, CardDock.Right, CardDock.Top, CardDock.Bottom,
        };
    }
}
