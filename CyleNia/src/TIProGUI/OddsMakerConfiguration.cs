/*
 * Collects the settings for a backtest request on one alert strategy in a WinForms window. It
 * turns them into an OddsMakerRequest and creates an OddsMakerResults window from it. The
 * constructor builds the controls, sizes the time sliders from the market open and close times,
 * snapshots that starting state into a default memento, and then applies either that default or
 * the caller's saved OddsMakerConfigMemento. The stop and target filter lists arrive later through
 * a server callback, which rebinds both combos and reselects the stored filter codes. Simulate Buy
 * or Simulate Sell writes the controls back into the caller's memento, passes a clone to the
 * AlertForm, fills the shared request and hides the window; Cancel restores the last-run settings
 * instead. A user close only hides the form, so the same instance can be shown again, and the
 * nested memento class reads and writes the settings as XML.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using CyleNia.XML;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;



namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Keeps one reusable OddsMakerRequest and two mementos. _memento records the control state
    /// right after construction, and _userOddsSetting records the settings last run or loaded for
    /// the caller. The time sliders hold minute offsets: the start slider counts up from the market
    /// open, while the end and time-of-day stop sliders count back from the market close, so their
    /// values are zero or below.
    /// </summary>
    public class OddsMakerConfiguration : Form
    {
        /// <summary>
        /// memento of last settings user specified
        /// </summary>
        private OddsMakerConfigMemento _memento = new OddsMakerConfigMemento();
        /// <summary>
        /// Source of the send manager and the connection passed to the filter loader, the
        /// configuration windows and the results window.
        /// </summary>
        private IConnectionMaster _connectionMaster;
        /// <summary>
        /// Passed to every RecordUseCase call and used to read the server's general info.
        /// </summary>
        private ISendManager _sendManager;

        /// <summary>
        /// Source of the request
        /// </summary>
        public AlertForm AlertForm { get { return _alertForm; } }
        /// <summary>
        /// Besides being the source of the request, this form stores the configuration window's
        /// screen position (oddsLocation_X/Y), which is read in the constructor and written
        /// whenever the window hides. It also receives a clone of the settings on each run.
        /// </summary>
        private AlertForm _alertForm;

        /// <summary>
        /// Phrase nodes under ODDSMAKER/PHRASES. PopulateStrings reads the currency symbol and
        /// button captions from them.
        /// </summary>
        private List<XmlNode> _phrases;
        /// <summary>
        /// Created only after restoreDefault has applied the settings, so the font selection runs
        /// on the final control state.
        /// </summary>
        private FontManager _fontManager;
        /// <summary>
        /// Base font size handed to the FontManager. It matches the 9.75 pt font the form uses.
        /// </summary>
        private const float DEFAULT_FONT_SIZE = 9.75F;
        /// <summary>
        /// Phrases shared with other windows. Only the Cancel caption is read here.
        /// </summary>
        private List<XmlNode> _commonPhrases;
        /// <summary>
        /// Node list for ODDSMAKER/ODDSMAKER_CONFIG. It supplies most captions, the advanced
        /// show/hide labels and the help page address.
        /// </summary>
        private List<XmlNode> _oddsMakerConfig;
        /// <summary>
        /// Replaced by a new panel each time the help screen opens, and disposed when it closes.
        /// The instance created here is never shown.
        /// </summary>
        private System.Windows.Forms.FlowLayoutPanel _panelBrowser = new System.Windows.Forms.FlowLayoutPanel();
        /// <summary>
        /// Location entries whose TEXT values fill cboLocation. The index the user picks, not the
        /// text, is what loadData and the memento use.
        /// </summary>
        private XmlNode _location;

        /// <summary>
        /// Exit Condition Alert used for noting which alert user
        /// wishes to use for advanced exit point
        /// </summary>
        private string _exitCondition;
        /// <summary>
        /// Appended to the localized title and passed on to the results window.
        /// </summary>
        private string _windowName;
        /// <summary>
        /// Configuration string of the entry strategy. It is both the strategy whose filters are
        /// loaded for the stop and target combos and the request's EntryCondition.
        /// </summary>
        private string _alertConfig;
        /// <summary>
        /// Public and reused for every run. makeANote reads SuccessDirectionUp from it. Fields that
        /// a run does not assign keep the values from the previous run, for example TargetFilter
        /// after the user switches back to a fixed amount.
        /// </summary>
        public OddsMakerRequest _request = new OddsMakerRequest();
        /// <summary>
        /// Holds the most recent results window. A new one replaces it on each run.
        /// </summary>
        private OddsMakerResults _result;

        /// <summary>
        /// Ordered filters of the entry strategy. The list is empty until OnConfigLoaded runs, and
        /// both combos are bound to it.
        /// </summary>
        private List<Filter> _filters = new List<Filter>();
        /// <summary>
        /// Internal code of the target filter to preselect once filters arrive. It comes from the
        /// memento, and an empty string means no preference, so the first filter is chosen.
        /// </summary>
        private string _targetFilter = "";
        /// <summary>
        /// Internal code of the stop filter to preselect, handled the same way as _targetFilter.
        /// </summary>
        private string _stopFilter = "";
        /// <summary>
        /// Copied from the global setting when the form is created. UpdateColumnConfigStatus writes
        /// it back, so this form and the global setting stay in step.
        /// </summary>
        private OddsMakerColumnConfiguration _columnConfigType = GuiEnvironment.OddsMakerColumnConfigType;

        /// <summary>
        /// Prefix for the configuration string given to the favorite-column picker. GetColumnConfig
        /// appends the show entries to it.
        /// </summary>
        private const string COLUMN_INITIAL_CONFIGURATION_PREFIX = "O=8000000000000000000000000_41D_0&WN=My+Alerts";

        /// <summary>
        /// Pixels trimmed from each end of a track bar's width before a value label is placed along
        /// it, so the label follows the thumb's travel rather than the full control width.
        /// </summary>
        private const int TRACKBAR_TICK_HORIZONTAL_BORDER = 15;

        /// <summary>
        /// The caller's memento. It is updated by makeANote on each run and restored from on
        /// Cancel. setUserOddsSettings can replace it.
        /// </summary>
        private OddsMakerConfigMemento _userOddsSetting;
        /// <summary>
        /// Constructor for window configuration event raised by user.
        /// </summary>
        public OddsMakerConfiguration(string alertConfig,IConnectionMaster connectionMaster,
                                         string windowName,
                                         AlertForm alertForm,
                                         OddsMakerConfigMemento userOddsSetting)
        {
            // The send manager is taken from the connection at once, so the connection must not be
            // null.
            _connectionMaster = connectionMaster;
            _sendManager = _connectionMaster.SendManager;
            _windowName = windowName;
            _alertConfig = alertConfig;
            _userOddsSetting = userOddsSetting;
            // The trade direction comes from the saved setting before any control exists.
            // HighlightBuySell later bolds the matching button.
            _request.SuccessDirectionUp = _userOddsSetting.Long;
            _exitCondition = "";
            _alertForm = alertForm;
            // The controls must exist before anything below touches them.
            InitializeComponent();

            // Each of these reads one section of the global XML configuration. PopulateStrings, a
            // few lines down, depends on all of them.
            _location = XmlHelper.Select(
                XmlHelper.Node(
                XmlHelper.Node(GuiEnvironment.XmlConfig, "ODDSMAKER"), "LOCATIONS"));

            _phrases = XmlHelper.Node(
                XmlHelper.Node(GuiEnvironment.XmlConfig, "ODDSMAKER"), "PHRASES");

            _commonPhrases = XmlHelper.Node(GuiEnvironment.XmlConfig, "COMMON_PHRASES");
            _oddsMakerConfig = XmlHelper.Node(
                XmlHelper.Node(GuiEnvironment.XmlConfig, "ODDSMAKER"), "ODDSMAKER_CONFIG");

            // The icon is shared with the rest of the GUI.
            this.Icon = GuiEnvironment.Icon;

            // The designer sets StartPosition to Manual, so this stored position is used as is.
            this.Location = new Point(_alertForm.oddsLocation_X, _alertForm.oddsLocation_Y);

            //set maximum of trackbars to whatever the server allows
            trackBarDailyExitDays.Maximum = trackBarTestDays.Maximum = GuiEnvironment.GetGeneralInfo(_connectionMaster.SendManager).GetOddsMakerDays();
            labelTestDaysMax.Text = GuiEnvironment.GetGeneralInfo(_connectionMaster.SendManager).GetOddsMakerDays().ToString();

            // Captions and location items must be filled before the snapshot below, so that the
            // snapshot records a real location index.
            PopulateStrings();
            // Slider ranges are set before the snapshot, so the default memento stores values
            // already inside the real ranges.
            SetSlidersMinMax();

            // This snapshot becomes the factory defaults used by Restore Defaults.
            _memento.makeANote(this);

            // A memento still marked isNew was never noted or loaded with IS_NEW false, so the
            // default snapshot is applied instead.
            if (_userOddsSetting.isNew)
            {
                restoreDefault(_memento);
            }
            else
            {
                restoreDefault(_userOddsSetting);
            }
            // Font handling starts only after the settings are applied.
            _fontManager = new FontManager(this, DEFAULT_FONT_SIZE);
            selectTheFont();
            // The value-changed handlers are attached here, after restoreDefault has run. The
            // start/end clamping in those handlers therefore did not run during the restore in
            // this constructor, but it does run during later restores.
            InitializeTimeSliders();
            // The advanced panel opens when a saved setting uses a trailing stop or an exit alert;
            // otherwise it starts collapsed. The argument means hide.
            if (rdoExitCondPercent.Checked || rdoExitCondBars.Checked || rdoExitCondAnotherAlert.Checked)
            {
                ToggleAdvancedSection(false);
            }
            else
            {
                ToggleAdvancedSection(true);
            }

            // Syncs the column radios with the type read from the global setting.
            UpdateColumnConfigStatus();

            // Highlighting waits for Shown, because Focus only takes effect on a visible window.
            Shown += this.OddsMakerConfiguration_Shown;
            // The filter combos stay empty until the server answers. The state call below sets
            // enablement from the checkboxes alone, and PopulateFilters runs it again once the
            // data arrives.
            RequestFilters();
            FixStopAndTargetGuiState();
        }


        /// <summary>
        /// Asks the server for the entry strategy's configuration so its filters can be offered as
        /// stop and target levels.
        /// </summary>
        private void RequestFilters()
        {
            // OnConfigLoaded receives the result. PopulateFilters wraps its work in
            // InvokeIfRequired, so the callback may arrive on any thread.
            new ConfigurationWindowManager().LoadFromServer(_connectionMaster, ConfigurationType.Scanner, OnConfigLoaded, _alertConfig, null, false);
        }

        /// <summary>
        /// Replaces the filter list with the server's ordered filters and rebinds both combos.
        /// </summary>
        private void OnConfigLoaded(ConfigurationWindowManager configManager)
        {
            _filters.Clear();
            _filters = configManager.FiltersInOrder.ToList<Filter>();
            PopulateFilters();
        }

        /// <summary>
        /// Binds each combo through its own BindingSource over the same list. This gives each combo
        /// its own current position, so choosing a target does not move the stop selection.
        /// </summary>
        private void PopulateFilters()
        {
            MiscHelper.InvokeIfRequired(this, delegate
            {


                //Target
                comboBoxTargetFilter.DataSource = new BindingSource(_filters, null);
                comboBoxTargetFilter.DisplayMember = "Description";
                comboBoxTargetFilter.ValueMember = "InternalCode";

                // Selects the stored code only when the new list contains it. Otherwise the first
                // filter is used. For example, a memento holding a code the strategy no longer has
                // falls back to index 0.
                if (_targetFilter != "" && _filters.Where(x => x.InternalCode == _targetFilter).Count() > 0)
                {
                    Filter target = _filters.Where(x => x.InternalCode == _targetFilter).First();
                    comboBoxTargetFilter.SelectedValue = target.InternalCode;
                }
                else
                {
                    comboBoxTargetFilter.SelectedIndex = 0;
                }

                //Stop
                comboBoxStopFilter.DataSource = new BindingSource(_filters, null);
                comboBoxStopFilter.DisplayMember = "Description";
                comboBoxStopFilter.ValueMember = "InternalCode";

                // Same lookup as for the target, using the stored stop code.
                if (_stopFilter != "" && _filters.Where(x => x.InternalCode == _stopFilter).Count() > 0)
                {
                    Filter stop = _filters.Where(x => x.InternalCode == _stopFilter).First();
                    comboBoxStopFilter.SelectedValue = stop.InternalCode;
                }
                else
                {
                    comboBoxStopFilter.SelectedIndex = 0;
                }

                // Rebinding can change selection and enablement, so the control state is derived
                // again afterwards.
                FixStopAndTargetGuiState();
            });
        }

        /// <summary>
        /// Derives enablement from the two main checkboxes and the two use-filter checkboxes. For
        /// example, with Stop Loss checked and its filter box checked, the amount box is disabled
        /// and the filter combo is enabled. With Stop Loss unchecked, the filter box, amount box
        /// and combo are all disabled, although the filter box keeps its Checked value.
        /// </summary>
        private void FixStopAndTargetGuiState()
        {
            MiscHelper.InvokeIfRequired(this, delegate
            {
                //The order of these statements being important, 
                checkBoxUseStopFilter.Enabled = chkStopLoss.Checked;
                checkBoxUseTargetFilter.Enabled = chkProfitTarget.Checked;

                txtStopLoss.Enabled = !checkBoxUseStopFilter.Checked && chkStopLoss.Checked;
                txtProfitTarget.Enabled = !checkBoxUseTargetFilter.Checked && chkProfitTarget.Checked;

                comboBoxStopFilter.Enabled = chkStopLoss.Checked && checkBoxUseStopFilter.Checked;
                comboBoxTargetFilter.Enabled = chkProfitTarget.Checked && checkBoxUseTargetFilter.Checked;
            });
        }
        /// <summary>
        /// Runs once when the window first appears.
        /// </summary>
        private void OddsMakerConfiguration_Shown(object sender, EventArgs e)
        {
            HighlightBuySell();
        }
        /// <summary>
        /// Bolds the button for the current direction, sets the other to regular weight, and gives
        /// the bold one focus. Each call creates new Font objects from the buttons' current fonts.
        /// </summary>
        private void HighlightBuySell()
        {
            if (_request.SuccessDirectionUp)
            {
                Font fontBuy = new Font(btnSimulateBuy.Font, FontStyle.Bold);
                btnSimulateBuy.Font = fontBuy;
                Font fontSell = new Font(btnSimulateSell.Font, FontStyle.Regular);
                btnSimulateSell.Font = fontSell;
                btnSimulateBuy.Focus();
            }
            else
            {                
                Font fontSell = new Font(btnSimulateSell.Font, FontStyle.Bold);
                btnSimulateSell.Font = fontSell;
                Font fontBuy = new Font(btnSimulateBuy.Font, FontStyle.Regular);
                btnSimulateBuy.Font = fontBuy;
                btnSimulateSell.Focus();
            }
        }
        /// <summary>
        /// Form size before the help screen widened it. buttonCloseHelp_Click puts it back.
        /// </summary>
        Size _preHelpScreenFormSize;

        /// <summary>
        /// Overlays a panel holding a web browser and a Close Help button on the entry area, and
        /// widens the form to the entry panel's width plus 200 pixels. The help address comes from
        /// CONFIG_HELP_URL, with a built-in fallback. The button bar is hidden and Help disabled
        /// while the overlay is shown, so only Close Help can dismiss it.
        /// </summary>
        private void ShowHelpScreen()
        {
            _preHelpScreenFormSize = this.Size;

            this.Size = new Size(this.panelEntrySection.Width + 200, this.Size.Height);

            _panelBrowser = new FlowLayoutPanel();
            // The panel reaches down to the bottom of the button bar it covers, which is hidden a
            // few lines below.
            _panelBrowser.Size = new Size(this.Size.Width - 40, panelButtons.Bottom);
            _panelBrowser.Location = new Point(this.panelEntrySection.Left, this.panelEntrySection.Top);
            _panelBrowser.WrapContents = true;

            WebBrowser webBrowser1 = new WebBrowser();
            string url = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "CONFIG_HELP_URL"), "VALUE", "http://www.help.example/OddsMaker/Help.html");
            webBrowser1.Url = new Uri(url);
            webBrowser1.ScriptErrorsSuppressed = true;
            // The browser is 40 pixels shorter than the panel. This leaves room for the Close Help
            // button, which the flow layout places after it.
            webBrowser1.Size = new Size(_panelBrowser.Width - 2, _panelBrowser.Height - 40);
            webBrowser1.Location = new Point(_panelBrowser.Left + 2, _panelBrowser.Top + 2);
            _panelBrowser.Controls.Add(webBrowser1);

            Button btn = new Button();
            btn.Text = "Close Help";
            btn.Click += new System.EventHandler(this.buttonCloseHelp_Click);
            _panelBrowser.Controls.Add(btn);

            this.Controls.Add(_panelBrowser);
            _panelBrowser.BringToFront();
            buttonShowHelp.Enabled = false;
            panelButtons.Visible = false;
        }

        /// <summary>
        /// Reverses ShowHelpScreen. Disposing the panel also disposes the browser and the button it
        /// contains.
        /// </summary>
        private void buttonCloseHelp_Click(object sender, EventArgs e)
        {
            this.Controls.Remove(_panelBrowser);
            this.Size = _preHelpScreenFormSize;
            panelButtons.Visible = true;
            buttonShowHelp.Enabled = true;
            _panelBrowser.Dispose();
        }

        private void HideHelpScreen() { }

        /// <summary>
        /// Sets every time slider's range in minutes from the market hours. For example, with an
        /// open at 9:30 and a close at 16:00 the range is 390. Start then runs from 0 to 390 after
        /// the open, end and time stop run from -390 to 0 relative to the close, and
        /// minutes-after-entry runs from 1 to 390.
        /// </summary>
        private void SetSlidersMinMax()
        {
            DateTime openTime = GuiEnvironment.GetMarketOpenLocalTime();
            DateTime closeTime = GuiEnvironment.GetMarketCloseLocalTime();
            TimeSpan timeRange = closeTime - openTime;
            int minutesRange = (int)timeRange.TotalMinutes;

            // Maximum is set before Minimum on the bars that count back from the close. Each
            // assignment then stays compatible with the designer range of -1000 to 1000.
            trackBarEndTime.Maximum = 0;
            trackBarEndTime.Minimum = -minutesRange;
            trackBarStartTime.Minimum = 0;
            trackBarStartTime.Maximum = minutesRange;
            trackBarTimeStop.Maximum = 0;
            trackBarTimeStop.Minimum = -minutesRange;
            trackBarTimeAfterEntry.Minimum = 1;
            int minutesUntilClose = (int)(closeTime - openTime).TotalMinutes;
            trackBarTimeAfterEntry.Maximum = minutesUntilClose;
            labelTimeAfterEntryMax.Text = minutesUntilClose.ToString() + " min";
        }

        /// <summary>
        /// Wires the slider handlers, refreshes every value label, writes the open and close times
        /// as end labels, and sets which exit controls are enabled. Start and end use ValueChanged,
        /// so programmatic changes are clamped too. The other sliders use Scroll, which fires only
        /// on user input.
        /// </summary>
        private void InitializeTimeSliders()
        {
            trackBarStartTime.ValueChanged += new EventHandler(trackBarStartTime_ValueChanged);
            trackBarEndTime.ValueChanged += new System.EventHandler(trackBarEndTime_ValueChanged);
            trackBarTimeStop.Scroll += new System.EventHandler(trackBarTimeStop_Scroll);
            trackBarTestDays.Scroll += new System.EventHandler(trackBarTestDays_Scroll);
            trackBarDailyExitDays.Scroll += new System.EventHandler(trackBarDailyExitDays_Scroll);
            trackBarTimeAfterEntry.Scroll += new System.EventHandler(trackBarTimeAfterEntry_Scroll);

            //label the the trackbar times
            SetStartTime();
            SetEndTime();
            SetTimeStop();
            SetTestDays();
            SetDailyExitDays();
            SetTimeAfterEntryExit();

            //establish boundaries for trackbars
            labelEndTimeMax.Text = GuiEnvironment.GetMarketCloseLocalTime().ToShortTimeString();
            labelStartTimeMax.Text = GuiEnvironment.GetMarketCloseLocalTime().ToShortTimeString();
            labelEndTimeMin.Text = GuiEnvironment.GetMarketOpenLocalTime().ToShortTimeString();
            labelStartTimeMin.Text = GuiEnvironment.GetMarketOpenLocalTime().ToShortTimeString();
            labelTimeStopMax.Text = GuiEnvironment.GetMarketCloseLocalTime().ToShortTimeString();
            labelTimeStopMin.Text = GuiEnvironment.GetMarketOpenLocalTime().ToShortTimeString();

            //this disables the controls if configured
            UpdateExitConfigStatus();

        }

        /// <summary>
        /// Keeps the start of the entry window before its end. If the start reaches the end, it is
        /// moved to one minute before the end. Example with a 9:30 open and 16:00 close: end at -60
        /// means 15:00; dragging start to 340 (15:10) resets it to 330 - 1 = 329, which is 14:59.
        /// Setting Value raises this handler again, but the second pass finds start before end and
        /// stops.
        /// </summary>
        private void trackBarStartTime_ValueChanged(object sender, EventArgs e)
        {
            DateTime start = GuiEnvironment.GetMarketOpenLocalTime().AddMinutes(trackBarStartTime.Value);
            DateTime end = GuiEnvironment.GetMarketCloseLocalTime().AddMinutes(trackBarEndTime.Value);
            if (start >= end)
            {
                trackBarStartTime.Value = (int)(end - GuiEnvironment.GetMarketOpenLocalTime()).TotalMinutes - 1;
            }
            SetStartTime();
        }

        /// <summary>
        /// Mirror of the start check: an end at or before the start is moved to one minute after
        /// it. Example: start 60 (10:30) and end -340 (10:20) give (10:30 - 16:00) + 1 = -329,
        /// which is 10:31.
        /// </summary>
        private void trackBarEndTime_ValueChanged(object sender, EventArgs e)
        {
            DateTime start = GuiEnvironment.GetMarketOpenLocalTime().AddMinutes(trackBarStartTime.Value);
            DateTime end = GuiEnvironment.GetMarketCloseLocalTime().AddMinutes(trackBarEndTime.Value);
            if (start >= end)
            {
                trackBarEndTime.Value = (int)(start - GuiEnvironment.GetMarketCloseLocalTime()).TotalMinutes + 1;
            }
            SetEndTime();
        }

        private void trackBarTimeAfterEntry_Scroll(object sender, EventArgs e)
        {
            SetTimeAfterEntryExit();
        }

        /// <summary>
        /// Shows the minutes value and centers its label under the thumb. The x position is left +
        /// border + round((width - 2·border) × (value - min)/(max - min)) - labelWidth/2. Example:
        /// left 193, width 423, border 15, value 60, min 1 and max 390 give 393 × 59/389 ≈ 59.6,
        /// rounded to 60, so a 20-pixel label lands at 193 + 15 + 60 - 10 = 258.
        /// </summary>
        private void SetTimeAfterEntryExit()
        {
            MiscHelper.InvokeIfRequired(this, delegate
            {
                labelTimeAfterEntryValue.Text = trackBarTimeAfterEntry.Value.ToString();
                SizeF w = this.CreateGraphics().MeasureString(labelTimeAfterEntryValue.Text, this.Font);
                double pct = (double)(trackBarTimeAfterEntry.Value - trackBarTimeAfterEntry.Minimum) / (double)(trackBarTimeAfterEntry.Maximum - trackBarTimeAfterEntry.Minimum);
                int val = (int)Math.Round((trackBarTimeAfterEntry.Right - TRACKBAR_TICK_HORIZONTAL_BORDER - trackBarTimeAfterEntry.Left - TRACKBAR_TICK_HORIZONTAL_BORDER) * pct, 0) + trackBarTimeAfterEntry.Left + TRACKBAR_TICK_HORIZONTAL_BORDER - (int)(w.Width / 2);
                Point point = labelTimeAfterEntryValue.Location;
                point.X = val;
                labelTimeAfterEntryValue.Location = point;
            });
        }

        private void trackBarDailyExitDays_Scroll(object sender, EventArgs e)
        {
            SetDailyExitDays();
        }

        private void trackBarTestDays_Scroll(object sender, EventArgs e)
        {
            SetTestDays();
        }

        /// <summary>
        /// Writes the day description into labelDaysLater. The value label beside the thumb is
        /// emptied, so only an empty label is positioned. Value 0 reads "Tomorrow", 1 reads the day
        /// after tomorrow, and n above 1 reads "Tomorrow + n days", each followed by Open or Close
        /// depending on the future-close radio. For example, 3 with future close selected gives
        /// "Tomorrow + 3 days at the Close".
        /// </summary>
        private void SetDailyExitDays()
        {
            MiscHelper.InvokeIfRequired(this, delegate
            {
                string atCloseOrOpen = "Open";
                if (rdoExitTimeFutureClose.Checked)
                {
                    atCloseOrOpen = "Close";
                }
                labelDailyExitDaysValue.Text = "";
                if (trackBarDailyExitDays.Value == 0)
                {
                    labelDaysLater.Text = "Tomorrow at the " + atCloseOrOpen;
                }
                else if (trackBarDailyExitDays.Value == 1)
                {
                    labelDaysLater.Text = "Day after tomorrow (tomorrow + 1 day) at the " + atCloseOrOpen;
                }
                else if (trackBarDailyExitDays.Value > 1)
                {
                    labelDaysLater.Text = "Tomorrow + " + trackBarDailyExitDays.Value.ToString() + " days at the " + atCloseOrOpen;
                }
                SizeF w = this.CreateGraphics().MeasureString(labelDailyExitDaysValue.Text, this.Font);
                double pct = (double)(trackBarDailyExitDays.Value - trackBarDailyExitDays.Minimum) / (double)(trackBarDailyExitDays.Maximum - trackBarDailyExitDays.Minimum);
                int val = (int)Math.Round((trackBarDailyExitDays.Right - TRACKBAR_TICK_HORIZONTAL_BORDER - trackBarDailyExitDays.Left - TRACKBAR_TICK_HORIZONTAL_BORDER) * pct, 0) + trackBarDailyExitDays.Left + TRACKBAR_TICK_HORIZONTAL_BORDER - (int)(w.Width / 2);
                Point point = labelDailyExitDaysValue.Location;
                point.X = val;
                labelDailyExitDaysValue.Location = point;
            });
        }


        /// <summary>
        /// Shows the number of test days and positions its label with the same proportional
        /// formula.
        /// </summary>
        private void SetTestDays()
        {
            MiscHelper.InvokeIfRequired(this, delegate
            {
                labelTestDaysValue.Text = trackBarTestDays.Value.ToString();
                SizeF w = this.CreateGraphics().MeasureString(labelTestDaysValue.Text, this.Font);
                double pct = (double)(trackBarTestDays.Value - trackBarTestDays.Minimum) / (double)(trackBarTestDays.Maximum - trackBarTestDays.Minimum);
                int val = (int)Math.Round((trackBarTestDays.Right - TRACKBAR_TICK_HORIZONTAL_BORDER - trackBarTestDays.Left - TRACKBAR_TICK_HORIZONTAL_BORDER) * pct, 0) + trackBarTestDays.Left + TRACKBAR_TICK_HORIZONTAL_BORDER - (int)(w.Width / 2);
                Point point = labelTestDaysValue.Location;
                point.X = val;
                labelTestDaysValue.Location = point;
            });
        }

        private void trackBarTimeStop_Scroll(object sender, EventArgs e)
        {
            SetTimeStop();
        }

        /// <summary>
        /// Turns the stop offset into a clock time counted back from the close, such as -15 to
        /// 15:45 for a 16:00 close, and moves the label along the bar proportionally.
        /// </summary>
        private void SetTimeStop()
        {
            MiscHelper.InvokeIfRequired(this, delegate
            {
                DateTime time = GuiEnvironment.GetMarketCloseLocalTime().AddMinutes(trackBarTimeStop.Value);
                labelTimeStopValue.Text = time.ToShortTimeString();
                SizeF w = this.CreateGraphics().MeasureString(labelEndTimeValue.Text, this.Font);
                double pct = (double)(trackBarTimeStop.Value - trackBarTimeStop.Minimum) / (double)(trackBarTimeStop.Maximum - trackBarTimeStop.Minimum);
                int val = (int)Math.Round((trackBarTimeStop.Right - TRACKBAR_TICK_HORIZONTAL_BORDER - trackBarTimeStop.Left - TRACKBAR_TICK_HORIZONTAL_BORDER) * pct, 0) + trackBarTimeStop.Left + TRACKBAR_TICK_HORIZONTAL_BORDER - (int)(w.Width / 2);
                Point point = labelTimeStopValue.Location;
                point.X = val;
                labelTimeStopValue.Location = point;
            });
        }

        /// <summary>
        /// Turns the end offset into a clock time counted back from the close, such as -30 to
        /// 15:30, and centers the label under the thumb.
        /// </summary>
        private void SetEndTime()
        {
            MiscHelper.InvokeIfRequired(this, delegate
            {
                DateTime time = GuiEnvironment.GetMarketCloseLocalTime().AddMinutes(trackBarEndTime.Value);
                labelEndTimeValue.Text = time.ToShortTimeString();
                SizeF w = this.CreateGraphics().MeasureString(labelEndTimeValue.Text, this.Font);
                double pct = (double)(trackBarEndTime.Value - trackBarEndTime.Minimum) / (double)(trackBarEndTime.Maximum - trackBarEndTime.Minimum);
                int val = (int)Math.Round((trackBarEndTime.Right - TRACKBAR_TICK_HORIZONTAL_BORDER - trackBarEndTime.Left - TRACKBAR_TICK_HORIZONTAL_BORDER) * pct, 0) + trackBarEndTime.Left + TRACKBAR_TICK_HORIZONTAL_BORDER - (int)(w.Width / 2);
                Point point = labelEndTimeValue.Location;
                point.X = val;
                labelEndTimeValue.Location = point;
            });
        }

        private void trackBarEndTime_Scroll(object sender, EventArgs e)
        {
            SetEndTime();
        }

        /// <summary>
        /// Turns the start offset into a clock time counted forward from the open, such as 45 to
        /// 10:15 for a 9:30 open, and centers the label under the thumb.
        /// </summary>
        private void SetStartTime()
        {
            MiscHelper.InvokeIfRequired(this, delegate
            {
                DateTime time = GuiEnvironment.GetMarketOpenLocalTime().AddMinutes(trackBarStartTime.Value);
                labelStartTimeValue.Text = time.ToShortTimeString();
                SizeF w = this.CreateGraphics().MeasureString(labelStartTimeValue.Text, this.Font);
                double pct = (double)(trackBarStartTime.Value - trackBarStartTime.Minimum) / (double)(trackBarStartTime.Maximum - trackBarStartTime.Minimum);
                int val = (int)Math.Round((trackBarStartTime.Right - TRACKBAR_TICK_HORIZONTAL_BORDER - trackBarStartTime.Left - TRACKBAR_TICK_HORIZONTAL_BORDER) * pct, 0) + trackBarStartTime.Left + TRACKBAR_TICK_HORIZONTAL_BORDER - (int)(w.Width / 2);
                Point point = labelStartTimeValue.Location;
                point.X = val;
                labelStartTimeValue.Location = point;
            });
        }

        private void trackBarStartTime_Scroll(object sender, EventArgs e)
        {
            SetStartTime();
        }

        /// <summary>
        /// Allows font selection by user.
        /// </summary>
        public void selectTheFont()
        {
            _fontManager.selectTheFont();
        }

        /// <summary>
        /// Populates the controls in this form with strings from our XmlConfig.
        /// </summary>
        private void PopulateStrings()
        {
            // Each caption falls back to three asterisks when its phrase node is missing, which
            // makes gaps in the configuration visible on screen.
            this.rdoByAtLeastDollar.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._phrases, "CURRENCY_SYMBOL"), "TEXT", "***");
            this.lblProfitTargetDollar.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._phrases, "CURRENCY_SYMBOL"), "TEXT", "***");
            this.lblStopLossDollar.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._phrases, "CURRENCY_SYMBOL"), "TEXT", "***");
            this.btnExitCondConfigure.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._phrases, "CONFIGURE"), "TEXT", "***");
            this.btnRestoreDefaults.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._phrases, "RESTORE_DEFAULTS"), "TEXT", "***");
            this.cancelButton.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._commonPhrases, "CANCEL"), "TEXT", "***");
            
            this.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "TITLE_START"), "TEXT", "***") + this._windowName;
            this.labelInitiateTradesHeading.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "INITIATE_TRADES_HEADING"), "TEXT", "***");
            this.lblEndtime.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "END_TIME"), "TEXT", "***");
            this.lblStartTime.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "START_TIME"), "TEXT", "***");
            this.rdoExitTimeMinutesAfter.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "AFTER_ENTRY"), "TEXT", "***");
            this.rdoExitTAtTheClose.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "TIME_STOP_LABEL"), "TEXT", "***");
            this.rdoExitTimeAtTheOpen.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "OPEN_AFTER_LABEL"), "TEXT", "***");
            this.rdoExitTimeFutureClose.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "CLOSE_AFTER_LABEL"), "TEXT", "***");
            this.profitTargetGroupBox.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "PROFIT_TARGET"), "TEXT", "***");
            this.chkProfitTarget.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "CLOSE_POSITION"), "TEXT", "***");
            this.labelAdvancedExitsHeading.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "ADVANCED_EXIT_HEADING"), "TEXT", "***");
            this.chkStopLoss.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "STOP_LOSS_CLOSE"), "TEXT", "***");
            this.chkWiggle.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "WIGGLE"), "TEXT", "***");
            this.labelAdvancedExitsHeading.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "OTHER_EXIT"), "TEXT", "***");
            this.rdoExitCondNone.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "NONE"), "TEXT", "***");
            this.rdoExitCondPercent.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "PERCENT_TRAIL"), "TEXT", "***");
            this.rdoExitCondBars.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "PERCENT_BARS"), "TEXT", "***");
            this.rdoExitCondAnotherAlert.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "EXIT_STRATEGY"), "TEXT", "***");
            this.labelLocationHeading.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "LOCATION"), "TEXT", "***");
            this.btnSimulateBuy.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "SIMULATE_BUY"), "TEXT", "***");
            this.btnSimulateSell.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "SIMULATE_SELL"), "TEXT", "***");

            // Keeps the current location across rebuilds, because this runs again each time the
            // window is shown. No selection counts as the first entry.
            int sel = this.cboLocation.SelectedIndex;
            if (sel < 0)
            {
                //-1 is not acceptable, so we will just set 
                //cboLocation to 0 which is the "display" setting
                sel = 0;
            }
            this.cboLocation.Items.Clear();
            foreach (XmlElement line in XmlHelper.Enum(_location))
            {
                string name = "";
                name = XmlHelper.PropertyForCulture(line, "TEXT", "***");
                this.cboLocation.Items.Add(name);
            }
            // Clamps the kept index to the new item count. For example, index 1 stays 1 with two
            // entries and becomes 0 with one. With no entries the result is -1, which clears the
            // selection.
            sel = Math.Min(sel, this.cboLocation.Items.Count - 1);
            this.cboLocation.SelectedIndex = sel;
        }

        /// <summary>
        /// Resets settings user specified last time around, first time sets to defaults.
        /// </summary>
        private void btnRestoreDefaults_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("OddsMakerConfig.Button.RestoreDefaults", _sendManager);
            restoreDefault(_memento);
        }

        /// <summary>
        /// Copies a memento onto the controls. Each slider value is clamped or replaced by a fixed
        /// fallback inside its own try block, so one bad value does not stop the rest. Afterwards
        /// every value label is refreshed.
        /// </summary>
        public void restoreDefault(OddsMakerConfigMemento memento)
        {
            try
            {
                int dailyDays = memento.ExitTimeOpenDays;
                int futureCloseDays = memento.ExitTimeCloseDays;
                // One slider serves both daily exits. It shows the close-days value when future
                // close was chosen and the open-days value otherwise. For example, 40 days with a
                // maximum of 29 shows 29.
                int selectedDays = dailyDays;
                if (memento.UseExitTimeFutureClose)
                {
                    selectedDays = futureCloseDays;
                }
                if (selectedDays > trackBarDailyExitDays.Maximum)
                {
                    trackBarDailyExitDays.Value = trackBarDailyExitDays.Maximum;
                }
                else if (selectedDays < trackBarDailyExitDays.Minimum)
                {
                    trackBarDailyExitDays.Value = trackBarDailyExitDays.Minimum;
                }
                else
                {
                    trackBarDailyExitDays.Value = selectedDays;
                }
            }
            catch
            {
                trackBarDailyExitDays.Value = 1;
            }

            try
            {
                // The memento stores minutes before the close as a positive number, while the
                // slider counts back from the close. For example, 15 becomes -15. Values out of
                // range fall back to 0, meaning the close itself.
                int minutes = -memento.ExitTimeMinutesBefore;
                if (minutes >= trackBarTimeStop.Minimum && minutes <= trackBarTimeStop.Maximum)
                {
                    trackBarTimeStop.Value = minutes;
                }
                else
                {
                    trackBarTimeStop.Value = 0;
                }
            }
            catch
            {
                trackBarTimeStop.Value = 0;
            }

            try
            {
                if (memento.ExitTimeMinutesAfter < trackBarTimeAfterEntry.Minimum)
                {
                    trackBarTimeAfterEntry.Value = trackBarTimeAfterEntry.Minimum;
                }
                else if (memento.ExitTimeMinutesAfter > trackBarTimeAfterEntry.Maximum)
                {
                    trackBarTimeAfterEntry.Value = trackBarTimeAfterEntry.Maximum;
                }
                else
                {
                    trackBarTimeAfterEntry.Value = memento.ExitTimeMinutesAfter;
                }
            }
            catch
            {
                trackBarTimeAfterEntry.Value = 1;
            }

            try
            {
                // Total start offset in minutes is EntryMinutesStart + 60 × EntryHoursStart.
                // makeANote stores zero hours and the whole offset in the minutes field, so a
                // saved 30 gives open + 30.
                int startHours = memento.EntryMinutesStart;
                int startMinutes = memento.EntryHoursStart;
                int startTotal = startHours + (startMinutes * 60);
                if (startTotal < trackBarStartTime.Minimum)
                {
                    trackBarStartTime.Value = 0;
                }
                else if (startTotal >= trackBarStartTime.Maximum)
                {
                    // The start stops one minute short of the slider maximum, which leaves room
                    // for an end after it.
                    trackBarStartTime.Value = trackBarStartTime.Maximum - 1;
                }
                else
                {
                    trackBarStartTime.Value = startTotal;
                }
            }
            catch
            {
                trackBarStartTime.Value = 0;
            }

            try
            {
                DateTime openTime = GuiEnvironment.GetMarketOpenLocalTime().AddMinutes(trackBarStartTime.Value);
                int endHours = memento.EntryMinutesEnd;
                int endMinutes = memento.EntryHoursEnd;
                // The end offset is built the same way as the start and then made negative,
                // because the slider counts back from the close. For example, the field defaults
                // of 60 minutes and 0 hours give -60, one hour before the close.
                int endTotal = (endHours) + (endMinutes * 60);
                if (endTotal > 0)
                {
                    endTotal = -endTotal;
                }
                DateTime closeTime = GuiEnvironment.GetMarketCloseLocalTime().AddMinutes(endTotal);
                // An end at or below the slider minimum, or one that does not come after the start
                // already placed, is moved to one minute after the start.
                if (endTotal <= trackBarEndTime.Minimum || openTime >= closeTime)
                {
                    //an impossible time range was found in our memento so we will reset the bars
                    trackBarEndTime.Value = (int)(openTime - GuiEnvironment.GetMarketCloseLocalTime()).TotalMinutes + 1;
                }
                else if (endTotal > trackBarEndTime.Maximum)
                {
                    trackBarEndTime.Value = 0;
                }
                else
                {
                    trackBarEndTime.Value = endTotal;
                }
            }
            catch
            {
                trackBarEndTime.Value = 0;
            }

            try
            {
                // Unlike the other sliders, an out-of-range test-day count falls back to the
                // maximum rather than the nearest bound. For example, 0 and 45 both give 30 when
                // the server allows 30.
                if (memento.DaysOfTest < trackBarTestDays.Minimum || memento.DaysOfTest > trackBarTestDays.Maximum)
                {
                    trackBarTestDays.Value = trackBarTestDays.Maximum;
                }
                else
                {
                    trackBarTestDays.Value = memento.DaysOfTest;
                }
            }
            catch
            {
                trackBarTestDays.Value = trackBarTestDays.Maximum;
            }

            // An empty memento value leaves the box blank. loadData then uses its own fallback
            // amount.
            this.txtExitCondPercent.Text = ""; if (memento.ExitCondPercent.HasValue) this.txtExitCondPercent.Text = memento.ExitCondPercent.Value.ToString();
            this.txtExitCondBars.Text = ""; if (memento.ExitCondBars.HasValue) this.txtExitCondBars.Text = memento.ExitCondBars.Value.ToString();
            this.txtProfitTarget.Text = ""; if (memento.ProfitTarget.HasValue) this.txtProfitTarget.Text = memento.ProfitTarget.Value.ToString();
            // Only the stored code changes here. The combo selection follows it the next time
            // PopulateFilters runs.
            this._targetFilter = memento.TargetFilter;
            this.checkBoxUseTargetFilter.Checked = memento.UseTargetFilter;
            this.txtStopLoss.Text = ""; if (memento.StopLoss.HasValue) this.txtStopLoss.Text = memento.StopLoss.Value.ToString();
            this._stopFilter = memento.StopFilter;
            this.checkBoxUseStopFilter.Checked = memento.UseStopFilter;
            this.rdoByAtLeastDollar.Checked = memento.UseDollars;
            this.rdoExitCondNone.Checked = memento.UseNoAdvancedExit;
            this.rdoExitTimeMinutesAfter.Checked = memento.UseExitTimeMinutesAfter;
            this.rdoExitTAtTheClose.Checked = memento.UseExitAtTimeOfDay;
            this.rdoExitTimeFutureClose.Checked = memento.UseExitTimeFutureClose;
            this.rdoExitTimeAtTheOpen.Checked = memento.UseExitTimeFutureOpen;
            this.rdoByAtLeastPerCent.Checked = memento.UsePercent;
            this.rdoExitCondBars.Checked = memento.UseExitCondBars;
            this.rdoExitCondPercent.Checked = memento.UseExitCondPercent;
            this.rdoExitCondAnotherAlert.Checked = memento.UseExitCondAnotherAlert;
            // The exit-alert radio is enabled only when the memento used it. Otherwise it stays
            // disabled until Configure succeeds.
            this.rdoExitCondAnotherAlert.Enabled = memento.UseExitCondAnotherAlert;

            //if all else fails, make sure we have an option checked
            if (!rdoExitTimeAtTheOpen.Checked && !rdoExitTAtTheClose.Checked && !rdoExitTimeFutureClose.Checked && !rdoExitTimeMinutesAfter.Checked)
            {
                rdoExitTimeMinutesAfter.Checked = true;
            }

            this.chkProfitTarget.Checked = memento.UseProfitTarget;
            this.chkStopLoss.Checked = memento.UseStopLoss;
            this.chkWiggle.Checked = memento.UseWiggle;
            // This is not inside a try block, so the stored index must be valid for the current
            // location list or -1.
            this.cboLocation.SelectedIndex = memento.cboLocation;
            this._exitCondition = memento.ExitCondition;

            // Labels are refreshed last, after all slider values and radios are final.
            SetEndTime();
            SetStartTime();
            SetDailyExitDays();
            SetTestDays();
            SetTimeAfterEntryExit();
            SetTimeStop();
        }

        /// <summary>
        /// Sets the clients request to simulate a sell target checkbox.
        /// </summary>
        private void btnSimulateSell_Click(object sender, EventArgs e)
        {
            // Records the use case, switches the request to the short direction and runs the
            // backtest.
            GuiEnvironment.RecordUseCase("OddsMakerConfig.Button.SimulateSell", _sendManager);
            _request.SuccessDirectionUp = false;
            HighlightBuySell();
            loadData();
        }

        /// <summary>
        /// Sets the clients simulate a buy target checkbox.
        /// </summary>
        private void btnSimulateBuy_Click(object sender, EventArgs e)
        {
            // Records the use case, switches the request to the long direction and runs the
            // backtest.
            GuiEnvironment.RecordUseCase("OddsMakerConfig.Button.SimulateBuy", _sendManager);
            _request.SuccessDirectionUp = true;
            HighlightBuySell();
            loadData();
        }

        /// <summary>
        /// Take all the settings the user has input and applies them to our stock scanning system.
        /// </summary>
        private void loadData()
        {
            try
            {
                //this saves the settings the user just input for the next time they pull up OddsMaker
                _userOddsSetting.makeANote(this);
                // The AlertForm gets a clone. Every field of the memento is a value, a nullable
                // value or a string, so later changes to _userOddsSetting do not reach it.
                this._alertForm.SetOddsMakerSettings((OddsMakerConfigMemento)this._userOddsSetting.Clone());

                _request.DaysOfTest = this.trackBarTestDays.Value;
                _request.SkipDays = 0;
                _request.ColumnConfig = _columnConfigType;

                _request.EntryCondition = this._alertConfig;
                // The end slider is zero or below, so negating it sends minutes before the close
                // as a positive number.
                _request.EntryTimeEnd = -trackBarEndTime.Value;
                _request.EntryTimeStart = trackBarStartTime.Value;

                // Location index 1 means the start of the first bar. Every other index, including
                // -1, means the display setting.
                if (this.cboLocation.SelectedIndex == 1)
                {
                    _request.Location = SelectedLocation.StartOfFirstBar;
                }
                else
                {
                    _request.Location = SelectedLocation.Display;
                }
                double num;
                // Both filter flags are cleared first, so a filter chosen in an earlier run is not
                // sent when this run uses amounts.
                _request.UseTargetFilter = false;
                _request.UseStopFilter = false;
                // The priority is: the chosen filter when its box is checked and the combo holds a
                // Filter, then the parsed amount, then 1.0. For example, the text "abc" gives a
                // target of 1.0. With the profit target unchecked, the amount is null.
                if (this.chkProfitTarget.Checked)
                {
                    var selectedTargetFilter = this.comboBoxTargetFilter.SelectedItem as Filter;
                    if (null != selectedTargetFilter && this.checkBoxUseTargetFilter.Checked)
                    {
                        _request.TargetFilter = selectedTargetFilter.InternalCode;
                        _request.UseTargetFilter = true;
                    }
                    else if (double.TryParse(txtProfitTarget.Text, out num))
                    {
                        _request.ProfitTarget = num;
                    }
                    else
                    {
                        _request.ProfitTarget = 1.0;
                    }
                }
                else
                {
                    _request.ProfitTarget = null;
                }

                // Same priority for the stop: the filter, then the parsed amount, then 1.0, and
                // null when the stop loss is unchecked.
                if (this.chkStopLoss.Checked)
                {
                    var selectedStopFilter = this.comboBoxStopFilter.SelectedItem as Filter;
                    if (null != selectedStopFilter && this.checkBoxUseStopFilter.Checked)
                    {
                        _request.StopFilter = selectedStopFilter.InternalCode;
                        _request.UseStopFilter = true;
                    }
                    else if (double.TryParse(txtStopLoss.Text, out num))
                    {
                        _request.StopLoss = num;
                    }
                    else
                    {
                        _request.StopLoss = 1.0;
                    }
                }
                else
                {
                    _request.StopLoss = null;
                }

                _request.StopLossWiggle = this.chkWiggle.Checked;

                // Both units send a minimum move of 0.01; only the percent branch sets
                // SuccessTypePercent to true.
                if (this.rdoByAtLeastPerCent.Checked)
                {
                    _request.SuccessTypePercent = true;
                    _request.SuccessMinMove = 0.01;
                }
                else // rdoByAtLeastDollar.Checked is true
                {
                    _request.SuccessTypePercent = false;
                    _request.SuccessMinMove = 0.01;
                }

                // Each exit-time radio maps to one timeout type with its own slider. The
                // at-time-of-day stop is sent as positive minutes before the close. A state with
                // no radio checked is treated as minutes after entry.
                if (this.rdoExitTimeMinutesAfter.Checked)
                {
                    _request.TimeoutType = TimeoutType.MinutesAfter;
                    _request.TimeoutMinutes = trackBarTimeAfterEntry.Value;
                }
                else if (this.rdoExitTAtTheClose.Checked)
                {
                    _request.TimeoutType = TimeoutType.MarketClose;
                    _request.BeforeCloseMinutes = -trackBarTimeStop.Value;
                }
                else if (this.rdoExitTimeAtTheOpen.Checked)
                {
                    _request.TimeoutType = TimeoutType.NumDays;
                    _request.AtOpenDays = trackBarDailyExitDays.Value;
                }
                else if (this.rdoExitTimeFutureClose.Checked)
                {
                    _request.TimeoutType = TimeoutType.CloseFuture;
                    _request.AtCloseDays = trackBarDailyExitDays.Value;
                }
                else
                {
                    _request.TimeoutType = TimeoutType.MinutesAfter;
                    _request.TimeoutMinutes = trackBarTimeAfterEntry.Value;
                }

                _request.XmlMode = true;
                // The exit alert string is copied for every exit type, not only the exit-alert
                // one.
                _request.ExitConditionAlert = this._exitCondition;
                // Both trailing-stop kinds write ExitConditionTrailingStop and fall back to 0.5
                // when the text does not parse. Only ExitConditionType tells them apart.
                if (this.rdoExitCondPercent.Checked)
                {
                    if (double.TryParse(txtExitCondPercent.Text, out num))
                    {
                        _request.ExitConditionTrailingStop = num;
                    }
                    else
                    {
                        _request.ExitConditionTrailingStop = 0.5;
                    }
                    _request.ExitConditionType = ExitConditionType.TrailingStopPercentTile;
                }
                else if (this.rdoExitCondBars.Checked)
                {
                    if (double.TryParse(txtExitCondBars.Text, out num))
                    {
                        _request.ExitConditionTrailingStop = num;
                    }
                    else
                    {
                        _request.ExitConditionTrailingStop = 0.5;
                    }
                    _request.ExitConditionType = ExitConditionType.TrailingStopBars;
                }
                else if (this.rdoExitCondAnotherAlert.Checked)
                {
                    _request.ExitConditionAlert = this._exitCondition;
                    _request.ExitConditionType = ExitConditionType.ExitAlert;
                }
                else
                {
                    _request.ExitConditionType = ExitConditionType.None;
                }

                _request.RequestCsvFile = true;

                // The results window gets the caller's memento object itself, not a clone.
                _result = new OddsMakerResults(_request,
                    _connectionMaster,
                    null,
                    _windowName,
                    _userOddsSetting);

                // When windows open relative to the main window, the results window goes to the
                // main window's top-left corner. If that leaves it outside this screen's working
                // area, it moves 50 pixels in from the screen's origin instead.
                if (GuiEnvironment.openRelativeToMainWindow)
                {
                    _result.Location = new System.Drawing.Point(GuiEnvironment.currentMainWindowLeft, GuiEnvironment.currentMainWindowTop);
                    
                    Screen s = Screen.FromControl(this);
                    if (!s.WorkingArea.Contains(_result.DesktopBounds))
                    {
                        _result.Location = new Point(s.Bounds.X + 50, s.Bounds.Y + 50);
                    }
                }

                this.Hide();//hide this config page because results page will open when we get resulst.              
            }
            catch (FormatException)
            {
                MessageBox.Show("Data Invalid or Missing! Please fill in blank box/boxes with valid entries.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// Fires both when the dollar radio is checked and when it is unchecked, so it also covers
        /// switching to percent. The percent radio has no handler of its own. It swaps the unit
        /// labels on both the profit target and the stop loss.
        /// </summary>
        private void rdoByAtLeastDollar_CheckedChanged(object sender, EventArgs e)
        {
            if (!rdoByAtLeastDollar.Checked)
            {
                GuiEnvironment.RecordUseCase("OddsMakerConfig.Radio.ByAtLeastPerCent", _sendManager);
                lblProfitTargetDollar.Visible = false;
                lblProfitTargetPercent.Visible = true;
                lblStopLossDollar.Visible = false;
                lblStopLossPercent.Visible = true;
            }
            else
            {
                GuiEnvironment.RecordUseCase("OddsMakerConfig.Radio.ByAtLeastDollar", _sendManager);
                lblProfitTargetDollar.Visible = true;
                lblProfitTargetPercent.Visible = false;
                lblStopLossDollar.Visible = true;
                lblStopLossPercent.Visible = false;
            }
        }

        /// <summary>
        /// Reverts the controls to the settings of the last run or load, then hides. Hiding
        /// triggers VisibleChanged, which saves the window position.
        /// </summary>
        private void cancelButton_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("OddsMakerConfig.Button.Cancel", _sendManager);
            restoreDefault(_userOddsSetting);
            this.Hide(); // added so canceled config window wouldn't percolate back through app.
        }

        /// <summary>
        /// Only swaps the memento used by later runs and cancels. The controls are not updated
        /// until something calls restoreDefault.
        /// </summary>
        public void setUserOddsSettings(OddsMakerConfigMemento settings)
        {
            _userOddsSetting = settings;
        }


        /// <summary>
        /// On hide, the position is stored in the AlertForm for the next creation. On show,
        /// captions and locations are rebuilt and the form is shrunk to fit if it is taller than
        /// the primary screen.
        /// </summary>
        private void OddsMakerConfiguration_VisibleChanged(object sender, EventArgs e)
        {
            if (!this.Visible)
            {
                _alertForm.oddsLocation_X = this.Location.X;
                _alertForm.oddsLocation_Y = this.Location.Y;
            }
            if (this.Visible)
            {
                //when this form is opened again, populate the strings that MIGHT have changed
                PopulateStrings();

                //change height of form if it is longer than the screen
                if (this.Height > Screen.PrimaryScreen.Bounds.Height)
                {
                    Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
                    this.Size = new Size(workingArea.Width, workingArea.Height - 10);
                    this.Location = new Point(5, 5);
                }
            }
        }

        /// <summary>
        /// Opens up advanced configuration option for user to select exit strategy.
        /// </summary>
        private void btnExitCondConfigure_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("OddsMakerConfig.Button.Configure", _sendManager);
            var configWindowWrapper = ConfigWindowWrapper.DefaultFactory(ConfigurationType.Scanner, _connectionMaster);
            configWindowWrapper.InitialConfig = _exitCondition;
            configWindowWrapper.HideColumns = true;
            configWindowWrapper.UseCaseName = "Odds";
            configWindowWrapper.NotAWindow = true;
            configWindowWrapper.ShowIt();
            if (!configWindowWrapper.Canceled)
            {
                this._exitCondition = configWindowWrapper.Strategy.MakeConfigString();
                _request.ExitConditionType = ExitConditionType.ExitAlert;
                this.rdoExitCondAnotherAlert.Enabled = true;
                this.rdoExitCondAnotherAlert.Checked = true;
            }
        }

        /// <summary>
        /// A user close is turned into a hide, so the instance and its settings survive and can be
        /// shown again. Closes for other reasons go ahead.
        /// </summary>
        private void OddsMakerConfiguration_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
        }
        private void OddsMakerConfiguration_Layout(object sender, LayoutEventArgs e)
        {
        }
        /// <summary>
        /// The days slider and its labels are enabled only for the at-the-open and future-close
        /// exits, which share that slider.
        /// </summary>
        private void HideShowDailyExitConfig()
        {
            if (this.rdoExitTimeAtTheOpen.Checked || this.rdoExitTimeFutureClose.Checked)
            {
                this.trackBarDailyExitDays.Enabled = true;
                this.labelDaysLater.Enabled = true;
                this.labelDailyExitDaysValue.Enabled = true;
                this.labelDaysLaterMin.Enabled = true;
                this.labelDaysLaterMax.Enabled = true;
            }
            else
            {
                this.trackBarDailyExitDays.Enabled = false;
                this.labelDaysLater.Enabled = false;
                this.labelDailyExitDaysValue.Enabled = false;
                this.labelDaysLaterMin.Enabled = false;
                this.labelDaysLaterMax.Enabled = false;
            }
        }

        /// <summary>
        /// The time-of-day stop slider and its labels are enabled only when that exit is selected.
        /// </summary>
        private void HideShowExitTODSection()
        {
            if (this.rdoExitTAtTheClose.Checked)
            {
                this.trackBarTimeStop.Enabled = true;
                this.labelTimeStopValue.Enabled = true;
                this.labelTimeStopMax.Enabled = true;
                this.labelTimeStopMin.Enabled = true;
            }
            else
            {
                this.trackBarTimeStop.Enabled = false;
                this.labelTimeStopValue.Enabled = false;
                this.labelTimeStopMax.Enabled = false;
                this.labelTimeStopMin.Enabled = false;
            }
        }

        /// <summary>
        /// The minutes-after-entry slider and its labels are enabled only when that exit is
        /// selected.
        /// </summary>
        private void HideShowMinutesAfterEntrySection()
        {
            if (this.rdoExitTimeMinutesAfter.Checked)
            {
                this.labelTimeAfterEntryMax.Enabled = true;
                this.labelTimeAfterEntryMin.Enabled = true;
                this.labelTimeAfterEntryValue.Enabled = true;
                this.trackBarTimeAfterEntry.Enabled = true;
            }
            else
            {
                this.labelTimeAfterEntryMax.Enabled = false;
                this.labelTimeAfterEntryMin.Enabled = false;
                this.labelTimeAfterEntryValue.Enabled = false;
                this.trackBarTimeAfterEntry.Enabled = false;
            }
        }

        /// <summary>
        /// Enables the controls of the selected exit time. The days label is refreshed too, because
        /// its Open or Close wording depends on which radio is checked.
        /// </summary>
        private void UpdateExitConfigStatus()
        {
            this.HideShowDailyExitConfig();
            this.HideShowExitTODSection();
            this.HideShowMinutesAfterEntrySection();

            this.SetDailyExitDays();
        }

        /// <summary>
        /// Switching radios raises CheckedChanged on both the old and the new radio. The use case
        /// is recorded only for the radio that became checked, while the enable update runs for
        /// both, which gives the same result.
        /// </summary>
        private void rdoExitTimeAtTheOpen_CheckedChanged(object sender, EventArgs e)
        {
            if (this.rdoExitTimeAtTheOpen.Checked)
            {
                GuiEnvironment.RecordUseCase("OddsMakerConfig.Radio.ExitTimeAtTheOpen", _sendManager);
            }
            this.UpdateExitConfigStatus();
        }

        private void rdoExitTimeFutureClose_CheckedChanged(object sender, EventArgs e)
        {
            if (this.rdoExitTimeFutureClose.Checked)
            {
                GuiEnvironment.RecordUseCase("OddsMakerConfig.Radio.ExitTimeFutureClose", _sendManager);
            }
            this.UpdateExitConfigStatus();
        }

        private void rdoExitTimeMinutesAfter_CheckedChanged(object sender, EventArgs e)
        {
            if (this.rdoExitTimeMinutesAfter.Checked)
            {
                GuiEnvironment.RecordUseCase("OddsMakerConfig.Radio.ExitTimeMinutesAfter", _sendManager);
            }
            this.UpdateExitConfigStatus();
        }

        private void rdoExitTAtTheClose_CheckedChanged(object sender, EventArgs e)
        {
            if (this.rdoExitTAtTheClose.Checked)
            {
                GuiEnvironment.RecordUseCase("OddsMakerConfig.Radio.ExitTAtTheClose", _sendManager);
            }
            this.UpdateExitConfigStatus();
        }

        /// <summary>
        /// The button toggles: a visible advanced panel is hidden and a hidden one is shown. The
        /// recorded use case names the action taken.
        /// </summary>
        private void buttonShowAdvanced_Click(object sender, EventArgs e)
        {
            if (this.panelAdvanced.Visible)
            {
                GuiEnvironment.RecordUseCase("OddsMakerConfig.Button.HideAdvanced", _sendManager);
                this.ToggleAdvancedSection(true);
            }
            else
            {
                GuiEnvironment.RecordUseCase("OddsMakerConfig.Button.ShowAdvanced", _sendManager);
                this.ToggleAdvancedSection(false);
            }
        }

        /// <summary>
        /// Resizes the exit section to end below either the risk panel or the advanced panel, then
        /// sizes the outer panel, the form and the button bar to match. With the designer sizes and
        /// the panel hidden: exit section 239 + 107 + 10 = 356, outer panel 122 + 10 + 356 + 20 =
        /// 508, and a needed height of 508 + 42 + 50 = 600. If the screen fits that, the form
        /// becomes 508 + 42 + 70 = 620.
        /// </summary>
        private void ToggleAdvancedSection(bool hide)
        {
            this.panelEntire.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            if (hide)
            {
                this.panelAdvanced.Visible = false;
                this.buttonShowAdvanced.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "SHOW_ADVANCED_LABEL"), "TEXT", "***");
                Size newSize = this.panelExitConfig.Size;
                newSize.Height = this.panelRiskManagement.Bottom + 10;
                this.panelExitConfig.Size = newSize;

            }
            else
            {
                this.panelAdvanced.Visible = true;
                this.buttonShowAdvanced.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(this._oddsMakerConfig, "HIDE_ADVANCED_LABEL"), "TEXT", "***");
                Size newSize = this.panelExitConfig.Size;
                newSize.Height = this.panelAdvanced.Bottom + 10;
                this.panelExitConfig.Size = newSize;
            }
            int heightOne = this.panelEntrySection.Size.Height + 10 + this.panelExitConfig.Size.Height + 20;
            this.panelEntire.Size = new Size(this.panelEntire.Width, heightOne);
            // Records the full content size as the outer panel's minimum scroll area before the
            // panel may be shrunk below.
            this.panelEntire.AutoScrollMinSize = new Size(this.panelEntire.Size.Width, this.panelEntire.Size.Height);
            int heightMin = this.panelEntire.Size.Height + this.panelButtons.Height + 50;

            int workingBound = System.Windows.Forms.Screen.FromControl(this).WorkingArea.Bottom;
            // A form taller than the working area is moved to the top of the screen and given the
            // full working height. The outer panel then gets what remains after the button bar and
            // a 50-pixel margin.
            if (heightMin > workingBound)//if the needed height of this form is taller than working area, make it fit.
            {
                this.Location = new Point(this.Location.X, 1);
                heightOne = workingBound - this.panelButtons.Height - 40;
                heightMin = workingBound;
                this.panelEntire.Size = new Size(this.panelEntire.Width, heightMin - this.panelButtons.Height - 50);
            }
            else//if the needed height of this form is shorter than working area, make it a little bigger, but do it after we get heightMin in case the needed height is taller.
            {
                heightMin = this.panelEntire.Size.Height + this.panelButtons.Height + 70;
            }
            this.Height = heightMin;
            Point p = this.panelButtons.Location;
            // The button bar always sits 10 pixels below the outer panel, whichever branch ran.
            p.Y = this.panelEntire.Bottom + 10;
            this.panelButtons.Location = p;
            this.panelEntire.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            //these two lines scroll the window back to the top so user can see whole window.
            if (this.panelEntire.VerticalScroll.Visible)
            {
                this.panelEntire.VerticalScroll.Value = 0;
            }
        }

        private void trackBarStartTime_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        /// <summary>
        /// Records the use case and opens the help overlay.
        /// </summary>
        private void buttonShowHelp_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("OddsMakerConfig.Button.Help", _sendManager);
            ShowHelpScreen();
        }

        /// <summary>
        /// The MouseDown handlers on the sliders only record which slider the user touched.
        /// </summary>
        private void trackBarStartTime_MouseDown(object sender, MouseEventArgs e)
        {
            GuiEnvironment.RecordUseCase("OddsMakerConfig.TrackBar.StartTime", _sendManager);
        }

        private void trackBarEndTime_MouseDown(object sender, MouseEventArgs e)
        {
            GuiEnvironment.RecordUseCase("OddsMakerConfig.TrackBar.EndTime", _sendManager);
        }

        private void trackBarTimeAfterEntry_MouseDown(object sender, MouseEventArgs e)
        {
            GuiEnvironment.RecordUseCase("OddsMakerConfig.TrackBar.TimeAfterEntry", _sendManager);
        }

        private void trackBarTimeStop_MouseDown(object sender, MouseEventArgs e)
        {
            GuiEnvironment.RecordUseCase("OddsMakerConfig.TrackBar.TimeStop", _sendManager);
        }

        private void trackBarDailyExitDays_MouseDown(object sender, MouseEventArgs e)
        {
            GuiEnvironment.RecordUseCase("OddsMakerConfig.TrackBar.DailyExitDays", _sendManager);
        }

        private void trackBarTestDays_MouseDown(object sender, MouseEventArgs e)
        {
            GuiEnvironment.RecordUseCase("OddsMakerConfig.TrackBar.TestDays", _sendManager);
        }

        /// <summary>
        /// Each advanced-exit radio records its use case only when it becomes checked, not when it
        /// is unchecked.
        /// </summary>
        private void rdoExitCondNone_CheckedChanged(object sender, EventArgs e)
        {
            if (this.rdoExitCondNone.Checked)
            {
                GuiEnvironment.RecordUseCase("OddsMakerConfig.Radio.ExitCondNone", _sendManager);
            }
        }

        private void rdoExitCondPercent_CheckedChanged(object sender, EventArgs e)
        {
            if (this.rdoExitCondPercent.Checked)
            {
                GuiEnvironment.RecordUseCase("OddsMakerConfig.Radio.ExitCondPercent", _sendManager);
            }
        }

        private void rdoExitCondBars_CheckedChanged(object sender, EventArgs e)
        {
            if (this.rdoExitCondBars.Checked)
            {
                GuiEnvironment.RecordUseCase("OddsMakerConfig.Radio.ExitCondBars", _sendManager);
            }
        }

        private void rdoExitCondAnotherAlert_CheckedChanged(object sender, EventArgs e)
        {
            if (this.rdoExitCondAnotherAlert.Checked)
            {
                GuiEnvironment.RecordUseCase("OddsMakerConfig.Radio.ExitCondAnotherAlert", _sendManager);
            }
        }

        /// <summary>
        /// SelectionChangeCommitted fires only for user changes, so the restore and rebuild code
        /// does not record this use case.
        /// </summary>
        private void cboLocation_SelectionChangeCommitted(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("OddsMakerConfig.ComboBox.Location", _sendManager);
        }

        /// <summary>
        /// Records the toggle and updates which amount and filter controls are enabled.
        /// </summary>
        private void chkProfitTarget_CheckedChanged(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("OddsMakerConfig.CheckBox.ProfitTarget", _sendManager);
            FixStopAndTargetGuiState();
        }

        private void chkStopLoss_CheckedChanged(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("OddsMakerConfig.CheckBox.StopLoss", _sendManager);
            FixStopAndTargetGuiState();
        }

        /// <summary>
        /// Only records the use case. The wiggle value is read when the request is built.
        /// </summary>
        private void chkWiggle_CheckedChanged(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("OddsMakerConfig.CheckBox.Wiggle", _sendManager);
        }

        /// <summary>
        /// Makes the two column radios and the Set button match _columnConfigType, and publishes
        /// the type globally. Checking a radio here raises its CheckedChanged handler, which finds
        /// the type already equal and does nothing more.
        /// </summary>
        private void UpdateColumnConfigStatus()
        {
            this.radioColumnsStrategy.Checked = (_columnConfigType == OddsMakerColumnConfiguration.Columns_From_Strategy);
            this.radioColumnsFavorites.Checked = (_columnConfigType == OddsMakerColumnConfiguration.Favorites);
            this.buttonViewFavoriteColumns.Enabled = (_columnConfigType == OddsMakerColumnConfiguration.Favorites);
            GuiEnvironment.OddsMakerColumnConfigType = _columnConfigType;
        }

        /// <summary>
        /// Opens the scanner configuration limited to columns, preloaded with the saved favorite
        /// columns. Unless canceled, the chosen columns' internal codes replace the global favorite
        /// list.
        /// </summary>
        private void buttonViewFavoriteColumns_Click(object sender, EventArgs e)
        {
            string configString = COLUMN_INITIAL_CONFIGURATION_PREFIX + GetColumnConfig(GuiEnvironment.OddsMakerFavoriteFilters);
            var configWindowWrapper = ConfigWindowWrapper.DefaultFactory(ConfigurationType.Scanner, _connectionMaster);
            configWindowWrapper.InitialConfig = configString;
            configWindowWrapper.OnlyShowColumns = true;
            configWindowWrapper.UsingOddsMaker = true;
            configWindowWrapper.UseCaseName = "OddsColumns";
            configWindowWrapper.ShowIt();
            if (!configWindowWrapper.Canceled)
            {
                GuiEnvironment.OddsMakerFavoriteFilters = configWindowWrapper.Strategy.Columns.Select(x=>x.InternalCode).ToList();
            }
        }

        /// <summary>
        /// Builds the show list for the column picker. For example, ["A", "B"] gives
        /// "&amp;show0=A&amp;show1=B&amp;show2=", and an empty list gives "&amp;show0=". The last
        /// entry is always left empty.
        /// </summary>
        private string GetColumnConfig(List<string> columns)
        {
            int count = 0;
            StringBuilder sb = new StringBuilder();
            foreach (string column in columns)
            {
                sb.Append("&show");
                sb.Append(count);
                count++;
                sb.Append("=");
                sb.Append(column);
            }
            sb.Append("&show");
            sb.Append(count);
            count++;
            sb.Append('=');
            return sb.ToString();
        }

        /// <summary>
        /// Runs on both check and uncheck. It switches the type to strategy columns and republishes
        /// it only when the current type is different.
        /// </summary>
        private void radioColumnsStrategy_CheckedChanged(object sender, EventArgs e)
        {
            if(_columnConfigType != OddsMakerColumnConfiguration.Columns_From_Strategy)
            {
                _columnConfigType = OddsMakerColumnConfiguration.Columns_From_Strategy;
                UpdateColumnConfigStatus();
            }
        }

        /// <summary>
        /// Runs on both check and uncheck. It switches the type to favorites and republishes it
        /// only when the current type is different.
        /// </summary>
        private void radioColumnsFavorites_CheckedChanged(object sender, EventArgs e)
        {
            if (_columnConfigType != OddsMakerColumnConfiguration.Favorites)
            {
                _columnConfigType = OddsMakerColumnConfiguration.Favorites;
                UpdateColumnConfigStatus();
            }
        }

        /// <summary>
        /// Changes to the filter combos and their use boxes all lead to the same derived
        /// enablement.
        /// </summary>
        private void comboBoxTargetFilter_SelectedIndexChanged(object sender, EventArgs e)
        {
            FixStopAndTargetGuiState();
        }

        private void comboBoxStopFilter_SelectedIndexChanged(object sender, EventArgs e)
        {
            FixStopAndTargetGuiState();
        }

        private void checkBoxUseStopFilter_CheckedChanged(object sender, EventArgs e)
        {
            FixStopAndTargetGuiState();
        }

        private void checkBoxUseTargetFilter_CheckedChanged(object sender, EventArgs e)
        {
            FixStopAndTargetGuiState();
        }
        #region Windows Form Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblStartTime = new System.Windows.Forms.Label();
            this.lblEndtime = new System.Windows.Forms.Label();
            this.rdoExitTimeFutureClose = new System.Windows.Forms.RadioButton();
            this.rdoExitTimeAtTheOpen = new System.Windows.Forms.RadioButton();
            this.rdoExitTAtTheClose = new System.Windows.Forms.RadioButton();
            this.rdoExitTimeMinutesAfter = new System.Windows.Forms.RadioButton();
            this.btnExitCondConfigure = new System.Windows.Forms.Button();
            this.rdoExitCondAnotherAlert = new System.Windows.Forms.RadioButton();
            this.txtExitCondBars = new System.Windows.Forms.TextBox();
            this.txtExitCondPercent = new System.Windows.Forms.TextBox();
            this.rdoExitCondBars = new System.Windows.Forms.RadioButton();
            this.rdoExitCondPercent = new System.Windows.Forms.RadioButton();
            this.rdoExitCondNone = new System.Windows.Forms.RadioButton();
            this.labelAdvancedExitsHeading = new System.Windows.Forms.Label();
            this.cboLocation = new System.Windows.Forms.ComboBox();
            this.btnSimulateBuy = new System.Windows.Forms.Button();
            this.btnSimulateSell = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.btnRestoreDefaults = new System.Windows.Forms.Button();
            this.lblRecentDate = new System.Windows.Forms.Label();
            this.lblLookBackDate = new System.Windows.Forms.Label();
            this.trackBarStartTime = new System.Windows.Forms.TrackBar();
            this.trackBarEndTime = new System.Windows.Forms.TrackBar();
            this.labelStartTimeMax = new System.Windows.Forms.Label();
            this.labelEndTimeMax = new System.Windows.Forms.Label();
            this.labelStartTimeMin = new System.Windows.Forms.Label();
            this.labelEndTimeMin = new System.Windows.Forms.Label();
            this.labelStartTimeValue = new System.Windows.Forms.Label();
            this.labelEndTimeValue = new System.Windows.Forms.Label();
            this.trackBarTimeStop = new System.Windows.Forms.TrackBar();
            this.labelTimeStopValue = new System.Windows.Forms.Label();
            this.labelTestDaysValue = new System.Windows.Forms.Label();
            this.labelTestDaysMin = new System.Windows.Forms.Label();
            this.labelTestDaysMax = new System.Windows.Forms.Label();
            this.trackBarTestDays = new System.Windows.Forms.TrackBar();
            this.labelIntraday = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.labelDaysLater = new System.Windows.Forms.Label();
            this.labelDailyExitDaysValue = new System.Windows.Forms.Label();
            this.labelDaysLaterMin = new System.Windows.Forms.Label();
            this.labelDaysLaterMax = new System.Windows.Forms.Label();
            this.trackBarDailyExitDays = new System.Windows.Forms.TrackBar();
            this.trackBarTimeAfterEntry = new System.Windows.Forms.TrackBar();
            this.labelTimeAfterEntryMax = new System.Windows.Forms.Label();
            this.labelTimeAfterEntryMin = new System.Windows.Forms.Label();
            this.labelTimeAfterEntryValue = new System.Windows.Forms.Label();
            this.panelEntrySection = new System.Windows.Forms.Panel();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.labelInitiateTradesHeading = new System.Windows.Forms.Label();
            this.panelExitConfig = new System.Windows.Forms.Panel();
            this.panelAdvanced = new System.Windows.Forms.Panel();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.radioColumnsFavorites = new System.Windows.Forms.RadioButton();
            this.buttonViewFavoriteColumns = new System.Windows.Forms.Button();
            this.radioColumnsStrategy = new System.Windows.Forms.RadioButton();
            this.labelColumns = new System.Windows.Forms.Label();
            this.groupBoxTestDays = new System.Windows.Forms.GroupBox();
            this.labelLocationHeading = new System.Windows.Forms.Label();
            this.panelRiskManagement = new System.Windows.Forms.Panel();
            this.labelRiskManagementHeading = new System.Windows.Forms.Label();
            this.buttonShowAdvanced = new System.Windows.Forms.Button();
            this.profitTargetGroupBox = new System.Windows.Forms.GroupBox();
            this.comboBoxTargetFilter = new System.Windows.Forms.ComboBox();
            this.lblProfitTargetPercent = new System.Windows.Forms.Label();
            this.lblProfitTargetDollar = new System.Windows.Forms.Label();
            this.txtProfitTarget = new System.Windows.Forms.TextBox();
            this.chkProfitTarget = new System.Windows.Forms.CheckBox();
            this.rdoByAtLeastDollar = new System.Windows.Forms.RadioButton();
            this.rdoByAtLeastPerCent = new System.Windows.Forms.RadioButton();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.checkBoxUseStopFilter = new System.Windows.Forms.CheckBox();
            this.chkWiggle = new System.Windows.Forms.CheckBox();
            this.comboBoxStopFilter = new System.Windows.Forms.ComboBox();
            this.chkStopLoss = new System.Windows.Forms.CheckBox();
            this.lblStopLossDollar = new System.Windows.Forms.Label();
            this.txtStopLoss = new System.Windows.Forms.TextBox();
            this.lblStopLossPercent = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.labelTimeExitHeading = new System.Windows.Forms.Label();
            this.labelTimeStopMax = new System.Windows.Forms.Label();
            this.labelTimeStopMin = new System.Windows.Forms.Label();
            this.labelExitOrders = new System.Windows.Forms.Label();
            this.panelButtons = new System.Windows.Forms.Panel();
            this.buttonShowHelp = new System.Windows.Forms.Button();
            this.panelEntire = new System.Windows.Forms.Panel();
            this.checkBoxUseTargetFilter = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarStartTime)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarEndTime)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarTimeStop)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarTestDays)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarDailyExitDays)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarTimeAfterEntry)).BeginInit();
            this.panelEntrySection.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.panelExitConfig.SuspendLayout();
            this.panelAdvanced.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.groupBoxTestDays.SuspendLayout();
            this.panelRiskManagement.SuspendLayout();
            this.profitTargetGroupBox.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.panel1.SuspendLayout();
            this.panelButtons.SuspendLayout();
            this.panelEntire.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblStartTime
            // 
            this.lblStartTime.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblStartTime.AutoSize = true;
            this.lblStartTime.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblStartTime.Location = new System.Drawing.Point(33, 0);
            this.lblStartTime.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblStartTime.Name = "lblStartTime";
            this.lblStartTime.Size = new System.Drawing.Size(63, 16);
            this.lblStartTime.TabIndex = 7;
            this.lblStartTime.Text = "Start time";
            // 
            // lblEndtime
            // 
            this.lblEndtime.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblEndtime.AutoSize = true;
            this.lblEndtime.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.lblEndtime.Location = new System.Drawing.Point(31, 40);
            this.lblEndtime.Name = "lblEndtime";
            this.lblEndtime.Size = new System.Drawing.Size(66, 16);
            this.lblEndtime.TabIndex = 8;
            this.lblEndtime.Text = "End Time";
            // 
            // rdoExitTimeFutureClose
            // 
            this.rdoExitTimeFutureClose.AutoSize = true;
            this.rdoExitTimeFutureClose.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rdoExitTimeFutureClose.Location = new System.Drawing.Point(21, 177);
            this.rdoExitTimeFutureClose.Name = "rdoExitTimeFutureClose";
            this.rdoExitTimeFutureClose.Size = new System.Drawing.Size(120, 20);
            this.rdoExitTimeFutureClose.TabIndex = 6;
            this.rdoExitTimeFutureClose.Text = "At Market Close";
            this.rdoExitTimeFutureClose.UseVisualStyleBackColor = true;
            this.rdoExitTimeFutureClose.CheckedChanged += new System.EventHandler(this.rdoExitTimeFutureClose_CheckedChanged);
            // 
            // rdoExitTimeAtTheOpen
            // 
            this.rdoExitTimeAtTheOpen.AutoSize = true;
            this.rdoExitTimeAtTheOpen.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rdoExitTimeAtTheOpen.Location = new System.Drawing.Point(21, 149);
            this.rdoExitTimeAtTheOpen.Name = "rdoExitTimeAtTheOpen";
            this.rdoExitTimeAtTheOpen.Size = new System.Drawing.Size(118, 20);
            this.rdoExitTimeAtTheOpen.TabIndex = 4;
            this.rdoExitTimeAtTheOpen.Text = "At Market Open";
            this.rdoExitTimeAtTheOpen.UseVisualStyleBackColor = true;
            this.rdoExitTimeAtTheOpen.CheckedChanged += new System.EventHandler(this.rdoExitTimeAtTheOpen_CheckedChanged);
            // 
            // rdoExitTAtTheClose
            // 
            this.rdoExitTAtTheClose.AutoSize = true;
            this.rdoExitTAtTheClose.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rdoExitTAtTheClose.Location = new System.Drawing.Point(21, 93);
            this.rdoExitTAtTheClose.Name = "rdoExitTAtTheClose";
            this.rdoExitTAtTheClose.Size = new System.Drawing.Size(75, 20);
            this.rdoExitTAtTheClose.TabIndex = 2;
            this.rdoExitTAtTheClose.Text = "At Time:";
            this.rdoExitTAtTheClose.UseVisualStyleBackColor = true;
            this.rdoExitTAtTheClose.CheckedChanged += new System.EventHandler(this.rdoExitTAtTheClose_CheckedChanged);
            // 
            // rdoExitTimeMinutesAfter
            // 
            this.rdoExitTimeMinutesAfter.AutoSize = true;
            this.rdoExitTimeMinutesAfter.Checked = true;
            this.rdoExitTimeMinutesAfter.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rdoExitTimeMinutesAfter.Location = new System.Drawing.Point(21, 55);
            this.rdoExitTimeMinutesAfter.Name = "rdoExitTimeMinutesAfter";
            this.rdoExitTimeMinutesAfter.Size = new System.Drawing.Size(133, 20);
            this.rdoExitTimeMinutesAfter.TabIndex = 0;
            this.rdoExitTimeMinutesAfter.TabStop = true;
            this.rdoExitTimeMinutesAfter.Text = "Minutes after entry";
            this.rdoExitTimeMinutesAfter.UseVisualStyleBackColor = true;
            this.rdoExitTimeMinutesAfter.CheckedChanged += new System.EventHandler(this.rdoExitTimeMinutesAfter_CheckedChanged);
            // 
            // btnExitCondConfigure
            // 
            this.btnExitCondConfigure.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnExitCondConfigure.Location = new System.Drawing.Point(119, 104);
            this.btnExitCondConfigure.Name = "btnExitCondConfigure";
            this.btnExitCondConfigure.Size = new System.Drawing.Size(92, 25);
            this.btnExitCondConfigure.TabIndex = 11;
            this.btnExitCondConfigure.Text = "Configure";
            this.btnExitCondConfigure.UseVisualStyleBackColor = true;
            this.btnExitCondConfigure.Click += new System.EventHandler(this.btnExitCondConfigure_Click);
            // 
            // rdoExitCondAnotherAlert
            // 
            this.rdoExitCondAnotherAlert.AutoSize = true;
            this.rdoExitCondAnotherAlert.Enabled = false;
            this.rdoExitCondAnotherAlert.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rdoExitCondAnotherAlert.Location = new System.Drawing.Point(13, 106);
            this.rdoExitCondAnotherAlert.Name = "rdoExitCondAnotherAlert";
            this.rdoExitCondAnotherAlert.Size = new System.Drawing.Size(100, 20);
            this.rdoExitCondAnotherAlert.TabIndex = 10;
            this.rdoExitCondAnotherAlert.Text = "Exit Strategy";
            this.rdoExitCondAnotherAlert.UseVisualStyleBackColor = true;
            this.rdoExitCondAnotherAlert.CheckedChanged += new System.EventHandler(this.rdoExitCondAnotherAlert_CheckedChanged);
            // 
            // txtExitCondBars
            // 
            this.txtExitCondBars.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtExitCondBars.Location = new System.Drawing.Point(29, 80);
            this.txtExitCondBars.Name = "txtExitCondBars";
            this.txtExitCondBars.Size = new System.Drawing.Size(43, 22);
            this.txtExitCondBars.TabIndex = 9;
            this.txtExitCondBars.Text = "0.5";
            // 
            // txtExitCondPercent
            // 
            this.txtExitCondPercent.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtExitCondPercent.Location = new System.Drawing.Point(29, 54);
            this.txtExitCondPercent.Name = "txtExitCondPercent";
            this.txtExitCondPercent.Size = new System.Drawing.Size(43, 22);
            this.txtExitCondPercent.TabIndex = 8;
            this.txtExitCondPercent.Text = "0.5";
            // 
            // rdoExitCondBars
            // 
            this.rdoExitCondBars.AutoSize = true;
            this.rdoExitCondBars.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rdoExitCondBars.Location = new System.Drawing.Point(13, 80);
            this.rdoExitCondBars.Name = "rdoExitCondBars";
            this.rdoExitCondBars.Size = new System.Drawing.Size(185, 20);
            this.rdoExitCondBars.TabIndex = 7;
            this.rdoExitCondBars.Text = "                    Bars trailing stop";
            this.rdoExitCondBars.UseVisualStyleBackColor = true;
            this.rdoExitCondBars.CheckedChanged += new System.EventHandler(this.rdoExitCondBars_CheckedChanged);
            // 
            // rdoExitCondPercent
            // 
            this.rdoExitCondPercent.AutoSize = true;
            this.rdoExitCondPercent.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rdoExitCondPercent.Location = new System.Drawing.Point(13, 54);
            this.rdoExitCondPercent.Name = "rdoExitCondPercent";
            this.rdoExitCondPercent.Size = new System.Drawing.Size(172, 20);
            this.rdoExitCondPercent.TabIndex = 6;
            this.rdoExitCondPercent.Text = "                   % Trailing stop";
            this.rdoExitCondPercent.UseVisualStyleBackColor = true;
            this.rdoExitCondPercent.CheckedChanged += new System.EventHandler(this.rdoExitCondPercent_CheckedChanged);
            // 
            // rdoExitCondNone
            // 
            this.rdoExitCondNone.AutoSize = true;
            this.rdoExitCondNone.Checked = true;
            this.rdoExitCondNone.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rdoExitCondNone.Location = new System.Drawing.Point(13, 32);
            this.rdoExitCondNone.Name = "rdoExitCondNone";
            this.rdoExitCondNone.Size = new System.Drawing.Size(59, 20);
            this.rdoExitCondNone.TabIndex = 5;
            this.rdoExitCondNone.TabStop = true;
            this.rdoExitCondNone.Text = "None";
            this.rdoExitCondNone.UseVisualStyleBackColor = true;
            this.rdoExitCondNone.CheckedChanged += new System.EventHandler(this.rdoExitCondNone_CheckedChanged);
            // 
            // labelAdvancedExitsHeading
            // 
            this.labelAdvancedExitsHeading.AutoSize = true;
            this.labelAdvancedExitsHeading.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelAdvancedExitsHeading.Location = new System.Drawing.Point(5, 5);
            this.labelAdvancedExitsHeading.Name = "labelAdvancedExitsHeading";
            this.labelAdvancedExitsHeading.Size = new System.Drawing.Size(218, 20);
            this.labelAdvancedExitsHeading.TabIndex = 4;
            this.labelAdvancedExitsHeading.Text = "Advanced Exit Conditions:";
            // 
            // cboLocation
            // 
            this.cboLocation.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboLocation.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cboLocation.FormattingEnabled = true;
            this.cboLocation.Location = new System.Drawing.Point(264, 34);
            this.cboLocation.Name = "cboLocation";
            this.cboLocation.Size = new System.Drawing.Size(96, 24);
            this.cboLocation.TabIndex = 0;
            this.cboLocation.SelectionChangeCommitted += new System.EventHandler(this.cboLocation_SelectionChangeCommitted);
            // 
            // btnSimulateBuy
            // 
            this.btnSimulateBuy.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnSimulateBuy.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnSimulateBuy.ForeColor = System.Drawing.Color.Green;
            this.btnSimulateBuy.Location = new System.Drawing.Point(3, 3);
            this.btnSimulateBuy.Name = "btnSimulateBuy";
            this.btnSimulateBuy.Size = new System.Drawing.Size(130, 29);
            this.btnSimulateBuy.TabIndex = 16;
            this.btnSimulateBuy.Text = "Simulate Buy";
            this.btnSimulateBuy.UseVisualStyleBackColor = true;
            this.btnSimulateBuy.Click += new System.EventHandler(this.btnSimulateBuy_Click);
            // 
            // btnSimulateSell
            // 
            this.btnSimulateSell.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnSimulateSell.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnSimulateSell.ForeColor = System.Drawing.Color.Red;
            this.btnSimulateSell.Location = new System.Drawing.Point(139, 3);
            this.btnSimulateSell.Name = "btnSimulateSell";
            this.btnSimulateSell.Size = new System.Drawing.Size(130, 29);
            this.btnSimulateSell.TabIndex = 17;
            this.btnSimulateSell.Text = "Simulate Sell";
            this.btnSimulateSell.UseVisualStyleBackColor = true;
            this.btnSimulateSell.Click += new System.EventHandler(this.btnSimulateSell_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(275, 3);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(91, 29);
            this.cancelButton.TabIndex = 18;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // btnRestoreDefaults
            // 
            this.btnRestoreDefaults.Location = new System.Drawing.Point(575, 3);
            this.btnRestoreDefaults.Name = "btnRestoreDefaults";
            this.btnRestoreDefaults.Size = new System.Drawing.Size(131, 29);
            this.btnRestoreDefaults.TabIndex = 19;
            this.btnRestoreDefaults.Text = "Restore Defaults";
            this.btnRestoreDefaults.UseVisualStyleBackColor = true;
            this.btnRestoreDefaults.Click += new System.EventHandler(this.btnRestoreDefaults_Click);
            // 
            // lblRecentDate
            // 
            this.lblRecentDate.AutoSize = true;
            this.lblRecentDate.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.lblRecentDate.Location = new System.Drawing.Point(654, 50);
            this.lblRecentDate.Name = "lblRecentDate";
            this.lblRecentDate.Size = new System.Drawing.Size(0, 16);
            this.lblRecentDate.TabIndex = 20;
            // 
            // lblLookBackDate
            // 
            this.lblLookBackDate.AutoSize = true;
            this.lblLookBackDate.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.lblLookBackDate.Location = new System.Drawing.Point(654, 24);
            this.lblLookBackDate.Name = "lblLookBackDate";
            this.lblLookBackDate.Size = new System.Drawing.Size(0, 16);
            this.lblLookBackDate.TabIndex = 21;
            // 
            // trackBarStartTime
            // 
            this.trackBarStartTime.AutoSize = false;
            this.trackBarStartTime.LargeChange = 15;
            this.trackBarStartTime.Location = new System.Drawing.Point(203, 28);
            this.trackBarStartTime.Maximum = 1000;
            this.trackBarStartTime.Minimum = -1000;
            this.trackBarStartTime.Name = "trackBarStartTime";
            this.trackBarStartTime.Size = new System.Drawing.Size(423, 23);
            this.trackBarStartTime.TabIndex = 30;
            this.trackBarStartTime.TickStyle = System.Windows.Forms.TickStyle.None;
            this.trackBarStartTime.MouseDown += new System.Windows.Forms.MouseEventHandler(this.trackBarStartTime_MouseDown);
            this.trackBarStartTime.Validating += new System.ComponentModel.CancelEventHandler(this.trackBarStartTime_Validating);
            // 
            // trackBarEndTime
            // 
            this.trackBarEndTime.AutoSize = false;
            this.trackBarEndTime.LargeChange = 15;
            this.trackBarEndTime.Location = new System.Drawing.Point(204, 68);
            this.trackBarEndTime.Maximum = 1000;
            this.trackBarEndTime.Minimum = -1000;
            this.trackBarEndTime.Name = "trackBarEndTime";
            this.trackBarEndTime.Size = new System.Drawing.Size(422, 23);
            this.trackBarEndTime.TabIndex = 31;
            this.trackBarEndTime.TickStyle = System.Windows.Forms.TickStyle.None;
            this.trackBarEndTime.MouseDown += new System.Windows.Forms.MouseEventHandler(this.trackBarEndTime_MouseDown);
            // 
            // labelStartTimeMax
            // 
            this.labelStartTimeMax.AutoSize = true;
            this.labelStartTimeMax.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.labelStartTimeMax.Location = new System.Drawing.Point(632, 28);
            this.labelStartTimeMax.Name = "labelStartTimeMax";
            this.labelStartTimeMax.Size = new System.Drawing.Size(0, 16);
            this.labelStartTimeMax.TabIndex = 32;
            // 
            // labelEndTimeMax
            // 
            this.labelEndTimeMax.AutoSize = true;
            this.labelEndTimeMax.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.labelEndTimeMax.Location = new System.Drawing.Point(632, 68);
            this.labelEndTimeMax.Name = "labelEndTimeMax";
            this.labelEndTimeMax.Size = new System.Drawing.Size(0, 16);
            this.labelEndTimeMax.TabIndex = 33;
            // 
            // labelStartTimeMin
            // 
            this.labelStartTimeMin.AutoSize = true;
            this.labelStartTimeMin.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.labelStartTimeMin.Location = new System.Drawing.Point(144, 28);
            this.labelStartTimeMin.Name = "labelStartTimeMin";
            this.labelStartTimeMin.Size = new System.Drawing.Size(55, 16);
            this.labelStartTimeMin.TabIndex = 34;
            this.labelStartTimeMin.Text = MarketHoursSettingsModel.GetMarketOpenTimeLabel();
            // 
            // labelEndTimeMin
            // 
            this.labelEndTimeMin.AutoSize = true;
            this.labelEndTimeMin.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.labelEndTimeMin.Location = new System.Drawing.Point(144, 68);
            this.labelEndTimeMin.Name = "labelEndTimeMin";
            this.labelEndTimeMin.Size = new System.Drawing.Size(55, 16);
            this.labelEndTimeMin.TabIndex = 35;
            this.labelEndTimeMin.Text = MarketHoursSettingsModel.GetMarketOpenTimeLabel();
            // 
            // labelStartTimeValue
            // 
            this.labelStartTimeValue.AutoSize = true;
            this.labelStartTimeValue.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.labelStartTimeValue.Location = new System.Drawing.Point(164, 49);
            this.labelStartTimeValue.Name = "labelStartTimeValue";
            this.labelStartTimeValue.Size = new System.Drawing.Size(55, 16);
            this.labelStartTimeValue.TabIndex = 36;
            this.labelStartTimeValue.Text = MarketHoursSettingsModel.GetMarketOpenTimeLabel();
            // 
            // labelEndTimeValue
            // 
            this.labelEndTimeValue.AutoSize = true;
            this.labelEndTimeValue.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.labelEndTimeValue.Location = new System.Drawing.Point(164, 94);
            this.labelEndTimeValue.Name = "labelEndTimeValue";
            this.labelEndTimeValue.Size = new System.Drawing.Size(55, 16);
            this.labelEndTimeValue.TabIndex = 37;
            this.labelEndTimeValue.Text = MarketHoursSettingsModel.GetMarketOpenTimeLabel();
            // 
            // trackBarTimeStop
            // 
            this.trackBarTimeStop.AutoSize = false;
            this.trackBarTimeStop.Enabled = false;
            this.trackBarTimeStop.LargeChange = 15;
            this.trackBarTimeStop.Location = new System.Drawing.Point(193, 93);
            this.trackBarTimeStop.Maximum = 1000;
            this.trackBarTimeStop.Minimum = -1000;
            this.trackBarTimeStop.Name = "trackBarTimeStop";
            this.trackBarTimeStop.Size = new System.Drawing.Size(423, 23);
            this.trackBarTimeStop.TabIndex = 31;
            this.trackBarTimeStop.TickStyle = System.Windows.Forms.TickStyle.None;
            this.trackBarTimeStop.MouseDown += new System.Windows.Forms.MouseEventHandler(this.trackBarTimeStop_MouseDown);
            // 
            // labelTimeStopValue
            // 
            this.labelTimeStopValue.AutoSize = true;
            this.labelTimeStopValue.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.labelTimeStopValue.Location = new System.Drawing.Point(348, 115);
            this.labelTimeStopValue.Name = "labelTimeStopValue";
            this.labelTimeStopValue.Size = new System.Drawing.Size(55, 16);
            this.labelTimeStopValue.TabIndex = 38;
            this.labelTimeStopValue.Text = MarketHoursSettingsModel.GetMarketOpenTimeLabel();
            // 
            // labelTestDaysValue
            // 
            this.labelTestDaysValue.AutoSize = true;
            this.labelTestDaysValue.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.labelTestDaysValue.Location = new System.Drawing.Point(54, 64);
            this.labelTestDaysValue.Name = "labelTestDaysValue";
            this.labelTestDaysValue.Size = new System.Drawing.Size(15, 16);
            this.labelTestDaysValue.TabIndex = 42;
            this.labelTestDaysValue.Text = "1";
            // 
            // labelTestDaysMin
            // 
            this.labelTestDaysMin.AutoSize = true;
            this.labelTestDaysMin.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.labelTestDaysMin.Location = new System.Drawing.Point(6, 26);
            this.labelTestDaysMin.Name = "labelTestDaysMin";
            this.labelTestDaysMin.Size = new System.Drawing.Size(41, 16);
            this.labelTestDaysMin.TabIndex = 41;
            this.labelTestDaysMin.Text = "1 day";
            // 
            // labelTestDaysMax
            // 
            this.labelTestDaysMax.AutoSize = true;
            this.labelTestDaysMax.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.labelTestDaysMax.Location = new System.Drawing.Point(150, 26);
            this.labelTestDaysMax.Name = "labelTestDaysMax";
            this.labelTestDaysMax.Size = new System.Drawing.Size(55, 16);
            this.labelTestDaysMax.TabIndex = 40;
            this.labelTestDaysMax.Text = "30 days";
            // 
            // trackBarTestDays
            // 
            this.trackBarTestDays.AutoSize = false;
            this.trackBarTestDays.Location = new System.Drawing.Point(46, 26);
            this.trackBarTestDays.Maximum = 30;
            this.trackBarTestDays.Minimum = 1;
            this.trackBarTestDays.Name = "trackBarTestDays";
            this.trackBarTestDays.Size = new System.Drawing.Size(105, 42);
            this.trackBarTestDays.TabIndex = 39;
            this.trackBarTestDays.Value = 30;
            this.trackBarTestDays.MouseDown += new System.Windows.Forms.MouseEventHandler(this.trackBarTestDays_MouseDown);
            // 
            // labelIntraday
            // 
            this.labelIntraday.AutoSize = true;
            this.labelIntraday.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelIntraday.Location = new System.Drawing.Point(9, 33);
            this.labelIntraday.Name = "labelIntraday";
            this.labelIntraday.Size = new System.Drawing.Size(87, 15);
            this.labelIntraday.TabIndex = 40;
            this.labelIntraday.Text = "For Intraday:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(9, 131);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(68, 15);
            this.label1.TabIndex = 41;
            this.label1.Text = "For Daily:";
            // 
            // labelDaysLater
            // 
            this.labelDaysLater.AutoSize = true;
            this.labelDaysLater.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelDaysLater.Location = new System.Drawing.Point(302, 139);
            this.labelDaysLater.Name = "labelDaysLater";
            this.labelDaysLater.Size = new System.Drawing.Size(76, 16);
            this.labelDaysLater.TabIndex = 42;
            this.labelDaysLater.Text = "Days Later:";
            // 
            // labelDailyExitDaysValue
            // 
            this.labelDailyExitDaysValue.AutoSize = true;
            this.labelDailyExitDaysValue.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.labelDailyExitDaysValue.Location = new System.Drawing.Point(302, 184);
            this.labelDailyExitDaysValue.Name = "labelDailyExitDaysValue";
            this.labelDailyExitDaysValue.Size = new System.Drawing.Size(0, 16);
            this.labelDailyExitDaysValue.TabIndex = 46;
            // 
            // labelDaysLaterMin
            // 
            this.labelDaysLaterMin.AutoSize = true;
            this.labelDaysLaterMin.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.labelDaysLaterMin.Location = new System.Drawing.Point(146, 158);
            this.labelDaysLaterMin.Name = "labelDaysLaterMin";
            this.labelDaysLaterMin.Size = new System.Drawing.Size(51, 16);
            this.labelDaysLaterMin.TabIndex = 45;
            this.labelDaysLaterMin.Text = "Shorter";
            // 
            // labelDaysLaterMax
            // 
            this.labelDaysLaterMax.AutoSize = true;
            this.labelDaysLaterMax.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.labelDaysLaterMax.Location = new System.Drawing.Point(618, 158);
            this.labelDaysLaterMax.Name = "labelDaysLaterMax";
            this.labelDaysLaterMax.Size = new System.Drawing.Size(50, 16);
            this.labelDaysLaterMax.TabIndex = 44;
            this.labelDaysLaterMax.Text = "Longer";
            // 
            // trackBarDailyExitDays
            // 
            this.trackBarDailyExitDays.AutoSize = false;
            this.trackBarDailyExitDays.Location = new System.Drawing.Point(194, 158);
            this.trackBarDailyExitDays.Maximum = 29;
            this.trackBarDailyExitDays.Name = "trackBarDailyExitDays";
            this.trackBarDailyExitDays.Size = new System.Drawing.Size(422, 31);
            this.trackBarDailyExitDays.TabIndex = 43;
            this.trackBarDailyExitDays.Value = 29;
            this.trackBarDailyExitDays.MouseDown += new System.Windows.Forms.MouseEventHandler(this.trackBarDailyExitDays_MouseDown);
            // 
            // trackBarTimeAfterEntry
            // 
            this.trackBarTimeAfterEntry.AutoSize = false;
            this.trackBarTimeAfterEntry.LargeChange = 15;
            this.trackBarTimeAfterEntry.Location = new System.Drawing.Point(193, 55);
            this.trackBarTimeAfterEntry.Maximum = 1000;
            this.trackBarTimeAfterEntry.Minimum = 1;
            this.trackBarTimeAfterEntry.Name = "trackBarTimeAfterEntry";
            this.trackBarTimeAfterEntry.Size = new System.Drawing.Size(423, 23);
            this.trackBarTimeAfterEntry.TabIndex = 47;
            this.trackBarTimeAfterEntry.TickStyle = System.Windows.Forms.TickStyle.None;
            this.trackBarTimeAfterEntry.Value = 60;
            this.trackBarTimeAfterEntry.MouseDown += new System.Windows.Forms.MouseEventHandler(this.trackBarTimeAfterEntry_MouseDown);
            // 
            // labelTimeAfterEntryMax
            // 
            this.labelTimeAfterEntryMax.AutoSize = true;
            this.labelTimeAfterEntryMax.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.labelTimeAfterEntryMax.Location = new System.Drawing.Point(622, 55);
            this.labelTimeAfterEntryMax.Name = "labelTimeAfterEntryMax";
            this.labelTimeAfterEntryMax.Size = new System.Drawing.Size(46, 16);
            this.labelTimeAfterEntryMax.TabIndex = 48;
            this.labelTimeAfterEntryMax.Text = "30 min";
            // 
            // labelTimeAfterEntryMin
            // 
            this.labelTimeAfterEntryMin.AutoSize = true;
            this.labelTimeAfterEntryMin.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.labelTimeAfterEntryMin.Location = new System.Drawing.Point(180, 57);
            this.labelTimeAfterEntryMin.Name = "labelTimeAfterEntryMin";
            this.labelTimeAfterEntryMin.Size = new System.Drawing.Size(15, 16);
            this.labelTimeAfterEntryMin.TabIndex = 49;
            this.labelTimeAfterEntryMin.Text = "1";
            // 
            // labelTimeAfterEntryValue
            // 
            this.labelTimeAfterEntryValue.AutoSize = true;
            this.labelTimeAfterEntryValue.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.labelTimeAfterEntryValue.Location = new System.Drawing.Point(182, 76);
            this.labelTimeAfterEntryValue.Name = "labelTimeAfterEntryValue";
            this.labelTimeAfterEntryValue.Size = new System.Drawing.Size(22, 16);
            this.labelTimeAfterEntryValue.TabIndex = 50;
            this.labelTimeAfterEntryValue.Text = "30";
            // 
            // panelEntrySection
            // 
            this.panelEntrySection.BackColor = System.Drawing.SystemColors.Control;
            this.panelEntrySection.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panelEntrySection.Controls.Add(this.tableLayoutPanel1);
            this.panelEntrySection.Controls.Add(this.labelStartTimeValue);
            this.panelEntrySection.Controls.Add(this.labelInitiateTradesHeading);
            this.panelEntrySection.Controls.Add(this.lblLookBackDate);
            this.panelEntrySection.Controls.Add(this.lblRecentDate);
            this.panelEntrySection.Controls.Add(this.trackBarStartTime);
            this.panelEntrySection.Controls.Add(this.labelEndTimeValue);
            this.panelEntrySection.Controls.Add(this.trackBarEndTime);
            this.panelEntrySection.Controls.Add(this.labelStartTimeMax);
            this.panelEntrySection.Controls.Add(this.labelEndTimeMin);
            this.panelEntrySection.Controls.Add(this.labelEndTimeMax);
            this.panelEntrySection.Controls.Add(this.labelStartTimeMin);
            this.panelEntrySection.Location = new System.Drawing.Point(6, 6);
            this.panelEntrySection.Name = "panelEntrySection";
            this.panelEntrySection.Size = new System.Drawing.Size(710, 122);
            this.panelEntrySection.TabIndex = 32;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.lblStartTime, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.lblEndtime, 0, 1);
            this.tableLayoutPanel1.Location = new System.Drawing.Point(23, 28);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 48.80952F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 51.19048F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(100, 82);
            this.tableLayoutPanel1.TabIndex = 43;
            // 
            // labelInitiateTradesHeading
            // 
            this.labelInitiateTradesHeading.AutoSize = true;
            this.labelInitiateTradesHeading.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelInitiateTradesHeading.Location = new System.Drawing.Point(4, 4);
            this.labelInitiateTradesHeading.Name = "labelInitiateTradesHeading";
            this.labelInitiateTradesHeading.Size = new System.Drawing.Size(200, 20);
            this.labelInitiateTradesHeading.TabIndex = 33;
            this.labelInitiateTradesHeading.Text = "Initiate Trades Between";
            // 
            // panelExitConfig
            // 
            this.panelExitConfig.BackColor = System.Drawing.SystemColors.Control;
            this.panelExitConfig.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panelExitConfig.Controls.Add(this.panelAdvanced);
            this.panelExitConfig.Controls.Add(this.panelRiskManagement);
            this.panelExitConfig.Controls.Add(this.panel1);
            this.panelExitConfig.Controls.Add(this.labelExitOrders);
            this.panelExitConfig.Location = new System.Drawing.Point(6, 134);
            this.panelExitConfig.Name = "panelExitConfig";
            this.panelExitConfig.Size = new System.Drawing.Size(711, 522);
            this.panelExitConfig.TabIndex = 34;
            // 
            // panelAdvanced
            // 
            this.panelAdvanced.Controls.Add(this.groupBox1);
            this.panelAdvanced.Controls.Add(this.labelColumns);
            this.panelAdvanced.Controls.Add(this.groupBoxTestDays);
            this.panelAdvanced.Controls.Add(this.labelLocationHeading);
            this.panelAdvanced.Controls.Add(this.cboLocation);
            this.panelAdvanced.Controls.Add(this.btnExitCondConfigure);
            this.panelAdvanced.Controls.Add(this.rdoExitCondAnotherAlert);
            this.panelAdvanced.Controls.Add(this.txtExitCondBars);
            this.panelAdvanced.Controls.Add(this.labelAdvancedExitsHeading);
            this.panelAdvanced.Controls.Add(this.txtExitCondPercent);
            this.panelAdvanced.Controls.Add(this.rdoExitCondNone);
            this.panelAdvanced.Controls.Add(this.rdoExitCondBars);
            this.panelAdvanced.Controls.Add(this.rdoExitCondPercent);
            this.panelAdvanced.Location = new System.Drawing.Point(10, 353);
            this.panelAdvanced.Name = "panelAdvanced";
            this.panelAdvanced.Size = new System.Drawing.Size(687, 161);
            this.panelAdvanced.TabIndex = 46;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.radioColumnsFavorites);
            this.groupBox1.Controls.Add(this.buttonViewFavoriteColumns);
            this.groupBox1.Controls.Add(this.radioColumnsStrategy);
            this.groupBox1.Location = new System.Drawing.Point(479, 30);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(200, 70);
            this.groupBox1.TabIndex = 49;
            this.groupBox1.TabStop = false;
            // 
            // radioColumnsFavorites
            // 
            this.radioColumnsFavorites.AutoSize = true;
            this.radioColumnsFavorites.Location = new System.Drawing.Point(14, 34);
            this.radioColumnsFavorites.Name = "radioColumnsFavorites";
            this.radioColumnsFavorites.Size = new System.Drawing.Size(131, 20);
            this.radioColumnsFavorites.TabIndex = 46;
            this.radioColumnsFavorites.TabStop = true;
            this.radioColumnsFavorites.Text = "Use My Favorites";
            this.radioColumnsFavorites.UseVisualStyleBackColor = true;
            this.radioColumnsFavorites.CheckedChanged += new System.EventHandler(this.radioColumnsFavorites_CheckedChanged);
            // 
            // buttonViewFavoriteColumns
            // 
            this.buttonViewFavoriteColumns.Enabled = false;
            this.buttonViewFavoriteColumns.Location = new System.Drawing.Point(151, 34);
            this.buttonViewFavoriteColumns.Name = "buttonViewFavoriteColumns";
            this.buttonViewFavoriteColumns.Size = new System.Drawing.Size(49, 23);
            this.buttonViewFavoriteColumns.TabIndex = 48;
            this.buttonViewFavoriteColumns.Text = "Set";
            this.buttonViewFavoriteColumns.UseVisualStyleBackColor = true;
            this.buttonViewFavoriteColumns.Click += new System.EventHandler(this.buttonViewFavoriteColumns_Click);
            // 
            // radioColumnsStrategy
            // 
            this.radioColumnsStrategy.AutoSize = true;
            this.radioColumnsStrategy.Location = new System.Drawing.Point(14, 8);
            this.radioColumnsStrategy.Name = "radioColumnsStrategy";
            this.radioColumnsStrategy.Size = new System.Drawing.Size(188, 20);
            this.radioColumnsStrategy.TabIndex = 45;
            this.radioColumnsStrategy.TabStop = true;
            this.radioColumnsStrategy.Text = "Use Columns from Strategy";
            this.radioColumnsStrategy.UseVisualStyleBackColor = true;
            this.radioColumnsStrategy.CheckedChanged += new System.EventHandler(this.radioColumnsStrategy_CheckedChanged);
            // 
            // labelColumns
            // 
            this.labelColumns.AutoSize = true;
            this.labelColumns.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelColumns.Location = new System.Drawing.Point(479, 7);
            this.labelColumns.Name = "labelColumns";
            this.labelColumns.Size = new System.Drawing.Size(168, 20);
            this.labelColumns.TabIndex = 44;
            this.labelColumns.Text = "Columns in Results:";
            // 
            // groupBoxTestDays
            // 
            this.groupBoxTestDays.Controls.Add(this.labelTestDaysValue);
            this.groupBoxTestDays.Controls.Add(this.labelTestDaysMin);
            this.groupBoxTestDays.Controls.Add(this.trackBarTestDays);
            this.groupBoxTestDays.Controls.Add(this.labelTestDaysMax);
            this.groupBoxTestDays.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.groupBoxTestDays.Location = new System.Drawing.Point(264, 73);
            this.groupBoxTestDays.Name = "groupBoxTestDays";
            this.groupBoxTestDays.Size = new System.Drawing.Size(209, 83);
            this.groupBoxTestDays.TabIndex = 43;
            this.groupBoxTestDays.TabStop = false;
            this.groupBoxTestDays.Text = "Test Days";
            // 
            // labelLocationHeading
            // 
            this.labelLocationHeading.AutoSize = true;
            this.labelLocationHeading.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelLocationHeading.Location = new System.Drawing.Point(260, 7);
            this.labelLocationHeading.Name = "labelLocationHeading";
            this.labelLocationHeading.Size = new System.Drawing.Size(83, 20);
            this.labelLocationHeading.TabIndex = 12;
            this.labelLocationHeading.Text = "Location:";
            // 
            // panelRiskManagement
            // 
            this.panelRiskManagement.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panelRiskManagement.Controls.Add(this.labelRiskManagementHeading);
            this.panelRiskManagement.Controls.Add(this.buttonShowAdvanced);
            this.panelRiskManagement.Controls.Add(this.profitTargetGroupBox);
            this.panelRiskManagement.Controls.Add(this.rdoByAtLeastDollar);
            this.panelRiskManagement.Controls.Add(this.rdoByAtLeastPerCent);
            this.panelRiskManagement.Controls.Add(this.groupBox2);
            this.panelRiskManagement.Location = new System.Drawing.Point(10, 239);
            this.panelRiskManagement.Name = "panelRiskManagement";
            this.panelRiskManagement.Size = new System.Drawing.Size(687, 107);
            this.panelRiskManagement.TabIndex = 45;
            // 
            // labelRiskManagementHeading
            // 
            this.labelRiskManagementHeading.AutoSize = true;
            this.labelRiskManagementHeading.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelRiskManagementHeading.Location = new System.Drawing.Point(4, 4);
            this.labelRiskManagementHeading.Name = "labelRiskManagementHeading";
            this.labelRiskManagementHeading.Size = new System.Drawing.Size(153, 20);
            this.labelRiskManagementHeading.TabIndex = 15;
            this.labelRiskManagementHeading.Text = "Risk Management";
            // 
            // buttonShowAdvanced
            // 
            this.buttonShowAdvanced.Location = new System.Drawing.Point(509, 4);
            this.buttonShowAdvanced.Name = "buttonShowAdvanced";
            this.buttonShowAdvanced.Size = new System.Drawing.Size(169, 23);
            this.buttonShowAdvanced.TabIndex = 12;
            this.buttonShowAdvanced.Text = "Show Advanced";
            this.buttonShowAdvanced.UseVisualStyleBackColor = true;
            this.buttonShowAdvanced.Click += new System.EventHandler(this.buttonShowAdvanced_Click);
            // 
            // profitTargetGroupBox
            // 
            this.profitTargetGroupBox.Controls.Add(this.checkBoxUseTargetFilter);
            this.profitTargetGroupBox.Controls.Add(this.comboBoxTargetFilter);
            this.profitTargetGroupBox.Controls.Add(this.lblProfitTargetPercent);
            this.profitTargetGroupBox.Controls.Add(this.lblProfitTargetDollar);
            this.profitTargetGroupBox.Controls.Add(this.txtProfitTarget);
            this.profitTargetGroupBox.Controls.Add(this.chkProfitTarget);
            this.profitTargetGroupBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.profitTargetGroupBox.Location = new System.Drawing.Point(85, 29);
            this.profitTargetGroupBox.Name = "profitTargetGroupBox";
            this.profitTargetGroupBox.Size = new System.Drawing.Size(261, 70);
            this.profitTargetGroupBox.TabIndex = 13;
            this.profitTargetGroupBox.TabStop = false;
            this.profitTargetGroupBox.Text = "Profit Target";
            // 
            // comboBoxTargetFilter
            // 
            this.comboBoxTargetFilter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxTargetFilter.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.comboBoxTargetFilter.FormattingEnabled = true;
            this.comboBoxTargetFilter.Location = new System.Drawing.Point(134, 42);
            this.comboBoxTargetFilter.Name = "comboBoxTargetFilter";
            this.comboBoxTargetFilter.Size = new System.Drawing.Size(121, 21);
            this.comboBoxTargetFilter.TabIndex = 4;
            this.comboBoxTargetFilter.SelectedIndexChanged += new System.EventHandler(this.comboBoxTargetFilter_SelectedIndexChanged);
            // 
            // lblProfitTargetPercent
            // 
            this.lblProfitTargetPercent.AutoSize = true;
            this.lblProfitTargetPercent.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblProfitTargetPercent.Location = new System.Drawing.Point(72, 44);
            this.lblProfitTargetPercent.Name = "lblProfitTargetPercent";
            this.lblProfitTargetPercent.Size = new System.Drawing.Size(20, 16);
            this.lblProfitTargetPercent.TabIndex = 3;
            this.lblProfitTargetPercent.Text = "%";
            this.lblProfitTargetPercent.Visible = false;
            // 
            // lblProfitTargetDollar
            // 
            this.lblProfitTargetDollar.AutoSize = true;
            this.lblProfitTargetDollar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblProfitTargetDollar.Location = new System.Drawing.Point(8, 43);
            this.lblProfitTargetDollar.Name = "lblProfitTargetDollar";
            this.lblProfitTargetDollar.Size = new System.Drawing.Size(15, 16);
            this.lblProfitTargetDollar.TabIndex = 2;
            this.lblProfitTargetDollar.Text = "$";
            // 
            // txtProfitTarget
            // 
            this.txtProfitTarget.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtProfitTarget.Location = new System.Drawing.Point(24, 41);
            this.txtProfitTarget.Name = "txtProfitTarget";
            this.txtProfitTarget.Size = new System.Drawing.Size(43, 22);
            this.txtProfitTarget.TabIndex = 1;
            this.txtProfitTarget.Text = "1";
            // 
            // chkProfitTarget
            // 
            this.chkProfitTarget.AutoSize = true;
            this.chkProfitTarget.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chkProfitTarget.Location = new System.Drawing.Point(11, 19);
            this.chkProfitTarget.Name = "chkProfitTarget";
            this.chkProfitTarget.Size = new System.Drawing.Size(199, 20);
            this.chkProfitTarget.TabIndex = 0;
            this.chkProfitTarget.Text = "Close position if price gain is ";
            this.chkProfitTarget.UseVisualStyleBackColor = true;
            this.chkProfitTarget.CheckedChanged += new System.EventHandler(this.chkProfitTarget_CheckedChanged);
            // 
            // rdoByAtLeastDollar
            // 
            this.rdoByAtLeastDollar.AutoSize = true;
            this.rdoByAtLeastDollar.Checked = true;
            this.rdoByAtLeastDollar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rdoByAtLeastDollar.Location = new System.Drawing.Point(22, 36);
            this.rdoByAtLeastDollar.Name = "rdoByAtLeastDollar";
            this.rdoByAtLeastDollar.Size = new System.Drawing.Size(33, 20);
            this.rdoByAtLeastDollar.TabIndex = 0;
            this.rdoByAtLeastDollar.TabStop = true;
            this.rdoByAtLeastDollar.Text = "$";
            this.rdoByAtLeastDollar.UseVisualStyleBackColor = true;
            this.rdoByAtLeastDollar.CheckedChanged += new System.EventHandler(this.rdoByAtLeastDollar_CheckedChanged);
            // 
            // rdoByAtLeastPerCent
            // 
            this.rdoByAtLeastPerCent.AutoSize = true;
            this.rdoByAtLeastPerCent.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rdoByAtLeastPerCent.Location = new System.Drawing.Point(22, 62);
            this.rdoByAtLeastPerCent.Name = "rdoByAtLeastPerCent";
            this.rdoByAtLeastPerCent.Size = new System.Drawing.Size(38, 20);
            this.rdoByAtLeastPerCent.TabIndex = 2;
            this.rdoByAtLeastPerCent.Text = "%";
            this.rdoByAtLeastPerCent.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.checkBoxUseStopFilter);
            this.groupBox2.Controls.Add(this.chkWiggle);
            this.groupBox2.Controls.Add(this.comboBoxStopFilter);
            this.groupBox2.Controls.Add(this.chkStopLoss);
            this.groupBox2.Controls.Add(this.lblStopLossDollar);
            this.groupBox2.Controls.Add(this.txtStopLoss);
            this.groupBox2.Controls.Add(this.lblStopLossPercent);
            this.groupBox2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox2.Location = new System.Drawing.Point(352, 29);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(326, 69);
            this.groupBox2.TabIndex = 14;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Stop Loss";
            // 
            // checkBoxUseStopFilter
            // 
            this.checkBoxUseStopFilter.AutoSize = true;
            this.checkBoxUseStopFilter.Location = new System.Drawing.Point(96, 45);
            this.checkBoxUseStopFilter.Name = "checkBoxUseStopFilter";
            this.checkBoxUseStopFilter.Size = new System.Drawing.Size(15, 14);
            this.checkBoxUseStopFilter.TabIndex = 6;
            this.checkBoxUseStopFilter.UseVisualStyleBackColor = true;
            this.checkBoxUseStopFilter.CheckedChanged += new System.EventHandler(this.checkBoxUseStopFilter_CheckedChanged);
            // 
            // chkWiggle
            // 
            this.chkWiggle.AutoSize = true;
            this.chkWiggle.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chkWiggle.Location = new System.Drawing.Point(244, 43);
            this.chkWiggle.Name = "chkWiggle";
            this.chkWiggle.Size = new System.Drawing.Size(76, 20);
            this.chkWiggle.TabIndex = 12;
            this.chkWiggle.Text = "+ wiggle";
            this.chkWiggle.UseVisualStyleBackColor = true;
            this.chkWiggle.CheckedChanged += new System.EventHandler(this.chkWiggle_CheckedChanged);
            // 
            // comboBoxStopFilter
            // 
            this.comboBoxStopFilter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxStopFilter.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.comboBoxStopFilter.FormattingEnabled = true;
            this.comboBoxStopFilter.Location = new System.Drawing.Point(117, 42);
            this.comboBoxStopFilter.Name = "comboBoxStopFilter";
            this.comboBoxStopFilter.Size = new System.Drawing.Size(121, 21);
            this.comboBoxStopFilter.TabIndex = 6;
            this.comboBoxStopFilter.SelectedIndexChanged += new System.EventHandler(this.comboBoxStopFilter_SelectedIndexChanged);
            // 
            // chkStopLoss
            // 
            this.chkStopLoss.AutoSize = true;
            this.chkStopLoss.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chkStopLoss.Location = new System.Drawing.Point(9, 21);
            this.chkStopLoss.Name = "chkStopLoss";
            this.chkStopLoss.Size = new System.Drawing.Size(346, 20);
            this.chkStopLoss.TabIndex = 0;
            this.chkStopLoss.Text = "Position schließen wenn sich Kurs gegen mich bewegt";
            this.chkStopLoss.UseVisualStyleBackColor = true;
            this.chkStopLoss.CheckedChanged += new System.EventHandler(this.chkStopLoss_CheckedChanged);
            // 
            // lblStopLossDollar
            // 
            this.lblStopLossDollar.AutoSize = true;
            this.lblStopLossDollar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblStopLossDollar.Location = new System.Drawing.Point(7, 44);
            this.lblStopLossDollar.Name = "lblStopLossDollar";
            this.lblStopLossDollar.Size = new System.Drawing.Size(15, 16);
            this.lblStopLossDollar.TabIndex = 1;
            this.lblStopLossDollar.Text = "$";
            // 
            // txtStopLoss
            // 
            this.txtStopLoss.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtStopLoss.Location = new System.Drawing.Point(28, 41);
            this.txtStopLoss.Name = "txtStopLoss";
            this.txtStopLoss.Size = new System.Drawing.Size(43, 22);
            this.txtStopLoss.TabIndex = 2;
            this.txtStopLoss.Text = "1";
            // 
            // lblStopLossPercent
            // 
            this.lblStopLossPercent.AutoSize = true;
            this.lblStopLossPercent.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblStopLossPercent.Location = new System.Drawing.Point(74, 44);
            this.lblStopLossPercent.Name = "lblStopLossPercent";
            this.lblStopLossPercent.Size = new System.Drawing.Size(20, 16);
            this.lblStopLossPercent.TabIndex = 3;
            this.lblStopLossPercent.Text = "%";
            this.lblStopLossPercent.Visible = false;
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.labelTimeExitHeading);
            this.panel1.Controls.Add(this.labelTimeStopMax);
            this.panel1.Controls.Add(this.labelIntraday);
            this.panel1.Controls.Add(this.labelTimeStopMin);
            this.panel1.Controls.Add(this.rdoExitTimeMinutesAfter);
            this.panel1.Controls.Add(this.labelDailyExitDaysValue);
            this.panel1.Controls.Add(this.rdoExitTAtTheClose);
            this.panel1.Controls.Add(this.labelTimeAfterEntryValue);
            this.panel1.Controls.Add(this.rdoExitTimeAtTheOpen);
            this.panel1.Controls.Add(this.labelTimeAfterEntryMin);
            this.panel1.Controls.Add(this.rdoExitTimeFutureClose);
            this.panel1.Controls.Add(this.labelTimeAfterEntryMax);
            this.panel1.Controls.Add(this.trackBarTimeStop);
            this.panel1.Controls.Add(this.trackBarTimeAfterEntry);
            this.panel1.Controls.Add(this.labelTimeStopValue);
            this.panel1.Controls.Add(this.labelDaysLaterMin);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.labelDaysLaterMax);
            this.panel1.Controls.Add(this.labelDaysLater);
            this.panel1.Controls.Add(this.trackBarDailyExitDays);
            this.panel1.Location = new System.Drawing.Point(10, 27);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(687, 206);
            this.panel1.TabIndex = 44;
            // 
            // labelTimeExitHeading
            // 
            this.labelTimeExitHeading.AutoSize = true;
            this.labelTimeExitHeading.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTimeExitHeading.Location = new System.Drawing.Point(3, 4);
            this.labelTimeExitHeading.Name = "labelTimeExitHeading";
            this.labelTimeExitHeading.Size = new System.Drawing.Size(106, 20);
            this.labelTimeExitHeading.TabIndex = 53;
            this.labelTimeExitHeading.Text = "Timed Exits:";
            // 
            // labelTimeStopMax
            // 
            this.labelTimeStopMax.AutoSize = true;
            this.labelTimeStopMax.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.labelTimeStopMax.Location = new System.Drawing.Point(625, 95);
            this.labelTimeStopMax.Name = "labelTimeStopMax";
            this.labelTimeStopMax.Size = new System.Drawing.Size(0, 16);
            this.labelTimeStopMax.TabIndex = 52;
            // 
            // labelTimeStopMin
            // 
            this.labelTimeStopMin.AutoSize = true;
            this.labelTimeStopMin.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.labelTimeStopMin.Location = new System.Drawing.Point(140, 95);
            this.labelTimeStopMin.Name = "labelTimeStopMin";
            this.labelTimeStopMin.Size = new System.Drawing.Size(55, 16);
            this.labelTimeStopMin.TabIndex = 51;
            this.labelTimeStopMin.Text = MarketHoursSettingsModel.GetMarketOpenTimeLabel();
            // 
            // labelExitOrders
            // 
            this.labelExitOrders.AutoSize = true;
            this.labelExitOrders.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelExitOrders.Location = new System.Drawing.Point(4, 4);
            this.labelExitOrders.Name = "labelExitOrders";
            this.labelExitOrders.Size = new System.Drawing.Size(203, 20);
            this.labelExitOrders.TabIndex = 43;
            this.labelExitOrders.Text = "Trade Exit Configuration";
            // 
            // panelButtons
            // 
            this.panelButtons.Controls.Add(this.buttonShowHelp);
            this.panelButtons.Controls.Add(this.btnSimulateBuy);
            this.panelButtons.Controls.Add(this.btnSimulateSell);
            this.panelButtons.Controls.Add(this.btnRestoreDefaults);
            this.panelButtons.Controls.Add(this.cancelButton);
            this.panelButtons.Location = new System.Drawing.Point(13, 668);
            this.panelButtons.Name = "panelButtons";
            this.panelButtons.Size = new System.Drawing.Size(710, 42);
            this.panelButtons.TabIndex = 35;
            // 
            // buttonShowHelp
            // 
            this.buttonShowHelp.Location = new System.Drawing.Point(520, 3);
            this.buttonShowHelp.Name = "buttonShowHelp";
            this.buttonShowHelp.Size = new System.Drawing.Size(49, 29);
            this.buttonShowHelp.TabIndex = 20;
            this.buttonShowHelp.Text = "Help";
            this.buttonShowHelp.UseVisualStyleBackColor = true;
            this.buttonShowHelp.Click += new System.EventHandler(this.buttonShowHelp_Click);
            // 
            // panelEntire
            // 
            this.panelEntire.Controls.Add(this.panelEntrySection);
            this.panelEntire.Controls.Add(this.panelExitConfig);
            this.panelEntire.Location = new System.Drawing.Point(6, 6);
            this.panelEntire.Name = "panelEntire";
            this.panelEntire.Size = new System.Drawing.Size(725, 659);
            this.panelEntire.TabIndex = 36;
            // 
            // checkBoxUseTargetFilter
            // 
            this.checkBoxUseTargetFilter.AutoSize = true;
            this.checkBoxUseTargetFilter.Location = new System.Drawing.Point(113, 45);
            this.checkBoxUseTargetFilter.Name = "checkBoxUseTargetFilter";
            this.checkBoxUseTargetFilter.Size = new System.Drawing.Size(15, 14);
            this.checkBoxUseTargetFilter.TabIndex = 5;
            this.checkBoxUseTargetFilter.UseVisualStyleBackColor = true;
            this.checkBoxUseTargetFilter.CheckedChanged += new System.EventHandler(this.checkBoxUseTargetFilter_CheckedChanged);
            // 
            // OddsMakerConfiguration
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(749, 715);
            this.Controls.Add(this.panelEntire);
            this.Controls.Add(this.panelButtons);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "OddsMakerConfiguration";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Configure OddsMaker";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OddsMakerConfiguration_FormClosing);
            this.VisibleChanged += new System.EventHandler(this.OddsMakerConfiguration_VisibleChanged);
            this.Layout += new System.Windows.Forms.LayoutEventHandler(this.OddsMakerConfiguration_Layout);
            ((System.ComponentModel.ISupportInitialize)(this.trackBarStartTime)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarEndTime)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarTimeStop)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarTestDays)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarDailyExitDays)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarTimeAfterEntry)).EndInit();
            this.panelEntrySection.ResumeLayout(false);
            this.panelEntrySection.PerformLayout();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.panelExitConfig.ResumeLayout(false);
            this.panelExitConfig.PerformLayout();
            this.panelAdvanced.ResumeLayout(false);
            this.panelAdvanced.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBoxTestDays.ResumeLayout(false);
            this.groupBoxTestDays.PerformLayout();
            this.panelRiskManagement.ResumeLayout(false);
            this.panelRiskManagement.PerformLayout();
            this.profitTargetGroupBox.ResumeLayout(false);
            this.profitTargetGroupBox.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panelButtons.ResumeLayout(false);
            this.panelEntire.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Label lblStartTime;
        private System.Windows.Forms.Label lblEndtime;
        private System.Windows.Forms.RadioButton rdoExitTimeMinutesAfter;
        private System.Windows.Forms.RadioButton rdoExitTAtTheClose;
        private System.Windows.Forms.RadioButton rdoExitTimeAtTheOpen;
        private System.Windows.Forms.RadioButton rdoExitTimeFutureClose;
        private System.Windows.Forms.Label labelAdvancedExitsHeading;
        private System.Windows.Forms.RadioButton rdoExitCondNone;
        private System.Windows.Forms.RadioButton rdoExitCondBars;
        private System.Windows.Forms.RadioButton rdoExitCondPercent;
        private System.Windows.Forms.TextBox txtExitCondPercent;
        private System.Windows.Forms.TextBox txtExitCondBars;
        private System.Windows.Forms.RadioButton rdoExitCondAnotherAlert;
        private System.Windows.Forms.Button btnExitCondConfigure;
        /// <summary>
        /// The selected index, not the caption, is what counts: 1 means start of first bar, and it
        /// is stored in the memento as cboLocation.
        /// </summary>
        private System.Windows.Forms.ComboBox cboLocation;
        private System.Windows.Forms.Button btnSimulateBuy;
        private System.Windows.Forms.Button btnSimulateSell;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button btnRestoreDefaults;
        private System.Windows.Forms.Label lblRecentDate;
        private System.Windows.Forms.Label lblLookBackDate;
        /// <summary>
        /// Holds minutes back from the market close, from -range up to 0.
        /// </summary>
        private System.Windows.Forms.TrackBar trackBarEndTime;
        /// <summary>
        /// Holds minutes after the market open, from 0 up to the open-to-close range.
        /// </summary>
        private System.Windows.Forms.TrackBar trackBarStartTime;
        private System.Windows.Forms.Label labelEndTimeMax;
        private System.Windows.Forms.Label labelStartTimeMax;
        private System.Windows.Forms.Label labelEndTimeValue;
        private System.Windows.Forms.Label labelStartTimeValue;
        private System.Windows.Forms.Label labelEndTimeMin;
        private System.Windows.Forms.Label labelStartTimeMin;
        private System.Windows.Forms.Label labelTimeStopValue;
        /// <summary>
        /// Holds minutes back from the close for the time-of-day exit. The memento and request use
        /// the positive form.
        /// </summary>
        private System.Windows.Forms.TrackBar trackBarTimeStop;
        private System.Windows.Forms.Label labelTestDaysValue;
        private System.Windows.Forms.Label labelTestDaysMin;
        private System.Windows.Forms.Label labelTestDaysMax;
        /// <summary>
        /// Number of days to test. Its maximum comes from the server's general info.
        /// </summary>
        private System.Windows.Forms.TrackBar trackBarTestDays;
        private System.Windows.Forms.Label labelDailyExitDaysValue;
        private System.Windows.Forms.Label labelDaysLaterMin;
        private System.Windows.Forms.Label labelDaysLaterMax;
        /// <summary>
        /// Days after tomorrow for both the at-the-open and the future-close exit. The memento
        /// copies it into both day fields.
        /// </summary>
        private System.Windows.Forms.TrackBar trackBarDailyExitDays;
        private System.Windows.Forms.Label labelDaysLater;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label labelIntraday;
        private System.Windows.Forms.Label labelTimeAfterEntryValue;
        private System.Windows.Forms.Label labelTimeAfterEntryMin;
        private System.Windows.Forms.Label labelTimeAfterEntryMax;
        /// <summary>
        /// Minutes after entry for the timed exit. Its maximum is the length of the session in
        /// minutes.
        /// </summary>
        private System.Windows.Forms.TrackBar trackBarTimeAfterEntry;
        private System.Windows.Forms.Panel panelEntrySection;
        private System.Windows.Forms.Label labelInitiateTradesHeading;
        private System.Windows.Forms.Panel panelExitConfig;
        private System.Windows.Forms.Label labelExitOrders;
        private System.Windows.Forms.Label labelTimeStopMax;
        private System.Windows.Forms.Label labelTimeStopMin;
        private System.Windows.Forms.Button buttonShowAdvanced;
        private System.Windows.Forms.Panel panelButtons;
        private System.Windows.Forms.Panel panelRiskManagement;
        private System.Windows.Forms.Label labelRiskManagementHeading;
        private System.Windows.Forms.GroupBox profitTargetGroupBox;
        private System.Windows.Forms.Label lblProfitTargetPercent;
        private System.Windows.Forms.Label lblProfitTargetDollar;
        private System.Windows.Forms.TextBox txtProfitTarget;
        private System.Windows.Forms.CheckBox chkProfitTarget;
        private System.Windows.Forms.RadioButton rdoByAtLeastDollar;
        private System.Windows.Forms.RadioButton rdoByAtLeastPerCent;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.CheckBox chkWiggle;
        private System.Windows.Forms.CheckBox chkStopLoss;
        private System.Windows.Forms.Label lblStopLossDollar;
        private System.Windows.Forms.TextBox txtStopLoss;
        private System.Windows.Forms.Label lblStopLossPercent;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label labelTimeExitHeading;
        private System.Windows.Forms.Panel panelAdvanced;
        private System.Windows.Forms.Label labelLocationHeading;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.GroupBox groupBoxTestDays;
        private System.Windows.Forms.Button buttonShowHelp;
        private System.Windows.Forms.Panel panelEntire;
        private System.Windows.Forms.Label labelColumns;
        private System.Windows.Forms.Button buttonViewFavoriteColumns;
        private System.Windows.Forms.RadioButton radioColumnsFavorites;
        private System.Windows.Forms.RadioButton radioColumnsStrategy;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.ComboBox comboBoxTargetFilter;
        private System.Windows.Forms.ComboBox comboBoxStopFilter;
        /// <summary>
        /// When checked, it replaces the typed profit amount with the filter chosen in the combo.
        /// </summary>
        private System.Windows.Forms.CheckBox checkBoxUseTargetFilter;
        /// <summary>
        /// When checked, it replaces the typed stop amount with the filter chosen in the combo.
        /// </summary>
        private System.Windows.Forms.CheckBox checkBoxUseStopFilter;
        #endregion

        /// <summary>
        /// Used for saving user preferences so that they will be laoded up again next
        /// time the odd marker config window is launched.
        /// </summary>
        public class OddsMakerConfigMemento : ICloneable
        {
            /// <summary>
            /// Saved and loaded only. Runs always send zero skip days.
            /// </summary>
            private int _daysToSkip;
            private int _exitTimeCloseDays;
            private int _exitTimeOpenDays;
            private int _exitTimeMinutesBefore;
            /// <summary>
            /// The field defaults below are what a newly constructed memento holds before makeANote
            /// or Load runs.
            /// </summary>
            private int _exitTimeMinutesAfter = 60;

            private int _entryHoursStart;
            /// <summary>
            /// Entry start offset in minutes after the open. makeANote puts the whole offset here
            /// and zeroes the hours field.
            /// </summary>
            private int _entryMinutesStart = 30;
            private int _entryHoursEnd;
            /// <summary>
            /// Entry end in minutes before the close, stored as a positive number. restoreDefault
            /// negates it for the slider.
            /// </summary>
            private int _entryMinutesEnd = 60;

            private double? _exitCondPercent = 0.5;
            private double? _exitCondBars = 0.5;

            private int _daysOfTest = 30;
            private double? _profitTarget = 1;
            private double? _stopLoss = 1;

            /// <summary>
            /// makeANote always sets both minimum-move fields to 0.01. They are saved and loaded
            /// but not read back into the form.
            /// </summary>
            private double _byAtLeastDollars;
            private double _byAtLeastPerCent;

            private bool _rdoByAtLeastDollar = true;
            private bool _rdoExitCondNone = true;
            private bool _rdoExitTimeMinutesAfter = true;
            private bool _rdoExitTAtTheClose;
            private bool _rdoExitTimeFutureClose;
            private bool _rdoExitTimeAtTheOpen;
            private bool _rdoByAtLeastPerCent;
            private bool _rdoExitCondPercent;
            private bool _rdoExitCondBars;
            private bool _rdoExitCondAnotherAlert;
            private bool _chkProfitTarget;
            private bool _chkStopLoss;
            private bool _chkWiggle;
            /// <summary>
            /// Location combo index. It can be -1 when no location was selected.
            /// </summary>
            private int _cboLocation;
            /// <summary>
            /// True means the memento holds no user state yet, and the form applies its default
            /// snapshot instead.
            /// </summary>
            private bool _isNew;

            /// <summary>
            /// The form last noted. A clone shares this reference.
            /// </summary>
            private OddsMakerConfiguration _default;

            private bool _long = true;
            public bool Long { get { return _long; } set { _long = value; } }

            private string _exitCondition;
            /// <summary>
            /// Filter internal code used when none was saved or selected.
            /// </summary>
            private string _stopFilter = "SmartStopD";
            private string _targetFilter = "SmartStopD";
            private bool _useStopFilter;
            private bool _useTargetFilter;

            public OddsMakerConfigMemento()
            {
            }

            public string ExitCondition
            {
                get { return _exitCondition; }
                set { _exitCondition = value; }
            }

            public int DaysOfTest
            {
                get { return _daysOfTest; }
                set { _daysOfTest = value; }
            }

            public int DaysToSkip
            {
                get { return _daysToSkip; }
                set { _daysToSkip = value; }
            }

            public int ExitTimeCloseDays
            {
                get { return _exitTimeCloseDays; }
                set { _exitTimeCloseDays = value; }
            }

            public int ExitTimeOpenDays
            {
                get { return _exitTimeOpenDays; }
                set { _exitTimeOpenDays = value; }
            }

            public int ExitTimeMinutesBefore
            {
                get { return _exitTimeMinutesBefore; }
                set { _exitTimeMinutesBefore = value; }
            }

            public int ExitTimeMinutesAfter
            {
                get { return _exitTimeMinutesAfter; }
                set { _exitTimeMinutesAfter = value; }
            }

            public int EntryHoursStart
            {
                get { return _entryHoursStart; }
                set { _entryHoursStart = value; }
            }

            public int EntryMinutesStart
            {
                get { return _entryMinutesStart; }
                set { _entryMinutesStart = value; }
            }

            public int EntryHoursEnd
            {
                get { return _entryHoursEnd; }
                set { _entryHoursEnd = value; }
            }

            public int EntryMinutesEnd
            {
                get { return _entryMinutesEnd; }
                set { _entryMinutesEnd = value; }
            }

            public double? ExitCondPercent
            {
                get { return _exitCondPercent; }
                set { _exitCondPercent = value; }
            }

            public double? ExitCondBars
            {
                get { return _exitCondBars; }
                set { _exitCondBars = value; }
            }

            public double? ProfitTarget
            {
                get { return _profitTarget; }
                set { _profitTarget = value; }
            }

            public double? StopLoss
            {
                get { return _stopLoss; }
                set { _stopLoss = value; }
            }

            public double ByAtLeastDollars
            {
                get { return _byAtLeastDollars; }
                set { _byAtLeastDollars = value; }
            }

            public double ByAtLeastPerCent
            {
                get { return _byAtLeastPerCent; }
                set { _byAtLeastPerCent = value; }
            }

            public bool UseDollars
            {
                get { return _rdoByAtLeastDollar; }
                set { _rdoByAtLeastDollar = value; }
            }

            public bool UseNoAdvancedExit
            {
                get { return _rdoExitCondNone; }
                set { _rdoExitCondNone = value; }
            }

            public bool UseExitTimeMinutesAfter
            {
                get { return _rdoExitTimeMinutesAfter; }
                set { _rdoExitTimeMinutesAfter = value; }
            }

            /// <summary>
            /// Maps to the at-time-of-day exit radio, which the time stop slider measures back from
            /// the close.
            /// </summary>
            public bool UseExitAtTimeOfDay
            {
                get { return _rdoExitTAtTheClose; }
                set { _rdoExitTAtTheClose = value; }
            }

            public bool UseExitTimeFutureClose
            {
                get { return _rdoExitTimeFutureClose; }
                set { _rdoExitTimeFutureClose = value; }
            }

            public bool UseExitTimeFutureOpen
            {
                get { return _rdoExitTimeAtTheOpen; }
                set { _rdoExitTimeAtTheOpen = value; }
            }

            public bool UsePercent
            {
                get { return _rdoByAtLeastPerCent; }
                set { _rdoByAtLeastPerCent = value; }
            }

            public bool UseExitCondPercent
            {
                get { return _rdoExitCondPercent; }
                set { _rdoExitCondPercent = value; }
            }

            public bool UseExitCondBars
            {
                get { return _rdoExitCondBars; }
                set { _rdoExitCondBars = value; }
            }

            public bool UseExitCondAnotherAlert
            {
                get { return _rdoExitCondAnotherAlert; }
                set { _rdoExitCondAnotherAlert = value; }
            }

            public bool UseProfitTarget
            {
                get { return _chkProfitTarget; }
                set { _chkProfitTarget = value; }
            }

            public bool UseTargetFilter
            {
                get { return _useTargetFilter; }
                set { _useTargetFilter = value; }
            }

            public string TargetFilter
            {
                get { return _targetFilter; }
                set { _targetFilter = value; }
            }

            public bool UseStopLoss
            {
                get { return _chkStopLoss; }
                set { _chkStopLoss = value; }
            }

            public bool UseStopFilter
            {
                get { return _useStopFilter; }
                set { _useStopFilter = value; }
            }

            public string StopFilter
            {
                get { return _stopFilter; }
                set { _stopFilter = value; }
            }

            public bool UseWiggle
            {
                get { return _chkWiggle; }
                set { _chkWiggle = value; }
            }


            public int cboLocation
            {
                get { return _cboLocation; }
                set { _cboLocation = value; }
            }

            /// <summary>
            /// Cleared by makeANote, and otherwise set only by Load or a caller.
            /// </summary>
            public bool isNew
            {
                get { return _isNew; }
                set { _isNew = value; }
            }

            /// <summary>
            /// A shallow copy. Every settings field is a value, a nullable value or a string, so
            /// the copy's settings change independently of the original.
            /// </summary>
            public object Clone()
            {
                return this.MemberwiseClone();
            }

            /// <summary>
            /// Copies the form's current state into this memento and marks it as no longer new. It
            /// can read the form's private controls because the class is nested in the form.
            /// </summary>
            public void makeANote(OddsMakerConfiguration original)
            {
                this.isNew = false;
                _default = original;
                this._long = _default._request.SuccessDirectionUp;
                // Both day fields take the same slider value. restoreDefault picks one of them
                // depending on the exit radio.
                this._exitTimeCloseDays = _default.trackBarDailyExitDays.Value;
                this._exitTimeOpenDays = _default.trackBarDailyExitDays.Value;
                // The stop offset and the entry end are stored as positive minutes before the
                // close. For example, a slider value of -15 is saved as 15.
                this._exitTimeMinutesBefore = -_default.trackBarTimeStop.Value;//this is a negative number internally
                this._exitTimeMinutesAfter = _default.trackBarTimeAfterEntry.Value;
                this._entryHoursStart = 0;
                this._entryMinutesStart = _default.trackBarStartTime.Value;
                this._entryHoursEnd = 0;
                this._entryMinutesEnd = -_default.trackBarEndTime.Value;//this is a negative number internally
                this._daysOfTest = _default.trackBarTestDays.Value;
                double dblTemp = 0;

                // Text that is empty or does not parse leaves the previous number in place. For
                // example, "abc" in the profit box keeps the last valid target.
                if ("" != _default.txtExitCondPercent.Text && double.TryParse(_default.txtExitCondPercent.Text, out dblTemp))
                    this._exitCondPercent = dblTemp;
                if ("" != _default.txtExitCondBars.Text && double.TryParse(_default.txtExitCondBars.Text, out dblTemp))
                    this._exitCondBars = dblTemp;
                if ("" != _default.txtProfitTarget.Text && double.TryParse(_default.txtProfitTarget.Text, out dblTemp))
                    this._profitTarget = dblTemp;
                if ("" != _default.txtStopLoss.Text && double.TryParse(_default.txtStopLoss.Text, out dblTemp))
                    this._stopLoss = dblTemp;
                this._byAtLeastDollars = 0.01;
                this._byAtLeastPerCent = 0.01;

                this._rdoByAtLeastDollar = _default.rdoByAtLeastDollar.Checked;
                this._rdoExitCondNone = _default.rdoExitCondNone.Checked;
                this._rdoExitTimeMinutesAfter = _default.rdoExitTimeMinutesAfter.Checked;
                this._rdoExitTAtTheClose = _default.rdoExitTAtTheClose.Checked;
                this._rdoExitTimeFutureClose = _default.rdoExitTimeFutureClose.Checked;
                this._rdoExitTimeAtTheOpen = _default.rdoExitTimeAtTheOpen.Checked;
                this._rdoByAtLeastPerCent = _default.rdoByAtLeastPerCent.Checked;
                this._rdoExitCondPercent = _default.rdoExitCondPercent.Checked;
                this._rdoExitCondBars = _default.rdoExitCondBars.Checked;
                this._rdoExitCondAnotherAlert = _default.rdoExitCondAnotherAlert.Checked;
                this._chkProfitTarget = _default.chkProfitTarget.Checked;
                this._chkStopLoss = _default.chkStopLoss.Checked;
                this._chkWiggle = _default.chkWiggle.Checked;
                this._cboLocation = _default.cboLocation.SelectedIndex;

                this._exitCondition = _default._exitCondition;

                // With no combo selection, for instance before the filters arrive, the use flag is
                // cleared and the stored code is kept.
                if (_default.comboBoxStopFilter.SelectedValue != null)
                {
                    _useStopFilter = _default.checkBoxUseStopFilter.Checked;
                    var selectedStopFilter = _default.comboBoxStopFilter.SelectedItem as Filter;
                    if (null != selectedStopFilter)
                    {
                        _stopFilter = selectedStopFilter.InternalCode;
                    }
                }
                else
                {
                    _useStopFilter = false;
                }

                if (_default.comboBoxTargetFilter.SelectedValue != null)
                {
                    _useTargetFilter = _default.checkBoxUseTargetFilter.Checked;
                    var selectedTargetFilter = _default.comboBoxTargetFilter.SelectedItem as Filter;
                    if (null != selectedTargetFilter)
                    {
                        _targetFilter = selectedTargetFilter.InternalCode;
                    }
                }
                else
                {
                    _useTargetFilter = false;
                }

            }

            /// <summary>
            /// Writes every setting as a property of a new ODDSMAKER child node. The column choice
            /// is taken from the global setting, not from this memento.
            /// </summary>
            public void Save(XmlNode description)
            {
                XmlNode node = XmlHelper.NewNode(description, "ODDSMAKER");
                XmlHelper.SetProperty(node, "LONG", this.Long);
                XmlHelper.SetProperty(node, "DAYS_OF_TEST", _daysOfTest);
                XmlHelper.SetProperty(node, "DAYS_TO_SKIP", _daysToSkip);
                XmlHelper.SetProperty(node, "EXIT_TIME_CLOSE_DAYS", _exitTimeCloseDays);
                XmlHelper.SetProperty(node, "EXIT_TIME_OPEN_DAYS", _exitTimeOpenDays);
                XmlHelper.SetProperty(node, "EXIT_TIME_MINUTES_BEFORE", _exitTimeMinutesBefore);
                XmlHelper.SetProperty(node, "EXIT_TIME_MINUTES_AFTER", _exitTimeMinutesAfter);
                XmlHelper.SetProperty(node, "TXT_ENTRY_HOURS_START", this.EntryHoursStart);
                XmlHelper.SetProperty(node, "TXT_ENTRY_MINUTES_START", this.EntryMinutesStart);
                XmlHelper.SetProperty(node, "TXT_ENTRY_HOURS_END", this.EntryHoursEnd);
                XmlHelper.SetProperty(node, "TXT_ENTRY_MINUTES_END", this.EntryMinutesEnd);
                XmlHelper.SetProperty(node, "TXT_EXIT_COND_PERCENT", this.ExitCondPercent);
                XmlHelper.SetProperty(node, "TXT_EXIT_COND_BARS", this.ExitCondBars);
                XmlHelper.SetProperty(node, "TXT_PROFIT_TARGET", this._profitTarget);
                XmlHelper.SetProperty(node, "TXT_STOP_LOSS", this._stopLoss);
                XmlHelper.SetProperty(node, "TXT_BY_AT_LEAST_DOLLARS", this._byAtLeastDollars);
                XmlHelper.SetProperty(node, "TXT_BY_AT_LEAST_PERCENT", this._byAtLeastPerCent);
                XmlHelper.SetProperty(node, "EXIT_CONDITION", this._exitCondition);
                XmlHelper.SetProperty(node, "RDO_EXIT_AT_THE_CLOSE", this.UseExitAtTimeOfDay);
                XmlHelper.SetProperty(node, "RDO_EXIT_TIME_FUTURE_CLOSE", this.UseExitTimeFutureClose);
                XmlHelper.SetProperty(node, "RDO_EXIT_TIME_AT_THE_OPEN", this.UseExitTimeFutureOpen);
                XmlHelper.SetProperty(node, "RDO_BY_AT_LEAST_DOLLAR", this.UseDollars);
                XmlHelper.SetProperty(node, "RDO_BY_AT_LEAST_PERCENT", this.UsePercent);
                XmlHelper.SetProperty(node, "RDO_EXIT_COND_NONE", this.UseNoAdvancedExit);
                XmlHelper.SetProperty(node, "RDO_EXIT_COND_PERCENT", this.UseExitCondPercent);
                XmlHelper.SetProperty(node, "RDO_EXIT_COND_BARS", this.UseExitCondBars);
                XmlHelper.SetProperty(node, "RDO_EXIT_TIME_MINUTES_AFTER", this.UseExitTimeMinutesAfter);
                XmlHelper.SetProperty(node, "RDO_EXIT_COND_ANOTHER_ALERT", this.UseExitCondAnotherAlert);
                XmlHelper.SetProperty(node, "CHK_PROFIT_TARGET", this.UseProfitTarget);
                XmlHelper.SetProperty(node, "USE_PROFIT_TARGET_FILTER", this.UseTargetFilter);
                XmlHelper.SetProperty(node, "PROFIT_TARGET_FILTER", this.TargetFilter);
                XmlHelper.SetProperty(node, "CHK_STOP_LOSS", this.UseStopLoss);
                XmlHelper.SetProperty(node, "USE_STOP_LOSS_FILTER", this.UseStopFilter);
                XmlHelper.SetProperty(node, "STOP_LOSS_FILTER", this.StopFilter);
                XmlHelper.SetProperty(node, "CHK_WIGGLE", this.UseWiggle);
                XmlHelper.SetProperty(node, "CBO_LOCATION", this.cboLocation);
                if(GuiEnvironment.OddsMakerColumnConfigType == OddsMakerColumnConfiguration.Favorites)
                {
                    XmlHelper.SetProperty(node, "COLUMN_CONFIG", "Favorites");
                }else
                {
                    XmlHelper.SetProperty(node, "COLUMN_CONFIG", "Strategy");
                }
                XmlHelper.SetProperty(node, "IS_NEW", this.isNew);
            }

            /// <summary>
            /// Reads the ODDSMAKER child node, using a fixed default for each missing property. A
            /// saved column choice also updates the global column setting as a side effect.
            /// </summary>
            public void Load(XmlNode source)
            {
                XmlNode node = XmlHelper.Node(source, "ODDSMAKER");
                this.Long = XmlHelper.Property(node, "LONG", true);
                this._daysOfTest = XmlHelper.Property(node, "DAYS_OF_TEST", 30);
                this._daysToSkip = XmlHelper.Property(node, "DAYS_TO_SKIP", 0);
                this._exitTimeCloseDays = XmlHelper.Property(node, "EXIT_TIME_CLOSE_DAYS", 1);
                this._exitTimeOpenDays = XmlHelper.Property(node, "EXIT_TIME_OPEN_DAYS", 1);
                this._exitTimeMinutesBefore = XmlHelper.Property(node, "EXIT_TIME_MINUTES_BEFORE", 0);
                this._exitTimeMinutesAfter = XmlHelper.Property(node, "EXIT_TIME_MINUTES_AFTER", 60);
                this.EntryHoursStart = XmlHelper.Property(node, "TXT_ENTRY_HOURS_START", 0);
                this.EntryMinutesStart = XmlHelper.Property(node, "TXT_ENTRY_MINUTES_START", 30);
                this.EntryHoursEnd = XmlHelper.Property(node, "TXT_ENTRY_HOURS_END", 60);
                this.EntryMinutesEnd = XmlHelper.Property(node, "TXT_ENTRY_MINUTES_END", 0);
                this._exitCondPercent = XmlHelper.Property(node, "TXT_EXIT_COND_PERCENT", 0.5);
                this._exitCondBars = XmlHelper.Property(node, "TXT_EXIT_COND_BARS", 0.5);
                this._profitTarget = XmlHelper.Property(node, "TXT_PROFIT_TARGET", 1.0);
                this._stopLoss = XmlHelper.Property(node, "TXT_STOP_LOSS", 1.0);
                this._byAtLeastDollars = XmlHelper.Property(node, "TXT_BY_AT_LEAST_DOLLARS", 0.01);
                this._byAtLeastPerCent = XmlHelper.Property(node, "TXT_BY_AT_LEAST_PERCENT", 0.1);
                this._exitCondition = XmlHelper.Property(node, "EXIT_CONDITION", "");
                this.UseExitAtTimeOfDay = XmlHelper.Property(node, "RDO_EXIT_AT_THE_CLOSE", false);
                this.UseExitTimeFutureClose = XmlHelper.Property(node, "RDO_EXIT_TIME_FUTURE_CLOSE", false);
                this.UseExitTimeFutureOpen = XmlHelper.Property(node, "RDO_EXIT_TIME_AT_THE_OPEN", false);
                this.UseDollars = XmlHelper.Property(node, "RDO_BY_AT_LEAST_DOLLAR", true);
                this.UsePercent = XmlHelper.Property(node, "RDO_BY_AT_LEAST_PERCENT", false);
                this.UseNoAdvancedExit = XmlHelper.Property(node, "RDO_EXIT_COND_NONE", true);
                this.UseExitCondPercent = XmlHelper.Property(node, "RDO_EXIT_COND_PERCENT", false);
                this.UseExitCondBars = XmlHelper.Property(node, "RDO_EXIT_COND_BARS", false);
                this.UseExitTimeMinutesAfter = XmlHelper.Property(node, "RDO_EXIT_TIME_MINUTES_AFTER", true);
                this.UseExitCondAnotherAlert = XmlHelper.Property(node, "RDO_EXIT_COND_ANOTHER_ALERT", false);
                this.UseProfitTarget = XmlHelper.Property(node, "CHK_PROFIT_TARGET", false);
                this.TargetFilter = XmlHelper.Property(node, "PROFIT_TARGET_FILTER", "SmartStopD");
                this.UseTargetFilter = XmlHelper.Property(node, "USE_PROFIT_TARGET_FILTER", false);
                this.UseStopLoss = XmlHelper.Property(node, "CHK_STOP_LOSS", false);
                this.StopFilter = XmlHelper.Property(node, "STOP_LOSS_FILTER", "SmartStopD");
                this.UseStopFilter = XmlHelper.Property(node, "USE_STOP_LOSS_FILTER", false);
                this.UseWiggle = XmlHelper.Property(node, "CHK_WIGGLE", false);
                this.cboLocation = XmlHelper.Property(node, "CBO_LOCATION", 0);
                string configType = XmlHelper.Property(node, "COLUMN_CONFIG", "");
                // A missing or empty COLUMN_CONFIG leaves the global setting alone. Any value
                // other than Favorites selects strategy columns.
                if (configType != "")
                {
                    if (configType == "Favorites")
                    {
                        GuiEnvironment.OddsMakerColumnConfigType = OddsMakerColumnConfiguration.Favorites;
                    }
                    else
                    {
                        GuiEnvironment.OddsMakerColumnConfigType = OddsMakerColumnConfiguration.Columns_From_Strategy;
                    }
                }
                // A missing IS_NEW reads as false, so loaded settings are applied rather than the
                // default snapshot.
                this.isNew = XmlHelper.Property(node, "IS_NEW", false);
            }
        }

    }
}
