/*
 * Robot widgets for editing trading strategies and reviewing trading results. StrategyGrid and
 * HollyGrid each show TradingStrategy rows beside a PropertyGrid that edits whichever row is
 * selected. StrategyGrid works on a list the host assigns through Strategies, and it raises
 * TradingStrategyUserChanged after each add, delete or edit. HollyGrid owns a fixed long/short
 * pair and stores them under LONG and SHORT child nodes. Calendar and PerformanceForm both read
 * Robot.SharedExecutions: the calendar lists one day's fills with their realized total, and the
 * performance grid regroups all fills by strategy name every five seconds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.TIProGUI;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;

namespace EvvoTia
{
    /// <summary>
    /// The user's strategies: a list, the selected strategy's settings, and buttons to add a
    /// long or short strategy or delete one. Each change is reported (TradingStrategyUserChanged)
    /// so the Robot can keep it.
    /// </summary>
    public class StrategyGrid : RobotGrid
    {
        /// <summary>
        /// Set only through Strategies, which also binds the grid to it; AddStrategy returns early
        /// while it is null.
        /// </summary>
        private BindingList<TradingStrategy> _strategies;
        private readonly PropertyGrid _editor = new PropertyGrid { Dock = DockStyle.Right, Width = 280, ToolbarVisible = false };

        public event Action<string> MessageSent;
        /// <summary>
        /// Raised with the affected strategy after an add, a delete or a property edit. On a delete
        /// the strategy has already been removed, so handlers receive an object that is no longer
        /// in Strategies.
        /// </summary>
        public event Action<TradingStrategy> TradingStrategyUserChanged;

        public StrategyGrid(IConnectionMaster connectionMaster) : base(connectionMaster)
        {
            Text = "Strategies";
            AddColumn("Name", "Name", 140);
            AddColumn("Long", "Long", 45);
            AddColumn("AccountName", "Account", 100);
            AddColumn("TradeEntryType", "Entry", 70);
            AddColumn("PositionSizeValue", "Size", 70, "0.##");
            AddColumn("PositionSizeType", "Size In", 70);
            AddColumn("StopLossType", "Stop", 70);
            AddColumn("TargetType", "Target", 70);
            AddColumn("TradesSoFarToday", "Trades Today", 80);
            // The editor is docked on the right of the grid, and the button row below is docked at
            // the bottom.
            Controls.Add(_editor);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 32 };
            Button newLong = new Button { Text = "New Long", AutoSize = true };
            Button newShort = new Button { Text = "New Short", AutoSize = true };
            Button delete = new Button { Text = "Delete", AutoSize = true };
            buttons.Controls.AddRange(new Control[] { newLong, newShort, delete });
            Controls.Add(buttons);
            newLong.Click += delegate { AddStrategy(true); };
            newShort.Click += delegate { AddStrategy(false); };
            delete.Click += delegate { DeleteSelected(); };
            // Each selection change points the editor at SelectedItem's result, so the editor
            // always edits the row that is currently selected.
            _grid.SelectionChanged += delegate { _editor.SelectedObject = SelectedItem<TradingStrategy>(); };
            // The property grid writes straight into the strategy object, so this handler only has
            // to report the change and repaint the grid so the row shows the new values.
            _editor.PropertyValueChanged += delegate
            {
                TradingStrategy strategy = _editor.SelectedObject as TradingStrategy;
                if (strategy != null)
                {
                    TradingStrategyUserChanged?.Invoke(strategy);
                    _grid.Invalidate();
                }
            };
        }

        public BindingList<TradingStrategy> Strategies
        {
            get { return _strategies; }
            // Rebinds the grid to the new list. AddStrategy and DeleteSelected change this same
            // list object, so the host sees their changes in the list it assigned.
            set { _strategies = value; Bind(value); }
        }

        public BindingList<Account> Accounts { get; set; }
        public BindingList<Position> Positions { get; set; }

        /// <summary>
        /// The number in the name is the list count plus one, so with three strategies a new long
        /// one is "Long Strategy 4". After a delete, the number can repeat a name that already
        /// exists.
        /// </summary>
        private void AddStrategy(bool isLong)
        {
            if (_strategies == null)
                return;
            TradingStrategy strategy = new TradingStrategy
            {
                Name = (isLong ? "Long" : "Short") + " Strategy " + (_strategies.Count + 1),
                Long = isLong
            };
            // The first account becomes the default when Accounts is set and not empty. Otherwise
            // AccountName keeps whatever TradingStrategy starts with.
            Account account = Accounts == null ? null : Accounts.FirstOrDefault();
            if (account != null)
                strategy.AccountName = account.Name;
            // The strategy is added to the list before the message and the event, so handlers
            // already find it in Strategies.
            _strategies.Add(strategy);
            MessageSent?.Invoke("Strategy " + strategy.Name + " added.");
            TradingStrategyUserChanged?.Invoke(strategy);
        }

        /// <summary>
        /// The manual strategies ("1", "-1") cannot be deleted.
        /// </summary>
        private void DeleteSelected()
        {
            TradingStrategy strategy = SelectedItem<TradingStrategy>();
            // Returns without asking when nothing is selected or when one of the protected ids is
            // selected.
            if (strategy == null || strategy.Id == "1" || strategy.Id == "-1")
                return;
            // On Cancel the list is left untouched and no event is raised.
            if (MessageBox.Show(this, "Delete strategy " + strategy.Name + "?", "Strategies", MessageBoxButtons.OKCancel) != DialogResult.OK)
                return;
            _strategies.Remove(strategy);
            MessageSent?.Invoke("Strategy " + strategy.Name + " deleted.");
            TradingStrategyUserChanged?.Invoke(strategy);
        }
    }

    /// <summary>
    /// Holly AI trading (for users with the AI authorization; Robot.StartWidget checks it): the
    /// long and short strategies that the Holly AI alerts are traded with, and their settings.
    /// </summary>
    public class HollyGrid : RobotGrid
    {
        /// <summary>
        /// Holds exactly the two strategies built in the constructor; nothing adds or removes
        /// entries afterwards, so the grid always shows two rows.
        /// </summary>
        private readonly BindingList<TradingStrategy> _hollyStrategies = new BindingList<TradingStrategy>();
        private readonly PropertyGrid _editor = new PropertyGrid { Dock = DockStyle.Right, Width = 280, ToolbarVisible = false };

        public HollyGrid(IConnectionMaster connectionMaster) : base(connectionMaster)
        {
            Text = "Holly AI";
            // The ids are fixed so that saved layouts and trades refer to the same two objects
            // across sessions. Both strategies use DAY time in force.
            LongStrategy = new TradingStrategy { Id = "holly_long", Name = "Holly AI Long", Long = true, TimeInForce = "DAY" };
            ShortStrategy = new TradingStrategy { Id = "holly_short", Name = "Holly AI Short", Long = false, TimeInForce = "DAY" };
            _hollyStrategies.Add(LongStrategy);
            _hollyStrategies.Add(ShortStrategy);
            AddColumn("Name", "Strategy", 140);
            AddColumn("AccountName", "Account", 100);
            AddColumn("PositionSizeValue", "Size", 70, "0.##");
            AddColumn("PositionSizeType", "Size In", 70);
            AddColumn("TradesSoFarToday", "Trades Today", 80);
            Bind(_hollyStrategies);
            Controls.Add(_editor);
            _grid.SelectionChanged += delegate { _editor.SelectedObject = SelectedItem<TradingStrategy>(); };
            // Starts as docked; the flag is only stored here and the host may change it.
            AttachedToRobot = true;
        }

        /// <summary>
        /// These two objects are never replaced, because Restore updates them in place, so any
        /// reference taken from these properties stays current.
        /// </summary>
        public TradingStrategy LongStrategy { get; private set; }
        public TradingStrategy ShortStrategy { get; private set; }
        public BindingList<Account> Accounts { get; set; }

        /// <summary>
        /// The Holly tab is docked in the Robot.
        /// </summary>
        public bool AttachedToRobot { get; set; }

        /// <summary>
        /// The base grid state is written first, then each strategy goes under its own child node
        /// so Restore can find them by name.
        /// </summary>
        public override void Save(XmlNode destination)
        {
            base.Save(destination);
            LongStrategy.Save(destination.NewNode("LONG"));
            ShortStrategy.Save(destination.NewNode("SHORT"));
        }

        public override void Restore(XmlNode source)
        {
            // The base state is restored before the null check, so a null source still reaches
            // base.Restore.
            base.Restore(source);
            if (source == null)
                return;
            // A missing LONG or SHORT node leaves that strategy unchanged, which on a fresh grid
            // means the constructor defaults.
            XmlNode longNode = source.Node("LONG");
            if (longNode != null)
                LongStrategy.Restore(longNode);
            XmlNode shortNode = source.Node("SHORT");
            if (shortNode != null)
                ShortStrategy.Restore(shortNode);
        }
    }

    /// <summary>
    /// The Robot's trading day by day: pick a day to see its fills and realized profit.
    /// </summary>
    public class Calendar : UserControl, IRobotSaveable
    {
        /// <summary>
        /// Only one day can be picked, because ShowDay takes a single date.
        /// </summary>
        private readonly MonthCalendar _calendar = new MonthCalendar { Dock = DockStyle.Left, MaxSelectionCount = 1 };
        private readonly ListBox _list = new ListBox { Dock = DockStyle.Fill };
        private readonly ContextMenuStrip _menu = new ContextMenuStrip();
        /// <summary>
        /// Hidden until a host sets UsingPinnedMenuItem. CheckOnClick flips the check on each click
        /// and raises CheckedChanged.
        /// </summary>
        private readonly ToolStripMenuItem _pinnedItem = new ToolStripMenuItem("Pinned") { CheckOnClick = true, Visible = false };

        public Calendar()
        {
            Text = "Calendar";
            Controls.Add(_list);
            // The calendar is added after the list, and WinForms docks the last added control
            // first. So the calendar takes the left edge and the list fills what remains.
            Controls.Add(_calendar);
            _menu.Items.Add(_pinnedItem);
            ContextMenuStrip = _menu;
            // Pinning keeps the containing window above other windows and unchecking clears that
            // again. When the containing form is the Robot itself, TopMost is left alone.
            _pinnedItem.CheckedChanged += delegate
            {
                Form form = FindForm();
                if (form != null && !(form is Robot))
                    form.TopMost = _pinnedItem.Checked;
            };
            _calendar.DateSelected += delegate { ShowDay(_calendar.SelectionStart.Date); };
            // Today's fills are shown before any date is picked.
            ShowDay(DateTime.Today);
        }

        public bool UsingPinnedMenuItem
        {
            get { return _pinnedItem.Visible; }
            set { _pinnedItem.Visible = value; }
        }

        /// <summary>
        /// The list is rebuilt only when a date is picked, not as new fills arrive. Fills are
        /// matched on the calendar date of FillTime and sorted by time, giving lines such as
        /// "10:15:02  BOT 100 XYZ @ 12.5". A total line always closes the list, so a day with no
        /// fills shows only a zero realized total.
        /// </summary>
        private void ShowDay(DateTime day)
        {
            _list.Items.Clear();
            List<TradeExecution> executions = Robot.SharedExecutions.Where(x => x.FillTime.Date == day).OrderBy(x => x.FillTime).ToList();
            foreach (TradeExecution execution in executions)
                _list.Items.Add(execution.FillTime.ToString("HH:mm:ss") + "  " + (execution.IsBuy ? "BOT " : "SLD ") + execution.Shares + " " + execution.Symbol + " @ " + execution.Price);
            // A fill without RealizedPnl counts as 0 in the total.
            _list.Items.Add("Realized: " + executions.Sum(x => x.RealizedPnl ?? 0).ToString("N2"));
        }

        public void Save(XmlNode destination)
        {
            // Written whether or not the pin item is shown.
            destination.SetProperty("PINNED", _pinnedItem.Checked);
        }

        public void Restore(XmlNode source)
        {
            // Applied only while the pin item is shown, so the host must set UsingPinnedMenuItem
            // before calling Restore. Setting Checked raises CheckedChanged, which applies TopMost
            // at once if the control is already on a form.
            if (source != null && UsingPinnedMenuItem)
                _pinnedItem.Checked = source.Property("PINNED", false);
        }
    }

    /// <summary>
    /// How each strategy did: its fills, shares and realized profit, from the Robot's executions.
    /// </summary>
    public class PerformanceForm : RobotGrid
    {
        private readonly BindingList<PerformanceRow> _rows = new BindingList<PerformanceRow>();
        /// <summary>
        /// A Windows Forms timer, so UpdateRows runs on the UI thread that owns the bound list.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 5000 };

        /// <summary>
        /// Passes null to the base because this grid only reads the Robot's shared executions, not
        /// a connection.
        /// </summary>
        public PerformanceForm() : base(null)
        {
            Text = "Performance";
            AddColumn("Strategy", "Strategy", 140);
            AddColumn("Fills", "Fills", 60);
            AddColumn("Shares", "Shares", 80, "0.##");
            AddColumn("RealizedProfit", "Realized", 90, "N2");
            Bind(_rows);
            _timer.Tick += delegate { UpdateRows(); };
            _timer.Start();
            UpdateRows();
        }

        private void UpdateRows()
        {
            // Change events are switched off while the rows are rebuilt, and ResetBindings then
            // refreshes the grid once per tick instead of once per row.
            _rows.RaiseListChangedEvents = false;
            _rows.Clear();
            // Fills with no strategy are grouped under "(none)". For example, three fills of 100,
            // 50 and 25 shares for one strategy give Fills 3 and Shares 175, and a missing
            // RealizedPnl counts as 0.
            foreach (var group in Robot.SharedExecutions.GroupBy(x => x.Strategy == null ? "(none)" : x.Strategy.Name))
                _rows.Add(new PerformanceRow { Strategy = group.Key, Fills = group.Count(), Shares = group.Sum(x => x.Shares), RealizedProfit = group.Sum(x => x.RealizedPnl ?? 0) });
            _rows.RaiseListChangedEvents = true;
            _rows.ResetBindings();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the timer stops further ticks from rebuilding rows of a control that has
            // been disposed.
            if (disposing)
                _timer.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// One row per strategy name. The property names match the first AddColumn argument used in
    /// PerformanceForm.
    /// </summary>
    public class PerformanceRow
    {
        public string Strategy { get; set; }
        public int Fills { get; set; }
        public decimal Shares { get; set; }
        public double RealizedProfit { get; set; }
    }
}
