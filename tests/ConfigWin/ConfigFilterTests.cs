using System;
using System.Linq;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CyleNia.Tests.Alerts;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.Tests.Lists;
using Xunit;

namespace CyleNia.Tests.ConfigWin
{
    [Collection("WinForms")]
    public class ConfigFilterTests
    {
        /// <summary>
        /// Returns null while the grid is empty or still has a row that fails wanted, so a waiting
        /// Pump.For sees null as not yet; a missing c_Price reads as 0.0.
        /// </summary>
        private static double[] Prices(DataGridView grid, Func<double, bool> wanted)
        {
            double[] prices = grid.Rows.Cast<DataGridViewRow>()
                .Select(row => ((RowData)row.DataBoundItem).GetAsDouble("c_Price", 0.0)).ToArray();
            return prices.Length > 0 && prices.All(wanted) ? prices : null;
        }

        // A maximum price typed in the config window reaches the top list's request (as its
        // Configure... does after OK): the rows above it drop out.
        [Fact]
        public void AMaximumPriceFromTheConfigWindowDropsTheDearerRows()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (TopListForm form = new TopListForm(standIn.Master, "form=1&sort=MaxPrice&count=50&show0=D_Symbol&show1=Price&WN=Dear"))
            {
                form.Show();
                DataGridView grid = form.Controls.Find("dataGridView1", true).OfType<DataGridView>().First();
                // Waiting for a price above 100 first means the later check only passes if the cap
                // really drops rows.
                Assert.NotNull(Pump.For(() => Prices(grid, price => true)?.Max() > 100 ? grid : null));
                using (ConfigWindow window = new ConfigWindow(ConfigurationType.TopList, standIn.Master, form.GetConfigString()))
                {
                    window.configFromOutside("Price");
                    window.Show();
                    TextBox maxPrice = Pump.For(() => window.Controls.Find("MaxPrice", true).OfType<TextBox>().FirstOrDefault());
                    Assert.NotNull(maxPrice);
                    maxPrice.Text = "100";
                    // The config string is taken while the window is still open; the using block
                    // disposes it right after.
                    form.SetConfiguration(window.Strategy.MakeConfigString());
                }
                Assert.Contains("MaxPrice=100", form.GetConfigString());
                // The cap is inclusive, so a price of exactly 100 stays; an empty grid still fails
                // here because Prices returns null for it.
                Assert.NotNull(Pump.For(() => Prices(grid, price => price <= 100)));
            }
        }
    }
}
