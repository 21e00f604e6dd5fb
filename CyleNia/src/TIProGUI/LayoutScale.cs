using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using CyleNia.TIProGUI.OptionsV2;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The conversion between the two ways the layout file stores a size: the file is saved in
    /// reference-scale units and converted back to pixels on every machine, so a second screen, a
    /// higher Windows scale or 4K never change where the windows are.  The scale of the machine the
    /// file was written on is never written: the same file is opened elsewhere all the time.
    /// </summary>
    public static class LayoutScale
    {
        /// <summary>Set on a root that has been converted to pixels; a root without it is taken as<br />
        /// reference-scale units.</summary>
        public const string InPixelsAttribute = "IN_PIXELS_AT";
        /// <returns>true when the file has already been converted (an attribute we wrote ourselves)</returns>
        public static bool IsInPixels(XmlNode root)
        {
            XmlElement element = root as XmlElement;
            // Only the attribute's presence counts. Its value records the scale for whoever reads
            // the file.
            return element != null && element.HasAttribute(InPixelsAttribute);
        }

        public static void ToSaved(XmlNode root)
        {
            ToSaved(root, WindowSizing.ScreenScale());
        }
        public static void FromSaved(XmlNode root)
        {
            FromSaved(root, WindowSizing.ScreenScale());
        }
        public static void ToSaved(XmlNode root, double scale)
        {
            // A scale of about 1, zero or negative leaves the document untouched.
            if (null == root || !NeedsScaling(scale))
                return;
            XmlElement element = root as XmlElement;
            // The marker is removed first so that a saved file is always read back as reference
            // units.
            if (null != element)
                element.RemoveAttribute(InPixelsAttribute);
            // Example: at scale 1.5 a width of 1200 px is saved as 800.
            Apply(root, 1.0 / scale);
        }
        /// <remarks>Never changes a value more than once: a load followed by a second load of<br />
        /// the same document must not grow the window a second time.</remarks>
        public static void FromSaved(XmlNode root, double scale)
        {
            // A root already marked is skipped, so a second load cannot grow the windows again.
            if (null == root || !NeedsScaling(scale) || IsInPixels(root))
                return;
            // Example: at scale 1.5 a saved width of 800 becomes 1200 px.
            Apply(root, scale);
            XmlElement element = root as XmlElement;
            if (null != element)
                element.SetAttribute(InPixelsAttribute, scale.ToString("0.####", CultureInfo.InvariantCulture));
        }
        /// <returns>The converted copy.</returns>
        public static XmlNode PixelsCopy(XmlNode root)
        {
            return PixelsCopy(root, WindowSizing.ScreenScale());
        }
        /// <returns>A copy converted to pixels, or the root itself when nothing needs converting;<br />
        /// the root is never changed.</returns>
        public static XmlNode PixelsCopy(XmlNode root, double scale)
        {
            if (null == root || !NeedsScaling(scale) || IsInPixels(root))
                return root;
            // A deep clone, so marking and scaling the copy never touches the root.
            XmlNode copy = root.CloneNode(true);
            FromSaved(copy, scale);
            return copy;
        }
        private static bool NeedsScaling(double scale)
        {
            // Values within 0.0001 of 1 count as 1, which avoids rounding drift on a screen at
            // 100%.
            return 0 < scale && Math.Abs(scale - 1.0) > 0.0001;
        }
        /// <param name="factor">1/scale saves, scale loads.</param>
        private static void Apply(XmlNode root, double factor)
        {
            // Includes the root itself, so a root that is itself BASE or WINDOW is scaled too.
            XmlNodeList elements = root.SelectNodes("descendant-or-self::*");
            if (null == elements)
                return;
            foreach (XmlElement element in elements)
            {
                // The bounds of the base element and of the main window.
                if ("BASE" == element.Name || ("WINDOW" == element.Name && "MAIN_FORM" == element.GetAttribute("FORM_TYPE")))
                    foreach (string attribute in Edges)
                    {
                        int value;
                        if (int.TryParse(element.GetAttribute(attribute), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                            element.SetAttribute(attribute, ((int)Math.Round(value * factor)).ToString(CultureInfo.InvariantCulture));
                    }
                // The saved dock panel layout: pane bounds, and portions given in pixels rather than
                // as a fraction of the window.
                foreach (XmlAttribute declared in element.Attributes)
                {
                    string value = declared.Value;
                    // Only long attributes that mention DockPanel are treated as an embedded dock
                    // layout. Anything else is skipped.
                    if (value.Length < 40 || value.IndexOf("DockPanel", StringComparison.Ordinal) < 0)
                        continue;
                    // Portions are replaced first and bounds second. The two patterns do not
                    // overlap.
                    declared.Value = Bounds.Replace(
                        Portion.Replace(value, match => ScalePortion(match, factor)),
                        match => ScaleBounds(match, factor));
                }
            }
        }
        private static string ScalePortion(Match match, double factor)
        {
            double portion;
            if (!double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out portion)
                || portion < 1) // a fraction of the window, not a pixel count
                return match.Value;
            // Rounded to two decimals.
            return match.Groups[1].Value + "=\"" + Math.Round(portion * factor, 2).ToString(CultureInfo.InvariantCulture) + "\"";
        }
        private static string ScaleBounds(Match match, double factor)
        {
            int[] values = new int[4];
            for (int i = 0; i < 4; i++)
                values[i] = (int)Math.Round(int.Parse(match.Groups[i + 1].Value, CultureInfo.InvariantCulture) * factor);
            return "Bounds=\"" + values[0] + ", " + values[1] + ", " + values[2] + ", " + values[3] + "\"";
        }

        private static readonly string[] Edges = { "Top", "Left", "Width", "Height" };
        private static readonly Regex Portion = new Regex(
            "(DockLeftPortion|DockRightPortion|DockTopPortion|DockBottomPortion|AutoHidePortion)=\"([^\"]*)\"",
            RegexOptions.Compiled);
        private static readonly Regex Bounds = new Regex(
            "Bounds=\"(-?\\d+),\\s*(-?\\d+),\\s*(-?\\d+),\\s*(-?\\d+)\"",
            RegexOptions.Compiled);
    }
}
