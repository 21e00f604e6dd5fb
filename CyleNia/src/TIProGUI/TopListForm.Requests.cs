/*
 * Runs the classic top list's data requests and saves and restores its window. SetConfiguration
 * stores the strategy and calls ReRequestData, which first stops the previous requests and then
 * starts either a historical TopList subscription or a streaming TopListRequest. Every answer is
 * moved onto the UI thread and dropped unless its sender is still the current _historyRequest or
 * _requestToken, so rows from an earlier request never reach the grid after a re-request.
 * SaveLayout writes the window's state to XML; RegisterLayout rebuilds a saved window by passing
 * the strategy and its time frame to the constructor and then calling Restore for everything else.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The classic top list's requests (live or at a historical time), its layout and the
    /// window interfaces it offers the rest of the program.
    /// </summary>
    public partial class TopListForm
    {
        /// <summary>
        /// One cache built for FORM_TYPE and shared by every top list window; the ISaveLayout
        /// property below hands out this same static instance.
        /// </summary>
        public static readonly WindowIconCache WindowIconCache = new WindowIconCache(FORM_TYPE);

        WindowIconCache ISaveLayout.WindowIconCache
        {
            get { return WindowIconCache; }
        }

        /// <summary>
        /// The setter also sets the menu check, and the menu's click handler copies the check back
        /// into _pinned, so the field and the menu stay in agreement whichever side changes.
        /// </summary>
        public bool Pinned
        {
            get { return _pinned; }
            set
            {
                _pinned = value;
                pinnedToolStripMenuItem.Checked = value;
            }
        }

        public bool LimitedMode
        {
            get { return _limitedMode; }
            set { _limitedMode = value; }
        }

        #region Requests

        /// <summary>
        /// The strategy without its time frame; the time frame is kept in the menus,
        /// _lastHistoricalTime and _recordCount.
        /// </summary>
        public void SetConfiguration(string config)
        {
            // A null strategy becomes "", so the historical query string built in ReRequestData
            // and the saved CONFIG property never hold null.
            _config = config ?? "";
            // The old strategy's meta data is dropped so its columns are not reused; new meta data
            // comes back through OnMetaData or OnHistoryStatus.
            _metaData = null;
            ReRequestData();
        }

        /// <summary>
        /// Stops whatever was asked and asks again: the list at _lastHistoricalTime when one is
        /// chosen, otherwise the live list.
        /// </summary>
        private void ReRequestData()
        {
            // The previous request is stopped before the new one starts, so it cannot keep filling
            // _boundList after the clear.
            StopRequests();
            _boundList.Clear();
            if (_lastHistoricalTime.HasValue)
            {
                // With a record count of 100, for example, the text becomes the strategy followed
                // by "&hist=1&exact_time=" with the time from ServerFormats.ToTimeT and then
                // "&count=100".
                string config = _config
                    + "&hist=1&exact_time=" + ServerFormats.ToTimeT(_lastHistoricalTime.Value)
                    + "&count=" + _recordCount;
                _historyRequest = _connectionMaster.TopListManager.GetTopList(config);
                // Both handlers are attached before Start, so no answer can arrive while nothing
                // is listening.
                _historyRequest.TopListData += OnHistoryData;
                _historyRequest.TopListStatus += OnHistoryStatus;
                _historyRequest.Start();
                // A historical list sends no live request as well.
                return;
            }
            // The live request streams updates, asks for _recordCount rows, and includes hours
            // outside the market only when "live always" was chosen.
            TopListRequest request = new TopListRequest
            {
                Collaborate = _config,
                SaveToMru = true,
                Streaming = true,
                SkipMetaData = false,
                ResultCount = _recordCount,
                OutsideMarketHours = _selectedLiveAlways,
            };
            request.AddStandardRowDataColumns();
            foreach (ColumnInfo column in _additionalSymbolPlusColumns)
                request.AddExtraColumn(column.InternalCode);
            // The gradient column is asked for too, so rows can be colored by it.
            if (!string.IsNullOrEmpty(_gradientColorChooser.FieldInternalCode))
                request.AddExtraColumn(_gradientColorChooser.FieldInternalCode);
            // The token is kept so that every callback can check it still belongs to the current
            // request.
            _requestToken = request.Send(_sendManager, this, null);
        }

        private void StopRequests()
        {
            // The field is cleared before Cancel, so any callback already queued on the UI thread
            // compares against null and drops its answer.
            TopListRequest.Token token = _requestToken;
            _requestToken = null;
            if (token != null)
                token.Cancel();
            TopList history = _historyRequest;
            _historyRequest = null;
            if (history != null)
            {
                // The handlers are detached before Stop, so a stopped history list can no longer
                // call into this form.
                history.TopListData -= OnHistoryData;
                history.TopListStatus -= OnHistoryStatus;
                history.Stop();
            }
            ClearTokenList();
        }

        private void OnHistoryData(List<RowData> rows, DateTime? start, DateTime? end, TopList sender)
        {
            this.BeginInvokeIfRequired(() =>
            {
                // The check runs inside the queued action because another ReRequestData may have
                // replaced _historyRequest between the event and this point.
                if (sender != _historyRequest) return;
                OnRowData(rows, start, end);
            });
        }

        private void OnHistoryStatus(TopList sender)
        {
            this.BeginInvokeIfRequired(() =>
            {
                // A status that carries no list info leaves the current meta data and columns as
                // they are.
                if (sender != _historyRequest || sender.TopListInfo == null) return;
                _metaData = sender.TopListInfo;
                RedrawColumns();
                UpdateWindowTitle();
            });
        }

        void TopListRequest.Listener.OnMetaData(TopListRequest.Token token)
        {
            this.BeginInvokeIfRequired(() =>
            {
                // An answer to a token that was cancelled or replaced is ignored.
                if (token != _requestToken) return;
                _metaData = token.GetMetaData();
                RedrawColumns();
                UpdateWindowTitle();
            });
        }

        void TopListRequest.Listener.OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
        {
            this.BeginInvokeIfRequired(() =>
            {
                // Rows for the main request replace the list, while rows for a kept single-symbol
                // token only update that symbol.
                if (token == _requestToken)
                {
                    OnRowData(rows, start, end);
                    // The next poll asks only for what changed since now.
                    token.GetRequest().LastUpdate = DateTime.Now;
                }
                else if (_tokenStoreList.Contains(token))
                {
                    // A single symbol's own subscription (UpdateSingleSymbolSubscriptions).
                    UpdateDataFromSingleSymbol(rows);
                }
            });
        }

        void TopListRequest.Listener.OnDisconnect(TopListRequest.Token token)
        {
            this.BeginInvokeIfRequired(() =>
            {
                // The main request is sent again on its own, with no user action needed.
                if (token == _requestToken)
                {
                    // The same request is sent again; answers on the old token are ignored.
                    _requestToken = token.GetRequest().Send(_sendManager, this, null);
                }
                else if (_tokenStoreList.Remove(token))
                {
                    // Remove succeeds only for a token the form still keeps, so the replacement is
                    // added only then and the list stays the same size.
                    _tokenStoreList.Add(token.GetRequest().Send(_sendManager, this, null));
                }
            });
        }

        private void liveAlwaysToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ChooseLive(true);
        }

        private void liveDuringMarketHoursToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ChooseLive(false);
        }

        /// <summary>
        /// Back to the live list, around the clock or during market hours only; the three
        /// time-frame items stay mutually exclusive.
        /// </summary>
        private void ChooseLive(bool always)
        {
            // Exactly one of the three time-frame items stays checked.
            liveAlwaysToolStripMenuItem.Checked = always;
            liveDuringMarketHoursToolStripMenuItem.Checked = !always;
            useHistoricalDateToolStripMenuItem.Checked = false;
            _selectedLiveAlways = always;
            // Clearing the historical time sends ReRequestData down its live branch.
            _lastHistoricalTime = null;
            _historyErrorOnDemo = false;
            ReRequestData();
        }

        private void useHistoricalDateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The answer is read when the dialog closes (timeFrame_FormClosing).
            TopListHistoricalTimeFrame timeFrame = new TopListHistoricalTimeFrame(_lastHistoricalTime);
            // The dialog is modal, so Dispose runs only after FormClosing has already read the
            // chosen time.
            timeFrame.FormClosing += timeFrame_FormClosing;
            timeFrame.ShowDialog(this);
            timeFrame.Dispose();
        }

        private void setRecordCountToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The answer is read when the dialog closes (historyRecords_FormClosing).
            TopListHistoryRecords form = new TopListHistoryRecords(_recordCount);
            form.FormClosing += historyRecords_FormClosing;
            form.ShowDialog(this);
            form.Dispose();
        }

        /// <summary>
        /// Unlike SetConfiguration, this keeps _metaData and sends the same strategy and time frame
        /// again.
        /// </summary>
        void ICanRefreshNow.RefreshNow()
        {
            ReRequestData();
        }

        #endregion Requests

        #region ICanConfigure

        public void ShowConfiguration()
        {
            showConfigWindow(false, "");
        }

        public List<StrategyConfig> GetStrategyConfigs()
        {
            // The StrategyConfig is filled field by field without new, which C# accepts only for a
            // struct whose fields are all assigned before use.
            StrategyConfig config;
            config.Config = _config;
            config.ConfigurationType = ConfigurationType.TopList;
            return new List<StrategyConfig> { config };
        }

        #endregion ICanConfigure

        public void SetSnapToGrid(bool enabled)
        {
            // Turning snapping off changes only Enabled and leaves the last Windows 10 adjustments
            // in place.
            formSnapper1.Enabled = enabled;
            // The Windows 10 size adjustments are applied only when snapping is turned on.
            if (GuiEnvironment.RunningWin10 & enabled)
            {
                formSnapper1.Win10HeightAdjustment = GuiEnvironment.HEIGHT_INCREASE;
                formSnapper1.Win10WidthAdjustment = GuiEnvironment.WIDTH_INCREASE;
            }
        }

        void ISymbolLinkingChannel.SetLinkChannel(string linkChannel)
        {
            _linkChannel = linkChannel;
            SymbolLinkingChannelsHelper.SetFormIcon(this, "T", linkChannel);
        }

        string ISymbolLinkingChannel.GetLinkChannel()
        {
            return _linkChannel;
        }

        #region Layout

        public void SaveLayout(XmlNode parent)
        {
            // The pre-save hook runs before the layout node exists; SaveLayoutCode then receives
            // the new node.
            PreSaveLayoutCode?.Invoke(this);
            XmlNode node = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize, null);
            SaveLayoutCode?.Invoke(this, node);
            XmlHelper.SetProperty(node, "CONFIG", _config);
            XmlHelper.SetProperty(node, "CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
            XmlHelper.SetProperty(node, "PINNED", _pinned);
            XmlHelper.SetProperty(node, "MAX_RECORD_COUNT", _recordCount);
            XmlHelper.SetProperty(node, "OUTSIDE_MARKET_HOURS", _selectedLiveAlways);
            if (_lastHistoricalTime.HasValue)
                XmlHelper.SetProperty(node, "HISTORY_TIME", ServerFormats.ToTimeT(_lastHistoricalTime.Value).ToString());
            _gradientColorChooser.Save(XmlHelper.NewNode(node, "COLORS"));
            XmlHelper.SetProperty(node, "LOCALSORTENABLED", _localSortEnabled);
            if (_selectedSortColumnInfo != null)
                XmlHelper.SetProperty(node, "LOCALSORTCODE", _selectedSortColumnInfo.InternalCode);
            XmlHelper.SetProperty(node, "LOCALSORTTYPE", _localSortType.ToString());
            XmlHelper.SetProperty(node, "TEXTHEADERS", _textHeaders);
            XmlHelper.SetProperty(node, "SHOW_TREEMAP_CHART", showTreemapToolStripMenuItem.Checked);
            XmlHelper.SetProperty(node, "SYMBOL_PLUS_LAYOUT", _symbolPlusLayout.ToString());
            XmlHelper.SetProperty(node, "SCORE_CYLINDER_SHOWN", showScoreCylinderToolStripMenuItem.Checked);
            if (_cylinderColumnCode != "")
                XmlHelper.SetProperty(node, "SCORE_CYLINDER_CODE", _cylinderColumnCode);
            if (_cylinderThreshold.HasValue)
                XmlHelper.SetProperty(node, "SCORE_CYLINDER_THRESHOLD", _cylinderThreshold.Value);
            // The column state is read from the grid first, so the user's current widths and order
            // are what gets saved.
            _columnListState.LoadFrom(dataGridView1);
            _columnListState.SaveTo(XmlHelper.NewNode(node, "COLUMNS"));
            XmlNode columnColors = XmlHelper.NewNode(node, "COLUMN_COLORS");
            foreach (KeyValuePair<string, GradientInfo> pair in _columnColors)
            {
                XmlNode columnColor = XmlHelper.NewNode(columnColors, "COLUMN_COLOR");
                XmlHelper.SetProperty(columnColor, "COLUMN", pair.Key);
                pair.Value.Save(columnColor);
            }
            if (GuiEnvironment.RowDataExtensions.Count > 0)
            {
                // Each extension writes into its own child node, named by its GetId.
                XmlNode extensions = XmlHelper.NewNode(node, "ROWDATA_EXTENSIONS");
                foreach (IRowDataExtension extension in GuiEnvironment.RowDataExtensions)
                    extension.SaveToLayout(this, XmlHelper.NewNode(extensions, extension.GetId()));
            }
        }

        /// <summary>
        /// The rest of a saved window; the constructor already took the strategy and its time frame.
        /// </summary>
        public void Restore(XmlNode description, bool ignorePosition = false, bool cascadePosition = false,
            bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            _restoringLayout = true;
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false,
                dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
            // The property is used instead of the field so the Pinned menu item is checked too;
            // text headers are on by default.
            Pinned = XmlHelper.Property(description, "PINNED", false);
            TextHeaders = XmlHelper.Property(description, "TEXTHEADERS", true);
            XmlNode colors = XmlHelper.Node(description, "COLORS");
            if (colors != null)
                _gradientColorChooser.Load(colors);
            _localSortEnabled = XmlHelper.Property(description, "LOCALSORTENABLED", false);
            TopListSortType sortType;
            // A missing or unreadable sort type keeps the current _localSortType.
            if (Enum.TryParse(XmlHelper.Property(description, "LOCALSORTTYPE", TopListSortType.ServerSort.ToString()), out sortType))
                _localSortType = sortType;
            string sortCode = XmlHelper.Property(description, "LOCALSORTCODE", "");
            // A sort column is kept only when local sorting was enabled.
            if (_localSortEnabled && sortCode != "")
            {
                // The column is matched once the meta data names the columns (RedrawColumns).
                _importSortBy = sortCode;
                _needToRestoreSortBy = true;
            }
            // When parsing fails, Enum.TryParse sets the field to the enum's default value rather
            // than leaving its earlier value.
            Enum.TryParse(XmlHelper.Property(description, "SYMBOL_PLUS_LAYOUT", DataCell.SymbolPlusLayoutType.Off.ToString()), out _symbolPlusLayout);
            showTreemapToolStripMenuItem.Checked = XmlHelper.Property(description, "SHOW_TREEMAP_CHART", false);
            showScoreCylinderToolStripMenuItem.Checked = XmlHelper.Property(description, "SCORE_CYLINDER_SHOWN", false);
            // The current values are passed as defaults, so a missing key keeps them; a null
            // threshold is given 0 as its default.
            _cylinderColumnCode = XmlHelper.Property(description, "SCORE_CYLINDER_CODE", _cylinderColumnCode);
            _cylinderThreshold = XmlHelper.Property(description, "SCORE_CYLINDER_THRESHOLD", _cylinderThreshold ?? 0);
            _columnListState.LoadFrom(XmlHelper.Node(description, "COLUMNS"));
            XmlNode columnColors = XmlHelper.Node(description, "COLUMN_COLORS");
            if (columnColors != null)
            {
                // Repeated COLUMN names overwrite one another, so the last entry wins; an entry
                // with no COLUMN is stored under "".
                foreach (XmlElement colorNode in XmlHelper.Enum(columnColors))
                    _columnColors[XmlHelper.Property(colorNode, "COLUMN", "")] = new GradientInfo(colorNode);
            }
            // Both restore flags are cleared only after every saved setting has been read.
            _restoringLayout = false;
            _currentlyRestoring = false;
        }

        public static void RegisterLayout()
        {
            // The rule is found by FORM_TYPE, the same type name SaveLayout passes to SaveBase.
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE,
                delegate (XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode,
                    string mainDockPanelName, string mainDockPanelTitle, string dockPanelID)
                {
                    // A saved window whose connection is gone is skipped.
                    ZenbeLio.Interfaces.IConnectionMaster connection =
                        GuiEnvironment.FindConnectionMaster(XmlHelper.Property(description, "CONNECTION", ""));
                    if (connection == null)
                        return;
                    // The constructor takes the strategy and its time frame (outside hours,
                    // history time, record count); Restore then reads the rest, and the
                    // description is kept in RestoredLayout afterwards.
                    TopListForm form = new TopListForm(connection,
                        XmlHelper.Property(description, "CONFIG", ""),
                        XmlHelper.PropertyBool(description, "OUTSIDE_MARKET_HOURS"),
                        XmlHelper.Property(description, "HISTORY_TIME"),
                        XmlHelper.Property(description, "MAX_RECORD_COUNT"));
                    form.Restore(description, ignorePosition, cascadePosition, dockPanelMode,
                        mainDockPanelName, mainDockPanelTitle, dockPanelID);
                    form.RestoredLayout = description;
                });
        }

        #endregion Layout
    }
}
