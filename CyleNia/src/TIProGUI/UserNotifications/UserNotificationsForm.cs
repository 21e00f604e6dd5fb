/*
 * Shows the server's notifications for the current user in a list, and renders the selected one in
 * an embedded Chromium browser with an Acknowledge button below it while acknowledgement is still
 * owed. The constructor requests the list through the connection's send manager. The reply
 * callback rebuilds the shared static UserNotifications.UserNotificationsQueue and then passes
 * LoadNotifications to the UI thread, which reconciles the list's rows against that queue.
 * Selecting, deleting and acknowledging change the queued UserNotification objects held in item
 * Tags, send the server a message with no reply handler, and push counts to a
 * UserNotificationsControl found on the parent form. The form refuses to close while any queued
 * notification still needs acknowledging.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.UserNotifications;
using CyleNia.XML;

namespace CyleNia.TIProGUI.UserNotifications
{
    public partial class UserNotificationsForm : Form
    {
        /// <summary>
        /// Cleared by the first LoadNotifications that finds rows and no selection, so the jump to
        /// an unacknowledged required notification happens once per form.
        /// </summary>
        private bool _firstTime = true;
        private ChromiumWebBrowser _webBrowser;
        /// <summary>
        /// Set once the browser reports that it is initialized. Closing only stops the browser and
        /// hands it to BrowserManager for disposal when this is true.
        /// </summary>
        private bool _webBrowserIsInitialized;
        private Form _parentForm;
        private UserNotificationsControl _userNotificationsControl;
        /// <summary>
        /// The row that the context menu and the acknowledge actions work on. Any mouse click in
        /// the list sets it, and so does the first automatic selection; AcknowledgeNotification
        /// does nothing while it is null.
        /// </summary>
        private ListViewItem _focusedItem;
        private IConnectionMaster _connectionMaster;
        /// <summary>
        /// Comparer assigned as the list's item sorter; clicking a column header passes that
        /// column's index to it.
        /// </summary>
        private ListViewColumnSorter _lvwColumnSorter;

        /// <summary>
        /// Both arguments are only stored. A null parentForm means no user name is put in the title
        /// and no counts are reported.
        /// </summary>
        public UserNotificationsForm(Form parentForm, IConnectionMaster connectionMaster)
        {
            _parentForm = parentForm;
            _connectionMaster = connectionMaster;

            InitializeComponent();

            _lvwColumnSorter = new ListViewColumnSorter();
            this.lstNotifications.ListViewItemSorter = _lvwColumnSorter;

            // Column 1 is the Created column, so the starting order is by that column, descending.
            _lvwColumnSorter.SortColumn = 1;
            _lvwColumnSorter.Order = System.Windows.Forms.SortOrder.Descending;

            SelectTheFont();

            InitializeChromium();

            // If no valid browser was obtained, Panel1 stays empty.
            if (_webBrowser.IsValidWebBrowser())
                this.splitContainer2.Panel1.Controls.Add(_webBrowser);

            // Collpase the Panel2 until there a Notification that needs
            // to be Acknowledged.
            this.splitContainer2.Panel2Collapsed = true;
            // Must run before the title is set and before any counts are pushed. When no control
            // is found, the title keeps its designer text and counts are never reported.
            FindUserNotificationsControl();
            if (_userNotificationsControl != null)
            {
                if (_userNotificationsControl.UserName != null &&
                _userNotificationsControl.UserName.Length > 0)
                    this.Text = "User Notifications - UserName: " + _userNotificationsControl.UserName;
            }
            // The reply is handed over with BeginInvoke, which needs the window handle: a quick
            // reply can come before the window is shown.
            if (!IsHandleCreated) CreateHandle();
            // Only sends the request; the list fills later, when the reply arrives.
            GetNotifications();
        }

        /// <summary>
        /// Each call replaces the whole shared queue once the reply arrives.
        /// </summary>
        public void RefreshNotifications()
        {
            GetNotifications();
        }

        /// <summary>
        /// Looks only one level down: the parent form's direct TableLayoutPanel children, then
        /// their direct children. The break leaves only the inner loop, so if several panels hold
        /// such a control, the last one found is kept.
        /// </summary>
        private void FindUserNotificationsControl()
        {
            if (_parentForm != null)
            {
                foreach (Control control in _parentForm.Controls)
                {
                    if (control is TableLayoutPanel)
                    {
                        foreach (Control innerControl in control.Controls)
                        {
                            if (innerControl is UserNotificationsControl)
                            {
                                _userNotificationsControl = innerControl as UserNotificationsControl;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any exception is swallowed, which leaves _webBrowser null if the request itself threw;
        /// the constructor's validity check then decides whether a browser is shown.
        /// </summary>
        private void InitializeChromium()
        {
            try
            {
                _webBrowser = BrowserManager.RequestChromiumWebBrowser("about:blank");

                // An invalid browser gets no handlers, so OnIsBrowserInitializedChanged never
                // fires for it and the initialized flag stays false.
                if (_webBrowser.IsNotValidWebBrowser())
                    return;

                _webBrowser.Dock = DockStyle.Fill;

                _webBrowser.RequestHandler = new WelcomeScreen.BrowserRequestHandler();
                _webBrowser.KeyboardHandler = new WelcomeScreen.MyKeyboardHandler();
                _webBrowser.IsBrowserInitializedChanged += OnIsBrowserInitializedChanged;
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// The request is asynchronous: NotificationsResponse handles the reply, so the list is not
        /// filled when this returns.
        /// </summary>
        private void GetNotifications()
        {
            _connectionMaster.SendManager.SendMessage(TalkWithServer.CreateMessage(
                "command", "notification_command",
                "subcommand", "get_notifications"), NotificationsResponse, false, null);
        }

        /// <summary>
        /// An unparsable body is dropped without touching the queue or the list. The queue is
        /// rebuilt here, and only the list update goes to the UI thread through BeginInvoke.
        /// </summary>
        private void NotificationsResponse(byte[] body, object unUsed)
        {
            var xmlDoc = XmlHelper.Get(body);
            if (xmlDoc == null)
                return;

            var notifications = XmlHelper.Node(xmlDoc, 0);

            ParseNotifications(notifications);

            this.BeginInvoke((MethodInvoker)LoadNotifications);
        }

        /// <summary>
        /// The server sends a flat set of numbered properties rather than child elements. With
        /// COUNT=2 the loop reads STATUS1, ID1 and so on, then STATUS2, ID2 and so on. A missing
        /// COUNT gives 0, which leaves the queue empty, so the next LoadNotifications removes every
        /// listed row.
        /// </summary>
        private void ParseNotifications(System.Xml.XmlNode notifications)
        {
            UserNotifications.UserNotificationsQueue.Clear();
            var count = XmlHelper.Property(notifications, "COUNT", 0);
            for (int notificationKey = 1; notificationKey <= count; notificationKey++)
            {
                AddNotificationToQueue(notifications, notificationKey);
            }
        }

        /// <summary>
        /// A status or type string that does not parse leaves that enum at its zero value instead
        /// of failing. Missing CREATED or ACKNOWLEDGED_DATE values default to 0 before conversion,
        /// and a missing REQUIRES_ACKNOWLEDGEMENT counts as false.
        /// </summary>
        private void AddNotificationToQueue(System.Xml.XmlNode notifications, int notificationNumber)
        {
            string notificationNumberString = notificationNumber.ToString();
            UserNotificationStatus status;
            Enum.TryParse<UserNotificationStatus>(XmlHelper.Property(notifications, "STATUS" + notificationNumberString, ""), out status);
           
            UserNotificationType type;
            Enum.TryParse<UserNotificationType>(XmlHelper.Property(notifications, "MSG_TYPE" + notificationNumberString, ""), out type);

            // Notifications with status deleted are skipped, so they never reach the queue or the
            // list.
            if (status != UserNotificationStatus.deleted)
            {
                UserNotifications.AddUserNotification(
                        XmlHelper.Property(notifications, "ID" + notificationNumberString, ""),
                        ServerFormats.FromTimeT(XmlHelper.Property(notifications, "CREATED" + notificationNumberString, 0)),
                        XmlHelper.Property(notifications, "SUBJECT" + notificationNumberString, ""),
                        status,
                        type,
                        XmlHelper.Property(notifications, "MSG_TEXT" + notificationNumberString, ""),
                        XmlHelper.Property(notifications, "URL" + notificationNumberString, ""),
                        XmlHelper.Property(notifications, "REQUIRES_ACKNOWLEDGEMENT" + notificationNumberString, false),
                        ServerFormats.FromTimeT(XmlHelper.Property(notifications, "ACKNOWLEDGED_DATE" + notificationNumberString, 0)));
            }
        }

        /// <summary>
        /// No reply handler is passed, so the server's answer is ignored; the caller updates the
        /// queue and the list itself.
        /// </summary>
        private void DeleteNotification(string id)
        {
            _connectionMaster.SendManager.SendMessage(TalkWithServer.CreateMessage(
                  "command", "notification_command",
                  "subcommand", "mark_notification_deleted", "id", id),
                  null, false, null);
        }

        /// <summary>
        /// Sent only the first time an unread notification is selected; the server's answer is
        /// ignored.
        /// </summary>
        private void NotificationRead(string id)
        {
            _connectionMaster.SendManager.SendMessage(TalkWithServer.CreateMessage(
                "command", "notification_command",
                "subcommand", "mark_notification_read", "id", id),
                null, false, null);
        }

        /// <summary>
        /// The local state has already been changed by AcknowledgeNotification; no reply is
        /// awaited.
        /// </summary>
        private void NotificationAcknowledged(string id)
        {
            _connectionMaster.SendManager.SendMessage(TalkWithServer.CreateMessage(
                "command", "notification_command",
                "subcommand", "mark_notification_acknowledged", "id", id),
                null, false, null);
        }

        /// <summary>
        /// Runs on the UI thread after each reply. It first reconciles the existing rows with the
        /// queue, then adds rows only for queued IDs not yet listed, then fixes column widths and
        /// the selection.
        /// </summary>
        private void LoadNotifications()
        {
            tableLayoutPanel1.SuspendLayout();
            // Only tells whether anything was selected before the reconcile; the index itself is
            // not restored.
            var selectedIndex = -1;
            if (lstNotifications.SelectedIndices.Count > 0)
                selectedIndex = lstNotifications.SelectedIndices[0];

            // ToList copies the rows, so removing from lstNotifications inside the loop does not
            // disturb the enumeration.
            foreach (var listItem in lstNotifications.Items.Cast<ListViewItem>().ToList())
            {
                var listed = listItem.Tag as UserNotification;
                if (listed == null)
                    continue;
                var queued = UserNotifications.UserNotificationsQueue.FirstOrDefault(n => n.ID == listed.ID);
                if (queued != null)
                    listItem.Tag = queued;
                else
                    lstNotifications.Items.Remove(listItem);
            }

            var currentNotifications = lstNotifications.Items.Cast<ListViewItem>().ToList()
                .Where(item => item.Tag is UserNotification)
                .Select(item => item.Tag as UserNotification).ToList();

            // Only notifications whose ID is not already in the list are added; existing items
            // have their Tags pointed at the instances in the rebuilt queue, and items the queue
            // no longer holds are removed, so edits to an item's Tag are seen by queue-based counts.
            var notificationsToAdd = UserNotifications.UserNotificationsQueue.
                Where(notification => !currentNotifications.Any(current => current.ID == notification.ID))
                .ToList();

            foreach (var notification in notificationsToAdd)
            {
                var item = new ListViewItem(notification.Subject);
                item.Tag = notification;
                item.Font = GuiEnvironment.FontSettings;
                // Bold marks a row that still needs attention: unread, or required and not yet
                // acknowledged. Only new rows are styled here; existing rows keep the font they
                // were given earlier.
                if (!notification.Read ||
                    notification.RequiresAcknowledgement && !notification.AcknowledgedDate.HasValue)
                {
                    item.Font = new Font(item.Font, FontStyle.Bold);
                } 
                
                var created = new ListViewItem.ListViewSubItem();
                // A missing creation time shows as an empty cell.
                created.Text = notification.Created.HasValue ? notification.Created.Value.ToString("MM/dd/yyyy hh:mm tt") : "";
                item.SubItems.Add(created);
                var type = new ListViewItem.ListViewSubItem();
                type.Text = ToTitleCase(notification.Type.ToString());
                item.SubItems.Add(type);
                var required = new ListViewItem.ListViewSubItem();
                required.Text = notification.RequiresAcknowledgement.ToString();
                item.SubItems.Add(required);
                lstNotifications.Items.Add(item);
            }

            // Widths change only when rows were added. None leaves Subject and Created as they
            // are, while Type and Required are fitted to their headers.
            if (notificationsToAdd.Count > 0)
            {
                this.lstNotifications.AutoResizeColumn(0, ColumnHeaderAutoResizeStyle.None);
                this.lstNotifications.AutoResizeColumn(1, ColumnHeaderAutoResizeStyle.None);
                this.lstNotifications.AutoResizeColumn(2, ColumnHeaderAutoResizeStyle.HeaderSize);
                this.lstNotifications.AutoResizeColumn(3, ColumnHeaderAutoResizeStyle.HeaderSize);

            }

            // On the first load with rows and no selection, this selects the first listed row that
            // still needs acknowledgement, or else row 0, and sets _focusedItem so the Acknowledge
            // button works without a click. Later loads that find nothing selected select row 0.
            // Adding to SelectedIndices raises SelectedIndexChanged, which shows that notification
            // and marks it read. The casts hold because this method adds every row with a
            // UserNotification Tag.
            if (_firstTime && selectedIndex == -1 && lstNotifications.Items.Count > 0)
            {
                _firstTime = false;
                var requiresAck = lstNotifications.Items.OfType<ListViewItem>().FirstOrDefault(notification => ((UserNotification) notification.Tag).RequiresAcknowledgement && !((UserNotification) notification.Tag).AcknowledgedDate.HasValue);
                lstNotifications.SelectedIndices.Add(requiresAck != null ? lstNotifications.Items.IndexOf(requiresAck) : 0);
                _focusedItem = lstNotifications.SelectedItems[0];
            }
            else if (selectedIndex == -1 && lstNotifications.Items.Count > 0)
            {
                lstNotifications.SelectedIndices.Add(0);
            }

            tableLayoutPanel1.ResumeLayout();
        }

        /// <summary>
        /// Counts the shared queue, not the list, so any queued notification that is required and
        /// has no AcknowledgedDate cancels the close. Otherwise the browser is hidden, stopped,
        /// unhooked and removed from Panel1 before BrowserManager disposes it, and any exception on
        /// that path is swallowed.
        /// </summary>
        private void UserNotificationsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (UserNotifications.UserNotificationsQueue.Count(x => x.RequiresAcknowledgement && !x.AcknowledgedDate.HasValue) > 0)
            {
                MessageBox.Show("You must Acknowledge all Required notifications.", "CyleNia Pro");
                e.Cancel = true;
            }
            else
            {
                if (_webBrowser.IsValidWebBrowser() && _webBrowserIsInitialized)
                {
                    try
                    {
                        Hide();

                        _webBrowser.Stop();

                        SuspendLayout();

                        _webBrowser.IsBrowserInitializedChanged -= OnIsBrowserInitializedChanged;

                        if (this.splitContainer2.Panel1.Controls.Contains(_webBrowser))
                            this.splitContainer2.Panel1.Controls.Remove(_webBrowser);

                        ResumeLayout(false);

                        BrowserManager.RequestBrowserDisposal(_webBrowser);
                    }
                    catch (Exception ex)
                    {
                        ex.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// The flag is set and never cleared, and only if the browser is still valid when the event
        /// fires.
        /// </summary>
        private void OnIsBrowserInitializedChanged(object sender, EventArgs e)
        {
            if (_webBrowser.IsValidWebBrowser())
            {
                _webBrowserIsInitialized = true;
            }
        }

        private void lstNotifications_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lstNotifications.SelectedItems.Count > 0 && 
                lstNotifications.SelectedItems[0] != null)
            {
                var notification = lstNotifications.SelectedItems[0].Tag as UserNotification;
                if (notification != null)
                {
                    // A URL takes priority over inline HTML. A notification with neither leaves
                    // the browser showing the page it had before.
                    if (!string.IsNullOrEmpty(notification.URL))
                        _webBrowser?.Load(notification.URL);
                    else if (!string.IsNullOrEmpty(notification.Message))
                        _webBrowser?.LoadHtml(notification.Message);

                    // Read is set locally before the server is told, so the counts below already
                    // include this notification. The row stays bold while the notification is
                    // required and unacknowledged.
                    if (!notification.Read)
                    {
                        notification.Read = true;
                        if (!notification.RequiresAcknowledgement ||
                            (notification.RequiresAcknowledgement && notification.AcknowledgedDate.HasValue))
                        {
                            lstNotifications.SelectedItems[0].Font = new Font(lstNotifications.SelectedItems[0].Font, FontStyle.Regular);
                        }

                        if (_userNotificationsControl != null)
                        {
                            // repliedCount holds the number of read notifications; the three
                            // counts go to the parent form's control in this order.
                            var repliedCount = UserNotifications.UserNotificationsQueue.Count(x => x.Read);
                            var unReadCount = UserNotifications.UserNotificationsQueue.Count(x => !x.Read);
                            var requiredUnAcknowledgedCount = UserNotifications.UserNotificationsQueue.Count(x => x.RequiresAcknowledgement && !x.AcknowledgedDate.HasValue);
                            _userNotificationsControl.DisplayNotificationCount(repliedCount, unReadCount, requiredUnAcknowledgedCount);
                        }
                        NotificationRead(notification.ID);
                    }

                    // The Acknowledge panel follows the selected notification: it is shown only
                    // while that notification is required and unacknowledged.
                    if (notification.RequiresAcknowledgement && !notification.AcknowledgedDate.HasValue)
                    {
                        // Display Panel2 and the Acknowledgement button
                        this.splitContainer2.Panel2Collapsed = false;
                    }
                    else
                    {
                        // Collpase the Panel2
                        this.splitContainer2.Panel2Collapsed = true;
                    }
                }
            }
        }

        /// <summary>
        /// The context menu opens only on a right click inside the focused row's bounds, and its
        /// Acknowledge entry is shown only for required, unacknowledged notifications. Any click,
        /// left or right, replaces _focusedItem.
        /// </summary>
        private void lstNotifications_MouseClick(object sender, MouseEventArgs e)
        {
            _focusedItem = lstNotifications.FocusedItem;
            if (e.Button == MouseButtons.Right && _focusedItem != null)
            {
                // Check if the point is in the bounds of the Selected item.
                if (_focusedItem.Bounds.Contains(e.Location))
                {
                    if (((UserNotification)_focusedItem.Tag).RequiresAcknowledgement && !((UserNotification)_focusedItem.Tag).AcknowledgedDate.HasValue)
                    {
                        acknowledgeToolStripMenuItem.Visible = true;
                    }
                    else
                    {
                        acknowledgeToolStripMenuItem.Visible = false;
                    }
                    contextMenuStrip1.Show(Cursor.Position);
                }
            }
        }

        /// <summary>
        /// Acts on the last clicked row. The server is told, the notification is dropped from the
        /// queue and the list, counts are pushed, and the preview is blanked. The list is then
        /// requested again, so the next reply rebuilds the queue from the server.
        /// </summary>
        private void deleteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Check if we have the right ListViewItem.
            if (_focusedItem != null)
            {
                DeleteNotification(((UserNotification) _focusedItem.Tag).ID);
                UserNotifications.UserNotificationsQueue.Remove((UserNotification) _focusedItem.Tag);
                lstNotifications.Items.Remove(_focusedItem);

                if (_userNotificationsControl != null)
                {
                    var repliedCount = UserNotifications.UserNotificationsQueue.Count(x => x.Read);
                    var unReadCount = UserNotifications.UserNotificationsQueue.Count(x => !x.Read);
                    var requiredUnAcknowledgedCount = UserNotifications.UserNotificationsQueue.Count(x => x.RequiresAcknowledgement && !x.AcknowledgedDate.HasValue);
                    _userNotificationsControl.DisplayNotificationCount(repliedCount, unReadCount, requiredUnAcknowledgedCount);
                }
                _webBrowser?.Load("about:blank");
                RefreshNotifications();
            }
        }

        private void acknowledgeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AcknowledgeNotification();
        }

        /// <summary>
        /// Uppercases only the first character and leaves the rest as it is: "abc" becomes "Abc",
        /// and an empty string comes back empty.
        /// </summary>
        private string ToTitleCase(string s)
        {
            var titleCase = s.ToString();
            if(titleCase.Length > 0)
            {
                titleCase = titleCase.Substring(0, 1).ToUpper() + titleCase.Substring(1);
            }
            return titleCase;           
        }

        private void btnAcknowledgeNotification_Click(object sender, EventArgs e)
        {
            AcknowledgeNotification();
        }

        /// <summary>
        /// Called by both the button and the context menu. It sets AcknowledgedDate locally,
        /// unbolds the row and hides the panel before the server is told.
        /// </summary>
        private void AcknowledgeNotification()
        {
            if (_focusedItem != null && lstNotifications.SelectedItems.Count > 0)
            {
                // The acknowledged item is the current selection, not the right-clicked one. The
                // list is single-select, so nothing is done if nothing is selected.
                _focusedItem = lstNotifications.SelectedItems[0];
                ((UserNotification)_focusedItem.Tag).AcknowledgedDate = DateTime.Now;
                _focusedItem.Font = new Font(_focusedItem.Font, FontStyle.Regular);
                splitContainer2.Panel2Collapsed = true;
                NotificationAcknowledged(((UserNotification)_focusedItem.Tag).ID);
            }
        }

        /// <summary>
        /// Applied before any rows exist; LoadNotifications also sets each new row's font from the
        /// same settings.
        /// </summary>
        private void SelectTheFont()
        {
            this.Font = GuiEnvironment.FontSettings;
            this.lstNotifications.Font = GuiEnvironment.FontSettings;
            this.contextMenuStrip1.Font = GuiEnvironment.FontSettings;
        }

        /// <summary>
        /// This handler only passes the clicked column's index to the sorter.
        /// </summary>
        private void lstNotifications_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            this._lvwColumnSorter.Sort(this.lstNotifications, e.Column);
        }

        /// <summary>
        /// Table column 0 autosizes, so setting the list's width to the sum of the column widths
        /// plus 10 pixels widens or narrows the left pane.
        /// </summary>
        private void lstNotifications_ColumnWidthChanged(object sender, ColumnWidthChangedEventArgs e)
        {
            lstNotifications.Width = this.columnHeader1.Width +
                this.columnHeader2.Width +
                this.columnHeader3.Width +
                this.columnHeader4.Width + 10;

            // Centers the button in Panel2: with a panel 588 wide and a button 94 wide, Left =
            // (588 - 94) / 2 = 247.
            this.btnAcknowledgeNotification.Left =
                (this.splitContainer2.Panel2.ClientSize.Width - this.btnAcknowledgeNotification.Width) / 2;
            this.btnAcknowledgeNotification.Top =
                (this.splitContainer2.Panel2.ClientSize.Height - this.btnAcknowledgeNotification.Height) / 2;
        }
    }
}
