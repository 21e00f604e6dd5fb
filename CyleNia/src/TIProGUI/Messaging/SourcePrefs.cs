using System.Collections.Generic;
using System.Globalization;

namespace CyleNia.TIProGUI.Messaging
{
    /// <summary>One source's settings for one user: on or off, promotions stopped, and its own options.</summary>
    public sealed class SourcePrefs
    {
        /// <summary>The feature's messages are on; they are until the user turns them off.</summary>
        public bool On = true;

        /// <summary>The user asked for no more promotions from this source.</summary>
        public bool PromoStopped;

        /// <summary>The source's own options, by name.</summary>
        public readonly Dictionary<string, string> Options = new Dictionary<string, string>();

        /// <summary>An option as a number, or the fallback when it is missing or not a number.</summary>
        public int OptionInt(string name, int fallback)
        {
            string text;
            int value;
            return Options.TryGetValue(name, out text)
                && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        public void SetOption(string name, int value)
        {
            Options[name] = value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
