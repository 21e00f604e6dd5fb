using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.Tests.Lists;
using CyleNia.Tests.Support;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.TopListV2;
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests.Alerts
{
    // WinForms under Mono is not safe from parallel test threads: these run one at a time.
    [Collection("WinForms")]
    public class GridRulesTests
    {
        private static XmlElement Read(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        private static Column NewColumn(string code, bool defaultVisible)
        {
            Column column = new Column(new ColumnInfo { InternalCode = code, DefaultVisible = defaultVisible }, null, null);
            column.CellTemplate = new DataGridViewTextBoxCell();
            return column;
        }

        // A saved column order finds a renamed column by its old code, the saved width and
        // visibility win over the defaults, and columns the order never named go last.
        [Fact]
        public void ColumnStateRestoresTheSavedOrderAndWidthsAndSavesThemBack()
        {
            ColumnListState state = new ColumnListState();
            state.LoadFrom(Read("<GRID><ORDER><COLUMN CODE=\"Symbol\" /><COLUMN CODE=\"Price\" /></ORDER>"
                + "<STATE><COLUMN CODE=\"Price\" WIDTH=\"80\" VISIBLE=\"1\" ISNEW=\"1\" /><COLUMN CODE=\"Gone\" WIDTH=\"9\" /></STATE></GRID>"));
            Assert.Equal(80, state.GetColumnStateWidth("Price"));
            Assert.Equal(-1, state.GetColumnStateWidth("Gone"));

            Column volume = NewColumn("Volume", true), price = NewColumn("Price", false), symbol = NewColumn("D_Symbol", true);
            using (DataGridView grid = new DataGridView())
            {
                state.SaveTo(grid, new List<Column> { volume, price, symbol }, "ALERT_WINDOW");
                Assert.Equal(new DataGridViewColumn[] { symbol, price, volume }, grid.Columns.Cast<DataGridViewColumn>());
                Assert.Equal(80, price.Width);
                Assert.True(price.Visible);
            }

            XmlElement saved = Read("<GRID />");
            state.SaveTo(saved);
            Assert.Equal(new[] { "Symbol", "Price" }, saved["ORDER"].ChildNodes.Cast<XmlElement>().Select(c => c.GetAttribute("CODE")));
            Assert.Equal("80", saved["STATE"].ChildNodes.Cast<XmlElement>().Single().GetAttribute("WIDTH"));
        }

        // A grid the settings force to fill still takes its layout when it has no columns.
        [Fact]
        public void AForcedFillGridWithNoColumnsTakesItsLayout()
        {
            ShippedSettings.WithGlobal("<GLOBAL_SETTINGS><DATA_GRID_SETTINGS>"
                + "<GRID FORM_TYPE=\"ALERT_WINDOW\" FILL_MODE=\"Fill\" /></DATA_GRID_SETTINGS></GLOBAL_SETTINGS>", () =>
            {
                using (DataGridView grid = new DataGridView { AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill })
                {
                    new ColumnListState().SaveTo(grid, new List<Column>(), "ALERT_WINDOW");
                    Assert.Equal(DataGridViewAutoSizeColumnsMode.Fill, grid.AutoSizeColumnsMode);
                }
            });
        }

        // Grouping and sort direction survive a save and load; the sort column is not read back.
        [Fact]
        public void GroupAndSortChoicesComeBackWithoutTheSortColumn()
        {
            GroupSortBy chosen = new GroupSortBy(null);
            chosen.SavedKeepingSymbolEnum = GroupType.KeepAll;
            chosen.SavedSortDirectionEnum = SortType.Descending;
            chosen.SavedSortColumnInfo = new ColumnInfo { InternalCode = "Price" };
            XmlElement layout = Read("<WINDOW />");
            chosen.Save(layout);
            Assert.Equal("Price", layout["GROUP_SORT_BY"].GetAttribute("SORTBY"));

            GroupSortBy restored = new GroupSortBy(null);
            restored.Load(layout);
            Assert.Equal(GroupType.KeepAll, restored.SavedKeepingSymbolEnum);
            Assert.Equal(SortType.Descending, restored.SavedSortDirectionEnum);
            Assert.Null(restored.SavedSortColumnInfo);
        }

        // An alert window restored with grouping on shows the stand-in's alerts one row per symbol
        // (the newest), in the saved sort: price, largest first.
        [Fact]
        public void AGroupedAlertWindowKeepsOneRowPerSymbolInItsSortOrder()
        {
            XmlElement layout = Read("<WINDOW SORTING_ENABLED=\"1\"><GROUP_SORT_BY GROUPTYPE=\"KeepNewest\" SORTTYPE=\"Descending\" SORTBY=\"Price\" /></WINDOW>");
            using (RunningStandIn standIn = new RunningStandIn())
            using (AlertForm form = new AlertForm(standIn.Master, "form=1&show0=D_Symbol&show1=Price&show2=&col_ver=1&WN=Everything"))
            {
                form.Restore(layout, true, false);
                form.Show();
                DataGridView grid = form.Controls.Find("dataGridView1", true).OfType<DataGridView>().First();
                Func<RowData[]> rows = () => grid.Rows.Cast<DataGridViewRow>().Select(row => (RowData)row.DataBoundItem).ToArray();
                Assert.True(Pump.Until(() => rows().Length >= 6, 30));
                RowData[] shown = rows();
                Assert.Equal(shown.Length, shown.Select(row => CommonAlertFields.GetSymbol(row)).Distinct().Count());
                double[] prices = shown.Select(row => row.GetAsDouble("c_Price", 0.0)).ToArray();
                Assert.Equal(prices.OrderByDescending(price => price), prices);
            }
        }

        // A historical time frame is written over the config to the whole minute, with at least
        // one row, and reads back the same; a saved live-always list runs in market hours on a
        // closed day unless the user chose it.
        [Fact]
        public void TimeFrameChoiceIsWrittenToTheConfigAndReadBack()
        {
            TopListTimeFrame frame = new TopListTimeFrame { Kind = TimeFrameKind.Historical, Time = new DateTime(2026, 12, 10, 10, 32, 47, 250), Count = 0 };
            string config = frame.ApplyTo("form=1&omh=1&count=25&sort=MaxPrice");
            Assert.StartsWith("form=1&sort=MaxPrice&hist=1&exact_time=", config);
            Assert.EndsWith("&count=1", config);

            TopListTimeFrame read = TopListTimeFrame.FromConfig(config);
            Assert.True(read.IsHistorical);
            Assert.Equal(new DateTime(2026, 12, 10, 10, 32, 0), read.Time);
            Assert.Equal(1, read.Count);
            Assert.Equal(TimeFrameKind.LiveMarketHours, TopListTimeFrame.RunKind(TimeFrameKind.LiveAlways, true, false));
            Assert.Equal(TimeFrameKind.LiveAlways, TopListTimeFrame.RunKind(TimeFrameKind.LiveAlways, true, true));
        }
    }
}
