using System;
using System.Linq;

namespace CyleNia.TIProGUI.TopListV2
{
    /// <summary>
    /// Reads a list's sort from the server's sort or from the config's "sort" key.
    /// </summary>
    public static class TopListSort
    {
        /// <summary>
        /// The server's sort when one is given; otherwise the config's Max or Min
        /// sort without that prefix. Null when there is no sort, it is too short,
        /// it carries a bracket, or it is neither Max nor Min.
        /// </summary>
        public static string Code(string serverSort, string config)
        {
            // A non-blank server sort wins outright, and is returned trimmed, without the Max or
            // Min checks.
            if (!string.IsNullOrWhiteSpace(serverSort))
                return serverSort.Trim();

            var grid = ConfigSort(config);
            // Length 3 or less means the sort is just the prefix with nothing after it.
            if (grid == null || grid.Length <= 3 || grid.IndexOf('[') >= 0)
                return null;
            if (!grid.StartsWith("Max", StringComparison.Ordinal) && !grid.StartsWith("Min", StringComparison.Ordinal))
                return null;
            // Example: "MaxVolume" gives "Volume", while "Min[x]" was already turned away for its
            // bracket.
            return grid.Substring(3);
        }

        /// <summary>
        /// Whether the strongest value is the highest: true unless the config's sort
        /// is a Min sort.
        /// </summary>
        public static bool StrongestIsHigh(string config)
        {
            var grid = ConfigSort(config);
            // No sort, or any sort not starting with Min, counts as high-is-strongest.
            return grid == null || !grid.StartsWith("Min", StringComparison.Ordinal);
        }

        private static string ConfigSort(string config)
        {
            foreach (var pair in (config ?? "").Split('&'))
            {
                var equals = pair.IndexOf('=');
                // The first "sort" key wins, unlike Split in TopListTimeFrame, which keeps the
                // last repeated key.
                if (equals > 0 && pair.Substring(0, equals) == "sort")
                    return Uri.UnescapeDataString(pair.Substring(equals + 1));
            }
            return null;
        }
    }
}
