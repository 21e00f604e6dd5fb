using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.ToolbarV2 {
    /// <summary>
    /// The bar's Brokerage Plus button, driving the classic strip's own
    /// Brokerage Plus start panel: its Live and Sim actions, and whether its
    /// host on the classic strip is shown and still has an owner.
    /// </summary>
    public sealed class BrokerageStart : INotifyPropertyChanged {
        private readonly ToolStripControlHost _host;
        private readonly BrokeragePlusStartPanel _panel;
        private bool _overflowed;
        private bool _available = true;
        /// <summary>
        /// Both start true, so the first Sync logs only a hidden host and raises IsAvailable only
        /// for a host with no owner.
        /// </summary>
        private bool _hostShown = true;

        public BrokerageStart(ToolStripControlHost host, BrokeragePlusStartPanel panel) {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _panel = panel ?? throw new ArgumentNullException(nameof(panel));
            Sync();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The ToolStripControlHost that holds the panel on the classic strip.
        /// </summary>
        public ToolStripControlHost Host {
            get { return _host; }
        }

        /// <summary>
        /// True while the panel's host still has an owner strip.
        /// </summary>
        public bool IsAvailable {
            get { return _available; }
            private set {
                if (_available == value)
                    return;
                _available = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAvailable)));
            }
        }

        /// <summary>True while the button sits in the bar's overflow; set by the bar's layout.</summary>
        public bool IsOverflowed {
            get { return _overflowed; }
            set {
                if (_overflowed == value)
                    return;
                _overflowed = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOverflowed)));
            }
        }

        /// <summary>
        /// True while the classic strip's panel is shown, as last seen by <see cref="Sync"/>.
        /// </summary>
        public bool IsPanelShown {
            get { return _hostShown; }
        }

        /// <summary>Pulls the panel's state; also called at construction time.</summary>
        public void Sync() {
            bool visible = _host.Available;
            // Only a change is logged; repeated Syncs with the same state stay quiet.
            if (visible != _hostShown) {
                _hostShown = visible;
                ToolbarLog.Info($"the classic strip's Brokerage Plus panel is now {(visible ? "shown" : "hidden")}{(visible ? "" : " (MainForm hides every control of its strip with the indices)")}; the bar keeps its button");
            }
            /* Availability is whether the host still has an owner strip. */
            IsAvailable = _host.Owner != null;
        }

        /// <summary>
        /// Opens the Brokerage Plus menu. With <paramref name="menuAt"/> the
        /// classic panel is first moved so that its bottom left corner is there,
        /// and put back where it was once the menu has been opened.
        /// </summary>
        public void Open(System.Drawing.Point? menuAt = null) {
            System.Drawing.Point original = default;
            bool moved = false;
            // Without a point the panel stays where it is and the menu opens from there.
            if (menuAt is System.Drawing.Point point) {
                try {
                    original = _panel.Location;
                    // Set before the move, so a move that throws midway is still undone in the
                    // finally block.
                    moved = true;
                    _panel.MoveBottomLeftTo(point);
                } catch (Exception exception) {
                    /* The menu still opens, where the extension puts it; the
                       panel is put back below, and this is said once. */
                    LogPlacementFailure("placing the Brokerage Plus drop-down under its button failed (the menu opens where the extension puts it; not logged again)", exception);
                }
            }
            // The finally block restores the location even when Live throws.
            try {
                Live();
            } finally {
                /* The panel goes back where it was once the menu has been opened. */
                if (moved) {
                    try {
                        _panel.Location = original;
                    } catch (Exception exception) {
                        LogPlacementFailure("putting the classic Brokerage Plus panel back after its menu opened failed (not logged again)", exception);
                    }
                }
            }
        }

        /// <summary>Placing the classic panel is reported only once.</summary>
        private bool _placementFailureLogged;

        private void LogPlacementFailure(string message, Exception exception) {
            // One flag covers both the move and the restore, so at most one placement error is
            // ever logged per instance.
            if (_placementFailureLogged)
                return;
            _placementFailureLogged = true;
            ToolbarLog.Error(message, exception);
        }

        /// <summary>The panel's Live start action.</summary>
        public void Live() {
            _panel.PerformLiveClick();
        }

        /// <summary>The panel's Sim start action.</summary>
        public void Sim() {
            _panel.PerformSimClick();
        }
    }
}
