using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>One mark on the Speed control's slider: the value the setting takes there, and the words it is said as.</summary>
    public sealed class AlertSpeedStop
    {
        /// <summary>Builds a mark.</summary>
        public AlertSpeedStop(string label, double value, string words)
        {
            Label = label;
            Value = value;
            Words = words;
        }

        /// <summary>What the track shows under this mark.</summary>
        public string Label { get; }

        /// <summary>The setting this mark stands for — a rate, an interval, or infinity for live.</summary>
        public double Value { get; }

        /// <summary>What a screen reader says for this mark.</summary>
        public string Words { get; }
    }

    /// <summary>
    /// The alert speed settings, as one immutable value. How the list
    /// behaves when alerts arrive: live the moment they arrive, a steady
    /// trickle, or a lump of what has come, once in a while.
    /// </summary>
    public sealed class AlertSpeedSettings
    {
        /// <summary>
        /// What stands at each stop of the track, from live down. Pace runs
        /// from live through 8 alerts a second down to paused. Lumps runs
        /// from live through once a second, every 2.7 seconds, up to every
        /// 7.4 seconds.
        /// </summary>
        public static IReadOnlyList<AlertSpeedStop> Stops(AlertSpeedStyle style)
        {
            return style == AlertSpeedStyle.Lumps ? LumpStopList : PaceStopList;
        }

        /// <summary>A steady trickle into the list; positive infinity is live.</summary>
        public static AlertSpeedSettings Pace(double rate, bool holdOnHover = true, bool holdWhenScrolled = true)
        {
            // A negative rate becomes 0, which is Paused; Interval is 0 because Pace never reads
            // it.
            return new AlertSpeedSettings(AlertSpeedStyle.Pace, rate < 0 ? 0 : rate, 0,
                holdOnHover, holdWhenScrolled);
        }

        /// <summary>A lump into the list once every given number of seconds; zero is live.</summary>
        public static AlertSpeedSettings Lumps(double seconds, bool holdOnHover = true, bool holdWhenScrolled = true)
        {
            // Rate is held at infinity so a Lumps setting never also limits by rate; a negative
            // interval becomes 0, which is live.
            return new AlertSpeedSettings(AlertSpeedStyle.Lumps, double.PositiveInfinity, seconds < 0 ? 0 : seconds,
                holdOnHover, holdWhenScrolled);
        }

        private AlertSpeedSettings(AlertSpeedStyle style, double rate, double interval,
            bool holdOnHover, bool holdWhenScrolled)
        {
            Style = style;
            Rate = rate;
            Interval = interval;
            HoldOnHover = holdOnHover;
            HoldWhenScrolled = holdWhenScrolled;
        }

        /// <summary>Which of the two ways this uses.</summary>
        public AlertSpeedStyle Style { get; }

        /// <summary>Alerts a second, while Style is Pace; infinity is live.</summary>
        public double Rate { get; }

        /// <summary>Seconds between lumps, while Style is Lumps; zero is live.</summary>
        public double Interval { get; }

        /// <summary>Whether the pointer over the list holds the backlog.</summary>
        public bool HoldOnHover { get; }

        /// <summary>Whether a row the reader scrolled away to look at holds it too.</summary>
        public bool HoldWhenScrolled { get; }

        /// <summary>Whether alerts reach the list the moment they arrive.</summary>
        public bool IsLive
        {
            // Each style has its own live value: infinite Rate for Pace, an Interval of zero or
            // less for Lumps.
            get { return Style == AlertSpeedStyle.Pace ? double.IsPositiveInfinity(Rate) : Interval <= 0; }
        }

        /// <summary>Whether anything is being held back for a later time.</summary>
        public bool IsPaced { get { return !IsLive; } }

        /// <summary>The safe out: live. What a setting with nothing in it is.</summary>
        public static readonly AlertSpeedSettings Live =
            new AlertSpeedSettings(AlertSpeedStyle.Pace, double.PositiveInfinity, 0, true, true);

        /// <summary>
        /// The stop of this setting's style nearest to this setting; live
        /// matches only the live stop.
        /// </summary>
        public int StopIndex()
        {
            IReadOnlyList<AlertSpeedStop> stops = Stops(Style);
            // Only the figure that the style uses is compared; the other field is ignored.
            double current = Style == AlertSpeedStyle.Pace ? Rate : Interval;
            int closest = 0;
            double closestDistance = double.MaxValue;
            for (int i = 0; i < stops.Count; i++)
            {
                double value = stops[i].Value;
                // Infinity minus infinity is NaN, so the live stop is matched by hand: live to
                // live is 0, live to anything finite is a large but finite distance that loses to
                // any real stop.
                double distance = double.IsPositiveInfinity(value) && double.IsPositiveInfinity(current) ? 0
                    : double.IsPositiveInfinity(value) || double.IsPositiveInfinity(current) ? double.MaxValue / 2
                    : Math.Abs(value - current);
                // Strict less-than keeps the first stop on a tie, so 1.5 between 2 and 1 lands on
                // 2.
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closest = i;
                }
            }
            return closest;
        }

        /// <summary>The setting at a stop of the track; any number is kept to the track, so an arrow key off either end is the same as stopping there.</summary>
        public AlertSpeedSettings AtStop(int index)
        {
            IReadOnlyList<AlertSpeedStop> stops = Stops(Style);
            // Clamped, so -1 gives stop 0 and 99 gives the last stop, never an index error.
            AlertSpeedStop stop = stops[Math.Max(0, Math.Min(stops.Count - 1, index))];
            return Style == AlertSpeedStyle.Pace
                ? new AlertSpeedSettings(Style, stop.Value, 0, HoldOnHover, HoldWhenScrolled)
                : new AlertSpeedSettings(Style, double.PositiveInfinity, stop.Value, HoldOnHover, HoldWhenScrolled);
        }

        /// <summary>What a screen reader says for the stop this setting is at.</summary>
        public string Words
        {
            get { return Stops(Style)[StopIndex()].Words; }
        }

        /// <summary>What the control says of itself — "Live", "Paused", "Paced · 2 / s", "Lumps · every 1 s".</summary>
        public string Describe()
        {
            if (IsLive) return "Live";
            AlertSpeedStop stop = Stops(Style)[StopIndex()];
            if (Style == AlertSpeedStyle.Pace)
            {
                // Exact zero means Paused; anything above it, even a rate near zero, shows the
                // nearest stop's label.
                return Rate == 0 ? "Paused" : "Paced · " + stop.Label;
            }
            return "Lumps · " + stop.Label;
        }

        private static readonly AlertSpeedStop[] PaceStopList =
        {
            new AlertSpeedStop("Live", double.PositiveInfinity, "Live: every alert goes into the list the moment it arrives."),
            new AlertSpeedStop("8 / s", 8, "Fast: up to 8 alerts a second go into the list."),
            new AlertSpeedStop("4 / s", 4, "Brisk: up to 4 alerts a second go into the list."),
            new AlertSpeedStop("2 / s", 2, "Steady: up to 2 alerts a second go into the list."),
            new AlertSpeedStop("1 / s", 1, "Slow: one alert a second goes into the list."),
            new AlertSpeedStop("0.5 / s", 0.5, "Very slow: one alert every two seconds goes into the list."),
            new AlertSpeedStop("Paused", 0, "Paused: the list stands still. Everything that arrives waits."),
        };

        private static readonly AlertSpeedStop[] LumpStopList =
        {
            new AlertSpeedStop("Live", 0, "Live: every alert goes into the list the moment it arrives."),
            new AlertSpeedStop("every 1 s", 1, "Lumps: what has arrived goes in together, once a second."),
            new AlertSpeedStop("every 2.7 s", 2.7, "Lumps: what has arrived goes in together every 2.7 seconds, the classic window's Slow."),
            new AlertSpeedStop("every 7.4 s", 7.4, "Lumps: what has arrived goes in together every 7.4 seconds, the classic window's Slowest."),
        };

        /// <summary>
        /// Saves the setting on a preference description — the style, the
        /// figure that style keeps, written to at most three decimal places,
        /// and the two holds. Live saves nothing.
        /// </summary>
        public void Save(XmlNode description)
        {
            // With nothing saved, Load finds no style and returns Live, so live round-trips
            // without any keys.
            if (IsLive) return;
            XmlHelper.SetProperty(description, "SPEED_STYLE", Style.ToString());
            if (Style == AlertSpeedStyle.Pace)
            {
                // InvariantCulture keeps the decimal point a dot whatever the locale, so Load can
                // parse it back.
                XmlHelper.SetProperty(description, "SPEED_RATE",
                    Rate.ToString("0.###", CultureInfo.InvariantCulture));
            }
            else
            {
                XmlHelper.SetProperty(description, "SPEED_INTERVAL",
                    Interval.ToString("0.###", CultureInfo.InvariantCulture));
            }
            XmlHelper.SetProperty(description, "SPEED_HOLD_HOVER", HoldOnHover.ToString());
            XmlHelper.SetProperty(description, "SPEED_HOLD_SCROLLED", HoldWhenScrolled.ToString());
        }

        /// <summary>
        /// The setting a preference description last saved, or Live when
        /// there is nothing to read — nothing saved at all, an unknown style,
        /// or a bad figure.
        /// </summary>
        public static AlertSpeedSettings Load(XmlNode description)
        {
            string style = XmlHelper.Property(description, "SPEED_STYLE", null);
            // An empty or missing style means nothing was saved, which is read as Live.
            if (string.IsNullOrEmpty(style)) return Live;
            // Both holds default to true, matching the default arguments of Pace and Lumps.
            bool hoverOff = XmlHelper.Property(description, "SPEED_HOLD_HOVER", true);
            bool scrolledOff = XmlHelper.Property(description, "SPEED_HOLD_SCROLLED", true);
            if (string.Equals(style, AlertSpeedStyle.Lumps.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                double interval;
                // A zero interval is refused here and falls back to Live, the same thing Lumps(0)
                // would mean.
                if (!double.TryParse(XmlHelper.Property(description, "SPEED_INTERVAL", ""),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out interval) || interval <= 0)
                {
                    return Live;
                }
                return Lumps(interval, hoverOff, scrolledOff);
            }
            if (!string.Equals(style, AlertSpeedStyle.Pace.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return Live;
            }
            double rate;
            // A rate of 0 is kept, so Paused survives a save and load.
            if (!double.TryParse(XmlHelper.Property(description, "SPEED_RATE", ""),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out rate) || rate < 0)
            {
                return Live;
            }
            return Pace(rate, hoverOff, scrolledOff);
        }

        /// <summary>Equal settings are one setting.</summary>
        public override bool Equals(object other)
        {
            AlertSpeedSettings it = other as AlertSpeedSettings;
            return it != null && it.Style == Style && it.Rate.Equals(Rate)
                && it.Interval.Equals(Interval) && it.HoldOnHover == HoldOnHover
                && it.HoldWhenScrolled == HoldWhenScrolled;
        }

        public override int GetHashCode()
        {
            // The holds are left out of the hash, which is allowed: settings that differ only by
            // holds just share a hash code.
            return Style.GetHashCode() ^ Rate.GetHashCode() ^ Interval.GetHashCode();
        }

        /// <summary>
        /// This setting in another style: the same setting when the style is
        /// the same, otherwise 2 alerts a second for Pace and a lump every
        /// 2.7 seconds for Lumps, keeping the holds.
        /// </summary>
        public AlertSpeedSettings InStyle(AlertSpeedStyle style)
        {
            // Changing style does not carry over the figure, because a rate and an interval do not
            // convert one to the other.
            if (style == Style) return this;
            return style == AlertSpeedStyle.Pace
                ? Pace(2, HoldOnHover, HoldWhenScrolled)
                : Lumps(2.7, HoldOnHover, HoldWhenScrolled);
        }

        /// <summary>The same setting with its hover hold changed — the control's own check box.</summary>
        public AlertSpeedSettings WithHoldOnHover(bool value)
        {
            return new AlertSpeedSettings(Style, Rate, Interval, value, HoldWhenScrolled);
        }

        /// <summary>The same setting with its scroll hold changed.</summary>
        public AlertSpeedSettings WithHoldWhenScrolled(bool value)
        {
            return new AlertSpeedSettings(Style, Rate, Interval, HoldOnHover, value);
        }

        /// <summary>How far behind the list is, in words — nothing under two seconds, then seconds, minutes, or hours.</summary>
        public static string BehindWords(double seconds)
        {
            // Rounding first, so 1.6 s becomes 2 and shows "2 s behind".
            int wholeSeconds = (int)Math.Round(seconds);
            if (wholeSeconds < 2) return "";
            if (wholeSeconds < 120) return wholeSeconds.ToString("N0", CultureInfo.CurrentCulture) + " s behind";
            // 120 s to under 90 min shows whole minutes, so 150 s gives "3 min behind" once it
            // rounds 2.5 up.
            if (wholeSeconds < 90 * 60)
            {
                return Math.Round(wholeSeconds / 60d).ToString("N0", CultureInfo.CurrentCulture) + " min behind";
            }
            // Tenths of an hour: 9000 s / 360 = 25, then / 10 gives "2.5 h behind".
            return (Math.Round(wholeSeconds / 360d) / 10d).ToString("0.#", CultureInfo.CurrentCulture) + " h behind";
        }
    }

    /// <summary>
    /// The two ways the speed setting can hold alerts back.
    /// </summary>
    public enum AlertSpeedStyle
    {
        /// <summary>A steady trickle into the list — from half an alert up to 8 alerts a second, paused, or live.</summary>
        Pace,

        /// <summary>A lump into the list once in a while, as the classic window's Slow and Slowest worked — once a second up to every 7.4, or live.</summary>
        Lumps,
    }

    /// <summary>
    /// The pure form of the release loop — the decisions that do not need a
    /// form, a timer, or a screen to be true.
    /// </summary>
    public sealed class AlertPacer<T>
    {
        private struct Waiting
        {
            public T Item;
            public double ArrivedAt;
        }

        private readonly Func<double> _seconds;
        private readonly List<Waiting> _queue = new List<Waiting>();
        /// <summary>
        /// Fractional releases earned at a rate, carried over between ticks so slow rates still
        /// release.
        /// </summary>
        private double _credit;
        /// <summary>
        /// Seconds gathered toward the next lump; used only while Interval is above zero.
        /// </summary>
        private double _elapsed;

        /// <summary>Builds a live pacer (infinity a second); seconds says what "now" is, any steady clock.</summary>
        public AlertPacer(Func<double> seconds)
        {
            _seconds = seconds ?? throw new ArgumentNullException("seconds");
            Rate = double.PositiveInfinity;
        }

        /// <summary>Alerts released per second — positive infinity is live, zero pauses the list.</summary>
        public double Rate { get; private set; }

        /// <summary>Seconds between releases, while paced this way — greater than zero is lumps, otherwise Rate is the way.</summary>
        public double Interval { get; private set; }

        /// <summary>Switches to releasing at a rate, from this moment.</summary>
        public void UseRate(double rate)
        {
            Rate = rate < 0 ? 0 : rate;
            Interval = 0;
            _elapsed = 0;
            // Credit is kept across a change between finite rates, and dropped only on the way to
            // live.
            if (double.IsPositiveInfinity(Rate)) _credit = 0;
        }

        /// <summary>Switches to releasing in lumps, once in the given number of seconds, from this moment.</summary>
        public void UseLumps(double seconds)
        {
            Interval = seconds > 0 ? seconds : 0;
            Rate = double.PositiveInfinity;
            _elapsed = 0;
            _credit = 0;
        }

        /// <summary>Whether anything is being held back for a later time at all.</summary>
        public bool IsPaced { get { return Interval > 0 || !double.IsPositiveInfinity(Rate); } }

        /// <summary>How many alerts are waiting their turn now.</summary>
        public int Backlog { get { return _queue.Count; }   }

        /// <summary>How long the oldest one in the backlog has been waiting, in seconds.</summary>
        public double OldestAge
        {
            // Negative ages cannot occur even if the clock is read out of step.
            get { return _queue.Count == 0 ? 0 : Math.Max(0, _seconds() - _queue[0].ArrivedAt); }
        }

        /// <summary>New alerts, in arrival order — given back at once while live with nothing waiting, held otherwise.</summary>
        public List<T> Arrive(IEnumerable<T> items)
        {
            List<T> releaseNow = new List<T>();
            if (items == null) return releaseNow;
            double now = _seconds();
            // Decided once for the whole batch: with anything already waiting, new alerts queue
            // behind it so order is kept.
            bool releaseImmediately = !IsPaced && _queue.Count == 0;
            foreach (T item in items)
            {
                if (releaseImmediately)
                {
                    releaseNow.Add(item);
                }
                else
                {
                    // Every item in one batch shares the same arrival time.
                    _queue.Add(new Waiting { Item = item, ArrivedAt = now });
                }
            }
            return releaseNow;
        }

        /// <summary>
        /// Time has passed, and holding may be on — what the backlog can
        /// release: in lumps, the whole of it once the interval is up and
        /// nothing holds; at a rate, as many as the credit earned so far
        /// covers; nothing while held.
        /// </summary>
        public List<T> Tick(double seconds, bool held)
        {
            if (seconds < 0) seconds = 0;
            if (Interval > 0)
            {
                _elapsed += seconds;
                // While held, the elapsed time keeps adding, so the lump goes out on the first
                // tick after the hold ends.
                if (!held && _elapsed >= Interval)
                {
                    _elapsed = 0;
                    return TakeAll();
                }
                return new List<T>();
            }
            if (_queue.Count == 0)
            {
                // Credit is not saved up while idle, so a quiet spell cannot release a burst
                // later.
                _credit = 0;
                return new List<T>();
            }
            // Held time earns no credit, since the return comes before credit is added.
            if (held) return new List<T>();
            double rate = Rate;
            if (double.IsPositiveInfinity(rate)) return TakeAll();
            if (rate <= 0) return new List<T>();
            _credit += rate * seconds;
            // At 2 a second over 0.7 s, credit 1.4 releases 1 and keeps 0.4; capped by what is
            // waiting.
            int whole = Math.Min(_queue.Count, (int)Math.Floor(_credit));
            if (whole <= 0) return new List<T>();
            _credit -= whole;
            return Take(whole);
        }

        /// <summary>Everything waiting now, oldest first.</summary>
        public List<T> TakeAll()
        {
            _credit = 0;
            return Take(_queue.Count);
        }

        /// <summary>The oldest so many waiting now, in arrival order.</summary>
        public List<T> TakeOldest(int count)
        {
            if (count <= 0) return new List<T>();
            return Take(Math.Min(count, _queue.Count));
        }

        /// <summary>Removes the waiting alerts a test names, and says how many were removed.</summary>
        public int RemoveWhere(Predicate<T> match)
        {
            if (match == null) return 0;
            return _queue.RemoveAll(waiting => match(waiting.Item));
        }

        /// <summary>Empties the backlog without showing it.</summary>
        public void Clear()
        {
            _queue.Clear();
            _credit = 0;
            _elapsed = 0;
        }

        private List<T> Take(int count)
        {
            List<T> released = new List<T>(count);
            for (int i = 0; i < count; i++) released.Add(_queue[i].Item);
            // Removes exactly what was copied, oldest first, so arrival order is kept.
            _queue.RemoveRange(0, count);
            return released;
        }
    }

    /// <summary>
    /// <see cref="AlertPacer{T}"/> with its backlog bounded and its changes
    /// reported.
    /// </summary>
    public sealed class AlertSpeedFeed<T>
    {
        /// <summary>
        /// The longest a paced backlog is willing to be: past this the oldest
        /// go in at once.
        /// </summary>
        public const int MaxWaiting = 5000;

        private readonly AlertPacer<T> _pacer;
        private readonly Func<double> _seconds;
        private readonly Action<List<T>, bool> _show;
        private readonly Action<List<T>> _showAtOnce;
        private AlertSpeedSettings _settings = AlertSpeedSettings.Live;
        private double _last;
        private int _lastBacklog = -1;

        /// <summary>Builds the feed at live; show puts a batch into the list and is told whether it is a paced release.</summary>
        public AlertSpeedFeed(Func<double> seconds, Action<List<T>, bool> show, Action<List<T>> showAtOnce)
        {
            _seconds = seconds ?? throw new ArgumentNullException("seconds");
            _show = show ?? throw new ArgumentNullException("show");
            _showAtOnce = showAtOnce ?? throw new ArgumentNullException("showAtOnce");
            _pacer = new AlertPacer<T>(seconds);
            // Starting the clock here keeps the first tick from counting time before the feed
            // existed.
            _last = seconds();
        }

        /// <summary>What the list is being paced at.</summary>
        public AlertSpeedSettings Settings { get { return _settings; } }

        /// <summary>Alerts waiting their turn.</summary>
        public int Backlog { get { return _pacer.Backlog; } }

        /// <summary>How long the oldest of them has been waiting, in seconds — zero with an empty backlog.</summary>
        public double Behind { get { return _pacer.OldestAge; } }

        /// <summary>Whether anything is being held back for a later time at all.</summary>
        public bool IsPaced { get { return _pacer.IsPaced; } }

        /// <summary>Fired when the backlog changes size, or when forced.</summary>
        public event Action Changed;

        /// <summary>Applies a setting, live or paced — anything left waiting goes in at once on the way to live, and releasing starts again from now.</summary>
        public void Apply(AlertSpeedSettings settings)
        {
            settings = settings ?? AlertSpeedSettings.Live;
            _settings = settings;
            if (settings.IsLive)
            {
                // Switching to infinite rate first, so the flush below empties the queue and new
                // arrivals are passed straight through.
                _pacer.UseRate(double.PositiveInfinity);
                List<T> flushed = _pacer.TakeAll();
                if (flushed.Count > 0) ShowAtOnce(flushed);
            }
            else if (settings.Style == AlertSpeedStyle.Pace)
            {
                _pacer.UseRate(settings.Rate);
            }
            else
            {
                _pacer.UseLumps(settings.Interval);
            }
            // The clock restarts, so time spent under the old setting does not count toward the
            // new one.
            _last = _seconds();
            RaiseChanged(force: true);
        }

        /// <summary>A new batch — shown at once when the pacer lets it through, held otherwise; a backlog past MaxWaiting has its oldest shown at once.</summary>
        public void Arrive(List<T> batch)
        {
            if (batch == null || batch.Count == 0) return;
            List<T> released = _pacer.Arrive(batch);
            if (released.Count > 0) _show(released, true);
            // Past 5000 the excess oldest go in at once, so 5003 waiting shows 3 and keeps 5000.
            if (_pacer.Backlog > MaxWaiting)
            {
                ShowAtOnce(_pacer.TakeOldest(_pacer.Backlog - MaxWaiting));
            }
            RaiseChanged(false);
        }

        /// <summary>Moves the clock on by the time since the last tick and shows what is due, unless held.</summary>
        public void Tick(bool held)
        {
            double now = _seconds();
            double elapsed = now - _last;
            _last = now;
            // Live with nothing waiting has no work; the clock has still moved on above.
            if (!_pacer.IsPaced && _pacer.Backlog == 0) return;
            List<T> due = _pacer.Tick(elapsed, held);
            if (due.Count > 0) _show(due, true);
            // Changed is forced while a backlog exists so the shown "behind" time keeps updating.
            RaiseChanged(_pacer.Backlog > 0);
        }

        /// <summary>Puts everything waiting now in the list, and reports the change.</summary>
        public void ShowWaiting()
        {
            List<T> all = _pacer.TakeAll();
            if (all.Count > 0) ShowAtOnce(all);
            RaiseChanged(true);
        }

        /// <summary>Takes waiting alerts a test names back out of the backlog.</summary>
        public int RemoveWaiting(Predicate<T> match)
        {
            int removed = _pacer.RemoveWhere(match);
            if (removed > 0) RaiseChanged(true);
            return removed;
        }

        /// <summary>Forgets the backlog without showing it.</summary>
        public void Clear()
        {
            _pacer.Clear();
            RaiseChanged(true);
        }

        /// <summary>Puts the backlog in at once while the reader is away from the newest.</summary>
        public void FlushUnseen()
        {
            if (_pacer.Backlog == 0) return;
            ShowAtOnce(_pacer.TakeAll());
            RaiseChanged(true);
        }

        private void ShowAtOnce(List<T> all)
        {
            // Up to 40 go through show, marked not paced; larger batches go to showAtOnce.
            if (all.Count <= 40)
            {
                _show(all, false);
            }
            else
            {
                _showAtOnce(all);
            }
        }

        private void RaiseChanged(bool force)
        {
            int backlog = _pacer.Backlog;
            // Unforced calls fire only when the backlog size differs from the last reported size.
            if (!force && backlog == _lastBacklog) return;
            _lastBacklog = backlog;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The window's half of the speed setting: the UI thread's tick, the
    /// view's controls, and the answer to whether the list is unseen.
    /// </summary>
    public sealed class AlertSpeedDriver<T> : IDisposable
    {
        private readonly AlertWindowV2View _view;
        private readonly AlertSpeedFeed<T> _feed;
        private readonly Func<bool> _isUnseen;
        private readonly Timer _timer;
        private bool _disposed;

        /// <summary>Builds the driver at live; show and showAtOnce put a batch in, isUnseen says whether the reader is away from the newest (default: never); seconds can be injected as the clock.</summary>
        public AlertSpeedDriver(AlertWindowV2View view, Func<bool> isUnseen,
            Action<List<T>, bool> show, Action<List<T>> showAtOnce, Func<double> seconds = null)
        {
            _view = view ?? throw new ArgumentNullException("view");
            // Without a test, the reader is taken to be always watching the newest.
            _isUnseen = isUnseen ?? (() => false);
            if (seconds == null)
            {
                Stopwatch clock = Stopwatch.StartNew();
                seconds = () => clock.Elapsed.TotalSeconds;
            }
            _feed = new AlertSpeedFeed<T>(seconds, show, showAtOnce);
            _feed.Changed += ShowState;
            // Every 100 ms, so a rate of 8 a second releases about one per tick.
            _timer = new Timer { Interval = 100 };
            _timer.Tick += (s, e) => Tick();
            _view.ConfigureForSpeed();
            _view.SpeedChosen += OnChosen;
            _view.ShowWaitingRequested += OnShowWaiting;
        }

        /// <summary>What the list is being paced at.</summary>
        public AlertSpeedSettings Settings { get { return _feed.Settings; } }

        /// <summary>Whether anything is being held back for a later time at all.</summary>
        public bool IsPaced { get { return _feed.IsPaced; } }

        /// <summary>Alerts waiting their turn.</summary>
        public int Backlog { get { return _feed.Backlog; } }

        /// <summary>Whether the release clock is running — stopped while Live.</summary>
        public bool IsTicking { get { return _timer.Enabled; } }

        /// <summary>Fired when the reader chooses a setting in the view, before it is applied.</summary>
        public event Action<AlertSpeedSettings> Chosen;

        /// <summary>Fired when the reader asks for the backlog to be shown, before it is.</summary>
        public event Action ShowedWaiting;

        /// <summary>Fired each time a setting is applied.</summary>
        public event Action SpeedChanged;

        /// <summary>Applies a setting, live or paced, and runs the release clock only while paced.</summary>
        public void Apply(AlertSpeedSettings settings)
        {
            if (_disposed) return;
            _feed.Apply(settings);
            // The timer runs only while paced, so live costs no ticks.
            _timer.Enabled = _feed.IsPaced;
            SpeedChanged?.Invoke();
        }

        /// <summary>Whether a batch is held back: never at live; while the reader is away from the newest the backlog is flushed and the batch is not held; otherwise the batch joins the backlog.</summary>
        public bool TryHold(List<T> batch)
        {
            if (_disposed || !_feed.IsPaced) return false;
            // A reader away from the newest would not see paced release, so everything goes in now
            // and the batch is shown by the caller.
            if (_isUnseen())
            {
                _feed.FlushUnseen();
                return false;
            }
            _feed.Arrive(batch);
            return true;
        }

        /// <summary>Forgets the backlog without showing it.</summary>
        public void Clear()
        {
            _feed.Clear();
        }

        /// <summary>Takes waiting alerts a test names back out of the backlog.</summary>
        public int RemoveWaiting(Predicate<T> match)
        {
            return _feed.RemoveWaiting(match);
        }

        /// <summary>
        /// One tick of the release clock: flushes at once while unseen,
        /// otherwise one feed tick with the view's hold answer.
        /// </summary>
        public void Tick()
        {
            if (_disposed) return;
            if (_isUnseen())
            {
                _feed.FlushUnseen();
                return;
            }
            // The view decides whether hover or scroll holds the backlog this tick.
            _feed.Tick(_view.SpeedHolds);
        }

        /// <summary>
        /// Stops the release clock and lets go of the view, so the backlog is
        /// not released later against a list that is not there any more.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _timer.Stop();
            _timer.Dispose();
            _view.SpeedChosen -= OnChosen;
            _view.ShowWaitingRequested -= OnShowWaiting;
            _feed.Changed -= ShowState;
        }

        private void OnChosen(AlertSpeedSettings settings)
        {
            Chosen?.Invoke(settings);
            // Chosen fires first, so its handlers see the new setting before it takes effect.
            Apply(settings);
        }

        private void OnShowWaiting()
        {
            ShowedWaiting?.Invoke();
            _feed.ShowWaiting();
            // Scrolling to the newest after showing means the freshly released rows are in view.
            _view.ScrollToNewest();
        }

        private void ShowState()
        {
            _view.SetSpeedState(_feed.Settings, _feed.Backlog, _feed.Behind);
        }
    }
}
