using System;
using System.Collections.Generic;
using CyleNia.ZenbeLio;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// One bank strategy's live feed: its streaming alerts plus a one row pull of
    /// the most recent past alert.
    /// </summary>
    public sealed class MsFeed
    {
        private readonly IMsServer _server;
        private StreamingAlerts _streaming;
        private History _initial;
        private string _pastConfig;
        private int _pastStep;
        private int _pastRows;

        public MsFeed(IMsServer server, MsStrategy strategy)
        {
            _server = server;
            Strategy = strategy;
        }

        public MsStrategy Strategy { get; }

        /// <summary>The streaming feed, while it runs.</summary>
        public StreamingAlerts Streaming => _streaming;

        public bool Running => _streaming != null;

        /// <summary>Fires with the feed's current rows. Delivery is skipped after Stop,
        /// so a dead feed cannot repaint its row again.</summary>
        public event Action<MsFeed, List<RowData>> Data;
        /// <summary>The feed's column configuration has been reported.</summary>
        public event Action<MsFeed, StreamingAlerts> Described;

        // The most recent past alert, a one row history pull.
        public event Action<MsFeed, List<RowData>> PastAlert;

        /// <summary>Open the feed, replacing any earlier one.</summary>
        public void Start(string requestConfig, bool askForPastAlert)
        {
            // Stopping first drops the old feed's handlers and any past-alert pull before the new
            // ones are wired.
            Stop();
            // An empty config leaves the feed stopped.
            if (string.IsNullOrWhiteSpace(requestConfig)) return;
            var live = _server.OpenLive(requestConfig);
            _streaming = live;
            live.StreamingAlertsData += OnData;
            live.StreamingAlertsConfig += OnDescribed;
            live.Start();

            // Demo logins never ask for a past alert.
            if (askForPastAlert && !_server.IsDemo)
            {
                _pastConfig = requestConfig;
                AskForPastAlert(0);
            }
        }

        /// <summary>
        /// Pulls one row ending a number of days back, going further back with
        /// each step of the ladder.
        /// </summary>
        private void AskForPastAlert(int step)
        {
            // Step 0 ends at the first entry of the lookback ladder; each later step ends further
            // back. The end is counted from midnight today.
            var request = new HistoryRequest
            {
                Config = _pastConfig,
                StartTime = null,
                EndTime = ServerFormats.Now.Date.AddDays(-AlertPastRows.LookbackDays[step]),
                MaxCount = 1,
            };
            var history = _server.OpenHistory(request);
            // With no history object the ladder stops here and no past alert is looked for.
            if (history == null) return;
            // Per-pull state is reset before the handlers are wired, so a reply can only count
            // toward this pull.
            _pastStep = step;
            _pastRows = 0;
            _initial = history;
            history.HistoryData += OnPastAlert;
            history.HistoryStatus += OnPastAlertStatus;
            history.Start();
        }

        public void Stop()
        {
            // The pending past-alert pull is stopped as well as the live feed, so neither reports
            // after Stop.
            var live = _initial;
            if (live != null)
            {
                _initial = null;
                live.HistoryData -= OnPastAlert;
                live.HistoryStatus -= OnPastAlertStatus;
                live.Stop();
            }
            var streaming = _streaming;
            if (streaming != null)
            {
                _streaming = null;
                streaming.StreamingAlertsData -= OnData;
                streaming.StreamingAlertsConfig -= OnDescribed;
                streaming.Stop();
            }
        }

        private void OnData(List<RowData> data, StreamingAlerts source)
        {
            // Replies from a replaced or stopped feed are dropped.
            if (!ReferenceEquals(source, _streaming)) return;
            Data?.Invoke(this, data);
        }

        private void OnDescribed(StreamingAlerts source)
        {
            if (!ReferenceEquals(source, _streaming)) return;
            Described?.Invoke(this, source);
        }

        private void OnPastAlert(List<RowData> data, History source)
        {
            // Empty replies count for nothing, so a pull that brings only empty rows still steps
            // the ladder further back.
            if (!ReferenceEquals(source, _initial) || data == null || data.Count == 0) return;
            _pastRows += data.Count;
            PastAlert?.Invoke(this, data);
        }

        private void OnPastAlertStatus(History source)
        {
            if (!ReferenceEquals(source, _initial)) return;
            // Either status ends the pull; any other status leaves it running.
            if (source.HistoryDisposition == HistoryDisposition.MoreAvailable ||
                source.HistoryDisposition == HistoryDisposition.Done)
            {
                // The pull is finished; if it found nothing, step the ladder further back.
                _initial = null;
                source.HistoryData -= OnPastAlert;
                source.HistoryStatus -= OnPastAlertStatus;
                source.Stop();
                // Steps further back only when nothing was found, a later ladder step remains, and
                // the live feed is still running.
                if (_pastRows == 0 && _pastStep + 1 < AlertPastRows.LookbackDays.Length && Running)
                    AskForPastAlert(_pastStep + 1);
            }
        }
    }

    /// <summary>IMsServer over the shared connection.</summary>
    public sealed class MsConnectionServer : IMsServer
    {
        private readonly IConnectionMaster _connection;
        public MsConnectionServer(IConnectionMaster connection) { _connection = connection; }
        public StreamingAlerts OpenLive(string config) => _connection.StreamingAlertsManager.GetAlerts(config, false);
        public History OpenHistory(HistoryRequest request) => _connection.HistoryManager.GetHistory(request);
        public bool IsDemo => _connection.LoginManager.IsDemo;
    }
}
