using System.Collections.Generic;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// The defaults an RS trade starts from: its size, its stop, its trailing and its targets, and the account.
    /// </summary>
    public sealed class RsTradeDefaults
    {
        public double Size;
        public double StopPercent;
        public double StopMinimumDollars;
        public double MaxStopPercent;
        public bool Trailing;
        public double TrailActivatePercent;
        public double TrailPercent;
        public bool UsingFallbacks;
        public string AccountName = "";
        public string AccountLabel = "";
        public bool SizeInDollars = true;
        /// <summary>
        /// Three targets, each a gain percent paired with the share of the position it takes.
        /// </summary>
        public double[] TargetGainPercents = new double[3];
        public double[] TargetSizePercents = new double[3];
    }

    /// <summary>
    /// One order of an RS trade, with its stop and its targets, and why it cannot be sent if it cannot.
    /// </summary>
    public sealed class RsTradeLeg
    {
        public bool IsBuy;
        public double Price;
        public double Shares;
        public double Level;
        public double? Stop;
        public string Refusal;
        public bool Off;
        public List<double> Targets = new List<double>();

        /// <summary>
        /// A leg is sent only without a refusal, not switched off, and with positive shares and
        /// price.
        /// </summary>
        public bool Sendable { get { return Refusal == null && !Off && Shares > 0 && Price > 0; } }
    }
}
