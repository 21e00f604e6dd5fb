using System.Net.NetworkInformation;
using System.Net.Sockets;
using CyleNia.ServerConnection;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// This is the common base for AlertWindow, MultiStrategyScannerAndView, OddsMakerManager, and CustomColumnManager.
    /// 
    /// The classes derived from this all have some common problems they all try to solve.  This class is not quite refactored to solve all of those problems, but this is heading in that direction.
    /// 
    /// There are currently three ways that clients can get information back from the server.
    /// 1) cookies - The client is allowed to request an id_string as part of the request.  Each XML reply will contain that cookie (back to the client) so that the client can match up the response with the request.  This is deprecated.
    /// 2) subscription - The client can request that the server send a particular type of data any time the server so chooses.  You do this when you don't know when you will know the next request you would like to send. (For example you may send a GET_(OddsMaker) requests and it's not done until a minute later.  While you are waiting for it to be done, you want to display updates as they become available. NOTE - This mechanism is flawed, and needs to be replaced.
    /// 3) response - You send a request, and you are guaranteed to get exactly one reply.  Only one request an be outstanding any anyone time to know which reply the response is talking about.
    /// </summary>
    public interface ConnectionBase
    {
        /// <summary>
        /// Each ConnectionBase, like an AlertWindow, should publish one of these.
        /// </summary>
        event ConnectionStatusUpdate ConnectionStatusUpdate;
        /// <summary>
        /// Supplies the connection used by the implementer.
        /// </summary>
        IConnectionFactory ConnectionFactory { get; set; }

        /// <summary>
        /// called with the message info if preview is on
        /// </summary>
        event Preview Preview;
    }
}
