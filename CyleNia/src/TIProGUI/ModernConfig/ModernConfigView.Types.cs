/*
 * Supplies the data types that back ModernConfigView: a converter that hides empty text, a
 * bindable row model, and the view's shared static tables of brushes, color palettes, code lists
 * and rank patterns. McRow raises PropertyChanged only on real changes and reports edits of its
 * two value fields through an Edited callback. The nested listener classes take top-list callbacks
 * and post them to the view's dispatcher with BeginInvoke, so the view's handlers run later on its
 * UI thread. The remaining nested classes hold plain state for starter checks, column drags,
 * preview rows, power items and alert groups.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Text.RegularExpressions;
using System.Windows.Media.Animation;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// Any value that is not a non-empty string collapses the target, so null, "" and a boxed
    /// number such as 5 all give Collapsed, while "x" gives Visible.
    /// </summary>
    public sealed class EmptyToCollapsedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object
            parameter, System.Globalization.CultureInfo culture) =>
            string.IsNullOrEmpty(value as string) ?
            Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// The converter works one way only, so a two-way binding that writes back through it
        /// throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object
            parameter, System.Globalization.CultureInfo culture) =>
            throw new NotSupportedException();
    }

    /// <summary>
    /// Every setter goes through Set, so PropertyChanged fires only when the stored value actually
    /// differs, and assigning the same value twice raises nothing.
    /// </summary>
    public sealed class McRow : INotifyPropertyChanged
    {
        private string _title;
        private string _detail;
        private string _badge;
        private string _value1;
        private string _value2;
        private bool _added;
        private bool _isOn;
        private bool _canUp;
        private bool _canDown;
        private bool _canUse;
        private bool _inverted;

        public McKind Kind { get; set; }
        public string Key { get; set; }
        public string Group { get; set; }
        public object Tag { get; set; }
        public bool HasValue1 { get; set; }
        /// <summary>
        /// Called with the row and either "Value1" or "Value2" after that field really changes;
        /// SetQuietly detaches it for the duration of one assignment.
        /// </summary>
        public Action<McRow, string> Edited { get; set; }

        public bool SmartName { get; set; }

        /// <summary>What the chip calls the condition. Null returns the title.</summary>
        private string _name;
        /// <summary>
        /// While _name is null the chip shows the title, and assigning null restores that fallback;
        /// an empty string does not fall back and is shown as empty.
        /// </summary>
        public string Name
        {
            get { return _name ?? _title; }
            set { _name = value; }
        }

        public string Units { get; set; }

        /// <summary>Built when the row is first asked for rather than when the
        /// rows are.</summary>
        private AlertIconSource _alertIcon;
        private AlertIconSource _minIcon;
        private AlertIconSource _maxIcon;
        public System.Func<AlertIconSource> AlertIconFactory { get; set; }
        public System.Func<AlertIconSource> MinIconFactory { get; set; }
        public System.Func<AlertIconSource> MaxIconFactory { get; set; }
        /// <summary>
        /// Each icon is built on its first read and then cached. If the factory is null, or returns
        /// null, nothing is cached and the factory is asked again on every later read.
        /// </summary>
        public AlertIconSource AlertIcon => _alertIcon ?? (_alertIcon = AlertIconFactory?.Invoke());
        public AlertIconSource MinIcon => _minIcon ?? (_minIcon = MinIconFactory?.Invoke());
        public AlertIconSource MaxIcon => _maxIcon ?? (_maxIcon = MaxIconFactory?.Invoke());
        private bool _iconsOn;
        public bool IconsOn { get { return _iconsOn; }
            // ShowAlertIcon and ShowFilterIcons have no setters, so their change notices are
            // raised here, and only when IconsOn itself changed.
            set { if (!Set(ref _iconsOn, value)) return; Raise("ShowAlertIcon"); Raise("ShowFilterIcons"); } }
        public bool ShowAlertIcon { get { return _iconsOn && AlertIconFactory != null; } }
        /// <summary>
        /// Depends on MinIconFactory alone; MaxIconFactory is not consulted.
        /// </summary>
        public bool ShowFilterIcons { get { return _iconsOn && MinIconFactory != null; } }
        public string Title { get { return _title; } set { Set(ref _title, value); } }
        public string Detail { get { return _detail; } set { Set(ref _detail, value); } }
        public string Badge { get { return _badge; } set { Set(ref _badge, value); } }
        public string AddText
        {
            get { return _addText; }
            set { Set(ref _addText, value); }
        }
        public bool IsOn { get { return _isOn; } set { Set(ref _isOn, value); } }
        public bool CanUp { get { return _canUp; } set { Set(ref _canUp, value); } }
        public bool CanDown { get { return _canDown; } set { Set(ref _canDown, value); } }
        public bool CanUse { get { return _canUse; } set { Set(ref _canUse, value); } }
        public bool Enabled { get { return _enabled; } set { Set(ref _enabled, value); } }
        /// <summary>
        /// Enabled starts true, while every other flag on the row starts false.
        /// </summary>
        private bool _enabled = true;
        public bool Inverted { get { return _inverted; } set { Set(ref _inverted, value); } }
        public bool Added
        {
            get { return _added; }
            // Added drives two dependent values: setting it to true gives AddText "Added ✓" and
            // CanAdd false, and setting it back restores "+ Add". An unchanged value returns early
            // and touches neither.
            set { if (!Set(ref _added, value)) return; AddText = value ? "Added ✓" : "+ Add"; Raise("CanAdd"); }
        }
        public bool CanAdd { get { return !_added; } }
        public string Value1
        {
            get { return _value1; }
            // Edited fires only after the stored value changed and after PropertyChanged has been
            // raised for it.
            set { if (Set(ref _value1, value)) Edited?.Invoke(this, "Value1"); }
        }
        public string Value2
        {
            get { return _value2; }
            set { if (Set(ref _value2, value)) Edited?.Invoke(this, "Value2"); }
        }

        /// <summary>
        /// Any field name other than "Value1" writes Value2. PropertyChanged is still raised, and
        /// only the Edited callback is held back. The finally block puts the handler back even if a
        /// PropertyChanged listener throws.
        /// </summary>
        public void SetQuietly(string field, string value)
        {
            var h = Edited;
            Edited = null;
            try { if (field == "Value1") Value1 = value; else Value2 = value; }
            finally { Edited = h; }
        }
        /// <summary>
        /// Starts true for every new row.
        /// </summary>
        public bool FirstOfColumn { get; set; } = true;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The initial text matches what the Added setter assigns when Added is false, so a fresh
        /// row reads "+ Add" before Added is ever set.
        /// </summary>
        private string _addText = "+ Add";
        /// <summary>
        /// Compares with object.Equals, so strings are compared by content and null equals null.
        /// CallerMemberName supplies the calling property's name, which becomes the name in the
        /// change notice.
        /// </summary>
        private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (Equals(field, value)) return false;
            field = value; Raise(name); return true;
        }
        private void Raise(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
    }

    public partial class ModernConfigView : UserControl
    {
        private static readonly Thickness ChipGap = new Thickness(6, 0, 6, 0);
        private static readonly Duration Glide = new Duration(TimeSpan.FromMilliseconds(140));
        private static readonly IEasingFunction GlideEase = new CubicEase { EasingMode = EasingMode.EaseOut };
        private static readonly Brush GoldLine = Frozen(new SolidColorBrush(Color.FromRgb(0xFF, 0xD5, 0x4F)));
        private static readonly Brush ChipPill = Frozen(new SolidColorBrush(Color.FromArgb(0x1A, 255, 255, 255)));
        private static readonly Brush AltRow = Frozen(new SolidColorBrush(Color.FromArgb(0x0C, 255, 255, 255)));
        private static readonly Color[] BadgeColors =
        {
            Color.FromRgb(0x2B, 0x3A, 0x8C), Color.FromRgb(0x8C, 0x9A, 0x1E),
            Color.FromRgb(0xEE, 0xEE, 0xEE), Color.FromRgb(0x1E, 0x7F, 0xA6),
            Color.FromRgb(0x6A, 0x1B, 0x9A), Color.FromRgb(0xC1, 0x51, 0x00),
            Color.FromRgb(0x2E, 0x7D, 0x32), Color.FromRgb(0xB3, 0x12, 0x17),
        };
        private static readonly string[] EasyAlertCodes = { "NHP", "IDH30", "CAR" };
        /// <summary>Easy filter mode's handful: price, volume, relative volume.</summary>
        private static readonly string[] EasyFilterCodes = { "Price", "TV", "RV" };
        private static readonly string[] OverviewScannerPhrases =
            { "Only stocks over $5", "Only when volume is big", "Fewer alerts, please" };
        private static readonly string[] OverviewTopListPhrases =
            { "Only stocks under $20", "Only when volume is big", "Show me the biggest gainers" };

        /// <summary>True when picks can be published here, or a picks file is
        /// already waiting in the feed's data folder.</summary>
        public static Func<bool> CanPublishPicks { get; set; } = () =>
        {
            // The property is static and settable, so the check can be replaced. It first asks
            // StrategyPicks.CanPublish, then falls back to looking for STRATEGY_PICKS.json in the
            // feed's data folder. A null DataFolder delegate, or a null or empty folder, gives
            // false.
            if (StrategyPicks.CanPublish()) return true;
            try
            {
                string folder = StrategyPicksFeed.DataFolder?.Invoke();
                return !string.IsNullOrEmpty(folder)
                    && File.Exists(Path.Combine(folder, "STRATEGY_PICKS.json"));
            }
            catch (Exception)
            {
                // Any exception while resolving the folder or probing the file counts as false
                // rather than escaping to the caller.
                return false;
            }
        };

        /// <summary>
        /// Choices are listed in ascending order, from 10 up to 500.
        /// </summary>
        private static readonly int[] RankCountChoices = { 10, 25, 50, 100, 250, 500 };
        /// <summary>
        /// Patterns starting with ^ must match at the start of a name. The minute patterns also
        /// accept the window anywhere before a "(%)". The \b boundaries keep "15 Minute" from
        /// matching the 5-minute pattern, and "Up 50" from matching "^Up 5\b", because a digit
        /// follows the 5.
        /// </summary>
        private static readonly Regex[] PopularRanks =
        {
            R(@"^Change from the Close \(%\)"),
            R(@"^Change from the Open \(%\)"),
            R(@"\b5 Minute\b.*\(%\)|^Up 5\b"),
            R(@"\b15 Minute\b.*\(%\)|^Up 15\b"),
            R(@"\b60 Minute\b.*\(%\)|^Up 60\b"),
            R(@"^Volume Today \(Shares\)"),
            R(@"^Relative Volume \(Ratio\)"),
            R(@"^Gap \(%\)"),
            R(@"^Dollar Volume"),
            R(@"^Position in .*Range"),
            R(@"^Price \(\$\)"),
            R(@"^Float"),
            R(@"^Market Cap"),
        };
        private static readonly Brush ChipQuiet = Frozen(new SolidColorBrush(Color.FromArgb(0x16, 255, 255, 255)));
        private static readonly Brush ChipEdge = Frozen(new SolidColorBrush(Color.FromArgb(0x26, 255, 255, 255)));
        private static readonly Brush ChipLitEdge = Frozen(new SolidColorBrush(Color.FromRgb(0xFF, 0xD5, 0x4F)));
        private static readonly Brush ChipLit = Frozen(new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xD5, 0x4F)));
        private static readonly Brush MoreBrush = Frozen(new LinearGradientBrush(
            Color.FromRgb(0x2A, 0x33, 0x40), Color.FromRgb(0x16, 0x1D, 0x25),
            new Point(0, 0), new Point(1, 1)));
        internal static readonly string[] ExchangeSetTags =
            { "us-only", "otc-add", "canada-add", "canada-only", "all" };
        private static readonly Color[][] ChannelColors =
        {
            new[] { Color.FromRgb(0x7B, 0x2F, 0xF7), Color.FromRgb(0xF1, 0x07, 0x8B) },
            new[] { Color.FromRgb(0x00, 0x9F, 0xC2), Color.FromRgb(0x0D, 0x47, 0xA1) },
            new[] { Color.FromRgb(0xFF, 0x6A, 0x00), Color.FromRgb(0xEE, 0x09, 0x79) },
            new[] { Color.FromRgb(0x11, 0x99, 0x8E), Color.FromRgb(0x38, 0xC1, 0x72) },
            new[] { Color.FromRgb(0x43, 0x43, 0xD9), Color.FromRgb(0x9B, 0x3D, 0xE0) },
            new[] { Color.FromRgb(0xF7, 0x97, 0x1E), Color.FromRgb(0xD8, 0x3A, 0x1E) },
            new[] { Color.FromRgb(0xC9, 0x1F, 0x5B), Color.FromRgb(0x5B, 0x1F, 0xC9) },
            new[] { Color.FromRgb(0x1C, 0xB5, 0xE0), Color.FromRgb(0x00, 0x0C, 0x5C) },
        };
        private static readonly Color[][] UpColors =
        {
            new[] { Color.FromRgb(0x11, 0x99, 0x8E), Color.FromRgb(0x38, 0xC1, 0x72) },
            new[] { Color.FromRgb(0x00, 0x8F, 0x7A), Color.FromRgb(0x00, 0x6E, 0xB8) },
            new[] { Color.FromRgb(0x2E, 0xA0, 0x43), Color.FromRgb(0x0B, 0x6E, 0x4F) },
        };
        private static readonly Color[][] DownColors =
        {
            new[] { Color.FromRgb(0xE5, 0x2D, 0x27), Color.FromRgb(0xB3, 0x12, 0x17) },
            new[] { Color.FromRgb(0xC9, 0x1F, 0x5B), Color.FromRgb(0x7A, 0x0B, 0x2E) },
            new[] { Color.FromRgb(0xFF, 0x6A, 0x00), Color.FromRgb(0xC0, 0x16, 0x2C) },
        };
        private static readonly Brush IconInk = Frozen(new SolidColorBrush(Color.FromArgb(0xF5, 255, 255, 255)));
        /// <summary>
        /// These caches are static, so every view instance shares them, and both start empty.
        /// Candle keys ignore case, so "Doji" and "DOJI" find the same entry.
        /// </summary>
        private static readonly Dictionary<ChannelIcon, Geometry> IconGeometries =
            new Dictionary<ChannelIcon, Geometry>();
        private static readonly Dictionary<string, Geometry[]> CandleGeometries =
            new Dictionary<string, Geometry[]>(StringComparer.OrdinalIgnoreCase);

        private sealed class StarterCheck
        {
            public string RelativeVolume, Volume, Price;
            public bool VolumeLowered;
            /// <summary>Which bounds were loosened.</summary>
            public readonly List<string> Loosened = new List<string>();
            public string Notice;
            public int Asked;
        }
        private sealed class ColumnDrag
        {
            public int From, Target;
            public double StartX;
            public bool Started;
            public double[] Lefts, Widths;
        }
        private sealed class PreviewRow
        {
            public string Symbol, Change;
            public bool Up;
            public string Price;
            /// <summary>
            /// Cell keys are ordinal and case-sensitive, so keys differing only in case are
            /// separate cells.
            /// </summary>
            public Dictionary<string, PreviewCell> Cells =
                new Dictionary<string, PreviewCell>(StringComparer.Ordinal);
        }

        private sealed class PowerItem
        {
            public bool IsAlert;
            public string Family, Code, Name, Units, Say;
            public int Hue;
            public ChannelIcon Icon;
            public AlertGroup Group;
        }

        /// <summary>
        /// Keeps a read-only copy of the request's round, code, key, bounds and sort direction for
        /// the view to inspect when rows come back. Rows are posted to LiveArrived, and a
        /// disconnect is reported by posting null rows in place of a list.
        /// </summary>
        private sealed class LiveListener : TopListRequest.Listener
        {
            private readonly ModernConfigView _view;
            public readonly int Round;
            public readonly string Code, Key;
            public readonly double? Min, Max;
            public readonly bool SmallestFirst;
            public TopListRequest.Token Token;
            public LiveListener(ModernConfigView view, int round, string code,
                                string key, double? min, double? max, bool smallestFirst)
            {
                _view = view; Round = round; Code = code; Key = key;
                Min = min; Max = max; SmallestFirst = smallestFirst;
            }
            public void OnRowData(List<RowData> rows, DateTime? start, DateTime? end,
                                  TopListRequest.Token token)
            {
                _view.Dispatcher.BeginInvoke((Action)(() => _view.LiveArrived(this, rows)));
            }
            /// <summary>
            /// Metadata callbacks are ignored.
            /// </summary>
            public void OnMetaData(TopListRequest.Token token) { }
            public void OnDisconnect(TopListRequest.Token token)
            {
                _view.Dispatcher.BeginInvoke((Action)(() => _view.LiveArrived(this, null)));
            }
        }
        private sealed class PreviewListener : TopListRequest.Listener
        {
            private readonly ModernConfigView _view;
            public TopListRequest.Token Token;
            public PreviewListener(ModernConfigView view) { _view = view; }
            public void OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
            {
                // Passes along the token the callback received, not this listener's Token field.
                _view.Dispatcher.BeginInvoke((Action)(() => _view.PreviewArrived(token, rows)));
            }
            public void OnMetaData(TopListRequest.Token token) { }
            public void OnDisconnect(TopListRequest.Token token)
            {
                _view.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // The comparison runs inside the posted action, so it uses the view's token as
                    // it stands when the action runs. A disconnect from a request that has since
                    // been replaced is dropped and does not overwrite the newer preview.
                    if (ReferenceEquals(token, _view._previewToken))
                        _view.ShowPreviewRows(null, "Preview unavailable");
                }));
            }
        }

        private sealed class AlertGroup
        {
            public string Family, Concept;
            public AlertDirection Direction;
            public List<Alert> Members = new List<Alert>();
            /// <summary>
            /// Must be set before Default is read, because Default calls it for members.
            /// </summary>
            public Func<Alert, int?> _minutesOf;
            /// <summary>
            /// Takes the first member at 5 minutes; failing that, the member with the fewest
            /// minutes, with null counted as 0. For members at 1, 15 and null, no member has 5, so
            /// the null one sorts first as 0 and is chosen. Ties keep Members order. An empty
            /// Members list makes First throw.
            /// </summary>
            public Alert Default
            {
                get
                {
                    return Members.FirstOrDefault(a => _minutesOf(a) == 5)
                        ?? Members.OrderBy(a => _minutesOf(a) ?? 0).First();
                }
            }
        }
    }
}
