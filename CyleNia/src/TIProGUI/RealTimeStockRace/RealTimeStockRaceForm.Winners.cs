/*
 * Shows the winners of a stock race on the form, and also runs the race clock, the sort and goal
 * settings, layout restore, symbol linking and the context menu. In the normal path, AddRaceWinner
 * creates a RaceWinnerControl on the form and starts its move. When the move ends, the control's
 * FinishMoveAction takes it into pnlRaceWinners at the top, shifts older entries down and rebuilds
 * the ranked top-ten list from the _raceWinners counts. In profit/loss mode,
 * AddUpdateRaceWinnerProfitLoss keeps one entry per symbol and re-sorts by profit after each
 * insertion. RemoveAllRaceWinners removes both panels' contents and clears _raceWinners.
 * raceTimer_Tick runs its work on the UI thread to drive the clock, the start countdown and
 * historical replay.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.TIProGUI.RealTimeStockRace;
using CyleNia.XML;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    public partial class RealTimeStockRaceForm : Form, TopListRequest.Listener, ISymbolLinkingChannel, ISaveLayout, IContextMenuStrip, ISnapToGrid, IFont, IHandlesStrategies
    {
        #region Race Winners

        /// <summary>
        /// Returns without adding anything while the auto profit/loss control is shown, or when the
        /// lead car has no based-on value.
        /// </summary>
        private void AddRaceWinner()
        {
            if (_showAutoProfitLossControl)
                return;

            // In historical replay with auto re-run, a symbol already in _raceWinners gets no new
            // animated entry; only the count and the top-winners list are refreshed.
            if (_historicalReplayMode && chkAutoReRun.Checked && _raceWinners.ContainsKey(_leadCarSymbol))
            {
                int raceWinnerCount = SetGetRaceWinnerCount();
                ShowHideTopRaceWinners();
                AddTopRaceWinner();
                SetWinnerScrollVisibility();
                return;
            }

            if (_leadCarBasedOn.HasValue)
            {
                // Form coordinates of the top of the winners column, just below the scroll-up
                // arrow; the constructor gets this together with pnlRaceStatus.Location.
                var startPoint = new Point(pnlFinishLine.Left + pnlRaceWinners.Left,
                    pnlFinishLine.Top + pnlRaceWinners.Top + picWinnersScrollUp.Height);
                
                int raceWinnerCount = SetGetRaceWinnerCount();

                string basedOnUnits = GetBasedOnUnits();

                // Puts "$" before the number or "%" after it, depending on the units, and uses the
                // CheckMBT text when it is non-empty. Example: 12.5 with "%" units and an empty
                // CheckMBT result gives "12.50%" under a culture with two number decimals.
                string basedOnValue = (basedOnUnits == "$" ? basedOnUnits : "") +
                                  (RaceLaneControl.CheckMBT((double)_leadCarBasedOn.Value) != "" ? RaceLaneControl.CheckMBT((double)_leadCarBasedOn.Value) : ((double)_leadCarBasedOn.Value).ToString("N")) +
                                  (basedOnUnits == "%" ? basedOnUnits : "");


                // The complement value is added in parentheses, using the opposite unit when
                // _showComplimentUnits is set.
                if (_leadCarBasedOnCompliment.HasValue)
                {
                    double basedOnComplimentValue = (double)_leadCarBasedOnCompliment.Value;

                    // In delta mode the complement value at the start is subtracted, so the change
                    // since the start is shown; if no start value is found, the raw value stays.
                    if (radBasedOnDelta.Checked)
                    {
                        double? startValue = GetStartBasedOnComplimentValue(_leadCarSymbol);
                        if (startValue.HasValue)
                            basedOnComplimentValue -= (double)startValue.Value;
                    }

                    // Example: with "$" units, complement 3.2 and complement units on, this
                    // appends " (3.20%)" when CheckMBT returns an empty string.
                    basedOnValue +=
                        " (" +
                        ((_showComplimentUnits && basedOnUnits == "%") ? "$" : "") +
                        (RaceLaneControl.CheckMBT(basedOnComplimentValue) != "" ? RaceLaneControl.CheckMBT(basedOnComplimentValue) : ((double)basedOnComplimentValue).ToString("N")) +
                        ((_showComplimentUnits && basedOnUnits == "$") ? "%" : "") + ")";
                }

                // The based-on text uses two decimals plus "(Total)" or "(Delta)". The sort text
                // leaves out the direction for "Server Sort". For a time goal the clock shows
                // FormatRaceTime(0), which is the full duration. The colours are reddish when the
                // biggest loser wins and green otherwise.
                var raceWinnerControl = new RaceWinnerControl(_leadCarSymbol,
                    raceWinnerCount,
                    cboBasedOn.SelectedItem.ToString() + ": " + ((double)_leadCarBasedOn.Value).ToString("N2") + (radBasedOnTotal.Checked ? "(Total)" : "(Delta)"),
                    cboSortOn.SelectedItem.ToString() + (cboSortOn.SelectedItem.ToString() != "Server Sort" ? radSortOnAscending.Checked ? "(Ascending)" : "(Descending)" : ""),
                    GoalIsTime() ? FormatRaceTime(0) : lblRaceClock.Text,
                    basedOnValue,
                    pnlRaceStatus.Location, startPoint,
                    chkBiggestLoserWins.Checked ? Color.FromArgb(246, 170, 148) : Color.GreenYellow, chkBiggestLoserWins.Checked ? Color.FromArgb(174, 0, 18) : Color.DarkGreen,
                    _leadCarSymbolColor,
                    _secondPlaceCarSymbol, _secondPlaceCarSymbolColor,
                    _thirdPlaceCarSymbol, _thirdPlaceCarSymbolColor);

                _winnerControlHeight = raceWinnerControl.Height;
                // The control goes onto the form itself, not the panel, and is brought to the
                // front so it is drawn above the race controls until its move finishes.
                Controls.Add(raceWinnerControl);
                raceWinnerControl.BringToFront();

                // Runs when the move completes: the control leaves the form and is placed at the
                // top of pnlRaceWinners.
                raceWinnerControl.FinishMoveAction = () =>
                {
                    // Trims the oldest entry first, once the panel holds 100 or more controls.
                    RemoveFirstRaceWinner();
                    Controls.Remove(raceWinnerControl);

                    // Pushes existing entries down by their own height to free the slot at y = 0,
                    // and returns the lowest bottom edge.
                    var lastBottom = MoveRaceWinnersDown();

                    raceWinnerControl.Location = new Point(0, 0);
                    // The scroll is reset first, so (0, 0) means the real top of the panel and not
                    // a point relative to a scrolled view.
                    pnlRaceWinners.VerticalScroll.Value = 0;
                    pnlRaceWinners.Controls.Add(raceWinnerControl);

                    // The panel grows to fit its entries, capped at the finish-line height minus
                    // both scroll arrows and 10 pixels. Example: 500 high with 20-pixel arrows
                    // caps at 450.
                    pnlRaceWinners.Height = Math.Min(Math.Max(raceWinnerControl.Bottom, lastBottom), pnlFinishLine.Height - picWinnersScrollDown.Height - picWinnersScrollUp.Height - 10);
                    if (!pnlRaceWinnersHolder.Visible)
                    {
                        pnlRaceWinnersHolder.Visible = true;
                    }

                    ShowHideTopRaceWinners();
                    // Scrolls the new entry into view only when the top-winners list is not the
                    // one shown.
                    if (!_showTopWinners)
                        pnlRaceWinners.ScrollControlIntoView(raceWinnerControl);
                    
                    AddTopRaceWinner();
                    SetWinnerScrollVisibility();
                };
                raceWinnerControl.StartMoveTimer();
            }
        }

        /// <summary>
        /// Keeps one entry per symbol. An existing entry is updated in place. A new one is inserted
        /// straight into the panel, without waiting for a move, and the list is then sorted by
        /// profit.
        /// </summary>
        public void AddUpdateRaceWinnerProfitLoss(string symbol, decimal profit, int numberTrades)
        {
            bool found = false;
            foreach (var control in pnlRaceWinners.Controls.OfType<RaceWinnerProfitLossControl>())
            {
                if (control.Symbol == symbol)
                {
                    control.UpdateProfitLoss(profit, numberTrades);
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                var startPoint = new Point(pnlFinishLine.Left + pnlRaceWinners.Left,
                    pnlFinishLine.Top + pnlRaceWinners.Top + picWinnersScrollUp.Height);

                var raceWinnerControl = new RaceWinnerProfitLossControl(symbol, profit, numberTrades, pnlRaceStatus.Location, startPoint);

                _winnerControlHeight = raceWinnerControl.Height;

                // The 100-control trim and the downward shift match the AddRaceWinner completion
                // path.
                RemoveFirstRaceWinner();

                var lastBottom = MoveRaceWinnersProfitLossDown();

                raceWinnerControl.Location = new Point(0, 0);
                pnlRaceWinners.VerticalScroll.Value = 0;
                pnlRaceWinners.Controls.Add(raceWinnerControl);

                pnlRaceWinners.Height = Math.Min(Math.Max(raceWinnerControl.Bottom, lastBottom), pnlFinishLine.Height - picWinnersScrollDown.Height - picWinnersScrollUp.Height - 10);
                if (!pnlRaceWinnersHolder.Visible)
                {
                    pnlRaceWinnersHolder.Visible = true;
                }

                ShowHideTopRaceWinners();

                // Sorting after the insert replaces the top-of-list position with profit order.
                SortRaceWinnerProfitLossControls();
                SetWinnerScrollVisibility();
            }
        }

        /// <summary>
        /// pnlRaceTopWinners holds the last-winner control at index 0 and the ranked labels after
        /// it. Existing controls are reused by index, and new labels are created only when the
        /// ranking is longer than the current list.
        /// </summary>
        private void AddTopRaceWinner()
        {
            if (pnlRaceTopWinners.Controls.OfType<RaceLastWinnerControl>().Count() > 0)
            {
                // Reuses the control at index 0 and treats it as the last-winner control.
                var lastWinnerControl = pnlRaceTopWinners.Controls[0] as RaceLastWinnerControl;
                if (lastWinnerControl != null)
                    lastWinnerControl.Symbol = _lastWinnerSymbol;
                _lastWinnerControlHeight = lastWinnerControl.Height;
            }
            else
            {
                var lastWinnerControl = new RaceLastWinnerControl(_lastWinnerSymbol, chkBiggestLoserWins.Checked ? Color.FromArgb(246, 170, 148) : Color.GreenYellow, chkBiggestLoserWins.Checked ? Color.FromArgb(174, 0, 18) : Color.DarkGreen)
                {
                    Left = 0,
                    Top = 0,
                };
                pnlRaceTopWinners.Controls.Add(lastWinnerControl);
                _lastWinnerControlHeight = lastWinnerControl.Height;
            }
            // Adds a 5-pixel gap between the last-winner control and the first label.
            _lastWinnerControlHeight += 5;

            int index = 0;
            // Ranks symbols by win count, highest first. Example: counts {XYZ: 3, ABC: 1} give "1.
            // XYZ-3" and "2. ABC-1".
            foreach (var entry in _raceWinners.OrderByDescending(entry => entry.Value))
            {
                index++;
                // When enough labels exist, the label at Controls[index] is reused; this depends
                // on the labels following the last-winner control in order.
                if (pnlRaceTopWinners.Controls.OfType<Label>().Count() >= index)
                {
                    var labelSymbol = pnlRaceTopWinners.Controls[index] as Label;
                    if (labelSymbol != null)
                    {
                        labelSymbol.Text = String.Format("{0}. {1}-{2}", index, entry.Key, entry.Value);
                        labelSymbol.Tag = entry.Key;
                    }
                }
                else
                {
                    // Top subtracts the current scroll offset, so a label added while the panel is
                    // scrolled still lands under the previous one.
                    var labelSymbol = new Label()
                    {
                        Text = String.Format("{0}. {1}-{2}", index, entry.Key, entry.Value),
                        Left = 2,
                        Top = (pnlRaceTopWinners.Controls.OfType<Label>().Count() * TOP_WINNER_LABEL_HEIGHT) + 2 + _lastWinnerControlHeight - pnlRaceTopWinners.VerticalScroll.Value,
                        AutoSize = true,
                        Tag = entry.Key,
                    };

                    // Tag carries the symbol for the click handler.
                    labelSymbol.Click += new EventHandler(labelSymbol_Click);

                    pnlRaceTopWinners.Controls.Add(labelSymbol);
                    // The list panel grows to the new label's bottom plus 2, with the same cap as
                    // the winners panel.
                    pnlRaceTopWinners.Height = Math.Min(labelSymbol.Bottom + 2, pnlFinishLine.Height - picWinnersScrollDown.Height - picWinnersScrollUp.Height - 10);
                }

                // Shows at most ten ranked entries.
                if (index >= 10)
                    break;
            }
        }

        /// <summary>
        /// Each control type is copied into a list before removal, because removing controls while
        /// enumerating Controls would change the collection during the loop.
        /// </summary>
        private void RemoveAllRaceWinners()
        {
            var controls = new List<RaceWinnerControl>();
            foreach (var control in pnlRaceWinners.Controls.OfType<RaceWinnerControl>()) controls.Add(control);
            foreach (var control in controls)
            {
                pnlRaceWinners.Controls.Remove(control);
                // Clears the completion callback before disposing, so nothing stays attached that
                // would place the control back into the panel.
                control.FinishMoveAction = null;
                control.Dispose();
            }
            controls.Clear();

            var profitLossControls = new List<RaceWinnerProfitLossControl>();
            foreach (var control in pnlRaceWinners.Controls.OfType<RaceWinnerProfitLossControl>()) profitLossControls.Add(control);
            foreach (var control in profitLossControls)
            {
                pnlRaceWinners.Controls.Remove(control);
                control.FinishMoveAction = null;
                control.Dispose();
            }
            profitLossControls.Clear();

            // Restores the original size and hides and disables both panels, the holder and the
            // scroll arrows.
            pnlRaceWinners.Size = _raceWinnersPanelOrigSize;
            pnlRaceWinners.Visible = false;
            pnlRaceWinners.Enabled = false;

            if (pnlRaceTopWinners.Controls.Count > 0)
            {
                var lastWinnerControl = pnlRaceTopWinners.Controls[0] as RaceLastWinnerControl;
                if (lastWinnerControl != null)
                {
                    pnlRaceTopWinners.Controls.Remove(lastWinnerControl);
                    lastWinnerControl.Dispose();
                }
            }

            var labelControls = new List<Label>();
            foreach (var control in pnlRaceTopWinners.Controls.OfType<Label>()) labelControls.Add(control);
            foreach (var control in labelControls)
            {
                pnlRaceTopWinners.Controls.Remove(control);
                // A new delegate for the same method and target compares equal, so this removes
                // the handler added in AddTopRaceWinner.
                control.Click -= new EventHandler(labelSymbol_Click);
                control.Dispose();
            }
            labelControls.Clear();

            pnlRaceTopWinners.Size = _raceWinnersPanelOrigSize;
            pnlRaceTopWinners.Visible = false;
            pnlRaceTopWinners.Enabled = false;

            pnlRaceWinnersHolder.Visible = false;
            picWinnersScrollUp.Visible = false;
            picWinnersScrollDown.Visible = false;

            // Clears the win counts, so the next ranking starts from zero.
            _raceWinners.Clear();
        }

        /// <summary>
        /// New entries are appended to Controls, so index 0 is the oldest. Only one control is
        /// removed per call, and the count of 100 includes every control type in the panel.
        /// </summary>
        private void RemoveFirstRaceWinner()
        {
            if (pnlRaceWinners.Controls.Count >= 100)
            {
                var control = pnlRaceWinners.Controls[0] as RaceWinnerControl;
                if (control != null)
                {
                    pnlRaceWinners.Controls.Remove(control);
                    control.FinishMoveAction = null;
                    control.Dispose();
                }
                else
                {
                    var controlProfitLoss = pnlRaceWinners.Controls[0] as RaceWinnerProfitLossControl;
                    if (controlProfitLoss != null)
                    {
                        pnlRaceWinners.Controls.Remove(controlProfitLoss);
                        controlProfitLoss.FinishMoveAction = null;
                        controlProfitLoss.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Each entry moves down by its own height; with equal heights the stack shifts one slot.
        /// Returns 0 when there are no entries.
        /// </summary>
        private int MoveRaceWinnersDown()
        {
            var lastBottom = 0;
            foreach (var control in pnlRaceWinners.Controls.OfType<RaceWinnerControl>())
            {
                control.Top += control.Height;
                lastBottom = Math.Max(lastBottom, control.Bottom);
            }

            return lastBottom;
        }

        private int MoveRaceWinnersProfitLossDown()
        {
            var lastBottom = 0;
            foreach (var control in pnlRaceWinners.Controls.OfType<RaceWinnerProfitLossControl>())
            {
                control.Top += control.Height;
                lastBottom = Math.Max(lastBottom, control.Bottom);
            }

            return lastBottom;
        }

        /// <summary>
        /// Stacks the entries from y = 0 in descending profit order, each placed directly under the
        /// previous one by height.
        /// </summary>
        private void SortRaceWinnerProfitLossControls()
        {
            var sortedControls = (from c in pnlRaceWinners.Controls.OfType<RaceWinnerProfitLossControl>().ToList() orderby c.Profit descending select c).ToList();

            var top = 0;
            foreach (var control in sortedControls)
            {
                control.Top = top;
                top += control.Height;
            }
        }

        /// <summary>
        /// The flag is hidden on the first tick of finishFlagTimer, which stops itself.
        /// </summary>
        private void ShowFinishFlag()
        {
            realTimeStockRaceControl1.ShowFinishFlag();

            finishFlagTimer.Start();
        }
        private void finishFlagTimer_Tick(object sender, EventArgs e)
        {
            finishFlagTimer.Stop();
            realTimeStockRaceControl1.HideFinishFlag();
        }

        private void trckRaceProgress_Scroll(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The work is posted to the UI thread because labels and race controls are updated here.
        /// </summary>
        private void raceTimer_Tick(object sender, EventArgs e)
        {
            MiscHelper.BeginInvokeIfRequired(this,
                () =>
                {
                    // Elapsed time is measured from wall-clock time against _raceStartTime, not
                    // from a tick count.
                    var ts = DateTime.Now - _raceStartTime;
                    var seconds = ts.TotalSeconds;
                    lblRaceClock.Text = FormatRaceTime(seconds);

                    if (_raceStartRunning)
                    {
                        // The countdown loses one per tick. At 2 or below the start display is
                        // updated with false, and at 0 the countdown ends through
                        // StartStopRaceStartCountDown.
                        _raceStartSeconds--;
                        if (_raceStartSeconds <= 2)
                            realTimeStockRaceControl1.UpdateRaceStart(false);

                        if (_raceStartSeconds <= 0)
                            StartStopRaceStartCountDown();
                    }

                    if (_raceRunning)
                    {
                        if (_historicalReplayMode)
                        {
                            // Every 5 real seconds the replay moves 5 minutes forward.
                            // _lastHistoricalUpdate advances by exactly 5 seconds, not to now, so
                            // a missed interval is made up on later ticks. _lastHistoricalTime
                            // must have a value here.
                            if ((DateTime.Now - _lastHistoricalUpdate).TotalSeconds >= 5)
                            {
                                _lastHistoricalTime = _lastHistoricalTime.Value.AddMinutes(5);
                                _lastHistoricalUpdate = _lastHistoricalUpdate.AddSeconds(5);
                                lblRaceStatus.Text = @"Running" + (_historicalReplayMode ? @" (" + (_lastHistoricalTime.HasValue ? _lastHistoricalTime.Value.ToString(GuiEnvironment.DateTimePickerFormat) : "") + @")" : "");
                                // Applies _config again after the historical time has moved
                                // forward.
                                SetConfiguration(_config);
                            }
                        }
                        else
                        {
                            // In a live race with a time goal, the lanes are refreshed every tick.
                            if (GoalIsTime())
                            {
                                UpdateRaceLanes(true);
                            }
                        }
                    }
                });
        }

        /// <summary>
        /// Counts down for a time goal or in replay: remaining = minutes * 60 - elapsed, clamped at
        /// 0. Otherwise it shows elapsed time. Example: 5 minutes with 130 s elapsed gives 170 s,
        /// shown as "00:02:50".
        /// </summary>
        private string FormatRaceTime(double seconds)
        {
            if (GoalIsTime() || _historicalReplayMode)
            {
                seconds = Convert.ToDouble(_historicalReplayMode ? _finishMinutes : numFinishValue.Value) * 60 - seconds;
                if (seconds < 0)
                    seconds = 0;
            }

            // Rounds to whole seconds before splitting into hours, minutes and seconds.
            double ss = Math.Round(seconds);
            double hour = 0;
            double minute = 0;
            if (ss >= 3600)
            {
                hour = System.Math.Floor(ss / 3600);
                ss = ss - (hour * 3600);
            }
            if (ss >= 60)
            {
                minute = System.Math.Floor(ss / 60);
                ss = ss - (minute * 60);
            }

            return Convert.ToInt32(hour).ToString("D2") + ":" + Convert.ToInt32(minute).ToString("D2") + ":" + Convert.ToInt32(ss).ToString("D2");
        }

        /// <summary>
        /// A running race is stopped before any configuration dialog opens.
        /// </summary>
        private void ConfigureTopList(bool showRaceSetup)
        {
            if (_raceRunning)
            {
                StartStopRace(false, true, false, false);
            }

            // The race setup dialog applies its Config only on OK; the other path uses the server
            // snapshot configuration window in race mode and applies its strategy only when not
            // cancelled.
            if (showRaceSetup)
            {
                _raceSetupForm.Config = _config;
                var dr = _raceSetupForm.ShowDialog();
                if (dr == DialogResult.OK)
                {
                    _config = _raceSetupForm.Config;
                    SetConfiguration(_config);
                }
            }
            else
            {
                var configType = ConfigurationType.SERVER_SNAPSHOT;

                var configWindowWrapper = SmallConfigWindowWrapper.Factory(configType, _connectionMaster);
                configWindowWrapper.InitialConfig = _config;
                configWindowWrapper.AllowOkayImmediately = true;
                configWindowWrapper.IsDefaultStrategy = true;
                configWindowWrapper.RaceConfigMode = true;
                configWindowWrapper.ShowIt();

                if (!configWindowWrapper.Canceled)
                {
                    _config = configWindowWrapper.Strategy.MakeConfigString();
                    SetConfiguration(_config);
                }
            }
        }

        /// <summary>
        /// The "Server_Sort" code selects server sorting; otherwise the checked radio button sets
        /// the direction, and _localSortType stays unchanged if neither is checked.
        /// </summary>
        private void SetLocalSorting()
        {
            if (GetSortOnCode() == "Server_Sort")
                _localSortType = TopListSortType.ServerSort;
            else if (radSortOnDescending.Checked)
                _localSortType = TopListSortType.Descending;
            else if (radSortOnAscending.Checked)
                _localSortType = TopListSortType.Ascending;

            if (_metaData != null)
            {
                ColumnInfo sortColumnInfo = null;
                // Server sort and "Delta_Value" have no metadata column, so SortRows gets null for
                // them; other codes look up the column whose WireName matches.
                if (GetSortOnCode() != "Server_Sort" && GetSortOnCode() != "Delta_Value")
                    sortColumnInfo = _metaData.Columns.FirstOrDefault(x => x.WireName == GetSortOnCode());

                // Rows are re-sorted only after the metadata has arrived.
                _rowDataList = SortRows(_rowDataList, sortColumnInfo, _localSortType);
            }
        }

        private void radSortOnDescending_CheckedChanged(object sender, EventArgs e)
        {
            SetLocalSorting();
        }

        private void radSortOnAscending_CheckedChanged(object sender, EventArgs e)
        {
            SetLocalSorting();
        }

        private void cboSortOn_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Sort changes are ignored while a race runs. The first entry disables the direction
            // buttons, and any other entry enables them.
            if (_raceRunning)
                return;

            if (cboSortOn.SelectedIndex == 0)
            {
                radSortOnDescending.Enabled = false;
                radSortOnAscending.Enabled = false;
            }
            else
            {
                radSortOnDescending.Enabled = true;
                radSortOnAscending.Enabled = true;
            }

            SetLocalSorting();
        }

        private void cboGoal_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Goal index 0 is time, in whole minutes from 1. Index 1 is a value with two decimals
            // from 0.01, and it turns off and unchecks biggest-loser-wins.
            if (GoalIsTime())
            {
                lblTargetValueTitle.Text = @"Minutes to Run:";
                numFinishValue.DecimalPlaces = 0;
                numFinishValue.Increment = 1;
                numFinishValue.Minimum = 1;
                chkBiggestLoserWins.Enabled = true;
            }
            else if (GoalIsValue())
            {
                lblTargetValueTitle.Text = @"Target Value:";
                numFinishValue.DecimalPlaces = 2;
                numFinishValue.Increment = new decimal(.01);
                numFinishValue.Minimum = new decimal(.01);
                chkBiggestLoserWins.Enabled = false;
                chkBiggestLoserWins.Checked = false;
            }

            SetRaceMinutes();
        }

        private void trckRaceProgress_ValueChanged(object sender, EventArgs e)
        {
            // Ignored while a race runs or while the track bar is being reset in code.
            if (_raceRunning || _resetTrackBar)
                return;

            int historicalIndex = 0;
            // Turns the bar percentage into a snapshot index. In replay the span is divided into
            // 5-unit steps. Example: _finishMinutes 60 at 50% gives ceil(720 * 0.5) = 360.
            if (GoalIsTime() || _historicalReplayMode)
                historicalIndex = Convert.ToInt32(Math.Ceiling(Convert.ToDouble((_historicalReplayMode ? _finishMinutes : numFinishValue.Value) * 60 / (_historicalReplayMode ? 5 : SECONDS_INTERVAL)) * (Convert.ToDouble(trckRaceProgress.Value) / 100)));
            else if (GoalIsValue())
                historicalIndex = Convert.ToInt32(Math.Ceiling(Convert.ToDouble(_raceTimeSpan.TotalSeconds / SECONDS_INTERVAL) * (Convert.ToDouble(trckRaceProgress.Value) / 100)));

            // The index is kept between 1 and the number of stored data sets.
            if (historicalIndex == 0)
                historicalIndex = 1;

            historicalIndex = Math.Min(historicalIndex, _historicalDataSetList.Count);

            if (_historicalReplayMode || _replayRunning)
            {
                // In replay, 100% always jumps to the last data set, even if rounding came up
                // short.
                if (trckRaceProgress.Value == 100 && historicalIndex < _historicalDataSetList.Count)
                    historicalIndex = _historicalDataSetList.Count;
            }
            if (chkReplaceCars.Checked)
                ReplaceRaceLanes(true, historicalIndex);

            // Cars are moved only when a highest based-on value could be found at this index.
            double? highestBasedOnValue = CalculateHighestBasedOnValue(true, historicalIndex, false);
            if (highestBasedOnValue.HasValue)
            {
                MoveRaceCars(trckRaceProgress.Value, (double)highestBasedOnValue.Value, true, historicalIndex, false);
            }
        }

        /// <summary>
        /// The goal kind comes only from the combo box position: 0 is time and 1 is value.
        /// </summary>
        private bool GoalIsTime()
        {
            return cboGoal.SelectedIndex == 0;
        }

        private bool GoalIsValue()
        {
            return cboGoal.SelectedIndex == 1;
        }

        private void radBasedOnDelta_CheckedChanged(object sender, EventArgs e)
        {
            // Switching to delta rebuilds the sort-on choices and then sets the selection.
            PopulateSortOn(_metaData, true);
            SetSortOn(true);
        }

        #endregion

        #region save, restore layout

        public static void RegisterLayout()
        {
            // Each saved window is rebuilt from its XML properties. A restore is skipped when its
            // connection cannot be found. INITIAL_SORTTYPE is parsed only when present, and
            // Enum.Parse throws on a name that TopListSortType does not define.
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, delegate(XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID)
            {
                var connectionMaster = GuiEnvironment.FindConnectionMaster(XmlHelper.Property(description, "CONNECTION", ""));
                if (connectionMaster == null)
                    return;

                string config = XmlHelper.Property(description, "CONFIG");
                TopListSortType? config_sortType = null;
                if (XmlHelper.Property(description, "INITIAL_SORTTYPE") != null)
                    config_sortType = (TopListSortType)Enum.Parse(typeof(TopListSortType), XmlHelper.Property(description, "INITIAL_SORTTYPE", "ServerSort"));
                string config_sortOnColumn = XmlHelper.Property(description, "INITIAL_SORTON_COLUMN_WIRENAME");
                string config_basedOnColumn = XmlHelper.Property(description, "INITIAL_BASEDON_COLUMN_WIRENAME");

                var outsideMarketHours = XmlHelper.PropertyBool(description, "OUTSIDE_MARKET_HOURS");

                string historyTime = XmlHelper.Property(description, "HISTORY_TIME");
                string maxRecordCount = XmlHelper.Property(description, "MAX_RECORD_COUNT");

                // The form is built from the saved settings first; position and docking are
                // applied afterwards by Restore.
                var restoredWindow = new RealTimeStockRaceForm(connectionMaster, config, outsideMarketHours, historyTime, maxRecordCount, config_sortType, config_sortOnColumn, config_basedOnColumn);
                restoredWindow.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                restoredWindow.RestoredLayout = description;
            });
        }

        #endregion

        #region links

        private void RecordExternalLinkUseCase(string symbol)
        {
            // Records the link use under the "SS" tag, using the default connection's send
            // manager.
            GuiEnvironment.RecordExternalLinkingUseCase(symbol, "SS", GuiEnvironment.FindConnectionMaster("").SendManager);
        }

        public void SendToExternalLinking(string symbol, RowData rowData = null)
        {
            RecordExternalLinkUseCase(symbol);

            // The exchange comes from the symbol details cache and is empty when the cache returns
            // nothing.
            var si = GuiEnvironment.FindConnectionMaster("").SymbolDetailsCacheManager.Request(symbol);
            string exchange = si == null ? "" : si.Exchange;

            GuiEnvironment.sendSymbolToExternalConnector(symbol, exchange, "", this, rowData, false, "", false, _linkChannel, GuiEnvironment.GetDockWindowID(this));
        }

        //  ISymbolLinkingChannel members
        void ISymbolLinkingChannel.SetLinkChannel(string linkChannel)
        {
            SetLinkChannel(linkChannel);
        }

        /// <summary>
        /// Stores the channel, updates the window icon, and passes the channel to the browser race
        /// control when that interface is in use.
        /// </summary>
        private void SetLinkChannel(string linkChannel)
        {
            _linkChannel = linkChannel;

            SymbolLinkingChannelsHelper.SetFormIcon(this, "FLAG", linkChannel);

            if (_useBrowserInterface)
                _chromiumRaceControl.SetLinkChannel(linkChannel);
        }

        string ISymbolLinkingChannel.GetLinkChannel()
        {
            return _linkChannel;
        }

        WindowIconCache ISaveLayout.WindowIconCache
        {
            get
            {
                return WindowIconCache;
            }
        }

        #endregion

        public bool Pinned
        {
            get
            {
                return _pinned;
            }
            set
            {
                _pinned = value;
            }
        }

        #region context menu

        private void configureToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Auto-start timers are stopped before the configuration window opens.
            StopAutoStartTimers();

            ConfigureTopList(false);
        }

        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            // The channel submenu is rebuilt each time the menu opens, so its check mark follows
            // the current _linkChannel.
            this.symbolLinkingToolStripMenuItem.DropDown.Items.Clear();

            // The dock-window channel is offered only when this form has a dock window ID.
            var excludeDockWindowChannel = string.IsNullOrEmpty(GuiEnvironment.GetDockWindowID(this));
            foreach (var channel in SymbolLinkChannels.Channels)
            {
                if (channel.Key == SymbolLinkChannels.DockWindowChannel && excludeDockWindowChannel)
                    continue;

                // Each item's handler captures its own loop variable, so clicking sets that item's
                // channel.
                var item = new ToolStripMenuItem(channel.Key, null, (a, b) =>
                {
                    SetLinkChannel(channel.Key);
                });
                item.BackColor = channel.Value;

                // The text colour is derived from the channel's background colour.
                var altColor = GradientInfo.AltColor(channel.Value);
                item.ForeColor = altColor;

                item.Checked = _linkChannel == channel.Key;

                this.symbolLinkingToolStripMenuItem.DropDown.Items.Add(item);
            }
        }

        public void ShowContextMenu()
        {
            // Runs on the UI thread and opens the menu at the current cursor position.
            MiscHelper.InvokeIfRequired(this, () =>
            {
                this.contextMenuStrip1.Show(Cursor.Position);
            });
        }

        public void HideContextMenu()
        {
            MiscHelper.InvokeIfRequired(this, () =>
            {
                this.contextMenuStrip1.Hide();
            });
        }

        #endregion
    }
}
