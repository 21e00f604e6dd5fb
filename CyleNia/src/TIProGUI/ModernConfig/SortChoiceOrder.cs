using System;
using System.Collections;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// The order of the sort choices list: the current sort first, then every row in the place
    /// it was listed (by key in the positions table); rows without a place keep to the end.
    /// </summary>
    public sealed class SortChoiceOrder : IComparer
    {
        private readonly string _current;
        private readonly IDictionary<string, int> _positions;

        public SortChoiceOrder(string currentCode, IDictionary<string, int> positions)
        {
            _current = currentCode;
            _positions = positions ?? new Dictionary<string, int>();
        }

        public int Compare(object x, object y)
        {
            int byCurrent = Rank(y as McRow).CompareTo(Rank(x as McRow));
            return byCurrent != 0 ? byCurrent : Position(x as McRow).CompareTo(Position(y as McRow));
        }

        private int Rank(McRow row)
        {
            return row != null && _current != null && string.Equals(row.Key, _current, StringComparison.Ordinal) ? 1 : 0;
        }

        private int Position(McRow row)
        {
            int position;
            return row != null && row.Key != null && _positions.TryGetValue(row.Key, out position) ? position : int.MaxValue;
        }
    }
}
