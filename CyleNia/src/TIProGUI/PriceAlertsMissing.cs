using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// One Money Machine trading rule as the price alert screens offer it: the name saved with an
    /// alert, the title shown for it, and whether the rule takes its entries from price alerts.
    /// </summary>
    public class MoneyMachineTradingRule
    {
        public string RuleName { get; set; }
        public string RuleTitle { get; set; }
        public bool UsePriceAlertsForEntry { get; set; }
    }

    /// <summary>
    /// The price alerts' piece of the global data settings: the Money Machine's trading rules,
    /// filled by whoever loads the rules. Empty until then, so an alert's strategy reads as its
    /// saved name with no title and the choices are only None, Only Long and Only Short.
    /// </summary>
    public static partial class GlobalDataSettings
    {
        public static List<MoneyMachineTradingRule> MoneyMachineTradingRules = new List<MoneyMachineTradingRule>();
    }
}

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The grids that show objects as rows (price alerts, a chart's trades): their columns read off
    /// the class's [ColumnInfo] properties, and their rows, each a RowData keyed by property name,
    /// sorted in place by one column.
    /// </summary>
    public static partial class RowDataHelper
    {
        /// <summary>
        /// One column per public property that carries a [ColumnInfo] attribute and is not
        /// ignored, in declaration order. The property's name is both the column's code and the
        /// key of its value in each row.
        /// </summary>
        public static List<ColumnInfo> GetColumnInfoFromClass(Type type, string formType)
        {
            List<ColumnInfo> result = new List<ColumnInfo>();
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).OrderBy(p => p.MetadataToken))
            {
                ColumnInfoAttribute attribute = (ColumnInfoAttribute)Attribute.GetCustomAttribute(property, typeof(ColumnInfoAttribute));
                if (null == attribute || attribute.Ignore)
                    continue;
                ColumnInfo column = new ColumnInfo
                {
                    InternalCode = property.Name,
                    WireName = property.Name,
                    Description = string.IsNullOrEmpty(attribute.DisplayName) ? property.Name : attribute.DisplayName,
                    Units = attribute.Units ?? "",
                    Format = attribute.Format ?? "",
                    SizeHint = attribute.SizeHint,
                    TextHeader = attribute.TextField,
                    DefaultVisible = attribute.DefaultVisible,
                    RealTimeUpdates = attribute.RealTimeUpdates
                };
                Dictionary<double, Color> gradient = attribute.GradientDefinition;
                if (gradient.Count > 0)
                {
                    column.MinForColor = attribute.MinForColor;
                    column.MidForColor = attribute.MidForColor;
                    column.MaxForColor = attribute.MaxForColor;
                    GradientInfo info = new GradientInfo();
                    foreach (KeyValuePair<double, Color> point in gradient)
                        info.Add(point.Key, point.Value);
                    column.GradientInfo = info;
                }
                result.Add(column);
            }
            return result;
        }

        /// <summary>
        /// Compares two rows by one column: missing values always go last, numbers and times by
        /// value, anything else as text ignoring case.
        /// </summary>
        private sealed class RowComparer : IComparer<RowData>
        {
            private readonly string _key;
            private readonly string _tieKey;
            private readonly bool _descending;

            public RowComparer(string key, string tieKey, bool descending)
            {
                _key = key;
                _tieKey = tieKey;
                _descending = descending;
            }

            public int Compare(RowData a, RowData b)
            {
                int result = CompareBy(a, b, _key);
                if (result == 0 && !string.IsNullOrEmpty(_tieKey))
                    result = CompareBy(a, b, _tieKey);
                return result;
            }

            private int CompareBy(RowData a, RowData b, string key)
            {
                object x = a.GetAsObject(key), y = b.GetAsObject(key);
                bool xMissing = IsMissing(x), yMissing = IsMissing(y);
                if (xMissing || yMissing)
                    return xMissing == yMissing ? 0 : (xMissing ? 1 : -1);
                int order;
                double dx, dy;
                if (x is DateTime && y is DateTime)
                    order = ((DateTime)x).CompareTo((DateTime)y);
                else if (AsNumber(x, out dx) && AsNumber(y, out dy))
                    order = dx.CompareTo(dy);
                else
                    order = string.Compare(x.ToString(), y.ToString(), StringComparison.CurrentCultureIgnoreCase);
                return _descending ? -order : order;
            }

            private static bool IsMissing(object value)
            {
                return null == value || (value is string && ((string)value).Length == 0);
            }

            private static bool AsNumber(object value, out double number)
            {
                if (value is double || value is int || value is long || value is float || value is decimal || value is short)
                {
                    number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    return true;
                }
                number = 0;
                return false;
            }
        }

        // The direction each grid was last sorted in, so its header can show it.
        private static readonly ConditionalWeakTable<DataGridView, object> LastSortType = new ConditionalWeakTable<DataGridView, object>();

        /// <summary>
        /// Puts the rows in order by the column, in place, so the grid bound to them keeps its
        /// binding. tieKey names a second column for equal values ("" for none). With
        /// keepSelection the rows that were selected are selected again afterwards. No column
        /// leaves the order as it is.
        /// </summary>
        public static void DoSorting(DataGridView grid, BindingList<RowData> rows, ColumnInfo sortBy, SortType sortType, string tieKey, bool keepSelection)
        {
            if (null != grid)
            {
                LastSortType.Remove(grid);
                LastSortType.Add(grid, sortType);
            }
            if (null == rows || null == sortBy || rows.Count < 2)
                return;
            List<RowData> selected = new List<RowData>();
            if (keepSelection && null != grid)
                foreach (DataGridViewRow row in grid.SelectedRows)
                    if (row.DataBoundItem is RowData)
                        selected.Add((RowData)row.DataBoundItem);

            RowComparer comparer = new RowComparer(sortBy.WireName, tieKey, sortType == SortType.Descending);
            // OrderBy is stable, so rows with equal values keep their order between sorts.
            List<RowData> sorted = rows.OrderBy(r => r, comparer).ToList();
            bool changed = false;
            for (int i = 0; i < sorted.Count; i++)
                if (!ReferenceEquals(sorted[i], rows[i]))
                {
                    changed = true;
                    break;
                }
            if (!changed)
                return;

            bool raise = rows.RaiseListChangedEvents;
            rows.RaiseListChangedEvents = false;
            try
            {
                rows.Clear();
                foreach (RowData row in sorted)
                    rows.Add(row);
            }
            finally
            {
                rows.RaiseListChangedEvents = raise;
            }
            rows.ResetBindings();

            if (keepSelection && null != grid && selected.Count > 0)
            {
                grid.ClearSelection();
                foreach (DataGridViewRow row in grid.Rows)
                    if (selected.Contains(row.DataBoundItem as RowData))
                        row.Selected = true;
            }
        }

        /// <summary>
        /// Adds a row: at its sorted place when the grid sorts its rows itself, else at the end.
        /// </summary>
        public static void AddRowData(BindingList<RowData> rows, RowData row, bool localSortEnabled, ColumnInfo sortBy, SortType sortType)
        {
            if (null == rows || null == row)
                return;
            if (!localSortEnabled || null == sortBy)
            {
                rows.Add(row);
                return;
            }
            RowComparer comparer = new RowComparer(sortBy.WireName, "", sortType == SortType.Descending);
            int at = 0;
            // After the last row that sorts before it or level with it, so equal rows keep the
            // order they came in.
            while (at < rows.Count && comparer.Compare(rows[at], row) <= 0)
                at++;
            rows.Insert(at, row);
        }

        /// <summary>
        /// The sort column's header shows the direction it was last sorted in; every other header
        /// shows none.
        /// </summary>
        public static void FixCellHeaders(DataGridView grid, List<ColumnInfo> columns, ColumnInfo sortBy)
        {
            if (null == grid)
                return;
            object last;
            SortType sortType = LastSortType.TryGetValue(grid, out last) ? (SortType)last : SortType.Descending;
            foreach (DataGridViewColumn gridColumn in grid.Columns)
            {
                Column column = gridColumn as Column;
                ColumnInfo info = null == column ? null : column.ColumnInfo;
                bool sorted = null != info && null != sortBy && ReferenceEquals(info, sortBy)
                    && (null == columns || columns.Contains(info));
                if (sorted)
                {
                    gridColumn.SortMode = DataGridViewColumnSortMode.Programmatic;
                    gridColumn.HeaderCell.SortGlyphDirection = sortType == SortType.Ascending ? SortOrder.Ascending : SortOrder.Descending;
                }
                else if (gridColumn.SortMode != DataGridViewColumnSortMode.NotSortable)
                    gridColumn.HeaderCell.SortGlyphDirection = SortOrder.None;
            }
        }

        /// <summary>
        /// A strip of values from text such as "0.5,-0.25,1", each times multiplier, coloured red
        /// at -range, white at 0 and green at +range. Text that is not a number is skipped.
        /// </summary>
        public static Thermograph GetThermograph(string values, double multiplier, double range)
        {
            Thermograph result = new Thermograph { Min = -Math.Abs(range), Mid = 0, Max = Math.Abs(range), Values = new List<double>() };
            if (string.IsNullOrWhiteSpace(values))
                return result;
            foreach (string piece in values.Split(new[] { ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                double value;
                if (double.TryParse(piece, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    result.Values.Add(value * multiplier);
            }
            return result;
        }

        /// <summary>The columns showing, in the order they show.</summary>
        public static List<ColumnInfo> GetVisibleColumns(Dictionary<ColumnInfo, DataGridViewColumn> columns)
        {
            return columns.Where(pair => pair.Value.Visible).OrderBy(pair => pair.Value.DisplayIndex).Select(pair => pair.Key).ToList();
        }

        /// <summary>Every column the grid has, shown or not, in the order they show.</summary>
        public static List<ColumnInfo> GetAllColumns(Dictionary<ColumnInfo, DataGridViewColumn> columns)
        {
            return columns.OrderBy(pair => pair.Value.DisplayIndex).Select(pair => pair.Key).ToList();
        }

        /// <summary>
        /// Shows the chosen columns in the chosen order and hides the rest. An empty choice shows
        /// the default columns, named by their descriptions. Chosen columns are matched to the
        /// grid's by code, since the config window may hand back copies.
        /// </summary>
        public static void ApplyVisibleColumns(string[] defaultColumns, List<ColumnInfo> allColumns, List<ColumnInfo> visible, Dictionary<ColumnInfo, DataGridViewColumn> gridColumns)
        {
            List<ColumnInfo> chosen = new List<ColumnInfo>();
            if (null != visible && visible.Count > 0)
            {
                foreach (ColumnInfo wanted in visible)
                {
                    ColumnInfo own = gridColumns.Keys.FirstOrDefault(c => c.InternalCode == wanted.InternalCode);
                    if (null != own && !chosen.Contains(own))
                        chosen.Add(own);
                }
            }
            else if (null != defaultColumns)
            {
                foreach (string name in defaultColumns)
                {
                    ColumnInfo own = (allColumns ?? gridColumns.Keys.ToList()).FirstOrDefault(c => c.Description == name);
                    if (null != own && gridColumns.ContainsKey(own) && !chosen.Contains(own))
                        chosen.Add(own);
                }
            }
            foreach (KeyValuePair<ColumnInfo, DataGridViewColumn> pair in gridColumns)
                pair.Value.Visible = chosen.Contains(pair.Key);
            for (int i = 0; i < chosen.Count; i++)
                gridColumns[chosen[i]].DisplayIndex = i;
        }

        /// <summary>The settings every row grid starts with: read only, whole rows selected, no row headers.</summary>
        public static void SetGridDefaults(DataGridView grid)
        {
            grid.AutoGenerateColumns = false;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.AllowUserToOrderColumns = true;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grid.BorderStyle = BorderStyle.None;
        }

        /// <summary>Headers are centred and wrap, so a long name takes two lines rather than a wide column.</summary>
        public static void SetHeaderCellDefaults(DataGridViewColumnHeaderCell headerCell)
        {
            headerCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            headerCell.Style.WrapMode = DataGridViewTriState.True;
        }
    }
}
