using System;
using System.Collections.Generic;
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Describes one previewed message and, for replies, the request it answered.
    /// </summary>
    public struct PreviewArgs
    {
        /// <summary>
        /// Is this just a response without an error.  Normally this is a small request that was processed with no error.  On the other hand, if we've blocked the request, and we did not send it to the server at all, then this should be false.  If we sent it to the server, and we got an error explander, but with the same request id, then this should be true.  If we get an error explander with no matching request id, then we just send that to preview.
        /// </summary>
        public bool goodMessage;
        /// <summary>
        /// this is the body of the response to the request.  You only get a message if we had an outstanding request.
        /// </summary>
        public byte[] messageBody;
        /// <summary>
        /// the original time stamp as it is sent from the client
        /// </summary>
        public DateTime originalTimestamp;
        /// <summary>
        /// this is the original outgoing request.  This normally is a request to get something that you can only request once, for example the current login state.  (The default subscriptions like get_odds_maker are not available here.  Note that you really should not look at this, and you definitely should not modify this.)
        /// 
        /// Note that the keys can have he format "key=value" to officially distinguish between a case where a positional argument did not have a key and the label was the same as a key.  For example the following two cases do have different keys even though they look the same:
        ///   foo=bar foo=bar
        ///   addConfig configName cookieValue=cookieValue
        /// </summary>
        public Dictionary<string, byte[]> originalRequest;
    }

    /// <summary>
    /// all messages both in AND out are called with the preview event
    /// </summary>
    public delegate void Preview(ConnectionBase source, PreviewArgs args);
}
