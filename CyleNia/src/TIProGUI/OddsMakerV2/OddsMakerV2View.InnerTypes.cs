/*
 * Nested helpers for the view: a picker button that captions itself with the chosen filter and
 * narrows its list by search words, plus plain holders for breakdown settings, scan thresholds and
 * an optimization run's progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Newtonsoft.Json;

namespace CyleNia.TIProGUI.OddsMakerV2;

public partial class OddsMakerV2View : UserControl, IDisposable
{
	private sealed partial class OmFilterPicker : Button
	{
		public void SetSelected(string code)
		{
			// A null code is stored as empty, so the caption shows the prompt text.
			_code = code ?? "";
			ShowCurrent();
		}

		private void ShowCurrent()
		{
			OmFilterChoice omFilterChoice = _all.FirstOrDefault((OmFilterChoice f) => string.Equals(f.Code, _code, StringComparison.OrdinalIgnoreCase));
			// The caption is the matching choice's description if one exists, else the prompt when
			// no code is set, else the raw code itself.
			Content = ((omFilterChoice != null) ? omFilterChoice.Description : (string.IsNullOrEmpty(_code) ? "Choose a filter…" : _code));
		}

		private void Fill(string search)
		{
			string[] words = (search ?? "").Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			// A choice stays only if every space-separated word occurs in its description,
			// ignoring case; an empty search keeps all choices.
			IEnumerable<OmFilterChoice> enumerable = _all.Where((OmFilterChoice f) => words.All((string w) => f.Description.IndexOf(w, StringComparison.CurrentCultureIgnoreCase) >= 0));
			_list.ItemsSource = enumerable.ToList();
		}
	}

	private sealed class BreakdownState
	{
		public PerformanceMetric Metric;

		public string Report = "price";

		public int HavingAtLeast = 1;

		public int Top = 20;

		public double? Interval;

		public double? SelectFrom;

		public string Column = "";
	}

	private sealed class ScanState
	{
		public int MinTrades = 50;

		public int MinSharePercent = 5;

		public int MinDays = 10;

		public int MinSymbols = 10;
	}

	private sealed class OmOptimizeRecord
	{
		public double StartNet;

		public int StartTrades;

		public double StartReturn = double.NaN;

		public double StartMade = double.NaN;

		public IList<OmTrade> StartList;

		public readonly List<OmAutoStep> Steps = new List<OmAutoStep>();

		public int Filters;

		public string Config;

		public string SetupKey;

		public bool Finished;

		/// <summary>
		/// Counts the starting run plus one test per step.
		/// </summary>
		public int Tests => Steps.Count + 1;

		/// <summary>
		/// Summed as long so many steps cannot overflow an int.
		/// </summary>
		public long SimulatedTrades => StartTrades + Steps.Sum((OmAutoStep s) => (long)s.TradesAfter);
	}
}
