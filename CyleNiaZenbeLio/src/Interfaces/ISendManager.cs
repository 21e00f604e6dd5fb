using System;
using System.Collections.Generic;
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio.Interfaces
{
    /// <summary>
    /// Sends requests to the data server, holding them while no link is up. SendManager is the
    /// implementation.
    /// </summary>
    public interface ISendManager
    {
        void SendMessage(Dictionary<string, byte[]> message, TalkWithServer.Response response = null, bool streaming = false, object clientId = null, TalkWithServer.CancelToken token = null);
        /// <summary>
        /// The request sent with this token gets no more replies.
        /// </summary>
        void CancelMessage(TalkWithServer.CancelToken token);
        /// <summary>
        /// True when logged in as the demo user.
        /// </summary>
        bool isDemo();
        /// <summary>
        /// Called on each connection timer tick while set, so the GUI can tell that the data
        /// link's thread is still running.
        /// </summary>
        Action<string> IsTheGuiAliveAction { get; set; }
    }
}
