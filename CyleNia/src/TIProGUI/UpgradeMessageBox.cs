using System;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// A message box whose two buttons carry the caller's own words, such as "OK" and "Cancel"
    /// or "Accept". An empty cancel text leaves only the first button.
    /// </summary>
    public class UpgradeMessageBox : Form
    {
        private readonly Label _message;
        private readonly Button _okButton;
        private readonly Button _cancelButton;

        private UpgradeMessageBox(string message, string caption, string okText, string cancelText)
        {
            Text = caption ?? "";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            _message = new Label
            {
                Text = message ?? "",
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                Margin = new Padding(0, 0, 0, 12),
            };
            _okButton = new Button { Text = string.IsNullOrEmpty(okText) ? "OK" : okText, DialogResult = DialogResult.OK, AutoSize = true };
            _cancelButton = new Button { Text = cancelText ?? "", DialogResult = DialogResult.Cancel, AutoSize = true, Visible = !string.IsNullOrEmpty(cancelText) };

            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
            buttons.Controls.Add(_cancelButton);
            buttons.Controls.Add(_okButton);
            var layout = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, AutoSize = true, Dock = DockStyle.Fill };
            layout.Controls.Add(_message, 0, 0);
            layout.Controls.Add(buttons, 0, 1);
            Controls.Add(layout);

            AcceptButton = _okButton;
            // With no cancel button, Escape closes the box as its only button would.
            CancelButton = _cancelButton.Visible ? _cancelButton : _okButton;
        }

        /// <summary>Shows the box and returns OK or Cancel, as the button pressed.</summary>
        public static DialogResult Show(string message, string caption, string okText, string cancelText)
        {
            using (var box = new UpgradeMessageBox(message, caption, okText, cancelText))
            {
                return box.ShowDialog();
            }
        }
    }
}
