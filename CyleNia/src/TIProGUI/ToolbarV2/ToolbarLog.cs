/*
 * Forwards toolbar messages, with a prefix, to replaceable writer delegates. A writer that throws
 * is ignored, and after Silence both writers are null, so Info and Error do nothing.
 */
using System;

namespace CyleNia.TIProGUI.ToolbarV2
{
    public static class ToolbarLog
    {
        private const string Prefix = "ToolbarV2 — ";

        /// <summary>
        /// Public and settable so another sink can be plugged in; a null writer simply skips the
        /// write.
        /// </summary>
        public static Action<string> InfoWriter = message => SupportUploadLogger.Log(message);

        public static Action<string, Exception> ErrorWriter = (message, exception) => SupportUploadLogger.LogError(message, exception);

        public static void Info(string message)
        {
            try { InfoWriter?.Invoke(Prefix + message); }
            catch (Exception) { }
        }

        public static void Error(string message, Exception exception)
        {
            try { ErrorWriter?.Invoke(Prefix + message, exception); }
            catch (Exception) { }
        }

        public static void Silence()
        {
            InfoWriter = null;
            ErrorWriter = null;
        }
    }
}
