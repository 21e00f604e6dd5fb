using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The "Select Colors" dialog of the classic alert window: text and background for bullish,
    /// bearish and neutral rows, with a sample of each. OK leaves the chosen set in AlertColors.
    /// </summary>
    public class AlertColorPicker : Form
    {
        public static readonly WindowIconCache WindowIconCache = new WindowIconCache("ALERT_COLOR_PICKER");

        private AlertColors _colors = AlertColors.Default;
        private readonly Label[] _samples = new Label[3];

        /// <summary>
        /// A picker to show; each call gets a fresh dialog, so two windows never share one.
        /// </summary>
        public static AlertColorPicker Find()
        {
            return new AlertColorPicker();
        }

        public AlertColorPicker()
        {
            Text = "Select Colors";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(360, 160);
            string[] names = { "Bullish", "Bearish", "Neutral" };
            for (int row = 0; row < 3; row++)
            {
                int which = row;
                _samples[row] = new Label
                {
                    Text = names[row],
                    TextAlign = ContentAlignment.MiddleCenter,
                    BorderStyle = BorderStyle.FixedSingle,
                    Location = new Point(12, 12 + row * 34),
                    Size = new Size(120, 26)
                };
                Button text = new Button { Text = "Text...", Location = new Point(144, 12 + row * 34), Size = new Size(96, 26) };
                Button back = new Button { Text = "Background...", Location = new Point(248, 12 + row * 34), Size = new Size(100, 26) };
                text.Click += delegate { Choose(which, true); };
                back.Click += delegate { Choose(which, false); };
                Controls.AddRange(new Control[] { _samples[row], text, back });
            }
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(184, 122), Size = new Size(80, 25) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(268, 122), Size = new Size(80, 25) };
            Controls.AddRange(new Control[] { ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
            WindowIconCache.SetIcon(this);
            ShowSamples();
        }

        /// <summary>
        /// The colors shown; the picker edits its own copy, so Cancel changes nothing.
        /// </summary>
        public AlertColors AlertColors
        {
            get { return _colors.Clone(); }
            set
            {
                _colors = (value ?? AlertColors.Default).Clone();
                ShowSamples();
            }
        }

        private void Choose(int row, bool text)
        {
            using (ColorDialog dialog = new ColorDialog())
            {
                dialog.Color = text ? _samples[row].ForeColor : _samples[row].BackColor;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                Color chosen = dialog.Color;
                switch (row)
                {
                    case 0:
                        if (text) _colors.BullishFg = chosen; else _colors.BullishBg = chosen;
                        break;
                    case 1:
                        if (text) _colors.BearishFg = chosen; else _colors.BearishBg = chosen;
                        break;
                    default:
                        if (text) _colors.NeutralFg = chosen; else _colors.NeutralBg = chosen;
                        break;
                }
                ShowSamples();
            }
        }

        private void ShowSamples()
        {
            _samples[0].ForeColor = _colors.BullishFg;
            _samples[0].BackColor = _colors.BullishBg;
            _samples[1].ForeColor = _colors.BearishFg;
            _samples[1].BackColor = _colors.BearishBg;
            _samples[2].ForeColor = _colors.NeutralFg;
            _samples[2].BackColor = _colors.NeutralBg;
        }
    }
}
