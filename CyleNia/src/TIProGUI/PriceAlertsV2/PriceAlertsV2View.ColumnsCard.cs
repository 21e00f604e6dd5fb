/*
 * The columns card shows one row per column of the choice being edited, in its current order, each
 * with a check box and up and down buttons. Every click edits _choosing, then ColumnsChanged
 * pushes the choice to the grid through SetColumns and rebuilds all rows from scratch. In Auto
 * mode no rows are built and only the automatic note is filled in. Clicking the scrim closes the
 * card.
 */
using SpeechLib = global::System.Speech.Synthesis;
using System.Linq;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation;
using System.ComponentModel;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    public partial class PriceAlertsV2View
    {
        private void ColumnsScrim_MouseDown(object sender, MouseButtonEventArgs e) => CloseColumns();

        /// <summary>
        /// The rows are rebuilt after every edit because each row's button states depend on its
        /// position, which a move changes.
        /// </summary>
        private void ColumnsChanged()
        {
            SetColumns(_choosing);
            ShowColumnRows();
        }

        /// <summary>Rebuilds the column rows from the choice being edited.</summary>
        private void ShowColumnRows()
        {
            // Cleared before the mode check, so Auto mode leaves the list empty rather than
            // showing stale rows.
            ColumnRows.Children.Clear();
            if (_columnMode == PriceAlertColumnMode.Auto)
            {
                ColumnsAutoNote.Text = AutoColumnsNote();
                ColumnsFitNote.Visibility = Visibility.Collapsed;
                return;
            }

            // Lists the headers of columns hidden for lack of width; with keys A and B hidden, it
            // reads "This window is too narrow for A, B. They come back when it is wider." An
            // empty set hides the note.
            ColumnsFitNote.Text = _fitHidden.Count == 0
                ? "" : "This window is too narrow for " + string.Join(", ",
                    _fitHidden.Select(k => PriceAlertColumns.Find(k).Header)) + ". They come back when it is wider.";
            ColumnsFitNote.Visibility = _fitHidden.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            var shown = _choosing.Ordered;
            // The index decides which buttons work: with three columns, row 0 cannot move up and
            // row 2 cannot move down.
            for (var i = 0; i < shown.Count; i++)
            {
                var column = shown[i];
                var row = new Grid
                {
                    Margin = new Thickness(0, 0, 0, 2),
                    Background = Brushes.Transparent
                };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var text = new StackPanel { Margin = new Thickness(4, 4, 8, 4) };
                var box = new CheckBox
                {
                    Style = (Style)FindResource("Mc.Check"),
                    Content = column.Header,
                    IsChecked = _choosing.IsShown(column.Key),
                    Focusable = false,
                    FontWeight = FontWeights.SemiBold
                };
                AutomationProperties.SetAutomationId(box, "Column" + column.Key);
                // Each handler edits the column of its own row through this key.
                var key = column.Key;
                box.Click += (s, e) =>
                {
                    // A null IsChecked counts as hidden.
                    _choosing.SetShown(key, box.IsChecked == true);
                    ColumnsChanged();
                };
                text.Children.Add(box);
                var note = new TextBlock
                {
                    Text = column.Description,
                    Margin = new Thickness(25, 1, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontSize = 11,
                    ToolTip = column.Description
                };
                note.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                text.Children.Add(note);
                Grid.SetColumn(text, 0);
                row.Children.Add(text);

                var up = new Button
                {
                    Style = (Style)FindResource("Pa.CellIcon"),
                    Tag = FindResource("Pa.Icon.Up"),
                    ToolTip = "Move up",
                    IsEnabled = i > 0
                };
                var down = new Button
                {
                    Style = (Style)FindResource("Pa.CellIcon"),
                    Tag = FindResource("Pa.Icon.Down"),
                    ToolTip = "Move down",
                    IsEnabled = i < shown.Count - 1
                };
                AutomationProperties.SetAutomationId(up, "Up" + column.Key);
                AutomationProperties.SetAutomationId(down, "Down" + column.Key);
                up.Click += (s, e) => { _choosing.Move(key, -1); ColumnsChanged(); };
                down.Click += (s, e) => { _choosing.Move(key, 1); ColumnsChanged(); };
                Grid.SetColumn(up, 1);
                Grid.SetColumn(down, 2);
                row.Children.Add(up);
                row.Children.Add(down);

                ColumnRows.Children.Add(row);
            }
        }
    }
}
