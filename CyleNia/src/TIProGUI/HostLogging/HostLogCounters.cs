using System;
using System.Globalization;

namespace CyleNia.TIProGUI.HostLogging
{
    /// <summary>
    /// What the remote logging switch's readout says.
    /// </summary>
    public static class HostLogCounters
    {
        /// <summary>
        /// The longest last-problem text shown before it is cut.
        /// </summary>
        public const int MaxProblemLength = 200;

        /// <summary>
        /// The whole readout, in the words the user sees.
        /// </summary>
        public static string Describe(string when, bool switchOn, long enqueued, long sent, long pending, long droppedBufferFull, long droppedInvalid, long rejectedByService, long failedRequests, string lastProblem)
        {
            return "Remote logging counters (" + when + "): switch " + (switchOn ? "on" : "off") +
                ", queued " + Number(enqueued) +
                ", sent " + Number(sent) +
                ", waiting " + Number(pending) +
                ", dropped because the buffer was full " + Number(droppedBufferFull) +
                ", dropped as invalid " + Number(droppedInvalid) +
                ", rejected by the service " + Number(rejectedByService) +
                ", failed requests " + Number(failedRequests) +
                ", last problem: " + Shorten(lastProblem);
        }

        /// <summary>
        /// Single-line and short, so the readout is not swallowed by one exception's message.
        /// </summary>
        public static string Shorten(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "none";
            string oneLine = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // The "..." is added after the cut, so a shortened text is MaxProblemLength plus three
            // characters long.
            return oneLine.Length <= MaxProblemLength ? oneLine : oneLine.Substring(0, MaxProblemLength) + "...";
        }

        private static string Number(long value)
        {
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
