using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// The exit bracket of one chart order: a target and a stop for the entry, one canceling the other.
    /// A plain class with no broker in it, so the arithmetic and the refusals can be tested.
    /// </summary>
    public sealed class ChartExitPlan
    {
        public string Symbol = "";
        public string Account = "";
        /// <summary>The id of the chart's order line this bracket belongs to.</summary>
        public string EntryLineId = "";
        /// <summary>The group the exit legs join: the group of the working order they copy. Empty: the bracket's own group.</summary>
        public string JoinGroup = "";
        public string JoinKind = "";
        /// <summary>The position of the entry: its sign tells a long entry from a short one.</summary>
        public double PositionShares;
        public double Entry;
        public double? Target;
        public double? Stop;
        public double Quantity;
        public bool Gtc;
        /// <summary>
        /// A position of zero counts as long.
        /// </summary>
        public bool IsLong { get { return PositionShares >= 0; } }
        public bool HasOrders { get { return Target.HasValue || Stop.HasValue; } }

        /// <summary>The dollars the order would make if filled at that price.</summary>
        public double ProfitAt(double price)
        {
            // A short gains as the price falls, so the sign flips: short 100 shares entered at 10,
            // at 9 gives (9 - 10) * 100 * -1 = 100.
            return (price - Entry) * Math.Abs(Quantity) * (IsLong ? 1 : -1);
        }

        /// <summary>The price to two decimals, or to four below a dollar.</summary>
        public static double RoundPrice(double price)
        {
            // Halves go away from zero: 2.345 gives 2.35, and 0.12345 gives 0.1235.
            return price >= 1 ? Math.Round(price, 2, MidpointRounding.AwayFromZero)
                : Math.Round(price, 4, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Why a target or a stop cannot be placed at that price, or null. A target or a stop on the wrong side of the
        /// last price would fill at once, so it is refused here and not by the broker.
        /// </summary>
        public static string Refusal(bool isTarget, bool isLong, double price, double? last)
        {
            if (double.IsNaN(price) || price <= 0) return "Pick a price on the chart.";
            // With no last price only the price itself is checked, and any side passes.
            if (!last.HasValue || last.Value <= 0) return null;
            // Below a dollar the price shows up to four decimals, so 0.1234 is not cut to 0.12.
            string now = last.Value.ToString(last.Value < 1 ? "0.00##" : "0.00", CultureInfo.CurrentCulture);
            // Equal to the last price is refused as well, since it too fills at once.
            if (isTarget && isLong && price <= last.Value)
                return "A target at or under the last price (" + now + ") would sell at once: pick one above it.";
            if (isTarget && !isLong && price >= last.Value)
                return "A target at or over the last price (" + now + ") would buy at once: pick one below it.";
            if (!isTarget && isLong && price >= last.Value)
                return "A stop at or over the last price (" + now + ") would sell at once: pick one below it.";
            if (!isTarget && !isLong && price <= last.Value)
                return "A stop at or under the last price (" + now + ") would buy at once: pick one above it.";
            return null;
        }

        public string LabelOf(bool isTarget, double price)
        {
            string money = ChartTradingRules.Money(ProfitAt(price), true);
            return (isTarget ? "TARGET " : "STOP ") + price.ToString(price < 1 ? "0.00##" : "0.00", CultureInfo.CurrentCulture) + "  " + money;
        }

        public string Summary(string symbol)
        {
            string what = IsLong ? "Sell " : "Buy ";
            var parts = new List<string>();
            if (Target.HasValue) parts.Add("target " + Target.Value.ToString(Target.Value < 1 ? "0.00##" : "0.00", CultureInfo.CurrentCulture)
                + " (" + ChartTradingRules.Money(ProfitAt(Target.Value), true) + ")");
            if (Stop.HasValue) parts.Add("stop " + Stop.Value.ToString(Stop.Value < 1 ? "0.00##" : "0.00", CultureInfo.CurrentCulture)
                + " (" + ChartTradingRules.Money(ProfitAt(Stop.Value), true) + ")");
            // The verb is the exit's: a long entry sells, a short one buys.
            return what + ChartTradingRules.Quantity(Quantity) + " " + symbol + ": "
                + (parts.Count == 0 ? "pick a target or a stop" : string.Join(", ", parts))
                + ((Target.HasValue && Stop.HasValue) ? "; one cancels the other" : "")
                + (JoinGroup.Length > 0 && HasOrders ? "; in the group of the working " + JoinKind + ": one cancels the other" : "");
        }
    }
}
