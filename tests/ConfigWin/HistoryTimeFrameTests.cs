/*
 * Opens the alert window's Time Frame dialog through its private menu item, cancels the dialog
 * from a timer, and checks that the alert window is enabled again afterwards.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CyleNia.TIProGUI;
using CyleNia.Tests.Alerts;
using Xunit;

namespace CyleNia.Tests.ConfigWin
{
    [Collection("WinForms")]
    public class HistoryTimeFrameTests
    {
        // The alert window's Time Frame... opens the dialog (its end-day choices carry no
        // number without their phrases) and Cancel gives the window back, still usable.
        [Fact]
        public void TimeFrameOpensFromTheAlertWindowAndCancelLeavesItUsable()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (AlertForm form = new AlertForm(standIn.Master, "form=1&show0=D_Symbol&show1=Price&col_ver=1&WN=Mine"))
            {
                form.Show();
                bool shown = false;
                // The click returns only after the dialog closes, so Cancel has to be pressed from
                // a timer that ticks while the dialog is open, polling every 300 ms until a
                // visible dialog appears.
                Timer cancel = new Timer { Interval = 300 };
                cancel.Tick += delegate
                {
                    HistoryTimeFrame dialog = Application.OpenForms.OfType<HistoryTimeFrame>().FirstOrDefault(f => f.Visible);
                    if (dialog == null)
                        return;
                    // The timer is stopped before Cancel is clicked, so it cannot act on a dialog
                    // opened later.
                    cancel.Stop();
                    shown = true;
                    dialog.Controls.Find("btnCancel", true).OfType<Button>().First().PerformClick();
                };
                cancel.Start();
                // The menu item is a private field, so it is read by reflection and clicked as a
                // user would.
                ToolStripMenuItem timeFrame = (ToolStripMenuItem)typeof(AlertForm)
                    .GetField("timeFrameToolStripMenuItem", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                timeFrame.PerformClick();

                // shown proves the dialog did appear, so the Enabled check below follows a real
                // open and cancel.
                Assert.True(shown);
                Assert.True(form.Enabled);
            }
        }
    }
}
