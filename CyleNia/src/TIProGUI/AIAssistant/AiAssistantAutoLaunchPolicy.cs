/*
 * Pure helpers that decide whether the AI assistant opens at startup, clamp the server-layout
 * wait, and centre its window in a working area; the timings are fixed constants.
 */
using System;
using System.Drawing;

namespace CyleNia.TIProGUI.AIAssistant
{
    public static class AiAssistantAutoLaunchPolicy
    {
        public const int StayInFrontMilliseconds = 180000;
        public const int StayInFrontCheckMilliseconds = 500;
        public const int DefaultServerLayoutTimeoutSeconds = 60;
        public const int MaxServerLayoutTimeoutSeconds = 600;

        public static int ServerLayoutTimeoutSecondsOrDefault(int configuredSeconds)
        {
            // Non-positive values fall back to 60 and larger ones are capped at 600: 0 gives 60,
            // 900 gives 600, 30 stays 30.
            if (configuredSeconds <= 0)
                return DefaultServerLayoutTimeoutSeconds;
            return Math.Min(configuredSeconds, MaxServerLayoutTimeoutSeconds);
        }

        public static bool ShouldAutoLaunch(
            int userId,
            bool launchOnStart,
            bool assistantAlreadyOpen)
        {
            return userId > 0 && launchOnStart && !assistantAlreadyOpen;
        }

        public static Point CenteredLocation(Rectangle workingArea, Size windowSize)
        {
            // Centres the window: a 1920x1080 area at 0,0 with an 800x600 window gives 560,240. A
            // window larger than the area is pinned to the area's top-left corner instead of going
            // off-screen.
            int x = workingArea.X + Math.Max(0, (workingArea.Width - windowSize.Width) / 2);
            int y = workingArea.Y + Math.Max(0, (workingArea.Height - windowSize.Height) / 2);
            return new Point(x, y);
        }
    }
}
