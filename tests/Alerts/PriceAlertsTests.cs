using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.LimitAlerts;
using Xunit;

namespace CyleNia.Tests.Alerts
{
    // WinForms under Mono is not safe from parallel test threads: these run one at a time.
    [Collection("WinForms")]
    public class PriceAlertsTests
    {
        // A price alert made through the manager is echoed as working, fires on the stand-in's
        // next tick once the price is past it, and the fired alert lands in the program's list.
        [Fact]
        public void ACreatedPriceAlertFiresWhenThePriceIsPastItAndJoinsTheList()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            {
                LimitAlertsManager manager = new LimitAlertsManager(standIn.Master);
                List<KeyValuePair<string, XmlNode>> messages = new List<KeyValuePair<string, XmlNode>>();
                Func<string, XmlNode> first = type =>
                {
                    lock (messages)
                        return messages.Where(m => m.Key == type).Select(m => m.Value).FirstOrDefault();
                };
                manager.MessageReceived += (type, message) => { lock (messages) messages.Add(new KeyValuePair<string, XmlNode>(type, message)); };
                manager.StartListening();
                Assert.NotNull(RunningStandIn.Wait(() => first("status")));

                // Short: it fires when the price falls to it, as ACME already has.
                manager.CreateNewLimitAlert(new LimitAlert { Symbol = "acme", Price = 1000, IsLong = false });
                XmlNode working = RunningStandIn.Wait(() => first("update"));
                Assert.NotNull(working);
                Assert.Equal("ACME", working.Attributes["SYMBOL"].Value);
                Assert.Equal("WORKING", working.Attributes["STATUS"].Value);

                XmlNode fired = RunningStandIn.Wait(() => first("alert"));
                Assert.NotNull(fired);
                try
                {
                    GuiEnvironment.LimitAlerts.Clear();
                    manager.HandleMessage("alert", fired);
                    LimitAlert alert = GuiEnvironment.LimitAlerts.Single();
                    Assert.Equal("ACME", alert.Symbol);
                    Assert.Equal(1000, alert.Price);
                    Assert.False(alert.IsLong);
                    Assert.Equal("TRIGGERED", alert.Status);
                    Assert.NotNull(alert.Triggered);
                }
                finally
                {
                    GuiEnvironment.LimitAlerts.Clear();
                    manager.StopListening();
                }
            }
        }

        // A right-click on a row's header selects that row for the grid's menu.
        [Fact]
        public void ARightClickOnARowHeaderSelectsThatRow()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            {
                GuiEnvironment.AddConnectionMaster("", standIn.Master);
                try
                {
                    using (LimitAlertsGrid grid = new LimitAlertsGrid(standIn.Master))
                    {
                        grid.AddLimitAlert(new LimitAlert { Symbol = "ACME", Price = 1000, IsLong = false });
                        grid.DoDataBinding();
                        DataGridView view = grid.getDataGridView();
                        Assert.Equal(1, view.Rows.Count);
                        // What the grid gets from a right-click on the row's header: row 0, column -1.
                        typeof(LimitAlertsGrid).GetMethod("dataGridView1_CellMouseDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(grid,
                            new object[] { view, new DataGridViewCellMouseEventArgs(-1, 0, 2, 2, new MouseEventArgs(MouseButtons.Right, 1, 2, 2, 0)) });
                        Assert.True(view.Rows[0].Selected);
                    }
                }
                finally
                {
                    GuiEnvironment.AddConnectionMaster("", null);
                }
            }
        }
    }
}
