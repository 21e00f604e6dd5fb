/*
 * Defines the arguments and delegate behind ConnectionBase's ConnectionStatusUpdate event: a
 * status message plus a server-disconnect flag.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio
{
    public struct ConnectionStatusCallbackArgs
    {
        public string message;
        public bool isServerDisconnect;
    }
    public delegate void ConnectionStatusUpdate(ConnectionBase source, ConnectionStatusCallbackArgs args);
}
