using System;
using CyleNia.Logging;
using CyleNia.RemoteLogging;

namespace CyleNia.TIProGUI.HostLogging
{
    /// <summary>
    /// The decisions the TILogger bridge makes, and the words it writes, with nothing in
    /// them that needs TILogger itself.
    /// </summary>
    public static class HostLogBridgeRules
    {
        /// <summary>The name the forwarded lines are logged under.</summary>
        public const string Source = "TILogger";

        /// <summary>
        /// The longest location sent.
        /// </summary>
        public const int MaxLocationLength = 200;

        /// <summary>
        /// How much of the message two lines are judged alike on. The full line is still sent.
        /// </summary>
        public const int MaxKeyMessageLength = 300;

        // Where a reply body starts in a logged line, and the words that replace it.
        public const string ResponseBodyMarker = "Body:";
        public const string ResponseBodyCut = "Body: (not forwarded)";
        public const string BrokerFailureMarker = "Non-Success HTTP Response:";
        public const string BrokerAnswerMarker = ", Message";
        public const string BrokerAnswerCut = ", Message (not forwarded)";
        public const string BrokerFailureCut = " (not forwarded)";

        // Bounds on the walk through an exception and its inner exceptions.
        private const int MaxExceptionDepth = 10;
        private const int MaxExceptionsChecked = 1000;

        public static RemoteLogLevel MapLevel(TILogLevel level)
        {
            switch (level)
            {
                // Trace is sent as Information; there is no lower level to map it to.
                case TILogLevel.Trace: return RemoteLogLevel.Information;
                case TILogLevel.Warning: return RemoteLogLevel.Warning;
                case TILogLevel.Error: return RemoteLogLevel.Error;
                default: return RemoteLogLevel.Information;
            }
        }

        /// <summary>
        /// The TILogger caller line, trimmed, null when blank, and at most
        /// MaxLocationLength long.
        /// </summary>
        public static string MapLocation(string location)
        {
            if (string.IsNullOrWhiteSpace(location)) return null;
            string result = location.Trim();
            return result.Length > MaxLocationLength ? result.Substring(0, MaxLocationLength) : result;
        }

        /// <summary>Whether the text carries a run of response the broker sent back.</summary>
        public static bool HasResponseBody(string text)
        {
            string ignored;
            return FindCut(text, out ignored) >= 0;
        }

        /// <summary>
        /// The text with the reply body replaced by a note that it was not forwarded.
        /// </summary>
        public static string CutResponseBody(string text)
        {
            string replacement;
            int cut = FindCut(text, out replacement);
            return cut >= 0 ? text.Substring(0, cut) + replacement : text;
        }

        /// <summary>
        /// Whether the exception, or any exception inside it, carries a reply body in its
        /// message.
        /// </summary>
        public static bool ExceptionHasResponseBody(Exception exception)
        {
            if (exception == null) return false;
            int checked_ = MaxExceptionsChecked;
            return WalkForResponseBody(exception, 0, new System.Collections.Generic.HashSet<Exception>(), ref checked_);
        }

        /// <summary>
        /// Two lines are the same only when their level, the place they came from, which
        /// broker, and what they say all match.
        /// </summary>
        public static string GateKey(RemoteLogLevel level, string location, string broker, string message)
        {
            return ((int)level).ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                   Bounded(location, MaxLocationLength) + "|" +
                   Bounded(broker, MaxLocationLength) + "|" +
                   Bounded(message, MaxKeyMessageLength);
        }

        // ---- The readout ------------------------------------------------------

        public static string DescribeLevel(RemoteLogLevel minimum)
        {
            // This relies on Error being the most severe level used. Any minimum above it reads as
            // "off", matching Forward's check.
            return minimum <= RemoteLogLevel.Error ? minimum.ToString() + " and above" : "off";
        }

        public static string DescribeCounters(string when, RemoteLogLevel minimum, long forwarded, long repeatsNotForwarded, long droppedWhenBusy, long responseBodiesCut)
        {
            return "TILogger bridge (" + when + "): " + DescribeLevel(minimum) +
                ", forwarded " + Number(forwarded) +
                ", repeats not forwarded " + Number(repeatsNotForwarded) +
                ", dropped when busy " + Number(droppedWhenBusy) +
                ", response bodies cut " + Number(responseBodiesCut);
        }

        // ---- Where the body starts --------------------------------------------

        /// <summary>
        /// Where the broker's answer starts in the text, and the words that replace it. -1
        /// and null when there is no answer.
        /// </summary>
        private static int FindCut(string text, out string replacement)
        {
            replacement = null;
            if (string.IsNullOrEmpty(text)) return -1;

            // Both markers are searched case-insensitively, and the earlier of the two wins. For
            // example, a failure answer found before "Body:" is cut from that answer instead.
            int at = text.IndexOf(ResponseBodyMarker, StringComparison.OrdinalIgnoreCase);
            if (at >= 0) replacement = ResponseBodyCut;

            int failure = text.IndexOf(BrokerFailureMarker, StringComparison.OrdinalIgnoreCase);
            if (failure >= 0)
            {
                int after = failure + BrokerFailureMarker.Length;
                int quoted = text.IndexOf(BrokerAnswerMarker, after, StringComparison.OrdinalIgnoreCase);
                // Without ", Message" after the failure marker, the cut falls right after the
                // marker, so everything following it goes.
                int end = quoted >= 0 ? quoted : after;
                if (at < 0 || end < at)
                {
                    at = end;
                    replacement = quoted >= 0 ? BrokerAnswerCut : BrokerFailureCut;
                }
            }
            return at;
        }

        private static bool WalkForResponseBody(Exception exception, int depth, System.Collections.Generic.HashSet<Exception> seen, ref int budget)
        {
            // The seen set stops cycles and repeats. Depth and the shared budget bound the walk
            // when an exception tree is deep or wide.
            if (exception == null || depth > MaxExceptionDepth || budget <= 0 || !seen.Add(exception))
                return false;
            budget--;

            if (HasResponseBody(MessageOf(exception))) return true;

            // Inner exceptions are checked before aggregate and loader children, and the walk
            // stops at the first body found.
            if (WalkForResponseBody(exception.InnerException, depth + 1, seen, ref budget)) return true;

            if (exception is System.AggregateException many)
                foreach (Exception inner in many.InnerExceptions)
                    if (WalkForResponseBody(inner, depth + 1, seen, ref budget)) return true;

            if (exception is System.Reflection.ReflectionTypeLoadException load && load.LoaderExceptions != null)
                foreach (Exception inner in load.LoaderExceptions)
                    if (WalkForResponseBody(inner, depth + 1, seen, ref budget)) return true;

            return false;
        }

        /// <summary>
        /// Some exceptions throw when their message is read. That is no reason for the
        /// whole log line to go.
        /// </summary>
        private static string MessageOf(Exception exception)
        {
            try { return exception.Message; } catch (Exception) { return null; }
        }

        private static string Bounded(string text, int max)
        {
            // Null and empty both give empty, so a missing location or broker keys the same as an
            // empty one.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text.Length > max ? text.Substring(0, max) : text;
        }

        private static string Number(long value)
        {
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
