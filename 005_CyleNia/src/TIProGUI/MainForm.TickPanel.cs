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
            tickPanel1 = new TickPanel { Name = "tickPanel1" };
            if (null != ConnectionMaster)
                tickPanel1.InitializeConnection(ConnectionMaster);
            statusStrip1.Items.Insert(0, new ToolStripControlHost(tickPanel1) { Name = "tickPanelHost" });
        }
    }
}
