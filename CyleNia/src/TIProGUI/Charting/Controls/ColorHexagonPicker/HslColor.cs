using System;
using System.Drawing;

namespace CyleNia.TIProGUI.Charting.Controls.ColorHexagonPicker
{
    /// <summary>
    /// A colour as hue (0 to 360), saturation and lightness (0 to 1), convertible to and from RGB.
    /// </summary>
    public class HslColor
    {
        public HslColor(double hue, double saturation, double lightness)
        {
            Hue = ((hue % 360) + 360) % 360;
            Saturation = Clamp(saturation);
            Lightness = Clamp(lightness);
        }

        public double Hue { get; private set; }
        public double Saturation { get; private set; }
        public double Lightness { get; private set; }

        public static HslColor FromColor(Color color)
        {
            // GDI+'s GetBrightness is the HSL lightness.
            return new HslColor(color.GetHue(), color.GetSaturation(), color.GetBrightness());
        }

        public Color RgbValue
        {
            get
            {
                double c = (1 - Math.Abs(2 * Lightness - 1)) * Saturation;
                double h = Hue / 60.0;
                double x = c * (1 - Math.Abs(h % 2 - 1));
                double r = 0, g = 0, b = 0;
                if (h < 1) { r = c; g = x; }
                else if (h < 2) { r = x; g = c; }
                else if (h < 3) { g = c; b = x; }
                else if (h < 4) { g = x; b = c; }
                else if (h < 5) { r = x; b = c; }
                else { r = c; b = x; }
                double m = Lightness - c / 2;
                return Color.FromArgb(ToByte(r + m), ToByte(g + m), ToByte(b + m));
            }
        }

        public HslColor WithLightness(double lightness)
        {
            return new HslColor(Hue, Saturation, lightness);
        }

        private static double Clamp(double value)
        {
            return Math.Max(0, Math.Min(1, value));
        }

        private static int ToByte(double value)
        {
            return (int)Math.Round(Clamp(value) * 255);
        }
    }
}
