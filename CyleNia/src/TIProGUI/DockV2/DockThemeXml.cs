/*
 * Turns the named brushes of a ModernPalette plus an accent colour into a flat list of named
 * colour entries, then writes them into a Themes/Theme/Category XML document. Entries is the
 * single source for both Build, which serializes each entry, and Names, which lists only the
 * names, so both stay in step and follow the same order. Solid reduces every palette brush to an
 * opaque colour, compositing translucent ones over the background brush. Blend derives hover,
 * pressed and checked shades from those colours. Contrast and Readable choose between an accent
 * and a plain text colour by their luminance ratio.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.DockV2
{
    /// <summary>
    /// Composes a docking theme XML document from the host palette. Every palette colour is written as plain ARGB hex, and each element is set
    /// explicitly, foreground included where one is given.
    /// </summary>
    public static class DockThemeXml
    {
        /// <summary>
        /// Name of the one Category element that Build writes; all entries go inside it.
        /// </summary>
        private const string Environment = "Environment";

        /// <summary>The complete theme document for the supplied palette and accent, as UTF-8 bytes without a byte order mark.</summary>
        public static byte[] Build(ModernPalette palette, Color accent)
        {
            // Only the palette is checked, because accent is a value type. The palette is read
            // again when Entries is enumerated below.
            if (palette == null) throw new ArgumentNullException("palette");
            StringBuilder builder = new StringBuilder();
            builder.Append("<Themes><Theme Name=\"").Append(palette.Name).Append("\"><Category Name=\"").Append(Environment).Append("\">");
            // Each entry becomes one Color element, for example a Color named
            // "EnvironmentBackground" holding a Background of Type "CT_RAW" whose Source is
            // "FF1E1E1E". A Foreground element follows only when the entry carries one.
            foreach (Entry entry in Entries(palette, accent))
            {
                builder.Append("<Color Name=\"").Append(entry.Name).Append("\"><Background Type=\"CT_RAW\" Source=\"").Append(Hex(entry.Background)).Append("\"/>");
                if (entry.Foreground.HasValue) builder.Append("<Foreground Type=\"CT_RAW\" Source=\"").Append(Hex(entry.Foreground.Value)).Append("\"/>");
                builder.Append("</Color>");
            }
            builder.Append("</Category></Theme></Themes>");
            return new UTF8Encoding(false).GetBytes(builder.ToString());
        }

        /// <summary>The element names this composer emits.</summary>
        public static IReadOnlyList<string> Names(ModernPalette palette, Color accent)
        {
            // Enumerating Entries runs the same colour lookups as Build, so the palette must be
            // readable here too. The list holds the names in the same order Build writes them.
            List<string> names = new List<string>();
            foreach (Entry entry in Entries(palette, accent)) names.Add(entry.Name);
            return names;
        }

        /// <summary>A composed palette colour as a drawing colour.</summary>
        public static System.Drawing.Color DrawingTone(ModernPalette palette, string token)
        {
            // Solid always returns a colour with alpha 255, and FromArgb with three components
            // also yields an opaque drawing colour, so no transparency is lost in the conversion.
            Color tone = Solid(palette, token);
            return System.Drawing.Color.FromArgb(tone.R, tone.G, tone.B);
        }

        /// <summary>
        /// The alpha byte is written as a literal 255 and c.A is ignored, so only R, G and B come
        /// from the colour. For R=0x1E, G=0x2A, B=0x3C the result is "FF1E2A3C", in uppercase hex
        /// with two digits per channel.
        /// </summary>
        private static string Hex(Color c)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}{3:X2}", 255, c.R, c.G, c.B);
        }

        // A palette token is a Brush; a translucent token is composed over the background brush before it reaches the XML,
        // so the serializer never gets a colour with partial alpha.
        private static Color Solid(ModernPalette palette, string token)
        {
            // Any result that isn't a SolidColorBrush, null included, makes the cast give null and
            // is treated as magenta below.
            SolidColorBrush brush = palette[token] as SolidColorBrush;
            Color color = brush != null ? brush.Color : Colors.Magenta;
            // Only a fully opaque token is returned as is. Anything translucent is blended over
            // the composed "BgBrush", and that recursion stops because the background comes back
            // opaque: a translucent "BgBrush" itself simply has its alpha dropped. If "BgBrush" were missing or not a solid brush
            // it would fall back to opaque magenta, so the recursion still ends.
            if (color.A == 255) return color;
            return token == "BgBrush" ? Color.FromRgb(color.R, color.G, color.B) : Over(color, Solid(palette, "BgBrush"));
        }

        /// <summary>
        /// Standard "over" compositing of a translucent colour onto an opaque one, done per
        /// channel. The result is always opaque. For example, top A=128, R=255 over under R=0 gives
        /// an alpha of about 0.502 and a red of 128.
        /// </summary>
        private static Color Over(Color top, Color under)
        {
            // Alpha 0 gives back the under colour unchanged, and alpha 255 gives back the top
            // colour.
            double alpha = top.A / 255.0;
            return Color.FromRgb(Mix(top.R, under.R, alpha), Mix(top.G, under.G, alpha), Mix(top.B, under.B, alpha));
        }

        /// <summary>
        /// Weighted average of two channel values, with amount as the share of top. With amount in
        /// 0..1 the sum stays within 0..255. Math.Round uses its default to-even rounding, so an
        /// exact .5 goes to the even neighbour.
        /// </summary>
        private static byte Mix(byte top, byte under, double amount)
        {
            return (byte)Math.Round(top * amount + under * (1.0 - amount));
        }

        /// <summary>
        /// Ratio of the lighter colour's relative luminance plus 0.05 to the darker one's plus
        /// 0.05. It is symmetric in a and b and never below 1. For example, luminances of 1.0 and
        /// 0.0 give 1.05 / 0.05 = 21.
        /// </summary>
        public static double Contrast(Color a, Color b)
        {
            double upper = ModernPalette.RelativeLuminance(a), lower = ModernPalette.RelativeLuminance(b);
            return (Math.Max(upper, lower) + 0.05) / (Math.Min(upper, lower) + 0.05);
        }

        /// <summary>
        /// Keeps the preferred colour only when its contrast with the background is at least 3:1,
        /// otherwise returns the fallback. Because Contrast is symmetric, the order of preferred
        /// and background in that test makes no difference.
        /// </summary>
        private static Color Readable(Color preferred, Color background, Color fallback)
        {
            return Contrast(preferred, background) >= 3.0 ? preferred : fallback;
        }

        /// <summary>
        /// Mix is called with toward first, so amount is the share of toward. With amount 0 the
        /// result is from, and with amount 1 it is toward. For example, from R=0, toward R=200 and
        /// amount 0.25 give R=50. The result is always opaque.
        /// </summary>
        public static Color Blend(Color from, Color toward, double amount)
        {
            return Color.FromRgb(Mix(toward.R, from.R, amount), Mix(toward.G, from.G, amount), Mix(toward.B, from.B, amount));
        }

        /// <summary>
        /// The base colours are computed once, when enumeration starts, and then shared by all the
        /// entries. The yield order sets both the element order in the XML and the order returned
        /// by Names.
        /// </summary>
        private static IEnumerable<Entry> Entries(ModernPalette p, Color accent)
        {
            Color chrome = Solid(p, "ChromeBrush"), surface = Solid(p, "SurfaceBrush"), raised = Solid(p, "TabActiveBrush");
            Color line = Solid(p, "LineBrush"), lineHover = Solid(p, "LineHoverBrush");
            Color text = Solid(p, "TextBrush"), muted = Solid(p, "TextMutedBrush"), dim = Solid(p, "TextDimBrush");
            // ink serves as the text and glyph colour on every accent-filled element below.
            Color ink = ModernPalette.InkOn(accent);
            // Hover, pressed and drag-handle shades move the accent 18%, 30% and 40% toward ink,
            // so each state differs more from the plain accent than the one before.
            Color accentHover = Blend(accent, ink, 0.18), accentDown = Blend(accent, ink, 0.30), accentGrip = Blend(accent, ink, 0.40);
            // Hover and pressed shades for buttons on raised and on line-coloured surfaces move
            // 12% and 22% toward the text colour.
            Color onRaisedHover = Blend(raised, text, 0.12), onRaisedDown = Blend(raised, text, 0.22);
            Color onLineHover = Blend(line, text, 0.12), onLineDown = Blend(line, text, 0.22);
            // Checked fills tint chrome or surface 25% toward the accent, and the hovered menu
            // check goes further, to 40%.
            Color checkedFill = Blend(chrome, accent, 0.25), menuCheckFill = Blend(surface, accent, 0.25), menuCheckHover = Blend(surface, accent, 0.40);

            yield return E("EnvironmentBackground", chrome);
            yield return E("FileTabBackground", chrome);
            yield return E("FileTabText", muted);
            yield return E("FileTabHotBorder", line);
            yield return E("FileTabHotText", text);
            yield return E("FileTabHotGlyph", text);
            yield return E("FileTabSelectedBorder", accent);
            yield return E("FileTabSelectedText", ink);
            yield return E("FileTabButtonSelectedActiveGlyph", ink);
            yield return E("FileTabInactiveBorder", raised);
            yield return E("FileTabInactiveText", text);
            yield return E("FileTabButtonSelectedInactiveGlyph", muted);
            yield return E("FileTabButtonHoverSelectedActive", accentHover);
            yield return E("FileTabButtonHoverSelectedActiveBorder", accentHover);
            yield return E("FileTabButtonHoverSelectedActiveGlyph", ink);
            yield return E("FileTabButtonDownSelectedActive", accentDown);
            yield return E("FileTabButtonDownSelectedActiveBorder", accentDown);
            yield return E("FileTabButtonDownSelectedActiveGlyph", ink);
            yield return E("FileTabButtonHoverSelectedInactive", onRaisedHover);
            yield return E("FileTabButtonHoverSelectedInactiveBorder", onRaisedHover);
            yield return E("FileTabButtonHoverSelectedInactiveGlyph", text);
            yield return E("FileTabButtonDownSelectedInactive", onRaisedDown);
            yield return E("FileTabButtonDownSelectedInactiveBorder", onRaisedDown);
            yield return E("FileTabButtonDownSelectedInactiveGlyph", text);
            yield return E("FileTabButtonHoverInactive", onLineHover);
            yield return E("FileTabButtonHoverInactiveBorder", onLineHover);
            yield return E("FileTabButtonHoverInactiveGlyph", text);
            yield return E("FileTabButtonDownInactive", onLineDown);
            yield return E("FileTabButtonDownInactiveBorder", onLineDown);
            yield return E("FileTabButtonDownInactiveGlyph", text);
            yield return E("DocWellOverflowButtonGlyph", muted);
            yield return E("DocWellOverflowButtonMouseOverBackground", line);
            yield return E("DocWellOverflowButtonMouseOverBorder", line);
            yield return E("DocWellOverflowButtonMouseOverGlyph", text);
            yield return E("DocWellOverflowButtonMouseDownBackground", raised);
            yield return E("DocWellOverflowButtonMouseDownBorder", raised);
            yield return E("DocWellOverflowButtonMouseDownGlyph", text);
            yield return E("TitleBarActiveBorder", accent);
            yield return E("TitleBarActiveText", ink);
            yield return E("ToolWindowButtonActiveGlyph", ink);
            yield return E("TitleBarDragHandleActive", accentGrip);
            yield return E("TitleBarInactive", raised);
            yield return E("TitleBarInactiveText", muted);
            yield return E("ToolWindowButtonInactiveGlyph", muted);
            yield return E("TitleBarDragHandle", dim);
            yield return E("ToolWindowButtonHoverActive", accentHover);
            yield return E("ToolWindowButtonHoverActiveBorder", accentHover);
            yield return E("ToolWindowButtonHoverActiveGlyph", ink);
            yield return E("ToolWindowButtonDown", accentDown);
            yield return E("ToolWindowButtonDownBorder", accentDown);
            yield return E("ToolWindowButtonDownActiveGlyph", ink);
            yield return E("ToolWindowButtonHoverInactive", line);
            yield return E("ToolWindowButtonHoverInactiveBorder", line);
            yield return E("ToolWindowButtonHoverInactiveGlyph", text);
            yield return E("ToolWindowTabSelectedTab", raised);
            // Uses the accent as text on the raised tab only when it reaches a 3:1 contrast with
            // it; otherwise the tab uses the ordinary text colour.
            yield return E("ToolWindowTabSelectedActiveText", Readable(accent, raised, text));
            yield return E("ToolWindowTabSelectedText", text);
            yield return E("ToolWindowTabText", muted);
            yield return E("ToolWindowTabGradientBegin", chrome);
            yield return E("ToolWindowTabMouseOverBackgroundBegin", line);
            yield return E("ToolWindowTabMouseOverText", text);
            yield return E("ToolWindowTabSeparator", line);
            yield return E("ToolWindowBorder", line);
            yield return E("AutoHideTabBackgroundBegin", chrome);
            yield return E("AutoHideTabBorder", line);
            yield return E("AutoHideTabText", muted);
            yield return E("AutoHideTabMouseOverBackgroundBegin", line);
            yield return E("AutoHideTabMouseOverBorder", lineHover);
            yield return E("AutoHideTabMouseOverText", text);
            yield return E("DockTargetBackground", chrome);
            yield return E("DockTargetBorder", lineHover);
            yield return E("DockTargetButtonBackgroundBegin", surface);
            yield return E("DockTargetButtonBorder", line);
            yield return E("DockTargetGlyphBackgroundBegin", raised);
            yield return E("DockTargetGlyphArrow", accent);
            yield return E("DockTargetGlyphBorder", muted);
            yield return E("CommandShelfHighlightGradientBegin", chrome);
            yield return E("CommandBarTextActive", text);
            yield return E("CommandBarGradientBegin", chrome);
            yield return E("CommandBarToolBarBorder", line);
            yield return E("CommandBarDragHandle", dim);
            yield return E("CommandBarOptionsBackground", chrome);
            yield return E("CommandBarOptionsGlyph", muted);
            yield return E("CommandBarToolBarSeparator", line);
            yield return E("CommandBarToolBarSeparatorHighlight", chrome);
            yield return E("CommandShelfBackgroundGradientBegin", chrome);
            yield return E("CommandBarMouseOverBackgroundBegin", line);
            yield return E("CommandBarBorder", lineHover);
            yield return E("CommandBarTextHover", text);
            yield return E("CommandBarMouseDownBackgroundBegin", raised);
            yield return E("CommandBarTextMouseDown", text);
            yield return E("CommandBarSelected", checkedFill);
            yield return E("CommandBarSelectedBorder", accent);
            yield return E("CommandBarTextSelected", text);
            yield return E("CommandBarHoverOverSelectedIconBorder", accent);
            yield return E("CommandBarTextHoverOverSelected", text);
            yield return E("DropDownGlyph", muted);
            yield return E("DropDownMouseOverGlyph", text);
            yield return E("DropDownMouseDownGlyph", text);
            yield return E("CommandBarSplitButtonSeparator", line);
            yield return E("CommandBarOptionsMouseOverBackgroundBegin", line);
            yield return E("CommandBarOptionsMouseOverGlyph", text);
            yield return E("CommandBarOptionsMouseDownBackgroundBegin", raised);
            yield return E("CommandBarOptionsMouseDownGlyph", text);
            yield return E("CommandBarMenuBackgroundGradientBegin", surface);
            yield return E("CommandBarMenuBackgroundGradientEnd", surface);
            yield return E("CommandBarMenuBorder", lineHover);
            yield return E("CommandBarMenuIconBackground", chrome);
            yield return E("CommandBarMenuSeparator", line);
            yield return E("CommandBarMenuSubmenuGlyph", muted);
            yield return E("CommandBarMenuMouseOverSubmenuGlyph", text);
            yield return E("CommandBarCheckBox", accent);
            yield return E("CommandBarSelectedIcon", menuCheckFill);
            yield return E("CommandBarCheckBoxMouseOver", accent);
            yield return E("CommandBarHoverOverSelectedIcon", menuCheckHover);
            // This entry and StatusBarHighlight are the two that pass a foreground, so they are
            // the only Color elements with a Foreground child.
            yield return E("CommandBarMenuItemMouseOver", line, text);
            yield return E("CommandBarTextInactive", dim);
            yield return E("CommandBarCheckBoxDisabled", dim);
            yield return E("CommandBarSelectedIconDisabled", line);
            yield return E("StatusBarDefault", chrome);
            yield return E("StatusBarHighlight", accent, ink);
            yield return E("StatusBarText", muted);
            yield return E("MainWindowResizeGripTexture1", dim);
            yield return E("MainWindowResizeGripTexture2", line);
        }

        /// <summary>
        /// Builds the entry. Leaving foreground at its default of null means Build writes a
        /// Background element only.
        /// </summary>
        private static Entry E(string name, Color background, Color? foreground = null)
        {
            return new Entry { Name = name, Background = background, Foreground = foreground };
        }

        /// <summary>
        /// One named theme element. A null Foreground means no Foreground element is written for
        /// it.
        /// </summary>
        private struct Entry
        {
            public string Name;
            public Color Background;
            public Color? Foreground;
        }
    }
}
