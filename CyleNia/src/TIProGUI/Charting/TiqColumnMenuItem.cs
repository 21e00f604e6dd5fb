using System.Windows.Forms;

namespace CyleNia.TIProGUI.Charting
{
    /// <summary>A menu entry for one indicator; a null Indicator stands for a new one.</summary>
    public class TiqColumnMenuItem : ToolStripMenuItem
    {
        public TiqColumnMenuItem(TiqColumn indicator)
        {
            Indicator = indicator;
        }

        public TiqColumn Indicator { get; private set; }
    }
}
