using CyleNia.BridaNo.LimitAlerts;

namespace CyleNia.BridaNo.PriceAlertsV2
{
    /// <summary>
    /// Plain holder class; fields are public, not properties, and unvalidated.
    /// </summary>
    public sealed class PriceAlertSave
    {
        public LimitAlert Alert;
        public bool IsNew;
        public PriceAlertDraft Draft;
    }
}
