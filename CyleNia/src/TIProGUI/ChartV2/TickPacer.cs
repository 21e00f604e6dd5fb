using System;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// Throttles redraws while preserving the <em>last</em> state.
    ///
    /// This collapses all requests inside a <see cref="Spacing"/>-ms window into ONE
    /// deferred Update that always paints current state.
    /// </summary>
    public sealed class TickPacer
    {
        // 20 fps.
        public static readonly TimeSpan Spacing = TimeSpan.FromMilliseconds(50);

        private readonly Func<long> _nowMs;
        private readonly Action<Action, long> _schedule;
        /// <summary>
        /// Starts far in the past so the first request gets zero wait, and divided by four so
        /// adding the spacing and subtracting now cannot overflow.
        /// </summary>
        private long _lastDrawnMs = long.MinValue / 4;

        /// <summary>schedule(action, delayMs) → run on the render thread.</summary>
        public TickPacer(Func<long> nowMs, Action<Action, long> schedule)
        {
            _nowMs = nowMs ?? throw new ArgumentNullException(nameof(nowMs));
            _schedule = schedule ?? throw new ArgumentNullException(nameof(schedule));
        }

        /// <summary>True while a deferred draw is queued.</summary>
        public bool Pending { get; private set; }

        /// <summary>Idempotent: while one is pending, extra requests are no-ops.</summary>
        public void Request(Action draw)
        {
            // Only one deferred draw is ever queued, and it paints whatever state exists when it
            // runs, so dropping later requests loses nothing.
            if (Pending) return;
            Pending = true;

            long now = _nowMs();
            // Delay until a full spacing has passed since the last draw. With the last draw at
            // 1000 and now at 1020, the wait is 30; at 1060 or later it is 0.
            long wait = Math.Max(0, (_lastDrawnMs + (long)Spacing.TotalMilliseconds) - now);

            _schedule(delegate
            {
                // A synchronous draw may have consumed this while it queued.
                if (!Pending) return;
                // Cleared before drawing so a request made during or after the draw can queue the
                // next one.
                Pending = false;
                draw();
            }, wait);
        }

        /// <summary>Call from the synchronous draw path too, so a real draw counts
        /// toward the throttle (and cancels a queued deferred one).</summary>
        public void Drawn()
        {
            Pending = false;
            // Also clears Pending, so a deferred callback already scheduled finds nothing to do
            // and returns.
            _lastDrawnMs = _nowMs();
        }
    }
}
