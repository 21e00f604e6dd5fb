using System;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>Asks the assistant one question from inside a config page's own box.</summary>
    public interface IConfigInlineAsk
    {
        /// <summary>
        /// Sends the words; done gets the answer on the UI thread. forThisWindow reads the words
        /// as a change to the window being set up.
        /// </summary>
        void Ask(string words, Action<InlineAnswer> done, bool forThisWindow = false);
    }
}
