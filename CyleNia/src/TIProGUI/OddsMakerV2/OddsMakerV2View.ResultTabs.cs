/*
 * Builds the results area of the view: the chip row above the tabs, the sizing bar, the tab bar
 * and the "Charts" body. The chip row summarises the tested setup, the trade size and costs, and
 * the engine notes for the last run. The sizing bar's boxes and pill buttons write into _s.Sizing
 * and then trigger a recompute and a rebuild of the visible parts. The tab buttons set _resultTab
 * and call BuildResultBody, which draws nothing until _equity exists. The _buildingBody flag lets
 * rebuilds set radio buttons without their Checked handlers recomputing again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CyleNia.TIProGUI.OddsMakerV2
{
	public partial class OddsMakerV2View : UserControl, IDisposable
	{
		/// <summary>
		/// The line above the tabs: what was run, then the cost knobs.
		/// </summary>
		private void RefreshChipRow()
		{
			// Returns quietly when the row does not exist yet, so callers may refresh before the
			// layout is built.
			if (_chipRow == null)
				return;
			// The row is emptied and rebuilt on every call, so repeated refreshes replace the
			// chips instead of adding more.
			_chipRow.Children.Clear();
			var sz = _s.Sizing;
			// Prefers the setup stored with the run, so the line describes what was tested rather
			// than later edits; it falls back to the current setup when the run carries none.
			var su = _run.Setup ?? _s.Setup;
			// The entry window's end is SessionMinutes minus EntryEndMinutes, so EntryEndMinutes
			// counts back from the session's end: with a 390-minute session and EntryEndMinutes 30
			// the end is 360 minutes after the open. The CUSTOM and AUTO suffixes are stripped
			// from the level words, and the trailing separator joins this text to the sizing chip.
			var setupLine = Muted(
				OmSetupEdits.ClockAmPm(MarketOpen, su.EntryStartMinutes) +
				"–" + OmSetupEdits.ClockAmPm(MarketOpen, SessionMinutes - su.EntryEndMinutes) +
				" · exit " + OmSetupEdits.ExitWords(su, MarketOpen, SessionMinutes) +
				" · stop " + OmSetupEdits.LevelWords(su, true).Replace(" · CUSTOM", "").Replace(" · AUTO", "") +
				" · target " + OmSetupEdits.LevelWords(su, false).Replace(" · CUSTOM", "").Replace(" · AUTO", "") +
				" · ", 12);
			_chipRow.Children.Add(setupLine);
			// Outside PhD mode the same block gets a plain sentence, which only says whether a
			// stop or target is used and does not give their levels.
			if (!PhD)
				setupLine.Text = "Buys " + OmSetupEdits.ClockAmPm(MarketOpen, su.EntryStartMinutes) +
					"–" + OmSetupEdits.ClockAmPm(MarketOpen, SessionMinutes - su.EntryEndMinutes) +
					", sells " + OmSetupEdits.ExitWords(su, MarketOpen, SessionMinutes) +
					(su.UseStop ? ", with a stop" : "") +
					(su.UseTarget ? ", with a target" : "") + ". After costs.";
			// With Dollars and a value of 5000 this reads "$5,000 per trade" in a culture using
			// commas. Commission shows the round-trip amount, and only when the per-side
			// commission is above zero.
			string sizing =
				(sz.Type == PositionSizingType.Dollars
					? "$" + sz.Value.ToString("N0", CultureInfo.CurrentCulture) + " per trade"
					: sz.Value.ToString("N0", CultureInfo.CurrentCulture) + " shares per trade") +
				" · " + (sz.CommissionPerTrade > 0 ? Money(sz.RoundTripCommission, 2) + " comm" : "no comm") +
				" · " + (sz.SlippagePerShare > 0 ? Cents(sz.SlippagePerShare) + " slip" : "no slip") + "  ⚙";
			// The tooltip names the starting equity, which the chip text itself does not show.
			var chip = new TextBlock
			{
				Text = sizing,
				FontSize = 12,
				Cursor = Cursors.Hand,
				VerticalAlignment = VerticalAlignment.Center,
				ToolTip = "The money above is worked out at this size, with a starting equity of " +
				          Money(sz.StartingEquity, 0) + ". Click to change the size of a trade (shares or dollars), " +
				          "the starting equity and the costs."
			};
			chip.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
			AutomationProperties.SetAutomationId(chip, "SizingChip");
			// The chip is recreated on every refresh, so the popup is re-anchored to the current
			// chip each time before being toggled open or shut.
			chip.MouseLeftButtonUp += delegate
			{
				_sizingPopup.PlacementTarget = chip;
				_sizingPopup.IsOpen = !_sizingPopup.IsOpen;
			};
			_chipRow.Children.Add(chip);
			var rec = _run.Reconciliation;
			var notes = new List<string>();
			// Serious only when a comparison was made and failed; it picks the warning glyph and
			// WorkingBrush below.
			bool serious = rec != null && rec.Compared && !rec.Reconciled;
			// No reconciliation note is added when no comparison was made, for example for runs
			// read from a file.
			if (rec != null && rec.Compared)
				notes.Add(rec.Reconciled
					? "✓ Reconciled to the engine's own summary."
					: "⚠ Differs from the engine's summary: " + string.Join(" ", rec.Differences));
			if (_run.FromFile)
				notes.Add("From a file: the engine's summary is not available to check against.");
			if (_run.Loaded != null && _run.Loaded.Overlapping > 0)
				notes.Add(_run.Loaded.Overlapping +
					" trades overlapped an open position in the same symbol and are left out, as the classic window leaves them.");
			if (_run.Loaded != null && _run.Loaded.IrregularRows > 0)
				notes.Add(_run.Loaded.IrregularRows +
					" rows of the file are not the length of its header and may be read wrongly.");
			// NaN means the run has no casino factor. Otherwise it is printed with at most two
			// decimals.
			if (!double.IsNaN(_run.Casino))
				notes.Add("Casino factor " + _run.Casino.ToString("0.##", CultureInfo.CurrentCulture) + "%.");
			// The icon appears only when at least one note exists. All notes go into one wrapped
			// tooltip, one note per line.
			if (notes.Count > 0)
			{
				var info = new TextBlock
				{
					Text = serious ? "⚠" : "ⓘ",
					FontSize = 15,
					Margin = new Thickness(10, 0, 0, 0),
					VerticalAlignment = VerticalAlignment.Center,
					Cursor = Cursors.Help,
					ToolTip = new TextBlock { Text = string.Join("\n", notes), TextWrapping = TextWrapping.Wrap, MaxWidth = 420 }
				};
				info.SetResourceReference(TextBlock.ForegroundProperty, serious ? "WorkingBrush" : "TextMutedBrush");
				AutomationProperties.SetAutomationId(info, "EngineNotes");
				_chipRow.Children.Add(info);
			}
			// The market pill is added only when MarketNow returns a value.
			var now = MarketNow();
			if (now != null)
			{
				var pill = MarketPill(now, false);
				pill.Margin = new Thickness(14, 0, 0, 0);
				_chipRow.Children.Add(pill);
			}
		}

		/// <summary>
		/// The value sits in a Viewbox that can shrink but never enlarge, so a long value scales
		/// below 28 points to fit the card instead of overflowing. The sub line is kept to one line
		/// and cut with an ellipsis.
		/// </summary>
		private Border StatCard(string label, string value, string sub, string valueBrushKey)
		{
			var panel = new StackPanel();
			panel.Children.Add(new TextBlock { Text = label, Style = S("Om.Label") });
			var valueText = new TextBlock { Text = value, Style = S("Om.Value"), Margin = new Thickness(0, 2, 0, 1) };
			if (valueBrushKey != null)
				valueText.SetResourceReference(TextBlock.ForegroundProperty, valueBrushKey);
			valueText.FontSize = 28;
			panel.Children.Add(new Viewbox
			{
				Child = valueText,
				Stretch = Stretch.Uniform,
				StretchDirection = StretchDirection.DownOnly,
				HorizontalAlignment = HorizontalAlignment.Left
			});
			panel.Children.Add(new TextBlock
			{
				Text = sub,
				Style = S("Om.Note"),
				TextWrapping = TextWrapping.NoWrap,
				TextTrimming = TextTrimming.CharacterEllipsis
			});
			return new Border { Style = S("Om.Card"), Child = panel, Padding = new Thickness(16, 12, 16, 12) };
		}

		internal static string Money(double v, int decimals, bool sign = false)
		{
			// Formats the absolute value and puts the sign before the dollar sign, so -1234.4 with
			// no decimals gives "-$1,234". A plus appears only when sign is set and v is above
			// zero; zero never gets a sign.
			var s = Math.Abs(v).ToString("N" + decimals, CultureInfo.CurrentCulture);
			return (v < 0 ? "-" : (sign && v > 0 ? "+" : "")) + "$" + s;
		}

		/// <summary>A number with a sign in front, as Profit and Max drawdown are prefixed in the classic page.</summary>
		internal static string Signed(double v, string format) =>
			(v > 0 ? "+" : "") + v.ToString(format, CultureInfo.CurrentCulture);

		/// <summary>A percentage on a curve that grows past anything an account will meet, so it is worded rather than printed as one.</summary>
		private static string CagrText(double c)
		{
			// For example 2500 gives "> 1000%", -150 gives "< -100%", and 12.4 gives "12%".
			if (c > 1000)
				return "> 1000%";
			if (c < -100)
				return "< -100%";
			return c.ToString("N0", CultureInfo.CurrentCulture) + "%";
		}

		private void BuildSizingBar()
		{
			// Builds a new bar each call; the button lists are cleared first so they hold only
			// this build's buttons.
			_sizingBar = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
			_sizingButtons.Clear();
			_basisButtons.Clear();
			_sizingBar.Children.Add(SizingLabel("Starting equity"));
			// Equity is held to at least 1 and also calls QuickStart. The box's commit then calls
			// SizingChanged after this setter returns.
			_equityBox = SizingBox(() => _s.Sizing.StartingEquity, v =>
			{
				_s.Sizing.StartingEquity = Math.Max(1, v);
				QuickStart();
			}, "equity");
			_sizingBar.Children.Add(_equityBox);
			_sizingBar.Children.Add(SizingLabel("Each trade is"));
			var shares = new RadioButton { Style = S("Mc.PillSmall"), Content = "shares", GroupName = "OmSizing", Focusable = false, Margin = new Thickness(0, 0, 4, 0) };
			var dollars = new RadioButton { Style = S("Mc.PillSmall"), Content = "dollars", GroupName = "OmSizing", Focusable = false, Margin = new Thickness(0, 0, 6, 0) };
			// Each handler returns early during a body rebuild or when the type already matches.
			// That makes the IsChecked assignments just below harmless when they only restate the
			// current type.
			shares.Checked += (s, e) => { if (_buildingBody || _s.Sizing.Type == PositionSizingType.Shares) return; _s.Sizing.Type = PositionSizingType.Shares; SizingChanged(); };
			dollars.Checked += (s, e) => { if (_buildingBody || _s.Sizing.Type == PositionSizingType.Dollars) return; _s.Sizing.Type = PositionSizingType.Dollars; SizingChanged(); };
			shares.IsChecked = _s.Sizing.Type == PositionSizingType.Shares;
			dollars.IsChecked = _s.Sizing.Type == PositionSizingType.Dollars;
			_sizingButtons.Add(shares);
			_sizingButtons.Add(dollars);
			_sizingBar.Children.Add(shares);
			_sizingBar.Children.Add(dollars);
			// The size is rounded and clamped at 0 before being stored as a whole number: 150.6
			// becomes 151, and -3 becomes 0.
			_sizeBox = SizingBox(() => _s.Sizing.Value, v => _s.Sizing.Value = (int)Math.Max(0, Math.Round(v)), "size");
			_sizingBar.Children.Add(_sizeBox);
			_sizingBar.Children.Add(SizingLabel("Commission $ per side"));
			// Commission is per side and clamped at 0. The tooltip explains that a trade pays it
			// twice.
			_commissionBox = SizingBox(() => _s.Sizing.CommissionPerTrade, v => _s.Sizing.CommissionPerTrade = Math.Max(0, v), "commission");
			_commissionBox.ToolTip = "Dollars your broker charges each time you buy or sell. It is charged twice a trade, once in and once out: 1.00 here costs $2.00 a trade.";
			_commissionBox.Margin = new Thickness(0, 0, 6, 0);
			_sizingBar.Children.Add(_commissionBox);
			_commissionHint = SizingHint();
			_sizingBar.Children.Add(_commissionHint);
			_sizingBar.Children.Add(SizingLabel("Slippage $ per share (0.01 = 1¢)"));
			// Slippage is clamped at 0 and calls SizingChanged from inside its setter.
			_slippageBox = SizingBox(() => _s.Sizing.SlippagePerShare, v =>
			{
				_s.Sizing.SlippagePerShare = Math.Max(0, v);
				SizingChanged();
			}, "slippage");
			_slippageBox.ToolTip = "Dollars a share you lose to the spread and to fills worse than the test's prices, once a trade (in and out together). Type 0.01 for 1 cent, 0.02 for 2 cents.";
			_slippageBox.Margin = new Thickness(0, 0, 6, 0);
			_sizingBar.Children.Add(_slippageBox);
			_slippageHint = SizingHint();
			_sizingBar.Children.Add(_slippageHint);
			// Fills the two hints now that their boxes and current values exist; later changes
			// update them through SizingChanged.
			RefreshCostHints();
			_sizingBar.Children.Add(SizingLabel("Count a trade on the day it"));
			var closes = new RadioButton { Style = S("Mc.PillSmall"), Content = "closes", GroupName = "OmBasis", Focusable = false, Margin = new Thickness(0, 0, 4, 0), ToolTip = "The classic Calendar's basis: the day the profit was made" };
			var opens = new RadioButton { Style = S("Mc.PillSmall"), Content = "opens", GroupName = "OmBasis", Focusable = false, Margin = new Thickness(0, 0, 0, 0) };
			// A basis change recomputes, rebuilds the body and status and saves settings. It does
			// not refresh the cost hints, sentence, stats or optimizer start as SizingChanged
			// does.
			closes.Checked += (s, e) => { if (_buildingBody) return; _s.Sizing.UseExitDay = true; Recompute(); BuildResultBody(); UpdateStatus(); RaiseSettingsChanged(); };
			opens.Checked += (s, e) => { if (_buildingBody) return; _s.Sizing.UseExitDay = false; Recompute(); BuildResultBody(); UpdateStatus(); RaiseSettingsChanged(); };
			closes.IsChecked = _s.Sizing.UseExitDay;
			opens.IsChecked = !_s.Sizing.UseExitDay;
			_basisButtons.Add(closes);
			_basisButtons.Add(opens);
			_sizingBar.Children.Add(closes);
			_sizingBar.Children.Add(opens);
		}

		/// <summary>The hint printed beside a cost box.</summary>
		private TextBlock SizingHint()
		{
			var hint = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0), FontSize = 11, FontStyle = FontStyles.Italic };
			hint.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
			return hint;
		}

		/// <summary>What the commission and the slippage come to, in dollars, beside their boxes.</summary>
		private void RefreshCostHints()
		{
			// Both hints are null-checked because they exist only after BuildSizingBar has run.
			if (_commissionHint != null)
				_commissionHint.Text = _s.Sizing.CommissionPerTrade > 0
					? "= " + Money(_s.Sizing.RoundTripCommission, 2) + " per trade (in + out)"
					: "= no commission";
			if (_slippageHint != null)
			{
				double cents = _s.Sizing.SlippagePerShare;
				// The negated test also catches NaN, as well as zero and negative values.
				if (!(cents > 0))
					_slippageHint.Text = "= perfect fills (none)";
				else
				{
					string perShare = (cents * 100).ToString("0.##", CultureInfo.CurrentCulture) + "¢ a share";
					// Shares per trade are the curve's average when trades exist. Otherwise, in
					// share mode, they are the fixed size. In dollar mode with no trades the count
					// is unknown and no dollar estimate is printed.
					double shares = _equity != null && _equity.Summary.Trades > 0 ? _equity.Curve.Average(p => p.Shares)
						: _s.Sizing.Type == PositionSizingType.Shares ? _s.Sizing.Value : double.NaN;
					// At 0.02 a share and an average of 300 shares this reads "= 2¢ a share ≈
					// $6.00 a trade". At 1000 shares the $20 is shown without cents, because it is
					// not below 10.
					_slippageHint.Text = "= " + perShare
						+ (double.IsNaN(shares) ? "" : " ≈ " + Money(cents * shares, cents * shares < 10 ? 2 : 0) + " a trade");
				}
			}
		}

		internal static TextBlock SizingLabel(string text)
		{
			var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), FontSize = 11 };
			label.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
			return label;
		}

		/// <summary>
		/// A money or share box that applies the number when it loses focus or takes Enter.
		/// </summary>
		private TextBox SizingBox(Func<double> get, Action<double> set, string id)
		{
			// The box starts with the current value and at most four decimals.
			var box = new TextBox { Style = S("Mc.SmallInput"), Width = 78, FontSize = 12, Margin = new Thickness(0, 0, 12, 0), Text = get().ToString("0.####", CultureInfo.CurrentCulture) };
			AutomationProperties.SetAutomationId(box, "Sizing_" + id);
			// Text that does not parse is left unapplied. The text is always rewritten from the
			// getter, so bad input is undone and clamped values show as stored: -5 typed in the
			// commission box shows 0.
			Action commit = () =>
			{
				if (TryNumber(box.Text, out double value))
				{
					set(value);
					SizingChanged();
				}
				box.Text = get().ToString("0.####", CultureInfo.CurrentCulture);
			};
			// Commits on leaving the box and on Enter, so pressing Enter and then leaving applies
			// the same value again.
			box.LostFocus += (s, e) => commit();
			box.KeyDown += (s, e) => { if (e.Key == Key.Return) commit(); };
			return box;
		}

		/// <summary>A sizing change moves sizes and costs together.</summary>
		private void SizingChanged()
		{
			// Recompute runs first so the hints, sentence, stats and body that follow read the new
			// equity. The settings event comes last, after the view is up to date.
			Recompute();
			RefreshOptimizeStart();
			RefreshCostHints();
			RefreshSentence();
			RefreshStats();
			BuildResultBody();
			UpdateStatus();
			RaiseSettingsChanged();
		}

		private string[][] ResultTabs()
		{
			// Each entry is a key and a label. Quant mode has six tabs led by "verdict"; the other
			// modes have four.
			if (_s.Mode == OmMode.Quant)
				return new[]
				{
					new[] { "verdict", "Verdict" },
					new[] { "overview", "Strategy Overview" },
					new[] { "windows", "Windows" },
					new[] { "curve", "Curve and days" },
					new[] { "when", "Time of day" },
					new[] { "trades", "Trades" }
				};
			return new[]
			{
				new[] { "overview", "Strategy Overview" },
				new[] { "summary", "Charts" },
				new[] { "breakdown", "Explore" },
				new[] { "trades", "Trades" }
			};
		}

		private void BuildResultTabs()
		{
			var tabs = ResultTabs();
			// A remembered tab missing from this mode's set falls back to the first tab. For
			// example, "verdict" after leaving Quant becomes "overview".
			if (!tabs.Any(t => t[0] == _resultTab))
				_resultTab = tabs[0][0];
			_resultTabBar.Children.Clear();
			foreach (var tab in tabs)
			{
				var key = tab[0];
				// New layouts with Layout 0 shorten the overview label; the key stays "overview".
				var text = NewLayouts && Layout == 0 && key == "overview" ? "Overview" : tab[1];
				// IsChecked is set before the handler is attached, so the initial selection does
				// not rebuild the body.
				var button = new RadioButton
				{
					Style = S(NewLayouts ? "Om.Segment" : "Mc.Tab"),
					Content = text,
					GroupName = "OmResultTab",
					Focusable = false,
					IsChecked = key == _resultTab
				};
				// SelectResultTab finds a tab's button by this id, so the id and key must stay in
				// step.
				AutomationProperties.SetAutomationId(button, "ResultTab" + key);
				button.Checked += (s, e) =>
				{
					_resultTab = key;
					BuildResultBody();
				};
				_resultTabBar.Children.Add(button);
			}
		}

		/// <summary>Shows a result tab from outside.</summary>
		public void SelectResultTab(string key)
		{
			// The key is stored even when the bar does not exist yet. BuildResultTabs will then
			// select it, if the mode has that tab.
			_resultTab = key;
			if (_resultTabBar == null)
				return;
			// Checking a button fires its handler, which also builds the body. The explicit call
			// below covers an already-checked button and a key with no button.
			foreach (var b in _resultTabBar.Children.OfType<RadioButton>())
				b.IsChecked = AutomationProperties.GetAutomationId(b) == "ResultTab" + key;
			BuildResultBody();
		}

		/// <summary>
		/// The body of the chosen result tab.
		/// </summary>
		private void BuildResultBody()
		{
			// Nothing is drawn until a run has produced an equity curve.
			if (_resultScroll == null || _equity == null)
				return;
			if (_statHost != null)
				_statHost.Visibility = Visibility.Visible;
			// The scroll offset is saved and restored around the content swap, so a settings
			// change does not jump back to the top.
			var keep = _resultScroll.VerticalOffset;
			UIElement body;
			// "coach" and "overview" build the same tab. Any other unknown key, including
			// "summary", gets the charts tab.
			switch (_resultTab)
			{
				case "coach": body = BuildOverviewTab(); break;
				case "breakdown": body = _exploreClassic ? ClassicTableWithBack() : BuildExploreTab(); break;
				case "trades": body = BuildTradesTab(); break;
				case "verdict": body = BuildVerdictTab(); break;
				case "windows": body = BuildWindowsTab(); break;
				case "curve": body = BuildCurveTab(); break;
				case "when": body = BuildWhenTab(); break;
				case "overview": body = BuildOverviewTab(); break;
				default: body = BuildSummaryTab(); break;
			}
			// Records whether this body was drawn in the narrow layout.
			_bodyDrawnNarrow = NarrowBody;
			var gutter = Gutter;
			var column = new StackPanel { Margin = new Thickness(gutter, 14, gutter, 24) };
			column.Children.Add(body);
			_resultScroll.Content = column;
			ScaleFonts(column);
			// While the flag is set, any guarded Checked handler that fires during RefreshColors
			// returns early. The finally clears the flag even if RefreshColors throws.
			_buildingBody = true;
			try
			{
				RefreshColors();
			}
			finally { _buildingBody = false; }
			_resultScroll.ScrollToVerticalOffset(keep);
		}

		// ------------------------------------------------------------------
		// Results
		// ------------------------------------------------------------------

		private UIElement BuildSummaryTab()
		{
			var stack = new StackPanel();
			var eq = _equity;
			// Costs count as on when either commission or slippage is above zero.
			bool afterCosts = _s.Sizing.CommissionPerTrade > 0 || _s.Sizing.SlippagePerShare > 0;

			// The curve before costs, with the curves after costs over it when a cost is on.
			var series = new List<OmSeries> { new OmSeries
			{
				Name = "Before costs",
				Values = eq.Curve.Select(p => p.Gross).ToArray(),
				BrushKey = afterCosts ? "TextDimBrush" : "AccentBrush",
				Thickness = afterCosts ? 1.2 : 1.8,
				Fill = !afterCosts
			}
			};
			// With costs on, the gross line is dimmed, thinner and unfilled. The after-commission
			// line is added only when commission is above zero. The final after-all-costs line
			// carries the accent and fill, even when slippage is the only cost.
			if (afterCosts)
			{
				if (_s.Sizing.CommissionPerTrade > 0)
					series.Add(new OmSeries
					{
						Name = "After commission",
						Values = eq.Curve.Select(p => p.AfterCommission).ToArray(),
						BrushKey = "TextMutedBrush",
						Thickness = 1.2
					});
				series.Add(new OmSeries
				{
					Name = "After commission and slippage",
					Values = eq.Curve.Select(p => p.AfterCosts).ToArray(),
					BrushKey = "AccentBrush",
					Thickness = 1.8,
					Fill = true
				});
			}
			var curve = new OmChart
			{
				Kind = OmChartKind.Lines,
				Series = series,
				Baseline = _s.Sizing.StartingEquity,
				Title = "Account, trade by trade",
				Height = 240,
				Labels = eq.Curve.Select(p => p.Trade.ExitDay.ToString("MM/dd", CultureInfo.CurrentCulture)).ToList(),
				Describe = i => i < eq.Curve.Count ? DescribeCurvePoint(eq.Curve[i]) : null
			};
			// A click opens the trade's exit day or entry day, following the basis chosen in the
			// sizing bar.
			curve.CategoryClicked += i =>
			{
				if (i < eq.Curve.Count)
					SelectDay(_s.Sizing.UseExitDay ? eq.Curve[i].Trade.ExitDay : eq.Curve[i].Trade.EntryDay);
			};
			stack.Children.Add(ChartCard(curve));
			var top = new Grid();
			top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

			var days = new OmChart
			{
				Kind = OmChartKind.Bars,
				Title = "Result of each day",
				Height = 190,
				Series = new List<OmSeries>
				{
					new OmSeries
					{
						Name = "Day",
						Values = eq.Series.Select(d => d.Profit).ToArray()
					}
				},
				Labels = eq.Series.Select(d => d.Day.ToString("MM/dd", CultureInfo.CurrentCulture)).ToList(),
				Baseline = 0,
				Describe = i => i < eq.Series.Count ? eq.Series[i].Day.ToString("ddd MMM d", CultureInfo.CurrentCulture) + "\n"
					+ Money(eq.Series[i].Profit, 0, true) + " · " + eq.Series[i].Trades + " trades" : null
			};
			// Only bars for days that had trades respond to a click.
			days.CategoryClicked += i =>
			{
				if (i < eq.Series.Count && eq.Series[i].Trades > 0)
					SelectDay(eq.Series[i].Day);
			};
			var daysCard = ChartCard(days);
			daysCard.Margin = new Thickness(0, 0, 6, 12);
			top.Children.Add(daysCard);

			var drawdown = new OmChart
			{
				Kind = OmChartKind.Lines,
				Title = "How far under its high the account was (%)",
				Height = 190,
				ValueFormat = "N1",
				Baseline = 0,
				Series = new List<OmSeries>
				{
					new OmSeries
					{
						Name = "Drawdown",
						Values = eq.Curve.Select(p => p.DrawdownPercent).ToArray(),
						BrushKey = "LossBrush",
						Fill = true
					}
				},
				Labels = eq.Curve.Select(p => p.Trade.ExitDay.ToString("MM/dd", CultureInfo.CurrentCulture)).ToList()
			};
			var drawdownCard = ChartCard(drawdown);
			drawdownCard.Margin = new Thickness(6, 0, 0, 12);
			Grid.SetColumn(drawdownCard, 1);
			top.Children.Add(drawdownCard);
			// In narrow mode the second column is removed, and the drawdown card moves to a second
			// row under the day chart.
			if (NarrowBody)
			{
				// Stacked, and with the gap of the single column rather than the one beside it.
				top.ColumnDefinitions.RemoveAt(1);
				top.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				top.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				daysCard.Margin = new Thickness(0, 0, 0, 12);
				drawdownCard.Margin = new Thickness(0, 0, 0, 12);
				Grid.SetColumn(drawdownCard, 0);
				Grid.SetRow(drawdownCard, 1);
			}
			stack.Children.Add(top);

			var buying = new OmChart
			{
				Kind = OmChartKind.Lines,
				Title = "Money needed to enter each trade",
				Height = 170,
				Baseline = _s.Sizing.StartingEquity * 4,
				Series = new List<OmSeries>
				{
					new OmSeries
					{
						Name = "Buying power",
						Values = eq.Curve.Select(p => p.BuyingPower).ToArray(),
						BrushKey = "AccentBrush",
						Fill = true
					}
				},
				Labels = eq.Curve.Select(p => p.Trade.EntryDay.ToString("MM/dd", CultureInfo.CurrentCulture)).ToList()
			};
			stack.Children.Add(ChartCard(buying));
			stack.Children.Add(Muted("The dashed line is four times the starting equity: what a margin account offers a day trader. A curve above it needs a bigger account or smaller trades.", 11));

			stack.Children.Add(new TextBlock { Text = "Calendar", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 8) });
			stack.Children.Add(BuildCalendar(null));

			stack.Children.Add(new TextBlock { Text = "What was tested", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 8) });
			stack.Children.Add(Card(TestedPanel(), null));
			return stack;
		}

		/// <summary>Every chart sits on a card.</summary>
		private Border ChartCard(OmChart chart) =>
			new Border { Style = S("Om.Card"), Padding = new Thickness(6), Margin = new Thickness(0, 0, 0, 12), Child = chart };

		private string DescribeCurvePoint(OmCurvePoint p)
		{
			var t = p.Trade;
			return t.Symbol + "  " + t.ExitTime.ToString("MMM d  h:mm tt", CultureInfo.CurrentCulture) + "\n" +
				"Trade " + Money(t.Gross, 0, true) + "  (" + Signed(t.MovePercent, "0.##") + "%)\n" +
				"Account " + Money(p.AfterCosts, 0);
		}

		/// <summary>The setup as it was tested, and when it was run.</summary>
		private UIElement TestedPanel()
		{
			// Uses the same fallback as the chip row, so both describe the same setup.
			var su = _run.Setup ?? _s.Setup;
			var panel = new StackPanel();
			var about = new TextBlock
			{
				Text = su.Sentence(_run.Name, MarketOpen, MarketClose),
				TextWrapping = TextWrapping.Wrap,
				FontSize = 13
			};
			panel.Children.Add(about);
			// A run loaded from a file has no run time to show. The file's row count is added
			// whenever loaded data exists.
			var note = _run.FromFile
				? "Loaded from a file; the settings it was made with are not in it."
				: "Run " + _run.RanAt.ToString("MMM d, h:mm tt", CultureInfo.CurrentCulture) + ".";
			var info = Muted(note + (_run.Loaded != null ? "  " + _run.Loaded.RowsRead.ToString("N0", CultureInfo.CurrentCulture) + " trades in the file." : ""), 11);
			info.Margin = new Thickness(0, 8, 0, 0);
			panel.Children.Add(info);
			return panel;
		}
	}
}
