using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Rules of Twitter text.
    /// </summary>
    public static class TwitterHelper
    {
        // A hashtag is '#' followed by letters, digits or '_' with at least one non-digit.
        private static readonly Regex HASHTAG = new Regex(@"^#(?=\w*[^\W\d])\w+$");

        /// <summary>
        /// True when word is a single valid hashtag such as "#stocks"; "#", "#123" and "a#b" are
        /// not.
        /// </summary>
        public static bool ValidateHashtag(string word)
        {
            return null != word && HASHTAG.IsMatch(word);
        }
    }
}
