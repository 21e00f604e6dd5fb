/*
 * Holds one linked trade as plain fields and derives its state from them: open or closed, whether
 * a re-entry is live, where the exit is drawn, and the risk, 2R target and profit zone.
 * ChartLinkedTradeRules reads a trade, plus an optional chart last price, and builds the reward
 * figures and the label and tooltip texts. RewardBasis and RewardPrice feed RewardPerShare, which
 * in turn feeds IsLosing and RewardText. ChartLinkedAlert is a separate plain record for one alert
 * marker.
 */
using System;
using System.Globalization;

namespace CyleNia.TIProGUI.ChartV2
{
    public sealed class ChartLinkedTrade
    {
        public const double ProfitMultiple = 2d;

        public string Symbol = "";
        public string Id = "";
        public string Strategy = "";
        public string Segment = "";
        public string ExitReason = "";
        public bool IsLong = true;
        public double EntryTimeT;
        public double EntryPrice;
        public double StopPrice;
        public double LastPrice;
        public double? ExitTimeT;
        public double? ExitPrice;
        public double? ReenterTimeT;
        public double? ReenterPrice;
        public double? ReenterStopPrice;
        public double? StopTouchTimeT;
        public double? ReentryStopTouchTimeT;

        /// <summary>
        /// Spaces are turned into underscores and case is ignored, so "Stop Hit" and "stop_hit"
        /// both count.
        /// </summary>
        public bool ExitWasStop
        {
            get
            {
                return !IsOpen && ExitReason != null
                    && ExitReason.Replace(' ', '_').Equals("stop_hit", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Null while open; for a stop exit whose stop was touched before the reported exit time,
        /// the earlier touch time is used.
        /// </summary>
        public double? ExitDrawTimeT
        {
            get
            {
                if (IsOpen)
                    return null;
                if (ExitWasStop && StopTouchTimeT.HasValue && StopTouchTimeT.Value < ExitTimeT.Value)
                    return StopTouchTimeT;
                return ExitTimeT;
            }
        }

        /// <summary>
        /// An exit time alone is not enough: the trade stays open until it also has a positive exit
        /// price.
        /// </summary>
        public bool IsOpen
        {
            get { return !ExitTimeT.HasValue || !ExitPrice.HasValue || ExitPrice.Value <= 0d; }
        }

        /// <summary>
        /// A re-entry is live only if it has a time and a positive price, has not been stopped out,
        /// and did not start before the drawn exit.
        /// </summary>
        public bool ReentryActive
        {
            get
            {
                if (!ReenterTimeT.HasValue || !ReenterPrice.HasValue || ReenterPrice.Value <= 0d)
                    return false;
                if (ReentryStopTouchTimeT.HasValue)
                    return false;
                double? exitDraw = ExitDrawTimeT;
                return !exitDraw.HasValue || exitDraw.Value <= ReenterTimeT.Value;
            }
        }

        public bool IsRunning
        {
            get { return IsOpen || ReentryActive; }
        }

        public double RiskPerShare
        {
            get { return Math.Abs(EntryPrice - StopPrice); }
        }

        public double ProfitPerShare
        {
            get { return ProfitMultiple * RiskPerShare; }
        }

        /// <summary>
        /// Direction comes from which side the stop is on. Entry 50 with stop 48 gives risk 2,
        /// profit 4 and target 54; entry 50 with stop 52 gives 46.
        /// </summary>
        public double TargetPrice
        {
            get { return EntryPrice + (EntryPrice >= StopPrice ? 1 : -1) * ProfitPerShare; }
        }

        public bool HasProfitZone
        {
            get { return RiskPerShare > 1e-07; }
        }
    }

    public static class ChartLinkedTradeRules
    {
        /// <summary>
        /// A closed trade uses its exit price, which IsOpen guarantees is present. A running trade
        /// uses its own last price if positive, then the chart last, then the entry price, which
        /// gives zero reward.
        /// </summary>
        public static double RewardPrice(ChartLinkedTrade t, double? chartLast)
        {
            if (!t.IsRunning)
                return t.ExitPrice.Value;
            if (t.LastPrice > 0d)
                return t.LastPrice;
            if (!chartLast.HasValue)
                return t.EntryPrice;
            return chartLast.Value;
        }

        public static bool IsLosing(ChartLinkedTrade t, double? chartLast)
        {
            return t.IsRunning && RewardPerShare(t, chartLast) < 0d;
        }

        /// <summary>
        /// Measured from RewardBasis, so during a live re-entry the gain counts from the re-entry
        /// price.
        /// </summary>
        public static double MaxGainPerShare(ChartLinkedTrade t, double bestPrice)
        {
            double basis = RewardBasis(t);
            return t.IsLong ? bestPrice - basis : basis - bestPrice;
        }

        public static string MaxGainText(ChartLinkedTrade t, double bestPrice)
        {
            // Negative gains are shown as zero. For example, a long with basis 50, best price 56
            // and risk 2 reads "MAX GAIN +$6.00  12.0%  +3.0R".
            double gain = Math.Max(0d, MaxGainPerShare(t, bestPrice));
            string multiple = t.RiskPerShare > 1e-07
                ? "  +" + (gain / t.RiskPerShare).ToString("0.0", CultureInfo.CurrentCulture) + "R"
                : "";
            return "MAX GAIN +" + Money(gain) + "  " + Percent(gain, RewardBasis(t)) + multiple;
        }

        public static double RewardBasis(ChartLinkedTrade t)
        {
            return t.ReentryActive ? t.ReenterPrice.Value : t.EntryPrice;
        }

        public static double RewardPerShare(ChartLinkedTrade t, double? chartLast)
        {
            double price = RewardPrice(t, chartLast);
            double basis = RewardBasis(t);
            return t.IsLong ? price - basis : basis - price;
        }

        /// <summary>
        /// Drops the sign; callers that need a sign add it themselves.
        /// </summary>
        private static string Money(double v)
        {
            return "$" + Math.Abs(v).ToString("0.00", CultureInfo.CurrentCulture);
        }

        private static string Percent(double v, double entry)
        {
            // Returns an empty string when the base is zero, negative or NaN, which avoids
            // dividing by it.
            if (!(entry > 0d))
                return "";
            return (Math.Abs(v) / entry * 100d).ToString("0.0", CultureInfo.CurrentCulture) + "%";
        }

        public static string RiskText(ChartLinkedTrade t)
        {
            return "RISK " + Money(t.RiskPerShare) + "  " + Percent(t.RiskPerShare, t.EntryPrice);
        }

        public static string ProfitText(ChartLinkedTrade t)
        {
            return "PROFIT " + Money(t.ProfitPerShare) + "  " + Percent(t.ProfitPerShare, t.EntryPrice);
        }

        public static string ProfitText(ChartLinkedTrade t, double edgePrice)
        {
            // Uses the absolute distance from entry, so the same text works on either side of a
            // long or a short.
            double profit = Math.Abs(edgePrice - t.EntryPrice);
            return "PROFIT " + Money(profit) + "  " + Percent(profit, t.EntryPrice);
        }

        public static string Clock(double timeT)
        {
            DateTime utc = ChartBar.ToUtc(timeT);
            TimeZoneInfo zone = SlotAxis.DisplayZone;
            // With no display zone set, this falls back to the machine's local time. The output
            // uses invariant-culture month names.
            DateTime shown = zone == null ? utc.ToLocalTime() : TimeZoneInfo.ConvertTimeFromUtc(utc, zone);
            return shown.ToString("MMM dd, yyyy 'at' h:mm:ss tt", CultureInfo.InvariantCulture);
        }

        public static string RewardText(ChartLinkedTrade t, double? chartLast)
        {
            double reward = RewardPerShare(t, chartLast);
            string sign = reward >= 0d ? "+" : "-";
            string multiple = t.RiskPerShare > 1e-07
                ? "  " + sign + (Math.Abs(reward) / t.RiskPerShare).ToString("0.0", CultureInfo.CurrentCulture) + "R"
                : "";
            // "REWARD" labels a running trade and "RESULT" a finished one; the percent is taken
            // against the same basis as the reward.
            return (t.IsRunning ? "REWARD " : "RESULT ") + sign + Money(reward) + "  " + Percent(reward, RewardBasis(t)) + multiple;
        }

        public static string EntryTooltip(ChartLinkedTrade t)
        {
            return "AI trade entry: " + (t.IsLong ? "long" : "short") + " at "
                + t.EntryPrice.ToString("0.00###", CultureInfo.CurrentCulture) + "\n" + Clock(t.EntryTimeT);
        }

        public static string Tooltip(ChartLinkedTrade t, double? chartLast)
        {
            string text = "AI trade: " + (t.IsLong ? "long" : "short")
                + " from " + t.EntryPrice.ToString("0.00###", CultureInfo.CurrentCulture)
                + ", stop " + t.StopPrice.ToString("0.00###", CultureInfo.CurrentCulture)
                + (t.HasProfitZone
                    ? ", target " + t.TargetPrice.ToString("0.00###", CultureInfo.CurrentCulture)
                        + " (" + ChartLinkedTrade.ProfitMultiple.ToString("0.#", CultureInfo.CurrentCulture) + "x the risk)"
                    : "");
            if (t.Strategy.Length > 0)
                text = text + "\n" + t.Strategy + (t.Segment.Length > 0 ? "  -  " + t.Segment : "");
            text = text + "\nEntered\t " + Clock(t.EntryTimeT) + "  at " + t.EntryPrice.ToString("0.00###", CultureInfo.CurrentCulture);
            if (t.ReenterTimeT.HasValue && t.ReenterPrice.HasValue)
            {
                text = text + "\nRe-entered\t " + Clock(t.ReenterTimeT.Value) + "  at "
                    + t.ReenterPrice.Value.ToString("0.00###", CultureInfo.CurrentCulture)
                    + (t.ReentryActive ? "  (on now)" : "");
            }
            if (!t.IsOpen)
            {
                // Safe to read here: a trade that is not open always has an exit time, so
                // ExitDrawTimeT is not null.
                double drawTime = t.ExitDrawTimeT.Value;
                // A drawn exit more than 60 time units away from the server's exit time means an
                // earlier stop touch was used, so both times are listed.
                bool touchedEarlier = Math.Abs(drawTime - t.ExitTimeT.Value) > 60d;
                text = text + "\nExited\t " + Clock(drawTime) + "  at "
                    + t.ExitPrice.Value.ToString("0.00###", CultureInfo.CurrentCulture)
                    + (t.ExitReason.Length > 0 ? " (" + t.ExitReason.Replace('_', ' ') + ")" : "")
                    + (touchedEarlier ? "  (the price first touched the stop here)" : "");
                if (touchedEarlier)
                    text = text + "\nServer's exit time\t " + Clock(t.ExitTimeT.Value);
                if (t.ReentryStopTouchTimeT.HasValue)
                {
                    text = text + "\nStopped again\t " + Clock(t.ReentryStopTouchTimeT.Value)
                        + (t.ReenterStopPrice.HasValue ? "  at " + t.ReenterStopPrice.Value.ToString("0.00###", CultureInfo.CurrentCulture) : "");
                }
            }
            else
            {
                text += "\nStill open";
            }
            return text;
        }
    }

    public sealed class ChartLinkedAlert
    {
        public double TimeT;
        public double Price;
        public AlertDirection Direction;
        public string Symbol = "";
        public string Code = "";
        public string Name = "";
    }
}
