/*
 * Hosts a symbol-list editor in a dockable window. The constructor builds a chain over the
 * connection's symbol list cache: a server, a model reading through it, and a view attached to the
 * model. It then routes the view's events (actions, dock and link choices, activated symbols) to
 * the handlers here. Closing by the user asks about an unsaved draft, then the view, model and
 * server are disposed in that order. SaveLayout writes the connection, link channel, own theme and
 * accent, and view settings under FORM_TYPE, and the rule added by RegisterLayout reads them back
 * into a new window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.XML;

namespace CyleNia.TIProGUI.SymbolListEditorV2
{
    /// The Symbol Lists window, version 2.
    ///
    /// Its own window id (SYMBOL_LIST_EDITOR_WINDOW_V2), registered separately
    /// from the first version. Live data through the CacheSymbolListServer.
    public sealed class SymbolListEditorWindowV2 : DockableWindowV2
    {
        /// <summary>
        /// SaveLayout writes this key and RegisterLayout adds its restore rule under it, so both
        /// must use the same string.
        /// </summary>
        public const string FORM_TYPE = "SYMBOL_LIST_EDITOR_WINDOW_V2";
        /// <summary>
        /// SaveAsDefault joins this name to the layout directory, so each save replaces the file
        /// written before.
        /// </summary>
        public const string DefaultFileName = "DEFAULT_SYMBOLLISTS_V2.WTI";
        public const string WindowTitle = "Symbol Lists v2";

        private readonly IConnectionMaster _connectionMaster;
        private readonly CacheSymbolListServer _server;
        private readonly SymbolListEditorModel _model;
        private readonly SymbolListEditorV2View _view;
        /// <summary>
        /// Null until a Save as succeeds; it then holds only the file name, not the path, and
        /// becomes the next suggested name.
        /// </summary>
        private string _fileNameSaved;
        /// <summary>
        /// Starts on the default channel and changes through the LinkChannel property. It is
        /// written as LINK_CHANNEL and passed along with every activated symbol.
        /// </summary>
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;

        private static readonly WindowIconCache SymbolListIcon = new WindowIconCache("SYMBOL_LIST");

        public SymbolListEditorWindowV2(IConnectionMaster connectionMaster,
            SymbolListEditorSettings settings)
        {
            _connectionMaster = connectionMaster;
            Name = "SymbolListEditorWindowV2";
            ClientSize = ScaledDefaultClientSize;
            MinimumSize = FloatingMinimumSize;
            // A first colour for the form, used until the view exists; it is replaced by the
            // view's background a few lines below.
            BackColor = Color.FromArgb(5, 8, 11);

            SymbolListsCacheManager cache = GuiEnvironment.GetSymbolListsCacheManager(connectionMaster);
            // Model and view never touch the cache directly: the model reads it through this
            // server, and OnFormClosed disposes all three.
            _server = new CacheSymbolListServer(cache);
            _model = new SymbolListEditorModel(_server);
            _view = new SymbolListEditorV2View();
            _view.Attach(_model);
            // A null settings object gives the view a freshly made default one, so a window opened
            // without saved settings still gets settings.
            _view.ApplySettings(settings ?? new SymbolListEditorSettings());
            _view.ActionRequested += OnAction;
            _view.DockChosen += OnDockChosen;
            _view.LinkChosen += OnLinkChosen;
            _view.LinkManageRequested += ManageLinkChannels;
            _view.SymbolActivated += OnSymbolActivated;

            // The form back follows the view's colours, also when they change.
            BackColor = _view.BackgroundColor;
            _view.ColorsChanged += () => BackColor = _view.BackgroundColor;

            Controls.Add(HostInFrame(_view));

            // Forces the window handle to exist now, not at first show, so the icon, title and
            // grid calls below run against a created window.
            if (!IsHandleCreated)
                CreateHandle();
            SymbolListIcon.SetIcon(this, false);
            SetOwnName(WindowTitle);
            SetSnapToGrid(GuiEnvironment.SnapToGrid);

            // The server is asked only when the cache is not ready yet.
            if (!cache.Ready)
                cache.RefreshFromServer();
        }

        /// The open v2 editor window for this application run, if there is one.
        /// No match is simply null: a v1 editor does not count.
        public static SymbolListEditorWindowV2 FindOpen()
        {
            // Searches the forms open in this process, skips disposed ones, and returns the first
            // match if there are several.
            return Application.OpenForms.OfType<SymbolListEditorWindowV2>()
                .FirstOrDefault(f => !f.IsDisposed);
        }

        /// Bring the editor forward and ready to use, also when it is hidden or
        /// minimised.
        public void ShowForUse()
        {
            if (IsDisposed) return;
            // A minimised window is restored first; Visible and Show then cover a hidden one, and
            // BringToFront raises it above the others.
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Visible = true;
            Show();
            BringToFront();
        }

        /// Select a list in the editor.
        public bool OpenList(int id)
        {
            // Hands the id to the view and returns its answer unchanged.
            return _view.OpenList(id);
        }

        /// The view's current settings.
        public SymbolListEditorSettings Settings
        {
            get { return _view.Settings; }
        }

        protected override Size DefaultClientSize
        {
            // The unscaled default size, 820 by 560.
            get { return new Size(820, 560); }
        }

        protected override string LinkChannel
        {
            get { return _linkChannel; }
            set { _linkChannel = value; }
        }

        protected override System.Windows.Media.Geometry FrameGlyph
        {
            get { return ModernIcons.Get("Mc.Icon.SymbolList"); }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The base runs first, so a cancel set there is respected. Only a close by the user
            // reaches the unsaved-changes prompt; other close reasons go straight through.
            base.OnFormClosing(e);
            if (e.Cancel || e.CloseReason != CloseReason.UserClosing)
                return;
            if (_model != null && _model.HasUnsavedChanges)
            {
                // The prompt names the draft row, or shows empty quotes when there is no draft
                // row.
                string name = _model.DraftRow == null ? "" : _model.DraftRow.Name;
                // Button2 ("No") is the default, so pressing Enter keeps the window open; any
                // answer but Yes cancels the close.
                if (MessageBox.Show(this,
                    "The list “" + name + "” has changes that are not saved. "
                    + "Close the window and lose them?",
                    WindowTitle, MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                    != DialogResult.Yes)
                    e.Cancel = true;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The view goes first, then the model it was attached to, then the server the model
            // read through.
            _view.Dispose();
            _model.Dispose();
            _server.Dispose();
            base.OnFormClosed(e);
        }

        private void OnSymbolActivated(string symbol)
        {
            GuiEnvironment.RecordUseCase("SymbolLists2.SendSymbol",
                _connectionMaster.SendManager);
            // Sends the symbol on this window's link channel, tagged with its dock window id.
            GuiEnvironment.sendSymbolToExternalConnector(symbol, "", null, this, null,
                false, "", false, _linkChannel, GuiEnvironment.GetDockWindowID(this));
        }

        private void OnAction(string action)
        {
            // The usage record is written before the switch, so unknown action strings are
            // recorded and then do nothing.
            GuiEnvironment.RecordUseCase("SymbolLists2.Action." + action,
                _connectionMaster.SendManager);
            try
            {
                switch (action)
                {
                    case "link":
                        string linkSubtitle;
                        IReadOnlyList<LinkChannelChoice> linkChoices;
                        // The link and dock pickers are built here and shown by the view; the
                        // user's pick comes back through LinkChosen or DockChosen.
                        BuildLinkChoices(out linkSubtitle, out linkChoices);
                        _view.ShowLinkPicker(linkSubtitle, linkChoices);
                        break;
                    case "dock":
                        string dockSubtitle;
                        IReadOnlyList<DockMenuItem> dockChoices;
                        BuildDockChoices(out dockSubtitle, out dockChoices);
                        _view.ShowDockPicker(dockSubtitle, dockChoices);
                        break;
                    case "saveas":
                        SaveAs();
                        break;
                    case "savedefault":
                        SaveAsDefault();
                        break;
                }
            }
            catch (Exception error)
            {
                // Uses the raw action word, so a failed save reads "Could not saveas: ..."
                // followed by the exception message.
                _view.ShowToast("Could not " + action + ": " + error.Message);
            }
        }

        private void OnLinkChosen(LinkChannelChoice choice)
        {
            GuiEnvironment.RecordUseCase("SymbolLists2.Link",
                _connectionMaster.SendManager);
            ApplyLinkChoice(choice);
        }

        private void OnDockChosen(DockMenuItem item)
        {
            // The recorded use case carries the item's action, for example "SymbolLists2.Dock."
            // followed by that action.
            GuiEnvironment.RecordUseCase("SymbolLists2.Dock." + item.Action,
                _connectionMaster.SendManager);
            try
            {
                ApplyDockChoice(item);
            }
            catch (Exception error)
            {
                _view.ShowToast("Could not dock: " + error.Message);
            }
        }

        private void SaveAs()
        {
            LayoutManager layout = LayoutManager.Instance();
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                // The dialog opens in the layout directory only when one is set.
                if (layout.Directory != null)
                    dialog.InitialDirectory = layout.Directory;
                dialog.Filter = "Window files (*.WTI)|*.WTI";
                dialog.DefaultExt = "WTI";
                // Suggests the last saved file name, or the window title before the first save,
                // passed through QuoteFileName.
                dialog.FileName = FileNameMethod.QuoteFileName(
                    _fileNameSaved ?? WindowTitle);
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    layout.SaveOne(this, dialog.FileName);
                    // Set only after SaveOne succeeds, so a failed save keeps the earlier
                    // suggestion.
                    _fileNameSaved = Path.GetFileName(dialog.FileName);
                    _view.ShowToast("Saved " + _fileNameSaved);
                }
                catch (Exception error)
                {
                    MessageBox.Show(this,
                        "The window could not be saved: " + error.Message,
                        "Save as", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void SaveAsDefault()
        {
            LayoutManager layout = LayoutManager.Instance();
            // Without a layout directory the default is not saved, and no toast or message tells
            // the user.
            if (layout.Directory == null)
                return;
            try
            {
                layout.SaveOne(this, Path.Combine(layout.Directory, DefaultFileName));
                _view.ShowToast("Saved as the default for new Symbol Lists windows v2");
            }
            catch (Exception error)
            {
                MessageBox.Show(this,
                    "The default could not be saved: " + error.Message,
                    "Save as default", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        public override WindowIconCache WindowIconCache
        {
            get { return SymbolListIcon; }
        }

        public override void SaveLayout(XmlNode parent)
        {
            // SaveBase creates the node under FORM_TYPE with the current size; the properties
            // below are added to that node.
            XmlNode base_node = LayoutManager.SaveBase(parent, this, FORM_TYPE,
                ActualSize, null);
            XmlHelper.SetProperty(base_node, "CONNECTION",
                GuiEnvironment.ConnectionName(_connectionMaster));
            XmlHelper.SetProperty(base_node, "LINK_CHANNEL", _linkChannel);
            // Own theme and accent are written only when set, so Restore reads them back as null
            // otherwise.
            if (_view.OwnThemeName != null)
                XmlHelper.SetProperty(base_node, "OWN_THEME",
                    _view.OwnThemeName);
            if (_view.OwnAccentName != null)
                XmlHelper.SetProperty(base_node, "OWN_ACCENT",
                    _view.OwnAccentName);
            // RegisterLayout's rule loads these settings from the same node before it builds the
            // window.
            _view.Settings.Save(base_node);
        }

        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition,
            bool dockPanelMode = false, string mainDockPanelName = "",
            string mainDockPanelTitle = "", string dockPanelID = "")
        {
            // Position and docking are restored first, then the view's own theme, then the link
            // channel.
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition,
                null, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
            _view.SetOwnTheme(
                XmlHelper.Property(description, "OWN_THEME", (string)null),
                XmlHelper.Property(description, "OWN_ACCENT", (string)null));
            RestoreLinkChannel(description);
        }

        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE,
                delegate (XmlNode description, bool ignorePosition, bool cascadePosition,
                    bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle,
                    string dockPanelID)
                {
                    // The saved connection name is matched to a live connection master; if none is
                    // found, the window is not recreated at all.
                    IConnectionMaster connection_master = GuiEnvironment.FindConnectionMaster(
                        XmlHelper.Property(description, "CONNECTION", ""));
                    if (connection_master == null)
                        return;
                    SymbolListEditorSettings settings = new SymbolListEditorSettings();
                    settings.Load(description);
                    SymbolListEditorWindowV2 additional = new SymbolListEditorWindowV2(
                        connection_master, settings);
                    additional.Restore(description, ignorePosition, cascadePosition,
                        dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                    // The flag is consumed once: it is reset here, and only this restored window
                    // is placed at the opening position.
                    if (GuiEnvironment.CLICKED_MAIN_FORM_MENU)
                    {
                        GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                        GuiEnvironment.SetWindowOpeningPosition(additional, null);
                    }
                });
        }
    }
}
