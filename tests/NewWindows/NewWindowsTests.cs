/*
 * Opens windows the way the main window's New menu does, then drives them through private controls
 * and fields reached by reflection. OpenNew points the process-wide default connection at a
 * RunningStandIn, switches the layout manager to a fresh folder, registers the form type's layout
 * if needed, runs a throwaway MainForm's OpenNew and returns the newest open form of the asked
 * type. The tests share static GUI state: the default connection, the layout directory, the
 * price-alert message manager, ConnectionMaster.First and the global alert list, and each test
 * restores what it changes. Modal dialogs are answered by WinForms timers whose ticks run while a
 * blocking PerformClick waits, and asynchronous results are awaited with Pump.Until.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.Tests.Alerts;
using CyleNia.Tests.Lists;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.LimitAlerts;
using CyleNia.TIProGUI.RealTimeStockRace;
using CyleNia.ZenbeLio;
using DataServerStandIn;
using CyleNia.Tests.Support;
using Xunit;

namespace CyleNia.Tests.NewWindows
{
    /// <summary>
    /// Classes in the same xUnit collection never run in parallel, which keeps these tests from
    /// racing over the shared static GUI state.
    /// </summary>
    [Collection("WinForms")]
    public class NewWindowsTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the layout directory is captured
        /// before this test changes it, and Dispose puts it back.
        /// </summary>
        private readonly string _directory = LayoutManager.Instance().Directory;

        // Each test starts and ends with no default connection and no price-alert link to it.
        public NewWindowsTests()
        {
            // Running the cleanup first means a test never inherits a connection or alert manager
            // left by an earlier class.
            Dispose();
        }

        public void Dispose()
        {
            // Null under the empty name leaves no default connection for the next test's windows.
            GuiEnvironment.AddConnectionMaster("", null);
            LayoutManager.Instance().Directory = _directory;
            // The field is private and static, so it is cleared by reflection; the next test then
            // does not find the manager this test's windows used.
            typeof(GuiEnvironment).GetField("_limitAlertsMessageManager", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }

        // An item of a price-alert window's grid menu.
        private static ToolStripMenuItem PriceAlertMenuItem(LimitAlertsForm form, string field)
        {
            // Both fields are private; if either is renamed, GetField returns null and the
            // following call throws.
            object grid = typeof(LimitAlertsForm).GetField("_limitAlertsGrid", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            return (ToolStripMenuItem)typeof(LimitAlertsGrid).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(grid);
        }

        /// <summary>
        /// New > (type) as the main window runs it, with the stand-in as the default connection and
        /// an empty data folder, so the shared default shipped in bin/SharedDefaults is the one used.
        /// </summary>
        private static T OpenNew<T>(RunningStandIn standIn, string formType, Action registerLayout) where T : Form
        {
            // The connection is set before MainForm runs, so the new window is built against this
            // RunningStandIn.
            GuiEnvironment.AddConnectionMaster("", standIn.Master);
            // The "N" format gives 32 hex digits with no dashes, so each call names a folder no
            // other test uses, with no saved layouts in it.
            LayoutManager.Instance().Directory = Path.Combine(Path.GetTempPath(), "newwin-" + Guid.NewGuid().ToString("N"));
            // Registering only when the type is not yet known keeps repeated tests from
            // registering the same layout twice.
            if (!LayoutManager.Instance().RestoreRuleTypes.Contains(formType))
                registerLayout();
            using (MainForm main = new MainForm())
            {
                main.OpenNew(formType);
                // The global main-window reference is emptied before the throwaway main window is
                // disposed at the end of the using block.
                GuiEnvironment.MAIN_FORM_OBJECT = null;
            }
            // LastOrDefault returns the most recently opened form of that type, or null if none
            // opened, which the race test checks.
            return Application.OpenForms.OfType<T>().LastOrDefault();
        }

        // A new race opens (its bare description had no config) and its Configure opens the small
        // config wizard.
        [Fact]
        public void ANewRaceOpensAndItsConfigureOpensTheSmallWizard()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (RealTimeStockRaceForm race = OpenNew<RealTimeStockRaceForm>(standIn, "REAL_TIME_STOCK_RACE_WINDOW", RealTimeStockRaceForm.RegisterLayout))
            {
                Assert.NotNull(race);
                bool shown = false;
                // The ticks run on the UI thread's message loop, which keeps running while the
                // Configure click below waits on the wizard, so the timer can find and close it.
                Timer cancel = new Timer { Interval = 300 };
                cancel.Tick += delegate
                {
                    SmallConfigWindow wizard = Application.OpenForms.OfType<SmallConfigWindow>().FirstOrDefault(f => f.Visible);
                    // Until a visible wizard appears, each tick does nothing and the timer tries
                    // again 300 ms later.
                    if (wizard == null)
                        return;
                    // Stopping first keeps a later tick from acting on another wizard after this
                    // one is closed.
                    cancel.Stop();
                    shown = true;
                    wizard.Close();
                };
                cancel.Start();
                ((ToolStripMenuItem)typeof(RealTimeStockRaceForm).GetField("configureToolStripMenuItem", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(race)).PerformClick();
                // Stopped again for the case where no wizard ever showed; shown then stays false
                // and the assertion fails.
                cancel.Stop();
                Assert.True(shown);
            }
        }

        // A live race with an added symbol the server has no row for still takes its rows: the
        // symbol's empty lookup ends the batch and the rows go on to the race.
        [Fact]
        public void ARaceWithAnAddedSymbolTheServerDoesNotKnowStillTakesItsRows()
        {
            // First is a static property; the test points it at its own RunningStandIn and the
            // finally block puts back the value read here.
            PropertyInfo first = typeof(ConnectionMaster).GetProperty("First");
            object before = first.GetValue(null);
            using (RunningStandIn standIn = new RunningStandIn())
            using (RealTimeStockRaceForm race = OpenNew<RealTimeStockRaceForm>(standIn, "REAL_TIME_STOCK_RACE_WINDOW", RealTimeStockRaceForm.RegisterLayout))
            {
                first.SetValue(null, standIn.Master);
                try
                {
                    race.SetConfiguration(null);
                    ((RaceSymbolSetupControl)typeof(RealTimeStockRaceForm).GetField("_raceSymbolSetupControl", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(race)).SymbolList = new List<string> { "NOSUCH" };
                    // A row carrying only its symbol field, ACME, while the race's symbol list
                    // names only NOSUCH.
                    RowData acme = new RowData();
                    acme.Data["c_D_Symbol"] = "ACME";
                    // The private OnRowData overload is chosen by its exact parameter types and
                    // called as if a batch had arrived, with both times null.
                    typeof(RealTimeStockRaceForm).GetMethod("OnRowData", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(List<RowData>), typeof(DateTime?), typeof(DateTime?) }, null)
                        .Invoke(race, new object[] { new List<RowData> { acme }, null, null });
                    FieldInfo serverRows = typeof(RealTimeStockRaceForm).GetField("_serverSortedList", BindingFlags.Instance | BindingFlags.NonPublic);
                    // The row passing through to the private server-sorted list shows that
                    // NOSUCH's empty lookup did not hold the batch back.
                    Assert.True(Pump.Until(() => ((List<RowData>)serverRows.GetValue(race)).Contains(acme), 10));
                }
                finally
                {
                    first.SetValue(null, before);
                }
            }
        }

        // A new Multi-Strategy window with two strategies shows the symbol and the default columns,
        // and saved and restored (Exit, new start) it keeps the strategies' names as typed.
        [Fact]
        public void ANewMultiStrategyWindowShowsSymbolAndKeepsTheStrategyNames()
        {
            // The shipped settings name the strategy-name column, which saving needs.
            ShippedSettings.With(NewMultiStrategyWindow);
        }

        /// <summary>
        /// Runs inside ShippedSettings.With, so the shipped settings apply while the window is
        /// saved.
        /// </summary>
        private static void NewMultiStrategyWindow()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (MultiStrategy form = OpenNew<MultiStrategy>(standIn, "MULTI_STRATEGY_WINDOW", MultiStrategy.RegisterLayout))
            {
                foreach (string name in new[] { "Highs and lows", "Crossing the close" })
                {
                    // add() appends a strategy, so Last() on the next line is the one just made.
                    form.MultiStrategyConfiguration.add();
                    MultiStrategy.DataWatcher strategy = form.MultiStrategyConfiguration.Strategies.Last();
                    strategy.Name = name;
                    // Escaping keeps the name intact in the query string; "Highs and lows" becomes
                    // "Highs%20and%20lows", and ParseQueryString below decodes the WN value back
                    // to "Highs and lows".
                    strategy.Config = "form=1&WN=" + Uri.EscapeDataString(name);
                }
                form.RefreshColumns();
                DataGridView grid = form.Controls.Find("dataGridView1", true).OfType<DataGridView>().First();
                // Waits until the grid holds at least two rows before its columns are read.
                Assert.True(Pump.Until(() => grid.Rows.Count > 1));
                List<string> codes = grid.Columns.OfType<Column>().Select(c => c.ColumnInfo.InternalCode).ToList();
                Assert.Contains("D_Symbol", codes);
                Assert.Contains("Price", codes);

                XmlDocument saved = new XmlDocument();
                // SaveLayout writes under this LAYOUT root, and the restore below reads the root's
                // first child, the element it added.
                saved.AppendChild(saved.CreateElement("LAYOUT"));
                form.SaveLayout(saved.DocumentElement);
                // A second window on the same connection stands for the new start.
                using (MultiStrategy again = new MultiStrategy(standIn.Master))
                {
                    again.Restore(saved.DocumentElement.FirstChild, true, false);
                    again.RefreshColumns();
                    // Only strategies whose config is valid are compared, in their order, against
                    // the two names as typed.
                    Assert.Equal(new[] { "Highs and lows", "Crossing the close" },
                        again.MultiStrategyConfiguration.Strategies.Where(s => s.ConfigValid()).Select(s => System.Web.HttpUtility.ParseQueryString(s.Config)["WN"]));
                }
            }
        }

        // Columns... in a new price-alert window opens the column chooser with the grid's shown
        // columns (not the wait panel): Cancel leaves them, and Current Price added with OK closes
        // the chooser and shows that column after them.
        [Fact]
        public void PriceAlertColumnsAppliesAChosenColumnOnOk()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (LimitAlertsForm form = OpenNew<LimitAlertsForm>(standIn, LimitAlertsForm.FORM_TYPE, LimitAlertsForm.RegisterLayout))
            {
                DataGridView grid = form.Controls.Find("dataGridView1", true).OfType<DataGridView>().First();
                // Lists the visible columns' headers in display order, so a column appended on OK
                // must come last.
                Func<string[]> shown = () => grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).Select(c => c.HeaderText).ToArray();
                // One baseline serves both passes, since Cancel must leave the columns unchanged.
                string[] before = shown();
                ToolStripMenuItem columns = PriceAlertMenuItem(form, "_toolStripMenuItemColumns");
                foreach (bool ok in new[] { false, true })
                {
                    // Stays -1 if the chooser never became usable, and the length assertion then
                    // fails.
                    int listed = -1;
                    Timer user = new Timer { Interval = 300 };
                    user.Tick += delegate
                    {
                        ConfigWindow chooser = Application.OpenForms.OfType<ConfigWindow>().FirstOrDefault(f => f.Visible);
                        // Waits until the wait panel is hidden so the current-columns list is
                        // filled before it is counted.
                        if (chooser == null || chooser.Controls.Find("pnlWait", true).Single().Visible)
                            return;
                        user.Stop();
                        ListBox current = (ListBox)chooser.Controls.Find("lstCurrentColumns", true).Single();
                        listed = current.Items.Count;
                        if (!ok)
                        {
                            chooser.Controls.Find("btnCancel", true).OfType<Button>().Single().PerformClick();
                            return;
                        }
                        ListBox all = (ListBox)chooser.Controls.Find("lstAllColumns", true).Single();
                        // Clearing first leaves Current Price as the only selected entry when Add
                        // is clicked; Single throws unless exactly one column has that
                        // description.
                        all.ClearSelected();
                        all.SelectedItem = all.Items.Cast<object>().Single(c => ((CyleNia.ZenbeLio.ColumnInfo)c).Description == "Current Price");
                        chooser.Controls.Find("btnAdd", true).OfType<Button>().Single().PerformClick();
                        chooser.Controls.Find("btnOK", true).OfType<Button>().Single().PerformClick();
                        // If OK did not close the chooser with an OK result, it is closed here so
                        // the blocked click below returns and the assertions report.
                        if (chooser.DialogResult != DialogResult.OK)
                            chooser.Close();
                    };
                    user.Start();
                    columns.PerformClick();
                    user.Stop();
                    Assert.Equal(before.Length, listed);
                    // With three headers before, the OK pass expects four, Current Price last; the
                    // Cancel pass expects the same three.
                    Assert.Equal(ok ? before.Concat(new[] { "Current Price" }) : before, shown());
                }
            }
        }

        // A new price-alert window lists the alerts made, shows one the stand-in's price crosses as
        // triggered, follows an edit and a delete.
        [Fact]
        public void ANewPriceAlertWindowListsEditsDeletesAndShowsATrigger()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (LimitAlertsForm form = OpenNew<LimitAlertsForm>(standIn, LimitAlertsForm.FORM_TYPE, LimitAlertsForm.RegisterLayout))
            {
                try
                {
                    DataGridView grid = form.Controls.Find("dataGridView1", true).OfType<DataGridView>().First();
                    Assert.Contains(grid.Columns.Cast<DataGridViewColumn>(), c => c.Visible);
                    // Each row is bound to a RowData holding its LimitAlert under the key
                    // "object".
                    Func<LimitAlert[]> rows = () => grid.Rows.Cast<DataGridViewRow>().Select(r => (LimitAlert)((RowData)r.DataBoundItem).GetAsObject("object")).ToArray();
                    LimitAlertsManager manager = GuiEnvironment.LimitAlertsMessageManager;
                    // Both alerts use the same price; only the ACME one, which is not long, is
                    // expected to show as triggered.
                    manager.CreateNewLimitAlert(new LimitAlert { Symbol = "ZEPH", Price = 100000, IsLong = true });
                    manager.CreateNewLimitAlert(new LimitAlert { Symbol = "ACME", Price = 100000, IsLong = false });
                    Assert.True(Pump.Until(() => rows().Length == 2 && rows().Any(a => a.Symbol == "ACME" && a.Status == "TRIGGERED")), "listed and triggered");

                    string id = rows().Single(a => a.Symbol == "ZEPH").Id;
                    // Sending the existing Id with a new price is expected to edit that alert
                    // rather than add a third.
                    manager.CreateNewLimitAlert(new LimitAlert { Id = id, Symbol = "ZEPH", Price = 200000, IsLong = true });
                    Assert.True(Pump.Until(() => rows().Any(a => a.Id == id && a.Price == 200000)), "edited");
                    manager.DeleteAlert(id);
                    Assert.True(Pump.Until(() => rows().Length == 1), "deleted");
                }
                finally
                {
                    // The global alert list is emptied even on failure, so the next test starts
                    // with none.
                    GuiEnvironment.LimitAlerts.Clear();
                }
            }
        }

        // A new price-alert window shows its Symbol column, which tells alerts on ZEPH and ACME apart.
        [Fact]
        public void ANewPriceAlertWindowNamesEachAlertsSymbol()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (LimitAlertsForm form = OpenNew<LimitAlertsForm>(standIn, LimitAlertsForm.FORM_TYPE, LimitAlertsForm.RegisterLayout))
            {
                try
                {
                    DataGridView grid = form.Controls.Find("dataGridView1", true).OfType<DataGridView>().First();
                    GuiEnvironment.LimitAlertsMessageManager.CreateNewLimitAlert(new LimitAlert { Symbol = "ZEPH", Price = 100000, IsLong = true });
                    GuiEnvironment.LimitAlertsMessageManager.CreateNewLimitAlert(new LimitAlert { Symbol = "ACME", Price = 100000, IsLong = true });
                    Column symbol = grid.Columns.OfType<Column>().Single(c => c.ColumnInfo.InternalCode == "Symbol");
                    // Sorting the formatted symbol texts makes the check independent of the order
                    // the rows arrive in.
                    Func<string[]> shown = () => grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[symbol.Index].FormattedValue)).OrderBy(t => t).ToArray();
                    Assert.True(Pump.Until(() => symbol.Visible && shown().SequenceEqual(new[] { "ACME", "ZEPH" })));
                }
                finally
                {
                    GuiEnvironment.LimitAlerts.Clear();
                }
            }
        }

        // Duplicate in a new price-alert window's menu opens a copy restored from the window's
        // saved layout (its local sort flag saved as "0").
        [Fact]
        public void ANewPriceAlertWindowDuplicates()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (LimitAlertsForm form = OpenNew<LimitAlertsForm>(standIn, LimitAlertsForm.FORM_TYPE, LimitAlertsForm.RegisterLayout))
            {
                PriceAlertMenuItem(form, "_toolStripMenuItemDuplicate").PerformClick();
                // The copy is the newest LimitAlertsForm and is disposed by its own using, before
                // the original.
                using (LimitAlertsForm copy = Application.OpenForms.OfType<LimitAlertsForm>().Last())
                    Assert.NotSame(form, copy);
            }
        }

        // Emptying the symbol box of a new price alert turns Save off: nothing is sent.
        [Fact]
        public void AnEmptiedSymbolIsRefused()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            {
                GuiEnvironment.AddConnectionMaster("", standIn.Master);
                LimitAlertCreateForm create = new LimitAlertCreateForm("ZEPH");
                create.Price = 10;
                create.Show();
                Button save = create.Controls.Find("buttonSave", true).OfType<Button>().First();
                // With symbol ZEPH and price 10 set, Save starts enabled.
                Assert.True(save.Enabled);
                create.Controls.Find("txtSymbol", true).Single().Text = "";
                // Checked with no pumping, so clearing the text must turn Save off at once.
                Assert.False(save.Enabled);
                create.Close();
            }
        }

        // "ZEP" typed in a symbol box lists ZEPH, from the stand-in's symbol lookup route.
        [Fact]
        public void ZepTypedInASymbolBoxListsZeph()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped so
            // SymbolLookup can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            SymbolLookup lookup = new SymbolLookup(new Market(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataServerData", "market.xml"), 1), port);
            lookup.Start();
            try
            {
                using (Form form = new Form())
                {
                    SymbolLookupTextBox box = new SymbolLookupTextBox { ApiUrl = "http://127.0.0.1:" + port + "/symbols", KeyStrokePause = 100 };
                    form.Controls.Add(box);
                    form.Show();
                    box.Controls.Find("txtSymbol", true).Single().Text = "ZEP";
                    // Private fields of a base class are not returned through a derived type, so
                    // the field is looked up on SymbolLookupB itself.
                    ListBox list = (ListBox)typeof(SymbolLookupB).GetField("_lstSymbolLookup", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                    Assert.True(Pump.Until(() => list.Items.Cast<SymbolLookupData>().Any(s => s.Symbol == "ZEPH")));
                    // Events are unsubscribed before the form and box are disposed.
                    box.UnsubscribeEvents();
                }
            }
            finally
            {
                // The lookup route is stopped even when an assertion fails.
                lookup.Stop();
            }
        }
    }
}
