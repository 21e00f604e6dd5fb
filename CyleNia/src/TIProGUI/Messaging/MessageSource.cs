using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.Messaging
{
    /// <summary>
    /// One feature that puts messages on screen (Holly's trades...), as registered with
    /// <see cref="MessageRegistry"/>. The message center starts its listener when the user's plan
    /// has the feature (Always) or a promotion for it is running.
    /// </summary>
    public sealed class MessageSource
    {
        public string Id = "";

        /// <summary>The kinds of message the source sends.</summary>
        public IEnumerable<string> Kinds = new string[0];

        /// <summary>The plans that always have this feature.</summary>
        public IEnumerable<MessagePlan> Always = new MessagePlan[0];

        /// <summary>The tag on its promotion cards.</summary>
        public string PromoTag;

        /// <summary>The promotion's call to action when the promotion names none.</summary>
        public string DefaultCta;

        /// <summary>Starts listening; disposing the result stops it.</summary>
        public Func<IMessageContext, IDisposable> Listen;

        /// <summary>Whether the feature's own window is on screen (then its messages are not needed).</summary>
        public Func<bool> OwnWindowOnScreen;

        /// <summary>Opens the source's settings card, or null when it has none.</summary>
        public Action<IMessageContext> OpenSettings;
    }
}
