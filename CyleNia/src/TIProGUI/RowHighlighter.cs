/*
 * Fades the background of the DataGridView row bound to a given RowData from a highlight color to
 * the row template's back color. A two-stop gradient maps 100 percent to the highlight and 0 to
 * the template color. Start paints the first step, then a WinForms timer repaints every step
 * milliseconds and lowers the percent by step/duration each time. Each paint finds the row again,
 * since the grid's rows may have been re-bound, and the selection colors follow the fade until
 * they are restored at zero. Counts of cached versus searched row lookups are logged when the fade
 * ends.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    public class RowHighlighter
    {
        public Color HighlightColor { get { return _highlightColor; } }
        public int Duration { get { return _duration; } }
        public RowData? RowData { get { return _rowData; } }
        public DataGridView? Grid { get { return _grid; } }
        public int Step { get { return _step; } }

        public string IDField
        {
            get { return _idField; }
            set { _idField = value; }
        }

        private static int DEFAULT_DURATION = 10 * 1000; // ten seconds

        private Color _highlightColor = Color.Yellow;
        private int _duration = DEFAULT_DURATION; // ms
        private int _step = 250; // ms

        /// <summary>
        /// Current gradient position, counted down from 100 toward 0 by DecrementHighlight.
        /// </summary>
        private double _currentPercentHighlighted = 100;
        private string _idField = "";

        private RowData? _rowData;
        private DataGridView? _grid;
        private Timer? _highlightTimer;
        private GradientInfo? _gradientInfo;
        private Color? _originalSelectionBackColor;
        private Color? _originalSelectionForeColor;
        private int _cacheRetrievals;
        private int _rowLookups;
        private DateTime _startTime;
        private DateTime _endTime;

        private DataGridViewRow? _row;

        /// <summary>
        /// grid must be non-null, because CreateGradientInfo reads its row template straight away.
        /// </summary>
        public RowHighlighter (DataGridView grid, RowData rowData, Color highlightColor, int duration = 10000, int step = 250, string idField = "")
        {
            _grid = grid;
            _rowData = rowData;
            _highlightColor = highlightColor;
            _duration = duration;
            _step = step;
            _idField = idField;

            CreateGradientInfo();
        }

        /// <summary>
        /// Paints the row at full highlight, then lowers the percent before the timer starts, so
        /// the first tick paints the next step instead of repeating 100.
        /// </summary>
        public void Start ()
        {
            var row = GetBoundRow();

            RememberSelectionColors();
            SetBackground(_currentPercentHighlighted, row!);
            DecrementHighlight();
            StartTimer();
        }

        private void RememberSelectionColors ()
        {
            if (_grid != null)
            {
                _originalSelectionBackColor = _grid.DefaultCellStyle.SelectionBackColor;
                _originalSelectionForeColor = _grid.DefaultCellStyle.SelectionForeColor;
            }
        }

        private void CreateGradientInfo ()
        {
            _gradientInfo = new GradientInfo();
            _gradientInfo.Add(100, HighlightColor);
            _gradientInfo.Add(0, _grid!.RowTemplate.DefaultCellStyle.BackColor);
        }

        private void DecrementHighlight ()
        {
            // With the defaults, 250 / 10000 * 100 = 2.5 percent per step, so 40 steps take the
            // value from 100 to exactly 0.
            var percentPerStep = _step / (double)_duration * 100.0;
            _currentPercentHighlighted -= percentPerStep;
        }

        private void StartTimer ()
        {
            _highlightTimer = new Timer();
            _highlightTimer.Interval = _step;
            _highlightTimer.Tick += new EventHandler(_highlightTimer_Tick);
            _highlightTimer.Start();

            _startTime = DateTime.Now;
        }

        private void _highlightTimer_Tick (object sender, EventArgs e)
        {
            var row = GetBoundRow();

            SetBackground(_currentPercentHighlighted, row!);

            // The tick that paints 0 is the last one: it stops and disposes the timer instead of
            // decrementing again. With the defaults that is the fortieth tick after Start, about
            // ten seconds in.
            if (_currentPercentHighlighted > 0)
            {
                DecrementHighlight();
            }
            else
            {
                _highlightTimer!.Stop();
                _highlightTimer.Dispose();

                _endTime = DateTime.Now;
                var ellapsedTime = _endTime - _startTime;
                GuiEnvironment.LogMessage("[RowHighlighter] Done highlighting.  Cache retrievals: " + _cacheRetrievals + ", lookups: " + _rowLookups + ", duration: " + ellapsedTime.TotalMilliseconds + "ms, original: " + _duration + "ms");


            }
        }

        /// <summary>
        /// Returns null when no grid row matches; SetBackground then does nothing for that step.
        /// </summary>
        private DataGridViewRow? GetBoundRow ()
        {
            // use bring the cached RowData when we can
            if (_row != null && RowDataEquals(_rowData, (RowData)_row.DataBoundItem))
            {
                _cacheRetrievals++;
                return _row;
            }

            // use linear search when we have to
            _rowLookups++;
            foreach (DataGridViewRow row in _grid!.Rows)
            {
                var rowData = (RowData)row.DataBoundItem;
                if (RowDataEquals(_rowData, rowData))
                {
                    // SetBackground ignores a null row, so on the first search, when nothing is
                    // cached yet, this reset has no effect.
                    SetBackground(0, _row!); // reset color for old row that's no longer active
                    _row = row; // cache it
                    return row;
                }
            }

            return null;
        }

        private bool RowDataEquals (RowData? rowDataA, RowData? rowDataB)
        {
            // With an IDField set, two rows match when that field's string values are equal, even
            // if they are different RowData objects; otherwise the comparison falls back to ==.
            if (this._idField != "" && rowDataA != null && rowDataB != null)
            {
                return rowDataA.GetAsString(_idField, "") == rowDataB.GetAsString(_idField, "");
            }
            return rowDataA == rowDataB;
        }

        private void SetBackground (double percentHighlighted, DataGridViewRow row)
        {
            var backgroundColor = _gradientInfo!.GetColor(percentHighlighted); // gradient
            if (row != null)
            {
                // Selection colors are captured here if Start has not already done so, because the
                // zero-percent branch needs them.
                if (_originalSelectionForeColor == null)
                {
                    RememberSelectionColors();
                }
                // Style changes run through InvokeIfRequired on the grid, so a call made from
                // another thread is applied on the grid's UI thread.
                MiscHelper.InvokeIfRequired((Control)_grid!, () =>
                {
                    row.DefaultCellStyle.BackColor = backgroundColor;
                    row.DefaultCellStyle.ForeColor = GradientInfo.AltColor(backgroundColor);
                    // Only an exact zero restores the remembered selection colors; at any other
                    // percent a selected row takes the gradient color too, so selection does not
                    // hide the fade.
                    if (percentHighlighted == 0)
                    {
                        row.DefaultCellStyle.SelectionBackColor = _originalSelectionBackColor!.Value;
                        row.DefaultCellStyle.SelectionForeColor = _originalSelectionForeColor!.Value;
                    }
                    else
                    {
                        row.DefaultCellStyle.SelectionBackColor = backgroundColor;
                        row.DefaultCellStyle.SelectionForeColor = GradientInfo.AltColor(backgroundColor);
                    }
                });
            }
        }
    }
}
