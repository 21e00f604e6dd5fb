using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.ModernConfig;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Today's blotter state: the session's signals, the sort, the filter, and the
    /// end-of-day decisions. Pure and UI-free; the view renders View() and nothing else.</summary>
    public sealed class TodayBook
    {
        readonly Dictionary<string, TodaySignal> _byId = new Dictionary<string, TodaySignal>(StringComparer.Ordinal);
        readonly List<TodaySignal> _order = new List<TodaySignal>();

        public IReadOnlyList<TodaySignal> All { get { return _order; } }

        public TodaySignal Find(string id)
        {
            TodaySignal s;
            return id != null && _byId.TryGetValue(id, out s) ? s : null;
        }

        /// <summary>Seeds the blotter. A decision already made carries across a reload of the
        /// same signal — decisions are the one thing today's page creates, so they must outlive
        /// a refresh.</summary>
        public void Replace(IEnumerable<TodaySignal> signals)
        {
            // A snapshot of the old signals, taken before clearing, so staged decisions can be
            // copied onto the reloaded ones.
            var previous = new Dictionary<string, TodaySignal>(_byId, StringComparer.Ordinal);
            _byId.Clear();
            _order.Clear();
            foreach (TodaySignal s in signals)
            {
                // Null rows, empty ids and repeated ids are dropped; the first row with a given id
                // wins.
                if (s == null || string.IsNullOrEmpty(s.Id) || _byId.ContainsKey(s.Id)) continue;
                TodaySignal old;
                // A decision on the incoming signal takes precedence; the old one is copied only
                // when the new signal has none.
                if (previous.TryGetValue(s.Id, out old) && s.Decision == EodDecision.None)
                {
                    s.Decision = old.Decision;
                    s.DecisionPrice = old.DecisionPrice;
                    s.DecisionTime = old.DecisionTime;
                }
                _byId[s.Id] = s;
                _order.Add(s);
            }
        }

        public void Clear()
        {
            _byId.Clear();
            _order.Clear();
        }

        public HollySize Size { get; set; } = new HollySize();

        /// <summary>The blotter as it stands: filtered, then sorted with entry time and id as
        /// tiebreaks so equal rows always land the same way.</summary>
        public List<TodaySignal> View(SignalFilter filter, TodayColumn sort, bool descending, DateTime now)
        {
            // Filtering keeps the load order, so the sort's tiebreaks alone decide where equal
            // rows land.
            List<TodaySignal> rows = _order.Where(s => filter.Matches(s.IsLong, s.Symbol, s.Company, s.StrategyName)).ToList();
            Comparison<TodaySignal> compare = Comparer(sort, now, Size);
            rows.Sort((a, b) =>
            {
                int c = compare(a, b);
                // Only the chosen column is flipped; the entry-time and id tiebreaks stay
                // ascending in both directions.
                if (descending) c = -c;
                if (c != 0) return c;
                c = a.EntryTime.CompareTo(b.EntryTime);
                return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
            });
            return rows;
        }

        static Comparison<TodaySignal> Comparer(TodayColumn column, DateTime now, HollySize size)
        {
            switch (column)
            {
                case TodayColumn.Symbol: return (a, b) => string.Compare(a.Symbol, b.Symbol, StringComparison.OrdinalIgnoreCase);
                case TodayColumn.Entry: return (a, b) => a.Entry.CompareTo(b.Entry);
                // Rows with no last price sort as the lowest value, so they go to the bottom when
                // the sort is descending.
                case TodayColumn.Last: return (a, b) => (a.Last ?? double.MinValue).CompareTo(b.Last ?? double.MinValue);
                case TodayColumn.EntryTime: return (a, b) => a.EntryTime.CompareTo(b.EntryTime);
                // Every comparison uses the same "now", so open rows compare against one fixed
                // instant during the sort.
                case TodayColumn.MinutesOn: return (a, b) => a.MinutesOn(now).CompareTo(b.MinutesOn(now));
                case TodayColumn.Stop: return (a, b) => a.Stop.CompareTo(b.Stop);
                case TodayColumn.Change: return (a, b) => a.Change.CompareTo(b.Change);
                case TodayColumn.ChangePercent: return (a, b) => a.ChangePercent.CompareTo(b.ChangePercent);
                case TodayColumn.Pnl: return (a, b) => a.Pnl(size).CompareTo(b.Pnl(size));
                case TodayColumn.ExitOrReentry: return (a, b) => ExitOrReentryKey(a).CompareTo(ExitOrReentryKey(b));
                // Status sorts by the enum's numeric order, so reordering TodayStatus changes this
                // sort.
                default: return (a, b) => ((int)a.Status).CompareTo((int)b.Status);
            }
        }

        /// <summary>Exited rows sort by their exit move, all others by their re-entry price.</summary>
        static double ExitOrReentryKey(TodaySignal s)
        {
            switch (s.Status)
            {
                case TodayStatus.Stopped:
                case TodayStatus.ClosedEod:
                case TodayStatus.Closed: return s.ExitMove;
                // Rows with no re-entry sort as the lowest value.
                default: return s.ReentryPrice ?? double.MinValue;
            }
        }

        /// <summary>Symbol, entry time and status open ascending on the first click; every other
        /// column opens descending.</summary>
        public static bool StartsDescending(TodayColumn column)
        {
            switch (column)
            {
                case TodayColumn.Symbol:
                case TodayColumn.EntryTime:
                case TodayColumn.Status: return false;
                default: return true;
            }
        }

        public TodaySummary Summarize(IEnumerable<TodaySignal> rows)
        {
            var s = new TodaySummary();
            foreach (TodaySignal r in rows)
            {
                s.Total++;
                if (r.IsOn) s.Open++;
                if (r.Status == TodayStatus.Stopped) s.Stopped++;
                // Counts any marked row ahead of its basis, including closed ones; open winners
                // are picked by IsOpenWinner instead.
                if (r.HasMark && r.Change > 0) s.Winning++;
            }
            return s;
        }

        /// <summary>The newest open long.</summary>
        public static TodaySignal NewestOpenLong(IEnumerable<TodaySignal> rows)
        {
            TodaySignal best = null;
            foreach (TodaySignal r in rows)
                if (r.IsOn && r.IsLong && (best == null || r.EntryTime > best.EntryTime)) best = r;
            return best;
        }

        public static List<TodaySignal> OpenWinners(IEnumerable<TodaySignal> rows)
        {
            return rows.Where(s => s.IsOpenWinner).ToList();
        }

        /// <summary>Stages one decision across a selection of signals. Signals that are not on
        /// are skipped here, not disabled in the UI.</summary>
        public static void Decide(IEnumerable<TodaySignal> signals, EodDecision decision, DateTime now)
        {
            foreach (TodaySignal s in signals)
            {
                // A re-decision overwrites an earlier staged decision and its time.
                if (s == null || !s.IsOn) continue;
                s.Decision = decision;
                s.DecisionTime = now;
                // The decision price is the signal's current last price.
                s.DecisionPrice = s.Last;
            }
        }

        /// <summary>Removes a staged decision.</summary>
        public static void ClearDecision(TodaySignal s)
        {
            s.Decision = EodDecision.None;
            s.DecisionTime = null;
            s.DecisionPrice = null;
        }
    }

    /// <summary>The blotter's filter: signal side and a text search over symbol, company and
    /// one extra field.</summary>
    public sealed class SignalFilter
    {
        public SideFilter Side;
        public string Text = "";

        public bool Matches(bool isLong, string symbol, string company, string extra = null)
        {
            if (Side == SideFilter.Long && !isLong) return false;
            if (Side == SideFilter.Short && isLong) return false;

            string query = (Text ?? "").Trim();
            if (query.Length == 0) return true;
            // Null fields in the array, such as a missing extra, reach the search as they are.
            return ClassicSearch.MatchesOrContains(query, new string[] { symbol, company, extra });
        }
    }
}
