/*
 * A label that paints its own text as a stack of horizontally centred lines spaced by
 * LineDistance. Setting Text splits the value into non-empty lines kept in _textLines, and OnPaint
 * draws from that array rather than from the base text, resizing the control's height to fit the
 * line count.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow {
    public class MultiLineLabel : Label {
        /// <summary>
        /// Extra vertical gap added both to the height computed per line and to each line step in
        /// OnPaint; it defaults to 0.5.
        /// </summary>
        public float LineDistance {
            get {
                return _lineDistance;
            }
            set {
                _lineDistance = value;
            }
        }

        private string[] _textLines;

        public override string Text {
            get {
                // If every stored line is empty, for example when the text held only line breaks,
                // the base text is returned instead of a joined string.
                if (_textLines != null) {
                    if (!_textLines.All(value => string.IsNullOrEmpty(value))) {
                        // We have a string.
                        return string.Join(Environment.NewLine, _textLines);
                    }
                }
                return base.Text;
            }
            set {
                // Splitting on the characters of NewLine breaks at each CR or LF on its own, so
                // "A\r\nB" yields "A", "", "B" and the filter keeps ["A","B"]; the base text still
                // receives the unsplit value.
                if (!string.IsNullOrEmpty(value)) {
                    // Adding Where to remove any empty lines since they dont contribute anything.
                    _textLines = value.Split(Environment.NewLine.ToCharArray()).Where(item => !string.IsNullOrEmpty(item)).ToArray();
                } else {
                    _textLines = null;
                }
                base.Text = value;
            }
        }
        /// <summary>
        /// Constructor, saves the original information about font appearance and
        /// enables the DoubleBuffered Style.
        /// </summary>
        /// <param name="baseLabel"></param>
        public MultiLineLabel(Label baseLabel) {

            // Appearance and Tag are copied from the template label, and Text is assigned through
            // the override so the lines get split.
            Font = baseLabel.Font;
            Tag = baseLabel.Tag;
            Anchor = baseLabel.Anchor;
            BackColor = baseLabel.BackColor;
            ForeColor = baseLabel.ForeColor;

            Text = baseLabel.Text;
            AutoSize = true;

            // UserPaint makes OnPaint draw all the text, while double buffering together with
            // AllPaintingInWmPaint stops repaints from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// This constructor only registers the control with the container; it copies no appearance
        /// and sets no paint styles.
        /// </summary>
        public MultiLineLabel(System.ComponentModel.IContainer container) {
            container.Add(this);
        }
        float _lineDistance = 0.5f;

        protected override void OnPaint(PaintEventArgs e) {
            try {

                var g = e.Graphics;
                // With no lines to draw, the surface is only cleared to the back colour.
                if (_textLines == null || _textLines.Length < 1) {
                    e.Graphics.Clear(BackColor);
                    return;
                }
                Font font = this.Font;

                var fontBrush = new SolidBrush(this.ForeColor);

                // This measures a single line. The height below multiplies that by the line count.
                SizeF height = g.MeasureString(_textLines[0], Font);

                int lines = _textLines.Length;
                // Height is the first line's measured height plus LineDistance, times the line
                // count; for example (15 + 0.5) × 3 = 46.5, which rounds to 46.
                this.Height = (int)System.Convert.ToInt16((height.Height + _lineDistance) * lines);

                StringFormat newsFormat = new StringFormat();
                // Drawing starts 2 units from the top, and each later line moves down by 0.65 of
                // its measured height plus LineDistance, a smaller step than the one used for
                // Height.
                float offsetY = 2;

                for (int i = 0; i < lines; i++) {
                    //measure text for centering
                    SizeF stringSize = g.MeasureString(_textLines[i], Font);
                    float offsetX = stringSize.Width / 2;
                    // Each line is centred as half the control width minus half that line's
                    // measured width.
                    float posX = Width / 2 - offsetX;

                    e.Graphics.DrawString(_textLines[i], font, fontBrush, posX, offsetY, newsFormat);
                    offsetY += stringSize.Height * 0.65f + _lineDistance;
                }
                fontBrush.Dispose();

            } catch (Exception) {
            }
        }
    }
}
