using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// The card that brings strategies into a window.  It has three ways to
    /// do that, and does not decide for you which to look at first.
    ///
    /// WINDOWS: every Multi-Strategy window and Top List already open.  This
    /// is the easy one to miss, and the more common: the owner already has
    /// three Multi-Strategy windows on the screen, and reaching for a link
    /// when the strategies are already there.
    ///
    /// LINK: paste a `mst://` link, an `hlrs://` link, a configuration
    /// string, or a cloud link.  We read what it holds, show every strategy
    /// in it, and add the ones the owner ticks.
    ///
    /// CLOUD: the other two can be exact, because everything they need is in
    /// the link.  A cloud link's strategies are not in the link - they are in
    /// the item, and the only way to have them is to go and get them.  So
    /// this tab fetches, and says what it is doing while it does.
    /// </summary>
    public partial class MsAddCard : UserControl
    {
        private IMsAddServices _services;

        /// <summary>
        /// One number for every CloudReader call we start.  A click on
        /// Browse can come back after the owner has read a link instead, or
        /// after they have closed the card; an answer nobody is still
        /// waiting for must not change the screen.
        /// </summary>
        private int _cloudRead;

        private List<MsPickGroup> _groups = new List<MsPickGroup>();
        private List<MsPick> _linkPicks = new List<MsPick>();
        private List<MsPick> _cloudPicks = new List<MsPick>();

        /// <summary>
        /// True while WE are putting text in the box, rather than the owner
        /// - so the box's change handler does not mistake that for a new
        /// paste and throw away what it was about to show.
        /// </summary>
        private bool _settingText;

        /// <summary>The card closed.</summary>
        public event Action Closed;

        public MsAddCard()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Which tab is showing - "windows", "link" or "cloud".
        /// </summary>
        public string Tab
        {
            get
            {
                if (tabLink.IsChecked == true) return "link";
                if (tabCloud.IsChecked == true) return "cloud";
                return "windows";
            }
        }

        /// <summary>
        /// Open the card at `tab`, and start looking.
        ///
        /// A clipboard that already holds a link of the kind the tab reads
        /// goes straight into its box and is read at once.
        /// </summary>
        public void Show(IMsAddServices services, string tab)
        {
            _services = services;
            // Moving the counter on here means any cloud read still out from an earlier opening of
            // the card finds its number stale and leaves the fresh screen alone.
            _cloudRead++;
            _linkPicks = new List<MsPick>();
            _cloudPicks = new List<MsPick>();
            linkList.ItemsSource = null;
            cloudList.ItemsSource = null;
            linkFound.Visibility = Visibility.Collapsed;
            cloudFound.Visibility = Visibility.Collapsed;
            linkProblem.Visibility = Visibility.Collapsed;
            cloudProblem.Visibility = Visibility.Collapsed;
            Say("");
            SetText(linkBox, "");
            SetText(cloudBox, "");
            RefreshWindows();

            (tab == "link" ? tabLink : tab == "cloud" ? tabCloud : tabWindows).IsChecked = true;
            ShowTab();

            // What is on the clipboard, checked once.
            string clipboard = _services.ClipboardText();
            MsLinkKind found = MsLink.Classify(clipboard);

            // A clipboard of the wrong kind for the tab is ignored and not moved across tabs. A
            // cloud link on the link tab stays on the clipboard.
            if (tab == "link" && (found == MsLinkKind.Alert || found == MsLinkKind.Strategies))
            {
                SetText(linkBox, clipboard.Trim());
                ReadLink();
            }
            else if (tab == "cloud" && found == MsLinkKind.Cloud)
            {
                SetText(cloudBox, clipboard.Trim());
                ReadCloud();
            }
            // Otherwise: leave the tab as it is, and wait for the owner.
        }

        private void SetText(TextBox box, string text)
        {
            // The try/finally resets the flag even if setting Text throws. A flag left true would
            // make every later edit by the owner look like our own, and the old list would stay on
            // screen.
            _settingText = true;
            try { box.Text = text; }
            finally { _settingText = false; }
        }

        private void Say(string text)
        {
            status.Text = text ?? "";
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Closed?.Invoke();
        }

        private void Tab_Changed(object sender, RoutedEventArgs e)
        {
            // Checked fires while InitializeComponent is still running, because tabWindows has
            // IsChecked="True" in the XAML. That happens before the panels below it exist.
            if (panelWindows == null) return;     // set by InitializeComponent
            ShowTab();
        }

        private void ShowTab()
        {
            string tab = Tab;
            panelWindows.Visibility = tab == "windows" ? Visibility.Visible : Visibility.Collapsed;
            panelLink.Visibility = tab == "link" ? Visibility.Visible : Visibility.Collapsed;
            panelCloud.Visibility = tab == "cloud" ? Visibility.Visible : Visibility.Collapsed;
            Say("");
            UpdateAddSelected();
        }

        // --------------------------------------------------------------
        // Windows already open
        // --------------------------------------------------------------

        /// <summary>
        /// Look again at what is open.  Called on Show and every time the
        /// owner presses Refresh, because a window may open or be renamed
        /// while the card is up, and a list frozen at the moment it opened
        /// would miss it.
        /// </summary>
        private void RefreshWindows()
        {
            List<MsOpenSource> found = _services.OpenWindows();

            _groups = new List<MsPickGroup>();
            foreach (MsOpenSource source in found)
            {
                var picks = new List<MsPick>();
                foreach (MsCandidate candidate in source.Candidates)
                {
                    // A window's own strategies are one group wearing the
                    // window's own name - repeating it beside each one adds
                    // nothing anyone can see.
                    string brief = source.IsMultiStrategy
                        ? DescribeBrief(candidate, withSource: false)
                        : source.Kind + " · " + source.Where;
                    picks.Add(new MsPick(candidate, brief, source.IsMultiStrategy ? null : source.Window)
                    {
                        Here = _services.IsInBank(candidate),
                    });
                }
                _groups.Add(new MsPickGroup(source, picks));
            }

            openList.ItemsSource = _groups;
            noWindows.Visibility = _groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateAddAll();
        }

        private IEnumerable<MsPick> AllPicks => _groups.SelectMany(g => g.Picks);

        /// <summary>
        /// The one button that takes everything new.  It names how many, and
        /// is switched off when there is nothing to add.
        /// </summary>
        private void UpdateAddAll()
        {
            // CanAdd is taken to exclude picks that are Here or already Added, so the count falls
            // after each add. For example, 5 picks with 2 Here give "Add all 3 that are not here
            // yet".
            int fresh = AllPicks.Count(p => p.CanAdd);
            btnAddAll.Content = fresh == 1 ? "Add the 1 that is not here yet"
                              : fresh == 0 ? "Nothing new to add"
                                           : "Add all " + fresh + " that are not here yet";
            btnAddAll.IsEnabled = fresh > 0;
            // The pick objects are changed in place, and MsPick is not shown raising change
            // notices. Refresh makes the Add/Here/Added buttons redraw.
            openList.Items.Refresh();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshWindows();
            Say("");
        }

        private void AddOne_Click(object sender, RoutedEventArgs e)
        {
            MsPick pick = (sender as FrameworkElement)?.DataContext as MsPick;
            if (pick == null || !pick.CanAdd) return;
            AddPicks(new[] { pick });
        }

        private void AddGroup_Click(object sender, RoutedEventArgs e)
        {
            MsPickGroup group = (sender as FrameworkElement)?.DataContext as MsPickGroup;
            if (group == null) return;
            AddPicks(group.Picks.Where(p => p.CanAdd).ToList());
        }

        private void AddAll_Click(object sender, RoutedEventArgs e)
        {
            AddPicks(AllPicks.Where(p => p.CanAdd).ToList());
        }

        private void ShowWindow_Click(object sender, RoutedEventArgs e)
        {
            object what = (sender as FrameworkElement)?.DataContext;
            var window = (what as MsPick)?.Window ?? (what as MsPickGroup)?.Window;
            if (window != null) _services.ShowWindow(window);
        }

        /// <summary>
        /// Put the picked strategies in, and say what happened.  Closing
        /// would throw away a list another click would still want to use.
        /// </summary>
        private void AddPicks(IList<MsPick> picks)
        {
            // An empty list returns at once, so the services are never asked to add nothing and
            // the status line is kept.
            if (picks.Count == 0) return;

            _services.Add(picks.Select(p => p.Candidate).ToList());
            // Each pick is marked Added after the add, so the same candidate cannot be added twice
            // from this card. Add-one, add-group and add-all all skip it afterwards.
            foreach (MsPick pick in picks) pick.Added = true;

            Say(picks.Count == 1 ? "Added " + picks[0].Title + "."
                                 : "Added " + picks.Count + " strategies.");

            UpdateAddAll();
            UpdateAddSelected();
        }

        // --------------------------------------------------------------
        // Pasted link
        // --------------------------------------------------------------

        private void PasteLink_Click(object sender, RoutedEventArgs e)
        {
            string text = _services.ClipboardText();
            if (string.IsNullOrWhiteSpace(text))
            {
                ShowProblem(linkProblem, "There is nothing on the clipboard to paste.");
                return;
            }
            SetText(linkBox, text.Trim());
            ReadLink();
        }

        private void ReadLink_Click(object sender, RoutedEventArgs e)
        {
            ReadLink();
        }

        /// <summary>
        /// The owner has typed or pasted something new, so the list from
        /// before it is no longer what is in the box.
        /// </summary>
        private void LinkBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Our own SetText calls must not reach the lines below. Without this check, Show and
            // ReadLink would blank the list they are in the middle of filling.
            if (_settingText || linkFound == null) return;           // set by InitializeComponent
            linkFound.Visibility = Visibility.Collapsed;
            _linkPicks = new List<MsPick>();
            UpdateAddSelected();
        }

        private void ReadLink()
        {
            linkProblem.Visibility = Visibility.Collapsed;

            // A copied link sometimes carries a space or a line-break where
            // the page wrapped it.
            string text = new string((linkBox.Text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
            text = text.Replace("/?ref=nf", "");

            MsLinkContents read = MsLink.Parse(text);

            if (read.Kind == MsLinkKind.Empty)
            {
                ShowProblem(linkProblem, "Paste a link or a configuration first.");
                return;
            }
            // The cloud tab's read is started here after its tab is checked. ShowTab, run by that
            // check, clears the status, so doing it the other way round would wipe "Reading the
            // link...".
            if (read.Kind == MsLinkKind.Cloud)
            {
                // A cloud link is carried over to the cloud tab and read
                // there, with its own button.
                SetText(cloudBox, text);
                tabCloud.IsChecked = true;
                ReadCloud();
                return;
            }
            if (read.Kind == MsLinkKind.TopList)
            {
                ShowProblem(linkProblem, "That is a Top List link. A Multi-Strategy window shows the alerts of strategies; a Top List has none to add.");
                return;
            }
            if (read.Strategies.Count == 0)
            {
                ShowProblem(linkProblem, "That does not look like a strategy link. Paste the whole link, or the configuration string from the window you want.");
                return;
            }

            _linkPicks = read.Strategies.Select(c => NewCheckPick(c)).ToList();
            linkList.ItemsSource = _linkPicks;
            linkFoundTitle.Text = _linkPicks.Count == 1
                ? "1 STRATEGY IN THE LINK"
                : _linkPicks.Count + " STRATEGIES IN THE LINK";
            linkFound.Visibility = Visibility.Visible;

            Say("");
            UpdateAddSelected();
        }

        /// <summary>
        /// A pick for a list of found strategies: tagged with what it is,
        /// and pre-ticked if it is new - one already in a window is not
        /// ticked, since adding it would run the scan twice.
        /// </summary>
        private MsPick NewCheckPick(MsCandidate candidate)
        {
            var pick = new MsPick(candidate, DescribeBrief(candidate), null)
            {
                Here = _services.IsInBank(candidate),
            };
            // Only picks that can be added start ticked. The checkbox is also disabled for them
            // through CanAdd, so a Here pick stays unticked.
            pick.Selected = pick.CanAdd;
            return pick;
        }

        /// <summary>
        /// What is worth saying about one strategy in a list of them -
        /// deliberately NOT its price rules, which are how it decides and
        /// say so on the strategy's own row.
        /// </summary>
        public static string DescribeBrief(MsCandidate candidate, bool withSource = true)
        {
            var parts = new List<string>();
            if (withSource && !string.IsNullOrEmpty(candidate.Source)) parts.Add(candidate.Source);
            if (candidate.Disabled) parts.Add("was off");
            // A color named "Custom" is left out of the brief, as is an empty color.
            string color = candidate.Color.IsEmpty ? "" : MsPalette.NameOf(candidate.Color);
            if (color.Length > 0 && color != "Custom") parts.Add(color.ToLowerInvariant());
            if (candidate.RepeatMinutes != null)
                parts.Add("no repeat for " + AlertV2.AlertNoRepeat.Label(candidate.RepeatMinutes.Value).ToLowerInvariant());
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Show a problem in the line meant for it.
        /// </summary>
        private static void ShowProblem(TextBlock where, string message)
        {
            where.Text = message;
            where.Visibility = Visibility.Visible;
        }

        // --------------------------------------------------------------
        // Cloud link - fetch it, and say what is happening while it loads
        // --------------------------------------------------------------

        private void PasteCloud_Click(object sender, RoutedEventArgs e)
        {
            string text = _services.ClipboardText();
            if (string.IsNullOrWhiteSpace(text))
            {
                ShowProblem(cloudProblem, "There is nothing on the clipboard to paste.");
                return;
            }
            SetText(cloudBox, text.Trim());
            ReadCloud();
        }

        private void ReadCloud_Click(object sender, RoutedEventArgs e)
        {
            ReadCloud();
        }

        private void CloudBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_settingText || cloudFound == null) return;          // set by InitializeComponent
            cloudFound.Visibility = Visibility.Collapsed;
            _cloudPicks = new List<MsPick>();
            UpdateAddSelected();
        }

        private void ReadCloud()
        {
            cloudProblem.Visibility = Visibility.Collapsed;

            string text = (cloudBox.Text ?? "").Trim();
            if (text.Length == 0)
            {
                ShowProblem(cloudProblem, "Paste a cloud link first.");
                return;
            }

            // A second read can start while the first is still out - the
            // owner pastes the wrong link, sees, and pastes another.  Only
            // the last one's answer may be shown.
            int number = ++_cloudRead;
            // Read stays off until ShowCloudResult answers for this same number. An answer that is
            // dropped as stale does not switch it back on; only the newest one does.
            btnReadCloud.IsEnabled = false;
            Say("Reading the link...");
            _services.FetchCloud(text, result => ShowCloudResult(result, number));
        }

        private void BrowseCloud_Click(object sender, RoutedEventArgs e)
        {
            cloudProblem.Visibility = Visibility.Collapsed;

            int number = ++_cloudRead;
            _services.BrowseCloud(result =>
            {
                // A null is a picking that was closed, not a failure.
                if (result == null)
                {
                    // A closed picker clears the status and turns Read back on only if no other
                    // read has started since Browse was pressed.
                    if (number == _cloudRead) { btnReadCloud.IsEnabled = true; Say(""); }
                    return;
                }
                ShowCloudResult(result, number);
            });
        }

        /// <summary>
        /// Put an answer from the cloud on the screen - unless the owner has
        /// started another read since asking, in which case this answer is
        /// no longer wanted.
        /// </summary>
        private void ShowCloudResult(MsCloudResult result, int number)
        {
            // Only the most recent read may touch the screen. If the owner reads link A and then
            // link B, A's answer arrives with number 1 while _cloudRead is 2, and is dropped.
            if (number != _cloudRead) return;

            btnReadCloud.IsEnabled = true;
            Say("");

            // An item with no strategies is shown as a problem, just like a failed fetch.
            // MsCloud.Describe supplies the message for both.
            if (result.Failed != null || result.Strategies.Count == 0)
            {
                cloudFound.Visibility = Visibility.Collapsed;
                _cloudPicks = new List<MsPick>();
                ShowProblem(cloudProblem, MsCloud.Describe(result));
                UpdateAddSelected();
                return;
            }

            _cloudPicks = result.Strategies.Select(c => NewCheckPick(c)).ToList();
            cloudList.ItemsSource = _cloudPicks;
            cloudFoundTitle.Text = _cloudPicks.Count == 1
                ? "1 STRATEGY IN THE ITEM"
                : _cloudPicks.Count + " STRATEGIES IN THE ITEM";
            cloudFound.Visibility = Visibility.Visible;

            UpdateAddSelected();
        }

        // --------------------------------------------------------------
        // The picks that are checked, from the list shown on this tab
        // --------------------------------------------------------------

        private List<MsPick> CurrentList => Tab == "link" ? _linkPicks
                                         : Tab == "cloud" ? _cloudPicks
                                         : new List<MsPick>();

        private void Pick_Changed(object sender, RoutedEventArgs e)
        {
            UpdateAddSelected();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (MsPick pick in CurrentList) if (pick.CanAdd) pick.Selected = true;
            UpdateAddSelected();
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (MsPick pick in CurrentList) pick.Selected = false;
            UpdateAddSelected();
        }

        /// <summary>
        /// Keep the Add button above a list honest about what it will do -
        /// the same discipline as the one above the windows list.
        /// </summary>
        private void UpdateAddSelected()
        {
            // This is reached from the TextChanged and Checked handlers, which can run during
            // InitializeComponent before btnAddSelected exists.
            if (btnAddSelected == null) return;      // set by InitializeComponent

            bool forLinkOrCloud = Tab != "windows";
            List<MsPick> list = CurrentList;
            // Picks are counted only when ticked and still addable. A pick ticked before it was
            // added does not count after it is added.
            int chosen = list.Count(p => p.Selected && p.CanAdd);

            // The button is hidden on the windows tab and whenever the current tab has found
            // nothing. It is also disabled when nothing is ticked.
            btnAddSelected.Visibility = forLinkOrCloud && list.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            btnAddSelected.Content = chosen == 1 ? "Add 1 strategy" : "Add " + chosen + " strategies";
            btnAddSelected.IsEnabled = chosen > 0;
        }

        private void AddSelected_Click(object sender, RoutedEventArgs e)
        {
            List<MsPick> chosen = CurrentList.Where(p => p.Selected && p.CanAdd).ToList();
            AddPicks(chosen);
        }
    }
}
