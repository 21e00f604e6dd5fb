using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// Sizes the bound columns to the width available. A width the user chose is kept
    /// together with the available width it was chosen at. When the available width
    /// changes, the chosen width is scaled by the ratio of the new width to that width.
    /// </summary>
    public sealed class AlertGridFitter
    {
        /// <summary>
        /// A width within half a unit of the one last assigned is not taken as the user's choice.
        /// </summary>
        private const double Tolerance = 0.5;

        /// <summary>
        /// The column's weight in the fit; zero for a fixed column.
        /// </summary>
        private static readonly DependencyProperty WantedProperty =
            DependencyProperty.RegisterAttached("Wanted", typeof(double), typeof(AlertGridFitter),
                new PropertyMetadata(0.0));
        /// <summary>
        /// NaN means the user has chosen no width.
        /// </summary>
        private static readonly DependencyProperty ChosenProperty =
            DependencyProperty.RegisterAttached("Chosen", typeof(double), typeof(AlertGridFitter),
                new PropertyMetadata(double.NaN));
        /// <summary>
        /// NaN means the reference width is not known yet; the next Fit fills it in.
        /// </summary>
        private static readonly DependencyProperty ChosenAtProperty =
            DependencyProperty.RegisterAttached("ChosenAt", typeof(double), typeof(AlertGridFitter),
                new PropertyMetadata(double.NaN));

        private readonly DataGrid _grid;
        private readonly List<DataGridColumn> _columns = new List<DataGridColumn>();
        /// <summary>
        /// The width last written to each column, which UserResized compares against.
        /// </summary>
        private readonly Dictionary<DataGridColumn, double> _assigned = new Dictionary<DataGridColumn, double>();
        /// <summary>
        /// Columns with a content width read still queued, so a second double-click does not queue
        /// another.
        /// </summary>
        private readonly HashSet<DataGridColumn> _sizingToContent = new HashSet<DataGridColumn>();
        private ScrollViewer _viewer;
        /// <summary>
        /// Set while widths are being written, so Fit and UserResized ignore the events those
        /// writes cause.
        /// </summary>
        private bool _fitting;
        // The width the columns were last fitted to.
        private double _lastAvailable = double.NaN;

        public AlertGridFitter(DataGrid grid)
        {
            _grid = grid;
            _grid.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
            // Column resizing by dragging a header divider, or auto-sizing by double-clicking it.
            _grid.AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler((s, e) => UserResized()), true);
            _grid.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((s, e) => UserResized()), true);
            _grid.AddHandler(Control.MouseDoubleClickEvent, new MouseButtonEventHandler((s, e) => UserResized()), true);
            // The first fit waits for Loaded, when the template and its scroll viewer exist.
            _grid.Loaded += (s, e) => Fit();
        }

        /// <summary>Width kept free of the columns. Read on every fit.</summary>
        public double Reserve { get; set; }

        /// <summary>Raised after the columns have been sized.</summary>
        public event Action Fitted;
        /// <summary>Raised when the user has chosen a width.</summary>
        public event Action UserChoseWidth;

        /// <summary>
        /// Bind a column with its preferred width, used as its weight in the fit, and its minimum width.
        /// </summary>
        public void Add(DataGridColumn column, double preferred, double minimum)
        {
            column.SetValue(WantedProperty, preferred);
            column.MinWidth = minimum;
            // The starting width is the preferred one, but never below the minimum.
            Assign(column, Math.Max(preferred, minimum));
            _columns.Add(column);
        }

        public void AddFixed(DataGridColumn column, double width)
        {
            // With a minimum equal to its width, the column never gets narrower than that width.
            column.SetValue(WantedProperty, 0.0);
            column.MinWidth = width;
            Assign(column, width);
            _columns.Add(column);
        }

        /// <summary>
        /// The chosen widths stay attached to the columns, and the last fitted width is kept.
        /// </summary>
        public void Clear()
        {
            _columns.Clear();
            _assigned.Clear();
            _sizingToContent.Clear();
        }

        /// <summary>The width chosen for the column, scaled to the last fitted width, or null.</summary>
        public double? Chosen(DataGridColumn column)
        {
            return Scaled(column, _lastAvailable);
        }

        private static double? Scaled(DataGridColumn column, double available)
        {
            var chosen = ChosenWidth(column);
            var at = (double)column.GetValue(ChosenAtProperty);
            // Without both reference widths the chosen width is returned as it was chosen.
            if (!chosen.HasValue || double.IsNaN(at) || !(at > 0) || double.IsNaN(available) || !(available > 0))
            {
                return chosen;
            }
            // For example, 120 chosen at 600 and now 900 gives 120 * 900 / 600 = 180, never below
            // MinWidth.
            return Math.Max(chosen.Value * available / at, column.MinWidth);
        }

        /// <summary>
        /// Sets a chosen width for a resizable column. It is taken as chosen at the width
        /// of the next fit. A missing or invalid width clears the choice.
        /// </summary>
        public void Choose(DataGridColumn column, double? width)
        {
            if (column == null || !_columns.Contains(column) || !column.CanUserResize)
            {
                return;
            }
            if (!width.HasValue || !(width.Value > 0) || double.IsInfinity(width.Value))
            {
                column.SetValue(ChosenProperty, double.NaN);
            }
            else
            {
                // A chosen width below the column's minimum is raised to it.
                column.SetValue(ChosenProperty, Math.Max(width.Value, column.MinWidth));
            }
            // NaN makes the next Fit record its own width as the reference.
            column.SetValue(ChosenAtProperty, double.NaN);
        }

        /// <summary>Size the columns to fill the width there is for them.</summary>
        public void Fit()
        {
            // Re-entry from events raised by the width writes stops here.
            if (_fitting || _columns.Count == 0)
            {
                return;
            }
            // A negative Reserve counts as zero; before a viewer is found the width is 0 and
            // nothing is fitted.
            var available = (Viewer()?.ViewportWidth ?? 0) - Math.Max(0, Reserve);
            // With no usable width the columns keep the widths they have.
            if (available <= 0 || double.IsNaN(available) || double.IsInfinity(available))
            {
                return;
            }
            // Hidden columns take no width, and their reference width stays unset until they are
            // shown.
            var visible = _columns.Where(c => c.Visibility == Visibility.Visible).ToList();
            // A chosen width without a known reference width is taken as chosen at the current width.
            foreach (var column in visible)
            {
                if (ChosenWidth(column).HasValue && double.IsNaN((double)column.GetValue(ChosenAtProperty)))
                {
                    // This runs before scaling, so a fresh choice is scaled by a ratio of exactly
                    // 1.
                    column.SetValue(ChosenAtProperty, available);
                }
            }
            // UserResized records a new choice against this value.
            _lastAvailable = available;
            var columns = visible.Select(c => new AlertColumnFit.Column
            {
                Weight = (double)c.GetValue(WantedProperty),
                Minimum = c.MinWidth,
                Chosen = Scaled(c, available)
            }).ToList();
            // The widths come back in the order of visible, which the loop below relies on.
            var widths = AlertColumnFit.SnapToPixels(columns, AlertColumnFit.Fit(columns, available),
                available, DeviceScale());
            _fitting = true;
            try
            {
                for (var i = 0; i < visible.Count; i++)
                {
                    Assign(visible[i], widths[i]);
                }
            }
            finally
            {
                _fitting = false;
            }
            // Raised after every completed fit, even when no width changed.
            Fitted?.Invoke();
        }

        private void Assign(DataGridColumn column, double width)
        {
            _assigned[column] = width;
            var current = column.Width;
            // A width already within 0.01 is not written again, which avoids another layout pass.
            if (current.IsAbsolute && Math.Abs(current.Value - width) < 0.01)
            {
                return;
            }
            // The guard is restored rather than cleared, so a call from inside Fit leaves it set.
            var guarded = _fitting;
            _fitting = true;
            try
            {
                column.Width = new DataGridLength(width);
            }
            finally
            {
                _fitting = guarded;
            }
        }

        /// <summary>One device pixel, so widths can be made round counts of them.</summary>
        private double DeviceScale()
        {
            try
            {
                // DpiScaleX is device pixels per unit, for example 1.5 at 144 dpi. Any failure
                // falls back to 1.
                var dpi = VisualTreeHelper.GetDpi(_grid);
                return dpi.DpiScaleX;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        private static double? ChosenWidth(DataGridColumn column)
        {
            var value = (double)column.GetValue(ChosenProperty);
            return double.IsNaN(value) ? (double?)null : value;
        }

        private ScrollViewer Viewer()
        {
            if (_viewer == null)
            {
                // The template's named scroll viewer, or else the first one in the visual tree.
                _grid.ApplyTemplate();
                // DG_ScrollViewer is the name the standard DataGrid template gives its scroll
                // viewer. A null result is not cached, so the search is tried again on the next
                // call.
                _viewer = _grid.Template?.FindName("DG_ScrollViewer", _grid) as ScrollViewer
                    ?? FindViewer(_grid);
            }
            return _viewer;
        }

        private static ScrollViewer FindViewer(DependencyObject root)
        {
            // Depth-first; the first scroll viewer found wins.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is ScrollViewer viewer)
                {
                    return viewer;
                }
                var deeper = FindViewer(child);
                if (deeper != null)
                {
                    return deeper;
                }
            }
            return null;
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only the grid's own viewer counts.
            if (!ReferenceEquals(e.OriginalSource, Viewer()))
            {
                return;
            }
            // Refit when the viewport's width changes, not on every scroll.
            if (e.ViewportWidthChange != 0)
            {
                Fit();
            }
        }

        /// <summary>
        /// Takes the widths the user has given resizable columns, by dragging or by
        /// auto-sizing, and refits.
        /// </summary>
        private void UserResized()
        {
            if (_fitting)
            {
                return;
            }
            var any = false;
            foreach (var column in _columns)
            {
                // Columns never assigned a width, or not resizable by the user, are skipped.
                if (!_assigned.TryGetValue(column, out var assigned) || !column.CanUserResize)
                {
                    continue;
                }
                var width = column.Width;
                if (width.IsAbsolute)
                {
                    if (Math.Abs(width.Value - assigned) < Tolerance)
                    {
                        continue;
                    }
                    column.SetValue(ChosenProperty, Math.Max(width.Value, column.MinWidth));
                    // The width the grid was fitted to when the user chose it.
                    column.SetValue(ChosenAtProperty, _lastAvailable);
                    any = true;
                }
                else if (_sizingToContent.Add(column))
                {
                    // Double-clicking a divider sizes the column to its content. The
                    // resulting width is only known after layout, so it is read later.
                    var sizing = column;
                    // Loaded priority runs after the pending layout and render passes, when
                    // ActualWidth holds the content width.
                    _grid.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => TakeContentWidth(sizing)));
                }
            }
            if (any)
            {
                // The fit runs before the event, so its handlers see the fitted widths.
                Fit();
                UserChoseWidth?.Invoke();
            }
        }

        private void TakeContentWidth(DataGridColumn column)
        {
            // The column is removed from the queue first, so it can be queued again even if it is
            // no longer bound.
            _sizingToContent.Remove(column);
            // The columns may have been cleared or rebound while the read was queued.
            if (!_columns.Contains(column))
            {
                return;
            }
            column.SetValue(ChosenProperty, Math.Max(column.ActualWidth, column.MinWidth));
            column.SetValue(ChosenAtProperty, _lastAvailable);
            Fit();
            UserChoseWidth?.Invoke();
        }
    }
}
