/*
 * Shows a month of trade results as a seven-column calendar grid in a WinForms control and shades
 * each day by its profit. Assigning TradeRecords reruns ComputeExtremeDays, which works out the
 * streak counts and the best and worst daily profit over the whole list. ShowMonth then picks the
 * trades inside the month's whole-week grid, sets the current month and refreshes the arrow labels
 * before AddTrades rebuilds every cell. Day colors are scaled between the list-wide extremes, so
 * TradeRecords needs to be set before a month is shown for the shading to reflect them. Day labels
 * pass mouse events on through the public events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using System.Drawing;
using CyleNia.TIProGUI.AI;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Hosts a fixed header of two arrows and a title above _calendarPanel, whose cells are rebuilt
    /// on each ShowMonth; BeginUpdate and EndUpdate let a caller pause redraws around a bulk
    /// change.
    /// </summary>
    public class CalendarLayout : UserControl
    {


        /// <summary>
        /// Turns on optimized double buffering once the control exists, so a month's many label
        /// repaints are drawn off-screen before they appear.
        /// </summary>
        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.CacheText, true);
        }

        /// <summary>
        /// WinForms reads this when the window handle is created, so the extra extended style from
        /// NativeMethods is present from the first paint; the base params are kept and only that
        /// bit is ORed in.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= NativeMethods.WS_EX_COMPOSITED;
                return cp;
            }
        }

        public void BeginUpdate()
        {
            // WM_SETREDRAW with a zero wParam stops this window redrawing while many cells change;
            // reading Handle creates the handle if none exists yet, and each call needs a matching
            // EndUpdate to turn drawing back on.
            NativeMethods.SendMessage(Handle, NativeMethods.WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
        }

        public void EndUpdate()
        {
            // A wParam of 1 turns redrawing back on, but the window does not repaint by itself, so
            // the parent and all its children are invalidated next; this requires Parent to be
            // set.
            NativeMethods.SendMessage(Handle, NativeMethods.WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
            Parent.Invalidate(true);
        }

        /// <summary>
        /// Raised by the dowLabel handlers below with the DayOfWeekLabel that got the mouse event;
        /// each handler checks for subscribers first.
        /// </summary>
        public event DayOfWeekMouseEnterDelegate DayOfWeekLabelMouseEnter;
        public event DayOfWeekMouseLeaveDelegate DayOfWeekLabelMouseLeave;
        public event DayOfWeekDoubleClickDelegate DayOfWeekLabelDoubleClick;

        /// <summary>
        /// Maps each weekday to its grid column, Sunday 0 through Saturday 6; Initialize rebuilds
        /// it and AddTrades reads it for every cell, so it stays null until Initialize has run.
        /// </summary>
        Dictionary<DayOfWeek, int> _dayOfWeekColumn;

        private CalendarType _calendarType;
        /// <summary>
        /// The full list behind navigation and the day extremes; only the TradeRecords setter
        /// replaces it, and that setter also recomputes the fields below.
        /// </summary>
        private List<OddsMakerTradeRecord> _tradeRecords = new List<OddsMakerTradeRecord>();
        /// <summary>
        /// These results come from ComputeExtremeDays over every trade day in _tradeRecords, not
        /// just the shown month; AddTrades shades each day between the two profit values.
        /// </summary>
        private int _mostConsecutiveWinningDays;
        private int _mostConsecutiveLosingDays;
        private DateTime _mostProfitableDay;
        private DateTime _leastProfitableDay;
        private double _mostProfitableDayProfit;
        private double _leastProfitableDayProfit;
        /// <summary>
        /// Decides whether every query places and groups trades by ExitTime or by EntryTime;
        /// changing it does not recompute the extremes until TradeRecords is assigned again.
        /// </summary>
        private bool _useExitDate;

        private TableLayoutPanel _calendarPanel;
        private Label _previousMonthLabel;
        private Label _nextMonthLabel;
        private Label _titleLabel;

        /// <summary>
        /// The month on screen, set by ShowMonth to the exact date passed in, and read by AddTrades
        /// and both arrow checks; it holds DateTime.MinValue until the first ShowMonth.
        /// </summary>
        private DateTime _currentMonth;

        public CalendarLayout()
        {
            // Builds the fixed frame: a table with the previous arrow, month title and next arrow
            // across the top and _calendarPanel spanning all three columns below; the day grid
            // itself stays empty until Initialize or AddTrades fills it.
            BackColor = Color.White;

            // start drawing
            TableLayoutPanel calendarContainerPanel = new TableLayoutPanel();
            calendarContainerPanel.BackColor = Color.White;
            calendarContainerPanel.Dock = DockStyle.Fill;
            calendarContainerPanel.RowCount = 2;
            calendarContainerPanel.ColumnCount = 3;

            _previousMonthLabel = new Label();
            _previousMonthLabel.Text = "<<";
            _previousMonthLabel.Dock = DockStyle.Fill;
            _previousMonthLabel.TextAlign = ContentAlignment.MiddleLeft;
            _previousMonthLabel.Click += _previousMonthLabel_Click;

            _nextMonthLabel = new Label();
            _nextMonthLabel.Text = ">>";
            _nextMonthLabel.Dock = DockStyle.Fill;
            _nextMonthLabel.TextAlign = ContentAlignment.MiddleRight;
            _nextMonthLabel.Click += _nextMonthLabel_Click;

            _titleLabel = new Label();
            _titleLabel.Text = "MONTH";
            _titleLabel.Dock = DockStyle.Fill;
            _titleLabel.TextAlign = ContentAlignment.MiddleCenter;

            calendarContainerPanel.Controls.Add(_previousMonthLabel, 0, 0);
            calendarContainerPanel.Controls.Add(_titleLabel, 1, 0);
            calendarContainerPanel.Controls.Add(_nextMonthLabel, 2, 0);

            _calendarPanel = new TableLayoutPanel();
            _calendarPanel.Dock = DockStyle.Fill;
            calendarContainerPanel.Controls.Add(_calendarPanel, 0, 1);
            calendarContainerPanel.SetColumnSpan(_calendarPanel, 3);

            ColumnStyle cs0 = new ColumnStyle();
            cs0.SizeType = SizeType.Percent;
            cs0.Width = 15;

            ColumnStyle cs1 = new ColumnStyle();
            cs1.SizeType = SizeType.Percent;
            cs1.Width = 15;

            ColumnStyle cs2 = new ColumnStyle();
            cs2.SizeType = SizeType.Percent;
            cs2.Width = 70;

            // Column styles apply by position, so adding cs0, cs2, cs1 in that order gives each
            // arrow 15% and the title between them 70%.
            calendarContainerPanel.ColumnStyles.Add(cs0);
            calendarContainerPanel.ColumnStyles.Add(cs2);
            calendarContainerPanel.ColumnStyles.Add(cs1);

            this.Controls.Add(calendarContainerPanel);
        }

        private void _nextMonthLabel_Click(object sender, EventArgs e)
        {
            // Steps forward only when NextMonthTradesAvailable is true, because a hidden arrow is
            // only blanked, not disabled. AddMonths clamps the day, so January 31 becomes the last
            // day of February.
            if (NextMonthTradesAvailable()) ShowMonth(_currentMonth.AddMonths(1));
        }

        private void _previousMonthLabel_Click(object sender, EventArgs e)
        {
            // Mirror of the next-month handler, one month back and guarded by
            // PreviousMonthTradesAvailable.
            if (PreviousMonthTradesAvailable()) ShowMonth(_currentMonth.AddMonths(-1));
        }

        public int MostConsecutiveWinningDays
        {
            get { return _mostConsecutiveWinningDays; }
        }

        public int MostConsecutiveLosingDays
        {
            get { return _mostConsecutiveLosingDays; }
        }

        /// <summary>
        /// With an empty list the day and profit extremes keep whatever an earlier data set gave
        /// them, since ComputeExtremeDays returns before reaching them.
        /// </summary>
        public DateTime MostProfitableDay
        {
            get { return _mostProfitableDay; }
        }

        public DateTime LeastProfitableDay
        {
            get { return _leastProfitableDay; }
        }

        public double MostProfitableDayProfit
        {
            get { return _mostProfitableDayProfit; }
        }

        public double LeastProfitableDayProfit
        {
            get { return _leastProfitableDayProfit; }
        }

        /// <summary>
        /// Set this before assigning TradeRecords so the extremes and the calendar use the same
        /// date.
        /// </summary>
        public bool UseExitDate
        {
            set { _useExitDate = value; }
            get { return _useExitDate; }
        }

        /// <summary>
        /// Read only by AddTrades: Small puts each day's summary in a tooltip on one label, any
        /// other value builds a two-row cell with the summary shown inline, and Large also narrows
        /// the header row.
        /// </summary>
        public CalendarType CalendarType
        {
            set { _calendarType = value; }
            get { return _calendarType; }
        }

        public void Initialize()
        {
            // Disposing a child takes it out of the collection, so the loop walks from the end to
            // reach each one before Clear empties the rest.
            for (int i = _calendarPanel.Controls.Count - 1; i >= 0; i--) _calendarPanel.Controls[i].Dispose();
            _calendarPanel.Controls.Clear();
            // Resets the grid to a single header row of seven columns; AddTrades raises RowCount
            // afterwards once it knows how many weeks it laid out.
            _calendarPanel.ColumnCount = 7;
            _calendarPanel.RowCount = 1;
            BackColor = Color.WhiteSmoke;
            _calendarPanel.CellBorderStyle = TableLayoutPanelCellBorderStyle.Single;

            _dayOfWeekColumn = new Dictionary<DayOfWeek, int>();
            _dayOfWeekColumn.Add(DayOfWeek.Sunday, 0);
            _dayOfWeekColumn.Add(DayOfWeek.Monday, 1);
            _dayOfWeekColumn.Add(DayOfWeek.Tuesday, 2);
            _dayOfWeekColumn.Add(DayOfWeek.Wednesday, 3);
            _dayOfWeekColumn.Add(DayOfWeek.Thursday, 4);
            _dayOfWeekColumn.Add(DayOfWeek.Friday, 5);
            _dayOfWeekColumn.Add(DayOfWeek.Saturday, 6);

            // Header order has to match the column numbers in _dayOfWeekColumn, starting with
            // Sunday in column 0.
            string[] headers = { "S", "M", "T", "W", "Th", "F", "S" };

            for (int col = 0; col < headers.Length; col++)
            {
                Label titleLabel = new Label();
                titleLabel.Text = headers[col];
                titleLabel.Dock = DockStyle.Fill;
                titleLabel.TextAlign = ContentAlignment.MiddleCenter;
                titleLabel.Font = new Font(titleLabel.Font, FontStyle.Bold);
                _calendarPanel.Controls.Add(titleLabel, col, 0);
            }
        }

        /// <summary>
        /// Displays the calendar for the provided month
        /// </summary>
        /// <param name="date"></param>
        public void ShowMonth(DateTime date)
        {
            DateTime firstDayOfMonth = new DateTime(date.Year, date.Month, 1);
            DateTime lastDayOfMonth = new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));
            // The grid spans whole weeks, from the SundayOfWeek of the 1st to the SaturdayOfWeek
            // of the month's last day, so trades on the spill-over days of neighbouring months are
            // kept as well.
            DateTime firstDayOfFirstWeek = firstDayOfMonth.SundayOfWeek();
            DateTime lastDayOfLastWeek = lastDayOfMonth.SaturdayOfWeek();

            List<OddsMakerTradeRecord> records = new List<OddsMakerTradeRecord>();
            // Keeps a trade only when its chosen time lies strictly after firstDayOfFirstWeek and
            // strictly before lastDayOfLastWeek; the full list is left as it is for navigation and
            // extremes.
            foreach (var trade in _tradeRecords)
            {
                if (_useExitDate)
                {
                    if (trade.ExitTime > firstDayOfFirstWeek
                        && trade.ExitTime < lastDayOfLastWeek)
                        records.Add(trade);
                }
                else
                {
                    if (trade.EntryTime > firstDayOfFirstWeek
                        && trade.EntryTime < lastDayOfLastWeek)
                        records.Add(trade);
                }
            }

            // _currentMonth has to be set before the next two calls, since the arrow checks and
            // AddTrades both read it; MMMM gives the full month name in the current culture.
            _currentMonth = date;
            _titleLabel.Text = date.ToString("MMMM") + " " + date.Year.ToString();
            UpdatePreviousNextLinks();
            AddTrades(records);
        }

        /// <summary>
        /// Returns whether trades exist after the current month
        /// </summary>
        /// <returns></returns>
        private bool NextMonthTradesAvailable()
        {
            if (_tradeRecords.Count > 0)
            {
                // Takes the last element of _tradeRecords rather than the latest time, so the
                // answer depends on the list's order.
                var endMonth = _tradeRecords.Last().EntryTime;
                if (_useExitDate) endMonth = _tradeRecords.Last().ExitTime;
                // The bound is midnight at the start of the month's last day: with March shown it
                // is March 31 00:00, and a last trade on April 5 gives true.
                var lastMonth = new DateTime(_currentMonth.Year, _currentMonth.Month, DateTime.DaysInMonth(_currentMonth.Year, _currentMonth.Month));
                return lastMonth < endMonth;
            }

            return false;
        }

        /// <summary>
        /// Returns whether trades exist before the current month
        /// </summary>
        /// <returns></returns>
        private bool PreviousMonthTradesAvailable()
        {
            if (_tradeRecords.Count > 0)
            {
                // Uses the first element and midnight on the 1st: with March shown and a first
                // trade on February 20, March 1 is later, so the result is true.
                var endMonth = _tradeRecords.First().EntryTime;
                if (_useExitDate) endMonth = _tradeRecords.First().ExitTime;
                var firstMonth = new DateTime(_currentMonth.Year, _currentMonth.Month, 1);
                return firstMonth > endMonth;
            }

            return false;
        }

        private string GetFormattedMonthName(int offset = 0)
        {
            // Formats the month offset from _currentMonth like the title does; with March 2024
            // shown, an offset of -1 gives the name for February 2024.
            var date = _currentMonth.AddMonths(offset);
            return date.ToString("MMMM") + " " + date.Year.ToString();
        }

        private void UpdatePreviousNextLinks()
        {
            // Blank text hides an arrow, and a new ToolTip naming the target month is created on
            // each call; with no trades both arrows are blanked.
            if (_tradeRecords.Count > 0)
            {
                if (PreviousMonthTradesAvailable())
                {
                    _previousMonthLabel.Text = "<<";
                    var toolTip = new ToolTip();
                    toolTip.ShowAlways = true;
                    toolTip.SetToolTip(_previousMonthLabel, GetFormattedMonthName(-1));
                }
                else
                {
                    _previousMonthLabel.Text = "";
                }

                if (NextMonthTradesAvailable())
                {
                    var toolTip = new ToolTip();
                    toolTip.ShowAlways = true;
                    toolTip.SetToolTip(_nextMonthLabel, GetFormattedMonthName(1));
                    _nextMonthLabel.Text = ">>";
                }
                else
                {
                    _nextMonthLabel.Text = "";
                }
            }
            else
            {
                _previousMonthLabel.Text = "";
                _nextMonthLabel.Text = "";
            }
        }

        /// <summary>
        /// Displays the month with the most recent trades
        /// </summary>
        public void ShowMonth()
        {
            // Opens the month of the last record's chosen time; with an empty list nothing happens
            // and the grid keeps its current cells.
            if (_tradeRecords.Count > 0)
            {
                if (_useExitDate) ShowMonth(_tradeRecords.Last().ExitTime);
                else ShowMonth(_tradeRecords.Last().EntryTime);
            }
        }

        public List<OddsMakerTradeRecord> TradeRecords
        {
            get
            {
                // Returns the same list instance, so items added or removed through it do not
                // rerun ComputeExtremeDays; only assigning a list does.
                return _tradeRecords;
            }
            set
            {
                // Setting this to null makes ComputeExtremeDays throw.
                _tradeRecords = value;
                ComputeExtremeDays();
            }
        }

        /// <summary>
        /// Computes the least and most profitable days for all trades
        /// </summary>
        private void ComputeExtremeDays()
        {
            // Builds one summary per market-time calendar day, keyed by the yyyy-MM-dd text after
            // ToMarketTimeZone, with Day taken from the group's first record. The query is
            // deferred, so each later Any, Max, Min, Where and foreach groups the list again.
            var dailyRecords = _tradeRecords
                .GroupBy(n => GuiEnvironment.ToMarketTimeZone(n.EntryTime).ToString("yyyy-MM-dd"))
                .Select(g => new
                {
                    DayKey = g.Key,
                    Day = GuiEnvironment.ToMarketTimeZone(g.First().EntryTime),
                    NumTrades = g.Count(),
                    Profit = g.Sum(x => x.ProfitDollars()),
                    Winners = g.Where(x => x.ProfitDollars() > 0).Count(),
                    AvgGainDollars = g.Where(x => x.ProfitDollars() > 0).Sum(x => x.ProfitDollars()),
                    AvgLossDollars = Math.Abs(g.Where(x => x.ProfitDollars() < 0).Sum(x => x.ProfitDollars())),
                    ProbabilityOfSuccess = Math.Round(((double)g.Where(x => x.ProfitDollars() > 0).Count() / (double)g.Count()) * 100, 1),
                    AvgGainPercent = g.Average(x => x.ProfitPercent()),
                    AvgGainDollars2 = g.Average(x => x.ProfitDollars()),
                    TotalGainPercent = g.Sum(x => x.ProfitPercent()),
                    TotalGainDollars = g.Sum(x => x.ProfitDollars())
                });

            // Both anonymous types have the same property names and types in the same order, which
            // makes them one type and lets the exit-date query replace the entry-date one; the
            // replaced query is never run.
            if (_useExitDate)
            {
                dailyRecords = _tradeRecords
                .GroupBy(n => GuiEnvironment.ToMarketTimeZone(n.ExitTime).ToString("yyyy-MM-dd"))
                .Select(g => new
                {
                    DayKey = g.Key,
                    Day = GuiEnvironment.ToMarketTimeZone(g.First().ExitTime),
                    NumTrades = g.Count(),
                    Profit = g.Sum(x => x.ProfitDollars()),
                    Winners = g.Where(x => x.ProfitDollars() > 0).Count(),
                    AvgGainDollars = g.Where(x => x.ProfitDollars() > 0).Sum(x => x.ProfitDollars()),
                    AvgLossDollars = Math.Abs(g.Where(x => x.ProfitDollars() < 0).Sum(x => x.ProfitDollars())),
                    ProbabilityOfSuccess = Math.Round(((double)g.Where(x => x.ProfitDollars() > 0).Count() / (double)g.Count()) * 100, 1),
                    AvgGainPercent = g.Average(x => x.ProfitPercent()),
                    AvgGainDollars2 = g.Average(x => x.ProfitDollars()),
                    TotalGainPercent = g.Sum(x => x.ProfitPercent()),
                    TotalGainDollars = g.Sum(x => x.ProfitDollars())
                });
            }

            // Max and Min throw on an empty sequence, so with no trade records the method returns
            // after clearing the streak counts; TradeRecords is assigned only through the setter,
            // which calls this every time.
            _mostConsecutiveWinningDays = 0;
            _mostConsecutiveLosingDays = 0;
            if (!dailyRecords.Any()) return;
            // maxDailyProfit comes from the same sums the Where compares, so the exact equality
            // picks its day; on a tie the group that appears first in list order wins.
            var maxDailyProfit = dailyRecords.Max(x => x.Profit);
            _mostProfitableDayProfit = maxDailyProfit;
            try
            {
                _mostProfitableDay = dailyRecords.Where(x => x.Profit == maxDailyProfit).First().Day;
            }
            catch { }
            // Same lookup for the lowest daily sum, which is positive when every day made money.
            var minDailyProfit = dailyRecords.Min(x => x.Profit);
            _leastProfitableDayProfit = minDailyProfit;
            try
            {
                _leastProfitableDay = dailyRecords.Where(x => x.Profit == minDailyProfit).First().Day;
            }
            catch { }

            // Days are walked in GroupBy order, the order each day first appears in _tradeRecords,
            // so a streak counts neighbouring groups rather than calendar days, and a day summing
            // to exactly zero counts as losing. Example: daily sums +5, +3, -2, 0, +1 give a
            // winning streak of 2 and a losing streak of 2.
            int consecutiveWinDays = 0;
            int consecutiveLossDays = 0;

            foreach (var record in dailyRecords)
            {
                if (record.Profit > 0)
                {
                    consecutiveLossDays = 0;
                    consecutiveWinDays++;
                }
                else
                {
                    consecutiveWinDays = 0;
                    consecutiveLossDays++;
                }

                // The maxima are cleared above before the loop, so each assignment of
                // TradeRecords reports the streak counts for that data only.
                if (consecutiveWinDays > _mostConsecutiveWinningDays) _mostConsecutiveWinningDays = consecutiveWinDays;
                if (consecutiveLossDays > _mostConsecutiveLosingDays) _mostConsecutiveLosingDays = consecutiveLossDays;
            }
        }

        /// <summary>
        /// Populates the calendar with the trades
        /// </summary>
        /// <param name="tradeRecords"></param>
        public void AddTrades(List<OddsMakerTradeRecord> tradeRecords)
        {
            for (int i = _calendarPanel.Controls.Count - 1; i >= 0; i--) _calendarPanel.Controls[i].Dispose();
            _calendarPanel.Controls.Clear();

            // Rebuilds the header through Initialize, which also refills _dayOfWeekColumn before
            // the cell loop reads it.
            Initialize();

            // Groups only the trades passed in, the same way ComputeExtremeDays groups the full
            // list, so each cell finds at most one summary for its date.
            var dailyRecords = tradeRecords
                .GroupBy(n => GuiEnvironment.ToMarketTimeZone(n.EntryTime).ToString("yyyy-MM-dd"))
                .Select(g => new
                {
                    DayKey = g.Key,
                    Day = GuiEnvironment.ToMarketTimeZone(g.First().EntryTime),
                    NumTrades = g.Count(),
                    Profit = g.Sum(x => x.ProfitDollars()),
                    Winners = g.Where(x => x.ProfitDollars() > 0).Count(),
                    AvgGainDollars = g.Where(x => x.ProfitDollars() > 0).Sum(x => x.ProfitDollars()),
                    AvgLossDollars = Math.Abs(g.Where(x => x.ProfitDollars() < 0).Sum(x => x.ProfitDollars())),
                    ProbabilityOfSuccess = Math.Round(((double)g.Where(x => x.ProfitDollars() > 0).Count() / (double)g.Count()) * 100, 1),
                    AvgGainPercent = g.Average(x => x.ProfitPercent()),
                    AvgGainDollars2 = g.Average(x => x.ProfitDollars()),
                    TotalGainPercent = g.Sum(x => x.ProfitPercent()),
                    TotalGainDollars = g.Sum(x => x.ProfitDollars())
                });

            if (_useExitDate)
            {
                dailyRecords = tradeRecords
                .GroupBy(n => GuiEnvironment.ToMarketTimeZone(n.ExitTime).ToString("yyyy-MM-dd"))
                .Select(g => new
                {
                    DayKey = g.Key,
                    Day = GuiEnvironment.ToMarketTimeZone(g.First().ExitTime),
                    NumTrades = g.Count(),
                    Profit = g.Sum(x => x.ProfitDollars()),
                    Winners = g.Where(x => x.ProfitDollars() > 0).Count(),
                    AvgGainDollars = g.Where(x => x.ProfitDollars() > 0).Sum(x => x.ProfitDollars()),
                    AvgLossDollars = Math.Abs(g.Where(x => x.ProfitDollars() < 0).Sum(x => x.ProfitDollars())),
                    ProbabilityOfSuccess = Math.Round(((double)g.Where(x => x.ProfitDollars() > 0).Count() / (double)g.Count()) * 100, 1),
                    AvgGainPercent = g.Average(x => x.ProfitPercent()),
                    AvgGainDollars2 = g.Average(x => x.ProfitDollars()),
                    TotalGainPercent = g.Sum(x => x.ProfitPercent()),
                    TotalGainDollars = g.Sum(x => x.ProfitDollars())
                });
            }


            // Row 0 holds the headers, so weeks start at row 1; lastMonday starts at MinValue so
            // the first day always passes the week check, and firstWeek keeps that first pass from
            // moving the row.
            int row = 1;
            DateTime lastMonday = DateTime.MinValue;
            bool firstWeek = true;

            DateTime month = new DateTime(_currentMonth.Year, _currentMonth.Month, 1);
            DateTime firstDayOfFirstWeek = month.SundayOfWeek();
            DateTime lastDayOfLastWeek = new DateTime(_currentMonth.Year, _currentMonth.Month, DateTime.DaysInMonth(_currentMonth.Year, _currentMonth.Month)).SaturdayOfWeek();
            // Each day value comes from a date-only constructor plus AddDays, so it sits at
            // midnight.
            for (var day = firstDayOfFirstWeek; day <= lastDayOfLastWeek; day = day.AddDays(1))
            {
                // Matches the day by its yyyy-MM-dd text; the query is deferred, so Count and
                // First below each run the filter again over the grouped summaries.
                var dayTrades = dailyRecords.Where(x =>
                    x.Day.ToString("yyyy-MM-dd") == day.ToString("yyyy-MM-dd"));

                // When day passes the stored SaturdayOfWeek a new week has begun, so row goes up
                // by one and the new week's bound is stored.
                if (day > lastMonday)
                {
                    if (!firstWeek) row++;
                    lastMonday = day.SaturdayOfWeek();
                }
                // The column depends on the weekday alone, so days from the neighbouring months
                // fall into their usual columns.
                int col = _dayOfWeekColumn[day.DayOfWeek];

                DayOfWeekLabel dayOfWeekLabel = new DayOfWeekLabel(day);
                // The 1st of a month shows month and day, such as 3/1, so the month change stands
                // out inside the grid; other days show only the day number.
                if (day.Day == 1) dayOfWeekLabel.Text = day.ToString("M/d");
                else dayOfWeekLabel.Text = day.Day.ToString();

                if (day.Month != _currentMonth.Month || day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday)
                {
                    dayOfWeekLabel.ForeColor = Color.Gray;
                }

                // tooltip
                string tooltip = "";
                // Past weekdays without trades read No trades, while future days and weekends get
                // empty text; since day is at midnight, it counts once ServerFormats.Now reaches
                // its start.
                if (ServerFormats.Now >= day && day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday)
                {
                    tooltip = "No trades";
                }

                // Days without trades stay white with gray text; with trades the summary replaces
                // the text and the color is scaled between the whole list's extremes, not this
                // month's, so shading stays comparable from month to month.
                Color dayBackColor = Color.White;
                Color dayForeColor = Color.Gray;
                if (dayTrades.Count() > 0)
                {
                    var dayTrade = dayTrades.First();
                    tooltip = GetToolTipText(dayTrade.Day, dayTrade.NumTrades, dayTrade.Winners, dayTrade.Profit, dayTrade.AvgGainDollars);
                    dayBackColor = GetDayBackColor(dayTrade.Profit, _leastProfitableDayProfit, _mostProfitableDayProfit);
                    dayForeColor = GetDayForeColor(dayBackColor);
                }

                dayOfWeekLabel.Dock = DockStyle.Fill;
                dayOfWeekLabel.MouseEnter += dowLabel_MouseEnter;
                dayOfWeekLabel.MouseLeave += dowLabel_MouseLeave;
                dayOfWeekLabel.MouseDoubleClick += new MouseEventHandler(dowLabel_MouseDoubleClick);
                dayOfWeekLabel.Margin = new Padding(0);

                if (_calendarType == CalendarType.Small)
                {
                    // Small mode puts the summary in a tooltip on the day label itself; the
                    // AutoPopDelay of 20000 ms keeps the multi-line text up long enough to read.
                    ToolTip toolTip = new ToolTip();
                    toolTip.AutoPopDelay = 20000;
                    toolTip.ToolTipTitle = "Results for " + day.ToString("d");
                    toolTip.SetToolTip(dayOfWeekLabel, tooltip);

                    dayOfWeekLabel.BackColor = dayBackColor;
                    dayOfWeekLabel.ForeColor = dayForeColor;

                    _calendarPanel.Controls.Add(dayOfWeekLabel, col, row);
                }
                else
                {
                    // Other modes build a two-row cell with the day label on a fixed 20-pixel row
                    // and a second label filling the rest with the summary text; the container
                    // carries the back color, and both labels raise the double-click event with
                    // their own day.
                    var dayOfWeekLabel2 = new DayOfWeekLabel(day);
                    dayOfWeekLabel2.Text = tooltip;
                    dayOfWeekLabel2.ForeColor = dayForeColor;
                    dayOfWeekLabel2.AutoSize = true;
                    dayOfWeekLabel2.MouseDoubleClick += new MouseEventHandler(dowLabel_MouseDoubleClick);
                    TableLayoutPanel dayContainer = new TableLayoutPanel();
                    dayContainer.RowCount = 2;
                    dayContainer.ColumnCount = 1;
                    dayContainer.Dock = DockStyle.Fill;
                    dayContainer.Margin = new Padding(0);

                    dayContainer.BackColor = dayBackColor;
                    dayOfWeekLabel.ForeColor = dayForeColor;

                    _calendarPanel.Controls.Add(dayContainer, col, row);

                    dayContainer.Controls.Add(dayOfWeekLabel, 0, 0);
                    dayContainer.Controls.Add(dayOfWeekLabel2, 0, 1);

                    RowStyle rowStyle = new RowStyle();
                    rowStyle.SizeType = SizeType.Absolute;
                    rowStyle.Height = 20;

                    RowStyle rowStyle2 = new RowStyle();
                    rowStyle2.SizeType = SizeType.Percent;
                    rowStyle2.Height = 100;

                    dayContainer.RowStyles.Add(rowStyle);
                    dayContainer.RowStyles.Add(rowStyle2);

                    try
                    {
                        // Lists up to five winning trades of this day from the trades passed in,
                        // largest profit first, matching by the market-time yyyyMMdd text of the
                        // chosen time; the exit-date query replaces the entry-date one when
                        // _useExitDate is set.
                        var maxGains = tradeRecords.Where(x => x.ProfitDollars() > 0 && GuiEnvironment.ToMarketTimeZone(x.EntryTime).ToString("yyyyMMdd") == day.ToString("yyyyMMdd"))
                            .OrderByDescending(x => x.ProfitDollars()).Take(5);
                        if (_useExitDate) maxGains = tradeRecords.Where(x => x.ProfitDollars() > 0 && GuiEnvironment.ToMarketTimeZone(x.ExitTime).ToString("yyyyMMdd") == day.ToString("yyyyMMdd"))
                            .OrderByDescending(x => x.ProfitDollars()).Take(5);

                        var maxGainsString = "Most profitable trades:" + Environment.NewLine;
                        if (maxGains.Count() > 0)
                        {
                            var x = 0;
                            foreach (var gain in maxGains)
                            {
                                x++;
                                // Each line numbers the trade and gives its symbol, its profit to
                                // two decimals and EntryTime as a short time.
                                maxGainsString += x.ToString() + ". " + gain.Symbol + " " + gain.ProfitDollars().ToString("N2") + " from " + gain.EntryTime.ToShortTimeString() + Environment.NewLine;
                            }
                        }
                        else
                        {
                            maxGainsString += "None" + Environment.NewLine;
                        }

                        maxGainsString += Environment.NewLine;

                        // Losses sort ascending, so the most negative profit comes first.
                        var maxLosses = tradeRecords.Where(x => x.ProfitDollars() < 0 && GuiEnvironment.ToMarketTimeZone(x.EntryTime).ToString("yyyyMMdd") == day.ToString("yyyyMMdd"))
                            .OrderBy(x => x.ProfitDollars()).Take(5);
                        if (_useExitDate) maxLosses = tradeRecords.Where(x => x.ProfitDollars() < 0 && GuiEnvironment.ToMarketTimeZone(x.ExitTime).ToString("yyyyMMdd") == day.ToString("yyyyMMdd"))
                            .OrderBy(x => x.ProfitDollars()).Take(5);

                        maxGainsString += "Least profitable trades:" + Environment.NewLine;
                        if (maxLosses.Count() > 0)
                        {
                            var x = 0;
                            foreach (var loss in maxLosses)
                            {
                                x++;
                                maxGainsString += x.ToString() + ". " + loss.Symbol + " " + loss.ProfitDollars().ToString("N2") + " from " + loss.EntryTime.ToShortTimeString() + Environment.NewLine;
                            }
                        }
                        else
                        {
                            maxGainsString += "None" + Environment.NewLine;
                        }

                        ToolTip toolTip2 = new ToolTip();
                        toolTip2.AutoPopDelay = 20000;
                        toolTip2.ToolTipTitle = "Most/Least Profitable for " + day.ToString("d");
                        // The list tooltip goes only on days with trades or days up to
                        // DateTime.Today, so future empty days get none.
                        if (dayTrades.Count() > 0 || DateTime.Today >= day) toolTip2.SetToolTip(dayOfWeekLabel2, maxGainsString);
                    }
                    catch (Exception ex)
                    {
                        var message = ex.Message;
                    }
                }

                // Cleared after the first day so that every later week boundary moves the row.
                firstWeek = false;
            }

            // One header row plus one row per week laid out.
            _calendarPanel.RowCount = row + 1;

            // columns
            for (int col = 0; col < 7; col++)
            {
                // Weekend columns get 7 and weekdays 12; as percent styles they share the width in
                // proportion to their total of 74, about 9.5% for a weekend day.
                ColumnStyle cs = new ColumnStyle();
                cs.SizeType = SizeType.Percent;

                if (col == 0 || col == 6)
                {
                    cs.Width = 7;
                }
                else
                {
                    cs.Width = 12;
                }

                _calendarPanel.ColumnStyles.Add(cs);
            }

            // rows
            RowStyle titleRow = new RowStyle();
            // The header row takes 5% in Large mode and 7% otherwise.
            if (_calendarType == CalendarType.Large) titleRow.Height = 5;
            else titleRow.Height = 7;
            titleRow.SizeType = SizeType.Percent;

            // Clearing first puts the header style at index 0, matching row 0.
            _calendarPanel.RowStyles.Clear();
            _calendarPanel.RowStyles.Add(titleRow);

            for (int i = 0; i < row; i++)
            {
                RowStyle rowStyle = new RowStyle();
                rowStyle.SizeType = SizeType.Percent;
                // Splits the remaining height evenly over the week rows, since RowCount - 1 equals
                // row; six weeks in Small mode give (100 - 7) / 6 = 15.5 each.
                rowStyle.Height = (100 - titleRow.Height) / (_calendarPanel.RowCount - 1);
                _calendarPanel.RowStyles.Add(rowStyle);
            }
        }

        void dowLabel_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Relays a double click from either label of a day cell; senders that are not
            // DayOfWeekLabel are ignored.
            DayOfWeekLabel label = sender as DayOfWeekLabel;
            if (label != null)
            {
                if (DayOfWeekLabelDoubleClick != null)
                {
                    DayOfWeekLabelDoubleClick(label);
                }
            }
        }

        void dowLabel_MouseLeave(object sender, EventArgs e)
        {
            // Wired only to the top day label of each cell, so the summary label in larger cells
            // reports no leave.
            DayOfWeekLabel label = sender as DayOfWeekLabel;
            if (label != null)
            {
                if (DayOfWeekLabelMouseLeave != null)
                {
                    DayOfWeekLabelMouseLeave(label);
                }
            }
        }

        private string GetToolTipText(DateTime day, int trades, int winners, double profit, double avgGain)
        {
            // trades is a group count, at least 1 here, so the division is defined; 3 winners of 4
            // trades gives Win Rate: 75.0% (3 of 4).
            double winRate = (winners / (double)trades) * 100;
            string returnStr = "Win Rate: " + winRate.ToString("N1") + "% (" + winners.ToString() + " of " + trades.ToString() + ")";
            returnStr += Environment.NewLine;
            returnStr += "Profit: " + profit.ToString("N2");
            returnStr += Environment.NewLine;
            returnStr += "Avg Gain: " + avgGain.ToString("N2");

            return returnStr;
        }

        /// <summary>
        /// Scales both colors over one shared bound, the larger of maxProfit and the absolute
        /// minProfit, so equal-sized gains and losses get the same depth. Profits above zero use
        /// green from 0 to the bound, all others red from minus the bound to 0. Example: min -200,
        /// max 100 gives a bound of 200; +50 gives scalar 0.25 and Light(Green, 1.5), while -150
        /// gives scalar 0.25 and Light(Red, 0.5).
        /// </summary>
        private Color GetDayBackColor(double dailyProfit, double minProfit, double maxProfit)
        {
            Color returnColor = Color.White;
            Color Color1 = Color.Red;

            bool DisplayGreen = false;

            double DisplayStartPoint = maxProfit;

            if (Math.Abs(minProfit) > DisplayStartPoint) DisplayStartPoint = Math.Abs(minProfit);

            double DisplayEnd = 0;
            double DisplayBeginning = -DisplayStartPoint;

            if (dailyProfit > 0)
            {
                Color1 = Color.Green;
                DisplayGreen = true;
                DisplayEnd = DisplayStartPoint;
                DisplayBeginning = 0;
            }
            float colorScalar = (float)(dailyProfit - DisplayBeginning) / (float)(DisplayEnd - DisplayBeginning);

            // ControlPaint.Light lightens more as its amount grows, so the green scalar is
            // inverted to darken bigger gains, while the red scalar already falls as a loss grows;
            // a zero profit takes the red branch with scalar 1 and the lightest red.
            if (DisplayGreen == true)
            {
                returnColor = ControlPaint.Light(Color1, ((1 - colorScalar) * 2));
            }
            else
            {
                returnColor = ControlPaint.Light(Color1, (colorScalar * 2));
            }
            return returnColor;
        }

        private Color GetDayForeColor(Color color)
        {
            int foreColor = 0;
            // Picks black or white text from the back color's brightness with the 0.299, 0.587,
            // 0.114 luma weights: white scores 1.0 and gets black text, Color.Green (0, 128, 0)
            // scores about 0.29 and gets white text.
            if ((0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255 > 0.5)
                foreColor = 0;
            else foreColor = 255;

            return Color.FromArgb(foreColor, foreColor, foreColor);
        }

        void dowLabel_MouseEnter(object sender, EventArgs e)
        {
            // Like the leave handler, this fires only for the top day label of each cell.
            DayOfWeekLabel label = sender as DayOfWeekLabel;
            if (label != null)
            {
                if (DayOfWeekLabelMouseEnter != null)
                {
                    DayOfWeekLabelMouseEnter(label);
                }
            }
        }
    }
}
