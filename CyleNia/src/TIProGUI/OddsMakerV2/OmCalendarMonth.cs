/*
 * Draws a month of Monday-to-Friday cells as a custom WPF element, and lays out cards in balanced
 * rows as a custom panel. The calendar places each weekday by counting the weekdays before it,
 * starting from the month's first column. The same geometry serves measuring, drawing and
 * hit-testing, so a click maps back to the day under the pointer. Day data comes from the caller
 * through Cells, IsClosed, Selected and MaxAbsProfit, and a click on a traded day raises
 * DaySelected. The panel picks a per-row count from its width, then measures and arranges its
 * children with that count, giving each row the height of its tallest card.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// One month as weekday cells, drawn directly. Each day with trades is shaded by
    /// its profit or loss and can be clicked; days the market was closed are marked.
    /// </summary>
    public sealed class OmCalendarMonth : FrameworkElement
    {
        /// <summary>
        /// Space above the cells for the title and the weekday names; OnRender also uses its value,
        /// 40, as the lowest alpha a traded day's fill gets.
        /// </summary>
        const double HeaderHeight = 40;
        const double Gap = 3;
        /// <summary>
        /// The day under the pointer, or DateTime.MinValue when there is none, so moves within one
        /// cell do not trigger a repaint.
        /// </summary>
        DateTime _hover;
        Point _pointer;
        /// <summary>
        /// Compact mode narrows cells from 74 to 45 units; every cell position is derived from
        /// these two sizes plus Gap.
        /// </summary>
        double CellWidth { get { return Compact ? 45 : 74; } }
        double CellHeight { get { return Compact ? 38 : 42; } }
        static readonly Typeface Face = new Typeface(new FontFamily("Segoe UI"),
            FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        static readonly Typeface Bold = new Typeface(new FontFamily("Segoe UI"),
            FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

        public OmCalendarMonth()
        {
            Focusable = false;
            Cursor = System.Windows.Input.Cursors.Hand;
            Loaded += delegate { InvalidateVisual(); };
            MouseMove += delegate(object s, MouseEventArgs e)
            {
                _pointer = e.GetPosition(this);
                DateTime on = DayAt(_pointer);
                if (on != _hover) { _hover = on; InvalidateVisual(); }
            };
            MouseLeave += delegate { _hover = DateTime.MinValue; InvalidateVisual(); };
            MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
            {
                DateTime on = DayAt(e.GetPosition(this));
                // DaySelected is raised only for a day that has an entry with at least one trade;
                // clicks on the header, on gaps, or on empty or closed days do nothing.
                if (on != DateTime.MinValue && Cells.ContainsKey(on) && Cells[on].Trades > 0
                    && DaySelected != null) DaySelected(on);
            };
        }

        public DateTime Month { get; set; }
        /// <summary>
        /// Lookups use the midnight dates the weekday enumeration yields, so under the default
        /// comparer a key with a time part is never matched.
        /// </summary>
        public IDictionary<DateTime, OmDayCell> Cells { get; set; }
            = new Dictionary<DateTime, OmDayCell>();
        public DateTime? Selected { get; set; }
        /// <summary>
        /// Consulted only for days without trades; null means no day is marked closed.
        /// </summary>
        public Func<DateTime, bool> IsClosed { get; set; }

        /// <summary>
        /// Smaller cells: the amount is shown in its short form and a day's trade
        /// count is left out.
        /// </summary>
        public bool Compact { get; set; }
        
        /// <summary>
        /// Each square's shade is scaled against this amount, so months shown side
        /// by side can share one scale. Supplied by the caller.
        /// </summary>
        public double MaxAbsProfit { get; set; } = 1;

        public event Action<DateTime> DaySelected;

        public static DateTime MonthOf(DateTime day)
        {
            return new DateTime(day.Year, day.Month, 1);
        }

        /// <summary>
        /// Example: a 31-day month opening on a Wednesday has lead 2 and 23 weekdays, so (2 + 23) /
        /// 5 gives 5 rows.
        /// </summary>
        int Weeks
        {
            get
            {
                DateTime first = new DateTime(Month.Year, Month.Month, 1);
                int lead = Column(first);
                if (lead < 0) lead = 0;                 // month opens on a weekend
                int inMonth = Weekdays(first).Count();
                return (int)Math.Ceiling((lead + inMonth) / 5.0);
            }
        }

        /// <summary>
        /// Yields every Monday-to-Friday date of the month in order, at midnight, whatever day or
        /// time the argument holds.
        /// </summary>
        static IEnumerable<DateTime> WeekdaysOf(DateTime month)
        {
            DateTime day = new DateTime(month.Year, month.Month, 1);
            while (day.Month == month.Month)
            {
                if (day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday)
                    yield return day;
                day = day.AddDays(1);
            }
        }

        IEnumerable<DateTime> Weekdays(DateTime first)
        {
            return WeekdaysOf(first);
        }

        /// <summary>
        /// Weekends give -1, which callers clamp to 0, because a month opening on a weekend starts
        /// its top row at Monday.
        /// </summary>
        static int Column(DateTime day)
        {
            switch (day.DayOfWeek)
            {
                case DayOfWeek.Monday: return 0;
                case DayOfWeek.Tuesday: return 1;
                case DayOfWeek.Wednesday: return 2;
                case DayOfWeek.Thursday: return 3;
                case DayOfWeek.Friday: return 4;
                default: return -1;
            }
        }

        /// <summary>
        /// Five cells and four gaps wide. Non-compact with 5 rows, this is 5*74+4*3 = 382 wide and
        /// 40+5*(42+3) = 265 high.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(5 * CellWidth + 4 * Gap, HeaderHeight + Weeks * (CellHeight + Gap));
        }

        /// <summary>
        /// Example: for a month opening on a Wednesday (firstColumn 2), Monday the 6th has three
        /// weekdays before it, so index 5 puts it at column 0 of week 1.
        /// </summary>
        Rect CellRect(DateTime day, int firstColumn)
        {
            int index = firstColumn + Weekdays(Month).TakeWhile(d => d < day).Count();
            int column = index % 5;
            int week = index / 5;
            return new Rect(column * (CellWidth + Gap), HeaderHeight + week * (CellHeight + Gap),
                CellWidth, CellHeight);
        }

        DateTime DayAt(Point p)
        {
            // Points in the header band, or in the gaps between cells, yield MinValue because no
            // cell rectangle contains them.
            if (p.Y < HeaderHeight) return DateTime.MinValue;
            int firstColumn = Math.Max(0, Column(new DateTime(Month.Year, Month.Month, 1)));
            foreach (DateTime day in Weekdays(Month))
                if (CellRect(day, firstColumn).Contains(p)) return day;
            return DateTime.MinValue;
        }

        Brush Find(string key, Brush fallback)
        {
            return TryFindResource(key) as Brush ?? fallback;
        }

        /// <summary>
        /// Keeps the brush's colour but swaps in the given alpha; non-solid brushes fall back to
        /// gray. The result is frozen, so it cannot be changed afterwards.
        /// </summary>
        static Brush Mix(Brush b, byte alpha)
        {
            var c = b as System.Windows.Media.SolidColorBrush;
            Color rgb = c != null ? c.Color : Colors.Gray;
            var light = new SolidColorBrush(Color.FromArgb(alpha, rgb.R, rgb.G, rgb.B));
            light.Freeze();
            return light;
        }

        /// <summary>
        /// Passes the element's PixelsPerDip so text is sized correctly for the monitor's DPI.
        /// </summary>
        FormattedText Text(string text, double size, Brush brush, bool bold = false)
        {
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                bold ? Bold : Face, size, brush, null,
                TextFormattingMode.Display, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        protected override void OnRender(DrawingContext dc)
        {
            Brush infoBrush = Find("TextBrush", Brushes.White);
            Brush muted = Find("TextMutedBrush", Brushes.Gray);
            Brush dim = Find("TextDimBrush", Brushes.Gray);
            Brush gain = Find("GainBrush", Brushes.LimeGreen);
            Brush loss = Find("LossBrush", Brushes.IndianRed);
            Brush accent = Find("AccentBrush", Brushes.Teal);
            Brush surface = Find("SurfaceBrush", Brushes.Black);
            Brush line = Find("LineBrush", Brushes.DimGray);

            FormattedText title = Text(Month.ToString("MMMM yyyy", CultureInfo.CurrentCulture),
                13, infoBrush, true);
            dc.DrawText(title, new Point(0, 2));

            string[] names = { "Mon", "Tue", "Wed", "Thu", "Fri" };
            for (int i = 0; i < 5; i++)
            {
                FormattedText f = Text(names[i], 10, dim);
                dc.DrawText(f, new Point(i * (CellWidth + Gap) + (CellWidth - f.Width) / 2,
                    HeaderHeight - 17));
            }

            int first = Math.Max(0, Column(new DateTime(Month.Year, Month.Month, 1)));
            // Guards against dividing by zero; if MaxAbsProfit is zero or negative, any nonzero
            // profit gets full strength.
            double denominator = Math.Max(1e-9, MaxAbsProfit);
            foreach (DateTime day in WeekdaysOf(Month))
            {
                Rect r = CellRect(day, first);
                OmDayCell cell;
                // An entry with zero trades is drawn like a day with no entry at all.
                bool had = Cells.TryGetValue(day, out cell) && cell.Trades > 0;
                bool skipped = !had && IsClosed != null && IsClosed(day);

                Brush fill = surface;
                if (had)
                {
                    // Even a small amount stays visible; the shade grows with the
                    // amount against the shared scale.
                    double strength = Math.Min(1, Math.Abs(cell.Profit) / denominator);
                    // The alpha runs from 40 to 184. Example: a profit of 250 against a scale of
                    // 1000 gives strength 0.25 and alpha 40 + 36 = 76.
                    byte alpha = (byte)(HeaderHeight + strength * 144);
                    fill = Mix(cell.Profit >= 0 ? gain : loss, alpha);
                }

                // The opaque surface goes down first, so the translucent tint blends with it and
                // not with whatever lies behind the element.
                dc.DrawRoundedRectangle(surface, null, r, 5, 5);
                dc.DrawRoundedRectangle(fill, null, r, 5, 5);
                // The selected day takes precedence with a solid 2-unit accent border. An outlier
                // day with trades gets a dashed accent border. Every other day gets a faint line.
                Pen border = Selected.HasValue && Selected.Value.Date == day.Date
                    ? new Pen(accent, 2)
                    : (had && cell.Outlier ? new Pen(accent, 1.5) { DashStyle = new DashStyle(new double[] { 2, 2 }, 0) }
                       : new Pen(Mix(line, 176), 1));
                // Inset by half a unit so a 1-unit stroke, centred on the edge, stays inside the
                // cell.
                dc.DrawRoundedRectangle(null, border,
                    new Rect(r.X + 0.5, r.Y + 0.5, r.Width - 1, r.Height - 1), 5, 5);

                // The day number of a closed day is drawn fainter than that of an open day.
                dc.DrawText(Text(day.Day.ToString(CultureInfo.CurrentCulture),
                    Compact ? 9 : 10, skipped ? Mix(dim, 112) : dim), new Point(r.X + (Compact ? 4 : 6), r.Y + (Compact ? 2 : 4)));

                if (had && Compact)
                {
                    // The short form has its "$" removed, and a "+" is put in front only when the
                    // profit is zero or more.
                    FormattedText amount = Text(
                        OmEquityCurve.Short(cell.Profit).Replace("$", "").Insert(cell.Profit >= 0 ? 0 : 0, cell.Profit >= 0 ? "+" : ""),
                        10.5, infoBrush, true);
                    dc.DrawText(amount, new Point(r.X + (r.Width - amount.Width) / 2,
                        r.Bottom - 4 - amount.Height));
                }
                else if (had)
                {
                    // The sign comes first, then the rounded magnitude. With an en-US culture,
                    // -1234.6 shows as "-1,235" and zero shows as "+0".
                    string number = (cell.Profit >= 0 ? "+" : "-")
                        + Math.Abs(cell.Profit).ToString("N0", CultureInfo.CurrentCulture);
                    FormattedText amount = Text(number, 12, infoBrush, true);
                    dc.DrawText(amount, new Point(r.Right - 6 - amount.Width, r.Y + 4));

                    FormattedText count = Text(cell.Trades + (cell.Trades == 1 ? " trade" : " trades"),
                        9.5, muted);
                    dc.DrawText(count, new Point(r.Right - 6 - count.Width,
                        r.Bottom - 6 - count.Height));
                }
                else if (skipped)
                {
                    // Reached only for a day without trades that IsClosed reports as closed.
                    FormattedText skippedText = Text("closed", 9.5, Mix(dim, 144));
                    dc.DrawText(skippedText, new Point(r.Right - 6 - skippedText.Width,
                        r.Bottom - 6 - skippedText.Height));
                }
            }
        }
    }

    /// <summary>
    /// Wrapped, evenly-sized strategy cards, with the rows balanced so the last one
    /// is not left nearly empty.
    /// </summary>
    public sealed class OmCardPanel : System.Windows.Controls.Panel
    {
        public double MinCardWidth { get; set; } = 150;
        public double Gap { get; set; } = 10;

        /// <summary>
        /// Decides how many cards share a row, given the available width and the card count.
        /// </summary>
        int PerRow(double width, int count)
        {
            // With unbounded or no width, all cards go in one row.
            if (double.IsInfinity(width) || width <= 0) return Math.Max(1, count);
            int wanted = Math.Max(1, Math.Min(count,
                (int)Math.Floor((width + Gap) / (MinCardWidth + Gap))));
            // Example: width 800 with the defaults fits floor(810 / 160) = 5 cards; six cards then
            // need 2 rows and are placed as 3 and 3.
            int rows = (int)Math.Ceiling(count / (double)wanted);
            // The cards are spread evenly over the rows needed: seven cards
            // at five a row are presented as 4 and 3.
            return (int)Math.Ceiling(count / (double)rows);
        }

        protected override Size MeasureOverride(Size available)
        {
            int count = InternalChildren.Count;
            if (count == 0) return new Size(0, 0);
            int perRow = PerRow(available.Width, count);
            // Cards stretch to share the width evenly after the gaps; with unbounded width they
            // keep MinCardWidth.
            double cardWidth = double.IsInfinity(available.Width)
                ? MinCardWidth : Math.Max(0, (available.Width - Gap * (perRow - 1)) / perRow);

            double height = 0, rowHeight = 0;
            int inRow = 0;
            foreach (System.Windows.UIElement child in InternalChildren)
            {
                // Height is left unbounded so each card reports its natural height, and the
                // tallest card sets its row's height.
                child.Measure(new Size(cardWidth, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
                if (++inRow == perRow) { height += rowHeight + Gap; rowHeight = 0; inRow = 0; }
            }
            // Counts the final partial row. Subtracting Gap at the return removes the gap after
            // the last row.
            if (inRow > 0) height += rowHeight + Gap;
            // With unbounded width, the panel asks for perRow cards of minimum width, each with a
            // gap.
            return new Size(double.IsInfinity(available.Width) ? perRow * (MinCardWidth + Gap)
                : available.Width, Math.Max(0, height - Gap));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            int count = InternalChildren.Count;
            if (count == 0) return finalSize;
            int perRow = PerRow(finalSize.Width, count);
            // Width is computed as in MeasureOverride but from the final size. Example: 800 wide
            // with 3 per row gives (800 - 20) / 3 = 260 per card.
            double cardWidth = Math.Max(0, (finalSize.Width - Gap * (perRow - 1)) / perRow);
            double y = 0, rowHeight = 0;
            int inRow = 0;
            System.Windows.UIElement[] row = new System.Windows.UIElement[perRow];
            // Arranges the buffered cards of one row and then resets the shared y, rowHeight and
            // inRow for the next row.
            Action place = delegate
            {
                for (int i = 0; i < inRow; i++)
                    row[i].Arrange(new Rect(i * (cardWidth + Gap), y, cardWidth, rowHeight));
                y += rowHeight + Gap; rowHeight = 0; inRow = 0;
            };
            foreach (System.Windows.UIElement child in InternalChildren)
            {
                row[inRow++] = child;
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
                if (inRow == perRow) place();
            }
            // The last partial row keeps the same card width and is aligned to the left.
            if (inRow > 0) place();
            return finalSize;
        }
    }
}
