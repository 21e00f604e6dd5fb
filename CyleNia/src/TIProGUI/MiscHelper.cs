using System;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    #region ?? Misc Extensions ??
    /// <summary>
    /// used for better controlling control invokes
    /// these solve issues that arise when invoking on a form that already closed/disposed
    /// </summary>
    public static class MiscHelper
    {
        /// <summary>
        /// Runs the code on the control's thread and waits for it. If the control is gone by then,
        /// the InvalidOperationException is swallowed and the code does not run.
        /// </summary>
        public static void InvokeIfRequired(this Control control, MethodInvoker code)
        {
            if (control.InvokeRequired)
            {
                try
                {
                    control.Invoke(code);
                }
                // in case the control was already disposed (e.g. app closing before request returns)
                catch (InvalidOperationException)
                {
                }
            }
            else if (!control.IsDisposed)
            {
                code();
            }
        }
        /// <summary>
        /// Same as InvokeIfRequired, but queues the code without waiting for it to finish.
        /// </summary>
        public static void BeginInvokeIfRequired(this Control control, MethodInvoker code)
        {
            if (control.InvokeRequired)
            {
                try
                {
                    control.BeginInvoke(code);
                }
                // in case the control was already disposed (e.g. app closing before request returns)
                catch (InvalidOperationException)
                {
                }
            }
            else if (!control.IsDisposed)
            {
                code();
            }
        }
    }
    #endregion
}
