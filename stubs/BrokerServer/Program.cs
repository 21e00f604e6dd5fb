// Stand-in for the outside broker web services (not part of the first commit): the MibeVio REST
// and OAuth 1.0a service of the MibeVio plug-in and the broker-services endpoint that Alpaca's
// BrokerClient talks to. It listens on loopback, keeps accounts, orders, positions and quotes in
// memory and fills orders from its own prices.
//
// Usage: BrokerServer.exe [port]   (default 5820). The plug-ins find it through their settings:
// MibeVio productionApiHost/sandboxApiHost, and GlobalSettings BROKER_SERVICES/SERVICE_ENDPOINT.
// A line "SYMBOL PRICE" on its input moves that symbol's price (resting orders then fill).
using System;
using System.Threading;

namespace BrokerServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5820;
            using (var server = new BrokerHttpServer(port))
            {
                server.Start();
                Console.WriteLine("Broker stand-in listening on " + server.BaseAddress);
                Console.WriteLine("MibeVio consumer key " + server.MibeVio.ConsumerKey + ", secret " + server.MibeVio.ConsumerSecret);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null)
                    {
                        var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        decimal price;
                        if (parts.Length == 2 && decimal.TryParse(parts[1], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out price))
                        {
                            server.Market.SetPrice(parts[0], price);
                            Console.WriteLine(parts[0] + " now " + price);
                        }
                    }
                }) { IsBackground = true }.Start();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
