/*
 * Copies one TiqColumn's fields into its controls when built and writes them back only when OK
 * passes its check, so Cancel leaves the indicator untouched and OK changes the caller's object
 * directly. The pane list holds "New pane" at index 0 and the chart areas after it, so the
 * constructor and Ok_Click both shift by one between combo index and area index. Delete also ends
 * with OK, so callers must read DeleteIndicator before treating OK as a save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace CyleNia.TIProGUI.Charting
{
    /// <summary>
    /// The indicator administrator's editor: name, short name, reference name, formula, colour,
    /// type and pane of one indicator. With no indicator passed in it makes a new one. Delete
    /// closes with OK and DeleteIndicator set; the edited indicator is ChartIndicator.
    /// </summary>
    public class ModifyIndicator : Form
    {
        private const string NewPane = "New pane";
        private readonly List<ChartArea> _chartAreas;
        private readonly TextBox _name = new TextBox { Width = 260 };
        private readonly TextBox _abbreviatedName = new TextBox { Width = 260 };
        private readonly TextBox _referenceName = new TextBox { Width = 260 };
        private readonly TextBox _code = new TextBox { Width = 260, Height = 80, Multiline = true, ScrollBars = ScrollBars.Vertical };
        private readonly ComboBox _type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
        private readonly ComboBox _pane = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
        private readonly Button _color = new Button { Width = 60, FlatStyle = FlatStyle.Flat };

        public ModifyIndicator(TiqColumn indicator, List<ChartArea> chartAreas)
        {
            // A null area list still leaves "New pane" as the only choice, and keeps IndexOf here
            // and indexing in Ok_Click from failing on null.
            _chartAreas = chartAreas ?? new List<ChartArea>();
            ChartIndicator = indicator ?? new TiqColumn();
            Text = indicator == null ? "Create New Indicator" : "Modify Indicator: " + indicator.DisplayName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            _name.Text = ChartIndicator.DisplayName;
            _abbreviatedName.Text = ChartIndicator.AbbreviatedName;
            _referenceName.Text = ChartIndicator.ReferenceName;
            _code.Text = ChartIndicator.Code;
            _color.BackColor = ChartIndicator.Color;
            // The chosen colour lives in the button's BackColor; the dialog starts from it and
            // cancelling keeps it.
            _color.Click += (s, e) =>
            {
                using (var dialog = new ColorDialog { Color = _color.BackColor })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        _color.BackColor = dialog.Color;
                }
            };
            // Items are the enum values themselves, so Ok_Click can cast SelectedItem back without
            // parsing.
            foreach (IndicatorType type in Enum.GetValues(typeof(IndicatorType)))
                _type.Items.Add(type);
            _type.SelectedItem = ChartIndicator.IndicatorType;
            _pane.Items.Add(NewPane);
            foreach (var area in _chartAreas)
                _pane.Items.Add(area.Tag?.ToString() ?? area.Name);
            // Combo index is area index plus one: no area, or one not in the list (IndexOf gives
            // -1), selects 0, "New pane"; an area at list index 2 selects 3.
            _pane.SelectedIndex = (ChartIndicator.ChartArea == null ? -1 : _chartAreas.IndexOf(ChartIndicator.ChartArea)) + 1;

            var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
            AddRow(table, "Name", _name);
            AddRow(table, "Short name", _abbreviatedName);
            AddRow(table, "Reference name", _referenceName);
            AddRow(table, "Formula", _code);
            AddRow(table, "Type", _type);
            AddRow(table, "Colour", _color);
            AddRow(table, "Pane", _pane);

            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            // No DialogResult here, unlike Cancel, so a failed check in Ok_Click keeps the form
            // open; Ok_Click sets OK itself.
            var ok = new Button { Text = "OK" };
            ok.Click += Ok_Click;
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            // Delete is offered only when an existing indicator is being edited.
            if (indicator != null)
            {
                var delete = new Button { Text = "Delete" };
                delete.Click += (s, e) =>
                {
                    // Set before closing so the caller sees it after ShowDialog; the edited fields
                    // are not written back on delete.
                    DeleteIndicator = true;
                    DialogResult = DialogResult.OK;
                    Close();
                };
                buttons.Controls.Add(delete);
            }
            table.Controls.Add(buttons);
            table.SetColumnSpan(buttons, 2);
            Controls.Add(table);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public TiqColumn ChartIndicator { get; private set; }

        public bool DeleteIndicator { get; private set; }

        /// <summary>
        /// A two-column table fills left to right, so each label and its control share a row and
        /// rows follow the call order.
        /// </summary>
        private static void AddRow(TableLayoutPanel table, string label, Control control)
        {
            table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(control);
        }

        private void Ok_Click(object sender, EventArgs e)
        {
            // Only reference name and formula are required, and whitespace alone counts as empty;
            // on failure the dialog stays open and nothing is written.
            if (string.IsNullOrWhiteSpace(_referenceName.Text) || string.IsNullOrWhiteSpace(_code.Text))
            {
                MessageBox.Show(this, "An indicator needs a reference name and a formula.", Text);
                return;
            }
            ChartIndicator.DisplayName = _name.Text.Trim();
            ChartIndicator.AbbreviatedName = _abbreviatedName.Text.Trim();
            ChartIndicator.ReferenceName = _referenceName.Text.Trim();
            ChartIndicator.Code = _code.Text.Trim();
            ChartIndicator.Color = _color.BackColor;
            // Guards against no selection, in which case the type is left as it was.
            if (_type.SelectedItem is IndicatorType)
                ChartIndicator.IndicatorType = (IndicatorType)_type.SelectedItem;
            // Undoes the one-slot shift: combo index 3 gives _chartAreas[2]; index 0 gives -1, so
            // no area and an empty area name.
            int pane = _pane.SelectedIndex - 1;
            ChartIndicator.ChartArea = pane >= 0 ? _chartAreas[pane] : null;
            ChartIndicator.ChartAreaName = pane >= 0 ? _chartAreas[pane].Name : "";
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
