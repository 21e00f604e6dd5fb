/*
 * Tracks XP, daily streaks, a three-window daily goal and one-time badges for assistant actions,
 * and stores that state as XML attributes. Record is the only method that changes the counts. It
 * rolls the day over, which extends or restarts the streak, then adds the action's XP and counter,
 * and passes each badge threshold to Award, which reports a badge only the first time its id
 * enters the set. The returned EngagementReward holds what that one call earned plus the running
 * totals after it. WriteTo and ReadFrom use the same attribute names, and ReadFrom turns
 * unparseable or negative numbers into zero.
 */
using System;
using System.Collections.Generic;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>One thing that earned its reward, named.</summary>
    public sealed class EngagementBadge
    {
        public string Id { get; }
        public string Title { get; }
        public string Description { get; }

        public EngagementBadge(string id, string title, string description)
        {
            Id = id; Title = title; Description = description;
        }
    }

    /// <summary>What one action earned, for the toast to show (or withhold).</summary>
    public sealed class EngagementReward
    {
        /// <summary>
        /// Xp is what this single call earned, while TotalXp and Streak are copied in after the
        /// call has been applied, so they already include it.
        /// </summary>
        public int Xp;
        public int TotalXp;
        public int Streak;
        public bool StreakStarted;
        public bool GoalJustMet;
        /// <summary>
        /// Holds only badges newly awarded by the call that built this reward, never ones held
        /// before.
        /// </summary>
        public List<EngagementBadge> Badges = new List<EngagementBadge>();

        /// <summary>
        /// An opening is a small thing and gets a small toast. A badge, a met goal, or a
        /// streak extended today to two days or more is big.
        /// </summary>
        public bool IsBig => Badges.Count > 0 || GoalJustMet || StreakStarted && Streak > 1;
    }

    /// <summary>
    /// XP, streaks, the daily goal and badges for the assistant.
    ///
    /// Every reward is earned by using the app, never paid for. Nothing here touches the
    /// network or the disk; the store keeps it.
    /// </summary>
    public sealed class AssistantEngagement
    {
        /// <summary>A day with one window in it is a visiting day. A day with three is used.</summary>
        public const int DailyGoal = 3;

        /// <summary>
        /// Record adds at most one of these per call, so a window, a rating and a question give 10
        /// + 5 + 2 = 17 XP.
        /// </summary>
        public const int XpAsked = 2;
        public const int XpWindowOpened = 10;
        public const int XpRated = 5;
        public const int XpRefined = 3;

        public static readonly EngagementBadge FirstTopList = new EngagementBadge("FIRST_TOP_LIST", "First Top List",
            "Holly built your first top list.");
        public static readonly EngagementBadge FirstAlert = new EngagementBadge("FIRST_ALERT", "First Alert Window",
            "Holly built your first alert window.");
        public static readonly EngagementBadge GapHunter = new EngagementBadge("GAP_HUNTER", "Gap Hunter",
            "Three gap scans built.");
        public static readonly EngagementBadge Tuner = new EngagementBadge("TUNER", "Fine Tuner",
            "Five changes asked of a setup.");
        public static readonly EngagementBadge FeedbackHero = new EngagementBadge("FEEDBACK_HERO", "Feedback Hero",
            "Ten answers rated. Holly learns from every one.");
        public static readonly EngagementBadge OnFire = new EngagementBadge("ON_FIRE", "On Fire",
            "A three-day streak.");
        public static readonly EngagementBadge WeekStrong = new EngagementBadge("WEEK_STRONG", "Week Strong",
            "A seven-day streak.");
        public static readonly EngagementBadge GoalGetter = new EngagementBadge("GOAL_GETTER", "Goal Getter",
            "The day's goal met.");

        /// <summary>
        /// Record checks the same eight badges, each one through its own Award call.
        /// </summary>
        public static readonly IReadOnlyList<EngagementBadge> AllBadges = new[]
        {
            FirstTopList, FirstAlert, GapHunter, Tuner, FeedbackHero, OnFire, WeekStrong, GoalGetter,
        };

        public int TotalXp { get; private set; }
        public int Streak { get; private set; }
        public int BestStreak { get; private set; }
        public DateTime? LastDay { get; private set; }
        public int WindowsToday { get; private set; }
        public int TopLists { get; private set; }
        public int Alerts { get; private set; }
        public int GapWindows { get; private set; }
        public int Ratings { get; private set; }
        public int Refinements { get; private set; }
        public IReadOnlyCollection<string> BadgeIds => _badges;

        readonly HashSet<string> _badges = new HashSet<string>(StringComparer.Ordinal);

        public bool Has(EngagementBadge badge) => _badges.Contains(badge.Id);

        /// <summary>Today's progress, read without recording anything.</summary>
        public int WindowsOn(DateTime now) => LastDay.HasValue && LastDay.Value == now.Date ? WindowsToday : 0;

        /// <summary>
        /// A streak still shows on the day after LastDay, because an action that day would still
        /// extend it. With LastDay on Monday and Streak 4, Tuesday reads 4 and Wednesday reads 0.
        /// </summary>
        public int StreakOn(DateTime now)
        {
            if (!LastDay.HasValue) return 0;
            return (now.Date - LastDay.Value).Days <= 1 ? Streak : 0;
        }

        /// <summary>
        /// Records one action: starts or extends the day's streak, adds its XP, counts it,
        /// and awards every badge it has just earned.
        /// </summary>
        public EngagementReward Record(EngagementAction action, DateTime now, ZenbeLio.Configuration.ConfigurationType? kind = null, bool aboutGaps = false)
        {
            var reward = new EngagementReward();
            var today = now.Date;

            // The rollover runs on the first action of each calendar day. A now earlier than
            // LastDay also lands here, with a negative day count, so the streak restarts at 1.
            if (!LastDay.HasValue || LastDay.Value != today)
            {
                // Yesterday's unbroken day extends the streak. Missing a day starts it over:
                // "streaks" that survive forever stop being a reason to open the app.
                Streak = LastDay.HasValue && (today - LastDay.Value).Days == 1 ? Streak + 1 : 1;
                // Streak falls back to 1 after a missed day, so BestStreak is the only record of
                // the highest run.
                BestStreak = Math.Max(BestStreak, Streak);
                WindowsToday = 0;
                LastDay = today;
                // Set on every first action of a day, even a restart at 1. IsBig counts it as big
                // only when Streak is above 1.
                reward.StreakStarted = true;
            }

            switch (action)
            {
                case EngagementAction.Asked:
                    reward.Xp = XpAsked;
                    break;

                case EngagementAction.WindowOpened:
                    reward.Xp = XpWindowOpened;
                    WindowsToday++;
                    // This is equality, so only the third window of a day meets the goal, and the
                    // fourth and later windows do not raise it again.
                    if (WindowsToday == DailyGoal)
                        reward.GoalJustMet = true;
                    // Any other kind, including null, counts as a top list.
                    if (kind == ZenbeLio.Configuration.ConfigurationType.Alerts)
                        Alerts++;
                    else
                        TopLists++;
                    // aboutGaps is read only for WindowOpened and ignored for every other action.
                    if (aboutGaps) GapWindows++;
                    break;

                case EngagementAction.Rated:
                    reward.Xp = XpRated;
                    Ratings++;
                    break;

                case EngagementAction.Refined:
                    reward.Xp = XpRefined;
                    Refinements++;
                    break;
            }

            TotalXp += reward.Xp;

            // The counters are cumulative, so each badge is reported on the call that first
            // crosses its threshold. The tenth rating puts FeedbackHero in Badges, and the
            // eleventh adds nothing.
            Award(reward, FirstTopList, TopLists >= 1);
            Award(reward, FirstAlert, Alerts >= 1);
            Award(reward, GapHunter, GapWindows >= 3);
            Award(reward, Tuner, Refinements >= 5);
            Award(reward, FeedbackHero, Ratings >= 10);
            // This is checked on every action, not only at rollover, so a streak restored by
            // ReadFrom can still award it on a later call.
            Award(reward, OnFire, Streak >= 3);
            Award(reward, WeekStrong, Streak >= 7);
            // GoalJustMet is true only on a day's third window, so GoalGetter is reported the
            // first day that happens and never again.
            Award(reward, GoalGetter, reward.GoalJustMet);

            reward.TotalXp = TotalXp;
            reward.Streak = Streak;
            return reward;
        }

        void Award(EngagementReward reward, EngagementBadge badge, bool earned)
        {
            if (!earned) return;
            // HashSet.Add returns false for an id already held, which keeps repeated thresholds
            // from reporting a badge twice.
            if (_badges.Add(badge.Id)) reward.Badges.Add(badge);
        }

        /// <summary>"Gap" is the word that makes a window a gap scan, whoever means it by it.</summary>
        public static bool IsAboutGaps(string text) =>
            !string.IsNullOrEmpty(text) && System.Text.RegularExpressions.Regex.IsMatch(text, @"\bgap", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Badge ids are sorted ordinally, so the same set always writes the same string. LAST_DAY
        /// is written empty when there has never been an action.
        /// </summary>
        public void WriteTo(System.Xml.XmlElement element)
        {
            element.SetAttribute("XP", TotalXp.ToString());
            element.SetAttribute("STREAK", Streak.ToString());
            element.SetAttribute("BEST_STREAK", BestStreak.ToString());
            element.SetAttribute("LAST_DAY", LastDay.HasValue ? LastDay.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "");
            element.SetAttribute("WINDOWS_TODAY", WindowsToday.ToString());
            element.SetAttribute("TOP_LISTS", TopLists.ToString());
            element.SetAttribute("ALERTS", Alerts.ToString());
            element.SetAttribute("GAP_WINDOWS", GapWindows.ToString());
            element.SetAttribute("RATINGS", Ratings.ToString());
            element.SetAttribute("REFINEMENTS", Refinements.ToString());
            element.SetAttribute("BADGES", string.Join(",", System.Linq.Enumerable.OrderBy(_badges, b => b, StringComparer.Ordinal)));
        }

        /// <summary>
        /// A null element gives a fresh zeroed state. A missing attribute reads as an empty string
        /// and falls back to zero.
        /// </summary>
        public static AssistantEngagement ReadFrom(System.Xml.XmlElement element)
        {
            var engagement = new AssistantEngagement();
            if (element == null) return engagement;
            engagement.TotalXp = Int(element, "XP");
            engagement.Streak = Int(element, "STREAK");
            engagement.BestStreak = Int(element, "BEST_STREAK");
            // An empty or malformed LAST_DAY fails the exact parse and leaves LastDay null, so the
            // next Record starts the streak at 1.
            if (DateTime.TryParseExact(element.GetAttribute("LAST_DAY"), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day))
                engagement.LastDay = day.Date;
            engagement.WindowsToday = Int(element, "WINDOWS_TODAY");
            engagement.TopLists = Int(element, "TOP_LISTS");
            engagement.Alerts = Int(element, "ALERTS");
            engagement.GapWindows = Int(element, "GAP_WINDOWS");
            engagement.Ratings = Int(element, "RATINGS");
            engagement.Refinements = Int(element, "REFINEMENTS");
            // Ids are trimmed and empty entries dropped. An id matching no known badge is still
            // kept and still blocks nothing.
            foreach (var id in (element.GetAttribute("BADGES") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                engagement._badges.Add(id.Trim());
            return engagement;
        }

        /// <summary>
        /// Unparseable or negative text becomes 0, so "-3" and "abc" both read as 0.
        /// </summary>
        static int Int(System.Xml.XmlElement element, string name) =>
            int.TryParse(element.GetAttribute(name), out var v) && v >= 0 ? v : 0;
    }
}
