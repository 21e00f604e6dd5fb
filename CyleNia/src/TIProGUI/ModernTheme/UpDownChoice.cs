using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// The colors a window paints rises and falls with.
    /// </summary>
    public sealed class UpDownPair
    {
        public UpDownPair(Color up, Color down)
        {
            Up = up;
            Down = down;
        }

        public Color Up { get; }
        public Color Down { get; }

        /// <summary>
        /// "#AARRGGBB,#AARRGGBB"; two pairs with equal text are the same colors.
        /// </summary>
        public override string ToString()
        {
            return Up.ToString(CultureInfo.InvariantCulture) + "," + Down.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// One of the up/down color schemes offered on the toolbar's colors card. The default
    /// scheme has no colors of its own: it shows each palette's own gain and loss colors.
    /// </summary>
    public sealed class UpDownScheme
    {
        public static readonly UpDownScheme Default = new UpDownScheme(UpDownChoice.DefaultId, "Theme colors", null);
        public static readonly UpDownScheme GreenRed = new UpDownScheme("green-red", "Green and red",
            new UpDownPair(Color.FromRgb(0x22, 0xC5, 0x5E), Color.FromRgb(0xEF, 0x44, 0x44)));
        public static readonly UpDownScheme BlueOrange = new UpDownScheme("blue-orange", "Blue and orange",
            new UpDownPair(Color.FromRgb(0x3B, 0x82, 0xF6), Color.FromRgb(0xF9, 0x73, 0x16)));
        public static readonly UpDownScheme TealPink = new UpDownScheme("teal-pink", "Teal and pink",
            new UpDownPair(Color.FromRgb(0x14, 0xB8, 0xA6), Color.FromRgb(0xEC, 0x48, 0x99)));

        // In the order the card offers them.
        public static IReadOnlyList<UpDownScheme> All { get; } =
            new UpDownScheme[] { Default, GreenRed, BlueOrange, TealPink };

        UpDownScheme(string id, string label, UpDownPair pair)
        {
            Id = id;
            Label = label;
            Pair = pair;
        }

        public string Id { get; }
        public string Label { get; }

        /// <summary>Null for the default scheme, which follows the palette.</summary>
        public UpDownPair Pair { get; }

        public static UpDownScheme FindById(string id)
        {
            return All.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The application's up/down choice: a scheme, or the user's own pair. The own pair is
    /// kept while a scheme is in use, so going back to it finds the colors picked before.
    /// Saved as text: "default", a scheme id, and the own pair after a semicolon.
    /// </summary>
    public sealed class UpDownChoice
    {
        public const string DefaultId = "default";
        public const string CustomId = "custom";

        // The own pair a user starts with.
        static readonly UpDownPair StartingCustom = UpDownScheme.GreenRed.Pair;

        public static readonly UpDownChoice Default = new UpDownChoice(DefaultId, StartingCustom);

        UpDownChoice(string schemeId, UpDownPair custom)
        {
            SchemeId = schemeId;
            Custom = custom;
        }

        public string SchemeId { get; }

        /// <summary>The user's own pair, whether or not it is in use.</summary>
        public UpDownPair Custom { get; }

        public bool IsCustom { get { return SchemeId == CustomId; } }

        public UpDownChoice WithScheme(string schemeId)
        {
            // An unknown id falls back to the palette's own colors.
            string id = schemeId == CustomId ? CustomId : (UpDownScheme.FindById(schemeId)?.Id ?? DefaultId);
            return new UpDownChoice(id, Custom);
        }

        /// <summary>
        /// Replaces one or both sides of the own pair and puts it in use; a null side keeps the
        /// color it had.
        /// </summary>
        public UpDownChoice WithCustom(Color? up, Color? down)
        {
            return new UpDownChoice(CustomId, new UpDownPair(up ?? Custom.Up, down ?? Custom.Down));
        }

        /// <summary>
        /// The pair a window with this palette wears, or null when the palette keeps its own.
        /// </summary>
        public UpDownPair PairFor(ModernPalette palette)
        {
            if (IsCustom)
                return Custom;
            UpDownScheme scheme = UpDownScheme.FindById(SchemeId);
            return scheme == null ? null : scheme.Pair;
        }

        /// <summary>The colors a scheme shows against a palette.</summary>
        public static UpDownPair Shown(UpDownScheme scheme, ModernPalette palette)
        {
            if (scheme != null && scheme.Pair != null)
                return scheme.Pair;
            palette = palette ?? ModernPalette.Dark;
            return new UpDownPair(ColorOf(palette["GainBrush"]), ColorOf(palette["LossBrush"]));
        }

        static Color ColorOf(Brush brush)
        {
            SolidColorBrush solid = brush as SolidColorBrush;
            return solid == null ? Colors.Transparent : solid.Color;
        }

        public override string ToString()
        {
            return SchemeId + ";" + Custom;
        }

        /// <summary>Reads the saved text back; anything unreadable gives the default choice.</summary>
        public static UpDownChoice Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return Default;
            string[] parts = text.Trim().Split(';');
            UpDownPair custom = StartingCustom;
            if (parts.Length > 1)
            {
                string[] colors = parts[1].Split(',');
                try
                {
                    if (colors.Length == 2)
                        custom = new UpDownPair((Color)ColorConverter.ConvertFromString(colors[0].Trim()),
                            (Color)ColorConverter.ConvertFromString(colors[1].Trim()));
                }
                catch (FormatException)
                {
                }
            }
            return new UpDownChoice(DefaultId, custom).WithScheme(parts[0].Trim().ToLowerInvariant());
        }
    }
}
