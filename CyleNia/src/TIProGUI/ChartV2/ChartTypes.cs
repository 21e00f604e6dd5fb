using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ChartV2
{
    public static class ChartKinds
    {
        public static readonly ChartKind[] All = { ChartKind.Candles, ChartKind.Bars, ChartKind.Line, ChartKind.Area };

        public static string Label(ChartKind kind)
        {
            switch (kind)
            {
                case ChartKind.Bars: return "Bars";
                case ChartKind.Line: return "Line";
                case ChartKind.Area: return "Area";
                default: return "Candles";
            }
        }

        public static string Tip(ChartKind kind)
        {
            switch (kind)
            {
                case ChartKind.Bars: return "OHLC bars: a tick to the left for the open, one to the right for the close";
                case ChartKind.Line: return "A line through the closing prices";
                case ChartKind.Area: return "A line through the closing prices, shaded below";
                default: return "Candlesticks";
            }
        }

        /// <summary>The persisted form; anything unknown is Candles.</summary>
        public static ChartKind Parse(string text)
        {
            ChartKind kind;
            // IsDefined rejects numbers Enum.TryParse accepts but the enum lacks, such as "17".
            // Null becomes "" and so Candles.
            if (!Enum.TryParse(text ?? "", out kind) || !Enum.IsDefined(typeof(ChartKind), kind))
            {
                return ChartKind.Candles;
            }
            return kind;
        }

        /// <summary>Line and area show the closing prices alone.</summary>
        public static bool FollowsCloses(ChartKind kind)
        {
            return kind == ChartKind.Line || kind == ChartKind.Area;
        }
    }

    /// <summary>
    /// How the chart's own candles are drawn: the kind of chart, whether the up bodies
    /// are filled or hollow, and one colour each for up and down for the body and its
    /// outline, plus the chart's background, grid and text colours. A missing colour
    /// means the theme's own.
    /// </summary>
    public sealed class CandleStyle
    {
        public ChartKind Kind;
        /// <summary>Whether the upward candles are drawn hollow rather than filled.</summary>
        public bool HollowUp;
        /// <summary>The width of every drawn line, at most <see cref="MaxLineWeight" />. Zero means usual.</summary>
        public int LineWeight;

        public static int UsualWeight(ChartKind kind)
        {
            // Line and area draw one thin line, so they default to width 2; candles and bars to 1.
            return ChartKinds.FollowsCloses(kind) ? 2 : 1;
        }

        /// <summary>A drawn line's width: the style's own weight when set, else the usual one.</summary>
        public double PenWidth(double usual)
        {
            // A saved weight above the maximum is capped when drawn, for example 9 draws at 5.
            return LineWeight > 0 ? Math.Min(LineWeight, MaxLineWeight) : usual;
        }

        /// <summary>The body's outline, default true.</summary>
        public bool BodyOutline = true;
        /// <summary>Shows the chart three-dimensionally.</summary>
        public bool Chart3D;
        public const int MaxLineWeight = 5;
        /// <summary>A #rrggbb colour, or null for the theme's own.</summary>
        public string UpBodyColor, DownBodyColor, UpOutlineColor, DownOutlineColor;
        /// <summary>#rrggbb colours for the chart's own background, gridlines and labels, or null for the theme's own.</summary>
        public string BackgroundColor, GridColor, TextColor;

        /// <summary>Whether any of the three is set.</summary>
        public bool HasChartColors { get { return BackgroundColor != null || GridColor != null || TextColor != null; } }

        public CandleStyle Clone()
        {
            // A shallow copy, which is enough because every field is a value or an immutable
            // string.
            return (CandleStyle)MemberwiseClone();
        }

        /// <summary>
        /// A copy with every colour cleared, so the chart follows the theme's own.
        /// </summary>
        public CandleStyle WithoutColors()
        {
            CandleStyle clone = Clone();
            clone.UpBodyColor = clone.DownBodyColor = clone.UpOutlineColor = clone.DownOutlineColor = null;
            clone.BackgroundColor = clone.GridColor = clone.TextColor = null;
            return clone;
        }

        /// <summary>
        /// The same, applied to the saved text of a style. Null and empty pass through.
        /// </summary>
        public static string WithoutColors(string saved)
        {
            // Load always brings the text to the current form, so the result may differ from the
            // input in more than its colours.
            return string.IsNullOrEmpty(saved) ? saved : Load(saved).WithoutColors().Save();
        }

        public bool SameAs(CandleStyle other)
        {
            return other != null &&
                   Kind == other.Kind &&
                   Chart3D == other.Chart3D &&
                   LineWeight == other.LineWeight &&
                   BodyOutline == other.BodyOutline &&
                   HollowUp == other.HollowUp &&
                   UpBodyColor == other.UpBodyColor && DownBodyColor == other.DownBodyColor &&
                   UpOutlineColor == other.UpOutlineColor && DownOutlineColor == other.DownOutlineColor &&
                   BackgroundColor == other.BackgroundColor && GridColor == other.GridColor &&
                   TextColor == other.TextColor;
        }

        /// <summary>
        /// The body and its outline for one direction, with the theme's own as the
        /// default, the outline defaulting to a darker version of the body.
        /// </summary>
        public void Resolve(bool up, Brush themeColor, bool lightTheme,
            out Brush body, out Brush outline)
        {
            string bodyText = up ? UpBodyColor : DownBodyColor;
            string outlineText = up ? UpOutlineColor : DownOutlineColor;
            Color fillColor = bodyText != null
                ? Parse(bodyText, ChartTheme.ColorOf(themeColor))
                : ChartTheme.ColorOf(themeColor);
            Color outlineColor = outlineText != null
                ? Parse(outlineText, fillColor)
                : Shade(fillColor, 0.62);
            body = Frozen(fillColor);
            outline = Frozen(outlineColor);
        }

        /// <summary>A colour blended towards white by a share of the way.</summary>
        public static Color Tint(Color c, double amount)
        {
            return Color.FromArgb(c.A,
                (byte)Math.Round(c.R + (255 - c.R) * amount),
                (byte)Math.Round(c.G + (255 - c.G) * amount),
                (byte)Math.Round(c.B + (255 - c.B) * amount));
        }

        public static Color Shade(Color c, double factor)
        {
            // A factor above 1 can go past 255 and wrap round when cast to byte.
            return Color.FromArgb(c.A,
                (byte)Math.Round(c.R * factor),
                (byte)Math.Round(c.G * factor),
                (byte)Math.Round(c.B * factor));
        }

        /// <summary>#RRGGBB, upper case.</summary>
        public static string ToHex(Color c)
        {
            return "#" + c.R.ToString("X2", CultureInfo.InvariantCulture) +
                         c.G.ToString("X2", CultureInfo.InvariantCulture) +
                         c.B.ToString("X2", CultureInfo.InvariantCulture);
        }

        // Any form WPF converts (#RGB, #AARRGGBB, #RRGGBB, a name); a malformed one is the fallback.
        public static Color Parse(string hex, Color fallback)
        {
            try
            {
                return (Color)ColorConverter.ConvertFromString(hex);
            }
            catch (FormatException)
            {
                return fallback;
            }
        }

        private static Brush Frozen(Color c)
        {
            SolidColorBrush brush = new SolidColorBrush(c);
            // Frozen brushes can be shared and read from other threads.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The style as its one-line wire form: "outline|hollowUp|upBody|downBody|upOutline|downOutline"
        /// then "kind" where not Candles, then "background|grid|text" where any chart colour is set,
        /// then "3D|lineWeight" only when they are set, so a chart that has never used either
        /// saves to the shorter form.
        /// </summary>
        public string Save()
        {
            string core = (BodyOutline ? "1" : "0") + "|" + (HollowUp ? "1" : "0") + "|" +
                          UpBodyColor + "|" + DownBodyColor + "|" + UpOutlineColor + "|" + DownOutlineColor;
            // Only the short form applies when no extra field is set; a non-Candles kind then
            // takes the seventh field alone.
            if (!HasChartColors && !Chart3D && LineWeight <= 0)
            {
                return Kind == ChartKind.Candles ? core : core + "|" + Kind;
            }
            return core + "|" + (Kind == ChartKind.Candles ? "" : Kind.ToString()) + "|" +
                   BackgroundColor + "|" + GridColor + "|" + TextColor +
                   ((Chart3D || LineWeight > 0 ? "|" + (Chart3D ? "3D" : "") : "") + (LineWeight > 0 ? "|" + LineWeight : ""));
        }

        /// <summary>Reads a string Save made, including the shorter forms where the rest is absent.</summary>
        public static CandleStyle Load(string text)
        {
            CandleStyle style = new CandleStyle();
            if (string.IsNullOrEmpty(text))
            {
                return style;
            }
            string[] parts = text.Split('|');
            // Text with fewer than two fields gives a default style rather than a partial one.
            if (parts.Length < 2)
            {
                return style;
            }
            style.BodyOutline = parts[0] == "1";
            style.HollowUp = parts[1] == "1";
            style.UpBodyColor = Part(parts, 2);
            style.DownBodyColor = Part(parts, 3);
            style.UpOutlineColor = Part(parts, 4);
            style.DownOutlineColor = Part(parts, 5);
            style.Kind = ChartKinds.Parse(Part(parts, 6));
            style.BackgroundColor = Part(parts, 7);
            style.GridColor = Part(parts, 8);
            style.TextColor = Part(parts, 9);
            // After the chart's own three colours, so older fields keep their places.
            style.Chart3D = Part(parts, 10) == "3D";
            int weight;
            if (int.TryParse(Part(parts, 11) ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out weight))
            {
                // A saved weight is clamped to 0 to 5 when read, so -3 reads as 0.
                style.LineWeight = Math.Max(0, Math.Min(MaxLineWeight, weight));
            }
            return style;
        }

        private static string Part(string[] parts, int index)
        {
            // An empty field and a missing one both read as null, which means "the theme's own"
            // for colours.
            return index < parts.Length && parts[index].Length > 0 ? parts[index] : null;
        }
    }

    /// <summary>
    /// The change over the visible range: how far the last visible candle's close has
    /// moved from the first visible candle's close, how long apart the two candles are,
    /// and the two candles themselves.
    /// </summary>
    public sealed class ChartChange
    {
        public double Percent;
        public bool Positive;
        public string PercentText;
        public string SpanText;
        public ChartBar First;
        public ChartBar Last;
    }

    /// <summary>
    /// A marker pinned to a price across the plot.
    /// </summary>
    public sealed class PriceMarker
    {
        public string Id;
        /// <summary>#rrggbb.</summary>
        public string Color = "#4072E8";
        public double Price;
        /// <summary>Null for a marker without a tooltip.</summary>
        public string Tooltip;
        public bool Draggable = true;
    }

    /// <summary>What the chart's canvas menu is offered after a right-click.</summary>
    public sealed class ChartContextMenuArgs
    {
        /// <summary>View coordinates, where the click landed.</summary>
        public Point Location;
        public double Price;
        /// <summary>False when the click was off the candles.</summary>
        public bool OnPlot = true;
        /// <summary>The click's time over the plot.</summary>
        public double TimeT;
        /// <summary>The marker under the click, if any, so its own menu can remove or copy it.</summary>
        public PriceMarker Marker;
        /// <summary>The free drawing under the click, if any, so its own menu can remove or copy it.</summary>
        public Guid? DrawingId;
    }

    public static class ChartChangeCalculator
    {
        /// <summary>
        /// <paramref name="slots" /> is the slots of <paramref name="bars" />, ascending; the
        /// bar for a slot is found among them, not assumed to be the slot's ordinal.
        /// </summary>
        public static ChartChange Compute(
            IList<ChartBar> bars,
            long[] slots,
            double firstVisibleSlot,
            double lastVisibleSlot,
            SlotAxis axis,
            bool tradingDays = true)
        {
            // A change needs two bars, so one bar or none gives null.
            if (bars.Count < 2)
            {
                return null;
            }
            // A bar counts as visible only when more than half of it shows: a first slot of 3.6
            // rounds to 4.
            int firstIndex = LowerBound(slots, (long)Math.Floor(firstVisibleSlot + 0.5));
            int lastIndex = LowerBound(slots, (long)Math.Floor(lastVisibleSlot));
            // The last visible bar is the last one whose slot is at or before the right edge. With
            // slots {2,5,9} and an edge of 7, the bound lands on 9, so the 5 is used.
            if (lastIndex >= slots.Length || slots[lastIndex] > lastVisibleSlot)
            {
                lastIndex--;
            }
            // Null when the range holds fewer than two bars.
            if (firstIndex >= bars.Count || lastIndex < 0 || lastIndex <= firstIndex)
            {
                return null;
            }
            ChartBar first = bars[firstIndex];
            ChartBar last = bars[lastIndex];
            // A close that is zero or negative cannot be a base for a percentage.
            if (first.Close <= 0.0 || double.IsNaN(first.Close) || double.IsNaN(last.Close))
            {
                return null;
            }
            double percent = (last.Close - first.Close) / first.Close * 100.0;
            return new ChartChange
            {
                Percent = percent,
                Positive = last.Close >= first.Close,
                PercentText = PercentText(percent),
                // Without trading days the span is measured as on a 24 hour timeframe.
                SpanText = SpanText(first.TimeT, last.TimeT, slots[firstIndex], slots[lastIndex],
                    tradingDays ? axis.Minutes : 1440),
                First = first,
                Last = last
            };
        }

        public static string PercentText(double percent)
        {
            // Changes within ±0.005% get no sign, so a result that rounds to 0.00% shows as
            // "0.00%" without "+" or "-".
            return (percent > 0.005 ? "+" : percent < -0.005 ? "-" : "")
                   + Math.Abs(percent).ToString("N2", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// "In n[+] unit[s]" for the span between two bars, in the largest unit the span
        /// reaches, with a plus when it is not a whole number of them. Two timeframes
        /// count their own slots instead of the clock.
        /// </summary>
        public static string SpanText(long firstTimeT, long lastTimeT, long firstSlot, long lastSlot, int timeframeMinutes)
        {
            // Under a minute apart on a sub-minute timeframe, the span is told in seconds.
            if (timeframeMinutes < 0 && lastTimeT - firstTimeT < 60L)
            {
                return "In " + (lastTimeT - firstTimeT).ToString(CultureInfo.InvariantCulture)
                       + (lastTimeT - firstTimeT == 1 ? " second" : " seconds");
            }
            double ms = (lastTimeT - firstTimeT) * 1000.0;
            double minutes = Round2(ms / 60000.0);
            double hours = Round2(ms / 3600000.0);
            double days = Round2(ms / 86400000.0);
            // A month is taken as 30 days and a year as 365.
            double months = Round2(ms / 2592000000.0);
            double years = Round2(ms / 31536000000.0);
            // These timeframes count their own slots: one bar's span is one slot, not zero.
            if (timeframeMinutes == 0)
            {
                // On the daily timeframe (0) the span counts trading days: bars in slots 10 and 14
                // give 5 days, whatever the calendar says.
                days = lastSlot - firstSlot + 1;
            }
            else if (timeframeMinutes == 1)
            {
                // On the one-minute timeframe, two bars in adjacent slots make 2 minutes.
                minutes = lastSlot - firstSlot + 1;
            }

            if (minutes < 60.0)
            {
                return In(minutes, "minute", true);
            }
            if (hours < 24.0)
            {
                // On the hourly timeframe a partial hour gets no '+'.
                return In(hours, "hour", timeframeMinutes != 60);
            }
            if (days < 30.0)
            {
                // Where the slots are the days, the count is the amount itself, without a '+'.
                return In(days, "day", timeframeMinutes != 0);
            }
            if (months < 12.0)
            {
                return In(months, "month", true);
            }
            return In(years, "year", true);
        }

        private static string In(double amount, string unit, bool plusWhenPartial)
        {
            double whole = Math.Floor(amount);
            // Only a whole part above 1 is plural, so 1.5 reads as "In 1+ minute".
            string plural = whole > 1
                ? unit + "s"
                : unit;
            if (amount == whole)
            {
                return "In " + whole.ToString("0", CultureInfo.InvariantCulture) + " " + plural;
            }
            return "In " + whole.ToString("0", CultureInfo.InvariantCulture)
                   + (plusWhenPartial ? "+" : "") + " " + plural;
        }

        // Two decimals, so a value a hair under a whole unit is read as that unit.
        private static double Round2(double v)
        {
            return Math.Round(v, 2);
        }

        /// <summary>The first index at or after which sorted[index] is at least as large as value.</summary>
        private static int LowerBound(long[] sorted, long value)
        {
            int lo = 0, hi = sorted.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (sorted[mid] < value)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }
            return lo;
        }
    }

    /// <summary>
    /// Finds the price marker whose line is nearest to a press, within
    /// <see cref="Tolerance" /> pixels.
    /// </summary>
    public static class MarkerHitTest
    {
        public const double Tolerance = 6.0;

        /// <summary>The nearest line to the press, or null when no line is within reach.</summary>
        public static PriceMarker Find(IList<PriceMarker> markers, ChartViewport view, double y, double tolerance = Tolerance)
        {
            PriceMarker hit = null;
            // The small extra lets a line exactly at the tolerance still count despite rounding.
            double best = tolerance + 1e-9;
            if (markers == null)
            {
                return null;
            }
            foreach (PriceMarker line in markers)
            {
                double distance = Math.Abs(view.PriceToY(line.Price) - y);
                // On a tie the later marker wins, the one drawn above the earlier.
                if (distance <= best)
                {
                    hit = line;
                    best = distance;
                }
            }
            return hit;
        }
    }
}
