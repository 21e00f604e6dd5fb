using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    public partial class ConfigWindow : System.Windows.Forms.Form
    {
        /// <summary>
        /// Used to draw alerts and filters to the listboxes.
        /// The alert and filter lists are OwnerDrawn.
        /// The coloring will be different depending on whether or not
        /// the alert or filter is highlighted.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DrawItem(object sender, System.Windows.Forms.DrawItemEventArgs e)
        {
            // Runs once for each visible row; only the background is painted for an index of -1,
            // and any failure while drawing an item is swallowed so one bad row does not break
            // painting.
            System.Windows.Forms.ListBox lst = (System.Windows.Forms.ListBox)sender;
            System.Drawing.Image icon = null;
            System.Drawing.Image imgMin;
            System.Drawing.Image imgMax;

            // The width of this phrase in pixels is the threshold at which descriptions are
            // truncated and the x offset where the filter text and unit columns begin.
            string filterText = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "STRING_LENGTH_SET"), "TEXT", "***");
            int filterTextWidth = TextRenderer.MeasureText(filterText, this.Font).Width;

            if ((e.State & System.Windows.Forms.DrawItemState.Selected) == System.Windows.Forms.DrawItemState.Selected)
            {
                if (_configurationType == ConfigurationType.FilterColumnChooser)
                {
                    // A new brush is created on every draw of a selected row in column chooser
                    // mode.
                    System.Drawing.Brush mybrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(79, 79, 79));
                    e.Graphics.FillRectangle(mybrush, e.Bounds);
                }
                else
                    e.Graphics.FillRectangle(System.Drawing.Brushes.LightSkyBlue, e.Bounds);
            }
            else if (_configurationType == ConfigurationType.FilterColumnChooser)
            {
                e.Graphics.FillRectangle(System.Drawing.Brushes.Black, e.Bounds);
            }
            else
            {
                e.Graphics.FillRectangle(System.Drawing.SystemBrushes.Control, e.Bounds);
            }

            // An index of -1 happens when the list is empty; only the background is painted then.
            if (e.Index >= 0)
            {
                if (lst.Items[e.Index] is string)
                {
                    try
                    {
                        string data = lst.Items[e.Index].ToString();
                        System.Drawing.Size stringSize = TextRenderer.MeasureText(data, this.Font);
                        // Items are centred vertically by taking half the spare height. For
                        // example, a 27-pixel row with 15-pixel text gives an offset of 6.
                        int yCenter = (e.Bounds.Height - stringSize.Height) / 2;

                        e.Graphics.DrawString(data, this.Font, System.Drawing.Brushes.White, e.Bounds.X + 10, e.Bounds.Y + yCenter);
                    }
                    catch
                    {

                    }
                }
                else if (_configurationType == ConfigurationType.FilterColumnChooser && lst.Items[e.Index] is IDisplayColumn)
                {
                    //this will draw the top list columns tab (column chooser)
                    try
                    {
                        CyleNia.ZenbeLio.Configuration.IDisplayColumn column = (CyleNia.ZenbeLio.Configuration.IDisplayColumn)lst.Items[e.Index];
                        System.Drawing.Size stringSize = TextRenderer.MeasureText(column.Description, this.Font);
                        int yCenter = (e.Bounds.Height - stringSize.Height) / 2;
                        e.Graphics.DrawString(column.Description, this.Font, Brushes.White, e.Bounds.X + 10, e.Bounds.Y + yCenter);
                    }
                    catch
                    {

                    }
                }
                // Happens when the alert list is populated
                else if (lst.Items[e.Index] as Alert != null)
                {
                    try
                    {
                        Alert alert = (Alert)lst.Items[e.Index];

                        icon = _imageCacheManager.GetAlert(alert.InternalCode, false);

                        if (icon != null)
                        {
                            int yCenter = (e.Bounds.Height - icon.Height) / 2;
                            e.Graphics.DrawImage(icon, e.Bounds.X + 3, e.Bounds.Y + yCenter);
                        }

                        System.Drawing.Size strSize = TextRenderer.MeasureText(alert.Description.ToString(), this.Font);
                        int descriptionWidth = strSize.Width;
                        int yCenterString = (e.Bounds.Height - strSize.Height) / 2;

                        // 3 for pictureBox x value
                        // ICON_WIDTH
                        // 5 for space between icon and describing text
                        if (descriptionWidth > filterTextWidth && !string.IsNullOrEmpty(alert.FilterDescription))
                        {
                            // The truncation length is the character count of the
                            // STRING_LENGTH_SET phrase, not its pixel width, so the pixel test and
                            // the cut length use different units.
                            e.Graphics.DrawString(TruncateStringWithEllipse(alert.Description.ToString(), filterText.Length), this.Font, myBrush, e.Bounds.X + 3 + ICON_WIDTH + 5, e.Bounds.Y + yCenterString);
                        }
                        else
                        {
                            e.Graphics.DrawString(alert.Description.ToString(), this.Font, myBrush, e.Bounds.X + 3 + ICON_WIDTH + 5, e.Bounds.Y + yCenterString);
                        }

                        // Filter description: (e.g., 10s Min Price), located in and around column with a width of ~100
                        if (!String.IsNullOrEmpty(alert.FilterDescription))
                        {
                            string textToAdd = "(" + alert.FilterDescription.ToString() + ")";
                            // The bracketed filter text starts at a fixed x of ICON_WIDTH +
                            // filterTextWidth + 3, so it lines up as a column across rows however
                            // long the description is.
                            e.Graphics.DrawString(textToAdd, this.Font, myBrush, e.Bounds.X + ICON_WIDTH + filterTextWidth + 3, e.Bounds.Y + yCenterString);
                        }

                    }
                    catch
                    {

                    }
                }
                else // Happens when the filter list is made
                {
                    try
                    {
                        CyleNia.ZenbeLio.Configuration.IDisplayColumn filterCol = (CyleNia.ZenbeLio.Configuration.IDisplayColumn)lst.Items[e.Index];

                        if (filterCol is CyleNia.ZenbeLio.Configuration.Filter)
                        {
                            Filter filter = (Filter)filterCol;
                            imgMin = _imageCacheManager.GetFilter(filter.MinCode, false); // min mask icon
                            imgMax = _imageCacheManager.GetFilter(filter.MaxCode, false); // max mask icon

                            string stringUnits = "(" + filter.Units.ToString() + ")";
                            int xPosUnits = 42;
                            string filterDescription = filter.Description.ToString();
                            string filterDescriptionWithUnits = filterDescription + " " + stringUnits;


                            // The layout depends on the list's control name; Filter items in a
                            // list not named here are painted with only the background.
                            if (lst.Name == "lstSearchResults")
                            {

                                int boxSpacing = 3;

                                if (imgMin != null)
                                {
                                    int yMin = (e.Bounds.Height - imgMin.Height) / 2; // center image vertically
                                    e.Graphics.DrawImage(imgMin, e.Bounds.X + boxSpacing, e.Bounds.Y + yMin);
                                }
                                if (imgMax != null)
                                {
                                    int yMax = (e.Bounds.Height - imgMax.Height) / 2; // center image vertically
                                    e.Graphics.DrawImage(imgMax, e.Bounds.X + boxSpacing + xPosUnits, e.Bounds.Y + yMax);
                                }

                                System.Drawing.Size strSize = TextRenderer.MeasureText(filterDescription, this.Font);
                                int descriptionWidth = strSize.Width;
                                int yCenter = (e.Bounds.Height - strSize.Height) / 2;

                                if (descriptionWidth > filterTextWidth)
                                {
                                    // The min icon sits at x 3 and the max icon at x 3 + 42, so
                                    // the text starts at 3 + 84, past both icon slots.
                                    e.Graphics.DrawString(TruncateStringWithEllipse(filterDescription, filterText.Length), this.Font, myBrush, e.Bounds.X + 3 + (xPosUnits * 2), e.Bounds.Y + yCenter);
                                }
                                else
                                {
                                    e.Graphics.DrawString(filterDescription, this.Font, myBrush, e.Bounds.X + 3 + (xPosUnits * 2), e.Bounds.Y + yCenter);
                                }
                                // Units are drawn at a fixed x of 80 + filterTextWidth, forming a
                                // column to the right of the (possibly truncated) description.
                                e.Graphics.DrawString(stringUnits, this.Font, myBrush, e.Bounds.X + 80 + filterTextWidth, e.Bounds.Y + yCenter);
                            }
                            else if (lst.Name == "lstAllColumns" || lst.Name == "lstCurrentColumns" || lst.Name.StartsWith("lst-") || lst.Name == "lstSort")
                            {
                                if (imgMin != null)
                                {
                                    int yMin = (e.Bounds.Height - imgMin.Height) / 2; // center image vertically
                                    e.Graphics.DrawImage(imgMin, e.Bounds.X + 10, e.Bounds.Y + yMin);
                                }

                                System.Drawing.Size strSize = TextRenderer.MeasureText(filterDescriptionWithUnits, this.Font);
                                int yCenter = (e.Bounds.Height - strSize.Height) / 2;

                                e.Graphics.DrawString(filterDescriptionWithUnits, this.Font, myBrush, e.Bounds.X + 3 + 10 + ICON_WIDTH, e.Bounds.Y + yCenter);
                            }
                        }
                        else if (filterCol is CyleNia.ZenbeLio.Configuration.DisplayOnlyField)
                        {
                            System.Drawing.Size strSize = TextRenderer.MeasureText(filterCol.Description.ToString(), this.Font);
                            int yCenter = (e.Bounds.Height - strSize.Height) / 2;

                            e.Graphics.DrawString(filterCol.Description.ToString(), this.Font, myBrush, e.Bounds.X + 10, e.Bounds.Y + yCenter);
                        }
                    }
                    catch
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Returns the value cut back to a word boundary with " ..." appended. For example, "Up
        /// from the close" with length 10 gives "Up from ...". Null or empty input returns an empty
        /// string.
        /// </summary>
        private string TruncateStringWithEllipse(string value, int length)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            string retVal = value;
            if (value.Length > length)
            {
                string truncatedString = value.Substring(0, length);
                // Truncation happens only at the last space after index 0 within the first length
                // characters; a value with no such space is returned whole, uncut and with no
                // ellipsis.
                if (truncatedString.LastIndexOf(' ') > 0)
                {
                    retVal = truncatedString.Substring(0, truncatedString.LastIndexOf(' ')) + " ...";
                }
            }
            return retVal;
        }


        /// <summary>
        /// Each row is at least 27 pixels high so icons fit, and taller only if the text needs it.
        /// </summary>
        private void MeasureItem(object sender, System.Windows.Forms.MeasureItemEventArgs e)
        {
            // Reads Items[e.Index] without a range check, so it relies on WinForms calling this
            // only for valid indices.
            string str = ((System.Windows.Forms.ListBox)sender).Items[e.Index].ToString();

            System.Drawing.SizeF textSize = e.Graphics.MeasureString(str, this.Font);

            int height = (int)Math.Ceiling(textSize.Height);

            int imageHeight = 27; // measured from design window

            e.ItemHeight = Math.Max(height, imageHeight);
        }

        private void btnHelp_Click(object sender, System.EventArgs e)
        {
            string helpUrl = "http://help.example/ProductHelp.html#";
            // The PRODUCT_HELP entry in the application config replaces the default help base URL
            // when it is non-empty; the item code is appended as an anchor.
            if (!XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "PRODUCT_HELP"), "TEXT", "").Equals(""))
            {
                helpUrl = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "PRODUCT_HELP"), "TEXT", "");
            }
            if (sender is System.Windows.Forms.ToolStripMenuItem)
            {
                System.Windows.Forms.ContextMenuStrip strip = (System.Windows.Forms.ContextMenuStrip)((System.Windows.Forms.ToolStripMenuItem)sender).GetCurrentParent();

                GuiEnvironment.RecordUseCase(_windowPrefix + ".RightClick.Help", _sendManager);
                
                // A context strip with an empty name belongs to the search results list, whose
                // right-clicked item is kept in _selectedContextSearchItem; other strips carry the
                // item code as their name.
                if (strip.Name == "")
                {
                    // Codes without "WSF_" are treated as alerts and resolved to their
                    // InternalCode; filter codes are appended as they are.
                    if (!_selectedContextSearchItem.Contains("WSF_"))
                    {
                        //alert

                        helpUrl += _configurationWindowManager.FindAlert(_selectedContextSearchItem).InternalCode;
                    }
                    else
                    {
                        helpUrl += _selectedContextSearchItem;
                    }
                }
                else
                {
                    if (!strip.Name.Contains("WSF_"))
                    {
                        helpUrl += _configurationWindowManager.FindAlert(strip.Name).InternalCode;
                    }
                    else
                    {
                        helpUrl += strip.Name;
                    }
                }
            }
            else
            {
                // When the selection is not an Alert it is cast to Filter, so the Help button must
                // only be enabled with exactly one selection, which the selection handler ensures.
                if(lstSearchResults.SelectedItem as Alert != null)
                {
                    helpUrl += ((Alert)lstSearchResults.SelectedItem).InternalCode;
                }
                else
                {
                    GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.Help", _sendManager);

                    // The help anchor for a filter is built from "WSF_" plus the filter's MaxCode,
                    // not its InternalCode, matching the picture box names used for filters in the
                    // panel.
                    helpUrl += "WSF_" + ((Filter)lstSearchResults.SelectedItem).MaxCode;
                }
            }

            // The URL is built in every case but only opened when help display is turned on.
            if (GuiEnvironment.ShowHelp)
            {
                System.Diagnostics.Process.Start(helpUrl);
            }
        }

        /// <summary>
        /// Sets button states from the selection count: one item lets all actions run, none turns
        /// them off, and several allow only add and show as column.
        /// </summary>
        private void lstSearchResults_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (lstSearchResults.SelectedIndices.Count == 1)
            {
                //if there is one selection

                //The Help and Find buttons are enabled; Sort By only for a filter.
                btnHelp.Enabled = true;
                btnSortBy.Enabled = isFilterSelected();
                // With one selection, isFilterSelected tells whether that item is a Filter.
                if (isFilterSelected())
                {
                    btnShowColumn.Enabled = !_dontShowColumns;
                    showMeButton.Enabled = CyleNia.TIProGUI.CBT.ConfigDemoUserControl.Available(((CyleNia.ZenbeLio.Configuration.Filter)lstSearchResults.SelectedItem).InternalCode);
                    btnFind.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "ADD_FILTER"), "TEXT", "***");
                }
                else
                {
                    btnFind.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "ADD_ALERT"), "TEXT", "***");
                    btnShowColumn.Enabled = false;
                    showMeButton.Enabled = false;
                }
                // Find stays disabled in column chooser mode whatever the selection.
                btnFind.Enabled = !_columnChooserMode;
                btnSearchClearAll.Enabled = true;
            }
            else if (lstSearchResults.SelectedIndices.Count == 0)
            {
                //if there are no selections.

                //The Help, Sort By, and Find button are disenabled.
                btnHelp.Enabled = false;
                btnSortBy.Enabled = false;
                btnShowColumn.Enabled = false;
                btnFind.Enabled = false;
                btnSearchClearAll.Enabled = false;
                showMeButton.Enabled = false;
            }
            else if (lstSearchResults.SelectedIndices.Count > 1)
            {
                //if there is more than one selection made (selecting more than one available filter)
                int count = 0;
                // Counts filters to choose the label for the add button: all alerts, all filters
                // or a mix.
                foreach (var item in lstSearchResults.SelectedItems)
                {
                    if (item as Filter != null)
                    {
                        count++;
                    }
                }
                //all alerts
                if (count == 0)
                {
                    btnFind.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "ADD_ALERTS"), "TEXT", "***");
                }
                //all filters
                else if (count == lstSearchResults.SelectedItems.Count)
                {
                    btnFind.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "ADD_FILTERS"), "TEXT", "***");
                }
                //alerts and filters mixed
                else
                {
                    btnFind.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "ADD"), "TEXT", "***");
                }
                btnHelp.Enabled = false;
                btnSortBy.Enabled = false;

                if (isFilterSelected())
                {
                    btnShowColumn.Enabled = !_dontShowColumns;
                }
                else
                {
                    btnShowColumn.Enabled = false;
                }

                btnFind.Enabled = !_columnChooserMode;
                btnSearchClearAll.Enabled = true;
                showMeButton.Enabled = false;
            }
            // Single-stock mode turns off Sort By and Find after the count rules, so it overrides
            // them.
            if (_isSingleStock)
            {
                btnSortBy.Enabled = false;
                btnFind.Enabled = false;
            }
        }

        /// <summary>
        /// True if at least one selected search result is a Filter.
        /// </summary>
        private bool isFilterSelected()
        {
            foreach (object obj in lstSearchResults.SelectedItems)
            {
                if (obj as Filter != null)
                    return true;
            }
            return false;
        }

        private void resetButtonsOnSearchTab()
        {
            btnHelp.Enabled = false;
            btnSortBy.Enabled = false;
            btnShowColumn.Enabled = false;
            btnFind.Enabled = false;
            showMeButton.Enabled = false;
        }

        /// <summary>
        /// When the user clicks the button to add the item or items
        /// from the list box, this method will be called.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnFind_Click(object sender, System.EventArgs e)
        {
            // The bolding list is rebuilt on each add, so only items from this click are
            // highlighted.
            _itemSelectionsForBolding.Clear();
            //this bool will tell the method to call a search or not.
            bool searchFor = true;
            // used to determine whether any buttons will be enabled or disabled from this method
            bool okStatus = btnOK.Enabled;

            //This will be the selected item
            object itemSelected = null;

            //this string will filter between the "magic filters" and the alerts on their own.
            //This is done because, if it is a magic filter, we need to remove the "WSF_" from the code
            string data = "";
            string itemCode;
            System.Windows.Forms.PictureBox pctBox;

            if (sender is System.Windows.Forms.PictureBox || sender is System.Windows.Forms.MenuItem || sender is System.Windows.Forms.ToolStripMenuItem)
            {
                // If the user clicks on the picture box.
                if (sender is System.Windows.Forms.PictureBox) // happens when highlighted item in alert box is clicked.
                {
                    GuiEnvironment.RecordUseCase(_windowPrefix + ".IconClick.Find", _sendManager);

                    // item was chosen from the listbox.
                    pctBox = ((System.Windows.Forms.PictureBox)sender);
                    data = pctBox.Name;
                }
                //if the user selected "Add" (or other text), then:
                else if (sender is System.Windows.Forms.ToolStripMenuItem)
                {
                    System.Windows.Forms.ContextMenuStrip strip = (System.Windows.Forms.ContextMenuStrip)((System.Windows.Forms.ToolStripMenuItem)sender).GetCurrentParent();

                    if (strip.Name == "")
                    {
                        GuiEnvironment.RecordUseCase(_windowPrefix + ".RightClick.Find", _sendManager);

                        //item in lstSearchResults was right-clicked
                        data = _selectedContextSearchItem;
                    }
                    else
                    {
                        //item in myListBox was right-clicked
                        data = strip.Name;
                    }
                }

                // A name with "WSF_" is a filter; any other name is looked up as an alert.
                if (!data.Contains("WSF_"))
                {
                    btnHideUnused.Enabled = true;
                    Alert alert = _configurationWindowManager.FindAlert(data);
                    // A return of 1 means the item was already visible, so the list need not be
                    // searched again.
                    if (loadAlertAndFilterList(alert) == 1)
                        searchFor = false;
                    itemSelected = alert;
                    _itemSelectionsForBolding.Add(itemSelected);
                }
                else
                {
                    btnFilterHideUnused.Enabled = true;
                    // The code reaching this branch is expected to begin with "WSF_" plus three
                    // more characters; Substring(7) drops those seven to get the lookup key, and
                    // throws if the name is shorter than seven characters.
                    Filter filter = _configurationWindowManager.FindFilter(data.Substring(7));
                    if (loadAlertAndFilterList(filter) == 1)
                        searchFor = false;
                    itemSelected = filter;
                    _itemSelectionsForBolding.Add(itemSelected);
                }
            }
            else
            {
                GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.Find", _sendManager);
                //Button was pressed

                //the data string will remain empty, since the user currently
                //selected a filter from the search results listbox. We have
                //the info to just use that selected item.
                int duplicateCount = 0;
                foreach (object obj in lstSearchResults.SelectedItems)
                {
                    if (obj as Filter != null)
                    {
                        btnColumnsHideUnused.Enabled = true;
                        btnFilterHideUnused.Enabled = true;
                    }
                    else
                    {
                        btnHideUnused.Enabled = true;
                    }
                    _itemSelectionsForBolding.Add(obj);
                    duplicateCount += loadAlertAndFilterList(obj);
                }

                // With more than one item in the list, the first selected item decides which tab
                // and scroll target are used.
                if (lstSearchResults.Items.Count > 1)
                    itemSelected = lstSearchResults.SelectedItems[0];
                else
                    itemSelected = lstSearchResults.SelectedItem;

                //every selected item was already visible
                if (duplicateCount == lstSearchResults.SelectedItems.Count)
                    searchFor = false;
            }

            if (_configurationType == ConfigurationType.AdjustableStrategy)
            {
                if (searchFor)
                    searchAlerts(); //this will update the alert list of strategies in the lstAlerts and the searchbox foundation.
            }
            if (!_columnChooserMode)
            {
                if (searchFor)
                    searchFilters(); //this will update the filters in the left side current options list "Filters".
            }

            //Sets current columns list
            loadAllColumnsList();

            if (_configurationType == ConfigurationType.SortStrategy)
            {
                btnSortHideUnused.Enabled = true;
                lstSortSetUp();
            }

            if (itemSelected as Alert != null)
            {
                CyleNia.ZenbeLio.Configuration.Alert alert = (CyleNia.ZenbeLio.Configuration.Alert)itemSelected;
                //Scrolls alert automatically to selected alert
                alertPanel.VerticalScroll.Value = 0;

                //this will switch the tab to the appropriate tab ("Alert"s) for the user
                tabStrategies.SelectedTab = tabAlerts;
                itemCode = alert.InternalCode;
                //highlight the item
                if (_itemSelectionsForBolding.Count == 1)
                {
                    recolorLabels(alertPanel);
                    highLightLabels(alertPanel, itemCode);
                }
                else
                {
                    // With several selections, highlightMultipleItems runs instead of single
                    // highlighting.
                    _needToInitializeFilterPanel = false;
                    highlightMultipleItems();
                }
                scrollToItem(itemCode, alertPanel);
            }
            else if (itemSelected as Filter != null)
            {
                if (!_columnChooserMode)
                {
                    btnColumnsHideUnused.Enabled = true;
                    Filter filter = (Filter)itemSelected;
                    // Scrolls filter to selected filter automatically
                    filtersPanel.VerticalScroll.Value = 0;
                    tabStrategies.SelectedTab = tabWindowsSpecificFilters;
                    // Filter picture boxes are named "WSF_" plus MaxCode, so scrolling searches
                    // for that name, while highlighting uses InternalCode because labels and
                    // checkboxes are named by InternalCode.
                    itemCode = "WSF_" + filter.MaxCode;
                    //highlight the item
                    if (_itemSelectionsForBolding.Count == 1)
                    {
                        recolorLabels(filtersPanel);
                        highLightLabels(filtersPanel, filter.InternalCode);
                    }
                    else
                    {
                        _needToInitializeAlertPanel = false;
                        highlightMultipleItems();
                    }
                    scrollToItem(itemCode, filtersPanel);
                }
                else
                {
                    tabStrategies.SelectedTab = tabColumns;
                }
            }

            // Restores the disabled OK state that was saved earlier, undoing any enabling done
            // during the add.
            if (!okStatus && !_fromScratch)
            {
                btnOK.Enabled = false;
            }
        }

        #region Highlighting Items

        /// <summary>
        /// This method is called when the user is configuring the application
        /// from the outside of the program. This call is used when the person
        /// tries to configure a certain filter on its own. The GUI will be
        /// specially modified when this is called.
        /// </summary>
        /// <param name="fCode">The filter to be searched for.</param>
        public void configFromOutside(string fCode, double? minFilter = null, double? maxFilter = null)
        {
            filtersPanel.VerticalScroll.Value = 0;
            // The outside code is stored in the "WSF_Max" form so it matches the filter picture
            // box name; the bare code is kept separately for label and checkbox lookups.
            _outsideICode = "WSF_Max" + fCode;
            _outsideInternalCode = fCode;
            tabStrategies.SelectedTab = tabWindowsSpecificFilters;
            _configuringFromOutside = true;
            _setFromOutsideMinFilter = minFilter;
            _setFromOutsideMaxFilter = maxFilter;
            _firstFilterView = false;
        }

        /// <summary>
        /// Used when the user tries to configure a sort from the outside
        /// of the program. Performs minor adjustments to the user interface.
        /// </summary>
        /// <param name="fCode">The sort filter that will be configured.</param>
        public void serverSortFromOutside(string fCode)
        {
            _serverSortFromOutside = true;
            _outsideICode = fCode;
            tabStrategies.SelectedTab = tabSort;

        }

        /// <summary>
        /// Scroll to the selected item in the alert or filter list.
        /// </summary>
        /// <param name="identifier">The Internal Code</param>
        private void scrollToItem(string identifier, System.Windows.Forms.Panel p)
        {
            // Only controls whose exact runtime type is PictureBox count; subclasses are skipped
            // since the type name is compared.
            foreach (Control c in p.Controls)
            {
                if (c.GetType().Name == "PictureBox")
                {
                    System.Windows.Forms.PictureBox pctBox = (System.Windows.Forms.PictureBox)c;
                    if (pctBox.Name == identifier)
                    {
                        // The Y of a control in a scrolled panel can be negative, so the absolute
                        // value is used and then capped at the scroll maximum so Value stays in
                        // range.
                        if (Math.Abs(pctBox.Location.Y) > p.VerticalScroll.Maximum)
                        {
                            p.VerticalScroll.Value = p.VerticalScroll.Maximum;
                            break;
                        }
                        p.VerticalScroll.Value = Math.Abs(pctBox.Location.Y);
                        break;
                    }
                }

            }
            // PerformLayout makes the panel apply the new scroll value.
            p.PerformLayout();
        }

        /// <summary>
        /// Highlight the labels in the alert/filter panel for the given filter or alert's internal code.
        /// </summary>
        /// <param name="p">Panel with specific alerts or filters</param>
        /// <param name="internalCode">Filter or Alert internal code</param>
        private void highLightLabels(System.Windows.Forms.Panel p, string internalCode)
        {
            foreach (Control c in p.Controls)
            {
                // Requires the exact Label type, so subclasses of Label are not highlighted.
                if (c as System.Windows.Forms.Label != null && c.GetType().Name == "Label")
                {
                    System.Windows.Forms.Label label = (System.Windows.Forms.Label)c;
                    if (label.Name == internalCode)
                    {
                        label.BackColor = Color.LightSkyBlue;
                    }
                }
                if (c.GetType().Name == "CheckBox")
                {
                    System.Windows.Forms.CheckBox checkBox = (CheckBox)c;
                    if (checkBox.Name == internalCode)
                    {
                        checkBox.BackColor = Color.LightSkyBlue;
                    }
                }
            }
        }

        /// <summary>
        /// Remove the highlight color on any control if they happen to have one.
        /// </summary>
        /// <param name="panel">Panel with specific alerts or filters</param>
        private void recolorLabels(Panel panel)
        {
            if (panel.Controls.Count != 0)
            {
                foreach (Control c in panel.Controls)
                {
                    if (c as Label != null)
                    {
                        Label label = (Label)c;

                        // A label named "separator" keeps its background colour.
                        if (c.Name != "separator")
                            label.BackColor = Color.Transparent;
                    }

                    if (c as System.Windows.Forms.CheckBox != null)
                    {
                        CheckBox cb = (CheckBox)c;
                        cb.BackColor = Color.Transparent;
                    }
                }
            }
        }

        /// <summary>
        /// Creates a new regular Font for every label and checkbox on each call.
        /// </summary>
        private void unboldItems(Panel p)
        {
            foreach (Control c in p.Controls)
            {
                if (c.GetType().Name == "Label")
                {
                    ((Label)c).Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Regular);
                }
                else if (c.GetType().Name == "CheckBox")
                {
                    ((CheckBox)c).Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Regular);
                }
            }
            p.PerformLayout();
        }

        /// <summary>
        /// Clears highlights in both panels and then highlights each item in the bolding list in
        /// its own panel by InternalCode.
        /// </summary>
        private void highlightMultipleItems()
        {
            recolorLabels(filtersPanel);
            recolorLabels(alertPanel);

            foreach (var item in _itemSelectionsForBolding)
            {
                if (item as Filter != null)
                {
                    highLightLabels(filtersPanel, ((Filter)item).InternalCode);
                }
                else if (item as Alert != null)
                {
                    highLightLabels(alertPanel, ((Alert)item).InternalCode);
                }
            }
        }

        #endregion

        #region Creating lstSearchResults List

        /// <summary>
        /// Will be given an ICD that will then be put into
        /// the search results list, if certain
        /// conditions are met.
        /// </summary>
        /// <param name="obj"></param>
        int loadAlertAndFilterList(object obj)
        {
            // Returns 1 if the object was already in the visible list and was not added, otherwise
            // 0 after adding it; callers add these up to count duplicates.
            int isObjDuplicate = 0;
            //if the alert/filter being added is NOT a duplicate
            if (!anyDuplicatesExist(obj, _visibleAlertsAndFilters))
            {
                _visibleAlertsAndFilters.Add(obj);
            }
            else //there are duplicates to the alert or filter being added
            {
                isObjDuplicate++;
            }
            return isObjDuplicate;
        }
        /// <summary>
        /// Alerts and filters are matched only against the same type by InternalCode; an object of
        /// any other type never matches, so it is always treated as new.
        /// </summary>
        private bool anyDuplicatesExist(object obj, System.Collections.Generic.List<object> listOfObjects)
        {
            bool dupExists = false;
            foreach (var listObject in listOfObjects)
            {
                if (listObject as Alert != null && obj as Alert != null)
                {
                    if (((Alert)listObject).InternalCode != ((Alert)obj).InternalCode)
                        continue;
                    else
                    {
                        dupExists = true;
                        break;
                    }
                }
                else if (listObject as Filter != null && obj as Filter != null)
                {
                    if (((Filter)listObject).InternalCode != ((Filter)obj).InternalCode)
                        continue;
                    else
                    {
                        dupExists = true;
                        break;
                    }
                }
            }
            return dupExists;
        }

        #endregion

        #region Searching Group's Tab

        //will add the selected filter to the top filter list's current columns (column chooser),
        // if the filter currently is not in the current columns list.
        private void btnShowColumn_Click(object sender, System.EventArgs e)
        {
            int isObjDuplicate = 0;


            //user selected 'Show As Column' from the right click menu
            if (sender is System.Windows.Forms.ToolStripMenuItem)
            {
                CyleNia.ZenbeLio.Configuration.Filter filter;
                System.Windows.Forms.ContextMenuStrip strip = (System.Windows.Forms.ContextMenuStrip)((System.Windows.Forms.ToolStripMenuItem)sender).GetCurrentParent();
                if (strip.Name == "")
                {
                    // the search box
                    filter = _configurationWindowManager.FindFilter(_selectedContextSearchItem.Substring(7));
                }
                else
                {
                    // the lstAlerts box
                    filter = _configurationWindowManager.FindFilter(strip.Name.Substring(7));
                }
                GuiEnvironment.RecordUseCase(_windowPrefix + ".RightClick.ShowAsColumn", _sendManager);
                //load objs into visible list
                isObjDuplicate = loadAlertAndFilterList(filter);

                // A filter that already appears as a current column is not added again.
                if (!isDuplicateForCurrentColumns(filter)) // if there is not already a column showing this specific filter
                {
                    if (_configurationType == ConfigurationType.AdjustableStrategy)
                    {
                        //link _strategy to _alertStrategy, since we need to link the Strategy
                        // passed into the configurationWindow to the newly set up strategy
                        // due to there not already was an adjustable strategy, it will create a
                        // copy of the strategy (_alertStrategy) according to the new filter
                        // being shown as a new column.
                        _strategy = _alertStrategy;

                        _alertStrategy.Columns.Add(filter);
                        fillCurrentColumnsList();
                        btnOK.Enabled = true;
                    }
                    else //the _configurationType is TopListStrategy
                    {
                        _strategy = _topListStrategy;
                        _topListStrategy.Columns.Add(filter);
                        fillCurrentColumnsList();
                        btnOK.Enabled = true;
                    }
                }
            }
            // The user did not select 'Show As Column' from the right click menu,
            // but instead, used the button labeled with that text.
            else
            {
                GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.ShowAsColumn", _sendManager);

                //goes through every selected object in the search results
                foreach (object obj in lstSearchResults.SelectedItems)
                {
                    //if the selected item is a filter
                    if (obj as CyleNia.ZenbeLio.Configuration.Filter != null)
                    {
                        isObjDuplicate = loadAlertAndFilterList(obj);

                        if (!isDuplicateForCurrentColumns((CyleNia.ZenbeLio.Configuration.Filter)obj)) // if there is not already a column showing this specific filter
                        {
                            if (_configurationType == ConfigurationType.AdjustableStrategy)
                            {
                                //link _strategy to _alertStrategy, since we need to link the Strategy
                                // passed into the configurationWindow to the newly set up strategy
                                // due to there not already was an adjustable strategy, it will create a
                                // copy of the strategy (_alertStrategy) according to the new filter
                                // being shown as a new column.
                                _strategy = _alertStrategy;

                                _alertStrategy.Columns.Add((Filter)obj);
                                fillCurrentColumnsList();
                                btnOK.Enabled = true;
                            }
                            else // _configurationType is TopListStrategy
                            {
                                _strategy = _topListStrategy;
                                _topListStrategy.Columns.Add((Filter)obj);
                                fillCurrentColumnsList();
                                btnOK.Enabled = true;
                            }
                        }
                    }
                }
            }

            //Sets required trades list (Sort tab)
            if (_configurationType == ConfigurationType.SortStrategy)
            {
                lstSortSetUp();
            }

            //Sets current columns list
            loadAllColumnsList();

            // Only the last loadAlertAndFilterList result is kept, so with several selections the
            // filter search depends on the last filter alone.
            if (isObjDuplicate == 0) //there were no duplicates
            {
                //called to update the filters
                searchFilters();
            }

            // Switches to Columns tab for user
            tabStrategies.SelectedTab = tabColumns;
            btnColumnsHideUnused.Enabled = true;
        }

        //deselects, or "Clears All" the searched results.
        private void btnSearchClearAll_Click(object sender, System.EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.ClearAll", _sendManager);
            lstSearchResults.SelectedItems.Clear();
        }

        private void btnSortBy_Click(object sender, System.EventArgs e)
        {
            CyleNia.ZenbeLio.Configuration.Filter sortByFilter;

            //come from the right click menu
            if (sender is System.Windows.Forms.ToolStripMenuItem)
            {
                GuiEnvironment.RecordUseCase(_windowPrefix + ".RightClick.SortBy", _sendManager);
                System.Windows.Forms.ContextMenuStrip strip = (System.Windows.Forms.ContextMenuStrip)((System.Windows.Forms.ToolStripMenuItem)sender).GetCurrentParent();
                // The button was clicked from the search tab. In this case
                // the strip.Name should be equal to ""
                
                if (strip.Name == "")
                {
                    //a filter in lstSearchResults was right-clicked
                    sortByFilter = _configurationWindowManager.FindFilter(_selectedContextSearchItem.Substring(7));
                    loadAlertAndFilterList(sortByFilter); //will load the filters and alerts into current visible list
                }
                else
                {
                    //A filter in the left-side filter box was right-clicked.
                    sortByFilter = _configurationWindowManager.FindFilter(strip.Name.Substring(7));
                    loadAlertAndFilterList(sortByFilter); //will load the filters and alerts into current visible list
                }
            }
            else //came from the search box
            {
                GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.SortBy", _sendManager);
                // The button path casts the single selected item to Filter, so Sort By must only
                // be enabled for one filter selection.
                sortByFilter = (CyleNia.ZenbeLio.Configuration.Filter)lstSearchResults.SelectedItem;
                loadAlertAndFilterList(lstSearchResults.SelectedItem); //will load the filters and alerts into current visible list
            }
            //set up needed buttons
            btnOK.Enabled = true;

            //switch user to sort tab
            tabStrategies.SelectedTab = tabSort;

            //update current filters list
            searchFilters();

            //update lstOptionsRequiredTrades list
            lstSortSetUp();

            //set up buttons
            sortByButtonSet(sortByFilter);
        }

        /// <summary>
        /// This method is called whenever "Hide Unused" is clicked from
        /// the search box. This will change the list of currently visible
        /// alerts/filters to only those that have been checked off.
        /// </summary>
        /// <param name="sender">Object that calls it.</param>
        /// <param name="e">EventArgs parameter.</param>
        private void btnHideUnused_Click(object sender, System.EventArgs e)
        {
            btnAddDefaultAlert.Enabled = true;
            btnShowAll.Enabled = true;
            btnHideUnused.Enabled = false;
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Button.HideUnused", _sendManager);
            //This will be used to re-enable the OK button
            // at the end of the method, if the the status was enabled originally
            bool okStatus = btnOK.Enabled;

            // Rebuilds the visible list from alerts whose checkbox is checked or whose text box is
            // filled, plus every filter already visible, so filters are never hidden here.
            _alertTempList.Clear();
            foreach (Control c in alertPanel.Controls)
            {
                if (c as System.Windows.Forms.CheckBox != null)
                {
                    CyleNia.ZenbeLio.Configuration.Alert alert = _configurationWindowManager.FindAlert(((CheckBox)(c)).Name);
                    if (((System.Windows.Forms.CheckBox)c).Checked
                    && !anyDuplicatesExist(alert, _alertTempList)) // if the checkbox for the alert on the left is checked
                    {
                        _alertTempList.Add(alert);
                    }
                }
                if (c as System.Windows.Forms.TextBox != null)
                {
                    CyleNia.ZenbeLio.Configuration.Alert alert = _configurationWindowManager.FindAlert(((TextBox)(c)).Name);
                    if (((TextBox)(c)).Text != ""
                    && !anyDuplicatesExist(alert, _alertTempList)) // if the input box for the alert on the left is filled in
                    {
                        _alertTempList.Add(alert);
                    }
                }
            }
            foreach (object obj in _visibleAlertsAndFilters)
            {
                if (obj as CyleNia.ZenbeLio.Configuration.Filter != null)
                {
                    _alertTempList.Add(obj);
                }
            }
            // The visible list must be rebuilt before searchAlerts, because searchAlerts fills the
            // panels from it.
            reloadAlertFilterList(_alertTempList);

            searchAlerts(); // will populate the appropriate listboxes/panels with visible alerts/filters (that are hidden or checked)
            if (!okStatus && !_fromScratch)
            {
                btnOK.Enabled = false;
            }
        }

        /// <summary>
        /// Gets the most common alerts specified by the Alert data tags in the Advanced System Configurator
        /// </summary>
        /// <returns>List of alerts that will show when no strategy is loaded.</returns>
        private List<Alert> getMostCommonAlerts()
        {
            List<Alert> alerts = new List<Alert>();
            // Each CODE in _begAlerts is looked up as it is; whatever FindAlert returns, including
            // for an unknown code, is added.
            foreach (System.Xml.XmlElement e in XmlHelper.Enum(_begAlerts))
            {
                string code = XmlHelper.Property(e, "CODE", "");
                alerts.Add(_configurationWindowManager.FindAlert(code));
            }
            return alerts;
        }
        #endregion  
    }
}
