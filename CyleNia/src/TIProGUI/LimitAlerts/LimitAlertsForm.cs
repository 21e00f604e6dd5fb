/*
 * Shows the user's price alerts in a grid window with a status filter, a running "since triggered"
 * total and optional daily and intraday profit charts, and keeps that window's settings in an XML
 * layout. Status updates from the shared limit alerts message manager arrive through its
 * StatusProcessed event, which calls MergeAlerts and so reaches the grid. A one-second timer then
 * recolors the total, refreshes gradients and notifies surf callbacks. Status choices made in the
 * checked-list popup live in _selectedStatuses and are copied into the grid's filter before the
 * grid is rebound and the charts rebuilt. SaveLayout and Restore write and read the same XML
 * properties, and Restore pauses the timer while it applies them.
 */
using Informacija;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;
using System.Windows.Forms.DataVisualization.Charting;
using System.Diagnostics;
using CyleNia.TIProGUI.Surfer;

namespace CyleNia.TIProGUI.LimitAlerts
{
    /// <summary>
    /// The window wraps one LimitAlertsGrid created in the constructor; most interface members
    /// either forward to that grid or read the filter and chart state kept in this class.
    /// </summary>
    public class LimitAlertsForm : Form, IFont, ISaveLayout, IRowSelect, IAccountStatusChanged, ISnapToGrid, IDemoMode, Surfer.Surfable, IContextMenuStrip, IHaveGrids, ISymbolLinkingChannel
    {
        /// <summary>
        /// Static, so every LimitAlertsForm shares one icon cache keyed by FORM_TYPE; the
        /// constructor applies it to the window and ISaveLayout.WindowIconCache returns the same
        /// instance.
        /// </summary>
        public static readonly WindowIconCache WindowIconCache = new WindowIconCache(LimitAlertsForm.FORM_TYPE);
        /// <summary>
        /// Created in the constructor with this form as its owner, then written by SaveLayout and
        /// read back by Restore as part of the layout description.
        /// </summary>
        private Actions _actions;

        /// <summary>
        /// Set by the restore rule in RegisterLayout only after Restore has returned, so it is not
        /// yet set while Restore itself runs.
        /// </summary>
        public XmlNode RestoredLayout { get; set; }

        #region ISaveLayout Members
        /// <summary>
        /// Runs before SaveLayout writes anything, so it can adjust the form first; null means
        /// there is no hook.
        /// </summary>
        public Action<Form> PreSaveLayoutCode { get; set; }
        /// <summary>
        /// Called after the base node and the empty COL_HEADERS node exist but before the form's
        /// own properties are added, with the new description node as its second argument.
        /// </summary>
        public Action<Form, XmlNode> SaveLayoutCode { get; set; }
        #endregion
        /// <summary>
        /// Extra pixels added to the font height when selectTheFont sizes the filter row; a font
        /// height of 13 gives a row 26 pixels tall.
        /// </summary>
        private const float FLOW_LAYOUT_HEIGHT_OFFSET = 13.0f;
        private readonly IConnectionMaster _connectionMaster;
        /// <summary>
        /// Created in the constructor and placed in the main table; charts, totals, layout and
        /// surfing code all read from this grid, so it must exist before selectTheFont or any
        /// layout call.
        /// </summary>
        private LimitAlertsGrid _limitAlertsGrid;
        // Which columns should we show and in which order?
        private ColumnListState _columnListState = new ColumnListState();
        /// <summary>
        /// Read once when the form is built, in the current culture, falling back to "***" when the
        /// MARKETING_MESSAGE node or its text is missing; applyAccountStatus may replace the label
        /// text afterwards.
        /// </summary>
        private string message = XmlHelper.PropertyForCulture(XmlHelper.Node(GuiEnvironment.XmlConfig, "MARKETING_MESSAGE"), "TEXT", "***");
        /// <summary>
        /// Starts true so a title change before Restore is still copied to a parent form; Restore
        /// then replaces it with the dockPanelMode it was given.
        /// </summary>
        private bool _dockPanelMode = true;
        /// <summary>
        /// Created and started at the end of the constructor, stopped while Restore runs, and
        /// stopped and disposed when the form closes.
        /// </summary>
        private readonly Timer _refreshTimer;
        /// <summary>
        /// Holds only the grid's DataGridView, added once in the constructor, and is returned as it
        /// is through DataGrids.
        /// </summary>
        private readonly List<DataGridView> _dataGrids = new List<DataGridView>();

        public System.Windows.Forms.ContextMenuStrip MyContextMenuStrip
        {
            get
            {
                // Read from the grid on every access rather than cached, so it reflects whatever
                // menu the grid has at that moment.
                return this._limitAlertsGrid.getDataGridView().ContextMenuStrip;
            }
        }
        public List<DataGridView> DataGrids => _dataGrids;

        /// <summary>
        /// Neutral grey for a total of exactly zero; it matches the label's initial ForeColor set
        /// in InitializeComponent.
        /// </summary>
        private Color _defaultProfitColor = Color.FromArgb(217, 217, 217);
        private Color _greenProfitColor = Color.FromArgb(0, 255, 0);
        private Color _redProfitColor = Color.FromArgb(255, 0, 0);

        //for custom status type filter dropdown
        Panel _statusFilterDropDownPanel = new Panel();
        /// <summary>
        /// Holds one unchecked item per LimitAlertStatus value, added by
        /// SetupLimitAlertStatusFilter, and is hosted in a new drop-down each time the status combo
        /// box is clicked.
        /// </summary>
        CustomCheckedListBox _statusFilterCheckedListBox = new CustomCheckedListBox();
        /// <summary>
        /// The chosen status filter; empty means every status is shown. It is rebuilt on every
        /// check change, copied into the grid's SelectedStatuses, saved as STATUS_FILTERS and
        /// drives both the window title and the combo box text.
        /// </summary>
        private HashSet<LimitAlertStatus> _selectedStatuses = new HashSet<LimitAlertStatus>();
        /// <summary>
        /// The single link on linkLabel, kept so the click handler can rebuild its LinkData before
        /// opening it.
        /// </summary>
        private LinkLabel.Link _link;
        /// <summary>
        /// Both chart flags default to false, so the chart column stays collapsed until
        /// ShowHideDailyChart, ShowHideIntradayChart or Restore turns a chart on.
        /// </summary>
        private bool _showDailyProfitChart;
        private bool _showIntradayProfitChart;
        /// <summary>
        /// Minimum plot width per data point; SetChartType draws columns at or above this value and
        /// an area chart below it.
        /// </summary>
        private readonly double MIN_PIXELS_PER_BAR = 5.0;

        /// <summary>
        /// InitializeComponent must run first because every later step touches designer controls,
        /// and the grid must be created before listening, font selection and charts use it. The
        /// timer starts last, so its first tick finds the grid, filter and charts already set up.
        /// </summary>
        public LimitAlertsForm(IConnectionMaster connectionMaster)
        {
            _connectionMaster = connectionMaster;
            InitializeComponent();
            StartPosition = FormStartPosition.Manual;
            _actions = new Actions(this);
            Text = "Price Alerts";
            _limitAlertsGrid = new LimitAlertsGrid(_connectionMaster);
            AttachLimitAlertsManagerListening();
            // The null-conditional call skips starting when no manager exists, the same case in
            // which AttachLimitAlertsManagerListening attaches nothing.
            GuiEnvironment.LimitAlertsMessageManager?.StartListening();
            _limitAlertsGrid.Dock = DockStyle.Fill;
            _limitAlertsGrid.Margin = new Padding(0);
            // The popup list takes the form's font now; selectTheFont sets it again whenever the
            // global font changes.
            _statusFilterCheckedListBox.Font = this.Font;

            // Column 1, row 1 of the main table: to the right of the chart panel in column 0 and
            // below the filter row that spans both columns.
            tableLayoutPanelMain.Controls.Add(_limitAlertsGrid, 1, 1);
            _dataGrids.Add(_limitAlertsGrid.getDataGridView());

            FormClosing += LimitAlertsForm_FormClosing;
            VisibleChanged += LimitAlertsForm_VisibleChanged;
            // Fills the popup list with every status; Restore later finds these items with IndexOf
            // to re-check saved statuses, so this must run before any Restore.
            SetupLimitAlertStatusFilter();

            // Needs the grid, because it sets the grid's cell font, row height and context menu
            // font.
            selectTheFont();
            WindowIconCache.SetIcon(this, false);
            UpdateStatusFilterText();
            UpdateWindowTitle();
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
            lblMessage.Text = message;
            linkLabel.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(GuiEnvironment.XmlConfig, "MARKETING_MESSAGE_LEARN"), "TEXT", "***");
            _link = new LinkLabel.Link();
            // The three parts are joined as they are, with nothing inserted between them; the
            // click handler rebuilds the same value each time.
            _link.LinkData = GuiEnvironment.MarketingLink + GuiEnvironment.UserMarketingData + "product=lim";
            linkLabel.Links.Clear();
            linkLabel.Links.Add(_link);
            // Runs after lblMessage is set, because an inactive account overwrites that text with
            // "No Connection".
            applyAccountStatus();

            //setup PandL chart
            SetupProfitChart(chartPandLDaily);
            SetupProfitChart(chartPandLIntraday);
            // With both flags still false, this collapses the chart column to zero width.
            ShowHideProfit();

            //load alerts
            MergeAlerts();

            _refreshTimer = new Timer();
            // One tick per second.
            _refreshTimer.Interval = 1000;
            _refreshTimer.Tick += _refreshTimer_Tick;
            _refreshTimer.Start();

            // Tells SurfManager this window's data is ready once everything above is in place.
            SurfManager.Instance().DataRefreshed(this);
        }

        /// <summary>
        /// Attaches nothing when no message manager exists. applyAccountStatus also calls it after
        /// an eligible account is detected.
        /// </summary>
        public void AttachLimitAlertsManagerListening()
        {
            if (GuiEnvironment.LimitAlertsMessageManager != null)
            {
                // Removing the handler before adding it makes this safe to call more than once, as
                // the constructor and every applyAccountStatus do, without getting duplicate
                // StatusProcessed callbacks.
                GuiEnvironment.LimitAlertsMessageManager.StatusProcessed -= LimitAlertsMessageManager_StatusProcessed;
                GuiEnvironment.LimitAlertsMessageManager.StatusProcessed += LimitAlertsMessageManager_StatusProcessed;
                // MessageReceived is wired to the manager's own HandleMessage; removing it first
                // keeps a single subscription no matter how many forms or calls run this.
                GuiEnvironment.LimitAlertsMessageManager.MessageReceived -= GuiEnvironment.LimitAlertsMessageManager.HandleMessage;
                GuiEnvironment.LimitAlertsMessageManager.MessageReceived += GuiEnvironment.LimitAlertsMessageManager.HandleMessage;
            }
        }

        /// <summary>
        /// Runs on whichever thread raises StatusProcessed; MergeAlerts does not switch threads
        /// before calling the grid.
        /// </summary>
        private void LimitAlertsMessageManager_StatusProcessed()
        {
            GuiEnvironment.LogMessage($"[LimitAlertsForm StatusProcessed] Going to MergeAlerts");
            MergeAlerts();
        }

        /// <summary>
        /// Restyles a chart made in the designer: a dark background replaces the designer's
        /// LightGray, X labels stay hidden and Y labels show two decimals. It uses ChartAreas[0]
        /// and Series[0], which InitializeComponent creates for both charts.
        /// </summary>
        private void SetupProfitChart(Chart chart)
        {
            chart.ChartAreas[0].AxisX.LabelStyle.Enabled = false;
            // The series is typed as time on X, while UpdatePandLCharts supplies positions 0, 1, 2
            // and so on as X values; the X labels are hidden in any case.
            chart.Series[0].XValueType = ChartValueType.Time;
            chart.BackColor = Color.Black;
            chart.BorderColor = Color.FromArgb(100, 100, 100);
            chart.ChartAreas[0].BackColor = Color.Black;
            chart.ChartAreas[0].BorderColor = Color.FromArgb(55, 55, 55);
            chart.ChartAreas[0].AxisY.LabelStyle.ForeColor = Color.FromArgb(55, 55, 55);
            chart.ChartAreas[0].AxisY.MajorGrid.LineColor = Color.FromArgb(55, 55, 55);
            chart.ChartAreas[0].AxisY.MinorGrid.LineColor = Color.FromArgb(55, 55, 55);
            chart.ChartAreas[0].AxisY.LabelStyle.Format = "0.00";
        }

        /// <summary>
        /// Only changes visibility and tells the grid; the chart points are rebuilt separately by
        /// UpdatePandLCharts.
        /// </summary>
        public void ShowHideIntradayChart(bool show)
        {
            _showIntradayProfitChart = show;
            ShowHideProfit();
        }

        public void ShowHideDailyChart(bool show)
        {
            _showDailyProfitChart = show;
            ShowHideProfit();
        }

        /// <summary>
        /// Applies both chart flags to the labels, the charts, the chart panel and the main table's
        /// first column, then passes them to the grid. The constructor, Restore and both public
        /// toggles call it after changing a flag.
        /// </summary>
        private void ShowHideProfit()
        {
            labelChartDaily.Visible = _showDailyProfitChart;
            chartPandLDaily.Visible = _showDailyProfitChart;
            labelChartIntraday.Visible = _showIntradayProfitChart;
            chartPandLIntraday.Visible = _showIntradayProfitChart;
            // A single | on two bools gives the same result as ||; the panel shows when either
            // chart is on.
            tableLayoutPanelPandLCharts.Visible = _showIntradayProfitChart | _showDailyProfitChart;

            //hide table if neither visible
            if (tableLayoutPanelPandLCharts.Visible == true)
            {
                // With no chart shown, the first column is fixed at width 0 so the grid fills the
                // form; otherwise the column sizes to the chart panel.
                tableLayoutPanelMain.ColumnStyles[0].SizeType = SizeType.AutoSize;
            }
            else
            {
                tableLayoutPanelMain.ColumnStyles[0].SizeType = SizeType.Absolute;
                tableLayoutPanelMain.ColumnStyles[0].Width = (float)0;
            }

            // The grid gets the same flags, so it knows which charts are showing.
            _limitAlertsGrid.ShowChartDaily = _showDailyProfitChart;
            _limitAlertsGrid.ShowChartIntraday = _showIntradayProfitChart;
        }

        /// <summary>
        /// Ticks every 1000 ms until FormClosing stops the timer; Restore stops and restarts it, so
        /// no tick runs while a layout is applied.
        /// </summary>
        private void _refreshTimer_Tick(object sender, EventArgs e)
        {
            // The timer is a Forms timer but ticks still go through InvokeIfRequired. Each tick
            // recolors the total, redraws gradients and tells surfers the data changed, once a
            // second.
            MiscHelper.InvokeIfRequired(this, delegate
            {
                SetProfitSummaryColors();

                //update gradients
                _limitAlertsGrid.UpdateGradients();

                //refresh surfers
                NotifySurfers();
            });
        }

        //color total since tirggered value
        private void SetProfitSummaryColors()
        {
            // The grid computes the total; this method only formats and colors it. "N2" gives two
            // decimals with group separators, so 1234.5 shows as 1,234.50 in an English culture.
            double total = _limitAlertsGrid.GetTotalSinceTriggered();
            labelTotalProfitValue.Text = total.ToString("N2");

            // Exactly 0 keeps the neutral grey, so an empty list does not show as a gain or a
            // loss.
            if (total > 0)
            {
                labelTotalProfitValue.ForeColor = _greenProfitColor;
            }
            else if (total < 0)
            {
                labelTotalProfitValue.ForeColor = _redProfitColor;
            }
            else
            {
                labelTotalProfitValue.ForeColor = _defaultProfitColor;
            }
        }

        /// <summary>
        /// Refreshes the combo box summary each time the window becomes visible, so the text
        /// matches _selectedStatuses.
        /// </summary>
        private void LimitAlertsForm_VisibleChanged(object sender, EventArgs e)
        {
            if (this.Visible)
            {
                UpdateStatusFilterText();
            }
        }

        /// <summary>
        /// Detaches this form from the shared manager, so StatusProcessed no longer calls
        /// MergeAlerts on a closed window.
        /// </summary>
        void LimitAlertsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stops the refresh timer before disposing the grid, so a tick cannot run against a
            // disposed grid.
            if (GuiEnvironment.LimitAlertsMessageManager != null)
                GuiEnvironment.LimitAlertsMessageManager.StatusProcessed -= LimitAlertsMessageManager_StatusProcessed;
            _refreshTimer.Stop();
            _refreshTimer.Dispose();
            _limitAlertsGrid.Dispose();
            _statusFilterCheckedListBox.ItemCheck -= _statusFilterCheckedListBox_ItemCheck;
            MyContextMenuStrip.Opening -= LayoutManager.Instance().contextMenuStrip_Opening;
            // Removes the window from SurfManager, so it is no longer offered for surfing after it
            // closes.
            SurfManager.Instance().Remove(this);
        }

        // Server messages come on the connection's thread; the grid's lists are changed on the
        // window's, as MergeAlerts does, so the two never add the same alert twice.
        internal void AddLimitAlert(LimitAlert limitAlert, bool bringToFront)
        {
            MiscHelper.InvokeIfRequired(this, () => _limitAlertsGrid.AddLimitAlert(limitAlert, bringToFront));
        }

        /// <summary>
        /// Marshalled to the window's thread in the same way as AddLimitAlert.
        /// </summary>
        internal void RemoveLimitAlert(LimitAlert limitAlert)
        {
            MiscHelper.InvokeIfRequired(this, () => _limitAlertsGrid.RemoveLimitAlert(limitAlert));
        }

        /// <summary>
        /// Unlike add and remove, this calls the grid directly, so callers must already be on the
        /// window's thread.
        /// </summary>
        internal void ClearAlerts()
        {
            _limitAlertsGrid.ClearAlerts();
        }

        #region ISnapToGrid
        /// <summary>
        /// The Win10 size adjustments are set only when snapping is turned on under Windows 10;
        /// turning snapping off leaves any earlier adjustments in place.
        /// </summary>
        public void SetSnapToGrid(bool enabled)
        {
            formSnapper1.Enabled = enabled;

            if (GuiEnvironment.RunningWin10 & enabled)
            {
                formSnapper1.Win10HeightAdjustment = GuiEnvironment.HEIGHT_INCREASE;
                formSnapper1.Win10WidthAdjustment = GuiEnvironment.WIDTH_INCREASE;
            }
        }
        #endregion

        #region Layout Manager

        /// <summary>
        /// The same key is used for the restore rule, the icon cache, the saved base node and the
        /// column state call in Restore.
        /// </summary>
        public const string FORM_TYPE = "LIMIT_ALERTS_FORM";

        /// <summary>
        /// Gives LayoutManager a delegate that builds a LimitAlertsForm from a saved description
        /// node of this FORM_TYPE.
        /// </summary>
        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, new RestoreLayout(
                                           delegate (XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID)
                                           {
                                               // Layouts whose CONNECTION does not resolve are not
                                               // restored and produce no window.
                                               IConnectionMaster connection = GuiEnvironment.FindConnectionMaster(XmlHelper.Property(description, "CONNECTION", ""));
                                               if (connection != null)
                                               {
                                                   // The new form runs its full constructor setup,
                                                   // timer included, before Restore applies the saved
                                                   // settings.
                                                   LimitAlertsForm limitAlertsForm = new LimitAlertsForm(connection);
                                                   limitAlertsForm.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                                                   limitAlertsForm.RestoredLayout = description;
                                               }
                                           }));
        }
        /// <summary>
        /// True only when OddsMaker is available and the trial count equals the subscribed
        /// constant; the same test opens the first branch of applyAccountStatus.
        /// </summary>
        private static bool LimitAlertsEnabled()
        {
            return (LayoutManager.OddsMakerAvailable && LayoutManager.OddsMakerTrials == GuiEnvironment.SUBSCRIBED_ODDSMAKER_TRIALS);
        }

        /// <summary>
        /// If we are going to open a new LimitAlertsForm, this function should
        /// check if there is another open LimitAlertsForm already.
        /// 
        /// If there is, this function should close the other one.
        /// </summary>
        private static void CheckForOtherLimitAlertsFormInstance()
        {
            // The open forms are copied into a list first, so closing one does not change the
            // collection being walked; disposed forms are left out.
            List<Form> forms = Application.OpenForms.Cast<Form>().Where(x => x.IsDisposed == false).ToList();
            foreach (Form form in forms)
            {
                if (form is LimitAlertsForm)
                {
                    form.Close();
                    // Stops after the first match, so at most one LimitAlertsForm is closed per
                    // call.
                    break;
                }
            }
        }

        public Actions Actions
        {
            get
            {
                return _actions;
            }
        }

        /// <summary>
        /// Writes the form into a new child of parent in a fixed order; Restore reads the same
        /// property names back.
        /// </summary>
        public void SaveLayout(XmlNode parent)
        {
            if (PreSaveLayoutCode != null)
                PreSaveLayoutCode(this);

            // The order here matches the order Restore reads back in: base properties, columns,
            // actions and pins, then filters, charts and sort.
            XmlNode description = LayoutManager.SaveBase(parent, this, FORM_TYPE);
            // Created empty here and filled with one VISIBILITY entry per grid column near the end
            // of the method.
            XmlNode colHeadersNode = XmlHelper.NewNode(description, "COL_HEADERS");

            if (SaveLayoutCode != null)
                SaveLayoutCode(this, description);

            _actions.Save(description);

            // Column order and widths are read from the live grid just before saving, so the saved
            // state matches what is on screen.
            _columnListState.LoadFrom(_limitAlertsGrid.getDataGridView());
            _columnListState.SaveTo(XmlHelper.NewNode(description, "COLUMNS"));

            XmlHelper.SetProperty(description, "PINNED", Pinned);

            XmlHelper.SetProperty(description, "SHOW_FILTER", this.tableLayoutPanelFilter.Visible);

            // One STATUS_FILTER child per chosen status, named by its enum value; an empty set
            // leaves STATUS_FILTERS with no children, which Restore skips.
            XmlNode statusFilters = XmlHelper.NewNode(description, "STATUS_FILTERS");
            foreach (LimitAlertStatus status in _selectedStatuses)
            {
                XmlNode node = XmlHelper.NewNode(statusFilters, "STATUS_FILTER");
                XmlHelper.SetProperty(node, "STATUS", status.ToString());
            }

            // Chart visibility is saved from the controls, so a chart hidden for any reason is
            // saved as off.
            XmlHelper.SetProperty(description, "SHOW_INTRADAY_CHART", chartPandLIntraday.Visible);
            XmlHelper.SetProperty(description, "SHOW_DAILY_CHART", chartPandLDaily.Visible);

            XmlHelper.SetProperty(description, "LOCALSORTENABLED", _limitAlertsGrid.LocalSortEnabled);

            // No LOCALSORTCODE is written when nothing is sorted; Restore then reads "" and keeps
            // the grid's current order.
            if (null != _limitAlertsGrid.SortByColumn)
            {
                XmlHelper.SetProperty(description, "LOCALSORTCODE", _limitAlertsGrid.SortByColumn.InternalCode);
            }

            XmlHelper.SetProperty(description, "LOCALSORTTYPE", _limitAlertsGrid.LocalSortType);

            // Track which columns are visible/show so they saved/restore properly
            foreach (DataGridViewColumn col in _limitAlertsGrid.getDataGridView().Columns)
            {
                // <VISIBILITY HEADER_NAME="Last" IS_VISIBLE="True"/> 
                XmlElement visibilityNode = XmlHelper.NewNode(colHeadersNode, "VISIBILITY");
                // Visibility is keyed by header text, so Restore can only match a column whose
                // header text is unchanged.
                XmlHelper.SetProperty(visibilityNode, "HEADER_NAME", col.HeaderText);
                XmlHelper.SetProperty(visibilityNode, "IS_VISIBLE", col.Visible);
            }

            // Stored by enum name; Restore parses the name back with Enum.TryParse.
            XmlHelper.SetProperty(description, "SYMBOL_PLUS_LAYOUT", _limitAlertsGrid.SymbolPlusLayout.ToString());
            // A global value saved with this layout; Restore puts it back into GuiEnvironment
            // after the sort is applied.
            XmlHelper.SetProperty(description, "LAST_MONEY_MACHINE_STRATEGY", GuiEnvironment.LastPriceAlertMoneyMachineStrategy);
        }

        /// <summary>
        /// Applies a saved description to a form that is already built; the optional dock
        /// parameters are passed on to LayoutManager.RestoreBase.
        /// </summary>
        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            //stop timer before restoring layout so as not to refresh grid
            _refreshTimer.Stop();

            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, dockPanelMode: dockPanelMode, mainDockPanelName: mainDockPanelName, mainDockPanelTitle: mainDockPanelTitle, dockPanelID: dockPanelID);
            // Kept for LimitAlertsForm_TextChanged, which copies the title to the parent only in
            // dock panel mode.
            _dockPanelMode = dockPanelMode;
            // Loads the saved order and widths; the count check below compares the number of saved
            // columns with the grid's.
            _columnListState.LoadFrom(XmlHelper.Node(description, "COLUMNS"));

            string platform = XmlHelper.Property(description, "PLATFORM", "");
            // Saved visibility is applied only when the layout lists no more columns than the grid
            // has.
            if (_columnListState._columnOrder.Count <= _limitAlertsGrid.getDataGridView().Columns.Count)
            {
                XmlElement colHeadersNode = XmlHelper.Node(description, "COL_HEADERS");

                // Maps saved header text to its visibility, so each grid column can be looked up
                // by its own header.
                Dictionary<string, bool> colHeaders = new Dictionary<string, bool>();

                foreach (XmlNode node in XmlHelper.Enum(colHeadersNode))
                {
                    bool isVisible;
                    // A failed parse leaves isVisible false, so an unreadable IS_VISIBLE hides its
                    // column.
                    bool.TryParse(XmlHelper.Property(node, "IS_VISIBLE", ""), out isVisible);
                    // Add throws if two saved columns share the same header text.
                    colHeaders.Add(XmlHelper.Property(node, "HEADER_NAME", ""), isVisible);
                }

                foreach (DataGridViewColumn colHeader in _limitAlertsGrid.getDataGridView().Columns)
                {
                    string colHeaderName = colHeader.HeaderText;
                    if (colHeaders.ContainsKey(colHeaderName))
                    {
                        // Columns found in the layout take their saved visibility; the others keep
                        // their current visibility unless the platform check below hides them.
                        colHeader.Visible = colHeaders[colHeaderName];
                    }
                    else
                    {
                        //if a column wasn't restored from the layout, it's an added column we need to hide until the table refreshes.
                        if (platform == "GWT")
                        {
                            colHeader.Visible = false;
                        }
                    }
                }
            }

            // Applies the restored order and widths, after the visibility pass above.
            _columnListState.SaveTo(_limitAlertsGrid.getDataGridView(), FORM_TYPE);

            _actions.Load(description);
            // Pinned is stored in the grid, not in this form.
            Pinned = XmlHelper.Property(description, "PINNED", false);

            _showDailyProfitChart = XmlHelper.Property(description, "SHOW_DAILY_CHART", false);
            _showIntradayProfitChart = XmlHelper.Property(description, "SHOW_INTRADAY_CHART", false);
            // Shows or collapses the chart panel and column to match the two saved flags before
            // the filter and sort are applied.
            ShowHideProfit();

            // SHOW_FILTER defaults to false, so layouts without it open with the filter row
            // hidden.
            bool showFilter = XmlHelper.Property(description, "SHOW_FILTER", false);
            tableLayoutPanelFilter.Visible = showFilter;
            _limitAlertsGrid.ShowFilter = showFilter;

            if (XmlHelper.Node(description, "STATUS_FILTERS") != null)
            {
                if (XmlHelper.Node(description, "STATUS_FILTERS").HasChildNodes)
                {
                    foreach (object o in XmlHelper.Node(description, "STATUS_FILTERS").ChildNodes)
                    {
                        LimitAlertStatus newStatus = XmlHelper.PropertyEnum((XmlNode)o, "STATUS", LimitAlertStatus.TRIGGERED);
                        // Duplicate STATUS_FILTER entries are ignored. A missing or unparsable
                        // STATUS falls back to TRIGGERED.
                        if (!_selectedStatuses.Contains(newStatus))
                        {
                            _selectedStatuses.Add(newStatus);

                            //set check box for restored values
                            int index = _statusFilterCheckedListBox.Items.IndexOf(newStatus);
                            // A saved status not found in the list is still added to the set; only
                            // no box is checked for it.
                            if (index != -1)
                            {
                                _statusFilterCheckedListBox.SetItemChecked(index, true);
                            }
                        }
                    }

                    // The grid gets a new list copied from the set, then the combo box text and
                    // the title are refreshed to match.
                    _limitAlertsGrid.SelectedStatuses = (_selectedStatuses.ToList());
                    UpdateStatusFilterText();
                    UpdateWindowTitle();
                }
            }

            // Property is called with a "" default, so this test always passes. The value is read
            // as SaveLayout writes it ("1" or "0"); a missing or unreadable one reads as false.
            if (XmlHelper.Property(description, "LOCALSORTENABLED", "") != null)
            {
                bool localSortEnabled = XmlHelper.Property(description, "LOCALSORTENABLED", false);
                _limitAlertsGrid.LocalSortEnabled = localSortEnabled;
            }
            if (XmlHelper.Property(description, "LOCALSORTTYPE", "") != null)
            {
                // Enum.Parse throws on stored text that is not a SortType name.
                SortType localSortType = (SortType)Enum.Parse(typeof(SortType), XmlHelper.Property(description, "LOCALSORTTYPE", "Descending"));
                _limitAlertsGrid.LocalSortType = localSortType;
            }

            bool ImportedSortByColumn = false;
            // An empty sort code means no sort column was saved, so the grid's current order is
            // kept.
            if (XmlHelper.Property(description, "LOCALSORTCODE", "") != null && XmlHelper.Property(description, "LOCALSORTCODE", "") != string.Empty)
            {
                _limitAlertsGrid.ImportSortBy = XmlHelper.Property(description, "LOCALSORTCODE", "");
                ImportedSortByColumn = true;
            }
            if (ImportedSortByColumn)
            {
                // Finds the column whose InternalCode matches the saved sort code; the first match
                // wins, and with no match SortByColumn is left as it was and no sort is run.
                List<ColumnInfo> columnList = _limitAlertsGrid.getColumnInfoList();
                ColumnInfo columnInfo = null;
                foreach (ColumnInfo col in columnList)
                {
                    if (col.InternalCode == _limitAlertsGrid.ImportSortBy)
                    {
                        columnInfo = col;
                        _limitAlertsGrid.SortByColumn = col;
                        break;
                    }
                }
                if (columnInfo != null)
                {
                    DataGridView activeGrid = _limitAlertsGrid.getDataGridView();
                    // Assumes the grid is bound to a BindingList of RowData; the cast throws if it
                    // is bound to anything else.
                    BindingList<RowData> bindingList = (BindingList<RowData>)activeGrid.DataSource;
                    // Sorts the bound list by that column using the restored sort type, then
                    // updates the headers for the chosen column.
                    RowDataHelper.DoSorting(activeGrid, bindingList, columnInfo, _limitAlertsGrid.LocalSortType, "", true);
                    RowDataHelper.FixCellHeaders(activeGrid, columnList, columnInfo);
                }
            }

            // Needed since MapData (invoked through SetRowData on the data grid) resets it.
            GuiEnvironment.LastPriceAlertMoneyMachineStrategy = XmlHelper.Property(description, "LAST_MONEY_MACHINE_STRATEGY", "");

            DataCell.SymbolPlusLayoutType symbolStringType;
             // The parse result is ignored. An unknown stored name leaves symbolStringType at the
             // enum's default value.
             Enum.TryParse(XmlHelper.Property(description, "SYMBOL_PLUS_LAYOUT", DataCell.SymbolPlusLayoutType.Off.ToString()), out symbolStringType);
            _limitAlertsGrid.SymbolPlusLayout = symbolStringType;

            // Finds the first column whose format is "symbolplus"; the cast assumes every grid
            // column is a Column.
            Column symbolPlusColumn = _limitAlertsGrid.getDataGridView().Columns.Cast<Column>().FirstOrDefault((Column gridColumn) => gridColumn.ColumnInfo.Format == "symbolplus");
            // -1 tells UpdateSymbolPlus there is no saved width to use.
            int symbolColumnWidth = -1;

            if (symbolPlusColumn != null)
            {
                symbolColumnWidth = _columnListState.GetColumnStateWidth(symbolPlusColumn.ColumnInfo.InternalCode);
            }

            // UpdateSymbolPlus gets the saved width, or -1 when there is no symbol-plus column,
            // and the grid is then rebound so the restored settings take effect.
            _limitAlertsGrid.UpdateSymbolPlus(true, symbolColumnWidth);
            _limitAlertsGrid.DoDataBinding();

            //restart refresh timer
            _refreshTimer.Start();
        }

        #region IFont Members

        /// <summary>
        /// Reapplies the global font to the form, grid cells, context menu, popup list and total
        /// label, then resizes the rows and the filter row for the new font.
        /// </summary>
        public void selectTheFont()
        {
            Font = GuiEnvironment.FontSettings;
            _limitAlertsGrid.getDataGridView().DefaultCellStyle.Font = Font;
            _limitAlertsGrid.setContextMenuFont(Font);
            // Row height depends on both the font and the SymbolPlusLayout.
            DataGridViewHelper.SetRowHeight(_limitAlertsGrid.getDataGridView(), _limitAlertsGrid.SymbolPlusLayout);

            // A row height of 0 means the filter row is collapsed, so a font change must not
            // reopen it.
            if (tableLayoutPanelMain.RowStyles[0].Height != 0)
                tableLayoutPanelMain.RowStyles[0].Height = Font.GetHeight() + FLOW_LAYOUT_HEIGHT_OFFSET;

            _statusFilterCheckedListBox.Font = this.Font;
            labelTotalProfitValue.Font = this.Font;

            //refresh columns if any are symbolplus
            _limitAlertsGrid.UpdateSymbolPlus(false, -1);
        }

        /// <summary>
        /// pnlMarketing and tableLayoutPanelMain both fill the form, so z-order alone decides which
        /// one is seen; inDemoMode is static, so one value covers every LimitAlertsForm.
        /// </summary>
        public void OnDemoModeChanged()
        {
            if (inDemoMode)
            {
                pnlMarketing.BringToFront();
            }
            else
            {
                pnlMarketing.SendToBack();
            }
        }

        #endregion


        /// <summary>
        /// Stored in the grid; SaveLayout writes it as PINNED and Restore sets it back.
        /// </summary>
        public bool Pinned
    {
            get
            {
                return _limitAlertsGrid.Pinned;
            }

            set
            {
                _limitAlertsGrid.Pinned = value;
            }
        }

        WindowIconCache ISaveLayout.WindowIconCache
        {
            get
            {
                return WindowIconCache;
            }
        }

        /// <summary>
        /// Static and public, so every LimitAlertsForm reads the same flag through
        /// OnDemoModeChanged.
        /// </summary>
        public static bool inDemoMode = false;

        #endregion

        #region Custom Filters

        /// <summary>
        /// Builds a new ToolStripDropDown on every click and hosts the one shared checked list box
        /// in it, sized to the widest status name and to the item count.
        /// </summary>
        private void comboBoxTypeFilter_Click(object sender, EventArgs e)
        {
            // Unsubscribing first keeps repeated clicks from stacking handlers, which would run
            // the filter several times per check.
            _statusFilterCheckedListBox.ItemCheck -= new ItemCheckEventHandler(_statusFilterCheckedListBox_ItemCheck);
            _statusFilterCheckedListBox.ItemCheck += new ItemCheckEventHandler(_statusFilterCheckedListBox_ItemCheck);
            _statusFilterCheckedListBox.BorderStyle = BorderStyle.None;
            _statusFilterCheckedListBox.CheckOnClick = true;
            _statusFilterDropDownPanel.AutoScroll = true;
            _statusFilterCheckedListBox.Visible = true;
            // Placed just under the combo box; the drop-down shown below positions it again
            // relative to the combo box.
            _statusFilterCheckedListBox.Location = new Point(comboBoxStatusFilter.Left, comboBoxStatusFilter.Bottom);

            //size to fit
            int maxWidth = 0;
            foreach (LimitAlertStatus status in Enum.GetValues(typeof(LimitAlertStatus)))
            {
                Size s = TextRenderer.MeasureText(status.ToString(), _statusFilterCheckedListBox.Font);
                if (s.Width > maxWidth)
                {
                    // The width is the widest status name plus 40 pixels for the check box and
                    // margins. The +40 is applied inside the comparison, so a later name only wins
                    // if it is wider than the previous width including its padding.
                    maxWidth = s.Width + 40; //padding for symbols
                }
            }
            _statusFilterCheckedListBox.Width = maxWidth;
            // The height fits every item with no scrolling, assuming all items are as tall as the
            // first.
            _statusFilterCheckedListBox.ClientSize = new System.Drawing.Size(_statusFilterCheckedListBox.ClientSize.Width, _statusFilterCheckedListBox.GetItemRectangle(0).Height * _statusFilterCheckedListBox.Items.Count);

            // Six pixels taller than the list, to leave room for the hosted control's top margin
            // of 3 and the host's bottom margin of 3.
            ToolStripDropDown host = new ToolStripDropDown
            {
                AutoSize = false,
                Margin = new Padding(0, 0, 0, 3),
                Padding = Padding.Empty,
                Size = new System.Drawing.Size(_statusFilterCheckedListBox.Width, _statusFilterCheckedListBox.Height + 6),
            };

            ToolStripControlHost checkedListControl = new ToolStripControlHost(_statusFilterCheckedListBox);
            checkedListControl.Margin = new Padding(5, 3, 0, 0);
            checkedListControl.Padding = Padding.Empty;
            checkedListControl.AutoSize = false;
            // AutoSize is off on both the host and the control, so these explicit sizes are what
            // is shown.
            checkedListControl.Size = new System.Drawing.Size(_statusFilterCheckedListBox.Width, _statusFilterCheckedListBox.Height);
            host.Items.Add(checkedListControl);
            // Opened directly under the combo box, at its left edge.
            host.Show(comboBoxStatusFilter, 0, comboBoxStatusFilter.Height);
            host.Focus();
            _statusFilterDropDownPanel.Size = checkedListControl.Size;
        }

        /// <summary>
        /// Sets selected statuses for trade filtering
        /// </summary>
        void _statusFilterCheckedListBox_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            // The set is rebuilt from scratch on every check change. ItemCheck fires before
            // CheckedItems reflects the click, so the clicked item's new state is applied
            // explicitly after the checked items are copied in.
            _selectedStatuses.Clear();
            try
            {
                // The item at e.Index is the status being changed; its new state comes from
                // e.NewValue.
                LimitAlertStatus status = (LimitAlertStatus)this._statusFilterCheckedListBox.Items[e.Index];
                if (e.NewValue == CheckState.Checked)
                {
                    _selectedStatuses.Add(status);
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }

            // CheckedItems still holds the old state here, so an item being unchecked is added
            // back and then removed again by the block below.
            foreach (LimitAlertStatus status in _statusFilterCheckedListBox.CheckedItems.OfType<LimitAlertStatus>())
            {
                if (!_selectedStatuses.Contains(status))
                {
                    _selectedStatuses.Add(status);
                }
            }

            try
            {
                LimitAlertStatus typeFilter = (LimitAlertStatus)_statusFilterCheckedListBox.Items[e.Index];
                bool alreadySelected = _selectedStatuses.Contains(typeFilter);
                if (e.NewValue == CheckState.Checked && !alreadySelected)
                {
                    //add new trade type
                    _selectedStatuses.Add(typeFilter);
                }
                else if (e.NewValue == CheckState.Unchecked && alreadySelected)
                {
                    //remove 
                    _selectedStatuses.Remove(typeFilter);
                }
            }
            catch { }

            // The grid's filter list is updated before rebinding, and the charts are rebuilt only
            // after the grid has its new filter, since the intraday total and the first trigger
            // ask the grid which alerts match.
            UpdateLimitGridFilter();
            _limitAlertsGrid.DoDataBinding();
            UpdatePandLCharts();
            UpdateStatusFilterText();
            // The combo box holds only the summary text item, so index 0 is reselected to keep
            // that text showing after the list closes.
            comboBoxStatusFilter.SelectedIndex = 0;
            UpdateWindowTitle();
        }

        /// <summary>
        /// Updates window title with limit alert status
        /// </summary>
        private void UpdateWindowTitle()
        {
            // Names follow the set's enumeration order, joined by ", ". Setting Text raises
            // TextChanged, which passes the new title to a docked parent.
            MiscHelper.InvokeIfRequired(this, () =>
            {
                // Selecting none and selecting every status both mean no filtering, so both read
                // "All".
                if (_selectedStatuses.Count == 0 || _selectedStatuses.Count == Enum.GetValues(typeof(LimitAlertStatus)).Length)
                {
                    this.Text = "Price Alerts - All";
                }
                else
                {
                    string delimiter = "";
                    string newTitle = "Price Alerts - ";
                    foreach (var l in _selectedStatuses)
                    {
                        newTitle += delimiter + l.ToString();
                        delimiter = ", ";
                    }
                    this.Text = newTitle;
                }
            });
        }

        /// <summary>
        /// Updates dropdown path for trade type filter
        /// </summary>
        private void UpdateStatusFilterText()
        {
            // Reselects item 0, then rewrites its text: no statuses gives "All Statuses", one
            // gives that status's name, and three give "3 Types".
            MiscHelper.InvokeIfRequired(this, () =>
       {
           comboBoxStatusFilter.SelectedIndex = 0;

           if (_selectedStatuses.Count == 0)
           {
               comboBoxStatusFilter.Items[0] = "All Statuses";
           }
           else if (_selectedStatuses.Count == 1)
           {
               comboBoxStatusFilter.Items[0] = _selectedStatuses.First().ToString();
           }
           else
           {
               comboBoxStatusFilter.Items[0] = _selectedStatuses.Count.ToString() + " Types";
           }
       });
        }

        /// <summary>
        /// Updates limitgrid filter
        /// </summary>
        private void UpdateLimitGridFilter()
        {
            // Changes the grid's existing list in place, whereas Restore assigns a new list.
            _limitAlertsGrid.SelectedStatuses.Clear();
            foreach (LimitAlertStatus status in _selectedStatuses)

            {
                _limitAlertsGrid.SelectedStatuses.Add(status);
            }
        }

        #endregion

        #region Limit Alert Status Filter

        /// <summary>
        /// Item 0 of the combo box is the summary entry made in the designer. Every
        /// LimitAlertStatus is added unchecked, in the order Enum.GetValues returns, which sorts by
        /// underlying value.
        /// </summary>
        private void SetupLimitAlertStatusFilter()
        {
            comboBoxStatusFilter.SelectedIndex = 0;
            // A drop-down height of 1 keeps the combo box's own list from appearing; the checked
            // list popup shown on click is used instead.
            comboBoxStatusFilter.DropDownHeight = 1;
            _statusFilterCheckedListBox.Items.Clear();
            foreach (LimitAlertStatus status in Enum.GetValues(typeof(LimitAlertStatus)))
            {
                _statusFilterCheckedListBox.Items.Add(status, false);
            }
        }

        #endregion

        #region  Filter panel

        /// <summary>
        /// Only the panel's visibility changes here; the grid's ShowFilter is set from the layout
        /// in Restore, and SaveLayout saves the panel's Visible as SHOW_FILTER.
        /// </summary>
        public void ShowHideFilterPanel(bool show)
        {
            tableLayoutPanelFilter.Visible = show;
        }

        #endregion

        #region Duplicate

        /// <summary>
        /// Looks up the connection registered under an empty name; when none is found, nothing is
        /// recorded or duplicated.
        /// </summary>
        internal void Duplicate()
        {
            IConnectionMaster cm = GuiEnvironment.FindConnectionMaster("");
            if (cm != null)
            {
                GuiEnvironment.RecordUseCase("LimitAlerts.RightClick.Duplicate", cm.SendManager);
                LayoutManager.Instance().Duplicate(this, false, "", "", "");
            }
        }

        #endregion

        #region SaveToCloud

        /// <summary>
        /// Same lookup as Duplicate; the upload goes through that connection's SendManager.
        /// </summary>
        internal void SaveToCloud()
        {
            IConnectionMaster cm = GuiEnvironment.FindConnectionMaster("");
            if (cm != null)
            {
                GuiEnvironment.RecordUseCase("LimitAlerts.RightClick.SaveToCloud", cm.SendManager);
                TIProGUI.SaveToCloud.DoIt(cm.SendManager, this, false);
            }
        }

        #endregion
        public void chooseRowSelect()
        {
            _limitAlertsGrid.chooseRowSelect();
        }

        public void onAccountStatusChanged()
        {
            applyAccountStatus();
        }
        /// <summary>
        /// There are three outcomes. With no active account, the table stays visible with "No
        /// Connection" and the link hidden. With an OddsMaker subscription or a non-demo login, the
        /// table is shown, MaxLimitAlerts is set to 500 and listening is attached again. With a
        /// demo login and no subscription, the table is hidden and the marketing panel behind it
        /// shows.
        /// </summary>
        private void applyAccountStatus()
        {
            // Don't show anything if we don't have an active account.
            if (_connectionMaster.LoginManager.AccountStatus != AccountStatus.ACTIVE)
            {
                // lblMessage sits on the marketing panel, which is behind the table unless
                // OnDemoModeChanged brings it to the front.
                tableLayoutPanelMain.Visible = true;
                lblMessage.Text = "No Connection";
                linkLabel.Visible = false;
                return;
            }

            if (LayoutManager.OddsMakerAvailable && LayoutManager.OddsMakerTrials == GuiEnvironment.SUBSCRIBED_ODDSMAKER_TRIALS)
            {
                tableLayoutPanelMain.Visible = true;
                GuiEnvironment.MaxLimitAlerts = 500;
                AttachLimitAlertsManagerListening();
            }
            else if (!_connectionMaster.LoginManager.IsDemo)
            {
                tableLayoutPanelMain.Visible = true;
                GuiEnvironment.MaxLimitAlerts = 500;
                AttachLimitAlertsManagerListening();
            }
            else
            {
                tableLayoutPanelMain.Visible = false;
            }
        }
        private void linkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // LinkData is rebuilt before opening the link so it includes the current user
            // marketing data. The value passed to Process.Start is read from the clicked link.
            _link.LinkData = GuiEnvironment.MarketingLink + GuiEnvironment.UserMarketingData + "product=lim";
            Process.Start(e.Link.LinkData as string);
        }

        /// <summary>
        /// Read from the grid; MergeAlerts checks it so that a second merge is not started while
        /// one is still running.
        /// </summary>
        public bool MergingAlerts
        {
            get
            {
                return _limitAlertsGrid.MergingAlerts;
            }
        }

        internal void MergeAlerts()
        {
            // Skipped while alerts are still loading or a merge is already running.
            // StatusProcessed triggers this again, so a skipped merge is not lost.
            if (!GuiEnvironment.LoadingLimitAlerts && !MergingAlerts)
            {
                try
                {
                    GuiEnvironment.LogMessage($"[LimitAlertsForm MergeAlerts] Going to MergeAlerts since LoadingLimitAlerts is false");
                    _limitAlertsGrid.MergeAlerts();
                    GuiEnvironment.LogMessage($"[LimitAlertsForm MergeAlerts] Done with MergeAlerts");
                }
                catch (Exception ex)
                {
                    string stackTrace = ex.StackTrace;
                }
            }
        }

        #region P&L Charts
        /// <summary>
        /// Computes chart data on the calling thread and hands drawing to InvokeIfRequired. It does
        /// nothing when both charts are off, and when no filtered alert has triggered it clears
        /// both charts.
        /// </summary>
        internal void UpdatePandLCharts()
        {
            //make sure at least one chart is visible before refreshing
            if (_showDailyProfitChart || _showIntradayProfitChart)
            {
                //get first triggered
                DateTime? firstTriggered = GetFirstTriggered();

                // With a trigger found, both walks end at ServerFormats.Now, so no bar or minute
                // after the current server time is computed.
                if (firstTriggered != null)
                {
                    //datalag
                    DateTime currentTime = ServerFormats.Now;

                    //daily profit
                    if (_showDailyProfitChart)
                    {
                        //get trading days since first trade
                        DateTime runningTime = firstTriggered.Value;
                        // Holds one value per weekday from the earliest filtered trigger to now,
                        // each being the sum from GetTotalDailyProfit for that day.
                        List<double> dailyProfits = new List<double>();
                        // Steps one weekday at a time from the first trigger to now, giving one
                        // bar per weekday. Weekend days are never sampled.
                        while (runningTime >= firstTriggered && runningTime <= currentTime)
                        {
                            double profit = GetTotalDailyProfit(runningTime);
                            dailyProfits.Add(profit);
                            //advance week
                            runningTime = GuiEnvironment.AddWeekDays(runningTime, 1);
                        }

                        MiscHelper.InvokeIfRequired(this, () =>
                        {
                            ClearChart(chartPandLDaily);
                            int i = 0;
                            foreach (double d in dailyProfits)
                            {
                                // The X values are bar positions 0, 1, 2 and so on, not dates.
                                DataPoint dataPoint = new DataPoint(i, d);
                                if (d < 0)
                                {
                                    dataPoint.Color = Color.Red;
                                }
                                else
                                {
                                    // Zero values land here and are drawn green; only negative
                                    // values are red.
                                    dataPoint.Color = Color.Green;
                                }

                                chartPandLDaily.Series[0].Points.Add(dataPoint);
                                i++;
                            }

                            if (dailyProfits.Count > 0)
                            {
                                double min = dailyProfits.Min();
                                double max = dailyProfits.Max();
                                // The Y axis is padded by 5% of the range on each side; for values
                                // from -20 to 80 the range is 100, so the axis runs from -25 to
                                // 85.
                                double range = max - min;

                                //scale Y-axis if > 0
                                if (range > 0)
                                {
                                    chartPandLDaily.ChartAreas[0].AxisY.Minimum = min - (range * 0.05);
                                    chartPandLDaily.ChartAreas[0].AxisY.Maximum = max + (range * 0.05);
                                }
                                else
                                {
                                    // When every value is the same the range is 0, and the axis is
                                    // fixed at -1 to 1.
                                    chartPandLDaily.ChartAreas[0].AxisY.Minimum = -1;
                                    chartPandLDaily.ChartAreas[0].AxisY.Maximum = 1;
                                }

                                SetChartType(chartPandLDaily);
                            }
                        });
                    }

                    //intraday 
                    if (_showIntradayProfitChart)
                    {
                        //get minutes of current trading day since first trigger
                        DateTime runningTime = firstTriggered.Value;
                        // Today's market open in local time; here it only moves the starting
                        // minute.
                        DateTime marketOpen = GuiEnvironment.GetMarketOpenLocalTime(null);
                        // Alerts triggered before the open are charted from the open, which
                        // matches the clamp applied per alert in GetTotalProfit.
                        if (runningTime < marketOpen)
                        {
                            runningTime = marketOpen;
                        }

                        // Minutes without data are skipped, so point positions count points added,
                        // not minutes walked.
                        List<double> profits = new List<double>();
                        double baseline = 0;
                        int counter = 0;

                        // Walks one minute at a time from the clamped start to the current time;
                        // the lower bound keeps holding after the clamp because the start only
                        // moves later.
                        while (runningTime >= firstTriggered && runningTime <= currentTime)
                        {
                            double? profit = GetTotalProfit(runningTime);
                            if (profit != null)
                            {
                                // counter counts minutes walked, not points added, so the baseline
                                // is set only if the very first minute has data. If that minute
                                // has no data, the baseline stays 0 and later points are plotted
                                // unshifted.
                                if (counter == 0)
                                {
                                    //profits start at 0
                                    baseline = profit.Value;
                                }
                                // Every intraday point is shifted by the first minute that has
                                // data, so the line starts at 0. For example, raw sums of 12.5,
                                // 14.0 and 11.0 are plotted as 0, 1.5 and -1.5.
                                double newProfit = profit.Value - baseline;
                                profits.Add(newProfit);
                            }
                            //advance min
                            runningTime = runningTime.AddMinutes(1);
                            counter++;
                        }

                        MiscHelper.InvokeIfRequired(this, () =>
                        {
                            ClearChart(chartPandLIntraday);
                            int i = 0;
                            foreach (double d in profits)
                            {
                                DataPoint dataPoint = new DataPoint(i, d);
                                if (d < 0)
                                {
                                    dataPoint.Color = Color.Red;
                                }
                                else
                                {
                                    dataPoint.Color = Color.Green;
                                }

                                chartPandLIntraday.Series[0].Points.Add(dataPoint);
                                i++;
                            }

                            if (profits.Count > 0)
                            {
                                double min = profits.Min();
                                double max = profits.Max();
                                double range = max - min;
                                //scale Y-axis if > 0
                                if (range > 0)
                                {
                                    chartPandLIntraday.ChartAreas[0].AxisY.Minimum = min - (range * 0.05);
                                    chartPandLIntraday.ChartAreas[0].AxisY.Maximum = max + (range * 0.05);
                                }
                                else
                                {
                                    chartPandLIntraday.ChartAreas[0].AxisY.Minimum = -1;
                                    chartPandLIntraday.ChartAreas[0].AxisY.Maximum = 1;
                                }
                                SetChartType(chartPandLIntraday);
                            }
                        });
                    }
                }
                else
                {
                    // Both calls marshal themselves, and both charts are cleared even when only
                    // one is shown.
                    ClearChart(chartPandLDaily);
                    ClearChart(chartPandLIntraday);
                }
            }
        }

        /// <summary>
        /// Chooses column bars when there is room for them and an area chart otherwise, based on
        /// the chart's current plot width in pixels.
        /// </summary>
        private void SetChartType(Chart chart)
        {
            MiscHelper.InvokeIfRequired(this, () =>
         {
             // This tests the daily chart's series even when the intraday chart is the one being
             // sized.
             if (chartPandLDaily.Series.Count > 0)
             {
                 if (chart.Series[0].Points.Count > 0)
                 {
                     int numberBars = chart.Series[0].Points.Count;
                     // Forces the axes to be computed now, so the pixel positions read next match
                     // the current point count rather than the last layout.
                     chart.ChartAreas[0].RecalculateAxesScale();
                     double xMin = chart.ChartAreas[0].AxisX.ValueToPixelPosition(chart.ChartAreas[0].AxisX.Minimum);
                     double xMax = chart.ChartAreas[0].AxisX.ValueToPixelPosition(chart.ChartAreas[0].AxisX.Maximum);
                     // With 181 pixels of plot width and 60 points, each bar gets about 3 pixels,
                     // which is under MIN_PIXELS_PER_BAR, so the series switches to an area chart.
                     double pixelsPerBar = (xMax - xMin) / numberBars;
                     if (pixelsPerBar < MIN_PIXELS_PER_BAR)
                     {
                         chart.Series[0].ChartType = SeriesChartType.Area;
                     }
                     else
                     {
                         chart.Series[0].ChartType = SeriesChartType.Column;
                     }
                 }
             }
         });
        }

        /// <summary>
        /// Removes every point from the chart's first series on the window's thread.
        /// </summary>
        private void ClearChart(Chart chart)
        {
            MiscHelper.InvokeIfRequired(this, () =>
           {
               chart.Series[0].Points.Clear();
           });
        }

        /// <summary>
        /// Unlike the intraday total, this one does not apply the grid's status filter, and it
        /// returns 0 instead of null when no alert has data for the day.
        /// </summary>
        private double GetTotalDailyProfit(DateTime tradingDay)
        {
            List<double> dailyProfits = new List<double>();

            // Iterates a copy of the shared alert list; alerts without a trigger time or daily
            // data add nothing.
            foreach (LimitAlert limitAlert in GuiEnvironment.LimitAlerts.ToList<LimitAlert>())
            {
                if (limitAlert != null && limitAlert.Triggered.HasValue && limitAlert.DailyPerformance != null)
                {
                    // The weekday count from trigger to the given day indexes into
                    // DailyPerformance. Day 0 is the trigger day, and days before the trigger are
                    // skipped.
                    int days = GuiEnvironment.GetWeekDays(limitAlert.Triggered.Value, tradingDay);

                    if (days >= 0)
                    {
                        // Day index d needs at least d + 1 values, so an alert triggered two
                        // weekdays before tradingDay needs three.
                        if (limitAlert.DailyPerformance != null && limitAlert.DailyPerformance.Values.Count >= (days + 1))
                        {
                            double dailyProfit = limitAlert.DailyPerformance.Values[days];

                            dailyProfits.Add(dailyProfit);
                        }
                    }
                }
            }

            //sum all values
            double val = 0;
            // The result is 0 both when no alert has data and when the data sums to 0.
            if (dailyProfits.Count > 0)
            {
                val = dailyProfits.Sum();
            }
            return val;
        }

        /// <summary>
        /// Sums each filtered alert's intraday value for the given minute.
        /// </summary>
        private double? GetTotalProfit(DateTime tradingMinute)
        {
            List<double> profits = new List<double>();

            // Only alerts that pass the grid's filter are counted, so the intraday line follows
            // the status filter.
            foreach (LimitAlert limitAlert in GuiEnvironment.LimitAlerts.ToList<LimitAlert>())
            {
                //if limit alert matches filter
                if (_limitAlertsGrid != null && _limitAlertsGrid.LimitAlertMatchesFilter(limitAlert))
                {
                    if (limitAlert != null && limitAlert.Triggered != null && limitAlert.IntradayPerformance != null)
                    {
                        DateTime triggered = limitAlert.Triggered.Value;

                        //if triggered before market, set as market open
                        DateTime marketOpen = GuiEnvironment.GetMarketOpenLocalTime(null);
                        // An alert triggered before today's open counts its minutes from the open,
                        // so at the open it reads index 0.
                        if (triggered < marketOpen)
                        {
                            triggered = marketOpen;
                        }

                        // The minute offset counts from each alert's own trigger time, clamped to
                        // the open, and indexes into that alert's IntradayPerformance list. An
                        // alert contributes nothing before it triggers or after its list runs out.
                        TimeSpan diff = tradingMinute - triggered;
                        // The cast truncates, so 2.9 minutes after the trigger still reads index
                        // 2.
                        int minutes = (int)diff.TotalMinutes;

                        if (minutes >= 0)
                        {
                            // Minute m needs at least m + 1 values; an alert triggered 2 minutes
                            // 30 seconds before tradingMinute reads index 2 and needs three
                            // values.
                            if (limitAlert.IntradayPerformance != null && limitAlert.IntradayPerformance.Values.Count >= (minutes + 1))
                            {
                                double profit = limitAlert.IntradayPerformance.Values[minutes];

                                profits.Add(profit);
                            }
                        }
                    }
                }
            }

            // Returns null when no alert has data for this minute, so the caller can skip the
            // point. A real total of 0 is still returned as 0.
            double? val = null;
            if (profits.Count > 0)
            {
                val = profits.Sum();
            }
            return val;
        }

        /// <summary>
        /// Returns the earliest trigger time among alerts that pass the grid's filter, or null when
        /// none has triggered; that time is where both chart walks start.
        /// </summary>
        private DateTime? GetFirstTriggered()
        {
            DateTime? earliestTriggered = null;
            //find earliest triggered
            foreach (LimitAlert limitAlert in GuiEnvironment.LimitAlerts.ToList<LimitAlert>())
            {
                //if limit alert matches filter
                if (_limitAlertsGrid != null && _limitAlertsGrid.LimitAlertMatchesFilter(limitAlert))
                {
                    if (limitAlert != null && limitAlert.Triggered != null)
                    {
                        if (earliestTriggered == null || limitAlert.Triggered.Value < (DateTime)earliestTriggered)
                        {
                            earliestTriggered = limitAlert.Triggered.Value;
                        }
                    }
                }
            }
            return earliestTriggered;
        }
        #endregion

        /// <summary>
        /// Reapplies the demo mode z-order each time the window becomes visible.
        /// </summary>
        private void LimitAlertsForm_VisibleChanged_1(object sender, EventArgs e)
        {
            if (this.Visible)
            {
                OnDemoModeChanged();
            }
        }

        /// <summary>
        /// Consumes the global flag: the first visibility change after it is set places this window
        /// with SetWindowOpeningPosition and clears the flag.
        /// </summary>
        private void LimitAlertsForm_VisibleChanged_2(object sender, EventArgs e)
        {
            if (GuiEnvironment.CLICKED_MAIN_FORM_MENU)
            {
                GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                GuiEnvironment.SetWindowOpeningPosition(this, null);
            }
        }

        #region Interface Surfable
        /// <summary>
        /// total is checked after each row, so a total of 0 still returns the first row if it is
        /// RowData and nothing if it is not. With total 3 and row 2 unbound, rows 1, 3 and 4 are
        /// returned.
        /// </summary>
        public List<RowData> Surf(int total)
        {
            var grid = _limitAlertsGrid.getDataGridView();
            var list = new List<RowData>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.DataBoundItem is RowData rd)
                    list.Add(rd);
                // Stops at total rows. Rows that are not bound to RowData are skipped and are not
                // counted.
                if (list.Count >= total)
                    break;
            }
            return list;
        }

        /// <summary>
        /// Clears the grid's selection first, then selects every cell of each row bound to the same
        /// RowData object.
        /// </summary>
        public void SelectItem(RowData rowData)
        {
            var grid = _limitAlertsGrid.getDataGridView();
            grid.ClearSelection();
            foreach (DataGridViewRow row in grid.Rows)
            {
                // Matching is by reference, so a RowData copy from another window selects nothing.
                if (row.DataBoundItem is RowData rd && rowData == rd)
                {
                    foreach (var cell in row.Cells)
                    {
                        ((DataGridViewCell)cell).Selected = true;
                    }
                }
            }
            var symbol = CommonAlertFields.GetSymbol(rowData, "");
            var rowCount = grid.SelectedRows.Count;
        }

        public void PostSurfingLogic()
        {

        }

        #region Callbacks
        /// <summary>
        /// Each registered callback receives this form on every timer tick through NotifySurfers.
        /// </summary>
        private List<Action<Surfable>> _dataRefreshCallbacks = new List<Action<Surfable>>();
        public void AddDataRefreshedCallback(Action<Surfable> callback)
        {
            // The same delegate is registered only once, so re-registering does not cause double
            // notifications.
            if (!_dataRefreshCallbacks.Contains(callback))
            {
                _dataRefreshCallbacks.Add(callback);
            }
        }

        /// <summary>
        /// Runs on the window's thread from the timer tick, calling the callbacks in the order they
        /// were registered.
        /// </summary>
        private void NotifySurfers()
        {
            foreach (Action<Surfable> callback in _dataRefreshCallbacks)
            {
                callback(this);
            }
        }

        public void AddNewEventCallback(Action<Surfable, RowData> callback)
        {

        }
        #endregion

        /// <summary>
        /// Always reports Available.
        /// </summary>
        public SurfStatus SurfStatus()
        {
            return Surfer.SurfStatus.Available;
        }

        /// <summary>
        /// Returns the title built by UpdateWindowTitle, such as "Price Alerts - All".
        /// </summary>
        public string WindowTitle()
        {
            return this.Text;
        }

        public DataGridView GetDataGridView()
        {
            return _limitAlertsGrid.getDataGridView();
        }

        public Control GetOwner()
        {
            return this;
        }

        #endregion

        private void LimitAlertsForm_TextChanged(object sender, EventArgs e)
        {
            // When docked, the host form's caption is kept in step with this window's title.
            if (_dockPanelMode)
            {
                // The cast throws if the parent is a control that is not a Form.
                Form parent = (Form)this.Parent;
                if (parent != null)
                {
                    parent.Text = this.Text;
                }
            }
        }
        private void LimitAlertsForm_Shown(object sender, EventArgs e)
        {
            // Pushes the title to the dock host once the window is shown, since the title may have
            // been set before a parent existed.
            LimitAlertsForm_TextChanged(null, null);
        }

        /// <summary>
        /// Calls made through ISymbolLinkingChannel reach the grid; a call to SetLinkChannel on the
        /// class type reaches the public method below instead, which only sets the form icon.
        /// </summary>
        void ISymbolLinkingChannel.SetLinkChannel(string linkChannel)
        {
            _limitAlertsGrid.SetLinkChannel(linkChannel);
        }

        string ISymbolLinkingChannel.GetLinkChannel()
        {
            return _limitAlertsGrid.GetLinkChannel();
        }

        /// <summary>
        /// Sets the icon for the given channel; the channel stored in the grid is not changed here.
        /// </summary>
        public void SetLinkChannel(string linkChannel)
        {
            SymbolLinkingChannelsHelper.SetFormIcon(this, "P", linkChannel);
        }

        #region Windows Form Designer generated code

        private IContainer components;
        /// <summary>
        /// Turned on only through SetSnapToGrid; the designer starts it disabled with a snap
        /// distance of 20.
        /// </summary>
        private FormSnapper formSnapper1;
        private TableLayoutPanel tableLayoutPanelMain;
        private FlowLayoutPanel flowLayoutPanelFilter;
        /// <summary>
        /// Holds a single text item, which UpdateStatusFilterText rewrites; a click opens the
        /// checked list popup rather than a normal list.
        /// </summary>
        private ComboBox comboBoxStatusFilter;
        private Label labelStatus;
        private TableLayoutPanel tableLayoutPanelFilter;
        private FlowLayoutPanel flowLayoutPanel1;
        private TableLayoutPanel tableLayoutPanelProfitHeader;
        private Label labelTotalProfit;
        private Label labelTotalProfitValue;
        /// <summary>
        /// Fills the form behind tableLayoutPanelMain; OnDemoModeChanged or hiding the table brings
        /// it into view.
        /// </summary>
        private CustomPanel pnlMarketing;
        private LinkLabel linkLabel;
        private Label lblMessage;
        private TableLayoutPanel tableLayoutPanelPandLCharts;
        private Chart chartPandLDaily;
        private Chart chartPandLIntraday;
        private Label labelChartDaily;
        private Label labelChartIntraday;

        /// <summary>
        /// Disposes the components container, which holds formSnapper1, then lets the base class
        /// dispose the form and its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the main table with a filter row spanning both columns and the chart panel in
        /// column 0 of the second row; the constructor adds the grid to column 1. Each chart gets
        /// one area named "ChartArea1" and one series, which later code reaches at index 0. The
        /// handlers for Shown, TextChanged, the second VisibleChanged handler, the combo box Click
        /// and the link click are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ChartArea chartAreaDaily = new ChartArea();
            Series seriesDaily = new Series();
            ChartArea chartAreaIntraday = new ChartArea();
            Series seriesIntraday = new Series();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(LimitAlertsForm));
            tableLayoutPanelMain = new TableLayoutPanel();
            tableLayoutPanelPandLCharts = new TableLayoutPanel();
            labelChartDaily = new Label();
            chartPandLDaily = new Chart();
            chartPandLIntraday = new Chart();
            labelChartIntraday = new Label();
            tableLayoutPanelFilter = new TableLayoutPanel();
            flowLayoutPanelFilter = new FlowLayoutPanel();
            labelStatus = new Label();
            comboBoxStatusFilter = new ComboBox();
            flowLayoutPanel1 = new FlowLayoutPanel();
            tableLayoutPanelProfitHeader = new TableLayoutPanel();
            labelTotalProfit = new Label();
            labelTotalProfitValue = new Label();
            pnlMarketing = new CustomPanel();
            linkLabel = new LinkLabel();
            lblMessage = new Label();
            formSnapper1 = new FormSnapper(components);
            tableLayoutPanelMain.SuspendLayout();
            tableLayoutPanelPandLCharts.SuspendLayout();
            ((ISupportInitialize)chartPandLDaily).BeginInit();
            ((ISupportInitialize)chartPandLIntraday).BeginInit();
            tableLayoutPanelFilter.SuspendLayout();
            flowLayoutPanelFilter.SuspendLayout();
            flowLayoutPanel1.SuspendLayout();
            tableLayoutPanelProfitHeader.SuspendLayout();
            pnlMarketing.SuspendLayout();
            SuspendLayout();
            // 
            // tableLayoutPanelMain
            // 
            tableLayoutPanelMain.AutoSize = true;
            tableLayoutPanelMain.BackColor = SystemColors.Control;
            tableLayoutPanelMain.ColumnCount = 2;
            tableLayoutPanelMain.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanelMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanelMain.Controls.Add(tableLayoutPanelPandLCharts, 0, 1);
            tableLayoutPanelMain.Controls.Add(tableLayoutPanelFilter, 0, 0);
            tableLayoutPanelMain.Dock = DockStyle.Fill;
            tableLayoutPanelMain.Location = new Point(0, 0);
            tableLayoutPanelMain.Margin = new Padding(0);
            tableLayoutPanelMain.Name = "tableLayoutPanelMain";
            tableLayoutPanelMain.RowCount = 2;
            tableLayoutPanelMain.RowStyles.Add(new RowStyle());
            tableLayoutPanelMain.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanelMain.Size = new Size(745, 370);
            tableLayoutPanelMain.TabIndex = 0;
            // 
            // tableLayoutPanelPandLCharts
            // 
            tableLayoutPanelPandLCharts.AutoSize = true;
            tableLayoutPanelPandLCharts.BackColor = Color.FromArgb(1, 53, 79);
            tableLayoutPanelPandLCharts.ColumnCount = 1;
            tableLayoutPanelPandLCharts.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanelPandLCharts.Controls.Add(labelChartDaily, 0, 2);
            tableLayoutPanelPandLCharts.Controls.Add(chartPandLDaily, 0, 3);
            tableLayoutPanelPandLCharts.Controls.Add(chartPandLIntraday, 0, 1);
            tableLayoutPanelPandLCharts.Controls.Add(labelChartIntraday, 0, 0);
            tableLayoutPanelPandLCharts.Dock = DockStyle.Fill;
            tableLayoutPanelPandLCharts.Location = new Point(0, 30);
            tableLayoutPanelPandLCharts.Margin = new Padding(0);
            tableLayoutPanelPandLCharts.Name = "tableLayoutPanelPandLCharts";
            tableLayoutPanelPandLCharts.Padding = new Padding(4, 0, 4, 4);
            tableLayoutPanelPandLCharts.RowCount = 4;
            tableLayoutPanelPandLCharts.RowStyles.Add(new RowStyle());
            tableLayoutPanelPandLCharts.RowStyles.Add(new RowStyle());
            tableLayoutPanelPandLCharts.RowStyles.Add(new RowStyle());
            tableLayoutPanelPandLCharts.RowStyles.Add(new RowStyle());
            tableLayoutPanelPandLCharts.Size = new Size(189, 340);
            tableLayoutPanelPandLCharts.TabIndex = 3;
            // 
            // labelChartDaily
            // 
            labelChartDaily.AutoSize = true;
            labelChartDaily.BackColor = SystemColors.Control;
            labelChartDaily.Location = new Point(7, 184);
            labelChartDaily.Name = "labelChartDaily";
            labelChartDaily.Size = new Size(30, 13);
            labelChartDaily.TabIndex = 5;
            labelChartDaily.Text = "Daily";
            // 
            // chartPandLDaily
            // 
            chartPandLDaily.BackColor = Color.LightGray;
            chartPandLDaily.BorderlineColor = Color.FromArgb(100, 100, 100);
            chartPandLDaily.BorderlineDashStyle = ChartDashStyle.Solid;
            chartAreaDaily.AxisX.LabelStyle.Enabled = false;
            chartAreaDaily.Name = "ChartArea1";
            chartPandLDaily.ChartAreas.Add(chartAreaDaily);
            chartPandLDaily.Location = new Point(4, 197);
            chartPandLDaily.Margin = new Padding(0);
            chartPandLDaily.MinimumSize = new Size(181, 10);
            chartPandLDaily.Name = "chartPandLDaily";
            seriesDaily.ChartArea = "ChartArea1";
            seriesDaily.Name = "Series1";
            chartPandLDaily.Series.Add(seriesDaily);
            chartPandLDaily.Size = new Size(181, 161);
            chartPandLDaily.TabIndex = 3;
            chartPandLDaily.Text = "chart1";
            // 
            // chartPandLIntraday
            // 
            chartPandLIntraday.BackColor = Color.LightGray;
            chartPandLIntraday.BorderlineColor = Color.FromArgb(100, 100, 100);
            chartPandLIntraday.BorderlineDashStyle = ChartDashStyle.Solid;
            chartAreaIntraday.AxisX.LabelStyle.Enabled = false;
            chartAreaIntraday.Name = "ChartArea1";
            chartPandLIntraday.ChartAreas.Add(chartAreaIntraday);
            chartPandLIntraday.Location = new Point(4, 13);
            chartPandLIntraday.Margin = new Padding(0, 0, 0, 10);
            chartPandLIntraday.MinimumSize = new Size(181, 10);
            chartPandLIntraday.Name = "chartPandLIntraday";
            seriesIntraday.ChartArea = "ChartArea1";
            seriesIntraday.Name = "Series1";
            chartPandLIntraday.Series.Add(seriesIntraday);
            chartPandLIntraday.Size = new Size(181, 161);
            chartPandLIntraday.TabIndex = 2;
            chartPandLIntraday.Text = "chart1";
            // 
            // labelChartIntraday
            // 
            labelChartIntraday.AutoSize = true;
            labelChartIntraday.BackColor = SystemColors.Control;
            labelChartIntraday.Location = new Point(7, 0);
            labelChartIntraday.Name = "labelChartIntraday";
            labelChartIntraday.Size = new Size(45, 13);
            labelChartIntraday.TabIndex = 4;
            labelChartIntraday.Text = "Intraday";
            // 
            // tableLayoutPanelFilter
            // 
            tableLayoutPanelFilter.AutoSize = true;
            tableLayoutPanelFilter.BackColor = Color.FromArgb(1, 53, 79);
            tableLayoutPanelFilter.ColumnCount = 3;
            tableLayoutPanelMain.SetColumnSpan(tableLayoutPanelFilter, 2);
            tableLayoutPanelFilter.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanelFilter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanelFilter.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanelFilter.Controls.Add(flowLayoutPanelFilter, 2, 0);
            tableLayoutPanelFilter.Controls.Add(flowLayoutPanel1, 1, 0);
            tableLayoutPanelFilter.Dock = DockStyle.Fill;
            tableLayoutPanelFilter.Location = new Point(0, 0);
            tableLayoutPanelFilter.Margin = new Padding(0);
            tableLayoutPanelFilter.Name = "tableLayoutPanelFilter";
            tableLayoutPanelFilter.RowCount = 1;
            tableLayoutPanelFilter.RowStyles.Add(new RowStyle());
            tableLayoutPanelFilter.Size = new Size(745, 30);
            tableLayoutPanelFilter.TabIndex = 2;
            // 
            // flowLayoutPanelFilter
            // 
            flowLayoutPanelFilter.AutoSize = true;
            flowLayoutPanelFilter.Controls.Add(labelStatus);
            flowLayoutPanelFilter.Controls.Add(comboBoxStatusFilter);
            flowLayoutPanelFilter.Dock = DockStyle.Fill;
            flowLayoutPanelFilter.Location = new Point(560, 0);
            flowLayoutPanelFilter.Margin = new Padding(0);
            flowLayoutPanelFilter.Name = "flowLayoutPanelFilter";
            flowLayoutPanelFilter.Size = new Size(185, 30);
            flowLayoutPanelFilter.TabIndex = 1;
            flowLayoutPanelFilter.WrapContents = false;
            // 
            // labelStatus
            // 
            labelStatus.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            labelStatus.AutoSize = true;
            labelStatus.ForeColor = Color.White;
            labelStatus.Location = new Point(0, 0);
            labelStatus.Margin = new Padding(0);
            labelStatus.Name = "labelStatus";
            labelStatus.Size = new Size(37, 29);
            labelStatus.TabIndex = 1;
            labelStatus.Text = "Status";
            labelStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // comboBoxStatusFilter
            // 
            comboBoxStatusFilter.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxStatusFilter.FormattingEnabled = true;
            comboBoxStatusFilter.Items.AddRange(new object[] { "All Statuses" });
            comboBoxStatusFilter.Location = new Point(41, 4);
            comboBoxStatusFilter.Margin = new Padding(4);
            comboBoxStatusFilter.Name = "comboBoxStatusFilter";
            comboBoxStatusFilter.Size = new Size(140, 21);
            comboBoxStatusFilter.TabIndex = 0;
            comboBoxStatusFilter.Click += new EventHandler(comboBoxTypeFilter_Click);
            // 
            // flowLayoutPanel1
            // 
            flowLayoutPanel1.AutoSize = true;
            flowLayoutPanel1.Controls.Add(tableLayoutPanelProfitHeader);
            flowLayoutPanel1.Dock = DockStyle.Fill;
            flowLayoutPanel1.Location = new Point(0, 0);
            flowLayoutPanel1.Margin = new Padding(0);
            flowLayoutPanel1.Name = "flowLayoutPanel1";
            flowLayoutPanel1.Padding = new Padding(4);
            flowLayoutPanel1.Size = new Size(560, 30);
            flowLayoutPanel1.TabIndex = 2;
            // 
            // tableLayoutPanelProfitHeader
            // 
            tableLayoutPanelProfitHeader.ColumnCount = 2;
            tableLayoutPanelProfitHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tableLayoutPanelProfitHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tableLayoutPanelProfitHeader.Controls.Add(labelTotalProfit, 0, 0);
            tableLayoutPanelProfitHeader.Controls.Add(labelTotalProfitValue, 1, 0);
            tableLayoutPanelProfitHeader.Location = new Point(4, 4);
            tableLayoutPanelProfitHeader.Margin = new Padding(0);
            tableLayoutPanelProfitHeader.Name = "tableLayoutPanelProfitHeader";
            tableLayoutPanelProfitHeader.RowCount = 1;
            tableLayoutPanelProfitHeader.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanelProfitHeader.Size = new Size(181, 22);
            tableLayoutPanelProfitHeader.TabIndex = 4;
            // 
            // labelTotalProfit
            // 
            labelTotalProfit.BackColor = Color.FromArgb(233, 233, 233);
            labelTotalProfit.BorderStyle = BorderStyle.FixedSingle;
            labelTotalProfit.Dock = DockStyle.Fill;
            labelTotalProfit.ForeColor = Color.Black;
            labelTotalProfit.Location = new Point(0, 0);
            labelTotalProfit.Margin = new Padding(0);
            labelTotalProfit.Name = "labelTotalProfit";
            labelTotalProfit.Size = new Size(90, 22);
            labelTotalProfit.TabIndex = 2;
            labelTotalProfit.Text = "Since Trig ($)";
            labelTotalProfit.TextAlign = ContentAlignment.MiddleRight;
            // 
            // labelTotalProfitValue
            // 
            labelTotalProfitValue.AutoSize = true;
            labelTotalProfitValue.BackColor = Color.Black;
            labelTotalProfitValue.BorderStyle = BorderStyle.FixedSingle;
            labelTotalProfitValue.Dock = DockStyle.Fill;
            labelTotalProfitValue.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            labelTotalProfitValue.ForeColor = Color.FromArgb(217, 217, 217);
            labelTotalProfitValue.Location = new Point(90, 0);
            labelTotalProfitValue.Margin = new Padding(0);
            labelTotalProfitValue.Name = "labelTotalProfitValue";
            labelTotalProfitValue.Size = new Size(91, 22);
            labelTotalProfitValue.TabIndex = 3;
            labelTotalProfitValue.Text = "0";
            labelTotalProfitValue.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // pnlMarketing
            // 
            pnlMarketing.BackColor = Color.Yellow;
            pnlMarketing.BackgroundImage = (Image)resources.GetObject("pnlMarketing.BackgroundImage");
            pnlMarketing.BackgroundImageLayout = ImageLayout.Stretch;
            pnlMarketing.Controls.Add(linkLabel);
            pnlMarketing.Controls.Add(lblMessage);
            pnlMarketing.Dock = DockStyle.Fill;
            pnlMarketing.Location = new Point(0, 0);
            pnlMarketing.Name = "pnlMarketing";
            pnlMarketing.Size = new Size(745, 370);
            pnlMarketing.TabIndex = 2;
            // 
            // linkLabel
            // 
            linkLabel.Anchor = AnchorStyles.None;
            linkLabel.AutoSize = true;
            linkLabel.BackColor = Color.Transparent;
            linkLabel.Font = new Font("Microsoft Sans Serif", 15.75F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            linkLabel.Location = new Point(224, 218);
            linkLabel.Name = "linkLabel";
            linkLabel.Size = new Size(110, 25);
            linkLabel.TabIndex = 1;
            linkLabel.TabStop = true;
            linkLabel.Text = "linkLabel1";
            linkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(linkLabel_LinkClicked);
            // 
            // lblMessage
            // 
            lblMessage.Anchor = AnchorStyles.None;
            lblMessage.AutoSize = true;
            lblMessage.BackColor = Color.Transparent;
            lblMessage.Font = new Font("Microsoft Sans Serif", 15.75F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            lblMessage.ForeColor = Color.White;
            lblMessage.Location = new Point(182, 146);
            lblMessage.MaximumSize = new Size(400, 0);
            lblMessage.Name = "lblMessage";
            lblMessage.Size = new Size(146, 25);
            lblMessage.TabIndex = 0;
            lblMessage.Text = "labelMessage";
            // 
            // formSnapper1
            // 
            formSnapper1.ContainerControl = this;
            formSnapper1.Enabled = false;
            formSnapper1.FamilyName = "";
            formSnapper1.SnapDistance = 20;
            formSnapper1.Win10HeightAdjustment = 0;
            formSnapper1.Win10WidthAdjustment = 0;
            // 
            // LimitAlertsForm
            // 
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(745, 370);
            Controls.Add(tableLayoutPanelMain);
            Controls.Add(pnlMarketing);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Name = "LimitAlertsForm";
            Text = "LimitAlertsForm";
            Shown += new EventHandler(LimitAlertsForm_Shown);
            TextChanged += new EventHandler(LimitAlertsForm_TextChanged);
            VisibleChanged += new EventHandler(LimitAlertsForm_VisibleChanged_2);
            tableLayoutPanelMain.ResumeLayout(false);
            tableLayoutPanelMain.PerformLayout();
            tableLayoutPanelPandLCharts.ResumeLayout(false);
            tableLayoutPanelPandLCharts.PerformLayout();
            ((ISupportInitialize)chartPandLDaily).EndInit();
            ((ISupportInitialize)chartPandLIntraday).EndInit();
            tableLayoutPanelFilter.ResumeLayout(false);
            tableLayoutPanelFilter.PerformLayout();
            flowLayoutPanelFilter.ResumeLayout(false);
            flowLayoutPanelFilter.PerformLayout();
            flowLayoutPanel1.ResumeLayout(false);
            tableLayoutPanelProfitHeader.ResumeLayout(false);
            tableLayoutPanelProfitHeader.PerformLayout();
            pnlMarketing.ResumeLayout(false);
            pnlMarketing.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
