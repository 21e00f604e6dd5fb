/*
 * Shared single object that asks the server to stream index quotes and hands each parsed batch to
 * subscribers through receiveIndexEvent. setConnectionMaster must be called before subscribing or
 * unsubscribing, because both send through its SendManager. Subscribing cancels any earlier
 * listener, sends an add-listener command, and keeps a cancel token. Each reply is parsed into a
 * new list of IndicesData, and a null reply triggers an automatic resubscribe.
 */
using System.Collections.Generic;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;

namespace CyleNia.TIProGUI 
{
    //Singleton class to control index subscription and distribution
    public sealed class IndexManager
    {

        private static readonly IndexManager _instance = new IndexManager();
        /// <summary>
        /// Token of the live listener request; it is null when there is none.
        /// </summary>
        private TalkWithServer.CancelToken _updateMessageId = null;
        public IConnectionMaster _connectionMaster = null;
        /// <summary>
        /// Static even though the instance is a singleton; it reflects the most recent subscribe or
        /// unsubscribe call.
        /// </summary>
        private static bool _isSubscribed = false;

        private List<GuiEnvironment.IndicesData> _iData = new List<GuiEnvironment.IndicesData>();

        public delegate void ReceiveIndexData(List<GuiEnvironment.IndicesData> data);

        public event ReceiveIndexData receiveIndexEvent;

        // Explicit static constructor to tell C# compiler
        // not to mark type as beforefieldinit
        static IndexManager()
        {
        }

        private IndexManager()
        {
        }

        public static IndexManager Instance
        {
            get
            {
                return _instance;
            }
        }

        public static bool IsSubscribed
        {
            get
            {
                return _isSubscribed;
            }
        }


        public void setConnectionMaster(IConnectionMaster connectionMaster)
        {
            _connectionMaster = connectionMaster;
        }

        public void UnsubscribeToUpdates()
        {
            _isSubscribed = false;
            CancelPreviousListenerCallback();

            // Sent with no callback, so no reply is handled.
            Dictionary<string, byte[]> body = TalkWithServer.CreateMessage("command", "indices_command", "subcommand", "indices_remove_listener");
            _connectionMaster.SendManager.SendMessage(body, null, false, null);
        }

        public void SubscribeToUpdates()
        {
            _isSubscribed = true;
            CancelPreviousListenerCallback();
            Dictionary<string, byte[]> body = TalkWithServer.CreateMessage("command", "indices_command", "subcommand", "indices_add_listener");
            _updateMessageId = new TalkWithServer.CancelToken();
            // Passes IndicesReceived as the callback and keeps the token so that a later call can
            // cancel this request.
            _connectionMaster.SendManager.SendMessage(body, IndicesReceived, true, null, _updateMessageId);
        }

        private void IndicesReceived(byte[] body, object clientId)
        {
            // A null body causes a resubscribe, which cancels the current token and sends a new
            // add-listener request.
            if (null == body)
            {
                SubscribeToUpdates();
                return;
            }
            System.Xml.XmlNode message = XmlHelper.Node(XmlHelper.Get(body), 0);
            int? tally = XmlHelper.PropertyInt32(message, "COUNT");
            // A missing or zero COUNT keeps the previous list and raises no event.
            if ((tally.HasValue) && (tally > 0))
            {
                _iData.Clear();
                // The old list is cleared before it is replaced, so a handler that kept the
                // previous batch finds it empty.
                _iData = LoadIndexStructList(message, tally.Value);
                if (receiveIndexEvent != null)
                    receiveIndexEvent(_iData);
            }
        }

        private void CancelPreviousListenerCallback()
        {
            if (null != _updateMessageId)
            {
                _connectionMaster.SendManager.CancelMessage(_updateMessageId);
                _updateMessageId = null;
            }
        }

        private List<GuiEnvironment.IndicesData> LoadIndexStructList(System.Xml.XmlNode message, int tally)
        {
            List<GuiEnvironment.IndicesData> indicesData = new List<GuiEnvironment.IndicesData>();

            for (int i = 0; i < tally; i++)
            {
                // Attributes are numbered from 1, so with COUNT 2 the code reads symbol1 and
                // symbol2.
                string n = (i + 1).ToString();

                GuiEnvironment.IndicesData thisIndex = new GuiEnvironment.IndicesData();
                thisIndex.Symbol = XmlHelper.Property(message, "symbol" + n, "");
                thisIndex.Name = XmlHelper.Property(message, "name" + n, "");
                thisIndex.Change = XmlHelper.PropertyDouble(message, "change" + n);
                thisIndex.Last = XmlHelper.PropertyDouble(message, "last" + n);
                thisIndex.PercentChange = XmlHelper.PropertyDouble(message, "percent_change" + n);                
                thisIndex.MaxChange = XmlHelper.PropertyDouble(message, "max_change" + n);
                thisIndex.MaxPercentChange = XmlHelper.PropertyDouble(message, "max_percent_change" +n);                
                // Hidden only when the attribute equals 1.0; a missing attribute defaults to 0.0
                // and counts as visible.
                thisIndex.Hidden = (XmlHelper.Property(message, "hidden" +n, 0.0) == 1.0);
                // Order is -1 when the attribute is missing.
                thisIndex.Order = XmlHelper.Property(message, "order" + n, -1);
                indicesData.Add(thisIndex);
            }
            return indicesData;
        }
    }
}
