/*
 * Lets the user pick a history range for either an alert window or a multi-strategy window, then
 * hands that range back to the window. The range has a newest bound, which is either Now or an
 * explicit date plus time, and an oldest bound, which is either a day count chosen from a list or
 * an explicit date plus time. Every change to a picker, the combo or a radio button runs
 * checkDateEntries. That method rebuilds the two combined date-times and enables OK only when the
 * range is consistent. OK then calls LoadSettings, which passes the bounds to the owning window.
 * When shown without being modal, the form is reused: closing it only hides it, and each time it
 * becomes visible it reloads its culture text, the day list and the allowed date range.
 */
using CyleNia.ZenbeLio.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using System.Xml;
using CyleNia.ZenbeLio;
using CyleNia.MiscSupport;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    public partial class HistoryTimeFrame : Form, ICultureListener
    {
        #region Private Variables

        DateTime _start = ServerFormats.Now;

        // the current time as the server says:
        DateTime _timeNow;
        /// <summary>
        /// Oldest bound computed by loadSettings when a day count is chosen: the server's today
        /// minus that many days.
        /// </summary>
        DateTime _end;

        /// <summary>
        /// _firstComboLoad makes the first fill of the day list select Today. _firstViewing makes
        /// only the first showing reset the start time to the server's current time.
        /// </summary>
        bool _isAlertForm,
            _firstComboLoad = true,
            _firstViewing = true;
        /// <summary>
        /// Combined date and time of the start pickers and of the end pickers, rebuilt on every
        /// checkDateEntries call. loadSettings reads whatever values the last validation left in
        /// them.
        /// </summary>
        DateTime _startDateTime;
        DateTime _endDateTime;
        /// <summary>
        /// Server date captured at the end of CultureChanged. Day-count choices are counted back
        /// from it, so it is refreshed each time the form is shown.
        /// </summary>
        DateTime _today;

        /// <summary>
        /// Source of the send manager used to ask for the oldest alert and the odds maker day
        /// limit, and of the login manager checked for demo mode.
        /// </summary>
        private CyleNia.ZenbeLio.Interfaces.IConnectionMaster _connectionMaster;

        /// <summary>
        /// Tooltip on OK and Cancel that explains a bad date range. checkDateEntries turns it on
        /// exactly when it disables OK.
        /// </summary>
        private ToolTip _okTip;

        //For internationalization
        List<XmlNode> _phrases, _commonPhrases, _endTimes;

        /// <summary>
        /// Combo index remembered by cboEndDays_SelectedIndexChanged, so that CultureChanged can
        /// reselect the same entry after it rebuilds the list.
        /// </summary>
        int _preserveIndex;
        private const float DEFAULT_FONT_SIZE = 8.25f;

        private string _currentLanguage,
            _config;

        // This form will contain dates that go into the history, 
        // but we don't want to change the history until we load the
        // settings of the added components.
        public ConfigHistory HistorySetting { get; set; }
        /// <summary>
        /// Range handed to an alert window. A null start means the Now option was chosen.
        /// loadSettings always fills the end.
        /// </summary>
        public struct ConfigHistory
        {
            public string itemConfig;
            public Nullable<DateTime> itemStart;
            public Nullable<DateTime> itemEnd;

            public ConfigHistory(string ConFig, Nullable<DateTime> StartTime, Nullable<DateTime> EndTime)
            {
                itemConfig = ConFig;
                itemStart = StartTime;
                itemEnd = EndTime;
            }
        }

        /// <summary>
        /// Only one of these two is set, depending on the type of the form passed to the
        /// constructor. _isAlertForm records which one.
        /// </summary>
        private AlertForm _alertForm;
        private MultiStrategy _multiStrategyForm;
        #endregion

        #region Public Variables and Methods
        /// <summary>
        /// Reset to false each time the form becomes visible, set true by OK and false by Cancel.
        /// It stays true even when LoadSettings returns early for a demo login.
        /// </summary>
        public bool ClickOK { get; set; }
        public string Config { get; set; }
        #endregion

        #region Private Methods
        /// <summary>
        /// The range is applied to candidateForm. Any object that is not an AlertForm is cast to
        /// MultiStrategy.
        /// </summary>
        public HistoryTimeFrame(IConnectionMaster connectionMaster, 
            string config, 
            object candidateForm)
        {
            _connectionMaster = connectionMaster;
            _config = config;
            Config = _config;
            if (candidateForm is AlertForm)
            {
                _isAlertForm = true;
                _alertForm = (AlertForm)candidateForm;
            }
            else
            {
                _isAlertForm = false;
                _multiStrategyForm = (MultiStrategy)candidateForm;
            }
            StartPosition = FormStartPosition.CenterParent;
            InitializeComponent();

            // InitializeForm
            StartPosition = FormStartPosition.CenterParent;
            Icon = GuiEnvironment.Icon;

            //Initialize internationalization variables 
            _phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "HISTORY_TIME_FRAME"), "PHRASES");
            _commonPhrases = XmlHelper.Node(GuiEnvironment.XmlConfig, "COMMON_PHRASES");
            _endTimes = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "HISTORY_TIME_FRAME"), "END_TIMES");

            // These tooltips stay on permanently and show which bound each picker and the day list
            // controls. The newest-alert text goes on the start controls and the oldest-alert text
            // on the end controls.
            ToolTip yy = new ToolTip();
            yy.SetToolTip(startDatePicker, XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "RECENT_ALERTS"), "TEXT", "***"));
            yy.SetToolTip(startTimePicker, XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "RECENT_ALERTS"), "TEXT", "***"));
            yy.SetToolTip(endDatePicker, XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "OLDEST_ALERTS"), "TEXT", "***"));
            yy.SetToolTip(endTimePicker, XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "OLDEST_ALERTS"), "TEXT", "***"));
            yy.SetToolTip(cboEndDays, XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "OLDEST_ALERTS"), "TEXT", "***"));

            _okTip = new ToolTip();

            _okTip.SetToolTip(btnOK, XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "ERROR_DATES"), "TEXT", "***"));
            _okTip.SetToolTip(btnCancel, XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "ERROR_DATES"), "TEXT", "***"));

            // Kept off until checkDateEntries finds an invalid range.
            _okTip.Active = false;

            // Sets the allowed date span before any dates are shown, so the pickers cannot offer
            // dates outside the available history.
            SetMinMaxDates();

            startTimePicker.Format = DateTimePickerFormat.Custom;
            endTimePicker.Format = DateTimePickerFormat.Custom;
            startDatePicker.Format = DateTimePickerFormat.Custom;
            endDatePicker.Format = DateTimePickerFormat.Custom;
            // This replaces the designer's fixed format. Military time uses the application's
            // alert format; otherwise the culture's short time pattern is used. CultureChanged
            // applies the same rule again for English.
            startTimePicker.CustomFormat = GuiEnvironment.ShowMilitaryTime ? 
                GuiEnvironment.AlertTimeShortFormat : 
                CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
            endTimePicker.CustomFormat = GuiEnvironment.ShowMilitaryTime ? 
                GuiEnvironment.AlertTimeShortFormat : 
                CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
            startDatePicker.CustomFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
            endDatePicker.CustomFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
            startTimePicker.Value = ServerFormats.Now;
            Font = GuiEnvironment.FontSettings;
            Shown += HistoryTimeFrame_Shown;
        }

        /// <summary>
        /// The range is recomputed when the form is shown, because the server time and the oldest
        /// alert may have moved since construction.
        /// </summary>
        private void HistoryTimeFrame_Shown(object sender, EventArgs e)
        {
            SetMinMaxDates();
        }

        /// <summary>
        /// Relabels the form and rebuilds the day list for the current language. It is also called
        /// each time the form becomes visible.
        /// </summary>
        public void CultureChanged()
        {
            _currentLanguage = GuiEnvironment.CultureManager.Current.TwoLetterISOLanguageName;

            // For languages other than English, the picker formats come from the phrase file
            // instead of the culture and military-time settings.
            if (!_currentLanguage.Equals("en"))
            {
                startTimePicker.CustomFormat = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "TIME_FORMAT"), "TEXT", "***");
                endTimePicker.CustomFormat = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "TIME_FORMAT"), "TEXT", "***");
                startDatePicker.CustomFormat = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "DATE_FORMAT"), "TEXT", "***");
                endDatePicker.CustomFormat = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "DATE_FORMAT"), "TEXT", "***");
            }
            else
            {
                startTimePicker.CustomFormat = GuiEnvironment.ShowMilitaryTime ? 
                    GuiEnvironment.AlertTimeShortFormat : 
                    CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
                endTimePicker.CustomFormat = GuiEnvironment.ShowMilitaryTime ? 
                    GuiEnvironment.AlertTimeShortFormat : 
                    CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
                startDatePicker.CustomFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
                endDatePicker.CustomFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
            }
            Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "WINDOW_TITLE"), "TEXT", "***");
            grpStart.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "START"), "TEXT", "***");
            grpEnd.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "END"), "TEXT", "***");
            rdoStartNow.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "NOW"), "TEXT", "***");
            btnOK.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_commonPhrases, "OK"), "TEXT", "***");
            btnCancel.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_commonPhrases, "CANCEL"), "TEXT", "***");

            // Clearing empties the selection as well. The selection is restored further down.
            cboEndDays.Items.Clear();
            
            // Builds indexes 0 to 14: Today, Yesterday, then past-days entries for 2 through 14.
            // The index of each entry equals its day count. extractDays relies on this for the two
            // entries that have no number.
            for (int i = 0; i < 15; i++)
            {
                string strText = "";
                if (i == 0)
                {
                    //Today
                    strText = XmlHelper.PropertyForCulture(XmlHelper.Node(_endTimes, "TODAY"), "TEXT", "***");
                    cboEndDays.Items.Add(strText);
                }
                else if (i == 1)
                {
                    //Yesterday
                    strText = XmlHelper.PropertyForCulture(XmlHelper.Node(_endTimes, "YESTERDAY"), "TEXT", "***");
                    cboEndDays.Items.Add(strText);
                }
                else
                {
                    //Days
                    strText = string.Format(XmlHelper.PropertyForCulture(XmlHelper.Node(_endTimes, "PAST_DAYS"), "TEXT", "***"), i);
                    cboEndDays.Items.Add(strText);
                }
            }
            // Index 15 is a 30-day entry, so its index no longer equals its count; extractDays
            // reads the 30 from the text instead.
            cboEndDays.Items.Add(string.Format(XmlHelper.PropertyForCulture(XmlHelper.Node(_endTimes, "PAST_DAYS"), "TEXT", "***"), 30));
            int DaysForOddsMaker = GuiEnvironment.
                GetGeneralInfo(_connectionMaster.SendManager).GetOddsMakerDays();
            // A 17th entry is added only when the odds maker allows more than 30 days. A limit of
            // 30 or less leaves the list at 16 entries.
            if (DaysForOddsMaker > 30)
            {
                cboEndDays.Items.Add(string.Format(XmlHelper.PropertyForCulture
                    (XmlHelper.Node(_endTimes, "PAST_DAYS"), "TEXT", "***"), DaysForOddsMaker));
            }
            if (_firstComboLoad)
            {
                cboEndDays.SelectedIndex = 0;
                _firstComboLoad = false;
            }
            else if(rdoEndDays.Checked)
            {
                // Setting the index runs cboEndDays_SelectedIndexChanged, which validates the
                // range because the day-count option is already checked.
                cboEndDays.SelectedIndex = _preserveIndex;
            }
            else
            { 
                // Setting the index also runs cboEndDays_SelectedIndexChanged, which checks the
                // day-count option. Checking rdoEndDateTime again afterwards keeps the user's
                // explicit end date as the selected choice.
                cboEndDays.SelectedIndex = _preserveIndex;
                rdoEndDateTime.Checked = true;
            }

            _today = ServerFormats.Today;
        }

        /// <summary>
        /// Gives both date pickers the same allowed span: from the oldest alert, or 65 days back,
        /// up to one day past the server's current time.
        /// </summary>
        private void SetMinMaxDates()
        {
            // Truncate to whole seconds.
            _timeNow = GuiEnvironment.Truncate(ServerFormats.Now, TimeSpan.TicksPerSecond);

            // Example: with server time at noon on a given day, the latest date that can be picked
            // is noon on the following day.
            startDatePicker.MaxDate = _timeNow.AddDays(1); 
            Nullable<DateTime> oldestAlert = GuiEnvironment.
                GetGeneralInfo(_connectionMaster.SendManager).GetOldestAlert();

            // Without a known oldest alert, allow 65 days back.
            if (oldestAlert.HasValue)
            {
                startDatePicker.MinDate = (DateTime)oldestAlert;
            }
            else
            {
                startDatePicker.MinDate = startDatePicker.MaxDate.AddDays(-65);
            }
            endDatePicker.MaxDate = startDatePicker.MaxDate;
            endDatePicker.MinDate = startDatePicker.MinDate;
        
        }

        /// <summary>
        /// Chooses one of four start and end combinations and sends it to the owning window. For an
        /// alert window, it also stores the same values, with the configuration, in HistorySetting;
        /// for a multi-strategy window, HistorySetting is left unchanged. A Now start is passed as
        /// null.
        /// </summary>
        private void loadSettings()
        {
            if (rdoStartNow.Checked)
            {
                if (rdoEndDays.Checked)
                {
                    // Example: choosing Yesterday gives extractDays 1, so _end becomes _today
                    // minus one day.
                    _end = _today.AddDays(((extractDays(cboEndDays.SelectedItem)) * -1));
                    if (_isAlertForm)
                    {
                        _alertForm.SetConfigHistory(_config, null, _end);
                        ConfigHistory ConfigHistory = new ConfigHistory(_config, null, _end);
                        HistorySetting = ConfigHistory;
                    }
                    else
                    {
                        _multiStrategyForm.SetConfigHistory(null, _end);
                    }
                }
                else  if (rdoEndDateTime.Checked)
                {
                    if(_isAlertForm)
                    {
                        _alertForm.SetConfigHistory(_config, null, _endDateTime);
                        ConfigHistory ConfigHistory = new ConfigHistory(_config, null, _endDateTime);
                        HistorySetting = ConfigHistory;
                    }
                    else
                    {
                        _multiStrategyForm.SetConfigHistory(null, _endDateTime);
                    }
                }
            }
            else if (rdoStartDates.Checked)
            {
                if (rdoEndDays.Checked)
                {
                    _end = _today.AddDays(((extractDays(cboEndDays.SelectedItem)) * -1));
                    if (_isAlertForm)
                    {
                        _alertForm.SetConfigHistory(_config, _startDateTime, _end);
                        ConfigHistory ConfigHistory = new ConfigHistory(_config, _startDateTime, _end);
                        HistorySetting = ConfigHistory;
                    }
                    else
                    {
                        _multiStrategyForm.SetConfigHistory(_startDateTime, _end);
                    }
                }
                else if (rdoEndDateTime.Checked)
                {
                    if (_isAlertForm)
                    {
                        _alertForm.SetConfigHistory(_config, _startDateTime, _endDateTime);
                        ConfigHistory ConfigHistory = new ConfigHistory(_config, _startDateTime, _endDateTime);
                        HistorySetting = ConfigHistory;
                    }
                    else
                    {
                        _multiStrategyForm.SetConfigHistory(_startDateTime, _endDateTime);
                    }
                }
            }
        }

        /// <summary>
        /// The only validator. It rebuilds _startDateTime and _endDateTime by joining each date
        /// picker's date with its time picker's hour, minute and second, then enables OK only for a
        /// usable range. The start is the newest bound and the end the oldest, so a valid range
        /// needs the end before the start.
        /// </summary>
        private void checkDateEntries()
        {
            _startDateTime = new DateTime(startDatePicker.Value.Year, startDatePicker.Value.Month, startDatePicker.Value.Day,
                                            startTimePicker.Value.Hour, startTimePicker.Value.Minute, startTimePicker.Value.Second);
            _endDateTime = new DateTime(endDatePicker.Value.Year, endDatePicker.Value.Month, endDatePicker.Value.Day,
                                            endTimePicker.Value.Hour, endTimePicker.Value.Minute, endTimePicker.Value.Second);
            if (rdoStartNow.Checked)
            {
                // Now combined with a day count is always accepted, because every count in the
                // list reaches back from today.
                if (rdoEndDays.Checked)
                {
                    btnOK.Enabled = true;
                    _okTip.Active = false;
                }
                else
                {
                    // With a Now start, an explicit end only has to not lie in the server's
                    // future.
                    if (_endDateTime > ServerFormats.Now)
                    {
                        btnOK.Enabled = false;
                        _okTip.Active = true;
                    }
                    else
                    {
                        btnOK.Enabled = true;
                        _okTip.Active = false;
                    }
                }
            }
            else if (rdoStartDates.Checked)
            {
                if (rdoEndDays.Checked)
                {
                    DateTime end = new DateTime();
                    // With no selected entry, the end is set to the day after _today. This lies
                    // after most starts, so OK is usually disabled until an entry is chosen.
                    if (cboEndDays.SelectedItem == null)
                    {
                        end = _today.AddDays(1);
                    }
                    else
                    {
                        // Example: the start is 09:30 today and Yesterday is chosen. The end is
                        // _today minus 1 day, which is earlier than the start, so OK is enabled.
                        end = _today.AddDays(((extractDays(cboEndDays.SelectedItem)) * -1));
                    }
                    if (end > _startDateTime)
                    {
                        //Error
                        btnOK.Enabled = false;
                        _okTip.Active = true;
                    }
                    else
                    {
                        btnOK.Enabled = true;
                        _okTip.Active = false;
                    }
                }
                else if (rdoEndDateTime.Checked)
                {
                    // The end must be strictly earlier than the start. An end after the start and
                    // an end equal to it both disable OK.
                    if (_endDateTime > _startDateTime)
                    {
                        //Error
                        btnOK.Enabled = false;
                        _okTip.Active = true;
                    }
                    else if (_endDateTime == _startDateTime)
                    {
                        //Error
                        btnOK.Enabled = false;
                        _okTip.Active = true;
                    }
                    else
                    {
                        btnOK.Enabled = true;
                        _okTip.Active = false;
                    }
                }
            }
        }
        /// <summary>
        /// Editing a picker selects its radio option. Checking that radio raises CheckedChanged,
        /// which already validates, so validation is called directly only when the option was
        /// already selected. The other three picker handlers follow the same pattern.
        /// </summary>
        private void endDatePicker_ValueChanged(object sender, EventArgs e)
        {
            if (!rdoEndDateTime.Checked)
                rdoEndDateTime.Checked = true;
            else
                checkDateEntries();
        }

        private void endTimePicker_ValueChanged(object sender, EventArgs e)
        {
            if (!rdoEndDateTime.Checked)
                rdoEndDateTime.Checked = true;
            else
                checkDateEntries();
        }

        private void startDatePicker_ValueChanged(object sender, EventArgs e)
        {
            if (!rdoStartDates.Checked)
                rdoStartDates.Checked = true;
            else
                checkDateEntries();
        }

        private void startTimePicker_ValueChanged(object sender, EventArgs e)
        {
            if (!rdoStartDates.Checked)
                rdoStartDates.Checked = true;
            else
                checkDateEntries();
        }

        private void cboEndDays_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Stored before the radio is switched, so that CultureChanged can restore this choice
            // later.
            _preserveIndex = cboEndDays.SelectedIndex;
            if (!rdoEndDays.Checked)
                rdoEndDays.Checked = true;
            else
                checkDateEntries();
        }

        /// <summary>
        /// Each click fires CheckedChanged on both the radio being cleared and the one being
        /// checked, so validation runs twice. The second run sees the final state.
        /// </summary>
        private void rdoStartNow_CheckedChanged(object sender, EventArgs e) { checkDateEntries(); }
        private void rdoStartDates_CheckedChanged(object sender, EventArgs e) { checkDateEntries(); }
        private void rdoEndDays_CheckedChanged(object sender, EventArgs e) { checkDateEntries(); }
        private void rdoEndDateTime_CheckedChanged(object sender, EventArgs e) { checkDateEntries(); }

        /// <summary>
        /// loadSettings reads _startDateTime and _endDateTime, which were left by the last
        /// validation. OK is only enabled while that validation passes.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e) 
        {
            ClickOK = true;
            LoadSettings();
            // Shown modal, the button's DialogResult ends the dialog; Mono leaves every other window disabled after a modal Hide.
            if (!Modal) Hide();
        }
        /// <summary>
        /// Prepares the owning window before the range is sent. A multi-strategy window gets
        /// Finished reset to 0 and getNumberSelectedStrategies called. An alert window is marked as
        /// using history. A demo login returns before anything is applied.
        /// </summary>
        public void LoadSettings()
        {
            if (_connectionMaster.LoginManager.IsDemo)
                return;
            if (!_isAlertForm)
            {
                _multiStrategyForm.Finished = 0;
                _multiStrategyForm.getNumberSelectedStrategies();
            }
            else
            {
                _alertForm.CurrentlyUsingHistory = true;
            }
            loadSettings();
        }
        /// <summary>
        /// Leaves the owning window unchanged; only ClickOK records the cancel.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e) 
        {
            ClickOK = false;
            if (!Modal) Hide();
        }

        /// <summary>
        /// When the form is not modal, closing hides it and cancels the close, so the same instance
        /// and its choices survive to be shown again.
        /// </summary>
        private void HistoryTimeFrame_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A modal dialog is only hidden by closing anyway.
            if (Modal) return;
            this.Hide();
            e.Cancel = true;
        }

        /// <summary>
        /// Each showing resets ClickOK, rebuilds the culture text and day list, and takes the
        /// current Config as the configuration for loadSettings. Callers can therefore change
        /// Config between showings. The allowed date span is recalculated last.
        /// </summary>
        private void HistoryTimeFrame_VisibleChanged(object sender, EventArgs e)
        {
            if (this.Visible)
            {
                ClickOK = false;
                this.CultureChanged();
                 _config = Config;
                
                Font = GuiEnvironment.FontSettings;
                if (_firstViewing)
                {
                    _start = ServerFormats.Now;
                    startTimePicker.Value = ServerFormats.Now;
                    _firstViewing = false;
                }
                SetMinMaxDates();
            }
        }

        /// <summary>
        /// All digits in the entry's text are joined into one number, so the count is correct only
        /// when the phrase text itself has no other digits. For example, an entry for 14 days gives
        /// 14.
        /// </summary>
        private int extractDays(Object obj)
        {
            string digits = System.Text.RegularExpressions.Regex.Replace((string)obj, "[^0-9]", "");
            // Today and Yesterday (or a phrase without its number) hold no digits: the chosen place in the list is the count.
            return digits == "" ? cboEndDays.SelectedIndex : Convert.ToInt32(digits);
        }
        #endregion
    }
}
