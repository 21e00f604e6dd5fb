using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Colors a column by its values: the gradient's points (a value and its color) in a list,
    /// each one editable, with a strip that previews the whole gradient. The caller hands in the
    /// GradientColorChooser to edit and reads its GradientInfo back after OK.
    /// </summary>
    public class TopListColorChooser : Form
    {
        public static readonly WindowIconCache WindowIconCache = new WindowIconCache("TOP_LIST_COLOR_CHOOSER");

        private readonly IConnectionMaster _connectionMaster;
        private readonly ListView _points = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
        private readonly Panel _preview = new Panel { Dock = DockStyle.Top, Height = 24 };
        private readonly Label _title = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
        private readonly NumericUpDown _value = new NumericUpDown { DecimalPlaces = 2, Minimum = -1000000000, Maximum = 1000000000, Width = 110 };
        private readonly Button _color = new Button { Text = "Color…", AutoSize = true };
        private GradientColorChooser _gradientColorChooser;
        private GradientInfo _working = new GradientInfo();
        private ColumnInfo _column;
        private Color _nextColor = Color.LightGreen;

        public TopListColorChooser(IConnectionMaster connectionMaster, bool allColumns)
        {
            _connectionMaster = connectionMaster;
            Text = "Column colors";
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(380, 360);
            Font = GuiEnvironment.FontSettings ?? Font;
            WindowIconCache.SetIcon(this);

            _points.Columns.Add("Value", 150);
            _points.Columns.Add("Color", 180);
            _points.SelectedIndexChanged += (s, e) => ShowSelected();
            _preview.Paint += PaintPreview;

            var add = new Button { Text = "Add", AutoSize = true };
            add.Click += (s, e) => AddPoint((double)_value.Value, _nextColor);
            var remove = new Button { Text = "Remove", AutoSize = true };
            remove.Click += (s, e) => RemoveSelected();
            _color.Click += (s, e) => ChooseColor();
            var clear = new Button { Text = "Clear", AutoSize = true };
            clear.Click += (s, e) => { _working = new GradientInfo(); RefreshPoints(); };
            var editor = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(4) };
            editor.Controls.AddRange(new Control[] { new Label { Text = "Value", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, _value, _color, add, remove, clear });

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
            ok.Click += (s, e) => { if (_gradientColorChooser != null) _gradientColorChooser.GradientInfo = _working; };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(4) };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = cancel;

            Controls.Add(_points);
            Controls.Add(_preview);
            Controls.Add(_title);
            Controls.Add(editor);
            Controls.Add(buttons);
        }

        /// <summary>The gradient being edited; its current points are loaded into the list.</summary>
        public GradientColorChooser GradientColorChooser
        {
            get { return _gradientColorChooser; }
            set
            {
                _gradientColorChooser = value;
                GradientInfo start = value?.GradientInfo;
                if ((start == null || start.Empty()) && _column != null && _column.GradientInfo != null)
                    start = _column.GradientInfo;
                _working = start == null ? new GradientInfo() : start.DeepCopy();
                if (value != null && _column != null)
                    value.FieldInternalCode = _column.InternalCode;
                RefreshPoints();
            }
        }

        /// <summary>Edits the colors of this one column.</summary>
        public void LimitToColumn(ColumnInfo column)
        {
            _column = column;
            _title.Text = column == null ? "" : "Colors for " + (string.IsNullOrEmpty(column.Description) ? column.InternalCode : column.Description);
        }

        private void AddPoint(double value, Color color)
        {
            if (_working.Map.ContainsKey(value))
                _working.Map.Remove(value);
            _working.Add(value, color);
            RefreshPoints();
        }

        private void RemoveSelected()
        {
            if (_points.SelectedItems.Count == 0)
                return;
            _working.Map.Remove((double)_points.SelectedItems[0].Tag);
            RefreshPoints();
        }

        private void ChooseColor()
        {
            using (var dialog = new ColorDialog { Color = _nextColor, FullOpen = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                _nextColor = dialog.Color;
                _color.BackColor = _nextColor;
                // With a point selected the new color goes on it at once.
                if (_points.SelectedItems.Count > 0)
                    AddPoint((double)_points.SelectedItems[0].Tag, _nextColor);
            }
        }

        private void ShowSelected()
        {
            if (_points.SelectedItems.Count == 0)
                return;
            double value = (double)_points.SelectedItems[0].Tag;
            _value.Value = (decimal)Math.Max((double)_value.Minimum, Math.Min((double)_value.Maximum, value));
            _nextColor = _working.Map[value].At;
            _color.BackColor = _nextColor;
        }

        private void RefreshPoints()
        {
            _points.Items.Clear();
            foreach (KeyValuePair<double, GradientInfo.ColorForPoint> point in _working.Map)
            {
                var item = new ListViewItem(point.Key.ToString("N2", CultureInfo.CurrentCulture)) { Tag = point.Key, UseItemStyleForSubItems = false };
                item.SubItems.Add(new ListViewItem.ListViewSubItem(item, ColorTranslator.ToHtml(point.Value.At)) { BackColor = point.Value.At });
                _points.Items.Add(item);
            }
            _preview.Invalidate();
        }

        private void PaintPreview(object sender, PaintEventArgs e)
        {
            if (_working.Empty())
                return;
            double low = _working.Map.Keys.First(), high = _working.Map.Keys.Last();
            int width = Math.Max(1, _preview.ClientSize.Width);
            for (int x = 0; x < width; x++)
            {
                double value = high == low ? low : low + (high - low) * x / (width - 1.0);
                using (var pen = new Pen(_working.GetColor(value)))
                    e.Graphics.DrawLine(pen, x, 0, x, _preview.ClientSize.Height);
            }
        }
    }
}
