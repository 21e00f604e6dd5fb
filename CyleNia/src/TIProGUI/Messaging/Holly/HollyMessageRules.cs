using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyleNia.TIProGUI.HollyV2;
using CyleNia.TIProGUI.ModernActions;

namespace CyleNia.TIProGUI.Messaging.Holly
{
    /// <summary>
    /// Holly AI trade signals in the app's Messages page: one message per trade event, a periodic
    /// P/L update of the open positions, and reduced versions of both for lower access levels.
    /// </summary>
    public static class HollyMessageRules
    {
        public const string SourceId = "holly";
        public const string Entry = "entry";
        public const string Update = "update";
        public const string Stopped = "stopped";
        public const string Exited = "exited";
        public const string Reentered = "reentered";

        /// <summary>What a curated message wears in the header, where a normal one shows its Kind.</summary>
        public const string PromoTag = "Holly alert · promotion";
        /// <summary>The default call-to-action of a promotion.</summary>
        public const string DefaultCta = "See Holly’s picks: Upgrade";

        /// <summary>The drawer button that opens the window the messages came from.</summary>
        public const string OpenLabel = "Open Holly AI Signals";

        /// <summary>The source's one user setting: how often the P/L update is sent.</summary>
        public const string IntervalOption = "intervalMin";
        public const int DefaultIntervalMinutes = 10;
        public const int MinIntervalMinutes = 1;
        public const int MaxIntervalMinutes = 240;
        /// <summary>A positions message lists at most this many positions; the rest get an "and N more" line.</summary>
        public const int MaxPositionsShown = 6;

        /// <summary>The share count a teaser's dollar result is figured on.</summary>
        public const int TeaserShares = 100;

        /// <summary>The plan named in the teaser copy.</summary>
        private const string Plans = "Premium";

        /// <summary>The U+2212 minus sign used for negative figures.</summary>
        private const string Minus = "−";

        /// <summary>
        /// The P/L update interval from this source's prefs. A value outside the allowed range
        /// falls back to the default rather than refusing to start.
        /// </summary>
        public static int IntervalOf(SourcePrefs prefs)
        {
            int minutes = prefs == null ? DefaultIntervalMinutes : prefs.OptionInt(IntervalOption, DefaultIntervalMinutes);
            // Zero, a negative value or anything over 240 is replaced by 10 rather than clamped,
            // so 300 becomes 10, not 240.
            return minutes >= MinIntervalMinutes && minutes <= MaxIntervalMinutes ? minutes : DefaultIntervalMinutes;
        }

        /// <summary>>= this many exits in one poll and they read as one message rather than a stack of them.</summary>
        public static int GroupExitsFrom { get { return 4; } }

        /// <summary>A price as "$321.61"; three decimals under $10.</summary>
        public static string PriceWords(double v)
        {
            // The format switches on the raw value, so a negative price always takes three
            // decimals; 9.5 gives "$9.500" and 12.3 gives "$12.30".
            return "$" + v.ToString(v < 10 ? "0.000" : "0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>"+0.6%" / "−1.2%"; empty when unknown, so a message that lacks the figure says less, never "+NaN%".</summary>
        public static string Pct(double? p)
        {
            if (p == null || double.IsNaN(p.Value)) return "";
            // Zero counts as positive and shows as "+0.0%"; the sign is chosen before rounding, so
            // −0.04 shows as "−0.0%".
            return (p.Value >= 0 ? "+" : Minus) + Math.Abs(p.Value).ToString("0.0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>Signed dollars, rounded to the dollar: "+$77" / "−$12".</summary>
        public static string SignedMoney(double v)
        {
            // Math.Round rounds half to even, so 2.5 gives "+$2" and 3.5 gives "+$4"; −0.4 keeps
            // its minus sign and shows "−$0".
            return (v >= 0 ? "+$" : Minus + "$") + Math.Abs(Math.Round(v)).ToString("N0", CultureInfo.InvariantCulture);
        }

        public static string KindOf(AiTradeEvent kind)
        {
            switch (kind)
            {
                case AiTradeEvent.Stopped: return Stopped;
                case AiTradeEvent.Exited: return Exited;
                case AiTradeEvent.ReEntered: return Reentered;
                // Any event kind not named here, including ones added later, is filed as an entry.
                default: return Entry;
            }
        }

        /// <summary>The words for a target or time exit ("target hit", "time exit"), or null for any other reason.</summary>
        public static string ExitWhy(string reason)
        {
            // The match is on the start of the trimmed, lower-cased text, so "Target 2" and " TIME
            // stop" both match; a null reason is treated as empty.
            string clean = (reason ?? "").Trim().ToLowerInvariant();
            if (clean.StartsWith("target")) return "target hit";
            if (clean.StartsWith("time")) return "time exit";
            return null;
        }

        /// <summary>Id, kind, symbol, time and the open button shared by every Holly event message.</summary>
        private static AppMessage Base(HollyEventFacts f, DateTime nowUtc)
        {
            return new AppMessage
            {
                Id = "holly:" + f.Event.Key, Source = SourceId, Kind = KindOf(f.Event.Kind),
                Symbol = f.Symbol, At = nowUtc, ActionLabel = OpenLabel
            };
        }

        /// <summary>The one result line, when there is a result to show.</summary>
        private static List<string> ResultLine(HollyEventFacts f)
        {
            string p = Pct(f.ResultPercent);
            return p == "" ? new List<string>() : new List<string> { "Result " + p };
        }

        /// <summary>Down only for a loss; a flat or unknown result reads up.</summary>
        private static MessageTone ToneOfResult(double? perShare)
        {
            // Only the sign matters, and a missing per-share result counts as zero, so it reads as
            // up.
            return (perShare ?? 0) >= 0 ? MessageTone.Up : MessageTone.Down;
        }

        /// <summary>One Holly event in full.</summary>
        public static AppMessage EventMessage(HollyEventFacts f, DateTime nowUtc)
        {
            AppMessage m = Base(f, nowUtc);
            var e = f.Event;
            switch (e.Kind)
            {
                case AiTradeEvent.Stopped:
                    m.Tone = MessageTone.Down;
                    m.Title = "Holly stopped out of " + e.Symbol + " at " + PriceWords(e.Price);
                    m.Lines = ResultLine(f);
                    break;
                case AiTradeEvent.ReEntered:
                    m.Title = "Holly re-entered " + e.Symbol + " at " + PriceWords(e.Price);
                    break;
                case AiTradeEvent.Exited:
                    string why = ExitWhy(f.ExitReason);
                    // Tone follows the per-share result, but the result line shows the percent, so
                    // the two can disagree when only one of them is known.
                    m.Tone = ToneOfResult(f.ResultPerShare);
                    m.Title = "Holly exited " + e.Symbol + " at " + PriceWords(e.Price) +
                                (why == null ? "" : " (" + why + ")");
                    m.Lines = ResultLine(f);
                    break;
                default:
                    // Entries and any other kind land here; the price is shown in both directions.
                    m.Title = e.IsLong ? "Holly just got into " + e.Symbol + " at " + PriceWords(e.Price)
                                       : "Holly just shorted " + e.Symbol + " at " + PriceWords(e.Price);
                    break;
            }
            return m;
        }

        /// <summary>One notification id stands for many exits in the same poll.</summary>
        private static string GroupId(IEnumerable<HollyEventFacts> exits)
        {
            // Keys are sorted ordinally so the same set of exits gives the same id whatever order
            // the poll returned them in.
            return "holly:exits:" + string.Join(",", exits.Select(x => x.Event.Key).OrderBy(k => k, StringComparer.Ordinal));
        }

        /// <remarks>
        /// Many exits in one poll ride as one notification that counts the exits and lists each
        /// one's result; below the threshold each exit is its own message.
        /// </remarks>
        public static List<AppMessage> EventMessages(IReadOnlyList<HollyEventFacts> events, DateTime nowUtc)
        {
            var exits = events.Where(f => f.Event.Kind == AiTradeEvent.Exited).ToList();
            // With 3 exits each gets its own message; from 4 exits on they are replaced by one
            // group message added last, after the other events in poll order.
            bool group = exits.Count >= GroupExitsFrom;
            var messages = events.Where(f => !(group && f.Event.Kind == AiTradeEvent.Exited))
                                 .Select(f => EventMessage(f, nowUtc)).ToList();
            if (group)
            {
                // Exits with no per-share result count as zero toward the group's tone.
                double total = exits.Sum(f => f.ResultPerShare ?? 0);
                messages.Add(new AppMessage
                {
                    Id = GroupId(exits), Source = SourceId, Kind = Exited,
                    Tone = total >= 0 ? MessageTone.Up : MessageTone.Down,
                    At = nowUtc, ActionLabel = OpenLabel,
                    Title = "Holly exited " + exits.Count + " trades",
                    Lines = exits.Select(f => f.Symbol + " " + (Pct(f.ResultPercent) != "" ? Pct(f.ResultPercent) : PriceWords(f.Event.Price))).ToList()
                });
            }
            return messages;
        }

        /// <summary>The P/L update of Holly's open positions: the total, the average and the biggest movers.</summary>
        public static AppMessage PlUpdateMessage(
            IReadOnlyList<HollyPositionRow> rows, int intervalMinutes, DateTime nowUtc)
        {
            // With no open positions no update is sent at all, not a "0 positions" message.
            if (rows == null || rows.Count == 0) return null;
            double? avg = Average(rows);
            // The dollar total is shown when at least one row has dollars; rows without dollars
            // count as zero in it.
            double? dollars = rows.Any(r => r.Dollars != null)
                ? (double?)rows.Sum(r => r.Dollars ?? 0) : null;
            int n = rows.Count;
            string head = string.Join(", ", new[] { dollars != null ? SignedMoney(dollars.Value) : "",
                                                    avg != null ? "avg " + Pct(avg) : "" }.Where(s => s != ""));
            // The positions with the largest moves first.
            var shown = rows.OrderByDescending(
                r => Math.Abs(r.Dollars ?? r.Percent ?? 0)).Take(MaxPositionsShown).ToList();
            var lines = shown.Select(r =>
            {
                string d = string.Join("  ", new[] { Pct(r.Percent),
                                                    r.Dollars != null ? SignedMoney(r.Dollars.Value) : "" }.Where(s => s != ""));
                return r.Symbol + (r.IsLong ? "" : " (short)") + "  " + (d == "" ? "—" : d);
            }).ToList();
            // With 9 rows the 6 largest are listed and then "and 3 more".
            if (rows.Count > shown.Count) lines.Add("and " + (rows.Count - shown.Count) + " more");
            return new AppMessage
            {
                Id = "holly:pl:" + Slot(nowUtc, intervalMinutes),
                Source = SourceId,
                Kind = Update,
                Tone = (dollars ?? avg ?? 0) >= 0 ? MessageTone.Up : MessageTone.Down,
                At = nowUtc,
                Title = "Holly P/L update: " + n + " open position" + (n == 1 ? "" : "s") +
                        (head == "" ? "" : ", " + head),
                Lines = lines,
                ActionLabel = OpenLabel
            };
        }

        /// <summary>The stable once-per-interval slot an update is named from.</summary>
        public static long Slot(DateTime nowUtc, int intervalMinutes)
        {
            long epoch = (long)(nowUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            // Integer division of epoch milliseconds by the interval length; with 10 minutes,
            // 12:07 and 12:09 UTC fall in the same slot and 12:10 starts the next one. An interval
            // below 1 counts as 1.
            return epoch / (Math.Max(1, intervalMinutes) * 60000L);
        }

        /// <summary>The average percent of the rows that carry one.</summary>
        private static double? Average(IReadOnlyList<HollyPositionRow> rows)
        {
            var p = rows.Where(r => r.Percent != null).Select(r => r.Percent.Value).ToList();
            return p.Count == 0 ? (double?)null : p.Average();
        }

        /// <summary>
        /// One event at this access level: in full, only as a result of a closed trade, or
        /// without the price levels, which are named as a Premium feature.
        /// </summary>
        public static AppMessage TeaseEvent(HollyEventFacts f, TeaserLevel level, DateTime nowUtc)
        {
            if (level == TeaserLevel.Full) return EventMessage(f, nowUtc);
            var e = f.Event;
            string pct = Pct(f.ResultPercent);
            AppMessage m = Base(f, nowUtc);
            if (level == TeaserLevel.ResultsOnly)
            {
                // At this level only closed trades are told; entries and re-entries give no
                // message, and callers drop the null.
                if (e.Kind != AiTradeEvent.Stopped && e.Kind != AiTradeEvent.Exited) return null;
                string how = e.Kind == AiTradeEvent.Stopped ? "stopped out"
                    : (ExitWhy(f.ExitReason) ?? Exited);
                // The dollar figure assumes 100 shares: a 0.77 per-share result gives "+$77".
                string money = SignedMoney((f.ResultPerShare ?? 0) * TeaserShares);
                m.Tone = ToneOfResult(f.ResultPerShare);
                m.Title = "Holly’s last exit: " + e.Symbol + " " + (pct == "" ? "—" : pct);
                // Capitalizes the first letter of the reason, so "target hit" becomes "Target
                // hit"; the dollars are left out when there is no percent.
                m.Lines = new List<string> { char.ToUpperInvariant(how[0]) + how.Substring(1) +
                    (pct == "" ? "" : " (" + money + " on " + TeaserShares + " shares)") };
                return m;
            }
            switch (e.Kind)
            {
                case AiTradeEvent.Stopped:
                    m.Tone = MessageTone.Down;
                    m.Title = "Holly stopped out of " + e.Symbol;
                    // ResultLine returns a new list, so adding the Premium line below does not
                    // touch any other message.
                    m.Lines = ResultLine(f); // the stop is a result; the entry price is not
                    m.Lines.Add("Exact levels: " + Plans);
                    break;
                case AiTradeEvent.ReEntered:
                    m.Title = "Holly re-entered " + e.Symbol;
                    m.Lines = new List<string> { "Price and stop: " + Plans };
                    break;
                case AiTradeEvent.Exited:
                    m.Tone = ToneOfResult(f.ResultPerShare);
                    m.Title = "Holly exited " + e.Symbol + (pct == "" ? "" : " (" + pct + ")");
                    break;
                default:
                    m.Title = e.IsLong ? "Holly just got into " + e.Symbol : "Holly just shorted " + e.Symbol;
                    // A gain under 0.1% is not shown.
                    if (f.ResultPercent != null && f.ResultPercent.Value >= 0.1)
                        m.Lines.Add("Up " + Math.Abs(f.ResultPercent.Value).ToString("0.0", CultureInfo.InvariantCulture) + "% since entry");
                    m.Lines.Add("Entry price, stop and target: " + Plans);
                    break;
            }
            return m;
        }

        /// <remarks>
        /// The events of one poll at this access level; many exits are grouped into one
        /// message that gives their average result.
        /// </remarks>
        public static List<AppMessage> TeaseEvents(IReadOnlyList<HollyEventFacts> events, TeaserLevel level, DateTime nowUtc)
        {
            if (level == TeaserLevel.Full) return EventMessages(events, nowUtc);
            var exits = events.Where(e => e.Event.Kind == AiTradeEvent.Exited).ToList();
            bool group = exits.Count >= GroupExitsFrom;
            var messages = new List<AppMessage>();
            foreach (HollyEventFacts f in events)
            {
                if (group && f.Event.Kind == AiTradeEvent.Exited) continue;
                AppMessage m = TeaseEvent(f, level, nowUtc);
                if (m != null) messages.Add(m);
            }
            if (group)
            {
                // The average covers only exits that have a percent; with none, the group message
                // has a title and no lines.
                var pcts = exits.Where(f => f.ResultPercent != null).Select(f => f.ResultPercent.Value).ToList();
                double total = exits.Sum(f => f.ResultPerShare ?? 0);
                messages.Add(new AppMessage
                {
                    Id = GroupId(exits), Source = SourceId, Kind = Exited,
                    Tone = total >= 0 ? MessageTone.Up : MessageTone.Down, At = nowUtc, ActionLabel = OpenLabel,
                    Title = "Holly exited " + exits.Count + " trades",
                    Lines = pcts.Count == 0 ? new List<string>() : new List<string> { "Average result " + Pct(pcts.Average()) }
                });
            }
            return messages;
        }

        /// <summary>An update at this access level: in full, not at all, or as a count and an average only.</summary>
        public static AppMessage TeaseUpdate(AppMessage full, System.Collections.Generic.IReadOnlyList<HollyPositionRow> rows, TeaserLevel level)
        {
            if (full == null) return null;
            if (level == TeaserLevel.Full) return full;
            // At the results-only level the P/L update is not sent at all.
            if (level == TeaserLevel.ResultsOnly) return null;
            double? avg = Average(rows);
            int n = rows.Count;
            // The clone keeps the full message's id, kind, time and button; only the title, tone
            // and lines are replaced.
            AppMessage m = full.Clone();
            m.Title = "Holly has " + n + " open position" + (n == 1 ? "" : "s") +
                      (avg != null ? ", average " + Pct(avg) : "");
            m.Tone = (avg ?? 0) >= 0 ? MessageTone.Up : MessageTone.Down;
            m.Lines = new List<string> { "Each position and the dollars: " + Plans };
            return m;
        }

        /// <summary>The message kinds this source sends.</summary>
        public static readonly string[] Kinds = { Entry, Update, Stopped, Exited, Reentered };

        /// <summary>The interval choices the stepper steps through, in minutes.</summary>
        public static readonly int[] IntervalChoices = { 5, 10, 15, 30, 60 };
    }
}
