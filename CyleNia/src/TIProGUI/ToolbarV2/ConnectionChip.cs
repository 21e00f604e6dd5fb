using System;
using System.ComponentModel;

namespace CyleNia.TIProGUI.ToolbarV2 {
    /// <summary>
    /// The toolbar's connection indicator: TickPanel's lamp, its round trip,
    /// its connection name and the age of its last good data, and the
    /// Reconnect command. A pulse is raised, throttled, when good data arrives.
    /// </summary>
    public sealed class ConnectionChip : INotifyPropertyChanged {
        private readonly TickPanel _panel;

        public ConnectionChip(TickPanel panel) {
            _panel = panel ?? throw new ArgumentNullException(nameof(panel));
            // Lambdas read through _panel on every call, so replacing the probe or action later
            // does not affect the default behaviour.
            CanReconnectProbe = () => _panel.CanReconnect;
            ReconnectAction = () => _panel.Reconnect();
            // Subscribed before the first Sync; Detach removes this handler again.
            _panel.GoodDataArrived += OnGoodData;
            Sync();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when good data arrives, at most once per <see cref="MinPulseGap"/>.
        /// A throwing handler is logged once and the others still run.
        /// </summary>
        public event EventHandler Pulse;

        /// <summary>Whether reconnecting is possible; TickPanel's <see cref="TickPanel.CanReconnect"/> by default.</summary>
        public Func<bool> CanReconnectProbe {
            get; set;
        }

        /// <summary>The Reconnect command itself; TickPanel's <see cref="TickPanel.Reconnect"/> by default.</summary>
        public Action ReconnectAction {
            get; set;
        }

        /// <summary>
        /// Stops following the panel's data.
        /// </summary>
        public void Detach() {
            _panel.GoodDataArrived -= OnGoodData;
        }

        private string _word = ConnectionText.Word(ConnectionLevel.Unknown);

        /// <summary>"Connected" / "Waiting" / ... : the status word (<see cref="ConnectionText.Word"/>).</summary>
        public string Word {
            get {
                return _word;
            }
            private set {
                Set(ref _word, value, nameof(Word));
            }
        }

        private string _server = "—";

        /// <summary>"—" while no name is known, otherwise the connection's name.</summary>
        public string Server {
            get {
                return _server;
            }
            private set {
                Set(ref _server, value, nameof(Server));
            }
        }

        private string _lastData = ConnectionText.Age(null);

        /// <summary>When good data last arrived, relative to now (<see cref="ConnectionText.Age"/>).</summary>
        public string LastData {
            get {
                return _lastData;
            }
            private set {
                Set(ref _lastData, value, nameof(LastData));
            }
        }

        private bool _canReconnect;
        public bool CanReconnect {
            get {
                return _canReconnect;
            }
            private set {
                Set(ref _canReconnect, value, nameof(CanReconnect));
            }
        }

        /// <summary>
        /// Reconnects when the probe allows it, then pulls the resulting state;
        /// false when reconnecting is not possible.
        /// </summary>
        public bool Reconnect() {
            // Throws NullReferenceException if CanReconnectProbe or ReconnectAction has been set
            // to null.
            if (!CanReconnectProbe())
                return false;
            ReconnectAction();
            Sync();
            return true;
        }

        private void OnGoodData(object sender, EventArgs e) {
            /* Throttled to one pulse per MinPulseGap; a failure is logged once. */
            try {
                DateTime utc = UtcNow();
                // A clock that went backwards, with now earlier than the last pulse, is not
                // throttled and pulses again at once.
                if (_lastPulseUtc is DateTime lastPulseUtc &&
                    utc >= lastPulseUtc && utc - lastPulseUtc < MinPulseGap)
                    return;
                RaisePulse();
            } catch (Exception exception) {
                LogPulseFailure(exception);
            }
        }

        /// <summary>Raises the pulse (handlers run in registration order; a throwing handler is caught and reported once, and the others still run).</summary>
        public void RaisePulse() {
            // Stamped before the handlers run, so even a call made directly, or one whose handlers
            // all throw, starts a new gap.
            _lastPulseUtc = UtcNow();
            EventHandler handlers = Pulse;
            if (handlers == null) {
                return;
            }
            // Each handler is called on its own so that one throwing does not stop the ones after
            // it.
            foreach (EventHandler handler in handlers.GetInvocationList()) {
                try {
                    handler(this, EventArgs.Empty);
                } catch (Exception exception) {
                    LogPulseFailure(exception);
                }
            }
        }

        private DateTime? _lastPulseUtc;
        private bool _pulseFailureLogged;

        private void LogPulseFailure(Exception exception) {
            if (_pulseFailureLogged)
                return;
            _pulseFailureLogged = true;
            ToolbarLog.Error("the connection pulse failed (the status panel and the dot carry on; not logged again)", exception);
        }

        /// <summary>The least time between two pulses, so that a pulse is not restarted by every tick.</summary>
        public static readonly TimeSpan MinPulseGap = TimeSpan.FromSeconds(2);

        /// <summary>The clock the throttle and the data age read: UTC by default.</summary>
        public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

        /// <summary>Raises PropertyChanged only when the value actually changed.</summary>
        private void Set<T>(ref T field, T value, string name) {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            Raise(name);
        }

        /// <summary>
        /// Defaults to the enum's zero value until the constructor's Sync sets it from the lamp.
        /// </summary>
        private ConnectionLevel _level;

        /// <summary>TickPanel's lamp, classified (<see cref="ConnectionText.LevelOf"/>).</summary>
        public ConnectionLevel Level {
            get {
                return _level;
            }
            private set {
                if (_level == value)
                    return;
                _level = value;
                Raise(nameof(Level));
            }
        }

        private string _text = ConnectionText.Latency(null);

        /// <summary>The round trip's words: "6 ms", "—" before any sample (<see cref="ConnectionText.Latency"/>).</summary>
        public string Text {
            get {
                return _text;
            }
            private set {
                if (_text == value)
                    return;
                _text = value;
                Raise(nameof(Text));
            }
        }

        private string _toolTip = ConnectionText.ToolTip(ConnectionLevel.Unknown, null, null);

        /// <summary>State sentence, server, and round trip when known (<see cref="ConnectionText.ToolTip"/>).</summary>
        public string ToolTip {
            get {
                return _toolTip;
            }
            private set {
                if (_toolTip == value)
                    return;
                _toolTip = value;
                Raise(nameof(ToolTip));
            }
        }

        /// <summary>Pulls the panel's state; also called at construction time.</summary>
        public void Sync() {
            ConnectionLevel level = ConnectionText.LevelOf(_panel.BallStatus);
            double? pingMs = _panel.PingMilliseconds;
            string name = _panel.ConnectionName;
            DateTime? lastGoodUtc = _panel.LastGoodDataUtc;
            Level = level;
            Text = ConnectionText.Latency(pingMs);
            ToolTip = ConnectionText.ToolTip(level, name, pingMs);
            Word = ConnectionText.Word(level);
            Server = string.IsNullOrEmpty(name) ? "—" : name;
            // The age is worked out only at Sync; with no Sync, LastData keeps its old text while
            // time passes.
            LastData = ConnectionText.Age(
                lastGoodUtc is DateTime last ? (TimeSpan?)(UtcNow() - last) : null);
            // Read through the probe, so a replaced probe also decides what the command shows.
            CanReconnect = CanReconnectProbe();
        }

        private void Raise(string name) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
