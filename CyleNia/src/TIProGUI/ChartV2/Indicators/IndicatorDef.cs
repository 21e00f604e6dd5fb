using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyleNia.TIProGUI.ChartV2.Indicators
{
    /// <summary>One input parameter row from the indicator catalog.</summary>
    public sealed class IndicatorParam
    {
        public string Name;        // the server param key
        public string RefId;       // catalog identifier, e.g. "Length", "Offset"
        public string Description; // on-screen parameter label
        public double Default;
        public string Format = "0";
        public double Min = 1;
        public double Max = 1000;

        public IndicatorParam Clone() => (IndicatorParam)MemberwiseClone();
    }

    /// <summary>One indicator in the catalog. This is the <b>definition</b>; a specific chart
    /// <b>instance</b> (placement+style+params) is held elsewhere.</summary>
    public sealed class IndicatorDef
    {
        public int Id;
        public string ReferenceName = "";
        public string DisplayName = "";   // on-screen name
        public string AbbreviatedName = ""; // compact instance-label name, e.g. "EMA"
        public string Formula = "";
        public string Category = "";
        public IndicatorKind Kind;     // Overlay (in the price pane) or OwnPane (sub-pane)
        public IndicatorColorMode ColorMode; // Simple / UpDown / Gradient
        public bool PrefersOwnPane = true;
        public string Color = "#2962FF"; // single color
        public string UpColor = "#26A69A"; // used by UpDown
        public string DownColor = "#EF5350";
        public string TopColor = "#22C55E"; // gradient "to"
        public string BottomColor = "#FFFFFF"; // gradient "from"
        public double TopValue = 100;
        public double BottomValue;
        public List<IndicatorParam> Params = new List<IndicatorParam>();
        // Child definitions of a composite indicator (e.g. MACD's lines and histogram).
        public List<IndicatorDef> Children = new List<IndicatorDef>();
    }

    /// <summary>The style for one data series: the colors plus <see cref="Mode"/>, with the
    /// resolved color applied per bar.</summary>
    public sealed class IndicatorStyle
    {
        public IndicatorColorMode Mode;
        public string Color = "#2962FF";
        public string UpColor = "#26A69A";   // color when the bar is up (UpDown)
        public string DownColor = "#EF5350"; // color when the bar is down
        public string TopColor = "#22C55E";
        public string BottomColor = "#FFFFFF";
        public double TopValue = 100;
        public double BottomValue;
        public double Width = 1.5;

        /// <summary>A new style seeded from the definition's default colors and gradient range.</summary>
        public static IndicatorStyle From(IndicatorDef def) => new IndicatorStyle
        {
            Mode = def.ColorMode, Color = def.Color, UpColor = def.UpColor, DownColor = def.DownColor,
            TopColor = def.TopColor, BottomColor = def.BottomColor,
            TopValue = def.TopValue, BottomValue = def.BottomValue,
        };

        public IndicatorStyle Clone() => (IndicatorStyle)MemberwiseClone();

        /// <summary>Resolve the color for one bar: gradient blends over the value axis, UpDown uses
        /// the bar's direction, Simple ignores both (it's one color for the whole series).</summary>
        public string ColorFor(double value, bool upBar)
        {
            switch (Mode)
            {
                case IndicatorColorMode.UpDown:
                    return upBar ? UpColor : DownColor;
                case IndicatorColorMode.Gradient:
                    return Blend(BottomColor, TopColor, BottomValue, TopValue, value);
                default:
                    return Color;
            }
        }

        public static string Blend(string low, string high, double lowValue, double highValue, double value)
        {
            double span = highValue - lowValue;
            // t is clamped to 0..1, so values outside BottomValue..TopValue use the end colors. A
            // zero span or NaN value gives the low color.
            double t = span == 0 || double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(1, (value - lowValue) / span));
            int a = Rgb(low), b = Rgb(high);
            // Channels are taken from packed 0xRRGGBB ints and interpolated linearly one by one.
            int r = (int)Math.Round((a >> 16 & 255) + ((b >> 16 & 255) - (a >> 16 & 255)) * t);
            int g = (int)Math.Round((a >> 8 & 255) + ((b >> 8 & 255) - (a >> 8 & 255)) * t);
            int bl = (int)Math.Round((a & 255) + ((b & 255) - (a & 255)) * t);
            return "#" + r.ToString("X2", CultureInfo.InvariantCulture) + g.ToString("X2", CultureInfo.InvariantCulture)
                 + bl.ToString("X2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Anything but a 7-character "#RRGGBB" string falls back to mid grey, so a bad color never
        /// throws.
        /// </summary>
        static int Rgb(string hex) => hex != null && hex.Length == 7 && hex[0] == '#'
                                      && int.TryParse(hex.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v)
            ? v : 0x808080;
    }
}
