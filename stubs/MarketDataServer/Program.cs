// Stands in for the market-data web service (logon, snapshots, halts, the throttled trade-quote stream and the
// market-hours settings) that DalneVia.Clients.MarketData talks to. Starts the server on 127.0.0.1, port 8748 (the
// program's shipped setting) unless told otherwise.
// Usage: MarketDataServer.exe [--port N] [--data MarketDataServer.json] [--cert marketdata.pfx]
using System;
using System.Threading;

namespace MarketDataServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8748;
            string data = null;
            string cert = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": data = args[i + 1]; break;
                    case "--cert": cert = args[i + 1]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }

            Server server = new Server(data, cert);
            server.Start(port);
            Console.WriteLine("market data stand-in listening on https://127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
