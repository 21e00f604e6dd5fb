/*
 * Runs the real-time stock race window's event handling: scrolling and switching the winners
 * panels, auto-starting live races and historical replays from timers, working out replay date
 * ranges, lane sizing, dark mode, browser versus native race display, screenshot sharing and the
 * profit/loss overlay. The handlers share state through form fields such as _raceRunning,
 * _historicalReplayMode, _showTopWinners, _laneSize and _finishMinutes. They flip or read these
 * fields before calling shared helpers like StartStopRace, SetupReplayMode and
 * SetWinnerScrollVisibility. The two auto-start timers poll: each tick stops its timer, acts once
 * the clock has passed the chosen time, and restarts the timer while its checkbox stays checked.
 * Replay ranges flow from the replay-mode combo through SetupReplayMode into CalculateReplayDates,
 * which writes the date pickers.
 */
using HtmlAgilityPack;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using CyleNia.ServerConnection;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.Linq;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    /// <summary>
    /// A window that shows a horizontal bar chart, similar to a stock race. Backed by a RealTimeStockRaceControl, which is a partner to this window.
    /// </summary>
    public partial class RealTimeStockRaceForm :
			Form,
			TopListRequest.Listener,
			ISymbolLinkingChannel,
            ISaveLayout,
            IContextMenuStrip, ISnapToGrid,
            IFont,
        IHandlesStrategies
    {
        #region Event Handlers

        /// <summary>
        /// Handles the winners label scroll up button's click event
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event parameters</param>
        private void picWinnersScrollUp_Click(object sender, EventArgs e)
        {
            // Scrolls up by one row, which is the height of a top-winner label when the top list
            // is shown and otherwise the height of one winner control. A value not above one step
            // is clamped to 0 rather than going negative: with a step of 25, a value of 30 becomes
            // 5, while 20 becomes 0.
            if (_showTopWinners)
            {
                if (pnlRaceTopWinners.VerticalScroll.Value > TOP_WINNER_LABEL_HEIGHT)
                {
                    pnlRaceTopWinners.VerticalScroll.Value =
                        pnlRaceTopWinners.VerticalScroll.Value - TOP_WINNER_LABEL_HEIGHT;
                }
                else
                {
                    pnlRaceTopWinners.VerticalScroll.Value = 0;
                }

                // PerformLayout makes the panel reposition its child controls for the new scroll
                // offset.
                pnlRaceTopWinners.PerformLayout();
            }
            else
            {
                if (pnlRaceWinners.VerticalScroll.Value > _winnerControlHeight)
                {
                    pnlRaceWinners.VerticalScroll.Value = pnlRaceWinners.VerticalScroll.Value - _winnerControlHeight;
                }
                else
                {
                    pnlRaceWinners.VerticalScroll.Value = 0;
                }

                pnlRaceWinners.PerformLayout();
            }

            // Refreshes the up/down arrows, since the scroll position may now be at either end.
            SetWinnerScrollVisibility();
        }

        /// <summary>
        /// Handles the winners label scroll down button's click event
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event parameters</param>
        private void picWinnersScrollDown_Click(object sender, EventArgs e)
        {
            if (_showTopWinners)
            {
                // Steps down only while more than one step remains before Maximum, and otherwise
                // jumps to Maximum. With Maximum 200, a value of 190 and a step of 25, the 10
                // remaining is not more than 25, so the value becomes 200.
                if (pnlRaceTopWinners.VerticalScroll.Maximum - pnlRaceTopWinners.VerticalScroll.Value >
                    TOP_WINNER_LABEL_HEIGHT)
                {
                    pnlRaceTopWinners.VerticalScroll.Value =
                        pnlRaceTopWinners.VerticalScroll.Value + TOP_WINNER_LABEL_HEIGHT;
                }
                else
                {
                    pnlRaceTopWinners.VerticalScroll.Value = pnlRaceTopWinners.VerticalScroll.Maximum;
                }

                pnlRaceTopWinners.PerformLayout();
            }
            else
            {
                if (pnlRaceWinners.VerticalScroll.Maximum - pnlRaceWinners.VerticalScroll.Value > _winnerControlHeight)
                {
                    pnlRaceWinners.VerticalScroll.Value = pnlRaceWinners.VerticalScroll.Value + _winnerControlHeight;
                }
                else
                {
                    pnlRaceWinners.VerticalScroll.Value = pnlRaceWinners.VerticalScroll.Maximum;
                }

                pnlRaceWinners.PerformLayout();
            }

            SetWinnerScrollVisibility();
        }

        /// <summary>
        /// Handles the resize event for the race winners panel
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event parameters</param>
        private void pnlRaceWinners_Resize(object sender, EventArgs e)
        {
            // The holder follows the full winners panel only while that panel is the one shown, so
            // resizing the hidden panel leaves the holder alone.
            if (!_showTopWinners)
            {
                pnlRaceWinnersHolder.Height = pnlRaceWinners.Height;

                SetWinnerScrollVisibility();
            }
        }

        private void showTopWinnersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _showTopWinners = !_showTopWinners;

            ShowHideTopRaceWinners();
        }

        /// <summary>
        /// Swaps which winners panel is visible and enabled, and updates the menu text to offer the
        /// other mode.
        /// </summary>
        private void ShowHideTopRaceWinners()
        {
            if (_showTopWinners)
            {
                pnlRaceWinners.Visible = false;
                pnlRaceWinners.Enabled = false;

                pnlRaceTopWinners.Visible = true;
                pnlRaceTopWinners.Enabled = true;

                // The resize handler is called directly so the holder height and scroll arrows
                // match the newly shown panel; its null event arguments are not used.
                pnlRaceTopWinners_Resize(pnlRaceTopWinners, null);

                // Top winners take a red palette when the biggest loser wins and a green one
                // otherwise.
                pnlRaceTopWinners.ForeColor = chkBiggestLoserWins.Checked
                    ? Color.FromArgb(246, 170, 148)
                    : Color.GreenYellow;
                pnlRaceTopWinners.BackColor = chkBiggestLoserWins.Checked
                    ? Color.FromArgb(174, 0, 18)
                    : Color.DarkGreen;

                showTopWinnersToolStripMenuItem.Text = "Show All Winners";
            }
            else
            {
                pnlRaceTopWinners.Visible = false;
                pnlRaceTopWinners.Enabled = false;

                pnlRaceWinners.Visible = true;
                pnlRaceWinners.Enabled = true;

                pnlRaceWinners_Resize(pnlRaceWinners, null);

                // The label offers the top-winner view; the count in it is the literal 10.
                showTopWinnersToolStripMenuItem.Text =
                    String.Format("Show Top {0} Winners", 10);
            }
        }

        /// <summary>
        /// Mirror of pnlRaceWinners_Resize for the top-winners panel, active only while that panel
        /// is shown.
        /// </summary>
        private void pnlRaceTopWinners_Resize(object sender, EventArgs e)
        {
            if (_showTopWinners)
            {
                pnlRaceWinnersHolder.Height = pnlRaceTopWinners.Height;

                SetWinnerScrollVisibility();
            }
        }

        /// <summary>
        /// Event handler that handles the click event on the symbol labels
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event parameters</param>
        private void labelSymbol_Click(object sender, EventArgs e)
        {
            Label symbolLabel = sender as Label;
            if (symbolLabel != null)
            {
                // The symbol lives in the label's Tag and is sent to linked windows with no extra
                // data.
                string symbol = symbolLabel.Tag.ToString();
                SendToExternalLinking(symbol, null);
            }
        }

        private void RealTimeStockRaceForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The running flag is cleared first, and then every timer is stopped so that no tick
            // fires against a closing form.
            _raceRunning = false;

            raceTimer.Stop();
            reRunTimer.Stop();
            replayTimer.Stop();
            raceStartTimer.Stop();
            raceAutoStartTimer.Stop();
            replayAutoStartTimer.Stop();

            // The browser control is cleaned up only when it is the active display.
            if (_useBrowserInterface)
            {
                _chromiumRaceControl.Cleanup();
            }

            // Live lane data feeds are stopped only when fast updates are on outside historical
            // replay.
            if (_enableFastUpdates && !_historicalReplayMode)
            {
                StopAllRaceLaneTopListDataFeeds();
            }

            if (_configurationWindowManager != null)
            {
                _configurationWindowManager.Abandon();
                // Clearing the reference makes the null check skip the manager on any later pass
                // through this handler.
                _configurationWindowManager = null;
            }
        }

        private void chkAutoStartOnLoad_CheckedChanged(object sender, EventArgs e)
        {
            // The two auto-start options are mutually exclusive. Unchecking the other box raises
            // its own CheckedChanged, but that handler acts only when both boxes are checked, so
            // the exchange does not loop.
            if (chkAutoStartAtTime.Checked && chkAutoStartOnLoad.Checked)
            {
                chkAutoStartAtTime.Checked = false;
            }
        }

        private void chkAutoStartAtTime_CheckedChanged(object sender, EventArgs e)
        {
            if (chkAutoStartOnLoad.Checked && chkAutoStartAtTime.Checked)
            {
                chkAutoStartOnLoad.Checked = false;
            }

            // The race auto-start timer runs only when the option is checked and both a basis and
            // a sort selection are chosen; otherwise it is stopped.
            if (chkAutoStartAtTime.Checked && cboBasedOn.SelectedItem != null && cboSortOn.SelectedItem != null)
            {
                raceAutoStartTimer.Start();
            }
            else
            {
                raceAutoStartTimer.Stop();
            }
            // Brings the menu item that restarts the auto-run timers in line with the new checkbox
            // state.
            ShowHideRestartAutoRunMenuItem();
        }

        private void raceAutoStartTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped while the tick runs and restarted at the end only if the option
            // is still checked. It therefore acts as a poll, and a slow tick cannot overlap the
            // next one.
            raceAutoStartTimer.Stop();

            if (chkAutoStartAtTime.Checked)
            {
                if (!_raceRunning || (_raceRunning && _historicalReplayMode)) // not already running or in replay mode
                {
                    // add check for replayAutoStartTimer
                    if (!chkAutoStartReplay.Checked || !(DateTime.Now.TimeOfDay >= timReplayStartTime.Value.TimeOfDay || GuiEnvironment.IsMarketClosed(DateTime.UtcNow)))
                    {
                        // This point is reached only when replay auto-start is off, or when the
                        // replay window has not arrived (before the replay start time and the
                        // market not closed), so live auto-start gives way to a replay that is
                        // due. The live race starts once the current time of day reaches the
                        // chosen start time.
                        if (DateTime.Now.TimeOfDay >= timStartTime.Value.TimeOfDay)
                        {
                            // A running replay is ended first. This call happens while the replay
                            // flag is still set, and the later call runs with replay mode cleared
                            // to start the live race.
                            if (_raceRunning && _historicalReplayMode)
                            {
                                StartStopRace(false, true, false, false);
                            }

                            _historicalReplayMode = false;

                            StartStopRace(false, true, false, false);
                        }
                    }
                }
            }

            if (chkAutoStartAtTime.Checked)
            {
                raceAutoStartTimer.Start();
            }
        }

        private void replayAutoStartTimer_Tick(object sender, EventArgs e)
        {
            // Same poll pattern as the race timer: the timer is stopped during the tick and
            // restarted at the end while replay auto-start stays checked.
            replayAutoStartTimer.Stop();

            if (chkAutoStartReplay.Checked)
            {
                if (!_raceRunning || (_raceRunning && !_historicalReplayMode)) // not already running a replay
                {
                    // A replay starts once the replay start time of day is reached, or at any time
                    // the market is reported closed. A live race in progress is ended first. Then
                    // replay mode is set and the range is built before the race is started again.
                    if (DateTime.Now.TimeOfDay >= timReplayStartTime.Value.TimeOfDay || GuiEnvironment.IsMarketClosed(DateTime.UtcNow))
                    {
                        if (_raceRunning)
                        {
                            StartStopRace(false, true, false, false);
                        }

                        _historicalReplayMode = true;

                        // Passing true ignores the replay-mode combo and replays the last whole
                        // market day from open to close.
                        SetupReplayMode(true);
                        
                        StartStopRace(false, true, false, false);
                    }
                }
            }

            if (chkAutoStartReplay.Checked)
            {
                replayAutoStartTimer.Start();
            }
        }

        private void datReplayFrom_ValueChanged(object sender, EventArgs e)
        {
        }

        private void datReplayTo_ValueChanged(object sender, EventArgs e)
        {
            // Only edits made in Custom mode are checked. While _settingReplayDates is set, the
            // check is skipped.
            if (cboReplayMode.SelectedItem.ToString() == "Custom" && !_settingReplayDates)
            {
                // To must be strictly later than From, so an equal time is rejected too. When
                // accepted, the stored span is in hours: From 09:30 and To 16:00 give 6.5.
                if (datReplayTo.Value <= datReplayFrom.Value)
                {
                    OkForm errMsg = new OkForm("Real-Time Stock Race", "Replay To must be after Replay From.");
                    errMsg.ShowDialog();

                    // Setting the value raises this handler again. With To now five minutes after
                    // From, the check passes and _finishMinutes becomes about 0.083.
                    datReplayTo.Value = datReplayFrom.Value.AddMinutes(5);
                    return;
                }

                // calc _finishMinutes...
                _finishMinutes = Convert.ToDecimal((datReplayTo.Value - datReplayFrom.Value).TotalHours);
            }
        }

        /// <summary>
        /// Finds the replay end by adding finishValue hours to the start, so a start of 09:30 with
        /// 6.5 ends at 16:00. With marketTime true both pickers are written; otherwise only To is
        /// set, and the caller has already placed From.
        /// </summary>
        private void CalculateReplayDates(DateTime replayFrom, decimal finishValue, bool marketTime)
        {
            DateTime replayTo = replayFrom.AddHours((double)finishValue);

            if (marketTime)
            {
                datReplayFrom.Value = replayFrom;
                datReplayTo.Value = replayTo;
            }
            else
            {
                // In Custom mode, writing To can raise datReplayTo_ValueChanged, which recomputes
                // _finishMinutes from the pickers.
                datReplayTo.Value = replayTo;
            }
        }

        /// <summary>
        /// Returns a moment on the most recent market day whose session is complete. Today counts
        /// only when the market is not closed today and it is already post-market. Otherwise the
        /// date steps back one day, and keeps stepping while IsMarketClosed reports that day
        /// closed. The time of day is carried over unchanged from now.
        /// </summary>
        private DateTime CalculateLastWholeMarketDay()
        {
            DateTime lastWholeMarketDay = GuiEnvironment.GetNowInLocalTimeZone();

            if (GuiEnvironment.IsMarketClosed(lastWholeMarketDay) || !GuiEnvironment.IsPostMarket(lastWholeMarketDay))
            {
                lastWholeMarketDay = lastWholeMarketDay.AddDays(-1);

                // If IsMarketClosed reports weekends as closed, a Monday morning steps back to
                // Sunday, then Saturday, and stops on Friday.
                while (GuiEnvironment.IsMarketClosed(lastWholeMarketDay))
                {
                    lastWholeMarketDay = lastWholeMarketDay.AddDays(-1);
                }
            }
            return lastWholeMarketDay;
        }

        /// <summary>
        /// Fills _finishMinutes with the replay length in hours and sets the replay pickers for the
        /// chosen mode; replayLastMarketDay overrides the combo.
        /// </summary>
        private void SetupReplayMode(bool replayLastMarketDay = false)
        {
            if (replayLastMarketDay)
            {
                DateTime lastWholeMarketDay = CalculateLastWholeMarketDay();

                // The length is that day's close minus its open, so a 09:30 to 16:00 session gives
                // 6.5, and the range then starts at that day's open.
                _finishMinutes = Convert.ToDecimal(GuiEnvironment.GetMarketCloseLocalTime(lastWholeMarketDay).Subtract(GuiEnvironment.GetMarketOpenLocalTime(lastWholeMarketDay)).TotalHours);
                CalculateReplayDates(GuiEnvironment.GetMarketOpenLocalTime(lastWholeMarketDay), _finishMinutes, true);
            }
            else
            {
                // Custom starts at today's market open and takes its length from numFinishValue,
                // so only To is calculated. A combo text that matches none of the three modes
                // leaves the pickers and _finishMinutes unchanged.
                if (cboReplayMode.SelectedItem.ToString() == "Custom")
                {
                    datReplayFrom.Value = GuiEnvironment.GetMarketOpenLocalTime();
                    _finishMinutes = numFinishValue.Value;

                    CalculateReplayDates(datReplayFrom.Value, _finishMinutes, false);
                }
                else if (cboReplayMode.SelectedItem.ToString() == "Today")
                {
                    // Today uses the current day's full open-to-close length starting at its open,
                    // whether or not the session has ended.
                    DateTime today = GuiEnvironment.GetNowInLocalTimeZone();

                    _finishMinutes = Convert.ToDecimal(GuiEnvironment.GetMarketCloseLocalTime(today).Subtract(GuiEnvironment.GetMarketOpenLocalTime(today)).TotalHours);
                    CalculateReplayDates(GuiEnvironment.GetMarketOpenLocalTime(today), _finishMinutes, true);
                }
                else if (cboReplayMode.SelectedItem.ToString() == "Last Trading Day")
                {
                    // Same calculation as the replayLastMarketDay branch above.
                    DateTime lastWholeMarketDay = CalculateLastWholeMarketDay();

                    _finishMinutes = Convert.ToDecimal(GuiEnvironment.GetMarketCloseLocalTime(lastWholeMarketDay).Subtract(GuiEnvironment.GetMarketOpenLocalTime(lastWholeMarketDay)).TotalHours);
                    CalculateReplayDates(GuiEnvironment.GetMarketOpenLocalTime(lastWholeMarketDay), _finishMinutes, true);
                }
            }
        }

        private void HistoryRequest_TopListData(List<CyleNia.MiscSupport.RowData> rows, DateTime? start, DateTime? end, TopList sender)
        {
            // The work is posted to the form's thread through BeginInvokeIfRequired before it
            // touches any control.
            MiscHelper.BeginInvokeIfRequired(
                this,
                () =>
                {
                    // Rows from a request other than the current _historyRequest are dropped, so a
                    // replaced request cannot feed its rows into the race.
                    if (_historyRequest != sender)
                        return;

                    OnRowData(rows, start, end);
                }
            );
        }

        private void HistoryRequest_TopListStatus(TopList sender)
        {
            MiscHelper.BeginInvokeIfRequired(
                this,
                () =>
                {
                    // Status from a request other than the current one is ignored; for the current
                    // one, its TopListInfo is passed on as metadata.
                    if (sender != _historyRequest)
                        return;
                    OnMetaData(_historyRequest.TopListInfo);
                }
            );
        }

        private void cboReplayMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The date pickers and their labels are shown and enabled only for Custom; a null
            // selection counts as not Custom.
            if (cboReplayMode.SelectedItem != null && cboReplayMode.SelectedItem.ToString() == "Custom")
            {
                lblReplayFrom.Visible = true;
                lblReplayTo.Visible = true;
                datReplayFrom.Visible = true;
                datReplayFrom.Enabled = true;
                datReplayTo.Visible = true;
                datReplayTo.Enabled = true;
            }
            else
            {
                lblReplayFrom.Visible = false;
                lblReplayTo.Visible = false;
                datReplayFrom.Visible = false;
                datReplayFrom.Enabled = false;
                datReplayTo.Visible = false;
                datReplayTo.Enabled = false;
            }

            // Recomputes the replay range for the newly chosen mode.
            SetupReplayMode();
        }

        private void chkAutoStartReplay_CheckedChanged(object sender, EventArgs e)
        {
            // Same guard as the race auto-start checkbox: both a basis and a sort selection are
            // needed before the replay timer runs.
            if (chkAutoStartReplay.Checked && cboBasedOn.SelectedItem != null && cboSortOn.SelectedItem != null)
            {
                replayAutoStartTimer.Start();
            }
            else
            {
                replayAutoStartTimer.Stop();
            }
            ShowHideRestartAutoRunMenuItem();
        }

        public void ShowTopRaceWinnersPopup(Control control, string symbol1, Color symbol1Color, string symbol2, Color symbol2Color, string symbol3, Color symbol3Color)
        {
            // The popup opens at the right edge of the given control, level with its top, and is
            // then filled with the three symbols and their colors. Focus then moves into the popup
            // and its control.
            _raceTopWinnersPopup.Show(control, control.Width, 0);
            _raceTopWinnersControl.SetWinners(this, symbol1, symbol1Color, symbol2, symbol2Color, symbol3, symbol3Color);
            _raceTopWinnersPopup.Focus();
            _raceTopWinnersControl.Focus();
        }

        private void timReplayStartTime_Validating(object sender, CancelEventArgs e)
        {
            // A start time earlier than the market close is replaced with the close instead of
            // cancelling validation, so e.Cancel stays false and focus can leave the picker.
            DateTime marketClose = GuiEnvironment.GetMarketCloseLocalTime();
            if (timReplayStartTime.Value < marketClose)
            {
                OkForm errMsg = new OkForm("Real-Time Stock Race", "Replay Start Time cannot be before market close time.");
                errMsg.ShowDialog();

                timReplayStartTime.Value = marketClose;
            }
        }

        private void radBasedOnTotal_CheckedChanged(object sender, EventArgs e)
        {
            // Switching the basis refreshes the sort options, with false passed to SetSortOn.
            SetSortOn(false);
        }

        private void btnAddEditSymbols_Click(object sender, EventArgs e)
        {
            ShowSymbolSetupPopup(pnlRaceSetup);
        }

        private void ShowSymbolSetupPopup(Control control)
        {
            // Opens the symbol setup popup against the right edge of the given control and gives
            // it focus.
            _raceSymbolSetupPopup.Show(control, control.Width, 0);
            _raceSymbolSetupPopup.Focus();
            _raceSymbolSetupControl.Focus();
        }

        public void HideSymbolSetupPopup()
        {
            _raceSymbolSetupPopup.Close();
        }

        /// <summary>
        /// Adds up RaceLanes over every open, undisposed race window, this one included, and
        /// reports whether the total is above the global limit; a limit of zero or less turns the
        /// check off. With a limit of 50, three windows of 20 lanes total 60 and return true, while
        /// exactly 50 returns false.
        /// </summary>
        private bool RaceLaneThresholdExceeded()
        {
            if (GlobalDataSettings.RaceLaneThreshold > 0)
            {
                int raceLaneCount = 0;
                // ToList takes a snapshot of the open forms before the loop runs.
                foreach (RealTimeStockRaceForm raceForm in Application.OpenForms.OfType<RealTimeStockRaceForm>().Where(x => !x.IsDisposed).ToList())
                {
                    RealTimeStockRaceForm raceFormTarget = raceForm;
                    if (raceFormTarget != null)
                    {
                        raceLaneCount += raceFormTarget.RaceLanes;
                    }
                }

                if (raceLaneCount > GlobalDataSettings.RaceLaneThreshold)
                {
                    return true;
                }
                return false;
            }
            return false;
        }
        private void darkModeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ToggleDarkMode();
        }

        /// <summary>
        /// Flips the mode, keeps the menu check in step, and then repaints the colors.
        /// </summary>
        private void ToggleDarkMode()
        {
            _darkMode = !_darkMode;

            darkModeToolStripMenuItem.Checked = _darkMode;

            SetDarkModeColors();
        }

        private void smallToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _laneSize = LaneSizeMode.Small;
            SetLaneSize();
        }

        private void normalToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _laneSize = LaneSizeMode.Normal;
            SetLaneSize();
        }

        private void largeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _laneSize = LaneSizeMode.Large;
            SetLaneSize();
        }

        /// <summary>
        /// Checks exactly one lane-size menu item to match _laneSize. The size is then applied to
        /// lanes only while a race or replay runs; otherwise it is just kept in _laneSize.
        /// </summary>
        private void SetLaneSize()
        {
            if (_laneSize == LaneSizeMode.Small)
            {
                smallToolStripMenuItem.Checked = true;
                normalToolStripMenuItem.Checked = false;
                largeToolStripMenuItem.Checked = false;
            }
            else if (_laneSize == LaneSizeMode.Normal)
            {
                normalToolStripMenuItem.Checked = true;
                smallToolStripMenuItem.Checked = false;
                largeToolStripMenuItem.Checked = false;
            }
            else if (_laneSize == LaneSizeMode.Large)
            {
                largeToolStripMenuItem.Checked = true;
                smallToolStripMenuItem.Checked = false;
                normalToolStripMenuItem.Checked = false;
            }

            if (_raceRunning || _replayRunning)
            {
                // RaceLaneControl
                foreach (Control c in realTimeStockRaceControl1.Controls)
                {
                    RaceLaneControl control = c as RaceLaneControl;
                    if (control != null)
                    {
                        control.LaneSize = _laneSize;
                    }
                }

                // Removed controls
                foreach (RaceLaneControl control in _removedRaceLaneControls)
                {
                    // Lanes held in _removedRaceLaneControls are resized as well, so they also
                    // carry the current size.
                    control.LaneSize = _laneSize;
                }

                // The race control gets the new size last and then lays out all its lanes with it.
                realTimeStockRaceControl1.LaneSize = _laneSize;
                realTimeStockRaceControl1.ResizeAllRaceCarLanes();
            }
        }

        /// <summary>
        /// Row height for a lane is LANE_HEIGHT for Small or any other value, 1.5 times that for
        /// Normal and 2 times for Large. Convert.ToInt32 rounds halves to even, so a base of 15
        /// gives 22 for Normal, not 23.
        /// </summary>
        public static int CalculateLaneRowSize(LaneSizeMode laneSize)
        {
            int laneRowSize = LANE_HEIGHT;

            if (laneSize == LaneSizeMode.Normal)
            {
                laneRowSize = Convert.ToInt32(Convert.ToDouble(LANE_HEIGHT) * 1.5);
            }
            else if (laneSize == LaneSizeMode.Large)
            {
                laneRowSize = Convert.ToInt32(Convert.ToDouble(LANE_HEIGHT) * 2);
            }
            return laneRowSize;
        }

        /// <summary>
        /// Returns a new Font that the caller owns: a copy of originalFont for Small, or the same
        /// family and style scaled by 1.5 or 2 for Normal and Large, so a 9 point font becomes 13.5
        /// or 18 points.
        /// </summary>
        public static Font CalculateLaneFontSize(Font originalFont, LaneSizeMode laneSize)
        {
            Font sizedFont = new Font(originalFont, originalFont.Style);

            if (laneSize == LaneSizeMode.Normal)
            {
                sizedFont = new Font(originalFont.FontFamily, originalFont.Size * 1.5f, originalFont.Style);
            }
            else if (laneSize == LaneSizeMode.Large)
            {
                sizedFont = new Font(originalFont.FontFamily, originalFont.Size * 2f, originalFont.Style);
            }
            return sizedFont;
        }


        private void SetDarkModeColors()
        {
            // The form background changes only while a race or replay runs. The labels, setup
            // panel and share icon follow the mode at all times.
            if (_raceRunning || _replayRunning)
            {
                if (_darkMode)
                {
                    BackColor = DarkModeBackground;
                }
                else
                {
                    BackColor = Color.LimeGreen;
                }
            }

            if (_darkMode)
            {
                lblRaceClock.ForeColor = Color.White;
                lblRaceMinutes.ForeColor = Color.White;
                lblReplayMode.ForeColor = Color.White;

                pnlRaceSetup.ForeColor = Color.White;
                pnlRaceSetup.BackColor = RealTimeStockRaceForm.DarkModeTrackColor;

                // change share icon to white
                btnShare.BackgroundImage = Properties.Resources.chart_toolbar_camera_white;
            }
            else
            {
                lblRaceClock.ForeColor = Color.Black;
                lblRaceMinutes.ForeColor = Color.Black;
                lblReplayMode.ForeColor = Color.Black;

                pnlRaceSetup.ForeColor = Color.Black;
                pnlRaceSetup.BackColor = Color.Transparent;

                // change share icon back to black
                btnShare.BackgroundImage = Properties.Resources.chart_toolbar_camera_black;
            }
        }
        private void btnConfigure_Click(object sender, EventArgs e)
        {
            // The auto-start timers are stopped before the configuration opens, so a tick cannot
            // start a race while the setup is being edited.
            StopAutoStartTimers();
            ConfigureTopList(false);
        }
        public void selectTheFont()
        {
            // Only the context menu takes the global font here.
            contextMenuStrip1.Font = GuiEnvironment.FontSettings;
        }

        private void showChromeDevToolsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _chromiumRaceControl.ShowDevTools();
        }

        private void useBrowserInterfaceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Any live race or replay is stopped before the display switches.
            if (_raceRunning)
            {
                StartStopRace(false, true, false, false);
            }

            if (_replayRunning)
            {
                StartStopReplay();
            }

            // The mode toggles only when the browser is usable; otherwise it is forced off,
            // whatever its prior state.
            if (_chromiumRaceControl.IsValidWebBrowser())
            {
                _useBrowserInterface = !_useBrowserInterface;
            }
            else
            {
                _useBrowserInterface = false;
            }

            // The chained assignment writes the global setting and the menu check in one step.
            // Lane sizes apply to the native lane controls, so that menu is hidden in browser
            // mode.
            useBrowserInterfaceToolStripMenuItem.Checked = GlobalDataSettings.RaceBrowserMode = _useBrowserInterface;
            laneSizeToolStripMenuItem.Visible = !_useBrowserInterface;

            SetupRaceInterface();
        }

        private void SetupRaceInterface()
        {
            // The inner assignment sets the browser control's visibility and the native race
            // control takes the opposite, so exactly one of the two is shown.
            realTimeStockRaceControl1.Visible = !(_chromiumRaceControl.Visible = _useBrowserInterface);
        }

        private void btnShare_Click(object sender, EventArgs e)
        {
            // The button stays disabled until the handler finishes, so a second click cannot start
            // another share.
            btnShare.Enabled = false;

            // The cloud id is whatever follows CLOUD_LINK_CODE in the link returned by
            // SaveToCloud.DoIt, or empty when the code is absent.
            string shareUri = SaveToCloud.DoIt(_sendManager, this, true);
            string cloudId = "";
            if (shareUri.Contains(CLOUD_LINK_CODE))
            {
                cloudId = shareUri.Substring(shareUri.IndexOf(CLOUD_LINK_CODE) + CLOUD_LINK_CODE.Length);
            }

            // The main panel is drawn into a bitmap of its own size.
            Bitmap bmp = new Bitmap(pnlMain.Width, pnlMain.Height);
            pnlMain.DrawToBitmap(bmp, pnlMain.ClientRectangle);

            // In browser mode, the browser control's own image is laid over that capture at the
            // control's location plus one pixel each way.
            if (_useBrowserInterface)
            {
                Bitmap bmp2 = _chromiumRaceControl.GetBitmap();
                Point position = new Point(_chromiumRaceControl.Location.X + 1, _chromiumRaceControl.Location.Y + 1);
                bmp = MergeBitmaps(bmp, bmp2, position);
            }

            Dictionary<string, string> imageData = new Dictionary<string, string>();

            imageData.Add("title", this.Text);
            imageData.Add("source", "stockrace");
            imageData.Add("cloud_code", cloudId);

            // The tick count gives each file name a distinct suffix; the title, source tag and
            // cloud id travel with the image.
            ScreenshotSharingDialog.ShowDialog(bmp, "RTSR_" + DateTime.Now.Ticks.ToString(), imageData, ScreenshotSharingDialog.ScreenSharingType.StockRace);

            btnShare.Enabled = true;
        }

        /// <summary>
        /// Draws bottomBitmap at the origin and topBitmap at topPoint on a canvas as wide and as
        /// tall as the larger of the two; any part of the top image past the canvas edge is cut
        /// off. A bottom of 800 by 600 and a top of 780 by 580 at (11, 11) give an 800 by 600
        /// result with the top fully inside.
        /// </summary>
        private Bitmap MergeBitmaps(Bitmap bottomBitmap, Bitmap topBitmap, Point topPoint)
        {
            Bitmap mergedBitmap = new Bitmap(Math.Max(bottomBitmap.Width, topBitmap.Width), Math.Max(bottomBitmap.Height, topBitmap.Height));

            using (Graphics gr = Graphics.FromImage(mergedBitmap))
            {
                gr.DrawImage(bottomBitmap, Point.Empty);
                gr.DrawImage(topBitmap, topPoint);
            }

            return mergedBitmap;
        }

        public bool StrategyContainsPrivateList()
        {
            // The null-conditional call yields null when no symbol list cache manager is returned,
            // and that null is passed on to the check.
            List<SymbolListsCacheManager.SymbolListInfo> allLists = GuiEnvironment.GetSymbolListsCacheManager(_connectionMaster)?.GetSymbolLists();

            return HandlesStrategyUtils.StrategyConfigContainsPrivateList(_config, allLists);
        }

        #endregion Event Handlers

        private void restartAutoRunReplayToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Restarts only the timers whose option is checked but which are not running, such as
            // one stopped when the configuration was opened.
            if (chkAutoStartAtTime.Checked && !raceAutoStartTimer.Enabled)
            {
                raceAutoStartTimer.Start();
            }

            if (chkAutoStartReplay.Checked && !replayAutoStartTimer.Enabled)
            {
                replayAutoStartTimer.Start();
            }
        }

        private void showAutoProfitLossControlToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _showAutoProfitLossControl = !_showAutoProfitLossControl;
            ShowHideAutoProfitLossControl();
            // Toggling the overlay also clears the current race winners.
            RemoveAllRaceWinners();
        }

        private void ShowHideAutoProfitLossControl()
        {
            if (_showAutoProfitLossControl)
            {
                // The overlay is created on first show and again after each hide, since hiding
                // drops the reference.
                if (_autoProfitLossControl == null)
                {
                    _autoProfitLossControl = new AutoProfitLossControl();
                }

                pnlMain.Controls.Add(_autoProfitLossControl);

                _autoProfitLossControl.Left = 5;
                // The overlay is placed 5 pixels in from the bottom-left of the main panel and
                // anchored there, so it stays in that corner as the panel resizes. BringToFront
                // keeps it above the race display.
                _autoProfitLossControl.Top = pnlMain.Bottom - _autoProfitLossControl.Height - 5;
                _autoProfitLossControl.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                _autoProfitLossControl.BringToFront();

                // The browser race control receives the overlay and switches its profit/loss
                // manager on; hiding reverses both.
                _chromiumRaceControl.ProfitLossControl = _autoProfitLossControl;
                _chromiumRaceControl.AutoProfitLossManagerEnabled = true;
            }
            else
            {
                pnlMain.Controls.Remove(_autoProfitLossControl);
                _autoProfitLossControl = null;

                _chromiumRaceControl.ProfitLossControl = null;
                _chromiumRaceControl.AutoProfitLossManagerEnabled = false;
            }
        }

        private void canAttachToMoneyMachineToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Copies the menu item's check state at the time of the click.
            _canAttachToMoneyMachine = canAttachToMoneyMachineToolStripMenuItem.Checked;
        }

        private void btnLaunchMoneyMachine_Click(object sender, EventArgs e)
        {
            GuiEnvironment.LaunchMoneyMachineFromRace(this);
        }

        /// <summary>
        /// Sets the launch button's Enabled state to the given value.
        /// </summary>
        public void EnableDisableLaunchMoneyMachineButton(bool enable)
        {
            if (enable)
            {
                btnLaunchMoneyMachine.Enabled = true;
            }
            else
            {
                btnLaunchMoneyMachine.Enabled = false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on an explicit Dispose call, before the base
            // form does its own cleanup.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
