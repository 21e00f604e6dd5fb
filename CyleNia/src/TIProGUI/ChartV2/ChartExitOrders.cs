using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// One leg of the bracket that exits a filled chart order: a limit target or a stop, in a one-cancels-other group.
    /// </summary>
    public sealed class ChartExitLeg
    {
        /// <summary>
        /// The target leg is the limit order, the stop leg the stop order; Legs always sets the two
        /// together.
        /// </summary>
        public bool IsTarget;
        /// <summary>"limit" for a target, "stop" for a stop.</summary>
        public string OrderType = "";
        public double Price;
        /// <summary>"day" or "gtc".</summary>
        public string Tif = "day";
        /// <summary>The one-cancels-other group the leg belongs to.</summary>
        public string OcaGroup = "";
    }

    /// <summary>
    /// Everything one exit bracket needs, so it can be built and so it can be tested without a broker.
    /// </summary>
    public sealed class ChartExitOrders
    {
        public string Symbol = "";
        public string AccountName = "";
        /// <summary>The opposite of the entry: selling after a long fill, buying after a short one.</summary>
        public bool ExitIsBuy;
        public double Shares;
        public double? Target;
        public double? Stop;
        public bool Gtc;
        /// <summary>The last trade.</summary>
        public double Last;
        /// <summary>The group the two legs share. "" to make one from the symbol and the time.</summary>
        public string JoinGroup = "";

        /// <summary>
        /// One leg on its own, or the two together in one group.
        /// </summary>
        public List<ChartExitLeg> Legs(long timeT)
        {
            var legs = new List<ChartExitLeg>();
            // The group is the trimmed, upper-cased symbol, "-OCA-" and the time, so the legs of
            // one call always share it: "aapl" at 1700 gives "AAPL-OCA-1700". A null symbol leaves
            // just "-OCA-" and the time.
            string group = !string.IsNullOrEmpty(JoinGroup)
                ? JoinGroup
                : (Symbol ?? "").Trim().ToUpperInvariant() + "-OCA-" + timeT.ToString(CultureInfo.InvariantCulture);
            string tif = Gtc ? "gtc" : "day";
            // The target comes before the stop; with neither set the list is empty, and with one
            // set it stands alone in its group.
            if (Target.HasValue) legs.Add(new ChartExitLeg { IsTarget = true, OrderType = "limit", Price = Target.Value, Tif = tif, OcaGroup = group });
            if (Stop.HasValue) legs.Add(new ChartExitLeg { IsTarget = false, OrderType = "stop", Price = Stop.Value, Tif = tif, OcaGroup = group });
            return legs;
        }
    }
}
