using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CyleNia.TIProGUI.SymbolPlus;

namespace CyleNia.TIProGUI.HollyV2 {

	#region V2-063 · brain 26: die Zeile greift die Änderung eines Ticks auf — ein bewegter Wert flutet kurz und ebbt aus

	/// <summary>
	/// A today row's view model: the prepared text, the logo, and the change highlight.
	/// </summary>
	public sealed class TodayRowVm : INotifyPropertyChanged {

		public event PropertyChangedEventHandler PropertyChanged;
		public TodayRowText T { get; private set; }
		public LogoSource Logo { get; private set; }

		public string Id => T != null ? T.Id : "";

		double _flash;

		/// <summary>Which move the highlight belongs to: none (a new row), a stop step, or a re-entry.</summary>
		HollyFlashKind _flashKind;

		/// <summary>The brightness of the change highlight, 0 when none.</summary>
		public double Flash {
			get { return _flash; }
			set {
				// Changes under 0.002 are dropped so an easing animation does not raise four
				// notifications per tiny step.
				if (Math.Abs(_flash - value) < 0.002) return;
				_flash = value;
				// The three per-kind levels all derive from the flash value, so each must be
				// re-raised with it.
				Raise(nameof(Flash)); Raise(nameof(FlashNew)); Raise(nameof(FlashStop)); Raise(nameof(FlashReentry));
			}
		}

		public HollyFlashKind FlashKind {
			get { return _flashKind; }
			set {
				if (_flashKind == value) return;
				_flashKind = value;
				// A change of kind moves the same brightness to a different colour, so the
				// per-kind levels are re-raised.
				Raise(nameof(FlashNew)); Raise(nameof(FlashStop)); Raise(nameof(FlashReentry));
			}
		}

		/// <summary>Each colour is painted only while its own kind owns the flash.</summary>
		public double FlashNew => _flashKind != HollyFlashKind.None ? 0.0 : _flash;

		public double FlashStop => _flashKind != HollyFlashKind.Stop ? 0.0 : _flash;

		public double FlashReentry => _flashKind != HollyFlashKind.Reentry ? 0.0 : _flash;

		void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		/// <summary>True when the text changed.</summary>
		public bool Update(TodayRowText text) {
			// The Key holds every displayed string, so an equal Key means nothing on screen would
			// change and no notification is raised.
			if (T != null && T.Key == text.Key) return false;
			// The logo is fetched once on first fill and again only when the symbol changes; other
			// text changes reuse it.
			if (Logo == null || T != null && T.Symbol != text.Symbol) Logo = HollyLogos.Get(text.Symbol);
			T = text;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(T)));
			return true;
		}
	}

	/// <summary>
	/// The change highlight itself, one number for the whole sheet: lit at Peak, easing out over Duration.
	/// </summary>
	public static class HollyFlash {
		public static readonly TimeSpan Duration = TimeSpan.FromSeconds(6);
		public const double Peak = 0.42;

		public static double Level(TimeSpan age) {
			// A negative age means the clock stepped back; the highlight stays at full brightness.
			if (age < TimeSpan.Zero) return Peak; // a clock stepped back: stay lit
			// For example, an age of 3 seconds gives t = 0.5, u = 0.5 and a level of 0.42 × 0.25 =
			// 0.105.
			var t = age.TotalSeconds / Duration.TotalSeconds;
			// At or past the six-second duration the highlight is off, so it never goes below
			// zero.
			if (t >= 1) return 0;
			var u = 1 - t;
			return Peak * u * u; // ease-out
		}
	}

	#endregion
	#region V2-052 · brain 22: Vorbereitung der Historikzeile — die statische Hälfte, einmal pro Stand ID

	/// <summary>
	/// The static half of a HISTORICAL row: the ledger facts and the flags, built once per row text.
	/// </summary>
	public sealed class HistRowText {
		public string Id { get; private set; }
		public string Symbol { get; private set; }
		public string Badge { get; private set; }
		public string SubLine { get; private set; }
		public bool IsLong { get; private set; }
		public string SideText { get; private set; }

		public List<RowChip> Chips { get; private set; }
		public RowChip Outcome { get; private set; }
		public RowChip Guide { get; private set; }
		public RowChip Gap { get; private set; }
		public RowChip Carried { get; private set; }

		public string EntryDate { get; private set; }
		public string EntryHms { get; private set; }
		public string TimeInTrade { get; private set; }
		public string Days { get; private set; }
		public string Entry { get; private set; }
		public string StopNote { get; private set; }
		public string Last { get; private set; }
		public string LastNote { get; private set; }
		public string Hero { get; private set; }
		public Tone HeroTone { get; private set; }
		public string Pnl { get; private set; }
		public Tone PnlTone { get; private set; }

		public bool NeedsGapDecision { get; private set; }
		public bool Dim => false;

		// ---- the strip's own strings (brain 25) ----

		public string GapNotice { get; private set; }
		public string GapDetail { get; private set; }
		public string AutoStopText { get; private set; }
		public string ToolTip { get; private set; }
		public string Key { get; private set; }

		public static HistRowText From(HistoricalSignal s, HollySize size = null) {
			var day1 = s.Day1ClosePercent;
			var gap = s.GapVsClosePercent;
			var net = s.NetAtOpenPercent;
			// Dates and times use the invariant culture so the Key stays the same across user
			// locale settings.
			var text = new HistRowText {
				Id = s.Id,
				Symbol = s.Symbol,
				Badge = TodayRowText.BadgeOf(s.Symbol),
				IsLong = s.IsLong,
				SideText = s.IsLong ? "LONG" : "SHORT",
				EntryDate = HollyTimeDisplay.User(s.EntryTime).ToString("MM-dd", System.Globalization.CultureInfo.InvariantCulture),
				EntryHms = HollyTimeDisplay.User(s.EntryTime).ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
				TimeInTrade = s.FromHistory && s.Days == 0 ? HollyMath.FormatMinutes(s.HoldMinutes) : HollyMath.FormatDays(s.Days),
				Days = s.Days.ToString(System.Globalization.CultureInfo.InvariantCulture) + "d",
				Entry = HollyMath.Price(s.Entry),
				Last = s.HasLast ? HollyMath.Price(s.Standing) : "—",
				Hero = s.HasLast ? HollyMath.SignedPercent(s.DirPercent) : "—",
				HeroTone = Tone.Flat,
				Pnl = "—",
				PnlTone = Tone.Flat,
				NeedsGapDecision = s.NeedsGapDecision,
				Chips = new List<RowChip>()
			};
			if (s.HasLast) {
				text.HeroTone = ToneOf(s.DirPercent);
				// With no size given, a default HollySize prices the profit and loss.
				var pnl = (size ?? new HollySize()).Pnl(s.Entry, s.Change);
				text.Pnl = HollyMath.SignedWholeDollars(pnl);
				text.PnlTone = TodayRowText.PnlToneOf(pnl);
			}
			var path = HistoricalBook.PathNote(s);
			// Company and path are joined with a dot only when both are present; either one alone
			// stands by itself.
			text.SubLine = string.IsNullOrEmpty(s.Company) ? path : string.IsNullOrEmpty(path) ? s.Company : s.Company + " · " + path;
			if (s.FromHistory)
				// legacy aggregates carry no stop — show only when known, never a fabricated level
				text.StopNote = s.StopOriginal.HasValue ? "stop " + HollyMath.Level(s.StopOriginal) : "";
			else
				text.StopNote = s.StopNow.HasValue
					? "stop " + HollyMath.Level(s.StopNow) + " (moved)"
					: "stop " + HollyMath.Level(HollyMath.DefaultStop(s.Entry, s.IsLong));
			if (s.FromHistory) {
				// Order matters here: a stopped-out row at last price wins over an exit time, and
				// a known exit price with no exit time leaves the note empty.
				text.LastNote = s.Basis == HistResultBasis.AtLast && s.StoppedOut ? "held at stop " + HollyMath.Level(s.StopLevel)
						: s.ExitTime.HasValue ? "exit " + HollyTimeDisplay.User(s.ExitTime.Value).ToString("M/d H:mm", System.Globalization.CultureInfo.InvariantCulture)
						: s.ExitPrice.HasValue ? "" : "still on";
			} else {
				text.LastNote = day1.HasValue && gap.HasValue
					? "D1 " + HollyMath.SignedPercent(day1.Value) + " · gap " + HollyMath.SignedPercent(gap.Value)
						: s.StoppedOut ? "held at stop " + HollyMath.Level(s.StopLevel) : "";
			}
			// An auto loser reads net.Value, so it is taken to always carry the net-at-open
			// percent.
			if (s.IsAutoLoser)
				text.Gap = new RowChip(
					"Gap↓ · " + HollyMath.SignedPercent(net.Value) + " from entry", Tone.Loss, true,
					"Gapped through its entry on the next open");
			else if (s.Gap == GapDecision.Exit)
				text.Gap = new RowChip("Exited · gap", Tone.Loss, false, null);
			else if (s.Gap == GapDecision.AutoStop || s.Gap == GapDecision.ManualStop)
				text.Gap = new RowChip("Stop adj", Tone.Amber, false, null);
			else if (gap.HasValue && gap.Value < 0) text.Gap = new RowChip("Gap↓", Tone.Loss, false, null);
			// The win check runs first, so a row that is both winner and loser shows win.
			if (s.IsWinner)
				text.Outcome = new RowChip("win", Tone.Gain, false, null);
			else if (s.IsLoser && !s.IsAutoLoser && s.Gap != GapDecision.Exit)
				// gap-exited rows defer to the Exited chip at the lane end
				text.Outcome = new RowChip("lose", Tone.Loss, false, null);
			if (s.Guide != HistGuide.None)
				text.Guide = new RowChip(HistoricalBook.GuideLabel(s.Guide),
					s.Guide == HistGuide.Pivot ? Tone.Amber : s.Guide == HistGuide.Round2 ? Tone.Blue : Tone.Flat,
					false, HistoricalBook.GuideToolTip(s));
			if (s.Carried) text.Carried = new RowChip("Carried", Tone.Blue, false, null);
			// The gap detail reads day1.Value, gap.Value and net.Value, so an auto loser is taken
			// to carry all three.
			if (s.IsAutoLoser) {
				text.GapNotice = "Overnight gap · auto loser";
				text.GapDetail = "Day1 " + HollyMath.SignedPercent(day1.Value) + " → open " + HollyMath.SignedPercent(gap.Value) + " vs close → " + HollyMath.SignedPercent(net.Value) + " from entry";
				text.AutoStopText = s.Day1Close.HasValue ? HollyMath.Level(GapFork.AutoStop(s.Day1Close.Value, s.IsLong)) : "";
			}
			text.ToolTip = s.FromHistory ? HistoricalBook.HistoryToolTip(s) : LedgerLine(s);
			// Every displayed field, tone and chip text goes into the Key; a new field left out
			// here would not refresh the row.
			text.Key = string.Join("|", new string[] {
				text.Id, text.Symbol, text.SubLine, text.SideText, text.EntryDate, text.EntryHms, text.TimeInTrade, text.Days,
				text.Entry, text.StopNote, text.Last, text.LastNote, text.Hero, text.HeroTone.ToString(), text.Pnl, text.PnlTone.ToString(),
				string.Join(",", text.Chips.ConvertAll(c => c.Text + ":" + c.Tone)),
				text.Outcome == null ? "" : text.Outcome.Text,
				text.Guide == null ? "" : text.Guide.Text,
				text.Gap == null ? "" : text.Gap.Text,
				text.Carried == null ? "" : text.Carried.Text,
				text.NeedsGapDecision ? "G" : "", text.AutoStopText ?? "", text.ToolTip
			});
			return text;
		}

		/// <summary>Profit says gain, loss says loss, within 0.05 percent of zero sits flat.</summary>
		public static Tone ToneOf(double percent) => Math.Abs(percent) < 0.05 ? Tone.Flat : (percent > 0 ? Tone.Gain : Tone.Loss);

		/// <summary>
		/// The prose testimony of one row's truth.
		/// </summary>
		public static string LedgerLine(HistoricalSignal s) {
			var day1 = s.Day1ClosePercent;
			var gap = s.GapVsClosePercent;
			var net = s.NetAtOpenPercent;
			// Without a day-one close there is no ledger line at all, even when other figures
			// exist.
			if (!day1.HasValue) return "";
			var line = new StringBuilder("Day 1 closed " + HollyMath.SignedPercent(day1.Value));
			if (gap.HasValue) line.Append(" · Next open " + HollyMath.SignedPercent(gap.Value) + " vs close");
			if (net.HasValue) line.Append(" · Net at open " + HollyMath.SignedPercent(net.Value) + " from entry");
			if (s.Gap != GapDecision.None) line.Append(" · " + (s.Gap == GapDecision.Exit ? "Exited at the open" : "Stop " + HollyMath.Price(s.StopNow)));
			return line.ToString();
		}
	}

	/// <summary>A historical row's view model: the prepared text, the logo, and the row's own open state.</summary>
	public sealed class HistRowVm : INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;
		public HistRowText T { get; private set; }
		public LogoSource Logo { get; private set; }
		public string Id => T != null ? T.Id : "";

		bool _manualOpen;

		/// <summary>The row's own toggle.</summary>
		public bool ManualOpen {
			get { return _manualOpen; }
			set { if (_manualOpen != value) { _manualOpen = value; Raise(nameof(ManualOpen)); } }
		}

		string _problem = "";

		/// <summary>
		/// The row's open-form input line, kept on the row; null is stored as empty.
		/// </summary>
		public string Problem {
			get { return _problem; }
			// Null is stored as empty, so assigning null to an empty field raises nothing.
			set { value = value ?? ""; if (_problem != value) { _problem = value; Raise(nameof(Problem)); } }
		}

		void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		/// <summary>True when the text changed.</summary>
		public bool Update(HistRowText text) {
			if (T != null && T.Key == text.Key) return false;
			if (Logo == null || T != null && T.Symbol != text.Symbol) Logo = HollyLogos.Get(text.Symbol);
			T = text;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(T)));
			return true;
		}
	}

	#endregion
	#region V2-047 · brain 22: Strategie-Zeile — Vorbereitung und Synchro

	/// <summary>One strategy row's view model.</summary>
	public sealed class StrategyRowVm : INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;
		public StrategyRowText T { get; private set; }
		public string Id => T != null ? T.Key : "";

		public bool Update(StrategyRowText text) {
			// Strategy rows compare on their Check value rather than a full text key.
			if (T != null && T.Check == text.Check) return false;
			T = text;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(T)));
			return true;
		}
	}

	/// <summary>
	/// One reconciliation algorithm for all regions. The caller says what its engine
	/// built and how to tell two of them apart; this settles the rows.
	/// </summary>
	public static class RowSync {

		public static void Sync<TVm, TText>(ObservableCollection<TVm> rows, IList<TText> target,
			Func<TText, string> idOfText, Func<TVm, string> idOfRow,
			Func<TVm> create, Func<TVm, TText, bool> update) {
			// drop rows whose ids are no longer in the target
			var keep = new HashSet<string>(target.Select(idOfText), StringComparer.Ordinal);
			// Removal walks backwards so RemoveAt does not shift rows not yet visited.
			for (int i = rows.Count - 1; i >= 0; i--)
				if (!keep.Contains(idOfRow(rows[i]))) rows.RemoveAt(i);
			// After this loop the rows match the target's order; each step fixes position i and
			// leaves earlier positions alone.
			for (int i = 0; i < target.Count; i++) {
				var id = idOfText(target[i]);
				// A row already in place is updated where it sits, with no move event.
				if (i < rows.Count && idOfRow(rows[i]) == id) { update(rows[i], target[i]); continue; }
				int j = -1;
				// an existing row further down moves up into place
				for (int k = i + 1; k < rows.Count; k++)
					if (idOfRow(rows[k]) == id) { j = k; break; }
				// Move keeps the existing view model and its own state, such as a historical row's
				// open toggle and input line, instead of rebuilding it.
				if (j >= 0) { rows.Move(j, i); update(rows[i], target[i]); }
				else { var vm = create(); update(vm, target[i]); rows.Insert(i, vm); }
			}
		}
	}
	#endregion
}
