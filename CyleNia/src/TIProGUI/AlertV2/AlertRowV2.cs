/*
 * A bindable row model for one alert in the grid. It holds the row's display cells, raw fields,
 * icon, view flags and strategy brushes, and raises PropertyChanged so the cells bound to it can
 * repaint. Most setters raise their name only when the value really changes. Update folds a newer
 * occurrence of the same row into this kept one: it works out what differs, copies the new values,
 * then raises only the affected names. SameCells and SameValues are the two equality tests that
 * decide what differs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.SymbolPlus;

namespace CyleNia.TIProGUI.AlertV2
{
    // One alert occurrence, identified by its key or, without one, by its symbol.
    public sealed class AlertRowV2 : INotifyPropertyChanged
    {
        // One entry per data column.
        public string[] Cells { get; set; }

        // Per-column motion from CellMoves.Compare, set by each Update.
        public sbyte[] Moves { get; private set; }

        // Raises PropertyChanged for Cells.
        public void RefreshCells()
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Cells"));
        }

        /// <summary>
        /// Update reassigns this on every call but raises Source only when the field values differ;
        /// RefreshTint raises it with no change at all.
        /// </summary>
        public RowData Source { get; set; }         // raw fields
        public AlertIconSource Icon { get; set; }

        public string AlertName { get; set; }
        public string Symbol { get; set; }
        public AlertColorType Direction { get; set; }
        public long Sequence { get; set; }
        public string Exchange { get; set; }
        public string Key { get; set; }
        /// <summary>
        /// A null or empty Key falls back to Symbol: Key "" with Symbol "ABC" gives "ABC".
        /// </summary>
        public string Identity { get { return string.IsNullOrEmpty(Key) ? Symbol : Key; } }
        public SymbolPlusInfo Plus { get; set; }

        /// <summary>
        /// Change is judged by reference only, so setting the same list instance again after
        /// changing its contents raises nothing.
        /// </summary>
        public IReadOnlyList<double> Series
        {
            get { return _series; }
            set
            {
                if (ReferenceEquals(_series, value)) return;
                _series = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Series"));
            }
        }
        private IReadOnlyList<double> _series;

        /// <summary>
        /// This flag and the ones after it raise their own name only when the value differs, so
        /// setting the current value again is silent.
        /// </summary>
        public bool Picked
        {
            get { return _picked; }
            set { if (_picked != value) { _picked = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Picked")); } }
        }
        private bool _picked;

        public bool Surfed
        {
            get { return _surfed; }
            set { if (_surfed != value) { _surfed = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Surfed")); } }
        }
        private bool _surfed;

        public bool IsPast
        {
            get { return _isPast; }
            set { if (_isPast != value) { _isPast = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsPast")); } }
        }
        private bool _isPast;

        public bool LiveEdge
        {
            get { return _liveEdge; }
            set { if (_liveEdge != value) { _liveEdge = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("LiveEdge")); } }
        }
        private bool _liveEdge;

        public AlertNewRowCue Cue
        {
            get { return _cue; }
            set { if (_cue != value) { _cue = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Cue")); } }
        }
        private AlertNewRowCue _cue;

        // Raises PropertyChanged for Source, so anything drawn from it is fetched again.
        public void RefreshTint()
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("Source"));
        }

        /// <summary>
        /// Setting this raises nothing; the colours shown for a strategy come only through
        /// SetStrategyColors.
        /// </summary>
        public object Strategy { get; set; }

        // Strategy colours for the row's bar, wash and ink; null when none is set.
        public Brush StrategyBrush { get { return _strategyBrush; } }
        public Brush StrategyWash { get { return _strategyWash; } }
        public Brush StrategyInk { get { return _strategyInk; } }

        public bool HasStrategyWash { get { return _strategyWash != null; } }
        public bool HasStrategyBar { get { return _strategyBrush != null; } }

        /// <summary>
        /// Brushes are compared by reference, so an equal but distinct brush counts as a change;
        /// all five names are raised together, including the two derived Has flags.
        /// </summary>
        public void SetStrategyColors(Brush bar, Brush wash, Brush ink)
        {
            if (ReferenceEquals(bar, _strategyBrush) && ReferenceEquals(wash, _strategyWash) && ReferenceEquals(ink, _strategyInk))
                return;
            _strategyBrush = bar;
            _strategyWash = wash;
            _strategyInk = ink;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("StrategyBrush"));
                PropertyChanged(this, new PropertyChangedEventArgs("StrategyWash"));
                PropertyChanged(this, new PropertyChangedEventArgs("StrategyInk"));
                PropertyChanged(this, new PropertyChangedEventArgs("HasStrategyWash"));
                PropertyChanged(this, new PropertyChangedEventArgs("HasStrategyBar"));
            }
        }

        private Brush _strategyBrush;
        private Brush _strategyWash;
        private Brush _strategyInk;

        /// <summary>
        /// Unlike Update, this raises Cells even when the new array holds the same text.
        /// </summary>
        public void SetCells(string[] cells)
        {
            Cells = cells;
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Cells"));
        }

        // A repeated occurrence raises only the names that actually changed.
        public event PropertyChangedEventHandler PropertyChanged;

        // Applies a newer occurrence of the same row onto this (kept) row.
        // Returns whether the cells, source, direction or plus info changed; only
        // what changed is raised, plus Moves whenever the comparison produced one.
        public bool Update(AlertRowV2 newer)
        {
            // Moves is worked out before anything is overwritten, so it compares the old cells
            // with the new ones.
            sbyte[] moves = CellMoves.Compare(Cells, newer.Cells);
            bool cellsChanged = !SameCells(Cells, newer.Cells);
            bool directionChanged = Direction != newer.Direction;
            // A null Plus on the newer row never clears the kept one, and the same instance or one
            // that SameAs accepts counts as unchanged.
            bool plusChanged = newer.Plus != null && !ReferenceEquals(Plus, newer.Plus)
                && !newer.Plus.SameAs(Plus);
            bool sourceChanged = !SameValues(Source, newer.Source);

            // The old array is kept when the text is equal. Sequence and Exchange are copied
            // silently and do not count toward the result.
            if (cellsChanged) Cells = newer.Cells;
            Source = newer.Source;
            Direction = newer.Direction;
            Sequence = newer.Sequence;
            Exchange = newer.Exchange;
            if (plusChanged) Plus = newer.Plus;

            // Events fire only after every field is written, so a handler reading any property
            // sees the finished row.
            if (plusChanged && PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Plus"));
            if (cellsChanged && PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Cells"));
            if (sourceChanged && PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Source"));
            if (directionChanged && PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Direction"));
            // Moves is assigned on every call, even when null, but it is raised only when the
            // comparison returned an array.
            Moves = moves;
            if (moves != null && PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Moves"));

            return cellsChanged || directionChanged || plusChanged || sourceChanged;
        }

        // Compares the raw fields of two occurrences.
        private static bool SameValues(RowData a, RowData b)
        {
            // Equal counts, plus every key of a found in b, mean both hold the same keys. Values
            // go through object.Equals, so a boxed 1 and a boxed 1L count as different.
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Data.Count != b.Data.Count) return false;
            foreach (KeyValuePair<object, object> field in a.Data)
            {
                object other;
                if (!b.Data.TryGetValue(field.Key, out other) || !object.Equals(field.Value, other))
                    return false;
            }
            return true;
        }

        private static bool SameCells(string[] a, string[] b)
        {
            // Entries are compared ordinally. A null array equals only another null, and a null
            // entry equals only a null entry.
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
            return true;
        }
    }
}
