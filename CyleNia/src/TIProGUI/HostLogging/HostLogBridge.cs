using System;
using System.Threading;
using CyleNia.Logging;
using CyleNia.RemoteLogging;

namespace CyleNia.TIProGUI.HostLogging
{
    /// <summary>
    /// Forwards TILogger lines to the remote logging service. Lines below MinimumLevel are
    /// dropped, repeats are held back by a HostLogRepeatGate, and reply bodies are cut
    /// before anything is sent. Describe formats the counters readout.
    /// </summary>
    public sealed class HostLogBridge
    {
        /// <summary>
        /// True only on the thread currently sending a line, so that a line logged while
        /// sending is not forwarded again.
        /// </summary>
        [ThreadStatic]
        private static bool t_forwarding;

        private readonly IRemoteLogger _logger;
        private readonly HostLogRepeatGate _gate;
        private long _forwarded;
        private long _bodiesCut;
        private volatile int _minimumLevel = (int)RemoteLogLevel.Warning;

        public HostLogBridge(IRemoteLogger logger, HostLogRepeatGate gate)
        {
            if (logger == null) throw new ArgumentNullException(nameof(logger));
            if (gate == null) throw new ArgumentNullException(nameof(gate));
            _logger = logger;
            _gate = gate;
        }

        /// <summary>The least severe level passed to the service.</summary>
        public RemoteLogLevel MinimumLevel
        {
            get { return (RemoteLogLevel)_minimumLevel; }
            set { _minimumLevel = (int)value; }
        }

        /// <summary>
        /// Points TILogger at the shared bridge.
        /// </summary>
        public static void Attach()
        {
            TILogger.SetForwarder(Shared.Forward);
        }

        /// <summary>
        /// The TILogger forwarder itself. Drops lines below MinimumLevel or that the logger
        /// does not take, and never throws.
        /// </summary>
        public void Forward(TILogLevel level, string message, Exception exception, string location, string broker)
        {
            // This is set only on the thread that is sending, so a line logged from inside Send is
            // dropped instead of looping. Other threads are not affected.
            if (t_forwarding) return;

            try
            {
                RemoteLogLevel mappedLevel = HostLogBridgeRules.MapLevel(level);
                // With MinimumLevel above Error nothing passes; DescribeLevel shows that as "off".
                if (mappedLevel < MinimumLevel) return;
                if (!_logger.IsEnabled(mappedLevel)) return;

                // The flag is raised only after the cheap checks, and the finally clears it even
                // when Send throws.
                t_forwarding = true;
                try
                {
                    Send(mappedLevel, message, exception, location, broker);
                }
                finally
                {
                    t_forwarding = false;
                }
            }
            catch (Exception)
            {
                // A log line that fails to log itself leaves nowhere to say so.
            }
        }

        /// <summary>The counters readout.</summary>
        public string Describe(string when)
        {
            return HostLogBridgeRules.DescribeCounters(
                when, MinimumLevel, Interlocked.Read(ref _forwarded), _gate.SkippedRepeats, _gate.SkippedBusy, Interlocked.Read(ref _bodiesCut));
        }

        private void Send(RemoteLogLevel level, string message, Exception exception, string location, string broker)
        {
            string sentMessage = message;
            Exception sentException = exception;
            // When a reply body is found, the whole exception is dropped as well as the text being
            // cut, because its stack and inner messages could carry the same body.
            bool responseBody = HostLogBridgeRules.HasResponseBody(message) || HostLogBridgeRules.ExceptionHasResponseBody(exception);
            if (responseBody)
            {
                sentMessage = HostLogBridgeRules.CutResponseBody(message);
                sentException = null;
            }

            int repeatsHeldBack;
            // The key is built from the cut message, so lines whose only difference is the reply
            // body count as repeats of each other.
            if (!_gate.TryPass(HostLogBridgeRules.GateKey(level, location, broker, sentMessage), out repeatsHeldBack))
                return;

            // This is counted only when the line passes the gate, so held-back lines do not
            // inflate "response bodies cut".
            if (responseBody)
                Interlocked.Increment(ref _bodiesCut);

            object properties = null;
            // This property is present only when the line starts a new window for its key after
            // some repeats were held back.
            if (repeatsHeldBack > 0)
                properties = new { RepeatsHeldBack = repeatsHeldBack };

            // The broker, when there is one, goes with the line as its scope.
            LogScope brokerScope = string.IsNullOrWhiteSpace(broker) ? null : LogScope.Begin(null, null, broker);
            try
            {
                _logger.Log(level, sentMessage, sentException, properties, HostLogBridgeRules.MapLocation(location), null);
                // A line is counted only after Log returns. A throw skips the count, and the scope
                // is still disposed.
                Interlocked.Increment(ref _forwarded);
            }
            finally
            {
                if (brokerScope != null) brokerScope.Dispose();
            }
        }

        /// <summary>
        /// The instance TILogger forwards through.
        /// </summary>
        public static readonly HostLogBridge Shared = new HostLogBridge(
            RemoteLog.GetLogger(HostLogBridgeRules.Source),
            new HostLogRepeatGate(() => DateTime.UtcNow));
    }
}
