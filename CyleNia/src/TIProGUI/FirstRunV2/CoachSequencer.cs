using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>
    /// The order a tour plays in, and nothing else: which stop is showing, whether that stop's gate is
    /// open, what its banner says. No window is involved.
    /// </summary>
    public sealed class CoachSequencer
    {
        /// <summary>
        /// Copied in the constructor, so later edits to the caller's list never change the tour.
        /// </summary>
        private readonly List<CoachStop> _stops;
        /// <summary>
        /// One flag per stop, indexed like _stops; a won stop stays won after Back and Next until
        /// Restart clears it.
        /// </summary>
        private readonly bool[] _won;
        private int _index;
        private bool _finished;
        private bool _skipped;
        private bool _busy;
        private TimeSpan _onStop = TimeSpan.Zero;

        public CoachSequencer(IList<CoachStop> stops)
        {
            // An empty tour is refused because Current, IsWon and GateOpen all index the list at
            // _index, which must always be valid.
            if (stops == null || stops.Count == 0)
                throw new ArgumentException("A tour has at least one stop.", "stops");
            _stops = new List<CoachStop>(stops);
            _won = new bool[_stops.Count];
        }

        /// <summary>
        /// The state changed.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// The current stop's gate was met.
        /// </summary>
        public event Action<CoachStop> Won;

        /// <summary>
        /// Next was pressed on a stop whose job the coach does itself; <see cref="Proceed"/> moves on
        /// once it is done.
        /// </summary>
        public event Action<CoachStop> Pressed;

        /// <summary>
        /// The tour ended, and how is in <see cref="Finished"/>.
        /// </summary>
        public event Action Ended;

        public int Count
        {
            get { return _stops.Count; }
        }

        public int Index
        {
            get { return _index; }
        }

        public CoachStop Current
        {
            get { return _stops[_index]; }
        }

        public bool IsFirst
        {
            get { return _index == 0; }
        }

        public bool IsLast
        {
            get { return _index == _stops.Count - 1; }
        }

        public bool Finished
        {
            get { return _finished; }
        }

        public bool Skipped
        {
            get { return _skipped; }
        }

        /// <summary>
        /// Over either way -- finished or skipped.
        /// </summary>
        public bool IsEnded
        {
            get { return _finished || _skipped; }
        }

        public bool IsWon
        {
            get { return _won[_index]; }
        }

        public bool IsBusy
        {
            get { return _busy; }
        }

        /// <summary>
        /// How long the current stop has been showing, as counted by <see cref="Tick"/>.
        /// </summary>
        public TimeSpan OnStop
        {
            get { return _onStop; }
        }

        /// <summary>
        /// The current stop's gate is open.
        /// </summary>
        public bool GateOpen
        {
            get
            {
                switch (Current.Gate)
                {
                    case CoachGate.Click:
                        // A click gate opens either when the learner did the job or after
                        // GateSeconds of showing; with GateSeconds 5, Tick calls adding up to 5
                        // seconds open it without a click.
                        return IsWon || _onStop >= TimeSpan.FromSeconds(Current.GateSeconds);
                    case CoachGate.Automatic:
                        // Automatic stops never open for the learner; only Proceed moves past
                        // them.
                        return false;
                    case CoachGate.Press:
                        // A press gate closes while the coach is working so Next cannot be pressed
                        // twice.
                        return !_busy;
                    default:
                        return true;
                }
            }
        }

        public bool NextEnabled
        {
            get { return !IsEnded && GateOpen; }
        }

        public bool ShowsNext
        {
            get { return Current.Gate != CoachGate.Automatic; }
        }

        /// <summary>
        /// You may go back, unless the tour has ended, a press is running, this is the first stop, or
        /// the stop before is one the coach did itself.
        /// </summary>
        public bool BackEnabled
        {
            // Going back onto a stop the coach did itself would ask for that job again, so Back is
            // refused there.
            get { return !IsEnded && !_busy && _index > 0 && !CoachDidIt(_stops[_index - 1]); }
        }

        private static bool CoachDidIt(CoachStop stop)
        {
            return stop.Gate == CoachGate.Automatic || stop.Gate == CoachGate.Press;
        }

        public bool ShowsSkip
        {
            get { return !IsEnded && IsFirst; }
        }

        public string SkipLabel
        {
            get
            {
                if (!string.IsNullOrEmpty(Current.SkipLabel))
                    return Current.SkipLabel;
                return "Skip tour";
            }
        }

        public bool ShowsReplay
        {
            // A one-stop tour shows no Replay, since the only stop is also the first.
            get { return !IsEnded && IsLast && _stops.Count > 1; }
        }

        public string StepText
        {
            // A single stop shows no counter; otherwise the third of five reads "3 of 5".
            get { return _stops.Count == 1 ? "" : (_index + 1) + " of " + _stops.Count; }
        }

        public string Title
        {
            // The won wording replaces the stop's own only when the stop supplies one.
            get { return IsWon && Current.Won != null ? Current.Won.Title : Current.Title; }
        }

        public string Words
        {
            get { return IsWon && Current.Won != null ? Current.Won.Words : Current.Words; }
        }

        public string Badge
        {
            get { return IsWon && Current.Won != null ? Current.Won.Badge : ""; }
        }

        public string NextLabel
        {
            get
            {
                // The gate label shows only while the gate holds the learner: a click gate still
                // shut or a press still running.
                if ((Current.Gate == CoachGate.Click && !GateOpen
                    || Current.Gate == CoachGate.Press && _busy)
                    && !string.IsNullOrEmpty(Current.GateLabel))
                    return Current.GateLabel;
                if (!string.IsNullOrEmpty(Current.NextLabel))
                    return Current.NextLabel;
                return "Next";
            }
        }

        public CoachFrame Frame()
        {
            return new CoachFrame
            {
                Step = StepText,
                Title = Title,
                Words = Words,
                Badge = Badge,
                NextLabel = NextLabel,
                NextEnabled = NextEnabled,
                ShowsNext = ShowsNext,
                BackEnabled = BackEnabled,
                ShowsSkip = ShowsSkip,
                SkipLabel = SkipLabel,
                ShowsReplay = ShowsReplay
            };
        }

        public bool Next()
        {
            if (!NextEnabled)
                return false;
            if (Current.Gate == CoachGate.Press)
            {
                // Busy is set and Changed raised before Pressed, so handlers already see Next
                // disabled and Back refused.
                _busy = true;
                Raise();
                if (Pressed != null)
                    Pressed(Current);
                return true;
            }
            return GoOn();
        }

        /// <summary>
        /// The coach has done the current stop's job; moves on. Unlike <see cref="Next"/>, gated only on
        /// the tour still being open.
        /// </summary>
        public bool Proceed()
        {
            return IsEnded ? false : GoOn();
        }

        private bool GoOn()
        {
            // Cleared before moving, so a press that finishes never leaves the next stop busy.
            _busy = false;
            // On the last stop the index stays put; finishing marks the end instead, so Current
            // stays valid.
            if (IsLast)
            {
                _finished = true;
                Raise();
                if (Ended != null)
                    Ended();
                return true;
            }
            _index++;
            // The timer restarts per stop, so time spent earlier never opens a later click gate.
            _onStop = TimeSpan.Zero;
            Raise();
            return true;
        }

        public bool Back()
        {
            if (!BackEnabled)
                return false;
            _index--;
            _onStop = TimeSpan.Zero;
            Raise();
            return true;
        }

        /// <summary>
        /// The learner has done the current stop's job. Records it; it does not move.
        /// </summary>
        public bool MeetGate()
        {
            // A stop is won once; a second call raises nothing.
            if (IsEnded || Current.Gate != CoachGate.Click || IsWon)
                return false;
            _won[_index] = true;
            if (Won != null)
                Won(Current);
            Raise();
            return true;
        }

        /// <summary>
        /// Adds to <see cref="OnStop"/>. Raises <see cref="Changed"/>, and returns true, only when that
        /// opens the gate.
        /// </summary>
        public bool Tick(TimeSpan elapsed)
        {
            // Zero or negative time is ignored so OnStop never runs backwards.
            if (IsEnded || elapsed <= TimeSpan.Zero)
                return false;
            bool was = GateOpen;
            _onStop += elapsed;
            // Changed is raised only on the tick that opens the gate, not on every tick.
            if (was || !GateOpen)
                return false;
            Raise();
            return true;
        }

        public bool Skip()
        {
            if (IsEnded)
                return false;
            _skipped = true;
            Raise();
            if (Ended != null)
                Ended();
            return true;
        }

        /// <summary>
        /// Back to the first stop, fresh.
        /// </summary>
        public void Restart()
        {
            _finished = false;
            _skipped = false;
            _busy = false;
            _index = 0;
            _onStop = TimeSpan.Zero;
            // Won flags are cleared so replayed stops ask for their jobs again.
            Array.Clear(_won, 0, _won.Length);
            Raise();
        }

        private void Raise()
        {
            if (Changed != null)
                Changed();
        }
    }
}
