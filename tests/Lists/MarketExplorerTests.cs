using CyleNia.Tests.Alerts;
using CyleNia.TIProGUI.MarketExplorerV2;
using Xunit;

namespace CyleNia.Tests.Lists
{
    public class MarketExplorerTests
    {
        // Market Explorer is a subscription the account lacks: the window catalogue comes back
        // empty and a subscription is refused with the server's reason, not shown as rows.
        [Fact]
        public void AnAccountWithoutMarketExplorerGetsNoWindowsAndARefusal()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (ServerMarketExplorerFeed feed = new ServerMarketExplorerFeed(standIn.Master.SendManager))
            {
                MeWindowCatalog catalog = null;
                string refusal = null;
                bool rows = false;
                feed.WindowsArrived += arrived => catalog = arrived;
                feed.Unauthorized += (message, url) => refusal = message;
                feed.RowsArrived += arrived => rows = true;

                feed.RequestWindows();
                Assert.True(RunningStandIn.Wait(() => catalog).IsEmpty);
                feed.Subscribe("movers");
                Assert.Equal("Market Explorer is not included in this account.", RunningStandIn.Wait(() => refusal));
                Assert.False(rows);
            }
        }
    }
}
