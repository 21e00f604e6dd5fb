using System;

namespace CyleNia.TIProGUI.IdeaSurfV2
{
    // The pacing decision, with the clock passed in rather than read.
    public sealed class SurfPacer
    {
        private DateTime _started;
        /// <summary>
        /// Defaults to 11 seconds, matching SurfSettings.DefaultSeconds.
        /// </summary>
        private TimeSpan _interval = TimeSpan.FromSeconds(11);

        public bool IsOn { get; private set; }
        public SurfHold Holds { get; private set; }

        // Running is on AND nothing is holding it still.
        public bool IsRunning => IsOn && Holds == SurfHold.None;

        // Never less than a second.
        public TimeSpan Interval
        {
            get => _interval;
            set => _interval = value < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : value;
        }

        public void Start(DateTime now)
        {
            IsOn = true;
            // Touched and Settle holds are cleared by starting or stopping; any other holds remain
            // and can still keep the surf still.
            Holds &= ~(SurfHold.Touched | SurfHold.Settle);
            _started = now;
        }

        public void Stop()
        {
            IsOn = false;
            Holds &= ~(SurfHold.Touched | SurfHold.Settle);
        }

        // A hold says "do not move" while it is in force. Returns true when
        // this hold is what stopped the surf.
        public bool Hold(SurfHold hold)
        {
            var wasRunning = IsRunning;
            Holds |= hold;
            // True only on the change from running to held, so a second hold, or a hold while off,
            // reports false.
            return wasRunning && !IsRunning;
        }

        // Release one hold. `wait` is what that hold still owes: when it was
        // the last thing holding the surf still, the next step lands `wait`
        // after release instead of a whole interval later.
        public bool Release(SurfHold hold, DateTime now, TimeSpan? wait = null)
        {
            var wasRunning = IsRunning;
            Holds &= ~hold;
            if (!wasRunning && IsRunning)
            {
                // With no wait given, the whole interval is owed.
                var owed = wait ?? _interval;
                // The wait is kept within zero and one interval.
                owed = owed < TimeSpan.Zero ? TimeSpan.Zero : owed > _interval ? _interval : owed;
                // Backdating the start makes the step due exactly `owed` after now. E.g. interval
                // 11s, wait 4s: started is set to now minus 7s.
                _started = now - (_interval - owed);
                return true;
            }
            // Releasing a hold that leaves another in force, or with the surf off, leaves the
            // timing as it was.
            return false;
        }

        // Starts the interval over from now.
        public void Restart(DateTime now) => _started = now;

        public bool IsDue(DateTime now) => IsRunning && now - _started >= _interval;

        // 0..1, for the ring. Zero while not running.
        public double Progress(DateTime now)
        {
            if (!IsRunning)
                return 0;
            var value = (now - _started).TotalMilliseconds / _interval.TotalMilliseconds;
            // Clamped so a clock going backwards or an overdue step never leaves the 0..1 range.
            return value < 0 ? 0 : value > 1 ? 1 : value;
        }

        // Whole seconds left, rounded up. Zero only once the step is due.
        public int SecondsLeft(DateTime now)
        {
            if (!IsRunning)
                return 0;
            var left = (_interval - (now - _started)).TotalSeconds;
            // E.g. 2.1 seconds left shows 3; zero appears only once the interval has fully passed.
            return left <= 0 ? 0 : (int)Math.Ceiling(left);
        }
    }
}
