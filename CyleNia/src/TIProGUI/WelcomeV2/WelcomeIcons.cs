using CyleNia.TIProGUI.ModernConfig;

namespace CyleNia.TIProGUI.WelcomeV2
{
    /// <summary>
    /// The symbols the Welcome buttons hold, as path data.
    ///
    /// They are kept as text and parsed on first use, then cached.
    ///
    /// Each is written on a 24 pixel box.
    /// </summary>
    public static class WelcomeIcons
    {
        /// <summary>The star a tile is pinned with.</summary>
        public const string Star = "M12,2.5 L14.7,8.9 L21.6,9.5 L16.4,14 L18,20.8 L12,17.2 L6,20.8 L7.6,14 L2.4,9.5 L9.3,8.9 Z";

        public const string Close = "M6,6 L18,18 M18,6 L6,18";
        public const string Up = "M6,15 L12,9 L18,15";
        public const string Down = "M6,9 L12,15 L18,9";

        public const string Pencil = "M4,20 L5,15 L16,4 L20,8 L9,19 Z M14,6 L18,10";
        public const string Sliders = "M4,7 H20 M4,17 H20 M9,4 V10 M15,14 V20";
        public const string Refresh = "M20,12 A8,8 0 1 1 17.7,6.3 M20,3.5 V9 H14.5";
        public const string Plus = "M12,5 V19 M5,12 H19";
        public const string Play = "M8,5 L19,12 L8,19 Z";
        public const string Check = "M5,13 L10,18 L19,7";

        /// <summary>A cloud, drawn as one solid outline.</summary>
        public const string Cloud = "M7,18 A4,4 0 0 1 7,10 A5.5,5.5 0 0 1 17.5,8.5 A4,4 0 0 1 17,18 Z";

        public const string Link = "M10,14 L14,10 M9,18 A4,4 0 0 1 9,11 L11,9 M15,6 A4,4 0 0 1 15,13 L13,15";

        public const string Eye = "M2,12 C5,6.5 8.5,4.5 12,4.5 C15.5,4.5 19,6.5 22,12 C19,17.5 15.5,19.5 12,19.5 C8.5,19.5 5,17.5 2,12 Z M12,8.5 A3.5,3.5 0 1 1 11.99,8.5 Z";
        public const string EyeOff = "M3,3 L21,21 M10,5 C10.6,4.6 11.3,4.5 12,4.5 C15.5,4.5 19,6.5 22,12 C21.2,13.6 20.2,14.9 19,16 M6.5,7 C4.8,8.3 3.3,10 2,12 C5,17.5 8.5,19.5 12,19.5 C13,19.5 14,19.3 14.9,19";
        public const string Dots = "M5,12 A1,1 0 1 1 4.99,12 M12,12 A1,1 0 1 1 11.99,12 M19,12 A1,1 0 1 1 18.99,12";

        public const string Info = "M12,3 A9,9 0 1 1 11.99,3 Z M12,11 V16.5 M12,7.6 V7.7";

        public const string Undo = "M9,7 L4,12 L9,17 M4,12 H15 A5,5 0 0 1 15,22";
        public static System.Windows.Media.Geometry Get(string data)
        {
            // Null or empty data gives the empty geometry and is never cached.
            if (string.IsNullOrEmpty(data)) return System.Windows.Media.Geometry.Empty;

            // The lock guards the shared dictionary, which is not safe for concurrent writes.
            lock (Cache)
            {
                if (!Cache.TryGetValue(data, out var geometry))
                {
                    // Parse throws on malformed path data, and nothing is cached then, so each
                    // later call with that data throws again.
                    geometry = System.Windows.Media.Geometry.Parse(data);
                    // Frozen geometries can be shared across threads and controls, which the cache
                    // relies on.
                    geometry.Freeze();
                    Cache[data] = geometry;
                }
                return geometry;
            }
        }

        /// <summary>
        /// The parsed geometries, keyed by their path data.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Windows.Media.Geometry> Cache = new System.Collections.Generic.Dictionary<string,System.Windows.Media.Geometry>();

        /// <summary>The icon named in ModernConfig/ChannelIcons.cs, as the tiles draw it.
        /// A name the client does not know falls back on the lightning rather than drawing nothing.</summary>
        public static System.Windows.Media.Geometry Of(string iconName)
        {
            ChannelIcon icon;
            // Names are matched ignoring case; null and unknown names fall back on the lightning.
            if (!System.Enum.TryParse(iconName ?? "", true, out icon)) icon = ChannelIcon.Lightning;
            return Get(ChannelIcons.PathData(icon));
        }

        /// <summary>
        /// Whether the named icon is drawn filled.
        /// </summary>
        public static bool IsFilled(string iconName)
        {
            ChannelIcon icon;
            // An unknown or null name is never drawn filled, even though Of draws it as the
            // lightning.
            return System.Enum.TryParse(iconName ?? "", true, out icon) && ChannelIcons.IsFilled(icon);
        }

        /// <summary>
        /// The icon a tile's button wears: the tile's own when it names a known one,
        /// otherwise one chosen from its title, note and shelf.
        /// </summary>
        public static string IconFor(WelcomeTile tile)
        {
            ChannelIcon icon;
            // A tile icon that names no known icon is ignored rather than failing, and one is
            // chosen from the text instead.
            if (!string.IsNullOrEmpty(tile.Icon) && System.Enum.TryParse(tile.Icon, true, out icon)) return icon.ToString();
            return ChannelIcons.For(tile.Title, tile.Note, tile.Shelf).ToString();
        }
    }
}
