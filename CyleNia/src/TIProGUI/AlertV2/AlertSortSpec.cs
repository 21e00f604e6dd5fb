/*
 * Holds an unchangeable choice of sort column, direction and grouping; to change the direction,
 * WithDirection returns a new spec and leaves this one as it is.
 */
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// What the alerts are currently sorted by. Immutable.
    /// </summary>
    public sealed class AlertSortSpec
    {
        public string ColumnCode { get; }
        public bool Descending { get; }
        public SortGrouping Grouping { get; }

        public AlertSortSpec(string columnCode, bool descending, SortGrouping grouping)
        {
            ColumnCode = columnCode;
            Descending = descending;
            Grouping = grouping;
        }

        public AlertSortSpec WithDirection(bool descending)
        {
            return new AlertSortSpec(ColumnCode, descending, Grouping);
        }
    }
}
