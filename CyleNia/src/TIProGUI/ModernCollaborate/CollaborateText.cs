using System;
using System.Linq;

namespace CyleNia.TIProGUI.ModernCollaborate
{
    /// <summary>
    /// Assembling the post and deciding what a pasted address is, kept free of the form and
    /// the dialog so that the rules are testable on their own.
    /// </summary>
    public static class CollaborateText
    {
        /// <summary>The address a screen is linked to, before any shortening.</summary>
        public static string Link(string linkPrefix, string config)
        {
            return linkPrefix + config;
        }

        /// <summary>
        /// The configuration in a pasted link, with whitespace and the referral suffix removed.
        /// </summary>
        public static string ConfigFrom(string pasted)
        {
            // Whitespace goes first so a link broken across lines still matches the referral
            // suffix.
            return CollaborateForm.FormatConfigString(
                new string((pasted ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace("/?ref=nf", ""));
        }

        /// <summary>
        /// Whether <paramref name="pasted"/> names a cloud save: it starts with <c>code=</c>, or the
        /// address before its <c>?</c> holds <c>Cloud.html</c>, or the query after it starts with
        /// <c>code=</c>.
        /// </summary>
        public static bool IsCloudLink(string pasted)
        {
            string text = new string((pasted ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (text.StartsWith("code=", StringComparison.OrdinalIgnoreCase))
                return true;
            int question = text.IndexOf('?');
            // Zero counts as absent too: a query with no address before it is not a cloud link.
            if (question <= 0)
                return false;
            // "Cloud.html" is only looked for before the "?", so the same text inside a query does
            // not count.
            return text.Substring(0, question).IndexOf("Cloud.html", StringComparison.OrdinalIgnoreCase) >= 0
                || text.Substring(question + 1).StartsWith("code=", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The caller's message, a blank line, then the link - or the link alone when the caller wrote nothing.</summary>
        public static string MessageAndLink(string message, string link)
        {
            message = (message ?? "").Trim();
            link = link ?? "";
            // Trimming first means a message of only spaces gives the bare link.
            return message.Length == 0 ? link : message + Environment.NewLine + Environment.NewLine + link;
        }

        public static string PostText(string message, string shortLink, string hashtags)
        {
            message = (message ?? "").Trim();
            // "$$ " always leads; with no message and no hashtags, "$$ " plus the link remains
            // after trailing spaces are trimmed.
            return ("$$ " + message + (message.Length == 0 ? "" : " ") + shortLink + " " + hashtags).TrimEnd();
        }

        /// <summary>
        /// The address of Twitter's own composer with the post written into it.
        /// </summary>
        public static string ComposerAddress(string post)
        {
            // The whole post is escaped, so spaces, "$" and "#" survive as text.
            return "https://twitter.com/intent/tweet?text=" + Uri.EscapeDataString(post ?? "");
        }
    }
}
