using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// One trade, ready to show in a list: its prices, times, move and profit,
    /// with the text forms used by the display.
    /// </summary>
    public sealed class OmTradeRow
    {
        public OmTrade Trade;
        public string Symbol { get { return Trade.Symbol; } }
        public DateTime EntryTime { get { return Trade.EntryTime; } }
        public DateTime ExitTime { get { return Trade.ExitTime; } }
        public double EntryPrice { get { return Trade.EntryPrice; } }
        public double ExitPrice { get { return Trade.ExitPrice; } }
        public string Reason { get { return Trade.ExitReason; } }
        public int Shares { get { return Trade.Shares; } }
        public double MovePerShare { get { return Trade.MovePerShare; } }
        public double MovePercent { get { return Trade.MovePercent; } }
        public double Profit { get; set; }
        /// <summary>
        /// Zero profit is neither gain nor loss.
        /// </summary>
        public bool IsGain { get { return Profit > 0; } }
        public bool IsLoss { get { return Profit < 0; } }

        /// <summary>"Apr 9 · 10:40 → 2:12 PM", repeating the date only when the exit
        /// falls on another day.</summary>
        public string WhenLine
        {
            get
            {
                // The middle dot and arrow are literal text; "h:mm" on the entry has no AM/PM
                // marker, and the exit shows it.
                return EntryTime.ToString("MMM d · h:mm", System.Globalization.CultureInfo.CurrentCulture)
                    + " → " + ExitTime.ToString(ExitTime.Date == EntryTime.Date ? "h:mm tt" : "MMM d h:mm tt",
                        System.Globalization.CultureInfo.CurrentCulture);
            }
        }
        public string ResultText
        {
            // Uses a minus sign rather than a hyphen; zero shows as "+$0".
            get { return (Profit >= 0 ? "+$" : "−$") + Math.Abs(Profit).ToString("N0", System.Globalization.CultureInfo.CurrentCulture); }
        }
        public string MoveText { get { return (MovePercent >= 0 ? "+" : "−") + Math.Abs(MovePercent).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + "%"; } }
    }

    /// <summary>
    /// One filter range's record: a row of the report table, with the shading
    /// for each of its numbers.
    /// </summary>
    public sealed class OmReportRow
    {
        public int Number { get; set; }
        public string Group { get; set; }
        public int Trades { get; set; }
        public double WinRate { get; set; }
        public string ProfitFactor { get; set; }
        public double AverageGain { get; set; }
        public double TotalGain { get; set; }
        public double Share { get; set; }

        public bool IsGain { get { return TotalGain > 0; } }
        public bool IsLoss { get { return TotalGain < 0; } }

        public System.Windows.Media.Brush PfHeat { get; set; }
        public System.Windows.Media.Brush WinHeat { get; set; }
        public System.Windows.Media.Brush AverageHeat { get; set; }
        public System.Windows.Media.Brush TotalHeat { get; set; }
        public System.Windows.Media.Brush TradesHeat { get; set; }
        public System.Windows.Media.Brush ShareHeat { get; set; }

        public OmRangeChoice Range { get; set; }

        /// <summary>Ticked by the user, to be combined with the other ticked rows into one range.</summary>
        public bool Checked { get; set; }
    }

    /// <summary>
    /// A search finding turned into a table row, with its results inside and
    /// outside the sample.
    /// </summary>
    public sealed class OmFindingRow
    {
        public int Number { get; set; }
        public string Filter { get; set; }
        public string Range { get; set; }
        public string SameAs { get; set; }
        public string TradesKept { get; set; }
        public string DaysNames { get; set; }
        public string TText { get; set; }
        public string TimeCorr { get; set; }
        public string ChanceCell { get; set; }
        public string PfIn { get; set; }
        public string PfOut { get; set; }
        public double AvgIn { get; set; }
        public double AvgOut { get; set; }
        public string Chance { get; set; }
        public string Live { get; set; }
        public bool IsRepeat { get; set; }
        public OmScanFinding Finding { get; set; }
    }

    /// <summary>
    /// One open strategy window or saved setup: its name and config.
    /// </summary>
    public sealed class OmOpenStrategy
    {
        /// <summary>Alert types that cannot be traded on.</summary>
        static readonly System.Collections.Generic.HashSet<string> NotTradeable
            = new System.Collections.Generic.HashSet<string>(
                System.StringComparer.OrdinalIgnoreCase) { "HALT", "RESUME" };

        /// <summary>True when the config switches on at least one tradeable alert
        /// (Sh_X=on), or switches on none at all.</summary>
        public static bool Offered(string config)
        {
            // An empty or blank config counts as not offered, even though the rule below would
            // pass a config with nothing switched on.
            if (string.IsNullOrWhiteSpace(config)) return false;
            bool wasSet = false;
            foreach (string part in config.Split('&'))
            {
                int eq = part.IndexOf('=');
                // Only Sh_ parts whose value is "on" count, ignoring case; the type name is
                // compared with no case either, and the Sh_ prefix itself must match case.
                if (eq < 0 || !part.StartsWith("Sh_", StringComparison.Ordinal)
                    || !string.Equals(part.Substring(eq + 1), "on",
                        StringComparison.OrdinalIgnoreCase)) continue;
                wasSet = true;
                // One tradeable switched-on type is enough.
                if (!NotTradeable.Contains(part.Substring(3, eq - 3))) return true;
            }
            // Reached only when nothing tradeable was on: true if nothing was switched on at all,
            // false if only HALT or RESUME were.
            return !wasSet;
        }
        public object Window;
        public string Name = "";
        public string Config = "";
    }

    /// <summary>
    /// One saved strategy with the results of its run.
    /// </summary>
    public sealed class OmStrategySnapshot
    {
        public string Config = "";
        public string Name = "";
        public string ResultWords = "";
        public OmSetup Setup;
        public OmRunResult Run;
        public OmAutoWork WorkDone;
        public object LinkedWindow;
        public bool Pinned;
        public int RunNumber;
        public int Trades;
        public int Days;
        public double WinPercent;
        public DateTime SavedAt = DateTime.Now;

        public bool Long = true;
        /// <summary>
        /// NaN marks a value not yet known.
        /// </summary>
        public double ReturnPercent = double.NaN;
        public double Made = double.NaN;
        public string SizeWords = "";
        /// <summary>
        /// -1 marks the winner count as not known.
        /// </summary>
        public int Winners = -1;
        public double[] Curve = new double[0];
        public object Owner;
    }

    /// <summary>
    /// The facts about a finished run that the results view can report.
    /// </summary>
    public sealed class OmResultFacts
    {
        /// <summary>False for a short strategy.</summary>
        public bool Long = true;
        public double ReturnPercent = double.NaN;
        public double Net;
        public int Trades;
        /// <summary>
        /// Defaults to 20 until it is set.
        /// </summary>
        public int MinTrades = 20;
        public int Days;
        public bool? HoldoutHeld;
        public int HoldoutDays;
        public bool Concentrated;

        public int TradeDays;
        public bool Clustered;
        public int ClusteredTrades;
        public List<DateTime> ClusteredDays = new List<DateTime>();

        public int CappedDays;
        public DateTime? CapFullAt;

        public bool Tuned;
        public bool Tuning;
        public double StartNet;
        public int StartTrades;
        public double StartReturnPercent = double.NaN;
        public int FiltersChecked;
        public int TestsRun;
        public int ChangesTried;
        public int ChangesKept;
        public int ChangesNothing;
        public double Made = double.NaN;
        public double StartMade = double.NaN;
        public string SizeWords = "$1,000";
        public long SimulatedTrades;

        /// <summary>The result the same trades would have had in the other direction.</summary>
        public double OtherMade = double.NaN;
        public double OtherReturnPercent = double.NaN;
        public int Winners;
        public int OtherTrades;
    }
}
