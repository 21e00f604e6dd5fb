/*
 * Sets up and launches the Money Machine from a small window with account and profile drop-downs
 * above a property grid, and Start and Save Profile buttons below. The grid edits one
 * MoneyMachineSettingsClass object in place. Saving writes that object into the profile list and
 * reloads the drop-down. Start copies the chosen account's ids into the settings, gives them to
 * the Robot's first positions grid and toggles that grid's Money Machine. A layout restore rule
 * rebuilds the window when a saved layout is loaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.TIProGUI;
using CyleNia.XML;

namespace EvvoTia
{
    /// <summary>
    /// Where the Money Machine is set up and launched (Tools menu "Money Machine", for users
    /// with the "bplusholly" or "ai" authorization): the account, a saved profile or new
    /// settings, and Start/Stop. It runs on the Robot's first positions grid, opening one when
    /// there is none.
    /// </summary>
    public class MoneyMachineLaunchForm : Form, ISaveLayout
    {
        public const string FORM_TYPE = "MONEY_MACHINE_LAUNCH";
        public const string DEFAULT_FILENAME = "MoneyMachineLaunch.xml";
        /// <summary>
        /// Static, so every launch window shares one cache; the constructor applies its icon and
        /// the WindowIconCache property exposes it for layout handling.
        /// </summary>
        private static readonly WindowIconCache _windowIconCache = new WindowIconCache("MONEY_MACHINE");

        private readonly Robot _robot;
        private readonly ComboBox _accountBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        private readonly ComboBox _profileBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        private readonly PropertyGrid _settingsGrid = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false };
        private readonly Button _startButton = new Button { Text = "Start", AutoSize = true };
        private readonly Button _saveButton = new Button { Text = "Save Profile", AutoSize = true };
        private List<MoneyMachineSettingsClass> _profiles;
        /// <summary>
        /// The very object the property grid edits and that is saved or handed to the positions
        /// grid. When it came from the profile drop-down, grid edits change that entry of _profiles
        /// directly, even before Save Profile is pressed.
        /// </summary>
        private MoneyMachineSettingsClass _settings = new MoneyMachineSettingsClass();

        public MoneyMachineLaunchForm(Robot robot)
        {
            _robot = robot;
            Text = "Money Machine";
            ClientSize = new Size(460, 520);
            _windowIconCache.SetIcon(this);
            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 64 };
            top.Controls.Add(new Label { Text = "Account", AutoSize = true, Margin = new Padding(3, 6, 3, 0) });
            top.Controls.Add(_accountBox);
            top.Controls.Add(new Label { Text = "Profile", AutoSize = true, Margin = new Padding(3, 6, 3, 0) });
            top.Controls.Add(_profileBox);
            FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34 };
            bottom.Controls.Add(_startButton);
            bottom.Controls.Add(_saveButton);
            // The Fill grid is added before the docked panels so that WinForms lays out the top
            // and bottom panels first and the grid takes only the space left between them.
            Controls.Add(_settingsGrid);
            Controls.Add(top);
            Controls.Add(bottom);

            _accountBox.DisplayMember = "PrivacyName";
            foreach (Account account in _robot.Accounts)
                _accountBox.Items.Add(account);
            if (_accountBox.Items.Count > 0)
                _accountBox.SelectedIndex = 0;
            LoadProfiles();
            _profileBox.SelectedIndexChanged += delegate
            {
                MoneyMachineSettingsClass profile = _profileBox.SelectedItem as MoneyMachineSettingsClass;
                // A null selection gives a fresh default settings object rather than leaving the
                // grid on the previous profile.
                _settings = profile ?? new MoneyMachineSettingsClass();
                _settingsGrid.SelectedObject = _settings;
            };
            _settingsGrid.SelectedObject = _settings;
            _startButton.Click += delegate { StartStop(); };
            _saveButton.Click += delegate { SaveProfile(); };
        }

        private void LoadProfiles()
        {
            _profiles = MoneyMachineProfiles.Load();
            _profileBox.Items.Clear();
            _profileBox.DisplayMember = "RuleName";
            foreach (MoneyMachineSettingsClass profile in _profiles)
                _profileBox.Items.Add(profile);
        }

        private void SaveProfile()
        {
            if (string.IsNullOrEmpty(_settings.RuleName))
            {
                MessageBox.Show(this, "Give the settings a RuleName first.", "Money Machine");
                return;
            }
            // A null FilterCode is stored as an empty string before the profile list is saved.
            if (_settings.FilterCode == null)
                _settings.FilterCode = "";
            // RuleName is the profile key: an existing profile with the same name (exact,
            // case-sensitive match) is replaced, not duplicated.
            _profiles.RemoveAll(x => x.RuleName == _settings.RuleName);
            _profiles.Add(_settings);
            MoneyMachineProfiles.Save(_profiles);
            LoadProfiles();
        }

        private void StartStop()
        {
            if (!Robot.MoneyMachineAllowed())
            {
                MessageBox.Show("The Money Machine is for Premium Users Only", "CyleNia");
                return;
            }
            // Uses the first positions grid. If there is none, a Positions tab is opened and the
            // search repeated; if there is still none, the click does nothing.
            PositionsGrid grid = _robot.GetPositionsGridUserControls().OfType<PositionsGrid>().FirstOrDefault();
            if (grid == null)
            {
                _robot.StartWidget(BrokerManagerWidget.Positions, BrokerManagerWidgetStartType.Tab);
                grid = _robot.GetPositionsGridUserControls().OfType<PositionsGrid>().FirstOrDefault();
            }
            if (grid == null)
                return;
            // Account ids and settings go to the grid only when it is not running, so a Stop click
            // leaves the running settings untouched.
            if (!grid.MoneyMachineRunning)
            {
                Account account = _accountBox.SelectedItem as Account;
                if (account != null)
                {
                    _settings.UserAccountId = account.UserAccountId;
                    // An account with no broker gets an empty code, which sessions are later
                    // matched against.
                    _settings.BrokerInternalCode = account.Broker == null ? "" : account.Broker.InternalCode();
                }
                grid.MoneyMachineSettings = _settings;
            }
            grid.StartStopMoneyMachineButtonClick(null);
            // The label is read back from the grid after the toggle, so it stays "Start" if the
            // start did not take.
            _startButton.Text = grid.MoneyMachineRunning ? "Stop" : "Start";
        }

        public WindowIconCache WindowIconCache
        {
            get { return _windowIconCache; }
        }

        public bool Pinned { get; set; }

        public void SaveLayout(XmlNode parent)
        {
            LayoutManager.SaveBase(parent, this, FORM_TYPE);
        }

        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, delegate (XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID)
            {
                // Without an open Robot window nothing is restored. The new form is registered on
                // the Robot before its saved position is applied.
                Robot robot = RobotUtils.FindExistingRobotForm();
                if (robot == null)
                    return;
                MoneyMachineLaunchForm form = new MoneyMachineLaunchForm(robot);
                robot.MoneyMachineLaunchForm = form;
                LayoutManager.RestoreBase(description, form, ignorePosition, cascadePosition);
                form.Show();
            });
        }
    }
}
