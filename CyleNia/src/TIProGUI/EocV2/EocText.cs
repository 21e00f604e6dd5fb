using System.Windows;

namespace CyleNia.TIProGUI.EocV2
{
    /// <summary>
    /// Strings the EOC views share, in one place so they can't drift apart.
    /// </summary>
    public static class EocText
    {
        /// <summary>The Filter button's standing hint.</summary>
        public const string FiltersHint = "Choose which signals the window shows";

        /// <summary>The Cloud button's hint.</summary>
        public const string CloudHint = "Keep this window in your cloud";

        /// <summary>Text for a cell with no value available.</summary>
        public const string NotAvailable = "Not available";

        public static string EmptyText(EocKind kind)
        {
            // Only the preview kinds carry the word "preview", e.g. "Waiting for GBI 5 preview
            // signals…".
            return "Waiting for " + kind.MenuText + (kind.Preview ? " preview" : "") + " signals…";
        }

        public static string FiltersSummary(EocFilters filters)
        {
            // A null filter set counts as no limits, so the button falls back to its standing
            // hint.
            var count = filters == null ? 0 : filters.SetCount;
            switch (count)
            {
                case 0:
                    return FiltersHint;
                case 1:
                    return "1 limit set";
                default:
                    return count + " limits set";
            }
        }

        /// <summary>The saved file's title text: "RBI and GBI - " plus the
        /// name for a named window, "RBI and GBI" for an unnamed one.</summary>
        public static string FileNameFor(string windowName)
        {
            // A whitespace-only name counts as unnamed; e.g. " Tech " gives "RBI and GBI - Tech".
            return string.IsNullOrWhiteSpace(windowName) ? "RBI and GBI" : "RBI and GBI - " + windowName.Trim();
        }
    }
}
