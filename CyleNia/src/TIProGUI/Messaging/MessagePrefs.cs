using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.Messaging
{
    /// <summary>A user's message settings: each source's prefs and how many cards each promotion sent per day.</summary>
    public sealed class MessagePrefs
    {
        public readonly Dictionary<string, SourcePrefs> Sources = new Dictionary<string, SourcePrefs>(StringComparer.Ordinal);

        /// <summary>Counts by promotion id, then by local day.</summary>
        public readonly Dictionary<string, Dictionary<DateTime, int>> SentByDay = new Dictionary<string, Dictionary<DateTime, int>>(StringComparer.Ordinal);

        /// <summary>A source's prefs, made (with the defaults) the first time it is asked for.</summary>
        public SourcePrefs For(string sourceId)
        {
            SourcePrefs prefs;
            if (!Sources.TryGetValue(sourceId ?? "", out prefs))
            {
                prefs = new SourcePrefs();
                Sources[sourceId ?? ""] = prefs;
            }
            return prefs;
        }

        /// <summary>How many cards the promotion has shown on localNow's day.</summary>
        public int Sent(string promoId, DateTime localNow)
        {
            Dictionary<DateTime, int> days;
            int count;
            return SentByDay.TryGetValue(promoId ?? "", out days) && days.TryGetValue(localNow.Date, out count) ? count : 0;
        }

        /// <summary>Counts one card for the promotion on localNow's day; earlier days are forgotten.</summary>
        public void CountSent(string promoId, DateTime localNow)
        {
            Dictionary<DateTime, int> days;
            if (!SentByDay.TryGetValue(promoId ?? "", out days))
            {
                days = new Dictionary<DateTime, int>();
                SentByDay[promoId ?? ""] = days;
            }
            int count = Sent(promoId, localNow);
            days.Clear();
            days[localNow.Date] = count + 1;
        }
    }
}
