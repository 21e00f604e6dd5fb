using System;
using System.IO;
using System.Threading;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using DataServerStandIn;

namespace CyleNia.Tests.Alerts
{
    /// <summary>
    /// The data server stand-in started in-process on a free loopback port, with a connection
    /// master logged in to it as one of the accounts of its data file.
    /// </summary>
    internal sealed class RunningStandIn : IDisposable
    {
        private readonly string _state = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        private readonly Server _server;

        public readonly ConnectionMaster Master;

        public RunningStandIn(string user = "alice", string password = "alice-pw")
        {
            _server = new Server(0, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataServerData", "market.xml"), _state);
            _server.Start();
            Master = new ConnectionMaster(new TcpIpConnection("127.0.0.1", _server.Port));
            AccountStatus? status = null;
            Master.LoginManager.AccountStatusUpdate += (source, args) => status = args.accountStatus;
            Master.LoginManager.Username = user;
            Master.LoginManager.Password = password;
            Wait(() => status.HasValue && status != AccountStatus.Waiting ? (object)status : null);
        }

        /// <summary>Polls until the value is there or the time is up; null when it never came.</summary>
        public static T Wait<T>(Func<T> poll, int seconds = 10) where T : class
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            T result;
            while (null == (result = poll()) && DateTime.Now < until)
                Thread.Sleep(50);
            return result;
        }

        public void Dispose()
        {
            Master.Dispose();
            _server.Stop();
            try { Directory.Delete(_state, true); } catch { }
        }
    }
}
