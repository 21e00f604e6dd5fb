/*
 * Hosts a single-symbol stock view: a symbol combo box above tabs for details, news, profile,
 * insiders and similar stocks, each of which gets a back-reference to this control. A host calls
 * setSingleStockWindowParameters to set the symbol, the outside-hours flag and the managers. On
 * Loaded, and after setNewSymbol once loaded, SetConfiguration cancels any previous stream and
 * opens a streaming top-list request limited to that one symbol. Each row batch is moved to the UI
 * thread, checked against the current token and passed on through the public events, while profile
 * and insider requests go out for the symbol and their replies are forwarded the same way.
 * Unloaded detaches the handlers and stops the stream.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Web;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Linq;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    /// <summary>
    /// Interaction logic for WPF_SingleStock.xaml
    /// </summary>

    public partial class WPF_SingleStock : System.Windows.Controls.UserControl, TopListRequest.Listener
    {
        /// <summary>
        /// Passed along with every insider-data event, so subscribers receive this window's id
        /// together with the trades.
        /// </summary>
        public string _id = "";
        private string _config;
        private string _currentSymbol = "";
        private string windowNameString = "";
        /// <summary>
        /// Found through GuiEnvironment in setSingleStockWindowParameters and supplies the
        /// SendManager for every stream send and resend; it is null until that call.
        /// </summary>
        private IConnectionMaster _connectionMaster;
        /// <summary>
        /// The token of the live stream; rows and disconnects are acted on only when their token
        /// equals this one, so replies from a cancelled request are dropped.
        /// </summary>
        private TopListRequest.Token _topList;
        private bool _outsideMarketHours;
        /// <summary>
        /// Set by MainWindow_Loaded; until then setNewSymbol only stores the symbol and starts no
        /// request.
        /// </summary>
        private bool _isParentFormLoaded;
        private CompanyProfileManager _companyProfileManager;
        private InsidersManager _insidersManager;
        private List<IMasterWindowResize> resizeListeners = new List<IMasterWindowResize>();
        /// <summary>
        /// validDataReceived is false, with metaData and rowData null, when a reply did not hold
        /// exactly one row with metadata available.
        /// </summary>
        public delegate void ReceiveTopListData(TopListInfo metaData, RowData rowData, DateTime? start, DateTime? end, bool validDataReceived);
        public delegate void ReceiveSymbolFromCombo(string symbol);
        public delegate void OnFormLoaded(double windowWidth);
        public delegate void ReceiveWindowNameData(string windowName);
        public delegate void OnSubindustryReceived(string subIndustry, string industry, string industryGroup, string subSector, string sector);
        public delegate void onCurrentSymbolUpdate(string symbol);
        public delegate void ReceivedCompanyProfileInfo(CompanyProfileInfo profile);
        public delegate void ReceivedInsidersInfo(List<InsiderTrade> insiderData, string id);
        /// <summary>
        /// Arguments are read from the row in the order RY, RV, FCP, R10D, R3MO, R6MO; a missing
        /// value arrives as -1.0, except FCP, which arrives as NaN.
        /// </summary>
        public delegate void ReceivedPriceActionData(double ry, double rv, double fcp, double r10D, double r3mo, double r6mo);

        public event ReceiveTopListData receiveTopListDataEvent;
        public event ReceiveSymbolFromCombo receiveSymbolFromComboEvent;
        public event OnFormLoaded formLoadedEvent;
        public event ReceiveWindowNameData onWindowNameUpdate;
        public event OnSubindustryReceived subIndustryReceivedEvent;
        public event onCurrentSymbolUpdate onSymbolUpdate;
        public event ReceivedCompanyProfileInfo onCompanyProfileInfo;
        public event ReceivedInsidersInfo onInsiderDataReceived;
        public event ReceivedPriceActionData onPriceActionDataReceived;

        private const double SYMBOL_INPUT_WIDTH = 85.0;
        private const double SCROLL_ARROWS_COMBINED_WIDTH = 30.0;
        /// <summary>
        /// At or below this tab control width, tabControl_SizeChanged shortens the toggle labels to
        /// C and PA.
        /// </summary>
        private const double WIDTH_THRESHOLD_FOR_MARGIN_CHANGE = 364;
        /// <summary>
        /// Counts valid single-row replies since the last symbol change and is pushed to similarTab
        /// after each one; setNewSymbol resets it to 0.
        /// </summary>
        private int startSymbolTally = 0;

        // This needs to be kept with the same values in the EnhancedTopList class
        private static readonly string[] EXTRA_FIELDS = new string[] {
            "D_Name",          // name
            "D_SubSector",     // subsector
            "D_SubIndustry",   // subindustry
            "D_Exch",          // exchange
            "D_Sector",        // sector
            "D_Industry",      // industry
            "D_IndGrp",        // industry group
            "Price",           // Intraday Last
            "FCP",             // Previous Close
            "FCD",             // Current Day
            "RV",              // Relative Volume
            "TV",              // Average Volume
            "RY",              // DPC%
            "R10D",            // 10 day Price Returns
            "R3MO",            // 3mo Price Returns
            "R6MO"             // 6mo Price Returns
        };

        /// <summary>
        /// The tabs get their back-reference and resize registration here, before any parameters
        /// are set; no request is sent until Loaded.
        /// </summary>
        public WPF_SingleStock()
        {
            InitializeComponent();
            addEvents();
            loadSingleStockInstanceToTabs();
        }

        public void setId(String id)
        {
            _id = id;
        }

        public String getId()
        {
            return _id;
        }

        public String getCurrentSymbol()
        {
            return _currentSymbol;
        }

        public String getWindowName()
        {
            return windowNameString;
        }

        public string getCurrentConfigString()
        {
            return _config;
        }

        public int getSelectedTabIndex()
        {
            return tabControl.SelectedIndex;
        }

        public void setTabControlSelectedIndex(int value)
        {
            tabControl.SelectedIndex = value;
        }

        public string getProfileData()
        {
            return profileTab.profileData();
        }

        /// <summary>
        /// Missing arguments are read from config as a URL-style query string: initialSymbol from
        /// SingleSymbol, otherwise from SL when it starts with x (the x is stripped), and
        /// initialOmh is true only when omh is exactly 1. For example, SL=xAAPL&amp;omh=1 with no
        /// SingleSymbol gives AAPL with outside hours on. The config is only stored here; no
        /// request is sent.
        /// </summary>
        public void setSingleStockWindowParameters(IConnectionMaster connectionMaster, string config, bool newWindow, 
            string initialSymbol = null, bool? initialOmh = null)
        {
            if (null == initialSymbol || null == initialOmh)
            {
                NameValueCollection config2 = HttpUtility.ParseQueryString(config);
                if (null == initialSymbol)
                {
                    initialSymbol = config2.Get("SingleSymbol");
                }
                if (null == initialSymbol)
                {
                    string SL = config2.Get("SL");
                    if (null != SL && "" != SL && 'x' == SL[0])
                    {
                        initialSymbol = SL.Substring(1);
                    }
                }
                if (null == initialOmh)
                {
                    initialOmh = "1" == config2.Get("omh");
                }
            }
            // initialOmh is non-null at this point, because it was either passed in or assigned a
            // bool by the block above.
            _outsideMarketHours = (bool)initialOmh;
            _currentSymbol = null != initialSymbol ? initialSymbol : "";

            // Streaming uses the connection master that GuiEnvironment finds for an empty name,
            // while the profile and insider managers below come from the connectionMaster
            // argument.
            _connectionMaster = GuiEnvironment.FindConnectionMaster("");
            _config = config;
            _companyProfileManager = connectionMaster.CompanyProfileManager;
            // Unloaded removes both handlers; MainWindow_Loaded attaches only the insiders handler
            // again.
            _companyProfileManager.ProfileReceived += _companyProfileManager_ProfileReceived;
            _insidersManager = connectionMaster.InsidersManager;
            _insidersManager.InsidersReceived += insidersManager_InsidersReceived;
        }

        private void loadSingleStockInstanceToTabs()
        {
            detailsTab.setSingleStockWindowInstance(this);
            newsTab.setSingleStockWindowInstance(this);
            profileTab.setSingleStockWindowInstance(this);
            insidersTab.setSingleStockWindowInstance(this);
            // The similar tab is made visible before it gets its back-reference.
            similarTab.Visibility = Visibility.Visible;
            similarTab.setSingleStockWindowInstance(this);
        }

        private void MainWindow_SizeChanged(Object sender, System.Windows.SizeChangedEventArgs e)
        {
            fireResizeListeners(e);
        }

        /// <summary>
        /// Passes size changes to the four tabs added in addEvents; insidersTab is not in that
        /// list.
        /// </summary>
        private void fireResizeListeners(System.Windows.SizeChangedEventArgs e)
        {
            foreach (IMasterWindowResize resizeListener in resizeListeners)
                resizeListener.onMasterWindowResize(e);
        }

        /// <summary>
        /// The symbol is trimmed and upper-cased, so " aapl " becomes AAPL. Before Loaded the
        /// method stops after storing it, and MainWindow_Loaded later sends the request and adds
        /// the combo entry. After Loaded the tally resets, the stream restarts for the new symbol,
        /// and the symbol is put at the top of the combo list if it is not already there.
        /// </summary>
        public void setNewSymbol(string newSymbol)
        {
            _currentSymbol = newSymbol.Trim().ToUpper();
            if (_isParentFormLoaded)
            {
                startSymbolTally = 0;
                SetConfiguration(_config);
            }
            else
            {
                return;
            }
            if (!cboSymbol.Items.Contains(_currentSymbol))
            {
                cboSymbol.Items.Insert(0, _currentSymbol);
            }
        }

        /// <summary>
        /// Always cancels and forgets the current stream first, so a call with a null or empty
        /// config, as in Unloaded, only stops streaming. A new request goes out only when both the
        /// config and the current symbol are non-empty; the combo text is reset to the current
        /// symbol in every case.
        /// </summary>
        public void SetConfiguration(string config)
        {
            _config = config;
            if (null != _topList)
            {
                _topList.Cancel();
                _topList = null;
            }
            cboSymbol.Text = _currentSymbol;
            if (null != config && "" != config && null != _currentSymbol && "" != _currentSymbol)
            {
                // Each request asks for every EXTRA_FIELDS column; OnRowData reads them back with
                // a c_ prefix, such as c_D_SubIndustry.
                TopListRequest request = new TopListRequest();

                foreach (string field in EXTRA_FIELDS)
                {
                    request.AddExtraColumn(field);
                }

                request.Collaborate = config;
                request.OutsideMarketHours = _outsideMarketHours;
                request.SaveToMru = false;
                request.SkipMetaData = false;
                request.SortFormula = "1";
                request.Streaming = true;
                request.WhereFormula = "1";
                // SingleSymbol limits the stream to the current symbol, and Streaming asks for
                // continued updates.
                request.SingleSymbol = _currentSymbol;

                // This control is the listener, so replies come back through OnRowData, OnMetaData
                // and OnDisconnect below.
                _topList = request.Send(_connectionMaster.SendManager, this, null);
            }
        }

        #region TopListRequest.Listener implementation

        /// <summary>
        /// The work runs synchronously on the Dispatcher, and the token is compared there, so a
        /// reply for a request that SetConfiguration has since replaced is ignored.
        /// </summary>
        public void OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (_topList == token)
                {
                    OnRowData(rows, start, end);
                }
            });

        }
        /// <summary>
        /// Metadata is not handled here; OnRowData reads it from the token with GetMetaData when
        /// rows arrive.
        /// </summary>
        public void OnMetaData(TopListRequest.Token token)
        {

        }
        /// <summary>
        /// After a disconnect the same request is sent again and its new token replaces the old
        /// one, so the stream resumes with the same symbol and settings. This runs on the calling
        /// thread, not through the Dispatcher.
        /// </summary>
        public void OnDisconnect(TopListRequest.Token token)
        {
            if (_topList == token)
            {
                _topList = _topList.GetRequest().Send(_connectionMaster.SendManager, this, null);
            }
        }
        #endregion

        /// <summary>
        /// Exactly one row plus available metadata counts as a valid symbol: the combo turns white,
        /// the tally goes up, profile and insider requests go out, and the row is published through
        /// the events. Any other row count, zero included, marks the symbol invalid: the combo
        /// turns pink, the window name becomes No data available, listeners get a false result and
        /// the similar tab is cleared.
        /// </summary>
        private void OnRowData(List<RowData> rows, DateTime? start, DateTime? end)
        {
            TopListInfo tli = _topList.GetMetaData();
            if (rows.Count == 1 && null != tli)
            {
                similarTab.setValidSymbolStatus(true);
                startSymbolTally++;
                // Stamps the request's LastUpdate with the local time of this reply.
                _topList.GetRequest().LastUpdate = DateTime.Now;
                similarTab.setStartSymbolTally(startSymbolTally);
                changeBackGroundColorOfCombobox(Brushes.White);
                RowData rd = rows[0];
                _companyProfileManager.RequestNow(_currentSymbol);
                _insidersManager.RequestNow(_currentSymbol);

                // The window name is the company name followed by the most specific non-empty
                // classification, tried in the order sub-industry, industry, industry group,
                // sub-sector, then sector. For example, an empty sub-industry and an industry of
                // Software gives Name - Software; when all five are empty, the name ends in a bare
                // dash and space.
                if (rd.GetAsString("c_D_SubIndustry", "") != "")
                {
                    windowNameString = CommonAlertFields.GetCompanyName(rd, "") + " - " + rd.GetAsString("c_D_SubIndustry", "");
                }
                else if (rd.GetAsString("c_D_SubIndustry", "") == "" && rd.GetAsString("c_D_Industry", "") != "")
                {
                    windowNameString = CommonAlertFields.GetCompanyName(rd, "") + " - " + rd.GetAsString("c_D_Industry", "");
                }
                else if (rd.GetAsString("c_D_SubIndustry", "") == "" && rd.GetAsString("c_D_Industry", "") == "" &&
                    rd.GetAsString("c_D_IndGrp", "") != "")
                {
                    windowNameString = CommonAlertFields.GetCompanyName(rd, "") + " - " + rd.GetAsString("c_D_IndGrp", "");
                }
                else if (rd.GetAsString("c_D_SubIndustry", "") == "" && rd.GetAsString("c_D_Industry", "") == "" &&
                    rd.GetAsString("c_D_IndGrp", "") == "" && rd.GetAsString("c_D_SubSector", "") != "")
                {
                    windowNameString = CommonAlertFields.GetCompanyName(rd, "") + " - " + rd.GetAsString("c_D_SubSector", "");
                }
                else
                {
                    windowNameString = CommonAlertFields.GetCompanyName(rd, "") + " - " + rd.GetAsString("c_D_Sector", "");
                }

                if (onWindowNameUpdate != null)
                {
                    onWindowNameUpdate(windowNameString);
                }

                if (receiveTopListDataEvent != null)
                {
                    receiveTopListDataEvent(tli, rd, start, end, true);
                }
                if (subIndustryReceivedEvent != null)
                {
                    subIndustryReceivedEvent(rd.GetAsString("c_D_SubIndustry", ""),
                        rd.GetAsString("c_D_Industry", ""), rd.GetAsString("c_D_IndGrp", ""), 
                        rd.GetAsString("c_D_SubSector", ""), rd.GetAsString("c_D_Sector", ""));
                }

                if (null != onPriceActionDataReceived)
                {
                    onPriceActionDataReceived(
                        rd.GetAsDouble("c_RY", -1.0),
                        rd.GetAsDouble("c_RV", -1.0),
                        rd.GetAsDouble("c_FCP", double.NaN),
                        rd.GetAsDouble("c_R10D", -1.0),
                        rd.GetAsDouble("c_R3MO", -1.0),
                        rd.GetAsDouble("c_R6MO", -1.0)
                        );
                }
                // be sure to be the last thing called (needed for xml config in symbol serach window)
                if (onSymbolUpdate != null)
                {
                    onSymbolUpdate(_currentSymbol);
                }
            }
            else
            {
                similarTab.setValidSymbolStatus(false);
                SolidColorBrush colorBrush = new SolidColorBrush(Color.FromRgb(249, 167, 175));
                changeBackGroundColorOfCombobox(colorBrush);
                if (onWindowNameUpdate != null)
                {
                    onWindowNameUpdate("No data available");
                }
                if (receiveTopListDataEvent != null)
                {
                    receiveTopListDataEvent(null, null, start, end, false);
                }
                similarTab.clearData();
            }
        }

        #region CompanyProfile Section
        /// <summary>
        /// Profiles for other symbols, such as late replies for a previous symbol, are ignored, and
        /// nothing happens while no listener is attached. The listener is called on the calling
        /// thread; only the control updates go through the Dispatcher.
        /// </summary>
        private void _companyProfileManager_ProfileReceived(CompanyProfileInfo profileInfo)
        {
            if (onCompanyProfileInfo != null)
            {
                if (_currentSymbol == profileInfo.Symbol)
                {
                    onCompanyProfileInfo(profileInfo);
                    string countryName = profileInfo.Country;
                    string website = profileInfo.Website;

                    this.Dispatcher.Invoke(() =>
                    {
                        this.txtBlockCompanyUrl.Text = profileInfo.Website;
                        // The three flag images are cleared when the website is blank; otherwise
                        // all three take the same image, with the country name as tooltip.
                        if (string.IsNullOrWhiteSpace(profileInfo.Website))
                        {
                            this.imgCountryDetail.Source = null;
                            this.imgCountryFlag.Source = null;
                            this.imgCountrySimilar.Source = null;
                        }
                        else
                        {
                            BitmapImage countryFlagImage = getCountryFlagImage(countryName);
                            this.imgCountryDetail.Source = countryFlagImage;
                            this.imgCountryDetail.ToolTip = countryName;
                            this.imgCountryFlag.Source = countryFlagImage;
                            this.imgCountryFlag.ToolTip = countryName;
                            this.imgCountrySimilar.Source = countryFlagImage;
                            this.imgCountrySimilar.ToolTip = countryName;
                        }

                        // A blank website clears the link target; any other value must parse as an
                        // absolute URI, or the Uri constructor throws.
                        if (string.IsNullOrWhiteSpace(website))
                        {
                            this.companyProfileUrl.NavigateUri = null;
                        }
                        else
                        {
                            this.companyProfileUrl.NavigateUri = new Uri(website);
                        }

                    });
                }

            }
        }
        #endregion
        private void insidersManager_InsidersReceived(List<InsiderTrade> trades)
        {
            // Each batch is forwarded with _id, without a symbol comparison of the kind the
            // profile handler makes.
            if (onInsiderDataReceived != null)
            {
                onInsiderDataReceived(trades, _id);
            }
        }

        //http://stackoverflow.com/questions/10107859/c-sharp-wpf-combobox-editable-set-focus-on-texbox-part-not-on-the-combobox
        private void changeBackGroundColorOfCombobox(Brush brush)
        {
            // The editable text box is a named part of the combo template, and its parent Border
            // is recoloured. If the template is not applied yet or has a different shape, nothing
            // changes.
            var textBox = cboSymbol.Template.FindName("PART_EditableTextBox", cboSymbol) as TextBox;
            if (textBox != null && textBox.Parent is Border)
            {
                ((Border)textBox.Parent).Background = brush;
            }
        }

        private void addEvents()
        {
            resizeListeners.Add(detailsTab);
            resizeListeners.Add(profileTab);
            resizeListeners.Add(similarTab);
            resizeListeners.Add(newsTab);
        }

        private void cboSymbol_KeyDown(object sender, KeyEventArgs e)
        {
            // Return sends the typed text, untrimmed, to receiveSymbolFromComboEvent and marks the
            // key handled so the combo does not process it further.
            if (e.Key == Key.Return)
            {
                receiveSymbolFromComboEvent(cboSymbol.Text);
                cboSymbol.Focus();
                e.Handled = true;
            }
        }

        private void cboSymbol_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focusing the combo selects all of its text, so typing replaces the previous symbol.
            var textBox = cboSymbol.Template.FindName("PART_EditableTextBox", cboSymbol) as TextBox;
            if (textBox != null)
            {
                textBox.Select(0, textBox.Text.Length);
                e.Handled = true;
            }
        }

        private void btnToggle_MouseDown(object sender, MouseEventArgs e)
        {
            // The current toggle image decides the direction: toggle_up switches to price-action
            // view and toggle_down to competitor view. In both cases
            // updateColumnListStateOnLostFocus runs before the view mode changes.
            string currentImageToggle = toggleButton.Source.ToString();
            if (currentImageToggle.Contains("toggle_up"))
            {
                updateToggleText(TopListPanel.ViewMode.PriceAction);
                similarTab.updateColumnListStateOnLostFocus();
                similarTab.getTopListPanel().setViewMode(TopListPanel.ViewMode.PriceAction);
            }
            else if (currentImageToggle.Contains("toggle_down"))
            {
                updateToggleText(TopListPanel.ViewMode.Competitor);
                similarTab.updateColumnListStateOnLostFocus();
                similarTab.getTopListPanel().setViewMode(TopListPanel.ViewMode.Competitor);
            }
        }

        /// <summary>
        /// The image shows the state to switch to next: price-action mode shows toggle_down, so the
        /// next click in btnToggle_MouseDown picks competitor mode, and the reverse. The active
        /// label is extra bold and blue, the other normal and black.
        /// </summary>
        public void updateToggleText(TopListPanel.ViewMode vM)
        {
            if (vM == TopListPanel.ViewMode.PriceAction)
            {
                toggleButton.Source = new BitmapImage(new Uri("toggle_down.jpg", UriKind.Relative));
                lblCompetitors.FontWeight = FontWeights.Normal;
                lblCompetitors.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
                lblPriceAction.FontWeight = FontWeights.ExtraBold;
                lblPriceAction.Foreground = new SolidColorBrush(Color.FromRgb(61, 142, 186));
            }
            else
            {
                toggleButton.Source = new BitmapImage(new Uri("toggle_up.jpg", UriKind.Relative));
                lblCompetitors.Foreground = new SolidColorBrush(Color.FromRgb(61, 142, 186));
                lblCompetitors.FontWeight = FontWeights.ExtraBold;
                lblPriceAction.FontWeight = FontWeights.Normal;
                lblPriceAction.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            }
        }

        /// <summary>
        /// Called from main window on Main Window Activated
        /// </summary>
        public void mainWindowActivated()
        {
            // Same full-text selection as on focus, so text typed after reactivation replaces the
            // symbol.
            var textBox = cboSymbol.Template.FindName("PART_EditableTextBox", cboSymbol) as TextBox;
            if (textBox != null)
            {
                textBox.Select(0, textBox.Text.Length);
            }
        }

        private void cboSymbol_Loaded(object sender, RoutedEventArgs e)
        {
            cboSymbol.Focus();
        }

        public int getLeftSideColInfoCount()
        {
            return detailsTab.getLeftSideColInfoCount();
        }

        public int getRightSideColInfoCount()
        {
            return detailsTab.getRightSideColInfoCount();
        }

        public int getSideRightLeftIndicator()
        {
            return detailsTab.getSideRightLeftIndicator();
        }

        public void setSideRightLeftIndicator(int value)
        {
            detailsTab.setSideRightLeftIndicator(value);
        }

        public int getDisplayBeginPopulate()
        {
            return detailsTab.getDisplayBeginPopulate();
        }

        public void setDisplayBeginPopulate(int value)
        {
            detailsTab.setDisplayBeginPopulate(value);
        }

        public bool getOutSideMarkeHours()
        {
            return _outsideMarketHours;
        }

        /// <summary>
        /// Only stores the flag and passes it to similarTab; the running stream keeps its old
        /// setting until SetConfiguration sends a new request.
        /// </summary>
        public void setOutSideMarkeHours(bool value)
        {
            _outsideMarketHours = value;
            similarTab.setOutsideMarketHours(value);
        }

        public void clearChildrenFromDetailsPanel()
        {
            detailsTab.clearTotalChildrenDetailPanel();
        }

        //http://stackoverflow.com/questions/324598/c-sharp-bitmapimage-does-not-return-height-and-width
        //http://www.geoips.com/nsis/html/appendix.html
        public BitmapImage getCountryFlagImage(string countryName)
        {
            if (string.IsNullOrWhiteSpace(countryName))
                return null;

            // Spaces become dashes, so United States maps to flags/United-States.png relative to
            // the application; a blank name yields null above.
            var replace = countryName.Trim().Replace(' ', '-') + ".png";
            return new BitmapImage(new Uri("flags/" + replace, UriKind.Relative));
        }

        public void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link's absolute URI with the system's default handler and marks the
            // navigation handled, so the hyperlink itself does not navigate.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Loaded marks the control ready and re-subscribes the insiders handler, removing it first
        /// so it is attached only once even after earlier loads. It then reports the width to
        /// formLoadedEvent and starts streaming for the stored symbol and config.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _isParentFormLoaded = true;
            _insidersManager.InsidersReceived -= insidersManager_InsidersReceived;
            _insidersManager.InsidersReceived += insidersManager_InsidersReceived;
            WPF_SingleStock wndw = (WPF_SingleStock)sender;
            formLoadedEvent(wndw.ActualWidth);
            SetConfiguration(_config);

            if (!cboSymbol.Items.Contains(_currentSymbol))
            {
                cboSymbol.Items.Insert(0, _currentSymbol);
            }
        }

        private void MainWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unloading detaches the profile handler and stops the stream by passing a null
            // config. The insiders handler is detached too and attached again on load.
            _companyProfileManager.ProfileReceived -= _companyProfileManager_ProfileReceived;
            _insidersManager.InsidersReceived -= insidersManager_InsidersReceived;
            detailsTab.unLoadEventHandlers();
            profileTab.unLoadEventHandlers();
            newsTab.unLoadEventHandlers();
            insidersTab.unLoadEventHandlers();
            similarTab.unLoadEventHandlers();
            SetConfiguration(null);
        }

        // Manual start the top list if the similar tab is selected
        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Checking the source skips SelectionChanged events that bubble up from other
            // selectors such as combo boxes, so the similar tab's top list starts only on tab
            // switches.
            if(e.Source is TabControl)
            {
                if(similarTab.IsSelected)
                {
                    similarTab.startTopList();
                }
            }
        }

        public void refreshDetailsTab()
        {
            detailsTab.InvalidateVisual();
        }

        private void similarTab_LostFocus(object sender, RoutedEventArgs e)
        {
            similarTab.updateColumnListStateOnLostFocus();
        }

        /// <summary>
        /// Tab scroll arrows are hidden when the control is wider than the tab headers plus the
        /// other top-line controls, and shown otherwise. For example, four 60-wide tabs give 355,
        /// so a 400-wide control hides them. A missing style resource leaves the current style, and
        /// widths at or below 364 shorten the toggle labels.
        /// </summary>
        private void tabControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Object resource;
            double tabHeaderWidths = getTabHeaderWidths();
            if ((tabControl.ActualWidth) > (tabHeaderWidths))
            {
                resource = tabControl.TryFindResource("TabControlArrowsHidden");
            }
            else
            {
                resource = tabControl.TryFindResource("TabControlArrowsVisible");
            }
            if (null != resource)
            {
                System.Windows.Style style = (System.Windows.Style)resource;
                tabControl.Style = style;
            }

            if (tabControl.ActualWidth <= WIDTH_THRESHOLD_FOR_MARGIN_CHANGE)
            {
                lblCompetitors.Content = "C";
                lblPriceAction.Content = "PA";
            }
            else
            {
                lblCompetitors.Content = "COMPETITORS";
                lblPriceAction.Content = "PRICE ACTION";
            }

        }

        private double getTabHeaderWidths()
        {
            // Sums the ActualWidth of each TabItem; a tab not yet measured by layout adds 0.
            double size = 0.0;
            foreach (TabItem tabItem in tabControl.Items)
                size += tabItem.ActualWidth;

            // 115 is the width of the other controls on the top line of the window.
            size += 115.0;

            return size;
        }
    }
}
