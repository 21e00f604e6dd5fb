/*
 * Builds a fixed-size modal prompt entirely in the constructor. The caller shows it with
 * ShowDialog and then reads Answer. OK and Cancel carry DialogResult values, so either button
 * closes a modal dialog, and Enter and Escape press them through AcceptButton and CancelButton.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Asks for one line of text: a caption, a prompt and a box holding the initial text. Answer is
    /// the trimmed text after OK.
    /// </summary>
    public class TextResultDialog : Form
    {
        private readonly TextBox _textBox = new TextBox();

        public TextResultDialog(string caption, string prompt, string initialText)
        {
            Text = caption;
            Icon = GuiEnvironment.Icon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(340, 110);

            Label label = new Label { Text = prompt, Location = new Point(12, 12), AutoSize = true };
            // A null initial text shows an empty box.
            _textBox.Text = initialText ?? "";
            _textBox.Location = new Point(12, 36);
            _textBox.Width = 316;
            _textBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(172, 74) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(253, 74) };
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { label, _textBox, ok, cancel });
        }

        public string Answer
        {
            // Trimming turns a blank or all-space entry into an empty string. Answer can be read
            // after Cancel too, so callers check the dialog result first.
            get { return _textBox.Text.Trim(); }
        }
    }
}
