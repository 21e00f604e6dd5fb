/*
 * Checks how the account status from a login reaches the application's global state and its open
 * windows, using the start's private handlers from Program, found by reflection. Each test gets
 * its own temporary data directory, set in the constructor and restored, with the folder removed,
 * in Dispose. The tests cover gates opened per account, a refusal held until it can be offered,
 * and open windows reacting to a changed status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using CyleNia.Logging;
using CyleNia.ServerConnection;
using CyleNia.Tests.Alerts;
using CyleNia.Tests.Lists;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.LimitAlerts;
using CyleNia.ZenbeLio;
using DataServerStandIn;
using Xunit;

namespace CyleNia.Tests.Shell
{
    public class EntitlementTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "entitle-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured at construction so Dispose can put back the data directory that was in use
        /// before.
        /// </summary>
        private readonly string _savedDataDirectory = GuiEnvironment.DataDirectory;

        /// <summary>The start's own handler, joined to a login manager as Program.Main joins it.</summary>
        private static readonly AccountStatusUpdate OnAccountStatusUpdate = (AccountStatusUpdate)Delegate.CreateDelegate(typeof(AccountStatusUpdate),
            typeof(Program).GetMethod("OnAccountStatusUpdate", BindingFlags.NonPublic | BindingFlags.Static));

        public EntitlementTests()
        {
            Directory.CreateDirectory(_folder);
            GuiEnvironment.DataDirectory = _folder;
        }

        public void Dispose()
        {
            GuiEnvironment.DataDirectory = _savedDataDirectory;
            try { Directory.Delete(_folder, true); } catch { }
        }

        private static void LogIn(Server server, string user, string password)
        {
            using (ConnectionMaster master = new ConnectionMaster(new TcpIpConnection("127.0.0.1", server.Port)))
            {
                AccountStatus? status = null;
                // Multicast handlers run in the order they were added, so the start's handler has
                // updated the global state before the local one records the status that ends the
                // wait.
                master.LoginManager.AccountStatusUpdate += OnAccountStatusUpdate;
                master.LoginManager.AccountStatusUpdate += (source, args) => status = args.accountStatus;
                master.LoginManager.Username = user;
                master.LoginManager.Password = password;
                // The lambda returns null until the status is Good, so any other status keeps Wait
                // waiting. The connection is disposed once the wait returns.
                Assert.Equal(AccountStatus.Good, RunningStandIn.Wait(() => status == AccountStatus.Good ? (object)status : null));
            }
        }

        [Fact]
        public void WhatTheServerGrantsOneAccountOpensItsGatesAndTheNextAccountFindsThemShut()
        {
            Server server = new Server(0, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataServerData", "market.xml"), Path.Combine(_folder, "state"));
            server.Start();
            try
            {
                server.Store.Grant("alice", -1, "ai");
                LogIn(server, "alice", "alice-pw");
                Assert.True(LayoutManager.OddsMakerAvailable);
                Assert.True(GuiEnvironment.Authorizations["ai"]);

                // Only alice was granted ai, so bob's login must shut the gates alice's opened
                // rather than leave them open.
                LogIn(server, "bob", "bob-pw");
                Assert.False(LayoutManager.OddsMakerAvailable);
                Assert.False(GuiEnvironment.HollyAIAllowed());
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ARefusalBeforeTheMainWindowIsOfferedOnceWhenItIsShown()
        {
            int offers = 0;
            TILogger.SetForwarder((level, message, ex, location, broker) =>
            {
                if (message.StartsWith("The login window could not be shown"))
                    offers++;
            });
            try
            {
                OnAccountStatusUpdate(null, new AccountStatusArgs { accountStatus = AccountStatus.BadPassword, authorizations = new Dictionary<string, bool>() });
                // A refusal that arrives with no main window must not be offered at once.
                Assert.Equal(0, offers);
                // What the main window's Shown handler (Program.Main) and a queued offer both call.
                MethodInfo offerLogin = typeof(Program).GetMethod("OfferLogin", BindingFlags.NonPublic | BindingFlags.Static);
                offerLogin.Invoke(null, null);
                // The second call finds nothing left to offer, so the count stays at one.
                offerLogin.Invoke(null, null);
                Assert.Equal(1, offers);
            }
            finally
            {
                TILogger.SetForwarder(null);
            }
        }

        // A status that comes while windows are open reaches them as the start joins it: the
        // price-alert window of an account the server now refuses says "No Connection".
        [Fact]
        public void OpenWindowsLookAtTheAccountAgainWhenItsStatusChanges()
        {
            FieldInfo mainFormField = typeof(Program).GetField("_mainForm", BindingFlags.NonPublic | BindingFlags.Static);
            using (RunningStandIn standIn = new RunningStandIn())
            using (MainForm main = new MainForm())
            {
                IntPtr handle = main.Handle;
                // Program's private _mainForm is pointed at this form so the start's handler finds
                // it; finally clears it again.
                mainFormField.SetValue(null, main);
                GuiEnvironment.AddConnectionMaster("", standIn.Master);
                try
                {
                    using (LimitAlertsForm window = new LimitAlertsForm(standIn.Master))
                    {
                        window.Show();
                        Label message = (Label)window.Controls.Find("lblMessage", true)[0];
                        Assert.NotEqual("No Connection", message.Text);
                        standIn.Master.LoginManager.AccountStatusUpdate += OnAccountStatusUpdate;
                        standIn.Master.LoginManager.Password = "wrong-pw";
                        Assert.True(Pump.Until(() => message.Text == "No Connection"));
                    }
                }
                finally
                {
                    mainFormField.SetValue(null, null);
                    GuiEnvironment.AddConnectionMaster("", null);
                    // Resetting the private static _limitAlertsMessageManager keeps what this test
                    // left in it from reaching later tests.
                    typeof(GuiEnvironment).GetField("_limitAlertsMessageManager", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
                }
            }
        }
    }
}
