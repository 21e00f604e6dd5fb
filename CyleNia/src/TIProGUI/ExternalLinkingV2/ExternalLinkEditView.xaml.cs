/*
 * Keeps a LinkDraft and this card in step. Handlers on the window finder, the rule search list and
 * the alternate checkbox write into the draft, and Sync copies the draft back onto the labels, the
 * checkbox and the Save button. The _syncing flag is raised while code changes the controls, so
 * that those changes do not feed back into the draft or refill the list. The rule picker is a
 * second layer over the card, and the main layer is disabled while it is up. Closing is reported
 * through CloseRequested, with true sent only from Save and only when the draft can save.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Key = System.Windows.Input.Key;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using CyleNia.TIProGUI.ModernCard;

namespace CyleNia.TIProGUI.ExternalLinkingV2
{
    /// <summary>
    /// Adds or edits an external link: what it is pointed at (the window picker),
    /// which external program it is (the rule picker, a search list you can type
    /// into) and whether it uses the alternate method.
    /// </summary>
    public partial class ExternalLinkEditView : ThemedView
    {
        private readonly LinkDraft          _draft;
        private readonly LinkRuleBook       _book;
        private readonly Func<IntPtr, string> _windowTitle;
        /// <summary>
        /// True while Sync runs or the search box is cleared in code, so the TextChanged and Click
        /// handlers ignore changes this class makes itself.
        /// </summary>
        private bool _syncing;

        /// <param name="draft">The link being made or amended.</param>
        /// <param name="book">The rules it can point at.</param>
        /// <param name="title">"Add Link" or "Edit Link X".</param>
        /// <param name="windowTitle">
        /// How to read a window's title; <see cref="ExternalLinking.GetWindowText"/> when not given.
        /// </param>
        public ExternalLinkEditView(
            LinkDraft draft, LinkRuleBook book, string title, Func<IntPtr, string> windowTitle = null)
        {
            _draft       = draft ?? throw new ArgumentNullException(nameof(draft));
            _book        = book ?? throw new ArgumentNullException(nameof(book));
            _windowTitle = windowTitle ?? ExternalLinking.GetWindowText;

            InitializeComponent();
            CyleNia.TIProGUI.ModernCard.OverlayCard.AttachScrimmed(
                "ExternalLinkPrograms", RuleLayer, "Which program?", null, false, null, null);
            RegisterTokens();

            TitleText.Text = title ?? "";
            Instructions.Text =
                "Drag the crosshair onto the window you want to link, then let go.";
            AlternateBox.Content = "Use the alternate method";
            AlternateHint.Text =
                "Types the symbol a different way. Try it if the standard way does nothing in the program.";
            // The button label follows the title's prefix: "Edit Link X" gives "Save", and "Add
            // Link" gives "Add Link".
            SaveButton.Content = (title ?? "").StartsWith("Edit", StringComparison.OrdinalIgnoreCase)
                ? "Save" : "Add Link";

            // IntPtr.Zero means no window is under the cursor, so a muted prompt is shown in place
            // of a title.
            Finder.Picking += (window, at) => ShowWindow(
                window == IntPtr.Zero ? "Move over the window to link" : NameOf(window),
                window != IntPtr.Zero);
            Finder.Picked  += (window, at) =>
            {
                // The finder reports a screen point, which is turned into client coordinates of
                // the picked window before the draft stores it.
                _draft.PickWindow(window, WindowFinderTool.ToClient(window, at));
                Sync();
            };
            // Picking overwrote the window label, so a cancelled pick re-syncs to put back the
            // draft's own target text.
            Finder.Canceled += () => Sync();

            RuleButton.Click    += (s, e) => ShowRules();
            RuleSearch.TextChanged += (s, e) => { if (!_syncing) FillRules(); };
            RuleSearch.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    e.Handled = true;
                    // Return takes the first row of the list as it is filtered now. With no match
                    // nothing is chosen, but the key is still handled.
                    var first = _book.Matching(RuleSearch.Text);
                    if (first.Count > 0) ChooseRule(first[0]);
                }
                else if (e.Key == Key.Down)
                {
                    e.Handled = true;
                    // Down moves focus from the search box to the first row. An empty list leaves
                    // focus where it is.
                    FocusRule(0);
                }
            };
            AlternateBox.Click  += (s, e) =>
            {
                if (!_syncing) _draft.AlternateMethod = AlternateBox.IsChecked == true;
            };

            CancelButton.Click += (s, e) => CloseRequested?.Invoke(false);
            SaveButton.Click   += (s, e) => Save();

            PreviewKeyDown += OnPreviewKeyDown;

            //  Focus once the page is on screen, and never over an open picker.
            Loaded += (s, e) => Dispatcher.BeginInvoke(new Action(() =>
            {
                // This runs at Input priority after loading. It focuses Save when the draft can
                // already be saved, and otherwise the rule button.
                if (IsDisposed || RulesAreUp) return;
                (SaveButton.IsEnabled ? SaveButton : RuleButton).Focus();
            }), DispatcherPriority.Input);

            // The first Sync fills every label before the card is shown.
            Sync();
        }

        public event Action<bool> CloseRequested;

        public LinkDraft Draft => _draft;

        public WindowFinderPicker FinderControl => Finder;

        public bool RulesAreUp => RuleLayer.Visibility == Visibility.Visible;

        public string WindowLabel => WindowText.Text;
        public bool CanSave => SaveButton.IsEnabled;

        public void Save()
        {
            // The draft is checked again here, so calls from code and the Return key cannot close
            // with true on a draft that is not ready.
            if (!_draft.CanSave) return;
            CloseRequested?.Invoke(true);
        }

        //  What a window is called, or "(No Name)" for one without a title of its own.
        private string NameOf(IntPtr window)
        {
            // A zero handle never reaches the title delegate. Both it and a blank title give "(No
            // Name)".
            string title = window == IntPtr.Zero ? "" : _windowTitle(window);
            return string.IsNullOrWhiteSpace(title) ? "(No Name)" : title;
        }

        private void ShowWindow(string text, bool strong)
        {
            WindowText.Text = text;
            // A resource reference, unlike a fixed brush, follows later theme changes.
            WindowText.SetResourceReference(TextBlock.ForegroundProperty,
                strong ? "TextBrush" : "TextMutedBrush");
        }

        private void Sync()
        {
            // The finally block clears the flag even if a step throws, so user input is not
            // ignored afterwards.
            _syncing = true;
            try
            {
                // A draft that needs no window shows fixed muted text and an explanatory note in
                // place of a window title.
                var notarget = !_draft.NeedsWindow;
                if (_draft.HasTarget) ShowWindow(NameOf(_draft.Target), true);
                else ShowWindow(notarget
                    ? "Trader Workstation (API)"
                    : "No window chosen yet", false);
                WindowNote.Text = notarget
                    ? "This program is reached through its own interface, not through a window: " +
                      "there is nothing to point the crosshair at."
                    : "";
                WindowNote.Visibility = notarget ? Visibility.Visible : Visibility.Collapsed;

                RuleText.Text         = _draft.Rule == null ? "" : _draft.Rule.Name;
                AlternateBox.IsChecked = _draft.AlternateMethod;
                SaveButton.IsEnabled   = _draft.CanSave;
            }
            finally { _syncing = false; }
        }

        //  -----------------------------------------------------------------
        //  The rule picker's own layer, over this card rather than a second
        //  window.

        private void ShowRules()
        {
            // Clearing the box would raise TextChanged. The flag suppresses that, and the list is
            // then filled once on the next lines.
            _syncing = true;
            RuleSearch.Clear();
            _syncing = false;
            FillRules();
            RuleLayer.Visibility = Visibility.Visible;
            // Disabling the main layer keeps clicks and Tab focus inside the picker until it
            // closes.
            MainLayer.IsEnabled = false;
            // Focus is deferred until the layer has become visible.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsDisposed) RuleSearch.Focus();
            }), DispatcherPriority.Input);
        }

        private void CloseRules()
        {
            RuleLayer.Visibility = Visibility.Collapsed;
            MainLayer.IsEnabled = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsDisposed) RuleButton.Focus();
            }), DispatcherPriority.Input);
        }

        private void FillRules()
        {
            // An empty search is passed on unchanged to the book's Matching, which decides what it
            // returns.
            var rules = _book.Matching(RuleSearch.Text);
            RuleChoices.Children.Clear();
            foreach (var rule in rules)
            {
                var choice = rule;
                // The chosen rule is matched by Id, not by reference, so an equal rule from the
                // book still shows as chosen.
                var current = _draft.Rule != null && rule.Id == _draft.Rule.Id;
                var row = new Button
                {
                    Content = RuleRow(rule, current),
                    Style = (Style)FindResource("El.Row"),
                    Tag   = rule.Id
                };
                // Screen readers hear ", chosen" after the name of the current rule.
                AutomationProperties.SetName(row, rule.Name + (current ? ", chosen" : ""));
                row.Click += (s, e) => ChooseRule(choice);
                RuleChoices.Children.Add(row);
            }
            // The empty-state text replaces the list when the filter matches nothing.
            RuleNone.Visibility = rules.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        //  The chosen program is shown in semibold with a check mark.
        private static FrameworkElement RuleRow(LinkRule rule, bool current)
        {
            var grid = new Grid();
            // The name column takes the remaining width, so a long name is trimmed with an
            // ellipsis instead of pushing the check mark out.
            grid.ColumnDefinitions.Add(new ColumnDefinition
                { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            grid.Children.Add(new TextBlock
            {
                Text = rule.Name,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal
            });
            if (current)
            {
                var check = new Path
                {
                    Data = Geometry.Parse("M 0,6 L 4.5,10.5 L 13,1.5"),
                    StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap   = PenLineCap.Round,
                    StrokeLineJoin     = PenLineJoin.Round,
                    Margin = new Thickness(10, 0, 2, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The accent brush is looked up from resources, so the check mark follows the
                // theme.
                check.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
                Grid.SetColumn(check, 1);
                grid.Children.Add(check);
            }
            return grid;
        }

        //  Focuses the program row at the index, if there is one.
        private void FocusRule(int index)
        {
            // Only Button children count as rows, and an index outside their range is ignored.
            var rows = RuleChoices.Children.OfType<Button>().ToList();
            if (index >= 0 && index < rows.Count) rows[index].Focus();
        }

        private void ChooseRule(LinkRule rule)
        {
            // The draft is updated first, so that the Sync after closing shows the new rule and
            // the new Save state.
            _draft.ChooseRule(rule);
            CloseRules();
            Sync();
        }

        /// <summary>
        /// Chooses the rule with the given id, exactly as a click on its row would.
        /// </summary>
        public void ChooseProgram(string ruleId)
        {
            // An id the book does not know is ignored, and the picker stays as it is.
            var rule = _book.ById(ruleId);
            if (rule != null) ChooseRule(rule);
        }

        /// <summary>
        /// A click on the scrim outside the list closes the picker without changing the rule.
        /// </summary>
        private void RuleScrim_MouseDown(object sender, MouseButtonEventArgs e) => CloseRules();

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape undoes the innermost state first: an active pick, then an open picker,
                // and only then the whole card, which closes with false.
                if (Finder.IsPicking) Finder.CancelPick();
                else if (RulesAreUp)  CloseRules();
                else                  CloseRequested?.Invoke(false);
            }
            else if (e.Key == Key.Return && !RulesAreUp)
            {
                //  Return saves, unless another button has the focus.
                if (Keyboard.FocusedElement is Button && Keyboard.FocusedElement != SaveButton) return;
                // A focused button other than Save keeps Return for itself, so Cancel acts as
                // Cancel. Any other focus, such as the checkbox, saves.
                e.Handled = true;
                Save();
            }
        }

        protected override void ApplyFont(double scale)
        {
            // Both sizes scale linearly. At a scale of 1.5 they become 16.5 and 22.5.
            Resources["El.SmallFont"] = 11 * scale;
            Resources["El.TitleFont"] = 15 * scale;
        }

        public override void Dispose()
        {
            // A second call returns at once. The finder is disposed before the base view.
            if (IsDisposed) return;
            Finder.Dispose();
            base.Dispose();
        }
    }
}
