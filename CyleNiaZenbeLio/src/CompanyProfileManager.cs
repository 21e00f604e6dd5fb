using System;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Sends get_profile requests through a SendManager, so a request made before the connection is
    /// ready is queued rather than lost.
    /// </summary>
    public class CompanyProfileManager
    {
        public CompanyProfileManager(SendManager sendManager)
        {
            _sendManager = sendManager;
        }
        private SendManager _sendManager;

        public void RequestNow(String symbol)
        {
            _sendManager.SendMessage(
                TalkWithServer.CreateMessage(
                    "command", "get_profile",
                    "symbol", symbol
                ),
                Response);
        }
        /// <summary>
        /// This is an event.  Up to one callback when we get the response from the server.
        /// This should be called when the data is ready.
        /// Normally the UI will register to be called when more data for a specific symbol has arrived.
        /// </summary>
        public event CompanyProfileReceived ProfileReceived;
        /// <summary>
        /// Handle the response from the server.
        /// The response code will use a background thread.  Your callback will use that same
        /// background thread.
        /// </summary>
        /// <param name="body">The body of the response, between &lt;RESPONSE&gt; and &lt;/RESPONSE&gt;.</param>
        /// <param name="clientId">Ignore it.</param>
        private void Response(byte[] body, Object clientId)
        {
            // A null body gets no event at all, so a listener waiting on a symbol simply hears
            // nothing.
            if (null == body)
                return;
            XmlDocument response = XmlHelper.Get(body);
            // Only the first child of the document is searched for PROFILE; a response without one
            // raises no event.
            XmlNode profileXml = XmlHelper.Node(XmlHelper.Node(response, 0), "PROFILE");
            if (null != profileXml)
            {
                CompanyProfileInfo profile = new CompanyProfileInfo
                {
                    Symbol = XmlHelper.Property(profileXml, "SYMBOL", ""),
                    Country = XmlHelper.Property(profileXml, "COUNTRY", ""),
                    Website = XmlHelper.Property(profileXml, "WEBSITE", ""),
                    Summary = XmlHelper.Text(profileXml)
                };
                // Copy the delegate first so an unsubscribe on another thread between the null
                // check and the call cannot cause a null call.
                var profileReceived = ProfileReceived;
                if (null != profileReceived)
                {
                    // A throwing listener must not unwind into the connection's background thread,
                    // so its exceptions are swallowed here.
                    try
                    {
                        profileReceived(profile);
                    }
                    catch
                    { }
                }
            }
        }
    }
}
