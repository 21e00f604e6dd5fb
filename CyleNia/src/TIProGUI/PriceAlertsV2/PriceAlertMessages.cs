using System.Globalization;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    /// <summary>
    /// The wording of the email and text message a fired price alert is sent with.
    /// </summary>
    public static class PriceAlertMessages
    {
        /// <summary>
        /// The email's subject, e.g. "AAPL rose to 189.20"; empty without a symbol or a price.
        /// </summary>
        public static string ExampleSubject(string symbol, double? price, bool fromBelow)
        {
            if (string.IsNullOrEmpty(symbol) || !price.HasValue) return "";
            return symbol + (fromBelow ? " rose to " : " fell to ") + Price(price.Value);
        }

        /// <summary>
        /// The text message, e.g. "Price alert: AAPL rose to 189.20 (was 185.00 when set)"; empty
        /// without a symbol or a price.
        /// </summary>
        public static string ExampleText(string symbol, double? price, bool fromBelow, double? current)
        {
            string subject = ExampleSubject(symbol, price, fromBelow);
            if (subject.Length == 0) return "";
            return "Price alert: " + subject + (current.HasValue ? " (was " + Price(current.Value) + " when set)" : "");
        }

        private static string Price(double value)
        {
            return value.ToString(value < 1 ? "0.0000" : "0.00", CultureInfo.CurrentCulture);
        }
    }
}
