using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.ChartV2
{
    //  The saved settings of one mini chart. This class turns them into
    //  a string and back.
    //
    //  Placement is stored as fractions of the free space rather than
    //  as x and y pixels, so a chart comes back in the same relative
    //  place on another window size. X is from the left edge of the
    //  free band, Y from the top.
    public sealed class PipState
    {
        /// <summary>
        /// All fields are value types, so Clone's MemberwiseClone gives a fully independent copy.
        /// </summary>
        public bool Visible = true;
        public bool Expanded = true;
        public PipRange Range = PipRange.SixMonths;
        public ChartKind Kind = ChartKind.Area;
        public double X;
        //  How far the chart sits into the overhang, from 0 to 1. Zero is
        //  the normal place.
        public double Over;
        //  The size the chart is drawn at, as fractions of the free space.
        //  Null when the chart has no size of its own.
        public double? WidthShare;
        public double? HeightShare;
        //  The intraday timeframe in minutes, or null for one of the
        //  period ranges.
        public int? Minutes;
        /// <summary>
        /// Starts at 1, so a new chart rests on the bottom edge of the band.
        /// </summary>
        public double Y = 1;

        public bool HasOwnSize { get { return WidthShare.HasValue && HeightShare.HasValue; } }
        public bool IsIntraday { get { return Minutes.HasValue; } }

        public PipState Clone()
        {
            return (PipState)MemberwiseClone();
        }

        //  The string that is saved. The key names are what Load reads
        //  back.
        public string Save()
        {
            JObject o = new JObject();
            o.Add("visible", Visible);
            o.Add("expanded", Expanded);
            o.Add("range", Range.ToString());
            o.Add("kind", Kind.ToString());
            // Rounded to four places, enough for a fraction of any window size and it keeps the
            // saved string short.
            o.Add("x", Math.Round(X, 4));
            o.Add("y", Math.Round(Y, 4));
            // Written only when non-zero. Load reads a missing value as 0, so charts not in the
            // overhang save nothing for it.
            if (Over > 0)
                o["over"] = Math.Round(Over, 4);
            // Width and height are saved as a pair, or not at all. Load also needs both before it
            // takes either.
            if (HasOwnSize)
            {
                o["w"] = Math.Round(WidthShare.Value, 4);
                o["h"] = Math.Round(HeightShare.Value, 4);
            }
            if (Minutes.HasValue)
                o["minutes"] = Minutes.Value;
            return JsonConvert.SerializeObject(o, Formatting.None);
        }

        //  Reads what Save wrote. Anything missing or unparseable just
        //  falls back to the default, because a panel that will not
        //  open after an upgrade changed the range list would be a
        //  worse outcome than one that opens at six months.
        public static PipState Load(string text)
        {
            PipState s = new PipState();
            if (string.IsNullOrWhiteSpace(text))
                return s;
            try
            {
                JObject o = JObject.Parse(text);
                s.Visible = (bool?)o["visible"] ?? s.Visible;
                s.Expanded = (bool?)o["expanded"] ?? s.Expanded;
                PipRange range;
                // Enum.TryParse also accepts numeric strings such as "99". IsDefined stops those
                // from becoming a range that has no button.
                if (Enum.TryParse(((string)o["range"] ?? ""), out range) && Enum.IsDefined(typeof(PipRange), range))
                    s.Range = range;
                if (o["kind"] != null)
                    s.Kind = ChartKinds.Parse((string)o["kind"]);
                // Positions outside 0 to 1, or NaN, are pulled back into the band rather than
                // rejected.
                s.X = Clamp01((double?)o["x"] ?? s.X);
                s.Y = Clamp01((double?)o["y"] ?? s.Y);
                s.Over = Clamp01((double?)o["over"] ?? 0);
                double? w = (double?)o["w"], h = (double?)o["h"];
                // A size of 2% or less, or over the whole space, is dropped. The chart then has no
                // size of its own.
                if (w.HasValue && h.HasValue && !double.IsNaN(w.Value) && !double.IsNaN(h.Value) &&
                    w.Value > 0.02 && w.Value <= 1 && h.Value > 0.02 && h.Value <= 1)
                {
                    s.WidthShare = w;
                    s.HeightShare = h;
                }
                // Read as a long, and only from an integer token, so a huge or fractional value is
                // checked before the cast to int can overflow.
                long? minutes = (o["minutes"] != null && o["minutes"].Type == JTokenType.Integer) ? (long?)o["minutes"] : null;
                if (minutes.HasValue && minutes.Value >= 1 && minutes.Value <= 1440 && PipMath.IsIntraday((int)minutes.Value))
                    s.Minutes = (int)minutes.Value;
            }
            catch (Exception)
            {
                // Any parse error drops everything read so far and gives a fresh default state,
                // never a half-read one.
                return new PipState();
            }
            return s;
        }

        private static double Clamp01(double v)
        {
            if (double.IsNaN(v))
                return 0;
            return Math.Max(0, Math.Min(1, v));
        }
    }

    //  The arithmetic behind the mini charts, with nothing in it that
    //  needs the GUI or a chart to be on screen. Placement in the free
    //  band, the ranges whose start is a date rather than a fixed
    //  number of bars back, and resizing a chart against the edges.
    public static class PipMath
    {
        //  The fewest and the most bars an intraday pane opens showing.
        public const int LeastIntradayBars = 40;
        /// <summary>
        /// The bar-count limits FirstShownIntradayIndex enforces.
        /// </summary>
        public const int MostIntradayBars = 180;

        //  How many rows an intraday chart is loaded with.
        public const int IntradayRows = 400;

        //  The largest snap distance DragOver uses at the ends of the
        //  overhang.
        private const double AxisSnap = 6.0;

        //  The label on the range bar's button, one per range.
        public static string LabelOf(PipRange range)
        {
            switch (range)
            {
                case PipRange.ThreeDays: return "3D";
                case PipRange.OneMonth: return "1M";
                case PipRange.SixMonths: return "6M";
                case PipRange.YearToDate: return "YTD";
                case PipRange.OneYear: return "1Y";
                case PipRange.ThreeYears: return "3Y";
                default: return "5Y";
            }
        }

        public static string TipOf(PipRange range)
        {
            switch (range)
            {
                case PipRange.ThreeDays: return "The last three trading days, 15 minute bars";
                case PipRange.OneMonth: return "The last month, daily bars";
                case PipRange.SixMonths: return "The last six months, daily bars";
                case PipRange.YearToDate: return "This year so far, daily bars";
                case PipRange.OneYear: return "The last year, daily bars";
                case PipRange.ThreeYears: return "The last three years, weekly bars";
                default: return "The last five years, monthly bars";
            }
        }

        //  The minutes a single bar covers for a range, or zero for the
        //  ranges drawn with daily bars.
        public static int MinutesFor(PipRange range)
        {
            switch (range)
            {
                // A month is taken as 30 days (43200 minutes) and a week as 10080 minutes.
                case PipRange.FiveYears: return 43200;
                case PipRange.ThreeYears: return 10080;
                case PipRange.ThreeDays: return 15;
                default: return 0;
            }
        }

        //  How many bars the chart is loaded with for a range: fewer for the
        //  weekly and monthly ranges.
        public static int RowsFor(PipRange range)
        {
            switch (range)
            {
                case PipRange.FiveYears: return 100;
                case PipRange.ThreeYears: return 300;
                default: return IntradayRows;
            }
        }

        //  A minutes value within a day that is not one of the period
        //  timeframes.
        public static bool IsIntraday(int minutes)
        {
            // Period minutes (per BarPeriods.IsPeriod) are left to the period ranges, so one value
            // cannot mean both.
            return minutes >= 1 && minutes <= 1440 && !BarPeriods.IsPeriod(minutes);
        }

        //  How many trading days an intraday pane shows for a timeframe:
        //  the larger the bars, the more days.
        public static int IntradayDays(int minutes)
        {
            if (minutes <= 5) return 1;
            if (minutes <= 15) return 2;
            if (minutes <= 30) return 3;
            if (minutes <= 60) return 5;
            return 10;
        }

        //  The label on the bar's Pip button: the same period tags the
        //  timeframe block uses, so a chart reads the same whether it is
        //  inside the block or over it.
        public static string IntradayLabel(int minutes)
        {
            return ChartTimeframes.ShortName(minutes);
        }

        public static string IntradayTip(int minutes)
        {
            // Whole hours read as hours: 120 gives "2 hour bars", while 90 stays "90 minute bars".
            string bars = minutes >= 60 && minutes % 60 == 0 ? (minutes / 60) + " hour bars" : minutes + " minute bars";
            // Under 5 minutes, the text omits the day count, although IntradayDays still says one
            // day.
            if (minutes < 5) return bars + ", the last few hours";
            int days = IntradayDays(minutes);
            return bars + (days == 1 ? ", today" : ", the last " + days + " trading days");
        }

        //  The first bar an intraday pane shows: the start of the
        //  timeframe's number of trading days back from the last bar, in
        //  the pane's own zone, then moved so the pane shows no fewer than
        //  LeastIntradayBars and no more than MostIntradayBars bars.
        public static int FirstShownIntradayIndex(System.Collections.Generic.IList<ChartBar> bars, int minutes, System.TimeZoneInfo zone)
        {
            if (bars == null || bars.Count == 0)
                return 0;
            int needed = IntradayDays(minutes);
            // Walks back from the last bar, counting each new calendar date in the zone. first
            // ends on the oldest bar of the needed-th date.
            int days = 0, first = bars.Count - 1;
            System.DateTime day = System.DateTime.MinValue;
            for (int i = bars.Count - 1; i >= 0; i--)
            {
                System.DateTime d = System.TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(bars[i].TimeT), zone).Date;
                if (d != day)
                {
                    days++;
                    day = d;
                    // Stops at the first bar of one date too many, so that bar is excluded. For 15
                    // minute bars, needed is 2, and the scan stops on the third date it meets.
                    if (days > needed)
                        break;
                }
                first = i;
            }
            int shown = bars.Count - first;
            // With fewer than 40 bars in all, this goes negative and the final Max takes it back
            // to 0.
            if (shown < LeastIntradayBars)
                first = bars.Count - LeastIntradayBars;
            else if (shown > MostIntradayBars)
                first = bars.Count - MostIntradayBars;
            // Capped at Count minus 2, so at least two bars are always shown.
            return Math.Max(0, Math.Min(first, bars.Count - 2));
        }

        //  The earliest time a range shows, in seconds from the Unix
        //  epoch, counted back from the last bar in the reference's own
        //  zone.
        public static long RangeStartTimeT(PipRange range, long lastBarTimeT, TimeZoneInfo zone)
        {
            // Dates are worked out as calendar days in the zone, not in UTC, so the range starts
            // at the zone's midnight.
            DateTime lastDate = TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(lastBarTimeT), zone).Date;
            DateTime start;
            switch (range)
            {
                case PipRange.ThreeDays: start = lastDate.AddDays(-2); break;
                // AddMonths clamps to the month's last day: March 31 back one month is February
                // 28, or 29.
                case PipRange.OneMonth: start = lastDate.AddMonths(-1); break;
                case PipRange.SixMonths: start = lastDate.AddMonths(-6); break;
                case PipRange.YearToDate: start = new DateTime(lastDate.Year, 1, 1); break;
                case PipRange.OneYear: start = lastDate.AddYears(-1); break;
                case PipRange.ThreeYears: start = lastDate.AddYears(-3); break;
                default: start = lastDate.AddYears(-5); break;
            }
            // Unspecified kind makes ConvertTimeToUtc read start as wall-clock time in zone. A
            // Local kind with another zone would throw.
            return (long)Math.Round(ChartBar.ToTimeT(TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(start, DateTimeKind.Unspecified), zone)));
        }

        //  The first bar a range shows. Three days counts back three
        //  trading days in the reference's zone rather than calendar days;
        //  the other ranges start at RangeStartTimeT.
        public static int FirstShownIndex(System.Collections.Generic.IList<ChartBar> bars, PipRange range, TimeZoneInfo zone)
        {
            if (bars == null || bars.Count == 0)
                return 0;
            // Same counting as FirstShownIntradayIndex, fixed at three dates and with no bar-count
            // limits.
            if (range == PipRange.ThreeDays)
            {
                DateTime lastDay = DateTime.MinValue;
                int days = 0;
                int first = bars.Count - 1;
                for (int i = bars.Count - 1; i >= 0; i--)
                {
                    DateTime d = TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(bars[i].TimeT), zone).Date;
                    if (d != lastDay)
                    {
                        days++;
                        lastDay = d;
                        if (days > 3) break;
                    }
                    first = i;
                }
                return Math.Max(0, Math.Min(first, bars.Count - 2));
            }
            long start = RangeStartTimeT(range, bars[bars.Count - 1].TimeT, zone);
            int index = 0;
            // A linear scan that assumes bars are in ascending time order. It finds the first bar
            // at or after the start.
            while (index < bars.Count && bars[index].TimeT < start)
                index++;
            return Math.Max(0, Math.Min(index, bars.Count - 2));
        }

        //  The top left corner in control pixels for a chart of the
        //  given size when it is at rest at fractions x and y of the
        //  free band, whose margin on every side is `margin`.
        public static void Place(double x, double y, double hostWidth, double hostHeight,
            double width, double height, double margin, out double left, out double top)
        {
            // The space left for the chart's top-left corner. For example, host 800, chart 200 and
            // margin 10 give 580, so x 0.5 puts left at 300.
            double freeWidth = Math.Max(0, hostWidth - width - 2 * margin);
            double freeHeight = Math.Max(0, hostHeight - height - 2 * margin);
            // x and y are clamped again here, so values from anywhere can be passed.
            left = margin + Math.Max(0, Math.Min(1, x)) * freeWidth;
            top = margin + Math.Max(0, Math.Min(1, y)) * freeHeight;
        }

        //  The resting place after a drag: clamped to the band, then
        //  snapped flat against an edge the chart has been dragged to
        //  within `snap`.
        public static void Drag(double left, double top, double areaWidth, double areaHeight,
            double width, double height, double snap, out double snappedLeft, out double snappedTop)
        {
            snappedLeft = SnapAxis(left, areaWidth - width, snap);
            snappedTop = SnapAxis(top, areaHeight - height, snap);
        }

        //  Place, with the chart's top edge moved `over` of the way down the
        //  overhang. Zero keeps the chart where Place puts it.
        public static void PlaceOver(double x, double y, double over, double hostWidth, double hostHeight,
            double width, double height, double margin, double overhang, out double left, out double top)
        {
            Place(x, y, hostWidth, hostHeight, width, height, margin, out left, out top);
            overhang = Math.Max(0, overhang);
            if (overhang <= 0 || double.IsNaN(over) || over <= 0)
                return;
            // Moves down by over times the overhang, but the bottom edge goes no further than
            // margin above hostHeight plus overhang. The outer Max means the chart never moves up.
            top = Math.Min(top + Math.Min(1, over) * overhang, Math.Max(top, hostHeight + overhang - height - margin));
        }

        //  Drag, letting the chart go down into the overhang and snapping
        //  it to either end of the overhang when it comes close.
        public static void DragOver(double left, double top, double areaWidth, double areaHeight,
            double width, double height, double snap, double overhang,
            out double snappedLeft, out double snappedTop)
        {
            overhang = Math.Max(0, overhang);
            Drag(left, top, areaWidth, areaHeight, width, height, snap, out snappedLeft, out snappedTop);
            if (overhang <= 0)
                return;
            double rest = Math.Max(0, areaHeight - height);
            // Snapping in the overhang is never wider than 6 pixels, even when the band snap is
            // larger.
            double snapLimit = Math.Min(snap, AxisSnap);
            // A drop above the band's bottom rest keeps Drag's ordinary result.
            if (top <= rest)
                return;
            double clamped = Math.Min(rest + overhang, top);
            // For example, with rest 300 and overhang 50, a top of 303 snaps to 300, 346 snaps to
            // 350, and 320 stays.
            snappedTop = clamped - rest < snapLimit ? rest
                : rest + overhang - clamped < snapLimit ? rest + overhang
                : clamped;
        }

        //  The fractions for a chart that may sit in the overhang: how far
        //  into the overhang it is, and x and y as FractionsFor measures
        //  them inside the band.
        public static void FractionsForOver(double left, double top, double hostWidth, double hostHeight,
            double width, double height, double margin, double overhang,
            out double x, out double y, out double over)
        {
            // Where the top edge sits when the chart rests on the band's bottom edge.
            double rest = margin + Math.Max(0, hostHeight - height - 2 * margin);
            double above = top - rest;
            // Less than half a pixel past rest is counted as rounding, not as being in the
            // overhang.
            over = overhang > 0 && above > 0.5 ? Math.Max(0, Math.Min(1, above / overhang)) : 0;
            // Measured at the rest position when in the overhang, so x still comes from the real
            // left while y refers to the band.
            FractionsFor(left, over > 0 ? rest : top, hostWidth, hostHeight, width, height, margin, out x, out y);
            if (over > 0)
            {
                //  A chart in the overhang is at the band's bottom edge.
                if (hostHeight - height - 2 * margin > 0)
                    y = 1;
            }
        }

        private static double SnapAxis(double value, double max, double snap)
        {
            // A chart as large as the area, or larger, is pinned at 0.
            if (max <= 0)
                return 0;
            value = Math.Max(0, Math.Min(max, value));
            // The near edge is tested first, so in an area narrower than two snap distances the
            // chart goes to 0.
            if (value < snap) return 0;
            if (max - value < snap) return max;
            return value;
        }

        //  The new bounds of a chart after one of its edges has been
        //  grabbed and moved by (dx, dy), clamped to the pane's own size
        //  and snapped to the pane's own edges.
        public static void Resize(PipEdges edges, double left, double top, double width, double height,
            double dx, double dy, double areaWidth, double areaHeight,
            double minWidth, double minHeight, double snap,
            out double newLeft, out double newTop, out double newWidth, out double newHeight)
        {
            double right = left + width, bottom = top + height;

            // Each grabbed edge moves on its own, with the opposite edge fixed. Left and top stop
            // minWidth or minHeight short of the far edge.
            if ((edges & PipEdges.Left) != 0)
            {
                left = Math.Max(0, Math.Min(right - minWidth, left + dx));
                if (left < snap) left = 0;
            }
            if ((edges & PipEdges.Right) != 0)
            {
                // Never below left plus minWidth, so in an area smaller than the minimum the chart
                // keeps its minimum size and sticks out.
                double ceiling = Math.Max(left + minWidth, areaWidth);
                right = Math.Max(left + minWidth, Math.Min(ceiling, right + dx));
                if (ceiling - right < snap) right = ceiling;
            }
            if ((edges & PipEdges.Top) != 0)
            {
                top = Math.Max(0, Math.Min(bottom - minHeight, top + dy));
                if (top < snap) top = 0;
            }
            if ((edges & PipEdges.Bottom) != 0)
            {
                // Same rule as the right edge: the minimum height wins over the area's height.
                double ceiling = Math.Max(top + minHeight, areaHeight);
                bottom = Math.Max(top + minHeight, Math.Min(ceiling, bottom + dy));
                if (ceiling - bottom < snap) bottom = ceiling;
            }

            newLeft = left;
            newTop = top;
            newWidth = right - left;
            newHeight = bottom - top;
        }

        //  The fractions above for a chart at rest at that spot
        //  (clamped, so a chart wider than the band counts as on the
        //  left edge rather than off it).
        public static void FractionsFor(double left, double top, double hostWidth, double hostHeight,
            double width, double height, double margin, out double x, out double y)
        {
            // The inverse of Place. With host 800, chart 200 and margin 10, a left of 300 gives x
            // 0.5.
            double freeWidth = hostWidth - width - 2 * margin;
            double freeHeight = hostHeight - height - 2 * margin;
            // With no free space, the chart counts as at 0 rather than producing a division by
            // zero or a negative fraction.
            x = freeWidth <= 0 ? 0 : Math.Max(0, Math.Min(1, (left - margin) / freeWidth));
            y = freeHeight <= 0 ? 0 : Math.Max(0, Math.Min(1, (top - margin) / freeHeight));
        }

        //  The intraday timeframes offered, in minutes, smallest first.
        public static readonly int[] IntradayChoices = new int[] { 1, 2, 3, 5, 10, 15, 30, 60, 120, 240 };
    }
}
