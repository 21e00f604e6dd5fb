/*
 * Builds the right-click menu for a top-list column header and handles its items: sorting, Symbol
 * Plus layout, column colors, launching a stock race, and locking the symbol column.
 * BuildColumnContextMenu creates the items and wires each one to a handler here, registering the
 * sort items in _filterMenuItems by column code. The sort handlers store the chosen sort type and
 * column in form fields and then call DoSorting, which re-sorts the bound rows and refreshes the
 * grid, sort menus and column combo box. Symbol Plus handlers change _symbolPlusLayout and redraw
 * the grid. Column locking freezes the symbol column, but only while it sits in the first display
 * position.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using static CyleNia.ZenbeLio.TopListRequest;
using CyleNia.TIProGUI.Surfer;
using CyleNia.XML;

namespace CyleNia.TIProGUI {
    public partial class TopListForm : Form, ISaveLayout, ICultureListener, IFont, IGrid, IRowSelect, IDemoMode, ICanConfigure, IChildable, IContextMenuStrip, ISnapToGrid, ISupportLimitedMode, IAccountStatusChanged, TopListRequest.Listener, Surfable, ICanRefreshNow, IHaveGrids, ISymbolLinkingChannel, IHandlesStrategies, ITreemapSource {

        /// <summary>
        /// Builds a new menu on each call, in a fixed order: the Symbol Plus item (symbol column in
        /// symbolplus format only), then the numeric-only items, the Descending and Ascending
        /// sorts, the extra symbol sorts and lock item, and last the server-sort item. A
        /// non-numeric column that is not the symbol column gets only the three sort items.
        /// </summary>
        private ContextMenuStrip BuildColumnContextMenu(ColumnInfo columnInfo) {
            ContextMenuStrip contextMenu = new ContextMenuStrip();
            // Opened is used rather than Opening so the font is set on a menu that already exists,
            // and it tracks the form's current font.
            contextMenu.Opened += new EventHandler(contextMenu_Opened);

            // add context menu items
            if (columnInfo.InternalCode == "D_Symbol" && columnInfo.Format == "symbolplus") {
                ToolStripMenuItem symbolPlusMenuItem = new ToolStripMenuItem("Symbol Plus");
                // The parent item is checked whenever any layout other than Off is active.
                symbolPlusMenuItem.Checked = _symbolPlusLayout != DataCell.SymbolPlusLayoutType.Off;

                // The submenu is empty until it first opens, because the DropDownOpening handler
                // creates the four layout items.
                symbolPlusMenuItem.DropDownOpening += SymbolPlusMenuItem_DropDownOpening;
                // Clicking the parent reuses the sub-item handlers instead of repeating their
                // logic. With the layout at LogoOnly and the submenu already built, clicking
                // performs the checked "Logo Only" item, and that handler sees it checked and
                // switches to Off. If the submenu was never opened, DropDownItems is empty, no
                // item is found and nothing changes.
                symbolPlusMenuItem.Click += (object sender, EventArgs e) => {
                    if (symbolPlusMenuItem.Checked) {
                        var selectedSubItem = symbolPlusMenuItem.DropDownItems.Cast<ToolStripMenuItem>().ToList().FirstOrDefault(item => item.Checked == true);
                        if(selectedSubItem != null) {
                            selectedSubItem.PerformClick();
                        }
                    } else if (!symbolPlusMenuItem.Checked) {
                        // When Symbol Plus is off, clicking the parent turns it on in the Normal
                        // layout, because the "Normal" item is unchecked and its handler therefore
                        // selects Normal.
                        var selectedSubItem = symbolPlusMenuItem.DropDownItems.Cast<ToolStripMenuItem>().ToList().FirstOrDefault(item => item.Text == "Normal");
                        if(selectedSubItem != null) {
                            selectedSubItem.PerformClick();
                        }
                    }
                };
                contextMenu.Items.Add(symbolPlusMenuItem);
            }

            // The help, configure, server-sort, color and stock-race items are offered only for
            // numeric columns.
            if (columnInfo.IsNumeric()) {
                TIContentMenuItem helpLinkMenuItem = new TIContentMenuItem(
                    columnInfo.InternalCode,
                    XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "TOPLIST_WINDOW"), "PHRASES"), "CONTEXT_MENUITEM_GOTO_HELP"), "TEXT", "***") + columnInfo.Description,
                    columnInfo);
                // These three items report clicks through their own OnClick delegate, which passes
                // the column along. The color and race items below use the standard Click event
                // and read ColumnInfo back from the sender.
                helpLinkMenuItem.OnClick += new TIContextMenuItemClicked(helpLinkMenuItem_OnClick);
                contextMenu.Items.Add(helpLinkMenuItem);

                TIContentMenuItem configurationMenuItem = new TIContentMenuItem(
                    columnInfo.InternalCode,
                    XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "TOPLIST_WINDOW"), "PHRASES"), "CONTEXT_MENUITEM_CONFIGURE"), "TEXT", "***") + columnInfo.Description,
                    columnInfo);
                configurationMenuItem.OnClick += new TIContextMenuItemClicked(configurationMenuItem_OnClick);
                contextMenu.Items.Add(configurationMenuItem);

                TIContentMenuItem serverSortOnMenuItem = new TIContentMenuItem(
                    columnInfo.InternalCode,
                    XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "TOPLIST_WINDOW"), "PHRASES"), "CONTEXT_MENUITEM_SERVERSORT_ON"), "TEXT", "***") + columnInfo.Description,
                    columnInfo);
                serverSortOnMenuItem.OnClick += new TIContextMenuItemClicked(serverSortOnMenuItem_OnClick);
                contextMenu.Items.Add(serverSortOnMenuItem);

                TIContentMenuItem colorColumnMenuItem = new TIContentMenuItem(
                    columnInfo.InternalCode,
                    "Custom Colors for " + columnInfo.Description,
                    columnInfo);
                colorColumnMenuItem.Click += new EventHandler(colorColumnMenuItem_Click);
                // The menu icon comes from the same cache as the color chooser's window icon, so
                // both look the same.
                colorColumnMenuItem.Image = TopListColorChooser.WindowIconCache.MenuImage;
                contextMenu.Items.Add(colorColumnMenuItem);

                ToolStripSeparator separator1 = new ToolStripSeparator();
                contextMenu.Items.Add(separator1);

                TIContentMenuItem realTimeStockRaceMenuItem = new TIContentMenuItem(
                    columnInfo.InternalCode,
                    "Launch Real-Time Stock Race for " + columnInfo.Description,
                    columnInfo);
                realTimeStockRaceMenuItem.Click += new EventHandler(realTimeStockRaceColumnMenuItem_Click);
                contextMenu.Items.Add(realTimeStockRaceMenuItem);

                ToolStripSeparator separator2 = new ToolStripSeparator();
                contextMenu.Items.Add(separator2);
            }

            // Each label is put together from localized phrases around the column description, for
            // example the SORTBY phrase, then the description, a space, and then the DESCENDING
            // phrase.
            String descendingName = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "TOPLIST_WINDOW"), "PHRASES"), "CONTEXT_MENUITEM_SORTBY"), "TEXT", "***")
                    + columnInfo.Description + " "
                    + XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "TOPLIST_WINDOW"), "PHRASES"), "DESCENDING"), "TEXT", "***");
            String ascendingName = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "TOPLIST_WINDOW"), "PHRASES"), "CONTEXT_MENUITEM_SORTBY"), "TEXT", "***")
                    + columnInfo.Description + " "
                    + XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "TOPLIST_WINDOW"), "PHRASES"), "ASCENDING"), "TEXT", "***");
            string messageServerSortShort = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "TOPLIST_WINDOW"), "PHRASES"), "CONTEXT_MENUITEM_SERVERSORT"), "TEXT", "***");

            // Collects this column's sort items by sort type. It ends up holding Descending,
            // Ascending and ServerSort.
            var menuItems = new Dictionary<TopListSortType, TIContentSortMenuItem>();
            // The dictionary is registered only the first time a menu is built for a given column
            // code. On later builds the earlier dictionary stays in _filterMenuItems, and the one
            // filled below is not stored there.
            if (!_filterMenuItems.ContainsKey(columnInfo.InternalCode)) {
                _filterMenuItems.Add(columnInfo.InternalCode, menuItems);
            }

            // Descending and Ascending share one handler, which tells them apart by the sort type
            // passed into the item's constructor.
            TIContentSortMenuItem descendingMenuItem = new TIContentSortMenuItem(
                descendingName,
                columnInfo,
                TopListSortType.Descending);
            descendingMenuItem.OnClick += new TIContextSortMenuItemClicked(sortbyMenuItem_OnClick);
            descendingMenuItem.Enabled = true;
            contextMenu.Items.Add(descendingMenuItem);
            menuItems.Add(TopListSortType.Descending, descendingMenuItem);

            TIContentSortMenuItem ascendingMenuItem = new TIContentSortMenuItem(
                ascendingName,
                columnInfo,
                TopListSortType.Ascending);
            ascendingMenuItem.OnClick += new TIContextSortMenuItemClicked(sortbyMenuItem_OnClick);
            ascendingMenuItem.Enabled = true;
            contextMenu.Items.Add(ascendingMenuItem);
            menuItems.Add(TopListSortType.Ascending, ascendingMenuItem);

            #region Conditional menu items for symbol plus column
            // The lock item below is added for the symbol column in any format. The extra price
            // and change sorts are added only in the symbolplus format, and only when the layout
            // is Normal or NoLogo.
            if (columnInfo.InternalCode == "D_Symbol") {
                if (columnInfo.Format == "symbolplus") {
                    if (_symbolPlusLayout == DataCell.SymbolPlusLayoutType.Normal || _symbolPlusLayout == DataCell.SymbolPlusLayoutType.NoLogo) {
                        // The price column is looked up first among the columns the window shows
                        // and then among the extra columns kept for Symbol Plus. If neither has
                        // it, no price sort items are added.
                        var priceColumnInfo = _metaData.Columns.FirstOrDefault(x => x.WireName == "c_Price");
                        if (priceColumnInfo == null) {
                            priceColumnInfo = _additionalSymbolPlusColumns.FirstOrDefault(x => x.WireName == "c_Price");
                        }
                        if (priceColumnInfo != null) {
                            var priceMenuItems = new Dictionary<TopListSortType, TIContentSortMenuItem>();
                            // Extra sorts are keyed as the symbol code, a pipe, and the target
                            // column's code. For example, "D_Symbol|" is followed by the price
                            // column's InternalCode. This keeps them apart from the price column's
                            // own entry under its plain code.
                            if (!_filterMenuItems.ContainsKey(columnInfo.InternalCode + "|" + priceColumnInfo.InternalCode)) {
                                _filterMenuItems.Add(columnInfo.InternalCode + "|" + priceColumnInfo.InternalCode, priceMenuItems);
                            }

                            // This item carries priceColumnInfo rather than the symbol column, so
                            // choosing it sorts the rows by price.
                            TIContentSortMenuItem priceDescendingMenuItem = new TIContentSortMenuItem(
                                "Sort by " + priceColumnInfo.Description + " Descending",
                                priceColumnInfo,
                                TopListSortType.Descending);
                            priceDescendingMenuItem.OnClick += new TIContextSortMenuItemClicked(sortbyMenuItem_OnClick);
                            priceDescendingMenuItem.Enabled = true;
                            contextMenu.Items.Add(priceDescendingMenuItem);
                            
                            priceMenuItems.Add(TopListSortType.Descending, priceDescendingMenuItem);

                            TIContentSortMenuItem priceAscendingMenuItem = new TIContentSortMenuItem(
                                "Sort by " + priceColumnInfo.Description + " Ascending",
                                priceColumnInfo,
                                TopListSortType.Ascending);
                            priceAscendingMenuItem.OnClick += new TIContextSortMenuItemClicked(sortbyMenuItem_OnClick);
                            priceAscendingMenuItem.Enabled = true;
                            contextMenu.Items.Add(priceAscendingMenuItem);
                            priceMenuItems.Add(TopListSortType.Ascending, priceAscendingMenuItem);
                        }

                        // Uses the same two-step lookup and keyed registration as the price sorts,
                        // with "($)" added to the labels.
                        var fcDollarColumnInfo = _metaData.Columns.FirstOrDefault(x => x.WireName == "c_FCD");
                        if(fcDollarColumnInfo == null) {
                            fcDollarColumnInfo = _additionalSymbolPlusColumns.FirstOrDefault(x => x.WireName == "c_FCD");
                        }
                        if (fcDollarColumnInfo != null) {
                            var fcDMenuItems = new Dictionary<TopListSortType, TIContentSortMenuItem>();
                            if (!_filterMenuItems.ContainsKey(columnInfo.InternalCode + "|" + fcDollarColumnInfo.InternalCode)) {
                                _filterMenuItems.Add(columnInfo.InternalCode + "|" + fcDollarColumnInfo.InternalCode , fcDMenuItems);
                            }

                            TIContentSortMenuItem fcDollarDescendingMenuItem = new TIContentSortMenuItem(
                                "Sort by " + fcDollarColumnInfo.Description + " ($) Descending",
                                fcDollarColumnInfo,
                                TopListSortType.Descending);
                            fcDollarDescendingMenuItem.OnClick += new TIContextSortMenuItemClicked(sortbyMenuItem_OnClick);
                            fcDollarDescendingMenuItem.Enabled = true;
                            contextMenu.Items.Add(fcDollarDescendingMenuItem);
                            
                            fcDMenuItems.Add(TopListSortType.Descending, fcDollarDescendingMenuItem);

                            TIContentSortMenuItem fcDollarAscendingMenuItem = new TIContentSortMenuItem(
                                "Sort by " + fcDollarColumnInfo.Description + " ($) Ascending",
                                fcDollarColumnInfo,
                                TopListSortType.Ascending);
                            fcDollarAscendingMenuItem.OnClick += new TIContextSortMenuItemClicked(sortbyMenuItem_OnClick);
                            fcDollarAscendingMenuItem.Enabled = true;
                            contextMenu.Items.Add(fcDollarAscendingMenuItem);

                            fcDMenuItems.Add(TopListSortType.Ascending, fcDollarAscendingMenuItem);
                        }

                        // Uses the same pattern again for the percentage change, with "(%)" in the
                        // labels.
                        var fcPercentageColumnInfo = _metaData.Columns.FirstOrDefault(x => x.WireName == "c_FCP");
                        if (fcPercentageColumnInfo == null) {
                            fcPercentageColumnInfo = _additionalSymbolPlusColumns.FirstOrDefault(x => x.WireName == "c_FCP");
                        }
                        if (fcPercentageColumnInfo != null) {
                            var fcPMenuItems = new Dictionary<TopListSortType, TIContentSortMenuItem>();
                            if (!_filterMenuItems.ContainsKey(columnInfo.InternalCode + "|" +  fcPercentageColumnInfo.InternalCode)) {
                                _filterMenuItems.Add(columnInfo.InternalCode + "|" + fcPercentageColumnInfo.InternalCode, fcPMenuItems);
                            }

                            TIContentSortMenuItem fcPercentageDescendingMenuItem = new TIContentSortMenuItem(
                                "Sort by " + fcPercentageColumnInfo.Description + " (%) Descending",
                                fcPercentageColumnInfo,
                                TopListSortType.Descending);
                            fcPercentageDescendingMenuItem.OnClick += new TIContextSortMenuItemClicked(sortbyMenuItem_OnClick);
                            fcPercentageDescendingMenuItem.Enabled = true;
                            contextMenu.Items.Add(fcPercentageDescendingMenuItem);

                            fcPMenuItems.Add(TopListSortType.Descending, fcPercentageDescendingMenuItem);

                            TIContentSortMenuItem fcPercentageAscendingMenuItem = new TIContentSortMenuItem(
                                "Sort by " + fcPercentageColumnInfo.Description + " (%) Ascending",
                                fcPercentageColumnInfo,
                                TopListSortType.Ascending);
                            fcPercentageAscendingMenuItem.OnClick += new TIContextSortMenuItemClicked(sortbyMenuItem_OnClick);
                            fcPercentageAscendingMenuItem.Enabled = true;
                            contextMenu.Items.Add(fcPercentageAscendingMenuItem);
                            fcPMenuItems.Add(TopListSortType.Ascending, fcPercentageAscendingMenuItem);
                        }
                    }
                }

                // The field is replaced every time a symbol-column menu is built, so
                // updateLockMenuEnabled acts on the most recently built lock item.
                _lockColumnMenuItem = new ToolStripMenuItem(
                XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "TOPLIST_WINDOW"), "PHRASES"), "LOCK_COLUMN"), "TEXT", "***"));

                _lockColumnMenuItem.Click += new EventHandler(columnLockMenuItem_OnClick);
                // The check mark is restored from _columnLocked because the item is created fresh
                // each time.
                if (_columnLocked) {
                    _lockColumnMenuItem.Checked = true;
                }

                contextMenu.Items.Add(_lockColumnMenuItem);
            }
            #endregion
            // This item is added last for every column. It hands sorting back to the server and is
            // stored under ServerSort.
            TIContentSortMenuItem serverSortMenuitem = new TIContentSortMenuItem(
                messageServerSortShort,
                columnInfo,
                TopListSortType.ServerSort);
            serverSortMenuitem.OnClick += new TIContextSortMenuItemClicked(sortbyMenuItem_OnClick);
            serverSortMenuitem.Enabled = true;
            contextMenu.Items.Add(serverSortMenuitem);
            
            menuItems.Add(TopListSortType.ServerSort, serverSortMenuitem);

            return contextMenu;
        }

        /// <summary>
        /// Rebuilds the four layout items on every opening, so the check marks always match
        /// _symbolPlusLayout at that moment. When the layout is Off, or any other value, no item is
        /// checked.
        /// </summary>
        private void SymbolPlusMenuItem_DropDownOpening(object sender, EventArgs e) {
            ToolStripMenuItem item = sender as ToolStripMenuItem;
            if(item != null) {
                item.DropDownItems.Clear();

                var normalItem = new ToolStripMenuItem("Normal");
                // Clicking the active layout turns Symbol Plus off, and clicking any other layout
                // switches to it. For example, with Normal active, clicking "Normal" sets Off,
                // while clicking "No Logo" sets NoLogo. The grid is updated before the field
                // changes.
                normalItem.Click += (object a, EventArgs b) => {
                    if (!normalItem.Checked) {
                        DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, DataCell.SymbolPlusLayoutType.Normal);
                        _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Normal;
                    } else {
                        DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, DataCell.SymbolPlusLayoutType.Off);
                        _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Off;
                    }
                    // Every handler sets _adjustSymbolPlus and then redraws the columns and
                    // reapplies colors, so the new layout shows at once.
                    _adjustSymbolPlus = true;
                    RedrawColumns();
                    UpdateColors();
                };

                var logoOnlyItem = new ToolStripMenuItem("Logo Only");
                logoOnlyItem.Click += (object a, EventArgs b) => {
                    if (!logoOnlyItem.Checked) {
                        DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, DataCell.SymbolPlusLayoutType.LogoOnly);
                        _symbolPlusLayout = DataCell.SymbolPlusLayoutType.LogoOnly;
                    } else {
                        DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, DataCell.SymbolPlusLayoutType.Off);
                        _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Off;
                    }
                    _adjustSymbolPlus = true;
                    RedrawColumns();
                    UpdateColors();
                };

                var noLogoItem = new ToolStripMenuItem("No Logo");
                noLogoItem.Click += (object a, EventArgs b) => {
                    if (!noLogoItem.Checked) {
                        DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, DataCell.SymbolPlusLayoutType.NoLogo);
                        _symbolPlusLayout = DataCell.SymbolPlusLayoutType.NoLogo;
                    } else {
                        DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, DataCell.SymbolPlusLayoutType.Off);
                        _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Off;
                    }
                    _adjustSymbolPlus = true;
                    RedrawColumns();
                    UpdateColors();
                };

                var symbolLogoItem = new ToolStripMenuItem("Symbol/Logo");
                symbolLogoItem.Click += (object a, EventArgs b) => {
                    if (!symbolLogoItem.Checked) {
                        DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, DataCell.SymbolPlusLayoutType.SymbolLogo);
                        _symbolPlusLayout = DataCell.SymbolPlusLayoutType.SymbolLogo;
                    } else {
                        DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, DataCell.SymbolPlusLayoutType.Off);
                        _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Off;
                    }
                    _adjustSymbolPlus = true;
                    RedrawColumns();
                    UpdateColors();
                };

                if (_symbolPlusLayout == DataCell.SymbolPlusLayoutType.Normal) {
                    normalItem.Checked = true;
                } else if (_symbolPlusLayout == DataCell.SymbolPlusLayoutType.LogoOnly) {
                    logoOnlyItem.Checked = true;
                } else if (_symbolPlusLayout == DataCell.SymbolPlusLayoutType.NoLogo) {
                    noLogoItem.Checked = true;
                } else if (_symbolPlusLayout == DataCell.SymbolPlusLayoutType.SymbolLogo) {
                    symbolLogoItem.Checked = true;
                }
                item.DropDownItems.Add(normalItem);
                item.DropDownItems.Add(logoOnlyItem);
                item.DropDownItems.Add(noLogoItem);
                item.DropDownItems.Add(symbolLogoItem);
            }
        }

        /// <summary>
        /// Opens a modal color dialog limited to this column. It is seeded with the column's saved
        /// gradient, or a new GradientInfo if none is saved.
        /// </summary>
        private void colorColumnMenuItem_Click(object sender, EventArgs e) {
            var menuItem = sender as TIContentMenuItem;
            if (menuItem != null) {
                var columnInfo = menuItem.ColumnInfo;
                var colorChooser = new GradientColorChooser();

                var gradientInfo = new GradientInfo();
                if (_columnColors.ContainsKey(columnInfo.InternalCode)) {
                    gradientInfo = _columnColors[columnInfo.InternalCode];
                }

                colorChooser.GradientInfo = gradientInfo;

                // The chooser is created per click and disposed after it closes. The gradient
                // editor is passed in so that its GradientInfo can be read back after OK.
                var fullColorChooser = new TopListColorChooser(_connectionMaster, false);
                
                fullColorChooser.LimitToColumn(columnInfo);
                fullColorChooser.GradientColorChooser = colorChooser;
                fullColorChooser.ShowDialog();
                // Any result other than OK discards the edits and leaves _columnColors and the
                // column unchanged.
                if (fullColorChooser.DialogResult == System.Windows.Forms.DialogResult.OK) {
                    if (_columnColors.ContainsKey(columnInfo.InternalCode)) {
                        _columnColors[columnInfo.InternalCode] = colorChooser.GradientInfo;
                    } else {
                        _columnColors.Add(columnInfo.InternalCode, colorChooser.GradientInfo);
                    }

                    // The gradient is saved in both places: in _columnColors by column code, and
                    // on the ColumnInfo itself, which UpdateColors can then use.
                    columnInfo.GradientInfo = colorChooser.GradientInfo;
                    UpdateColors();
                    dataGridView1.Invalidate();// most cells don't properly repaint after updating their gradient without this
                }
                fullColorChooser.Dispose();
            }
        }

        /// <summary>
        /// Opens a stock race that ranks by DeltaValue over the clicked column. It also passes the
        /// current sort column's wire name, or an empty string when no sort column is selected.
        /// </summary>
        private void realTimeStockRaceColumnMenuItem_Click(object sender, EventArgs e) {
            var menuItem = sender as TIContentMenuItem;
            if (menuItem != null) {
                var columnInfo = menuItem.ColumnInfo;
                GuiEnvironment.OpenRealTimeStockRace(true, false, false, _config, TopListSortType.DeltaValue, _selectedSortColumnInfo != null ? _selectedSortColumnInfo.WireName : "", columnInfo.WireName, this);
            }
        }

        private void contextMenu_Opened(object sender, EventArgs e) {
            ((ContextMenuStrip)sender).Font = this.Font;
        }

        /// <summary>
        /// Shared by every sort item. It stores the requested sort type first, so a type other than
        /// the three handled here still reaches DoSorting with the column and the local-sort flag
        /// left unchanged.
        /// </summary>
        private void sortbyMenuItem_OnClick(TIContentMenuItem menuItem, string internalCode, ColumnInfo columnInfo, TopListSortType sortType) {
            _localSortType = sortType;
            if (sortType == TopListSortType.Descending) {
                // Each branch logs a different use case name, and apart from that the Descending
                // and Ascending branches do the same thing.
                GuiEnvironment.RecordUseCase("TopList.ColumnHeader.RightClick.Descending", this._sendManager);
                _localSortEnabled = true;
                _selectedSortColumnInfo = columnInfo;
                menuItem.Checked = true;
            } else if(sortType == TopListSortType.Ascending) {
                GuiEnvironment.RecordUseCase("TopList.ColumnHeader.RightClick.Ascending", this._sendManager);
                _localSortEnabled = true;
                _selectedSortColumnInfo = columnInfo;
                menuItem.Checked = true;
            } else if (sortType == TopListSortType.ServerSort) {
                GuiEnvironment.RecordUseCase("TopList.ColumnHeader.RightClick.UseServerSort", this._sendManager);
                // Server sort turns local sorting off, but it still records the clicked column,
                // which DoSorting may later replace with the server's sort field.
                _localSortEnabled = false;
                _selectedSortColumnInfo = columnInfo;
                menuItem.Checked = true;
            }
            DoSorting();
        }

        /// <summary>
        /// Toggles freezing of the symbol column. Nothing happens if the symbol column is not in
        /// the first display position.
        /// </summary>
        private void columnLockMenuItem_OnClick(object sender, EventArgs e) {
            GuiEnvironment.RecordUseCase("TopList.ColumnHeader.RightClick.LockColumn", this._sendManager);
            var menuItem = (ToolStripMenuItem)sender;
            var symbolPosition = getSymbolGridPosition();
            if (symbolPosition != -1) {
                // The frozen state of the grid column, not _columnLocked, decides the direction of
                // the toggle. The field and the check mark follow whatever the grid column's state
                // becomes.
                if (!dataGridView1.Columns[symbolPosition].Frozen) {
                    dataGridView1.Columns[symbolPosition].Frozen = true;
                    menuItem.Checked = true;
                    _columnLocked = true;
                } else {
                    dataGridView1.Columns[symbolPosition].Frozen = false;
                    menuItem.Checked = false;
                    _columnLocked = false;
                }
            }
        }

        #region Column Lock and Sorting Logic

        /// <summary>
        /// Stores the flag even when no lock item has been built yet.
        /// </summary>
        private void updateLockMenuEnabled(bool enabled) {
            if(_lockColumnMenuItem != null) {
                _lockColumnMenuItem.Enabled = enabled;
            }
            _lockMenuItemEnabled = enabled;
        }

        /// <summary>
        /// Every column move checks again whether the symbol column is still first. Moving any
        /// column in front of it disables the lock item, and moving it back enables the item again.
        /// </summary>
        private void dataGridView1_ColumnDisplayIndexChanged(object sender, DataGridViewColumnEventArgs e) {
            // Disable menu item if user moves symbol column
            var symbolPosition = getSymbolGridPosition();
            if(symbolPosition == -1) {
                updateLockMenuEnabled(false);
            } else {
                updateLockMenuEnabled(true);
            }
        }

        /// <summary>
        /// Returns the index in the Columns collection of the symbol column, but only when it is
        /// displayed first. Otherwise it returns -1. For example, if the symbol column is
        /// Columns[3] with DisplayIndex 0, the result is 3.
        /// </summary>
        private int getSymbolGridPosition() {
            for (int i = 0; i < dataGridView1.Columns.Count; i++) {
                Column column = (Column)dataGridView1.Columns[i];
                // Every grid column is cast to the form's Column type so that its ColumnInfo code
                // can be read.
                if (dataGridView1.Columns[i].DisplayIndex == 0 && column.ColumnInfo.InternalCode == "D_Symbol") {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Re-sorts the rows currently shown instead of requesting new data. It copies the bound
        /// list, empties it, cancels any stored tokens, and rebinds the rows sorted by
        /// _selectedSortColumnInfo and _localSortType.
        /// </summary>
        private void DoSorting() {
            dataGridView1.SuspendLayout();
            // The copy has to be taken before Clear, because the sort input would otherwise be
            // empty.
            List<RowData> oldData = _boundList.ToList();
            _boundList.Clear();
            ClearTokenList();
            UpdateBoundList(SortRows(oldData, _selectedSortColumnInfo, _localSortType, false));
            // Rebinding rows can reset the cells, so the Symbol Plus layout is applied again when
            // the saved setting for the symbol column uses the symbolplus format.
            if(GlobalDataSettings.GetDataGridColumnSetting(FORM_TYPE, "D_Symbol").Format == "symbolplus") {
                DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, _symbolPlusLayout);
            }
            FixSortMenuItems();

            // For a known bug, see:
            //    https://stackoverflow.com/questions/7180143/datagridview-selecting-2-rows-when-sorting-manually-updating-rows
            dataGridView1.ClearSelection();
            dataGridView1.ResumeLayout();
            // Surfers are notified after layout resumes, so they see the new row order.
            NotifySurfers();

            // For a server sort, the selected column is mapped to the grid column whose code
            // matches _serverSortField. If no shown column matches, the clicked column is kept.
            if(_localSortType == TopListSortType.ServerSort) {
                var serverSortColumnInfo = dataGridView1.Columns.Cast<Column>().Select(column => column.ColumnInfo).FirstOrDefault(columnInfo => columnInfo.InternalCode == _serverSortField);
                if(serverSortColumnInfo != null) {
                    _selectedSortColumnInfo = serverSortColumnInfo;
                }
            }

            // The column combo box is refreshed last, so it shows the final selected column, sort
            // type and server field.
            cbmColumns.UpdateSelectedOrderingColumn(_selectedSortColumnInfo, _localSortType, _serverSortField);
        }
        /// <summary>
        /// Calls Cancel on each stored token and then empties the list. DoSorting runs this after
        /// clearing the rows and before rebinding them.
        /// </summary>
        private void ClearTokenList() {
            foreach (var token in _tokenStoreList) {
                token.Cancel();
            }
            _tokenStoreList.Clear();
        }
        /// <summary>
        /// Sets the pressed look of a column's header cell. It does nothing when no metadata has
        /// been loaded yet.
        /// </summary>
        private void FixCellHeader(string sortableCode, TopListSortType sortType) {
            if (_metaData == null) {
                return;
            }
            // The header ends up pressed for every sort type except ServerSort, and not pressed
            // for ServerSort.
            bool sortedByServer = false;
            if (sortType != TopListSortType.ServerSort) {
                sortedByServer = true;
            }
            // Single requires exactly one metadata column with this code and exactly one grid
            // column bound to it. It throws if there is none or more than one.
            ColumnInfo sortableColumnInfo = _metaData.Columns.Single(x => x.InternalCode == sortableCode);
            System.Windows.Forms.DataGridViewColumn col = dataGridView1.Columns.Cast<Column>().Single(
            x => x.ColumnInfo == sortableColumnInfo);
            Depressible header = col.HeaderCell as Depressible;
            // The header is repainted only when its pressed state actually changes, and headers
            // that are not Depressible are left alone.
            if (header != null && header.Pressed != sortedByServer) {
                header.Pressed = sortedByServer;
                dataGridView1.InvalidateCell(col.HeaderCell);
            }
        }
        #endregion
    }
}
