/*
 * Holds the display state for a WPF stock race view as bindable properties, each raising
 * PropertyChanged through Raise when its value changes. Every setter compares against the stored
 * value first, so assigning the same value again triggers no notification and no rebinding.
 * Setting Status recomputes Phase through PhaseOf. Phase in turn feeds ReplayShown, ChipShown and
 * Note, which have no backing fields and refresh only through explicit Raise calls by name. The
 * collections are get-only ObservableCollections, so callers must change their contents rather
 * than replace them.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.RealTimeStockRace.NextGen
{
	/// Everything the view shows, as plain properties. XAML binds to this.
	public class RaceViewModel : INotifyPropertyChanged
	{
		/// <summary>
		/// Raised once per changed property. Derived properties get their own explicit raises from
		/// the setters they depend on.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// CallerMemberName fills in the calling setter's property name, so a bare Raise() names
		/// its own property. Derived properties are passed as string literals, and a misspelled
		/// name would leave the binding silently stale.
		/// </summary>
		void Raise([CallerMemberName] string name = null)
			=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

		/// <summary>
		/// Shown as-is until something assigns a different text.
		/// </summary>
		string _pending = "Changes apply to the next race.";
		public string Pending { get { return _pending; } set { if (_pending != value) { _pending = value; Raise(); } } }

		/// <summary>
		/// _status and _phase both start as "Ready", which matches PhaseOf("Ready"). Status, Phase
		/// and Note are therefore consistent before Status is ever assigned.
		/// </summary>
		string _title = "Stock Race", _basedOnName = "", _clock = "00:00:00", _raceLength = "", _stamp = "", _status = "Ready", _phase = "Ready", _replayMoment = "", _fieldSize = "";

		public string Title { get { return _title; } set { if (_title != value) { _title = value; Raise(); } } }
		public string BasedOnName { get { return _basedOnName; } set { if (_basedOnName != value) { _basedOnName = value; Raise(); } } }
		public string Clock { get { return _clock; } set { if (_clock != value) { _clock = value; Raise(); } } }
		public string RaceLength { get { return _raceLength; } set { if (_raceLength != value) { _raceLength = value; Raise(); } } }
		/// <summary>
		/// Stamp also raises Note, because Note returns _stamp in every phase except Waiting and
		/// Replay.
		/// </summary>
		public string Stamp { get { return _stamp; } set { if (_stamp != value) { _stamp = value; Raise(); Raise("Note"); } } }

		/// Derived from Status, never set on its own, so the two cannot drift apart.
		public string Phase { get { return _phase; } private set { if (_phase != value) { _phase = value; Raise(); Raise("ReplayShown"); Raise("ChipShown"); Raise("Note"); } } }
		/// <summary>
		/// ReplayShown and ChipShown are exact complements. Phase "Replay" shows the replay and
		/// collapses the chip, and every other phase does the reverse.
		/// </summary>
		public Visibility ReplayShown { get { return _phase == "Replay" ? Visibility.Visible : Visibility.Collapsed; } }
		public Visibility ChipShown { get { return _phase == "Replay" ? Visibility.Collapsed : Visibility.Visible; } }
		public string ReplayMoment { get { return _replayMoment; } set { if (_replayMoment != value) { _replayMoment = value; Raise(); } } }

		/// The status while waiting, nothing during a replay, otherwise the race's stamp.
		public string Note
		{
			// The checks run in order. For example, status "Connecting" maps to phase Waiting, so
			// Note shows "Connecting". Status "Replay" gives "". Status "Running" maps to Live and
			// falls through to the stamp.
			get
			{
				if (_phase == "Waiting") return _status;
				if (_phase == "Replay") return "";
				return _stamp;
			}
		}

		/// Maps a status to its phase. An empty status reads as ready; one this does not
		/// know reads as waiting.
		static string PhaseOf(string status)
		{
			// A null or empty status counts as Ready, so clearing Status leaves Note showing the
			// stamp.
			if (string.IsNullOrEmpty(status)) return "Ready";
			// An ordinal, case-sensitive prefix test, so "Replay" and "Replaying" both map to
			// Replay, while "replay" falls through to Waiting.
			if (status.StartsWith("Replay", StringComparison.Ordinal)) return "Replay";
			// Running is the only status whose phase carries a different name.
			if (status == "Running") return "Live";
			// These three pass through unchanged as their own phase.
			if (status == "Paused" || status == "Finished" || status == "Ready") return status;
			// "Lining up" is the same moment as Ready.
			if (status == "Lining up") return "Ready";
			// Any other text, including differently cased known words, becomes Waiting, and Note
			// then shows that text.
			return "Waiting";
		}

		public string FieldSize { get { return _fieldSize; } set { if (_fieldSize != value) { _fieldSize = value; Raise(); } } }
		/// <summary>
		/// The order matters. Status is raised first, then Phase is set (which raises Note itself
		/// if the phase changed). Note is raised again regardless, because moving between two
		/// waiting statuses leaves Phase unchanged while Note's text still changes.
		/// </summary>
		public string Status { get { return _status; } set { if (_status != value) { _status = value; Raise(); Phase = PhaseOf(value); Raise("Note"); } } }

		bool _running;
		public bool Running { get { return _running; } set { if (_running != value) { _running = value; Raise(); } } }

		Visibility _settingsOpen = Visibility.Collapsed;
		public Visibility SettingsOpen { get { return _settingsOpen; } set { if (_settingsOpen != value) { _settingsOpen = value; Raise(); } } }

		/// <summary>
		/// Default row, bar, logo and font sizes in WPF device-independent units.
		/// </summary>
		double _rowHeight = 62, _barHeight = 38, _logoSize = 30, _symbolFont = 17, _initialFont = 14, _deltaFont = 14, _priceFont = 13;
		public double RowHeight { get { return _rowHeight; } set { if (_rowHeight != value) { _rowHeight = value; Raise(); } } }
		public double BarHeight { get { return _barHeight; } set { if (_barHeight != value) { _barHeight = value; Raise(); } } }
		public double LogoSize { get { return _logoSize; } set { if (_logoSize != value) { _logoSize = value; Raise(); } } }
		public double SymbolFont { get { return _symbolFont; } set { if (_symbolFont != value) { _symbolFont = value; Raise(); } } }
		public double InitialFont { get { return _initialFont; } set { if (_initialFont != value) { _initialFont = value; Raise(); } } }
		public double DeltaFont { get { return _deltaFont; } set { if (_deltaFont != value) { _deltaFont = value; Raise(); } } }
		public double PriceFont { get { return _priceFont; } set { if (_priceFont != value) { _priceFont = value; Raise(); } } }
		/// Which edge the logo sits on and how much room it takes.
		Dock _logoSide; Thickness _logoMargin = new Thickness(0, 0, 9, 0);
		/// <summary>
		/// _logoSide has no initializer, so it starts at Dock.Left, the enum's zero value.
		/// </summary>
		public Dock LogoSide { get { return _logoSide; } set { if (_logoSide != value) { _logoSide = value; Raise(); } } }
		/// <summary>
		/// Thickness is a struct compared with Equals, so only a different set of four edge values
		/// raises.
		/// </summary>
		public Thickness LogoMargin { get { return _logoMargin; } set { if (!_logoMargin.Equals(value)) { _logoMargin = value; Raise(); } } }
		Visibility _dayShown = Visibility.Visible;
		public Visibility DayShown { get { return _dayShown; } set { if (_dayShown != value) { _dayShown = value; Raise(); } } }
		Visibility _priceShown = Visibility.Visible;
		public Visibility PriceShown { get { return _priceShown; } set { if (_priceShown != value) { _priceShown = value; Raise(); } } }
		Visibility _driftShown = Visibility.Visible;
		public Visibility DriftShown { get { return _driftShown; } set { if (_driftShown != value) { _driftShown = value; Raise(); } } }

		/// <summary>
		/// Both road visibilities start collapsed.
		/// </summary>
		Visibility _roadLeft = Visibility.Collapsed, _roadRight = Visibility.Collapsed;
		public Visibility RoadLeft { get { return _roadLeft; } set { if (_roadLeft != value) { _roadLeft = value; Raise(); } } }
		public Visibility RoadRight { get { return _roadRight; } set { if (_roadRight != value) { _roadRight = value; Raise(); } } }

		Visibility _finishLeft = Visibility.Collapsed, _finishRight = Visibility.Collapsed;
		public Visibility FinishLeft { get { return _finishLeft; } set { if (_finishLeft != value) { _finishLeft = value; Raise(); } } }
		public Visibility FinishRight { get { return _finishRight; } set { if (_finishRight != value) { _finishRight = value; Raise(); } } }

		/// <summary>
		/// Get-only, so the view binds to one instance for its lifetime.
		/// </summary>
		public ObservableCollection<int> Lanes { get; } = new ObservableCollection<int>();
		/// <summary>
		/// Default chip, mark and small-font sizes, paired with the properties below.
		/// </summary>
		double _chipNumbers = 90, _markWidth = 10, _markThick = 3, _markDot = 10, _driftFont = 10, _dayFont = 11;

		public double ChipNumbers { get { return _chipNumbers; } set { if (_chipNumbers != value) { _chipNumbers = value; Raise(); } } }
		/// <summary>
		/// Defaults to a zero Thickness on all four edges.
		/// </summary>
		Thickness _roadFrom;
		public Thickness RoadFrom { get { return _roadFrom; } set { if (!_roadFrom.Equals(value)) { _roadFrom = value; Raise(); } } }
		/// <summary>
		/// Both road widths start at 0.
		/// </summary>
		double _leftRoad, _rightRoad;
		public double LeftRoad { get { return _leftRoad; } set { if (_leftRoad != value) { _leftRoad = value; Raise(); } } }
		public double RightRoad { get { return _rightRoad; } set { if (_rightRoad != value) { _rightRoad = value; Raise(); } } }
		public double MarkWidth { get { return _markWidth; } set { if (_markWidth != value) { _markWidth = value; Raise(); } } }
		public double MarkThick { get { return _markThick; } set { if (_markThick != value) { _markThick = value; Raise(); } } }
		public double MarkDot { get { return _markDot; } set { if (_markDot != value) { _markDot = value; Raise(); } } }
		/// <summary>
		/// Default gap is 3 units on the top edge only.
		/// </summary>
		Thickness _markGap = new Thickness(0, 3, 0, 0);
		public Thickness MarkGap { get { return _markGap; } set { if (!_markGap.Equals(value)) { _markGap = value; Raise(); } } }
		public double DriftFont { get { return _driftFont; } set { if (_driftFont != value) { _driftFont = value; Raise(); } } }
		public double DayFont { get { return _dayFont; } set { if (_dayFont != value) { _dayFont = value; Raise(); } } }
		Visibility _logoShown = Visibility.Visible;
		public Visibility LogoShown { get { return _logoShown; } set { if (_logoShown != value) { _logoShown = value; Raise(); } } }
		/// <summary>
		/// Starts false.
		/// </summary>
		bool _steady;
		public bool Steady { get { return _steady; } set { if (_steady != value) { _steady = value; Raise(); } } }

		Visibility _moneyShown = Visibility.Visible;
		public Visibility MoneyShown { get { return _moneyShown; } set { if (_moneyShown != value) { _moneyShown = value; Raise(); } } }

		/// <summary>
		/// ChipWidth and Axis share the same 176 default, while NumbersWidth starts at 120.
		/// </summary>
		double _chipWidth = 176, _numbersWidth = 120;
		public double ChipWidth { get { return _chipWidth; } set { if (_chipWidth != value) { _chipWidth = value; Raise(); } } }
		public double NumbersWidth { get { return _numbersWidth; } set { if (_numbersWidth != value) { _numbersWidth = value; Raise(); } } }
		double _axis = 176;
		public double Axis { get { return _axis; } set { if (_axis != value) { _axis = value; Raise(); } } }
		/// <summary>
		/// The initializer applies only to _axisLine. _axisMark therefore starts as
		/// Visibility.Visible, the enum's zero value.
		/// </summary>
		Visibility _axisMark, _axisLine = Visibility.Collapsed;
		public Visibility AxisMark { get { return _axisMark; } set { if (_axisMark != value) { _axisMark = value; Raise(); } } }
		public Visibility AxisLine { get { return _axisLine; } set { if (_axisLine != value) { _axisLine = value; Raise(); } } }
		/// <summary>
		/// Symbols start in the "stay" presentation, with the "ride" one collapsed.
		/// </summary>
		Visibility _symbolsStay = Visibility.Visible, _symbolsRide = Visibility.Collapsed;
		public Visibility SymbolsStay { get { return _symbolsStay; } set { if (_symbolsStay != value) { _symbolsStay = value; Raise(); } } }
		public Visibility SymbolsRide { get { return _symbolsRide; } set { if (_symbolsRide != value) { _symbolsRide = value; Raise(); } } }
		Visibility _stampShown = Visibility.Visible;
		public Visibility StampShown { get { return _stampShown; } set { if (_stampShown != value) { _stampShown = value; Raise(); } } }
		/// <summary>
		/// Neither field is initialized, so both start as Visibility.Visible.
		/// </summary>
		Visibility _basedOnShown, _edgeLabels;
		public Visibility BasedOnShown { get { return _basedOnShown; } set { if (_basedOnShown != value) { _basedOnShown = value; Raise(); } } }
		public Visibility EdgeLabels { get { return _edgeLabels; } set { if (_edgeLabels != value) { _edgeLabels = value; Raise(); } } }
		double _titleFont = 21, _reserve = 150;
		/// <summary>
		/// Baseline starts empty, and the unit starts as a percent sign.
		/// </summary>
		string _baseline = "", _unit = "%";

		public double TitleFont { get { return _titleFont; } set { if (_titleFont != value) { _titleFont = value; Raise(); } } }
		public string Baseline { get { return _baseline; } set { if (_baseline != value) { _baseline = value; Raise(); } } }

		/// <summary>
		/// ZeroLabel is built from _unit, so Unit raises it too.
		/// </summary>
		public string Unit { get { return _unit; } set { if (_unit != value) { _unit = value; Raise(); Raise("ZeroLabel"); } } }
		/// <summary>
		/// For example, a Unit of "%" gives "0%", and an empty Unit gives "0".
		/// </summary>
		public string ZeroLabel { get { return "0" + _unit; } }

		/// <summary>
		/// Default button captions, each replaceable through its property.
		/// </summary>
		string _playLabel = "▶  PLAY", _pauseLabel = "❙❙  PAUSE", _restartLabel = "↻  RESTART", _settingsLabel = "⚙  SETTINGS", _replayLabel = "⏪  REPLAY";
		/// <summary>
		/// Default captions for the left and right sides.
		/// </summary>
		string _leftLabel = "LOSERS", _rightLabel = "WINNERS";
		public string PlayLabel { get { return _playLabel; } set { if (_playLabel != value) { _playLabel = value; Raise(); } } }
		public string PauseLabel { get { return _pauseLabel; } set { if (_pauseLabel != value) { _pauseLabel = value; Raise(); } } }
		public string RestartLabel { get { return _restartLabel; } set { if (_restartLabel != value) { _restartLabel = value; Raise(); } } }
		public string ReplayLabel { get { return _replayLabel; } set { if (_replayLabel != value) { _replayLabel = value; Raise(); } } }
		public string SettingsLabel { get { return _settingsLabel; } set { if (_settingsLabel != value) { _settingsLabel = value; Raise(); } } }
		public string LeftLabel { get { return _leftLabel; } set { if (_leftLabel != value) { _leftLabel = value; Raise(); } } }
		public string RightLabel { get { return _rightLabel; } set { if (_rightLabel != value) { _rightLabel = value; Raise(); } } }
		/// <summary>
		/// Separate tick lists for each side, each paired with its own TicksLeft or TicksRight
		/// visibility.
		/// </summary>
		public ObservableCollection<RaceTick> LeftTicks { get; } = new ObservableCollection<RaceTick>();
		public ObservableCollection<RaceTick> RightTicks { get; } = new ObservableCollection<RaceTick>();

		/// <summary>
		/// Get-only, like the other collections, so contents are changed in place.
		/// </summary>
		public ObservableCollection<string> Metrics { get; } = new ObservableCollection<string>();
		public ObservableCollection<RaceRunner> Runners { get; } = new ObservableCollection<RaceRunner>();
		/// <summary>
		/// A single podium instance created with the view model and never replaced.
		/// </summary>
		public RacePodiumModel Podium { get; } = new RacePodiumModel();

		/// <summary>
		/// Settings and Draft are two distinct RaceSettings objects, and nothing in this class
		/// copies values between them.
		/// </summary>
		public RaceSettings Settings { get; } = new RaceSettings();
		public RaceSettings Draft { get; } = new RaceSettings();

		/// <summary>
		/// Starts at 150.
		/// </summary>
		public double Reserve { get { return _reserve; } set { if (_reserve != value) { _reserve = value; Raise(); } } }

		double _leftPane;
		/// <summary>
		/// Changing LeftPane also notifies MoneyShown, so bindings on MoneyShown re-read it
		/// whenever the pane width changes.
		/// </summary>
		public double LeftPane { get { return _leftPane; } set { if (_leftPane != value) { _leftPane = value; Raise(); Raise("MoneyShown"); } } }
		Visibility _ticksLeft = Visibility.Collapsed, _ticksRight = Visibility.Collapsed;
		/// <summary>
		/// Both tick visibilities start collapsed until a side is turned on.
		/// </summary>
		public Visibility TicksLeft { get { return _ticksLeft; } set { if (_ticksLeft != value) { _ticksLeft = value; Raise(); } } }
		public Visibility TicksRight { get { return _ticksRight; } set { if (_ticksRight != value) { _ticksRight = value; Raise(); } } }
	}
}
