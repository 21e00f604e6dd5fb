using System;
using System.Configuration;
using System.Globalization;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.ExitDialogV2 {

    /// <summary>
    /// How many weekdays in a row they have opened the program: how many mornings.
    /// </summary>
    public static class DayStreak {
        /// Set by <see cref="RecordToday"/>.
        public static int Current { get; private set; }

        /// True, on the first run of the day. That is when the recap may have news.
        public static bool FirstRunToday { get; private set; }

        /// <summary>
        /// Call once, as the program starts. Grows at most one, per day.
        /// </summary>
        public static int RecordToday() {
            // This is reset first, so a failure below leaves it false and the recap then does not
            // treat the run as the first of the day.
            FirstRunToday = false;
            try {
                var settings = Open();
                var today = DateTime.Today;
                var lastDay = ParseDay(settings.LastDay);
                var count = Next(lastDay, settings.Days, today);
                // The record is saved only when the day moves forward. If the clock goes back to
                // an earlier day, the count is kept and nothing is written.
                if (!lastDay.HasValue || today > lastDay.Value) {
                    settings.LastDay = FormatDay(today);
                    settings.Days = count;
                    settings.Save();
                    FirstRunToday = true;
                }
                Current = count;
            } catch (Exception ex) {
                ex.ToString();
                Current = 0;
            }
            return Current;
        }

        /// <summary>
        /// What the saved record becomes, on a day they ran the program. By weekday, and it does
        /// not include today, so the arithmetic is the same whatever time they looked.
        /// </summary>
        public static int Next(DateTime? lastDay, int days, DateTime today) {
            today = today.Date;
            // A missing or unreadable day, or a stored count below 1, starts the streak again at
            // 1.
            if (!lastDay.HasValue || days < 1) return 1;
            var last = lastDay.Value.Date;
            if (today <= last) return days;                 // more than once today: the same day
            // a missed weekday does not end it: Friday and Monday run on as one
            return MissedWeekdays(last, today) > 1 ? 1 : days + 1;
        }

        public static int MissedWeekdays(DateTime from, DateTime to) {
            var missed = 0;
            for (var day = from.Date.AddDays(1); day < to.Date; day = day.AddDays(1)) {
                if (day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday) missed++;
                // The count stops at 2, because callers only compare it against 1; the return
                // value is never above 2.
                if (missed > 1) break;
            }
            return missed;
        }


        public static string Line(int days) {
            // A streak of 0 or 1 gives null, so there is no line to show.
            return days < 2 ? null : days.ToString(CultureInfo.InvariantCulture) + " days in a row";
        }

        static DayStreakSettings Open() {
            var settings = new DayStreakSettings();
            // Upgrade carries the settings forward from an earlier build's store. The flag
            // defaults to true, so this runs once for each new store.
            if (settings.UpgradePending) {
                settings.Upgrade();
                settings.UpgradePending = false;
                settings.Save();
            }
            return settings;
        }

        static DateTime? ParseDay(string text) {
            DateTime day;
            return DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out day) ? day : (DateTime?)null;
        }

        static string FormatDay(DateTime day) {
            return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }

    public sealed class DayStreakSettings : ApplicationSettingsBase {
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastDay {
            get { return (string)this["LastDay"]; }
            set { this["LastDay"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int Days {
            get { return (int)this["Days"]; }
            set { this["Days"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool UpgradePending {
            get { return (bool)this["UpgradePending"]; }
            set { this["UpgradePending"] = value; }
        }
    }

    public static class ExitChoices {
        /// Which of the three answers the code knows, in the words it gave the user.
        public static DialogResult ToDialogResult(ExitChoice choice) {
            switch (choice) {
                case ExitChoice.OpenNextTime:   return DialogResult.Yes;
                case ExitChoice.KeepLastSaved:  return DialogResult.No;
                default:                        return DialogResult.Cancel;
            }
        }
    }
}
