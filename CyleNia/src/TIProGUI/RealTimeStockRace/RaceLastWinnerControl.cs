/*
 * A fixed 110 by 38 badge: two transparent labels over a vertical gradient painted from the two
 * colours given at construction. After construction only the symbol label's text changes, through
 * Symbol.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    /// <summary>The "last winner" badge at the top of the top-winners list; Symbol changes with each race.</summary>
    public class RaceLastWinnerControl : UserControl
    {
        private readonly Color _fromColor, _toColor;
        private readonly Label _caption = new Label();
        private readonly Label _symbol = new Label();

        public RaceLastWinnerControl(string symbol, Color fromColor, Color toColor)
        {
            _fromColor = fromColor;
            _toColor = toColor;
            // With double buffering the gradient and labels are drawn off-screen first, so the
            // badge does not flicker when Symbol changes.
            DoubleBuffered = true;
            Size = new Size(110, 38);
            Margin = new Padding(0);
            _caption.Text = "Last winner";
            _caption.Font = new Font("Microsoft Sans Serif", 7f);
            // A transparent back colour lets the gradient from OnPaintBackground show behind the
            // caption text.
            _caption.BackColor = Color.Transparent;
            _caption.SetBounds(3, 2, 104, 14);
            _symbol.Font = new Font("Microsoft Sans Serif", 10f, FontStyle.Bold);
            _symbol.BackColor = Color.Transparent;
            _symbol.SetBounds(3, 16, 104, 20);
            Controls.Add(_caption);
            Controls.Add(_symbol);
            Symbol = symbol;
        }

        public string Symbol
        {
            get { return _symbol.Text; }
            // Null becomes an empty string, so the getter never returns null.
            set { _symbol.Text = value ?? ""; }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // LinearGradientBrush throws on a rectangle with zero width or height, so a collapsed
            // control paints nothing.
            if (ClientRectangle.Width <= 0 || ClientRectangle.Height <= 0) return;
            using (var brush = new LinearGradientBrush(ClientRectangle, _fromColor, _toColor, LinearGradientMode.Vertical))
                e.Graphics.FillRectangle(brush, ClientRectangle);
        }
    }
}
