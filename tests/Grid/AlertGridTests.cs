using System;
using System.Linq;
using System.Windows.Forms;
using CyleNia.TIProGUI;
using CyleNia.Tests.Alerts;
using CyleNia.Tests.Lists;
using Xunit;

namespace CyleNia.Tests.Grid
{
    // WinForms under Mono is not safe from parallel test threads: these run one at a time.
    [Collection("WinForms")]
    public class AlertGridTests
    {
        // More alerts arrive than the grid shows: the newest, put at the top, stays in view, and
        // each row leaves the text cell a whole line (1 px border and 3 px inset under Mono).
        [Fact]
        public void AlertWindowKeepsTheNewestAlertInViewAndRoomForItsText()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (AlertForm form = new AlertForm(standIn.Master, "form=1&show0=D_Symbol&show1=Price&show2=&col_ver=1&WN=Everything"))
            {
                form.Show();
                DataGridView grid = form.Controls.Find("dataGridView1", true).OfType<DataGridView>().First();
                Pump.Until(() => grid.Rows.Count > grid.DisplayedRowCount(false) + 5, 40);
                Assert.True(grid.Rows.Count > grid.DisplayedRowCount(false) + 5);
                Assert.True(grid.GetRowDisplayRectangle(0, false).Height > 0);
                Assert.True(grid.Rows[0].Height - 4 >= TextRenderer.MeasureText("X", grid.Font).Height);
            }
        }
    }
}
