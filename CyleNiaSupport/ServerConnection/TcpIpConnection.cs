using System;
using System.IO;
using System.Net.Sockets;

namespace CyleNia.ServerConnection
{
    /// <summary>
    /// The connection the program uses: plain TCP to the data server at a host and port taken
    /// from the settings.
    /// </summary>
    public class TcpIpConnection : IConnectionFactory
    {
        public string Host { get; private set; }
        public int Port { get; private set; }

        public TcpIpConnection(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public Stream Connect()
        {
            TcpClient client = new TcpClient();
            try
            {
                client.NoDelay = true;
                client.Connect(Host, Port);
                return client.GetStream();
            }
            catch
            {
                client.Close();
                throw;
            }
        }

        public override string ToString()
        {
            return Host + ":" + Port;
        }
    }
}
