using System;
using System.Linq;
using System.Xml;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ToolbarV2
{
    /// <summary>
    /// What the saved settings say about the toolbar, read from attributes of a node:
    ///
    /// &lt;node ON="true" THEME="Light" ACCENT="Purple" STATUS_BAND="shown" /&gt;
    /// </summary>
    public sealed class ToolbarStartup
    {
        /// <summary>
        /// This is shared by every caller. The setters are private, so it cannot be altered.
        /// </summary>
        public static readonly ToolbarStartup None = new ToolbarStartup();

        /// <summary>Null when the settings do not say.</summary>
        public bool? On { get; private set; }

        /// <summary>Null when the settings do not name a known theme.</summary>
        public string Theme { get; private set; }

        /// <summary>Null when the settings do not name a known accent.</summary>
        public string Accent { get; private set; }

        /// <summary>Null when the settings do not say.</summary>
        public bool? StatusBandShown { get; private set; }

        /// <summary>Whether the settings said nothing about the toolbar.</summary>
        public bool IsEmpty => On == null && Theme == null && Accent == null && StatusBandShown == null;

        public static ToolbarStartup From(XmlNode node)
        {
            if (node == null) return None;
            return new ToolbarStartup
            {
                On = ParseBool(Attribute(node, "ON")),
                // Only a name the toolbar knows is kept, written the way the toolbar writes it.
                Theme =ModernPalette.All.FirstOrDefault(p => Same(p.Name, Attribute(node, "THEME")))?.Name,
                Accent = ModernAccent.All.FirstOrDefault(a => Same(a.Name, Attribute(node, "ACCENT")))?.Name,
                StatusBandShown = ParseShown(Attribute(node, "STATUS_BAND")),
            };
        }

        /// <summary>
        /// Applies the theme and the accent for this run only, and says whether it
        /// applied any. A missing theme keeps the current one.
        /// </summary>
        public bool ApplyColors()
        {
            // Both missing means nothing is applied and the current colours stay.
            if (Theme == null && Accent == null) return false;

            // Theme is only ever a name From found in ModernPalette.All, so looking it up again
            // finds a palette.
            var palette = Theme == null ? ModernThemeService.Current : ModernPalette.FindByName(Theme);
            System.Windows.Media.Color? accent = Accent == null ? null : (System.Windows.Media.Color?)ModernAccent.FindByName(Accent).Color;
            ModernThemeService.SetForThisRun(palette, accent);
            return true;
        }

        private static string Attribute(XmlNode node, string name)
        {
            XmlAttribute found = node.Attributes == null ? null : node.Attributes[name];
            // Values are trimmed, so "Light " matches the Light palette.
            return found == null ? null : found.Value.Trim();
        }

        /// <summary>Whether two names are the same, ignoring case and spaces.</summary>
        private static bool Same(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Spaces are removed before comparing, so "Dark Blue" and "darkblue" are the same. An
            // empty name matches nothing.
            return string.Equals(a.Replace(" ", ""), b.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A word that is not one of the words below changes nothing.</summary>
        private static bool? ParseShown(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // This accepts more words than ParseBool: "show", "visible", "hide" and "hidden" as
            // well. Anything else leaves the setting unsaid.
            switch (text.ToLowerInvariant())
            {
                case "shown": case "show": case "true": case "visible": case "on": case "yes": case "1": return true;
                case "false": case "hide": case "no": case "off": case "hidden": case "0": return false;
                default: return null;
            }
        }

        /// <summary>A word that is not one of the words below changes nothing.</summary>
        private static bool? ParseBool(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            switch (text.ToLowerInvariant())
            {
                case "true": case "yes": case "on": case "1": return true;
                case "off": case "no": case "false": case "0": return false;
                default: return null;
            }
        }
    }
}
