/*
 * Edits a working copy of a gradient as a list of value stops, each with a colour. An owner-drawn
 * list shows a swatch per stop, and a strip previews the blended colours from the lowest to the
 * highest stop. The field box is filled on Load, first with the current field and then, when the
 * server's top list catalogue arrives, with its filters and optionally its display-only fields.
 * GradientColorChooser and LimitToColumn must be set before the dialog is shown, because Load
 * reads them. Only the OK click writes back, through Keep.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The classic "colors" dialog of a grid: which field colours the rows (or, limited to one
    /// column, that column) and the gradient, as a list of values each with its colour. It edits
    /// a copy; OK writes the field and the gradient into the GradientColorChooser it was given.
    /// </summary>
    public class TopListColorChooser : Form
    {
        /// <summary>
        /// One static cache sets the icon of every instance.
        /// </summary>
        public static readonly WindowIconCache WindowIconCache = new WindowIconCache("TOP_LIST_COLOR_CHOOSER");

        private readonly IConnectionMaster _connectionMaster;
        private readonly bool _includeDisplayOnlyFields;
        private GradientColorChooser _chooser;
        /// <summary>
        /// Working copy; the chooser's own gradient is untouched until Keep, so Cancel discards all
        /// edits.
        /// </summary>
        private GradientInfo _gradient = new GradientInfo();
        /// <summary>
        /// Null unless LimitToColumn was called; read at Load and in Keep.
        /// </summary>
        private ColumnInfo _column;

        /// <summary>
        /// DropDownList lets only listed fields be picked.
        /// </summary>
        private readonly ComboBox _field = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ListBox _stops = new ListBox();
        private readonly TextBox _value = new TextBox();
        private readonly Button _add = new Button { Text = "Add..." };
        private readonly Button _change = new Button { Text = "Color..." };
        private readonly Button _remove = new Button { Text = "Remove" };
        private readonly Panel _preview = new Panel { BorderStyle = BorderStyle.FixedSingle };

        /// <param name="includeDisplayOnlyFields">Also offer the fields that only show a value
        /// (not only the filters) when the field is picked here.</param>
        public TopListColorChooser(IConnectionMaster connectionMaster, bool includeDisplayOnlyFields)
        {
            _connectionMaster = connectionMaster;
            _includeDisplayOnlyFields = includeDisplayOnlyFields;
            Text = "Colors";
            WindowIconCache.SetIcon(this);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(380, 330);
            Font = GuiEnvironment.FontSettings;

            Label fieldLabel = new Label { Text = "Color by:", Location = new Point(8, 11), AutoSize = true };
            _field.Location = new Point(80, 8);
            _field.Size = new Size(292, 24);
            _field.DisplayMember = "Description";

            _stops.Location = new Point(8, 40);
            _stops.Size = new Size(270, 200);
            // Owner drawing lets each row show its colour swatch; the items themselves are the
            // stop values as doubles.
            _stops.DrawMode = DrawMode.OwnerDrawFixed;
            _stops.DrawItem += DrawStop;
            _stops.SelectedIndexChanged += (s, e) => EnableButtons();

            Label valueLabel = new Label { Text = "Value:", Location = new Point(286, 42), AutoSize = true };
            _value.Location = new Point(286, 60);
            _value.Size = new Size(86, 24);
            _add.Location = new Point(286, 90);
            _change.Location = new Point(286, 122);
            _remove.Location = new Point(286, 154);
            foreach (Button button in new[] { _add, _change, _remove })
                button.Size = new Size(86, 26);
            _add.Click += (s, e) => AddStop();
            _change.Click += (s, e) => ChangeStop();
            _remove.Click += (s, e) => RemoveStop();

            _preview.Location = new Point(8, 248);
            _preview.Size = new Size(364, 28);
            _preview.Paint += PaintPreview;

            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(216, 292), Size = new Size(75, 28) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(297, 292), Size = new Size(75, 28) };
            // Keep runs only for OK; Cancel never writes back.
            ok.Click += (s, e) => Keep();
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { fieldLabel, _field, _stops, valueLabel, _value, _add, _change, _remove, _preview, ok, cancel });
            // Fields load only when the form loads, so setting LimitToColumn later has no effect
            // on the box.
            Load += (s, e) => LoadFields();
            // Nothing is selected yet, so Color and Remove start disabled.
            EnableButtons();
        }

        /// <summary>The field and gradient being edited; OK writes back into it.</summary>
        public GradientColorChooser GradientColorChooser
        {
            get { return _chooser; }
            set
            {
                _chooser = value;
                // A null chooser or a chooser without a gradient starts from an empty gradient.
                _gradient = value == null || value.GradientInfo == null ? new GradientInfo() : value.GradientInfo.DeepCopy();
                FillStops();
            }
        }

        /// <summary>Colours one column only: the field is that column and cannot be changed.</summary>
        public void LimitToColumn(ColumnInfo column)
        {
            // Only stored here; LoadFields and Keep act on it.
            _column = column;
        }

        /// <summary>
        /// Pairs the internal code kept by Keep with the text shown in the box.
        /// </summary>
        private sealed class Field
        {
            public string InternalCode { get; set; }
            public string Description { get; set; }
        }

        private void LoadFields()
        {
            _field.Items.Clear();
            if (_column != null)
            {
                // A limited dialog offers just this column and disables the box, so the field
                // cannot change.
                _field.Items.Add(new Field { InternalCode = _column.InternalCode, Description = _column.Description });
                _field.SelectedIndex = 0;
                _field.Enabled = false;
                return;
            }
            // With no chooser the current code is empty and no placeholder entry is added.
            string current = _chooser == null ? "" : _chooser.FieldInternalCode;
            if (!string.IsNullOrEmpty(current))
            {
                // Placeholder showing the raw code, so the current field is visible until the
                // server reply replaces the list.
                _field.Items.Add(new Field { InternalCode = current, Description = current });
                _field.SelectedIndex = 0;
            }
            if (_connectionMaster == null)
                return;
            // The fields come from the server's top list catalogue; the reply comes later.
            ConfigurationWindowManager manager = new ConfigurationWindowManager();
            // The callback hands the work to the UI thread with BeginInvoke, and skips it if the
            // window was already disposed.
            manager.LoadFromServer(_connectionMaster, ConfigurationType.TopList, loaded =>
            {
                if (IsDisposed) return;
                BeginInvoke(new MethodInvoker(() => FillFields(loaded, current)));
            }, null, null, true);
        }

        private void FillFields(ConfigurationWindowManager loaded, string current)
        {
            // Checked again because the window can close between BeginInvoke and this call.
            if (IsDisposed) return;
            // Null lists count as empty; filters come first, then display-only fields when asked
            // for.
            IEnumerable<IDisplayColumn> columns = (loaded.FiltersInOrder ?? new List<Filter>()).Cast<IDisplayColumn>();
            if (_includeDisplayOnlyFields)
                columns = columns.Concat((loaded.DisplayOnlyFieldsInOrder ?? new List<DisplayOnlyField>()).Cast<IDisplayColumn>());
            // Drops the placeholder. If the current code is not in the catalogue nothing is
            // selected, and Keep then leaves the chooser's field unchanged.
            _field.Items.Clear();
            foreach (IDisplayColumn column in columns)
            {
                Field field = new Field { InternalCode = column.InternalCode, Description = column.Description };
                _field.Items.Add(field);
                // Matches by internal code; with duplicate codes the last match stays selected.
                if (column.InternalCode == current) _field.SelectedItem = field;
            }
        }

        private void FillStops()
        {
            _stops.Items.Clear();
            // The list follows the map's key order; PaintPreview takes the first key as the low
            // end and the last as the high end.
            foreach (double value in _gradient.Map.Keys)
                _stops.Items.Add(value);
            EnableButtons();
            _preview.Invalidate();
        }

        private void EnableButtons()
        {
            // Both buttons act on the selected stop, so both need one.
            _change.Enabled = _remove.Enabled = _stops.SelectedItem != null;
        }

        private void DrawStop(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            // The list can ask to draw index -1 when it is empty.
            if (e.Index < 0 || e.Index >= _stops.Items.Count) return;
            double value = (double)_stops.Items[e.Index];
            Rectangle swatch = new Rectangle(e.Bounds.Left + 2, e.Bounds.Top + 2, 28, e.Bounds.Height - 4);
            // The list item is the exact double key into the map.
            using (Brush brush = new SolidBrush(_gradient.Map[value].At))
                e.Graphics.FillRectangle(brush, swatch);
            // At most four decimals, in the user's culture; 1.23456 shows as 1.2346.
            TextRenderer.DrawText(e.Graphics, value.ToString("0.####", CultureInfo.CurrentCulture), e.Font,
                new Point(swatch.Right + 6, e.Bounds.Top + 1), e.ForeColor);
            e.DrawFocusRectangle();
        }

        private void PaintPreview(object sender, PaintEventArgs e)
        {
            // An empty gradient leaves the panel blank.
            if (_gradient.Empty()) return;
            double low = _gradient.Map.Keys.First(), high = _gradient.Map.Keys.Last();
            // With a single stop at 5 the range becomes 5 to 6, so the strip shows one colour and
            // the span is never zero.
            if (high <= low) high = low + 1;
            int width = _preview.ClientSize.Width;
            for (int x = 0; x < width; x++)
            {
                // Maps pixels linearly onto the range: with width 101, low 0 and high 10, x = 50
                // gives 5. Math.Max keeps a one-pixel width from dividing by zero.
                double value = low + (high - low) * x / Math.Max(1, width - 1);
                using (Pen pen = new Pen(_gradient.GetColor(value)))
                    e.Graphics.DrawLine(pen, x, 0, x, _preview.ClientSize.Height);
            }
        }

        private bool TryValue(out double value)
        {
            // Parsed in the current culture, matching how DrawStop shows the values.
            if (double.TryParse(_value.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                return true;
            MessageBox.Show(this, "Type a number for the value.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            _value.Focus();
            return false;
        }

        private Color? PickColor(Color start)
        {
            using (ColorDialog dialog = new ColorDialog { Color = start, FullOpen = true })
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.Color : (Color?)null;
        }

        private void AddStop()
        {
            double value;
            if (!TryValue(out value)) return;
            // A new stop starts from the colour the gradient already gives at that value, or white
            // when there are no stops yet.
            Color? color = PickColor(_gradient.Empty() ? Color.White : _gradient.GetColor(value));
            if (!color.HasValue) return;
            _gradient.Add(value, color.Value);
            FillStops();
            // Reselects the new stop by value, which re-enables Color and Remove.
            _stops.SelectedItem = value;
        }

        private void ChangeStop()
        {
            if (!(_stops.SelectedItem is double value)) return;
            Color? color = PickColor(_gradient.Map[value].At);
            if (!color.HasValue) return;
            // The same Add call used for new stops sets the colour of an existing value.
            _gradient.Add(value, color.Value);
            FillStops();
            _stops.SelectedItem = value;
        }

        private void RemoveStop()
        {
            if (!(_stops.SelectedItem is double value)) return;
            // FillStops rebuilds the list with no selection, so the buttons disable again.
            _gradient.Map.Remove(value);
            FillStops();
        }

        /// <summary>OK: the field and the edited gradient go back to the chooser.</summary>
        private void Keep()
        {
            // With no chooser there is nothing to write back.
            if (_chooser == null) return;
            Field field = _field.SelectedItem as Field;
            // The field is written only when the dialog is not limited to a column and a field is
            // selected.
            if (field != null && _column == null)
                _chooser.FieldInternalCode = field.InternalCode;
            // Hands over the working copy itself, not another copy.
            _chooser.GradientInfo = _gradient;
        }
    }
}
