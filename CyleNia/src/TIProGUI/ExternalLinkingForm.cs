/*
 * Hosts a window that manages named link lists for sending symbols out through ActiveX connectors.
 * Each list holds a connector, a symbol translation rule and a queue of pending symbols. There is
 * always a default list at the top, followed by the user-created lists in sorted order. Callers
 * queue symbols with AddToSymbols and push them out with SendSymbols, and GetConnector hands out a
 * list's connector directly. Links, LinkNames, FComboItems and the list combo are kept in step:
 * each name change goes through UpdateComboItems, and a ShowLinkList call then selects the list
 * again. The lists and their connector flags are saved to and restored from layout XML, and a
 * culture change retranslates the captions and can rename the default list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.ComponentModel;
using System.Drawing;
using CyleNia.XML;
using AxCyleNiaGenericConnector3Proj1;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The form also listens for culture changes, both through the ICultureListener calls and
    /// through the culture manager's event that the constructor subscribes to.
    /// </summary>
    public class ExternalLinkingForm : Form, ICultureListener
    {
        public static readonly WindowIconCache WindowIconCache = new WindowIconCache("LINKING");
        public const string FORM_TYPE = "EXTERNAL_LINKING_WINDOW";
        /// <summary>
        /// Phrase nodes for this window, looked up by key in CultureChangedCommon.
        /// </summary>
        List<XmlNode> _phrases;
        List<XmlNode> _commonPhrases;
        readonly CyleNia.ZenbeLio.ConnectionMaster _connectionMaster;
        /// <summary>
        /// Set by CultureChanged so that a following InvisibleCultureChanged event for the same
        /// change is skipped once.
        /// </summary>
        private bool _cultureAlreadyProcessed;
        /// <summary>
        /// Holds every list, including the default one, and is looked up by list name.
        /// </summary>
        private ExternalLinkList Links;
        /// <summary>
        /// Names of the user-created lists only, kept sorted; the default name is never stored
        /// here.
        /// </summary>
        private List<string> LinkNames;
        /// <summary>
        /// Mirror of the list combo's items: the default name at index 0, then LinkNames in order,
        /// so NameNotFound can check it against all names.
        /// </summary>
        private List<string> FComboItems;
        /// <summary>
        /// True only while the list combo's selection handler runs, so that a rule change caused by
        /// switching lists does not apply the rule's preset flags.
        /// </summary>
        private bool _listNameSelected;
        /// <summary>
        /// Last list combo index that was handled, compared in the Click handler to detect a
        /// selection that has not been processed yet.
        /// </summary>
        private int _currentSelectedIndex;
        /// <summary>
        /// Stays false until the constructor has filled the rule combo, so that early
        /// SelectedIndexChanged events are ignored.
        /// </summary>
        private bool cboSymbolTranslationReady;
        private String ActiveLinkName = String.Empty;

        /// <summary>
        /// Replaced by the culture's DEFAULT_LIST phrase in CultureChangedCommon, which also
        /// renames the existing default list to match.
        /// </summary>
        private string _defaultExternalListName = "MAIN LIST";
        /// <summary>
        /// Prefix for the names proposed by Create New List, for example "Windows #3".
        /// </summary>
        private string _nameListPrefix = "Windows #";
        private string _createNewList = "";
        private string _deleteList = "";
        private string _renameList = "";
        private string _confirm = "";
        private string _newListName = "";
        private string _newList = "";
        private string _delete = "";
        /// <summary>
        /// Filled from the first connector that ShowLinkList brings forward, and then left
        /// unchanged.
        /// </summary>
        private string _activexVersionString = "";

        /// <summary>
        /// The getter returns the list object itself, so callers see later rebuilds, which clear
        /// and refill that same instance.
        /// </summary>
        public List<string> ComboItems
        {
            get { return FComboItems; }
            set { FComboItems = value; }
        }

        public ExternalLinkingForm(CyleNia.ZenbeLio.ConnectionMaster connectionMaster, List<XmlNode> appConfig)
        {
            Links = new ExternalLinkList();
            LinkNames = new List<string>();
            FComboItems = new List<string>();
            ActiveLinkName = _defaultExternalListName;

            // The panel is sized from the form's width and height before InitializeComponent runs,
            // and its four-side anchor then makes it follow the form.
            Panel panel = new Panel();
            panel.Location = new Point(1, 130);
            panel.Size = new Size(this.Width - 5, this.Height);
            panel.BorderStyle = BorderStyle.None;
            panel.Enabled = true;
            panel.Visible = true;
            panel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            panel.Padding = new Padding(1);
            this.Controls.Add(panel);

            // The panel is handed to Links before any list is added.
            Links.ControlForm(panel);

            _connectionMaster = connectionMaster;

            _phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "EXTERNAL_LINKING"), "PHRASES");
            _commonPhrases = XmlHelper.Node(GuiEnvironment.XmlConfig, "COMMON_PHRASES");

            InitializeComponent();

            // Makes sure the form has a window handle, even while it is hidden, before the rule
            // combo is filled and any list is created.
            if (!IsHandleCreated)
            {
                CreateHandle();
            }

            SymbolTranslation.LoadRules(appConfig);

            foreach (string symGroupName in SymbolTranslation.SymbolGroupNames)
            {
                cboSymbolTranslation.Items.Add(symGroupName);
            }

            if (cboSymbolTranslation.Items.Count > 0)
            {
                this.cboSymbolTranslation.Enabled = true;
                // This raises SelectedIndexChanged, but cboSymbolTranslationReady is still false,
                // so the handler does not look up a list that does not exist yet.
                cboSymbolTranslation.SelectedIndex = 0;
            }
            else
            {
                this.cboSymbolTranslation.Enabled = false;
            }

            cboSymbolTranslationReady = true;

            // The default list takes the rule selected above. AddLinkList does not rebuild the
            // combo for the default name, so UpdateComboItems is called next to put it at index 0.
            AddLinkList(_defaultExternalListName);

            UpdateComboItems();

            ShowLinkList(ActiveLinkName);

            UpdateButtonsState();
            _listNameSelected = false;

            WindowIconCache.SetIcon(this, false);
            GuiEnvironment.CultureManager.CultureChanged += InvisibleCultureChanged;
            // Applies the current culture now; if its DEFAULT_LIST phrase differs from "MAIN
            // LIST", the list just created is renamed.
            CultureChangedCommon();
        }
        

        /// <summary>
        /// Writes one indexed set of properties per list. For example, two lists give LINK_COUNT
        /// "2", then LINKNAME0, SYMBOL_TRANS0, CUTOFF_CHECKED0, ALT_METHOD_CHECKED0 and the same
        /// keys ending in 1, in the order Links holds them, plus ACTIVE_LINK.
        /// </summary>
        public void SaveLayout(XmlNode parent)
        {
            XmlNode description = LayoutManager.SaveBase(parent, this, FORM_TYPE);
            const string LINK_NAME = "LINKNAME";
            const string SYMBOL_TRANS = "SYMBOL_TRANS";
            const string CUTOFF_CHECKED = "CUTOFF_CHECKED";
            const string ALT_METHOD_CHECKED = "ALT_METHOD_CHECKED";
            ExternalLinkItem item;
            int total = Links.Count();
            
            XmlHelper.SetProperty(description, "LINK_COUNT", total.ToString());
            
            for (int i = 0; i < total; i++)
            {
                item = Links.Items(i);
                XmlHelper.SetProperty(description, LINK_NAME + i.ToString(), item.Name);
                XmlHelper.SetProperty(description, SYMBOL_TRANS + i.ToString(), item.SymbolTranslationName);
                XmlHelper.SetProperty(description, CUTOFF_CHECKED + i.ToString(), item.Connector.BeginningCutOff);
                XmlHelper.SetProperty(description, ALT_METHOD_CHECKED + i.ToString(), item.Connector.AlternateMethod);
            }
            XmlHelper.SetProperty(description, "ACTIVE_LINK", ActiveLinkName);
        }

        /// <summary>
        /// Reads back the properties written by SaveLayout. The existing lists are cleared only on
        /// the first iteration, so a saved LINK_COUNT of 0 leaves the current lists in place.
        /// </summary>
        public void RestoreLayout(XmlNode description, bool ignorePosition, bool cascadePosition = false)
        {
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition);
            int CNT = Convert.ToInt32(XmlHelper.Property(description, "LINK_COUNT", ""));
            const string LINK_NAME = "LINKNAME";
            const string SYMBOL_TRANS = "SYMBOL_TRANS";
            const string CUTOFF_CHECKED = "CUTOFF_CHECKED";
            const string ALT_METHOD_CHECKED = "ALT_METHOD_CHECKED";
            string ListName = "";
            string SymTranslate = "";
            bool BeginningCutOff = false;
            bool AlternateMethod = false;
            for (int i = 0; i < CNT; ++i)
            {
                ListName = XmlHelper.Property(description, LINK_NAME + i.ToString(), "");
                SymTranslate = XmlHelper.Property(description, SYMBOL_TRANS + i.ToString(), "");

                String tmpStr = XmlHelper.Property(description, CUTOFF_CHECKED + i.ToString(), "");
                // A missing flag is read as false rather than being passed to Boolean.Parse.
                if(String.IsNullOrEmpty(tmpStr))
                {
                    BeginningCutOff = false;
                }
                else
                {
                    BeginningCutOff = System.Boolean.Parse(tmpStr);
                }

                tmpStr = XmlHelper.Property(description, ALT_METHOD_CHECKED + i.ToString(), "");
                if(String.IsNullOrEmpty(tmpStr))
                {
                    AlternateMethod = false;
                }
                else
                {
                    AlternateMethod = System.Boolean.Parse(tmpStr);
                }
                
                if (i == 0)
                {
                    Links.Clear();
                    LinkNames.Clear();
                    FComboItems.Clear();
                }

                // The new list first takes the rule selected in the combo; the saved rule and
                // flags are applied to it below.
                AddLinkList(ListName);

                int loc = Links.IndexOf(ListName);
                ExternalLinkItem item = Links.Items(loc);
                item.Connector.BeginningCutOff = BeginningCutOff;
                item.Connector.AlternateMethod = AlternateMethod;

                // A saved rule is kept only if it is still one of the loaded rule names. Otherwise
                // the first rule is used together with its preset cut-off and alternate-method
                // values, and if the combo is disabled the rule name is left empty.
                if (cboSymbolTranslation.Enabled == true && cboSymbolTranslation.Items.IndexOf(SymTranslate) != -1)
                {
                    item.SymbolTranslationName = SymTranslate;
                }
                else if (cboSymbolTranslation.Enabled == true)
                {
                    item.SymbolTranslationName = cboSymbolTranslation.Items[0].ToString();
                    item.Connector.BeginningCutOff = System.Convert.ToBoolean(SymbolTranslation.CutOffValues[0]);
                    item.Connector.AlternateMethod = System.Convert.ToBoolean(SymbolTranslation.AltMethodValues[0]);
                }
                else
                {
                    item.SymbolTranslationName = "";
                }

                Links.SetLinkItem(loc, item);
                if (Visible)
                {
                    BringToFront();
                }
            }
            // If ACTIVE_LINK is missing, the empty string makes ShowLinkList fall back to the
            // default list.
            ActiveLinkName = XmlHelper.Property(description, "ACTIVE_LINK", "");
            UpdateComboItems();
            ShowLinkList(ActiveLinkName);
            UpdateButtonsState();
            _listNameSelected = false;
        }

        /// <summary>
        /// The skip in InvisibleCultureChanged works only when this call comes before the culture
        /// manager's event; in the opposite order the phrases are applied twice.
        /// </summary>
        public void CultureChanged()
        {
            _cultureAlreadyProcessed = true;
            CultureChangedCommon();
        }
        /// <summary>
        /// Runs for every CultureChanged event of the culture manager. It skips the work once if
        /// CultureChanged has already handled this change, and always clears the flag afterwards.
        /// </summary>
        public void InvisibleCultureChanged()
        {
            if (!_cultureAlreadyProcessed)
                CultureChangedCommon();
            _cultureAlreadyProcessed=false;
        }

        public void CultureChangedCommon()
        {
            string origDefaultListName = _defaultExternalListName;
            // Each phrase falls back to "***" when the culture has no entry for its key.
            Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "WINDOW_TITLE"), "TEXT", "***");
            _defaultExternalListName = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "DEFAULT_LIST"), "TEXT", "***");
            _nameListPrefix = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "NAME_LIST_PREFIX"), "TEXT", "***");
            _createNewList = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CREATE_LIST"), "TEXT", "***");
            _deleteList = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "DELETE_LIST"), "TEXT", "***");
            _renameList = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "RENAME_LIST"), "TEXT", "***");
            _confirm = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CONFIRM"), "TEXT", "***");
            _newListName = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "NEW_LIST_NAME"), "TEXT", "***");
            _delete = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "DELETE"), "TEXT", "***");
            _newList = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "NEW_LIST"), "TEXT", "***");

            lblCurrentListName.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CURRENT_LIST"), "TEXT", "***");
            lblRulesName.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "RULE_NAME"), "TEXT", "***");
            CreateNewListButton.Text = _createNewList;
            DeleteListButton.Text = _deleteList;
            RenameListButton.Text = _renameList;

            // The default list is renamed in place. Because it is not in LinkNames,
            // UpdateComboItems simply inserts the new default name at index 0, and the list is
            // then selected again.
            if (origDefaultListName != _defaultExternalListName)
            {
                int loc = Links.IndexOf(origDefaultListName);
                ExternalLinkItem item = Links.Items(loc);
                item.Name = _defaultExternalListName;
                Links.SetLinkItem(loc, item);
                UpdateComboItems();
                ShowLinkList(_defaultExternalListName);
                UpdateButtonsState();
            }
        }

        /// <summary>
        /// Closing is turned into hiding for every close reason, so the lists, their connectors and
        /// their queued symbols outlive the window.
        /// </summary>
        private void ExternalLinkingForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            Hide();
            e.Cancel = true;
        }

        /// <summary>
        /// A blank or unknown list name falls back to the default list. The symbol is translated
        /// with the list's rule and its alternate-method flag, then queued in item.Symbols until
        /// SendSymbols runs.
        /// </summary>
        public void AddToSymbols(string ListName, string Symbol, string Exchange)
        {
            if (ListName.Trim().Length == 0 || NameNotFound(ListName))
            {
                ListName = _defaultExternalListName;
            }

            ExternalLinkItem item = Links.Add(ListName, "");
            string tranSym = SymbolTranslation.TranslateSymbol(item.SymbolTranslationName, Symbol, Exchange, item.Connector.AlternateMethod);
            item.Symbols.Add(tranSym);
        }

        /// <summary>
        /// Shows the target list, sends its queued symbols one at a time by setting
        /// Connector.Symbol before each Send, then empties the queue.
        /// </summary>
        public void SendSymbols(string ListName)
        {
            if (ListName.Trim().Length == 0 || NameNotFound(ListName))
            {
                ListName = _defaultExternalListName;
            }

            ExternalLinkItem item = Links.Add(ListName, "");
            ShowLinkList(ListName);
            UpdateButtonsState();

            for (int I = 0; I < item.Symbols.Count; I++)
            {
                item.Connector.Symbol = item.Symbols[I];
                item.Connector.Send();
            }
            item.Symbols.Clear();
            // When the connector reports no windows, the form is shown and restored instead.
            if (item.Connector.WindowCount == 0)
            {
                Show();
                BringToFront();
                WindowState = FormWindowState.Normal;
            }
        }

        /// <summary>
        /// Only a blank name falls back to the default list here; a non-blank name is passed to
        /// Links.Add as is, without the NameNotFound check that AddToSymbols and SendSymbols use.
        /// </summary>
        public AxCyleNiaGenericConnector3X GetConnector(string ListName)
        {
            if (ListName.Trim().Length == 0)
            {
                ListName = _defaultExternalListName;
            }
            return Links.Add(ListName, "").Connector;
        }

        private void CreateNewListButton_Click(object sender, EventArgs e)
        {
            string NewName;
            // The proposed name starts one past the current item count and is raised until it is
            // unused. For example, with "MAIN LIST" and "Windows #2" present the count is 2, so
            // "Windows #3" is tried first.
            int NameIndex = cboCurrentListName.Items.Count;
            do
            {
                NameIndex += 1;
                NewName = _nameListPrefix + NameIndex.ToString();
            } while (!NameNotFound(NewName));

            using (var dialog = new TextResultDialog(_createNewList, _newList, NewName))
            {
                if (dialog.ShowDialog() == DialogResult.OK && dialog.Answer.Length > 0)
                {
                    string s = dialog.Answer;
                    // An answer that matches an existing name, with case counted, is ignored
                    // without any message.
                    if (NameNotFound(s))
                    {
                        AddLinkList(s);
                        cboCurrentListName.Text = s;
                        cboCurrentListName.SelectedIndex = cboCurrentListName.Items.IndexOf(s);
                        _currentSelectedIndex = cboCurrentListName.SelectedIndex;
                        ShowLinkList(s);
                        UpdateButtonsState();
                    }
                }
            }
        }

        /// <summary>
        /// Blank names and names already in Links are ignored. A new list takes the currently
        /// selected rule, or an empty rule when the rule combo is disabled.
        /// </summary>
        void AddLinkList(string ListName)
        {
            if (ListName.Trim().Length == 0)
            {
                return;
            }
            int loc = Links.IndexOf(ListName);
            if (loc == -1)
            {
                if (cboSymbolTranslation.Enabled == true)
                {
                    _ = Links.Add(ListName, cboSymbolTranslation.SelectedItem.ToString());
                }
                else
                {
                    _ = Links.Add(ListName, "");
                }

                if (ListName != _defaultExternalListName)
                {
                    LinkNames.Add(ListName);
                    LinkNames.Sort();
                    UpdateComboItems();
                }
            }
        }

        private void UpdateButtonsState()
        {
            // Index 0 is always the default list, which cannot be deleted or renamed; an index of
            // -1 also disables both buttons.
            bool enabled = cboCurrentListName.SelectedIndex > 0;
            DeleteListButton.Enabled = enabled;
            RenameListButton.Enabled = enabled;
        }


        /// <summary>
        /// Expects ListName to be in LinkNames. The default list cannot reach here, because the
        /// delete button is disabled while it is selected.
        /// </summary>
        void RemoveLinkList(string ListName)
        {
            Links.Remove(ListName);
            int loc;
            loc = LinkNames.IndexOf(ListName);
            LinkNames.RemoveAt(loc);
            LinkNames.Sort();
            UpdateComboItems();
        }

        /// <summary>
        /// Rebuilds FComboItems and the combo from LinkNames with the default name first. Callers
        /// select a list again afterwards through ShowLinkList.
        /// </summary>
        void UpdateComboItems()
        {
            FComboItems.Clear();
            FComboItems.AddRange(LinkNames);
            FComboItems.Insert(0, _defaultExternalListName);
            cboCurrentListName.BeginUpdate();
            cboCurrentListName.Items.Clear();
            foreach (string item in FComboItems)
            {
                _ = cboCurrentListName.Items.Add(item);
            }
            cboCurrentListName.EndUpdate();
        }

        public void ShowLinkList(string ListName)
        {
            if (ListName.Trim().Length == 0)
            {
                ListName = _defaultExternalListName;
            }

            // When the index changes, this raises the combo's SelectedIndexChanged, which comes
            // back here through ListNameComboBoxSelect. That nested call sets the same index
            // again, so the recursion stops after one level.
            cboCurrentListName.SelectedIndex = cboCurrentListName.Items.IndexOf(ListName);
            _currentSelectedIndex = cboCurrentListName.SelectedIndex;
            int loc = Links.IndexOf(ListName);
            // Puts this list's connector control in front of the connectors of the other lists.
            Links.Items(loc).Connector.BringToFront();
            if (_activexVersionString == "")
            {
                _activexVersionString = Links.Items(loc).Connector.VersionString;
            }
            ExternalLinkItem item = Links.Items(loc);
            string symbTranName = item.SymbolTranslationName;
            // Selecting the list's rule raises the rule combo's handler. Preset flags are applied
            // there only if _listNameSelected is false, which is the case when ShowLinkList is
            // called from outside the list combo's handler.
            cboSymbolTranslation.SelectedIndex = cboSymbolTranslation.Items.IndexOf(symbTranName);

            cboCurrentListName.SelectedIndex = cboCurrentListName.Items.IndexOf(ListName);
            // ActiveLinkName is what SaveLayout stores as ACTIVE_LINK.
            ActiveLinkName = ListName;
        }

        private void DeleteListButton_Click(object sender, EventArgs e)
        {
            string s = cboCurrentListName.Text;
            // Builds a prompt such as the DELETE phrase followed by " \" Windows #2 \"?".
            string message = _delete + " \" " + s + " \"?";
            string caption = _confirm;

            DialogResult result = MessageBox.Show(message, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                RemoveLinkList(s);
                ShowLinkList(_defaultExternalListName);
                UpdateButtonsState();
            }
        }

        private void RenameListButton_Click(object sender, EventArgs e)
        {
            // The dialog is prefilled with the current name, and a new name is accepted only if it
            // is non-empty and not already used.
            string s = cboCurrentListName.Text;
            string message = _newListName;
            string caption = _renameList;
            using (var dialog = new TextResultDialog(caption, message, s))
            {
                if (dialog.ShowDialog() == DialogResult.OK && dialog.Answer.Length > 0)
                {
                    string newName = dialog.Answer;
                    if (NameNotFound(newName))
                    {
                        RenameLinkList(s, newName);
                        cboCurrentListName.Text = newName;
                        cboCurrentListName.SelectedIndex = cboCurrentListName.Items.IndexOf(newName);
                        _currentSelectedIndex = cboCurrentListName.SelectedIndex;
                        ShowLinkList(newName);
                        UpdateButtonsState();
                    }
                }
            }
        }

        /// <summary>
        /// Renames the list in Links and its entry in LinkNames, then sorts again. If the old name
        /// is not in Links, a new list with the new name is added instead.
        /// </summary>
        void RenameLinkList(string OldListName, string NewListName)
        {
            if (NewListName.Trim().Length == 0)
            {
                return;
            }
            int loc;
            loc = Links.IndexOf(OldListName);
            if (loc == -1)
            {
                AddLinkList(NewListName);
                return;
            }
            ExternalLinkItem item = Links.Items(loc);
            item.Name = NewListName;
            Links.SetLinkItem(loc, item);
            loc = LinkNames.IndexOf(OldListName);
            LinkNames[loc] = NewListName;
            LinkNames.Sort();
            UpdateComboItems();
        }

        private void cboCurrentListName_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The flag brackets the call so the rule change that ShowLinkList causes counts as a
            // list switch, and the switched-to list keeps its own saved flags.
            _listNameSelected = true;
            ListNameComboBoxSelect(sender);
            _listNameSelected = false;
        }

        /// <summary>
        /// Expects a ComboBox with a valid SelectedIndex. It copies the selected item into Text and
        /// acts only when the sender's Name matches the list combo.
        /// </summary>
        public void ListNameComboBoxSelect(object Sender)
        {
            ComboBox cboTemp;

            cboTemp = (ComboBox)Sender;
            cboTemp.Text = cboTemp.Items[cboTemp.SelectedIndex].ToString();
            if (cboTemp.Name == cboCurrentListName.Name)
            {
                ShowLinkList(cboTemp.Text);
                UpdateButtonsState();
            }
        }

        /// <summary>
        /// Handles a selection that has not been processed yet, seen as a combo index that differs
        /// from the one last recorded.
        /// </summary>
        private void cboCurrentListName_Click(object sender, EventArgs e)
        {
            if (_currentSelectedIndex != cboCurrentListName.SelectedIndex)
            {
                ListNameComboBoxSelect(sender);
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against all names, the default one included. For example,
        /// "main list" is not found when "MAIN LIST" exists.
        /// </summary>
        public bool NameNotFound(string ListName)
        {
            bool NotFound = true;
            foreach (string item in FComboItems)
            {
                if (ListName == item)
                {
                    NotFound = false;
                }
            }
            return NotFound;
        }

        private void cboSymbolTranslation_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Stores the chosen rule on the list named in the list combo, and applies the rule's
            // presets only when the user changed the rule directly.
            if (cboSymbolTranslationReady)
            {
                string ListName = cboCurrentListName.Text;
                int loc = Links.IndexOf(ListName);
                ExternalLinkItem item = Links.Items(loc);

                if (item.SymbolTranslationName != cboSymbolTranslation.SelectedItem.ToString())
                {
                    item.SymbolTranslationName = cboSymbolTranslation.SelectedItem.ToString();
                    Links.SetLinkItem(loc, item);
                }

                if (!_listNameSelected)
                {
                    UpdateOcxButtons(); // apply the rule set's preset settings when the rule changes without a new list being selected
                }
                else
                {
                    // Also clears the flag here, in case this handler runs while the list combo's
                    // handler is still active.
                    _listNameSelected = false;
                }
            }
        }

        /// <summary>
        /// Relies on the preset arrays being indexed like the rule combo, which is filled from
        /// SymbolGroupNames in the same order. For example, an AltMethodValues entry of 1 sets
        /// AlternateMethod true, 0 sets it false, and a CutOffValues entry of -1 leaves
        /// BeginningCutOff unchanged.
        /// </summary>
        private void UpdateOcxButtons()
        {

            bool needToUpdateLinks = false;
            int ruleIndex = cboSymbolTranslation.SelectedIndex;

            string ListName = cboCurrentListName.Text;
            int loc = Links.IndexOf(ListName);
            ExternalLinkItem item = Links.Items(loc);

            if (SymbolTranslation.AltMethodValues[ruleIndex] != -1) //-1 Means that it there is no preset value
            {
                item.Connector.AlternateMethod = System.Convert.ToBoolean(SymbolTranslation.AltMethodValues[ruleIndex]);
                needToUpdateLinks = true;
            }

            if (SymbolTranslation.CutOffValues[ruleIndex] != -1) //-1 Means that it there is no preset value
            {
                item.Connector.BeginningCutOff = System.Convert.ToBoolean(SymbolTranslation.CutOffValues[ruleIndex]);
                needToUpdateLinks = true;
            }

            // The item is written back only when at least one preset was applied.
            if (needToUpdateLinks)
            {
                Links.SetLinkItem(loc, item);
            }

        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Code generated by Designer
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExternalLinkingForm));
            this.RenameListButton = new System.Windows.Forms.Button();
            this.DeleteListButton = new System.Windows.Forms.Button();
            this.CreateNewListButton = new System.Windows.Forms.Button();
            this.cboCurrentListName = new System.Windows.Forms.ComboBox();
            this.lblCurrentListName = new System.Windows.Forms.Label();
            this.lblRulesName = new System.Windows.Forms.Label();
            this.cboSymbolTranslation = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // RenameListButton
            // 
            this.RenameListButton.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.RenameListButton.Location = new System.Drawing.Point(187, 37);
            this.RenameListButton.Name = "RenameListButton";
            this.RenameListButton.Size = new System.Drawing.Size(92, 28);
            this.RenameListButton.TabIndex = 9;
            this.RenameListButton.Text = "Rename List";
            this.RenameListButton.UseVisualStyleBackColor = true;
            this.RenameListButton.Click += new System.EventHandler(this.RenameListButton_Click);
            // 
            // DeleteListButton
            // 
            this.DeleteListButton.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.DeleteListButton.Location = new System.Drawing.Point(95, 37);
            this.DeleteListButton.Name = "DeleteListButton";
            this.DeleteListButton.Size = new System.Drawing.Size(92, 28);
            this.DeleteListButton.TabIndex = 8;
            this.DeleteListButton.Text = "Delete List";
            this.DeleteListButton.UseVisualStyleBackColor = true;
            this.DeleteListButton.Click += new System.EventHandler(this.DeleteListButton_Click);
            // 
            // CreateNewListButton
            // 
            this.CreateNewListButton.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.CreateNewListButton.Location = new System.Drawing.Point(3, 37);
            this.CreateNewListButton.Name = "CreateNewListButton";
            this.CreateNewListButton.Size = new System.Drawing.Size(92, 28);
            this.CreateNewListButton.TabIndex = 7;
            this.CreateNewListButton.Text = "Create New List";
            this.CreateNewListButton.UseVisualStyleBackColor = true;
            this.CreateNewListButton.Click += new System.EventHandler(this.CreateNewListButton_Click);
            // 
            // cboCurrentListName
            // 
            this.cboCurrentListName.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.cboCurrentListName.BackColor = System.Drawing.SystemColors.Window;
            this.cboCurrentListName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboCurrentListName.FormattingEnabled = true;
            this.cboCurrentListName.Location = new System.Drawing.Point(121, 8);
            this.cboCurrentListName.Name = "cboCurrentListName";
            this.cboCurrentListName.Size = new System.Drawing.Size(151, 21);
            this.cboCurrentListName.TabIndex = 6;
            this.cboCurrentListName.SelectedIndexChanged += new System.EventHandler(this.cboCurrentListName_SelectedIndexChanged);
            this.cboCurrentListName.Click += new System.EventHandler(this.cboCurrentListName_Click);
            // 
            // lblCurrentListName
            // 
            this.lblCurrentListName.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.lblCurrentListName.AutoSize = true;
            this.lblCurrentListName.Location = new System.Drawing.Point(7, 11);
            this.lblCurrentListName.Name = "lblCurrentListName";
            this.lblCurrentListName.Size = new System.Drawing.Size(91, 13);
            this.lblCurrentListName.TabIndex = 5;
            this.lblCurrentListName.Text = "Current List Name";
            // 
            // lblRulesName
            // 
            this.lblRulesName.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.lblRulesName.AutoSize = true;
            this.lblRulesName.Location = new System.Drawing.Point(7, 88);
            this.lblRulesName.Name = "lblRulesName";
            this.lblRulesName.Size = new System.Drawing.Size(37, 13);
            this.lblRulesName.TabIndex = 10;
            this.lblRulesName.Text = "Rules:";
            // 
            // cboSymbolTranslation
            // 
            this.cboSymbolTranslation.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.cboSymbolTranslation.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboSymbolTranslation.FormattingEnabled = true;
            this.cboSymbolTranslation.Location = new System.Drawing.Point(121, 85);
            this.cboSymbolTranslation.Name = "cboSymbolTranslation";
            this.cboSymbolTranslation.Size = new System.Drawing.Size(151, 21);
            this.cboSymbolTranslation.TabIndex = 11;
            this.cboSymbolTranslation.SelectedIndexChanged += new System.EventHandler(this.cboSymbolTranslation_SelectedIndexChanged);
            // 
            // ExternalLinkingForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 430);
            this.Controls.Add(this.cboSymbolTranslation);
            this.Controls.Add(this.lblRulesName);
            this.Controls.Add(this.RenameListButton);
            this.Controls.Add(this.DeleteListButton);
            this.Controls.Add(this.CreateNewListButton);
            this.Controls.Add(this.lblCurrentListName);
            this.Controls.Add(this.cboCurrentListName);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(300, 464);
            this.Name = "ExternalLinkingForm";
            this.Text = "ExternalLinkingForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ExternalLinkingForm_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private System.ComponentModel.IContainer components;
        private Button RenameListButton;
        private Button DeleteListButton;
        private Button CreateNewListButton;
        /// <summary>
        /// With the DropDownList style, Text always matches a listed item, and the handlers rely on
        /// that when they read cboCurrentListName.Text as a list name.
        /// </summary>
        private ComboBox cboCurrentListName;
        private Label lblCurrentListName;
        private Label lblRulesName;
        /// <summary>
        /// Lists the rule names in SymbolGroupNames order; its SelectedIndex is used directly as an
        /// index into the preset arrays.
        /// </summary>
        private ComboBox cboSymbolTranslation;
    }
}
