/*
 * Bundles a LimitAlert, a PriceAlertDraft and an IsNew flag as plain public fields, with no logic.
 */
using CyleNia.TIProGUI.LimitAlerts;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    public sealed class PriceAlertSave
    {
        public LimitAlert Alert;
        public bool IsNew;
        public PriceAlertDraft Draft;
    }
}
