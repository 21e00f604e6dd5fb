using SpeechLib = global::System.Speech.Synthesis;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernActions;
using CyleNia.TIProGUI.ModernCard;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    /// <summary>
    ///  The Actions card, shown over the window or floating in a window of its own.
    /// </summary>
    public partial class PriceAlertsV2View
    {
        /// <summary>
        /// Built the first time it is used, then reused, so floating state lasts between openings.
        /// </summary>
        private FloatingCard ActionsFloating => _actionsFloating ?? (_actionsFloating = new FloatingCard("Actions", this, actionsCard, () => ThemePalette));

        private void InitActions()
        {
            // Applies through whatever callback the latest ShowActions gave; after closing it goes
            // nowhere.
            actionsCard.Applied += chosen => _actionsApply?.Invoke(chosen);
            actionsCard.Closed += CloseActions;
        }

        public bool ActionsOpen => ActionsLayer.Visibility == Visibility.Visible || _actionsFloating != null && _actionsFloating.IsFloating;

        /// <summary>
        /// The Actions card's own window while it floats, otherwise null.
        /// </summary>
        public CardWindow ActionsWindow => _actionsFloating?.Window;

        /// <summary>The Actions card itself.</summary>
        public ActionsCardView ActionsCard => actionsCard;

        public void ShowActions(ActionsCardRequest request, Action<Actions> apply)
        {
            // A floating card is brought forward instead of being opened a second time.
            if (ActionsFloating.IsFloating)
            {
                ActionsFloating.Window.BringForward();
                return;
            }
            // Already showing over the window: the first request and its callback stay.
            if (ActionsLayer.Visibility == Visibility.Visible) return;
            _actionsApply = apply;
            actionsCard.Show(request);
            // The card is filled before it tries to float; if it floats, the overlay stays hidden,
            // otherwise it is shown in place.
            if (ActionsFloating.TryOpen("Actions" + (string.IsNullOrEmpty(request.WindowName) ? "" : " - " + request.WindowName), new Size(480, 560), new Size(380, 340), null))
            {
                ActionsLayer.Visibility = Visibility.Collapsed;
                return;
            }
            ActionsLayer.Visibility = Visibility.Visible;
        }

        public void CloseActions()
        {
            ActionsLayer.Visibility = Visibility.Collapsed;
            _actionsApply = null;
            // Closes the floating window too, so one call ends both presentations.
            _actionsFloating?.Close();
        }

        private void ActionsScrim_MouseDown(object sender, MouseButtonEventArgs e) => CloseActions();

        private void ActionsLayer_SizeChanged(object sender, SizeChangedEventArgs e)
            => actionsCard.MaxHeight = Math.Max(260, ActionsLayer.ActualHeight - 32);

        /// <summary>
        ///  Shows the actions state on the rail's sound button: its description, and the accent colour when lit.
        /// </summary>
        public void SetActionsState(string description, bool lit)
        {
            AwRail.SetDescription(btnRailSound, description);
            // A resource reference, so the colour follows later theme changes.
            btnRailSound.SetResourceReference(Control.ForegroundProperty, lit ? "AccentBrush" : "TextMutedBrush");
        }
    }
}
