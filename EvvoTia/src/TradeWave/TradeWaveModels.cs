using System.Collections.Generic;
using CyleNia.TIProGUI;

namespace CyleNia.ZenbeLio.TradeWaveClient.Models
{
    /// <summary>
    /// Which side of the wave a signal is asked for: a long position exits when the close falls
    /// below the cloud, a short one when it rises above it.
    /// </summary>
    public enum TradeWaveDirection
    {
        Long,
        Short
    }

    /// <summary>
    /// A TradeWave signal request for one symbol. The cloud settings come from the Money Machine
    /// settings (or from the open position that was created with them).
    /// </summary>
    public class TradeWaveRequestModel
    {
        public string Symbol { get; set; }
        public ChartTimeframe Timeframe { get; set; }
        public TradeWaveDirection Direction { get; set; }
        public int CloudNumber { get; set; }
        public bool EntryCloseAboveBottom { get; set; }
        public bool EntryCloseAboveTop { get; set; }
        public bool ExitCloseBelowBottom { get; set; }
        public bool ExitCloseBelowTop { get; set; }
        public bool PreMarket { get; set; }
        public bool PostMarket { get; set; }
        /// <summary>Null means the filter is off and is not sent.</summary>
        public double? DifferenceAboveTop { get; set; }
        /// <summary>Null means the filter is off and is not sent.</summary>
        public double? DifferenceBetweenBands { get; set; }
    }

    /// <summary>
    /// The symbols the wave still holds in the requested direction.
    /// </summary>
    public class TradeWaveResults
    {
        public List<string> Symbols { get; set; } = new List<string>();
    }

    /// <summary>
    /// The signal for the requested symbol: whether its exit rule has fired, the two cloud band
    /// values, and the symbols that still qualify (a symbol missing from them has left the wave).
    /// </summary>
    public class TradeWaveResponseModel
    {
        public string Symbol { get; set; }
        public bool CanEnter { get; set; }
        public bool CanExit { get; set; }
        public double? FastValue { get; set; }
        public double? SlowValue { get; set; }
        public TradeWaveResults results { get; set; } = new TradeWaveResults();
    }
}
