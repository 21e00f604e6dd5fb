/*
 * Checks how the configuration window manager parses a canned server reply and writes strategies
 * back out. CONFIG describes alert types, filters, exchanges, a symbol list and one strategy, and
 * its SETTINGS attribute takes each test's config string. Load puts that string into the reply and
 * gives it to a FakeServer, which answers at once, so the manager has finished loading when
 * LoadFromServer returns. The tests then check the current strategy, its flipped copy and the
 * config string it writes back.
 */
using System.Linq;
using CyleNia.ZenbeLio.Configuration;
using Xunit;

namespace CyleNia.Tests.DataModel
{
    public class ConfigurationTests
    {
        /// <summary>
        /// The "{0}" in SETTINGS is replaced by each test's config string. Up and Down name each
        /// other in FLIP with a leading minus, and the Flip test relies on that pairing.
        /// </summary>
        private const string CONFIG =
            "<API><CONFIG>" +
            "<ALERT_TYPES><NHP CODE=\"NHP\" DESCRIPTION=\"New high\" QUALITY_NAME=\"Minimum size\"/></ALERT_TYPES>" +
            "<WINDOW_SPECIFIC_FILTERS>" +
            "<F CODE=\"Price\" DESCRIPTION=\"Price\" UNITS=\"$\"/>" +
            "<F CODE=\"Up\" DESCRIPTION=\"Up from close\" UNITS=\"%\" FLIP=\"-Down\"/>" +
            "<F CODE=\"Down\" DESCRIPTION=\"Down from close\" UNITS=\"%\" FLIP=\"-Up\"/>" +
            "</WINDOW_SPECIFIC_FILTERS>" +
            "<DISPLAY_ONLY_FIELDS><D CODE=\"D_Symbol\" DESCRIPTION=\"Symbol\"/></DISPLAY_ONLY_FIELDS>" +
            "<EXCHANGES><E CODE=\"X_NYSE\" DESCRIPTION=\"NYSE\"/><E CODE=\"XN\" DESCRIPTION=\"Nasdaq\"/></EXCHANGES>" +
            "<SYMBOL_LISTS><L ID=\"5\" OWNER=\"0\" NAME=\"Mine\" FOLDER=\"Lists/Tech\"/></SYMBOL_LISTS>" +
            "</CONFIG><STRATEGIES><FOLDER NAME=\"Movers\">" +
            "<STRATEGY CURRENT=\"1\" NAME=\"Big movers\" SETTINGS=\"{0}\"/>" +
            "</FOLDER></STRATEGIES></API>";

        private static ConfigurationWindowManager Load(ConfigurationType type, string settings)
        {
            // The settings go inside an XML attribute, so each ampersand is escaped first; a bare
            // "&" would make the whole reply unparseable.
            string reply = CONFIG.Replace("{0}", settings.Replace("&", "&amp;"));
            ConfigurationWindowManager manager = new ConfigurationWindowManager();
            // Every message gets the same reply, handed back on this thread before the call
            // returns.
            manager.LoadFromServer(new FakeServer(message => reply), type, null, settings, "en");
            return manager;
        }

        [Fact]
        public void TopListStrategyFromServerXmlWritesItsConfigString()
        {
            // With EntireUniverse=3 and SL_0_5 present, the disposition is ExcludeThese. SL_0_5
            // picks out the one listed symbol list, whose FOLDER "Lists/Tech" is split at the
            // slash into two path parts.
            ConfigurationWindowManager manager = Load(ConfigurationType.TopList,
                "form=1&MinPrice=5&MaxUp=2.5&X_NYSE=on&EntireUniverse=3&SL_0_5=on&WN=Big+Movers"
                + "&show0=D_Symbol&show1=Price&show2=&sort=MaxUp&count=25&omh=1&NotAFilter=7");

            Assert.True(manager.Loaded);
            TopListStrategy strategy = Assert.IsType<TopListStrategy>(manager.CurrentSettings);
            // The strategy tree goes root, then the "Movers" folder, then its one strategy.
            Assert.Equal("Big movers", manager.StrategyTree.Children.Single().Children.Single().Name);
            Assert.Equal(SymbolListDisposition.ExcludeThese, strategy.SymbolListDisposition);
            Assert.Equal(new[] { "Lists", "Tech" }, strategy.SymbolLists.Single().FolderPath);
            // The string is rebuilt from the parsed strategy. NotAFilter=7 matches no known code
            // and is dropped, col_ver=1 is added after the show columns, and every other pair
            // keeps its order.
            Assert.Equal("form=1&MinPrice=5&MaxUp=2.5&X_NYSE=on&EntireUniverse=3&SL_0_5=on&WN=Big+Movers"
                + "&show0=D_Symbol&show1=Price&show2=&col_ver=1&sort=MaxUp&count=25&omh=1",
                strategy.MakeConfigString());
        }

        [Fact]
        public void AlertStrategyKeepsAlertsAndQualityAndOneSymbol()
        {
            ConfigurationWindowManager manager = Load(ConfigurationType.Alerts,
                "form=1&Sh_NHP=on&QNHP=3&SingleSymbol=SPY&WN=Only+SPY");

            AlertStrategy strategy = Assert.IsType<AlertStrategy>(manager.CurrentSettings);
            Assert.True(strategy.Alerts.Single().HasFilter());
            Assert.Equal(SymbolListDisposition.SingleSymbol, strategy.SymbolListDisposition);
            // With no show columns given, the alert strategy still writes an empty show0 followed
            // by col_ver=1.
            Assert.Equal("form=1&Sh_NHP=on&QNHP=3&SingleSymbol=SPY&WN=Only+SPY&show0=&col_ver=1",
                strategy.MakeConfigString());
        }

        [Fact]
        public void FlipSwapsPartnerLimitsNegatedAndReversesTheSort()
        {
            // The Up limits are 2 to 5 and the sort is on MaxUp. Price has no FLIP partner.
            ConfigurationWindowManager manager = Load(ConfigurationType.TopList,
                "form=1&MinUp=2&MaxUp=5&MinPrice=1&WN=Gappers&sort=MaxUp");
            TopListStrategy flipped = manager.Flip((TopListStrategy)manager.CurrentSettings);

            Filter up = manager.FindFilter("Up");
            Filter down = manager.FindFilter("Down");
            // Up flips to "-Down", so its limits move to Down negated and swapped: MaxUp 5 becomes
            // MinDown -5, and MinUp 2 becomes MaxDown -2.
            Assert.Equal("-5", flipped.MinFilters[down]);
            Assert.Equal("-2", flipped.MaxFilters[down]);
            Assert.False(flipped.MinFilters.ContainsKey(up));
            Assert.Equal("1", flipped.MinFilters[manager.FindFilter("Price")]);
            Assert.Same(down, flipped.SortBy);
            Assert.False(flipped.BiggestOnTop);
            Assert.Equal("Flipped: Gappers", flipped.WindowName);
        }

        // A reply listing two alerts with one code fails to parse; it is not asked for again.
        [Fact]
        public void ReplyThatFailsToParseIsNotRequestedAgain()
        {
            // The reply lists NHP a second time inside ALERT_TYPES.
            string reply = CONFIG.Replace("{0}", "").Replace("</ALERT_TYPES>", "<NHP CODE=\"NHP\" DESCRIPTION=\"New high\"/></ALERT_TYPES>");
            int replies = 0;
            // The first three messages get the reply and later ones get nothing. Any retry would
            // therefore show up in Sent, which must hold exactly one message.
            FakeServer server = new FakeServer(message => ++replies <= 3 ? reply : null);
            ConfigurationWindowManager manager = new ConfigurationWindowManager();
            manager.LoadFromServer(server, ConfigurationType.Alerts, null, "", "en");

            Assert.Single(server.Sent);
            Assert.False(manager.Loaded);
        }
    }
}
