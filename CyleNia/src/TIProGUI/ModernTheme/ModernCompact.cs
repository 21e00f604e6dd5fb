using System;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ModernTheme
{
    // What Compact mode puts into a window's resources: the number face and the word face,
    // and the sizes it works at.
    public static class ModernCompact
    {
        /// <summary>
        /// The pack URI of the font folder inside the BridaNo assembly.
        /// </summary>
        const string FontFolder = "pack://application:,,,/CyleNia;component/Resources/Fonts/";

        static FontFamily _numbers;
        static FontFamily _words;

        // With an application or the pack scheme registered, the family comes from the fonts
        // built into the assembly. Without either, as under the designer, the pack URI cannot
        // be built, and the family is the one named after the comma.
        static FontFamily Load(string family)
        {
            // Example: "./#Name, Fallback" becomes just "Fallback" here.
            if (Application.Current == null && !UriParser.IsKnownScheme(PackUriHelper.UriSchemePack))
                return new FontFamily(family.Substring(family.IndexOf(',') + 1).Trim());
            return new FontFamily(new Uri(FontFolder), family);
        }

        public const string NumberFontKey = "NumberFontFamily";
        public const string WordFontKey = "WordFontFamily";

        // The sizes Compact mode works at, in pixels.
        public const double LabelPx = 9;
        public const double ValuePx = 12;
        public const double HeadlinePx = 15;
        public const double ToolPx = 11;
        public const double RowPx = 24;

        /// <summary>
        /// A label is shown in capitals; null becomes an empty label.
        /// </summary>
        public static string Label(string words) => (words ?? "").ToUpperInvariant();

        /// <summary>
        /// Loaded on first use and then kept for every later window.
        /// </summary>
        public static FontFamily Numbers
            => _numbers ?? (_numbers = Load("./#JetBrains Mono, Consolas"));
        public static FontFamily Words
            => _words ?? (_words = Load("./#Inter, Segoe UI"));

        // Puts the two faces into the resources when on, and takes them out when off.
        public static void Apply(ResourceDictionary resources, bool on)
        {
            if (resources == null)
                return;
            if (on)
            {
                // The same FontFamily instances go into every window that turns Compact mode on.
                resources[NumberFontKey] = Numbers;
                resources[WordFontKey] = Words;
            }
            else
            {
                // Removing a key that is not there leaves the dictionary unchanged, so turning off
                // twice is harmless.
                resources.Remove(NumberFontKey);
                resources.Remove(WordFontKey);
            }
        }
    }
}
