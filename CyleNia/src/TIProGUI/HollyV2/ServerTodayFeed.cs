/*
 * Keeps a live model of the server's Holly strategies and today's trades for the GUI. Start asks
 * the main AI data for the segment list; each list received is posted to the UI thread, where
 * Connect drops earlier subscriptions and subscribes every segment to strategy lists, CSV trade
 * updates and refresh notices. The handlers do their work through Post on the UI control's thread,
 * updating the strategy maps, marking the model dirty and raising Changed. Signals and Strategies
 * rebuild their lists on read only when something changed, and trade events found while applying
 * updates are held until TakeTradeEvents drains them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LumenWorks.Framework.IO.Csv;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.AI;

namespace CyleNia.TIProGUI.HollyV2
{
    public sealed class ServerTodayFeed : IHollyTodayFeed, IHollyFeed, IDisposable, IHollyTradeEventSource
    {
        private readonly IConnectionMaster _connection;
        private readonly System.Windows.Forms.Control _ui;
        private readonly IHollyClock _clock;
        /// <summary>
        /// Observe returns an event or null for each updated trade.
        /// </summary>
        private readonly HollyTradeEventTracker _tracker = new HollyTradeEventTracker();
        private readonly List<HollyTradeEvent> _events = new List<HollyTradeEvent>();
        /// <summary>
        /// Events not yet taken are capped at this count, oldest dropped first, so 205 held become
        /// the latest 200.
        /// </summary>
        private const int MaxEventsHeld = 200;

        private IAiData _main;
        private readonly AiDataManager _manager = AiDataManager.Instance();
        /// <summary>
        /// Each segment's data source with the handlers attached to it, so Disconnect can detach
        /// them all.
        /// </summary>
        private readonly Dictionary<AiSegment, IAiData> _segmentData = new Dictionary<AiSegment, IAiData>();
        /// <summary>
        /// Keys take the form index-segment, such as "2-X" for the third strategy listed for
        /// segment X. ApplyRecord looks up the same form with the number AiUtils.GetStrategyId
        /// takes from a trade's ID2.
        /// </summary>
        private readonly Dictionary<string, AIStrategy> _strategyByKey = new Dictionary<string, AIStrategy>();
        private readonly List<AIStrategy> _strategies = new List<AIStrategy>();
        private List<AiSegment> _segments = new List<AiSegment>();

        private List<TodaySignal> _signals = new List<TodaySignal>();
        private List<StrategyRow> _rows = new List<StrategyRow>();
        /// <summary>
        /// Starts true so the first read of Signals or Strategies builds the lists.
        /// </summary>
        private bool _dirty = true;
        private bool _started;
        private bool _disposed;
        private string _status = "Connecting…";

        public ServerTodayFeed(IConnectionMaster connection, System.Windows.Forms.Control ui, IHollyClock clock)
        {
            _connection = connection;
            _ui = ui;
            _clock = clock;
        }

        public event Action Changed;
        public string Status { get { return _status; } }
        /// <summary>
        /// Reading either property rebuilds both lists when dirty. Lists already handed out are
        /// replaced, not changed, by later rebuilds and disconnects.
        /// </summary>
        public IReadOnlyList<TodaySignal> Signals { get { Rebuild(); return _signals; } }
        public IReadOnlyList<StrategyRow> Strategies { get { Rebuild(); return _rows; } }

        public void Start()
        {
            // A second Start does nothing, Start after Stop runs again, and a disposed feed never
            // starts.
            if (_started || _disposed) return;
            _started = true;
            _status = "Connecting…";
            // The tracker and held events are cleared, so a restarted feed reports only events
            // from its own session.
            _tracker.Reset();
            _events.Clear();
            _main = _manager.GetAiData("main");
            // Removing before adding keeps a single subscription if the manager hands back the
            // same object for "main" again.
            _main.AiSegmentsReceived -= OnSegments;
            _main.AiSegmentsReceived += OnSegments;
            _main.RequestSegments();
        }

        public void Stop()
        {
            if (!_started) return;
            _started = false;
            Disconnect();
            if (_main != null) { _main.AiSegmentsReceived -= OnSegments; _main = null; }
        }

        public void Dispose()
        {
            // _disposed is set first, so Post refuses work from here on and Start stays disabled.
            _disposed = true;
            Stop();
        }

        private void Post(Action action)
        {
            try
            {
                // Work is dropped when the control cannot take BeginInvoke. The catches cover the
                // control being disposed between this check and the call.
                if (_disposed || _ui.IsDisposed || !_ui.IsHandleCreated) return;
                _ui.BeginInvoke((Delegate)action);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private void OnSegments(List<AiSegment> segments)
        {
            // The copy is taken at this call, so the posted Connect works on the segments as they
            // were when received.
            var copy = segments.ToList();
            Post(() => Connect(copy));
        }

        private void Connect(List<AiSegment> segments)
        {
            // The posted Connect may run after Stop, and it must not subscribe again then.
            if (!_started) return;
            // Dropping the previous subscriptions and strategies first means a refresh replaces
            // them instead of adding a second set of handlers.
            Disconnect();
            _segments = segments;
            foreach (AiSegment segment in segments)
            {
                IAiData data = _manager.GetAiData(segment.Code);
                data.AiStrategiesReceived += OnStrategies;
                data.AiUpdateReceived += OnUpdate;
                data.AiRefreshReceived += OnRefresh;
                data.RequestStrategies(segment.Code);
                data.SubscribeToUpdates(segment.Code);
                _segmentData[segment] = data;
            }
            // With no segments nothing will arrive, and the status says so. Otherwise it waits for
            // the first update, which clears it.
            _status = segments.Count == 0 ? "No Holly segments from the server" : "Waiting for signals…";
            Raise();
        }

        private void Disconnect()
        {
            foreach (IAiData data in _segmentData.Values)
            {
                // Each source is detached in its own try, so one failure does not leave the rest
                // attached.
                try
                {
                    data.UnsubscribeToUpdates();
                    data.AiStrategiesReceived -= OnStrategies;
                    data.AiUpdateReceived -= OnUpdate;
                    data.AiRefreshReceived -= OnRefresh;
                }
                catch (Exception) { }
            }
            _segmentData.Clear();
            // The feed disposes its strategies here and whenever a segment's list is replaced.
            foreach (AIStrategy strategy in _strategies) strategy.Dispose();
            _strategies.Clear();
            _strategyByKey.Clear();
            // Fresh lists are used rather than Clear, so lists already returned by Signals and
            // Strategies are not emptied under their readers.
            _signals = new List<TodaySignal>();
            _rows = new List<StrategyRow>();
            _dirty = true;
        }

        /// <summary>
        /// A refresh asks for the segment list again, and its arrival goes through OnSegments and
        /// Connect, which rebuild everything.
        /// </summary>
        private void OnRefresh()
        {
            Post(() =>
            {
                if (!_started) return;
                GuiEnvironment.LogMessage("[HollyV2 feed] refresh from the server");
                _status = "Refreshing…";
                if (_main != null) _main.RequestSegments();
            });
        }

        private void OnStrategies(IAiData sender, string xml, string segment, string windowId)
        {
            Post(() =>
            {
                if (!_started) return;
                try
                {
                    // Only this segment's strategies and keys are replaced; those of other
                    // segments stay.
                    foreach (var old in _strategies.Where(s => s.SegmentCode == segment).ToList())
                    {
                        _strategies.Remove(old);
                        old.Dispose();
                    }
                    foreach (string k in _strategyByKey.Where(k => k.Key.EndsWith("-" + segment, StringComparison.Ordinal)).Select(k => k.Key).ToList())
                        _strategyByKey.Remove(k);
                    int index = 0;
                    foreach (AIStrategy s in AiUtils.GetStrategiesFromResponse(xml, segment, _segments))
                    {
                        // The index is the strategy's position in this response, counted from 0.
                        _strategyByKey[index + "-" + segment] = s;
                        _strategies.Add(s);
                        index++;
                    }
                    _dirty = true;
                    Raise();
                }
                catch (Exception e) { GuiEnvironment.LogMessage("[HollyV2 feed] strategies: " + e.Message); }
            });
        }

        private void OnUpdate(IAiData sender, string csv, int epoch, string segment, string windowId)
        {
            Post(() =>
            {
                if (!_started) return;
                try
                {
                    // The first CSV line is the header, and a record short of fields reads the
                    // missing ones as empty.
                    using (var reader = new CsvReader(new StringReader(csv), true))
                    {
                        reader.MissingFieldAction = MissingFieldAction.ReplaceByEmpty;
                        while (reader.ReadNextRecord())
                            ApplyRecord(reader, segment);
                    }
                    // An empty status marks that data has arrived, and HollyFeedStatus.IsFirstLoad
                    // is false for it.
                    _status = "";
                    _dirty = true;
                    Raise();
                }
                catch (Exception e) { GuiEnvironment.LogMessage("[HollyV2 feed] update: " + e.Message); }
            });
        }

        private void ApplyRecord(CsvReader reader, string segment)
        {
            // A record is skipped if its ID2 gives no strategy number or if its strategy is not
            // yet known for this segment, for example an update that arrives before that segment's
            // strategy list.
            string tradeId = reader["ID2"];
            int? strategyId = AiUtils.GetStrategyId(tradeId);
            if (!strategyId.HasValue) return;
            AIStrategy strategy;
            if (!_strategyByKey.TryGetValue(strategyId.Value + "-" + segment, out strategy)) return;
            // A trade already held under the same ID is refreshed in place; otherwise a new one is
            // created from this record.
            StrategyTrade trade = strategy.StrategyTrades.FirstOrDefault(t => t.ID == tradeId) ??
                                  AiUtils.CreateStrategyTrade(reader, strategy);
            if (trade == null) return;
            strategy.RefreshStrategyTrade(trade, AiUtils.GetRowData(reader), reader);
            // Requests the symbol's details so CompanyOf can look up its company name.
            _connection.SymbolDetailsCacheManager.Request(trade.Symbol);
            NoteTradeEvent(trade);
        }

        private void NoteTradeEvent(StrategyTrade trade)
        {
            try
            {
                // Each applied record is offered to the tracker with the trade's IsNew and
                // IsNewReenter flags and the current market time.
                var signal = HollyAdapters.ToSignal(trade, CompanyOf(trade.Symbol), _clock.ToEt);
                var recorded = _tracker.Observe(signal, trade.IsNew, trade.IsNewReenter, _clock.NowEt);
                if (recorded != null)
                    GuiEnvironment.LogMessage("[HollyV2 feed] event " + recorded.Kind + " " + recorded.Symbol +
                        " id=" + recorded.Id + " at=" + recorded.At.ToString("HH:mm:ss") +
                        " NEW=" + trade.IsNew + " NEW_REENTER=" + trade.IsNewReenter +
                        " exit=" + (signal.ExitTime.HasValue ? signal.ExitTime.Value.ToString("HH:mm:ss") : "-") +
                        " reason=" + signal.ExitReason + " reentry=" +
                        (signal.ReentryTime.HasValue ? signal.ReentryTime.Value.ToString("HH:mm:ss") : "-"));
                if (recorded != null)
                {
                    _events.Add(recorded);
                    if (_events.Count > MaxEventsHeld) _events.RemoveRange(0, _events.Count - MaxEventsHeld);
                }
            }
            catch (Exception e) { GuiEnvironment.LogMessage("[HollyV2 feed] trade event: " + e.Message); }
        }

        /// <summary>
        /// Hands over each held event once, by returning a copy and emptying the buffer.
        /// </summary>
        public List<HollyTradeEvent> TakeTradeEvents()
        {
            var held = new List<HollyTradeEvent>(_events);
            _events.Clear();
            return held;
        }

        private void Raise() { if (Changed != null) Changed(); }

        private void Rebuild()
        {
            if (!_dirty) return;
            _dirty = false;
            var allSignals = new List<TodaySignal>();
            var rows = new List<StrategyRow>();
            // Ordinal key order puts "10-X" before "2-X", so rows follow string order, not
            // strategy position.
            foreach (KeyValuePair<string, AIStrategy> pair in _strategyByKey.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                AIStrategy strategy = pair.Value;
                var today = new List<TodaySignal>();
                // Trades are iterated over a copy of the strategy's collection.
                foreach (StrategyTrade trade in strategy.StrategyTrades.ToList())
                {
                    TodaySignal signal = HollyAdapters.ToSignal(trade, CompanyOf(trade.Symbol), _clock.ToEt);
                    if (signal != null) { today.Add(signal); allSignals.Add(signal); }
                }
                // Every strategy gets a row, even one with no trades today.
                rows.Add(HollyAdapters.ToRow(strategy, pair.Key, today));
            }
            _signals = allSignals;
            _rows = rows;
        }

        private string CompanyOf(string symbol)
        {
            if (string.IsNullOrEmpty(symbol)) return "";
            // Any failure or missing name reads as empty, so a signal is never lost over its
            // company name.
            try { return _connection.SymbolDetailsCacheManager.Request(symbol).CompanyName ?? ""; }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Forces the next read of Signals or Strategies to rebuild from the current strategies,
        /// without raising Changed.
        /// </summary>
        public void MarkDirty() { _dirty = true; }
    }
}
