/*
 * Holds flat row objects for on-screen tables of trades, grouped report lines and scan findings.
 * Each value is a property, with nullable brushes on report rows for per-cell colour. Trade rows
 * read through to a wrapped trade. Report and finding rows are filled in field by field by their
 * caller.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    public sealed class OmTradeRow
    {
        /// <summary>
        /// Must be assigned before any pass-through getter is read; the default! only silences the
        /// nullable warning, so an unset row throws NullReferenceException on first access.
        /// </summary>
        public OmTrade Trade = default!;

        public string Symbol
        {
            get { return Trade.Symbol; }
        }

        public DateTime EntryTime
        {
            get { return Trade.EntryTime; }
        }

        public DateTime ExitTime
        {
            get { return Trade.ExitTime; }
        }

        public double EntryPrice
        {
            get { return Trade.EntryPrice; }
        }

        public double ExitPrice
        {
            get { return Trade.ExitPrice; }
        }

        public string Reason
        {
            get { return Trade.ExitReason; }
        }

        public int Shares
        {
            get { return Trade.Shares; }
        }

        public double MovePerShare
        {
            get { return Trade.MovePerShare; }
        }

        public double MovePercent
        {
            get { return Trade.MovePercent; }
        }

        /// <summary>
        /// Not read from Trade: the caller sets it separately, and IsGain and IsLoss follow it.
        /// </summary>
        public double Profit { get; set; }

        /// <summary>
        /// A Profit of exactly 0 makes both IsGain and IsLoss false.
        /// </summary>
        public bool IsGain
        {
            get { return Profit > 0; }
        }

        public bool IsLoss
        {
            get { return Profit < 0; }
        }
    }

    public sealed class OmReportRow
    {
        public int Number { get; set; }
        public string Group { get; set; }
        public int Trades { get; set; }
        public double WinRate { get; set; }

        /// <summary>
        /// Held as text rather than a number, so the caller decides how it is formatted.
        /// </summary>
        public string ProfitFactor { get; set; }

        public double AverageGain { get; set; }

        public double TotalGain { get; set; }


        public double Share { get; set; }

        /// <summary>
        /// Follows TotalGain: -5 gives IsLoss, and 0 gives neither flag.
        /// </summary>
        public bool IsGain
        {
            get { return TotalGain > 0; }
        }

        public bool IsLoss
        {
            get { return TotalGain < 0; }
        }

        /// <summary>
        /// A null brush means none was assigned for that cell.
        /// </summary>
        public System.Windows.Media.Brush? PfHeat { get; set; }
        public System.Windows.Media.Brush? WinHeat { get; set; }
        public System.Windows.Media.Brush? AverageHeat { get; set; }
        public System.Windows.Media.Brush? TotalHeat { get; set; }
        public System.Windows.Media.Brush? TradesHeat { get; set; }
        public System.Windows.Media.Brush? ShareHeat { get; set; }

        public OmRangeChoice? Range { get; set; }
    }

    public sealed class OmFindingRow
    {
        public int Number { get; set; }
        /// <summary>
        /// Most fields are stored as ready-made text; only AvgIn and AvgOut stay numeric.
        /// </summary>
        public string? Filter { get; set; }
        public string? Range { get; set; }

        public string? SameAs { get; set; }

        public string? TradesKept { get; set; }
        public string? DaysNames { get; set; }
        public string? TText { get; set; }

        public string? TimeCorr { get; set; }
        public string? ChanceCell { get; set; }

        public string? PfIn { get; set; }

        public string? PfOut { get; set; }

        public double AvgIn { get; set; }

        public double AvgOut { get; set; }
        public string? Chance { get; set; }
        public string? Live { get; set; }
        public bool IsRepeat { get; set; }
        /// <summary>
        /// Also marked default!, so it must be assigned before use.
        /// </summary>
        public OmScanFinding Finding { get; set; } = default!;

    }
}
