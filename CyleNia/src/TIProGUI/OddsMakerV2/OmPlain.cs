using System;
using System.Globalization;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// Small phrases for the screen, so each is one decision in one place rather
    /// than a number assembled in two panes. Pure: no UI, testable.
    /// </summary>
    public static class OmPlain
    {
        /// <summary>The trader's own words for the stake: <c>$1,000</c> or <c>150 shares</c>. Never the raw fields.</summary>
        public static string SizeWords(OmSizing sizing)
        {
            if (sizing == null) return "";
            return sizing.Type == PositionSizingType.Dollars
                ? "$" + sizing.Value.ToString("N0", CultureInfo.CurrentCulture)
                : sizing.Value.ToString("N0", CultureInfo.CurrentCulture) + (sizing.Value == 1 ? " share" : " shares");
        }

        /// <summary>
        /// Minutes, or hours for anything past one: <c>30 min</c>, <c>1 hour</c>,
        /// <c>5 hours</c>, <c>1 hour 30 min</c>.
        /// </summary>
        public static string Hold(int minutes)
        {
            // Negative minutes also fall under 60 and show as, for example, "-5 min".
            if (minutes < 60) return minutes.ToString(CultureInfo.CurrentCulture) + " min";
            var hours = minutes / 60;
            var rest = minutes % 60;
            var words = hours == 1 ? "1 hour" : hours.ToString(CultureInfo.CurrentCulture) + " hours";
            // For example, 90 minutes reads "1 hour 30 min" and 120 minutes reads "2 hours".
            return rest == 0 ? words : words + " " + rest.ToString(CultureInfo.CurrentCulture) + " min";
        }

        /// <summary>
        /// How the trade leaves the market: a clock hold in time, and every
        /// other way out in its own words.
        /// </summary>
        public static string HoldOf(OmSetup s)
        {
            if (s == null) return "";
            return s.ExitKind == OmExitKind.Clock ? Hold(s.MinutesAfterEntry) : OmAutoWork.HoldLabel(s);
        }

        /// <summary>The same hold, in a tighter form: <c>30m</c>, <c>1h</c>, <c>2h 30m</c>.</summary>
        public static string ShortHold(int minutes)
        {
            if (minutes < 60) return minutes.ToString(CultureInfo.CurrentCulture) + "m";
            var h = minutes / 60;
            var m = minutes % 60;
            return h.ToString(CultureInfo.CurrentCulture) + "h" + (m == 0 ? "" : " " + m.ToString(CultureInfo.CurrentCulture) + "m");
        }

        /// <summary>Whole dollars without a sign, not 1,247.8333; large amounts in their short form.</summary>
        public static string Dollars(double v)
        {
            var m = Math.Abs(v);
            // For example, 1,247.83 shows as "$1,248". From 10,000 upward the short form from
            // OmEquityCurve is used instead.
            return m < 10000
                ? "$" + m.ToString("N0", CultureInfo.CurrentCulture)
                : OmEquityCurve.Short(m);
        }
    }

    /// <summary>
    /// What the dollars came out at: the whole run and its curve, together,
    /// read off one walk so the curve and the headline cannot disagree.
    /// </summary>
    public sealed class OmMoneyStory
    {
        public double Made;
        public double[] Curve = new double[0];
        public int Trades;

        public int Winners;

        public static OmMoneyStory Of(System.Collections.Generic.IEnumerable<OmTrade> trades, OmSizing sizing)
        {
            var story = new OmMoneyStory();
            if (trades == null || sizing == null) return story;
            var curve = new System.Collections.Generic.List<double>();
            // Sorting by exit time makes the curve follow when money was actually realised.
            // Otherwise trades are taken in the order they were given.
            var order = sizing.UseExitDay ? System.Linq.Enumerable.OrderBy(trades, x => x.ExitTime) : trades;
            foreach (var t in order)
            {
                var shares = sizing.SharesFor(t.EntryPrice);
                // Commission is charged once per trade, and slippage is charged per share.
                var net = t.MovePerShare * shares - sizing.RoundTripCommission - sizing.SlippagePerShare * shares;
                story.Made += net;
                story.Trades++;
                // A trade that nets exactly 0 is not counted as a winner.
                if (net > 0) story.Winners++;
                curve.Add(story.Made);
            }
            story.Curve = curve.ToArray();
            return story;
        }
    }

    /// <summary>
    /// What every in-flight line says, when and only when it is time for one,
    /// and when to stop waiting. The limit and the sentence come from one
    /// place, so they cannot give two different answers.
    /// </summary>
    public static class OmWait
    {
        /// <summary>How long a test may wait to start before it is called stuck.</summary>
        public const int TestStartLimitSeconds = 180;

        /// <summary>Where a test's line starts saying the service is busy.</summary>
        public const int TestSlowSeconds = 30;

        /// <summary>How long one press waits for an answer.</summary>
        public const int LookupLimitSeconds = 20;

        /// <summary>Where this one's line starts saying it is taking a while.</summary>
        public const int LookupSlowSeconds = 8;

        /// <summary>What a test's line says while someone is waiting for it to start.</summary>
        public static string TestWaiting(int seconds)
        {
            if (seconds < 5) return "Sending your test to CyleNia…";
            if (seconds < TestSlowSeconds) return "Your test is queued at CyleNia · " + Secs(seconds);
            // From TestSlowSeconds up to the limit the message uses the clock form, for example 95
            // seconds shows as "1:35".
            if (seconds < TestStartLimitSeconds) return "Still waiting · " + Clock(seconds) + ". CyleNia is busy right now. Nothing is wrong.";
            // This message appears at the same second that TestStuck becomes true, since both use
            // the same limit.
            return "This test has not started in " + (TestStartLimitSeconds / 60) + " minutes. Try again, or stop it.";
        }

        /// <summary>Whether to stop waiting on a test. One definition, so the floor and the sentence cannot give two different answers.</summary>
        public static bool TestStuck(int seconds)
        {
            return seconds >= TestStartLimitSeconds;
        }

        public static string Lookup(string symbol, int seconds)
        {
            var who = string.IsNullOrWhiteSpace(symbol) ? "the stock" : symbol;
            if (seconds < LookupSlowSeconds) return "Reading " + who + " at that moment · " + Secs(seconds);
            if (seconds < LookupLimitSeconds) return "Still reading " + who + " · " + Secs(seconds) + ". This can take a few seconds.";
            // Passes the display name, so a blank symbol reads "the stock" here as well.
            return LookupGaveUp(who);
        }

        /// <summary>Whether to stop waiting on a press. One definition, so the floor and the sentence cannot give two different answers.</summary>
        public static bool LookupTimedOut(int seconds)
        {
            return seconds >= LookupLimitSeconds;
        }

        /// <summary>What a press says once it has given up.</summary>
        public static string LookupGaveUp(string symbol)
        {
            return "CyleNia did not answer about " + symbol + " in " + LookupLimitSeconds + " seconds. Try again, or pick another moment.";
        }

        private static string Secs(int s) => s.ToString(CultureInfo.CurrentCulture) + " s";

        private static string Clock(int s) => s >= 60 ? (s / 60) + ":" + (s % 60).ToString("00", CultureInfo.CurrentCulture) : Secs(s);
    }
}
