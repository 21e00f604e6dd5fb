/*
 * Position details for one symbol and account on a chart; the stop fields are nullable, so unset
 * stays distinct from zero.
 */
using System;

namespace CyleNia.TIProGUI
{
    public class MoneyMachineChartPositionData
    {
        public string Symbol { get; set; } = String.Empty;
        public string AccountName { get; set; } = String.Empty;
        public DateTime EntryTime { get; set; }
        public double? StopPrice { get; set; }
        public double? MinMaxStopPrice { get; set; }
        public MoneyMachineChartPositionStopType? StopType { get; set; }
        public MoneyMachineChartPositionSource Source { get; set; }
    }
}
