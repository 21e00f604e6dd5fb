using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.TopListV2
{
    /// <summary>
    /// The pure half of Dot Plot: which column goes across and which goes up, what
    /// sizes, shades and ranges the dots, what the ends of an axis read as, and the note
    /// that says what was left out. No drawing, no Windows Forms.
    /// </summary>
    public static class ScatterSizing
    {
        /// <summary>Relative Volume's code, the column preferred across.</summary>
        public const string RelativeVolumeCode = "RV";

        /// <summary>
        /// Whether a column's own scale is the rule, as for Position %, whatever the
        /// data's range. The name is of the rule, not of the field; see
        /// <see cref="AlertV2.PositionInRange"/>.
        /// </summary>
        public static bool IsFixedHundred(ColumnInfo column)
        {
            return AlertV2.PositionInRange.Is(column);
        }

        /// <summary>
        /// What a column is called, '' when there isn't one.
        /// </summary>
        static string NameOf(ColumnInfo column)
        {
            try { return column?.Description ?? "" ; }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// The two columns to plot, and whether either chosen one is missing from the
        /// list. A chosen name that does not match is reported, never quietly replaced.
        /// What is not chosen is filled by default: Relative Volume across, a position
        /// column up (one named for the day first), and otherwise any other number column.
        /// </summary>
        public static void ChooseAxes(IList<ColumnInfo> columns, string chosenX, string chosenY,
            out ColumnInfo x, out ColumnInfo y, out bool xMissing, out bool yMissing)
        {
            List<ColumnInfo> choices = TreemapSizing.SizeChoices(columns);
            x = string.IsNullOrEmpty(chosenX)
                ? null
                : choices.FirstOrDefault(c => c.InternalCode == chosenX);
            y = string.IsNullOrEmpty(chosenY)
                ? null
                : choices.FirstOrDefault(c => c.InternalCode == chosenY);
            // A name was given but nothing matched, so the axis stays null and the default passes
            // below leave it alone, so the miss gets reported.
            xMissing = !string.IsNullOrEmpty(chosenX) && x == null;
            yMissing = !string.IsNullOrEmpty(chosenY) && y == null;
            // The Y column is not settled yet, so this pass can only keep Relative Volume off a Y
            // that was chosen by name; a defaulted Y is chosen next and avoids this X.
            if (x == null && !xMissing)
            {
                ColumnInfo other = y;
                x = choices.FirstOrDefault(c =>
                    c.InternalCode == RelativeVolumeCode && c != other);
            }
            // Only columns on their own fixed scale qualify here, with one whose name holds "Day"
            // taken first; with none of them, Y falls through to the plain fallback below.
            if (y == null && !yMissing)
            {
                ColumnInfo other = x;
                List<ColumnInfo> numbers = choices
                    .Where(c => c != other && IsFixedHundred(c)).ToList();
                y = numbers.FirstOrDefault(c =>
                        NameOf(c).IndexOf("Day", StringComparison.OrdinalIgnoreCase) >= 0)
                    ?? numbers.FirstOrDefault();
            }
            // Second pass for X: no Relative Volume column was found, so X takes the first number
            // column that is not already Y.
            if (x == null && !xMissing)
            {
                ColumnInfo other = y;
                x = choices.FirstOrDefault(c => c != other);
            }
            // With a single number column, X takes it and Y stays null, which Build reports as too
            // few columns.
            if (y == null && !yMissing)
            {
                ColumnInfo other = x;
                y = choices.FirstOrDefault(c => c != other);
            }
        }

        /// <summary>
        /// Whether the bigger the size the higher it landed, for the numbers this list
        /// holds: this screen's own sort on the size column when that is what decides, the
        /// stream's order otherwise.
        /// </summary>
        public static bool BiggestIsHigh(string sizeCode, string clientSortCode,
            bool clientDescending, string serverSortCode, bool serverStrongestIsHigh)
        {
            // With no size column the answer does not matter, so the default direction is
            // returned.
            if (string.IsNullOrEmpty(sizeCode))
                return true;
            // The screen's own sort overrides the stream's order, and when it is on some other
            // column the size says nothing about height, so bigger counts as higher.
            if (!string.IsNullOrEmpty(clientSortCode))
                return (sizeCode == clientSortCode) ? clientDescending : true;
            return (sizeCode == serverSortCode) ? serverStrongestIsHigh : true;
        }

        /// <summary>
        /// One point per symbol the screen is showing, in the order it is showing them,
        /// with an X and a Y that are the symbol's real numbers or NaN when it has none.
        /// The size is as for Treemap, because it is the same <see cref="TreemapEntry"/>
        /// each point wraps; the colour is what <paramref name="shade"/> gives for the
        /// colour column's value, where it gives one.
        /// </summary>
        public static ScatterData Build(IReadOnlyList<AlertRowV2> rows,
            IList<ColumnInfo> columns, ColumnInfo sizeBy, ColumnInfo colorBy, bool strongestIsHigh,
            bool biggestIsHigh, string chosenX, string chosenY, ScatterShade shade)
        {
            var data = new ScatterData { ColorColumn = colorBy };
            ColumnInfo x, y;
            bool xMissing, yMissing;
            ChooseAxes(columns, chosenX, chosenY, out x, out y, out xMissing, out yMissing);
            data.XColumn = x;
            data.YColumn = y;
            // Only one message is given: when both chosen columns are missing, X is the one named.
            if (xMissing || yMissing)
            {
                data.Problem = "The " + (xMissing ? "X" : "Y") + " column you chose, "
                    + (xMissing ? chosenX : chosenY)
                    + ", is not on this list. Add it to the list, or choose another.";
                return data;
            }
            // Reached only when nothing was chosen and the list holds fewer than two number
            // columns.
            if (x == null || y == null)
            {
                data.Problem = "A scatter needs two columns that hold numbers; this list has "
                    + TreemapSizing.SizeChoices(columns).Count + ".";
                return data;
            }
            foreach (TreemapEntry entry in TreemapSizing.Entries(rows, columns, sizeBy,
                colorBy, strongestIsHigh))
            {
                RowData row = entry.Row?.Source;
                var point = new ScatterPoint
                {
                    Entry = entry,
                    X = row == null ? double.NaN : row.GetAsDouble(x.WireName, double.NaN),
                    Y = row == null ? double.NaN : row.GetAsDouble(y.WireName, double.NaN)
                };
                double colorValue;
                Color back, fore;
                // A point keeps its default colours and a NaN colour value unless the row has a
                // parsable number and the shade gives colours for it.
                if (shade != null && colorBy != null && row != null
                    && ServerFormats.TryParse(row.GetAsString(colorBy.WireName, ""), out colorValue)
                    && shade(colorBy, colorValue, out back, out fore))
                {
                    point.Back = back;
                    point.Fore = fore;
                    point.ColorValue = colorValue;
                }
                data.Points.Add(point);
            }
            double[] xs = data.Points.Select(p => p.X).ToArray();
            double[] ys = data.Points.Select(p => p.Y).ToArray();
            double xLow, xHigh, yLow, yHigh;
            ScaleOf(x, xs, out xLow, out xHigh);
            ScaleOf(y, ys, out yLow, out yHigh);
            data.XLow = xLow; data.XHigh = xHigh;
            data.YLow = yLow; data.YHigh = yHigh;
            // These flags put the '<' and '+' on the axis ends; they can only be set for a column
            // with data-based scaling when values fall outside the trimmed range, or for a fixed
            // 0-100 column with values past 0 or 100.
            data.XBeyondLow = xs.Any(v => !double.IsNaN(v) && v < xLow);
            data.XBeyondHigh = xs.Any(v => !double.IsNaN(v) && v > xHigh);
            data.YBeyondLow = ys.Any(v => !double.IsNaN(v) && v < yLow);
            data.YBeyondHigh = ys.Any(v => !double.IsNaN(v) && v > yHigh);
            data.BiggestIsHigh = biggestIsHigh;
            var colors = data.Points.Select(p => p.ColorValue).Where(v => !double.IsNaN(v)).ToList();
            // The colour scale is set only when at least one point was coloured, and ColorKey
            // reads ColorAt being null as the sign to fall back to the up/down wording.
            if (colors.Count > 0)
            {
                data.ColorMin = colors.Min();
                data.ColorMax = colors.Max();
                // The lambda captures shade; it is non-null here because a coloured point exists
                // only when shade was non-null.
                data.ColorAt = value =>
                {
                    Color painted, text;
                    return shade(colorBy, value, out painted, out text)
                        ? painted
                        : (Color?)null;
                };
            }
            data.Xs = xs.Select(v => ScatterLayout.Fraction(v, xLow, xHigh)).ToArray();
            data.Ys = ys.Select(v => ScatterLayout.Fraction(v, yLow, yHigh)).ToArray();
            data.XMedian = ScatterLayout.Fraction(ScatterLayout.Median(xs), xLow, xHigh);
            data.YMedian = ScatterLayout.Fraction(ScatterLayout.Median(ys), yLow, yHigh);
            data.Weights = ScatterLayout.Weights(
                data.Points.Select(p => p.Entry.Size).ToList(), biggestIsHigh);
            return data;
        }

        /// <summary>
        /// What an axis is worth between, for this column: 0 to 100 for a column whose
        /// own scale is the rule, the data's range otherwise, and 0 to 1 where the data
        /// has no range to give.
        /// </summary>
        static void ScaleOf(ColumnInfo column, double[] values, out double low, out double high)
        {
            if (IsFixedHundred(column))
            {
                low = 0; high = 100;
                return;
            }
            // The 1.5 is passed through to ScatterLayout.Range; when it finds no range (no
            // numbers, say), 0 to 1 keeps later Fraction calls from dividing by a zero span.
            if (!ScatterLayout.Range(values, out low, out high, 1.5))
            {
                low = 0; high = 1;
            }
        }

        /// <summary>
        /// What is shown about one symbol: the size and the colour it is sized and
        /// coloured by, exactly as Treemap's hover shows them, with its place on both
        /// axes where it has one, as the stream wrote it, in its column's own format.
        /// </summary>
        public static string Details(ScatterPoint point, string sizeName, string colorName,
            string xName, string yName, string xValue, string yValue,
            IFormatProvider culture = null)
        {
            string sized = TreemapSizing.Details(point.Entry, sizeName, culture, colorName);
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(xValue))
                parts.Add((string.IsNullOrEmpty(xName) ? "" : xName + " ") + xValue);
            if (!string.IsNullOrEmpty(yValue))
                parts.Add((string.IsNullOrEmpty(yName) ? "" : yName + " ") + yValue);
            if (parts.Count == 0)
                return sized;
            // The axis values go after the first "  ·  " segment, so they sit right after the name
            // part of Treemap's text and before whatever follows it.
            int split = sized.IndexOf("  ·  ", StringComparison.Ordinal);
            return split < 0
                ? sized + "  ·  " + string.Join("  ·  ", parts)
                : sized.Substring(0, split) + "  ·  " + string.Join("  ·  ", parts) + sized.Substring(split);
        }

        /// <summary>
        /// A number shortened the way a chart shortens one, to three significant digits:
        /// 36,336,564 is "36.3M", 540 is "540", 62.4 is "62.4"; no digits behind the
        /// comma at all when there is nothing to say with them.
        /// </summary>
        public static string Short(double value, IFormatProvider culture = null)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return "";
            if (value == 0)
                return "0";
            culture = culture ?? CultureInfo.CurrentCulture;
            // The exponent's of the number before this rounding: a rounding can carry
            // 999,995 up into a thousand, and the M is decided by where the number
            // has brought itself to, not by where it was first found.
            double scale = Math.Pow(10, 2 - Math.Floor(Math.Log10(Math.Abs(value))));
            double rounded = Math.Round(value * scale, MidpointRounding.AwayFromZero) / scale;
            double[] steps = { 1e9, 1e6, 1e3 };
            string[] letters = { "B", "M", "K" };
            // Testing the rounded value lets 999,995 (rounded to 1,000,000) read "1M" rather than
            // "1000K".
            for (int step = 0; step < steps.Length; step++)
                if (Math.Abs(rounded) >= steps[step])
                    return (rounded / steps[step]).ToString("0.##", culture) + letters[step];
            return rounded.ToString("0.########", culture);
        }

        /// <summary>
        /// a and b printed at the ends of an axis, with a '+' where there is something
        /// beyond the high end and a '&lt;' where there is something beyond the low end.
        /// </summary>
        public static string AxisEnds(double low, double high, bool beyondLow, bool beyondHigh,
            IFormatProvider culture = null)
        {
            if (double.IsNaN(low) || double.IsNaN(high))
                return "";
            return (beyondLow ? "<" : "") + Short(low, culture) + " to " + Short(high, culture)
                + (beyondHigh ? "+" : "");
        }

        /// <summary>
        /// The key's reading order, as Scorecard's key. Empty when there is nothing to
        /// read.
        /// </summary>
        public static List<string> KeyParts(ScatterData data, IFormatProvider culture = null)
        {
            var parts = new List<string>();
            if (data == null || data.Problem != null)
                return parts;
            string across = AxisEnds(data.XLow, data.XHigh, data.XBeyondLow, data.XBeyondHigh, culture);
            string up = AxisEnds(data.YLow, data.YHigh, data.YBeyondLow, data.YBeyondHigh, culture);
            parts.Add("Across: " + data.XName + (across.Length > 0 ? "  " + across : ""));
            parts.Add("Up: " + data.YName + (up.Length > 0 ? "  " + up : ""));
            parts.Add("Dashed: the median");
            if (!string.IsNullOrEmpty(data.SizeName))
                parts.Add("Box size: " + data.SizeName + (data.BiggestIsHigh
                    ? " (higher is bigger)" : " (lower is bigger)"));
            return parts;
        }

        /// <summary>
        /// What the colouring has to say beyond the key's other lines.
        /// </summary>
        public static string ColorKey(ScatterData data)
        {
            if (data == null || data.Problem != null)
                return "";
            if (data.ColorAt != null && !string.IsNullOrEmpty(data.ColorName))
                return "Color: " + data.ColorName;
            return "Boxes: green when up, red when down";
        }

        /// <summary>
        /// The column the hover's click names has been picked and what do the two
        /// choices become. Where the other axis already shows that column, the two axes
        /// swap.
        /// </summary>
        public static void PickAxis(bool across, string code, string effectiveX, string effectiveY,
            string chosenX, string chosenY, out string newX, out string newY)
        {
            // The column this axis showed before the pick, taken from what is displayed first and
            // what was chosen otherwise, so a swap hands over the visible column.
            string kept = across ? effectiveX ?? chosenX : effectiveY ?? chosenY;
            string other = across ? effectiveY : effectiveX;
            newX = chosenX;
            newY = chosenY;
            if (across) newX = code; else newY = code;
            // Without the swap both axes would show the same column.
            if (!string.IsNullOrEmpty(other) && other == code)
            {
                // The other axis takes the column this one showed before.
                if (across) newY = kept; else newX = kept;
            }
        }

        /// <summary>
        /// The note for what was left out: how many are shown, how many more did not
        /// fit, how many have no number to place by, and, where the screen has listed
        /// more than 25, that only the top 25 are shown.
        /// </summary>
        public static string Note(int shown, int notShown, int noPosition, int listed)
        {
            var parts = new List<string> { shown == 1 ? "1 symbol" : shown + " symbols" };
            if (notShown > 0)
                parts.Add(notShown + " more not shown · no room for "
                    + (notShown == 1 ? "its box" : "their boxes"));
            if (noPosition > 0)
                parts.Add(noPosition + (noPosition == 1 ? " has" : " have")
                    + " no number to place by");
            // The 25 is only named in the note; how many are plotted is decided elsewhere.
            if (listed > 25)
                parts.Add("top " + 25 + " of " + listed);
            return string.Join(" · ", parts);
        }
    }
}
