/*
 * Draws a hint string over an empty, unfocused text box by painting after the native control has
 * handled WM_PAINT. Focus changes, text changes and property setters each call Invalidate, so the
 * hint appears or disappears on the next paint.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// A text box that shows a dimmed hint (the watermark) while it is empty and does not have
    /// the focus. The hint is only painted; Text stays empty.
    /// </summary>
    public class WatermarkTextBox : TextBox
    {
        private const int WM_PAINT = 0x000F;
        private string _watermarkText = "";
        private Color _watermarkColor = Color.Gray;

        [DefaultValue("")]
        public string WatermarkText
        {
            get { return _watermarkText; }
            set
            {
                _watermarkText = value ?? "";
                Invalidate();
            }
        }

        public Color WatermarkColor
        {
            get { return _watermarkColor; }
            set
            {
                _watermarkColor = value;
                Invalidate();
            }
        }

        protected override void OnGotFocus(System.EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(System.EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        protected override void OnTextChanged(System.EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // The native control has already painted, so the hint lands on top. It is drawn only
            // when there is no text, no focus and a non-empty hint, so typing or focusing leaves
            // the control's own painting as it is.
            if (m.Msg == WM_PAINT && TextLength == 0 && !Focused && _watermarkText.Length > 0)
            {
                using (Graphics graphics = CreateGraphics())
                {
                    // Multi-line boxes wrap the hint from the top left; single-line boxes keep it
                    // on one line, centred vertically.
                    TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.Left
                        | (Multiline ? TextFormatFlags.WordBreak : TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                    TextRenderer.DrawText(graphics, _watermarkText, Font, new Rectangle(1, 1, ClientSize.Width - 2, Multiline ? ClientSize.Height - 2 : ClientSize.Height - 2),
                        _watermarkColor, BackColor, flags);
                }
            }
        }
    }
}
