using System;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// This class will hold the values for whether or not the requirements to send a trade are met.
    /// 
    /// Broker connected
    /// Charting Strategy Setup (Long & Short)
    /// Account Setup (Long & Short)
    /// Bollinger Paint Window (Not an actual requirement, but we want to let the user know where to configure the strategy)
    /// </summary>
    public class TradeRequirementsSettings
    {
        public bool IsBrokerConnected { get; set; }
        public bool ChartLongStrategyConfigured { get; set; }
        public bool ChartShortStrategyConfigured { get; set; }
        public bool IsBPWindowPresent { get; set; }
        public string ShortAccountName { get; set; } = String.Empty;
        public string LongAccountName { get; set; } = String.Empty;
        public bool IsAccountLongConfigured { get; set; }
        public bool IsAccountShortConfigured { get; set; }

        /// <summary>
        /// Sets all requirement values to False.
        /// </summary>
        public void SetAllFalse()
        {
            // The account names are cleared along with the flags, so an object reset here reads as
            // not configured.
            this.IsBPWindowPresent = false;
            this.ChartLongStrategyConfigured = false;
            this.ChartShortStrategyConfigured = false;
            this.IsBrokerConnected = false;
            this.IsAccountLongConfigured = false;
            this.IsAccountShortConfigured = false;
            this.ShortAccountName = string.Empty;
            this.LongAccountName = string.Empty;
        }

        /// <summary>
        /// Both sides must be ready, and each side also needs the broker connected and the BP
        /// window present.
        /// </summary>
        public bool AllRequirementsMet
        {
            get
            {
                return this.AllShortRequirements && this.AllLongRequirements;
            }
        }

        public bool AllShortRequirements
        {
            get
            {
                return this.IsAccountShortConfigured && this.ChartShortStrategyConfigured && this._otherRequirements;
            }
        }

        public bool AllLongRequirements
        {
            get
            {
                return this.IsAccountLongConfigured && this.ChartLongStrategyConfigured && this._otherRequirements;
            }
        }

        private bool _otherRequirements
        {
            get
            {
                // Both sides share these checks, so one failing here blocks long and short alike.
                return this.IsBrokerConnected && this.IsBPWindowPresent;
            }
        }
    }
}
