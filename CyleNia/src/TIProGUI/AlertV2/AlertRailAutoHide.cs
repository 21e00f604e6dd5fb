using System;
using System.Windows.Threading;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// When an Auto-hide rail is revealed.
    ///
    /// The pause before it reveals is shorter than the one before it hides,
    /// so the rail appears quickly and gets out of the way slowly.
    ///
    /// This is the rule, with no view in it: it is told things - the pointer
    /// arrived, the pointer left, something still holds it, a pause ran
    /// out - and says what, if anything, the view should do. The view owns
    /// the timers, because a timer is not a decision.
    /// </summary>
    public sealed class AlertRailAutoHide
    {
        /// <summary>
        /// How long the pointer must rest at the strip before it is revealed.
        ///
        /// Deliberately shorter than HideAfter.
        /// </summary>
        public static readonly TimeSpan RevealAfter = TimeSpan.FromMilliseconds(180);

        /// <summary>
        /// How long the rail waits after the pointer leaves before it hides.
        /// </summary>
        public static readonly TimeSpan HideAfter = TimeSpan.FromMilliseconds(450);

        /// <summary>
        /// Whether the rail is showing now.
        /// </summary>
        public bool Revealed { get; private set; }

        /// <summary>
        /// Whether the pointer is over the strip, or over the rail while it is
        /// shown. The pointer being taken AWAY is what hides it.
        /// </summary>
        public bool PointerAtStrip { get; private set; }

        /// <summary>
        /// While this is above zero the rail does not close, whatever the
        /// pointer is doing.
        /// </summary>
        public int Holds { get; private set; }

        /// <summary>
        /// The pointer entered the strip, or the revealed rail.
        /// </summary>
        public AutoHideTimer PointerEntered()
        {
            // Entering a revealed rail stops a pending hide; entering a hidden one starts the
            // reveal pause.
            PointerAtStrip = true;

            return Revealed ? AutoHideTimer.StopAll : AutoHideTimer.StartReveal;
        }

        /// <summary>
        /// The pointer left the strip, or the revealed rail.
        ///
        /// A hidden rail has no clock to set: there is nothing for it to
        /// leave. Leaving during the reveal pause stops that pause, so a quick
        /// pass across the strip opens nothing.
        /// </summary>
        public AutoHideTimer PointerLeft()
        {
            PointerAtStrip = false;

            if (!Revealed) return AutoHideTimer.StopAll;

            // While held, leaving starts no countdown; Release starts it instead once the last
            // hold ends.
            return Holds > 0 ? AutoHideTimer.None : AutoHideTimer.StartHide;
        }

        /// <summary>
        /// The reveal pause ran out.
        ///
        /// Reports whether the rail should change. Without the pointer at the
        /// strip nothing happens: the next enter waits for the pause again.
        /// </summary>
        public bool RevealElapsed()
        {
            // The pointer may have left between the timer ticking and this call, so the flag is
            // checked again here.
            if (Revealed || !PointerAtStrip) return false;

            Revealed = true;
            return true;
        }

        /// <summary>
        /// The hide pause ran out.
        ///
        /// Reports whether the rail should change. It stays when the pointer
        /// is there - the pointer may arrive between the pause running out
        /// and this being asked - or when something is holding it, and records
        /// nothing: the release that ends the hold has to be able to start the
        /// countdown all over again.
        /// </summary>
        public bool HideElapsed()
        {
            if (!Revealed || PointerAtStrip || Holds > 0) return false;

            Revealed = false;
            return true;
        }

        /// <summary>
        /// Something is holding the rail shown, whatever the pointer is doing.
        /// </summary>
        public void Hold() => Holds++;

        /// <summary>
        /// The hold ends.
        ///
        /// If the pointer left while it held, the countdown starts now, from
        /// the release.
        /// </summary>
        public AutoHideTimer Release()
        {
            // Guarded so an extra Release never drives the count below zero.
            if (Holds > 0) Holds--;

            // A hide starts only when nothing holds the rail, it is shown, and the pointer is
            // away.
            return Holds == 0 && Revealed && !PointerAtStrip
                ? AutoHideTimer.StartHide
                : AutoHideTimer.None;
        }

        /// <summary>
        /// The rail is shown, no waiting.
        /// </summary>
        public void RevealNow() => Revealed = true;

        /// <summary>
        /// Back to hidden, with nothing pending and nothing holding it.
        /// </summary>
        public void Reset()
        {
            Revealed = false;
            PointerAtStrip = false;
            // Clears holds too, so a hold whose Release never comes cannot keep the rail open
            // after a reset.
            Holds = 0;
        }
    }
}
