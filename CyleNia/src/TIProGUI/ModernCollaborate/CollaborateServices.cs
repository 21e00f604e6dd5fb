using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using CyleNia.XML;

namespace CyleNia.TIProGUI.ModernCollaborate
{
    /// <summary>
    /// The outcome of posting - <see cref="Message"/> is shown to the user, and
    /// <see cref="Problem"/> colours it.
    /// </summary>
    public sealed class PostOutcome
    {
        public string Message { get; set; }

        /// <summary>
        /// Whether <see cref="Message"/> reports a problem rather than a success.
        /// </summary>
        public bool Problem { get; set; }
    }

    /// <summary>
    /// Everything the dialog reaches outside itself for, backed by the real GUI and
    /// server.
    /// </summary>
    public sealed class CollaborateServices : ICollaborateServices
    {
        /// <summary>
        /// Reads the configuration; <paramref name="done"/> is handed back through the calling
        /// thread's dispatcher.
        /// </summary>
        public void Read(CollaborateRequest request, string config, Action<CollaborateReading> done)
        {
            // The dispatcher is captured here, so this must be called on the thread that should
            // receive the result.
            CollaborateReader.Read(request.Connection, request.Type, config,
                System.Windows.Threading.Dispatcher.CurrentDispatcher, done);
        }


        public string ShortAddress(string link)
        {
            // The configured base is prepended before shortening, so the link passed in is
            // relative to it; a missing node gives an empty base.
            return GuiEnvironment.makeTinyURL(
                XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COLLABORATE_WINDOW"), "LINK_PREFIX"),
                    "BASE", "") + link);
        }

        public string Hashtags()
        {
            // Hashtags the user set take precedence over the configured defaults.
            if (GuiEnvironment.TwitterHashtags.Count > 0)
                return string.Join(" ", GuiEnvironment.TwitterHashtags);
            string defaultHashtags = XmlHelper.PropertyForCulture(
                XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SOCIAL_NETWORKING"),
                    "PHRASES"),
                       "TWITTER_HASH"), "TEXT", "***");
            // "***" is the fallback when no phrase exists, so absent configuration yields no
            // hashtags rather than the placeholder.
            return defaultHashtags == "***" ? "" : defaultHashtags;
        }

        public PostOutcome Post(string post, Control host)
        {
            SocialSettings settings = new SocialSettings();
            //Direct. Only when it can work and when the external composer has not been chosen.
            if (!string.IsNullOrEmpty(settings.oAuthTokenTwitter) && !string.IsNullOrEmpty(settings.oAuthTokenSecretTwitter)
                && !GuiEnvironment.TwitterUseExternalComposer && host != null)
            {
                var request = new TwitterRequest(post, host, null);
                if (request.Success)
                    return new PostOutcome{Message = request.Message};
                // A failed direct post still reaches the user through the composer, and the result
                // stays a problem so both messages are shown.
                var composed = OpenComposer(post);//Falls back and the composer's answer is added.
                return new PostOutcome{Message = (request.Message + " " + composed.Message).Trim(), Problem = true};
            }
            return OpenComposer(post);
        }

        private static PostOutcome OpenComposer(string post)
        {
            try
            {
                Process.Start(CollaborateText.ComposerAddress(post));
                return new PostOutcome{Message = "X is open in your browser with the post. Review it there, then send it."};
            }
            catch (Exception exception)
            {
                return new PostOutcome
                {
                    Message = "The browser could not be opened: " + exception.Message,
                    Problem = true
                };
            }
        }

        public string PrivateListWarning()
        {
            // Null means no warning, never an empty message.
            return GuiEnvironment.WarnOnPrivateList
                ? GuiEnvironment.WarnOnPrivateListMessage : null;//null means no warning
        }

        public string ClipboardText()
        {
            try
            {
                return System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null;//No text on the clipboard is not an error.
            }
            catch (Exception)
            {
                // Any clipboard failure reads as no text, so callers handle it like an empty
                // clipboard.
                return null;//The clipboard can be held by another process.
            }
        }

        public bool SetClipboardText(string text)
        {
            try
            {
                System.Windows.Clipboard.SetText(text);
                return true;
            }
            catch (Exception)
            {
                // Failure is reported rather than thrown, leaving the message to the caller.
                return false;
            }
        }
    }
}
