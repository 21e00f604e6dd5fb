using System.Collections.Generic;

namespace CyleNia.TIProGUI.Messaging
{
    /// <summary>What a source's listener and settings card work through.</summary>
    public interface IMessageContext
    {
        /// <summary>The user's plan now.</summary>
        MessagePlan Plan { get; }

        /// <summary>This source's prefs for the user now.</summary>
        SourcePrefs Prefs { get; }

        /// <summary>Writes the prefs and brings the listeners in line with them.</summary>
        void SavePrefs();

        /// <summary>Whether a message could show now.</summary>
        bool CanShowNow { get; }

        /// <summary>How a message of this kind may be delivered now, if at all.</summary>
        Delivery Receive(string kind);

        /// <summary>Shows a real message; false when it was not shown.</summary>
        bool Deliver(AppMessage message);

        /// <summary>Shows messages as a promotion, within its daily cap.</summary>
        void DeliverPromo(IEnumerable<AppMessage> messages, Promotion promo);
    }
}
