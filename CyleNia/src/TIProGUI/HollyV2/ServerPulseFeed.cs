/*
 * Builds one PulseSnapshot from two server sources. Start creates a CompareCountModel and opens
 * alert streams for the configured New Highs and New Lows strategies. Each alert batch is posted
 * to the UI thread, where it feeds the ribbon of recent symbols and is counted into the model. A
 * WinForms timer closes a chart point every SecondsPerPoint seconds. The market snapshot feed
 * fills the day, 15-minute and 5-minute splits through Split. Every change goes through Raise,
 * which drops the cached snapshot and fires Changed; Snapshot then builds a fresh one on its next
 * read.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.CompareCountV2;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>The New-Highs-vs-Lows gauge's source. The day, 15-minute and 5-minute splits come from
    /// the server's market snapshot feed; the chart and the ribbon of recent symbols come from the
    /// compare-count New Highs and New Lows strategies' alert streams.</summary>
    public sealed class ServerPulseFeed : IPulseFeed
    {
        public ServerPulseFeed(IConnectionMaster connection, Control ui)
        {
            _connection = connection;
            _ui = ui;
            _settings = CompareCountSettings.Defaults();
            // The WinForms timer ticks on the UI thread. Each tick closes the current point at
            // Now() and raises, so the chart moves even when no alerts come in.
            _timer.Tick += delegate
            {
                if (_model != null)
                {
                    _model.ClosePoint(Now());
                    Raise();
                }
            };
        }

        public event Action Changed;

        private readonly IConnectionMaster _connection;
        private readonly Control _ui;

        private readonly Timer _timer = new Timer();
        private readonly PulseRibbon _ribbon = new PulseRibbon(24);
        private string _status = "Connecting…";
        private readonly CompareCountSettings _settings;
        private CompareCountModel _model;
        private StreamingAlerts _highs;
        private StreamingAlerts _lows;
        private MarketSnapshotFeedManager _snapshotFeed;
        private PulseState _day;
        private PulseState _last15;
        private PulseState _last5;
        private bool _started;
        private bool _disposed;
        private bool _gotSnapshot;
        private PulseSnapshot _cached;

        /// <summary>Smoothing periods of the chart's fast and slow averages.</summary>
        public const double FastPeriods = 2.5;
        public const double SlowPeriods = 6;

        /// <summary>
        /// The same object is returned until the next Raise, so repeated reads between changes are
        /// cheap. Before a model exists, Points is an empty list.
        /// </summary>
        public PulseSnapshot Snapshot
        {
            get
            {
                if (_cached == null)
                    _cached = new PulseSnapshot
                    {
                        Day = _day,
                        Last15 = _last15,
                        Last5 = _last5,
                        Points = _model == null ? (IReadOnlyList<ComparePoint>)new List<ComparePoint>() : _model.Points,
                        Recent = _ribbon.Items,
                        Status = _status,
                        Delayed = _connection.LoginManager.IsDemo,
                    };
                return _cached;
            }
        }

        public void Start()
        {
            if (_started || _disposed)
                return;
            _started = true;

            // With neither strategy configured, no model, streams, timer or snapshot feed are
            // created. Only the status message is published. _started stays true, so Stop still
            // runs normally.
            if (string.IsNullOrWhiteSpace(_settings.BullishConfig) && string.IsNullOrWhiteSpace(_settings.BearishConfig))
            {
                _status = "No New Highs / New Lows strategies are configured";
                Raise();
                return;
            }

            // The smoothing factors follow alpha = 2 / (n + 1): fast 2 / 3.5 ≈ 0.571 and slow 2 /
            // 7 ≈ 0.286. The seconds per point are clamped to at least 1.
            _model = new CompareCountModel(Math.Max(1, _settings.SecondsPerPoint),
                2 / (FastPeriods + 1), 2 / (SlowPeriods + 1), 720);
            _highs = StartStream(_settings.BullishConfig, true);
            _lows = StartStream(_settings.BearishConfig, false);

            // Points are closed on a timer, so quiet periods still advance the chart.
            _timer.Interval = Math.Max(1, _settings.SecondsPerPoint) * 1000;
            _timer.Start();

            // The splits come from the server's market snapshot feed.
            try
            {
                _snapshotFeed = new MarketSnapshotFeedManager(_connection);
                _snapshotFeed.SnapshotReceived += OnSnapshot;
                _snapshotFeed.Subscribe();
            }
            catch (Exception e)
            {
                GuiEnvironment.LogMessage("[HollyV2 pulse] snapshot feed: " + e.Message);
            }

            Raise();
        }

        public void Stop()
        {
            if (!_started)
                return;
            _started = false;
            _timer.Stop();
            Stop(ref _highs);
            Stop(ref _lows);
            if (_snapshotFeed != null)
            {
                _snapshotFeed.SnapshotReceived -= OnSnapshot;
                try { _snapshotFeed.Dispose(); } catch (Exception) { }
                _snapshotFeed = null;
            }
        }

        public void Dispose()
        {
            // Setting _disposed first stops any later Start and any callback posted after this
            // point.
            _disposed = true;
            Stop();
            _timer.Dispose();
        }

        /// <summary>
        /// Demo accounts are shifted back by DemoDelayMinutes, e.g. a server time of 10:30 gives
        /// 10:10.
        /// </summary>
        private DateTime Now()
        {
            DateTime now = ServerFormats.Now;
            return _connection.LoginManager.IsDemo ? now.AddMinutes(DemoDelayMinutes) : now;
        }

        /// <summary>Demo accounts run 20 minutes behind the live clock.</summary>
        private const double DemoDelayMinutes = -20;

        private StreamingAlerts StartStream(string config, bool isHigh)
        {
            // A blank config leaves that side without a stream, and Stop(ref) accepts the null.
            if (string.IsNullOrWhiteSpace(config))
                return null;
            StreamingAlerts alerts = _connection.StreamingAlertsManager.GetAlerts(config, false);
            // isHigh is captured per stream, so each batch is counted on the right side after it
            // is posted to the UI thread.
            alerts.StreamingAlertsData += (List<RowData> data, StreamingAlerts source) => Post(() => OnAlerts(data, isHigh));
            alerts.Start();
            return alerts;
        }

        private static void Stop(ref StreamingAlerts alerts)
        {
            // The field is cleared before Stop is called on the local, so it is already null even
            // if Stop throws.
            StreamingAlerts local = alerts;
            alerts = null;
            if (local != null)
                local.Stop();
        }

        /// <summary>
        /// Same guard as the history feed: no post to a disposed or handle-less control. Races with
        /// disposal are swallowed.
        /// </summary>
        private void Post(Action action)
        {
            try
            {
                if (_disposed || _ui.IsDisposed || !_ui.IsHandleCreated)
                    return;
                _ui.BeginInvoke(action);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Rows without a symbol are skipped entirely. Historical rows still reach the ribbon but
        /// are not counted. For example, 5 rows with 1 lacking a symbol and 2 marked historical put
        /// 4 symbols on the ribbon and add 2 to the model. The count is stamped with the batch
        /// time, not the rows' own times.
        /// </summary>
        private void OnAlerts(List<RowData> data, bool isHigh)
        {
            if (!_started || _model == null)
                return;
            // Every row goes to the ribbon; historical rows are not counted.
            int counted = 0;
            DateTime fallback = Now();
            foreach (RowData row in data)
            {
                string symbol = CommonAlertFields.GetSymbol(row, "");
                if (string.IsNullOrEmpty(symbol))
                    continue;
                _ribbon.Add(symbol, isHigh, CommonAlertFields.GetTime(row).GetValueOrDefault(fallback));
                if (row.GetAsString("HISTORICAL", "") == "1")
                    continue;
                counted++;
            }
            if (counted > 0)
                _model.Add(isHigh ? CompareSide.Bullish : CompareSide.Bearish, counted, fallback);
            // Until a snapshot has arrived, an alert batch is what clears the "Connecting…"
            // status.
            if (!_gotSnapshot)
                _status = "";
            Raise();
        }

        private void OnSnapshot(MarketSnapshotPayload payload)
        {
            // Payloads without data are ignored and the previous splits stay.
            Post(delegate
            {
                if (!_started || payload == null || !payload.HasData || payload.Data == null)
                    return;
                _day = Split(payload.Data.Session);
                _last15 = Split(payload.Data.Last15m);
                _last5 = Split(payload.Data.Last5m);
                _gotSnapshot = true;
                _status = "";
                Raise();
            });
        }

        /// <summary>A window's split from the server's fields: the bullish and bearish percentages when
        /// both are there and not both zero, else the ratio of the new-high and new-low counts.</summary>
        public static PulseState Split(MarketSnapshotWindow window)
        {
            if (window == null)
                return default(PulseState);
            // Percentages win when both are present and their sum is positive, e.g. 60/40 gives
            // From(60, 40). If both are 0, the counts are used instead, e.g. 12 highs and 4 lows
            // give From(12, 4). Otherwise the result is default(PulseState).
            if (window.BullishPercent.HasValue && window.BearishPercent.HasValue &&
                window.BullishPercent.Value + window.BearishPercent.Value > 0)
                return PulseState.From(window.BullishPercent.Value, window.BearishPercent.Value);
            if (window.NewHighs.HasValue && window.NewLows.HasValue)
                return PulseState.From(window.NewHighs.Value, window.NewLows.Value);
            return default(PulseState);
        }

        private void Raise()
        {
            // The cache is cleared before the handlers run, so a handler that reads Snapshot sees
            // the new values.
            _cached = null;
            Action changed = Changed;
            if (changed != null)
                changed();
        }
    }
}
