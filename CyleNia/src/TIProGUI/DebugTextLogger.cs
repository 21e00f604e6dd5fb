using System;
using System.Collections.Concurrent;
using System.IO;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Debug Logger that can be shared/referenced by more than one class
    /// </summary>
    public static class DebugTextLogger
    {
        public static string LogFilePath { get; private set; }
        private static readonly object _lock = new object();
        
        // Initialize the static LogFilePath once
        static DebugTextLogger()
        {
            // The file name is fixed once per process, so every Log call appends to the same file.
            string dateStr = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
            // This directory is not created here, so appending fails if it is missing.
            string logDir = GuiEnvironment.DataDirectory + @"\robotlogs";
            string fileName = $"MoneyMachineLog_{dateStr}.log";
            LogFilePath = Path.Combine(logDir, fileName);
        }

        /// <summary>
        /// DebugTextLogger that checks the DevelopmentMode variable. If true, it will log the detail line.
        /// If false, nothing is logged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="logDetail"></param>
        public static void Log(object sender, string logDetail)
        {
            // Does nothing outside development mode.
            if (!GuiEnvironment.DevelopmentMode || string.IsNullOrEmpty(LogFilePath))
                return;

            // A null sender throws here.
            string className = sender.GetType().Name;
            string time = DateTime.Now.ToString("HH:mm:ss.fff");
            string logLine = $"{time}, {className}, {logDetail}";

            // One lock covers every file, so concurrent writes to custom files are serialized too.
            lock (_lock)
            {
                File.AppendAllText(LogFilePath, logLine + Environment.NewLine);
            }
        }

        /// <summary>
        /// Logs to a specific file path
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="logDetail"></param>
        /// <param name="customLogFilePath"></param>
        public static void LogToCustomFile(object sender, string logDetail, string customLogFilePath)
        {
            if (!GuiEnvironment.DevelopmentMode || string.IsNullOrEmpty(customLogFilePath))
                return;

            string className = sender.GetType().Name;
            string time = DateTime.Now.ToString("HH:mm:ss.fff");
            string logLine = $"{time}, {className}, {logDetail}";

            lock (_lock)
            {
                File.AppendAllText(customLogFilePath, logLine + Environment.NewLine);
            }
        }

        /// <summary>
        /// Helper to create a custom log file path that can be used with logToCustomFile
        /// </summary>
        /// <param name="logFilePrefix"></param>
        /// <returns></returns>
        public static string CreateCustomLogFilePath(string logFilePrefix)
        {
            string dateStr = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
            string logDir = GuiEnvironment.DataDirectory + @"\robotlogs";
            // The stamp has one-second precision, so two calls in the same second with the same
            // prefix return the same path.
            string fileName = $"{logFilePrefix}{dateStr}.log";
            return Path.Combine(logDir, fileName);
        }
    }
}
