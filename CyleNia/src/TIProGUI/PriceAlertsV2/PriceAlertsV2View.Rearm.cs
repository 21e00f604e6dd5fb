/*
 * The rearm card works in three steps. BuildRearm wires Cancel and OK and makes one pill per
 * expiry choice. ConfirmRearm keeps only rows that can be rearmed, fills in the title, text,
 * expiry pills and warning, and shows the layer. Picking a pill updates _rearmChoice and the note.
 * OK captures the rows and choice, closes the card and raises RearmConfirmed. _syncing keeps
 * checks set from code from counting as picks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using CyleNia.TIProGUI.ModernCard;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    /// <summary>
    /// The card that turns a fired alert back into a waiting one. It carries its own expiry choice.
    /// </summary>
    public partial class PriceAlertsV2View
    {
        public event Action<IList<PriceAlertRow>, RearmExpiry> RearmConfirmed;

        private void BuildRearm()
        {
            RearmCancel.Click += (s, e) => CloseRearm();
            RearmOk.Click += (s, e) =>
            {
                // Read before CloseRearm, which clears _rearming.
                var rows = _rearming;
                var choice = _rearmChoice;
                // Closed first, so a listener that answers with another card finds this one gone.
                CloseRearm();
                if (rows != null && rows.Count > 0) RearmConfirmed?.Invoke(rows, choice);
            };

            var pill = (Style)FindResource("Mc.PillSmall");
            // Labels and choices are matched by index, so both arrays must keep the same order.
            var labels = new[] { "Keep their time", "No expiry", "Market close", "One week" };
            var choices = new[] { RearmExpiry.Keep, RearmExpiry.Never, RearmExpiry.Close, RearmExpiry.Week };
            for (var i = 0; i < choices.Length; i++)
            {
                var choice = choices[i];
                var button = new RadioButton { Style = pill, Content = labels[i], GroupName = "PaRearmExpiry", Focusable = false };
                AutomationProperties.SetAutomationId(button, "Rearm" + choice);
                // Ignored while ConfirmRearm sets the checks from code.
                button.Checked += (s, e) => { if (_syncing) return; _rearmChoice = choice; ShowRearmNote(); };
                _rearmButtons[choice] = button;
                RearmChoices.Children.Add(button);
            }
        }

        /// <summary>The rearm button: take the fired rows and fill in the card.</summary>
        private void RearmSelected()
        {
            var rows = SelectedRows.Where(PriceAlertRearm.CanRearm).ToList();
            if (rows.Count > 0) ConfirmRearm(rows);
        }

        public bool IsRearmOpen => RearmLayer.Visibility == Visibility.Visible;

        public void ConfirmRearm(IList<PriceAlertRow> rows)
        {
            // A null list counts as empty; with no rearmable rows, or while the view is locked,
            // the card stays closed.
            var fired = (rows ?? new List<PriceAlertRow>()).Where(PriceAlertRearm.CanRearm).ToList();
            if (fired.Count == 0 || IsLocked) return;
            // One clock reading serves the text, the Keep test and the default choice, so they all
            // agree.
            var now = PriceAlertDraft.Clock();
            _rearming = fired;

            // One row gives "Put X back to work?" with its symbol; three rows give "Put 3 alerts
            // back to work?".
            RearmTitle.Text = fired.Count == 1 ? "Put " + fired[0].Symbol + " back to work?" : "Put " + fired.Count + " alerts back to work?";
            RearmText.Text = fired.Count == 1
                ? PriceAlertText.Sentence(fired[0].Symbol, fired[0].Price, fired[0].FromBelow, null, fired[0].InvalidPrice, now)
                    .Replace("Alert when", "It waits again for the moment")
                : "They start waiting again at the same prices, one by one, as if they were new.";

            var resume = PriceAlertRearm.CanKeep(fired, now);
            // Keep is hidden when PriceAlertRearm.CanKeep says the rows cannot resume their time.
            _rearmButtons[RearmExpiry.Keep].Visibility = resume ? Visibility.Visible : Visibility.Collapsed;
            _rearmChoice = PriceAlertRearm.DefaultChoice(fired, now);
            // Checking a pill fires its Checked handler; the flag makes that handler return at
            // once.
            _syncing = true;
            foreach (var pair in _rearmButtons) pair.Value.IsChecked = pair.Key == _rearmChoice;
            _syncing = false;
            ShowRearmNote();

            var hot = PriceAlertRearm.WouldFireAtOnce(fired);
            // With 2 of 5 rows past their level, it reads "2 of them are already past their
            // level…"; zero hides the warning.
            RearmWarning.Text = hot == 0 ? ""
                : fired.Count == 1 ? "The price is already past this level, so it fires again at once. Edit the alert first if you want a new level."
                : hot + " of them are already past their level and fire again at once. Edit them first if you want new levels.";
            RearmWarning.Visibility = hot == 0 ? Visibility.Collapsed : Visibility.Visible;

            RearmLayer.Visibility = Visibility.Visible;
            RearmOk.Focus(); // Enter means the button it is pointing at
        }

        /// <summary>
        /// The sentence under the choices, recomputed whenever the choice changes: what this pick turns into.
        /// </summary>
        private void ShowRearmNote()
        {
            if (_rearming == null) return;
            var now = PriceAlertDraft.Clock();
            var close = PriceAlertDraft.MarketCloseToday();
            string note;
            switch (_rearmChoice)
            {
                case RearmExpiry.Keep: note = "They keep the time they have."; break;
                case RearmExpiry.Never: note = "They wait until they fire or you delete them."; break;
                case RearmExpiry.Close: note = "Until " + PriceAlertText.Moment(PriceAlertDraft.DefaultExpiry(now, close), now) + "."; break;
                // Week takes the market-close expiry and adds seven days to it.
                default: note = "Until " + PriceAlertText.Moment(PriceAlertDraft.DefaultExpiry(now, close).AddDays(7), now) + "."; break;
            }
            // The extra sentence is worded for one row or for several.
            if (PriceAlertRearm.NeedsNewExpiry(_rearming, now))
                note += _rearming.Count == 1 ? " It had run out of time, so it needs a new one." : " Some had run out of time, so they need a new one.";
            RearmExpiryNote.Text = note;
        }

        private void CloseRearm()
        {
            // Clearing _rearming stops ShowRearmNote from running while the card is closed.
            RearmLayer.Visibility = Visibility.Collapsed;
            _rearming = null;
        }

        private void RearmScrim_MouseDown(object sender, MouseButtonEventArgs e) => CloseRearm();
    }
}
