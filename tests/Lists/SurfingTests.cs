using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.Tests.Alerts;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.Surfer;
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests.Lists
{
    [Collection("WinForms")]
    public class SurfingTests
    {
        /// <summary>A window that takes the symbols sent to linked windows.</summary>
        private sealed class Linked : Form, IAcceptSymbolLinking
        {
            /// <summary>
            /// Every symbol sent is appended, so the test can compare what arrived with the grid's
            /// rows.
            /// </summary>
            public readonly List<string> Received = new List<string>();
            public string CurrentSymbol() { return Received.LastOrDefault() ?? ""; }
            public void ChangeSymbol(string symbol, RowData rowData, string sourceWindow) { Received.Add(symbol); }
            /// <summary>
            /// The window starts on the default channel and enabled, so it takes symbols sent there
            /// without any setup.
            /// </summary>
            public string LinkChannel { get; set; } = SymbolLinkChannels.DefaultLinkChannel;
            public bool LinkEnabled { get; set; } = true;
        }

        // Classic surfing walks an open top list's rows: each surfed row is highlighted and its
        // symbol goes to the linked windows; stopping gives the grid its own colours back.
        [Fact]
        public void SurfingSendsTheTopListsSymbolsToLinkedWindowsUntilStopped()
        {
            // SurfManager is one shared instance, which is why the finally block must stop it
            // before other tests run.
            SurfManager surfer = SurfManager.Instance();
            using (RunningStandIn standIn = new RunningStandIn())
            using (TopListForm form = new TopListForm(standIn.Master, "form=1&sort=MaxPrice&count=5&show0=D_Symbol&show1=Price&WN=Dear"))
            using (Linked linked = new Linked())
            {
                form.Show();
                linked.Show();
                DataGridView grid = form.Controls.Find("dataGridView1", true).OfType<DataGridView>().First();
                // This colour is kept so that the test can check stopping restores it.
                Color own = grid.DefaultCellStyle.SelectionBackColor;
                // The config asks for count=5, so the test waits until the grid holds five rows.
                Assert.True(Pump.Until(() => grid.Rows.Count == 5));
                string[] symbols = grid.Rows.Cast<DataGridViewRow>().Select(row => CommonAlertFields.GetSymbol((RowData)row.DataBoundItem)).ToArray();
                try
                {
                    surfer.Start();
                    Assert.True(Pump.Until(() => linked.Received.Count >= symbols.Length));
                    // Every one of the grid's symbols must have reached the linked window; order
                    // and repeats are not checked.
                    Assert.Subset(new HashSet<string>(symbols), new HashSet<string>(linked.Received));
                    Assert.Equal(Color.Orange, grid.DefaultCellStyle.SelectionBackColor);
                    // The last symbol sent must match the selected row, which shows that the
                    // highlight follows the surf.
                    Assert.Equal(linked.Received.Last(), CommonAlertFields.GetSymbol((RowData)grid.SelectedRows[0].DataBoundItem));
                }
                finally
                {
                    surfer.Stop();
                }
                // Restoring the colour can lag behind Stop, so the loop is pumped for up to 2
                // seconds; Until's result is ignored because the next line asserts it.
                Pump.Until(() => grid.DefaultCellStyle.SelectionBackColor == own, 2);
                Assert.Equal(own, grid.DefaultCellStyle.SelectionBackColor);
                Assert.False(surfer.IsRunning);
            }
        }
    }
}
