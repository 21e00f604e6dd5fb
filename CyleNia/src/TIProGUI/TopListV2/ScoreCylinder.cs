using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.XML;

namespace CyleNia.TIProGUI.TopListV2
{
    /// <summary>
    /// How the rows stand about Score Cylinder's threshold: the count on either side of
    /// it, at it, and with no number at all.
    /// </summary>
    public sealed class ScoreCylinderCount
    {
        /// <summary>Above, below, equal to it, and not scoreable.</summary>
        public int Above { get; set; }
        public int Below { get; set; }
        public int Equal { get; set; }
        public int NoNumber { get; set; }

        /// <summary>The rows that could be scored one way or the other.</summary>
        public int Total { get { return Above + Below; } }

        /// <summary>The share above it, NaN when nothing could be scored.</summary>
        public double PercentAbove
        {
            // Equal and NoNumber rows are left out of the share, so 3 above, 1 below and 5 equal
            // gives 75%.
            get { return Total == 0 ? double.NaN : (double)Above / Total * 100.0; }
        }

        /// <summary>The share below it, 100 less the share above it.</summary>
        public double PercentBelow
        {
            get { return Total == 0 ? double.NaN : 100.0 - PercentAbove; }
        }
    }

    /// <summary>
    /// The column, the threshold, and the tale they make over a set of rows. No Windows
    /// Forms, no colours, no storage: those are the dialog's and the glass's business.
    /// </summary>
    public static class ScoreCylinder
    {
        /// <summary>
        /// The fewest letters of a column's name ever shown. When even this does not fit the
        /// room left for it, the name goes.
        /// </summary>
        public const int NameLeastLetters = 3;

        /// <summary>
        /// The room the track always keeps before the name, the threshold and the summary
        /// give way.
        /// </summary>
        public const double TrackLeast = 90.0;

        /// <summary>
        /// The column the cylinder is told to score by, where it is on the list; otherwise
        /// the first number the list holds, and none where it holds no number at all.
        /// </summary>
        public static ColumnInfo Choose(IList<ColumnInfo> columns, string code)
        {
            List<ColumnInfo> numbers = TreemapSizing.SizeChoices(columns);
            if (numbers.Count == 0) return null;
            if (!string.IsNullOrEmpty(code))
            {
                ColumnInfo told = numbers.FirstOrDefault(c => c.InternalCode == code);
                if (told != null) return told;
            }
            return numbers[0];
        }

        /// <summary>
        /// The threshold when nothing is told one: the middle of five breaks, where there
        /// are exactly five; otherwise zero.
        /// </summary>
        public static double DefaultThreshold(IList<double> breaks)
        {
            // With exactly five breaks, the middle one (index 2) is the centre of the colour
            // scale.
            return breaks == null || breaks.Count != 5 ? 0.0 : breaks[2];
        }

        /// <summary>
        /// The breaks the colour filter has stored for a column, in the order stored;
        /// empty where the column has none.
        /// </summary>
        public static List<double> BreaksOf(XmlNode filterDefaultColors, string columnCode)
        {
            var breaks = new List<double>();
            if (filterDefaultColors == null || string.IsNullOrEmpty(columnCode))
                return breaks;
            // Only the first inner COLORS rule of the first group naming this column is read; its
            // element children give the breaks, and a bound without VALUE reads as 0.
            foreach (XmlNode group in filterDefaultColors.ChildNodes)
            {
                if (group.Name != "COLORS") continue;
                if (XmlHelper.Property(group, "COLUMN", "") != columnCode) continue;
                foreach (XmlNode rule in group.ChildNodes)
                {
                    if (rule.Name != "COLORS") continue;
                    foreach (XmlNode bound in rule.ChildNodes)
                        if (bound is XmlElement)
                            breaks.Add(XmlHelper.Property(bound, "VALUE", 0.0));
                    return breaks;
                }
            }
            return breaks;
        }

        /// <summary>
        /// How the rows stand about a threshold: above, below, at it, or with no number.
        /// </summary>
        public static ScoreCylinderCount Count(IEnumerable<double> values, double threshold)
        {
            var count = new ScoreCylinderCount();
            if (values == null) return count;
            foreach (double value in values)
            {
                // NaN is counted first because a comparison with NaN is always false and would
                // otherwise fall through to Equal.
                if (double.IsNaN(value)) count.NoNumber++;
                else if (value > threshold) count.Above++;
                else if (value < threshold) count.Below++;
                else count.Equal++;
            }
            return count;
        }

        /// <summary>
        /// The rows of the alerts, counted the way <see cref="Count(IEnumerable{double}, double)"/>
        /// counts numbers: each row by the number the cylinder's column holds on it, a row
        /// with no number on it counted as such, and nothing counted where there are no rows
        /// or no column.
        /// </summary>
        public static ScoreCylinderCount Count(IEnumerable<AlertRowV2> rows,
            ColumnInfo column, double threshold)
        {
            if (rows == null || column == null)
                return new ScoreCylinderCount();
            // Null rows are dropped rather than counted, while a row without a source counts as
            // NoNumber.
            return Count(rows.Where(r => r != null)
                .Select(r => r.Source == null
                    ? double.NaN : r.Source.GetAsDouble(column.WireName, double.NaN)),
                threshold);
        }

        /// <summary>
        /// Score Cylinder's threshold as text, as short as it is exactly.
        /// </summary>
        public static string ThresholdText(double threshold)
        {
            // Invariant culture keeps the stored and shown threshold stable across locales;
            // "0.########" drops trailing zeros, so 2.50 prints "2.5".
            return threshold.ToString("0.########", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The number a threshold's box holds. A blank box gives false and zero; a comma
        /// reads as the decimal point.
        /// </summary>
        public static bool TryParseThreshold(string text, out double threshold)
        {
            threshold = 0.0;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            // Any comma becomes a point, so a thousands separator such as "1,000" reads as 1.0.
            return double.TryParse(text.Trim().Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out threshold)
                && !double.IsNaN(threshold) && !double.IsInfinity(threshold);
        }

        /// <summary>
        /// Which edge a point is nearer, of the glass's two: the top for the upper half,
        /// the bottom otherwise, and the current edge where the glass has no height.
        /// </summary>
        public static ScoreCylinderEdge EdgeAt(double y, double height, ScoreCylinderEdge current)
        {
            // Without a usable height, the edge stays as it is instead of jumping on a meaningless
            // midpoint.
            if (double.IsNaN(y) || double.IsNaN(height) || height <= 0.0)
                return current;
            return y < height / 2.0 ? ScoreCylinderEdge.Top : ScoreCylinderEdge.Bottom;
        }

        /// <summary>
        /// The range's tale: the share on either side, rounded to the whole number.
        /// "Nothing to score" where there is nothing to count.
        /// </summary>
        public static string Summary(ScoreCylinderCount count)
        {
            if (count == null || count.Total == 0)
                return "Nothing to score";
            // The below share is taken as 100 minus the rounded above share, so the two always
            // total 100; rounding each on its own could give 101, for example 50.5 and 49.5.
            int above = (int)Math.Round(count.PercentAbove, MidpointRounding.AwayFromZero);
            return above + "% above  ·  " + (100 - above) + "% below";
        }

        /// <summary>
        /// One side of the split as a whole percent: above, rounded, and below as its
        /// remainder, so the two readings total a hundred. Blank where there is nothing
        /// to count.
        /// </summary>
        public static string PercentText(ScoreCylinderCount count, bool above)
        {
            if (count == null || count.Total == 0)
                return "";
            int read = (int)Math.Round(count.PercentAbove, MidpointRounding.AwayFromZero);
            return (above ? read : 100 - read).ToString(CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// The column's name as far as the room left for it allows: whole where it fits,
        /// else abbreviated, else cut short with an ellipsis down to
        /// <see cref="NameLeastLetters"/> letters, and null when even that does not fit.
        /// </summary>
        public static string FitName(string name, double room,
            Func<string, double> measure, Func<string, string> abbreviate)
        {
            if (string.IsNullOrEmpty(name))
                return name ?? "";
            if (measure(name) <= room)
                return name;
            // An abbreviator that returns blank is ignored, and the full name is cut instead.
            string shortName = abbreviate == null ? name : abbreviate(name);
            if (string.IsNullOrWhiteSpace(shortName))
                shortName = name;
            if (measure(shortName) <= room)
                return shortName;
            // Letters are dropped one at a time and trailing space is trimmed before the ellipsis;
            // below three letters the caller gets null and should show no name.
            for (int letters = shortName.Length - 1; letters >= NameLeastLetters; letters--)
            {
                string cut = shortName.Substring(0, letters).TrimEnd() + "…";
                if (measure(cut) <= room)
                    return cut;
            }
            return null;
        }

        /// <summary>
        /// Which of the name, the threshold and the summary fit, in that order, beside the
        /// track's least room. A width not yet known (zero, or none) counts as room for all
        /// of it.
        /// </summary>
        public static ScoreBarParts FitParts(
            double width, double reserved, double name, double threshold, double summary)
        {
            // While the width is unknown, everything is shown rather than nothing.
            if (double.IsNaN(width) || width <= 0.0)
                return ScoreBarParts.All;
            // The track's least room is kept back first, and each part is fitted in order; once
            // one does not fit, nothing after it is tried, so the summary never shows without the
            // threshold.
            double room = width - reserved - TrackLeast;
            ScoreBarParts parts = ScoreBarParts.None;
            if (name > room)
                return parts;
            parts |= ScoreBarParts.Name;
            room -= name;
            if (threshold > room)
                return parts;
            parts |= ScoreBarParts.Threshold;
            room -= threshold;
            if (summary <= room)
                parts |= ScoreBarParts.Summary;
            return parts;
        }

        /// <summary>
        /// The hover's tale for the whole glass: the summary, the numbers behind it, and
        /// what a click does.
        /// </summary>
        public static string TrackTip(string columnName, ScoreCylinderCount count, double threshold)
        {
            return Summary(count) + "\n" + Tip(columnName, count, threshold)
                + "\nClick to choose the column and the threshold. Right click for more";
        }

        /// <summary>
        /// The numbers behind a reading: the column, how the split falls out, and the
        /// threshold itself, so it can be read off without moving the cursor.
        /// </summary>
        public static string Tip(string columnName, ScoreCylinderCount count, double threshold)
        {
            count = count ?? new ScoreCylinderCount();
            string text = columnName
                + "\nAbove: " + count.Above
                + "\nBelow: " + count.Below
                + "\nTotal: " + count.Total
                + "\nThreshold: " + ThresholdText(threshold);
            if (count.Equal > 0) text += "\nAt the threshold: " + count.Equal;
            if (count.NoNumber > 0) text += "\nNo number: " + count.NoNumber;
            return text;
        }
    }

    /// <summary>
    /// The values Score Cylinder keeps between runs: whether it is shown, the column, the
    /// threshold, and which edge it stands on. Windows Forms, and the glass itself, are
    /// kept out of this file.
    /// </summary>
    public sealed class ScoreCylinderSettings
    {
        /// <summary>
        /// Storage keys in a view's description.
        /// </summary>
        public const string ShownKey = "SCORE_CYLINDER_SHOWN";
        public const string CodeKey = "SCORE_CYLINDER_CODE";
        public const string ThresholdKey = "SCORE_CYLINDER_THRESHOLD";
        public const string EdgeKey = "SCORE_CYLINDER_EDGE";

        /// <summary>
        /// Whether it is shown, what column it is told to score by, the threshold (none
        /// where it was never told one), and which edge it is standing on; by default it
        /// stands on the bottom.
        /// </summary>
        public bool Shown { get; set; }
        public string Column { get; set; }
        public double? Threshold { get; set; }
        public ScoreCylinderEdge Edge { get; set; }

        /// <summary>Its own copy, where the caller hands the copy to a dialog.</summary>
        public ScoreCylinderSettings Copy()
        {
            return new ScoreCylinderSettings
            {
                Shown = Shown, Column = Column, Threshold = Threshold, Edge = Edge,
            };
        }

        /// <summary>Whether a view keeping these has nothing left to set.</summary>
        public bool IsDefault
        {
            get
            {
                // Bottom is the default edge because an enum defaults to its zero value; IsDefault
                // and Save both assume Bottom is that value.
                return !Shown && string.IsNullOrEmpty(Column)
                    && !Threshold.HasValue && Edge == ScoreCylinderEdge.Bottom;
            }
        }

        /// <summary>
        /// Writes what differs from the default into a view's description; nothing at all
        /// when every setting is at its default. Shown is always written otherwise.
        /// </summary>
        public void Save(System.Xml.XmlNode description)
        {
            // A view at its defaults leaves no keys behind, keeping its description as it was.
            if (IsDefault)
                return;
            XmlHelper.SetProperty(description, ShownKey, Shown.ToString());
            if (!string.IsNullOrEmpty(Column))
                XmlHelper.SetProperty(description, CodeKey, Column);
            if (Threshold.HasValue)
                XmlHelper.SetProperty(description, ThresholdKey, Threshold.Value);
            if (Edge != ScoreCylinderEdge.Bottom)
                XmlHelper.SetProperty(description, EdgeKey, Edge.ToString());
        }

        /// <summary>What a view's description says.</summary>
        public static ScoreCylinderSettings Load(System.Xml.XmlNode description)
        {
            var settings = new ScoreCylinderSettings
            {
                Shown = XmlHelper.Property(description, ShownKey, false),
            };
            string code = XmlHelper.Property(description, CodeKey, "");
            if (!string.IsNullOrEmpty(code))
                settings.Column = code;
            // A missing key gives Threshold no value, so a view never told a threshold stays so
            // across a save and load.
            settings.Threshold = XmlHelper.PropertyDouble(description, ThresholdKey);
            string edge = XmlHelper.Property(description, EdgeKey, "");
            // IsDefined is checked first so that an unknown edge name leaves the default rather
            // than making Enum.Parse throw.
            if (!string.IsNullOrEmpty(edge) && Enum.IsDefined(typeof(ScoreCylinderEdge), edge))
                settings.Edge = (ScoreCylinderEdge)Enum.Parse(typeof(ScoreCylinderEdge), edge);
            return settings;
        }
    }
}
