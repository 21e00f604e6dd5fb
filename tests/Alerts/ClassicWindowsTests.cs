using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CyleNia.Tests.Lists;
using CyleNia.Tests.Support;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests.Alerts
{
    // WinForms under Mono is not safe from parallel test threads: these run one at a time.
    [Collection("WinForms")]
    public class ClassicWindowsTests
    {
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in All(child))
                    yield return inner;
            }
        }

        private static string[] Column(DataGridView grid, int column)
        {
            return grid.Rows.Cast<DataGridViewRow>().Select(row => Convert.ToString(row.Cells[column].FormattedValue)).ToArray();
        }

        // The classic alert window shows, in its own grid, the alerts the server found for its config.
        [Fact]
        public void AlertWindowShowsTheServersAlertsInItsGrid()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (AlertForm form = new AlertForm(standIn.Master, "form=1&show0=D_Symbol&show1=Price&show2=&col_ver=1&WN=Everything"))
            {
                form.Show();
                DataGridView grid = All(form).OfType<DataGridView>().First();
                Assert.True(Pump.Until(() => grid.Rows.Count > 0));
                Assert.All(Column(grid, 0), symbol => Assert.False(string.IsNullOrEmpty(symbol)));
                Assert.All(Column(grid, 1), price => Assert.True(double.Parse(price) > 0));
            }
        }

        // Send to Twitter from an alert window with no config: unticking the strategy box leaves
        // the words the user typed as they were, spaces and all.
        [Fact]
        public void SendToWithNoConfigKeepsTheMessagesSpacesWhenTheStrategyIsUnticked()
        {
            RowData alert = new RowData();
            alert.Data["SYMBOL"] = "ACME";
            using (SendToForm form = new SendToForm(AlertForm.SocialNetwork.TWEET, alert, "", "Alert", "my own words"))
            {
                form.Show();
                CheckBox strategy = All(form).OfType<CheckBox>().First();
                TextBox text = (TextBox)form.Controls.Find("textBox1", true).First();
                Assert.True(Pump.Until(() => strategy.Enabled));
                strategy.Checked = true;
                strategy.Checked = false;
                Assert.Contains("my own words", text.Text);
            }
        }

        // Each row is coloured by its own alert's direction (general_info), also once later rows
        // have gone in above it; Mono's grid raises no RowsAdded for them.
        [Fact]
        public void AlertWindowRowsTakeTheirOwnAlertsColour()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (AlertForm form = new AlertForm(standIn.Master, "form=1&show0=D_Symbol&col_ver=1&WN=Everything"))
            {
                form.Show();
                DataGridView grid = All(form).OfType<DataGridView>().First();
                int first = 0;
                Assert.True(Pump.Until(() => (first = first > 0 ? first : grid.Rows.Count) > 0 && grid.Rows.Count > first));
                GeneralInfo info = GuiEnvironment.GetGeneralInfo(standIn.Master.SendManager);
                Assert.All(grid.Rows.Cast<DataGridViewRow>(), row => Assert.Equal(
                    info.GetAlertColor(CommonAlertFields.GetAlertType((RowData)row.DataBoundItem, "")) == AlertColorType.Bullish
                        ? AlertColors.Default.BullishBg : AlertColors.Default.BearishBg,
                    row.DefaultCellStyle.BackColor));
            }
        }

        // A symbol-plus alert window whose config names no columns keeps the server's default
        // columns and shows its alerts.
        [Fact]
        public void SymbolPlusAlertWindowWithNoColumnsInItsConfigShowsTheDefaultColumns()
        {
            ShippedSettings.WithGlobal("<GLOBAL><DATA_GRID_SETTINGS><GRID FORM_TYPE=\"ALERT_WINDOW\">"
                + "<COLUMN CODE=\"D_Symbol\" FORMAT=\"symbolplus\"/></GRID></DATA_GRID_SETTINGS></GLOBAL>", () =>
            {
                using (RunningStandIn standIn = new RunningStandIn())
                using (AlertForm form = new AlertForm(standIn.Master, "form=1&col_ver=1&WN=Everything"))
                {
                    form.Show();
                    DataGridView grid = All(form).OfType<DataGridView>().First();
                    Assert.True(Pump.Until(() => grid.Rows.Count > 0));
                    Assert.Contains(grid.Columns.Cast<Column>(), column => column.ColumnInfo.InternalCode == "D_Symbol");
                }
            });
        }
    }
}
