using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CyleNia.TIProGUI.LoginV2;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The login window (WPF). It is reached only when no login is saved or the server refused
    /// it; where WPF is missing the window cannot open, which is logged, and at launch the
    /// program then quits.
    /// </summary>
    public static partial class Program
    {
        static partial void AskForLogin(bool atLaunch, bool displayError, string errorMessage, ref bool gotLogin)
        {
            try
            {
                gotLogin = ShowLoginWindow(displayError, errorMessage);
            }
            catch (Exception e)
            {
                GuiEnvironment.LogMessage("The login window could not be shown: " + e.Message);
                gotLogin = false;
            }
            if (!gotLogin && LoginAftermath.QuitsTheProgram(atLaunch, false))
                GuiEnvironment.LogMessage("The login was cancelled at launch.");
        }

        /// <summary>
        /// Kept apart so the WPF types are only loaded when the window is really shown.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ShowLoginWindow(bool displayError, string errorMessage)
        {
            LoginWorld world = new LoginWorld(_connection, GuiEnvironment.DataDirectory);
            LoginWindowV2 window = new LoginWindowV2(world, displayError, errorMessage);
            return window.ShowDialog((IWin32Window)_mainForm) == DialogResult.OK;
        }
    }
}
