/*
 * Lets the user set up an OddsMaker backtest for one alert configuration across five tabs, then
 * starts the run. The constructor clones the caller's memento, sizes the sliders from market hours
 * and the server's day limit, and loads the clone into the controls. It then asks the server for
 * the filter list, whose callback fills the two filter combo boxes later. Radio handlers keep each
 * option group exclusive across layout containers and call Reflect methods that enable, disable or
 * bold the matching inputs. Simulate Buy or Sell reads the controls into a new memento for the
 * settings container, builds an OddsMakerRequest from the same controls and creates an
 * OddsMakerResults for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.OddsMaker
{
    /// <summary>
    /// a window which is used for selecting all options used by the oddsmaker.
    /// </summary>
    public partial class OddsMakerConfigWindow : Form
    {
        /// <summary>
        /// A structure to memorize all settings of the current instance of
        /// this class.
        /// </summary>
        OddsMakerConfiguration.OddsMakerConfigMemento _oddsMakerConfig = new OddsMakerConfiguration.OddsMakerConfigMemento();

        /// <summary>
        /// a memory of the user name of the filter which is used
        /// for target settings.
        /// </summary>
        string _targetFilterCode = "";

        /// <summary>
        /// a memory of the user name of the filter which is used
        /// for stop settings.
        /// </summary>
        string _stopFilterCode = "";

        /// <summary>
        /// a memory of the entry condition which is used for
        /// using as exit condition as alter setting.
        /// </summary>
        string _exitCondition = "";

        /// <summary>
        /// the alert given by the configuration tool
        /// </summary>
        string _alertConfig = "";

        /// <summary>
        /// the name of the caller window (af caller is a grid, it might the name
        /// of the tab which calls the configuration window)
        /// </summary>
        string _windowName = "";

        /// <summary>
        /// In fact a derivative of the alert. If it is true then it's a BUY oddsMaker
        /// request, if the flag is false then it's a SELL oddsMaker request.
        /// </summary>
        bool _long = true;

        /// <summary>
        /// The memory of the user selection - which columns are to be used in results
        /// </summary>
        OddsMakerColumnConfiguration _columnConfigType = GuiEnvironment.OddsMakerColumnConfigType;

        /// <summary>
        /// The memory of the results of the request
        /// </summary>
        OddsMakerResults _oddsMakerResults;
        
        /// <summary>
        /// List of available filters.
        /// </summary>
        List<CyleNia.ZenbeLio.Configuration.Filter> _filters = new List<CyleNia.ZenbeLio.Configuration.Filter>();

        /// <summary>
        /// The filter selected for the profit target.
        /// </summary>
        CyleNia.ZenbeLio.Configuration.Filter _targetFilter;

        /// <summary>
        /// Whether the profit target uses a filter value.
        /// </summary>
        bool _useTargetFilter;

        /// <summary>
        /// The filter selected for the stop loss.
        /// </summary>
        CyleNia.ZenbeLio.Configuration.Filter _stopFilter;

        /// <summary>
        /// Whether the stop loss uses a filter value.
        /// </summary>
        bool _useStopFilter;

        /// <summary>
        /// The object which holds the settings of this window.
        /// </summary>
        IHoldOddsMakerConfig _oddsMakerSettingsContainer;
        
        /// <summary>
        /// A safer way to deal with
        /// the connection to the server.
        /// </summary>
        CyleNia.ZenbeLio.Interfaces.IConnectionMaster _connectionMaster;

        /// <summary>
        /// The memory of a collection of the font of this window controls.
        /// </summary>
        FontManager _fontManager;
        /// <summary>
        /// Base size handed to the FontManager built in the constructor; selectTheFont works
        /// through that manager when it picks fonts for this window's controls.
        /// </summary>
        const float DEFAULT_FONT_SIZE = 9.75f;

        /// <summary>
        /// accessor to _oddsMakerConfig.
        /// </summary>
        public OddsMakerConfiguration.OddsMakerConfigMemento OddsMakerConfigMemento
        {
            get
            {
                // Returns the window's working clone, not the memento given to the constructor.
                // PerformBacktest builds a separate memento for the container and does not write
                // GUI values back into this field, so it changes only through restoreDefault or
                // setUserOddsSettings.
                return _oddsMakerConfig;
            }
        }

        /// <summary>
        /// Accessor to _oddsMakerSettingsContainer
        /// </summary>
        public IHoldOddsMakerConfig OddsMakerSettingsContainer
        {
            get
            {
                // The container receives a freshly built memento on every Simulate Buy or Simulate
                // Sell through SetOddsMakerSettings, before the request is created.
                return _oddsMakerSettingsContainer;
            }
        }

        /// <summary>
        /// To hold a handle to the sendmanager
        /// </summary>
        CyleNia.ZenbeLio.Interfaces.ISendManager _sendManager;

        /// <summary>
        /// Accessor to _alertConfig
        /// </summary>
        public string AlertConfig
        {
            get
            {
                // The alert string from the constructor. It becomes the request's EntryCondition
                // and is also passed to the server filter load in RequestFilters.
                return _alertConfig;
            }
        }

        /// <summary>
        /// The memento must not be null either, because it is cloned before any control exists. Its
        /// Long flag only decides which backtest button starts bold. windowName and the settings
        /// container are kept for PerformBacktest, and config is the alert whose backtest is being
        /// configured.
        /// </summary>
        public OddsMakerConfigWindow(string config, CyleNia.ZenbeLio.Interfaces.IConnectionMaster connectionMaster, string windowName, IHoldOddsMakerConfig oddsMakerSettingsContainer, OddsMakerConfiguration.OddsMakerConfigMemento oddsMakerConfig)
        {
            // The send manager is taken from the connection master here, so the master must not be
            // null.
            _connectionMaster = connectionMaster;
            _sendManager = connectionMaster.SendManager;
            _alertConfig = config;
            _oddsMakerSettingsContainer = oddsMakerSettingsContainer;
            _windowName = windowName;
            // The FontManager is created before InitializeComponent and holds a reference to this
            // form, but it is only used later, from selectTheFont.
            _fontManager = new FontManager(this, DEFAULT_FONT_SIZE);
            // The window works on the clone, so edits do not change the caller's memento until a
            // backtest passes new settings to the container.
            _oddsMakerConfig = (OddsMakerConfiguration.OddsMakerConfigMemento)oddsMakerConfig.Clone();
            this.Icon = GuiEnvironment.Icon;
            // _long feeds the bold Buy or Sell styling and the Long field that GetSettingsFromGui
            // copies. The direction actually sent comes from the button the user presses.
            _long = _oddsMakerConfig.Long;
            StartPosition = FormStartPosition.CenterParent;

            // Fields used by the event handlers are set before InitializeComponent, because the
            // designer code can raise events while it builds the controls.
            InitializeComponent();

            // When this global flag is set, the exit-strategy radio and its Configure button are
            // hidden. The None and trailing-stop options on the Advanced tab stay visible.
            if (GuiEnvironment.OPTIMA)
            {
                radioButtonExitStrategy.Visible = false;
                buttonExitStrategyConfigure.Visible = false;
            }

            MinimizeBox = false;

            // Fonts are applied right after the controls exist. ToggleBoldFont later derives each
            // bold or regular font from whatever font a control has at that moment.
            selectTheFont();

            // The ranges must be set before any slider value is assigned. Otherwise the clamping
            // in PopulateGuiFromSettings would use the designer defaults.
            SetSlidersMinMax();

            // This hooks the slider events and writes the first captions. From here on, any
            // assignment to the start or end slider runs the handler that keeps the start before
            // the end.
            InitializeTimeSliders();

            // The code-wired radio handlers are attached after the slider setup and before
            // PopulateGuiFromSettings. Setting Checked values there fires them, which applies the
            // enabling and bold fonts that match the loaded settings.
            InitializeRadioGroups();

            PopulateGuiFromSettings();

            UpdatePrevNextButtons();  // At first tab, "Prev" button should be disabled
            UpdateBacktestButtons();  // Highlight "Buy"

            // Filters are loaded last and arrive through a callback. Everything that touches
            // controls in that path goes through InvokeIfRequired.
            RequestFilters();
        }
        /// <summary>
        /// Reflect the required filters to the user
        /// by updating the GUI combo boxes.
        /// </summary>
        void RequestFilters()
        {
            // The load is asynchronous. This call returns at once, and OnConfigLoaded runs when
            // the FILTER configuration arrives. Until then both combo boxes are unbound, and the
            // summary shows raw filter codes instead of descriptions.
            new CyleNia.ZenbeLio.Configuration.ConfigurationWindowManager().LoadFromServer(_connectionMaster, CyleNia.ZenbeLio.Configuration.ConfigurationType.FILTER, OnConfigLoaded, _alertConfig, null, false);
        }

        /// <summary>
        /// Callback passed to LoadFromServer. PopulateFilters marshals its control work through
        /// InvokeIfRequired, so this method itself touches no controls.
        /// </summary>
        private void OnConfigLoaded(CyleNia.ZenbeLio.Configuration.ConfigurationWindowManager configManager)
        {
            _filters.Clear();
            List<CyleNia.ZenbeLio.Configuration.Filter> filters = new List<CyleNia.ZenbeLio.Configuration.Filter>();
            filters = configManager.FiltersInOrder.ToList();

            // Filters are sorted by display text for the combo boxes. The server order is not
            // kept.
            _filters = filters.OrderBy(o => o.LongDescription).ToList();

            // Because the list is sorted before binding, the default selection in PopulateFilters
            // is the filter whose LongDescription sorts first, for example Gap ahead of Price and
            // Volume.
            PopulateFilters();
        }

        /// <summary>
        /// Binds the sorted filters to both combo boxes and restores each saved filter code if the
        /// server list still contains it; otherwise it selects the first entry. It ends by
        /// re-applying the risk-management enabling and rebuilding the summary, which can now show
        /// filter descriptions.
        /// </summary>
        private void PopulateFilters()
        {
            MiscHelper.InvokeIfRequired(this, () =>
            {
                // Each combo box gets its own BindingSource. Sharing one would link their
                // selections.
                comboBoxTargetFilter.DataSource = new BindingSource(_filters, null);
                // DisplayMember shows the description, while ValueMember makes SelectedValue the
                // internal code. GetSettingsFromGui tests SelectedValue for null before it reads
                // the chosen filter.
                comboBoxTargetFilter.DisplayMember = "LongDescription";
                comboBoxTargetFilter.ValueMember = "InternalCode";

                comboBoxStopFilter.DataSource = new BindingSource(_filters, null);
                comboBoxStopFilter.DisplayMember = "LongDescription";
                comboBoxStopFilter.ValueMember = "InternalCode";

                // Restore user selection, if it exists
                if (_targetFilterCode != "" && _filters.Where(x => x.InternalCode == _targetFilterCode).Count() > 0)
                {
                    // A matching code is resolved to its Filter object so that the summary can
                    // show its LongDescription. If several filters share the code, the first one
                    // in description order is used.
                    CyleNia.ZenbeLio.Configuration.Filter filter = _filters.Where(x => x.InternalCode == _targetFilterCode).First();

                    _targetFilter = filter;
                    comboBoxTargetFilter.SelectedItem = filter;
                }
                else
                {
                    // With no saved code, or a code the server no longer lists, the first sorted
                    // filter is selected. _targetFilter is not set here; GetSettingsFromGui sets
                    // it later if the filter option is checked.
                    comboBoxTargetFilter.SelectedIndex = 0;
                }

                // The stop filter is restored by the same rule as the target filter, using the
                // code kept by PopulateGuiFromSettings.
                if (_stopFilterCode != "" && _filters.Where(x => x.InternalCode == _stopFilterCode).Count() > 0)
                {
                    CyleNia.ZenbeLio.Configuration.Filter filter = _filters.Where(x => x.InternalCode == _stopFilterCode).First();

                    _stopFilter = filter;
                    comboBoxStopFilter.SelectedItem = filter;
                }
                else
                {
                    comboBoxStopFilter.SelectedIndex = 0;
                }

                // Re-applies enabling so that the newly bound combo boxes follow the current check
                // boxes and radios.
                ReflectUserSelectionRiskManagement();

                // The summary is rebuilt here, so filter-based exits now show descriptions rather
                // than the raw codes shown before the list arrived.
                UpdateSummaryTab();
            });
        }
        
        /// <summary>
        /// Make the correct bold selection (Buy or Sell) for the
        /// OddsMaker backtests
        /// </summary>
        private void UpdateBacktestButtons() 
        {
            // Each call builds a new font for the button. Exactly one of the two buttons ends up
            // bold.
            ToggleBoldFont(buttonBuy, _long);
            ToggleBoldFont(buttonSell, !_long);
        }

        /// <summary>
        /// make the window appearance identical to the
        /// configuration saved in the _oddsMakerConfig.
        /// </summary>
        void PopulateGuiFromSettings() 
        {
            // Start slider values are minutes after market open. A stored start at or past the
            // slider maximum is pulled back to Maximum - 1, so entry always begins at least one
            // minute before close.
            if (_oddsMakerConfig.EntryHoursStart * 60 + _oddsMakerConfig.EntryMinutesStart < trackBarStartTime.Minimum)
            {
                // Only a negative stored total, such as 0 hours and -5 minutes, lands here. Entry
                // then starts at the open.
                trackBarStartTime.Value = trackBarStartTime.Minimum;
            }
            else if (_oddsMakerConfig.EntryHoursStart * 60 + _oddsMakerConfig.EntryMinutesStart
                >= trackBarStartTime.Maximum)
            {
                // Example: with a 390-minute session, a stored start of 6 h 30 min (390) or later
                // becomes 389, one minute before close.
                trackBarStartTime.Value = trackBarStartTime.Maximum - 1;
            }
            else
            {
                // Hours and minutes are combined, so a stored 1 hour 15 minutes gives 75, which is
                // 10:45 after a 9:30 open. When the value changes, trackBarStartTime_ValueChanged
                // compares it with the end slider's current position.
                trackBarStartTime.Value = _oddsMakerConfig.EntryHoursStart * 60 + _oddsMakerConfig.EntryMinutesStart;
            }
            // The memento stores the end as minutes before close, as a positive number. The end
            // slider counts minutes relative to close as zero or negative. With a 9:30 open and a
            // 16:00 close, a stored 30 becomes -30 and shows as 15:30. A stored value of zero or
            // less is kept as it is.
            int trackBarEndValue = _oddsMakerConfig.EntryHoursEnd * 60 + _oddsMakerConfig.EntryMinutesEnd;
            if (trackBarEndValue > 0)
            {
                trackBarEndValue =  - trackBarEndValue;
            }
            // These two times repeat the start-before-end test of the ValueChanged handlers. They
            // use the converted end before it is assigned, so the end can be corrected in a single
            // assignment.
            DateTime openPlusStart = GuiEnvironment.GetMarketOpenLocalTime().AddMinutes(trackBarStartTime.Value);
            DateTime closePlusEnd = GuiEnvironment.GetMarketCloseLocalTime().AddMinutes(trackBarEndValue);
            // If the stored end is earlier than the session allows, or not after the chosen start,
            // the end is placed one minute after the start so that start < end holds.
            if (trackBarEndValue < trackBarEndTime.Minimum||openPlusStart >= closePlusEnd)
            {
                // Example: open 9:30, close 16:00, start slider 60 gives 10:30. Then (10:30 -
                // 16:00) in minutes is -330, plus 1 is -329, which shows as 10:31.
                trackBarEndTime.Value = (int)(openPlusStart - GuiEnvironment.GetMarketCloseLocalTime()).TotalMinutes + 1 ;
            }
            else if (trackBarEndValue > trackBarEndTime.Maximum)
            {
                trackBarEndTime.Value = trackBarEndTime.Maximum;
            }
            else
            {
                // This assignment fires trackBarEndTime_ValueChanged when the value changes, and
                // the pair is checked once more there.
                trackBarEndTime.Value = trackBarEndValue;
            }
            // One slider serves both the future-open and future-close exits, so it is loaded from
            // whichever day count matches the saved choice.
            int selectedExitDays = _oddsMakerConfig.ExitTimeOpenDays;
            if (_oddsMakerConfig.UseExitTimeFutureClose)
            {
                selectedExitDays = _oddsMakerConfig.ExitTimeCloseDays;
            }
            // The upper bound is the server day limit set in SetSlidersMinMax. The lower bound is
            // the TrackBar default of 0, because neither the designer nor SetSlidersMinMax changes
            // it.
            if (selectedExitDays > trackBarDailyExitDays.Maximum)
            {
                trackBarDailyExitDays.Value = trackBarDailyExitDays.Maximum;
            }
            else if (selectedExitDays < trackBarDailyExitDays.Minimum)
            {
                trackBarDailyExitDays.Value = trackBarDailyExitDays.Minimum;
            }
            else
            {
                trackBarDailyExitDays.Value = selectedExitDays;
            }
            // Time-of-day exits are stored as positive minutes before close but shown on a slider
            // that runs from -session length to 0. Out-of-range values reset to 0, which means
            // exit at close.
            int timeStop = -_oddsMakerConfig.ExitTimeMinutesBefore;
            // Example: a stored 45 becomes -45, which lies inside -390..0 and shows 15:15. A
            // stored -10 becomes 10, above Maximum 0, and resets to the close.
            if (timeStop >= trackBarTimeStop.Minimum && timeStop <= trackBarTimeStop.Maximum)
            {
                trackBarTimeStop.Value = timeStop;
            }
            else
            {
                trackBarTimeStop.Value = 0;
            }
            
            // Clamping is needed because assigning a TrackBar value outside Minimum..Maximum
            // throws. The ranges come from SetSlidersMinMax, which must run first.
            if (_oddsMakerConfig.ExitTimeMinutesAfter < trackBarTimeAfterEntry.Minimum) 
            {
                // The lower bound is 1, so a stored 0 becomes a one-minute exit after entry.
                trackBarTimeAfterEntry.Value = trackBarTimeAfterEntry.Minimum;
            }
            else if (_oddsMakerConfig.ExitTimeMinutesAfter > trackBarTimeAfterEntry.Maximum)
            {
                trackBarTimeAfterEntry.Value = trackBarTimeAfterEntry.Maximum;
            }
            else
            {
                trackBarTimeAfterEntry.Value = _oddsMakerConfig.ExitTimeMinutesAfter;
            }
            // Test days are clamped to 1 through the server limit, so a stored 0 becomes 1 and a
            // value above the limit becomes the limit.
            if (_oddsMakerConfig.DaysOfTest > trackBarTestDays.Maximum)
            {
                trackBarTestDays.Value = trackBarTestDays.Maximum;
            }
            else if (_oddsMakerConfig.DaysOfTest < trackBarTestDays.Minimum)
            {
                trackBarTestDays.Value = trackBarTestDays.Minimum;
            }
            else
            {
                trackBarTestDays.Value = _oddsMakerConfig.DaysOfTest;
            }
            textBoxTrailingStopPercent.Text = "";
            // A null value leaves the box empty, and GetSettingsFromGui then leaves the field null
            // again, so an unset value survives a round trip through the window.
            if (_oddsMakerConfig.ExitCondPercent != null)
            {
                // ToString uses the current culture, which is the same culture Double.TryParse
                // reads with in GetSettingsFromGui and GetRequestFromGui.
                textBoxTrailingStopPercent.Text = _oddsMakerConfig.ExitCondPercent.Value.ToString();
            }
            textBoxTrailingStopBars.Text = "";
            if (_oddsMakerConfig.ExitCondBars != null
                )
            {
                textBoxTrailingStopBars.Text = _oddsMakerConfig.ExitCondBars.Value.ToString();
            }
            textBoxTarget.Text = "";
            if (_oddsMakerConfig.ProfitTarget != null)
            {
                textBoxTarget.Text = _oddsMakerConfig.ProfitTarget.Value.ToString();

            }
            // Only the filter code is kept here. The matching Filter object is resolved in
            // PopulateFilters once the server list arrives.
            _targetFilterCode = _oddsMakerConfig.TargetFilter;
            // Setting this fires radioButtonTargetFilter_CheckedChanged, which clears the constant
            // radio when the value is true. When it is false, ReflectUserSelectionRiskManagement
            // later checks the constant radio, so one of the pair is always selected.
            radioButtonTargetFilter.Checked = _oddsMakerConfig.UseTargetFilter;
            textBoxStopLoss.Text = "";
            if (_oddsMakerConfig.StopLoss != null)
            {
                textBoxStopLoss.Text = _oddsMakerConfig.StopLoss.Value.ToString();
            }
            _stopFilterCode = _oddsMakerConfig.StopFilter;
            radioButtonStopLossFilter.Checked = _oddsMakerConfig.UseStopFilter;
            // Dollars and Percent sit in one container, so WinForms keeps them exclusive. If both
            // stored flags are false, neither is checked and the unit labels show %.
            radioButtonDollars.Checked = _oddsMakerConfig.UseDollars;
            // Each assignment below fires that radio's handler, which clears its peers when the
            // value becomes true. A later true therefore clears an earlier one, so if several
            // saved flags in one group are true, the last one set here wins.
            radioButtonNone.Checked = _oddsMakerConfig.UseNoAdvancedExit;
            radioButtonMinutesAfterEntry.Checked = _oddsMakerConfig.UseExitTimeMinutesAfter;
            radioButtonTimeOfDay.Checked = _oddsMakerConfig.UseExitAtTimeOfDay;
            rdoExitTimeFutureClose.Checked = _oddsMakerConfig.UseExitTimeFutureClose;
            rdoExitTimeFutureOpen.Checked = _oddsMakerConfig.UseExitTimeFutureOpen;
            radioButtonPercent.Checked = _oddsMakerConfig.UsePercent;
            radioButtonTrailingStopBars.Checked = _oddsMakerConfig.UseExitCondBars;
            radioButtonTrailingStopPercent.Checked = _oddsMakerConfig.UseExitCondPercent;
            // The exit-strategy option is enabled only when the saved settings already use another
            // alert. Otherwise it stays disabled until the Configure button produces an exit
            // condition.
            radioButtonExitStrategy.Checked = _oddsMakerConfig.UseExitCondAnotherAlert;
            radioButtonExitStrategy.Enabled = _oddsMakerConfig.UseExitCondAnotherAlert;
            // If the saved settings select no timed exit, minutes after entry is used as the
            // default so that one timed exit is always chosen.
            if (!radioButtonTimeOfDay.Checked
                && !rdoExitTimeFutureOpen.Checked
                && !rdoExitTimeFutureClose.Checked
                && !radioButtonMinutesAfterEntry.Checked    
                )
            {
                radioButtonMinutesAfterEntry.Checked = true;
            }
            // These check boxes have designer-wired handlers that call
            // ReflectUserSelectionRiskManagement, so the target and stop inputs are enabled to
            // match.
            checkBoxProfitTarget.Checked = _oddsMakerConfig.UseProfitTarget;
            checkBoxStopLoss.Checked = _oddsMakerConfig.UseStopLoss;
            // Wiggle has no handler. Its Enabled state is set only in
            // ReflectUserSelectionRiskManagement.
            checkBoxWiggle.Checked = _oddsMakerConfig.UseWiggle;

            // The exit alert configuration is carried over unchanged unless the user reconfigures
            // it.
            _exitCondition = _oddsMakerConfig.ExitCondition;

            // Labels are refreshed explicitly because Scroll handlers do not fire for programmatic
            // value changes.
            SetEndTime();
            SetStartTime();
            SetDailyExitDays();
            SetTestDays();
            SetTimeAfterEntryExit();
            SetTimeStop();

            // The column radios are synced from _columnConfigType, which was read from the global
            // setting when the window was created, not from the memento.
            UpdateColumnConfigStatus();
        }

        // At a minimum, a user should be able to test his odds strategy with the same day(s) of data
        //  that they used to train their query.
        private void SetTestDays()
        {
            // Only the caption changes. The day count itself is read from the slider when the
            // memento and the request are built.
            MiscHelper.InvokeIfRequired(this, () =>
            {
                labelTestDays.Text = "Test Days: " + trackBarTestDays.Value;
            });
        }

        /// <summary>
        /// assign the min, max limits for all sliders.
        /// </summary>
        void SetSlidersMinMax()
        {
            // The day limit comes from the server's general info. The test-days and
            // daily-exit-days sliders share this maximum.
            var numDays = GuiEnvironment.GetGeneralInfo(_connectionMaster.SendManager).GetOddsMakerDays();
            // The daily-exit slider keeps its default Minimum of 0, so its range is 0 through
            // numDays, while the test-days slider runs from 1 through numDays.
            trackBarDailyExitDays.Maximum = trackBarTestDays.Maximum = numDays;
            trackBarTestDays.Minimum = 1;
            // Example: a server limit of 30 gives the caption "30 days", replacing the fixed
            // designer text.
            labelTestDaysMax.Text = "" + trackBarTestDays.Maximum + " days";
            
            // ====  MIN MAX AS DATETIMES  =================================
            DateTime openTime = GuiEnvironment.GetMarketOpenLocalTime();
            DateTime closeTime = GuiEnvironment.GetMarketCloseLocalTime();
            TimeSpan difference = closeTime - openTime;

            // ==== TIMESTAMPS ON SLIDER ENDPOINTS (2  START/END TIME SLIDERS)  ======
            // ==== TIME AFTER ENTRY SLIDER =======================
            int minTimeInMinutes = -(int)difference.TotalMinutes;
            // This equals -minTimeInMinutes. It is the session length in minutes, which is 390 for
            // a 9:30 to 16:00 session.
            int maxTimeInMinutes = (int)(closeTime - openTime).TotalMinutes;

            // end time:: no data in the future
            trackBarEndTime.Maximum = 0; // end
            // The end slider is negative minutes from close: 0 is the close and -session length is
            // the open.
            trackBarEndTime.Minimum = minTimeInMinutes; // number of minutes between open and close

            // start time:: no data in the past
            trackBarStartTime.Minimum = 0; // start
            // The start slider is positive minutes from open, from 0 up to the session length.
            trackBarStartTime.Maximum = minTimeInMinutes * -1;

            // 2 "EXIT AT PRESET TIME OF DAY" SLIDERS
            trackBarTimeStop.Maximum = 0; // exit this many minutes before the time (market close) 
            // The time-stop slider uses the same negative-from-close scale as the end slider. A
            // value of -30 means 30 minutes before close.
            trackBarTimeStop.Minimum = minTimeInMinutes; // number of minutes between open and close

            // "MINUTES AFTER ENTRY" SLIDER
            trackBarTimeAfterEntry.Minimum = 1;
            // The upper limit allows an exit up to one full session after entry. The label is
            // rewritten because the designer text is fixed.
            trackBarTimeAfterEntry.Maximum = maxTimeInMinutes;
            labelTimeAfterEntryMax.Text = "" + maxTimeInMinutes + " min";
            
        }
        
        /// <summary>
        /// initialize all four radio groups.
        /// </summary>
        void InitializeRadioGroups() 
        {
            // These radio buttons sit in different layout containers, so WinForms does not make
            // them mutually exclusive automatically. Each handler clears the others itself.
            radioButtonMinutesAfterEntry.CheckedChanged += radioButtonMinutesAfterEntry_CheckedChanged;
            radioButtonTimeOfDay.CheckedChanged += radioButtonTimeOfDay_CheckedChanged;
            rdoExitTimeFutureClose.CheckedChanged += rdoExitTimeFutureClose_CheckedChanged;
            rdoExitTimeFutureOpen.CheckedChanged += rdoExitTimeFutureOpen_CheckedChanged;
            radioButtonStopLossConstant.CheckedChanged += radioButtonStopLossConstant_CheckedChanged;
            radioButtonStopLossFilter.CheckedChanged += radioButtonStopLossFilter_CheckedChanged;
            radioButtonNone.CheckedChanged += radioButtonNone_CheckedChanged;
            radioButtonTrailingStopBars.CheckedChanged += radioButtonTrailingStopBars_CheckedChanged;
            radioButtonTrailingStopPercent.CheckedChanged += radioButtonTrailingStopPercent_CheckedChanged;
            // The stop-loss radios are wired here in code. The target, dollars/percent and column
            // radios are wired in the designer instead.
            radioButtonExitStrategy.CheckedChanged += radioButtonExitStrategy_CheckedChanged;
        }
        /// <summary>
        /// to implement softly multiple choice behavior for radio buttons calls, reflects
        /// changes.
        /// </summary>
        void radioButtonExitStrategy_CheckedChanged(object sender, EventArgs e)
        {
            // Peers are cleared only on the checked transition. When a peer unchecks this button,
            // only the Reflect call runs. A cleared peer fires its own handler, but its Checked is
            // then false, so the clearing does not cascade further.
            if (radioButtonExitStrategy.Checked)
            {
                radioButtonNone.Checked = false;
                radioButtonTrailingStopBars.Checked = false;
                radioButtonTrailingStopPercent.Checked = false;
            }
            // Reflect runs on both transitions, so one click runs it once here and once more for
            // each peer that was actually checked before.
            ReflectUserSelectionAdvancedTab();
        }
        /// <summary>
        /// to implement softly multiple choice behavior for radio buttons calls, reflects
        /// changes.
        /// </summary>
        void radioButtonTrailingStopPercent_CheckedChanged(object sender, EventArgs e)
        {
            // Same pattern as the exit-strategy handler. The percent text box itself is enabled by
            // ReflectUserSelectionAdvancedTab.
            if (radioButtonTrailingStopPercent.Checked)
            {
                radioButtonNone.Checked = false;
                radioButtonTrailingStopBars.Checked = false;
                radioButtonExitStrategy.Checked = false;
            }
            ReflectUserSelectionAdvancedTab();
        }
        /// <summary>
        /// to implement softly multiple choice behavior for radio buttons calls, reflects
        /// changes.
        /// </summary>
        void radioButtonTrailingStopBars_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonTrailingStopBars.Checked)
            {
                radioButtonNone.Checked = false;
                radioButtonTrailingStopPercent.Checked = false;
                radioButtonExitStrategy.Checked = false;
            }
            ReflectUserSelectionAdvancedTab();
        }
        /// <summary>
        /// to implement softly multiple choice behavior for radio buttons calls, reflects
        /// changes.
        /// </summary>
        void radioButtonNone_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonNone.Checked)
            {
                radioButtonTrailingStopBars.Checked = false;
                radioButtonTrailingStopPercent.Checked = false;
                radioButtonExitStrategy.Checked = false;
            }
            ReflectUserSelectionAdvancedTab();
        }
        /// <summary>
        /// to implement softly multiple choice behavior for radio buttons calls, reflects
        /// changes.
        /// </summary>
        void radioButtonStopLossFilter_CheckedChanged(object sender, EventArgs e)
        {
            // The stop pair sits in two FlowLayoutPanels, so this code is what keeps the two
            // radios exclusive.
            if (radioButtonStopLossFilter.Checked)
            {
                radioButtonStopLossConstant.Checked = false;
            }
            ReflectUserSelectionRiskManagement();
        }
        /// <summary>
        /// to implement softly multiple choice behavior for radio buttons calls, reflects
        /// changes.
        /// </summary>
        void radioButtonStopLossConstant_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonStopLossConstant.Checked)
            {
                radioButtonStopLossFilter.Checked = false;
            }
            ReflectUserSelectionRiskManagement();
        }

        /// <summary>
        /// to implement softly multiple choice behavior for radio buttons calls, reflects
        /// changes and sets exit target.
        /// </summary>
        void rdoExitTimeFutureOpen_CheckedChanged(object sender, EventArgs e)
        {
            if (rdoExitTimeFutureOpen.Checked) 
            {
                rdoExitTimeFutureClose.Checked = false;
                radioButtonMinutesAfterEntry.Checked = false;
                radioButtonTimeOfDay.Checked = false;
            }
            // The day caption depends on which future option is checked, so it is refreshed after
            // the peers are cleared. When neither future option is checked, SetDailyExitDays
            // leaves both captions unchanged.
            SetDailyExitDays();
            ReflectUserSelectionTimedExits();
        }

        /// <summary>
        /// to implement softly multiple choice behavior for radio buttons calls, reflects
        /// changes and sets exit target.
        /// </summary>
        void rdoExitTimeFutureClose_CheckedChanged(object sender, EventArgs e)
        {
            if (rdoExitTimeFutureClose.Checked)
            {
                rdoExitTimeFutureOpen.Checked = false;
                radioButtonMinutesAfterEntry.Checked = false;
                radioButtonTimeOfDay.Checked = false;
            }
            SetDailyExitDays();
            ReflectUserSelectionTimedExits();
        }
        
        /// <summary>
        /// to implement softly multiple choice behavior for radio buttons calls, reflects
        /// changes.
        /// </summary>
        void radioButtonTimeOfDay_CheckedChanged(object sender, EventArgs e)
        {
            // No caption refresh is needed here, because SetTimeStop already wrote the radio's
            // caption from the slider.
            if (radioButtonTimeOfDay.Checked)
            {
                rdoExitTimeFutureOpen.Checked = false;
                radioButtonMinutesAfterEntry.Checked = false;
                rdoExitTimeFutureClose.Checked = false;
            }
            ReflectUserSelectionTimedExits();
        }
        /// <summary>
        /// to implement softly multiple choice behavior for radio buttons calls, reflects
        /// changes.
        /// </summary>
        void radioButtonMinutesAfterEntry_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonMinutesAfterEntry.Checked)
            {
                rdoExitTimeFutureOpen.Checked = false;
                radioButtonTimeOfDay.Checked = false;
                rdoExitTimeFutureClose.Checked = false;
            }
            ReflectUserSelectionTimedExits();
        }
        /// <summary>
        /// initialize all time sliders, reset their values, assign relevant
        /// event handlers.
        /// </summary>
        void InitializeTimeSliders()
        {
            // Value changes made in code also raise ValueChanged, so the start/end ordering check
            // runs even while settings are being loaded.
            trackBarStartTime.ValueChanged += trackBarStartTime_ValueChanged;
            trackBarEndTime.ValueChanged += trackBarEndTime_ValueChanged;
            // The other sliders use Scroll, which fires only for user interaction. Code that sets
            // their values must refresh the labels itself.
            trackBarTimeStop.Scroll += trackBarTimeStop_Scroll;
            trackBarTestDays.Scroll += trackBarTestDays_Scroll;
            trackBarDailyExitDays.Scroll += trackBarDailyExitDays_Scroll;
            trackBarTimeAfterEntry.Scroll += trackBarTimeAfterEntry_Scroll;
            
            // Label text is set now using the default slider values. PopulateGuiFromSettings
            // refreshes it again after loading the saved values.
            SetStartTime();
            SetEndTime();
            SetTimeStop();
            SetTestDays();
            SetDailyExitDays();
            SetTimeAfterEntryExit();

            // The start and end sliders both span the whole session, so their range labels share
            // the same open and close times as short local time strings.
            labelEndTimeMax.Text = GuiEnvironment.GetMarketCloseLocalTime().ToShortTimeString();
            labelStartTimeMax.Text = GuiEnvironment.GetMarketCloseLocalTime().ToShortTimeString();
            labelEndTimeMin.Text = GuiEnvironment.GetMarketOpenLocalTime().ToShortTimeString();
            labelStartTimeMin.Text = GuiEnvironment.GetMarketOpenLocalTime().ToShortTimeString();

            labelTimeStopMax.Text = GuiEnvironment.GetMarketCloseLocalTime().ToShortTimeString();
            labelTimeStopMin.Text = GuiEnvironment.GetMarketOpenLocalTime().ToShortTimeString();

            // Applies enabling and bold styling for whichever timed exit the designer left
            // checked. PopulateGuiFromSettings changes the radios later, and their handlers call
            // this again.
            ReflectUserSelectionTimedExits();
        }

        /// <summary>
        /// sets the slider value of the test. calls SetTestDays()
        /// </summary>
        void trackBarTestDays_Scroll(object sender, EventArgs e) 
        {
            SetTestDays();
        }
        
        /// <summary>
        /// The user selection of the behavior with respect to "timed exits"
        /// is reflected in the GUI  by this procedure.
        /// </summary>
        void ReflectUserSelectionTimedExits() 
        {
            // Every mode clears the other three buttons and their bold style, and enables only the
            // slider that belongs to it. Only one timed exit can be active at a time.
            MiscHelper.InvokeIfRequired(this, () =>
            {
                // If none of the four radios is checked, nothing changes. PopulateGuiFromSettings
                // avoids that case by defaulting to minutes after entry.
                if (radioButtonMinutesAfterEntry.Checked)
                {
                    ToggleBoldFont(radioButtonMinutesAfterEntry, true);
                    trackBarTimeAfterEntry.Enabled = true;
                    // These assignments fire a peer's handler only when its value actually
                    // changes, and that handler re-enters this method. After the first pass every
                    // peer is already false, so the re-entry stops.
                    radioButtonTimeOfDay.Checked = false;
                    ToggleBoldFont(radioButtonTimeOfDay, false);
                    rdoExitTimeFutureClose.Checked = false;
                    ToggleBoldFont(rdoExitTimeFutureClose, false);
                    rdoExitTimeFutureOpen.Checked = false;
                    ToggleBoldFont(rdoExitTimeFutureOpen, false);
                    trackBarDailyExitDays.Enabled = false;
                    trackBarTimeStop.Enabled = false;
                }
                else if (radioButtonTimeOfDay.Checked)
                {
                    ToggleBoldFont(radioButtonTimeOfDay, true);
                    trackBarTimeStop.Enabled = true;
                    trackBarTimeAfterEntry.Enabled = false;
                    radioButtonMinutesAfterEntry.Checked = false;
                    ToggleBoldFont(radioButtonMinutesAfterEntry, false);
                    rdoExitTimeFutureClose.Checked = false;
                    ToggleBoldFont(rdoExitTimeFutureClose, false);
                    rdoExitTimeFutureOpen.Checked = false;
                    ToggleBoldFont(rdoExitTimeFutureOpen, false);
                    trackBarDailyExitDays.Enabled = false;
                }
                else if (rdoExitTimeFutureClose.Checked)
                {
                    ToggleBoldFont(rdoExitTimeFutureClose, true);
                    trackBarDailyExitDays.Enabled = true;
                    radioButtonMinutesAfterEntry.Checked = false;
                    ToggleBoldFont(radioButtonMinutesAfterEntry, false);
                    radioButtonTimeOfDay.Checked = false;
                    ToggleBoldFont(radioButtonTimeOfDay, false);
                    rdoExitTimeFutureOpen.Checked = false;
                    ToggleBoldFont(rdoExitTimeFutureOpen, false);
                    trackBarTimeAfterEntry.Enabled = false;
                    trackBarTimeStop.Enabled = false;
                }
                else if (rdoExitTimeFutureOpen.Checked)
                {
                    ToggleBoldFont(rdoExitTimeFutureOpen, true);
                    trackBarDailyExitDays.Enabled = true;
                    radioButtonMinutesAfterEntry.Checked = false;
                    ToggleBoldFont(radioButtonMinutesAfterEntry, false);
                    radioButtonTimeOfDay.Checked = false;
                    ToggleBoldFont(radioButtonTimeOfDay, false);
                    rdoExitTimeFutureClose.Checked = false;
                    ToggleBoldFont(rdoExitTimeFutureClose, false);
                    trackBarTimeAfterEntry.Enabled = false;
                    trackBarTimeStop.Enabled = false;
                }
            });
        }
        /// <summary>
        /// The user selection of the behavior with respect to "advanced exits"
        /// is reflected in the GUI  by this procedure.
        /// </summary>
        void ReflectUserSelectionAdvancedTab()
        {
            // Trailing-stop text boxes are enabled only for their own option. "None" and "exit
            // strategy" disable both.
            MiscHelper.InvokeIfRequired(this, () =>
            {
                // When none of the four options is checked, both trailing-stop text boxes keep
                // their previous Enabled state.
                if (radioButtonNone.Checked)
                {
                    radioButtonTrailingStopBars.Checked = false;
                    radioButtonTrailingStopPercent.Checked = false;
                    radioButtonExitStrategy.Checked = false;
                    textBoxTrailingStopBars.Enabled = false;
                    textBoxTrailingStopPercent.Enabled = false;
                }
                else if (radioButtonTrailingStopBars.Checked)
                {
                    radioButtonNone.Checked = false;
                    radioButtonTrailingStopPercent.Checked = false;
                    radioButtonExitStrategy.Checked = false;
                    textBoxTrailingStopBars.Enabled = true;
                    textBoxTrailingStopPercent.Enabled = false;
                }
                else if (radioButtonTrailingStopPercent.Checked)
                {
                    radioButtonNone.Checked = false;
                    radioButtonTrailingStopBars.Checked = false;
                    radioButtonExitStrategy.Checked = false;
                    textBoxTrailingStopBars.Enabled = false;
                    textBoxTrailingStopPercent.Enabled = true;
                }
                else if (radioButtonExitStrategy.Checked)
                {
                    radioButtonNone.Checked = false;
                    radioButtonTrailingStopPercent.Checked = false;
                    radioButtonTrailingStopBars.Checked = false;
                    textBoxTrailingStopBars.Enabled = false;
                    textBoxTrailingStopPercent.Enabled = false;
                }

                // The two column options are in different containers, so they are kept exclusive
                // here as well.
                if (radioButtonColumnsFromStrategy.Checked)
                {
                    radioButtonUseAllColumns.Checked = false;
                }
                else if (radioButtonUseAllColumns.Checked)
                {
                    radioButtonColumnsFromStrategy.Checked = false;
                }
            });
        }

        /// <summary>
        /// bold a font of a given control.
        /// </summary>
        void ToggleBoldFont(Control control, bool bold)
        {
            // A new Font is created on each call, derived from the control's current font with
            // only the style changed.
            MiscHelper.InvokeIfRequired(this, () =>
            {
                if (bold)
                {
                    // The Font(Font, FontStyle) constructor keeps the family and size of the
                    // current font, so a font chosen by selectTheFont survives toggling.
                    control.Font = new System.Drawing.Font(control.Font, System.Drawing.FontStyle.Bold);
                }
                else
                {
                    control.Font = new System.Drawing.Font(control.Font, System.Drawing.FontStyle.Regular);
                }
            });
        }
        /// <summary>
        /// sets the slider value of the time.
        /// </summary>
        void trackBarTimeAfterEntry_Scroll(object sender, EventArgs e)
        {
            SetTimeAfterEntryExit();
        }
        /// <summary>
        /// sets the slider value of the time.
        /// </summary>
        void SetTimeAfterEntryExit() 
        {
            MiscHelper.InvokeIfRequired(this, () =>
            {
                // Example: slider 30 makes the radio read "Minutes After Entry: 30". The value
                // sits in the radio's own caption, so it shows even while another timed exit is
                // selected.
                radioButtonMinutesAfterEntry.Text = "Minutes After Entry: " + trackBarTimeAfterEntry.Value;
            });
        }
        /// <summary>
        /// sets the slider value of the exit days.
        /// </summary>
        void trackBarDailyExitDays_Scroll(object sender, EventArgs e)
        {
            SetDailyExitDays();
        }
        /// <summary>
        /// sets the  value of the exit class. for "..Future..open", "..future.. close".
        /// </summary>
        void SetDailyExitDays() 
        {
            // The caption is updated only for the selected future exit. The other button returns
            // to its plain caption.
            MiscHelper.InvokeIfRequired(this, () =>
            {
                if (rdoExitTimeFutureClose.Checked)
                {
                    rdoExitTimeFutureOpen.Text = "At Market Open";
                    // A day value of 0 means tomorrow and 1 means the day after. Higher values n
                    // read as "Tomorrow + n days", so 3 shows "Tomorrow + 3 days".
                    if (trackBarDailyExitDays.Value == 0)
                    {
                        rdoExitTimeFutureClose.Text = "At Market Close: Tomorrow";

                    }
                    else if (trackBarDailyExitDays.Value == 1)
                    {
                        rdoExitTimeFutureClose.Text = "At Market Close: Day after Tomorrow";
                    }
                    else if (trackBarDailyExitDays.Value > 1)
                    {
                        rdoExitTimeFutureClose.Text = "At Market Close: Tomorrow + "
                        + trackBarDailyExitDays.Value + " days";
                    }
                }
                else if (rdoExitTimeFutureOpen.Checked) 
                {
                    rdoExitTimeFutureClose.Text = "At Market Close";
                    if (trackBarDailyExitDays.Value == 0)
                    {
                        rdoExitTimeFutureOpen.Text = "At Market Open: Tomorrow";

                    }
                    else if (trackBarDailyExitDays.Value == 1)
                    {
                        rdoExitTimeFutureOpen.Text = "At Market Open: Day after Tomorrow";
                    }
                    else if (trackBarDailyExitDays.Value > 1)
                    {
                        rdoExitTimeFutureOpen.Text = "At Market Open: Tomorrow + "
                        + trackBarDailyExitDays.Value + " days";
                    }
                }
            });
        }
        /// <summary>
        /// sets the  value of the time stop.
        /// </summary>
        void trackBarTimeStop_Scroll(object sender, EventArgs e)
        {
            SetTimeStop();
        }
        /// <summary>
        /// sets the slider value of the time stop.
        /// </summary>
        void SetTimeStop() 
        {
            MiscHelper.InvokeIfRequired(this, () =>
            {
                // The slider value is zero or negative, so adding it moves back from close. With a
                // 16:00 close, -45 shows 15:15.
                DateTime closeMinus = GuiEnvironment.GetMarketCloseLocalTime().AddMinutes(trackBarTimeStop.Value);
                radioButtonTimeOfDay.Text = "Time of Day: " + closeMinus.ToShortTimeString();
            });
        }
        /// <summary>
        /// update end time slider (and text) upon change in start time slider value.
        /// </summary>
        void trackBarStartTime_ValueChanged(object sender, EventArgs e)
        {
            // The end slider keeps its value. If the new start is not before the end, the start is
            // moved to one minute before the end. Setting Value raises this handler again, but the
            // second check then passes.
            DateTime openPlus = GuiEnvironment.GetMarketOpenLocalTime().AddMinutes(trackBarStartTime.Value);
            DateTime closeMinus = GuiEnvironment.GetMarketCloseLocalTime().AddMinutes(trackBarEndTime.Value);
            if (openPlus >= closeMinus)
            {
                // Example: end slider -30 with a 16:00 close gives 15:30. 15:30 - 9:30 = 360
                // minutes, minus 1 gives a start of 359, which is 15:29.
                trackBarStartTime.Value = (int)(closeMinus - GuiEnvironment.GetMarketOpenLocalTime()).TotalMinutes - 1;
            }
            // The caption is refreshed on every change, including the corrective second call after
            // the start was moved.
            SetStartTime();
        }
        /// <summary>
        /// update start time slider (and text) upon change in end time slider value (if needed
        /// to avoid start > end).
        /// </summary>
        void trackBarEndTime_ValueChanged(object sender, EventArgs e)
        {
            // The mirror rule applies here: the start keeps its value and the end is pushed to one
            // minute after it.
            DateTime openPlus = GuiEnvironment.GetMarketOpenLocalTime().AddMinutes(trackBarStartTime.Value);
            DateTime closeMinus = GuiEnvironment.GetMarketCloseLocalTime().AddMinutes(trackBarEndTime.Value);
            if (openPlus >= closeMinus)
            {
                // Example: start 90 (11:00 with a 9:30 open) and the end dragged to 10:00 gives
                // (11:00 - 16:00) = -300 minutes, plus 1 is -299, which shows as 11:01.
                trackBarEndTime.Value = (int)(openPlus - GuiEnvironment.GetMarketCloseLocalTime()).TotalMinutes + 1;
            }
            SetEndTime();
        }

        /// <summary>
        /// finds the right  time  out of the  start time trckbar value
        /// </summary>
        /// <returns> current start time (the time set in the trackbar) </returns>
        DateTime GetCurrentStartTime() 
        {
            // Example: slider 75 with a 9:30 open gives 10:45. The result carries whatever date
            // GetMarketOpenLocalTime returns; callers use only its time of day.
            return GuiEnvironment.GetMarketOpenLocalTime().AddMinutes(trackBarStartTime.Value);
        }

        /// <summary>
        /// Update slider text for "initiate trades between" values based on slider positions.
        /// </summary>
        void SetStartTime() 
        {
            MiscHelper.InvokeIfRequired(this, () =>
            {
                DateTime openPlus = GetCurrentStartTime();
                labelStartTimeValue.Text = "Start Time: " + openPlus.ToShortTimeString();
            });
        }
        
        /// <summary>
        /// finds the right end time out of the end time trackbar value
        /// </summary>
        /// <returns> current end time (the time set in the end trackbar) </returns>
        DateTime GetCurrentEndTime()
        {
            // A slider value of 0 returns the close itself; more negative values move earlier
            // toward the open.
            return GuiEnvironment.GetMarketCloseLocalTime().AddMinutes(trackBarEndTime.Value);
        }
        
        /// <summary>
        /// Update slider text for "initiate trades between" values based on slider positions.
        /// </summary>
        void SetEndTime() 
        {
            MiscHelper.InvokeIfRequired(this, () =>
            {
                DateTime closeMinus = GetCurrentEndTime();
                labelEndTimeValue.Text = "End Time: " + closeMinus.ToShortTimeString();
            });
        }
        /// <summary>
        /// responds to the event 'clicked the button buyTest'
        /// </summary>
        void buttonBuy_Click(object sender, EventArgs e)
        {
            // The use case is recorded through the send manager before anything else runs, so it
            // is logged even if building the request throws.
            GuiEnvironment.RecordUseCase("OddsMakerConfig.Button.SimulateBuy", this._sendManager);
            // DialogResult is set before the backtest starts. If the window is shown modally,
            // setting it closes the window after this handler returns.
            DialogResult = System.Windows.Forms.DialogResult.OK;
            // true requests a buy (long) test.
            PerformBacktest(true);
        }
        /// <summary>
        /// responds to the event 'clicked the button sellTest', calls PerformBacktest
        /// accordingly
        /// </summary>
        void buttonSell_Click(object sender, EventArgs e)
        {
            // Same steps as buttonBuy_Click under a different use-case name, followed by a sell
            // (short) test.
            GuiEnvironment.RecordUseCase("OddsMakerConfig.Button.SimulateSell", this._sendManager);
            DialogResult = System.Windows.Forms.DialogResult.OK;
            PerformBacktest(false);
        }
        /// <summary>
        /// builds a request from GUI (GetSettingsFromGui, GetRequestFromGui) sets the oddsMaker configuration
        /// settings to update, and performs the backtest.
        /// </summary>
        /// <param name="isLong"></param>
        void PerformBacktest(Boolean isLong) 
        {   
            // The settings are read from the GUI and handed to the container before the request is
            // built. The saved settings therefore match the run even if the request fails later.
            OddsMakerConfiguration.OddsMakerConfigMemento GuiOddsMakerConfiguration = GetSettingsFromGui();
            // Long comes from the pressed button and overrides the _long value that
            // GetSettingsFromGui copied in.
            GuiOddsMakerConfiguration.Long = isLong;
            
            _oddsMakerSettingsContainer.SetOddsMakerSettings(GuiOddsMakerConfiguration);                
            // The request is built by reading the controls again rather than by converting the
            // memento just created.
            OddsMakerRequest request = GetRequestFromGui();
            // The request direction comes from the pressed button, not from the _long field.
            request.SuccessDirectionUp = isLong;
            // The view switches to the summary tab, which also refreshes the summary through
            // SelectedIndexChanged.
            tabControlMain.SelectedTab = tabPageSummary;

            // A results object is created for every run. Only the latest one is kept in the field.
            _oddsMakerResults = new OddsMakerResults(request, _connectionMaster, this,
                _windowName, GuiOddsMakerConfiguration);
        }

        /// <summary>
        /// finds the font to use on the ctrls of the window from GuiEnvironment.
        /// </summary>
        public void selectTheFont() 
        {
            // Public, and delegates to the FontManager created in the constructor.
            _fontManager.selectTheFont();
        }
        
        /// <summary>
        /// sets the _oddsMakerConfig
        /// </summary>
        public void restoreDefault(OddsMakerConfiguration.OddsMakerConfigMemento  oddsMakerSettings)
        {
            // This replaces the stored memento only. The controls are not refreshed here.
            _oddsMakerConfig = oddsMakerSettings;
        }
        /// <summary>
        /// sets the _oddsMakerConfig
        /// </summary>
        public void setUserOddsSettings(OddsMakerConfiguration.OddsMakerConfigMemento oddsMakerSettings)
        {
            // Stores the given memento as it is, without the cloning the constructor performs and
            // without refreshing any control.
            _oddsMakerConfig = oddsMakerSettings;
        }
        /// <summary>
        /// reads the configuration
        /// information from the window Gui and constructs a OddsMakerConfigMemento according to the user values.
        /// </summary>
        /// <returns>  the OddsMakerConfigMemento based on input from the GUI </returns>
        OddsMakerConfiguration.OddsMakerConfigMemento GetSettingsFromGui()
        {
            // This reads the controls and also updates the filter fields (_stopFilterCode,
            // _stopFilter, _useStopFilter and their target counterparts). Calling it for the
            // summary therefore changes that state too.
            OddsMakerConfiguration.OddsMakerConfigMemento GuiOddsMakerSettings = new OddsMakerConfiguration.OddsMakerConfigMemento();
            
            // long
            GuiOddsMakerSettings.Long = _long;
            // exits
            GuiOddsMakerSettings.ExitTimeCloseDays = trackBarDailyExitDays.Value;
            // One slider holds both day counts, so both fields get the same value whichever future
            // exit is chosen. UseExitTimeFutureClose decides which of them PopulateGuiFromSettings
            // reads back.
            GuiOddsMakerSettings.ExitTimeOpenDays = trackBarDailyExitDays.Value;
            // The slider is negative from close, so negating it stores positive minutes before
            // close. A slider value of -45 is stored as 45.
            GuiOddsMakerSettings.ExitTimeMinutesBefore = -trackBarTimeStop.Value;
            GuiOddsMakerSettings.ExitTimeMinutesAfter = trackBarTimeAfterEntry.Value;
            // entry time 
            GuiOddsMakerSettings.EntryHoursStart = 0;
            // Hours are zeroed and all minutes go into the minute field, so a start of 75 is
            // stored as 0 h 75 min. PopulateGuiFromSettings computes hours * 60 + minutes and gets
            // 75 back.
            GuiOddsMakerSettings.EntryMinutesStart = trackBarStartTime.Value;
            GuiOddsMakerSettings.EntryHoursEnd = 0;
            // The end is stored as positive minutes before close. A slider value of -30 is stored
            // as 30.
            GuiOddsMakerSettings.EntryMinutesEnd = -trackBarEndTime.Value;
            GuiOddsMakerSettings.DaysOfTest = trackBarTestDays.Value;
            // exit conditions
            Double percentTarget = 0;
            // Empty or unparsable text leaves the nullable field unset. PopulateGuiFromSettings
            // then shows an empty box.
            if ("" != textBoxTrailingStopPercent.Text && Double.TryParse(textBoxTrailingStopPercent.Text,
                out percentTarget))
            { 
                GuiOddsMakerSettings.ExitCondPercent = percentTarget;
            }
            Double barsTarget = 0;
            if ("" != textBoxTrailingStopBars.Text && Double.TryParse(textBoxTrailingStopBars.Text,
                out barsTarget))
            {
                GuiOddsMakerSettings.ExitCondBars = barsTarget;
            }
            // profit target settings
            Double target = 0;
            if ("" != textBoxTarget.Text && Double.TryParse(textBoxTarget.Text,
                out target))
            {
                GuiOddsMakerSettings.ProfitTarget = target;
            }
            // stop loss settings
            Double stopTarget = 0;
            if ("" != textBoxStopLoss.Text && Double.TryParse(textBoxStopLoss.Text,
                out stopTarget))
            {
                GuiOddsMakerSettings.StopLoss = stopTarget;
            }
            // The minimum move is fixed at 0.01 for both dollars and percent and cannot be changed
            // in this window.
            GuiOddsMakerSettings.ByAtLeastDollars = 0.01;
            GuiOddsMakerSettings.ByAtLeastPerCent = 0.01;

            GuiOddsMakerSettings.UseDollars = radioButtonDollars.Checked;
            GuiOddsMakerSettings.UsePercent = radioButtonPercent.Checked;
            GuiOddsMakerSettings.UseNoAdvancedExit = radioButtonNone.Checked;
            GuiOddsMakerSettings.UseExitTimeMinutesAfter = radioButtonMinutesAfterEntry.Checked;
            GuiOddsMakerSettings.UseExitAtTimeOfDay = radioButtonTimeOfDay.Checked;
            GuiOddsMakerSettings.UseExitTimeFutureClose = rdoExitTimeFutureClose.Checked;
            GuiOddsMakerSettings.UseExitTimeFutureOpen = rdoExitTimeFutureOpen.Checked;
            GuiOddsMakerSettings.UseExitCondPercent = radioButtonTrailingStopPercent.Checked;
            GuiOddsMakerSettings.UseExitCondBars = radioButtonTrailingStopBars.Checked;
            GuiOddsMakerSettings.UseExitCondAnotherAlert = radioButtonExitStrategy.Checked;
            GuiOddsMakerSettings.UseProfitTarget = checkBoxProfitTarget.Checked;
            GuiOddsMakerSettings.UseStopLoss = checkBoxStopLoss.Checked;
            GuiOddsMakerSettings.UseWiggle = checkBoxWiggle.Checked;
            GuiOddsMakerSettings.cboLocation = 0;
            // The alert exit string is stored even when the exit-strategy option is not selected,
            // so a configured alert exit is kept for a later session.
            GuiOddsMakerSettings.ExitCondition = _exitCondition;

            //Filters
            if (radioButtonStopLossFilter.Checked && comboBoxStopFilter.SelectedValue != null)
            {
                // SelectedValue is null while the combo box has no binding or no selection, for
                // example before the filter list arrives. The memento then records a
                // constant-based stop even though the filter radio is checked.
                _useStopFilter = true;

                CyleNia.ZenbeLio.Configuration.Filter filter = comboBoxStopFilter.SelectedItem as CyleNia.ZenbeLio.Configuration.Filter;

                if (filter != null)
                {
                    _stopFilterCode = filter.InternalCode;
                    _stopFilter = filter;
                    // StopFilter is written only when a filter is read here. If the filter radio
                    // is unchecked, the new memento does not receive the code, although
                    // _stopFilterCode still holds it.
                    GuiOddsMakerSettings.StopFilter = _stopFilterCode;
                }
               
            }
            else // Constant
            {
                _useStopFilter = false;
            }
            
            GuiOddsMakerSettings.UseStopFilter = this._useStopFilter;

            if (radioButtonTargetFilter.Checked && comboBoxTargetFilter.SelectedValue != null)
            {
                _useTargetFilter = true;

                CyleNia.ZenbeLio.Configuration.Filter filter = comboBoxTargetFilter.SelectedItem as CyleNia.ZenbeLio.Configuration.Filter;

                if (filter != null)
                {
                    _targetFilterCode = filter.InternalCode;
                    _targetFilter = filter;
                    // The target side follows the same rules as the stop side above.
                    GuiOddsMakerSettings.TargetFilter = _targetFilterCode;
                }
            }
            else // Constant
            {
                _useTargetFilter = false;
            }
            
            GuiOddsMakerSettings.UseTargetFilter = this._useTargetFilter;
            return GuiOddsMakerSettings;
        }

        /// <summary>
        /// reads the Gui Configuration information and constructs a
        /// OddsMakerRequest according to the user values.
        /// </summary>
        /// <returns>the OddsMakerRequest based on user current
        /// selection </returns>
        OddsMakerRequest GetRequestFromGui()
        {
            // Builds the server request from the controls, independently of the memento. Unlike
            // the memento, unparsable text here falls back to fixed defaults instead of being left
            // unset.
            OddsMakerRequest GuiRequest = new OddsMakerRequest();
            // entry condition
            GuiRequest.EntryCondition = _alertConfig;
            GuiRequest.DaysOfTest = trackBarTestDays.Value;
            // SkipDays is fixed at 0 from this window.
            GuiRequest.SkipDays = 0;
            // column configuration type - to be obtained from stratgy or from history
            GuiRequest.ColumnConfig = _columnConfigType;
            // entry time 
            GuiRequest.EntryTimeEnd = -trackBarEndTime.Value;
            // Both entry times are minutes: the start counts after the open, and EntryTimeEnd
            // holds the negated end slider, counting before the close. With a 9:30 to 16:00
            // session, 10:00 to 15:30 is sent as start 30 and end 30.
            GuiRequest.EntryTimeStart = trackBarStartTime.Value; 
            // locaction
            GuiRequest.Location = SelectedLocation.NORMAL;

            // profit target settings
            if (checkBoxProfitTarget.Checked)
            {
                // this overrides constant code. (should simply ignore)
                CyleNia.ZenbeLio.Configuration.Filter filter = comboBoxTargetFilter.SelectedItem as CyleNia.ZenbeLio.Configuration.Filter;
                // A selected filter takes priority only while its radio is checked. Otherwise the
                // constant text box is used.
                if (filter != null && radioButtonTargetFilter.Checked)
                {
                    // Only the internal filter code is sent. ProfitTarget is not set in this
                    // branch.
                    GuiRequest.TargetFilter = filter.InternalCode;
                    GuiRequest.UseTargetFilter = true;
                  
                }
                else // Constant
                {
                    Double target;
                    if (Double.TryParse(textBoxTarget.Text, out target))
                    {
                        GuiRequest.ProfitTarget = target;
                    }
                    else
                    {
                        // Text that cannot be parsed sends a target of 1 rather than leaving it
                        // unset.
                        GuiRequest.ProfitTarget = 1;
                    }
                }
            }
            else
            {
                // An unchecked profit target is sent as null.
                GuiRequest.ProfitTarget = null;
            }

            // stop loss settings
            if (checkBoxStopLoss.Checked)
            {
                // this overrides constant code. (should simply ignore)
                CyleNia.ZenbeLio.Configuration.Filter filter = comboBoxStopFilter.SelectedItem as CyleNia.ZenbeLio.Configuration.Filter;
                // The filter takes precedence only while its radio is checked and a Filter item is
                // selected, the same rule as for the target.
                if (filter != null && radioButtonStopLossFilter.Checked)
                {
                    GuiRequest.StopFilter = filter.InternalCode;
                    GuiRequest.UseStopFilter = true;
                  
                }
                else // Constant
                {
                    Double stopTarget;
                    if (Double.TryParse(textBoxStopLoss.Text, out stopTarget))
                    {
                        GuiRequest.StopLoss = stopTarget;
                    }
                    else
                    {
                        // A stop loss that cannot be parsed defaults to 1, the same as the target.
                        GuiRequest.StopLoss = 1;
                    }
                    
                }
            }
            else
            {
                GuiRequest.StopLoss = null;
            }

            // Wiggle is sent straight from the check box, including when the stop loss is off or
            // filter-based; in those cases the box is disabled but keeps its checked state.
            GuiRequest.StopLossWiggle = checkBoxWiggle.Checked;
            GuiRequest.SuccessMinMove = 0.01; // seems to have no meaningful effect, may or may not be correct
            /* "success min move (true= $0.01 false = $.5)" */
            GuiRequest.SuccessTypePercent = radioButtonPercent.Checked;
            // two-stage timeout type -- if we haven't hit the target, what do we do?
            if (radioButtonMinutesAfterEntry.Checked)
            {
                GuiRequest.TimeoutType = TimeoutType.MIN_AFTER_ENTRY;
                GuiRequest.TimeoutMinutes = trackBarTimeAfterEntry.Value;
            }
            else if (radioButtonTimeOfDay.Checked)
            {
                GuiRequest.TimeoutType = TimeoutType.AT_CLOSE_MINUS_MINUTES;
                // The request takes minutes before close as a positive number, so the slider value
                // is negated here.
                GuiRequest.BeforeCloseMinutes = -trackBarTimeStop.Value;
            }
            else
            {
                // Choose from one of the new day-based options
                if (rdoExitTimeFutureOpen.Checked)
                {
                    GuiRequest.TimeoutType = TimeoutType.DAYS_AFTER_OPEN;
                    // The same slider value is sent as AtOpenDays here or as AtCloseDays below. A
                    // value of 0 is what the radio caption calls "Tomorrow".
                    GuiRequest.AtOpenDays = trackBarDailyExitDays.Value;
                }
                else if (rdoExitTimeFutureClose.Checked)
                {
                    GuiRequest.TimeoutType = TimeoutType.DAYS_AFTER_CLOSE;
                    GuiRequest.AtCloseDays = trackBarDailyExitDays.Value;
                }
                else
                {
                    // With no timed exit checked, the request still uses minutes after entry with
                    // the current slider value, matching the default that PopulateGuiFromSettings
                    // applies.
                    GuiRequest.TimeoutType = TimeoutType.MIN_AFTER_ENTRY;
                    GuiRequest.TimeoutMinutes = trackBarTimeAfterEntry.Value;
                }
            }
            // settings according to the exit condition way and the type
            GuiRequest.XmlMode = true;
            // The alert exit string is attached whatever exit type is chosen. ExitConditionType,
            // set below, tells which exit applies.
            GuiRequest.ExitConditionAlert = _exitCondition;
            if (radioButtonTrailingStopPercent.Checked)
            {
                Double percentTarget;
                if (Double.TryParse(textBoxTrailingStopPercent.Text, out percentTarget))
                {
                    GuiRequest.ExitConditionTrailingStop = percentTarget;

                }
                else
                {
                    // Text that cannot be parsed defaults to 0.5. The bars option below uses the
                    // same default.
                    GuiRequest.ExitConditionTrailingStop = 0.5;
                }
                // Example: the text "2.5" sends 2.5 with the percent type, and the text "abc"
                // sends 0.5.
                GuiRequest.ExitConditionType = ExitConditionType.TRAILING_STOP_PERCENT;
            }
            else if (radioButtonTrailingStopBars.Checked)
            {
                Double numBars;
                if (Double.TryParse(textBoxTrailingStopBars.Text, out numBars))
                {
                    GuiRequest.ExitConditionTrailingStop = numBars;

                }
                else
                {
                    GuiRequest.ExitConditionTrailingStop = 0.5;
                }
                // The bar count travels in the same double field as the percent, so only the type
                // set here tells them apart.
                GuiRequest.ExitConditionType = ExitConditionType.TRAILING_STOP_BAR;

            }
            else if (radioButtonExitStrategy.Checked)
            {
                GuiRequest.ExitConditionAlert = _exitCondition;
                GuiRequest.ExitConditionType = ExitConditionType.ALARM;
            }
            else
            {
                // NONE is also the result when none of the four advanced radios is checked.
                GuiRequest.ExitConditionType = ExitConditionType.NONE;
            }

            // A CSV file is requested on every run started from this window.
            GuiRequest.RequestCsvFile = true;
            return GuiRequest;
        }
        /// <summary>
        /// synchronize the Gui with the user current selection 
        /// (in _oddsMakerConfig) regarding profit target and stop loss.
        /// </summary>
        void ReflectUserSelectionRiskManagement()
        {
            MiscHelper.InvokeIfRequired(this, () =>
            {
                // The unit label covers both amounts. Percent is shown whenever dollars is not
                // checked.
                if (radioButtonDollars.Checked)
                {
                    labelTargetConstantLabel.Text = "$";

                    labelStopLossConstantLabel.Text = "$";
                }
                else
                {
                    labelTargetConstantLabel.Text = "%";
                    labelStopLossConstantLabel.Text = "%";
                }

                // The check box gates the whole target group. With it off, every input, the radios
                // included, is disabled, but the entered values are kept.
                if (checkBoxProfitTarget.Checked)
                {
                    radioButtonTargetConstant.Enabled = true;
                    radioButtonTargetFilter.Enabled = true;

                    // Each input is enabled only when its own radio is checked.
                    comboBoxTargetFilter.Enabled = radioButtonTargetFilter.Checked;
                    textBoxTarget.Enabled = radioButtonTargetConstant.Checked;
                    labelTargetConstantLabel.Enabled = radioButtonTargetConstant.Checked;

                }
                else
                {
                    radioButtonTargetConstant.Enabled = false;
                    radioButtonTargetFilter.Enabled = false;

                    comboBoxTargetFilter.Enabled = false;
                    textBoxTarget.Enabled = false;
                    labelTargetConstantLabel.Enabled = false;
                }

                // The stop loss follows the same pattern as the target, with the wiggle box added
                // to the constant row.
                if (checkBoxStopLoss.Checked)
                {
                    radioButtonStopLossConstant.Enabled = true;
                    radioButtonStopLossFilter.Enabled = true;

                    comboBoxStopFilter.Enabled = radioButtonStopLossFilter.Checked;
                    textBoxStopLoss.Enabled = radioButtonStopLossConstant.Checked;
                    // Wiggle is available only for a constant stop, which keeps it out of
                    // filter-based stops.
                    checkBoxWiggle.Enabled = radioButtonStopLossConstant.Checked;  // Can't use Filter if using wiggle - no other logic guard 
                    labelStopLossConstantLabel.Enabled = radioButtonStopLossConstant.Checked;

                }
                else
                {
                    radioButtonStopLossConstant.Enabled = false;
                    radioButtonStopLossFilter.Enabled = false;

                    comboBoxStopFilter.Enabled = false;
                    textBoxStopLoss.Enabled = false;
                    checkBoxWiggle.Enabled = false;
                    labelStopLossConstantLabel.Enabled = false;
                }

                // If neither option is checked, the constant option is selected. This raises the
                // handlers again and re-enters this method once.
                if (!radioButtonStopLossFilter.Checked && !radioButtonStopLossConstant.Checked)
                {
                    radioButtonStopLossConstant.Checked = true;
                }

                if (!radioButtonTargetFilter.Checked && !radioButtonTargetConstant.Checked)
                {
                    // Setting this fires radioButtonTargetConstant_CheckedChanged, which clears
                    // the filter radio and calls back into this method.
                    radioButtonTargetConstant.Checked = true;
                }
            });
        }

        /// <summary>
        /// adjusts the etting in the  Gui and calls ReflectUserSelectionRiskManagement()
        /// </summary>
        void radioButtonDollars_CheckedChanged(object sender, EventArgs e)
        {
            // Both unit radios route here, so one click runs this twice: once for the radio being
            // unchecked and once for the radio being checked.
            ReflectUserSelectionRiskManagement();
        }
        /// <summary>
        /// adjusts the etting in the  Gui and calls ReflectUserSelectionRiskManagement()
        /// </summary>
        void radioButtonPercent_CheckedChanged(object sender, EventArgs e)
        {
            ReflectUserSelectionRiskManagement();
        }
        /// <summary>
        /// adjusts the etting in the  Gui and calls ReflectUserSelectionRiskManagement()
        /// </summary>
        void checkBoxProfitTarget_CheckedChanged(object sender, EventArgs e)
        {
            ReflectUserSelectionRiskManagement();
        }
        /// <summary>
        /// adjusts the etting in the  Gui and calls ReflectUserSelectionRiskManagement()
        /// </summary>
        void radioButtonTargetConstant_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonTargetConstant.Checked)
            {
                // For the profit-target pair, checking one clears the other.
                radioButtonTargetFilter.Checked = !radioButtonTargetConstant.Checked;
            }
            ReflectUserSelectionRiskManagement();
        }
        /// <summary>
        /// adjusts the etting in the  Gui and calls ReflectUserSelectionRiskManagement()
        /// </summary>
        void radioButtonTargetFilter_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonTargetFilter.Checked)
            {
                radioButtonTargetConstant.Checked = !radioButtonTargetFilter.Checked;
            }
            ReflectUserSelectionRiskManagement();
        }
        /// <summary>
        /// adjusts the etting in the  Gui and calls ReflectUserSelectionRiskManagement()
        /// </summary>
        void checkBoxStopLoss_CheckedChanged(object sender, EventArgs e)
        {
            ReflectUserSelectionRiskManagement();
        }
        /// <summary>
        /// closes the window.
        /// </summary>
        void buttonCancel_Click(object sender, EventArgs e)
        {
            // Close raises FormClosing, and its handler disposes the window.
            Close();
        }
        /// <summary>
        /// upon click 'prev' button - move to previous tab and enable actions on
        /// 'next' 'buy' 'sell' buttons.
        /// </summary>
        void buttonPrevious_Click(object sender, EventArgs e)
        {
            // The tab order is Entry, Timed Exit, Risk Mgmt, Advanced, Summary. The Previous and
            // Next handlers must stay in step with it.
            if (tabControlMain.SelectedTab == tabPageSummary) 
            {
                tabControlMain.SelectedTab = tabPageAdvanced;
            }
            else if (tabControlMain.SelectedTab == tabPageAdvanced)
            {
                tabControlMain.SelectedTab = tabPageRiskMgmt;
            }
            else if (tabControlMain.SelectedTab == tabPageRiskMgmt)
            {
                tabControlMain.SelectedTab = tabPageTimedExit;
            }
            else if (tabControlMain.SelectedTab == tabPageTimedExit)
            {
                tabControlMain.SelectedTab = tabPageEntry;
            }
            // The tab change already raised SelectedIndexChanged, which updates the buttons as
            // well; there is no branch for the first tab because Previous is disabled there.
            UpdatePrevNextButtons();
        }
        /// <summary>
        /// move to the next tab; the next button is disabled on the last tab.
        /// </summary>
        void buttonNext_Click(object sender, EventArgs e)
        {
            // There is no branch for Summary, which matches Next being disabled on that tab.
            if (tabControlMain.SelectedTab == tabPageEntry) 
            {
                tabControlMain.SelectedTab = tabPageTimedExit;
            }
            else if (tabControlMain.SelectedTab == tabPageTimedExit)
            {
                tabControlMain.SelectedTab = tabPageRiskMgmt;
            }
            else if (tabControlMain.SelectedTab == tabPageRiskMgmt)
            {
                tabControlMain.SelectedTab = tabPageAdvanced;
            }
            else if (tabControlMain.SelectedTab == tabPageAdvanced)
            {
                tabControlMain.SelectedTab = tabPageSummary;
            }

            UpdatePrevNextButtons();
        }

        /// <summary>
        /// The Prev button is grayed out on the first tab;
        /// the next button is grayed out on the last tab.
        /// </summary>
        void UpdatePrevNextButtons()
        {
            // The buttons are disabled on the first and last tabs. This must run after every tab
            // change.
            buttonPrevious.Enabled = tabControlMain.SelectedTab != tabPageEntry;
            buttonNext.Enabled = tabControlMain.SelectedTab != tabPageSummary;
        }
        /// <summary>
        /// update the summary tab to hold the user configuration.
        /// </summary>
        void UpdateSummaryTab()
        {
            MiscHelper.InvokeIfRequired(this, () =>
            {
                // Taking the values from the GUI means the summary shows unsaved edits. It also
                // updates the filter fields as a side effect.
                OddsMakerConfiguration.OddsMakerConfigMemento config = GetSettingsFromGui();

                // Example: start 30 and end -30 in a 9:30 to 16:00 session show "10:00 AM - 3:30
                // PM" under an en-US culture.
                labelInitiateTradesValue.Text = GetCurrentStartTime().ToShortTimeString() + " - " + GetCurrentEndTime().ToShortTimeString();
                // The timed-exit branches are tested in the same order as the timeout choice in
                // GetRequestFromGui.
                if (config.UseExitTimeMinutesAfter)
                {
                    labelTimedExitValue.Text = config.ExitTimeMinutesAfter + " minutes after entry";
                }
                else if (config.UseExitAtTimeOfDay)
                {
                    // ExitTimeMinutesBefore is positive, so it is negated to step back from close.
                    labelTimedExitValue.Text = GuiEnvironment.GetMarketCloseLocalTime().AddMinutes(-config.ExitTimeMinutesBefore).ToShortTimeString();
                }
                else if (config.UseExitTimeFutureClose)
                {
                    labelTimedExitValue.Text = "At close after " + config.ExitTimeCloseDays.ToString() + " days";
                }
                else if (config.UseExitTimeFutureOpen)
                {
                    labelTimedExitValue.Text = "At open after " + config.ExitTimeOpenDays.ToString() + " days";
                }
                else
                {
                    labelTimedExitValue.Text = "None";
                }

                // Both symbols stay empty when neither unit is checked. With dollars, 2.5 shows as
                // "$2.5"; with percent, it shows as "2.5%".
                string userCurrency = "";
                string userPercentSign = "";
                if (config.UsePercent)
                {
                    userPercentSign = "%";
                }
                if (config.UseDollars)
                {
                    userCurrency = "$";
                }

                if (config.UseStopLoss)
                {
                    if (config.UseStopFilter)
                    {
                        // If the server filter list has not arrived yet, only the raw filter code
                        // is available, so the code is shown instead.
                        if (_stopFilter != null)
                        {
                            labelStopLossExitValue.Text = _stopFilter.LongDescription;
                        }
                        else
                        {
                            labelStopLossExitValue.Text = _stopFilterCode;
                        }
                    }
                    else
                    {
                        if (config.StopLoss != null)
                        {
                            string wiggle = "";
                            // Wiggle is mentioned only for a constant stop, which matches the
                            // check box being enabled only in that case.
                            if (config.UseWiggle)
                            {
                                wiggle = " + Wiggle";
                            }
                            labelStopLossExitValue.Text = userCurrency + config.StopLoss.Value + userPercentSign + wiggle;

                        }
                        else
                        {
                            labelStopLossExitValue.Text = "Unknown";
                        }
                    }
                }
                else
                {
                    labelStopLossExitValue.Text = "None";
                }
                if (config.UseProfitTarget)
                {
                    if (config.UseTargetFilter)
                    {
                        if (_targetFilter != null)
                        {
                            labelProfitTargetExitValue.Text = _targetFilter.LongDescription;
                        }
                        else
                        {
                            labelProfitTargetExitValue.Text = _targetFilterCode;
                        }
                    }
                    else
                    {
                        if (config.ProfitTarget != null)
                        {
                            labelProfitTargetExitValue.Text = userCurrency + config.ProfitTarget.Value + userPercentSign;

                        }
                        else
                        {
                            labelProfitTargetExitValue.Text = "Unknown";
                        }
                    }    
                }
                else
                {
                    labelProfitTargetExitValue.Text = "None";
                }

                // Advanced exits are tested in priority order. A trailing option whose text box
                // was empty has a null value and falls through to the later branches.
                if (config.UseNoAdvancedExit)
                {
                    labelAdvancedExitValue.Text = "None";
                }
                else if (config.UseExitCondPercent &&
                    config.ExitCondPercent != null)
                {
                    // Example: 1.5 with the percent option shows "1.5 trailing stop %".
                    labelAdvancedExitValue.Text = config.ExitCondPercent + " trailing stop %";
                }
                else if (config.UseExitCondBars &&
                    config.ExitCondBars != null)
                {
                    labelAdvancedExitValue.Text = config.ExitCondBars + " trailing bars";
                }
                else if (config.ExitCondition != "")
                {
                    labelAdvancedExitValue.Text = "Alert Exit";
                }
                else
                {
                    labelAdvancedExitValue.Text = "None";
                }

                labelTestDaysValue.Text = trackBarTestDays.Value + " days";

            });
        }

        /// <summary>
        /// the event handler. calls UpdateSummaryTab(),UpdatePrevNextButtons().
        /// </summary>
        void tabControlMain_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The summary is rebuilt on every tab change, not only on the Summary tab, and each
            // rebuild runs GetSettingsFromGui with its side effects on the filter fields.
            UpdateSummaryTab();
            UpdatePrevNextButtons();
        }


        /// <summary>
        /// update the saved column configuration type as user selected
        /// </summary>
        void radioButtonColumnsFromStrategy_CheckedChanged(object sender, EventArgs e)
        {
            // Both column radios are wired in the designer. Unchecking also raises the event, so
            // UpdateColumnConfigStatus runs for both transitions.
            if (radioButtonColumnsFromStrategy.Checked)
            {
                radioButtonUseAllColumns.Checked = false;
                // The choice is also written to the global setting through
                // UpdateColumnConfigStatus, so it applies beyond this window.
                if (this._columnConfigType != OddsMakerColumnConfiguration.From_Strategy)
                {
                    this._columnConfigType = OddsMakerColumnConfiguration.From_Strategy;
                }
            }
            UpdateColumnConfigStatus();
        }
        /// <summary>
        /// update the saved column configuration type as user selected
        /// </summary>
        void radioButtonColumnsFavorites_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonUseAllColumns.Checked)
            {
                radioButtonColumnsFromStrategy.Checked = false;
                if (this._columnConfigType != OddsMakerColumnConfiguration.All_Available_Columns)
                {
                    this._columnConfigType = OddsMakerColumnConfiguration.All_Available_Columns;
                }

            }
            UpdateColumnConfigStatus();
        }
        /// <summary>
        /// reached at the start up and at each change in selection
        /// </summary>
        void UpdateColumnConfigStatus() 
        {
            // update radio buttons:
            radioButtonColumnsFromStrategy.Checked = (this._columnConfigType == OddsMakerColumnConfiguration.From_Strategy);
            // At most one radio is checked here. Values other than these two leave both options
            // unchecked.
            radioButtonUseAllColumns.Checked = (this._columnConfigType == OddsMakerColumnConfiguration.All_Available_Columns);

            // update setting
            GuiEnvironment.OddsMakerColumnConfigType = this._columnConfigType;
        }
        /// <summary>
        /// opens a config window to select favorite filters
        /// </summary>
        void buttonSetFavorites_Click(object sender, EventArgs e)
        {
            // The fixed configuration prefix is joined with the numbered show entries built from
            // the saved favorites.
            string userFavoriteFilters = "O=8000000000000000000000000_41D_0&WN=My+Alerts" + GetColumnConfig(GuiEnvironment.OddsMakerFavoriteFilters);
            // A FILTER-type configuration window is opened in columns-only mode and seeded with
            // the saved favorites.
            ConfigWindowWrapper window = ConfigWindowWrapper.DefaultFactory(CyleNia.ZenbeLio.Configuration.ConfigurationType.FILTER, _connectionMaster);
            window.InitialConfig = userFavoriteFilters;
            window.OnlyShowColumns = true;
            window.UsingOddsMaker = true;
            window.UseCaseName = "OddsColumns";
            window.ShowIt();

            // The favorites are replaced only when the user confirms. Cancelling keeps the old
            // list.
            if (!window.Canceled)
            {
                // Only the internal codes are kept, in the order the window returns its columns.
                // GetColumnConfig numbers them in that order the next time.
                GuiEnvironment.OddsMakerFavoriteFilters = window.Strategy.Columns.Select(x => x.InternalCode).ToList();
            }
        }
        /// <summary>
        /// Gets the columns "names" from attached config window
        /// </summary>
        /// <returns>the columns user selection</returns>
        string GetColumnConfig(List<String> columns) 
        {
            // Each column becomes a numbered show entry. One empty entry follows the last. For
            // ["A","B"] the result is "&show0=A&show1=B&show2=".
            int show = 0;
            // Example with an empty list: only "&show0=" is produced.
            StringBuilder builder = new StringBuilder();
            foreach (string c in columns)
            {
                builder.Append("&show");
                builder.Append(show);
                ++show;
                builder.Append("=");
                builder.Append(c);
            }
            builder.Append("&show");
            builder.Append(show);
            ++show;
            builder.Append('=');
            return builder.ToString();
        }

        /// <summary>
        /// Opens a FILTER configuration window on the current exit condition with its columns
        /// hidden, and records the use case first.
        /// </summary>
        void buttonExitStrategyConfigure_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("OddsMakerConfig.Button.Configure", this._sendManager);
            ConfigWindowWrapper window = ConfigWindowWrapper.DefaultFactory(CyleNia.ZenbeLio.Configuration.ConfigurationType.FILTER, _connectionMaster);
            window.InitialConfig = _exitCondition;
            window.HideColumns = true;
            window.UseCaseName = "Odds";

            window.NotAWindow = true;
            window.ShowIt();
            if (!window.Canceled)
            {
                // A confirmed configuration becomes the exit condition and enables and selects the
                // exit-strategy option.
                _exitCondition = window.Strategy.MakeConfigString();
                radioButtonExitStrategy.Enabled = true;
                radioButtonExitStrategy.Checked = true;
            }
        }

        private void OddsMakerConfigWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The window disposes itself while closing, so it cannot be shown again after it is
            // closed.
            this.Dispose();
        }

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
            // This form's designer code adds nothing to components, so the field stays null and
            // only base.Dispose does real work.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanelMain = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanelButtons = new System.Windows.Forms.TableLayoutPanel();
            this.flowLayoutPanelPrevNextButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.buttonPrevious = new System.Windows.Forms.Button();
            this.buttonNext = new System.Windows.Forms.Button();
            this.flowLayoutPanelBacktestButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.buttonBuy = new System.Windows.Forms.Button();
            this.buttonSell = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.tabControlMain = new System.Windows.Forms.TabControl();
            this.tabPageEntry = new System.Windows.Forms.TabPage();
            this.tableLayoutPanelEntry = new System.Windows.Forms.TableLayoutPanel();
            this.label1 = new System.Windows.Forms.Label();
            this.panelStartTime = new System.Windows.Forms.Panel();
            this.tableLayoutPanelStartTime = new System.Windows.Forms.TableLayoutPanel();
            this.labelStartTimeMax = new System.Windows.Forms.Label();
            this.labelStartTimeValue = new System.Windows.Forms.Label();
            this.labelStartTimeMin = new System.Windows.Forms.Label();
            this.trackBarStartTime = new System.Windows.Forms.TrackBar();
            this.panelEndTime = new System.Windows.Forms.Panel();
            this.tableLayoutPanelEndTime = new System.Windows.Forms.TableLayoutPanel();
            this.labelEndTimeMax = new System.Windows.Forms.Label();
            this.labelEndTimeValue = new System.Windows.Forms.Label();
            this.labelEndTimeMin = new System.Windows.Forms.Label();
            this.trackBarEndTime = new System.Windows.Forms.TrackBar();
            this.tabPageTimedExit = new System.Windows.Forms.TabPage();
            this.tableLayoutPanelTimedExits = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.rdoExitTimeFutureOpen = new System.Windows.Forms.RadioButton();
            this.rdoExitTimeFutureClose = new System.Windows.Forms.RadioButton();
            this.trackBarDailyExitDays = new System.Windows.Forms.TrackBar();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.radioButtonTimeOfDay = new System.Windows.Forms.RadioButton();
            this.trackBarTimeStop = new System.Windows.Forms.TrackBar();
            this.labelTimeStopMin = new System.Windows.Forms.Label();
            this.labelTimeStopMax = new System.Windows.Forms.Label();
            this.labelTimedExitsHeading = new System.Windows.Forms.Label();
            this.tableLayoutPanelMinutesAfterEntry = new System.Windows.Forms.TableLayoutPanel();
            this.radioButtonMinutesAfterEntry = new System.Windows.Forms.RadioButton();
            this.trackBarTimeAfterEntry = new System.Windows.Forms.TrackBar();
            this.labelMinutesAfterEntryMin = new System.Windows.Forms.Label();
            this.labelTimeAfterEntryMax = new System.Windows.Forms.Label();
            this.tabPageRiskMgmt = new System.Windows.Forms.TabPage();
            this.tableLayoutPanelRiskMgmt = new System.Windows.Forms.TableLayoutPanel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.tableLayoutPanel3 = new System.Windows.Forms.TableLayoutPanel();
            this.flowLayoutPanel2 = new System.Windows.Forms.FlowLayoutPanel();
            this.radioButtonStopLossFilter = new System.Windows.Forms.RadioButton();
            this.comboBoxStopFilter = new System.Windows.Forms.ComboBox();
            this.checkBoxStopLoss = new System.Windows.Forms.CheckBox();
            this.flowLayoutPanel3 = new System.Windows.Forms.FlowLayoutPanel();
            this.radioButtonStopLossConstant = new System.Windows.Forms.RadioButton();
            this.textBoxStopLoss = new System.Windows.Forms.TextBox();
            this.labelStopLossConstantLabel = new System.Windows.Forms.Label();
            this.checkBoxWiggle = new System.Windows.Forms.CheckBox();
            this.panelProfitTarget = new System.Windows.Forms.Panel();
            this.tableLayoutPanelProfitTarget = new System.Windows.Forms.TableLayoutPanel();
            this.flowLayoutPanelTargetFilter = new System.Windows.Forms.FlowLayoutPanel();
            this.radioButtonTargetFilter = new System.Windows.Forms.RadioButton();
            this.comboBoxTargetFilter = new System.Windows.Forms.ComboBox();
            this.checkBoxProfitTarget = new System.Windows.Forms.CheckBox();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.radioButtonTargetConstant = new System.Windows.Forms.RadioButton();
            this.textBoxTarget = new System.Windows.Forms.TextBox();
            this.labelTargetConstantLabel = new System.Windows.Forms.Label();
            this.tableLayoutPanelDollarsPercent = new System.Windows.Forms.TableLayoutPanel();
            this.radioButtonPercent = new System.Windows.Forms.RadioButton();
            this.radioButtonDollars = new System.Windows.Forms.RadioButton();
            this.labelExitDollarsPercent = new System.Windows.Forms.Label();
            this.tabPageAdvanced = new System.Windows.Forms.TabPage();
            this.tableLayoutPanelAdvanced = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanelAdvancedExits = new System.Windows.Forms.TableLayoutPanel();
            this.flowLayoutPanelExitStrategy = new System.Windows.Forms.FlowLayoutPanel();
            this.radioButtonExitStrategy = new System.Windows.Forms.RadioButton();
            this.buttonExitStrategyConfigure = new System.Windows.Forms.Button();
            this.flowLayoutPanelTrailingStopBars = new System.Windows.Forms.FlowLayoutPanel();
            this.radioButtonTrailingStopBars = new System.Windows.Forms.RadioButton();
            this.textBoxTrailingStopBars = new System.Windows.Forms.TextBox();
            this.labelTrailingStopBars = new System.Windows.Forms.Label();
            this.labelAdvancedExits = new System.Windows.Forms.Label();
            this.radioButtonNone = new System.Windows.Forms.RadioButton();
            this.flowLayoutPanelTrailingStopPercent = new System.Windows.Forms.FlowLayoutPanel();
            this.radioButtonTrailingStopPercent = new System.Windows.Forms.RadioButton();
            this.textBoxTrailingStopPercent = new System.Windows.Forms.TextBox();
            this.labelTrailingStopPercent = new System.Windows.Forms.Label();
            this.tableLayoutPanelColumns = new System.Windows.Forms.TableLayoutPanel();
            this.labelColumnsInResults = new System.Windows.Forms.Label();
            this.radioButtonColumnsFromStrategy = new System.Windows.Forms.RadioButton();
            this.flowLayoutPanelColumnsFavorites = new System.Windows.Forms.FlowLayoutPanel();
            this.radioButtonUseAllColumns = new System.Windows.Forms.RadioButton();
            this.tableLayoutPanelTestDays = new System.Windows.Forms.TableLayoutPanel();
            this.labelTestDaysMax = new System.Windows.Forms.Label();
            this.labelTestDays = new System.Windows.Forms.Label();
            this.trackBarTestDays = new System.Windows.Forms.TrackBar();
            this.labelTestDaysMin = new System.Windows.Forms.Label();
            this.tabPageSummary = new System.Windows.Forms.TabPage();
            this.tableLayoutPanelSummary = new System.Windows.Forms.TableLayoutPanel();
            this.labelSummaryTestDays = new System.Windows.Forms.Label();
            this.labelAdvancedExitValue = new System.Windows.Forms.Label();
            this.labelAdvancedExit = new System.Windows.Forms.Label();
            this.labelProfitTargetExitValue = new System.Windows.Forms.Label();
            this.labelProfitTargetExit = new System.Windows.Forms.Label();
            this.labelStopLossExitValue = new System.Windows.Forms.Label();
            this.labelStopLossExit = new System.Windows.Forms.Label();
            this.labelTimedExitValue = new System.Windows.Forms.Label();
            this.labelTimedExit = new System.Windows.Forms.Label();
            this.labelInitiateTrades = new System.Windows.Forms.Label();
            this.labelInitiateTradesValue = new System.Windows.Forms.Label();
            this.labelSummary = new System.Windows.Forms.Label();
            this.labelTestDaysValue = new System.Windows.Forms.Label();
            this.tableLayoutPanelMain.SuspendLayout();
            this.tableLayoutPanelButtons.SuspendLayout();
            this.flowLayoutPanelPrevNextButtons.SuspendLayout();
            this.flowLayoutPanelBacktestButtons.SuspendLayout();
            this.tabControlMain.SuspendLayout();
            this.tabPageEntry.SuspendLayout();
            this.tableLayoutPanelEntry.SuspendLayout();
            this.panelStartTime.SuspendLayout();
            this.tableLayoutPanelStartTime.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarStartTime)).BeginInit();
            this.panelEndTime.SuspendLayout();
            this.tableLayoutPanelEndTime.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarEndTime)).BeginInit();
            this.tabPageTimedExit.SuspendLayout();
            this.tableLayoutPanelTimedExits.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarDailyExitDays)).BeginInit();
            this.tableLayoutPanel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarTimeStop)).BeginInit();
            this.tableLayoutPanelMinutesAfterEntry.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarTimeAfterEntry)).BeginInit();
            this.tabPageRiskMgmt.SuspendLayout();
            this.tableLayoutPanelRiskMgmt.SuspendLayout();
            this.panel1.SuspendLayout();
            this.tableLayoutPanel3.SuspendLayout();
            this.flowLayoutPanel2.SuspendLayout();
            this.flowLayoutPanel3.SuspendLayout();
            this.panelProfitTarget.SuspendLayout();
            this.tableLayoutPanelProfitTarget.SuspendLayout();
            this.flowLayoutPanelTargetFilter.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.tableLayoutPanelDollarsPercent.SuspendLayout();
            this.tabPageAdvanced.SuspendLayout();
            this.tableLayoutPanelAdvanced.SuspendLayout();
            this.tableLayoutPanelAdvancedExits.SuspendLayout();
            this.flowLayoutPanelExitStrategy.SuspendLayout();
            this.flowLayoutPanelTrailingStopBars.SuspendLayout();
            this.flowLayoutPanelTrailingStopPercent.SuspendLayout();
            this.tableLayoutPanelColumns.SuspendLayout();
            this.flowLayoutPanelColumnsFavorites.SuspendLayout();
            this.tableLayoutPanelTestDays.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarTestDays)).BeginInit();
            this.tabPageSummary.SuspendLayout();
            this.tableLayoutPanelSummary.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanelMain
            // 
            this.tableLayoutPanelMain.ColumnCount = 1;
            this.tableLayoutPanelMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelMain.Controls.Add(this.tableLayoutPanelButtons, 0, 1);
            this.tableLayoutPanelMain.Controls.Add(this.tabControlMain, 0, 0);
            this.tableLayoutPanelMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelMain.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanelMain.Name = "tableLayoutPanelMain";
            this.tableLayoutPanelMain.RowCount = 2;
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMain.Size = new System.Drawing.Size(451, 420);
            this.tableLayoutPanelMain.TabIndex = 0;
            // 
            // tableLayoutPanelButtons
            // 
            this.tableLayoutPanelButtons.AutoSize = true;
            this.tableLayoutPanelButtons.ColumnCount = 3;
            this.tableLayoutPanelButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelButtons.Controls.Add(this.flowLayoutPanelPrevNextButtons, 0, 0);
            this.tableLayoutPanelButtons.Controls.Add(this.flowLayoutPanelBacktestButtons, 2, 0);
            this.tableLayoutPanelButtons.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelButtons.Location = new System.Drawing.Point(0, 385);
            this.tableLayoutPanelButtons.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanelButtons.Name = "tableLayoutPanelButtons";
            this.tableLayoutPanelButtons.RowCount = 1;
            this.tableLayoutPanelButtons.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelButtons.Size = new System.Drawing.Size(451, 35);
            this.tableLayoutPanelButtons.TabIndex = 0;
            // 
            // flowLayoutPanelPrevNextButtons
            // 
            this.flowLayoutPanelPrevNextButtons.AutoSize = true;
            this.flowLayoutPanelPrevNextButtons.Controls.Add(this.buttonPrevious);
            this.flowLayoutPanelPrevNextButtons.Controls.Add(this.buttonNext);
            this.flowLayoutPanelPrevNextButtons.Location = new System.Drawing.Point(3, 3);
            this.flowLayoutPanelPrevNextButtons.Name = "flowLayoutPanelPrevNextButtons";
            this.flowLayoutPanelPrevNextButtons.Size = new System.Drawing.Size(112, 29);
            this.flowLayoutPanelPrevNextButtons.TabIndex = 0;
            this.flowLayoutPanelPrevNextButtons.WrapContents = false;
            // 
            // buttonPrevious
            // 
            this.buttonPrevious.Location = new System.Drawing.Point(3, 3);
            this.buttonPrevious.Name = "buttonPrevious";
            this.buttonPrevious.Size = new System.Drawing.Size(50, 23);
            this.buttonPrevious.TabIndex = 0;
            this.buttonPrevious.Text = "Prev";
            this.buttonPrevious.UseVisualStyleBackColor = true;
            this.buttonPrevious.Click += new System.EventHandler(this.buttonPrevious_Click);
            // 
            // buttonNext
            // 
            this.buttonNext.Location = new System.Drawing.Point(59, 3);
            this.buttonNext.Name = "buttonNext";
            this.buttonNext.Size = new System.Drawing.Size(50, 23);
            this.buttonNext.TabIndex = 1;
            this.buttonNext.Text = "Next";
            this.buttonNext.UseVisualStyleBackColor = true;
            this.buttonNext.Click += new System.EventHandler(this.buttonNext_Click);
            // 
            // flowLayoutPanelBacktestButtons
            // 
            this.flowLayoutPanelBacktestButtons.AutoSize = true;
            this.flowLayoutPanelBacktestButtons.Controls.Add(this.buttonBuy);
            this.flowLayoutPanelBacktestButtons.Controls.Add(this.buttonSell);
            this.flowLayoutPanelBacktestButtons.Controls.Add(this.buttonCancel);
            this.flowLayoutPanelBacktestButtons.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanelBacktestButtons.Location = new System.Drawing.Point(145, 3);
            this.flowLayoutPanelBacktestButtons.Name = "flowLayoutPanelBacktestButtons";
            this.flowLayoutPanelBacktestButtons.Size = new System.Drawing.Size(303, 29);
            this.flowLayoutPanelBacktestButtons.TabIndex = 1;
            this.flowLayoutPanelBacktestButtons.WrapContents = false;
            // 
            // buttonBuy
            // 
            this.buttonBuy.ForeColor = System.Drawing.Color.Green;
            this.buttonBuy.Location = new System.Drawing.Point(3, 3);
            this.buttonBuy.Name = "buttonBuy";
            this.buttonBuy.Size = new System.Drawing.Size(100, 23);
            this.buttonBuy.TabIndex = 2;
            this.buttonBuy.Text = "Simulate Buy";
            this.buttonBuy.UseVisualStyleBackColor = true;
            this.buttonBuy.Click += new System.EventHandler(this.buttonBuy_Click);
            // 
            // buttonSell
            // 
            this.buttonSell.ForeColor = System.Drawing.Color.Red;
            this.buttonSell.Location = new System.Drawing.Point(109, 3);
            this.buttonSell.Name = "buttonSell";
            this.buttonSell.Size = new System.Drawing.Size(100, 23);
            this.buttonSell.TabIndex = 3;
            this.buttonSell.Text = "Simulate Sell";
            this.buttonSell.UseVisualStyleBackColor = true;
            this.buttonSell.Click += new System.EventHandler(this.buttonSell_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(215, 3);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(85, 23);
            this.buttonCancel.TabIndex = 4;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // tabControlMain
            // 
            this.tabControlMain.Controls.Add(this.tabPageEntry);
            this.tabControlMain.Controls.Add(this.tabPageTimedExit);
            this.tabControlMain.Controls.Add(this.tabPageRiskMgmt);
            this.tabControlMain.Controls.Add(this.tabPageAdvanced);
            this.tabControlMain.Controls.Add(this.tabPageSummary);
            this.tabControlMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlMain.Location = new System.Drawing.Point(3, 3);
            this.tabControlMain.Name = "tabControlMain";
            this.tabControlMain.SelectedIndex = 0;
            this.tabControlMain.Size = new System.Drawing.Size(445, 379);
            this.tabControlMain.TabIndex = 1;
            this.tabControlMain.SelectedIndexChanged += new System.EventHandler(this.tabControlMain_SelectedIndexChanged);
            // 
            // tabPageEntry
            // 
            this.tabPageEntry.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.tabPageEntry.Controls.Add(this.tableLayoutPanelEntry);
            this.tabPageEntry.Location = new System.Drawing.Point(4, 22);
            this.tabPageEntry.Name = "tabPageEntry";
            this.tabPageEntry.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageEntry.Size = new System.Drawing.Size(437, 353);
            this.tabPageEntry.TabIndex = 0;
            this.tabPageEntry.Text = "Entry";
            // 
            // tableLayoutPanelEntry
            // 
            this.tableLayoutPanelEntry.ColumnCount = 1;
            this.tableLayoutPanelEntry.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelEntry.Controls.Add(this.label1, 0, 0);
            this.tableLayoutPanelEntry.Controls.Add(this.panelStartTime, 0, 1);
            this.tableLayoutPanelEntry.Controls.Add(this.panelEndTime, 0, 2);
            this.tableLayoutPanelEntry.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelEntry.Location = new System.Drawing.Point(3, 3);
            this.tableLayoutPanelEntry.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanelEntry.Name = "tableLayoutPanelEntry";
            this.tableLayoutPanelEntry.RowCount = 3;
            this.tableLayoutPanelEntry.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelEntry.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanelEntry.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanelEntry.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanelEntry.Size = new System.Drawing.Size(431, 347);
            this.tableLayoutPanelEntry.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 0);
            this.label1.Margin = new System.Windows.Forms.Padding(3, 0, 3, 5);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(122, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Initiate Trades Between:";
            // 
            // panelStartTime
            // 
            this.panelStartTime.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panelStartTime.Controls.Add(this.tableLayoutPanelStartTime);
            this.panelStartTime.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelStartTime.Location = new System.Drawing.Point(3, 21);
            this.panelStartTime.Name = "panelStartTime";
            this.panelStartTime.Size = new System.Drawing.Size(425, 158);
            this.panelStartTime.TabIndex = 3;
            // 
            // tableLayoutPanelStartTime
            // 
            this.tableLayoutPanelStartTime.ColumnCount = 3;
            this.tableLayoutPanelStartTime.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelStartTime.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelStartTime.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelStartTime.Controls.Add(this.labelStartTimeMax, 2, 2);
            this.tableLayoutPanelStartTime.Controls.Add(this.labelStartTimeValue, 0, 0);
            this.tableLayoutPanelStartTime.Controls.Add(this.labelStartTimeMin, 0, 2);
            this.tableLayoutPanelStartTime.Controls.Add(this.trackBarStartTime, 0, 1);
            this.tableLayoutPanelStartTime.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelStartTime.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanelStartTime.Name = "tableLayoutPanelStartTime";
            this.tableLayoutPanelStartTime.RowCount = 3;
            this.tableLayoutPanelStartTime.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelStartTime.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanelStartTime.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelStartTime.Size = new System.Drawing.Size(421, 154);
            this.tableLayoutPanelStartTime.TabIndex = 0;
            // 
            // labelStartTimeMax
            // 
            this.labelStartTimeMax.AutoSize = true;
            this.labelStartTimeMax.Location = new System.Drawing.Point(371, 79);
            this.labelStartTimeMax.Name = "labelStartTimeMax";
            this.labelStartTimeMax.Size = new System.Drawing.Size(47, 13);
            this.labelStartTimeMax.TabIndex = 2;
            this.labelStartTimeMax.Text = MarketHoursSettingsModel.GetMarketCloseTimeLabel();
            // 
            // labelStartTimeValue
            // 
            this.labelStartTimeValue.AutoSize = true;
            this.tableLayoutPanelStartTime.SetColumnSpan(this.labelStartTimeValue, 3);
            this.labelStartTimeValue.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelStartTimeValue.Location = new System.Drawing.Point(3, 5);
            this.labelStartTimeValue.Margin = new System.Windows.Forms.Padding(3, 5, 3, 20);
            this.labelStartTimeValue.Name = "labelStartTimeValue";
            this.labelStartTimeValue.Size = new System.Drawing.Size(192, 24);
            this.labelStartTimeValue.TabIndex = 0;
            this.labelStartTimeValue.Text = "Start Time: " + MarketHoursSettingsModel.GetMarketOpenTimeLabel();
            // 
            // labelStartTimeMin
            // 
            this.labelStartTimeMin.AutoSize = true;
            this.labelStartTimeMin.Location = new System.Drawing.Point(3, 79);
            this.labelStartTimeMin.Name = "labelStartTimeMin";
            this.labelStartTimeMin.Size = new System.Drawing.Size(47, 13);
            this.labelStartTimeMin.TabIndex = 1;
            this.labelStartTimeMin.Text = MarketHoursSettingsModel.GetMarketOpenTimeLabel();
            // 
            // trackBarStartTime
            // 
            this.trackBarStartTime.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.tableLayoutPanelStartTime.SetColumnSpan(this.trackBarStartTime, 3);
            this.trackBarStartTime.Dock = System.Windows.Forms.DockStyle.Fill;
            this.trackBarStartTime.LargeChange = 15;
            this.trackBarStartTime.Location = new System.Drawing.Point(15, 52);
            this.trackBarStartTime.Margin = new System.Windows.Forms.Padding(15, 3, 15, 3);
            this.trackBarStartTime.MinimumSize = new System.Drawing.Size(0, 1);
            this.trackBarStartTime.Name = "trackBarStartTime";
            this.trackBarStartTime.Size = new System.Drawing.Size(391, 24);
            this.trackBarStartTime.TabIndex = 3;
            this.trackBarStartTime.TickFrequency = 0;
            this.trackBarStartTime.TickStyle = System.Windows.Forms.TickStyle.None;
            this.trackBarStartTime.ValueChanged += new System.EventHandler(this.trackBarStartTime_ValueChanged);
            // 
            // panelEndTime
            // 
            this.panelEndTime.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panelEndTime.Controls.Add(this.tableLayoutPanelEndTime);
            this.panelEndTime.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelEndTime.Location = new System.Drawing.Point(3, 185);
            this.panelEndTime.Name = "panelEndTime";
            this.panelEndTime.Size = new System.Drawing.Size(425, 159);
            this.panelEndTime.TabIndex = 4;
            // 
            // tableLayoutPanelEndTime
            // 
            this.tableLayoutPanelEndTime.ColumnCount = 3;
            this.tableLayoutPanelEndTime.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelEndTime.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelEndTime.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelEndTime.Controls.Add(this.labelEndTimeMax, 2, 2);
            this.tableLayoutPanelEndTime.Controls.Add(this.labelEndTimeValue, 0, 0);
            this.tableLayoutPanelEndTime.Controls.Add(this.labelEndTimeMin, 0, 2);
            this.tableLayoutPanelEndTime.Controls.Add(this.trackBarEndTime, 0, 1);
            this.tableLayoutPanelEndTime.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelEndTime.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanelEndTime.Name = "tableLayoutPanelEndTime";
            this.tableLayoutPanelEndTime.RowCount = 4;
            this.tableLayoutPanelEndTime.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelEndTime.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanelEndTime.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelEndTime.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelEndTime.Size = new System.Drawing.Size(421, 155);
            this.tableLayoutPanelEndTime.TabIndex = 3;
            // 
            // labelEndTimeMax
            // 
            this.labelEndTimeMax.AutoSize = true;
            this.labelEndTimeMax.Location = new System.Drawing.Point(371, 79);
            this.labelEndTimeMax.Name = "labelEndTimeMax";
            this.labelEndTimeMax.Size = new System.Drawing.Size(47, 13);
            this.labelEndTimeMax.TabIndex = 2;
            this.labelEndTimeMax.Text = MarketHoursSettingsModel.GetMarketCloseTimeLabel();
            // 
            // labelEndTimeValue
            // 
            this.labelEndTimeValue.AutoSize = true;
            this.tableLayoutPanelEndTime.SetColumnSpan(this.labelEndTimeValue, 3);
            this.labelEndTimeValue.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelEndTimeValue.Location = new System.Drawing.Point(3, 5);
            this.labelEndTimeValue.Margin = new System.Windows.Forms.Padding(3, 5, 3, 20);
            this.labelEndTimeValue.Name = "labelEndTimeValue";
            this.labelEndTimeValue.Size = new System.Drawing.Size(188, 24);
            this.labelEndTimeValue.TabIndex = 0;
            this.labelEndTimeValue.Text = "End Time: " + MarketHoursSettingsModel.GetMarketCloseTimeLabel();
            // 
            // labelEndTimeMin
            // 
            this.labelEndTimeMin.AutoSize = true;
            this.labelEndTimeMin.Location = new System.Drawing.Point(3, 79);
            this.labelEndTimeMin.Name = "labelEndTimeMin";
            this.labelEndTimeMin.Size = new System.Drawing.Size(47, 13);
            this.labelEndTimeMin.TabIndex = 1;
            this.labelEndTimeMin.Text = MarketHoursSettingsModel.GetMarketOpenTimeLabel();
            // 
            // trackBarEndTime
            // 
            this.trackBarEndTime.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.tableLayoutPanelEndTime.SetColumnSpan(this.trackBarEndTime, 3);
            this.trackBarEndTime.Dock = System.Windows.Forms.DockStyle.Fill;
            this.trackBarEndTime.LargeChange = 15;
            this.trackBarEndTime.Location = new System.Drawing.Point(15, 52);
            this.trackBarEndTime.Margin = new System.Windows.Forms.Padding(15, 3, 15, 3);
            this.trackBarEndTime.MinimumSize = new System.Drawing.Size(0, 1);
            this.trackBarEndTime.Name = "trackBarEndTime";
            this.trackBarEndTime.Size = new System.Drawing.Size(391, 24);
            this.trackBarEndTime.TabIndex = 3;
            this.trackBarEndTime.TickFrequency = 0;
            this.trackBarEndTime.TickStyle = System.Windows.Forms.TickStyle.None;
            this.trackBarEndTime.ValueChanged += new System.EventHandler(this.trackBarEndTime_ValueChanged);
            // 
            // tabPageTimedExit
            // 
            this.tabPageTimedExit.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.tabPageTimedExit.Controls.Add(this.tableLayoutPanelTimedExits);
            this.tabPageTimedExit.Location = new System.Drawing.Point(4, 22);
            this.tabPageTimedExit.Name = "tabPageTimedExit";
            this.tabPageTimedExit.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageTimedExit.Size = new System.Drawing.Size(437, 353);
            this.tabPageTimedExit.TabIndex = 1;
            this.tabPageTimedExit.Text = "Timed Exit";
            // 
            // tableLayoutPanelTimedExits
            // 
            this.tableLayoutPanelTimedExits.ColumnCount = 1;
            this.tableLayoutPanelTimedExits.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelTimedExits.Controls.Add(this.tableLayoutPanel2, 0, 3);
            this.tableLayoutPanelTimedExits.Controls.Add(this.tableLayoutPanel1, 0, 2);
            this.tableLayoutPanelTimedExits.Controls.Add(this.labelTimedExitsHeading, 0, 0);
            this.tableLayoutPanelTimedExits.Controls.Add(this.tableLayoutPanelMinutesAfterEntry, 0, 1);
            this.tableLayoutPanelTimedExits.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelTimedExits.Location = new System.Drawing.Point(3, 3);
            this.tableLayoutPanelTimedExits.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanelTimedExits.Name = "tableLayoutPanelTimedExits";
            this.tableLayoutPanelTimedExits.RowCount = 4;
            this.tableLayoutPanelTimedExits.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelTimedExits.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 30F));
            this.tableLayoutPanelTimedExits.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 30F));
            this.tableLayoutPanelTimedExits.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 40F));
            this.tableLayoutPanelTimedExits.Size = new System.Drawing.Size(431, 347);
            this.tableLayoutPanelTimedExits.TabIndex = 0;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 3;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel2.Controls.Add(this.rdoExitTimeFutureOpen, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.rdoExitTimeFutureClose, 0, 1);
            this.tableLayoutPanel2.Controls.Add(this.trackBarDailyExitDays, 0, 2);
            this.tableLayoutPanel2.Controls.Add(this.label5, 0, 3);
            this.tableLayoutPanel2.Controls.Add(this.label6, 2, 3);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(3, 216);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 4;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(425, 128);
            this.tableLayoutPanel2.TabIndex = 3;
            // 
            // rdoExitTimeFutureOpen
            // 
            this.rdoExitTimeFutureOpen.AutoSize = true;
            this.tableLayoutPanel2.SetColumnSpan(this.rdoExitTimeFutureOpen, 3);
            this.rdoExitTimeFutureOpen.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rdoExitTimeFutureOpen.Location = new System.Drawing.Point(3, 3);
            this.rdoExitTimeFutureOpen.Name = "rdoExitTimeFutureOpen";
            this.rdoExitTimeFutureOpen.Size = new System.Drawing.Size(173, 28);
            this.rdoExitTimeFutureOpen.TabIndex = 4;
            this.rdoExitTimeFutureOpen.TabStop = true;
            this.rdoExitTimeFutureOpen.Text = "At Market Open";
            this.rdoExitTimeFutureOpen.UseVisualStyleBackColor = true;
            // 
            // rdoExitTimeFutureClose
            // 
            this.rdoExitTimeFutureClose.AutoSize = true;
            this.tableLayoutPanel2.SetColumnSpan(this.rdoExitTimeFutureClose, 3);
            this.rdoExitTimeFutureClose.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rdoExitTimeFutureClose.Location = new System.Drawing.Point(3, 37);
            this.rdoExitTimeFutureClose.Name = "rdoExitTimeFutureClose";
            this.rdoExitTimeFutureClose.Size = new System.Drawing.Size(174, 28);
            this.rdoExitTimeFutureClose.TabIndex = 0;
            this.rdoExitTimeFutureClose.TabStop = true;
            this.rdoExitTimeFutureClose.Text = "At Market Close";
            this.rdoExitTimeFutureClose.UseVisualStyleBackColor = true;
            // 
            // trackBarDailyExitDays
            // 
            this.trackBarDailyExitDays.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.tableLayoutPanel2.SetColumnSpan(this.trackBarDailyExitDays, 3);
            this.trackBarDailyExitDays.Dock = System.Windows.Forms.DockStyle.Fill;
            this.trackBarDailyExitDays.Location = new System.Drawing.Point(0, 68);
            this.trackBarDailyExitDays.Margin = new System.Windows.Forms.Padding(0);
            this.trackBarDailyExitDays.Name = "trackBarDailyExitDays";
            this.trackBarDailyExitDays.Size = new System.Drawing.Size(425, 30);
            this.trackBarDailyExitDays.TabIndex = 1;
            this.trackBarDailyExitDays.TickFrequency = 0;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(3, 98);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(41, 13);
            this.label5.TabIndex = 2;
            this.label5.Text = "Shorter";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(382, 98);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(40, 13);
            this.label6.TabIndex = 3;
            this.label6.Text = "Longer";
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.Controls.Add(this.radioButtonTimeOfDay, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.trackBarTimeStop, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.labelTimeStopMin, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.labelTimeStopMax, 2, 2);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(3, 116);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.Size = new System.Drawing.Size(425, 94);
            this.tableLayoutPanel1.TabIndex = 2;
            // 
            // radioButtonTimeOfDay
            // 
            this.radioButtonTimeOfDay.AutoSize = true;
            this.tableLayoutPanel1.SetColumnSpan(this.radioButtonTimeOfDay, 3);
            this.radioButtonTimeOfDay.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.radioButtonTimeOfDay.Location = new System.Drawing.Point(3, 3);
            this.radioButtonTimeOfDay.Name = "radioButtonTimeOfDay";
            this.radioButtonTimeOfDay.Size = new System.Drawing.Size(164, 28);
            this.radioButtonTimeOfDay.TabIndex = 0;
            this.radioButtonTimeOfDay.TabStop = true;
            this.radioButtonTimeOfDay.Text = "At Time of Day";
            this.radioButtonTimeOfDay.UseVisualStyleBackColor = true;
            // 
            // trackBarTimeStop
            // 
            this.trackBarTimeStop.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.tableLayoutPanel1.SetColumnSpan(this.trackBarTimeStop, 3);
            this.trackBarTimeStop.Dock = System.Windows.Forms.DockStyle.Fill;
            this.trackBarTimeStop.LargeChange = 15;
            this.trackBarTimeStop.Location = new System.Drawing.Point(0, 34);
            this.trackBarTimeStop.Margin = new System.Windows.Forms.Padding(0);
            this.trackBarTimeStop.Name = "trackBarTimeStop";
            this.trackBarTimeStop.Size = new System.Drawing.Size(425, 30);
            this.trackBarTimeStop.TabIndex = 1;
            this.trackBarTimeStop.TickFrequency = 0;
            // 
            // labelTimeStopMin
            // 
            this.labelTimeStopMin.AutoSize = true;
            this.labelTimeStopMin.Location = new System.Drawing.Point(3, 64);
            this.labelTimeStopMin.Name = "labelTimeStopMin";
            this.labelTimeStopMin.Size = new System.Drawing.Size(47, 13);
            this.labelTimeStopMin.TabIndex = 2;
            this.labelTimeStopMin.Text = MarketHoursSettingsModel.GetMarketOpenTimeLabel();
            // 
            // labelTimeStopMax
            // 
            this.labelTimeStopMax.AutoSize = true;
            this.labelTimeStopMax.Location = new System.Drawing.Point(375, 64);
            this.labelTimeStopMax.Name = "labelTimeStopMax";
            this.labelTimeStopMax.Size = new System.Drawing.Size(47, 13);
            this.labelTimeStopMax.TabIndex = 3;
            this.labelTimeStopMax.Text = MarketHoursSettingsModel.GetMarketCloseTimeLabel();
            // 
            // labelTimedExitsHeading
            // 
            this.labelTimedExitsHeading.AutoSize = true;
            this.labelTimedExitsHeading.Location = new System.Drawing.Point(3, 0);
            this.labelTimedExitsHeading.Name = "labelTimedExitsHeading";
            this.labelTimedExitsHeading.Size = new System.Drawing.Size(61, 13);
            this.labelTimedExitsHeading.TabIndex = 0;
            this.labelTimedExitsHeading.Text = "Timed Exits";
            // 
            // tableLayoutPanelMinutesAfterEntry
            // 
            this.tableLayoutPanelMinutesAfterEntry.ColumnCount = 3;
            this.tableLayoutPanelMinutesAfterEntry.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelMinutesAfterEntry.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelMinutesAfterEntry.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelMinutesAfterEntry.Controls.Add(this.radioButtonMinutesAfterEntry, 0, 0);
            this.tableLayoutPanelMinutesAfterEntry.Controls.Add(this.trackBarTimeAfterEntry, 0, 1);
            this.tableLayoutPanelMinutesAfterEntry.Controls.Add(this.labelMinutesAfterEntryMin, 0, 2);
            this.tableLayoutPanelMinutesAfterEntry.Controls.Add(this.labelTimeAfterEntryMax, 2, 2);
            this.tableLayoutPanelMinutesAfterEntry.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelMinutesAfterEntry.Location = new System.Drawing.Point(3, 16);
            this.tableLayoutPanelMinutesAfterEntry.Name = "tableLayoutPanelMinutesAfterEntry";
            this.tableLayoutPanelMinutesAfterEntry.RowCount = 3;
            this.tableLayoutPanelMinutesAfterEntry.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMinutesAfterEntry.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanelMinutesAfterEntry.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMinutesAfterEntry.Size = new System.Drawing.Size(425, 94);
            this.tableLayoutPanelMinutesAfterEntry.TabIndex = 1;
            // 
            // radioButtonMinutesAfterEntry
            // 
            this.radioButtonMinutesAfterEntry.AutoSize = true;
            this.tableLayoutPanelMinutesAfterEntry.SetColumnSpan(this.radioButtonMinutesAfterEntry, 3);
            this.radioButtonMinutesAfterEntry.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.radioButtonMinutesAfterEntry.Location = new System.Drawing.Point(3, 3);
            this.radioButtonMinutesAfterEntry.Name = "radioButtonMinutesAfterEntry";
            this.radioButtonMinutesAfterEntry.Size = new System.Drawing.Size(204, 28);
            this.radioButtonMinutesAfterEntry.TabIndex = 0;
            this.radioButtonMinutesAfterEntry.TabStop = true;
            this.radioButtonMinutesAfterEntry.Text = "Minutes After Entry";
            this.radioButtonMinutesAfterEntry.UseVisualStyleBackColor = true;
            // 
            // trackBarTimeAfterEntry
            // 
            this.trackBarTimeAfterEntry.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.tableLayoutPanelMinutesAfterEntry.SetColumnSpan(this.trackBarTimeAfterEntry, 3);
            this.trackBarTimeAfterEntry.Dock = System.Windows.Forms.DockStyle.Fill;
            this.trackBarTimeAfterEntry.LargeChange = 15;
            this.trackBarTimeAfterEntry.Location = new System.Drawing.Point(0, 34);
            this.trackBarTimeAfterEntry.Margin = new System.Windows.Forms.Padding(0);
            this.trackBarTimeAfterEntry.Name = "trackBarTimeAfterEntry";
            this.trackBarTimeAfterEntry.Size = new System.Drawing.Size(425, 30);
            this.trackBarTimeAfterEntry.TabIndex = 1;
            this.trackBarTimeAfterEntry.TickFrequency = 0;
            // 
            // labelMinutesAfterEntryMin
            // 
            this.labelMinutesAfterEntryMin.AutoSize = true;
            this.labelMinutesAfterEntryMin.Location = new System.Drawing.Point(3, 64);
            this.labelMinutesAfterEntryMin.Name = "labelMinutesAfterEntryMin";
            this.labelMinutesAfterEntryMin.Size = new System.Drawing.Size(32, 13);
            this.labelMinutesAfterEntryMin.TabIndex = 2;
            this.labelMinutesAfterEntryMin.Text = "0 min";
            // 
            // labelTimeAfterEntryMax
            // 
            this.labelTimeAfterEntryMax.AutoSize = true;
            this.labelTimeAfterEntryMax.Location = new System.Drawing.Point(378, 64);
            this.labelTimeAfterEntryMax.Name = "labelTimeAfterEntryMax";
            this.labelTimeAfterEntryMax.Size = new System.Drawing.Size(44, 13);
            this.labelTimeAfterEntryMax.TabIndex = 3;
            this.labelTimeAfterEntryMax.Text = "390 min";
            // 
            // tabPageRiskMgmt
            // 
            this.tabPageRiskMgmt.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.tabPageRiskMgmt.Controls.Add(this.tableLayoutPanelRiskMgmt);
            this.tabPageRiskMgmt.Location = new System.Drawing.Point(4, 22);
            this.tabPageRiskMgmt.Name = "tabPageRiskMgmt";
            this.tabPageRiskMgmt.Size = new System.Drawing.Size(437, 353);
            this.tabPageRiskMgmt.TabIndex = 2;
            this.tabPageRiskMgmt.Text = "Risk Mgmt";
            // 
            // tableLayoutPanelRiskMgmt
            // 
            this.tableLayoutPanelRiskMgmt.ColumnCount = 1;
            this.tableLayoutPanelRiskMgmt.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelRiskMgmt.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanelRiskMgmt.Controls.Add(this.panel1, 0, 2);
            this.tableLayoutPanelRiskMgmt.Controls.Add(this.panelProfitTarget, 0, 1);
            this.tableLayoutPanelRiskMgmt.Controls.Add(this.tableLayoutPanelDollarsPercent, 0, 0);
            this.tableLayoutPanelRiskMgmt.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelRiskMgmt.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanelRiskMgmt.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanelRiskMgmt.Name = "tableLayoutPanelRiskMgmt";
            this.tableLayoutPanelRiskMgmt.RowCount = 3;
            this.tableLayoutPanelRiskMgmt.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelRiskMgmt.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanelRiskMgmt.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanelRiskMgmt.Size = new System.Drawing.Size(437, 353);
            this.tableLayoutPanelRiskMgmt.TabIndex = 0;
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel1.Controls.Add(this.tableLayoutPanel3);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(3, 225);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(431, 125);
            this.panel1.TabIndex = 2;
            // 
            // tableLayoutPanel3
            // 
            this.tableLayoutPanel3.ColumnCount = 2;
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel3.Controls.Add(this.flowLayoutPanel2, 0, 3);
            this.tableLayoutPanel3.Controls.Add(this.checkBoxStopLoss, 0, 0);
            this.tableLayoutPanel3.Controls.Add(this.flowLayoutPanel3, 0, 2);
            this.tableLayoutPanel3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel3.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel3.Name = "tableLayoutPanel3";
            this.tableLayoutPanel3.RowCount = 4;
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel3.Size = new System.Drawing.Size(427, 121);
            this.tableLayoutPanel3.TabIndex = 0;
            // 
            // flowLayoutPanel2
            // 
            this.flowLayoutPanel2.AutoSize = true;
            this.tableLayoutPanel3.SetColumnSpan(this.flowLayoutPanel2, 2);
            this.flowLayoutPanel2.Controls.Add(this.radioButtonStopLossFilter);
            this.flowLayoutPanel2.Controls.Add(this.comboBoxStopFilter);
            this.flowLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanel2.Location = new System.Drawing.Point(3, 69);
            this.flowLayoutPanel2.Name = "flowLayoutPanel2";
            this.flowLayoutPanel2.Size = new System.Drawing.Size(421, 49);
            this.flowLayoutPanel2.TabIndex = 4;
            // 
            // radioButtonStopLossFilter
            // 
            this.radioButtonStopLossFilter.AutoSize = true;
            this.radioButtonStopLossFilter.Enabled = false;
            this.radioButtonStopLossFilter.Location = new System.Drawing.Point(3, 3);
            this.radioButtonStopLossFilter.Name = "radioButtonStopLossFilter";
            this.radioButtonStopLossFilter.Size = new System.Drawing.Size(98, 17);
            this.radioButtonStopLossFilter.TabIndex = 3;
            this.radioButtonStopLossFilter.TabStop = true;
            this.radioButtonStopLossFilter.Text = "Use filter value:";
            this.radioButtonStopLossFilter.UseVisualStyleBackColor = true;
            // 
            // comboBoxStopFilter
            // 
            this.comboBoxStopFilter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxStopFilter.Enabled = false;
            this.comboBoxStopFilter.FormattingEnabled = true;
            this.comboBoxStopFilter.Location = new System.Drawing.Point(107, 3);
            this.comboBoxStopFilter.Name = "comboBoxStopFilter";
            this.comboBoxStopFilter.Size = new System.Drawing.Size(259, 21);
            this.comboBoxStopFilter.TabIndex = 4;
            // 
            // checkBoxStopLoss
            // 
            this.checkBoxStopLoss.AutoSize = true;
            this.tableLayoutPanel3.SetColumnSpan(this.checkBoxStopLoss, 2);
            this.checkBoxStopLoss.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.checkBoxStopLoss.Location = new System.Drawing.Point(3, 3);
            this.checkBoxStopLoss.Name = "checkBoxStopLoss";
            this.checkBoxStopLoss.Size = new System.Drawing.Size(192, 28);
            this.checkBoxStopLoss.TabIndex = 1;
            this.checkBoxStopLoss.Text = "Enable Stop Loss";
            this.checkBoxStopLoss.UseVisualStyleBackColor = true;
            this.checkBoxStopLoss.CheckedChanged += new System.EventHandler(this.checkBoxStopLoss_CheckedChanged);
            // 
            // flowLayoutPanel3
            // 
            this.flowLayoutPanel3.AutoSize = true;
            this.tableLayoutPanel3.SetColumnSpan(this.flowLayoutPanel3, 2);
            this.flowLayoutPanel3.Controls.Add(this.radioButtonStopLossConstant);
            this.flowLayoutPanel3.Controls.Add(this.textBoxStopLoss);
            this.flowLayoutPanel3.Controls.Add(this.labelStopLossConstantLabel);
            this.flowLayoutPanel3.Controls.Add(this.checkBoxWiggle);
            this.flowLayoutPanel3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanel3.Location = new System.Drawing.Point(3, 37);
            this.flowLayoutPanel3.Name = "flowLayoutPanel3";
            this.flowLayoutPanel3.Size = new System.Drawing.Size(421, 26);
            this.flowLayoutPanel3.TabIndex = 3;
            // 
            // radioButtonStopLossConstant
            // 
            this.radioButtonStopLossConstant.AutoSize = true;
            this.radioButtonStopLossConstant.Enabled = false;
            this.radioButtonStopLossConstant.Location = new System.Drawing.Point(3, 3);
            this.radioButtonStopLossConstant.Name = "radioButtonStopLossConstant";
            this.radioButtonStopLossConstant.Size = new System.Drawing.Size(141, 17);
            this.radioButtonStopLossConstant.TabIndex = 3;
            this.radioButtonStopLossConstant.TabStop = true;
            this.radioButtonStopLossConstant.Text = "Use constant amount of:";
            this.radioButtonStopLossConstant.UseVisualStyleBackColor = true;
            // 
            // textBoxStopLoss
            // 
            this.textBoxStopLoss.Enabled = false;
            this.textBoxStopLoss.Location = new System.Drawing.Point(150, 3);
            this.textBoxStopLoss.Name = "textBoxStopLoss";
            this.textBoxStopLoss.Size = new System.Drawing.Size(55, 20);
            this.textBoxStopLoss.TabIndex = 2;
            // 
            // labelStopLossConstantLabel
            // 
            this.labelStopLossConstantLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.labelStopLossConstantLabel.AutoSize = true;
            this.labelStopLossConstantLabel.Enabled = false;
            this.labelStopLossConstantLabel.Location = new System.Drawing.Point(211, 0);
            this.labelStopLossConstantLabel.Name = "labelStopLossConstantLabel";
            this.labelStopLossConstantLabel.Size = new System.Drawing.Size(13, 26);
            this.labelStopLossConstantLabel.TabIndex = 4;
            this.labelStopLossConstantLabel.Text = "$";
            this.labelStopLossConstantLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // checkBoxWiggle
            // 
            this.checkBoxWiggle.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.checkBoxWiggle.AutoSize = true;
            this.checkBoxWiggle.Location = new System.Drawing.Point(237, 3);
            this.checkBoxWiggle.Margin = new System.Windows.Forms.Padding(10, 3, 3, 3);
            this.checkBoxWiggle.Name = "checkBoxWiggle";
            this.checkBoxWiggle.Size = new System.Drawing.Size(68, 20);
            this.checkBoxWiggle.TabIndex = 5;
            this.checkBoxWiggle.Text = "+ Wiggle";
            this.checkBoxWiggle.UseVisualStyleBackColor = true;
            // 
            // panelProfitTarget
            // 
            this.panelProfitTarget.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panelProfitTarget.Controls.Add(this.tableLayoutPanelProfitTarget);
            this.panelProfitTarget.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelProfitTarget.Location = new System.Drawing.Point(3, 94);
            this.panelProfitTarget.Name = "panelProfitTarget";
            this.panelProfitTarget.Size = new System.Drawing.Size(431, 125);
            this.panelProfitTarget.TabIndex = 0;
            // 
            // tableLayoutPanelProfitTarget
            // 
            this.tableLayoutPanelProfitTarget.ColumnCount = 2;
            this.tableLayoutPanelProfitTarget.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanelProfitTarget.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanelProfitTarget.Controls.Add(this.flowLayoutPanelTargetFilter, 0, 3);
            this.tableLayoutPanelProfitTarget.Controls.Add(this.checkBoxProfitTarget, 0, 0);
            this.tableLayoutPanelProfitTarget.Controls.Add(this.flowLayoutPanel1, 0, 2);
            this.tableLayoutPanelProfitTarget.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelProfitTarget.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanelProfitTarget.Name = "tableLayoutPanelProfitTarget";
            this.tableLayoutPanelProfitTarget.RowCount = 4;
            this.tableLayoutPanelProfitTarget.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelProfitTarget.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelProfitTarget.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelProfitTarget.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelProfitTarget.Size = new System.Drawing.Size(427, 121);
            this.tableLayoutPanelProfitTarget.TabIndex = 0;
            // 
            // flowLayoutPanelTargetFilter
            // 
            this.flowLayoutPanelTargetFilter.AutoSize = true;
            this.tableLayoutPanelProfitTarget.SetColumnSpan(this.flowLayoutPanelTargetFilter, 2);
            this.flowLayoutPanelTargetFilter.Controls.Add(this.radioButtonTargetFilter);
            this.flowLayoutPanelTargetFilter.Controls.Add(this.comboBoxTargetFilter);
            this.flowLayoutPanelTargetFilter.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanelTargetFilter.Location = new System.Drawing.Point(3, 69);
            this.flowLayoutPanelTargetFilter.Name = "flowLayoutPanelTargetFilter";
            this.flowLayoutPanelTargetFilter.Size = new System.Drawing.Size(421, 49);
            this.flowLayoutPanelTargetFilter.TabIndex = 4;
            // 
            // radioButtonTargetFilter
            // 
            this.radioButtonTargetFilter.AutoSize = true;
            this.radioButtonTargetFilter.Enabled = false;
            this.radioButtonTargetFilter.Location = new System.Drawing.Point(3, 3);
            this.radioButtonTargetFilter.Name = "radioButtonTargetFilter";
            this.radioButtonTargetFilter.Size = new System.Drawing.Size(98, 17);
            this.radioButtonTargetFilter.TabIndex = 3;
            this.radioButtonTargetFilter.TabStop = true;
            this.radioButtonTargetFilter.Text = "Use filter value:";
            this.radioButtonTargetFilter.UseVisualStyleBackColor = true;
            this.radioButtonTargetFilter.CheckedChanged += new System.EventHandler(this.radioButtonTargetFilter_CheckedChanged);
            // 
            // comboBoxTargetFilter
            // 
            this.comboBoxTargetFilter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxTargetFilter.Enabled = false;
            this.comboBoxTargetFilter.FormattingEnabled = true;
            this.comboBoxTargetFilter.Location = new System.Drawing.Point(107, 3);
            this.comboBoxTargetFilter.Name = "comboBoxTargetFilter";
            this.comboBoxTargetFilter.Size = new System.Drawing.Size(259, 21);
            this.comboBoxTargetFilter.TabIndex = 4;
            // 
            // checkBoxProfitTarget
            // 
            this.checkBoxProfitTarget.AutoSize = true;
            this.tableLayoutPanelProfitTarget.SetColumnSpan(this.checkBoxProfitTarget, 2);
            this.checkBoxProfitTarget.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.checkBoxProfitTarget.Location = new System.Drawing.Point(3, 3);
            this.checkBoxProfitTarget.Name = "checkBoxProfitTarget";
            this.checkBoxProfitTarget.Size = new System.Drawing.Size(214, 28);
            this.checkBoxProfitTarget.TabIndex = 1;
            this.checkBoxProfitTarget.Text = "Enable Profit Target";
            this.checkBoxProfitTarget.UseVisualStyleBackColor = true;
            this.checkBoxProfitTarget.CheckedChanged += new System.EventHandler(this.checkBoxProfitTarget_CheckedChanged);
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.AutoSize = true;
            this.tableLayoutPanelProfitTarget.SetColumnSpan(this.flowLayoutPanel1, 2);
            this.flowLayoutPanel1.Controls.Add(this.radioButtonTargetConstant);
            this.flowLayoutPanel1.Controls.Add(this.textBoxTarget);
            this.flowLayoutPanel1.Controls.Add(this.labelTargetConstantLabel);
            this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(3, 37);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(421, 26);
            this.flowLayoutPanel1.TabIndex = 3;
            // 
            // radioButtonTargetConstant
            // 
            this.radioButtonTargetConstant.AutoSize = true;
            this.radioButtonTargetConstant.Enabled = false;
            this.radioButtonTargetConstant.Location = new System.Drawing.Point(3, 3);
            this.radioButtonTargetConstant.Name = "radioButtonTargetConstant";
            this.radioButtonTargetConstant.Size = new System.Drawing.Size(141, 17);
            this.radioButtonTargetConstant.TabIndex = 3;
            this.radioButtonTargetConstant.TabStop = true;
            this.radioButtonTargetConstant.Text = "Use constant amount of:";
            this.radioButtonTargetConstant.UseVisualStyleBackColor = true;
            this.radioButtonTargetConstant.CheckedChanged += new System.EventHandler(this.radioButtonTargetConstant_CheckedChanged);
            // 
            // textBoxTarget
            // 
            this.textBoxTarget.Enabled = false;
            this.textBoxTarget.Location = new System.Drawing.Point(150, 3);
            this.textBoxTarget.Name = "textBoxTarget";
            this.textBoxTarget.Size = new System.Drawing.Size(55, 20);
            this.textBoxTarget.TabIndex = 2;
            // 
            // labelTargetConstantLabel
            // 
            this.labelTargetConstantLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.labelTargetConstantLabel.AutoSize = true;
            this.labelTargetConstantLabel.Enabled = false;
            this.labelTargetConstantLabel.Location = new System.Drawing.Point(211, 0);
            this.labelTargetConstantLabel.Name = "labelTargetConstantLabel";
            this.labelTargetConstantLabel.Size = new System.Drawing.Size(13, 26);
            this.labelTargetConstantLabel.TabIndex = 4;
            this.labelTargetConstantLabel.Text = "$";
            this.labelTargetConstantLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // tableLayoutPanelDollarsPercent
            // 
            this.tableLayoutPanelDollarsPercent.AutoSize = true;
            this.tableLayoutPanelDollarsPercent.ColumnCount = 1;
            this.tableLayoutPanelDollarsPercent.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelDollarsPercent.Controls.Add(this.radioButtonPercent, 0, 2);
            this.tableLayoutPanelDollarsPercent.Controls.Add(this.radioButtonDollars, 0, 1);
            this.tableLayoutPanelDollarsPercent.Controls.Add(this.labelExitDollarsPercent, 0, 0);
            this.tableLayoutPanelDollarsPercent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelDollarsPercent.Location = new System.Drawing.Point(3, 3);
            this.tableLayoutPanelDollarsPercent.Name = "tableLayoutPanelDollarsPercent";
            this.tableLayoutPanelDollarsPercent.RowCount = 3;
            this.tableLayoutPanelDollarsPercent.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelDollarsPercent.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelDollarsPercent.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelDollarsPercent.Size = new System.Drawing.Size(431, 85);
            this.tableLayoutPanelDollarsPercent.TabIndex = 1;
            // 
            // radioButtonPercent
            // 
            this.radioButtonPercent.AutoSize = true;
            this.radioButtonPercent.Location = new System.Drawing.Point(3, 65);
            this.radioButtonPercent.Name = "radioButtonPercent";
            this.radioButtonPercent.Size = new System.Drawing.Size(79, 17);
            this.radioButtonPercent.TabIndex = 2;
            this.radioButtonPercent.TabStop = true;
            this.radioButtonPercent.Text = "Percent (%)";
            this.radioButtonPercent.UseVisualStyleBackColor = true;
            this.radioButtonPercent.CheckedChanged += new System.EventHandler(this.radioButtonPercent_CheckedChanged);
            // 
            // radioButtonDollars
            // 
            this.radioButtonDollars.AutoSize = true;
            this.radioButtonDollars.Location = new System.Drawing.Point(3, 42);
            this.radioButtonDollars.Name = "radioButtonDollars";
            this.radioButtonDollars.Size = new System.Drawing.Size(72, 17);
            this.radioButtonDollars.TabIndex = 1;
            this.radioButtonDollars.TabStop = true;
            this.radioButtonDollars.Text = "Dollars ($)";
            this.radioButtonDollars.UseVisualStyleBackColor = true;
            this.radioButtonDollars.CheckedChanged += new System.EventHandler(this.radioButtonDollars_CheckedChanged);
            // 
            // labelExitDollarsPercent
            // 
            this.labelExitDollarsPercent.AutoSize = true;
            this.labelExitDollarsPercent.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelExitDollarsPercent.Location = new System.Drawing.Point(3, 15);
            this.labelExitDollarsPercent.Margin = new System.Windows.Forms.Padding(3, 15, 3, 0);
            this.labelExitDollarsPercent.Name = "labelExitDollarsPercent";
            this.labelExitDollarsPercent.Size = new System.Drawing.Size(170, 24);
            this.labelExitDollarsPercent.TabIndex = 0;
            this.labelExitDollarsPercent.Text = "Exits In Terms Of";
            // 
            // tabPageAdvanced
            // 
            this.tabPageAdvanced.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.tabPageAdvanced.Controls.Add(this.tableLayoutPanelAdvanced);
            this.tabPageAdvanced.Location = new System.Drawing.Point(4, 22);
            this.tabPageAdvanced.Name = "tabPageAdvanced";
            this.tabPageAdvanced.Size = new System.Drawing.Size(437, 353);
            this.tabPageAdvanced.TabIndex = 3;
            this.tabPageAdvanced.Text = "Advanced";
            // 
            // tableLayoutPanelAdvanced
            // 
            this.tableLayoutPanelAdvanced.ColumnCount = 1;
            this.tableLayoutPanelAdvanced.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelAdvanced.Controls.Add(this.tableLayoutPanelAdvancedExits, 0, 0);
            this.tableLayoutPanelAdvanced.Controls.Add(this.tableLayoutPanelColumns, 0, 1);
            this.tableLayoutPanelAdvanced.Controls.Add(this.tableLayoutPanelTestDays, 0, 2);
            this.tableLayoutPanelAdvanced.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelAdvanced.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanelAdvanced.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanelAdvanced.Name = "tableLayoutPanelAdvanced";
            this.tableLayoutPanelAdvanced.RowCount = 3;
            this.tableLayoutPanelAdvanced.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelAdvanced.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelAdvanced.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelAdvanced.Size = new System.Drawing.Size(437, 353);
            this.tableLayoutPanelAdvanced.TabIndex = 0;
            // 
            // tableLayoutPanelAdvancedExits
            // 
            this.tableLayoutPanelAdvancedExits.AutoSize = true;
            this.tableLayoutPanelAdvancedExits.ColumnCount = 1;
            this.tableLayoutPanelAdvancedExits.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelAdvancedExits.Controls.Add(this.flowLayoutPanelExitStrategy, 0, 4);
            this.tableLayoutPanelAdvancedExits.Controls.Add(this.flowLayoutPanelTrailingStopBars, 0, 3);
            this.tableLayoutPanelAdvancedExits.Controls.Add(this.labelAdvancedExits, 0, 0);
            this.tableLayoutPanelAdvancedExits.Controls.Add(this.radioButtonNone, 0, 1);
            this.tableLayoutPanelAdvancedExits.Controls.Add(this.flowLayoutPanelTrailingStopPercent, 0, 2);
            this.tableLayoutPanelAdvancedExits.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelAdvancedExits.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanelAdvancedExits.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanelAdvancedExits.Name = "tableLayoutPanelAdvancedExits";
            this.tableLayoutPanelAdvancedExits.RowCount = 5;
            this.tableLayoutPanelAdvancedExits.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelAdvancedExits.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelAdvancedExits.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelAdvancedExits.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelAdvancedExits.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelAdvancedExits.Size = new System.Drawing.Size(437, 143);
            this.tableLayoutPanelAdvancedExits.TabIndex = 0;
            // 
            // flowLayoutPanelExitStrategy
            // 
            this.flowLayoutPanelExitStrategy.AutoSize = true;
            this.flowLayoutPanelExitStrategy.Controls.Add(this.radioButtonExitStrategy);
            this.flowLayoutPanelExitStrategy.Controls.Add(this.buttonExitStrategyConfigure);
            this.flowLayoutPanelExitStrategy.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanelExitStrategy.Location = new System.Drawing.Point(0, 114);
            this.flowLayoutPanelExitStrategy.Margin = new System.Windows.Forms.Padding(0);
            this.flowLayoutPanelExitStrategy.Name = "flowLayoutPanelExitStrategy";
            this.flowLayoutPanelExitStrategy.Size = new System.Drawing.Size(437, 29);
            this.flowLayoutPanelExitStrategy.TabIndex = 4;
            // 
            // radioButtonExitStrategy
            // 
            this.radioButtonExitStrategy.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.radioButtonExitStrategy.AutoSize = true;
            this.radioButtonExitStrategy.Location = new System.Drawing.Point(3, 3);
            this.radioButtonExitStrategy.Name = "radioButtonExitStrategy";
            this.radioButtonExitStrategy.Size = new System.Drawing.Size(84, 23);
            this.radioButtonExitStrategy.TabIndex = 0;
            this.radioButtonExitStrategy.TabStop = true;
            this.radioButtonExitStrategy.Text = "Exit Strategy";
            this.radioButtonExitStrategy.UseVisualStyleBackColor = true;
            // 
            // buttonExitStrategyConfigure
            // 
            this.buttonExitStrategyConfigure.Location = new System.Drawing.Point(93, 3);
            this.buttonExitStrategyConfigure.Name = "buttonExitStrategyConfigure";
            this.buttonExitStrategyConfigure.Size = new System.Drawing.Size(75, 23);
            this.buttonExitStrategyConfigure.TabIndex = 1;
            this.buttonExitStrategyConfigure.Text = "Configure";
            this.buttonExitStrategyConfigure.UseVisualStyleBackColor = true;
            this.buttonExitStrategyConfigure.Click += new System.EventHandler(this.buttonExitStrategyConfigure_Click);
            // 
            // flowLayoutPanelTrailingStopBars
            // 
            this.flowLayoutPanelTrailingStopBars.AutoSize = true;
            this.flowLayoutPanelTrailingStopBars.Controls.Add(this.radioButtonTrailingStopBars);
            this.flowLayoutPanelTrailingStopBars.Controls.Add(this.textBoxTrailingStopBars);
            this.flowLayoutPanelTrailingStopBars.Controls.Add(this.labelTrailingStopBars);
            this.flowLayoutPanelTrailingStopBars.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanelTrailingStopBars.Location = new System.Drawing.Point(0, 88);
            this.flowLayoutPanelTrailingStopBars.Margin = new System.Windows.Forms.Padding(0);
            this.flowLayoutPanelTrailingStopBars.Name = "flowLayoutPanelTrailingStopBars";
            this.flowLayoutPanelTrailingStopBars.Size = new System.Drawing.Size(437, 26);
            this.flowLayoutPanelTrailingStopBars.TabIndex = 3;
            // 
            // radioButtonTrailingStopBars
            // 
            this.radioButtonTrailingStopBars.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.radioButtonTrailingStopBars.AutoSize = true;
            this.radioButtonTrailingStopBars.Location = new System.Drawing.Point(3, 3);
            this.radioButtonTrailingStopBars.Name = "radioButtonTrailingStopBars";
            this.radioButtonTrailingStopBars.Size = new System.Drawing.Size(14, 20);
            this.radioButtonTrailingStopBars.TabIndex = 0;
            this.radioButtonTrailingStopBars.TabStop = true;
            this.radioButtonTrailingStopBars.UseVisualStyleBackColor = true;
            // 
            // textBoxTrailingStopBars
            // 
            this.textBoxTrailingStopBars.Location = new System.Drawing.Point(23, 3);
            this.textBoxTrailingStopBars.Name = "textBoxTrailingStopBars";
            this.textBoxTrailingStopBars.Size = new System.Drawing.Size(52, 20);
            this.textBoxTrailingStopBars.TabIndex = 1;
            // 
            // labelTrailingStopBars
            // 
            this.labelTrailingStopBars.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.labelTrailingStopBars.AutoSize = true;
            this.labelTrailingStopBars.Location = new System.Drawing.Point(81, 0);
            this.labelTrailingStopBars.Name = "labelTrailingStopBars";
            this.labelTrailingStopBars.Size = new System.Drawing.Size(90, 26);
            this.labelTrailingStopBars.TabIndex = 2;
            this.labelTrailingStopBars.Text = "Bars Trailing Stop";
            this.labelTrailingStopBars.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelAdvancedExits
            // 
            this.labelAdvancedExits.AutoSize = true;
            this.labelAdvancedExits.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelAdvancedExits.Location = new System.Drawing.Point(3, 15);
            this.labelAdvancedExits.Margin = new System.Windows.Forms.Padding(3, 15, 3, 0);
            this.labelAdvancedExits.Name = "labelAdvancedExits";
            this.labelAdvancedExits.Size = new System.Drawing.Size(250, 24);
            this.labelAdvancedExits.TabIndex = 0;
            this.labelAdvancedExits.Text = "Advanced Exit Conditions";
            // 
            // radioButtonNone
            // 
            this.radioButtonNone.AutoSize = true;
            this.radioButtonNone.Location = new System.Drawing.Point(3, 42);
            this.radioButtonNone.Name = "radioButtonNone";
            this.radioButtonNone.Size = new System.Drawing.Size(51, 17);
            this.radioButtonNone.TabIndex = 1;
            this.radioButtonNone.TabStop = true;
            this.radioButtonNone.Text = "None";
            this.radioButtonNone.UseVisualStyleBackColor = true;
            // 
            // flowLayoutPanelTrailingStopPercent
            // 
            this.flowLayoutPanelTrailingStopPercent.AutoSize = true;
            this.flowLayoutPanelTrailingStopPercent.Controls.Add(this.radioButtonTrailingStopPercent);
            this.flowLayoutPanelTrailingStopPercent.Controls.Add(this.textBoxTrailingStopPercent);
            this.flowLayoutPanelTrailingStopPercent.Controls.Add(this.labelTrailingStopPercent);
            this.flowLayoutPanelTrailingStopPercent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanelTrailingStopPercent.Location = new System.Drawing.Point(0, 62);
            this.flowLayoutPanelTrailingStopPercent.Margin = new System.Windows.Forms.Padding(0);
            this.flowLayoutPanelTrailingStopPercent.Name = "flowLayoutPanelTrailingStopPercent";
            this.flowLayoutPanelTrailingStopPercent.Size = new System.Drawing.Size(437, 26);
            this.flowLayoutPanelTrailingStopPercent.TabIndex = 2;
            // 
            // radioButtonTrailingStopPercent
            // 
            this.radioButtonTrailingStopPercent.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.radioButtonTrailingStopPercent.AutoSize = true;
            this.radioButtonTrailingStopPercent.Location = new System.Drawing.Point(3, 3);
            this.radioButtonTrailingStopPercent.Name = "radioButtonTrailingStopPercent";
            this.radioButtonTrailingStopPercent.Size = new System.Drawing.Size(14, 20);
            this.radioButtonTrailingStopPercent.TabIndex = 0;
            this.radioButtonTrailingStopPercent.TabStop = true;
            this.radioButtonTrailingStopPercent.UseVisualStyleBackColor = true;
            // 
            // textBoxTrailingStopPercent
            // 
            this.textBoxTrailingStopPercent.Location = new System.Drawing.Point(23, 3);
            this.textBoxTrailingStopPercent.Name = "textBoxTrailingStopPercent";
            this.textBoxTrailingStopPercent.Size = new System.Drawing.Size(52, 20);
            this.textBoxTrailingStopPercent.TabIndex = 1;
            // 
            // labelTrailingStopPercent
            // 
            this.labelTrailingStopPercent.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.labelTrailingStopPercent.AutoSize = true;
            this.labelTrailingStopPercent.Location = new System.Drawing.Point(81, 0);
            this.labelTrailingStopPercent.Name = "labelTrailingStopPercent";
            this.labelTrailingStopPercent.Size = new System.Drawing.Size(77, 26);
            this.labelTrailingStopPercent.TabIndex = 2;
            this.labelTrailingStopPercent.Text = "% Trailing Stop";
            this.labelTrailingStopPercent.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // tableLayoutPanelColumns
            // 
            this.tableLayoutPanelColumns.AutoSize = true;
            this.tableLayoutPanelColumns.ColumnCount = 1;
            this.tableLayoutPanelColumns.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelColumns.Controls.Add(this.labelColumnsInResults, 0, 0);
            this.tableLayoutPanelColumns.Controls.Add(this.radioButtonColumnsFromStrategy, 0, 1);
            this.tableLayoutPanelColumns.Controls.Add(this.flowLayoutPanelColumnsFavorites, 0, 2);
            this.tableLayoutPanelColumns.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelColumns.Location = new System.Drawing.Point(0, 143);
            this.tableLayoutPanelColumns.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanelColumns.Name = "tableLayoutPanelColumns";
            this.tableLayoutPanelColumns.RowCount = 3;
            this.tableLayoutPanelColumns.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelColumns.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelColumns.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelColumns.Size = new System.Drawing.Size(437, 85);
            this.tableLayoutPanelColumns.TabIndex = 1;
            // 
            // labelColumnsInResults
            // 
            this.labelColumnsInResults.AutoSize = true;
            this.labelColumnsInResults.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelColumnsInResults.Location = new System.Drawing.Point(3, 15);
            this.labelColumnsInResults.Margin = new System.Windows.Forms.Padding(3, 15, 3, 0);
            this.labelColumnsInResults.Name = "labelColumnsInResults";
            this.labelColumnsInResults.Size = new System.Drawing.Size(189, 24);
            this.labelColumnsInResults.TabIndex = 1;
            this.labelColumnsInResults.Text = "Columns In Results";
            // 
            // radioButtonColumnsFromStrategy
            // 
            this.radioButtonColumnsFromStrategy.AutoSize = true;
            this.radioButtonColumnsFromStrategy.Location = new System.Drawing.Point(3, 42);
            this.radioButtonColumnsFromStrategy.Name = "radioButtonColumnsFromStrategy";
            this.radioButtonColumnsFromStrategy.Size = new System.Drawing.Size(155, 17);
            this.radioButtonColumnsFromStrategy.TabIndex = 2;
            this.radioButtonColumnsFromStrategy.TabStop = true;
            this.radioButtonColumnsFromStrategy.Text = "Use Columns From Strategy";
            this.radioButtonColumnsFromStrategy.UseVisualStyleBackColor = true;
            this.radioButtonColumnsFromStrategy.CheckedChanged += new System.EventHandler(this.radioButtonColumnsFromStrategy_CheckedChanged);
            // 
            // flowLayoutPanelColumnsFavorites
            // 
            this.flowLayoutPanelColumnsFavorites.AutoSize = true;
            this.flowLayoutPanelColumnsFavorites.Controls.Add(this.radioButtonUseAllColumns);
            this.flowLayoutPanelColumnsFavorites.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanelColumnsFavorites.Location = new System.Drawing.Point(0, 62);
            this.flowLayoutPanelColumnsFavorites.Margin = new System.Windows.Forms.Padding(0);
            this.flowLayoutPanelColumnsFavorites.Name = "flowLayoutPanelColumnsFavorites";
            this.flowLayoutPanelColumnsFavorites.Size = new System.Drawing.Size(437, 23);
            this.flowLayoutPanelColumnsFavorites.TabIndex = 3;
            // 
            // radioButtonUseAllColumns
            // 
            this.radioButtonUseAllColumns.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.radioButtonUseAllColumns.AutoSize = true;
            this.radioButtonUseAllColumns.Location = new System.Drawing.Point(3, 3);
            this.radioButtonUseAllColumns.Name = "radioButtonUseAllColumns";
            this.radioButtonUseAllColumns.Size = new System.Drawing.Size(147, 17);
            this.radioButtonUseAllColumns.TabIndex = 0;
            this.radioButtonUseAllColumns.TabStop = true;
            this.radioButtonUseAllColumns.Text = "Use All Available Columns";
            this.radioButtonUseAllColumns.UseVisualStyleBackColor = true;
            this.radioButtonUseAllColumns.CheckedChanged += new System.EventHandler(this.radioButtonColumnsFavorites_CheckedChanged);
            // 
            // tableLayoutPanelTestDays
            // 
            this.tableLayoutPanelTestDays.AutoSize = true;
            this.tableLayoutPanelTestDays.ColumnCount = 3;
            this.tableLayoutPanelTestDays.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelTestDays.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelTestDays.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelTestDays.Controls.Add(this.labelTestDaysMax, 2, 2);
            this.tableLayoutPanelTestDays.Controls.Add(this.labelTestDays, 0, 0);
            this.tableLayoutPanelTestDays.Controls.Add(this.trackBarTestDays, 0, 1);
            this.tableLayoutPanelTestDays.Controls.Add(this.labelTestDaysMin, 0, 2);
            this.tableLayoutPanelTestDays.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelTestDays.Location = new System.Drawing.Point(0, 228);
            this.tableLayoutPanelTestDays.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanelTestDays.Name = "tableLayoutPanelTestDays";
            this.tableLayoutPanelTestDays.RowCount = 3;
            this.tableLayoutPanelTestDays.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelTestDays.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanelTestDays.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelTestDays.Size = new System.Drawing.Size(437, 125);
            this.tableLayoutPanelTestDays.TabIndex = 2;
            // 
            // labelTestDaysMax
            // 
            this.labelTestDaysMax.AutoSize = true;
            this.labelTestDaysMax.Location = new System.Drawing.Point(390, 69);
            this.labelTestDaysMax.Name = "labelTestDaysMax";
            this.labelTestDaysMax.Size = new System.Drawing.Size(44, 13);
            this.labelTestDaysMax.TabIndex = 5;
            this.labelTestDaysMax.Text = "30 days";
            // 
            // labelTestDays
            // 
            this.labelTestDays.AutoSize = true;
            this.tableLayoutPanelTestDays.SetColumnSpan(this.labelTestDays, 3);
            this.labelTestDays.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTestDays.Location = new System.Drawing.Point(3, 15);
            this.labelTestDays.Margin = new System.Windows.Forms.Padding(3, 15, 3, 0);
            this.labelTestDays.Name = "labelTestDays";
            this.labelTestDays.Size = new System.Drawing.Size(101, 24);
            this.labelTestDays.TabIndex = 2;
            this.labelTestDays.Text = "Test Days";
            // 
            // trackBarTestDays
            // 
            this.trackBarTestDays.BackColor = System.Drawing.Color.White;
            this.tableLayoutPanelTestDays.SetColumnSpan(this.trackBarTestDays, 3);
            this.trackBarTestDays.Dock = System.Windows.Forms.DockStyle.Fill;
            this.trackBarTestDays.Location = new System.Drawing.Point(3, 42);
            this.trackBarTestDays.Minimum = 1;
            this.trackBarTestDays.Name = "trackBarTestDays";
            this.trackBarTestDays.Size = new System.Drawing.Size(431, 24);
            this.trackBarTestDays.TabIndex = 3;
            this.trackBarTestDays.Value = 1;
            // 
            // labelTestDaysMin
            // 
            this.labelTestDaysMin.AutoSize = true;
            this.labelTestDaysMin.Location = new System.Drawing.Point(3, 69);
            this.labelTestDaysMin.Name = "labelTestDaysMin";
            this.labelTestDaysMin.Size = new System.Drawing.Size(33, 13);
            this.labelTestDaysMin.TabIndex = 4;
            this.labelTestDaysMin.Text = "1 day";
            // 
            // tabPageSummary
            // 
            this.tabPageSummary.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.tabPageSummary.Controls.Add(this.tableLayoutPanelSummary);
            this.tabPageSummary.Location = new System.Drawing.Point(4, 22);
            this.tabPageSummary.Name = "tabPageSummary";
            this.tabPageSummary.Size = new System.Drawing.Size(437, 353);
            this.tabPageSummary.TabIndex = 4;
            this.tabPageSummary.Text = "Summary";
            // 
            // tableLayoutPanelSummary
            // 
            this.tableLayoutPanelSummary.AutoSize = true;
            this.tableLayoutPanelSummary.ColumnCount = 2;
            this.tableLayoutPanelSummary.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelSummary.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelSummary.Controls.Add(this.labelSummaryTestDays, 0, 6);
            this.tableLayoutPanelSummary.Controls.Add(this.labelAdvancedExitValue, 1, 5);
            this.tableLayoutPanelSummary.Controls.Add(this.labelAdvancedExit, 0, 5);
            this.tableLayoutPanelSummary.Controls.Add(this.labelProfitTargetExitValue, 1, 4);
            this.tableLayoutPanelSummary.Controls.Add(this.labelProfitTargetExit, 0, 4);
            this.tableLayoutPanelSummary.Controls.Add(this.labelStopLossExitValue, 1, 3);
            this.tableLayoutPanelSummary.Controls.Add(this.labelStopLossExit, 0, 3);
            this.tableLayoutPanelSummary.Controls.Add(this.labelTimedExitValue, 1, 2);
            this.tableLayoutPanelSummary.Controls.Add(this.labelTimedExit, 0, 2);
            this.tableLayoutPanelSummary.Controls.Add(this.labelInitiateTrades, 0, 1);
            this.tableLayoutPanelSummary.Controls.Add(this.labelInitiateTradesValue, 1, 1);
            this.tableLayoutPanelSummary.Controls.Add(this.labelSummary, 0, 0);
            this.tableLayoutPanelSummary.Controls.Add(this.labelTestDaysValue, 1, 6);
            this.tableLayoutPanelSummary.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelSummary.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanelSummary.Name = "tableLayoutPanelSummary";
            this.tableLayoutPanelSummary.RowCount = 8;
            this.tableLayoutPanelSummary.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelSummary.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelSummary.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelSummary.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelSummary.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelSummary.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelSummary.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelSummary.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanelSummary.Size = new System.Drawing.Size(437, 353);
            this.tableLayoutPanelSummary.TabIndex = 0;
            // 
            // labelSummaryTestDays
            // 
            this.labelSummaryTestDays.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.labelSummaryTestDays.AutoSize = true;
            this.labelSummaryTestDays.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelSummaryTestDays.Location = new System.Drawing.Point(3, 179);
            this.labelSummaryTestDays.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            this.labelSummaryTestDays.Name = "labelSummaryTestDays";
            this.labelSummaryTestDays.Size = new System.Drawing.Size(64, 13);
            this.labelSummaryTestDays.TabIndex = 11;
            this.labelSummaryTestDays.Text = "Test Days";
            this.labelSummaryTestDays.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelAdvancedExitValue
            // 
            this.labelAdvancedExitValue.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.labelAdvancedExitValue.AutoSize = true;
            this.labelAdvancedExitValue.Location = new System.Drawing.Point(151, 151);
            this.labelAdvancedExitValue.Name = "labelAdvancedExitValue";
            this.labelAdvancedExitValue.Size = new System.Drawing.Size(33, 23);
            this.labelAdvancedExitValue.TabIndex = 9;
            this.labelAdvancedExitValue.Text = "None";
            this.labelAdvancedExitValue.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelAdvancedExit
            // 
            this.labelAdvancedExit.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.labelAdvancedExit.AutoSize = true;
            this.labelAdvancedExit.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelAdvancedExit.Location = new System.Drawing.Point(3, 156);
            this.labelAdvancedExit.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            this.labelAdvancedExit.Name = "labelAdvancedExit";
            this.labelAdvancedExit.Size = new System.Drawing.Size(89, 13);
            this.labelAdvancedExit.TabIndex = 8;
            this.labelAdvancedExit.Text = "Advanced Exit";
            this.labelAdvancedExit.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelProfitTargetExitValue
            // 
            this.labelProfitTargetExitValue.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.labelProfitTargetExitValue.AutoSize = true;
            this.labelProfitTargetExitValue.Location = new System.Drawing.Point(151, 128);
            this.labelProfitTargetExitValue.Name = "labelProfitTargetExitValue";
            this.labelProfitTargetExitValue.Size = new System.Drawing.Size(33, 23);
            this.labelProfitTargetExitValue.TabIndex = 7;
            this.labelProfitTargetExitValue.Text = "None";
            this.labelProfitTargetExitValue.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelProfitTargetExit
            // 
            this.labelProfitTargetExit.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.labelProfitTargetExit.AutoSize = true;
            this.labelProfitTargetExit.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelProfitTargetExit.Location = new System.Drawing.Point(3, 133);
            this.labelProfitTargetExit.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            this.labelProfitTargetExit.Name = "labelProfitTargetExit";
            this.labelProfitTargetExit.Size = new System.Drawing.Size(103, 13);
            this.labelProfitTargetExit.TabIndex = 6;
            this.labelProfitTargetExit.Text = "Profit Target Exit";
            this.labelProfitTargetExit.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelStopLossExitValue
            // 
            this.labelStopLossExitValue.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.labelStopLossExitValue.AutoSize = true;
            this.labelStopLossExitValue.Location = new System.Drawing.Point(151, 105);
            this.labelStopLossExitValue.Name = "labelStopLossExitValue";
            this.labelStopLossExitValue.Size = new System.Drawing.Size(33, 23);
            this.labelStopLossExitValue.TabIndex = 5;
            this.labelStopLossExitValue.Text = "None";
            this.labelStopLossExitValue.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelStopLossExit
            // 
            this.labelStopLossExit.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.labelStopLossExit.AutoSize = true;
            this.labelStopLossExit.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelStopLossExit.Location = new System.Drawing.Point(3, 110);
            this.labelStopLossExit.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            this.labelStopLossExit.Name = "labelStopLossExit";
            this.labelStopLossExit.Size = new System.Drawing.Size(88, 13);
            this.labelStopLossExit.TabIndex = 4;
            this.labelStopLossExit.Text = "Stop Loss Exit";
            this.labelStopLossExit.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelTimedExitValue
            // 
            this.labelTimedExitValue.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.labelTimedExitValue.AutoSize = true;
            this.labelTimedExitValue.Location = new System.Drawing.Point(151, 82);
            this.labelTimedExitValue.Name = "labelTimedExitValue";
            this.labelTimedExitValue.Size = new System.Drawing.Size(108, 23);
            this.labelTimedExitValue.TabIndex = 3;
            this.labelTimedExitValue.Text = "30 minutes after entry";
            this.labelTimedExitValue.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelTimedExit
            // 
            this.labelTimedExit.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.labelTimedExit.AutoSize = true;
            this.labelTimedExit.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTimedExit.Location = new System.Drawing.Point(3, 87);
            this.labelTimedExit.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            this.labelTimedExit.Name = "labelTimedExit";
            this.labelTimedExit.Size = new System.Drawing.Size(66, 13);
            this.labelTimedExit.TabIndex = 2;
            this.labelTimedExit.Text = "Timed Exit";
            this.labelTimedExit.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelInitiateTrades
            // 
            this.labelInitiateTrades.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.labelInitiateTrades.AutoSize = true;
            this.labelInitiateTrades.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelInitiateTrades.Location = new System.Drawing.Point(3, 64);
            this.labelInitiateTrades.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            this.labelInitiateTrades.Name = "labelInitiateTrades";
            this.labelInitiateTrades.Size = new System.Drawing.Size(142, 13);
            this.labelInitiateTrades.TabIndex = 0;
            this.labelInitiateTrades.Text = "Initiate Trades Between";
            this.labelInitiateTrades.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelInitiateTradesValue
            // 
            this.labelInitiateTradesValue.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.labelInitiateTradesValue.AutoSize = true;
            this.labelInitiateTradesValue.Location = new System.Drawing.Point(151, 59);
            this.labelInitiateTradesValue.Name = "labelInitiateTradesValue";
            this.labelInitiateTradesValue.Size = new System.Drawing.Size(102, 23);
            this.labelInitiateTradesValue.TabIndex = 1;
            this.labelInitiateTradesValue.Text = "10:00 AM - 4:00 PM";
            this.labelInitiateTradesValue.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelSummary
            // 
            this.labelSummary.AutoSize = true;
            this.labelSummary.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelSummary.Location = new System.Drawing.Point(3, 15);
            this.labelSummary.Margin = new System.Windows.Forms.Padding(3, 15, 3, 20);
            this.labelSummary.Name = "labelSummary";
            this.labelSummary.Size = new System.Drawing.Size(97, 24);
            this.labelSummary.TabIndex = 10;
            this.labelSummary.Text = "Summary";
            // 
            // labelTestDaysValue
            // 
            this.labelTestDaysValue.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.labelTestDaysValue.AutoSize = true;
            this.labelTestDaysValue.Location = new System.Drawing.Point(151, 174);
            this.labelTestDaysValue.Name = "labelTestDaysValue";
            this.labelTestDaysValue.Size = new System.Drawing.Size(44, 23);
            this.labelTestDaysValue.TabIndex = 12;
            this.labelTestDaysValue.Text = "30 days";
            this.labelTestDaysValue.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // OddsMakerConfigWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(451, 420);
            this.Controls.Add(this.tableLayoutPanelMain);
            this.Name = "OddsMakerConfigWindow";
            this.Text = "Configure OddsMaker";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OddsMakerConfigWindow_FormClosing);
            this.tableLayoutPanelMain.ResumeLayout(false);
            this.tableLayoutPanelMain.PerformLayout();
            this.tableLayoutPanelButtons.ResumeLayout(false);
            this.tableLayoutPanelButtons.PerformLayout();
            this.flowLayoutPanelPrevNextButtons.ResumeLayout(false);
            this.flowLayoutPanelBacktestButtons.ResumeLayout(false);
            this.tabControlMain.ResumeLayout(false);
            this.tabPageEntry.ResumeLayout(false);
            this.tableLayoutPanelEntry.ResumeLayout(false);
            this.tableLayoutPanelEntry.PerformLayout();
            this.panelStartTime.ResumeLayout(false);
            this.tableLayoutPanelStartTime.ResumeLayout(false);
            this.tableLayoutPanelStartTime.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarStartTime)).EndInit();
            this.panelEndTime.ResumeLayout(false);
            this.tableLayoutPanelEndTime.ResumeLayout(false);
            this.tableLayoutPanelEndTime.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarEndTime)).EndInit();
            this.tabPageTimedExit.ResumeLayout(false);
            this.tableLayoutPanelTimedExits.ResumeLayout(false);
            this.tableLayoutPanelTimedExits.PerformLayout();
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarDailyExitDays)).EndInit();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarTimeStop)).EndInit();
            this.tableLayoutPanelMinutesAfterEntry.ResumeLayout(false);
            this.tableLayoutPanelMinutesAfterEntry.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarTimeAfterEntry)).EndInit();
            this.tabPageRiskMgmt.ResumeLayout(false);
            this.tableLayoutPanelRiskMgmt.ResumeLayout(false);
            this.tableLayoutPanelRiskMgmt.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.tableLayoutPanel3.ResumeLayout(false);
            this.tableLayoutPanel3.PerformLayout();
            this.flowLayoutPanel2.ResumeLayout(false);
            this.flowLayoutPanel2.PerformLayout();
            this.flowLayoutPanel3.ResumeLayout(false);
            this.flowLayoutPanel3.PerformLayout();
            this.panelProfitTarget.ResumeLayout(false);
            this.tableLayoutPanelProfitTarget.ResumeLayout(false);
            this.tableLayoutPanelProfitTarget.PerformLayout();
            this.flowLayoutPanelTargetFilter.ResumeLayout(false);
            this.flowLayoutPanelTargetFilter.PerformLayout();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.tableLayoutPanelDollarsPercent.ResumeLayout(false);
            this.tableLayoutPanelDollarsPercent.PerformLayout();
            this.tabPageAdvanced.ResumeLayout(false);
            this.tableLayoutPanelAdvanced.ResumeLayout(false);
            this.tableLayoutPanelAdvanced.PerformLayout();
            this.tableLayoutPanelAdvancedExits.ResumeLayout(false);
            this.tableLayoutPanelAdvancedExits.PerformLayout();
            this.flowLayoutPanelExitStrategy.ResumeLayout(false);
            this.flowLayoutPanelExitStrategy.PerformLayout();
            this.flowLayoutPanelTrailingStopBars.ResumeLayout(false);
            this.flowLayoutPanelTrailingStopBars.PerformLayout();
            this.flowLayoutPanelTrailingStopPercent.ResumeLayout(false);
            this.flowLayoutPanelTrailingStopPercent.PerformLayout();
            this.tableLayoutPanelColumns.ResumeLayout(false);
            this.tableLayoutPanelColumns.PerformLayout();
            this.flowLayoutPanelColumnsFavorites.ResumeLayout(false);
            this.flowLayoutPanelColumnsFavorites.PerformLayout();
            this.tableLayoutPanelTestDays.ResumeLayout(false);
            this.tableLayoutPanelTestDays.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarTestDays)).EndInit();
            this.tabPageSummary.ResumeLayout(false);
            this.tabPageSummary.PerformLayout();
            this.tableLayoutPanelSummary.ResumeLayout(false);
            this.tableLayoutPanelSummary.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelMain;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelButtons;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanelPrevNextButtons;
        private System.Windows.Forms.Button buttonPrevious;
        private System.Windows.Forms.Button buttonNext;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanelBacktestButtons;
        private System.Windows.Forms.Button buttonBuy;
        private System.Windows.Forms.Button buttonSell;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.TabControl tabControlMain;
        private System.Windows.Forms.TabPage tabPageEntry;
        private System.Windows.Forms.TabPage tabPageTimedExit;
        private System.Windows.Forms.TabPage tabPageRiskMgmt;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelEntry;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel panelStartTime;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelStartTime;
        private System.Windows.Forms.Panel panelEndTime;
        private System.Windows.Forms.Label labelStartTimeMax;
        private System.Windows.Forms.Label labelStartTimeValue;
        private System.Windows.Forms.Label labelStartTimeMin;
        /// <summary>
        /// Minutes after the open, from 0 through the session length set in SetSlidersMinMax.
        /// </summary>
        private System.Windows.Forms.TrackBar trackBarStartTime;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelEndTime;
        private System.Windows.Forms.Label labelEndTimeMax;
        private System.Windows.Forms.Label labelEndTimeValue;
        private System.Windows.Forms.Label labelEndTimeMin;
        /// <summary>
        /// Minutes relative to the close, from minus the session length up to 0.
        /// </summary>
        private System.Windows.Forms.TrackBar trackBarEndTime;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelTimedExits;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private System.Windows.Forms.RadioButton rdoExitTimeFutureOpen;
        private System.Windows.Forms.RadioButton rdoExitTimeFutureClose;
        /// <summary>
        /// Shared by both future-day exits, from 0 through the server day limit.
        /// </summary>
        private System.Windows.Forms.TrackBar trackBarDailyExitDays;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.RadioButton radioButtonTimeOfDay;
        /// <summary>
        /// Negative minutes from the close, on the same scale as trackBarEndTime.
        /// </summary>
        private System.Windows.Forms.TrackBar trackBarTimeStop;
        private System.Windows.Forms.Label labelTimeStopMin;
        private System.Windows.Forms.Label labelTimeStopMax;
        private System.Windows.Forms.Label labelTimedExitsHeading;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelMinutesAfterEntry;
        private System.Windows.Forms.RadioButton radioButtonMinutesAfterEntry;
        /// <summary>
        /// Minutes after entry, from 1 through the session length.
        /// </summary>
        private System.Windows.Forms.TrackBar trackBarTimeAfterEntry;
        private System.Windows.Forms.Label labelMinutesAfterEntryMin;
        private System.Windows.Forms.Label labelTimeAfterEntryMax;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelRiskMgmt;
        private System.Windows.Forms.Label labelExitDollarsPercent;
        private System.Windows.Forms.RadioButton radioButtonDollars;
        private System.Windows.Forms.RadioButton radioButtonPercent;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel3;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel2;
        private System.Windows.Forms.RadioButton radioButtonStopLossFilter;
        /// <summary>
        /// Bound in PopulateFilters to its own BindingSource over _filters.
        /// </summary>
        private System.Windows.Forms.ComboBox comboBoxStopFilter;
        private System.Windows.Forms.CheckBox checkBoxStopLoss;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel3;
        private System.Windows.Forms.RadioButton radioButtonStopLossConstant;
        private System.Windows.Forms.TextBox textBoxStopLoss;
        private System.Windows.Forms.Label labelStopLossConstantLabel;
        private System.Windows.Forms.Panel panelProfitTarget;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelProfitTarget;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanelTargetFilter;
        private System.Windows.Forms.RadioButton radioButtonTargetFilter;
        private System.Windows.Forms.ComboBox comboBoxTargetFilter;
        private System.Windows.Forms.CheckBox checkBoxProfitTarget;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.RadioButton radioButtonTargetConstant;
        private System.Windows.Forms.TextBox textBoxTarget;
        private System.Windows.Forms.Label labelTargetConstantLabel;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelDollarsPercent;
        private System.Windows.Forms.TabPage tabPageAdvanced;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelAdvanced;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelAdvancedExits;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanelExitStrategy;
        /// <summary>
        /// Disabled until an exit alert exists, and hidden when GuiEnvironment.OPTIMA is set.
        /// </summary>
        private System.Windows.Forms.RadioButton radioButtonExitStrategy;
        private System.Windows.Forms.Button buttonExitStrategyConfigure;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanelTrailingStopBars;
        private System.Windows.Forms.RadioButton radioButtonTrailingStopBars;
        private System.Windows.Forms.TextBox textBoxTrailingStopBars;
        private System.Windows.Forms.Label labelTrailingStopBars;
        private System.Windows.Forms.Label labelAdvancedExits;
        private System.Windows.Forms.RadioButton radioButtonNone;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanelTrailingStopPercent;
        private System.Windows.Forms.RadioButton radioButtonTrailingStopPercent;
        private System.Windows.Forms.TextBox textBoxTrailingStopPercent;
        private System.Windows.Forms.Label labelTrailingStopPercent;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelColumns;
        private System.Windows.Forms.Label labelColumnsInResults;
        private System.Windows.Forms.RadioButton radioButtonColumnsFromStrategy;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanelColumnsFavorites;
        private System.Windows.Forms.RadioButton radioButtonUseAllColumns;
        private System.Windows.Forms.TabPage tabPageSummary;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelSummary;
        private System.Windows.Forms.Label labelAdvancedExitValue;
        private System.Windows.Forms.Label labelAdvancedExit;
        private System.Windows.Forms.Label labelProfitTargetExitValue;
        private System.Windows.Forms.Label labelProfitTargetExit;
        private System.Windows.Forms.Label labelStopLossExitValue;
        private System.Windows.Forms.Label labelStopLossExit;
        private System.Windows.Forms.Label labelTimedExitValue;
        private System.Windows.Forms.Label labelTimedExit;
        private System.Windows.Forms.Label labelInitiateTrades;
        private System.Windows.Forms.Label labelInitiateTradesValue;
        private System.Windows.Forms.Label labelSummary;
        private System.Windows.Forms.CheckBox checkBoxWiggle;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelTestDays;
        private System.Windows.Forms.Label labelTestDaysMax;
        private System.Windows.Forms.Label labelTestDays;
        /// <summary>
        /// Number of test days, from 1 through the server day limit.
        /// </summary>
        private System.Windows.Forms.TrackBar trackBarTestDays;
        private System.Windows.Forms.Label labelTestDaysMin;
        private System.Windows.Forms.Label labelSummaryTestDays;
        private System.Windows.Forms.Label labelTestDaysValue;
    }
}
