using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using DataServerStandIn;
using CyleNia.Tests.Alerts;
using Xunit;

namespace CyleNia.Tests.DataServer
{
    /// <summary>
    /// The client's link to the data server (TalkWithServer, ConnectionMaster and its managers)
    /// against the stand-in server, started in-process on a free loopback port.
    /// </summary>
    public class DataServerLinkTests : IDisposable
    {
        /// <summary>
        /// The GUID gives each test its own directory. xUnit builds a new instance per test, so no
        /// test sees state written by another.
        /// </summary>
        private readonly string _state = Path.Combine(Path.GetTempPath(), "dataserver-test-" + Guid.NewGuid().ToString("N"));
        private readonly List<IDisposable> _toDispose = new List<IDisposable>();
        private Server _server;

        /// <summary>
        /// Binding port 0 lets the OS pick a free port. The port is then released and only its
        /// number is returned, for a test that must connect before any server listens.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// With the default port 0 the server chooses its own port, and tests read it back from
        /// Port. Only the last server started is kept for Dispose.
        /// </summary>
        private Server StartServer(int port = 0)
        {
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataServerData", "market.xml");
            _server = new Server(port, data, _state);
            _server.Start();
            return _server;
        }

        /// <summary>
        /// The master is registered for disposal here, so no test has to dispose it itself.
        /// </summary>
        private ConnectionMaster Connect(int port)
        {
            ConnectionMaster master = new ConnectionMaster(new TcpIpConnection("127.0.0.1", port));
            _toDispose.Add(master);
            return master;
        }

        /// <summary>
        /// Connections are disposed before the server stops. A failure to delete the state
        /// directory is ignored.
        /// </summary>
        public void Dispose()
        {
            foreach (IDisposable item in _toDispose)
                item.Dispose();
            if (null != _server)
                _server.Stop();
            try { Directory.Delete(_state, true); } catch { }
        }

        /// <summary>
        /// The handler is attached before Username and Password are set, so the first status reply
        /// cannot be missed. Waiting ends only at a status other than Waiting. The result stays
        /// null if none came.
        /// </summary>
        private static AccountStatus? LogIn(ConnectionMaster master, string user, string password)
        {
            AccountStatus? status = null;
            master.LoginManager.AccountStatusUpdate += (source, args) => status = args.accountStatus;
            master.LoginManager.Username = user;
            master.LoginManager.Password = password;
            object seen = RunningStandIn.Wait(() => status.HasValue && status != AccountStatus.Waiting ? (object)status : null);
            return status;
        }

        [Fact]
        public void LoginThroughConnectionMasterGetsTheAccountStatusWithoutOddsMaker()
        {
            ConnectionMaster master = Connect(StartServer().Port);
            int? oddsMaker = null;
            // This handler is added before LogIn adds its own, and both see the same update.
            master.LoginManager.AccountStatusUpdate += (source, args) => oddsMaker = args.oddsmakerAvailable;
            Assert.Equal(AccountStatus.Good, LogIn(master, "alice", "alice-pw"));
            Assert.Equal(AccountStatus.Good, master.LoginManager.AccountStatus);
            // The stand-in grants no paid feature: OddsMaker stays locked.
            Assert.Equal(0, oddsMaker);
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            ConnectionMaster master = Connect(StartServer().Port);
            Assert.Equal(AccountStatus.BadPassword, LogIn(master, "alice", "wrong"));
        }

        [Fact]
        public void PingAnswerReportsTheLatency()
        {
            ConnectionMaster master = Connect(StartServer().Port);
            TimeSpan? latency = null;
            // The ping handler is attached before login, so the first latency report is caught.
            // Any reported value passes.
            master.PingManager.PingUpdate += time => latency = time;
            LogIn(master, "bob", "bob-pw");
            Assert.NotNull(RunningStandIn.Wait(() => latency.HasValue ? (object)latency : null));
        }

        /// <summary>
        /// Ignores connection events; the test checks the link with GetStatus instead.
        /// </summary>
        private class Listener : TalkWithServer.IListener
        {
            public void OnDisconnected(string errorMessage) { }
            public void OnAutoRetry(string errorMessage) { }
            public void OnMessagePreview(TalkWithServer.PreviewArgs args) { }
        }

        [Fact]
        public void OneShotReplyReachesItsResponseAndACancelledRequestGetsNone()
        {
            // A bare link with no login, used to test one-shot replies and cancelling at the
            // lowest level.
            TalkWithServer link = new TalkWithServer(new TcpIpConnection("127.0.0.1", StartServer().Port), new Listener());
            link.Connect();
            byte[] details = null;
            object clientId = null;
            // "mine" is the client id, and it must come back to the callback unchanged.
            link.SendMessage(TalkWithServer.CreateMessage("command", "symbol_details", "symbol", "NOVA"),
                (body, id) => { clientId = id; details = body; }, false, "mine");
            // With no alert window the server holds get_alerts for a few seconds before answering.
            bool cancelledAnswered = false;
            TalkWithServer.CancelToken token = new TalkWithServer.CancelToken();
            link.SendMessage(TalkWithServer.CreateMessage("command", "get_alerts"), (body, id) => cancelledAnswered = true, false, null, token);
            Assert.NotNull(RunningStandIn.Wait(() => details));
            Assert.Equal("mine", clientId);
            Assert.Contains("COMPANY_NAME=\"Nova Semiconductor\"", Encoding.UTF8.GetString(details));
            // After the cancel, the 5.5 second sleep is meant to outlast the server's hold on
            // get_alerts, so any reply would have arrived by then. The link must also still be
            // connected.
            link.CancelMessage(token);
            Thread.Sleep(5500);
            Assert.False(cancelledAnswered);
            Assert.Equal(TalkWithServer.Status.Connected, link.GetStatus());
            link.Disconnect();
        }

        [Fact]
        public void TopListComesFilteredAndSortedAsItsConfigSays()
        {
            ConnectionMaster master = Connect(StartServer().Port);
            LogIn(master, "alice", "alice-pw");
            List<CyleNia.MiscSupport.RowData> rows = null;
            // The string asks for three rows, NASDAQ only, sorted by MaxPrice. The asserts check
            // the count, the exchange, prices that never rise down the list, and the window name.
            TopList topList = master.TopListManager.GetTopList("form=1&sort=MaxPrice&count=3&X_NASDAQ=on&show0=D_Symbol&show1=Price&WN=Dear");
            // The handler is attached before Start, so the first delivery cannot be missed.
            topList.TopListData += (data, start, end, sender) => rows = data;
            topList.Start();
            Assert.NotNull(RunningStandIn.Wait(() => rows));
            Assert.Equal(3, rows.Count);
            Assert.All(rows, row => Assert.Equal("NASDAQ", row.GetAsString("EXCHANGE")));
            double[] prices = rows.ConvertAll(row => row.GetAsDouble("c_Price", 0.0)).ToArray();
            Assert.True(prices[0] >= prices[1] && prices[1] >= prices[2]);
            Assert.Equal("Dear", topList.TopListInfo.WindowName);
            topList.Stop();
        }

        [Fact]
        public void SendManagerHoldsAMessageWhileTheServerIsDown()
        {
            // Nothing listens on this port yet. The message is sent while the master cannot
            // connect, and the server starts only afterwards; the 30 passed to Wait lets
            // reconnecting take longer.
            int port = FreePort();
            ConnectionMaster master = Connect(port);
            Thread.Sleep(600);
            byte[] reply = null;
            master.SendManager.SendMessage(TalkWithServer.CreateMessage("command", "get_profile", "symbol", "ACME"), (body, id) => reply = body);
            StartServer(port);
            Assert.NotNull(RunningStandIn.Wait(() => reply, 30));
            Assert.Contains("WEBSITE=\"https://www.acme.example\"", Encoding.UTF8.GetString(reply));
        }
        [Fact]
        public void StreamingAlertArrivesAsThePricesMove()
        {
            ConnectionMaster master = Connect(StartServer().Port);
            LogIn(master, "alice", "alice-pw");
            List<CyleNia.MiscSupport.RowData> alerts = null;
            StreamingAlerts stream = master.StreamingAlertsManager.GetAlerts("form=1&show0=D_Symbol&show1=Price&WN=Moves");
            // Empty batches are ignored, so only a batch with at least one alert ends the wait.
            stream.StreamingAlertsData += (data, source) => { if (data.Count > 0) alerts = data; };
            stream.Start();
            Assert.NotNull(RunningStandIn.Wait(() => alerts, 20));
            Assert.False(string.IsNullOrEmpty(alerts[0].GetSymbol()));
            stream.Stop();
        }

        /// <summary>
        /// Counts deliveries, so the test can show that none arrive after the cancel.
        /// </summary>
        private class TopListRows : TopListRequest.Listener
        {
            public List<CyleNia.MiscSupport.RowData> Rows;
            public int Deliveries;
            public void OnRowData(List<CyleNia.MiscSupport.RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token) { Rows = rows; Deliveries++; }
            public void OnMetaData(TopListRequest.Token token) { }
            public void OnDisconnect(TopListRequest.Token token) { }
        }

        [Fact]
        public void TopListRequestDeliversItsExtraColumnAndStopsAfterCancel()
        {
            ConnectionMaster master = Connect(StartServer().Port);
            LogIn(master, "alice", "alice-pw");
            TopListRequest request = new TopListRequest { SingleSymbol = "ACME", Streaming = true, OutsideMarketHours = true };
            request.AddExtraColumn("Price");
            TopListRows listener = new TopListRows();
            TopListRequest.Token token = request.Send(master.SendManager, listener, "client");
            Assert.NotNull(RunningStandIn.Wait(() => listener.Rows));
            Assert.Equal("ACME", listener.Rows[0].GetSymbol());
            Assert.True(listener.Rows[0].GetAsDouble("c_Price", 0.0) > 0);
            // Deliveries is sampled right after Cancel and again after three seconds. Any late
            // delivery would make the two numbers differ.
            token.Cancel();
            int seen = listener.Deliveries;
            Thread.Sleep(3000);
            Assert.Equal(seen, listener.Deliveries);
        }
    }
}
