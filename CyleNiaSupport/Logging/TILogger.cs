using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace CyleNia.Logging
{
    /// <summary>
    /// How serious a TILogger entry is.
    /// </summary>
    public enum TILogLevel
    {
        Trace,
        Information,
        Warning,
        Error
    }

    /// <summary>
    /// The program's own log. Each entry is appended to a daily file in DataFolder and then
    /// handed to the forwarder, when one is set (the GUI forwards to the remote log).
    /// Logging never throws: a line that cannot be written is dropped.
    /// </summary>
    public static class TILogger
    {
        private static readonly object _fileLock = new object();
        private static volatile Action<TILogLevel, string, Exception, string, string> _forwarder;
        private static string _dataFolder;

        /// <summary>
        /// The folder the log files go in. The program sets its data folder here; until then
        /// the log goes to CyleNia\Logs under the user's application data.
        /// </summary>
        public static string DataFolder
        {
            get
            {
                return _dataFolder ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyleNia", "Logs");
            }
            set { _dataFolder = value; }
        }

        /// <summary>
        /// Today's log file.
        /// </summary>
        public static string LogFilePath
        {
            get
            {
                return Path.Combine(DataFolder,
                    "TILog-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".txt");
            }
        }

        /// <summary>
        /// Every entry is passed on to forwarder after it is written (level, message, exception,
        /// location, broker). Null stops forwarding. A forwarder that throws is ignored.
        /// </summary>
        public static void SetForwarder(Action<TILogLevel, string, Exception, string, string> forwarder)
        {
            _forwarder = forwarder;
        }

        /// <param name="location">Where in the program, e.g. "Class.Method".</param>
        /// <param name="broker">The broker the entry is about, if any.</param>
        /// <param name="settings">An object whose state is written with the entry.</param>
        public static void Error(string message, Exception ex = null, string location = "", string broker = "", object settings = null)
        {
            Write(TILogLevel.Error, message, ex, location, broker, settings);
        }

        public static void Warning(string message, string location = "", string broker = "", object settings = null)
        {
            Write(TILogLevel.Warning, message, null, location, broker, settings);
        }

        public static void Information(string message, string location = "", string broker = "", object settings = null)
        {
            Write(TILogLevel.Information, message, null, location, broker, settings);
        }

        private static void Write(TILogLevel level, string message, Exception ex, string location, string broker, object settings)
        {
            try
            {
                string line = Format(level, message, ex, location, broker, settings);
                lock (_fileLock)
                {
                    Directory.CreateDirectory(DataFolder);
                    File.AppendAllText(LogFilePath, line, Encoding.UTF8);
                }
            }
            catch (Exception)
            {
                // No place is left to report a log that cannot be written.
            }

            Action<TILogLevel, string, Exception, string, string> forwarder = _forwarder;
            if (null != forwarder)
            {
                try
                {
                    forwarder(level, message, ex, location, broker);
                }
                catch (Exception)
                {
                    // The forwarder's troubles are not the caller's.
                }
            }
        }

        private static string Format(TILogLevel level, string message, Exception ex, string location, string broker, object settings)
        {
            StringBuilder result = new StringBuilder();
            result.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            result.Append(' ').Append(level.ToString().ToUpperInvariant());
            if (!string.IsNullOrEmpty(broker))
                result.Append(" [").Append(broker).Append(']');
            if (!string.IsNullOrEmpty(location))
                result.Append(' ').Append(location).Append(':');
            result.Append(' ').Append(message);
            if (null != settings)
            {
                string state;
                try
                {
                    state = new JavaScriptSerializer().Serialize(settings);
                }
                catch (Exception)
                {
                    state = settings.ToString();
                }
                result.Append(Environment.NewLine).Append("  Settings: ").Append(state);
            }
            if (null != ex)
                result.Append(Environment.NewLine).Append("  ").Append(ex);
            result.Append(Environment.NewLine);
            return result.ToString();
        }
    }
}
