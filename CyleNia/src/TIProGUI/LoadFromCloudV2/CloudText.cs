using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.LoadFromCloudV2
{
    /// <summary>
    /// The words on the window and what the Import button makes of what is pasted into it.
    /// </summary>
    public static class CloudText
    {
        public const string LoadTitle = "Load from Cloud";
        public const string SelectTitle = "Select from Cloud";

        public const string NothingSelected = "Select a window or layout.";
        public const string ImportHint = "Import window or layout from another user.";

        public const string UnreadableCollaborateLink =
            "Unable to read this collaborate link. If you're loading a collaborate link please" +
            " include the entire URL string.";
        public const string UnreadableCollaborateKind = "Unable to read this collaborate link.";

        /// <summary>The caption before its standing note: the title, or the picker's.</summary>
        public static string BaseTitle(bool selectMode) => selectMode ? SelectTitle : LoadTitle;

        /// <summary>
        /// Load becomes Import while something else is on the line to read. A window built to
        /// be picked from is never Import.
        /// </summary>
        public static string PrimaryText(bool selectMode, bool hasImportText)
            => selectMode ? "Select" : (hasImportText ? "Import" : "Load");

        /// <summary>
        /// What the pasted line is: nothing, a cloud link (it holds "code"), or otherwise a
        /// collaborate link.
        /// </summary>
        public static ImportKind Classify(string pasted)
        {
            string link = (pasted ?? "").Trim();
            if (link.Length == 0)
                return ImportKind.Nothing;
            // Any non-empty line containing "code" anywhere is taken as a cloud link, even if it
            // is not a URL. Everything else non-empty is treated as a collaborate link.
            return link.Contains("code") ? ImportKind.CloudLink : ImportKind.CollaborateLink;
        }

        /// <summary>True for a line the Load from Cloud button also opens the window for.</summary>
        public static bool IsCloudLinkOnClipboard(string clipboard)
        {
            string link = (clipboard ?? "").Trim();
            return link.StartsWith("http://www.cloud-host.example/Cloud.html?code=")
                || link.StartsWith("https://www.cloud-host.example/Cloud.html?code=");
        }

        /// <summary>
        /// Which kind of window a pasted collaborate link opens, by the page named before its
        /// "?". configuration is the link's own content (whatever came after its "?").
        /// </summary>
        public static CollaborateTarget ReadCollaborateLink(
            string link, out string configuration, out string problem)
        {
            configuration = null;
            // The link must contain exactly one "?". Zero or several make it unreadable, so a
            // query holding a second "?" is rejected.
            string[] parts = (link ?? "").Trim().Split('?');
            if (parts.Length != 2)
            {
                problem = UnreadableCollaborateLink;
                return CollaborateTarget.Unreadable;
            }
            // The configuration is set before the page check, so an unrecognised page still
            // returns its query text alongside Unreadable.
            configuration = parts[1];
            // The page checks run in this order and the first match wins. A page name containing
            // two of these markers opens as the earlier one.
            if (parts[0].Contains("_TopListResult.html"))
            {
                problem = null;
                return CollaborateTarget.TopList;
            }
            if (parts[0].Contains("View.php"))
            {
                problem = null;
                return CollaborateTarget.Alert;
            }
            if (parts[0].Contains("MultiStrategy.html"))
            {
                problem = null;
                return CollaborateTarget.MultiStrategy;
            }
            problem = UnreadableCollaborateKind;
            return CollaborateTarget.Unreadable;
        }

        /// <summary>The caption's standing note: while loading, and once a load came back empty.</summary>
        public static string CaptionNote(CloudPhase phase, int itemCount)
        {
            // "No Data" shows only once loading has finished with nothing. While Working or
            // Unloaded the caption says Loading whatever the count.
            if (phase == CloudPhase.Ready && itemCount < 1)
                return " (No Data)";
            if (phase == CloudPhase.Working || phase == CloudPhase.Unloaded)
                return " (Loading)";
            return "";
        }

        public static string SelectedCount(int count) =>
            count.ToString("N0") + (count == 1 ? " item selected" : " items selected");

        public static string DeleteTitle(IList<CloudItem> items) =>
            items.Count == 1 ? "Delete \"" + Shorten(items[0].Title) + "\"?"
                : "Delete " + items.Count.ToString("N0") + " items?";

        public static string DeleteMessage(int count) =>
            (count == 1 ? "It is" : "They are") + " taken out of your cloud for good. "
                + "This cannot be undone.";

        public static string RevokeTitle(IList<CloudItem> items) =>
            items.Count == 1 ? "Revoke sharing of \"" + Shorten(items[0].Title) + "\"?"
                : "Revoke sharing of " + items.Count.ToString("N0") + " items?";

        public static string RevokeMessage(int count) =>
            "The " + (count == 1 ? "link you gave out for it stops" : "links you gave out for them stop")
                + " working. " + (count == 1 ? "It stays" : "They stay") + " in your cloud. "
                + "This cannot be undone.";

        public static string Shorten(string name)
        {
            name = (name ?? "").Trim();
            // Names longer than 48 characters keep 47 and gain an ellipsis, so the result is at
            // most 48 characters. A 60-character name becomes 47 plus "…".
            return name.Length > 48 ? name.Substring(0, 47) + "…" : name;
        }
    }

    /// <summary>
    /// The live world: the talk to the server and the clipboard.
    /// </summary>
    public sealed class CloudWorld : ICloudWorld, ICloudWorldConverts
    {
        private readonly CyleNia.ZenbeLio.Interfaces.ISendManager _sendManager;
        private readonly CyleNia.ZenbeLio.Interfaces.IConnectionMaster _connectionMaster;
        private readonly System.Windows.Threading.Dispatcher _dispatcher;
        private readonly ModernCollaborate.ICollaborateServices _clipboard =
            new ModernCollaborate.CollaborateServices();

        /// <summary>The window the opened window is placed over.</summary>
        public System.Windows.Forms.Form Anchor { get; set; }

        public CloudWorld(
            CyleNia.ZenbeLio.Interfaces.ISendManager sendManager,
            CyleNia.ZenbeLio.Interfaces.IConnectionMaster connectionMaster = null)
        {
            _sendManager = sendManager;
            // Without a passed connection master, one is looked up with an empty name.
            _connectionMaster = connectionMaster ?? GuiEnvironment.FindConnectionMaster("");
            // The dispatcher is captured from the constructing thread, so a CloudWorld must be
            // built on the UI thread for Send callbacks to land there.
            _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// The answer comes back on the connection's own thread; hand it over on the thread
        /// that built this.
        /// </summary>
        public void Send(System.Collections.Generic.Dictionary<string, byte[]> message,
            Action<byte[]> done)
        {
            // The reply runs asynchronously through BeginInvoke, so done runs after Send has
            // returned and never inside it.
            _sendManager.SendMessage(message,
                new CyleNia.ServerConnection.TalkWithServer.Response(
                    (body, clientId) => _dispatcher.BeginInvoke(
                        (System.Delegate)new Action(() => done(body)))),
                false, null, null);
        }

        public void Restore(System.Xml.XmlDocument layout, bool clearPrevious, bool fillScreen)
        {
            Restore(layout, clearPrevious, fillScreen, false);
        }

        /// <summary>
        /// This world always converts layouts to the newer form; the four-argument Restore is
        /// called with asV2 false.
        /// </summary>
        public bool ConvertsAlways => true;

        public void Restore(System.Xml.XmlDocument layout, bool clearPrevious, bool fillScreen,
            bool asV2)
        {
            // Replace the classic Channel Bar pages first; a failure there is logged and the
            // restore goes on.
            try
            {
                // The Channel Bar pages are replaced before Prepare and the layout restore, so
                // those steps see the already rewritten pages.
                foreach (string rule in ChannelBarV2.ChannelV2Windows.ReplaceBarPages(layout.DocumentElement))
                    Log("LayoutV2 - Load from Cloud: " + rule);
            }
            catch (Exception error)
            {
                Log("LayoutV2 - Load from Cloud: the classic Channel Bar page could not be"
                    + " replaced (" + error.GetType().Name + ": " + error.Message + ")");
            }
            CyleNia.TIProGUI.LayoutConversion.LayoutV2Option.Prepare(
                layout.DocumentElement, "Load from Cloud", true, true);
// When the layout holds a dock panel form, the focused dock panel is cleared before restoring, and
// the restore is told so.
bool focused = LayoutManager.Instance().ContainsDockPanelForm(layout.DocumentElement);
            if (focused)
                LayoutManager.Instance().DockPanelFormFocused = null;
            LayoutManager.Instance().Restore(layout.DocumentElement, clearPrevious, fillScreen,
                focused);
        }

        /// <summary>Opens a Top List, an alert, or a MultiStrategy window from a pasted link, as its v2 window when asked.</summary>
        public void OpenCollaborate(CollaborateTarget target, string configuration, bool asV2)
        {
            if (!asV2)
            {
                OpenCollaborate(target, configuration);
                return;
            }
            System.Windows.Forms.Form window;
            switch (target)
            {
                case CollaborateTarget.TopList:
                    window = new TopListV2.TopListWindowV2(_connectionMaster, configuration);
                    break;
                case CollaborateTarget.Alert:
                    window = new AlertV2.AlertWindowV2(_connectionMaster, configuration);
                    break;
                case CollaborateTarget.MultiStrategy:
                    MultiStrategyV2.MsLinkContents contents = MultiStrategyV2.MsLink.Parse(configuration);
                    // A MultiStrategy link with no strategies throws before any window is created,
                    // so nothing half-built is shown.
                    if (contents.Strategies.Count == 0)
                        throw new InvalidOperationException("There were no strategies in that link.");
                    MultiStrategyV2.MultiStrategyWindowV2 multiV2 =
                        new MultiStrategyV2.MultiStrategyWindowV2(_connectionMaster);
                    multiV2.AddCandidates(contents.Strategies);
                    window = multiV2;
                    break;
                default:
                    throw new ArgumentException("There is no window for this link.", "target");
            }
            // The window is shown first and then positioned over Anchor; the classic path below
            // uses the same order.
            window.Show();
            GuiEnvironment.SetWindowOpeningPosition(window, Anchor);
            Log("LayoutV2 - a collaborate link was opened as a v2 window (" + target + ")");
        }

        /// <summary>Opens a Top List, an alert, or a MultiStrategy window from a pasted link.</summary>
        public void OpenCollaborate(CollaborateTarget target, string configuration)
        {
            switch (target)
            {
                case CollaborateTarget.TopList:
                    TopListForm top = new TopListForm(_connectionMaster, configuration);
                    top.Show();
                    GuiEnvironment.SetWindowOpeningPosition(top, Anchor);
                    break;
                case CollaborateTarget.Alert:
                    AlertForm alert = new AlertForm(_connectionMaster, configuration);
                    alert.Show();
                    GuiEnvironment.SetWindowOpeningPosition(alert, Anchor);
                    break;
                case CollaborateTarget.MultiStrategy:
                    MultiStrategy multi = new MultiStrategy(_connectionMaster);
                    multi.SetConfiguration(configuration);
                    multi.Show();
                    GuiEnvironment.SetWindowOpeningPosition(multi, Anchor);
                    break;
                default:
                    throw new ArgumentException("There is no window for this link.", "target");
            }
        }

        public string ClipboardText() => _clipboard.ClipboardText();

        public bool SetClipboardText(string text) => _clipboard.SetClipboardText(text);

        public void Log(string line)
        {
            // Logging must never break a restore or an open, so any logger exception is swallowed.
            try { SupportUploadLogger.Log(line); }
            catch (Exception) { }
        }
    }
}
