using System;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.TIProGUI.OptionsV2;

namespace CyleNia.TIProGUI.QuickButtonEditorV2
{
    /// <summary>
    /// The unscaled pixel width and height of one panel button; the font
    /// adjust factor and the screen scale are applied on top.
    /// </summary>
    public static class QuickButtonNames
    {
        public const int PanelButtonWidth = 60;
        public const int PanelButtonHeight = 23;

        /// <summary>
        /// Whether <paramref name="name"/> fits on a Quick Button's panel button
        /// without truncation at the current font and scale. The +1 allows for
        /// rounding at a fractional display scale.
        /// </summary>
        public static bool FitsOnPanelButton(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return true;
            }
            Font font = GuiEnvironment.FontSettings ?? SystemFonts.DefaultFont;
            // A factor below 1 is raised to 1, so the button is never measured narrower than its
            // unscaled width.
            double adjust = Math.Max(1, GuiEnvironment.GetFontAdjustFactor(font));
            double scale = WindowSizing.ScreenScale();
            // With a 60 by 23 button, adjust 1 and scale 1.5, the probe is 90 by 35 (34.5 rounds
            // to the even 34? No: Convert.ToInt32 rounds half to even, so 34).
            int width = Convert.ToInt32(PanelButtonWidth * adjust * scale);
            int height = Convert.ToInt32(PanelButtonHeight * adjust * scale);
            // A throwaway Button measures the text as a real panel button would draw it, and the
            // using block releases its handle.
            using (var probe = new Button
            {
                Font = font,
                FlatStyle = FlatStyle.Standard,
                Size = new Size(width, height),
                Text = name
            })
            {
                // PreferredSize is the width the text needs; the name fits when that is at most
                // the button width plus 1.
                return probe.PreferredSize.Width <= probe.Size.Width + 1;
            }
        }
    }
}
