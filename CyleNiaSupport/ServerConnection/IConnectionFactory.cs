using System.IO;

namespace CyleNia.ServerConnection
{
    /// <summary>
    /// Makes the byte stream that one TalkWithServer speaks over. Each call gives a new link;
    /// TalkWithServer calls it once per connection, on its own thread, so it may block.
    /// </summary>
    public interface IConnectionFactory
    {
        /// <summary>
        /// Opens a new link to the server. Throws when the server cannot be reached.
        /// </summary>
        Stream Connect();
    }
}
