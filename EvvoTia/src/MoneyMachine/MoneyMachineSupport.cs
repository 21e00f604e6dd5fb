using System;
using System.Collections.Generic;
using System.Linq;
using DalneVia.Clients.MarketData;

namespace EvvoTia
{
    /// <summary>
    /// The live price of one symbol a Money Machine session holds: the session's symbol is
    /// subscribed at the market-data service under a source of its own while the feed runs
    /// (SymbolRequestToken is that source; null once stopped), and each trade updates LastPrice.
    /// </summary>
    public class SymbolTopListDataFeed
    {
        public string Symbol { get; private set; }
        public double LastPrice { get; private set; }
        public string SymbolRequestToken { get; private set; }
        public MoneyMachineSessionClass Session { get; private set; }

        public void StartTopListDataFeed(string symbol, double lastPrice, MoneyMachineSessionClass session)
        {
            Symbol = symbol;
            LastPrice = lastPrice;
            Session = session;
            SymbolRequestToken = "MoneyMachine-" + symbol + "-" + Guid.NewGuid().ToString("N");
            MarketDataClient client = MarketDataClient.Instance;
            if (client != null)
                client.SubscribeTradeQuote(SymbolRequestToken, symbol);
        }

        public void StopTopListDataFeed()
        {
            if (SymbolRequestToken == null)
                return;
            MarketDataClient client = MarketDataClient.Instance;
            if (client != null)
                client.UnsubscribeSource(SymbolRequestToken);
            SymbolRequestToken = null;
        }

        public void HandleOnTradeQuote(TradeQuote tradeQuote)
        {
            if (tradeQuote != null && tradeQuote.Symbol == Symbol && tradeQuote.TradePrice > 0)
                LastPrice = tradeQuote.TradePrice;
        }
    }

    /// <summary>
    /// A symbol a TradeWave session is entering, by its rank in the list.
    /// </summary>
    public class TradeWaveSymbolPosition
    {
        public string Symbol { get; set; }
        public int Rank { get; set; }
        public bool Entered { get; set; }
    }

    /// <summary>
    /// A symbol whose exit the session has sent, and when; its fill is awaited before the symbol
    /// is dealt with again.
    /// </summary>
    public class ExitingSymbolPosition
    {
        public string Symbol { get; set; }
        public DateTime Time { get; set; }
        public bool TradeWave { get; set; }
    }

    /// <summary>
    /// An alert a session entered a position on, so the same alert does not open it twice.
    /// </summary>
    public class AlertUsedForMoneyMachinePosition
    {
        public string Symbol { get; set; }
        public DateTime? TriggerTime { get; set; }
    }

    /// <summary>
    /// The Money Machine sessions of one positions grid, one per account.
    /// </summary>
    public class MoneyMachineEngine
    {
        private readonly CyleNia.ZenbeLio.Interfaces.IConnectionMaster _connectionMaster;
        private readonly PositionsGrid _positionsGrid;
        private readonly List<MoneyMachineSessionClass> _sessions = new List<MoneyMachineSessionClass>();

        public MoneyMachineEngine(CyleNia.ZenbeLio.Interfaces.IConnectionMaster connectionMaster, PositionsGrid positionsGrid)
        {
            _connectionMaster = connectionMaster;
            _positionsGrid = positionsGrid;
        }

        public MoneyMachineSessionClass GetSessionByUserAccountID(int userAccountId, string brokerInternalCode)
        {
            lock (_sessions)
            {
                return _sessions.FirstOrDefault(x => x.MoneyMachineSettings.UserAccountId == userAccountId && x.MoneyMachineSettings.BrokerInternalCode == brokerInternalCode);
            }
        }

        public bool AnySessionRunning
        {
            get
            {
                lock (_sessions)
                {
                    return _sessions.Any(x => x.AutoTradingRunning);
                }
            }
        }

        /// <summary>
        /// Starts (or restarts) the session of the settings' account. The answer is the
        /// session's: "started", "pendingstart", "savesettings", "noconfig", "accountnotfound"
        /// or "notstarted".
        /// </summary>
        public string StartSession(MoneyMachineSettingsClass settings, CyleNia.TIProGUI.RealTimeStockRace.RealTimeStockRaceForm realTimeStockRaceForm = null)
        {
            MoneyMachineSessionClass session = GetSessionByUserAccountID(settings.UserAccountId, settings.BrokerInternalCode);
            if (session != null && session.AutoTradingRunning)
                return "started";
            if (session == null || session.MoneyMachineSettings != settings)
            {
                lock (_sessions)
                {
                    if (session != null)
                        _sessions.Remove(session);
                    session = new MoneyMachineSessionClass(_connectionMaster, _positionsGrid, settings);
                    _sessions.Add(session);
                }
            }
            return session.StartAutoTrading(realTimeStockRaceForm);
        }

        public void StopSessions(bool forcedStop)
        {
            List<MoneyMachineSessionClass> sessions;
            lock (_sessions)
            {
                sessions = _sessions.ToList();
            }
            foreach (MoneyMachineSessionClass session in sessions)
            {
                session.StopAutoTradingTimer();
                if (session.AutoTradingRunning)
                    session.StopAutoTrading(forcedStop);
            }
        }
    }
}
