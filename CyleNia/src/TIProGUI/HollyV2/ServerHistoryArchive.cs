/*
 * Fetches closed AI trades for a date range from the server, with at most one request in flight.
 * Request cancels the previous token and bumps _serial. OnAnswer parses the XML reply's CSV into a
 * HistoryResult, then posts it to the WinForms control's thread. There, done runs only if that
 * request is still the latest and the archive is not disposed. Dispose cancels whatever is
 * pending.
 */
using System;
using System.Globalization;
using System.Linq;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;

namespace CyleNia.TIProGUI.HollyV2
{
    // The real archive: asks the server for the trades a period closed with. Each question
    // is cancelled when the next one goes out.
    public sealed class ServerHistoryArchive : IHollyHistoryArchive
    {
        readonly IConnectionMaster _connection;
        readonly System.Windows.Forms.Control _ui;
        readonly IHollyClock _clock;
        ServerConnection.TalkWithServer.CancelToken _token;
        /// <summary>
        /// Each request captures its own serial. An answer or a posted callback with an older
        /// serial is dropped.
        /// </summary>
        int _serial;
        bool _disposed;

        public ServerHistoryArchive(IConnectionMaster connection, System.Windows.Forms.Control ui, IHollyClock clock)
        {
            _connection = connection;
            _ui = ui;
            _clock = clock;
        }

        public void Request(HistoryQuery query, Action<HistoryResult> done)
        {
            if (_disposed || query == null)
            {
                return;
            }
            // Cancelling first means the old token cannot deliver once the new serial is set.
            Cancel();
            var serial = ++_serial;

            // The upper bound sent is the day after query.To. Segment defaults to "all".
            var message = ServerConnection.TalkWithServer.CreateMessage(new object[]
            {
                "command", AiDataManager.GetFlexCommand(),
                "subcommand", "ai_trade_history",
                "from", query.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                "to", query.To.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                "segment", string.IsNullOrEmpty(query.Segment) ? "all" : query.Segment,
                "min_profit", int.MinValue,
                "max_profit", null
            });
            _token = new ServerConnection.TalkWithServer.CancelToken();
            _connection.SendManager.SendMessage(message, (body, id) => OnAnswer(body, query, serial, done),
                false, null, _token);
        }

        /// <summary>
        /// The serial is checked here and again on the UI thread, because a newer Request can start
        /// between the two.
        /// </summary>
        void OnAnswer(byte[] body, HistoryQuery query, int serial, Action<HistoryResult> done)
        {
            if (_disposed || serial != _serial)
            {
                return;
            }
            var result = new HistoryResult { Query = query };
            // A null body is reported as a failure with a retry message.
            if (body == null)
            {
                result.Failed = true;
                result.Message = "The server did not answer. Try again.";
            }
            else
            {
                try
                {
                    var node = XmlHelper.Node(XmlHelper.Get(body), 0);
                    // Only an ai_history node with a positive count is read. Any other reply gives
                    // an empty result that is not marked failed.
                    if (XmlHelper.Property(node, "type", "") == "ai_history" && XmlHelper.Property(node, "count", 0) > 0)
                    {
                        var rows = HollyAdapters.ReadCsv(XmlHelper.Text(node, ""));
                        var now = _clock.NowEt;
                        foreach (var row in rows)
                        {
                            // RowsSent counts every row, including those ToHistoryTrade rejects by
                            // returning null.
                            result.RowsSent++;
                            var signal = HollyAdapters.ToHistoryTrade(row, _clock.ToEt, CompanyOf, now);
                            if (signal != null)
                            {
                                result.Signals.Add(signal);
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    result.Failed = true;
                    result.Message = "The history could not be read.";
                    GuiEnvironment.LogMessage("[HollyV2 history archive] " + error.Message);
                }
            }
            try
            {
                // BeginInvoke needs a live handle. If the control is gone or has no handle yet,
                // done is never called.
                if (_ui.IsDisposed || !_ui.IsHandleCreated)
                {
                    return;
                }
                _ui.BeginInvoke(new Action(() => { if (!_disposed && serial == _serial) { done(result); } }));
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Returns an empty string when the lookup throws or has no company name.
        /// </summary>
        string CompanyOf(string symbol)
        {
            try
            {
                return _connection.SymbolDetailsCacheManager.Request(symbol).CompanyName ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Safe to call with no request pending. The token is always cleared.
        /// </summary>
        public void Cancel()
        {
            if (_token != null && _connection != null && _connection.SendManager != null)
            {
                _connection.SendManager.CancelMessage(_token);
            }
            _token = null;
        }

        /// <summary>
        /// A second call returns at once. _disposed also stops any late answers.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Cancel();
        }
    }
}
