using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.XML;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// The shell every Holly v2 window shares: the dockable window it sits in,
    /// its header bar, the theme hand-down, and the licence gate.
    ///
    /// <para>What varies from one window to the next is the view it shows and its
    /// settings, which the subclass supplies.</para>
    /// </summary>
    public abstract class HollyWindowV2 : DockableWindowV2, IAccountStatusChanged
    {
        /// <summary>
        /// Read at construction time, so a subclass can start its feeds as soon as its base
        /// constructor has run.
        /// </summary>
        protected readonly IConnectionMaster ConnectionMaster;

        private string _fileNameSaved;
        private string _marketingLink;

        // Set while a restore rule is making a window, so that the full access
        // check waits until Restore has applied the layout.
        [ThreadStatic] private static bool _makingForLayout;
        /// <summary>
        /// Set only while a layout is being made and the window was allowed; Restore clears it and
        /// then runs the full check, so the feeds start only once.
        /// </summary>
        private bool _accessPending;

        #region What the subclass supplies

        /// <summary>The form type recorded in the layout file.</summary>
        protected abstract string FormType { get; }

        /// <summary>The layout used when the user has saved nothing of their own.</summary>
        protected abstract string DefaultFile { get; }

        /// <summary>The name this window gives when it reports to the usage log.</summary>
        protected abstract string UseCase { get; }

        /// <summary>What the messages have to call this kind of window.</summary>
        protected abstract string KindName { get; }

        /// <summary>The shell drawn at the top of the window.</summary>
        protected abstract HollyShell Shell { get; }

        /// <summary>Its own settings, written in.</summary>
        protected abstract void SaveSettings(XmlNode description);

        /// <summary>Its own settings, read back.</summary>
        protected abstract void LoadSettings(XmlNode description);

        /// <summary>Begins its live data, if there is any.</summary>
        protected abstract void StartFeeds();

        /// <summary>Stops it.</summary>
        protected abstract void StopFeeds();

        /// <summary>Shows it locked, with a message and, if there is one, the text of
        /// a link to learn more.</summary>
        protected abstract void ShowLocked(string message, string link);

        /// <summary>Shows it in use.</summary>
        protected abstract void ShowUnlocked();

        #endregion

        protected HollyWindowV2(IConnectionMaster connectionMaster)
        {
            ConnectionMaster = connectionMaster;
            MinimumSize = FloatingMinimumSize;
            BackColor = Color.FromArgb(5, 8, 11);
        }

        /// <summary>Anything the subclass does when its settings change.</summary>
        protected virtual void OnEdited()
        {
        }

        #region Linking, dock protocol

        /// <summary>
        /// Restore may replace this channel from the layout, and SendSymbol reads it on every send.
        /// </summary>
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;

        protected override string LinkChannel
        {
            get { return _linkChannel; }
            set { _linkChannel = value; }
        }

        protected override string LinkIconPrefix
        {
            get { return "AI"; }
        }

        #endregion

        #region The view and the header

        /// <summary>
        /// Puts the view in the window's frame and makes sure the window has a handle.
        /// </summary>
        protected void HostView(System.Windows.Controls.UserControl view)
        {
            // The handle is made here so that BeginInvoke in onAccountStatusChanged can reach the
            // window before it is ever shown.
            Controls.Add(HostInFrame(view));
            if (!IsHandleCreated)
            {
                CreateHandle();
            }
        }

        /// <summary>
        /// Wires the shell's header events to the window, and keeps the window's back
        /// colour in step with the shell's.
        /// </summary>
        protected void WireShell()
        {
            Shell.ActionRequested += OnAction;
            Shell.DockChosen += OnDockChosen;
            Shell.LinkChosen += choice =>
            {
                GuiEnvironment.RecordUseCase(UseCase + ".Link", ConnectionMaster.SendManager);
                ApplyLinkChoice(choice);
            };
            Shell.LinkManageRequested += ManageLinkChannels;
            Shell.LockedLinkClicked += OpenMarketingLink;

            // The colour is copied once here, and the handler below keeps it in step with later
            // theme changes.
            BackColor = Shell.BackgroundColor;
            Shell.ColorsChanged += () => { BackColor = Shell.BackgroundColor; };
        }

        #endregion

        #region Licensing

        /// <summary>
        /// Runs after every login or licence change; each branch leaves the feeds in a state that
        /// matches what the view shows.
        /// </summary>
        public void CheckAccess()
        {
            HollyAccess access = HollyAccessRules.Evaluate(ConnectionMaster.LoginManager.AccountStatus == AccountStatus.Authenticated,
                GuiEnvironment.Authorizations);

            // Unlock before starting the feeds, so the first data lands in a view that is already
            // showing.
            if (access == HollyAccess.Allowed)
            {
                ShowUnlocked();
                StartFeeds();
                return;
            }

            // Stopping is done before the lock screen is drawn; StopFeeds returns at once when
            // nothing is running, so a repeated check does no harm.
            StopFeeds();

            string locked = XmlHelper.PropertyForCulture(XmlHelper.Node(GuiEnvironment.XmlConfig, "MARKETING_MESSAGE"),
                "TEXT", "You do not have permission to use this window.");

            // A null link means the prompt to learn more is left out, and clicking the lock screen
            // then does nothing.
            _marketingLink = HollyAccessRules.LinkFor(access, GuiEnvironment.MarketingLink, GuiEnvironment.UserMarketingData);
            string learn = _marketingLink == null ? null : XmlHelper.PropertyForCulture(
                XmlHelper.Node(GuiEnvironment.XmlConfig, "MARKETING_MESSAGE_LEARN"), "TEXT", "Click here to learn more.");

            ShowLocked(HollyAccessRules.Message(access, locked), learn);
        }

        /// <summary>
        /// While a restore rule is making the window, an allowed window is only shown
        /// unlocked and remembers to run the full check once <see cref="Restore"/> has
        /// applied the layout. Otherwise the access is checked at once.
        /// </summary>
        protected void CheckAccessOnOpen()
        {
            // Only an allowed window takes this short path; a locked one is checked in full at
            // once, so it never shows unlocked, not even briefly.
            if (_makingForLayout
                && HollyAccessRules.Evaluate(ConnectionMaster.LoginManager.AccountStatus == AccountStatus.Authenticated, GuiEnvironment.Authorizations)
                == HollyAccess.Allowed)
            {
                ShowUnlocked();
                _accessPending = true;
                return;
            }
            CheckAccess();
        }

        /// <summary>
        /// May be called off the UI thread; the check is then run on it.
        /// </summary>
        public void onAccountStatusChanged()
        {
            // The account status can change on a connection thread, and controls may only be
            // touched on the thread that made them.
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)CheckAccess);
                return;
            }
            CheckAccess();
        }

        private void OpenMarketingLink()
        {
            // Empty as well as null, because this is also reached when no link was ever set.
            if (string.IsNullOrEmpty(_marketingLink))
            {
                return;
            }
            try
            {
                System.Diagnostics.Process.Start(_marketingLink);
            }
            catch (Exception e)
            {
                Shell.ShowToast("Could not open the link: " + e.Message);
            }
        }

        #endregion

        #region The menu

        protected virtual void OnAction(string action)
        {
            // Recorded for whichever item was chosen.
            GuiEnvironment.RecordUseCase(UseCase + ".Action." + action, ConnectionMaster.SendManager);

            try
            {
                switch (action)
                {
                    case "link":
                        BuildLinkChoices(out string currentChannel, out var channels);
                        Shell.ShowLinkPicker(currentChannel, channels);
                        break;

                    case "dock":
                        BuildDockChoices(out string currentPlace, out var places);
                        Shell.ShowDockPicker(currentPlace, places);
                        break;

                    case "duplicate":
                        // The window is copied through the layout manager, so the copy takes the
                        // same saved state.
                        LayoutManager.Instance().Duplicate(this, false, "", "", "");
                        break;

                    case "saveas":
                        SaveAs();
                        break;

                    case "savedefault":
                        SaveAsDefault();
                        break;
                }
            }
            catch (Exception e)
            {
                Shell.ShowToast("Could not " + action + ": " + e.Message);
            }
        }

        private void OnDockChosen(DockMenuItem item)
        {
            GuiEnvironment.RecordUseCase(UseCase + ".Dock." + item.Action, ConnectionMaster.SendManager);
            try
            {
                ApplyDockChoice(item);
            }
            catch (Exception e)
            {
                Shell.ShowToast("Could not dock: " + e.Message);
            }
        }

        /// <summary>
        /// Writes the window out to a file of its own, starting in the layout
        /// manager's directory.
        /// </summary>
        private void SaveAs()
        {
            LayoutManager layout = LayoutManager.Instance();
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                if (layout.Directory != null)
                {
                    dialog.InitialDirectory = layout.Directory;
                }
                dialog.Filter = "Window files (*.WTI)|*.WTI";
                dialog.DefaultExt = "WTI";
                // The last name saved is used first, then the window title, made fit to be a file
                // name.
                dialog.FileName = FileNameMethod.QuoteFileName(_fileNameSaved ?? Text);
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    layout.SaveOne(this, dialog.FileName);
                    // Only the file name is kept, so the next Save As starts with it.
                    _fileNameSaved = System.IO.Path.GetFileName(dialog.FileName);
                    Shell.ShowToast("Saved " + _fileNameSaved);
                }
                catch (Exception e)
                {
                    MessageBox.Show(this, "The window could not be saved: " + e.Message, "Save as",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Saves the window as the default file for new windows of this kind.
        /// </summary>
        private void SaveAsDefault()
        {
            LayoutManager layout = LayoutManager.Instance();
            // With no layout directory there is nowhere for the default to go, so nothing happens.
            if (layout.Directory == null)
            {
                return;
            }
            try
            {
                layout.SaveOne(this, System.IO.Path.Combine(layout.Directory, DefaultFile));
                Shell.ShowToast("Saved as the default for new " + KindName);
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "The default could not be saved: " + e.Message, "Save as default",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        #endregion

        #region Linking

        protected void SendSymbol(string symbol, object signal, bool doubleClick)
        {
            if (string.IsNullOrEmpty(symbol))
            {
                return;
            }
            // The click style set in the environment decides which click links: a click of the
            // other kind is ignored.
            if (doubleClick == GuiEnvironment.IntegrationSupportSingleClick)
            {
                return;
            }
            RowData row = RowFor(symbol, signal);

            GuiEnvironment.RecordExternalLinkingUseCase(symbol, UseCase, ConnectionMaster.SendManager);

            GuiEnvironment.sendSymbolToExternalConnector(symbol, "", null, this, row, false, "", false, _linkChannel,
                GuiEnvironment.GetDockWindowID(this));
        }

        private static RowData RowFor(string symbol, object signal)
        {
            return HollyLinkRows.For(symbol, signal);
        }

        #endregion

        #region Layout

        public override void SaveLayout(XmlNode parent)
        {
            // The connection name is written out so that the restore rule can find the same
            // connection again.
            XmlNode description = LayoutManager.SaveBase(parent, this, FormType, ActualSize);
            XmlHelper.SetProperty(description, "CONNECTION", GuiEnvironment.ConnectionName(ConnectionMaster));
            XmlHelper.SetProperty(description, "LINK_CHANNEL", _linkChannel);
            // Nothing is written when there is no theme of its own; on restore a null then leaves
            // the shell theme as it is.
            if (Shell.OwnThemeName != null)
            {
                XmlHelper.SetProperty(description, "OWN_THEME", Shell.OwnThemeName);
            }
            if (Shell.OwnAccentName != null)
            {
                XmlHelper.SetProperty(description, "OWN_ACCENT", Shell.OwnAccentName);
            }
            // Subclass settings go last, into the same node as the base ones.
            SaveSettings(description);
        }

        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition,
            bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            try
            {
                LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false,
                    dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);

                // Its own theme, if it was ever given one.
                Shell.SetOwnTheme(
                    XmlHelper.Property(description, "OWN_THEME", (string)null),
                    XmlHelper.Property(description, "OWN_ACCENT", (string)null));

                LoadSettings(description);
                RestoreLinkChannel(description);
            }
            finally
            {
                // Runs in finally, so a window made for a layout is still checked and unlocked or
                // locked even if the restore throws. Skipped once the window is disposed.
                if (_accessPending && !IsDisposed)
                {
                    _accessPending = false;
                    CheckAccess();
                }
            }
        }

        /// <summary>
        /// Adds the restore rule for one form type.
        /// </summary>
        protected static void Register(string formType, Func<IConnectionMaster, HollyWindowV2> make)
        {
            // The rule runs on the thread that restores the layout; _makingForLayout is
            // ThreadStatic, so only windows made on that thread take the deferred check.
            LayoutManager.Instance().AddRestoreRule(formType, (description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID) =>
            {
                IConnectionMaster connection = GuiEnvironment.FindConnectionMaster(XmlHelper.Property(description, "CONNECTION", ""));
                // Without a matching connection no window is made, so nothing is left half
                // restored.
                if (connection == null)
                {
                    // No connection by that name; the window is not restored.
                    return;
                }

                // The flag stays set only for the constructor call; finally clears it even if the
                // constructor throws, so later windows get the full check at once.
                _makingForLayout = true;
                HollyWindowV2 window;
                try
                {
                    window = make(connection);
                }
                finally
                {
                    _makingForLayout = false;
                }

                window.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);

                // Opened from the main form's menu, it is placed as a new window.
                if (GuiEnvironment.CLICKED_MAIN_FORM_MENU)
                {
                    GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                    // The flag is reset here, so only the first window restored after the menu
                    // click is moved.
                    GuiEnvironment.SetWindowOpeningPosition(window);
                }
            });
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The live data stops before the window goes.
            StopFeeds();
            // Stopping first means no feed calls back into a view that base closing is tearing
            // down.
            base.OnFormClosed(e);
        }

        #endregion
    }
}
