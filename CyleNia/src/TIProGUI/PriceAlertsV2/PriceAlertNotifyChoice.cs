using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    /// <summary>
    /// Whether a price alert is also sent by email and by text message when it fires, and where to.
    /// </summary>
    public sealed class PriceAlertNotifyChoice
    {
        public bool Email;
        public bool Text;
        public string EmailAddress = "";
        public string Phone = "";

        /// <summary>True when at least one channel is ticked.</summary>
        public bool IsOn { get { return Email || Text; } }

        /// <summary>What will be sent, in words: "Email", "Text", "Email and text" or "Nothing".</summary>
        public string Summary
        {
            get
            {
                if (Email && Text) return "Email and text";
                if (Email) return "Email";
                if (Text) return "Text";
                return "Nothing";
            }
        }

        /// <summary>What is wrong with the ticked channels' addresses, as messages for the user.</summary>
        public List<string> Problems()
        {
            List<string> problems = new List<string>();
            if (Email)
            {
                string address = (EmailAddress ?? "").Trim();
                int at = address.IndexOf('@');
                // One @ with something on both sides, and a dot in the part after it.
                if (at <= 0 || at != address.LastIndexOf('@') || address.IndexOf('.', at) < 0 || address.EndsWith(".")
                    || address.Contains(" "))
                    problems.Add("Enter the email address to send the alert to.");
            }
            if (Text)
            {
                int digits = (Phone ?? "").Count(char.IsDigit);
                if (digits < 10 || digits > 15)
                    problems.Add("Enter the phone number to text, with its area code.");
            }
            return problems;
        }

        public PriceAlertNotifyChoice Clone()
        {
            return new PriceAlertNotifyChoice { Email = Email, Text = Text, EmailAddress = EmailAddress, Phone = Phone };
        }
    }
}
