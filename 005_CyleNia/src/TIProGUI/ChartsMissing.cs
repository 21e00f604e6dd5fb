using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The ids of the user's own server lists the charts write to. The heart on a chart keeps the
    /// symbol in "My Liked", the list the classic chart also keeps with id -1.
    /// </summary>
    public static class userDefinedList
    {
        public const int Liked = -1;
    }

    /// <summary>Small checks and formats the chart pieces call on strings, numbers and charts.</summary>
    public static class ChartsExtensions
    {
        /// <summary>Null and "" count as no value, the opposite of StringExtensions.HasValue.</summary>
        public static bool DoesNotHaveValue(this string value)
        {
            return !value.HasValue();
        }

        /// <summary>False for a null chart, so it can be called without a null check.</summary>
        public static bool HasSeries(this Chart chart)
        {
            return chart != null && chart.Series != null && chart.Series.Count > 0;
        }

        /// <summary>
        /// The value rounded to the given decimals, or null when it is no number at all (NaN or
        /// infinite), so a caller can drop a request made from a bad entry.
        /// </summary>
        public static double? ToValidDoubleValue(this double value, int decimals)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return null;
            return Math.Round(value, decimals);
        }

        /// <summary>
        /// A number in the unit its size calls for: 1234567 gives "1.23M", 12.5 gives "12.5".
        /// </summary>
        public static string ToFriendlyString(this double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return "";
            GuiEnvironment.DoubleFriendlyStringType type = GuiEnvironment.GetDoubleFriendlyStringType(value);
            return GuiEnvironment.ToFriendlyString(value, type,
                type == GuiEnvironment.DoubleFriendlyStringType.Units ? "0.####" : "0.##");
        }

        /// <summary>No value gives an empty text.</summary>
        public static string ToFriendlyString(this double? value)
        {
            return value.HasValue ? value.Value.ToFriendlyString() : "";
        }
    }

    /// <summary>Columns made from a class whose properties carry a ColumnInfo attribute.</summary>
    public static partial class RowDataHelper
    {
        /// <summary>
        /// One column per public property with a ColumnInfo attribute that is not ignored, in the
        /// order the class declares them. The property's name is the column's code and the key
        /// of its value in each row; the attribute gives the header, format, units, size hint,
        /// default visibility and colour bounds. formType names the window that shows them.
        /// </summary>
        public static List<ColumnInfo> GetColumnInfoFromClass(Type type, string formType)
        {
            var columns = new List<ColumnInfo>();
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var attribute = (ColumnInfoAttribute)Attribute.GetCustomAttribute(property, typeof(ColumnInfoAttribute));
                if (attribute == null || attribute.Ignore)
                    continue;
                columns.Add(new ColumnInfo
                {
                    InternalCode = property.Name,
                    WireName = property.Name,
                    Description = string.IsNullOrEmpty(attribute.DisplayName) ? property.Name : attribute.DisplayName,
                    Format = attribute.Format,
                    Units = attribute.Units,
                    SizeHint = attribute.SizeHint,
                    TextHeader = attribute.TextField,
                    DefaultVisible = attribute.DefaultVisible,
                    RealTimeUpdates = attribute.RealTimeUpdates,
                    MinForColor = Bound(attribute.MinForColor),
                    MidForColor = Bound(attribute.MidForColor),
                    MaxForColor = Bound(attribute.MaxForColor),
                });
            }
            return columns;
        }

        // The attribute marks an unset bound with positive infinity.
        private static double? Bound(double value)
        {
            return double.IsPositiveInfinity(value) ? (double?)null : value;
        }
    }

    /// <summary>The GUI-wide chart settings a new chart starts from, read from the CHARTS node of the global settings.</summary>
    public static class GuiSettings
    {
        /// <summary>Whether a new chart draws the prior day's close; on unless the settings say otherwise.</summary>
        public static bool SelectedDisplayPriorDayClose
        {
            get { return CyleNia.XML.XmlHelper.Property(CyleNia.XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "DISPLAY_PRIOR_DAY_CLOSE", true); }
        }
    }
}
