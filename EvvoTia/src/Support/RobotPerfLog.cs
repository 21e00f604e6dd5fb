/*
 * Appends timestamped lines to a daily log file, placed in the data directory or, when none is
 * set, the temp folder. The name is recomputed on every call, so lines logged after midnight go to
 * the next day's file.
 */
using System;
using System.IO;
using CyleNia.TIProGUI;

namespace EvvoTia
{
    /// <summary>
    /// The Robot's log file: one line per message, in the data directory, one file per day.
    /// Writing never throws.
    /// </summary>
    public static class RobotPerfLog
    {
        private static readonly object _lock = new object();

        public static string LogFileName
        {
            get
            {
                string directory = string.IsNullOrEmpty(GuiEnvironment.DataDirectory) ? Path.GetTempPath() : GuiEnvironment.DataDirectory;
                return Path.Combine(directory, "BrokeragePlus_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            }
        }

        public static void Log(object sender, string message)
        {
            try
            {
                // A null sender leaves the brackets empty.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + (sender == null ? "" : sender.GetType().Name) + "] " + message + Environment.NewLine;
                // Serializes appends from concurrent callers so their lines do not interleave.
                lock (_lock)
                {
                    File.AppendAllText(LogFileName, line);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
