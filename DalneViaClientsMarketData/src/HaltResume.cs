using System;

namespace DalneVia.Clients.MarketData
{
    /// <summary>
    /// One halt or resume record from the service's halts list (GetHaltsResumes).
    /// </summary>
    public class HaltResume
    {
        public string Symbol { get; set; }

        /// <summary>"Halted" or "Resumed".</summary>
        public string Type { get; set; }

        public string Reason { get; set; }

        /// <summary>When the record was made; the client turns it from UTC into market time.</summary>
        public DateTime Time { get; set; }

        /// <summary>When trading resumed; the epoch in New York time while the symbol is still halted.</summary>
        public DateTime ResumeDate { get; set; }
    }

    /// <summary>
    /// A halt status change seen on the stream, handed to the halt/resume callbacks.
    /// </summary>
    public class HaltStatusUpdate
    {
        public string Symbol { get; set; }

        /// <summary>"Resume" when a halted symbol trades again.</summary>
        public string HaltStatus { get; set; }

        public DateTime HaltStatusTime { get; set; }
    }
}
