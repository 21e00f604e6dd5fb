/*
 * Hosts other forms (charts, a channel bar and others) as tabs or docked panes inside a DockPanel,
 * each wrapped in a WindowDocumentDock that carries a string ID. AddChildForm fills an existing
 * WindowDocumentDock with a matching ID if there is one, or creates and shows a new one, and
 * records every child in _childForms. Layouts are saved and restored as DockPanel XML, and
 * GetContentFromPersistString rebuilds only empty WindowDocumentDock shells keyed by ID, so a
 * layout must be loaded before AddChildForm calls that pass those IDs. Custom system-menu commands
 * are inserted when the handle is created and dispatched in WndProc. CustomFloatWindowFactory
 * makes floating windows sizable and removes their minimize and maximize boxes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using WeifenLuo.WinFormsUI.Docking;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DalneVia;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    public partial class MainDockForm : Form, ISnapToGrid
    {
        /// <summary>
        /// Pixel width for the channel bar's left dock; AddChildForm assigns it to both the
        /// document's AutoHidePortion and the panel's DockLeftPortion.
        /// </summary>
        private const int _leftDockWidth = 175;

        /// <summary>
        /// Every form passed to AddChildForm, in insertion order; entries can stay after the form
        /// is disposed, so readers check IsDisposed and CloseAllDocuments prunes disposed ones.
        /// </summary>
        private List<Form> _childForms;

        /// <summary>
        /// Passed to LoadFromXml so each persisted content string is turned back into a content
        /// object by GetContentFromPersistString.
        /// </summary>
        private DeserializeDockContent _deserializeDockContent;

        /// <summary>
        /// Theme assigned to the panel in the constructor; its Extender is where the custom float
        /// window factory is installed.
        /// </summary>
        WeifenLuo.WinFormsUI.Docking.VS2015BlueTheme _theme = new WeifenLuo.WinFormsUI.Docking.VS2015BlueTheme();

        /// <summary>
        /// Window state seen by the previous Resize event; starts as Normal, the enum's default
        /// value.
        /// </summary>
        FormWindowState _lastState;

        /// <summary>
        /// Pixels added to both Top and Left of a duplicated window so it sits down and to the
        /// right of the source.
        /// </summary>
        const int CASCADE_OFFSET = 20;

        #region API...

        // throw this message to my wndproc..
        private const uint WM_SYSCOMMAND = 0x112;
        private const int SC_MINIMIZE = 0xF020; // to minimize from system menu..
        private const int SC_RESTORE = 0xF120;  // to restore from system menu..
        private const int SC_MAXIMIZE = 0xF030; // do not need this one..

        //This appears to be the relevant API..
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool AppendMenu(IntPtr hMenu, uint uFlags, uint uIDNewItem, string lpNewItem);
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool InsertMenu(IntPtr hMenu, uint uPosition, uint uFlags, uint uIDNewItem, string lpNewItem);
        /// <summary>
        /// Used by SetPinnedMenu; no position flag is passed, so the item is looked up by its
        /// command ID.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CheckMenuItem(IntPtr hMenu, uint uIDCheckItem, uint uCheck);
        [DllImport("user32.dll")]
        private static extern bool DeleteMenu(System.IntPtr hMenu, uint uPosition, uint uFlags);

        //Constants...
        private const uint MF_STRING = 0x00000000;
        private const uint MF_SEPARATOR = 0x00000800;
        private const uint MF_BYPOSITION = 0x00000400;
        /// <summary>
        /// Command IDs of the custom system-menu items; WndProc compares the WParam of
        /// WM_SYSCOMMAND against these values.
        /// </summary>
        uint DUPLICATE_ID = 1;
        uint CHANGETITLE_ID = 2;
        uint SAVETOCLOUD_ID = 3;
        uint EDITCHANNEL_ID = 4;
        uint HELPCHANNEL_ID = 5;
        uint PINNED_ID = 6;
        uint SYMBOLLINKINGCHANNELS_ID = 7;
        private const uint MF_UNCHECKED = 0x00000000;
        private const uint MF_CHECKED = 0x00000008;
        /// <summary>
        /// Set by AddChannelBarMenuItems even when no menu call is made; the reused-document path
        /// of AddChildForm checks it before adding the items.
        /// </summary>
        private bool _channelBarMenuItemsAdded = false;
        #endregion

        /// <summary>
        /// Key handed to WindowIconCache for icons of this window type.
        /// </summary>
        private const string FORM_TYPE = "DOCK_PANEL_FORM";

        /// <summary>
        /// Shared by every instance; SaveToCloud reads SendManager from it, so it has to be
        /// assigned before that command is used.
        /// </summary>
        private static IConnectionMaster _connectionMaster = null;

        public static IConnectionMaster ConnectionMaster
        {
            get { return MainDockForm._connectionMaster; }
            set { MainDockForm._connectionMaster = value; }
        }

        public bool ChannelBarMenuItemsAdded
        {
            get { return _channelBarMenuItemsAdded; }
        }

        private bool _pinned = false;
        /// <summary>
        /// A docked window whose width or height is at or below these limits counts as too small in
        /// DockedWindowsTooSmall.
        /// </summary>
        const int _minDockWindowWidth = 75;
        const int _minDockWindowHeight = 5;

        //Symbol Link Channel
        string _linkChannel = SymbolLinkChannels.DockWindowChannel;
        /// <summary>
        /// Built from FORM_TYPE; the constructor uses it to set this window's icon.
        /// </summary>
        public readonly WindowIconCache WindowIconCache = new WindowIconCache(FORM_TYPE);

        private System.ComponentModel.IContainer components;
        private WeifenLuo.WinFormsUI.Docking.DockPanel dockPanel;
        private System.Windows.Forms.ToolTip toolTip1;
        private Informacija.FormSnapper formSnapper1;

        /// <summary>
        /// InitializeComponent has to run first because it creates dockPanel and formSnapper1,
        /// which the next steps use. It sets AutoScaleMode to Font, and the constructor then
        /// switches it to Dpi. The deserializer delegate is created here so it exists before any
        /// LoadLayout call.
        /// </summary>
        public MainDockForm()
        {
            InitializeComponent();
            this.AutoScaleMode = AutoScaleMode.Dpi;
            dockPanel.Theme = _theme;

            // The factory is reached through dockPanel.Theme.Extender, so it must be assigned
            // after the theme.
            dockPanel.Theme.Extender.FloatWindowFactory = new CustomFloatWindowFactory();
            dockPanel.ShrinkTabs = true;

            _deserializeDockContent = new DeserializeDockContent(GetContentFromPersistString);

            _childForms = new List<Form>();

            this.WindowIconCache.SetIcon(this, false);
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
        }

        /// <summary>
        /// The setter replaces the whole list that AddChildForm and the close methods work on.
        /// </summary>
        public List<Form> ChildForms
        {
            get { return _childForms; }
            set { _childForms = value; }
        }

        /// <summary>
        /// The setter also updates the menu checkmark. SetPinnedMenu reads Handle, which creates
        /// the window handle if needed, so OnHandleCreated inserts the menu items before the
        /// checkmark is set, even on a form that is not shown yet, as in Duplicate.
        /// </summary>
        public bool Pinned
        {
            get { return _pinned; }
            set
            {
                _pinned = value;
                SetPinnedMenu();
            }
        }
        /// <summary>
        /// Either the channel shared by the linked children or "MIXED"; it is refreshed only by
        /// SetLinkChannelIcon.
        /// </summary>
        public string LinkChannel
        {
            get { return _linkChannel; }
        }

        private void MainDockForm_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// With no id, a new ID is one more than the highest numeric ID in use; for example,
        /// existing IDs "0" and "2" give "3". With an id, a WindowDocumentDock already holding that
        /// ID (such as a shell from a loaded layout) gets the child, replacing its controls. If
        /// none is found, a new document is created with that id. OnChildFormAdded runs after
        /// either path.
        /// </summary>
        public void AddChildForm(Form childForm, string formText, string id)
        {
            _childForms.Add(childForm);

            WindowDocumentDock windowDocumentDock = null;

            if (string.IsNullOrEmpty(id))
            {
                int lastid = GetLastID();
                id = (++lastid).ToString();
            }
            else if (!string.IsNullOrEmpty(id))
            {
                windowDocumentDock = FindDocumentByID(id) as WindowDocumentDock;
            }
           
            if (windowDocumentDock != null)
            {
                // A form can only be placed in another control's Controls collection once it is no
                // longer top level, which WinForms enforces. The border is removed and the
                // position reset so it fills the document from its corner.
                childForm.TopLevel = false;
                childForm.Top = 0;
                childForm.Left = 0;
                childForm.FormBorderStyle = FormBorderStyle.None;
                childForm.Visible = true;

                if (childForm.Name == "ChannelBarForm")
                {
                    windowDocumentDock.Text = childForm.Text;
                    if (!_channelBarMenuItemsAdded)
                    {
                        AddChannelBarMenuItems();
                    }
                }

                // Removes anything the shell already contained so that only this child is hosted,
                // and then ForceResize fits it.
                windowDocumentDock.Controls.Clear();
                windowDocumentDock.Controls.Add(childForm);
                windowDocumentDock.ChildForm = childForm;
                windowDocumentDock.ForceResize();
                childForm.Focus();

                // SelectChart is specific to Charts; other forms only get focus.
                if (childForm is Charts)
                {
                    ((Charts)childForm).SelectChart();
                }
            }
            else
            {
                WindowDocumentDock windowDocument = null;

                windowDocument = CreateNewDocument(childForm, formText, id);

                // In SystemMdi style the document becomes an MDI child and is shown as it is; the
                // childForm is not added to its Controls here, unlike in the docked branch.
                if (dockPanel.DocumentStyle == DocumentStyle.SystemMdi)
                {
                    windowDocument.MdiParent = this;
                    windowDocument.Show();
                }
                else
                {
                    childForm.TopLevel = false;
                    childForm.Top = 0;
                    childForm.Left = 0;
                    childForm.FormBorderStyle = FormBorderStyle.None;
                    childForm.Visible = true;
                    windowDocument.Controls.Add(childForm);

                    if (childForm.Name == "ChannelBarForm")
                    {
                        windowDocument.Text = childForm.Text;
                        // The channel bar is docked to the left edge at the fixed width and adds
                        // its extra system-menu items.
                        windowDocument.Show(dockPanel, DockState.DockLeft);
                        windowDocument.AutoHidePortion = _leftDockWidth;
                        dockPanel.DockLeftPortion = _leftDockWidth;
                        AddChannelBarMenuItems();
                    }
                    else
                    {
                        // Other forms become tabbed documents. They get focus and chart selection
                        // only when they land in the active document pane.
                        windowDocument.Show(dockPanel);
                        windowDocument.ActiveControl = childForm;
                        if (windowDocument.Pane.IsActiveDocumentPane)
                        {
                            childForm.Focus();
                            if (childForm is Charts)
                            {
                                ((Charts)childForm).SelectChart();
                            }
                        }
                    }
                }
            }
            OnChildFormAdded(childForm);
        }

        /// <summary>
        /// Writes straight to a file without renumbering IDs, unlike the string overload.
        /// </summary>
        public void SaveLayout(string fileName)
        {
            dockPanel.SaveAsXml(fileName);
        }

        /// <summary>
        /// Renumbers IDs to 0, 1, 2… before writing, so the saved layout uses dense IDs that later
        /// AddChildForm calls can match. ASCII is used here and in LoadLayoutFromString so both
        /// sides decode the same bytes.
        /// </summary>
        public string SaveLayout()
        {
            RenumberDockPanelIDs();
            string xmlLayout = "";
            using (MemoryStream msSerialized = new MemoryStream())
            {
                System.Text.Encoding serializedEncoding = new System.Text.ASCIIEncoding();
                dockPanel.SaveAsXml(msSerialized, serializedEncoding);
                using (StreamReader reader = new StreamReader(msSerialized))
                {
                    // SaveAsXml leaves the stream position after the XML it wrote, so it is
                    // rewound and the reader's buffer dropped before ReadToEnd reads it from the
                    // first byte.
                    msSerialized.Position = 0;
                    reader.DiscardBufferedData();
                    xmlLayout = reader.ReadToEnd();
                }
            }
            return xmlLayout;
        }

        /// <summary>
        /// Contents come back as empty WindowDocumentDock shells with their IDs; their forms are
        /// attached later through AddChildForm.
        /// </summary>
        public void LoadLayout(string fileName)
        {
            dockPanel.LoadFromXml(fileName, _deserializeDockContent);
        }

        public void LoadLayoutFromString(string xmlLayout)
        {
            using (System.IO.MemoryStream layoutStream = new System.IO.MemoryStream(System.Text.Encoding.ASCII.GetBytes(xmlLayout)))
            {
                dockPanel.LoadFromXml(layoutStream, _deserializeDockContent);
            }
        }

        /// <summary>
        /// Searches the tabbed documents first, then all contents, which also covers panes docked
        /// at the edges such as the channel bar. Returns the first WindowDocumentDock whose ID
        /// matches, or null.
        /// </summary>
        private WeifenLuo.WinFormsUI.Docking.IDockContent FindDocumentByID(string id)
        {
            WeifenLuo.WinFormsUI.Docking.IDockContent document = null;
            foreach (WeifenLuo.WinFormsUI.Docking.IDockContent content in
                dockPanel.Documents)
            {
                if (content is WindowDocumentDock && ((WindowDocumentDock)content).ID == id)
                {
                    document = content;
                    break;
                }
            }

            if (document == null)
            {
                foreach (WeifenLuo.WinFormsUI.Docking.IDockContent content in
                    dockPanel.Contents)
                {
                    if (content is WindowDocumentDock && ((WindowDocumentDock)content).ID == id)
                    {
                        document = content;
                        break;
                    }
                }
            }

            return document;
        }

        /// <summary>
        /// Returns the highest numeric ID among WindowDocumentDock contents, or -1 when there are
        /// none, so the first new ID is "0". An ID that is not a number counts as 0; for example,
        /// "0", "5" and "abc" give 5, and the next new ID is "6".
        /// </summary>
        private int GetLastID()
        {
            int lastid = -1;
            foreach (WeifenLuo.WinFormsUI.Docking.IDockContent content in dockPanel.Contents)
            {
                if (content is WindowDocumentDock)
                {
                    string sid = ((WindowDocumentDock)content).ID;
                    int id = 0;
                    int.TryParse(sid, out id);
                    if (id > lastid)
                    {
                        lastid = id;
                    }
                }
            }
            return lastid;
        }

        /// <summary>
        /// Assigns IDs in dockPanel.Contents order, so documents with IDs "4", "7", "9" become "0",
        /// "1", "2".
        /// </summary>
        private void RenumberDockPanelIDs()
        {
            int newSid = 0;
            foreach (WeifenLuo.WinFormsUI.Docking.IDockContent content in dockPanel.Contents)
            {
                if (content is WindowDocumentDock)
                {
                    WindowDocumentDock doc = (WindowDocumentDock)content;
                    doc.ID = (newSid++).ToString();
                }
            }
        }

        /// <summary>
        /// Matches a window title: Form.Text in MDI style, the tab text otherwise. Returns null
        /// when no title matches.
        /// </summary>
        private WeifenLuo.WinFormsUI.Docking.IDockContent FindDocument(string text)
        {
            if (dockPanel.DocumentStyle == DocumentStyle.SystemMdi)
            {
                foreach (Form form in MdiChildren)
                    if (form.Text == text) return form as IDockContent;
                return null;
            }
            else
            {
                foreach (IDockContent content in dockPanel.Documents)
                    if (content.DockHandler.TabText == text)
                        return content;

                return null;
            }
        }

        /// <summary>
        /// Chooses the first unused DocumentN title; for example, with Document1 and Document2
        /// present it picks Document3.
        /// </summary>
        private WindowDocumentDock CreateNewDocument(Form childForm, string id)
        {
            WindowDocumentDock windowDocument = new WindowDocumentDock(childForm, id);
            int count = 1;
            string text = string.Format("Document{0}", count);
            while (FindDocument(text) != null)
            {
                count++;
                text = string.Format("Document{0}", count);
            }
            windowDocument.Text = text;
            return windowDocument;
        }

        private WindowDocumentDock CreateNewDocument(Form childForm, string text, string id)
        {
            WindowDocumentDock windowDocument = new WindowDocumentDock(childForm, id);
            windowDocument.Text = text;
            return windowDocument;
        }

        /// <summary>
        /// The contents are copied into a list first because closing removes items from
        /// dockPanel.Contents while it is being walked. Each one is detached from the panel before
        /// Close. Disposed forms are then dropped from _childForms; the MDI branch closes the
        /// windows without pruning the list.
        /// </summary>
        public void CloseAllDocuments()
        {
            if (dockPanel.DocumentStyle == DocumentStyle.SystemMdi)
            {
                foreach (Form form in MdiChildren)
                    form.Close();
            }
            else
            {
                List<IDockContent> documents = new List<IDockContent>();
                foreach (IDockContent content in dockPanel.Contents)
                {
                    documents.Add(content);
                }
                foreach (IDockContent content in documents)
                {
                    content.DockHandler.DockPanel = null;
                    content.DockHandler.Close();
                }
                List<Form> disposedForms = new List<Form>();
                foreach (Form f in _childForms.ToList())
                {
                    if (f.IsDisposed)
                    {
                        disposedForms.Add(f);
                    }
                }
                foreach (Form form in disposedForms)
                {
                    _childForms.Remove(form);
                }
            }
        }

        /// <summary>
        /// Expects exactly three comma-separated parts; any other count returns null. When the
        /// first part is the full type name of WindowDocumentDock, the second part becomes the ID
        /// of a new shell with no child form; for example, "&lt;type name&gt;,3,…" yields a shell
        /// with ID "3". Any other type also returns null.
        /// </summary>
        private IDockContent GetContentFromPersistString(string persistString)
        {
            string[] parsedStrings = persistString.Split(new char[] { ',' });
            if (parsedStrings.Length != 3)
            {
                return null;
            }

            if (parsedStrings[0] == typeof(WindowDocumentDock).ToString())
            {
                return new WindowDocumentDock(null, parsedStrings[1]);
            }

            return null;
        }

        /// <summary>
        /// Child forms, including the channel bar, are closed and disposed first, and then their
        /// document containers are closed.
        /// </summary>
        private void MainDockForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            CloseAllChildForms(true);
            CloseAllDocuments();
        }

        /// <summary>
        /// With closeAll false the channel bar survives. The loop walks a copy of the list, and an
        /// exception from one form is caught so the rest still get closed.
        /// </summary>
        public void CloseAllChildForms(bool closeAll = false)
        {
            foreach (Form form in _childForms.ToList())
            {
                try
                {
                    if (form is ChannelBarForm && !closeAll)
                    {
                        continue;
                    }
                    form.Close();
                    form.Dispose();
                }
                catch (Exception e)
                {
                    e.ToString();
                }
            }
        }

        /// <summary>
        /// Returns the first ChannelBarForm in the list, or null; disposed entries are not filtered
        /// out.
        /// </summary>
        public ChannelBarForm GetChannelBarForm()
        {
            ChannelBarForm channelBarForm = null;
            foreach (Form form in _childForms.ToList())
            {
                if (form is ChannelBarForm)
                {
                    channelBarForm = form as ChannelBarForm;
                    break;
                }
            }
            return channelBarForm;
        }

        public bool ContainsChannelBarForm()
        {
            bool contains = false;
            foreach (Form form in _childForms.ToList())
            {
                if (form is ChannelBarForm)
                {
                    contains = true;
                    break;
                }
            }
            return contains;
        }

        /// <summary>
        /// Empty means the panel has no contents and _childForms holds no live form. Any content at
        /// all makes it non-empty, whatever the child list holds.
        /// </summary>
        public bool IsEmpty()
        {
            bool empty = true;
            if (dockPanel.Contents.Count == 0)
            {
                foreach (Form form in _childForms.ToList())
                {
                    if (form != null && !form.IsDisposed)
                    {
                        empty = false;
                        break;
                    }
                }
            }
            else
            {
                empty = false;
            }
            return empty;
        }

        /// <summary>
        /// Shows every live child that is currently hidden; disposed forms are left alone.
        /// </summary>
        public void MakeAllChildFormsVisible()
        {
            foreach (Form form in _childForms)
            {
                if (!form.IsDisposed && !form.Visible)
                {
                    form.Visible = true;
                }
            }
        }

        /// <summary>
        /// On activation this window is registered with LayoutManager as the focused dock form, and
        /// its channel bar, if any, becomes the current ChannelBarForm instance.
        /// </summary>
        private void MainDockForm_Activated(object sender, EventArgs e)
        {
            MakeAllChildFormsVisible();
            LayoutManager.Instance().DockPanelFormFocused = this;
            ChannelBarForm channelBarForm = GetChannelBarForm();
            if (channelBarForm != null)
            {
                ChannelBarForm.SetInstance(channelBarForm);
            }
        }

        /// <summary>
        /// The custom items take menu positions 0 to 4, followed by a separator at 5, ahead of the
        /// standard system commands. AddChannelBarMenuItems later inserts at positions 6 and 7,
        /// just after that separator.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Mono has no Win32 system menu (user32): its commands are left to Windows.
            if (Type.GetType("Mono.Runtime") != null)
                return;

            IntPtr hSysMenu = GetSystemMenu(Handle, false);
            InsertMenu(hSysMenu, 0, MF_BYPOSITION, DUPLICATE_ID, "&Duplicate");
            InsertMenu(hSysMenu, 1, MF_BYPOSITION, CHANGETITLE_ID, "&Change Title");
            InsertMenu(hSysMenu, 2, MF_BYPOSITION, PINNED_ID, "&Pinned");
            InsertMenu(hSysMenu, 3, MF_BYPOSITION, SAVETOCLOUD_ID, "&Save or Share to Cloud...");
            InsertMenu(hSysMenu, 4, MF_BYPOSITION, SYMBOLLINKINGCHANNELS_ID, "&Symbol Linking Groups");
            InsertMenu(hSysMenu, 5, MF_BYPOSITION | MF_SEPARATOR, SAVETOCLOUD_ID + 3, string.Empty);
        }

        /// <summary>
        /// Channel-bar commands are added to the system menu just below the separator. Under Mono
        /// no menu call is made, but the flag is still set.
        /// </summary>
        private void AddChannelBarMenuItems()
        {
            if (Type.GetType("Mono.Runtime") == null)
            {
                IntPtr hSysMenu = GetSystemMenu(Handle, false);
                InsertMenu(hSysMenu, 6, MF_BYPOSITION, EDITCHANNEL_ID, "&Edit Custom Channels");
                InsertMenu(hSysMenu, 7, MF_BYPOSITION, HELPCHANNEL_ID, "&Channel Descriptions");
            }
            _channelBarMenuItemsAdded = true;
        }

        /// <summary>
        /// Custom command IDs run their actions here. base.WndProc is still called for every
        /// message, so a minimize first minimizes the charts and then goes on to normal system
        /// handling.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_SYSCOMMAND)
            {
                if ((int)m.WParam == DUPLICATE_ID)
                {
                    Duplicate();
                }
                else if ((int)m.WParam == CHANGETITLE_ID)
                {
                    ChangeWindowTitle();
                }
                else if ((int)m.WParam == SC_MINIMIZE)
                {
                    MinimizeRestoreCharts(true);
                }
                else if ((int)m.WParam == EDITCHANNEL_ID)
                {
                    CustomChannelList customChannelList = new CustomChannelList();
                    customChannelList.ShowDialog();
                }
                else if ((int)m.WParam == HELPCHANNEL_ID)
                {
                    if (!string.IsNullOrEmpty(GuiEnvironment.ChannelDescriptionsLink))
                    {
                        System.Diagnostics.Process.Start(GuiEnvironment.ChannelDescriptionsLink);
                    }
                }
                else if ((int)m.WParam == SAVETOCLOUD_ID)
                {
                    SaveToCloud();
                }
                else if ((int)m.WParam == PINNED_ID)
                {
                    // Going through the property keeps the menu checkmark in step with the flag.
                    Pinned = !Pinned;
                }
                else if ((int)m.WParam == SYMBOLLINKINGCHANNELS_ID)
                {
                    SymbolLinkingChannels();
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// The checkmark follows the current Pinned value; under Mono there is no system menu to
        /// update.
        /// </summary>
        private void SetPinnedMenu()
        {
            if (Type.GetType("Mono.Runtime") != null)
                return;
            IntPtr hSysMenu = GetSystemMenu(Handle, false);
            if (Pinned)
            {
                CheckMenuItem(hSysMenu, PINNED_ID, MF_CHECKED);
            }
            else
            {
                CheckMenuItem(hSysMenu, PINNED_ID, MF_UNCHECKED);
            }
        }

        /// <summary>
        /// The copy is created through LayoutManager with the same Name and a "-Copy" title, plus
        /// the same size and pinned state, shifted by CASCADE_OFFSET. The current layout is
        /// serialized and loaded into it, giving empty shells with IDs 0, 1, 2…. Each live child is
        /// then duplicated through LayoutManager with IDs also counted from 0, so its copy can land
        /// in a matching shell. Every live child must implement ISaveLayout, or the cast throws.
        /// </summary>
        protected void Duplicate()
        {
            MainDockForm newForm = LayoutManager.Instance().CreateDockPanelForm(this.Name, this.Text + "-Copy");
            newForm.Width = this.Width;
            newForm.Height = this.Height;
            newForm.Pinned = this.Pinned;
            newForm.Top = this.Top + CASCADE_OFFSET;
            newForm.Left = this.Left + CASCADE_OFFSET;
            RenumberDockPanelIDs();
            string serialized = SaveLayout();
            newForm.LoadLayoutFromString(serialized);
            newForm.Show();
            int chartsID = 0;
            foreach (Form childForm in _childForms.ToList())
            {
                if (!childForm.IsDisposed)
                {
                    LayoutManager.Instance().Duplicate(
                        (ISaveLayout)childForm, true, newForm.Name, newForm.Text, (chartsID++).ToString());
                }
            }
        }


        /// <summary>
        /// The title changes only when the dialog returns OK; cancelling keeps the old text.
        /// </summary>
        public void ChangeWindowTitle()
        {
            using (ChangeDockTitleForm form = new ChangeDockTitleForm())
            {
                form.DockTitle = this.Text;
                if (form.ShowDialog() == DialogResult.OK)
                {
                    this.Text = form.DockTitle;
                }
            }
        }

        /// <summary>
        /// The dialog receives this window and is disposed when it closes.
        /// </summary>
        public void SymbolLinkingChannels()
        {
            using (SymbolLinkingChannelsForm form = new SymbolLinkingChannelsForm(this))
            {
                form.ShowDialog();
            }
        }

        /// <summary>
        /// If every linked child reports the same channel, the icon and LinkChannel take that
        /// value. Otherwise the icon uses "BLUE" and LinkChannel becomes "MIXED".
        /// </summary>
        public void SetLinkChannelIcon()
        {
            string lastLinkChannel = "";
            if (DoSymbolLinkChannelsMatch(out lastLinkChannel))
            {
                SymbolLinkingChannelsHelper.SetFormIcon(this, "D", lastLinkChannel);
                _linkChannel = lastLinkChannel;
                return;
            }
            SymbolLinkingChannelsHelper.SetFormIcon(this, "D", "BLUE");
            _linkChannel = "MIXED";

        }

        /// <summary>
        /// Disposed forms and children that do not implement ISymbolLinkingChannel are skipped. For
        /// example, channels A, A return true with "A", while A, B return false at the second
        /// child. With no linked children the result is true.
        /// </summary>
        private bool DoSymbolLinkChannelsMatch(out string lastLinkChannel)
        {
            lastLinkChannel = "";
            foreach (Form form in _childForms)
            {
                if (!form.IsDisposed)
                {
                    ISymbolLinkingChannel linkedChart = form as ISymbolLinkingChannel;
                    if (linkedChart != null)
                    {
                        if (!string.IsNullOrEmpty(lastLinkChannel) &&
                            lastLinkChannel != linkedChart.GetLinkChannel())
                        {
                            return false;
                        }
                        lastLinkChannel = linkedChart.GetLinkChannel();
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Relies on the static ConnectionMaster being set; the last argument is passed as false.
        /// </summary>
        public void SaveToCloud()
        {
            CyleNia.TIProGUI.SaveToCloud.DoIt(_connectionMaster.SendManager, this, false);
        }

        /// <summary>
        /// Every item in dockPanel.Contents is cast to WindowDocumentDock, so other content types
        /// would throw. The loop stops at the first window that is too small, so the out flags
        /// describe only that window; for example, width 70 and height 300 return true with only
        /// widthTooSmall set.
        /// </summary>
        private bool DockedWindowsTooSmall(out bool widthTooSmall, out bool heightTooSmall)
        {
            widthTooSmall = false;
            heightTooSmall = false;
            bool tooSmall = false;
            foreach (WindowDocumentDock windowDock in dockPanel.Contents)
            {
                if ((windowDock.Width <= _minDockWindowWidth) || (windowDock.Height <= _minDockWindowHeight))
                {
                    tooSmall = true;
                    if (windowDock.Width <= _minDockWindowWidth)
                    {
                        widthTooSmall = true;
                    }
                    if (windowDock.Height <= _minDockWindowHeight)
                    {
                        heightTooSmall = true;
                    }
                    break;
                }
            }
            return tooSmall;
        }

        /// <summary>
        /// Charts are restored only when the window moves out of a state other than Normal or
        /// Maximized into one of them; for example, Minimized to Normal restores them, but Normal
        /// to Maximized does not. The state is recorded on every resize.
        /// </summary>
        private void MainDockForm_Resize(object sender, EventArgs e)
        {
            if ((WindowState == FormWindowState.Normal) || (WindowState == FormWindowState.Maximized))
            {
                if ((WindowState != _lastState) && (_lastState != FormWindowState.Normal) &&
                    (_lastState != FormWindowState.Maximized))
                {
                    MinimizeRestoreCharts(false);
                }
            }
            _lastState = WindowState;
        }

        /// <summary>
        /// Only Charts children are changed. A chart whose parent is a floating WindowDocumentDock
        /// keeps its state, while a chart with no WindowDocumentDock parent is still minimized or
        /// restored.
        /// </summary>
        public void MinimizeRestoreCharts(bool min)
        {
            foreach (Form form in _childForms.ToList())
            {
                if (form is Charts)
                {
                    if (min)
                    {
                        WindowDocumentDock windowDocument = form.ParentForm as WindowDocumentDock;
                        if (windowDocument == null || !windowDocument.IsFloat)
                        {
                            ((Charts)form).WindowState = FormWindowState.Minimized;
                        }
                    }
                    else
                    {
                        WindowDocumentDock windowDocument = form.ParentForm as WindowDocumentDock;
                        if (windowDocument == null || !windowDocument.IsFloat)
                        {
                            ((Charts)form).WindowState = FormWindowState.Normal;
                        }
                    }
                }
            }
        }

        #region snap_to_grid
        /// <summary>
        /// The Windows 10 size adjustments are applied only when snapping is turned on; turning it
        /// off leaves any adjustments already set.
        /// </summary>
        public void SetSnapToGrid(bool enabled)
        {
            formSnapper1.Enabled = enabled;
            if (GuiEnvironment.RunningWin10 & enabled)
            {
                formSnapper1.Win10HeightAdjustment = GuiEnvironment.HEIGHT_INCREASE;
                formSnapper1.Win10WidthAdjustment = GuiEnvironment.WIDTH_INCREASE;
            }
        }
        #endregion snap_to_grid

        /// <summary>
        /// components owns toolTip1 and formSnapper1, so disposing it releases them along with the
        /// form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the fill-docked panel, the tooltip and the snapper (disabled until SetSnapToGrid
        /// runs), makes the form an MDI container and wires the Activated, FormClosing, Load and
        /// Resize handlers. The Font scale mode set here is replaced with Dpi by the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainDockForm));
            this.dockPanel = new WeifenLuo.WinFormsUI.Docking.DockPanel();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.formSnapper1 = new Informacija.FormSnapper(this.components);
            this.SuspendLayout();
            // 
            // dockPanel
            // 
            this.dockPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dockPanel.Location = new System.Drawing.Point(0, 0);
            this.dockPanel.Name = "dockPanel";
            this.dockPanel.RightToLeftLayout = true;
            this.dockPanel.ShowAutoHideContentOnHover = false;
            this.dockPanel.ShowDocumentIcon = true;
            this.dockPanel.Size = new System.Drawing.Size(1037, 553);
            this.dockPanel.TabIndex = 0;
            // 
            // formSnapper1
            // 
            this.formSnapper1.ContainerControl = this;
            this.formSnapper1.Enabled = false;
            this.formSnapper1.FamilyName = "";
            this.formSnapper1.SnapDistance = 20;
            this.formSnapper1.Win10HeightAdjustment = 0;
            this.formSnapper1.Win10WidthAdjustment = 0;
            // 
            // MainDockForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1037, 553);
            this.Controls.Add(this.dockPanel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.IsMdiContainer = true;
            this.MinimumSize = new System.Drawing.Size(200, 200);
            this.Name = "MainDockForm";
            this.Text = "CyleNia Pro Dock";
            this.Activated += new System.EventHandler(this.MainDockForm_Activated);
            this.FormClosing += MainDockForm_FormClosing;
            this.Load += new System.EventHandler(this.MainDockForm_Load);
            this.Resize += new System.EventHandler(this.MainDockForm_Resize);
            this.ResumeLayout(false);

        }
    }

    #region CustomFloatWindow
    /// <summary>
    /// Floating window that stays resizable but has no minimize or maximize box; both constructors
    /// apply the same settings.
    /// </summary>
    public class CustomFloatWindow : WeifenLuo.WinFormsUI.Docking.FloatWindow
    {
        public CustomFloatWindow(WeifenLuo.WinFormsUI.Docking.DockPanel dockPanel, WeifenLuo.WinFormsUI.Docking.DockPane pane)
            : base(dockPanel, pane)
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
        }

        public CustomFloatWindow(WeifenLuo.WinFormsUI.Docking.DockPanel dockPanel, WeifenLuo.WinFormsUI.Docking.DockPane pane, System.Drawing.Rectangle bounds)
            : base(dockPanel, pane, bounds)
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
        }
    }
    #endregion

    #region CustomFloatWindowFactory
    /// <summary>
    /// Installed on the theme's Extender in the MainDockForm constructor, so the panel builds every
    /// floating window through these overloads as a CustomFloatWindow.
    /// </summary>
    public class CustomFloatWindowFactory : WeifenLuo.WinFormsUI.Docking.DockPanelExtender.IFloatWindowFactory
    {
        public WeifenLuo.WinFormsUI.Docking.FloatWindow CreateFloatWindow(WeifenLuo.WinFormsUI.Docking.DockPanel dockPanel, WeifenLuo.WinFormsUI.Docking.DockPane pane, Rectangle bounds)
        {
            return new CustomFloatWindow(dockPanel, pane, bounds);
        }

        public WeifenLuo.WinFormsUI.Docking.FloatWindow CreateFloatWindow(WeifenLuo.WinFormsUI.Docking.DockPanel dockPanel, WeifenLuo.WinFormsUI.Docking.DockPane pane)
        {
            return new CustomFloatWindow(dockPanel, pane);
        }
    }
    #endregion
}
