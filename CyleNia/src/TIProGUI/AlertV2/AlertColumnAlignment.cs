using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// Where a column's text goes. Numbers are right-aligned so that their digits line
    /// up down the column; other text is left-aligned. A column that shows icons is centred.
    /// </summary>
    public static class AlertColumnAlignment
    {
        /// <summary>
        /// The graphic flag wins over the column's own alignment: an icon column is centred
        /// whatever AlertCellFormatter says of it.
        /// </summary>
        public static AlertColumnAlign For(ColumnInfo column, bool graphic)
        {
            if (graphic)
            {
                return AlertColumnAlign.Center;
            }
            return AlertCellFormatter.IsRightAligned(column) ? AlertColumnAlign.Right : AlertColumnAlign.Left;
        }
    }
}
