using System.Windows;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.SingleStockV2
{
    /// <summary>
    /// The page-local theme dictionary: the palette's colours under the Ti. prefix,
    /// with the accent mixed so it stays readable on the surface and the body.
    /// </summary>
    public sealed class SingleStockThemeTokens : ResourceDictionary
    {
        public ModernPalette Palette { get; }
        public Color Accent { get; }

        public SingleStockThemeTokens()
            : this(ModernThemeService.Current, ModernThemeService.Accent)
        {
        }

        public SingleStockThemeTokens(ModernPalette palette, Color accent)
        {
            Palette = palette ?? ModernPalette.Dark;
            Accent = accent;
            Build();
        }

        private void AddBrush(string key, Color color)
        {
            var brush = new SolidColorBrush(color);
            // Frozen brushes can be shared across threads and never change.
            brush.Freeze();
            Add(key, brush);
            // The raw Color goes in under the same key plus ".Color" for consumers that need a
            // colour, not a brush.
            Add(key + ".Color", color);
        }

        private Color Of(string token)
        {
            // Throws if the palette has no such token or it is not a solid brush.
            return ((SolidColorBrush)Palette[token]).Color;
        }

        private void Build()
        {
            var light = Palette.IsLight;
            var surface = Of("SurfaceBrush");
            var body = Of("BgBrush");
            var text = Of("TextBrush");

            AddBrush("Ti.Bg", body);
            AddBrush("Ti.Panel", surface);
            AddBrush("Ti.Field", Of("InsetBrush"));
            AddBrush("Ti.Line", Of("LineBrush"));
            AddBrush("Ti.Text", text);
            AddBrush("Ti.Muted", Of("TextMutedBrush"));
            AddBrush("Ti.Up", Of("GainBrush"));
            AddBrush("Ti.Down", Of("LossBrush"));
            AddBrush("GainBrush", Of("GainBrush"));
            AddBrush("LossBrush", Of("LossBrush"));

            var rich = ReadableAccent(Accent, surface, body, light);
            AddBrush("Ti.Accent", rich);
            AddBrush("Ti.AccentHover", Mix(rich, light ? Colors.Black : Colors.White, 0.14));
            AddBrush("Ti.OnAccent", ModernPalette.InkOn(rich));
            // The soft accent mixes the raw accent, not the readable one, so it keeps the user's
            // hue.
            AddBrush("Ti.Soft", Mix(surface, Accent, light ? 0.16 : 0.24));
            AddBrush("Ti.Hover", Mix(surface, text, light ? 0.05 : 0.08));
            AddBrush("Ti.Shadow", Color.FromArgb(light ? (byte)34 : (byte)102, 0, 0, 0));
            Add("Ti.Radius", new CornerRadius(8));
            Add("Ti.RadiusSmall", new CornerRadius(6));
            Add("Ti.Font", new FontFamily("Segoe UI"));
            Add("Ti.NumFont", new FontFamily("Segoe UI"));
            // The volume cell's high-RVol wash is a blue in both themes.
            AddBrush("Ti.RvolHigh", Color.FromRgb(37, 99, 235));
            // The notice band: deep gold washed into the surface, with the ink on it
            // chosen by contrast.
            var notice = Mix(surface, Color.FromRgb(201, 162, 39), light ? 0.55 : 0.50);
            AddBrush("Ti.Notice", notice);
            AddBrush("Ti.OnNotice", ModernPalette.InkOn(notice));
            // The Surf Wash trio comes from the palette, not from mixing the theme's
            // own gold with its own surface.
            var language = new ResourceDictionary();
            // A scratch dictionary receives the palette's resources, so only the three surf
            // colours are copied out.
            Palette.ApplyTo(language, Accent);
            AddBrush("Ti.SurfGold", ((SolidColorBrush)language["SurfGoldBrush"]).Color);
            AddBrush("Ti.SurfWash", ((SolidColorBrush)language["SurfWashBrush"]).Color);
            AddBrush("Ti.SurfInk", ((SolidColorBrush)language["SurfInkBrush"]).Color);
            var popoverShadow = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 30, ShadowDepth = 8, Direction = 270,
                Opacity = light ? 0.22 : 0.55, Color = Colors.Black
            };
            popoverShadow.Freeze();
            Add("Ti.PopoverShadow", popoverShadow);
        }

        public static Color Mix(Color under, Color over, double amount)
        {
            // The amount is clamped to 0..1, so the mix never leaves the two colours' range;
            // Mix(black, white, 0.5) gives 128,128,128. Alpha is always opaque.
            var a = System.Math.Max(0.0, System.Math.Min(1.0, amount));
            return Color.FromRgb((byte)System.Math.Round(under.R + (over.R - under.R) * a),
                (byte)System.Math.Round(under.G + (over.G - under.G) * a),
                (byte)System.Math.Round(under.B + (over.B - under.B) * a));
        }

        /// <summary>Contrast of a against b, 1..21 (WCAG 2.1 value).</summary>
        public static double Contrast(Color a, Color b)
        {
            var la = ModernPalette.RelativeLuminance(a);
            var lb = ModernPalette.RelativeLuminance(b);
            var lighter = System.Math.Max(la, lb);
            var darker = System.Math.Min(la, lb);
            // The 0.05 terms keep the ratio finite for pure black; black on white gives 1.05/0.05
            // = 21.
            return (lighter + 0.05) / (darker + 0.05);
        }

        /// <summary>The accent mixed toward the theme's contrast colour (black in light,
        /// white in dark) in steps, until it reads against the surface and the body.</summary>
        public static Color ReadableAccent(Color accent, Color surface, Color body, bool lightTheme)
        {
            var pole = lightTheme ? Colors.Black : Colors.White;
            // The alpha is dropped so contrast is judged on the opaque colour.
            var result = Color.FromRgb(accent.R, accent.G, accent.B);
            // Twenty-one steps of 0.05 reach the pole at step 20; if no step reaches 4.5:1 against
            // both colours, the pole itself is returned.
            for (var step = 0; step <= 20; step++)
            {
                result = Mix(Color.FromRgb(accent.R, accent.G, accent.B), pole, step * 0.05);
                if (Contrast(result, surface) >= 4.5 && Contrast(result, body) >= 4.5) break;
            }
            return result;
        }
    }
}
