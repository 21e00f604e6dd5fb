/*
 * Shows a dialog of checkboxes that hide or show columns of a DataGridView. The constructor lists
 * only the grid columns whose header text matches a ColumnInfo Description with TextHeader set,
 * each checked if that column is currently visible. Ticking a box looks up the column by its
 * header text and sets its Visible flag. The window's position is kept in static fields, so every
 * instance reopens where the last one was hidden.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.ZenbeLio;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    public partial class StandardColumnPicker : Form
    {

        private const string VERBOSE_COLUMN_HEADER = "Description";
        private const int SPACER = 5;
        private const float DEFAULT_FONT_SIZE = 9.75F;
        private DataGridView _dataGrid;
        private List<ColumnInfo> _columns = new List<ColumnInfo>();
        private OverriddenCheckedListBox ochkListBox = new OverriddenCheckedListBox();
        private FontManager _fontManager;

        public StandardColumnPicker(DataGridView dgv, List<ColumnInfo> Columns)
        {
            // The list box is configured and its ItemCheck handler attached before
            // InitializeComponent, then added to Controls after it.
            ochkListBox.Location = new Point(12, 15);
            ochkListBox.Height = 135;
            ochkListBox.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            ochkListBox.ItemCheck += new ItemCheckEventHandler(ochkListBox_ItemCheck);
            ochkListBox.CheckOnClick = true;
            ochkListBox.BorderStyle = BorderStyle.None;
            ochkListBox.Font = new Font(FontFamily.GenericSansSerif, 10.0f);
            ochkListBox.BackColor = System.Drawing.SystemColors.Control;

            InitializeComponent();
            this.Controls.Add(ochkListBox);

            _dataGrid = dgv;
            _columns = Columns;

            List<XmlNode> phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, ("ALERT_WINDOW")), ("PHRASES"));
            Text = CyleNia.XML.XmlHelper.PropertyForCulture(XmlHelper.Node(phrases, "HIDE_SHOW"), "TEXT", "***");
            loadTheColumns();
            this.Icon = GuiEnvironment.Icon;
            _fontManager = new FontManager(this, DEFAULT_FONT_SIZE);
            _fontManager.selectTheFont();
            // Runs after the font manager so the height follows the chosen font; a font height of
            // 16 gives items 21 pixels tall.
            ochkListBox.ItemHeight = this.Font.Height + SPACER;
        }

        private void loadTheColumns()
        {
            for (int index = 0; index < _dataGrid.Columns.Count; index++)
            {
                if (isColumnSpecial(_dataGrid.Columns[index].HeaderText))
                {
                    ochkListBox.Items.Add(_dataGrid.Columns[index].HeaderText, _dataGrid.Columns[index].Visible);
                }
            }
        }

        /// <summary>
        /// A header qualifies only when a ColumnInfo both matches it and has TextHeader true; an
        /// empty _columns list hides every column from the picker.
        /// </summary>
        private bool isColumnSpecial(String textHeader)
        {
            foreach (ColumnInfo ci in _columns)
            {
                if (textHeader == ci.Description && ci.TextHeader) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the zero-based position of the first column whose header equals name, or -1 if
        /// none does.
        /// </summary>
        private int getIndex(string name)
        {
            int n = 0;
            foreach (Column col in _dataGrid.Columns)
            {
                if (col.HeaderText == name) 
                    return n;
                n++;
            }
            return -1;
        }

        private void ochkListBox_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            CheckedListBox clb = (CheckedListBox)sender;
            String s;
            try
            {
                // Uses the selected item rather than e.Index; when nothing is selected, s becomes
                // empty and no column is changed.
                s = clb.SelectedItem.ToString();
            }
            catch (NullReferenceException)
            {
                s = "";
            }
            if (e.NewValue == CheckState.Checked)
            {
                if (s != "")
                    _dataGrid.Columns[getIndex(s)].Visible = true;
                // Switching row autosizing off and back to AllCells makes the grid recalculate row
                // heights for the newly shown column.
                _dataGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
                _dataGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            }
            else
            {
                if (s != "")
                    _dataGrid.Columns[getIndex(s)].Visible = false;
            }
        }

        /// <summary>
        /// These are static, so the saved position is shared across all pickers and starts at (50,
        /// 50).
        /// </summary>
        private static int _posX = 50;
        private static int _posY = 50;
        private void StandardColumnPicker_VisibleChanged(object sender, EventArgs e)
        {
            if (!Visible)
            {
                Point p = this.Location;
                _posX = p.X;
                _posY = this.Location.Y;
            }
            else
                this.Location = new Point(_posX, _posY);
        }

    }

    public class OverriddenCheckedListBox : CheckedListBox
    {
        /// <summary>
        /// This override replaces the base property with a plain stored value, which the
        /// constructor sets.
        /// </summary>
        public override int ItemHeight { get; set; }
    }
}
