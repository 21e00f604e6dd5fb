using System;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.Charting.Controls.ComparisonSymbol
{
    /// <summary>
    /// The anchor entry at the end of the chart's comparison strip. It shows the bar every
    /// comparison line starts from. Clicking the anchor puts the chart into bar-picking mode
    /// (anchorMenuClicked(true)), clicking it again leaves it (false). When ShowAnchorBarBack is
    /// on, a number of bars back can be typed instead (anchorMenuBarBackNumberKeyup); the trash
    /// button goes back to the default anchor.
    /// </summary>
    public class ComparisonSymbolAnchorControl : UserControl
    {
        private const string DefaultLabel = "Anchor: first bar";
        private const string SelectingLabel = "Click a bar to anchor";
        private readonly Label _anchorLabel;
        private readonly TextBox _barBackTextBox;
        private readonly Label _barBackLabel;
        private readonly Label _trashButton;
        private bool _selectMode;
        private bool _showAnchorBarBack;
        private string _label = DefaultLabel;

        public event Action<int> anchorMenuBarBackNumberKeyup;
        public event Action<bool> anchorMenuClicked;
        public event Action trashMenuButtonClicked;

        public ComparisonSymbolAnchorControl()
        {
            var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty, Padding = Padding.Empty };
            _anchorLabel = new Label { AutoSize = true, Margin = new Padding(4, 2, 2, 2), Cursor = Cursors.Hand, Text = DefaultLabel };
            _barBackTextBox = new TextBox { Width = 36, Visible = false, Margin = new Padding(2, 0, 0, 0) };
            _barBackLabel = new Label { AutoSize = true, Margin = new Padding(2, 2, 2, 2), Text = "bars back", Visible = false };
            _trashButton = new Label { AutoSize = true, Margin = new Padding(2, 2, 2, 2), Cursor = Cursors.Hand, Text = "\u2715" };
            panel.Controls.Add(_anchorLabel);
            panel.Controls.Add(_barBackTextBox);
            panel.Controls.Add(_barBackLabel);
            panel.Controls.Add(_trashButton);
            Controls.Add(panel);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _anchorLabel.Click += AnchorLabel_Click;
            _barBackTextBox.KeyUp += BarBackTextBox_KeyUp;
            _trashButton.Click += (s, e) => trashMenuButtonClicked?.Invoke();
        }

        /// <summary>True while the anchor is given as a number of bars back.</summary>
        public bool UseBarBack { get; private set; }

        /// <summary>Set before SetBarBackIfSet: the chart's saved anchor was a bars-back number.</summary>
        public bool BarBackSelected { get; set; }

        public bool ShowAnchorBarBack
        {
            get { return _showAnchorBarBack; }
            set
            {
                _showAnchorBarBack = value;
                _barBackTextBox.Visible = value;
                _barBackLabel.Visible = value;
            }
        }

        public Color SelectedBackgroundColor
        {
            get { return BackColor; }
            set { SetSelectedBackgroundColor(value); }
        }

        public void SetSelectedBackgroundColor(Color color)
        {
            BackColor = color;
            ForeColor = color.GetBrightness() < 0.5 ? Color.White : Color.Black;
        }

        /// <summary>Fills the bars-back box with a saved count when the saved anchor used one.</summary>
        public void SetBarBackIfSet(int barBack)
        {
            if (!BarBackSelected || barBack <= 0)
                return;
            UseBarBack = true;
            _barBackTextBox.Text = barBack.ToString();
        }

        /// <summary>
        /// Shows the anchor bar's date (with the time on intraday charts) and, in bars-back mode,
        /// its count. A null point is the default anchor, the first bar.
        /// </summary>
        public void SetLabel(Charts.TIDataPoint anchorPoint, bool intraday, int barBack)
        {
            if (anchorPoint == null)
                _label = DefaultLabel;
            else
                _label = "Anchor: " + anchorPoint.Start.ToString(intraday ? "MM/dd HH:mm" : "MM/dd/yyyy");
            if (UseBarBack && barBack > 0)
                _barBackTextBox.Text = barBack.ToString();
        }

        /// <summary>Leaves bar-picking mode and shows the anchor label again.</summary>
        public void ComparisonAnchorLabelMode()
        {
            _selectMode = false;
            _anchorLabel.Text = _label;
        }

        /// <summary>Back to the default anchor, with no bars-back count.</summary>
        public void Reset()
        {
            UseBarBack = false;
            BarBackSelected = false;
            _barBackTextBox.Text = string.Empty;
            _label = DefaultLabel;
            ComparisonAnchorLabelMode();
        }

        private void AnchorLabel_Click(object sender, EventArgs e)
        {
            _selectMode = !_selectMode;
            _anchorLabel.Text = _selectMode ? SelectingLabel : _label;
            if (_selectMode)
                UseBarBack = false;
            anchorMenuClicked?.Invoke(_selectMode);
        }

        private void BarBackTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            int barBack;
            if (!int.TryParse(_barBackTextBox.Text.Trim(), out barBack) || barBack <= 0)
                return;
            UseBarBack = true;
            anchorMenuBarBackNumberKeyup?.Invoke(barBack);
        }
    }
}
