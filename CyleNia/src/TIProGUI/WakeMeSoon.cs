using System;
using System.Threading;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Immediately, calls another method to be called on the right thread soon.
    /// Safe to call many times.
    /// Gives you one call back per RequestWakeUp.
    /// Safe to RequestWakeUp from a different thread, although if you want to
    /// do anything with the UI thread, you still need to call Invoke.
    /// </summary>
    public class WakeMeSoon
    {
        private const int TRUE = 1;
        private const int FALSE = 0;
        private int _requestInProgress = FALSE;
        private readonly Control _control;

        /// <summary>
        /// May or may not be called on the same thread that you call RequestWakup from.
        /// </summary>
        public event Action OnWakeUp;

        /// <summary>
        /// If there's not another request already in progress, schedule one now.
        /// Either way, that other request or this new call will lead to exactly
        /// one call to OnWakeUp.
        /// </summary>
        public void RequestWakeUp()
        {
            // Only the first request since the last wake-up schedules a call; later ones return at
            // once, so many requests collapse into one OnWakeUp.
            if (Interlocked.Exchange(ref _requestInProgress, TRUE) == TRUE) return;
            _control.BeginInvoke(new MethodInvoker(() =>
            {
                // The flag is cleared before the handler runs, so a request made during OnWakeUp
                // schedules another call instead of being lost.
                _requestInProgress = FALSE;
                // Don't let changes in OnWakeUp to actually read it before it's
                // possibly updated.
                Thread.MemoryBarrier();
                Action wakeUp = OnWakeUp;
                if (wakeUp != null) OnWakeUp();
            }));
        }

        public WakeMeSoon(Control control = null)
        {
            if (null == control)
            {
                // Without a supplied control, callbacks run on the thread that constructed this
                // object, and that thread needs a message loop.
                control = new Control();
                control.CreateControl();
            }
            _control = control;
        }
    }
}
