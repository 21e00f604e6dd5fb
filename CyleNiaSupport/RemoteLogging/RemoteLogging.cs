using System;
using System.Collections.Generic;

namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// How serious a remote log entry is, least first.
    /// </summary>
    public enum RemoteLogLevel
    {
        Trace,
        Debug,
        Information,
        Warning,
        Error,
        Critical
    }

    /// <summary>
    /// Gives the bearer token the logging service takes. Null means there is none now, and
    /// nothing is sent until there is.
    /// </summary>
    public interface ILogTokenSource
    {
        /// <param name="forceRefresh">True after the service refused the token last given.</param>
        string GetToken(bool forceRefresh);
    }

    /// <summary>
    /// Writes entries under one source name.
    /// </summary>
    public interface IRemoteLogger
    {
        /// <summary>
        /// Whether an entry at this level would be kept: the client is running, switched on,
        /// and the level is at least its minimum.
        /// </summary>
        bool IsEnabled(RemoteLogLevel level);

        /// <param name="properties">An object whose public properties go with the entry.</param>
        /// <param name="location">Where in the program, e.g. "Class.Method".</param>
        /// <param name="correlationId">Ties entries of one operation together.</param>
        void Log(RemoteLogLevel level, string message, Exception exception = null, object properties = null,
            string location = null, string correlationId = null);
    }

    public static class RemoteLoggerExtensions
    {
        public static void Information(this IRemoteLogger logger, string message, object properties = null)
        {
            logger.Log(RemoteLogLevel.Information, message, null, properties);
        }
    }

    /// <summary>
    /// The settings of a LoggingClient. The providers are asked anew for every entry, so a
    /// change takes effect at once.
    /// </summary>
    public class LoggingClientOptions
    {
        /// <summary>
        /// The service's base address; entries are posted to ApiBaseUrl/logs.
        /// </summary>
        public string ApiBaseUrl { get; set; }
        public string ApplicationName { get; set; }
        public string ApplicationVersion { get; set; }

        /// <summary>
        /// The source of entries written by a logger that has none.
        /// </summary>
        public string DefaultSource { get; set; }
        public ILogTokenSource TokenSource { get; set; }
        public Func<RemoteLogLevel> MinimumLevelProvider { get; set; }
        public Func<bool> EnabledProvider { get; set; }
        public Func<string> ConnectionTypeProvider { get; set; }

        /// <summary>
        /// Where the client tells about its own troubles (not sent to the service).
        /// </summary>
        public Action<string> Diagnostics { get; set; }

        /// <summary>
        /// The most entries held; a new entry past this is dropped.
        /// </summary>
        public int MaxPending { get; set; } = 5000;

        /// <summary>
        /// The most entries sent in one request.
        /// </summary>
        public int BatchSize { get; set; } = 100;

        /// <summary>
        /// How long the client waits for more entries before it sends what it has.
        /// </summary>
        public TimeSpan SendInterval { get; set; } = TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// What a LoggingClient has done so far.
    /// </summary>
    public class LoggingClientStats
    {
        public long Enqueued { get; set; }
        public long Pending { get; set; }
        public long Sent { get; set; }
        public long DroppedInvalid { get; set; }
        public long DroppedOverflow { get; set; }
        public long FailedRequests { get; set; }
        public long RejectedByServer { get; set; }
        public string LastError { get; set; }
    }

    /// <summary>
    /// Names what the entries logged on this thread are about until it is disposed. Scopes
    /// nest; the innermost value of each field wins.
    /// </summary>
    public sealed class LogScope : IDisposable
    {
        [ThreadStatic]
        private static LogScope t_current;

        private readonly LogScope _outer;
        private bool _disposed;

        public string Operation { get; private set; }
        public string CorrelationId { get; private set; }
        public string Broker { get; private set; }

        private LogScope(string operation, string correlationId, string broker)
        {
            Operation = operation;
            CorrelationId = correlationId;
            Broker = broker;
            _outer = t_current;
        }

        public static LogScope Begin(string operation, string correlationId, string broker)
        {
            LogScope result = new LogScope(operation, correlationId, broker);
            t_current = result;
            return result;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            if (t_current == this)
                t_current = _outer;
        }

        /// <summary>
        /// The fields of the scopes open on this thread, innermost first.
        /// </summary>
        internal static Dictionary<string, object> Current()
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            for (LogScope scope = t_current; null != scope; scope = scope._outer)
            {
                if (null != scope.Operation && !result.ContainsKey("operation"))
                    result["operation"] = scope.Operation;
                if (null != scope.CorrelationId && !result.ContainsKey("correlationId"))
                    result["correlationId"] = scope.CorrelationId;
                if (null != scope.Broker && !result.ContainsKey("broker"))
                    result["broker"] = scope.Broker;
            }
            return result;
        }
    }

    /// <summary>
    /// The program's one logging client. Loggers can be had before it starts; they write
    /// nothing until it does.
    /// </summary>
    public static class RemoteLog
    {
        private static readonly object _mutex = new object();
        private static volatile LoggingClient _client;

        public static LoggingClient Client
        {
            get { return _client; }
        }

        public static bool IsStarted
        {
            get { return null != _client; }
        }

        /// <summary>
        /// Starts the client. Throws when the options are unusable or it is already started.
        /// </summary>
        public static void Start(LoggingClientOptions options)
        {
            lock (_mutex)
            {
                if (null != _client)
                    throw new InvalidOperationException("Remote logging is already started.");
                _client = new LoggingClient(options);
            }
        }

        /// <summary>
        /// Sends what is pending, waiting at most timeout, and stops the client. True when
        /// everything was sent in time.
        /// </summary>
        public static bool Shutdown(TimeSpan timeout)
        {
            LoggingClient client;
            lock (_mutex)
            {
                client = _client;
                _client = null;
            }
            if (null == client)
                return true;
            return client.Stop(timeout);
        }

        public static IRemoteLogger GetLogger(string source)
        {
            return new Logger(source);
        }

        private sealed class Logger : IRemoteLogger
        {
            private readonly string _source;

            public Logger(string source)
            {
                _source = source;
            }

            public bool IsEnabled(RemoteLogLevel level)
            {
                LoggingClient client = _client;
                return null != client && client.IsEnabled(level);
            }

            public void Log(RemoteLogLevel level, string message, Exception exception = null, object properties = null,
                string location = null, string correlationId = null)
            {
                LoggingClient client = _client;
                if (null != client && client.IsEnabled(level))
                    client.Enqueue(_source, level, message, exception, properties, location, correlationId);
            }
        }
    }
}
