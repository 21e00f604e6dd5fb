using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>What AlertNoRepeatManager streams and how it thins the stream.</summary>
    public class StreamingAlertsManagerNoRepeatSettings
    {
        public string StreamingAlertConfig { get; set; }
        public bool NoRepeatEnabled { get; set; }
        /// <summary>Minutes during which a second alert of the same type for the same symbol is dropped.</summary>
        public int RepeatInterval { get; set; }
        public HistoryRequest? StreamingAlertHistory { get; set; }
    }

    /// <summary>
    /// Streams the alerts of one config (and fetches their history) for a chart, dropping an alert
    /// when the same type for the same symbol came less than RepeatInterval minutes earlier, so the
    /// chart is not covered with one alert firing over and over. With NoRepeatEnabled off every
    /// alert is passed on.
    /// </summary>
    public class AlertNoRepeatManager
    {
        private readonly IConnectionMaster _connectionMaster;
        private readonly StreamingAlertsManagerNoRepeatSettings _settings;
        private readonly Dictionary<string, DateTime> _lastSeen = new Dictionary<string, DateTime>();
        private StreamingAlerts _streamingAlerts;
        private History _history;

        public event StreamingAlertsData StreamingAlertsData;
        public event StreamingAlertsConfig StreamingAlertsConfig;
        public event HistoryData HistoryData;

        public AlertNoRepeatManager(IConnectionMaster connectionMaster, StreamingAlertsManagerNoRepeatSettings settings)
        {
            _connectionMaster = connectionMaster;
            _settings = settings ?? new StreamingAlertsManagerNoRepeatSettings();
        }

        public void StartStreamingAlerts()
        {
            if (_streamingAlerts != null || _connectionMaster == null || string.IsNullOrEmpty(_settings.StreamingAlertConfig))
                return;
            _streamingAlerts = _connectionMaster.StreamingAlertsManager.GetAlerts(_settings.StreamingAlertConfig);
            _streamingAlerts.StreamingAlertsData += OnStreamingAlertsData;
            _streamingAlerts.StreamingAlertsConfig += OnStreamingAlertsConfig;
            _streamingAlerts.Start();
        }

        public void StartStreamingAlertsHistory()
        {
            if (_history != null || _connectionMaster == null || _settings.StreamingAlertHistory == null)
                return;
            _history = _connectionMaster.HistoryManager.GetHistory(_settings.StreamingAlertHistory.Value);
            _history.HistoryData += OnHistoryData;
            _history.Start();
        }

        public void UnsubscribeHistory()
        {
            if (_history == null)
                return;
            _history.HistoryData -= OnHistoryData;
            _history.Stop();
            _history = null;
        }

        public void UnsubscribedAll()
        {
            UnsubscribeHistory();
            if (_streamingAlerts != null)
            {
                _streamingAlerts.StreamingAlertsData -= OnStreamingAlertsData;
                _streamingAlerts.StreamingAlertsConfig -= OnStreamingAlertsConfig;
                _streamingAlerts.Stop();
                _streamingAlerts = null;
            }
        }

        /// <summary>
        /// Keeps the alerts that are not repeats. An alert is a repeat when one of the same type
        /// and symbol was kept less than RepeatInterval minutes before it (by alert time).
        /// </summary>
        public List<RowData> RemoveRepeats(List<RowData> alerts)
        {
            if (alerts == null || !_settings.NoRepeatEnabled || _settings.RepeatInterval <= 0)
                return alerts;
            var kept = new List<RowData>();
            TimeSpan interval = TimeSpan.FromMinutes(_settings.RepeatInterval);
            lock (_lastSeen)
            {
                foreach (RowData alert in alerts)
                {
                    string key = alert.GetSymbol() + "|" + alert.GetAlertType();
                    DateTime time = alert.GetTime(DateTime.Now);
                    DateTime last;
                    if (_lastSeen.TryGetValue(key, out last) && time >= last && time - last < interval)
                        continue;
                    _lastSeen[key] = time;
                    kept.Add(alert);
                }
            }
            return kept;
        }

        private void OnStreamingAlertsData(List<RowData> data, StreamingAlerts source)
        {
            List<RowData> kept = RemoveRepeats(data);
            if (kept != null && kept.Count == 0)
                return;
            StreamingAlertsData?.Invoke(kept, source);
        }

        private void OnStreamingAlertsConfig(StreamingAlerts source)
        {
            StreamingAlertsConfig?.Invoke(source);
        }

        private void OnHistoryData(List<RowData> alerts, History sender)
        {
            HistoryData?.Invoke(alerts, sender);
        }
    }
}
