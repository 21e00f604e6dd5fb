using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// Lays out a column rail or a row rail from one list of children.
    ///
    /// In a row every tile is CellWidth wide and CellHeight high. In a column
    /// each child takes its own height and at least the panel's width.
    /// Children marked as dividers are drawn as thin rules between groups.
    /// </summary>
    public sealed class RailPanel : Panel
    {
        /// <summary>
        /// A divider's whole slot: 4 of gap before the 1-wide rule and the rest after it. Rows use
        /// it as a width too.
        /// </summary>
        const double ColumnDividerHeight = 9;
        const double ColumnDividerInset = 10;
        const double ColumnDividerGap = 4;

        #region Properties

        public static bool GetDivider(DependencyObject o)
        {
            return (bool)o.GetValue(DividerProperty);
        }

        public static void SetDivider(DependencyObject o, bool value)
        {
            o.SetValue(DividerProperty, value);
        }

        /// <summary>Whether the rail is a column or a row.</summary>
        public RailArrangement Arrangement
        {
            get { return (RailArrangement)GetValue(ArrangementProperty); }
            set { SetValue(ArrangementProperty, value); }
        }

        /// <summary>The width of every tile in a row.</summary>
        public double CellWidth
        {
            get { return (double)GetValue(CellWidthProperty); }
            set { SetValue(CellWidthProperty, value); }
        }

        /// <summary>The height of every tile in a row, and of the row itself.</summary>
        public double CellHeight
        {
            get { return (double)GetValue(CellHeightProperty); }
            set { SetValue(CellHeightProperty, value); }
        }

        public static readonly DependencyProperty ArrangementProperty =
            DependencyProperty.Register("Arrangement", typeof(RailArrangement), typeof(RailPanel),
                new FrameworkPropertyMetadata(RailArrangement.Column,
                    FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <remarks>
        /// The default is the first of AlertRailDensity's widths.
        /// </remarks>
        public static readonly DependencyProperty CellWidthProperty =
            DependencyProperty.Register("CellWidth", typeof(double), typeof(RailPanel),
                new FrameworkPropertyMetadata(AlertRailDensity.Widths[0],
                    FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

        public static readonly DependencyProperty CellHeightProperty =
            DependencyProperty.Register("CellHeight", typeof(double), typeof(RailPanel),
                new FrameworkPropertyMetadata(44.0,
                    FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// True for a part of the rail that is not a button: a group's rule.
        ///
        /// Each child says this about ITSELF, so the rail holds its buttons
        /// and these parts in one order.
        /// </summary>
        public static readonly DependencyProperty DividerProperty =
            DependencyProperty.RegisterAttached("Divider", typeof(bool), typeof(RailPanel),
                new PropertyMetadata(false));

        /// <summary>The tiles that are actually laid out.</summary>
        IEnumerable<UIElement> Shown()
        {
            foreach (UIElement child in InternalChildren)
            {
                // Collapsed children take no space; Hidden ones still do.
                if (child == null || child.Visibility == Visibility.Collapsed) continue;

                yield return child;
            }
        }

        #endregion

        #region Measure.

        protected override Size MeasureOverride(Size available)
        {
            return Arrangement == RailArrangement.Row
                ? MeasureRow()
                : MeasureColumn(available);
        }

        Size MeasureColumn(Size available)
        {
            double width  = 0;
            double height = 0;

            // Children get the offered width and unlimited height, so each reports its natural
            // height.
            var tile = new Size(available.Width, double.PositiveInfinity);

            foreach (UIElement child in Shown())
            {
                // A divider is given no size to take: it reserves a fixed
                // height of its own.
                if (GetDivider(child))
                {
                    // Measured at zero size so its DesiredSize is set without adding to the
                    // panel's width.
                    child.Measure(new Size(0, 0));

                    height += ColumnDividerHeight;
                    continue;
                }

                child.Measure(tile);

                width   = Math.Max(width, child.DesiredSize.Width);
                height += child.DesiredSize.Height;
            }

            return new Size(width, height);
        }

        Size MeasureRow()
        {
            double width = 0;

            var tile = new Size(CellWidth, CellHeight);

            foreach (UIElement child in Shown())
            {
                if (GetDivider(child))
                {
                    // A narrow, tall rule.
                    child.Measure(new Size(1, CellHeight));
                    // A row divider uses the same slot size across: a tile of 44 plus a divider
                    // adds 53 to the width.
                    width += ColumnDividerHeight;
                    continue;
                }

                // Every tile counts CellWidth whatever it asks for, so all tiles are equal: three
                // tiles at 44 make 132.
                child.Measure(tile);
                width += CellWidth;
            }

            return new Size(width, CellHeight);
        }

        #endregion

        #region Arrange.

        protected override Size ArrangeOverride(Size final)
        {
            if (Arrangement == RailArrangement.Row) ArrangeRow(final);
            else                                    ArrangeColumn(final);

            // Returning the offered size lets the panel fill its slot even when the tiles need
            // less.
            return final;
        }

        /// <remarks>
        /// Column: each child is at least the panel's width and its own
        /// height, stacked from the top.
        /// </remarks>
        void ArrangeColumn(Size final)
        {
            double y = 0;

            foreach (UIElement child in Shown())
            {
                if (GetDivider(child))
                {
                    // The 1-high rule sits 4 below the slot top and 10 in from each side; a
                    // 48-wide column gives a 28-wide rule.
                    child.Arrange(new Rect(ColumnDividerInset, y + ColumnDividerGap, Math.Max(0, final.Width - 2 * ColumnDividerInset), 1));
                    y += ColumnDividerHeight;
                    continue;
                }

                // A child wider than the panel keeps its own width and overflows rather than being
                // squeezed.
                child.Arrange(new Rect(0, y, Math.Max(final.Width, child.DesiredSize.Width), child.DesiredSize.Height));
                y += child.DesiredSize.Height;
            }
        }

        void ArrangeRow(Size final)
        {
            double x = 0;

            foreach (UIElement child in Shown())
            {
                if (GetDivider(child))
                {
                    // Inset top and bottom, like a column's.
                    double inset = 11;

                    // The rule is 1 wide.
                    child.Arrange(new Rect(x + ColumnDividerGap, inset, 1, Math.Max(0, final.Height - 2 * inset)));
                    x += ColumnDividerHeight;
                    continue;
                }

                // Tiles take the arranged height, not CellHeight, so they fill a row made taller
                // than measured.
                child.Arrange(new Rect(x, 0, CellWidth, final.Height));
                x += CellWidth;
            }
        }

        #endregion
    }
}
