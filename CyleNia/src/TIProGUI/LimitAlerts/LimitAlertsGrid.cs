/*
 * A WinForms user control that shows the user's price alerts in a grid and offers a right-click
 * menu for creating, editing, deleting, sharing and symbol-linking them. Alerts enter through
 * AddLimitAlert, MergeAlerts and RemoveLimitAlert into _limitAlerts. The ListChanged and
 * BeforeRemove handlers on that list keep _filteredLimitAlerts, the _limitAlertToRowData map and
 * the bound _rowDatas list in step, and DoDataBinding rebuilds all three from scratch. Quote feed
 * events refresh the quote-derived fields of matching alerts and recolor the gradient columns,
 * while a one-second timer re-sorts the rows. Menu state is recomputed from the selection whenever
 * the menu opens or the selection changes, and several actions reach up to the hosting
 * LimitAlertsForm and do nothing when the control is not hosted there.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;

namespace CyleNia.TIProGUI.LimitAlerts
{
    /// <summary>
    /// Each bound RowData is expected to carry its LimitAlert under the "object" key. Every menu
    /// handler, the hover tracking and the external linking read that key to get from a grid row
    /// back to the alert, so a row built without it is shown but ignored by all of them.
    /// </summary>
    public class LimitAlertsGrid : UserControl
    {
        /// <summary>
        /// The connection passed to the constructor. It is used to build columns, open the column
        /// configuration window, send cloud saves and record use cases.
        /// </summary>
        private readonly IConnectionMaster _connectionMaster;

        /// <summary>
        /// One key ties several things together: the layout restore rule, the per-column global
        /// settings lookup, the cloud icon name and the name of the XML node that wraps saved
        /// alerts.
        /// </summary>
        private const string FORM_TYPE = "LIMIT_ALERTS";
        /// <summary>
        /// Name of the file written under LayoutManager's directory by the "Save As Default" menu
        /// item.
        /// </summary>
        private const string _defaultFileName = "DEFAULT_LIMITALERTS.WTI";

        /// <summary>
        /// Current Symbol Plus layout. It stays Off until the menu or the SymbolPlusLayout setter
        /// changes it, and DoDataBinding and the ListChanged handler reapply it to the grid.
        /// </summary>
        DataCell.SymbolPlusLayoutType _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Off;

        /// <summary>
        /// The setter stores the value, unchecks whichever sub-item is checked, then
        /// programmatically clicks the sub-item tagged with the new value. Because that item is now
        /// unchecked, its handler takes the "turn on" branch and applies layout, row height and
        /// width. Setting Off matches no tagged item, so only the field and the parent check mark
        /// change and nothing is clicked.
        /// </summary>
        public DataCell.SymbolPlusLayoutType SymbolPlusLayout
        {
            get { return _symbolPlusLayout; }
            set
            {
                _symbolPlusLayout = value;
                updateSymbolPlusMenuItem();

                uncheckCurrentSymbolPlusItem();

                // The cast and the unboxing need every drop-down entry to be a ToolStripMenuItem
                // whose Tag is a layout value, which addSymbolPlusMenuOptions sets up for all four
                // entries it adds.
                ToolStripMenuItem layoutItem = _toolStripMenuItemSymbolPlus.DropDownItems.Cast<ToolStripMenuItem>().FirstOrDefault(item => (DataCell.SymbolPlusLayoutType)item.Tag == _symbolPlusLayout);
                if (null != layoutItem)
                    layoutItem.PerformClick();

            }
        }

        /// <summary>
        /// True only while the last right-click landed on a column whose format is "symbolplus".
        /// ContextMenuStrip_Opening uses it to show or hide the Symbol Plus item.
        /// </summary>
        bool _showSymbolPlus = false;

        /// <summary>
        /// The rows actually bound to the grid. DoDataBinding and the list handlers put in only the
        /// alerts that pass the status filter, so a row index here is also the grid row index.
        /// </summary>
        private BindingList<CyleNia.MiscSupport.RowData> _rowDatas = new BindingList<RowData>();        
        /// <summary>
        /// Master list of every alert this grid knows about, filtered or not. Adds, in-place
        /// replacements and removals on it drive the ListChanged and BeforeRemove handlers once
        /// DoDataBinding has attached them.
        /// </summary>
        private BindingListWithRemoving<LimitAlert> _limitAlerts = new BindingListWithRemoving<LimitAlert>();
        /// <summary>
        /// Subset of _limitAlerts that passes LimitAlertMatchesFilter, maintained by
        /// FilterLimitAlerts and the list handlers.
        /// </summary>
        private BindingList<LimitAlert> _filteredLimitAlerts = new BindingList<LimitAlert>();
        /// <summary>
        /// Maps each alert to the RowData that represents it. DoDataBinding creates an entry for
        /// every alert, including those filtered out, so a filtered alert can be shown again by
        /// adding its existing RowData.
        /// </summary>
        private Dictionary<LimitAlert, RowData> _limitAlertToRowData = new Dictionary<LimitAlert, RowData>();

        // This is a list of all possible columns.  No view of the data is actually displayed here.  This list should not be changed.
        // This is an unmodifiable list of references.  The members are not read only.
        private List<ColumnInfo> _columns = RowDataHelper.GetColumnInfoFromClass(typeof(LimitAlert), FORM_TYPE);

        // Information about columns for the grid are stored here.
        private Dictionary<ColumnInfo, DataGridViewColumn> _dataGridViewColumns = new Dictionary<CyleNia.ZenbeLio.ColumnInfo, DataGridViewColumn>();

        // This acts like the same as above, but is needed for adding all columns to the Import dialog.
        private Dictionary<ColumnInfo, DataGridViewColumn> _dataGridViewColumnsNames = new Dictionary<CyleNia.ZenbeLio.ColumnInfo, DataGridViewColumn>();
        /// <summary>
        /// Same column-to-grid-column pairs as _dataGridViewColumns, rebuilt in InstallColumns.
        /// GetUpdateColumns uses it to turn real-time columns into grid column indexes.
        /// </summary>
        private Dictionary<ColumnInfo, DataGridViewColumn> _columnInfosMap = new Dictionary<CyleNia.ZenbeLio.ColumnInfo, DataGridViewColumn>();

        /// <summary>
        /// Drives the once-a-second re-sort. DoDataBinding stops it while rows are being rebuilt
        /// and starts it again afterwards.
        /// </summary>
        private System.Windows.Forms.Timer _refreshTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// Name of the symbol-link channel that double-click or single-click linking sends to. It
        /// is changed by SetLinkChannel and read back to check the matching menu entry.
        /// </summary>
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        /// <summary>
        /// Selects the first cell and scrolls back to the top. It does nothing when the grid has no
        /// rows or no columns, so it can be called after deletes or rebinding even if the list
        /// became empty.
        /// </summary>
        public void SetSelectedRow()
        {
            MiscHelper.InvokeIfRequired(this, () => {
                if (dataGridView1.Rows.Count > 0 && dataGridView1.Columns.Count > 0)
                {
                    dataGridView1.ClearSelection();
                    dataGridView1.Rows[0].Cells[0].Selected = true;
                    dataGridView1.FirstDisplayedScrollingRowIndex = 0;
                }
            });
        }

        private System.Windows.Forms.ToolStripMenuItem _toolStripMenuItemDeleteAlerts = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem _toolStripMenuItemCreateAlert = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem _toolStripMenuItemEditAlert = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem _toolStripMenuItemSaveAlerts = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem _toolStripMenuItemActions = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem _toolStripMenuItemStockTwitsShare = new System.Windows.Forms.ToolStripMenuItem();
        private ToolStripMenuItem _toolStripMenuItemPinned = new ToolStripMenuItem();
        private ToolStripMenuItem _toolStripMenuItemDuplicate = new ToolStripMenuItem();
        private ToolStripMenuItem _toolStripMenuItemSaveToCloud = new ToolStripMenuItem();
        private ToolStripMenuItem _toolStripMenuItemSetAsDefault = new ToolStripMenuItem();
        private ToolStripMenuItem _toolStripMenuItemColumns = new ToolStripMenuItem();
        private ToolStripMenuItem _toolStripMenuItemShowFilter = new ToolStripMenuItem();
        private ToolStripMenuItem _toolStripMenuItemShowChartIntraday = new ToolStripMenuItem();
        private ToolStripMenuItem _toolStripMenuItemShowChartDaily = new ToolStripMenuItem();
        private ToolStripMenuItem _toolStripMenuItemSymbolLinking = new ToolStripMenuItem();
        private ToolStripMenuItem _toolStripMenuItemSymbolPlus = new ToolStripMenuItem();


        /// <summary>
        /// Rebuilds the gradient for the DollarsSinceTriggered column, then invalidates every cell
        /// in each real-time column so those cells repaint with current values and colors. For
        /// example, 3 real-time columns and 10 rows give 30 invalidations.
        /// </summary>
        public void UpdateGradients()
        {
            UpdatePandLGradient("DollarsSinceTriggered");
            foreach (Tuple<int, int> cell in GetCellsToRefresh().ToList())
            {
                dataGridView1.InvalidateCell(cell.Item1, cell.Item2);
            }
        }

        /// <summary>
        /// Builds (column, row) pairs, in the argument order that InvalidateCell expects, for every
        /// real-time column on every bound row. The row index comes from the row's position in
        /// _rowDatas, which matches the grid row index because the grid is bound to that list.
        /// </summary>
        private List<Tuple<int, int>> GetCellsToRefresh()
        {
            List<Tuple<int, int>> locations = new List<Tuple<int, int>>();
            List<int> cols = GetUpdateColumns();
            foreach (RowData data in _rowDatas.ToList())
            {
                int row = _rowDatas.IndexOf(data);
                foreach (int col in cols.ToList())
                {
                    locations.Add(Tuple.Create(col, row));
                }
            }
            return locations;
        }

        /// <summary>
        /// Returns the grid column indexes of the columns flagged RealTimeUpdates. A column without
        /// an entry in _columnInfosMap is skipped.
        /// </summary>
        private List<int> GetUpdateColumns()
        {
            var ret = new List<int>();
            foreach (ColumnInfo column in _columns.ToList())
            {
                if (column.RealTimeUpdates)
                {
                    if (_columnInfosMap.ContainsKey(column))
                    {
                        DataGridViewColumn gridColumn = _columnInfosMap[column];
                        ret.Add(gridColumn.Index);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Finds the grid column whose wire name matches columnCode. It sets a symmetric three-stop
        /// gradient: green at +max, black at 0, red at -max. Here max is the larger of the average
        /// positive value and the absolute average negative value.
        /// </summary>
        private void UpdatePandLGradient(string columnCode)
        {
            ColumnInfo theColumnImTalkingAbout = null;
            foreach (Column col in dataGridView1.Columns.OfType<Column>().ToList())
            {
                if (null != col.ColumnInfo)
                {
                    if (col.ColumnInfo.WireName == columnCode)
                    {
                        theColumnImTalkingAbout = col.ColumnInfo;
                        break;
                    }
                }
            }

            if (null != theColumnImTalkingAbout)
            {
                // Worked example: values 2, 4, -1 and -5 give green = 3 and red = |(-1 + -5) / 2|
                // = 3, so max = 3 and the stops are +3 green, 0 black and -3 red. Rows missing the
                // value count as 0 and fall in neither group.
                double green = 0.0;
                List<RowData> d = _rowDatas.ToList();
                var positives = d.Where(x => x.GetAsDouble(columnCode, 0.0) > 0);
                if (positives.Count() > 0)
                {
                    green = positives.Average(x => x.GetAsDouble(columnCode, 0.0));
                }

                double red = 0.0;
                var negatives = d.Where(x => x.GetAsDouble(columnCode, 0.0) < 0);
                if (negatives.Count() > 0)
                {
                    red = Math.Abs(negatives.Average(x => x.GetAsDouble(columnCode, 0.0)));
                }

                double max = Math.Max(green, red);

                // When every value is zero or missing, max stays 0 and the column keeps whatever
                // gradient it had before.
                if (max > 0.0)
                {
                    theColumnImTalkingAbout.GradientInfo = new GradientInfo();
                    theColumnImTalkingAbout.GradientInfo.Add(max, Color.Green);
                    theColumnImTalkingAbout.GradientInfo.Add(0.0, Color.Black);
                    theColumnImTalkingAbout.GradientInfo.Add(-1 * max, Color.Red);
                }

            }
        }

        /// <summary>
        /// Called by the shared quote feed for any subscribed symbol. The refresh is queued through
        /// BeginInvokeIfRequired, so the feed's caller does not wait for the grid update.
        /// </summary>
        private void QuoteFeedManager_QuoteFeedDataReceived(string symbol, RowData data)
        {
            MiscHelper.BeginInvokeIfRequired(this, () => {
                RefreshData(symbol);
            });

        }
        /// <summary>
        /// Applies the given font to the grid's right-click menu.
        /// </summary>
        public void setContextMenuFont(Font font)
        {
            dataGridView1.ContextMenuStrip.Font = font;
        }
        /// <summary>
        /// Empties the bound rows, the master list and the map together. Clearing _limitAlerts
        /// raises a Reset change, which the ListChanged handler does not act on, so the rows have
        /// to be cleared here directly.
        /// </summary>
        public void ClearAlerts()
        {
            MiscHelper.InvokeIfRequired(this, () => {
                _rowDatas.Clear();
                _limitAlerts.Clear();
                _limitAlertToRowData.Clear();
            });
        }

        public DataGridView getDataGridView()
        {
            return dataGridView1;
        }
        /// <summary>
        /// An alert counts as a duplicate when an existing global alert has the same Symbol, Price,
        /// IsLong, LongAfter and AfterHours. Id, notes, strategy and expiry are not compared.
        /// </summary>
        private static bool IsDuplicate(LimitAlert limitAlert)
        {
            if (GuiEnvironment.LimitAlerts.Count > 0 && GuiEnvironment.LimitAlerts.Count(x => { return x.Symbol == limitAlert.Symbol && x.Price == limitAlert.Price && x.IsLong == limitAlert.IsLong && x.LongAfter == limitAlert.LongAfter && x.AfterHours == limitAlert.AfterHours; }) > 0) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Registers how a saved LIMIT_ALERTS layout node is restored. Instead of opening a window,
        /// each child node is turned into a LimitAlert and sent to the message manager as a new
        /// alert, and a summary of created, duplicate and skipped alerts is shown.
        /// </summary>
        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, new RestoreLayout((XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID) =>
            {
                // The connection named by the node's CONNECTION property decides the path. A demo
                // login creates nothing and only shows the subscription message.
                if (!GuiEnvironment.FindConnectionMaster(XmlHelper.Property(description, "CONNECTION", "")).LoginManager.IsDemo)
                {
                    int created = 0;
                    int duplicates = 0;
                    int skipped = 0;
                    string skippedMessage = "";
                    foreach (XmlNode limitAlertNode in description.ChildNodes)
                    {
                        LimitAlert limitAlert = new LimitAlert();
                        limitAlert.Restore(limitAlertNode);
                        // Duplicates are checked before the capacity test, so they never use up a
                        // free slot.
                        if (IsDuplicate(limitAlert))
                        {
                            duplicates++;
                        }
                        else if (GuiEnvironment.LimitAlerts.Count + created < GuiEnvironment.MaxLimitAlerts)
                        {
                            // Capacity counts alerts already held globally plus those created
                            // earlier in this loop. Example: with 498 existing alerts, a limit of
                            // 500 and 4 new non-duplicates, the first 2 are created and the last 2
                            // are skipped.
                            created++;
                            GuiEnvironment.LimitAlertsMessageManager.CreateNewLimitAlert(limitAlert);
                        }
                        else
                        {
                            skipped++;
                        }
                    }

                    // Picks singular or plural wording for the skipped count; nothing is appended
                    // when none were skipped.
                    if (skipped == 1)
                    {
                        skippedMessage = Environment.NewLine + "Skipped " + skipped.ToString() + " alert due to exceeding the maximun number of price alerts of " + GuiEnvironment.MaxLimitAlerts.ToString() + ".";
                    }
                    else if (skipped > 0)
                    {
                        skippedMessage = Environment.NewLine + "Skipped " + skipped.ToString() + " alerts due to exceeding the maximun number of price alerts of " + GuiEnvironment.MaxLimitAlerts.ToString() + ".";
                    }

                    // The upgrade-style dialog is used only when alerts were skipped and the limit
                    // equals this exact value; every other case shows a plain message box with the
                    // same text.
                    if (GuiEnvironment.MaxLimitAlerts == 500 && skipped > 0)
                    {
                        UpgradeMessageBox.Show("Created " + created.ToString() + " new alerts.  Found " + duplicates.ToString() + " duplicates." + skippedMessage, "Copied Price Alerts", "Acccept", "Cancel");
                    }
                    else
                    {
                        MessageBox.Show("Created " + created.ToString() + " new alerts.  Found " + duplicates.ToString() + " duplicates." + skippedMessage, "Copied Price Alerts");
                    }
                }
                else
                {
                    UpgradeMessageBox.Show(Environment.NewLine + Environment.NewLine + "You need a subscription to use Price Alerts. Click link to learn more.", "Need Subscription", "OK", "");
                }
            }));
        }

        /// <summary>
        /// Setup order matters here. InitializeComponent creates dataGridView1 before anything
        /// touches it. Columns are installed before the grid is bound to _rowDatas.
        /// BuildContextMenu runs before updateSymbolPlusMenuItem, which does nothing while the grid
        /// has no context menu. The list-change handlers are not attached here but in
        /// DoDataBinding, so alerts added before the first DoDataBinding call produce no rows until
        /// it runs.
        /// </summary>
        public LimitAlertsGrid(IConnectionMaster connectionMaster)
        {
            _connectionMaster = connectionMaster;
            InitializeComponent();

            // Subscribes to the shared quote feed; Dispose removes this handler so the long-lived
            // feed does not keep calling a disposed control.
            GuiEnvironment.QuoteFeedManager.QuoteFeedDataReceived += QuoteFeedManager_QuoteFeedDataReceived;
            InstallColumns();
            if (GuiEnvironment.autosizeColumns)
            {
                dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            }
            // Uses the double-buffering extension on the grid.
            dataGridView1.DoubleBufferedDatagrid(true);
            // The grid shows exactly the RowData objects in _rowDatas.
            dataGridView1.DataSource = _rowDatas;
            dataGridView1.CellDoubleClick += new DataGridViewCellEventHandler(dataGridView1_CellDoubleClick);
            dataGridView1.CellMouseEnter += new DataGridViewCellEventHandler(dataGridView1_CellMouseEnter);
            dataGridView1.CellMouseLeave += new DataGridViewCellEventHandler(dataGridView1_CellMouseLeave);

            dataGridView1.Click += new EventHandler(dataGridView1_Click);

            dataGridView1.CellMouseDown += dataGridView1_CellMouseDown;

            BuildContextMenu();
            updateSymbolPlusMenuItem();

            // Chooses full-row or single-cell selection from the global HighlightGridRow setting.
            chooseRowSelect();

            // Replaces the timer created by the field initializer with a new one that fires every
            // 1000 ms.
            _refreshTimer = new Timer();
            _refreshTimer.Interval = 1000;
            _refreshTimer.Tick += _refreshTimer_Tick;
            _refreshTimer.Start();
        }

        /// <summary>
        /// Re-sorts the bound rows every tick with the current sort column and direction, so values
        /// that change through quote updates move rows into order within about a second.
        /// </summary>
        private void _refreshTimer_Tick(object sender, EventArgs e)
        {
            MiscHelper.BeginInvokeIfRequired(this, () => {
                RowDataHelper.DoSorting(dataGridView1, _rowDatas, _sortByColumn, _sortType, "", true);
            });
        }

        /// <summary>
        /// Set by CellMouseEnter and cleared by CellMouseLeave. dataGridView1_Click uses both
        /// fields to tell a click on a data row from a click on empty grid space.
        /// </summary>
        private bool _hoveringOnHeader = false;
        private LimitAlert _currentLimitAlert = null;
        /// <summary>
        /// On a right-click over a data row, the clicked cell is selected first so the context menu
        /// acts on it. An existing multi-row selection is kept so the menu can act on all of those
        /// rows. A click on the row header (column -1) selects the whole row instead.
        /// </summary>
        private void dataGridView1_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.RowIndex != -1 && e.Button == MouseButtons.Right)
            {
                if (!MultipleRowsSelected())
                {
                    dataGridView1.ClearSelection();
                    if (e.ColumnIndex >= 0)
                        dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex].Selected = true;
                    else
                        dataGridView1.Rows[e.RowIndex].Selected = true;
                    SetMenuItemStatus();
                }

                // Records whether the click landed on a "symbolplus" column; the menu reads this
                // flag when it opens.
                _showSymbolPlus = false;
                if (e.ColumnIndex >= 0)
                {
                    var column = dataGridView1.Columns[e.ColumnIndex] as Column;
                    if (column != null && column.ColumnInfo != null && (column.ColumnInfo.Format == "symbolplus"))
                    {
                        _showSymbolPlus = true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the distinct rows touched by the selection. When every cell is selected, all
        /// rows are returned directly instead of walking each selected cell. In cell-select mode,
        /// three selected cells in one row count as one row.
        /// </summary>
        private HashSet<DataGridViewRow> GetSelectedRows()
        {
            var selectedRows = new HashSet<DataGridViewRow>();
            if (dataGridView1.AreAllCellsSelected(true))
            {
                foreach (DataGridViewRow r in dataGridView1.Rows)
                    selectedRows.Add(r);
            }
            else
            {
                foreach (DataGridViewCell c in dataGridView1.SelectedCells)
                {
                    var r = c.OwningRow;
                    if (!selectedRows.Contains(r))
                        selectedRows.Add(r);
                }
            }
            return selectedRows;
        }
        /// <summary>
        /// True when the selection spans at least two distinct rows.
        /// </summary>
        private bool MultipleRowsSelected()
        {
            return GetSelectedRows().Count > 1;
        }

        /// <summary>
        /// True when the selection spans exactly one row. Edit and the robot-strategy menu use this
        /// test.
        /// </summary>
        private bool SingleRowSelected()
        {
            return GetSelectedRows().Count == 1;
        }
        /// <summary>
        /// A click that is neither on a header nor over a row carrying an alert, such as empty grid
        /// space, clears the selection.
        /// </summary>
        private void dataGridView1_Click(object sender, EventArgs e)
        {
            if (!_hoveringOnHeader && _currentLimitAlert == null)
            {
                dataGridView1.ClearSelection();
            }
        }

        private void dataGridView1_CellMouseLeave(object sender, DataGridViewCellEventArgs e)
        {
            _hoveringOnHeader = false;
            _currentLimitAlert = null;
        }

        /// <summary>
        /// Remembers the alert under the pointer and whether the pointer is on the header row. Any
        /// exception while reading the row, such as a RowData with no "object" key, is caught and
        /// ignored, and the previous value is kept.
        /// </summary>
        private void dataGridView1_CellMouseEnter(object sender, DataGridViewCellEventArgs e)
        {
            _hoveringOnHeader = e.RowIndex == -1;
            if (e.RowIndex != -1)
            {
                try
                {
                    RowData rowData = dataGridView1.Rows[e.RowIndex].DataBoundItem as RowData;
                    if ((null != rowData))
                    {
                        LimitAlert limitAlert = rowData.Data["object"] as LimitAlert;
                        if (null != limitAlert)
                        {
                            _currentLimitAlert = limitAlert;
                        }
                    }
                }
                catch(Exception ex)
                {
                    ex.ToString();
                }
            }
        }
        /// <summary>
        /// Unchecks the first checked Symbol Plus sub-item, if any. Only one is ever checked,
        /// because each sub-item calls this before checking itself.
        /// </summary>
        private void uncheckCurrentSymbolPlusItem()
        {
            var foundItem = _toolStripMenuItemSymbolPlus.DropDownItems.Cast<ToolStripMenuItem>().FirstOrDefault(item => item.Checked);
            if (null != foundItem)
                foundItem.Checked = false;
        }


        /// <summary>
        /// The parent Symbol Plus item shows a check mark whenever any layout other than Off is
        /// active.
        /// </summary>
        private void updateSymbolPlusMenuItem()
        {
            if (dataGridView1.ContextMenuStrip != null)
            {
                _toolStripMenuItemSymbolPlus.Checked = (_symbolPlusLayout != DataCell.SymbolPlusLayoutType.Off);
            }
        }

        /// <summary>
        /// Adds the four layout sub-items. Each one works as a toggle: clicking an unchecked item
        /// applies its layout and makes it the only checked item, while clicking the checked item
        /// switches the grid back to Off. Either way, row height, column width and the parent check
        /// mark are then updated.
        /// </summary>
        private void addSymbolPlusMenuOptions()
        {
            System.Windows.Forms.ToolStripMenuItem normalItem = new System.Windows.Forms.ToolStripMenuItem("Normal");
            normalItem.Tag = DataCell.SymbolPlusLayoutType.Normal;
            normalItem.Click += (a, b) =>
            {
                // Turning on: apply the layout to the grid first, then move the check mark here.
                if (!normalItem.Checked)
                {
                    DataGridViewHelper.SetSymbolPlusLayout(this.dataGridView1, DataCell.SymbolPlusLayoutType.Normal);
                    _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Normal;

                    // uncheck current item
                    uncheckCurrentSymbolPlusItem();

                    //set this item to checked
                    normalItem.Checked = true;
                }
                else
                {
                    // Clicking the item that is already active turns Symbol Plus off.
                    DataGridViewHelper.SetSymbolPlusLayout(this.dataGridView1, DataCell.SymbolPlusLayoutType.Off);
                    _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Off;
                    uncheckCurrentSymbolPlusItem();

                }

                // Row height and column width depend on the layout just chosen, so they are
                // recomputed after the field is updated.
                DataGridViewHelper.SetRowHeight(this.dataGridView1, _symbolPlusLayout);
                UpdateSymbolPlus();
                updateSymbolPlusMenuItem();

            };

            // Same toggle logic as the Normal item, for the logo-only layout.
            System.Windows.Forms.ToolStripMenuItem logoOnlyItem = new System.Windows.Forms.ToolStripMenuItem("Logo Only");
            logoOnlyItem.Tag = DataCell.SymbolPlusLayoutType.LogoOnly;
            logoOnlyItem.Click += (a, b) =>
            {
                if (!logoOnlyItem.Checked)
                {
                    DataGridViewHelper.SetSymbolPlusLayout(this.dataGridView1, DataCell.SymbolPlusLayoutType.LogoOnly);
                    _symbolPlusLayout = DataCell.SymbolPlusLayoutType.LogoOnly;
                    uncheckCurrentSymbolPlusItem();

                    logoOnlyItem.Checked = true;
                }
                else
                {
                    DataGridViewHelper.SetSymbolPlusLayout(this.dataGridView1, DataCell.SymbolPlusLayoutType.Off);
                    _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Off;
                    uncheckCurrentSymbolPlusItem();

                }

                DataGridViewHelper.SetRowHeight(this.dataGridView1, _symbolPlusLayout);
                UpdateSymbolPlus();
                updateSymbolPlusMenuItem();

            };

            // Same toggle logic, for the layout without a logo.
            System.Windows.Forms.ToolStripMenuItem noLogoItem = new System.Windows.Forms.ToolStripMenuItem("No Logo");
            noLogoItem.Tag = DataCell.SymbolPlusLayoutType.NoLogo;
            noLogoItem.Click += (a, b) =>
            {
                if (!noLogoItem.Checked)
                {
                    DataGridViewHelper.SetSymbolPlusLayout(this.dataGridView1, DataCell.SymbolPlusLayoutType.NoLogo);
                    _symbolPlusLayout = DataCell.SymbolPlusLayoutType.NoLogo;
                    uncheckCurrentSymbolPlusItem();

                    noLogoItem.Checked = true;

                }
                else
                {
                    DataGridViewHelper.SetSymbolPlusLayout(this.dataGridView1, DataCell.SymbolPlusLayoutType.Off);
                    _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Off;
                    uncheckCurrentSymbolPlusItem();

                }
                DataGridViewHelper.SetRowHeight(this.dataGridView1, _symbolPlusLayout);
                UpdateSymbolPlus();
                updateSymbolPlusMenuItem();

            };

            // Same toggle logic, for the combined symbol and logo layout.
            System.Windows.Forms.ToolStripMenuItem symbolLogoItem = new System.Windows.Forms.ToolStripMenuItem("Symbol/Logo");
            symbolLogoItem.Tag = DataCell.SymbolPlusLayoutType.SymbolLogo;
            symbolLogoItem.Click += (a, b) =>
            {
                if (!symbolLogoItem.Checked)
                {
                    DataGridViewHelper.SetSymbolPlusLayout(this.dataGridView1, DataCell.SymbolPlusLayoutType.SymbolLogo);
                    _symbolPlusLayout = DataCell.SymbolPlusLayoutType.SymbolLogo;
                    uncheckCurrentSymbolPlusItem();

                    symbolLogoItem.Checked = true;

                }
                else
                {
                    DataGridViewHelper.SetSymbolPlusLayout(this.dataGridView1, DataCell.SymbolPlusLayoutType.Off);
                    _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Off;
                    uncheckCurrentSymbolPlusItem();
                }

                DataGridViewHelper.SetRowHeight(this.dataGridView1, _symbolPlusLayout);
                UpdateSymbolPlus();
                updateSymbolPlusMenuItem();

            };

            // The order of these entries is the order shown in the submenu. SymbolPlusLayout finds
            // its target by Tag, not by position.
            _toolStripMenuItemSymbolPlus.DropDownItems.Add(normalItem);
            _toolStripMenuItemSymbolPlus.DropDownItems.Add(logoOnlyItem);
            _toolStripMenuItemSymbolPlus.DropDownItems.Add(noLogoItem);
            _toolStripMenuItemSymbolPlus.DropDownItems.Add(symbolLogoItem);
        }

        /// <summary>
        /// Creates the grid's context menu, adds its items in display order and wires their
        /// handlers. It then sets the initial enabled state and labels.
        /// </summary>
        private void BuildContextMenu()
        {
            dataGridView1.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
            _toolStripMenuItemSymbolPlus.Text = "Symbol Plus";

            addSymbolPlusMenuOptions();

            // Clicking the parent item toggles Symbol Plus as a whole. When it is on, the checked
            // sub-item is clicked, which turns it off. When it is off, "Normal" is clicked, which
            // turns it on. The sub-item is found by its visible text, so renaming "Normal" would
            // break this.
            _toolStripMenuItemSymbolPlus.Click += (a, b) =>
            {
                if (_toolStripMenuItemSymbolPlus.Checked)
                {
                    ToolStripMenuItem foundItem = _toolStripMenuItemSymbolPlus.DropDownItems.Cast<ToolStripMenuItem>().ToList().FirstOrDefault(item => item.Checked);
                    if (null != foundItem)
                        foundItem.PerformClick();
                }
                else
                {
                    ToolStripMenuItem foundItem = _toolStripMenuItemSymbolPlus.DropDownItems.Cast<ToolStripMenuItem>().ToList().FirstOrDefault(item => item.Text == "Normal");
                    if (null != foundItem)
                        foundItem.PerformClick();

                }
            };



            dataGridView1.ContextMenuStrip.Items.Add(_toolStripMenuItemSymbolPlus);

            _toolStripMenuItemCreateAlert.Text = "Create New Price Alert...";
            _toolStripMenuItemCreateAlert.Click += _toolStripMenuItemCreateAlert_Click;
            dataGridView1.ContextMenuStrip.Items.Add(_toolStripMenuItemCreateAlert);

            _toolStripMenuItemEditAlert.Text = "Edit Price Alert...";
            _toolStripMenuItemEditAlert.Click += _toolStripMenuItemEditAlert_Click;
            dataGridView1.ContextMenuStrip.Items.Add(_toolStripMenuItemEditAlert);

            _toolStripMenuItemDeleteAlerts.Text = "Delete Price Alert...";
            _toolStripMenuItemDeleteAlerts.Click += _toolStripMenuItemDeleteAlerts_Click;
            dataGridView1.ContextMenuStrip.Items.Add(_toolStripMenuItemDeleteAlerts);

            dataGridView1.ContextMenuStrip.Items.Add(new ToolStripSeparator());

            _toolStripMenuItemSaveAlerts.Text = "Share Price Alert...";
            _toolStripMenuItemSaveAlerts.Click += _toolStripMenuItemSaveAlerts_Click;
            dataGridView1.ContextMenuStrip.Items.Add(_toolStripMenuItemSaveAlerts);

            _toolStripMenuItemStockTwitsShare.Text = "Post Price Alert to StockTwits...";
            _toolStripMenuItemStockTwitsShare.Click += _toolStripMenuItemStockTwitsShare_Click;
            dataGridView1.ContextMenuStrip.Items.Add(_toolStripMenuItemStockTwitsShare);

            dataGridView1.ContextMenuStrip.Items.Add(new ToolStripSeparator());

            _toolStripMenuItemActions.Text = "Actions...";
            _toolStripMenuItemActions.Click += _toolStripMenuItemActions_Click;
            dataGridView1.ContextMenuStrip.Items.Add(_toolStripMenuItemActions);


            _toolStripMenuItemColumns.Text = "Columns...";
            _toolStripMenuItemColumns.Click += _toolStripMenuItemColumns_Click;
            dataGridView1.ContextMenuStrip.Items.Add(_toolStripMenuItemColumns);

            // CheckOnClick flips Checked before the Click handler runs, so the handler reads the
            // new state. The same applies to the filter and chart toggles below.
            _toolStripMenuItemPinned.Text = "Pinned";
            _toolStripMenuItemPinned.CheckOnClick = true;
            _toolStripMenuItemPinned.Checked = _pinned;
            _toolStripMenuItemPinned.Click += _toolStripMenuItemPinned_Click;
            dataGridView1.ContextMenuStrip.Items.Add(_toolStripMenuItemPinned);

            _toolStripMenuItemShowFilter.Text = "Show Filter";
            _toolStripMenuItemShowFilter.CheckOnClick = true;
            _toolStripMenuItemShowFilter.Checked = _showFilter;
            _toolStripMenuItemShowFilter.Click += _toolStripMenuItemShowFilter_Click;
            dataGridView1.ContextMenuStrip.Items.Add(_toolStripMenuItemShowFilter);

            // In WinForms menu text a single ampersand marks a mnemonic, so it is doubled here to
            // display "P&L".
            _toolStripMenuItemShowChartIntraday.Text = "Show Intraday P&&L";
            _toolStripMenuItemShowChartIntraday.CheckOnClick = true;
            _toolStripMenuItemShowChartIntraday.Checked = _showChartIntraday;
            _toolStripMenuItemShowChartIntraday.Click += _toolStripMenuItemShowChartIntraday_Click;
            dataGridView1.ContextMenuStrip.Items.Add(_toolStripMenuItemShowChartIntraday);

            _toolStripMenuItemShowChartDaily.Text = "Show Daily P&&L";
            _toolStripMenuItemShowChartDaily.CheckOnClick = true;
            _toolStripMenuItemShowChartDaily.Checked = _showChartDaily;
            _toolStripMenuItemShowChartDaily.Click += _toolStripMenuItemShowChartDaily_Click;
            dataGridView1.ContextMenuStrip.Items.Add(_toolStripMenuItemShowChartDaily);

            // The link submenu has no fixed entries. They are rebuilt from the channel list every
            // time the context menu opens.
            _toolStripMenuItemSymbolLinking.Text = "Symbol Linking";
            dataGridView1.ContextMenuStrip.Opening += _toolStripMenuItemSymbolLinking_DropDownOpening;
            dataGridView1.ContextMenuStrip.Items.Add(_toolStripMenuItemSymbolLinking);

            dataGridView1.ContextMenuStrip.Items.Add(new ToolStripSeparator());

            _toolStripMenuItemDuplicate.Text = "Duplicate";
            _toolStripMenuItemDuplicate.Click += new EventHandler(_toolStripMenuItemDuplicate_Click);
            dataGridView1.ContextMenuStrip.Items.Add(_toolStripMenuItemDuplicate);

            _toolStripMenuItemSaveToCloud.Text = "Save to Cloud...";
            _toolStripMenuItemSaveToCloud.Click += new EventHandler(_toolStripMenuItemSaveToCloud_Click);
            dataGridView1.ContextMenuStrip.Items.Add(_toolStripMenuItemSaveToCloud);

            _toolStripMenuItemSetAsDefault.Text = "Save As Default";
            _toolStripMenuItemSetAsDefault.CheckOnClick = true;
            _toolStripMenuItemSetAsDefault.Click += new EventHandler(_toolStripMenuItemSetAsDefault_Click);
            dataGridView1.ContextMenuStrip.Items.Add(_toolStripMenuItemSetAsDefault);


            // This second Opening handler refreshes labels and enabled state and decides whether
            // Symbol Plus is visible.
            dataGridView1.ContextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.ContextMenuStrip_Opening);
            SetMenuItemStatus();
        }

        /// <summary>
        /// Rebuilds one entry per link channel, colored with the channel's color and a contrasting
        /// text color. The entry for the current channel is checked. The dock-window channel is
        /// left out when the host form has no dock window ID.
        /// </summary>
        private void _toolStripMenuItemSymbolLinking_DropDownOpening(object sender, EventArgs e)
        {
            _toolStripMenuItemSymbolLinking.DropDown.Items.Clear();
            var canUseDock = !string.IsNullOrEmpty(GuiEnvironment.GetDockWindowID(this.ParentForm));
            foreach (KeyValuePair<string, Color> channel in SymbolLinkChannels.Channels)
            {
                if (channel.Key == SymbolLinkChannels.DockWindowChannel && !canUseDock)
                {
                    continue;
                }
                // Each lambda captures its own loop variable, so every entry switches to its own
                // channel.
                ToolStripMenuItem item = new ToolStripMenuItem(channel.Key, null, (object a, EventArgs b) =>
                {
                    SetLinkChannel(channel.Key);
                });
                item.BackColor = channel.Value;
                Color altForegroundColor = GradientInfo.AltColor(channel.Value);
                item.ForeColor = altForegroundColor;
                item.Checked = _linkChannel == channel.Key;

                _toolStripMenuItemSymbolLinking.DropDown.Items.Add(item);
            }
        }

        /// <summary>
        /// Resizes the first "symbolplus" column for the current layout. A throwaway column is
        /// built for the layout only to read its minimum width. Normally the width is reset to that
        /// minimum. During a layout restore, a saved width is used when one is given, and -1 leaves
        /// the width unchanged.
        /// </summary>
        public void UpdateSymbolPlus(bool restoringLayout = false, int symbolPlusWidth = -1)
        {
            Column symbolPlusColumn = dataGridView1.Columns.Cast<Column>()
            .FirstOrDefault(gridColumn => gridColumn.ColumnInfo.Format == "symbolplus");

            if (symbolPlusColumn != null)
            {
                // Only MinimumWidth is taken from this temporary column; it is never added to the
                // grid.
                Column col = DataCell.GetColumn(symbolPlusColumn.ColumnInfo, _connectionMaster, this, null, false, null, null, _symbolPlusLayout);
                //minimum
                dataGridView1.Columns[symbolPlusColumn.Index].MinimumWidth = col.MinimumWidth;

                if (!restoringLayout)
                {
                    dataGridView1.Columns[symbolPlusColumn.Index].Width = col.MinimumWidth;
                }
                else
                {
                    if (symbolPlusWidth > -1)
                    {
                        dataGridView1.Columns[symbolPlusColumn.Index].Width = symbolPlusWidth;
                    }
                }

            }
        }

        /// <summary>
        /// Shows or hides the daily chart on the host form. The stored flag follows the menu check
        /// only when a LimitAlertsForm host is found.
        /// </summary>
        private void _toolStripMenuItemShowChartDaily_Click(object sender, EventArgs e)
        {
            LimitAlertsForm limitAlertForm = GetParent();
            if (null != limitAlertForm)
            {
                limitAlertForm.ShowHideDailyChart(_toolStripMenuItemShowChartDaily.Checked);
                _showChartDaily = _toolStripMenuItemShowChartDaily.Checked;
            }
        }

        /// <summary>
        /// Same as the daily toggle, for the intraday chart.
        /// </summary>
        private void _toolStripMenuItemShowChartIntraday_Click(object sender, EventArgs e)
        {
            LimitAlertsForm limitAlertForm = GetParent();
            if (null != limitAlertForm)
            {
                limitAlertForm.ShowHideIntradayChart(_toolStripMenuItemShowChartIntraday.Checked);
                _showChartIntraday = _toolStripMenuItemShowChartIntraday.Checked;
            }
        }

        /// <summary>
        /// Passes Save to Cloud to the host form; it does nothing when the control is not hosted in
        /// a LimitAlertsForm.
        /// </summary>
        private void _toolStripMenuItemSaveToCloud_Click(object sender, EventArgs e)
        {
            LimitAlertsForm limitAlertForm = GetParent();
            if (null != limitAlertForm)
            {
                limitAlertForm.SaveToCloud();
            }
        }

        /// <summary>
        /// Passes Duplicate to the host form; it does nothing without a LimitAlertsForm host.
        /// </summary>
        private void _toolStripMenuItemDuplicate_Click(object sender, EventArgs e)
        {
            LimitAlertsForm limitAlertForm = GetParent();
            if (null != limitAlertForm)
            {
                limitAlertForm.Duplicate();
            }
        }

        /// <summary>
        /// Shows or hides the host's filter panel and records the choice in _showFilter so it can
        /// be saved.
        /// </summary>
        private void _toolStripMenuItemShowFilter_Click(object sender, EventArgs e)
        {
            LimitAlertsForm limitAlertForm = GetParent();
            if (null != limitAlertForm)
            {
                limitAlertForm.ShowHideFilterPanel(_toolStripMenuItemShowFilter.Checked);
                _showFilter = _toolStripMenuItemShowFilter.Checked;
            }
            return;
        }

        /// <summary>
        /// Opens the column chooser with the current visible and available columns. Unless the user
        /// cancels, the chosen set is applied to the grid through _dataGridViewColumnsNames.
        /// </summary>
        private void _toolStripMenuItemColumns_Click(object sender, EventArgs e)
        {
            ConfigWindowWrapper configWindow = new TraditionalConfigWindowWrapper(ConfigurationType.LIMIT_ALERTS, _connectionMaster);
            configWindow.VisibleCustomColumns = RowDataHelper.GetVisibleColumns(_dataGridViewColumns);
            configWindow.AllCustomColumns = RowDataHelper.GetAllColumns(_dataGridViewColumns);
            configWindow.ShowIt();

            string[] defaultColumns = new string[] { "Entry Time", "L/S", "Symbol", "Entry Price", "Exit Price", "Profit", "Strategy" };

            if (!configWindow.CanceledAIColumnConfig)
            {
                RowDataHelper.ApplyVisibleColumns(defaultColumns, _columns, configWindow.VisibleCustomColumns, _dataGridViewColumnsNames);
            }

            return;
        }

        /// <summary>
        /// Saves the host form's layout to the default file path, overwriting any earlier default.
        /// </summary>
        private void _toolStripMenuItemSetAsDefault_Click(object sender, EventArgs e)
        {
            string filePath = LayoutManager.Instance().Directory + "\\" + _defaultFileName;
            LimitAlertsForm limitAlertForm = GetParent();
            if (null != limitAlertForm)
            {
                LayoutManager.Instance().SaveOne(limitAlertForm, filePath);
            }
            return;
        }

        /// <summary>
        /// Keeps the pinned flag in step with its menu check; the Pinned property works the other
        /// way round.
        /// </summary>
        private void _toolStripMenuItemPinned_Click(object sender, EventArgs e)
        {
            _pinned = _toolStripMenuItemPinned.Checked;
        }

        /// <summary>
        /// Posts only when exactly one cell is selected; with several cells selected the menu item
        /// is disabled anyway.
        /// </summary>
        private void _toolStripMenuItemStockTwitsShare_Click(object sender, EventArgs e)
        {
            if (dataGridView1.SelectedCells.Count == 1)
            {
                RowData rowData = dataGridView1.SelectedCells[0].OwningRow.DataBoundItem as RowData;
                if (null != rowData)
                {
                    LimitAlert limitAlert = rowData.GetAsObject("object") as LimitAlert;
                    if (null != limitAlert)
                    {
                        SendToStockTwits(limitAlert);
                    }
                }
            }
            return;
        }

        /// <summary>
        /// State shared between SendToStockTwits, the background GetTinyUrl thread and
        /// StartStockTwitsForm. Only one post can be in progress at a time, because a second call
        /// overwrites these fields.
        /// </summary>
        private LimitAlert _lastSendingLimitAlert = null;
        private string _lastTiniedCloudLink = "";
        private string _lastCloudLink = "";
        /// <summary>
        /// Saves the single alert to the cloud without the share window, which returns the share
        /// code. It then starts a background thread to shorten it, and the post form opens only
        /// after that thread finishes.
        /// </summary>
        private void SendToStockTwits(LimitAlert limitAlert)
        {
            _lastSendingLimitAlert = limitAlert;

            List<LimitAlert> alerts = new List<LimitAlert>();
            alerts.Add(limitAlert);
            _lastCloudLink = SaveLimitAlerts(alerts, false);
            _lastTiniedCloudLink = "";
            new System.Threading.Thread(GetTinyUrl).Start();
        }

        /// <summary>
        /// Builds the post text from the alert saved in _lastSendingLimitAlert. Example: a long
        /// alert at 12.5 with InvalidPrice 11 gives "alert when price rises to $12.50 unless it
        /// reaches $11.00 first", followed by the short link.
        /// </summary>
        private void StartStockTwitsForm()
        {
            LimitAlert limitAlert = _lastSendingLimitAlert;
            RowData rowData = new RowData();
            rowData.Data.Add("SYMBOL", limitAlert.Symbol);

            string stockTwitsMessage = "alert when price" + (limitAlert.IsLong ? " rises to " : " falls to ") + "$" + limitAlert.Price.ToString("N2");
            if (limitAlert.InvalidPrice.HasValue)
            {
                stockTwitsMessage += " unless it reaches $" + limitAlert.InvalidPrice.Value.ToString("N2") + " first";
            }

            // The short link is added only when one was obtained.
            if (_lastTiniedCloudLink != "")
            {
                stockTwitsMessage += " " + _lastTiniedCloudLink;
            }

            SendToForm sendToForm = new SendToForm(AlertForm.SocialNetwork.STWITS, rowData, "", "", stockTwitsMessage);
            sendToForm.Show();

            LimitAlertsForm limitAlertForm = GetParent();
            if (null != limitAlertForm)
            {
                GuiEnvironment.SetWindowOpeningPosition(sendToForm, limitAlertForm);
            }
        }

        /// <summary>
        /// Runs on its own thread. StartStockTwitsForm is queued back through BeginInvokeIfRequired
        /// only when shortening returns a non-empty link; otherwise no post form opens.
        /// </summary>
        private void GetTinyUrl()
        {
            _lastTiniedCloudLink = GuiEnvironment.makeTinyURL(_lastCloudLink);

            if (_lastTiniedCloudLink != "")
            {
                MiscHelper.BeginInvokeIfRequired(this, new MethodInvoker(StartStockTwitsForm));
            }
        }

        /// <summary>
        /// Refreshes item labels and enabled state, and shows Symbol Plus only after a right-click
        /// on that column. It then lets the optional robot-strategy callback add its entries. That
        /// callback gets the symbol and RowData of a single selected row, or an empty symbol and
        /// null otherwise.
        /// </summary>
        private void ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SetMenuItemStatus();
            _toolStripMenuItemSymbolPlus.Visible = _showSymbolPlus;

            if (null != GuiEnvironment.RobotStrategyMenuCode)
            {
                string symbol = "";
                if (SingleRowSelected())
                {
                    var rowData = dataGridView1.SelectedCells[0].OwningRow.DataBoundItem as RowData;
                    if (null != rowData)
                    {
                        LimitAlert limitAlert = rowData.GetAsObject("object") as LimitAlert;
                        if (null != limitAlert)
                        {
                            symbol = limitAlert.Symbol;
                        }
                        // The callback runs whenever the single row has a RowData, even if no
                        // alert is found in it; in that case the symbol stays empty.
                        GuiEnvironment.RobotStrategyMenuCode(dataGridView1.ContextMenuStrip, symbol, "PRICE_ALERTS", rowData);
                    }
                }
                else
                    GuiEnvironment.RobotStrategyMenuCode(dataGridView1.ContextMenuStrip, "", "PRICE_ALERTS", null);
            }
        }

        /// <summary>
        /// Opens the host's Actions dialog modally, then shows a check mark on the menu item if any
        /// action is configured afterwards.
        /// </summary>
        private void _toolStripMenuItemActions_Click(object sender, EventArgs e)
        {
            LimitAlertsForm limitAlertForm = GetParent();
            if (null != limitAlertForm)
            {
                if (null != limitAlertForm.Actions)
                {
                    limitAlertForm.Actions.HideShowAlert = true;
                    limitAlertForm.Actions.ShowDialog();
                    _toolStripMenuItemActions.Checked = limitAlertForm.Actions.InUse();
                }
            }
        }

        /// <summary>
        /// Opens the create form pre-filled with every field of the selected alert, Id included,
        /// and sends the edited result to the message manager. Nothing changes in the grid here; it
        /// updates when the manager reports the alert back.
        /// </summary>
        private void _toolStripMenuItemEditAlert_Click(object sender, EventArgs e)
        {
            if (SingleRowSelected())
            {
                RowData rowData = dataGridView1.SelectedCells[0].OwningRow.DataBoundItem as RowData;
                if (null != rowData)
                {
                    LimitAlert limitAlert = rowData.GetAsObject("object") as LimitAlert;
                    if (null != limitAlert)
                    {
                        LimitAlertCreateForm createForm = new LimitAlertCreateForm(limitAlert.Symbol);
                        createForm.WindowName = "Edit Price Alert";
                        createForm.Price = limitAlert.Price;
                        createForm.Notes = limitAlert.Notes;
                        createForm.MoneyMachineStrategy = limitAlert.MoneyMachineStrategy;
                        createForm.InvalidPrice = limitAlert.InvalidPrice;
                        createForm.Expires = limitAlert.Expires;
                        createForm.Creation = limitAlert.Created;
                        createForm.Updated = limitAlert.Updated;
                        createForm.IsLong = limitAlert.IsLong;
                        createForm.LongAfter = limitAlert.LongAfter;
                        createForm.AfterHours = limitAlert.AfterHours;
                        createForm.Id = limitAlert.Id;


                        if (createForm.ShowDialog() == DialogResult.OK)
                        {
                            GuiEnvironment.LimitAlertsMessageManager.CreateNewLimitAlert(createForm.LimitAlert);

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the alerts behind every selected row and saves them to the cloud with the share
        /// window. Rows without an alert are skipped silently.
        /// </summary>
        private void _toolStripMenuItemSaveAlerts_Click(object sender, EventArgs e)
        {
            var selectedRows = GetSelectedRows();
            if (selectedRows.Count > 0)
            {
                List<LimitAlert> limitAlerts = new List<LimitAlert>();
                foreach (DataGridViewRow row in selectedRows.ToList())
                {
                    RowData rowData = row.DataBoundItem as RowData;
                    if (null != rowData)
                    {
                        LimitAlert limitAlert = rowData.GetAsObject("object") as LimitAlert;
                        if (null != limitAlert)
                        {
                            limitAlerts.Add(limitAlert);
                        }
                    }
                }

                SaveLimitAlerts(limitAlerts);

                selectedRows.Clear();
            }
        }

        /// <summary>
        /// Serializes the alerts under LAYOUT/LIMIT_ALERTS as one LIMIT_ALERT node each and sends
        /// the result as a save_to_cloud command. When the share window is requested and a code
        /// comes back, it copies the code, shows the window and returns "". Otherwise it returns
        /// the code, which may be null, or "" if the XML was too large.
        /// </summary>
        private string SaveLimitAlerts(List<LimitAlert> limitAlerts, bool bringUpCollaborateWindow = true)
        {
            XmlDocument xDoc = new XmlDocument();
            XmlNode xxLayout = xDoc.CreateElement("LAYOUT");
            xDoc.AppendChild(xxLayout);

            XmlNode layout = XmlHelper.NewNode(xxLayout, FORM_TYPE);
            XmlHelper.SetProperty(layout, "FORM_TYPE", FORM_TYPE);
            string description = "";
            List<string> symbols = limitAlerts.Select(x => { return x.Symbol; }).ToList();
            int symbolCount = symbols.Distinct().Count();
            // Examples: one alert for XYZ at 12.5 gives "Price Alerts - 1 alert at $12.50 for
            // XYZ"; three alerts over two symbols give "Price Alerts - 3 alerts for 2 symbols".
            string shortDescription = "Price Alerts - " + limitAlerts.Count.ToString();
            if (limitAlerts.Count == 1)
            {
                shortDescription = shortDescription + " alert at $" + limitAlerts[0].Price.ToString("N2");
            }
            else
            {
                shortDescription += " alerts";
            }
            shortDescription += " for ";
            if (symbolCount == 1)
            {
                shortDescription += symbols[0];
            }
            else
            {
                shortDescription = shortDescription + symbolCount.ToString() + " symbols";
            }


            foreach (LimitAlert limitAlert in limitAlerts)
            {
                XmlNode limitAlertNode = XmlHelper.NewNode(layout, "LIMIT_ALERT");
                // The long description lists one "SYMBOL at $PRICE" line per alert, using the
                // price's default formatting.
                description += limitAlert.Symbol + " at $" + limitAlert.Price.ToString() + "\n";

                limitAlert.Save(limitAlertNode);
            }

            string layoutString = xDoc.OuterXml;
            // The size limit is checked on the UTF-8 byte count of the whole XML string, not its
            // character count; nothing is sent above 500000 bytes.
            if (System.Text.Encoding.UTF8.GetByteCount(layoutString) > 500000)
            {
                MessageBox.Show("Unable to save these price alerts to the cloud.  It is too big.", "Save or Share to Cloud");
            }
            else
            {
                // The dialog sends the request and holds the resulting code in _code; it is
                // disposed when the using block ends.
                using (SaveToCloudResponse form = new SaveToCloudResponse(CyleNia.ServerConnection.TalkWithServer.CreateMessage(new object[]
                {
                        "command", "save_to_cloud",
                        "layout", layoutString,
                        "icon", FORM_TYPE,
                        "window_count", 0,
                        "clear_previous_layout", "0",
                        "short_description", shortDescription,
                        "long_description", description
                }), _connectionMaster.SendManager))
                {
                    form.StartPosition = FormStartPosition.CenterParent;
                    form.ShowDialog();
                    string code = form._code;
                    if (null != code && bringUpCollaborateWindow)
                    {
                        try
                        {
                            // Copying is attempted but not required; Clipboard.SetText can throw
                            // when another process holds the clipboard, and that exception is
                            // ignored.
                            Clipboard.SetText(code);
                        }
                        catch
                        {
                        }

                        CollaborateForm cf = new CollaborateForm();
                        cf.ConfigString = code;

                        cf.Text = "Share this Link";


                        cf.SetCloudOptions();

                        // show
                        cf.ShowDialog();
                        cf.Dispose();

                        // Callers that showed the share window get "" back, because the code has
                        // already been given to the user.
                        return "";

                    }
                    else
                    {
                        return form._code;
                    }
                }
            }


            return "";
        }

        /// <summary>
        /// At the alert limit, the user must agree to delete the oldest alert before the create
        /// form opens, and cancelling stops here. Otherwise the form opens with fixed starting
        /// values and the last after-hours choice, and confirming sends the new alert to the
        /// message manager.
        /// </summary>
        private void _toolStripMenuItemCreateAlert_Click(object sender, EventArgs e)
        {
            if (GuiEnvironment.LimitAlerts.Count >= GuiEnvironment.MaxLimitAlerts)
            {
                // This must run before either dialog, because both delete the alert it selects.
                GuiEnvironment.UpdateOldestLimitAlertForDeletion();
                if (GuiEnvironment.MaxLimitAlerts == 500)
                {
                    if (UpgradeMessageBox.Show("You have reached the maximum number of price alerts allowed of " + GuiEnvironment.MaxLimitAlerts.ToString() + "." + Environment.NewLine + Environment.NewLine + "Click OK to delete the oldest Price Alert and continue to create the new price alert.", "Confirm Price Alert", "OK", "Cancel") == DialogResult.OK)
                    {
                        GuiEnvironment.LimitAlertsMessageManager.DeleteAlert(GuiEnvironment.oldestLimitAlertForDeletion.Id);
                    }
                    else
                    {
                        return;
                    }
                }
                else if (MessageBox.Show("You have reached the maximum number of price alerts allowed of " + GuiEnvironment.MaxLimitAlerts.ToString() + ". Click OK to delete the oldest Price Alert and continue to create the new price alert.", "Confirm Price Alert", MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    GuiEnvironment.LimitAlertsMessageManager.DeleteAlert(GuiEnvironment.oldestLimitAlertForDeletion.Id);
                }
                else
                {
                    return;
                }
            }

            LimitAlertCreateForm createForm = new LimitAlertCreateForm("SPY");
            createForm.Price = 200;
            createForm.IsLong = true;
            createForm.LongAfter = true;
            createForm.AfterHours = GuiEnvironment.LimitAlertAfterHours;

            if (createForm.ShowDialog() == DialogResult.OK)
            {
                // The after-hours choice is remembered and becomes the default for the next new
                // alert.
                GuiEnvironment.LimitAlertAfterHours = createForm.AfterHours;
                GuiEnvironment.LimitAlertsMessageManager.CreateNewLimitAlert(createForm.LimitAlert);
            }
        }

        /// <summary>
        /// Asks once for all selected rows, then sends one delete per alert Id. Rows leave the grid
        /// when the removal reaches _limitAlerts, not here. The selection moves back to the first
        /// row whether or not the user confirmed.
        /// </summary>
        private void _toolStripMenuItemDeleteAlerts_Click(object sender, EventArgs e)
        {
            var selectedRows = GetSelectedRows();
            if (selectedRows.Count > 0)
            {
                if (MessageBox.Show("Delete " + selectedRows.Count.ToString() + " selected price alerts?", "Confirm deletion", MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    foreach (DataGridViewRow row in selectedRows.ToList())
                    {
                        RowData rowData = row.DataBoundItem as RowData;
                        if (null != rowData)
                        {
                            LimitAlert limitAlert = rowData.GetAsObject("object") as LimitAlert;
                            if (null != limitAlert)
                            {
                                GuiEnvironment.LimitAlertsMessageManager.DeleteAlert(limitAlert.Id);
                            }
                        }
                    }

                }
                SetSelectedRow();
            }
        }

        

        /// <summary>
        /// Per-symbol value dictionaries, created on first request.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> _currentValues = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Returns the stored dictionary for the symbol, or registers a new empty one and returns
        /// it, so repeated calls for one symbol share a single dictionary.
        /// </summary>
        private Dictionary<string, object> GetValueStore(string symbol)
        {
            Dictionary<string, object> ret = new Dictionary<string, object>();
            if (_currentValues.ContainsKey(symbol))
            {
                ret = _currentValues[symbol];
            }
            else
            {
                _currentValues.Add(symbol, ret);
            }
            return ret;
        }

        /// <summary>
        /// For every alert on the quoted symbol, it copies company name, change from close,
        /// relative volume, volatility, today's volume and current price from the feed's latest
        /// values. It then passes the same object to AddLimitAlert, where the Id match replaces it
        /// in place and refreshes its row. The distance gradients are recomputed only if some alert
        /// matched.
        /// </summary>
        private void RefreshData(string symbol)
        {
            bool refreshedAnyAlerts = false;
            foreach (LimitAlert limitAlert in _limitAlerts.ToList())
            {
                if (limitAlert.Symbol == symbol)
                {
                    refreshedAnyAlerts = true;
                    // If the feed has no current values for the symbol, the alert is left as it
                    // was.
                    RowData data = GuiEnvironment.QuoteFeedManager.GetCurrentValues(symbol);
                    if (null != data)
                    {
                        limitAlert.CompanyName = CommonAlertFields.GetCompanyName(data, "");
                        limitAlert.ChangeFromTheClose = data.GetAsDouble("c_FCD", null);
                        limitAlert.ChangeFromTheClosePercent = data.GetAsDouble("c_FCP", null);
                        limitAlert.RelativeVolume = data.GetAsDouble("c_RV", null);
                        limitAlert.Volatility = data.GetAsDouble("c_VWV", null);
                        limitAlert.TodayVolume = data.GetAsInt("c_TV", null);

                        limitAlert.CurrentPrice = CommonAlertFields.GetPrice(data);

                        AddLimitAlert(limitAlert);
                    }
                }
            }

            if (refreshedAnyAlerts)
            {
                UpdateColumnGradients();
            }
        }

        /// <summary>
        /// Recomputes the three distance-from-alert gradients together, using the same averaging
        /// rule as UpdatePandLGradient.
        /// </summary>
        private void UpdateColumnGradients()
        {
            MiscHelper.InvokeIfRequired(this, () =>
            {
                UpdateColumnGradient("DistanceFromAlert");
                UpdateColumnGradient("PercentFromAlert");
                UpdateColumnGradient("VolatilityBarsFromAlert");
            });
        }

        /// <summary>
        /// Worked example: distances 1, 3 and -2 give green = 2 and red = 2, so the stops are +2
        /// green, 0 black and -2 red. When every value is zero or missing, the previous gradient
        /// stays.
        /// </summary>
        private void UpdateColumnGradient(string columnCode)
        {
            ColumnInfo targetColumn = null;
            foreach (Column col in dataGridView1.Columns.OfType<Column>())
            {
                if (null != col.ColumnInfo)
                {
                    if (col.ColumnInfo.WireName == columnCode)
                    {
                        targetColumn = col.ColumnInfo;
                        break;
                    }
                }
            }

            if (null != targetColumn)
            {
                double green = 0.0;
                List<RowData> d = _rowDatas.ToList();
                var positives = d.Where(x => x.GetAsDouble(columnCode, 0.0) > 0);
                if (positives.Count() > 0)
                {
                    green = positives.Average(x => x.GetAsDouble(columnCode, 0.0));
                }

                double red = 0.0;
                var negatives = d.Where(x => x.GetAsDouble(columnCode, 0.0) < 0);
                if (negatives.Count() > 0)
                {
                    red = Math.Abs(negatives.Average(x => x.GetAsDouble(columnCode, 0.0)));
                }

                double max = Math.Max(green, red);

                if (max > 0.0)
                {


                    targetColumn.GradientInfo = new GradientInfo();
                    targetColumn.GradientInfo.Add(max, Color.Green);
                    targetColumn.GradientInfo.Add(0.0, Color.Black);
                    targetColumn.GradientInfo.Add(-1 * max, Color.Red);
                }

            }
        }

        /// <summary>
        /// During market hours every alert counts as valid. Outside them, only alerts flagged
        /// AfterHours do. The open and close bounds are exclusive, so a moment exactly at open
        /// counts as outside hours.
        /// </summary>
        private bool IsAlertValidAfterHours(LimitAlert limitAlert)
        {
            DateTime now = ServerFormats.Now;
            DateTime open = GuiEnvironment.GetMarketOpenLocalTime();
            DateTime close = GuiEnvironment.GetMarketCloseLocalTime();
            bool isDuringMarketHours = (now > open) && (now < close);
            return isDuringMarketHours || (!isDuringMarketHours && limitAlert.AfterHours);
        }


        /// <summary>
        /// Adds a new alert or replaces one with the same Id. The replacement happens in place at
        /// the same index, and that in-place set is what raises the ItemChanged event that
        /// refreshes the row. With bringToFront, an alert that passes the filter and is valid for
        /// the current hours also raises the window, triggers the configured actions and highlights
        /// its row.
        /// </summary>
        public void AddLimitAlert(LimitAlert limitAlert, bool bringToFront = false)
        {
            // The quote subscription is requested on every call, including updates to known
            // alerts.
            GuiEnvironment.QuoteFeedManager.AddQuoteFeed(limitAlert.Symbol);
            try
            {
                List<LimitAlert> temp = _limitAlerts.ToList();
                // Alerts are matched by Id, not by reference, so a fresh object from the server
                // replaces the local one.
                if (temp.Where(x => x.Id == limitAlert.Id).Count() > 0)
                {
                    LimitAlert currentLimitAlert = temp.Where(x => x.Id == limitAlert.Id).First();

                    int index = _limitAlerts.IndexOf(currentLimitAlert);
                    // The incoming alert gets the old alert's quote-derived fields, so those
                    // columns do not go blank until the next quote arrives.
                    CopyRealTimeData(currentLimitAlert, limitAlert);
                    _limitAlerts[index] = limitAlert;

                    if (_limitAlertToRowData.ContainsKey(limitAlert))
                    {
                        _limitAlertToRowData[limitAlert].Data = limitAlert.ToRowData().Data;
                    }
                    else
                    {
                        _limitAlertToRowData.Add(limitAlert, limitAlert.ToRowData());
                    }
                }
                else
                {
                    // New alerts are appended while the local count is at most MaxLimitAlerts.
                    if (_limitAlerts.Count <= GuiEnvironment.MaxLimitAlerts)
                    {
                        _limitAlerts.Add(limitAlert);
                    }
                }
                // Any exception during the add or replace is ignored, and the bring-to-front step
                // below still runs.
                temp.Clear();
            }
            catch(Exception ex)
            {
                ex.ToString();
            }

            bool isValidBasedOnAfterHours = IsAlertValidAfterHours(limitAlert);
            if (bringToFront && LimitAlertMatchesFilter(limitAlert) && isValidBasedOnAfterHours)
            {
                try
                {
                    // The bring-to-front path raises the host window and has the host's Actions
                    // speak the alert text. Sorting, header refresh and highlighting are then
                    // queued through BeginInvokeIfRequired so they run after the row has been
                    // added or updated.
                    Parent.BringToFront();
                    LimitAlertsForm limitAlertForm = GetParent();
                    if (null != limitAlertForm)
                    {
                        List<string> phrases = new List<string>();
                        phrases.Add(limitAlertForm.Actions.GetTextToSpeak(GetAlertTemplate(), GetSubstitutionRules(limitAlert)));
                        limitAlertForm.Actions.ShowWindow = false;
                        limitAlertForm.Actions.Perform(phrases);
                    }

                    MiscHelper.BeginInvokeIfRequired(this, new MethodInvoker(() =>
                    {
                        try
                        {
                            RowDataHelper.DoSorting(dataGridView1, _rowDatas, _sortByColumn, _sortType, "", true);
                            RowDataHelper.FixCellHeaders(dataGridView1, _columns, _sortByColumn);
                            HighlightLimitAlert(limitAlert);
                        }
                        catch (Exception ex)
                        {
                            ex.ToString();
                        }

                    }));
                }
                catch(Exception ex)
                {
                    ex.ToString();
                }

            }
            return;
        }

        /// <summary>
        /// Builds the values substituted into the alert template. A long alert's DESCRIPTION reads
        /// "from below", for example "Price 12.50 has been reach from below". WINDOW_NAME is added
        /// only when a host form exists.
        /// </summary>
        private Dictionary<string, string> GetSubstitutionRules(LimitAlert alert)
        {
            Dictionary<string, string> substitutionRules = new Dictionary<string, string>();

            substitutionRules.Add("SYMBOL", alert.Symbol);
            var comparisonSymbol = alert.IsLong ? "below" : "above";
            var description = string.Format("Price {0:0.00} has been reach from {1}", alert.Price, comparisonSymbol);
            substitutionRules.Add("DESCRIPTION", description);
            var windowName = GetParent()?.Text;
            if (windowName != null)
            {
                substitutionRules.Add("WINDOW_NAME", windowName);
            }
            substitutionRules.Add("PRICE", alert.Price.ToString());

            return substitutionRules;
        }

        /// <summary>
        /// An empty or missing price-alert template falls back to the global default template.
        /// </summary>
        private string GetAlertTemplate()
        {
            if (string.IsNullOrEmpty(GuiEnvironment.PriceAlertAlertTemplate))
            {
                return GuiEnvironment.DefaultAlertTemplate;
            }
            return GuiEnvironment.PriceAlertAlertTemplate;
        }

        /// <summary>
        /// Highlights the alert's row only when the alert has a RowData in the map.
        /// </summary>
        private void HighlightLimitAlert(LimitAlert limitAlert)
        {

            if (_limitAlertToRowData.ContainsKey(limitAlert))
            {
                RowHighlighter rowHighlighter = new RowHighlighter(dataGridView1, _limitAlertToRowData[limitAlert], Color.Yellow, 20 * 1000, 1 * 1000, "");
                rowHighlighter.Start();
            }
        }

        /// <summary>
        /// Copies only the fields that RefreshData fills from the quote feed; all alert settings
        /// come from the incoming alert.
        /// </summary>
        private void CopyRealTimeData(LimitAlert source, LimitAlert destination)
        {
            destination.RelativeVolume = source.RelativeVolume;
            destination.CurrentPrice = source.CurrentPrice;
            destination.CompanyName = source.CompanyName;
            destination.ChangeFromTheClose = source.ChangeFromTheClose;
            destination.ChangeFromTheClosePercent = source.ChangeFromTheClosePercent;
            destination.Volatility = source.Volatility;
            destination.TodayVolume = source.TodayVolume;
        }


        /// <summary>
        /// Creates one grid column for every possible LimitAlert column, all hidden. Each is
        /// recorded in the three column maps. Which columns become visible is decided later by the
        /// column chooser or a restored layout. This runs once, from the constructor.
        /// </summary>
        private void InstallColumns()
        {
            RowDataHelper.SetGridDefaults(dataGridView1);
            dataGridView1.MultiSelect = true;
            _columnInfosMap.Clear();
            foreach (ColumnInfo column in _columns)
            {
                column.UseEmptyColor = false;

                // Columns are always created with the Off layout; UpdateSymbolPlus adjusts the
                // Symbol Plus column later.
                DataGridViewColumn dataGridViewColumn = DataCell.GetColumn(column, _connectionMaster, this, null, false, this.CreateGraphics(), this.Font, DataCell.SymbolPlusLayoutType.Off);
                RowDataHelper.SetHeaderCellDefaults(dataGridViewColumn.HeaderCell);
                // Only the Strategy column wraps text; every other column stays on one line.
                if (column.InternalCode == "Strategy")
                {
                    dataGridViewColumn.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                }
                else
                {
                    dataGridViewColumn.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
                }
                dataGridViewColumn.Visible = false;
                _dataGridViewColumns.Add(column, dataGridViewColumn);
                _dataGridViewColumnsNames.Add(column, dataGridViewColumn);

                dataGridView1.Columns.Add(dataGridViewColumn);

                _columnInfosMap.Add(column, dataGridViewColumn);
            }
        }

        /// <summary>
        /// Keeps menu labels and enabled state in step with the selection, even while the menu is
        /// closed.
        /// </summary>
        private void dataGridView1_SelectionChanged(object sender, EventArgs e)
        {
            SetMenuItemStatus();
        }

        /// <summary>
        /// Delete, Share and Post are enabled for any selection, and Edit only for exactly one row.
        /// Labels follow the count: for example, 3 rows give "Delete 3 Selected Price Alerts..."
        /// and disable posting. The Actions item is usable only when a LimitAlertsForm host exists.
        /// </summary>
        private void SetMenuItemStatus()
        {
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                var selectedRows = GetSelectedRows();
                // The chained assignment gives Delete, Share and Post the same enabled value; the
                // multi-row branch below turns posting off again.
                bool enabled = _toolStripMenuItemDeleteAlerts.Enabled = _toolStripMenuItemSaveAlerts.Enabled = _toolStripMenuItemStockTwitsShare.Enabled = selectedRows.Count > 0;
                _toolStripMenuItemEditAlert.Enabled = selectedRows.Count == 1;
                if (selectedRows.Count > 1)
                {
                    _toolStripMenuItemDeleteAlerts.Text = "Delete " + selectedRows.Count.ToString() + " Selected Price Alerts...";
                    _toolStripMenuItemSaveAlerts.Text = "Share " + selectedRows.Count.ToString() + " Selected Price Alerts...";
                    _toolStripMenuItemStockTwitsShare.Enabled = false;
                }
                else if (selectedRows.Count == 1)
                {
                    // With one row selected, the labels name that alert's symbol and price. If the
                    // row has no alert, the previous labels stay.
                    RowData rowData = dataGridView1.SelectedCells[0].OwningRow.DataBoundItem as RowData;
                    if (null != rowData)
                    {
                        LimitAlert limitAlert = rowData.GetAsObject("object") as LimitAlert;
                        if (null != limitAlert)
                        {
                            _toolStripMenuItemDeleteAlerts.Text = "Delete Price Alert for " + limitAlert.Symbol + " at " + limitAlert.Price.ToString() + "...";
                            _toolStripMenuItemSaveAlerts.Text = "Share Price Alert for " + limitAlert.Symbol + " at " + limitAlert.Price.ToString() + "...";
                        }
                    }
                }
                else
                {
                    _toolStripMenuItemDeleteAlerts.Text = "Delete Price Alerts...";
                    _toolStripMenuItemSaveAlerts.Text = "Share Price Alerts...";
                }

                var limitAlertForm = GetParent();
                if (null != limitAlertForm)
                {
                    _toolStripMenuItemActions.Enabled = true;
                    _toolStripMenuItemActions.Checked = limitAlertForm.Actions.InUse();
                    _toolStripMenuItemShowChartDaily.Checked = ShowChartDaily;
                    _toolStripMenuItemShowChartIntraday.Checked = ShowChartIntraday;
                }
                else
                {
                    _toolStripMenuItemActions.Checked = _toolStripMenuItemActions.Enabled = false;

                }

            });
        }

        /// <summary>
        /// The host is expected two levels up, as this control's parent's parent. Any other nesting
        /// returns null, which turns off every host-dependent menu action.
        /// </summary>
        private LimitAlertsForm GetParent()
        {
            LimitAlertsForm ret = null;
            if (null != this.Parent)
            {
                if (null != this.Parent.Parent)
                {
                    if (this.Parent.Parent is LimitAlertsForm)
                    {
                        ret = this.Parent.Parent as LimitAlertsForm;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Removing from _limitAlerts triggers the BeforeRemove handler attached in DoDataBinding,
        /// which drops the alert's row and map entry.
        /// </summary>
        internal void RemoveLimitAlert(LimitAlert limitAlert)
        {
            GuiEnvironment.LogMessage("[RemoveLimitAlert] Removing alert: " + limitAlert.ToFriendlyString());
            if (_limitAlerts.Contains(limitAlert))
            {
                _limitAlerts.Remove(limitAlert);
            }
            RemoveQuoteFeedIfNecessary(limitAlert.Symbol);
        }

        private void RemoveQuoteFeedIfNecessary(string symbol)
        {
        }

        /// <summary>
        /// Sends the alert behind a grid row to the symbol-linking system on the current channel.
        /// The TIME field is the trigger time when the alert has triggered, otherwise its creation
        /// time. The invalid price is sent as STOP_PRICE when set. The index must be a grid row
        /// index, which equals the _rowDatas index.
        /// </summary>
        private void SendToExternalLinking(int index)
        {
            RowData rowData = _rowDatas[index];
            if (null != rowData && rowData.Data.ContainsKey("object"))
            {
                LimitAlert limitAlert = rowData.Data["object"] as LimitAlert;
                if (null != limitAlert)
                {
                    string symbol = limitAlert.Symbol;
                    if (symbol != "")
                    {
                        RowData fakeRowData = new RowData();
                        if (limitAlert.Triggered.HasValue)
                        {
                            fakeRowData.Data.Add("TIME", ServerFormats.ToTimeT(limitAlert.Triggered.Value));
                        }
                        else
                        {
                            fakeRowData.Data.Add("TIME", ServerFormats.ToTimeT(limitAlert.Created));
                        }
                        
                        fakeRowData.Data.Add("SYMBOL", symbol);
                        fakeRowData.Data.Add("ENTRY_PRICE", limitAlert.Price);

                        if (limitAlert.InvalidPrice != null)
                        {
                            fakeRowData.Data.Add("STOP_PRICE", limitAlert.InvalidPrice);
                        }

                        if (symbol != "")
                        {
                            RecordExternalLinkUseCase(fakeRowData);
                            // Each send is also recorded as a use case under "LA".
                            GuiEnvironment.sendSymbolToExternalConnector(symbol, "", "", null, fakeRowData, false, "", false, _linkChannel, GuiEnvironment.GetDockWindowID(ParentForm));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks only the submenu entry whose text equals the channel name. It then passes the
        /// channel to the host form when this control sits directly in a TableLayoutPanel inside a
        /// LimitAlertsForm.
        /// </summary>
        public void SetLinkChannel(string linkChannel)
        {
            _linkChannel = linkChannel;
            foreach (ToolStripMenuItem item in _toolStripMenuItemSymbolLinking.DropDownItems)
            {
                if (item.Text == _linkChannel)
                {
                    item.Checked = true;
                }
                else
                {
                    item.Checked = false;
                }
            }

            TableLayoutPanel table = Parent as TableLayoutPanel;
            if (table != null)
            {
                LimitAlertsForm limitAlertForm = table.Parent as LimitAlertsForm;
                if (limitAlertForm != null)
                {
                    limitAlertForm.SetLinkChannel(linkChannel);
                }
            }
        }
        public string GetLinkChannel()
        {
            return _linkChannel;
        }

        private void RecordExternalLinkUseCase(RowData rowData)
        {            
            GuiEnvironment.RecordExternalLinkingUseCase(rowData, "LA", _connectionMaster.SendManager);    
        }

        /// <summary>
        /// Double-clicking a header sorts by that column. A new column starts descending, and each
        /// further double-click on the same column flips the direction: descending, ascending,
        /// descending. Double-clicking a data row sends it to linking only when single-click
        /// linking is off, so CellClick and this handler never both send.
        /// </summary>
        private void dataGridView1_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex == -1)
            {
                Column column = dataGridView1.Columns[e.ColumnIndex] as Column;
                if (null != column)
                {
                    if (null != column.ColumnInfo)
                    {
                        GuiEnvironment.RecordUseCase("LA.Grid.Sort." + column.ColumnInfo.InternalCode, _connectionMaster.SendManager);
                        // Switching to a different column resets the toggle, so the first click on
                        // it always sorts descending.
                        if (null == _sortByColumn || _sortByColumn != column.ColumnInfo)
                        {
                            _localSortEnabled = false;
                        }


                        _sortByColumn = column.ColumnInfo;

                        if (!_localSortEnabled)
                        {
                            _sortType = SortType.Descending;
                        }
                        else if (_sortType == SortType.Ascending)
                        {
                            _sortType = SortType.Descending;
                        }
                        else
                        {
                            _sortType = SortType.Ascending;
                        }

                        _localSortEnabled = true;

                        RowDataHelper.DoSorting(dataGridView1, _rowDatas, _sortByColumn, _sortType, "", true);
                        RowDataHelper.FixCellHeaders(dataGridView1, _columns, _sortByColumn);

                    }
                }
            }
            else
            {
                if (!GuiEnvironment.IntegrationSupportSingleClick)
                {
                    SendToExternalLinking(e.RowIndex);
                }
            }
        }

        /// <summary>
        /// Sort state shared by the timer re-sort, DoDataBinding, AddRowData insertion and header
        /// marking; the public accessors below expose it to callers.
        /// </summary>
        private ColumnInfo _sortByColumn;
        private string _importSortBy;
        private bool _localSortEnabled;
        private SortType _sortType;

        public ColumnInfo getSortByColumn()
        {
            return _sortByColumn;
        }
        public string ImportSortBy
        {
            get
            {
                return _importSortBy;
            }
            set
            {
                _importSortBy = value;
            }
        }

        public ColumnInfo SortByColumn
        {
            get
            {
                return _sortByColumn;
            }
            set
            {
                _sortByColumn = value;
            }
        }

        public bool LocalSortEnabled
        {
            get
            {
                return _localSortEnabled;
            }
            set
            {
                _localSortEnabled = value;
            }
        }
        public SortType LocalSortType
        {
            get
            {
                return _sortType;
            }
            set
            {
                _sortType = value;
            }
        }

        public List<ColumnInfo> getColumnInfoList()
        {
            return _columns;
        }

        /// <summary>
        /// Sends a clicked data row to linking immediately when single-click linking is enabled.
        /// </summary>
        private void dataGridView1_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex != -1)
            {
                if (GuiEnvironment.IntegrationSupportSingleClick)
                {
                    SendToExternalLinking(e.RowIndex);
                }
            }
        }

        /// <summary>
        /// The Pinned setter also updates the menu check, so setting the flag from code keeps the
        /// menu consistent.
        /// </summary>
        private bool _pinned = false;
        public bool Pinned
        {
            get
            {
                return _pinned;
            }
            set
            {
                _pinned = value;
                _toolStripMenuItemPinned.Checked = _pinned;
            }
        }

        /// <summary>
        /// Statuses to show. An empty list means no status filtering.
        /// </summary>
        private List<LimitAlertStatus> _selectedStatuses = new List<LimitAlertStatus>();
        public List<LimitAlertStatus> SelectedStatuses
        {
            get
            {
                return _selectedStatuses;
            }
            set
            {
                _selectedStatuses = value;
            }
        }

        /// <summary>
        /// Brings _filteredLimitAlerts up to date in two passes. Matching alerts are added, or
        /// replaced at their current index so the stored object is the current one. Then any entry
        /// that no longer matches is removed.
        /// </summary>
        private void FilterLimitAlerts()
        {
            int added = 0;
            foreach (LimitAlert limitAlert in _limitAlerts.ToList())
            {
                if (LimitAlertMatchesFilter(limitAlert))
                {
                    // if it's not in _filteredLimitAlerts (found by using IndexOf) then add it, 
                    // OR update based on the index.  If the value in myObject has changed we have to do this.
                    int index = _filteredLimitAlerts.IndexOf(limitAlert);
                    if (index == -1)
                    {
                        added++;
                        _filteredLimitAlerts.Add(limitAlert);
                    }
                    else
                    {
                        _filteredLimitAlerts[index] = limitAlert;
                    }


                }
            }
            int removed = 0;
            foreach (LimitAlert limitAlert in _filteredLimitAlerts.ToList())
            {
                if (!LimitAlertMatchesFilter(limitAlert))
                {
                    removed++;
                    _filteredLimitAlerts.Remove(limitAlert);
                }
            }
        }

        /// <summary>
        /// Null never matches. A status text that does not parse as a LimitAlertStatus always
        /// matches, and so does any alert when no statuses are selected. Example: with only WORKING
        /// selected, an alert whose status parses to WORKING is shown and one parsing to any other
        /// status is hidden.
        /// </summary>
        public bool LimitAlertMatchesFilter(LimitAlert limitAlert)
        {
            if (null == limitAlert)
            {
                return false;
            }

            LimitAlertStatus limitAlertStatus = LimitAlertStatus.WORKING;

            bool limitAlertStatusParsed = false;
            if (Enum.TryParse<LimitAlertStatus>(limitAlert.Status, out limitAlertStatus))
            {
                limitAlertStatusParsed = true;
            }

            bool statusNotFound = false;
            if (limitAlertStatusParsed && _selectedStatuses.Count > 0)
            {
                statusNotFound = (!_selectedStatuses.Contains(limitAlertStatus));
            }


            return (!statusNotFound);
        }

        /// <summary>
        /// Prevents re-entry while a rebind is running.
        /// </summary>
        bool _dataBindingInProgress = false;

        /// <summary>
        /// Rebuilds the bound rows from _limitAlerts: refilter, clear rows and map, create a fresh
        /// RowData for every alert, bind only the filtered ones, sort, and select the first row.
        /// The timer is stopped throughout. This is also the only place the list-change handlers
        /// are attached, so it must run before incremental updates show up.
        /// </summary>
        public void DoDataBinding()
        {
            MiscHelper.InvokeIfRequired(this, () =>
            {
                try
                {
                    if (!_dataBindingInProgress)
                    {
                        _refreshTimer.Stop();
                        _dataBindingInProgress = true;
                        FilterLimitAlerts();
                        this.SuspendLayout();
                        _rowDatas.Clear();
                        _limitAlertToRowData.Clear();

                        // Detaching first and reattaching after the rebuild keeps exactly one
                        // subscription of each handler, however many times this runs.
                        _limitAlerts.ListChanged -= _limitAlerts_ListChanged;
                        _limitAlerts.BeforeRemove -= _limitAlerts_BeforeRemove;

                        foreach (LimitAlert limitAlert in _limitAlerts.ToList())
                        {
                            RowData rowData = limitAlert.ToRowData();
                            // Every alert gets a map entry, but only filtered ones get a grid row;
                            // the map entry lets a later status change show the row without
                            // rebuilding.
                            if (_filteredLimitAlerts.Contains(limitAlert))
                            {
                                _rowDatas.Add(rowData);
                            }

                            if (_limitAlertToRowData.ContainsKey(limitAlert))
                            {
                                _limitAlertToRowData[limitAlert] = rowData;
                            }
                            else
                            {
                                _limitAlertToRowData.Add(limitAlert, rowData);
                            }
                        }

                        RowDataHelper.DoSorting(dataGridView1, _rowDatas, _sortByColumn, _sortType, "", true);
                        dataGridView1.DataSource = _rowDatas;

                        _limitAlerts.ListChanged += _limitAlerts_ListChanged;
                        _limitAlerts.BeforeRemove += _limitAlerts_BeforeRemove;

                        dataGridView1.ClearSelection();
                        SetSelectedRow();

                        // The Symbol Plus layout is reapplied only when the globally saved format
                        // of the Symbol column is "symbolplus".
                        if (GlobalDataSettings.GetDataGridColumnSetting(LimitAlertsGrid.FORM_TYPE, "Symbol").Format == "symbolplus")
                        {
                            DataGridViewHelper.SetSymbolPlusLayout(this.dataGridView1, _symbolPlusLayout);
                            DataGridViewHelper.SetRowHeight(this.dataGridView1, _symbolPlusLayout);
                        }

                        this.ResumeLayout();
                        _dataBindingInProgress = false;
                        _refreshTimer.Start();
                    }
                }
                catch(Exception ex)
                {
                    // On failure the error is logged and the same detach-then-attach pair restores
                    // a single subscription of each handler. Layout is resumed, the guard is
                    // cleared and the timer restarts if it was stopped, so a later call can rebind
                    // again.
                    ex.StackTrace.ToString();
                    GuiEnvironment.LogMessage("[DoDataBinding] " + ex.ToString());
                    _limitAlerts.ListChanged -= _limitAlerts_ListChanged;
                    _limitAlerts.BeforeRemove -= _limitAlerts_BeforeRemove;
                    _limitAlerts.ListChanged += _limitAlerts_ListChanged;
                    _limitAlerts.BeforeRemove += _limitAlerts_BeforeRemove;
                    this.ResumeLayout();
                    _dataBindingInProgress = false;
                    if (!_refreshTimer.Enabled)
                    {
                        _refreshTimer.Start();
                    }
                }

            });
        }

        /// <summary>
        /// Runs while the alert is still in _limitAlerts and reads it at e.NewIndex. It removes the
        /// alert's map entry, its bound row if shown, and its filtered entry. Any exception is
        /// swallowed, so a failure here does not stop the removal itself.
        /// </summary>
        private void _limitAlerts_BeforeRemove(object sender, ListChangedEventArgs e)
        {
            try
            {
                LimitAlert limitAlert = _limitAlerts[e.NewIndex];
                if (null != limitAlert)
                {
                    GuiEnvironment.LogMessage("[LimitAlerts-BeforeRemove] removing " + limitAlert.ToFriendlyString());
                    if (_limitAlerts.Count > 0 && _limitAlertToRowData.ContainsKey(limitAlert))
                    {
                        RowData rowData = _limitAlertToRowData[limitAlert];
                        _limitAlertToRowData.Remove(limitAlert);
                        if (_rowDatas.Contains(rowData))
                        {
                            MiscHelper.InvokeIfRequired(this, new MethodInvoker(() =>
                            {
                                // The grid is unbound while the row is removed and bound again to
                                // the same list afterwards.
                                dataGridView1.DataSource = null;
                                _rowDatas.Remove(rowData);
                                dataGridView1.DataSource = _rowDatas;
                            }));
                        }
                    }
                    if (_filteredLimitAlerts.Contains(limitAlert))
                    {
                        _filteredLimitAlerts.Remove(limitAlert);
                    }
                }
                else
                {
                    GuiEnvironment.LogMessage("[LimitAlerts-BeforeRemove] limit alert is null");
                }
            }
            catch (Exception ex)
            {
                ex.StackTrace.ToString();
            }
        }

        /// <summary>
        /// Keeps rows in step with single-item changes to _limitAlerts. An added alert that passes
        /// the filter gets a row inserted in sort order, or refreshes an existing map entry's data.
        /// A changed alert has its row data refreshed, then its row is added or removed according
        /// to the filter. Reset, move and delete notifications are not handled here.
        /// </summary>
        private void _limitAlerts_ListChanged(object sender, ListChangedEventArgs e)
        {
            try
            {

                if (e.ListChangedType == ListChangedType.ItemAdded)
                {
                    if (_limitAlerts.Count > 0)
                    {
                        LimitAlert limitAlert = _limitAlerts[e.NewIndex];
                        // Added alerts that fail the filter get no map entry here; DoDataBinding
                        // creates one on the next rebind.
                        if (LimitAlertMatchesFilter(limitAlert))
                        {

                            RowData rowData = limitAlert.ToRowData();
                            if (!_filteredLimitAlerts.Contains(limitAlert))
                            {
                                _filteredLimitAlerts.Add(limitAlert);
                            }
                            // When a RowData already exists, its Data is replaced in place, so the
                            // object already bound to the grid shows the new values.
                            if (_limitAlertToRowData.ContainsKey(limitAlert))
                            {
                                _limitAlertToRowData[limitAlert].Data = rowData.Data;
                            }
                            else
                            {
                                GuiEnvironment.LogMessage("[ListChanged] Adding limit alert for " + limitAlert.Symbol + ", id: " + limitAlert.Id);
                                _limitAlertToRowData.Add(limitAlert, rowData);
                                MiscHelper.InvokeIfRequired(this, new MethodInvoker(() =>
                                {
                                    RowDataHelper.AddRowData(_rowDatas, rowData, _localSortEnabled, _sortByColumn, _sortType);
                                }));
                            }
                        }
                        // The Symbol Plus layout is reapplied after every add, whether or not the
                        // added alert matched, when the saved Symbol format is "symbolplus".
                        if(GlobalDataSettings.GetDataGridColumnSetting(LimitAlertsGrid.FORM_TYPE, "Symbol").Format == "symbolplus")
                        {
                            DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, _symbolPlusLayout);
                        }
                    }
                }
                else if (e.ListChangedType == ListChangedType.ItemChanged && _limitAlerts.Count > 0 && e.NewIndex < _limitAlerts.Count && e.NewIndex >= 0)
                {
                    // Only alerts that already have a map entry are updated; others are ignored
                    // until the next rebind.
                    LimitAlert limitAlert = _limitAlerts[e.NewIndex];
                    if (null != limitAlert)
                    {
                        if (_limitAlertToRowData.ContainsKey(limitAlert))
                        {
                            RowData rowData = _limitAlertToRowData[limitAlert];
                            int index = _rowDatas.IndexOf(rowData);
                            // The row is refreshed only when it is bound and the grid already has
                            // that many rows, so a pending add is not invalidated too early.
                            if (index != -1 && dataGridView1.Rows.Count > index)
                            {
                                _rowDatas[index].Data = limitAlert.ToRowData().Data;
                                dataGridView1.InvalidateRow(index);
                            }

                            // A status change can move an alert into or out of the filter. The
                            // existing RowData is reused for display, so the row appears again
                            // with the data set just above.
                            if (LimitAlertMatchesFilter(limitAlert))
                            {
                                // add it to _filteredLimitAlerts, if it doesn't already exist
                                if (!_filteredLimitAlerts.Contains(limitAlert))
                                {
                                    _filteredLimitAlerts.Add(limitAlert);
                                    MiscHelper.InvokeIfRequired(this, new MethodInvoker(() =>
                                    {
                                        GuiEnvironment.LogMessage("[ListChanged] ItemChanged " + rowData.ToString());
                                        RowDataHelper.AddRowData(_rowDatas, rowData, _localSortEnabled, _sortByColumn, _sortType);
                                    }));
                                }
                            }
                            else
                            {
                                if (_rowDatas.Contains(rowData))
                                {
                                    MiscHelper.InvokeIfRequired(this, new MethodInvoker(() =>
                                    {
                                        _rowDatas.Remove(rowData);
                                    }));
                                }
                                // remove it frome _filteredLimitAlerts, if it already exists
                                if (_filteredLimitAlerts.Contains(limitAlert))
                                {
                                    _filteredLimitAlerts.Remove(limitAlert);
                                }
                            }
                        }


                    }
                }
            }
            catch (Exception ex)
            {
                ex.StackTrace.ToString();
            }
        }

        /// <summary>
        /// The chart and filter flags are stored here so they can be saved and restored; each
        /// setter also updates its menu check.
        /// </summary>
        private bool _showChartDaily = false;
        public bool ShowChartDaily
        {
            get
            {
                return _showChartDaily;
            }
            set
            {
                _showChartDaily = value;
                _toolStripMenuItemShowChartDaily.Checked = _showChartDaily;
            }
        }

        private bool _showChartIntraday = false;
        public bool ShowChartIntraday
        {
            get
            {
                return _showChartIntraday;
            }
            set
            {
                _showChartIntraday = value;
                _toolStripMenuItemShowChartIntraday.Checked = _showChartIntraday;
            }
        }

        private bool _showFilter = false;
        public bool ShowFilter
        {
            get
            {
                return _showFilter;
            }
            set
            {
                _showFilter = value;
                _toolStripMenuItemShowFilter.Checked = _showFilter;
            }
        }

        /// <summary>
        /// Call again after HighlightGridRow changes, because the selection mode is set only here.
        /// </summary>
        internal void chooseRowSelect()
        {
            if (GuiEnvironment.HighlightGridRow)
            {
                dataGridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            }
            else
            {
                dataGridView1.SelectionMode = DataGridViewSelectionMode.CellSelect;
            }
        }

        /// <summary>
        /// Refilters, then totals DollarsSinceTriggered over the filtered alerts, skipping alerts
        /// without a value. Example: values 10, -4 and none give 6.
        /// </summary>
        internal double GetTotalSinceTriggered()
        {
            FilterLimitAlerts();
            double total = 0.0;
            foreach (LimitAlert limitAlert in _filteredLimitAlerts.ToList())
            {
                if (null != limitAlert)
                {
                    if (limitAlert.DollarsSinceTriggered.HasValue)
                    {
                        total = total + limitAlert.DollarsSinceTriggered.Value;
                    }
                }
            }
            return total;
        }

        /// <summary>
        /// True while MergeAlerts is running, so callers can check whether a merge is in progress.
        /// </summary>
        public bool MergingAlerts = false;

        /// <summary>
        /// Reconciles this grid with the global alert list, queued through BeginInvokeIfRequired.
        /// Every global alert is added or updated, local alerts whose Id is no longer global are
        /// removed, and bound rows are pruned when their Id is unknown or repeats an Id already
        /// seen. The flag is cleared on success and on failure.
        /// </summary>
        internal void MergeAlerts()
        {

            MiscHelper.BeginInvokeIfRequired(this, new MethodInvoker(() =>
            {
                try
                {
                    MergingAlerts = true;
                    GuiEnvironment.LogMessage("[MergeAlerts] Merging alerts.  _limitAlerts: " + _limitAlerts.Count.ToString() + ", _filtered: " + _filteredLimitAlerts.Count.ToString() + ", _rowDatas: " + _rowDatas.Count.ToString());
                    Dictionary<string, string> incomingIdList = new Dictionary<string, string>();


                    foreach (LimitAlert db in GuiEnvironment.LimitAlerts.ToList())
                    {
                        AddLimitAlert(db);
                        // A repeated Id in the global list makes this Add throw, which ends the
                        // merge in the catch block with the later steps skipped.
                        incomingIdList.Add(db.Id, db.Id);
                    }


                    // Removal goes through _limitAlerts, so the BeforeRemove handler also drops
                    // the alert's row and map entry.
                    foreach (LimitAlert limitAlert in _limitAlerts.ToList())
                    {
                        if (!incomingIdList.ContainsKey(limitAlert.Id))
                        {
                            MiscHelper.InvokeIfRequired(this, new MethodInvoker(() =>
                            {
                                _limitAlerts.Remove(limitAlert);
                            }));
                        }
                    }

                    Dictionary<string, string> seen = new Dictionary<string, string>();

                    // This pass catches rows left behind by other paths. Only the first row for
                    // each Id is kept, so if two rows share one Id the second is removed.
                    foreach (RowData rowData in _rowDatas.ToList())
                    {
                        string id = rowData.GetAsString("Id", "");
                        bool alreadySeen = seen.ContainsKey(id);
                        if (!incomingIdList.ContainsKey(id) || alreadySeen)
                        {
                            GuiEnvironment.LogMessage("[MergeAlerts] removing rowData since id: " + id + " not found in existing limit alerts");
                            MiscHelper.InvokeIfRequired(this, new MethodInvoker(() =>
                            {
                                _rowDatas.Remove(rowData);
                            }));

                        }
                        else
                        {
                            seen.Add(id, id);
                        }
                    }
                    GuiEnvironment.LogMessage("[MergeAlerts] Merging alerts complete.  _limitAlerts: " + _limitAlerts.Count.ToString() + ", _filtered: " + _filteredLimitAlerts.Count.ToString() + ", _rowDatas: " + _rowDatas.Count.ToString());

                    // The selection returns to the first row after merging, since removed rows may
                    // have held it.
                    SetSelectedRow();
                    MergingAlerts = false;
                }
                catch (Exception ex)
                {
                    ex.StackTrace.ToString();
                    MergingAlerts = false;
                }
            }));



        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.DataGridView dataGridView1;

        /// <summary>
        /// Besides the designer components, disposal unhooks the quote feed handler and stops and
        /// disposes the refresh timer, so neither calls into the control after it is gone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                GuiEnvironment.QuoteFeedManager.QuoteFeedDataReceived -= QuoteFeedManager_QuoteFeedDataReceived;
                _refreshTimer.Stop();
                _refreshTimer.Dispose();
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the single grid docked to fill the control. CellClick and SelectionChanged are
        /// wired here, and the other grid events in the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView1.Location = new System.Drawing.Point(0, 0);
            this.dataGridView1.Margin = new System.Windows.Forms.Padding(0);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.Size = new System.Drawing.Size(150, 150);
            this.dataGridView1.TabIndex = 0;
            this.dataGridView1.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridView1_CellClick);
            this.dataGridView1.SelectionChanged += new System.EventHandler(this.dataGridView1_SelectionChanged);
            // 
            // LimitAlertsGrid
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.dataGridView1);
            this.Name = "LimitAlertsGrid";
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
