/*
 * Shows one stock's quote header and a grid of values built from the top-list metadata and row
 * data that the parent EnhancedSingleStockDockWindow sends. Each data event runs PopulateDetails,
 * which fills the header and then either rebuilds the grid (ClearDetailsTable,
 * SetupDetailsTableColumns, PopulateDetailsTable) or rewrites the existing value labels in place.
 * The grid alternates value columns with 20-pixel spacer columns, and the panel width and the
 * font-size-dependent cell width set how many fit. Flags such as _updateDetailsTable,
 * _reloadColumns and _dontResize carry rebuild decisions between data events, resizes and font
 * changes. Symbols typed into a SymbolLookupCombo go either to external linking or to
 * SetNewSymbol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.XML;
using System.ComponentModel;
using System.Xml;
using System.Text.RegularExpressions;
using System.IO;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    // Makes the details panel
    public partial class DetailsControl : UserControl
    {
        #region Attributes

        //the row data with values to display
        private RowData _currentRowData = null;

        //the parent form for this user control
        private Form _parentForm;

        //whether we are outside market hours in ET
        private bool _outsideMarketHours = false;

        //a RowStyle object that is used internally
        private RowStyle _rowStyle;

        //a ColumnStyle object that is used internally
        private ColumnStyle _columnStyle;

        //a ColumnStyle object that is used internally for the middle column
        private ColumnStyle _midColumnStyle;

        //whether to stop the resizing of the details table
        private bool _dontResize = false;

        //whether the details table needs to be updated
        private bool _updateDetailsTable = false;

        //whether the details table columns have changed
        private bool _columnsChanged = false;

        //whether the columns need to be reloaded
        private bool _reloadColumns = false;

        //meta data for the details
        private TopListInfo _metaData = null;

        //row of data for the details
        private RowData _rowData = null;

        //lookup symbol combo box
        private SymbolLookupCombo _symbolLookup = null;

        // volume column visiblity
        private bool _volumeColumnsNeeded = false;

        //the default cylinder width
        private const double DEFAULT_CYLINDER_WIDTH = 60;

        /// <summary>
        /// Last symbol given to the Symbol setter; the logo is reloaded only when a new value
        /// differs from it, so setting the same symbol again does not start another logo load.
        /// </summary>
        private string _oldSymbol = null;

        //the date of the current data
        private DateTime _currentDataDate = ServerFormats.Now;

        //the time text shown in the header
        private string _timeString = "";

        //the company name used as the short window name
        private string _shortWindowName = "";

        //the columns shown in the details table
        private List<ColumnInfo> _columnInfoList = new List<ColumnInfo>();

        //the volume columns shown in the details table when the header has no room for them
        private List<ColumnInfo> _extraColumnInfoList = new List<ColumnInfo>();

        //patterns and replacements used to shorten column descriptions
        private Dictionary<string, string> _headerAbbreviationRules = new Dictionary<string, string>();

        //whether no data has been populated yet
        private bool _firstTimeDataPopulated = true;

        /// <summary>
        /// Shared tooltip for the country flag and for earnings-date value labels, where it shows
        /// the raw numeric value behind the two-line text.
        /// </summary>
        private ToolTip toolTip = new ToolTip();

        /// <summary>
        /// Kept apart from toolTip because AutoResizeCompanyName calls RemoveAll on it, which would
        /// otherwise also drop the flag and earnings tooltips.
        /// </summary>
        private ToolTip companyNameToolTip = new ToolTip();

        /// <summary>
        /// Per-size cell widths in pixels. The constructor overwrites these defaults, and
        /// SELECTED_COLUMN_WIDTH picks one according to _selectedSize.
        /// </summary>
        private int _columnWidth_normal = 200;

        private int _columnWidth_small = 150;

        private int _columnWidth_large = 250;

        /// <summary>
        /// Current size choice. Only SetFontSize changes it, and every size-dependent property
        /// below switches on it.
        /// </summary>
        private FontSize _selectedSize = FontSize.NORMAL;

        #endregion Attributes

        #region Properties

        /// <summary>
        /// Width of one value cell for the selected size. Together with the 20-pixel spacer it sets
        /// how many cells fit across pnlDetail: with the normal width of 200, a panel 891 pixels
        /// wide gives floor(891 / 220) = 4 value columns.
        /// </summary>
        private int SELECTED_COLUMN_WIDTH
        {
            get
            {
                switch (_selectedSize)
                {
                    case FontSize.SMALL:
                        return _columnWidth_small;
                    case FontSize.NORMAL:
                        return _columnWidth_normal;
                    case FontSize.LARGE:
                        return _columnWidth_large;
                    default:
                        return 200;
                }
            }
        }

        /// <summary>
        /// Point size for the grid's description and value labels, and for the header's volume,
        /// time and change labels.
        /// </summary>
        private double DATA_LABEL_FONT_SIZE
        {
            get
            {
                switch (_selectedSize)
                {
                    case FontSize.SMALL:
                        return 8;
                    case FontSize.NORMAL:
                        return 10;
                    case FontSize.LARGE:
                        return 12;
                    default:
                        return 10;
                }
            }
        }

        /// <summary>
        /// Smaller point size for the two-line earnings date value, so that the date line and the
        /// session line both fit in one grid row.
        /// </summary>
        private float EARNING_DATE_FONT_SIZE
        {
            get
            {
                switch (_selectedSize)
                {
                    case FontSize.SMALL:
                        return 5.5f;
                    case FontSize.NORMAL:
                        return 6;
                    case FontSize.LARGE:
                        return 6.5f;
                    default:
                        return 6.5f;
                }
            }
        }

        /// <summary>
        /// Header price size. UpdateFontSize drops it to 91% of this value when the price label is
        /// already wider than 200 pixels.
        /// </summary>
        private double LABEL_PRICE_FONT_SIZE
        {
            get
            {
                switch (_selectedSize)
                {
                    case FontSize.SMALL:
                        return 20;
                    case FontSize.NORMAL:
                        return 24;
                    case FontSize.LARGE:
                        return 28;
                    default:
                        return 24;
                }
            }
        }

        /// <summary>
        /// Height given to each new grid row in PopulateDetailsTable. Larger sizes get taller rows
        /// so the bigger fonts are not clipped.
        /// </summary>
        private double ROW_STYLE_HEIGHT
        {
            get
            {
                switch (_selectedSize)
                {
                    case FontSize.SMALL:
                        return 24;
                    case FontSize.NORMAL:
                        return 25.5;
                    case FontSize.LARGE:
                        return 27;
                    default:
                        return 25.5;
                }
            }
        }
        #endregion Properties

        #region Constructor / Destructor

        //constructor
        public DetailsControl(Form parentForm, int columnWidth_normal, int columnWidth_small, int columnWidth_large)
        {
            _parentForm = parentForm;
            _columnWidth_normal = columnWidth_normal;
            _columnWidth_small = columnWidth_small;
            _columnWidth_large = columnWidth_large;
            // The designer controls must exist before the styles, ClearDetailsTable and the lookup
            // combo below touch tblDetails and Controls.
            InitializeComponent();
            //row height may need to be resizable
            _rowStyle = new RowStyle { SizeType = SizeType.Absolute, Height = 26 };
            // Value columns size to their content and spacer columns are fixed at 20 pixels. The
            // table only ever receives new copies of these two styles, never the instances
            // themselves.
            _columnStyle = new ColumnStyle { SizeType = SizeType.AutoSize, Width = 0 };
            _midColumnStyle = new ColumnStyle { SizeType = SizeType.Absolute, Width = 20 };
            // Volume and relative volume are defined once here. LoadColumnInfoList skips them in
            // the metadata, so they reach the grid only when the header has no room for its volume
            // block.
            AddVolumeExtraColumns();
            // Starts from an empty grid whose column styles match the designer's column count. It
            // also sets the rebuild flags, so the first data event builds the cells.
            ClearDetailsTable();
            // No flag is shown until company profile information arrives.
            picCountry.Image = null;

            //Symbol lookup
            string apiUrl = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "SYMBOL_LOOKUP"), "API_URL", "");
            // The -1 defaults and the empty URL are passed unchanged into the SymbolLookupCombo
            // when the SYMBOL_LOOKUP settings are absent.
            int symbolLimit = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "SYMBOL_LOOKUP"), "SYMBOL_LIMIT", -1);
            int keyStrokePause = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "SYMBOL_LOOKUP"), "KEYSTROKE_PAUSE", -1);
            // The designer combo stays in Controls but is hidden and disabled. The
            // SymbolLookupCombo added below takes its place in almost the same spot.
            cboSymbol.Enabled = false;
            cboSymbol.Visible = false;
            _symbolLookup = new SymbolLookupCombo
            {
                ApiUrl = apiUrl,
                SymbolLimit = symbolLimit,
                KeyStrokePause = keyStrokePause,
                UpdateSymbolSelectedOnComboboxSelection = true
            };
            Controls.Add(_symbolLookup);
            _symbolLookup.Size = new Size(80, 24);
            _symbolLookup.Location = new Point(14, 12);
            _symbolLookup.Anchor = (AnchorStyles.Top | AnchorStyles.Left);
            // Selections made in the lookup combo go through the same handler as the public
            // receiveSymbolFromComboEvent.
            _symbolLookup.symbolSelected += ReceiveSymbolFromComboEvent;

            ((EnhancedSingleStockDockWindow)_parentForm).receiveTopListDataEvent += MainWindow_receiveTopListDataEvent;
            ((EnhancedSingleStockDockWindow)_parentForm).onCompanyProfileInfo += MainWindow_onCompanyProfileInfo;

            // The control subscribes to its own event, so when cboSymbol_KeyPress raises it,
            // ReceiveSymbolFromComboEvent runs as well as any outside subscribers.
            receiveSymbolFromComboEvent += ReceiveSymbolFromComboEvent;
            // The abbreviation rules are read from the configuration only once per instance, here.
            GetHeaderAbbreviationRules();
        }

        #endregion Constructor / Destructor

        /// <summary>
        /// Reads and writes the symbol shown in the lookup combo. Setting it passes update: false,
        /// so the combo is not asked to announce a new selection and only the text and logo change.
        /// </summary>
        public string Symbol
        {
            get
            {
                return _symbolLookup.GetSymbol();
            }
            set
            {
                _symbolLookup.SetSymbol(value, update: false);
                if (_oldSymbol != value)
                    LoadCompanyLogo(value);
                _oldSymbol = value;
            }
        }

        /// <summary>
        /// Removing the handler before adding it leaves a single LoadCompleted subscription,
        /// however many times the symbol changes. Tag records which symbol this load request is
        /// for.
        /// </summary>
        private void LoadCompanyLogo(String symbolCode)
        {
            picLogoCompany.Tag = symbolCode;
            picLogoCompany.LoadCompleted -= CompanyLogoManager.symbolPictureBox_LoadCompleted;
            picLogoCompany.LoadCompleted += CompanyLogoManager.symbolPictureBox_LoadCompleted;
            CompanyLogoManager.LoadCompanyLogo(picLogoCompany, symbolCode);
        }


        /// <summary>
        /// An invalid symbol tints the hidden designer combo pink and forwards the state to the
        /// lookup combo, which is the one the user sees.
        /// </summary>
        public void SetValidSymbol(bool valid)
        {
            if (valid)
            {
                cboSymbol.BackColor = System.Drawing.Color.White;
            }
            else
            {
                cboSymbol.BackColor = System.Drawing.Color.FromArgb(249, 167, 175);
            }
            _symbolLookup.SetValidSymbol(valid);
        }

        /// <summary>
        /// Passes through the lookup combo's state, so callers can tell whether its suggestion list
        /// is open.
        /// </summary>
        public bool AutoCompleteShown
        {
            get { return _symbolLookup.AutoCompleteShown; }
        }

        /// <summary>
        /// Passes through to and from the lookup combo's SymbolLinking flag; this control keeps no
        /// copy of its own.
        /// </summary>
        public bool SymbolLookupLinking
        {
            get
            {
                return _symbolLookup.SymbolLinking;
            }
            set
            {
                _symbolLookup.SymbolLinking = value;
            }
        }

        /// <summary>
        /// The parent can raise this from any thread, and BeginInvokeIfRequired moves the work onto
        /// the UI thread. A flag is shown only when both Website and Country are non-blank. The
        /// country name is trimmed and its spaces become dashes, so " New Zealand " loads
        /// flags/New-Zealand.png relative to the working directory. A missing file clears the
        /// image.
        /// </summary>
        private void MainWindow_onCompanyProfileInfo(CompanyProfileInfo profileInfo)
        {
            MiscHelper.BeginInvokeIfRequired(this, new MethodInvoker(() =>
            {
                if (string.IsNullOrWhiteSpace(profileInfo.Website) || string.IsNullOrWhiteSpace(profileInfo.Country))
                {
                    picCountry.Image = null;
                    return;
                }

                string imageFile = "flags/" + profileInfo.Country.Trim().Replace(' ', '-') + ".png";
                if (System.IO.File.Exists(imageFile))
                {
                    picCountry.Image = Image.FromFile(imageFile);
                    toolTip.SetToolTip(picCountry, profileInfo.Country);
                }
                else
                {
                    picCountry.Image = null;
                }
            }));
        }

        /// <summary>
        /// Undoes every subscription made in the constructor and in LoadCompanyLogo, so that the
        /// parent window's events and the logo loader no longer call into this control.
        /// </summary>
        public void UnLoadEventHandlers()
        {
            ((EnhancedSingleStockDockWindow)_parentForm).receiveTopListDataEvent -= MainWindow_receiveTopListDataEvent;
            ((EnhancedSingleStockDockWindow)_parentForm).onCompanyProfileInfo -= MainWindow_onCompanyProfileInfo;
            receiveSymbolFromComboEvent -= ReceiveSymbolFromComboEvent;
            _symbolLookup.symbolSelected -= ReceiveSymbolFromComboEvent;
            _symbolLookup.UnsubscribeEvents();
            picLogoCompany.LoadCompleted -= CompanyLogoManager.symbolPictureBox_LoadCompleted;
        }

        /// <summary>
        /// Invalid data hides the header labels and the flag but leaves the grid as it is. Valid
        /// data shows them again and re-shows pnlDetail, which SetNewSymbol hides.
        /// </summary>
        private void MainWindow_receiveTopListDataEvent(TopListInfo metaData, RowData rowData, DateTime? start, DateTime? end, bool validDataReceived)
        {
            if (!validDataReceived)
            {
                lblCompanyName.Visible = false;
                lblPrice.Visible = false;
                lblChangeDollarPercent.Visible = false;
                lblTime.Visible = false;
                lblVolumeTitle.Visible = false;
                lblVolume.Visible = false;
                lblRelativeVolumeTitle.Visible = false;
                lblRelativeVolume.Visible = false;
                picCountry.Image = null;
                return;
            }

            lblCompanyName.Visible = true;
            lblPrice.Visible = true;
            lblChangeDollarPercent.Visible = true;
            lblTime.Visible = true;
            lblVolumeTitle.Visible = true;
            lblVolume.Visible = true;
            lblRelativeVolumeTitle.Visible = true;
            lblRelativeVolume.Visible = true;
            pnlDetail.Visible = true;


            _currentRowData = rowData;
            // The time string must be built before PopulateDetails, because PopulateHeader copies
            // _timeString into lblTime.
            GetTimeString(start, end);

            PopulateDetails(metaData, rowData);

            // The cells are fitted to the control width once, on the first data event. After that,
            // resize events, rebuilds and font changes keep them sized.
            if (_firstTimeDataPopulated)
            {
                ResizeDetailsTableControls();
                _firstTimeDataPopulated = false;
            }
        }

        /// <summary>
        /// The end time wins over the start time, and whichever is used also becomes
        /// _currentDataDate, the base for earnings-date offsets. The result is the short time, a
        /// space, and the date in the configured format (default M/d/yyyy). With neither time given
        /// the result is a single space and _currentDataDate keeps its earlier value.
        /// </summary>
        private void GetTimeString(DateTime? start = null, DateTime? end = null)
        {
            StringBuilder shortFormat = new StringBuilder();
            string longFormat = "";

            if (start != null || end != null)
            {
                if (end != null)
                {
                    shortFormat.Append(end.Value.ToString(GuiEnvironment.AlertTimeShortFormat));
                    _currentDataDate = end.Value;
                }
                else if (start != null)
                {
                    shortFormat.Append(start.Value.ToString(GuiEnvironment.AlertTimeShortFormat));
                    _currentDataDate = start.Value;
                }

                // Any failure while reading the configured date format or formatting with it
                // leaves the date part empty instead of breaking the data event.
                try
                {
                    string fmt = XmlHelper.PropertyForCulture(XmlHelper.Node(GuiEnvironment.XmlConfig, "DATE_FORMAT"), "TEXT", "M/d/yyyy");
                    if (fmt != null)
                    {
                        if (end != null)
                        {
                            longFormat = end.Value.ToString(fmt);
                        }
                        else if (start != null)
                        {
                            longFormat = start.Value.ToString(fmt);
                        }
                    }
                    else
                    {
                        longFormat = "";
                    }
                }
                catch { }


            }

            _timeString = shortFormat.ToString() + " " + longFormat;
        }

        /// <summary>
        /// Caches metadata and row for later rebuilds in DetailsControl_Resize. The header is
        /// filled first because ShowHideVolumeDataPanel, called at its end, decides whether volume
        /// moves into the grid, and the branches below use that decision.
        /// </summary>
        private void PopulateDetails(TopListInfo metaData, RowData rowData)
        {
            _metaData = metaData;
            _rowData = rowData;

            PopulateHeader(rowData);

            // A rebuild was requested or the grid is empty. LoadColumnInfoList then decides
            // between recreating all cells and rewriting the values already there.
            if (_updateDetailsTable || tblDetails.Controls.Count == 0)
            {
                LoadColumnInfoList(metaData);
                if (_columnsChanged || _reloadColumns)
                {
                    ClearDetailsTable();
                    SetupDetailsTableColumns(reduceColumns: false);
                    PopulateDetailsTable(rowData, refreshData: false);
                }
                else
                {
                    PopulateDetailsTable(rowData, refreshData: true);
                }
            }
            else if (!_volumeColumnsNeeded && IsExtraColumnDataPresent(rowData))
            {
                ClearDetailsTable();
                SetupDetailsTableColumns(reduceColumns: false);
                PopulateDetailsTable(rowData, refreshData: false);
            }
            else
            {
                PopulateDetailsTable(rowData, refreshData: true);
            }

            // Outside market hours or not
            this._outsideMarketHours = ((EnhancedSingleStockDockWindow)_parentForm).OutSideMarketHours;
            // Reads the market-hours flag set just above, so the parent window must be queried
            // first.
            lblVolumeTitle.Text = GetVolumeLabel();
        }

        /// <summary>
        /// Walks the metadata columns in order, skipping the symbol column and the volume columns,
        /// and compares each with the cached list using !=. A mismatch, an extra metadata column,
        /// or fewer metadata columns than cached marks a change. For example, cached [A, B, C] and
        /// metadata [A, B] end the loop with i = 2 &lt; 3, so the list counts as changed.
        /// </summary>
        private void LoadColumnInfoList(TopListInfo metaData)
        {
            _columnsChanged = false;
            int i = 0;
            foreach (ColumnInfo ci in metaData.Columns)
            {
                if (ci.WireName == "c_D_Symbol" ||
                    _extraColumnInfoList.Any(col => { return col.InternalCode == ci.InternalCode; }))
                {
                    continue;
                }

                if (_columnInfoList.Count > i)
                {
                    _columnsChanged = (_columnInfoList[i] != ci);
                    if (_columnsChanged)
                    {
                        break;
                    }
                    else
                    {
                        i++;
                        continue;
                    }
                }
                else
                {
                    _columnsChanged = true;
                    break;
                }
            }

            if (!_columnsChanged && i < _columnInfoList.Count)
            {
                _columnsChanged = true;
            }

            // When anything differs the cached list is rebuilt from scratch with the same filter,
            // so its order always follows the metadata.
            if (_columnsChanged)
            {
                _columnInfoList.Clear();
                foreach (ColumnInfo ci in metaData.Columns)
                {
                    if (ci.WireName == "c_D_Symbol" ||
                    _extraColumnInfoList.Any(col => { return col.InternalCode == ci.InternalCode; }))
                    {
                        continue;
                    }
                    _columnInfoList.Add(ci);
                }
            }
        }

        /// <summary>
        /// Formats "0" and "2" are numeric, so GetDataText takes its numeric branch and shows
        /// volume with no decimals and relative volume with two.
        /// </summary>
        private void AddVolumeExtraColumns()
        {
            _extraColumnInfoList.Add(new ColumnInfo
            {
                WireName = "c_TV",
                InternalCode = "TV",
                Description = "Volume",
                Format = "0"
            });

            _extraColumnInfoList.Add(new ColumnInfo
            {
                WireName = "c_RV",
                InternalCode = "RV",
                Description = "Relative Volume",
                Format = "2"
            });
        }

        /// <summary>
        /// Value columns = floor(panel width / (cell width + 20)), at least 1, with one spacer
        /// between each pair, so the table has 2n − 1 columns. An 891-pixel panel with 200-pixel
        /// cells gives 4 value columns and 7 table columns. reduceColumns drops one value column
        /// when more than one fits. _dontResize keeps DetailsControl_Resize from running while
        /// ColumnCount changes.
        /// </summary>
        private void SetupDetailsTableColumns(bool reduceColumns = false)
        {
            _dontResize = true;
            double colNumTemp = Math.Floor(Convert.ToDouble(pnlDetail.Width) / (SELECTED_COLUMN_WIDTH + 20));
            if (reduceColumns && colNumTemp > 1)
            { 
                colNumTemp--; 
            }
            int colNum = Convert.ToInt32(colNumTemp);
            if (colNum < 1)
            {
                colNum = 1;
            }

            int midColNum = 0;
            if (colNum > 1)
            {
                midColNum = colNum - 1;
            }

            int tableColCount = colNum + midColNum;
            if (tblDetails.ColumnCount > tableColCount)
            {
                tblDetails.ColumnCount = tableColCount;
            }
            else if (tblDetails.ColumnCount < tableColCount)
            {
                int i = tblDetails.ColumnCount;
                tblDetails.ColumnCount = tableColCount;
                // Styles are appended two at a time, spacer then value. Going from 1 to 7 columns
                // runs this loop for col = 1, 3 and 5, adding six styles.
                for (int col = i; col < tableColCount; col += 2)
                {
                    if (_midColumnStyle != null)
                    {
                        tblDetails.ColumnStyles.Add(new ColumnStyle(_midColumnStyle.SizeType, _midColumnStyle.Width));
                    }
                    if (_columnStyle != null)
                    {
                        tblDetails.ColumnStyles.Add(new ColumnStyle(_columnStyle.SizeType, _columnStyle.Width));
                    }
                }
            }
            _dontResize = false;
        }

        /// <summary>
        /// Value columns = (ColumnCount + 1) / 2. When their total width fits inside the control
        /// minus the scrollbar and a margin (45 for more than three columns, otherwise 35), the
        /// spare width is shared among the value cells. Example: width 913, seven columns, cell
        /// 200, no scrollbar: total 4×200 + 3×20 = 860; (913 − 860 − 45) / 4 = 2, so each cell is
        /// 202.
        /// </summary>
        private void ResizeDetailsTableControls()
        {
            int labelColumnCount = 0;
            int midColumnCount = 0;
            if (tblDetails.ColumnCount == 1)
            {
                labelColumnCount = 1;
                midColumnCount = 0;
            }
            else
            {
                labelColumnCount = (tblDetails.ColumnCount + 1) / 2;
                midColumnCount = tblDetails.ColumnCount - labelColumnCount;
            }

            int totalColumnsWidth = labelColumnCount * SELECTED_COLUMN_WIDTH + midColumnCount * 20;
            int columnWidth = SELECTED_COLUMN_WIDTH;
            if (totalColumnsWidth < this.Width - (pnlDetail.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0) - (tblDetails.ColumnCount > 3 ? 45 : 35))
            {
                int columnSizeIncrease = (Width - (pnlDetail.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0) - totalColumnsWidth - (tblDetails.ColumnCount > 3 ? 45 : 35)) / ((tblDetails.ColumnCount > 1) ? ((tblDetails.ColumnCount + 1) / 2) : 1);
                columnWidth += columnSizeIncrease;
            }
            else if (labelColumnCount == 1 && columnWidth > this.Width - SystemInformation.VerticalScrollBarWidth - 35)
            {
                columnWidth = this.Width - SystemInformation.VerticalScrollBarWidth - 35;
            }

            // Only the cell UserControls are resized. Their Resize handler then shortens any
            // description that now overlaps its value.
            foreach (Control c in tblDetails.Controls)
            {
                if (c is UserControl)
                {
                    c.Width = columnWidth;
                }
            }

            AutoResizeCompanyName();
        }

        /// <summary>
        /// The header volume block is hidden once its right edge plus 10 pixels passes the control
        /// width, and the volume values then move into the grid. sizeUpdate shows the block first
        /// so that it is measured as it would be laid out. A change in either direction sets
        /// _reloadColumns, and _updateDetailsTable follows the new state.
        /// </summary>
        private void ShowHideVolumeDataPanel(bool sizeUpdate = false)
        {
            bool oldVolumeColumnsNeeded = _volumeColumnsNeeded;
            bool oldState = _volumeColumnsNeeded;
            if (sizeUpdate)
            {
                tableLayoutPanel4.Visible = true;
            }
            _volumeColumnsNeeded = (tableLayoutPanel4.Right + 10) > this.Width;
            tableLayoutPanel4.Visible = !_volumeColumnsNeeded;
            if (oldVolumeColumnsNeeded != _volumeColumnsNeeded)
            {
                _reloadColumns = true;
            }
            if (oldState != _volumeColumnsNeeded)
            {
                _updateDetailsTable = _volumeColumnsNeeded;
            }
        }

        /// <summary>
        /// Same count as SetupDetailsTableColumns without the minimum of 1, so a panel narrower
        /// than one cell plus spacer gives 0. It returns 1 while the table or panel is missing or
        /// the table has no columns.
        /// </summary>
        internal int GetColumnsCount()
        {
            if (tblDetails == null || tblDetails.ColumnCount == 0 || pnlDetail == null)
            {
                return 1;
            }
            return Convert.ToInt32(Math.Floor(Convert.ToDouble(pnlDetail.Width) / (SELECTED_COLUMN_WIDTH + 20)));
        }

        /// <summary>
        /// Unhooks and disposes every cell. It walks a copied list because disposing a child
        /// removes it from Controls. Rows and styles are cleared, then column styles are recreated
        /// by parity (even = value, odd = 20-pixel spacer) while ColumnCount stays the same. Both
        /// rebuild flags are set so the next PopulateDetails or resize builds fresh cells.
        /// </summary>
        private void ClearDetailsTable()
        {
            _dontResize = true;
            tblDetails.SuspendLayout();
            tblDetails.RowCount = 0;
            foreach (Control c in tblDetails.Controls.Cast<Control>().ToList())
            {
                ((UserControl)c).Resize -= UserControl_Resize;
                ((UserControl)c).Load -= UserControl_Resize;
                ((UserControl)c).Controls.Clear();
                ((UserControl)c).Dispose();
            }
            tblDetails.Controls.Clear();
            tblDetails.RowStyles.Clear();
            tblDetails.ColumnStyles.Clear();
            for (int col = 0; col < tblDetails.ColumnCount; col++)
            {
                ColumnStyle style = (col % 2 == 0) ? _columnStyle : _midColumnStyle;
                if (style != null)
                {
                    tblDetails.ColumnStyles.Add(new ColumnStyle(style.SizeType, style.Width));
                }
            }
            tblDetails.ResumeLayout();
            _dontResize = false;
            _updateDetailsTable = true;
            _reloadColumns = true;
        }

        /// <summary>
        /// refreshData only rewrites the existing labels and re-checks description lengths.
        /// Otherwise it creates cells, volume cells first when the header has no room for them.
        /// Both paths clear the rebuild flags at the end.
        /// </summary>
        private void PopulateDetailsTable(RowData rowData, bool refreshData)
        {
            if (refreshData)
            {
                UpdateColumnData(rowData, _columnInfoList);

                if (_volumeColumnsNeeded)
                {
                    UpdateColumnData(rowData, _extraColumnInfoList);
                }

                ResizeLabelDescriptions();
            }
            else
            {
                tblDetails.SuspendLayout();
                // i is the next table column. It moves by two per cell to skip the spacer, and it
                // wraps to 0 to start a new row. With seven columns, cells land in columns 0, 2, 4
                // and 6 of each row.
                int i = 0;

                // Add Volume and Relative Volume first
                if (_volumeColumnsNeeded)
                {
                    foreach (ColumnInfo ci in _extraColumnInfoList)
                    {
                        if (i == 0)
                        {
                            // A row, with its fixed-height style, is added only when a cell is
                            // about to start one, so no empty trailing row is created.
                            tblDetails.RowCount++;
                            tblDetails.RowStyles.Add(new RowStyle(_rowStyle.SizeType, (float)ROW_STYLE_HEIGHT));
                        }

                        UserControl uc = NewUserControl(ci, rowData);
                        tblDetails.Controls.Add(uc, i++, tblDetails.RowCount - 1);

                        //add for middle column
                        i++;
                        if (i >= tblDetails.ColumnCount)
                        {
                            i = 0;
                        }
                    }
                }

                foreach (ColumnInfo ci in _columnInfoList)
                {
                    if (i == 0)
                    {
                        tblDetails.RowCount++;
                        tblDetails.RowStyles.Add(new RowStyle(_rowStyle.SizeType, (float)ROW_STYLE_HEIGHT));
                    }

                    UserControl uc = NewUserControl(ci, rowData);
                    tblDetails.Controls.Add(uc, i++, tblDetails.RowCount - 1);

                    //add for middle column
                    i++;
                    if (i >= tblDetails.ColumnCount)
                    {
                        i = 0;
                    }
                }

                tblDetails.ResumeLayout();
                // New cells are created at the base width and only stretched to the available
                // width here.
                ResizeDetailsTableControls();
            }

            _updateDetailsTable = false;
            _reloadColumns = false;
        }

        /// <summary>
        /// For each column, finds the cell whose value label Tag carries the same InternalCode.
        /// Controls[1] is the value control because NewUserControl adds the description first.
        /// Plain labels get new text and are realigned to the cell's right edge. Cylinder and cone
        /// controls get the new row data and the text of their embedded label.
        /// </summary>
        private void UpdateColumnData(RowData rowData, List<ColumnInfo> columnInfoList)
        {
            foreach (ColumnInfo columnInfo in columnInfoList)
            {
                Control control = null;
                bool rightAlign = false;
                // Keeps the width of the cell just inspected. Because the search stops at the
                // match, it ends as the matched cell's width, which the right alignment below
                // uses.
                int columnWidth = 0;
                foreach (Control c in tblDetails.Controls)
                {
                    Control c2 = c.Controls[1];
                    columnWidth = c.Width;
                    //Grab the Label
                    if (c2 is Label && ((ColumnInfo)c2.Tag).InternalCode == columnInfo.InternalCode)
                    {
                        control = c2;
                        rightAlign = true;
                        break;
                    }
                    else if (c2 is CylinderControl && ((ColumnInfo)((CylinderControl)c2).EmbeddedLabel.Tag).InternalCode == columnInfo.InternalCode)
                    {
                        control = ((CylinderControl)c2).EmbeddedLabel;
                        break;
                    }
                    //Grab Cone
                    else if (c2 is ConeControl && ((ColumnInfo)((ConeControl)c2).EmbeddedLabel.Tag).InternalCode == columnInfo.InternalCode)
                    {
                        control = ((ConeControl)c2).EmbeddedLabel;
                        break;
                    }
                    
                }

                if (control != null)
                {
                    //embedded label
                    if ((control.Parent != null) && control.Parent is ConeControl)
                    {
                        ((ConeControl)control.Parent).EmbeddedRowData = rowData;
                        ((ConeControl)control.Parent).EmbeddedLabel.Text = UpdateValueLabelText(columnInfo, rowData);
                    }
                    else if ((control.Parent != null) && control.Parent is CylinderControl)
                    {
                        ((CylinderControl)control.Parent).EmbeddedRowData = rowData;
                        ((CylinderControl)control.Parent).EmbeddedLabel.Text = UpdateValueLabelText(columnInfo, rowData);
                    }
                    
                    // Only plain value labels set rightAlign, so only they are realigned and
                    // recoloured here.
                    if (rightAlign)
                    {
                        ((Label)control).Text = UpdateValueLabelText(columnInfo, rowData);
                        ((Label)control).Left = columnWidth - ((Label)control).Width;
                        if (columnInfo.WireName == "c_EarningD")
                        {
                            double? EarningDateValue = rowData.GetAsDouble(columnInfo.WireName);
                            if (EarningDateValue != null)
                            {
                                toolTip.SetToolTip((Label)control, EarningDateValue.Value.ToString());
                                double EarningDateValueValue = (double)EarningDateValue;
                                // Same colour bands as NewValueLabel: values from −0.25 up to but
                                // not including 2 are red, from 2 up to but not including 4
                                // yellow, all others white. So 1.5 is red, 3.25 yellow and −1
                                // white.
                                if (-0.25 <= EarningDateValueValue && EarningDateValueValue < 2)
                                {
                                    ((Label)control).BackColor = System.Drawing.Color.Red;
                                    ((Label)control).ForeColor = System.Drawing.Color.AntiqueWhite;
                                }
                                else if (2 <= EarningDateValueValue && EarningDateValueValue < 4)
                                {
                                    ((Label)control).BackColor = System.Drawing.Color.Yellow;
                                    ((Label)control).ForeColor = System.Drawing.Color.Black;
                                }
                                else
                                {
                                    ((Label)control).BackColor = System.Drawing.Color.White;
                                    ((Label)control).ForeColor = System.Drawing.Color.Black;
                                }
                            }
                            else
                            {
                                ((Label)control).BackColor = System.Drawing.Color.White;
                                ((Label)control).ForeColor = System.Drawing.Color.Black;
                            }
                        }
                        ((Label)control).Refresh();
                    }
                }
            }
        }

        /// <summary>
        /// True when any cell's Tag, which holds its description text, is exactly "Volume" or
        /// "Relative Volume".
        /// </summary>
        private bool IsExtraColumnDataPresent(RowData rowData)
        {
            bool isVolume = false;
            if (tblDetails?.Controls.Count > 0)
            {
                foreach (Control c in tblDetails.Controls)
                {
                    if ((string)c.Tag == "Volume" || (string)c.Tag == "Relative Volume")
                    {
                        isVolume = true;
                        break;
                    }
                }
            }
            return isVolume;
        }

        /// <summary>
        /// Changing the size rebuilds the grid and resizes the header fonts straight away through
        /// UpdateFontSize.
        /// </summary>
        internal void SetFontSize(FontSize selectedSize)
        {
            _selectedSize = selectedSize;
            UpdateFontSize();
        }

        /// <summary>
        /// Puts the full description back from the cell's Tag, then abbreviates it if its right
        /// edge reaches the value control. Growing a cell can therefore show the full text again.
        /// It runs on each cell's Resize and Load and from ResizeLabelDescriptions.
        /// </summary>
        private void UserControl_Resize(object sender, EventArgs e)
        {
            Label label = ((UserControl)sender).Controls[0] as Label;
            Control control = ((UserControl)sender).Controls[1];
            string text = ((UserControl)sender).Tag as string;
            label.Text = text;
            if (label.Right >= control.Left)
            {
                label.Text = GetAbbreviatedString(text);
            }
        }

        /// <summary>
        /// Needed after a refresh because new values change the value labels' widths and positions
        /// but do not resize the cells.
        /// </summary>
        private void ResizeLabelDescriptions()
        {
            foreach (Control c in tblDetails.Controls)
            {
                UserControl_Resize(c, EventArgs.Empty);
            }
        }

        private Label NewDescriptionLabel(ColumnInfo columnInfo)
        {
            return new Label
            {
                Font = new System.Drawing.Font(GuiEnvironment.FontSettings.FontFamily.Name, (float)DATA_LABEL_FONT_SIZE),
                Anchor = AnchorStyles.Left,
                Text = GetColumnDescription(columnInfo),
                AutoSize = true,
                BackColor = System.Drawing.Color.White,
                ForeColor = System.Drawing.Color.Gray,
            };
        }

        /// <summary>
        /// Wire names starting with c_Up use the longer description, except c_UpJan1P and
        /// c_UpJan1D, which keep the short one.
        /// </summary>
        private string GetColumnDescription(ColumnInfo columnInfo)
         {
            if(columnInfo.WireName.StartsWith("c_Up"))
            {
                if (columnInfo.WireName != "c_UpJan1P" && columnInfo.WireName != "c_UpJan1D")
                {
                    return columnInfo.LongDescription();
                }
                else
                {
                    return columnInfo.Description;
                }
            }
            return columnInfo.Description;
        }

        /// <summary>
        /// A cell is a 25-pixel-high UserControl holding a description at Controls[0] and a value
        /// control at Controls[1]. UpdateColumnData and UserControl_Resize rely on that order.
        /// Graphics "%R" wraps the value in a CylinderControl and "RBCone" wraps it in a
        /// ConeControl. Every value is right-aligned by setting Left to the cell width minus its
        /// own width.
        /// </summary>
        private UserControl NewUserControl(ColumnInfo columnInfo, RowData rowData)
        {
            //USER CONTROL CORE
            var uc = new UserControl();
            uc.Top = 0;
            uc.Left = 0;
            uc.Height = 25;
            uc.Width = SELECTED_COLUMN_WIDTH;
            uc.BackColor = System.Drawing.Color.White;
            
            Label lblDescription = NewDescriptionLabel(columnInfo);
            uc.Controls.Add(lblDescription);
            lblDescription.Top = 3;


            //VALUE LABEL
            Label lblValue = NewValueLabel(columnInfo, rowData);

            //CYLINDER CONTROL
            if (columnInfo.Graphics == "%R")
            {
                CylinderControl cylinder = new CylinderControl(lblValue, rowData, DEFAULT_CYLINDER_WIDTH);
                uc.Controls.Add(cylinder);
                cylinder.Top = 0;
                cylinder.Left = SELECTED_COLUMN_WIDTH - lblValue.Width;
            }
            else if (columnInfo.Graphics == "RBCone") //CONE CONTROL
            {
                ConeControl coneControl = new ConeControl(lblValue, rowData, DEFAULT_CYLINDER_WIDTH);
                uc.Controls.Add(coneControl);
                coneControl.Top = 0;
                coneControl.Left = SELECTED_COLUMN_WIDTH - lblValue.Width;
            }
            else
            {
                uc.Controls.Add(lblValue);
                // Two-line text, as from the earnings date, stays at the top so both lines fit in
                // the cell height.
                if(!lblValue.Text.Contains(Environment.NewLine))
                {
                    lblValue.Top = 3;
                }

                lblValue.Left = SELECTED_COLUMN_WIDTH - lblValue.Width;
            }

            // The untruncated description is stored here so UserControl_Resize can restore it
            // after abbreviating, and IsExtraColumnDataPresent matches on it.
            uc.Tag = lblDescription.Text;
            uc.Resize += UserControl_Resize;
            uc.Load += UserControl_Resize;
            return uc;
        }

        /// <summary>
        /// Tag holds the ColumnInfo that UpdateColumnData matches on. Without row data the label
        /// stays empty. The earnings-date column gets its own two-line text and colours, and every
        /// other column gets GetDataText.
        /// </summary>
        private Label NewValueLabel(ColumnInfo columnInfo, RowData rowData)
        {
            var lblValue = new Label();

            lblValue.Font = new System.Drawing.Font(GuiEnvironment.FontSettings.FontFamily.Name, (float)DATA_LABEL_FONT_SIZE, FontStyle.Bold);
            lblValue.Tag = columnInfo;
            lblValue.Anchor = AnchorStyles.Right;
            lblValue.AutoSize = true;
            lblValue.BackColor = System.Drawing.Color.White;

            if (rowData != null)
            {
                if (columnInfo.WireName == "c_EarningD")
                {
                    // From here on, every setting applies to the new MultiLineLabel, which becomes
                    // the returned label.
                    lblValue = new MultiLineLabel(lblValue);
                    string text = GetEarningsDateText(rowData, columnInfo.WireName);
                    lblValue.Font = new System.Drawing.Font("Arial Black", EARNING_DATE_FONT_SIZE);
                    lblValue.Text = text;
                    lblValue.TextAlign = ContentAlignment.TopCenter;
                    double? EarningDateValue = rowData.GetAsDouble(columnInfo.WireName);
                    if (EarningDateValue != null)
                    {
                        toolTip.SetToolTip(lblValue, EarningDateValue.Value.ToString());
                        double EarningDateValueValue = (double)EarningDateValue;
                        if (-0.25 <= EarningDateValueValue && EarningDateValueValue < 2)
                        {
                            lblValue.BackColor = System.Drawing.Color.Red;
                            lblValue.ForeColor = System.Drawing.Color.AntiqueWhite;
                        }
                        else if (2 <= EarningDateValueValue && EarningDateValueValue < 4)
                        {
                            lblValue.BackColor = System.Drawing.Color.Yellow;
                            lblValue.ForeColor = System.Drawing.Color.Black;
                        }
                        else
                        {
                            lblValue.BackColor = System.Drawing.Color.White;
                            lblValue.ForeColor = System.Drawing.Color.Black;
                        }
                    }
                }
                else
                {
                    lblValue.Text = GetDataText(rowData, columnInfo);
                }
            }

            return lblValue;
        }

        /// <summary>
        /// Produces the same text NewValueLabel would for a column, so in-place refreshes match
        /// newly built cells. It gives an empty string when there is no row.
        /// </summary>
        private string UpdateValueLabelText(ColumnInfo columnInfo, RowData rowData)
        {
            string text = "";
            if (rowData != null)
            {
                if (columnInfo.WireName == "c_EarningD")
                {
                    text = GetEarningsDateText(rowData, columnInfo.WireName);
                }
                else
                {
                    text = GetDataText(rowData, columnInfo);
                }
            }

            return text;
        }

        /// <summary>
        /// The branches run in sequence, so a later matching format overwrites an earlier result.
        /// Numeric formats give the decimal count, but dollar columns use the price precision
        /// instead: Format "2" with Units "%" and 3.456 gives "3.46%", while a dollar column gives
        /// "$" plus 2 or 5 decimals. Any text containing the "***" placeholder becomes empty, and a
        /// format that matches no branch also stays empty.
        /// </summary>
        private string GetDataText(RowData rowData, ColumnInfo c)
        {
            string dataText = "";
            int placesPastDecimal = GetPlacesPastDecimal(rowData);

            if (c.Format == "" || c.Format == null)
            {
                dataText = rowData.GetAsString(DetailsHelper.WireName(c), "***");
            }

            if (c.Format == "p")
            {
                if (c.Units == "%")
                    dataText = GetDoubleString(rowData, DetailsHelper.WireName(c), 2) + "%";
                else
                    dataText = "$" + GetDoubleString(rowData, DetailsHelper.WireName(c), placesPastDecimal);
            }

            int result;
            if (ServerFormats.TryParse(c.Format, out result))
            {
                if (c.Units == "$" || _FiltersWithDollarDecoration.Contains(DetailsHelper.WireName(c), StringComparer.InvariantCultureIgnoreCase))
                {
                    dataText = "$" + GetDoubleString(rowData, DetailsHelper.WireName(c), placesPastDecimal);
                }
                else if(c.Units == "%")
                {
                    dataText = GetDoubleString(rowData, DetailsHelper.WireName(c), result) + "%";
                }
                else
                {
                    dataText = GetDoubleString(rowData, DetailsHelper.WireName(c), result);
                }
            }

            if (dataText.Contains("***"))
            {
                return "";
            }

            return dataText;
        }
        
        private string GetEarningsDateText(RowData rowData, string wireName)
        {
            double? earnedDate = rowData.GetAsDouble(wireName);
            if (earnedDate != null)
            {
                // The integer part is a business-day offset from the data date; negative values
                // with a fraction are shifted one more business day back, so -1.25 lands two business days before
                // and 1.75 lands one business day after.
                int intPartEarnedDate = (int)Math.Truncate((decimal)earnedDate.Value);
                //Since value is negative, we subtract (-) business days because they are before Today.
                string dayDate = "";
                if (earnedDate < intPartEarnedDate)
                {
                    dayDate = BusinessDays.AddBusinessDays(_currentDataDate, intPartEarnedDate - 1).ToString(GetLocaleDateFormat()).ToUpper();
                }
                else
                {
                    dayDate = BusinessDays.AddBusinessDays(_currentDataDate, intPartEarnedDate).ToString(GetLocaleDateFormat()).ToUpper();
                }
                // Hundredths of the fractional part select the session. Positive .25, .50 and .75
                // mean PRE-MKT, MKT-HRS and POST-MKT; the negative ones map the other way round.
                // So 1.75 gives 75 → POST-MKT and −0.75 gives −75 → PRE-MKT. Any other fraction
                // shows MKT-HRS.
                int marketClosedFractPart = 100;
                int fractPartEarnedDate = (int)(((double)earnedDate - (int)(double)earnedDate) * marketClosedFractPart);
                string marketClosedTimeText = "";
                switch (fractPartEarnedDate)
                {
                    case -25:
                        marketClosedTimeText = "POST-MKT";
                        break;
                    case -50:
                        marketClosedTimeText = "MKT-HRS";
                        break;
                    case -75:
                        marketClosedTimeText = "PRE-MKT";
                        break;
                    case 25:
                        marketClosedTimeText = "PRE-MKT";
                        break;
                    case 50:
                        marketClosedTimeText = "MKT-HRS";
                        break;
                    case 75:
                        marketClosedTimeText = "POST-MKT";
                        break;
                    default:
                        marketClosedTimeText = "MKT-HRS";
                        break;
                }

                // The upper-cased date and the session are joined by a newline; NewUserControl
                // checks for it to decide the label's vertical position.
                return dayDate + Environment.NewLine + marketClosedTimeText;
            }
            return "";
        }

        /// <summary>
        /// Puts the day first when the current culture's month-day pattern starts with the day, and
        /// otherwise puts the abbreviated month first.
        /// </summary>
        private string GetLocaleDateFormat()
        {
            string localeDateFormat = "";
            CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.DateTimeFormatInfo dtFormatInfo = culture.DateTimeFormat;
            var monthDayPattern = dtFormatInfo.MonthDayPattern;
            var dateSeparator = dtFormatInfo.DateSeparator;
            if (monthDayPattern.Substring(0, 1).Equals("d"))
            {
                localeDateFormat = "d MMM";
            }
            else
            {
                localeDateFormat = "MMM d";
            }
            return localeDateFormat;
        }

        /// <summary>
        /// Prices below 1 show five decimals and others two, with group separators: 0.1234 shows
        /// "0.12340" and 1234.5 shows "1,234.50".
        /// </summary>
        public void SetLastPriceOnDisplay(double lastPriceDisplay)
        {
            lblPrice.Text = lastPriceDisplay.ToString((lastPriceDisplay < 1) ? "N5" : "N2");
        }

        /// <summary>
        /// Missing values come back as "***" and are shown empty. The change line needs both change
        /// fields to be present and parse. A positive dollar change gets "+ " and green, a negative
        /// one red (its minus comes from formatting), and zero black. Example: 1.234 and 0.5678
        /// give "+ 1.23 (0.57%)". The method finishes by fitting the company name and re-checking
        /// room for the volume block.
        /// </summary>
        private void PopulateHeader(RowData rowData)
        {
            lblPrice.Font = new System.Drawing.Font(GuiEnvironment.FontSettings.Name, (float)LABEL_PRICE_FONT_SIZE, FontStyle.Bold);
            int placesPastDecimal = GetPlacesPastDecimal(rowData);
            lblPrice.Text = GetDoubleString(rowData, "c_Price", placesPastDecimal) == "***" ? "" : GetDoubleString(rowData, "c_Price", placesPastDecimal);
            lblVolume.Text = GetDoubleString(rowData, "c_TV", 0) == "***" ? "" : GetDoubleString(rowData, "c_TV", 0);
            lblVolume.Tag = lblVolume.Text;
            lblRelativeVolume.Text = GetDoubleString(rowData, "c_RV", 2) == "***" ? "" : GetDoubleString(rowData, "c_RV", 2);
            string exchange = CommonAlertFields.GetExchange(rowData);
            // The symbol in the title comes from the lookup combo, not from the row, so it shows
            // what the user selected.
            string symbol = Symbol;
            _shortWindowName = CommonAlertFields.GetCompanyName(rowData);
            string exchangeSymbolText = "(" + exchange + ":" + symbol + ")";
            lblCompanyName.Text = GuiEnvironment.FixFormLabelText(CommonAlertFields.GetCompanyName(rowData)) + " " + exchangeSymbolText;
            lblTime.Text = _timeString;

            decimal dollarChange;
            dollarChange = 0;
            double percentChange = 0;
            // The percent goes through ServerFormats.TryParse, but the dollar value is parsed as a
            // decimal with the invariant culture, so its decimal separator must be a period.
            if (rowData.Data.ContainsKey("c_FCP") && rowData.Data.ContainsKey("c_FCD") && ServerFormats.TryParse(rowData.GetAsString("c_FCP", ""), out percentChange) &&
                decimal.TryParse(rowData.GetAsString("c_FCD", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out dollarChange))
            {
                Color percentColor;
                string plus = "";
                if (dollarChange > 0)
                {
                    plus = "+ ";
                    percentColor = System.Drawing.Color.Green;
                }
                else if (dollarChange < 0)
                {
                    percentColor = System.Drawing.Color.Red;
                }
                else
                {
                    percentColor = System.Drawing.Color.Black;
                }

                string changeDollarStr = plus + Math.Round(dollarChange, 2).ToString("#,0.00");
                string changePercentStr = " (" + Math.Round(percentChange, 2).ToString("0.##") + "%)";
                lblChangeDollarPercent.Text = changeDollarStr + changePercentStr;
                lblChangeDollarPercent.ForeColor = percentColor;
            }
            else
            {
                lblChangeDollarPercent.Text = "";
                lblChangeDollarPercent.ForeColor = System.Drawing.Color.Black;
            }

            AutoResizeCompanyName();
            ShowHideVolumeDataPanel(sizeUpdate: true);
        }

        /// <summary>
        /// Header labels take the new size, and pnlDetail moves to just below the header, whose
        /// height may have changed. Clearing the grid sets _reloadColumns, so the
        /// DetailsControl_Resize call at the end rebuilds every cell from the cached row at the new
        /// size.
        /// </summary>
        private void UpdateFontSize()
        {
            if (lblPrice.Width > 200)
            {
                lblPrice.Font = new System.Drawing.Font(GuiEnvironment.FontSettings.Name, (float)(LABEL_PRICE_FONT_SIZE * 0.91), FontStyle.Bold);
            }
            else
            {
                lblPrice.Font = new System.Drawing.Font(GuiEnvironment.FontSettings.Name, (float)LABEL_PRICE_FONT_SIZE, FontStyle.Bold);
            }
            lblVolume.Font = new System.Drawing.Font(GuiEnvironment.FontSettings.Name, (float)DATA_LABEL_FONT_SIZE, lblVolume.Font.Style);
            lblVolumeTitle.Font = new System.Drawing.Font(GuiEnvironment.FontSettings.Name, (float)DATA_LABEL_FONT_SIZE, lblVolumeTitle.Font.Style);
            lblRelativeVolume.Font = new System.Drawing.Font(GuiEnvironment.FontSettings.Name, (float)DATA_LABEL_FONT_SIZE, lblRelativeVolume.Font.Style);
            lblRelativeVolumeTitle.Font = new System.Drawing.Font(GuiEnvironment.FontSettings.Name, (float)DATA_LABEL_FONT_SIZE, lblRelativeVolumeTitle.Font.Style);
            lblTime.Font = new System.Drawing.Font(GuiEnvironment.FontSettings.Name, (float)DATA_LABEL_FONT_SIZE);
            pnlDetail.Location = new System.Drawing.Point(pnlDetail.Location.X, tableLayoutPanel2.Bottom + 1);
            lblChangeDollarPercent.Font = new System.Drawing.Font(GuiEnvironment.FontSettings.Name, (float)DATA_LABEL_FONT_SIZE, lblChangeDollarPercent.Font.Style);

            ClearDetailsTable();
            for (int i = 0; i < tblDetails.RowStyles.Count; i++)
            {
                tblDetails.RowStyles[i].Height = (float)ROW_STYLE_HEIGHT;
            }

            DetailsControl_Resize(null, null);
        }

        /// <summary>
        /// Runs on the UI thread. The label is first allowed to size to its text. If the header
        /// table then runs past the client area, the label gets a fixed width with an ellipsis and
        /// a tooltip with the full name. Example: client width 913, table at X 131, flag 45 wide →
        /// label width 737.
        /// </summary>
        private void AutoResizeCompanyName()
        {
            MiscHelper.BeginInvokeIfRequired(this, new MethodInvoker(() =>
            {
                lblCompanyName.AutoSize = true;
                lblCompanyName.AutoEllipsis = false;
                if (tableLayoutPanel1.Location.X + tableLayoutPanel1.Width > this.ClientSize.Width)
                {
                    lblCompanyName.AutoSize = false;
                    lblCompanyName.AutoEllipsis = true;
                    lblCompanyName.Width = this.ClientSize.Width - picCountry.Width - tableLayoutPanel1.Location.X;

                    companyNameToolTip.SetToolTip(lblCompanyName, lblCompanyName.Text);
                }
                else
                {
                    companyNameToolTip.RemoveAll();
                }
            }));
        }

        /// <summary>
        /// The price font is set to 36 points while empty; the next PopulateHeader sets it again
        /// from the selected size.
        /// </summary>
        private void ClearHeader()
        {
            lblPrice.Text = "";
            lblPrice.Font = new System.Drawing.Font(GuiEnvironment.FontSettings.Name, 36, FontStyle.Bold);
            lblVolume.Text = "";
            lblVolume.Tag = "";
            lblRelativeVolume.Text = "";
            lblCompanyName.Text = "";
            lblTime.Text = "";
            lblChangeDollarPercent.Text = "";
        }

        /// <summary>
        /// Setting the flag makes the next data event go through the column check and table rebuild
        /// path.
        /// </summary>
        public void ClearLabelData()
        {
            ClearHeader();
            _updateDetailsTable = true;
        }

        /// <summary>
        /// A full reset that also empties the grid and drops both images. It does not hide the
        /// other header labels.
        /// </summary>
        public void ClearDetails()
        {
            ClearLabelData();
            ClearDetailsTable();
            lblVolumeTitle.Visible = false;
            lblRelativeVolumeTitle.Visible = false;
            picCountry.Image = null;
            picLogoCompany.Image = null;
        }

        /// <summary>
        /// Five decimals when the price is present and below 1, so 0.0456 keeps its detail.
        /// Otherwise two decimals, including when the price is missing or does not parse.
        /// </summary>
        private int GetPlacesPastDecimal(RowData rowData)
        {
            int placesPastDecimal = 2;

            double number;
            if (rowData.Data.ContainsKey("c_Price") && ServerFormats.TryParse(rowData.GetAsString("c_Price", ""), out number))
            {
                if (number < 1)
                {
                    placesPastDecimal = 5;
                }
            }

            return placesPastDecimal;
        }

        /// <summary>
        /// The format is "N0" plus the place count, for example "N02" for two decimals. Codes in
        /// the abbreviation list with a magnitude of at least 1000 use the K/M/B/T form instead, so
        /// 2500000000 shows "2.50B". A missing key or an unparsable value returns the "***"
        /// placeholder that callers check for.
        /// </summary>
        private static String GetDoubleString(RowData rowData, String internalCode, int placesPastDecimal)
        {
            const string DEFAULT_VALUE = "***";
            String formatString = "N0" + placesPastDecimal.ToString();
            double x;
            if (rowData.Data.ContainsKey(internalCode) && ServerFormats.TryParse(rowData.GetAsString(internalCode, ""), out x))
            {
                if (_FiltersAbreviationList.Contains(internalCode, StringComparer.InvariantCultureIgnoreCase) && CheckMBT(x) != "")
                {
                    return CheckMBT(x);
                }
                else
                {
                    return x.ToString(formatString);
                }
            }
            else
            {
                return DEFAULT_VALUE;
            }
        }

        /// <summary>
        /// Magnitudes below 1000 return an empty string, which GetDoubleString treats as "use the
        /// normal format". The sign is kept: −1500 gives "−1.50K". The trillion branch applies from
        /// 10^12 upward.
        /// </summary>
        static string CheckMBT(double value)
        {
            //Check Million
            string returnString = "";
            double totalReturn;
            var absValue = Math.Abs(value);
            if (absValue >= 1000 && absValue < 1000000)
            {
                totalReturn = value / 1000;
                returnString = totalReturn.ToString("N02") + "K";
            }
            if (absValue >= 1000000 && absValue < 1000000000)
            {
                totalReturn = value / 1000000;
                returnString = totalReturn.ToString("N02") + "M";
            }
            if (absValue >= 1000000000 && absValue < 1000000000000)
            {
                totalReturn = value / 1000000000;
                returnString = totalReturn.ToString("N02") + "B";
            }
            else if (absValue >= 1000000000000)
            {
                totalReturn = value / 1000000000000;
                returnString = totalReturn.ToString("N02") + "T";
            }
            return returnString;
        }

        /// <summary>
        /// Checked without regard to case in GetDoubleString; these codes get K/M/B/T abbreviation
        /// for large values.
        /// </summary>
        private static readonly string[] _FiltersAbreviationList = new string[] 
        { "c_Float",  // LATEST REAL TIME PUBLICLY TRADED
            "c_Mcap",  // MARKET CAPITALIZATION
            "v_up_1",   // 1 DAY VOLUME
            "v_up_5",   // 5 DAY VOLUME
            "v_up_10",  // 10 DAY VOLUME
            "v_up_15",  // 15 DAY VOLUME
            "v_up_30",  // 30 DAY VOLUME
            "c_Debt",  // QUARTERLY DEBT
            "c_Revenue",  // QUARTERLY REVENUE
            "c_Cash",  // QUARTERLY OPERATING CASH FLOW
            "c_DV",  // DIVIDENDS PER SHARE ANNUALIZED
            "c_Assets",  // QUARTERLY TOTAL ASSETS
            "c_Income",    // QUARTERLY NET INCOME
            "c_Interest",  // QUARTERLY INTEREST EXPENSE
            "c_Value",  // LAST TRADED VALUE
            "c_Prints",  // NUMBER OF TRANSACTIONS TODAY
            "c_Vol5D",   // 5 DAY VOLUME
            "c_Vol",    // 3 MONTH VOLUME
            "c_Vol3M",  // 3 MONTH VOLUME
            "c_EPS",  // EPS LAST QUARTER
            "c_EstAEPSG",  // CURRENT YEAR ANALYST EST. EPS
            "c_EstQEPSG", // CURRENT QUARTER ANALYST EST. EPS
        };

        /// <summary>
        /// Checked without regard to case in GetDataText's numeric-format branch; these get a "$"
        /// prefix with the price's decimal count.
        /// </summary>
        private static readonly string[] _FiltersWithDollarDecoration = new string[]
        { "c_Dv",  // DIVIDENDS PER SHARE ANNUALIZED
          "c_Revenue",  // QUARTERLY REVENUE
          "c_EPS",  // EPS LAST QUARTER
          "c_EstAEPSG",  // CURRENT YEAR ANALYST EST. EPS
          "c_EstQEPSG" // CURRENT QUARTER ANALYST EST. EPS
        };

        #region Delegates

        // event handler that passes the text entered to the main form
        public delegate void ReceiveSymbolFromCombo(string symbol);

        #endregion Delegates

        #region Events

        // event that sends to the main form what was entered into the combo box
        public event ReceiveSymbolFromCombo receiveSymbolFromComboEvent;

        /// <summary>
        /// Lower-case ASCII letters are shifted to upper case as they are typed. Enter selects the
        /// text, sends it through the event when symbol linking is on or straight to SetNewSymbol
        /// otherwise, and marks the key handled so the combo does not process it further.
        /// </summary>
        private void cboSymbol_KeyPress(object sender, KeyPressEventArgs e)
        {
            //convert all to upper case
            if (e.KeyChar >= 'a' && e.KeyChar <= 'z')
            {
                e.KeyChar = (char)(e.KeyChar - ('a' - 'A'));
            }

            if (e.KeyChar == (char)Keys.Enter)
            {
                ((ComboBox)sender).SelectAll();
                if (((EnhancedSingleStockDockWindow)_parentForm).SymbolLinkingEnabled)
                {
                    receiveSymbolFromComboEvent((((ComboBox)sender).Text));
                }
                else
                {
                    SetNewSymbol(((ComboBox)sender).Text);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Hides and clears the header and grid before the parent is given the new symbol and
        /// reloads its configuration, so old values are not shown against the new symbol. The
        /// symbol is upper-cased and trimmed first, so " abc " becomes "ABC". It goes to the front
        /// of the history only when new, and the lookup combo is updated without raising another
        /// selection.
        /// </summary>
        public void SetNewSymbol(string symbol)
        {
            picCountry.Image = null;
            picLogoCompany.Visible = false;
            lblVolumeTitle.Visible = false;
            lblRelativeVolumeTitle.Visible = false;
            lblCompanyName.Visible = false;
            ClearLabelData();
            _updateDetailsTable = true;
            pnlDetail.Visible = false;
            ClearDetailsTable();
            symbol = symbol.ToUpper().Trim();
            ((EnhancedSingleStockDockWindow)_parentForm).MainCurrentSymbol = symbol;
            ((EnhancedSingleStockDockWindow)_parentForm).SetConfiguration(((EnhancedSingleStockDockWindow)_parentForm).MainConfig); 
            if (!cboSymbol.Items.Contains(symbol))
            {
                cboSymbol.Items.Insert(0, symbol);
            }

            if (cboSymbol.Text != symbol)
            {
                cboSymbol.Text = symbol;
            }

            if (_symbolLookup.GetSymbol() != symbol)
            {
                _symbolLookup.SetSymbol(symbol, update: false);
            }
        }

        /// <summary>
        /// Does nothing when the symbol is already current. With linking on, the parent records it
        /// and sends it out to linked windows. Otherwise the symbol is applied locally.
        /// </summary>
        private void ReceiveSymbolFromComboEvent(string symbol)
        {
            if (((EnhancedSingleStockDockWindow)_parentForm).MainCurrentSymbol != symbol)
            {
                if (((EnhancedSingleStockDockWindow)_parentForm).SymbolLinkingEnabled)
                {
                    ((EnhancedSingleStockDockWindow)_parentForm).MainCurrentSymbol = symbol;
                    ((EnhancedSingleStockDockWindow)_parentForm).SendToExternalLinking();
                }
                else
                {
                    SetNewSymbol(symbol);
                }
            }
        }
        /// <summary>
        /// Shows "PreMkt Volume" only when outside market hours, the market opens today, and the
        /// current server time is pre-market.
        /// </summary>
        private string GetVolumeLabel()
        {
            string volumeLabel = "";
            if (_outsideMarketHours && GuiEnvironment.IsMarketOpenToday() && GuiEnvironment.IsPreMarket(ServerFormats.Now))
            {
                volumeLabel = "PreMkt Volume";
            }
            else
            {
                volumeLabel = "Volume";
            }

            return volumeLabel;
        }

        /// <summary>
        /// The company name recorded by the last PopulateHeader; it stays empty until data arrives.
        /// </summary>
        public string GetShortWindowName()
        {
            return _shortWindowName;
        }

        /// <summary>
        /// Ignored while columns or cells are being rebuilt. When the value-column count changes or
        /// a reload is pending, all cells are rebuilt from the cached row. _updateDetailsTable is
        /// then set again so the next data event re-checks the columns. Otherwise the existing
        /// cells are only resized.
        /// </summary>
        private void DetailsControl_Resize(object sender, EventArgs e)
        {
            if (_dontResize)
            {
                return;
            }

            int colsBefore = tblDetails.ColumnCount;
            SetupDetailsTableColumns(reduceColumns: false);
            ShowHideVolumeDataPanel(sizeUpdate: false);
            // Resize data
            if (colsBefore != tblDetails.ColumnCount || _reloadColumns)
            {
                ClearDetailsTable();
                PopulateDetailsTable(_rowData, refreshData: false);
                _updateDetailsTable = true;
            }
            else
            {
                ResizeDetailsTableControls();
            }
        }

        #endregion Events

        /// <summary>
        /// Only even, value columns are painted: a white fill and a one-pixel gray line at the cell
        /// bottom. Spacer columns stay unpainted, so the lines show gaps between columns. The line
        /// is one pixel shorter except in the last column or the last row.
        /// </summary>
        private void tblDetails_CellPaint(object sender, TableLayoutCellPaintEventArgs e)
        {
            //custom layout lines
            if ((e.Column + 1) % 2 != 0)
            {

                e.Graphics.FillRectangle(Brushes.White, e.CellBounds); //grab the cell bounds  

                Rectangle r = e.CellBounds;
                r.Location = new Point(r.Left, r.Bottom - 1);
                r.Height = 1;
                if (e.Column < tblDetails.ColumnCount - 1 && e.Row < tblDetails.RowCount - 1)
                {
                    r.Width--;
                }
                 
                e.Graphics.DrawRectangle(Pens.Gray, r);

            }
        }

        /// <summary>
        /// Entries missing either PATTERN or REPLACEMENT are skipped, and for a repeated pattern
        /// the first entry wins.
        /// </summary>
        private void GetHeaderAbbreviationRules()
        {
            foreach (XmlElement xmlRule in XmlHelper.Enum(XmlHelper.Node(GuiEnvironment.XmlConfig, "HEADER_ABBREVIATION_RULES")))
            {
                string pattern = XmlHelper.Property(xmlRule, "PATTERN", null);
                string replacement = XmlHelper.Property(xmlRule, "REPLACEMENT", null);
                if (pattern != null && replacement != null && !_headerAbbreviationRules.ContainsKey(pattern))
                {

                    _headerAbbreviationRules.Add(pattern, replacement);
                }
            }
        }

        /// <summary>
        /// Each rule is a case-insensitive regular expression applied to the output of the previous
        /// one, in the dictionary's enumeration order. With a rule "Volume" → "Vol", "Relative
        /// Volume" becomes "Relative Vol".
        /// </summary>
        private string GetAbbreviatedString(string value)
        {
            foreach (string rule in _headerAbbreviationRules.Keys)
            {
                string replace = _headerAbbreviationRules[rule];
                if (Regex.IsMatch(value, rule, RegexOptions.IgnoreCase))
                {
                    value = Regex.Replace(value, rule, replace, RegexOptions.IgnoreCase);
                }
            }
            return value;
        }
    }
}
