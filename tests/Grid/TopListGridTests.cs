using System;
using System.Linq;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CyleNia.Tests.Alerts;
using CyleNia.Tests.Lists;
using Xunit;

namespace CyleNia.Tests.Grid
{
    [Collection("WinForms")]
    public class TopListGridTests
    {
        // The stand-in's rows reach the Top List grid (under Mono too) in the order of the
        // window's sort: biggest price first.
        [Fact]
        public void TopListWindowShowsTheStandInsRowsInItsSortOrder()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (TopListForm form = new TopListForm(standIn.Master, "form=1&sort=MaxPrice&count=5&show0=D_Symbol&show1=Price&WN=Dear"))
            {
                form.Show();
                DataGridView grid = form.Controls.Find("dataGridView1", true).OfType<DataGridView>().First();
                Pump.Until(() => grid.Rows.Count >= 5);
                double[] prices = grid.Rows.Cast<DataGridViewRow>()
                    .Select(row => ((RowData)row.DataBoundItem).GetAsDouble("c_Price", 0.0)).ToArray();
                Assert.Equal(5, prices.Length);
                Assert.True(prices.Zip(prices.Skip(1), (a, b) => a >= b).All(x => x));
            }
        }
    }
}
