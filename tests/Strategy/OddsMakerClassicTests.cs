using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using CyleNia.ServerConnection;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.OddsMaker;
using CyleNia.ZenbeLio;
using DataServerStandIn;
using Xunit;

namespace CyleNia.Tests.Strategy
{
    /// <summary>
    /// The classic OddsMaker: the dialog's choices become the server request, and the results
    /// window reads the trades of the server's CSV. The stand-in's accounts have no OddsMaker, so
    /// a run itself is refused; these tests take the request and the results by themselves.
    /// </summary>
    [Collection("WinForms")]
    public class OddsMakerClassicTests
    {
        private class Holder : IHoldOddsMakerConfig
        {
            public OddsMakerConfiguration.OddsMakerConfigMemento Kept;
            public void SetOddsMakerSettings(OddsMakerConfiguration.OddsMakerConfigMemento settings) { Kept = settings; }
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Saved choices: a short, a profit target whose text does not parse, a 0.25 stop, exit at
        // the close two days on. The dialog shows them and builds the request from what it shows.
        [Fact]
        public void TheDialogsChoicesBecomeTheRequest()
        {
            string state = Path.Combine(Path.GetTempPath(), "om-classic-" + Guid.NewGuid().ToString("N"));
            Server server = new Server(FreePort(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataServerData", "market.xml"), state);
            server.Start();
            try
            {
                using (ConnectionMaster master = new ConnectionMaster(new TcpIpConnection("127.0.0.1", server.Port)))
                {
                    OddsMakerConfiguration.OddsMakerConfigMemento choices = new OddsMakerConfiguration.OddsMakerConfigMemento
                    {
                        Long = false,
                        UseProfitTarget = true,
                        ProfitTarget = null,
                        UseStopLoss = true,
                        StopLoss = 0.25,
                        UseExitTimeFutureClose = true,
                        ExitTimeCloseDays = 2,
                        DaysOfTest = 10,
                    };
                    using (OddsMakerConfigWindow dialog = new OddsMakerConfigWindow("form=1&Sh_NHP=on", master, "New Highs", new Holder(), choices))
                    {
                        OddsMakerRequest request = (OddsMakerRequest)typeof(OddsMakerConfigWindow)
                            .GetMethod("GetRequestFromGui", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(dialog, null);

                        Assert.Equal("form=1&Sh_NHP=on", request.EntryCondition);
                        Assert.Equal(10, request.DaysOfTest);
                        Assert.Equal(1.0, request.ProfitTarget);
                        Assert.Equal(0.25, request.StopLoss);
                        Assert.Equal(TimeoutType.DAYS_AFTER_CLOSE, request.TimeoutType);
                        Assert.Equal(2, request.AtCloseDays);
                        Assert.True(request.XmlMode);
                    }
                }
            }
            finally
            {
                server.Stop();
                try { Directory.Delete(state, true); } catch { }
            }
        }

        // A row with no symbol is skipped, the stop price is read only when the run used a stop,
        // a short gains when the price falls, and a trade that starts before the last one in the
        // same symbol has ended is dropped.
        [Fact]
        public void TheResultsWindowReadsTheTradesOfTheServersCsv()
        {
            const long T = 1765377000;
            string csv = "Symbol,Entry Time (time_t),Entry Price,Exit Time (time_t),Exit Price,Exit Reason,Stop Loss Price\r\n"
                + "ACME," + T + ",10.00," + (T + 600) + ",9.50,Target,10.25\r\n"
                + ",\"" + T + "\",5,,5,Timeout,\r\n"
                + "ACME," + (T + 300) + ",9.80," + (T + 900) + ",9.90,Timeout,10.05\r\n"
                + "NOVA," + (T + 60) + ",20.00," + (T + 120) + ",20.40,Timeout,20.50\r\n";
            OddsMakerRequest request = new OddsMakerRequest { SuccessDirectionUp = false };
            OddsMakerConfiguration.OddsMakerConfigMemento settings = new OddsMakerConfiguration.OddsMakerConfigMemento { UseStopLoss = true };

            using (OddsMakerResults results = new OddsMakerResults(request, null, null, "New Highs", settings))
            {
                results.SetCSV(csv);

                Assert.Equal(new[] { "ACME", "ACME", "NOVA" }, results.TradeRecords.Select(t => t.Symbol));
                Assert.Equal(10.25, results.TradeRecords[0].StopLossPrice);
                Assert.Equal(0.5, results.TradeRecords[0].ProfitDollars(), 6);
                Assert.Equal(-0.4, results.TradeRecords[2].ProfitDollars(), 6);
                Assert.Equal("Timeout", results.TradeRecords[2].GetFilterValue("Exit Reason"));

                var byEntry = results.TradeRecords.OrderBy(t => t.EntryTime).ToList();
                Assert.Equal(new[] { "ACME", "NOVA" }, OddsMakerResults.DeduplicateTrades(byEntry).Select(t => t.Symbol));
            }
        }
    }
}
