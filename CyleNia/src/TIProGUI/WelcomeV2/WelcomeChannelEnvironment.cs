/*
 * Connects a hosted welcome dialog to the server, the shared layout manager, the open forms and
 * the user. Server answers come back on a send-manager callback and are passed to the owner
 * control's thread. Each answer is checked against the closed predicate and owner disposal, so
 * nothing runs after the dialog goes away. Layouts are cleaned and trimmed before the single
 * LayoutManager instance restores them. Several failures become message boxes, log text or silence
 * instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.ChannelBarV2;
using CyleNia.TIProGUI.LayoutConversion;
using CyleNia.TIProGUI.LimitAlerts;

namespace CyleNia.TIProGUI.WelcomeV2
{
    /// <summary>
    ///
    /// Channel environment for the hosted dialog. Server answers are handed back to the owner's thread
    /// with <see cref="MiscHelper.BeginInvokeIfRequired"/>:
    ///
    /// <code>
    /// SetCloudLoadFlags -&gt; loadingFromChannelBar, Charts.InDemoMode, LimitAlertsForm.inDemoMode
    /// SendCloudRequest -&gt; cloud_import, tried up to three times
    /// RestoreLayout -&gt; ChannelV2Windows.Clean + OneOfEach + LayoutManager.Restore
    /// CloseForm -&gt; ChannelBarWindowV2.CloseWithItsTab
    /// </code>
    ///
    /// </summary>
    public sealed class WelcomeChannelEnvironment : IChannelEnvironment
    {
        private readonly Control _owner;
        /// <summary>
        /// Optional predicate; when null, only disposal of the owner makes the environment count as
        /// gone.
        /// </summary>
        private readonly Func<bool> _closed;
        /// <summary>
        /// Optional factory, called on every use, so a connection that appears later is picked up.
        /// </summary>
        private readonly Func<IConnectionMaster> _connection;
        public WelcomeChannelEnvironment(Control owner, Func<bool> closed, Func<IConnectionMaster> connection = null)
        {
            _owner = owner;
            _closed = closed;
            _connection = connection;
        }

        /// <summary>
        ///
        /// The connection given to the constructor, or else the one the GUI environment finds.
        ///
        /// </summary>
        private IConnectionMaster Connection
        {
            get
            {
                // Falls back to the GUI lookup when no factory was given or the factory returned
                // null.
                IConnectionMaster connection = _connection != null ? _connection() : null;
                return connection ?? GuiEnvironment.FindConnectionMaster("");
            }
        }

        private bool Gone
        {
            get { return (_closed != null && _closed()) || _owner.IsDisposed; }
        }

        public void SendCloudRequest(string code, Action<byte[]> onBody)
        {
            IConnectionMaster connection = Connection;
            if (connection == null)
            {
                Tell("Not connected.");
                return;
            }
            Dictionary<string, byte[]> command = TalkWithServer.CreateMessage("command", "cloud_import", "code", code);
            // Shared by every resend through the closure. With three null answers, tries goes 1
            // (resend), 2 (resend), 3 (give up), so the request is sent three times in all.
            int tries = 0;
            // Declared as null first so the delegate can call itself for a retry.
            Action send = null;
            send = delegate
            {
                connection.SendManager.SendMessage(command, delegate (byte[] body, object clientId)
                {
                    // Checked on the callback thread to skip marshalling, then again on the owner
                    // thread, because the dialog may close in between.
                    if (Gone)
                        return;
                    MiscHelper.BeginInvokeIfRequired(_owner, delegate
                    {
                        if (Gone)
                            return;
                        // A null body counts as no answer and triggers the retry.
                        if (body == null)
                        {
                            if (++tries < 3)
                                send();
                            else
                                Tell("Unable to load this item. (No answer from the server.)");
                            return;
                        }
                        // Runs on the owner's thread, so the caller can touch controls directly.
                        onBody(body);
                    });
                }, false, null, null);
            };
            send();
        }

        public void SetCloudLoadFlags(bool loading)
        {
            LoadFromCloudRequest.loadingFromChannelBar = loading;
            // The offset is reset on every call, whether loading starts or ends.
            LoadFromCloudRequest.yOffSet = 0;
            if (!loading)
                return;

            IConnectionMaster connection = Connection;
            if (connection == null)
                return;
            // The demo flags change only when loading starts and a connection exists; otherwise
            // they keep their earlier values.
            Charts.InDemoMode = connection.SendManager.isDemo();
            LimitAlertsForm.inDemoMode = connection.SendManager.isDemo();
        }

        public void RestoreLayout(XmlNode layout, bool dockPanelMode, MainDockForm dock, bool intoDockChannel)
        {
            List<string> carried = new List<string>();
            // Errors from cleaning and trimming are kept as text, so the restore still goes ahead.
            try { carried.AddRange(ChannelV2Windows.Clean(layout)); }
            catch (Exception e) { carried.Add("the channel could not be cleaned (" + e.GetType().Name + ": " + e.Message + ")"); }
            // Unlike the steps around it, any exception thrown here reaches the caller.
            LayoutV2Option.Prepare(layout, "Welcome screen", true, false);
            try { carried.AddRange(ChannelV2Windows.OneOfEach(layout)); }
            catch (Exception e) { carried.Add("the second Holly windows could not be left out (" + e.GetType().Name + ": " + e.Message + ")"); }
            // Notes are logged only when there are notes and a log sink is set.
            if (carried.Count > 0 && LayoutV2Option.LogSink != null)
                LayoutV2Option.LogSink("Welcome screen v2 - channel as v2 windows: " + string.Join("; ", carried));
            LayoutManager layoutManager = LayoutManager.Instance();
            // The focused dock is set before Restore so the restore can use it.
            if (dock != null)
                layoutManager.DockPanelFormFocused = dock;
            // Without a dock, empty strings are passed for its name and text.
            layoutManager.Restore(layout, false, false, dockPanelMode, dock != null ? dock.Name : "", dock != null ? dock.Text : "", -100, intoDockChannel);
        }

        public bool ContainsDock(XmlNode layout)
        {
            return LayoutManager.Instance().ContainsDockPanelForm(layout);
        }

        public IList<Form> OpenForms()
        {
            // Returns a snapshot without disposed forms, so later changes to the open forms don't
            // affect the list.
            return Application.OpenForms.Cast<Form>().Where(f => !f.IsDisposed).ToList();
        }

        public void CloseForm(Form form)
        {
            ChannelBarWindowV2.CloseWithItsTab(form);
        }

        public void OpenBrowser(string url)
        {
            // Shell execution lets the system open the URL in its default handler.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { Tell("The page could not be opened."); }
        }

        public void RecordUseCase(string useCase)
        {
            // Recording is best effort, and any exception here is ignored.
            try
            {
                IConnectionMaster connection = Connection;
                if (connection != null)
                    GuiEnvironment.RecordUseCase(useCase, connection.SendManager);
            }
            catch (Exception) { }
        }

        public bool AllowCloud(string code)
        {
            // With no handler attached, every code is allowed; a handler can refuse by clearing
            // the flag passed by reference.
            if (GuiEnvironment.BeforeCloudLinkOpened == null)
                return true;
            bool allow = true;
            GuiEnvironment.BeforeCloudLinkOpened(code, ref allow);
            return allow;
        }

        public void Tell(string message)
        {
            MessageBox.Show(message, "Load from Cloud");
        }
    }
}
