using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CyleNia.XML;

namespace EvvoTia
{
    /// <summary>
    /// An order as an order entry panel holds it, for Robot.BuildOrderEntryTradeSubmitted2RowData.
    /// </summary>
    public interface IOrderEntryControl
    {
        string Symbol { get; }
        bool Buy { get; }
        decimal? Price { get; }
        decimal? StopPrice { get; }
        decimal? Shares { get; }
        int LimitGoodForSeconds { get; }
        DateTime? TimeStop { get; }
    }

    /// <summary>
    /// What both order entry panels share: symbol, account, side, type, size, prices and time
    /// in force; Buy and Sell hand the order to the Robot (TradeSubmitted). The panel follows
    /// symbol linking.
    /// </summary>
    public class OrderEntryPanel : UserControl, IOrderEntryControl, IAcceptSymbolLinking
    {
        protected readonly TextBox _symbolBox = new TextBox { Width = 70, CharacterCasing = CharacterCasing.Upper };
        protected readonly ComboBox _accountBox = new ComboBox { Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
        protected readonly ComboBox _typeBox = new ComboBox { Width = 80, DropDownStyle = ComboBoxStyle.DropDownList };
        protected readonly NumericUpDown _sharesBox = new NumericUpDown { Width = 70, Maximum = 10000000, DecimalPlaces = 0, Value = 100 };
        protected readonly NumericUpDown _priceBox = new NumericUpDown { Width = 80, Maximum = 1000000, DecimalPlaces = 2, Increment = 0.01m };
        protected readonly NumericUpDown _stopBox = new NumericUpDown { Width = 80, Maximum = 1000000, DecimalPlaces = 2, Increment = 0.01m };
        protected readonly ComboBox _tifBox = new ComboBox { Width = 60, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Button _buyButton = new Button { Text = "Buy", BackColor = Color.LightGreen, Width = 60 };
        private readonly Button _sellButton = new Button { Text = "Sell", BackColor = Color.LightPink, Width = 60 };
        private BindingList<Account> _accounts;
        private bool _buy;

        /// <summary>
        /// Raised when the user presses Buy or Sell.
        /// </summary>
        public event Action<OrderEntryPanel> TradeSubmitted;

        public OrderEntryPanel()
        {
            _typeBox.Items.AddRange(new object[] { "Market", "Limit", "Stop", "Stop Limit" });
            _typeBox.SelectedIndex = 1;
            _tifBox.Items.AddRange(new object[] { "DAY", "GTC" });
            _tifBox.SelectedIndex = 0;
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoScroll = true };
            panel.Controls.Add(new Label { Text = "Symbol", AutoSize = true, Margin = new Padding(3, 6, 0, 0) });
            panel.Controls.Add(_symbolBox);
            panel.Controls.Add(_accountBox);
            panel.Controls.Add(_typeBox);
            panel.Controls.Add(new Label { Text = "Shares", AutoSize = true, Margin = new Padding(3, 6, 0, 0) });
            panel.Controls.Add(_sharesBox);
            panel.Controls.Add(new Label { Text = "Price", AutoSize = true, Margin = new Padding(3, 6, 0, 0) });
            panel.Controls.Add(_priceBox);
            panel.Controls.Add(new Label { Text = "Stop", AutoSize = true, Margin = new Padding(3, 6, 0, 0) });
            panel.Controls.Add(_stopBox);
            panel.Controls.Add(_tifBox);
            panel.Controls.Add(_buyButton);
            panel.Controls.Add(_sellButton);
            Controls.Add(panel);
            Height = 60;
            _buyButton.Click += delegate { Submit(true); };
            _sellButton.Click += delegate { Submit(false); };
        }

        private void Submit(bool buy)
        {
            _buy = buy;
            if (string.IsNullOrEmpty(Symbol))
            {
                MessageBox.Show(this, "Enter a symbol first.", "Order Entry");
                return;
            }
            TradeSubmitted?.Invoke(this);
        }

        public BindingList<Account> Accounts
        {
            get { return _accounts; }
            set
            {
                _accounts = value;
                _accountBox.DataSource = value;
                _accountBox.DisplayMember = "PrivacyName";
            }
        }

        public Account OrderAccount
        {
            get { return _accountBox.SelectedItem as Account; }
        }

        public string Symbol
        {
            get { return _symbolBox.Text.Trim(); }
            set { _symbolBox.Text = value; }
        }

        public bool Buy
        {
            get { return _buy; }
        }

        public TradeType TradeType
        {
            get
            {
                switch (_typeBox.SelectedIndex)
                {
                    case 0: return TradeType.Market;
                    case 2: return TradeType.Stop;
                    case 3: return TradeType.StopLimit;
                    default: return TradeType.Limit;
                }
            }
        }

        public decimal? Price
        {
            get { return (TradeType == TradeType.Limit || TradeType == TradeType.StopLimit) && _priceBox.Value > 0 ? _priceBox.Value : (decimal?)null; }
        }

        public decimal? StopPrice
        {
            get { return (TradeType == TradeType.Stop || TradeType == TradeType.StopLimit) && _stopBox.Value > 0 ? _stopBox.Value : (decimal?)null; }
        }

        public decimal? Shares
        {
            get { return _sharesBox.Value > 0 ? _sharesBox.Value : (decimal?)null; }
        }

        public string TimeInForce
        {
            get { return (string)_tifBox.SelectedItem; }
        }

        public int LimitGoodForSeconds
        {
            get { return 0; }
        }

        public DateTime? TimeStop { get; set; }

        /// <summary>
        /// The order for Robot.orderEntry_TradeSubmitted2.
        /// </summary>
        public OrderEntryModel ToModel()
        {
            return new OrderEntryModel
            {
                Symbol = Symbol,
                Buy = Buy,
                OrderAccount = OrderAccount,
                TradeType = TradeType,
                Shares = Shares,
                Price = Price,
                StopPrice = StopPrice,
                TimeInForce = TimeInForce,
                TimeStop = TimeStop,
                TradeOrderSource = TradeOrderSource.order_entry
            };
        }

        // Symbol linking.
        public string LinkChannel { get; set; } = SymbolLinkChannels.DefaultLinkChannel;
        public bool LinkEnabled { get; set; } = true;

        public string CurrentSymbol()
        {
            return Symbol;
        }

        public void ChangeSymbol(string symbol, RowData rowData, string sourceWindow)
        {
            if (!LinkEnabled)
                return;
            MiscHelper.InvokeIfRequired(this, delegate { Symbol = symbol; });
        }
    }

    /// <summary>
    /// The classic order entry panel of the positions grid.
    /// </summary>
    public class OrderEntry : OrderEntryPanel
    {
    }

    /// <summary>
    /// The newer order entry panel, which also takes a size in dollars.
    /// </summary>
    public class OrderEntryControl : OrderEntryPanel
    {
        /// <summary>
        /// Whole shares a dollar amount buys at the instrument's last price, rounded down; null
        /// without a price.
        /// </summary>
        public static decimal? CalculateSharesFromQuantity(Instrument instrument, int dollars)
        {
            if (instrument == null || instrument.Last <= 0)
                return null;
            return Math.Floor(dollars / instrument.Last);
        }
    }

    /// <summary>
    /// An order entry window of its own (a positions grid's order entry, detached).
    /// </summary>
    public class OrderEntryForm : Form, ISaveLayout
    {
        public const string FORM_TYPE = "ROBOT_ORDER_ENTRY";
        private static readonly WindowIconCache _windowIconCache = new WindowIconCache("ROBOT");

        public OrderEntryForm(bool showNewOrderEntryControl = true)
        {
            ShowNewOrderEntryControl = showNewOrderEntryControl;
            OrderEntry = new OrderEntry { Dock = DockStyle.Fill, Visible = !showNewOrderEntryControl };
            OrderEntryControl = new OrderEntryControl { Dock = DockStyle.Fill, Visible = showNewOrderEntryControl };
            Controls.Add(OrderEntry);
            Controls.Add(OrderEntryControl);
            Text = "Order Entry";
            ClientSize = new Size(560, 70);
            _windowIconCache.SetIcon(this);
        }

        public bool ShowNewOrderEntryControl { get; private set; }
        public OrderEntry OrderEntry { get; private set; }
        public OrderEntryControl OrderEntryControl { get; private set; }
        public WindowIconCache WindowIconCache { get { return _windowIconCache; } }
        public bool Pinned { get; set; }

        public virtual void SaveLayout(XmlNode parent)
        {
            XmlNode description = LayoutManager.SaveBase(parent, this, FORM_TYPE);
            description.SetProperty("NEW_CONTROL", ShowNewOrderEntryControl);
        }

        /// <summary>
        /// The window comes back linked to the open Robot's accounts and orders.
        /// </summary>
        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, delegate (XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID)
            {
                Robot robot = RobotUtils.FindExistingRobotForm();
                if (robot == null)
                    return;
                OrderEntryForm form = new OrderEntryForm(description.Property("NEW_CONTROL", true));
                robot.LinkOrderEntryForm(form);
                LayoutManager.RestoreBase(description, form, ignorePosition, cascadePosition);
                form.Show();
            });
        }
    }

    /// <summary>
    /// The trade entry window: a stand-alone order entry for the Robot's accounts.
    /// </summary>
    public class TradeEntry : OrderEntryForm
    {
        public new const string FORM_TYPE = "ROBOT_TRADE_ENTRY";

        public TradeEntry() : base(true)
        {
            Text = "Trade Entry";
        }

        public override void SaveLayout(XmlNode parent)
        {
            LayoutManager.SaveBase(parent, this, FORM_TYPE);
        }

        public new static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, delegate (XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID)
            {
                Robot robot = RobotUtils.FindExistingRobotForm();
                if (robot == null)
                    return;
                TradeEntry form = new TradeEntry();
                robot.LinkOrderEntryForm(form);
                LayoutManager.RestoreBase(description, form, ignorePosition, cascadePosition);
                form.Show();
            });
        }
    }
}
