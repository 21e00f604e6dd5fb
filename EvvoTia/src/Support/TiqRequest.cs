using System.Collections.Generic;

namespace EvvoTia
{
    /// <summary>
    /// A request to the data server kept as the client id of its send, so a failed send can be
    /// repeated with the same message.
    /// </summary>
    public class TiqRequest
    {
        public TiqRequest(string name, Dictionary<string, byte[]> message)
        {
            Name = name;
            Message = message;
        }

        public string Name { get; private set; }
        public Dictionary<string, byte[]> Message { get; private set; }
        /// <summary>The symbols the request asked for.</summary>
        public List<string> Symbols { get; set; } = new List<string>();
    }
}
