/*
 * Provides a drop-down menu that works in one of two modes, strategies or columns, which the
 * IsStrategies and IsColumns setters keep opposite. In strategy mode, loadTheCombo asks a
 * ConfigurationWindowManager to fetch configuration from the server, and OnLoaded, moved onto the
 * UI thread, builds nested menu items from the strategy tree. In column mode, LoadColumns builds
 * one item for each supplied column that also appears in the top list form's first grid, and
 * UpdateSelectedOrderingColumn marks the current sort. Clicking an item either applies a
 * strategy's config string to the owning form or asks the top list form to sort by a column. close
 * clears the items and abandons the manager.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using MenuItem = System.Windows.Controls.MenuItem;
using System.Linq;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Interaction logic for ComboMenu.xaml
    /// </summary>
    public partial class ComboMenu : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Created with the control; close abandons it and sets it to null, after which OnLoaded
        /// skips its strategy branch.
        /// </summary>
        private ConfigurationWindowManager _configWindowManager = new ConfigurationWindowManager();
        /// <summary>
        /// Strategy mode is the default, and _isColumns starts false to match.
        /// </summary>
        private bool _isStrategies = true;
        private ConfigurationType _configurationType;
        private IConnectionMaster _connectionMaster;
        /// <summary>
        /// The owning form, cast to TopListForm or AlertForm depending on mode and configuration
        /// type; close clears it.
        /// </summary>
        private object _form;
        private string _config;
        private bool _isColumns = false;

        /// <summary>
        /// Setting either mode property sets the other to its opposite, so exactly one mode is
        /// active after any assignment.
        /// </summary>
        public bool IsStrategies { 
            get { return _isStrategies; } 
            set
            {
                _isStrategies = value;
                _isColumns = !value;
            }
        }

        public bool IsColumns
        {
            get { return _isColumns; }
            set
            {
                _isColumns = value;
                _isStrategies = !value;
            }
        }


        public ComboMenu()
        {
            InitializeComponent();
            // A NaN width lets WPF size the control to its content instead of to a fixed width.
            Width = double.NaN;
            // Once the control is hosted, rendering of its whole window is switched to software;
            // when there is no HwndSource, nothing changes.
            this.Loaded += delegate
            {
                var source = PresentationSource.FromVisual(this) as HwndSource;

                if (source != null)
                {
                    source.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
                }
            };
        }

        /// <summary>
        /// Stores the context that OnLoaded and menuItem_Click need later, then starts the server
        /// load, which reports back through OnLoaded, possibly on another thread.
        /// </summary>
        public void loadTheCombo(ConfigurationType configurationType, IConnectionMaster connectionMaster, string config, object form)
        {
            _configurationType = configurationType;
            _connectionMaster = connectionMaster;
            _config = config;
            _form = form;
            _configWindowManager.LoadFromServer(_connectionMaster, _configurationType, new ConfigurationWindowManager.OnLoaded(OnLoaded), _config);
        }

        /// <summary>
        /// Converts the point size to WPF units and applies the same font to the label and the
        /// menu, e.g. 9 points becomes 9 * 96 / 72 = 12.
        /// </summary>
        public void selectTheFont(string fontFamilyName, float sizeInPoints)
        {
            var sizeInPixels = sizeInPoints;
            var sizeInPointsD = (double)sizeInPixels;
            var pointsToPixelsSize = PointsToPixels(sizeInPointsD);
            var fontFamily = new FontFamily(fontFamilyName);

            lblCurrentSelection.FontFamily = fontFamily;
            lblCurrentSelection.FontSize = pointsToPixelsSize;

            menuTop.FontFamily = fontFamily;
            menuTop.FontSize = pointsToPixelsSize;
        }

        public void setTheHeader(string header)
        {
            lblCurrentSelection.Content = header;
        }

        /// <summary>
        /// ActualHeight is 0 until layout has run, so this is only meaningful after the control has
        /// been measured.
        /// </summary>
        public double getActualHeight()
        {
            return topMenuItem.ActualHeight;
        }

        /// <summary>
        /// Rebuilds the item list only in column mode; in strategy mode the call does nothing. The
        /// optional field names the column the server currently sorts by.
        /// </summary>
        public void LoadColumns(List<ColumnInfo> columns, string _serverSortFiedl = "")
        {
            if (_isColumns)
            {
                topMenuItem.Items.Clear();

                foreach (System.Windows.Controls.MenuItem item in GetColumnItems(columns, _serverSortFiedl))
                {
                    topMenuItem.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// WPF units are 1/96 inch and points are 1/72 inch, so 72 points map to 96 units.
        /// </summary>
        private double PointsToPixels(double points)
        {
            return points * 96.0 / 72.0;
        }

        /// <summary>
        /// The Base Window Manager loaded the base strategy
        /// </summary>
        /// <param name="configurationWindowManager">The manager in question</param>
        private void OnLoaded(ConfigurationWindowManager configurationWindowManager)
        {
            // The load callback may arrive on a worker thread, so the call is re-posted to the
            // dispatcher and the method runs again on the UI thread.
            if (!CheckAccess())
            {
                // This is not our thread.  Make the thread that is calling this so that we can hand off the GUI to the right
                // thread.
                Dispatcher.BeginInvoke(new System.Action(() => { OnLoaded(configurationWindowManager); }));
                return;
            }

            // Only a folder root is expanded, and its children are appended to the existing items
            // without clearing them first.
            if (_configWindowManager != null && _configWindowManager.StrategyTree != null && _isStrategies == true)
            {
                var tree = _configWindowManager.StrategyTree;
                if (tree.IsFolder())
                {
                    foreach (var item in getMenuItems(tree))
                    {
                        topMenuItem.Items.Add(item);
                    }
                }
            }
        }
        /// <summary>
        /// Menu text for a column: the description alone when units are null or empty, otherwise
        /// e.g. "Change" with units "%" gives "Change (%)".
        /// </summary>
        private string GetItemNameToAdd(ColumnInfo column)
        {
            if (column.Units == null || column.Units == "")
            {
                return column.Description;
            }
            else
            {
                return column.Description + ' ' + "(" + column.Units + ")";
            }
        }

        /// <summary>
        /// The label's Tag holds the menu text of the sorted column. It is reset to "Server Sort"
        /// when that text matches none of the supplied columns. Each item stores its grid column in
        /// Tag so a click can sort by it.
        /// </summary>
        private List<System.Windows.Controls.MenuItem> GetColumnItems(List<ColumnInfo> columns, string _serverSortField = "")
        {
            List<System.Windows.Controls.MenuItem> menuItems = new List<System.Windows.Controls.MenuItem>();

            if (lblCurrentSelection.Tag == null || columns.Any(element => GetItemNameToAdd(element) == lblCurrentSelection.Tag.ToString()) == false)
            {
                lblCurrentSelection.Content = "Server Sort";
                lblCurrentSelection.Tag = null;
            }

            // When _form is null, the null-conditional chain below yields null for every column,
            // so no items are built.
            var _topListform = (TopListForm)_form;

            foreach (var column in columns)
            {
                var menuItem = new System.Windows.Controls.MenuItem();
                var offListColumn = _topListform?.DataGrids[0]?.Columns?.Cast<Column>().FirstOrDefault(columnItem => columnItem.ColumnInfo.InternalCode == column.InternalCode);

                if (offListColumn != null)
                {
                    // The server sort column updates the label only when no still-valid selection
                    // is recorded, so a label for a chosen sort is kept.
                    if (column.InternalCode == _serverSortField)
                    {
                        if (lblCurrentSelection.Tag == null || columns.Any(element => GetItemNameToAdd(element) == lblCurrentSelection.Tag.ToString()) == false)
                        {
                            lblCurrentSelection.Content = "Sorting by " + column.Description + " (Server Sort)";
                            lblCurrentSelection.Tag = GetItemNameToAdd(column);
                        }
                    }

                    menuItem.Tag = offListColumn;
                    menuItem.Header = GetItemNameToAdd(column);
                    menuItem.Click += menuItem_Click;
                    menuItems.Add(menuItem);
                }
            }

            return menuItems;
        }

        /// <summary>
        /// Items are labelled by node name first. If two or more items all share one header, a
        /// second pass uses strategy descriptions, and that version is kept only if its headers
        /// differ. E.g. two strategies both named "Gappers" with descriptions "Up" and "Down"
        /// become "   Up" and "   Down".
        /// </summary>
        private List<System.Windows.Controls.MenuItem> getMenuItems(StrategyNode folder)
        {
            var result = getMenuItems(folder, false);
            if (!itemsAreIdentical(result))
                return result;

            var secondTry = getMenuItems(folder, true);
            if (itemsAreIdentical(secondTry))
                return result;
            return secondTry;
        }

        private List<System.Windows.Controls.MenuItem> getMenuItems(StrategyNode folder, bool useDescription)
        {
            List<System.Windows.Controls.MenuItem> menuItems = new List<System.Windows.Controls.MenuItem>();

            foreach (var child in folder.Children)
            {
                var strategy = child.PrepairedStrategy;
                if (strategy != null)
                {
                    // Skips strategies whose icon is "!" or empty, and the "Current Settings"
                    // entry, which instead sets the label to its window name.
                    if (strategy.Icon == "!" || strategy.Icon == "" || strategy.Name == "Current Settings")
                    {
                        if (strategy.Name == "Current Settings")
                        {
                            lblCurrentSelection.Content = strategy.WindowName;
                        } 
                        continue;
                    }
                }

                System.Windows.Controls.MenuItem menuItem = getMenuItem(child, useDescription);
                menuItems.Add(menuItem);
            }
            return menuItems;
        }

        private System.Windows.Controls.MenuItem getMenuItem(StrategyNode node, bool useDescription)
        {
            if (node.IsFolder())
            {
                // Folder headers get the same three-space indent as leaf items, and their children
                // go through the name-or-description choice on their own.
                var item = new System.Windows.Controls.MenuItem { Header = "   " + node.Name };
                foreach (var child in getMenuItems(node))
                {
                    item.Items.Add(child);
                }

                return item;
            }
            else {
                System.Windows.Controls.MenuItem item = new System.Windows.Controls.MenuItem();

                PrepairedStrategy strategy = node.PrepairedStrategy;
                // The description is used only when the second pass asks for it and it is not
                // null; otherwise the node name is used.
                if(useDescription && strategy.Description != null) {
                    item.Header = "   " + strategy.Description;
                } else {
                    item.Header = "   " + node.Name;
                }
                // menuItem_Click reads the strategy back from Tag.
                item.Tag = strategy;
                item.Click += menuItem_Click;

                return item;
            }

        }

        /// <summary>
        /// Returns true only for at least two items whose headers are all equal as strings; zero or
        /// one item counts as not identical, so a single item is never relabelled.
        /// </summary>
        private bool itemsAreIdentical(List<System.Windows.Controls.MenuItem> inputs)
        {
            if (inputs.Count <= 1)
                return false;
            String current = null;
            foreach(var input in inputs) {
                if (current == null)
                    current = input.Header.ToString();
                else if (!current.Equals(input.Header.ToString()))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Resets every item to normal weight and plain text, updates the label, then bolds the
        /// sorted column's item and adds "˅" for descending, "˄" for ascending or "*" for server
        /// sort. Does nothing for a null column or in strategy mode.
        /// </summary>
        public void UpdateSelectedOrderingColumn(ColumnInfo column, TopListSortType sortType, string serverSortField = "")
        {
            if (column != null && _isColumns == true)
            {
                foreach (System.Windows.Controls.MenuItem rootMenuItem in topMenuItem.Items)
                {
                    rootMenuItem.FontWeight = FontWeights.Normal;

                    if (rootMenuItem.Tag != null)
                    {
                        rootMenuItem.Header = GetItemNameToAdd(((Column)rootMenuItem.Tag).ColumnInfo);
                    } 
                }

                if (sortType == TopListSortType.ServerSort)
                {
                    // Under server sort the label names the column only when it is the server's
                    // sort field; otherwise it falls back to "Server Sort" with no recorded
                    // column.
                    if(column.InternalCode == serverSortField)
                    {
                        lblCurrentSelection.Content = "Sorting by " + GetItemNameToAdd(column) + " (Server Sort)";
                        lblCurrentSelection.Tag = GetItemNameToAdd(column);
                    } else
                    {
                        lblCurrentSelection.Content = "Server Sort";
                        lblCurrentSelection.Tag = null;
                    }
                }
                else
                {
                    // Any sort type other than descending and server sort is labelled ascending.
                    var sortDir = sortType == TopListSortType.Descending ? "Descending" : "Ascending";
                    lblCurrentSelection.Content = "Sorting by " + GetItemNameToAdd(column) + ' ' + sortDir;
                    lblCurrentSelection.Tag = GetItemNameToAdd(column);
                }

                foreach (System.Windows.Controls.MenuItem item in topMenuItem.Items)
                {
                    // The null-conditional keeps an item without a Tag from matching; only the
                    // first match is marked, then the method returns.
                    if (((Column)item.Tag)?.ColumnInfo.InternalCode == column.InternalCode)
                    {
                        item.FontWeight = FontWeights.Bold;

                        switch (sortType)
                        {
                            case TopListSortType.Descending:
                                item.Header = GetItemNameToAdd(column) + " ˅";
                                break;
                            case TopListSortType.Ascending:
                                item.Header = GetItemNameToAdd(column) + " ˄";
                                break;
                            case TopListSortType.ServerSort:
                                item.Header = GetItemNameToAdd(column) + " *";
                                break;
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// e.Source is the item that raised Click, and its Tag carries either a strategy or a grid
        /// column depending on the mode.
        /// </summary>
        private void menuItem_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = (System.Windows.Controls.MenuItem)e.Source;
            try
            {
                if (_isStrategies)
                {
                    // The strategy's config string goes to the form as a top list or alert
                    // configuration, depending on the configuration type given to loadTheCombo.
                    var strategy = (PrepairedStrategy)menuItem.Tag;

                    lblCurrentSelection.Content = strategy.Name;

                    if (_configurationType == ConfigurationType.TopList)
                    {
                        /* it will already have been mapped to an appropriate back-endconfig */
                        var topList = (TopListStrategy)strategy;
                        ((TopListForm)_form).SetConfiguration(topList.MakeConfigString());
                    }
                    else
                    {
                        var topList = (AlertStrategy)strategy;
                        ((AlertForm)_form).SetConfiguration(topList.MakeConfigString());
                    }
                } else if(_isColumns)
                {
                    // Items built by GetColumnItems always carry a Tag, so a click on one of them
                    // always sorts.
                    if (lblCurrentSelection.Content.ToString() != "Server Sort" || menuItem.Tag != null)
                    {
                        ((TopListForm)_form)?.SortRows((Column)menuItem.Tag);
                    }
                }
                
            }
            catch (Exception ex)
            {
                // Any exception from the casts or from the form calls is caught and discarded, so
                // it never leaves the click handler.
                ex.ToString();
            }
        }

        /// <summary>
        /// Clears the menu, abandons the manager and drops references; a later OnLoaded then skips
        /// its strategy branch because the manager field is null.
        /// </summary>
        public void close()
        {
            topMenuItem.Items.Clear();
            if (_configWindowManager != null)
            {
                _configWindowManager.Abandon();
                _configWindowManager = null;
            }
            _form = null;
        }
    }
}
