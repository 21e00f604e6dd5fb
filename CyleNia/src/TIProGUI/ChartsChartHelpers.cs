/*
 * Handles the chart's context-menu actions (linking, pinning, long/short risk levels, pre/post
 * market, timeframe, duplicate, text notes), restyles volume bars for the theme, resets chart
 * state when the symbol or timeframe changes, and loads past AI trades. A symbol change flows from
 * ChangeSymbol, which adds AVWAP and Go/No-Go indicators from row data, into SetTheSymbol, which
 * clears per-symbol state, bumps _symbolGeneration, resubscribes feeds, sends its requests and
 * calls DoOpenChart. The AI trade request carries the symbol and generation it was sent for. Its
 * reply is moved to the UI thread and dropped if either no longer matches; otherwise the CSV is
 * parsed into _historicalAiTrades and drawn as arrow annotations once the chart has been drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using LumenWorks.Framework.IO.Csv;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;
using CyleNia.TIProGUI.Properties;
using CyleNia.XML;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    public partial class Charts
    {
        /// <summary>
        /// Hands the current theme flag and the selected status and price text colors to the label,
        /// which applies them itself.
        /// </summary>
        private void StyleStatusLabel(Charts.StatusLabel label)
        {
            label.SetColors(_isDarkTheme, SelectedStatusLineTextColor, SelectedPriceTextColor );
        }

        /// <summary>
        /// Walks the average-volume series and restyles each of its points through
        /// StyleVolumeAvgPoint; nothing happens before that series exists.
        /// </summary>
        private void SetVolumeAvgTheme()
        {
            if (_volumeAvgSeries != null)
            {
                for (int i = 0; i < _volumeAvgSeries.Points.Count; i++)
                {
                    var p = _volumeAvgSeries.Points[i];
                    Charts.TIDataPoint dataPoint = null;
                    StyleVolumeAvgPoint(dataPoint, p);
                }
            }
        }

        /// <summary>
        /// Colors each volume bar from the price bar at the same index: down colors when Open &gt;
        /// Close, up colors otherwise, so a bar with Open equal to Close counts as up. Example:
        /// Open 10.5 and Close 10.2 give the down bar and border colors.
        /// </summary>
        private void SetVolumeBarTheme()
        {
            if (_volumeSeries != null)
            {
                for (int i = 0; i < _volumeSeries.Points.Count; i++) // We're assuming the price series and volume series are the same length
                {
                    var p = _volumeSeries.Points[i];
                    bool downBar = false;
                    // A price point that is not a TIDataPoint leaves downBar false, so its volume
                    // bar gets the up colors.
                    var item = _priceSeries.Points[i] as Charts.TIDataPoint;
                    if (item != null)
                    {
                        downBar = item.Open > item.Close;
                    }

                    if (downBar)
                    {
                        p.Color = _colorVolumeDownBar;
                        p.BorderColor = _colorVolumeDownBarBorder;
                    }
                    else
                    {
                        p.Color = _colorVolumeUpBar;
                        p.BorderColor = _colorVolumeUpBarBorder;
                    }
                }
            }

            // Each hidden entry is a pair, with the price point at index 0 and its volume point at
            // index 1, and those volume points get the same up/down theme colors as the visible
            // ones.
            if (_hiddenPricePoints.Count > 0)
            {
                for (int i = 0; i < _hiddenPricePoints.Count; i++)
                {
                    var point = _hiddenPricePoints[i];
                    var p = point[1];
                    bool downBar = false;
                    var item = point[0] as Charts.TIDataPoint;
                    if (item != null)
                    {
                        downBar = item.Open > item.Close;
                    }

                    if (downBar)
                    {
                        p.Color = _colorVolumeDownBar;
                        p.BorderColor = _colorVolumeDownBarBorder;
                    }
                    else
                    {
                        p.Color = _colorVolumeUpBar;
                        p.BorderColor = _colorVolumeUpBarBorder;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the item's Checked state into _linkingEnabled and refreshes the link channel
        /// icon; a sender that is not a ToolStripMenuItem is ignored.
        /// </summary>
        private void _toolStripMenuItemSymbolLinking_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem menuItem = sender as ToolStripMenuItem;
            if (menuItem != null)
            {
                _linkingEnabled = menuItem.Checked;
                SetLinkChannelIcon();
            }
        }

        /// <summary>
        /// Copies the item's Checked state into _pinned; a sender of any other type changes
        /// nothing.
        /// </summary>
        private void _toolStripMenuItemPinned_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem menuItem = sender as ToolStripMenuItem;
            if (menuItem != null)
            {
                _pinned = menuItem.Checked;
            }
        }

        /// <summary>
        /// Switches the smart risk levels to the long side and keeps the Long and Short items
        /// mutually exclusive. The stored stop and target are cleared so no level from the short
        /// side remains.
        /// </summary>
        private void _toolStripMenuItemLong_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem menuItem = sender as ToolStripMenuItem;
            if (menuItem != null)
            {
                _isSmartRiskLevelsLong = true;
                _toolStripMenuItemShort.Checked = !_isSmartRiskLevelsLong;
                _toolStripMenuItemLong.Checked = _isSmartRiskLevelsLong;

                _smartStopLevel = null;
                _smartTargetLevel = null;

                // The show item is checked before its handler runs, so picking a side also turns
                // the levels on; the chart is resized afterwards.
                _toolStripMenuItemShowSmartRiskLevels.Checked = true;
                _toolStripMenuItemShowSmartRiskLevels_Click(sender, e);
                ResizeChart();
            }
        }

        /// <summary>
        /// Same steps as the Long handler with the side set to short: the flags flip, the stop and
        /// target are cleared, the levels are shown and the chart is resized.
        /// </summary>
        private void _toolStripMenuItemShort_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem menuItem = sender as ToolStripMenuItem;
            if (menuItem != null)
            {
                _isSmartRiskLevelsLong = false;
                _toolStripMenuItemShort.Checked = !_isSmartRiskLevelsLong;
                _toolStripMenuItemLong.Checked = _isSmartRiskLevelsLong;

                _smartStopLevel = null;
                _smartTargetLevel = null;

                _toolStripMenuItemShowSmartRiskLevels.Checked = true;
                _toolStripMenuItemShowSmartRiskLevels_Click(sender, e);
                ResizeChart();
            }
        }

        private void _toolStripMenuItemDuplicate_Click(object sender, EventArgs e)
        {
            Duplicate();
        }

        /// <summary>
        /// The theme copy, selected theme value, PIP style and browser start time are stored in the
        /// temporary holders first, so they are in place when LayoutManager.Duplicate runs for this
        /// window. The use case is recorded before the duplicate is made.
        /// </summary>
        private void Duplicate()
        {
            ChartThemesHelper.TemporaryDefaultLayout = ChartThemesMapper.CloneChartThemesModel(DefaultChartTheme);
            ChartThemesHelper.TemporarySelectedValue = SelectedChartThemeValue;
            ChartThemesHelper.TemporarySelectedPIPChartStyle = SelectedPIPChartStyle;


            TemporaryBrowserStartTimeT = _browserStartTimeT;

            // usage record
            GuiEnvironment.RecordUseCase("Chart.RightClick.Duplicate", GuiEnvironment.FindConnectionMaster(string.Empty).SendManager);
            LayoutManager.Instance().Duplicate(this, false, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Adds an empty text annotation at the last right-click position, 30 wide, offset up or
        /// down by GetTextAnnotationHeight and drawn in the selected price text color.
        /// </summary>
        private void _toolStripMenuItemInsertTextAnnotation_Click(object sender, EventArgs e)
        {
            // Annotations don't support pop out so we can get the values directly from the mouse location menu
            AddUserTextAnnotation(_lastContextMenuLocationX, _lastContextMenuLocationY, 30, GetTextAnnotationHeight(_lastContextMenuLocationY), SelectedPriceTextColor, "");
        }

        /// <summary>
        /// Gets the appropriate height to offset the long text above or below the click. 
        /// </summary>
        private double GetTextAnnotationHeight(double y)
        {
            // Get chart estate, since it doesn't change when we zoom
            double chartHeight = _chartArea.AxisY2.Maximum - _chartArea.AxisY2.Minimum;         
            // Points above the middle of the Y2 range get a downward offset of a tenth of the
            // range, and points at or below it get an upward one. Example: Y2 from 100 to 200
            // gives a height of 100; y = 160 is at 0.6, giving -10, and y = 120 is at 0.2, giving
            // +10.
            return ((y - _chartArea.AxisY2.Minimum) / chartHeight) > .5 ? -chartHeight * .1 : chartHeight * .1;                          
        }

        /// <summary>
        /// Stores the post-market flag, then redraws both the chart and the browser chart styles so
        /// they agree.
        /// </summary>
        private void _toolStripMenuItemPostMarket_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem menuItem = sender as ToolStripMenuItem;
            if (menuItem != null)
            {
                _showPostMarket = menuItem.Checked;
                DisplayChart();
                UpdateBrowserChartStyles();
            }
        }

        /// <summary>
        /// Same as the post-market handler, for the pre-market flag.
        /// </summary>
        private void _toolStripMenuItemPreMarket_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem menuItem = sender as ToolStripMenuItem;
            if (menuItem != null)
            {
                _showPreMarket = menuItem.Checked;
                DisplayChart();
                UpdateBrowserChartStyles();
            }
        }

    /// <summary>
    /// Timeframe menu items carry their own ChartTimeframe; other senders are ignored.
    /// </summary>
    private void menuItem_Click( object sender, EventArgs e )
        {
            TimeframeToolStripMenuItem menuItem = sender as TimeframeToolStripMenuItem;
            if ( menuItem != null )
            {
                SetChartTimeFrame(menuItem.TimeFrame);
            }
    }

        /// <summary>
        /// Picking the current timeframe again changes nothing. Otherwise ChartTimeframe is set
        /// before ResetData and DisplayChart so both work with the new value, and the title is
        /// rebuilt last because it includes the timeframe.
        /// </summary>
        private void SetChartTimeFrame(ChartTimeframe newChartTimeFrame)
        {
            if (newChartTimeFrame == ChartTimeframe)
            {
                return;
            }
            ResetCurrentComparisonBarsBack();
            ChartTimeframe = newChartTimeFrame;
            this.ResetData();
            UpdateContextMenuState();
            this.DisplayChart();
            Text = GenerateWindowTitle();
        }

        /// <summary>
        /// Convenience wrapper that reapplies (or creates) the backend chart series properties according to the new chart type and then updates the theme/colors.
        /// </summary>
        private void SetChartTypeAndUpdateTheme(TIChartType newChartType)
        {
            // Choosing the type already in use returns early, so neither the styles nor the theme
            // are reapplied.
            if (newChartType == ChartType)
            {
                return;
            }

            ChartType = newChartType;
            // Comparison series get the new type, the percentage mode and the line width before
            // UpdateTheme recolors everything.
            ComparisonSymbolState.SetPriceModeChartStyles(newChartType, IsComparisonPercentageMode(), GetCurrentChartTypeLineWidth());
            UpdateTheme();
        }

        /// <summary>
        /// Builds the title from the symbol, an optional company name, the short timeframe and then
        /// either the source window or, for intraday charts, the newest bar's date. Example: symbol
        /// XYZ, company Xyz Co, no source window, intraday, gives "XYZ - Xyz Co", then the
        /// timeframe display, then the short date.
        /// </summary>
        private string GenerateWindowTitle()
        {
            // The Advanced OEP pop-out uses a fixed title whatever the symbol.
            if( AdvancedOEPPopoutMode )
            {
                return "Advanced OEP";
            }

            string s = _symbol;
            if ( _companyName != "" )
            {
                s += " - " + _companyName;
            }
            s += " " + MakeTimeFrameDisplay("(" + GetTimeframeShort(ChartTimeframe) + ")");
            // A source window takes precedence, so a linked chart never shows the date.
            if ( _sourceWindow != "" )
            {
                s += " from " + _sourceWindow;
            }
            else if ( TimeframeIntraday() )
            {
                var d = _newestDate;
                // The date is added only when the text built so far does not contain "history".
                if ( false == s.Contains("history") ) s += " " + d.ToShortDateString();
            }
            return s;
        }

        /// <summary>
        /// Clears everything drawn for the current data: indicator points, the comparison model,
        /// all three series, annotations, axis labels and strip lines. Each axis collection is
        /// null-checked before it is cleared.
        /// </summary>
        private void ResetData()
        {
            EmptyIndicatorPoints();

            PrepareEnabledComparisonModel( true );
            flowLayoutPanelStatusLine.Tag = null;

            _priceSeries.Points.Clear();
            _volumeSeries.Points.Clear();
            _volumeAvgSeries.Points.Clear();

            if ( chart1.Annotations != null )
            {
                chart1.Annotations.Clear();
            }
            if ( _chartArea.AxisX != null && _chartArea.AxisX.CustomLabels != null )
            {
                _chartArea.AxisX.CustomLabels.Clear();
            }
            if ( _chartArea.AxisY2 != null && _chartArea.AxisY2.CustomLabels != null )
            {
                _chartArea.AxisY2.CustomLabels.Clear();
            }
            if ( _chartArea.AxisY2 != null && _chartArea.AxisY2.StripLines != null )
            {
                _chartArea.AxisY2.StripLines.Clear();
            }

            // The price series goes back to Candlestick here whatever ChartType holds; the
            // backfill flag and swing exit are reset too.
            _priceSeries.ChartType = SeriesChartType.Candlestick;
            _backfillRequestInProcess = false;
            _swingExit = 0;
        }

        /// <summary>
        /// Marks the chart as loading, then replaces any AVWAP indicators with those sent in the
        /// row data before SetTheSymbol runs. SetTheSymbol also adds AVWAPs from user settings,
        /// skipping reference names that already exist.
        /// </summary>
        void IAcceptSymbolLinking.ChangeSymbol( string symbol, RowData rowData, string sourceWindow )
        {
            _chartStartLoadTime = System.DateTime.Now;
            _chartLoaded = false;

            ChartPerfLog.Log(this, "[ChangeSymbol] Symbol link received: symbol=" + symbol + ", sourceWindow=" + sourceWindow + ", prev=" + _symbol);

            _sourceWindow = sourceWindow;

            DeleteAVWAPIndicators();
            AddAvwapIndicatorFromMarketExplorer(rowData, symbol);
            AddGoNoGoIfApplicable(rowData);

            SetTheSymbol( symbol, rowData );
        }

        /// <summary>
        /// Receiving an AVWAP indicator column from market explorer, or another source that may be AVWAP indicators provided by screener/pro.
        /// </summary>
        private void AddAvwapIndicatorFromMarketExplorer(RowData rowData, string symbol)
        {
            // Only rows carrying this column with a List<DateTime> value add anchors; any other
            // value type is ignored.
            var AVWAPColumnName = "Chart_AvwapIndicatorDatesToAdd";
            if (rowData == null || rowData.Data == null)
            {
                return;
            }

            if (!rowData.Data.ContainsKey(AVWAPColumnName))
            {
                return;
            }

            if ( rowData.Data[AVWAPColumnName] is List<DateTime> )
            {
                var datesToAnchor = new List<DateTime>();
                foreach (var value in (List<DateTime>)rowData.Data[AVWAPColumnName])
                {
                    var date = value;
                    // A closed-market time is first moved to that day's market open. If the result
                    // is still closed it is dropped, so weekend dates that cannot be moved add no
                    // anchor.
                    if ( GuiEnvironment.IsMarketClosed(date) )
                    {
                        // To avoid dates like 12 PM saturday: if it's an invalid datetime adjust to market open
                        date = GuiEnvironment.GetMarketOpenLocalTime(date);
                    }


                    if ( !GuiEnvironment.IsMarketClosed( date ) )
                    {
                        // Each kept anchor becomes 570 minutes after midnight of its date.
                        // Example: a date at 14:05 becomes 09:30 of the same day, so every anchor
                        // from this column shares one time of day.
                        date = date.Date.AddMinutes(570);                          
                        datesToAnchor.Add(date);
                    }
                }

                // This runs even when every date was dropped and the list is empty.
                AddAnchoredVwapIndicatorsOnly(datesToAnchor, symbol);

            }
                       
        }

        /// <summary>
        /// When we re-load a chart by e.g. pressing refresh in browser or header, add the AVWAP indicators the user previously set in chart tools.
        /// </summary>
        private void AddAvwapIndicatorFromUserSettings(string symbol)
        {
            // These chart indicators are saved to Pro Web API, match those to the symbol
            var avwapSettings = AVWAPSettingsHelper.GetAVWAPItemSettings(symbol);
            // Only settings whose ReferenceName does not match an existing indicator, compared
            // ignoring case, add an anchor, and a StartTimeT that does not convert to a date is
            // skipped.
            if (avwapSettings.HasAny())
            { 
                // Prevent duplicates
                var alignedWithSource = new List<DateTime>();
                foreach (AVWAPSetting setting in avwapSettings)
                {
                    if (_currentChartIndicators.Any( x => x.ReferenceName.EqualsIgnoreCase( setting.ReferenceName )) == false )
                    {
                        DateTime? date = ServerFormats.FromTimeT( setting.StartTimeT );
                        if( date.HasValue )
                        {
                            alignedWithSource.Add(date.Value);
                        }
                    }
                }
                
                AddAnchoredVwapIndicatorsOnly( alignedWithSource, symbol );
            }
        }

        /// <summary>
        /// Coming from the Channel Skew column. This is how it lets us know we want to plot some indicators on the chart. 
        /// </summary>
        private void AddGoNoGoIfApplicable(RowData rowData)
        {
            // Only applicable if it's the Channel Skew column.
            var goNoGoColumnName = "Chart_AddGoNoGoIndicator";
            // Only a row carrying the Go/No-Go column adds the indicator, and it also switches the
            // chart type to OHLC.
            if (rowData == null || rowData.Data == null)
            {
                return;
            }

            if (!rowData.Data.ContainsKey(goNoGoColumnName))
            {
                return;
            }

            AddGoNoGoIndicator();
            ChartType = TIChartType.OHLC;

        }

        /// <summary>
        /// Public entry for loading a symbol. A symbol that is null, or empty after the listed
        /// characters are stripped, returns before any state is touched.
        /// </summary>
        public void SetTheSymbol( string symbol, RowData rowData = null )
        {
            if ( symbol != null )
            {
                // Strips whitespace and the other listed characters. Example: " AB\t" becomes
                // "AB".
                symbol = Regex.Replace (symbol, @"[\s\t\v\f\b\n\e\\r']", "");
            }
            if ( symbol == null || symbol.Equals( "" ) )
            {
                return;
            }
            // The replies to the requests below come on the connection's thread and are handed to
            // this window's thread only once it has a handle. A chart not shown yet has none, so a
            // quick reply would make the chart's window on the connection's thread, never painted.
            if (!IsHandleCreated)
                CreateHandle();

            // Each symbol load gets a new generation number, and replies tagged with an older one
            // are dropped, as GetHistoricalAiResponse does.
            ++_symbolGeneration;
            _invalidImageAnnotationLogKeys.Clear();
            _setSymbolStopwatch.Restart();
            ChartPerfLog.Log(this, "[SetTheSymbol] BEGIN prev=" + _symbol + " new=" + symbol);

            // Per-symbol state is cleared before the new symbol is assigned: trade data, earnings
            // dates, support/resistance lines, hidden and future points, real-time bar tracking
            // and the status line.
            _tradeData = null;

            _pastEarningsDate = null;
            _pastEarningsDateDecimal = null;

            _supportResistanceLines.Clear();
            _hiddenPricePoints.Clear();
            _futurePricePoints.Clear();
            _rightEdgeBarsFromCurrent = 0;
            _lastRealTimeTradeDate = null;
            _lastRealTimeTradePrice = null;
            _realTimeChartCreatingNewBar = false;
            ResetStatusLine();
            // Unsubscribing happens while Symbol still holds the old value, and subscribing
            // happens after it is replaced.
            UnsubscribeMarketDataClient();
            UnsubscribeMarketDataClientPlus();
            flowLayoutPanelStatusLine.Tag = null;

            Symbol = symbol;
            SubscribeMarketDataClient();
            ChartPerfLog.Log(this, $"[SetTheSymbol] Subscribed to {symbol} at +{_setSymbolStopwatch.ElapsedMilliseconds}ms");

            // The extra market data subscription is made only when an Advanced OEP view is open or
            // this is its pop-out.
            if (AdvancedOEPPopoutMode || AdvancedOEPOpen )
            {
                SubscribeMarketDataClientPlus();
            }
            RequestSmartStop();
            StartTopListDataFeed();
            RequestHistoricalAiTrades();
            HeartRequest request = new HeartRequest( Symbol, null, false);
            SendHeartStatusRequest(request);
            UpdateWindowTitle();
            _alertAnnotation = null;

            // Adds the AVWAP indicators saved for this symbol, skipping reference names already on
            // the chart.
            AddAvwapIndicatorFromUserSettings(symbol);

            LoadCompanyLogo(Symbol);

            if (rowData != null)
            { 
                rowData = rowData.Clone();
            }

            // We need this here for the scenario where a user is dragging a symbol to an open chart
            ChartPerfLog.Log(this, $"[SetTheSymbol] Calling DoOpenChart for {symbol} at +{_setSymbolStopwatch.ElapsedMilliseconds}ms");
            // DoOpenChart sends the chart data request; as the log line after it says, the reply
            // arrives later.
            DoOpenChart(rowData);
            ChartPerfLog.Log(this, $"[SetTheSymbol] END {symbol} at +{_setSymbolStopwatch.ElapsedMilliseconds}ms (server request sent, awaiting response)");
        }

        /// <summary>
        /// Tags the picture box with the symbol and loads the logo. The image location and the
        /// symbol's color are then passed to the browser bridge when one exists.
        /// </summary>
        private void LoadCompanyLogo(string symbolCode)
        {
            picLogoCompany.SizeMode = PictureBoxSizeMode.StretchImage;
            picLogoCompany.BackColor = System.Drawing.Color.Transparent;
            picLogoCompany.Tag = symbolCode;
            CompanyLogoManager.LoadCompanyLogo(picLogoCompany, symbolCode);
            _chartJSBridgeExcuteScript?.ExecuteCompanyLogoData(picLogoCompany.ImageLocation, CompanyLogoManager.ColorFromSymbol(symbolCode));
        }

        private void ResetStatusLine()
        {
            // Remove the existing labels
            foreach (var v in flowLayoutPanelStatusLine.Controls.Cast<Control>().Where(x =>x != _fillerLabel).ToList())
            {
                flowLayoutPanelStatusLine.Controls.Remove(v);
            }
            // The above didn't resize the label until the window is resized. Keep everything consistent by resetting its size.
            SetStatusLineHeight();
        }

        #region Historical AI Trades

        /// <summary>
        /// Cancels any outstanding request and empties the trade list, then sends a new
        /// ai_trade_history request. The request carries a context holding the symbol and
        /// generation it was made for, so its reply can be matched later.
        /// </summary>
        private void RequestHistoricalAiTrades()
        {
            CancelPreviousAiRequest();
            _historicalAiTrades.Clear();
            _historicalAiRequestCancelToken = new TalkWithServer.CancelToken();
            var context = new HistoricalAiRequestContext(Symbol, _symbolGeneration);

            object[] cmdAndArgs = {
                "command"           , "ai_feed_command",
                "subcommand"        , "ai_trade_history",
                "symbol"            , context.Symbol
            };
            _historicalAiRequest = TalkWithServer.CreateMessage(cmdAndArgs);
            _connectionMaster.SendManager.SendMessage(_historicalAiRequest, GetHistoricalAiResponse, false, context, _historicalAiRequestCancelToken);
        }

        private void CancelPreviousAiRequest()
        {
            // Cancels only when a token and a send manager both exist. Clearing the token means a
            // second call sends no cancel of its own.
            if (_historicalAiRequestCancelToken != null && _connectionMaster != null && _connectionMaster.SendManager != null)
            {
                _connectionMaster.SendManager.CancelMessage(_historicalAiRequestCancelToken);
                _historicalAiRequestCancelToken = null;
            }
        }

        /// <summary>
        /// Runs when the reply arrives and moves the work to the UI thread. The reply is used only
        /// if its generation and symbol, compared ignoring case, still match the chart; a stale
        /// reply is discarded.
        /// </summary>
        private void GetHistoricalAiResponse(byte[] body, object clientId)
        {
            var requestContext = clientId as HistoricalAiRequestContext;

            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                if (requestContext != null && 
                    requestContext.Generation == _symbolGeneration &&
                    string.Equals(requestContext.Symbol, Symbol, StringComparison.OrdinalIgnoreCase))
                {   
                    // A null body sends the request again, so each null reply for the current
                    // symbol causes one more request.
                    if (body == null)
                    {
                        // Null response: try again.
                        RequestHistoricalAiTrades();
                        return;
                    }

                    var response = XmlHelper.Node(XmlHelper.Get(body));

                    string type = XmlHelper.Property(response, "type", "");
                    int count = XmlHelper.Property(response, "count", 0);
                    // Only an ai_history reply with a positive count is parsed. Any other reply
                    // leaves the list empty, as RequestHistoricalAiTrades left it.
                    if (type == "ai_history" && count > 0)
                    {
                        // Read data into a list, add each one to the chart
                        var aiTradesCsv = new List<RowData>();
                        using (var reader = new StringReader(XmlHelper.Text(response)))
                        using (var csvReader = new CsvReader(reader, true))
                        {
                            // Rows with fewer fields than the header get empty strings instead of
                            // an error.
                            csvReader.MissingFieldAction = MissingFieldAction.ReplaceByEmpty;

                            while (csvReader.ReadNextRecord())
                            {
                                RowData row = GetRowData(csvReader);
                                // Inserting at index 0 reverses the CSV order, so the last row
                                // read ends up first.
                                aiTradesCsv.Insert(0, row);
                            }
                        }

                        // The parsed list replaces the field as a whole and is then drawn.
                        _historicalAiTrades = aiTradesCsv;
                        AddHistoricalAiTrades();
                    }
                }
            });
        }

        /// <summary>
        /// Draws nothing in the Advanced OEP pop-out or before the chart has been drawn. Primitive
        /// mode sends the live trade from _tradeData to the browser chart; otherwise each stored
        /// historical trade is drawn as arrows.
        /// </summary>
        private void AddHistoricalAiTrades()
        {
            if ( AdvancedOEPPopoutMode )
            {
                // We do not want this drawn on Advanced OEP pop-out. It'll display it twice, the actual chart, and the timeframe above
                return;
            }
            if (_chartDrawn)
            {
                if (PrimitiveMode)
                {
                    DisplayPrimitiveModeHistoricalAiTrade(_tradeData, _historicalAiTrades);
                }
                else
                {
                    // Clone this to avoid thread bugs that can occur while async things are adding trades
                    foreach (var trade in _historicalAiTrades.ToList())
                    {
                        DisplayHistoricalAiTrade(trade);
                    }
                }
            }
        }

        /// <summary>
        /// Display complete live trade taken from _tradeData on the chart, assumed to be the live _tradeData object
        /// </summary>
        private void DisplayPrimitiveModeHistoricalAiTrade(RowData tradeData, List<RowData> historicalAiTrades)
        {
            // Draws one entry price line on the browser chart from _tradeData, marked long only
            // when the "Long" field is exactly "true". Nothing is drawn when AI trades are hidden
            // or there is no trade data, and any exception is swallowed.
            if ( !_showAiTrades || tradeData == null )
            {
                return;
            }

            try
            {
                var entryTimeT = tradeData.GetAsDouble( "EntryDate", 0 );
                var entryPrice = tradeData.GetAsDouble( "EntryPrice", 0 );



                bool isLong = tradeData.GetAsString("Long", "") == "true";
                // A zero time or price, the defaults for a missing field, skips the drawing.
                if ( entryTimeT > 0 && entryPrice > 0 )
                {
                    MiscHelper.BeginInvokeIfRequired(this, delegate
                    {
                        var lolo = new List<DrawTradePriceAnnotationViewModel>
                        {

                            new DrawTradePriceAnnotationViewModel()
                            {
                                Name = "Trade_EntryPrice",
                                Color = Color.FromArgb(200, Color.Blue),
                                Label = GetEntryPriceLabelDisplay(entryPrice),
                                Y = entryPrice,
                                X = -999,
                                StartTimeT = entryTimeT,
                                IsLong = isLong
                            },
                        };
                        this._chartJSBridgeExcuteScript?.ExecuteDrawTradePriceAnnotations(lolo);
                    });
                }
            }
            catch (Exception)
            {
                // Unable to draw historical trade on chart
            }
        }

        /// <summary>
        /// A trade is drawn only when entry time, entry price, exit price and exit time are all
        /// positive; the 0 and -1 defaults make a missing field skip the trade. Each time becomes
        /// an X value, snapped to the nearest bar's X when one is found.
        /// </summary>
        private void DisplayHistoricalAiTrade(RowData trade)
        {
            if (!_showAiTrades)
            {
                return;
            }

            // Get the entry and exit prices+times
            var entryTime = trade.GetAsDouble("ENTRY_TIME", 0);
            var entryPrice = trade.GetAsDouble("ENTRY_PRICE", 0);
            var exitPrice = trade.GetAsDouble("EXIT_PRICE", -1);
            var exitTime = trade.GetAsDouble("EXIT_TIME", -1);
            if (entryTime > 0 && entryPrice > 0 && exitPrice > 0 && exitTime > 0)
            {
                // Convert to X values for the datapoints/arrows based on the date
                var entryTimeX = GetCurrentXValue(entryTime);
                var dataPoint = GetNearestBar(entryTimeX);
                entryTimeX = dataPoint?.XValue ?? entryTimeX;
                DateTime? entryDate = null;
                if (entryTime > 0) entryDate = ServerFormats.FromTimeT((long)entryTime);

                var exitTimeX = GetCurrentXValue(exitTime);
                var exitDate = GetNearestBar(exitTimeX);
                exitTimeX = exitDate?.XValue ?? exitTimeX;
                DateTime? exitTimeUpdate = null;
                if (exitTime > 0) exitTimeUpdate = ServerFormats.FromTimeT((long)exitTime);

                // For these trades the exit is moved to the market close of the entry day, snapped
                // to a bar when possible, and the exit price becomes the LAST field.
                if (RiskOnIsBetter(trade))
                {
                    // Ensure exit is the market close
                    exitTimeUpdate = GuiEnvironment.GetMarketCloseLocalTime(entryDate);
                    exitDate = GetNearestBar(GetCurrentXValue(ServerFormats.ToTimeT(exitTimeUpdate)));
                    if (exitDate != null)
                    {
                        exitTimeX = exitDate.XValue;
                    }
                    else
                    {
                        exitTimeX = GetCurrentXValue(ServerFormats.ToTimeT((DateTime)exitTimeUpdate));
                    }

                    exitPrice = trade.GetAsDouble("LAST", 0);
                }


                // Arrow placement touches chart1, so it is queued to the UI thread.
                MiscHelper.BeginInvokeIfRequired(this, delegate
                {
                    PlaceAiTradeArrows(trade, entryTimeX, exitTimeX, entryPrice, exitPrice, entryDate);
                });
            }
        }

        /// <summary>
        /// Places the entry arrow and, on intraday charts, the exit arrow. An annotation with the
        /// same tooltip is reused instead of added again, so redrawing the same trade does not
        /// stack copies; any exception skips the arrows.
        /// </summary>
        private void PlaceAiTradeArrows(RowData trade, double entryX, double exitX, double entryPrice, double exitPrice, DateTime? entryDate)
        {
            // Place AI Trade Arrow(s)
            try
            {
                bool isLong = (trade.GetAsInt("IS_LONG", 1) == 1);

                // Entry
                string toolTip = GetHistoricalAiTradeTooltip(trade, entryX, entryPrice);
                double entryYOffsetValue = GetAiArrowYPosition(entryX, entryPrice, isLong);

                // Reuse them if they're already drawn
                if (entryYOffsetValue != -1) // -1 is an invalid OHLC on this chart with a "rare" chance of signals
                {
                    // Reuse depends on the tooltip text: an ImageAnnotation with an equal ToolTip
                    // is updated in place.
                    var existingAnnotations = chart1.Annotations.ToList().Where(y => y.ToolTip == toolTip).OfType<ImageAnnotation>().ToList();
                    ImageAnnotation newAnnotation = new ImageAnnotation();
                    if (existingAnnotations.Count > 0)
                    {
                        newAnnotation = existingAnnotations.First();
                    }

                    newAnnotation.Image = GetNamedImageForHistoricalAiTrade(isLong, entryX, entryPrice);
                    newAnnotation.AxisX = _chartArea.AxisX;
                    newAnnotation.AxisY = _chartArea.AxisY2;
                    newAnnotation.X = GetAiArrowXPosition(newAnnotation.Image, entryX);
                    newAnnotation.Y = entryYOffsetValue;
                    newAnnotation.ToolTip = toolTip;
                    // Both arrows use the buytocover_light image's pixel size converted to axis
                    // units, so they scale with the current zoom.
                    newAnnotation.Width = GetAxisDistance(Resources.buytocover_light.Width, _chartArea.AxisX);
                    newAnnotation.Height = GetAxisDistance(Resources.buytocover_light.Height, _chartArea.AxisY2);
                    newAnnotation.IsSizeAlwaysRelative = false;
                    newAnnotation.ClipToChartArea = _chartArea.Name;
                    if (!chart1.Annotations.Contains(newAnnotation)) chart1.Annotations.Add(newAnnotation);

                    // Exit, not drawing on 1d chart
                    if (TimeframeIntraday())
                    {
                        string exitToolTip = GetHistoricalAiTradeTooltip(trade, entryX, exitPrice, false);
                        double exitYOffsetValue = GetAiArrowYPosition(exitX, exitPrice, isLong);

                        var exitExistingAnnotations = chart1.Annotations.ToList().Where(y => y.ToolTip == exitToolTip).OfType<ImageAnnotation>().ToList();
                        ImageAnnotation exitNewAnnotation = new ImageAnnotation();
                        if (exitExistingAnnotations.Count > 0)
                        {
                            exitNewAnnotation = exitExistingAnnotations.First();
                        }

                        exitNewAnnotation.Image = GetNamedImageForHistoricalAiTrade(isLong, entryX, entryPrice, false);
                        exitNewAnnotation.AxisX = _chartArea.AxisX;
                        exitNewAnnotation.AxisY = _chartArea.AxisY2;
                        exitNewAnnotation.X = GetAiArrowXPosition(exitNewAnnotation.Image, exitX);
                        exitNewAnnotation.Y = exitYOffsetValue;
                        exitNewAnnotation.ToolTip = exitToolTip;
                        exitNewAnnotation.Width = GetAxisDistance(Resources.buytocover_light.Width, _chartArea.AxisX);
                        exitNewAnnotation.Height = GetAxisDistance(Resources.buytocover_light.Height, _chartArea.AxisY2);
                        exitNewAnnotation.IsSizeAlwaysRelative = false;
                        exitNewAnnotation.ClipToChartArea = _chartArea.Name;
                        if (!chart1.Annotations.Contains(exitNewAnnotation)) chart1.Annotations.Add(exitNewAnnotation);
                    }

                }
            }
            catch(Exception)
            {
                // Arrows that cannot be placed are skipped
            }
        }

        /// <summary>
        /// Images whose name contains _BUY_TO_COVER_ or _SELL_ start at x; all others are shifted
        /// left by their own width so they end at x. Example: x = 100 with an image width of 0.4
        /// axis units places a buy arrow at 99.6.
        /// </summary>
        private double GetAiArrowXPosition(string imageName, double x, int imageWidth = -1)
        {
            if (imageWidth == -1)
            {
                imageWidth = Resources.buy_light.Width;
            }
            
            double imageWidthX = GetAxisDistance(imageWidth, _chartArea.AxisX);
            if (imageName.Contains("_BUY_TO_COVER_") || imageName.Contains("_SELL_"))
            {
                return x;
            }
            return x - imageWidthX;
        }

        /// <summary>
        /// Centers the arrow vertically on the price by subtracting half the buy_light image height
        /// in Y2 units. Example: price 50 with an image height of 0.2 units gives 49.9.
        /// </summary>
        private double GetAiArrowYPosition(double x, double entryPrice, bool isLong)
        {
            int imageHeight = Resources.buy_light.Height;
            double imageHeightY = GetAxisDistance(imageHeight, _chartArea.AxisY2);

            return entryPrice - (imageHeightY / 2);

        }

        #endregion // Historical AI Trades
    }
}
