using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.ModernActions;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>What the window remembers across refreshes, to turn a refresh into events.
    /// Four events, per signal:
    /// - NEW: an open signal the refresh marks as new, or one first seen now that entered
    ///   within the last couple of minutes.
    /// - STOPPED: its exit reason is a stop hit.
    /// - RE-ENTERED: it got back into the trade after a stop.
    /// - EXITED: it ended for another reason (target, time, end of day).
    /// Each is announced once per signal.</summary>
public sealed class HollyTradeEventTracker
    {
        /// <summary>How far back an entry may lie for a signal first seen now to still
        /// count as a new trade.</summary>
        public static readonly TimeSpan RecentEntry = TimeSpan.FromMinutes(2);

        /// <summary>Forget everything. A new load of signals may be a new day.</summary>
        public void Reset()
        {
            // Both sets go together: a remembered signal without its Said flags, or the reverse,
            // would repeat or lose announcements.
            _seen.Clear();
            _said.Clear();
        }

        /// <summary>Turn one refreshed signal into the event it brings, if any.
        /// isNew and isNewReenter are the refresh's own flags; nowEt, when given, lets a
        /// signal first seen now count as new if it entered shortly before.</summary>
        public HollyTradeEvent Observe(TodaySignal s, bool isNew, bool isNewReenter,
            DateTime? nowEt = null)
        {
            if (s == null || string.IsNullOrEmpty(s.Id))
                return null;
            // Either an exit time or an exit price counts as an exit, so a refresh carrying only
            // one of them still ends the trade.
            bool hasExit = s.ExitTime.HasValue || s.ExitPrice.HasValue;
            bool stopHit = string.Equals(s.ExitReason, "stop_hit",
                StringComparison.OrdinalIgnoreCase);
            bool reEntered = string.Equals(s.ExitReason, "Re-Entered",
                StringComparison.OrdinalIgnoreCase);
            long? exitTicks = s.ExitTime?.Ticks;
            long? reenterTicks = s.ReentryTime?.Ticks;
            // Seen is a class, so wasSeen is the stored object itself and the flags set below
            // change what is remembered.
            bool remembered = _seen.TryGetValue(s.Id, out Seen wasSeen);
            // A signal first seen now counts as new when it entered from two minutes before nowEt
            // to one minute after; the extra minute allows for clocks a little apart. For example,
            // at nowEt 10:00, entries from 9:58 through 10:01 count.
            bool recentEntry = !remembered && nowEt != null
                && s.EntryTime >= nowEt.Value - RecentEntry
                && s.EntryTime <= nowEt.Value + TimeSpan.FromMinutes(1);
            HollyTradeEvent e = null;
            // The order of these checks is the priority: a re-entry wins over a stop, a stop over
            // another exit, and an exit over a new trade, so one refresh yields at most one event.
            if (isNewReenter || (remembered && reenterTicks != null
                && reenterTicks != wasSeen.ReentryTicks))
                e = Make(s, AiTradeEvent.ReEntered, s.ReentryPrice ?? s.Last ?? s.Entry,
                    s.ReentryTime ?? s.EntryTime);
            else if (hasExit && stopHit && (isNew
                || (remembered && (exitTicks != wasSeen.ExitTicks || !wasSeen.HadExit))))
                e = Make(s, AiTradeEvent.Stopped, s.ExitPrice ?? s.Stop,
                    s.ExitTime ?? s.EntryTime);
            else if (hasExit && !stopHit && !reEntered && (isNew
                || (remembered && (exitTicks != wasSeen.ExitTicks || !wasSeen.HadExit))))
                e = Make(s, AiTradeEvent.Exited, s.ExitPrice ?? s.Last ?? s.Entry,
                    s.ExitTime ?? s.EntryTime);
            else if (!hasExit && (isNew || recentEntry))
                e = Make(s, AiTradeEvent.NewTrade, s.Entry, s.EntryTime);
            // The ticks are stored on every call, even when no event comes out, so the next
            // refresh compares against this one and a change is seen only once.
            Seen seenNow = wasSeen ?? new Seen();
            seenNow.ExitTicks = exitTicks;
            seenNow.HadExit = hasExit;
            seenNow.ReentryTicks = reenterTicks;
            _seen[s.Id] = seenNow;
            // Once a stop was announced and the last price is back past the re-entry
            // price, a later stop may be announced again; a stop found on this very
            // refresh is not.
            if (seenNow.StopSaid && s.ReentryPrice.HasValue && s.Last.HasValue
                && (s.IsLong
                    ? s.Last.Value >= s.ReentryPrice.Value
                    : s.Last.Value <= s.ReentryPrice.Value))
            {
                seenNow.StopRearmed = true;
                if (e != null && e.Kind == AiTradeEvent.Stopped)
                    return null;
            }
            // Rearming happens before this return, so a refresh with no event can still rearm a
            // stop.
            if (e == null)
                return null;
            switch (e.Kind)
            {
                case AiTradeEvent.NewTrade:
                    if (seenNow.NewSaid)
                        return null;
                    seenNow.NewSaid = true;
                    break;
                case AiTradeEvent.Stopped:
                    // A second stop for the same signal is said only after the price came back
                    // past the re-entry price on an earlier refresh.
                    if (seenNow.StopSaid && !seenNow.StopRearmed)
                        return null;
                    seenNow.StopSaid = true;
                    seenNow.StopRearmed = false;
                    break;
                case AiTradeEvent.Exited:
                    if (seenNow.ExitSaid)
                        return null;
                    seenNow.ExitSaid = true;
                    break;
                case AiTradeEvent.ReEntered:
                    // A repeated re-entry is said again only if a stop or an exit was said since
                    // the last one.
                    if (seenNow.ReentrySaid && !seenNow.StopSaid && !seenNow.ExitSaid)
                        return null;
                    seenNow.ReentrySaid = true;
                    seenNow.StopSaid = false;
                    seenNow.StopRearmed = false;
                    // After a re-entry the trade can exit again; that exit is a new one.
                    seenNow.ExitSaid = false;
                    break;
            }
            // The final check against the keys already said; a key said before stays silent even
            // when the flags above were reset.
            return _said.Add(e.Key) ? e : null;
        }

        /// <summary>
        /// Null texts become empty strings, so the spoken text never meets null.
        /// </summary>
        static HollyTradeEvent Make(TodaySignal s, AiTradeEvent kind, double price,
            DateTime at) => new HollyTradeEvent
        {
            Kind = kind,
            Id = s.Id,
            Symbol = s.Symbol ?? "",
            Company = s.Company ?? "",
            StrategyName = s.StrategyName ?? "",
            IsLong = s.IsLong,
            Price = price,
            At = at,
        };

        readonly Dictionary<string, Seen> _seen = new Dictionary<string, Seen>(StringComparer.Ordinal);
        readonly HashSet<string> _said = new HashSet<string>(StringComparer.Ordinal);

        sealed class Seen
        {
            public long? ExitTicks;
            public bool HadExit;
            public long? ReentryTicks;
            public bool NewSaid;
            public bool StopSaid;
            public bool ExitSaid;
            public bool ReentrySaid;
            /// <summary>A stop was said and the last price is back past the re-entry
            /// price, so a later stop may be said again. Reset when a stop or a re-entry
            /// is announced.</summary>
            public bool StopRearmed;
        }
    }
}
