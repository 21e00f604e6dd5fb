using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The classic top list's menu handlers, its top panel, and the column helpers the other
    /// classic grids share with it.
    /// </summary>
    public partial class TopListForm
    {
        /// <summary>The columns that hold a company's sector or industry; their text can wrap.</summary>
        public static readonly string[] sectorColumns = { "D_Sector", "D_SubSector", "D_Industry", "D_SubIndustry" };

        /// <summary>The column's code when it is one of the sector columns, otherwise "".</summary>
        public static string getSectorColumn(Column column)
        {
            string code = column?.ColumnInfo?.InternalCode;
            return code != null && sectorColumns.Contains(code) ? code : "";
        }

        /// <summary>Whether the selected cells lie in more than one row.</summary>
        public static bool moreThanOneRowWithSelectedCells(DataGridView dataGridView)
        {
            return dataGridView.SelectedCells.Cast<DataGridViewCell>().Select(cell => cell.RowIndex).Distinct().Count() > 1;
        }

        public void SendToExternalLinking(RowData rowData, bool promptUserIfEmpty = false)
        {
            if (rowData == null)
                return;
            GuiEnvironment.RecordExternalLinkingUseCase(rowData, "TL", _sendManager);
            string symbol = CommonAlertFields.GetSymbol(rowData, "");
            string exchange = CommonAlertFields.GetExchange(rowData, "");
            string listName = _symbolLinking.SavedSymbolListName;
            // Read now, sent after the current event has finished.
            BeginInvoke(new MethodInvoker(() => GuiEnvironment.sendSymbolToExternalConnector(symbol, exchange,
                listName, this, rowData, false, "", promptUserIfEmpty, _linkChannel, GuiEnvironment.GetDockWindowID(this))));
        }

        /// <summary>
        /// The sort chosen in the strip over the grid: a column sorts the rows here, largest first,
        /// and choosing the same column again turns the order over; no column goes back to the
        /// server's order.
        /// </summary>
        public void SortRows(Column column)
        {
            if (column?.ColumnInfo == null)
            {
                GuiEnvironment.RecordUseCase("TopList.Strip.UseServerSort", _sendManager);
                _localSortEnabled = false;
                _localSortType = TopListSortType.ServerSort;
            }
            else
            {
                GuiEnvironment.RecordUseCase("TopList.Strip.Sort", _sendManager);
                bool again = _localSortEnabled && _selectedSortColumnInfo != null
                    && _selectedSortColumnInfo.InternalCode == column.ColumnInfo.InternalCode;
                _localSortType = again && _localSortType == TopListSortType.Descending
                    ? TopListSortType.Ascending : TopListSortType.Descending;
                _localSortEnabled = true;
                _selectedSortColumnInfo = column.ColumnInfo;
            }
            DoSorting();
        }

        /// <summary>Puts the saved column colors on the columns now in the grid.</summary>
        private void ApplyColumnColors()
        {
            foreach (Column column in dataGridView1.Columns.OfType<Column>())
            {
                GradientInfo gradient;
                if (column.ColumnInfo != null && _columnColors.TryGetValue(column.ColumnInfo.InternalCode, out gradient))
                    column.ColumnInfo.GradientInfo = gradient;
            }
        }

        /// <summary>The Symbol Plus column got its width: the column state is saved again so it keeps it.</summary>
        private void updateMetadata(Column symbolPlusColumn)
        {
            _columnListState.SaveTo(dataGridView1, FORM_TYPE);
        }

        /// <summary>
        /// In fill mode every column's share of the width follows its width now, so a column the
        /// user sized keeps its size when the window is resized.
        /// </summary>
        private void keepColumnWidth(Column column)
        {
            float weight = Math.Max(1, column.Width);
            if (Math.Abs(column.FillWeight - weight) > 1)
                column.FillWeight = weight;
        }

        private void UpdateTextHeadersMenuItem()
        {
            textHeadersToolStripMenuItem.Checked = _textHeaders;
        }

        #region The top panel

        private void hideTopPanel()
        {
            tableLayoutPanelStrategies.Visible = false;
            picBoxHide.Visible = false;
            pnlHider.Visible = false;
            _isTopPanelHidden = true;
            showStrategiesStripMenuItem.Checked = false;
        }

        /// <summary>
        /// Shows the strip over the grid when it has something to show: the strategies over the
        /// grid, or the treemap's sort over the treemap.
        /// </summary>
        private void showTheTopPanel(bool showStrategies, bool showTreemapSort)
        {
            bool treemap = showTreemapToolStripMenuItem.Checked;
            if (GuiEnvironment.AllowStrategyMenus && (showStrategies && !treemap || showTreemapSort && treemap))
            {
                _isTopPanelHidden = false;
                showStrategiesStripMenuItem.Checked = showStrategies;
                tableLayoutPanelStrategies.Visible = true;
                picBoxHide.Visible = true;
                pnlHider.Visible = true;
                selectTheFont();
            }
            else
            {
                hideTopPanel();
            }
        }

        private void picBoxHide_Click(object sender, EventArgs e)
        {
            hideTopPanel();
        }

        private void showStrategiesStripMenuItem_Click(object sender, EventArgs e)
        {
            if (_isTopPanelHidden)
                showTheTopPanel(true, showTreemapSortMenu.Checked);
            else
                hideTopPanel();
        }

        #endregion

        #region Menu

        private void configureToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("TopList.RightClick.Configure", _sendManager);
            ShowConfiguration();
        }

        private void collaborateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("TopList.RightClick.Collaborate", _sendManager);
            using (CollaborateForm win = new CollaborateForm())
            {
                win.ConfigString = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, FORM_TYPE), "CONFIG_PREFIX"), "TEXT", "")
                    + GetConfigString();
                win.Text = collaborateToolStripMenuItem.Text;
                win.ShowWarning = StrategyContainsPrivateList();
                win.ShowDialog(this);
                // A link pasted in its place becomes this window's strategy.
                if (win.DialogResult == DialogResult.OK && win.ConfigString != "")
                    SetConfiguration(win.ConfigString);
            }
        }

        private void duplicateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("TopList.RightClick.Duplicate", _sendManager);
            LayoutManager.Instance().Duplicate(this, false, "", "", "");
        }

        private void saveAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("TopList.RightClick.SaveAs", _sendManager);
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                if (_layoutManager.Directory != null)
                    dialog.InitialDirectory = _layoutManager.Directory;
                dialog.Filter = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "WINDOW_FILTER"), "TEXT", "***");
                dialog.DefaultExt = "WTI";
                dialog.FileName = FileNameMethod.QuoteFileName(_fileNameSaved
                    ?? XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "FILE_PREFIX"), "TEXT", "***") + _shortWindowName);
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    _layoutManager.SaveOne(this, dialog.FileName);
                    _fileNameSaved = System.IO.Path.GetFileName(dialog.FileName);
                }
            }
        }

        private void saveContentsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("TopList.RightClick.SaveContents", _sendManager);
            new GridContentSaver().saveGridContents(dataGridView1,
                XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "FILE_PREFIX_CONTENTS"), "TEXT", "***") + _shortWindowName);
        }

        private void saveAsDefaultToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("TopList.RightClick.SaveDefault", _sendManager);
            _layoutManager.SaveOne(this, _layoutManager.Directory + "\\DEFAULT_TOPLIST.WTI");
        }

        private void saveToCloudToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SaveToCloud.DoIt(_sendManager, this, false);
        }

        private void freezeToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            // The symbol column is built frozen or not, so the columns are built again.
            _isFrozen = freezeToolStripMenuItem1.Checked;
            RedrawColumns();
        }

        private void textHeadersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            TextHeaders = !textHeadersToolStripMenuItem.Checked;
            RedrawColumns();
        }

        private void smallBordersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            FormBorderStyle = smallBordersToolStripMenuItem.Checked ? FormBorderStyle.SizableToolWindow : FormBorderStyle.Sizable;
        }

        private void showScoreCylinderToolStripMenuItem_Click(object sender, EventArgs e)
        {
            chart1.Visible = showScoreCylinderToolStripMenuItem.Checked;
            UpdateCylinderChart();
        }

        private void pinnedToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _pinned = pinnedToolStripMenuItem.Checked;
        }

        #endregion
    }
}
