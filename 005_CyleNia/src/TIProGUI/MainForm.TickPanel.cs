using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The connection lamp at the foot of the main window.
    /// </summary>
    public partial class MainForm
    {
        private TickPanel tickPanel1;

        public TickPanel TickPanel { get { return tickPanel1; } }

        partial void AddTickPanel()
        {
            // Sized to the strip: Mono's strip otherwise shrinks a hosted panel to its (empty)
            // preferred size.
            tickPanel1 = new TickPanel { Name = "tickPanel1", Size = new System.Drawing.Size(120, 18) };
            if (null != ConnectionMaster)
                tickPanel1.InitializeConnection(ConnectionMaster);
            statusStrip1.Items.Insert(0, new ToolStripControlHost(tickPanel1) { Name = "tickPanelHost", AutoSize = false, Size = tickPanel1.Size });
        }
    }
}
