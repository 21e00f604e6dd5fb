/*
 * Shows a panel for sharing, cloud-saving and importing one window's configuration. The panel
 * switches between three sections with radio buttons. Show resets every control from a
 * CollaborateRequest and picks the first section. Slow work goes through the request's services
 * and returns in callbacks. Each callback is tagged with a counter value and dropped if the view
 * has been shown again or a newer request has started since. The host window learns the results
 * through the Closed, Imported, CloudLinkRequested and Said events.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using CyleNia.TIProGUI.ModernConfig;

namespace CyleNia.TIProGUI.ModernCollaborate
{
    /// <summary>
    /// Share, save to your cloud, and bring in a window's configuration.
    /// Three radio buttons switch which section is showing; the window only
    /// decides which of them opens first and what they are about.
    /// </summary>
    public partial class CollaborateView : UserControl
    {
        /// <summary>
        /// The request from the latest Show. Click handlers read it later for its services, host,
        /// bank mode and target list.
        /// </summary>
        private CollaborateRequest _request;
        /// <summary>
        /// Falls back to a new CollaborateServices when the request supplies none. This field is
        /// never null after the first Show.
        /// </summary>
        private ICollaborateServices _services;
        private ICloudSaveServices _cloud;

        /// <summary>Stops an older reading of the configuration from arriving late and overwriting a newer one.</summary>
        private int _readNumber;
        /// <summary>
        /// Bumped on each Show. The share reading and the post outcome both compare against it, so
        /// a result that started before a re-show is thrown away.
        /// </summary>
        private int _shareNumber;
        /// <summary>
        /// Bumped on each Show and each cloud save. Only the newest save's callback may change the
        /// cloud controls.
        /// </summary>
        private int _cloudNumber;
        /// <summary>
        /// The full share link, or empty when the request had no configuration. DrawQr and the copy
        /// and post buttons all use this one value.
        /// </summary>
        private string _link = "";
        /// <summary>
        /// The link from the last successful cloud save, or empty until one succeeds.
        /// </summary>
        private string _cloudLink = "";

        /// <summary>
        /// What is in <see cref="previewConfig"/> and was shown in the Import section.
        /// Kept so the configuration is never edited into something that was
        /// not previewed.
        /// </summary>
        private string _previewed = "";

        // ---------- events the windows listen to ----------

        public event Action Closed;
        /// <summary>
        /// Carries the previewed configuration string, never the raw text in the import box.
        /// </summary>
        public event Action<string> Imported;

        // A cloud link is not a configuration. The page hands it to the window,
        // which loads it the same way File > Load from Cloud does.
        public event Action<string> CloudLinkRequested;

        // One sentence saying what just happened, offered to the window's own toast.
        public event Action<string> Said;

        public CollaborateView()
        {
            InitializeComponent();
        }

        // "top list" for a top list, "strategy" for everything else.
        private string Noun =>
            _request != null && _request.Type == CyleNia.ZenbeLio.Configuration.ConfigurationType.TopList ? "top list" : "strategy";

        /// <summary>
        /// Reads the radio buttons in order: Import, then Cloud. Share is the answer when neither
        /// is checked.
        /// </summary>
        public CollaborateTab CurrentTab
        {
            get
            {
                if (importTab.IsChecked == true) return CollaborateTab.Import;
                if (cloudTab.IsChecked == true) return CollaborateTab.Cloud;
                return CollaborateTab.Share;
            }
        }

        // ---------- showing ----------

        public void Show(CollaborateRequest request)
        {
            _request = request;
            _services = request.Services ?? new CollaborateServices();
            _cloud = request.Cloud ?? new CloudSaveServices();
            // Bumping all three counters here makes callbacks from the previous showing return
            // without touching the reset controls.
            _readNumber++;
            _shareNumber++;
            _cloudNumber++;

            string noun = Noun;
            // Anything that is not a top list is treated as an alert-style window, so its texts
            // mention alerts and symbols.
            bool alert = request.Type != CyleNia.ZenbeLio.Configuration.ConfigurationType.TopList;

            cardTitle.Text = "Share " + noun;
            cloudTab.Content = "Save to cloud";
            shareTab.Content = "Collaborate";
            importTab.Content = "Import " + noun;
            importTitle.Text = "Bring in a shared " + noun;
            previewButton.Content = "Preview " + noun;
            importButton.Content = "Import " + noun;
            shareNote.Text = alert
                ? "A link carries this window's alerts, filters, symbols and columns, not its colors or size."
                : "A link carries this window's filters, columns and server sort, not its colors or size.";
            previewCarries.Text = alert
                ? "A link carries a window's alerts, filters, symbols and columns. It does not carry its colors or size."
                : "A link carries a window's filters, columns and server sort. It does not carry its colors or size.";
            previewReplaces.Text = alert
                ? "Importing replaces this window's alerts, filters, symbols and columns. Its colors and size stay as they are."
                : "Importing replaces this window's filters, columns and server sort. Its colors and size stay as they are.";

            // A bank strategy is an element of Multi-Strategy's list, not a window:
            // sharing it shares its alerts, filters and symbols rather than its place on
            // screen, and bringing one in ADDS a strategy rather than replacing a window.
            if (request.ForBank)
            {
                importTab.Content = "Add strategies";
                importTitle.Text = "Bring in shared strategies";
                previewButton.Content = "Preview strategies";
                importButton.Content = "Add to this window";
                shareNote.Text = "A link carries every strategy: what it scans, its color and whether it is switched on. It does not carry this window's size or theme.";
                previewCarries.Text = "A link carries each strategy's alerts, filters and symbols, its color and whether it is on. It does not carry the window's size or theme.";
                previewReplaces.Text = "These are added to this window's strategies. The ones already here stay.";
            }

            // A window whose strategy can go into a Multi-Strategy window says where
            // it may go, and the import section lists those places (or their absence).
            IAddToMultiStrategy addToMulti = request.AddToMulti;
            // Placed after the ForBank block, so the "Add strategies" label set below wins over
            // the bank and noun labels.
            addToMultiSection.Visibility = addToMulti != null ? Visibility.Visible : Visibility.Collapsed;
            if (addToMulti != null)
            {
                importTab.Content = "Add strategies";
                ShowAddTargets(addToMulti);
            }

            bool ready = !string.IsNullOrWhiteSpace(request.Config);
            // With no configuration, the link stays empty. DrawQr then hides the QR card and
            // leaves its note blank.
            _link = ready ? CollaborateText.Link(request.LinkPrefix, request.Config) : "";
            linkBox.Text = _link;
            configBox.Text = request.Config ?? "";
            copyLink.IsEnabled = copyAll.IsEnabled = postButton.IsEnabled = ready;
            messageBox.Clear();
            includedToggle.IsChecked = qrToggle.IsChecked = previewConfigToggle.IsChecked = false;

            shareName.Text = string.IsNullOrWhiteSpace(request.Name) ? "This " + noun : request.Name;
            shareCounts.Text = ready ? "reading..." : "nothing to share yet";
            shareSections.Children.Clear();
            if (ready) shareSections.Children.Add(NoteLine("Reading it..."));

            string warning = request.UsesPrivateList ? _services.PrivateListWarning() : null;
            this.warning.Visibility = warning != null ? Visibility.Visible : Visibility.Collapsed;
            // A non-null but blank warning from the services still shows the warning box, with
            // this default sentence in it.
            warningText.Text = string.IsNullOrWhiteSpace(warning)
                ? "This window uses a personal symbol list. Whoever opens the link will not have it."
                : warning;

            DrawQr();

            // The Cloud tab is offered only where the host allows it.
            cloudTab.Visibility = request.AllowCloud ? Visibility.Visible : Visibility.Collapsed;
            cloudNote.Text = request.ForBank
                ? "Every strategy of this window goes to your cloud as a classic Multi-Strategy window, with its name, color, whether it is on and how long a symbol may not repeat. The link opens in any version of CyleNia Pro. The icon panel and Symbol Plus are v2 only and stay here."
                : alert
                ? "This window's alerts, filters, symbols and columns go to your cloud as a classic alert window. The link opens in any version of CyleNia Pro. Colors, the icon panel and Symbol Plus are v2 only and stay here."
                : "This window's filters, columns and time frame go to your cloud as a classic top list. The link opens in any version of CyleNia Pro. Colors, the icon panel, the treemap and Symbol Plus are v2 only and stay here.";
            cloudTitle.Text = string.IsNullOrWhiteSpace(request.Name) ? "" : request.Name;
            cloudDescription.Clear();
            cloudProblem.Visibility = Visibility.Collapsed;
            cloudResult.Visibility = Visibility.Collapsed;
            cloudQrToggle.IsChecked = false;
            _cloudLink = "";
            cloudSave.Content = "Save to cloud";
            cloudWarning.Visibility = this.warning.Visibility;
            cloudWarningText.Text = warningText.Text;

            // Can this window be saved to the cloud at all? If not, say why
            // now, rather than after the button has been pressed.
            string notReady = request.AllowCloud ? _cloud.Unavailable(request) : null;
            cloudSave.IsEnabled = request.AllowCloud && notReady == null;
            if (notReady != null) ShowCloudProblem(notReady);

            importBox.Clear();
            importProblem.Visibility = Visibility.Collapsed;
            openCloudButton.Visibility = Visibility.Collapsed;
            ClearPreview();
            Notice("");

            // Bring-in starts by looking at the clipboard.
            string clip = _services.ClipboardText();
            string clipconfig = AlertV2.CollaborationLink.ConfigFor(clip, request.LinkPrefix);
            // A link to this same configuration does not count. Otherwise copying your own share
            // link and reopening the panel would jump straight to Import.
            bool clipboardLink = clipconfig != null && clipconfig != request.Config;

            // Example: the request asks for Cloud, but AllowCloud is false. The choice becomes
            // Auto, and Auto yields Import if the clipboard holds another link, otherwise Share.
            CollaborateTab first = request.StartOn == CollaborateTab.Cloud && !request.AllowCloud
                ? CollaborateTab.Auto : request.StartOn;
            if (first == CollaborateTab.Auto) first = clipboardLink ? CollaborateTab.Import : request.AllowCloud ? CollaborateTab.Cloud : CollaborateTab.Share;

            (first == CollaborateTab.Import ? importTab
                : first == CollaborateTab.Cloud ? cloudTab
                : shareTab).IsChecked = true;
            // Setting IsChecked in code may not raise the handler, for example when the tab was
            // already checked. Calling it directly always syncs the panels.
            Tab_Changed(null, null);

            // Who has it, and what is in it.
            if (ready)
            {
                // Captured before the call, so the callback can tell whether Show ran again while
                // the reading was in progress.
                int number = _shareNumber;
                _services.Read(request, request.Config, reading =>
                {
                    if (number != _shareNumber) return;
                    shareSections.Children.Clear();
                    if (reading.Failed != null)
                    {
                        shareCounts.Text = "";
                        shareSections.Children.Add(NoteLine("It could not be read just now."));
                        return;
                    }
                    if (!string.IsNullOrWhiteSpace(reading.Name)) shareName.Text = reading.Name;
                    shareCounts.Text = reading.CountsText;
                    FillSections(shareSections, reading.Sections);
                });
            }

            // The clipboard link is only read into the box when Import was actually chosen. An
            // explicit StartOn of Share or Cloud leaves the import box empty.
            if (clipboardLink && first == CollaborateTab.Import)
            {
                importBox.Text = clip.Trim();
                StartPreview("There was a link on the clipboard.");
            }

            // Deferred at Background priority so focus is moved once the chosen panel has become
            // visible. Collapsed controls cannot take focus.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (first == CollaborateTab.Cloud) { cloudTitle.Focus(); cloudTitle.SelectAll(); return; }
                (first == CollaborateTab.Import ? importBox : messageBox).Focus();

                // When there are strategy places to offer, bring the import title into view.
                if (first == CollaborateTab.Import && addToMultiSection.Visibility == Visibility.Visible)
                    importTitle.BringIntoView();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // Fill the import section's "Add to a Multi-Strategy window" block for the target this window was prepared for.
        private void ShowAddTargets(IAddToMultiStrategy offer)
        {
            string name = string.IsNullOrWhiteSpace(offer.StrategyName) ? "this strategy" : offer.StrategyName;

            addToMultiNote.Text = "Where should " + name + " go? Its OddsMaker settings go with it, and this window is left as it is.";

            // A null list from the offer is treated as empty, which shows the "none" message
            // instead of failing on Count.
            IList<AddToTarget> targets = offer.Targets() ?? new List<AddToTarget>();
            addToTargets.ItemsSource = targets;
            addToNone.Visibility = targets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AddTarget_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button gets its AddToTarget as its DataContext from addToTargets'
            // ItemsSource. A row that cannot take the strategy is ignored.
            AddToTarget target = (sender as FrameworkElement)?.DataContext as AddToTarget;
            if (target == null || !target.CanAdd || _request?.AddToMulti == null) return;

            // Put's return sentence goes to the window's toast before the panel is closed.
            Said?.Invoke(_request.AddToMulti.Put(target));
            Closed?.Invoke();
        }

        private void AddToNew_Click(object sender, RoutedEventArgs e)
        {
            if (_request?.AddToMulti == null) return;

            Said?.Invoke(_request.AddToMulti.OpenNew());
            Closed?.Invoke();
        }

        private void Tab_Changed(object sender, RoutedEventArgs e)
        {
            // Returns early while the named panels are still unassigned, as can happen when a
            // radio button's Checked event fires before they are set.
            if (sharePanel == null || cloudPanel == null) return;
            bool isImport = importTab.IsChecked == true;
            bool isCloud = cloudTab.IsChecked == true;
            sharePanel.Visibility = isImport || isCloud ? Visibility.Collapsed : Visibility.Visible;
            cloudPanel.Visibility = isCloud ? Visibility.Visible : Visibility.Collapsed;
            importPanel.Visibility = isImport ? Visibility.Visible : Visibility.Collapsed;
            importButton.Visibility = isImport ? Visibility.Visible : Visibility.Collapsed;
            Notice("");
        }

        /// <summary>
        /// The colour is set by resource reference every time. This way a later neutral notice
        /// undoes the loss colour of an earlier problem.
        /// </summary>
        private void Notice(string text, bool problem = false)
        {
            status.Text = text ?? "";
            status.SetResourceReference(TextBlock.ForegroundProperty, problem ? "LossBrush" : "TextMutedBrush");
        }

        // ---------- share ----------

        private void Close_Click(object sender, RoutedEventArgs e) { Closed?.Invoke(); }

        private void DrawQr()
        {
            // A null image hides the card. The note blames the length only when there is a link,
            // so an empty link leaves the note blank.
            BitmapSource image = CollaborateQr.Render(CollaborateQr.Modules(_link), 300);
            qrImage.Source = image;
            qrCard.Visibility = image != null ? Visibility.Visible : Visibility.Collapsed;

            qrNote.Text = image != null
                ? "Point a phone's camera at it to open the configuration."
                : string.IsNullOrEmpty(_link) ? "" : "This link is too long for a QR code a phone can read. The link itself still works.";
        }

        private void Copy(string text, string done)
        {
            // SetClipboardText reports success as a bool. On failure, the notice tells the user to
            // copy by hand, in the problem colour.
            if (_services.SetClipboardText(text)) Notice(done);
            else Notice("The clipboard could not be written to. Select the text and copy it instead.", true);
        }

        private void CopyLink_Click(object sender, RoutedEventArgs e) { Copy(_link, "Copied the link."); }

        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            // The notice text follows the message box. An empty message reports that only the link
            // was copied.
            Copy(CollaborateText.MessageAndLink(messageBox.Text, _link),
                string.IsNullOrWhiteSpace(messageBox.Text) ? "Copied the link." : "Copied the message and the link.");
        }

        private void Post_Click(object sender, RoutedEventArgs e)
        {
            // Everything the worker needs is copied on the UI thread first, because the worker
            // thread must not touch any WPF control.
            string message = messageBox.Text;
            string link = _link;
            ICollaborateServices services = _services;
            System.Windows.Forms.Control host = _request.Host;
            int number = _shareNumber;

            // Disabled until the outcome is shown, so one press cannot start two posts at once.
            postButton.IsEnabled = false;
            Notice("Making a short link...");

            // The two slow parts, and no screen work: doing them on a worker keeps
            // the window responsive while a busy service answers.
            System.Threading.Thread worker = new System.Threading.Thread(() =>
            {
                PostOutcome outcome;
                string shortlink = services.ShortAddress(link);
                if (shortlink == null)
                {
                    outcome = new PostOutcome
                    {
                        Message = "The short-link service could not be reached. Try again in a moment.",
                        Problem = true
                    };
                }
                else
                {
                    // The full link never goes out over the wire as a post.
                    outcome = services.Post(CollaborateText.PostText(message, shortlink, services.Hashtags()), host);
                }

                // The outcome is marshalled back to the UI thread before any control is changed.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // When this returns, the post button stays disabled. The re-show has already
                    // set its state from the new request.
                    if (number != _shareNumber) return;                  // Shown again since.
                    postButton.IsEnabled = true;
                    Notice(outcome.Message, outcome.Problem);
                }));
            });
            // A background thread does not keep the process alive if the app exits while a service
            // is slow.
            worker.IsBackground = true;
            worker.Start();
        }

        // ---------- cloud ----------

        private void ShowCloudProblem(string message)
        {
            cloudProblem.Text = message;
            cloudProblem.Visibility = Visibility.Visible;
        }

        private void DrawCloudQr()
        {
            BitmapSource image = CollaborateQr.Render(CollaborateQr.Modules(_cloudLink), 300);
            cloudQrImage.Source = image;
            cloudQrCard.Visibility = image != null ? Visibility.Visible : Visibility.Collapsed;

            cloudQrNote.Text = image != null
                ? "Point a phone's camera at it to open the cloud item."
                : string.IsNullOrEmpty(_cloudLink) ? "" : "This link is too long for a QR code a phone can read. The link itself still works.";
        }

        private void CloudSave_Click(object sender, RoutedEventArgs e)
        {
            cloudProblem.Visibility = Visibility.Collapsed;
            cloudSave.IsEnabled = false;
            Notice("Saving to your cloud...");

            // Pre-incremented, so a second press makes the first save's callback return early.
            int number = ++_cloudNumber;
            _cloud.Save(_request, cloudTitle.Text.Trim(), cloudDescription.Text.Trim(), outcome =>
            {
                if (number != _cloudNumber) return;
                cloudSave.IsEnabled = true;

                // A save counts as failed when there is no outcome, when it reports a problem, or
                // when it gives back no link. The problem text is used when present.
                if (outcome == null || outcome.Problem != null || string.IsNullOrEmpty(outcome.Link))
                {
                    Notice("");
                    ShowCloudProblem(outcome?.Problem ?? "The window could not be saved to the cloud.");
                    return;
                }

                _cloudLink = outcome.Link;
                cloudLinkBox.Text = _cloudLink;
                DrawCloudQr();
                cloudResult.Visibility = Visibility.Visible;
                // Pressing the button again saves a new item rather than updating the one just
                // made.
                cloudSave.Content = "Save another copy";

                if (_services.SetClipboardText(_cloudLink)) Notice("Saved to your cloud. The link is on your clipboard.");
                else Notice("Saved to your cloud. The clipboard could not be written to: copy the link below.", true);
            });
        }

        private void CloudCopy_Click(object sender, RoutedEventArgs e) { Copy(_cloudLink, "Copied the link."); }

        // ---------- bring in ----------

        private void ImportBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing after a cloud link was refused clears that message.
            if (openCloudButton.Visibility == Visibility.Visible)
            {
                openCloudButton.Visibility = Visibility.Collapsed;
                importProblem.Visibility = Visibility.Collapsed;
            }
            // Once something has been previewed, any edit throws the preview away. The Import
            // button can then only send text that was previewed.
            if (_previewed.Length == 0) return;
            ClearPreview();
        }

        private void ClearPreview()
        {
            _previewed = "";
            previewCard.Visibility = Visibility.Collapsed;
            importButton.IsEnabled = false;
        }

        private void Problem(string message)
        {
            importProblem.Text = message;
            importProblem.SetResourceReference(TextBlock.ForegroundProperty, "LossBrush");
            importProblem.Visibility = Visibility.Visible;
            // Hides the cloud button and clears the preview, so a failed read never leaves an
            // older preview importable.
            openCloudButton.Visibility = Visibility.Collapsed;
            ClearPreview();
        }

        private void CloudLinkProblem()
        {
            Problem("That is a cloud link. A cloud link opens in a new window or dock rather than in this one, so it goes in through File > Load from Cloud.");
            // Called after Problem, which sets the loss colour and hides the cloud button. This
            // message is guidance, so the neutral colour and the button are restored after.
            importProblem.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            openCloudButton.Visibility = Visibility.Visible;
        }

        private void OpenCloud_Click(object sender, RoutedEventArgs e)
        {
            string link = importBox.Text.Trim();
            if (!CollaborateText.IsCloudLink(link)) return;
            // The panel closes first. The host then loads the cloud link the way its own menu
            // command does.
            Closed?.Invoke();
            CloudLinkRequested?.Invoke(link);
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            string clip = _services.ClipboardText();
            if (string.IsNullOrWhiteSpace(clip))
            {
                Problem("There is nothing on the clipboard to paste.");
                return;
            }
            // Assigning the text raises TextChanged, which clears any earlier preview before the
            // new read starts.
            importBox.Text = clip.Trim();
            importBox.CaretIndex = importBox.Text.Length;
            StartPreview();
        }

        private void Preview_Click(object sender, RoutedEventArgs e) { StartPreview(); }

        /// <summary>
        /// whenRead is the notice shown once the read returns. Show uses it to say the text came
        /// from the clipboard.
        /// </summary>
        private void StartPreview(string whenRead = "") 
        {
            importProblem.Visibility = Visibility.Collapsed;
            openCloudButton.Visibility = Visibility.Collapsed;

            // In bank mode, cloud links are not intercepted. They go on to ConfigFrom like any
            // other text.
            if (_request != null && !_request.ForBank && CollaborateText.IsCloudLink(importBox.Text))
            {
                CloudLinkProblem();
                return;
            }

            // Returns an empty string when nothing usable is in the box, which is reported here
            // without calling the services.
            string config = CollaborateText.ConfigFrom(importBox.Text);
            if (config.Length == 0)
            {
                Problem("Paste a link or a configuration first.");
                return;
            }

            ClearPreview();
            previewButton.IsEnabled = false;
            Notice("Reading it...");

            // Both a newer preview and a re-show raise this counter. Either one makes this
            // reading's callback return without effect.
            int number = ++_readNumber;
            _services.Read(_request, config, reading =>
            {
                if (number != _readNumber) return;      // The text has changed since.
                previewButton.IsEnabled = true;
                Notice(whenRead);

                if (reading.Failed != null)
                {
                    // A trailing period on the failure text is trimmed first, so the sentence does
                    // not end in "..".
                    Problem(reading.Failed.TrimEnd('.') + ". Check the link and try again.");
                    return;
                }
                if (!reading.LooksRight)
                {
                    Problem("That does not look like a " + Noun + " link. Paste the whole link, or the configuration string from the window you want.");
                    return;
                }

                // Set only after a reading succeeds and looks right. Import_Click depends on this
                // as its only way to enable importing.
                _previewed = config;
                previewName.Text = string.IsNullOrWhiteSpace(reading.Name) ? "Shared " + Noun : reading.Name;
                previewCounts.Text = reading.CountsText;
                FillSections(previewSections, reading.Sections);
                previewConfig.Text = config;
                previewCard.Visibility = Visibility.Visible;
                importButton.IsEnabled = true;
            });
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            if (_previewed.Length == 0) return;
            Imported?.Invoke(_previewed);
        }

        // ---------- small drawing helpers ----------

        private TextBlock NoteLine(string text)
        {
            TextBlock line = new TextBlock { Text = text, Margin = new Thickness(0, 6, 0, 0) };
            // Styling comes from the "Co.Note" resource. FindResource throws if that key cannot be
            // found.
            line.Style = (Style)FindResource("Co.Note");
            return line;
        }

        /// <summary>Turns a reading's grouped sections into caption + one line per item.</summary>
        private void FillSections(StackPanel panel, IEnumerable<SummarySection> sections)
        {
            panel.Children.Clear();
            bool any = false;

            // Example: sections with 2 alerts, 0 filters and 3 symbols give the headings "ALERTS
            // (2)" and "SYMBOLS (3)", each followed by its items. The empty section gets no
            // heading.
            foreach (SummarySection section in sections)
            {
                if (section.Items.Count == 0) continue;
                any = true;

                TextBlock heading = new TextBlock
                {
                    Text = section.Heading.ToUpperInvariant() + " (" + section.Items.Count + ")",
                    Margin = new Thickness(0, 8, 0, 4)
                };
                heading.Style = (Style)FindResource("Mc.SectionLabel");
                heading.Margin = new Thickness(0, 8, 0, 4);
                panel.Children.Add(heading);

                foreach (SummaryItem item in section.Items)
                {
                    TextBlock line = new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 3),
                        FontSize = 11.5
                    };
                    line.Inlines.Add(new System.Windows.Documents.Run(item.Title));
                    if (!string.IsNullOrEmpty(item.Detail))
                    {
                        // The three leading spaces set the dimmer detail apart from the title on
                        // the same wrapped line.
                        System.Windows.Documents.Run detail = new System.Windows.Documents.Run("   " + item.Detail);
                        detail.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "TextDimBrush");
                        line.Inlines.Add(detail);
                    }
                    panel.Children.Add(line);
                }
            }

            // Shown when there were no sections at all, or every section was empty.
            if (!any) panel.Children.Add(NoteLine("Nothing to list."));
        }
    }
}
