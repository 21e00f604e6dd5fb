/*
 * A set of RobotGrid subclasses for the Robot's lists. Each constructor sets the grid's Text and
 * defines its columns. Setting the list property binds that list to the grid. OrdersGrid also adds
 * a Cancel Order item to the context menu. TradingSummary does not show positions directly: it
 * rebuilds its own per-account rows from the positions list each time that list changes.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using CyleNia.TIProGUI;
using CyleNia.ZenbeLio.Interfaces;

namespace EvvoTia
{
    /// <summary>
    /// The broker accounts and their figures.
    /// </summary>
    public class AccountsGrid : RobotGrid
    {
        /// <summary>
        /// The list is kept so the getter can return it. The setter also passes it to Bind.
        /// </summary>
        private BindingList<Account> _accounts;

        public AccountsGrid(IConnectionMaster connectionMaster) : base(connectionMaster)
        {
            Text = "Accounts";
            AddColumn("PrivacyName", "Account", 110);
            // "N2" shows two decimals with group separators.
            AddColumn("AccountValue", "Value", 90, "N2");
            AddColumn("BuyingPower", "Buying Power", 90, "N2");
            AddColumn("AvailableFunds", "Available", 90, "N2");
            AddColumn("RealizedProfit", "Realized", 80, "N2");
            AddColumn("UnrealizedProfit", "Unrealized", 80, "N2");
        }

        public BindingList<Account> Accounts
        {
            get { return _accounts; }
            set { _accounts = value; Bind(value); }
        }
    }

    /// <summary>
    /// The orders of every broker, newest state first as the brokers report them. The context
    /// menu cancels the selected order.
    /// </summary>
    public class OrdersGrid : RobotGrid
    {
        private BindingList<TradeOrder> _orders;

        public OrdersGrid(IConnectionMaster connectionMaster) : base(connectionMaster)
        {
            Text = "Orders";
            AddColumn("Symbol", "Symbol", 60);
            AddColumn("Account", "Account", 90);
            AddColumn("Buy", "Buy", 40);
            AddColumn("TradeType", "Type", 70);
            // "0.##" drops trailing zeros: 100 shows as 100 and 12.5 as 12.5. "0.00##" on the
            // price columns keeps two to four decimals: 10 shows as 10.00 and 10.12344 as 10.1234.
            AddColumn("Shares", "Shares", 60, "0.##");
            AddColumn("LimitPrice", "Limit", 70, "0.00##");
            AddColumn("StopPrice", "Stop", 70, "0.00##");
            AddColumn("Status", "Status", 90);
            AddColumn("FilledShares", "Filled", 60, "0.##");
            AddColumn("FilledPrice", "Fill Price", 70, "0.00##");
            AddColumn("TimeInForce", "TIF", 50);
            AddColumn("TradingStrategy", "Strategy", 100);
            AddColumn("OrderId", "Order Id", 90);
            AddColumn("Updated", "Updated", 120);
            ToolStripMenuItem cancelItem = new ToolStripMenuItem("Cancel Order");
            // The cancel goes through only when a row is selected, the order has a broker and
            // IsOpen is true. Otherwise the click does nothing. The request is tagged as coming
            // from the cancel button.
            cancelItem.Click += delegate
            {
                TradeOrder order = SelectedItem<TradeOrder>();
                if (order != null && order.Broker != null && order.IsOpen)
                    order.Broker.CancelOrder(order, TradeOrderSource.button_cancel);
            };
            // Inserting at index 0 puts Cancel Order above the base grid's Pinned item.
            GridContextMenu.Items.Insert(0, cancelItem);
        }

        public BindingList<TradeOrder> Orders
        {
            get { return _orders; }
            set { _orders = value; Bind(value); }
        }

        public BindingList<Account> Accounts { get; set; }
        public BindingList<TradingStrategy> Strategies { get; set; }
        /// <summary>The broker whose orders to show; null for all.</summary>
        public IBroker Broker { get; set; }
    }

    /// <summary>
    /// The fills reported by the brokers.
    /// </summary>
    public class ExecutionsGrid : RobotGrid
    {
        private BindingList<TradeExecution> _executions;

        public ExecutionsGrid(IConnectionMaster connectionMaster) : base(connectionMaster)
        {
            Text = "Executions";
            AddColumn("FillTime", "Time", 120);
            AddColumn("Symbol", "Symbol", 60);
            AddColumn("Account", "Account", 90);
            AddColumn("IsBuy", "Buy", 40);
            AddColumn("Shares", "Shares", 60, "0.##");
            AddColumn("Price", "Price", 70, "0.00##");
            AddColumn("Commission", "Commission", 70, "0.00");
            AddColumn("RealizedPnl", "Realized", 70, "0.00");
            AddColumn("Strategy", "Strategy", 100);
            AddColumn("ExecId", "Execution Id", 90);
        }

        public BindingList<TradeExecution> Executions
        {
            get { return _executions; }
            set { _executions = value; Bind(value); }
        }

        public BindingList<Account> Accounts { get; set; }
        public BindingList<TradingStrategy> Strategies { get; set; }
    }

    /// <summary>
    /// The Robot's messages, newest first.
    /// </summary>
    public class MessagesGrid : RobotGrid
    {
        private BindingList<RobotMessage> _messages;

        public MessagesGrid(IConnectionMaster connectionMaster) : base(connectionMaster)
        {
            Text = "Messages";
            AddColumn("Time", "Time", 120);
            AddColumn("Source", "Source", 100);
            // Fill mode gives the message column whatever width is left over, rather than a fixed
            // 500.
            AddColumn("Text", "Message", 500).AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }

        public BindingList<RobotMessage> Messages
        {
            get { return _messages; }
            set { _messages = value; Bind(value); }
        }
    }

    /// <summary>
    /// The Money Machine's messages, newest first, with the account they are about.
    /// </summary>
    public class MoneyMachineMessagesGrid : MessagesGrid
    {
        public MoneyMachineMessagesGrid(IConnectionMaster connectionMaster) : base(connectionMaster)
        {
            Text = "Money Machine Messages";
            // The base constructor has already added Time, Source and Message. Setting
            // DisplayIndex to 1 places Account between Time and Source, unless a restored layout
            // moves it.
            AddColumn("AccountName", "Account", 90).DisplayIndex = 1;
        }

        public BindingList<Account> Accounts { get; set; }
    }

    /// <summary>
    /// Profit per account over the open positions: positions, long and short shares, realized and
    /// unrealized profit.
    /// </summary>
    public class TradingSummary : RobotGrid
    {
        private BindingList<Position> _positions;
        /// <summary>
        /// The grid stays bound to this one list for its whole life. UpdateRows refills the list in
        /// place, so the binding never needs replacing.
        /// </summary>
        private readonly BindingList<TradingSummaryRow> _rows = new BindingList<TradingSummaryRow>();

        public TradingSummary(IConnectionMaster connectionMaster) : base(connectionMaster)
        {
            Text = "Summary";
            AddColumn("Account", "Account", 110);
            AddColumn("OpenPositions", "Positions", 70);
            AddColumn("RealizedProfit", "Realized", 90, "N2");
            AddColumn("UnrealizedProfit", "Unrealized", 90, "N2");
            AddColumn("TotalProfit", "Total", 90, "N2");
            Bind(_rows);
        }

        public BindingList<Account> Accounts { get; set; }

        public BindingList<Position> Positions
        {
            get { return _positions; }
            set
            {
                if (_positions != null)
                    _positions.ListChanged -= Positions_ListChanged;
                _positions = value;
                if (_positions != null)
                    _positions.ListChanged += Positions_ListChanged;
                // Rebuilds the rows at once on assignment. A null list leaves the summary empty.
                UpdateRows();
            }
        }

        private void Positions_ListChanged(object sender, ListChangedEventArgs e)
        {
            // BeginInvoke queues the rebuild on the control's thread. Before the handle exists
            // BeginInvoke cannot be used, so the rebuild runs at once.
            if (IsHandleCreated)
                BeginInvoke((MethodInvoker)UpdateRows);
            else
                UpdateRows();
        }

        private void UpdateRows()
        {
            // Events are off while clearing and refilling, so the grid gets one reset instead of
            // an event for each row.
            _rows.RaiseListChangedEvents = false;
            _rows.Clear();
            if (_positions != null)
            {
                // ToList takes a snapshot of the positions. Positions with no Account are left
                // out, and each distinct Account gets one row.
                foreach (var group in _positions.ToList().Where(x => x.Account != null).GroupBy(x => x.Account))
                {
                    // A worked example: an account with one position (100 shares, realized 5,
                    // unrealized 20) and one flat position (0 shares, realized -3, unrealized
                    // null). This gives OpenPositions 1, RealizedProfit 2, UnrealizedProfit 20, so
                    // a Total of 22.
                    _rows.Add(new TradingSummaryRow
                    {
                        Account = group.Key.PrivacyName,
                        OpenPositions = group.Count(x => x.Shares != 0),
                        RealizedProfit = group.Sum(x => x.RealizedProfit),
                        UnrealizedProfit = group.Sum(x => x.UnrealizedProfit ?? 0)
                    });
                }
            }
            _rows.RaiseListChangedEvents = true;
            // With events back on, ResetBindings raises a single reset so the grid reloads every
            // row.
            _rows.ResetBindings();
        }
    }

    public class TradingSummaryRow
    {
        public string Account { get; set; }
        public int OpenPositions { get; set; }
        public decimal RealizedProfit { get; set; }
        public decimal UnrealizedProfit { get; set; }
        /// <summary>
        /// TotalProfit is computed on each read, not stored. For example, realized 2 and unrealized
        /// 20 give 22.
        /// </summary>
        public decimal TotalProfit { get { return RealizedProfit + UnrealizedProfit; } }
    }
}
