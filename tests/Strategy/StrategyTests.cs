using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyleNia.Tests.Alerts;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.OddsMakerV2;
using CyleNia.TIProGUI.RealTimeStockRace.NextGen;
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests.Strategy
{
    public class StrategyTests
    {
        // The dialog's choices (its memento) become the server request: a filter target with no
        // filter named takes the default filter, a stop of 0 becomes 1, the test days are capped,
        // and an exit alert with no alert is dropped.
        [Fact]
        public void AnOddsMakerRequestIsBuiltFromTheDialogsChoices()
        {
            OddsMakerConfiguration.OddsMakerConfigMemento choices = new OddsMakerConfiguration.OddsMakerConfigMemento
            {
                Long = false,
                UseExitTimeFutureOpen = false,
                UseExitTimeFutureClose = true,
                ExitTimeCloseDays = 2,
                UseProfitTarget = true,
                UseTargetFilter = true,
                TargetFilter = "",
                UseStopLoss = true,
                UseStopFilter = false,
                StopLoss = 0,
                UseExitCondAnotherAlert = true,
                ExitCondition = "",
                DaysOfTest = 500,
            };

            OddsMakerRequest request = OmSetup.FromMemento(choices, 30).ToRequest("form=1&Sh_NHP=on");

            Assert.False(request.SuccessDirectionUp);
            Assert.Equal(30, request.DaysOfTest);
            Assert.Equal(TimeoutType.FutureClose, request.TimeoutType);
            Assert.Equal(2, request.AtCloseDays);
            Assert.True(request.UseTargetFilter);
            Assert.Equal(OmSetup.DefaultFilterCode, request.TargetFilter);
            Assert.Null(request.ProfitTarget);
            Assert.Equal(1.0, request.StopLoss);
            Assert.Equal(ExitConditionType.None, request.ExitConditionType);
        }

        // A results file: trades are read in entry order, a trade overlapping an earlier one in
        // the same symbol is dropped, and a short's move is entry minus exit.
        [Fact]
        public void OddsMakerResultsAreParsedIntoTrades()
        {
            const long T = 1765377000;
            string csv = "Symbol,Entry Time (time_t),Entry Price,Exit Time (time_t),Exit Price,Exit Reason,Moved\r\n"
                + "ACME," + T + ",10.00," + (T + 600) + ",9.50,Target,0.50\r\n"
                + "ACME," + (T + 300) + ",9.80," + (T + 900) + ",9.90,Timeout,-0.10\r\n"
                + "NOVA," + (T + 60) + ",20.00," + (T + 120) + ",20.00,Timeout,0\r\n";

            OmLoadResult loaded = OmCsv.Load(csv, false, false, false);

            Assert.False(loaded.NotAnOddsMakerFile);
            Assert.Equal(3, loaded.RowsRead);
            Assert.Equal(new[] { "ACME", "NOVA", "ACME" }, loaded.RawTrades.Select(t => t.Symbol));
            Assert.Equal(1, loaded.RawWinners);
            Assert.Equal(1, loaded.RawLosers);
            Assert.Equal(1, loaded.Overlapping);
            Assert.Equal(new[] { "ACME", "NOVA" }, loaded.Trades.Select(t => t.Symbol));
            Assert.Equal(0.5, loaded.Trades[0].MovePerShare, 6);
            Assert.True(OmCsv.Load("Symbol,Price\r\nACME,1\r\n", true, false, false).NotAnOddsMakerFile);
        }

        // A results file without the Moved column: every row is read and none skipped, and the
        // move comes from the prices in the trade's direction.
        [Fact]
        public void OddsMakerResultsWithoutAMovedColumnAreAllRead()
        {
            const long T = 1765377000;
            string csv = "Symbol,Entry Time (time_t),Entry Price,Exit Time (time_t),Exit Price,Exit Reason\r\n"
                + "ACME," + T + ",10.00," + (T + 600) + ",10.50,Timeout\r\n"
                + "NOVA," + (T + 60) + ",20.00," + (T + 120) + ",19.60,Timeout\r\n";

            OmLoadResult loaded = OmCsv.Load(csv, true, false, false);

            Assert.Equal(2, loaded.RowsRead);
            Assert.Equal(0, loaded.RowsSkipped);
            Assert.Equal(1, loaded.RawWinners);
            Assert.Equal(1, loaded.RawLosers);
        }

        // A shelf file that cannot be read (here held open by another writer) is not overwritten
        // by the next saved strategy, so the strategies already in it are kept.
        [Fact]
        public void AnUnreadableShelfIsNotOverwrittenByTheNextSave()
        {
            string folder = Path.Combine(Path.GetTempPath(), "om-recent-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, OmRecentStore.FileName);
            File.WriteAllText(file, OmHistoryShelf.ToJson(new List<OmStrategySnapshot> { new OmStrategySnapshot { Config = "form=1&Sh_NHP=on", Name = "New Highs" } }));
            Func<string> before = OmRecentStore.Folder;
            try
            {
                OmRecentStore.Folder = () => folder;
                OmRecentStore.Reset();
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    Assert.Empty(OmRecentStore.All);
                OmRecentStore.Put(new OmStrategySnapshot { Config = "form=1&Sh_NLP=on", Name = "New Lows" });
                Assert.Equal(new[] { "New Highs" }, OmHistoryShelf.FromJson(File.ReadAllText(file)).Select(h => h.Name));
            }
            finally
            {
                OmRecentStore.Folder = before;
                OmRecentStore.Reset();
                try { Directory.Delete(folder, true); } catch { }
            }
        }

        // The race ranks by delta (lowest first when the loser wins), keeps three, records nothing
        // when every delta is zero, and orders the standings by wins, seconds, thirds, the latest
        // race and the symbol.
        [Fact]
        public void RaceRanksItsFieldAndTheDaysStandings()
        {
            DateTime day = new DateTime(2026, 12, 10);
            RacePodium podium = new RacePodium();
            RaceResult first = podium.Record(new[] { new RacePlace("A", 2, ""), new RacePlace("B", -1, ""), new RacePlace("C", 0.5, ""), new RacePlace("D", 3, ""), new RacePlace("E", double.NaN, "") },
                false, day.AddHours(10), day, false);
            Assert.Equal(new[] { "D", "A", "C" }, first.Places.Select(p => p.Symbol));

            RaceResult second = podium.Record(new[] { new RacePlace("A", 1, ""), new RacePlace("B", -2, ""), new RacePlace("C", 0, "") }, true, day.AddHours(11), day, false);
            Assert.Equal(new[] { "B", "C", "A" }, second.Places.Select(p => p.Symbol));
            Assert.Equal(2, second.Number);
            Assert.Null(podium.Record(new[] { new RacePlace("A", 0, ""), new RacePlace("B", 0, "") }, false, day.AddHours(12), day, false));

            IList<RaceStanding> standings = podium.Standings();
            Assert.Equal(new[] { "B", "D", "A", "C" }, standings.Select(s => s.Symbol));
            Assert.Equal("1 second, 1 third", standings[2].Tally);

            Assert.Equal(1, podium.Record(new[] { new RacePlace("A", 1, "") }, false, day.AddDays(1), day.AddDays(1), false).Number);
            Assert.Single(podium.Results);
        }

        // The single stock windows' details come from the company profile the server sends for
        // the symbol: its summary, country and website.
        [Fact]
        public void SingleStockDetailsComeFromTheCompanyProfile()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            {
                CompanyProfileInfo profile = null;
                standIn.Master.CompanyProfileManager.ProfileReceived += info => profile = info;
                standIn.Master.CompanyProfileManager.RequestNow("ACME");
                Assert.NotNull(RunningStandIn.Wait(() => profile));
                Assert.Equal("ACME", profile.Symbol);
                Assert.Equal("US", profile.Country);
                Assert.Equal("https://www.acme.example", profile.Website);
                Assert.StartsWith("Acme Tools Inc. is a made-up industrials company", profile.Summary);
            }
        }
    }
}
