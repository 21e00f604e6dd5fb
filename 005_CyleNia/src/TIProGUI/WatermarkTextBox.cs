using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// A TextBox that shows a hint (WatermarkText, in WatermarkColor) while it is empty and does not
    /// have the focus. Text stays the real text, so an empty box reads as "".
    /// </summary>
    public class WatermarkTextBox : TextBox
    {
        private const int WM_PAINT = 0x000F;
        private string _watermarkText = "";
        private Color _watermarkColor = Color.Gray;

        public string WatermarkText
        {
            get { return _watermarkText; }
            set { _watermarkText = value ?? ""; Invalidate(); }
        }

        public Color WatermarkColor
        {
            get { return _watermarkColor; }
            set { _watermarkColor = value; Invalidate(); }
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_PAINT && Text.Length == 0 && !Focused && _watermarkText.Length > 0)
                using (Graphics graphics = CreateGraphics())
                    TextRenderer.DrawText(graphics, _watermarkText, Font, ClientRectangle, _watermarkColor,
                        TextFormatFlags.NoPrefix | (Multiline ? TextFormatFlags.WordBreak : TextFormatFlags.VerticalCenter));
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
    }
}
