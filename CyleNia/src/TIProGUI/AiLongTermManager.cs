using System.Collections.Generic;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    public delegate void AiLongTermUpdateReceived(IAiLongTermData sender, string csv, string windowId);

    /// <summary>
    /// The long-term AI trades of one server command (AI_LONG_TERM/AI_LONG_TERM_COMMAND, by default
    /// ai_long_term): after SubscribeToUpdates each reply's CSV (first line headers) is raised
    /// through AiLongTermUpdateReceived.
    /// </summary>
    public interface IAiLongTermData
    {
        event AiLongTermUpdateReceived AiLongTermUpdateReceived;
        void SubscribeToUpdates();
        void UnsubscribeToUpdates();
    }

    /// <summary>
    /// Shares one long-term AI feed per server command between the charts and Holly. A streaming
    /// request ("subcommand" "subscribe") goes over the first connection; each reply's root holds
    /// the CSV as text and @window_id. A dropped link subscribes again.
    /// </summary>
    public class AiLongTermManager
    {
        private static readonly object _mutex = new object();
        private static AiLongTermManager _instance;
        private readonly Dictionary<string, AiLongTermData> _data = new Dictionary<string, AiLongTermData>();

        public static AiLongTermManager Instance()
        {
            lock (_mutex)
            {
                if (_instance == null)
                    _instance = new AiLongTermManager();
                return _instance;
            }
        }

        /// <summary>The same object for the same command.</summary>
        public IAiLongTermData GetAiLongTermData(string command)
        {
            lock (_mutex)
            {
                AiLongTermData result;
                if (!_data.TryGetValue(command ?? "", out result))
                {
                    result = new AiLongTermData(command ?? "");
                    _data[command ?? ""] = result;
                }
                return result;
            }
        }

        private class AiLongTermData : IAiLongTermData
        {
            private readonly string _command;
            private TalkWithServer.CancelToken _updates;

            public AiLongTermData(string command)
            {
                _command = command;
            }

            public event AiLongTermUpdateReceived AiLongTermUpdateReceived;

            public void SubscribeToUpdates()
            {
                IConnectionMaster connectionMaster = GuiEnvironment.FindConnectionMaster("");
                if (connectionMaster == null || string.IsNullOrEmpty(_command))
                    return;
                TalkWithServer.CancelToken token = new TalkWithServer.CancelToken();
                TalkWithServer.CancelToken previous;
                lock (this)
                {
                    previous = _updates;
                    _updates = token;
                }
                if (previous != null)
                    connectionMaster.SendManager.CancelMessage(previous);
                var message = TalkWithServer.CreateMessage("command", _command, "subcommand", "subscribe");
                connectionMaster.SendManager.SendMessage(message, (body, clientId) => UpdateResponse(body, token), true, null, token);
            }

            private void UpdateResponse(byte[] body, TalkWithServer.CancelToken token)
            {
                lock (this)
                {
                    if (_updates != token)
                        return;
                }
                if (body == null)
                {
                    SubscribeToUpdates();
                    return;
                }
                XmlNode root = XmlHelper.Node(XmlHelper.Get(body), 0);
                if (root == null)
                    return;
                AiLongTermUpdateReceived?.Invoke(this, XmlHelper.Text(root, ""), XmlHelper.Property(root, "window_id", ""));
            }

            public void UnsubscribeToUpdates()
            {
                TalkWithServer.CancelToken token;
                lock (this)
                {
                    token = _updates;
                    _updates = null;
                }
                IConnectionMaster connectionMaster = GuiEnvironment.FindConnectionMaster("");
                if (token != null && connectionMaster != null)
                    connectionMaster.SendManager.CancelMessage(token);
            }
        }
    }
}
