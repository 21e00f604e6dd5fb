/*
 * Holds one symbol-linking setting, the saved symbol list name, and stores it as the
 * SELECTED_SYMBOL_LINKING_NAME property of a SYMBOL_LINKING XML node. CopyFrom moves the name
 * between instances, which SymbolLinkingForm uses for its undo copy. ShowDialog opens that form
 * modally on this instance, so OK and Cancel there change this object directly.
 */
using System;
using System.Xml;
using WeifenLuo.WinFormsUI.Docking;
using System.Windows.Forms;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{   
    public class SymbolLinking : ISymbolLinkingForOwner
    {
        /// <summary>
        /// May be null; ShowWindowNow checks before using it.
        /// </summary>
        private readonly Form _owner;
        public String _savedSymbolListName;

        public SymbolLinking(Form owner)
        {
            this._owner = owner;          
            this._savedSymbolListName = "";
        }

        public String SavedSymbolListName
        {
            get
            {
                return this._savedSymbolListName;
            }
            set
            {
                this._savedSymbolListName = value;
            }
        }

        private void ShowWindowNow()
        {
            if (this._owner != null)
            {
                BringToFront(this._owner);
                if (this._owner.WindowState == FormWindowState.Minimized)
                {
                    this._owner.WindowState = FormWindowState.Normal;
                    this._owner.Visible = true;
                }
            }

        }

        private void BringToFront(Form f)
        {
            // Reading Handle gives the native window handle, creating it if the form has none yet.
            IntPtr handle = f.Handle;
            // The owner is moved forward only when GuiEnvironment.ApplicationIsActivated returns
            // true.
            if (GuiEnvironment.ApplicationIsActivated())
            {
                GuiEnvironment.SetForegroundWindow(handle);
            }
        }

        public void CopyFrom(SymbolLinking source)
        {
            this._savedSymbolListName = source.SavedSymbolListName;
        }

        public void Load(XmlNode source)
        {
            XmlNode topNode = XmlHelper.Node(source, "SYMBOL_LINKING");
            // If the property is missing the name becomes "", the same value the constructor sets.
            this._savedSymbolListName = XmlHelper.Property(topNode, "SELECTED_SYMBOL_LINKING_NAME", "");
        }

        public void Save(XmlNode destination)
        {
            XmlNode top = XmlHelper.NewNode(destination, "SYMBOL_LINKING");
            XmlHelper.SetProperty(top, "SELECTED_SYMBOL_LINKING_NAME", this._savedSymbolListName);
        }

        public void ShowDialog()
        {
            // The using block disposes the form once the modal dialog closes, whichever button
            // closed it.
            using (SymbolLinkingForm form = new SymbolLinkingForm(this))
            {
                form.ShowDialog();
            }
        }
    }
}
