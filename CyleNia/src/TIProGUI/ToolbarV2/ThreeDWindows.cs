using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using CyleNia.TIProGUI.MultiStrategyV2;

namespace CyleNia.TIProGUI.ToolbarV2
{
    /// <summary>
    /// The toolbar's 3D button targets every open window that can do 3D,
    /// not just one window.
    /// </summary>
    public static class ThreeDWindows
    {
        /// <summary>Which forms are open. Overridable, because the open forms
        /// of a whole application are not something a test can have.</summary>
        public static Func<IEnumerable<Form>> OpenWindows = MsOpenWindows.AllForms;

        /// <summary>
        /// The open windows that have a 3D mode at all, per their own state.
        /// A form that does not implement it is ignored.
        /// </summary>
        public static List<IThreeDWindow> Reachable()
        {
            List<IThreeDWindow> candidates = new List<IThreeDWindow>();
            // Null and disposed forms are dropped. Distinct keeps a form listed twice from being
            // asked twice and counted twice in Press.
            foreach (Form form in OpenWindows().Where(f => f != null && !f.IsDisposed).Distinct())
            {
                if (!(form is IThreeDWindow window)) continue;
                // A window whose state getter throws is left out and logged, so one faulty window
                // never stops the button for the rest.
                try { if (window.ThreeDNow != ThreeDState.None) candidates.Add(window); }
                catch (Exception e)
                {
                    ToolbarLog.Error("reading a window's 3D state failed (the button leaves it out)", e);
                }
            }
            return candidates;
        }

        /// <summary>
        /// Counts the reachable windows that are not in 3D and those that
        /// are. No window is changed.
        /// </summary>
        public static ThreeDOverview Read()
        {
            int threeD = 0, nowhere = 0;
            foreach (IThreeDWindow window in Reachable())
            {
                // Anything other than Solid counts as not in 3D.
                if (window.ThreeDNow == ThreeDState.Solid) threeD++;
                else nowhere++;
            }
            return new ThreeDOverview(nowhere, threeD);
        }

        /// <summary>
        /// One press: every reachable window already in 3D is left alone,
        /// and every other one is put in 3D. Only when they are all already
        /// in 3D does a press put them back out. Returns how many windows
        /// were asked to change.
        /// </summary>
        public static int Press()
        {
            List<IThreeDWindow> windows = Reachable();
            // With no reachable window nothing is switched and nothing is logged.
            if (windows.Count == 0) return 0;
            // The direction is decided once for the whole press. It is true if any window is not
            // Solid. For example, with 3 windows of which 2 are Solid, put is true and 1 window is
            // asked.
            bool put = windows.Any(w => w.ThreeDNow != ThreeDState.Solid);
            int asked = 0;
            foreach (IThreeDWindow window in windows)
            {
                try
                {
                    // State is read again here, and a window already in the target state is
                    // skipped. A throw here or in SetThreeD skips only this window.
                    if ((window.ThreeDNow == ThreeDState.Solid) == put) continue;
                    window.SetThreeD(put);
                    asked++;
                }
                catch (Exception e)
                {
                    ToolbarLog.Error("the 3D button could not switch one window (the others are switched)", e);
                }
            }
            ToolbarLog.Info("the 3D button put "
                + asked.ToString(CultureInfo.InvariantCulture) + " of " + windows.Count.ToString(CultureInfo.InvariantCulture)
                + " windows " + (put ? "in 3D" : "back to flat"));
            return asked;
        }
    }
}
