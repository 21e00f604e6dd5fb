using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.TopListV2;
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

        // Under the server's sort, a single symbol's update that moves its sort value shows the
        // new row instead of putting back the last full server list.
        [Fact]
        public void ASingleSymbolUpdateUnderTheServerSortShowsTheNewRow()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (TopListForm form = new TopListForm(standIn.Master, "form=1&count=5&show0=D_Symbol&show1=Price&WN=Dear"))
            {
                form.Show();
                DataGridView grid = form.Controls.Find("dataGridView1", true).OfType<DataGridView>().First();
                Pump.Until(() => grid.Rows.Count >= 5);
                typeof(TopListForm).GetField("_serverSortField", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, "Price");
                RowData moved = ((RowData)grid.Rows[2].DataBoundItem).Clone();
                moved.Data["c_Price"] = "12345";
                typeof(TopListForm).GetMethod("UpdateDataFromSingleSymbol", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { new List<RowData> { moved } });
                Assert.Contains(moved, grid.Rows.Cast<DataGridViewRow>().Select(row => row.DataBoundItem));
            }
        }

        // Entries of size 0 among positive ones get empty tiles, also with a minimum share, and
        // the others share all the space.
        [Fact]
        public void ATreemapGivesAZeroSizeEntryAnEmptyTile()
        {
            IReadOnlyList<TreemapTile> tiles = TreemapLayout.Compute(new double[] { 3, 0, 1 }, 100, 100, 0.2).Tiles;
            Assert.Equal(0, tiles[1].Area);
            Assert.Equal(7500, tiles[0].Area, 6);
            Assert.Equal(2500, tiles[2].Area, 6);
        }
    }
}
