/*
 * Hosts a Windows Forms TopListPanel inside a WPF tab through a WindowsFormsHost, and fills a
 * header of labels from events raised by the single-stock window. setSingleStockWindowInstance
 * must run first: it copies the window's controls and subscribes four window events. The
 * form-loaded event attaches the host and starts the list. Each top-list data event builds the
 * time text and then fills the header labels. Sector events choose the most specific
 * classification level for the panel, and price-action events are handed straight to it.
 * unLoadEventHandlers undoes those subscriptions, and the panel's own, and stops its feed.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.XML;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    /// <summary>
    /// Tab that hosts a Windows Forms TopListPanel of similar stocks above a header showing price,
    /// change, name and time. Most public members only pass through to that panel.
    /// </summary>
    public class SimilarTab : TabItem, IMasterWindowResize
    {
        /// <summary>
        /// Pixels taken off the window width before it is given to the grid, host and panel in
        /// onMasterWindowResize.
        /// </summary>
        const int SCROLL_BAR_OFFSET = 6;
        /// <summary>
        /// Height kept for the price and name header above the list, so the list never covers it.
        /// </summary>
        const int DATA_PANEL_HEIGHT = 61;
        WPF_SingleStock _mainWindow;

        /// <summary>
        /// Created with the tab, so the pass-through members reach a live panel even before the
        /// host is placed in the window at form load.
        /// </summary>
        WindowsFormsHost _host = new WindowsFormsHost();
        TopListPanel _tPanel = new TopListPanel();

        Grid _hostGrid;

        /// <summary>
        /// The competitor list is only refreshed from sector data when this equals 1; it is set
        /// from outside.
        /// </summary>
        int startSymbolTally = 0;

        Grid _dataPanel;
        StackPanel _pnlTopList;
        Label _lblPriceSimilar;
        Label _lblChangeDollarPercentSimilar;
        Label _lblCompanyNameSimilar;
        Label _lblTimeSimilar;
        Label _lblDateSimilar;

        /// <summary>
        /// Written by getTimeString and read by processUserNonchangeables within the same data
        /// event.
        /// </summary>
        string _timeString = "";


        public SimilarTab() : base()
        {
            
        }
        /// <summary>
        /// The value is stored as given. Any value other than 1 stops sector events from refreshing
        /// the competitor list.
        /// </summary>
        public void setStartSymbolTally(int startTally)
        {
            startSymbolTally = startTally;
        }

        /// <summary>
        /// Stores references to the window's controls instead of creating its own. Every
        /// subscription here has a matching removal in unLoadEventHandlers.
        /// </summary>
        public void setSingleStockWindowInstance(WPF_SingleStock instance)
        {
            _mainWindow = instance;
            _hostGrid = instance.hostGrid;
            _dataPanel = instance.dataPanel;
            _pnlTopList = instance.pnlTopList;
            _lblPriceSimilar = instance.lblPriceSimilar;
            _lblChangeDollarPercentSimilar = instance.lblChangeDollarPercentSimilar;
            _lblCompanyNameSimilar = instance.lblCompanyNameSimilar;
            _lblTimeSimilar = instance.lblTimeSimilar;
            _lblDateSimilar = instance.lblDateSimilar;

            _mainWindow.formLoadedEvent += new WPF_SingleStock.OnFormLoaded(_MaininWindow_formLoadedEvent);
            _mainWindow.receiveTopListDataEvent += new WPF_SingleStock.ReceiveTopListData(MainWindow_receiveTopListDataEvent);
            _mainWindow.subIndustryReceivedEvent += new WPF_SingleStock.OnSubindustryReceived(_mainWindow_subIndustryReceivedEvent);
            _mainWindow.onPriceActionDataReceived += new WPF_SingleStock.ReceivedPriceActionData(_mainWindow_onPriceActionDataReceived);
        }

        void MainWindow_receiveTopListDataEvent(TopListInfo metaData, RowData rowData, DateTime? start, DateTime? end, bool validDataReceived)
        {
            
            if (validDataReceived == true)
            {
                // The labels are made visible again here because an earlier invalid symbol may
                // have hidden them.
                _lblDateSimilar.Visibility = Visibility.Visible;
                _lblTimeSimilar.Visibility = Visibility.Visible;
                getTimeString(start, end);
                processUserNonchangeables(rowData);
            }
            else
            {
                // Only the date and time labels are hidden. Price, name and change keep their last
                // text until clearData runs.
                _lblDateSimilar.Visibility = Visibility.Hidden;
                _lblTimeSimilar.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Builds _timeString from end if present, otherwise start. The date format comes from
        /// config, with M/d/yyyy as the default. Any error in date formatting leaves only the time.
        /// </summary>
        void getTimeString(DateTime? start = null, DateTime? end = null)
        {
            StringBuilder timeOutput = new StringBuilder();
            String dateOutput = "";
            // The date label is blanked on every call and never filled here. The date text ends up
            // in _timeString, which the time label shows.
            _lblDateSimilar.Content = "";
            if (end != null)
            {
                timeOutput.Append(((DateTime)end).ToString(GuiEnvironment.AlertTimeShortFormat));
            }
            else if (start != null)
            {
                timeOutput.Append(((DateTime)start).ToString(GuiEnvironment.AlertTimeShortFormat));
            }

            if (start != null || end != null)
            {
                try
                {
                    // Reads the culture-specific TEXT property of the DATE_FORMAT config node,
                    // falling back to M/d/yyyy when it is missing.
                    string dateFormat = XmlHelper.PropertyForCulture(XmlHelper.Node(GuiEnvironment.XmlConfig, "DATE_FORMAT"), "TEXT", "M/d/yyyy");
                    if (dateFormat != null)
                    {
                        if (end != null)
                        {
                            dateOutput = ((DateTime)end).ToString(dateFormat);
                        }
                        else if (start != null)
                        {
                            dateOutput = ((DateTime)start).ToString(dateFormat);
                        }
                    }
                    else
                        dateOutput = "";
                }
                catch { }
            }
            // With no start or end this is a single space. The string is read later in
            // processUserNonchangeables, so it must be built first.
            _timeString = timeOutput.ToString() + " " + dateOutput;
        }

        /// <summary>
        /// The six values go to the panel unchanged, in the same order.
        /// </summary>
        void _mainWindow_onPriceActionDataReceived(double ry, double rv, double fcp, double r10D, double r3mo, double r6mo)
        {
            _tPanel.setPriceActionData(ry, rv, fcp, r10D, r3mo, r6mo);
        }

        /// <summary>
        /// Example: subIndustry "" and industry "Banks" select INDUSTRY with "Banks". If all five
        /// are "", SECTOR is chosen with an empty string. Emptiness is tested before trimming, so a
        /// level made only of spaces counts as present.
        /// </summary>
        void _mainWindow_subIndustryReceivedEvent(string subIndustry, string industry, string industryGroup, string subSector, string sector)
        {
            string rawSectorString;
            TopListPanel.Sector sectorValue;
            // Picks the most specific non-empty level, in the order sub-industry, industry,
            // industry group, sub-sector, sector. All empty falls back to sector. Every level is
            // passed to the panel, trimmed, either way.
            if (subIndustry != "")
            {
                rawSectorString = subIndustry;
                sectorValue = TopListPanel.Sector.SUB_INDUSTRY;
            }
            else if (subIndustry == "" && industry != "")
            {
                rawSectorString = industry;
                sectorValue = TopListPanel.Sector.INDUSTRY;
            }
            else if (industry == "" && industryGroup != "")
            {
                rawSectorString = industryGroup;
                sectorValue = TopListPanel.Sector.INDUSTRY_GROUP;
            }
            else if (industryGroup == "" && subSector != "")
            {
                rawSectorString = subSector;
                sectorValue = TopListPanel.Sector.SUB_SECTOR;
            }
            else
            {
                rawSectorString = sector;
                sectorValue = TopListPanel.Sector.SECTOR;
            }    

            // The level strings are trimmed, but rawSectorString keeps any surrounding spaces.
            _tPanel.setRawSectorDataStrings(sector.Trim(), subSector.Trim(), industryGroup.Trim(), industry.Trim(), subIndustry.Trim());
            if (startSymbolTally == 1)
            {
                _tPanel.onNewDataForCompetitorSymbol(rawSectorString, sectorValue);
            }
        }

        /// <summary>
        /// beginToplist also runs from startTopList, so the list can be restarted without another
        /// form-loaded event.
        /// </summary>
        void _MaininWindow_formLoadedEvent(double mainWindowWidth)
        {
            // The host is added only once the form has loaded, because the panel container comes
            // from the window.
            _host.Child = _tPanel;
            _pnlTopList.Children.Add(_host);
            _tPanel.beginToplist();
        }

        /// <summary>
        /// After this call the panel receives no further window events and its feed is stopped. The
        /// host stays in the window.
        /// </summary>
        public void unLoadEventHandlers()
        {
            _mainWindow.formLoadedEvent -= new WPF_SingleStock.OnFormLoaded(_MaininWindow_formLoadedEvent);
            _mainWindow.receiveTopListDataEvent -= new WPF_SingleStock.ReceiveTopListData(MainWindow_receiveTopListDataEvent);
            _mainWindow.subIndustryReceivedEvent -= new WPF_SingleStock.OnSubindustryReceived(_mainWindow_subIndustryReceivedEvent);
            _mainWindow.onPriceActionDataReceived -= new WPF_SingleStock.ReceivedPriceActionData(_mainWindow_onPriceActionDataReceived);
            // Stops the panel's own handlers and its feed, as well as this tab's subscriptions.
            _tPanel.unLoadEventHandlers();
            stopToplistData();
        }

        public string getConfigString()
        {
            return _tPanel.getConfig();
        }

        public void startTopList()
        {
            _tPanel.beginToplist();
        }

        /// <summary>
        /// Fills the header from one row: price, company name with exchange and symbol, the time
        /// text built just before, and the dollar and percent change.
        /// </summary>
        void processUserNonchangeables(RowData rowData)
        {
            // The size is reset to 36 before measuring, so a price shrunk for an earlier symbol is
            // measured again at full size.
            _lblPriceSimilar.FontSize = 36;
            // "***" is the unavailable marker from getDoubleString and is shown as blank.
            _lblPriceSimilar.Content = DetailsTab.getDoubleString(rowData, "c_Price", 2) == "***" ? "" : DetailsTab.getDoubleString(rowData, "c_Price", 2);
            // A price wider than 141 units at size 36 is shrunk to 24 and pushed down 10 to stay
            // aligned.
            if (DetailsTab.getTextLength(_lblPriceSimilar.Content.ToString(), _lblPriceSimilar) > 141)
            {
                _lblPriceSimilar.FontSize = 24;
                _lblPriceSimilar.Margin = new Thickness(0, 10, 0, 0);
            }
            else
            {
                _lblPriceSimilar.FontSize = 36;
                _lblPriceSimilar.Margin = new Thickness(0, 0, 0, 0);
            }

            // With name N, exchange E and symbol S, the label reads "N (E:S)". The symbol comes
            // from the window, not from the row.
            string exchangeString = CommonAlertFields.GetExchange(rowData, "");
            string symbol = _mainWindow.getCurrentSymbol();
            string exchangeSymbol = "(" + exchangeString + ":" + symbol + ")";
            _lblCompanyNameSimilar.Content = ((CommonAlertFields.GetCompanyName(rowData, "")) + " " + exchangeSymbol);
            
            _lblTimeSimilar.Content = (_timeString);
            // Dollars are parsed as decimal with the invariant culture. Percent uses
            // ServerFormats.TryParse.
            decimal changeInDollars = 0;
            double changeInPercent = 0;
            // Both change fields must be present and parse, or the change label keeps its previous
            // text and colour.
            if (rowData.Data.ContainsKey("c_FCP") && rowData.Data.ContainsKey("c_FCD") && ServerFormats.TryParse(rowData.GetAsString("c_FCP", ""), out changeInPercent) && decimal.TryParse(rowData.GetAsString("c_FCD", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out changeInDollars))
            {
                System.Windows.Media.Brush colorChange;
                string symbol2 = "";
                if (changeInDollars > 0)
                {
                    // Only gains get a "+ " prefix. Losses carry their own minus sign from
                    // formatting. Example: 1.234 gives "+ 1.23 (0.50%)".
                    symbol2 = "+ ";
                    colorChange = System.Windows.Media.Brushes.Green;
                }
                else if (changeInDollars < 0)
                {
                    colorChange = System.Windows.Media.Brushes.Red;
                }
                else
                {
                    colorChange = System.Windows.Media.Brushes.Black;
                }
                // Math.Round with no mode rounds halves to even, and "#,0.00" adds group
                // separators. Example: -1234.567 dollars and -1.234 percent give "-1,234.57
                // (-1.23%)" in red. Zero gives "0.00 (0.00%)" in black.
                string changeD = symbol2 + Math.Round(changeInDollars, 2).ToString("#,0.00");
                string changeP = " (" + (Math.Round(changeInPercent, 2)).ToString("0.00") + "%)";
                _lblChangeDollarPercentSimilar.Content = changeD + changeP;
                _lblChangeDollarPercentSimilar.Foreground = colorChange;
            }
        }

        /// <summary>
        /// Leaves the time and date labels as they are. Their text is replaced on the next valid
        /// data event.
        /// </summary>
        void clearLabelData()
        {
            _lblCompanyNameSimilar.Content = "";
            _lblChangeDollarPercentSimilar.Content = "";
            _lblPriceSimilar.Content = "";
        }

        /// <summary>
        /// Example: host height 400 gives the list 339. A height under 61 gives 0.
        /// </summary>
        public void onMasterWindowResize(SizeChangedEventArgs e)
        {
            if (_hostGrid == null)
            {
                return;
            }
            _hostGrid.HorizontalAlignment = HorizontalAlignment.Left;

            // The list gets the host height minus the fixed 61 of the data panel, with a floor of
            // 0.
            double heightForPanel = _hostGrid.Height - DATA_PANEL_HEIGHT;
            if (heightForPanel < 0)
                heightForPanel = 0;
            _pnlTopList.Height = heightForPanel;

            // Example: width 500 gives 494 to all three. Width 4 is used as it is, so it never
            // goes negative.
            if ((int)e.NewSize.Width >= SCROLL_BAR_OFFSET)
            {
                // Grid, host and panel share one width so the Windows Forms control fills the WPF
                // area.
                _hostGrid.Width = _host.Width = _tPanel.Width = (int)e.NewSize.Width - SCROLL_BAR_OFFSET;
            }
            else
            {
                _hostGrid.Width = _host.Width = _tPanel.Width = (int)e.NewSize.Width;
            }
        }

        /// <summary>
        /// Only the panel is told. The header labels change on the next top-list data event.
        /// </summary>
        public void setCurrentSymbol(string symbol)
        {
            _tPanel.setCurrentSymbol(symbol);
        }

        public TopListPanel getTopListPanel()
        {
            return _tPanel;
        }

        public void setSymbolLinking(bool symbolLinkingEnabled)
        {
            _tPanel.setSymbolLinking(symbolLinkingEnabled);
        }

        public void setValidSymbolStatus(bool value)
        {
            _tPanel.setValidSymbolStatus(value);
        }

        public void setOutsideMarketHours(bool value)
        {
            _tPanel.setOutsideMarkeHours(value);
        }

        public bool getValidSymbolStatus()
        {
            return _tPanel.getValidSymbolStatus();
        }

        /// <summary>
        /// Also called from unLoadEventHandlers. It can be called on its own to stop the feed while
        /// keeping the subscriptions.
        /// </summary>
        public void stopToplistData()
        {
            _tPanel.stopTopListData();
        }


        public void setViewModeOnRestore(TopListPanel.ViewMode vM)
        {
            _tPanel.setViewModeOnRestore(vM);
        }

        public TopListPanel.ViewMode getViewMode()
        {
            return _tPanel.getViewMode();
        }

        
        /// <summary>
        /// Clears the panel's rows and the price, name and change labels together. Time and date
        /// are left untouched.
        /// </summary>
        public void clearData()
        {
            _tPanel.clearData();
            clearLabelData();
        }

        public void duplicate()
        {
            _tPanel.duplicate();
        }

        /// <summary>
        /// Returns whatever node the panel produces for the given description.
        /// </summary>
        public XmlNode saveGridColumnForDuplication(XmlNode description)
        {
            return _tPanel.saveGridColumnForDuplication(description);
        }

        public void setPriceActionNode(XmlNode node)
        {
            _tPanel.setPriceActionNode(node);
        }

        public void setCompetitorNode(XmlNode node)
        {
            _tPanel.setCompetitorNode(node);
        }

        public string getSubindustryString()
        {
            return _tPanel.getSubindustryString();
        }

        public void setSubindustryOnRestore(string s)
        {
            // The string goes to the panel unchecked, for use when a saved layout is restored.
            _tPanel.setSubindustryOnRestore(s);
        }

        public bool getLocalSortEnabled()
        {
            return _tPanel.getLocalSortEnabled();
        }

        public void setLocalSortEnabled(bool value)
        {
            _tPanel.setLocalSortEnabled(value);
        }

        public string getLocalSortCode()
        {
            return _tPanel.getLocalSortCode();
        }

        public void setLocalSortCode(string code)
        {
            _tPanel.setLocalSortCode(code);
        }

        public string getLocalSortType()
        {
            return _tPanel.getLocalSortType();
        }

        public void setLocalSortType(TopListSortType t)
        {
            _tPanel.setLocalSortType(t);
        }

        public void updateColumnListStateOnLostFocus()
        {
            _tPanel.updateColumnListStateOnLostFocus();
        }

    }

}
