/*
 * Builds a WPF ResourceDictionary of frozen brushes for the race view from a ModernPalette, an
 * optional accent and optional up and down colours. Make chooses a colour set with OwnFor, which
 * is the fixed dark or light set or one derived from palette tokens. Directed then overrides the
 * gradient ends for gain and loss, and Build writes the brushes. Build adds accent swatches first,
 * then applies Accented, copies plain palette tokens, writes the set's colours and adds the gain
 * and loss gradient bars with their faded "Ghost" copies. Of throws when a palette lacks a needed
 * solid brush, so each palette must provide every token read here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.RealTimeStockRace.NextGen {

    public static class RaceTheme {

        public static ResourceDictionary Make(bool light) => Make(light ? ModernPalette.Light : ModernPalette.Dark);

        public static ResourceDictionary Make(ModernPalette palette) => Make(palette, RaceAccent.Default);

        public static ResourceDictionary Make(ModernPalette palette, RaceAccent accent) => Make(palette, accent, null, null);

        /// <summary>
        /// A null palette falls back to Dark. The up and down colours are passed twice: Directed
        /// uses them for the gradient ends, and Build uses them for the flat Win and Lose brushes.
        /// </summary>
        public static ResourceDictionary Make(ModernPalette palette, RaceAccent accent, Color? up, Color? down) {
            palette = palette ?? ModernPalette.Dark;
            return Build(palette, Directed(OwnFor(palette), up, down), accent ?? RaceAccent.Default, up, down);
        }

        /// <summary>
        /// The caller's own colours win, and each direction is chosen separately. The app's pair is
        /// consulted only when followApp is set and choice is non-null. For example, if ownUp is
        /// set and ownDown is null, down comes from the app pair, or is null when no app pair
        /// applies.
        /// </summary>
        public static void UpDownWorn(bool followApp, UpDownChoice choice, ModernPalette palette, Color? ownUp, Color? ownDown, out Color? up, out Color? down) {
            var app = followApp && choice != null ? choice.PairFor(palette ?? ModernPalette.Dark) : null;
            up = ownUp ?? app?.Up;
            down = ownDown ?? app?.Down;
        }

        /// <summary>
        /// Own is a struct, so changing the parameter never touches DarkOwn or LightOwn. The
        /// gradient start is the colour at 65% per channel. For example, 0x22C55E gives
        /// 34*0.65=22.1→22, 197*0.65=128.05→128 and 94*0.65=61.1→61, which is #16803D.
        /// </summary>
        static Own Directed(Own own, Color? up, Color? down) {
            if (up.HasValue) {
                own.WinFrom = Scale(up.Value, 0.65, 0.65, 0.65);
                own.WinTo = up.Value;
            }

            if (down.HasValue) {
                own.LoseFrom = Scale(down.Value, 0.65, 0.65, 0.65);
                own.LoseTo = down.Value;
            }

            return own;
        }

        public static Color AccentOf(ModernPalette palette, RaceAccent accent) {
            var color = (accent ?? RaceAccent.Default).Color;
            return color.HasValue ? color.Value : OwnFor(palette ?? ModernPalette.Dark).Accent;
        }

        /// <summary>
        /// Uses reference equality, so only the two built-in instances get the fixed sets. Any
        /// other palette is derived, even if its colours are identical.
        /// </summary>
        static Own OwnFor(ModernPalette palette) {
            if (ReferenceEquals(palette, ModernPalette.Dark)) {
                return DarkOwn;
            }

            if (ReferenceEquals(palette, ModernPalette.Light)) {
                return LightOwn;
            }

            return Derive(palette);
        }

        /// <summary>
        /// Always derives from tokens, even for the built-in palettes, and uses the default accent
        /// and the palette's own gain and loss.
        /// </summary>
        public static ResourceDictionary Derived(ModernPalette palette) {
            palette = palette ?? ModernPalette.Dark;
            return Build(palette, Derive(palette), RaceAccent.Default, null, null);
        }

        /// <summary>
        /// The three-argument FromArgb gives an opaque GDI colour, so any alpha in BgBrush is
        /// dropped.
        /// </summary>
        public static System.Drawing.Color Shell(ModernPalette palette) {
            var bg = Of(palette ?? ModernPalette.Dark, "BgBrush");
            return System.Drawing.Color.FromArgb(bg.R, bg.G, bg.B);
        }

        public static System.Drawing.Color Shell(bool light) => Shell(light ? ModernPalette.Light : ModernPalette.Dark);

        /// <summary>
        /// Mix's last argument runs from 0, which gives the first colour, to 1, which gives the
        /// second. Accent, Save and OnColor always come from the dark set. The loss start keeps
        /// more red than green or blue. For example, 0xEF4444 gives 239*0.64=152.96→153 and
        /// 68*0.4=27.2→27, which is #991B1B.
        /// </summary>
        static Own Derive(ModernPalette p) {
            var bg = Of(p, "ChromeBrush");
            var surface = Of(p, "SurfaceBrush");
            var fill = Of(p, "TabActiveBrush");
            var line = Of(p, "LineBrush");
            var hover = Of(p, "LineHoverBrush");
            var ink = Of(p, "TextBrush");
            var muted = Of(p, "TextMutedBrush");
            var windowFrame = Of(p, "ScrollThumbHoverBrush");
            var dialogButton = Of(p, "ScrollThumbDraggingBrush");
            var gain = Of(p, "GainBrush");
            var loss = Of(p, "LossBrush");
            return new Own {
                Chip = bg,
                Line = Mix(line, surface, 0.46),
                Dim = Mix(muted, ink, 0.30),
                Hover = Mix(bg, fill, 0.8),
                Road = bg,
                Finish = Mix(hover, dialogButton, 0.55),
                Tile = Mix(bg, fill, 0.25),
                Grip = windowFrame,
                GripOver = dialogButton,
                GripHeld = Mix(dialogButton, ink, 0.14),
                Accent = DarkOwn.Accent,
                Save = DarkOwn.Save,
                OnColor = DarkOwn.OnColor,
                WinFrom = Scale(gain, 0.65, 0.65, 0.65),
                WinTo = gain,
                LoseFrom = Scale(loss, 0.64, 0.4, 0.4),
                LoseTo = loss,
            };
        }

        /// <summary>
        /// The swatch loop runs before Accented, so SwatchDefault holds the unaccented set accent.
        /// Reordering these steps would make it show the chosen accent. SwatchUpDefault and
        /// SwatchDownDefault always use the palette's gain and loss, even when Win and Lose are
        /// overridden.
        /// </summary>
        static ResourceDictionary Build(ModernPalette palette, Own own, RaceAccent accent, Color? up = null, Color? down = null) {
            var theme = new ResourceDictionary();
            foreach (var a in RaceAccent.All) {
                Put(theme, "Swatch" + a.Name, a.Color ?? own.Accent);
            }

            own = Accented(palette, own, accent);
            Put(theme, "Bg", Of(palette, "BgBrush"));
            Put(theme, "Panel", Of(palette, "SurfaceBrush"));
            Put(theme, "ChipLine", Of(palette, "LineBrush"));
            Put(theme, "Ink", Of(palette, "TextBrush"));
            Put(theme, "Muted", Of(palette, "TextMutedBrush"));
            Put(theme, "Win", up ?? Of(palette, "GainBrush"));
            Put(theme, "Lose", down ?? Of(palette, "LossBrush"));
            Put(theme, "SwatchUpDefault", Of(palette, "GainBrush"));
            Put(theme, "SwatchDownDefault", Of(palette, "LossBrush"));
            Put(theme, "WellFill", Of(palette, "InsetBrush"));
            Put(theme, "SegmentOn", Of(palette, "TabActiveBrush"));
            Put(theme, "Marking", Of(palette, "LineHoverBrush"));
            // Light palettes fill chrome with the surface colour, and dark palettes use the chrome
            // colour.
            Put(theme, "ChromeFill", Of(palette, palette.IsLight ? "SurfaceBrush" : "ChromeBrush"));
            Put(theme, "TitleBar", Of(palette, "TitleBarBrush"));
            var bg = Of(palette, "BgBrush");
            // The page background is used at alpha 230 of 255, about 90% opaque.
            Put(theme, "Veil", Color.FromArgb(230, bg.R, bg.G, bg.B));
            Put(theme, "Chip", own.Chip);
            Put(theme, "Line", own.Line);
            Put(theme, "Dim", own.Dim);
            Put(theme, "Hover", own.Hover);
            Put(theme, "Road", own.Road);
            Put(theme, "Finish", own.Finish);
            Put(theme, "Tile", own.Tile);
            Put(theme, "Grip", own.Grip);
            Put(theme, "GripOver", own.GripOver);
            Put(theme, "GripHeld", own.GripHeld);
            Put(theme, "Accent", own.Accent);
            Put(theme, "Save", own.Save);
            Put(theme, "OnColor", own.OnColor);
            Bar(theme, "WinBar", own.WinFrom, own.WinTo, false);
            Bar(theme, "LoseBar", own.LoseFrom, own.LoseTo, true);
            return theme;
        }

        /// <summary>
        /// The is-pattern fails for null as well as for any non-solid brush, so a missing token and
        /// a gradient token both throw.
        /// </summary>
        static Color Of(ModernPalette palette, string token) {
            if (!(palette[token] is SolidColorBrush brush)) {
                throw new InvalidOperationException("The " + palette.Name + " palette has no solid brush called " + token + ".");
            }

            return brush.Color;
        }

        static Color Hex(string color) => (Color)ColorConverter.ConvertFromString(color);

        /// <summary>
        /// Linear blend per channel, rounded and clamped by Channel. For example, black to white at
        /// 0.5 gives 127.5, which Math.Round turns into 128 (rounding to even).
        /// </summary>
        static Color Mix(Color from, Color to, double part) => Color.FromRgb(
            Channel(from.R + (to.R - from.R) * part),
            Channel(from.G + (to.G - from.G) * part),
            Channel(from.B + (to.B - from.B) * part));

        /// <summary>
        /// The default accent has no colour and leaves the set unchanged. Otherwise Save is
        /// adjusted for contrast with the text, and Tile is tinted 22% toward the accent on light
        /// palettes and 20% on dark ones.
        /// </summary>
        static Own Accented(ModernPalette palette, Own own, RaceAccent accent) {
            var color = accent.Color;
            if (!color.HasValue) {
                return own;
            }

            own.Accent = color.Value;
            own.Save = Readable(color.Value, Of(palette, "TextBrush"), palette.IsLight);
            own.Tile = Mix(own.Chip, color.Value, palette.IsLight ? 0.22 : 0.2);
            return own;
        }

        /// <summary>
        /// Build passes palette.IsLight as darkInk, so light palettes push the accent toward white
        /// and dark palettes toward black. Each step blends from the original accent, not the
        /// previous result, at 4%, 8% and so on up to 80%. It stops once contrast reaches 4.5, and
        /// after 20 steps it returns the last blend even if contrast is still below 4.5.
        /// </summary>
        static Color Readable(Color accent, Color ink, bool darkInk) {
            var toward = darkInk ? Colors.White : Colors.Black;
            var color = accent;
            for (var step = 1; step <= 20 && Contrast(color, ink) < 4.5; step++) {
                color = Mix(accent, toward, step * 0.04);
            }

            return color;
        }

        /// <summary>
        /// This is the WCAG contrast ratio, ranging from 1 to 21. Max and Min order the two
        /// luminances, so argument order does not matter.
        /// </summary>
        static double Contrast(Color a, Color b) {
            var brighter = Luminance(a);
            var darker = Luminance(b);
            return (Math.Max(brighter, darker) + 0.05) / (Math.Min(brighter, darker) + 0.05);
        }

        static double Luminance(Color c) => 0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B);

        /// <summary>
        /// Standard sRGB-to-linear conversion, using a straight segment below the 0.03928 threshold
        /// and a 2.4 power curve above it.
        /// </summary>
        static double Linear(byte channel) {
            var v = channel / 255d;
            return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }

        static Color Scale(Color color, double red, double green, double blue) => Color.FromRgb(
            Channel(color.R * red),
            Channel(color.G * green),
            Channel(color.B * blue));

        /// <summary>
        /// Rounds to the nearest value, with halves going to even, then clamps to 0–255 so Mix and
        /// Scale cannot overflow a byte.
        /// </summary>
        static byte Channel(double value) => (byte)Math.Max(0d, Math.Min(255d, Math.Round(value)));

        /// <summary>
        /// Frozen brushes are immutable and can be shared across threads and dictionaries.
        /// </summary>
        static void Put(ResourceDictionary theme, string name, Color color) {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            theme[name] = brush;
        }

        /// <summary>
        /// Horizontal gradient from `from` to `to`. When reversed, it runs right to left, so the
        /// lose bar ends at the left edge. The ghost is cloned before the original is frozen and
        /// gets its opacity of 0.35 before being frozen itself.
        /// </summary>
        static void Bar(ResourceDictionary theme, string name, Color from, Color to, bool reversed) {
            var brush = new LinearGradientBrush {
                StartPoint = reversed ? new Point(1d, 0d) : new Point(0d, 0d),
                EndPoint = reversed ? new Point(0d, 0d) : new Point(1d, 0d),
            };
            brush.GradientStops.Add(new GradientStop(from, 0d));
            brush.GradientStops.Add(new GradientStop(to, 1d));
            var ghost = brush.Clone();
            ghost.Opacity = 0.35;
            ghost.Freeze();
            theme[name + "Ghost"] = ghost;
            brush.Freeze();
            theme[name] = brush;
        }

        static readonly Own DarkOwn = new Own {
            Chip = Hex("#0D1218"),
            Line = Hex("#151C24"),
            Dim = Hex("#9FB0C3"),
            Hover = Hex("#16202B"),
            Road = Hex("#0F151C"),
            Finish = Hex("#3D4C5A"),
            Tile = Hex("#101922"),
            Grip = Hex("#33445A"),
            GripOver = Hex("#4A5F7A"),
            GripHeld = Hex("#5C7392"),
            Accent = Hex("#2F81F7"),
            Save = Hex("#2468DF"),
            OnColor = Hex("#0B1116"),
            WinFrom = Hex("#15803D"),
            WinTo = Hex("#22C55E"),
            LoseFrom = Hex("#991B1B"),
            LoseTo = Hex("#EF4444"),
        };

        static readonly Own LightOwn = new Own {
            Chip = Hex("#F1F5F9"),
            Line = Hex("#E2E8F0"),
            Dim = Hex("#475569"),
            Hover = Hex("#F1F5F9"),
            Road = Hex("#EEF2F7"),
            Finish = Hex("#94A3B8"),
            Tile = Hex("#E0E7FF"),
            Grip = Hex("#CBD5E1"),
            GripOver = Hex("#94A3B8"),
            GripHeld = Hex("#64748B"),
            Accent = Hex("#2563EB"),
            Save = Hex("#2468DF"),
            OnColor = Hex("#0B1116"),
            WinFrom = Hex("#15803D"),
            WinTo = Hex("#22C55E"),
            LoseFrom = Hex("#B91C1C"),
            LoseTo = Hex("#F87171"),
        };

        /// <summary>
        /// Mutable value type. Every assignment or return copies it, which is why Directed and
        /// Accented return the changed copy.
        /// </summary>
        struct Own {
            public Color Chip;
            public Color Line;
            public Color Dim;
            public Color Hover;
            public Color Road;
            public Color Finish;
            public Color Tile;
            public Color Grip;
            public Color GripOver;
            public Color GripHeld;
            public Color Accent;
            public Color Save;
            public Color OnColor;
            public Color WinFrom;
            public Color WinTo;
            public Color LoseFrom;
            public Color LoseTo;
        }
    }

    /// <summary>
    /// A closed set of accents with a private constructor. A null Color, as on Default, means Build
    /// and AccentOf use the colour set's own accent.
    /// </summary>
    public sealed class RaceAccent {
        RaceAccent(string name, Color? color) {
            Name = name;
            Color = color;
        }

        public string Name { get; }

        public Color? Color { get; }

        public static readonly RaceAccent Default = new RaceAccent("Default", null);
        public static readonly RaceAccent Teal = new RaceAccent("Teal", Rgb(0x4E, 0xC9, 0xB0));
        public static readonly RaceAccent Blue = new RaceAccent("Blue", Rgb(0x3D, 0x8B, 0xE0));
        public static readonly RaceAccent Purple = new RaceAccent("Purple", Rgb(0xA6, 0x7D, 0xE8));
        public static readonly RaceAccent Amber = new RaceAccent("Amber", Rgb(0xE0, 0xA0, 0x5A));
        public static readonly RaceAccent Rose = new RaceAccent("Rose", Rgb(0xE0, 0x6C, 0x8A));

        public static IReadOnlyList<RaceAccent> All { get; } = new[] {
            Default,
            Teal,
            Blue,
            Purple,
            Amber,
            Rose,
        };

        /// <summary>
        /// Matching trims the name and ignores case. A null, blank or unknown name gives Default.
        /// </summary>
        public static RaceAccent FindByName(string name) {
            var wanted = name?.Trim();
            if (!string.IsNullOrEmpty(wanted)) {
                var match = All.FirstOrDefault(a => string.Equals(a.Name, wanted, StringComparison.OrdinalIgnoreCase));
                if (match == null) {
                    return Default;
                }

                return match;
            }

            return Default;
        }

        /// <summary>
        /// Reuses a preset whose colour equals the app's. Otherwise it creates an "App" accent that
        /// is not in All, so Build writes no swatch for it and FindByName("App") gives Default.
        /// </summary>
        public static RaceAccent ForApp(Color appAccent) => All.FirstOrDefault(a => a.Color.HasValue && a.Color.Value == appAccent)
            ?? new RaceAccent("App", appAccent);

        static Color Rgb(byte r, byte g, byte b) => System.Windows.Media.Color.FromRgb(r, g, b);

        public override string ToString() => Name;
    }
}
