using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CyleNia.Tests.Alerts;
using CyleNia.Tests.Lists;
using CyleNia.ZenbeLio.Configuration;
using Xunit;

namespace CyleNia.Tests.ConfigWin
{
    [Collection("WinForms")]
    public class SelectAlertsTests
    {
        private static T Find<T>(Control parent, string name) where T : Control
        {
            return parent.Controls.Find(name, true).OfType<T>().FirstOrDefault();
        }

        // The config window opened on an alert window's config, as its Configure... does: the Select
        // Alerts tab's More button is inside the tab, it lists the server's alert types under the
        // Alert category, and New high found there, ticked and taken back into the window, is the
        // only alert the window's rows show.
        [Fact]
        public void NewHighChosenOnSelectAlertsIsAllTheAlertWindowShows()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (AlertForm form = new AlertForm(standIn.Master, "form=1&show0=D_Symbol&show1=Price&col_ver=1&WN=Mine"))
            {
                form.Show();
                using (ConfigWindow window = new ConfigWindow(ConfigurationType.Alert, standIn.Master, form.GetConfigString()))
                {
                    window.Show();
                    TabControl tabs = Find<TabControl>(window, "tabStrategies");
                    TabPage alertsTab = Find<TabPage>(window, "tabAlerts");
                    Assert.True(Pump.Until(() => { tabs.SelectedTab = alertsTab; return tabs.SelectedTab == alertsTab; }));
                    Button more = Find<Button>(alertsTab, "btnSeek");
                    Assert.True(more.Bottom <= alertsTab.ClientSize.Height);
                    more.PerformClick();
                    ListBox results = Find<ListBox>(window, "lstSearchResults");
                    Assert.Equal(new[] { "CAC", "CBC", "HB", "NHP", "NLP" }, results.Items.OfType<Alert>().Select(alert => alert.InternalCode).OrderBy(code => code));
                    results.SelectedItem = results.Items.OfType<Alert>().First(alert => alert.InternalCode == "NHP");
                    Find<Button>(window, "btnFind").PerformClick();
                    CheckBox newHigh = Find<CheckBox>(alertsTab, "NHP");
                    newHigh.Checked = true;
                    typeof(CheckBox).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(newHigh, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
                    form.SetConfiguration(window.Strategy.MakeConfigString());
                }
                Assert.Contains("Sh_NHP=on", form.GetConfigString());
                DataGridView grid = Find<DataGridView>(form, "dataGridView1");
                Assert.True(Pump.Until(() => grid.Rows.Count > 0 && grid.Rows.Cast<DataGridViewRow>()
                    .All(row => ((RowData)row.DataBoundItem).GetAsString("TYPE") == "NHP"), 40));
            }
        }

        // A top list's config window, opened as its Configure... does: on every tab the controls
        // anchored to the page's bottom or right edge (Load Settings, the Columns and Sort buttons,
        // the summary's recent changes, the search and name boxes) are inside their page, not
        // pushed below or past it.
        [Fact]
        public void EveryTabKeepsItsAnchoredControlsInsideThePage()
        {
            Func<Control, IEnumerable<Control>> all = null;
            all = parent => parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(all(child)));
            using (RunningStandIn standIn = new RunningStandIn())
            using (ConfigWindow window = new ConfigWindow(ConfigurationType.TopList, standIn.Master, "form=1&show0=D_Symbol&show1=Price&WN=Mine"))
            {
                window.Show();
                Assert.True(Pump.Until(() => !Find<Panel>(window, "pnlWait").Visible));
                TabControl tabs = Find<TabControl>(window, "tabStrategies");
                foreach (TabPage page in tabs.TabPages)
                {
                    Assert.True(Pump.Until(() => { tabs.SelectedTab = page; return tabs.SelectedTab == page; }));
                    foreach (Control control in all(page).Where(c => (c.Anchor & AnchorStyles.Top) == 0 || (c.Anchor & AnchorStyles.Right) != 0))
                        Assert.True(control.Right <= control.Parent.ClientSize.Width && control.Bottom <= control.Parent.ClientSize.Height, page.Name + " " + control.Name + " " + control.Bounds);
                }
            }
        }
    }
}
