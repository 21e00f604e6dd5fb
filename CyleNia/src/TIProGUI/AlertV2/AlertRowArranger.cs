using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.SymbolPlus;

namespace CyleNia.TIProGUI.AlertV2 {
    /// <summary>One user-chosen order over the alerts that are on the screen, and whether only one row is kept per symbol.

    /// <see cref="Compare"/> decides the order, and everything else defers to it. An empty column arranges by time.</summary>
    public sealed class AlertRowArranger {
        private readonly ColumnInfo _column;
        private readonly bool _descending;
        private readonly bool _byTime;
        private readonly bool _numeric;
        private readonly string _timeWire;
        private readonly bool _fromSymbolPlus;

        /// <summary>Whether every row is kept, or only one per symbol.</summary>
        public SortGrouping Grouping { get; }

        /// <summary>The order an alert screen shows with no choice made: newest first, every symbol.</summary>
        public static AlertRowArranger NewestFirst(IList<ColumnInfo> columns) => new AlertRowArranger(new AlertSortSpec(null, true, SortGrouping.KeepAll), columns);

        public AlertRowArranger(AlertSortSpec spec, IList<ColumnInfo> columns) {
            Grouping = spec.Grouping;
            _descending = spec.Descending;
            // A spec code with no matching column leaves this null, and the symbol plus lookup
            // below gets a try.
            _column = spec.ColumnCode == null ? null : columns?.FirstOrDefault(c => c.InternalCode == spec.ColumnCode);
            // A code the screen's columns do not carry may be one of the symbol plus figures.
            if (_column == null && spec.ColumnCode != null) {
                _column = AlertSymbolSort.ColumnFor(spec.ColumnCode);
                _fromSymbolPlus = _column != null;
            }
            // No column at all, or a time-formatted one, sorts by time; every other branch of
            // Compare then relies on _column being set.
            _byTime = _column == null || _column.InternalCode == "D_Time" || _column.Format == "t" || _column.Format == "shortdate";
            // Quality, percent and dollar columns are read as numbers even where IsNumeric says
            // otherwise.
            _numeric = !_byTime && (_column.IsNumeric() || _column.InternalCode == "D_Quality" || _column.Format == "percent" || _column.Format == "dollars");
            // Only a time column with its own wire field reads that field; otherwise the alert's
            // own time is used.
            _timeWire = _byTime && _column != null && !string.IsNullOrEmpty(_column.WireName) ? _column.WireName : null;
        }

        /// <summary>An alert's own time, or the earliest time when the row has no alert behind it.</summary>
        public static DateTime TimeOf(AlertRowV2 row) => row.Source != null ? CommonAlertFields.GetTime(row.Source, DateTime.MinValue) : DateTime.MinValue;

        private DateTime TimeOfColumn(AlertRowV2 row) {
            if (_timeWire != null && row.Source != null) {
                // A field that is missing or does not decode falls back to the alert's own time
                // rather than failing the comparison.
                DateTime? text = ServerFormats.DecodeServerTime(row.Source.GetAsString(_timeWire, null));
                if (text != null)
                    return text.Value;
            }
            return TimeOf(row);
        }

        /// <summary>
        /// Symbol plus figures come from SymbolPlusInfo rather than the alert's fields; quality is
        /// read through its own accessor. Text that does not parse gives null, which Compare puts
        /// last.
        /// </summary>
        private double? Number(AlertRowV2 row) => _fromSymbolPlus ? SymbolPlusInfo.ValueOf(row.Source, _column.InternalCode) : ServerFormats.TryParse(_column.InternalCode == "D_Quality" ? CommonAlertFields.GetQualityString(row.Source, string.Empty) : row.Source.GetAsString(_column.WireName, string.Empty), out double number) ? number : (double?)null;

        /// <summary>The whole rule for the order: rows without an alert go last, then the chosen column by time, number or text, and ties break toward the newest arrival. A number that cannot be read goes after one that can, whichever the direction.</summary>
        public int Compare(AlertRowV2 a, AlertRowV2 b) {
            int how;
            // Rows without an alert go last in either direction, so this check comes before any
            // direction is applied.
            if (a.Source == null || b.Source == null)
                how = a.Source == null && b.Source == null ? 0 : a.Source == null ? 1 : -1;
            else if (_byTime) {
                how = TimeOfColumn(a).CompareTo(TimeOfColumn(b));
                if (_descending)
                    how = -how;
            } else if (_numeric) {
                double? numberA = Number(a);
                double? numberB = Number(b);
                if (numberA == null || numberB == null)
                    how = numberA.HasValue == numberB.HasValue ? 0 : numberA != null ? -1 : 1;
                else {
                    how = numberA.Value.CompareTo(numberB.Value);
                    if (_descending)
                        how = -how;
                }
            } else {
                how = string.Compare(a.Source.GetAsString(_column.WireName, string.Empty), b.Source.GetAsString(_column.WireName, string.Empty), StringComparison.OrdinalIgnoreCase);
                if (_descending)
                    how = -how;
            }
            // The larger Sequence comes first, so equal rows show newest arrival first and the
            // order is total, which InsertIndex needs.
            return how != 0 ? how : b.Sequence.CompareTo(a.Sequence);
        }

        /// <summary>The rows in their order. When only one row per symbol is kept, the newest or the oldest of each symbol stays; rows without a symbol all stay.</summary>
        public List<AlertRowV2> Arrange(IEnumerable<AlertRowV2> rows) {
            IEnumerable<AlertRowV2> ordered = rows;
            if (Grouping != SortGrouping.KeepAll) {
                // Materialized once, since rows is read twice below.
                List<AlertRowV2> all = rows.ToList();
                ordered = all.Where(r => !string.IsNullOrEmpty(r.Symbol))
                    .GroupBy(r => r.Symbol)
                    .Select(g => Grouping == SortGrouping.KeepNewest ? g.OrderByDescending(TimeOf).ThenByDescending(r => r.Sequence).First() : g.OrderBy(TimeOf).ThenBy(r => r.Sequence).First())
                    .Concat(all.Where(r => string.IsNullOrEmpty(r.Symbol)));
            }
            // The grouped rows are sorted again by Compare, so grouping never decides the
            // on-screen order.
            return ordered.OrderBy(r => r, Comparer<AlertRowV2>.Create(Compare)).ToList();
        }

        /// <summary>Where a row goes in a list already in this order, by binary search; equal rows go after those already there.</summary>
        public int InsertIndex(IList<AlertRowV2> sorted, AlertRowV2 row) {
            int low = 0, high = sorted.Count;
            while (low < high) {
                int at = (low + high) / 2;
                // <= keeps moving right past equal rows, so a new row lands after any that compare
                // equal to it; with the Sequence tie-break that happens only for rows with equal
                // Sequence.
                if (Compare(sorted[at], row) <= 0)
                    low = at + 1;
                else
                    high = at;
            }
            return low;
        }

        /// <summary>Whether a new row for a symbol that already has one is the one to keep: the newer one when the newest is kept, otherwise an older one.</summary>
        public bool Replaces(AlertRowV2 incoming, AlertRowV2 existing) {
            DateTime theirs = TimeOf(incoming);
            DateTime ours = TimeOf(existing);
            // Equal times count as newer when keeping the newest, so the latest arrival wins; when
            // keeping the oldest an equal time never replaces.
            return Grouping == SortGrouping.KeepNewest ? theirs >= ours : theirs < ours;
        }

        /// <summary>The order a click on a sorting header moves to next. A click on another column starts with that column's own direction, keeping the grouping; a click on the same column reverses it. Where <paramref name="ownOrderIsAThirdState"/> is set, a click on a column already reversed from its own direction gives the order back to the screen instead.</summary>
        public static AlertSortSpec Next(AlertSortSpec current, ColumnInfo column, bool ownOrderIsAThirdState = false) {
            // A null current, as when the screen keeps its own order, behaves like a click on a
            // new column with every row kept.
            if (current == null || current.ColumnCode != column.InternalCode)
                return new AlertSortSpec(column.InternalCode, DefaultDescending(column), current?.Grouping ?? SortGrouping.KeepAll);
            // Only the reversed direction gives way to the screen's order; a click from the
            // column's own direction still reverses.
            if (current.Descending != DefaultDescending(column) && ownOrderIsAThirdState)
                return null;
            return current.WithDirection(!current.Descending);
        }

        /// <summary>A column's direction on a first click: times and figures come highest first, text reads down from A.</summary>
        public static bool DefaultDescending(ColumnInfo column) => column == null || column.InternalCode == "D_Time" || column.Format == "t" || column.IsNumeric() || column.InternalCode == "D_Quality" || column.Format == "percent" || column.Format == "dollars";
    }
}
