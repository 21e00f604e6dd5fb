using CyleNia.TIProGUI.LimitAlerts;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    /// <summary>
    /// Email and text for each price alert.
    /// </summary>
    public interface IPriceAlertNotifications
    {
        /// <summary>
        /// Channels this account can use; a choice outside these cannot be sent.
        /// </summary>
        PriceAlertChannels Supported { get; }

        bool IsPreview { get; }

        /// <summary>
        /// The saved email and text choice for one alert, by its id.
        /// </summary>
        PriceAlertNotifyChoice ChoiceFor(string alertId);

        PriceAlertNotifyChoice LastUsed();

        /// <summary>
        /// Delivers the alert through the channels the choice selects.
        /// </summary>
        void Send(LimitAlert alert, PriceAlertNotifyChoice choice);
    }
}
