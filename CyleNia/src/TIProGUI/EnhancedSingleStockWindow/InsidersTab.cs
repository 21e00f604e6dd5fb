/*
 * Fills an insider-trading tab of a single-stock window from trade lists that the window raises.
 * It does not build its own controls: it borrows the grid, pie chart, overlay and summary labels
 * of a WPF_SingleStock instance. setSingleStockWindowInstance must be called first. It registers
 * for formLoadedEvent, whose handler builds the pie palettes and subscribes to the data, top-list
 * and transaction-filter events. Received trades are kept in _iTrades. The grid is rebuilt by
 * populateGrid when the filter selection updates, and HistoryMonthlyDataCalculator tallies 30, 90
 * and 365 day windows for the labels and pie. _data is shared with the grid under _syncLock, while
 * chart and label changes are queued on the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using DataVisualization = System.Windows.Controls.DataVisualization;
using InsiderTransactionType = CyleNia.ZenbeLio.InsiderTrade.InsiderTransactionType;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    /// <summary>
    /// Tab whose visible content lives on the owning WPF_SingleStock window; the fields below hold
    /// references to that window's controls.
    /// </summary>
    public class InsidersTab : TabItem, IMasterWindowResize
    {
        private WPF_SingleStock _mainWindow;
        private EnhancedSingleStockWindow _eWin;
        private DataVisualization.Charting.Chart _insiderPieChart;
        private DataGrid _insidersDataGrid;
        private DataVisualization.ResourceDictionaryCollection _emptySeriesPalette;
        private DataVisualization.ResourceDictionaryCollection _pieSeriesPalette;
        private Border _dataOverLay;

        /// <summary>
        /// Suffixes _1, _3 and _12 are the 30, 90 and 365 day windows that updateHistoricalData
        /// writes into.
        /// </summary>
        private Label _itrades_1, _itrades_3, _itrades_12, _buys_1, _buys_3, _buys_12, _sells_1, _sells_3, _sells_12;
        private Label _totShares_1, _totShares_3, _totShares_12, _shrsBought_1, _shrsBought_3, _shrsBought_12, _shrsSold_1, _shrsSold_3, _shrsSold_12;

        private string _id = "";
        /// <summary>
        /// Lock handed to WPF through EnableCollectionSynchronization, so every change to _data
        /// from any thread must hold it.
        /// </summary>
        private readonly object _syncLock = new object();

        /// <summary>
        /// Grid rows for the current symbol only; sell-side rows carry negated share counts.
        /// </summary>
        private ObservableCollection<InsiderData> _data = new ObservableCollection<InsiderData>();
        /// <summary>
        /// Pie slices, changed only inside Dispatcher callbacks in updatePieChartData.
        /// </summary>
        public ObservableCollection<PiePoint> _pieData = new ObservableCollection<PiePoint>();
        /// <summary>
        /// Last full trade list received; filter changes re-filter this list rather than waiting
        /// for new data.
        /// </summary>
        protected List<InsiderTrade> _iTrades = new List<InsiderTrade>();

        public InsidersTab() : base()
        {
        }

        public void onMasterWindowResize(SizeChangedEventArgs e)
        {
        }

        public void setId(string value)
        {
            this._id = value;
        }

        public void setSingleStockWindowInstance(WPF_SingleStock instance)
        {
            // Registered before the grid is bound so that WPF reads _data under _syncLock while
            // handlers add and clear rows off the UI thread.
            System.Windows.Data.BindingOperations.EnableCollectionSynchronization(_data, _syncLock);
            _mainWindow = instance;
            // Makes this tab the binding source for the window's XAML.
            _mainWindow.DataContext = this;

            // Grid, chart and overlay are the window's own named controls; the first grid column's
            // date binding then gets a format from getLocaleDateFormat.
            _insidersDataGrid = _mainWindow.insidersDataGrid;
            _insiderPieChart = _mainWindow.insiderPieChart;
            ((DataGridTextColumn)_insidersDataGrid.Columns[0]).Binding.StringFormat = getLocaleDateFormat();
            _dataOverLay = _mainWindow.DataOverlay;

            _itrades_1 = _mainWindow.itrades_1;
            _itrades_3 = _mainWindow.itrades_3;
            _itrades_12 = _mainWindow.itrades_12;
            _buys_1 = _mainWindow.buys_1;
            _buys_3 = _mainWindow.buys_3;
            _buys_12 = _mainWindow.buys_12;
            _sells_1 = _mainWindow.sells_1;
            _sells_3 = _mainWindow.sells_3;
            _sells_12 = _mainWindow.sells_12;
            _totShares_1 = _mainWindow.totShares_1;
            _totShares_3 = _mainWindow.totShares_3;
            _totShares_12 = _mainWindow.totShares_12;
            _shrsBought_1 = _mainWindow.shrsBought_1;
            _shrsBought_3 = _mainWindow.shrsBought_3;
            _shrsBought_12 = _mainWindow.shrsBought_12;
            _shrsSold_1 = _mainWindow.shrsSold_1;
            _shrsSold_3 = _mainWindow.shrsSold_3;
            _shrsSold_12 = _mainWindow.shrsSold_12;

            // Labels start blank and stay so until updateHistoricalData runs.
            _itrades_1.Content = ""; _itrades_3.Content = ""; _itrades_12.Content = "";
            _buys_1.Content = ""; _buys_3.Content = ""; _buys_12.Content = "";
            _sells_1.Content = ""; _sells_3.Content = ""; _sells_12.Content = "";
            _totShares_1.Content = ""; _totShares_3.Content = ""; _totShares_12.Content = "";
            _shrsBought_1.Content = ""; _shrsBought_3.Content = ""; _shrsBought_12.Content = "";
            _shrsSold_1.Content = ""; _shrsSold_3.Content = ""; _shrsSold_12.Content = "";

            // Palettes, ItemsSource bindings and the data subscriptions are deferred to this
            // handler.
            _mainWindow.formLoadedEvent += _MaininWindow_formLoadedEvent;
        }

        /// <summary>
        /// Builds a numeric date format from the current culture's separator, keeping only whether
        /// the day comes before the month. A MonthDayPattern like "d MMMM" with separator "/"
        /// yields "dd/MM/yyyy"; one like "MMMM d" yields "MM/dd/yyyy".
        /// </summary>
        private string getLocaleDateFormat()
        {
            string sDateFormat = "";
            var ci = System.Globalization.CultureInfo.CurrentCulture;
            var dtf = ci.DateTimeFormat;
            // Only the first character of MonthDayPattern decides the order; any pattern not
            // starting with 'd' falls to month-first.
            string sShortDatePattern = dtf.MonthDayPattern;
            string dateSeperator = dtf.DateSeparator;
            // check to see if date is before months
            if (sShortDatePattern.Substring(0, 1).Equals("d"))
            {
                sDateFormat = "dd" + dateSeperator + "MM" + dateSeperator + "yyyy";
            }
            else
            {
                sDateFormat = "MM" + dateSeperator + "dd" + dateSeperator + "yyyy";
            }
            return sDateFormat;
        }

        /// <summary>
        /// Runs when the window reports it has loaded; the width argument is not used here.
        /// </summary>
        private void _MaininWindow_formLoadedEvent(double mainWindowWidth)
        {
            _pieSeriesPalette = new DataVisualization.ResourceDictionaryCollection();
            _emptySeriesPalette = new DataVisualization.ResourceDictionaryCollection();

            Brush buyBrush = new SolidColorBrush(Colors.ForestGreen);
            Brush sellBrush = new SolidColorBrush(Colors.DarkRed);
            Brush emptyBrush = new SolidColorBrush(Color.FromRgb(208, 208, 208));  
            Style internalStyle_buy = new Style(typeof(DataVisualization.Charting.PieDataPoint));
            Style internalStyle_sell = new Style(typeof(DataVisualization.Charting.PieDataPoint));
            Style internalStyle_empty = new Style(typeof(DataVisualization.Charting.PieDataPoint));
            // FindResource throws if "PieDataPointStyle" cannot be found from this tab.
            internalStyle_empty.BasedOn = (Style)FindResource("PieDataPointStyle");

            internalStyle_buy.Setters.Add(new Setter(Control.BackgroundProperty, buyBrush));
            internalStyle_sell.Setters.Add(new Setter(Control.BackgroundProperty, sellBrush));
            internalStyle_empty.Setters.Add(new Setter(Control.BackgroundProperty, emptyBrush));
            ResourceDictionary buyDataPoint = new ResourceDictionary();
            ResourceDictionary sellDataPoint = new ResourceDictionary();
            ResourceDictionary emptyDataPoint = new ResourceDictionary();

            buyDataPoint.Add("DataPointStyle", internalStyle_buy);
            sellDataPoint.Add("DataPointStyle", internalStyle_sell);
            emptyDataPoint.Add("DataPointStyle", internalStyle_empty);

            // Order matters: updatePieChartData adds the buy point first and the sell point
            // second, so they take the green and red entries in turn.
            _pieSeriesPalette.Add(buyDataPoint);
            _pieSeriesPalette.Add(sellDataPoint);
            _emptySeriesPalette.Add(emptyDataPoint);

            var _mTag = _mainWindow.Tag;
            // Filtering is wired only when the window's Tag is an EnhancedSingleStockWindow;
            // otherwise _eWin stays null and no filter updates arrive.
            if (_mTag is EnhancedSingleStockWindow)
            {
                _eWin = (EnhancedSingleStockWindow)_mTag;
                _eWin.onTransactionSelectedUpdate += _eWin_onTransactionSelectedUpdate;
            }

            _insidersDataGrid.ItemsSource = _data;
            _insiderPieChart.Palette = _pieSeriesPalette;
            ((DataVisualization.Charting.PieSeries)_insiderPieChart.Series[0]).ItemsSource = _pieData;
            _mainWindow.onInsiderDataReceived += _mainWindow_onInsiderDataReceived;
            _mainWindow.receiveTopListDataEvent += MainWindow_receiveTopListDataEvent;
            // Starts the pie in its zero state: one grey slice labelled "Sell 0".
            updatePieChartData(null);
            
        }

        /// <summary>
        /// Rebuilds the grid from _iTrades whenever the selected transaction types change. For
        /// example, selecting [Buy] shows only Buy trades, while an empty selection shows every
        /// stored trade.
        /// </summary>
        private void _eWin_onTransactionSelectedUpdate(List<InsiderTrade.InsiderTransactionType> selectedItems)
        {
            if (selectedItems.Count > 0)
            {

                // Filtering runs on the stored list, so the grid can be refiltered without new
                // data.
                List<InsiderTrade> iTrades = getFilteredResults(selectedItems, _iTrades);
                lock (_syncLock)
                {
                    _data.Clear();
                }
                populateGrid(iTrades);
            }
            else
            {
                _data.Clear();
                populateGrid(_iTrades);
            }
            
        }

        /// <summary>
        /// Only an invalid top-list result matters here: it blanks the grid, pie and labels and
        /// shows the overlay.
        /// </summary>
        private void MainWindow_receiveTopListDataEvent(TopListInfo metaData, RowData rowData, DateTime? start, DateTime? end, bool validDataReceived)
        {
            if (!validDataReceived)
            {
                lock (_syncLock)
                {
                    doShowEmptyOverlay(true);
                    updatePieChartData(null);
                    _data.Clear();
                    clearHistoricalLabels();
                }
            }
        }

        /// <summary>
        /// Chooses between keeping, clearing or awaiting grid rows by comparing the new list's
        /// first symbol and the grid's first row with the window's current symbol.
        /// </summary>
        private void _mainWindow_onInsiderDataReceived(List<InsiderTrade> iData, string id)
        {
            lock (_syncLock)
            {
                // Stored copy is replaced in every case, including a list whose first trade is for
                // another symbol, which matches no branch below.
                _iTrades = new List<InsiderTrade>(iData);
                var symbol = _mainWindow.getCurrentSymbol();

                // Grid already shows the current symbol, so only the overlay is hidden and the
                // rows are left as they are.
                if (iData.Count > 0 && iData[0].Symbol == _mainWindow.getCurrentSymbol() &&
                _data.Count > 0 && _data[0].Symbol == _mainWindow.getCurrentSymbol())
                {
                    doShowEmptyOverlay(false);
                    return;
                }
                else if (iData.Count > 0 && iData[0].Symbol == _mainWindow.getCurrentSymbol())
                {
                    // Data for the current symbol while the grid is empty or shows another symbol:
                    // rows are cleared and _eWin is asked for its filters. In this class
                    // populateGrid runs only from _eWin_onTransactionSelectedUpdate, so the grid
                    // refills through that path.
                    doShowEmptyOverlay(false);
                    _data.Clear();
                    if (_eWin != null)
                    {
                        _eWin.fetchSelectedFilters();
                    }
                }
                else if (iData.Count == 0 && _data.Count > 0 && _data[0].Symbol != _mainWindow.getCurrentSymbol())
                {
                    // No trades and the grid still holds another symbol's rows: everything is
                    // reset.
                    doShowEmptyOverlay(true);
                    _data.Clear();
                    updatePieChartData(null);
                    clearHistoricalLabels();
                    return;
                }
                else if (iData.Count == 0)
                {
                    // No trades and the grid is empty or already on the current symbol: the
                    // overlay is shown and rows are kept.
                    doShowEmptyOverlay(true);
                    return;
                }
            }         
        }

        /// <summary>
        /// Turns trades into grid rows and refreshes the summary labels and pie. The calculators
        /// tally the whole passed list, so labels reflect the active filter.
        /// </summary>
        private void populateGrid(List<InsiderTrade> iData)
        {

            int numberOfBuys = 0;
            int numberOfSells = 0;
            int numberOfTransactions = 0;
            // Day counts are the look-back windows behind the _1, _3 and _12 labels.
            HistoryMonthlyDataCalculator oneMonth = new HistoryMonthlyDataCalculator(30);
            HistoryMonthlyDataCalculator threeMonth = new HistoryMonthlyDataCalculator(90);
            HistoryMonthlyDataCalculator year = new HistoryMonthlyDataCalculator(365);
            oneMonth.addInsiderTrade(iData);
            threeMonth.addInsiderTrade(iData);
            year.addInsiderTrade(iData);
            // An empty list adds no rows, so labels and pie are reset here instead.
            if (iData.Count == 0)
            {
                clearHistoricalLabels();
                updatePieChartData(null);
            }

            foreach (var trade in iData)
            {
                InsiderData _insiderData = new InsiderData();
                _insiderData.Date = trade.Date;
                _insiderData.FilerName = trade.FilerName;
                _insiderData.OwnershipType = trade.OwnershipType.ToString();
                _insiderData.PriceFrom = trade.PriceFrom;
                _insiderData.PriceTo = trade.PriceTo;
                _insiderData.RelationshipType = getRelationAbbreviation(trade.RelationshipType.ToString());
                _insiderData.Shares = trade.Shares;
                _insiderData.Symbol = trade.Symbol;
                _insiderData.TotalSharesOwned = trade.TotalSharesOwned;
                _insiderData.TransactionType = getTransactionAbbreviation(trade.TransactionType.ToString());

                var tText = trade.TransactionType.ToString();
                // Sell-side types get negative shares in the grid, e.g. a 500-share Sell shows as
                // -500, while the calculators keep positive totals.
                if (tText == "Sell" || tText == "DispositionNonOpenMarket" || tText == "AutomaticSell")
                {
                    numberOfSells++;
                    _insiderData.Shares = _insiderData.Shares * -1;

                }
                if (tText == "Buy" || tText == "AcquisitionNonOpenMarket" || tText == "AutomaticBuy")
                {
                    numberOfBuys++;
                }
                numberOfTransactions++;

                //add data
                lock (_syncLock)
                {
                    // Rows for any symbol other than the window's current one are skipped,
                    // although they still count in numberOfTransactions and in the calculators.
                    if (_insiderData.Symbol == _mainWindow.getCurrentSymbol())
                    {
                        _data.Add(_insiderData);
                        // Pie is refreshed once, when the last trade in the list is reached and
                        // matches the current symbol; it uses the 365 day totals.
                        if (numberOfTransactions == iData.Count)
                        {
                            updatePieChartData(year);
                        }
                        // Labels are queued for every added row, each time with the same final
                        // calculator totals.
                        updateHistoricalData(oneMonth, threeMonth, year);
                    }
                }
            }
        }

        /// <summary>
        /// Visibility is set on the UI thread, so callers on other threads can call this directly.
        /// </summary>
        private void doShowEmptyOverlay(bool value)
        {
            this.Dispatcher.InvokeAsync(() =>
            {
                if (value)
                {
                    _dataOverLay.Visibility = Visibility.Visible;
                }
                else
                {
                    _dataOverLay.Visibility = Visibility.Hidden;
                }
            });
        }

        /// <summary>
        /// Concatenates per-type matches in selection order, so output is grouped by type rather
        /// than by date. For example, selecting [Sell, Buy] lists every Sell before any Buy, and a
        /// type listed twice adds its trades twice.
        /// </summary>
        private List<InsiderTrade> getFilteredResults(List<InsiderTrade.InsiderTransactionType> selected, List<InsiderTrade> trades)
        {
            List<InsiderTrade> filtered = new List<InsiderTrade>();
            foreach (InsiderTrade.InsiderTransactionType t in selected)
            {
                List<InsiderTrade> fltrd = trades.Where(x => x.TransactionType.Equals(t)).ToList();
                filtered.AddRange(fltrd);
            }
            return filtered;
        }

        /// <summary>
        /// With a calculator, slices come from its SharesBought and SharesSold; without one, from
        /// the buy and sell arguments, which default to zero. The whole update is queued on the
        /// Dispatcher.
        /// </summary>
        private void updatePieChartData(HistoryMonthlyDataCalculator calculator, int buy = 0, int sell = 0)
        {
            this.Dispatcher.InvokeAsync(() =>
            {
                // Non-empty defaults are overwritten in both branches below.
                string buyText = " ", sellText = " "; 

                if (calculator == null)
                {
                    buyText = "Buy " + buy.ToString();
                    sellText = "Sell " + sell.ToString();
                }
                else
                {
                    buy = calculator.SharesBought;
                    sell = calculator.SharesSold;
                    buyText = "Buy " + getSmarterFormattedValue(buy);
                    sellText = "Sell " + getSmarterFormattedValue(sell);
                }

                _pieData.Clear();
                // With no shares either way a pie would have nothing to draw, so a single
                // placeholder slice of value 1 is shown with the grey palette and the sell label.
                if (buy == 0 && sell == 0)
                {
                    _pieData.Clear();
                    _insiderPieChart.Palette = _emptySeriesPalette;
                    _pieData.Add(new PiePoint()
                    {
                        BuyOrSell = sellText,
                        Value = 1,                      
                    });
                    _insiderPieChart.LegendStyle = (Style)FindResource("customLegendWidth");
                    return;
                }
                else
                {
                    _insiderPieChart.Palette = _pieSeriesPalette;
                }

                // Buy then sell, matching the green then red order of _pieSeriesPalette.
                _pieData.Add(new PiePoint()
                {
                    BuyOrSell = buyText,
                    Value = buy
                }) ;
                _pieData.Add(new PiePoint()
                {
                    BuyOrSell = sellText,
                    Value = sell
                });                             
                // Series source is reassigned after the palette swap to the same collection.
                _insiderPieChart.LegendStyle = (Style)FindResource("normalLegendWidth"); 
                ((DataVisualization.Charting.PieSeries)_insiderPieChart.Series[0]).ItemsSource = _pieData;
                ((DataVisualization.Charting.PieSeries)_insiderPieChart.Series[0]).DataContext = _pieData;
            });
        }

        /// <summary>
        /// Shortens share counts with two decimals and a suffix: 950 gives "950", 1500 gives
        /// "1.50K", 2500000 gives "2.50M", 3000000000 or more gives a "B" value. Negative numbers
        /// fall in the first branch unchanged.
        /// </summary>
        private string getSmarterFormattedValue(int val)
        {
            double value = (double) val;
            string formattedValue = "";
            if (value < 1000)
            {
                formattedValue = value.ToString();
            }
            else if (value < 1000000)
            {
                double dblVal = (double)value / 1000;
                // "f2" uses the current culture's decimal separator.
                formattedValue = String.Format("{0:f2}", dblVal) + "K";
            }
            else if (value < 1000000000)
            {
                double dblVal = (double)value / 1000000;
                formattedValue = String.Format("{0:f2}", dblVal) + "M";
            }
            else
            {
                double dblVal = (double)value / 1000000000;
                formattedValue = String.Format("{0:f2}", dblVal) + "B";
            } 
            return formattedValue;
        }

        /// <summary>
        /// Copies each calculator's six totals into the 18 labels on the UI thread.
        /// </summary>
        private void updateHistoricalData(HistoryMonthlyDataCalculator oneMonth, HistoryMonthlyDataCalculator threeMonth, HistoryMonthlyDataCalculator year)
        {
            this.Dispatcher.InvokeAsync(() =>
            {
                _itrades_1.Content = oneMonth.TotalInsiderTrades;
                _itrades_3.Content = threeMonth.TotalInsiderTrades;
                _itrades_12.Content = year.TotalInsiderTrades;
                _buys_1.Content = oneMonth.NumberOfBuys;
                _buys_3.Content = threeMonth.NumberOfBuys;
                _buys_12.Content = year.NumberOfBuys;
                _sells_1.Content = oneMonth.NumberOfSells;
                _sells_3.Content = threeMonth.NumberOfSells;
                _sells_12.Content = year.NumberOfSells;
                _totShares_1.Content = oneMonth.TotalShares;
                _totShares_3.Content = threeMonth.TotalShares;
                _totShares_12.Content = year.TotalShares;
                _shrsBought_1.Content = oneMonth.SharesBought;
                _shrsBought_3.Content = threeMonth.SharesBought;
                _shrsBought_12.Content = year.SharesBought;
                _shrsSold_1.Content = oneMonth.SharesSold;
                _shrsSold_3.Content = threeMonth.SharesSold;
                _shrsSold_12.Content = year.SharesSold;
            });
        }

        /// <summary>
        /// Chained assignment sets all 18 labels to an empty string in one queued call.
        /// </summary>
        public void clearHistoricalLabels()
        {
            this.Dispatcher.InvokeAsync(() =>
            {
                _itrades_1.Content = _itrades_3.Content = _itrades_12.Content =
                _buys_1.Content = _buys_3.Content = _buys_12.Content =
                _sells_1.Content = _sells_3.Content = _sells_12.Content =
                _totShares_1.Content = _totShares_3.Content = _totShares_12.Content =
                _shrsBought_1.Content = _shrsBought_3.Content = _shrsBought_12.Content =
                _shrsSold_1.Content = _shrsSold_3.Content = _shrsSold_12.Content = "";
            });
        }

        /// <summary>
        /// Shortens enum names for the grid; any name not listed, such as "Buy" or "Sell", is
        /// returned unchanged.
        /// </summary>
        private string getTransactionAbbreviation(string trns)
        {
            string formatted = trns;
            switch (trns)
            {
                case "AutomaticSell":
                    formatted = "AS";
                    break;
                case "AutomaticBuy":
                    formatted = "AB";
                    break;
                case "DispositionNonOpenMarket":
                    formatted = "D";
                    break;
                case "AcquisitionNonOpenMarket":
                    formatted = "A";
                    break;
                case "OptionExecute":
                    formatted = "OE";
                    break;
                case "Unknown":
                    formatted = "U";
                    break; 
            }
            return formatted;
        }
        /// <summary>
        /// Only "BeneficialOwner10Percent" is shortened; other relationship names pass through.
        /// </summary>
        private string getRelationAbbreviation(string rel)
        {
            string formatted = rel;
            if (rel == "BeneficialOwner10Percent")
            {
                formatted = "BenOwn10";
            }
            return formatted;
        }

        /// <summary>
        /// Detaches every handler this tab registered; _mainWindow is dereferenced, so this needs
        /// setSingleStockWindowInstance to have run.
        /// </summary>
        public void unLoadEventHandlers()
        {
            _mainWindow.formLoadedEvent -= _MaininWindow_formLoadedEvent;
            _mainWindow.onInsiderDataReceived -= _mainWindow_onInsiderDataReceived;
            _mainWindow.receiveTopListDataEvent -= MainWindow_receiveTopListDataEvent;
            if (_eWin != null)
            {
                _eWin.onTransactionSelectedUpdate -= _eWin_onTransactionSelectedUpdate;
            }
        }

    }

    /// <summary>
    /// One pie slice: a legend label and a share count, raising PropertyChanged only when a value
    /// actually changes.
    /// </summary>
    public class PiePoint : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private string _buyOrSell;
        private int _value;

        public string BuyOrSell
        {
            get { return _buyOrSell; }
            set
            {
                if (_buyOrSell != value)
                {
                    _buyOrSell = value;
                    OnPropertyChanged("BuyOrSell");
                }
            }
        }

        public int Value
        {
            get { return _value;}
            set
            {
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged("Value");
                }
            }
        }

        /// <summary>
        /// Copy-free null check; a handler removed between the check and the call is not guarded
        /// against.
        /// </summary>
        private void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }           
        }
    }

    /// <summary>
    /// Accumulates counts and share totals for trades inside a look-back window of a given number
    /// of days. Totals only grow: each addInsiderTrade call adds to what earlier calls tallied.
    /// </summary>
    public class HistoryMonthlyDataCalculator
    {
        int _insiderTrades, _numberOfBuys, _numberOfSells, _totalShares, _sharesBought, _sharesSold;
        int _lookBackInDays;

        public HistoryMonthlyDataCalculator(int lookBack)
        {
            _lookBackInDays = lookBack;
        }


        public int TotalInsiderTrades
        {
            get { return _insiderTrades; }
        }
        public int NumberOfBuys
        {
            get { return _numberOfBuys; }
        }
        public int NumberOfSells
        {
            get { return _numberOfSells; }
        }
        public int TotalShares
        {
            get { return _totalShares; }
        }
        public int SharesBought
        {
            get { return _sharesBought; }
        }
        public int SharesSold
        {
            get { return _sharesSold; }
        }
        /// <summary>
        /// Each trade dated on or after the cutoff is tallied; older trades are ignored.
        /// </summary>
        public void addInsiderTrade(List<InsiderTrade> iTrades)
        {
            foreach (var trade in iTrades)
            {
                var dt = trade.Date;
                // Cutoff is recomputed for every trade from ServerFormats.Now minus the look-back
                // days.
                DateTime OneMonthBack = ServerFormats.Now.AddDays(-_lookBackInDays);
                // Time of day is dropped, so the whole cutoff day counts. For example, at 14:00 on
                // the 31st with 30 days, the cutoff is midnight on the 1st.
                OneMonthBack = new DateTime(OneMonthBack.Year, OneMonthBack.Month, OneMonthBack.Day, 0, 0, 0);

                

                if (OneMonthBack <= trade.Date)
                    tallyData(trade);
            }
        }
        
        /// <summary>
        /// Only buy-side and sell-side types count; OptionExecute, Unknown and trades with no share
        /// count change nothing.
        /// </summary>
        private void tallyData(InsiderTrade trade)
        {
            var tText = trade.TransactionType.ToString();
            if (tText == "Sell" || tText == "DispositionNonOpenMarket" || tText == "AutomaticSell")
            {
                if (trade.Shares != null)
                {
                    _numberOfSells++;
                    _insiderTrades++;
                    _sharesSold = _sharesSold + trade.Shares.Value;
                    // TotalShares is gross volume: a 100-share buy and a 40-share sell give
                    // TotalShares 140, SharesBought 100, SharesSold 40 and two trades.
                    _totalShares = _totalShares + trade.Shares.Value;
                }                
            }
            if (tText == "Buy" || tText == "AcquisitionNonOpenMarket" || tText == "AutomaticBuy")
            {
                if (trade.Shares != null)
                {
                    _numberOfBuys++;
                    _insiderTrades++;
                    _sharesBought = _sharesBought + trade.Shares.Value;
                    _totalShares = _totalShares + trade.Shares.Value;
                }
            }
        }
    }
}
