using System;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.Logging;
using CyleNia.TIProGUI.ChartV2;

namespace CyleNia.TIProGUI.FirstRunV2 {
    /// <summary>
    /// A guide to the order ticket.
    ///
    /// <para>
    /// "Your first trade" points at the ticket tab. When the ticket is already showing, "Next time"
    /// points at a chart's Trade button instead.
    /// </para>
    ///
    /// <para>
    /// The guide waits three minutes on the ticket tab and ten on the chart's Trade button, and puts
    /// itself away once the Trade button has been pointed at for 20 seconds.
    /// </para>
    /// </summary>
    public sealed class TicketGuide {
        /// <param name="scene">What a tick reads and does, behind a test.</param>
        /// <param name="view">The short-lived guide form.</param>
        /// <param name="now">Injected for that test, too.</param>
        public TicketGuide(ITicketGuideScene scene, IGuideView view, Func<DateTime> now = null) {
            // The exception names the parameter as a literal string, so renaming the parameter
            // does not update it.
            _scene = scene ?? throw new ArgumentNullException("scene");
            _view = view ?? throw new ArgumentNullException("view");
            // Times are read in UTC so a clock change during the guide does not make a tick look
            // long or negative.
            _now = now ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// How often a guide re-reads the screen: every 150 milliseconds, short enough that a tapped
        /// tab looks answered at once.
        /// </summary>
        public static readonly TimeSpan TickEvery = TimeSpan.FromMilliseconds(150);

        private readonly ITicketGuideScene _scene;
        private readonly IGuideView _view;
        private readonly Func<DateTime> _now;
        /// <summary>
        /// Null until Start succeeds, so Stage reports Finished for a guide that never started.
        /// </summary>
        private TicketGuideSequence _sequence;
        private System.Windows.Forms.Timer _timer;
        private DateTime _lastTick;
        private bool _running;
        private bool _shown;

        /// <summary>
        /// The guide that is running now, if any, so that a new one can stop it.
        /// </summary>
        public static TicketGuide Current { get; private set; }

        /// <summary>
        /// True from a successful Start until Stop; Tick and Stop do nothing while it is false.
        /// </summary>
        public bool IsRunning { get { return _running; } }

        /// <summary>Where the sequence stands: at the ticket first, then the chart's Trade button, then gone.</summary>
        public TicketGuideStage Stage { get { return _sequence != null ? _sequence.Stage : TicketGuideStage.Finished; } }

        /// <summary>
        /// Opens a guide to the order ticket and re-checks the screen on a timer every
        /// <see cref="TickEvery"/>.
        /// </summary>
        public static TicketGuide Begin(ITicketGuideScene scene) {
            GuideOverlay view = null;
            try {
                view = new GuideOverlay();
                TicketGuide guide = new TicketGuide(scene, view);
                // A guide that cannot start yet is dropped here, with its overlay, rather than
                // kept for a retry.
                if (guide.Start(true)) {
                    return guide;
                }

                view.Dispose();
                return null;
            } catch (Exception ex) {
                TILogger.Error("First run: the guide to the order ticket could not start: " + ex.Message, ex);
                try {
                    if (view != null) {
                        view.Dispose();
                    }
                } catch (Exception disposeEx) {
                    // A failure while disposing is swallowed so it does not hide the start failure
                    // just logged.
                    disposeEx.ToString();
                }

                return null;
            }
        }

        /// <returns>True if it is up now, false if it could not start yet and should be asked again.</returns>
        public bool Start(bool withTimer) {
            if (_running) {
                // A second Start on a running guide does not subscribe to Dismissed or create a
                // timer again.
                return true;
            }

            // Null while nothing can report on the ticket; the caller is asked to try again later.
            bool? showing = _scene.TicketShowing;
            if (!showing.HasValue) {
                return false;
            }

            // With the ticket already up, the only step left is the chart's Trade button, so there
            // is nothing to show without a chart or with its ticket open.
            if (showing.Value && (!_scene.HasChart || _scene.TradeTicketOpen)) {
                return false;
            }

            // Only one guide at a time.
            if (null != Current) {
                Current.Stop();
            }
            if (null != HollyGuide.Current) {
                HollyGuide.Current.Stop();
            }

            // Claims Current only after any older guide, of either kind, has been stopped.
            Current = this;
            _sequence = new TicketGuideSequence(showing.Value);
            _running = true;
            // The first tick measures from here, so it counts close to no elapsed time.
            _lastTick = _now();
            _view.Dismissed += Stop;
            if (withTimer) {
                // A Windows Forms timer ticks on the UI thread, so ticks never overlap with each
                // other or with Stop.
                _timer = new System.Windows.Forms.Timer { Interval = (int)TickEvery.TotalMilliseconds };
                _timer.Tick += (s, e) => Tick();
                _timer.Start();
            }

            // Shows the pointer at once rather than after the first interval.
            Tick();
            return true;
        }

        public void Tick() {
            if (!_running) {
                return;
            }

            try {
                DateTime now = _now();
                // Times out of view still count towards the waits; only the pointer time depends
                // on the target being found.
                TimeSpan elapsed = now - _lastTick;
                _lastTick = now;

                bool inView = _scene.InView;
                TicketGuideStage before = _sequence.Stage;
                // The pointer counts as shown only while the window is in front and the target has
                // bounds.
                Rectangle target = inView ? Locate(before) : Rectangle.Empty;

                TicketGuideStage after = _sequence.Advance(elapsed, _scene.TicketShowing, _scene.HasChart,
                    _scene.TradeTicketOpen, !target.IsEmpty);
                if (TicketGuideStage.Finished == after) {
                    Stop();
                    return;
                }

                if (after != before) {
                    // Located again so the first frame of a new stage points at its own target,
                    // not the old one.
                    target = inView ? Locate(after) : Rectangle.Empty;
                }

                if (target.IsEmpty) {
                    // Hides once when the target is lost, not on every tick while it stays lost.
                    if (_shown) {
                        _shown = false;
                        _view.Hide();
                    }
                    return;
                }

                _shown = true;
                _view.Show(target, TicketGuideMarks.For(after), _scene.WorkAreaOf(target));
            } catch (Exception ex) {
                TILogger.Error("First run: the guide to the order ticket failed and was put away: " + ex.Message, ex);
                // Any failure during a tick ends the guide for good rather than leaving a
                // half-drawn pointer up.
                Stop();
            }
        }

        private Rectangle Locate(TicketGuideStage stage) {
            switch (stage) {
                case TicketGuideStage.TicketTab: return _scene.TicketTab();
                case TicketGuideStage.ChartTrade: return _scene.TradeTab();
                default: return Rectangle.Empty;
            }
        }

        public void Stop() {
            if (!_running) {
                return;
            }

            _running = false;
            if (null != _sequence) {
                // Finishing the sequence makes Stage report Finished even while the object is
                // still held.
                _sequence.Finish();
            }
            if (null != _timer) {
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }

            // Only if this is still the current guide: a newer one started over this one stays named.
            if (ReferenceEquals(Current, this)) {
                Current = null;
            }

            try {
                _view.Hide();
                // The view is disposed here, so a stopped guide cannot be started again with the
                // same view.
                _view.Dispose();
            } catch (Exception ex) {
                ex.ToString();
            }
        }
    }
}
