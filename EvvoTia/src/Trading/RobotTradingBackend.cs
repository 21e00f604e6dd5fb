using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.TradeTicket;

namespace EvvoTia
{
    /// <summary>
    /// The trade ticket's back end over Brokerage Plus: the accounts of its brokers, their
    /// positions and working orders as the Robot keeps them, the quotes its brokers tick, and
    /// orders placed through the Robot's order entry and cancelled through their broker. The
    /// Robot makes one as it starts and sets it as TradingBackend.Current.
    /// </summary>
    public class RobotTradingBackend : ITradingBackend
    {
        private readonly Robot _robot;

        public event Action Changed;

        public RobotTradingBackend(Robot robot)
        {
            _robot = robot;
            // The Robot handles each broker event first (it wired the brokers as it loaded them),
            // so its lists are current when the ticket re-reads them.
            foreach (IBroker broker in robot.Brokers)
            {
                broker.Connected += b => Raise();
                broker.Disconnected += b => Raise();
                broker.AccountReceived += (b, account) => Raise();
                broker.OrderCreated += (b, order) => Raise();
                broker.OrderUpdated += (b, order) => Raise();
                broker.PositionUpdated += (b, position) => Raise();
            }
        }

        private void Raise()
        {
            Changed?.Invoke();
        }

        /// <summary>
        /// An account's key is its UserAccountId, the number the charts and the Money Machine name
        /// it by.
        /// </summary>
        private static string Key(Account account)
        {
            return account.UserAccountId.ToString(CultureInfo.InvariantCulture);
        }

        private Account AccountOf(string accountKey)
        {
            return _robot.Accounts.FirstOrDefault(a => a.Broker != null && Key(a) == accountKey);
        }

        /// <summary>
        /// Sim accounts are the simulated trading broker's and those of a broker's paper
        /// environment, whose internal code ends in "S" (QuadaRo's TSS, Alpaca's APS; their live
        /// ones end in "L"); any other is live.
        /// </summary>
        public IReadOnlyList<TicketAccount> Accounts
        {
            get
            {
                return _robot.Accounts.Where(a => a.Broker != null).Select(a => new TicketAccount
                {
                    Key = Key(a),
                    Name = a.PrivacyName,
                    IsSim = a.Broker.InternalCode() == PaperManager.INTERNAL_CODE || (a.Broker.HasPaperTrading() && a.Broker.InternalCode().EndsWith("S")),
                    Connected = a.Broker.IsConnected()
                }).ToList();
            }
        }

        /// <summary>
        /// Brokerage Plus keeps no default account; the ticket then takes the first connected one.
        /// </summary>
        public string DefaultAccountKey
        {
            get { return null; }
        }

        /// <summary>
        /// The quote the Robot keeps for the symbol, sent again on each price its brokers tick for
        /// it; the connected brokers are asked for the symbol's market feed.
        /// </summary>
        public IDisposable SubscribeQuote(string symbol, Action<TicketQuote> onQuote)
        {
            Instrument instrument = _robot.GetInstrument(symbol, "STK");
            PriceTickHandler tick = (price, priceType, tickSymbol, secType) =>
            {
                if (tickSymbol == symbol && secType == instrument.SecType)
                    onQuote(QuoteOf(instrument));
            };
            List<IBroker> brokers = _robot.Brokers.ToList();
            foreach (IBroker broker in brokers)
            {
                broker.PriceTick += tick;
                if (broker.IsConnected())
                    broker.StartMarketFeed(instrument);
            }
            if (instrument.Last > 0 || instrument.Bid > 0 || instrument.Ask > 0)
                onQuote(QuoteOf(instrument));
            return new Subscription(() =>
            {
                foreach (IBroker broker in brokers)
                    broker.PriceTick -= tick;
            });
        }

        private static TicketQuote QuoteOf(Instrument instrument)
        {
            return new TicketQuote { Bid = instrument.Bid, Ask = instrument.Ask, Last = instrument.Last, PreviousClose = instrument.YesterdayClose };
        }

        public TicketPosition GetPosition(string symbol, string accountKey)
        {
            Position position = Robot.SharedPositions.FirstOrDefault(p => p.Symbol == symbol && p.Account != null && Key(p.Account) == accountKey && p.Shares != 0);
            if (position == null)
                return null;
            return new TicketPosition
            {
                Symbol = symbol,
                AccountKey = accountKey,
                Shares = position.Shares,
                AverageCost = position.AverageCost,
                TodayProfit = position.RealizedProfit + (position.UnrealizedProfit ?? 0)
            };
        }

        /// <summary>
        /// The open orders the Robot keeps for the symbol in the account. An exit order (one the
        /// broker says is no entry) is protective.
        /// </summary>
        public IReadOnlyList<TicketWorkingOrder> WorkingOrders(string symbol, string accountKey)
        {
            return Robot.SharedOrders.Where(o => o.Symbol == symbol && o.IsOpen && o.Account != null && Key(o.Account) == accountKey).Select(o => new TicketWorkingOrder
            {
                OrderId = IdOf(o),
                AccountKey = accountKey,
                Buy = o.Buy,
                Shares = o.Shares - o.FilledShares,
                LimitPrice = o.LimitPrice,
                StopPrice = o.StopPrice,
                IsProtective = o.IsEntryOrder == false,
                CanBulkCancel = true
            }).ToList();
        }

        private static string IdOf(TradeOrder order)
        {
            return order.OrderId ?? order.BrokerOrderId ?? order.LocalOrderId;
        }

        /// <summary>
        /// Sends the order through the Robot's order entry, as a chart's order is sent, without
        /// its confirmation (the ticket asked already). The Robot's order maximums apply.
        /// </summary>
        public TicketSendResult Send(TicketOrderRequest request)
        {
            Account account = AccountOf(request.AccountKey);
            if (account == null || !account.Broker.IsConnected())
                return TicketSendResult.Refused("The account is not connected");
            decimal price = request.LimitPrice ?? _robot.GetInstrument(request.Symbol, "STK").Last;
            string reason;
            if (!Robot.ValidateOrderMaximums(price * request.Shares, request.Shares, out reason))
                return TicketSendResult.Refused(reason);
            _robot.orderEntry_TradeSubmitted2(new OrderEntryModel
            {
                Symbol = request.Symbol,
                Buy = request.Buy,
                OrderAccount = account,
                TradeType = request.Kind == TicketOrderKind.Market ? TradeType.Market : TradeType.Limit,
                Shares = request.Shares,
                Price = request.Kind == TicketOrderKind.Limit ? request.LimitPrice : null,
                TimeInForce = request.TimeInForce,
                FillPrePostMarket = request.PrePost,
                TradeOrderSource = request.Source ?? TradeOrderSource.order_entry,
                AutoSend = true
            });
            return TicketSendResult.Ok("Sent " + TicketOrderPlanner.SentText(request, account.PrivacyName));
        }

        public void Cancel(IEnumerable<string> orderIds)
        {
            foreach (string id in orderIds)
            {
                TradeOrder order = Robot.SharedOrders.FirstOrDefault(o => o.IsOpen && o.Broker != null && (o.OrderId == id || o.BrokerOrderId == id || o.LocalOrderId == id));
                if (order != null)
                    order.Broker.CancelOrder(order, TradeOrderSource.manual);
            }
        }

        private sealed class Subscription : IDisposable
        {
            private Action _end;

            public Subscription(Action end)
            {
                _end = end;
            }

            public void Dispose()
            {
                _end?.Invoke();
                _end = null;
            }
        }
    }
}
