/*
 * Shows, compares and flips strategies in the configuration dialog, and closes the dialog on OK.
 * When a previous strategy is reopened, its alerts and filters become icons, and in multi-strategy
 * mode one combined value is worked out per filter across several loaded strategies. Flipping
 * replaces the strategy with its opposite, records the codes that differ and toggles a name
 * prefix. The setup methods clear _loadingComplete while they fill the lists through
 * loadAlertAndFilterList, and set it again at the end. Icons and the parallel lists
 * _images/_imageType (0 alert, 1 max filter, 2 min filter) feed showImage, and each icon's Tag
 * holds a DoUpdate delegate that the ReDisplay methods run to load images from the image cache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.Linq;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.XML;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI
{
    public partial class ConfigWindow : Form
    {
        // When switching to and from a strategy, this method is called
        private void showCurrentSettingsOnStartup()
        {
            // btnFlip_Click returns early while this flag is false, so flips are ignored until the
            // flag is set again at the end of this method.
            _loadingComplete = false;
            if (_configurationType == ConfigurationType.AlertsFilters)
            {
                // if coming from the main window
                if (_settingsNode != null)
                {
                    _settingsNode.ImageIndex = 1;
                    // The stored settings are already on screen, so Load Set is disabled here;
                    // btnFlip_Click enables it again and LoadSelectedStrategy disables it after
                    // loading.
                    btnLoadSet.Enabled = false;

                    // The tree node's Tag holds the StrategyNode whose prepared strategy supplies
                    // the window name and the alert strategy read below.
                    StrategyNode selectedNode = _settingsNode.Tag as StrategyNode;
                    txtWindowName.Text = selectedNode.PrepairedStrategy.WindowName;

                    // _images and _imageType are parallel lists that showImage reads by the same
                    // index, so both are cleared together and every Add below pairs one object
                    // with one type code.
                    _images.Clear();
                    _imageType.Clear();

                    lblStrategyDescriptionLabel.Text =
                        XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "THESE_WERE_YOUR_SETTINGS"), "TEXT", "***");
                    // prepare display
                    this.iconFlowLayoutPanel.SetFlowBreak(this.lblStrategyDescriptionLabel, true);

                    // alerts
                    foreach (Alert alert in selectedNode.AlertStrategy.Alerts)
                    {
                        _images.Add(alert);
                        // Type 0 marks an alert; showImage treats any object that is not a Filter
                        // as an Alert.
                        _imageType.Add(0);
                        loadAlertAndFilterList(alert);
                    }
                    // max filters
                    foreach (KeyValuePair<Filter, string> maxFilter in selectedNode.AlertStrategy.MaxFilters)
                    {
                        _images.Add(maxFilter.Key);
                        // Type 1 makes showImage use the filter's MaxCode for the icon name,
                        // tooltip and image.
                        _imageType.Add(1);
                        loadAlertAndFilterList(maxFilter.Key);
                    }
                    // min filters
                    foreach (KeyValuePair<Filter, string> minFilter in selectedNode.AlertStrategy.MinFilters)
                    {
                        _images.Add(minFilter.Key);
                        // Type 2, or any code other than 1, makes showImage use the filter's
                        // MinCode.
                        _imageType.Add(2);
                        loadAlertAndFilterList(minFilter.Key);
                    }
                    // In this mode the columns come from _strategy rather than from the selected
                    // node, and they go to the list only, not to the icon panel.
                    foreach (IDisplayColumn column in _strategy.Columns)
                    {
                        loadAlertAndFilterList(column);
                    }

                    // showImage reads _selected for the values in its tooltips, so it must be set
                    // before the call below.
                    _selected = selectedNode;
                    _currentAlert = selectedNode.AlertStrategy;

                    showImage(_images, _imageType);
                    searchAlerts();
                    searchFilters();
                }

            }
            else if (_configurationType == ConfigurationType.TopLists)
            {
                if (_settingsNode != null)
                {
                    _settingsNode.ImageIndex = 1;
                    btnLoadSet.Enabled = false;

                    StrategyNode selectedNode = _settingsNode.Tag as StrategyNode;
                    // In top-list mode the node's TopListStrategy becomes the current strategy,
                    // and its own columns are read below.
                    _currentTopList = selectedNode.TopListStrategy;
                    txtWindowName.Text = _currentTopList.WindowName;

                    lblStrategyDescriptionLabel.Text =
                        XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "THESE_WERE_YOUR_SETTINGS"), "TEXT", "***");


                    _images.Clear();
                    _imageType.Clear();

                    // prepare display
                    this.iconFlowLayoutPanel.SetFlowBreak(this.lblStrategyDescriptionLabel, true);

                    //max filters
                    foreach (KeyValuePair<Filter, string> maxFilter in _currentTopList.MaxFilters)
                    {
                        _images.Add(maxFilter.Key);
                        _imageType.Add(1);
                        loadAlertAndFilterList(maxFilter.Key);
                    }
                    // min filters
                    foreach (KeyValuePair<Filter, string> minFilter in _currentTopList.MinFilters)
                    {
                        _images.Add(minFilter.Key);
                        _imageType.Add(2);
                        loadAlertAndFilterList(minFilter.Key);
                    }

                    // columns
                    foreach (IDisplayColumn column in _currentTopList.Columns)
                    {
                        // Only columns that are Filters are passed on here, while the alerts
                        // branch passes every column.
                        if (column is Filter)
                        {
                            loadAlertAndFilterList(column);
                        }
                    }

                    _selected = selectedNode;

                    showImage(_images, _imageType);
                    setAlertAndFilterBoxes(_currentTopList);
                    // _recentChanges is cleared after the boxes are filled, so the recent-changes
                    // list starts empty for the strategy just shown.
                    _recentChanges.Clear();
                    searchFilters();

                    lstSortSetUp();
                }
            }
            else if (_configurationType == ConfigurationType.MultiStrategy)
            {
                // The combined dictionaries are kept in fields because showImage reads them for
                // tooltips in MultiStrategy mode. This branch does not check _settingsNode and
                // does not clear _images first.
                _multiCombinedMaxFilters = GetCombinedFilters(true);
                _multiCombinedMinFilters = GetCombinedFilters(false);
                foreach (KeyValuePair<Filter, string> maxFilter in _multiCombinedMaxFilters)
                {
                    _images.Add(maxFilter.Key);
                    _imageType.Add(1);
                    loadAlertAndFilterList(maxFilter.Key);
                }
                foreach (KeyValuePair<Filter, string> minFilter in _multiCombinedMinFilters)
                {
                    _images.Add(minFilter.Key);
                    _imageType.Add(2);
                    loadAlertAndFilterList(minFilter.Key);
                }
                showImage(_images, _imageType);
                // Passing null gives setAlertAndFilterBoxes no single strategy to read, because
                // several strategies are shown at once.
                setAlertAndFilterBoxes(null);
                _recentChanges.Clear();
                searchFilters();
            }
            // Layout fitting runs in every mode, including modes where none of the branches above
            // ran.
            FitInPage(lstSearchResults);
            FitInPage(iconFlowLayoutPanel);
            FitInPage(lstAllColumns);
            FitInPage(lstSort);
            FitInPage(pnlSummary);
            _loadingComplete = true;
            hideWaitPanel();
        }

        /// <summary>
        /// Builds the max (useMaxFilters true) or min filter set shown for the
        /// multi-strategy view, following the order of FiltersInOrder. Any exception ends the scan
        /// and the partial dictionary is returned.
        /// </summary>
        private Dictionary<Filter, string> GetCombinedFilters(bool useMaxFilters)
        {
            // Stays empty if no loaded strategy sets any filter of the chosen kind.
            Dictionary<Filter, string> combinedFilters = new Dictionary<Filter, string>();
            try
            {
                // The outer loop follows the manager's filter order, and each filter is added at
                // most once, after all strategies are checked.
                foreach (Filter filter in _configurationWindowManager.FiltersInOrder)
                {
                    // set means a combined value exists, and done means at least one strategy has
                    // already been examined. For values A="5", B="5", C="7", the first gives "5",
                    // the second matches, and the third turns it into MULTIPLE_VALUES. For A=""
                    // and B="5", A only sets done, then B sets set, and "" differs from "5", so
                    // the result is MULTIPLE_VALUES. If every value is empty, set stays false and
                    // the filter is left out.
                    bool set = false;
                    bool done = false;
                    string combined = "";
                    string tooltipTxt = "";

                    foreach (MultiStrategy.DataWatcher dw in _multiStrategies)
                    {
                        // Watchers with no loaded strategy are skipped entirely: they add no
                        // tooltip line and do not change set or done.
                        if (_loadedMultiStrategies.ContainsKey(dw))
                        {
                            PrepairedStrategy strat = _loadedMultiStrategies[dw];
                            // Each strategy was loaded with its own Filter objects, so its value
                            // is found by the filter's code.
                            string value = (useMaxFilters ? strat.MaxFilters : strat.MinFilters)
                                .Where(f => f.Key.InternalCode == filter.InternalCode).Select(f => f.Value).FirstOrDefault() ?? "";

                            if (value == "")
                            {
                                // The tooltip gets one line per loaded strategy, naming the
                                // strategy after its value, or after N/A when the filter is not
                                // set.
                                tooltipTxt += "N/A " + dw.Name + "\n";
                            }
                            else
                            {
                                tooltipTxt += value + " " + dw.Name + "\n";
                            }

                            // Once a value exists, any later strategy that differs, including one
                            // with an empty value, changes combined to MULTIPLE_VALUES.
                            if (set || (done && value != ""))
                            {
                                set = true;
                                if (combined != value)
                                {
                                    combined = MULTIPLE_VALUES;
                                }
                            }
                            else if (value != "")
                            {
                                set = true;
                                combined = value;
                                done = true; // allow one more strategy to be checked for differences
                            }
                            else
                            {
                                done = true;
                            }
                        }

                    }

                    if (set)
                    {
                        string maxMin = filter.MaxCode;
                        if (!useMaxFilters)
                        {
                            maxMin = filter.MinCode;
                        }
                        // The tooltip text is keyed by MaxCode or MinCode, so showImage-side
                        // lookups can tell the two apart. Dictionary.Add throws if the key already
                        // exists, and the catch below then ends the scan with what has been
                        // gathered.
                        _multiFilterTooltipText.Add(maxMin, tooltipTxt);
                        combinedFilters.Add(filter, combined);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The exception goes no further, so the caller always gets a dictionary.
                ex.ToString();
            }
            return combinedFilters;
        }

        public List<ColumnInfo> GetVisibleCustomColumns()
        {
            // Returns the window's own list instance, so changes the caller makes to it are seen
            // here.
            return _visibleCustomColumns;
        }

        // save new strategy or custom columns and titles
        private void btnOK_Click(object sender, EventArgs e)
        {
            // Records this use case for the OK button, whatever mode the dialog is in.
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.OK", _sendManager);

            // Highlight color and the column chooser modes (a strategy's, or a grid's own columns)
            // close the dialog at once without touching the strategy.
            if (_configurationType == ConfigurationType.HighlightColor)
            {
                DialogResult = DialogResult.OK;
            }
            else if (_columnChooserMode || _configurationType == ConfigurationType.AIConfig)
            {
                // The cache event handlers are removed before the dialog closes. The
                // HighlightColor branch above closes without removing them.
                _symbolListsCacheManager.SymbolListsReadyUpdate -= _symbolListsCacheManager_ReadyUpdate;
                _imageCacheManager.CachedImageAvailable -= _imageCacheManager_CachedImageAvailable;
                DialogResult = DialogResult.OK;
            }
            else if (tabStrategies.SelectedTab != tabStrategy && tabStrategies.SelectedTab != tabWindowName && !_isSingleStock && _configurationType != ConfigurationType.MultiStrategy)
            {
                // If user is on the criteria tabs and presses OK, we switch the focus to the Name tab to make user 
                // aware of where the exit is. And to give user the chance to edit the name.
                // Except if user is in the Personalize Single Stock
                tabStrategies.SelectedTab = tabWindowName;
            }
            else {
                // SelectedValue is cast to SymbolListDisposition, so the combo must be bound to
                // that enum. With no items, SingleSymbol is left as it was.
                if (cboSelectionCombo.Items.Count != 0) {
                    if ((SymbolListDisposition)cboSelectionCombo.SelectedValue == SymbolListDisposition.SingleStock)
                    {
                        // Choosing single stock with an empty lookup symbol leaves SingleSymbol
                        // unchanged. A non-empty symbol replaces the common symbol lists.
                        if (_symbolLookup.GetSymbol() != "")
                        {
                            _panelCommonSymbolLists.ClearSymbolLists();
                            _strategy.SingleSymbol = _symbolLookup.GetSymbol();
                        }
                    }
                    else
                    {
                        _strategy.SingleSymbol = "";
                    }
                }
                // returnToConfigWindow is called only in alerts mode. When it returns true, the
                // dialog stays open on the Alerts tab and nothing below runs.
                if (_configurationType == ConfigurationType.AlertsFilters && returnToConfigWindow())
                {
                    tabStrategies.SelectedTab = tabAlerts;
                }
                else
                {
                    if (_isSingleStock)
                    {
                        // For a single stock, the top-list strategy becomes the result, and it is
                        // also what AfterConfiguringCode receives.
                        _strategy = _topListStrategy;
                    }

                    _symbolListsCacheManager.SymbolListsReadyUpdate -= _symbolListsCacheManager_ReadyUpdate;
                    _imageCacheManager.CachedImageAvailable -= _imageCacheManager_CachedImageAvailable;

                    DialogResult = DialogResult.OK;
                    // The hook is optional and runs after DialogResult is set, with the final
                    // strategy.
                    if (GuiEnvironment.AfterConfiguringCode != null)
                    {
                        GuiEnvironment.AfterConfiguringCode(_strategy);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the alert strategy has no alerts and the user answers Yes to the
        /// warning. When the strategy has alerts, it may remove the heartbeat alert and then
        /// returns false.
        /// </summary>
        private bool returnToConfigWindow()
        {
            string showMsg = "";
            if(_alertStrategy.Alerts.Count() == 0)
            {
                // showMsg stays empty while the strategy has any alert, which leads to the
                // heartbeat branch below.
                showMsg = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "NO_ALERTS"), "TEXT", "***");
            }
            if (showMsg != "")
            {
                DialogResult result = MessageBox.Show(showMsg, "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                if (result == DialogResult.Yes)
                {
                    return true;
                }
            }
            else
            {
                if (_removeHeartBeatAlert)
                {
                    removeHeartBeatAlert();
                }
            }

            return false;
        }

        private void removeHeartBeatAlert()
        {
            // Removes at most the first alert whose code is HB, then reapplies the strategy
            // through SetStrategy.
            foreach (Alert alert in _alertStrategy.Alerts)
            {
                if (alert.InternalCode == "HB")
                {
                    _alertStrategy.Alerts.Remove(alert);
                    SetStrategy(_alertStrategy);
                    // The break ends the foreach right after Remove, so enumeration does not
                    // continue over the collection that was just changed.
                    break;
                }
            }
        }

        private void btnFlip_Click(object sender, EventArgs e)
        {
            // Clicks that arrive while a strategy is still loading are ignored.
            if (!_loadingComplete)
            {
                return;
            }
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.Flip", _sendManager);
            // The Name tab is shown so the flipped name and the change list are visible, and Load
            // Set is enabled again.
            tabStrategies.SelectedTab = tabWindowName;
            btnLoadSet.Enabled = true;
            string txtFlip = "Flipped: ";
            if (_configurationType == ConfigurationType.AlertsFilters)
            {
                // _alertsFilterInQuestion maps a code to its value, with "~" for alerts and null
                // values. It is cleared and filled with the pre-flip entries, then compared
                // against the flipped strategy, so what remains are the codes that count as
                // changes.
                _alertsFilterInQuestion.Clear();
                beforeFlipAlertStrategy(_alertStrategy);
                // The loops below read _alertStrategy and compare what it holds after SetStrategy
                // with the entries recorded before the flip.
                SetStrategy(_configurationWindowManager.Flip(_alertStrategy));
                foreach (Alert alert in _alertStrategy.Alerts)
                {
                    // An alert code that isFlipDuplicate matches is dropped from the map. Any
                    // other code is added with the "~" marker.
                    if (isFlipDuplicate(alert.InternalCode))
                    {
                        _alertsFilterInQuestion.Remove(alert.InternalCode);
                    }
                    else
                    {
                        _alertsFilterInQuestion.Add(alert.InternalCode, "~");
                    }
                }
                foreach (KeyValuePair<Filter, string> minFilter in _alertStrategy.MinFilters)
                {
                    // A filter that isFlipDuplicate matches on both code and value is dropped.
                    // Otherwise any entry under the code is removed first, so the Add that follows
                    // stores the flipped value without colliding with the old key.
                    if (isFlipDuplicate(minFilter.Key.MinCode, minFilter.Value))
                    {
                        _alertsFilterInQuestion.Remove(minFilter.Key.MinCode);
                    }
                    else
                    {
                        if (isFlipDuplicate(minFilter.Key.MinCode))
                        {
                            _alertsFilterInQuestion.Remove(minFilter.Key.MinCode);
                        }
                        _alertsFilterInQuestion.Add(minFilter.Key.MinCode, minFilter.Value);
                    }
                }
                foreach (KeyValuePair<Filter, string> maxFilter in _alertStrategy.MaxFilters)
                {
                    if (isFlipDuplicate(maxFilter.Key.MaxCode, maxFilter.Value))
                    {
                        _alertsFilterInQuestion.Remove(maxFilter.Key.MaxCode);
                    }
                    else
                    {
                        if (isFlipDuplicate(maxFilter.Key.MaxCode))
                        {
                            _alertsFilterInQuestion.Remove(maxFilter.Key.MaxCode);
                        }
                        _alertsFilterInQuestion.Add(maxFilter.Key.MaxCode, maxFilter.Value);
                    }
                }
                //Populate _recentChanges
                foreach (KeyValuePair<string,string> pair in _alertsFilterInQuestion)
                {
                    // Every code left in the map is passed on as one recent change.
                    populateRecentChangesFromFlip(pair.Key);
                }
                //Only add Flip another time if Flip is clicked again.
                if(txtWindowName.Text.Contains(txtFlip))
                {
                    // The prefix is toggled, so "Gappers" becomes "Flipped: Gappers" and a second
                    // flip gives "Gappers" again. Replace removes every occurrence of the prefix
                    // anywhere in the name.
                    txtWindowName.Text = txtWindowName.Text.Replace(txtFlip, "");
                }
                else
                {
                    txtWindowName.Text = txtWindowName.Text.Insert(0, txtFlip);
                }
                //Save the _recentChanges to reassign it after resetting panels
                LinkedList<string> changes = new LinkedList<string>(_recentChanges);
                //After flip, opposing alerts and Filter are combined and take on new unit values and need to be respected.
                AlertStrategy x = new AlertStrategy(_alertStrategy);

                // resetPanels runs between saving and restoring _recentChanges, which is why the
                // list is copied above and reassigned below. The copied strategy is what is then
                // applied again.
                resetPanels();
                SetStrategy(x);
                setAlertAndFilterBoxes(_alertStrategy);
                _recentChanges = changes;
                // Calls the recent-changes handler directly, passing along this click's sender and
                // arguments.
                showRecentChanges(sender, e);
            }
            else if (_configurationType == ConfigurationType.TopLists)
            {
                _alertsFilterInQuestion.Clear();
                // Same sequence as the alerts branch, but top lists have no alerts, so only min
                // and max filters are recorded and compared.
                beforeFlipTopListStrategy(_topListStrategy);
                SetStrategy(_configurationWindowManager.Flip(_topListStrategy));
                foreach (KeyValuePair<Filter, string> minFilter in _topListStrategy.MinFilters)
                {
                    if (isFlipDuplicate(minFilter.Key.MinCode, minFilter.Value))
                    {
                        _alertsFilterInQuestion.Remove(minFilter.Key.MinCode);
                    }
                    else
                    {
                        if (isFlipDuplicate(minFilter.Key.MinCode))
                        {
                            _alertsFilterInQuestion.Remove(minFilter.Key.MinCode);
                        }
                        _alertsFilterInQuestion.Add(minFilter.Key.MinCode, minFilter.Value);
                    }
                }
                foreach (KeyValuePair<Filter, string> maxFilter in _topListStrategy.MaxFilters)
                {
                    if (isFlipDuplicate(maxFilter.Key.MaxCode, maxFilter.Value))
                    {
                        _alertsFilterInQuestion.Remove(maxFilter.Key.MaxCode);
                    }
                    else
                    {
                        if (isFlipDuplicate(maxFilter.Key.MaxCode))
                        {
                            _alertsFilterInQuestion.Remove(maxFilter.Key.MaxCode);
                        }
                        _alertsFilterInQuestion.Add(maxFilter.Key.MaxCode, maxFilter.Value);
                    }
                }
                //Populate _recentChanges
                foreach (KeyValuePair<string, string> pair in _alertsFilterInQuestion)
                {
                    populateRecentChangesFromFlip(pair.Key);
                }

                //Only add Flip another time if Flip is clicked again.
                if (txtWindowName.Text.Contains(txtFlip))
                {
                    // Same prefix toggle as in the alerts branch.
                    txtWindowName.Text = txtWindowName.Text.Replace(txtFlip, "");
                }
                else
                {
                    txtWindowName.Text = txtWindowName.Text.Insert(0, txtFlip);
                }
                //Save the _recentChanges to reassign it after resetting panels
                LinkedList<string> changes = new LinkedList<string>(_recentChanges);
                //After flip, opposing alerts and Filter are combined and take on new unit values and need to be respected.
                TopListStrategy x = new TopListStrategy(_topListStrategy);

                // Same order as in the alerts branch: copy the changes, reset the panels, reapply
                // the copied strategy, then restore the changes.
                resetPanels();
                SetStrategy(x);
                setAlertAndFilterBoxes(_topListStrategy);
                _recentChanges = changes;
                showRecentChanges(sender, e);
            }
        }

        /// <summary>
        /// Records each alert under its InternalCode and each filter under its MinCode or MaxCode,
        /// with "~" for alerts and null values. Add throws on a repeated code, so btnFlip_Click
        /// clears the map before calling this.
        /// </summary>
        private void beforeFlipAlertStrategy(AlertStrategy alertStrategy)
        {
            foreach (Alert alert in alertStrategy.Alerts)
            {
                _alertsFilterInQuestion.Add(alert.InternalCode, "~");
            }
            foreach (KeyValuePair<Filter, string> minFilter in alertStrategy.MinFilters) 
            {
                string txtFilter;
                if (minFilter.Value != null)
                {
                    txtFilter = minFilter.Value;
                }
                else
                {
                    txtFilter = "~";
                }
                _alertsFilterInQuestion.Add(minFilter.Key.MinCode, txtFilter);
            }
            foreach (KeyValuePair<Filter, string> maxFilter in alertStrategy.MaxFilters)
            {
                string txtFilter;
                if (maxFilter.Value != null)
                {
                    txtFilter = maxFilter.Value;
                }
                else
                {
                    txtFilter = "~";
                }
                _alertsFilterInQuestion.Add(maxFilter.Key.MaxCode, txtFilter);
            }
        }
        /// <summary>
        /// The top-list counterpart of beforeFlipAlertStrategy: it records filters only, using the
        /// same codes and the same "~" marker.
        /// </summary>
        private void beforeFlipTopListStrategy(TopListStrategy topList)
        {
            foreach (KeyValuePair<Filter, string> minFilter in topList.MinFilters)
            {
                string txtFilter;
                if (minFilter.Value != null)
                {
                    txtFilter = minFilter.Value;
                }
                else
                {
                    txtFilter = "~";
                }
                _alertsFilterInQuestion.Add(minFilter.Key.MinCode, txtFilter);
            }
            foreach (KeyValuePair<Filter, string> maxFilter in topList.MaxFilters)
            {
                string txtFilter;
                if (maxFilter.Value != null)
                {
                    txtFilter = maxFilter.Value;
                }
                else
                {
                    txtFilter = "~";
                }
                _alertsFilterInQuestion.Add(maxFilter.Key.MaxCode, txtFilter);
            }
        }

        /// <summary>
        /// A parameterless action stored in a control's Tag, which the ReDisplay methods look for
        /// and run.
        /// </summary>
        private delegate void DoUpdate();

        /// <summary>
        /// Adds one 44-by-24 PictureBox per object to iconFlowLayoutPanel. The type of each box is
        /// read from the _imageType field, not from types, and every caller in this file passes
        /// _imageType, so the two agree.
        /// </summary>
        private void showImage(List<Object> objects, List<int> types)
        {
            string type = null;

            int size = 24; // Height
            int maxWidth = 44; // Width
            // Layout is suspended while boxes are added, then resumed after all images are loaded.
            iconFlowLayoutPanel.SuspendLayout();

            for (int i = 0; i < objects.Count; i++)
            {
                // its a filter
                string val = "";
                PictureBox picbox = new PictureBox();
                // A left click on an icon runs btnFind_Click through pictureBox_MouseClick.
                picbox.MouseClick += new MouseEventHandler(pictureBox_MouseClick);
                picbox.Visible = true;
                picbox.Height = size;
                picbox.Width = maxWidth;
                picbox.SizeMode = PictureBoxSizeMode.CenterImage;
                // Any object that is not a Filter is cast to Alert in the else branch.
                if (objects[i] as Filter != null)
                {
                    Filter filterImage = (Filter) objects[i];
                    picbox.BorderStyle = BorderStyle.None;
                    val = filterImage.InternalCode;

                    if (_imageType[i] == 1)
                    {
                        string text = "Max " + filterImage.Description;

                        Dictionary<Filter, string> dict = null;
                        // In multi-strategy mode the combined dictionary supplies the value, which
                        // may be MULTIPLE_VALUES; otherwise the selected node's prepared strategy
                        // does. Matching is by MaxCode, so a Filter held as a different object
                        // still matches. For example, Description Price, value 10 and Units $ give
                        // the tooltip Max Price = 10 ($).
                        if (_multiCombinedMaxFilters != null && _configurationType == ConfigurationType.MultiStrategy)
                        {
                            dict = _multiCombinedMaxFilters;
                        }
                        else if (_selected != null && _selected.PrepairedStrategy != null && _selected.PrepairedStrategy.MaxFilters != null)
                        {
                            dict = _selected.PrepairedStrategy.MaxFilters;
                        }
                        if (dict != null) {
                            foreach (KeyValuePair<Filter, string> filter in dict) {
                                if (filterImage.MaxCode == filter.Key.MaxCode)
                                {
                                    if (filter.Value != null)
                                    {
                                        text += " = " + filter.Value + " (" + filter.Key.Units + ")";
                                    }
                                }
                            }
                        }
                        toolTip.SetToolTip(picbox, text);
                        picbox.Name = ("WSF_" + filterImage.MaxCode);
                        // The image is not fetched here. The delegate in Tag loads it from the
                        // cache when ReDisplayImages runs, and because picbox and filterImage are
                        // declared inside the loop, each delegate captures its own box.
                        picbox.Tag = new DoUpdate(() =>
                        {
                            picbox.Image = _imageCacheManager.GetFilter(filterImage.MaxCode, false);
                        });
                    }
                    else
                    {
                        string text = "Min " + filterImage.Description;

                        Dictionary<Filter, string> dict = null;
                        if (_multiCombinedMinFilters != null && _configurationType == ConfigurationType.MultiStrategy)
                        {
                            dict = _multiCombinedMinFilters;
                        }
                        else if (_selected != null && _selected.PrepairedStrategy != null && _selected.PrepairedStrategy.MinFilters != null)
                        {
                            dict = _selected.PrepairedStrategy.MinFilters;
                        }
                        if (dict != null)
                        {
                            foreach (KeyValuePair<Filter, string> filter in dict)
                            {
                                if (filterImage.MinCode == filter.Key.MinCode)
                                {
                                    if (filter.Value != null)
                                    {
                                        string value = filter.Value;

                                        double val_;
                                        // Unlike the max branch, min values that parse are shown
                                        // again through double.ToString, so a text such as 5.50
                                        // appears as 5.5. Text that does not parse is shown as
                                        // stored.
                                        if (ServerFormats.TryParse(filter.Value, out val_))
                                        {
                                            value = val_.ToString();
                                        }

                                        text += " = " + value + " (" + filter.Key.Units + ")";
                                    }
                                }
                            }
                        }
                        toolTip.SetToolTip(picbox, text);
                        picbox.Name = ("WSF_" + filterImage.MinCode);
                        picbox.Tag = new DoUpdate(() =>
                        {
                            picbox.Image = _imageCacheManager.GetFilter(filterImage.MinCode, false);
                        });
                    }
                    type = "Filter";
                }
                else
                {
                    Alert alertImage = (Alert)objects[i];
                    // Alerts get a 3D border while filters have none, which sets them apart in the
                    // panel.
                    picbox.BorderStyle = BorderStyle.Fixed3D;
                    val = "";
                    string text = alertImage.Description;
                    if (_selected != null && _selected.AlertStrategy != null && _selected.AlertStrategy.Alerts != null)
                    {
                        // The null check covers Alerts, but the loop reads AlertQuality and
                        // appends the alert's filter value, formatted the same way as min filter
                        // values.
                        foreach (KeyValuePair<Alert, string> alert in _selected.AlertStrategy.AlertQuality)
                        {
                            if (alertImage.InternalCode == alert.Key.InternalCode)
                            {
                                if (alert.Value != null)
                                {
                                    string value = alert.Value;

                                    double val_;
                                    if (ServerFormats.TryParse(alert.Value, out val_))
                                    {
                                        value = val_.ToString();
                                    }

                                    text += "; Filter = " + value + " (" + alert.Key.FilterDescription + ")";
                                }
                            }

                        }
                    }
                    
                    toolTip.SetToolTip(picbox, text);
                    // Alert boxes are named by their bare InternalCode, while filter boxes carry
                    // the WSF_ prefix.
                    picbox.Name = alertImage.InternalCode;
                    picbox.Tag = new DoUpdate(() =>
                    {
                        picbox.Image = _imageCacheManager.GetAlert(alertImage.InternalCode, false);
                    });
                    type = "Alert";
                }
                // The popup receives the filter's InternalCode, or an empty string for alerts, and
                // its Name copies the box's name.
                picbox.ContextMenuStrip = createIconPopup(type, "", val);
                picbox.ContextMenuStrip.Name = picbox.Name;
                picbox.Margin = new System.Windows.Forms.Padding(1);
                iconFlowLayoutPanel.Controls.Add(picbox);
            }

            // Runs every box's DoUpdate, so images load only after all boxes are in the panel.
            ReDisplayImages();
            iconFlowLayoutPanel.ResumeLayout();
            
        }

        private void iconFlowLayoutPanel_MouseClick(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Rounds to the nearest unit by adding half a unit before integer division. 1 gives the
        /// within-the-last-second text, 45 gives 45 seconds, and 150 gives (150+30)/60 = 3 minutes.
        /// 5999 gives 100 minutes, which is too many, so it becomes (5999+1800)/3600 = 2 hours.
        /// Hour counts above 36 become days. Negative input takes the first branch.
        /// </summary>
        private string ReadableElapsedTime(int secondsAgo)
        {
            List<XmlNode> split = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERTS"), "COMMON");
            string txt = "";
            if(secondsAgo < 2 )
            {
                txt = XmlHelper.PropertyForCulture(XmlHelper.Node(split, "WITHIN_THE_LAST_SECOND"), "TEXT", "***");
            }
            else if (secondsAgo < 100) 
            {
                txt = secondsAgo.ToString() + " " + XmlHelper.PropertyForCulture(XmlHelper.Node(split, "SECONDS"), "TEXT", "***") + " " + XmlHelper.PropertyForCulture(XmlHelper.Node(split, "AGO"), "TEXT", "***");
            }
            else
            {
                int minutesAgo = (secondsAgo + 30) / 60;
                if (minutesAgo < 100)
                {
                    txt = minutesAgo.ToString() + " " + XmlHelper.PropertyForCulture(XmlHelper.Node(split, "MINUTES"), "TEXT", "***") + " " + XmlHelper.PropertyForCulture(XmlHelper.Node(split, "AGO"), "TEXT", "***");
                }
                else
                {
                    int hoursAgo = (secondsAgo + 60 * 30) / (60 * 60);
                    if (hoursAgo <= 36)
                    {
                        txt = hoursAgo.ToString() + " " + XmlHelper.PropertyForCulture(XmlHelper.Node(split, "HOURS"), "TEXT", "***") + " " + XmlHelper.PropertyForCulture(XmlHelper.Node(split, "AGO"), "TEXT", "***");
                    }
                    else
                    {
                        int daysAgo = (secondsAgo + 60 * 60 * 12) / (60 * 60 * 24);
                        txt = daysAgo.ToString() + " " + XmlHelper.PropertyForCulture(XmlHelper.Node(split, "DAYS"), "TEXT", "***") + " " + XmlHelper.PropertyForCulture(XmlHelper.Node(split, "AGO"), "TEXT", "***");
                    }
                }
            }
            return txt;
        }

        //Display for Recent Changes, Alert,Filter, Column Icons
        private void ReDisplayImages()
        {
            // Each control whose Tag is a DoUpdate is refreshed, and other controls are skipped.
            // The cast to Control assumes the panel holds only controls.
            foreach (Object cont in iconFlowLayoutPanel.Controls)
            {
                DoUpdate update = ((Control)cont).Tag as ConfigWindow.DoUpdate;
                if (update != null)
                {
                    update();
                }
            }
        }

        /// <summary>
        /// The same Tag walk as ReDisplayImages, over alertPanel.
        /// </summary>
        private void ReDisplayAlerts()
        {
            foreach (Object cont in alertPanel.Controls)
            {
                DoUpdate update = ((Control)cont).Tag as ConfigWindow.DoUpdate;
                if (update != null)
                {
                    update();
                }
            }
        }

        /// <summary>
        /// The same Tag walk, over filtersPanel.
        /// </summary>
        private void ReDisplayFilters()
        {
            foreach (Object cont in filtersPanel.Controls)
            {
                DoUpdate update = ((Control)cont).Tag as ConfigWindow.DoUpdate;
                if (update != null)
                {
                    update();
                }
            }
        }

        /// <summary>
        /// The same Tag walk, over pnlRecentChanges.
        /// </summary>
        private void ReDisplayRecentChanges()
        {
            foreach (Object cont in pnlRecentChanges.Controls)
            {
                DoUpdate update = ((Control)cont).Tag as ConfigWindow.DoUpdate;
                if (update != null)
                {
                    update();
                }
            }
        }

        /// <summary>
        /// The same Tag walk, over pnlSummary.
        /// </summary>
        private void ReDisplaySummary()
        {
            foreach (Object cont in pnlSummary.Controls)
            {
                DoUpdate update = ((Control)cont).Tag as ConfigWindow.DoUpdate;
                if (update != null)
                {
                    update();
                }
            }
        }

        private void pictureBox_MouseClick(object sender, MouseEventArgs e)
        {
            // Only the left button starts a search, which leaves the right button to the icon's
            // context menu.
            if (e.Button == MouseButtons.Left) {
                btnFind_Click(sender, e);
            }
        }

        private void strategyIcon_MouseDoubleClick(object sender, EventArgs e)
        {
            // Records the use case, then loads the strategy under the double-clicked icon.
            GuiEnvironment.RecordUseCase(_windowPrefix + ".LoadSettings", _sendManager);
            LoadSelectedStrategy();
        }

        // this does not always get called because the alerts and filter panels get filled when a user tabs to them
        private void LoadSelectedStrategy()
        {
            // loadSettings runs while the flag is false, before the strategy lists below are read.
            _loadingComplete = false;
            loadSettings();

            // Every configuration type other than AlertsFilters takes the top-list branch below.
            if (_configurationType == ConfigurationType.AlertsFilters)
            {
                btnHideUnused.Enabled = btnFilterHideUnused.Enabled = btnColumnsHideUnused.Enabled = true;

                // Any single symbol is cleared, so the loaded strategy is not limited to one
                // stock.
                _alertStrategy.SingleSymbol = "";

                // alerts
                foreach (Alert alert in _alertStrategy.Alerts)
                {
                    loadAlertAndFilterList(alert);
                }

                // max filters
                foreach (KeyValuePair<Filter, string> maxFilter in _alertStrategy.MaxFilters)
                {
                    loadAlertAndFilterList(maxFilter.Key);
                }

                // min filters
                foreach (KeyValuePair<Filter, string> minFilter in _alertStrategy.MinFilters)
                {
                    loadAlertAndFilterList(minFilter.Key);
                }

                searchAlerts();
                searchFilters();
                // The column list is rebuilt after the alert and filter searches.
                this.loadAllColumnsList();
            }
            else
            {
                btnSortHideUnused.Enabled = btnFilterHideUnused.Enabled = btnColumnsHideUnused.Enabled = true;
                // max filters
                foreach (KeyValuePair<Filter, string> maxFilter in _topListStrategy.MaxFilters)
                {
                    loadAlertAndFilterList(maxFilter.Key);
                }

                // min filters
                foreach (KeyValuePair<Filter, string> minFilter in _topListStrategy.MinFilters)
                {
                    loadAlertAndFilterList(minFilter.Key);
                }

                // As in showCurrentSettingsOnStartup, only columns that are Filters reach the
                // list.
                foreach (IDisplayColumn column in _strategy.Columns)
                {
                    if (column is Filter)
                    {
                        loadAlertAndFilterList(column);
                    }
                }

                _topListStrategy.SingleSymbol = "";

                this.lstSortSetUp();
                searchFilters();
                this.loadAllColumnsList();
            }

            // After loading, Load Set is disabled and OK is enabled. The first-view flags are
            // cleared, so these first views are not handled as first views again.
            btnLoadSet.Enabled = false;
            btnOK.Enabled = true;
            _firstFilterView = false;
            _firstAlertsView = false;
            
            _loadingComplete = true;
        }
    }
}
