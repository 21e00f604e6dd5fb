using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.OptionsV2;
using CyleNia.XML;

namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>
    /// The new formula editor window: hosts the editor view, asks about unsaved work on close,
    /// opens the classic help window, and saves and restores itself with the layout.
    /// </summary>
    public sealed class FormulaEditorWindowV2 : DockableWindowV2, IAcceptSymbolLinking
    {
        public const string FORM_TYPE = "FORMULA_EDITOR_V2";
        public const string WindowTitle = "Formula Editor";

        /// <summary>The icon this window shows.</summary>
        public static readonly WindowIconCache FormulaIcon = new WindowIconCache("FORMULA_EDITOR_FORM");

        private readonly IFormulaEditorWorld _world;
        private readonly FormulaEditorModel _model;
        private readonly FormulaEditorView _view;

        public FormulaEditorWindowV2(IConnectionMaster connectionMaster)
           : this(new FormulaEditorWorld(connectionMaster))
        {
        }

        /// <summary>
        /// The real window, over the app's own world.
        /// </summary>
        /// <param name="world">the app's surface to work over (not null)</param>
        public FormulaEditorWindowV2(IFormulaEditorWorld world)
        {
            if (world == null) throw new ArgumentNullException("world");
            _world = world;
            Name = "FormulaEditorWindowV2";
            // Sizes are fitted to the working area of the screen under the cursor, and the same
            // fitted size backs both DefaultClientSize and ScaledDefaultClientSize.
            Rectangle workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
            double scale = WindowSizing.ScreenScale();
            ClientSize = _defaultClientSize = WindowSizing.ClientSize(780, 580, 560, 440, workingArea, scale);
            MinimumSize = _floatingMinimum = WindowSizing.MinimumSize(560, 440, workingArea, scale);

            // The model saves through the world's server and writes its log lines through the
            // world's log.
            _model = new FormulaEditorModel(world.Server, null, 250) { Log = world.Log };
            _model.StoreChanged += OnStoreChanged;
            _model.LeaveConfirmed += OnLeaveConfirmed;
            _model.Changed += ShowCaption;

            _view = new FormulaEditorView();
            _view.Attach(_model);
            _view.HelpRequested += OnHelpRequested;
            _view.SelectionMoved += UpdateHelp;

            BackColor = _view.BackgroundColor;
            // Keeps the window behind the view the same colour when the theme changes its colours.
            _view.ColorsChanged += () => BackColor = _view.BackgroundColor;
            Controls.Add(HostInFrame(_view));

            FormulaIcon.SetIcon(this, false);
            SetOwnName(WindowTitle);
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
            // Start runs last, after every handler is hooked up, so no event the model raises
            // while starting is lost.
            _world.RecordUse("FormulaEditor2.NewWindow");
            Start();
        }

        /// <summary>
        /// async void: anything thrown while starting is caught and logged here, since nothing else
        /// awaits this.
        /// </summary>
        private async void Start()
        {
            try { await _model.StartAsync(); }
            catch (Exception exception) { _world.Log("FormulaEditorV2 - could not start: " + exception.GetType().Name + ": " + exception.Message); }
        }

        /// <summary>
        /// The window this app already has open, or null when it has none.
        /// </summary>
        public static FormulaEditorWindowV2 FindOpen()
        {
            // A disposed form can still be listed in OpenForms, so it is skipped.
            return Application.OpenForms.OfType<FormulaEditorWindowV2>().FirstOrDefault(f => !f.IsDisposed);
        }

        /// <summary>
        /// Brings the window to the front: restored, shown, and its document dock activated.
        /// </summary>
        public void ShowForUse()
        {
            if (IsDisposed) return;
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Visible = true;
            Show();
            BringToFront();
            // Inside a document dock the form is not the top window, so the dock's own panel is
            // activated as well.
            if (ParentForm is WindowDocumentDock dock && !dock.IsDisposed) dock.DockHandler.Activate();
        }

        /// <summary>The window's own model, for the test seam.</summary>
        public FormulaEditorModel Model { get { return _model; } }

        /// <summary>The editor view itself, for places that show it inside another container.</summary>
        public FormulaEditorView View { get { return _view; } }

        // ---------- Look


        /// <summary>
        /// The window's size when nothing has been chosen, fitted to the working area of the screen
        /// under the cursor.
        /// </summary>
        protected override Size DefaultClientSize => _defaultClientSize;

        private readonly Size _defaultClientSize;
        private readonly Size _floatingMinimum;

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Puts the floating minimum size back whenever the window is floating on its own.
            if (_floatingMinimum.Width > 0 && TopLevel && !IsDocked && MinimumSize != _floatingMinimum) MinimumSize = _floatingMinimum;
        }

        /// <summary>
        /// The same default size, already fitted to the screen.
        /// </summary>
        protected override Size ScaledDefaultClientSize => _defaultClientSize;

        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;

        /// <summary>
        /// An inert symbol-link channel; the formula editor does not follow the shared symbol link.
        /// </summary>
        protected override string LinkChannel { get { return _linkChannel; } set { _linkChannel = value; } }

        protected override System.Windows.Media.Geometry FrameGlyph => ModernIcons.Get("Mc.Icon.Formula");

        private void ShowCaption()
        {
            SetCaptionNote(_model.CaptionNote);
        }

        // ---------- Behavior

        /// <summary>
        /// The formula is in the store: let the rest of the app know. A deleted formula is no longer
        /// shown, so it is left out.
        /// </summary>
        private void OnStoreChanged(string code, bool deleted)
        {
            // Use is recorded for both save and delete, but other windows are refreshed only after
            // a save.
            _world.RecordUse(deleted ? "FormulaEditor2.DeleteButton" : "FormulaEditor2.SaveButton");
            if (deleted) return;
            try { _world.RefreshWindows(); }
            catch (Exception exception) { _world.Log("FormulaEditorV2 - the windows could not be refreshed: " + exception.GetType().Name + ": " + exception.Message); }
        }

        /// <summary>
        /// Open Help: show the old editor's help window, or bring it forward and say where the cursor
        /// is there. One help window per editor window, never several.
        /// </summary>
        private void OnHelpRequested()
        {
            _world.RecordUse("FormulaEditor2.HelpButton");
            // The help window is made once and reused; if OpenHelp gives null, the next request
            // tries again.
            if (_help == null) _help = _world.OpenHelp(this);
            if (_help == null) return;
            // The cursor position is passed before Show so the help opens already pointing at it.
            UpdateHelp();
            _help.Show();
        }

        private void UpdateHelp()
        {
            // SelectionMoved can fire before any help window exists or after this window is
            // disposed; both cases do nothing.
            if (_help == null || IsDisposed) return;
            string before, selection, after;
            _view.GetSelectionParts(out before, out selection, out after);
            try { _help.Highlight(before, selection, after); }
            catch (Exception exception) { _world.Log("FormulaEditorV2 - the help could not be told where the cursor is: " + exception.GetType().Name); }
        }

        private IFormulaHelp _help;

        /// <summary>
        /// Closing the window asks about unsaved work: a prompt that does not come, or that says no,
        /// leaves the window open.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // A close already cancelled, a close after leaving was confirmed, or a close the user
            // did not start (shutdown, owner closing) goes through without asking.
            if (e.Cancel || _leaving || e.CloseReason != CloseReason.UserClosing) return;
            // False from RequestLeave keeps the window open and brings it forward so the user sees
            // the prompt's outcome.
            if (!_model.RequestLeave()) { e.Cancel = true; ShowForUse(); }
        }

        private bool _leaving;

        private void OnLeaveConfirmed()
        {
            // Set before Close so OnFormClosing lets this second close through instead of asking
            // again.
            _leaving = true;
            if (!IsDisposed) Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // LetGo runs on close and again on dispose, so it can run twice for one window; the
            // help is nulled so it is disposed only once.
            LetGo();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) LetGo();
            base.Dispose(disposing);
        }

        private void LetGo()
        {
            if (_model != null) _model.Dispose();
            if (_view != null) _view.Dispose();
            if (_help != null) { _help.Dispose(); _help = null; }
        }

        // ---------- Symbol link

        void IAcceptSymbolLinking.ChangeSymbol(string symbol, RowData rowData, string sourceWindow)
        {
            // The editor does not follow the shared symbol link.
        }

        /// <summary>
        /// An empty symbol and a link that is never enabled keep the shared symbol link from
        /// driving this window.
        /// </summary>
        string IAcceptSymbolLinking.CurrentSymbol() { return ""; }
        string IAcceptSymbolLinking.LinkChannel { get { return _linkChannel; } set { _linkChannel = value; } }
        bool IAcceptSymbolLinking.LinkEnabled { get { return false; } set { } }

        // ---------- Saving and restoring

        public override WindowIconCache WindowIconCache => FormulaIcon;

        public override void SaveLayout(XmlNode parent)
        {
            XmlNode node = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize, null);
            // The connection name is saved so a restore can find the same connection again.
            XmlHelper.SetProperty(node, "CONNECTION", _world.ConnectionName);
        }

        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
        }

        /// <summary>
        /// Registers this window so a saved layout brings it back.
        /// </summary>
        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, (description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID) =>
            {
                string connection = XmlHelper.Property(description, "CONNECTION", "");
                IConnectionMaster master = GuiEnvironment.FindConnectionMaster(connection);
                // A saved window whose connection is not found is not restored at all.
                if (master == null) return;
                FormulaEditorWindowV2 window = new FormulaEditorWindowV2(master);
                window.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                // A window opened from the main form's menu is placed as a fresh window; the flag
                // is cleared so only this one restore is affected.
                if (GuiEnvironment.CLICKED_MAIN_FORM_MENU)
                {
                    GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                    GuiEnvironment.SetWindowOpeningPosition(window, null);
                }
            });
        }
    }
}
