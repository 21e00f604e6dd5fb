/*
 * Keeps a grid's column layout (the order of internal codes, plus each code's width, text
 * preference and visibility) and moves it between a DataGridView and XML nodes. LoadFrom fills
 * _columnOrder and _columnState from a live grid or from XML, and SaveTo writes them to XML or
 * rebuilds a grid from them. Rebuilding clears the grid and re-adds Column objects in the stored
 * order, with unmatched ones at the end. It then applies the stored widths and visibility and, if
 * the grid was in fill mode, spreads the leftover width over the visible columns before restoring
 * fill. A Resize handler attached at the end keeps columns within their maximum widths.
 */
namespace CyleNia.TIProGUI
{

    using CyleNia.ZenbeLio;
    using CyleNia.XML;
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using System.Xml;

    public class ColumnListState
    {
        /// <summary>
        /// Internal codes in display order, left to right. Both LoadFrom overloads rebuild it, the
        /// grid SaveTo uses it to order columns, and SaveTo(XmlNode) writes it out as it stands.
        /// </summary>
        public List<String> _columnOrder = new List<string>();
        /// <summary>
        /// Saved settings keyed by internal code. A code can be in the order without an entry here;
        /// SaveTo then leaves that column's width, visibility and text preference as they were.
        /// </summary>
        private Dictionary<string, ColumnState> _columnState = new Dictionary<string, ColumnState>();
        /// <summary>
        /// When true, the grid SaveTo applies the stored visibility to every column that has saved
        /// state, instead of the column's default. Nothing in this class sets it.
        /// </summary>
        public bool isNewer = false;
        /// <summary>
        /// This can be set at runtime, to make it so that Column Visiblitity
        /// is always set by datagrid presentation class when SaveTo is called
        /// </summary>
        public bool ControlsColumnVisibility = false;

        /// <summary>
        /// Get the List Column width from the column state 
        /// </summary>
        /// <param name="code">The internal code of the column</param>
        /// <returns>
        /// the List Column width, returns -1 if there is no list column width. 
        /// </returns>
        public int GetColumnStateWidth(string code)
        {
            ColumnState columnItem;
            // A code loaded from XML without a WIDTH property is present with width 0, so it
            // returns 0 rather than -1.
            if (_columnState.TryGetValue(code, out columnItem))
            {
                return columnItem.Width;
            }
            return -1;
        }

        /// <summary>
        /// Captures the grid's current layout. An empty grid returns early and leaves the earlier
        /// order and state untouched. State entries are added or overwritten per code but never
        /// removed, and new entries start with isNewer false.
        /// </summary>
        public void LoadFrom(DataGridView source)
        {
            if (source.ColumnCount == 0)
            {
                return;
            }

            _columnOrder.Clear();

            // Slots indexed by DisplayIndex. Unclaimed slots stay null and are skipped below. If
            // two columns share an index, the later one in Columns takes the slot, so the earlier
            // one drops out of the order while its state is still recorded.
            string[] columns = new string[source.ColumnCount];

            foreach (DataGridViewColumn c in source.Columns)
            {
                // Only Column instances count; plain DataGridViewColumns are left out of both the
                // order and the state.
                Column column = c as Column;
                if (column != null)
                {
                    int displayIndex = column.DisplayIndex;
                    // Sometimes it looks like two Column objects will have the same DisplayIndex value.
                    if ((displayIndex >= 0) && (displayIndex < columns.Length))
                    {
                        columns[displayIndex] = column.ColumnInfo.InternalCode;
                    }
                    _columnState[column.ColumnInfo.InternalCode] = new ColumnState { PreferText = column.PreferText, Width = column.Width, isVisible = column.Visible };
                }
            }

            // Reads the slots left to right, giving a gapless order. Example: codes A, B, C at
            // display indexes 2, 0, 1 give the order B, C, A.
            foreach (string nextCode in columns)
            {
                if (nextCode != null)
                {
                    _columnOrder.Add(nextCode);
                }
            }
        }

        /// <summary>
        /// Rebuilds the grid from the Column objects it already holds, keyed by internal code. If
        /// two share a code, the later one wins and the other is gone once the grid is cleared.
        /// </summary>
        public void SaveTo(DataGridView destination, string formType)
        {
            Dictionary<string, Column> columns = new Dictionary<string, Column>();


            foreach (DataGridViewColumn c in destination.Columns)
            {
                Column column = c as Column;
                if (column != null)
                {
                    columns[column.ColumnInfo.InternalCode] = column;
                }
            }

            SaveTo(destination, columns, formType);
        }

        /// <summary>
        /// Same rebuild, but from a caller-supplied list, so it can place columns that are not in
        /// the grid yet.
        /// </summary>
        public void SaveTo(DataGridView destination, List<Column> columns, string formType)
        {
            Dictionary<string, Column> codeToColumn = new Dictionary<string, Column>();
            foreach (Column column in columns)
            {
                codeToColumn[column.ColumnInfo.InternalCode] = column;
            }

            SaveTo(destination, codeToColumn, formType);
        }

        /// <summary>
        /// Maps one of five stored codes to its D_ prefixed counterpart, so an order entry can
        /// match a column stored under the other form. Any other code gives null, and that entry is
        /// skipped.
        /// </summary>
        private string GetAlternateCode(string internalCode)
        {
            switch (internalCode)
            {
                case "Symbol":
                    return "D_Symbol";
                case "Type":
                    return "D_Type";
                case "Time":
                    return "D_Time";
                case "Description":
                    return "D_Desc";
                case "Quality":
                    return "D_Quality";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Core rebuild. It consumes the columns dictionary: each matched entry is removed as it is
        /// placed, and whatever remains is appended after the stored order in dictionary
        /// enumeration order. Because the grid is cleared first, the result holds only the supplied
        /// columns.
        /// </summary>
        private void SaveTo(DataGridView destination, Dictionary<string, Column> columns, string formType)
        {

            // Needed, in my test program, for the width properties to have any effect on a grid that was in fill mode.
            bool isAutoSizeModeFill = false;
            // Fill mode is switched off here and turned back on only in the resize region below,
            // after the stored widths have been applied.
            if (destination.AutoSizeColumnsMode == DataGridViewAutoSizeColumnsMode.Fill)
            {
                destination.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                isAutoSizeModeFill = true;
            }

            destination.Columns.Clear();

            List<Column> columnList = new List<Column>();

            // Example: with the order Symbol, Price and supplied codes D_Symbol, Price, Volume,
            // the columns are placed as D_Symbol (through its alternate), Price, then Volume as a
            // leftover.
            foreach (string code in _columnOrder)
            {
                if (columns.ContainsKey(code))
                {
                    columnList.Add(columns[code]);
                    columns.Remove(code);
                }
                else
                {
                    string alternateCode = GetAlternateCode(code);

                    if (alternateCode != null)
                    {
                        if (columns.ContainsKey(alternateCode))
                        {
                            columnList.Add(columns[alternateCode]);
                            columns.Remove(alternateCode);
                        }
                    }
                }
            }

            foreach (var c in columns)
            {
                columnList.Add(c.Value);
            }

	        // int maxColWidth tracks the highest column width on the grid.
	    int columnCounter = 0;
	    int displayIndex = 0;
	    int maxColWidth = 0;

            foreach (Column c in columnList)
            {
                // Clearing DisplayIndex before Add lets the grid give columns positions in the
                // order they are added.
                // (Mono's Clear leaves the column claiming its old grid, where -1 is refused; its Add numbers them anyway.)
                if (null == c.DataGridView)
                    c.DisplayIndex = -1;
                // A frozen Symbol or D_Symbol column that is not first in the list is unfrozen.
                // Frozen columns with other codes, and a frozen Symbol in first place, keep their
                // setting.
                if (c.Frozen)
                {
                    if (columnCounter != 0) // If we aren't looking at the first column in the grid
                    {
                        if ((c.ColumnInfo.InternalCode == "Symbol") || (c.ColumnInfo.InternalCode == "D_Symbol"))
                        {
                            c.Frozen = false; // Don't allow other columns to the left of the Symbol column to be frozen.
                        }
                    }
                }
                columnCounter++;

                destination.Columns.Add(c);

                // Columns without saved state keep whatever width, visibility and text preference
                // they already had.
                if (_columnState.ContainsKey(c.ColumnInfo.InternalCode))
                {
                    ColumnState columnState = _columnState[c.ColumnInfo.InternalCode];
                    c.PreferText = columnState.PreferText;
                    // With ignoreMinColumnSizes the minimum drops to 6. Otherwise it is only
                    // raised to the ColumnInfo minimum, never lowered, and this happens before the
                    // stored Width is assigned.
                    if (GuiEnvironment.ignoreMinColumnSizes)
                    {
                        c.MinimumWidth = 6;
                    }
                    else
                    {
                        if (c.MinimumWidth < c.ColumnInfo.MinimumWidth)
                        {
                            c.MinimumWidth = c.ColumnInfo.MinimumWidth;
                        }
                    }
                    c.Width = columnState.Width;
		    if (columnState.Width > maxColWidth)
		        maxColWidth = columnState.Width;
                    // Saved visibility applies only to state marked newer, or when the whole list
                    // is newer, the list controls column visibility, or the language changed.
                    // Otherwise the column's default visibility wins.
                    if (columnState.isNewer || isNewer || ControlsColumnVisibility || GuiEnvironment.LanguageChanged)
                    {
                        c.Visible = columnState.isVisible;
                    }
                    else if (!columnState.isNewer)
                    {
                        c.Visible = c.ColumnInfo.DefaultVisible;
                    }
                }
                displayIndex++;
            }

            #region Column resize
            // prewidth records every column's width by index, hidden ones included, so the later
            // loops can index it in step with destination.Columns. tgetWidth sums only the visible
            // widths.
            if (isAutoSizeModeFill)
            {
                int tgetWidth = 0;
                bool nullTotalGetWidth = false;

                List<int> prewidth = new List<int>();

                for (int i_column_count = 0; i_column_count < destination.Columns.Count; i_column_count++)
                {
                    prewidth.Add(destination.Columns[i_column_count].Width);
                    if (destination.Columns[i_column_count].Visible == true)
                    {
                        tgetWidth = tgetWidth + destination.Columns[i_column_count].Width;
                    }
                }

                destination.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

                // If the visible widths already add up to the grid width minus 3 or minus 20, the
                // stored widths are simply put back. Any other total triggers a redistribution.
                if (tgetWidth != destination.Width - 3 && tgetWidth != destination.Width - 20)
                {
                    nullTotalGetWidth = true;
                }

                if (nullTotalGetWidth == true)
                {
                    bool fill_forced = false;
                    // If the per-form setting's FillMode text equals Fill, the width is split
                    // equally. A missing setting, or any other value, leads to the proportional
                    // split.
                    DataGridSetting stngS = GlobalDataSettings.GetDataGridSetting(formType);
                    if (stngS != null)
                    {
                        if (stngS.FillMode == DataGridFillMode.Fill.ToString())
                        {
                            fill_forced = true;
                        }
                    }

                    if (fill_forced == true && destination.Columns.Count > 0)
                    {
                        // Forced fill gives every column, hidden ones included, an equal share.
                        // For example, 900 px over 6 columns gives 150 each. A grid with no
                        // columns does not take this branch.
                        int width_per_fill_mode = destination.Width / destination.Columns.Count;

                        for (int i_column_count = 0; i_column_count < destination.Columns.Count; i_column_count++)
                        {
                            destination.Columns[i_column_count].Width = width_per_fill_mode;
                        }
                    }
                    else
                    {
                        // Pixels left after the visible columns. This is negative when they
                        // overflow the grid, so the proportional shares below can shrink columns
                        // as well as widen them.
                        int remainingWidth = destination.Width - tgetWidth - 3;

                        int fillTi_count = 0;
                        int fillTi_total = 0;
                        int fillTi_iter = 0;
                        foreach (Column item in destination.Columns)
                        {
                            // Columns that take a share are visible, in fill mode and have no
                            // maximum. Their widths before fill was restored form the denominator.
                            if (item.Visible == true && item.ColumnInfo.FillMode == true && item.ColumnInfo.MaximumWidth == 0)
                            {
                                fillTi_count++;

                                fillTi_total = fillTi_total + prewidth[fillTi_iter];
                            }
                            fillTi_iter++;
                        }

                        if (fillTi_count > 0)
                        {
                            int fillTi_endIter = 0;
                            foreach (Column item in destination.Columns)
                            {
                                Column column = item;
                                if (item.Visible == true)
                                {
                                    if (column.ColumnInfo.FillMode == true && column.ColumnInfo.MaximumWidth == 0)
                                    {
                                        // Each share is proportional to the column's old width.
                                        // Example: leftover 100 and two sharing columns 200 and
                                        // 300 wide give ratios 0.4 and 0.6, so the widths become
                                        // 240 and 360. Capped columns jump to their maximum, and
                                        // the others keep their old width.
                                        Decimal widthPercentage = (Convert.ToDecimal(prewidth[fillTi_endIter]) / Convert.ToDecimal(fillTi_total));
                                        int tempWidth = Convert.ToInt32((remainingWidth) * widthPercentage);
                                        column.Width = (prewidth[fillTi_endIter] + tempWidth);
                                    }
                                    else if (column.ColumnInfo.MaximumWidth > 0)
                                    {
                                        column.Width = column.ColumnInfo.MaximumWidth;
                                    }
                                    else
                                    {
                                        column.Width = prewidth[fillTi_endIter];
                                    }
                                }
                                fillTi_endIter++;
                            }
                        }
                        else
                        {
                            // No column qualifies for fill, so every visible column without a
                            // maximum shares the leftover by the same proportion rule, and capped
                            // columns take their maximum.
                            int totalWidth = 0;
                            int fillRi_iter = 0;
                            foreach (Column item in destination.Columns)
                            {
                                if (item.Visible == true && item.ColumnInfo.MaximumWidth == 0)
                                {
                                    totalWidth = totalWidth + prewidth[fillRi_iter];
                                }
                                fillRi_iter++;
                            }
                            int fillRi_endIter = 0;
                            foreach (Column item in destination.Columns)
                            {
                                Column column = item;
                                if (item.Visible == true)
                                {
                                    if (column.ColumnInfo.MaximumWidth == 0)
                                    {
                                        Decimal widthPercentage = (Convert.ToDecimal(prewidth[fillRi_endIter]) / Convert.ToDecimal(totalWidth));
                                        int tempWidth = Convert.ToInt32((remainingWidth) * widthPercentage);
                                        column.Width = (prewidth[fillRi_endIter] + tempWidth);
                                    }
                                    else
                                    {
                                        column.Width = column.ColumnInfo.MaximumWidth;
                                    }
                                }
                                fillRi_endIter++;
                            }
                        }
                    }
                }
                else
                {
                    // Totals matched, so each visible column gets back the width it had before
                    // Fill was switched back on, because that switch can resize columns.
                    for (int i_column_count = 0; i_column_count < destination.Columns.Count; i_column_count++)
                    {
                        if (destination.Columns[i_column_count].Visible == true)
                        {
                            destination.Columns[i_column_count].Width = prewidth[i_column_count];
                        }
                    }
                }

            }
            #endregion
            // Removing the handler before adding it keeps this instance to one subscription per
            // grid across repeated SaveTo calls.
            destination.Resize -= dataGridView_Resize;
            destination.Resize += dataGridView_Resize;
        }

        /// <summary>
        /// On every resize, a visible column with a positive MaximumWidth is clamped back down to
        /// it. The foreach casts each column to Column, so the grid is expected to hold only Column
        /// objects.
        /// </summary>
        private void dataGridView_Resize(object sender, EventArgs e)
        {
            foreach (Column column in ((DataGridView)sender).Columns)
            {
                if (column.Visible && column.ColumnInfo.MaximumWidth > 0 && column.Width > column.ColumnInfo.MaximumWidth)
                {
                    column.Width = column.ColumnInfo.MaximumWidth;
                }
            }
        }

        /// <summary>
        /// Saved settings for one column. SaveTo writes TEXT and VISIBLE only when they are true,
        /// and WIDTH only when it is zero or more, and it always writes ISNEW. Anything saved this
        /// way therefore reads back with isNewer true.
        /// </summary>
        private struct ColumnState
        {
            public bool PreferText;
            public int Width;
            public bool isVisible;
            public bool isNewer;

            private const String TEXT = "TEXT";
            private const String WIDTH = "WIDTH";
            private const String VISIBLE = "VISIBLE";
            private const String ISNEWERVERSION = "ISNEW";

            public void SaveTo(XmlNode node)
            {
                if (PreferText)
                {
                    XmlHelper.SetProperty(node, TEXT, "1");
                }
                if (Width >= 0)
                {
                    XmlHelper.SetProperty(node, WIDTH, Width);
                }
                if (isVisible)
                {
                    XmlHelper.SetProperty(node, VISIBLE, "1");
                }

                XmlHelper.SetProperty(node, ISNEWERVERSION, "1");
            }

            /// <summary>
            /// A missing TEXT, VISIBLE or ISNEW reads as false and a missing WIDTH as 0. Only the
            /// exact text 1 counts as true.
            /// </summary>
            public ColumnState(XmlNode node)
            {
                PreferText = XmlHelper.Property(node, TEXT, "") == "1";
                this.Width = XmlHelper.Property(node, WIDTH, 0);
                isVisible = XmlHelper.Property(node, VISIBLE, "") == "1";
                isNewer = XmlHelper.Property(node, ISNEWERVERSION, "") == "1";
            }
        }

        private const String ORDER = "ORDER";
        private const String STATE = "STATE";
        private const String CODE = "CODE";

        /// <summary>
        /// Replaces the order and state from XML. Each child under ORDER adds its CODE, or empty
        /// text if it has none. State entries whose code is not in that order are dropped, and a
        /// later entry for the same code overwrites an earlier one.
        /// </summary>
        public void LoadFrom(XmlNode source)
        {
            _columnOrder.Clear();

            foreach (XmlNode node in XmlHelper.Enum(XmlHelper.Node(source, ORDER)))
            {
                _columnOrder.Add(XmlHelper.Property(node, CODE, ""));
            }

            _columnState.Clear();

            foreach (XmlNode node in XmlHelper.Enum(XmlHelper.Node(source, STATE)))
            {
                if (_columnOrder.Contains(XmlHelper.Property(node, CODE, "")))
                {
                    _columnState[XmlHelper.Property(node, CODE, "")] = new ColumnState(node);
                }
            }
        }

        /// <summary>
        /// Writes new ORDER and STATE children, each holding one COLUMN node per entry, in the
        /// layout LoadFrom(XmlNode) reads. State is written for every stored code, including codes
        /// missing from the order, which loading then drops.
        /// </summary>
        public void SaveTo(XmlNode destination)
        {
            XmlNode order = XmlHelper.NewNode(destination, ORDER);

            foreach (String column in _columnOrder)
            {
                XmlHelper.SetProperty(XmlHelper.NewNode(order, "COLUMN"), CODE, column);
            }

            XmlNode state = XmlHelper.NewNode(destination, STATE);

            foreach (KeyValuePair<String, ColumnState> column in _columnState)
            {
                XmlNode node = XmlHelper.NewNode(state, "COLUMN");
                XmlHelper.SetProperty(node, CODE, column.Key);
                column.Value.SaveTo(node);
            }
        }
    }
}
