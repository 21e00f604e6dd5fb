using System;
using System.Windows.Threading;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// Auto-hide: the two delays AlertRailAutoHide owes a rail, run on
    /// dispatcher timers.
    /// </summary>
    public sealed class AlertRailAutoHider
    {
        readonly AlertRailAutoHide _rule = new AlertRailAutoHide();

        // The pause before the rail is revealed.
        readonly DispatcherTimer _reveal = new DispatcherTimer { Interval = AlertRailAutoHide.RevealAfter };

        // The pause after the pointer leaves before the rail hides.
        readonly DispatcherTimer _hide = new DispatcherTimer { Interval = AlertRailAutoHide.HideAfter };

        public AlertRailAutoHider(Action changed)
        {
            _reveal.Tick += (s, e) =>
            {
                // Stopped first so each pause fires once; DispatcherTimer would otherwise repeat
                // every interval.
                _reveal.Stop();
                if (_rule.RevealElapsed()) changed();
            };
            _hide.Tick += (s, e) =>
            {
                _hide.Stop();
                if (_rule.HideElapsed()) changed();
            };
        }

        public bool Revealed => _rule.Revealed;
        public bool PointerAtStrip => _rule.PointerAtStrip;
        public int Holds => _rule.Holds;

        public void PointerEntered() => Run(_rule.PointerEntered());
        public void PointerLeft() => Run(_rule.PointerLeft());

        /// <summary>
        /// Something holds the rail: nothing closes while it does.
        /// </summary>
        public void Hold() => _rule.Hold();

        public void Release() => Run(_rule.Release());

        /// <summary>
        /// Shows the rail at once, with no pause pending.
        /// </summary>
        public void RevealNow()
        {
            Stop();
            _rule.RevealNow();
        }

        /// <summary>
        /// Back to hidden, with no pause pending.
        /// </summary>
        public void Reset()
        {
            Stop();
            _rule.Reset();
        }

        /// <summary>
        /// Gives up on both pauses and applies at once what either would have
        /// done. Reports whether the rail changed.
        /// </summary>
        public bool Settle()
        {
            Stop();

            // A non-short-circuit OR so both checks always run; at most one of them can change the
            // state.
            return _rule.RevealElapsed() | _rule.HideElapsed();
        }

        void Run(AutoHideTimer what)
        {
            switch (what)
            {
                // Stop then Start restarts the interval from now rather than letting an earlier
                // start fire early.
                case AutoHideTimer.StartReveal:
                    _hide.Stop();
                    _reveal.Stop();
                    _reveal.Start();
                    break;

                case AutoHideTimer.StartHide:
                    _reveal.Stop();
                    _hide.Stop();
                    _hide.Start();
                    break;

                case AutoHideTimer.StopAll:
                    Stop();
                    break;
            }
        }

        void Stop()
        {
            _reveal.Stop();
            _hide.Stop();
        }
    }
}
