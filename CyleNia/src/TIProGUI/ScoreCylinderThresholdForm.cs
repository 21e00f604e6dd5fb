using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Asks for the score cylinder's custom threshold. An empty box means none (null).
    /// </summary>
    public class ScoreCylinderThresholdForm : Form
    {
        private readonly TextBox _value = new TextBox { Location = new Point(12, 32), Width = 120 };
        private readonly Label _problem = new Label { Location = new Point(140, 35), AutoSize = true, ForeColor = Color.Firebrick };

        public ScoreCylinderThresholdForm()
        {
            Text = "Custom Threshold";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 100);
            Label label = new Label { Text = "Threshold:", Location = new Point(12, 12), AutoSize = true };
            Button ok = new Button { Text = "OK", Location = new Point(124, 66), Size = new Size(80, 25) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(210, 66), Size = new Size(80, 25) };
            ok.Click += delegate
            {
                double value;
                string text = _value.Text.Trim();
                if (text.Length == 0 || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    _problem.Text = "Not a number";
                }
            };
            Controls.AddRange(new Control[] { label, _value, _problem, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public double? Threshold
        {
            get
            {
                double value;
                return double.TryParse(_value.Text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                    ? (double?)value : null;
            }
            set
            {
                _value.Text = value.HasValue ? value.Value.ToString(CultureInfo.CurrentCulture) : "";
            }
        }
    }
}
