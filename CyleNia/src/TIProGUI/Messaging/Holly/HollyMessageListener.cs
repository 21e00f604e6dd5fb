/*
 * Watches a Holly feed and a 15-second Windows Forms timer and turns both into messages for a
 * message context. Feed changes drain pending trade events, match them to the feed's current
 * signals by id, and send each as a full message or grouped under a promotion teaser, depending on
 * the channel the context returns for its kind. Each timer tick checks whether a new interval slot
 * has begun and, if so, sends a P/L update built from the signals that are on. Nothing is sent
 * until the feed's first load has finished and settled, or while the context cannot show messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.HollyV2;

namespace CyleNia.TIProGUI.Messaging.Holly
{
    /// <summary>Turns the Holly feed's entries, exits and P/L into messages.</summary>
    public sealed class HollyMessageListener : IDisposable
    {
        public const int ClockSeconds = 15;

        public static readonly TimeSpan Settle = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Assignable clock; each pass reads it once so all of that pass's checks use the same
        /// instant.
        /// </summary>
        public Func<DateTime> Now = () => DateTime.UtcNow;

        private readonly IMessageContext _context;
        private readonly IHollyTodayFeed _feed;
        private readonly Func<HollySize> _size;
        private readonly Action<string> _open;
        private readonly System.Windows.Forms.Timer _clock = new System.Windows.Forms.Timer { Interval = ClockSeconds * 1000 };
        /// <summary>
        /// Time the feed was first seen with an empty status; null until then, and it gates all
        /// event messages.
        /// </summary>
        private DateTime? _loadedAt;
        /// <summary>
        /// Slot and interval from the previous tick; an update fires only when the slot changes
        /// under an unchanged interval.
        /// </summary>
        private long? _lastSlot;
        private int _lastInterval;
        private bool _disposed;

        public HollyMessageListener(IMessageContext context, IHollyTodayFeed feed, Func<HollySize> size, Action<string> open)
        {
            _context = context;
            _feed = feed;
            _size = size ?? (() => new HollySize());
            _open = open;
            // The handler is attached before Start, so any Changed raised during Start still
            // reaches OnChanged.
            _feed.Changed += OnChanged;
            _feed.Start();
            _clock.Tick += (s, e) => OnClock();
            _clock.Start();
        }

        public void Dispose()
        {
            // Repeat calls do nothing; the flag also makes late Changed or Tick callbacks return
            // early.
            if (_disposed)
                return;
            _disposed = true;
            _clock.Stop();
            _clock.Dispose();
            _feed.Changed -= OnChanged;
            _feed.Dispose();
        }

        private void OnChanged()
        {
            if (_disposed)
                return;
            try
            {
                // Errors are logged and swallowed so a bad event never escapes the feed's Changed
                // handler.
                TakeEvents();
            }
            catch (Exception ex)
            {
                GuiEnvironment.LogMessage("[Holly messages] " + ex.Message);
            }
        }

        /// <summary>Reads the entries waiting in the feed and turns each one into a message.</summary>
        public void TakeEvents()
        {
            if (!(_feed is IHollyTradeEventSource source))
                return;
            // Events are taken before the settle checks, so those arriving during the first load
            // and the settle window are consumed and never shown.
            var events = source.TakeTradeEvents();
            var now = Now();
            if (_loadedAt == null && _feed.Status == "") //first pass finished: entries already logged stay silent
                _loadedAt = now;
            // Example: status first empty at 09:30:00; passes through 09:30:14 return, and from
            // 09:30:15 events are shown.
            if (_loadedAt == null || now - _loadedAt.Value < Settle)
                return;

            // Events already taken are dropped here, not kept for a later pass.
            if (events == null || events.Count == 0 || !_context.CanShowNow)
                return;
            var byId = new Dictionary<string, TodaySignal>(StringComparer.Ordinal);
            // A later signal with a duplicate id replaces the earlier one.
            foreach (var s in _feed.Signals)
                if (s != null && !string.IsNullOrEmpty(s.Id))
                    byId[s.Id] = s;
            var facts = events.Select(e => FactsOf(e, byId)).ToList();
            var toShow = new List<HollyEventFacts>();
            var byRule = new Dictionary<string, List<HollyEventFacts>>(StringComparer.Ordinal);
            var promos = new Dictionary<string, Promotion>(StringComparer.Ordinal);
            foreach (var e in facts)
            {
                // A full channel shows the event alone, a promotion-only channel groups it by
                // promotion id, and a channel with neither drops it.
                var channel = _context.Receive(HollyMessageRules.KindOf(e.Event.Kind));
                if (channel.IsFull)
                {
                    toShow.Add(e);
                    continue;
                }
                if (channel.Promo == null)
                    continue;
                if (!byRule.ContainsKey(channel.Promo.Id))
                {
                    byRule[channel.Promo.Id] = new List<HollyEventFacts>();
                    promos[channel.Promo.Id] = channel.Promo;
                }
                byRule[channel.Promo.Id].Add(e);
            }

            foreach (var m in HollyMessageRules.EventMessages(toShow, now))
                _context.Deliver(WithAction(m, facts));
            foreach (var pair in byRule) //events under the same promotion go into one message
                _context.DeliverPromo(HollyMessageRules.TeaseEvents(pair.Value, promos[pair.Key].Teaser, now), promos[pair.Key]);
        }

        /// <summary>One pass of the 15-second clock: builds the P/L update message and shows it when a new interval
        /// slot begins.</summary>
        public void OnClock()
        {
            if (_disposed)
                return;
            try
            {
                var now = Now();
                int interval = HollyMessageRules.IntervalOf(_context.Prefs);
                long slot = HollyMessageRules.Slot(now, interval);
                // The first tick only records the slot, and a changed interval resets the
                // baseline, so neither fires. Example: interval 5 and slot 100 stored, then a tick
                // in slot 101 with interval 5 fires.
                bool isTime = interval == _lastInterval && _lastSlot != null && slot != _lastSlot.Value;
                _lastInterval = interval;
                _lastSlot = slot;
                if (!isTime)
                    return;
                if (!_context.CanShowNow)
                    return;
                // Size is read at each update, so a changed size applies to the next one.
                var rows = Positions(_feed.Signals, _size());
                var msg = HollyMessageRules.PlUpdateMessage(rows, interval, now);
                if (msg == null)
                    return;
                var channel = _context.Receive("update");
                // A full channel gets the message itself; a promotion-only channel gets a teaser,
                // and a null teaser sends nothing.
                if (channel.IsFull)
                    _context.Deliver(WithAction(msg));
                else if (channel.Promo != null)
                {
                    var tease = HollyMessageRules.TeaseUpdate(msg, rows, channel.Promo.Teaser);
                    if (tease != null)
                        _context.DeliverPromo(new[] { tease }, channel.Promo);
                }
            }
            catch (Exception ex)
            {
                GuiEnvironment.LogMessage("[Holly messages] P/L update: " + ex.Message);
            }
        }

        /// <summary>The holdings of the message, in the order the screen shows them.</summary>
        public static List<HollyPositionRow> Positions(IEnumerable<TodaySignal> signals, HollySize size)
        {
            // Only signals that are on appear; without a mark, percent and dollars stay null
            // rather than zero.
            return (signals ?? Enumerable.Empty<TodaySignal>())
                .Where(s => s != null && s.IsOn)
                .Select(s => new HollyPositionRow
                {
                    Symbol = s.Symbol ?? "",
                    IsLong = s.IsLong,
                    Percent = s.HasMark ? (double?)s.ChangePercent : null,
                    Dollars = s.HasMark ? (double?)s.Pnl(size) : null,
                })
                .ToList();
        }

        /// <summary>Puts an entry and (when it is still on the screen) its result into the plain facts the rules use.</summary>
        public static HollyEventFacts FactsOf(HollyTradeEvent e, IDictionary<string, TodaySignal> byId)
        {
            var facts = new HollyEventFacts { Event = e };
            // A null event id is looked up as empty; with no matching signal, the result fields
            // keep their defaults.
            if (byId != null && byId.TryGetValue(e.Id ?? "", out var s))
            {
                facts.ResultPercent = s.HasMark ? (double?)s.ChangePercent : null;
                facts.ResultPerShare = s.HasMark ? (double?)s.Change : null;
                facts.ExitReason = s.ExitReason ?? "";
            }
            return facts;
        }

        /// <summary>Adds the show-the-signal action to a message that traces back to one entry.</summary>
        private AppMessage WithAction(AppMessage m, List<HollyEventFacts> facts = null)
        {
            string id = null;
            // Only ids starting with holly: but not holly:exits: are matched, by comparing with
            // holly: plus the event key; otherwise id stays null and the action is called with
            // null.
            if (facts != null && m.Id.StartsWith("holly:", StringComparison.Ordinal)
                && !m.Id.StartsWith("holly:exits:", StringComparison.Ordinal))
            {
                var one = facts.FirstOrDefault(x => "holly:" + x.Event.Key == m.Id);
                if (one != null)
                    id = one.Event.Id;
            }
            if (_open != null)
                m.Action = () => _open(id);
            return m;
        }
    }
}
