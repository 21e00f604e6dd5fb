using System;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The "Don't repeat" dialog of the classic alert windows: whether a symbol that was just
    /// shown is held back, and for how many minutes (0 shows each symbol only once).
    /// </summary>
    public class NoRepeat : Form
    {
        private readonly CheckBox _symbolDelay;
        private readonly NumericUpDown _minutes;

        /// <param name="inNoRepeatMode">Whether the filter is on now.</param>
        /// <param name="repeatInterval">The minutes it holds a symbol back now.</param>
        /// <param name="scope">What the filter covers: 0 an alert window, 1 a whole Multi-Strategy
        /// window, 2 one strategy of it.</param>
        public NoRepeat(bool inNoRepeatMode, int repeatInterval, int scope)
        {
            string what = scope == 2 ? "this strategy" : "this window";
            Text = "Don't Repeat";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(340, 120);
            Icon = GuiEnvironment.Icon;

            _symbolDelay = new CheckBox
            {
                Text = "Don't show a symbol again in " + what + " for",
                Checked = inNoRepeatMode,
                Location = new Point(12, 14),
                AutoSize = true
            };
            _minutes = new NumericUpDown
            {
                Minimum = 0,
                Maximum = 1440,
                Value = Math.Max(0, Math.Min(1440, repeatInterval)),
                Location = new Point(30, 42),
                Width = 70,
                Enabled = inNoRepeatMode
            };
            Label unit = new Label { Text = "minutes (0: show it only once)", Location = new Point(106, 45), AutoSize = true };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(164, 84), Size = new Size(80, 25) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(250, 84), Size = new Size(80, 25) };
            _symbolDelay.CheckedChanged += delegate { _minutes.Enabled = _symbolDelay.Checked; };
            Controls.AddRange(new Control[] { _symbolDelay, _minutes, unit, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>Whether the operator turned the filter on.</summary>
        public bool SymbolDelayOptionChecked
        {
            get { return _symbolDelay.Checked; }
        }

        /// <summary>The minutes a symbol is held back.</summary>
        public int TimeDelay
        {
            get { return (int)_minutes.Value; }
        }
    }
}
