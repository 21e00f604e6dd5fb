using System.Collections.Generic;

namespace CyleNia.TIProGUI.OptionsV2
{
    /// <summary>
    /// What the options dialog stands on: the settings as they are now and the place they
    /// are written back to, the default buttons and hashtags, the editors and pages it hands
    /// off to, and the log.
    /// </summary>
    public interface IOptionsWorld
    {
        /// <summary>The settings as the program has them now.</summary>
        OptionsValues Read();

        /// <summary>Makes these the program's settings and keeps them.</summary>
        void Write(OptionsValues values);

        /// <summary>The quick buttons that come with the application.</summary>
        IList<QuickButtonSetup> DefaultButtons();

        /// <summary>
        /// Opens the quick-button editor on a setup; the saved setup, or null when the editor
        /// was cancelled.
        /// </summary>
        QuickButtonSetup EditButton(string mode, QuickButtonSetup button);

        /// <summary>The hashtags a post gets when the user has none of their own.</summary>
        IList<string> DefaultHashtags { get; }

        /// <summary>Opens the X (Twitter) sign-in.</summary>
        void ConfigureX();

        void OpenUpgradePage();

        void Log(string message);
    }
}
