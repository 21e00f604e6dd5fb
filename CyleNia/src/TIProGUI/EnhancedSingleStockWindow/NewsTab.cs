/*
 * Fills the single-stock window's news grid for the current symbol. After
 * setSingleStockWindowInstance wires it to the window, a valid top-list row starts a GoogleNews
 * query built from the company name, symbol and exchange. The newsReceived callback turns the
 * returned items into NewsData rows. The shared _data collection is bound to the grid once the
 * form loads, and it is only changed while _syncLock is held. That lock is also registered with
 * WPF so the binding can follow changes made off the UI thread. An overlay is shown whenever there
 * is nothing to list.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{

    public class NewsTab : TabItem, IMasterWindowResize
    {
        WPF_SingleStock _mainWindow;
        DataGrid _newsDataGrid;
        Grid _newsGrid;
        Border _dataOverLay;
        GoogleNews _googleNews;
      
        /// <summary>
        /// Subtracted from the new width in onMasterWindowResize; see the example there.
        /// </summary>
        const int SCROLL_BAR_OFFSET = 14;

        ObservableCollection<NewsData> _data = new ObservableCollection<NewsData>();
        readonly object _syncLock = new object();

        public NewsTab() : base()
        {
            
        }

        /// <summary>
        /// Must run before any of the window's events fire: it caches the window's controls, reads
        /// the excluded news sources from GuiEnvironment once, and subscribes the three handlers
        /// that unLoadEventHandlers removes.
        /// </summary>
        public void setSingleStockWindowInstance(WPF_SingleStock instance)
        {
            // Registering the lock lets the bound DataGrid accept collection changes raised on
            // other threads, provided they happen under _syncLock, as every Clear and Add in this
            // class does.
            System.Windows.Data.BindingOperations.EnableCollectionSynchronization(_data, _syncLock);
            _googleNews = new GoogleNews();
            _mainWindow = instance;
            _newsGrid = instance.newsGrid;
            _newsDataGrid = _mainWindow.newsDataGrid;
            _dataOverLay = _mainWindow.NewsDataOverlay;
            _googleNews.ExcludedNewsSources = GuiEnvironment.ExcludedNewsSources;
            _mainWindow.receiveTopListDataEvent += new WPF_SingleStock.ReceiveTopListData(MainWindow_receiveTopListDataEvent);
            _mainWindow.formLoadedEvent += new WPF_SingleStock.OnFormLoaded(_MaininWindow_formLoadedEvent);
            _googleNews.newsReceived += new GoogleNews.NewsReceived(_googleNews_newsReceived);
        }

        /// <summary>
        /// Removing with fresh delegate instances works because delegates compare equal by target
        /// and method.
        /// </summary>
        public void unLoadEventHandlers()
        {
            _mainWindow.receiveTopListDataEvent -= new WPF_SingleStock.ReceiveTopListData(MainWindow_receiveTopListDataEvent);
            _mainWindow.formLoadedEvent -= new WPF_SingleStock.OnFormLoaded(_MaininWindow_formLoadedEvent);
            _googleNews.newsReceived -= new GoogleNews.NewsReceived(_googleNews_newsReceived);
        }

        /// <summary>
        /// The binding waits until the form has loaded; rows added to _data before then appear once
        /// it is bound.
        /// </summary>
        void _MaininWindow_formLoadedEvent(double mainWindowWidth)
        {
            _newsDataGrid.ItemsSource = _data;
        }

        void MainWindow_receiveTopListDataEvent(TopListInfo metaData, RowData rowData, DateTime? start, DateTime? end, bool validDataReceived)
        {
            
            if (validDataReceived == true)
            {
                // The exchange stays NONE unless the company name is missing, in which case the
                // symbol becomes the query text and the exchange is resolved.
                GoogleNews.Exchange exch = GoogleNews.Exchange.NONE;
                string exchange = CommonAlertFields.GetExchange(rowData, "c_D_Exch").ToUpper();
                string companyName = CommonAlertFields.GetCompanyName(rowData, "c_D_Name").ToUpper();
                companyName = sanitizeCompanyName(companyName);
                // ARCA and PINK are folded into NYSE and OTC so getExchange can map them.
                if (exchange == "ARCA") exchange = "NYSE";
                if (exchange == "PINK") exchange = "OTC";
                string symbol = _mainWindow.getCurrentSymbol();
                // A missing name shows up as the uppercased field key; sanitizing leaves that text
                // unchanged, so this test still matches.
                if (companyName == "C_D_NAME")
                {
                    companyName = symbol;
                    exch = getExchange(exchange);
                }
                
                _googleNews.GetNewsAsync(companyName, exch, symbol);
            }
            else
            {
                // Invalid data clears the grid and shows the overlay.
                lock (_syncLock)
                {
                    doShowEmptyOverlay(true);
                    _data.Clear();
                }
            }
        }

        void _googleNews_newsReceived(GoogleNews.ItemNews[] newsDetails)
        {
            string symbol = _mainWindow.getCurrentSymbol();
            lock (_syncLock)
            {
                // If the grid already lists news for the current symbol, a non-empty batch for
                // that symbol or an empty batch is ignored and the existing rows stay. In every
                // other case the old rows are removed before anything new is added.
                if (newsDetails.Length > 0 && newsDetails[0].Symbol == symbol && _data.Count > 0 && _data[0].Symbol == symbol) return;
                if (newsDetails.Length == 0 && _data.Count > 0 && _data[0].Symbol == symbol) return;
                _data.Clear();
            }
            
            if (newsDetails.Length == 0)
            {
                doShowEmptyOverlay(true);
                return;
            }
            doShowEmptyOverlay(false);
            
            postNewsItems(newsDetails);
        }

        /// <summary>
        /// Uppercases the name, drops commas and periods, and keeps space-separated words up to the
        /// first INC, LTD, CORP or LP. Example: 'Acme Corp., Ltd.' becomes 'ACME CORP LTD', the
        /// loop stops at CORP, and 'ACME' is returned. An empty name returns an empty string.
        /// </summary>
        string sanitizeCompanyName(string cName)
        {
            cName = cName.ToUpper();
            string sanitized_cName = cName.Replace(",","").Replace(".", "");
            string finalName = "";
            string[] splitstrings = sanitized_cName.Split(' ');
            for (int count = 0; count < splitstrings.Length; count++)
            {
                if (splitstrings[count] != "INC" && splitstrings[count] != "LTD" && splitstrings[count] != "CORP" && splitstrings[count] != "LP")
                {
                    finalName += splitstrings[count] + " ";
                }
                else
                {
                    break;
                }
            }
            return finalName.Trim();
        }

        public void onMasterWindowResize(SizeChangedEventArgs e)
        {
            if (_newsGrid == null)
            {
                return;
            }
            _newsGrid.HorizontalAlignment = HorizontalAlignment.Left;
            // Widths below the offset are used as they are, so the result never goes negative.
            // Example: 500.7 truncates to 500 and gives 486, while 10 stays 10.
            if ((int)e.NewSize.Width >= SCROLL_BAR_OFFSET)
            {
                _newsGrid.Width = (int)e.NewSize.Width - SCROLL_BAR_OFFSET;
            }
            else
            {
                _newsGrid.Width = (int)e.NewSize.Width;
            }
        }

        /// <summary>
        /// Each item becomes one row, and its source text is prefixed with the formatted date, as
        /// in 'date - source'.
        /// </summary>
        void postNewsItems(GoogleNews.ItemNews[] news)
        {
            lock (_syncLock)
            {
                for (int count = 0; count < news.Length; count++)
                {
                    NewsData _NewsData = new NewsData();
                    _NewsData.Id = news[count].item_id;
                    _NewsData.Title = news[count].title;

                    string s = checkDateFormat(news[count].PubDate);
                    _NewsData.PubDate = s;
                    _NewsData.NewsSource = _NewsData.PubDate + " - " + news[count].NewsSource;
                    _NewsData.Link = news[count].link;
                    _NewsData.Date = news[count].Date;
                    _NewsData.Symbol = news[count].Symbol;
                    _data.Add(_NewsData);
                }

                if (_data.Count > 0)
                {
                    NewsData first = _data.FirstOrDefault();
                    // The scroll is queued on the UI thread because this method can run off it;
                    // the captured first row is the one scrolled into view.
                    this.Dispatcher.InvokeAsync(() => _newsDataGrid.ScrollIntoView(first));
                }
            }

        }

        GoogleNews.Exchange getExchange(string exch)
        {
            switch (exch)
            {
                case "NYSE":
                    return GoogleNews.Exchange.NYSE;
                case "NASD":
                    return GoogleNews.Exchange.NASDAQ;
                case "OTC":
                    return GoogleNews.Exchange.OTC;
            }
            return GoogleNews.Exchange.NONE;
        }

        /// <summary>
        /// Items dated on the same day as ServerFormats.Now show only month/day/year; other dates
        /// use DateTime's default current-culture formatting.
        /// </summary>
        string checkDateFormat(DateTime date)
        {
            string s = "";
            if (date.Date == ServerFormats.Now.Date)
            {
                s = date.ToString("MM/dd/yyyy");
            }
            else
            {
                s = date.ToString();
            }
            return s;
        }

        void doShowEmptyOverlay(bool value)
        {

            // Queued asynchronously on the dispatcher so callers on any thread can use it; Hidden
            // keeps the overlay's layout space instead of collapsing it.
            this.Dispatcher.InvokeAsync(() =>
            {
                if (value)
                    _dataOverLay.Visibility = Visibility.Visible;
                else
                    _dataOverLay.Visibility = Visibility.Hidden;
            });
        }
    }
}
