using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.Tests.Alerts;
using CyleNia.TIProGUI;
using Xunit;

namespace CyleNia.Tests.Lists
{
    [Collection("WinForms")]
    public class MultiStrategyTests
    {
        // Two strategies restored from a layout stream into one grid: each row names its strategy,
        // wears that strategy's colours and passes that strategy's own filter.
        [Fact]
        public void TwoStrategiesStreamIntoOneGridInTheirOwnColours()
        {
            XmlDocument layout = new XmlDocument();
            // StrategyName is the first column, each BACKCOLOR is written as an ARGB integer, and
            // Dear adds MinPrice=50 so its rows can be checked by price.
            layout.LoadXml("<WINDOW COLUMN_CONFIG=\"&amp;show0=StrategyName&amp;show1=D_Symbol&amp;show2=Price&amp;show3=\"><STRATEGIES>"
                + "<S NAME=\"Everything\" CONFIG=\"form=1&amp;WN=Everything\" BACKCOLOR=\"" + Color.LightGreen.ToArgb() + "\" />"
                + "<S NAME=\"Dear\" CONFIG=\"form=1&amp;MinPrice=50&amp;WN=Dear\" BACKCOLOR=\"" + Color.Orange.ToArgb() + "\" />"
                + "</STRATEGIES></WINDOW>");
            using (RunningStandIn standIn = new RunningStandIn())
            using (MultiStrategy form = new MultiStrategy(standIn.Master))
            {
                form.Restore(layout.DocumentElement, true, false);
                form.Show();
                DataGridView grid = form.Controls.Find("dataGridView1", true).OfType<DataGridView>().First();
                // Waits, up to the 40 passed to Pump.Until, until rows from both strategies are in
                // the grid.
                Assert.True(Pump.Until(() => grid.Rows.Cast<DataGridViewRow>().Select(Strategy).Distinct().Count() == 2, 40));
                // Every Dear row must have a price of at least 50; a missing price reads as 0.0
                // and fails.
                Assert.All(grid.Rows.Cast<DataGridViewRow>().Where(row => Strategy(row) == "Dear"),
                    row => Assert.True(((RowData)row.DataBoundItem).GetAsDouble("c_Price", 0.0) >= 50));

                // The newest row (the top one) stays in view, and every row painted shows its strategy's colour.
                List<int> painted = new List<int>();
                // RowPrePaint records each painted row index; DrawToBitmap below forces a paint of
                // the displayed rows off screen.
                grid.RowPrePaint += (sender, e) => painted.Add(e.RowIndex);
                using (Bitmap screen = new Bitmap(grid.Width, grid.Height))
                    grid.DrawToBitmap(screen, new Rectangle(Point.Empty, grid.Size));
                // Row 0 being painted shows that the newest row is in view.
                Assert.Contains(0, painted);
                // Colours are compared as ARGB integers, the same form BACKCOLOR was written in;
                // InheritedStyle includes style set on the row.
                Assert.All(painted.Select(index => grid.Rows[index]), row => Assert.Equal(
                    (Strategy(row) == "Dear" ? Color.Orange : Color.LightGreen).ToArgb(), row.Cells[0].InheritedStyle.BackColor.ToArgb()));
            }
        }

        // Configure All's chooser offers the configured strategies only, not the empty "New
        // Strategy" row a restored window keeps last (the config window would wait for it forever).
        [Fact]
        public void ConfigureAllChooserLeavesOutTheEmptyNewStrategy()
        {
            XmlDocument layout = new XmlDocument();
            // One configured strategy; the restored window also keeps an empty New Strategy entry
            // after it.
            layout.LoadXml("<WINDOW><STRATEGIES><S NAME=\"Everything\" CONFIG=\"form=1&amp;WN=Everything\" /></STRATEGIES></WINDOW>");
            using (RunningStandIn standIn = new RunningStandIn())
            using (MultiStrategy form = new MultiStrategy(standIn.Master))
            using (MultiConfigStrategyChooser chooser = new MultiConfigStrategyChooser())
            {
                form.Restore(layout.DocumentElement, true, false);
                // Precondition: an invalid strategy really is present, otherwise the filtering
                // checked below would prove nothing.
                Assert.Contains(form.MultiStrategyConfiguration.Strategies, strategy => !strategy.ConfigValid());
                chooser.Strategies = form.MultiStrategyConfiguration.Strategies;
                // After assignment the chooser exposes only Everything, and its checked list box
                // holds one item.
                Assert.Equal(new[] { "Everything" }, chooser.Strategies.Select(strategy => strategy.Name));
                Assert.Equal(1, chooser.Controls.OfType<CheckedListBox>().Single().Items.Count);
            }
        }

        private static string Strategy(DataGridViewRow row)
        {
            // Each bound row carries its strategy's DataWatcher, looked up by type; the row's
            // strategy is that watcher's Name.
            return ((MultiStrategy.DataWatcher)((RowData)row.DataBoundItem).GetAsObject(typeof(MultiStrategy.DataWatcher))).Name;
        }
    }
}
