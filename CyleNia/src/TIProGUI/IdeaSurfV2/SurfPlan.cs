using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.IdeaSurfV2
{
    // What the Idea Surf is showing, and the picks it has shown before.
    // Back and forward walk a history of its own, the way a browser does.
    public sealed class SurfPick
    {
        public string Symbol { get; set; }
        public string Exchange { get; set; }
        public RowData Row { get; set; }
        public object Item { get; set; }
        public ISurfSource Source { get; set; }
        public int Rank { get; set; }
        /// <summary>
        /// Empty rather than null when there is no source, so key comparisons and display never see
        /// null.
        /// </summary>
        public string SourceKey => Source?.Key ?? "";
        public string SourceTitle => Source?.Title ?? "";
        /// <summary>
        /// Rank is zero-based, so the text shows it one-based: rank 0 reads "#1".
        /// </summary>
        public override string ToString() => Symbol + " (" + SourceTitle + " #" + (Rank + 1) + ")";
    }

    // One list the pacer can take a stock from.
    //
    //   Depth - how far down the list to look for the next row. 0 means "as
    //           many as the per-window count", which stays the default.
    public sealed class SurfColumn
    {
        public SurfColumn(string key, IReadOnlyList<SurfPick> picks, int depth = 0)
        {
            Key = key ?? "";
            // A null list becomes an empty one, so Next can read Picks.Count without checking.
            Picks = picks ?? (IReadOnlyList<SurfPick>)new SurfPick[0];
            Depth = depth;
        }
        public string Key { get; }
        public IReadOnlyList<SurfPick> Picks { get; }
        public int Depth { get; }
    }

    public sealed class SurfPlan
    {
        // How many picks the history keeps.
        public const int HistoryLimit = 30;

        private readonly List<SurfPick> _history = new List<SurfPick>();
        private string _lastKey;
        private int _lastRank = -1;
        /// <summary>
        /// Null means the user is at the present, i.e. the last history entry.
        /// </summary>
        private int? _review;

        // Chronological - the last one is the pick on screen.
        public IReadOnlyList<SurfPick> History => _history;

        // Where the user has walked back to, or null at the present.
        public int? ReviewIndex => _review;

        // How far back from the present, in back-pressings.
        public int StepsBack => _review.HasValue ? _history.Count - 1 - _review.Value : 0;

        public SurfPick Current
        {
            get
            {
                if (!_review.HasValue)
                    return _history.LastOrDefault();
                return _history[_review.Value];
            }
        }

        /// <summary>
        /// Back needs an earlier entry than the one being viewed; with one entry, or at index 0,
        /// there is none.
        /// </summary>
        public bool CanGoBack => _history.Count > 0 && (_review ?? _history.Count - 1) > 0;

        // Where the next step goes. The last column carries on down its rows
        // while they are within its depth; after that the next column round
        // with any picks starts from its top.
        public SurfPick Next(IReadOnlyList<SurfColumn> columns, int perWindow)
        {
            if (columns == null || columns.Count == 0)
                return null;
            // A per-window count below 1 is treated as 1, so each column offers at least its top
            // row.
            perWindow = Math.Max(1, perWindow);

            var last = -1;
            for (var c = 0; c < columns.Count; c++)
            {
                if (columns[c].Key == _lastKey)
                {
                    last = c;
                    break;
                }
            }

            if (last >= 0)
            {
                // Depth is the column's own depth, else the per-window count, but never more rows
                // than it has. E.g. depth 0, perWindow 3, 2 picks gives 2.
                var depth = Math.Min(columns[last].Depth > 0 ? columns[last].Depth : perWindow, columns[last].Picks.Count);
                // When the last column is gone from the list, last stays -1 and this is skipped,
                // so the surf starts the round from column 0.
                if (_lastRank + 1 < depth)
                    return Take(columns[last], _lastRank + 1);
            }

            // Then round the windows.
            for (var step = 1; step <= columns.Count; step++)
            {
                // Starts just after the last column and wraps, so with 3 columns and last 2 it
                // tries 0, 1, 2. With last -1 it tries 0 first. The last column is tried last and
                // from its top.
                SurfColumn column = columns[(Math.Max(last, -1) + step) % columns.Count];
                if (column.Picks.Count > 0)
                    return Take(column, 0);
            }

            // Null only when every column is empty.
            return null;
        }

        private SurfPick Take(SurfColumn column, int rank)
        {
            _lastKey = column.Key;
            _lastRank = rank;
            SurfPick pick = column.Picks[rank];
            // The pick is changed in place, so a pick object shared by two takes keeps the rank of
            // the latest one.
            pick.Rank = rank;
            return pick;
        }

        // Called once a pick has actually been put up. Recording brings the
        // history back to the present.
        public void Record(SurfPick pick)
        {
            if (pick == null)
                return;
            _history.Add(pick);
            // Only the oldest entries are dropped, keeping at most 30; any review index is cleared
            // just after, so it never points past a trimmed list.
            if (_history.Count > HistoryLimit)
                _history.RemoveRange(0, _history.Count - HistoryLimit);
            _review = null;
        }

        // One step back. Back from the present is the second from the end.
        public SurfPick Back()
        {
            if (!CanGoBack)
                return null;
            // From the present the view moves to Count - 2, the entry before the one on screen.
            _review = (_review ?? _history.Count - 1) - 1;
            return _history[_review.Value];
        }

        public SurfPick Forward()
        {
            if (!_review.HasValue)
                return null;
            var next = _review.Value + 1;
            // Reaching the last entry means the present, so the review is cleared rather than left
            // pointing at the end.
            if (next >= _history.Count - 1)
            {
                _review = null;
                return _history.LastOrDefault();
            }
            _review = next;
            return _history[next];
        }

        public SurfPick Jump(int index)
        {
            if (index < 0 || index >= _history.Count)
                return null;
            // Jumping to the last entry is the same as going live, so the review stays null there.
            _review = index == _history.Count - 1 ? (int?)null : index;
            return _history[index];
        }

        // Back to the present without losing the surf's own place in the
        // columns.
        public void Live() => _review = null;

        // Make the next stock come from the top of the first window again.
        public void Restart()
        {
            _lastKey = null;
            _lastRank = -1;
        }
    }
}
