/*
 * Manages a chart window's technical indicators, the stacked chart areas they are drawn in, and
 * several menu actions for price alerts and saving layouts. Indicator edits come from menus,
 * dialogs or public calls, and each one changes the _currentChartIndicators list. When an
 * indicator needs its own pane, a new chart area is created. The changes then end with ResetData
 * and DisplayChart so the chart is rebuilt from that list. LabelChartAreas runs before each edit
 * so every chart area carries a numbered tag, with the main area marked. The save handlers set
 * _remainPaused while a dialog is open and call UnPauseSurfing afterwards, and they write chart or
 * layout XML through the LayoutManager singleton.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml;
using CefSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;
using CyleNia.TIProGUI.LimitAlerts;
namespace CyleNia.TIProGUI {
    public partial class Charts : System.Windows.Forms.Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener,
        IFont, IAccountStatusChanged, CyleNia.ZenbeLio.TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel  {


        public void HideContextStripMenu() {
            // Posts the hide to the form's UI thread when the caller is on another thread, so this
            // can be called from any thread.
            MiscHelper.BeginInvokeIfRequired(this, () => {contextMenuStrip1.Hide();});
        }

        private void _indicatorManagerToolStripMenuItem_Click(object sender, EventArgs e) {
            // With the browser chart and the new manager setting both on, the JavaScript bridge
            // opens its own manager, and nothing happens if the bridge is null. Otherwise the
            // modal WinForms IndicatorManager is shown.
            if (_useBrowserInterface && _browserChartSettings.DisplayNewIndicatorManager) {
                _chartJSBridgeExcuteScript?.ExecuteOpenIndicatorManager();
                return;
            } 
            var indicatorManagerDialog = new IndicatorManager(this);
            indicatorManagerDialog.ShowDialog();
        }

        public void AddIndicator(TiqColumn indicator) {
            // Tags are refreshed first so chart area labels match the current order before any
            // lookup or new area is added.
            LabelChartAreas();
            // Works on a deep copy, so the caller's indicator is never attached to this chart. The
            // area is found by name, and if none matches, AddChartIndicator creates a new pane
            // unless the indicator is StatusOnly.
            var tiqColumn = indicator.DeepCopy();
            var chartAreaName = tiqColumn.ChartAreaName;
            ChartArea chartArea = GetChartAreaByName(chartAreaName);
            tiqColumn.ChartArea = chartArea;
            AddChartIndicator(tiqColumn);
            ResetData();
            DisplayChart();
        }

        public void RemoveIndicators(List<string> removables) {
            LabelChartAreas();
            foreach (var rm in removables) {
                // Walks backwards so removing an entry does not skip the one after it. Every
                // indicator with a matching HelperId is removed, duplicates included.
                for (var idx = _currentChartIndicators.Count - 1; idx >= 0; idx--) {
                    if (_currentChartIndicators[idx].HelperId == rm) {
                        // Matching AVWAP entries are also dropped from the stored per-symbol AVWAP
                        // settings before leaving the list.
                        RemoveAVWAPFromUserSettings(_currentChartIndicators[idx]);
                        _currentChartIndicators.Remove(_currentChartIndicators[idx]);
                    }
                }
            }
            ResetData();
            DisplayChart();
        }

        private void RemoveAVWAPFromUserSettings(TiqColumn avwap) {
            // Only indicators whose ReferenceName contains "AVWAP" touch the settings store, and
            // the removal is posted to the UI thread.
            if (avwap != null && avwap.ReferenceName.Contains("AVWAP")) {
                MiscHelper.BeginInvokeIfRequired(this, () => {
                    AVWAPSettingsHelper.Remove(Symbol, avwap.ReferenceName);
                });
            }
        }

        public void UpdateIndicators(Dictionary<string, TiqColumn> userEdits) {
            // An empty edit set returns early, so the chart is not reset or redrawn.
            if (userEdits.Count == 0) {
                return;
            }
            LabelChartAreas();
            foreach (var item in userEdits) {
                var modifiedIndicatorReferenceName = item.Key;
                for (int idx = 0; idx < _currentChartIndicators.Count; idx++) {
                    if (_currentChartIndicators[idx].HelperId == modifiedIndicatorReferenceName) {
                        // Only the first indicator whose HelperId equals the key is replaced. If
                        // the new value still names or holds a chart area, it keeps its list
                        // position.
                        _currentChartIndicators[idx] = item.Value;
                        var newChartArea = _currentChartIndicators[idx].ChartArea;
                        var newChartAreaName = _currentChartIndicators[idx].ChartAreaName;
                        if (newChartArea != null || !string.IsNullOrEmpty(newChartAreaName)) {
                            break;
                        }
                        // An edited indicator with neither a ChartArea nor a ChartAreaName is
                        // taken out and re-added on a freshly created pane, so it ends up at the
                        // end of the list.
                        _currentChartIndicators.Remove(_currentChartIndicators[idx]);
                        item.Value.ChartArea = AddNewChartArea();
                        AddChartIndicator(item.Value);
                        break;
                    }
                }
            }
            ResetData();
            DisplayChart();
        }

        private void _modifyParameterToolStripMenuItem_Click(object sender, EventArgs e) {
            LabelChartAreas();
            // The dialog receives copies of the indicator and chart area lists. Its removals are
            // applied here only after OK.
            var showModifyParams = new ModifyParameters(_currentChartIndicators.ToList(), chart1.ChartAreas.ToList(), null);
            if (showModifyParams.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                foreach (var indicator in showModifyParams.IndicatorsToRemove) {
                    if (_currentChartIndicators.Contains(indicator)) {
                        _currentChartIndicators.Remove(indicator);
                    }
                }
                foreach (var indicator in _currentChartIndicators.ToList()) {
                    // Any indicator left without a chart area after the edit gets a new pane at
                    // the bottom, so every indicator has somewhere to draw.
                    if (indicator.ChartArea == null) {
                        indicator.ChartArea = AddNewChartArea();
                    }
                }

                ResetData();
                DisplayChart();
            }
        }

        private void DeleteAVWAPIndicators() {
            // Iterates a copy so removing from the live list is allowed. Unlike RemoveIndicators,
            // this leaves the stored AVWAP user settings untouched.
            foreach (var indicator in _currentChartIndicators.ToList()) {
                if (indicator.ReferenceName.Contains("AVWAP")) {
                    _currentChartIndicators.Remove(indicator);
                }
            }
        }

        void AddModifyIndicatorParameter() {
            _modifyParameterToolStripMenuItem.Text = "Modify Indicator Parameters...";
            // Adds the item to the context menu at most once. It is only shown while the chart has
            // at least one indicator.
            if (!contextMenuStrip1.Items.Contains(_modifyParameterToolStripMenuItem)) {
                contextMenuStrip1.Items.Add(_modifyParameterToolStripMenuItem);
            }
            _modifyParameterToolStripMenuItem.Visible = CurrentChartIndicators.ToList().Count > 0;
        }

        void BuildIndicatorMenu(ToolStripMenuItem parentMenuItem) {
            // Rebuilt from scratch each time with the library entries first. Only indicator admins
            // also get a separator and one "Modify Indicator" entry per indicator currently on the
            // chart.
            parentMenuItem.DropDownItems.Clear();
            AddIndicatorLibraryItems(parentMenuItem);
            if (!_columnManager.IsIndicatorAdmin()) {
                return;
            }
            parentMenuItem.DropDownItems.Add(new ToolStripSeparator());

            foreach (var indicator in  CurrentChartIndicators.ToList()) {
                var menuItem = new TiqColumnMenuItem(indicator) { Text = "Modify Indicator: " + indicator.DisplayName };
                menuItem.Click += MenuItem_Click;
                parentMenuItem.DropDownItems.Add(menuItem);
            }
        }

        void AddIndicatorLibraryItems(ToolStripMenuItem parentMenuItem) {
            // Reloads the library on every build with hidden indicators filtered out. The cached
            // AllLibraryIndicators is what the add items refer to.
            AllLibraryIndicators = _columnManager.GetIndicatorLibrary(filterHiddenIndicators: true);
            if (_columnManager.IsIndicatorAdmin()) {
                // The admin-only "Create New Indicator" item carries a null indicator, and the add
                // handler treats that as a blank new definition.
                var menuItem = new TiqColumnMenuItem(null) { Text = "Create New Indicator"};
                menuItem.Click += MenuItem_Click_AddIndicator;
                parentMenuItem.DropDownItems.Add(menuItem);
            }
            // The parent menu is disabled when the library is empty, even though an admin's create
            // item was already added under it.
            parentMenuItem.Enabled = AllLibraryIndicators.Count > 0;
            foreach (var indicator in AllLibraryIndicators) {
                var menuItem = new TiqColumnMenuItem(indicator) { Text = indicator.DisplayName };
                menuItem.Click += MenuItem_Click_AddIndicator;
                parentMenuItem.DropDownItems.Add(menuItem);
            }
        }

        void LabelChartAreas() {
            // Numbering starts at 1 in collection order. For example, with three areas where the
            // second is _chartArea, the tags are "Chart Area #1", "Chart Area #2 (main)", "Chart
            // Area #3".
            var ii = 1;
            foreach (var ca in chart1.ChartAreas.ToList()) {
                ca.Tag = "Chart Area #" + ii.ToString();
                if (_chartArea == ca) {
                    ca.Tag = "Chart Area #" + ii.ToString() + " (main)";
                }
                ii++;
            }
        }

        ChartArea GetChartAreaByName(string name) {
            // Returns null when there are no areas or no name matches. If names repeat, the first
            // match wins.
            if (chart1.ChartAreas.Count <= 0) {
                return null;
            }
            var chartAreaList = chart1.ChartAreas.Where(x => x.Name == name).ToList();
            if (chartAreaList.Count <= 0) {
                return null;
            }
            return chartAreaList.First();
        }

        private void MenuItem_Click_AddIndicator(object sender, EventArgs e) {
            var menuItem = sender as TiqColumnMenuItem;
            if (menuItem != null) {
                LabelChartAreas();
                TiqColumn menuIndicator = menuItem.Indicator;
                // The library template is deep copied so edits never change the cached library
                // entry. Its area is resolved by name and its child indicators are linked before
                // the dialog opens.
                if (menuIndicator != null) {
                    menuIndicator = menuIndicator.DeepCopy();
                    menuIndicator.ChartArea = GetChartAreaByName(menuIndicator.ChartAreaName);
                    _columnManager.LinkChildIndicators(menuIndicator);
                }
                
                // Admins edit the full definition in ModifyIndicator, and a result marked for
                // deletion is discarded. Other users go through ModifyParameters, which can also
                // remove existing indicators and return one to add.
                if (_columnManager.IsIndicatorAdmin()) {
                    var addNewIndicator = new ModifyIndicator(menuIndicator, chart1.ChartAreas.ToList());
                    if (addNewIndicator.ShowDialog() == System.Windows.Forms.DialogResult.OK && !addNewIndicator.DeleteIndicator) {
                        AddChartIndicator(addNewIndicator.ChartIndicator);
                        ResetData();
                        DisplayChart();
                    }
                } else {
                    var showModifyParams = new ModifyParameters(_currentChartIndicators.ToList(), chart1.ChartAreas.ToList(), menuIndicator);
                    if (showModifyParams.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                        foreach (var indicator in showModifyParams.IndicatorsToRemove) {
                            if (_currentChartIndicators.Contains(indicator)) {
                                _currentChartIndicators.Remove(indicator);
                            }
                        }
                        // Same follow-up as the parameters menu: indicators left without a pane
                        // get a new one before the optional new indicator is appended.
                        foreach (var indicator in _currentChartIndicators.ToList()) {
                            if (indicator.ChartArea == null) {
                                indicator.ChartArea = AddNewChartArea();
                            }
                        }
                        if (showModifyParams.IndicatorToAdd != null) {
                            AddChartIndicator(showModifyParams.IndicatorToAdd);
                        }
                        
                        ResetData();
                        DisplayChart(); 
                    }
                }
            }
        }

        private void MenuItem_Click(object sender, EventArgs e) {
            var menuItem = sender as TiqColumnMenuItem;
            if (menuItem != null) {
                LabelChartAreas();
                var showModifyIndicatorParams = new ModifyIndicator(menuItem.Indicator, chart1.ChartAreas.ToList());
                if (showModifyIndicatorParams.ShowDialog() == System.Windows.Forms.DialogResult.OK) {

                    // On delete, the series points are cleared before the indicator leaves the
                    // list so stale data is not left plotted. Otherwise the dialog's result
                    // replaces the indicator at its current index.
                    if (showModifyIndicatorParams.DeleteIndicator) {
                        if (menuItem.Indicator.Series != null) {
                            menuItem.Indicator.Series.Points.Clear();
                        }
                        _currentChartIndicators.Remove(menuItem.Indicator);
                    } else {
                        var index = _currentChartIndicators.IndexOf(menuItem.Indicator);
                        _currentChartIndicators[index] = showModifyIndicatorParams.ChartIndicator;                        
                    }
                    ResetData();
                    DisplayChart();
                }
                
            }
        }

        private void AddChartIndicator(TiqColumn indicator) {
            // StatusOnly indicators may stay without a chart area. Any other indicator without one
            // gets a new pane at the bottom.
            if (indicator.ChartArea == null && indicator.IndicatorType != IndicatorType.StatusOnly) {
                indicator.ChartArea = AddNewChartArea();
            }
            
            AssignReferenceName(indicator);
            
            CurrentChartIndicators.Add(indicator);
            // After the list changes, the browser chart's indicator model is repopulated from it.
            PopulateBrowserManageIndicatorModel();
        }

        private void AssignReferenceName(TiqColumn newIndicator) {
        }

        private bool ReferenceNameExists(string referenceName) {
            foreach (var existingIndicator in CurrentChartIndicators.ToList()) {
                if (existingIndicator.ReferenceName == referenceName) {
                    return true;
                }
            }
            return false;
        }

        private string UniqueChartAreaName() {
            // Builds "chartArea" plus the counter and retries while the name is taken. The
            // post-increment yields the old value, so with the counter at 1 and chartArea1 taken,
            // the loop tries chartArea1 again, then chartArea2, leaving the counter at 3.
            var name = "chartArea" + _newChartAreaId.ToString();
            var existingNames = new List<string>();
            foreach (var ca in chart1.ChartAreas.ToList()) {
                existingNames.Add(ca.Name);
            }
            while (existingNames.Contains(name)) {
                name = "chartArea" + _newChartAreaId++.ToString();
            }
            return name;
        }

        public ChartArea AddNewChartArea(string uniqueName = null) {
            // A caller-supplied name is used as given, and a null or empty one is generated as
            // unique.
            if (string.IsNullOrEmpty(uniqueName)) {
                uniqueName = UniqueChartAreaName();
            }
            
            // The new pane is aligned with the main area so their plot regions line up, and it
            // copies the main area's background color.
            var alignToChartArea = _chartArea.Name;
            var idx = chart1.ChartAreas.Count;
            var next = new ChartArea(uniqueName);
            next.BackColor = _chartArea.BackColor;
            next.AlignWithChartArea = alignToChartArea;
            // Relies on at least one existing area, as it reads the last one. The starting Y is
            // provisional because SizeChartAreas restacks every area right after.
            next.Position.Y = chart1.ChartAreas[idx - 1].Position.Bottom;
            chart1.ChartAreas.Add(next);
            SizeChartAreas();
            
            AddChartAreaResizer(next);

            return next;
        }

        private void AddChartAreaResizer(ChartArea chartArea) {
            // The main area never gets a resizer. Other areas get one annotation each, keyed by
            // area, and it is added to the chart only if not already present.
            if (_chartArea == chartArea) {
                return;
            }

            var resizer = new ChartAreaResizer(chartArea);
            _chartAreaResizers[chartArea] = resizer;

            if (!chart1.Annotations.Contains(resizer)) {
                chart1.Annotations.Add(resizer);
            }
        }

        private void HandleChartAreaResizing(ChartAreaResizer resizer) {
            try {
                // Dragging a resizer moves the boundary between its area and the one above. Index
                // 0 has no area above, so nothing changes for it.
                var idx = chart1.ChartAreas.IndexOf(resizer.ChartArea);
                var prevIdx = 0;
                if (idx > 0) {
                    prevIdx = idx - 1;
                    int chartAreaCount = chart1.ChartAreas.Count;
                    float topMostChartAreaYPos = chart1.ChartAreas[0].Position.Y;
                    float bottomMostChartAreaYPos = chart1.ChartAreas[chartAreaCount - 1].Position.Bottom;
                    
                    float prevChartAreaYPos = chart1.ChartAreas[prevIdx].Position.Y;
                    float thisChartAreaYPos = chart1.ChartAreas[idx].Position.Bottom;
                    
                    // Clamps the drag to between 20% and 95% of this area's bottom edge. For
                    // example, with bottom 100, a drag to 98 becomes 95 and a drag to 10 becomes
                    // 20.
                    if (resizer.Y > thisChartAreaYPos * 0.95) {
                        resizer.Y = thisChartAreaYPos * 0.95;
                    }
                    if (resizer.Y < thisChartAreaYPos * 0.2) {
                        resizer.Y = thisChartAreaYPos * 0.2;
                    }
                    // If the drag lands above the previous area's top and that area is not the
                    // topmost, it is pushed to 1.1 times the previous area's Y.
                    if (resizer.Y < prevChartAreaYPos && prevChartAreaYPos != topMostChartAreaYPos) {
                        resizer.Y = prevChartAreaYPos * 1.1;
                    }

                    // Traced with previous Y 0, this bottom 100 and resizer at 30: the previous
                    // height becomes 30, this area moves to Y 30 and its height becomes 70. All
                    // three values are clamped to 0..100.
                    float prevChartAreaHeight = (float)resizer.Y - prevChartAreaYPos;
                    float thisChartAreaHeight = thisChartAreaYPos - (float)resizer.Y;
                    float thisChartAreaYPos2 = Math.Min((float)resizer.Y, 100);

                    chart1.ChartAreas[prevIdx].Position.Height = ValidFloat0to100(prevChartAreaHeight);
                    chart1.ChartAreas[idx].Position.Height = ValidFloat0to100(thisChartAreaHeight);
                    chart1.ChartAreas[idx].Position.Y = ValidFloat0to100(thisChartAreaYPos2);
                    
                    // When an area follows, this area's height is stretched or shrunk to end
                    // exactly at the next area's top, so no gap or overlap appears.
                    if (idx + 1 < chartAreaCount) {
                        chart1.ChartAreas[idx].Position.Height =
                            chart1.ChartAreas[idx + 1].Position.Y - chart1.ChartAreas[idx].Position.Y;
                    }
                    chart1.Update();
                    ResizeChart();
                }
            } catch (Exception ex) {
                // Any failure during the resize is caught and the layout is left as it stood at
                // that point.
                var st = ex.StackTrace;
            }
        }

        /// <summary>
        /// Chart positions are percentages of the chart, so values are clamped to 0..100. For
        /// example, -5 becomes 0 and 120 becomes 100.
        /// </summary>
        private float ValidFloat0to100(float value) {
            if (value < 0) {
                value = 0;
            }
            if (value > 100) {
                value = 100;
            }
            return value;
        }

        private void SizeChartAreas() {
            float firstChartAreaHeight = 40;
            
            var chartAreaCount = chart1.ChartAreas.Count;
            var primaryChartAreaHeight = 100.0f;
            // The main area's share shrinks as panes are added: 100 for one, 80 for two, 50 for
            // three, and 40 for four or more.
            if (chartAreaCount == 1) {
                primaryChartAreaHeight = 100.0f;
            } else if (chartAreaCount == 2) {
                primaryChartAreaHeight = 80f;
            } else if (chartAreaCount == 3) {
                primaryChartAreaHeight = 50f;
            } else if (chartAreaCount == 4) {
                primaryChartAreaHeight = 40f;
            } else {
                primaryChartAreaHeight = firstChartAreaHeight;
            }
            
            _chartArea.Position.Height = primaryChartAreaHeight;

            // The rest is split evenly among the other areas. With three areas, the main gets 50
            // and each other gets 25. With six, the main gets 40 and each of the five others gets
            // 12.
            float remainingHeightPercentage = 100 - primaryChartAreaHeight;

            ChartArea previousChartArea = null;
            // Areas are stacked in collection order, each starting at the previous one's bottom
            // and the first at 0.
            foreach (var ca in chart1.ChartAreas.ToList()) {
                if (previousChartArea == null) {
                    ca.Position.Y = 0;
                } else {
                    ca.Position.Y = previousChartArea.Position.Bottom;
                }

                if (ca != _chartArea) {
                    ca.Position.Height = remainingHeightPercentage / (chartAreaCount - 1);
                }
                previousChartArea = ca;
            }
        }

        private void _toolStripMenuItemCreateLimitAlert_Click(object sender, EventArgs e) {
            CreateLimitAlert(false, false);
        }

        private void CreateLimitAlert(bool useLastPrice = false, bool useMousePosition = false) {
            // Keeps surfing paused while the alert dialogs are open. The flag is cleared and
            // surfing resumed at the end, though the cancel paths below return before that.
            _remainPaused = true;
            // At the alert limit, the oldest alert is picked and the user must agree to delete it
            // before a new one is created. Cancelling ends the method.
            if (GuiEnvironment.LimitAlerts.Count >= GuiEnvironment.MaxLimitAlerts) {
                // get oldest limit alert
                GuiEnvironment.UpdateOldestLimitAlertForDeletion();
                // A limit of exactly 500 shows the prompt through UpgradeMessageBox with its own
                // OK and Cancel labels. Any other limit uses a standard OK/Cancel box.
                if (GuiEnvironment.MaxLimitAlerts == 500) {
                    if (UpgradeMessageBox.Show("You have reached the maximum number of price alerts allowed of " + GuiEnvironment.MaxLimitAlerts.ToString() + "." + Environment.NewLine + Environment.NewLine + "Click OK to delete the oldest Price Alert and continue to create the new price alert.", "Confirm Price Alert", "OK", "Cancel") == DialogResult.OK) {
                        GuiEnvironment.LimitAlertsMessageManager.DeleteAlert(GuiEnvironment.oldestLimitAlertForDeletion.Id);
                    } else {
                        return;
                    }
                } else {
                    if (MessageBox.Show("You have reached the maximum number of price alerts allowed of " + GuiEnvironment.MaxLimitAlerts.ToString() + ". Click OK to delete the oldest Price Alert and continue to create the new price alert.", "Confirm Price Alert", MessageBoxButtons.OKCancel) == DialogResult.OK) {
                        GuiEnvironment.LimitAlertsMessageManager.DeleteAlert(GuiEnvironment.oldestLimitAlertForDeletion.Id);
                    } else {
                        return;
                    }
                }
            }

            // The clicked price is rounded to cents.
            var price = Math.Round(_lastPriceClicked, 2);
            double lastPrice = this.GetLastPrice();

            // The alert is set to fire long when the clicked price is above the last price. For
            // example, last 10.00 and clicked 10.50 give true, and clicked 9.80 gives false.
            var longAfter = lastPrice < price;

            var formLimitAlert = new LimitAlertCreateForm(_symbol);

            formLimitAlert.IsLong = longAfter;
            formLimitAlert.LongAfter = longAfter;
            formLimitAlert.Price = Math.Round(_lastPriceClicked, 2);
            // The chart menu entry uses the last price instead of the clicked one.
            if (useLastPrice) {
                formLimitAlert.Price = Math.Round(lastPrice, 2);
            }
            formLimitAlert.AfterHours = GuiEnvironment.LimitAlertAfterHours;
            // When requested, the form opens to the left of the cursor, vertically centered on it.
            if (useMousePosition) {
                var pt = Control.MousePosition;
                formLimitAlert.StartPosition = FormStartPosition.Manual;
                formLimitAlert.Location = new Point(pt.X - formLimitAlert.Width, pt.Y - (formLimitAlert.Height / 2));
            }

            if (formLimitAlert.ShowDialog() == DialogResult.OK) {
                // The chosen after-hours option is kept globally so the next alert form starts
                // with it.
                GuiEnvironment.LimitAlertAfterHours = formLimitAlert.AfterHours;
                GuiEnvironment.LimitAlertsMessageManager.CreateNewLimitAlert(formLimitAlert.LimitAlert);
            }

            formLimitAlert.Dispose();
            _remainPaused = false;
            this.UnPauseSurfing();
        }

        private void CreateLimitAlertFromChartMenu_Click(object sender, EventArgs e) {
            CreateLimitAlert(useLastPrice: true);
        }

        private void _toolStripMenuItemSaveAs_Click(object sender, EventArgs e) {
            _remainPaused = true;
            LayoutManager lm = LayoutManager.Instance();
            SaveFileDialog sfd = new SaveFileDialog();
            // Opens in the layout manager's directory when one is set. The filter and file prefix
            // are localized phrases.
            if (lm.Directory != null) {
                sfd.InitialDirectory = lm.Directory;
            }
            sfd.Filter = CyleNia.XML.XmlHelper.PropertyForCulture(CyleNia.XML.XmlHelper.Node(_phrases, "WINDOW_FILTER"), "TEXT", "***");
            sfd.DefaultExt = "WTI";
            string suggestedFileName = "";
            // The first save suggests the prefix plus the short window name. Later saves suggest
            // the last saved file name.
            if (_fileNameSaved == null) {
                suggestedFileName = CyleNia.XML.XmlHelper.PropertyForCulture(CyleNia.XML.XmlHelper.Node(_phrases, "FILE_PREFIX"), "TEXT", "***") + _shortWindowName;
            } else {
                suggestedFileName = _fileNameSaved;
            }
            sfd.FileName = FileNameMethod.QuoteFileName(suggestedFileName);
            if (sfd.ShowDialog() == DialogResult.OK) {
                lm.SaveOne(this, sfd.FileName);
                // Only the file name without its folder is remembered for the next suggestion.
                _fileNameSaved = Path.GetFileName(sfd.FileName);
            }
            sfd.Dispose();
            _remainPaused = false;
            this.UnPauseSurfing();
        }

        private void _toolStripMenuItemSaveAsDefault_Click(object sender, EventArgs e) {
            SaveCurrentLayoutAsDefault();
        }

        private void SaveCurrentLayoutAsDefault() {
            // Writes this window to DEFAULT_CHART.WTI in the layout directory.
            string fileName = LayoutManager.Instance().Directory + "\\DEFAULT_CHART.WTI";
            LayoutManager.Instance().SaveOne(this, fileName);
            
            // Also serializes the layout into a detached LAYOUT element and hands it to
            // SetDefaultChartSettings, so the in-memory defaults match the file just written.
            var document = new XmlDocument();
            var tempNode = document.CreateElement("LAYOUT");
            this.SaveLayout(tempNode);
            SetDefaultChartSettings(tempNode);
            tempNode = null;
        }


        private void _toolStripMenuItemSaveToCloud_Click(object sender, EventArgs e) {
            _remainPaused = true;
            // Surfing is paused only for the duration of the cloud save call and resumed
            // afterwards.
            SaveToCloud.DoIt(_connectionMaster.SendManager, this, false);
            _remainPaused = false;
            this.UnPauseSurfing();
        }

        private void SaveBrowserChartSettingsToDefaultChart()
        {
            string fileName = LayoutManager.Instance().Directory + "\\DEFAULT_CHART.WTI";
            // Writes DEFAULT_CHART.WTI through a callback, so the stored default chart settings
            // are written instead of this window's full layout.
            LayoutManager.Instance().SaveOne(this.Charts_SaveDefaultChartFromBrowserChartSettings, fileName);
        }

        private void Charts_SaveDefaultChartFromBrowserChartSettings(XmlNode parent)
        {
            // Nothing is written when no default settings are held. Otherwise the current browser
            // chart settings are written as JSON into the held node itself, and a deep copy is
            // imported into the target document.
            var referenceNode = _defaultChartSettings;
            if (referenceNode != null)
            {
                var browserChartSettings = _browserChartSettings.ToJson();
                CyleNia.XML.XmlHelper.SetProperty(referenceNode, "BROWSER_CHART_SETTINGS", browserChartSettings);
                var newNode = parent.OwnerDocument.ImportNode(referenceNode, deep: true);
                parent.AppendChild(newNode);
            }
        }

        private void SaveBrowserChartSettingsToDefaultLayout()
        {
            // Writes DEFAULT_LAYOUT.LTI through a callback that rebuilds it from its current
            // contents.
            string fileName = LayoutManager.Instance().Directory + "\\DEFAULT_LAYOUT.LTI";
            LayoutManager.Instance().SaveOne(this.Charts_SaveDefaultLayoutFromBrowserChartSettings, fileName);
        }

        private void Charts_SaveDefaultLayoutFromBrowserChartSettings(XmlNode parent)
        {
            var browserChartSettings = _browserChartSettings.ToJson();
            string defaultLayoutFileName = LayoutManager.Instance().Directory + "\\DEFAULT_LAYOUT.LTI";
            // Reads the existing default layout file. If it is missing or empty, nothing is
            // appended, so the written layout has no windows.
            var doc = LayoutManager.Instance().GetXmlFromFile(defaultLayoutFileName);
            if (doc != null && doc.ChildNodes != null && doc.ChildNodes.Count > 0)
            {
                foreach (XmlNode node in doc.ChildNodes)
                {
                    // Every top-level window node is copied over. Only nodes whose FORM_TYPE
                    // matches this form's type, compared without regard to case, get the new
                    // browser chart settings.
                    var isFormTypeChart = CyleNia.TIProGUI.StringExtensions.EqualsIgnoreCase(CyleNia.XML.XmlHelper.Property(node, "FORM_TYPE", ""), FORM_TYPE);
                    if (isFormTypeChart)
                    {
                        CyleNia.XML.XmlHelper.SetProperty(node, "BROWSER_CHART_SETTINGS", browserChartSettings);
                    }
                    var newNode = parent.OwnerDocument.ImportNode(node, deep: true);
                    parent.AppendChild(newNode);
                }
            }
        }
    }
}
