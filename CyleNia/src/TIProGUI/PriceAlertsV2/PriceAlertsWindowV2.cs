/*
 * Hosts the price alerts view in a dockable frame and, in the constructor, builds the alert
 * server, quote feed and controller that drive it. View events (toolbar actions, link and dock
 * picks, sharing, symbol clicks, pinning) reach handlers here, which record a use case, act, and
 * show failures as a toast. Fired alerts are spoken through the window's Actions with ShowWindow
 * held off, so speaking never pops the window up. SaveLayout and Restore write and read
 * connection, link channel, pin, theme, actions and view settings as XML, and RegisterLayout
 * installs the rule that rebuilds a window from that XML. Closing the form disposes the
 * controller, feed, server and view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using CefSharp.WinForms;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.LimitAlerts;
using CyleNia.TIProGUI.ModernActions;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.PerformanceMonitorV2;
using CyleNia.TIProSpeechManager;
using CyleNia.XML;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    /// <summary>
    /// The Price Alerts window, version 2, in its modern form: the frame around
    /// the view, wired to the alert server, the quote feed and the controller.
    /// </summary>
    public sealed class PriceAlertsWindowV2 : DockableWindowV2, IGrid, IPerformanceCounted
    {
        /// <summary>
        /// The key SaveLayout writes the node under and the restore rule installed by
        /// RegisterLayout answers to.
        /// </summary>
        public const string FORM_TYPE = "PRICE_ALERTS_WINDOW_V2";
        /// <summary>
        /// SaveAsDefault writes under this name, inside the folder the layout manager reports.
        /// </summary>
        public const string DefaultFileName = "DEFAULT_PRICEALERTS_V2.WTI";

        /// <summary>
        /// The form type a shared set of price alerts travels as.
        /// </summary>
        private const string ShareFormType = "LIMIT_ALERTS";

        private readonly IConnectionMaster _connectionMaster;
        private readonly PriceAlertsV2View _view;
        private readonly GuiPriceAlertServer _server;
        private readonly GuiQuoteFeed _feed;
        private readonly PriceAlertsController _controller;
        private readonly Actions _actions;
        /// <summary>
        /// True once the user adopts actions through the card, or when a loaded layout says so;
        /// handed to PriceAlertsPopUp.Save so the choice is written back with the actions.
        /// </summary>
        private bool _popUpChosen;
        /// <summary>
        /// Null until the first successful "Save as"; after that it holds the bare file name, which
        /// seeds the next dialog.
        /// </summary>
        private string _fileNameSaved;

        public static PriceAlertsWindowV2 FindOpen()
        {
            // The first open instance that is not disposed, or null when there is none.
            return Application.OpenForms.OfType<PriceAlertsWindowV2>().FirstOrDefault(f => !f.IsDisposed);
        }

        public PriceAlertsWindowV2(IConnectionMaster connectionMaster)
        {
            _connectionMaster = connectionMaster;
            Name = "PriceAlertsWindowV2";
            ClientSize = ScaledDefaultClientSize;
            MinimumSize = FloatingMinimum;
            BackColor = Color.FromArgb(5, 8, 11);

            // The view's defaults come from GuiEnvironment; the ?? keeps DefaultStrategy an empty
            // string rather than null when no strategy was ever chosen.
            _view = new PriceAlertsV2View {
                DefaultAfterHours = GuiEnvironment.LimitAlertAfterHours,
                DefaultStrategy = GuiEnvironment.LastPriceAlertMoneyMachineStrategy ?? "",
                MaxAlerts = GuiEnvironment.MaxLimitAlerts
            };
            _view.ActionRequested += OnAction;
            _view.DockChosen += OnDockChosen;
            _view.LinkChosen += OnLinkChosen;
            _view.LinkManageRequested += ManageLinkChannels;
            _view.ShareRequested += ShareAlerts;
            _view.SymbolActivated += OnSymbolActivated;
            // Mirrors the view's pin toggle onto the window's own Pinned property.
            _view.PinnedChanged += pinned => Pinned = pinned;
            setGridLines();

            _view.DisplayChanged += OnDisplayChanged;
            _view.StatusNoteChanged += SetCaptionNote;
            Controls.Add(HostInFrame(_view));
            // Forces the window handle into existence before the icon is set and the controller is
            // started below.
            if (!IsHandleCreated)
            {
                CreateHandle();
            }

            LimitAlertsForm.WindowIconCache.SetIcon(this, false);

            // _actions stays null until this line, which is why OnParentChanged checks it before
            // updating the summary.
            _actions = PriceAlertsPopUp.NewActions(this);
            UpdateActionsSummary();
            SetOwnName(TitleFor());

            _server = new GuiPriceAlertServer(connectionMaster);
            _feed = new GuiQuoteFeed();
            // Preview notifications exist only in development mode; elsewhere the controller
            // receives null.
            IPriceAlertNotifications notifications = GuiEnvironment.DevelopmentMode
                ? (IPriceAlertNotifications)new PreviewNotifications(_server)
                : null;
            _controller = new PriceAlertsController(_view, _server, _feed, notifications);
            _controller.AlertFired += OnAlertFired;
            // Persists the user's after-hours and strategy choices globally, so the next window's
            // view starts with them through the initializer above.
            _controller.ChoicesMade += (afterHours, strategy) => {
                GuiEnvironment.LimitAlertAfterHours = afterHours;
                GuiEnvironment.LastPriceAlertMoneyMachineStrategy = strategy;
            };
            _controller.LearnMore += OnLearnMore;
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
            // Started last, after every handler is attached, so events raised while starting
            // already reach this window.
            _controller.Start();
        }

        public void setGridLines()
        {
            _view.ShowGridLines = GuiEnvironment.ShowGridLines;
        }

        int IPerformanceCounted.PerformanceGrids
        {
            get { return 1; }
        }

        int IPerformanceCounted.PerformanceRows
        {
            // Counts the rows the view shows now, not every alert the server holds.
            get { return _view.ShownRows.Count; }
        }

        protected override Size DefaultClientSize
        {
            get { return new Size(StartingWidth, 560); }
        }

        protected override Size FloatingMinimum
        {
            get {
                // MinimumWidth scaled by DPI, never below 96 DPI: at 144 DPI it is ceil(340 * 144
                // / 96) = 510, and at 72 DPI it stays 340. The frame's border width (Width minus
                // ClientSize.Width, floored at 0) is added on top, and the height comes from the
                // base class's floating minimum.
                int contentHeight = (int)Math.Ceiling(MinimumWidth * Math.Max(96, DeviceDpi) / 96.0);
                return new Size(Math.Max(0, Width - ClientSize.Width) + contentHeight,
                    DockableWindowV2.FloatingMinimumSize.Height);
            }
        }

        /// <summary>
        /// Starts on the default channel; SaveLayout writes it as LINK_CHANNEL, and symbol clicks
        /// are sent on it.
        /// </summary>
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        protected override string LinkChannel
        {
            get { return _linkChannel; }
            set { _linkChannel = value; }
        }

        protected override System.Windows.Media.Geometry FrameGlyph
        {
            get { return ModernIcons.Get("Mc.Icon.PriceAlert"); }
        }

        protected override string LinkIconPrefix
        {
            get { return "P"; }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The controller is disposed before the feed, server and view it was built on.
            _controller.Dispose();
            _feed.Dispose();
            _server.Dispose();
            _view.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Bring the window forward for a fired alert, when its actions ask for it.
        /// </summary>
        public void ShowForAlert()
        {
            if (IsDisposed)
            {
                return;
            }
            // PriceAlertsPopUp.ComesForward judges from the docked state and the ShowWindow flag;
            // when it says no, the window stays where it is.
            if (!PriceAlertsPopUp.ComesForward(IsDocked, _actions.ShowWindow))
            {
                return;
            }
            PriceAlertsPopUp.ComeForward(this);
        }

        public const int StartingWidth = 1300;

        public const int MinimumWidth = 340;

        /// <summary>
        /// The actions this window performs when one of its alerts fires.
        /// </summary>
        public Actions WindowActions
        {
            get { return _actions; }
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            if (_actions != null)
            {
                UpdateActionsSummary();
            }
        }

        private string TitleFor()
        {
            // Examples: matrix mode with an empty states summary gives "Price Alerts v2 - Matrix";
            // otherwise a filter of "All" gives the bare "Price Alerts v2", and any other filter
            // text is appended after " - ".
            if (_view.MatrixMode)
            {
                string matrixStates = _view.MatrixStatesSummary;
                return matrixStates.Length == 0 ? "Price Alerts v2 - Matrix" : "Price Alerts v2 - Matrix - " + matrixStates;
            }
            string filter = _view.FilterSummary;
            return filter == "All" ? "Price Alerts v2" : "Price Alerts v2 - " + filter;
        }

        private void OnDisplayChanged()
        {
            SetOwnName(TitleFor());
            GuiEnvironment.RecordUseCase("PriceAlerts2.Display", _connectionMaster.SendManager);
        }

        private void UpdateActionsSummary()
        {
            // Being docked counts as the pop-out case for both the summary text and the lit state.
            bool popOut = IsDocked;
            string summary = ActionsCardRules.Summary(_actions, popOut, "alert");
            // When the card rules return their generic prompt, the pop-up helper's idle wording is
            // shown in its place.
            if (summary == "Play a sound or voice, or pop this window up, when an alert arrives")
            {
                summary = PriceAlertsPopUp.IdleSummary(popOut);
            }
            _view.SetActionsState(summary, ActionsCardRules.IsLit(_actions, popOut));
        }

        private Dictionary<string, string> RulesFor(LimitAlert alert)
        {
            // The substitutions for spoken text come from the alert's symbol, price and direction,
            // plus this window's own name.
            return AlertActionTexts.PriceAlertRules(alert.Symbol, alert.Price, alert.IsLong, OwnName);
        }

        private void ShowActionsCard()
        {
            // AdoptActions is the callback the card invokes with the user's choice; pop-up is
            // offered only while the window floats.
            _view.ShowActions(new ActionsCardRequest {
                Current = _actions,
                Owner = this,
                Kind = AlertActionsFor.PriceAlert,
                WindowName = OwnName,
                CanPopUp = !IsDocked,
                Intro = "What this window does each time one of its alerts fires. " +
                    "The alerts listed when the window opens make no sound."
            }, AdoptActions);
        }

        public void AdoptActions(Actions chosen)
        {
            // Copies into the existing instance, so anything holding _actions, such as
            // WindowActions callers, sees the new choice.
            _actions.CopyFrom(chosen);
            _popUpChosen = true;
            UpdateActionsSummary();
        }

        /// <summary>
        /// Any failure while building or playing the speech becomes a toast rather than an
        /// exception.
        /// </summary>
        private void OnAlertFired(PriceAlertRow row)
        {
            try
            {
                string template = AlertActionTexts.Template(AlertActionsFor.PriceAlert);
                PlayFor(new List<string> { _actions.GetTextToSpeak(template, RulesFor(row.Alert)) });
            }
            catch (Exception ex)
            {
                _view.ShowToast("Could not play the alert: " + ex.Message);
            }
        }

        /// <summary>
        /// Say the words, but do not pop the window up at that moment.
        /// </summary>
        public void PlayFor(List<string> toSay)
        {
            // ShowWindow is cleared only for the duration of Perform, and the finally block
            // restores it even if Perform throws; bringing the window forward is left to
            // ShowForAlert.
            bool wasShowingWindow = _actions.ShowWindow;
            _actions.ShowWindow = false;
            try
            {
                _actions.Perform(toSay);
            }
            finally
            {
                _actions.ShowWindow = wasShowingWindow;
            }
        }

        private void OnSymbolActivated(PriceAlertRow row, bool doubleClick)
        {
            // Only the click kind that matches the setting goes on: when single-click integration
            // is on, double clicks stop here, and when it is off, single clicks stop.
            if (doubleClick == GuiEnvironment.IntegrationSupportSingleClick)
            {
                return;
            }
            string symbol = row.Symbol ?? "";
            if (symbol.Length == 0)
            {
                return;
            }
            RowData data = new RowData();
            // TIME uses the trigger time when there is one, else the creation time; STOP_PRICE is
            // added only when the row has an invalid price.
            data.Data.Add("TIME", ServerFormats.ToTimeT(row.Triggered ?? row.Created));
            data.Data.Add("SYMBOL", symbol);
            data.Data.Add("ENTRY_PRICE", row.Price);
            if (row.InvalidPrice != null)
            {
                data.Data.Add("STOP_PRICE", row.InvalidPrice);
            }
            GuiEnvironment.RecordExternalLinkingUseCase(data, "LA", _connectionMaster.SendManager);
            // Sent on this window's link channel, together with its dock window id.
            GuiEnvironment.sendSymbolToExternalConnector(
                symbol, "", "", null, data, false, "", false, _linkChannel, GuiEnvironment.GetDockWindowID(this));
        }

        private void OnLearnMore()
        {
            try
            {
                Process.Start(GuiEnvironment.MarketingLink + GuiEnvironment.UserMarketingData + "product=lim");
            }
            catch (Exception ex)
            {
                _view.ShowToast("Could not open the page: " + ex.Message);
            }
        }

        private void OnAction(string action)
        {
            // The use case is recorded before the switch, so unknown actions and failed ones are
            // counted too.
            GuiEnvironment.RecordUseCase("PriceAlerts2." + "Action." + action, _connectionMaster.SendManager);
            try
            {
                // Action names with no case fall through and do nothing.
                switch (action)
                {
                    case "actions":
                        ShowActionsCard();
                        break;
                    case "link":
                        string headline;
                        IReadOnlyList<LinkChannelChoice> choices;
                        BuildLinkChoices(out headline, out choices);
                        _view.ShowLinkPicker(headline, choices);
                        break;
                    case "dock":
                        string headline2;
                        IReadOnlyList<DockMenuItem> docks;
                        BuildDockChoices(out headline2, out docks);
                        _view.ShowDockPicker(headline2, docks);
                        break;
                    case "duplicate":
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
            catch (Exception ex)
            {
                // The action name goes into the message as is, e.g. "Could not saveas: ...".
                _view.ShowToast("Could not " + action + ": " + ex.Message);
            }
        }

        private void OnLinkChosen(LinkChannelChoice choice)
        {
            GuiEnvironment.RecordUseCase("PriceAlerts2.Link", _connectionMaster.SendManager);
            ApplyLinkChoice(choice);
        }

        private void OnDockChosen(DockMenuItem item)
        {
            GuiEnvironment.RecordUseCase("PriceAlerts2.Dock." + item.Action, _connectionMaster.SendManager);
            try
            {
                ApplyDockChoice(item);
            }
            catch (Exception ex)
            {
                _view.ShowToast("Could not dock: " + ex.Message);
            }
        }

        /// <summary>
        /// "Save as" under another name, in the folder the layout already uses.
        /// </summary>
        private void SaveAs()
        {
            LayoutManager manager = LayoutManager.Instance();
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                if (manager.Directory != null)
                {
                    dialog.InitialDirectory = manager.Directory;
                }
                dialog.Filter = "Window files (*.WTI)|*.WTI";
                dialog.DefaultExt = "WTI";
                // Suggests "Price Alerts v2" until a first save has succeeded, then the last saved
                // name.
                dialog.FileName = FileNameMethod.QuoteFileName(_fileNameSaved ?? "Price Alerts v2");
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    manager.SaveOne(this, dialog.FileName);
                    // Remembered only after SaveOne succeeds; a failed save keeps the previous
                    // name.
                    _fileNameSaved = Path.GetFileName(dialog.FileName);
                    _view.ShowToast("Saved " + _fileNameSaved);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "The window could not be saved: " + ex.Message, "Save as",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Saved in the same folder as the layout itself, under the default file name.
        /// </summary>
        private void SaveAsDefault()
        {
            LayoutManager manager = LayoutManager.Instance();
            string directory = manager.Directory;
            // With no layout folder known, nothing is saved and nothing is shown.
            if (directory == null)
            {
                return;
            }
            try
            {
                manager.SaveOne(this, Path.Combine(directory, DefaultFileName));
                _view.ShowToast("Saved as the default for new Price Alerts windows v2");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The default could not be saved: " + ex.Message, "Save as default",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Sharing the alerts in the listing as "LIMIT_ALERT" nodes, saved to the
        /// cloud, with the resulting code offered through the share dialog.
        /// </summary>
        private void ShareAlerts(IList<PriceAlertRow> rows)
        {
            // Recorded before the empty check, so a share with no rows still counts.
            GuiEnvironment.RecordUseCase("PriceAlerts2.Share", _connectionMaster.SendManager);
            List<LimitAlert> alerts = rows.Select(r => r.Alert).ToList();
            if (alerts.Count == 0)
            {
                return;
            }
            try
            {
                XmlDocument document = new XmlDocument();
                XmlNode layout = document.CreateElement("LAYOUT");
                document.AppendChild(layout);
                XmlNode doc = XmlHelper.NewNode(layout, ShareFormType);
                XmlHelper.SetProperty(doc, "FORM_TYPE", ShareFormType);
                // Examples of the short description: one alert on XYZ at 12.5 gives "Price Alerts
                // - 1 alert at $12.50 for XYZ"; two alerts on XYZ give "Price Alerts - 2 alerts
                // for XYZ"; three alerts on two symbols give "Price Alerts - 3 alerts for 2
                // symbols".
                int distinctSymbols = alerts.Select(a => a.Symbol).Distinct().Count();
                string shortDescription = "Price Alerts - " + alerts.Count +
                    (alerts.Count == 1 ? " alert at $" + alerts[0].Price.ToString("N2") : " alerts") +
                    " for " + (distinctSymbols == 1 ? alerts[0].Symbol : distinctSymbols + " symbols");
                string longDescription = "";
                foreach (LimitAlert alert in alerts)
                {
                    alert.Save(XmlHelper.NewNode(doc, "LIMIT_ALERT"));
                    // Each line uses the price's default formatting, unlike the N2 format in the
                    // short description.
                    longDescription += alert.Symbol + " at $" + alert.Price + "\n";
                }
                string layoutText = document.OuterXml;
                // The byte count of the UTF-8 layout text is checked against 500000 before
                // anything is sent.
                if (Encoding.UTF8.GetByteCount(layoutText) > 500000)
                {
                    _view.ShowToast("These price alerts are too big to share.");
                    return;
                }
                using (SaveToCloudResponse dialog = new SaveToCloudResponse(
                    TalkWithServer.CreateMessage(
                        "command", "save_to_cloud",
                        "layout", layoutText,
                        "icon", ShareFormType,
                        "window_count", 0,
                        "clear_previous_layout", "0",
                        "short_description", shortDescription,
                        "long_description", longDescription),
                    _connectionMaster.SendManager))
                {
                    dialog.StartPosition = FormStartPosition.CenterParent;
                    dialog.ShowDialog();
                    string token = dialog._code;
                    // A null code ends the share here, without touching the clipboard or the share
                    // dialog.
                    if (token == null)
                    {
                        return;
                    }
                    try
                    {
                        // A clipboard failure is swallowed, so the share dialog still opens with
                        // the code.
                        Clipboard.SetText(token);
                    }
                    catch
                    {
                    }
                    using (CollaborateForm shareDialog = new CollaborateForm())
                    {
                        shareDialog.ConfigString = token;
                        shareDialog.Text = "Share this Link";
                        shareDialog.SetCloudOptions();
                        shareDialog.ShowDialog();
                    }
                }
            }
            catch (Exception ex)
            {
                _view.ShowToast("Could not share: " + ex.Message);
            }
        }

        public override WindowIconCache WindowIconCache
        {
            get { return LimitAlertsForm.WindowIconCache; }
        }

        public override void SaveLayout(XmlNode parent)
        {
            // Theme and accent are written only when set, so Restore reads them back as null
            // otherwise.
            XmlNode node = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize, null);
            XmlHelper.SetProperty(node, "CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
            XmlHelper.SetProperty(node, "LINK_CHANNEL", _linkChannel);
            XmlHelper.SetProperty(node, "PINNED", Pinned);
            if (_view.OwnThemeName != null)
            {
                XmlHelper.SetProperty(node, "OWN_THEME", _view.OwnThemeName);
            }
            if (_view.OwnAccentName != null)
            {
                XmlHelper.SetProperty(node, "OWN_ACCENT", _view.OwnAccentName);
            }
            PriceAlertsPopUp.Save(_actions, node, _popUpChosen);
            _view.SaveSettings(node);
            // Writes the global last strategy, not a per-window value.
            XmlHelper.SetProperty(node, "LAST_MONEY_MACHINE_STRATEGY", GuiEnvironment.LastPriceAlertMoneyMachineStrategy ?? "");
        }

        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition,
            bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            // The steps run in order: base position, theme, link channel, pin, actions and
            // summary, view settings, strategy, then the title last so it reflects the loaded
            // filter or matrix state.
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
            _view.SetOwnTheme(XmlHelper.Property(description, "OWN_THEME", null as string), XmlHelper.Property(description, "OWN_ACCENT", null as string));
            RestoreLinkChannel(description);
            Pinned = XmlHelper.Property(description, "PINNED", false);
            // The window and the view each hold the pin, so both are set from the saved value.
            _view.Pinned = Pinned;
            _popUpChosen = PriceAlertsPopUp.Load(_actions, description);
            UpdateActionsSummary();
            _view.LoadSettings(description);
            // Overwrites the global last strategy with the saved one, keeping the current value
            // when the node has none, then hands it to the view.
            GuiEnvironment.LastPriceAlertMoneyMachineStrategy = XmlHelper.Property(description, "LAST_MONEY_MACHINE_STRATEGY", GuiEnvironment.LastPriceAlertMoneyMachineStrategy ?? "");
            _view.DefaultStrategy = GuiEnvironment.LastPriceAlertMoneyMachineStrategy ?? "";
            SetOwnName(TitleFor());
        }

        /// <summary>
        /// Bring over the actions and view settings saved by the classic window.
        /// </summary>
        public void BorrowFromClassic(XmlNode description)
        {
            // A null node does nothing; any exception below is swallowed, leaving whatever had
            // already been loaded.
            if (description == null)
            {
                return;
            }
            try
            {
                _popUpChosen = PriceAlertsPopUp.Load(_actions, description);
                UpdateActionsSummary();
                _view.LoadSettings(description);
                SetOwnName(TitleFor());
            }
            catch (Exception)
            {
            }
        }

        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, delegate(XmlNode description,
                bool ignorePosition, bool cascadePosition, bool dockPanelMode,
                string mainDockPanelName, string mainDockPanelTitle, string dockPanelID) {
                // The connection is found by the name saved in CONNECTION; if none matches, no
                // window is built.
                IConnectionMaster connectionMaster = GuiEnvironment.FindConnectionMaster(XmlHelper.Property(description, "CONNECTION", ""));
                if (connectionMaster == null)
                {
                    return;
                }
                PriceAlertsWindowV2 window = new PriceAlertsWindowV2(connectionMaster);
                window.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                // The flag is consumed by the first window restored after it is set, and only that
                // window is placed at the opening position.
                if (GuiEnvironment.CLICKED_MAIN_FORM_MENU)
                {
                    GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                    GuiEnvironment.SetWindowOpeningPosition(window, null);
                }
            });
        }
    }
}
