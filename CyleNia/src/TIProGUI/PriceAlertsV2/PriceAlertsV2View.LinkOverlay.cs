/*
 * Exposes the link picker overlay: showing and hiding go straight to linkOverlay, and its choice
 * and manage requests are passed on as this view's LinkChosen and LinkManageRequested events.
 */
using System;
using System.Collections.Generic;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    public partial class PriceAlertsV2View
    {
        public event Action<LinkChannelChoice> LinkChosen;
        public event Action LinkManageRequested;

        public void ShowLinkPicker(string status, IReadOnlyList<LinkChannelChoice> items) => linkOverlay.Show(status, items);
        public void HideLinkPicker() => linkOverlay.Close();
        public bool LinkPickerIsUp => linkOverlay.Visibility == System.Windows.Visibility.Visible;

        private void LinkOverlay_Chosen(LinkChannelChoice choice) => LinkChosen?.Invoke(choice);
        private void LinkOverlay_ManageRequested() => LinkManageRequested?.Invoke();
    }
}
