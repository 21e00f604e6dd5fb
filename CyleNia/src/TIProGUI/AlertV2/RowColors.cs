/*
 * Holds foreground and background colours for bullish, bearish and neutral alert rows; Classic is
 * a preset with black text on each.
 */
using System.Drawing;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.AlertV2
{
    public struct RowColors
    {
        public Color BullishFg;
        public Color BullishBg;
        public Color BearishFg;
        public Color BearishBg;
        public Color NeutralFg;
        public Color NeutralBg;
        /// <summary>
        /// Expression-bodied, so each read builds a new value.
        /// </summary>
        public static RowColors Classic => new RowColors
        {
            BullishFg = Color.Black,
            BullishBg = Color.Lime,
            BearishFg = Color.Black,
            BearishBg = Color.FromArgb(255, 128, 128),
            NeutralFg = Color.Black,
            NeutralBg = Color.FromArgb(128, 128, 255),
        };
    }
}
