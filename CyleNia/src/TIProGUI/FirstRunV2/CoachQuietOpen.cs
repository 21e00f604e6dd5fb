/*
 * Keeps chosen kinds of forms hidden with the desktop window manager's cloak, from the moment
 * their handle exists until the coach tour has placed them, and then reveals them. Begin sets
 * which form types qualify. Hold cloaks a matching form and arms a fail-safe timer, and Show
 * either reveals the form at once or swaps that timer for a shorter settling delay. Let does the
 * reveal and logs whether the form stayed hidden the whole time. Two static sets hold the shared
 * state: _held maps forms still hidden to their records, and _out remembers forms already released
 * since the last Begin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.FirstRunV2
{
    public static class CoachQuietOpen
    {
        /// <summary>
        /// Longest time a held form stays cloaked if Show never comes; each Hold made before
        /// settling restarts this count.
        /// </summary>
        public const int FailSafeMilliseconds = 4000;

        private const int DWMWA_CLOAK = 13;
        private const int DWMWA_CLOAKED = 14;

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out int value, int size);

        /// <summary>
        /// Forms currently cloaked, keyed by the form; an entry leaves through Let or through the
        /// form's disposal, and both stop its timer.
        /// </summary>
        private static readonly Dictionary<Form, Held> _held = new Dictionary<Form, Held>();
        /// <summary>
        /// Forms released since the last Begin; Hold skips them, so a repeated Hold cannot hide
        /// them again.
        /// </summary>
        private static readonly HashSet<Form> _out = new HashSet<Form>();
        /// <summary>
        /// Form types that may be held; an empty array turns holding off, which is the state after
        /// Stop.
        /// </summary>
        private static Type[] _kinds = new Type[0];

        private sealed class Held
        {
            public Form Window;
            public Timer Timer;
            /// <summary>
            /// Set by Show once a delayed reveal is scheduled; while it is true, Hold still
            /// re-cloaks but keeps the shorter timer, and later Show calls are ignored.
            /// </summary>
            public bool Settling;
            /// <summary>
            /// Starts when the record is created, so the logged time runs from the first Hold.
            /// </summary>
            public readonly Stopwatch Since = Stopwatch.StartNew();
        }

        public static void Begin(params Type[] kinds)
        {
            // A null array becomes empty, which disables holding instead of failing later in
            // IsOfAKind.
            _kinds = kinds ?? new Type[0];
            _out.Clear();
        }

        public static void Stop()
        {
            // Only blocks new holds; forms already held stay cloaked until their timer fires or
            // ShowAll runs, so Abandon calls both.
            _kinds = new Type[0];
        }

        public static bool IsHeld(Form window)
        {
            return window != null && _held.ContainsKey(window);
        }

        public static void Hold(Form window)
        {
            try
            {
                // A form without a handle cannot be cloaked, so Hold has an effect only after the
                // handle is created.
                if (_kinds.Length == 0 || window == null || window.IsDisposed || !window.IsHandleCreated)
                {
                    return;
                }
                if (_out.Contains(window) || !IsOfAKind(window))
                {
                    return;
                }

                Held held;
                // A repeated Hold reuses the record, so the Disposed handler is attached only once
                // per form.
                if (!_held.TryGetValue(window, out held))
                {
                    held = new Held { Window = window };
                    _held[window] = held;
                    window.Disposed += OnDisposed;
                    Log("holding back " + window.GetType().Name + " until the coach has put it in its place");
                }

                // Cloaking is applied on every call, so a Hold after the handle is recreated
                // cloaks the new handle too.
                Cloak(window.Handle, true);
                if (!held.Settling)
                {
                    // Example: Holds at 0 ms and at 3000 ms reveal the form at 7000 ms if Show
                    // never comes.
                    Arm(held, FailSafeMilliseconds);
                }
            }
            catch (Exception e)
            {
                Log("holding a window back: " + e.Message);
            }
        }

        public static void Show(Form window, int afterMilliseconds)
        {
            try
            {
                Held held;
                // Only the first Show on a held form sets the delay.
                if (window == null || !_held.TryGetValue(window, out held) || held.Settling)
                {
                    return;
                }
                if (afterMilliseconds <= 0)
                {
                    Let(held, "by the coach");
                    return;
                }
                // Marking the record as settling before arming replaces the fail-safe interval on
                // the same timer and makes its tick log "after the coach's beat".
                held.Settling = true;
                Arm(held, afterMilliseconds);
            }
            catch (Exception e)
            {
                Log("letting a window out: " + e.Message);
            }
        }

        public static void ShowAll()
        {
            // Iterates over a copy because Let removes entries from _held.
            foreach (Held held in new List<Held>(_held.Values))
            {
                Let(held, "with the rest");
            }
        }

        public static void Abandon()
        {
            Stop();
            ShowAll();
        }

        private static bool IsOfAKind(Form window)
        {
            foreach (Type kind in _kinds)
            {
                if (kind != null && kind.IsInstanceOfType(window))
                {
                    return true;
                }
            }
            return false;
        }

        private static void Arm(Held held, int milliseconds)
        {
            // The timer is created lazily and reused by later Arm calls; StopTimer disposes it and
            // clears the field.
            if (held.Timer == null)
            {
                held.Timer = new Timer();
                held.Timer.Tick += delegate { Let(held, held.Settling ? "after the coach's beat" : "by the fail-safe"); };
            }
            held.Timer.Stop();
            held.Timer.Interval = Math.Max(1, milliseconds);
            held.Timer.Start();
        }

        private static void Let(Held held, string how)
        {
            try
            {
                StopTimer(held);
                // Removing the entry first means a second Let, from a late tick or from ShowAll,
                // finds nothing and returns.
                if (!_held.Remove(held.Window))
                {
                    return;
                }
                _out.Add(held.Window);

                Form window = held.Window;
                // Read before uncloaking: a form that is no longer cloaked here was visible early,
                // which the log marks as SEEN.
                bool wasSeen = !window.IsDisposed && window.IsHandleCreated && IsCloaked(window.Handle);
                string where = window.IsDisposed ? "" : ", at " + window.Bounds.ToString();

                if (!window.IsDisposed && window.IsHandleCreated)
                {
                    Cloak(window.Handle, false);
                }
                Log("let out " + window.GetType().Name + " " + how + ", " + held.Since.ElapsedMilliseconds +
                    " ms after it was made" + where + (wasSeen ? ", unseen until now" : ", SEEN before it was let out"));
            }
            catch (Exception e)
            {
                Log("letting a window out: " + e.Message);
            }
        }

        private static void StopTimer(Held held)
        {
            if (held.Timer == null)
            {
                return;
            }
            held.Timer.Stop();
            held.Timer.Dispose();
            held.Timer = null;
        }

        /// <summary>
        /// Disposal stops any pending reveal and drops the form from both sets.
        /// </summary>
        private static void OnDisposed(object sender, EventArgs e)
        {
            Form window = sender as Form;
            if (window == null)
            {
                return;
            }
            Held held;
            if (_held.TryGetValue(window, out held))
            {
                StopTimer(held);
                _held.Remove(window);
            }
            _out.Remove(window);
        }

        private static bool IsCloaked(IntPtr handle)
        {
            try
            {
                int value;
                // Counts as cloaked only when the call succeeds and the value is nonzero; any
                // failure counts as not cloaked.
                return DwmGetWindowAttribute(handle, DWMWA_CLOAKED, out value, 4) == 0 && value != 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Cloak(IntPtr handle, bool on)
        {
            try
            {
                int value = on ? 1 : 0;
                // The return code is ignored, so a failed cloak leaves the form visible, and Let
                // later logs it as SEEN.
                DwmSetWindowAttribute(handle, DWMWA_CLOAK, ref value, 4);
            }
            catch (Exception)
            {
            }
        }

        private static void Log(string what)
        {
            try
            {
                // Logging failures are swallowed so that diagnostics cannot interrupt the tour.
                SupportUploadLogger.Log("CoachTour - quiet open: " + what);
            }
            catch (Exception)
            {
            }
        }
    }
}
