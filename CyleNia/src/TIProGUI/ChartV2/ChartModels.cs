using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// The bar widths a chart offers, in minutes. 0 is the day bar, 10080 the week and 43200
    /// the month; seconds and tick bars are encoded by LiveFrames. Any other count from
    /// 1 minute up to 24 hours is a custom bar.
    /// </summary>
    public static class ChartTimeframes
    {
        public const int LeastCustom = 1;
        /// <summary>
        /// 1440 is not in All, so a 24-hour bar is itself a custom bar, and the largest one
        /// allowed.
        /// </summary>
        public const int MostCustom = 1440;

        /// <summary>
        /// The built-in bars: seconds, then minutes and hours, then day, week and month.
        /// </summary>
        public static readonly int[] All = new int[] {
            LiveFrames.Seconds(1),
            LiveFrames.Seconds(5),
            LiveFrames.Seconds(15),
            LiveFrames.Seconds(30),
            1, 2, 3, 5, 10, 15, 30, 60, 120, 180, 240,
            0, 10080, 43200
        };

        /// <summary>
        /// The fallback when a saved or given list holds no valid bar: 5 minutes, 15 minutes and
        /// the day.
        /// </summary>
        public static readonly int[] DefaultBar = new[] { 5, 15, 0 };

        public static bool IsKnown(int minutes) { return Array.IndexOf(All, minutes) >= 0; }

        public static bool IsCustom(int minutes)
        {
            // The range is checked first, so 0, the week, the month, the seconds and the ticks are
            // never custom. A count from 1 to 1440 that is already built in is not custom either.
            return minutes >= LeastCustom && minutes <= MostCustom && !IsKnown(minutes);
        }

        public static int OrderOf(int minutes)
        {
            // Ticks sort before seconds, and seconds before every minute count. The day, the week
            // and the month come last. For example, 30 seconds gives -1000000 + 30 = -999970, 5
            // minutes gives 5 and the day gives 100000. Minute counts stay below 100000 because
            // custom bars end at 1440.
            if (LiveFrames.IsTicks(minutes)) return -2000000 + LiveFrames.TicksOf(minutes);
            if (LiveFrames.IsSeconds(minutes)) return -1000000 + LiveFrames.SecondsOf(minutes);
            if (minutes == 0) return 100000;         // days
            if (minutes == 10080) return 200000;
            if (minutes == 43200) return 300000;
            return minutes;                          // minutes of the day, hours
        }

        /// <summary>
        /// Every bar, the built-in ones and the custom ones together, shortest first, each once,
        /// for the picking lists to walk.
        /// </summary>
        public static List<int> Ordered(IEnumerable<int> custom)
        {
            var found = new List<int>();
            foreach (var minutes in All) if (!found.Contains(minutes)) found.Add(minutes);
            // Custom entries that fail IsCustom are dropped silently, so a stray 0 or a built-in
            // value in the custom list is never added twice.
            foreach (var minutes in custom ?? new int[0])
            {
                if (!IsCustom(minutes)) continue;
                if (found.Contains(minutes)) continue;
                found.Add(minutes);
            }
            // The list is sorted by OrderOf, not by raw value. Raw order would put the day (0)
            // first and the encoded seconds and ticks wherever their numbers fall.
            found.Sort((a, b) => OrderOf(a).CompareTo(OrderOf(b)));
            return found;
        }

        /// <summary>Every value that is a real bar, made-up ones kept, duplicates and nonsense dropped.</summary>
        public static List<int> Normalize(IEnumerable<int> minutes)
        {
            var found = new List<int>();
            foreach (var m in minutes ?? new int[0])
                if ((IsKnown(m) || IsCustom(m)) && !found.Contains(m)) found.Add(m);
            found.Sort((a, b) => OrderOf(a).CompareTo(OrderOf(b)));
            // An empty result is never returned. The default bars take its place, so callers can
            // rely on at least one bar.
            return found.Count > 0 ? found : new List<int>(DefaultBar);
        }

        /// <summary>Reads a custom bar typed in minutes or in hours.</summary>
        public static bool TryCustom(string text, bool hours, out int minutes, out string problem)
        {
            minutes = 0;
            problem = null;
            int n;
            // Input is parsed in the user's culture, since it is typed by hand. Zero, negatives
            // and text that is not a number are all rejected here.
            if (!int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out n) || n < 1)
            { problem = "A whole number, 1 or more."; return false; }
            // The multiply is done in long, so a huge hour count cannot overflow before the limit
            // check. For example, 25 hours is 1500 minutes, which is over 1440 and rejected.
            long total = (long)n * (hours ? 60 : 1);
            if (total > MostCustom) { problem = "No more than " + MostCustom + " minutes (24 hours)."; return false; }
            minutes = (int)total;
            return true;
        }

        public static string LongName(int minutes)
        {
            if (LiveFrames.IsTicks(minutes))
                return LiveFrames.TicksOf(minutes).ToString(CultureInfo.InvariantCulture) + " ticks";
            if (LiveFrames.IsSeconds(minutes))
                return LiveFrames.SecondsOf(minutes) == 1 ? "1 second"
                    : LiveFrames.SecondsOf(minutes).ToString(CultureInfo.InvariantCulture) + " seconds";
            if (minutes == 0) return "1 day";
            if (minutes == 10080) return "1 week";
            if (minutes == 43200) return "1 month";
            // Whole hours read as hours, and anything else as minutes: 120 reads "2 hours", 90
            // reads "90 minutes".
            if (minutes >= 60 && minutes % 60 == 0) return minutes == 60 ? "1 hour" : (minutes / 60).ToString(CultureInfo.InvariantCulture) + " hours";
            return minutes == 1 ? "1 minute" : minutes.ToString(CultureInfo.InvariantCulture) + " minutes";
        }

        public static string ShortName(int minutes)
        {
            if (LiveFrames.IsTicks(minutes))
                return LiveFrames.TicksOf(minutes).ToString(CultureInfo.InvariantCulture) + "T";
            if (LiveFrames.IsSeconds(minutes))
                return LiveFrames.SecondsOf(minutes).ToString(CultureInfo.InvariantCulture) + "s";
            if (minutes == 0) return "D";
            if (minutes == 10080) return "W";
            if (minutes == 43200) return "M";
            // 120 gives "2h", while 90 gives "90m".
            if (minutes >= 60 && minutes % 60 == 0) return (minutes / 60).ToString(CultureInfo.InvariantCulture) + "h";
            return minutes.ToString(CultureInfo.InvariantCulture) + "m";
        }

        /// <summary>The picking menu's heading for a bar width.</summary>
        public static string SectionOf(int minutes)
        {
            if (LiveFrames.IsTicks(minutes)) return "TICKS";
            if (LiveFrames.IsSeconds(minutes)) return "SECONDS";
            if (minutes == 0 || BarPeriods.IsPeriod(minutes)) return "DAYS";
            // Minute counts that are not whole hours go under MINUTES, even above 60. For example,
            // 90 is listed there.
            if (minutes < 60 || minutes % 60 != 0) return "MINUTES";
            return "HOURS";
        }

        public static string Save(IEnumerable<int> bar, IEnumerable<int> custom = null)
        {
            // The format is the chosen bars, then "|" and the custom bars, for example
            // "5,15,0|7,90". Numbers are written invariantly so that Load reads them in any
            // culture. The part after "|" is left off when there are no custom bars.
            var text = string.Join(",", Normalize(bar).Select(m => m.ToString(CultureInfo.InvariantCulture)));
            var made = new List<int>();
            foreach (var minutes in custom ?? new int[0])
                if (IsCustom(minutes) && !made.Contains(minutes)) made.Add(minutes);
            made.Sort((a, b) => OrderOf(a).CompareTo(OrderOf(b)));
            if (made.Count > 0) text += "|" + string.Join(",", made.Select(m => m.ToString(CultureInfo.InvariantCulture)));
            return text;
        }

        /// <summary>The custom bars, what follows the | in what Save writes.</summary>
        public static List<int> LoadCustom(string text)
        {
            var bar = (text ?? "").IndexOf('|');
            // Without a "|" there are no custom bars. The values read are filtered, deduplicated
            // and sorted the same way Save wrote them.
            return bar < 0 ? new List<int>() : ParseMinutes(text.Substring(bar + 1))
                .Where(IsCustom).Distinct().OrderBy(OrderOf).ToList();
        }

        public static List<int> Load(string text)
        {
            var bar = (text ?? "").IndexOf('|');
            // Only the text before "|" is read, and it passes through Normalize. Empty or
            // unreadable text therefore yields DefaultBar.
            return Normalize(ParseMinutes(bar < 0 ? text : text.Substring(0, bar)));
        }

        private static List<int> ParseMinutes(string text)
        {
            var found = new List<int>();
            if (!string.IsNullOrWhiteSpace(text))
                foreach (var piece in text.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int n;
                    if (int.TryParse(piece.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) found.Add(n);
                }
            return found;
        }
    }

    /// <summary>
    /// One position in the chart's symbol, for one account.
    /// </summary>
    public sealed class ChartPositionRow
    {
        public string Account = "", Strategy = "", EntryMethod = "";
        public double Shares, AverageCost;
        public double? UnrealizedProfit;
        public double TodayProfit;
        public bool MoneyMachine { get { return ChartTradingRules.IsMoneyMachine(EntryMethod, Strategy); } }
        public bool? TrailActive, TrailArmed;
        public double TrailDistance;
        public string TrailText = "", TrailStopOrderId = "";
    }

    /// <summary>One open order in the chart's symbol.</summary>
    public sealed class ChartOrderRow
    {
        public string Id = "", Account = "", TradeType = "", Status = "", Strategy = "", EntryMethod = "", OcaGroup = "";
        public bool IsBuy;
        public double Shares, LimitPrice, StopPrice, TrailingStopDistance;
        public bool? IsEntryOrder;
        public bool Trailed;
        public double TrailDistance;
        public bool MoneyMachine { get { return ChartTradingRules.IsMoneyMachine(EntryMethod, Strategy); } }
    }

    /// <summary>One soft stop price for an account.</summary>
    public sealed class ChartSoftStopRow
    {
        public string Account = "", Type = "";
        public double Price, MinMax;
        public bool Trailing, CanMoveLower;
    }

    /// <summary>A Money Machine target line.</summary>
    public sealed class ChartMmTargetRow
    {
        public string Account = "", Source = "";
        public double Price, Shares;
        public bool Taken, Off;
        public int Index;
    }

    /// <summary>
    /// The trading side of the chart's symbol, already worked out, for the chart to draw.
    /// The signature tells whether anything drawn has changed.
    /// </summary>
    public sealed class ChartTradingState
    {
        public List<ChartPositionRow> Positions = new List<ChartPositionRow>();
        public List<ChartOrderRow> Orders = new List<ChartOrderRow>();
        public List<ChartSoftStopRow> SoftStops = new List<ChartSoftStopRow>();
        public List<ChartMmTargetRow> MmTargets = new List<ChartMmTargetRow>();

        /// <summary>
        /// True only when all four lists are empty, meaning there is nothing to draw.
        /// </summary>
        public bool IsEmpty { get { return Positions.Count == 0 && Orders.Count == 0 && SoftStops.Count == 0 && MmTargets.Count == 0; } }

        public string Signature()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var p in Positions)
                sb.Append("P|").Append(p.Account).Append('|').Append(p.Shares.ToString("R", CultureInfo.InvariantCulture))
                  .Append('|').Append(p.AverageCost.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                  .Append((p.UnrealizedProfit ?? 0).ToString("0.##", CultureInfo.InvariantCulture)).Append('|')
                  .Append(p.TodayProfit.ToString("0.##", CultureInfo.InvariantCulture)).Append('|')
                  .Append(p.TrailActive).Append('|').Append(p.TrailArmed).Append('|')
                  .Append(p.TrailText).Append('|').Append(p.TrailStopOrderId).Append(';');
            foreach (var o in Orders)
                sb.Append("O|").Append(o.Id).Append('|').Append(o.Account).Append('|').Append(o.IsBuy).Append('|')
                  .Append(o.Shares.ToString("R", CultureInfo.InvariantCulture)).Append('|').Append(o.TradeType).Append('|')
                  .Append(o.LimitPrice.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                  .Append(o.StopPrice.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                  .Append(o.TrailingStopDistance.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                  .Append(o.Status).Append('|').Append(o.Trailed).Append('|')
                  .Append(o.TrailDistance.ToString("R", CultureInfo.InvariantCulture)).Append(';');
            foreach (var s in SoftStops)
                sb.Append("S|").Append(s.Account).Append('|').Append(s.Price.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                  .Append(s.Trailing).Append('|').Append(s.Type).Append('|')
                  .Append(s.MinMax.ToString("R", CultureInfo.InvariantCulture)).Append('|').Append(s.CanMoveLower).Append(';');
            foreach (var m in MmTargets)
                sb.Append("T|").Append(m.Account).Append('|').Append(m.Index).Append('|')
                  .Append(m.Price.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                  .Append(m.Shares.ToString("R", CultureInfo.InvariantCulture)).Append('|').Append(m.Taken).Append('|')
                  .Append(m.Off).Append(';');
            return sb.ToString();
        }
    }

    /// <summary>
    /// One priced line for the chart overlay. Price is in price units; the chart owns the
    /// conversion to a Y pixel.
    /// </summary>
    public sealed class TradeLine
    {
        public TradeLineKind Kind;
        public string Id = "", Label = "", Tooltip = "", FlattenTip = "";
        public string Account = "", OcaGroup = "";
        public double Price;
        public string Quantity = "";

        /// <summary>PnlSign is 1/0/-1: profit, flat, loss.</summary>
        public string Pnl = "";
        public int PnlSign;

        public bool Pending { get { return Kind == TradeLineKind.PendingEntry; } }
        public bool Cancelable, Flattenable, Inactive, ActiveOfSeveral, Soft, TradeWave, Taken, MoneyMachine;
        public double PositionShares;

        /// <summary>Whether the line may be moved, between MoveFloor and MoveCeiling; Buy is the position's side.</summary>
        public bool Movable;
        public bool Buy;
        public double MoveFloor, MoveCeiling;

        /// <summary>The exit this line stands for, for PnlAt to estimate the P&amp;L at any price.</summary>
        public double ExitCost;
        public double ExitShares;
        public int ExitDirection;
        public string PnlAt(double price, out int sign)
        {
            sign = 0;
            // With no shares or no direction there is no exit to price. The method returns an
            // empty string with sign 0.
            if (ExitShares <= 0 || ExitDirection == 0) return "";
            // For example, a cost of 10, 100 shares, direction -1 and a price of 9.5 give (9.5 -
            // 10) * 100 * -1 = +50.
            var pnl = (price - ExitCost) * ExitShares * ExitDirection;
            // Amounts under half a cent either way count as flat, so rounding noise does not show
            // as a profit or a loss.
            sign = pnl > 0.0049 ? 1 : pnl < -0.0049 ? -1 : 0;
            return ChartTradingRules.Money(pnl, true);
        }
    }

    /// <summary>
    /// A position's status slip on the chart. Sign: 1 profit, 0 flat, -1 loss.
    /// </summary>
    public sealed class PositionBanner
    {
        public string Text = "", Account = "", Strategy = "", Tip = "", AccountId = "", Pnl = "";
        public int Sign;
        public bool Closed, MoneyMachine, Active, Inactive;
    }

    public sealed class TradeDisplay
    {
        public int AccountCount;
        public List<TradeLine> Lines = new List<TradeLine>();
        public List<PositionBanner> Banners = new List<PositionBanner>();

        /// <summary>The chart's own account selection, and the accounts to choose from.</summary>
        public string ActiveAccount = "";
        public List<string> Accounts = new List<string>();
    }

    /// <summary>
    /// One position's flatten: the position's own account and its own shares.
    /// </summary>
    public sealed class ChartFlattenRequest
    {
        public string Symbol = "";
        public string AccountName { get { return ChartTradingRules.AccountNameOf(Account); } }
        public ChartPositionRow Position;
        /// <summary>
        /// The account always follows the position, so the flatten cannot name an account other
        /// than the position's own. With no position the account is empty.
        /// </summary>
        public string Account { get { return Position != null ? Position.Account : ""; } }
    }
}
