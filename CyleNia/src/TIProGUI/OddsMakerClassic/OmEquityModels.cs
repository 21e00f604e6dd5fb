using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    /// <summary>
    /// How a position size is decided for each and every trade.
    /// </summary>
    public sealed class OmSizing
    {
        public PositionSizingType Type;
        public int    Value              = 100;       // shares, or dollars
        public double StartingEquity     = 50000;     // dollars
        public double CommissionPerTrade = 0;         // charged on entry AND exit
        public double SlippagePerShare   = 0;         // assumed lost on each share
        public bool   UseExitDay         = true;      // the exit day rather than the entry day

        public double RoundTripCommission { get { return CommissionPerTrade * 2; } }

        /// <summary>Whole shares for this price, at least one.</summary>
        public int SharesFor(double entryPrice)
        {
            // Fixed share counts and a zero or negative price both fall back to Value shares,
            // never fewer than one.
            if (Type == PositionSizingType.FixedNumberOfShares || entryPrice <= 0)
                return Math.Max(1, Value);
            // Dollar sizing rounds up: 1000 dollars at 30 dollars a share gives 34 shares.
            return Math.Max(1, (int)Math.Ceiling(Value / entryPrice));
        }

        /// <summary>
        /// A shallow copy is enough, since every field is a value type.
        /// </summary>
        public OmSizing Clone() { return (OmSizing)MemberwiseClone(); }
    }

    /// <summary>
    /// One trade's contribution to the curve.
    /// </summary>
    public sealed class OmCurvePoint
    {
        public OmTrade Trade;
        public int     Index;          // 1, 2, 3 … — the horizontal scale
        public double  Gross;
        public double  AfterCommission;
        public double  AfterCosts;     // commission AND slippage
        public double  Percent;
        public double  DrawdownPercent;
        public double  BuyingPower;
    }

    /// <summary>
    /// One session's trades, already totalled.
    /// </summary>
    public sealed class OmDay
    {
        public DateTime   Day;
        public List<OmTrade> Trades = new List<OmTrade>();

        public int    Count   { get { return Trades.Count; } }
        public int    Winners;
        public double Profit;        // after commission and slippage
        public double WinningProfit;
        public double LosingProfit;
        /// <summary>
        /// Rounded to one decimal place: 2 winners out of 3 give 66.7.
        /// </summary>
        public double WinRate  { get { return Count == 0 ? 0 : Math.Round((double)Winners / Count * 100.0, 1); } }

        /// <summary>Dollars per trade, on the same basis as <see cref="Profit"/>.</summary>
        public double AverageGainDollars { get { return Count == 0 ? 0 : Profit / Count; } }

        /// <summary>
        /// Simple mean of each trade's own percentage move; shares do not weight it.
        /// </summary>
        public double AverageGainPercent { get { return Count == 0 ? 0 : Trades.Average(t => t.MovePercent); } }

        /// <summary>
        /// A plain sum of percentages, not compounded, and zero for a day without trades.
        /// </summary>
        public double TotalPercent { get { return Trades.Sum(t => t.MovePercent); } }
    }

    public sealed class OmSummary
    {
        public int     Trades;
        public int     Winners;
        public int     Losers;
        public double  WinningProfit, LosingProfit;
        public double  AverageWinner, AverageLoser;       // per trade, in dollars
        public double  WinRatePercent;

        // Two profit figures, and they differ by exactly what you paid:
        public double  GrossProfit;        // before commission and slippage
        public double  ProfitAfterCosts;   // what is actually left
        public double  EndingEquity;
        public double  ReturnPercent;
        public int     WeekdaysInRun;
        public double  MaxBuyingPower;
        public DateTime? WhenMaxBuyingPower;
        public int     MaxSimultaneousPositions;
        public DateTime? WhenMaxSimultaneousPositions;
        public DateTime? FirstDay;
        public DateTime? LastDay;

        /// <summary>
        /// WinningProfit / LosingProfit; infinite when there was profit but no loss,
        /// NaN when there was neither.
        /// </summary>
        public double ProfitFactor
        {
            get
            {
                // Only a positive LosingProfit is used as the divisor, so losses are taken here to
                // be held as a positive amount.
                if (LosingProfit > 0) return WinningProfit / LosingProfit;
                return WinningProfit > 0 ? double.PositiveInfinity : double.NaN;
            }
        }

        /// <summary>
        /// Average dollars of profit into one dollar of loss. Null when there were no
        /// losers.
        /// </summary>
        public double? AverageWinLossRatio
        {
            // Unlike ProfitFactor, this expects AverageLoser to be negative; a zero or positive
            // value gives null.
            get { return AverageLoser < 0 ? (double?)(AverageWinner / Math.Abs(AverageLoser)) : null; }
        }

        /// <summary>
        /// Compounded annual growth rate over the run. NaN unless it has been worked out.
        /// </summary>
        public double Cagr = double.NaN;
    }

    public sealed class OmEquityResult
    {
        public OmSizing Sizing;

        // One point per trade.
        public List<OmCurvePoint> Curve = new List<OmCurvePoint>();

        // One point per day.
        public List<OmDayPoint> Series = new List<OmDayPoint>();

        // One row per day with a trade.
        public List<OmDay> Days = new List<OmDay>();

        public OmSummary Summary = new OmSummary();
        public double Best, Worst;   // dollars, per trade
    }
}
