using System;
using System.Drawing;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// One row's background and text in a strategy bank: the strategy's colour
    /// muted towards the surface by a <see cref="MsMute"/>, and a text colour
    /// that can be read on it.
    /// </summary>
    public static class MsRowLook
    {
        /// <summary>How much of the surface is mixed into the strategy's colour.</summary>
        public static double Amount(MsMute mute)
        {
            switch (mute)
            {
                case MsMute.Slight: return 0.25;
                case MsMute.Medium: return 0.45;
                case MsMute.Strong: return 0.65;
                // Any other MsMute value mixes in nothing.
                default: return 0;
            }
        }

        /// <summary>
        /// The strategy's colour, muted towards <paramref name="surface"/>. Where
        /// <see cref="Amount"/> is zero that is the colour unchanged, made opaque.
        /// Pure.
        /// </summary>
        public static Color Wash(Color color, Color surface, MsMute mute)
        {
            // Empty stays empty, and Text then draws with no colour of its own.
            if (color.IsEmpty) return color;
            double a = Amount(mute);
            // The strategy colour's alpha is always dropped, so rows are opaque.
            if (a <= 0) return Color.FromArgb(255, color.R, color.G, color.B);
            // Linear mix per channel; e.g. red 200 on surface 40 at 0.45 gives 200*0.55 + 40*0.45
            // = 128.
            return Color.FromArgb(255,
                (int)Math.Round(color.R * (1 - a) + surface.R * a),
                (int)Math.Round(color.G * (1 - a) + surface.G * a),
                (int)Math.Round(color.B * (1 - a) + surface.B * a));
        }

        /// <summary>
        /// The colour a bank row's text is drawn in: the strategy's own text
        /// colour where it chose one, otherwise ink picked for the wash. Empty
        /// where there is no wash. Pure.
        /// </summary>
        public static Color Text(MsStrategy strategy, Color wash)
        {
            if (wash.IsEmpty) return Color.Empty;
            return strategy.TextColor.IsEmpty ? MsPalette.InkOn(wash) : strategy.TextColor;
        }
    }
}
