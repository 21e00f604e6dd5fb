using System.Configuration;

namespace CyleNia.TIProGUI.ToolbarV2
{
    /// Typed settings for the experimental toolbar: whether the shell replaces
    /// the WinForms ToolStrip, and the one-shot upgrade flag.
    public sealed class ToolbarV2Settings : ApplicationSettingsBase
    {
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool On
        {
            get { return (bool)this["On"]; }
            set { this["On"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool UpgradePending
        {
            get { return (bool)this["UpgradePending"]; }
            set { this["UpgradePending"] = value; }
        }
    }

    /// The user's saved choice.
    public sealed class UserToolbarChoice : IToolbarChoice
    {
        private static ToolbarV2Settings Open()
        {
            var settings = new ToolbarV2Settings();
            // Carry settings over from a previous version once.
            if (settings.UpgradePending)
            {
                settings.Upgrade();
                settings.UpgradePending = false;
                settings.Save();
            }
            return settings;
        }

        /// <summary>
        /// Each load and save opens settings afresh, so the upgrade check runs on every call but
        /// acts only once.
        /// </summary>
        public bool Load() => Open().On;

        public void Save(bool on)
        {
            var settings = Open();
            settings.On = on;
            settings.Save();
        }
    }
}
