/*
 * Turns the server's saved ai_long_term rows into a list of HistoricalSignal objects and tells
 * listeners when that list is replaced. Start reads the command name from the global settings,
 * gets the matching data object from AiLongTermManager and subscribes to it. Updates may arrive
 * off the UI thread, so OnUpdate hands each CSV to the UI control with BeginInvoke, and Apply
 * parses it there and swaps in a new list. Stop and Dispose unsubscribe, and once disposed the
 * feed cannot be started again.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Holly's History: the server's saved ai_long_term rows, mapped into the read-only signal shape.</summary>
    public sealed class ServerHistoryFeed : IHollyHistoryFeed
    {
        public ServerHistoryFeed(IConnectionMaster connection, Control ui, IHollyClock clock)
        {
            _connection = connection;
            _ui = ui;
            _clock = clock;
        }

        public event Action Changed;
        public string Status { get { return _status; } }
        public IReadOnlyList<HistoricalSignal> Signals { get { return _signals; } }

        /// <summary>
        /// Start runs once per start/stop cycle. The handler is attached before SubscribeToUpdates,
        /// so an update sent right after subscribing still reaches OnUpdate.
        /// </summary>
        public void Start()
        {
            if (_started || _disposed)
                return;
            _started = true;

            // The command is read straight from the AI_LONG_TERM setup branch.
            string command = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings,
                "AI_LONG_TERM"), "AI_LONG_TERM_COMMAND"), "VALUE", "ai_long_term");
            _data = AiLongTermManager.Instance().GetAiLongTermData(command);
            _data.AiLongTermUpdateReceived += OnUpdate;
            _data.SubscribeToUpdates();
        }

        /// <summary>Unsubscribes from the server's updates.</summary>
        public void Stop()
        {
            if (!_started)
                return;
            // _started is cleared first, so an Apply already queued on the UI thread sees it and
            // drops its CSV.
            _started = false;

            if (_data != null)
            {
                try
                {
                    _data.AiLongTermUpdateReceived -= OnUpdate;
                    _data.UnsubscribeToUpdates();
                }
                catch (Exception)
                {
                    // The connection may already be down; the lease then dies with it.
                }
                _data = null;
            }
        }

        public void Dispose()
        {
            _disposed = true;
            Stop();
        }

        /// <summary>
        /// The checks skip posting to a disposed control or one with no handle yet. The catches
        /// cover a control that is disposed between the check and BeginInvoke.
        /// </summary>
        private void OnUpdate(IAiLongTermData sender, string csv, string windowId)
        {
            try
            {
                if (_disposed || _ui.IsDisposed || !_ui.IsHandleCreated)
                    return;
                _ui.BeginInvoke((Action)(() => Apply(csv)));
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Apply runs on the UI thread and ignores CSV that arrives after Stop.
        /// </summary>
        private void Apply(string csv)
        {
            if (!_started)
                return;
            try
            {
                // The time is read once, so every row in one update is judged against the same
                // moment.
                DateTime now = _clock.NowEt;
                List<HistoricalSignal> rows = new List<HistoricalSignal>();
                foreach (Dictionary<string, string> fields in HollyAdapters.ReadCsv(csv))
                {
                    HistoricalSignal signal = HollyAdapters.ToHistorical(fields, _clock.ToEt, CompanyOf, now);
                    // Rows that ToHistorical cannot map come back null and are dropped.
                    if (signal != null)
                        rows.Add(signal);
                }
                // A new list replaces the old one instead of being filled in place, so Signals
                // never shows a half-built list. If parsing throws, the previous list and status
                // stay, and Changed is not raised.
                _signals = rows;
                _status = "";
                Action changed = Changed;
                if (changed != null)
                    changed();
            }
            catch (Exception e)
            {
                GuiEnvironment.LogMessage("[HollyV2 history feed] " + e.Message);
            }
        }

        // The saved rows carry only the ticker, so the company name comes from the symbol details cache.
        private string CompanyOf(string symbol)
        {
            try
            {
                // Returns an empty string when the cache has no company name or the request
                // throws.
                return _connection.SymbolDetailsCacheManager.Request(symbol).CompanyName ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        private readonly IConnectionMaster _connection;
        private readonly Control _ui;
        private readonly IHollyClock _clock;
        private IAiLongTermData _data;
        private bool _started;
        private bool _disposed;
        private List<HistoricalSignal> _signals = new List<HistoricalSignal>();
        private string _status = "Connecting…";
    }
}
