using System.Windows.Forms;
using System.Windows.Media;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// The engine's configuration window, drawn to match the rest of the app.
    ///
    /// It works the way ConfigWindowWrapper does: hand it the configuration type and a
    /// connection, call ShowIt, and when it has returned the new settings are on Strategy.
    /// </summary>
    public sealed class ModernConfigWindowWrapper : ConfigWindowWrapper
    {
        public ModernConfigWindowWrapper(ConfigurationType configurationType, IConnectionMaster connectionMaster)
            : base(configurationType, connectionMaster)
        {
        }

        /// <summary>Which palette to build the window from.</summary>
        public ModernPalette Palette { get; set; }

        /// <summary>The accent colour the window uses; none, when null.</summary>
        public System.Windows.Media.Color? Accent { get; set; }

        /// <summary>The window the dialog belongs to.</summary>
        public IWin32Window OwnerWindow { get; set; }

        /// <summary>
        /// Creates the modern wrapper in the same shape ConfigWindowWrapper's factory has.
        /// </summary>
        public static ConfigWindowWrapper Factory(ConfigurationType configurationType, IConnectionMaster connectionMaster)
        {
            return new ModernConfigWindowWrapper(configurationType, connectionMaster);
        }

        /// <summary>Passed on to the window when it is opened.</summary>
        public bool OpenOnStart { get; set; }

        /// <summary>Shows the window modally, then keeps the strategy it produced.</summary>
        public override void ShowIt()
        {
            // The window is given the wrapper's settings and its palette, accent and open-on-start
            // choice; HideColumns and OnlyShowColumns come from the base class.
            using (ModernConfigWindow window = new ModernConfigWindow(
                ConfigurationType, ConnectionMaster, InitialConfig, AllowOkayImmediately,
                Palette, Accent, HideColumns, OnlyShowColumns, OpenOnStart))
            {
                // ShowDialog blocks until the window closes, so Strategy is read only after the
                // user has finished; the using block then disposes the window.
                window.ShowDialog(OwnerFor(OwnerWindow));
                // Copied whatever the window holds, including when the user cancelled; the window
                // decides what a cancel leaves here.
                Strategy = window.Strategy;
            }
        }

        /// <summary>
        /// The window this settings window should belong to.
        ///
        /// The resolution prefers the form of the control it is given, then the active form of
        /// the application, then the first open, visible, enabled form that is not minimized.
        /// With nothing suitable it returns null and the dialog gets no owner.
        /// </summary>
        public static IWin32Window OwnerFor(IWin32Window asked)
        {
            // A disposed control or one without a handle cannot own a dialog, so such a control
            // falls through to the application-wide choices.
            if (asked is Control control && !control.IsDisposed && control.IsHandleCreated)
            {
                // The top-level form is preferred; FindForm covers a control whose top level is
                // not a Form.
                Form itsForm = control.TopLevelControl as Form ?? control.FindForm();
                // A hidden or minimized owner would put the dialog somewhere the user cannot see
                // it, so such a form is passed over.
                if (itsForm != null && !itsForm.IsDisposed && itsForm.Visible
                    && itsForm.WindowState != FormWindowState.Minimized)
                    return itsForm;
            }

            // ActiveForm is null when another application has focus, which is why the open forms
            // are searched next.
            Form active = Form.ActiveForm;
            if (active != null && !active.IsDisposed && active.Visible)
                return active;

            foreach (Form f in Application.OpenForms)
            {
                // A disabled form is skipped here, since it may be busy behind another modal
                // dialog.
                if (!f.IsDisposed && f.Visible && f.Enabled && f.IsHandleCreated
                    && f.WindowState != FormWindowState.Minimized)
                    return f;
            }
            return null;
        }
    }
}
