// Stand-in for the data server that the client reaches through CyleNia.ServerConnection.TalkWithServer:
// a small working replacement that listens on 127.0.0.1, speaks the framing of PROTOCOL.md and
// answers the commands of the client (login, ping, alerts, history, top lists, symbol details,
// company profiles, insiders, symbol lists, cloud layouts, the use-case log) from its own market
// data file, whose prices it moves once a second. It grants no paid feature.
//
// Usage: DataServer.exe [--port N] [--data market.xml] [--state folder] [--seed N] [--lookup-port N]
// The port comes from --port, else the appSetting "Port" in DataServer.exe.config, else 8747
// (the client's default, SERVER@PORT in its AppConfig.xml). The symbol lookup service
// (SymbolLookup.cs) listens on --lookup-port, else 8749 (the client's SYMBOL_LOOKUP API_URL).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DataServerStandIn
{
    public class Server
    {
        public readonly Market Market;
        public readonly Store Store;
        public readonly LimitAlerts LimitAlerts;
        public readonly QuadaRo QuadaRo = new QuadaRo();
        private readonly TcpListener _listener;
        private readonly List<Session> _sessions = new List<Session>();
        private volatile bool _stopped;
        private readonly string _dataFolder;

        public Server(int port, string dataFile, string stateFolder, int seed = 1)
        {
            _dataFolder = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            Market = new Market(dataFile, seed);
            Store = new Store(stateFolder);
            LimitAlerts = new LimitAlerts(stateFolder);
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// A file the server hands out (download {location, file}): the data folder's own copy under
        /// the location's folder (Misc/ConfigDemo.xml beside market.xml), else the drawn icons.
        /// </summary>
        public byte[] Download(string location, string file)
        {
            string path = Path.Combine(_dataFolder, Path.GetFileName((location ?? "").Trim('/')), Path.GetFileName(file ?? ""));
            return File.Exists(path) ? File.ReadAllBytes(path) : Icons.Get(location, file);
        }

        /// <summary>
        /// The port listened on (useful when started on port 0).
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "DataServer accept" }.Start();
            new Thread(TickLoop) { IsBackground = true, Name = "DataServer market" }.Start();
        }

        public void Stop()
        {
            _stopped = true;
            _listener.Stop();
            foreach (Session session in Sessions())
                session.Close();
        }

        private List<Session> Sessions()
        {
            lock (_sessions)
                return _sessions.ToList();
        }

        public void Remove(Session session)
        {
            lock (_sessions)
                _sessions.Remove(session);
        }

        private void AcceptLoop()
        {
            while (!_stopped)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                client.NoDelay = true;
                Session session = new Session(this, client);
                lock (_sessions)
                    _sessions.Add(session);
                new Thread(session.Run) { IsBackground = true, Name = "DataServer session" }.Start();
            }
        }

        private void TickLoop()
        {
            while (!_stopped)
            {
                Thread.Sleep(1000);
                List<Tuple<string, Dictionary<string, string>, string>> changes;
                List<KeyValuePair<string, string>> brokerMessages;
                lock (Market.Mutex)
                {
                    Market.Tick(DateTime.UtcNow);
                    changes = LimitAlerts.Check(Market, DateTime.UtcNow);
                    brokerMessages = QuadaRo.Tick(Market, DateTime.UtcNow);
                }
                foreach (KeyValuePair<string, string> message in brokerMessages)
                    foreach (Session session in Sessions())
                        if (session.UserName == message.Key)
                            session.QuadaRoMessage(message.Value);
                foreach (Tuple<string, Dictionary<string, string>, string> change in changes)
                    TellLimitAlertListeners(change.Item1, change.Item3, change.Item2);
                foreach (Session session in Sessions())
                {
                    try
                    {
                        session.OnTick();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Every session of the user that listens for limit alerts gets the message.
        /// </summary>
        public void TellLimitAlertListeners(string user, string type, Dictionary<string, string> alert)
        {
            foreach (Session session in Sessions())
                if (session.UserName == user)
                    session.LimitAlertMessage(LimitAlerts.Message(type, new[] { alert }, false));
        }

        public long LastAlertId()
        {
            lock (Market.Mutex)
                return Market.Alerts.Count == 0 ? 0 : Market.Alerts[Market.Alerts.Count - 1].Id;
        }

        public bool IsDemo(string user)
        {
            Account account = Market.Accounts.FirstOrDefault(a => a.UserName == user);
            return null != account && account.AnyPassword;
        }

        /// <summary>
        /// One session per account: the others logged in as the same user are told.
        /// </summary>
        public void LoggedIn(Session session)
        {
            foreach (Session other in Sessions())
                if (other != session && other.LoggedIn && other.UserName == session.UserName)
                    other.AnotherUser();
        }

        public static int Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            int port = 8747;
            string setting = ConfigurationManager.AppSettings["Port"];
            if (!string.IsNullOrEmpty(setting))
                port = int.Parse(setting);
            string dataFile = Path.Combine(folder, "DataServerData", "market.xml");
            string state = Path.Combine(folder, "DataServerState");
            int seed = 1;
            int lookupPort = 8749;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": dataFile = args[i + 1]; break;
                    case "--state": state = args[i + 1]; break;
                    case "--seed": seed = int.Parse(args[i + 1]); break;
                    case "--lookup-port": lookupPort = int.Parse(args[i + 1]); break;
                    default:
                        Console.Error.WriteLine("Usage: DataServer.exe [--port N] [--data market.xml] [--state folder] [--seed N] [--lookup-port N]");
                        return 2;
                }
            }
            Server server = new Server(port, dataFile, state, seed);
            server.Start();
            Console.WriteLine("Data server stand-in listening on 127.0.0.1:" + server.Port);
            try
            {
                new SymbolLookup(server.Market, lookupPort).Start();
                Console.WriteLine("Symbol lookup listening on http://127.0.0.1:" + lookupPort + "/symbols");
            }
            catch (Exception e)
            {
                // Another stand-in on this machine may hold the port: the data server runs on.
                Console.Error.WriteLine("Symbol lookup not started on port " + lookupPort + ": " + e.Message);
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
