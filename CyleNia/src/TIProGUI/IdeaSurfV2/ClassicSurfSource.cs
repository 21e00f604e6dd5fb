/*
 * Wraps a classic grid window that implements Surfable as a surf source. Top asks the Surfable for
 * rows and keeps those that have a symbol. Show selects the picked row, recolors the grid's
 * selection from its background, and hooks a painting handler that draws a gold bar on the
 * selected row's first visible cell. Clear runs the Surfable's post-surf step, unhooks the bar and
 * restores the saved selection color. Calls into the Surfable are wrapped so that failures degrade
 * quietly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Surfer;

namespace CyleNia.TIProGUI.IdeaSurfV2 {
    internal sealed class ClassicSurfSource : ISurfSource {
        readonly Form _form;
        readonly Surfable _surfable;
        /// <summary>
        /// Holds the selection back color from before the first Show. Null means there is nothing
        /// to restore.
        /// </summary>
        Color? _originalBack;
        /// <summary>
        /// Width in pixels of the bar painted at the left edge of the selected row.
        /// </summary>
        internal const int BarWidth = 5;
        /// <summary>
        /// The grid whose CellPainting event currently carries the bar handler, or null when no
        /// grid does.
        /// </summary>
        DataGridView _barGrid;
        /// <summary>
        /// Bar color from the last Show, read by the painting handler.
        /// </summary>
        Color _gold;
        public ClassicSurfSource(Form form, Surfable surfable) { _form = form; _surfable = surfable; }
        /// <summary>
        /// The "classic:" prefix keeps these keys apart from keys that other sources build from the
        /// same type and title.
        /// </summary>
        public string Key => "classic:" + _form.GetType().Name + "|" + Title;
        public string Title => SafeTitle();
        public string Kind {
            get {
                string type = _form.GetType().Name;
                // These are case-insensitive substring tests checked in order, so a type name
                // containing both "TopList" and "Strategy" reports "Top List".
                if (type.IndexOf("TopList", StringComparison.OrdinalIgnoreCase) >= 0) return "Top List";
                if (type.IndexOf("LimitAlert", StringComparison.OrdinalIgnoreCase) >= 0) return "Price Alerts";
                if (type.IndexOf("Strategy", StringComparison.OrdinalIgnoreCase) >= 0) return "Holly";
                return "List";
            }
        }
        public Form Window => _form;
        public object Identity => _form;
        public bool IsShowing {
            // The window counts as showing only while the form is open and the Surfable reports
            // Available; any exception counts as not showing.
            get { try { return SurfSources.IsOpen(_form) && _surfable.SurfStatus() == SurfStatus.Available; } catch (Exception) { return false; } }
        }
        /// <summary>
        /// Falls back to the form caption if the Surfable's title throws.
        /// </summary>
        string SafeTitle() {
            try { return SurfSources.TitleOf(_surfable.WindowTitle()); }
            catch (Exception) { return SurfSources.TitleOf(_form.Text); }
        }
        public IReadOnlyList<SurfPick> Top(int count) {
            var picks = new List<SurfPick>();
            List<RowData> rows;
            // A null result is treated as empty, and a throw returns no picks. Take(count) caps
            // the rows, and rows without a symbol are skipped, so the result can be shorter than
            // count.
            try { rows = _surfable.Surf(count) ?? new List<RowData>(); } catch (Exception) { return picks; }
            foreach (RowData row in rows.Take(count)) {
                string symbol = row == null ? null : CommonAlertFields.GetSymbol(row, "");
                if (string.IsNullOrEmpty(symbol)) continue;
                picks.Add(new SurfPick { Symbol = symbol, Exchange = CommonAlertFields.GetExchange(row, ""),
                     Row = row, Item = row, Source = this, Rank = picks.Count });
            }
            return picks;
        }
        public void Show(SurfPick pick) {
            try {
                _surfable.SelectItem(pick.Row);
                DataGridView grid = _surfable.GetDataGridView();
                if (grid == null) return;
                // The color is saved only once, so a later Show does not record the surf wash as
                // the original.
                if (!_originalBack.HasValue) _originalBack = grid.DefaultCellStyle.SelectionBackColor;
                Color gold, wash, ink;
                SurfSources.SurfColorsForGrid(grid, out gold, out wash, out ink);
                _gold = gold;
                grid.DefaultCellStyle.SelectionBackColor = wash;
                grid.DefaultCellStyle.SelectionForeColor = ink;
                // When the grid instance changes, the old grid is unhooked first. This way at most
                // one grid carries the handler, and it is never added twice to the same grid.
                if (!ReferenceEquals(_barGrid, grid)) {
                    TakeBarOff();
                    grid.CellPainting += Grid_CellPainting;
                    _barGrid = grid;
                }
                grid.Invalidate();
            } catch (Exception) { }
        }
        public void Clear() {
            // TakeBarOff runs before the grid lookup, so the bar comes off even when the grid is
            // null or no color was saved.
            try { _surfable.PostSurfingLogic(); TakeBarOff();
                DataGridView grid = _surfable.GetDataGridView();
                if (grid == null || !_originalBack.HasValue) return;
                grid.DefaultCellStyle.SelectionBackColor = _originalBack.Value;
                // The original fore color was never saved, so it is derived from the restored back
                // color instead.
                grid.DefaultCellStyle.SelectionForeColor = GradientInfo.AltColor(_originalBack.Value);
                grid.ClearSelection();
                _originalBack = null; grid.Invalidate();
            } catch (Exception) { }
        }
        void TakeBarOff() {
            if (_barGrid == null) return;
            // Unhooks the handler and repaints the old grid so the bar disappears from it.
            _barGrid.CellPainting -= Grid_CellPainting;
            _barGrid.Invalidate();
            _barGrid = null;
        }
        void Grid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e) {
            DataGridView grid = (DataGridView)sender;
            // Header cells (negative indices) and row indices past the current row count are
            // ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.RowIndex >= grid.Rows.Count) return;
            if ((grid.Rows.GetRowState(e.RowIndex) & DataGridViewElementStates.Selected) == 0) return;
            DataGridViewColumn first = grid.Columns.GetFirstColumn(DataGridViewElementStates.Visible);
            if (first == null || first.Index != e.ColumnIndex) return;
            // The cell is painted normally first and the bar drawn on top. The event is then
            // marked handled so the grid does not paint over the bar.
            e.Paint(e.ClipBounds, DataGridViewPaintParts.All);
            using (SolidBrush brush = new SolidBrush(_gold))
                e.Graphics.FillRectangle(brush, e.CellBounds.Left, e.CellBounds.Top, BarWidth, e.CellBounds.Height);
            e.Handled = true;
        }
    }
}
