using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The index tiles on the right of the menu bar: one per index of the server's index feed
    /// that the feed does not mark hidden, in the feed's order. Each tile then follows its own
    /// index in the feed.
    /// </summary>
    public partial class MainForm
    {
        private bool _indexPanelsAdded;

        partial void AddIndexPanels()
        {
            if (null == ConnectionMaster)
                return;
            // The tiles are added on this window's thread, so the feed is asked for once the
            // window has a handle to post to.
            HandleCreated += delegate
            {
                IndexManager.Instance.receiveIndexEvent += OnFirstIndices;
                IndexManager.Instance.setConnectionMaster(ConnectionMaster);
                IndexManager.Instance.SubscribeToUpdates();
            };
        }

        private void OnFirstIndices(List<GuiEnvironment.IndicesData> data)
        {
            List<string> symbols = data.Where(index => !index.Hidden && !string.IsNullOrEmpty(index.Symbol))
                .OrderBy(index => index.Order).Select(index => index.Symbol).ToList();
            if (IsDisposed)
                return;
            BeginInvoke((Action)delegate
            {
                if (_indexPanelsAdded)
                    return;
                _indexPanelsAdded = true;
                IndexManager.Instance.receiveIndexEvent -= OnFirstIndices;
                int stripHeight = menuStrip1.Height;
                foreach (string symbol in symbols)
                {
                    // The whole tile (name and arrow, then last and change): Mono's strip shrinks a
                    // hosted control to its preferred size and keeps its own height, so the tile
                    // keeps its size and the bar, and the window with it, grow to hold it.
                    IndexPanel panel = new IndexPanel(symbol);
                    panel.MinimumSize = panel.Size;
                    ToolStripControlHost host = new ToolStripControlHost(panel) { Name = "indexPanel" + symbol, Alignment = ToolStripItemAlignment.Right, AutoSize = false, Size = panel.Size };
                    menuStrip1.MinimumSize = new Size(0, panel.Height + menuStrip1.Padding.Vertical + host.Margin.Vertical);
                    menuStrip1.Items.Add(host);
                }
                Height += menuStrip1.Height - stripHeight;
            });
        }
    }
}
