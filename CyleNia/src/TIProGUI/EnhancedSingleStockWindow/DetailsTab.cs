/*
 * Builds and updates the detail area of a single-stock window: header labels for price, change,
 * company, time and volume, plus a grid of description/value pairs for the columns the main
 * window's data reports. setSingleStockWindowInstance must be called first. It caches the main
 * window's controls and subscribes to its data, symbol and load events, which unLoadEventHandlers
 * removes. A valid data event splits the columns alternately into left and right lists and
 * refreshes the header, then builds the grid when it is empty or updates it in place. Resizes
 * across 360 move right-side entries between a seven-column two-section layout and a four-column
 * single section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Globalization;
using System.Xml;
using CyleNia.ZenbeLio;
using CyleNia.MiscSupport;
using System.Windows.Media.Animation;
using CyleNia.XML;
using static CyleNia.TIProGUI.EnhancedSingleStockWindow.DetailsTab;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    /// <summary>
    /// Implements IMasterWindowResize so the main window can pass its size changes in. Every layout
    /// decision below reads the width stored by that callback or by the form-loaded event.
    /// </summary>
    public class DetailsTab: TabItem, IMasterWindowResize
    {
        /// <summary>
        /// Owner window. Its events feed this tab, and its controls are copied into the fields
        /// below by setSingleStockWindowInstance.
        /// </summary>
        private WPF_SingleStock _mainWindow = null;

        /// <summary>
        /// Grid holding the description/value pairs. In two sections, left pairs use columns 1 and
        /// 2 and right pairs use columns 4 and 5. In one section, every pair uses columns 1 and 2,
        /// one bordered row per entry.
        /// </summary>
        private Grid _pnlDetail = null;
        private Label _lblPriceDetail = null;
        private Label _lblChangeDollarPercentDetail = null;
        private Label _lblCompanyNameDetail = null;
        private Label _lblTimeDetail = null;
        private Label _lblDateDetail = null;
        private Label _lblVolume = null;
        private Label _lblVolumeTitle = null;
        private Label _lblRelativeVolume = null;
        private Label _lblRelativeVolumeTitle = null;
        private Image _imgCountrySimilar = null;
        private Image _imgCountryDetail = null;
        private Image _imgCountryFlag = null;
        private TextBlock _txtBlockCompanyUrl = null;
        private Grid _gridVolume = null;

        //these constants are set based off of requirements from design.
        private const double ROW_HEIGHT = 25;

        private const int WINDOW_WIDTH_THRESHOLD = 360; //Width of the window at which the window will transform from 2 sections down to 1 (<=)
        private const double DATA_LABEL_FONT_SIZE = 13; //The font size the panel data will display at

        /// <summary>
        /// Font size used when an earnings-date value label shows its two-line date text instead of
        /// a number.
        /// </summary>
        private const double EARNING_DATE_FONT_SIZE = 10;
        /// <summary>
        /// Column counts of the grid in the two-section (7) and one-section (4) layouts.
        /// applySmartText and populateDetailPanel recognize the current layout by comparing
        /// ColumnDefinitions.Count to these. hideColumn removes the definitions at indices 4 to 6
        /// to go from MAX to MIN, and replaceColumn appends three to go back.
        /// </summary>
        private const int COLUMNS_MAX = 7;
        private const int COLUMNS_MIN = 4;
        /// <summary>
        /// Also used as the cone canvas width. A cone's fill width is this times value/100, so a
        /// value of 50 fills 23.5.
        /// </summary>
        private const double DEFAULT_CYLINDER_WIDTH = 47; //Width of canvas for graphical elements within Detail tab (Cylinder). Locked at 47
        /// <summary>
        /// processVolumeDataPresentation subtracts this from the window width to get the room left
        /// for the volume grid. For example, at width 420 the room is 150.
        /// </summary>
        private const double VOLUME_DATA_WIDTH_OFFSET = 270;
        /// <summary>
        /// Window-width bands for the volume block once it no longer fits. Above 405 up to 445, the
        /// titles are abbreviated. At 405 or less, the title column is hidden.
        /// </summary>
        private const double VOLUME_DATA_TITLE_THRESHOLD = 445;
        private const double VOLUME_DATA_ALL_THRESHOLD = 405;


        //Streams/flags for smart text/symbol change
        private ScrollViewer _sViewer                           = null;
        /// <summary>
        /// Time and date text built by getTimeString and shown in the time label when the header is
        /// refreshed later in the same data event.
        /// </summary>
        private string _timeString                              = "";
        /// <summary>
        /// Side that the next column goes to during population, where 0 is left and 1 is right. It
        /// flips after each assigned column.
        /// </summary>
        private int _sideRightLeft                              = 0; 
        /// <summary>
        /// Columns assigned to each side during the last populate. They are rebuilt on every valid
        /// data event and reused by the resize transitions, which run without new data.
        /// </summary>
        private List<ColumnInfo> _rightSide                     = new List<ColumnInfo>();
        private List<ColumnInfo> _leftSide                      = new List<ColumnInfo>();
        /// <summary>
        /// Flipped only when a resize crosses WINDOW_WIDTH_THRESHOLD or an empty thin panel is
        /// filled, so each crossing triggers a single layout transition.
        /// </summary>
        private bool _isTwoSections                             = true; //Indicates the tab's status as being either 1 or 2 columns wide
        /// <summary>
        /// Company name from the latest row, exposed through getShortWindowName and emptied by
        /// clearLabelData.
        /// </summary>
        private string _shortWindowName                         = "";
        /// <summary>
        /// Last row from a valid data event. hideColumn, replaceColumn and fillEmptyThinWindow
        /// rebuild controls from it because they run outside a data event.
        /// </summary>
        private RowData _currentRowData                         = null;
        /// <summary>
        /// Pattern-to-replacement pairs read from the HEADER_ABBREVIATION_RULES config node. When a
        /// pattern repeats, its first replacement is kept.
        /// </summary>
        private Dictionary<string, string> _headerAbbreviationRules = new Dictionary<string, string>();
        /// <summary>
        /// Base date for earnings-date offsets. getTimeString moves it to the end time, or failing
        /// that the start time, of each data event.
        /// </summary>
        private DateTime _currentDataDate                       = CyleNia.MiscSupport.ServerFormats.Now;
        /// <summary>
        /// Starting side (0 or 1) for the next populate. It is copied into _sideRightLeft at the
        /// start of populateDetailPanel.
        /// </summary>
        private int _displayBeginPopulate                       = 0; 

        /// <summary>
        /// Last known window width, from the form-loaded event or a resize. It stays zero until one
        /// arrives, and zero counts as a thin window because it is not above the threshold.
        /// </summary>
        private double _currentWidthOfThisWindow                = 0;
        /// <summary>
        /// Refreshed from the main window on each populate. GetVolumeLabel reads it to choose the
        /// volume title.
        /// </summary>
        private bool _outsideMarketHours                        = false;


        /// <summary>
        /// Nothing is wired here. The tab stays inert, and its handlers would dereference null
        /// fields, until setSingleStockWindowInstance is called.
        /// </summary>
        public DetailsTab()
        {
           
          
        }


       /// <summary>
       /// Setting the window is what launches the window's startup
       /// </summary>
       /// <param name="instance"></param>
        public void setSingleStockWindowInstance(WPF_SingleStock instance)
        {
            // The controls are copied from the main window so the rest of the class can address
            // them directly. All of them are dereferenced without null checks by the handlers
            // subscribed below.
            _mainWindow                 = instance;
            _lblPriceDetail             = _mainWindow.lblPriceDetail;
            _lblChangeDollarPercentDetail = _mainWindow.lblChangeDollarPercentDetail;
            _lblCompanyNameDetail       = _mainWindow.lblCompanyNameDetail;
            _lblTimeDetail              = _mainWindow.lblTimeDetail;
            _lblDateDetail              = _mainWindow.lblDateDetail;
            _pnlDetail                  = _mainWindow.pnlDetail;
            _lblVolume                  = _mainWindow.lblVolume;
            _lblVolumeTitle             = _mainWindow.lblVolumeTitle;
            _lblRelativeVolume          = _mainWindow.lblRelativeVolume;
            _lblRelativeVolumeTitle     = _mainWindow.lblRelativeVolumeTitle;
            _gridVolume                 = _mainWindow.gridVolume;
            _imgCountrySimilar          = _mainWindow.imgCountrySimilar;
            _imgCountryDetail           = _mainWindow.imgCountryDetail;
            _imgCountryFlag             = _mainWindow.imgCountryFlag;
            _txtBlockCompanyUrl         = _mainWindow.txtBlockCompanyUrl;

            _pnlDetail.RowDefinitions.Clear(); //Prevents the width of the columns to expand past the default width of 3*

            _sViewer                    = instance.scrlViewer;
            // Captured now so GetVolumeLabel has a value before the first data event refreshes it.
            _outsideMarketHours         = _mainWindow.getOutSideMarkeHours();


            //Subbing events
            _mainWindow.receiveTopListDataEvent += MainWindow_receiveTopListDataEvent;
            // These three handlers drive every update of the tab. unLoadEventHandlers detaches the
            // same three.
            _mainWindow.receiveSymbolFromComboEvent += MainWindow_receiveSymbolFromComboEvent;
            _mainWindow.formLoadedEvent += _MaininWindow_formLoadedEvent;

            // Loads the abbreviation rules once. measureString and processVolumeDataPresentation
            // apply them whenever text has to shrink.
            GetHeaderAbbreviationRules();
        }

        /// <summary>
        /// Records the width at load time so the first populate picks the wide or the thin layout
        /// correctly. It then abbreviates any descriptions already in the grid.
        /// </summary>
        private void _MaininWindow_formLoadedEvent(double mainWindowWidth)
        {
            _currentWidthOfThisWindow = mainWindowWidth;
            applySmartText();
        }

        /// <summary>
        /// Must inherit in subscriber class to receive event notifications from Master Window
        /// </summary>
        /// <param name="e"></param>
        void IMasterWindowResize.onMasterWindowResize(SizeChangedEventArgs e)
        {
            // Stored for later populate decisions and for processVolumeDataPresentation, which
            // both read the width rather than the event.
            _currentWidthOfThisWindow = e.NewSize.Width;

            if (e.NewSize.Width >= 5)
            {
                // The scroll viewer is kept 5 narrower than the window and left-aligned. Below a
                // width of 5, its previous width is kept so it never goes negative.
                _sViewer.Width = e.NewSize.Width - 5;   
            }

            _sViewer.HorizontalAlignment = HorizontalAlignment.Left;

            // Shrinking to 360 or less while in two sections flips the flag first, so the
            // transition runs once per crossing. For example, 370 to 350 calls hideColumn, but a
            // further 350 to 340 does nothing.
            if (e.NewSize.Width <= WINDOW_WIDTH_THRESHOLD && _isTwoSections)
            {
                _isTwoSections = false;

                if(_pnlDetail.ColumnDefinitions.Count > 1)
                {   
                    hideColumn();
                } 
            }

            // Growing back above 360 from one section calls replaceColumn, which runs only when
            // there is more than one row to rearrange.
            if(e.NewSize.Width > WINDOW_WIDTH_THRESHOLD && !_isTwoSections)
            {
                _isTwoSections = true;

                if(_pnlDetail.RowDefinitions.Count > 1)
                {
                    replaceColumn();
                   
                }
            }
            
            // Runs on every resize, crossing or not, because description columns and the room for
            // the volume block change with any width.
            applySmartText();
            processVolumeDataPresentation();
        }

        /// <summary>
        /// Subs to External window, receives the data for the currently selected symbol pretty much every second. Also checks to see
        /// if the data is relevant (validDataReceived), in which it'll clear out the detail panel of data.
        /// </summary>
        /// <param name="metaData"></param>
        /// <param name="rowData"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="validDataReceived"></param>
        private void MainWindow_receiveTopListDataEvent(TopListInfo metaData, RowData rowData, DateTime? start, DateTime? end, bool validDataReceived)
        {
           //validDataReceived is for getting invalid data from the server/topListDataStream. It means our symbol is not trackable, hence white panel with no data
            if(validDataReceived)
            {
                // Valid data re-shows the header labels hidden by an earlier invalid event. It
                // also keeps the row for layout transitions that happen between events.
                _lblDateDetail.Visibility = Visibility.Visible;
                _lblTimeDetail.Visibility = Visibility.Visible;
                _lblVolumeTitle.Visibility = Visibility.Visible;
                _lblRelativeVolumeTitle.Visibility = Visibility.Visible;
                _currentRowData = rowData;

                // Order matters. getTimeString sets _timeString and _currentDataDate before
                // populateDetailPanel uses them for the time label and earnings dates. Smart text
                // and volume layout run last because they measure the content just written.
                getTimeString(start, end);
                populateDetailPanel(metaData, rowData);
                applySmartText();
                processVolumeDataPresentation();
            }
            else
            {
                // Invalid data hides only these four labels. Grid children and other header values
                // keep whatever they showed before.
                _lblDateDetail.Visibility = Visibility.Hidden;
                _lblTimeDetail.Visibility = Visibility.Hidden;
                _lblVolumeTitle.Visibility = Visibility.Hidden;
                _lblRelativeVolumeTitle.Visibility = Visibility.Hidden;
            }
        }

        private void MainWindow_receiveSymbolFromComboEvent(string symbol)
        {
           // Emptying the grid makes the next valid data event go through populateDetailPanel's
           // empty-panel branches, so the grid is rebuilt for the new symbol's columns.
           _pnlDetail.Children.Clear();
           _pnlDetail.RowDefinitions.Clear();

            _mainWindow.setNewSymbol(symbol);
        }


        //Used to hide a column for the window transition test
        public int getRightSideColInfoCount()
        {
           // Number of right-side columns from the last populate.
           return _rightSide.Count();
        }

        public int getLeftSideColInfoCount()
        {
            return _leftSide.Count();
        }


        /// <summary>
        /// Reports which side the next column would go to after the last populate. For example,
        /// after four columns starting on the left it is back at 0.
        /// </summary>
        public int getSideRightLeftIndicator()
        {
           return _sideRightLeft;
        }

        /// <summary>
        /// populateDetailPanel overwrites this from _displayBeginPopulate when it starts, so a
        /// value set here only matters until the next data event.
        /// </summary>
        public void setSideRightLeftIndicator(int value)
        {
            _sideRightLeft = value;
        }


        public int getDisplayBeginPopulate()
        {
            return _displayBeginPopulate;
        }

        /// <summary>
        /// Takes effect at the next populateDetailPanel: 0 starts on the left and 1 on the right.
        /// Any other value leaves both side lists empty, because neither branch there adds a column
        /// or flips the side.
        /// </summary>
        public void setDisplayBeginPopulate(int value)
        {
            _displayBeginPopulate = value;
        }

        /// <summary>
        /// Uses data from subbed external window data via the column header order to populate the detail panel dynamically. Inserts data according to the sideRightLeft of the given InternalCode.
        /// The first function only populates the panel by order of the column headers.
        /// 
        /// </summary>
        /// <param name="metaData"></param>
        /// <param name="rowData"></param>
        private void populateDetailPanel(TopListInfo metaData, RowData rowData)
        {
            // Worked example: with _displayBeginPopulate 0 and columns A, B, C, D, E (symbol
            // excluded), the left side gets A, C, E and the right side gets B, D. Starting at 1
            // swaps them. The two counts therefore differ by at most one.
            _sideRightLeft = _displayBeginPopulate;
            _rightSide.Clear();
            _leftSide.Clear();
    

            foreach(ColumnInfo metaDataCol in metaData.Columns)
            {
                // The symbol column is skipped entirely, so it neither takes a slot nor shifts the
                // alternation.
                if (metaDataCol.WireName == "c_D_Symbol")
                {
                    continue;
                }

                if(_sideRightLeft == 0)
                {
                    _leftSide.Add(metaDataCol);
                }

                if(_sideRightLeft == 1)
                {
                    _rightSide.Add(metaDataCol);
                }

                //Switches which side of the window a wirename will be placed based off of last known stream size, or if populating for the first time.
                if(_sideRightLeft == 0)
                {
                    _sideRightLeft = 1;
                }
                else if(_sideRightLeft == 1)
                {
                    _sideRightLeft = 0;
                }
            }
            
            // The header is refreshed before any grid work, on every valid event, whichever branch
            // follows.
            processUserNonchangeables(rowData);
          

            // Chooses by grid emptiness and width. An empty wide panel is built in two sections.
            // An empty thin panel with four or seven column definitions is built in one section. A
            // populated panel has its values updated in place and keeps its controls.
            if (_pnlDetail.Children.Count == 0 && _currentWidthOfThisWindow > WINDOW_WIDTH_THRESHOLD)
            {
                _pnlDetail.Children.Clear();
                _pnlDetail.RowDefinitions.Clear();
                populateDetailTab(rowData);
            }
            else if(_currentWidthOfThisWindow <= WINDOW_WIDTH_THRESHOLD && _pnlDetail.Children.Count == 0 && _pnlDetail.ColumnDefinitions.Count == COLUMNS_MIN)
            {
                fillEmptyThinWindow();
            }
            else if (_currentWidthOfThisWindow <= WINDOW_WIDTH_THRESHOLD && _pnlDetail.Children.Count == 0 && _pnlDetail.ColumnDefinitions.Count == COLUMNS_MAX)
            {
                // Column definitions are removed from the highest index down so each index is
                // still valid. This leaves the four columns that fillEmptyThinWindow requires, and
                // InvalidateVisual asks for a rerender after the change.
                _pnlDetail.ColumnDefinitions.RemoveAt(6);
                _pnlDetail.ColumnDefinitions.RemoveAt(5);
                _pnlDetail.ColumnDefinitions.RemoveAt(4);

                fillEmptyThinWindow();
                this.InvalidateVisual();
            }
            else if (!(_currentWidthOfThisWindow <= WINDOW_WIDTH_THRESHOLD) && _pnlDetail.Children.Count > 0 && _isTwoSections)
            {
                // The in-place update keeps existing controls and their order and only replaces
                // content and graphics. This is why the layout transitions can rely on the
                // children staying where they were put.
                updateTopListData(rowData);
            }
            else if (_currentWidthOfThisWindow <= WINDOW_WIDTH_THRESHOLD && _pnlDetail.Children.Count > 0 && !_isTwoSections)
            {
                updateTopListData(rowData);
            }
            else if (_currentWidthOfThisWindow > WINDOW_WIDTH_THRESHOLD && _pnlDetail.Children.Count > 0 && _isTwoSections)
            {
                updateTopListData(rowData);
            }

            // Refreshed after the grid work so the volume title reflects the current market state.
            // GetVolumeLabel reads this field.
            _outsideMarketHours = _mainWindow.getOutSideMarkeHours();
            _lblVolumeTitle.Content = GetVolumeLabel();
        }

        /// <summary>
        /// Fills the header (price, volume, relative volume, company, time and change) from the
        /// row. It runs on every valid data event, before the grid is touched.
        /// </summary>
        private void processUserNonchangeables(RowData rowData)
        { 
            // Reset to 36 before measuring because getTextLength uses the label's current font
            // size. Without the reset, a price shrunk on an earlier event would keep being
            // measured at 24.
            _lblPriceDetail.FontSize                    = 36;
            int placesPastDecimalPrice                  = getPlacesPastDecimal(rowData);
            // The "***" marker from getDoubleString means the value is missing or does not parse,
            // and it is shown as empty text.
            _lblPriceDetail.Content                     = getDoubleString(rowData, "c_Price", placesPastDecimalPrice) == "***" ? "" : getDoubleString(rowData, "c_Price", placesPastDecimalPrice);
            
            //Shorter text, example: 1.25, 5.65
            if(getTextLength(_lblPriceDetail.Content.ToString(), _lblPriceDetail) > 141)
            {
                // A price whose text is wider than 141 at size 36 drops to size 24, with a top
                // margin of 10 to keep it aligned.
                _lblPriceDetail.FontSize            = 24;
                _lblPriceDetail.Margin              = new Thickness(0, 10, 0, 0);     
            }
            else
            {
                _lblPriceDetail.FontSize            = 36;
                _lblPriceDetail.Margin              = new Thickness(0, 0, 0, 0);
            }


            // Zero decimals, and c_TV is exempt from K/M/B/T abbreviation in getDoubleString, so
            // 1234567 becomes "1,234,567". The Tag keeps this full text so
            // processVolumeDataPresentation can re-parse it and switch between abbreviated and
            // full forms.
            _lblVolume.Content                          = getDoubleString(rowData, "c_TV", 0) == "***" ? "" : getDoubleString(rowData, "c_TV", 0);
            _lblVolume.Tag                              = _lblVolume.Content.ToString();
            // Two decimals. Values of magnitude 1000 or more are abbreviated, so 1500 becomes
            // "1.50K".
            _lblRelativeVolume.Content                  = getDoubleString(rowData, "c_RV", 2) == "***" ? "" : getDoubleString(rowData, "c_RV", 2);

            //Extra label information
            string exchange                             = CommonAlertFields.GetExchange(rowData);
            // The company label reads "Name (Exchange:Symbol)". The exchange comes from the row
            // and the symbol from the main window.
            string currentSymbol                        = _mainWindow.getCurrentSymbol();
            _shortWindowName                            = CommonAlertFields.GetCompanyName(rowData);
            string exchangeAndSymbol                    = "(" + (exchange + ":" + currentSymbol) + ")";
            _lblCompanyNameDetail.Content               = CommonAlertFields.GetCompanyName(rowData) + " " + exchangeAndSymbol;
            // Shows the text built by getTimeString earlier in the same data event.
            _lblTimeDetail.Content                      = _timeString;


            // The change label is updated only when both c_FCP and c_FCD exist and parse.
            // Otherwise it keeps its previous text and color.
            decimal FCDP;
            FCDP                                        = 0;
            double FCP                                  = 0.00;
            if(rowData.Data.ContainsKey("c_FCP") && rowData.Data.ContainsKey("c_FCD")
                && CyleNia.MiscSupport.ServerFormats.TryParse(rowData.GetAsString("c_FCP") , out FCP)
                && decimal.TryParse(rowData.GetAsString("c_FCD"), NumberStyles.Any, CultureInfo.InvariantCulture , out FCDP))
            {
                Brush correctBrushColor;
                string plusSign = "";
                
                
                // The sign picks the color. Only positive values get an explicit "+ ", since
                // negative numbers carry their own minus sign from formatting.
                if(FCDP > 0)
                {
                    plusSign                            = "+ ";
                    correctBrushColor                   = Brushes.Green;

                }
                else if(FCDP < 0)
                {
                    correctBrushColor                   = Brushes.Red;
                }
                else
                {
                    correctBrushColor                   = Brushes.Black;
                }

                // Decimal Math.Round uses banker's rounding, so 1.235 becomes 1.24 and 1.225
                // becomes 1.22. Worked example: c_FCD 1.234 and c_FCP 0.567 give "+ 1.23 (0.57%)".
                // The "0.##" format drops trailing zeros, so 1.20 shows as "1.2%".
                string firstHalfWireStatus              = plusSign + Math.Round(FCDP, 2).ToString("#,0.00");
                string lastHalfWireStatus               = " (" + Math.Round(FCP, 2).ToString("0.##") + "%)";


                _lblChangeDollarPercentDetail.Content       = firstHalfWireStatus + lastHalfWireStatus;
                _lblChangeDollarPercentDetail.Foreground    = correctBrushColor;

            }

           

        }
      
        /// <summary>
        /// Empties the header labels, the volume Tag and the flag images, but leaves the grid
        /// alone. clearTotalChildrenDetailPanel combines this with emptying the grid.
        /// </summary>
        private void clearLabelData()
        {
            _lblCompanyNameDetail.Content = "";
            _lblChangeDollarPercentDetail.Content = "";
            _lblPriceDetail.Content = "";
            _lblVolume.Content = "";
            _lblVolume.Tag = "";
            _lblRelativeVolume.Content = "";
            _shortWindowName = "";
            _imgCountrySimilar.Source = null;
            _imgCountryDetail.Source = null;
            _imgCountryFlag.Source = null;
            _txtBlockCompanyUrl.Text = "";
        }

        /// <summary>
        /// Full reset. Afterwards the grid has no children, so the next valid data event rebuilds
        /// it from scratch.
        /// </summary>
        public void clearTotalChildrenDetailPanel()
        {
            clearLabelData();
            _pnlDetail.Children.Clear();
            _pnlDetail.RowDefinitions.Clear();
        }

        /// <summary>
        /// Takes the internal code and converts it to a wirename
        /// </summary>
        /// <param name="internalCode"></param>
        /// <returns></returns>
        private string WireName(string internalCode)
        {
            // Conversion is delegated to CommonAlertFields. The returned name is the key used to
            // read values from the row.
            return CommonAlertFields.GetFilterWireName(internalCode);
        }

        /// <summary>
        /// Overload that converts the column's InternalCode.
        /// </summary>
        private string WireName(ColumnInfo column)
        {
            return WireName(column.InternalCode);
        }

        /// <summary>
        /// Returns the company name captured at the last header refresh, or empty after
        /// clearLabelData.
        /// </summary>
        public string getShortWindowName()
        {
            return _shortWindowName;
        }

        /// <summary>
        /// Turns one column's value into display text for a value label, according to the column's
        /// Format and Units.
        /// </summary>
        private string processUserChangeables(RowData rowData, ColumnInfo c)
        {
           // An empty or null Format starts from the raw string. Format "p" with Units "%" gives
           // two decimals plus "%", and otherwise "$" with price-based decimals. An integer Format
           // N with Units "$" still uses price-based decimals, with "%" uses N decimals plus "%",
           // and otherwise uses N decimals. Any other Format leaves "". A "***" anywhere makes the
           // result "".
           string returnMe = "";
            int placesPastDecimalAlert                  = getPlacesPastDecimal(rowData);
            if (c.Format == "" || c.Format == null)
            {
                returnMe                                = rowData.GetAsString(WireName(c) , "***");

            }

            if(c.Format == "p")
            {
                if(c.Units == "%")
                {
                    returnMe                            = getDoubleString(rowData, WireName(c), 2) + "%";
                }
                else
                {
                    returnMe                            = "$" + getDoubleString(rowData, WireName(c), placesPastDecimalAlert);
                }
            }

            if(CyleNia.MiscSupport.ServerFormats.TryParse(c.Format, out int result))
            {
                if(c.Units == "$")
                {
                    returnMe                            = "$" + getDoubleString(rowData, WireName(c), placesPastDecimalAlert);
                }
                else if(c.Units == "%")
                {
                    returnMe                            = getDoubleString(rowData, WireName(c), result) + "%";
                }
                else
                {
                    returnMe                            = getDoubleString(rowData, WireName(c), result);
                }
                
            }

            if(returnMe.Contains("***"))
            {
                return "";
            }

            return returnMe;
        }

        /// <summary>
        /// Chooses decimals for prices and dollar values. The result is 5 when c_Price parses below
        /// 1, so 0.85 displays as "0.85000"; otherwise it is 2, as it is for 12.3. A missing or
        /// unparsable price also gives 2.
        /// </summary>
        private int getPlacesPastDecimal(RowData rowData)
        {
            int placesPastDecimal               = 2;
            double result;

            if (rowData.Data.ContainsKey("c_Price") && CyleNia.MiscSupport.ServerFormats.TryParse(rowData.GetAsString("c_Price"), out result))
            {
                if (result < 1)
                {
                    placesPastDecimal               = 5;
                }
            }

            return placesPastDecimal;
        }

        /// <summary>
        /// Populates the detail panel of the current window state, being the default 4, or the window_width_threhhold's 7. We iterate over how many rows we will need given
        /// who has more. For every sideRightLeft column.InternalCode we see, we have to populate this window state according to the design requirements for formatting
        /// </summary>
        /// <param name="rowData"></param>
        private void populateDetailTab(RowData rowData)
        {
       
            // Rows needed are the longer side's count. For example, 3 left and 2 right need 3
            // rows; the equal-count branch gives the same result as Math.Max.
            int rowDefinitionNeeded             = 0;
            if(_leftSide.Count == _rightSide.Count)
            {
                rowDefinitionNeeded             = _leftSide.Count;
            }
            else
            {
                rowDefinitionNeeded             = Math.Max(_leftSide.Count, _rightSide.Count);
            }

            for(int i = 0; i < rowDefinitionNeeded; i++)
            {
                // Rows here use default RowDefinition sizing, unlike the fixed ROW_HEIGHT rows
                // used by the one-section layouts.
                _pnlDetail.RowDefinitions.Add(new RowDefinition());



                // Left entry i goes into the new row: the description in column 1, then the value
                // (label, cylinder or cone) in column 2, then a bottom border spanning both. A
                // graphic whose canvas comes back null, because the value is missing or zero,
                // leaves column 2 of that row empty.
                if(i < _leftSide.Count)
                {
                    Label labelForColumn1                               = new Label();
                    labelForColumn1                                     = styleLabel(labelForColumn1, _leftSide[i], rowData, 1);
                    _pnlDetail.Children.Add(labelForColumn1);
                    // RowDefinitions.Count - 1 is the row just added, which equals i.
                    Grid.SetRow(labelForColumn1, (_pnlDetail.RowDefinitions.Count - 1));
                    Grid.SetColumn(labelForColumn1, 1);

                    if(_leftSide[i].Graphics == "%R")
                    {
                        Canvas cylinderCanvasOne                            = new Canvas();
                        // The Tag must be set before getCanvasForCylinder, which reads the
                        // ColumnInfo from it, and updateTopListData later uses the same Tag to
                        // redraw. makeCylinder runs after sizing because it copies the canvas's
                        // width and height.
                        cylinderCanvasOne.Tag                               = _leftSide[i];
                        cylinderCanvasOne                                   = getCanvasForCylinder(rowData, cylinderCanvasOne);
                        if(cylinderCanvasOne != null)
                        {
                            makeCylinder(cylinderCanvasOne);
                            _pnlDetail.Children.Add(cylinderCanvasOne);
                            Grid.SetRow(cylinderCanvasOne, (_pnlDetail.RowDefinitions.Count - 1));
                            Grid.SetColumn(cylinderCanvasOne, 2);
                        }

                    }
                    else if(_leftSide[i].Graphics == "RBCone")
                    {
                        Canvas coneCanvasOne                             = new Canvas();
                        coneCanvasOne.Tag                                = _leftSide[i];
                        coneCanvasOne                                    = getCanvasForCone(rowData, coneCanvasOne);
                        if(coneCanvasOne != null)
                        {
                            _pnlDetail.Children.Add(coneCanvasOne);
                            Grid.SetRow(coneCanvasOne, (_pnlDetail.RowDefinitions.Count - 1));
                            Grid.SetColumn(coneCanvasOne, 2);
                        }
                       
                    }
                    else
                    {
                        Label labelForColumn2                            = new Label();
                        labelForColumn2                                  = styleLabel(labelForColumn2, _leftSide[i], rowData, 2);
                        _pnlDetail.Children.Add(labelForColumn2);
                        Grid.SetRow(labelForColumn2, (_pnlDetail.RowDefinitions.Count - 1));
                        Grid.SetColumn(labelForColumn2, 2);
                    }
                    

                    // The border spans columns 1 and 2 so the underline runs beneath both the
                    // description and its value. It has no background, so the content stays
                    // visible.
                    Border cellBorderOne                                              = getCellBorder();
                    _pnlDetail.Children.Add(cellBorderOne);
                    Grid.SetRow(cellBorderOne, _pnlDetail.RowDefinitions.Count - 1);
                    Grid.SetColumn(cellBorderOne, 1);
                    Grid.SetColumnSpan(cellBorderOne, 2);

                }

                // The right side mirrors the left in columns 4 and 5. With an odd column count,
                // one side has one entry fewer and its half of the last row stays empty.
                if(i < _rightSide.Count)
                {
                    Label labelForColumn3                                = new Label();
                    labelForColumn3                                      = styleLabel(labelForColumn3, _rightSide[i], rowData, 4);
                    _pnlDetail.Children.Add(labelForColumn3);
                    Grid.SetRow(labelForColumn3, (_pnlDetail.RowDefinitions.Count - 1));
                    Grid.SetColumn(labelForColumn3, 4);

                    if(_rightSide[i].Graphics == "%R")
                    {
                        Canvas cylinderCanvasTwo                         = new Canvas();
                        cylinderCanvasTwo.Tag                            = _rightSide[i];
                        cylinderCanvasTwo                                = getCanvasForCylinder(rowData, cylinderCanvasTwo);
                        if(cylinderCanvasTwo != null)
                        {
                            makeCylinder(cylinderCanvasTwo);
                            _pnlDetail.Children.Add(cylinderCanvasTwo);
                            Grid.SetRow(cylinderCanvasTwo, (_pnlDetail.RowDefinitions.Count - 1));
                            Grid.SetColumn(cylinderCanvasTwo, 5);
                        }
                    }
                    else if(_rightSide[i].Graphics == "RBCone")
                    {
                        Canvas coneCanvasTwo                            = new Canvas();
                        coneCanvasTwo.Tag                               = _rightSide[i];
                        coneCanvasTwo                                   = getCanvasForCone(rowData, coneCanvasTwo);
                        if(coneCanvasTwo != null)
                        {
                            _pnlDetail.Children.Add(coneCanvasTwo);
                            Grid.SetRow(coneCanvasTwo, (_pnlDetail.RowDefinitions.Count - 1));
                            Grid.SetColumn(coneCanvasTwo, 5);
                        }

                    }
                    else
                    {
                        Label labelForColumn4                            = new Label();
                        labelForColumn4                                  = styleLabel(labelForColumn4, _rightSide[i], rowData, 5);
                        _pnlDetail.Children.Add(labelForColumn4);
                        Grid.SetRow(labelForColumn4, (_pnlDetail.RowDefinitions.Count - 1));
                        Grid.SetColumn(labelForColumn4, 5);
                    }

                   

                    Border cellBorderTwo                            = getCellBorder();
                    _pnlDetail.Children.Add(cellBorderTwo);
                    Grid.SetRow(cellBorderTwo, _pnlDetail.RowDefinitions.Count - 1);
                    Grid.SetColumn(cellBorderTwo, 4);
                    Grid.SetColumnSpan(cellBorderTwo, 2);
                }

            }


        }

        /// <summary>
        /// Turns two sections into one. It removes right-side controls (borders in column 4, labels
        /// in columns 4 and 5, canvases in column 5) and drops column definitions 6, 5 and 4. It
        /// then re-adds the right entries as fixed-height rows below the existing ones, in columns
        /// 1 and 2. With no right-side columns it does nothing.
        /// </summary>
        private void hideColumn()
        {
            if(_rightSide.Count > 0)
            {
                List<Label> columnFourLabels             = new List<Label>();
                List<Label> columnFiveLabels             = new List<Label>();
                List<Border> columnFourBorders           = new List<Border>();
                List<Canvas> columnFiveCanvas            = new List<Canvas>();

                // Children are collected first and removed in a separate loop, so the collection
                // is never changed while it is being enumerated.
                foreach(var child in _pnlDetail.Children)
                {
                    if(child.GetType() == typeof(Border) && Grid.GetColumn((FrameworkElement)child) == 4)
                    {
                        columnFourBorders.Add((Border)child);
                    }
                }

                foreach(Border b in columnFourBorders)
                {
                    _pnlDetail.Children.Remove(b);
                }
                

                foreach(var child in _pnlDetail.Children)
                {
                    if (Grid.GetColumn((FrameworkElement)child) == 4 && child.GetType() == typeof(Label))
                    {
                        columnFourLabels.Add((Label)child);
                    }
                }

                foreach (Label label in columnFourLabels)
                {
                    _pnlDetail.Children.Remove(label);
                }

                foreach (var child in _pnlDetail.Children)
                {
                    if (Grid.GetColumn((FrameworkElement)child) == 5 && child.GetType() == typeof(Label))
                    {
                        columnFiveLabels.Add((Label)child);
                    }
                }

                foreach (Label label in columnFiveLabels)
                {
                    _pnlDetail.Children.Remove(label);
                }


                foreach(var child in _pnlDetail.Children)
                {
                    if(Grid.GetColumn((FrameworkElement)child) == 5 && child.GetType() == typeof(Canvas))
                    {
                        columnFiveCanvas.Add((Canvas)child);
                    }
                }

                foreach(Canvas canvas in columnFiveCanvas)
                {
                    _pnlDetail.Children.Remove(canvas);
                }


                // Each guard removes the highest remaining index first so the lower indices stay
                // valid. Starting from seven columns, this leaves COLUMNS_MIN.
                if (_pnlDetail.ColumnDefinitions.Count > COLUMNS_MIN + 2)
                {
                    _pnlDetail.ColumnDefinitions.RemoveAt(COLUMNS_MIN + 2);
                }

                
                if (_pnlDetail.ColumnDefinitions.Count > COLUMNS_MIN + 1)
                {
                    _pnlDetail.ColumnDefinitions.RemoveAt(COLUMNS_MIN + 1);
                }

                if (_pnlDetail.ColumnDefinitions.Count > COLUMNS_MIN)
                {
                    _pnlDetail.ColumnDefinitions.RemoveAt(COLUMNS_MIN);
                }

                // Right entries are appended after the current last row, so with 3 rows present,
                // right entry 0 lands in row 3. Values come from _currentRowData. Description
                // labels still go in ascending row order, which measureString depends on.
                for(int i = 0; i < _rightSide.Count; i++)
                {
                    RowDefinition rowdef            = new RowDefinition();
                    rowdef.Height                   = new GridLength(ROW_HEIGHT, GridUnitType.Pixel);
                    rowdef.MinHeight                = ROW_HEIGHT;
                    rowdef.MaxHeight                = ROW_HEIGHT;
                    _pnlDetail.RowDefinitions.Add(rowdef);

                    Label labelForColumn1           = new Label();
                    labelForColumn1                 = styleLabel(labelForColumn1, _rightSide[i], _currentRowData, 1);

                    if(_rightSide[i].Graphics == "%R")
                    {
                        // styleForCylinder and styleForCone return null when the value is missing
                        // or zero. In that case column 2 of the row stays empty.
                        Canvas cylinderCanvasThree  = styleForCylinder(_rightSide[i], _currentRowData, 2);
                        if(cylinderCanvasThree != null)
                        {
                            _pnlDetail.Children.Add(cylinderCanvasThree);
                            Grid.SetRow(cylinderCanvasThree, (_pnlDetail.RowDefinitions.Count - 1));
                            Grid.SetColumn(cylinderCanvasThree, 2);
                        }
                        
                    }

                    else if(_rightSide[i].Graphics == "RBCone")
                    {
                        Canvas coneCanvasThree      = styleForCone(_rightSide[i], _currentRowData, 2);
                        if(coneCanvasThree != null)
                        {
                            _pnlDetail.Children.Add(coneCanvasThree);
                            Grid.SetRow(coneCanvasThree, (_pnlDetail.RowDefinitions.Count - 1));
                            Grid.SetColumn(coneCanvasThree, 2);
                        }
                    }
                    else
                    {
                        Label labelForColumn2       = new Label();
                        labelForColumn2             = styleLabel(labelForColumn2, _rightSide[i], _currentRowData, 2);
                        _pnlDetail.Children.Add(labelForColumn2);
                        Grid.SetRow(labelForColumn2, (_pnlDetail.RowDefinitions.Count - 1));
                        Grid.SetColumn(labelForColumn2, 2);
                    }
                    
                    _pnlDetail.Children.Add(labelForColumn1);
                    Grid.SetRow(labelForColumn1, (_pnlDetail.RowDefinitions.Count - 1));
                    Grid.SetColumn(labelForColumn1, 1);

                    Border cellBorderOne        = getCellBorder();
                    _pnlDetail.Children.Add(cellBorderOne);
                    Grid.SetRow(cellBorderOne, _pnlDetail.RowDefinitions.Count - 1);
                    Grid.SetColumn(cellBorderOne, 1);
                    Grid.SetColumnSpan(cellBorderOne, 2);

                   
                }
                
                return;
            }
        }

        /// <summary>
        /// Builds a one-section grid from nothing: left entries first, then right entries, each in
        /// its own fixed-height row in columns 1 and 2. It runs only on an empty grid with four
        /// column definitions, and it marks the tab as single-section so later resizes know which
        /// layout exists.
        /// </summary>
        private void fillEmptyThinWindow()
        {
           if(_pnlDetail.Children.Count == 0 && _pnlDetail.ColumnDefinitions.Count == COLUMNS_MIN)
           {
                _isTwoSections = false;
                
                // Left entry i lands in row i, so the right entries start at row _leftSide.Count.
                // replaceColumn treats that row as the first right-side row.
                for(int i = 0; i < _leftSide.Count; i++)
                {
                    RowDefinition rowdef                                = new RowDefinition();
                    rowdef.Height                                       = new GridLength(ROW_HEIGHT, GridUnitType.Pixel);
                    rowdef.MinHeight                                    = ROW_HEIGHT;
                    rowdef.MaxHeight                                    = ROW_HEIGHT;
                    _pnlDetail.RowDefinitions.Add(rowdef);
                    
                    Label labelForColumn1                               = new Label();
                    labelForColumn1                                     = styleLabel(labelForColumn1, _leftSide[i], _currentRowData, 1);

                    if(_leftSide[i].Graphics == "%R")
                    {
                        Canvas cylinderCanvasThree                      = styleForCylinder(_leftSide[i], _currentRowData , 2);
                        if(cylinderCanvasThree != null)
                        {
                            _pnlDetail.Children.Add(cylinderCanvasThree);
                            Grid.SetRow(cylinderCanvasThree, (_pnlDetail.RowDefinitions.Count - 1));
                            Grid.SetColumn(cylinderCanvasThree, 2);
                        }
                      
                    }
                    else if(_leftSide[i].Graphics == "RBCone")
                    {
                        Canvas coneCanvasThree                              = styleForCone(_leftSide[i], _currentRowData, 2);
                        if(coneCanvasThree != null)
                        {
                            _pnlDetail.Children.Add(coneCanvasThree);
                            Grid.SetRow(coneCanvasThree, (_pnlDetail.RowDefinitions.Count - 1));
                            Grid.SetColumn(coneCanvasThree, 2);
                        }
                    }
                    else
                    {
                        Label labelForColumn2                               = new Label();
                        labelForColumn2                                     = styleLabel(labelForColumn2, _leftSide[i], _currentRowData, 2);
                        _pnlDetail.Children.Add(labelForColumn2);
                        Grid.SetRow(labelForColumn2, (_pnlDetail.RowDefinitions.Count - 1));
                        Grid.SetColumn(labelForColumn2, 2);
                    }
                    
                    _pnlDetail.Children.Add(labelForColumn1);
                    Grid.SetRow(labelForColumn1, (_pnlDetail.RowDefinitions.Count -1));
                    Grid.SetColumn(labelForColumn1, 1);

                    Border cellBorderOne                                                = getCellBorder();
                    _pnlDetail.Children.Add(cellBorderOne);
                    Grid.SetRow(cellBorderOne, _pnlDetail.RowDefinitions.Count - 1);
                    Grid.SetColumn(cellBorderOne, 1);
                    Grid.SetColumnSpan(cellBorderOne, 2);

                }

                for(var i = 0; i < _rightSide.Count; i++)
                {
                    RowDefinition rowdef                                = new RowDefinition();
                    rowdef.Height                                       = new GridLength(ROW_HEIGHT, GridUnitType.Pixel);
                    rowdef.MinHeight                                    = ROW_HEIGHT;
                    rowdef.MaxHeight                                    = ROW_HEIGHT;
                    _pnlDetail.RowDefinitions.Add(rowdef);

                    Label labelForColumn1                               = new Label();
                    labelForColumn1                                     = styleLabel(labelForColumn1, _rightSide[i], _currentRowData, 1);

                    if(_rightSide[i].Graphics == "%R")
                    {
                        Canvas cylinderCanvasFour                       = styleForCylinder(_rightSide[i], _currentRowData, 2);
                        if(cylinderCanvasFour != null)
                        {
                            _pnlDetail.Children.Add(cylinderCanvasFour);
                            Grid.SetRow(cylinderCanvasFour, (_pnlDetail.RowDefinitions.Count - 1));
                            Grid.SetColumn(cylinderCanvasFour, 2);
                        }
                       
                    }
                    else if(_rightSide[i].Graphics == "RBCone")
                    {
                        Canvas coneCanvasFour                               = styleForCone(_rightSide[i], _currentRowData, 2);
                        if(coneCanvasFour != null)
                        {

                            _pnlDetail.Children.Add(coneCanvasFour);
                            Grid.SetRow(coneCanvasFour, (_pnlDetail.RowDefinitions.Count - 1));
                            Grid.SetColumn(coneCanvasFour, 2);
                        }
                    }
                    else
                    {
                        Label labelForColumn2                               = new Label();
                        labelForColumn2                                     = styleLabel(labelForColumn2, _rightSide[i], _currentRowData, 2);
                        _pnlDetail.Children.Add(labelForColumn2);
                        Grid.SetRow(labelForColumn2, (_pnlDetail.RowDefinitions.Count - 1));
                        Grid.SetColumn(labelForColumn2, 2);
                    }
                   
                    _pnlDetail.Children.Add(labelForColumn1);
                    Grid.SetRow(labelForColumn1, (_pnlDetail.RowDefinitions.Count -1));
                    Grid.SetColumn(labelForColumn1, 1);

                    Border cellBorderTwo                                                = getCellBorder();
                    _pnlDetail.Children.Add(cellBorderTwo);
                    Grid.SetRow(cellBorderTwo, _pnlDetail.RowDefinitions.Count - 1);
                    Grid.SetColumn(cellBorderTwo, 1);
                    Grid.SetColumnSpan(cellBorderTwo, 2);

                }
                
           }
        }

        /// <summary>
        /// Turns one section back into two. It removes labels, borders and canvases in rows at or
        /// past the left-side count, drops those row definitions, and appends three column
        /// definitions. It then rebuilds the right entries beside the left ones, from row 0 down,
        /// in columns 4 and 5.
        /// </summary>
        private void replaceColumn()
        {

            // Right-side rows are taken to start right after the left ones, as fillEmptyThinWindow
            // lays them out. For example, 3 left and 2 right means the contents of rows 3 and 4
            // are removed.
            int leftGridRowCount            = _leftSide.Count;
            int totalGridRowCount           = _rightSide.Count + _leftSide.Count;

            List<Label> labelsToRemove      = new List<Label>();
            List<Border> borderToRemove     = new List<Border>();
            List<Canvas> canvasToRemove     = new List<Canvas>();

            int totalChildrenRemoved        = 0;
            foreach(var child in _pnlDetail.Children)
            {
              
                if(Grid.GetRow((FrameworkElement)child) >= leftGridRowCount && child.GetType() == typeof(Label))
                {
                    labelsToRemove.Add((Label)child);
                    totalChildrenRemoved += 1;
                }

            }

            foreach(Label l in labelsToRemove)
            {
                _pnlDetail.Children.Remove(l);
            }

            totalChildrenRemoved = 0;

            foreach(var child in _pnlDetail.Children)
            {
                if(Grid.GetRow((FrameworkElement)child) >= leftGridRowCount && child.GetType() == typeof(Border))
                {
                    borderToRemove.Add((Border)child);
                    totalChildrenRemoved += 1;
                }
             
            }

            foreach(Border b in borderToRemove)
            {
                _pnlDetail.Children.Remove(b);
            }


            totalChildrenRemoved = 0;
            
            foreach(var child in _pnlDetail.Children)
            {
                if(Grid.GetRow((FrameworkElement)child) >= leftGridRowCount && child.GetType() == typeof(Canvas))
                {
                    canvasToRemove.Add((Canvas)child);
                    totalChildrenRemoved += 1;
                }
            }

            foreach(Canvas canvas in canvasToRemove)
            {
                _pnlDetail.Children.Remove(canvas);
            }


            // Row definitions are removed from the highest index down so each RemoveAt index still
            // exists. The Count check skips indices that are already gone.
            for (int i = totalGridRowCount - 1; i >= leftGridRowCount; i--)
            {
                if (_pnlDetail.RowDefinitions.Count > i)
                {
                    _pnlDetail.RowDefinitions.RemoveAt(i);
                }
            }

            // Appended as columns 4, 5 and 6: a default star-sized column, a fixed 100-pixel
            // column and a fixed 5-pixel column. This brings four columns back to seven, so
            // applySmartText measures both description columns again.
            ColumnDefinition colDef             = new ColumnDefinition();
            _pnlDetail.ColumnDefinitions.Add(colDef);
            colDef                              = new ColumnDefinition();
            colDef.Width                        = new GridLength(100, GridUnitType.Pixel);
            colDef.MinWidth                     = 100;
            colDef.MaxWidth                     = 100;
            _pnlDetail.ColumnDefinitions.Add(colDef);
            colDef                              = new ColumnDefinition();
            colDef.Width                        = new GridLength(5, GridUnitType.Pixel);
            colDef.MinWidth                     = 5;
            colDef.MaxWidth                     = 5;
            _pnlDetail.ColumnDefinitions.Add(colDef);

            // Right entry i goes back into row i, beside left entry i, with values from
            // _currentRowData. Its description label is added after the value, as in the other
            // builders.
            for (int row_counter = 0; row_counter < _rightSide.Count; row_counter++)
            {
                Label lblLabel                  = new Label(); 
                lblLabel                        = styleLabel(lblLabel, _rightSide[row_counter], _currentRowData, 4);
                
                if (_rightSide[row_counter].Graphics == "%R")
                {
                    Canvas cylinderCanvasFive   = styleForCylinder(_rightSide[row_counter], _currentRowData, 5);
                    if(cylinderCanvasFive != null)
                    {
                        _pnlDetail.Children.Add(cylinderCanvasFive);
                        Grid.SetRow(cylinderCanvasFive, row_counter);
                        Grid.SetColumn(cylinderCanvasFive, 5);
                    }
                   
                }
                else if(_rightSide[row_counter].Graphics == "RBCone")
                {
                    Canvas coneCanvasFive           = styleForCone(_rightSide[row_counter], _currentRowData, 5);
                    if(coneCanvasFive != null)
                    {
                        _pnlDetail.Children.Add(coneCanvasFive);
                        Grid.SetRow(coneCanvasFive, row_counter);
                        Grid.SetColumn(coneCanvasFive, 5);
                    }
                }
                else
                {
                    Label labelForColumn2       = new Label();
                    labelForColumn2             = styleLabel(labelForColumn2, _rightSide[row_counter], _currentRowData, 5);
                    _pnlDetail.Children.Add(labelForColumn2);
                    Grid.SetRow(labelForColumn2, row_counter);
                    Grid.SetColumn(labelForColumn2, 5);
                }
                
                _pnlDetail.Children.Add(lblLabel);
                
                Grid.SetRow(lblLabel, row_counter);
                Grid.SetColumn(lblLabel, 4);

                Border cellBorderThree          = getCellBorder();
                _pnlDetail.Children.Add(cellBorderThree);
                Grid.SetRow(cellBorderThree, row_counter);
                Grid.SetColumn(cellBorderThree, 4);
                Grid.SetColumnSpan(cellBorderThree, 2);
            }

        }


        /// <summary>
        /// Only used on the thinner window state to create the granular graphics. This function is used to create an empty window, without the
        /// price and so forth, but a fully created right/left side of empty data. This is for the hideColumn function.
        /// </summary>
        /// <param name="inf"></param>
        /// <param name="rowData"></param>
        /// <param name="col_num"></param>
        /// <returns></returns>
        private Canvas styleForCylinder(ColumnInfo inf, RowData rowData, int col_num)
        {
            // Tag is set first because getCanvasForCylinder reads the ColumnInfo from it. The
            // result is a finished cylinder canvas, or null when the value is missing or zero.
            Canvas cylinderCanvasOne                        = new Canvas();
            cylinderCanvasOne.Tag                           = inf;
            cylinderCanvasOne                               = getCanvasForCylinder(rowData, cylinderCanvasOne);
            if(cylinderCanvasOne != null)
            {
                makeCylinder(cylinderCanvasOne);
            }
            
            
            return cylinderCanvasOne;
        }

        /// <summary>
        /// Cone counterpart of styleForCylinder, which also returns null for a missing or zero
        /// value.
        /// </summary>
        private Canvas styleForCone(ColumnInfo inf, RowData rowData, int col_num)
        {
            Canvas coneCanvas                               = new Canvas();
            coneCanvas.Tag                                  = inf;
            coneCanvas                                      = getCanvasForCone(rowData, coneCanvas);
            return coneCanvas;
 
        }

        /// <summary>
        /// Subscribes to the external function receiveTopListDataEvent(), sending data every 1 second to update.
        /// </summary>
        /// <param name="rowData"></param>
        private void updateTopListData(RowData rowData)
        {

            // Walks every grid child once per data event. Only Labels and Canvases whose Tag is a
            // ColumnInfo are changed, so borders keep their state.
            foreach (var child in _pnlDetail.Children)
            {
                //There are 3 column indexes of a grid: 1, 2, and 4, 5. 1s and 4s will be our labels with their internal codes as a description.
                //2s and 5s will be the data columns.
                if (child.GetType() == typeof(Label))
                {
                    Label c = (Label)child;
                    if (c != null)
                    {
                        //Check if label belongs to a labelInfo template. Each data/volume label will have this attached since it can be dynamically resized.
                        ColumnInfo labelInfo = c.Tag as ColumnInfo;
                        if (labelInfo != null)
                        {
                            //Only care about columns 2 and 5, being the data columns.
                            int column = Grid.GetColumn((FrameworkElement)child);
                            // Description labels in columns 1 and 4 also carry a ColumnInfo Tag,
                            // but they keep their text. Only value columns 2 and 5 get fresh
                            // content.
                            if (column == 2 || column == 5)
                            {
                                labelInfo = (ColumnInfo)c.Tag;
                                // Same earnings formatting as styleLabel. Non-empty date text
                                // becomes a wrapping, right-aligned two-line TextBlock at the
                                // smaller font; empty text uses the normal size.
                                if (labelInfo.WireName == "c_EarningD")
                                {
                                    string earningDateString = getEarningsDateText(rowData, labelInfo.WireName);
                                    if (earningDateString != "")
                                    {
                                        c.FontFamily = new System.Windows.Media.FontFamily("San Serif");
                                        c.FontSize = EARNING_DATE_FONT_SIZE;
                                        TextBlock tempTxtBlock = getEarningsDateTextBlock();
                                        tempTxtBlock.Text = earningDateString;
                                        c.Content = tempTxtBlock;
                                    }
                                    else
                                    {
                                        c.FontSize = DATA_LABEL_FONT_SIZE;
                                        c.Content = earningDateString;
                                    }
                                    double? wireValue = rowData.GetAsDouble(labelInfo.WireName, null);
                                    if (wireValue != null)
                                    {
                                        c.ToolTip = wireValue.Value.ToString();
                                        double wireValueAsDouble = (double)wireValue.Value;
                                        // Colors by the raw value. From -0.25 up to below 2 the
                                        // label is red with light text; from 2 up to below 4 it is
                                        // yellow; anything else is white. For example, 1.5 is red,
                                        // 3.25 is yellow, and -2.75 or 5 is white.
                                        if (wireValueAsDouble >= -.25 && wireValueAsDouble < 2.0)
                                        {
                                            c.Background = Brushes.Red;
                                            c.Foreground = Brushes.AntiqueWhite;
                                        }
                                        else if (wireValueAsDouble >= 2.0 && wireValueAsDouble < 4.0)
                                        {
                                            c.Background = Brushes.Yellow;
                                        }
                                        else
                                        {
                                            c.Background = Brushes.White;
                                        }
                                    }
                                }
                                else
                                {
                                    
                                    System.Windows.Media.FontFamily fontFamily = new System.Windows.Media.FontFamily("Arial");
                                    c.FontFamily = fontFamily;
                                    c.FontSize = DATA_LABEL_FONT_SIZE;
                                    c.Content = processUserChangeables(rowData, labelInfo);
                                }
                            }
                        }
                    }
                }
                else if (child.GetType() == typeof(Canvas))
                {
                    //Want to reset the Cylinder graphic when receiving newer, updated data.
                    Canvas cylinderCanvas = (Canvas)child;
                    if (cylinderCanvas != null)
                    {
                        ColumnInfo cylinderInfo = cylinderCanvas.Tag as ColumnInfo;
                        if(cylinderInfo != null)
                        {
                            if (cylinderInfo.Graphics == "%R")
                            {
                                // The canvas is reused so it keeps its grid row and column. Its
                                // children are cleared first because makeCylinder and makeCone add
                                // new elements on each call, which would otherwise pile up.
                                cylinderCanvas.Children.Clear();
                                cylinderCanvas = getCanvasForCylinder(rowData, cylinderCanvas);
                                if(cylinderCanvas != null)
                                {
                                    makeCylinder(cylinderCanvas);
                                }
                                
                            }
                            else if(cylinderInfo.Graphics == "RBCone")
                            {
                                cylinderCanvas.Children.Clear();
                                // getCanvasForCone changes the canvas passed in, so its return
                                // value is not needed here.
                                getCanvasForCone(rowData, cylinderCanvas);
                            }
                        }
                      
                    }
                }
            }
        }






        /// <summary>
        /// This function uses the current rowData from external window, a wirename, and how far past the decimal we want
        /// to go. Returns a string, world also run a function called checkMBT to see if it needs to display an abbreviated
        /// set of data instead.
        /// </summary>
        /// <param name="rowData"></param>
        /// <param name="internalCode"></param>
        /// <param name="placesPastDecimal"></param>
        /// <returns></returns>
        public static string getDoubleString(RowData rowData, string internalCode, int placesPastDecimal)
        {
            // Returns "***" when the key is absent or its text does not parse, and callers test
            // for that marker. The format "N0" + places gives "N02" for 2, which .NET treats like
            // "N2"; "N00" acts as "N0".
            string returnMe     = "***";
            string format       = "N0" + placesPastDecimal;

            if (rowData.Data.ContainsKey(internalCode) && CyleNia.MiscSupport.ServerFormats.TryParse(rowData.GetAsString(internalCode), out double doubleAsInt))
            {
                // c_TV and c_Price are never abbreviated. Other values of magnitude 1000 or more
                // use checkMBT, so 2500 becomes "2.50K", while 999.5 with two places stays
                // "999.50".
                if (internalCode == "c_TV" || internalCode == "c_Price")
                {
                    returnMe    = doubleAsInt.ToString(format);
                }
                else if (checkMBT(doubleAsInt) == "")
                {
                    returnMe    = doubleAsInt.ToString(format);
                }
                else
                {
                    returnMe    = checkMBT(doubleAsInt);
                }  
            }
            return returnMe;
        }

        //Populates the Date and Time header above the Change $ %
        private void getTimeString(DateTime? start = null, DateTime? end = null)
        {

            // End is preferred over start for both the text and _currentDataDate. With both null,
            // _timeString becomes a single space and _currentDataDate keeps its previous value.
            StringBuilder timeString       = new StringBuilder();
            string dateString              = "";

            _lblDateDetail.Content         = "";

            //Val from external window
            if (start != null || end != null)
            {
                if (end != null)
                {
                    timeString.Append(end.Value.ToString(GuiEnvironment.AlertTimeShortFormat));
                    _currentDataDate        = end.Value;

                }
                else if (start != null)
                {
                    timeString.Append(start.Value.ToString(GuiEnvironment.AlertTimeShortFormat));
                    _currentDataDate        = start.Value;
                }

                // The date format comes from the DATE_FORMAT config node, falling back to
                // "M/d/yyyy". Any exception during lookup or formatting is swallowed and leaves
                // the date part empty.
                try
                {
                    string sampleDate       = XmlHelper.PropertyForCulture(XmlHelper.Node(GuiEnvironment.XmlConfig, "DATE_FORMAT"), "TEXT", "M/d/yyyy");

                    if (sampleDate != null)
                    {
                        if (end != null)
                        {
                            dateString  = end.Value.ToString(sampleDate);
                        }
                        else
                        {
                            dateString  = start.Value.ToString(sampleDate);
                        }         
                    }
                    else
                    {
                        dateString      = "";
                    }
                }
                catch
                { }

                

            }

            // Time and date are joined by a space. processUserNonchangeables puts the result in
            // the time label.
            _timeString = timeString.ToString() + " " + dateString;

        }


        /// <summary>
        /// Takes a double value, checks which greater unit it should fall into, being K, M, B, or T and returns a string in the format of 0.50K.
        /// After parsing the double, it gets formatted to N02 and will display the abbreviation attached. 
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string checkMBT(double value)
        {
            // Ranges are tested on the absolute value so negatives are abbreviated too: -2500
            // gives "-2.50K", 1234567 gives "1.23M", 3.2e9 gives "3.20B" and 1.5e12 gives "1.50T".
            // Below 1000 it returns "", which getDoubleString reads as no abbreviation. The ranges
            // do not overlap, so at most one branch sets the result.
            string convertedTo          = "";
            double conversion;
            double magnitude            = Math.Abs(value);

            if (magnitude >= 1000 && magnitude < 1000000)
            {
                conversion      = ((value) / 1000);
                convertedTo     = conversion.ToString("N02") + "K";
            }

            if (magnitude >= 1000000 && magnitude < 1000000000)
            {
                conversion      = ((value) / 1000000);
                convertedTo     = conversion.ToString("N02") + "M";
            }

            if (magnitude >= 1000000000 && magnitude < 1000000000000)
            {
                conversion      = ((value) / 1000000000);
                convertedTo     = conversion.ToString("N02") + "B";
            }
            else if (magnitude >= 1000000000000)
            {
                conversion      = ((value) / 1000000000000);
                convertedTo     = conversion.ToString("N02") + "T";
            }
           
            return convertedTo;
        }


        /// <summary>
        /// First we need to differentiate which indexed column in the grid the label will be going to, thus we also get the internalCode of the header, check if the stream is big or small
        /// using the sideRightLeft, and then return the newly styled label. Some columns need to be formatted differently, one being cylinder and c_EarningsD. 
        /// The other stylings just call on the processUserChangeables function, which returns a string that determines how the panel will be displayed.
        /// 
        /// Colnum is the index of the column within the grid.
        /// </summary>
        /// <param name="lbl"></param>
        /// <param name="inf"></param>
        /// <param name="rowData"></param>
        /// <param name="colNum"></param>
        /// <returns></returns>
        private Label styleLabel(Label lbl, ColumnInfo inf, RowData rowData, int colNum)
        {
            // Reassigning to lbl means the caller's own label is styled and returned, and the
            // Label created first is discarded. The ColumnInfo Tag is what updateTopListData uses
            // to refresh the label, and measureString casts it to read the description.
            Label retVal                    = new Label();
            retVal                          = lbl;
            retVal.FontFamily               = new FontFamily("Arial");
            retVal.FontSize                 = DATA_LABEL_FONT_SIZE;
            retVal.Tag                      = inf;
            retVal.VerticalAlignment        = VerticalAlignment.Center;

            // Columns 1 and 4 hold descriptions: gray text taken from the column's Description,
            // which measureString may later swap for an abbreviation.
            if (colNum == 1 || colNum == 4)
            {
                retVal.Content              = inf.Description;
                retVal.Foreground           = Brushes.Gray;
                return retVal;
            }
            else if (colNum == 2 || colNum == 5)
            {
                // Columns 2 and 5 hold values: right-aligned and bold, with a right margin of 5.
                // With null rowData the label is styled but gets no content. Any other column
                // number gets only the shared font and Tag.
                retVal.HorizontalAlignment  = HorizontalAlignment.Right;
                retVal.Margin               = new Thickness(0, 0, 5, 0);
                retVal.Padding              = new Thickness(0, 0, 0, 0);
                retVal.FontWeight           = FontWeights.UltraBold;

                if (rowData != null)
                {
                    // The earnings column gets date text and the same color bands as in
                    // updateTopListData. Every other column gets its text from
                    // processUserChangeables.
                    if (inf.WireName == "c_EarningD")
                    {
                        string earningDateString = getEarningsDateText(rowData, inf.WireName);
                        if(earningDateString != "")
                        {
                            retVal.FontFamily = new FontFamily("San Serif");
                            retVal.FontSize = EARNING_DATE_FONT_SIZE;
                            TextBlock tempTxtBlock = getEarningsDateTextBlock();
                            tempTxtBlock.Text = earningDateString;
                            retVal.Content = tempTxtBlock;
                        }
                        else
                        {
                            retVal.FontSize = DATA_LABEL_FONT_SIZE;
                            retVal.Content = earningDateString;
                        }

                        double? wireValue = rowData.GetAsDouble(inf.WireName, null);
                        if (wireValue != null)
                        {
                            retVal.ToolTip = wireValue.Value.ToString();
                            double wireValueAsDouble = (double)wireValue.Value;
                            if (wireValueAsDouble >= -.25 && wireValueAsDouble < 2.0)
                            {
                                retVal.Background = Brushes.Red;
                                retVal.Foreground = Brushes.AntiqueWhite;
                            }
                            else if (wireValueAsDouble >= 2.0 && wireValueAsDouble < 4.0)
                            {
                                retVal.Background = Brushes.Yellow;
                            }
                            else
                            {
                                retVal.Background = Brushes.White;
                            }
                        }
                    }
                    else
                    {   
                        System.Windows.Media.FontFamily fontFamily = new System.Windows.Media.FontFamily("Arial");
                        retVal.FontFamily = fontFamily;
                        retVal.FontSize = DATA_LABEL_FONT_SIZE;
                        retVal.Content = processUserChangeables(rowData, inf);
                    }
                }
            }

            return retVal;
        }


        /// <summary>
        /// Attaches a border for the bottom of the data sides of the panel
        /// </summary>
        /// <returns></returns>
        private Border getCellBorder()
        {
            // A 1-pixel gray line along the bottom edge only. With no background, the row content
            // beneath it stays visible.
            Border ret = new Border();
            ret.BorderThickness = new Thickness(0, 0, 0, 1);
            SolidColorBrush scb = new SolidColorBrush(Colors.Gray);

            ret.BorderBrush = scb;



            return ret;
        }


        /// <summary>
        /// Checks how many columns total we have according to the current design state, and then measures the description labels accordingly.
        /// </summary>
        private void applySmartText()
        {
            // Seven columns means two sections, so description columns 4 and 1 are both measured.
            // Four columns means one section with descriptions only in column 1. Any other count
            // skips measuring.
            int total_columns     = _pnlDetail.ColumnDefinitions.Count;

            if (total_columns == COLUMNS_MAX)
            {
                measureString(4);
                measureString(1);
            }
            if (total_columns == COLUMNS_MIN)
            {

                measureString(1);
            }

        }

        /// <summary>
        /// This function is used by the graphical labels. It sets the head early on within populating the cell with the dateString, like "MAR 13", then inserts a carriage, and finishes with the before/after.
        /// </summary>
        /// <param name="rowData"></param>
        /// <param name="wireName"></param>
        /// <returns></returns>
        private string getEarningsDateText(RowData rowData, string wireName)
        {
            // The whole part is the business-day offset from _currentDataDate, and the fraction
            // selects the session. Returns "" when the value is missing, which callers show as
            // plain text.
            double? wireValue = rowData.GetAsDouble(wireName, null);
            if (wireValue != null)
            {
                string dateString = "";
                int businessDayCount = (int)Math.Truncate((decimal)wireValue.Value);


                // A negative value with a fraction has its truncated day count moved one more
                // business day back, so -2.75 lands three business days before the data date. A
                // positive 3.25 lands exactly three business days after it.
                if (wireValue < businessDayCount)
                {
                    dateString = BusinessDays.AddBusinessDays(_currentDataDate, businessDayCount - 1).ToString(getLocaleDateFormat()).ToUpper();
                }
                else
                {
                    dateString = BusinessDays.AddBusinessDays(_currentDataDate, businessDayCount).ToString(getLocaleDateFormat()).ToUpper();
                }

                int percentBase = 100;
                // The fraction in hundredths picks the session text. Plus or minus 0.25 gives
                // "PRE-MKT", 0.5 gives "MKT-HRS" and 0.75 gives "POST-MKT"; any other fraction,
                // including none, gives "MKT-HRS". The (int) cast truncates toward zero, so 3.25
                // yields 25 and -0.5 yields -50.
                int percentValue = (int)((wireValue.Value - (int)wireValue.Value) * percentBase);
                string percentResult = "";
                switch (percentValue)
                {
                    case -75:
                        percentResult = "PRE-MKT";
                        break;
                    case -50:
                        percentResult = "MKT-HRS";
                        break;
                    case -25:
                        percentResult = "POST-MKT";
                        break;
                    case 25:
                        percentResult = "PRE-MKT";
                        break;
                    case 50:
                        percentResult = "MKT-HRS";
                        break;
                    case 75:
                        percentResult = "POST-MKT";
                        break;
                    default:
                        percentResult = "MKT-HRS";
                        break;
                }


                // Date and session go on separate lines, for example "MAR 13" above "PRE-MKT".
                // Callers place this in a wrapping TextBlock.
                return dateString + Environment.NewLine + percentResult;
            }
            return "";
        }


        /// <summary>
        /// Called by the availability of the graphical labels within the window.
        /// </summary>
        /// <returns></returns>
        private TextBlock getEarningsDateTextBlock()
        {
            // A fresh TextBlock each call. Wrapping and right alignment keep the two-line earnings
            // text aligned with the other right-aligned values.
            TextBlock retVal = new TextBlock();
            retVal.TextWrapping = TextWrapping.Wrap;
            retVal.TextAlignment = TextAlignment.Right;
            return retVal;
        }

        /// <summary>
        /// Uses the current thread culture's month-day pattern only to decide the order. A pattern
        /// starting with "d" gives "d MMM", and anything else gives "MMM d". With en-US, whose
        /// pattern is "MMMM d", the result is "MMM d".
        /// </summary>
        private string getLocaleDateFormat()
        {
            string result = "";

            DateTimeFormatInfo dtNfo    = System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat;
            string MonthDayPattern      = dtNfo.MonthDayPattern;
            if (MonthDayPattern.Substring(0, 1).Equals("d"))
            {
                result = "d MMM";
            }
            else
            {
                result = "MMM d";
            }


            return result;
        }

        /// <summary>
        /// Entries missing PATTERN or REPLACEMENT are skipped, and a repeated pattern keeps its
        /// first replacement. A missing rules node simply yields no rules as far as this loop is
        /// concerned.
        /// </summary>
        private void GetHeaderAbbreviationRules()
        {

            var headerAbbreviationElements   = XmlHelper.Node(GuiEnvironment.XmlConfig, "HEADER_ABBREVIATION_RULES");
            foreach (XmlElement currentElement in XmlHelper.Enum(headerAbbreviationElements))
            {
                string pattern = XmlHelper.Property(currentElement, "PATTERN", null);
                string replacement = XmlHelper.Property(currentElement, "REPLACEMENT", null);
                if (pattern != null && replacement != null && (!_headerAbbreviationRules.ContainsKey(pattern)))
                {
                    _headerAbbreviationRules.Add(pattern, replacement);
                }
            }
        }

        /// <summary>
        /// Each matching rule is applied in turn, ignoring case, to the output of the previous one.
        /// PATTERN is treated as a regular expression. With no rules the value comes back
        /// unchanged.
        /// </summary>
        private string GetAbbreviatedString(string value)
        {
            foreach (string currentPattern in _headerAbbreviationRules.Keys)
            {
                string currentReplacement = _headerAbbreviationRules[currentPattern];
                if (Regex.IsMatch(value, currentPattern, RegexOptions.IgnoreCase))
                {
                    value = Regex.Replace(value, currentPattern, currentReplacement, RegexOptions.IgnoreCase);
                }
            }
            return value;
        }

        /// <summary>
        /// Takes the given string data type from a column, and using the given columns actual width, measures the string to its length and then decides if the string
        /// a) goes past the end of the given width and b) wraps, or c) fully abbreviates the string.
        /// </summary>
        /// <param name="col_num"></param>
        private void measureString(int col_num)
        {
            // Relies on description labels having been added in ascending row order from row 0.
            // The counter advances only on a match, so a label is considered only when its row
            // equals the number already processed. A gap in rows stops matching for the rest of
            // that column.
            int child_counter = 0;
            foreach (var child in _pnlDetail.Children)
            {
                //Row = 0 for all rows, being that this program is specifically targeted to a singular row, ie, the "description" Right/Left.
                if (Grid.GetRow((FrameworkElement)child) == child_counter && Grid.GetColumn((FrameworkElement)child) == col_num && child.GetType() == typeof(Label))
                {
                    double curColWidth                      = _pnlDetail.ColumnDefinitions[col_num].ActualWidth;
                    Label label                             = (Label)child;
                    // Always starts from the Description rather than the current content, so
                    // widening the window undoes an earlier abbreviation.
                    string original                         = ((ColumnInfo)label.Tag).Description;
                   
                    // The text width is rounded to one decimal before the comparison. For example,
                    // 87.46 becomes 87.5, which exceeds a column 87.4 wide and so gets
                    // abbreviated.
                    if (Math.Round(getTextLength(original, label), 1) > curColWidth)
                    {

                        label.Content                       = GetAbbreviatedString(original);
                    }
                    else
                    {
                        label.Content                       = original;
                    }

                    child_counter                           += 1;
                }
            }
        }


        /// <summary>
        /// Used by the graphical element's tooltips, dynamically getting the current text bounds on the given font.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="l"></param>
        /// <returns></returns>
        public static double getTextLength(string text, Label l)
        {
            // Measures with the label's own typeface and size at the label's DPI and returns the
            // width in device-independent units. Callers must set the font before calling, as
            // processUserNonchangeables does.
            FontFamily fontFamily       = l.FontFamily;
            FontStyle fontStyle         = l.FontStyle;
            FontWeight fontWeight       = l.FontWeight;
            FontStretch fontStretch     = l.FontStretch;
            double fontSize             = l.FontSize;
            double pixelsPerDip         = VisualTreeHelper.GetDpi(l).PixelsPerDip;


            var text_format             = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(fontFamily,
                             fontStyle,
                             fontWeight,
                             fontStretch),
                fontSize,
                Brushes.Black,
                pixelsPerDip);

            return text_format.Width;
        }

        private void processVolumeDataPresentation()
        {
            // The room is the window width minus 270, and the needed width is the volume grid's
            // width plus 2. For example, width 420 with a 160-wide grid gives room 150 against
            // 162, so the volume is abbreviated.
            double windowOffset                     = 2;
            double thresholdWidth                   = _currentWidthOfThisWindow - VOLUME_DATA_WIDTH_OFFSET; //We don't want the volume/RV to exceed the width of the window
            double minimumLabelContentWidth         = _gridVolume.ActualWidth + windowOffset; 

            if (thresholdWidth <= minimumLabelContentWidth)
            {

                //THis will format the abbreviated text for the vol/rv.
                if (_lblVolume.Content.ToString() != "")
                {
                    // The Tag holds the full formatted volume text from processUserNonchangeables.
                    // Re-parsing it lets both branches start from the unabbreviated value. An
                    // empty Tag fails parsing and leaves the labels as they are.
                    if(_lblVolume.Tag != null)
                    {
                        string temp = _lblVolume.Tag.ToString();
                        double result = -1;
                        if (double.TryParse(temp, out result))
                        {
                            _lblVolume.Content = checkMBT(result);
                            double overflow                     = minimumLabelContentWidth - thresholdWidth;
                            // Above 405 up to 445 (e.g. 420), titles are abbreviated, the title
                            // column narrows to 43 and values are right-aligned. At 405 or below,
                            // the title column collapses to 0 and values are left-aligned. Wider
                            // windows restore full titles and a 100 column, pushing values left by
                            // the overflow; 500 wide with a 240 grid gives room 230 and overflow
                            // 12.
                            if (_currentWidthOfThisWindow <= VOLUME_DATA_TITLE_THRESHOLD && _currentWidthOfThisWindow > VOLUME_DATA_ALL_THRESHOLD)
                            {
                                _lblVolumeTitle.Content     = GetAbbreviatedString(GetVolumeLabel());
                                _lblRelativeVolumeTitle.Content = GetAbbreviatedString("Relative Volume");
                                _lblVolume.Margin           = new Thickness(0, 12, 0, 0);
                                _lblRelativeVolume.Margin   = new Thickness(0,4,0,0);
                                _gridVolume.ColumnDefinitions[0].Width = new GridLength(43);
                                _lblVolume.HorizontalAlignment = HorizontalAlignment.Right;
                                _lblRelativeVolume.HorizontalAlignment = HorizontalAlignment.Right;
                                return;
                            }
                            else if (_currentWidthOfThisWindow <= VOLUME_DATA_ALL_THRESHOLD)
                            {
                                _gridVolume.ColumnDefinitions[0].Width = new GridLength(0);
                                _lblVolume.Margin                   = new Thickness(0, 12, 0, 0);
                                double relativeVolLabel             = getTextLength(_lblRelativeVolume.Content.ToString(), _lblRelativeVolume);
                                // The relative-volume label is indented by the width difference
                                // between the two value texts. For example, widths of 60 and 30
                                // give a left margin of 30.
                                int tempGetTextLength               = (int)Math.Abs(getTextLength(_lblVolume.Content.ToString(), _lblVolume) - relativeVolLabel);
                                _lblRelativeVolume.Margin           = new Thickness(tempGetTextLength, 4, 0, 0);
                                _lblRelativeVolume.HorizontalAlignment = HorizontalAlignment.Left;
                                _lblVolume.HorizontalAlignment      = HorizontalAlignment.Left;
                                return;
                            }
                            else
                            {
                                _lblVolume.Margin           = new Thickness(0, 12, overflow, 0);
                                _lblRelativeVolume.Margin   = new Thickness(0, 4, overflow, 0);
                                _lblVolumeTitle.Content     = GetVolumeLabel();
                                _lblRelativeVolumeTitle.Content = "Relative Volume";
                                _gridVolume.ColumnDefinitions[0].Width = new GridLength(100);
                                return;
                            }
                        }
                    }
                }
            }
            else if (thresholdWidth > minimumLabelContentWidth)
            {
                if (_lblVolume.Content.ToString() != "")
                {
                    // When the volume fits, the full number is shown with thousands separators,
                    // such as "1,234,567", and margins are reset. Titles and the title column
                    // width are not changed in this branch.
                    if(_lblVolume.Tag != null)
                    {
                        string temp = _lblVolume.Tag.ToString();
                        double result = -1;
                        if (double.TryParse(temp, out result))
                        {
                            _lblVolume.Content = result.ToString("N0");
                            _lblVolume.Margin = new Thickness(0, 12, 0, 0);
                            _lblRelativeVolume.Margin = new Thickness(0, 4, 0, 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns "PreMkt Volume" only when outside market hours, the market is open today and the
        /// current server time is premarket; otherwise it returns "Volume".
        /// </summary>
        private string GetVolumeLabel()
        {
            string retVal = "";
            if (_outsideMarketHours && GuiEnvironment.IsMarketOpenToday() && GuiEnvironment.IsPreMarket(ServerFormats.Now))
            {
                retVal = "PreMkt Volume";
            }
            else
            {
                retVal = "Volume";
            }
            return retVal;
        }

        /// <summary>
        /// The cylinder graphic is used for RV and should only be created onces, only bound by column width, which is why the window width transition function has to
        /// remove the cylinders when moving to the 2nd window state
        /// </summary>
        /// <param name="canvas"></param>
        private void makeCylinder(Canvas canvas)
        {
            // Adds one overlay rectangle sized to the canvas, so it must run after
            // getCanvasForCylinder sets Width and Height. The vertical gradient runs from
            // translucent gray at the top, through clear between 0.25 and about 0.30, to
            // translucent black at the bottom. This shades over the background color set by
            // getCanvasForCylinder.
            Rectangle rectOverlay                   = new Rectangle();
            rectOverlay.Width                       = canvas.Width;
            rectOverlay.Height                      = canvas.Height;

            LinearGradientBrush gradient            = new LinearGradientBrush();
            gradient.StartPoint                     = new Point(0, 0);
            gradient.EndPoint                       = new Point(0, 1);
            byte alpha                              = 145;
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(alpha, 75, 75, 75), 0.0));
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), .25));
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), .30f));
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), .3000999569892883));
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(alpha, 0, 0, 0), 1));
            rectOverlay.Fill                        = gradient;
            Canvas.SetTop(rectOverlay, 0);
            canvas.Children.Add(rectOverlay);
        }

        /// <summary>
        /// Sizes the canvas 47 by 19.5 and clips children to it, so fills wider than the canvas are
        /// cut off. Returns null when the value reads as "***" or is exactly zero. Otherwise it
        /// draws the cone and right-aligns it with a right margin of 10 and a one-decimal tooltip.
        /// </summary>
        private Canvas getCanvasForCone(RowData rowData, Canvas retVal)
        {
            double cylinderFillWidth            = 0;
            double cylinderWidth                = 19.5;
            retVal.Height                       = cylinderWidth;
            retVal.Width                        = DEFAULT_CYLINDER_WIDTH;
            retVal.ClipToBounds                 = true;

            ColumnInfo col                      = (ColumnInfo)retVal.Tag;
            if(rowData.GetAsString(WireName(col) , "***").Contains("***"))
            {
                return null;
            }


            double cellAsDouble                 = rowData.GetAsDouble(WireName(col), 0.0);

            if (cellAsDouble != 0)
            {

                // Fill width scales with the value: 50 gives 23.5, and 200 gives 94, which is
                // clipped at 47. Results of 1 or less, including every negative value, are raised
                // to 1.
                cylinderFillWidth               = DEFAULT_CYLINDER_WIDTH * (cellAsDouble / 100);

                if(cylinderFillWidth <= 1)
                {
                    cylinderFillWidth           = 1;
                }
               

                retVal                          = makeCone(retVal, cellAsDouble, cylinderFillWidth);
                
                retVal.Margin                   = new Thickness(0, 0, 10, 0);
                retVal.HorizontalAlignment      = HorizontalAlignment.Right;
                retVal.VerticalAlignment        = VerticalAlignment.Center;
                retVal.ToolTip                  = cellAsDouble.ToString("#,#0.0");
                return retVal;
            }



            return null;
        }

        /// <summary>
        /// Paints the canvas black. For positive values it stacks three left-anchored triangles
        /// pointing right at mid-height: a blue one of full coneWidth, a dark magenta one a tenth
        /// as long and a dark green one a hundredth as long, each drawn over the previous. The text
        /// is added last so it sits above the fills; negative values get only background and text.
        /// </summary>
        private Canvas makeCone(Canvas canvas, double cellAsDouble, double coneWidth)
        {

            SolidColorBrush textBrush = new SolidColorBrush(Colors.White);
            // One decimal with grouping, so 1234.56 becomes "1,234.6" and 0.04 becomes "0.0".
            string text = string.Format("{0:#,##0.0}", cellAsDouble);

            // TextBlock to display val
            TextBlock textBlock = new TextBlock();
            textBlock.Text = text;
            textBlock.Foreground = textBrush;
            textBlock.FontSize = 11.7;
            textBlock.Height = canvas.Height;
            textBlock.Width = canvas.Width;
            textBlock.TextAlignment = TextAlignment.Right;
            textBlock.HorizontalAlignment = HorizontalAlignment.Right;
            textBlock.VerticalAlignment = VerticalAlignment.Center;


            textBlock.Margin = new Thickness(0, 3, 0, 0);
            textBlock.Padding = new Thickness(0, 0, 2, 0);


            // Create the cone, add rectangular border
            canvas.Background = Brushes.Black;
            if (cellAsDouble > 0)
            {
                Polygon optimisticFill = new Polygon();
                optimisticFill.Fill = new SolidColorBrush(Color.FromArgb(255, 15, 28, 239));

                optimisticFill.Points.Add(new Point(0, 0));
                optimisticFill.Points.Add(new Point(0 + coneWidth, 0 + canvas.Height / 2));
                optimisticFill.Points.Add(new Point(0, 0 + canvas.Height));

                canvas.Children.Add(optimisticFill);

                Polygon highestFill = new Polygon();
                highestFill.Fill = new SolidColorBrush(Colors.DarkMagenta);
                highestFill.Points.Add(new Point(0, 0));
                highestFill.Points.Add(new Point(0 + (coneWidth * .1), 0 + canvas.Height / 2));
                highestFill.Points.Add(new Point(0, 0 + canvas.Height));
                canvas.Children.Add(highestFill);



                Polygon highestOverlay = new Polygon();
                highestOverlay.Fill = new SolidColorBrush(Color.FromArgb(255, 12, 70, 21));
                highestOverlay.Points.Add(new Point(0, 0));
                highestOverlay.Points.Add(new Point(0 + (coneWidth * .01), 0 + canvas.Height / 2));
                highestOverlay.Points.Add(new Point(0, 0 + canvas.Height));



                canvas.Children.Add(highestOverlay);
            }

            // Add textblock
            canvas.Children.Add(textBlock);

            return canvas;
        }

        /// <summary>
        /// Sizes the canvas 47 by 19.5 and returns null when the value reads as "***" or is exactly
        /// zero. Otherwise it sets a background showing the value around a midpoint of 50, plus a
        /// tooltip without decimals.
        /// </summary>
        private Canvas getCanvasForCylinder(RowData rowData, Canvas retVal)
        {
            double cylinderWidth                    = 19.5;
           
            retVal.Height                           = cylinderWidth;
            retVal.Width                            = DEFAULT_CYLINDER_WIDTH;

            ColumnInfo col                          = (ColumnInfo)retVal.Tag;
            if(rowData.GetAsString(WireName(col) , "***").Contains("***"))
            {
                return null;
            }

            double cellAsDouble                     = rowData.GetAsDouble(WireName(col), 0.0);
            if (cellAsDouble != 0)
            {
                SolidColorBrush returnColor             = new SolidColorBrush(Colors.White);
                retVal.Background                       = returnColor;
                retVal.Margin                           = new Thickness(0, 0, 10, 0);
                retVal.HorizontalAlignment              = HorizontalAlignment.Right;
                retVal.VerticalAlignment                = VerticalAlignment.Center;
                retVal.ToolTip                          = cellAsDouble.ToString("#,#0.");



                // Out-of-range values are clamped before getAlpha. Below 0 becomes 0, which is
                // alpha 255 and solid red; above 100 becomes 100, which is alpha 255 and solid
                // green.
                if (cellAsDouble < 0)
                {
                    cellAsDouble = 0;
                    retVal.Background                   = new SolidColorBrush(Color.FromArgb(getAlpha(cellAsDouble), 255, 0, 0));
                }
                else if (cellAsDouble > 100)
                {
                    cellAsDouble = 100;
                    retVal.Background                   = new SolidColorBrush(Color.FromArgb(getAlpha(cellAsDouble), 0, 255, 0));
                }
                else if (cellAsDouble < 50)
                {
                    // Below 50, a red band runs from value/100 to the middle. For example, 30
                    // paints white up to 0.3, red at alpha 102 from 0.3 to 0.5, then white. Lower
                    // values widen the band and make it more opaque.
                    float cylinderFillWidth                 = (float)(cellAsDouble / 100);

                    LinearGradientBrush gradient            = new LinearGradientBrush();
                    gradient.StartPoint                     = new Point(0, 1);
                    gradient.EndPoint                       = new Point(1, 1);
                    gradient.GradientStops.Add(new GradientStop(Colors.White, 0.0));
                    gradient.GradientStops.Add(new GradientStop(Colors.White, cylinderFillWidth));
                    gradient.GradientStops.Add(new GradientStop(Color.FromArgb(getAlpha(cellAsDouble), 255, 0, 0), cylinderFillWidth));
                    gradient.GradientStops.Add(new GradientStop(Color.FromArgb(getAlpha(cellAsDouble), 255, 0, 0), 0.5));
                    gradient.GradientStops.Add(new GradientStop(Colors.White, 0.5));
                    gradient.GradientStops.Add(new GradientStop(Colors.White, 1));
                    retVal.Background                       = gradient;
                }
                else if (cellAsDouble == 50)
                {
                    retVal.Background                       = new SolidColorBrush(Colors.White);
                }
                else
                {
                    // Above 50, a green band runs from the middle to value/100. For example, 75
                    // paints white up to 0.5, green at alpha 153 from 0.5 to 0.75, then white.
                    // Higher values widen the band and make it more opaque.
                    float cylinderFillWidth                 = (float)(cellAsDouble / 100);

                    LinearGradientBrush gradient            = new LinearGradientBrush();
                    gradient.StartPoint                     = new Point(0, 1);
                    gradient.EndPoint                       = new Point(1, 1);
                    gradient.GradientStops.Add(new GradientStop(Colors.White, 0.0));
                    gradient.GradientStops.Add(new GradientStop(Colors.White, 0.5));
                    gradient.GradientStops.Add(new GradientStop(Color.FromArgb(getAlpha(cellAsDouble), 0, 255, 0), 0.5));
                    gradient.GradientStops.Add(new GradientStop(Color.FromArgb(getAlpha(cellAsDouble), 0, 255, 0), cylinderFillWidth));
                    gradient.GradientStops.Add(new GradientStop(Colors.White, cylinderFillWidth));
                    gradient.GradientStops.Add(new GradientStop(Colors.White, 1));
                    retVal.Background                       = gradient;
                }

                return retVal;
            }

            return null;
        }

        /// <summary>
        /// Opacity grows with distance from 50 in steps of 10. For example, 5 gives 255, 15 gives
        /// 204, 45 gives 51, 55 gives 51 and 95 gives 255. Exactly 50 gives 0, which is fully
        /// transparent.
        /// </summary>
        private byte getAlpha(double cell)
        {
            byte alpha      = 0;
            if (cell < 50)
            {
                if (cell < 10)
                {
                    alpha = 255;
                }
                else if (cell < 20)
                {
                    alpha = 204;
                }
                else if (cell < 30)
                {
                    alpha = 153;
                }
                else if (cell < 40)
                {
                    alpha = 102;
                }
                else
                {
                    alpha = 51;
                }
            }
            else if (cell > 50)
            {
                if (cell < 60)
                {
                    alpha = 51;
                }
                else if (cell < 70)
                {
                    alpha = 102;
                }
                else if (cell < 80)
                {
                    alpha = 153;
                }
                else if (cell < 90)
                {
                    alpha = 204;
                }
                else
                {
                    alpha = 255;
                }
            }
            return alpha;
        }





        /// <summary>
        /// Detaches the three handlers added by setSingleStockWindowInstance; until then the main
        /// window's events keep references to this tab and keep calling it. It must follow
        /// setSingleStockWindowInstance because it dereferences _mainWindow.
        /// </summary>
        public void unLoadEventHandlers()
        {
            _mainWindow.receiveTopListDataEvent -= MainWindow_receiveTopListDataEvent;
            _mainWindow.receiveSymbolFromComboEvent -= MainWindow_receiveSymbolFromComboEvent;
            _mainWindow.formLoadedEvent -= _MaininWindow_formLoadedEvent;

        }
    }
}
