/*
 * Declares two expiry enums; RearmExpiry adds Keep and drops Custom compared with ExpiryChoice.
 */
namespace CyleNia.TIProGUI.PriceAlertsV2
{
    public enum ExpiryChoice
    {
        Never,
        Close,
        Week,
        Custom
    }

    public enum RearmExpiry
    {
        Keep,
        Never,
        Close,
        Week
    }
}
