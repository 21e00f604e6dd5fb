namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// What the status strip says about the alerts the window holds.
    /// Pure, so the wording can be tested on its own.
    /// </summary>
    public static class MsStatusText
    {
        /// <summary>The streaming counters' last word. <c>described</c> is
        /// whether the strategies have the columns to match themselves with.</summary>
        public static string Live(int strategies, int on, bool described)
        {
            if (strategies == 0) return "No strategies";
            if (on == 0) return "All off";
            return described ? "Live" : "Connecting…";
        }

        /// <summary>The grid's own line when there is nothing in it.</summary>
        public static string Empty(int strategies, int on)
        {
            if (strategies == 0) return "Add a strategy to start";
            if (on == 0) return "Every strategy is off";
            return "Waiting for alerts…";
        }

        /// <summary>
        /// The older alerts' word. <paramref name="olderAvailable"/> adds a note
        /// that more can be asked for, once every strategy has finished loading.
        /// </summary>
        public static string HistoryProgress(int strategies, int finished, int alerts, bool olderAvailable)
        {
            // "Loading…" only while nothing has arrived; once alerts come, the count shows with
            // the number still loading.
            if (strategies > finished && alerts == 0) return "Loading…";
            string done = alerts + (alerts == 1 ? " alert" : " alerts");
            int waiting = strategies - finished;
            if (waiting > 0) done += " · " + waiting + (waiting == 1 ? " strategy" : " strategies") + " still loading";
            // Shown only when no strategy is still loading, so the note never sits beside "still
            // loading".
            if (olderAvailable && waiting == 0) done += " · older alerts available";
            return done;
        }

        /// <summary>The older alerts each strategy is asked for: 1000 shared
        /// between the strategies that are on, and at least one each.</summary>
        public static int HistoryShare(int strategiesOn)
        {
            // Integer share of 1000, e.g. 3 on gives 333 each; none on is treated as one, giving
            // 1000; more than 1000 still gets 1 each.
            return System.Math.Max(1, 1000 / System.Math.Max(1, strategiesOn));
        }
    }
}
