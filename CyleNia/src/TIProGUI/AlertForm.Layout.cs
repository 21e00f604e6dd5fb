/*
 * Localizes the alert window's context menu and keeps its title in step with whichever data source
 * is active. It also writes the window's state to a layout XML node and reads it back.
 * RegisterLayout adds a restore rule that rebuilds a config string from the saved XML, builds a
 * form on the saved connection and hands the node to Restore. Restore applies that config first,
 * then the base position, then menu and setting state, sort state, column colors and row data
 * extensions. ClearOldData stops the history, initial-history and streaming sources and detaches
 * their handlers before the GUI is refreshed. Two helpers splice extra show fields into the config
 * and take them out again, so SaveLayout never stores them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using CyleNia.TIProGUI.OddsMaker;
using System.Text;
using CyleNia.XML;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using System.Xml;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Summary description for AlertForm.
    /// </summary>
    public partial class AlertForm : System.Windows.Forms.Form, ISaveLayout, ICultureListener, IFont, IGrid,IRowSelect,IDemoMode,ICanConfigure,
        IChildable , IContextMenuStrip , ISnapToGrid, ISupportLimitedMode, IAccountStatusChanged, IClearData, 
        OddsMaker.IHoldOddsMakerConfig, ICanRefreshNow, IHaveGrids, ISymbolLinkingChannel, IHandlesStrategies
    {

        #region crud
        /// <summary>
        /// Reloads each menu item's text from _phrases for the current culture, with "***" shown
        /// for any phrase that is missing. RefreshColumns and Invalidate then let the grid pick up
        /// the new culture. HideMenuItems runs last, so it sees the items after their new text is
        /// set.
        /// </summary>
        public void CultureChanged()
        {
            configureToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CONFIGURE"), "TEXT", "***");

            clearToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CLEAR"), "TEXT", "***");

            collaborateToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "COLLABORATE"), "TEXT", "***");

            historyToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "HISTORY"), "TEXT", "***");

            duplicateToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "DUPLICATE"), "TEXT", "***");

            propertiesToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "PROPERTIES"), "TEXT", "***");

            actionsToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "ACTIONS"), "TEXT", "***");

            saveAsToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_AS"), "TEXT", "***");

            saveAsDefaultToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_AS_DEFAULT"), "TEXT", "***");

            selectColorsToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SELECT_COLORS"), "TEXT", "***");
            // This item also gets an image, the color picker's cached menu image, which is set
            // again on each culture change.
            selectColorsToolStripMenuItem.Image = (Image)(AlertColorPicker.WindowIconCache.MenuImage);

            runOddsMakerToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "RUN_ODDSMAKER"), "TEXT", "***");

            graphicalIndicatorToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "GRAPHIAL_INDICATOR"), "TEXT", "***");

            speedToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SPEED"), "TEXT", "***");

            slowestToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SLOWEST"), "TEXT", "***");

            slowToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SLOW"), "TEXT", "***");

            normalToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "NORMAL"), "TEXT", "***");

            fastToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "FAST"), "TEXT", "***");

            fasterToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "FASTER"), "TEXT", "***");

            fastestToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "FASTEST"), "TEXT", "***");

            // The "live" item takes its text from the REAL_TIME phrase, not a LIVE key.
            liveToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "REAL_TIME"), "TEXT", "***");

            moreToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "MORE"), "TEXT", "***");

            todayToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "TODAY"), "TEXT", "***");

            yesterdayToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "YESTERDAY"), "TEXT", "***");

            timeFrameToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "TIME_FRAME"), "TEXT", "***");

            allToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "ALL"), "TEXT", "***");

            saveContentsToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_CONTENTS"), "TEXT", "***");

            viewModeToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "VIEW_MODE"), "TEXT", "***");

            groupSortByToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "GROUP_SORT_BY"), "TEXT", "***");

            newestFirstToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "NEWEST_FIRST"), "TEXT", "***");

            dontRepeatForToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "NO_REPEAT"), "TEXT", "***");

            loadFromCloudStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "LOAD_FROM_CLOUD"), "TEXT", "***");

            saveToCloudStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_TO_CLOUD"), "TEXT", "***");

            smallBordersToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SMALL_BORDERS"), "TEXT", "***");

            showStrategiesToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_STRATEGIES"), "TEXT", "***");

            pinnedToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "PINNED"), "TEXT", "***");

            // Column text may depend on culture, so the columns are rebuilt and the grid is
            // repainted after the menu texts change.
            RefreshColumns();
            dataGridView1.Invalidate();

            GuiEnvironment.HideMenuItems(contextMenuStrip1.Items);
        }

        #region private void _boundList_ListChanged(object sender, ListChangedEventArgs e)
        /// <summary>
        /// When a row leaves the bound list and grouping/sorting is off, every selection is cleared
        /// and the first visible row is selected. An empty grid makes
        /// FirstDisplayedScrollingRowIndex -1, so the indexer throws; the empty catch absorbs that
        /// and any other failure, leaving nothing selected.
        /// </summary>
        private void _boundList_ListChanged(object sender, ListChangedEventArgs e)
        {
            if (e.ListChangedType == ListChangedType.ItemDeleted && !_sortingEnabled)
            {                
                try
                {
                    foreach (object o in this.dataGridView1.SelectedRows)
                    {
                        DataGridViewRow row = (DataGridViewRow)o;
                        row.Selected = false;
                    }
                    dataGridView1.Rows[dataGridView1.FirstDisplayedScrollingRowIndex].Selected = true;
                }
                catch { }
            }
        }
        #endregion private void _boundList_ListChanged(object sender, ListChangedEventArgs e)

        #region private void UpdateGuiFromState()

        /// <summary>
        /// A null _history means the window is live, so "live" is checked and the clear item's Tag
        /// becomes "true". "More" is enabled only when a history request reports MoreAvailable.
        /// </summary>
        private void UpdateGuiFromState()
        {
            liveToolStripMenuItem.Checked = null == _history;
            // ToLower turns the Boolean text into "true" or "false" rather than "True" or "False".
            clearToolStripMenuItem.Tag = (null == _history).ToString().ToLower();
            moreToolStripMenuItem.Enabled = (null != _history) && (_history.HistoryDisposition == HistoryDisposition.MoreAvailable);
            UpdateWindowName();
        }

        #endregion private void UpdateGuiFromState()

        #region private void UpdateWindowName()

        /// <summary>
        /// Sets the title from the active source, checked in order: history first, then streaming
        /// alerts, then the plain ALERTS phrase. _shortWindowName holds the title without history
        /// status suffixes. Listeners are told only when the text actually changes.
        /// </summary>
        private void UpdateWindowName()
        {
            var oldName = this.Text;
            if (_history != null)
            {
                // With phrase texts H, L and a history name "Gappers" in the Working state, the
                // title becomes "H:  Gappers  L".
                String newName = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "HISTORY"), "TEXT", "***");
                string titleData = _history.WindowName ?? "";
                if (titleData != "")
                {
                    newName += ":  ";
                    newName += titleData;
                    // _shortWindowName is updated here only when the history has a non-empty name;
                    // otherwise it keeps its previous value.
                    _shortWindowName = titleData;
                }
                switch (_history.HistoryDisposition)
                {
                    case HistoryDisposition.Working:
                        newName += "  " + XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "LOADING"), "TEXT", "***");
                        break;
                    case HistoryDisposition.MoreAvailable:
                        newName += "  " + XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "MORE_AVAILABLE"), "TEXT", "***");
                        break;
                    default:
                        break;
                }
                this.Text = newName;
            }
            else if (_streamingAlerts != null)
            {
                // A null streaming name gives an empty title, while an empty-string name gives the
                // generic ALERTS phrase.
                if (_streamingAlerts.WindowName == null)
                {
                    this.Text = "";
                }
                else if (_streamingAlerts.WindowName == "")
                {
                    this.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "ALERTS"), "TEXT", "***");
                }
                else
                {
                    // Demo logins append the shared disclaimer to the title and disable saving to
                    // the cloud; other logins turn that item back on. _oddsMakerName gets the bare
                    // window name in both cases, without the disclaimer.
                    if (_connectionMaster.LoginManager.IsDemo)
                    {                        
                        this.Text = _streamingAlerts.WindowName + XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COMMON_PHRASES"), "DEMO_DISCLAIMER"), "TEXT", "***");
                        _oddsMakerName = _streamingAlerts.WindowName;
                        saveToCloudStripMenuItem.Enabled = false;
                    }
                    else
                    {
                        this.Text = _streamingAlerts.WindowName;
                        _oddsMakerName = _streamingAlerts.WindowName;
                        saveToCloudStripMenuItem.Enabled = true;
                    }
                }
                // For streaming alerts the short name is the full title, so in demo mode it
                // includes the disclaimer.
                _shortWindowName = this.Text;
            }
            else
            {
                this.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "ALERTS"), "TEXT", "***");
                _shortWindowName = this.Text;
            }

            // Repeated calls to UpdateGuiFromState that leave the title unchanged raise no event.
            if (oldName != this.Text)
            {
                if (null != onWindowNameChanged)
                {
                    onWindowNameChanged(this.Text, this);
                }
            }
        }

        #endregion private void UpdateWindowName()


        /// <summary>
        /// PreSaveLayoutCode runs before the base node exists. SaveLayoutCode receives the new node
        /// before this form writes its own properties into it, so anything the hook adds sits
        /// beside them.
        /// </summary>
        public void SaveLayout(XmlNode parent)
        {
            if (null != PreSaveLayoutCode)
            {
                PreSaveLayoutCode(this);
            }
            XmlNode node = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize, null);

            if (null != SaveLayoutCode)
            {
                SaveLayoutCode(this, node);
            }
            // Both child nodes are created first and filled further down; STREAMING holds one flag
            // per speed item.
            XmlElement streamingNode = XmlHelper.NewNode(node, "STREAMING");
            XmlNode repeatNode = XmlHelper.NewNode(node, "SYMBOL_REPEAT");  

            // If Symbol Plus columns were spliced into _config, they are removed first, so the
            // saved CONFIG holds only the user's own show fields.
            XmlHelper.SetProperty(node, "CONFIG", _addedSymbolPlusColumns ? RemoveAdditionalFieldsFromConfig(_config) : _config);
            AlertColors.Save(node, "COLORS");
            XmlHelper.SetProperty(node, "IS_TOP_PANEL_HIDDEN", _isTopPanelHidden.ToString());
            XmlHelper.SetProperty(node, "CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
            // Each speed item's check state is saved as its own flag. Restore takes the first true
            // flag from slowest to fastest and falls back to normal.
            XmlHelper.SetProperty(streamingNode, "SLOWEST", slowestToolStripMenuItem.Checked.ToString());
            XmlHelper.SetProperty(streamingNode, "SLOWER", slowToolStripMenuItem.Checked.ToString());
            XmlHelper.SetProperty(streamingNode, "NORMAL", normalToolStripMenuItem.Checked.ToString());
            XmlHelper.SetProperty(streamingNode, "FAST", fastToolStripMenuItem.Checked.ToString());
            XmlHelper.SetProperty(streamingNode, "FASTER", fasterToolStripMenuItem.Checked.ToString());
            XmlHelper.SetProperty(streamingNode, "FASTEST", fastestToolStripMenuItem.Checked.ToString());

            _userOddsSettings.Save(node);
            _actions.Save(node);
            _symbolLinking.Save(node);

            // The column state is read from the grid just before writing, so the current grid
            // columns are what gets saved.
            _columnListState.LoadFrom(dataGridView1);
            _columnListState.SaveTo(XmlHelper.NewNode(node, "COLUMNS"));

            XmlHelper.SetProperty(node, "SMALL_BORDERS", smallBordersToolStripMenuItem.Checked.ToString());

            XmlHelper.SetProperty(node, "TEXTHEADERS", _textHeaders);
            XmlHelper.SetProperty(node, "PINNED", _pinned);
            // SORTING_ENABLED is written, then overwritten when history is showing. In that case
            // the sort, group and no-repeat values are put back from their pre-history backups
            // before _groupSortBy.Save and the repeat properties below run, so history-mode
            // changes aren't stored. The assignment to _inNoRepeatMode also changes the form's
            // live field.
            XmlHelper.SetProperty(node, "SORTING_ENABLED", _sortingEnabled.ToString());
            if (CurrentlyUsingHistory)
            {
                XmlHelper.SetProperty(node, "SORTING_ENABLED", _wasSortingEnabled.ToString());
                _groupSortBy.SavedSortDirectionEnum = _selectedSortTypeBak;
                _groupSortBy.SavedSortColumnInfo = _selectedSortColumnInfoBak;
                _groupSortBy.SavedKeepingSymbolEnum = _selectedGroupTypeBak;
                _inNoRepeatMode = _previousNoRepeatModeSetting;
            }
            // This must run after the backups above are copied in, or the history-mode sort
            // settings would be saved.
            _groupSortBy.Save(node);

            XmlHelper.SetProperty(repeatNode, "TIME_INTERVAL", _repeatInterval.ToString());
            XmlHelper.SetProperty(repeatNode, "IS_CHECKED", _inNoRepeatMode.ToString());

            // Writes one COLUMN_COLOR child per _columnColors entry, tagged with its column code;
            // SetColumnColors reads these back.
            System.Xml.XmlNode columnColors = XmlHelper.NewNode(node, "COLUMN_COLORS");
            foreach (string columnCode in _columnColors.Keys)
            {
                XmlNode child = XmlHelper.NewNode(columnColors, "COLUMN_COLOR");
                XmlHelper.SetProperty(child, "COLUMN", columnCode);
                _columnColors[columnCode].Save(child);
            }

            //Save Row Data Extension values
            if (GuiEnvironment.RowDataExtensions.Count > 0)
            {
                // Each extension gets a child element named by its GetId value. Restore matches
                // child element names against GetId to find the extension.
                XmlNode extensions = XmlHelper.NewNode(node, "ROWDATA_EXTENSIONS");
                foreach (IRowDataExtension ext in GuiEnvironment.RowDataExtensions)
                {
                    var id = ext.GetId();
                    XmlNode extensionNode = XmlHelper.NewNode(extensions, id);
                    ext.SaveToLayout(this, extensionNode);
                }
            }

            //Save Symbol plus state
            XmlHelper.SetProperty(node, "SYMBOL_PLUS_LAYOUT", _symbolPlusLayout.ToString());
        }


        /// <summary>
        /// Only a connection found by the saved CONNECTION name leads to a form; otherwise the rule
        /// creates nothing. The derived config goes to the constructor, and Restore applies it
        /// again. The description is kept in RestoredLayout.
        /// </summary>
        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(
                FORM_TYPE,
                delegate(XmlNode description, 
                    bool ignorePosition, 
                    bool cascadePosition, 
                    bool dockPanelMode, 
                    string mainDockPanelName, 
                    string mainDockPanelTitle, 
                    string dockPanelID)
                {
                    IConnectionMaster connection = GuiEnvironment.FindConnectionMaster(XmlHelper.Property(description, "CONNECTION", ""));
                    if (null != connection)
                    {
                        string config = GetConfigStringFromXml(description);                        
                        AlertForm form = new AlertForm(connection, config);
                        form.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                        form.RestoredLayout = description;

                        ////If form was opened from main menu window then position it accordingly
                        if(GuiEnvironment.CLICKED_MAIN_FORM_MENU)
                        {
                            GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                            GuiEnvironment.SetWindowOpeningPosition(form, null);
                        }                        
                    }
                }
            );
        }

        /// <summary>
        /// The setter changes only the field, not pinnedToolStripMenuItem's check; SaveLayout
        /// writes the field as PINNED.
        /// </summary>
        public bool Pinned {
            get { return _pinned; }
            set { _pinned = value; }
        }

        #region private static string GetConfigStringFromXml(XmlNode description)

        /// <summary>
        /// Starts from the saved CONFIG and walks the COLUMNS/STATE children. A hidden Symbol,
        /// Type, Time or Description column adds "&amp;skipN=Code", with N counting from 0. Any
        /// visible Quality column adds "&amp;add_quality=1" once. Example: CONFIG "a=1" with hidden
        /// Time and then hidden Symbol gives "a=1&amp;skip0=Time&amp;skip1=Symbol". A missing
        /// CONFIG starts from an empty builder.
        /// </summary>
        private static string GetConfigStringFromXml(XmlNode description)
        {
            StringBuilder configStringSb = new StringBuilder(XmlHelper.Property(description, "CONFIG", null));
            bool addQuality = false;
            int skipCounter = 0;
            foreach (XmlNode child in XmlHelper.Enum(XmlHelper.Node(XmlHelper.Node(description, "COLUMNS"), "STATE")))
            {
                string code = XmlHelper.Property(child, "CODE", "");
                // A column counts as visible only when VISIBLE is exactly the string "1".
                if (XmlHelper.Property(child, "VISIBLE", "") == "1")
                {
                    if (code == "Quality")
                    {
                        addQuality = true;
                    }
                }
                else
                {
                    if (code == "Symbol" || code == "Type" || code == "Time" || code == "Description")
                    {
                        configStringSb.Append("&skip");
                        configStringSb.Append(skipCounter);
                        configStringSb.Append('=');
                        configStringSb.Append(code);
                        skipCounter++;
                    }
                }
            }
            if (addQuality)
            {
                configStringSb.Append("&add_quality=1");
            }
            return configStringSb.ToString();
        }

        #endregion private static string GetConfigStringFromXml(XmlNode description)

        /// <summary>
        /// Sets _restoringLayout and applies the derived config before anything else. The base
        /// restore, borders, speed, odds, actions, linking, colors, columns, repeat, top panel,
        /// sort state, column colors, extensions and Symbol Plus layout then follow in that order.
        /// </summary>
        public void Restore(XmlNode description, 
            bool ignorePosition, 
            bool cascadePosition, 
            bool dockPanelMode = false, 
            string mainDockPanelName = "", 
            string mainDockPanelTitle = "", 
            string dockPanelID = "")
        {
            this._restoringLayout = true;

            //Set Config
            var config = GetConfigStringFromXml(description);
            SetConfiguration(config);

            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
            _dockPanelMode = dockPanelMode;

            smallBordersToolStripMenuItem.Checked = XmlHelper.Property(description, "SMALL_BORDERS", false);
            // Borders are applied from the SMALL_BORDERS check only when the form isn't hosted in
            // a dock panel.
            if (!_dockPanelMode)
            {
                setBorders();
            }            

            XmlNode streamingNode = XmlHelper.Node(description, "STREAMING");

            // The first true flag wins; a missing STREAMING node or all-false flags end in
            // normal().
            if (XmlHelper.Property(streamingNode, "SLOWEST", false))
            {
                slowest();
            }
            else if (XmlHelper.Property(streamingNode, "SLOWER", false))
            {
                slow();
            }
            else if (XmlHelper.Property(streamingNode, "NORMAL", false))
            {
                normal();
            }
            else if (XmlHelper.Property(streamingNode, "FAST", false))
            {
                fast();
            }
            else if (XmlHelper.Property(streamingNode, "FASTER", false))
            {
                faster();
            }
            else if (XmlHelper.Property(streamingNode, "FASTEST", false))
            {
                fastest();
            }
            else
            {
                normal();
            }

            _userOddsSettings.Load(description);
            _actions.Load(description);

            // Docked inside a WindowDocumentDock, actions are set to hide/show the alert without
            // showing a window. The cast requires _actions to be an Actions instance.
            if (ParentForm != null && ParentForm is WindowDocumentDock)
            {
                ((Actions)_actions).HideShowAlert = true;
                ((Actions)_actions).ShowWindow = false;
            }
            actionsToolStripMenuItem.Checked = _actions.InUse();
            _symbolLinking.Load(description);

            TextHeaders = XmlHelper.Property(description, "TEXTHEADERS", true);

            _pinned = XmlHelper.Property(description, "PINNED", false);
            pinnedToolStripMenuItem.Checked = _pinned;

            AlertColors = AlertColors.Load(XmlHelper.Node(description, "COLORS"));
            _columnListState.LoadFrom(XmlHelper.Node(description, "COLUMNS"));

            XmlNode repeatNode = XmlHelper.Node(description, "SYMBOL_REPEAT");
            // If reading the repeat settings throws, no-repeat is switched off; _repeatInterval
            // keeps its earlier value unless the read succeeds.
            try
            {
                _repeatInterval = XmlHelper.Property(repeatNode, "TIME_INTERVAL", _repeatInterval);
                if (XmlHelper.Property(repeatNode, "IS_CHECKED", false))
                {
                    _inNoRepeatMode = true;
                    dontRepeatForToolStripMenuItem.Checked = true;
                }
                else
                {
                    _inNoRepeatMode = false;
                    dontRepeatForToolStripMenuItem.Checked = false;
                }
            }
            catch
            {
                _inNoRepeatMode = false;
                dontRepeatForToolStripMenuItem.Checked = false;
            }
            // The loaded no-repeat state is recorded before sorting below may turn it off;
            // SaveLayout writes this value back while history is showing.
            _previousNoRepeatModeSetting = dontRepeatForToolStripMenuItem.Checked;

            // Without a saved value the top panel starts hidden.
            _isTopPanelHidden = XmlHelper.Property(description, "IS_TOP_PANEL_HIDDEN", true);
            if (_isTopPanelHidden)
            {
                hideTopPanel();
            }
            else
            {
                showTheTopPanel();
            }

            this._sortingEnabled = XmlHelper.Property(description, "SORTING_ENABLED", false);

            _groupSortBy.Load(description);
            XmlNode groupSortByNode = XmlHelper.Node(description, "GROUP_SORT_BY");
            // Enum.Parse throws on a saved name the enum lacks; a missing property falls back to
            // the current value's name.
            _selectedGroupType = (GroupType)Enum.Parse(typeof(GroupType), XmlHelper.Property(groupSortByNode, "GROUPTYPE", _selectedGroupType.ToString()));
            _selectedSortType = (SortType)Enum.Parse(typeof(SortType), XmlHelper.Property(groupSortByNode, "SORTTYPE", _selectedSortType.ToString()));
            this._importSortBy = XmlHelper.Property(groupSortByNode, "SORTBY", "");
            // A non-empty SORTBY sets a flag so the sort column can still be matched by name; the
            // column info is cleared until then.
            if (this._importSortBy != "")
            {
                _needToRestoreSortBy = true;
            }
            _selectedSortColumnInfo = null;

            // Sorting and no-repeat don't coexist. With sorting on, no-repeat is unchecked,
            // disabled and switched off, and the actions item's Tag becomes "false". With sorting
            // off, newest-first is checked and the Tag is cleared.
            if (this._sortingEnabled)
            {
                this.groupSortByToolStripMenuItem.Checked = true;
                this.newestFirstToolStripMenuItem.Checked = false;
                _initialSortDataAvailable = false;
                dontRepeatForToolStripMenuItem.Enabled = false;
                dontRepeatForToolStripMenuItem.Checked = false;
                _inNoRepeatMode = false;
                actionsToolStripMenuItem.Tag = "false";
            }
            else
            {
                this.groupSortByToolStripMenuItem.Checked = false;
                this.newestFirstToolStripMenuItem.Checked = true;
                actionsToolStripMenuItem.Tag = null;
            }

            SetColumnColors(description);

            XmlNode rowDataExtensions = XmlHelper.Node(description, "ROWDATA_EXTENSIONS");
            if (null != rowDataExtensions)
            {
                // Each child's element name is an extension id; names with no matching extension
                // are skipped. Menu items for extensions are rebuilt only when the
                // ROWDATA_EXTENSIONS node exists.
                foreach (XmlNode description2 in XmlHelper.Enum(rowDataExtensions))
                {
                    //Each node is a RowDataExtension Id e.g. SectorData.
                    IRowDataExtension ext = GetRowDataExtension(description2.Name);
                    if (null != ext)
                        ext.RestoreFromLayout(this, description2);
                }
                //Update right click to have the row data state info checked
                AddExtensionMenuItems();
            }

            //Symbol plus layout
            Enum.TryParse(XmlHelper.Property(description, "SYMBOL_PLUS_LAYOUT", DataCell.SymbolPlusLayoutType.Off.ToString()), out _symbolPlusLayout);
        }

       /// <summary>
       /// Merges saved colors into _columnColors. A saved column replaces any existing entry, new
       /// columns are added, and entries not in the XML stay. Colors are applied only when a
       /// COLUMN_COLORS node exists.
       /// </summary>
       public void SetColumnColors(XmlNode description)
        {
            XmlNode colorListNode = XmlHelper.Node(description, "COLUMN_COLORS");
            if (null != colorListNode)
            {
                foreach (XmlElement configElement in XmlHelper.Enum(colorListNode))
                {
                    GradientInfo colorConfig = new GradientInfo(configElement);                   
                    string column = XmlHelper.Property(configElement, "COLUMN", "");
                    if (_columnColors.ContainsKey(column))
                    {
                        _columnColors[column] = colorConfig;
                    }
                    else
                    {
                        _columnColors.Add(column, colorConfig);
                    }
                }
                ApplyColumnColors();
            }
        }

        /// <summary>
        /// Linear search that returns the first extension whose id matches, or null when none does.
        /// </summary>
        private IRowDataExtension GetRowDataExtension(string id)
        {
            foreach (IRowDataExtension ext in GuiEnvironment.RowDataExtensions)
                if (ext.GetId() == id) return ext;
            return null;
        }


        /// <summary>
        /// Goes through the _columnColors dictionary and applies the value to the appropriate column.
        /// </summary>
        private void ApplyColumnColors()
        {
            // Colors for columns not found in the grid are skipped but stay in the dictionary;
            // cell styles are refreshed once after the loop.
            foreach (string columnTitle in _columnColors.Keys)
            {
                ColumnInfo columnInfo = GetColumn(columnTitle);
                if (null != columnInfo)
                {
                    columnInfo.GradientInfo = _columnColors[columnTitle];
                }
            }
            UpdateCellStyles();
        }


        /// <summary>
        /// Empties the bound list and the symbol delay table, then stops each active source,
        /// detaches its handlers and nulls it. Streaming also drops its queued alerts. With both
        /// sources null, UpdateGuiFromState then checks "live" and sets the title to the plain
        /// ALERTS phrase.
        /// </summary>
        private void ClearOldData()
        {
            _boundList.Clear();
            _symbolDelayTable.Clear();

            if (null != _initialHistory)
            {
                _initialHistory.Stop();
                _initialHistory.HistoryData -= _initialHistory_HistoryData;
                _initialHistory.HistoryStatus -= _initialHistory_HistoryStatus;
                _initialHistory = null;
            }

            if (null != _streamingAlerts)
            {
                _streamingAlerts.Stop();
                _streamingAlerts.StreamingAlertsData -= _streamingAlerts_StreamingAlertsData;
                _streamingAlerts.StreamingAlertsConfig -= _streamingAlerts_StreamingAlertsConfig;
                _streamingAlerts = null;
                QueuedStreamingAlerts.Clear();
            }

            if (null != _history)
            {
                _history.Stop();
                _history.HistoryData -= _history_HistoryData;
                _history.HistoryStatus -= _history_HistoryStatus;
                _history = null;
            }

            UpdateGuiFromState();
        }

        public string GetWindowName()
        {
            return GuiEnvironment.GetWindowName(_config);
        }

        #region ICanProvideWindowTitle
        public string GetWindowTitle()
        {
            return Text;
        }
        #endregion

        #region ICanRefreshNow
        /// <summary>
        /// Does nothing for demo logins. Otherwise the request is re-issued for the first checked
        /// mode: live reapplies the config, today/yesterday rerun history over the stored start and
        /// end, all reruns it unbounded, and time frame reloads its settings.
        /// </summary>
        void ICanRefreshNow.RefreshNow()
        {
            if (_connectionMaster.LoginManager.IsDemo)
                return;
            else if (liveToolStripMenuItem.Checked)
            {
                SetConfiguration(_config);
            }
            else if (todayToolStripMenuItem.Checked || yesterdayToolStripMenuItem.Checked)
            {
                SetConfigHistory(_config, _startTime, _endTime);
            }
            else if (allToolStripMenuItem.Checked)
            {
                SetConfigHistory(_config, null, null);
            }
            else if (timeFrameToolStripMenuItem.Checked)
            {
                _timeframe.LoadSettings();
            }
        }
        #endregion

        /// <summary>
        /// Adjust the window config string to add additional fields.
        /// </summary>
        private string AddAdditionalFieldsToConfig(string config, List<ColumnInfo> additionalColumns)
        {
            // Example: config "x&show0=A&show1=B" with extra columns C and D. The last show index
            // is 1, so the added text is "&show1=C&show2=D" and showIndex ends at 3. "&show1="
            // becomes "&show3=", and the added text is inserted where "&show1" stood, giving
            // "x&show0=A&show1=C&show2=D&show3=B". The extras sit before the last original field,
            // which is renumbered after them.
            string adjustedConfig = config;

            // A config with no show field gets the server's default columns, which any added
            // field would replace, so nothing is added to it.
            if(additionalColumns.Count > 0 && config.LastIndexOf("&show") >= 0)
            {
                // Case 153586 fix. Need to add additional fields to the end of the existing fields so that the fields aren't overwritten.
                int maxShowIndex = 0;
                int lastShowIndex = config.LastIndexOf("&show");
                if (lastShowIndex >= 0)
                {
                    int endEqualsIndex = config.IndexOf('=', lastShowIndex);
                    // The index is the text between "&show" (5 characters) and the next '=';
                    // non-numeric text falls back to 0.
                    if (endEqualsIndex >= 0 && !int.TryParse(config.Substring(lastShowIndex + 5, endEqualsIndex - (lastShowIndex + 5)), out maxShowIndex))
                    {
                        maxShowIndex = 0;
                    }
                }

                int showIndex = maxShowIndex;

                _addedConfigFields = "";
                foreach (var col in additionalColumns)
                {
                    _addedConfigFields += string.Format("&show{0}={1}", showIndex, col.InternalCode);                    
                    showIndex++;
                }

                // Replace changes every "&showN=" occurrence, not only the last one. The insert
                // position stays valid because it lies before the replaced text.
                adjustedConfig = adjustedConfig.Replace(string.Format("&show{0}=", maxShowIndex), string.Format("&show{0}=", showIndex));

                adjustedConfig = adjustedConfig.Insert(lastShowIndex, _addedConfigFields);
            }

            return adjustedConfig;
        }

        /// <summary>
        /// Remove any fields added to the window config string to for Symbol Plus.
        /// </summary>
        private string RemoveAdditionalFieldsFromConfig(string config)
        {
            // Reverses AddAdditionalFieldsToConfig, but only when the first added index is above
            // zero. Continuing the example: the added text starts at 1, and the config's last
            // index is 3. "&show3=" becomes "&show1=", then the added text is removed, giving
            // "x&show0=A&show1=B". If the added text is no longer in the config, only the
            // renumbering happens.
            string adjustedConfig = config;

            if (!string.IsNullOrEmpty(_addedConfigFields))
            {
                int maxShowIndex = 0;
                // IndexOf finds the first added field, whose index equals the original last show
                // index that was renumbered.
                int lastShowIndex = _addedConfigFields.IndexOf("&show");
                if (lastShowIndex >= 0)
                {
                    int endEqualsIndex = _addedConfigFields.IndexOf('=', lastShowIndex);
                    if (endEqualsIndex >= 0 && !int.TryParse(_addedConfigFields.Substring(lastShowIndex + 5, endEqualsIndex - (lastShowIndex + 5)), out maxShowIndex))
                    {
                        maxShowIndex = 0;
                    }
                }

                if (maxShowIndex > 0)
                {
                    int originalMaxShowIndex = 0;
                    lastShowIndex = config.LastIndexOf("&show");
                    if (lastShowIndex >= 0)
                    {
                        int endEqualsIndex = config.IndexOf('=', lastShowIndex);
                        if (endEqualsIndex >= 0 && !int.TryParse(config.Substring(lastShowIndex + 5, endEqualsIndex - (lastShowIndex + 5)), out originalMaxShowIndex))
                        {
                            originalMaxShowIndex = 0;
                        }
                    }

                    adjustedConfig = adjustedConfig.Replace(string.Format("&show{0}=", originalMaxShowIndex), string.Format("&show{0}=", maxShowIndex));
                    adjustedConfig = adjustedConfig.Replace(_addedConfigFields, "");
                }
            }

            return adjustedConfig;
        }
        #endregion

        
        
    }
}
