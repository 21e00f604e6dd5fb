using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.XML;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.CBT;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The piece of the config window that loads a strategy from ConfigurationWindowManager and
    /// builds the tabs from it: the strategy tree, the alert and filter panels, the exchanges, the
    /// symbol lists, the search categories and the summary. The designer's remaining handlers are
    /// here too.
    /// </summary>
    public partial class ConfigWindow : Form
    {
        #region Fields of this piece

        /// <summary>
        /// What the alert and filter panels show now, and for which strategy, so a repeated Layout
        /// does not rebuild them.
        /// </summary>
        private List<Alert> _alertsShown = new List<Alert>();
        private List<Filter> _filtersShown = new List<Filter>();
        private PrepairedStrategy _alertsShownFor;
        private PrepairedStrategy _filtersShownFor;
        // The boxes are placed from the panel's width, which a hidden tab page may not have yet.
        private int _filtersShownWidth;

        /// <summary>
        /// The check boxes of the exchanges tab.
        /// </summary>
        private FlowLayoutPanel _exchangePanel;

        /// <summary>
        /// Set while controls are filled from the strategy, so their change handlers do not count
        /// the filling as a user change.
        /// </summary>
        private bool _fillingControls;

        private const int ROW_HEIGHT = 26;
        private const int ICON_HEIGHT = 24;

        /// <summary>
        /// The "these were your settings" entry of the strategy tree.
        /// </summary>
        private class CurrentSettingsNode : StrategyNode
        {
            private readonly PrepairedStrategy _strategy;
            private readonly string _name;

            public CurrentSettingsNode(PrepairedStrategy strategy, string name)
            {
                _strategy = strategy;
                _name = name;
            }

            public bool IsFolder() { return false; }
            public string Name { get { return _name; } }
            public string Description { get { return _strategy.Description ?? _strategy.WindowName ?? ""; } }
            public string Icon { get { return _strategy.Icon; } }
            public PrepairedStrategy PrepairedStrategy { get { return _strategy; } }
            public AlertStrategy AlertStrategy { get { return _strategy as AlertStrategy; } }
            public TopListStrategy TopListStrategy { get { return _strategy as TopListStrategy; } }
            public IEnumerable<StrategyNode> Children { get { return Enumerable.Empty<StrategyNode>(); } }
            public bool UserMustModify { get { return false; } }
        }

        #endregion Fields of this piece

        #region Loading

        /// <summary>
        /// The strategy being edited. An alert strategy also becomes _alertStrategy and a top list
        /// strategy _topListStrategy; the other one is cleared.
        /// </summary>
        private void SetStrategy(PrepairedStrategy strategy)
        {
            _strategy = strategy;
            _alertStrategy = strategy as AlertStrategy;
            _topListStrategy = strategy as TopListStrategy;
            _currentSettingAlertFlag = null != _alertStrategy;
        }

        /// <summary>
        /// Asks the server for the alerts, filters, strategies, exchanges and symbol lists, and
        /// for config parsed into a strategy. The window waits behind the wait panel until
        /// OnConfigLoaded fills it.
        /// </summary>
        private void SetInitialConfig(string config)
        {
            showWaitPanel();
            _loadingComplete = false;
            _needToInitializeSearchBox = true;
            if (null != _configurationWindowManager)
                _configurationWindowManager.Abandon();
            _configurationWindowManager = new ConfigurationWindowManager();
            _configurationWindowManager.LoadFromServer(_connectionMaster, _configurationType, OnConfigLoaded, config, _currentLanguage);
        }

        private void OnConfigLoaded(ConfigurationWindowManager configurationWindowManager)
        {
            if (IsDisposed)
                return;
            if (!IsHandleCreated)
            {
                // The reply beat the window's handle; it is handled once the handle exists.
                HandleCreated += delegate { BeginInvoke((MethodInvoker)(() => OnConfigLoaded(configurationWindowManager))); };
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)(() => OnConfigLoaded(configurationWindowManager)));
                return;
            }
            // An older request that was replaced is ignored.
            if (configurationWindowManager != _configurationWindowManager)
                return;

            LoadImageCache();
            PopulateCategories();
            if (_listBoxSearchContext.Items.Count == 0)
                populateSearchListBoxContextMenu();
            lstSearchResults.ContextMenuStrip = _listBoxSearchContext;

            // The window edits a copy, so the "current settings" node keeps what came in.
            PrepairedStrategy current = configurationWindowManager.CurrentSettings;
            if (null != current)
            {
                if (_strategy is AlertStrategy)
                    SetStrategy(new AlertStrategy(current));
                else
                    SetStrategy(new TopListStrategy(current));
            }
            txtWindowName.Text = _strategy.WindowName ?? "";

            LoadStrategyTree(current);

            // The panels start with what the strategy uses, or with the beginner lists when it
            // uses nothing yet.
            _visibleAlertsAndFilters.Clear();
            if (null != _alertStrategy)
                foreach (Alert alert in _alertStrategy.Alerts)
                    loadAlertAndFilterList(alert);
            foreach (Filter filter in _strategy.MaxFilters.Keys)
                loadAlertAndFilterList(filter);
            foreach (Filter filter in _strategy.MinFilters.Keys)
                loadAlertAndFilterList(filter);
            foreach (IDisplayColumn column in _strategy.Columns)
                if (column is Filter)
                    loadAlertAndFilterList(column);
            if (null != _topListStrategy && null != _topListStrategy.SortBy)
                loadAlertAndFilterList(_topListStrategy.SortBy);
            if (_visibleAlertsAndFilters.Count == 0)
            {
                if (null != _alertStrategy)
                    foreach (Alert alert in getMostCommonAlerts())
                        if (null != alert)
                            loadAlertAndFilterList(alert);
                foreach (Filter filter in GetBeginnerFilters())
                    loadAlertAndFilterList(filter);
            }
            if (_configuringFromOutside)
            {
                Filter outside = _configurationWindowManager.FindFilter(_outsideInternalCode);
                if (null != outside)
                    loadAlertAndFilterList(outside);
            }

            loadTheExchanges();
            loadTheSymbolLists();
            setSymbolListVisibilities();

            showCurrentSettingsOnStartup();
            searchAlerts();
            searchFilters();
            if (null != _topListStrategy)
                lstSortSetUp();
            loadAllColumnsList();

            _recentChanges.Clear();
            showRecentChanges(this, EventArgs.Empty);
            _loadingComplete = true;
            hideWaitPanel();
        }

        /// <summary>
        /// Fills the strategy tree from the server's folders, with the settings the window came
        /// with as the first entry.
        /// </summary>
        private void LoadStrategyTree(PrepairedStrategy current)
        {
            strategyTreeView.BeginUpdate();
            try
            {
                strategyTreeView.Nodes.Clear();
                _dict.Clear();
                _nodeNameTally = 0;
                _settingsNode = null;
                if (null != current)
                {
                    string text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "THESE_WERE_YOUR_SETTINGS"), "TEXT", "***");
                    _settingsNode = AddStrategyNode(strategyTreeView.Nodes, new CurrentSettingsNode(current, text));
                }
                StrategyNode root = _configurationWindowManager.StrategyTree;
                if (null != root)
                {
                    _into = strategyTreeView.Nodes;
                    foreach (StrategyNode child in root.Children)
                        AddStrategyTree(_into, child);
                }
            }
            finally
            {
                strategyTreeView.EndUpdate();
            }
        }

        private void AddStrategyTree(TreeNodeCollection into, StrategyNode strategyNode)
        {
            TreeNode node = AddStrategyNode(into, strategyNode);
            if (strategyNode.IsFolder())
                foreach (StrategyNode child in strategyNode.Children)
                    AddStrategyTree(node.Nodes, child);
        }

        /// <summary>
        /// Folders use image 0 and strategies image 2; image 1 marks the loaded strategy, and _dict
        /// keeps each node's own image so loadSetRecursive can put it back.
        /// </summary>
        private TreeNode AddStrategyNode(TreeNodeCollection into, StrategyNode strategyNode)
        {
            TreeNode node = new TreeNode(strategyNode.Name);
            node.Name = "node" + (_nodeNameTally++);
            node.Tag = strategyNode;
            node.ToolTipText = strategyNode.Description;
            int imageIndex = strategyNode.IsFolder() ? 0 : 2;
            if (imageIndex >= strategyImageList.Images.Count)
                imageIndex = 0;
            node.ImageIndex = node.SelectedImageIndex = imageIndex;
            _dict[node.Name] = imageIndex;
            into.Add(node);
            return node;
        }

        /// <summary>
        /// Shows the chosen strategy's icons and its filters in words; Load Settings then copies
        /// it into the window.
        /// </summary>
        private void strategyTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            StrategyNode strategyNode = null == e.Node ? null : e.Node.Tag as StrategyNode;
            for (int i = iconFlowLayoutPanel.Controls.Count - 1; i >= 0; i--)
            {
                Control control = iconFlowLayoutPanel.Controls[i];
                if (control != lblStrategyDescriptionLabel)
                {
                    iconFlowLayoutPanel.Controls.RemoveAt(i);
                    control.Dispose();
                }
            }
            testDescribeFiltersRichTextBox.Clear();
            if (null == strategyNode || strategyNode.IsFolder() || null == strategyNode.PrepairedStrategy)
            {
                lblStrategyDescriptionLabel.Text = null == strategyNode ? "" : strategyNode.Description;
                btnLoadSet.Enabled = false;
                return;
            }
            GuiEnvironment.RecordUseCase(_windowPrefix + ".StrategyTree.Select", _sendManager);
            lblStrategyDescriptionLabel.Text = strategyNode.Description;
            iconFlowLayoutPanel.SetFlowBreak(lblStrategyDescriptionLabel, true);
            _selected = strategyNode;
            _images.Clear();
            _imageType.Clear();
            if (null != strategyNode.AlertStrategy)
                foreach (Alert alert in strategyNode.AlertStrategy.Alerts)
                {
                    _images.Add(alert);
                    _imageType.Add(0);
                }
            foreach (Filter filter in strategyNode.PrepairedStrategy.MaxFilters.Keys)
            {
                _images.Add(filter);
                _imageType.Add(1);
            }
            foreach (Filter filter in strategyNode.PrepairedStrategy.MinFilters.Keys)
            {
                _images.Add(filter);
                _imageType.Add(2);
            }
            showImage(_images, _imageType);
            try
            {
                ConfigDemo.DescribeInWords(_configurationWindowManager, strategyNode.PrepairedStrategy, testDescribeFiltersRichTextBox);
            }
            catch (Exception)
            {   // The words are drawn with WPF documents, which are missing under Mono.
                testDescribeFiltersRichTextBox.Text = strategyNode.Description;
            }
            btnLoadSet.Enabled = e.Node != _settingsNode || !_loadingComplete;
        }

        #endregion Loading

        #region Strings and categories

        /// <summary>
        /// The texts of the tabs and buttons in the user's language; a phrase missing from the
        /// configuration keeps the designer's text.
        /// </summary>
        private void PopulateStrings()
        {
            foreach (TabPage tabPage in new TabPage[] { tabStrategy, tabSearch, tabAlerts, tabWindowsSpecificFilters, tabExchange, tabSymbolList, tabColumns, tabSort, tabWindowName, tabColumnOrder })
                tabPage.Text = Phrase(tabPage.Name, tabPage.Text);
            foreach (Control control in new Control[] { btnOK, btnCancel, btnFlip, btnLoadSet, chkUseAdvancedConfig, lblSearchCategory, lblSearchTabTerms, btnHelp, btnFind, btnSortBy, btnSearchClearAll, showMeButton,
                btnAddDefaultAlert, btnSeek, btnShowAll, btnHideUnused, btnAddDefaultFilter, btnFilterSeek, btnFilterShowAll, btnFilterHideUnused, lblMin, lblMax,
                btnCreateNewList, buttonAddListToCommon, chkSymbolListMultiChangeWarning, btnAddDefaultColumn, btnColumnSeek, btnColumnShowAll, btnColumnsHideUnused, lblSelectedColumns,
                btnAddDefaultSort, btnSortSeek, btnSortShowAll, btnSortHideUnused, groupRadio, rdoBiggest, rdoSmallest, lblWindowName, lblChanges, lblSummary, lblWait })
                control.Text = Phrase(control.Name, control.Text);

            _symbolListDispositions.Clear();
            _symbolListDispositions[SymbolListDisposition.ALL] = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "RADIO_ALL"), "TEXT", "***");
            _symbolListDispositions[SymbolListDisposition.ONLY] = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "RADIO_ONLY"), "TEXT", "***");
            _symbolListDispositions[SymbolListDisposition.ExcludeThese] = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "RADIO_EXCLUDE"), "TEXT", "***");
            _symbolListDispositions[SymbolListDisposition.SingleStock] = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "RADIO_SINGLE_SYMBOL"), "TEXT", "***");
            _fillingControls = true;
            try
            {
                cboSelectionCombo.DisplayMember = "Value";
                cboSelectionCombo.ValueMember = "Key";
                cboSelectionCombo.DataSource = new BindingSource(_symbolListDispositions, null);
            }
            finally
            {
                _fillingControls = false;
            }
        }

        /// <summary>
        /// The phrase named after a control (upper case, for example BTNSHOWALL), or the given text.
        /// </summary>
        private string Phrase(string controlName, string defaultText)
        {
            return XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, controlName.ToUpperInvariant()), "TEXT", defaultText);
        }

        /// <summary>
        /// Index 0 of the search category box searches everything; the others are the server's
        /// categories ("Alert" and "Filter" first), shown in the pleasing form.
        /// </summary>
        private void PopulateCategories()
        {
            _categoryList.Clear();
            cboSearchCategory.Items.Clear();
            cboSearchCategory.Items.Add(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "ALL_CATEGORIES"), "TEXT", "***"));
            string[] categories = _configurationWindowManager.Categories ?? new string[0];
            foreach (string raw in categories)
            {
                Category category = new Category();
                category.rawString = raw;
                category.userViewString = GetPleasingCategoryString(raw);
                _categoryList.Add(category);
                cboSearchCategory.Items.Add(category.userViewString);
            }
            cboSearchCategory.SelectedIndex = 0;
        }

        #endregion Strings and categories

        #region Alert and filter panels

        /// <summary>
        /// Builds the alert panel from the visible alerts: icon, check box and, for alerts that take
        /// a quality value, a text box. All three are named by the alert's internal code.
        /// </summary>
        private void searchAlerts()
        {
            if (null == _configurationWindowManager)
                return;
            List<Alert> alerts = _visibleAlertsAndFilters.OfType<Alert>().Where(a => null != a).ToList();
            if (alerts.SequenceEqual(_alertsShown) && alertPanel.Controls.Count > 0 && _alertsShownFor == _strategy)
                return;
            _alertsShown = alerts;
            _alertsShownFor = _strategy;
            _fillingControls = true;
            FitInPage(alertPanel);
            alertPanel.SuspendLayout();
            try
            {
                ClearPanel(alertPanel);
                int top = 0;
                int textBoxWidth = 60;
                foreach (Alert alert in alerts)
                {
                    alertPanel.Controls.Add(MakeIcon(alert.InternalCode, alert.Description, top, () => _imageCacheManager.GetAlert(alert.InternalCode, false), "Alert", ""));

                    CheckBox checkBox = new CheckBox();
                    checkBox.Name = alert.InternalCode;
                    checkBox.Text = alert.Description;
                    checkBox.AutoSize = true;
                    checkBox.UseMnemonic = false;
                    checkBox.Location = new Point(ICON_WIDTH + 8, top + 3);
                    checkBox.Checked = null != _alertStrategy && _alertStrategy.Alerts.Contains(alert);
                    checkBox.MouseClick += ckAlert_MouseClick;
                    toolTip.SetToolTip(checkBox, alert.Description);
                    alertPanel.Controls.Add(checkBox);

                    if (alert.HasFilter())
                    {
                        TextBox textBox = new TextBox();
                        textBox.Name = alert.InternalCode;
                        textBox.Width = textBoxWidth;
                        textBox.Location = new Point(Math.Max(checkBox.Right + 10, alertPanel.ClientSize.Width - textBoxWidth - 25), top + 1);
                        textBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                        string quality;
                        if (null != _alertStrategy && _alertStrategy.AlertQuality.TryGetValue(alert, out quality))
                            textBox.Text = ShownValue(quality);
                        textBox.TextChanged += txtAlert_TextChanged;
                        toolTip.SetToolTip(textBox, alert.FilterDescription);
                        alertPanel.Controls.Add(textBox);
                    }
                    top += ROW_HEIGHT;
                }
                ReDisplayAlerts();
            }
            finally
            {
                alertPanel.ResumeLayout();
                _fillingControls = false;
            }
        }

        /// <summary>
        /// Builds the filter panel from the visible filters: icon (named WSF_ plus the max code),
        /// label (named by the internal code) and the min and max boxes (named by the min and max
        /// codes). Values come from the strategy, or from the combined values when several
        /// strategies are edited at once.
        /// </summary>
        private void searchFilters()
        {
            if (null == _configurationWindowManager)
                return;
            List<Filter> filters = _visibleAlertsAndFilters.OfType<Filter>().Where(f => null != f && isFilterValid(f)).ToList();
            if (filters.SequenceEqual(_filtersShown) && filtersPanel.Controls.Count > 0 && _filtersShownFor == _strategy && _filtersShownWidth == filtersPanel.Width)
                return;
            _filtersShown = filters;
            _filtersShownFor = _strategy;
            bool combined = _configurationType == ConfigurationType.Custom || _configurationType == ConfigurationType.Multi;
            _fillingControls = true;
            FitInPage(filtersPanel);
            // The width the rows are placed for is taken once the panel fits its page, and
            // without its scroll bar, which comes and goes with the rows: a width that changed
            // only by those makes the tab's Enter rebuild the rows, disposing the box being clicked.
            _filtersShownWidth = filtersPanel.Width;
            filtersPanel.SuspendLayout();
            try
            {
                ClearPanel(filtersPanel);
                int top = 0;
                int boxWidth = 60;
                int maxLeft = Math.Max(200, filtersPanel.ClientSize.Width - boxWidth - 25);
                int minLeft = maxLeft - boxWidth - 10;
                foreach (Filter filter in filters)
                {
                    string code = filter.MaxCode;
                    filtersPanel.Controls.Add(MakeIcon("WSF_" + filter.MaxCode, filter.LongDescription, top, () => _imageCacheManager.GetFilter(code, false), "Filter", filter.InternalCode));

                    Label label = new Label();
                    label.Name = filter.InternalCode;
                    label.Text = filter.Description + " (" + filter.Units + ")";
                    label.UseMnemonic = false;
                    label.AutoEllipsis = true;
                    label.Location = new Point(ICON_WIDTH + 8, top + 4);
                    label.Size = new Size(Math.Max(50, minLeft - label.Left - 5), ROW_HEIGHT - 6);
                    toolTip.SetToolTip(label, filter.LongDescription);
                    filtersPanel.Controls.Add(label);

                    filtersPanel.Controls.Add(MakeFilterBox(filter.MinCode, minLeft, top, boxWidth,
                        combined ? _multiCombinedMinFilters : _strategy.MinFilters, filter));
                    filtersPanel.Controls.Add(MakeFilterBox(filter.MaxCode, maxLeft, top, boxWidth,
                        combined ? _multiCombinedMaxFilters : _strategy.MaxFilters, filter));
                    top += ROW_HEIGHT;
                }
                lblMin.Left = filtersPanel.Left + minLeft;
                lblMax.Left = filtersPanel.Left + maxLeft;
                ReDisplayFilters();
            }
            finally
            {
                filtersPanel.ResumeLayout();
                _fillingControls = false;
            }
            // A filter configured from outside gets its new value now, as a user change.
            if (_configuringFromOutside)
            {
                setAlertAndFilterBoxes(_strategy);
                scrollToItem(_outsideICode, filtersPanel);
                recolorLabels(filtersPanel);
                highLightLabels(filtersPanel, _outsideInternalCode);
            }
        }

        private TextBox MakeFilterBox(string name, int left, int top, int width, Dictionary<Filter, string> values, Filter filter)
        {
            TextBox textBox = new TextBox();
            textBox.Name = name;
            textBox.Width = width;
            textBox.Location = new Point(left, top + 1);
            textBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            string value;
            if (null != values && values.TryGetValue(filter, out value) && null != value)
            {
                if (value == MULTIPLE_VALUES)
                    textBox.BackColor = Color.LightGray;
                else
                    textBox.Text = ShownValue(value);
            }
            string tooltip;
            if (_multiFilterTooltipText.TryGetValue(name, out tooltip))
                toolTip.SetToolTip(textBox, tooltip);
            textBox.TextChanged += txtMinMax_TextChanged;
            return textBox;
        }

        /// <summary>
        /// A value in the server's format shown in the local one; other text as it is.
        /// </summary>
        private static string ShownValue(string value)
        {
            double number;
            if (ServerFormats.TryParse(value, out number))
                return number.ToString();
            return value;
        }

        /// <summary>
        /// An icon whose image is loaded through its DoUpdate tag, with the right-click menu of its
        /// kind. A left click finds the item (pictureBox_MouseClick).
        /// </summary>
        private PictureBox MakeIcon(string name, string toolTipText, int top, Func<Image> image, string type, string value)
        {
            PictureBox picbox = new PictureBox();
            picbox.Name = name;
            picbox.Size = new Size(ICON_WIDTH, ICON_HEIGHT);
            picbox.SizeMode = PictureBoxSizeMode.CenterImage;
            picbox.Location = new Point(2, top);
            picbox.Tag = new DoUpdate(() => { picbox.Image = image(); });
            picbox.ContextMenuStrip = createIconPopup(type, "", value);
            picbox.ContextMenuStrip.Name = name;
            picbox.MouseClick += pictureBox_MouseClick;
            toolTip.SetToolTip(picbox, toolTipText);
            return picbox;
        }

        /// <summary>
        /// Mono lays out the designer's panels, anchored on all sides, before their tab page has
        /// its size, and they end up far wider and taller than the page; the boxes placed at their
        /// right edge are then out of sight. The page's buttons anchored to its bottom are pushed
        /// below it as far, so the whole tab looks empty; those anchored to its right edge are
        /// pushed past it, and the boxes stretched across it are as much too wide. This keeps such
        /// a panel, its buttons and boxes inside their page.
        /// </summary>
        private static void FitInPage(Control panel, bool fitAgainOnceSized = true)
        {
            Control page = panel.Parent;
            if (null == page)
                return;
            if (fitAgainOnceSized)
            {
                // Mono may give the page its size only later, when its tab control lays it out, and
                // the anchors then carry along what was fitted to the earlier size; so the page is
                // fitted once more at the next size it gets.
                EventHandler sized = null;
                sized = delegate { page.SizeChanged -= sized; FitInPage(panel, false); };
                page.SizeChanged += sized;
            }
            List<Control> below = page.Controls.Cast<Control>().Where(c => (c.Anchor & (AnchorStyles.Top | AnchorStyles.Bottom)) == AnchorStyles.Bottom && c.Bottom > page.ClientSize.Height).ToList();
            int over = below.Count == 0 ? 0 : below.Max(c => c.Bottom) - page.ClientSize.Height + panel.Margin.Bottom;
            foreach (Control control in below)
                control.Top -= over;
            panel.Height -= over;
            List<Control> past = page.Controls.Cast<Control>().Where(c => (c.Anchor & (AnchorStyles.Left | AnchorStyles.Right)) == AnchorStyles.Right && c.Right > page.ClientSize.Width).ToList();
            int overRight = past.Count == 0 ? 0 : past.Max(c => c.Right) - page.ClientSize.Width + panel.Margin.Right;
            foreach (Control control in past)
                control.Left -= overRight;
            foreach (Control control in page.Controls.Cast<Control>().Where(c => (c.Anchor & (AnchorStyles.Left | AnchorStyles.Right)) == (AnchorStyles.Left | AnchorStyles.Right) && c.Right > page.ClientSize.Width))
                control.Width = Math.Max(100, page.ClientSize.Width - control.Left - control.Margin.Right);
            if (panel.Bottom > page.ClientSize.Height)
                panel.Height = Math.Max(50, page.ClientSize.Height - panel.Top - panel.Margin.Bottom);
        }

        private static void ClearPanel(Panel panel)
        {
            List<Control> old = panel.Controls.Cast<Control>().ToList();
            panel.Controls.Clear();
            foreach (Control control in old)
                control.Dispose();
        }

        /// <summary>
        /// Replaces the visible alerts and filters with the given list.
        /// </summary>
        private void reloadAlertFilterList(List<object> alertsAndFilters)
        {
            List<object> copy = new List<object>(alertsAndFilters);
            _visibleAlertsAndFilters.Clear();
            foreach (object item in copy)
                loadAlertAndFilterList(item);
        }

        /// <summary>
        /// The filters named by the CODE entries of BEGINNER_FILTERS; unknown codes are skipped.
        /// </summary>
        private List<Filter> GetBeginnerFilters()
        {
            List<Filter> filters = new List<Filter>();
            foreach (XmlElement e in XmlHelper.Enum(_begFilters))
            {
                Filter filter = _configurationWindowManager.FindFilter(XmlHelper.Property(e, "CODE", ""));
                if (null != filter)
                    filters.Add(filter);
            }
            return filters;
        }

        /// <summary>
        /// A filter is in use when it has a min or max value, sorts the top list or is a column.
        /// </summary>
        private bool IsFilterUsed(Filter filter)
        {
            if (HasValue(_strategy.MinFilters, filter) || HasValue(_strategy.MaxFilters, filter))
                return true;
            if (HasValue(_multiStrategyChanges.MinFilters, filter) || HasValue(_multiStrategyChanges.MaxFilters, filter))
                return true;
            if (null != _topListStrategy && filter.Equals(_topListStrategy.SortBy))
                return true;
            return _strategy.Columns.Contains(filter);
        }

        private static bool HasValue(Dictionary<Filter, string> values, Filter filter)
        {
            string value;
            return null != values && values.TryGetValue(filter, out value) && !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Adds every alert (alerts true) or every filter of this kind of window to the visible
        /// list.
        /// </summary>
        private void ShowAll(bool alerts)
        {
            if (null == _configurationWindowManager)
                return;
            if (alerts)
            {
                foreach (Alert alert in _configurationWindowManager.AlertsInOrder)
                    loadAlertAndFilterList(alert);
            }
            else
            {
                foreach (Filter filter in _configurationWindowManager.FiltersInOrder)
                    if (isFilterValid(filter))
                        loadAlertAndFilterList(filter);
            }
        }

        /// <summary>
        /// Keeps the visible alerts and only the filters in use.
        /// </summary>
        private void HideUnusedFilters()
        {
            List<object> kept = new List<object>();
            foreach (object item in _visibleAlertsAndFilters)
            {
                Filter filter = item as Filter;
                if (null == filter || IsFilterUsed(filter))
                    kept.Add(item);
            }
            reloadAlertFilterList(kept);
        }

        private void tabAlerts_Enter(object sender, EventArgs e)
        {
            if (_needToInitializeAlertPanel || alertPanel.Controls.Count == 0)
            {
                _needToInitializeAlertPanel = false;
                searchAlerts();
            }
            _firstAlertsView = false;
        }

        private void tabWindowsSpecificFilters_Enter(object sender, EventArgs e)
        {
            // Also when the panel got its real width since the rows were placed.
            if (_needToInitializeFilterPanel || filtersPanel.Controls.Count == 0 || _filtersShownWidth != filtersPanel.Width)
            {
                _needToInitializeFilterPanel = false;
                searchFilters();
            }
            _firstFilterView = false;
        }

        private void btnShowAll_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.ShowAll", _sendManager);
            bool okStatus = btnOK.Enabled;
            ShowAll(true);
            searchAlerts();
            btnShowAll.Enabled = false;
            btnHideUnused.Enabled = true;
            btnAddDefaultAlert.Enabled = false;
            btnOK.Enabled = okStatus || _fromScratch;
        }

        private void btnBegAlert_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.AddDefaultAlerts", _sendManager);
            foreach (Alert alert in getMostCommonAlerts())
                if (null != alert)
                    loadAlertAndFilterList(alert);
            searchAlerts();
            btnAddDefaultAlert.Enabled = false;
            btnHideUnused.Enabled = true;
        }

        private void btnBegFilter_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.AddDefaultFilters", _sendManager);
            AddBeginnerFilters();
            searchFilters();
            btnAddDefaultFilter.Enabled = false;
            btnFilterHideUnused.Enabled = true;
        }

        private void btnFilterShowAll_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.FilterShowAll", _sendManager);
            ShowAll(false);
            searchFilters();
            btnFilterShowAll.Enabled = false;
            btnFilterHideUnused.Enabled = true;
        }

        private void btnFilterHideUnused_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.FilterHideUnused", _sendManager);
            HideUnusedFilters();
            searchFilters();
            btnFilterShowAll.Enabled = true;
            btnAddDefaultFilter.Enabled = true;
            btnFilterHideUnused.Enabled = false;
        }

        private void btnBegSort_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.AddDefaultSort", _sendManager);
            AddBeginnerFilters();
            lstSortSetUp();
            btnAddDefaultSort.Enabled = false;
            btnSortHideUnused.Enabled = true;
        }

        private void btnSortShowAll_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.SortShowAll", _sendManager);
            ShowAll(false);
            lstSortSetUp();
            btnSortShowAll.Enabled = false;
            btnSortHideUnused.Enabled = true;
        }

        private void btnSortHideUnused_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.SortHideUnused", _sendManager);
            HideUnusedFilters();
            lstSortSetUp();
            btnSortShowAll.Enabled = true;
            btnAddDefaultSort.Enabled = true;
            btnSortHideUnused.Enabled = false;
        }

        private void btnBegColumn_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.AddDefaultColumns", _sendManager);
            AddBeginnerFilters();
            loadAllColumnsList();
            btnAddDefaultColumn.Enabled = false;
            btnColumnsHideUnused.Enabled = true;
        }

        private void btnColumnShowAll_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.ColumnShowAll", _sendManager);
            ShowAll(false);
            loadAllColumnsList();
            btnColumnShowAll.Enabled = false;
            btnColumnsHideUnused.Enabled = true;
        }

        private void btnColumnsHideUnused_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.ColumnsHideUnused", _sendManager);
            HideUnusedFilters();
            loadAllColumnsList();
            btnColumnShowAll.Enabled = true;
            btnAddDefaultColumn.Enabled = true;
            btnColumnsHideUnused.Enabled = false;
        }

        private void AddBeginnerFilters()
        {
            if (null == _configurationWindowManager)
                return;
            foreach (Filter filter in GetBeginnerFilters())
                loadAlertAndFilterList(filter);
        }

        #endregion Alert and filter panels

        #region Menus

        /// <summary>
        /// The right-click menu of an alert or filter icon. The items call the same handlers as the
        /// search tab's menu; the caller names the strip after the icon so the handlers can tell
        /// which item was clicked.
        /// </summary>
        private ContextMenuStrip createIconPopup(string type, string name, string value)
        {
            ContextMenuStrip strip = new ContextMenuStrip();
            strip.Name = name;
            AddPopupItem(strip, "HELP", "Help");
            ToolStripItem add = AddPopupItem(strip, "ADD", "Add");
            add.Enabled = !_isSingleStock && !_columnChooserMode;
            if (type == "Filter")
            {
                ToolStripItem column = AddPopupItem(strip, "SHOW_AS_COLUMN", "ShowAsColumn");
                column.Enabled = !_dontShowColumns;
                if (_configurationType == ConfigurationType.TopList && !_isSingleStock)
                    AddPopupItem(strip, "SORT_BY", "SortBy");
                if (ConfigDemoUserControl.Available(value))
                {
                    ToolStripItem showMe = AddPopupItem(strip, "SHOW_ME", "ShowMe");
                    showMe.Image = cbtImageList.Images.Count > 0 ? cbtImageList.Images[0] : null;
                }
            }
            return strip;
        }

        private ToolStripItem AddPopupItem(ContextMenuStrip strip, string phrase, string action)
        {
            ToolStripItem item = strip.Items.Add(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, phrase), "TEXT", "***"), null, searchPopup);
            item.Tag = action;
            return item;
        }

        /// <summary>
        /// Runs a menu item of the search results or of an icon. Icon items carry their action in
        /// Tag; the search menu's items are Help, Add, Show as Column, Sort By and Show Me in that
        /// order.
        /// </summary>
        private void searchPopup(object sender, EventArgs e)
        {
            ToolStripItem item = sender as ToolStripItem;
            if (null == item)
                return;
            string action = item.Tag as string;
            if (null == action && null != item.Owner)
            {
                string[] order = { "Help", "Add", "ShowAsColumn", "SortBy", "ShowMe" };
                int index = item.Owner.Items.IndexOf(item);
                action = index >= 0 && index < order.Length ? order[index] : null;
            }
            switch (action)
            {
                case "Help":
                    btnHelp_Click(sender, e);
                    break;
                case "Add":
                    btnFind_Click(sender, e);
                    break;
                case "ShowAsColumn":
                    btnShowColumn_Click(sender, e);
                    break;
                case "SortBy":
                    btnSortBy_Click(sender, e);
                    break;
                case "ShowMe":
                    showMeButton_Click(sender, e);
                    break;
            }
        }

        /// <summary>
        /// Shows the filter in the "show me" demo (its in-words, histogram and registered views)
        /// with its current min and max; OK copies the demo's values back into the filter boxes.
        /// </summary>
        private void LaunchConfigDemo(Filter filter)
        {
            if (null == filter)
                return;
            loadAlertAndFilterList(filter);
            searchFilters();
            using (Form demo = new Form())
            {
                // The views read the bounds as they are built, so the boxes are filled first.
                ConfigDemoUserControl control = new ConfigDemoUserControl();
                control.MinText = getFilterInfoFromConfig(filter.InternalCode, true);
                control.MaxText = getFilterInfoFromConfig(filter.InternalCode, false);
                control.Initialize(new Initializer { Filter = filter, ConnectionMaster = _connectionMaster,
                    ConfigurationWindowManager = _configurationWindowManager, CurrentStrategy = _strategy, WindowPrefix = _windowPrefix });
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 32 };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                buttons.Controls.AddRange(new Control[] { ok, cancel });
                demo.ClientSize = new Size(control.Width, control.Height + buttons.Height);
                control.Dock = DockStyle.Fill;
                demo.Controls.Add(control);
                demo.Controls.Add(buttons);
                demo.Text = filter.Description;
                demo.Icon = GuiEnvironment.DefaultIcon.Icon;
                demo.AcceptButton = ok;
                demo.CancelButton = cancel;
                demo.StartPosition = FormStartPosition.CenterParent;
                if (demo.ShowDialog(this) == DialogResult.OK)
                {
                    putFilterInfoToConfig(filter.InternalCode, control.MinText, control.MaxText);
                    tabStrategies.SelectedTab = tabWindowsSpecificFilters;
                }
            }
        }

        #endregion Menus

        #region Exchanges and symbol lists

        private bool IsMultiEdit
        {
            get { return _loadedMultiStrategies.Count > 0; }
        }

        /// <summary>
        /// One check box per exchange, ticked when the strategy uses it. When several strategies
        /// are edited at once a box used by only some of them shows as undecided, with a tooltip
        /// that names them.
        /// </summary>
        private void loadTheExchanges()
        {
            if (null == _configurationWindowManager || null == _strategy)
                return;
            if (null == _exchangePanel)
            {
                _exchangePanel = new FlowLayoutPanel();
                _exchangePanel.Dock = DockStyle.Fill;
                _exchangePanel.FlowDirection = FlowDirection.TopDown;
                _exchangePanel.WrapContents = false;
                _exchangePanel.AutoScroll = true;
                tabExchange.Controls.Add(_exchangePanel);
            }
            _fillingControls = true;
            _exchangePanel.SuspendLayout();
            try
            {
                ClearPanel(_exchangePanel);
                foreach (Exchange exchange in _configurationWindowManager.ExchangesInOrder)
                {
                    CheckBox checkBox = new CheckBox();
                    checkBox.Name = exchange.InternalCode;
                    checkBox.Text = exchange.Description;
                    checkBox.Tag = exchange;
                    checkBox.AutoSize = true;
                    checkBox.UseMnemonic = false;
                    MultiSelectStatus status;
                    if (IsMultiEdit && _exchangeMultiSelectStatus.TryGetValue(exchange, out status))
                    {
                        checkBox.ThreeState = status == MultiSelectStatus.Some;
                        checkBox.CheckState = status == MultiSelectStatus.All ? CheckState.Checked
                            : status == MultiSelectStatus.Some ? CheckState.Indeterminate : CheckState.Unchecked;
                        string tooltip;
                        if (_multiExchangeToolTips.TryGetValue(exchange, out tooltip))
                            toolTip.SetToolTip(checkBox, tooltip);
                    }
                    else
                        checkBox.Checked = _strategy.Exchanges.Contains(exchange);
                    checkBox.CheckStateChanged += exchangeCheckBox_CheckStateChanged;
                    _exchangePanel.Controls.Add(checkBox);
                }
            }
            finally
            {
                _exchangePanel.ResumeLayout();
                _fillingControls = false;
            }
        }

        private void exchangeCheckBox_CheckStateChanged(object sender, EventArgs e)
        {
            if (_fillingControls)
                return;
            CheckBox checkBox = (CheckBox)sender;
            if (checkBox.CheckState == CheckState.Indeterminate)
                return;
            checkBox.ThreeState = false;
            Exchange exchange = (Exchange)checkBox.Tag;
            if (checkBox.Checked)
            {
                _strategy.Exchanges.Add(exchange);
                _multiExchangesToRemove.Remove(exchange);
                if (IsMultiEdit)
                    _multiExchangesToAdd.Add(exchange);
            }
            else
            {
                _strategy.Exchanges.Remove(exchange);
                _multiExchangesToAdd.Remove(exchange);
                if (IsMultiEdit)
                    _multiExchangesToRemove.Add(exchange);
            }
            if (IsMultiEdit)
                _exchangeMultiSelectStatus[exchange] = checkBox.Checked ? MultiSelectStatus.All : MultiSelectStatus.None;
            if (!isDuplicatePresent(checkBox.Name))
                _recentChanges.AddFirst(checkBox.Name);
            btnOK.Enabled = true;
        }

        /// <summary>
        /// Fills the symbol list tree with every list, the common lists box with the common lists
        /// and those the strategy uses (ticked when used), and the disposition and single symbol
        /// from the strategy.
        /// </summary>
        private void loadTheSymbolLists()
        {
            if (null == _configurationWindowManager || null == _strategy)
                return;
            _tvSymbolList.ClearSymbolLists();
            _tvSymbolList.AddSymbolLists(new HashSet<SymbolList>(_configurationWindowManager.SymbolListsInOrder.Where(list => null != list)));
            LoadCommonSymbolLists();

            _panelCommonSymbolLists.Controls.Clear();
            HashSet<SymbolList> shown = new HashSet<SymbolList>(_commonSymbolLists.Where(list => null != list));
            foreach (SymbolList list in _strategy.SymbolLists)
                if (null != list)
                    shown.Add(list);
            foreach (SymbolList list in _configurationWindowManager.SymbolListsInOrder)
            {
                if (!shown.Contains(list))
                    continue;
                bool used = _strategy.SymbolLists.Contains(list);
                _panelCommonSymbolLists.AddSymbolList(list, used);
                if (used)
                    _tvSymbolList.HighlightAndSelectNode(list);
                else
                    _tvSymbolList.HighlightNode(list);
            }
            if (IsMultiEdit)
                _panelCommonSymbolLists.setSymbolListMultiSelectStatus(_symbolListMultiSelectStatus
                    .Where(pair => shown.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value));

            _fillingControls = true;
            try
            {
                if (cboSelectionCombo.Items.Count != 0)
                    cboSelectionCombo.SelectedValue = _strategy.SymbolListDisposition;
                if (_strategy.SymbolListDisposition == SymbolListDisposition.SingleStock && !string.IsNullOrEmpty(_strategy.SingleSymbol))
                    _symbolLookup.SetSymbol(_strategy.SingleSymbol);
            }
            finally
            {
                _fillingControls = false;
            }
        }

        /// <summary>
        /// A single symbol shows the symbol box; the other choices show the lists.
        /// </summary>
        private void setSymbolListVisibilities()
        {
            bool singleSymbol = cboSelectionCombo.Items.Count != 0 && null != cboSelectionCombo.SelectedValue
                && (SymbolListDisposition)cboSelectionCombo.SelectedValue == SymbolListDisposition.SingleStock;
            _symbolLookup.Visible = singleSymbol;
            _panelCommonSymbolLists.Visible = !singleSymbol;
            buttonAddListToCommon.Visible = !singleSymbol;
            btnCreateNewList.Visible = !singleSymbol && !GuiEnvironment.InHostedEnvironment;
        }

        private void cboSelectionCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_fillingControls || null == _strategy || !(cboSelectionCombo.SelectedValue is SymbolListDisposition))
                return;
            _strategy.SymbolListDisposition = (SymbolListDisposition)cboSelectionCombo.SelectedValue;
            setSymbolListVisibilities();
        }

        private void cboSelectionCombo_SelectionChangeCommitted(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowPrefix + ".SymbolListDisposition", _sendManager);
            _multiEditSymbolListChanges = true;
            btnOK.Enabled = true;
        }

        #endregion Exchanges and symbol lists

        #region Summary

        /// <summary>
        /// The summary tab: the strategy's icons in the summary box, and the recent changes, newest
        /// first, each with its icon and a line saying what it is now.
        /// </summary>
        private void showRecentChanges(object sender, EventArgs e)
        {
            if (null == _configurationWindowManager || null == _strategy)
                return;
            pnlRecentChanges.SuspendLayout();
            try
            {
                ClearPanel(pnlRecentChanges);
                foreach (string name in _recentChanges)
                {
                    Func<Image> image;
                    string text = DescribeChange(name, out image);
                    if (null == text)
                        continue;
                    PictureBox picbox = new PictureBox();
                    picbox.Size = new Size(ICON_WIDTH, ICON_HEIGHT);
                    picbox.SizeMode = PictureBoxSizeMode.CenterImage;
                    if (null != image)
                        picbox.Tag = new DoUpdate(() => { picbox.Image = image(); });
                    Label label = new Label();
                    label.Text = text;
                    label.AutoSize = true;
                    label.UseMnemonic = false;
                    label.Margin = new Padding(3, 6, 3, 3);
                    pnlRecentChanges.Controls.Add(picbox);
                    pnlRecentChanges.Controls.Add(label);
                    pnlRecentChanges.SetFlowBreak(label, true);
                }
                ReDisplayRecentChanges();
            }
            finally
            {
                pnlRecentChanges.ResumeLayout();
            }

            ClearPanel(pnlSummary);
            if (null != _alertStrategy)
                foreach (Alert alert in _alertStrategy.Alerts)
                    AddSummaryIcon(alert.Description, () => _imageCacheManager.GetAlert(alert.InternalCode, false));
            foreach (KeyValuePair<Filter, string> pair in _strategy.MinFilters)
                if (!string.IsNullOrEmpty(pair.Value))
                    AddSummaryIcon("Min " + pair.Key.Description + " = " + ShownValue(pair.Value), () => _imageCacheManager.GetFilter(pair.Key.MinCode, false));
            foreach (KeyValuePair<Filter, string> pair in _strategy.MaxFilters)
                if (!string.IsNullOrEmpty(pair.Value))
                    AddSummaryIcon("Max " + pair.Key.Description + " = " + ShownValue(pair.Value), () => _imageCacheManager.GetFilter(pair.Key.MaxCode, false));
            LayoutSummaryIcons();
            ReDisplaySummary();
        }

        /// <summary>
        /// What a recent change (the name of the control that changed) is now, or null when the
        /// name is no longer known.
        /// </summary>
        private string DescribeChange(string name, out Func<Image> image)
        {
            image = null;
            Alert alert = _configurationWindowManager.FindAlert(name);
            if (null != alert && alert.InternalCode == name)
            {
                image = () => _imageCacheManager.GetAlert(alert.InternalCode, false);
                bool on = null != _alertStrategy && _alertStrategy.Alerts.Contains(alert);
                string text = (on ? "+ " : "- ") + alert.Description;
                string quality;
                if (null != _alertStrategy && _alertStrategy.AlertQuality.TryGetValue(alert, out quality) && !string.IsNullOrEmpty(quality))
                    text += "; " + alert.FilterDescription + " = " + ShownValue(quality);
                return text;
            }
            if (name.Length > 3 && (name.StartsWith("Min") || name.StartsWith("Max")))
            {
                Filter filter = _configurationWindowManager.FindFilter(name.Substring(3));
                if (null != filter)
                {
                    bool min = name.StartsWith("Min");
                    image = () => _imageCacheManager.GetFilter(name, false);
                    string value;
                    (min ? _strategy.MinFilters : _strategy.MaxFilters).TryGetValue(filter, out value);
                    return (min ? "Min " : "Max ") + filter.Description + " = " + (string.IsNullOrEmpty(value) ? "" : ShownValue(value));
                }
            }
            Exchange exchange = _configurationWindowManager.FindExchange(name);
            if (null != exchange)
                return (_strategy.Exchanges.Contains(exchange) ? "+ " : "- ") + exchange.Description;
            return null;
        }

        private void AddSummaryIcon(string text, Func<Image> image)
        {
            PictureBox picbox = new PictureBox();
            picbox.Size = new Size(ICON_WIDTH, ICON_HEIGHT);
            picbox.SizeMode = PictureBoxSizeMode.CenterImage;
            picbox.Tag = new DoUpdate(() => { picbox.Image = image(); });
            toolTip.SetToolTip(picbox, text);
            pnlSummary.Controls.Add(picbox);
        }

        /// <summary>
        /// Places the summary icons in rows across the summary box.
        /// </summary>
        private void LayoutSummaryIcons()
        {
            int left = 2;
            int top = 2;
            foreach (Control control in pnlSummary.Controls)
            {
                if (left + control.Width > pnlSummary.ClientSize.Width && left > 2)
                {
                    left = 2;
                    top += ICON_HEIGHT + 2;
                }
                control.Location = new Point(left, top);
                left += control.Width + 2;
            }
        }

        private void tabWindowName_Layout(object sender, LayoutEventArgs e)
        {
            LayoutSummaryIcons();
        }

        private void tabWindowName_Resize(object sender, EventArgs e)
        {
            LayoutSummaryIcons();
        }

        /// <summary>
        /// The image cache calls this from its own thread whenever icons arrive; one redraw is
        /// queued at a time.
        /// </summary>
        private void _imageCacheManager_CachedImageAvailable()
        {
            if (_imageUpdatePending || IsDisposed || !IsHandleCreated)
                return;
            _imageUpdatePending = true;
            BeginInvoke((MethodInvoker)delegate
            {
                _imageUpdatePending = false;
                if (IsDisposed)
                    return;
                ReDisplayImages();
                ReDisplayAlerts();
                ReDisplayFilters();
                ReDisplayRecentChanges();
                ReDisplaySummary();
            });
        }

        #endregion Summary
    }
}
