using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.TradeTicket
{
    // Stateless math for the order ticket: the little $ handed to a share field, and assembling the chips
    // and price presets into one verifiable order. The UI holds no opinion; this does, and says no before
    // anything reaches a broker.

    /// The caller's chips and price choice, frozen at the moment to plan. Value object, no UI types.
    public sealed class TicketChoice
    {
        public string Symbol { get; set; }
        public TicketOrderKind Kind { get; set; } = TicketOrderKind.Limit;
        public TicketPricePreset Preset { get; set; }
        public decimal? TypedPrice { get; set; }
        public decimal Quantity { get; set; } = 100;
        public bool SizeInDollars { get; set; }
        public string AccountKey { get; set; }
        public TicketTif Tif { get; set; }
        public TradeOrderSource? Source { get; set; }
    }

    /// A ticket assembled from a caller's chips, with the sentence that explains why it cannot go yet.
    public sealed class TicketPlan
    {
        public TicketOrderRequest Request { get; set; }     // null while `Problem` is showing
        public string Problem { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public bool CanSend => Request != null;
    }

    public static class TicketOrderPlanner
    {
        /// Price places for a quote: four at or below $5, two otherwise.
        public static int Decimals(decimal last) => last > 0 && last <= FourDecimalAtOrBelow ? 4 : 2;

        public const decimal FourDecimalAtOrBelow = 5m;

        /// Which side, kind, and anchor a quick-action button means, with no quote in hand.
        public static (bool Buy, TicketOrderKind Kind, TicketPricePreset Preset) Describe(TicketQuickAction action)
        {
            switch (action)
            {
                case TicketQuickAction.SellBid:  return (false, TicketOrderKind.Limit,  TicketPricePreset.Bid);
                case TicketQuickAction.BuyAsk:   return (true,  TicketOrderKind.Limit,  TicketPricePreset.Ask);
                case TicketQuickAction.JoinBid:  return (true,  TicketOrderKind.Limit,  TicketPricePreset.Bid);
                case TicketQuickAction.JoinAsk:  return (false, TicketOrderKind.Limit,  TicketPricePreset.Ask);
                case TicketQuickAction.SellMarket: return (false, TicketOrderKind.Market, TicketPricePreset.Bid);
                // Every action not listed above, including future members, is read as a market
                // buy.
                default:                         return (true,  TicketOrderKind.Market, TicketPricePreset.Ask);
            }
        }

        /// What a preset reads as off the quote, or the typed number for `Typed`; null when the quote
        /// has nothing to offer the side it asked for, which is what disables that chip. `Mid` needs
        /// both bid and ask and is rounded to the places `Decimals` gives for the last (or bid) price.
        public static decimal? PriceFor(TicketPricePreset preset, TicketQuote quote, decimal? typed)
        {
            // A typed price of zero, a negative price or no price reads as no price, which blocks
            // a limit order with "Enter a limit price".
            if (preset == TicketPricePreset.Typed) return typed is > 0 ? typed : null;
            if (quote == null) return null;
            switch (preset)
            {
                case TicketPricePreset.Bid: return quote.Bid > 0 ? quote.Bid : (decimal?)null;
                case TicketPricePreset.Ask: return quote.Ask > 0 ? quote.Ask : (decimal?)null;
                case TicketPricePreset.Last: return quote.Last > 0 ? quote.Last : (decimal?)null;
                default:
                    return quote.HasBidAsk
                        ? Math.Round((quote.Bid + quote.Ask) / 2m, Decimals(quote.Last > 0 ? quote.Last : quote.Bid), MidpointRounding.AwayFromZero)
                        : (decimal?)null;
            }
        }

        /// The number that goes with `quantity`: shares pass through, and dollars of `last` buy what
        /// they buy, the share count floored to whole shares; null when a dollar amount buys no
        /// last-priced share yet.
        public static decimal? SharesFor(decimal quantity, bool inDollars, TicketQuote quote)
        {
            if (quantity <= 0) return null;
            if (!inDollars) return quantity;
            decimal last = quote?.Last ?? 0m;
            if (last <= 0) return null;
            // The cast drops any cents, so 250.75 is sized as 250 dollars. A decimal beyond the
            // int range throws OverflowException here.
            int whole = (int)quantity;
            // A dollar amount of 1 yields no share count.
            if (whole == 1) return null;
            // Dividing whole dollars by the last price and flooring means the order never costs
            // more than the amount typed at that price. For example, $1,000 at 37.50 gives 26.67,
            // which becomes 26 shares.
            decimal shares = Math.Floor(whole / last);
            return shares > 0 ? shares : (decimal?)null;
        }

        /// Shares the ½ and All chips take off a position: none when there is nothing to cover, else a
        /// whole positive share count, half of it floored so "½" never launches more than exists.
        public static decimal? SharesOfPosition(TicketPosition position, bool half)
        {
            // Short positions are negative, so the absolute value sizes both sides.
            if (position == null || position.Shares == 0) return null;
            decimal abs = Math.Abs(position.Shares);
            // Halving an odd count floors it, so 3 gives 1. A single share halves to 0, and the
            // chip then gets null.
            decimal size = half ? Math.Floor(abs / 2m) : abs;
            return size > 0 ? size : (decimal?)null;
        }

        /// The label the ½ and All chips show once a position is loaded: "½ 1,500", "All 12.3K".
        public static string PositionChipLabel(bool half, decimal? shares)
        {
            string word = half ? "½" : "All";
            if (shares == null || shares.Value <= 0) return word;
            decimal value = shares.Value;
            string count;
            if (value >= 10000)
            {
                // One fraction digit, rounded down.
                decimal rounded = Math.Floor(value / 100m) / 10m;
                count = rounded.ToString("0.#", CultureInfo.InvariantCulture) + "K";
            }
            else
            {
                // Whole counts get thousands separators. Fractional counts show up to four places.
                count = value.ToString(value == Math.Floor(value) ? "N0" : "#,##0.####", CultureInfo.InvariantCulture);
            }
            return word + " " + count;
        }

        /// The base time-in-force word for a starting choice: `GTC` when the choice is a
        /// GTC base, else `DAY` (regular hours); PRE/POST rides separately in the extended toggle.
        public static string BaseTif(TicketTif tif)
            => tif == TicketTif.Gtc || tif == TicketTif.GtcPrePost ? "GTC" : "DAY";

        /// Whether the picked choice wants extended hours, so the extended pill can start toggled on.
        public static bool WantsPrePost(TicketTif tif) => tif == TicketTif.DayPrePost || tif == TicketTif.GtcPrePost;

        /// The caller's chips in force at this moment: the kind and price choice come from the choice
        /// itself, the side from the caller.
        public static TicketPlan Plan(TicketChoice choice, bool buy, TicketQuote quote)
            => Plan(choice, buy, choice?.Kind ?? TicketOrderKind.Limit, choice?.Preset ?? TicketPricePreset.Bid, quote);

        /// The same maker expressed as its quick action: the action's side, kind, and anchor override
        /// whatever the chips last chose.
        public static TicketPlan Plan(TicketChoice choice, TicketQuickAction action, TicketQuote quote)
        {
            var (buy, kind, preset) = Describe(action);
            return Plan(choice, buy, kind, preset, quote);
        }

        private static TicketPlan Plan(TicketChoice choice, bool buy, TicketOrderKind kind, TicketPricePreset preset, TicketQuote quote)
        {
            var plan = new TicketPlan();
            string symbol = (choice?.Symbol ?? "").Trim().ToUpperInvariant();
            decimal? shares = choice == null ? null : SharesFor(choice.Quantity, choice.SizeInDollars, quote);
            // A market order carries no price, so LimitPrice stays null and the price check below
            // is skipped.
            decimal? price = kind == TicketOrderKind.Limit ? PriceFor(preset, quote, choice?.TypedPrice) : null;
            // Without a last price, the limit price chooses the places. With neither, 0 falls to
            // two places.
            int decimals = Decimals(quote?.Last ?? price ?? 0);
            plan.Title = (buy ? "Buy " : "Sell ") + (shares != null ? shares.Value.ToString("N0", CultureInfo.InvariantCulture) + " " : "") + symbol;
            // This reference price only feeds the dollar value in Detail. For a market order it is
            // the ask for a buy and the bid for a sell, falling back to last. A limit order uses
            // its own price.
            decimal? reference = kind == TicketOrderKind.Limit ? price
                : (quote == null ? null
                    : buy ? (quote.Ask > 0 ? quote.Ask : (quote.Last > 0 ? quote.Last : (decimal?)null))
                          : (quote.Bid > 0 ? quote.Bid : (quote.Last > 0 ? quote.Last : (decimal?)null)));
            string value = shares != null && reference != null ? " · $" + Math.Round(shares.Value * reference.Value).ToString("N0", CultureInfo.InvariantCulture) : "";
            plan.Detail = (kind == TicketOrderKind.Limit ? "Limit " + (price != null ? price.Value.ToString("N" + decimals, CultureInfo.InvariantCulture) : "-")
                                                         : "Market") + value;
            // The checks run in this order and the first failure becomes the only Problem. Title
            // and Detail are already filled, so a blocked plan still shows what it would send.
            // Symbol is checked first so the quote message can name it.
            if (symbol.Length == 0) { plan.Problem = "Enter a symbol"; return plan; }
            if (kind == TicketOrderKind.Limit && price == null) { plan.Problem = preset == TicketPricePreset.Typed ? "Enter a limit price" : "No live quote yet for " + symbol; return plan; }
            if (shares == null) { plan.Problem = "Enter a valid quantity"; return plan; }
            // Choice cannot be null here, because a null choice leaves shares null and returns at
            // the previous check.
            if (string.IsNullOrEmpty(choice.AccountKey)) { plan.Problem = "Select an account"; return plan; }

            plan.Request = new TicketOrderRequest
            {
                Symbol = symbol, Buy = buy, Kind = kind,
                LimitPrice = price, Shares = shares.Value, AccountKey = choice.AccountKey,
                TimeInForce = BaseTif(choice.Tif), PrePost = WantsPrePost(choice.Tif) && kind == TicketOrderKind.Limit,
                Source = choice.Source
            };
            return plan;
        }

        /// The confirmation sentence: what is about to leave and where.
        public static string SentText(TicketOrderRequest request, string accountName)
            => request == null ? ""
                : (request.Buy ? "Buy " : "Sell ") + request.Shares.ToString("N0", CultureInfo.InvariantCulture) + " " + request.Symbol + " " +
                  (request.Kind == TicketOrderKind.Limit && request.LimitPrice != null ? "@ " + request.LimitPrice.Value.ToString("N" + Decimals(request.LimitPrice.Value), CultureInfo.InvariantCulture) : "MKT") +
                  " → " + accountName;
    }

    /// The confirmation preference: off by default, so orders wait for an explicit confirm.
    public static class TicketPreferences
    {
        private static bool _autoSend;
        public static bool AutoSend
        {
            get => _autoSend;
            // Changed fires only when the value actually flips. Setting the same value again
            // raises nothing.
            set { if (_autoSend == value) return; _autoSend = value; Changed?.Invoke(); }
        }

        public static event Action Changed;
    }

    /// Remembers which live accounts have been confirmed once; simulated accounts never need it.
    /// `Shared` is the common gate instance.
    public sealed class LiveConfirmGate
    {
        public static LiveConfirmGate Shared { get; } = new LiveConfirmGate();

        private readonly HashSet<string> _confirmed = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// A null account never needs confirming. A null key is looked up as "", which Confirmed
        /// never stores, so such a live account always needs confirming.
        /// </summary>
        public bool NeedsConfirm(TicketAccount account) => account is { IsSim: false } && !_confirmed.Contains(account.Key ?? "");
        public void Confirmed(TicketAccount account) => Confirmed(account?.Key);
        /// <summary>
        /// Empty or null keys are ignored, so a keyless account cannot be marked confirmed.
        /// </summary>
        public void Confirmed(string key) { if (!string.IsNullOrEmpty(key)) _confirmed.Add(key); }
    }
}
