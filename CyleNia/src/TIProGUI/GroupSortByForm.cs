/*
 * Modal dialog that edits a GroupSortBy in place, with drop-downs for which item of a group to
 * keep, the sort direction, and the available columns. The constructor snapshots the incoming
 * settings, copies them into working fields, fills in the localized texts and lists, then selects
 * the matching entries. OK maps the selected indexes back to enum values and writes them into the
 * shared settings; Cancel copies the snapshot back. Combo indexes are tied to enum values by
 * position, so the order of items in LoadStaticLists must match the mappings in
 * PopulateSelectedItems and SaveSelectedItems.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.XML;
using CyleNia.ZenbeLio;
using System.Xml;

namespace CyleNia.TIProGUI
{
    public partial class GroupSortByForm : Form, ICultureListener
    {
        GroupSortBy _currentSettings;
        /// <summary>
        /// Snapshot taken before any edit; it is used only by Cancel.
        /// </summary>
        GroupSortBy _restoreSettings;
        List<ColumnInfo> _totalColumns;
        List<XmlNode> _phrases;
        /// <summary>
        /// Placeholders that CultureChanged replaces before the lists are filled.
        /// </summary>
        string _keepNewestText = "Keep Newset";
        string _keepOldestText = "Keep Oldest";
        string _keepAllText = "Keep All";
        string _ascendingText = "Ascending";
        string _descendingText = "Descending";
        GroupType _savedKeepingSymbolEnum;
        SortType _savedSortDirectionEnum;
        ColumnInfo _savedSortColumnInfo;

        public GroupSortByForm(GroupSortBy savedSettings, List<ColumnInfo> columnList)
        {
            _totalColumns = columnList;
            _currentSettings = savedSettings;

            // The snapshot is never shown, so it needs no owner form.
            _restoreSettings = new GroupSortBy(null);
            _restoreSettings.CopyFrom(_currentSettings);
            _savedKeepingSymbolEnum = _currentSettings._savedKeepingSymbolEnum;
            _savedSortDirectionEnum = _currentSettings._savedSortDirectionEnum;
            _savedSortColumnInfo = _currentSettings._savedSortColumnInfo;

            _phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "GROUP_SORT_BY"), "PHRASES");

            StartPosition = FormStartPosition.CenterParent;
            // The controls must exist before CultureChanged assigns their texts.
            InitializeComponent();

            // Order matters: the phrases must be loaded before the static lists use them, and the
            // column list must be filled before entries can be selected in it.
            CultureChanged();
            LoadStaticLists();
            LoadDynamicLists();
            PopulateSelectedItems();

            Icon = GuiEnvironment.Icon;
            Font = GuiEnvironment.FontSettings;
        }

        public void CultureChanged()
        {
            // Shows "***" when a phrase is missing for the current culture.
            Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "WINDOW_TITLE"), "TEXT", "***");
            _keepNewestText = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "KEEP_NEWEST"), "TEXT", "***");
            _keepOldestText = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "KEEP_OLDEST"), "TEXT", "***");
            _keepAllText = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "KEEP_ALL"), "TEXT", "***");
            _ascendingText = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "ASCENDING"), "TEXT", "***");
            _descendingText = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "DESCENDING"), "TEXT", "***");

            keepingSymbolLabel.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "KEEPING_SYMBOL"), "TEXT", "***");
            sortItemsLabel.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SORT_ITEM"), "TEXT", "***");
            sortingDirectionLabel.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SORT_DIRECTION"), "TEXT", "***");
            btnOK.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "OK"), "TEXT", "***");
            btnCancel.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CANCEL"), "TEXT", "***");
        }

        /// <summary>
        /// Position sets meaning: in the first list 0 is newest, 1 oldest and 2 all; in the second,
        /// 0 is ascending and 1 descending.
        /// </summary>
        private void LoadStaticLists()
        {
            keepingSymbolComboBox.Items.Clear();
            keepingSymbolComboBox.Items.Add(_keepNewestText);
            keepingSymbolComboBox.Items.Add(_keepOldestText);
            keepingSymbolComboBox.Items.Add(_keepAllText);


            sortDirectionComboBox.Items.Clear();
            sortDirectionComboBox.Items.Add(_ascendingText);
            sortDirectionComboBox.Items.Add(_descendingText);
        }

        private void PopulateSelectedItems()
        {
            // Any GroupType other than the first two maps to index 2.
            if (_savedKeepingSymbolEnum == GroupType.KeepNewest)
                keepingSymbolComboBox.SelectedIndex = 0;
            else if (_savedKeepingSymbolEnum == GroupType.KeepOldest)
                keepingSymbolComboBox.SelectedIndex = 1;
            else
                keepingSymbolComboBox.SelectedIndex = 2;

            if (_savedSortDirectionEnum == SortType.Ascending)
            {
                sortDirectionComboBox.SelectedIndex = 0;
            }
            else
            {
                sortDirectionComboBox.SelectedIndex = 1;
            }

            // With an empty column list, nothing is selected and the saved column is left
            // unchanged.
            if (sortItemsComboBox.Items.Count > 0)
            {
                if (_savedSortColumnInfo != null)
                {
                    // Compares references, so the saved column must be the same object that is in
                    // the list; there is no break, so the last match wins.
                    for (int i = 0; i < sortItemsComboBox.Items.Count; i++)
                    {
                        if ((sortItemsComboBox.Items[i] as ColumnInfo) == _savedSortColumnInfo)
                        {
                            sortItemsComboBox.SelectedIndex = i;
                        }
                    }
                }
                else
                {
                    sortItemsComboBox.SelectedIndex = 0; //Default with the first item of column info.
                    _savedSortColumnInfo = (sortItemsComboBox.Items[0] as ColumnInfo);
                }
            }
            //Default if nothing has been selected.
            if (sortItemsComboBox.SelectedIndex < 0 && sortItemsComboBox.Items.Count > 0)
            {
                // This also covers a saved column that is not among the items, such as one from a
                // list rebuilt with new ColumnInfo objects.
                sortItemsComboBox.SelectedIndex = 0;
                _savedSortColumnInfo = (sortItemsComboBox.Items[0] as ColumnInfo);
            }
        }

        private void LoadDynamicLists()
        {
            // A null column list leaves the combo empty.
            sortItemsComboBox.Items.Clear();

            if (_totalColumns != null)
            {
                foreach (var item in _totalColumns)
                {
                    sortItemsComboBox.Items.Add(item);
                }
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // The working fields are read from the combos before they are copied out.
            SaveSelectedItems();
            // Writes straight into the caller's object, so the caller sees the new values after
            // ShowDialog returns.
            _currentSettings._savedSortDirectionEnum = _savedSortDirectionEnum;
            _currentSettings._savedKeepingSymbolEnum = _savedKeepingSymbolEnum;
            _currentSettings._savedSortColumnInfo = _savedSortColumnInfo;
            // Setting DialogResult closes the modal form.
            DialogResult = DialogResult.OK;
        }

        private void SaveSelectedItems()
        {
            if (keepingSymbolComboBox.SelectedIndex == 0)
            {
                _savedKeepingSymbolEnum = GroupType.KeepNewest;
            }
            else if (keepingSymbolComboBox.SelectedIndex == 1)
            {
                _savedKeepingSymbolEnum = GroupType.KeepOldest;
            }
            else
            {
                _savedKeepingSymbolEnum = GroupType.KeepAll;
            }


            if (sortDirectionComboBox.SelectedIndex == 0)
            {
                _savedSortDirectionEnum = SortType.Ascending;
            }
            else
            {
                _savedSortDirectionEnum = SortType.Descending;
            }

            // If nothing is selected, SelectedItem is null and matches no item, so the previous
            // column is kept.
            for (int i = 0; i < sortItemsComboBox.Items.Count; i++)
            {
                if (sortItemsComboBox.Items[i] == sortItemsComboBox.SelectedItem)
                {
                    _savedSortColumnInfo = (sortItemsComboBox.Items[i] as ColumnInfo);
                }
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Puts the values captured at construction back into the shared settings before
            // closing.
            _currentSettings.CopyFrom(_restoreSettings);
            DialogResult = DialogResult.Cancel;
        }
    }
}
