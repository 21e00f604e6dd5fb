/*
 * Modal dialog that edits a SymbolLinking instance in place. The constructor copies the incoming
 * settings into _restoreSettings before anything changes; OK writes the combo box's selected item
 * into the settings, and Cancel copies the snapshot back. Captions come from the
 * SYMBOL_LINKING/PHRASES configuration nodes for the current culture, with "***" when a phrase is
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Drawing;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;
using CyleNia.TIProGUI;
using System.Linq;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    public partial class SymbolLinkingForm : Form, ICultureListener
    {
        private List<XmlNode> _phrases;
        public String SendSymbolToListName = "";
        private SymbolLinking _currentSettings;
        private SymbolLinking _restoreSettings;

        public SymbolLinkingForm(SymbolLinking savedSettings)
        {
            _currentSettings = savedSettings;
            // A null owner is enough because this instance only holds the copied name.
            _restoreSettings = new SymbolLinking(null);
            _restoreSettings.CopyFrom(_currentSettings);
            _phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SYMBOL_LINKING"), "PHRASES");
            this.StartPosition = FormStartPosition.CenterParent;

            InitializeComponent();
            // Runs after InitializeComponent because it writes to controls that method creates.
            this.CultureChanged();

            this.SendSymbolToListName = _currentSettings.SavedSymbolListName;

            populateSendSymbolTo();

            // Inherit settings from parent window, GuiEnvironment contains the main window defaults
            this.Icon = GuiEnvironment.Icon;
            this.Font = GuiEnvironment.FontSettings;            
        }

        public void CultureChanged()
        {
            // "***" is shown for any phrase without text in the current culture.
            this.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "WINDOW_TITLE"), "TEXT", "***");
            this.grpSendSymbolTo.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SEND_SYMBOL_TO"), "TEXT", "***");
            this.lblListName.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "LIST_NAME"), "TEXT", "***");
            this.btnOK.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "OK"), "TEXT", "***");
            this.btnCancel.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CANCEL"), "TEXT", "***");
        }

        public void populateSendSymbolTo()
        {
 
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // If nothing is selected, SelectedItem is null and the cast leaves both names null.
            this.SendSymbolToListName = (string)cboSendSymbolTo.SelectedItem;
            this._currentSettings.SavedSymbolListName = (string)cboSendSymbolTo.SelectedItem;

            // Setting DialogResult closes the modal form and becomes the return value of
            // ShowDialog.
            this.DialogResult = DialogResult.OK;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Restores the name saved when the form opened, undoing any change made to the shared
            // settings.
            this._currentSettings.CopyFrom(_restoreSettings);

            this.DialogResult = DialogResult.Cancel;
        }

        private void SymbolLinkingForm_Shown(object sender, EventArgs e)
        {
            this.populateSendSymbolTo();
        }

        public void Save(XmlNode destination)
        {
            XmlNode top = XmlHelper.NewNode(destination, "SYMBOL_LINKING");
            // Writes the form's own SendSymbolToListName, not the name held by _currentSettings.
            XmlHelper.SetProperty(top, "SELECTED_SYMBOL_LIST_NAME", this.SendSymbolToListName);
        }
    }
}
