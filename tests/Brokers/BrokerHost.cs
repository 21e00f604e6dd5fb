using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using DalneVia.Clients.MarketData;
using EvvoTia;

using CyleNia.Tests.Lists;
namespace CyleNia.Tests.Brokers
{
    /// <summary>
    /// What the Alpaca and MibeVio plug-ins need around them in a test: the Brokerage Plus window
    /// (with a window handle, so the plug-ins' BeginInvoke calls run while the test waits), the
    /// market-data client logged on to its stand-in, and the broker stand-in's address in the
    /// global settings.
    /// </summary>
    public class BrokerHost : IDisposable
    {
        private readonly MarketDataServer.Server _marketDataServer;
        private readonly List<XmlNode> _globalSettings = GuiEnvironment.GlobalSettings;

        /// <param name="logOn">Whether the market-data client must have logged on (Alpaca takes
        /// its access token); MibeVio only listens to its quotes.</param>
        public BrokerHost(BrokerStandIn standIn, bool logOn = false)
        {
            TIUserSession.UserName = "tester";

            // The market-data client is one for the program's life; each host puts its own in
            // place of one another test left, and it logs on afresh (the shared token time it
            // checks was the other client's).
            if (MarketDataClient.Created)
                MarketDataClient.Instance.Disconnect();
            _marketDataServer = new MarketDataServer.Server();
            _marketDataServer.Start(0);
            typeof(MarketDataClient).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            TIUserSession.TokenDateTime = null;
            MarketDataClient.Create("127.0.0.1:" + _marketDataServer.Port, "", "md-demo-key", 0, 0, false, false);
            Assert(!logOn || Pump.Until(() => !string.IsNullOrEmpty(MarketDataClient.Instance.AccessToken)), "market-data logon");

            Robot = new Robot(new DataModel.FakeServer(m => null));
            IntPtr handle = Robot.Handle;
            var settings = new XmlDocument();
            settings.LoadXml("<GLOBAL_SETTINGS><BROKER_SERVICES><SERVICE_ENDPOINT>" + standIn.Server.BaseAddress + "</SERVICE_ENDPOINT></BROKER_SERVICES></GLOBAL_SETTINGS>");
            GuiEnvironment.GlobalSettings = new List<XmlNode> { settings.DocumentElement };
        }

        public Robot Robot { get; }

        private Dictionary<string, IBroker> Brokers
        {
            get { return (Dictionary<string, IBroker>)typeof(Robot).GetField("_brokerInterfaces", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Robot); }
        }

        public IBroker Broker(string internalCode)
        {
            return Brokers[internalCode];
        }

        private static void Assert(bool condition, string what)
        {
            if (!condition)
                throw new TimeoutException(what);
        }

        public void Dispose()
        {
            foreach (IBroker broker in Brokers.Values)
            {
                if (broker.IsConnected())
                    broker.Disconnect();
            }
            // Events the plug-ins' workers are handing to the window still get through.
            Pump.Until(() => false, 1);
            Robot.Dispose();
            GuiEnvironment.GlobalSettings = _globalSettings;
            // The client made here goes, so other tests make their own.
            MarketDataClient.Instance.Disconnect();
            Thread.Sleep(500);
            typeof(MarketDataClient).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            _marketDataServer.Stop();
        }
    }
}
