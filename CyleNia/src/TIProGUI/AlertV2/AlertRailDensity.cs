using System;

namespace CyleNia.TIProGUI.AlertV2
{
    // The icon rail's button sizes: the largest step whose stack fits the available space is
    // chosen, and the smallest step otherwise.
    public static class AlertRailDensity
    {
        public const double DescriptionMinimum = 34;   // the height of the name with its description
        private const double NameHeight = 16;           // the height of the name alone
        public const double DividerHeight = 9;
        public const double DividerWidth = 9;

        /// <summary>
        /// Largest first, as Choose returns the first that fits: 46, 40, 35 and 29; only the first
        /// shows descriptions.
        /// </summary>
        public static readonly double[] Heights = { DescriptionMinimum + 12, NameHeight + 24, NameHeight + 19, NameHeight + 13 };

        public const double RowHeight = 44;

        // True while a button is tall enough for its description.
        public static bool ShowsDescription(double height)
        {
            return height >= Heights[0];
        }

        // The largest of Heights at which `buttons` stacked, plus one divider, fit inside
        // `available`; otherwise the last step.
        public static double Choose(int buttons, double available)
        {
            foreach (double height in Heights)
            {
                // Room for one divider is reserved: 5 buttons at 46 need 239, so an available
                // height of 238 drops to 40.
                if (buttons * height + DividerHeight <= available)
                    return height;
            }
            // When even the smallest step overflows it is still used; the stack is never shrunk
            // below 29.
            return Heights[Heights.Length - 1];
        }

        // Half the height the content leaves over, so the content centers in the button: the
        // description when it fits, the name otherwise.
        public static double Padding(double height)
        {
            // At 46 the description gets 6 above and below; at 40 the name alone gets 12.
            return Math.Max(0, (height - (ShowsDescription(height) ? DescriptionMinimum : NameHeight)) / 2);
        }
        // the same vertical split for the name alone
        public static double NamePadding(double height)
        {
            return Math.Max(0, (height - NameHeight) / 2);
        }

        // The same choice for buttons laid out side by side, by width.
        public static readonly double[] Widths = { 44, 40, 36, 32 };

        public static double ChooseWidth(int buttons, double available)
        {
            foreach (double width in Widths)
            {
                // Same rule by width: 6 buttons at 44 need 273, so 272 falls to 40.
                if (buttons * width + DividerWidth <= available)
                    return width;
            }
            return Widths[Widths.Length - 1];
        }

    }

    // How the rail's display setting is saved and named.
    public static class AlertRailDisplays
    {
        public static string ToSaved(AlertRailDisplay display)
        {
            // The default saves as null, so a stored default reads back as whatever Default is at
            // load time.
            return display == Default ? null : display.ToString();
        }

        public static AlertRailDisplay FromSaved(string text)
        {
            AlertRailDisplay display;
            // Case and surrounding spaces are ignored; numeric text parses too, so IsDefined
            // rejects numbers outside the enum, and anything unparsable gives Default.
            return !string.IsNullOrWhiteSpace(text)
                && Enum.TryParse(text.Trim(), true, out display)
                && Enum.IsDefined(typeof(AlertRailDisplay), display)
                    ? display
                    : Default;
        }

        // The wording shown for each setting
        public static string Name(AlertRailDisplay display)
        {
            switch (display)
            {
                case AlertRailDisplay.AutoHide:
                    return "Auto-hide the icon panel";
                case AlertRailDisplay.Menu:
                    return "Hide the icon panel (use this menu)";
                default:
                    return "Show the icon panel";
            }
        }

        public const AlertRailDisplay Default = AlertRailDisplay.Shown;
    }
}
