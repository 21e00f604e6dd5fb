/*
 * Hosts a Chromium chat page in the left pane of a vertical split and a dock panel in the right
 * pane, where windows opened from chat links can be docked. Construction first makes sure a login
 * token exists (InitializeSecurity, then GetJwt if needed), builds the page URL around that token,
 * creates the browser and binds a script object to it. Links from the chat arrive through
 * LoadCloudLinkRequest, which sends collaborate links to the collaborate loaders and other links
 * to OpenCloudLink. OpenCloudLink snapshots the open forms so MoveNewFormsIntoDock can later dock
 * the new ones. The right pane collapses whenever nothing visible is docked, and close or dispose
 * events are logged with the caller's stack.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using CefSharp;
using CefSharp.Handler;
using CefSharp.WinForms;
using Newtonsoft.Json;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;
using WeifenLuo.WinFormsUI.Docking;

namespace CyleNia.TIProGUI.AIAssistant
{
    public class AIAssistantForm : Form, ISaveLayout
    {
        /// <summary>
        /// Keys the restore rule in RegisterLayout, the node written by SaveLayout and the icon
        /// cache, so all three must agree for a saved layout to reopen this form.
        /// </summary>
        private const string FORM_TYPE = "AI_ASSISTANT_WINDOW";

        /// <summary>
        /// Read once at construction and passed to the page in ExecuteScriptWhenPageLoaded.
        /// </summary>
        private readonly int _userId;
        /// <summary>
        /// Fixed at construction, token and cache-busting value included; only its host and port
        /// are ever logged, so the query string stays out of the log.
        /// </summary>
        private readonly string _webBrowserUrl;
        private readonly AIHelpType _aiHelpType;
        /// <summary>
        /// Set by LogClosing so LogDisposed can tell whether the normal close path already ran.
        /// </summary>
        private bool _isCloseLogged;
        private ChromiumWebBrowser _webBrowser;
        private AIAssistantFormJSInteractionObj _jsObj;
        /// <summary>
        /// Panel1 holds the browser and Panel2 the dock panel; Panel2 is collapsed while nothing
        /// visible is docked.
        /// </summary>
        private SplitContainer _splitContainer;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Created in InitializeChromium and left null when that method returns early for an
        /// invalid browser.
        /// </summary>
        public DockPanel DockPanel { get; private set; }

        public static void RegisterLayout()
        {
            // Must be registered before a saved layout is restored; the rule rebuilds the form
            // from the help type stored by SaveLayout.
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, new RestoreLayout(
                (XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode,
                    string mainDockPanelName, string mainDockPanelTitle, string dockPanelID) =>
                {
                    AIHelpType aiHelpType = AIHelpType.Normal;
                    // A missing or unreadable saved value doesn't throw, so the form is still
                    // created and restored.
                    Enum.TryParse(description.Property("AI_HELP_TYPE", ""), out aiHelpType);
                    AIAssistantForm form = new AIAssistantForm(aiHelpType);
                    LayoutManager.RestoreBase(description, form, ignorePosition, cascadePosition, null, false,
                        dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                    // Shown only after RestoreBase has applied the saved placement.
                    form.Show();
                }));
        }

        public void SaveLayout(XmlNode parent)
        {
            XmlNode node = LayoutManager.SaveBase(parent, this, FORM_TYPE);
            // Stored by name, for example "Normal", so Enum.TryParse in the restore rule can read
            // it back.
            node.SetProperty("AI_HELP_TYPE", _aiHelpType.ToString());
        }

        public WindowIconCache WindowIconCache
        {
            // A new cache object is built on every read, keyed by the same form type as the
            // layout.
            get { return new WindowIconCache(FORM_TYPE); }
        }

        public bool Pinned { get; set; }

        public AIAssistantForm(AIHelpType aiHelpType = AIHelpType.Normal)
        {
            // Log how the window goes away, so we can tell when it closed and why.
            FormClosing += LogClosing;
            // These handlers are attached before the try block, so close and dispose are logged
            // even when the rest of creation fails.
            FormClosed += LogClosed;
            Disposed += LogDisposed;

            try
            {
                // Must run before GetBrowserUrl, which embeds TIUserSession.TokenNew. Its result
                // isn't checked: a failed login only leaves a log entry, and the URL carries
                // whatever token the session holds.
                InitializeSecurity();
                _userId = GuiEnvironment.UserId;
                _aiHelpType = aiHelpType;
                // Runs before the browser is created, so the launch is counted even if the page
                // never loads.
                RecordLaunch();

                _webBrowserUrl = GetBrowserUrl();
                InitializeComponent();
                InitializeChromium();

                SupportUploadLogger.Log($"AIAssistantForm — window created, page loading (userId {_userId}, url host {DescribeUrlHost(_webBrowserUrl)})");
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so the caller still gets a form, perhaps
                // with no browser or split container.
                SupportUploadLogger.LogError("AIAssistantForm — failed while creating the window", ex);
            }
        }

        // For the first three minutes, while the rest of the startup loads, keeps the assistant
        // in front as long as it is the active window.  Best effort: if anything goes wrong it
        // just stops.
        public void StayInFrontWhileStartupLoads()
        {
            // Captured by the tick handler, so each call to this method runs its own timer and its
            // own three-minute clock.
            Stopwatch sinceLaunch = Stopwatch.StartNew();
            System.Windows.Forms.Timer frontTimer = new System.Windows.Forms.Timer();
            // Ticks every half second on the UI thread, which is roughly 360 ticks before the
            // 180,000 ms limit stops it.
            frontTimer.Interval = 500;
            frontTimer.Tick += (sender, e) =>
            {
                // The timer stops and disposes itself, either after three minutes or once the form
                // is gone, so it needs no outside cleanup.
                if (IsDisposed || sinceLaunch.ElapsedMilliseconds >= 180_000)
                {
                    frontTimer.Stop();
                    frontTimer.Dispose();
                    return;
                }

                // Only acts while this form is the application's active form, so it never pulls
                // the assistant over another window the user has switched to.
                if (ActiveForm == this)
                    BringToFront();
            };
            frontTimer.Start();
        }

        private void LogClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // Set before anything that can throw, so LogDisposed stays quiet even if this
                // logging fails.
                _isCloseLogged = true;
                string caller = DescribeCloseCaller();
                // Cancel is logged as it stands when this handler runs; handlers that run later
                // can still change it.
                SupportUploadLogger.Log($"AIAssistantForm — closing, reason {e.CloseReason}, cancel {e.Cancel}, called from: {caller}");
            }
            catch (Exception ex)
            {
                SupportUploadLogger.LogError("AIAssistantForm.LogClosing — could not log the close", ex);
            }
        }

        private void LogClosed(object sender, FormClosedEventArgs e)
        {
            SupportUploadLogger.Log($"AIAssistantForm — closed, reason {e.CloseReason}");
        }

        // A dispose that bypasses normal closing leaves no 'closing' message above, so we note it
        // here instead.
        private void LogDisposed(object sender, EventArgs e)
        {
            // The closing message already covers this window, so the dispose isn't logged a second
            // time.
            if (_isCloseLogged)
                return;

            try
            {
                string caller = DescribeCloseCaller();
                SupportUploadLogger.Log("AIAssistantForm — disposed without closing, called from: " + caller);
            }
            catch (Exception ex)
            {
                SupportUploadLogger.LogError("AIAssistantForm.LogDisposed — could not log the dispose", ex);
            }
        }

        private void OnLoadError(object sender, LoadErrorEventArgs e)
        {
            // Frame can be null. The flag separates a failed main page from a failed subframe or
            // resource.
            bool isMainPage = e.Frame != null && e.Frame.IsMain;
            string host = DescribeUrlHost(e.FailedUrl);
            SupportUploadLogger.LogError(
                $"AIAssistantForm — page failed to load: {e.ErrorCode} {e.ErrorText} (url host {host}, main page {isMainPage})",
                null);
        }

        // Names of up to eight of the program's own methods further up the call stack, where the
        // close was asked for.  Frames from other namespaces are skipped.
        private static string DescribeCloseCaller()
        {
            // Skips two frames, this method and the handler that called it, so the list starts at
            // whoever raised the close or dispose. File information isn't gathered, and a null
            // frame array becomes empty.
            StackFrame[] frames = new StackTrace(2, false).GetFrames() ?? Array.Empty<StackFrame>();

            List<string> tisFrames = new List<string>();
            foreach (StackFrame frame in frames)
            {
                MethodBase method = frame.GetMethod();
                Type declaringType = method?.DeclaringType;
                string ns = declaringType?.Namespace;
                // Only frames from the CyleNia and TIPro namespaces are kept. Framework frames
                // are skipped, and so are frames with no type.
                if (ns == null || (!ns.StartsWith("CyleNia") && !ns.StartsWith("TIPro")))
                    continue;

                // Entries read nearest caller first, as Type.Method, and are joined with " <- ";
                // the walk stops at eight entries.
                tisFrames.Add(declaringType.Name + "." + method.Name);
                if (tisFrames.Count == 8)
                    break;
            }

            return tisFrames.Count > 0 ? string.Join(" <- ", tisFrames) : "(no TiPro frames: user or Windows)";
        }

        private static string DescribeUrlHost(string url)
        {
            // Null, empty or relative strings fail here and log as "(none)".
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                return "(none)";

            // Uri fills in the scheme's default port, so an https URL with no port logs as
            // host:443. The path and query are never included.
            return uri.Host + ":" + uri.Port;
        }

        private static void RecordLaunch()
        {
            try
            {
                // Does nothing when no handler is set; a throwing handler is logged, so the
                // constructor carries on.
                GuiEnvironment.RecordAiAssistantLaunch?.Invoke();
            }
            catch (Exception ex)
            {
                SupportUploadLogger.LogError("AIAssistantForm.RecordLaunch — could not record the launch count", ex);
            }
        }

        public String GetJwt()
        {
            try
            {
                // Get the base URL from configuration
                string baseUrl = GuiEnvironment.GlobalSettings.Node("API")
                                     .Node("BASE_URL").Text("https://api.service.example")
                                 + GuiEnvironment.GlobalSettings.Node("API")
                                     .Node("AUTH").Text("/data/v1/auth")
                                 + "/login";

                var loginData = new LoginRequest
                {
                    Username = TIUserSession.UserName,
                    Password = TIUserSession.Password
                };

                string jsonContent = JsonConvert.SerializeObject(loginData);

                using (var client = new HttpClient())
                using (var content = new StringContent(jsonContent, Encoding.UTF8, "application/json"))
                {
                    // Blocking waits: the calling thread, the UI thread when called from the
                    // constructor, stalls until the login reply arrives.
                    var response = client.PostAsync(baseUrl, content).GetAwaiter().GetResult();
                    var responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    // A non-success status throws with the status and body, and the catch below
                    // turns that into a null return.
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception(
                            $"Login failed. StatusCode: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {responseBody}"
                        );
                    }

                    // A body that deserializes to null makes the next lines throw, which also ends
                    // in the catch and a null return.
                    var tokenResponse = JsonConvert.DeserializeObject<LoginResponse>(responseBody);

                    // Refresh a bit early so we don't hand out a token that expires mid-use
                    int refreshSeconds = Math.Max(0, tokenResponse.ExpiresIn - 60);

                    // Store the token and when it should be refreshed
                    TIUserSession.TokenNew = tokenResponse.AccessToken;
                    // Expiry is counted from ServerFormats.Now. For example, expires_in 3600 gives
                    // a refresh point 3540 s ahead; any value of 60 or less, including a missing
                    // one read as 0, gives 0, so the token is stale at once.
                    TIUserSession.TokenNewExpires = ServerFormats.Now.AddSeconds(refreshSeconds);

                    // Only the lifetime is logged, never the token.
                    SupportUploadLogger.Log($"AIAssistantForm.GetJwt — TIDS login ok, token valid for {refreshSeconds} s");
                }

                // Returns the value just stored in the session, the same one GetBrowserUrl will
                // read.
                return TIUserSession.TokenNew;
            }
            catch (Exception ex)
            {
                SupportUploadLogger.LogError("AIAssistantForm.GetJwt — TIDS login failed", ex);
                return null;
            }
        }
        
        private bool InitializeSecurity()
        {
            try
            {
                // Already have a valid token? Done.
                if (TIUserSession.TokenNewIsValid())
                    return true;

                // No / expired → fetch a fresh token
                string token = GetJwt();
                // Any non-empty token counts as success. GetJwt catches its own failures, so the
                // catch below only sees errors from TokenNewIsValid.
                return !string.IsNullOrEmpty(token);
            }
            catch (Exception ex)
            {
                // Keep this non-fatal
                SupportUploadLogger.LogError("AIAssistantForm.InitializeSecurity — could not get a TIDS token", ex);
                return false;
            }
        }
        
        public void LoadCollaborateLinks(string candidate)
        {
            // The whole body goes through MiscHelper.BeginInvokeIfRequired with this form, because
            // it creates forms and touches the dock panel.
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                // The link must split into exactly two parts, page and configuration. For example,
                // "…/View.php?abc" gives "…/View.php" and "abc"; a link with no '?' or with a
                // second '?' fails the length check below.
                string[] parse = candidate.Split('?');
                IConnectionMaster master = GuiEnvironment.FindConnectionMaster();

                if (parse.Length != 2)
                {
                    MessageBox.Show("Unable to read this collaborate link. If you're loading a collaborate link please include the entire URL string.", "Unreadable Collaborate Link");
                    return;
                }
                
                // Matched by substring on the page part, first match wins, so either a full URL or
                // a bare page name works. Each recognised window is docked with the default
                // FirstPane placement.
                if (parse[0].Contains("_TopListResult.html"))
                {
                    TopListForm form = new TopListForm(master, parse[1]);
                    AddFormToDockPanel(form, form.Text);
                }
                else if (parse[0].Contains("View.php"))
                {
                    AlertForm form = new AlertForm(master, parse[1]);
                    AddFormToDockPanel(form, form.Text);

                }
                else if (parse[0].Contains("MultiStrategy.html"))
                {
                    MultiStrategy form = new MultiStrategy(master);
                    form.SetConfiguration(parse[1]);
                    AddFormToDockPanel(form, form.Text);
                }
                else
                {
                    MessageBox.Show("Unable to read this collaborate link.", "Unreadable Collaborate Link");
                    return;
                }
            });
        }

        // Opens a link from the AI assistant chat, either docked in the assistant or in a window
        // of its own, as the request asks.
        public void LoadCloudLinkRequest(AiAssistantCloudLinkRequest cloudLinkRequest)
        {
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                try
                {
                    string link = cloudLinkRequest.Link;
                    AiAssistantCloudLinkKind kind = AiAssistantCloudLink.Classify(link);
                    // Any other target opens the link in its own window rather than in the dock.
                    bool intoDock = cloudLinkRequest.Target == AiAssistantCloudLinkTarget.AssistantDock;

                    // DockFirstWindowPercent is logged for every request, but only OpenCloudLink
                    // uses it.
                    SupportUploadLogger.Log($"AIAssistantForm.LoadCloudLinkRequest — {kind} link, target {cloudLinkRequest.Target}, dock first window {cloudLinkRequest.DockFirstWindowPercent}%");

                    if (kind == AiAssistantCloudLinkKind.Collaborate)
                    {
                        // Collaborate links open a top list, alert or multi-strategy window.
                        if (intoDock)
                            LoadCollaborateLinks(link);
                        else
                            OpenCollaborateLinkInNewWindow(link);
                    }
                    else
                    {
                        OpenCloudLink(link, intoDock, cloudLinkRequest.DockFirstWindowPercent);
                    }
                }
                catch (Exception ex)
                {
                    // Errors from classifying or opening the link are logged here and the
                    // assistant stays open.
                    SupportUploadLogger.LogError("AIAssistantForm.LoadCloudLinkRequest — could not load the cloud link", ex);
                }
            });
        }
        
        private void OpenCollaborateLinkInNewWindow(string candidate)
        {
            // Parsed and matched the same way as LoadCollaborateLinks, but the window stays
            // top-level instead of being docked.
            string[] parse = candidate.Split('?');
            IConnectionMaster master = GuiEnvironment.FindConnectionMaster();

            if (parse.Length != 2)
            {
                MessageBox.Show("Unable to read this collaborate link. If you're loading a collaborate link please include the entire URL string.", "Unreadable Collaborate Link");
                return;
            }

            Form form = null;

            if (parse[0].Contains("_TopListResult.html"))
            {
                form = new TopListForm(master, parse[1]);
            }
            else if (parse[0].Contains("View.php"))
            {
                form = new AlertForm(master, parse[1]);
            }
            else if (parse[0].Contains("MultiStrategy.html"))
            {
                MultiStrategy strategy = new MultiStrategy(master);
                strategy.SetConfiguration(parse[1]);
                form = strategy;
            }

            // A page part that matches none of the three names leaves form null.
            if (form == null)
            {
                MessageBox.Show("Unable to read this collaborate link.", "Unreadable Collaborate Link");
                return;
            }

            form.Show();
            // Positioned relative to the assistant after Show has made it a live window.
            GuiEnvironment.SetWindowOpeningPosition(form, this);
        }

        // Opens a normal quote / portfolio / join cloud link through LoadFromCloudRequest, after
        // giving the environment the chance to refuse it.
        private void OpenCloudLink(string rawLink, bool intoDock, int dockFirstWindowPercent)
        {
            // Scrubbed first, so the veto hook and the request both see the same string.
            string link = LoadFromCloud.ScrubCloudLink(rawLink);

            bool okToLoad = true;
            // A handler can set okToLoad to false through the ref to stop the load. With no
            // handler, it stays true.
            GuiEnvironment.BeforeCloudLinkOpened?.Invoke(link, ref okToLoad);
            if (!okToLoad)
                return;

            IConnectionMaster master = GuiEnvironment.FindConnectionMaster();
            // A snapshot of the windows open before the request, so the windows the link opened
            // can be found by difference afterwards.
            HashSet<Form> formsBefore = new HashSet<Form>(Application.OpenForms.Cast<Form>());

            // For a non-dock target no handler is attached, so the link's windows stay wherever
            // the request puts them.
            LoadFromCloudRequest cloudRequest = new LoadFromCloudRequest(master.SendManager, link, this);

            if (intoDock)
            {
                // Once the link has loaded, move the windows it opened into the dock.
                cloudRequest.AfterSuccess += () => MoveNewFormsIntoDock(formsBefore, dockFirstWindowPercent);
            }
        }

        private void MoveNewFormsIntoDock(HashSet<Form> formsBefore, int dockFirstWindowPercent)
        {
            try
            {
                // The link's layout may have opened a main-window style dock window as well as
                // the window itself.  The assistant has only the one dock panel, so in that case
                // everything the link opened is closed rather than docked.
                List<Form> openedForms = Application.OpenForms
                    .Cast<Form>()
                    .Where(f => !formsBefore.Contains(f))
                    .ToList();

                // One dock window in the set makes the whole set unusable, so nothing is docked
                // and everything the link opened is closed.
                if (openedForms.Any(form => form is MainDockForm))
                {
                    SupportUploadLogger.LogError("AIAssistantForm.MoveNewFormsIntoDock — the cloud link's layout contains a dock window, which a Docked link can't use; closing the windows it opened", null);
                    CloseFormsOpenedByLink(openedForms);
                    return;
                }

                // Converts the requested percent into the share that BelowFirst placement passes
                // to the dock.
                double bottomShare = AiAssistantCloudLink.BottomShareFor(dockFirstWindowPercent);

                // index counts only windows actually docked: a skipped or failing window doesn't
                // advance it, because the increment comes after AddFormToDockPanel.
                int index = 0;
                WindowDocumentDock firstDock = null;
                WindowDocumentDock secondDock = null;

                foreach (Form form in openedForms)
                {
                    try
                    {
                        if (ReferenceEquals(form, this) || form.IsDisposed || form is MainDockForm)
                            continue;

                        // Only charts, scanners and so on are windows; anything else the link
                        // opened (a confirmation dialog, say) is left behind.
                        if (!(form is ISaveLayout))
                            continue;

                        // Hidden as a top-level window before AddFormToDockPanel turns it into a
                        // child control and makes it visible again.
                        form.Hide();

                        AiAssistantDockPlacement placement = AiAssistantCloudLink.PlacementForDockedWindow(index);
                        // TabWithSecond anchors on the second docked window and any other
                        // placement on the first. If the anchor is still null, AddFormToDockPanel
                        // falls back to the plain dock panel.
                        WindowDocumentDock anchorDock = placement == AiAssistantDockPlacement.TabWithSecond ? secondDock : firstDock;

                        WindowDocumentDock docked = AddFormToDockPanel(form, form.Text, placement, anchorDock, bottomShare);

                        // Only the first two docked windows are remembered, since they are the
                        // only anchors later placements use.
                        if (index == 0)
                            firstDock = docked;
                        else if (index == 1)
                            secondDock = docked;

                        index++;
                    }
                    catch (Exception ex)
                    {
                        // Caught per window, so one bad window doesn't stop the rest from being
                        // docked.
                        SupportUploadLogger.LogError("AIAssistantForm.MoveNewFormsIntoDock — could not dock a cloud-link window", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                SupportUploadLogger.LogError("AIAssistantForm.MoveNewFormsIntoDock — could not dock the cloud-link windows", ex);
            }
        }

        private void CloseFormsOpenedByLink(List<Form> openedForms)
        {
            // Main dock windows first, then the plain windows.
            foreach (Form form in openedForms.OrderBy(form => form is MainDockForm ? 0 : 1).ToList())
            {
                // The assistant itself and windows already gone are skipped. Each close has its
                // own try, so one failure doesn't leave the rest open.
                if (ReferenceEquals(form, this) || form.IsDisposed)
                    continue;

                try
                {
                    form.Close();
                }
                catch (Exception ex)
                {
                    SupportUploadLogger.LogError("AIAssistantForm.CloseFormsOpenedByLink — could not close a window the link opened", ex);
                }
            }
        }

        // Docks a window into the assistant: in the first pane, below the first window, or in a
        // tab group with the second window, as asked.  Returns the WindowDocumentDock that now
        // holds the window, so a later window can be placed relative to it.
        private WindowDocumentDock AddFormToDockPanel(Form form, string title,
            AiAssistantDockPlacement placement = AiAssistantDockPlacement.FirstPane,
            WindowDocumentDock anchorDock = null, double bottomWindowShare = 0.5)
        {
            // Kept in the closures below so UndockForm can give the window its frame back.
            FormBorderStyle originalBorderStyle = form.FormBorderStyle;

            // A form must stop being top-level before it can be added to another control's
            // Controls, or WinForms refuses the add.
            form.TopLevel = false;
            form.Top = 0;
            form.Left = 0;
            form.FormBorderStyle = FormBorderStyle.None;
            form.Visible = true;

            // A fresh Guid gives each dock window its own identity, even when the same kind of
            // window is docked twice.
            WindowDocumentDock dock = new WindowDocumentDock(form, Guid.NewGuid().ToString())
            {
                Text = title,
            };

            dock.Controls.Add(form);

            // A window that is floated leaves its dock window behind empty.  Close that and undock
            // the window onto the desktop.
            dock.DockStateChanged += (s, e) =>
            {
                if (dock.DockHandler.DockState == DockState.Float)
                {
                    // Deferred with BeginInvoke so the dock panel finishes its own state change
                    // before the dock is closed under it.
                    BeginInvoke((Action)(() =>
                    {
                        // The dock's top-left on screen, so the undocked window reappears where
                        // the floating tile was.
                        Point desktopLocation = dock.PointToScreen(System.Drawing.Point.Empty);
                        UndockForm(dock, form, originalBorderStyle, desktopLocation);
                    }));
                }
                else
                {
                    UpdateSplitterForDockState();
                }
            };

            // An anchor counts only once it sits in a pane; otherwise the window goes to the panel
            // itself.
            bool hasAnchor = anchorDock != null && anchorDock.Pane != null;

            if (placement == AiAssistantDockPlacement.BelowFirst && hasAnchor)
            {
                // This second window takes the bottom share of the first window's pane.
                dock.Show(anchorDock.Pane, DockAlignment.Bottom, bottomWindowShare);
            }
            else if (placement == AiAssistantDockPlacement.TabWithSecond && hasAnchor)
            {
                dock.Show(anchorDock.Pane, anchorDock);
            }
            else
            {
                dock.Show(DockPanel);
            }

            return dock;
        }

        private void UndockForm(WindowDocumentDock dock, Form form, FormBorderStyle originalBorderStyle,
            Point location)
        {
            // The window is detached and ChildForm cleared before the dock closes, so closing the
            // dock doesn't take the window with it.
            dock.Controls.Remove(form);
            dock.ChildForm = null;
            dock.Close();

            // Collapse the split if the assistant's dock panel has no tile left in it.
            UpdateSplitterForDockState();

            // Manual start position keeps Show from placing the window itself. The location is
            // then applied after Show, through BeginInvoke.
            form.StartPosition = FormStartPosition.Manual;
            form.FormBorderStyle = originalBorderStyle;
            form.TopLevel = true;
            form.Show();

            BeginInvoke((Action)(() =>
            {
                form.Location = location;
                form.BringToFront();
            }));
        }

        private void UpdateSplitterForDockState()
        {
            // Counts content that is actually docked; floating, hidden and unknown states don't
            // keep the right pane open.
            var visibleDocuments = DockPanel.Contents
                .Cast<IDockContent>()
                .Where(content =>
                    content.DockHandler.DockState != DockState.Float &&
                    content.DockHandler.DockState != DockState.Hidden &&
                    content.DockHandler.DockState != DockState.Unknown)
                .ToList();
            
            if (visibleDocuments.Any())
                SetSplitToDockedMode();
            else
                SetSplitToFullBrowser();
        }
        
        private void InitializeChromium()
        {
            _webBrowser = BrowserManager.RequestChartChromiumWebBrowser(_webBrowserUrl);
            // On an invalid browser everything below is skipped, so DockPanel and the split
            // container are never created and no user data reaches the page.
            if (_webBrowser.IsNotValidWebBrowser(true, this)) return;
            
            _jsObj = new AIAssistantFormJSInteractionObj(this);
            _webBrowser.Dock = DockStyle.Fill;
            _webBrowser.Padding = Padding.Empty;
            _webBrowser.Margin = Padding.Empty;
            _webBrowser.Name = "WebBrowser";
            
            _webBrowser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
            // Exposed to page script as winformObj. Legacy binding makes it available without the
            // page asking to bind, and the async flag makes its methods return promises to the
            // page.
            _webBrowser.JavascriptObjectRepository.Register("winformObj", _jsObj, true, BindingOptions.DefaultBinder);
            _webBrowser.RequestHandler = new AIAssistantRequestHandler();
            _webBrowser.MenuHandler = new AiAssistantContextMenuHandler();
            // The page is loaded in OnBrowserInitializedChanged, since the browser can't load
            // anything until it is initialized.
            _webBrowser.IsBrowserInitializedChanged += OnBrowserInitializedChanged;
            _webBrowser.LoadingStateChanged += OnLoadingStateChanged;
            _webBrowser.LoadError += OnLoadError;
            _webBrowser.PermissionHandler = new CustomPermissionHandler(_webBrowserUrl);
            
            DockPanel = new DockPanel
            {
                Dock = DockStyle.Fill,
                Theme = new VS2015DarkTheme()
            };
            
            // Set after the theme is assigned, because it changes that theme's palette.
            DockPanel.Theme.ColorPalette.MainWindowActive.Background = Color.Black;
            // DockPanelSuite 3.1.1 has no ShrinkTabs setting.
            DockPanel.ShowDocumentIcon = true;
            
            _splitContainer = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                BackColor = Color.Black
            };

            _splitContainer.Panel1.BackColor = Color.Black;
            _splitContainer.Panel2.BackColor = Color.Black;
            // Zero minimums let either pane shrink to nothing without the split container
            // complaining.
            _splitContainer.Panel1MinSize = 0;
            _splitContainer.Panel2MinSize = 0;
            _splitContainer.Panel1.Controls.Add(_webBrowser);
            _splitContainer.Panel2.Controls.Add(DockPanel);
            DockPanel.BackColor = Color.Black;

            // Adding or removing any docked content re-checks whether the right pane should be
            // shown.
            DockPanel.ContentAdded += (s, e) => UpdateSplitterForDockState();
            DockPanel.ContentRemoved += (s, e) => UpdateSplitterForDockState();
            
            Controls.Add(_splitContainer);
            // The first display starts with the browser full width, since nothing is docked yet.
            Load += (s, e) => SetSplitToFullBrowser();
            // Hands the user and help type to _jsObj right after binding; when the scripts reach
            // the page is up to that object.
            ExecuteScriptWhenPageLoaded();
        }
        
        private void SetSplitToFullBrowser()
        {
            _splitContainer.Panel2Collapsed = true;
        }
        
        private void SetSplitToDockedMode()
        {
            _splitContainer.Panel2Collapsed = false;
            // Resets the browser share to 60% on every call. For example, width 1000 gives 600 px
            // for the browser and the rest for the dock, and any manual drag is lost at the next
            // docking change.
            _splitContainer.SplitterDistance = (int)(_splitContainer.Width * 0.6);
        }
        
        // Logs only when the page finishes loading, since OnLoadingStateChanged fires once per
        // loading-state change and we don't want to flood the log with intermediate states.
        private void OnLoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            if (e.IsLoading)
                return;

            SupportUploadLogger.Log("AIAssistantForm — page loaded (url host " + DescribeUrlHost(_webBrowserUrl) + ")");
        }
        
        private void ExecuteScriptWhenPageLoaded()
        {
            var connectionMaster = GuiEnvironment.FindConnectionMaster();
            // The username and demo flag come from the connection's login manager, not from
            // TIUserSession.
            ILoginManager man = connectionMaster.LoginManager;
            _jsObj.ExecuteInitUser(_userId, man.Username, man.IsDemo);
            // Which example questions appear depends on the help type passed to the constructor or
            // restored from the layout.
            _jsObj.ExecuteExampleQuestions(_aiHelpType);
        }
        
        private void OnBrowserInitializedChanged(object sender, EventArgs e)
        {
            // The event also fires for other initialization changes, so the load only happens once
            // the browser reports valid.
            if (_webBrowser.IsValidWebBrowser())
                _webBrowser.Load(_webBrowserUrl);
        }

        private static string GetBrowserUrl()
        {
            // The setting must not already hold a '?', because a query is appended to it below.
            string url = GuiEnvironment.GlobalSettings.Node("AI_ASSISTANT").Node("CHAT_APPLICATION").Text("https://chat.service.example");
            // Cache-bust with ticks to avoid stale asset loads across app restarts
            return $"{url}?access_token={TIUserSession.TokenNew}&v={DateTime.UtcNow.Ticks}";
        }

        protected override void Dispose(bool disposing)
        {
            // Only designer components are disposed here; the browser, split container and dock
            // panel are child controls, so the base Form disposal takes them down.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AIAssistantForm));
            SuspendLayout();
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1000, 620);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Name = "AIAssistantForm";
            Text = "Holly AI Assistant";
            ResumeLayout(false);
        }
        
        private sealed class AiAssistantContextMenuHandler : IContextMenuHandler
        {
            /// <summary>
            /// A custom command id, used to recognise the dev tools item when it is clicked.
            /// </summary>
            private const CefMenuCommand ShowDevToolsCommand = (CefMenuCommand)26500;

            public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame,
                IContextMenuParams parameters, IMenuModel model)
            {
                // Clearing Chromium's default items leaves an empty model, and Chromium shows no
                // menu at all outside development mode.
                model.Clear();

                if (GuiEnvironment.DevelopmentMode)
                    model.AddItem(ShowDevToolsCommand, "Display Browser Dev Tools");
            }

            public bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame,
                IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
            {
                // False lets Chromium show the menu itself.
                return false;
            }

            public bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame,
                IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
            {
                // Development mode is checked again at click time, not just when the menu was
                // built.
                if (commandId != ShowDevToolsCommand || !GuiEnvironment.DevelopmentMode)
                    return false;

                browser.GetHost().ShowDevTools();
                return true;
            }

            public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
            {
            }
        }

        private sealed class AIAssistantRequestHandler : RequestHandler
        {
            protected override void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser,
                CefTerminationStatus status, int errorCode, string errorMessage)
            {
                SupportUploadLogger.LogError($"AIAssistantForm — page process ended: {status} ({errorCode} {errorMessage})", null);
                // After logging, the base handler still runs, so the default termination handling
                // is kept.
                base.OnRenderProcessTerminated(chromiumWebBrowser, browser, status, errorCode, errorMessage);
            }

            protected override bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser,
                IFrame frame, IRequest request, bool userGesture, bool isRedirect)
            {
                // Returning true cancels navigation in CefSharp, so only navigations with a null
                // or blank URL are stopped and every other one goes through.
                return string.IsNullOrWhiteSpace(request?.Url);
            }
        }
        
        private class LoginRequest
        {
            /// <summary>
            /// JSON names match the login endpoint's field names; the password is sent as it is
            /// held in the session.
            /// </summary>
            [JsonProperty("username")] public string Username { get; set; }
            [JsonProperty("password")] public string Password { get; set; }
        }

        private class LoginResponse
        {
            [JsonProperty("access_token")] public string AccessToken { get; set; }
            [JsonProperty("token_type")] public string TokenType { get; set; }
            /// <summary>
            /// Seconds, as GetJwt passes it to AddSeconds after taking off the 60-second margin.
            /// </summary>
            [JsonProperty("expires_in")] public int ExpiresIn { get; set; }
        }
    }
}
