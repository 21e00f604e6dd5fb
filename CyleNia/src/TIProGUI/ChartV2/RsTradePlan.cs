/*
 * Builds a two-sided support/resistance plan, with a buy at support and a short at resistance.
 * Each leg is priced by an entry mode and given a share size, a stop and targets from the
 * defaults, or else a refusal text. The legs share an OCA group name whose tag marks it as
 * belonging to this plan. RsOco turns order states and filled shares into cancel and protect
 * decisions for the two legs. RsNudge decides when to offer the feature and keeps its show, snooze
 * and finished counts in RsNudgeState, which saves and loads them as key=value lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.ChartV2
{
    public sealed class RsTradePlan
    {
        public const double FallbackSizeDollars = 1000d;
        public const double FallbackStopPercent = 2d;
        public const string GroupTag = "-RS-";

        public string Symbol = "";
        public RsTradeLeg Buy;
        public RsTradeLeg Short;
        public RsTradeDefaults Defaults;
        public double Last;
        public RsEntryMode Mode;
        public SupportResistanceResult Levels;

        /// <summary>
        /// For example, " abc " with 123 gives "ABC-RS-123".
        /// </summary>
        public static string GroupName(string symbol, long timeT)
        {
            return (symbol ?? "").Trim().ToUpperInvariant() + GroupTag + timeT.ToString(CultureInfo.InvariantCulture);
        }

        public static bool IsRsGroup(string ocaGroup)
        {
            // Requires the tag after position 0, so a name that starts with the tag and has no
            // symbol before it is not recognised.
            return !string.IsNullOrEmpty(ocaGroup) && ocaGroup.IndexOf(GroupTag, StringComparison.OrdinalIgnoreCase) > 0;
        }

        public static RsTradePlan For(string symbol, SupportResistanceResult levels, double last, RsTradeDefaults defaults, RsEntryMode mode = RsEntryMode.Green)
        {
            RsTradePlan plan = new RsTradePlan
            {
                Symbol = (symbol ?? "").Trim().ToUpperInvariant(),
                Defaults = defaults ?? new RsTradeDefaults(),
                Last = last,
                Mode = mode,
                Levels = levels
            };
            // Support feeds the buy leg and resistance the short leg.
            plan.Buy = Leg(true, levels.Support.Price, last, plan.Defaults, mode);
            plan.Short = Leg(false, levels.Resistance.Price, last, plan.Defaults, mode);
            return plan;
        }

        private static RsTradeLeg Leg(bool isBuy, double level, double last, RsTradeDefaults d, RsEntryMode mode)
        {
            double entry = RsEntryModes.EntryPrice(mode, level, last, isBuy);
            RsTradeLeg leg = new RsTradeLeg { IsBuy = isBuy, Price = entry, Level = TickRound(level) };
            // A refused leg is returned with no shares, stop or targets.
            if (!(entry > 0d))
            {
                leg.Refusal = "There is no " + (isBuy ? "support" : "resistance") + " price to trade.";
                return leg;
            }
            leg.Shares = SharesFor(d, entry);
            leg.Stop = StopFor(entry, isBuy, d);
            leg.Targets = TargetsFor(entry, isBuy, d);
            // When the price is already through the entry price, the order would fill immediately.
            // This check comes before the zero-shares check, so only the first matching refusal is
            // kept.
            if (last > 0d && (isBuy ? last <= entry : last >= entry))
            {
                leg.Refusal = isBuy
                    ? "The price (" + Price(last) + ") is already at or under support: a buy there would fill at once."
                    : "The price (" + Price(last) + ") is already at or over resistance: a short there would fill at once.";
            }
            else if (leg.Shares <= 0d)
            {
                leg.Refusal = "Your Money Machine size (" + SizeInWords(d) + ") buys no shares at " + Price(entry) + ".";
            }
            return leg;
        }

        public static double SharesFor(RsTradeDefaults d, double price)
        {
            if (d == null || !(price > 0d))
                return 0d;
            // With no positive size set, the fallback $1000 is used. When the size is not in
            // dollars, it is taken as a share count. For example, $5000 at 37.50 gives
            // floor(133.3), which is 133.
            if (!(d.Size > 0d))
                return Math.Floor(FallbackSizeDollars / price);
            if (!d.SizeInDollars)
                return Math.Floor(d.Size);
            return Math.Floor(d.Size / price);
        }

        public static double? StopFor(double entry, bool isLong, RsTradeDefaults d)
        {
            if (!(entry > 0d) || d == null)
                return null;
            double percent = d.StopPercent > 0d ? d.StopPercent : FallbackStopPercent;
            // Takes the larger of the percent distance and the dollar minimum, then caps it at
            // MaxStopPercent. For example, entry 50 at 2% gives 1.00; a minimum of 1.50 raises it
            // to 1.50; a cap of 2.5% lowers it to 1.25, so a long stop sits at 48.75.
            double distance = Math.Max(entry * percent / 100d, d.StopMinimumDollars > 0d ? d.StopMinimumDollars : 0d);
            if (d.MaxStopPercent > 0d)
                distance = Math.Min(distance, entry * d.MaxStopPercent / 100d);
            double stop = TickRound(isLong ? entry - distance : entry + distance);
            // Returns null if rounding puts the stop at the entry or at zero or below.
            if (!(stop > 0d) || stop == entry)
                return null;
            return stop;
        }

        public static List<double> TargetsFor(double entry, bool isLong, RsTradeDefaults d)
        {
            List<double> targets = new List<double>();
            if (!(entry > 0d) || d == null || d.TargetGainPercents == null || d.TargetSizePercents == null)
                return targets;
            // Pairs the two arrays only up to the shorter length, and skips a pair unless both its
            // gain and its size are positive.
            int count = Math.Min(d.TargetGainPercents.Length, d.TargetSizePercents.Length);
            for (int i = 0; i < count; i++)
            {
                if (d.TargetGainPercents[i] > 0d && d.TargetSizePercents[i] > 0d)
                {
                    targets.Add(TickRound(isLong
                        ? entry * (1d + d.TargetGainPercents[i] / 100d)
                        : entry * (1d - d.TargetGainPercents[i] / 100d)));
                }
            }
            // Drops targets at zero or below (a short with a gain of 100% or more), removes
            // duplicates that rounding creates, and orders the rest nearest to entry first; for
            // example, a long at 20 with gains 1 and 3 gives 20.20 then 20.60.
            return targets.Where(t => t > 0d).Distinct().OrderBy(t => Math.Abs(t - entry)).ToList();
        }

        public static double TickRound(double price)
        {
            // Zero, negative and NaN prices pass through unrounded. Prices under 1 keep 4 decimals
            // and others keep 2, with midpoints rounded away from zero.
            if (!(price > 0d))
                return price;
            if (!(price >= 1d))
                return Math.Round(price, 4, MidpointRounding.AwayFromZero);
            return Math.Round(price, 2, MidpointRounding.AwayFromZero);
        }

        public bool AnySendable
        {
            get { return (Buy != null && Buy.Sendable) || (Short != null && Short.Sendable); }
        }

        public bool IsPair
        {
            get { return Buy != null && Buy.Sendable && Short != null && Short.Sendable; }
        }

        public string LegText(RsTradeLeg leg)
        {
            if (leg == null)
                return "";
            string levelText = (leg.IsBuy ? "Support " : "Resistance ") + Price(leg.Level);
            // When the entry price equals the level, only the level is shown; otherwise both the
            // entry and the level are shown.
            string orderText = (leg.IsBuy ? "Buy " : "Short ") + ChartTradingRules.Quantity(leg.Shares) + " at "
                + (Math.Abs(leg.Price - leg.Level) < 1e-09 ? levelText : Price(leg.Price) + " (" + levelText + ")");
            // A refusal replaces the whole order line, so a refused leg never shows a stop or
            // targets.
            if (leg.Refusal != null)
                return (leg.IsBuy ? "Buy at " : "Short at ") + levelText + ": " + leg.Refusal;
            List<string> parts = new List<string> { orderText };
            if (leg.Stop.HasValue)
                parts.Add("stop " + Price(leg.Stop.Value));
            if (leg.Targets.Count > 0)
                parts.Add((leg.Targets.Count == 1 ? "target " : "targets ") + string.Join(" / ", leg.Targets.Select(Price)));
            return string.Join("  ·  ", parts);
        }

        public string DefaultsText()
        {
            RsTradeDefaults d = Defaults ?? new RsTradeDefaults();
            string stopText = "stop " + (d.StopPercent > 0d ? d.StopPercent : FallbackStopPercent).ToString("0.##", CultureInfo.CurrentCulture) + "%"
                + (d.StopMinimumDollars > 0d ? " (at least " + ChartTradingRules.Money(d.StopMinimumDollars, false) + ")" : "");
            string trailText = d.Trailing && d.TrailPercent > 0d ? "trailing on" : "no trailing";
            return (d.UsingFallbacks ? "Money Machine not set up yet, so: " : "Your Money Machine defaults: ")
                + SizeInWords(d) + ", " + stopText + ", " + trailText;
        }

        /// <summary>
        /// Follows the same three branches as SharesFor, so the words match the size actually used.
        /// </summary>
        public static string SizeInWords(RsTradeDefaults d)
        {
            if (d == null || !(d.Size > 0d))
                return ChartTradingRules.Money(FallbackSizeDollars, false);
            if (!d.SizeInDollars)
                return ChartTradingRules.Quantity(d.Size) + " shares";
            return ChartTradingRules.Money(d.Size, false);
        }

        public static string Price(double price)
        {
            // Prices under 1 show up to four decimals.
            return price.ToString(price < 1d ? "0.00##" : "0.00", CultureInfo.CurrentCulture);
        }
    }

    public sealed class RsPairStatus
    {
        public bool Done;
        public int Version;
        public string Group = "";
        public string Symbol = "";
        public string BuyText = "";
        public string ShortText = "";
        public string Footer = "";
    }

    public static class RsEntryModes
    {
        public const double LeastGapShare = 0.001;

        /// <summary>
        /// TowardPrice is the share of the gap from the level toward the last price at which the
        /// entry rests; 0 keeps it at the level.
        /// </summary>
        public static readonly Row[] Table = new Row[]
        {
            new Row { Mode = RsEntryMode.Green, Sign = "●", Name = "Green", Promise = "At the levels: the best price, fills least often", TowardPrice = 0d },
            new Row { Mode = RsEntryMode.Blue, Sign = "■", Name = "Blue", Promise = "Halfway from the levels to the price", TowardPrice = 0.5 },
            new Row { Mode = RsEntryMode.Black, Sign = "◆", Name = "Black", Promise = "Close to the price: fills most often, gives up the most", TowardPrice = 0.85 }
        };

        public static Row RowFor(RsEntryMode mode)
        {
            foreach (Row row in Table)
            {
                if (row.Mode == mode)
                    return row;
            }
            // An unknown mode falls back to the first row, Green.
            return Table[0];
        }

        public static double EntryPrice(RsEntryMode mode, double level, double last, bool isBuy)
        {
            // With a missing level or price, or a price already at or through the level, the entry
            // stays at the rounded level.
            if (!(level > 0d) || !(last > 0d) || (isBuy ? last <= level : last >= level))
                return RsTradePlan.TickRound(level);
            // For example, a buy at support 100 with last 110 gives 105 in Blue and 108.5 in
            // Black. The clamp below keeps the entry at least 0.1% away from the last price and
            // never beyond the level, so with last 100.5, Black's 100.425 becomes 100.3995 and
            // then rounds to 100.40.
            double price = level + RowFor(mode).TowardPrice * (last - level);
            price = isBuy
                ? Math.Max(level, Math.Min(price, last * (1d - LeastGapShare)))
                : Math.Min(level, Math.Max(price, last * (1d + LeastGapShare)));
            return RsTradePlan.TickRound(price);
        }

        public sealed class Row
        {
            public RsEntryMode Mode;
            public double TowardPrice;
            public string Sign = "";
            public string Name = "";
            public string Promise = "";
        }
    }

    public sealed class RsNudgeState
    {
        public bool Finished;
        public int Shows;
        public DateTime SnoozeUntil = DateTime.MinValue;

        public string Save()
        {
            // SnoozeUntil is written in the round-trip "o" format so Load can read back its kind
            // and full precision.
            return "finished=" + (Finished ? "1" : "0")
                + "\nshows=" + Shows.ToString(CultureInfo.InvariantCulture)
                + "\nsnooze=" + SnoozeUntil.ToString("o", CultureInfo.InvariantCulture);
        }

        public static RsNudgeState Load(string text)
        {
            RsNudgeState state = new RsNudgeState();
            // Lines without '=' and unknown keys are skipped. A shows or snooze value that fails
            // to parse resets that field to 0 or DateTime.MinValue, because TryParse writes the
            // default on failure.
            foreach (string line in (text ?? "").Split('\n'))
            {
                int equals = line.IndexOf('=');
                if (equals < 0)
                    continue;
                string key = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1).Trim();
                if (key == "finished")
                    state.Finished = value == "1";
                else if (key == "shows")
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out state.Shows);
                else if (key == "snooze")
                    DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out state.SnoozeUntil);
            }
            return state;
        }
    }

    public static class RsNudge
    {
        public const int MostShows = 3;
        public const double SettleSeconds = 20d;
        public const double NearShare = 0.005;
        public const string Words = "Did you know I can automatically trade these Support and Resistance levels for you?  Try it in SIM, it is RISK FREE.";

        public static readonly TimeSpan Snooze = TimeSpan.FromDays(1d);

        /// <summary>
        /// Returns the text to show, or null to stay hidden. The checks run in order: the state
        /// gates first, then nearness to support, then to resistance, then the settle time.
        /// </summary>
        public static string ShouldShow(RsNudgeState state, DateTime now, bool simReady, string symbol, SupportResistanceResult? levels, double last, double secondsWithLevels)
        {
            if (state == null || state.Finished || state.Shows >= MostShows || now < state.SnoozeUntil || !simReady || !levels.HasValue || !(last > 0d))
                return null;
            string name = (symbol ?? "").Trim().ToUpperInvariant();
            double support = levels.Value.Support.Price;
            double resistance = levels.Value.Resistance.Price;
            // Nearness is measured against the last price. For example, last 100.40 over support
            // 100 is about 0.398%, which is within 0.5% and shows as "0.4%".
            if (support > 0d && last > support && (last - support) / last <= NearShare)
                return name + " is " + Percent((last - support) / last) + " above Support " + RsTradePlan.Price(support) + ". " + Words;
            if (resistance > 0d && last < resistance && (resistance - last) / last <= NearShare)
                return name + " is " + Percent((resistance - last) / last) + " under Resistance " + RsTradePlan.Price(resistance) + ". " + Words;
            // Away from both levels, only the bare pitch is shown, and only after the levels have
            // been on screen for 20 seconds.
            if (secondsWithLevels >= SettleSeconds)
                return Words;
            return null;
        }

        private static string Percent(double share)
        {
            double percent = share * 100d;
            // Shares under 0.1% get two decimals so that they do not show as "0.0%".
            return percent.ToString(percent < 0.1 ? "0.00" : "0.0", CultureInfo.CurrentCulture) + "%";
        }

        public static string[] HowSteps(SupportResistanceResult levels, RsTradeDefaults defaults)
        {
            RsTradeDefaults d = defaults ?? new RsTradeDefaults();
            string stopText = (d.StopPercent > 0d ? d.StopPercent : RsTradePlan.FallbackStopPercent).ToString("0.##", CultureInfo.CurrentCulture) + "%";
            return new string[]
            {
                "I find Support " + RsTradePlan.Price(levels.Support.Price) + " and Resistance " + RsTradePlan.Price(levels.Resistance.Price) + " on this chart.",
                "I rest a buy at Support and a short at Resistance in SIM, " + RsTradePlan.SizeInWords(d) + " each, from your Money Machine defaults.",
                "Whichever fills first wins and I cancel the other. The Money Machine protects it with a " + stopText + " stop and your targets."
            };
        }

        public static string[] HowStepsWithCalrarel(SupportResistanceResult levels)
        {
            return new string[]
            {
                "I find Support " + RsTradePlan.Price(levels.Support.Price) + " and Resistance " + RsTradePlan.Price(levels.Resistance.Price) + " on this chart.",
                "TIGmo watches it for you in SIM: it buys if the stock comes down to Support, or shorts if it gets up to Resistance - whichever comes first.",
                "Then TIGmo manages it all the way out - its stop, profit steps and trail. You picked it; TIGmo drives."
            };
        }

        public static void Shown(RsNudgeState state)
        {
            state.Shows++;
        }

        public static void Later(RsNudgeState state, DateTime now)
        {
            // Snoozes for one day from the given time, not from the current snooze end.
            state.SnoozeUntil = now + Snooze;
        }

        public static void Done(RsNudgeState state)
        {
            state.Finished = true;
        }
    }

    public static class RsOco
    {
        /// <summary>
        /// Either a positive filled count or a filled or partly filled state counts as a fill.
        /// </summary>
        public static RsOcoAction Decide(RsLegState buy, double buyFilled, RsLegState shortLeg, double shortFilled)
        {
            RsOcoAction action = default(RsOcoAction);
            bool buyHasFill = buyFilled > 0d || buy == RsLegState.Filled || buy == RsLegState.PartlyFilled;
            bool shortHasFill = shortFilled > 0d || shortLeg == RsLegState.Filled || shortLeg == RsLegState.PartlyFilled;
            bool buyWorking = buy == RsLegState.Working || buy == RsLegState.PartlyFilled;
            bool shortWorking = shortLeg == RsLegState.Working || shortLeg == RsLegState.PartlyFilled;
            // A working leg with no fill is cancelled once the other side has a fill or was itself
            // cancelled. For example, a filled buy with a short still working and nothing filled
            // gives CancelShort and ProtectBuy, while Done stays false until the short stops
            // working.
            if (shortWorking && !shortHasFill && (buyHasFill || buy == RsLegState.Canceled))
                action.CancelShort = true;
            if (buyWorking && !buyHasFill && (shortHasFill || shortLeg == RsLegState.Canceled))
                action.CancelBuy = true;
            action.BothFilled = buyHasFill && shortHasFill;
            // Protection waits until the leg is no longer working, so a partly filled leg still
            // working is not protected yet.
            action.ProtectBuy = buyHasFill && !buyWorking;
            action.ProtectShort = shortHasFill && !shortWorking;
            action.Done = !buyWorking && !shortWorking;
            return action;
        }

        public static RsLegState StateOf(string status, double filledShares, double shares)
        {
            // Status names are matched exactly after trimming. Any other status is judged by its
            // share counts.
            switch ((status ?? "").Trim())
            {
                case "Filled":
                    return RsLegState.Filled;
                case "PartiallyFilled":
                    return RsLegState.PartlyFilled;
                case "Canceled":
                    return RsLegState.Canceled;
                case "Rejected":
                    return RsLegState.Rejected;
            }
            // A filled count that reaches the order size means Filled. With no fill it is Working,
            // and a fill with an unknown size of 0 counts as PartlyFilled.
            if (shares > 0d && filledShares >= shares)
                return RsLegState.Filled;
            if (!(filledShares > 0d))
                return RsLegState.Working;
            return RsLegState.PartlyFilled;
        }
    }
}
