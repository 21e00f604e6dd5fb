/*
 * Presents one LimitAlert, plus the latest PriceQuote for its symbol, as a bindable grid row.
 * PriceAlertBook creates rows in arrival order, calls Update when the same alert id arrives again,
 * and pushes quotes through ApplyQuote. Nearly every property is computed on each read from the
 * current alert, the quote and Clock, and the logo is the only cached value. Update, ApplyQuote
 * and Refresh all raise a single notification with an empty property name, so bound views re-read
 * everything. Cue and Surfed are the only state the row itself owns, and each notifies just its
 * own name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.LimitAlerts;
using CyleNia.TIProGUI.SymbolPlus;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    // One row, in the terms the grid speaks.
    public sealed class PriceAlertRow : INotifyPropertyChanged
    {
        // Kept behind a delegate so the time-dependent text can be produced at a
        // fixed instant.
        public static Func<DateTime> Clock = () => ServerFormats.Now;

        // The one way a row asks for a logo.
        public static Func<string, LogoSource> LogoLookup = symbol => CompanyLogoProvider.Shared.Get(symbol);

        /// <summary>
        /// Set by Update before any read, so every alert-backed property reads through it and
        /// assumes it is non-null.
        /// </summary>
        private LimitAlert _alert;
        /// <summary>
        /// Starts as an empty quote rather than null, so market-data properties read as null before
        /// the first quote arrives instead of throwing.
        /// </summary>
        private PriceQuote _quote = new PriceQuote();
        /// <summary>
        /// Copies of the alert's curves. They stay null until an alert brings values.
        /// </summary>
        private List<double> _daily;
        private List<double> _intraday;
        /// <summary>
        /// Changed only through the Cue setter, which notifies for Cue alone.
        /// </summary>
        private string _cue = "None";
        private bool _surfed;
        /// <summary>
        /// The cached logo and the symbol it was fetched for. Logo compares the two to decide when
        /// to look up again.
        /// </summary>
        private LogoSource _logo;
        private string _logoSymbol;

        /// <summary>
        /// The alert must be non-null, because Update dereferences it.
        /// </summary>
        public PriceAlertRow(LimitAlert alert, long sequence)
        {
            Sequence = sequence;
            // No handler can be attached yet, so the Raise inside Update only sets fields here.
            Update(alert);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public long Sequence { get; } // arrival order
        public LimitAlert Alert => _alert;

        /// <summary>
        /// A later alert without performance values leaves the previous curve in place, because
        /// each curve is replaced only when new values exist.
        /// </summary>
        public void Update(LimitAlert alert)
        {
            _alert = alert;
            if (alert.DailyPerformance != null && alert.DailyPerformance.Values != null)
                _daily = new List<double>(alert.DailyPerformance.Values);
            if (alert.IntradayPerformance != null && alert.IntradayPerformance.Values != null)
                _intraday = new List<double>(alert.IntradayPerformance.Values);
            Raise();
        }

        // Market data does not change the alert, but every value derived from it
        // changes, so the row says so wholesale rather than guessing which ones.
        public void ApplyQuote(PriceQuote quote)
        {
            // A null quote becomes an empty one, which keeps the non-null invariant that every
            // market-data property relies on.
            _quote = quote ?? new PriceQuote();
            Raise();
        }

        // The clock has moved on, so the row re-derives its time-dependent text.
        public void Refresh() => Raise();

        /// <summary>
        /// An empty property name tells bindings that all properties changed, which suits values
        /// that are all derived.
        /// </summary>
        private void Raise() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

        // --- bindings ------------------------------------------------------

        public string Id => _alert.Id;
        /// <summary>
        /// Never null, so symbol comparisons and lookups need no null checks.
        /// </summary>
        public string Symbol => _alert.Symbol ?? "";
        /// <summary>
        /// Parsed from the status text on every read. Unknown or missing text reads as Working.
        /// </summary>
        public PriceAlertState State => PriceAlertText.StateOf(_alert.Status);
        public string StateName => PriceAlertText.StateName(State);
        public double Price => _alert.Price;
        public bool FromBelow => _alert.IsLong;
        public bool LongAfter => _alert.LongAfter;
        public double? InvalidPrice => _alert.InvalidPrice;
        public DateTime? Triggered => _alert.Triggered;
        public DateTime? Expires => _alert.Expires;
        public DateTime Created => _alert.Created;
        public DateTime Updated => _alert.Updated;
        public bool AfterHours => _alert.AfterHours;
        public string Notes => _alert.Notes ?? "";
        public string StrategyName => _alert.MoneyMachineStrategy ?? "";
        public string StrategyTitle => PriceAlertStrategies.TitleOf(StrategyName);
        public bool IsWorking => State == PriceAlertState.Working;
        public PriceQuote Quote => _quote;

        // The symbol, quote and logo as one object, for the shared tooltip.
        public SymbolPlusInfo Plus => SymbolPlusInfo.Build(Symbol, Current, ChangeDollars, ChangePercent, Current.HasValue && Current.Value < 1, Logo);

        // Cached per symbol, and looked up again when the symbol changes.
        public LogoSource Logo
        {
            // The lookup repeats whenever the cache is null or the symbol differs ignoring case,
            // so "spy" after "SPY" reuses the logo. A lookup that returns null is retried on every
            // read.
            get
            {
                string symbol = Symbol;
                if (_logo == null || !string.Equals(_logoSymbol, symbol, StringComparison.OrdinalIgnoreCase))
                {
                    _logoSymbol = symbol;
                    _logo = LogoLookup(symbol);
                }
                return _logo;
            }
        }

        // --- market data ---------------------------------------------------

        // A price of zero or less reads as no price at all.
        public double? Current => _quote.Price.HasValue && _quote.Price.Value > 0 ? _quote.Price : null;
        /// <summary>
        /// Prefers the quote's company name and falls back to the alert's.
        /// </summary>
        public string Company => string.IsNullOrEmpty(_quote.Company) ? (_alert.CompanyName ?? "") : _quote.Company;
        public double? ChangeDollars => _quote.ChangeDollars;
        public double? ChangePercent => _quote.ChangePercent;
        public double? RelativeVolume => _quote.RelativeVolume;
        public double? Volatility => _quote.Volatility;
        public int? TodayVolume => _quote.TodayVolume;

        /// <summary>
        /// With FromBelow, price 510 and current 505 gives 5, while current 512 gives -2, meaning
        /// already through. The value is null when there is no positive price.
        /// </summary>
        public double? ToGo => PriceAlertText.ToGo(Current, Price, FromBelow);

        /// <summary>
        /// 5 to go on 510 gives about 0.98. A zero alert price yields null rather than dividing by
        /// zero.
        /// </summary>
        public double? ToGoPercent => ToGo.HasValue && Price != 0 ? (double?)(ToGo.Value / Price * 100) : null;
        /// <summary>
        /// Distance in units of volatility, so 5 to go with volatility 2.5 gives 2.
        /// </summary>
        public double? VolatilityBars => ToGo.HasValue && Volatility.HasValue && Volatility.Value != 0 ? (double?)(ToGo.Value / Volatility.Value) : null;

        // How far the market has moved in the trade's favour since the alert
        // triggered; negative when it went against it.
        public double? SinceTriggered => Triggered.HasValue && Current.HasValue ? (LongAfter ? Current.Value - Price : Price - Current.Value) : (double?)null;
        /// <summary>
        /// When Long at 510 and current 515, SinceTriggered is +5, which is about +0.98%.
        /// </summary>
        public double? SinceTriggeredPercent => SinceTriggered.HasValue && Price != 0 ? (double?)(SinceTriggered.Value / Price * 100) : null;

        /// <summary>
        /// True only when Working and 0 to 0.5% short of the price. For example, 2 to go on 510 is
        /// about 0.39% and counts, while a negative value, already through, never does.
        /// </summary>
        public bool IsNear => State == PriceAlertState.Working && ToGoPercent.HasValue && ToGoPercent.Value >= 0 && ToGoPercent.Value <= 0.5;
        public int ToGoSign => Sign(ToGo);
        public int SinceSign => Sign(SinceTriggered);
        public int ChangeSign => Sign(ChangeDollars);

        /// <summary>
        /// Magnitudes under 0.005 count as flat, so 0.004 gives 0 and -0.006 gives -1.
        /// </summary>
        private static int Sign(double? value)
            => value.HasValue && Math.Abs(value.Value) >= 0.005 ? (value.Value > 0 ? 1 : -1) : 0;

        // --- curves --------------------------------------------------------

        public IReadOnlyList<double> DailyCurve => _daily;
        /// <summary>
        /// Null until an alert has brought values, so consumers must handle null.
        /// </summary>
        public IReadOnlyList<double> IntradayCurve => _intraday;

        // --- derived words -------------------------------------------------

        public string Arrow => FromBelow ? "▲" : "▼";
        public string PriceText => PriceAlertText.Price(Price);
        public string DirectionText => PriceAlertText.Direction(FromBelow);
        public string DirectionClassicText => PriceAlertText.DirectionClassic(FromBelow);
        public string SideText => PriceAlertText.Side(LongAfter);

        // The first letter, for compressed cells.
        public string StateLetter => FirstLetter(StateName);
        /// <summary>
        /// "L" or "S"; an empty word gives "".
        /// </summary>
        public string SideLetter => FirstLetter(SideText);

        private static string FirstLetter(string word)
            => string.IsNullOrEmpty(word) ? "" : word.Substring(0, 1);
        /// <summary>
        /// Empty when Current is null, that is when there is no quote or its price is zero or less.
        /// </summary>
        public string CurrentText => Current.HasValue ? PriceAlertText.Price(Current.Value) : "";
        public string ToGoText => ToGo.HasValue ? PriceAlertText.Signed(ToGo.Value) : "";
        public string ToGoPercentText => ToGoPercent.HasValue ? PriceAlertText.SignedPercent(ToGoPercent.Value) : "";
        public string VolatilityBarsText => VolatilityBars.HasValue ? PriceAlertText.Number(VolatilityBars.Value) : "";
        public string SinceTriggeredText => SinceTriggered.HasValue ? PriceAlertText.Signed(SinceTriggered.Value) : "";
        public string SinceTriggeredPercentText => SinceTriggeredPercent.HasValue ? PriceAlertText.SignedPercent(SinceTriggeredPercent.Value) : "";
        public string InvalidText => InvalidPrice.HasValue ? PriceAlertText.Price(InvalidPrice.Value) : "";
        public string AfterHoursText => AfterHours ? "On" : "Off";
        public string VolatilityText => Volatility.HasValue ? PriceAlertText.Number(Volatility.Value) : "";
        public string RelativeVolumeText => RelativeVolume.HasValue ? PriceAlertText.Number(RelativeVolume.Value) : "";
        /// <summary>
        /// Formatted with N0, so whole numbers without decimals.
        /// </summary>
        public string TodayVolumeText => TodayVolume.HasValue ? PriceAlertText.Number(TodayVolume.Value, "N0") : "";
        public string ChangeDollarsText => ChangeDollars.HasValue ? PriceAlertText.Signed(ChangeDollars.Value) : "";
        public string ChangePercentText => ChangePercent.HasValue ? PriceAlertText.SignedPercent(ChangePercent.Value) : "";
        /// <summary>
        /// The time texts read Clock() on every get, so on screen they change only when Refresh or
        /// another Raise makes bindings re-read.
        /// </summary>
        public string TriggeredText => Triggered.HasValue ? PriceAlertText.DateAndTime(Triggered.Value, Clock()) : "";

        // The trigger time and date apart.
        public string TriggeredTimeText => Triggered.HasValue ? PriceAlertText.TimeOfDay(Triggered.Value) : "";
        public string TriggeredDateText => Triggered.HasValue ? PriceAlertText.DayOf(Triggered.Value, Clock()) : "";
        public string ExpiresText => Expires.HasValue ? PriceAlertText.Moment(Expires.Value, Clock()) : "";
        public string CreatedText => PriceAlertText.DateAndTime(Created, Clock());
        public string UpdatedText => PriceAlertText.DateAndTime(Updated, Clock());

        // The whole row in words: the sentence, the state, and the notes.
        public string Sentence
        {
            get
            {
                // The first line, for example "Alert when the price of SPY rises to $510.00.", is
                // followed by the state on its own line.
                string result = PriceAlertText.Sentence(Symbol, Price, FromBelow, Expires, InvalidPrice, Clock());
                result += "\n" + StateName;
                // "expires in" is added only while Working and with an expiry still in the future.
                if (State == PriceAlertState.Working && Expires.HasValue && Expires.Value > Clock())
                    result += ", expires in " + PriceAlertText.Span(Expires.Value - Clock());
                // Triggered rows add the moment they fired.
                if (State == PriceAlertState.Triggered && Triggered.HasValue)
                    result += " at " + PriceAlertText.Moment(Triggered.Value, Clock());
                // Notes go on their own final line, and only when not empty.
                if (!string.IsNullOrEmpty(Notes))
                    result += "\n" + Notes;
                return result;
            }
        }

        // --- state the rows carry ------------------------------------------

        public string Cue
        {
            get => _cue;
            // Notifies only on an actual change, by ordinal string equality, and names just this
            // property.
            set { if (_cue == value) return; _cue = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Cue))); }
        }

        public bool Surfed
        {
            get => _surfed;
            // Same pattern as Cue: no notification when the value is unchanged.
            set { if (_surfed == value) return; _surfed = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Surfed))); }
        }
    }
}
