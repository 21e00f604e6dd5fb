using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.ModernTheme;


namespace CyleNia.TIProGUI.RealTimeStockRace.NextGen
{
    /// <summary>One lane's live state. The racer is a true <c>RowData</c> from the matrix, so hot-key verbs and
    /// every later feature work just as they do anywhere else.</summary>
    public class RaceRunner : INotifyPropertyChanged
    {
        /// <summary>The symbol's company logo. Null until it arrives or when none exists, in which case the lane
        /// shows the symbol's first letter instead.</summary>
        public ImageSource? Logo
        {
            get => _logo;
            set { if (!ReferenceEquals(_logo, value)) { _logo = value; Raise(); } }
        }

        private ImageSource? _logo;

        /// <summary>True while the race still has a place for this symbol. Drives the badge on that symbol's own cell.</summary>
        public bool InPosition
        {
            get => _inPosition;
            // PositionShown is derived from _inPosition and has no setter of its own, so it is
            // raised here.
            set { if (_inPosition == value) return; _inPosition = value; Raise(); Raise(nameof(PositionShown)); }
        }

        private bool _inPosition;

        public Visibility PositionShown => _inPosition ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>How many races this symbol has finished on the podium today. Shown as a small ×N by its logo.</summary>
        public int Finishes
        {
            get => _finishes;
            // Badge, BadgeShown and BadgeTip all read _finishes, so each is raised here or the
            // hover text lags behind the count.
            set { if (_finishes == value) return; _finishes = value; Raise(); Raise(nameof(Badge)); Raise(nameof(BadgeShown)); Raise(nameof(BadgeTip)); }
        }

        private int _finishes;

        public string Badge => _finishes > 0 ? "×" + _finishes : "";

        public Visibility BadgeShown => _finishes > 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>What the badge says when you hover it.</summary>
        public string? BadgeTip => _finishes > 0 ? Symbol + " has finished on the podium " + (1 == _finishes ? "once" : _finishes + " times") + " today." : null;

        public RaceRunner(string symbol)
        {
            Symbol = symbol;
            Color = RaceLogos.ColorFor(symbol);
            // An empty or null symbol gives an empty initial rather than throwing on Substring.
            Initial = string.IsNullOrEmpty(symbol) ? "" : symbol.Substring(0, 1);
        }

        #region Identity. Fixed for the race's life.

        public string Symbol { get; }
        public Brush Color { get; }

        /// <summary>The symbol's first letter, the fallback its shirt shows until a logo arrives.</summary>
        public string Initial { get; }

        /// <summary>The matrix row itself — <c>PropertyChanged</c> on it <em>is</em> the live feed.</summary>
        public RowData? Row { get; set; }

        #endregion

        /// <summary>The anchor's value as the race read it, taken once at the start.</summary>
        public double StartBasedOn { get; set; }

        /// <summary>The previous close as the race read it, taken once at the start too. It anchors the day chip.</summary>
        public double StartPrice { get; set; }

        /// <summary>The field's span in the chosen change units.</summary>
        public double StartFcd { get; set; }

        public bool Started { get; set; }

        #region Where it is. All of it in percent, all of it centred on zero.

        /// <summary>Percent behind the leader. Zero for the leader; negative behind a leader that slipped below it.</summary>
        public double Delta
        {
            get => _delta;
            set
            {
                // Every visibility below reads _delta, so each is raised with it; a new property
                // that depends on _delta has to be added to this list or the view goes stale.
                if (_delta == value) return;

                _delta = value;

                Raise();
                Raise(nameof(Forward));
                Raise(nameof(LeftVisible));
                Raise(nameof(RightVisible));
                Raise(nameof(MoveAhead));
                Raise(nameof(MoveAfter));
                Raise(nameof(LeftBar));
                Raise(nameof(RightBar));
                Raise(nameof(RideLeft));
                Raise(nameof(RideRight));
            }
        }

        private double _delta;

        /// <summary>True when the lane leads outright — no negative percent behind it.</summary>
        public bool Forward => _delta >= 0;

        private double _shift;
        private bool _rides;

        /// <summary>Percentage points this lane drifted against the anchor since it got here. Positive means the lane
        /// has fallen back, negative means it has pulled further ahead.</summary>
        public double Shift
        {
            get => _shift;
            set { if (_shift != value) { _shift = value; Raise(); Raise(nameof(Depth)); } }
        }

        /// <summary>Where this lane sits in the stack. Three layers, and a layer a step above one is fully in
        /// front of it.</summary>
        public int Depth
        {
            get
            {
                // Arriving or drifted back (positive shift) wins over leaving, so a lane that is
                // both arriving and leaving still sits on the top layer of three.
                if (_arriving || _shift > 0)
                    return 3;

                // Only reached when not arriving and not drifted back; a shift of exactly zero
                // with neither flag falls through to the bottom layer.
                if (_leaving || _shift < 0)
                    return 2;

                return 1;
            }
        }

        /// <summary>While forward only, the bar grows toward the right from the leader's mark, because a lane can
        /// never be behind that mark.</summary>
        public bool ForwardOnly
        {
            set
            {
                if (_forwardOnly == value) return;

                _forwardOnly = value;

                // The same dependents as Delta, minus Forward, which reads _delta alone.
                Raise(nameof(LeftVisible));
                Raise(nameof(RightVisible));
                Raise(nameof(MoveAhead));
                Raise(nameof(MoveAfter));
                Raise(nameof(LeftBar));
                Raise(nameof(RightBar));
                Raise(nameof(RideLeft));
                Raise(nameof(RideRight));
            }
        }

        private bool _forwardOnly;

        /// <summary>True in symbols-ride mode. The toggle sets this on every lane.</summary>
        public bool Rides
        {
            set { if (_rides == value) return; _rides = value; Raise(nameof(RideLeft)); Raise(nameof(RideRight)); }
        }

        /// <summary>
        /// Riding marks appear only when riding is on and forward-only is off; exactly one of the
        /// two shows then, split on whether _delta is below zero.
        /// </summary>
        public Visibility RideLeft => _rides && !_forwardOnly && _delta < 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility RideRight => _rides && !_forwardOnly && _delta >= 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>The bar's extent, held here rather than read from <see cref="Delta" /> alone.</summary>
        public double Extent
        {
            get => _extent;
            set { if (_extent != value) { _extent = value; Raise(); } }
        }

        private double _extent, _barWidth;

        public double BarWidth
        {
            get => _barWidth;
            set { if (_barWidth != value) { _barWidth = value; Raise(); } }
        }

        /// <summary>Behind the leader. Forward-only mode never gives the leader a bar at all, so it has no left one.</summary>
        public Visibility LeftVisible => !_forwardOnly && _delta < 0 ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// LeftBar and LeftVisible use the same rule and so are always equal.
        /// </summary>
        public Visibility LeftBar => !_forwardOnly && _delta < 0 ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// A delta of exactly zero shows no right bar, while RightVisible and MoveAfter still show
        /// at zero.
        /// </summary>
        public Visibility RightBar => _delta > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility MoveAhead => _forwardOnly ? Visibility.Visible : Visibility.Collapsed;
        public Visibility MoveAfter => !_forwardOnly && _delta >= 0 ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// In forward-only mode the right side always shows, whatever the sign of _delta.
        /// </summary>
        public Visibility RightVisible => _forwardOnly || _delta >= 0 ? Visibility.Visible : Visibility.Collapsed;

        public string DeltaText
        {
            get => _deltaText;
            set { if (_deltaText != value) { _deltaText = value; Raise(); } }
        }

        private string _deltaText = "";

        #endregion

        #region The quote chip. Hung off the track at the lane's current point, by the drift marker's edge.

        /// <summary>Bumped on every fresh price.</summary>
        public double Flash
        {
            get => _flash;

            set
            {
                if (_flash != value)
                {
                    _flash = value;
                    Raise();
                }
            }
        }

        private double _flash;

        public void Quote(double price)
        {
            // Zero and negative prices are dropped before anything changes, so PriceText, PriceUp
            // and Flash keep showing the last real quote.
            if (price <= 0) return;                             // Our convention for "no data".

            // Returning on an equal price keeps Flash from being bumped, so a repeated value never
            // reads as a fresh tick.
            if (_price == price) return;                        // The poll hands us an unchanged property constantly.

            PriceUp = price > _price || 0 == _price;
            _price = price;
            PriceText = price.ToString("N2");
            // Flash is set from a running count rather than the price, so every accepted quote
            // changes it even when two quotes in a row carry the same value after a different one
            // between them.
            ++_ticks;
            Flash = _ticks;
        }

        private double _price;

        /// <summary>The most recent price the lane has taken, for anything outside the race UI that wants it.</summary>
        public double Price => _price;
        private int _ticks;
        private string _priceText = "";
        public bool PriceUp { get; private set; } = true;

        /// <summary>Where the race handed over.</summary>
        public DateTime Joined { get; set; }

        /// <summary>Polls in a row that none of the loaded data needed.</summary>
        public int Missing { get; set; }

        /// <summary>Where the chip sits on the track. The race sets it from the lane's two marks and its relation to
        /// the leader — none of which the lane knows on its own.</summary>
        public Thickness ChipAt
        {
            get => _chipAt;
            set { if (!_chipAt.Equals(value)) { _chipAt = value; Raise(); } }
        }

        private Thickness _chipAt;

        public string PriceText
        {
            get => _priceText;
            set { if (_priceText != value) { _priceText = value; Raise(); } }
        }

        public string DayText
        {
            get => _dayText;
            set { if (_dayText != value) { _dayText = value; Raise(); } }
        }

        private string _dayText = "";

        #endregion

        public bool Entering { get; set; } = true;

        #region The drift marker. This symbol's own since-last-result trail, drawn _on_ the track.

        /// <summary>How many polls the marker has taken a reading.</summary>
        public int DriftAge { get; set; }

        /// <summary>True while the symbol has been back at the spot it won at.</summary>
        public bool Returned { get; set; }

        /// <summary>The drift past at the moment the symbol's result printed. The marker shows only what has happened
        /// since that print — the move now minus this, not the move now alone.</summary>
        public double MarkFrom { get; set; }

        public string DriftGlyph
        {
            get => _driftGlyph;
            set { if (_driftGlyph != value) { _driftGlyph = value; Raise(); } }
        }

        private string _driftGlyph = "";

        public string DriftState
        {
            get => _driftState;
            set { if (_driftState != value) { _driftState = value; Raise(); Raise(nameof(EqualsShown)); Raise(nameof(CircleShown)); } }
        }

        private string _driftState = "New";

        public Visibility EqualsShown => "Steady" == _driftState ? Visibility.Visible : Visibility.Collapsed;
        public Visibility CircleShown => "Back" == _driftState ? Visibility.Visible : Visibility.Collapsed;

        #endregion

        public bool Arriving
        {
            get => _arriving;
            set { if (_arriving != value) { _arriving = value; Raise(); Raise(nameof(Depth)); } }
        }

        /// <summary>True while the lane is easing out after leaving.</summary>
        public bool Leaving
        {
            get => _leaving;
            set { if (_leaving != value) { _leaving = value; Raise(); Raise(nameof(Depth)); } }
        }

        private bool _leaving;

        #region The day chip. Hung off the track like the quote chip.

        public bool DayUp
        {
            get => _dayUp;
            set { if (_dayUp != value) { _dayUp = value; Raise(); } }
        }

        public bool DayFlat
        {
            get => _dayFlat;
            set { if (_dayFlat != value) { _dayFlat = value; Raise(); } }
        }

        private bool _arriving = true;
        private bool _dayUp = true, _dayFlat = true;

        /// <summary>Nothing measured, or nothing owed. The chip still shows the price — only the number stays quiet.</summary>
        public string MoveText
        {
            get => _moveText;
            set { if (_moveText != value) { _moveText = value; Raise(); } }
        }

        private string _moveText = "";

        #endregion

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// With no argument the caller's own property name is passed, so Raise() inside a setter
        /// names that property.
        /// </summary>
        private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Everything the view's chrome needs to know about, and the one thing the race window is
    /// told when it changes.
    /// </summary>
    public class RaceSettings : INotifyPropertyChanged
    {
        /// <summary>How long the race runs.</summary>
        public int Minutes
        {
            get => _minutes;
            set { if (_minutes != value) { _minutes = value; Raise(); } }
        }

        private int _minutes = 10;

        /// <summary>How many lanes the track is laid out for.</summary>
        public int Lanes
        {
            get => _lanes;
            set { if (_lanes != value) { _lanes = value; Raise(); } }
        }

        private int _lanes = 10;

        /// <summary>The change field the race ranks by.</summary>
        public string BasedOnName
        {
            get => _basedOnName;
            set { if (_basedOnName != value) { _basedOnName = value; Raise(); } }
        }

        private string _basedOnName = "Change from the close (%)";

        /// <summary>The short code for <see cref="BasedOnName" />.</summary>
        public string BasedOnCode { get; set; } = "FCP";

        // Mutually exclusive pairs: one flag per pair answers the whole question and the other reads back
        // as its twin.
        public bool MeasureDelta { get => _measureDelta; set { if (_measureDelta == value) return; _measureDelta = value; Raise(); Raise(nameof(MeasureTotal)); } }
        /// <summary>
        /// MeasureTotal has no field; writing it flips MeasureDelta, so the pair can never both
        /// read true or both false. The same holds for each pair below.
        /// </summary>
        public bool MeasureTotal { get => !_measureDelta; set => MeasureDelta = !value; }

        private bool _measureDelta = true;

        public bool Descending { get => _descending; set { if (_descending == value) return; _descending = value; Raise(); Raise(nameof(Ascending)); } }
        public bool Ascending { get => !_descending; set => Descending = !value; }

        private bool _descending = true;

        public bool GainerWins { get => _gainerWins; set { if (_gainerWins == value) return; _gainerWins = value; Raise(); Raise(nameof(LoserWins)); } }
        public bool LoserWins { get => !_gainerWins; set => GainerWins = !value; }

        private bool _gainerWins = true;

        public bool RankRows { get => _rankRows; set { if (_rankRows == value) return; _rankRows = value; Raise(); Raise(nameof(RowsAsListed)); } }
        public bool RowsAsListed { get => !_rankRows; set => RankRows = !value; }

        private bool _rankRows = true;

        /// <summary>True: a lane holds its spot once it has one. This is the "symbols stay" mode, and it is on by
        /// default.</summary>
        public bool SymbolsStay { get => !_symbolsRide && !_forwardOnly; set { if (value) Mode(false, false); } }

        /// <summary>True: the "symbols ride" mode.</summary>
        public bool SymbolsRide { get => _symbolsRide && !_forwardOnly; set { if (value) Mode(true, false); } }

        /// <summary>True: the strictly directional mode, where every task bar only ever grows toward the right.
        /// This is the legacy "Forward only" toggle.</summary>
        public bool ForwardOnly { get => _forwardOnly; set { if (value) Mode(true, true); } }

        private bool _symbolsRide;
        private bool _forwardOnly;

        /// <summary>True in either riding mode.</summary>
        public bool Riding => _symbolsRide || _forwardOnly;

        /// <summary>The three modes are radio buttons sharing a group, so choosing one has to clear whichever bit
        /// was set before.</summary>
        private void Mode(bool ride, bool forward)
        {
            // A repeated choice raises nothing.
            if (_symbolsRide == ride && _forwardOnly == forward) return;

            _symbolsRide = ride;
            _forwardOnly = forward;

            Announce();
        }

        private void Announce()
        {
            Raise(nameof(SymbolsRide));
            Raise(nameof(SymbolsStay));
            Raise(nameof(ForwardOnly));
        }

        /// <summary>
        /// True puts the leader's mark in the middle of the track and swings the field equally either side of it.
        /// False draws the proportional layout. This starts true.
        /// </summary>
        public bool CenterLine { get => _centerLine; set { if (_centerLine == value) return; _centerLine = value; Raise(); Raise(nameof(ProportionalLine)); } }
        /// <summary>
        /// Setting false is ignored here, unlike the other twin pairs, so unticking the
        /// proportional option never turns the centre line back on.
        /// </summary>
        public bool ProportionalLine { get => !_centerLine; set { if (value) CenterLine = false; } }

        private bool _centerLine = true;

        /// <summary>True slaves the whole window to the app theme — the race's default. Picking a theme by hand
        /// turns this off.</summary>
        public bool FollowApp { get => _followApp; set { if (_followApp == value) return; _followApp = value; Raise(); } }

        private bool _followApp = true;

        /// <summary>Choosing a theme by hand takes the window out of following the app.</summary>
        private void Choose(ModernPalette palette)
        {
            // FollowApp is cleared before Palette is set, so a listener reacting to the palette
            // already sees the window off the app theme.
            FollowApp = false;
            Palette = palette;
        }

        private void Choose(RaceAccent accent)
        {
            FollowApp = false;
            Accent = accent;
        }

        public ModernPalette Palette
        {
            get => _palette;
            set
            {
                // Null falls back to Dark. Comparison is by reference, so only the shared palette
                // instances count as a match for the theme flags.
                var next = value ?? ModernPalette.Dark;
                if (ReferenceEquals(_palette, next)) return;

                _palette = next;
                Raise();
                Raise(nameof(DarkTheme));
                Raise(nameof(LightTheme));
                Raise(nameof(ClassicTheme));
                Raise(nameof(CoolDarkTheme));
            }
        }

        private ModernPalette _palette = ModernPalette.Dark;

        public bool DarkTheme { get => ReferenceEquals(_palette, ModernPalette.Dark); set { if (value) Choose(ModernPalette.Dark); } }

        /// <summary>
        /// Unlike the other theme flags, clearing Light while it is the current palette moves to
        /// Dark; this path goes straight to Palette and leaves FollowApp as it was.
        /// </summary>
        public bool LightTheme { get => ReferenceEquals(_palette, ModernPalette.Light); set { if (value) Choose(ModernPalette.Light); else if (LightTheme) Palette = ModernPalette.Dark; } }

        public bool ClassicTheme { get => ReferenceEquals(_palette, ModernPalette.Classic); set { if (value) Choose(ModernPalette.Classic); } }

        public bool CoolDarkTheme { get => ReferenceEquals(_palette, ModernPalette.CoolDark); set { if (value) Choose(ModernPalette.CoolDark); } }

        /// <summary>
        /// Resolves a saved theme name against the shipped palettes. A blank name falls back to whichever of light
        /// and dark the window was on before saving.
        /// </summary>
        public static ModernPalette PaletteFrom(string? name, bool wasLight)
        {
            // Whitespace counts as blank too. A named theme is trimmed first, so " Light " and
            // "Light" resolve alike.
            if (string.IsNullOrWhiteSpace(name))
                return wasLight ? ModernPalette.Light : ModernPalette.Dark;

            return ModernPalette.FindByName(name.Trim());
        }

        /// <summary>The accent the panel emphasises itself in. A missing accent falls back to the default.</summary>
        public RaceAccent Accent
        {
            get => _accent;
            set
            {
                var next = value ?? RaceAccent.Default;
                if (ReferenceEquals(_accent, next)) return;

                _accent = next;
                Raise();

                Raise(nameof(AccentDefault)); Raise(nameof(AccentTeal)); Raise(nameof(AccentBlue));
                Raise(nameof(AccentPurple)); Raise(nameof(AccentAmber)); Raise(nameof(AccentRose));
            }
        }

        private RaceAccent _accent = RaceAccent.Default;

        public bool AccentDefault { get => ReferenceEquals(_accent, RaceAccent.Default); set { if (value) Choose(RaceAccent.Default); } }
        public bool AccentTeal { get => ReferenceEquals(_accent, RaceAccent.Teal); set { if (value) Choose(RaceAccent.Teal); } }
        public bool AccentBlue { get => ReferenceEquals(_accent, RaceAccent.Blue); set { if (value) Choose(RaceAccent.Blue); } }
        public bool AccentPurple { get => ReferenceEquals(_accent, RaceAccent.Purple); set { if (value) Choose(RaceAccent.Purple); } }
        public bool AccentAmber { get => ReferenceEquals(_accent, RaceAccent.Amber); set { if (value) Choose(RaceAccent.Amber); } }
        public bool AccentRose { get => ReferenceEquals(_accent, RaceAccent.Rose); set { if (value) Choose(RaceAccent.Rose); } }

        /// <summary>
        /// The chosen direction colours, kept together. Null on either side is the default.
        /// </summary>
        public System.Windows.Media.Color? UpColor { get => _upColor; set { if (_upColor.HasValue != value.HasValue || (_upColor.HasValue && value.HasValue && _upColor.Value != value.Value)) { _upColor = value; Raise(); } } }

        public System.Windows.Media.Color? DownColor { get => _downColor; set { if (_downColor.HasValue != value.HasValue || (_downColor.HasValue && value.HasValue && _downColor.Value != value.Value)) { _downColor = value; Raise(); } } }

        private System.Windows.Media.Color? _upColor, _downColor;

        public bool View3D { get => _view3D; set { if (_view3D == value) return; _view3D = value; Raise(); Raise(nameof(View2D)); } }

        public bool View2D { get => !_view3D; set => View3D = !value; }

        private bool _view3D;

        /// <summary>How the view is stored.</summary>
        public static string FormatView(bool view3D) => view3D ? "3D" : "2D";

        /// <summary>Only an affirmative 3D enters the 3D mode; anything else lands on the flat view.</summary>
        public static bool ParseView(string? saved) => "3D".Equals(saved?.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True keeps the field live: the moment a better ranking turns up the lane that has been celebrated
        /// longest gives up its spot to the symbol that just took the top place. False leaves whoever was placed
        /// in the race alone.
        /// </summary>
        public bool ReplaceSymbols { get => _replaceSymbols; set { if (_replaceSymbols != value) { _replaceSymbols = value; Raise(); } } }

        private bool _replaceSymbols = true;

        /// <summary>
        /// Automatic is the state where neither bit is set, so it has no field of its own.
        /// </summary>
        public bool PlaybackAutomatic { get => !_playbackLive && !_playbackReplay; set { if (value) Playback(false, false); } }
        public bool PlaybackLive { get => _playbackLive; set { if (value) Playback(true, false); } }
        public bool PlaybackReplay { get => _playbackReplay; set { if (value) Playback(false, true); } }

        private void Playback(bool live, bool replay)
        {
            // The three flags are raised together because turning one on clears the others.
            if (_playbackLive == live && _playbackReplay == replay) return;
            _playbackLive = live;
            _playbackReplay = replay;
            Raise(nameof(PlaybackAutomatic));
            Raise(nameof(PlaybackLive));
            Raise(nameof(PlaybackReplay));
        }

        bool _playbackLive;
        bool _playbackReplay;

        /// <summary>In replay, choose today or the previous day of data.</summary>
        public bool ReplayToday { get => _replayToday; set { if (_replayToday == value) return; _replayToday = value; Raise(); Raise(nameof(ReplayPreviousDay)); } }

        public bool ReplayPreviousDay { get => !_replayToday; set => ReplayToday = !value; }

        private bool _replayToday = true;

        /// <summary>
        /// The old race's cyclic flag: after the last replay day it puts the reel back to day one and plays again.
        /// </summary>
        public bool AutoReRun { get => _autoReRun; set { if (_autoReRun != value) { _autoReRun = value; Raise(); } } }

        private bool _autoReRun = true;

        /// <summary>
        /// True applies the start rule on load as well as on a new selection.
        /// </summary>
        public bool AutoStartOnLoad { get => _autoStartOnLoad; set { if (_autoStartOnLoad != value) { _autoStartOnLoad = value; Raise(); } } }

        private bool _autoStartOnLoad = true;

        /// <summary>True opens the window and waits for the next occurrence of <see cref="StartTime" />.</summary>
        public bool StartAtTime { get => _startAtTime; set { if (_startAtTime != value) { _startAtTime = value; Raise(); } } }

        private bool _startAtTime;

        /// <summary>The wall-clock start, as the window's "HH:mm" box holds it.</summary>
        public string StartTime { get => _startTime; set { if (_startTime != value) { _startTime = value; Raise(); } } }

        private string _startTime = "06:30";

        /// <summary>True starts a replay of the last day automatically.</summary>
        public bool AutoStartLastDayReplay { get => _autoStartLastDayReplay; set { if (_autoStartLastDayReplay != value) { _autoStartLastDayReplay = value; Raise(); } } }

        private bool _autoStartLastDayReplay = true;

        /// <summary>The HH:mm the last day's replay starts.</summary>
        public string LastDayReplayTime { get => _lastDayReplayTime; set { if (_lastDayReplayTime != value) { _lastDayReplayTime = value; Raise(); } } }

        private string _lastDayReplayTime = "15:00";

        /// <summary>A one-line description of the current choices. Every change announces it.</summary>
        public string Summary => Lanes + " lanes · " + Minutes + "-minute race · " + (GainerWins ? "Biggest gainer wins" : "Biggest loser wins");

        /// <summary>
        /// Adopts <paramref name="other" />'s every value as this object's own.
        /// </summary>
        public void CopyFrom(RaceSettings? other)
        {
            // A null source leaves every value untouched and raises nothing.
            if (null == other) return;

            Minutes = other.Minutes;
            Lanes = other.Lanes;
            BasedOnName = other.BasedOnName;
            // BasedOnCode has a plain setter and raises no change, so copying it alone never
            // updates the view.
            BasedOnCode = other.BasedOnCode;

            // Resolved through the setters, so every pair still reads back exclusive.
            MeasureDelta = other.MeasureDelta;
            Descending = other.Descending;
            GainerWins = other.GainerWins;

            ReplaceSymbols = other.ReplaceSymbols;
            FollowApp = other.FollowApp;
            Palette = other.Palette;
            Accent = other.Accent;
            UpColor = other.UpColor;
            DownColor = other.DownColor;
            View3D = other.View3D;
            CenterLine = other.CenterLine;

            // Resolved through the setters rather than copied as any one field, so the three-way mode is adopted
            // together.
            if (other.ForwardOnly) ForwardOnly = true;
            else if (other.SymbolsRide) SymbolsRide = true;
            else SymbolsStay = true;

            RankRows = other.RankRows;

            // Copied through the setters so the playback choice lands as one of three, never two
            // at once.
            if (other.PlaybackLive) PlaybackLive = true;
            else if (other.PlaybackReplay) PlaybackReplay = true;
            else PlaybackAutomatic = true;

            ReplayToday = other.ReplayToday;
            AutoReRun = other.AutoReRun;
            AutoStartOnLoad = other.AutoStartOnLoad;
            StartAtTime = other.StartAtTime;
            StartTime = other.StartTime;
            AutoStartLastDayReplay = other.AutoStartLastDayReplay;
            LastDayReplayTime = other.LastDayReplayTime;

            // Raise already announces Summary on each change; this covers a copy where nothing
            // differed.
            Raise(nameof(Summary));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        void Raise([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

            // The summary is built from the other values, so every change announces it too.
            if (nameof(Summary) != name) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Summary)));
        }
    }

    /// <summary>One labelled tick on the track.</summary>
    public class RaceTick
    {
        public RaceTick(double at, string text)
        {
            At = at;
            Text = text;
        }

        public double At { get; }

        /// <summary>
        /// Settable unlike At and Text, which are fixed when the tick is built.
        /// </summary>
        public double Line { get; set; }

        public string Text { get; }
    }
}
