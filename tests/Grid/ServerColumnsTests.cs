using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CyleNia.Tests.Alerts;
using CyleNia.Tests.Lists;
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests.Grid
{
    [Collection("WinForms")]
    public class ServerColumnsTests
    {
        // A column of the server's list gets a text header when TEXT_HEADER is set, else the filter
        // icon button (its description only in the tooltip), which keeps no text once its icon has
        // come; a D_Time column shows the row's time_t as a date and time.
        [Fact]
        public void ServerColumnsPickTheirHeaderAndShowTheTimeAsADate()
        {
            XmlDocument columns = new XmlDocument();
            columns.LoadXml("<COLUMNS><c_D_Time CODE=\"D_Time\" DESCRIPTION=\"Time\" TEXT_HEADER=\"1\" />"
                + "<c_Price CODE=\"Price\" DESCRIPTION=\"Price\" UNITS=\"$\" FORMAT=\"p\" /></COLUMNS>");
            using (RunningStandIn standIn = new RunningStandIn())
            using (Form form = new Form())
            {
                DataGridView grid = new DataGridView { AutoGenerateColumns = false };
                form.Controls.Add(grid);
                Column time = DataCell.GetColumn(new ColumnInfo(columns.DocumentElement.ChildNodes[0]), standIn.Master, form);
                Column price = DataCell.GetColumn(new ColumnInfo(columns.DocumentElement.ChildNodes[1]), standIn.Master, form);
                grid.Columns.Add(time);
                grid.Columns.Add(price);
                RowData row = new RowData();
                row.Data["c_D_Time"] = "1706711400";
                row.Data["c_Price"] = "12.5";
                grid.DataSource = new BindingList<RowData> { row };
                form.Show();
                Assert.True(Pump.Until(() => null != standIn.Master.ImageCacheManager.GetFilter("MinPrice", false), 10));
                Pump.Until(() => false, 1);

                Assert.Equal("Time", time.HeaderText);
                Assert.Equal("", price.HeaderText);
                Assert.Equal("Price ($)", price.HeaderCell.ToolTipText);
                Assert.Equal(ServerFormats.FromTimeT(1706711400).Value.ToString(GuiEnvironment.AlertDateTimeFormat), grid.Rows[0].Cells[0].FormattedValue);
            }
        }
    }
}
