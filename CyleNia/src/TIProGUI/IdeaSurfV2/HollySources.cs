/*
 * Two adapters present the open AI Trades and Strategies windows as sources of ranked symbol
 * picks. Top reads the view's list rows in the order they are shown, skips rows with no symbol,
 * and stops once count picks are collected. Each pick's Row comes from HollyLinkRows.For, and its
 * Item is the row Id. Show later writes that Item back into the list's selection, so the pick
 * lands on the same row. Window and Identity are both the form instance, and Clear keeps no state.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using CyleNia.TIProGUI.HollyV2;

namespace CyleNia.TIProGUI.IdeaSurfV2
{
    // The open AI Trades window, read through its AiTradesView. Its rows are
    // the TodayRowVm rows its list currently shows, in order. A locked or
    // not-yet-laid-out view yields no picks.
    internal sealed class HollyTradesSurfSource : ISurfSource
    {
        private readonly AiTradesWindowV2 _form;

        public HollyTradesSurfSource(AiTradesWindowV2 form)
        {
            _form = form;
        }

        /// <summary>
        /// Two windows of the same type with the same title give equal keys, because only the type
        /// name and title are joined; Identity still tells them apart by instance.
        /// </summary>
        public string Key { get { return _form.GetType().Name + "|" + Title; } }

        public string Title { get { return SurfSources.TitleOf(_form.Text); } }

        public string Kind { get { return "Holly"; } }

        public Form Window { get { return _form; } }

        public object Identity { get { return _form; } }

        public bool IsShowing { get { return SurfSources.IsOpen(_form); } }

        public IReadOnlyList<SurfPick> Top(int count)
        {
            var picks = new List<SurfPick>();
            var view = _form.View;
            // When the shell is locked or the list is not laid out, an empty list comes back,
            // never null, so callers can iterate without checks.
            if (SurfSources.IsLocked(view.Shell) || !SurfSources.IsLaidOut(view.TodayList, view))
                return picks;
            foreach (var row in view.TodayList.Rows)
            {
                // The check runs before each row, so a count of zero or less yields nothing, and
                // skipped rows do not use up the count.
                if (picks.Count >= count) break;
                // A null row, or a row with no T, gives a null symbol and is skipped like an empty
                // one.
                var sym = row?.T?.Symbol;
                if (string.IsNullOrEmpty(sym)) continue;
                // Rank is read before Add, so the ranks run 0, 1, 2 with no gaps even when rows
                // between them were skipped.
                picks.Add(new SurfPick
                {
                    Symbol = sym,
                    Exchange = "",
                    Row = HollyLinkRows.For(sym, view.TodayBook.Find(row.Id), null),
                    Item = row.Id,
                    Source = this,
                    Rank = picks.Count
                });
            }
            return picks;
        }

        public void Show(SurfPick pick)
        {
            // Select the exact signal the row was picked for.
            _form.View.TodayList.SelectedId = pick.Item as string;
        }

        public void Clear() { }
    }

    // The open Strategies window, read through its AiStrategyView. Each
    // StrategyRowVm row is picked by its strategy's LastSymbol.
    public sealed class HollyStrategiesSurfSource : ISurfSource
    {
        private readonly AiStrategyWindowV2 _form;

        public HollyStrategiesSurfSource(AiStrategyWindowV2 form)
        {
            _form = form;
        }

        public string Key { get { return _form.GetType().Name + "|" + Title; } }

        public string Title { get { return SurfSources.TitleOf(_form.Text); } }

        public string Kind { get { return "Holly"; } }

        public Form Window { get { return _form; } }

        public object Identity { get { return _form; } }

        public bool IsShowing { get { return SurfSources.IsOpen(_form); } }

        public IReadOnlyList<SurfPick> Top(int count)
        {
            var picks = new List<SurfPick>();
            var view = _form.View;
            // Only the lock is checked here; unlike the trades source, there is no laid-out test
            // before the rows are read.
            if (SurfSources.IsLocked(view.Shell)) return picks;
            foreach (var row in view.List.Rows)
            {
                if (picks.Count >= count) break;
                // The strategy is looked up in Book by row Id; when none is found, or its
                // LastSymbol is empty, the row is skipped.
                var strategy = row == null ? null : view.Book.Find(row.Id);
                var sym = strategy != null ? strategy.LastSymbol : null;
                if (string.IsNullOrEmpty(sym)) continue;
                // The trade can be null when no signal today matches LastSymbol, and it is passed
                // to HollyLinkRows.For as it is.
                var trade = LatestTrade(strategy);
                picks.Add(new SurfPick
                {
                    Symbol = sym,
                    Exchange = "",
                    Row = HollyLinkRows.For(sym, trade, null),
                    Item = row.Id,
                    Source = this,
                    Rank = picks.Count
                });
            }
            return picks;
        }

        // The strategy's trade today on its LastSymbol with the latest entry
        // time, or null when there is none.
        public static TodaySignal LatestTrade(StrategyRow strategy)
        {
            if (strategy == null || strategy.Today == null
                || string.IsNullOrEmpty(strategy.LastSymbol)) return null;
            TodaySignal best = null;
            // The strict greater-than keeps the earliest of tied signals; entry times 10:00,
            // 10:05, 10:05 pick the first 10:05 signal in Today order.
            foreach (var s in strategy.Today)
                if (s != null && s.Symbol == strategy.LastSymbol
                    && (best == null || s.EntryTime > best.EntryTime)) best = s;
            return best;
        }

        public void Show(SurfPick pick)
        {
            // This selects by SelectedKey with the strategy row's Id, where the trades source sets
            // SelectedId.
            _form.View.List.SelectedKey = pick.Item as string;
        }

        public void Clear() { }
    }
}
