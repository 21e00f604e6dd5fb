using System;

namespace CyleNia.TIProGUI.ChannelBarV2
{
    /// <summary>
    /// Which channel page was asked for last and which one is on screen, so an answer for a
    /// page already left behind is thrown away.
    /// </summary>
    public sealed class ChannelPageTrack
    {
        private Uri _wanted;
        private Uri _shown;

        /// <summary>This page is the one wanted from now on.</summary>
        public void Ask(Uri page)
        {
            _wanted = page;
        }

        /// <summary>Whether this is the page wanted now.</summary>
        public bool Wants(Uri page)
        {
            return Same(_wanted, page);
        }

        /// <summary>This page's list is now on screen; null for a list of no page.</summary>
        public void Show(Uri page)
        {
            _shown = page;
        }

        /// <summary>Whether the list on screen is this page's.</summary>
        public bool Shows(Uri page)
        {
            return _shown != null && Same(_shown, page);
        }

        private static bool Same(Uri a, Uri b)
        {
            if (a == null || b == null) return false;
            return string.Equals(a.AbsoluteUri, b.AbsoluteUri, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>When the channel list is fetched again.</summary>
    public static class ChannelRefreshPolicy
    {
        /// <summary>Showing the bar again asks when the list is older than this.</summary>
        public static readonly TimeSpan OnShow = TimeSpan.FromMinutes(5);

        /// <summary>The timer asks when the list is older than this.</summary>
        public static readonly TimeSpan OnTimer = TimeSpan.FromMinutes(30);

        /// <summary>How often the bar's timer looks whether the list is due again.</summary>
        public static readonly TimeSpan TickEvery = TimeSpan.FromMinutes(1);

        public static bool ShouldAsk(ChannelRefreshReason reason, DateTime? lastAskedUtc, DateTime nowUtc)
        {
            // Never asked: ask now.
            if (lastAskedUtc == null) return true;
            TimeSpan age = nowUtc - lastAskedUtc.Value;
            // A clock that went back counts as due.
            if (age < TimeSpan.Zero) return true;
            return age >= (reason == ChannelRefreshReason.Timer ? OnTimer : OnShow);
        }
    }
}
