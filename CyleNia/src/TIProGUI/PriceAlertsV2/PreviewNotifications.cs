using System.Collections.Generic;
using CyleNia.TIProGUI.LimitAlerts;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    /// <summary>
    /// Email and text for price alerts in development mode: the card offers both channels and
    /// remembers what was chosen, but nothing is sent.
    /// </summary>
    public sealed class PreviewNotifications : IPriceAlertNotifications
    {
        private readonly Dictionary<string, PriceAlertNotifyChoice> _byAlert = new Dictionary<string, PriceAlertNotifyChoice>();
        private PriceAlertNotifyChoice _last;

        /// <param name="server">The server a live implementation sends through; the preview
        /// sends nothing, so it is not used.</param>
        public PreviewNotifications(IPriceAlertServer server)
        {
        }

        public PriceAlertChannels Supported { get { return PriceAlertChannels.Email | PriceAlertChannels.Text; } }

        public bool IsPreview { get { return true; } }

        public PriceAlertNotifyChoice ChoiceFor(string alertId)
        {
            PriceAlertNotifyChoice choice;
            return alertId != null && _byAlert.TryGetValue(alertId, out choice) ? choice.Clone() : null;
        }

        public PriceAlertNotifyChoice LastUsed()
        {
            return _last == null ? null : _last.Clone();
        }

        /// <summary>
        /// Remembers the choice for the alert and as the last one used; sends nothing.
        /// </summary>
        public void Send(LimitAlert alert, PriceAlertNotifyChoice choice)
        {
            if (alert == null || choice == null) return;
            if (!string.IsNullOrEmpty(alert.Id)) _byAlert[alert.Id] = choice.Clone();
            if (choice.IsOn) _last = choice.Clone();
            SupportUploadLogger.Log("Price alert preview: " + choice.Summary + " for " + alert.Symbol + " (nothing sent)");
        }
    }
}
