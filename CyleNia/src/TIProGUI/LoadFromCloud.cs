/*
 * Shows the user's items stored on the server, lets them filter, search, sort, load, delete, share
 * or revoke them, and imports items from pasted links. The constructor sends "cloud_list".
 * RequestListResponse fills listView1 and the _tempCurrentList copy, which the search box and the
 * file-type combo work from. Load sends "cloud_load" or "cloud_import", and the reply is restored
 * through LayoutManager or kept in ItemDefinition. Links without "code" open a top list, alert or
 * multi-strategy window directly. Every server callback first checks _aborted, which is set when
 * the form closes, and resends its request when the reply body is null. _ignoreChanges keeps the
 * list selection and the import box from clearing each other in a loop. In select mode, Load only
 * records the entered link for SelectedCloudLink.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.XML;
using System.Drawing;
using CyleNia.ZenbeLio.Interfaces;
using System.Text;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI
{
    public partial class LoadFromCloud : Form
    {
        /// <summary>
        /// The order of steps matters. _sendManager must be set before RequestList uses it. Setting
        /// cboFileType.SelectedIndex fires cboFileType_SelectedIndexChanged while _inConstructor is
        /// still true, so that handler only resets the filter to empty and sends no second request.
        /// The handle is created before the request goes out, so a reply that arrives before the
        /// dialog is shown can be marshalled to the form.
        /// </summary>
        public LoadFromCloud(ISendManager sendManager, bool selectFromCloud = false, bool dockPanelMode = false)
        {
            _sendManager = sendManager;
            _connectionMaster = GuiEnvironment.FindConnectionMaster("");
            InitializeComponent();

            _dockPanelMode = dockPanelMode;

            cboFileType.SelectedIndex = 0;

            WindowIconCache.SetIcon(this, false);

            _baseWindowName = this.Text;
            this.Text = _baseWindowName + " (Loading)";
            DescribeSelectedItems();

            if (!IsHandleCreated)
                CreateHandle();

            RequestList();
            _inConstructor = false;

            listView1.View = View.Details;
            detailsToolStripMenuItem.Checked = true;
            longDescriptionTextBox.ScrollBars = ScrollBars.Vertical;

            Font = GuiEnvironment.FontSettings;

            CheckClipboardForCloudLink();

            _selectFromCloud = selectFromCloud;
            if (_selectFromCloud)
            {
                // Only _baseWindowName changes here. The title keeps the old name plus "
                // (Loading)" until RequestListResponse or a load resets Text.
                _baseWindowName = "Select from Cloud";
                loadButton.Text = "Select";
                loadButton.DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// Pre-fills the import box when the clipboard text starts with the cloud share page URL,
        /// with either the http or the https scheme. Setting the text raises
        /// importFileTextBox_TextChanged, which clears any list selection.
        /// </summary>
        private void CheckClipboardForCloudLink()
        {
            string clipString = Clipboard.GetText().Trim();
            if (clipString.StartsWith("http://www.layoutshare.example/Cloud.html?code=") || clipString.StartsWith("https://www.layoutshare.example/Cloud.html?code="))
            {
                //found a match
                importFileTextBox.Text = clipString;
            }
        }

        /// <summary>
        /// The reply goes to the two-argument RequestListResponse with no client state.
        /// </summary>
        private void RequestList()
        {
            _sendManager.SendMessage(TalkWithServer.CreateMessage("command", "cloud_list"), RequestListResponse, false, null);
        }

        /// <summary>
        /// Sizes each column to its content first, then widens any column that is narrower than its
        /// header text plus 5 pixels. For example, a header measuring 70 px over a 40 px column
        /// ends at 75 px.
        /// </summary>
        public static void AutoResizeColumns(ListView lv)
        {
            lv.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
            ListView.ColumnHeaderCollection headers = lv.Columns;
            for (int i = 0; i < headers.Count; i++)
            {
                int newWidth = TextRenderer.MeasureText(headers[i].Text, lv.Font).Width + 5;
                if (newWidth > headers[i].Width)
                    headers[i].Width = newWidth;
            }
        }

        /// <summary>
        /// Server callback. A null body is treated as a failed request and the list is requested
        /// again. Only _aborted stops this loop. A real reply is handed to the one-argument
        /// overload through MiscHelper.BeginInvokeIfRequired.
        /// </summary>
        private void RequestListResponse(byte[] body, object unused)
        {
            if (_aborted)
                return;
            if (body == null)
            {
                RequestList();
                return;
            }
            MiscHelper.BeginInvokeIfRequired(this,
                delegate()
                {
                    RequestListResponse(body);
                });
        }

        /// <summary>
        /// Runs on the UI thread. This clears listView1 and then adds the rows of this reply.
        /// cboFileType_SelectedIndexChanged also clears it before calling RequestList.
        /// </summary>
        private void RequestListResponse(byte[] body)
        {
            // _aborted is checked again because the form may have closed while the call was
            // queued.
            if (_aborted)
                return;
            listView1.Items.Clear();
            _tempCurrentList.Clear();
            // Each XmlElement under the ROWS node of the reply's first child becomes one
            // CloudLayoutItem, kept as the ListViewItem's Tag.
            foreach (XmlElement row in XmlHelper.Enum(XmlHelper.Node(
                    XmlHelper.Node(XmlHelper.Get(body), 0),
                    "ROWS")))
            {
                CloudLayoutItem item = new CloudLayoutItem(row);
                ListViewItem lvi = new ListViewItem();
                lvi.Text = item.ShortDescription;
                lvi.SubItems.Add(item.Creation);
                lvi.SubItems.Add(item.FileType);
                lvi.SubItems.Add(item.WindowCount);
                // The icon is registered even for rows the file-type filter drops.
                lvi.ImageIndex = GetIconId(item.Icon);
                lvi.Tag = item;

                // load the list-view with data filtered by seek type 
                if (item.FileType == _fileSeekComboBox  || _fileSeekComboBox == "")
                {
                    listView1.Items.Add(lvi);
                    _tempCurrentList.Add(lvi);
                }

            }

            // Runs only on the first reply: it sorts by the Time column (index 1) in descending
            // order and shows its arrow. _tempCurrentList is then rebuilt from listView1.Items so
            // later searches keep this sorted order.
            if (_windowFirstLoaded)
            {
                _tempCurrentList.Clear();
                doInitialSort(1, SortOrder.Descending, "d");
                listView1.ShowHeaderIcon(listView1, 1, SortOrder.Descending);

                // listView1_ColumnClick and findActiveColumnAndSort both read a Tag of "Ascending"
                // as a request to sort in descending order.
                listView1.Columns[1].Tag = "Ascending";
                _windowFirstLoaded = false;

                //create copy of list-view items for search and data retrieving support
                foreach (ListViewItem lst in listView1.Items)
                {
                    _tempCurrentList.Add(lst);
                }
            } 

            // The title shows " (No Data)" when no row passed the filter. Columns are only
            // auto-sized when there are rows to measure.
            if (listView1.Items.Count < 1)
                this.Text = _baseWindowName + " (No Data)";
            else
            {
                this.Text = _baseWindowName;
                AutoResizeColumns(listView1);
            }
            DescribeSelectedItems();

            // A reload started by the file-type combo reapplies the current search text and the
            // active column sort to the new rows.
            if (_comboBoxInAction)
            {
                _comboBoxInAction = false;
                searchIt(_tempCurrentList);
                findActiveColumnAndSort();
            }
        }


        /// <summary>
        /// Maps an icon name to one index that is valid in both image lists. The same index works
        /// for the small 16x16 and large 32x32 lists because both receive one bitmap per new name.
        /// For example, with 3 images in each list, a new name is stored as index 3. Repeat names
        /// come from _iconDictionary.
        /// </summary>
        private int GetIconId(string iconName)
        {
            if (_iconDictionary.ContainsKey(iconName))
                return _iconDictionary[iconName];
            var wind =
                new WindowIconCache(iconName);
            Icon icon = wind.Icon;
            try
            {
                using (Icon smallIcon = new Icon(icon, smallImageList.ImageSize))
                    smallImageList.Images.Add(smallIcon.ToBitmap());
                using (Icon largeIcon = new Icon(icon, largeImageList.ImageSize))
                    largeImageList.Images.Add(largeIcon.ToBitmap());
            }
            catch (Exception)
            {
                // If the large image fails after the small one was added, the extra small image is
                // removed so both lists keep equal counts.
                while (smallImageList.Images.Count > largeImageList.Images.Count)
                    smallImageList.Images.RemoveAt(largeImageList.Images.Count);
            }
            _iconDictionary.Add(iconName, smallImageList.Images.Count - 1);
            return smallImageList.Images.Count - 1;
        }


        #region View constext menu

        /// <summary>
        /// Each of the five view handlers sets listView1.View and checks only its own menu item, so
        /// the context menu behaves like a radio group.
        /// </summary>
        private void largeIconToolStripMenuItem_Click(object sender, EventArgs e)
        {
            listView1.View = View.LargeIcon;
            largeIconToolStripMenuItem.Checked = true;
            smallIconToolStripMenuItem.Checked =
            listToolStripMenuItem.Checked =
            tileToolStripMenuItem.Checked =
            detailsToolStripMenuItem.Checked = 
            false;
        }

        private void detailsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            listView1.View = View.Details;
            detailsToolStripMenuItem.Checked = true;
            largeIconToolStripMenuItem.Checked =
            smallIconToolStripMenuItem.Checked =
            listToolStripMenuItem.Checked =
            tileToolStripMenuItem.Checked =
            false;
        }

        private void smallIconToolStripMenuItem_Click(object sender, EventArgs e)
        {
            listView1.View = View.SmallIcon;
            smallIconToolStripMenuItem.Checked = true;
            largeIconToolStripMenuItem.Checked =
            listToolStripMenuItem.Checked =
            tileToolStripMenuItem.Checked =
            detailsToolStripMenuItem.Checked = 
            false;
        }

        private void listToolStripMenuItem_Click(object sender, EventArgs e)
        {
            listView1.View = View.List;
            listToolStripMenuItem.Checked = true;
            largeIconToolStripMenuItem.Checked =
            smallIconToolStripMenuItem.Checked =
            tileToolStripMenuItem.Checked =
            detailsToolStripMenuItem.Checked =
            false;
        }

        private void tileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            listView1.View = View.Tile;
            tileToolStripMenuItem.Checked = true;
            largeIconToolStripMenuItem.Checked =
            smallIconToolStripMenuItem.Checked =
            listToolStripMenuItem.Checked =
            detailsToolStripMenuItem.Checked =
            false;
        }
        #endregion

        /// <summary>
        /// Activating an item, for example by double-clicking it, does the same as pressing Load.
        /// </summary>
        private void listView1_ItemActivate(object sender, EventArgs e)
        {
            loadButton.PerformClick();
        }

        /// <summary>
        /// A list selection and import text are alternatives. Selecting an item clears the import
        /// box, and _ignoreChanges stops importFileTextBox_TextChanged from clearing the selection
        /// in return.
        /// </summary>
        private void listView1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_ignoreChanges)
                return;
            if ( listView1.SelectedItems.Count > 0)
            {
                _ignoreChanges = true;
                importFileTextBox.Clear();
                _ignoreChanges = false;
            }
            DescribeSelectedItems();
        }

        /// <summary>
        /// Recomputes the description text and the enabled state of the buttons from the current
        /// selection and import text. While _loadInProgress is true, the list, the import box and
        /// all four action buttons are locked.
        /// </summary>
        private void DescribeSelectedItems()
        {
            if(_loadInProgress)
            {
                listView1.Enabled = false;
                importFileTextBox.ReadOnly = true;
                loadButton.Enabled = false;
                deleteButton.Enabled = false;
                shareButton.Enabled = false;
                revokeShartingButton.Enabled = false;
                return;
            }
            int selectedCount = listView1.SelectedItems.Count;
            // Import text takes priority over the selection. Exactly one selected item shows its
            // LongDescription. Anything else shows a prompt.
            if (importFileTextBox.Text != "")
                longDescriptionTextBox.Text = "Import window or layout from another user.";
            else if (selectedCount == 1)
                longDescriptionTextBox.Text = (listView1.SelectedItems[0].Tag as CloudLayoutItem).LongDescription;
            else
                longDescriptionTextBox.Text = "Select a window or layout.";
            // Select mode only picks a link, so Delete, Share and Revoke stay disabled.
            if (_selectFromCloud)
            {
                loadButton.Enabled = selectedCount == 1 || importFileTextBox.Text != "";
                deleteButton.Enabled = false;
                shareButton.Enabled = false;
                revokeShartingButton.Enabled = false;
                // Returns when nothing is selected or the first selected item has no Code, and
                // leaves the import box as it is.
                if (listView1.SelectedItems.Count < 1 || (listView1.SelectedItems[0].Tag as CloudLayoutItem).Code == null) return;
                // REPLACE http with https
                var selectedLink = (listView1.SelectedItems[0].Tag as CloudLayoutItem).Code.Replace("http:", "https:");
                // The selected item's link, switched to https, fills the import box.
                // _ignoreChanges stops that change from clearing the selection.
                _ignoreChanges = true;
                importFileTextBox.Text = selectedLink;
                _ignoreChanges = false;
            }
            else
            {
                // Delete works on any selection. Share needs exactly one item that has a Code.
                // Revoke needs at least one selected item with a Code.
                loadButton.Enabled = selectedCount == 1 || importFileTextBox.Text != "";
                deleteButton.Enabled = selectedCount > 0;
                shareButton.Enabled = selectedCount == 1 && (listView1.SelectedItems[0].Tag as CloudLayoutItem).Code != null;
                bool revokable = false;
                foreach (ListViewItem lvi in listView1.SelectedItems)
                    if ((lvi.Tag as CloudLayoutItem).Code != null)
                    {
                        revokable = true;
                        break;
                    }
                revokeShartingButton.Enabled = revokable;
            }
        }

        /// <summary>
        /// Shows the dialog modally, centred on its parent, and disposes it when it closes.
        /// </summary>
        public static void DoIt(ISendManager sendManager, bool selectFromCloud = false, bool dockPanelMode = false)
        {
            using(LoadFromCloud lfc = new LoadFromCloud(sendManager, selectFromCloud, dockPanelMode))
            {
                lfc.StartPosition = FormStartPosition.CenterParent;
                lfc.ShowDialog();
            }
        }

        /// <summary>
        /// Returns an empty string until Load is pressed in select mode with non-empty import text.
        /// </summary>
        public string SelectedCloudLink()
        {
            return _selectedCloudLink;
        }

        /// <summary>
        /// Typing a link deselects the list items, so Load uses the text instead of a selected
        /// item.
        /// </summary>
        private void importFileTextBox_TextChanged(object sender, EventArgs e)
        {
            if (_ignoreChanges)
                return;
            if (importFileTextBox.Text != "")
            {
                _ignoreChanges = true;
                listView1.SelectedItems.Clear();
                _ignoreChanges = false;
            }
            DescribeSelectedItems();
        }

        /// <summary>
        /// The callbacks read _aborted, which stops their retries and UI updates once the form has
        /// closed.
        /// </summary>
        private void LoadFromCloud_FormClosed(object sender, FormClosedEventArgs e)
        {
            _aborted = true;
        }

        /// <summary>
        /// The items are collected first and removed afterwards, because removing from
        /// listView1.Items while enumerating SelectedItems would change the collection being read.
        /// Rows are removed without waiting for the server. They are also removed from
        /// _tempCurrentList so that a later search does not bring them back.
        /// </summary>
        private void deleteButton_Click(object sender, EventArgs e)
        {
            List<ListViewItem> itemsToDelete = new List<ListViewItem>(listView1.SelectedItems.Count);
            foreach (ListViewItem lvi in listView1.SelectedItems)
            {
                SendDeleteCommand((lvi.Tag as CloudLayoutItem).ID);
                itemsToDelete.Add(lvi);
            }
            foreach (ListViewItem lvi in itemsToDelete)
            {
                listView1.Items.Remove(lvi);
                _tempCurrentList.Remove(lvi);
            }
        }

        private void SendDeleteCommand(string id)
        {
            Dictionary<string, byte[]> kvp = TalkWithServer.CreateMessage("command", "cloud_delete", "id", id);
            // The message dictionary is passed as the callback state so a failed reply can resend
            // the identical message.
            _sendManager.SendMessage(kvp, DeleteCommandResponse, false, kvp);
        }

        /// <summary>
        /// A null response resends the stored delete message. A non-null response is not inspected.
        /// </summary>
        private void DeleteCommandResponse(byte[] response, object originalCommand)
        {
            if (_aborted)
                return;
            if (response == null)
                _sendManager.SendMessage(originalCommand as Dictionary<string, byte[]>, DeleteCommandResponse, false, originalCommand);
        }

        /// <summary>
        /// Works on the first selected item only. Its https link goes to the clipboard, and any
        /// clipboard exception is ignored. The link is then shown in a modal CollaborateForm.
        /// </summary>
        private void shareButton_Click(object sender, EventArgs e)
        {
            if (listView1.SelectedItems.Count < 1)
                return;
            // REPLACE http with https
            string link = (listView1.SelectedItems[0].Tag as CloudLayoutItem).Code;
            if (link == null) return;
            var selectedLink = link.Replace("http:", "https:");
            try
            {
                Clipboard.SetText(selectedLink);
            }catch { }
            CollaborateForm cb = new CollaborateForm() { ConfigString = selectedLink };
            cb.Text = "Load from Cloud";
            cb.SetCloudOptions();
            cb.ShowDialog(this);
            cb.Dispose();
        }

        /// <summary>
        /// For each selected item that has a Code, clears it locally with InvalidateCode and sends
        /// "cloud_revoke". The buttons are then recomputed from the items' Code values.
        /// </summary>
        private void revokeShartingButton_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem lvi in listView1.SelectedItems)
            {
                CloudLayoutItem cli = lvi.Tag as CloudLayoutItem;
                if (cli.Code != null)
                {
                    cli.InvalidateCode();
                    SendRevokeCommand(cli.ID);
                }
            }
            DescribeSelectedItems();
        }


        private void SendRevokeCommand(string id)
        {
            Dictionary<string, byte[]> kvp = TalkWithServer.CreateMessage("command", "cloud_revoke", "id", id);
            // Only the id is kept as state, so a retry builds a fresh message through
            // SendRevokeCommand.
            _sendManager.SendMessage(kvp, RevokeCommandResponse, false, id);
        }

        private void RevokeCommandResponse(byte[] body, object clientId)
        {
            if (_aborted)
                return;
            if (body == null)
                SendRevokeCommand((string)clientId);
        }

        /// <summary>
        /// There are three paths. In select mode, non-empty import text is recorded and the
        /// button's DialogResult closes the dialog. Text containing "code", or blank text, loads
        /// the first selected item by ID or imports the scrubbed link. Any other text is treated as
        /// a collaborate link.
        /// </summary>
        private void loadButton_Click(object sender, EventArgs e)
        {
            if (_selectFromCloud && !string.IsNullOrEmpty(importFileTextBox.Text))
            {
                _selectedCloudLink = importFileTextBox.Text.Trim();
                return;
            }

            // if user entered with no keyword "code" then assume it isn't an embed link and search for possible import strings
            if (importFileTextBox.Text.Contains("code") || importFileTextBox.Text.Trim() == "")
            {
                // Locks the controls before the request goes out, so nothing can be changed while
                // the load is pending.
                this.Text = _baseWindowName + " (Loading)";
                _loadInProgress = true;
                DescribeSelectedItems();

                Dictionary<string, byte[]> command;
                if (listView1.SelectedItems.Count > 0)
                    command = TalkWithServer.CreateMessage("command", "cloud_load", "id", (listView1.SelectedItems[0].Tag as CloudLayoutItem).ID);
                else
                {
                    var cleanedImportString = ScrubCloudLink(importFileTextBox.Text);
                    command = TalkWithServer.CreateMessage("command", "cloud_import", "code", cleanedImportString);
                }
                SendLoadImportCommand(command);
            }
            else //handle collaborate embed or config links
            {
                //we'll assume this is a collaborate link or a config file name
                loadCollaborateLinks(importFileTextBox.Text.Trim());
            }
        }

        public static string ScrubCloudLink(string rawCloudLink)
        {
            var trimmedText = rawCloudLink.Trim();
            var cloudLinkCodeRegex = new Regex(@"code=([^=^&]+)&?");
            var findMatch = cloudLinkCodeRegex.Match(trimmedText);
            if(findMatch.Success)
            {
                return "https://www.layoutshare.example/Cloud.html?code=" + findMatch.Groups[1].Value;
            }
            return trimmedText;
        }

        /// <summary>
        /// The link must split on '?' into exactly a page part and a query part. The page part
        /// picks the window type by substring, and the query part is passed as that window's
        /// configuration. For example, "…/View.php?abc" opens an AlertForm with "abc". Setting
        /// DialogResult closes this modal dialog after a window opens. The title is restored on
        /// every path.
        /// </summary>
        private void loadCollaborateLinks(string candidate)
        {
            Text = _baseWindowName + " (Loading)";
            string[] configPair = getConfigArray(candidate);
            if (configPair.Length != 2)
            {
                MessageBox.Show("Unable to read this collaborate link. If you're loading a collaborate link please include the entire URL string.", "Unreadable Collaborate Link");
                Text = _baseWindowName;
                return;
            }
            if (configPair[0].Contains("_TopListResult.html"))
            {
                TopListForm mydata = new TopListForm(_connectionMaster, configPair[1]);
                mydata.Show();
                GuiEnvironment.SetWindowOpeningPosition(mydata, this);
                DialogResult = DialogResult.OK;
            }
            else if (configPair[0].Contains("View.php"))
            {
                var alert = new AlertForm(_connectionMaster, configPair[1]);
                alert.Show();
                GuiEnvironment.SetWindowOpeningPosition(alert, this);
                DialogResult = DialogResult.OK;
            }
            else if (configPair[0].Contains("MultiStrategy.html"))
            {
                var multiStrategy = new MultiStrategy(_connectionMaster);
                multiStrategy.SetConfiguration(configPair[1]);
                multiStrategy.Show();
                GuiEnvironment.SetWindowOpeningPosition(multiStrategy, this);
                DialogResult = DialogResult.OK;
            }
            else
                MessageBox.Show("Unable to read this collaborate link.", "Unreadable Collaborate Link");
            Text = _baseWindowName;
        }

        /// <summary>
        /// No '?' gives one element and two '?' give three elements, and loadCollaborateLinks
        /// rejects both.
        /// </summary>
        private string[] getConfigArray(string data)
        {
            return data.Split('?');
        }

        /// <summary>
        /// The command is typed as object so it can also serve as the callback state that
        /// LoadImportCommandResponse resends.
        /// </summary>
        private void SendLoadImportCommand(object command)
        {
            _sendManager.SendMessage((Dictionary<string, byte[]>)command, LoadImportCommandResponse, false, command);
        }

        /// <summary>
        /// Same retry pattern as RequestListResponse: a null body resends the stored command, and a
        /// real reply is handed to the one-argument overload.
        /// </summary>
        private void LoadImportCommandResponse(byte[] body, object clientId)
        {
            if (_aborted)
                return;
            if (body == null)
            {
                SendLoadImportCommand(clientId);
                return;
            }
            MiscHelper.BeginInvokeIfRequired(this, 
                delegate()
                {
                    LoadImportCommandResponse(body);
                });
        }

        /// <summary>
        /// The LAYOUT node's attributes CLEAR_PREVIOUS and FILL_SCREEN default to false. Its text
        /// is itself an XML document, and a null result from XmlHelper.Get is treated as failure.
        /// Empty text is reported as not found, and other text as corrupted.
        /// </summary>
        private void LoadImportCommandResponse(byte[] body)
        {
            XmlNode layoutNode = XmlHelper.Node(XmlHelper.Node(XmlHelper.Get(body), 0), "LAYOUT");
            bool clearPrevious = XmlHelper.Property(layoutNode, "CLEAR_PREVIOUS", false);
            bool fillScreen = XmlHelper.Property(layoutNode, "FILL_SCREEN", false);
            XmlDocument isLayout = XmlHelper.Get(Encoding.UTF8.GetBytes(XmlHelper.Text(layoutNode, "")));
            if (isLayout == null)
            {
                StringBuilder message = new StringBuilder("Unable to load this item.");
                if (XmlHelper.Text(layoutNode, "") == "")
                    message.Append(" (Not found.)");    // EXPECTED_ERROR The cloud doesn't have an item matching this code.
                else
                    message.Append(" (Corrupted.)");    // NOT_EXPECTED_ERROR Ideally this should never happen.
                MessageBox.Show(message.ToString(), "Load from Cloud Failure");
            }
            else
            {
                // ItemDefinition is set before any restore, so a caller that turned
                // CreateLayoutOnLoad off can still read the loaded document.
                ItemDefinition = isLayout;
                if (_createLayoutOnLoad)
                {
                    var isDockPanelForm = false;
                    isDockPanelForm = LayoutManager.Instance().ContainsDockPanelForm(isLayout.DocumentElement);
                    if (isDockPanelForm)
                    {
                        // The focused dock panel form is cleared before restoring a layout that
                        // contains a dock panel form.
                        LayoutManager.Instance().DockPanelFormFocused = null;
                    }
                    LayoutManager.Instance().Restore(isLayout.DocumentElement, clearPrevious, fillScreen, isDockPanelForm,"","",-100,false);
                }
            }
            // Set on failure as well, so the dialog closes after the error message.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// This function finds the active sort column and sorts the list by it
        /// </summary>
        private void findActiveColumnAndSort()
        {
            //Find out what column is active and ASC or DSC
            string clmTag = "";
            // Every column Tag must be non-null, because ToString is called on it. The designer
            // sets all four to "Descending".
            SortOrder ordrTag = SortOrder.None;
            int clmIndex = 0;
            bool doneSearching = false;

            // Scans the columns and inverts each Tag into a sort order. The scan stops at the
            // column that currently shows the arrow. If no column is found that way, the last
            // column tagged "Ascending" or "Descending" wins. For example, a Time column tagged
            // "Ascending" with the arrow on column 1 sorts column 1 descending with type "d". With
            // no such tags at all, column 0 is sorted with SortOrder.None and an empty type.
            for (int i = 0; i < listView1.Columns.Count; i++)
            {
                switch (listView1.Columns[i].Tag.ToString())
                {
                    case "Ascending":
                        clmTag = getColumnType(i);
                        ordrTag = SortOrder.Descending;
                        clmIndex = i;
                        if (clmIndex == listView1.getColumnIconIndex())
                        {
                            doneSearching = true;
                        }
                        break;
                    case "Descending":
                        clmTag = getColumnType(i);
                        ordrTag = SortOrder.Ascending;
                        clmIndex = i;
                        if (clmIndex == listView1.getColumnIconIndex())
                        {
                            doneSearching = true;
                        }
                        break;
                    case "None":
                        break;
                }
                if (doneSearching)
                    break;
            }

            //do sorting if needed
            ItemComparer itmPrevComp = listView1.ListViewItemSorter as ItemComparer;

            itmPrevComp = new ItemComparer(clmIndex, ordrTag, clmTag);
            listView1.ListViewItemSorter = itmPrevComp;
            listView1.Sort();
        }

        /// <summary>
        /// This will get you the type of the column, using the index
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private string getColumnType(int index)
        {
            // Gives ItemComparer its column type code: Name (0) and File Type (2) get "t", Time
            // (1) gets "d", Window Count (3) gets "n", and any other index gets "t".
            string resp = "";
            switch (index)
            {
                case 0:
                    resp = "t";
                    break;
                case 1:
                    resp = "d";
                    break;
                case 2:
                    resp = "t";
                    break;
                case 3:
                    resp = "n";
                    break;
                default:
                    resp = "t";
                    break;
            }
            return resp;
        }

        /// <summary>
        /// This function will load the list view and display the right results according to the current 
        /// selected file option in the combobox
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cboFileType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Maps the combo index to the singular FileType string that rows carry. For example,
            // "Alert Windows" at index 2 becomes "Alert Window", and index 10 stays "Price
            // Alerts". Index 0 and any unlisted index clear the filter.
            switch (cboFileType.SelectedIndex)
            {
                case 1:
                    _fileSeekComboBox = "Layout";
                    break;
                case 2:
                    _fileSeekComboBox = "Alert Window";
                    break;
                case 3:
                    _fileSeekComboBox = "Top List Window";
                    break;
                case 4:
                    _fileSeekComboBox = "Multi Strategy Window";
                    break;
                case 5:
                    _fileSeekComboBox = "Compare Count Window";
                    break;
                case 6:
                    _fileSeekComboBox = "Single Stock Window";
                    break;
                case 7:
                    _fileSeekComboBox = "Chart Window";
                    break;
                case 8:
                    _fileSeekComboBox = "RBI/GBI Window";
                    break;
                case 9:
                    _fileSeekComboBox = "Price Alerts Window";
                    break;
                case 10:
                    _fileSeekComboBox = "Price Alerts";
                    break;
                case 11:
                    _fileSeekComboBox = "Brokerage Plus Window";
                    break;
                case 12:
                    _fileSeekComboBox = "Market Explorer Window";
                    break;
                case 13:
                    _fileSeekComboBox = "Real-Time Stock Race Window";
                    break;
                default:
                    _fileSeekComboBox = "";
                    break;
            }

            // During construction the constructor sends the first request itself, so the handler
            // sends nothing here. Later changes set _comboBoxInAction so that the reply reapplies
            // search and sort.
            if (!_inConstructor)
            {
                _comboBoxInAction = true;
                // The list is cleared before the request so that old rows are not shown while waiting.
                listView1.Items.Clear();
                DescribeSelectedItems();
                RequestList();
            }
        }

        private void txtSearch_TextChanged(object sender, EventArgs e)
        {
            // Filters from _tempCurrentList rather than listView1.Items, so shortening or clearing
            // the search brings back rows that were hidden before.
            searchIt(_tempCurrentList);
        }

        /// <summary>
        /// Perform search with the search box
        /// </summary>
        /// <param name="tempCurrentList"></param>
        private void searchIt(List<ListViewItem> tempCurrentList)
        {
            // The match is a case-insensitive substring test on the Name text, done by
            // upper-casing both sides. An empty search keeps every row. Any exception leaves the
            // list as it stood.
            List<ListViewItem> foundItems = new List<ListViewItem>();
     
            // wrapped in try clause because user can close window during the search process
            try
            {
                for (int i = 0; i <= tempCurrentList.Count - 1; i++)
                {
                    if (tempCurrentList[i].Text.ToUpper().Contains(txtSearch.Text.ToUpper()))
                        foundItems.Add(tempCurrentList[i]);
                }
                listView1.Items.Clear();
                //add results to list view
                foreach (ListViewItem lvi in foundItems)
                    listView1.Items.Add(lvi);
            }
            catch { }
        }

        private void listView1_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // A Tag of "Descending" gives an ascending sort and "Ascending" gives a descending
            // sort. Any other Tag, such as "None", leaves the order unchanged.
            int colIndex = e.Column;
            //create the colum tag to perform sorting
            string colVal = getColumnType(colIndex);

            //shows ASC icon arrow
            if ((string)listView1.Columns[colIndex].Tag == "Descending")
            {
                doSorting(e, SortOrder.Ascending, colVal);
            }
            //shows DSC icon arrow
            else if ((string)listView1.Columns[colIndex].Tag == "Ascending")
            {
                doSorting(e, SortOrder.Descending, colVal);
            }
        }

        /// <summary>
        /// Perform the sorting by column after column click
        /// </summary>
        /// <param name="f"></param>
        /// <param name="s"></param>
        /// <param name="colVal"></param>
        private void doSorting(ColumnClickEventArgs f, SortOrder s, string colVal)
        {
            // Unlike doInitialSort, this leaves the new comparer installed on listView1.
            ItemComparer itmPrevComp = listView1.ListViewItemSorter as ItemComparer;

            itmPrevComp = new ItemComparer(f.Column, s, colVal);
            listView1.ListViewItemSorter = itmPrevComp;
            listView1.Sort();
        }


        /// <summary>
        /// Perform the initial sorting
        /// </summary>
        /// <param name="colIndex"></param>
        /// <param name="s"></param>
        /// <param name="colVal"></param>
        private void doInitialSort(int colIndex, SortOrder s, string colVal)
        {
            ItemComparer itmPrevComp = listView1.ListViewItemSorter as ItemComparer;

            itmPrevComp = new ItemComparer(colIndex, s, colVal);
            listView1.ListViewItemSorter = itmPrevComp;
            listView1.Sort();
            // The comparer is removed once the initial sort is done, so the sorted order stays
            // only as the current item order.
            listView1.ListViewItemSorter = null;
        }
        /// <summary>
        /// Supplies this form's own icon, applied with SetIcon in the constructor.
        /// </summary>
        public static readonly WindowIconCache WindowIconCache =
            new WindowIconCache("LOAD_FROM_CLOUD");
        private readonly ISendManager _sendManager;
        private IConnectionMaster _connectionMaster;
        /// <summary>
        /// Volatile because it is set on the UI thread and read by server callbacks before they are
        /// marshalled.
        /// </summary>
        private volatile bool _aborted;
        /// <summary>
        /// The title bar of this window, without the extra information about
        /// loading and no rows.
        /// </summary>
        private string _baseWindowName;
        /// <summary>
        /// Holds the FileType filter chosen in cboFileType, where empty means no filter.
        /// </summary>
        private string _fileSeekComboBox = "";
        /// <summary>
        /// Set by a combo change and cleared by the next list reply, after the reply has reapplied
        /// search and sort.
        /// </summary>
        private bool _comboBoxInAction;
        private bool _inConstructor = true;
        /// <summary>
        /// True until the first list reply has applied the default Time-descending sort.
        /// </summary>
        private bool _windowFirstLoaded = true;
        private bool _dockPanelMode;

        private const string FORM_TYPE = "FORM_TYPE";

        /// <summary>
        /// True: this form is display in selecting Cloud link.
        /// False: this form is display in window info from the cloud.
        /// </summary>
        private bool _selectFromCloud;
        /// <summary>
        /// When false, a successful load only stores the document in ItemDefinition and restores
        /// nothing.
        /// </summary>
        private bool _createLayoutOnLoad = true;

        public bool CreateLayoutOnLoad
        {
            get
            {
                return _createLayoutOnLoad;
            }
            set
            {
                _createLayoutOnLoad = value;
            }
        }

        /// <summary>
        /// Stays null until a load reply parses successfully.
        /// </summary>
        public XmlDocument ItemDefinition { get; set; }
        /// <summary>
        /// Holds the rows that passed the file-type filter in the last reply. Search reads from it,
        /// and Delete removes rows from it.
        /// </summary>
        private List<ListViewItem> _tempCurrentList = new List<ListViewItem>();
        /// <summary>
        /// Set briefly while one handler changes the selection or the import text, so the matching
        /// change handler returns at once.
        /// </summary>
        private bool _ignoreChanges;
        /// <summary>
        /// Set by loadButton_Click for a server load or import. While it is true,
        /// DescribeSelectedItems locks the controls.
        /// </summary>
        private bool _loadInProgress;

        /// <summary>
        /// Maps an icon name to its index, which is shared by smallImageList and largeImageList.
        /// </summary>
        private Dictionary<string, int> _iconDictionary = new Dictionary<string, int>();
        private string _selectedCloudLink = "";
    }
}
