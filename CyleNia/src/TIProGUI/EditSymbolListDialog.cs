/*
 * Lays one multiline text box over OK and Cancel buttons. Anchoring lets the text box grow with
 * the form while the buttons stay at the bottom right. After the dialog closes, the caller reads
 * Lines.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Edits the symbols of a list, one per line. Lines holds the text as typed after OK; the
    /// caller cleans it up. With readOnly the symbols are only shown.
    /// </summary>
    public class EditSymbolListDialog : Form
    {
        private readonly TextBox _textBox = new TextBox();

        public EditSymbolListDialog(IEnumerable<string> symbols, bool readOnly)
        {
            Text = "Symbols";
            Icon = GuiEnvironment.Icon;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(260, 360);

            _textBox.Multiline = true;
            _textBox.ScrollBars = ScrollBars.Vertical;
            _textBox.ReadOnly = readOnly;
            _textBox.Location = new Point(8, 8);
            _textBox.Size = new Size(244, 308);
            _textBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // A null sequence gives an empty box. Symbols are sorted with the default string
            // comparer, and duplicates are kept.
            _textBox.Lines = (symbols ?? Enumerable.Empty<string>()).OrderBy(symbol => symbol).ToArray();

            // Each button's DialogResult closes a modal dialog with that result, so no click
            // handlers are needed.
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(96, 326), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(177, 326), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            // Escape presses Cancel.
            CancelButton = cancel;
            Controls.AddRange(new Control[] { _textBox, ok, cancel });
        }

        public string[] Lines
        {
            // Reads the text box directly, so it reflects any edits whether OK or Cancel closed
            // the dialog.
            get { return _textBox.Lines; }
        }
    }
}
