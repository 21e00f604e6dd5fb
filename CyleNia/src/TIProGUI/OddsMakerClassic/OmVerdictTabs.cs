/*
 * Builds two WPF tabs from one finished run's quantitative result. The verdict tab shows the
 * pass/warn/fail word, the reasons behind it and the actions it allows. The windows tab compares
 * the look-back windows side by side and shows where the longest window's profit came from.
 * Styling, card chrome, day selection and slice checks are all handed in as delegates by the
 * owning view, so this class keeps no state beyond those references. The acknowledgment tick is
 * read and written through the view, so a rebuilt tab starts from the tick already given.
 */
using System;
using CyleNia.TIProGUI.OddsMakerV2;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
	/// <summary>
	/// The Quant lens's verdict and look-back windows tabs, drawn for the classic view and for
	/// OddsMakerV2View alike: the run, its figures and the acknowledgment tick are the view's, and
	/// so are the card helpers, the day pick and the slice checks the tabs use.
	/// </summary>
	internal sealed class OmVerdictTabs
	{
		private readonly OmQuantResult _quant;
		private readonly OmRunResult _run;
		private readonly OddsMakerV2Settings _s;
		/// <summary>
		/// Used only through the _acknowledged property, so the tick itself lives in the owning
		/// view rather than in this object.
		/// </summary>
		private readonly Func<bool> _getAcknowledged;
		private readonly Action<bool> _setAcknowledged;
		/// <summary>
		/// Receives the action keys "keeper", "applysettings" and "labjson" from the verdict tab's
		/// buttons. It is invoked with ?., so a null delegate leaves those buttons inert.
		/// </summary>
		private readonly Action<string> ActionRequested;
		/// <summary>
		/// Resolves a named style such as "Mc.Button" or "Om.Card". Muted, Label and Card likewise
		/// build the view's standard muted text, section caption and card border.
		/// </summary>
		private readonly Func<string, Style> S;
		private readonly Func<string, double, TextBlock> Muted;
		private readonly Func<string, TextBlock> Label;
		private readonly Func<UIElement, Border> Card;
		private readonly Action<DateTime> SelectDay;
		/// <summary>
		/// Given the window list and the longest window. Its element is placed between the
		/// profit-source cards and the outlier days.
		/// </summary>
		private readonly Func<List<OmWindow>, OmWindow, UIElement> BuildSliceChecks;

		internal OmVerdictTabs(OmQuantResult quant, OmRunResult run, OddsMakerV2Settings s, Func<bool> getAcknowledged,
			Action<bool> setAcknowledged, Action<string> actionRequested, Func<string, Style> style, Func<string, double, TextBlock> muted,
			Func<string, TextBlock> label, Func<UIElement, Border> card, Action<DateTime> selectDay,
			Func<List<OmWindow>, OmWindow, UIElement> buildSliceChecks)
		{
			_quant = quant; _run = run; _s = s;
			_getAcknowledged = getAcknowledged; _setAcknowledged = setAcknowledged; ActionRequested = actionRequested;
			S = style; Muted = muted; Label = label; Card = card; SelectDay = selectDay; BuildSliceChecks = buildSliceChecks;
		}

		/// <summary>
		/// Forwards to the view's getter and setter on every access, so a later read after the
		/// checkbox click sees the value just stored.
		/// </summary>
		private bool _acknowledged
		{
			get { return _getAcknowledged(); }
			set { _setAcknowledged(value); }
		}

		/// <summary>Whole dollars with a sign, as the verdict's cards show a result.</summary>
		private static string Money(double v) => OddsMakerV2View.Money(v, 0, true);

		/// <summary>
		/// Delegates to the view's formatter, so the windows tab signs percentages exactly as the
		/// view does.
		/// </summary>
		private static string Signed(double v, string format) => OddsMakerV2View.Signed(v, format);

		// ---------- The verdict ------------------------------------------------

		internal UIElement BuildVerdictTab()
		{
			var root = new StackPanel();
			// With no result, or no longest window, only a message is shown. Everything below
			// dereferences Longest and Verdict without further checks.
			if (_quant == null || _quant.Longest == null)
			{
				root.Children.Add(Muted("There is nothing to judge: the run returned no trades.", 13.0));
				return root;
			}
			var w = _quant.Longest;
			var v = _quant.Verdict;
			// Pass maps to GainBrush and Fail to LossBrush; any other level falls to WorkingBrush.
			// The same key colours both the tag border and the verdict word.
			string brush = v.Level == OmVerdictLevel.Pass ? "GainBrush" : (v.Level == OmVerdictLevel.Fail ? "LossBrush" : "WorkingBrush");

			var head = new Grid();
			head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

			var tag = new Border
			{
				CornerRadius = new CornerRadius(8), Padding = new Thickness(18.0, 8.0, 18.0, 8.0),
				Margin = new Thickness(0.0, 0.0, 16.0, 0.0), VerticalAlignment = VerticalAlignment.Top,
				BorderThickness = new Thickness(2.0)
			};
			// A resource reference rather than a fixed brush, so the colour follows the resource
			// if it is replaced at run time.
			tag.SetResourceReference(Border.BorderBrushProperty, brush);
			var verdictText = new TextBlock
			{
				Text = v.Word, FontSize = 24.0, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center
			};
			verdictText.SetResourceReference(TextBlock.ForegroundProperty, brush);
			AutomationProperties.SetAutomationId(verdictText, "VerdictWord");
			tag.Child = verdictText;
			head.Children.Add(tag);

			var headText = new StackPanel();
			// The run's own setup wins; the settings' setup is used only when the run has none.
			// Long selects "Buying", anything else "Shorting".
			string side = (_run.Setup ?? _s.Setup).Long ? "Buying" : "Shorting";
			string name = string.IsNullOrWhiteSpace(_run.Name) ? "the strategy" : _run.Name;
			// Win rate is rounded to a whole percent and N gets group separators from the current
			// culture. For example, 57.6 and 1234 read "won 58% of 1,234 trades" in an English
			// culture.
			var line = new TextBlock
			{
				TextWrapping = TextWrapping.Wrap, FontSize = 15.0, FontWeight = FontWeights.SemiBold,
				Text = side + " " + name + " won " + w.WinRatePercent.ToString("0", CultureInfo.CurrentCulture) + "% of "
					+ w.N.ToString("N0", CultureInfo.CurrentCulture) + " trades: " + Money(w.Net) + " over " + w.Days + " days, after costs."
			};
			headText.Children.Add(line);
			var basis = Muted(BasisText(w), 11.0);
			basis.Margin = new Thickness(0.0, 4.0, 0.0, 0.0);
			headText.Children.Add(basis);
			Grid.SetColumn(headText, 1);
			head.Children.Add(headText);
			root.Children.Add(Card(head));

			// When the thresholds carry IsPlaceholder, a notice on the soft accent background sits
			// between the head card and the reasons card.
			if (_quant.Thresholds.IsPlaceholder)
			{
				var ph = new Border
				{
					CornerRadius = new CornerRadius(6), Padding = new Thickness(12.0, 7.0, 12.0, 7.0),
					Margin = new Thickness(0.0, 0.0, 0.0, 12.0)
				};
				ph.SetResourceReference(Border.BackgroundProperty, "AccentBrushSoft");
				ph.Child = new TextBlock
				{
					TextWrapping = TextWrapping.Wrap, FontSize = 12.0,
					Text = "PLACEHOLDER thresholds: judged against numbers that are a conservative starting point, not yet signed by "
						+ "Jordan Ellery. The method is his; the verdict is not final until the numbers are."
				};
				root.Children.Add(ph);
			}

			var why = new StackPanel();
			// The caption is just "WHY" when there are no reasons; otherwise it names the verdict
			// word.
			why.Children.Add(Label(v.Reasons.Count == 0 ? "WHY" : "WHY IT IS " + v.Word));
			if (v.Reasons.Count == 0)
			{
				why.Children.Add(new TextBlock
				{
					Text = "Nothing was flagged at these thresholds: the profit comes from many days and many names, it holds up when the "
						+ "biggest moves are capped, and the shorter look-backs agree.",
					TextWrapping = TextWrapping.Wrap
				});
			}
			// Sorted by the Severity enum's value, highest first. Reasons of equal severity keep
			// their original order, because OrderByDescending is stable. Any severity other than
			// Fail is labelled WARN.
			foreach (OmReason r in v.Reasons.OrderByDescending(x => x.Severity))
			{
				var row = new Grid { Margin = new Thickness(0.0, 0.0, 0.0, 8.0) };
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54.0) });
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

				var sev = new TextBlock
				{
					Text = r.Severity == OmVerdictLevel.Fail ? "FAIL" : "WARN", FontSize = 11.0,
					FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Top,
					Margin = new Thickness(0.0, 2.0, 0.0, 0.0)
				};
				sev.SetResourceReference(TextBlock.ForegroundProperty, r.Severity == OmVerdictLevel.Fail ? "LossBrush" : "WorkingBrush");
				var text = new TextBlock { Text = r.Text, TextWrapping = TextWrapping.Wrap };
				Grid.SetColumn(text, 1);
				row.Children.Add(sev);
				row.Children.Add(text);
				why.Children.Add(row);
			}
			root.Children.Add(Card(why));

			var actions = new StackPanel();
			actions.Children.Add(Label("WHAT YOU CAN DO WITH IT"));
			CheckBox ack = null;
			// The checkbox exists only when the verdict needs an acknowledgment. Its starting
			// state comes from the view's stored tick.
			if (v.NeedsAcknowledgment)
			{
				ack = new CheckBox
				{
					Style = S("Mc.Check"), Content = "I have read why this is a WARN",
					Margin = new Thickness(0.0, 0.0, 0.0, 10.0), IsChecked = _acknowledged, Focusable = false
				};
				AutomationProperties.SetAutomationId(ack, "Acknowledge");
				actions.Children.Add(ack);
			}
			var bar = new WrapPanel();
			var keeper = new Button
			{
				Content = "Save as a keeper…", Style = S("Mc.PrimaryButton"), Padding = new Thickness(16.0, 7.0, 16.0, 7.0),
				Margin = new Thickness(0.0, 0.0, 8.0, 8.0), Focusable = false
			};
			AutomationProperties.SetAutomationId(keeper, "SaveKeeper");
			// A blocking verdict always disables the keeper button. Otherwise it is enabled unless
			// an acknowledgment is needed and not yet given. For example, a WARN that needs one,
			// with the box unticked, is disabled.
			keeper.IsEnabled = !v.BlocksKeeper && (!v.NeedsAcknowledgment || _acknowledged);
			// The tooltip follows the same three cases in the same order of precedence as the
			// enabling rule above.
			keeper.ToolTip = v.BlocksKeeper ? "A FAIL cannot be a keeper."
				: (v.NeedsAcknowledgment && !_acknowledged ? "Read the warnings and tick the box first." : "Save the result, with its verdict, as a keeper.");
			keeper.Click += (s, e) => { ActionRequested?.Invoke("keeper"); };
			bar.Children.Add(keeper);

			var apply = new Button
			{
				Content = "Apply these settings to the strategy", Style = S("Mc.Button"), Padding = new Thickness(14.0, 7.0, 14.0, 7.0),
				Margin = new Thickness(0.0, 0.0, 8.0, 8.0), Focusable = false
			};
			AutomationProperties.SetAutomationId(apply, "ApplySettings");
			apply.ToolTip = "Makes these the strategy's own OddsMaker settings. A test never does this by itself.";
			apply.Click += (s, e) => { ActionRequested?.Invoke("applysettings"); };
			bar.Children.Add(apply);

			var labJson = new Button
			{
				Content = "Save the result (Lab format)…", Style = S("Mc.Button"), Padding = new Thickness(14.0, 7.0, 14.0, 7.0),
				Margin = new Thickness(0.0, 0.0, 8.0, 8.0), Focusable = false
			};
			labJson.Click += (s, e) => { ActionRequested?.Invoke("labjson"); };
			bar.Children.Add(labJson);
			actions.Children.Add(bar);

			// The note follows the same precedence as the keeper rule: the blocking text first,
			// then the acknowledgment text, then the all-clear.
			var note = Muted(v.BlocksKeeper
				? "A FAIL blocks a keeper, and anything sent anywhere as one. Applying the settings only saves your own configuration, "
					+ "so it asks you to confirm instead."
				: (v.NeedsAcknowledgment ? "A WARN can be kept by someone who has read why." : "Nothing stands in the way."), 11.0);
			actions.Children.Add(note);
			if (ack != null)
			{
				// Stores the new tick in the view and re-evaluates the keeper button. This handler
				// exists only when NeedsAcknowledgment is true, so the shorter condition gives the
				// same result as the rule applied at build time.
				ack.Click += (s, e) =>
				{
					_acknowledged = ack.IsChecked == true;
					keeper.IsEnabled = !v.BlocksKeeper && _acknowledged;
				};
			}
			root.Children.Add(Card(actions));
			return root;
		}

		/// <summary>
		/// Uses "?" when there is no anchor day. The wording says whether the anchor was inferred,
		/// and whether trades are counted by exit day or by entry day.
		/// </summary>
		private string BasisText(OmWindow w)
		{
			string anchor = _quant.AnchorDay.HasValue ? _quant.AnchorDay.Value.ToString("MMM d", CultureInfo.CurrentCulture) : "?";
			return "The " + w.Days + " test days end on " + anchor + (_quant.AnchorInferred
				? " (the last day a trade was entered: the run's own calendar was not known)" : " (the run's last entry day)")
				+ "; each trade counts on the day it " + (_quant.ByExitDay ? "closes" : "opens") + ", as the Calendar does.";
		}

		// ---------- The windows compared --------------------------------------

		internal UIElement BuildWindowsTab()
		{
			// Same guard as the verdict tab: without a longest window there is nothing to
			// tabulate.
			var root = new StackPanel();
			if (_quant == null || _quant.Longest == null)
			{
				root.Children.Add(Muted("There is nothing to compare: the run returned no trades.", 13.0));
				return root;
			}
			var th = _quant.Thresholds;
			var windows = _quant.Windows;
			OmWindow longest = _quant.Longest;

			// Column 0 holds the row captions at a fixed 230 pixels. Each window gets an equal
			// star column that never shrinks below 96.
			var table = new Grid();
			table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230.0) });
			foreach (OmWindow w in windows) table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star), MinWidth = 96.0 });

			int row = 0;
			// Appends one table row per call, with the caption in column 0 and one cell per
			// window. An unavailable window shows a dash and is never coloured. The longest window
			// is picked out by reference identity and drawn semibold. The closure advances the
			// shared row counter after each row.
			Action<string, Func<OmWindow, string>, Func<OmWindow, string>> addRow = (caption, text, brush) =>
			{
				table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				var c = new TextBlock { Text = caption, Margin = new Thickness(0.0, 5.0, 8.0, 5.0) };
				c.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
				Grid.SetRow(c, row);
				table.Children.Add(c);
				for (int i = 0; i < windows.Count; i++)
				{
					OmWindow w = windows[i];
					var t = new TextBlock
					{
						Text = w.Available ? text(w) : "—", Margin = new Thickness(0.0, 5.0, 0.0, 5.0),
						HorizontalAlignment = HorizontalAlignment.Right,
						FontWeight = ReferenceEquals(w, longest) ? FontWeights.SemiBold : FontWeights.Normal
					};
					string b = (w.Available && brush != null) ? brush(w) : null;
					if (b != null) t.SetResourceReference(TextBlock.ForegroundProperty, b);
					Grid.SetRow(t, row);
					Grid.SetColumn(t, i + 1);
					table.Children.Add(t);
				}
				row++;
			};

			// The header row gets its own definition. Its panels never set Grid.Row, so they sit
			// in row 0 by default.
			table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			for (int i = 0; i < windows.Count; i++)
			{
				OmWindow w = windows[i];
				var h = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0.0, 0.0, 0.0, 6.0) };
				h.Children.Add(new TextBlock { Text = w.Days + " days", FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Right });
				var span = Muted(w.Available ? w.From.ToString("MMM d", CultureInfo.CurrentCulture) + " to " + w.To.ToString("MMM d", CultureInfo.CurrentCulture) : "the run is shorter", 10.0);
				span.HorizontalAlignment = HorizontalAlignment.Right;
				h.Children.Add(span);
				Grid.SetColumn(h, i + 1);
				table.Children.Add(h);
			}

			// The header above did not go through addRow, so the counter is moved past it by hand.
			// Without this, the first data row would overlap the headers.
			row = 1;

			// NaN leaves the text uncoloured. Only a factor strictly above 1.0 is a gain, so
			// exactly 1.0 shows as a loss.
			Func<OmWindow, string> byProfitFactor = w => double.IsNaN(w.ProfitFactor) ? null : (w.ProfitFactor > 1.0 ? "GainBrush" : "LossBrush");
			addRow("Trading days", w => w.TradingDays.ToString(), null);
			// The quiet share is the no-entry days divided by the trading days. For example, 5 of
			// 20 gives 0.25, which is amber when it reaches th.QuietShareWarn. A window with no
			// trading days is skipped, which avoids dividing by zero.
			addRow("Days it entered nothing", w => w.DaysWithNoEntries.ToString(), w =>
				(w.TradingDays > 0 && ((double) w.DaysWithNoEntries / w.TradingDays) >= th.QuietShareWarn) ? "WorkingBrush" : (string) null);
			addRow("Trades", w => w.N.ToString("N0", CultureInfo.CurrentCulture), null);
			addRow("Winners", w => w.WinRatePercent.ToString("0.#", CultureInfo.CurrentCulture) + "%", null);
			// Pf's "no losses" wording is shortened to ∞ to fit the narrow column. The same
			// replacement is used wherever a factor is shown.
			addRow("Profit factor", w => OmQuant.Pf(w.ProfitFactor).Replace("no losses", "∞"), byProfitFactor);
			addRow("… with each move capped at $" + th.WinsorCapPerShare.ToString("0.##", CultureInfo.CurrentCulture) + " a share", w => OmQuant.Pf(w.WinsorizedProfitFactor).Replace("no losses", "∞"),
				w => double.IsNaN(w.WinsorizedProfitFactor) ? null : (w.WinsorizedProfitFactor > 1.0 ? "GainBrush" : "LossBrush"));
			addRow("Profit factor, equal dollars a trade", w => OmQuant.Pf(w.PercentProfitFactor).Replace("no losses", "∞"), null);
			addRow("… with each move capped at " + th.WinsorCapPercent.ToString("0.##", CultureInfo.CurrentCulture) + "%",
				w => OmQuant.Pf(w.WinsorizedPercentProfitFactor).Replace("no losses", "∞"),
				w => double.IsNaN(w.WinsorizedPercentProfitFactor) ? null : (w.WinsorizedPercentProfitFactor > 1.0 ? "GainBrush" : "LossBrush"));
			// A net of exactly zero keeps the default foreground.
			addRow("Result after costs", w => Money(w.Net), w => w.Net > 0 ? "GainBrush" : (w.Net < 0 ? "LossBrush" : (string) null));
			// A NaN return is shown as a dash inside an available column, alongside the dash used
			// for unavailable ones.
			addRow("Return on the starting equity", w => double.IsNaN(w.ReturnPercent) ? "—" : Signed(w.ReturnPercent, "0.#") + "%", null);
			addRow("Average move a trade", w => Signed(w.ExpectancyPercent, "0.###") + "%", null);
			addRow("Winning days / days it closed trades", w => w.PositiveDays + " / " + w.ActiveDays, null);
			addRow("Names that made money / traded", w => w.PositiveSymbols + " / " + w.Symbols, null);

			var tableCard = Card(table);
			root.Children.Add(tableCard);

			root.Children.Add(new TextBlock
			{
				Text = "Where the profit of the " + longest.Days + " days came from", FontSize = 15.0, FontWeight = FontWeights.SemiBold,
				Margin = new Thickness(0.0, 6.0, 0.0, 8.0)
			});
			var sources = new WrapPanel();
			// Each source card is coloured by its own warn and fail share thresholds. BEST NAME
			// passes 1.0 for both, so it is coloured only when the share reaches 100%, and then in
			// the fail colour because fail is tested first.
			sources.Children.Add(ShareCard("BEST TRADE", longest.TopTrade, th.TopTradeShareWarn, th.TopTradeShareFail, "winning trades", longest.TopTrade.Label));
			sources.Children.Add(ShareCard("BEST DAY", longest.TopDay, th.TopDayShareWarn, th.TopDayShareFail, "winning days", longest.TopDay.Label));
			sources.Children.Add(ShareCard("BEST NAME ON ONE DAY", longest.TopSymbolDay, th.TopSymbolDayShareWarn, th.TopSymbolDayShareFail, "winning name-days", longest.TopSymbolDay.Label));
			sources.Children.Add(ShareCard("BEST NAME", longest.TopSymbol, 1.0, 1.0, "names that made money", longest.TopSymbol.Label));
			root.Children.Add(sources);
			// The slice checks come from the view's delegate. They receive the whole window list,
			// not only the longest window.
			root.Children.Add(BuildSliceChecks(windows, longest));

			var outliers = new StackPanel();
			outliers.Children.Add(Label("OUTLIER DAYS"));
			// The explanation appears only when an outlier threshold was computed. The list below
			// is shown either way, with "None." when it is empty.
			if (!double.IsNaN(longest.OutlierThreshold))
				outliers.Children.Add(Muted("A day is an outlier when it holds at least " + OmQuant.Pct(longest.OutlierThreshold) + " of what the winning days made: "
					+ th.OutlierDayMultiple.ToString("0.#", CultureInfo.CurrentCulture) + " times the equal share of " + OmQuant.Pct(longest.EqualDayShare)
					+ " (" + longest.PositiveDays + " winning days).", 11.0));
			if (longest.OutlierDays.Count == 0) outliers.Children.Add(new TextBlock { Text = "None.", Margin = new Thickness(0.0, 6.0, 0.0, 0.0) });
			foreach (OmOutlierDay d in longest.OutlierDays)
			{
				OmOutlierDay od = d;
				var b = new Button
				{
					Style = S("Mc.Button"), Margin = new Thickness(0.0, 6.0, 0.0, 0.0), HorizontalContentAlignment = HorizontalAlignment.Left,
					Focusable = false, Padding = new Thickness(10.0, 6.0, 10.0, 6.0),
					Content = od.Day.ToString("ddd MMM d", CultureInfo.CurrentCulture) + "   " + Money(od.Profit) + "   " + OmQuant.Pct(od.Share)
						+ " of the winning days' profit   ·   " + od.TopSymbol + " " + Money(od.TopSymbolProfit) + "   ·   " + od.Trades + " trades"
				};
				// Each outlier day is a button that hands its day back to the view.
				b.Click += (s, e) => SelectDay(od.Day);
				outliers.Children.Add(b);
			}
			root.Children.Add(Card(outliers));

			// The in-sample and out-of-sample cards appear only when the result reports that a
			// split was possible.
			if (_quant.Split.Available)
			{
				OmSplit sp = _quant.Split;
				var pair = new Grid();
				pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
				pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
				pair.Children.Add(HalfCard("IN SAMPLE · " + sp.InSample.From.ToString("MMM d", CultureInfo.CurrentCulture) + " to " + sp.InSample.To.ToString("MMM d", CultureInfo.CurrentCulture), sp.InSample));
				var oos = HalfCard("OUT OF SAMPLE · " + sp.OutOfSample.From.ToString("MMM d", CultureInfo.CurrentCulture) + " to " + sp.OutOfSample.To.ToString("MMM d", CultureInfo.CurrentCulture), sp.OutOfSample);
				Grid.SetColumn(oos, 1);
				pair.Children.Add(oos);

				// The heading shows the in-sample share and its complement as whole percentages.
				// For example, an InSampleShare of 0.7 reads "70% / 30%".
				root.Children.Add(new TextBlock { Text = "Split by date (" + (th.InSampleShare * 100.0).ToString("0", CultureInfo.CurrentCulture)
					+ "% / " + ((1.0 - th.InSampleShare) * 100.0).ToString("0", CultureInfo.CurrentCulture) + ")",
					FontSize = 15.0, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0.0, 6.0, 0.0, 8.0) });
				root.Children.Add(pair);
				root.Children.Add(Muted("Nothing was fitted to the earlier part: this is simply the same result read in two chronological pieces. "
					+ "It is out-of-sample only in that sense.", 11.0));
			}
			return root;
		}

		/// <summary>
		/// The share value is coloured red at or above fail, amber at or above warn, and left plain
		/// when NaN or below both. For example, with warn 0.25 and fail 0.4, a share of 0.3 is
		/// amber. With no count to divide by, the note reads "no profit to share", and a zero
		/// amount is left off the label line.
		/// </summary>
		private Border ShareCard(string title, OmShare share, double warn, double fail, string of, string label)
		{
			var s = new StackPanel();
			s.Children.Add(new TextBlock { Text = title, Style = S("Om.Label") });
			var val = new TextBlock { Text = OmQuant.Pct(share.Share), Style = S("Om.Value"), Margin = new Thickness(0.0, 2.0, 0.0, 1.0) };
			string b = double.IsNaN(share.Share) ? null : (share.Share >= fail ? "LossBrush" : (share.Share >= warn ? "WorkingBrush" : null));
			if (b != null) val.SetResourceReference(TextBlock.ForegroundProperty, b);
			s.Children.Add(val);
			s.Children.Add(new TextBlock { Text = share.Of > 0 ? "of the profit of " + share.Of + " " + of : "no profit to share", Style = S("Om.Note") });
			s.Children.Add(new TextBlock { Text = label + (share.Amount != 0 ? "  " + Money(share.Amount) : ""), Style = S("Om.Note"), TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap });
			return new Border { Style = S("Om.Card"), Child = s, Margin = new Thickness(0.0, 0.0, 10.0, 10.0), MinWidth = 190.0, MaxWidth = 300.0 };
		}

		/// <summary>
		/// One half of the date split: the profit factor is shown large and coloured like the
		/// windows table, with the trade count, win rate, net, capped factor and day count in a
		/// single note line.
		/// </summary>
		private Border HalfCard(string title, OmWindow w)
		{
			var s = new StackPanel();
			s.Children.Add(new TextBlock { Text = title, Style = S("Om.Label") });
			var pf = new TextBlock { Text = "Profit factor " + OmQuant.Pf(w.ProfitFactor).Replace("no losses", "∞"), Style = S("Om.Value"), Margin = new Thickness(0.0, 4.0, 0.0, 2.0) };
			if (!double.IsNaN(w.ProfitFactor)) pf.SetResourceReference(TextBlock.ForegroundProperty, w.ProfitFactor > 1.0 ? "GainBrush" : "LossBrush");
			s.Children.Add(pf);
			s.Children.Add(new TextBlock
			{
				Style = S("Om.Note"),
				Text = w.N + " trades · " + w.WinRatePercent.ToString("0.#", CultureInfo.CurrentCulture) + "% winners · " + Money(w.Net) + " · capped "
					+ OmQuant.Pf(w.WinsorizedProfitFactor).Replace("no losses", "∞") + " · " + w.TradingDays + " days"
			});
			return new Border { Style = S("Om.Card"), Child = s, Margin = new Thickness(0.0, 0.0, 10.0, 12.0) };
		}
	}
}
