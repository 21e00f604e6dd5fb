using System.Collections.Generic;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.Tests.Alerts;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.TopListV2;
using CyleNia.TIProGUI.WatchlistV2;
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests.Lists
{
    public class WatchlistTests
    {
        // A watchlist runs its symbol list as a top list: the config it builds for the list brings
        // back exactly the list's symbols, with the watchlist's default columns.
        [Fact]
        public void TheWatchlistFeedStreamsTheRowsOfItsSymbolList()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (TopListWatchlistFeed feed = new TopListWatchlistFeed(standIn.Master))
            {
                SymbolListsCacheManager lists = GuiEnvironment.GetSymbolListsCacheManager(standIn.Master);
                Assert.NotNull(RunningStandIn.Wait(() => lists.Ready ? lists : null));
                int id = lists.CreateList("Watch");
                lists.SetAllSymbols(id, new HashSet<string> { "ACME", "BOLT", "ZEPH" });

                IList<ColumnInfo> columns = null;
                List<RowData> rows = null;
                feed.ColumnsKnown += known => columns = known;
                feed.RowsArrived += arrived => rows = arrived;
                // As the window does after a list change: the list is asked back before the rows.
                object listed = null;
                feed.WhenServerHasList(id, () => listed = id);
                Assert.NotNull(RunningStandIn.Wait(() => listed));
                string config = WatchlistConfig.Build(id, "Watch", null);
                feed.Start(config, TopListTimeFrame.FromConfig(config).Count);

                Assert.NotNull(RunningStandIn.Wait(() => rows));
                Assert.Equal(new[] { "ACME", "BOLT", "ZEPH" }, rows.Select(row => CommonAlertFields.GetSymbol(row)).OrderBy(symbol => symbol));
                Assert.Equal(WatchlistConfig.DefaultColumns, columns.Select(column => column.InternalCode));
            }
        }
    }
}
