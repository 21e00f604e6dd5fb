/*
 * Collects the fields of one price alert, keeps a live quote for the chosen symbol, and builds a
 * LimitAlert from the current control values. Each input handler calls UpdateEnabledStatus, which
 * rebuilds the direction text and the summary and enables Save. Symbol changes also call
 * FollowSymbol, which replaces the one streaming TopListRequest. Rows come back through OnRowData,
 * are moved to the UI thread, are dropped unless their token matches _liveData, and then update
 * _currentPrice and the quote label. The sequence is: the constructor builds the controls, the
 * caller sets properties, Shown fills in a remembered strategy, and FormClosing cancels the
 * stream.
 */
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using System;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using System.Collections.Generic;
using CyleNia.XML;

namespace CyleNia.TIProGUI.LimitAlerts
{
    /// <summary>
    /// Dialog for creating or editing one price alert. The caller sets the public properties, shows
    /// the form and reads LimitAlert when DialogResult is OK. While open, it streams a live quote
    /// for the chosen symbol.
    /// </summary>
    public class LimitAlertCreateForm : System.Windows.Forms.Form, TopListRequest.Listener
    {
        /// <summary>
        /// Copied unchanged into LimitAlert.Id. The form never reads or sets it otherwise.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Optional timestamps supplied by the caller. The form never fills them itself, and
        /// GetLimitAlertFromGui copies only the ones that are set.
        /// </summary>
        public DateTime? Creation { get; set; }
        public DateTime? Updated { get; set; }

        /// <summary>
        /// Created and placed in the constructor. Symbol forwards to it, so validation, the
        /// summary, the live stream and the built alert all read the symbol through this control.
        /// </summary>
        private SymbolLookupB _symbolLookup;
        private string Symbol
        {
            get
            {
                // Returned untrimmed. FollowSymbol trims its own copy, but FormIsValid and the
                // built alert use this value as the control reports it.
                return _symbolLookup.GetSymbol();
            }
        }

        /// <summary>
        /// Token of the one streaming request in flight, or null when no symbol is being followed.
        /// Callbacks compare their token with it to discard data from replaced or cancelled
        /// requests.
        /// </summary>
        private TopListRequest.Token _liveData;
        /// <summary>
        /// Latest quote above zero. It is null before the first tick, after a tick of zero or
        /// below, and right after the symbol changes.
        /// </summary>
        private double? _currentPrice = null;

        private FontManager _fontManager;
        /// <summary>
        /// The default size in points handed to FontManager in the constructor.
        /// </summary>
        private const float DEFAULT_FONT_SIZE = 8.25f;

        /// <summary>
        /// Resolved once when the form is created. The first send and every resend after a
        /// disconnect both go through it.
        /// </summary>
        private readonly ISendManager _sendManager = GuiEnvironment.FindConnectionMaster("").SendManager;

        /// <summary>
        /// Returns -1 when the text does not parse. FormIsValid and UpdateCurrentPrice treat -1 as
        /// "no price", so a typed value of -1 also counts as invalid.
        /// </summary>
        public double Price
        {
            get
            {
                double price = -1;
                // Double.TryParse uses the current culture, so decimal and group separators follow
                // the user's number format. For example, text such as "abc" fails and returns -1.
                if (Double.TryParse(textBoxPrice.Text, out price))
                {
                    return price;
                }
                else
                {
                    return -1;
                }
            }
            set
            {
                // Setting -1 writes text that parses back to -1, which the form then treats as
                // having no valid price.
                textBoxPrice.Text = value.ToString();
            }
        }

        public Boolean IsLong
        {
            get
            {
                // Checked means the alert fires when the price rises to the target, and unchecked
                // means it falls to it. The designer starts it checked, so new alerts default to
                // rising.
                return checkBoxIsLong.Checked;
            }
            set
            {
                checkBoxIsLong.Checked = value;
            }
        }

        /// <summary>
        /// The setter writes both radio buttons. Neither starts checked, so this reads false until
        /// it is set or the user picks a side.
        /// </summary>
        public bool LongAfter
        {
            get
            {
                return radioButtonSideLong.Checked;
            }
            set
            {
                radioButtonSideLong.Checked = value;
                radioButtonSideShort.Checked = !value;
            }
        }

        /// <summary>
        /// Returns null, not -1, when the box is blank or does not parse. The summary then leaves
        /// out the "unless" clause.
        /// </summary>
        public double? InvalidPrice
        {
            get
            {
                double invalidPrice = -1;
                if (Double.TryParse(textBoxInvalidPrice.Text, out invalidPrice))
                {
                    return invalidPrice;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                // A null value clears the box, because an empty nullable's ToString gives no text,
                // so the getter reads null again.
                textBoxInvalidPrice.Text = value.ToString();
            }
        }

        public Boolean AfterHours
        {
            get
            {
                // The designer starts this checked, so new alerts trigger after hours unless the
                // caller or the user clears it.
                return checkBoxAfterHours.Checked;
            }
            set
            {
                checkBoxAfterHours.Checked = value;
            }
        }



        /// <summary>
        /// Takes the date from one picker and the time of day from the other. It is null whenever
        /// the expiration box is unchecked, whatever the pickers show.
        /// </summary>
        public DateTime? Expires
        {
            get
            {
                if (checkBoxExpiration.Checked)
                {
                    // Milliseconds are dropped, and the result's Kind is Unspecified because it is
                    // built from its parts.
                    DateTime newDate = new DateTime(dateTimePickerExpirationDate.Value.Year, dateTimePickerExpirationDate.Value.Month, dateTimePickerExpirationDate.Value.Day,
                        dateTimePickerExpirationTime.Value.Hour, dateTimePickerExpirationTime.Value.Minute, dateTimePickerExpirationTime.Value.Second);

                    return newDate;
                }
                else
                {
                    return null;
                }
            }
            // Setting null leaves the checkbox and pickers as they are, so it never clears an
            // expiration that is already shown.
            set
            {
                if (value!=null)
                {
                    checkBoxExpiration.Checked = true;
                    // Both pickers receive the full value. Each shows only its own part because of
                    // its Format (Short date or Time).
                    dateTimePickerExpirationDate.Value = (DateTime)value;
                    dateTimePickerExpirationTime.Value = (DateTime)value;
                    // Enables the pickers and refreshes the summary, on top of any CheckedChanged
                    // or ValueChanged handlers these assignments raise.
                    UpdateEnabledStatus();
                }
            }
        }

        public string Notes
        {
            get
            {
                return _notesTextBox.Text;
            }
            set
            {
                _notesTextBox.Text = value;
            }
        }

        /// <summary>
        /// Returns the Tag of the selected item. The first item has an empty Tag, so "no strategy"
        /// and "nothing selected" both give "".
        /// </summary>
        public string MoneyMachineStrategy
        {
            get
            {
                // The Tag is the stored value: RuleName for rule items and ONLY_LONG or ONLY_SHORT
                // for the fixed items. The shown title is never returned.
                if (comboBoxMoneyMachineStrategy.SelectedItem != null)
                {
                    return ((ComboBoxItem)comboBoxMoneyMachineStrategy.SelectedItem).Tag.ToString();
                }
                else
                {
                    return "";
                }
            }
            set
            {
                // The combo is filled at the end of the constructor, so this setter can find items
                // only when it is called after construction.
                SetMoneyMachineStrategy(value);
            }
        }



        public string WindowName
        {
            get
            {
                // Besides being the visible title, buttonSave_Click and the Shown handler both
                // test it for "Edit" to tell an edit from a new alert.
                return Text;
            }
            set
            {
                Text = value;
            }
        }

        public LimitAlert LimitAlert
        {
            get
            {
                return GetLimitAlertFromGui();
            }
        }

        private WatermarkTextBox _textBoxSymbol = new WatermarkTextBox();
        /// <summary>
        /// Built in code rather than by the designer. The constructor configures it and adds it to
        /// the grid.
        /// </summary>
        private WatermarkTextBox _notesTextBox = new WatermarkTextBox();

        /// <summary>
        /// The order matters here. The font is chosen before the symbol box is built, because that
        /// box copies Font. The symbol is set before UpdateEnabledStatus so the first summary uses
        /// it.
        /// </summary>
        public LimitAlertCreateForm(string initialSymbol)
        {

            // The designer controls must exist before any of the setup below touches them.
            InitializeComponent();

            Icon = GuiEnvironment.Icon;
            MinimizeBox = false;

            // The watermark shows while the box is empty. labelNotes in column 0 also labels it.
            _notesTextBox.WatermarkText = "Notes";

            _notesTextBox.Multiline = true;
            _notesTextBox.Dock = DockStyle.Fill;
            // Row 8, column 1 sits beside labelNotes. Row 8 is the only percent-sized row, so the
            // notes box takes the spare height.
            tableLayoutPanelGrid.Controls.Add(_notesTextBox, 1, 8);

            _fontManager = new FontManager(this, DEFAULT_FONT_SIZE);
            _fontManager.selectTheFont();


            // All three settings fall back to "" or -1 when the SYMBOL_LOOKUP node or property is
            // absent.
            string apiUrl = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "SYMBOL_LOOKUP"), "API_URL", "");

            int symbolLimit = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "SYMBOL_LOOKUP"), "SYMBOL_LIMIT", -1);

            int keyStrokePause = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "SYMBOL_LOOKUP"), "KEYSTROKE_PAUSE", -1);

            // The concrete lookup control is built here. Every later use goes through the field's
            // declared type.
            _symbolLookup = new SymbolLookupTextBox()
            {
                ApiUrl = apiUrl,
                SymbolLimit = symbolLimit,
                KeyStrokePause = keyStrokePause,
                FontSize = Font.SizeInPoints,
                TextBoxFont = Font
            };

            // Row 0, column 1, beside labelSymbol.
            tableLayoutPanelGrid.Controls.Add(_symbolLookup, 1, 0);
            _symbolLookup.Size = new System.Drawing.Size(60, 20);
            _symbolLookup.Margin = new Padding(3, 3, 3, 3);
            // Called after Size is set, so whatever height it chooses is not overwritten by the
            // 20-pixel height above.
            _symbolLookup.AutoSetHeight();
            // The selected symbol passed with the event is ignored by SetSymbol, which reads
            // Symbol back from the control.
            _symbolLookup.symbolSelected += SetSymbol;
            // An emptied or retyped symbol box is checked again (Save stays off without a symbol).
            _symbolLookup.symbolTextValidated += isMatch => _textBoxSymbol_TextChanged(_symbolLookup, EventArgs.Empty);


            // Only a non-null symbol is preset. UpdateEnabledStatus runs next either way, so the
            // first summary reflects whatever the control now holds.
            if (initialSymbol != null)
            {
                _symbolLookup.SetSymbol(initialSymbol, false, false);
            }

            UpdateEnabledStatus();
            // Sizes the status label once here, because Resize fires only on later size changes.
            FixStatusLabel();

            Resize += new EventHandler(LimitAlertCreateForm_Resize);

            // Cancels the live stream when the form closes, whatever way it is closed.
            FormClosing += new System.Windows.Forms.FormClosingEventHandler(LimitAlertCreateForm_FormClosing);

            // Runs after the first summary, so the pickers' ValueChanged handlers refresh the
            // summary again if the values change.
            SetDefaultExpirationTime();

            // CenterParent takes effect when the form is shown with ShowDialog and an owner.
            StartPosition = FormStartPosition.CenterParent;

            // Gives the price box the initial focus, although the symbol box is first in tab
            // order.
            textBoxPrice.Select();

            // Runs after the lookup and notes controls are in the grid, so they get places in the
            // tab sequence.
            SetTabOrder();

            // Filled last. A caller that sets MoneyMachineStrategy after construction therefore
            // finds the items present.
            LoadMoneyMachineStrategies();

        }

        /// <summary>
        /// The empty item comes first so that "" maps to a real entry. Only rules with
        /// UsePriceAlertsForEntry are listed, followed by the two fixed side options.
        /// </summary>
        private void LoadMoneyMachineStrategies()
        {
            comboBoxMoneyMachineStrategy.Items.Add(new ComboBoxItem("", ""));
            // FindAll keeps the list's order, so rules appear in the order GlobalDataSettings
            // holds them.
            foreach (MoneyMachineTradingRule rule in GlobalDataSettings.MoneyMachineTradingRules.FindAll(x =>x.UsePriceAlertsForEntry))
            {
                // Shows RuleTitle but stores RuleName as the Tag, which is the value saved with
                // the alert.
                comboBoxMoneyMachineStrategy.Items.Add(new ComboBoxItem(rule.RuleTitle, rule.RuleName));
            }
            // The two fixed choices always follow the rules, whatever rules are configured.
            comboBoxMoneyMachineStrategy.Items.Add(new ComboBoxItem("Only Long", "ONLY_LONG"));
            comboBoxMoneyMachineStrategy.Items.Add(new ComboBoxItem("Only Short", "ONLY_SHORT"));


        }

        /// <summary>
        /// Matches on Tag, not on the shown title. If Tags repeat, the last match wins. An unknown
        /// name clears the selection, and the getter then returns "".
        /// </summary>
        private void SetMoneyMachineStrategy(string ruleName)
        {
            ComboBoxItem item = null;
            foreach (ComboBoxItem combo in comboBoxMoneyMachineStrategy.Items)
            {
                if (combo.Tag.ToString() == ruleName)
                {
                    item = combo;
                }
            }
            
            if (item!=null)
            {
                comboBoxMoneyMachineStrategy.SelectedItem = item;
            }
            else
            {
                comboBoxMoneyMachineStrategy.SelectedItem = null;
            }
        }

        private void SetTabOrder()
        {
             // Panels take one tab index each, and their children keep their designer order inside
             // them. The expiration pickers have TabStop off, so Tab reaches only the expiration
             // checkbox.
             _symbolLookup.TabIndex = 0;
             flowLayoutPanelAlertPrice.TabIndex = 1;
             checkBoxIsLong.TabIndex = 2;
             flowLayoutPanelSide.TabIndex = 3;
             flowLayoutPanelExpiration.TabIndex = 4;
             textBoxInvalidPrice.TabIndex = 5;
             comboBoxMoneyMachineStrategy.TabIndex = 6;
             _notesTextBox.TabIndex = 7;
             flowLayoutPanelButtons.TabIndex = 8;
        }

        /// <summary>
        /// Passing null to FollowSymbol cancels the live stream, so no further quotes reach a
        /// closed form.
        /// </summary>
        private void LimitAlertCreateForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Detaching SetSymbol before calling FollowSymbol(null) keeps a late selection event
            // from starting a new stream on a closing form.
            _symbolLookup.symbolSelected -= SetSymbol;
            _symbolLookup.UnsubscribeEvents();

            FollowSymbol(null);
        }

        /// <summary>
        /// Also reached from the symbolTextValidated lambda. Both arguments are unused.
        /// </summary>
        private void _textBoxSymbol_TextChanged(object sender, EventArgs e)
        {
            UpdateEnabledStatus();
            FollowSymbol(Symbol);
        }

        /// <summary>
        /// The argument is ignored so that both the selection path and the text path read the
        /// symbol from the same source.
        /// </summary>
        private void SetSymbol(string symbol)
        {
            UpdateEnabledStatus();
            FollowSymbol(Symbol);
        }

        /// <summary>
        /// Keeps at most one live request, for the trimmed symbol. The same symbol returns early so
        /// the stream is not restarted on every keystroke. A new symbol clears the old price first,
        /// so a stale quote is never shown against it. A null or empty symbol stops following.
        /// </summary>
        private void FollowSymbol(string symbol)
        {
            if (symbol!=null)
            {
                // Trimming lets a symbol with surrounding spaces match the running request, and it
                // is sent without the spaces.
                symbol = symbol.Trim();
            }
            // When no stream exists this check is skipped. A null symbol with no stream therefore
            // falls through to the stop branch below.
            if(_liveData!=null && _liveData.GetRequest().SingleSymbol == symbol)
            {
                return;
            }
            if (_liveData != null)
            {
                _liveData.Cancel();
            }
            // Clearing first means the quote label and the immediate-trigger warning stay blank
            // until the first tick for the new symbol.
            _currentPrice = null;
            UpdateCurrentPrice();
            UpdateEnabledStatus();

            // Nothing is sent here. Setting _liveData to null makes every earlier token stale for
            // the callbacks.
            if (symbol == null || "" == symbol)
            {
                _liveData = null;
                return;
            }

            TopListRequest r = new TopListRequest();
            // Streams one symbol with only the Price column added. The stream is live only, with
            // no database fill and no outside-hours data.
            r.OutsideMarketHours = false;
            r.SingleSymbol = symbol;
            r.Streaming = true;
            r.UseDatabase = false;
            r.AddExtraColumn("Price");
            // This form is the listener, so rows and disconnects come back through the interface
            // methods below. The returned token becomes the current one.
            _liveData = r.Send(_sendManager, this, null);
        }

        void TopListRequest.Listener.OnRowData(List<RowData> rows,
            DateTime? start, DateTime? end, TopListRequest.Token token)
        {
            // Callbacks may arrive off the UI thread. The token check drops rows from a request
            // that was already cancelled or replaced.
            MiscHelper.BeginInvokeIfRequired(this, delegate ()
            {
                if (token != _liveData)
                {
                    return;
                }
                // The timestamp is set for every accepted batch, even one that is then ignored for
                // its row count.
                token.GetRequest().LastUpdate = DateTime.Now;
                // A single-symbol request should give exactly one row. Anything else is ignored
                // and the last price is kept.
                if (rows.Count != 1)
                {
                    // We didn't ask for a list.  Why did we get one?
                    return;
                }
                // QuoteTickReceived stores the price and rebuilds the summary and warning.
                // UpdateCurrentPrice then redraws the quote label with the gap.
                QuoteTickReceived(rows[0]);
                UpdateCurrentPrice();

            });
        }
        /// <summary>
        /// Metadata is not used by this form. The empty body satisfies the listener interface.
        /// </summary>
        void TopListRequest.Listener.OnMetaData(TopListRequest.Token token)
        {
        }
        /// <summary>
        /// On disconnect, the same request is sent again and its new token replaces the old one.
        /// This happens only while that request is still the current one.
        /// </summary>
        void TopListRequest.Listener.OnDisconnect(TopListRequest.Token token)
        {
            MiscHelper.BeginInvokeIfRequired(this, delegate ()
            {
                if (token != _liveData)
                {
                    return;
                }
                // Reuses the same request object, so the symbol and the Price column stay the
                // same. The new token replaces the old one so that later rows pass the check.
                _liveData = token.GetRequest().Send(_sendManager, this, null);
            });
        }

        /// <summary>
        /// A price of zero or below counts as no quote. That hides the "Currently" text and turns
        /// off the immediate-trigger warning.
        /// </summary>
        private void QuoteTickReceived(RowData data)
        {
            // Only a value above zero is kept, whatever GetPrice returns for the row.
            double price = CommonAlertFields.GetPrice(data, 0);
            if (price <= 0)
            {
                _currentPrice = null;
            }
            else
            {
                _currentPrice = price;
            }

            UpdateEnabledStatus();
        }


        /// <summary>
        /// Shows the quote and how far the alert price is from it. For example, an alert at 10.50
        /// with a quote of 10.00 shows "Currently: 10.00 (+0.50)". A negative gap already carries
        /// its own minus sign, so no sign is added.
        /// </summary>
        private void UpdateCurrentPrice()
        {

            if (_currentPrice != null)
            {
                // N2 formats with two decimals and the current culture's group separator. For
                // example, 1234.5 shows as 1,234.50 under a culture that uses commas.
                labelCurrentPrice.Text = "Currently: " + ((double)_currentPrice).ToString("N2");

                // When the alert price is -1, only the quote is shown, with no gap.
                if (Price != -1)
                {
                    double priceDiff = Price - (double)_currentPrice;
                    // A zero gap keeps the plus sign. For example, 10.00 against 10.00 shows
                    // (+0.00), and 9.75 against 10.00 shows (-0.25).
                    string sign = "+";
                    if (priceDiff < 0)
                    {
                        sign = "";
                    }

                    labelCurrentPrice.Text = labelCurrentPrice.Text +
                    " (" + sign + priceDiff.ToString("N2") + ")";
                }
            }
            else
            {
                // No quote means a blank label, not a zero.
                labelCurrentPrice.Text = "";
            }
        }

        /// <summary>
        /// The default expiry is five minutes before the market close. Once that has passed, it
        /// moves to a later day: Friday adds 3 days and Saturday adds 2, to reach Monday, and any
        /// other day adds 1. For example, Friday at 16:30 with a 16:00 close gives Monday 15:55.
        /// Only the pickers are filled; the expiration checkbox is not checked.
        /// </summary>
        private void SetDefaultExpirationTime()
        {
            DateTime marketCloseTime = GuiEnvironment.GetMarketCloseLocalTime(null);
            DateTime now = ServerFormats.Now;

            // For example, a 16:00 close gives 15:55.
            DateTime chosenOptionExpiration = marketCloseTime.AddMinutes(-5);

            // Before that moment the default stays on the close's own day. Only after it does the
            // date move forward.
            if (now > chosenOptionExpiration)
            {
                if (now.DayOfWeek == DayOfWeek.Friday)
                {
                    //set to monday
                    chosenOptionExpiration = chosenOptionExpiration.AddDays(3);
                }
                else if (now.DayOfWeek == DayOfWeek.Saturday)
                {
                    //set to monday
                    chosenOptionExpiration = chosenOptionExpiration.AddDays(2);
                }
                else
                {
                    //set to tomorrow
                    chosenOptionExpiration = chosenOptionExpiration.AddDays(1);
                }
            }

            dateTimePickerExpirationDate.Value = chosenOptionExpiration;
            dateTimePickerExpirationTime.Value = chosenOptionExpiration;

        }

        private void LimitAlertCreateForm_Resize(object sender, EventArgs e)
        {
            // Keeps the status label's maximum width equal to the grid's width.
            FixStatusLabel();
        }
        /// <summary>
        /// A zero height in MaximumSize leaves the height free while capping the width. The status
        /// text then wraps within the grid, and it is recalculated on every resize.
        /// </summary>
        private void FixStatusLabel()
        {
            labelStatus.MaximumSize = new System.Drawing.Size(tableLayoutPanelGrid.Width, 0);
            labelStatus.AutoSize = true;
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // Cancel leaves the remembered strategy in GuiEnvironment untouched.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// The strategy is remembered only for new alerts, judged by a title without "Edit". The
        /// Shown handler reuses it for the next new alert.
        /// </summary>
        private void buttonSave_Click(object sender, EventArgs e)
        {
            if (!WindowName.Contains("Edit"))
            {
                GuiEnvironment.LastPriceAlertMoneyMachineStrategy = MoneyMachineStrategy;
            }
            // OK is what tells the caller to read LimitAlert.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Builds a new object each time it is read. Creation and Updated are copied only when the
        /// caller set them, so otherwise the alert keeps its own defaults.
        /// </summary>
        private LimitAlert GetLimitAlertFromGui()
        {
            LimitAlert alert = new LimitAlert();
            // Every field is read through the public properties, so the same sentinels carry over.
            // Price may be -1, InvalidPrice and Expires may be null, and MoneyMachineStrategy may
            // be empty.
            alert.Symbol = Symbol;
            alert.Price = Price;
            alert.InvalidPrice = InvalidPrice;
            alert.IsLong = IsLong;
            alert.LongAfter = LongAfter;
            alert.Expires = Expires;
            alert.AfterHours = AfterHours;
            alert.Notes = Notes;
            alert.MoneyMachineStrategy = MoneyMachineStrategy;
            alert.Id = Id;
            
            if (Creation!=null)
            {
                alert.Created = (DateTime)Creation;
            }

            if (Updated != null)
            {
                alert.Updated = (DateTime)Updated;
            }

           
            return alert;
        }

        /// <summary>
        /// Runs after every input change. It rebuilds the direction text and the summary, and
        /// enables Save only when both price and symbol are valid. A bad price is reported ahead of
        /// a bad symbol.
        /// </summary>
        private void UpdateEnabledStatus()
        {
            // The pickers follow the checkbox on every refresh, including the constructor's first
            // call.
            dateTimePickerExpirationDate.Enabled = checkBoxExpiration.Checked;
            dateTimePickerExpirationTime.Enabled = checkBoxExpiration.Checked;

            if (FormIsValid())
            {
                if (IsLong)
                {
                    // For example, symbol X with a price of 10.5 on a rising alert gives "(Price
                    // of X rises to $10.50)".
                    checkBoxIsLong.Text = "(Price of " + Symbol + " rises to $" + Price.ToString("N2") + ")";
                   
                    labelStatus.Text = "Alert if price of " + Symbol + " rises to $" + Price.ToString("N2");
                    if (Expires != null)
                    {
                        // hh with tt gives a 12-hour clock, so 15:55 shows as 03:55:00 PM.
                        labelStatus.Text = labelStatus.Text + " before " + ((DateTime)Expires).ToString("yyyy-MM-dd hh:mm:ss tt");
                    }
                    if (InvalidPrice != null)
                    {
                        // For a rising alert the cancel level is described as a fall. The falling
                        // branch below mirrors this with a rise.
                        labelStatus.Text = labelStatus.Text + " unless price falls to $" + ((double)InvalidPrice).ToString("N2") + " first";
                    }
                }
                else
                {
                    checkBoxIsLong.Text = "(Price of " + Symbol + " falls to $" + Price.ToString("N2") + ")";
                    labelStatus.Text = "Alert if price of " + Symbol + " falls to $" + Price.ToString("N2");
                    if (Expires != null)
                    {
                        labelStatus.Text = labelStatus.Text + " before " + ((DateTime)Expires).ToString("yyyy-MM-dd hh:mm:ss tt");
                    }
                    if (InvalidPrice != null)
                    {
                        labelStatus.Text = labelStatus.Text + " unless price rises to $" + ((double)InvalidPrice).ToString("N2") + " first";
                    }

                }

                // Appended last so that the warning follows the expiry and cancel clauses.
                AddPriceWarningIfRequired();


            }
            else
            {
                if (Price==-1)
                {
                    checkBoxIsLong.Text = "Error - update Price field to valid value.";
                    labelStatus.Text = "Error - update Price field to valid value.";
                }
                else
                {
                    // Reached only when the price parses but the symbol is empty.
                    checkBoxIsLong.Text = "Error - update Symbol field to valid value.";
                    labelStatus.Text = "Error - update Symbol field to valid value.";
                }
            }

            // Evaluated again from the same controls, so it matches the branch taken above.
            buttonSave.Enabled = FormIsValid();
        }

        /// <summary>
        /// When there is no quote, the lifted nullable comparisons are false, so no warning is
        /// added. For example, a rising alert at 50 with the price at 52 is already past its
        /// trigger and gets the warning.
        /// </summary>
        private void AddPriceWarningIfRequired()
        {
            // An alert exactly at the current price gets no warning, because both comparisons are
            // strict.
            if ((_currentPrice > Price && IsLong) 
                || (_currentPrice < Price && !IsLong))
            {
                labelStatus.Text += " - WARNING: alert might trigger immediately since price is currently " + ((double)_currentPrice).ToString("N2");
            }
        }

        /// <summary>
        /// Symbol must be non-empty and Price must not be the -1 sentinel.
        /// </summary>
        private bool FormIsValid()
        {
            // Symbol is not trimmed here, so a value made only of spaces passes.
            return (Price != -1 && Symbol != "");
        }

        private void textBoxPrice_TextChanged(object sender, EventArgs e)
        {
            // Both steps depend on Price, so a price edit refreshes the gap in the quote label as
            // well as the summary and warning.
            UpdateCurrentPrice();
            UpdateEnabledStatus();
        }

        private void dateTimePickerExpirationDate_ValueChanged(object sender, EventArgs e)
        {
            // Each picker change rebuilds the "before" clause. That clause appears only while the
            // expiration box is checked.
            UpdateEnabledStatus();
        }

        private void dateTimePickerExpirationTime_ValueChanged(object sender, EventArgs e)
        {
            UpdateEnabledStatus();
        }

        private void textBoxInvalidPrice_TextChanged(object sender, EventArgs e)
        {
            // An unparsable value removes the "unless" clause instead of raising an error.
            UpdateEnabledStatus();
        }


        private void checkBoxExpiration_CheckedChanged(object sender, EventArgs e)
        {
            UpdateEnabledStatus();
        }

        private void checkBoxIsLong_CheckedChanged(object sender, EventArgs e)
        {
            // Switches both the direction text and the wording of the cancel clause, and rechecks
            // the warning against the live quote.
            UpdateEnabledStatus();
        }
        /// <summary>
        /// Shown fires after the caller has set the properties. The remembered strategy therefore
        /// fills in only for a new alert that has none selected.
        /// </summary>
        private void LimitAlertCreateForm_Shown(object sender, System.EventArgs e)
        {
            if(! WindowName.Contains("Edit") && string.IsNullOrEmpty( MoneyMachineStrategy))
            {
                // Only the combo selection changes here. Nothing is saved until buttonSave_Click
                // runs.
                MoneyMachineStrategy = GuiEnvironment.LastPriceAlertMoneyMachineStrategy;
            }
            
        }

        #region InitializeComponents

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Ten rows by two columns, with labels in column 0 and inputs in column 1. Row 8 holds the
        /// notes, and row 9 holds the status label, which spans both columns.
        /// </summary>
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelGrid;
        private System.Windows.Forms.Label labelExpires;
        private System.Windows.Forms.TextBox textBoxPrice;
        private System.Windows.Forms.Label labelPrice;
        private System.Windows.Forms.Label labelSymbol;
        /// <summary>
        /// Two rows: the grid takes the spare height, and the button row sizes to its content.
        /// </summary>
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelMain;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanelButtons;
        private System.Windows.Forms.Button buttonSave;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Label labelNotes;
        private System.Windows.Forms.TextBox textBoxInvalidPrice;
        private System.Windows.Forms.Label labelInvalidPrice;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanelExpiration;
        private System.Windows.Forms.DateTimePicker dateTimePickerExpirationDate;
        private System.Windows.Forms.DateTimePicker dateTimePickerExpirationTime;
        private System.Windows.Forms.CheckBox checkBoxExpiration;
        private System.Windows.Forms.Label labelDirection;
        private System.Windows.Forms.CheckBox checkBoxIsLong;
        private System.Windows.Forms.Label labelStatus;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanelAlertPrice;
        private System.Windows.Forms.Label labelCurrentPrice;
        private System.Windows.Forms.Label labelSide;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanelSide;
        private System.Windows.Forms.RadioButton radioButtonSideLong;
        private System.Windows.Forms.RadioButton radioButtonSideShort;
        private System.Windows.Forms.CheckBox checkBoxAfterHours;
        private System.Windows.Forms.Label labelAfterHours;
        private System.Windows.Forms.Label labelMoneyMachineStrategy;
        private System.Windows.Forms.ComboBox comboBoxMoneyMachineStrategy;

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
            // Runs whether or not disposing is true. The base form also handles its child
            // controls.
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanelGrid = new System.Windows.Forms.TableLayoutPanel();
            this.labelSide = new System.Windows.Forms.Label();
            this.labelStatus = new System.Windows.Forms.Label();
            this.labelDirection = new System.Windows.Forms.Label();
            this.textBoxInvalidPrice = new System.Windows.Forms.TextBox();
            this.labelInvalidPrice = new System.Windows.Forms.Label();
            this.labelExpires = new System.Windows.Forms.Label();
            this.labelPrice = new System.Windows.Forms.Label();
            this.labelSymbol = new System.Windows.Forms.Label();
            this.flowLayoutPanelExpiration = new System.Windows.Forms.FlowLayoutPanel();
            this.checkBoxExpiration = new System.Windows.Forms.CheckBox();
            this.dateTimePickerExpirationDate = new System.Windows.Forms.DateTimePicker();
            this.dateTimePickerExpirationTime = new System.Windows.Forms.DateTimePicker();
            this.checkBoxIsLong = new System.Windows.Forms.CheckBox();
            this.flowLayoutPanelAlertPrice = new System.Windows.Forms.FlowLayoutPanel();
            this.textBoxPrice = new System.Windows.Forms.TextBox();
            this.labelCurrentPrice = new System.Windows.Forms.Label();
            this.flowLayoutPanelSide = new System.Windows.Forms.FlowLayoutPanel();
            this.radioButtonSideLong = new System.Windows.Forms.RadioButton();
            this.radioButtonSideShort = new System.Windows.Forms.RadioButton();
            this.checkBoxAfterHours = new System.Windows.Forms.CheckBox();
            this.labelAfterHours = new System.Windows.Forms.Label();
            this.labelMoneyMachineStrategy = new System.Windows.Forms.Label();
            this.labelNotes = new System.Windows.Forms.Label();
            this.comboBoxMoneyMachineStrategy = new System.Windows.Forms.ComboBox();
            this.tableLayoutPanelMain = new System.Windows.Forms.TableLayoutPanel();
            this.flowLayoutPanelButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.buttonSave = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.tableLayoutPanelGrid.SuspendLayout();
            this.flowLayoutPanelExpiration.SuspendLayout();
            this.flowLayoutPanelAlertPrice.SuspendLayout();
            this.flowLayoutPanelSide.SuspendLayout();
            this.tableLayoutPanelMain.SuspendLayout();
            this.flowLayoutPanelButtons.SuspendLayout();
            this.SuspendLayout();

            //
            // tableLayoutPanelGrid
            //
            this.tableLayoutPanelGrid.ColumnCount = 2;
            this.tableLayoutPanelGrid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanelGrid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelGrid.Controls.Add(this.labelSide, 0, 3);
            this.tableLayoutPanelGrid.Controls.Add(this.labelStatus, 0, 9);
            this.tableLayoutPanelGrid.Controls.Add(this.labelDirection, 0, 2);
            this.tableLayoutPanelGrid.Controls.Add(this.textBoxInvalidPrice, 1, 5);
            this.tableLayoutPanelGrid.Controls.Add(this.labelInvalidPrice, 0, 5);
            this.tableLayoutPanelGrid.Controls.Add(this.labelExpires, 0, 4);
            this.tableLayoutPanelGrid.Controls.Add(this.labelPrice, 0, 1);
            this.tableLayoutPanelGrid.Controls.Add(this.labelSymbol, 0, 0);
            this.tableLayoutPanelGrid.Controls.Add(this.flowLayoutPanelExpiration, 1, 4);
            this.tableLayoutPanelGrid.Controls.Add(this.checkBoxIsLong, 1, 2);
            this.tableLayoutPanelGrid.Controls.Add(this.flowLayoutPanelAlertPrice, 1, 1);
            this.tableLayoutPanelGrid.Controls.Add(this.flowLayoutPanelSide, 1, 3);
            this.tableLayoutPanelGrid.Controls.Add(this.checkBoxAfterHours, 1, 6);
            this.tableLayoutPanelGrid.Controls.Add(this.labelAfterHours, 0, 6);
            this.tableLayoutPanelGrid.Controls.Add(this.labelMoneyMachineStrategy, 0, 7);
            this.tableLayoutPanelGrid.Controls.Add(this.labelNotes, 0, 8);
            this.tableLayoutPanelGrid.Controls.Add(this.comboBoxMoneyMachineStrategy, 1, 7);
            this.tableLayoutPanelGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelGrid.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanelGrid.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanelGrid.Name = "tableLayoutPanelGrid";
            this.tableLayoutPanelGrid.RowCount = 10;
            this.tableLayoutPanelGrid.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelGrid.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelGrid.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelGrid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanelGrid.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelGrid.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelGrid.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelGrid.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelGrid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelGrid.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelGrid.Size = new System.Drawing.Size(295, 295);
            this.tableLayoutPanelGrid.TabIndex = 0;
            //
            // labelSide
            //
            this.labelSide.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)));
            this.labelSide.AutoSize = true;
            this.labelSide.Location = new System.Drawing.Point(3, 62);
            this.labelSide.Name = "labelSide";
            this.labelSide.Size = new System.Drawing.Size(28, 20);
            this.labelSide.TabIndex = 14;
            this.labelSide.Text = "Side";
            this.labelSide.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // labelStatus
            //
            this.tableLayoutPanelGrid.SetColumnSpan(this.labelStatus, 2);
            this.labelStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelStatus.Location = new System.Drawing.Point(3, 282);
            this.labelStatus.Margin = new System.Windows.Forms.Padding(3, 5, 3, 0);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(289, 13);
            this.labelStatus.TabIndex = 12;
            this.labelStatus.Text = "Notes";
            this.labelStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // labelDirection
            //
            this.labelDirection.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)));
            this.labelDirection.AutoSize = true;
            this.labelDirection.Location = new System.Drawing.Point(3, 39);
            this.labelDirection.Name = "labelDirection";
            this.labelDirection.Size = new System.Drawing.Size(49, 23);
            this.labelDirection.TabIndex = 9;
            this.labelDirection.Text = "Direction";
            this.labelDirection.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // textBoxInvalidPrice
            //
            this.textBoxInvalidPrice.Location = new System.Drawing.Point(134, 137);
            this.textBoxInvalidPrice.Name = "textBoxInvalidPrice";
            this.textBoxInvalidPrice.Size = new System.Drawing.Size(100, 20);
            this.textBoxInvalidPrice.TabIndex = 7;
            this.textBoxInvalidPrice.TextChanged += new System.EventHandler(this.textBoxInvalidPrice_TextChanged);
            //
            // labelInvalidPrice
            //
            this.labelInvalidPrice.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)));
            this.labelInvalidPrice.AutoSize = true;
            this.labelInvalidPrice.Location = new System.Drawing.Point(3, 134);
            this.labelInvalidPrice.Name = "labelInvalidPrice";
            this.labelInvalidPrice.Size = new System.Drawing.Size(65, 26);
            this.labelInvalidPrice.TabIndex = 6;
            this.labelInvalidPrice.Text = "Invalid Price";
            this.labelInvalidPrice.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // labelExpires
            //
            this.labelExpires.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)));
            this.labelExpires.AutoSize = true;
            this.labelExpires.Location = new System.Drawing.Point(3, 82);
            this.labelExpires.Name = "labelExpires";
            this.labelExpires.Size = new System.Drawing.Size(53, 52);
            this.labelExpires.TabIndex = 4;
            this.labelExpires.Text = "Expiration";
            this.labelExpires.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // labelPrice
            //
            this.labelPrice.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)));
            this.labelPrice.AutoSize = true;
            this.labelPrice.Location = new System.Drawing.Point(3, 13);
            this.labelPrice.Name = "labelPrice";
            this.labelPrice.Size = new System.Drawing.Size(55, 26);
            this.labelPrice.TabIndex = 2;
            this.labelPrice.Text = "Alert Price";
            this.labelPrice.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // labelSymbol
            //
            this.labelSymbol.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)));
            this.labelSymbol.AutoSize = true;
            this.labelSymbol.Location = new System.Drawing.Point(3, 0);
            this.labelSymbol.Name = "labelSymbol";
            this.labelSymbol.Size = new System.Drawing.Size(41, 13);
            this.labelSymbol.TabIndex = 0;
            this.labelSymbol.Text = "Symbol";
            this.labelSymbol.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // flowLayoutPanelExpiration
            //
            this.flowLayoutPanelExpiration.AutoSize = true;
            this.flowLayoutPanelExpiration.Controls.Add(this.checkBoxExpiration);
            this.flowLayoutPanelExpiration.Controls.Add(this.dateTimePickerExpirationDate);
            this.flowLayoutPanelExpiration.Controls.Add(this.dateTimePickerExpirationTime);
            this.flowLayoutPanelExpiration.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanelExpiration.Location = new System.Drawing.Point(131, 82);
            this.flowLayoutPanelExpiration.Margin = new System.Windows.Forms.Padding(0);
            this.flowLayoutPanelExpiration.Name = "flowLayoutPanelExpiration";
            this.flowLayoutPanelExpiration.Size = new System.Drawing.Size(164, 52);
            this.flowLayoutPanelExpiration.TabIndex = 5;
            this.flowLayoutPanelExpiration.TabStop = true;
            //
            // checkBoxExpiration
            //
            this.checkBoxExpiration.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)));
            this.checkBoxExpiration.AutoSize = true;
            this.checkBoxExpiration.Location = new System.Drawing.Point(3, 3);
            this.checkBoxExpiration.Name = "checkBoxExpiration";
            this.checkBoxExpiration.Size = new System.Drawing.Size(15, 20);
            this.checkBoxExpiration.TabIndex = 0;
            this.checkBoxExpiration.UseVisualStyleBackColor = true;
            this.checkBoxExpiration.CheckedChanged += new System.EventHandler(this.checkBoxExpiration_CheckedChanged);
            //
            // dateTimePickerExpirationDate
            //
            this.dateTimePickerExpirationDate.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dateTimePickerExpirationDate.Location = new System.Drawing.Point(24, 3);
            this.dateTimePickerExpirationDate.Name = "dateTimePickerExpirationDate";
            this.dateTimePickerExpirationDate.Size = new System.Drawing.Size(95, 20);
            this.dateTimePickerExpirationDate.TabIndex = 1;
            this.dateTimePickerExpirationDate.TabStop = false;
            this.dateTimePickerExpirationDate.ValueChanged += new System.EventHandler(this.dateTimePickerExpirationDate_ValueChanged);
            //
            // dateTimePickerExpirationTime
            //
            this.dateTimePickerExpirationTime.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.dateTimePickerExpirationTime.Location = new System.Drawing.Point(3, 29);
            this.dateTimePickerExpirationTime.Name = "dateTimePickerExpirationTime";
            this.dateTimePickerExpirationTime.ShowUpDown = true;
            this.dateTimePickerExpirationTime.Size = new System.Drawing.Size(88, 20);
            this.dateTimePickerExpirationTime.TabIndex = 2;
            this.dateTimePickerExpirationTime.TabStop = false;
            this.dateTimePickerExpirationTime.ValueChanged += new System.EventHandler(this.dateTimePickerExpirationTime_ValueChanged);
            //
            // checkBoxIsLong
            //
            this.checkBoxIsLong.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)));
            this.checkBoxIsLong.AutoSize = true;
            this.checkBoxIsLong.Checked = true;
            this.checkBoxIsLong.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxIsLong.Location = new System.Drawing.Point(134, 42);
            this.checkBoxIsLong.Name = "checkBoxIsLong";
            this.checkBoxIsLong.Size = new System.Drawing.Size(141, 17);
            this.checkBoxIsLong.TabIndex = 10;
            this.checkBoxIsLong.Text = "(Price rises to alert price)";
            this.checkBoxIsLong.UseVisualStyleBackColor = true;
            this.checkBoxIsLong.CheckedChanged += new System.EventHandler(this.checkBoxIsLong_CheckedChanged);
            //
            // flowLayoutPanelAlertPrice
            //
            this.flowLayoutPanelAlertPrice.AutoSize = true;
            this.flowLayoutPanelAlertPrice.Controls.Add(this.textBoxPrice);
            this.flowLayoutPanelAlertPrice.Controls.Add(this.labelCurrentPrice);
            this.flowLayoutPanelAlertPrice.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanelAlertPrice.Location = new System.Drawing.Point(131, 13);
            this.flowLayoutPanelAlertPrice.Margin = new System.Windows.Forms.Padding(0);
            this.flowLayoutPanelAlertPrice.Name = "flowLayoutPanelAlertPrice";
            this.flowLayoutPanelAlertPrice.Size = new System.Drawing.Size(164, 26);
            this.flowLayoutPanelAlertPrice.TabIndex = 13;
            this.flowLayoutPanelAlertPrice.TabStop = true;
            //
            // textBoxPrice
            //
            this.textBoxPrice.Location = new System.Drawing.Point(3, 3);
            this.textBoxPrice.Name = "textBoxPrice";
            this.textBoxPrice.Size = new System.Drawing.Size(60, 20);
            this.textBoxPrice.TabIndex = 0;
            this.textBoxPrice.TextChanged += new System.EventHandler(this.textBoxPrice_TextChanged);
            //
            // labelCurrentPrice
            //
            this.labelCurrentPrice.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)));
            this.labelCurrentPrice.AutoSize = true;
            this.labelCurrentPrice.Location = new System.Drawing.Point(69, 0);
            this.labelCurrentPrice.Name = "labelCurrentPrice";
            this.labelCurrentPrice.Size = new System.Drawing.Size(0, 26);
            this.labelCurrentPrice.TabIndex = 1;
            this.labelCurrentPrice.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // flowLayoutPanelSide
            //
            this.flowLayoutPanelSide.AutoSize = true;
            this.flowLayoutPanelSide.Controls.Add(this.radioButtonSideLong);
            this.flowLayoutPanelSide.Controls.Add(this.radioButtonSideShort);
            this.flowLayoutPanelSide.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanelSide.Location = new System.Drawing.Point(131, 62);
            this.flowLayoutPanelSide.Margin = new System.Windows.Forms.Padding(0);
            this.flowLayoutPanelSide.Name = "flowLayoutPanelSide";
            this.flowLayoutPanelSide.Size = new System.Drawing.Size(164, 20);
            this.flowLayoutPanelSide.TabIndex = 15;
            //
            // radioButtonSideLong
            //
            this.radioButtonSideLong.AutoSize = true;
            this.radioButtonSideLong.Location = new System.Drawing.Point(3, 3);
            this.radioButtonSideLong.Name = "radioButtonSideLong";
            this.radioButtonSideLong.Size = new System.Drawing.Size(49, 17);
            this.radioButtonSideLong.TabIndex = 0;
            this.radioButtonSideLong.TabStop = true;
            this.radioButtonSideLong.Text = "Long";
            this.radioButtonSideLong.UseVisualStyleBackColor = true;
            //
            // radioButtonSideShort
            //
            this.radioButtonSideShort.AutoSize = true;
            this.radioButtonSideShort.Location = new System.Drawing.Point(65, 3);
            this.radioButtonSideShort.Margin = new System.Windows.Forms.Padding(10, 3, 3, 3);
            this.radioButtonSideShort.Name = "radioButtonSideShort";
            this.radioButtonSideShort.Size = new System.Drawing.Size(50, 17);
            this.radioButtonSideShort.TabIndex = 1;
            this.radioButtonSideShort.TabStop = true;
            this.radioButtonSideShort.Text = "Short";
            this.radioButtonSideShort.UseVisualStyleBackColor = true;
            //
            // checkBoxAfterHours
            //
            this.checkBoxAfterHours.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)));
            this.checkBoxAfterHours.AutoSize = true;
            this.checkBoxAfterHours.Checked = true;
            this.checkBoxAfterHours.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxAfterHours.Location = new System.Drawing.Point(133, 162);
            this.checkBoxAfterHours.Margin = new System.Windows.Forms.Padding(2);
            this.checkBoxAfterHours.Name = "checkBoxAfterHours";
            this.checkBoxAfterHours.Size = new System.Drawing.Size(135, 17);
            this.checkBoxAfterHours.TabIndex = 16;
            this.checkBoxAfterHours.Text = "Trigger alert after hours";
            this.checkBoxAfterHours.UseVisualStyleBackColor = true;
            //
            // labelAfterHours
            //
            this.labelAfterHours.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)));
            this.labelAfterHours.AutoSize = true;
            this.labelAfterHours.Location = new System.Drawing.Point(3, 160);
            this.labelAfterHours.Name = "labelAfterHours";
            this.labelAfterHours.Size = new System.Drawing.Size(60, 21);
            this.labelAfterHours.TabIndex = 17;
            this.labelAfterHours.Text = "After Hours";
            this.labelAfterHours.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // labelMoneyMachineStrategy
            //
            this.labelMoneyMachineStrategy.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)));
            this.labelMoneyMachineStrategy.AutoSize = true;
            this.labelMoneyMachineStrategy.Location = new System.Drawing.Point(3, 181);
            this.labelMoneyMachineStrategy.Name = "labelMoneyMachineStrategy";
            this.labelMoneyMachineStrategy.Size = new System.Drawing.Size(125, 27);
            this.labelMoneyMachineStrategy.TabIndex = 18;
            this.labelMoneyMachineStrategy.Text = "Money Machine Strategy";
            this.labelMoneyMachineStrategy.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // labelNotes
            //
            this.labelNotes.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.labelNotes.AutoSize = true;
            this.labelNotes.Location = new System.Drawing.Point(3, 213);
            this.labelNotes.Margin = new System.Windows.Forms.Padding(3, 5, 3, 0);
            this.labelNotes.Name = "labelNotes";
            this.labelNotes.Size = new System.Drawing.Size(125, 13);
            this.labelNotes.TabIndex = 8;
            this.labelNotes.Text = "Notes";
            this.labelNotes.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;


            this.comboBoxMoneyMachineStrategy.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxMoneyMachineStrategy.FormattingEnabled = true;
            this.comboBoxMoneyMachineStrategy.Location = new System.Drawing.Point(134, 184);
            this.comboBoxMoneyMachineStrategy.Name = "comboBoxMoneyMachineStrategy";
            this.comboBoxMoneyMachineStrategy.Size = new System.Drawing.Size(134, 21);
            this.comboBoxMoneyMachineStrategy.TabIndex = 19;
            //
            // tableLayoutPanelMain
            //
            this.tableLayoutPanelMain.ColumnCount = 1;
            this.tableLayoutPanelMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelMain.Controls.Add(this.tableLayoutPanelGrid, 0, 0);
            this.tableLayoutPanelMain.Controls.Add(this.flowLayoutPanelButtons, 0, 1);
            this.tableLayoutPanelMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelMain.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanelMain.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanelMain.Name = "tableLayoutPanelMain";
            this.tableLayoutPanelMain.RowCount = 2;
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelMain.Size = new System.Drawing.Size(295, 324);
            this.tableLayoutPanelMain.TabIndex = 1;
            //
            // flowLayoutPanelButtons
            //
            this.flowLayoutPanelButtons.AutoSize = true;
            this.flowLayoutPanelButtons.Controls.Add(this.buttonSave);
            this.flowLayoutPanelButtons.Controls.Add(this.buttonCancel);
            this.flowLayoutPanelButtons.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanelButtons.Location = new System.Drawing.Point(0, 295);
            this.flowLayoutPanelButtons.Margin = new System.Windows.Forms.Padding(0);
            this.flowLayoutPanelButtons.Name = "flowLayoutPanelButtons";
            this.flowLayoutPanelButtons.Size = new System.Drawing.Size(295, 29);
            this.flowLayoutPanelButtons.TabIndex = 1;
            //
            // buttonSave
            //
            this.buttonSave.Location = new System.Drawing.Point(3, 3);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new System.Drawing.Size(75, 23);
            this.buttonSave.TabIndex = 0;
            this.buttonSave.Text = "Save";
            this.buttonSave.UseVisualStyleBackColor = true;
            this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
            //
            // buttonCancel
            //
            this.buttonCancel.Location = new System.Drawing.Point(84, 3);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 1;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            //
            // LimitAlertCreateForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(295, 324);
            this.Controls.Add(this.tableLayoutPanelMain);
            this.Name = "LimitAlertCreateForm";
            this.Text = "Create Price Alert";
            this.Shown += new System.EventHandler(this.LimitAlertCreateForm_Shown);
            this.tableLayoutPanelGrid.ResumeLayout(false);
            this.tableLayoutPanelGrid.PerformLayout();
            this.flowLayoutPanelExpiration.ResumeLayout(false);
            this.flowLayoutPanelExpiration.PerformLayout();
            this.flowLayoutPanelAlertPrice.ResumeLayout(false);
            this.flowLayoutPanelAlertPrice.PerformLayout();
            this.flowLayoutPanelSide.ResumeLayout(false);
            this.flowLayoutPanelSide.PerformLayout();
            this.tableLayoutPanelMain.ResumeLayout(false);
            this.tableLayoutPanelMain.PerformLayout();
            this.flowLayoutPanelButtons.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        #endregion
    }
}
