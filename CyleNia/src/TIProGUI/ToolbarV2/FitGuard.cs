/*
 * Rate-limits an action with a sliding window: Allow records the time of each granted call and
 * refuses further calls for a pause once too many land close together.
 */
using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.ToolbarV2
{
    public sealed class FitGuard
    {
        public const int MostFits = 30;
        public const int WithinSeconds = 2;
        public const int PauseSeconds = 5;

        private readonly Queue<DateTime> _recent = new Queue<DateTime>();
        private DateTime _pausedUntil = DateTime.MinValue;

        public bool Allow(DateTime now)
        {
            if (now < _pausedUntil) return false;

            while (_recent.Count > 0 && (now - _recent.Peek()).TotalSeconds > WithinSeconds)
                _recent.Dequeue();

            // Example: after 30 grants between 0 s and 1.5 s, a call at 1.8 s is refused, and so
            // is every call before 6.8 s.
            if (_recent.Count >= MostFits)
            {
                _recent.Clear();
                _pausedUntil = now.AddSeconds(PauseSeconds);
                return false;
            }

            _recent.Enqueue(now);
            return true;
        }
    }
}
