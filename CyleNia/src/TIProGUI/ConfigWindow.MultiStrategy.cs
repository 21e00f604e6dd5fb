/*
 * Runs part of the configuration window: layout of the columns and search tabs, the symbol-list
 * buttons, the search shortcuts, shutdown, and a mode that edits several alert strategies at once.
 * In that mode LoadMultiStrategies starts one server load per strategy and groups the strategies
 * by config string in _configsToStrategy. OnMultiStrategyConfigLoaded collects each reply on the
 * UI thread into _loadedMultiStrategies. Once every strategy has a reply, it builds the merged
 * _strategy and the All/Some/None status of each exchange and symbol list, then locks the
 * symbol-list controls until chkSymbolListMultiChangeWarning is ticked. Closing or cancelling
 * removes the cache event handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    public partial class ConfigWindow: Form
    {
        /// <summary>
        /// Lays out the two column lists side by side with a gap for the Add and Remove buttons.
        /// With a tab width of 510 each list gets (510 - 110) / 2 = 200 pixels. The right list
        /// starts 70 pixels past the left one, so the buttons are 70 - 10 = 60 pixels wide with 5
        /// pixels on each side. Both lists fill the height between the label and the seek button,
        /// less 10 pixels. It does nothing while the columns tab is not part of tabStrategies.
        /// </summary>
        private void TabColumnsLayoutUpdate()
        {
            if (tabColumns != null && tabStrategies.TabPages.Contains(tabColumns))
            {
                tabColumns.SuspendLayout();
                lstCurrentColumns.Width = (tabColumns.Width - 110) / 2;
                lstAllColumns.Width = (tabColumns.Width - 110) / 2;
                lstAllColumns.Left = lstCurrentColumns.Right + 70;
                btnAdd.Left = lstCurrentColumns.Right + 5;
                btnRemove.Left = lstCurrentColumns.Right + 5;
                btnAdd.Width = (lstAllColumns.Left - btnAdd.Left) - 5;
                btnRemove.Width = btnAdd.Width;
                lblSelectedColumns.Left = (lstCurrentColumns.Width - 70) / 2;
                lstAllColumns.Height = (btnColumnSeek.Top - lblSelectedColumns.Bottom) - 10;
                lstCurrentColumns.Height = lstAllColumns.Height;
                tabColumns.ResumeLayout();
            }
        }

        /// <summary>
        /// Reruns the filter search every time this tab lays itself out, so the shown filters
        /// follow any size change.
        /// </summary>
        private void tabWindowsSpecificFilters_Layout(object sender, LayoutEventArgs e)
        {
            searchFilters();
        }

        /// <summary>
        /// Asks for a new list name, creates the list, opens the symbol editor on it, and stores
        /// the edited symbols. An empty name shows an error box instead. The texts for both dialogs
        /// come from the PHRASES node of the SYMBOL_LIST config, in the current culture.
        /// </summary>
        private void createNewListButton_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.CreateNewList", _sendManager);
            List<System.Xml.XmlNode> list = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SYMBOL_LIST"), "PHRASES");
            using (TextResultDialog textResultDialog = new TextResultDialog(XmlHelper.PropertyForCulture(XmlHelper.Node(list, "CREATE_NEW_LIST"), "TEXT", ""), XmlHelper.PropertyForCulture(XmlHelper.Node(list, "LIST_NAME_COLON"), "TEXT", ""), ""))
            {
                if (textResultDialog.ShowDialog() == DialogResult.OK)
                {
                    if (textResultDialog.Answer.Length > 0)
                    {
                        // CreateList returns the new list's index. The check below treats -1 as
                        // failure, so nothing more happens then.
                        int num = this._symbolListsCacheManager.CreateList(textResultDialog.Answer);
                        if (num > -1)
                        {
                            using (EditSymbolListDialog editSymbolListDialog = new EditSymbolListDialog(this._symbolListsCacheManager.GetSymbols(num), false))
                            {
                                if (editSymbolListDialog.ShowDialog() == DialogResult.OK)
                                {
                                    // The HashSet removes duplicates after trimming and
                                    // upper-casing, so " ibm" and "IBM" are stored once, as "IBM".
                                    // Zero-length lines are skipped.
                                    HashSet<string> hashSet = new HashSet<string>();
                                    foreach (string text in editSymbolListDialog.Lines)
                                    {
                                        if (0 < text.Length)
                                        {
                                            hashSet.Add(text.Trim().ToUpperInvariant());
                                        }
                                    }
                                    this._symbolListsCacheManager.SetAllSymbols(num, hashSet);
                                    SymbolList symbolList = new SymbolList(textResultDialog.Answer, num, 0);
                                    this._configurationWindowManager.AddSymbolList(symbolList);
                                    // In multi-strategy mode every list needs an entry in the
                                    // status map. A new list belongs to none of the strategies, so
                                    // it starts as None.
                                    if (ConfigurationType.MultiStrategy == _configurationType)
                                    {
                                        _symbolListMultiSelectStatus.Add(symbolList, MultiSelectStatus.None);
                                    }
                                    this.loadTheSymbolLists();
                                }
                                return;
                            }
                        }
                    }
                    else
                    {
                        using (System.Windows.Forms.Button button = new System.Windows.Forms.Button())
                        {
                            MessageBox.Show(XmlHelper.PropertyForCulture(XmlHelper.Node(list, "EMPTY_LIST_ERROR"), "TEXT", ""), XmlHelper.PropertyForCulture(XmlHelper.Node(list, "ERROR"), "TEXT", ""));
                            return;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Called by the symbol list cache when its ready state changes, possibly off the UI
        /// thread. It re-posts itself through BeginInvoke before touching controls. The button only
        /// changes when Ready differs from its Enabled state. In a hosted environment the button is
        /// hidden rather than enabled.
        /// </summary>
        private void _symbolListsCacheManager_ReadyUpdate(SymbolListsCacheManager sender)
        {
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)(() => _symbolListsCacheManager_ReadyUpdate(sender)));
                return;
            }
            if (sender.Ready != btnCreateNewList.Enabled)
            {
                if (!GuiEnvironment.InHostedEnvironment)
                {
                    btnCreateNewList.Enabled = sender.Ready;
                }
                else
                {
                    btnCreateNewList.Hide();
                }
            }
        }

        private void ConfigWindow_VisibleChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Finds the filter to demonstrate from one of three sources. A button click uses the
        /// selected search result. A context menu item with an unnamed parent uses
        /// _selectedContextSearchItem. Any other menu item uses its parent menu's name. The two
        /// menu cases drop the first seven characters before looking up the filter. If a button
        /// click finds no selected filter, it falls through to the menu checks, and since the
        /// sender is not a menu item it returns without a demo.
        /// </summary>
        private void showMeButton_Click(object sender, EventArgs e)
        {
            CyleNia.ZenbeLio.Configuration.Filter filter = null;
            if (sender is System.Windows.Forms.Button)
            {
                GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.ShowMe", _sendManager);
                filter = (this.lstSearchResults.SelectedItem as CyleNia.ZenbeLio.Configuration.Filter);
            }
            if (null == filter)
            {
                String theAnswer = "";
                if (sender is ToolStripMenuItem)
                {
                    ContextMenuStrip theCurrentParent = (ContextMenuStrip)((ToolStripMenuItem)sender).GetCurrentParent();
                    if ("" == theCurrentParent.Name)
                    {
                        GuiEnvironment.RecordUseCase(_windowPrefix + ".RightClick.ShowMe", _sendManager);
                        theAnswer = _selectedContextSearchItem;
                        filter = _configurationWindowManager.FindFilter(theAnswer.Substring(7));
                    }
                    else
                        filter = _configurationWindowManager.FindFilter(theCurrentParent.Name.Substring(7));
                }
                else
                    return;
            }
            LaunchConfigDemo(filter);
        }

        /// <summary>
        /// Writes a min and max value into the filter panel's text boxes for one filter code. A box
        /// matches when its name after the first three characters equals code. A matching name
        /// containing "Min" takes min, and any other matching box takes max.
        /// </summary>
        private void putFilterInfoToConfig(string code, string min, string max)
        {
            foreach (System.Windows.Forms.Control control in filtersPanel.Controls)
            {
                if (control is System.Windows.Forms.TextBox)
                {
                    System.Windows.Forms.TextBox textBox = (System.Windows.Forms.TextBox)control;
                    if (textBox.Name.Substring(3) == code)
                    {
                        if (textBox.Name.Contains("Min"))
                        {
                            textBox.Text = min;
                        }
                        else
                        {
                            textBox.Text = max;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads back what putFilterInfoToConfig writes. It returns the first matching box whose
        /// name contains "Min" when isMin is set, or "Max" when it is not. With no matching box it
        /// returns an empty string. The single &amp; in the first test still gives the plain
        /// logical and of two bools.
        /// </summary>
        private string getFilterInfoFromConfig(string code, bool isMin)
        {
            foreach (System.Windows.Forms.Control control in filtersPanel.Controls)
            {
                if (control is System.Windows.Forms.TextBox)
                {
                    System.Windows.Forms.TextBox textBox = (System.Windows.Forms.TextBox)control;
                    if (textBox.Name.Substring(3) == code)
                    {
                        if (textBox.Name.Contains("Min") & isMin)
                        {
                            return textBox.Text;
                        }
                        else if (textBox.Name.Contains("Max") && !isMin)
                        {
                            return textBox.Text;
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Records usage for the clicked tab when that tab has a tracking code. TryGetValue leaves
        /// trackingCode null for tabs without an entry, so those are not recorded.
        /// </summary>
        private void tabStrategies_MouseClick(object sender, MouseEventArgs e)
        {
            TabControl tabCtrl = (TabControl)sender;
            _tabPageTrackingCodes.TryGetValue(tabCtrl.SelectedTab, out string trackingCode);
            if (trackingCode != null)
            {
                GuiEnvironment.RecordUseCase(trackingCode, _sendManager);
            }
        }

        /// <summary>
        /// Removes this window's handlers from the shared symbol list and image caches before
        /// closing with Cancel. FormClosing removes them again, and removing a delegate that is no
        /// longer subscribed has no effect.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.Cancel", _sendManager);
            _symbolListsCacheManager.SymbolListsReadyUpdate -= new SymbolListsReadyUpdate(_symbolListsCacheManager_ReadyUpdate);
            _imageCacheManager.CachedImageAvailable -= new CachedImageAvailable(_imageCacheManager_CachedImageAvailable);

            DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Builds a new borderless drop-down on each click and hosts the shared symbol list tree in
        /// it. The popup is half the common lists panel's size. It is shown at the panel's top,
        /// ending 25 pixels short of the panel's right edge.
        /// </summary>
        private void buttonAddListToCommon_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.AddExistingList", _sendManager);
            _symbolListTreeViewPopup = new ToolStripDropDown();
            _symbolListTreeViewPopup.AutoSize = false;
            _symbolListTreeViewPopup.Margin = Padding.Empty;
            _symbolListTreeViewPopup.Padding = Padding.Empty;
            ToolStripControlHost tsc = new ToolStripControlHost(_tvSymbolList);
            tsc.Margin = Padding.Empty;
            tsc.Padding = Padding.Empty;
            tsc.AutoSize = false;
            Size theSize = _panelCommonSymbolLists.Size;
            theSize.Width = theSize.Width / 2;
            tsc.Size = theSize;
            _symbolListTreeViewPopup.Size = theSize;
            _symbolListTreeViewPopup.Items.Add(tsc);
            _symbolListTreeViewPopup.Show(_panelCommonSymbolLists, _panelCommonSymbolLists.Right - theSize.Width - 25, 0);
        }

        /// <summary>
        /// Handles a list picked in the popup tree. The list's code is recorded in the global
        /// common list codes once, without duplicates. The list is then added to the panel and
        /// highlighted in the tree, and the popup is closed.
        /// </summary>
        void _tvSymbolList_SymbolListChosen(SymbolList symbolList)
        {
            Label label = new Label();
            label.Text = symbolList.Description;
            if (-1 != symbolList.InternalCode.IndexOf("SL_0_"))
                label.Text += " (personal)";
            if (!GuiEnvironment.CommonSymbolListCodes.Contains(symbolList.InternalCode))
                GuiEnvironment.CommonSymbolListCodes.Add(symbolList.InternalCode);

            _panelCommonSymbolLists.AddSymbolList(symbolList);
            _tvSymbolList.HighlightNode(symbolList);
            _symbolListTreeViewPopup.Hide();
        }


        /// <summary>
        /// Switches the search tab to the "Alert" category and shows it. useTheSearchTab runs
        /// before the tab is selected, so the results match the new category.
        /// </summary>
        private void btnSeek_Click(object sender, EventArgs e)
        {
            int index = getIndexOfSearchCombo("Alert");
            cboSearchCategory.SelectedIndex = index;

            useTheSearchTab();

            tabStrategies.SelectedTab = tabSearch;
        }

        /// <summary>
        /// Ignored until loading completes. Only Alert configurations switch the search category to
        /// "Filter" first; other types just open the search tab as it is.
        /// </summary>
        private void btnFilterSeek_Click(object sender, EventArgs e)
        {
            if (!_loadingComplete)
                return;
            if (_configurationType == ConfigurationType.Alert)
            {
                int index = getIndexOfSearchCombo("Filter");
                cboSearchCategory.SelectedIndex = index;

                useTheSearchTab();
            }

            tabStrategies.SelectedTab = tabSearch;
        }

        private void btnColumnSeek_Click(object sender, EventArgs e)
        {
            tabStrategies.SelectedTab = tabSearch;
        }

        private void btnSortSeek_Click(object sender, EventArgs e)
        {
            tabStrategies.SelectedTab = tabSearch;
        }

        /// <summary>
        /// Returns the position of the first item equal to title. If nothing matches, the loop runs
        /// out and returns the item count. For example, a title missing from three items gives 3.
        /// </summary>
        private int getIndexOfSearchCombo(String title)
        {
            int index = 0;
            foreach (String option in cboSearchCategory.Items)
            {
                if (option.Equals(title))
                    break;
                index++;
            }
            return index;
        }

        /// <summary>
        /// Blocks every tab change until the configuration has finished loading.
        /// </summary>
        private void tabStrategies_Selecting(object sender, TabControlCancelEventArgs e)
        {
            if (!_loadingComplete)
                e.Cancel = true;
        }

        /// <summary>
        /// Starts a fresh multi-strategy load and drops the earlier grouping and the window's
        /// current manager. The local variable hides the field of the same name, so each strategy
        /// gets its own manager. The field is set later by OnMultiStrategyConfigLoaded, and only
        /// while it is null. Strategies sharing a config string share one list in
        /// _configsToStrategy. Each still triggers its own server load, and the callback skips
        /// strategies already loaded.
        /// </summary>
        private void LoadMultiStrategies()
        {
            _configsToStrategy.Clear();
            if (null != _configurationWindowManager)
                _configurationWindowManager.Abandon();
            foreach (MultiStrategy.DataWatcher item in _multiStrategies)
            {
                if (item != null && null != item.Config)
                {
                    ConfigurationWindowManager _configurationWindowManager = new ConfigurationWindowManager();
                    List<MultiStrategy.DataWatcher> configStrategy = new List<MultiStrategy.DataWatcher>();
                    if (_configsToStrategy.ContainsKey(item.Config))
                    {
                        configStrategy = _configsToStrategy[item.Config];
                    }
                    else
                        _configsToStrategy.Add(item.Config, configStrategy);

                    _configsToStrategy[item.Config].Add(item);
                    _configurationWindowManager.LoadFromServer(_connectionMaster, ConfigurationType.Alert, 
                        OnMultiStrategyConfigLoaded, item.Config, null, true);
                }
            }
        }

        /// <summary>
        /// Matches a load reply to its strategies by the reply's settings string. The string must
        /// equal the config passed to LoadFromServer, or the reply is ignored. Strategies whose
        /// reply yields no AlertStrategy get an empty one. The merged view is built only once, on
        /// the first reply that leaves no strategy of _multiStrategies unloaded. OK stays disabled
        /// after every reply.
        /// </summary>
        private void OnMultiStrategyConfigLoaded(ConfigurationWindowManager configurationWindowManager)
        {
            if (!IsHandleCreated)
            {
                // The reply beat the window's handle (the loads start from the constructor); it is
                // handled once the handle exists. A handle made while subscribing is seen below (a
                // second run of the same reply changes nothing).
                HandleCreated += delegate { BeginInvoke((MethodInvoker)(() => OnMultiStrategyConfigLoaded(configurationWindowManager))); };
                if (!IsHandleCreated)
                    return;
            }
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)(() => OnMultiStrategyConfigLoaded(configurationWindowManager)));
                return;
            }
            if (null == _configurationWindowManager)
                _configurationWindowManager = configurationWindowManager;
            String settingsText = configurationWindowManager.CurrentSettingsString;
            if (_configsToStrategy.ContainsKey(settingsText))
            {
                List<MultiStrategy.DataWatcher> configStrategy = _configsToStrategy[settingsText];
                AlertStrategy aStrategy = configurationWindowManager.CurrentSettings as AlertStrategy;
                if (null == aStrategy)
                    aStrategy = new AlertStrategy();
                foreach (var s in configStrategy)
                {
                    if (!_loadedMultiStrategies.ContainsKey(s))
                    {
                        // Every strategy sharing a config gets the same AlertStrategy object. The
                        // copy stored next to it takes its own symbol list collection, holding the
                        // same SymbolList items, so later edits to the live lists leave the
                        // initial state intact.
                        _loadedMultiStrategies.Add(s, aStrategy);
                        AlertStrategy dupesStrategy = new AlertStrategy(aStrategy);
                        dupesStrategy.SymbolLists.Clear();
                        dupesStrategy.SingleSymbol = aStrategy.SingleSymbol;
                        dupesStrategy.SymbolListDisposition = aStrategy.SymbolListDisposition;
                        foreach (SymbolList item in aStrategy.SymbolLists)
                        {
                            dupesStrategy.SymbolLists.Add(item);
                        }
                        _loadedMultiStrategiesInitialSymbolList.Add(s, dupesStrategy);
                    }
                }

                bool loaded = true;
                foreach (var s in _multiStrategies)
                {
                    if (!_loadedMultiStrategies.ContainsKey(s))
                    {
                        loaded = false;
                    }
                }
                if (loaded && !_strategiesLoaded)
                {
                    _strategiesLoaded = true;
                    // _strategy starts empty, and the two Load*FromMultiStrategies calls fill it
                    // with every exchange and symbol list used by at least one strategy. Exchanges
                    // must be loaded before loadTheExchanges runs, and symbol list statuses before
                    // they are handed to the panel.
                    _strategy = new AlertStrategy();
                    // The visible list is shared by every config window; this one shows the
                    // filters of these strategies, as OnConfigLoaded does for one strategy.
                    _visibleAlertsAndFilters.Clear();
                    showCurrentSettingsOnStartup();
                    PopulateCategories();
                    LoadExchangesFromMultiStrategies();
                    loadTheExchanges();
                    LoadSymbolListsFromMultiStrategies();
                    _panelCommonSymbolLists.setSymbolListMultiSelectStatus(_symbolListMultiSelectStatus);
                    if (null != aStrategy)
                    {
                        _strategy.SymbolListDisposition = aStrategy.SymbolListDisposition;
                        _strategy.SingleSymbol = aStrategy.SingleSymbol;
                        // The copy of the last reply's single symbol, disposition and symbol lists
                        // replaces what LoadSymbolListsFromMultiStrategies added to
                        // _strategy.SymbolLists.
                        _strategy.SymbolLists = aStrategy.SymbolLists;
                    }
                    loadTheSymbolLists();
                    setSymbolListVisibilities();

                    // Symbol list editing starts locked, and chkSymbolListMultiChangeWarning
                    // unlocks it, because a change here applies to every strategy being
                    // configured.
                    chkSymbolListMultiChangeWarning.Visible = true;
                    cboSelectionCombo.Enabled = false;
                    buttonAddListToCommon.Enabled = false;
                    btnCreateNewList.Enabled = false;
                    foreach (System.Windows.Forms.Control control in _panelCommonSymbolLists.Controls)
                    {
                        control.Enabled = false;
                    }
                    this.Text = "Configuring " + _loadedMultiStrategies.Keys.Count.ToString() + " strategies";
                    _firstFilterView = false;
                }

                btnOK.Enabled = false;
            }

        }

        /// <summary>
        /// Gives each exchange a status across the loaded strategies. For example, with three
        /// strategies where two enable an exchange, it becomes Some and joins _strategy.Exchanges.
        /// Its tooltip then lists "1." and "2." under enabled and "1." under not enabled. With no
        /// strategies loaded, every exchange is None. The status and tooltip maps are filled with
        /// Add and not cleared here, so this must run only once. The _strategiesLoaded guard in the
        /// caller ensures that, since Add throws on a key already present.
        /// </summary>
        private void LoadExchangesFromMultiStrategies()
        {
            foreach (Exchange exchange in _configurationWindowManager.ExchangesInOrder)
            {
                List<AlertStrategy> strategiesContains = new List<AlertStrategy>();
                List<AlertStrategy> strategiesDoesntContain = new List<AlertStrategy>();
                bool loadedContains = false;
                bool loadedDoesntContain = false;
                foreach (AlertStrategy strategy in _loadedMultiStrategies.Values)
                {
                    if (strategy.Exchanges.Contains(exchange))
                    {
                        loadedContains = true;
                        strategiesContains.Add(strategy);
                    }
                    else
                    {
                        loadedDoesntContain = true;
                        strategiesDoesntContain.Add(strategy);
                    }
                }
                if (loadedContains)
                {
                    _strategy.Exchanges.Add(exchange);
                    if (loadedDoesntContain)
                    {
                        _exchangeMultiSelectStatus.Add(exchange, MultiSelectStatus.Some);
                    }
                    else
                    {
                        _exchangeMultiSelectStatus.Add(exchange, MultiSelectStatus.All);
                    }
                }
                else
                {
                    _exchangeMultiSelectStatus.Add(exchange, MultiSelectStatus.None);
                }

                String tooltip = exchange.Description + " enabled:\n";
                int index = 0;
                foreach (var s in strategiesContains)
                {
                    index++;
                    tooltip += index.ToString() + ". " + s.WindowName + "\n";
                }
                tooltip += "\nNot enabled:\n";
                index = 0;
                foreach (var s in strategiesDoesntContain)
                {
                    index++;
                    tooltip += index.ToString() + ". " + s.WindowName + "\n";
                }
                _multiExchangeToolTips.Add(exchange, tooltip);
            }
        }

        /// <summary>
        /// Works like LoadExchangesFromMultiStrategies, for symbol lists and without tooltips. A
        /// list in every strategy is All, in some is Some, in none is None. The status map is
        /// cleared first, because createNewListButton_Click also adds to it.
        /// </summary>
        private void LoadSymbolListsFromMultiStrategies()
        {
            _symbolListMultiSelectStatus.Clear();
            
            foreach (SymbolList symbolList in _configurationWindowManager.SymbolListsInOrder)
            {
                List<AlertStrategy> strategiesContains = new List<AlertStrategy>();
                List<AlertStrategy> strategiesDoesntContain = new List<AlertStrategy>();
                bool loadedContains = false;
                bool loadedDoesntContain = false;
                foreach (AlertStrategy strategy in _loadedMultiStrategies.Values)
                {
                    if (strategy.SymbolLists.Contains(symbolList))
                    {
                        loadedContains = true;
                        strategiesContains.Add(strategy);
                    }
                    else
                    {
                        loadedDoesntContain = true;
                        strategiesDoesntContain.Add(strategy);
                    }
                }
                if (loadedContains)
                {
                    _strategy.SymbolLists.Add(symbolList);
                    if (loadedDoesntContain)
                    {
                        _symbolListMultiSelectStatus.Add(symbolList, MultiSelectStatus.Some);
                    }
                    else
                    {
                        _symbolListMultiSelectStatus.Add(symbolList, MultiSelectStatus.All);
                    }
                }
                else
                {
                    _symbolListMultiSelectStatus.Add(symbolList, MultiSelectStatus.None);
                }
            }
        }

        /// <summary>
        /// The checkbox shows the advanced window, so the small-window flag is its inverse.
        /// Listeners get the new flag with a null sender.
        /// </summary>
        private void chkUseAdvancedConfig_CheckedChanged(object sender, EventArgs e)
        {
            GuiEnvironment.SmallConfigWindow = !chkUseAdvancedConfig.Checked;
            ConfigArgs args = new ConfigArgs(GuiEnvironment.SmallConfigWindow);
            if (OnAdvancedConfigWinChanged != null)
                OnAdvancedConfigWinChanged(null, args);
        }

        /// <summary>
        /// Turns on or off the symbol list controls that OnMultiStrategyConfigLoaded locked in
        /// multi-strategy mode. This includes each control in the common lists panel.
        /// </summary>
        private void chkSymbolListMultiChangeWarning_CheckedChanged(object sender, EventArgs e)
        {
            if (chkSymbolListMultiChangeWarning.Checked)
            {
                cboSelectionCombo.Enabled = true;
                buttonAddListToCommon.Enabled = true;
                btnCreateNewList.Enabled = true;
                foreach (System.Windows.Forms.Control control in _panelCommonSymbolLists.Controls)
                {
                    control.Enabled = true;
                }
            }
            else
            {
                cboSelectionCombo.Enabled = false;
                buttonAddListToCommon.Enabled = false;
                btnCreateNewList.Enabled = false;
                foreach (System.Windows.Forms.Control control in _panelCommonSymbolLists.Controls)
                {
                    control.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Undoes this window's subscriptions to shared objects: the configuration manager, both
        /// caches, the symbol list tree, the common lists panel and the symbol lookup. Doing so
        /// keeps them from calling back into a closed window. The tree and panel fields are set to
        /// null after their handlers are removed.
        /// </summary>
        private void ConfigWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (null != _configurationWindowManager)
            {
                _configurationWindowManager.Abandon();
                _configurationWindowManager = null;
            }
            _symbolListsCacheManager.SymbolListsReadyUpdate -= new SymbolListsReadyUpdate(_symbolListsCacheManager_ReadyUpdate);
            _imageCacheManager.CachedImageAvailable -= new CachedImageAvailable(_imageCacheManager_CachedImageAvailable);
            if (null != _tvSymbolList)
            {
                _tvSymbolList.SymbolListChosen -= _tvSymbolList_SymbolListChosen;
                _tvSymbolList.ClearSymbolLists();
                _tvSymbolList = null;
            }
            if (null != _panelCommonSymbolLists)
            {
                _panelCommonSymbolLists.SymbolListEnableChanged -= _panelCommonSymbolLists_SymbolListEnableChanged;
                _panelCommonSymbolLists.SymbolListRemoved -= _panelCommonSymbolLists_SymbolListRemoved;
                _panelCommonSymbolLists.Controls.Clear();
                _panelCommonSymbolLists = null;
            }
            _symbolLookup.symbolSelected -= this.SymbolUpdated;
            _symbolLookup.symbolTextValidated -= this.SymbolValidated;
            _symbolLookup.UnsubscribeEvents();
        }

        /// <summary>
        /// Places the search buttons in a row 5 pixels apart. Only TopList configurations place
        /// Clear All after the sort button; other types place it right after the show-column
        /// button.
        /// </summary>
        private void tabSearch_Layout(object sender, LayoutEventArgs e)
        {
            tabSearch.SuspendLayout();
            btnFind.Left = btnHelp.Right + 5;
            btnShowColumn.Left = btnFind.Right + 5;
            btnSortBy.Left = btnShowColumn.Right + 5;
            if (_configurationType == ConfigurationType.TopList)
            {
                btnSearchClearAll.Left = btnSortBy.Right + 5;
                showMeButton.Left = btnSearchClearAll.Right + 5;
            }
            else
            {
                btnSearchClearAll.Left = btnShowColumn.Right + 5;
                showMeButton.Left = btnSearchClearAll.Right + 5;
            }
            tabSearch.ResumeLayout();
        }

        /// <summary>
        /// Redoes the column tab layouts only when the window becomes maximized or leaves that
        /// state. Ordinary resizes of a normal window skip them. _lastWindowsState records the
        /// state seen on the previous resize for that test.
        /// </summary>
        private void ConfigWindow_Resize(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Maximized)
            {
                TabColumnsLayoutUpdate();
                TabColumnOrderLayoutUpdate();
                _lastWindowsState = FormWindowState.Maximized;
            }
            else if (_lastWindowsState == FormWindowState.Maximized)
            {
                TabColumnsLayoutUpdate();
                TabColumnOrderLayoutUpdate();
                _lastWindowsState = FormWindowState.Normal;
            }
            else
                _lastWindowsState = FormWindowState.Normal;
        }

        /// <summary>
        /// Disposes the designer's component container, if any, only on an explicit dispose, then
        /// lets the base form free the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
