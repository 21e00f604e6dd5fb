/*
 * Chooses icons for toolbar menu entries in two ways: a text glyph from a system icon font, picked
 * by matching the lower-cased label against an ordered rule table, and a vector geometry, looked
 * up by menu item name or exposed as a fixed shape. GlyphFor depends on FontAvailable, whose
 * result is cached in a static field and shared by every caller until it is set again. All
 * geometries are parsed and frozen once, when the class is first used, and the same instances are
 * then handed to every caller. Callers that get null from either lookup have no icon for that
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ToolbarV2
{
    public static class ToolbarIcons
    {
        /// <summary>
        /// Null means the installed fonts have not been checked yet. A true or false value is
        /// returned as it stands until null is assigned again.
        /// </summary>
        private static bool? _fontAvailable;

        /// <summary>
        /// These are the same two families that FontAvailable checks, written as one
        /// comma-separated fallback list.
        /// </summary>
        public const string FontNames = "Segoe Fluent Icons, Segoe MDL2 Assets";

        /// <summary>
        /// These names are also the keys of LabelIcons. Those keys are written as literals, so a
        /// renamed constant must be matched there by hand.
        /// </summary>
        public const string FileMenuName = "fileToolStripMenuItem";
        public const string NewMenuName = "newToolStripMenuItem";
        public const string ToolsMenuName = "toolsToolStripMenuItem";
        public const string WindowsMenuName = "windowsToolStripMenuItem";
        public const string HelpMenuName = "helpToolStripMenuItem";
        public const string StrategyLabMenuName = "strategyLabToolStripMenuItem";
        public const string AiAssistantName = "alertsAiMenuItem";

        /// <summary>
        /// Checked once and cached. If listing system fonts fails, the glyph font counts as missing
        /// and no glyphs are used.
        /// </summary>
        public static bool FontAvailable
        {
            get
            {
                if (!_fontAvailable.HasValue)
                {
                    try
                    {
                        // Source is the family name. The set ignores case, so a family reported in
                        // a different case still matches.
                        var installed = new HashSet<string>(
                            Fonts.SystemFontFamilies.Select(t => t.Source),
                            StringComparer.OrdinalIgnoreCase);
                        // Either family is enough. When both are installed the result is still
                        // just true.
                        _fontAvailable = installed.Contains("Segoe Fluent Icons") ||
                            installed.Contains("Segoe MDL2 Assets");
                    }
                    catch (Exception)
                    {
                        _fontAvailable = false;
                    }
                }
                // The try and catch both assign the field, so Value cannot throw here.
                return _fontAvailable.Value;
            }
            // Setting null makes the next read check the installed fonts again.
            set { _fontAvailable = value; }
        }

        /// <summary>
        /// These two glyphs are the fallbacks GlyphFor returns when no rule matches.
        /// </summary>
        public const string WindowGlyph = "\uE737";
        public const string FolderGlyph = "\uE8B7";

        /// <summary>
        /// Rules are tested in order with a substring match, and the first hit wins. So longer
        /// phrases must come before their shorter parts, as "close all pinned" precedes "close" and
        /// "brokerage panel" precedes "brokerage". "test" also matches "latest".
        /// </summary>
        private static readonly KeyValuePair<string, string>[] Rules =
        {
            new KeyValuePair<string, string>("exit", "\uE7E8"),
            new KeyValuePair<string, string>("upgrade", "\uE74A"),
            new KeyValuePair<string, string>("cloud", "\uE753"),
            new KeyValuePair<string, string>("save", "\uE74E"),
            new KeyValuePair<string, string>("load window", "\uE8E5"),
            new KeyValuePair<string, string>("load layout", "\uED25"),
            new KeyValuePair<string, string>("load from file", "\uED25"),
            new KeyValuePair<string, string>("options", "\uE713"),
            new KeyValuePair<string, string>("reset font", "\uE8D2"),
            new KeyValuePair<string, string>("font", "\uE8D2"),
            new KeyValuePair<string, string>("language", "\uE774"),
            new KeyValuePair<string, string>("external linking", "\uE71B"),
            new KeyValuePair<string, string>("linking", "\uE71B"),
            new KeyValuePair<string, string>("oddsmaker", "\uE9D2"),
            new KeyValuePair<string, string>("sound", "\uE767"),
            new KeyValuePair<string, string>("mute", "\uE767"),
            new KeyValuePair<string, string>("surfing", "\uE768"),
            new KeyValuePair<string, string>("symbol list", "\uE8FD"),
            new KeyValuePair<string, string>("brokerage panel", "\uE821"),
            new KeyValuePair<string, string>("brokerage", "\uE825"),
            new KeyValuePair<string, string>("trading", "\uE825"),
            new KeyValuePair<string, string>("market explorer", "\uE9D2"),
            new KeyValuePair<string, string>("chart", "\uE9D2"),
            new KeyValuePair<string, string>("histogram", "\uE9F9"),
            new KeyValuePair<string, string>("rbi", "\uE9D9"),
            new KeyValuePair<string, string>("gbi", "\uE9D9"),
            new KeyValuePair<string, string>("premium ai", "\uE82F"),
            new KeyValuePair<string, string>("ai assistant", "\uE82F"),
            new KeyValuePair<string, string>("ai/", "\uE82F"),
            new KeyValuePair<string, string>("holly", "\uE82F"),
            new KeyValuePair<string, string>("claude", "\uE90F"),
            new KeyValuePair<string, string>("tester", "\uE90F"),
            new KeyValuePair<string, string>("test", "\uE90F"),
            new KeyValuePair<string, string>("debug", "\uE90F"),
            new KeyValuePair<string, string>("dump", "\uE90F"),
            new KeyValuePair<string, string>("viewer", "\uE90F"),
            new KeyValuePair<string, string>("editor", "\uE70F"),
            new KeyValuePair<string, string>("formula", "\uE70F"),
            new KeyValuePair<string, string>("show all", "\uE923"),
            new KeyValuePair<string, string>("minimize", "\uE921"),
            new KeyValuePair<string, string>("close all pinned", "\uE718"),
            new KeyValuePair<string, string>("close all", "\uE8BB"),
            new KeyValuePair<string, string>("close", "\uE8BB"),
            new KeyValuePair<string, string>("about", "\uE897"),
            new KeyValuePair<string, string>("help", "\uE897"),
            new KeyValuePair<string, string>("support", "\uE715"),
            new KeyValuePair<string, string>("update", "\uE895"),
            new KeyValuePair<string, string>("login", "\uE77B"),
            new KeyValuePair<string, string>("log in", "\uE77B"),
            new KeyValuePair<string, string>("reset connection", "\uE72C"),
            new KeyValuePair<string, string>("connected", "\uE701"),
            new KeyValuePair<string, string>("disconnected", "\uE701"),
            new KeyValuePair<string, string>("welcome", "\uE80F"),
            new KeyValuePair<string, string>("channel bar", "\uE8A1"),
            new KeyValuePair<string, string>("dock", "\uE8A1"),
            new KeyValuePair<string, string>("stock race", "\uE9D9"),
            new KeyValuePair<string, string>("stockrace", "\uE9D9"),
            new KeyValuePair<string, string>("price alert", "\uE823"),
            new KeyValuePair<string, string>("alert", "\uE823"),
            new KeyValuePair<string, string>("top list", "\uE71D"),
            new KeyValuePair<string, string>("multi-strategy", "\uE71D"),
            new KeyValuePair<string, string>("compare count", "\uE8AB"),
            new KeyValuePair<string, string>("single stock", "\uE9D2"),
        };

        /// <summary>
        /// Icons are keyed by the menu item's Name, not its text, so relabelling an item does not
        /// change its icon. The default comparer is case-sensitive, so a key must match the name
        /// exactly.
        /// </summary>
        private static readonly Dictionary<string, Geometry> LabelIcons =
            new Dictionary<string, Geometry>
            {
                { "fileToolStripMenuItem", Frozen("M4,1.8 H9.5 L12.5,5 V13.7 A0.5,0.5 0 0 1 12,14.2 H4 A0.5,0.5 0 0 1 3.5,13.7 V2.3 A0.5,0.5 0 0 1 4,1.8 Z M9.5,1.8 V5 H12.5 M5.8,8.5 H10.2 M5.8,11 H10.2") },
                { "newToolStripMenuItem", Frozen("M8,3 V13 M3,8 H13") },
                { "strategyLabToolStripMenuItem", Frozen("M5,2 H11 M6.33,2 V6.33 L3.07,12.27 A1.13,1.13 0 0 0 4.07,14 H11.93 A1.13,1.13 0 0 0 12.93,12.27 L9.67,6.33 V2 M4.6,9.67 H11.4") },
                { "toolsToolStripMenuItem", Frozen("M2.5,4.5 H9.5 M12.5,4.5 H13.5 M2.5,11.5 H3.5 M6.5,11.5 H13.5 M12.5,4.5 A1.5,1.5 0 1 1 9.5,4.5 A1.5,1.5 0 1 1 12.5,4.5 Z M6.5,11.5 A1.5,1.5 0 1 1 3.5,11.5 A1.5,1.5 0 1 1 6.5,11.5 Z") },
                { "windowsToolStripMenuItem", Frozen("M3.5,2.5 H12.5 A1.5,1.5 0 0 1 14,4 V12 A1.5,1.5 0 0 1 12.5,13.5 H3.5 A1.5,1.5 0 0 1 2,12 V4 A1.5,1.5 0 0 1 3.5,2.5 Z M8,2.5 V13.5") },
                { "helpToolStripMenuItem", Frozen("M14,8 A6,6 0 1 1 2,8 A6,6 0 1 1 14,8 Z M6.2,6.4 A1.8,1.8 0 1 1 8.9,7.9 C8.3,8.2 8,8.6 8,9.2 V9.6 M8,11.7 L8,11.71") },
                { "alertsAiMenuItem", Frozen("M8,1.8 L9.4,5.6 L13.2,7 L9.4,8.4 L8,12.2 L6.6,8.4 L2.8,7 L6.6,5.6 Z M13,11.5 L13.5,12.8 L14.8,13.3 L13.5,13.8 L13,15.1 L12.5,13.8 L11.2,13.3 L12.5,12.8 Z") }
            };

        /// <summary>
        /// Briefcase, Sun, DimSun and Moon are not reached through any lookup. Callers read these
        /// properties directly, and each read returns the one shared instance built at type
        /// initialization.
        /// </summary>
        public static Geometry Briefcase { get; } =
            Frozen("M3.5,5 H12.5 A1.5,1.5 0 0 1 14,6.5 V12 A1.5,1.5 0 0 1 12.5,13.5 H3.5 A1.5,1.5 0 0 1 2,12 V6.5 A1.5,1.5 0 0 1 3.5,5 Z M6,5 V3.5 H10 V5 M2,9 H14");

        public static Geometry Sun { get; } =
            Frozen("M11,8 A3,3 0 1 1 5,8 A3,3 0 1 1 11,8 Z M8,1.5 V2.8 M8,13.2 V14.5 M1.5,8 H2.8 M13.2,8 H14.5 M3.4,3.4 L4.3,4.3 M11.7,11.7 L12.6,12.6 M3.4,12.6 L4.3,11.7 M11.7,4.3 L12.6,3.4");
        public static Geometry DimSun { get; } =
            Frozen("M11,8 A3,3 0 1 1 5,8 A3,3 0 1 1 11,8 Z M8,2.4 L8,2.41 M8,13.6 L8,13.61 M2.4,8 L2.41,8 M13.6,8 L13.61,8 M4.04,4.04 L4.05,4.05 M11.96,11.96 L11.97,11.97 M4.04,11.96 L4.05,11.95 M11.96,4.04 L11.97,4.03");
        public static Geometry Moon { get; } =
            Frozen("M13.5,9.6 A6,6 0 1 1 6.4,2.5 A5.4,5.4 0 0 0 13.5,9.6 Z");

        /// <summary>
        /// Frozen geometries can be shared between threads and cost less to render.
        /// </summary>
        private static Geometry Frozen(string data)
        {
            // Geometry.Parse throws on malformed path data. Every call to this method runs during
            // static initialization, so a bad string would make the whole class fail to
            // initialize.
            Geometry geometry = Geometry.Parse(data);
            // Once frozen, the geometry can no longer be modified. That is what lets one instance
            // be handed to every caller.
            geometry.Freeze();
            return geometry;
        }

        public static Geometry LabelIconFor(string menuName)
        {
            Geometry icon;
            // The null check comes first because Dictionary.TryGetValue throws on a null key. An
            // unknown name gives null, meaning no label icon.
            return menuName != null && LabelIcons.TryGetValue(menuName, out icon) ? icon : null;
        }

        /// <summary>
        /// Returns null when the font is missing or the label is blank. With no rule match, it
        /// falls back to a folder glyph for submenus or a window glyph otherwise.
        /// </summary>
        public static string GlyphFor(string plainText, bool opensAMenu)
        {
            // FontAvailable is read before the text is checked, so the first call runs the font
            // check even when the label is blank.
            if (!FontAvailable || string.IsNullOrWhiteSpace(plainText)) return null;

            // All rule keys are lower case, and string.Contains compares ordinally. Lower-casing
            // here is what makes matching ignore case. For example, "  Close All Pinned Windows "
            // becomes "close all pinned windows", which hits "close all pinned" before it can
            // reach "close all".
            string text = plainText.Trim().ToLowerInvariant();
            foreach (KeyValuePair<string, string> rule in Rules)
            {
                // For example, "Latest Symbol List" becomes "latest symbol list". This matches
                // "symbol list" first, because that rule comes before "test" in the table.
                if (text.Contains(rule.Key)) return rule.Value;
            }
            // opensAMenu only decides the fallback. An entry that matches a rule gets that rule's
            // glyph whether or not it opens a submenu.
            return opensAMenu ? FolderGlyph : WindowGlyph;
        }
    }
}
