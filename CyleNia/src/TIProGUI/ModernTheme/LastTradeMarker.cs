using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// The last-trade price tag at the right edge of a chart plot: an arrow-shaped toast
    /// holding the price, with a small "LAST" word below or above it.
    /// </summary>
    public static class LastTradeMarker
    {
        /// <summary>Height of the toast for the given font size.</summary>
        public static double BlockHeight(double fontSize) =>
            Math.Ceiling(fontSize * 1.33) + 2;

        /// <summary>
        /// Height of the "LAST" word, drawn one point smaller than the price (never below 8).
        /// </summary>
        public static double WordHeight(Typeface face, double fontSize, double pixelsPerDip) =>
            new FormattedText("LAST", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                face, Math.Max(8, fontSize - 1), Brushes.Black, pixelsPerDip).Height + 1;

        /// <summary>
        /// Centers the toast on the price line. When the word would not fit below the toast it
        /// goes above instead, and the toast is kept inside the plot.
        /// </summary>
        public static void Place(double priceY, double plotHeight, double blockHeight,
                                 double wordHeight, out double y, out bool wordAbove)
        {
            double half = blockHeight / 2;
            // The word goes below unless it would pass the plot's bottom, counting half the toast,
            // the word and a 1-unit gap.
            wordAbove = priceY + half + wordHeight + 1 > plotHeight;
            if (!wordAbove)
                y = Math.Max(half + 1, priceY);
            else
                y = Math.Max(half + wordHeight + 1, Math.Min(plotHeight - half - 1, priceY));
        }

        /// <summary>Draws the price toast pointing at the plot's right edge, centered on y and no
        /// wider than the axis allows, with the "LAST" word in the fill color below or above it.</summary>
        public static void Draw(DrawingContext dc, double plotRight, double y, double axisWidth,
                                string price, Brush fill, Brush ink, Typeface face, double fontSize,
                                double pixelsPerDip, bool wordAbove = false)
        {
            if (dc is null || fill is null || string.IsNullOrEmpty(price))
                return;
            var text = new FormattedText(price, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face,
                                         fontSize, ink, pixelsPerDip);
            // The toast sizes to the price text, capped by the axis width.
            double pad = 6;
            // Width fits the text plus 8 units of padding but stays within the axis after the
            // 6-unit gap and 2 units of margin, and never drops below 10.
            double width = Math.Min(Math.Max(10, axisWidth - pad - 2), text.Width + 8);
            double height = text.Height + 2;
            double right = plotRight + pad;
            double top = y - height / 2;
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                // The figure starts at the arrow tip on the plot edge and closes back to it, so
                // the left end is a point aimed at the price line.
                g.BeginFigure(new Point(plotRight, y), true, true);
                g.LineTo(new Point(right, top), true, false);
                g.LineTo(new Point(right + width, top), true, false);
                g.LineTo(new Point(right + width, top + height), true, false);
                g.LineTo(new Point(right, top + height), true, false);
            }
            geometry.Freeze();
            dc.DrawGeometry(fill, null, geometry);
            dc.DrawText(text, new Point(right + 4, top + 1));
            var word = new FormattedText("LAST", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face,
                                         Math.Max(8, fontSize - 1), fill, pixelsPerDip);
            // The word is centered under or over the toast's body, 1 unit from its edge.
            dc.DrawText(word, new Point(right + (width - word.Width) / 2,
                                        wordAbove ? top - 1 - word.Height : top + height + 1));
        }
    }

    public sealed class ModernThemeSettings : System.Configuration.ApplicationSettingsBase
    {
        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("Dark")]
        public string Palette { get => (string)this["Palette"]; set => this["Palette"] = value; }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("Teal")]
        public string Accent { get => (string)this["Accent"]; set => this["Accent"] = value; }

        // Which up/down color pair to use; "default" keeps the palette's own.
        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("default")]
        public string UpDown { get => (string)this["UpDown"]; set => this["UpDown"] = value; }

        /// <summary>
        /// Starts true in each new settings version, so the first Open after an upgrade copies the
        /// previous values forward once.
        /// </summary>
        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("True")]
        public bool UpgradePending { get => (bool)this["UpgradePending"]; set => this["UpgradePending"] = value; }
    }

    public sealed class UserThemeStore : IThemeStore, IUpDownStore
    {
        // A pending upgrade carries the previous version's saved settings forward
        // before the first read.
        static ModernThemeSettings Open()
        {
            var settings = new ModernThemeSettings();
            if (settings.UpgradePending)
            {
                // Upgrade replaces the current values, so UpgradePending must be cleared after it
                // and saved, or the copy would repeat on every Open.
                settings.Upgrade();
                settings.UpgradePending = false;
                settings.Save();
            }
            return settings;
        }

        public string Load() => Open().Palette;

        public string LoadAccent() => Open().Accent;

        /// <summary>
        /// Every save opens fresh settings, so the upgrade check runs before the value is written.
        /// </summary>
        public void Save(string paletteName)
        {
            var settings = Open();
            settings.Palette = paletteName;
            settings.Save();
        }

        public void SaveAccent(string accentName)
        {
            var settings = Open();
            settings.Accent = accentName;
            settings.Save();
        }

        public string LoadUpDown() => Open().UpDown;

        public void SaveUpDown(string choice)
        {
            var settings = Open();
            settings.UpDown = choice;
            settings.Save();
        }
    }
}
