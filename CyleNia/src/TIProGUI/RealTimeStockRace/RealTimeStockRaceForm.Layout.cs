/*
 * Restores the single-list stock race window's settings from an XML layout node and writes them
 * back, and handles the window's menu commands, resizing, replay timing and winner-list scroll
 * arrows. Restore reads each property with a fallback, fills the setup controls, then chooses
 * between the browser and native race views and decides whether the setup panel opens. SaveLayout
 * writes the same settings, storing times as time_t; GetSavedDateTime reads them back as either
 * time_t or en-US general text. btnReplay_Click either replays the last race locally, with
 * StartStopReplay and replayTimer_Tick driving the progress bar, or switches to historical mode
 * and runs the race again through StartStopRace.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using NAudio.Wave;
using Newtonsoft.Json.Linq;
using CefSharp;
using CefSharp.DevTools.Emulation;
using CefSharp.WinForms;
using TimeZoneConverter;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.XML;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    /// <summary>
    /// This realtime stock race for only one list.
    /// </summary>
    public partial class RealTimeStockRaceForm : Form, CyleNia.ZenbeLio.TopListRequest.Listener, ISymbolLinkingChannel, ISaveLayout,
        IContextMenuStrip, ISnapToGrid, IFont, IHandlesStrategies
    {
        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition,
            bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            // An uninitialized Chromium browser turns the browser view off first; the
            // USE_BROWSER_INTERFACE step further down can still turn it back on.
            if (_chromiumRaceControl.IsBrowserInitialized == false)
            {
                _useBrowserInterface = false;
            }
            // The shared window properties are restored by LayoutManager before any race-specific
            // key is read, and the dock-panel arguments are also kept in fields for later title
            // and layout use.
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
            _dockPanelMode = dockPanelMode;
            _mainDockPanelName = mainDockPanelName;
            _mainDockPanelTitle = mainDockPanelTitle;
            // The parse runs only when the lookup with an empty fallback gives non-null, and
            // Enum.Parse throws ArgumentException when the stored text names no TopListSortType
            // member.
            if (XmlHelper.Property(description, "LOCALSORTTYPE", "") != null)
            {
                _localSortType = (TopListSortType)Enum.Parse(typeof(TopListSortType), XmlHelper.Property(description, "LOCALSORTTYPE", "ServerSort"));
            }
            _pinned = XmlHelper.Property(description, "PINNED", false);
            pinnedToolStripMenuItem.Checked = _pinned;
            chkReplaceCars.Checked = XmlHelper.Property(description, "REPLACE_CARS", false);
            chkAutoReRun.Checked = XmlHelper.Property(description, "AUTO_RERUN", false);
            chkAutoStartOnLoad.Checked = XmlHelper.Property(description, "AUTO_START_ON_LOAD", false);
            chkAutoStartAtTime.Checked = XmlHelper.Property(description, "AUTO_START_AT_TIME", false);
            // Market open today, in local time, is the start time used when START_TIME_T is
            // missing or unreadable.
            DateTime defaultTime = GuiEnvironment.GetMarketOpenLocalTime(GuiEnvironment.GetNowInMarketTimeZone());
            DateTime defaultCloseTime = GuiEnvironment.GetMarketCloseLocalTime(null);
            timStartTime.Value = GetSavedDateTime(XmlHelper.Property(description, "START_TIME_T", ""), defaultTime);
            // Only the time of day is kept. A start saved as 09:30 on any earlier day becomes
            // 09:30 today.
            if (timStartTime.Value.Date != DateTime.Now.Date)
            {
                timStartTime.Value = DateTime.Now.Date.Add(timStartTime.Value.TimeOfDay);
            }
            chkBiggestLoserWins.Checked = XmlHelper.Property(description, "BIGGEST_LOSER_WINS", false);
            // The fallback is the combo's current text, so a missing GOAL keeps the current
            // choice. A stored goal that is not among the items gives IndexOf -1, which clears the
            // selection.
            cboGoal.SelectedIndex = cboGoal.Items.IndexOf(XmlHelper.Property(description, "GOAL", cboGoal.SelectedItem.ToString()));
            // The stored text goes through Convert.ToDecimal, and a value outside the control's
            // Minimum and Maximum makes the NumericUpDown setter throw
            // ArgumentOutOfRangeException.
            numFinishValue.Value = Convert.ToDecimal(XmlHelper.Property(description, "FINISH_VALUE", numFinishValue.Value.ToString()));
            // Only the upper bound is clamped to the Maximum set by SetMaxLanes. With Maximum 10,
            // a saved value of 25 becomes 10.
            int initRaceLanes = XmlHelper.Property(description, "RACE_LANES", (int)numRaceLanes.Value);
            if (initRaceLanes > numRaceLanes.Maximum)
                numRaceLanes.Value = numRaceLanes.Maximum;
            else
                numRaceLanes.Value = initRaceLanes;
            // The based-on and sort-on choices are kept as text in fields, not applied to their
            // combos here, and the restored flag is cleared.
            _restoredInitialComboboxes = false;
            _restoredBasedOnSelectedValue = XmlHelper.Property(description, "BASED_ON", "");
            _restoredSortOnSelectedValue = XmlHelper.Property(description, "SORT_ON", "");
            // Any value other than "DELTA", including a missing key, selects Total.
            if (XmlHelper.Property(description, "BASED_ON_DELTA_TOTAL", "") == "DELTA")
                radBasedOnDelta.Checked = true;
            else
                radBasedOnTotal.Checked = true;
            // An explicit non-ServerSort _initSortType wins over the saved direction. Descending
            // checks descending, and every other value checks ascending.
            if (_initSortType != null && _initSortType.Value != TopListSortType.ServerSort)
            {
                if(_initSortType == TopListSortType.Descending)
                {
                    radSortOnDescending.Checked = true;
                }
                else
                {
                    radSortOnAscending.Checked = true;
                }
            }
            else
            {
                // Without an override, only the exact text "DESCENDING" selects descending. A
                // missing key falls back to ascending.
                if (XmlHelper.Property(description, "SORT_ON_DESCENDING_ASCENDING", "") == "DESCENDING")
                {
                    radSortOnDescending.Checked = true;
                }
                else
                {
                    radSortOnAscending.Checked = true;
                }
            }

            // Each display flag is applied right after it is read, so the winner panel, colors and
            // lane size match the restored state before the race view is set up.
            _showTopWinners = XmlHelper.Property(description, "SHOW_TOP_WINNERS", false);
            ShowHideTopRaceWinners();
            _darkMode = XmlHelper.Property(description, "DARK_MODE", false);
            darkModeToolStripMenuItem.Checked = _darkMode;
            SetDarkModeColors();
            // When the text parses to no LaneSizeMode, TryParse leaves _laneSize at the enum's
            // default value.
            Enum.TryParse<LaneSizeMode>(XmlHelper.Property(description, "LANE_SIZE_MODE", "Small"), out _laneSize);
            SetLaneSize();
            // An unknown or missing replay mode selects the first item.
            cboReplayMode.SelectedIndex = cboReplayMode.Items.IndexOf(XmlHelper.Property(description, "REPLAY_MODE", "")) >= 0 ? cboReplayMode.Items.IndexOf(XmlHelper.Property(description, "REPLAY_MODE", "")) : 0;
            // The fallback replay window ends now and starts FINISH_VALUE hours earlier, so this
            // line must follow the FINISH_VALUE restore. With a finish value of 2, it starts two
            // hours before now.
            datReplayFrom.Value = GetSavedDateTime(XmlHelper.Property(description, "REPLAY_FROM_T", ""), DateTime.Now.AddHours(((double)numFinishValue.Value) * -1.0));
            datReplayTo.Value = GetSavedDateTime(XmlHelper.Property(description, "REPLAY_TO_T", ""), DateTime.Now);
            chkAutoStartReplay.Checked = XmlHelper.Property(description, "AUTO_START_REPLAY", false);
            // The replay auto-start falls back to two hours after market close and is then moved
            // to today, like the race start time.
            timReplayStartTime.Value = GetSavedDateTime(XmlHelper.Property(description, "REPLAY_START_TIME_T", ""), defaultCloseTime.AddHours(2));
            if (timReplayStartTime.Value.Date != DateTime.Now.Date)
            {
                timReplayStartTime.Value = DateTime.Now.Date.Add(timReplayStartTime.Value.TimeOfDay);
            }
            // The list is restored only when it is non-empty, because splitting an empty string
            // would give one empty symbol.
            if (XmlHelper.Property(description, "ADDED_SYMBOL_LIST", "") != "")
            {
                _raceSymbolSetupControl.SymbolList = XmlHelper.Property(description, "ADDED_SYMBOL_LIST", "").Split(',').ToList();
                _raceSymbolSetupControl.AddSymbolControlsFromList();
            }
            // This only sets a flag. The panel and the top-list configuration are opened further
            // down, after the race view exists.
            if (XmlHelper.Property(description, "SHOW_RACE_SETUP", false))
            {
                _openConfigOnLoad = true;
            }
			 // Windows created without an initial sort type use the saved choice; the others
			 // follow the global browser-mode setting. The menu check and the field get the same
			 // value.
			 useBrowserInterfaceToolStripMenuItem.Checked = _useBrowserInterface = 
                 (_initSortType == null) ? XmlHelper.Property(description, "USE_BROWSER_INTERFACE", false) : GlobalDataSettings.RaceBrowserMode;
            // A browser that is not valid overrides everything above, hiding the option and
            // forcing the native view.
            if (!_chromiumRaceControl.IsValidWebBrowser())
            {
                useBrowserInterfaceToolStripMenuItem.Visible = false;
                useBrowserInterfaceToolStripMenuItem.Checked = false;
                _useBrowserInterface = false;
            }
            // Lane sizes apply only to the native view, so the menu item is hidden in browser
            // mode.
            laneSizeToolStripMenuItem.Visible = (_useBrowserInterface == false);
			SetupRaceInterface();
            // ShowHideRaceSetup flips visibility, so the panel opens here only if it was hidden at
            // this point.
            if (chkAutoStartOnLoad.Checked == false || _openConfigOnLoad == true)
            {
                ShowHideRaceSetup();
            }
			 if (_openConfigOnLoad == true)
            {
                ConfigureTopList(true);
            }
            _canAttachToMoneyMachine = XmlHelper.Property(description, "CAN_ATTACH_TO_MONEY_MACHINE", false);
            canAttachToMoneyMachineToolStripMenuItem.Checked = _canAttachToMoneyMachine;
        }
        /// <summary>
        /// Tries time_t first, and only a positive whole number counts. Then it tries en-US "G"
        /// text (short date plus long time). Otherwise it returns the fallback. "0" fails both
        /// parses, and so does an empty string, which returns the fallback.
        /// </summary>
        private DateTime GetSavedDateTime(string savedDateTime, DateTime defaultDateTime)
        {
            if (!string.IsNullOrEmpty(savedDateTime))
            {
                DateTime? dateTimeToReturn = null;
                long timet = 0;
                if (long.TryParse(savedDateTime, out timet) && timet > 0)
                {
                    dateTimeToReturn = ServerFormats.FromTimeT(timet);
                }
                if(dateTimeToReturn == null)
                {
                    var provider = new System.Globalization.CultureInfo("en-US");
                    DateTime dateTime;
                    if (DateTime.TryParseExact(savedDateTime, "G", provider, System.Globalization.DateTimeStyles.None, out dateTime))
                    {
                        dateTimeToReturn = dateTime;
                    }
                }

                if (dateTimeToReturn != null)
                {
                    return (DateTime)dateTimeToReturn;
                }
                return defaultDateTime;
            }
            else
            {
                return defaultDateTime;
            }
        }

        /// <summary>
        /// The pre-save hook runs before the base node is created, and the save hook gets that node
        /// before the race keys are added to it.
        /// </summary>
        public void SaveLayout(XmlNode parent)
        {
            if (PreSaveLayoutCode != null) PreSaveLayoutCode(this);
            XmlNode description = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize, null);
            if (SaveLayoutCode != null) SaveLayoutCode(this, description);
            // CONFIG is written only when a configuration exists. Otherwise the key is left out.
            if (_config != null) XmlHelper.SetProperty(description, "CONFIG", _config);
            XmlHelper.SetProperty(description, "LOCALSORTTYPE", _localSortType.ToString());
            XmlHelper.SetProperty(description, "PINNED", _pinned);
            XmlHelper.SetProperty(description, "REPLACE_CARS", chkReplaceCars.Checked);
            XmlHelper.SetProperty(description, "AUTO_RERUN", chkAutoReRun.Checked);
            XmlHelper.SetProperty(description, "AUTO_START_ON_LOAD", chkAutoStartOnLoad.Checked);
            XmlHelper.SetProperty(description, "AUTO_START_AT_TIME", chkAutoStartAtTime.Checked);
            // Every time picker is stored as time_t, which GetSavedDateTime turns back into a
            // DateTime on restore.
            XmlHelper.SetProperty(description, "START_TIME_T", ServerFormats.ToTimeT(timStartTime.Value));
            XmlHelper.SetProperty(description, "BIGGEST_LOSER_WINS", chkBiggestLoserWins.Checked);
            XmlHelper.SetProperty(description, "GOAL", cboGoal.SelectedItem.ToString());
            XmlHelper.SetProperty(description, "FINISH_VALUE", numFinishValue.Value);
            XmlHelper.SetProperty(description, "RACE_LANES", numRaceLanes.Value);
            XmlHelper.SetProperty(description, "BASED_ON", cboBasedOn.SelectedItem.ToString());
            XmlHelper.SetProperty(description, "SORT_ON", cboSortOn.SelectedItem.ToString());
            XmlHelper.SetProperty(description, "BASED_ON_DELTA_TOTAL", radBasedOnDelta.Checked ? "DELTA" : "TOTAL");
            XmlHelper.SetProperty(description, "SORT_ON_DESCENDING_ASCENDING", radSortOnDescending.Checked ? "DESCENDING" : "ASCENDING");
            XmlHelper.SetProperty(description, "SHOW_TOP_WINNERS", _showTopWinners);
            XmlHelper.SetProperty(description, "DARK_MODE", _darkMode);
            XmlHelper.SetProperty(description, "LANE_SIZE_MODE", _laneSize.ToString());
            XmlHelper.SetProperty(description, "REPLAY_MODE", cboReplayMode.SelectedItem.ToString());
            XmlHelper.SetProperty(description, "AUTO_START_REPLAY", chkAutoStartReplay.Checked);
            XmlHelper.SetProperty(description, "REPLAY_START_TIME_T", ServerFormats.ToTimeT(timReplayStartTime.Value));
            XmlHelper.SetProperty(description, "REPLAY_FROM_T", ServerFormats.ToTimeT(datReplayFrom.Value));
            XmlHelper.SetProperty(description, "REPLAY_TO_T", ServerFormats.ToTimeT(datReplayTo.Value));
            // An empty list is written as an empty string, which Restore treats as having no added
            // symbols.
            if(_raceSymbolSetupControl.SymbolList.Count > 0)
            {
                XmlHelper.SetProperty(description, "ADDED_SYMBOL_LIST", string.Join(",", _raceSymbolSetupControl.SymbolList));
            }
            else
            {
                XmlHelper.SetProperty(description, "ADDED_SYMBOL_LIST", "");
            }
            XmlHelper.SetProperty(description, "USE_BROWSER_INTERFACE", _useBrowserInterface);
            // These derived values are written for the saved file and are not read back by
            // Restore. Each code is wrapped in square brackets.
            XmlHelper.SetProperty(description, "BASED_ON_UNITS", GetBasedOnUnits());
            XmlHelper.SetProperty(description, "SHOW_COMPLIMENT_UNITS", _showComplimentUnits);
            XmlHelper.SetProperty(description, "BASED_ON_CODE", "[" + ConvertCodeToField(GetBasedOnCode()) + "]");
            XmlHelper.SetProperty(description, "BASED_ON_COMPLIMENT_CODE", "[" + ConvertCodeToField(GetBasedOnComplimentCode()) + "]");
            XmlHelper.SetProperty(description, "SORT_ON_CODE", "[" + ConvertCodeToField(GetSortOnCode()) + "]");
            XmlHelper.SetProperty(description, "CAN_ATTACH_TO_MONEY_MACHINE", _canAttachToMoneyMachine);
        }

        /// <summary>
        /// Always writes the same file in the layout directory, so a later save replaces the
        /// earlier default.
        /// </summary>
        private void saveAsDefaultToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("RealTimeStockRace.RightClick.SaveAsDefault", _sendManager);
            string fileName = _layoutManager.Directory + "\\DEFAULT_REAL_TIME_STOCK_RACE.WTI";
            _layoutManager.SaveOne(this, fileName);
        }

        /// <summary>
        /// The dialog's filter and default name prefix come from the FORM_TYPE phrases in the XML
        /// config, with "***" when a phrase is missing.
        /// </summary>
        private void saveAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("TopList.RightClick.SaveAs", _sendManager);
            LayoutManager manager = LayoutManager.Instance();
            using (SaveFileDialog fd = new SaveFileDialog())
            {
                if (manager.Directory != null)
                    fd.InitialDirectory = manager.Directory;
                fd.Filter = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, FORM_TYPE), "PHRASES"), "WINDOW_FILTER"), "TEXT", "***");
                fd.DefaultExt = "WTI";
                string defaultFileName;
                // Until the first save, the suggested name is the prefix plus the short window
                // name. After that, it is the last saved file name without its folder.
                if (_fileNameSaved == null)
                {
                    defaultFileName = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, FORM_TYPE), "PHRASES"), "FILE_PREFIX"), "TEXT", "***") + _shortWindowName;
                }
                else
                {
                    defaultFileName = _fileNameSaved;
                }
                fd.FileName = FileNameMethod.QuoteFileName(defaultFileName);

                if (fd.ShowDialog() == DialogResult.OK)
                {
                    manager.SaveOne(this, fd.FileName);
                    _fileNameSaved = Path.GetFileName(fd.FileName);
                }
            }
        }

        /// <summary>
        /// The start and end arguments take no part in the text. The title is the metadata window
        /// name, or a fixed name when there is none. It is stored as both the short name and the
        /// base title before the suffixes are added.
        /// </summary>
        private void SetTitle(DateTime? start = null, DateTime? end = null)
        {
            StringBuilder sb = new StringBuilder();
            if ((_metaData == null) || (_metaData.WindowName == ""))
            {
                sb.Append("Real-Time Stock Race");
            }
            else
            {
                sb.Append(_metaData.WindowName);
            }
            _shortWindowName = sb.ToString();
            _baseWindowTitle = sb.ToString();
            UpdateWindowTitle();
        }

        private void UpdateWindowTitle()
        {
            string applicationName = _baseWindowTitle;
            // Demo logins get the disclaimer in the title and lose the cloud save option. Any
            // other login turns the option back on.
            if (_connectionMaster.LoginManager.IsDemo)
            {
                applicationName += XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig,
                    "COMMON_PHRASES"), "DEMO_DISCLAIMER"), "TEXT", "***");
                saveOrShareToCloudToolStripMenuItem.Enabled = false;
            }
            else
            {
                saveOrShareToCloudToolStripMenuItem.Enabled = true;
            }
            if (_attachedToMoneyMachine)
            {
                applicationName += " [Attached to Money Machine]";
            }
            Text = applicationName;
            // In dock mode, the hosting form's caption mirrors this title; a null parent is
            // skipped.
            if (_dockPanelMode == true)
            {
                Form dockForm = (Form)Parent;
                if (dockForm != null)
                {
                    dockForm.Text = this.Text;
                }
            }
        }

        public string BaseWindowTitle
        {
            get
            {
                return _baseWindowTitle;
            }
        }
        /// <summary>
        /// Detaches LayoutManager's Opening handler from this form's context menu when the window
        /// closes.
        /// </summary>
        private void RealTimeStockRaceForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            contextMenuStrip1.Opening -= LayoutManager.Instance().contextMenuStrip_Opening;
        }

        private void duplicateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("RealTimeStockRace.RightClick.Duplicate", _sendManager);
            LayoutManager.Instance().Duplicate(this, false, "", "", "");
        }
        private void saveOrShareToCloudToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SaveToCloud.DoIt(_sendManager, this, false);
        }

        /// <summary>
        /// The pinned state is kept in _pinned, which SaveLayout writes as PINNED.
        /// </summary>
        private void pinnedToolStripMenuItem_Click(object sender, EventArgs e)
        {
            pinnedToolStripMenuItem.Checked = !pinnedToolStripMenuItem.Checked;
            _pinned = pinnedToolStripMenuItem.Checked;
        }

        /// <summary>
        /// The lane maximum is recomputed only while no race runs, so the lane limit cannot shrink
        /// in mid-race.
        /// </summary>
        private void RealTimeStockRaceForm_Resize(object sender, EventArgs e)
        {
            if (_raceRunning == false)
            {
                SetMaxLanes();
            }
            // On a restore from minimized during a race, the browser is resized first and the
            // native race control, setup panel, status panel and finish line are then matched to
            // it. The +8, +9 and -3 offsets are fixed margins.
            if (WindowState == FormWindowState.Normal && _prevWindowState == FormWindowState.Minimized)
            {
                if (_raceRunning)
                {
                    _chromiumRaceControl.FixBrowserSize();

                    realTimeStockRaceControl1.Width = _chromiumRaceControl.Width;
                    realTimeStockRaceControl1.Height = _chromiumRaceControl.Height;

                    pnlRaceSetup.Width = _chromiumRaceControl.Width + 8;
                    pnlRaceSetup.Height = _chromiumRaceControl.Height + 9;

                    pnlRaceStatus.Width = btnAddEditSymbols.Left - pnlRaceStatus.Left - 3;

                    pnlFinishLine.Height = _chromiumRaceControl.Height;
                }
                _chromiumRaceControl.FormMinimized = false;
            }
            else if (WindowState == FormWindowState.Minimized)
            {
                _chromiumRaceControl.FormMinimized = true;
            }
            // Keeping the previous state is what lets the next resize tell that the window is
            // coming back from minimized.
            _prevWindowState = WindowState;
        }

        /// <summary>
        /// The maximum is the number of whole lane rows that fit in the race control, but never
        /// below 10. For example, a height of 600 with 40-pixel rows gives 15, while a height of
        /// 300 gives 7 and becomes 10. At the minimum window size it is simply 10.
        /// </summary>
        private void SetMaxLanes()
        {
            if (Size != MinimumSize)
            {
                numRaceLanes.Maximum = Math.Max(Math.Floor((decimal)realTimeStockRaceControl1.Height / (decimal)CalculateLaneRowSize(_laneSize)), 10);
            }
            else
            {
                numRaceLanes.Maximum = 10;
            }
        }

        public void SetSnapToGrid(bool enabled)
        {
            formSnapper1.Enabled = enabled;
            // The Windows 10 size adjustments are set only on enable. Disabling leaves the earlier
            // values in place.
            if (GuiEnvironment.RunningWin10 && enabled)
            {
                formSnapper1.Win10HeightAdjustment = GuiEnvironment.HEIGHT_INCREASE;
                formSnapper1.Win10WidthAdjustment = GuiEnvironment.WIDTH_INCREASE;
            }
        }

        private void picFinishLine_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Tiles the finish-line pattern down the panel. Control 3 is the template, and controls
        /// past index 3 are its copies. The loop runs backward so that removals do not shift
        /// indices it has yet to visit. Copies that still start inside the panel are counted and
        /// their heights summed, and the others are unhooked and disposed. The method expects at
        /// least four controls whenever the panel has any.
        /// </summary>
        private void pnlFinishLine_Resize(object sender, EventArgs e)
        {
            if (pnlFinishLine.Controls.Count > 0)
            {
                int itemsRemoved = 0;
                PictureBox patternLine = pnlFinishLine.Controls[3] as PictureBox;
                int patternHeight = patternLine.Height;
                if (pnlFinishLine.Controls.Count > 4)
                {
                    for (int i = (pnlFinishLine.Controls.Count - 1); i >= 4; i--)
                    {
                        PictureBox pb = pnlFinishLine.Controls[i] as PictureBox;
                        if (pb != null)
                        {
                            if (pb.Top < pnlFinishLine.Height)
                            {
                                itemsRemoved++;
                                patternHeight += pb.Height;
                            }
                            else
                            {
                                pnlFinishLine.Controls.Remove(pb);
                                pb.Click -= picFinishLine_Click;
                                pb.Dispose();
                            }
                        }
                    }
                }
                // New copies fill the height that remains. For a 100-pixel panel with a 20-pixel
                // pattern and no copies, 80 is left, so four boxes are added at tops 20, 40, 60
                // and 80.
                int heightToFill = pnlFinishLine.Height - patternHeight;
                while (heightToFill > 0)
                {
                    itemsRemoved++;
                    PictureBox newPattern = new PictureBox()
                    {
                        Image = patternLine.Image,
                        Width = patternLine.Width,
                        Height = patternLine.Height,
                        Left = patternLine.Left,
                        Top = patternLine.Height * itemsRemoved,
                        SizeMode = patternLine.SizeMode
                    };
                    newPattern.Click += picFinishLine_Click;
                    pnlFinishLine.Controls.Add(newPattern);
                    heightToFill = heightToFill - newPattern.Height;
                }
            }
            if (pnlRaceWinners.Controls.Count > 0)
            {
                // Assumes equal row heights, taken from the first row. For 5 rows of 30 pixels in
                // a 120-pixel finish line with two 20-pixel arrows, the height is min(150, 70),
                // which is 70.
                int totalWinnerHeight = pnlRaceWinners.Controls[0].Height * pnlRaceWinners.Controls.Count;
                pnlRaceWinners.Height = Math.Min(totalWinnerHeight, pnlFinishLine.Height - picWinnersScrollDown.Height - picWinnersScrollUp.Height - 10);
            }
            if(pnlRaceTopWinners.Controls.Count > 0)
            {
                // Label rows have a fixed height. The remaining non-label control adds its own
                // remembered height, plus 2 pixels.
                int totalWinnerHeight = (TOP_WINNER_LABEL_HEIGHT * pnlRaceTopWinners.Controls.OfType<Label>().Count()) + 2 + _lastWinnerControlHeight;
                pnlRaceTopWinners.Height = Math.Min(totalWinnerHeight, pnlFinishLine.Height - picWinnersScrollDown.Height - picWinnersScrollUp.Height - 10);
            }
        }

        /// <summary>
        /// The timer stops itself before the rerun, so each tick gives exactly one restart.
        /// </summary>
        private void ReRunTimer_Tick(object sender, EventArgs e)
        {
            reRunTimer.Stop();
            StartStopRace(false, false, false, false);
        }

        private void clearRaceWinnersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RemoveAllRaceWinners();
        }

        /// <summary>
        /// Progress is the share of the last race's length that has played. With 30 seconds of 120
        /// elapsed, it is 25. Reaching 100 clamps the bar and ends the replay. A run length of zero
        /// gives infinity, which ends it on the first tick.
        /// </summary>
        private void replayTimer_Tick(object sender, EventArgs e)
        {
            if (_replayRunning)
            {
                TimeSpan replayTimeSpan = DateTime.Now - _replayStartTime;
                Double raceProgress = (replayTimeSpan.TotalSeconds/_replaySecondsToRun) * 100 ;
                if(raceProgress >= 100)
                {
                    raceProgress = 100;
                    trckRaceProgress.Value = Convert.ToInt32(raceProgress);
                    StartStopReplay();
                }
                else
                {
                    trckRaceProgress.Value = Convert.ToInt32(raceProgress);
                }
                lblRaceClock.Text = FormatRaceTime(replayTimeSpan.TotalSeconds);
            }
        }

        /// <summary>
        /// Auto-start timers are stopped first, and a live race that is not a historical replay is
        /// stopped before any replay begins.
        /// </summary>
        private void btnReplay_Click(object sender, EventArgs e)
        {
            StopAutoStartTimers();
            if (_raceRunning && !_historicalReplayMode)
            {
                StartStopRace(false, true, false, false);
            }
            // "Last Race" replays locally from the finished race's length. Every other mode
            // switches to historical mode and runs the race again through StartStopRace; only
            // non-Custom modes call SetupReplayMode first.
            if (cboReplayMode.SelectedItem.ToString() == "Last Race")
            {
                StartStopReplay();
                return;
            }
            else
            {
                _historicalReplayMode = true;
                if (cboReplayMode.SelectedItem.ToString() != "Custom")
                {
                    SetupReplayMode(false);
                }
                StartStopRace(false, true, false, false);
            }
        }

        /// <summary>
        /// Toggles the local replay. Starting sets the run length from the last race, locks the
        /// setup controls and starts replayTimer. Stopping reverses that and shows the last lead
        /// symbol as the winner. replayTimer_Tick calls this when progress reaches 100.
        /// </summary>
        public void StartStopReplay()
        {
            if (!_replayRunning) //race replay started
            {
                _replaySecondsToRun = _raceTimeSpan.TotalSeconds;
                _replayStartTime = DateTime.Now;
                _replayRunning = true;
                trckRaceProgress.Value = 0;
                lblRaceClock.Text = FormatRaceTime(0);
                btnReplay.BackgroundImage = Properties.Resources.stop_enabled;
                lblRaceStatus.Text = "Replaying Last Race";
                lblRaceStatus.ForeColor = Color.DarkGreen;
                lblRaceBasedOn.ForeColor = Color.DarkGreen;
                SetDarkModeColors();
                if (pnlRaceSetup.Visible == true) //close the left hand panel for the race
                {
                    ShowHideRaceSetup();
                }
                lblReplayMode.Visible = true;
                DisableSetupControls(); //disable the same controls as with the race
                btnStartStop.Enabled = false;
                btnStartStop.BackgroundImage = Properties.Resources.play_disabled;
                btnAddEditSymbols.Enabled = false;
                HideSymbolSetupPopup();
                replayTimer.Start();
            }
            else
            {
                replayTimer.Stop();
                _replayRunning = false;
                lblReplayMode.Visible = false;
                btnReplay.BackgroundImage = Properties.Resources.replay_enabled;
                lblRaceStatus.Text = "Finished, Winner: " + _leadCarSymbol;
                lblRaceStatus.ForeColor = Color.DarkRed;
                lblRaceBasedOn.ForeColor = Color.DarkRed;
                BackColor = Color.Red;
                EnableSetupControls();
                btnStartStop.Enabled = true;
                btnStartStop.BackgroundImage = Properties.Resources.play_enabled;
                btnAddEditSymbols.Enabled = true;
            }
        }

        private void raceSetupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowHideRaceSetup();
        }

        /// <summary>
        /// When the panel is shown, BringToFront puts it above the race view. The menu text always
        /// offers the opposite action.
        /// </summary>
        private void ShowHideRaceSetup()
        {
            if (pnlRaceSetup.Visible == false)
            {
                pnlRaceSetup.Visible = true;
                pnlRaceSetup.BringToFront();
                raceSetupToolStripMenuItem.Text = "Hide Race Setup";
            }
            else
            {
                pnlRaceSetup.Visible = false;
                raceSetupToolStripMenuItem.Text = "Show Race Setup";
            }
        }

        /// <summary>
        /// Looks for the user's default top-list layout in the layout directory, then for the
        /// application-wide copy in common application data.
        /// </summary>
        private void openTopListToolStripMenuItem_Click(object sender, EventArgs e)
        {

            string defaultFileName = _layoutManager.Directory + "\\DEFAULT_TOPLIST.WTI";
            string defaultFileNameData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                + "\\" + GuiEnvironment.AppNameInternal + "\\DEFAULT_TOPLIST.WTI";
            XmlNode layoutXml = null;
            if (File.Exists(defaultFileName))
            {
                layoutXml = _layoutManager.GetXmlFromFile(defaultFileName);
            }
            //if we haven't created a list or they are using default menu system
            else if (File.Exists(defaultFileNameData))
            {
                layoutXml = _layoutManager.GetXmlFromFile(defaultFileNameData);
            }
            // A loaded layout is given this race's configuration and opened offset from this
            // window by MAX_SAVED_RACE_LANES pixels. Without any default file, a plain top list
            // window opens with the same configuration.
            if (layoutXml != null)
            {
                XmlHelper.SetProperty(XmlHelper.Node(layoutXml, "WINDOW"), "CONFIG", _config);
                XmlHelper.SetProperty(XmlHelper.Node(XmlHelper.Node(layoutXml, "WINDOW"), "BASE"), "Top", Top + MAX_SAVED_RACE_LANES);
                XmlHelper.SetProperty(XmlHelper.Node(XmlHelper.Node(layoutXml, "WINDOW"), "BASE"), "Left", Left + MAX_SAVED_RACE_LANES);
                _layoutManager.Restore(layoutXml, false, false, GuiEnvironment.openInDockWindow, _mainDockPanelName, _mainDockPanelTitle, -200, false);
            }
            else
            {
                TopListForm f = new TopListForm(_connectionMaster, _config, null, null, null);
                GuiEnvironment.SetWindowOpeningPosition(f, this);
                f.Show();
            }
        }

        private void raceStartTimer_Tick(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Any change to the finish value updates the race duration that depends on it.
        /// </summary>
        private void numFinishValue_ValueChanged(object sender, EventArgs e)
        {
            SetRaceMinutes();
        }

        private void cboBasedOn_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetRaceBasedOnLabel();
        }

        /// <summary>
        /// The arrows follow whichever winner list is shown. Both are hidden when that panel has no
        /// vertical scrollbar. The up arrow appears once the panel has scrolled down at all.
        /// </summary>
        private void SetWinnerScrollVisibility()
        {
            if (_showTopWinners)
            {
                if(pnlRaceTopWinners.VerticalScroll.Visible)
                {
                    // The down arrow hides when the bottom pixel of the last top-winner control
                    // lies inside the holder. An empty panel that still has a scrollbar keeps it
                    // visible.
                    if (pnlRaceTopWinners.Controls.Count > 0)
                    {
                        if (pnlRaceWinnersHolder.ClientRectangle.Contains(new Point((pnlRaceTopWinners.Controls[pnlRaceTopWinners.Controls.Count - 1]).Left, (pnlRaceTopWinners.Controls[pnlRaceTopWinners.Controls.Count - 1]).Bottom - 1)))
                        {
                            picWinnersScrollDown.Visible = false;
                        }
                        else
                        {
                            picWinnersScrollDown.Visible = true;
                        }
                    }
                    else
                    {
                        picWinnersScrollDown.Visible = true;
                    }
                    if (pnlRaceTopWinners.VerticalScroll.Value > 0)
                    {
                        picWinnersScrollUp.Visible = true;
                    }
                    else
                    {
                        picWinnersScrollUp.Visible = false;
                    }
                }
                else
                {
                    picWinnersScrollDown.Visible = false;
                    picWinnersScrollUp.Visible = false;
                }
            }
            else
            {
                if (pnlRaceWinners.VerticalScroll.Visible)
                {
                    // For race winners, the first control is the one checked, using the same
                    // bottom-pixel test.
                    if (pnlRaceWinners.Controls.Count > 0)
                    {
                        if (pnlRaceWinnersHolder.ClientRectangle.Contains(new Point((pnlRaceWinners.Controls[0]).Left, (pnlRaceWinners.Controls[0].Bottom - 1))))
                        {
                            picWinnersScrollDown.Visible = false;
                        }
                        else
                        {
                            picWinnersScrollDown.Visible = true;
                        }
                    }
                    else
                    {
                        picWinnersScrollDown.Visible = true;
                    }
                    if (pnlRaceWinners.VerticalScroll.Value > 0)
                    {
                        picWinnersScrollUp.Visible = true;
                    }
                    else
                    {
                        picWinnersScrollUp.Visible = false;
                    }
                }
                else
                {
                    picWinnersScrollDown.Visible = false;
                    picWinnersScrollUp.Visible = false;
                }
            }
        }
    }
}
