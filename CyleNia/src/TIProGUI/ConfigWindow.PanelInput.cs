/*
 * Handles user input on the configuration form's alert, filter and search tabs. Mouse handlers
 * move focus to the control of the visible tab. Edits to alert check boxes, alert quality boxes
 * and min/max filter boxes are written into `_alertStrategy`, `_strategy` or
 * `_multiStrategyChanges`, and the edited control's name is pushed onto `_recentChanges`. Loading
 * a strategy from the tree clears that history and resets the panels, then builds a new strategy
 * and refills the boxes through `setAlertAndFilterBoxes`. The search tab sends the query and an
 * optional category to the configuration manager and lists the alerts and filters it returns. A
 * right-click context menu over the results has its items shown or hidden by the kind of result
 * clicked.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using CyleNia.ZenbeLio;
using System.ComponentModel;
using System.Data;
using CyleNia.ZenbeLio.Interfaces;
using System.Speech.Recognition;
using CyleNia.ZenbeLio.Configuration;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.CBT;

namespace CyleNia.TIProGUI
{
    public partial class ConfigWindow :Form
    {
        /// <summary>
        /// Gives focus to the scrollable control of the current tab, so the wheel scrolls the list
        /// the user is looking at. The Columns tab is left as is, and unlike the click handler
        /// there is no Sort case.
        /// </summary>
        void MouseWheelEvent(object sender, MouseEventArgs e)
        {
            if (tabStrategies.SelectedTab == tabAlerts)
            {
                alertPanel.Select();
            }
            else if (tabStrategies.SelectedTab == tabWindowsSpecificFilters)
            {
                filtersPanel.Select();
            }
            else if (tabStrategies.SelectedTab == tabColumns)
            {
                
            }
            else if (tabStrategies.SelectedTab == tabSearch)
            {
                lstSearchResults.Select();
            }
            
        }

        /// <summary>
        /// Mirrors `MouseWheelEvent` but uses `Focus` and also covers the Sort tab, so clicking a
        /// tab header moves keyboard focus into that tab's panel or list.
        /// </summary>
        private void tabStrategies_MouseClick(object sender, EventArgs e)
        {
            if (tabStrategies.SelectedTab == tabAlerts)
            {
                alertPanel.Focus();
            }
            else if (tabStrategies.SelectedTab == tabWindowsSpecificFilters)
            {
                filtersPanel.Focus();
            }
            else if (tabStrategies.SelectedTab == tabColumns)
            {

            }
                       
            else if (tabStrategies.SelectedTab == tabSort)
            {
                lstSort.Focus();
            }
            else if (tabStrategies.SelectedTab == tabSearch)
            {
                lstSearchResults.Focus();
            }
        }

        /// <summary>
        /// Hovering over the sort panel moves focus to `lstSort`, so wheel and key input reach the
        /// list without a click.
        /// </summary>
        void pnlSort_MouseHover(object sender, EventArgs e)
        {
            lstSort.Focus();
        }

        /// <summary>
        /// Check boxes in the alert panel are named with an alert's internal code, so
        /// `FindAlert(ck.Name)` maps the box back to its alert; boxes with no match are ignored.
        /// </summary>
        void ckAlert_MouseClick(object sender, MouseEventArgs e)
        {
            CheckBox ck = (CheckBox)sender;
            Alert alert;
            alert = _configurationWindowManager.FindAlert(ck.Name);
            if (alert != null)
            {
                // OK stays disabled only if both tabs are still on their first view, OK is already
                // disabled and the window was not opened from scratch; every other case enables
                // OK.
                if (_firstAlertsView && _firstFilterView && (!btnOK.Enabled) && (!_fromScratch))
                {
                    btnOK.Enabled = false;
                }
                else
                {
                    btnOK.Enabled = true;
                }
                // Checking adds the alert to the strategy and unchecking removes it. In both cases
                // the box name goes to the front of `_recentChanges`, but only when
                // `isDuplicatePresent` returns false for it.
                if (ck.Checked)
                {
                    _alertStrategy.Alerts.Add(alert);
                    if (!isDuplicatePresent(ck.Name))
                    {
                        _recentChanges.AddFirst(ck.Name);
                    }
                }
                else
                {
                    _alertStrategy.Alerts.Remove(alert);
                    if (!isDuplicatePresent(ck.Name))
                    {
                        _recentChanges.AddFirst(ck.Name);
                    }
                }
                // Any change to the alert with internal code "HB", checked or unchecked, sets
                // `_removeHeartBeatAlert` to false.
                if (alert.InternalCode == "HB")
                {
                    _removeHeartBeatAlert = false;
                }
            }
        }

        /// <summary>
        /// Alert quality boxes share their alert's internal code as their name, the same as the
        /// check boxes, so the same `FindAlert` lookup applies.
        /// </summary>
        void txtAlert_TextChanged(object sender, EventArgs e)
        {
            TextBox tb = (TextBox)sender;
            Alert alert;
            alert = _configurationWindowManager.FindAlert(tb.Name);
            if (alert != null)
            {
                if (_firstFilterView && _firstAlertsView && (!btnOK.Enabled) && (!_fromScratch))
                {
                    btnOK.Enabled = false;
                }
                else
                {
                    btnOK.Enabled = true;
                }
                double v;
                // Text that parses, including abbreviated forms, is stored in the server's number
                // format; anything else, such as an empty box, is stored as typed.
                if (ServerFormats.TryParseWithAbbreviations(tb.Text, out v))
                {
                    _alertStrategy.AlertQuality[alert] = ServerFormats.ToString(v);
                }
                else
                {
                    _alertStrategy.AlertQuality[alert] = tb.Text;
                }
                if (!isDuplicatePresent(tb.Name))
                {
                    _recentChanges.AddFirst(tb.Name);
                }
            }
        }


        /// <summary>
        /// Drops the first three characters of the box name to get the filter's internal code; a
        /// box named "MinABC" yields "ABC". A name shorter than three characters throws.
        /// </summary>
        void txtMinMax_TextChanged(object sender, EventArgs e)
        {
            TextBox tb = (TextBox)sender;
            string internalCode = tb.Name.Substring(3);
            MarkFilterChanged(tb, internalCode);
        }

        /// <summary>
        /// The Min and Max branches differ only in which dictionary they write. "Min" is tested
        /// first, so a name containing both substrings is treated as a minimum.
        /// </summary>
        void MarkFilterChanged(TextBox filterTextBox, string internalCode)
        {
            Filter filter;
            filter = _configurationWindowManager.FindFilter(internalCode);
            if (filter != null)
            {
                if (filterTextBox.Name.Contains("Min"))
                {
                    //minimum text box has been changed
                    if (_firstFilterView && _firstAlertsView && (!btnOK.Enabled) && (!_fromScratch))
                    {
                        btnOK.Enabled = false;
                    }
                    else
                    {
                        btnOK.Enabled = true;
                    }
                    double v;
                    if (ServerFormats.TryParseWithAbbreviations(filterTextBox.Text, out v))
                    {
                        // In Multi mode, once the first filter view is over, edits go into
                        // `_multiStrategyChanges` rather than `_strategy`. This keeps them apart
                        // from the values combined across the chosen strategies.
                        if (_configurationType == ConfigurationType.Multi && !_firstFilterView)
                        {
                            _multiStrategyChanges.MinFilters[filter] = ServerFormats.ToString(v);
                        }
                        else
                        {
                            _strategy.MinFilters[filter] = ServerFormats.ToString(v);
                        }
                    }
                    else
                    {
                        if (_configurationType == ConfigurationType.Multi && !_firstFilterView)
                        {
                            _multiStrategyChanges.MinFilters[filter] = filterTextBox.Text;
                        }
                        else{
                        _strategy.MinFilters[filter] = filterTextBox.Text;
                        }
                    }
                    // The yellow tint marks the box as changed by the user in Multi mode, in
                    // contrast with the grey used for boxes whose strategies disagree.
                    if (_configurationType == ConfigurationType.Multi && !_firstFilterView)
                    {
                        filterTextBox.BackColor = Color.LightYellow;
                    }
                    if (!isDuplicatePresent(filterTextBox.Name))
                    {
                        _recentChanges.AddFirst(filterTextBox.Name);
                    }
                }

                else if (filterTextBox.Name.Contains("Max"))
                {
                    //maximum text box has been changed
                    if (_firstFilterView && _firstAlertsView && (!btnOK.Enabled) && (!_fromScratch))
                    {
                        btnOK.Enabled = false;
                    }
                    else
                    {
                        btnOK.Enabled = true;
                    }
                    double v;
                    if (ServerFormats.TryParseWithAbbreviations(filterTextBox.Text, out v))
                    {
                        if (_configurationType == ConfigurationType.Multi && !_firstFilterView)
                        {
                            _multiStrategyChanges.MaxFilters[filter] = ServerFormats.ToString(v);
                        }
                        else
                        {
                            _strategy.MaxFilters[filter] = ServerFormats.ToString(v);
                        }
                    }
                    else
                    {
                        if (_configurationType == ConfigurationType.Multi && !_firstFilterView)
                        {
                            _multiStrategyChanges.MaxFilters[filter] = filterTextBox.Text;
                        }
                        else{
                        _strategy.MaxFilters[filter] = filterTextBox.Text;
                        }
                    }
                    if (_configurationType == ConfigurationType.Multi && !_firstFilterView)
                    {
                        filterTextBox.BackColor = Color.LightYellow;
                    }
                    if (!isDuplicatePresent(filterTextBox.Name))
                    {
                        _recentChanges.AddFirst(filterTextBox.Name);
                    }
                }
            }
        }
        
        /// <summary>
        /// Blanks the input controls before a new strategy is shown. In Alert mode both the alert
        /// panel (check boxes and text boxes) and the filter boxes are cleared; in every other mode
        /// only the filter boxes are.
        /// </summary>
        private void resetPanels()
        {
            if (_configurationType == ConfigurationType.Alert)
            {
                foreach (Control ctrl in alertPanel.Controls)
                {
                    if (ctrl is CheckBox)
                    {
                        ((CheckBox)ctrl).Checked = false;
                    }
                    if (ctrl is TextBox)
                    {
                        ((TextBox)ctrl).Text = "";
                    }
                }
                foreach (Control ctrl in filtersPanel.Controls)
                {
                    if (ctrl is TextBox)
                    {
                        ((TextBox)ctrl).Text = "";
                    }
                }
            }
            else
            {
                foreach (Control ctrl in filtersPanel.Controls)
                {
                    if (ctrl is TextBox)
                    {
                        ((TextBox)ctrl).Text = "";
                    }
                }
            }
        }

        /// <summary>
        /// Records the use case under the window prefix before loading the strategy currently
        /// selected in the tree.
        /// </summary>
        private void btnLoadSet_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowPrefix + ".LoadSettings", _sendManager);
            LoadSelectedStrategy();
        }

        /// <summary>
        /// History lists are cleared before the null check, so they are emptied even when no tree
        /// node is selected.
        /// </summary>
        private void loadSettings()
        {
            TreeNode rootNode = strategyTreeView.SelectedNode;
            _recentChanges.Clear();
            _alertsFilterInQuestion.Clear();
            if (rootNode != null)
            {
                // Load is disabled until a different node is chosen, and OK is enabled because
                // loading counts as a change to apply.
                btnLoadSet.Enabled = false;
                btnOK.Enabled = true;
                // The loaded node gets image index 1, and `_nodeName` is remembered so that
                // `loadSetRecursive` skips this node while restoring the icons of all others.
                rootNode.SelectedImageIndex = 1;
                rootNode.ImageIndex = 1;
                _nodeName = rootNode.Name;
                loadSetRecursive(strategyTreeView.Nodes);
                // Folder nodes only update the icons; only a node whose tag is a non-folder
                // `StrategyNode` replaces the form's strategy and contents.
                StrategyNode obj = strategyTreeView.SelectedNode.Tag as StrategyNode;
                if (obj != null && !obj.IsFolder())
                {
                    pnlRecentChanges.Controls.Clear();
                    resetPanels();
                    _recentChanges.Clear();
                    if (_configurationType == ConfigurationType.Alert)
                    {
                        // The prepared strategy is wrapped in a new `AlertStrategy` and made
                        // current before the boxes are filled from `_alertStrategy`.
                        SetStrategy(new AlertStrategy(obj.PrepairedStrategy));
                        setAlertAndFilterBoxes(_alertStrategy);
                        // Cleared again after the boxes are filled, so the history starts empty
                        // once loading ends even if entries were recorded while the boxes were
                        // being set.
                        _recentChanges.Clear();
                        txtWindowName.Text = obj.PrepairedStrategy.WindowName;
                        loadTheExchanges();
                        loadTheSymbolLists();
                    }
                    else
                    {
                        // For non-Alert modes, no box-filling call is made here after
                        // `SetStrategy`; only the window name, exchanges and symbol lists are
                        // refreshed.
                        SetStrategy(new TopListStrategy(obj.PrepairedStrategy));
                        txtWindowName.Text = obj.PrepairedStrategy.WindowName;
                        loadTheExchanges();
                        loadTheSymbolLists();
                    }
                }
            }
        }

        /// <summary>
        /// Walks the whole tree depth first. Each node except the loaded one gets the image index
        /// stored for its name in `_dict`; nodes with no entry keep their current icon. Children of
        /// the loaded node are still visited.
        /// </summary>
        void loadSetRecursive(TreeNodeCollection nodes)
        {
            foreach (TreeNode n in nodes)
            {
                if (n.Name != _nodeName)
                {
                    foreach (KeyValuePair<string, int> kvPair in _dict)
                    {
                        if (kvPair.Key == n.Name)
                        {
                            n.SelectedImageIndex = n.ImageIndex = kvPair.Value;
                        }
                    }
                }
                loadSetRecursive(n.Nodes);
            }
        }

        /// <summary>
        /// Turns a raw category string into a title for display. The first and last characters are
        /// dropped, the text is lowercased and split on non-breaking spaces, the first word is
        /// capitalized, common short words stay lowercase, and "nbbo" becomes "NBBO".
        /// </summary>
        public static string GetPleasingCategoryString(string rawString)
        {
            string builtString = "";
            // An empty input returns empty at once; a one-character input would pass this check
            // and then throw in `Substring(1)`, so non-empty input needs at least two characters.
            if (rawString == "")
            {
                return "";
            }
            string[] words = rawString.Remove(rawString.Length - 1, 1).Substring(1).ToLower().Split('\u00A0');
            int i = 0;
            foreach (string word in words)
            {
                // The "nbbo" check runs before the first-word rule, so it is uppercased even when
                // it is the first word; the word after it is then treated as a later word.
                if (word == "nbbo")
                {
                    string rePlural = word.ToUpper();
                    builtString = builtString + rePlural + " ";
                    i++;
                    continue;
                }
                if (i == 0)
                {
                    // The regex uppercases a word character at the start or after whitespace, so a
                    // word with ordinary spaces inside it gets each of its parts capitalized.
                    builtString = Regex.Replace(words[i], @"(?:^|\s)\w", (Match m) =>
                    {
                        return m.Value.ToUpper();
                    });
                    builtString += " ";
                }
                else if (word == "of" || word == "and" || word == "vs" || word == "the" || word == "a" || word == "an" || word == "to" || word == "from" ||word == "in")
                {
                    builtString = builtString + word + " ";
                }
                else
                {
                    string capWord = Regex.Replace(words[i], @"(?:^|\s)\w", (Match m) =>
                    {
                        return m.Value.ToUpper();
                    });
                    builtString = builtString + capWord + " ";
                }
                
                i++;
            }

            // `TrimEnd` with an empty array trims whitespace, which removes the trailing space
            // added after the last word.
            return builtString.TrimEnd(Array.Empty<char>());
        }

        /// <summary>
        /// Reverse lookup from display text to raw category string by linear scan. If several
        /// categories share the display text the last one wins, and no match returns an empty
        /// string.
        /// </summary>
        string fetchRawCategoryString(string str)
        {
            string rawString = "";
            foreach(Category cat in _categoryList)
            {
                if (cat.userViewString == str)
                {
                    rawString = cat.rawString;
                }
            }
            return rawString;
        }

        void useTheSearchTab(object sender, EventArgs e)
        {

            useTheSearchTab();
        }

        /// <summary>
        /// Index 0 of the category combo sends only the search terms. Any other index also sends
        /// the raw category string matched to the selected display text.
        /// </summary>
        void useTheSearchTab()
        {

            HashSet<object> result;
            if (cboSearchCategory.SelectedIndex > 0)
            {
                string searchString = cboSearchCategory.SelectedItem.ToString();
                result = _configurationWindowManager.Search(new string[] { txtSearchTerms.Text, fetchRawCategoryString(searchString)});
                resetButtonsOnSearchTab();
            }
            else
            {
                result = _configurationWindowManager.Search(new string[] { txtSearchTerms.Text });
                resetButtonsOnSearchTab();
            }
            
            // Results are listed in the order the returned set enumerates them. In column chooser
            // mode alerts are skipped, so only filters appear.
            lstSearchResults.Items.Clear();
            foreach (object objAlert in result)
            {
                if (objAlert as Alert != null)
                {
                    if (!_columnChooserMode)
                    {
                        Alert alert = (Alert)objAlert;
                        lstSearchResults.Items.Add(alert);
                    }
                }
                else if (objAlert as Filter != null)
                {
                    Filter filter = (Filter)objAlert;
                    lstSearchResults.Items.Add(filter);
                }
            }
        }

        /// <summary>
        /// The search runs only on the first entry after `_needToInitializeSearchBox` is set, and
        /// the flag is cleared first so later entries keep the current results.
        /// </summary>
        void tabSearch_Enter(object sender, EventArgs e)
        {
            if (_needToInitializeSearchBox)
            {
                _needToInitializeSearchBox = false;
                useTheSearchTab();
                // On the first search view the OK button keeps whatever state it had; on later
                // initializations OK is enabled.
                if (_firstSearchView)
                {
                    if (btnOK.Enabled)
                    {
                        btnOK.Enabled = true;
                    }
                    _firstSearchView = false;
                }
                else
                    btnOK.Enabled = true;
            }
        }

        /// <summary>
        /// Fills the controls from a strategy object. Which branch runs depends on both the
        /// object's type and `_configurationType`, so a type that does not match the mode falls
        /// through. In Multi mode the argument is not used; the combined dictionaries are read
        /// instead.
        /// </summary>
        void setAlertAndFilterBoxes(object strategyObject)
        {
            try
            {
                if (strategyObject is AlertStrategy && _configurationType == ConfigurationType.Alert)
                {
                    AlertStrategy strategy = (AlertStrategy)strategyObject;
                    // For each alert in the strategy, every control in the alert panel is scanned.
                    // The check box and the quality box carrying the alert's internal code are
                    // both set.
                    foreach (Alert alert in strategy.Alerts)
                    {
                        foreach (Control ctrl in alertPanel.Controls)
                        {
                            if (ctrl is CheckBox)
                            {
                                CheckBox cb = (CheckBox)ctrl;
                                if (cb.Name == alert.InternalCode)
                                {
                                    cb.Checked = true;
                                }
                            }
                            if (ctrl is TextBox)
                            {
                                TextBox tb = (TextBox)ctrl;
                                bool gotIt = false;
                                string v = null;
                                if (tb.Name == alert.InternalCode)
                                {
                                    foreach (KeyValuePair<Alert, string> alertQualityKV in strategy.AlertQuality)
                                    {
                                        if (alertQualityKV.Key.InternalCode == tb.Name)
                                        {
                                            // An empty quality string leaves the box untouched. A
                                            // value that parses is shown through
                                            // `double.ToString`, which uses the current culture,
                                            // instead of the stored server format.
                                            if (alertQualityKV.Value != "")
                                            {
                                                gotIt = true;
                                                v = alertQualityKV.Value;
                                                if (ServerFormats.TryParse(alertQualityKV.Value, out double t))
                                                {
                                                    v = t.ToString();
                                                }
                                            }
                                        }
                                    }
                                }
                                if (gotIt)
                                {
                                    tb.Text = v;
                                }
                            }
                        }
                    }
                    // Each filter text box is named with a filter's `MaxCode` or `MinCode`. The
                    // box is matched against both dictionaries, and a box is written only when a
                    // non-null value was found for it.
                    foreach (Control ctrl in filtersPanel.Controls)
                    {
                        if (ctrl is TextBox)
                        {
                            TextBox tb = (TextBox)ctrl;
                            bool gotMaxFilter = false;
                            bool gotMinFilter = false;
                            string textBoxValue = null;
                            foreach (KeyValuePair<Filter, string> Filter in strategy.MaxFilters)
                            {
                                if (tb.Name == Filter.Key.MaxCode)
                                {
                                    if (Filter.Value != null)
                                    {
                                        gotMaxFilter = true;
                                        double mf;
                                        if (ServerFormats.TryParse(Filter.Value, out mf))
                                        {
                                            textBoxValue = mf.ToString();
                                        }
                                        else
                                            textBoxValue = Filter.Value;
                                    }
                                }
                                // When the window is opened from outside with a preset value for
                                // `_outsideInternalCode`, that value overrides the stored one. The
                                // box is tinted yellow and a tooltip shows the earlier value.
                                if (_configuringFromOutside && tb.Name == Filter.Key.MaxCode && Filter.Key.InternalCode == _outsideInternalCode && _setFromOutsideMaxFilter != null)
                                {
                                    // The yellow check applies the outside value only once, so
                                    // refilling the boxes later does not overwrite it or replace
                                    // the tooltip.
                                    if (tb.BackColor != Color.LightYellow)
                                    {
                                        gotMaxFilter = true;
                                        string prevMax = textBoxValue;
                                        textBoxValue = _setFromOutsideMaxFilter.Value.ToString();
                                        tb.BackColor = Color.LightYellow;
                                        // Only an empty string is shown as "Blank"; if no stored
                                        // value was found, `prevMax` is null and the tooltip reads
                                        // just "Previously: ".
                                        if (prevMax == "")
                                        {
                                            prevMax = "Blank";
                                        }
                                        toolTip.SetToolTip(tb, "Previously: " + prevMax);
                                        // Keeps a reference to the overridden box for use
                                        // elsewhere in the form.
                                        _configureFromOutsideMaxTextBox = tb;
                                    }
                                }
                            }
                            if (gotMaxFilter)
                            {
                                tb.Text = textBoxValue;
                            }
                            foreach (KeyValuePair<Filter, string> Filter in strategy.MinFilters)
                            {
                                if (tb.Name == Filter.Key.MinCode)
                                {
                                    if (Filter.Value != null)
                                    {
                                        gotMinFilter = true;
                                        double mf;
                                        if (ServerFormats.TryParse(Filter.Value, out mf))
                                        {
                                            textBoxValue = mf.ToString();
                                        }
                                        else
                                            textBoxValue = Filter.Value;
                                    }
                                }
                                // Same outside-override rule as for the maximum, applied to the
                                // minimum box of the same filter.
                                if(_configuringFromOutside && tb.Name == Filter.Key.MinCode && Filter.Key.InternalCode == _outsideInternalCode && _setFromOutsideMinFilter != null)
                                {
                                    if(tb.BackColor != Color.LightYellow)
                                    {
                                        gotMinFilter = true;
                                        string prevMin = textBoxValue;
                                        textBoxValue = _setFromOutsideMinFilter.Value.ToString();
                                        tb.BackColor = Color.LightYellow;
                                        if(prevMin == "")
                                        {
                                            prevMin = "Blank";
                                        }
                                        toolTip.SetToolTip(tb, "Previously: " + prevMin);
                                        _configureFromOutsideMinTextBox = tb;
                                    }
                                }
                            }
                            if (gotMinFilter)
                            {
                                tb.Text = textBoxValue;
                            }
                        }
                    }
                }
            else if (strategyObject is TopListStrategy && _configurationType == ConfigurationType.TopList)
                {
                    // Top list strategies have no alerts panel, so only filter boxes are filled,
                    // with the same parsing rules and no outside-override logic.
                    TopListStrategy strategy = (TopListStrategy)strategyObject;
                    foreach (Control ctrl in filtersPanel.Controls)
                    {
                        if (ctrl is TextBox)
                        {
                            TextBox tb = (TextBox)ctrl;
                            bool gotMaxFilter = false;
                            bool gotMinFilter = false;
                            string textBoxValue = null;
                            foreach (KeyValuePair<Filter, string> Filter in strategy.MaxFilters)
                            {
                                if (tb.Name == Filter.Key.MaxCode)
                                {
                                    if (Filter.Value != null)
                                    {
                                        gotMaxFilter = true;
                                        double mf;
                                        if (ServerFormats.TryParse(Filter.Value, out mf))
                                        {
                                            textBoxValue = mf.ToString();
                                        }
                                        else
                                            textBoxValue = Filter.Value;
                                    }
                                }
                            }
                            if (gotMaxFilter)
                            {
                                tb.Text = textBoxValue;
                            }
                            foreach (KeyValuePair<Filter, string> Filter in strategy.MinFilters)
                            {
                                if (tb.Name == Filter.Key.MinCode)
                                {
                                    if (Filter.Value != null)
                                    {
                                        gotMinFilter = true;
                                        double mf;
                                        if (ServerFormats.TryParse(Filter.Value, out mf))
                                        {
                                            textBoxValue = mf.ToString();
                                        }
                                        else
                                            textBoxValue = Filter.Value;
                                    }
                                }
                            }
                            if (gotMinFilter)
                            {
                                tb.Text = textBoxValue;
                            }
                        }
                        
                    }
                }
                else if (_configurationType == ConfigurationType.Multi)
                {
                    // Hides the wait panel before the boxes are filled from the combined values
                    // across the selected strategies.
                    hideWaitPanel();
                    foreach (Control ctrl in filtersPanel.Controls)
                    {
                        if (ctrl is TextBox)
                        {
                            TextBox tb = (TextBox)ctrl;
                            bool gotMaxFilter = false;
                            bool gotMinFilter = false;
                            string textBoxValue = null;
                            foreach (KeyValuePair<Filter, string> Filter in _multiCombinedMaxFilters)
                            {
                                if (tb.Name == Filter.Key.MaxCode)
                                {
                                    if (Filter.Value != null)
                                    {
                                        gotMaxFilter = true;
                                        double mf;
                                        if (ServerFormats.TryParse(Filter.Value, out mf))
                                        {
                                            textBoxValue = mf.ToString();
                                        }
                                        else
                                            textBoxValue = Filter.Value;
                                    }
                                }
                            }
                            if (gotMaxFilter)
                            {
                                // `MULTIPLE_VALUES` marks a filter whose value differs among the
                                // combined strategies; the box is left blank and turned grey
                                // rather than showing one of the values.
                                if (textBoxValue == MULTIPLE_VALUES)
                                {
                                    tb.Text = "";
                                    tb.BackColor = Color.LightGray;
                                }
                                else
                                {
                                    tb.Text = textBoxValue;
                                }
                                if (_configurationType == ConfigurationType.Multi)
                                {
                                    // A tooltip is set only when `_multiFilterTooltipText` has an
                                    // entry for this box name.
                                    if(_multiFilterTooltipText.ContainsKey(tb.Name))
                                        toolTip.SetToolTip(tb, _multiFilterTooltipText[tb.Name]);
                                }
                            }
                            foreach (KeyValuePair<Filter, string> Filter in _multiCombinedMinFilters)
                            {
                                if (tb.Name == Filter.Key.MinCode)
                                {
                                    if (Filter.Value != null)
                                    {
                                        gotMinFilter = true;
                                        double mf;
                                        if (ServerFormats.TryParse(Filter.Value, out mf))
                                        {
                                            textBoxValue = mf.ToString();
                                        }
                                        else
                                            textBoxValue = Filter.Value;
                                    }
                                }
                            }
                            if (gotMinFilter)
                            {
                                if (textBoxValue == MULTIPLE_VALUES)
                                {
                                    tb.Text = "";
                                    tb.BackColor = Color.LightGray;
                                }
                                else
                                {
                                    tb.Text = textBoxValue;
                                }
                                if (_configurationType == ConfigurationType.Multi)
                                {
                                    if (_multiFilterTooltipText.ContainsKey(tb.Name))
                                        toolTip.SetToolTip(tb, _multiFilterTooltipText[tb.Name]);
                                }
                            }
                        }
                    }
                }
            }
                        
            catch (Exception ex)
            {
                // Any exception ends the filling part way: boxes already set keep their values,
                // the rest stay as they were, and nothing is reported.
                ex.ToString();   
            }
        }

        /// <summary>
        /// Shows the search context menu only for a right-click on the single selected item; a
        /// right-click anywhere else hides it.
        /// </summary>
        void lstSearchResults_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                if (lstSearchResults.SelectedIndices.Count == 1 && lstSearchResults.IndexFromPoint(e.Location) == lstSearchResults.SelectedIndex)
                {
                    // All menu items are made visible first, so items hidden for a previous item
                    // do not stay hidden.
                    resetSearchContext();
                    object obj = new object();
                    obj = lstSearchResults.Items[lstSearchResults.SelectedIndex];
                    if (obj as Filter != null)
                    {
                        Filter filter = (Filter)obj;
                        // Filters are identified by "WSF_" plus their max code and alerts by their
                        // internal code. `_selectedContextSearchItem` holds this key for the
                        // menu's actions.
                        _selectedContextSearchItem = "WSF_" + filter.MaxCode;
                    }
                    else
                    {
                        Alert alert = (Alert)obj;
                        _selectedContextSearchItem = alert.InternalCode;
                    }
                    // Menu items are hidden by position only in Alert mode, which assumes the menu
                    // has at least five items. In other modes every item stays visible.
                    if (_configurationType == ConfigurationType.Alert)
                    {
                        if (obj as Filter != null)
                        {
                            lstSearchResults.ContextMenuStrip.Items[3].Visible = false;
                            // For a filter, the last menu item is shown only when
                            // `ConfigDemoUserControl.Available` returns true for the filter's
                            // internal code.
                            lstSearchResults.ContextMenuStrip.Items[lstSearchResults.ContextMenuStrip.Items.Count - 1].Visible = ConfigDemoUserControl.Available((lstSearchResults.SelectedItem as Filter).InternalCode);
                        }
                        else
                        {
                            lstSearchResults.ContextMenuStrip.Items[2].Visible = false;
                            lstSearchResults.ContextMenuStrip.Items[3].Visible = false;
                            lstSearchResults.ContextMenuStrip.Items[4].Visible = false;
                        }
                    }

                    _listBoxSearchContext.Show();
                    
                }
                else
                    _listBoxSearchContext.Hide();
            }
        }

        /// <summary>
        /// Casts every context menu item to `ToolStripMenuItem`, so an item of any other type, such
        /// as a separator, would throw here.
        /// </summary>
        private void resetSearchContext()
        {
            foreach(ToolStripMenuItem item in lstSearchResults.ContextMenuStrip.Items)
            {
                {
                    item.Visible = true;
                }
            }
        }
    }
}
