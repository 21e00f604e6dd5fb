/*
 * Shows the model's quick buttons in three lists (active, custom and default) and passes clicks on
 * their rows back to the model. Follow attaches the pane to the model's Values when the
 * DataContext changes or the pane loads. A change to ActiveButtons or CustomButtons then runs
 * Rebuild, which gives each list a fresh set of rows. Row handlers read the row from the clicked
 * element's DataContext and call the model. Restore and delete go through Ask, which hands the
 * question to AskRequested subscribers, or goes ahead at once if there are none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.OptionsV2
{
    /// <summary>
    /// The Quick Buttons tab: three lists of one-click commands.
    /// </summary>
    public partial class BrokerageQuickButtonsPane : UserControl
    {
        /// <summary>
        /// The model being followed, or null when detached; Rebuild and the create, restore and
        /// delete handlers then do nothing.
        /// </summary>
        private OptionsModel _model;

        public BrokerageQuickButtonsPane()
        {
            InitializeComponent();

            // A new DataContext that is not an OptionsModel becomes null here, so the pane
            // detaches.
            DataContextChanged += (s, e) => Follow(e.NewValue as OptionsModel);
            // Unloading detaches from the model. Loading again, a later DataContextChanged or a
            // Follow call attaches again and rebuilds.
            Loaded += (s, e) => Follow(DataContext as OptionsModel);
            Unloaded += (s, e) => Follow(null);

            CreateButton.Click += (s, e) => { if (_model != null) _model.CreateButton(); };
            RestoreButton.Click += (s, e) =>
            {
                if (_model == null) return;
                // The flag is passed as false here, where delete passes true; subscribers receive
                // it as given.
                Ask("Restore Default Quick Buttons?", "The active buttons go back to the ones that come with the application. Buttons you made stay in your list.", "Restore", false,
                    _model.RestoreDefaultButtons);
            };
        }

        /// <summary>
        /// Asks the person a plain question and runs onYes only on a yes. Without a handler, onYes runs at once.
        /// </summary>
        public event Action<string, string, string, bool, Action> AskRequested;

        private void Ask(string title, string message, string yes, bool danger, Action onYes)
        {
            // Copying the delegate first means the null check and the call use the same handler
            // even if subscribers change in between.
            var handler = AskRequested;
            if (handler != null) handler(title, message, yes, danger, onYes);
            else onYes();
        }

        /// <summary>
        /// The old subscription is removed before the new one is added. So following the same model
        /// twice still leaves a single handler, and Follow(null) leaves the lists showing their
        /// last rows.
        /// </summary>
        private void Follow(OptionsModel model)
        {
            if (_model != null) _model.Values.PropertyChanged -= OnValuesChanged;
            _model = model;
            if (_model != null)
            {
                _model.Values.PropertyChanged += OnValuesChanged;
                Rebuild();
            }
        }

        private void OnValuesChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other property names are ignored; a match rebuilds all three lists, not just the one
            // that changed.
            if (e.PropertyName == "ActiveButtons" || e.PropertyName == "CustomButtons") Rebuild();
        }

        /// <summary>
        /// Builds the three lists from the model. Called when the model or its buttons change.
        /// </summary>
        private void Rebuild()
        {
            if (_model == null) return;
            var values = _model.Values;
            // Read once, so every row in this pass is judged against the same limit.
            bool adding = _model.CanAddButton;

            var active = new List<QuickButtonRow>();
            for (int i = 0; i < values.ActiveButtons.Count; i++)
            {
                var b = values.ActiveButtons[i];
                // Up and down are only offered where a neighbour exists. With three buttons, index
                // 0 can only move down, index 2 only up, and index 1 both ways; a single button
                // can do neither.
                active.Add(new QuickButtonRow
                {
                    Setup = b,
                    Back = QuickButtonRow.BrushOf(b.BackgroundColor),
                    Fore = QuickButtonRow.BrushOf(b.TextColor),
                    CanUp = i > 0, CanDown = i < values.ActiveButtons.Count - 1
                });
            }

            var custom = new List<QuickButtonRow>();
            foreach (var b in values.CustomButtons)
            {
                // A custom button already in the active list can be neither added nor deleted. Its
                // tip gives the 'already added' reason ahead of the limit.
                bool activeAlready = _model.IsActive(b);
                custom.Add(new QuickButtonRow
                {
                    Setup = b,
                    Back = QuickButtonRow.BrushOf(b.BackgroundColor),
                    Fore = QuickButtonRow.BrushOf(b.TextColor),
                    CanAdd = adding && !activeAlready,
                    AddTip = activeAlready ? "This button has already been added."
                           : (adding ? "Add this button to the active buttons."
                              : "Maximum active buttons allowed. Please remove a button to add a new one."),
                    DeleteText = activeAlready ? "in use" : "delete",
                    CanDelete = !activeAlready
                });
            }

            var defaults = new List<QuickButtonRow>();
            foreach (var b in _model.DefaultButtons)
            {
                // Default rows are limited only by the active-button limit and get no delete
                // action.
                defaults.Add(new QuickButtonRow
                {
                    Setup = b,
                    Back = QuickButtonRow.BrushOf(b.BackgroundColor),
                    Fore = QuickButtonRow.BrushOf(b.TextColor),
                    CanAdd = adding,
                    AddTip = adding ? "Add a copy to the active buttons."
                              : "Maximum active buttons allowed. Please remove a button to add a new one."
                });
            }

            // New lists replace the old ItemsSource, so the rows are rebuilt from scratch rather
            // than updated.
            ActiveList.ItemsSource = active;
            CustomList.ItemsSource = custom;
            DefaultList.ItemsSource = defaults;
            // Only the active and custom lists have an empty marker; the default list has none.
            ActiveEmpty.Visibility = active.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CustomEmpty.Visibility = custom.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // With three active buttons, this shows "3 of 5".
            ActiveCount.Text = active.Count.ToString() + " of " + 5.ToString();
        }

        /// <summary>
        /// The rows the lists show right now.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<QuickButtonRow> ActiveRows =>
            (ActiveList.ItemsSource as System.Collections.Generic.IEnumerable<QuickButtonRow>)?.ToList() ?? new List<QuickButtonRow>();
        /// <summary>
        /// Each read copies the list's current ItemsSource into a new list. Before the first
        /// Rebuild it returns an empty list.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<QuickButtonRow> CustomRows =>
            (CustomList.ItemsSource as System.Collections.Generic.IEnumerable<QuickButtonRow>)?.ToList() ?? new List<QuickButtonRow>();
        public System.Collections.Generic.IReadOnlyList<QuickButtonRow> DefaultRows =>
            (DefaultList.ItemsSource as System.Collections.Generic.IEnumerable<QuickButtonRow>)?.ToList() ?? new List<QuickButtonRow>();

        // --- events coming from the lists, so they reach the model directly ---

        private static QuickButtonRow RowOf(object sender) => (sender as FrameworkElement)?.DataContext as QuickButtonRow;

        /// <summary>
        /// If the sender is not a FrameworkElement or its DataContext is not a row, RowOf returns
        /// null and the click does nothing.
        /// </summary>
        private void OnRemove(object sender, RoutedEventArgs e) { var row = RowOf(sender); if (row != null) _model.DeactivateButton(row.Setup); }
        /// <summary>
        /// -1 moves the button one place toward the start of ActiveButtons, which matches CanUp
        /// needing i &gt; 0.
        /// </summary>
        private void OnUp(object sender, RoutedEventArgs e) { var row = RowOf(sender); if (row != null) _model.MoveActiveButton(row.Setup, -1); }
        private void OnDown(object sender, RoutedEventArgs e) { var row = RowOf(sender); if (row != null) _model.MoveActiveButton(row.Setup, +1); }
        private void OnEdit(object sender, RoutedEventArgs e) { var row = RowOf(sender); if (row != null) _model.EditCustomButton(row.Setup); }
        private void OnAddCustom(object sender, RoutedEventArgs e) { var row = RowOf(sender); if (row != null) _model.ActivateButton(row.Setup); }
        /// <summary>
        /// Default rows call ActivateDefaultButton, where custom rows call ActivateButton; the
        /// default row's tip calls this adding a copy.
        /// </summary>
        private void OnAddDefault(object sender, RoutedEventArgs e) { var row = RowOf(sender); if (row != null) _model.ActivateDefaultButton(row.Setup); }
        private void OnDuplicate(object sender, RoutedEventArgs e) { var row = RowOf(sender); if (row != null) _model.DuplicateButton(row.Setup); }
        private void OnDelete(object sender, RoutedEventArgs e)
        {
            var row = RowOf(sender);
            if (row == null || _model == null) return;
            // The setup is taken before asking, so the callback still deletes this button even if
            // the lists are rebuilt before the answer comes back.
            var button = row.Setup;
            Ask("Delete " + button.ButtonName + " Quick Button?", "The button is deleted from your list.", "Delete", true,
                () => _model.DeleteCustomButton(button));
        }
    }
}
