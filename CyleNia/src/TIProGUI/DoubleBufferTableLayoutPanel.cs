/*
 * A TableLayoutPanel that turns on double buffering when constructed.
 */
using System.Windows.Forms;

namespace CyleNia.TIProGUI;

public class DoubleBufferTableLayoutPanel : TableLayoutPanel
{
    public DoubleBufferTableLayoutPanel()
    {
        DoubleBuffered = true;
    }
}
