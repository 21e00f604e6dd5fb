using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;

using BrokerServer;

namespace CyleNia.Tests.Brokers
{
    /// <summary>
    /// Starts the broker stand-in (stubs/BrokerServer) on a free loopback port for one test class.
    /// </summary>
    public class BrokerStandIn : IDisposable
    {
        public BrokerStandIn()
        {
            // Port 0 makes the system choose a free port, which is read back once the listener has
            // started.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The listener is stopped so the server can bind that same port.
            listener.Stop();
            Server = new BrokerHttpServer(port);
            Server.Start();
        }

        public BrokerHttpServer Server { get; }

        /// <summary>
        /// Sets one of a plug-in's internal Properties.Settings values.
        /// </summary>
        public static void SetSetting(Type typeInPlugin, string name, object value)
        {
            // For an assembly named BrokerInterfaceMibeVio this looks up
            // BrokerInterfaceMibeVio.Properties.Settings.
            var settingsType = typeInPlugin.Assembly.GetType(typeInPlugin.Assembly.GetName().Name + ".Properties.Settings");
            var settings = (SettingsBase)settingsType.GetProperty("Default").GetValue(null);
            // This changes only the in-memory value; nothing is written to disk unless Save is
            // called.
            settings[name] = value;
        }

        public static object GetSetting(Type typeInPlugin, string name)
        {
            var settingsType = typeInPlugin.Assembly.GetType(typeInPlugin.Assembly.GetName().Name + ".Properties.Settings");
            return ((SettingsBase)settingsType.GetProperty("Default").GetValue(null))[name];
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
