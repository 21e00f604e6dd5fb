using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// Everything about trading that the chart computes from its trading rows. These are pure
    /// functions of their inputs: no chart, no form and no network.
    /// </summary>
    public static class ChartTradingRules
    {
        private const string PaperBrokerSuffix = " (CyleNia)";
        /// <summary>
        /// The money machine: the entry method "Money Machine", or a strategy whose name starts
        /// with "Money Machine".
        /// </summary>
        public static bool IsMoneyMachine(string entryMethod, string strategy)
        {
            if (!((entryMethod ?? "").Equals("Money Machine", StringComparison.OrdinalIgnoreCase)))
                return (strategy ?? "").StartsWith("Money Machine", StringComparison.OrdinalIgnoreCase);
            return true;
        }

        /// <summary>
        /// '$1,234' for amounts of a hundred dollars or more, two decimals below. The sign turns the
        /// profit banner to red ('-$12.34').
        /// </summary>
        public static string Money(double value, bool signed)
        {
            var magnitude = Math.Abs(value);
            // The magnitude, not the value, picks the format, so -$150 prints as '-$150' and
            // -$99.5 prints as '-$99.50'. Group separators and the decimal mark follow the current
            // culture.
            var text = "$" + magnitude.ToString(magnitude < 100 ? "N2" : "N0",
                CultureInfo.CurrentCulture);
            if (!signed)
                return value < 0 ? "-" + text : text;
            // A signed amount within half a cent of zero shows as '+$0.00' rather than '-$0.00'.
            // The same ±0.0049 threshold sets every PnlSign and banner Sign, so the colour and the
            // sign agree.
            return (value < -0.0049 ? "-" : "+") + text;
        }

        /// <summary>
        /// '100' but '2.5': whole shares without decimals, fractions to four places.
        /// </summary>
        public static string Quantity(double shares)
        {
            var a = Math.Abs(shares);
            // The 1e-9 tolerance makes 99.9999999999 print as '100'. The sign is always dropped,
            // so callers add their own '+' or '-'.
            return Math.Abs(a - Math.Round(a)) < 1e-9 ? Math.Round(a).ToString("0", CultureInfo.CurrentCulture)
                : a.ToString("0.####", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// What the position is worth using today's price, when the position summary has not
        /// priced it yet. A flat position reports today's profit.
        /// </summary>
        public static double PositionProfit(ChartPositionRow p, double? last)
        {
            // A flat position returns TodayProfit even when it is zero. Any position with a
            // nonzero share count goes on to the unrealized figure.
            if (Math.Abs(p.Shares) < 1e-9) return p.TodayProfit;
            // An unrealized profit of exactly zero is treated as not yet priced, so it falls
            // through to the last-price estimate.
            if (p.UnrealizedProfit != null && Math.Abs(p.UnrealizedProfit.Value) > 1e-9)
                return p.UnrealizedProfit.Value;
            if (last == null) return 0;
            // For example, -100 shares averaged at 20 with last 19 gives -100 × (19 - 20) = +100.
            return p.Shares * (last.Value - p.AverageCost);
        }

        /// <summary>
        /// What the position would make (or cost) if it left at a price, signed by the direction
        /// of the position.
        /// </summary>
        public static double ProfitAt(ChartPositionRow p, double shares, double price)
        {
            // The direction comes from the position, and the size comes from the shares argument
            // with its sign dropped. For example, a short averaged at 20 exiting 50 shares at 18
            // gives (18 - 20) × 50 × -1 = +100.
            return (price - p.AverageCost) * Math.Abs(shares) * (p.Shares < 0 ? -1 : 1);
        }

        /// <summary>
        /// The statuses a broker can still do something by. None and the empty string count as
        /// live too.
        /// </summary>
        public static bool IsLive(string status)
        {
            var s = (status ?? "").Trim();
            // Status matching is case-sensitive, apart from trimming. A null status, an empty
            // status and 'None' all count as live.
            return s.Equals("None", StringComparison.Ordinal)
                || s.Equals("Held", StringComparison.Ordinal)
                || s.Equals("Accepted", StringComparison.Ordinal)
                || s.Equals("New", StringComparison.Ordinal)
                || s.Equals("Queued", StringComparison.Ordinal)
                || s.Equals("Submitted", StringComparison.Ordinal)
                || s.Equals("PartiallyFilled", StringComparison.Ordinal)
                || s.Equals("PendingCancel", StringComparison.Ordinal)
                || s.Length == 0;
        }

        /// <summary>
        /// Only a priced limit that is still working can be moved. A money-machine order, an RS
        /// group, a market order or a filled order cannot.
        /// </summary>
        public static bool CanMove(ChartOrderRow order)
        {
            if (order == null || string.IsNullOrEmpty(order.Id)
                || order.MoneyMachine || RsTradePlan.IsRsGroup(order.OcaGroup))
                return false;
            if (!(order.TradeType ?? "").Trim().Equals("Limit", StringComparison.OrdinalIgnoreCase)
                || order.LimitPrice <= 0)
                return false;
            // Unlike IsLive, Held, PartiallyFilled and PendingCancel orders are live but not
            // movable.
            switch ((order.Status ?? "").Trim())
            {
                case "":
                case "None":
                case "Accepted":
                case "New":
                case "Queued":
                case "Submitted":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only a TradeWave or trailing soft stop, and only on a stock that is held, can be moved.
        /// A forced stop has to stay where it is.
        /// </summary>
        public static bool CanMoveSoftStop(ChartSoftStopRow stop, ChartPositionRow position)
        {
            if (stop == null || position == null || stop.Price <= 0
                || string.IsNullOrEmpty(stop.Account)
                || Math.Abs(position.Shares) < 1e-9) return false;
            var type = (stop.Type ?? "").Trim();
            return type.Equals("TradeWave", StringComparison.OrdinalIgnoreCase)
                || type.Equals("Trailing", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// When the stop cannot move lower, it can only be dragged one way: up a long, down a
        /// short, not back past the extreme it has reached. A target on the far side limits the
        /// other way. Zero means no bound.
        /// </summary>
        public static void SoftStopBounds(bool isLong, double price, double minMax,
            bool canMoveLower, double target, out double floor, out double ceiling)
        {
            floor = 0;
            ceiling = 0;
            if (!canMoveLower)
            {
                // A MinMax of zero or less means no extreme has been recorded, so the current
                // price becomes the bound. For example, a long at 10 with MinMax 0 cannot be
                // dragged below 10.
                var extreme = minMax > 0 ? minMax : price;
                if (isLong) floor = extreme; else ceiling = extreme;
            }
            if (target > 0)
            {
                // A target is used only on the profit side of the price. A target on the wrong
                // side leaves that bound at 0, which means unbounded.
                if (isLong && target > price) ceiling = target;
                else if (!isLong && target < price) floor = target;
            }
        }

        /// <summary>
        /// Whether the user has hidden an account.
        /// </summary>
        public static bool IsHiddenAccount(string account, IList<string> hidden)
        {
            if (hidden == null || hidden.Count == 0 || string.IsNullOrEmpty(account)) return false;
            foreach (var h in hidden)
                if (!string.IsNullOrEmpty(h) && account.Equals(h, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// The account name of a display line
        /// ('Broker@Example (12345)' gives 'Broker@Example').
        /// </summary>
        public static string AccountNameOf(string displayName)
        {
            var title = (displayName ?? "").Trim();
            var i = title.LastIndexOf(" (", StringComparison.Ordinal);
            // This requires a trailing ')' and a ' (' that is not at position 0. So '(123)' and
            // 'Name (x' come back unchanged.
            return i > 0 && title.EndsWith(")", StringComparison.Ordinal)
                ? title.Substring(0, i) : title;
        }

        /// <summary>
        /// Whether a display line is for an account name: equal, or the name followed by " (".
        /// An empty name or display line matches anything.
        /// </summary>
        public static bool SameAccount(string displayName, string name)
        {
            // Returns true when either side is empty.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(displayName))
                return string.IsNullOrEmpty(name) || string.IsNullOrEmpty(displayName);
            return displayName.Equals(name, StringComparison.OrdinalIgnoreCase)
                || displayName.StartsWith(name + " (", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Two account names from the same engine: equal, or one of them a display line of the
        /// other.
        /// </summary>
        public static bool SameAccountName(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                return string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b);
            return a.Equals(b, StringComparison.OrdinalIgnoreCase)
                || SameAccount(a, b) || SameAccount(b, a);
        }

        /// <summary>
        /// Every account the state holds rows for, once each: the held positions first, then the
        /// flat positions, then the live orders, then the soft stops, then the money machine
        /// targets.
        /// </summary>
        public static List<string> AccountsOf(ChartTradingState state)
        {
            var names = new List<string>();
            if (state == null) return names;
            // Dedup uses SameAccountName, so 'Name' and 'Name (123)' collapse to whichever is seen
            // first. The order of the passes below decides which form is kept. This is quadratic,
            // which is fine for a handful of accounts.
            Action<string> add = n =>
            {
                if (!string.IsNullOrEmpty(n) && !names.Any(x => SameAccountName(x, n))) names.Add(n);
            };
            foreach (var p in state.Positions.Where(x => Math.Abs(x.Shares) > 1e-9)) add(p.Account);
            foreach (var p in state.Positions.Where(x => Math.Abs(x.Shares) <= 1e-9)) add(p.Account);
            // Only live orders introduce an account. Every soft stop and every target does,
            // including targets that have been taken.
            foreach (var o in state.Orders.Where(x => IsLive(x.Status))) add(o.Account);
            foreach (var s in state.SoftStops) add(s.Account);
            foreach (var m in state.MmTargets) add(m.Account);
            return names;
        }

        /// <summary>
        /// The account whose rows are shown when there is more than one: the one asked for, if it
        /// has trading rows; otherwise an account that holds a position, a working order, a stop
        /// or a target not yet taken; otherwise the one asked for; otherwise the first of them.
        /// '' when the state has no account.
        /// </summary>
        public static string ChooseActive(ChartTradingState state, string preferred)
        {
            var accounts = AccountsOf(state);
            if (accounts.Count == 0) return "";
            Func<string, bool> holds = a =>
                state.Positions.Any(p => Math.Abs(p.Shares) > 1e-9 && SameAccountName(p.Account, a))
                || state.Orders.Any(o => IsLive(o.Status) && SameAccountName(o.Account, a))
                || state.SoftStops.Any(s => SameAccountName(s.Account, a))
                || state.MmTargets.Any(m => !m.Taken && SameAccountName(m.Account, a));
            if (!string.IsNullOrEmpty(preferred))
            {
                var match = accounts.FirstOrDefault(a => SameAccountName(a, preferred));
                // The preferred account wins only if it actually holds something. A preferred
                // account with just a flat position or a taken target loses to any account that
                // does.
                if (match != null && holds(match)) return match;
            }
            var active = accounts.FirstOrDefault(holds);
            // If no account holds anything, the preferred account is still honoured when it is
            // present, and otherwise the first account is used.
            if (active == null)
                active = string.IsNullOrEmpty(preferred) ? null
                    : accounts.FirstOrDefault(a => SameAccountName(a, preferred));
            return active ?? accounts[0];
        }

        /// <summary>
        /// The rows of one account, nothing else.
        /// </summary>
        public static ChartTradingState OnlyAccount(ChartTradingState state, string account)
        {
            var r = new ChartTradingState();
            // Every kind of row is kept regardless of status, so filled orders and taken targets
            // of the account stay in the result.
            r.Positions.AddRange(state.Positions.Where(p => SameAccountName(p.Account, account)));
            r.Orders.AddRange(state.Orders.Where(o => SameAccountName(o.Account, account)));
            r.SoftStops.AddRange(state.SoftStops.Where(s => SameAccountName(s.Account, account)));
            r.MmTargets.AddRange(state.MmTargets.Where(m => SameAccountName(m.Account, account)));
            return r;
        }

        /// <summary>
        /// The name to show for an account: its label if it has one, otherwise the account name
        /// with the paper broker's suffix dropped.
        /// </summary>
        public static string AccountLabel(string account,
            IDictionary<string, string> labels)
        {
            if (string.IsNullOrEmpty(account)) return "";
            if (labels != null && labels.Count > 0)
            {
                // An exact key lookup comes first, then a case-insensitive scan. An empty label is
                // skipped, so the lookup falls through to the suffix rule.
                if (labels.TryGetValue(account, out var label) && !string.IsNullOrEmpty(label))
                    return label;
                foreach (var kv in labels)
                    if (string.Equals(kv.Key, account, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(kv.Value))
                        return kv.Value;
            }
            // The suffix is dropped only when something precedes it, so an account named exactly '
            // (CyleNia)' is shown unchanged.
            if (account.Length > PaperBrokerSuffix.Length
                && account.EndsWith(PaperBrokerSuffix, StringComparison.OrdinalIgnoreCase))
                return account.Substring(0, account.Length - PaperBrokerSuffix.Length);
            return account;
        }

        /// <summary>Under a dollar the price keeps the penny fractions.</summary>
        private static string Price(double price)
        {
            // For example, 0.12345 prints as '0.12345' and 12.5 prints as '12.50'.
            return price.ToString(price < 1 ? "0.00###" : "0.00", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The trading rows turned into what the chart draws.
        ///
        /// The accounts the user has hidden are left out entirely, and the labels name the
        /// accounts. activeAccount is the chart's own selection: with more than one account on
        /// the state, one is shown fully and the others are shown as inactive rows. '' lets the
        /// chart pick.
        /// </summary>
        public static TradeDisplay Build(ChartTradingState state, double? last,
            IList<string> hiddenAccounts = null,
            IDictionary<string, string> accountLabels = null,
            string activeAccount = null, bool canFlatten = false)
        {
            var display = new TradeDisplay();
            if (state == null) return display;
            Func<string, string> name = a => AccountLabel(a, accountLabels);
            if (hiddenAccounts != null && hiddenAccounts.Count > 0)
            {
                // the hidden account's rows never enter the display
                var cut = new ChartTradingState();
                cut.Positions.AddRange(state.Positions.Where(p => !IsHiddenAccount(p.Account, hiddenAccounts)));
                cut.Orders.AddRange(state.Orders.Where(o => !IsHiddenAccount(o.Account, hiddenAccounts)));
                cut.SoftStops.AddRange(state.SoftStops.Where(s => !IsHiddenAccount(s.Account, hiddenAccounts)));
                cut.MmTargets.AddRange(state.MmTargets.Where(m => !IsHiddenAccount(m.Account, hiddenAccounts)));
                state = cut;
            }
            // From here state may be narrowed to the active account, while all keeps every visible
            // account so the inactive rows can still be built from it.
            var all = state; // kept whole: what the other accounts are shown from
            var accounts = AccountsOf(all);
            bool multi = accounts.Count > 1;
            // ChooseActive is only consulted with two or more accounts. With one account the
            // display shows all rows and ActiveAccount is left unset.
            string active = multi ? ChooseActive(all, activeAccount) : "";
            if (multi)
            {
                // Filtering by the active account happens after hidden accounts are removed. A
                // hidden account therefore never becomes active and never counts toward
                // AccountCount.
                state = OnlyAccount(all, active);
                display.ActiveAccount = active;
            }
            display.AccountCount = accounts.Count;
            display.Accounts = accounts;

            // a banner for every position, and an entry line for each held one
            foreach (var p in state.Positions)
            {
                bool open = Math.Abs(p.Shares) > 1e-9;
                var pnl = PositionProfit(p, last);
                var text = (p.Shares >= 0 ? "+" : "-") + Quantity(p.Shares)
                    + " shares @ " + Price(p.AverageCost);
                display.Banners.Add(new PositionBanner
                {
                    Closed = !open,
                    Text = open ? text : "Closed",
                    Pnl = Money(pnl, true),
                    Sign = pnl > 0.0049 ? 1 : (pnl < -0.0049 ? -1 : 0),
                    Account = name(p.Account),
                    AccountId = p.Account,
                    Active = multi,
                    Strategy = p.Strategy,
                    MoneyMachine = p.MoneyMachine,
                    Tip = "Account: " + (p.Account.Length > 0 ? name(p.Account) : "(the engine does not name it)")
                        + (p.Strategy.Length > 0 ? "\nStrategy: " + p.Strategy : "")
                        + (p.MoneyMachine ? "\nPlaced by the Money Machine" : "")
                        + "\n" + (open
                            ? (p.Shares > 0 ? "Long " : "Short ") + Quantity(p.Shares)
                                + " shares at " + Price(p.AverageCost) + ", " + Money(pnl, true)
                            : "Closed today: " + Money(pnl, true)),
                });
                // A closed position, or a held one without a positive average cost, gets a banner
                // but no entry line.
                if (!open || p.AverageCost <= 0) continue;
                display.Lines.Add(new TradeLine
                {
                    Id = "entry|" + p.Account,
                    Kind = TradeLineKind.Entry,
                    Price = p.AverageCost,
                    Quantity = Quantity(p.Shares),
                    Pnl = Money(pnl, false),
                    PnlSign = pnl > 0.0049 ? 1 : (pnl < -0.0049 ? -1 : 0),
                    Label = "ENTRY",
                    Account = p.Account,
                    MoneyMachine = p.MoneyMachine,
                    PositionShares = p.Shares,
                    ActiveOfSeveral = multi,
                    Flattenable = canFlatten,
                    FlattenTip = "Flatten: close this whole position ("
                        + Quantity(p.Shares) + " shares) at the market",
                    Tooltip = (p.Shares > 0 ? "Long " : "Short ") + Quantity(p.Shares)
                        + " shares at " + Price(p.AverageCost) + ", " + Money(pnl, true)
                        + (p.Account.Length > 0 ? "  (" + name(p.Account) + ")" : "")
                        + (p.MoneyMachine ? "  Placed by the Money Machine" : "")
                        + (canFlatten ? "  Click x to flatten" : ""),
                });
            }
            // the working orders
            foreach (var o in state.Orders)
            {
                if (!IsLive(o.Status)) continue;
                // The holding position is matched by exact case-insensitive account equality,
                // while soft stops and targets below use SameAccount, which also accepts a display
                // line such as 'Name (123)' against 'Name'. An order whose account differs from
                // the position's only by that suffix is therefore drawn as a pending entry, not an
                // exit.
                var holding = state.Positions.FirstOrDefault(x =>
                    Math.Abs(x.Shares) > 1e-9 && string.Equals(x.Account, o.Account, StringComparison.OrdinalIgnoreCase));
                // an RS trade plan is two working orders, one buying the support and one shorting the
                // resistance, OCO to each other
                bool rs = RsTradePlan.IsRsGroup(o.OcaGroup);
                // an exit works the position the other way at its own price
                bool age = holding != null && ((holding.Shares > 0 && !o.IsBuy) || (holding.Shares < 0 && o.IsBuy))
                    && !(o.IsEntryOrder ?? false) && !rs;
                var tt = (o.TradeType ?? "").Trim();
                if (age)
                {
                    // a trailing stop order, an order that trailed, or the position's own trail stop
                    // order once the trail is armed, is drawn as a trailing stop
                    bool own = holding.TrailStopOrderId.Length > 0 && o.Id == holding.TrailStopOrderId;
                    // The position's own trail stop order is drawn as a trailing stop once the
                    // trail is armed. While it is active but not yet armed it keeps its stop or
                    // limit kind and only gets the 'waiting to start' suffix.
                    bool rideOwn = own && holding.TrailArmed == true;
                    bool waitOwn = own && holding.TrailActive == true && holding.TrailArmed != true;
                    TradeLineKind kind;
                    double exitPrice;
                    if (tt.Equals("TrailingStop", StringComparison.OrdinalIgnoreCase) || o.Trailed || rideOwn)
                    {
                        kind = TradeLineKind.TrailingStop;
                        // The trail distance is taken from the order first, then from the position
                        // (only for its own armed trail stop), then from the order's
                        // TrailingStopDistance.
                        var trailing = o.TrailDistance > 0 ? o.TrailDistance
                            : (rideOwn && holding.TrailDistance > 0 ? holding.TrailDistance
                                : o.TrailingStopDistance);
                        // With no stop price, the level is derived from the last price. For
                        // example, a long with last 50.00 and trail 1.25 draws at 48.75, and a
                        // short draws at 51.25. With no last price or no distance the level is 0
                        // and the line is skipped below.
                        exitPrice = o.StopPrice > 0 ? o.StopPrice
                            : (last != null && trailing > 0
                                ? (holding.Shares > 0 ? last.Value - trailing : last.Value + trailing) : 0);
                    }
                    else if (tt.Equals("Stop", StringComparison.OrdinalIgnoreCase) || tt.Equals("StopLimit", StringComparison.OrdinalIgnoreCase))
                    {
                        kind = TradeLineKind.Stop;
                        // A stop or stop-limit without a stop price falls back to its limit price.
                        exitPrice = o.StopPrice > 0 ? o.StopPrice : o.LimitPrice;
                    }
                    else if (tt.Equals("Limit", StringComparison.OrdinalIgnoreCase)) { kind = TradeLineKind.Target; exitPrice = o.LimitPrice; }
                    else continue; // market orders have no level
                    if (exitPrice <= 0) continue;
                    var pnl = ProfitAt(holding, o.Shares, exitPrice);
                    var label = kind == TradeLineKind.TrailingStop ? "TRAILING STOP"
                        : (kind == TradeLineKind.Target ? "TARGET" : "STOP");
                    // Only a target (limit exit) can be dragged, and only if CanMove allows it.
                    // Stops and trailing stops always have a cancel x but are never movable here.
                    bool movable = kind == TradeLineKind.Target && CanMove(o);
                    var suffix = rideOwn && holding.TrailText.Length > 0
                        ? ", trailing " + holding.TrailText
                        : (waitOwn ? " (Money Machine trail waiting to start"
                            + (holding.TrailText.Length > 0 ? ": " + holding.TrailText : "") + ")" : "");
                    display.Lines.Add(new TradeLine
                    {
                        Id = o.Id,
                        Kind = kind,
                        Price = exitPrice,
                        Quantity = Quantity(o.Shares),
                        Pnl = Money(pnl, true),
                        PnlSign = pnl > 0.0049 ? 1 : (pnl < -0.0049 ? -1 : 0),
                        Label = label,
                        Cancelable = o.Id.Length > 0,
                        Account = o.Account,
                        MoneyMachine = o.MoneyMachine,
                        OcaGroup = o.OcaGroup,
                        Tooltip = label + ": " + (o.IsBuy ? "buy " : "sell ") + Quantity(o.Shares)
                            + " at " + Price(exitPrice) + " (" + Money(pnl, true) + ")"
                            + (suffix.Length > 0 ? suffix : (kind == TradeLineKind.TrailingStop
                                && (o.TrailDistance > 0 || o.TrailingStopDistance > 0)
                                ? ", trailing " + Price(o.TrailDistance > 0 ? o.TrailDistance : o.TrailingStopDistance) : ""))
                            + (o.Account.Length > 0 ? "  (" + name(o.Account) + ")" : "")
                            + (o.MoneyMachine ? "  Money Machine" : "")
                            + "  Click x to cancel" + (movable ? ", drag to change its price" : ""),
                        Movable = movable,
                        Buy = o.IsBuy,
                        ExitCost = holding.AverageCost,
                        ExitShares = Math.Abs(o.Shares),
                        ExitDirection = holding.Shares < 0 ? -1 : 1,
                    });
                }
                else
                {
                    // an open entry. Market orders fill at once and are not lines. RS plans are
                    // marked so the OCO pair is told apart; a plain order keeps its plain words.
                    double ordered = tt.Equals("Stop", StringComparison.OrdinalIgnoreCase) || tt.Equals("StopLimit", StringComparison.OrdinalIgnoreCase)
                        ? (o.StopPrice > 0 ? o.StopPrice : o.LimitPrice) : o.LimitPrice;
                    // A market entry is skipped even when it carries a limit price. A stop entry
                    // falls back to its limit price as well.
                    if (ordered <= 0 || tt.Equals("Market", StringComparison.OrdinalIgnoreCase)) continue;
                    var movable = CanMove(o);
                    display.Lines.Add(new TradeLine
                    {
                        Id = o.Id,
                        Kind = TradeLineKind.PendingEntry,
                        Price = ordered,
                        Quantity = Quantity(o.Shares),
                        Pnl = rs ? "RS · OCO" : "",
                        Label = rs ? (o.IsBuy ? "BUY AT SUPPORT" : "SHORT AT RESISTANCE") : (o.IsBuy ? "BUY ORDER" : "SELL ORDER"),
                        Cancelable = o.Id.Length > 0,
                        Account = o.Account,
                        MoneyMachine = o.MoneyMachine,
                        OcaGroup = o.OcaGroup,
                        Tooltip = (rs ? (o.IsBuy ? "Buy at support: " : "Short at resistance: ") : "")
                            + (o.IsBuy ? "Buy " : "Sell ") + Quantity(o.Shares)
                            + " at " + Price(ordered) + " (" + tt + ", not filled yet)"
                            + (o.Account.Length > 0 ? "  (" + name(o.Account) + ")" : "")
                            + (o.MoneyMachine ? "  Money Machine" : "")
                            + (rs ? "  Trade RS: one cancels the other, the first to fill wins.  Click x to cancel both"
                                : "  Click x to cancel" + (movable ? ", drag to change its price" : "")),
                        Movable = movable,
                        Buy = o.IsBuy,
                    });
                }
            }
            // the soft stops the money machine keeps in software
            foreach (var s in state.SoftStops)
            {
                if (s.Price <= 0) continue;
                var holding = state.Positions.FirstOrDefault(x =>
                    Math.Abs(x.Shares) > 1e-9 && SameAccount(x.Account, s.Account));
                // A soft stop on an account with no held position is still drawn, with no
                // quantity, no profit, and not movable. isLong is then false and ExitDirection
                // stays 1.
                var size = holding == null ? 0 : Math.Abs(holding.Shares);
                var pnl = holding == null ? 0 : ProfitAt(holding, size, s.Price);
                // Trailing takes precedence over the type. Only the exact, case-sensitive type
                // 'Forced' gets the forced label.
                var label = s.Trailing ? "MM TRAILING STOP" : (s.Type == "Forced" ? "MM FORCED STOP" : "MM STOP");
                var movable = CanMoveSoftStop(s, holding);
                bool isLong = holding != null && holding.Shares > 0;
                double floor = 0, ceiling = 0;
                if (movable)
                {
                    // the nearest target on the far side of the stop bounds the drag
                    var passed = display.Lines
                        .Where(l => l.Kind == TradeLineKind.Target && !l.Soft && !l.Inactive
                            && SameAccount(l.Account, s.Account)
                            && (isLong ? l.Price > s.Price : l.Price < s.Price))
                        .Select(l => l.Price).ToList();
                    // The bound is the target nearest the stop on the far side: the lowest one
                    // above a long's stop, or the highest one below a short's stop.
                    double target = passed.Count == 0 ? 0 : (isLong ? passed.Min() : passed.Max());
                    SoftStopBounds(isLong, s.Price, s.MinMax, s.CanMoveLower, target,
                        out floor, out ceiling);
                }
                display.Lines.Add(new TradeLine
                {
                    Id = "soft|" + s.Account + "|" + s.Type,
                    Kind = s.Trailing ? TradeLineKind.Trailing : TradeLineKind.Soft,
                    Price = s.Price,
                    Quantity = holding == null ? "" : Quantity(size),
                    Pnl = holding == null ? "" : Money(pnl, true),
                    PnlSign = pnl > 0.0049 ? 1 : (pnl < -0.0049 ? -1 : 0),
                    Label = label,
                    Soft = true,
                    TradeWave = string.Equals(s.Type, "TradeWave", StringComparison.OrdinalIgnoreCase),
                    Cancelable = true,
                    Account = s.Account,
                    MoneyMachine = true,
                    Tooltip = label + " at " + Price(s.Price) + (holding == null ? "" : " (" + Money(pnl, true) + ")")
                        + "  The Money Machine watches it in software; no order is at the broker."
                        + "  Click x to take TIGmo's stop off - the trade is yours."
                        + (movable ? "  Drag it to change the price" + (floor > 0 ? ", not below " + Price(floor) : "") + (ceiling > 0 ? ", not above " + Price(ceiling) : "") : ""),
                    Movable = movable,
                    Buy = holding != null && holding.Shares < 0,
                    MoveFloor = floor,
                    MoveCeiling = ceiling,
                    ExitCost = holding == null ? 0 : holding.AverageCost,
                    ExitShares = size,
                    ExitDirection = holding != null && holding.Shares < 0 ? -1 : 1,
                });
            }
            // the money machine plan's targets. A target sells the shares at the level with a
            // market order, so no order rests at the broker. A target is drawn when its account
            // holds the stock, or when it has been taken.
            foreach (var m in state.MmTargets)
            {
                if (m.Price <= 0) continue;
                var holding = state.Positions.FirstOrDefault(x =>
                    Math.Abs(x.Shares) > 1e-9 && SameAccount(x.Account, m.Account));
                // A target that has not been taken is drawn only while its account holds the
                // stock. A target that has been taken is drawn even when the position is flat,
                // with no profit text.
                if (holding == null && !m.Taken) continue;
                var pnl = holding == null ? 0 : ProfitAt(holding, m.Shares, m.Price);
                var label = "MM TARGET " + m.Index + (m.Taken ? " (taken)" : (m.Off ? " (off)" : " (plan)"));
                display.Lines.Add(new TradeLine
                {
                    Id = "mmt|" + m.Account + "|" + m.Index,
                    Kind = TradeLineKind.Target,
                    Price = m.Price,
                    Quantity = (m.Off ? "off " : "plan ") + Quantity(m.Shares),
                    Pnl = holding == null ? "" : Money(pnl, true),
                    PnlSign = pnl > 0.0049 ? 1 : (pnl < -0.0049 ? -1 : 0),
                    Label = label,
                    Soft = true,
                    Taken = m.Taken || m.Off,
                    Cancelable = !m.Taken && holding != null,
                    Account = m.Account,
                    MoneyMachine = true,
                    Tooltip = (m.Off ? label + ": the plan is OFF for this trade - TIGmo keeps only its stop.  Click x to put the plan back.  It was: sell " : label + ": the Money Machine plans to sell ")
                        + Quantity(m.Shares) + " at " + Price(m.Price)
                        + (holding == null ? "" : " (" + Money(pnl, true) + ")")
                        + ". It sells at the level with a market order, so no order is at the broker; the shares can be fewer at the last level. "
                        + (string.Equals(m.Source, "ClassicMoneyMachine", StringComparison.OrdinalIgnoreCase)
                            ? "These are the targets of a Money Machine session (TIGmo's Auto Trade is one)." : "These are the targets of a position Brokerage Plus ver2 manages.")
                        + (holding != null && holding.Account.Length > 0 ? "  (" + name(holding.Account) + ")" : ""),
                });
            }
            // The inactive rows are added after all active lines, so they never take part in the
            // soft-stop bound search above.
            if (multi) AddOtherAccounts(display, all, accounts, active, last, name);

            if (multi)
            {
                // the banners go in the order of the account list; a banner whose account is not
                // on the list goes last, and ties keep their order
                display.Banners = display.Banners
                    .Select((b, i) => new { Banner = b, Place = accounts.FindIndex(a => SameAccountName(a, b.AccountId)), Index = i })
                    .OrderBy(x => x.Place < 0 ? int.MaxValue : x.Place).ThenBy(x => x.Index)
                    .Select(x => x.Banner).ToList();
            }
            return display;
        }

        /// <summary>
        /// The accounts other than the active one, as inactive rows: a banner and an entry line
        /// for a held position, otherwise a banner that counts the account's orders, stops and
        /// targets.
        /// </summary>
        private static void AddOtherAccounts(TradeDisplay display, ChartTradingState all,
            List<string> accounts, string active, double? last, Func<string, string> named)
        {
            foreach (var other in accounts.Where(a => !SameAccountName(a, active)))
            {
                var p = all.Positions.FirstOrDefault(x =>
                    Math.Abs(x.Shares) > 1e-9 && SameAccountName(x.Account, other));
                // A flat position row supplies the account's display name and the 'Closed' banner
                // when the account holds nothing.
                var shown = p ?? all.Positions.FirstOrDefault(x => SameAccountName(x.Account, other));
                // the account's label, not its raw name
                var label = named(shown == null ? other : shown.Account);
                var banner = "Another account holds this symbol: " + label + ".\n"
                    + "Click to show its position and orders on the chart.";
                if (p != null)
                {
                    var pnl = PositionProfit(p, last);
                    int sign = pnl > 0.0049 ? 1 : (pnl < -0.0049 ? -1 : 0);
                    display.Banners.Add(new PositionBanner
                    {
                        Text = (p.Shares >= 0 ? "+" : "-") + Quantity(p.Shares)
                            + " shares @ " + Price(p.AverageCost),
                        Pnl = Money(pnl, true),
                        Sign = sign,
                        Account = label,
                        AccountId = p.Account,
                        Inactive = true,
                        Strategy = p.Strategy,
                        MoneyMachine = p.MoneyMachine,
                        Tip = banner + "\n" + (p.Shares > 0 ? "Long " : "Short ") + Quantity(p.Shares)
                            + " shares at " + Price(p.AverageCost) + ", " + Money(pnl, true),
                    });
                    // A held position with no positive average cost gets a banner but no entry
                    // line, as on the active account.
                    if (p.AverageCost > 0)
                        display.Lines.Add(new TradeLine
                        {
                            Id = "inactive|" + p.Account,
                            Kind = TradeLineKind.Entry,
                            Price = p.AverageCost,
                            Quantity = Quantity(p.Shares),
                            Pnl = Money(pnl, false),
                            PnlSign = sign,
                            Label = "ENTRY",
                            Account = p.Account,
                            MoneyMachine = p.MoneyMachine,
                            PositionShares = p.Shares,
                            Inactive = true,
                            Tooltip = banner + "\n" + (p.Shares > 0 ? "Long " : "Short ")
                                + Quantity(p.Shares) + " shares at " + Price(p.AverageCost)
                                + ", " + Money(pnl, true),
                        });
                }
                else
                {
                    int orders = all.Orders.Count(o => IsLive(o.Status) && SameAccountName(o.Account, other));
                    int stops = all.SoftStops.Count(s => SameAccountName(s.Account, other));
                    int targets = all.MmTargets.Count(m => !m.Taken && SameAccountName(m.Account, other));
                    var parts = new List<string>();
                    if (orders > 0) parts.Add(orders + (orders == 1 ? " order" : " orders"));
                    if (stops > 0) parts.Add(stops + (stops == 1 ? " stop" : " stops"));
                    if (targets > 0) parts.Add(targets + (targets == 1 ? " target" : " targets"));
                    display.Banners.Add(new PositionBanner
                    {
                        Text = shown != null ? "Closed"
                            : (parts.Count > 0 ? string.Join(", ", parts) : "Money Machine"),
                        Closed = shown != null,
                        Account = label,
                        AccountId = shown == null ? other : shown.Account,
                        Inactive = true,
                        Tip = banner,
                    });
                }
            }
        }
    }
}
