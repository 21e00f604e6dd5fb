/*
 * Shared Windows Forms pieces for the configuration window and its data grids. The partial
 * ConfigWindow part keeps static lists and window-size state that every instance shares.
 * SymbolListCheckBox and SymbolListTreeView show symbol lists and raise events when one is removed
 * or chosen; the tree view builds a folder hierarchy from each list's FolderPath and keeps a
 * dictionary from list to node so that nodes can be recoloured later. CultureManager switches the
 * thread's UI culture, then notifies open forms that implement ICultureListener, then its own
 * subscribers. Column links a ColumnInfo to a DataCell template and syncs a graphics/text menu
 * toggle, while Simple3DHeader paints bevelled headers and fits long text by applying regex
 * abbreviations from the XML config and shrinking the font.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Linq;
using System.Xml.Linq;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;
using CyleNia.ZenbeLio.Configuration;

namespace CyleNia.TIProGUI
{
    public partial class ConfigWindow : Form
    {
        public delegate void ConfigEventHandler(Object Object, ConfigArgs args);

        /// <summary>
        /// Pairs a stored value with the text shown to the user for the same choice.
        /// </summary>
        struct Category
        {
            public string rawString; //explicit value
            public string userViewString; //user friendly string
        }
        
        /// <summary>
        /// Multi-selection redux requires an additional MultiSelectStatus enum with three states to use in a SelectAll type functionality
        /// The UI screens that hold the SelectAll component are the filter category and the events category
        /// </summary>
        public enum MultiSelectStatus { All, None, Some };

        /// <summary>
        /// Static, so it is shared by every ConfigWindow instance and outlives any one window.
        /// </summary>
        static List<object> _visibleAlertsAndFilters = new List<object>();

        /// <summary>
        /// These static working lists are shared by all instances, so one window's contents stay
        /// here after that window closes.
        /// </summary>
        private static List<object> _alertTempList = new List<object>();
        private static List<object> _filterTempList = new List<object>();

        private static List<object> _uniqueToAlerts = new List<object>();
        private static List<object> _uniqueToTopList = new List<object>();

        private static List<object> _tempFilter_AlertConfig = new List<object>();
        private static List<object> _tempFilter_TopListConfig = new List<object>();

        /// <summary>
        /// Start at -1, which no real window dimension can be, until a size is stored.
        /// </summary>
        private static int _configWindowHeight = -1;
        private static int _configWindowWidth = -1;
        /// <summary>
        /// Static flag that starts true for the whole process, not per window.
        /// </summary>
        private static bool _firstInstance = true;

        private static Brush myBrush = Brushes.Black;

        /// <summary>
        /// Only the reference is readonly; the list itself can still be filled and cleared by any
        /// code.
        /// </summary>
        public static readonly List<Filter> SimpleColumns = new List<Filter>();
    }

    // Implement special functionality for 
    // "delete" for symbol list
    public class SymbolListCheckBox : CheckBox
    {
        /// <summary>
        /// Sets up a flat check box with a one-item context menu whose click raises
        /// SymbolListRemoved.
        /// </summary>
        public SymbolListCheckBox()
        {
            FlatStyle = FlatStyle.Flat;
            ContextMenu = new ContextMenu();

            MenuItem menuItem = new MenuItem();

            menuItem.Text = "Remove from this list";
            menuItem.Click += removeListMenuItem_Click;

            // With mnemonics off, an '&' in a list name shows as text instead of underlining the
            // next character as an access key.
            UseMnemonic = false;
            ContextMenu.MenuItems.Add(menuItem);
        }

        /// <summary>
        /// Passes this box and its SymbolList to subscribers; the null check skips the call when no
        /// handler is attached, and a null SymbolList is passed on as is.
        /// </summary>
        private void removeListMenuItem_Click(object sender, EventArgs e)
        {
            if (SymbolListRemoved != null)
            {
                SymbolListRemoved(this, SymbolList);
            }
        }

        public SymbolList SymbolList { get; set; }

        public event SymbolListCheckBoxRemovedDelegate SymbolListRemoved;
    }

    /// <summary>
    /// Folder nodes made by SymbolListTreeView keep SymbolList null; only nodes for actual lists
    /// carry one.
    /// </summary>
    public class SymbolListTreeNode : TreeNode
    {
        public SymbolListTreeNode() { }

        public SymbolList SymbolList { get; set; }
    }

    public class SymbolListTreeView : TreeView
    {
        public event SymbolListChosen SymbolListChosen;

        /// <summary>
        /// Eases searching for a node.
        /// </summary>
        private readonly Dictionary<SymbolList, SymbolListTreeNode> _symbolListTreeNodes = new Dictionary<SymbolList, SymbolListTreeNode>();

        /// <summary>
        /// Selection handling is wired in the constructor, so every instance raises
        /// SymbolListChosen without extra setup.
        /// </summary>
        public SymbolListTreeView()
            : base()
        {
            AfterSelect += SymbolListTreeView_AfterSelect;
        }

        /// <summary>
        /// Raises SymbolListChosen only for a SymbolListTreeNode that carries a list, so selecting
        /// a folder node raises nothing.
        /// </summary>
        private void SymbolListTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (e.Node is SymbolListTreeNode node)
            {
                if ((SymbolListChosen != null) && (null != node.SymbolList))
                {
                    SymbolListChosen.Invoke(node.SymbolList);
                }
            }
        }

        /// <summary>
        /// Lists are inserted sorted by Description and each is appended, so siblings appear in
        /// that order even though nodes display ListName.
        /// </summary>
        public void AddSymbolLists(HashSet<SymbolList> symbolLists)
        {
            foreach (var symbolList in symbolLists.OrderBy(sl => sl.Description).ToList())
            {
                AddSymbolListToTreeView(symbolList);
            }
        }

        /// <summary>
        /// Clears the lookup dictionary and the nodes together so the two stay in step.
        /// </summary>
        public void ClearSymbolLists()
        {
            _symbolListTreeNodes.Clear();
            Nodes.Clear();
        }

        /// <summary>
        /// Returns null for a list that was never added, and the highlight methods then do nothing.
        /// </summary>
        private SymbolListTreeNode GetNode(SymbolList symbolList)
        {
            if (_symbolListTreeNodes.ContainsKey(symbolList))
                return _symbolListTreeNodes[symbolList];

            return null;
        }

        public void HighlightNode(SymbolList symbolList)
        {
            SymbolListTreeNode node = GetNode(symbolList);

            if (node != null)
            {
                node.BackColor = Color.LightCyan;
            }
        }

        /// <summary>
        /// Only sets the back colour to LightBlue; SelectedNode is not changed here.
        /// </summary>
        public void HighlightAndSelectNode(SymbolList symbolList)
        {
            SymbolListTreeNode node = GetNode(symbolList);

            if (node != null)
            {
                node.BackColor = Color.LightBlue;
            }
        }

        /// <summary>
        /// Resets to White, undoing either highlight colour.
        /// </summary>
        public void UnhighlightNode(SymbolList symbolList)
        {
            SymbolListTreeNode node = GetNode(symbolList);

            if (node != null)
            {
                node.BackColor = Color.White;
            }
        }

        /// <summary>
        /// Builds a leaf node for the list, then walks FolderPath and reuses or creates one folder
        /// node per level by Name before attaching the leaf; for FolderPath ["A","B"] the leaf ends
        /// up under A then B, with A at the root.
        /// </summary>
        private void AddSymbolListToTreeView(SymbolList symbolList)
        {
            List<string> path = symbolList.FolderPath;
            SymbolListTreeNode parent = new SymbolListTreeNode();

            parent.SymbolList = symbolList;
            parent.Text = symbolList.ListName;

            // Lists whose InternalCode contains this marker get " (personal)" appended to the
            // shown text; Name below stays the plain ListName.
            if (symbolList.InternalCode.Contains("SL_0_"))
            {
                parent.Text += " (personal)";
            }

            parent.Name = symbolList.ListName;

            // An empty FolderPath puts the list directly at the root.
            if (path.Count == 0)
            {
                //0-level list
                Nodes.Add(parent);

                // Removing first lets the same list be added again without a duplicate-key
                // exception; the dictionary then points at the newest node.
                if (_symbolListTreeNodes.ContainsKey(symbolList))
                {
                    _symbolListTreeNodes.Remove(symbolList);
                }

                _symbolListTreeNodes.Add(symbolList, parent);
                return; //done
            }

            TreeNode currentRoot = null;

            for (int i = 0; i < path.Count; i++)
            {
                string folder = path[i];

                if (i == 0)
                {
                    //check the top level
                    if (Nodes.ContainsKey(folder))
                    {
                        // The string indexer looks up by node Name, which is set to the folder
                        // text when a folder node is created.
                        currentRoot = Nodes[folder];
                    }
                    else
                    {
                        SymbolListTreeNode newRoot = new SymbolListTreeNode();
                        newRoot.Text = folder;
                        newRoot.Name = folder;

                        if (i == path.Count)
                        {
                            //we're done, so we follow the pattern
                            newRoot.SymbolList = symbolList;
                            _symbolListTreeNodes.Add(symbolList, newRoot);
                        }

                        Nodes.Add(newRoot);
                        currentRoot = newRoot;
                    }
                }
                else
                {
                    //descend down the hierarchy
                    if (currentRoot.Nodes[folder] == null)
                    {
                        // Reached when no child has a Name equal to folder; the string indexer
                        // returns null rather than throwing in that case.
                        SymbolListTreeNode newRoot = new SymbolListTreeNode();
                        newRoot.Text = folder;
                        newRoot.Name = folder;

                        if (i == path.Count)
                        {
                            //we're done, so we follow the pattern
                            newRoot.SymbolList = symbolList;
                            _symbolListTreeNodes.Add(symbolList, newRoot);
                        }

                        currentRoot.Nodes.Add(newRoot);
                        currentRoot = newRoot;
                    }
                    else
                    {
                        // Folder nodes are shared, so lists with the same leading folders end up
                        // under one branch.
                        currentRoot = currentRoot.Nodes[folder];
                    }
                }
            }

            //the final path
            currentRoot.Nodes.Add(parent);

            // Same replace-then-add as the root case, keyed by the list and mapped to the leaf
            // node.
            if (_symbolListTreeNodes.ContainsKey(symbolList))
            {
                _symbolListTreeNodes.Remove(symbolList);
            }

            _symbolListTreeNodes.Add(symbolList, parent);
        }
    }

    /// <summary>
    /// Carries one flag, given at construction and read back through IsChecked.
    /// </summary>
    public class ConfigArgs : EventArgs
    {
        private bool message;
        public ConfigArgs(bool message)
        {
            this.message = message;
        }
        public bool IsChecked
        {
            get
            {
                return message;
            }
        }
    }
    /// <summary>
    /// Current reads and writes the UI culture of the calling thread only.
    /// </summary>
    public class CultureManager
    {
        public CultureInfo Current
        {
            get
            {
                return System.Threading.Thread.CurrentThread.CurrentUICulture;
            }
            set
            {
                SetCulture(value);
            }
        }

        public event CultureChanged CultureChanged;

        /// <summary>
        /// The equality check compares references, so a distinct CultureInfo with the same name
        /// still passes through and triggers notifications.
        /// </summary>
        public void SetCulture(System.Globalization.CultureInfo newCulture)
        {
            if (newCulture == System.Threading.Thread.CurrentThread.CurrentUICulture)
                return;
            System.Threading.Thread.CurrentThread.CurrentUICulture = newCulture;
            List<ICultureListener> updates = new List<ICultureListener>();
            // ToList takes a snapshot, so forms that open or close during listener callbacks do
            // not disturb the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(x => !x.IsDisposed).ToList())
            {
                ICultureListener listenerForm = form as ICultureListener;
                if (listenerForm != null)
                    updates.Add(listenerForm);
            }
            foreach (ICultureListener listener in updates)
            {
                // Exceptions from a listener are swallowed so that one failing form does not stop
                // the others or the event below.
                try
                {
                    listener.CultureChanged();
                }
                catch
                {
                }
            }
            // The event is raised after all listener forms have been updated.
            if (CultureChanged != null)
            {
                try
                {
                    CultureChanged();
                }
                catch
                {
                }
            }
        }
    }
    /// <summary>
    /// Text is taken from Description once in the constructor; assigning ColumnInfo later does not
    /// change Text, and a null columnInfo throws there.
    /// </summary>
    public class ColumnInfoToolStripMenuItem : ToolStripMenuItem
    {
        private ColumnInfo _columnInfo;

        public ColumnInfo ColumnInfo
        {
            get { return _columnInfo; }
            set { 
                _columnInfo = value;
            }
        }

        public ColumnInfoToolStripMenuItem(ColumnInfo columnInfo)
        {
            this._columnInfo = columnInfo;
            Text = _columnInfo.Description;
        }
    }
    /// <summary>
    /// A grid column that carries a ColumnInfo plus the connection and thread-marshalling control
    /// the cells can reach through it.
    /// </summary>
    public class Column : DataGridViewColumn
    {
        private ColumnInfo _columnInfo;

        public object ClientObject { get; set; }
        public object ClientData { get; set; }
        public readonly Control ThreadControl;
        public readonly IConnectionMaster ConnectionMaster;

        public ColumnInfo ColumnInfo
        {
            get
            {
                return _columnInfo;
            }
            set
            {
                _columnInfo = value;
                // Every assignment pushes the new ColumnInfo into a DataCell template, if the
                // column has one.
                RefreshDataCell();
            }
        }

        public bool PreferText { get; set; }

        /// <summary>
        /// Computed once in the constructor from the first ColumnInfo; later ColumnInfo changes do
        /// not recompute it.
        /// </summary>
        public bool AllowGraphics { get; private set; }

        /// <summary>
        /// Returns null when the column was built without a connection master.
        /// </summary>
        public ImageCacheManager ImageCacheManager
        {
            get
            {
                if (ConnectionMaster == null)
                    return null;
                return ConnectionMaster.ImageCacheManager;
            }
        }

        public Column(ColumnInfo columnInfo, IConnectionMaster connectionMaster, Control threadControl)
        {
            // The property setter also runs RefreshDataCell here, which does nothing while
            // CellTemplate is not a DataCell.
            ColumnInfo = columnInfo;
            AllowGraphics = DataCell.AllowGraphics(columnInfo.Graphics);
            ConnectionMaster = connectionMaster;
            ThreadControl = threadControl;
        }

        public void RefreshDataCell()
        {
            if (CellTemplate != null && CellTemplate is DataCell)
            {
                ((DataCell)CellTemplate).ColumnInfo = ColumnInfo;
            }
        }

        /// <summary>
        /// Expects the menu item's Tag to hold the Column, as set by UpdateGraphicsMenuItem; reads
        /// Checked as it stands when the handler runs and stores its inverse in PreferText, then
        /// invalidates the grid so it repaints.
        /// </summary>
        public static void GraphicsMenuItemCallback(object sender, EventArgs e)
        {
            ToolStripMenuItem menuItem = sender as ToolStripMenuItem;
            if (menuItem != null)
            {
                Column column = menuItem.Tag as Column;
                if (column != null)
                {
                    column.PreferText = !menuItem.Checked;
                    if (column.DataGridView != null)
                    {
                        column.DataGridView.Invalidate();
                    }
                }
            }
        }

        /// <summary>
        /// Resets the item to unchecked, disabled and untagged first, so an index such as -1 or a
        /// column that is not a Column leaves it inert.
        /// </summary>
        public static void UpdateGraphicsMenuItem(ToolStripMenuItem menuItem, DataGridView grid, int columnIndex)
        {
            menuItem.Checked = false;
            menuItem.Enabled = false;
            menuItem.Tag = null;
            if (columnIndex < 0 || columnIndex >= grid.Columns.Count)
            {
                return;
            }
            Column column = grid.Columns[columnIndex] as Column;
            if (column == null)
            {
                return;
            }
            if (column.AllowGraphics)
            {
                // In limited mode the item still shows the column's current state and gets its
                // Tag, but stays disabled.
                if (!GuiEnvironment.LimitedMode)
                    menuItem.Enabled = true;
                menuItem.Checked = !column.PreferText;
                menuItem.Tag = column;
            }
        }
    }

    /// <summary>
    /// Fancy headers for the grids.
    /// </summary>
    public class Simple3DHeader : DataGridViewColumnHeaderCell, Depressible
    {
        /// <summary>
        /// Static brushes are shared by every header cell and are never disposed.
        /// </summary>
        private static readonly Brush BACKGROUND = new SolidBrush(Color.FromArgb(227, 227, 227));
        private static readonly Brush HIGHLIGHT = new SolidBrush(Color.FromArgb(255, 255, 255, 255));
        private static readonly Brush SHADOW = new SolidBrush(Color.FromArgb(170, 170, 170));
        private bool _pressed;
        
        public Color? BackGroundColor { get; set; }
        /// <summary>
        /// Swaps the highlight and shadow edges in Paint, making the header look pushed in.
        /// </summary>
        public bool Pressed
        {
            get
            {
                return _pressed;
            }
            set
            {
                _pressed = value;
            }
        }

        /// <summary>
        /// Filled in the constructor, so each header cell reads the rules from the XML config
        /// again.
        /// </summary>
        private Dictionary<string, string> _headerAbbreviationRules = new Dictionary<string, string>();

        public Simple3DHeader()
        {
            Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            Style.WrapMode = DataGridViewTriState.False;

            //storing header abbreviation rules from config file
            GetHeaderAbbreviationRules();
            
        }

        // Define preferred size 
        protected override System.Drawing.Size GetPreferredSize(Graphics graphics, DataGridViewCellStyle cellStyle, int rowIndex, Size constraintSize)
        {
            // With wrapping on, height is capped at two lines of "X" plus 5; for example, with "X"
            // 15 high and a base height of 40, 40 > 30 gives 35. Otherwise a wrapping header gets
            // its text height plus 5, and non-wrapping headers keep the base size.
            Size textSize = TextRenderer.MeasureText(Value.ToString(), cellStyle.Font);
            Size fontSize = TextRenderer.MeasureText("X", cellStyle.Font);

            Size baseSize = base.GetPreferredSize(graphics, cellStyle, rowIndex, constraintSize);

            if (baseSize.Height > fontSize.Height*2 && cellStyle.WrapMode == DataGridViewTriState.True)
            {
                baseSize.Height = fontSize.Height * 2 + 5;
            }
            else if(cellStyle.WrapMode == DataGridViewTriState.True)
            {
                //use text size
                baseSize.Height = textSize.Height + 5;
            }

            return baseSize;
        }

        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds,
            int rowIndex, DataGridViewElementStates dataGridViewElementState, object value,
            object formattedValue, string errorText, DataGridViewCellStyle cellStyle,
            DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {


            // Cells under 3 pixels in either direction get the default painting without text,
            // skipping the bevel.
            if (cellBounds.Width < 3 || cellBounds.Height < 3)
            {
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState,
                    value, formattedValue, errorText, cellStyle, advancedBorderStyle,
                    paintParts & ~DataGridViewPaintParts.ContentForeground
                );
                return;
            }
            // Bevel: the whole cell is filled with one colour, then a rectangle offset by one
            // pixel with the other, leaving a one-pixel top and left edge; shrinking by one more
            // pixel leaves a bottom and right edge in the second colour.
            graphics.FillRectangle(_pressed ? SHADOW : HIGHLIGHT, cellBounds);
            Rectangle adjustedBounds = new Rectangle(cellBounds.X + 1, cellBounds.Y + 1, cellBounds.Width - 1, cellBounds.Height - 1);
            graphics.FillRectangle(_pressed ? HIGHLIGHT : SHADOW, adjustedBounds);
            adjustedBounds.Height -= 1;
            adjustedBounds.Width -= 1;
            if (BackGroundColor.HasValue)
            {
                // A temporary brush for the custom colour, disposed right after use.
                Brush customBackground = new SolidBrush(BackGroundColor.Value);
                graphics.FillRectangle(customBackground, adjustedBounds);
                customBackground.Dispose();
            }
            else
            {
                graphics.FillRectangle(BACKGROUND, adjustedBounds);
            }
            //May modify cellStyle to change the font.

            
            //if the text is too wide, abbreviate it
            if (cellStyle.WrapMode == DataGridViewTriState.True)
            {
                // Abbreviation and font shrinking apply only to wrapping headers; the font chosen
                // is written into cellStyle.
                if (TooWide(formattedValue.ToString(), cellStyle.Font, graphics, cellBounds.Width))
                {
                    formattedValue = GetAbbreviatedString(formattedValue.ToString());
                }

                cellStyle.Font = GetFontForHeader(formattedValue.ToString(), cellStyle.Font, graphics, cellBounds.Width);
            }
            
            // Only the text is painted by the base class because the background and borders were
            // already drawn above.
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState,
                value, formattedValue, errorText, cellStyle, advancedBorderStyle,
                DataGridViewPaintParts.ContentForeground
            );
        }

        /// <summary>
        /// Rules run in dictionary order, each on the output of the last; for example, a rule
        /// replacing "Percent" with "%" would turn "Percent Change" into "% Change" before the next
        /// rule sees it.
        /// </summary>
        private string GetAbbreviatedString(string value)
        {
            //Code loops through each pattern and if it is matched in the current header, it will replace it
            foreach (string pattern in _headerAbbreviationRules.Keys)
            {
                string replacement = _headerAbbreviationRules[pattern];
                if (Regex.IsMatch(value, pattern, RegexOptions.IgnoreCase))
                {
                    value = Regex.Replace(value, pattern, replacement, RegexOptions.IgnoreCase);
                }
            }

            return value;
        }

        /// <summary>
        /// Measures with a copy of the font, disposes the copy, and compares the result to the cell
        /// width.
        /// </summary>
        private bool TooWide(string value, Font defaultFont, Graphics graphics, int maxWidth)
        {
            
            Font newFont = new Font(defaultFont, defaultFont.Style);

            SizeF strSize = graphics.MeasureString(value, newFont);
            newFont.Dispose();

            return strSize.Width > maxWidth;
        }

        /// <summary>
        /// Shrinks by one point per step while the size is above 7 and the text width is not below
        /// maxWidth; for example, 8.25 goes to 7.25, then to 6.25, where the loop stops whatever
        /// the width.
        /// </summary>
        private Font GetFontForHeader(string value, Font defaultFont, Graphics graphics, int maxWidth)
        {
            
            //Decrement font size until text fits, minimum font is set to 7
            Font newFont = new Font(defaultFont, defaultFont.Style);

            SizeF strSize = graphics.MeasureString(value, newFont);

            while (newFont.Size > 7.0)
            {
                if (strSize.Width < maxWidth)
                {
                    break;
                }
                else
                {
                    
                    newFont = new Font(newFont.FontFamily, newFont.Size - 1, newFont.Style);
                    strSize = graphics.MeasureString(value, newFont);
                }
            }

            return newFont;
        }

        /// <summary>
        /// Reads PATTERN and REPLACEMENT from each element under HEADER_ABBREVIATION_RULES, skips
        /// elements missing either, and keeps the first replacement when a pattern repeats.
        /// </summary>
        private void GetHeaderAbbreviationRules()
        {
            var nodes = XmlHelper.Enum(XmlHelper.Node(GuiEnvironment.XmlConfig, "HEADER_ABBREVIATION_RULES"));

            foreach (XmlElement element in nodes)
            {
                string pattern = XmlHelper.Property(element, "PATTERN", null);
                string replacement = XmlHelper.Property(element, "REPLACEMENT", null);

                if (pattern != null && replacement != null && !_headerAbbreviationRules.ContainsKey(pattern))
                {
                    _headerAbbreviationRules.Add(pattern, replacement);
                }
            }
        }
    }
}
