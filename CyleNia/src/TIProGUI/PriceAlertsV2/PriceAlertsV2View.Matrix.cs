/*
 * Holds the view mode and the map's settings. Each setter normalises its value, returns early when
 * nothing changes, pushes the value to MatrixChart, resyncs the chips and raises DisplayChanged.
 * InitMatrix points the chart at the same rows as the list, with a predicate that reuses the
 * list's text, and routes its clicks and keys to the handlers the list uses. Listed picks the
 * list's full filter or only its text, depending on the mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernCard;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    /// <summary>
    /// The price matrix's half of the view: the second picture of the same list, its controls, and the switch
    /// between them.
    ///
    /// The two pictures share one source, one filter and one selection. A change of selection in the list is
    /// passed on to the map, so the other picture redraws from it.
    /// </summary>
    public partial class PriceAlertsV2View
    {
        public PriceAlertViewMode ViewMode
        {
            get => _viewMode;
            set
            {
                // Setting the same mode again skips the refresh and raises no DisplayChanged.
                if (value == _viewMode) return;
                _viewMode = value;
                ApplyViewMode();
                RaiseDisplayChanged();
            }
        }

        public bool MatrixMode => _viewMode == PriceAlertViewMode.Matrix;

        /// <summary>The map's control.</summary>
        public PriceAlertMatrixChart MatrixControl => MatrixChart;

        public int MatrixClosest
        {
            get => _matrixClosest;
            set
            {
                // Snapped to an allowed value before the comparison, so a value that snaps to the
                // current one changes nothing.
                value = PriceAlertMatrix.NearestClosest(value);
                if (value == _matrixClosest) return;
                _matrixClosest = value;
                MatrixChart.Closest = value;
                SyncMatrixChips();
                RaiseDisplayChanged();
            }
        }

        public double MatrixWithin
        {
            get => _matrixWithin;
            set
            {
                value = PriceAlertMatrix.NearestWithin(value);
                if (value == _matrixWithin) return;
                _matrixWithin = value;
                MatrixChart.Within = value;
                SyncMatrixChips();
                RaiseDisplayChanged();
            }
        }

        public IReadOnlyList<PriceAlertState> MatrixStates
        {
            get => _matrixStates;
            set
            {
                var next = PriceAlertMatrix.NormalizeStates(value);
                // The comparison is on the normalised list and is order-sensitive.
                if (next.SequenceEqual(_matrixStates)) return;
                _matrixStates = next;
                MatrixChart.States = next;
                // Hiding a state must not keep a row the map cannot show selected -- the two pictures share one selection.
                foreach (var row in SelectedRows)
                    if (!PriceAlertMatrix.ShowsRow(next, row)) AlertGrid.SelectedItems.Remove(row);
                SyncMatrixChips();
                ArrangeForSize();
                RaiseDisplayChanged();
            }
        }

        public int MatrixBarForm { get; private set; }

        public string MatrixStatesSummary
        {
            get
            {
                // The default set gives an empty summary, an empty list gives "All", and any other
                // set gives its state names joined by commas.
                if (PriceAlertMatrix.IsDefaultStates(_matrixStates)) return "";
                if (_matrixStates.Count == 0) return "All";
                return string.Join(", ", _matrixStates.Select(state => state.ToString()));
            }
        }

        private void InitMatrix()
        {
            MatrixChart.SetSource(_book.Rows, MatrixListed);
            MatrixChart.States = _matrixStates;
            MatrixChart.Closest = _matrixClosest;
            MatrixChart.Within = _matrixWithin;
            MatrixChart.DotClicked += MatrixDotClicked;
            // A double click on a dot is reported like activating a symbol, with true as the
            // second argument.
            MatrixChart.DotDoubleClicked += row => SymbolActivated?.Invoke(row, true);
            MatrixChart.DotRightClicked += MatrixDotRightClicked;
            MatrixChart.BackgroundClicked += MatrixBackgroundClicked;
            MatrixChart.PreviewKeyDown += AlertGrid_PreviewKeyDown;

            // Every selection change in the list is replayed on the map.
            AlertGrid.SelectionChanged += (s, e) => SyncMatrixSelection();

            StatesChip.Click += (s, e) => OpenMatrixMenu(StatesChip, BuildStatesMenu());
            ClosestChip.Click += (s, e) => OpenMatrixMenu(ClosestChip, BuildClosestMenu());
            WithinChip.Click += (s, e) => OpenMatrixMenu(WithinChip, BuildWithinMenu());

            SyncMatrixChips();
            RefreshViewRailItem();
        }

        private bool Listed(PriceAlertRow row)
        {
            // In map mode only the text part of the filter applies, since MatrixListed copies
            // nothing but Text.
            if (!MatrixMode) return _filter.Matches(row);
            return MatrixListed(row);
        }

        /// <summary>The list's text filter, applied to the map -- so the same text filters both pictures.</summary>
        private bool MatrixListed(PriceAlertRow row)
        {
            // Copied on every call, so the map always uses the list's latest text without a change
            // hook of its own.
            _matrixFilter.Text = _filter.Text;
            return _matrixFilter.Matches(row);
        }

        private void ApplyViewMode()
        {
            var matrix = MatrixMode;
            // Selection is captured by Id before the refresh and restored after it, so the rows
            // chosen in one picture stay chosen in the other.
            var rowIds = SelectedRows.Select(r => r.Id).ToList();

            _rows.Refresh();
            RestoreSelection(rowIds);

            // Hidden, not Collapsed, so the grid keeps its layout space while the map is shown.
            AlertGrid.Visibility = matrix ? Visibility.Hidden : Visibility.Visible;
            ColumnsMenuButton.Visibility = matrix ? Visibility.Collapsed : Visibility.Visible;
            ChipBar.Visibility = matrix ? Visibility.Collapsed : Visibility.Visible;
            MatrixBar.Visibility = matrix ? Visibility.Visible : Visibility.Collapsed;

            RefreshViewRailItem();
            SyncMatrixChips();
            SyncMatrixSelection();
            UpdateChips();
            UpdateTotal();
            UpdateEmptyState();
            UpdateButtons();
            ArrangeForSize();
        }
    }
}
