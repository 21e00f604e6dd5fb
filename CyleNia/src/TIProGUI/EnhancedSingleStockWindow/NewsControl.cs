/*
 * Shows the news headlines for the parent window's current symbol as a scrollable grid of
 * NewsArticle cards. When the parent raises its top-list data event, the exchange and company name
 * are read from the row, and StartNewsRequest asks NewsManager for news unless the symbol and name
 * are unchanged and the refresh interval has not passed. NewsReceived filters each response to the
 * current symbol and, on the UI thread, clears the panel, shows a message for exchange-traded
 * products and builds cards through PostNewsItems and AddNewsArticle. Card positions come from a
 * cursor of _leftPos, _topPos and _prevArticleHeight, which PerformResize replays over every card
 * when the panel size, column mode or font size changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;

using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.MiscSupport;
using CyleNia.XML;
using System.ComponentModel.Design;
using Facebook;
using CefSharp.WinForms;
using System.CodeDom.Compiler;
using System.Security.Cryptography.X509Certificates;
using static CyleNia.ZenbeLio.NewsManager;
using static CyleNia.TIProGUI.StringExtensions;
using static CyleNia.ZenbeLio.GoogleNews;
using TimeZoneConverter;
using Newtonsoft.Json;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    public partial class NewsControl : UserControl
    {
        /// <summary>
        /// Must be an EnhancedSingleStockDockWindow; the constructor and several handlers cast it
        /// and would throw otherwise.
        /// </summary>
        private Form _parentForm;
        private NewsManager _newsManager;
        private bool _singleColumn;
        /// <summary>
        /// Set while cards are added or laid out, so pnlArticles_Resize doesn't start a second
        /// layout pass in the middle.
        /// </summary>
        private bool _dontResize = false;
        /// <summary>
        /// Height of the tallest card in the current row; the next row starts this far plus
        /// VERTICAL_SPACE below the current top.
        /// </summary>
        private int _prevArticleHeight = 0;

        const int HORIZONTAL_SPACE = 5;
        const int VERTICAL_SPACE = 5;

        /// <summary>
        /// Every article of the current batch, including ones hidden by the language filter;
        /// UpdateFontSize rebuilds the cards from it.
        /// </summary>
        private List<NewsData> _data = new List<NewsData>();

        //Current position to print the next article
        private int _leftPos = HORIZONTAL_SPACE;
        private int _topPos = VERTICAL_SPACE;

        /// <summary>
        /// AddNewsArticle never makes a multi-column card narrower than this, while PerformResize
        /// only keeps cards at least _minimumArticleWidth wide.
        /// </summary>
        int _standardArticleWidth = 450;
        int _minimumArticleWidth = 50;

        string _currentCompanyName;
        GoogleNews.Exchange _currentSearchExchange;

        string _currentSymbol;

        /// <summary>
        /// Set true when a response marks the symbol as an exchange-traded product;
        /// StartNewsRequest then stops requesting until SymbolChange resets it.
        /// </summary>
        private bool? _isETP = null;

        /// <summary>
        /// False until the first refresh interval has passed once; after that, repeat requests wait
        /// for the regular interval instead.
        /// </summary>
        private bool _hasCompletedFirstRefresh = false;

        private DateTime? _lastNewsRequested = null;

        /// <summary>
        /// Title point size for the selected font size, two points apart per step; any other value
        /// falls back to the normal 9.75.
        /// </summary>
        private float TITLE_LABEL_FONT_SIZE
        {
            get
            {
                switch(_selectedSize)
                {
                    case FontSize.SMALL:
                        return 7.75f;
                    case FontSize.NORMAL:
                        return 9.75f;
                    case FontSize.LARGE:
                        return 11.75f;
                    default:
                        return 9.75f;
                }
            }
        }

        private float SOURCE_LABEL_FONT_SIZE
        {
            get
            {
                switch (_selectedSize)
                {
                    case FontSize.SMALL:
                        return 6.25f;
                    case FontSize.NORMAL:
                        return 8.25f;
                    case FontSize.LARGE:
                        return 10.25f;
                    default:
                        return 8.25f;
                }
            }
        }
        FontSize _selectedSize = FontSize.NORMAL;

        /// <summary>
        /// These settings are read once when the control is built. A limit of -1, the default,
        /// turns the language filter off; otherwise a title may hold at most that many non-English
        /// characters.
        /// </summary>
        private int _nonEnglishAsciiLimit = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "NEWS"), "NON_ENGLISH_ASCII_LIMIT"), "VALUE", -1);
        /// <summary>
        /// When enabled, titles rejected by the language filter are written to a text file on the
        /// desktop.
        /// </summary>
        private bool _printOmittedArticlesEnabled = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "NEWS"), "PRINT_OMITTED_ARTICLES"), "ENABLED", false);
        private string _newsNotAvailableMessage = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "NEWS"), "NEWS_NOT_AVAILABLE_MESSAGE"), "VALUE", "News not available for ETFs and ETNs");

        private bool _closingControl = false;

        public NewsControl(Form parentForm, int standardArticleWidth, int minimumArticleWidth)
        {
            _parentForm = parentForm;
            _standardArticleWidth = standardArticleWidth;
            _minimumArticleWidth = minimumArticleWidth;
            InitializeComponent();

            lblETP.Text = _newsNotAvailableMessage;

            pnlArticles.AutoScroll = false;
            pnlArticles.HorizontalScroll.Maximum = 0;
            pnlArticles.VerticalScroll.Visible = false;
            pnlArticles.AutoScroll = true;

            ((EnhancedSingleStockDockWindow)_parentForm).receiveTopListDataEvent +=
            new EnhancedSingleStockDockWindow.ReceiveTopListData(MainWindow_receiveTopListDataEvent);

            // The NewsManager sends through the connection master's SendManager and is given the
            // NEWS_USE_WEBENDPOINT flag and NEWS_WEBENDPOINT_URL from the global settings.
            IConnectionMaster connectionMaster = GuiEnvironment.FindConnectionMaster("");
            bool webEndPoint = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.GlobalSettings, "NEWS_USE_WEBENDPOINT"), "VALUE", false);
            string websiteUrl = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.GlobalSettings, "NEWS_WEBENDPOINT_URL"), "VALUE", "");
            _newsManager = new NewsManager(connectionMaster.SendManager, webEndPoint, websiteUrl);
            

            _newsManager.NewsReceived += NewsReceived;
        }

        public void UnLoadEventHandlers()
        {
            // Call this before the control goes away. The flag makes StartNewsRequest return from
            // then on, and both handlers are detached so neither the parent nor NewsManager calls
            // in any more.
            _closingControl = true;

            ((EnhancedSingleStockDockWindow)_parentForm).receiveTopListDataEvent -=
            new EnhancedSingleStockDockWindow.ReceiveTopListData(MainWindow_receiveTopListDataEvent);

            _newsManager.NewsReceived -= NewsReceived;

        }

        public void SymbolChange(string symbol)
        {
            // A new symbol, compared ignoring case, resets the ETP flag and the refresh timing so
            // the next top-list event requests news at once; the panel is cleared on the UI
            // thread.
            if (!symbol.EqualsIgnoreCase(_currentSymbol))
            {
                _isETP = null;
                _lastNewsRequested = null;
                _hasCompletedFirstRefresh = false;

                MiscHelper.BeginInvokeIfRequired(this, () =>
                {
                    ClearArticles();
                });
            }
        }

        private void MainWindow_receiveTopListDataEvent(TopListInfo metaData, RowData rowData, DateTime? start, DateTime? end, bool validDataReceived)
        {
            if (validDataReceived)
            {
                // The exchange is mapped to a code GetExchange knows, e.g. ARCA counts as NYSE and
                // PINK as OTC, and anything unrecognised gives All.
                _currentSearchExchange = Exchange.All;
                string exchange = CommonAlertFields.GetExchange(rowData, "c_D_Exch").ToUpper();

                string companyName = CommonAlertFields.GetCompanyName(rowData, "c_D_Name").ToUpper();
                companyName = SanitizeCompanyName(companyName);

                if (exchange == "ARCA")
                    exchange = "NYSE";

                if (exchange == "PINK")
                    exchange = "OTC";

                _currentSearchExchange = GetExchange(exchange);

                string symbol = ((EnhancedSingleStockDockWindow)_parentForm).MainCurrentSymbol;

                // If the name comes back equal to the upper-cased field code, the symbol stands in
                // for the company name.
                if (companyName == "C_D_NAME")
                    companyName = symbol;

                StartNewsRequest(symbol, companyName);    
            }
            else
            {
                //Clear companynews
                MiscHelper.BeginInvokeIfRequired(this, () =>
                {
                    ClearArticles();
                });
            }
        }

        private void StartNewsRequest(string symbol, string companyName)
        {
            // Both intervals are in seconds, defaulting to 30 for the first refresh and 300
            // afterwards; an empty or non-numeric setting leaves the interval null, which turns
            // that refresh off.
            int? firstRefreshTime = null;
            string firstRefreshTimeSetting = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.GlobalSettings, "NEWS_FIRSTREFRESH_SECONDS"), "VALUE", "30");
            if (!String.IsNullOrEmpty(firstRefreshTimeSetting))
            {
                if (int.TryParse(firstRefreshTimeSetting, out int timeSetting))
                    firstRefreshTime = timeSetting;
            }

            int? refreshTime = null;
            string refreshTimeSetting = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.GlobalSettings, "NEWS_REFRESH_SECONDS"), "VALUE", "300");
            if (!String.IsNullOrEmpty(refreshTimeSetting))
            {
                if (int.TryParse(refreshTimeSetting, out int timeSetting))
                    refreshTime = timeSetting;
            }

            bool exceededRefreshTime = false;
            if (_lastNewsRequested != null)
            {
                // Example: the same symbol arrives 45 seconds after the last request; 45 is more
                // than the first-refresh 30, so the request repeats, and after that repeats wait
                // for more than 300 seconds.
                var elapsedTime = DateTime.Now - _lastNewsRequested.Value;

                int? timeOutSetting = _hasCompletedFirstRefresh ? refreshTime: firstRefreshTime;
                if (timeOutSetting != null && elapsedTime.TotalSeconds > timeOutSetting.Value)
                {
                    exceededRefreshTime = true;
                    if (!_hasCompletedFirstRefresh)
                        _hasCompletedFirstRefresh = true;
                }
            }

            // Nothing is requested once the control is closing, for a known exchange-traded
            // product, or without both a symbol and a company name.
            if (_closingControl)
                return;

            if (_isETP != null && _isETP.Value == true)
                return;

            if (string.IsNullOrWhiteSpace(symbol) || string.IsNullOrWhiteSpace(companyName))
                return;

            bool isSameSymbol = symbol.EqualsIgnoreCase(_currentSymbol) && companyName.EqualsIgnoreCase(_currentCompanyName);
            // The same symbol and name, compared ignoring case, are requested again only after the
            // interval has passed.
            if (isSameSymbol && !exceededRefreshTime)
                return;

            _currentSymbol = symbol;
            _currentCompanyName = companyName;
            _lastNewsRequested = DateTime.Now;

            // The reply arrives later through the NewsReceived handler.
            _newsManager.RequestNews(_currentSymbol, _currentCompanyName, true /*searchCache*/);

            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                // A refresh of the same symbol keeps the current cards on screen until
                // NewsReceived replaces them.
                if (!isSameSymbol)
                {
                    ClearArticles();
                }
            });
        }
        /// <summary>
        /// May run off the UI thread; items are filtered to the current symbol here, and the panel
        /// is rebuilt on the UI thread through BeginInvokeIfRequired.
        /// </summary>
        private void NewsReceived(NewsItemsResponseModel newsResponse)
        {
            //Only add headlines for the requested symbol
            List<NewsItem> newsDetails = newsResponse.Items.HasAny() ?
                newsResponse.Items.Where(x => x.Symbol.EqualsIgnoreCase(_currentSymbol)).ToList() : new List<NewsItem>();
            
            //Parse on the GUI thread
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                // Each response replaces the whole panel; an ETP response shows the not-available
                // message in front of the panel and sets _isETP so no more requests go out for
                // this symbol.
                ClearArticles();

                if (newsResponse.IsETP)
                {
                    _isETP = true;
                    lblETP.Visible = true;
                    lblETP.BringToFront();
                }
                else
                {
                    lblETP.Visible = false;
                }

                string mainwindowSymbol = ((EnhancedSingleStockDockWindow)_parentForm).MainCurrentSymbol;

                //Don't print anything twice
                if (newsDetails.Count > 0 && newsDetails[0].Symbol == mainwindowSymbol)
                {
                    if (_data.Count > 0 && _data[0].Symbol == mainwindowSymbol) //ignore the same symbol but without headlines
                        return;
                }
                else if (newsDetails.Count == 0 && _data.Count > 0 && _data[0].Symbol == mainwindowSymbol) //Another case where we are ignoring duplicates
                {
                    return;
                }

                //Now all articles have arrived, we can print them in order
                PostNewsItems(newsDetails);

                // If the parent asked for a focus check and another window held focus, focus goes
                // back to that window while the application is active, and the flag is cleared so
                // this happens once.
                if (((EnhancedSingleStockDockWindow)_parentForm).checkFocus && (((EnhancedSingleStockDockWindow)_parentForm).focusWindowHandle != ((EnhancedSingleStockDockWindow)_parentForm).thisWindowHandle))
                {
                    IntPtr focusHandle = ((EnhancedSingleStockDockWindow)_parentForm).focusWindowHandle;
                    if (GuiEnvironment.ApplicationIsActivated())
                    {
                        GuiEnvironment.SetForegroundWindow(focusHandle);
                    }
                    ((EnhancedSingleStockDockWindow)_parentForm).checkFocus = false;
                }
            });
        }

        /// <summary>
        /// Drops commas and periods, upper-cases, and keeps the words up to and including the first
        /// corporate suffix; e.g. "Acme Corp., Class A" becomes "ACME CORP CLASS A" and then "ACME
        /// CORP". A name without a suffix keeps all its words.
        /// </summary>
        private string SanitizeCompanyName(string cName)
        {
            string cNameUpper = cName.Replace(",", "").ToUpper().Replace(".", "");
            string result = "";
            string[] cNameComponents = cNameUpper.Split(' ');
            for (int i = 0; i < cNameComponents.Length; i++)
            {
                if (cNameComponents[i] != "INC" && cNameComponents[i] != "LTD" && cNameComponents[i] != "CO" && cNameComponents[i] != "CORP" && cNameComponents[i] != "LLC" && cNameComponents[i] != "LLP" && cNameComponents[i] != "LP" && cNameComponents[i] != "PLC" && cNameComponents[i] != "SA")
                {
                    result += cNameComponents[i] + " ";
                }
                else
                {
                    result += cNameComponents[i];
                    break;
                }
            }
            return result.Trim();
        }

        private void PostNewsItems(List<NewsItem> news)
        {
            // Panel resizes are ignored while cards are added; a single PerformResize then lays
            // them all out.
            _dontResize = true;
            var omissions = new List<NewsData>();

            for (var index = 0; index < news.Count; index++)
            {
                var data = new NewsData
                {
                    Id = news[index].ItemId,
                    Title = news[index].Title,
                    PubDate = CheckDateFormat(news[index].PubDate), //articles will never be from 'today' but change the display if they are
                    Link = news[index].Link,
                    Date = news[index].Date,
                    Symbol = news[index].Symbol
                };

                // The card's source line is the publication date text, a dash and the source name.
                data.NewsSource = data.PubDate + " - " + news[index].NewsSource;
                // Every article goes into _data whether or not it passes the filter, so font
                // changes can rebuild the cards from the full list.
                _data.Add(data);

                // A limit of -1 shows every article; otherwise only titles that pass
                // IsMostlyEnglish get a card, and the rest are collected as omissions.
                if (_nonEnglishAsciiLimit > -1)
                {
                    if (IsMostlyEnglish(data.Title))
                    {
                        AddNewsArticle(data);
                    }
                    else
                    {
                        omissions.Add(data);
                    }
                }
                else if (_nonEnglishAsciiLimit == -1)
                {
                    AddNewsArticle(data);
                }
            }

            _dontResize = false;
            PerformResize();

            // print omitted articles if enabled and there are any
            if (_printOmittedArticlesEnabled && omissions.Count > 0)
            {
                PrintOmissions(omissions);
            }
        }

        /// <summary>
        /// Punctuation and symbols above code 127 that don't count against a title in
        /// IsMostlyEnglish.
        /// </summary>
        private static readonly HashSet<char> CommonSymbols = new HashSet<char>
        {
            '’', '‘', '“', '”', '–', '—', '™', '©', '®', '°', 'µ', '·', '•', '£', '€', '¢', '¥', '¤', '¹', '²', '³', '¼', '½', '¾', '×', '÷', '¬', '±', '‰', '¿', '¡', '§', '¶', 'ß', 'æ', 'œ', 'Å', 'Ø', '«', '»',
        };
    
        /// <summary>
        /// Counts characters above 127 that are neither in CommonSymbols nor emoji, and passes the
        /// title if that count is at most the limit. Example: with a limit of 3, a title with four
        /// Cyrillic letters fails, while one with curly quotes and an em dash passes.
        /// </summary>
        private bool IsMostlyEnglish(string input)
        {
            int nonEnglish = 0;
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                if (c < 0 || c > 127)
                {
                    if (char.IsSurrogatePair(input, i))
                    {
                        // A surrogate pair is checked as one code point and counted at most once.
                        if (!IsEmoji(char.ConvertToUtf32(input, i)))
                        {
                            nonEnglish++;
                        }
                        // Skips the low surrogate that was just checked as part of the pair.
                        i++;
                    }
                    else if (!CommonSymbols.Contains(c) && !IsEmoji(c))
                    {
                        nonEnglish++;
                    }
                }
            }
            return nonEnglish <= _nonEnglishAsciiLimit;
        }

        /// <summary>
        /// True when the code point falls in one of six symbol and emoji ranges; single characters
        /// are passed in as their char value.
        /// </summary>
        private bool IsEmoji(int cp)
        {
            // https://www.unicode.org/charts/PDF/U2600.pdf
            // https://www.unicode.org/charts/PDF/U1F000.pdf
            // https://www.unicode.org/charts/PDF/U1F100.pdf
            // https://www.unicode.org/charts/PDF/U1F200.pdf
            // https://www.unicode.org/charts/PDF/U1F300.pdf
            // https://www.unicode.org/charts/PDF/U1F400.pdf
            // https://www.unicode.org/charts/PDF/U1F500.pdf
            // https://www.unicode.org/charts/PDF/U1F600.pdf
            // https://www.unicode.org/charts/PDF/U1F700.pdf
            // https://www.unicode.org/charts/PDF/U1F800.pdf
            // https://www.unicode.org/charts/PDF/U1F900.pdf
            return
                // Miscellaneous Symbols block - https://www.unicode.org/charts/PDF/U2600.pdf
                ((0x2600 <= cp) && (cp <= 0x26FF)) ||

                // Dingbats block - https://www.unicode.org/charts/PDF/U2700.pdf
                ((0x2700 <= cp) && (cp <= 0x27BF)) ||

                // Emoticons block - https://www.unicode.org/charts/PDF/U1F600.pdf
                ((0x1F600 <= cp) && (cp <= 0x1F64F)) ||

                // Miscellaneous Symbols and Pictographs block - https://www.unicode.org/charts/PDF/U1F300.pdf
                ((0x1F300 <= cp) && (cp <= 0x1F5FF)) ||

                // Transport and Map Symbols block - https://www.unicode.org/charts/PDF/U1F680.pdf
                ((0x1F680 <= cp) && (cp <= 0x1F6FF)) ||

                // Supplemental Symbols and Pictographs block - https://www.unicode.org/charts/PDF/U1F900.pdf
                ((0x1F900 <= cp) && (cp <= 0x1F9FF));
        }

        private void PrintOmissions(List<NewsData> omissions)
        {
            // The desktop file is overwritten by each batch that has omissions, so it holds only
            // the latest batch.
            using (StreamWriter outputFile = new StreamWriter(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Omitted Articles.txt"), false))
            {
                foreach (var item in omissions)
                {
                    outputFile.WriteLine("Id: " + item.Id);
                    outputFile.WriteLine("Title: " + item.Title);
                    outputFile.WriteLine("PubDate: " + item.PubDate);
                    outputFile.WriteLine("Link: " + item.Link);
                    outputFile.WriteLine($"Date: {item.Date}");
                    outputFile.WriteLine("Symbol: " + item.Symbol);
                    outputFile.WriteLine();
                }
            }
        }

        /// <summary>
        /// Looks for a card holding this same NewsData instance; if one is found only its font is
        /// updated, so calls from UpdateFontSize don't add duplicates.
        /// </summary>
        private void AddNewsArticle(NewsData newsData)
        {
            bool headlineFound = false;
            foreach (var control in pnlArticles.Controls)
            {
                if (control is NewsArticle test)
                {
                    if (test.NewsData == newsData)
                    {
                        headlineFound = true;

                        //Update the font size of our newsArticle even if we are not re-adding it
                        test.SetFontSize(TITLE_LABEL_FONT_SIZE, SOURCE_LABEL_FONT_SIZE);
                        break;
                    }
                }
            }

            if (!headlineFound)
            {
                // 35 pixels are held back from the panel width; e.g. a 1000-pixel panel with
                // 450-pixel standard cards gives (1000 - 35) / 450 = 2 per row at 482 pixels each,
                // and a narrower panel still gets one per row.
                int numNewsPerRow = (pnlArticles.Width - 10 - 25) / _standardArticleWidth;
                if (numNewsPerRow == 0)
                    numNewsPerRow = 1;

                var newsArticle = new NewsArticle(newsData);

                if (_singleColumn)
                {
                    int width = pnlArticles.Width - 10 - 25;
                    newsArticle.SetWidth(width, true);

                    // A card starts a new row only when the cursor isn't already at the first
                    // slot, so the first card never leaves an empty row above it.
                    if (_topPos != VERTICAL_SPACE || _leftPos != HORIZONTAL_SPACE)
                    {
                        _leftPos = HORIZONTAL_SPACE;
                        _topPos += _prevArticleHeight + VERTICAL_SPACE;
                        _prevArticleHeight = 0;
                    }
                }
                else
                {
                    int width = (pnlArticles.Width - 10 - 25) / numNewsPerRow;
                    // Multi-column cards are at least the standard width; stretch lets them grow
                    // past their title-based width.
                    newsArticle.SetWidth(Math.Max(width, _standardArticleWidth), true);

                    if (!WillFitToRight(newsArticle))
                    {
                        //Go to the next row
                        if (_topPos != VERTICAL_SPACE || _leftPos != HORIZONTAL_SPACE)
                        {
                            _leftPos = HORIZONTAL_SPACE;
                            _topPos += _prevArticleHeight + VERTICAL_SPACE;
                            _prevArticleHeight = 0;
                        }
                    }
                }

                newsArticle.Left = _leftPos;
                newsArticle.Top = _topPos;
                newsArticle.SetFontSize(TITLE_LABEL_FONT_SIZE, SOURCE_LABEL_FONT_SIZE);
                pnlArticles.Controls.Add(newsArticle);

                _leftPos += newsArticle.Width + HORIZONTAL_SPACE;
                // The cursor moves right by the card width plus spacing, and the row height grows
                // to the tallest card so far.
                _prevArticleHeight = Math.Max(newsArticle.Height, _prevArticleHeight);
            }
        }

        private bool WillFitToRight(NewsArticle newsArticle)
        {
            // Example: with the cursor at 460, a 450-pixel card and a 900-pixel panel, 910 is not
            // less than 880, so the card wraps to a new row.
            return _leftPos + newsArticle.Width < pnlArticles.Width - 20;
        }

        /// <summary>
        /// Also resets the layout cursor so the next card starts at the top left.
        /// </summary>
        public void ClearArticles()
        {
            SuspendLayout();
            _data.Clear();

            // The loop runs over a copy because disposing a control removes it from the panel's
            // collection; NewsData is nulled first, which the card's setter accepts without
            // touching its labels.
            foreach (Control control in pnlArticles.Controls.Cast<Control>().ToList())
            {
                if (control is NewsArticle newsArticle)
                    newsArticle.NewsData = null;

                control.Dispose();
            }
            pnlArticles.Controls.Clear();

            lblETP.Visible = false;
            ResumeLayout();
            _leftPos = HORIZONTAL_SPACE;
            _topPos = VERTICAL_SPACE;
        }

        /// <summary>
        /// Upper-case exchange codes map to the search exchange; unknown codes, including an empty
        /// one, give All.
        /// </summary>
        private GoogleNews.Exchange GetExchange(string exchange)
        {
            GoogleNews.Exchange retValue;
            switch (exchange) 
            {
                case "NYSE":
                    retValue = GoogleNews.Exchange.NYSE;
                    break;
                case "NASD":
                    retValue = GoogleNews.Exchange.NASDAQ;
                    break;
                case "OTC":
                    retValue = GoogleNews.Exchange.OTC;
                    break;
                default:
                    retValue = GoogleNews.Exchange.All;
                    break;
            }
            return retValue;
        }

        private string CheckDateFormat(DateTime date)
        {
            // A date on the server's current day shows as MM/dd/yyyy only; any other date uses the
            // default date and time format.
            return date.Date == ServerFormats.Now.Date ? date.ToString("MM/dd/yyyy") : date.ToString();
        }

        private void pnlArticles_Resize(object sender, EventArgs e)
        {
            // Skipped while PostNewsItems or PerformResize has _dontResize set.
            if (_dontResize)
                return;
            PerformResize();
        }

        private void PerformResize()
        {
            _dontResize = true;
            _leftPos = HORIZONTAL_SPACE;
            _topPos = VERTICAL_SPACE;
            _prevArticleHeight = 0;
            // Scroll positions are reset first, so each card's Left and Top are set from the
            // panel's unscrolled origin.
            pnlArticles.VerticalScroll.Value = 0;
            pnlArticles.HorizontalScroll.Value = 0;
            // Repeats AddNewsArticle's placement over the existing cards in panel order, except
            // that multi-column cards may shrink to _minimumArticleWidth rather than the standard
            // width.
            int numNewsPerRow = (pnlArticles.Width - 10 - 25) / _standardArticleWidth;
            if (numNewsPerRow == 0)
                numNewsPerRow = 1;

            foreach (var control in pnlArticles.Controls)
            {
                if (control is NewsArticle newsArticle)
                {
                    if (_singleColumn)
                    {
                        // SetOriginalWidth first returns the card to its title-based width and
                        // base height before it is stretched across the full row.
                        newsArticle.SetOriginalWidth();
                        int width = pnlArticles.Width - 10 - 25;
                        newsArticle.SetWidth(width, true);

                        if (_topPos != VERTICAL_SPACE || _leftPos != HORIZONTAL_SPACE)
                        {
                            _leftPos = HORIZONTAL_SPACE;
                            _topPos += _prevArticleHeight + VERTICAL_SPACE;
                            _prevArticleHeight = 0;
                        }
                    }
                    else
                    {
                        int width = (pnlArticles.Width - 10 - 25) / numNewsPerRow;
                        newsArticle.SetWidth(Math.Max(width, _minimumArticleWidth), true);

                        if (!WillFitToRight(newsArticle))
                        {
                            //Go to the next row
                            if (_topPos != VERTICAL_SPACE || _leftPos != HORIZONTAL_SPACE)
                            {
                                _leftPos = HORIZONTAL_SPACE;
                                _topPos += _prevArticleHeight + VERTICAL_SPACE;
                                _prevArticleHeight = 0;
                            }
                        }
                    }

                    newsArticle.Left = _leftPos;
                    newsArticle.Top = _topPos;
                    _leftPos += newsArticle.Width + HORIZONTAL_SPACE;
                    _prevArticleHeight = Math.Max(newsArticle.Height, _prevArticleHeight);
                }
            }

            _dontResize = false;
        }

        public bool SingleColumn
        {
            get { return _singleColumn; }
            set
            {
                // Changing the mode lays out the existing cards again immediately.
                _singleColumn = value;
                PerformResize();
            }
        }

        public void SetFontSize(FontSize selectedFontSize)
        {
            _selectedSize = selectedFontSize;
            UpdateFontSize();
        }

        /// <summary>
        /// Runs each item of _data that passes the filter through AddNewsArticle, so existing cards
        /// only get the new font and missing ones are created, then lays the panel out again.
        /// </summary>
        private void UpdateFontSize()
        {
            pnlArticles.SuspendLayout();
            foreach (var data in _data)
            {
                if (_nonEnglishAsciiLimit > -1 ? IsMostlyEnglish(data.Title) : _nonEnglishAsciiLimit == -1)
                    AddNewsArticle(data);
            }

            PerformResize();
            pnlArticles.ResumeLayout();

        }
        /// <summary>
        /// Applies the current font sizes to the existing cards only, then lays them out again
        /// without reading _data.
        /// </summary>
        public void selectTheFont()
        {
            foreach (var control in pnlArticles.Controls.OfType<NewsArticle>())
            {
                control.SetFontSize(TITLE_LABEL_FONT_SIZE, SOURCE_LABEL_FONT_SIZE);
            }
            PerformResize();
        }

        private void NewsControl_VisibleChanged(object sender, EventArgs e)
        {
        }
    }
}
