/*
 * Paints a Label with a black one-pixel border on the top and bottom, adding the left edge only
 * when First is set and the right edge only when Last is set.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    public class ColorSetLabel : Label
    {
        public bool First { get; set; }

        public bool Last { get; set; }
        public ColorSetLabel() 
        {
            Paint += ColorSetLabel_Paint;
        }

        void ColorSetLabel_Paint(object sender, PaintEventArgs e)
        {
            int leftStroke = 0;
            int rightStroke = 0;
            if (First)
                leftStroke = 1;
            if (Last) rightStroke = 1;
            // A width of 0 leaves that side undrawn, so First true and Last false gives top,
            // bottom and left edges only.
            ControlPaint.DrawBorder(e.Graphics, ClientRectangle, Color.Black, 1, ButtonBorderStyle.Solid, Color.Black, leftStroke, ButtonBorderStyle.Solid, Color.Black, 1, ButtonBorderStyle.Solid, Color.Black, rightStroke, ButtonBorderStyle.Solid);
        }


    }
}
