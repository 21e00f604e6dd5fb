/*
 * Shows a small modal form with a number box that holds 1 to 1000, plus OK and Cancel buttons.
 * Each button sets isOK before it closes the form, so the caller reads isOK and then getMaxRecords
 * once the form has closed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Asks how many rows a top list shows. The top list reads isOK and getMaxRecords() when it
    /// closes.
    /// </summary>
    public class TopListHistoryRecords : Form
    {
        private readonly NumericUpDown _count = new NumericUpDown { Minimum = 1, Maximum = 1000, Location = new Point(12, 32), Width = 90 };

        public TopListHistoryRecords(int current)
        {
            Text = "Record Count";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(220, 100);
            // Clamps the starting count into the box's range, because setting Value outside
            // Minimum..Maximum throws; for example 0 becomes 1 and 5000 becomes 1000.
            _count.Value = Math.Max(_count.Minimum, Math.Min(_count.Maximum, current));
            Label label = new Label { Text = "Number of rows to show:", Location = new Point(12, 12), AutoSize = true };
            Button ok = new Button { Text = "OK", Location = new Point(44, 66), Size = new Size(80, 25) };
            Button cancel = new Button { Text = "Cancel", Location = new Point(130, 66), Size = new Size(80, 25) };
            // Closing from the title bar runs neither handler, so isOK keeps its default of false,
            // the same as after Cancel.
            ok.Click += delegate { isOK = true; Close(); };
            cancel.Click += delegate { isOK = false; Close(); };
            Controls.AddRange(new Control[] { label, _count, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>True when the operator chose OK.</summary>
        public bool isOK { get; private set; }

        public int getMaxRecords()
        {
            return (int)_count.Value;
        }
    }
}
