using System;
using System.Text;

namespace CyleNia.TIProGUI.LoginV2
{
    /// <summary>One line with a web address on it, and what the address is.</summary>
    public sealed class LoginLink
    {
        public LoginLink(string text, string address)
        {
            // Null is stored as an empty string.
            Text = text ?? "";
            Address = address ?? "";
        }

        public string Text { get; private set; }
        public string Address { get; private set; }
    }

    /// <summary>
    /// Every word on the log-in screen, worked out once, so the screen and the
    /// harness both read the same words. The application's phrases are used where
    /// they exist, and the rest fall back to built-in English words.
    ///
    /// Accelerator markers (&amp;) are taken out of every phrase that is used here.
    /// </summary>
    public sealed class LoginText
    {
        public string WindowTitle { get; private set; }
        public string Heading { get; private set; }
        public string Mode { get; private set; }
        public string Message { get; private set; }
        public string UserName { get; private set; }
        public string Password { get; private set; }
        public string Save { get; private set; }
        public string Ok { get; private set; }
        public string Cancel { get; private set; }
        public string ShowPassword { get; private set; }
        public string HidePassword { get; private set; }

        public const string EmptyUserName = "Empty user name, re-enter user name.";
        public const string EmptyPassword = "Empty password, re-enter password.";
        public const string BadLogin = "Bad Username or Password";
        public const string CouldNotLogIn = "The login could not be started. Please try again.";

        public static LoginText From(ILoginWorld world)
        {
            var text = new LoginText();
            text.WindowTitle = Pick(world, "WINDOW_TITLE", "Log in to CyleNia Pro");
            text.Heading = Pick(world, "HEADING", "Log in");
            // A trailing colon is dropped, so "Real-Time Mode:" becomes "Real-Time Mode".
            text.Mode = Pick(world, "REALTIME_MODE", "Real-Time Mode").Trim().TrimEnd(':').Trim();
            text.Message = Pick(world, "REALTIME_MODE_MESSAGE", "Log in using your CyleNia user name");
            text.UserName = Pick(world, "USER_NAME", "User Name");
            text.Password = Pick(world, "PASSWORD", "Password");
            text.Save = Pick(world, "SAVE_PASSWORD", "Save User Name and Password");
            text.Ok = Pick(world, "OK", "OK");
            text.Cancel = Pick(world, "CANCEL", "Cancel");
            text.ShowPassword = Pick(world, "SHOW_PASSWORD", "Show password");
            text.HidePassword = Pick(world, "HIDE_PASSWORD", "Hide password");
            return text;
        }

        private static string Pick(ILoginWorld world, string name, string fallback)
        {
            string phrase = null;
            // A lookup that throws is treated as a missing phrase.
            try { phrase = world.Phrase(name); }
            catch (Exception) { }
            phrase = Plain(phrase);
            // A blank phrase or "***" falls back to the English word.
            if (!string.IsNullOrWhiteSpace(phrase) && phrase != "***") return phrase;
            return fallback;
        }

        /// <summary>Takes out accelerator markers and keeps a doubled ampersand as one literal ampersand.</summary>
        public static string Plain(string phrase)
        {
            // Null and empty strings come back unchanged, and Pick then falls back.
            if (string.IsNullOrEmpty(phrase)) return phrase;
            if (phrase.IndexOf('&') < 0) return phrase;

            var output = new StringBuilder(phrase.Length);
            for (int i = 0; i < phrase.Length; i++)
            {
                char c = phrase[i];
                if (c != '&')
                {
                    output.Append(c);
                    continue;
                }
                // "A && B" becomes "A & B", "&Save" becomes "Save", and a trailing lone ampersand
                // is dropped.
                if (i + 1 < phrase.Length && phrase[i + 1] == '&')
                {
                    output.Append('&');
                    i++;
                }
                // A lone accelerator marker is the menu underline, not part of the words.
            }
            return output.ToString();
        }
    }
}
