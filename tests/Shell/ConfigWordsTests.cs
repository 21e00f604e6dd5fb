/*
 * Checks, with no window or server, the helpers that turn alert, column, number and setting text
 * into what the config screens show. It covers alert tags from the catalog, icons chosen from
 * words, candle names, column placement into category groups, number entry and grid settings read
 * from global XML. Each test calls static helpers directly. Only the last test swaps in settings,
 * through ShippedSettings.WithGlobal, and only for the span of its callback.
 */
using System.Collections.Generic;
using System.Linq;
using CyleNia.Tests.Support;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests.Shell
{
    public class ConfigWordsTests
    {
        [Fact]
        public void TimeFrameSiblingsShareOneConceptAndTheirBarSizesAreRead()
        {
            AlertTags five = AlertCatalog.Tag("NHP5", "5 minute new high");
            AlertTags hour = AlertCatalog.Tag("NHP60", "60 minute new high");
            // The 5 and 60 minute variants of one alert must share a concept, so the bar size is
            // carried apart in TimeframeText, with 60 minutes read back as 1 hour.
            Assert.Equal(five.Concept, hour.Concept);
            Assert.Equal("Highs & Lows", five.Family);
            Assert.Equal(AlertDirection.Bullish, five.Direction);
            Assert.Equal("5 minute", five.TimeframeText);
            Assert.Equal("1 hour", hour.TimeframeText);
        }

        [Fact]
        public void WordsThatLeanOneWayGiveATrendAndMixedWordsDoNot()
        {
            Assert.Equal(ChannelIcon.TrendDown, ChannelIcons.For("Running down now", null));
            Assert.Equal(ChannelIcon.TrendUp, ChannelIcons.For("Crossed above VWAP", null));
            // Wording that points both ways ("Up and down") or names no direction ("Follow
            // volume") must not give the trend icon a single leaning word would.
            Assert.NotEqual(ChannelIcon.TrendUp, ChannelIcons.For("Up and down", "volume"));
            Assert.NotEqual(ChannelIcon.TrendDown, ChannelIcons.For("Follow volume", null));
        }

        [Fact]
        public void TheLongestCandleNameIsFoundFirstAndItsWayIsKnown()
        {
            string pattern;
            int index, length;
            Assert.True(CandleIcons.TryFind("stocks with an inverted hammer today", out pattern, out index, out length));
            Assert.Equal("Inverted Hammer", pattern);
            // index and length locate the match in the text passed in, so the substring is the
            // words as typed, while pattern is the listed name.
            Assert.Equal("inverted hammer", "stocks with an inverted hammer today".Substring(index, length));
            // A bearish pattern gives direction -1, and text naming no pattern gives a null
            // pattern.
            Assert.Equal(-1, CandleIcons.DirectionOf(CandleIcons.PatternOf("Bearish Engulfing (daily)")));
            Assert.Null(CandleIcons.PatternOf("My favourites"));
        }

        [Fact]
        public void AColumnInTwoCategoriesIsPlacedTwiceButFirstOnce()
        {
            var categories = new Dictionary<string, string[]> { { "Price", new[] { "Price", "Popular" } }, { "Vol", new[] { "Volume" } } };
            var placed = ColumnGroups.Arrange(new[] { "Price", "Vol", "Name" }, c => c, c => c, c => c == "Name",
                c => categories.TryGetValue(c, out var found) ? found : null);
            // Price sits in two categories, so it is placed in both groups but flagged First once.
            // Name is display-only by the predicate and is expected to land last, in the
            // display-only group.
            Assert.Equal(2, placed.Count(p => p.Column == "Price"));
            Assert.Equal(1, placed.Count(p => p.Column == "Price" && p.First));
            Assert.Equal(ColumnGroups.DisplayOnlyGroup, placed.Last().Group);
        }

        [Fact]
        public void FullWidthDigitsWithAMultiplierAreLeftAsTyped()
        {
            int caret;
            Assert.Equal("\uFF11\uFF12k", NumberEntry.Format("\uFF11\uFF12k", 3, out caret));
        }

        [Fact]
        public void AGridColumnIsReadFromTheSettingsAndAnUnnamedOneKeepsItsOwn()
        {
            ShippedSettings.WithGlobal("<GLOBAL><DATA_GRID_SETTINGS><GRID FORM_TYPE=\"TOP_LIST_WINDOW\" FILL_MODE=\"Fill\">"
                + "<COLUMN CODE=\"D_Symbol\" FORMAT=\"symbolplus\" PREFERREDWIDTH=\"90\"/></GRID></DATA_GRID_SETTINGS></GLOBAL>", () =>
            {
                DataGridColumnSetting symbol = GlobalDataSettings.GetDataGridColumnSetting("TOP_LIST_WINDOW", "D_Symbol");
                Assert.Equal("symbolplus", symbol.Format);
                Assert.Equal(90, symbol.PreferredWidth);
                // Price has no COLUMN element, yet a setting object still comes back with a null
                // Format. ALERT_WINDOW has no GRID at all and gives null.
                Assert.Null(GlobalDataSettings.GetDataGridColumnSetting("TOP_LIST_WINDOW", "Price").Format);
                Assert.Equal(DataGridFillMode.Fill.ToString(), GlobalDataSettings.GetDataGridSetting("TOP_LIST_WINDOW").FillMode);
                Assert.Null(GlobalDataSettings.GetDataGridSetting("ALERT_WINDOW"));
            });
        }
    }
}
