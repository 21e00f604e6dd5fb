using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using XmlSerializer = System.Xml.Serialization.XmlSerializer;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.RealTimeStockRace;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;

namespace EvvoTia
{
    public delegate void ModifyPositionHandler(Position position, double percentage, TradeOrderSource source);
    public delegate void ModifyPositionQuickButtonHandler(Position position, QuickButtonSetup quickButtonSetup, TradeOrderSource source);
    public delegate void CreatePositionQuickButtonHandler(string symbol, Account account, QuickButtonSetup quickButtonSetup, TradeOrderSource source);
    public delegate void PositionActionHandler(Position position, TradeOrderSource source);
    public delegate void PositionSubmittedHandler(Account account, string symbol, double avgPrice, DateTime entryTime, short isLong, int shares);

    /// <summary>
    /// The positions of every broker with what can be done to them: the context menu and the
    /// quick buttons change a position (Flatten, Half, …), cancel its orders or close it at a
    /// limit; the order entry panel opens new ones. The grid also runs the Money Machine for
    /// the account its settings name (MoneyMachineEngine), which only users with the
    /// "bplusholly" or "ai" authorization may start.
    /// </summary>
    public class PositionsGrid : RobotGrid
    {
        private BindingList<Position> _positions;
        private readonly FlowLayoutPanel _quickButtonPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30 };
        private readonly Panel _moneyMachinePanel = new Panel { Dock = DockStyle.Bottom, Height = 28 };
        private readonly Button _moneyMachineButton = new Button { Text = "Start Money Machine", AutoSize = true, Dock = DockStyle.Left };
        private readonly Label _moneyMachineStatus = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        private readonly List<QuickButtonSetup> _quickButtons = new List<QuickButtonSetup>();
        private readonly List<Form> _exitPositionForms = new List<Form>();
        private readonly Timer _countdownTimer = new Timer { Interval = 1000 };
        private DateTime _countdownEnd;
        private MoneyMachineSettingsClass _moneyMachineSettings = new MoneyMachineSettingsClass();

        public event ModifyPositionHandler ModifyPosition;
        public event ModifyPositionQuickButtonHandler ModifyPositionQuickButton;
        public event CreatePositionQuickButtonHandler CreatePositionQuickButton;
        public event PositionActionHandler CancelOrders;
        public event PositionActionHandler LimitOut;
        public event PositionSubmittedHandler PositionSubmitted;

        /// <summary>
        /// How long before the close the countdown runs (MoneyMachineSessionClass starts it).
        /// </summary>
        public const int COUNTDOWN_MINUTES = 6;

        public PositionsGrid(IConnectionMaster connectionMaster) : base(connectionMaster)
        {
            Text = "Positions";
            AddColumn("Symbol", "Symbol", 60);
            AddColumn("Account", "Account", 90);
            AddColumn("Shares", "Shares", 70, "0.##");
            AddColumn("AverageCost", "Avg Cost", 80, "0.00##");
            AddColumn("Last", "Last", 70, "0.00##");
            AddColumn("UnrealizedProfit", "Unrealized", 90, "N2");
            AddColumn("RealizedProfit", "Realized", 90, "N2");
            AddColumn("StopLossPrice", "Stop", 70, "0.00");
            AddColumn("Strategy", "Strategy", 100);

            AddMenuItem("Flatten", delegate (Position p) { ModifyPosition?.Invoke(p, -100, TradeOrderSource.button_flatten); });
            AddMenuItem("Sell/Cover Half", delegate (Position p) { ModifyPosition?.Invoke(p, -50, TradeOrderSource.button_half); });
            AddMenuItem("Double", delegate (Position p) { ModifyPosition?.Invoke(p, 100, TradeOrderSource.button_double); });
            AddMenuItem("Limit Out", delegate (Position p) { LimitOut?.Invoke(p, TradeOrderSource.button_limit_out); });
            AddMenuItem("Cancel Orders", delegate (Position p) { CancelOrders?.Invoke(p, TradeOrderSource.button_cancel); });

            OrderEntry = new OrderEntry { Dock = DockStyle.Bottom, Visible = false };
            OrderEntryControl = new OrderEntryControl { Dock = DockStyle.Bottom };
            ShowNewOrderEntryControl = true;
            _moneyMachinePanel.Controls.Add(_moneyMachineStatus);
            _moneyMachinePanel.Controls.Add(_moneyMachineButton);
            Controls.Add(_quickButtonPanel);
            Controls.Add(OrderEntry);
            Controls.Add(OrderEntryControl);
            Controls.Add(_moneyMachinePanel);
            _quickButtonPanel.BringToFront();
            _grid.BringToFront();

            MoneyMachineEngine = new MoneyMachineEngine(connectionMaster, this);
            _moneyMachineButton.Click += delegate { StartStopMoneyMachineButtonClick(null); };
            _countdownTimer.Tick += CountdownTimer_Tick;
            SetQuickButtons(DefaultQuickButtons());
            UpdateMoneyMachineStatus();
        }

        private void AddMenuItem(string text, Action<Position> action)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.Click += delegate
            {
                Position position = SelectedItem<Position>();
                if (position != null)
                    action(position);
            };
            GridContextMenu.Items.Insert(GridContextMenu.Items.Count - 1, item);
        }

        /// <summary>
        /// The quick buttons a new grid has: flatten and halve the selected position.
        /// </summary>
        private static List<QuickButtonSetup> DefaultQuickButtons()
        {
            return new List<QuickButtonSetup>
            {
                new QuickButtonSetup { ButtonName = "Flatten", OrderType = "Market", OrderQuantity = -100, OrderQuantityUnits = "Percent" },
                new QuickButtonSetup { ButtonName = "Half", OrderType = "Market", OrderQuantity = -50, OrderQuantityUnits = "Percent" }
            };
        }

        private void SetQuickButtons(IEnumerable<QuickButtonSetup> setups)
        {
            _quickButtons.Clear();
            _quickButtonPanel.Controls.Clear();
            foreach (QuickButtonSetup setup in setups)
            {
                _quickButtons.Add(setup);
                Button button = new Button { Text = setup.ButtonName, AutoSize = true, Tag = setup };
                button.Click += QuickButton_Click;
                _quickButtonPanel.Controls.Add(button);
            }
        }

        /// <summary>
        /// A quick button acts on the selected position; one that opens positions (a size in
        /// shares or dollars) uses the order entry's symbol and account when no position is
        /// selected.
        /// </summary>
        private void QuickButton_Click(object sender, EventArgs e)
        {
            QuickButtonSetup setup = (QuickButtonSetup)((Control)sender).Tag;
            Position position = SelectedItem<Position>();
            if (position != null)
            {
                ModifyPositionQuickButton?.Invoke(position, setup, TradeOrderSource.button_custom);
            }
            else if (setup.OrderQuantityUnits != "Percent")
            {
                OrderEntryPanel panel = ShowNewOrderEntryControl ? (OrderEntryPanel)OrderEntryControl : OrderEntry;
                if (!string.IsNullOrEmpty(panel.Symbol) && panel.OrderAccount != null)
                    CreatePositionQuickButton?.Invoke(panel.Symbol, panel.OrderAccount, setup, TradeOrderSource.button_custom);
            }
        }

        public BindingList<Position> Positions
        {
            get { return _positions; }
            set { _positions = value; Bind(value); }
        }

        public BindingList<Account> Accounts { get; set; }
        public BindingList<TradeOrder> Orders { get; set; }
        public BindingList<TradeExecution> Executions { get; set; }
        public BindingList<TradingStrategy> Strategies { get; set; }
        public List<Instrument> Instruments { get; set; }

        public OrderEntry OrderEntry { get; private set; }
        public OrderEntryControl OrderEntryControl { get; private set; }

        /// <summary>
        /// Which of the two order entry panels the grid shows.
        /// </summary>
        public bool ShowNewOrderEntryControl { get; private set; }

        /// <summary>
        /// Clears the drawn profit (all brokers disconnected) and redraws.
        /// </summary>
        public void ProfitChartClearRedraw(bool anyOpenPositions)
        {
            _grid.Invalidate();
        }

        #region Money Machine

        public MoneyMachineEngine MoneyMachineEngine { get; private set; }

        public MoneyMachineSettingsClass MoneyMachineSettings
        {
            get { return _moneyMachineSettings; }
            set { _moneyMachineSettings = value ?? new MoneyMachineSettingsClass(); }
        }

        /// <summary>
        /// Greater than 0 once the settings were saved as a profile.
        /// </summary>
        public int MoneyMachineProfileId { get; set; }

        public bool MoneyMachineRunning { get; private set; }

        /// <summary>
        /// Set when the user stopped loading the race a session's cloud link names.
        /// </summary>
        public bool RaceCloudLinkLoadAborted { get; set; }

        /// <summary>
        /// The Start/Stop button: stops a running Money Machine, or starts it for the account
        /// the settings name (attached to the race, if one is given). False when it did not
        /// start; the user is told why.
        /// </summary>
        public bool StartStopMoneyMachineButtonClick(RealTimeStockRaceForm realTimeStockRaceForm)
        {
            if (MoneyMachineRunning)
            {
                StartStopMoneyMachine(true);
                return true;
            }
            if (!Robot.MoneyMachineAllowed())
            {
                MessageBox.Show("The Money Machine is for Premium Users Only", "CyleNia");
                return false;
            }
            if (_moneyMachineSettings.UserAccountId == 0 && Accounts != null && Accounts.Count > 0)
            {
                Account account = Accounts.FirstOrDefault(x => x.Broker != null && x.Broker.InternalCode() == PaperManager.INTERNAL_CODE) ?? Accounts[0];
                _moneyMachineSettings.UserAccountId = account.UserAccountId;
                _moneyMachineSettings.BrokerInternalCode = account.Broker == null ? "" : account.Broker.InternalCode();
            }
            string result = MoneyMachineEngine.StartSession(_moneyMachineSettings, realTimeStockRaceForm);
            switch (result)
            {
                case "started":
                    MoneyMachineStarted();
                    return true;
                case "pendingstart":
                    MoneyMachineRunning = true;
                    UpdateMoneyMachinePendingStatus();
                    return true;
                case "savesettings":
                    MessageBox.Show("Save the Money Machine settings before starting it.", "Money Machine");
                    return false;
                case "noconfig":
                    MessageBox.Show("The Money Machine settings name no way to enter positions (alerts, price alerts, a race or manual positions).", "Money Machine");
                    return false;
                case "accountnotfound":
                    MessageBox.Show("The account of the Money Machine settings is not connected.", "Money Machine");
                    return false;
                default:
                    MessageBox.Show("The Money Machine did not start (the market may be closed today, or the brokers are still loading).", "Money Machine");
                    return false;
            }
        }

        /// <summary>
        /// Stops (stop true) or starts the Money Machine.
        /// </summary>
        public void StartStopMoneyMachine(bool stop)
        {
            if (!stop)
            {
                StartStopMoneyMachineButtonClick(null);
                return;
            }
            MoneyMachineEngine.StopSessions(false);
            _countdownTimer.Stop();
            MoneyMachineRunning = false;
            CloseMoneyMachineExitPositionForms("");
            UpdateMoneyMachineStatus();
        }

        /// <summary>
        /// A session that waited for its start time has started.
        /// </summary>
        public void MoneyMachineStarted()
        {
            MoneyMachineRunning = true;
            UpdateMoneyMachineStatus();
        }

        public void UpdateMoneyMachinePendingStatus()
        {
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                _moneyMachineButton.Text = "Stop Money Machine";
                _moneyMachineStatus.Text = _moneyMachineSettings.StartTime.HasValue
                    ? "Money Machine starts at " + _moneyMachineSettings.StartTime.Value.ToString("HH:mm")
                    : "Money Machine waiting to start";
            });
        }

        /// <summary>
        /// The market closes in a few minutes: the status counts down, and the Money Machine
        /// stops when it reaches zero.
        /// </summary>
        public void StartMoneyMachineCountdownTimer()
        {
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                if (_countdownTimer.Enabled)
                    return;
                _countdownEnd = DateTime.Now.AddMinutes(COUNTDOWN_MINUTES);
                _countdownTimer.Start();
            });
        }

        private void CountdownTimer_Tick(object sender, EventArgs e)
        {
            TimeSpan left = _countdownEnd - DateTime.Now;
            if (left <= TimeSpan.Zero)
            {
                _countdownTimer.Stop();
                StartStopMoneyMachine(true);
                return;
            }
            _moneyMachineStatus.Text = "Money Machine stops in " + left.ToString(@"m\:ss");
        }

        private void UpdateMoneyMachineStatus()
        {
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                _moneyMachineButton.Text = MoneyMachineRunning ? "Stop Money Machine" : "Start Money Machine";
                _moneyMachineStatus.Text = MoneyMachineRunning ? "Money Machine running" : "Money Machine stopped";
            });
        }

        /// <summary>
        /// Closes the exit prompts for a symbol ("" for all).
        /// </summary>
        public void CloseMoneyMachineExitPositionForms(string symbol)
        {
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                foreach (Form form in _exitPositionForms.ToList())
                {
                    if (symbol == "" || (form.Tag as string) == symbol)
                    {
                        _exitPositionForms.Remove(form);
                        if (!form.IsDisposed)
                            form.Close();
                    }
                }
            });
        }

        /// <summary>
        /// Loads the saved profile that is the race default into the grid's settings; false when
        /// there is none.
        /// </summary>
        public bool GetRaceDefaultMoneyMachineProfile()
        {
            MoneyMachineSettingsClass profile = MoneyMachineProfiles.Load().FirstOrDefault(x => x.RaceDefault);
            if (profile == null)
                return false;
            _moneyMachineSettings = profile;
            MoneyMachineProfileId = 1;
            return true;
        }

        /// <summary>
        /// Makes the grid's settings a race-default profile (entries and exits from the race) and
        /// saves it.
        /// </summary>
        public void CreateNewRaceDefaultMoneyMachineSettingsAndProfile()
        {
            _moneyMachineSettings.RaceDefault = true;
            _moneyMachineSettings.UseRaceForEntry = true;
            _moneyMachineSettings.UseRaceForExit = true;
            if (string.IsNullOrEmpty(_moneyMachineSettings.RuleName))
                _moneyMachineSettings.RuleName = "Race Default";
            if (_moneyMachineSettings.FilterCode == null)
                _moneyMachineSettings.FilterCode = "";
            List<MoneyMachineSettingsClass> profiles = MoneyMachineProfiles.Load();
            profiles.RemoveAll(x => x.RaceDefault);
            profiles.Add(_moneyMachineSettings);
            MoneyMachineProfiles.Save(profiles);
            MoneyMachineProfileId = 1;
        }

        #endregion

        public override void Save(XmlNode destination)
        {
            base.Save(destination);
            destination.SetProperty("NEW_ORDER_ENTRY", ShowNewOrderEntryControl);
            XmlNode buttonsNode = destination.NewNode("QUICK_BUTTONS");
            foreach (QuickButtonSetup setup in _quickButtons)
                setup.Save(buttonsNode.NewNode("BUTTON"));
            destination.SetProperty("MONEY_MACHINE_PROFILE_ID", MoneyMachineProfileId);
            destination.SetProperty("MONEY_MACHINE_SETTINGS", MoneyMachineProfiles.ToXml(_moneyMachineSettings));
        }

        public override void Restore(XmlNode source)
        {
            base.Restore(source);
            if (source == null)
                return;
            ShowNewOrderEntryControl = source.Property("NEW_ORDER_ENTRY", true);
            OrderEntry.Visible = !ShowNewOrderEntryControl;
            OrderEntryControl.Visible = ShowNewOrderEntryControl;
            XmlNode buttonsNode = source.Node("QUICK_BUTTONS");
            if (buttonsNode != null && buttonsNode.ChildNodes.Count > 0)
                SetQuickButtons(buttonsNode.ChildNodes.Cast<XmlNode>().Select(QuickButtonSetup.Restore));
            MoneyMachineProfileId = source.Property("MONEY_MACHINE_PROFILE_ID", 0);
            MoneyMachineSettingsClass settings = MoneyMachineProfiles.FromXml(source.Property("MONEY_MACHINE_SETTINGS", ""));
            if (settings != null)
                _moneyMachineSettings = settings;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _countdownTimer.Dispose();
                if (MoneyMachineRunning)
                    MoneyMachineEngine.StopSessions(true);
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The saved Money Machine settings (profiles), in the data directory.
    /// </summary>
    public static class MoneyMachineProfiles
    {
        public const string FILENAME = "MoneyMachineProfiles.xml";

        private static string FileName
        {
            get { return Path.Combine(GuiEnvironment.DataDirectory ?? "", FILENAME); }
        }

        public static List<MoneyMachineSettingsClass> Load()
        {
            try
            {
                if (!File.Exists(FileName))
                    return new List<MoneyMachineSettingsClass>();
                using (var reader = XmlReader.Create(FileName, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    return (List<MoneyMachineSettingsClass>)new XmlSerializer(typeof(List<MoneyMachineSettingsClass>)).Deserialize(reader);
                }
            }
            catch (Exception)
            {
                return new List<MoneyMachineSettingsClass>();
            }
        }

        public static void Save(List<MoneyMachineSettingsClass> profiles)
        {
            try
            {
                using (var stream = File.Create(FileName))
                {
                    new XmlSerializer(typeof(List<MoneyMachineSettingsClass>)).Serialize(stream, profiles);
                }
            }
            catch (Exception)
            {
            }
        }

        public static string ToXml(MoneyMachineSettingsClass settings)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(MoneyMachineSettingsClass)).Serialize(writer, settings);
                return writer.ToString();
            }
        }

        public static MoneyMachineSettingsClass FromXml(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return null;
            try
            {
                using (var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    return (MoneyMachineSettingsClass)new XmlSerializer(typeof(MoneyMachineSettingsClass)).Deserialize(reader);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
