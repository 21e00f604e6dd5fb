/*
 * Builds and handles the past-runs page. BuildRows filters the owner's snapshots, stores them as
 * PastRunsShown, keeps or replaces the picked run, lays out day-grouped rows and then builds the
 * footer. BuildFooter shows actions for the checked runs, or else for the picked run, and hides
 * itself when there are neither. Each handler changes filter or check state on the owner and calls
 * fill to rebuild. The filling flag stops the header checkbox update from firing the check-all
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    public partial class OddsMakerV2View : UserControl, IDisposable
    {
        private sealed partial class PastRunsPage
        {
            public void BuildFooter()
            {
                // Only checked runs that are also shown count here. Checked runs hidden by the
                // current filter are neither counted nor removed.
                var checkedNow = owner.PastRunsShown.Where(owner._pastChecked.Contains).ToList();
                // fit is 2 only at the tight width. Then the buttons wrap and the summary sits
                // above them.
                bool stacked = fit > 1;
                Panel right = fit > 1 ? (Panel)new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right } : new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                TextBlock summary = null;
                if (checkedNow.Count > 0)
                {
                    summary = new TextBlock { Text = checkedNow.Count.ToString("N0", CultureInfo.CurrentCulture) + (checkedNow.Count == 1 ? " run checked" : " runs checked"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
                    AutomationProperties.SetAutomationId(summary, "PastRunsFooterText");
                    var clear = owner.PastButton("Clear", "PastRunsClear", false, "Uncheck them");
                    // Clear empties the whole checked set, including runs the filter hides, then
                    // refills the page.
                    clear.Click += delegate { owner._pastChecked.Clear(); fill(); };
                    right.Children.Add(clear);
                    var remove = owner.PastButton(checkedNow.Count == 1 ? "Remove it" : "Remove " + checkedNow.Count.ToString("N0", CultureInfo.CurrentCulture), "PastRunsRemove", false, "Takes them off your past runs (a starred one too)");
                    remove.Margin = new Thickness(8, 0, 0, 0);
                    // checkedNow is captured when the footer is built, so the click removes the
                    // list as it stood then.
                    remove.Click += delegate { owner.RemovePastRuns(checkedNow); };
                    right.Children.Add(remove);
                }
                else if (owner._pastPicked != null)
                {
                    var picked = owner._pastPicked;
                    summary = owner.Muted(OmHistoryShelf.Footer(picked), 13);
                    summary.VerticalAlignment = VerticalAlignment.Center;
                    summary.TextTrimming = TextTrimming.CharacterEllipsis;
                    AutomationProperties.SetAutomationId(summary, "PastRunsFooterText");
                    // The tooltip depends on whether picked.Run is null.
                    var view = owner.PastButton("View results", "PastRunsView", false, picked.Run != null ? "Its results as they were, with no new test" : "Tests it again: the trades of a test from an earlier session are not kept");
                    view.Click += delegate { owner.ViewResults(picked); };
                    right.Children.Add(view);
                    var use = owner.PastButton("Use strategy ▾", "PastRunsUse", false, "Open it as an Alert window or a Top List");
                    use.Margin = new Thickness(8, 0, 0, 0);
                    var menu = new Popup { PlacementTarget = use, Placement = PlacementMode.Top, StaysOpen = false, AllowsTransparency = true, VerticalOffset = -4 };
                    // The menu content is built fresh on each click, with a callback that closes
                    // the popup.
                    use.Click += delegate { menu.Child = owner.UseItMenu(picked, delegate { menu.IsOpen = false; }); menu.IsOpen = true; };
                    right.Children.Add(use);
                    right.Children.Add(menu);
                    var start = owner.PastButton("Start from this", "PastRunsStart", true, "Its setup, to change and test again");
                    start.Margin = new Thickness(8, 0, 0, 0);
                    start.Click += delegate { owner.RestoreStrategy(picked, false); };
                    right.Children.Add(start);
                }
                var dock = new DockPanel { LastChildFill = true };
                // When stacked, the summary docks on top and each button gets a top margin of 6,
                // so wrapped rows don't touch.
                if (summary != null && stacked)
                {
                    summary.Margin = new Thickness(0, 0, 0, 2);
                    summary.TextWrapping = TextWrapping.Wrap;
                    DockPanel.SetDock(summary, Dock.Top);
                    dock.Children.Add(summary);
                    foreach (Button b in right.Children.OfType<Button>()) b.Margin = new Thickness(8, 6, 0, 0);
                }
                DockPanel.SetDock(right, Dock.Right);
                dock.Children.Add(right);
                // When not stacked, the summary is added last so LastChildFill gives it the width
                // left of the buttons. Long text trims with an ellipsis.
                if (summary != null && !stacked) dock.Children.Add(summary);
                footer.Child = dock;
                // Newly built elements get font scaling only once the page has been drawn.
                if (drawn) owner.ScaleFonts(footer);
                footer.Visibility = checkedNow.Count > 0 || owner._pastPicked != null ? Visibility.Visible : Visibility.Collapsed;
                // Setting IsChecked can raise the checkbox's click handlers. With filling true,
                // CheckAllClicked and UncheckAllClicked return at once.
                filling = true;
                // Checked only when the list is not empty and every shown run is checked. For
                // example, 3 shown and 3 checked gives checked, while 0 shown gives unchecked.
                headCheck.IsChecked = owner.PastRunsShown.Count > 0 && checkedNow.Count == owner.PastRunsShown.Count;
                filling = false;
            }

            public void ClearChecked(object s, RoutedEventArgs e)
            {
                owner._pastChecked.Clear();
                fill();
            }

            // What each row says, from the strategies that are here now.
            public void BuildRows()
            {
                var now = DateTime.Now;
                // One value of now serves both the filter and the day grouping below, so they
                // agree.
                List<OmStrategySnapshot> shown = OmHistoryShelf.Filter(all, owner._pastSearch, owner._pastStarred, owner._pastDays, now);
                owner.PastRunsShown = shown;
                // The picked run stays if it is still shown. Otherwise the first shown run becomes
                // picked, or null when none are shown.
                if (owner._pastPicked == null || !shown.Contains(owner._pastPicked)) owner._pastPicked = shown.FirstOrDefault();
                days.Content = OmHistoryShelf.DaysWords(owner._pastDays) + "  ▾";
                fillHead();
                rows.Children.Clear();
                owner._pastRows.Clear();
                // With no shown runs, a placeholder goes in with ResetFilters as its callback, and
                // the loop below adds nothing.
                if (shown.Count == 0)
                    rows.Children.Add(owner.PastEmpty(all.Count, ResetFilters));
                string group = null;
                foreach (OmStrategySnapshot s in shown)
                {
                    string when = OmHistoryShelf.DayGroup(s.SavedAt, now);
                    // A heading is added each time the day group changes from the previous row, so
                    // this depends on the order of shown. A group that returns after another gets
                    // a second heading.
                    if (when != group)
                    {
                        group = when;
                        var heading = new TextBlock { Text = when, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(16, 10, 16, 4) };
                        heading.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                        rows.Children.Add(heading);
                    }
                    // Rows get fillFooter so a row change rebuilds only the footer.
                    rows.Children.Add(owner.PastRow(s, fit, fillFooter));
                }
                // This runs after PastRunsShown and the picked run are updated, because the footer
                // reads both.
                fillFooter();
                if (drawn)
                {
                    owner.ScaleFonts(head);
                    owner.ScaleFonts(rows);
                }
            }

            public void ResetFilters()
            {
                owner._pastDays = OmPastDays.All;
                owner._pastStarred = false;
                owner._pastSearch = "";
                // It rebuilds through BuildHandshake rather than fill.
                owner.BuildHandshake();
            }

            /// <summary>
            /// A null Text becomes an empty search.
            /// </summary>
            public void SearchChanged(object s, TextChangedEventArgs e) { owner._pastSearch = search.Text ?? ""; fill(); }
            /// <summary>
            /// The page refills only when the setting actually changes. ShowStarredClicked works
            /// the same way.
            /// </summary>
            public void ShowAllClicked(object s, RoutedEventArgs e) { if (owner._pastStarred) { owner._pastStarred = false; fill(); } }
            public void ShowStarredClicked(object s, RoutedEventArgs e) { if (!owner._pastStarred) { owner._pastStarred = true; fill(); } }
            public void CheckAllClicked(object s, RoutedEventArgs e)
            {
                if (filling) return;
                // Only shown runs are added. Checks on hidden runs are left as they were, and
                // UncheckAllClicked follows the same rule.
                foreach (OmStrategySnapshot s2 in owner.PastRunsShown) owner._pastChecked.Add(s2);
                fill();
            }
            public void UncheckAllClicked(object s, RoutedEventArgs e)
            {
                if (filling) return;
                foreach (OmStrategySnapshot s2 in owner.PastRunsShown) owner._pastChecked.Remove(s2);
                fill();
            }
            public void DaysClicked(object s, RoutedEventArgs e)
            {
                var menu = new StackPanel { MinWidth = 170 };
                // The menu is rebuilt on every open, with a tick on the current choice and spaces
                // keeping the other labels aligned.
                foreach (OmPastDays pick in new[] { OmPastDays.Today, OmPastDays.Week, OmPastDays.Month, OmPastDays.All })
                    menu.Children.Add(owner.MenuRow((pick == owner._pastDays ? "✓  " : "     ") + OmHistoryShelf.DaysWords(pick), "PastRunsDays_" + pick, true, delegate { daysMenu.IsOpen = false; owner._pastDays = pick; fill(); }));
                var border = new Border { Child = menu, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Padding = new Thickness(0, 4, 0, 4) };
                border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
                border.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
                daysMenu.Child = border;
                daysMenu.IsOpen = true;
            }

            public void WidthChanged(object s, SizeChangedEventArgs e)
            {
                double width = e.NewSize.Width;
                // Widths of 0 or less map to 0. Below PastRunsTight maps to 2, below
                // PastRunsNarrow maps to 1, and anything else maps to 0.
                int now = width <= 0 ? 0 : width < PastRunsTight ? 2 : width < PastRunsNarrow ? 1 : 0;
                // Resizes that keep the same fit return early, so they don't rebuild the page.
                if (now == fit) return;
                fit = now;
                fill();
            }
        }

        private enum OmSidePick { Long, Short, Both }
    }
}
