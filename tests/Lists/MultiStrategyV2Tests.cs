using System.Collections.Generic;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.Tests.Alerts;
using CyleNia.TIProGUI.MultiStrategyV2;
using Xunit;

namespace CyleNia.Tests.Lists
{
    public class MultiStrategyV2Tests
    {
        // Multi-Strategy v2 runs one feed per strategy of its bank: each feed is described with
        // its strategy's window name and streams only the alerts of that strategy's config.
        [Fact]
        public void EachStrategysFeedStreamsItsOwnAlerts()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            {
                MsConnectionServer server = new MsConnectionServer(standIn.Master);
                MsFeed dear = new MsFeed(server, new MsStrategy("form=1&MinPrice=50&WN=Dear"));
                MsFeed cheap = new MsFeed(server, new MsStrategy("form=1&MaxPrice=50&WN=Cheap"));
                // Rows and names are kept per feed; the handlers lock each dictionary, and the
                // test reads it only under the same lock.
                Dictionary<MsFeed, List<RowData>> rows = new Dictionary<MsFeed, List<RowData>> { { dear, new List<RowData>() }, { cheap, new List<RowData>() } };
                Dictionary<MsFeed, string> names = new Dictionary<MsFeed, string>();
                foreach (MsFeed feed in rows.Keys)
                {
                    feed.Data += (source, data) => { lock (rows) rows[source].AddRange(data); };
                    feed.Described += (source, alerts) => { lock (names) names[source] = alerts.WindowName; };
                    feed.Start(feed.Strategy.Config, false);
                }
                try
                {
                    // The poll gives null until both lists hold at least one row, so the wait ends
                    // only when each feed has delivered.
                    Assert.NotNull(RunningStandIn.Wait(() => { lock (rows) return rows.Values.All(list => list.Count > 0) ? rows : null; }, 30));
                    lock (rows)
                    {
                        // A row without c_Price reads as 0.0, which would fail the Dear check but
                        // pass the Cheap one.
                        Assert.All(rows[dear], row => Assert.True(row.GetAsDouble("c_Price", 0.0) >= 50));
                        Assert.All(rows[cheap], row => Assert.True(row.GetAsDouble("c_Price", 0.0) <= 50));
                    }
                    // The names are sorted, so the order in which the feeds described themselves
                    // does not matter.
                    lock (names)
                        Assert.Equal(new[] { "Cheap", "Dear" }, names.Values.OrderBy(name => name));
                }
                finally
                {
                    dear.Stop();
                    cheap.Stop();
                }
            }
        }
    }
}
