using System;
using System.Configuration;
using System.Globalization;

namespace CyleNia.TIProGUI.TopListV2
{
    /// <summary>
    /// User settings that hold when the close line was last shown. They are read and
    /// saved by <see cref="UserClosedHeroStore"/>.
    /// </summary>
    public sealed class ClosedHeroSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// When the close line was last shown, as <c>o</c> round-tripped text, stored
        /// UTC. Empty means never shown and is the default.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastShownClose
        {
            get { return (string)this["LastShownClose"]; }
            set { this["LastShownClose"] = value; }
        }

        /// <summary>
        /// Starts true so the first load after changing the bundle carries the
        /// previous settings across. ApplicationSettingsBase has no automatic upgrade.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool UpgradePending
        {
            get { return (bool)this["UpgradePending"]; }
            set { this["UpgradePending"] = value; }
        }
    }

    /// <summary>
    /// Reads and writes the close line's last shown time through
    /// <see cref="ClosedHeroSettings"/>.
    /// </summary>
    public sealed class UserClosedHeroStore : IClosedHeroStore
    {
        /// <summary>The App.config-backed set, seeded by any upgrade that could carry it.</summary>
        private static ClosedHeroSettings Open()
        {
            var settings = new ClosedHeroSettings();

            // The first read after changing a bundle. Copies the previous settings
            // in and commits, so it runs once.
            if (settings.UpgradePending)
            {
                // Upgrade must come before the flag is cleared and saved; saving first would leave
                // nothing to copy and the old settings would be lost for good.
                settings.Upgrade();
                settings.UpgradePending = false;
                settings.Save();
            }

            return settings;
        }

        /// <summary>
        /// A missing or unreadable saved value loads as null, so a never-shown close and a corrupt
        /// setting look the same to callers.
        /// </summary>
        public DateTime? Load() => Parse(Open().LastShownClose);

        public void Save(DateTime closeUtc)
        {
            // Open runs any pending upgrade first, so a save never lands before the previous
            // settings have been carried across.
            var settings = Open();
            settings.LastShownClose = Format(closeUtc);
            settings.Save();
        }

        /// <summary>Writes the time the way Parse reads it back.</summary>
        public static string Format(DateTime closeUtc) =>
            DateTime.SpecifyKind(closeUtc, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture);

        /// <summary>An unreadable value is null rather than a crash.</summary>
        public static DateTime? Parse(string saved)
        {
            // RoundtripKind keeps the Z from "o" as Utc instead of shifting the value to local
            // time during the parse.
            if (!DateTime.TryParse(saved, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
                return null;

            // "o" writes a Z, which parses as Utc. Any other value is converted to
            // UTC, a value with no offset being read as local time.
            return parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
        }
    }
}
