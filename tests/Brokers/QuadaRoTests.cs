using System;
using System.Linq;
using System.Windows.Forms;

using BrokerInterfaceQuadaRo;
using CyleNia.Extensions;
using CyleNia.ZenbeLio.Interfaces;
using Xunit;

namespace CyleNia.Tests.Brokers
{
    /// <summary>
    /// The QuadaRo plug-in's own order rules.
    /// </summary>
    public class QuadaRoTests
    {
        /// <summary>
        /// The Brokerage Plus window as the plug-in sees it, without a data server.
        /// </summary>
        private class NoServerProgram : IMainProgram
        {
            public ToolStripMenuItem AddToToolsMenu(string text, Action action) { return null; }
            public ToolStripItem AddToRealToolsMenu(string text, Action action) { return null; }
            public void AddPanelToToolBar(Action showBrokerage, Action connectSimulated) { }
            public void AddMonitorControl(Control control) { }
            public string AppNameInternal { get { return "test"; } }
            public IConnectionMaster ConnectionMaster { get { return null; } }
            public string MainDockPanelName { get { return ""; } }
            public string MainDockPanelTitle { get { return ""; } }
        }

        [Fact]
        public void GetTradeActions_AFlipClosesToFlatThenOpensTheOtherSide()
        {
            var manager = (QuadaRoManager)QuadaRoManager.GetBrokerExtensions(new NoServerProgram())[0];

            var flip = manager.GetTradeActions(100, false, 150);
            Assert.Equal(new[] { "SELL", "SELLSHORT" }, flip.Select(a => a.TradeAction));
            Assert.Equal(new[] { 100m, 50m }, flip.Select(a => a.Quantity));

            var cover = manager.GetTradeActions(-100, true, 60).Single();
            Assert.Equal("BUYTOCOVER", cover.TradeAction);
            Assert.Equal(60m, cover.Quantity);
        }
    }
}
