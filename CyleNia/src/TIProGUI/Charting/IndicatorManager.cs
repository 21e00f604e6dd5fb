/*
 * Lets the user add library indicators to a Charts instance and edit or remove the ones already on
 * it. The Add tab lists library indicators as clickable labels. The Edit tab lists the chart's
 * indicators in a grid. The indicator being worked on lives in lblTitle.Tag: each control handler
 * takes a DeepCopy of it, changes the copy, stores it in _editMap under its HelperId and puts it
 * back in the Tag. _skipUpdate keeps DoUpdate from being set while the form fills its own
 * controls. Save pushes pending edits to the chart and Remove deletes the selected ids; both then
 * start a 500 ms timer that rebuilds the grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.MiscSupport;
using WeifenLuo.WinFormsUI.Docking;
using System.Linq;

namespace CyleNia.TIProGUI.Charting
{
    public partial class IndicatorManager : Form
    {
        #region Private variables and methods
        /// <summary>
        /// Chart being managed; it supplies the areas and current indicators and receives
        /// AddIndicator, RemoveIndicators and UpdateIndicators calls.
        /// </summary>
        private Charts _chart;
        /// <summary>
        /// Library list searched by retrieveIndicator; loadAddTab reads Charts.AllLibraryIndicators
        /// directly instead of this field.
        /// </summary>
        private List<TiqColumn> _libraryIndicators = Charts.AllLibraryIndicators;
        /// <summary>
        /// Indicators currently on the chart; reassigned from
        /// addMissingChartAreaNameToChartIndicatorList after an add or a save.
        /// </summary>
        private List<TiqColumn> _chartIndicators = new List<TiqColumn>();
        /// <summary>
        /// Lookup list for getChartAreaFromChartName and the source of the dynamic area radio
        /// buttons; refreshed after an add, a save and whenever the grid is shown.
        /// </summary>
        private List<ChartArea> _chartAreas = new List<ChartArea>();
        /// <summary>
        /// Indicator last loaded by restoreSpecs or last added; it starts as the AVG_VOLUME library
        /// copy and is reloaded every time the form becomes visible.
        /// </summary>
        private TiqColumn _indicatorSelected;
        /// <summary>
        /// Edited copies keyed by HelperId. Grid rows show these in place of the chart's version,
        /// and Save sends only the entries whose DoUpdate is set, then drops them.
        /// </summary>
        private Dictionary<string, TiqColumn> _editMap = new Dictionary<string, TiqColumn>();
        /// <summary>
        /// HTML colour given to the selected Add-tab label's text.
        /// </summary>
        private string _selectedColorString = "#ed9f40";
        /// <summary>
        /// Selected Add-tab label, identified by its text rather than by the control.
        /// </summary>
        private string _selectedText = "";
        /// <summary>
        /// Each of Save, Add and Remove sets its own flag true and clears the other two, so at most
        /// one of these three flags is true.
        /// </summary>
        private bool _doSave;
        private bool _doAdd;
        private bool _doRemove;
        /// <summary>
        /// While true, handlers still record edits but do not set DoUpdate. It starts true, is set
        /// during a tab switch and by restoreSpecs, and is cleared at the end of both.
        /// </summary>
        private bool _skipUpdate = true;
        public bool getDoSave()
        {
            return this._doSave;
        }
        public bool getDoAdd()
        {
            return this._doAdd;
        }
        public bool getDoDelete()
        {
            return this._doRemove;
        }
        /// <summary>
        /// Returns the field itself; it stays null if no library indicator has ReferenceName
        /// AVG_VOLUME and nothing has been added since.
        /// </summary>
        public TiqColumn getIndicator()
        {
            return this._indicatorSelected;
        }
        /// <summary>
        /// Returns the live dictionary, so later edits in this form show through to the caller.
        /// </summary>
        public Dictionary<string, TiqColumn> getEditedIndicators()
        {
            return _editMap;
        }
        /// <summary>
        /// HelperIds of the rows currently selected in the grid; Remove and Save both act on this
        /// list.
        /// </summary>
        public List<string> getIndicatorsToRemove()
        {
            return _removables;
        }
        /// <summary>
        /// Add-tab indicator saved on leaving the Add tab and restored on return; the first switch
        /// to Edit sets it before any return to Add can read it.
        /// </summary>
        private TiqColumn _addBak;
        /// <summary>
        /// Edit-tab indicator saved on leaving the Edit tab. While null, the Edit tab starts from
        /// the first chart indicator instead; the timer resets it to null when the grid empties.
        /// </summary>
        private TiqColumn _editBak;
        /// <summary>
        /// Used as a one-shot delay: its Tick handler stops it first.
        /// </summary>
        private Timer _updateTimer = new Timer();
        /// <summary>
        /// Grid rows; code indexes it with grid row indices, so it must stay the grid's DataSource
        /// in the same order.
        /// </summary>
        private BindingList<CustomDataItem> _dataSource = new BindingList<CustomDataItem>();
        private List<string> _removables = new List<string>();
        /// <summary>
        /// Order matters: _chartAreas must be set before retrieveIndicator, which looks up the area
        /// by name. loadAddTab must run before selectTheFont so that the labels it creates get the
        /// final font.
        /// </summary>
        public IndicatorManager(Charts chart)
        {
            InitializeComponent();
            _chart = chart;
            _chartAreas = chart.CurrentChartAreas;
            _chartIndicators = _chart.CurrentChartIndicators;
            _indicatorSelected = retrieveIndicator("AVG_VOLUME");
            StartPosition = FormStartPosition.CenterParent;
            Icon = GuiEnvironment.Icon;
            buildGUI(_indicatorSelected);
            // Only the fixed New and main radios exist before this; the area radios built next are
            // placed below them.
            loadAddTab();
            loadCurrentChartAreas();
            this.Text = "Indicator Manager";
            // Builds the grid columns and seeds _removables with the first chart indicator, so a
            // first Save or Remove on the Edit tab already has a target.
            prepareDataGridView();
            selectTheFont();
        }
        /// <summary>
        /// Build the GUI interface
        /// </summary>
        /// <param name="indicator"></param>
        private void buildGUI(TiqColumn indicator)
        {
            // Title font is the form font scaled by 1.2 and bolded, e.g. 8.25 pt becomes 9.9 pt;
            // selectTheFont later sets it bold without the scaling.
            FontFamily f = Font.FontFamily;
            float size = Font.Size * 1.2f;
            lblTitle.Font = new Font(f, size, FontStyle.Bold);
            lblTitle.Tag = indicator;
            // Rows past the first four hold parameter editors from an earlier call. Removing the
            // last row each time keeps the remaining indices valid. The four fixed rows are title,
            // colour, status-line checkbox and chart-area group.
            while (tableLayoutPanelParameters.RowCount > 4)
            {//have at least 4 rows (originals)
                RemoveRow(tableLayoutPanelParameters, tableLayoutPanelParameters.RowCount - 1);
            }
            // curRow starts at the last fixed row (3) and is incremented before each add, so the
            // first parameter goes in row 4.
            int curRow = tableLayoutPanelParameters.RowCount - 1;
            int labelMaxWidth = 0;
            int boxMaxWidth = 0;
            // In primitive mode no parameter editors are built; only the four fixed rows remain.
            if (_chart.NotPrimitiveMode)
            {
                foreach (IndicatorParameter param in indicator.Parameters)
                {
                    // Each parameter gets one auto-sized row, with its name in column 0 and a
                    // NumericUpDown in column 1.
                    tableLayoutPanelParameters.RowCount++;
                    RowStyle style = new RowStyle(SizeType.AutoSize);
                    tableLayoutPanelParameters.RowStyles.Add(style);
                    curRow++;
                    Label paramLbl = new Label();
                    paramLbl.Text = param.Name;
                    paramLbl.AutoSize = true;
                    paramLbl.Dock = DockStyle.Fill;
                    paramLbl.Padding = new Padding(0, 5, 0, 0);
                    paramLbl.TextAlign = ContentAlignment.TopRight;
                    if (paramLbl.Width > labelMaxWidth)
                    {
                        labelMaxWidth = paramLbl.Width;
                    }
                    tableLayoutPanelParameters.Controls.Add(paramLbl, 0, curRow);
                    NumericUpDown paramBox = new NumericUpDown();
                    // The parameter in Tag is matched by ReferenceId in
                    // ParameterUpDown_ValueChanged and in changeParametersFromFormSettings.
                    paramBox.Tag = param;
                    // The handler is attached before Value is set. A change of Value here can
                    // therefore raise ValueChanged while restoreSpecs still holds _skipUpdate,
                    // which records the indicator in _editMap without DoUpdate.
                    paramBox.ValueChanged += new EventHandler(ParameterUpDown_ValueChanged);
                    // Minimum and Maximum are set before Value because NumericUpDown throws when
                    // Value lies outside that range.
                    paramBox.Minimum = (decimal)param.Minimum;
                    paramBox.Maximum = (decimal)param.Maximum;
                    paramBox.Value = (decimal)param.Value;
                    paramBox.TabIndex = curRow;
                    // The first box sets the reference width; any later box that is not wider is
                    // widened to match it.
                    if (paramBox.Width > boxMaxWidth)
                    {
                        boxMaxWidth = paramBox.Width;
                    }
                    else
                    {
                        paramBox.Width = boxMaxWidth;
                    }
                    tableLayoutPanelParameters.Controls.Add(paramBox, 1, curRow);
                }
            }
        }
        /// <summary>
        /// Deletes one row: removes its controls, unhooks parameter handlers, moves every later row
        /// up by one, trims a surplus RowStyle and decrements RowCount. An index at or past
        /// RowCount does nothing.
        /// </summary>
        private void RemoveRow(TableLayoutPanel panel, int Rowindex)
        {
            if (Rowindex >= panel.RowCount)
            {
                return;
            }
            for (int i = 0; i < panel.ColumnCount; i++)
            {
                // An empty cell yields null here.
                var control = panel.GetControlFromPosition(i, Rowindex);
                if (control is NumericUpDown)
                {
                    ((NumericUpDown)control).ValueChanged -= new EventHandler(ParameterUpDown_ValueChanged);
                }
                // A new delegate can unhook the handler above because delegates with the same
                // target and method compare equal.
                panel.Controls.Remove(control);
            }
            // Rows below the removed one move up so the grid has no gap.
            for (int i = Rowindex + 1; i < panel.RowCount; i++)
            {
                for (int j = 0; j < panel.ColumnCount; j++)
                {
                    var control = panel.GetControlFromPosition(j, i);
                    if (control != null)
                    {
                        panel.SetRow(control, i - 1);
                    }
                }
            }
            // Keeps RowStyles no longer than RowCount once the row is dropped.
            if (panel.RowStyles.Count > panel.RowCount)
            {
                panel.RowStyles.RemoveAt(panel.RowCount - 1);
            }
            panel.RowCount--;
        }
        /// <summary>
        /// Load chart areas into an instant-on list on the managers CHART AREA section
        /// </summary>
        private void loadCurrentChartAreas()
        {
            // Rebuilds the radio buttons for every non-main chart area. The fixed New and main
            // radios stay: main is tagged "MainChartArea", and New has no Tag, which
            // setSelectedRadio and getSelectedRadio treat as the empty name.
            if (_chartAreas != null)
            {
                // Spacing is twice the font height, and placement uses the current control count.
                // With FontHeight 13 and the two fixed radios left, the first added radio sits at
                // y 52 and the next at 78.
                int rdoHeight = FontHeight * 2;
                rdoMainChartArea.Tag = "MainChartArea";
                ClearChartAreaPanelControls();
                foreach (var chartArea in _chartAreas.Where(c => { return c.Name != "MainChartArea"; }).ToList())
                {
                    string chartName = chartArea.Name;
                    // Only the last character of the area name becomes the label number; a name
                    // ending in 12 is shown as "#2".
                    string number = chartName[chartName.Length - 1].ToString();
                    RadioButton rdo = new RadioButton();
                    rdo.AutoSize = true;
                    rdo.Tag = chartArea.Name;
                    rdo.CheckedChanged += new EventHandler(Rdo_CheckedChanged);
                    rdo.Text = "Chart Area #" + number;
                    rdo.Location = new System.Drawing.Point(4, aPanel.Controls.Count * rdoHeight);
                    aPanel.Controls.Add(rdo);
                }

            }
        }

        /// <summary>
        /// Fixed radios are recognised by their text. The others are collected first and removed
        /// afterwards, because removing controls while enumerating the collection is not allowed.
        /// </summary>
        private void ClearChartAreaPanelControls()
        {
            var toRemove = new List<RadioButton>();
            foreach (var control in aPanel.Controls)
            {
                if (control is RadioButton) {
                    var radio = (RadioButton)control;
                    if (!radio.Text.Contains("New Chart Area") &&
                        !radio.Text.Contains("(main)"))
                    {
                        radio.CheckedChanged -= new EventHandler(Rdo_CheckedChanged);
                        toRemove.Add(radio);
                    }
                }
            }
            foreach(var rem in toRemove)
            {
                aPanel.Controls.Remove(rem);
            }
        }

        /// <summary>
        /// Load all available indicators to add into the ADD TAB
        /// </summary>
        private void loadAddTab(){

            // One bold, clickable label per library indicator; its Tag is the library TiqColumn
            // object itself. Labels are stacked 33 px apart from y 5, so the third sits at y 71.
            // colorTheSelectedLabel casts every control here to Label.
            foreach (TiqColumn col in Charts.AllLibraryIndicators)
            {
                float fntSize = Font.Size;
                int padX = 5;
                Label lbl = new Label();
                lbl.AutoSize = true;
                lbl.Tag = col;
                lbl.Font = new Font(lbl.Font.FontFamily, fntSize, FontStyle.Bold);
                lbl.Text = col.DisplayName;
                lbl.Cursor = Cursors.Hand;
                lbl.Location = new System.Drawing.Point(2, addTabPanel.Controls.Count * 33 + padX);
                lbl.MouseEnter += new EventHandler(Lbl_MouseEnter);
                lbl.MouseLeave += new EventHandler(Lbl_MouseLeave);
                lbl.Click += new EventHandler(Lbl_Click);
                addTabPanel.Controls.Add(lbl);

            }
        }
        /// <summary>
        /// There was a problem whan retreiving the chartnameid from the indicators already running on the charting window (since the chart keep separate lists for the details window and the _chartManager) 
        /// </summary>
        /// <param name="indicators"></param>
        private List<TiqColumn> addMissingChartAreaNameToChartIndicatorList(List<TiqColumn> indicators) {
            // In primitive mode it returns an empty list and leaves the chart alone. Otherwise it
            // writes each indicator's area name from its ChartArea, builds DeepCopies with the
            // same area attached, and makes that list the chart's CurrentChartIndicators. Every
            // indicator needs a non-null ChartArea.
            List<TiqColumn> holder = new List<TiqColumn>();
            if (_chart.PrimitiveMode)
            {
                return holder;
            }
            foreach (TiqColumn currCol in indicators)
            {
                ChartArea chartArea = currCol.ChartArea;
                string chartName = chartArea.Name;
                currCol.ChartAreaName = chartName;

                TiqColumn dp = currCol.DeepCopy();
                dp.ChartArea = chartArea;
                holder.Add(dp);
            }
            _chart.CurrentChartIndicators = holder;
            return holder;
        }


        /// <summary>
        /// Slect label in GUI
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Lbl_Click(object sender, EventArgs e)
        {
            // The library TiqColumn from the Tag goes into restoreSpecs as it is; handlers copy it
            // through getIndicatorObjectFromTitleLabel before changing anything.
            Label lbl = (Label)sender;
            _selectedText = lbl.Text;
            colorTheSelectedLabel(_selectedText);
            if (lbl.Tag != null){
                TiqColumn col = (TiqColumn)lbl.Tag;
                restoreSpecs(col);
            }

        }
        /// <summary>
        /// Color label inside the GUI
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Lbl_MouseLeave(object sender, EventArgs e)
        {
            // Undoes the hover colour set by Lbl_MouseEnter, keeping the highlight on the selected
            // label.
            Label lbl = (Label)sender;
            if (lbl.Text == _selectedText)
            {
                lbl.ForeColor = ColorTranslator.FromHtml(_selectedColorString);
            }
            else
            {
                lbl.ForeColor = Color.Black;
            }
            return;
        }
        /// <summary>
        /// Highlight label in GUI
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Lbl_MouseEnter(object sender, EventArgs e)
        {
            Label lbl = (Label)sender;
            lbl.ForeColor = ColorTranslator.FromHtml("#2e98f0");
        }
        /// <summary>
        /// Set color for the highlighted text
        /// </summary>
        /// <param name="labelText"></param>
        private void colorTheSelectedLabel(string labelText)
        {
            // The first pass resets every label to black; the second colours every label whose
            // text matches, so duplicate display names would all be highlighted.
            foreach (Control control in addTabPanel.Controls)
            {  
                ((Label)control).ForeColor = Color.Black;
            }
            foreach (Control control in addTabPanel.Controls)
            {
                if (((Label)control).Text == labelText)
                {
                    ((Label)control).ForeColor = ColorTranslator.FromHtml(_selectedColorString);
                    
                }
            }
        }
        /// <summary>
        /// Opens the colour chooser for a copy of the title indicator; the second argument is true
        /// when the Add tab is selected. On OK it keeps a copy of the chooser's indicator with its
        /// area looked up again.
        /// </summary>
        private void btnColor_Click(object sender, EventArgs e)
        {
            TiqColumn iCol = getIndicatorObjectFromTitleLabel();
            if (iCol != null)
            {
                IndicatorColorChooser chooseColor = new IndicatorColorChooser(iCol, (tabControl.SelectedIndex == 0));
                DialogResult fResp = chooseColor.ShowDialog();
                if (fResp == DialogResult.OK)
                {
                    iCol = chooseColor.Indicator.DeepCopy();
                    iCol.ChartArea = getChartAreaFromChartName(chooseColor.Indicator.ChartAreaName);
                    // btnAdd.Enabled serves as the mode flag: it is true only while the Add tab is
                    // active.
                    if (!this.btnAdd.Enabled)
                    {// edit mode
                        if (!_skipUpdate)
                        {
                            iCol.DoUpdate = true;
                        }
                        processEditedIndicator(iCol);
                        UpdateChangedIndicators(iCol);
                    }
                    lblTitle.Tag = iCol;
                    // The swatch shows the single colour; other colour types show the plain
                    // control colour.
                    if (iCol.ColorType == IndicatorColorType.SingleColor)
                    {
                        lblColor.BackColor = iCol.Color;
                    }
                    else
                    {
                        lblColor.BackColor = SystemColors.Control;
                    }

                }
            }
        }
        /// <summary>
        /// Retreive one indicator from library
        /// </summary>
        /// <param name="referencename"></param>
        /// <returns></returns>
        private TiqColumn retrieveIndicator(string referencename)
        {
            // First library indicator whose ReferenceName matches, as a DeepCopy with its area
            // resolved by name; null when none matches.
            TiqColumn ret = null;
            foreach (TiqColumn indicator in _libraryIndicators)
            {
                if (indicator.ReferenceName == referencename)
                {
                    ret = indicator.DeepCopy();
                    ret.ChartArea = getChartAreaFromChartName(indicator.ChartAreaName);
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Acts only on becoming checked in edit mode. An empty area name together with a null area
        /// is the combination that restoreSpecs reads as "New Chart Area".
        /// </summary>
        private void rdoNewArea_CheckedChanged(object sender, EventArgs e)
        {
            if (rdoNewArea.Checked && !btnAdd.Enabled)
            {
                TiqColumn newCol = getIndicatorObjectFromTitleLabel();
                newCol.PrefersOwnPane = true;
                newCol.ChartAreaName = "";
                newCol.ChartArea = null;
                if (!_skipUpdate)
                {
                    newCol.DoUpdate = true;
                }
                processEditedIndicator(newCol);
                UpdateChangedIndicators(newCol);
                lblTitle.Tag = newCol;
            }
        }

        /// <summary>
        /// Returns the indicator to the main area and clears its own-pane preference.
        /// </summary>
        private void rdoMainChartArea_CheckedChanged(object sender, EventArgs e)
        {
            if (rdoMainChartArea.Checked && !btnAdd.Enabled)
            {
                TiqColumn newCol = getIndicatorObjectFromTitleLabel();
                newCol.ChartAreaName = "MainChartArea";
                newCol.ChartArea = getChartAreaFromChartName("MainChartArea");
                newCol.PrefersOwnPane = false;
                if (!_skipUpdate)
                {
                    newCol.DoUpdate = true;
                }
                processEditedIndicator(newCol);
                UpdateChangedIndicators(newCol);
                lblTitle.Tag = newCol;
            }
        }

        /// <summary>
        /// Handler for the dynamic area radios; the area name comes from the radio's Tag.
        /// </summary>
        private void Rdo_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton obj = (RadioButton)sender;
            if (obj.Checked && !btnAdd.Enabled)
            {
                if (obj.Tag != null)
                {
                    string chartName = obj.Tag.ToString();
                    TiqColumn newCol = getIndicatorObjectFromTitleLabel();
                    newCol.ChartAreaName = chartName;
                    newCol.ChartArea = getChartAreaFromChartName(chartName);
                    newCol.PrefersOwnPane = true;
                    if (!_skipUpdate)
                    {
                        newCol.DoUpdate = true;
                    }
                    processEditedIndicator(newCol);
                    UpdateChangedIndicators(newCol);
                    lblTitle.Tag = newCol;
                }
            }
        }

        /// <summary>
        /// Uses Click rather than CheckedChanged, so restoreSpecs setting Checked in code does not
        /// run this handler.
        /// </summary>
        private void checkBoxShowInStatusLine_Click(object sender, EventArgs e)
        {
            if (!btnAdd.Enabled)
            {
                TiqColumn newCol = getIndicatorObjectFromTitleLabel();
                newCol.ShowInStatusLine = checkBoxShowInStatusLine.Checked;
                if (!_skipUpdate)
                {
                    newCol.DoUpdate = true;
                }
                processEditedIndicator(newCol);
                UpdateChangedIndicators(newCol);
                lblTitle.Tag = newCol;
            }
        }

        /// <summary>
        /// Finds the parameter by ReferenceId in a copy of the title indicator and writes the box
        /// value, kept within the parameter's limits. With Maximum 200, a value of 250 is stored as
        /// 200. Unlike the other handlers it does not check the mode.
        /// </summary>
        private void ParameterUpDown_ValueChanged(object sender, EventArgs e)
        {
            NumericUpDown obj = (NumericUpDown)sender;
            if (obj.Tag != null)
            {
                IndicatorParameter param = (IndicatorParameter)obj.Tag;
                TiqColumn newCol = getIndicatorObjectFromTitleLabel();
                int cpt = 0;
                foreach (IndicatorParameter p in newCol.Parameters)
                {
                    if (p.ReferenceId.Equals(param.ReferenceId))
                    {
                        double val = decimal.ToDouble(obj.Value);
                        if (val > p.Maximum)
                        {
                            val = p.Maximum;
                        }
                        else if (val < p.Minimum)
                        {
                            val = p.Minimum;
                        }
                        newCol.Parameters[cpt].Value = val;
                    }
                    cpt++;
                }
                if (!_skipUpdate)
                {
                    newCol.DoUpdate = true;
                }
                processEditedIndicator(newCol);
                UpdateChangedIndicators(newCol);
                lblTitle.Tag = newCol;
            }
        }

        /// <summary>
        /// Linear search by Name over a snapshot of _chartAreas; returns the first match, or null
        /// when no area has that name.
        /// </summary>
        private ChartArea getChartAreaFromChartName(string chartName)
        {
            ChartArea cha = null;
            foreach (var chart in _chartAreas.ToList())
            {
                if (chart.Name == chartName)
                {
                    cha = chart;
                    break;
                }
            }
            return cha;
        }

        /// <summary>
        /// Stores a DeepCopy under HelperId and replaces any entry already there. The area is
        /// looked up again only when the indicator has one, so a New Chart Area edit keeps whatever
        /// area DeepCopy produced.
        /// </summary>
        private void processEditedIndicator(TiqColumn indc)
        {
            if (!_editMap.ContainsKey(indc.HelperId))
            {
                TiqColumn dp = indc.DeepCopy();
                if (indc.ChartArea != null)
                {
                    dp.ChartArea = getChartAreaFromChartName(indc.ChartAreaName);
                }
                _editMap.Add(indc.HelperId, dp);
            }
            else
            {
                _editMap.Remove(indc.HelperId);
                TiqColumn dp = indc.DeepCopy();
                if (indc.ChartArea != null)
                {
                    dp.ChartArea = getChartAreaFromChartName(indc.ChartAreaName);
                }
                _editMap.Add(indc.HelperId, dp);
            }
            return;
        }

        /// <summary>
        /// Loads an indicator into every control. lblTitle.Tag is set before the radios and
        /// checkbox change, because their handlers copy from the Tag. _skipUpdate is cleared only
        /// at the end.
        /// </summary>
        private void restoreSpecs(TiqColumn col)
        {
            // An indicator with no pending update is loaded without marking it changed; one
            // already marked keeps its mark through the control events.
            if (!col.DoUpdate)
            {
                _skipUpdate = true;
            }
            if (_editMap.ContainsKey(col.HelperId))
            {
                if (!btnAdd.Enabled)// only edit
                {

                    // In edit mode the map entry becomes the passed object itself, not a copy.
                    _editMap[col.HelperId] = col;
                }
            }
            lblTitle.Text = col.DisplayName;
            lblTitle.Tag = col;
            if (col.ColorType == IndicatorColorType.SingleColor)
            {
                lblColor.BackColor = col.Color;
            }
            else
            {
                lblColor.BackColor = SystemColors.Control;
            }
            _indicatorSelected = col;
            checkBoxShowInStatusLine.Checked = col.ShowInStatusLine;

            // Own pane with no name and no area selects New; own pane with a name selects that
            // area's radio; anything else selects main. Setting Checked runs the radio handlers.
            if (col.PrefersOwnPane)
            {
                string chartAreaName = col.ChartAreaName;
                if (String.IsNullOrEmpty(chartAreaName) && col.ChartArea == null)
                {
                    rdoNewArea.Checked = true;
                }
                else
                {
                    setSelectedRadio(chartAreaName);
                }
            }
            else
            {
                setSelectedRadio("MainChartArea");
            }

            buildGUI(col);
            _skipUpdate = false;
        }
        /// <summary>
        /// Checks the first radio whose Tag text equals the name; the untagged New radio matches
        /// only the empty string. With no match the current selection stays as it is.
        /// </summary>
        private void setSelectedRadio(string chartAreaName)
        {
            foreach (Control c in aPanel.Controls)
            {
                RadioButton rdo = (RadioButton)c;
                if (rdo.Tag != null)
                {
                    if (rdo.Tag.ToString() == chartAreaName)
                    {
                        rdo.Checked = true;
                        return;
                    }
                }
                else
                {
                    if ("".Equals(chartAreaName))
                    {
                        rdo.Checked = true;
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Tag of the checked radio; the empty string when New is checked or when no radio is
        /// checked.
        /// </summary>
        private string getSelectedRadio()
        {
            string chartAreaName = "";
            foreach (Control c in aPanel.Controls)
            {
                RadioButton rdo = (RadioButton)c;
                if (rdo.Checked)
                {
                    if (rdo.Tag != null)
                    {
                        chartAreaName = rdo.Tag.ToString();
                        break;
                    }
                    else {
                        chartAreaName = "";
                        break;
                    }
                }
            }
            return chartAreaName;
        }
        /// <summary>
        /// Snapshots the Add-tab indicator with the current form settings applied, with its area
        /// resolved from the chosen name.
        /// </summary>
        private void saveValuesFromAddMode()
        {
            TiqColumn iCol = getIndicatorObjectFromTitleLabel();
            iCol = changeParametersFromFormSettings(iCol);
            TiqColumn newIcol = iCol.DeepCopy();
            newIcol.ChartArea = getChartAreaFromChartName(iCol.ChartAreaName);
            _addBak = newIcol;
        }
        /// <summary>
        /// With an empty grid the previous _editBak is kept.
        /// </summary>
        private void saveValuesFromEditMode()
        {
            if (dataGridView1.Rows.Count > 0)
            {
                TiqColumn iCol = getIndicatorObjectFromTitleLabel();
                iCol = changeParametersFromFormSettings(iCol);
                _editBak = iCol;
            }
        }
        private void restoreEditModeValues()
        {
            // Only called when _editBak is not null.
            restoreSpecs(_editBak);
        }
        private void restoreAddModeValues()
        {
            restoreSpecs(_addBak);
        }
        /// <summary>
        /// Returns a DeepCopy of the title Tag so that handlers change a copy and then put it back;
        /// null when the Tag is empty. The area is looked up again only when the Tag's indicator
        /// has one.
        /// </summary>
        private TiqColumn getIndicatorObjectFromTitleLabel()
        {
            TiqColumn iCol = null;
            object tag = lblTitle.Tag;
            if(tag != null)
            {
                var lblTag = (TiqColumn)tag;
                iCol = lblTag.DeepCopy();
                if (lblTag.ChartArea != null)
                {
                    iCol.ChartArea = getChartAreaFromChartName(lblTag.ChartAreaName);
                }
            }
            return iCol;
        }

        /// <summary>
        /// Writes the checked radio, the checkbox and every parameter box onto col in place and
        /// returns the same object. Only ChartAreaName is set, not ChartArea. The empty name from
        /// New gives PrefersOwnPane true with an empty name. Values are not clamped here.
        /// </summary>
        private TiqColumn changeParametersFromFormSettings(TiqColumn col)
        {
            string selectedChartArea = getSelectedRadio();

            if (selectedChartArea == "MainChartArea")
            {
                col.PrefersOwnPane = false;
                col.ChartAreaName = "MainChartArea";
            }
            else
            {
                string chartAreaName = selectedChartArea;
                col.PrefersOwnPane = true;
                col.ChartAreaName = chartAreaName;
            }

            bool instatus = checkBoxShowInStatusLine.Checked;
            col.ShowInStatusLine = instatus;
            foreach (Control item in tableLayoutPanelParameters.Controls)
            {
                if (item is NumericUpDown)
                {
                    NumericUpDown numeric = item as NumericUpDown;
                    IndicatorParameter param = numeric.Tag as IndicatorParameter;
                    if (param != null)
                    {
                        int cpt = 0;
                        foreach (IndicatorParameter p in col.Parameters)
                        {
                            if (p.ReferenceId.Equals(param.ReferenceId))
                            {
                                col.Parameters[cpt].Value = decimal.ToDouble(numeric.Value);
                            }
                            cpt++;
                        }
                    }
                }
            }

            return col;
        }

        /// <summary>
        /// Select tab
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            // _skipUpdate stays set for the whole switch, so the controls restored here are not
            // marked as edits. The leaving tab's state is saved before the other tab's state is
            // restored, because restoring overwrites the controls.
            int tabIndex = tabControl.SelectedIndex;
            _skipUpdate = true;
            if (tabIndex == 0)
            {
                btnRemove.Enabled = false;
                btnSave.Enabled = false;
                btnAdd.Enabled = true;
                tableLayoutPanelParameters.Visible = true;
                saveValuesFromEditMode();
                restoreAddModeValues();
            }
            else
            {
                btnRemove.Enabled = true;
                btnSave.Enabled = true;
                btnAdd.Enabled = false;
                saveValuesFromAddMode();
                // Reads the grid selection into _removables before checkRowSelectionStatus decides
                // which controls to enable.
                updatateRemovablesStatus();
                if (_editBak == null)
                {
                    if (_chartIndicators.Count > 0)
                    {
                        // The area name is taken from the first indicator's ChartArea, which must
                        // not be null.
                        TiqColumn firstCol = _chartIndicators[0];
                        TiqColumn dp = firstCol.DeepCopy();
                        dp.ChartArea = firstCol.ChartArea;
                        dp.ChartAreaName = firstCol.ChartArea.Name;
                        restoreSpecs(dp);
                    }
                    else
                    {
                        // With no chart indicators there is nothing to edit, so the parameter
                        // panel is hidden.
                        tableLayoutPanelParameters.Visible = false;
                    }
                }
                else
                {
                    restoreEditModeValues();
                }
                checkRowSelectionStatus();
            }
            _skipUpdate = false;
        }
        /// <summary>
        /// Remove event handlers for the indicators list to prevent memory leaks
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void IndicatorManager_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Detaches the label handlers and empties the rows and grid when the form closes.
            foreach (var control in addTabPanel.Controls)
            {
                Label lbl = (Label)control;
                lbl.MouseEnter -= new EventHandler(Lbl_MouseEnter);
                lbl.MouseLeave -= new EventHandler(Lbl_MouseLeave);
                lbl.Click -= new EventHandler(Lbl_Click);
            }
            _dataSource.Clear();

            dataGridView1.Rows.Clear();
        }
        private void IndicatorManager_VisibleChanged(object sender, EventArgs e)
        {
            // On each show, highlights the label whose text is "Average Volume" and reloads
            // _indicatorSelected into the controls.
            if (this.Visible)
            {
                _selectedText = "Average Volume";
                colorTheSelectedLabel(_selectedText);
                restoreSpecs(_indicatorSelected);
            }
        }
        /// <summary>
        /// populate data grid view with the chart, when data grid view is visible
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dataGridView1_VisibleChanged(object sender, EventArgs e)
        {
            // Visibility changes as the Edit tab is shown or hidden; UpdateDataGridView does
            // nothing while the grid is hidden.
            UpdateDataGridView();
        }

        /// <summary>
        /// Reloads the areas and their radios, rebuilds the rows from the chart indicators with
        /// _editMap overrides, and paints each row's first cell entirely in the indicator's colour
        /// as a swatch. It then colours column 1 by DoUpdate.
        /// </summary>
        private void UpdateDataGridView()
        {
            if (dataGridView1.Visible)
            {               
                _chartAreas = _chart.CurrentChartAreas;
                loadCurrentChartAreas();
                _dataSource = getDataSource(_chartIndicators);
                dataGridView1.DataSource = _dataSource;                
                for (int i = 0; i < dataGridView1.RowCount; i++)
                {
                    DataGridViewCell dc = dataGridView1.Rows[i].Cells[0];
                    CustomDataItem custData = _dataSource[i];
                    dc.Style.BackColor = custData.Color;
                    dc.Style.ForeColor = custData.Color;
                    dc.Style.SelectionForeColor = custData.Color;
                    dc.Style.SelectionBackColor = custData.Color;
                }
                UpdateAllChangedIndicators();
            }            
        }
        /// <summary>
        /// Colours column 1 of the matching row green when its _editMap entry has DoUpdate,
        /// otherwise black. Every caller runs processEditedIndicator first, so the key is present.
        /// </summary>
        private void UpdateChangedIndicators(TiqColumn indicator)
        {
            if (dataGridView1.Visible)
            {
                for (int i = 0; i < dataGridView1.RowCount; i++)
                {
                    if (_dataSource[i].Indicator.HelperId == indicator.HelperId)
                    {
                        if (_editMap[indicator.HelperId].DoUpdate)
                        {
                            dataGridView1.Rows[i].Cells[1].Style.ForeColor = Color.Green;
                            dataGridView1.Rows[i].Cells[1].Style.SelectionForeColor = Color.Green;
                        }
                        else
                        {
                            dataGridView1.Rows[i].Cells[1].Style.ForeColor = Color.Black;
                            dataGridView1.Rows[i].Cells[1].Style.SelectionForeColor = Color.Black;
                        }
                    }
                    dataGridView1.Invalidate();
                }
            }
        }
        /// <summary>
        /// Reads DoUpdate from each row's own indicator. Rows take edited copies from _editMap, so
        /// pending edits are still green after a rebuild.
        /// </summary>
        private void UpdateAllChangedIndicators()
        {
            if (dataGridView1.Visible)
            {
                for (int i = 0; i < dataGridView1.RowCount; i++)
                {
                    if (_dataSource[i].Indicator.DoUpdate)
                    {
                        dataGridView1.Rows[i].Cells[1].Style.ForeColor = Color.Green;
                        dataGridView1.Rows[i].Cells[1].Style.SelectionForeColor = Color.Green;
                    }
                    else
                    {
                        dataGridView1.Rows[i].Cells[1].Style.ForeColor = Color.Black;
                        dataGridView1.Rows[i].Cells[1].Style.SelectionForeColor = Color.Black;
                    }

                }
                dataGridView1.Invalidate();
            }
        }

        /// <summary>
        /// Adds three read-only text columns; the fill weights of 10 and 90 give the colour column
        /// about a tenth of the fill width. After binding, columns 2 and 3 are hidden.
        /// </summary>
        private void prepareDataGridView()
        {
            dataGridView1.Font = this.Font;
            dataGridView1.DefaultCellStyle.SelectionBackColor = Color.FromArgb(213, 228, 242);
            dataGridView1.DefaultCellStyle.SelectionForeColor = Color.Black;
            DataGridViewTextBoxColumn colName = new DataGridViewTextBoxColumn();
            colName.Name = "Plain";
            colName.DataPropertyName = "Plain";
            colName.HeaderText = "Plain";
            colName.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            colName.FillWeight = 10;
            colName.ReadOnly = true;
            dataGridView1.Columns.Add(colName);
            DataGridViewTextBoxColumn colVal = new DataGridViewTextBoxColumn();
            colVal.Name = "Color";
            colVal.DataPropertyName = "Color";
            colVal.HeaderText = "Color";
            colVal.ReadOnly = true;
            colVal.DefaultCellStyle.Padding = new Padding(4);
            dataGridView1.Columns.Add(colVal);
            DataGridViewTextBoxColumn colAbbName = new DataGridViewTextBoxColumn();
            colAbbName.Name = "ResolvedAbbreviatedName";
            colAbbName.DataPropertyName = "ResolvedAbbreviatedName";
            colAbbName.HeaderText = "Abbrev";
            colAbbName.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            colAbbName.FillWeight = 90;
            colAbbName.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            colAbbName.ReadOnly = true;
            dataGridView1.Columns.Add(colAbbName);
            dataGridView1.GridColor = Color.FromArgb(186, 186, 186);
            _dataSource = getDataSource(_chartIndicators);
            dataGridView1.DataSource = _dataSource;
            dataGridView1.Columns[2].Visible = false;
            dataGridView1.Columns[3].Visible = false;
            // The first chart indicator is treated as selected until the user clicks a row.
            _removables.Clear();
            if (_chartIndicators.Count > 0)
            {              
                _removables.Add(_chartIndicators[0].HelperId);
            }
        }

        /// <summary>
        /// One row per indicator in list order, using the _editMap copy when there is one.
        /// </summary>
        private BindingList<CustomDataItem> getDataSource(List<TiqColumn> cols)
        {
            BindingList<CustomDataItem> dataList = new BindingList<CustomDataItem>();
            foreach (TiqColumn col in cols)
            {
                CustomDataItem item = new CustomDataItem(col);
                if (_editMap.ContainsKey(col.HelperId))
                {
                    item = new CustomDataItem(_editMap[col.HelperId]);
                }
                dataList.Add(item);
            }
            return dataList;
        }
        /// <summary>
        /// Recomputes the selection and control enablement first. For a real row it then loads the
        /// edited or grid version into the controls and writes the form settings back onto that
        /// same object.
        /// </summary>
        private void dataGridView1_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            updatateRemovablesStatus();
            checkRowSelectionStatus();
            int clickedIndex = e.RowIndex;
            // A click on the column header gives RowIndex -1, which has no indicator.
            if (clickedIndex < 0)
            {
                return;
            }
            TiqColumn col = _dataSource[clickedIndex].Indicator;
            if (_editMap.ContainsKey(col.HelperId))
            {
                col = _editMap[col.HelperId];
            }
            restoreSpecs(col);
            changeParametersFromFormSettings(col);
        }
        /// <summary>
        /// HelperIds of every selected row; the grid allows full-row selection, so this can hold
        /// several ids.
        /// </summary>
        private void updatateRemovablesStatus()
        {
            _removables.Clear();
            foreach (var item in dataGridView1.SelectedRows)
            {
                DataGridViewRow dg = (DataGridViewRow)item;
                int selectedIndex = dg.Index;
                string id = _dataSource[selectedIndex].Indicator.HelperId;
                _removables.Add(id);
            }
        }
        /// <summary>
        /// With more than one row selected, the single-indicator editors are disabled but Save
        /// stays enabled. Add is disabled in both branches because this runs only in edit mode.
        /// </summary>
        private void checkRowSelectionStatus() {
            if (_removables.Count > 1)
            {
                btnColor.Enabled = false;
                btnAdd.Enabled = false;
                btnSave.Enabled = true;
                groupBox1.Enabled = false;
                checkBoxShowInStatusLine.Enabled = false;
                tableLayoutPanelParameters.Enabled = false;
            }
            else
            {
                btnAdd.Enabled = false;
                btnColor.Enabled = true;
                btnSave.Enabled = true;
                groupBox1.Enabled = true;
                checkBoxShowInStatusLine.Enabled = true;
                tableLayoutPanelParameters.Enabled = true;
            }
        }
        /// <summary>
        /// Builds the indicator from the title and form settings and gives it a fresh GUID
        /// HelperId, so adding the same library entry twice gives two distinct ids. The indicator
        /// list and areas are re-read afterwards because the chart may have created an area for it.
        /// </summary>
        private void btnAdd_Click(object sender, EventArgs e)
        {
            TiqColumn col = getIndicatorObjectFromTitleLabel();
            col = changeParametersFromFormSettings(col);
            col.HelperId = System.Guid.NewGuid().ToString();
            _chart.AddIndicator(col);
            _chartIndicators = addMissingChartAreaNameToChartIndicatorList(_chartIndicators);
            _chartAreas = _chart.CurrentChartAreas;
            TiqColumn editcol = FindIndicatorFromChartIndicators(col);
            // Records the chart's version of the new indicator in _editMap, falling back to col
            // itself when it is not found.
            processEditedIndicator(editcol);
            loadCurrentChartAreas();
            _indicatorSelected = col;

            _doAdd = true;
            _doSave = false;
            _doRemove = false;
        }

        /// <summary>
        /// Scans the whole list without stopping, so the last indicator with a matching HelperId
        /// wins; returns ind when none matches.
        /// </summary>
        private TiqColumn FindIndicatorFromChartIndicators(TiqColumn ind) {
            TiqColumn ret = ind;
            foreach (var tic in _chartIndicators)
            {
                if (tic.HelperId == ind.HelperId)
                {
                    ret = tic.DeepCopy();
                    ret.ChartArea = getChartAreaFromChartName(ret.ChartAreaName);
                }
            }
            return ret;
        }
        private void btnRemove_Click(object sender, EventArgs e)
        {
            // Removes every selected HelperId, then refreshes the grid and re-reads the selection;
            // the timer reloads the first row after 500 ms.
            _chart.RemoveIndicators(_removables);
            UpdateDataGridView();
            updatateRemovablesStatus();             
            StartUpdateTimer();

            _doRemove = true;
            _doAdd = false;
            _doSave = false;
        }

        /// <summary>
        /// Collects selected ids whose _editMap entry has DoUpdate set, sends copies with DoUpdate
        /// cleared and the area kept, and drops those entries. Duplicate ids are skipped, and
        /// entries without DoUpdate stay in the map. With nothing pending the chart is not called,
        /// but _doSave is still set.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            Dictionary<string, TiqColumn> toEdit = new Dictionary<string,TiqColumn>();
            foreach(string to in _removables)
            {
                if (!toEdit.ContainsKey(to))
                {
                    if (_editMap.ContainsKey(to))
                    {
                        TiqColumn tiqDp = _editMap[to].DeepCopy();
                        ChartArea chart = _editMap[to].ChartArea;
                        if (tiqDp.DoUpdate)
                        {
                            tiqDp.DoUpdate = false;
                            tiqDp.ChartArea = chart;
                            toEdit.Add(to, tiqDp);
                            _editMap.Remove(to);
                        }
                    }
                }
            }
            if (toEdit.Count > 0)
            {
                _chart.UpdateIndicators(toEdit);
                _chartIndicators = addMissingChartAreaNameToChartIndicatorList(_chartIndicators); 
                _chartAreas = _chart.CurrentChartAreas;
                UpdateDataGridView();
                StartUpdateTimer();
            }
            _doSave = true;
            _doAdd = false;
            _doRemove = false;
        }

        /// <summary>
        /// Removing the handler before adding it keeps exactly one subscription however often this
        /// runs.
        /// </summary>
        private void StartUpdateTimer()
        {
            _updateTimer.Interval = 500;
            _updateTimer.Tick -= new EventHandler(_updateTimer_Tick);
            _updateTimer.Tick += new EventHandler(_updateTimer_Tick);
            _updateTimer.Start();
        }

        /// <summary>
        /// Stops the timer, rebuilds the grid and simulates a click on row 0 to load the first
        /// indicator. When the grid is empty it clears _editMap and _editBak and returns to the Add
        /// tab.
        /// </summary>
        private void _updateTimer_Tick(object sender, EventArgs e)
        {
            _updateTimer.Stop();
            UpdateDataGridView();
            if (dataGridView1.Rows.Count > 0)
            {
                dataGridView1_CellClick(dataGridView1, new DataGridViewCellEventArgs(0, 0));
            }

            if (dataGridView1.Rows.Count == 0) {
                _editMap.Clear();
                _editBak = null;
                tabControl.SelectTab(0);
            }
        }

        private void dataGridView1_SelectionChanged(object sender, EventArgs e)
        {
            // Repaints so the per-cell colours set on the rows are redrawn for the new selection.
            dataGridView1.Invalidate();
        }
        /// <summary>
        /// Applies the shared GUI font to the form and grid, and the bold form font to the title
        /// and Add-tab labels.
        /// </summary>
        private void selectTheFont()
        {
            Font = GuiEnvironment.FontSettings;
            dataGridView1.Font = this.Font;
            lblTitle.Font = new Font(Font, FontStyle.Bold);
            foreach (Control control in addTabPanel.Controls)
            {
                Label lbl = control as Label;
                if (lbl != null)
                {
                    lbl.Font = new Font(Font, FontStyle.Bold);
                }
            }
        }
        private void btnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }
        #endregion
        #region Custom classes
        /// <summary>
        /// Grid row for one indicator. The colour depends on ColorType: SingleColor uses Color,
        /// UpDown uses UpColor and Gradient uses TopColor; any other type leaves it as the default
        /// Color. The abbreviated name is resolved once here, and the indicator is stored as a
        /// DeepCopy with its area attached again.
        /// </summary>
        private class CustomDataItem
        {
            TiqColumn _col;
            Color _clr;
            string _resolvedAbbName;
            public CustomDataItem(TiqColumn col)
            {
                if (col.ColorType == IndicatorColorType.SingleColor)
                {
                    _clr = col.Color;
                }
                if (col.ColorType == IndicatorColorType.UpDown)
                {
                    _clr = col.UpColor;
                }
                if (col.ColorType == IndicatorColorType.Gradient)
                {
                    _clr = col.TopColor;
                }
             
                _resolvedAbbName = col.ResolvedAbbreviatedName();
                ChartArea chart = col.ChartArea;
                _col = col.DeepCopy();
                _col.ChartArea = chart;
            }
            public string ResolvedAbbreviatedName
            {
                get { return _resolvedAbbName; }
                set { _resolvedAbbName = value; }
            }
            public Color Color
            {
                get { return _clr; }
                set { _clr = value; }
            }
            public TiqColumn Indicator
            {
                get { return _col; }
                set { _col = value; }
            }
        }
        #endregion
    }
}
