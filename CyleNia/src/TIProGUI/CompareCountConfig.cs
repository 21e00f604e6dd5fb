/*
 * Gives a compare count window its two alert strategies, its seconds per point and its two recent
 * weights. The constructor copies the strategies into _bullConfig and _bearConfig and builds one
 * table row per setting. Each Edit button runs EditStrategy on one of those copies, and
 * ShowStrategies then redraws both labels and decides whether OK is enabled. Nothing reaches
 * Settings until OkButton_Click writes every value at once. Cancel only closes the dialog, so the
 * copies and the number boxes are dropped.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The Configure dialog of the compare count window: the bullish and the bearish alert
    /// strategy, how many seconds go into one point, and the fast and slow recent weights. It
    /// edits the Settings it is given and only when the user presses OK; the display choices
    /// (points, percent, legend) stay in the window's own menu. A new window (newWindow) needs
    /// both strategies before OK is allowed.
    /// </summary>
    public class CompareCountConfig : Form
    {
        /// <summary>
        /// Handed to the alert configuration window that EditStrategy opens.
        /// </summary>
        private readonly IConnectionMaster _connectionMaster;
        private readonly Settings _settings;
        private readonly bool _newWindow;
        /// <summary>
        /// Working copies of the two strategies; an empty string means none is chosen yet.
        /// </summary>
        private string _bullConfig;
        private string _bearConfig;

        private readonly Label _bullLabel = new Label();
        private readonly Label _bearLabel = new Label();
        private readonly NumericUpDown _seconds = new NumericUpDown();
        private readonly NumericUpDown _fastWeight = new NumericUpDown();
        private readonly NumericUpDown _slowWeight = new NumericUpDown();
        private readonly Button _okButton = new Button();

        public CompareCountConfig(IConnectionMaster connectionMaster, Settings settings, bool newWindow)
        {
            _connectionMaster = connectionMaster;
            _settings = settings;
            _newWindow = newWindow;
            // A null strategy in the settings is read as empty, so the empty-string checks in
            // ShowStrategies cover it too.
            _bullConfig = settings.BullConfigString ?? "";
            _bearConfig = settings.BearConfigString ?? "";

            Text = "Compare Count";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = GuiEnvironment.FontSettings;

            // The middle column takes all spare width: caption on the left, value in the middle,
            // Edit button on the right.
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true, Padding = new Padding(8) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // Both rows share EditStrategy; passing the field by ref lets one method update
            // whichever copy belongs to its row.
            AddStrategyRow(table, "Bullish:", _bullLabel, delegate { EditStrategy(ref _bullConfig); });
            AddStrategyRow(table, "Bearish:", _bearLabel, delegate { EditStrategy(ref _bearConfig); });

            _seconds.Minimum = 1;
            _seconds.Maximum = 3600;
            // A stored value outside the box's range would make setting Value throw, so it is
            // clamped first: 0 becomes 1 and 7200 becomes 3600.
            _seconds.Value = Math.Max(_seconds.Minimum, Math.Min(_seconds.Maximum, settings.SecondsPerDataPoint));
            AddNumberRow(table, "Seconds per point:", _seconds);
            SetUpWeight(_fastWeight, settings.FastRecentWeight);
            AddNumberRow(table, "Fast recent weight:", _fastWeight);
            SetUpWeight(_slowWeight, settings.SlowRecentWeight);
            AddNumberRow(table, "Slow recent weight:", _slowWeight);

            FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
            Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            _okButton.Text = "OK";
            _okButton.Click += OkButton_Click;
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(_okButton);
            // The buttons get the next free row, and RowCount is then raised so that row exists.
            table.Controls.Add(buttons, 0, table.RowCount);
            table.SetColumnSpan(buttons, 3);
            table.RowCount++;

            Controls.Add(table);
            AcceptButton = _okButton;
            CancelButton = cancelButton;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            MinimumSize = new Size(380, 0);
            // Fills the labels and sets OK's state before the dialog first shows.
            ShowStrategies();
        }

        private static void SetUpWeight(NumericUpDown weight, double value)
        {
            weight.DecimalPlaces = 4;
            weight.Increment = 0.001m;
            weight.Minimum = 0.0001m;
            weight.Maximum = 1;
            // Clamped to the box's range, as with the seconds: 0 becomes 0.0001 and 1.5 becomes 1.
            weight.Value = Math.Max(weight.Minimum, Math.Min(weight.Maximum, (decimal)value));
        }

        private static void AddStrategyRow(TableLayoutPanel table, string caption, Label description, EventHandler edit)
        {
            // The post-increment returns the old count as this row's index and grows the table by
            // one row.
            int row = table.RowCount++;
            table.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            description.AutoEllipsis = true;
            description.Dock = DockStyle.Fill;
            description.TextAlign = ContentAlignment.MiddleLeft;
            table.Controls.Add(description, 1, row);
            Button button = new Button { Text = "Edit...", AutoSize = true };
            button.Click += edit;
            table.Controls.Add(button, 2, row);
        }

        private static void AddNumberRow(TableLayoutPanel table, string caption, NumericUpDown number)
        {
            int row = table.RowCount++;
            table.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            table.Controls.Add(number, 1, row);
        }

        /// <summary>
        /// Opens the alert configuration window on the strategy; a cancelled window keeps it.
        /// </summary>
        private void EditStrategy(ref string config)
        {
            ConfigWindowWrapper window = ConfigWindowWrapper.DefaultFactory(ConfigurationType.Alerts, _connectionMaster);
            window.InitialConfig = config;
            window.ShowIt();
            // A cancelled window leaves the copy as it was; otherwise the copy becomes the edited
            // strategy's config string.
            if (!window.Canceled)
                config = window.Strategy.MakeConfigString();
            ShowStrategies();
        }

        private void ShowStrategies()
        {
            _bullLabel.Text = _bullConfig == "" ? "(none)" : _bullConfig;
            _bearLabel.Text = _bearConfig == "" ? "(none)" : _bearConfig;
            // An existing window may always press OK. A new one needs both strategies: with
            // bullish chosen and bearish still empty, OK stays disabled.
            _okButton.Enabled = !_newWindow || (_bullConfig != "" && _bearConfig != "");
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            _settings.BullConfigString = _bullConfig;
            _settings.BearConfigString = _bearConfig;
            _settings.SecondsPerDataPoint = (int)_seconds.Value;
            _settings.FastRecentWeight = (double)_fastWeight.Value;
            _settings.SlowRecentWeight = (double)_slowWeight.Value;
            // OK has no DialogResult of its own, so setting it here is what closes the dialog, and
            // only after Settings is written.
            DialogResult = DialogResult.OK;
        }
    }
}
