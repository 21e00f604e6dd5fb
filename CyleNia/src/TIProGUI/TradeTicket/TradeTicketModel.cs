using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.TradeTicket
{
    /// <summary>
    /// The ticket's whole state and all of its decisions, with no Windows in it.
    /// </summary>
    public sealed class TradeTicketModel : IDisposable
    {
        public const int PrintsKept = 200;

        private readonly ITradingBackend _backend;
        private readonly LiveConfirmGate _gate;
        private readonly bool _simFirst;
        private readonly TicketChoice _choice = new TicketChoice();
        // Guards the quote, the plans and the limit row's price, which the feed thread and the UI thread both set.
        private readonly object _sync = new object();
        private IDisposable _quoteSubscription;
        private (DateTime, int, decimal)? _printKey;
        private bool _sizeStacking;
        private bool _pendingCancelIsSingle;
        private string _pendingCancelSaid;
        private decimal _pendingCancelProtectedShares;
        private string _pendingCancelPlain;
        // The account the deferred question was for, taken when the order was held.
        private string _pendingAccountKey;

        public IReadOnlyList<TicketPrint> Prints { get; private set; } = Array.Empty<TicketPrint>();

        public IReadOnlyList<TicketAccount> Accounts { get; private set; } = Array.Empty<TicketAccount>();

        public TicketHolding Holding { get; private set; } = TicketHolding.Empty;

        public string Status { get; private set; } = "";

        private List<string> _pendingCancelIds = new List<string>();

        // The limit row's side; it opens on buy.
        public bool LimitRowBuy { get; private set; } = true;

        /// <param name="simFirst">
        /// Open on a sim account whenever one is connected, instead of the broker's default account.
        /// </param>
        public TradeTicketModel(ITradingBackend backend, LiveConfirmGate gate = null, bool simFirst = false)
        {
            _backend = backend;
            _gate = gate ?? LiveConfirmGate.Shared;
            _simFirst = simFirst;
            if (_backend != null)
                _backend.Changed += Backend_Changed;

            // With simFirst the key starts empty so that Refresh picks a connected sim account
            // through StartingAccount.
            _choice.AccountKey = simFirst ? null : _backend?.DefaultAccountKey;
            // Refresh fills Accounts, settles the account and builds the first buy and sell plans,
            // so the ticket is usable before any event arrives.
            Refresh();
        }

        /// <summary>
        /// Which account a ticket should show when it is not waiting on a choice.
        /// </summary>
        /// <remarks>
        /// With <paramref name="simFirst"/> a connected sim account wins; otherwise the default account when it is
        /// listed, else the first connected one.
        /// </remarks>
        public static string StartingAccount(IReadOnlyList<TicketAccount> accounts, string defaultKey, bool simFirst)
        {
            if (accounts == null || accounts.Count == 0)
                return null;

            if (simFirst)
            {
                var sim = accounts.FirstOrDefault(a => a.IsSim && a.Connected);
                if (sim != null)
                    return sim.Key;
            }

            if (!string.IsNullOrEmpty(defaultKey) && accounts.Any(a => a.Key == defaultKey))
                return defaultKey;

            // Null when no account is connected, even if accounts are listed.
            return accounts.FirstOrDefault(a => a.Connected)?.Key;
        }

        /// <summary>
        /// Any change, including a fast quote.
        /// </summary>
        public event Action Changed;

        public TicketMode Mode { get; private set; }

        public string Symbol => _choice.Symbol ?? "";

        public TicketQuote Quote { get; private set; }

        /// <summary>
        /// How many trades the feed has reported for the current symbol; changes even when the price does not.
        /// </summary>
        public int PrintCount { get; private set; }

        /// <summary>
        /// Which side of the quote the latest print traded at, worked out when it was recorded because the quote
        /// may move before the next print arrives.
        /// </summary>
        public TicketPrintSide LastPrintSide { get; private set; }

        public TicketOrderKind Kind => _choice.Kind;
        public TicketPricePreset Preset => _choice.Preset;
        public decimal? TypedPrice => _choice.TypedPrice;
        public decimal Quantity => _choice.Quantity;
        public bool SizeInDollars => _choice.SizeInDollars;
        public TicketTif Tif => _choice.Tif;
        public string AccountKey => _choice.AccountKey;

        public TicketAccount Account => Accounts.FirstOrDefault(a => a.Key == _choice.AccountKey);

        public TicketPosition Position => Holding.Position;
        public IReadOnlyList<TicketWorkingOrder> Working => Holding.Working;

        public TicketPlan BuyPlan { get; private set; }
        public TicketPlan SellPlan { get; private set; }

        /// <summary>
        /// The plan for one of the quick row's actions on the current choice.
        /// </summary>
        public TicketPlan QuickPlan(TicketQuickAction action)
            => TicketOrderPlanner.Plan(_choice, action, Quote);

        /// <summary>
        /// The price the limit currently is, including what Bid/Ask/Last resolve to right now.
        /// </summary>
        public decimal? LimitPrice => TicketOrderPlanner.PriceFor(_choice.Preset, Quote, _choice.TypedPrice);

        public int Decimals => TicketOrderPlanner.Decimals(Quote?.Last ?? 0);

        public bool StatusIsProblem { get; private set; }

        /// <summary>
        /// The order the ticket is waiting on the operator about before sending it.
        /// </summary>
        /// <remarks>
        /// Used only when <see cref="TicketPreferences.AutoSend"/> is off, or when <see cref="LiveConfirmGate"/>
        /// asks for a confirmation on the selected account.
        /// </remarks>
        public TicketPlan PendingConfirm { get; private set; }

        /// <summary>
        /// The quote's spread multiplied by the order's share count.
        /// </summary>
        /// <remarks>
        /// Null when either is unknown, rather than a figure that reads as nothing at risk.
        /// </remarks>
        public decimal? SpreadValue
        {
            get
            {
                decimal? shares = TicketOrderPlanner.SharesFor(_choice.Quantity, _choice.SizeInDollars, Quote);
                decimal? spread = Quote?.Spread;
                // For example a 0.02 spread on 500 shares gives 10.
                return spread.HasValue && shares.HasValue ? spread.Value * shares.Value : (decimal?)null;
            }
        }

        public void SetMode(TicketMode mode)
        {
            if (Mode == mode)
                return;
            Mode = mode;
            // A question asked under the old mode no longer matches what is shown, so it is
            // dropped.
            DropPending();
            Raise();
        }

        public void SetSymbol(string symbol)
        {
            // Symbols are compared trimmed and upper-cased, so " aapl" and "AAPL" are the same
            // choice and re-entering it keeps the quote subscription.
            symbol = (symbol ?? "").Trim().ToUpperInvariant();
            if (symbol == Symbol)
                return;

            _choice.Symbol = symbol;
            // A typed price belongs to the old symbol; the Typed preset falls back to Bid so the
            // new symbol is priced from its own quote.
            _choice.TypedPrice = null;
            _sizeStacking = false;
            if (_choice.Preset == TicketPricePreset.Typed)
                _choice.Preset = TicketPricePreset.Bid;
            LimitRowPrice = null;

            Quote = null;
            _printKey = null;
            LastPrintSide = TicketPrintSide.None;
            Prints = Array.Empty<TicketPrint>();
            // The old subscription is disposed before the new one is made so no quote for the
            // previous symbol can reach OnQuote afterwards.
            _quoteSubscription?.Dispose();
            // An empty symbol or a missing backend leaves the ticket with no subscription and no
            // quote.
            _quoteSubscription = symbol.Length == 0 || _backend == null
                ? null
                : _backend.SubscribeQuote(symbol, OnQuote);

            Status = "";
            DropPending();
            Refresh();
        }

        private void OnQuote(TicketQuote quote)
        {
            lock (_sync)
            {
                TicketQuote before = Quote;
                // NotePrint runs before Quote is replaced because it needs the previous quote to place
                // the new trade against the bid and ask.
                NotePrint(before, quote);
                Quote = quote;

                // A limit row opened before any quote arrived is seeded from the first quote with a
                // last price; a price the user typed is left alone.
                if (LimitRowOpen && !LimitRowPrice.HasValue)
                    LimitRowPrice = SeedPrice();

                Recompute();
            }
            Raise();
        }

        /// <summary>
        /// Notices a new trade in the quote and keeps a bounded history of them, newest first.
        /// </summary>
        /// <remarks>
        /// The feed resends the same figures after most updates, so a print is recorded only when its time, size,
        /// or price differs from the last one seen; the first one seen for a symbol only sets that baseline. The
        /// side is worked out against the quote before the trade, or this one when that had no bid and ask.
        /// </remarks>
        private void NotePrint(TicketQuote before, TicketQuote quote)
        {
            if (quote == null || quote.TradeTime == null || quote.Last <= 0)
                return;

            (DateTime, int, decimal) key = (quote.TradeTime.Value, quote.TradeSize, quote.Last);
            // The first trade seen after a symbol change only sets the baseline (_printKey is null
            // then), so a resent last trade is never counted as a new print.
            bool isNew = _printKey.HasValue && !_printKey.Value.Equals(key);
            _printKey = key;
            if (!isNew)
                return;

            // The side is judged against the quote that stood before the trade; this quote is used
            // only when the earlier one had no bid and ask.
            TicketQuote at = before != null && before.HasBidAsk ? before : quote;
            LastPrintSide = TicketQuote.SideOf(quote.Last, at.Bid, at.Ask);
            PrintCount++;

            IReadOnlyList<TicketPrint> older = Prints;
            // Keeps at most PrintsKept entries, newest at index 0: with 200 already held, 199 are
            // carried over and the new print goes in front.
            int keep = Math.Min(older.Count, PrintsKept - 1);
            var next = new TicketPrint[keep + 1];
            next[0] = new TicketPrint { Time = quote.TradeTime.Value, Price = quote.Last, Size = quote.TradeSize, Side = LastPrintSide };
            for (int i = 0; i < keep; i++)
                next[i + 1] = older[i];
            // A new array is assigned rather than the old one changed, so a reader holding the
            // previous Prints never sees it shift under it.
            Prints = next;
        }

        public void SetKind(TicketOrderKind kind)
        {
            _choice.Kind = kind;
            Changed_();
        }

        /// <summary>
        /// A bid/ask tile's tap: prepares a limit at that side's price.
        /// </summary>
        /// <remarks>
        /// It prices the order, it does not send it. The limit row takes that side's price when the quote has one.
        /// </remarks>
        public void PickQuoteSide(bool bid)
        {
            _choice.Kind = TicketOrderKind.Limit;
            _choice.Preset = bid ? TicketPricePreset.Bid : TicketPricePreset.Ask;
            _choice.TypedPrice = null;
            // A side with no positive price leaves LimitRowPrice as it was rather than clearing
            // it.
            decimal? price = Quote == null ? (decimal?)null
                : bid ? (Quote.Bid > 0 ? Quote.Bid : (decimal?)null)
                : (Quote.Ask > 0 ? Quote.Ask : (decimal?)null);
            if (price.HasValue)
                lock (_sync)
                    LimitRowPrice = price;
            Changed_();
        }

        public void SetPreset(TicketPricePreset preset)
        {
            _choice.Preset = preset;
            if (preset != TicketPricePreset.Typed)
                _choice.TypedPrice = null;
            Changed_();
        }

        public void SetTypedPrice(decimal? price)
        {
            // Zero, a negative price or null all store no typed price, while the preset still
            // becomes Typed.
            _choice.TypedPrice = price > 0 ? price : null;
            _choice.Preset = TicketPricePreset.Typed;
            Changed_();
        }

        public void Step(int ticks)
        {
            decimal? current = LimitPrice;
            if (current == null)
                return;
            // The tick is 0.0001 when four decimals are shown, else 0.01; for example 10.05
            // stepped by -3 gives 10.02.
            decimal tick = Decimals == 4 ? 0.0001m : 0.01m;
            // The result never goes below one tick, so stepping down cannot reach zero or a
            // negative price.
            SetTypedPrice(Math.Max(tick, current.Value + ticks * tick));
        }

        public void SetQuantity(decimal quantity)
        {
            // Negative sizes are stored as zero.
            _choice.Quantity = Math.Max(0m, quantity);
            _sizeStacking = false;
            Changed_();
        }

        public void SetSizeInDollars(bool dollars)
        {
            _choice.SizeInDollars = dollars;
            _sizeStacking = false;
            Changed_();
        }

        /// <summary>
        /// A size chip's tap: sets the size in shares, and adds the chip's shares again on each further tap.
        /// </summary>
        /// <remarks>
        /// The stack is dropped by any other size change and by the Shares/Dollars switch. It is stored on the
        /// model rather than passed in, so the UI only forwards the click.
        /// </remarks>
        public void PressSizeChip(decimal shares)
        {
            // A zero or negative chip does nothing, and any stack in progress is kept.
            if (shares <= 0)
                return;
            // A stack built while sizing in dollars is not added to; the chip restarts the size in
            // shares.
            bool stacking = _sizeStacking && !_choice.SizeInDollars;
            _choice.SizeInDollars = false;
            _choice.Quantity = stacking ? _choice.Quantity + shares : shares;
            _sizeStacking = true;
            Changed_();
        }

        /// <summary>
        /// Whether the size is currently counting up on repeated chip taps.
        /// </summary>
        public bool SizeStacking => _sizeStacking;

        /// <summary>
        /// Sizes an exit order from the open position; <paramref name="half"/> halves it.
        /// </summary>
        /// <remarks>
        /// The size is set in shares and replaces any stacked chip size.
        /// </remarks>
        public void SizeFromPosition(bool half)
        {
            decimal? shares = TicketOrderPlanner.SharesOfPosition(Position, half);
            // Null means there is no position to size from, and the current size stays.
            if (shares == null)
                return;
            _choice.SizeInDollars = false;
            _choice.Quantity = shares.Value;
            _sizeStacking = false;
            Changed_();
        }

        public void SetAccount(string key)
        {
            _choice.AccountKey = key;
            // A question asked for one account must not be answered under another, so it is
            // dropped before the account changes.
            DropPending();
            Refresh();
        }

        public void SetTif(TicketTif tif)
        {
            _choice.Tif = tif;
            Changed_();
        }

        public void SetSource(TradeOrderSource? source)
        {
            _choice.Source = source;
            Changed_();
        }

        public void Send(bool buy) => Submit(buy ? BuyPlan : SellPlan);

        /// <summary>
        /// Submits one of the quick row's actions: a target, a quick sell, a GTC limit, or a target/stop pair.
        /// </summary>
        /// <remarks>
        /// Reached as if the row's button had been pressed, on the ticket's current symbol, size, and account. An
        /// action that cannot be priced comes back with its problem on the plan and is reported rather than sent.
        /// </remarks>
        public void SendQuick(TicketQuickAction action) => Submit(QuickPlan(action));

        /// <summary>
        /// Whether a choice is sent the moment it is made.
        /// </summary>
        /// <remarks>
        /// When off, every order is held for a second confirmation before anything is sent.
        /// </remarks>
        public bool AutoSend => TicketPreferences.AutoSend;

        public void SetAutoSend(bool on)
        {
            if (TicketPreferences.AutoSend == on)
                return;
            TicketPreferences.AutoSend = on;
            Raise();
        }

        private void Submit(TicketPlan plan)
        {
            if (plan == null)
                return;
            if (!plan.CanSend)
            {
                Say(plan.Problem, problem: true);
                return;
            }

            // Held for a second confirmation when orders are not sent at once, or when the account asks for one.
            if (!TicketPreferences.AutoSend || _gate.NeedsConfirm(Account))
            {
                PendingConfirm = plan;
                _pendingAccountKey = Account?.Key;
                Raise();
                return;
            }
            Deliver(plan);
        }

        public void ConfirmPending()
        {
            TicketPlan plan = PendingConfirm;
            // Cleared before sending so a second answer, or a change raised during Deliver, cannot
            // send the same plan twice.
            PendingConfirm = null;
            if (plan == null)
                return;
            // The answer applies to the account it was asked about.
            string askedFor = _pendingAccountKey;
            _pendingAccountKey = null;
            // The gate is told about the account the question was asked for, which may be null
            // when no account was selected.
            _gate.Confirmed(askedFor);
            Deliver(plan);
        }

        public void CancelPending()
        {
            // With nothing pending no change is raised.
            if (PendingConfirm == null && PendingCancelCount == 0)
                return;
            PendingConfirm = null;
            PendingCancelCount = 0;
            _pendingAccountKey = null;
            _pendingCancelIds = new List<string>();
            _pendingCancelIsSingle = false;
            _pendingCancelSaid = null;
            _pendingCancelPlain = null;
            _pendingCancelProtectedShares = 0m;
            Raise();
        }

        /// <summary>
        /// The question the confirm asks, built around the buttons that answer it.
        /// </summary>
        public string ConfirmQuestion
        {
            get
            {
                // A plain description set by PressCancel takes precedence over the protective-stop
                // wording set by CancelWorking.
                if (PendingCancelCount > 0 && _pendingCancelIsSingle && _pendingCancelPlain != null)
                    return $"Cancel {_pendingCancelPlain}" + (Account != null ? $" in {Account.Name}" : "") + "?";
                if (PendingCancelCount > 0 && _pendingCancelIsSingle)
                    return $"Cancel this order for {Symbol}? At this broker that also cancels " +
                        (_pendingCancelSaid ?? "its stop") + (_pendingCancelProtectedShares > 0
                            ? $", leaving {_pendingCancelProtectedShares:0.####} shares unprotected."
                            : ", leaving the position unprotected.");
                if (PendingCancelCount > 0)
                    return $"Cancel {PendingCancelCount} working " + (PendingCancelCount == 1 ? "order" : "orders") +
                        $" for {Symbol}?" + (Working.Count > PendingCancelCount ? " Any stop is kept." : "");
                if (PendingConfirm == null)
                    return null;
                bool live = Account != null && !Account.IsSim;
                // The "not asked again" line shows only when the question comes from the gate on a
                // live account; with AutoSend off it is never shown.
                bool offered = live && TicketPreferences.AutoSend && _gate.NeedsConfirm(Account);
                return (live ? $"LIVE account {Account.Name}. Send " : "Send ") + $"{PendingConfirm.Title} · {PendingConfirm.Detail}?" +
                    (offered ? " You will not be asked again this session." : "");
            }
        }

        private void Deliver(TicketPlan plan)
        {
            if (_backend == null)
            {
                Say("No broker connected", problem: true);
                return;
            }

            TicketSendResult result = _backend.Send(plan.Request);
            // A stacked chip size ends once an order is sent, so the next chip tap starts a new
            // size.
            if (result?.Sent == true)
                _sizeStacking = false;

            TicketOrderRequest request = plan.Request;
            // Only a sent limit with a price is recorded; that record is what Cancel X acts on
            // next instead of matching the work list.
            if (result?.Sent == true && request != null && request.Kind == TicketOrderKind.Limit && request.LimitPrice.HasValue)
            {
                LimitRowPrice = request.LimitPrice;
                LastLimitSent = new TicketSentLimit
                {
                    Symbol = request.Symbol,
                    AccountKey = request.AccountKey,
                    Buy = request.Buy,
                    Price = request.LimitPrice.Value,
                };
            }

            // A null result is reported as a problem with an empty message.
            Say(result?.Message ?? "", problem: result?.Sent != true);
            Refresh();
        }

        /// <summary>
        /// Cancels the one working order that uses <paramref name="orderId"/>, and any protective order that
        /// belongs to it with nothing left to protect.
        /// </summary>
        public void CancelWorking(string orderId)
        {
            if (string.IsNullOrEmpty(orderId))
                return;
            // An id not found in the work list is cancelled directly, without a question.
            TicketWorkingOrder taken = Working.FirstOrDefault(o => o != null && o.OrderId == orderId);

            // At a broker that cancels the exit together with its entry, cancelling this entry leaves the fill
            // unprotected, so the confirmation asks first and names the stop.
            if (taken != null && taken.CancelTakesProtective)
            {
                PendingConfirm = null;
                _pendingCancelIds = new List<string> { orderId };
                PendingCancelCount = 1;
                _pendingCancelIsSingle = true;
                _pendingCancelSaid = taken.ProtectiveSaid ?? "its stop";
                _pendingCancelPlain = null;
                _pendingCancelProtectedShares = taken.ProtectiveShares;
                Raise();
                return;
            }

            _backend?.Cancel(new[] { orderId });
            Refresh();
        }

        /// <summary>
        /// The working orders Cancel X offers to take: bulk-cancelable entries only, with no stop price and no
        /// protective order that would be cancelled with them.
        /// </summary>
        public IReadOnlyList<TicketWorkingOrder> CancelableWorking => CancelableIn(Holding);

        /// <summary>
        /// The same selection over a given holding. Leaves out an entry another order's stop depends on
        /// (<see cref="TicketWorkingOrder.CancelTakesProtective"/>), since cancelling it would drop that stop.
        /// </summary>
        public static IReadOnlyList<TicketWorkingOrder> CancelableIn(TicketHolding holding) => holding.Working
            .Where(o => o != null && o.CanBulkCancel && !o.IsProtective && o.StopPrice == null && !o.CancelTakesProtective)
            .ToList();

        /// <summary>
        /// The working orders Cancel X leaves in: entries whose protective order would be taken with them, so a
        /// bare-id cancel would drop the stop along with the entry.
        /// </summary>
        public IReadOnlyList<TicketWorkingOrder> LeftForTheirStops => Working
            .Where(o => o != null && o.CanBulkCancel && !o.IsProtective && o.CancelTakesProtective)
            .ToList();

        /// <summary>
        /// How many orders Cancel X would cancel once confirmed; zero while no question is pending.
        /// </summary>
        public int PendingCancelCount { get; private set; }

        /// <summary>
        /// Cancels every working order that does not protect the position.
        /// </summary>
        /// <remarks>
        /// Always asks first. Protective orders are left in place, since cancelling those as a group would leave
        /// the position unprotected.
        /// </remarks>
        public void CancelAllWorking()
        {
            // Orders with no id are skipped, since there is nothing to name at the broker.
            List<string> ids = CancelableWorking.Select(o => o.OrderId).Where(id => !string.IsNullOrEmpty(id)).ToList();
            if (ids.Count == 0)
            {
                // Entries whose stop would go with them were not listed.
                int left = LeftForTheirStops.Count;
                if (left > 0)
                    Say($"{left} " + (left == 1 ? "order is" : "orders are") +
                        " left: cancelling " + (left == 1 ? "it" : "them") + " would also cancel a stop. Use its own ✕.", problem: false);
                else if (Working.Count > 0)
                    Say("Only stops are working. Cancel a stop by its own ✕.", problem: false);
                return; // nothing cancelable: a click that cancels nothing is not worth a question
            }
            PendingConfirm = null;
            _pendingCancelIds = ids;
            PendingCancelCount = ids.Count;
            _pendingCancelIsSingle = false;
            _pendingCancelSaid = null;
            _pendingCancelPlain = null;
            _pendingCancelProtectedShares = 0m;
            Raise();
        }

        /// <summary>
        /// Answers whichever question is pending: a cancel first, else an order.
        /// </summary>
        public void AnswerPending()
        {
            if (PendingCancelCount > 0)
                ConfirmPendingCancel();
            else
                ConfirmPending();
        }

        public void ConfirmPendingCancel()
        {
            if (PendingCancelCount == 0)
                return;
            // Cleared first so a repeated answer finds nothing pending and returns.
            PendingCancelCount = 0;
            List<string> asked = _pendingCancelIds;
            _pendingCancelIds = new List<string>();

            // One order: cancel exactly the one chosen, and only if it is still there. The broker's own cancel
            // takes a protective order with it when the question said so (CancelWorking).
            if (_pendingCancelIsSingle)
            {
                _pendingCancelIsSingle = false;
                string said = _pendingCancelSaid;
                string plainSaid = _pendingCancelPlain;
                _pendingCancelSaid = null;
                _pendingCancelPlain = null;
                _pendingCancelProtectedShares = 0m;
                // The id is checked against the current work list, because the order may have
                // filled or been cancelled while the question was shown.
                List<string> single = asked.Where(id => Working.Any(o => o != null && o.OrderId == id)).ToList();
                if (single.Count == 0)
                {
                    Say("That order is no longer working.", problem: false);
                    Raise();
                    return;
                }
                _backend?.Cancel(single);
                Say(plainSaid != null ? $"Canceling {plainSaid}" : "Canceling the order and " + (said ?? "its stop"), problem: false);
                Refresh();
                return;
            }

            // Several orders: cancel those asked about that are still cancelable, never the ones left in because
            // their broker ties a stop to them.
            var still = new HashSet<string>(CancelableWorking.Select(o => o.OrderId).Where(id => !string.IsNullOrEmpty(id)), StringComparer.Ordinal);
            List<string> toCancel = asked.Where(id => still.Contains(id)).ToList();
            if (toCancel.Count == 0)
            {
                Say("Nothing left to cancel.", problem: false);
                Raise();
                return;
            }
            _backend?.Cancel(toCancel);
            Say($"Canceling {toCancel.Count} " + (toCancel.Count == 1 ? "order" : "orders") + ", keeping any stop", problem: false);
            Refresh();
        }

        /// <summary>
        /// Whether Cancel X acts on every cancelable working order rather than a single one.
        /// </summary>
        public bool CancelAllMode { get; private set; }

        /// <summary>
        /// The Cancel button's caption, which is the mode's sign.
        /// </summary>
        public string CancelLabel => !CancelAllMode ? "Cancel Order"
            : Symbol.Length > 0 ? $"Cancel All {Symbol}" : "Cancel All";

        public void SetCancelAllMode(bool all)
        {
            if (CancelAllMode == all)
                return;
            CancelAllMode = all;
            Raise();
        }

        /// <summary>
        /// The limit last sent, which Cancel X acts on next: the order behind it is recorded here rather than
        /// found again by matching the work list, which can pick the wrong order among several on the same symbol.
        /// Forgotten once the cancel pick finds it gone.
        /// </summary>
        public TicketSentLimit LastLimitSent { get; private set; }

        /// <summary>
        /// Cancel X's click, decided against the work list.
        /// </summary>
        /// <remarks>
        /// Cancel All mode cancels every cancelable working order. Otherwise one order for this symbol and account
        /// is picked; an entry whose stop would go with it is asked about first. When orders are sent at once the
        /// pick is cancelled at once; otherwise the click asks Yes/No first.
        /// </remarks>
        public void PressCancel()
        {
            if (CancelAllMode)
            {
                CancelAllWorking();
                return;
            }

            if (Symbol.Length == 0)
            {
                Say("Enter a symbol", problem: true);
                return;
            }
            if (Account == null)
            {
                Say("Select an account", problem: true);
                return;
            }

            // The pick is made against the current holding, this account and the last limit sent.
            TicketCancelPick pick = TicketCancelPick.For(Holding, AccountKey, LastLimitSent);
            // The last order was sent from another account; nothing is cancelled from the account
            // that is selected.
            if (pick.Elsewhere)
            {
                string where = Accounts.FirstOrDefault(a => a.Key == LastLimitSent?.AccountKey)?.Name ?? "another account";
                Say($"Your last {Symbol} order is in {where}, not {Account.Name}. " +
                    $"Switch to that account to cancel it. Nothing was canceled.", problem: true);
                return;
            }
            if (pick.ForgetLast)
                LastLimitSent = null; // just confirmed absent with nothing left; stop chasing it
            TicketWorkingOrder order = pick.Order;
            if (order == null)
            {
                Say(pick.Why, problem: false);
                return;
            }
            // An entry that takes its stop with it always goes through CancelWorking's question,
            // even when AutoSend is on.
            if (order.CancelTakesProtective)
            {
                CancelWorking(order.OrderId);
                return;
            }

            // Cancelled at once when orders are sent without a second look; otherwise asked about first.
            string plainSaid = TicketCancelPick.Words(order, Symbol);
            if (TicketPreferences.AutoSend)
            {
                _backend?.Cancel(new[] { order.OrderId });
                Say($"Canceling {plainSaid}", problem: false);
                Refresh();
                return;
            }
            // The question names the order, so the answer belongs to what was asked about rather than to a
            // re-read of the work list when the answer comes.
            PendingConfirm = null;
            _pendingAccountKey = null;
            _pendingCancelIds = new List<string> { order.OrderId };
            PendingCancelCount = 1;
            _pendingCancelIsSingle = true;
            _pendingCancelSaid = null;
            _pendingCancelPlain = plainSaid;
            _pendingCancelProtectedShares = 0m;
            Raise();
        }

        // The limit row: side, typed price, send.

        public bool LimitRowOpen { get; private set; }

        public decimal? LimitRowPrice { get; private set; }

        public void ToggleLimitRow()
        {
            // A price already in the field is kept when the row is closed and opened again.
            LimitRowOpen = !LimitRowOpen;
            // The field opens on the price the quote gives rather than empty.
            if (LimitRowOpen && !LimitRowPrice.HasValue)
                LimitRowPrice = SeedPrice();
            Raise();
        }

        public void SetLimitRowSide(bool buy)
        {
            if (LimitRowBuy == buy)
                return;
            LimitRowBuy = buy;
            DropPending();
            Raise();
        }

        public void SetLimitRowPrice(decimal? price)
        {
            // Zero, negative or null clears the price.
            lock (_sync)
                LimitRowPrice = price > 0 ? price : null;
            DropPending();
            Raise();
        }

        /// <summary>
        /// Arrows raise and lower the typed price one minimum move, re-opening from the quote when it is empty.
        /// </summary>
        public void StepLimitRow(int ticks)
        {
            // An empty field steps from the last trade price; with no quote either, nothing
            // changes.
            decimal? current = LimitRowPrice ?? SeedPrice();
            if (current == null)
                return;
            decimal tick = Decimals == 4 ? 0.0001m : 0.01m;
            SetLimitRowPrice(Math.Max(tick, current.Value + ticks * tick));
        }

        /// <summary>
        /// The limit row's order: a limit at the typed price, on the chosen side, using the ticket's own symbol,
        /// size, account, and TIF.
        /// </summary>
        public TicketPlan LimitRowPlan
        {
            get
            {
                // The limit row plans on a copy, so its typed price and Limit kind never overwrite
                // the main ticket's choice.
                TicketChoice choice = CopyOf(_choice);
                choice.Kind = TicketOrderKind.Limit;
                choice.Preset = TicketPricePreset.Typed;
                choice.TypedPrice = LimitRowPrice;
                return TicketOrderPlanner.Plan(choice, LimitRowBuy, Quote);
            }
        }

        public void SubmitLimitRow() => Submit(LimitRowPlan);

        /// <summary>
        /// The price the row opens on: the last trade price, when the quote has one.
        /// </summary>
        private decimal? SeedPrice()
        {
            if (Quote != null && Quote.Last > 0)
                return Quote.Last;
            return null;
        }

        private static TicketChoice CopyOf(TicketChoice c) => new TicketChoice
        {
            Symbol = c.Symbol,
            Kind = c.Kind,
            Preset = c.Preset,
            TypedPrice = c.TypedPrice,
            Quantity = c.Quantity,
            SizeInDollars = c.SizeInDollars,
            AccountKey = c.AccountKey,
            Tif = c.Tif,
            Source = c.Source,
        };

        private void Say(string text, bool problem)
        {
            Status = text ?? "";
            StatusIsProblem = problem;
            Raise();
        }

        private void Backend_Changed() => Refresh();

        /// <summary>
        /// Re-reads the broker.
        /// </summary>
        private void Refresh()
        {
            Accounts = _backend?.Accounts ?? Array.Empty<TicketAccount>();

            // The account is chosen again only when the current key is not among the listed
            // accounts; a valid choice stays.
            if (Account == null && Accounts.Count > 0)
                _choice.AccountKey = _simFirst
                    ? StartingAccount(Accounts, _backend.DefaultAccountKey, true)
                    : _backend.DefaultAccountKey ?? Accounts.FirstOrDefault(a => a.Connected)?.Key;

            // The holdings card and the working-orders box reflect the ticket's own symbol and account.
            string symbol = Symbol;
            string account = _choice.AccountKey;
            // With no symbol there is no position or work list; TicketHolding receives nulls.
            TicketPosition position = symbol.Length == 0 ? null : _backend?.GetPosition(symbol, account);
            IReadOnlyList<TicketWorkingOrder> working = symbol.Length == 0 ? null : _backend?.WorkingOrders(symbol, account);
            Holding = new TicketHolding(symbol, position, working);

            Recompute();
            Raise();
        }

        /// <summary>
        /// Drops a pending order or cancel question; called whenever a fresh choice is made.
        /// </summary>
        private void DropPending()
        {
            // Nothing pending means no fields are touched; callers raise Changed themselves.
            if (PendingConfirm == null && PendingCancelCount == 0)
                return;
            PendingConfirm = null;
            PendingCancelCount = 0;
            _pendingAccountKey = null;
            _pendingCancelIds = new List<string>();
            _pendingCancelIsSingle = false;
            _pendingCancelSaid = null;
            _pendingCancelPlain = null;
            _pendingCancelProtectedShares = 0m;
        }

        private void Changed_()
        {
            DropPending();
            Recompute();
            Raise();
        }

        private void Recompute()
        {
            lock (_sync)
            {
                BuyPlan = TicketOrderPlanner.Plan(_choice, buy: true, Quote);
                SellPlan = TicketOrderPlanner.Plan(_choice, buy: false, Quote);
            }
        }

        /// <summary>
        /// Changed is raised on the thread that made the change, which for OnQuote is the quote
        /// feed's thread.
        /// </summary>
        private void Raise() => Changed?.Invoke();

        public void Dispose()
        {
            // Disposing stops the quote subscription and the broker's Changed events, so the model
            // gets no further updates after this.
            _quoteSubscription?.Dispose();
            _quoteSubscription = null;
            if (_backend != null)
                _backend.Changed -= Backend_Changed;
        }
    }

    /// <summary>
    /// The limit last sent, kept so Cancel X can act on its working order: a copy of what was sent rather than a
    /// reference to the order at the broker.
    /// </summary>
    public sealed class TicketSentLimit
    {
        public string Symbol { get; set; }
        public string AccountKey { get; set; }
        public bool Buy { get; set; }
        public decimal Price { get; set; }
    }
}
