/*
 * Builds one group box per indicator, the one to add first and without a Remove box, then the
 * current ones with it, and records each box's inputs in _rows. Each row pairs the indicator's own
 * IndicatorParameter objects with their NumericUpDown and holds a pane list with "New pane" first.
 * Ok_Click walks _rows in build order, writes values and panes straight into the passed-in
 * indicators and collects removals; Cancel closes without running it, so nothing changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace CyleNia.TIProGUI.Charting
{
    /// <summary>
    /// Lets the user set the parameters and the pane of the chart's indicators, remove some, and
    /// (when one is passed in) add a new one. Parameters are written into the indicators only on
    /// OK; a pane of "New pane" leaves ChartArea null so the chart gives the indicator a pane of its
    /// own. Ticked indicators end up in IndicatorsToRemove.
    /// </summary>
    public class ModifyParameters : Form
    {
        private const string NewPane = "New pane";
        private readonly List<ChartArea> _chartAreas;
        private readonly List<Row> _rows = new List<Row>();
        private readonly TiqColumn _indicatorToAdd;

        private class Row
        {
            public TiqColumn Indicator;
            public CheckBox Remove;
            public ComboBox Pane;
            /// <summary>
            /// Keys are the indicator's own parameter objects, so setting Key.Value in Ok_Click
            /// changes the indicator itself.
            /// </summary>
            public List<KeyValuePair<IndicatorParameter, NumericUpDown>> Parameters = new List<KeyValuePair<IndicatorParameter, NumericUpDown>>();
        }

        public ModifyParameters(List<TiqColumn> currentIndicators, List<ChartArea> chartAreas, TiqColumn indicatorToAdd)
        {
            _chartAreas = chartAreas ?? new List<ChartArea>();
            // Kept so Ok_Click can pick out its row by reference.
            _indicatorToAdd = indicatorToAdd;
            Text = indicatorToAdd == null ? "Indicator Parameters" : "Add " + indicatorToAdd.DisplayName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(8) };
            if (indicatorToAdd != null)
                layout.Controls.Add(BuildRow(indicatorToAdd, false));
            // A null list is treated as empty, leaving only the indicator to add, if any.
            foreach (var indicator in currentIndicators ?? new List<TiqColumn>())
                layout.Controls.Add(BuildRow(indicator, true));

            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Bottom };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var ok = new Button { Text = "OK" };
            ok.Click += Ok_Click;
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            layout.Controls.Add(buttons);
            Controls.Add(layout);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public List<TiqColumn> IndicatorsToRemove { get; } = new List<TiqColumn>();

        /// <summary>The indicator passed in to be added, with the chosen settings; null if none was.</summary>
        public TiqColumn IndicatorToAdd { get; private set; }

        private Control BuildRow(TiqColumn indicator, bool removable)
        {
            var row = new Row { Indicator = indicator };
            var box = new GroupBox { Text = indicator.DisplayName, AutoSize = true, MinimumSize = new Size(360, 0) };
            var panel = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
            foreach (var parameter in indicator.Parameters)
            {
                // Minimum and Maximum are widened to take in the current value and set before
                // Value, since NumericUpDown rejects a Value outside its range; a parameter at 100
                // with limits 1 to 50 gets 1 to 100.
                var input = new NumericUpDown
                {
                    Minimum = (decimal)Math.Min(parameter.Minimum, parameter.Value),
                    Maximum = (decimal)Math.Max(parameter.Maximum, parameter.Value),
                    DecimalPlaces = DecimalPlacesOf(parameter.Format),
                    Value = (decimal)parameter.Value
                };
                panel.Controls.Add(new Label { Text = parameter.Name, AutoSize = true, Anchor = AnchorStyles.Left });
                panel.Controls.Add(input);
                row.Parameters.Add(new KeyValuePair<IndicatorParameter, NumericUpDown>(parameter, input));
            }
            row.Pane = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
            row.Pane.Items.Add(NewPane);
            foreach (var area in _chartAreas)
                row.Pane.Items.Add(area.Tag?.ToString() ?? area.Name);
            // Pane choice: the indicator's own ChartArea object first; failing that, unless it
            // prefers its own pane, the area whose Name matches ChartAreaName; else -1, which
            // lands on "New pane" at index 0.
            int selected = indicator.ChartArea == null ? -1 : _chartAreas.IndexOf(indicator.ChartArea);
            if (selected < 0 && !indicator.PrefersOwnPane)
                selected = _chartAreas.FindIndex(x => x.Name == indicator.ChartAreaName);
            row.Pane.SelectedIndex = selected + 1;
            panel.Controls.Add(new Label { Text = "Pane", AutoSize = true, Anchor = AnchorStyles.Left });
            panel.Controls.Add(row.Pane);
            if (removable)
            {
                row.Remove = new CheckBox { Text = "Remove", AutoSize = true };
                panel.Controls.Add(row.Remove);
            }
            box.Controls.Add(panel);
            _rows.Add(row);
            return box;
        }

        /// <summary>
        /// Reads decimal places from a format such as "N2" or "F3" by stripping leading N/F
        /// letters; "F10" is capped at 6, and null, empty, "N" or any other letter gives 0.
        /// </summary>
        private static int DecimalPlacesOf(string format)
        {
            int places;
            if (!string.IsNullOrEmpty(format) && int.TryParse(format.TrimStart('N', 'n', 'F', 'f'), out places))
                return Math.Max(0, Math.Min(6, places));
            return 0;
        }

        private void Ok_Click(object sender, EventArgs e)
        {
            foreach (var row in _rows)
            {
                // Removed indicators keep their old parameters and pane; the indicator to add has
                // no Remove box, so it is never skipped here.
                if (row.Remove != null && row.Remove.Checked)
                {
                    IndicatorsToRemove.Add(row.Indicator);
                    continue;
                }
                foreach (var parameter in row.Parameters)
                    parameter.Key.Value = (double)parameter.Value.Value;
                // Same one-slot shift as the pane list: index 0 means no area and an empty area
                // name.
                int pane = row.Pane.SelectedIndex - 1;
                row.Indicator.ChartArea = pane >= 0 ? _chartAreas[pane] : null;
                row.Indicator.ChartAreaName = pane >= 0 ? _chartAreas[pane].Name : "";
                // Reference match on the indicator passed in, so IndicatorToAdd stays null on
                // cancel or when none was given.
                if (row.Indicator == _indicatorToAdd)
                    IndicatorToAdd = row.Indicator;
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
