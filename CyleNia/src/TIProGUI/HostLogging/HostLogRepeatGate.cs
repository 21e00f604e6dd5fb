using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.HostLogging
{
    /// <summary>
    /// Decides which log lines pass to the remote logging service.
    ///
    /// This holds three limits. At most a few passes of one kind of line per window. At most
    /// so many passes per window in all. And no more remembered kinds than asked for, so
    /// many different lines cannot make the thing keeping count bigger.
    /// A line that does not pass is counted, not kept: the readout gets a count of how many,
    /// and the next line of its kind to pass carries the count behind it.
    /// </summary>
    public sealed class HostLogRepeatGate
    {
        /// <summary>One minute.</summary>
        public static readonly TimeSpan DefaultWindow = TimeSpan.FromMinutes(1);
        public const int DefaultMaxPerKey = 5;
        public const int DefaultMaxTotal = 120;
        public const int DefaultMaxKeys = 500;

        private readonly Func<DateTime> _utcNow;
        private readonly TimeSpan _window;
        private readonly int _maxPerKey;
        private readonly int _maxTotal;
        private readonly int _maxKeys;
        private readonly object _lock = new object();
        /// <summary>
        /// Ordinal comparison means keys differing only in case count as separate kinds.
        /// </summary>
        private readonly Dictionary<string, Slot> _slots = new Dictionary<string, Slot>(StringComparer.Ordinal);
        private DateTime _totalWindowStart;
        private int _totalPassed;
        private long _skippedRepeats;
        private long _skippedBusy;

        public HostLogRepeatGate(Func<DateTime> utcNow)
            : this(utcNow, DefaultWindow, DefaultMaxPerKey, DefaultMaxTotal, DefaultMaxKeys)
        {
        }

        public HostLogRepeatGate(Func<DateTime> utcNow, TimeSpan window, int maxPerKey, int maxTotal, int maxKeys)
        {
            if (utcNow == null) throw new ArgumentNullException(nameof(utcNow));
            if (window <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(window), "The window must be longer than nothing.");
            if (maxPerKey < 1) throw new ArgumentOutOfRangeException(nameof(maxPerKey), "At least one line must be able to pass.");
            if (maxTotal < 1) throw new ArgumentOutOfRangeException(nameof(maxTotal), "At least one line must be able to pass.");
            if (maxKeys < 1) throw new ArgumentOutOfRangeException(nameof(maxKeys), "The table must hold at least one line.");
            _utcNow = utcNow;
            _window = window;
            _maxPerKey = maxPerKey;
            _maxTotal = maxTotal;
            _maxKeys = maxKeys;
        }

        /// <summary>Lines held back because their kind had already passed enough this window.</summary>
        public long SkippedRepeats
        {
            get { lock (_lock) { return _skippedRepeats; } }
        }

        /// <summary>Lines held back because every kind together had passed enough this window.</summary>
        public long SkippedBusy
        {
            get { lock (_lock) { return _skippedBusy; } }
        }

        /// <summary>
        /// Whether the line with this key may pass now. <paramref name="repeatsHeldBack"/>
        /// is how many lines with the same key were held back in the key's last window,
        /// when this line starts a new one, and zero otherwise.
        /// </summary>
        public bool TryPass(string key, out int repeatsHeldBack)
        {
            repeatsHeldBack = 0;
            string trueKey = key ?? string.Empty;
            // The clock is read outside the lock. Two callers can therefore see times slightly out
            // of order, which EndedOrMovedBack treats as a new window.
            DateTime now = _utcNow();

            lock (_lock)
            {
                // The total window is a fixed window that restarts on the first line after it
                // ends; it does not slide. With the defaults, 120 passes fit in each such minute.
                if (EndedOrMovedBack(_totalWindowStart, now))
                {
                    _totalWindowStart = now;
                    _totalPassed = 0;
                }

                Slot slot;
                if (!_slots.TryGetValue(trueKey, out slot))
                {
                    // A new key can clear the whole table. Counts of lines held back in cleared
                    // slots are then lost, though the totals keep them.
                    MakeRoom(now);
                    slot = new Slot { WindowStart = now };
                    _slots[trueKey] = slot;
                }

                bool keyWindowEnded = EndedOrMovedBack(slot.WindowStart, now);
                // An ended window is treated as empty here, but the slot is reset only if the line
                // actually passes. A line held back by the total limit keeps the old counts for
                // later.
                int alreadyPassed = keyWindowEnded ? 0 : slot.Passed;
                if (alreadyPassed >= _maxPerKey)
                {
                    // A key at its limit is counted as a repeat, not as busy, even when the total
                    // limit is also reached.
                    slot.Skipped++;
                    _skippedRepeats++;
                    return false;
                }

                if (_totalPassed >= _maxTotal)
                {
                    _skippedBusy++;
                    return false;
                }

                if (keyWindowEnded)
                {
                    // Only a line that opens a new window reports what was held back. With the
                    // defaults, the 6th to 9th lines within a minute give 4 on the next pass after
                    // the minute ends.
                    repeatsHeldBack = slot.Skipped;
                    slot.WindowStart = now;
                    slot.Passed = 0;
                    slot.Skipped = 0;
                }
                slot.Passed++;
                _totalPassed++;
                return true;
            }
        }

        /// <summary>
        /// A window has ended when the window's length has passed since it began, or when
        /// the clock is behind its start.
        /// </summary>
        private bool EndedOrMovedBack(DateTime windowStart, DateTime now)
        {
            // A clock that moves back ends the window at once, so a window cannot stay open until
            // the clock catches up again.
            return now - windowStart >= _window || now < windowStart;
        }

        /// <summary>
        /// When the table is full, remembered kinds whose windows have ended go first. If
        /// it is still full after that, the whole table is cleared.
        /// </summary>
        private void MakeRoom(DateTime now)
        {
            if (_slots.Count < _maxKeys) return;

            List<string> stale = new List<string>();
            foreach (KeyValuePair<string, Slot> entry in _slots)
            {
                if (EndedOrMovedBack(entry.Value.WindowStart, now)) stale.Add(entry.Key);
            }
            for (int i = 0; i < stale.Count; i++) _slots.Remove(stale[i]);

            // Clearing everything keeps the table at most maxKeys even when every window is still
            // open, at the cost of resetting every key's counts.
            if (_slots.Count >= _maxKeys) _slots.Clear();
        }

        private sealed class Slot
        {
            public DateTime WindowStart;
            public int Passed;
            public int Skipped;
        }
    }
}
