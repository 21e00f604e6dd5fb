/*
 * Builds palettes of frozen solid-color brushes keyed by token name, either from one packed ARGB
 * array per palette or by softening another palette and overriding a few tokens. ApplyTo combines
 * a palette with an accent color and an optional up/down pair into one token dictionary. It caches
 * that dictionary per thread under a string key and passes it to TokenSlot.Put, which installs it
 * among the target's merged dictionaries. Fill copies the palette's brushes first and then writes
 * the overrides and derived tokens on top, so later writes win. InkOn and RelativeLuminance choose
 * a readable ink for the accent, and Soften feeds the derived palette.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// A full palette of named color tokens, built once per palette and reused.
    /// Controls bind their surfaces to the tokens as dynamic resources; applying a palette
    /// swaps one merged dictionary holding the whole token set, together with the
    /// tokens derived from the accent and the optional up/down color pair.
    /// </summary>
    public sealed class ModernPalette
    {
        /// <summary>
        /// A private subclass gives the installed token set a type of its own, so TokenSlot.Put can
        /// find the earlier one by exact type and replace it instead of adding another.
        /// </summary>
        private sealed class TokenDictionary : System.Windows.ResourceDictionary { }

        // token-set keys, in the fixed order every palette's value array follows
        static readonly string[] TokenNames =
        {
            "BgBrush", "AltRowBrush", "SurfaceBrush", "ChromeBrush", "TitleBarBrush", "TabActiveBrush",
            "InsetBrush", "LineBrush", "LineHoverBrush", "CardLineBrush", "TextBrush",
            "TextMutedBrush", "TextDimBrush", "ButtonFillBrush", "GridLineBrush",
            "ScrollTrackBrush", "ScrollThumbBrush", "ScrollThumbHoverBrush", "ScrollThumbDraggingBrush", "GainBrush", "LossBrush",
            "FlatBrush", "GainSoftBrush", "LossSoftBrush", "FlatSoftBrush",
            "ConnectedBrush", "DisconnectedBrush", "WorkingBrush",
            "LogoChipBrush", "SymbolPlusBgBrush", "CaptionBrush",
            "RiskTrailBrush", "RiskBreakevenBrush", "RiskDecayBrush",
            "RiskReEntryBrush", "RiskMaxLossBrush",
            "CustomLockBrush", "LastPriceBrush"
        };

        /// <summary>
        /// Each value packs alpha, red, green and blue from the high byte down, and index i belongs
        /// to TokenNames[i].
        /// </summary>
        public static readonly ModernPalette Dark = new ModernPalette("Dark", false, new uint[]
        {
            4278519819u, 4278849043u, 4278849043u, 4279112731u, 4279112731u, 4279771436u, 4278915350u,
            4280166451u, 4280759359u, 1277044787u, 4293455347u, 4287272870u, 4284246906u, 4279771436u,
            721420287u, 4278519819u, 4280759359u, 4281549914u, 4283064186u, 4280468830u, 4293870660u,
            4287272870u, 606258526u, 619660356u, 613062566u, 4283353520u, 4285427310u, 4285314815u,
            4293455347u, 4279772730u, 4279771436u, 4293437496u, 4284131040u, 4290022655u, 4283421125u,
            4292232517u, 4294955642u, 4288470270u
        }, false);

        /// <summary>
        /// Of the palettes shown, only Classic passes true for fieldsOnBand.
        /// </summary>
        public static readonly ModernPalette Classic = new ModernPalette("Classic", false, new uint[]
        {
            4279246390u, 4279246390u, 4279444287u, 4279640894u, 4279640894u, 4280432483u, 4278587950u,
            4280957788u, 4282209408u, 1277836124u, 4294111986u, 4289311427u, 4286218902u, 4280432483u,
            520093695u, 4279246390u, 4280957788u, 4282209408u, 4283328922u, 4281584691u, 4294916912u,
            4289311427u, 674483251u, 687815472u, 615101123u, 4281584691u, 4286218902u, 4285314815u,
            4294111986u, 4280039526u, 4279312185u, 4293437496u, 4284131040u, 4290022655u, 4283421125u,
            4292887868u, 4294955642u, 4288470270u
        }, true);

        public static readonly ModernPalette Light = new ModernPalette("Light", true, new uint[]
        {
            4294507260u, 4294507260u, 4294967295u, 4294047225u, 4294047225u, 4294967295u, 4294047225u,
            4293060848u, 4291548641u, 4293060848u, 4280166715u, 4284773515u, 4287931320u, 4293060848u,
            335544320u, 4294047225u, 4291548641u, 4287931320u, 4284773515u, 4279673674u, 4292617766u,
            4284773515u, 605463370u, 618407462u, 526677131u, 4280261764u, 4288782762u, 4278869928u,
            4294967295u, 4292536053u, 4291548641u, 4290007817u, 4280119224u, 4286331629u, 4279208576u,
            4288224027u, 4287257088u, 4278413729u
        }, false);

        /// <summary>
        /// Static fields initialize in textual order, so Light must stay declared above this line;
        /// otherwise basis would be null and the derived constructor would throw.
        /// </summary>
        public static readonly ModernPalette SoftLight = new ModernPalette("Soft Light", Light,
            new Dictionary<string, uint>
            {
                { "GainBrush", 4279599165u },
                { "GainSoftBrush", 605388861u }
            });

        public static readonly ModernPalette CoolDark = new ModernPalette("Cool Dark", false, new uint[]
        {
            4279835680u, 4280164903u, 4280164903u, 4280625712u, 4280625712u, 4281613382u, 4279901731u,
            4281744710u, 4283061087u, 1278623046u, 4293126383u, 4288720058u, 4285956237u, 4281613382u,
            721420287u, 4279835680u, 4282732121u, 4283850603u, 4285232258u, 4282570394u, 4293948283u,
            4288720058u, 608360090u, 619737979u, 614509754u, 4282959280u, 4285956237u, 4285314815u,
            4293126383u, 4280957520u, 4282402898u, 4292912202u, 4285181664u, 4290223346u, 4284272063u,
            4292432731u, 4294102918u, 4288470270u
        }, false);

        /// <summary>
        /// Declared after every palette field so the array is built from initialized instances
        /// rather than nulls.
        /// </summary>
        public static IReadOnlyList<ModernPalette> All { get; } =
            new ModernPalette[] { Dark, Light, SoftLight, Classic, CoolDark };

        // The order the palettes are offered in the picker.
        public static ModernPalette[] PickerOrder => new ModernPalette[] { Dark, CoolDark, Light, SoftLight, Classic };

        /// <summary>
        /// The dark candidate that InkOn weighs against white.
        /// </summary>
        public static readonly Color DarkInk = Color.FromRgb(11, 17, 22);

        /// <summary>
        /// Maps each token name to a frozen SolidColorBrush; the derived constructor and Fill both
        /// cast entries back to SolidColorBrush and rely on that.
        /// </summary>
        readonly Dictionary<string, Brush> _brushes = new Dictionary<string, Brush>();

        ModernPalette(string name, bool isLight, uint[] values, bool fieldsOnBand = false)
        {
            // The mapping is positional, so one missing or extra value would shift every later
            // token onto the wrong name; the check fails early instead.
            if (values.Length != TokenNames.Length)
                throw new ArgumentException(
                    name + " palette has " + values.Length + " values for " + TokenNames.Length + " tokens.");
            Name = name;
            IsLight = isLight;
            FieldsOnBand = fieldsOnBand;
            for (var i = 0; i < values.Length; i++)
                _brushes[TokenNames[i]] = (Brush)Freeze(FromArgb(values[i]));
        }

        /// <summary>
        /// A palette derived from another: every token of the basis passes through Soften,
        /// then the palette's own tokens override the result.
        /// </summary>
        ModernPalette(string name, ModernPalette basis, Dictionary<string, uint> own)
        {
            Name = name;
            IsLight = basis.IsLight;
            FieldsOnBand = basis.FieldsOnBand;
            // Alpha survives Soften, so translucent basis tokens stay translucent in the derived
            // palette.
            foreach (var key in basis._brushes.Keys)
                _brushes[key] = (Brush)Freeze(Soften(((SolidColorBrush)basis._brushes[key]).Color));
            // Applied after the softened copy, so these values win and are used exactly as given,
            // without softening.
            foreach (var key in own.Keys)
                _brushes[key] = (Brush)Freeze(FromArgb(own[key]));
        }

        /// <summary>Tones a light color slightly down and warmer; mid and dark colors pass through.</summary>
        public static Color Soften(Color c)
        {
            // Round and clamp each channel.
            byte Step(double v) => (byte)Math.Max(0.0, Math.Min(255.0, Math.Round(v)));
            // Only colors at or above 0.55 luminance change; for opaque white, 255*0.93 = 237.15
            // gives channels 240, 238 and 234 after the offsets and rounding.
            if (RelativeLuminance(c) < 0.55)
                return c;
            return Color.FromArgb(c.A, Step(c.R * 0.93 + 3), Step(c.G * 0.93 + 1), Step(c.B * 0.93 - 3));
        }

        public string Name { get; }
        public bool IsLight { get; }
        public bool FieldsOnBand { get; }

        /// <summary>
        /// A missing key yields Transparent instead of throwing, so a lookup by an unknown token
        /// name draws nothing.
        /// </summary>
        public Brush this[string key] => _brushes.TryGetValue(key, out var brush) ? brush : Brushes.Transparent;

        public static ModernPalette FindByName(string name)
        {
            // Matches ignoring case, against the stored name or the name with spaces removed, so
            // "softlight" and "Cool Dark" both resolve.
            foreach (var p in All)
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(p.Name.Replace(" ", ""), name, StringComparison.OrdinalIgnoreCase))
                    return p;
            // Null, empty or unmatched names fall back to Dark.
            return Dark;
        }

        // Token dictionaries built once per palette, accent and up/down pair, then swapped in whole.
        [ThreadStatic]
        static Dictionary<string, TokenDictionary> _built;

        public void ApplyTo(ResourceDictionary resources, Color accent)
            => ApplyTo(resources, accent, null);

        // upDown overrides the palette's gain/loss colors; null keeps the palette's own pair.
        public void ApplyTo(ResourceDictionary resources, Color accent, UpDownPair upDown)
        {
            if (resources is null) throw new ArgumentNullException(nameof(resources));
            // A ThreadStatic field's initializer would run on only one thread, so each thread
            // creates its own cache lazily here, and a dictionary is reused only on the thread
            // that built it.
            var cache = _built ?? (_built = new Dictionary<string, TokenDictionary>());
            // With the Teal accent and no pair the key is "Dark|#FF4EC9B0"; a pair appends "|" and
            // its string form.
            var key = Name + "|" + accent.ToString() + (upDown == null ? "" : "|" + upDown);
            if (!cache.TryGetValue(key, out var dictionary))
            {
                dictionary = new TokenDictionary();
                Fill(dictionary, accent, upDown);
                cache[key] = dictionary;
            }
            // Reusing the same cached instance lets Put see it is already installed and leave the
            // merged list alone.
            TokenSlot.Put(resources, dictionary);
        }

        void Fill(ResourceDictionary resources, Color accent, UpDownPair upDown)
        {
            // The palette tokens are copied first so the up/down and accent entries written after
            // them take precedence.
            foreach (var entry in _brushes)
                resources[entry.Key] = entry.Value;
            if (upDown != null)
            {
                // The pair's colors replace the solid gain and loss tokens outright, including
                // their alpha.
                resources["GainBrush"] = Freeze(upDown.Up);
                resources["LossBrush"] = Freeze(upDown.Down);
                // wash twins keep their alpha — a translucent band must never turn opaque on the swap
                resources["GainSoftBrush"] = Freeze(Color.FromArgb(
                    ((SolidColorBrush)_brushes["GainSoftBrush"]).Color.A, upDown.Up.R, upDown.Up.G, upDown.Up.B));
                resources["LossSoftBrush"] = Freeze(Color.FromArgb(
                    ((SolidColorBrush)_brushes["LossSoftBrush"]).Color.A, upDown.Down.R, upDown.Down.G, upDown.Down.B));
            }
            // The accent is used with its alpha as passed in.
            resources["AccentBrush"] = Freeze(accent);
            // Text drawn on the accent uses whichever ink contrasts with it.
            resources["AccentFgBrush"] = Freeze(InkOn(accent));
            // Border and overlay alphas (140 and 85) are the same for light and dark palettes.
            resources["AccentBrushBorder"] = Freeze(Color.FromArgb(140, accent.R, accent.G, accent.B));
            resources["AccentBrushOverlay"] = Freeze(Color.FromArgb(85, accent.R, accent.G, accent.B));
            // Light palettes get slightly stronger soft and row-selected washes (31 vs 20, 82 vs
            // 74) but a lighter row wash (48 vs 58).
            resources["AccentBrushSoft"] = Freeze(Color.FromArgb(IsLight ? (byte)31 : (byte)20, accent.R, accent.G, accent.B));
            resources["AccentBrushSelect"] = Freeze(Color.FromArgb(IsLight ? (byte)82 : (byte)74, accent.R, accent.G, accent.B));
            resources["RowSelectedWashBrush"] = Freeze(Color.FromArgb(IsLight ? (byte)48 : (byte)58, accent.R, accent.G, accent.B));
            resources["RowSelectedLineBrush"] = Freeze(accent);
            // New-row washes follow the gain/loss colors in effect, including any up/down override.
            var up = ((SolidColorBrush)resources["GainBrush"]).Color;
            // Read back from resources rather than _brushes, so an up/down override written above
            // also recolors the new-row washes.
            var down = ((SolidColorBrush)resources["LossBrush"]).Color;
            resources["NewRowWashGainBrush"] = Freeze(
                Color.FromArgb(IsLight ? (byte)48 : (byte)56, up.R, up.G, up.B));
            resources["NewRowWashLossBrush"] = Freeze(
                Color.FromArgb(IsLight ? (byte)48 : (byte)56, down.R, down.G, down.B));
            // Unlike the gain and loss washes, the accent wash differs more between modes: alpha
            // 56 on light, 77 on dark.
            resources["NewRowWashAccentBrush"] = Freeze(
                Color.FromArgb(IsLight ? (byte)56 : (byte)77, accent.R, accent.G, accent.B));
            // Near-black on light palettes and white on dark ones, each with a translucent wash of
            // the same hue.
            resources["NewRowOnStrategyBrush"] = Freeze(IsLight
                ? Color.FromRgb(26, 26, 26)
                : Color.FromRgb(255, 255, 255));
            resources["NewRowOnStrategyWashBrush"] = Freeze(IsLight
                ? Color.FromArgb(80, 0, 0, 0)
                : Color.FromArgb(112, 255, 255, 255));
            // Gold family: a solid gold, its translucent wash, and a contrasting ink drawn over the wash.
            resources["SurfGoldBrush"] = Freeze(IsLight
                ? Color.FromRgb(214, 154, 0)
                : Color.FromRgb(242, 176, 30));
            resources["SurfWashBrush"] = Freeze(IsLight
                ? Color.FromArgb(140, 255, 220, 77)
                : Color.FromArgb(76, 255, 213, 79));
            // The ink is a darker gold on light palettes and a pale gold on dark ones.
            resources["SurfInkBrush"] = Freeze(IsLight
                ? Color.FromRgb(115, 84, 0) : Color.FromRgb(255, 224, 138));
        }

        // WCAG 2.1 contrast picker: of white and the dark ink, whichever contrasts more with the fill.
        public static Color InkOn(Color fill)
        {
            var fillLum = RelativeLuminance(fill);
            // White has luminance 1, so its contrast ratio against the fill is (1 + 0.05) / (fill
            // + 0.05).
            var whiteRatio = 1.05 / (fillLum + 0.05);
            var darkLum = RelativeLuminance(DarkInk);
            // Ties go to white; for Teal (luminance about 0.52) white scores about 1.8 and the
            // dark ink about 10.4, so the dark ink is chosen.
            return whiteRatio >= (fillLum + 0.05) / (darkLum + 0.05) ? Colors.White : DarkInk;
        }

        /// <summary>
        /// Returns 0 for black and 1 for white, weighting green most; alpha is ignored.
        /// </summary>
        public static double RelativeLuminance(Color c)
        {
            double Channel(byte v)
            {
                var s = v / 255.0;
                // Undoes the sRGB transfer curve: values up to 0.03928 are linear, higher ones
                // follow the 2.4 power.
                return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
            }
            return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
        }

        /// <summary>
        /// Each shift moves one channel to the low byte, and the byte cast drops the higher bits.
        /// </summary>
        static Color FromArgb(uint v) => Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);

        static SolidColorBrush Freeze(Color c)
        {
            var b = new SolidColorBrush(c);
            // Frozen brushes are immutable, so one instance can sit in every cached dictionary and
            // in the palette at once.
            b.Freeze();
            return b;
        }
    }
}
