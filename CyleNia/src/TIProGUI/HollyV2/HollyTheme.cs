using System;
using System.Windows;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>The Holly card palette and font sizes, derived from the app theme.</summary>
    public static class HollyTheme
    {
        // Card font sizes, published under the "Hy.Font.*" keys.
        public const double HeroSize = 20;
        public const double TitleSize = 14;
        public const double BodySize = 13;
        public const double SmallSize = 11;
        public const double MicroSize = 10;
        public const double CellSize = 12;
        public const double ResultSize = 18;
        public const double BannerSize = 30;

        private static readonly Color DarkAmber = Color.FromRgb(0xF5, 0x9E, 0x0B);
        private static readonly Color DarkBlue = Color.FromRgb(0x6B, 0x95, 0xFF);
        private static readonly Color DarkTeal = Color.FromRgb(0x2D, 0xD4, 0xBF);
        private static readonly Color LightAmber = Color.FromRgb(0xB4, 0x53, 0x09);
        private static readonly Color LightBlue = Color.FromRgb(0x25, 0x63, 0xEB);
        private static readonly Color LightTeal = Color.FromRgb(0x0F, 0x76, 0x6E);

        /// <summary>Writes the Holly brushes into the resources, derived from the app theme's palette.</summary>
        public static void Apply(ResourceDictionary resources)
        {
            ModernPalette palette = ModernThemeService.PaletteFor(resources);
            bool light = palette.IsLight;
            Color amber = light ? LightAmber : DarkAmber;
            Color blue = light ? LightBlue : DarkBlue;
            Color teal = light ? LightTeal : DarkTeal;
            Color surface = First(palette, "SurfaceBrush");
            Color window = First(palette, "BgBrush");
            Color chrome = First(palette, "ChromeBrush");

            Put(resources, "HollyAmberBrush", amber);
            // Soft tints are the accent at low alpha, a little stronger on the dark theme (0x2E
            // against 0x26 of 255).
            Put(resources, "HollyAmberSoftBrush", Alpha(amber, (byte)(light ? 0x26 : 0x2E)));
            Put(resources, "HollyAmberLineBrush", Alpha(amber, 0x99));
            Put(resources, "HollyBlueBrush", blue);
            Put(resources, "HollyBlueSoftBrush", Alpha(blue, (byte)(light ? 0x24 : 0x2A)));
            Put(resources, "HollyTealBrush", teal);
            // The text colour on amber is picked from the amber itself, so it follows the light or
            // dark accent.
            Put(resources, "HollyInkOnAmberBrush", ModernPalette.InkOn(amber));

            // Trend, pre-market and post-market colours, darker on the light theme.
            Put(resources, "HollyTrendBrush", light ? Color.FromRgb(0xA9, 0x76, 0x1B) : Color.FromRgb(0xEF, 0xC6, 0x4E));
            Put(resources, "HollyPremarketBrush", light ? Color.FromRgb(0xB8, 0x6A, 0x12) : Color.FromRgb(0xE0, 0x91, 0x3A));
            Put(resources, "HollyPostmarketBrush", light ? Color.FromRgb(0x6B, 0x5A, 0xB8) : Color.FromRgb(0x9B, 0x8B, 0xD6));
            // Stored as a plain number, not a brush, for use as an opacity.
            ModernTheme.TokenSlot.Set(resources, "HollyTrendOpacity", light ? 0.8 : 0.55);

            // Room, header and hover tints: the surface and chrome shades blended toward the accent.
            double roomMix = light ? 0.05 : 0.06, headMix = light ? 0.10 : 0.12;
            Put(resources, "HollyTodayRoomBrush", Blend(surface, amber, roomMix));
            Put(resources, "HollyTodayHeadBrush", Blend(chrome, amber, headMix));
            // Hover is the room tint mixed 2.2 times as strongly, e.g. 0.06 becomes 0.132 on the
            // dark theme.
            Put(resources, "HollyTodayHoverBrush", Blend(surface, amber, roomMix * 2.2));
            Put(resources, "HollyHistRoomBrush", Blend(surface, blue, roomMix));
            Put(resources, "HollyHistHeadBrush", Blend(chrome, blue, headMix));
            Put(resources, "HollyHistHoverBrush", Blend(surface, blue, roomMix * 2.2));
            // The inset sits halfway between the window and surface shades.
            Put(resources, "HollyInsetBrush", Blend(window, surface, 0.5));
        }

        /// <summary>Publishes the card font sizes under the app's text scale.</summary>
        public static void ApplyFonts(ResourceDictionary resources)
        {
            // Sizes are multiplied once here; e.g. a scale of 1.25 turns the 13 DIP body size into
            // 16.25.
            double scale = Scale(resources);
            ModernTheme.TokenSlot.Set(resources, "Hy.Font.Hero", HeroSize * scale);
            ModernTheme.TokenSlot.Set(resources, "Hy.Font.Banner", BannerSize * scale);
            ModernTheme.TokenSlot.Set(resources, "Hy.Font.Title", TitleSize * scale);
            ModernTheme.TokenSlot.Set(resources, "Hy.Font.Body", BodySize * scale);
            ModernTheme.TokenSlot.Set(resources, "Hy.Font.Small", SmallSize * scale);
            ModernTheme.TokenSlot.Set(resources, "Hy.Font.Micro", MicroSize * scale);
            ModernTheme.TokenSlot.Set(resources, "Hy.Font.Cell", CellSize * scale);
            ModernTheme.TokenSlot.Set(resources, "Hy.Font.Result", ResultSize * scale);
        }

        /// <summary>The app's font scale, read off a resource dictionary; 1 when it is missing.</summary>
        public static double Scale(ResourceDictionary resources)
        {
            object scale = resources == null ? null : resources["AppFontScale"];
            // A missing, non-double, zero or negative scale falls back to 1, so sizes never
            // collapse to zero.
            return scale is double && (double)scale > 0 ? (double)scale : 1;
        }

        /// <summary>The app's font scale for an element, resolved through its own resource tree.</summary>
        public static double Scale(FrameworkElement element)
        {
            object scale = element == null ? null : element.TryFindResource("AppFontScale");
            return scale is double && (double)scale > 0 ? (double)scale : 1;
        }

        /// <summary>Binds an element's font size to one of the card sizes, so the app's font scale
        /// drives it at run time.</summary>
        public static void Size(FrameworkElement element, DependencyProperty property, string token)
        {
            // A resource reference, not a copied value, so a later ApplyFonts call resizes the
            // element in place.
            element.SetResourceReference(property, "Hy.Font." + token);
        }

        /// <summary>The room colour for the current theme: amber for today, blue for history.</summary>
        public static Color RoomColor(ResourceDictionary resources, bool today)
        {
            bool light = ModernThemeService.PaletteFor(resources).IsLight;
            return today ? (light ? LightAmber : DarkAmber) : (light ? LightBlue : DarkBlue);
        }

        /// <summary>A linear blend of two colours, ignoring alpha.</summary>
        public static Color Blend(Color baseColor, Color tint, double amount)
        {
            // The clamp below runs before any Mix call, so amount is always within 0 to 1 when
            // used; e.g. base 0 and tint 200 at 0.25 gives 50.
            byte Mix(byte a, byte b) { return (byte)Math.Round(a + (b - a) * amount); }
            if (amount < 0) amount = 0;
            if (amount > 1) amount = 1;
            return Color.FromRgb(Mix(baseColor.R, tint.R), Mix(baseColor.G, tint.G), Mix(baseColor.B, tint.B));
        }

        private static Color Alpha(Color c, byte alpha)
        {
            return Color.FromArgb(alpha, c.R, c.G, c.B);
        }

        private static Color First(ModernPalette palette, string token)
        {
            SolidColorBrush brush = palette[token] as SolidColorBrush;
            // A palette without the token yields gray instead of failing, so Apply always
            // completes.
            return brush == null ? Colors.Gray : brush.Color;
        }

        private static void Put(ResourceDictionary resources, string key, Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            // Frozen brushes cannot change afterwards and can be shared across threads.
            brush.Freeze();
            ModernTheme.TokenSlot.Set(resources, key, brush);
        }
    }
}
