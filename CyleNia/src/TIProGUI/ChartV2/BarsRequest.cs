using System.Collections.Generic;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// One fetch asked for by the controller.
    /// </summary>
    public sealed class BarsRequest
    {
        public string Symbol;
        public int Minutes;                 // minutes per bar
        public bool Extended;               // incl. pre/post hours
        public int PreMinutes = 330;        // slot axis
        public int PostMinutes = 240;
        public int RowCount = 350;
        public long? BeforeTimeT;           // null = "now" (live)
        public object Tag;                 // caller
    }

    public sealed class BarsResult
    {
        public BarsRequest Request;
        public bool Failed;                 // whole request failed (connect/timeout)
        /// <summary>
        /// Consumers can take the last element as the newest bar.
        /// </summary>
        public List<ChartBar> Bars = new List<ChartBar>();   // ascending
    }

    /// <summary>
    /// A controller fans one request to several servers; the first valid answer
    /// wins and the rest are discarded. Giving up also closes the gate.
    /// </summary>
    public sealed class FirstAnswerGate
    {
        private bool _done;
        public bool Delivered => _done;
        public bool Accept(bool valid)
        {
            // A false valid never closes the gate, so a later server can still deliver after a bad
            // answer.
            if (_done || !valid) return false;
            _done = true;
            return true;
        }
        /// <summary>
        /// Returns true only for the call that closed the gate; after a delivery it returns false
        /// so nothing is reported twice.
        /// </summary>
        public bool GiveUp()
        {
            if (_done) return false;
            _done = true;
            return true;
        }
    }

    public sealed class ChartSymbolInfo
    {
        public string Symbol = "";
        public string CompanyName = "";
        public string Exchange = "";
        public string Country = "";
    }
}
