/*
 * Extension helpers that test whether a ChromiumWebBrowser can still be used and, on request, warn
 * the user and close the form that hosts it. A browser counts as valid only when it is non-null
 * and neither disposed nor disposing. IsNotValidWebBrowser shows the message and hands the source
 * control to CloseIfForm, which closes it only if it is a Form.
 */
using CefSharp.WinForms;
using System;
using System.Windows.Forms;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI {
    public static class ChromiumBrowserExtension {

        public static bool IsValidWebBrowser(this ChromiumWebBrowser webBrowser) {
            return webBrowser != null && !webBrowser.IsDisposed && !webBrowser.Disposing;
        }

        /// <summary>
        /// Returns true for an unusable browser; the message box and close happen only when
        /// displayMessage is true.
        /// </summary>
        public static bool IsNotValidWebBrowser(this ChromiumWebBrowser webBrowser, bool displayMessage = false, Control sourceControl = null) {
            bool hasNoValidBrowser = !IsValidWebBrowser(webBrowser);

            if (hasNoValidBrowser && displayMessage) {
                string controlName = string.Empty;
                if (sourceControl != null) {
                    controlName = sourceControl.Name;
                }
                string controlStr = $"({controlName})";

                MessageBox.Show(GuiEnvironment.CefSharpFeatureNotAvailableMessage, $"Browser not Available {controlStr}", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                CloseIfForm(sourceControl);
            }
            return hasNoValidBrowser;
        }


        private static void CloseIfForm(Control sourceControl) {
            var form = sourceControl as System.Windows.Forms.Form;
            if (form == null) return;

            // A form not yet shown waits for its first Shown event, and the handler removes itself
            // so it fires once.
            if (form.Visible) {
                ScheduleCloseIfFormIsValid();
            } else {
                EventHandler onShown = null;
                onShown = (sender, e) => {
                    form.Shown -= onShown;
                    ScheduleCloseIfFormIsValid();
                };
                form.Shown += onShown;
            }

            void ScheduleCloseIfFormIsValid() {
                // BeginInvoke needs a created handle; queuing Close lets the current handler
                // finish before the form closes.
                if (!form.IsDisposed && form.IsHandleCreated) {
                    form.BeginInvoke((MethodInvoker)(() => {
                        form.Close();
                    }));
                }
            }
        }
    }
}
