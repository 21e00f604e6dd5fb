using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// The row that keeps what the reader has dragged each alert column to.
    /// </summary>
    public static class AlertSavedColumnWidths
    {
        /// <summary>The row's name in the window's preference description.</summary>
        public const string Property = "COLUMN_WIDTHS";

        /// <summary>Wider than this is never saved and never applied.</summary>
        public const double Widest = 4000;

        /// <summary>One width usable in a grid and saveable on a description line — positive and no wider than Widest.</summary>
        private static bool IsUsable(double width)
        {
            // The NaN check is written out; NaN already fails both comparisons above.
            return width > 0 && width <= Widest && !double.IsNaN(width);
        }

        /// <summary>Widths written to a preference description line, "Column=Width", a semicolon between the columns — ordinal order by column name so the same widths write the same line twice.</summary>
        public static string Format(IReadOnlyDictionary<string, double> widths)
        {
            if (widths == null) return "";
            return string.Join(";",
                widths.Where(pair => !string.IsNullOrEmpty(pair.Key) && IsUsable(pair.Value))
                    .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                    .Select(pair => Uri.EscapeDataString(pair.Key) + "="
                        + Math.Round(pair.Value, 1).ToString("0.#", CultureInfo.InvariantCulture)));
        }

        /// <summary>The widths a description line's text holds — anything that is not a usable width is simply not one.</summary>
        public static Dictionary<string, double> Parse(string text)
        {
            Dictionary<string, double> widths = new Dictionary<string, double>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(text)) return widths;
            foreach (string entry in text.Split(';'))
            {
                // The last "=" is the divider, and a name cannot contain a bare one after
                // escaping.
                int equals = entry.LastIndexOf('=');
                // Zero means an empty name and -1 means no "=" at all; both entries are skipped.
                if (equals <= 0) continue;
                string name;
                try
                {
                    name = Uri.UnescapeDataString(entry.Substring(0, equals).Trim());
                }
                catch (UriFormatException)
                {
                    continue;
                }
                double width;
                if (name.Length > 0
                    && double.TryParse(entry.Substring(equals + 1).Trim(),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out width)
                    && IsUsable(width))
                {
                    // A name that appears twice keeps its last width.
                    widths[name] = width;
                }
            }
            return widths;
        }

        /// <summary>Saves the widths on a preference description — nothing when there is none to save.</summary>
        public static void Save(XmlNode description, IReadOnlyDictionary<string, double> widths)
        {
            string text = Format(widths);
            // An empty result writes nothing, so an earlier saved line stays as it was.
            if (text.Length > 0) XmlHelper.SetProperty(description, Property, text);
        }

        /// <summary>The widths a preference description last saved, or none when there is nothing to read.</summary>
        public static Dictionary<string, double> Load(XmlNode description)
        {
            return Parse(XmlHelper.Property(description, Property, ""));
        }
    }
}
