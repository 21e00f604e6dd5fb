using System;
using System.Drawing;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The font every grid and menu uses, and the grids' display choices.
    /// </summary>
    public static partial class GuiEnvironment
    {
        public static string DEFAULT_FONT = "Microsoft Sans Serif";
        public static double DEFAULT_FONTSIZE = 8.25;
        public static float DEFAULT_FONT_SIZE = 8.25f;

        /// <summary>The user's font for grids and menus; the Colors and Fonts card changes it.</summary>
        public static Font FontSettings = new Font(DEFAULT_FONT, DEFAULT_FONT_SIZE);

        public static bool ShowGridLines = true;
        public static bool HighlightGridRow = true;
        public static bool autosizeColumns;
        public static bool ignoreMinColumnSizes;
        public static bool AlignSymbolPlusIconLeft;
        public static bool SimpleFormatting;
        public static bool LiveQuotesInLists = true;

        /// <summary>
        /// How much bigger than the default a font is, so column widths can grow with it.
        /// </summary>
        public static double GetFontAdjustFactor(Font font)
        {
            if (null == font || DEFAULT_FONT_SIZE <= 0)
                return 1;
            return font.SizeInPoints / DEFAULT_FONT_SIZE;
        }

        /// <summary>
        /// The unit a column of numbers is shown in, picked from its largest value.
        /// </summary>
        public enum DoubleFriendlyStringType { Units, Thousands, Millions, Billions }

        public static DoubleFriendlyStringType GetDoubleFriendlyStringType(double value)
        {
            double size = Math.Abs(value);
            if (size >= 1e9)
                return DoubleFriendlyStringType.Billions;
            if (size >= 1e6)
                return DoubleFriendlyStringType.Millions;
            if (size >= 1e3)
                return DoubleFriendlyStringType.Thousands;
            return DoubleFriendlyStringType.Units;
        }

        /// <summary>
        /// 1234567 in Millions with "N1" gives "1.2M".
        /// </summary>
        public static string ToFriendlyString(double value, DoubleFriendlyStringType type, string format)
        {
            switch (type)
            {
                case DoubleFriendlyStringType.Billions:
                    return (value / 1e9).ToString(format) + "B";
                case DoubleFriendlyStringType.Millions:
                    return (value / 1e6).ToString(format) + "M";
                case DoubleFriendlyStringType.Thousands:
                    return (value / 1e3).ToString(format) + "K";
                default:
                    return value.ToString(format);
            }
        }
    }
}
