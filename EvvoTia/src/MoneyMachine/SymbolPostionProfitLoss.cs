namespace EvvoTia
{
    /// <summary>
    /// How far one Money Machine position is up or down, in percent, for the time-decay exit
    /// prompt.
    /// </summary>
    public class SymbolPostionProfitLoss
    {
        public string Symbol { get; set; }
        public decimal PercentGainLoss { get; set; }
    }
}
