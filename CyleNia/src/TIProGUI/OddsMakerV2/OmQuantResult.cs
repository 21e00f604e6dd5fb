/*
 * Holds the outcome of a trade analysis: a list of trading windows, each carrying trade counts,
 * profit figures, concentration shares and equity shape, plus one in-sample/out-of-sample split
 * over time. All fields are mutable and filled in elsewhere; the few computed properties derive
 * ratios on read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerV2
{
	// One trading window.
	public sealed class OmWindow
	{
		public int Days;                  // trading days the window asked for
		public bool Available;
		public DateTime From;
		public DateTime To;
		public int TradingDays;
		public int N, Winners;
		public double WinRatePercent;     // % won, 0-100
		public double Net;
		public double ReturnPercent;
		public double ExpectancyPercent;
		public double AverageWinner;
		public double AverageLoser;
		public double MaxWinPerShare;
		public List<OmTrade> Trades = new List<OmTrade>();
		/// <summary>
		/// The profit-factor and share fields start as NaN, so readers must test them with
		/// double.IsNaN, since NaN never compares equal.
		/// </summary>
		public double ProfitFactor = double.NaN;
		public double WinsorizedProfitFactor = double.NaN;
		public double PercentProfitFactor = double.NaN;
		public double WinsorizedPercentProfitFactor = double.NaN;
		public OmShare TopTrade = new OmShare();
		public OmShare TopDay = new OmShare();
		public OmShare TopSymbolDay = new OmShare();
		public OmShare TopSymbol = new OmShare();
		public int ActiveDays;            // distinct days with at least one trade
		public List<OmOutlierDay> OutlierDays = new List<OmOutlierDay>();
		public double OutlierThreshold = double.NaN;
		public double TopTwoDayShare = double.NaN;
		public int PositiveDays;
		public int Symbols;
		public int PositiveSymbols;
		public OmEquityShape Shape = new OmEquityShape();

		public double EqualDayShare = double.NaN;

		public int EntryDays;

		public double DailyCountCv;

		/// <summary>
		/// Clamped at zero, so TradingDays 20 with EntryDays 22 gives 0 rather than -2.
		/// </summary>
		public int DaysWithNoEntries => Math.Max(0, TradingDays - EntryDays);

		public double ActiveDayFraction
			=> TradingDays == 0 ? 0.0 : (double)ActiveDays / TradingDays;

		/// <summary>
		/// Zero trading days yields 0 instead of dividing by zero; otherwise 45 trades over 20 days
		/// gives 2.25.
		/// </summary>
		public double TradesPerDay
			=> TradingDays == 0 ? 0.0 : (double)N / TradingDays;
	}

	// One chronological split.
	public sealed class OmSplit
	{
		public bool Available;
		public DateTime SplitDay;
		public OmWindow InSample = new OmWindow();
		public OmWindow OutOfSample = new OmWindow();
		public double Ratio = double.NaN;
	}

	public sealed class OmQuantResult
	{
		public OmQuantThresholds Thresholds;
		public List<OmWindow> Windows = new List<OmWindow>();
		/// <summary>
		/// Last available window in list order, or null when none is available.
		/// </summary>
		public OmWindow Longest => Windows.LastOrDefault(w => w.Available);

		/// <summary>
		/// Returns the first window with a matching Days value, so later duplicates are ignored;
		/// null if none matches.
		/// </summary>
		public OmWindow WindowOf(int days)
			=> Windows.FirstOrDefault(w => w.Days == days);
		public OmSplit Split = new OmSplit();
		public OmVerdict Verdict = new OmVerdict();

		public int RunDays;
		public DateTime? AnchorDay;
		public bool AnchorInferred;
		public bool ByExitDay;
	}
}
