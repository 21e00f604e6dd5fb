using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CyleNia.ServerConnection;
using CyleNia.TIProGUI;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.Tests.Alerts;
using CyleNia.Tests.Lists;
using Xunit;

namespace CyleNia.Tests.ConfigWin
{
    /// <summary>
    /// The classic config window against the data server stand-in, started in-process: the
    /// window loads its alerts and filters from the server and returns the config string.
    /// </summary>
    [Collection("WinForms")]
    public class ConfigWindowTests : IDisposable
    {
        private readonly RunningStandIn _standIn = new RunningStandIn();
        private readonly ConnectionMaster _master;

        public ConfigWindowTests()
        {
            _master = _standIn.Master;
        }

        public void Dispose()
        {
            _standIn.Dispose();
        }

        private static T Find<T>(Control parent, string name) where T : Control
        {
            foreach (Control found in parent.Controls.Find(name, true))
                if (found is T)
                    return (T)found;
            return null;
        }

        // Typing a minimum in the filter tab and ticking an alert found by a search give a config string with that
        // alert and that filter, beside the settings the window came with.
        [Fact]
        public void AChosenAlertAndFilterAreInTheConfigString()
        {
            using (ConfigWindow window = new ConfigWindow(ConfigurationType.Alert, _master, "form=1&show0=D_Symbol&show1=Price&col_ver=1&WN=Mine"))
            {
                // As the alert window's "configure this filter" does, then as a user: type the
                // minimum, search for the alert, pick it, Find puts it on its tab, tick it.
                window.configFromOutside("Price");
                window.Show();
                Assert.True(Pump.Until(() => !Find<Panel>(window, "pnlWait").Visible));
                TextBox minPrice = Pump.For(() => Find<TextBox>(window, "MinPrice"));
                Assert.NotNull(minPrice);
                minPrice.Text = "7";
                Find<TabControl>(window, "tabStrategies").SelectedTab = Find<TabPage>(window, "tabSearch");
                ListBox results = Find<ListBox>(window, "lstSearchResults");
                Find<TextBox>(window, "txtSearchTerms").Text = "new high";
                results.SelectedItem = Pump.For(() => results.Items.OfType<Alert>().FirstOrDefault(alert => alert.InternalCode == "NHP"));
                Find<Button>(window, "btnFind").PerformClick();
                CheckBox newHigh = Pump.For(() => Find<CheckBox>(window, "NHP"));
                Assert.NotNull(newHigh);
                newHigh.Checked = true;
                typeof(CheckBox).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(newHigh, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });

                string config = window.Strategy.MakeConfigString();

                Assert.Contains("Sh_NHP=on", config);
                Assert.Contains("MinPrice=7", config);
                Assert.Contains("WN=Mine", config);
                Assert.DoesNotContain("Sh_NLP", config);
            }
        }

        // Sort By takes the one search result picked as a filter: it is offered for a filter and
        // not for an alert.
        [Fact]
        public void SortByIsOfferedForAFilterPickedInTheSearchNotForAnAlert()
        {
            using (ConfigWindow window = new ConfigWindow(ConfigurationType.Alert, _master, "form=1&show0=D_Symbol&show1=Price&col_ver=1&WN=Mine"))
            {
                window.Show();
                Assert.True(Pump.Until(() => !Find<Panel>(window, "pnlWait").Visible));
                Find<TabControl>(window, "tabStrategies").SelectedTab = Find<TabPage>(window, "tabSearch");
                ListBox results = Find<ListBox>(window, "lstSearchResults");
                Button sortBy = Find<Button>(window, "btnSortBy");
                Find<TextBox>(window, "txtSearchTerms").Text = "new high";
                results.SelectedItem = Pump.For(() => results.Items.OfType<Alert>().FirstOrDefault(alert => alert.InternalCode == "NHP"));
                Assert.False(sortBy.Enabled);
                results.ClearSelected();
                Find<TextBox>(window, "txtSearchTerms").Text = "price";
                results.SelectedItem = Pump.For(() => results.Items.OfType<Filter>().FirstOrDefault());
                Assert.True(sortBy.Enabled);
            }
        }
    }
}
