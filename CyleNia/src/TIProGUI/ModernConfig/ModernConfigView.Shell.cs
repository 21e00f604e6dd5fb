/*
 * Alert-page actions of the config view: passing notices that clear themselves, turning alerts on
 * and off from guide cards, and building the alert guide. The card actions change the alert
 * strategy held in _work through Mutate, then rebuild the alert lists. BuildAlertExplore makes the
 * goal buttons only once, then on each call picks alert concepts by search, by the Popular list,
 * by All or by the chosen goal's families, and shows a capped number of cards. It reads the view's
 * state _alertGoal, _alertGoalShowAll and _buildingAlertGoals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CyleNia.ZenbeLio.Configuration;

namespace CyleNia.TIProGUI.ModernConfig
{
    public partial class ModernConfigView
    {
        /// <summary>How long a passing notice stays before it clears itself.</summary>
        private static readonly TimeSpan PassingNoticeTime = TimeSpan.FromSeconds(6);

        /// <summary>
        /// Clears a passing notice after a few seconds, unless another notice has taken its place
        /// by then.
        /// </summary>
        private void ClearNoticeLater(string text)
        {
            // Each notice gets its own timer, which keeps the text it was started with, so a later
            // notice with different text is not wiped by an earlier timer.
            var timer = new DispatcherTimer { Interval = PassingNoticeTime };
            timer.Tick += (s, e) =>
            {
                // Stopped first so the tick runs only once.
                timer.Stop();
                if (txtNotice.Text == text) txtNotice.Text = "";
            };
            timer.Start();
        }

        /// <summary>The "Turn on" of an alert card: adds the alert and says so, with the way back.</summary>
        private void TurnOnFromCard(string code)
        {
            // Only an alert strategy can take alerts; a null code is looked up as "", and an
            // unknown code does nothing.
            if (!(_work is AlertStrategy strategy) || !_alertByCode.TryGetValue(code ?? "", out Alert alert)) return;
            // An alert that is already on only gets a notice; the setup is not changed.
            if (strategy.Alerts.Contains(alert))
            {
                Notice(alert.Description + " is already on.");
                return;
            }
            AddAlert(code);
            Notice("Turned on " + alert.Description + ". Undo turns it off.");
        }

        /// <summary>The "Turn off" of a concept's card: takes every bar size of the concept out of the setup.</summary>
        private void TurnOffFromCard(AlertGroup group)
        {
            if (group == null || !(_work is AlertStrategy strategy)) return;
            // Only members now in the setup are taken out, so the notice and the change cover just
            // those.
            List<Alert> on = group.Members.Where(strategy.Alerts.Contains).ToList();
            // Nothing of the concept is on: no change and no notice.
            if (on.Count == 0) return;
            // Mutate gets the change first and then the refresh; each alert's AlertQuality entry
            // goes out with it.
            Mutate(() =>
            {
                foreach (Alert alert in on)
                {
                    strategy.Alerts.Remove(alert);
                    strategy.AlertQuality.Remove(alert);
                }
            }, () => { RebuildAlerts(); SyncAdded(); });
            Notice("Turned off " + group.Concept + ". Undo turns it back on.");
        }

        /// <summary>
        /// The alert guide: the goal buttons, then one card per alert concept of the chosen goal
        /// (or of the search), each with its plain explanation, help, and Turn on / Turn off.
        /// </summary>
        private void BuildAlertExplore(string term, bool searching, List<Alert> alerts, HashSet<Alert> shown, Func<AlertGroup, bool> matches)
        {
            if (alertGoals == null) return;

            // The buttons are made only while the panel is empty; later calls keep them and only
            // redo the cards.
            if (alertGoals.Children.Count == 0)
            {
                // The flag stays raised while the buttons are made, and the finally lowers it even
                // when FindResource throws.
                _buildingAlertGoals = true;
                try
                {
                    foreach (var goal in AlertGuide.Goals)
                    {
                        alertGoals.Children.Add(new RadioButton
                        {
                            Content = goal.Title,
                            Tag = goal.Key,
                            GroupName = "mcalertgoal",
                            Style = (Style)FindResource("Mc.Segment"),
                            ToolTip = goal.Blurb,
                            IsChecked = goal.Key == _alertGoal
                        });
                    }
                    // Handlers go on only once every button exists, as for the filter goals.
                    foreach (var rb in alertGoals.Children.OfType<RadioButton>())
                        rb.Checked += AlertGoal_Checked;
                }
                finally { _buildingAlertGoals = false; }
            }

            var chosen = AlertGuide.Goal(_alertGoal);
            lblAlertExplore.Text = searching ? "Alerts for \"" + term + "\"" : "What are you looking for?";
            lblAlertExplore.Visibility = searching ? Visibility.Visible : Visibility.Collapsed;
            txtAlertGoal.Text = chosen.Blurb;
            FoldAlertGoals(searching, chosen.Title);
            alertGuideCards.Children.Clear();
            btnAlertGoalMore.Visibility = Visibility.Collapsed;

            // The caller's matches filter applies before any goal or search choice.
            List<AlertGroup> groups = AlertGroups(alerts).Where(matches).ToList();
            List<AlertGroup> picked;
            // A search keeps a concept when its concept or family text matches, or any member's
            // description does.
            if (searching)
                picked = groups.Where(g => ClassicSearch.MatchesOrContains(term, g.Concept, g.Family)
                        || g.Members.Any(a => ClassicSearch.MatchesOrContains(term, a.Description)))
                    .ToList();
            else if (chosen.Key == AlertGuide.PopularKey)
                picked = AlertGuide.PopularConcepts
                    .Select(c => groups.FirstOrDefault(g => string.Equals(g.Concept, c, StringComparison.OrdinalIgnoreCase)))
                    .Where(g => g != null)
                    .Distinct()
                    .ToList();
            else if (chosen.Key == AlertGuide.AllKey)
                picked = groups.OrderBy(g => Array.IndexOf(AlertCatalog.Families, g.Family)).ToList();
            else
                picked = groups.Where(g => chosen.Families.Contains(g.Family)).ToList();

            // The no-match label is only for searches; an empty goal instead gets a card whose
            // button checks the All goal.
            txtNoAlertMatch.Visibility = searching && picked.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (!searching && picked.Count == 0)
            {
                alertGuideCards.Children.Add(GoalEmpty(
                    "No alert here on this server yet.",
                    "Show all alerts", () =>
                    {
                        foreach (var rb in alertGoals.Children.OfType<RadioButton>())
                            if ((string)rb.Tag == AlertGuide.AllKey) rb.IsChecked = true;
                    }));
                return;
            }

            // Searches and "show all" stop at 200 cards; otherwise AlertGoalCardsShown cards show.
            var visible = searching || _alertGoalShowAll ? picked.Take(200) : picked.Take(AlertGoalCardsShown);
            int n = 0;
            foreach (AlertGroup group in visible)
            {
                // Copied to locals so each card's actions keep their own alert.
                AlertGroup mine = group;
                // A card stands for its group's Default alert, which gives its code, tags, icon,
                // help and explanation; n numbers the cards for AlertBrush, and a card counts as
                // on when any member of the group is in shown.
                Alert alert = group.Default;
                string code = alert.InternalCode;
                AlertTags tags = TagsOf(code);
                ChannelIcon icon = AlertCatalog.IconFor(tags);
                alertGuideCards.Children.Add(GuideCard(
                    group.Concept, tags.Minutes.HasValue ? tags.TimeframeText : null,
                    AlertGuide.Explain(alert.Description), icon, AlertBrush(group.Direction, 0, n++, icon),
                    () => GuiEnvironment.gotoHelpForAlert(code),
                    () => TurnOnFromCard(code),
                    group.Members.Any(shown.Contains), null, false,
                    () => TurnOffFromCard(mine)));
            }

            // With a cap of 12 and 30 concepts picked, 12 cards show and the button reads "Show
            // all 30" followed by the goal's title in lower case.
            if (!searching && !_alertGoalShowAll && picked.Count > AlertGoalCardsShown)
            {
                btnAlertGoalMore.Content = "Show all " + picked.Count + " " + chosen.Title.ToLowerInvariant();
                btnAlertGoalMore.Visibility = Visibility.Visible;
            }
        }
    }
}
