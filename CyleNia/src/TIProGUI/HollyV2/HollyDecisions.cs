/*
 * Keeps end-of-day calls on today's signals and stop-loss calls on historical trades, so they
 * outlive a rebuilt signal list and a restart. Capture copies the calls off the current books into
 * three dictionaries. ApplyToday and ApplyHistorical copy them back onto fresh books, but only
 * where those books hold no call of their own. Save and Load write the same dictionaries to and
 * from a DECISIONS settings node. End-of-day calls belong to the single day held in EodDay and are
 * dropped when Capture sees a new day, while StayIn calls live on in Carried under a cross-day
 * trade key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyleNia.XML;

namespace CyleNia.TIProGUI.HollyV2
{
    /// The end-of-day and stop-loss decisions, remembered with the time they
    /// were taken so they can be applied again to fresh signal lists.
    public sealed class HollyDecisions
    {
        /// End-of-day call on today, with the time it was taken.
        public sealed class Eod
        {
            public EodDecision Decision;
            public double? Price;
            public DateTime? Time;
            public string Id = "";
        
            /// The trade across days, so it can be matched tomorrow.
            public string CarryKey = "";
        }

        /// A StayIn signal carried to a later day, keyed by trade
        /// rather than by id, which is unique to one event.
        public readonly Dictionary<string, DateTime> Carried =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>
        /// The day the EndOfDay calls belong to; MinValue means none yet and is saved as an empty
        /// string.
        /// </summary>
        public DateTime EodDay = DateTime.MinValue;
        /// <summary>
        /// Today's calls keyed by signal id; Capture and Load both keep only calls whose decision
        /// is not None.
        /// </summary>
        public readonly Dictionary<string, Eod> EndOfDay =
            new Dictionary<string, Eod>(StringComparer.Ordinal);


        /// Days a StayIn call is carried for. A trade still open after this
        /// long is over; holding the call any longer would keep stale calls.
        public const int CarryDays = 60;

        /// The key of a trade across days: symbol, entry minute and side.
        public static string CarryKeyOf(string symbol, bool isLong, DateTime entryEt)
        {
            // Upper-cases the symbol and cuts the entry time to the minute, so a lower-case symbol
            // or a different second still matches: symbol xyz, short, entered at 9:45 gives
            // XYZ|yyyyMMdd0945|S, with the entry date in the first eight digits. A null symbol
            // gives an empty first part.
            return (symbol ?? "").ToUpperInvariant() + "|"
                + entryEt.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture)
                + "|" + (isLong ? "L" : "S");
        }
        
        /// Holly's stop-loss choice for each historical trade, keyed by the
        /// event's ID.
        public readonly Dictionary<string, Gap> Gaps =
            new Dictionary<string, Gap>(StringComparer.Ordinal);

        /// One stop-loss choice, with when it was made, so a chart can show
        /// where the stop sat and when it moved.
        public sealed class Gap
        {
            public string Id = "";
            public GapDecision Decision;
            public DateTime? At;
            public double? StopOriginal;
            public double? StopNow;
            /// <summary>
            /// Stop moves in the order the book gave them; Capture and ApplyHistorical each copy
            /// the list, so the book and this record never share one list object.
            /// </summary>
            public List<StopChange> History = new List<StopChange>();
            /// The entry day's close and the next session's open.
            public double? Day1Close;
            public double? NextOpen;
        }
        /// <summary>Record today's calls, and gather the carried StayIns.</summary>
        public void Capture(TodayBook today, HistoricalBook history, DateTime todayEt)
        {
            // A new day drops the previous day's calls before today's are stored, so ApplyToday
            // cannot re-apply a call from another session; Carried is left as it is.
            if (EodDay.Date != todayEt.Date)
            {
                EndOfDay.Clear();
                EodDay = todayEt.Date;
            }

            foreach (var s in today.All)
            {
                // A signal whose call was withdrawn loses its stored call too, so a later
                // ApplyToday will not bring it back.
                if (s.Decision == EodDecision.None)
                {
                    EndOfDay.Remove(s.Id);
                    continue;
                }
                var key = CarryKeyOf(s.Symbol, s.IsLong, s.EntryTime);
                EndOfDay[s.Id] = new Eod
                {
                    Id = s.Id, Decision = s.Decision,
                    Price = s.DecisionPrice, Time = s.DecisionTime, CarryKey = key,
                };
                // Re-capturing a StayIn moves its day to today and restarts the CarryDays window;
                // the age check below is strict, so a call carried 60 days ago is kept and one
                // carried 61 days ago is removed.
                if (s.Decision == EodDecision.StayIn)
                    Carried[key] = todayEt.Date;
            }

            // Let a stale call go.
            foreach (var key in Carried.Where(c => (todayEt.Date - c.Value).TotalDays > CarryDays)
                                       .Select(c => c.Key).ToList())
                Carried.Remove(key);

            foreach (var s in history.All)
            {
                // A trade with no stop call is still kept when it has a day-one close, so those
                // prices can be restored later; with neither, any older record for the id is
                // dropped.
                if (s.Gap == GapDecision.None && !s.Day1Close.HasValue)
                {
                    Gaps.Remove(s.Id);
                    continue;
                }
                Gaps[s.Id] = new Gap
                {
                    Id = s.Id, Decision = s.Gap, At = s.GapDecisionAt,
                    StopOriginal = s.StopOriginal, StopNow = s.StopNow,
                    Day1Close = s.Day1Close, NextOpen = s.NextOpen,
                    History = new List<StopChange>(s.StopHistory),
                };
            }
        }
        /// <summary>Re-apply today's calls to a fresh list of today's signals.</summary>
        public void ApplyToday(TodayBook book, DateTime todayEt)
        {
            // Calls stored for any other day are ignored, which also covers calls loaded from an
            // older save.
            if (EodDay.Date != todayEt.Date) return;
            foreach (var s in book.All)
            {
                // A call already on the fresh signal wins over the stored one.
                if (s.Decision != EodDecision.None) continue;
                Eod call;
                if (!EndOfDay.TryGetValue(s.Id, out call)) continue;
                s.Decision = call.Decision;
                s.DecisionPrice = call.Price;
                s.DecisionTime = call.Time;
            }
        }

        public void ApplyHistorical(HistoricalBook book)
        {
            foreach (var s in book.All)
            {
                // Matching is by trade key, not id, so a StayIn from an earlier day marks the same
                // trade in a later historical list; this only sets the flag and never clears it.
                if (Carried.ContainsKey(CarryKeyOf(s.Symbol, s.IsLong, s.EntryTime)))
                    s.Carried = true;

                Gap g;
                if (!Gaps.TryGetValue(s.Id, out g)) continue;

                // Fill in the day-one prices the book lacks.
                if (!s.Day1Close.HasValue) s.Day1Close = g.Day1Close;
                if (!s.NextOpen.HasValue) s.NextOpen = g.NextOpen;

                // The book's own call stands unless it recorded none.
                if (s.Gap != GapDecision.None || g.Decision == GapDecision.None) continue;
                // The stop fields are copied together with the decision, so the restored stops
                // always belong to the restored call.
                s.Gap = g.Decision;
                s.GapDecisionAt = g.At;
                s.StopOriginal = g.StopOriginal;
                s.StopNow = g.StopNow;
                s.StopHistory = new List<StopChange>(g.History);
            }
        }
        /// <summary>Save the calls into a settings node.</summary>
        public void Save(System.Xml.XmlNode parent)
        {
            var node = XmlHelper.NewNode(parent, "DECISIONS");
            // Days use yyyy-MM-dd and times the round-trip "o" form, both with the invariant
            // culture, matching what Load parses on any machine locale.
            XmlHelper.SetProperty(node, "EOD_DAY",
                EodDay == DateTime.MinValue ? "" : EodDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            foreach (var c in EndOfDay.Values)
            {
                var n = XmlHelper.NewNode(node, "EOD");
                XmlHelper.SetProperty(n, "ID", c.Id);
                XmlHelper.SetProperty(n, "DECISION", c.Decision.ToString());
                // An absent value is left out rather than written empty; Load then reads the empty
                // default, fails to parse it and leaves the field null.
                if (c.Price.HasValue) XmlHelper.SetProperty(n, "PRICE", c.Price.Value);
                if (c.Time.HasValue) XmlHelper.SetProperty(n, "TIME",
                    c.Time.Value.ToString("o", CultureInfo.InvariantCulture));
                XmlHelper.SetProperty(n, "KEY", c.CarryKey);
            }
            foreach (var carried in Carried)
            {
                var n = XmlHelper.NewNode(node, "CARRIED");
                XmlHelper.SetProperty(n, "KEY", carried.Key);
                XmlHelper.SetProperty(n, "DAY", carried.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            // Gaps whose decision is None are saved too when Capture kept them for their day-one
            // prices.
            foreach (var g in Gaps.Values)
            {
                var n = XmlHelper.NewNode(node, "GAP");
                XmlHelper.SetProperty(n, "ID", g.Id);
                XmlHelper.SetProperty(n, "DECISION", g.Decision.ToString());
                if (g.At.HasValue) XmlHelper.SetProperty(n, "AT",
                    g.At.Value.ToString("o", CultureInfo.InvariantCulture));
                if (g.StopOriginal.HasValue) XmlHelper.SetProperty(n, "STOP_ORIGINAL", g.StopOriginal.Value);
                if (g.StopNow.HasValue) XmlHelper.SetProperty(n, "STOP_NOW", g.StopNow.Value);
                if (g.Day1Close.HasValue) XmlHelper.SetProperty(n, "DAY1_CLOSE", g.Day1Close.Value);
                if (g.NextOpen.HasValue) XmlHelper.SetProperty(n, "NEXT_OPEN", g.NextOpen.Value);
                foreach (var change in g.History)
                {
                    var c = XmlHelper.NewNode(n, "CHANGE");
                    XmlHelper.SetProperty(c, "AT", change.At.ToString("o", CultureInfo.InvariantCulture));
                    XmlHelper.SetProperty(c, "STOP", change.Stop);
                    XmlHelper.SetProperty(c, "LABEL", change.Label);
                }
            }
        }

        /// <summary>Load the calls saved by Save.</summary>
        public void Load(System.Xml.XmlNode parent)
        {
            // Everything is cleared first, so a Load replaces rather than merges, and a missing
            // DECISIONS node leaves empty state.
            EndOfDay.Clear();
            Carried.Clear();
            Gaps.Clear();
            var node = XmlHelper.Node(parent, "DECISIONS");
            if (node == null)
            {
                EodDay = DateTime.MinValue;
                return;
            }
            DateTime day;
            // An empty or malformed day becomes MinValue, which matches no real day in ApplyToday.
            EodDay = DateTime.TryParseExact(XmlHelper.Property(node, "EOD_DAY", ""), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out day) ? day : DateTime.MinValue;
            foreach (System.Xml.XmlNode n in node.ChildNodes)
            {
                if (n.Name == "EOD")
                {
                    var c = new Eod
                    {
                        Id = XmlHelper.Property(n, "ID", ""),
                        Decision = HollyTradesSettings.Parse(XmlHelper.Property(n, "DECISION", ""), EodDecision.None),
                        CarryKey = XmlHelper.Property(n, "KEY", ""),
                    };
                    double price;
                    if (double.TryParse(XmlHelper.Property(n, "PRICE", ""), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out price)) c.Price = price;
                    c.Time = ParseTime(XmlHelper.Property(n, "TIME", ""));
                    // Entries with no id or whose decision reads as None are skipped; a repeated
                    // id keeps the last one read.
                    if (c.Id.Length > 0 && c.Decision != EodDecision.None) EndOfDay[c.Id] = c;
                }
                else if (n.Name == "CARRIED")
                {
                    DateTime d;
                    // Kept only when both a valid day and a non-empty key are present; a repeated
                    // key keeps the last one read.
                    if (DateTime.TryParseExact(XmlHelper.Property(n, "DAY", ""), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                        && XmlHelper.Property(n, "KEY", "").Length > 0)
                        Carried[XmlHelper.Property(n, "KEY", "")] = d;
                }
                else if (n.Name == "GAP")
                {
                    var g = new Gap
                    {
                        Id = XmlHelper.Property(n, "ID", ""),
                        Decision = HollyTradesSettings.Parse(XmlHelper.Property(n, "DECISION", ""), GapDecision.None),
                        At = ParseTime(XmlHelper.Property(n, "AT", "")),
                    };
                    g.StopOriginal = Number(n, "STOP_ORIGINAL");
                    g.StopNow = Number(n, "STOP_NOW");
                    g.Day1Close = Number(n, "DAY1_CLOSE");
                    g.NextOpen = Number(n, "NEXT_OPEN");
                    foreach (System.Xml.XmlNode c in n.ChildNodes)
                    {
                        if (c.Name != "CHANGE") continue;
                        var at = ParseTime(XmlHelper.Property(c, "AT", ""));
                        var s = Number(c, "STOP");
                        // A stop change missing either its time or its stop is dropped rather than
                        // kept half-filled.
                        if (at.HasValue && s.HasValue)
                            g.History.Add(new StopChange { At = at.Value, Stop = s.Value,
                                Label = XmlHelper.Property(c, "LABEL", "") });
                    }
                    // A gap with no id is skipped; one whose decision is None is kept, as Capture
                    // keeps such records for their day-one prices.
                    if (g.Id.Length > 0) Gaps[g.Id] = g;
                }
            }
        }
        /// <summary>
        /// RoundtripKind keeps the UTC or local kind written by the "o" format; an empty or
        /// unreadable string gives null.
        /// </summary>
        static DateTime? ParseTime(string text)
        {
            DateTime t;
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t)
                ? (DateTime?)t : null;
        }
        /// <summary>
        /// Reads a named property as an invariant-culture float, giving null when it is missing or
        /// not a number.
        /// </summary>
        static double? Number(System.Xml.XmlNode node, string name)
        {
            double d;
            return double.TryParse(XmlHelper.Property(node, name, ""), NumberStyles.Float,
                CultureInfo.InvariantCulture, out d) ? (double?)d : null;
        }
    }
}
