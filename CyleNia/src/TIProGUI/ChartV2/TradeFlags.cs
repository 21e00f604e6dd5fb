/*
 * Derives chart markers for executions and AI trades without touching controls. TradeFlagBuilder
 * groups fills by bar and side into one share-weighted flag each. It turns each AI trade into an
 * entry flag plus, when its exit can be placed, an exit flag and a connecting link labelled with
 * signed profit. TradeFlagState holds the display toggles and round-trips them through compact
 * JSON, omitting most options while they hold their defaults. Both builders filter times through
 * the same SlotAxis checks and map a time to a bar by flooring its fractional slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// One slot's worth of execution markers. Fills of the same side in the
    /// same slot are drawn once, with a count.
    /// </summary>
    public sealed class TradeFlag
    {
        public FlagKind Kind;
        public long Slot;
        public double Price;
        public bool IsLong = true;
        public bool IsLive;
        /// <summary>
        /// True only for the two AI kinds; fill flags report false.
        /// </summary>
        public bool IsAi
        {
            get { return Kind == FlagKind.AiEntry || Kind == FlagKind.AiExit; }
        }
        /// <summary>
        /// Number of fills merged into this flag; AI flags keep 1.
        /// </summary>
        public int Count = 1;
        public string Tooltip = "";
    }

    /// <summary>One entry-to-exit segment of an AI trade.</summary>
    public sealed class TradeLink
    {
        public long EntrySlot;
        public long ExitSlot;
        public double EntryPrice;
        public double ExitPrice;
        public string Text = "";
    }

    /// <summary>
    /// Trade-flag display options, saved as compact JSON.
    /// </summary>
    public sealed class TradeFlagState
    {
        public bool Fills = true;
        public bool Ai = true;
        public bool Positions = true;
        public bool ChipsOffCandles = true;
        public bool AiOnly;
        public bool AiVerbose;
        public int AiOnlyReturnMinutes = 5;

        public string Save()
        {
            JObject document = new JObject { { "fills", Fills }, { "ai", Ai } };
            // Options at their default values are left out, and Load supplies the same defaults
            // for missing keys.
            if (!Positions) document["pos"] = false;
            if (!ChipsOffCandles) document["chipsoff"] = false;
            if (AiVerbose) document["aiverbose"] = true;
            if (AiOnly)
            {
                document["aionly"] = true;
                // The minutes value is written only while AiOnly is set, so any other value is
                // lost on reload and comes back as 5.
                document["aionlytf"] = AiOnlyReturnMinutes;
            }
            return JsonConvert.SerializeObject(document, Formatting.None);
        }

        public static TradeFlagState Load(string text)
        {
            TradeFlagState state = new TradeFlagState();
            if (string.IsNullOrWhiteSpace(text)) return state;
            try
            {
                JObject root = JObject.Parse(text);
                // A missing key or JSON null falls back to the default through the null-coalescing
                // operator.
                state.Fills = ((bool?)root["fills"]) ?? true;
                state.Ai = ((bool?)root["ai"]) ?? true;
                state.Positions = ((bool?)root["pos"]) ?? true;
                state.ChipsOffCandles = ((bool?)root["chipsoff"]) ?? true;
                state.AiOnly = ((bool?)root["aionly"]) ?? false;
                state.AiVerbose = ((bool?)root["aiverbose"]) ?? false;
                state.AiOnlyReturnMinutes = ((int?)root["aionlytf"]) ?? 5;
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidCastException) { }
            return state;
        }
    }

    /// <summary>
    /// Pure marker derivation, independent of controls, graphics
    /// and native renderers.
    /// </summary>
    public static class TradeFlagBuilder
    {
        public static List<TradeFlag> FromFills(IEnumerable<ChartFill> fills, SlotAxis axis)
        {
            List<TradeFlag> flags = new List<TradeFlag>();
            if (fills == null) return flags;
            // Fills with a non-positive price or time, or outside trading hours on intraday
            // charts, are dropped before grouping.
            var groups = fills.Where(f => f != null && f.Price > 0 && f.TimeT > 0
                    && Shown(axis, f.TimeT))
                .GroupBy(f => new KeyValuePair<long, bool>(BarOf(axis, f.TimeT), f.IsBuy))
                .OrderBy(g => g.Key.Value ? 0 : 1).ThenBy(g => g.Key.Key);
            foreach (var group in groups)
            {
                List<ChartFill> ordered = group.OrderBy(f => f.TimeT).ToList();
                double shares = ordered.Sum(f => f.Shares);
                // Share-weighted price, e.g. 100 shares at 10 and 300 at 11 give (1000 + 3300) /
                // 400 = 10.75; with no positive share total the plain mean price is used.
                double vwap = shares > 0
                    ? ordered.Sum(f => f.Price * f.Shares) / shares
                    : ordered.Average(f => f.Price);
                flags.Add(new TradeFlag { Kind = group.Key.Value ? FlagKind.FillBuy : FlagKind.FillSell,
                    Slot = group.Key.Key, Price = vwap, Count = ordered.Count,
                    Tooltip = string.Join("\n", ordered.Select(Describe)) });
            }
            return flags;
        }

        public static List<TradeFlag> FromAiTrades(IEnumerable<AiTrade> trades,
            SlotAxis axis, out List<TradeLink> links)
        {
            List<TradeFlag> flags = new List<TradeFlag>();
            links = new List<TradeLink>();
            if (trades == null) return flags;
            foreach (AiTrade t in trades.Where(t => t != null && t.EntryTimeT > 0 && t.EntryPrice > 0))
            {
                if (!Shown(axis, t.EntryTimeT)) continue;
                // For a closed trade whose hold-to-close profit beats its actual profit, the exit
                // moves to session close, priced at Last with NonExitProfit, and the tooltip says
                // Moderate.
                bool hold = !t.IsOpen && t.HeldToCloseIsBetter;
                double exitTime = hold ? CloseTimeT(axis.Calendar, t.EntryTimeT) : t.ExitTimeT;
                double exitPrice = hold ? t.Last : t.ExitPrice;
                double profit = hold ? t.NonExitProfit : t.Profit;
                long entrySlot = BarOf(axis, t.EntryTimeT);
                flags.Add(new TradeFlag { Kind = FlagKind.AiEntry, Slot = entrySlot,
                    Price = t.EntryPrice, IsLong = t.IsLong, IsLive = t.IsOpen,
                    Tooltip = EntryTip(t, exitPrice, profit, hold) });
                // Open trades, daily charts, non-positive exit prices and exits outside shown
                // hours keep only the entry flag, with no exit flag or link.
                if (t.IsOpen || axis.IsDaily || exitPrice <= 0 || !Shown(axis, exitTime)) continue;
                long exitSlot = BarOf(axis, exitTime);
                flags.Add(new TradeFlag { Kind = FlagKind.AiExit, Slot = exitSlot, Price = exitPrice,
                    IsLong = t.IsLong,
                    Tooltip = (t.IsLong ? "Sold " : "Covered ") + t.Symbol + "\n"
                        + Clock(exitTime, "MMM dd, yyyy 'at' h:mm:ss tt") + "\nExit\t "
                        + Price(exitPrice) });
                links.Add(new TradeLink { EntrySlot = entrySlot, EntryPrice = t.EntryPrice,
                    ExitSlot = exitSlot, ExitPrice = exitPrice,
                    Text = (profit < 0 ? "-" : "+") + Money(Math.Abs(profit)) });
            }
            return flags;
        }

        private static string EntryTip(AiTrade t, double exitPrice, double profit, bool hold)
        {
            StringBuilder s = new StringBuilder();
            s.Append(Clock(t.EntryTimeT, "MMM dd, yyyy 'at' h:mm:ss tt")).Append('\n');
            s.Append(t.IsLong ? "BUY" : "SHORT").Append(" SIGNAL - ")
                .Append(t.Symbol).Append('\n');
            s.Append("   Entry\t ").Append(Price(t.EntryPrice)).Append('\n');
            if (t.IsOpen) s.Append("   Still open\n");
            else
            {
                s.Append("   Exit\t ").Append(Price(exitPrice)).Append('\n');
                s.Append("   Profit\t ").Append(profit < 0 ? "-" : "")
                    .Append(Money(Math.Abs(profit))).Append(" (")
                    .Append(hold ? "Moderate" : "Conservative").Append(")\n");
            }
            s.Append("Strategy: ").Append(t.Strategy).Append('\n');
            s.Append(t.WinRate.ToString("N0", CultureInfo.InvariantCulture))
                .Append("% Historical Win %");
            return s.ToString();
        }

        private static string Describe(ChartFill f)
        {
            return (f.MoneyMachine ? "MM " : "") + (f.IsBuy ? "Bought " : "Sold ")
                + Shares(f.Shares) + " at " + Price(f.Price) + " at "
                + Clock(f.TimeT, "h:mm:ss tt");
        }

        private static bool Shown(SlotAxis axis, double timeT)
        { return axis.IsDaily || axis.IsInsideHours(timeT); }
        private static long BarOf(SlotAxis axis, double timeT)
        { return (long)Math.Floor(axis.SlotOf(timeT)); }

        private static double CloseTimeT(SessionCalendar calendar, double timeT)
        {
            // Takes the entry's local day in the calendar zone, adds CloseMinute to midnight,
            // converts back to UTC and subtracts one second, e.g. CloseMinute 960 gives 15:59:59
            // local.
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(timeT), calendar.Zone);
            DateTime close = TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(local.Date.AddMinutes(calendar.CloseMinute), DateTimeKind.Unspecified),
                calendar.Zone);
            return ChartBar.ToTimeT(close) - 1;
        }

        private static string Clock(double timeT, string format)
        {
            // Tooltip times use SlotAxis.DisplayZone, not the calendar zone used for session
            // close.
            return TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(timeT), SlotAxis.DisplayZone).ToString(format, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Prices keep two to four decimals: 12.5 shows as $12.50 and 1.23456 as $1.2346.
        /// </summary>
        private static string Price(double price) { return "$" + price.ToString("0.00##", CultureInfo.InvariantCulture); }
        private static string Money(double amount) { return "$" + amount.ToString("0.00", CultureInfo.InvariantCulture); }
        private static string Shares(double shares)
        {
            // Counts within 1e-9 of a whole number print with thousands separators, e.g. 1500 as
            // 1,500; others print up to two decimals, e.g. 2.5 as 2.5.
            return Math.Abs(shares - Math.Round(shares)) < 1e-9
                ? ((long)Math.Round(shares)).ToString("N0", CultureInfo.InvariantCulture)
                : shares.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
