using System;
using System.Globalization;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>The end-of-day strip and its header clock.</summary>
    public static class EodClock
    {
        public const int ForkMinutes = 10;

        /// <summary>Ten minutes to the close, right through it (later reads closed).</summary>
        public static bool IsApproachingClose(DateTime nowEt, DateTime closeEt)
        {
            // Both ends are inclusive: with a 16:00 close, 15:50:00 through 16:00:00 counts as
            // approaching.
            return nowEt >= closeEt.AddMinutes(-ForkMinutes) && nowEt <= closeEt;
        }

        /// <summary>The clock in the header bar as a 24-hour minute with its time zone label;
        /// a note follows near and after the close.</summary>
        public static string ClockText(DateTime nowEt, DateTime closeEt)
        {
            // The comparison runs in Eastern time, but the text shows the user's own zone.
            string clock = HollyTimeDisplay.User(nowEt).ToString("HH:mm", CultureInfo.InvariantCulture) + " " + HollyTimeDisplay.Label;
            if (IsApproachingClose(nowEt, closeEt)) return clock + " · approaching close";
            // Checked after the approaching test, so the exact close minute reads "approaching
            // close".
            if (nowEt > closeEt) return clock + " · closed";
            return clock;
        }

        /// <summary>The open-winners banner text.</summary>
        public static string BannerText(int winners)
        {
            // One winner reads "1 open winner"; zero or more than one takes the plural.
            return "Approaching close · " + winners.ToString(CultureInfo.InvariantCulture)
                + (winners == 1 ? " open winner" : " open winners")
                + " — stay overnight or bank at the closing print (stopped signals are skipped)";
        }
    }
}
