using System;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Asks for the moment a top list shows the past at. The top list reads isOK and
    /// getDateTimeValue() when it closes.
    /// </summary>
    public class TopListHistoricalTimeFrame : Form
    {
        private readonly DateTimePicker _date = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(12, 32), Width = 120 };
        private readonly DateTimePicker _time = new DateTimePicker { Format = DateTimePickerFormat.Time, ShowUpDown = true, Location = new Point(140, 32), Width = 110 };

        public TopListHistoricalTimeFrame(DateTime? start)
        {
            Text = "Historical Date";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(264, 104);
            DateTime at = start ?? DateTime.Now;
            _date.Value = at.Date;
            _time.Value = at;
            Label label = new Label { Text = "Show the list as it was at:", Location = new Point(12, 12), AutoSize = true };
            Button ok = new Button { Text = "OK", Location = new Point(88, 70), Size = new Size(80, 25) };
            Button cancel = new Button { Text = "Cancel", Location = new Point(174, 70), Size = new Size(80, 25) };
            ok.Click += delegate { isOK = true; Close(); };
            cancel.Click += delegate { isOK = false; Close(); };
            Controls.AddRange(new Control[] { label, _date, _time, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>True when the operator chose OK.</summary>
        public bool isOK { get; private set; }

        /// <summary>The chosen date at the chosen time of day.</summary>
        public DateTime getDateTimeValue()
        {
            return _date.Value.Date + _time.Value.TimeOfDay;
        }
    }
}
