using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// The column widths the user chose, by column code: kept as the grid is refitted, saved with
    /// the window (ColumnWidths) and put back when it is restored (SetColumnWidths).
    /// grid.Columns[i] is the column of _columns[i].
    /// </summary>
    public partial class AlertWindowV2View
    {
        /// <summary>The chosen widths by column code, at the grid's current size.</summary>
        public IReadOnlyDictionary<string, double> ColumnWidths
        {
            get { return new Dictionary<string, double>(_columnWidths, StringComparer.Ordinal); }
        }

        /// <summary>Replaces the chosen widths, e.g. the ones a layout saved, and refits.</summary>
        public void SetColumnWidths(IDictionary<string, double> widths)
        {
            _columnWidths.Clear();
            if (widths != null)
                foreach (KeyValuePair<string, double> pair in widths)
                    if (!string.IsNullOrEmpty(pair.Key) && pair.Value > 0 && pair.Value <= AlertSavedColumnWidths.Widest)
                        _columnWidths[pair.Key] = pair.Value;
            if (_columns == null || grid.Columns.Count != _columns.Count) return;
            ApplyColumnWidths();
            _fitter.Fit();
        }

        /// <summary>Hands the remembered widths of the columns now shown to the fitter.</summary>
        private void ApplyColumnWidths()
        {
            if (_columns == null || grid.Columns.Count != _columns.Count) return;
            for (int i = 0; i < grid.Columns.Count; i++)
            {
                double width;
                if (_columnWidths.TryGetValue(_columns[i].InternalCode, out width))
                    _fitter.Choose(grid.Columns[i], width);
            }
        }

        /// <summary>A divider was dragged or double-clicked: that width is now the user's.</summary>
        private void OnUserChoseWidth()
        {
            RememberWidthsAtThisSize();
        }

        /// <summary>
        /// After each fit the chosen widths are read back at the size the grid has now, so a
        /// window saved after a resize keeps what the user sees.
        /// </summary>
        private void RememberWidthsAtThisSize()
        {
            if (_columns == null || grid.Columns.Count != _columns.Count) return;
            for (int i = 0; i < grid.Columns.Count; i++)
            {
                double? chosen = _fitter.Chosen(grid.Columns[i]);
                if (chosen.HasValue)
                    _columnWidths[_columns[i].InternalCode] = chosen.Value;
            }
        }
    }
}
