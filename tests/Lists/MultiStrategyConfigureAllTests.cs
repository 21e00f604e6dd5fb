using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using CyleNia.Tests.Alerts;
using CyleNia.Tests.Support;
using CyleNia.TIProGUI;
using Xunit;

namespace CyleNia.Tests.Lists
{
    [Collection("WinForms")]
    public class MultiStrategyConfigureAllTests
    {
        // Configure All... with both strategies chosen: the window names what it configures and
        // shows its own tabs, a minimum price typed on Window Specific Filters and an exchange
        // ticked reach both strategies on OK, and a second Configure All right after it changes
        // the price and takes the exchange off both.
        [Fact]
        public void ConfigureAllAppliesAMinimumPriceToBothStrategies()
        {
            // The shipped settings give Add Default its filters.
            ShippedSettings.With(ConfigureAllTwice);
        }

        private static void ConfigureAllTwice()
        {
            XmlDocument layout = new XmlDocument();
            layout.LoadXml("<WINDOW COLUMN_CONFIG=\"&amp;show0=StrategyName&amp;show1=D_Symbol&amp;show2=Price&amp;show3=\"><STRATEGIES>"
                + "<S NAME=\"Highs\" CONFIG=\"form=1&amp;Sh_NHP=on&amp;WN=Highs\" /><S NAME=\"Lows\" CONFIG=\"form=1&amp;Sh_NLP=on&amp;WN=Lows\" />"
                + "</STRATEGIES></WINDOW>");
            using (RunningStandIn standIn = new RunningStandIn())
            using (MultiStrategy form = new MultiStrategy(standIn.Master))
            {
                form.Restore(layout.DocumentElement, true, false);
                form.Show();
                foreach (string price in new[] { "100", "200" })
                {
                    string title = null, tabs = null, exchange = null;
                    Timer user = new Timer { Interval = 200 };
                    System.DateTime until = System.DateTime.Now.AddSeconds(30);
                    user.Tick += delegate
                    {
                        if (System.DateTime.Now > until)
                        {
                            // Never ready: the window is closed so that the test fails instead of hanging.
                            user.Stop();
                            foreach (Form open in Application.OpenForms.OfType<ConfigWindow>().ToList())
                                open.Close();
                            return;
                        }
                        MultiConfigStrategyChooser chooser = Application.OpenForms.OfType<MultiConfigStrategyChooser>().FirstOrDefault(f => f.Visible);
                        if (chooser != null)
                        {
                            CheckedListBox list = chooser.Controls.OfType<CheckedListBox>().Single();
                            for (int i = 0; i < list.Items.Count; i++)
                                list.SetItemChecked(i, true);
                            chooser.DialogResult = DialogResult.OK;
                            return;
                        }
                        ConfigWindow window = Application.OpenForms.OfType<ConfigWindow>().FirstOrDefault(f => f.Visible);
                        if (window == null || window.Controls.Find("pnlWait", true).Single().Visible)
                            return;
                        TextBox minPrice = window.Controls.Find("MinPrice", true).OfType<TextBox>().FirstOrDefault();
                        if (minPrice == null)
                        {
                            window.Controls.Find("btnAddDefaultFilter", true).OfType<Button>().Single().PerformClick();
                            return;
                        }
                        user.Stop();
                        title = window.Text;
                        tabs = string.Join(",", ((TabControl)window.Controls.Find("tabStrategies", true).Single()).TabPages.Cast<TabPage>().Select(page => page.Name));
                        // An exchange ticked by the first Configure All and unticked by the second.
                        CheckBox exchangeBox = window.Controls.Find("tabExchange", true).Single().Controls[0].Controls.OfType<CheckBox>().First();
                        exchangeBox.CheckState = price == "100" ? CheckState.Checked : CheckState.Unchecked;
                        exchange = exchangeBox.Name;
                        minPrice.Text = price;
                        window.Controls.Find("btnOK", true).OfType<Button>().Single().PerformClick();
                        if (window.Visible)
                            window.Close();
                    };
                    user.Start();
                    ((ToolStripMenuItem)typeof(MultiStrategy).GetField("configureAllToolStripMenuItem", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)).PerformClick();
                    user.Stop();
                    Assert.Equal("Configuring 2 strategies", title);
                    Assert.Equal("tabSearch,tabWindowsSpecificFilters,tabExchange", tabs);
                    Assert.All(form.MultiStrategyConfiguration.Strategies.Where(s => s.ConfigValid()), s =>
                    {
                        Assert.Contains("&MinPrice=" + price + "&", s.Config);
                        Assert.Equal(price == "100", ("&" + s.Config + "&").Contains("&" + exchange + "=on&"));
                    });
                }
            }
        }
    }
}
