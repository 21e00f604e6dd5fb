using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Buffered debug logger that reduces I/O overhead by batching writes
    /// </summary>
    public class BufferedDebugLogger : IDisposable
    {
        /// <summary>
        /// Null when logging is disabled in the constructor; the dated name means one file per
        /// prefix per day, appended across runs.
        /// </summary>
        private readonly string _logFilePath;
        private readonly ConcurrentQueue<string> _logQueue = new ConcurrentQueue<string>();
        private readonly Timer _flushTimer;
        private StreamWriter _writer;
        private readonly object _writerLock = new object();
        /// <summary>
        /// Volatile because the timer thread sets it and caller threads read it without the lock.
        /// </summary>
        private volatile bool _loggingIsDisabled;
        private bool _disposed;
        private readonly string _logPrefix;

        // Maximum log file size in bytes before logging is permanently disabled to prevent disk exhaustion.
        private const long MAX_LOG_BYTES = 256L * 1024 * 1024;

        // Tracks how many bytes have been written across the lifetime of this logger instance.
        // Avoids calling StreamWriter.BaseStream.Length on every flush, which is a synchronous file system call.
        private long _bytesWritten;

        public string LogFilePath => _logFilePath;

        /// <summary>
        /// Constructor that initializes the logger and starts the flush timer
        /// </summary>
        /// <param name="logFilePrefix"></param>
        /// <param name="flushIntervalMs"></param>
        /// <param name="alwaysLog">Optional parameter, generally if application is not in development mode the logger does not log
        /// but if we're trying to capture logs for support we need to set always log flag to true
        /// Try not to use this parameter but if needed make sure you clean up these loggers at the end of the application life cycle</param>
        public BufferedDebugLogger(string logFilePrefix, int flushIntervalMs = 500, bool alwaysLog = false)
        {
            _logPrefix = logFilePrefix;
            // Outside development mode, without alwaysLog, no file or timer is created and every
            // call returns immediately.
            if (!alwaysLog && !GuiEnvironment.DevelopmentMode)
            {
                _loggingIsDisabled = true;
                return;
            }

            var dateStr = DateTime.Now.ToString("yyyy-MM-dd");
            // Falls back to a folder under the user's documents when no data directory is set.
            var logDir = Path.Combine(!string.IsNullOrEmpty(GuiEnvironment.DataDirectory)
                ? GuiEnvironment.DataDirectory
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "CyleNiaPro"),
                "robotlogs");
            var fileName = $"{logFilePrefix}{dateStr}.log";
            _logFilePath = Path.Combine(logDir, fileName);

            try
            {
                // Ensure directory exists
                if (!Directory.Exists(logDir))
                    Directory.CreateDirectory(logDir);

                _writer = new StreamWriter(_logFilePath, true) { AutoFlush = false };
                // Starts the count from the existing size, since appending to today's file means
                // the cap covers the whole file, not just this run.
                _bytesWritten = _writer.BaseStream.Length;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                CyleNia.Logging.TILogger.Error($"BufferedDebugLogger disabled, can't open {_logFilePath}", ex);
                _loggingIsDisabled = true;
                return;
            }

            // Start periodic flush timer
            _flushTimer = new Timer(FlushCallback, null, flushIntervalMs, flushIntervalMs);
        }

        /// <summary>
        /// Log method to add items to the logger. By default, items are queued for later flushing
        /// </summary>
        /// <param name="className"></param>
        /// <param name="message"></param>
        public void Log(string className, string message)
        {
            if (_loggingIsDisabled)
                return;

            var time = DateTime.Now.ToString("HH:mm:ss.fff");
            var logLine = $"{time}, {className}, {message}";
            // Enqueue only; nothing touches disk until a flush, so entries still queued at process
            // exit are lost unless Dispose runs.
            _logQueue.Enqueue(logLine);
        }

        /// <summary>
        /// Log method to add items to the Queue, resolves the calling class from the sender
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="message"></param>
        public void Log(object sender, string message)
        {
            Log(sender?.GetType().Name ?? "Unknown", message);
        }

        /// <summary>
        /// Logs a message followed by the calling class, method name, and line number for each frame in the call stack.
        /// Line numbers require PDB debug symbols - if missing, falls back to method name only.
        /// </summary>
        public void LogWithStackTrace(object sender, string message, int skipFrames = 1, int maxFrames = 8)
        {
            if (_loggingIsDisabled)
                return;

            // Passing true captures file and line data; line numbers come back as 0 without
            // symbols.
            var stackTrace = new StackTrace(true);
            var sb = new StringBuilder();
            sb.AppendLine(message);
            sb.AppendLine("  Call Stack:");

            // Frames from skipFrames onward are listed, so the default of 1 leaves out this
            // method's own frame.
            for (int i = skipFrames; i < Math.Min(stackTrace.FrameCount, skipFrames + maxFrames); i++)
            {
                var frame = stackTrace.GetFrame(i);
                var method = frame?.GetMethod();
                if (method == null)
                    continue;

                var className = method.DeclaringType?.Name ?? "?";
                var lineNumber = frame.GetFileLineNumber();
                sb.AppendLine(lineNumber > 0
                    ? $"    {i}. {className}.{method.Name}() :line {lineNumber}"
                    : $"    {i}. {className}.{method.Name}()");
            }

            Log(sender, sb.ToString());
        }
        /// <summary>
        /// Timer mechanism to allow the Queue to flush at a set time
        /// </summary>
        /// <param name="state"></param>
        private void FlushCallback(object state)
        {
            if (_loggingIsDisabled)
                return;
            Flush();
        }

        /// <summary>
        /// Method to flush logs.
        /// </summary>
        public void Flush()
        {
            // A cheap check outside the lock, repeated inside because another thread may dispose
            // or disable in between.
            if (_loggingIsDisabled || _logQueue.IsEmpty)
                return;

            lock (_writerLock)
            {
                if (_loggingIsDisabled || _writer == null)
                    return;

                while (_logQueue.TryDequeue(out var line))
                {
                    _writer.WriteLine(line);
                    // Counts characters, not encoded bytes, so the cap is approximate for
                    // non-ASCII text.
                    _bytesWritten += line.Length + 2; // +2 for \r\n line ending
                }

                _writer.Flush();

                // The check runs after a whole batch, so the file can pass 256 MB by one batch
                // plus the notice line.
                if (_bytesWritten >= MAX_LOG_BYTES)
                {
                    _writer.WriteLine($"--- stopping: hit the {MAX_LOG_BYTES / (1024L * 1024L)}MB cap for {_logPrefix} ---");
                    _writer.Flush();
                    _writer.Dispose();
                    _writer = null;
                    _loggingIsDisabled = true;
                }
            }
        }

        /// <summary>
        /// Disposes of the monitoring resources for this class,
        /// releasing the flush timer, final flush of remaining log entries,
        /// and closing the stream writer.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            // The timer is stopped before the final flush so a callback does not race it, though a
            // callback already running can still take the lock first.
            _flushTimer?.Dispose();

            // Final flush
            Flush();

            lock (_writerLock)
            {
                // Set under the lock so no flush can start on a writer that is being closed.
                _loggingIsDisabled = true;
                _writer?.Dispose();
                _writer = null;
            }
        }
    }
}
