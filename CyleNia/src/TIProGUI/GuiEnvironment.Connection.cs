using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The connections to the data server, by name. The start registers the default one under
    /// the empty name; layouts store the name a window used (its CONNECTION property).
    /// </summary>
    public static partial class GuiEnvironment
    {
        private static readonly Dictionary<string, IConnectionMaster> _connectionMasters = new Dictionary<string, IConnectionMaster>();

        public static void AddConnectionMaster(string name, IConnectionMaster connectionMaster)
        {
            lock (_connectionMasters)
                _connectionMasters[name ?? ""] = connectionMaster;
        }

        /// <summary>
        /// The connection with that name. A name nobody registered, as in a layout saved by
        /// another installation, gets the default connection.
        /// </summary>
        public static IConnectionMaster FindConnectionMaster(string name = "")
        {
            lock (_connectionMasters)
            {
                IConnectionMaster result;
                if (_connectionMasters.TryGetValue(name ?? "", out result))
                    return result;
                _connectionMasters.TryGetValue("", out result);
                return result;
            }
        }

        /// <summary>
        /// The name to store in a layout for the connection, "" for the default one.
        /// </summary>
        public static string ConnectionName(IConnectionMaster connectionMaster)
        {
            lock (_connectionMasters)
                foreach (KeyValuePair<string, IConnectionMaster> pair in _connectionMasters)
                    if (ReferenceEquals(pair.Value, connectionMaster))
                        return pair.Key;
            return "";
        }

        public const string USE_CASE_COMMAND = "use_case";

        /// <summary>
        /// Tells the server what the user just did, for the product's usage counts. Nothing is
        /// sent without a connection, and nothing comes back.
        /// </summary>
        public static void RecordUseCase(string useCase, ISendManager sendManager)
        {
            if (null == sendManager || string.IsNullOrEmpty(useCase))
                return;
            sendManager.SendMessage(TalkWithServer.CreateMessage("command", USE_CASE_COMMAND, "use_case", useCase));
        }

        /// <summary>
        /// Records that a symbol was sent to another window or program, with where it came from
        /// ("SS" single stock, "LA" limit alerts, "StockRace"...).
        /// </summary>
        public static void RecordExternalLinkingUseCase(string symbol, string source, ISendManager sendManager)
        {
            if (null == sendManager)
                return;
            sendManager.SendMessage(TalkWithServer.CreateMessage("command", USE_CASE_COMMAND,
                "use_case", "ExternalLinking." + source, "symbol", symbol ?? ""));
        }

        public static void RecordExternalLinkingUseCase(RowData rowData, string source, ISendManager sendManager)
        {
            RecordExternalLinkingUseCase(null == rowData ? "" : rowData.GetAsString("SYMBOL"), source, sendManager);
        }
    }
}
