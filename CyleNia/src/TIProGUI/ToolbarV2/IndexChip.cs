using System;
using System.Windows.Forms;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ToolbarV2 {
    /// <summary>
    /// One index's ticker chip on the bar, following the classic strip's index
    /// panel: its quote and colours (on its Updated event) and its click
    /// handlers. The chip is shown only while the panel's host is available and
    /// the panel has a quote to show.
    /// </summary>
    public sealed class IndexChip : System.ComponentModel.INotifyPropertyChanged {
        private readonly ToolStripControlHost _host;
        private readonly IndexPanel _panel;
        private string _name = "";
        private string _arrow = "";
        private string _change = "";
        private string _last = "";
        private string _percent = "";
        /// <summary>
        /// Both brushes stay null until the constructor's Sync fills them.
        /// </summary>
        private System.Windows.Media.Brush _back;
        private System.Windows.Media.Brush _fore;
        /// <summary>
        /// Starts true so that the first Sync logs the panel's state only if its host is not
        /// available.
        /// </summary>
        private bool _available = true;
        private bool _saidFirstQuote;
        private bool _wasShown;
        /// <summary>
        /// Read once at construction; the first-quote log measures from here.
        /// </summary>
        private readonly DateTime _since = DateTime.UtcNow;

        public IndexChip(ToolStripControlHost host, IndexPanel panel) {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _panel = panel ?? throw new ArgumentNullException(nameof(panel));
            // Subscribed before the first Sync so the chip follows updates from the start; Detach
            // removes this handler again.
            _panel.Updated += OnUpdated;
            Sync();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The ToolStripControlHost that holds the panel on the classic strip.
        /// </summary>
        public ToolStripControlHost Host {
            get { return _host; }
        }

        public string Symbol {
            get { return _panel.GetSymbol(); }
        }

        public string Name {
            get { return _name; }
            private set { Set(ref _name, value, nameof(Name)); }
        }

        public string Arrow {
            get { return _arrow; }
            private set { Set(ref _arrow, value, nameof(Arrow)); }
        }

        public string Change {
            get { return _change; }
            private set { Set(ref _change, value, nameof(Change)); }
        }

        public string Last {
            get { return _last; }
            private set { Set(ref _last, value, nameof(Last)); }
        }

        public string Percent {
            get { return _percent; }
            private set { Set(ref _percent, value, nameof(Percent)); }
        }

        public System.Windows.Media.Brush Back {
            get { return _back; }
            private set { SetBrush(ref _back, value, nameof(Back)); }
        }

        public System.Windows.Media.Brush Fore {
            get { return _fore; }
            private set { SetBrush(ref _fore, value, nameof(Fore)); }
        }

        /// <summary>True once there is a quote to show.</summary>
        public bool HasData {
            // An empty last price, including one that arrived null and became empty in Sync,
            // counts as no quote.
            get { return _last.Length > 0; }
        }

        public bool IsAvailable {
            get { return _available; }
            private set { Set(ref _available, value, nameof(IsAvailable)); } /* Set raises IsShown too. */
        }

        /// <summary>True when the bar should show this chip: the classic strip's panel stands and it has a quote.</summary>
        public bool IsShown {
            // Not stored: it is derived on every read, and Set raises its notification when Last
            // or IsAvailable changes.
            get { return _available && HasData; }
        }

        /// <summary>Pulls the quote and the brushes from the panel's snapshot; on Updated and at construction time.</summary>
        public void Sync() {
            IndexPanelSnapshot snap = _panel.Snapshot();
            // Null snapshot strings become empty ones so the text properties never hold null.
            Name = snap.Name ?? "";
            Arrow = snap.Arrow ?? "";
            Change = snap.Change ?? "";
            Last = snap.Last ?? "";
            Percent = snap.Percent ?? "";
            Back = BrushOf(snap.Back);
            Fore = BrushOf(snap.Fore);

            // Compared against the old value before IsAvailable is assigned, so the change is
            // logged only once.
            bool visible = _host.Available;
            if (visible != _available)
                ToolbarLog.Info($"the classic strip's {this.Symbol} index panel is now {(visible ? "shown" : "hidden")}, and the bar's chip follows it");
            IsAvailable = visible;
            bool shown = IsShown;
            // Logged only on a shown-to-hidden transition, not on every Sync while hidden.
            if (_wasShown && !shown)
                ToolbarLog.Info($"the {this.Symbol} index chip left the bar (the classic strip's panel is {(_available ? "shown" : "hidden")}, it has {(HasData ? "a quote" : "no quote")})");
            _wasShown = shown;
            // Reported once per chip, the first time a Sync finds a quote.
            if (!_saidFirstQuote && HasData) {
                _saidFirstQuote = true;
                // Example: a quote 3.46 s after construction is logged as "3.5 s", with a period
                // whatever the culture.
                ToolbarLog.Info($"the {this.Symbol} index chip has its first quote (last {_last}) {Math.Round((DateTime.UtcNow - _since).TotalSeconds, 1).ToString(System.Globalization.CultureInfo.InvariantCulture)} s after the bar made it; until then the chip is not on the bar");
            }
        }

        /// <summary>Forwards a click to the panel's click handlers.</summary>
        public void Click() {
            ToolStripPeek.RaiseClick(_panel);
        }

        /// <summary>Forwards a double click to the panel's double click handlers.</summary>
        public void DoubleClick() {
            ToolStripPeek.RaiseDoubleClick(_panel);
        }

        /// <summary>
        /// Stops following the panel's updates; the panel itself keeps running.
        /// </summary>
        public void Detach() {
            _panel.Updated -= OnUpdated;
            ToolbarLog.Info($"the {this.Symbol} index chip stopped following its panel (the panel left the classic strip, or the bar is closing)");
        }

        private void OnUpdated(object sender, EventArgs e) {
            Sync();
        }

        private static System.Windows.Media.Brush BrushOf(System.Drawing.Color c) {
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B));
            // A frozen brush cannot be changed afterwards and can be used from other threads.
            brush.Freeze();
            return brush;
        }

        private void Set<T>(ref T field, T value, string name) {
            // An unchanged value raises nothing, including for the derived IsShown and HasData.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            Raise(name);
            /* The chip's visibility follows two of the other properties. */
            if (name == nameof(Last) || name == nameof(IsAvailable))
                Raise(nameof(IsShown));
            if (name == nameof(Last))
                Raise(nameof(HasData));
        }

        /// <summary>Compares solid brushes by colour, so that an unchanged colour raises no notification.</summary>
        private void SetBrush(ref System.Windows.Media.Brush field, System.Windows.Media.Brush value, string name) {
            // Each Sync builds new brush objects, so comparing references would notify every time;
            // only a changed colour notifies.
            if (field is SolidColorBrush current && value is SolidColorBrush wanted && current.Color == wanted.Color)
                return;
            field = value;
            Raise(name);
        }

        private void Raise(string name) {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
