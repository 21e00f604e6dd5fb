/*
 * Arranges the panel's visible children into equal-width columns and works out the column count
 * again from the width on each layout pass. Measure and arrange compute the same room (the width
 * plus the largest card right margin), column count and card width, then group children with Rows,
 * so both passes agree on where each child goes. A full-row child takes a row alone, and the cards
 * after it start a new row. Arrange reuses the heights found in measure, so it depends on WPF
 * measuring before it arranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>Lays its cards into the columns the width allows — as many as will hold
    /// <see cref="MinCardWidth"/>, however many that is. A child marked
    /// <see cref="FullRowProperty"/> spans the width on a row of its own.</summary>
    public sealed class CardGrid : WrapPanel
    {
        /// <summary>
        /// Changing either width bound runs measure again, which works out the column count afresh.
        /// </summary>
        public static readonly DependencyProperty MinCardWidthProperty =
            DependencyProperty.Register(nameof(MinCardWidth), typeof(double), typeof(CardGrid),
                new FrameworkPropertyMetadata(300.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
        public static readonly DependencyProperty MaxCardWidthProperty =
            DependencyProperty.Register(nameof(MaxCardWidth), typeof(double), typeof(CardGrid),
                new FrameworkPropertyMetadata(560.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
        /// <summary>
        /// Set on the children; AffectsParentMeasure makes a change on any one child lay out the
        /// whole grid again.
        /// </summary>
        public static readonly DependencyProperty FullRowProperty =
            DependencyProperty.RegisterAttached("FullRow", typeof(bool), typeof(CardGrid),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

        public double MinCardWidth { get { return (double)GetValue(MinCardWidthProperty); } set { SetValue(MinCardWidthProperty, value); } }
        public double MaxCardWidth { get { return (double)GetValue(MaxCardWidthProperty); } set { SetValue(MaxCardWidthProperty, value); } }
        /// <summary>
        /// A null element reads as not full-row.
        /// </summary>
        public static bool GetFullRow(DependencyObject element) { return element != null && (bool)element.GetValue(FullRowProperty); }
        public static void SetFullRow(DependencyObject element, bool value) { element.SetValue(FullRowProperty, value); }

        /// <summary>
        /// Clamps the count between 1 and the number of cards. Example: width 912, minimum 300 and
        /// 5 cards give floor(3.04) = 3 columns; 2 cards give 2; no cards, or a width below the
        /// minimum, still give 1. A minimum below 1 counts as 1, so the division never divides by
        /// zero.
        /// </summary>
        public static int ColumnsFor(double width, double minCardWidth, int cards)
        {
            var fits = (int)Math.Floor(width / Math.Max(1, minCardWidth));
            return Math.Max(1, Math.Min(fits, Math.Max(1, cards)));
        }

        private IEnumerable<UIElement> Shown()
        {
            // Collapsed children take no slot, while Hidden ones still do.
            return InternalChildren.Cast<UIElement>().Where(c => c != null && c.Visibility != Visibility.Collapsed);
        }

        private List<List<UIElement>> Rows(int columns)
        {
            var rows = new List<List<UIElement>>();
            List<UIElement> current = null;
            foreach (var child in Shown())
            {
                // A full-row child closes the open row, so the next card starts a fresh row
                // instead of joining the one before it.
                if (GetFullRow(child)) { rows.Add(new List<UIElement>{ child }); current = null; }
                else
                {
                    // Each new row gets a child at once, so no row is ever empty and row.Max in
                    // arrange always has an element.
                    if (current == null || current.Count == columns) { current = new List<UIElement>(); rows.Add(current); }
                    current.Add(child);
                }
            }
            return rows;
        }

        // Columns are decided on the same room the cards are arranged in.
        private int ColumnsAt(double room)
        {
            return ColumnsFor(room, MinCardWidth, Shown().Count(c => !GetFullRow(c)));
        }

        // The largest right margin among the cards.
        private double Hang()
        {
            // Full-row children are left out, and with no cards the result is 0.
            return Shown().Where(c => !GetFullRow(c))
                .Select(c => (c as FrameworkElement)?.Margin.Right ?? 0)
                .DefaultIfEmpty(0).Max();
        }
        private static double LineSlot(UIElement line, double width)
        {
            // A full-row child gets the panel width plus its own right margin, so its content ends
            // at the panel edge and the margin hangs past it.
            return width + ((line as FrameworkElement)?.Margin.Right ?? 0);
        }

        protected override Size MeasureOverride(Size available)
        {
            // With unbounded width, as in a horizontal scroller, the panel assumes one minimum
            // card width, which normally yields a single column.
            var width = double.IsInfinity(available.Width) ? MinCardWidth : available.Width;
            // Adding the hang lets the last card's right margin fall past the edge. Example: width
            // 900 with 12 margins gives room 912 and 3 columns of 304, and the third card's
            // content ends at 900.
            var room = width + Hang();
            var columns = ColumnsAt(room);
            // When MaxCardWidth caps the width, the unused space stays on the right, because
            // arrange places cards from x = 0.
            var cardWidth = Math.Min(MaxCardWidth, room / columns);

            double height = 0;
            foreach (var row in Rows(columns))
            {
                var full = row.Count == 1 && GetFullRow(row[0]);
                double rowHeight = 0;
                foreach (var child in row)
                {
                    child.Measure(new Size(full ? LineSlot(child, width) : cardWidth, double.PositiveInfinity));
                    rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
                }
                height += rowHeight;
            }
            // Claims the full available width rather than the cards' total.
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var width = finalSize.Width;
            var room = width + Hang();
            var columns = ColumnsAt(room);
            var cardWidth = Math.Min(MaxCardWidth, room / columns);

            double y = 0;
            foreach (var row in Rows(columns))
            {
                var full = row.Count == 1 && GetFullRow(row[0]);
                // Heights come from the measure pass, and every child in a row gets the row's
                // tallest height.
                var rowHeight = row.Max(c => c.DesiredSize.Height);
                for (var i = 0; i < row.Count; i++)
                    row[i].Arrange(new Rect(full ? 0 : i * cardWidth, y,
                        full ? LineSlot(row[i], width) : cardWidth, rowHeight));
                y += rowHeight;
            }
            return finalSize;
        }
    }
}
