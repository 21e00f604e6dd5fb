using System;
using System.Windows.Forms;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The index tiles on the right of the menu bar, one per symbol of the INDEX_PANELS setting,
    /// fed by the server's index feed.
    /// </summary>
    public partial class MainForm
    {
        public const string DEFAULT_INDEX_SYMBOLS = "$COMPQ $INDU $SPX";

        partial void AddIndexPanels()
        {
            string symbols = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.GlobalSettings, "INDEX_PANELS"), "SYMBOLS", DEFAULT_INDEX_SYMBOLS);
            foreach (string symbol in symbols.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                menuStrip1.Items.Add(new ToolStripControlHost(new IndexPanel(symbol)) { Name = "indexPanel" + symbol, Alignment = ToolStripItemAlignment.Right });
            if (null == ConnectionMaster)
                return;
            IndexManager.Instance.setConnectionMaster(ConnectionMaster);
            IndexManager.Instance.SubscribeToUpdates();
        }
    }
}
