/*
 * Turns text someone typed or pasted into a WelcomeAction that the Welcome page keeps. It checks,
 * in order, for a tipro: command, then for something shaped like a web address, then for a cloud
 * code. On success the problem is "". On failure it returns WelcomeAction.None with a message
 * meant for the user.
 */
using System;
using System.Text.RegularExpressions;
using CyleNia.TIProGUI.ChannelBarV2;
using CyleNia.TIProGUI.WelcomeV2;

namespace CyleNia.TIProGUI.WelcomeV2
{
    public static class WelcomeTargets
    {
        /// <summary>
        /// The whole string must be 16 to 64 hex digits to count as a bare cloud code.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex BareCode =
            new System.Text.RegularExpressions.Regex(@"^[A-Fa-f0-9]{16,64}$", RegexOptions.CultureInvariant);

        /// <summary>What to keep for a target someone typed or pasted. Returns WelcomeAction.None and a problem when it is not recognisable.</summary>
        public static WelcomeAction Parse(string text, out string problem)
        {
            problem = "";
            string t = (text ?? "").Trim();
            if (t == "") { problem = "Type a web address, or paste a cloud link or code."; return WelcomeAction.None; }

            // tipro: commands are handled first, so they are never judged as web addresses.
            if (t.StartsWith("tipro:", StringComparison.OrdinalIgnoreCase))
            {
                ChannelCommand c = ChannelCommand.Parse(t);
                // A cloud action is created with an empty second argument.
                if (c != null && c.Kind == ChannelCommandKind.Code && c.Code != "") return WelcomeAction.Cloud(c.Code, "");
                if (c != null && c.Kind == ChannelCommandKind.Link && ChannelLauncher.IsWebAddress(c.Url)) return WelcomeAction.Link(c.Url);
                problem = "Only cloud links and web links can be kept here."; return WelcomeAction.None;
            }
            // Text that looks like an address but is not accepted gets the http/https hint rather
            // than the generic message.
            if (ChannelBarWindowV2.LooksLikeWebAddress(t))
            {
                if (ChannelLauncher.IsWebAddress(t)) return WelcomeAction.Link(t);
                problem = "A web address starts with http:// or https://."; return WelcomeAction.None;
            }
            // The cloud path is tried only for text containing "code=" or "cloud", or for bare
            // hex. If CodeFor still finds no code, the generic message follows.
            if (t.IndexOf("code=", StringComparison.OrdinalIgnoreCase) >= 0 ||
                t.IndexOf("cloud", StringComparison.OrdinalIgnoreCase) >= 0 || BareCode.IsMatch(t))
            {
                string code = ChannelCommand.CodeFor(t);
                if (code != "") return WelcomeAction.Cloud(code, "");
            }
            problem = "That does not look like a web address or a cloud link. Paste the link or code you were given.";
            return WelcomeAction.None;
        }
    }
}
