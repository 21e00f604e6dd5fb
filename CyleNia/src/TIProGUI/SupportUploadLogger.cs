using System;

namespace CyleNia.TIProGUI
{
    public static class SupportUploadLogger
    {
        /// <summary>
        /// The logger is created on first use, and its file is opened even outside development
        /// mode.
        /// </summary>
        private static readonly Lazy<BufferedDebugLogger> _bufferedDebugLogger = new Lazy<BufferedDebugLogger>(() =>
        {
			//flushIntervalMs = 1000 = 1 second
			//this logger is used for support debugging so we set always log = true
			return new BufferedDebugLogger("SupportUploadLog_", flushIntervalMs:1000, alwaysLog: true);
        });

        public static void Log(string message)
        {
	        CyleNia.Logging.TILogger.Information(message);
	        // Every message goes to both the main logger and the support file.
	        _bufferedDebugLogger.Value.Log(nameof(SupportUploadLogger), message);
        }
        
        public static void LogError(string message, Exception e = null)
        {
	        CyleNia.Logging.TILogger.Error(message, e);
	        // Only the exception message goes to the support file; the full exception goes to
	        // TILogger.
	        _bufferedDebugLogger.Value.Log(nameof(SupportUploadLogger), "ERROR: " + message +  (e != null ? " | " + e.Message : "") );
        }

        /// <summary>
        /// Writes what is buffered to the support file now.
        /// </summary>
        public static void Flush()
        {
	        _bufferedDebugLogger.Value.Flush();
        }
    }
}
