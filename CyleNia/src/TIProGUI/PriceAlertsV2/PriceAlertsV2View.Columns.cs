using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    public partial class PriceAlertsV2View
    {
        #region Column width

        /// <summary>
        /// The width a column asks for and the narrowest it will take, in whichever mode is showing.
        /// Symbol's two come from its layout, because how much room it takes depends on which parts
        /// of it are on.
        /// </summary>
        private double MinOf(PriceAlertColumn column) =>
            column.Key == "Symbol" ? PriceAlertSymbolColumn.Min(_plus.Layout)
            : _columnMode == PriceAlertColumnMode.Auto ? PriceAlertAutoColumns.Min(column)
            : column.Min;

        /// <summary>
        /// Symbol's widths come from its layout, like MinOf, so both sizes follow the same rule.
        /// </summary>
        private double PreferredOf(PriceAlertColumn column) =>
            column.Key == "Symbol" ? PriceAlertSymbolColumn.Preferred(_plus.Layout)
            : _columnMode == PriceAlertColumnMode.Auto ? PriceAlertAutoColumns.Preferred(column)
            : column.Preferred;

        #endregion

        #region The table

        private void BuildColumns()
        {
            double width = MainLayer.ActualWidth;
            var candidates = ColumnCandidates();
            var shown = ColumnsShownAt(candidates, width);
            // Recorded so NarrowHiddenColumns can report what the width left out.
            _fitHidden.Clear();
            _fitHidden.AddRange(candidates.Where(c => !shown.Contains(c.Key)).Select(c => c.Key));
            var columns = candidates.Where(c => shown.Contains(c.Key)).ToList();

            // With Notes shown, Notes takes the spare width and the other columns keep fixed widths.
            bool notesRight = columns.Any(c => c.Key == "Notes");
            // Stored so ArrangeForSize can tell later whether this decision has changed and a
            // rebuild is due.
            _likedWidths = WidthsLiked(columns, width);
            // In automatic mode, unless all five core columns are shown, Symbol flexes and the rest
            // stay at their narrowest.
            bool allCore = columns.Count(c => PriceAlertAutoColumns.IsCore(c.Key)) == PriceAlertAutoColumns.CoreCount;
            // Raised while columns are cleared and added, so the reorder handler ignores the
            // DisplayIndex changes this causes.
            _buildingColumns = true;
            try
            {
                _fitter.Clear();
                AlertGrid.Columns.Clear();
                _columnOf.Clear();
                foreach (var column in columns)
                {
                    var grid = MakeColumn(column);
                    AlertGrid.Columns.Add(grid);
                    _columnOf[grid] = column;
                    if (!notesRight && _columnMode == PriceAlertColumnMode.Auto && !allCore)
                    {
                        // Symbol gets the only star weight; every other column is held at its
                        // minimum.
                        if (column.Key == "Symbol")
                            _fitter.Add(grid, 1, MinOf(column)); // the flexible star
                        else
                            _fitter.AddFixed(grid, MinOf(column));
                    }
                    else if (!notesRight)
                        _fitter.Add(grid, _likedWidths || _columnMode == PriceAlertColumnMode.Auto ? PreferredOf(column) : MinOf(column), MinOf(column));
                    else if (column.Key == "Notes")
                        _fitter.Add(grid, 1, MinOf(column));
                    else
                        _fitter.AddFixed(grid, _likedWidths && IsLikedColumn(column) ? PreferredOf(column) : MinOf(column));
                }
            }
            finally
            {
                _buildingColumns = false;
            }
            ShowSortArrow();
            _fitter.Fit();
            // Run at Loaded priority so the columns menu button is fitted after the new headers
            // have been laid out.
            Dispatcher.BeginInvoke(new Action(FitColumnsMenuButton), DispatcherPriority.Loaded);
        }

        /// <summary>The columns left out for lack of width.</summary>
        public IReadOnlyList<string> NarrowHiddenColumns => _fitHidden.ToList();

        /// <summary>
        /// Text columns read the row object through a binding, so a change to the row redraws the cell.
        /// Columns with a template of their own are given it by key.
        /// </summary>
        private DataGridColumn MakeColumn(PriceAlertColumn column)
        {
            DataGridColumn grid;
            // Symbol and, in automatic mode, Triggered build their templates in code; any other
            // column uses a resource named for its key if one exists.
            var templateKey = column.Key == "Symbol" ? (object)SymbolTemplate()
                : column.Key == "Triggered" && _columnMode == PriceAlertColumnMode.Auto ? (object)TimeFirstTemplate()
                : TryFindResource("Pa.Cell." + column.Key);
            if (templateKey is DataTemplate template)
            {
                var templated = new DataGridTemplateColumn { CellTemplate = template };
                if (column.Key == "Symbol")
                    templated.CellStyle = SymbolCellStyle();
                if (column.SortKey != null)
                    templated.SortMemberPath = column.Key;
                grid = templated;
            }
            else
            {
                var text = new DataGridTextColumn
                {
                    Binding = new System.Windows.Data.Binding(column.TextProperty) { Mode = System.Windows.Data.BindingMode.OneWay },
                    ElementStyle = (Style)FindResource(column.Align == PriceAlertAlign.Right ? "Pa.CellRight" : "Pa.CellLeft")
                };
                grid = text;
            }
            grid.Header = column.Header;
            grid.CanUserSort = column.SortKey != null;
            if (column.Align == PriceAlertAlign.Right)
                grid.HeaderStyle = (Style)FindResource("Pa.HeaderRight");
            else if (column.Align == PriceAlertAlign.Center)
                grid.HeaderStyle = (Style)FindResource("Pa.HeaderCenter");
            return grid;
        }

        /// <summary>
        /// The header's own arrow is the one marker of the sort, so it never lands on a second column.
        /// </summary>
        private void ShowSortArrow()
        {
            // Every built column is set, clearing the arrow the grid may have left on the
            // previously sorted column.
            foreach (var pair in _columnOf)
                pair.Key.SortDirection = pair.Value == _sortColumn
                    ? (_sortDescending ? System.ComponentModel.ListSortDirection.Descending
                        : System.ComponentModel.ListSortDirection.Ascending)
                    : (System.ComponentModel.ListSortDirection?)null;
        }

        private void AlertGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            e.Handled = true; // the grid never sorts its own view; the list sorts itself
            // A header with no sort key, or a column not built by this view, does nothing.
            if (!_columnOf.TryGetValue(e.Column, out var column) || column.SortKey == null)
                return;
            if (column == _sortColumn)
                _sortDescending = !_sortDescending;
            else
            {
                _sortColumn = column;
                // A newly chosen column starts in its own preferred direction; clicking it again
                // flips it.
                _sortDescending = column.FirstDescending;
            }
            ShowSortArrow();
            ApplyView();
            RaiseDisplayChanged();
        }

        /// <summary>
        /// Reordering drags the grid's own headers. The shown columns are written back into the layout's
        /// visible order, leaving the columns the width shut off where they were.
        /// </summary>
        private void AlertGrid_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            if (_buildingColumns)
                return;
            // only manual mode keeps an order of its own
            if (_columnMode != PriceAlertColumnMode.Manual)
                return;
            // The shown columns in their new on-screen order.
            var shownGrid = _columnOf.OrderBy(p => p.Key.DisplayIndex).Select(p => p.Value.Key).ToList();
            // the shown columns take the slots they held in the layout, in their new order
            var current = _layout.Visible.Select(c => c.Key).ToList();
            var slots = new List<int>();
            // Example: layout A,B,C,D with B and D shown and dragged to D,B gives slots 1 and 3,
            // so the layout becomes A,D,C,B.
            for (int i = 0; i < current.Count; i++)
                if (shownGrid.Contains(current[i]))
                    slots.Add(i);
            for (int i = 0; i < slots.Count && i < shownGrid.Count; i++)
                current[slots[i]] = shownGrid[i];
            _layout.ArrangeVisible(current);
            RaiseDisplayChanged();
        }

        /// <summary>
        /// Applies a copy of the given column layout.
        /// </summary>
        public void SetColumns(PriceAlertColumnLayout layout)
        {
            // A copy, so later reordering does not change the caller's layout.
            _layout = layout.Clone();
            BuildColumns();
            RaiseDisplayChanged();
        }

        #endregion
    }
}
