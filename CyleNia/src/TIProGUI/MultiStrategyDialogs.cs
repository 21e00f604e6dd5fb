/*
 * Three Windows Forms dialogs for Multi-Strategy windows: one asks for a window name, one picks a
 * strategy's text and background colors against a live sample, and one picks which strategies to
 * configure together. Each builds its controls in code at fixed positions. Each wires OK and
 * Cancel as its AcceptButton and CancelButton, so Enter and Escape close it with a DialogResult.
 * The caller then reads the result from a property or method after OK. The chooser keeps a
 * filtered copy of the strategies it is given, and its checked rows map back to that copy by
 * index.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Asks for the name a Multi-Strategy window shows. The caller sets Text (the title) and reads
    /// NewName after OK; an empty name means the window goes back to its own.
    /// </summary>
    public class MultiStrategyWindowName : Form
    {
        /// <summary>
        /// The box's text is the whole result; NewName reads it back with surrounding spaces
        /// removed.
        /// </summary>
        private readonly TextBox _name = new TextBox { Location = new Point(12, 14), Width = 300 };

        public MultiStrategyWindowName(string current)
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(324, 80);
            // A null current name opens the box empty rather than failing.
            _name.Text = current ?? "";
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(146, 46), Size = new Size(80, 25) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(232, 46), Size = new Size(80, 25) };
            Controls.AddRange(new Control[] { _name, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public string NewName
        {
            // Because of the trim, a name of only spaces comes back as "", which the caller treats
            // as going back to the window's own name.
            get { return _name.Text.Trim(); }
        }
    }

    /// <summary>
    /// Picks the text and background color of one strategy's rows, with a sample. The caller
    /// reads returnColors() after OK.
    /// </summary>
    public class StratgyColors : Form
    {
        private readonly Label _sample = new Label { TextAlign = ContentAlignment.MiddleCenter, BorderStyle = BorderStyle.FixedSingle, Location = new Point(12, 12), Size = new Size(300, 28) };

        public StratgyColors(MultiStrategy.DataWatcher dataWatcher)
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(324, 118);
            _sample.Text = dataWatcher.Name ?? "";
            // An unset (empty) style color is shown as the system text or window color. If the
            // user never picks a color, returnColors reports these system colors, not the empty
            // ones.
            _sample.ForeColor = dataWatcher.Style.ForeColor.IsEmpty ? SystemColors.ControlText : dataWatcher.Style.ForeColor;
            _sample.BackColor = dataWatcher.Style.BackColor.IsEmpty ? SystemColors.Window : dataWatcher.Style.BackColor;
            Button text = new Button { Text = "Text...", Location = new Point(12, 48), Size = new Size(96, 25) };
            Button back = new Button { Text = "Background...", Location = new Point(114, 48), Size = new Size(110, 25) };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(146, 84), Size = new Size(80, 25) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(232, 84), Size = new Size(80, 25) };
            // Both buttons share Pick; the flag chooses which side of the sample changes.
            text.Click += delegate { Pick(true); };
            back.Click += delegate { Pick(false); };
            Controls.AddRange(new Control[] { _sample, text, back, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void Pick(bool text)
        {
            // The color dialog opens on the sample's current color for that side, and is disposed
            // when it closes.
            using (ColorDialog dialog = new ColorDialog { Color = text ? _sample.ForeColor : _sample.BackColor })
            {
                // Cancelling the color dialog leaves the sample as it was.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (text) _sample.ForeColor = dialog.Color;
                else _sample.BackColor = dialog.Color;
            }
        }

        /// <summary>A label wearing the chosen colors.</summary>
        public Label returnColors()
        {
            // Each call makes a new label that copies the sample's colors and text, so the
            // caller's label does not change with later picks.
            return new Label { ForeColor = _sample.ForeColor, BackColor = _sample.BackColor, Text = _sample.Text };
        }
    }

    /// <summary>
    /// Picks the strategies of a Multi-Strategy window that are configured together. The caller
    /// sets Strategies and reads SelectedStrategies after OK.
    /// </summary>
    public class MultiConfigStrategyChooser : Form
    {
        private readonly CheckedListBox _list = new CheckedListBox { CheckOnClick = true, Location = new Point(12, 32), Size = new Size(300, 200) };
        /// <summary>
        /// OK starts disabled, since nothing is checked yet.
        /// </summary>
        private readonly Button _ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(146, 242), Size = new Size(80, 25), Enabled = false };
        private List<MultiStrategy.DataWatcher> _strategies = new List<MultiStrategy.DataWatcher>();

        public MultiConfigStrategyChooser()
        {
            Text = "Configure Strategies";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(324, 276);
            Label label = new Label { Text = "Choose the strategies to change together:", Location = new Point(12, 12), AutoSize = true };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(232, 242), Size = new Size(80, 25) };
            // OK needs at least one strategy; the count is read after the click has taken effect.
            _list.ItemCheck += delegate { BeginInvoke((MethodInvoker)delegate { _ok.Enabled = _list.CheckedIndices.Count > 0; }); };
            Controls.AddRange(new Control[] { label, _list, _ok, cancel });
            AcceptButton = _ok;
            CancelButton = cancel;
        }

        public List<MultiStrategy.DataWatcher> Strategies
        {
            get { return _strategies; }
            set
            {
                // Only strategies whose ConfigValid passes are kept, so list row i matches
                // _strategies[i]. For example, if three are given and the middle one is invalid,
                // the list shows two rows, and checking the second row selects the third strategy.
                // A null value gives an empty list.
                _strategies = (value ?? new List<MultiStrategy.DataWatcher>()).Where(strategy => strategy.ConfigValid()).ToList();
                _list.Items.Clear();
                foreach (MultiStrategy.DataWatcher strategy in _strategies)
                    _list.Items.Add(string.IsNullOrEmpty(strategy.Name) ? "(no name)" : strategy.Name);
            }
        }

        public List<MultiStrategy.DataWatcher> SelectedStrategies
        {
            // Checked rows come back in list order, mapped through the filtered list; nothing
            // checked gives an empty list.
            get { return _list.CheckedIndices.Cast<int>().Select(i => _strategies[i]).ToList(); }
        }
    }
}
