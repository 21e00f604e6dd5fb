/*
 * Fills a caller-supplied menu item with "send to" entries for the symbol under the cursor. The
 * fixed entries are chart, single stock, Twitter, external linking and web, and a rebuilt
 * symbol-lists submenu comes after them. Entry texts come from the SEND_TO_DYNAMIC/PHRASES config
 * node, and entries are later found again by that display text. The constructor records the source
 * window and the first row, then builds the menu. Before each showing, callers swap the data in
 * with setRowData (one row) or setRowDataList (many rows), and each of these rebuilds the symbol
 * lists. The last row, config, parent form and recent-list cap are static, so every instance and
 * the static send helpers share whatever was set most recently.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;
using CyleNia.TIProGUI.EnhancedSingleStockWindow;
using System.Drawing;

namespace CyleNia.TIProGUI
{
    public class makeSendToContextMenu
    {
        /// <summary>
        /// Default cap on recent symbol lists, used when the config has no MAX_RECENT_SYMBOL_LISTS
        /// value.
        /// </summary>
        private static readonly int MAX_RECENT_SYMBOL_LISTS = 20;
        /// <summary>
        /// Static, so the value read by the most recently constructed instance governs all
        /// instances.
        /// </summary>
        private static int _maxRecentSymbolListCount       = MAX_RECENT_SYMBOL_LISTS;

        /// <summary>
        /// Parent menu item owned by the caller; every entry built here goes into its
        /// DropDownItems.
        /// </summary>
        private ToolStripMenuItem                              _item;
        /// <summary>
        /// Rows whose symbols are added to a list while _isMultipleRowData is true.
        /// </summary>
        private List<RowData>                                  _rowDataList = new List<RowData>();
        /// <summary>
        /// Static and overwritten by every constructor and setRowData call, so handlers act on the
        /// last row set by any instance.
        /// </summary>
        private static RowData                                  _mostRecentRowData;
        private static string                                   _config;
        /// <summary>
        /// Prefix for the usage names sent to RecordUseCase; it stays null if neither the form type
        /// nor the config matches.
        /// </summary>
        private string                                          _windowType;
        
        private ISendManager _sendManager;

        private AlertForm _alertForm;
        private TopListForm _topListForm;
        private MultiStrategy _multiStrategy;
        private EnhancedSingleStockDockWindow _singleStockWindow;
        private IConnectionMaster _connectionMaster;

        private String _symbol;
        private String _exchange;

        private List<XmlNode> _phrases;

        /// <summary>
        /// When true, the external-linking entry is hidden.
        /// </summary>
        private bool _isStrategyTradeWindowOrRBIGBI;
        /// <summary>
        /// Set by setRowDataList and cleared by setRowData; it switches the menu between one symbol
        /// and many.
        /// </summary>
        private bool _isMultipleRowData;

        /// <summary>
        /// Static so the static send helpers can position their forms next to it.
        /// </summary>
        private static Form _parentForm;

        /// <summary>
        /// Used only when sending to StockTwits from a chart window.
        /// </summary>
        private Image _screenShot;
        
        public makeSendToContextMenu(object form, Form parentForm, ToolStripMenuItem item, RowData rowData, ISendManager sendManager, string config, IConnectionMaster connectionMaster, bool isStrategyTradeWindow = false, Image screenShot = null)
        {
            _screenShot = screenShot;

            // Stored before the null check below, so a null row still replaces the shared row.
            _mostRecentRowData = rowData;

            _config = config;

            _item = item;

            _sendManager = sendManager;
            _connectionMaster = connectionMaster;

            _isStrategyTradeWindowOrRBIGBI = isStrategyTradeWindow;

            _phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SEND_TO_DYNAMIC"), "PHRASES");

            // Falls back to 20 when the config lacks the value.
            _maxRecentSymbolListCount = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SEND_TO_DYNAMIC"), "MAX_RECENT_SYMBOL_LISTS"), "VALUE", MAX_RECENT_SYMBOL_LISTS);

            // With no row, the menu is never built and _parentForm keeps any earlier value.
            if(_mostRecentRowData == null)
                return;

            _exchange = CommonAlertFields.GetExchange(_mostRecentRowData, "");
            _symbol   = CommonAlertFields.GetSymbol(_mostRecentRowData, "");

            _parentForm = parentForm;

            // These checks are separate ifs, so the last matching type sets _windowType; the
            // config checks below then override it.
            if (form is AlertForm)
            {
                _alertForm = (AlertForm)form;
                _windowType = "Alert";
            }

            if (form is TopListForm)
            {
                _topListForm = (TopListForm)form;   
                _windowType = "TopList";
            }

            if (form is MultiStrategy)
            {
                _multiStrategy = (MultiStrategy)form;
                _windowType = "MultiStrategy";
            }

            if (form is EnhancedSingleStockDockWindow)
            {
                _singleStockWindow = (EnhancedSingleStockDockWindow)form;   
                _windowType = "EnhancedSingleStockDockWindow";
            }
            
            if (config == "CUSTOM_EOC") _windowType = "CUSTOM_EOC";
            if (config == "AI_STRATEGY_TRADE") _windowType = "AI_STRATEGY_TRADE";
            if (config == "CHART") _windowType = "CHART";

            // The menu must exist before hideMenuItemsForOtherForms, which searches the entries
            // built here.
            buildMenu();

            hideMenuItemsForOtherForms();
        }


        /// <summary>
        /// The text "---" hides the entry instead of labelling it; missing text shows "***". The
        /// name is set to the text so the entry can later be found by key.
        /// </summary>
        private void FormatItem(ToolStripMenuItem menuItem, List<XmlNode> config)
        {
            string itemText = XmlHelper.PropertyForCulture(config, "TEXT", "***");
            
            if (itemText == "---")
            {
                menuItem.Visible = false;
                return;
            }
            
            menuItem.Text = itemText;
            menuItem.Name = itemText;
        }

        /// <summary>
        /// Adds the five fixed entries in menu order and appends the symbol-lists submenu last.
        /// </summary>
        private void buildMenu()
        {
            ToolStripMenuItem chartWindow = new ToolStripMenuItem();
            
            FormatItem(chartWindow, XmlHelper.Node(_phrases, "CHART_WINDOW"));
            
            chartWindow.Click += new EventHandler(chartkWindowToolStripMenuItem_Click);
            _item.DropDownItems.Add(chartWindow);

            ToolStripMenuItem singleStockWindow = new ToolStripMenuItem();
            FormatItem(singleStockWindow, XmlHelper.Node(_phrases, "SINGLE_STOCK_WINDOW"));
            singleStockWindow.Click += new EventHandler(singleStockWindowToolStripMenuItem_Click);
            _item.DropDownItems.Add(singleStockWindow);

            ToolStripMenuItem sendToTwitter = new ToolStripMenuItem();
            FormatItem(sendToTwitter, XmlHelper.Node(_phrases, "TWITTER"));
            sendToTwitter.Click += new EventHandler(sendToTwitterToolStripMenuItem_Click);
            _item.DropDownItems.Add(sendToTwitter);

            ToolStripMenuItem externalLinking = new ToolStripMenuItem();
            FormatItem(externalLinking, XmlHelper.Node(_phrases, "EXTERNAL_LINKING"));
            externalLinking.Click += new EventHandler(externalLinkingToolStripMenuItem_Click);
            _item.DropDownItems.Add(externalLinking);

            ToolStripMenuItem webPage = new ToolStripMenuItem();
            FormatItem(webPage, XmlHelper.Node(_phrases, "WEB"));
            webPage.Click += new EventHandler(linkDestinationToolStripMenuItem_Click);
            webPage.Enabled = true;
            _item.DropDownItems.Add(webPage);

            makeSymbolListsmenuItems();
        }

        /// <summary>
        /// Rebuilds the symbol-lists submenu from current data: a manage entry, recent lists in
        /// bold, a clear entry when recents exist, then every list sorted by name. Each list
        /// entry's Tag holds the list id read by addSymbolToSymbolList_Click.
        /// </summary>
        private void makeSymbolListsmenuItems()
        {
            string symbolListsText = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SYMBOL_LISTS"), "TEXT", "***");

            // The lookup works because FormatItem sets Name to the same text; removing the old
            // copy lets repeated calls replace the submenu instead of duplicating it.
            if (_item.DropDownItems.ContainsKey(symbolListsText))
            {
                _item.DropDownItems.RemoveByKey(symbolListsText);
            }
            
            ToolStripMenuItem item = new ToolStripMenuItem();
            FormatItem(item, XmlHelper.Node(_phrases, "SYMBOL_LISTS"));
            item.Enabled = true;

            ToolStripMenuItem manageSymbolLists = new ToolStripMenuItem();
            FormatItem(manageSymbolLists, XmlHelper.Node(_phrases, "MANAGE_SYMBOL_LISTS"));
            manageSymbolLists.Click += new EventHandler(manageSymbolListsToolStripMenuItem_Click);
            item.DropDownItems.Add(manageSymbolLists);

            ToolStripSeparator separator1 = new ToolStripSeparator();
            item.DropDownItems.Add(separator1);

            SymbolListsCacheManager symbolListCacheManager = GuiEnvironment.GetSymbolListsCacheManager(_connectionMaster);
            
            int count = 0;

            // Iterates a copy, because the loop removes ids from RecentSymbolLists.
            foreach (int listId in GuiEnvironment.RecentSymbolLists.ToList<int>())
            {
                // An empty name means the cache no longer knows the list, so its id is pruned from
                // the recents.
                if (symbolListCacheManager.GetListName(listId, "") != "")
                {
                    // Recents beyond the cap are dropped for good; for example, with a cap of 20
                    // and 25 valid ids, the first 20 are shown and the other 5 are removed.
                    if (count >= _maxRecentSymbolListCount)
                    {
                        GuiEnvironment.RecentSymbolLists.Remove(listId);
                    }
                    else
                    {
                        ToolStripMenuItem listItem = new ToolStripMenuItem();
                        listItem.Text             = symbolListCacheManager.GetListName(listId, "");
                        listItem.Tag              = listId;
                        listItem.Font = GuiEnvironment.FontSettings;
                        // Bold sets recent lists apart from the full list below, where the same
                        // lists appear again.
                        listItem.Font             = new Font(listItem.Font, listItem.Font.Style | FontStyle.Bold);
                        listItem.Click           += new EventHandler(addSymbolToSymbolList_Click);
                        item.DropDownItems.Add(listItem);
                        count++;
                    }
                }
                else // a symbol list had been removed
                {
                    GuiEnvironment.RecentSymbolLists.Remove(listId);
                }
            }

            // Checked after pruning, so the clear entry appears only when shown recents remain.
            if (GuiEnvironment.RecentSymbolLists.Count() > 0)
            {
                ToolStripMenuItem clearRecentSymbolLists = new ToolStripMenuItem();
                FormatItem(clearRecentSymbolLists, XmlHelper.Node(_phrases, "CLEAR_RECENT_SYMBOL_LISTS"));
                clearRecentSymbolLists.Click += new EventHandler(clearRecentSymbolListsToolStripMenuItem_Click);
                item.DropDownItems.Add(clearRecentSymbolLists);

                ToolStripSeparator separator2 = new ToolStripSeparator();
                item.DropDownItems.Add(separator2);
            }

            foreach (SymbolListsCacheManager.SymbolListInfo symbolListsInfo in symbolListCacheManager.GetSymbolLists().OrderBy(o => o.Name).ToList())
            {
                ToolStripMenuItem listItem = new ToolStripMenuItem();
                listItem.Text   = symbolListsInfo.Name;
                listItem.Tag    = symbolListsInfo.Id;
                listItem.Click += new EventHandler(addSymbolToSymbolList_Click);
                item.DropDownItems.Add(listItem);
            }
            
            // Added last, so after a rebuild the submenu sits at the end of the parent menu.
            _item.DropDownItems.Add(item);
        }

        /// <summary>
        /// Asks for confirmation and empties only the recents; the menu shows the change at its
        /// next rebuild.
        /// </summary>
        private void clearRecentSymbolListsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowType + XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CLEAR_RECENT_SYMBOL_LISTS"), "use_TEXT", "***"), _sendManager);

            string confirmClear  = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CLEAR_RECENT_SYMBOL_LISTS_Q"), "TEXT", "***");
            string confirmCaption = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CLEAR_RECENT_SYMBOL_LISTS_CAPTION"), "TEXT", "***");

            if (MessageBox.Show(confirmClear, confirmCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                GuiEnvironment.RecentSymbolLists.Clear();
            }
        }

        /// <summary>
        /// Adds every row's symbol in multi-row mode, or the current _symbol otherwise. It then
        /// moves the chosen list to the front of the recents.
        /// </summary>
        private void addSymbolToSymbolList_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowType + XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SYMBOL_LISTS"), "use_TEXT", "***"), _sendManager);

            SymbolListsCacheManager symbolListCacheManager = GuiEnvironment.GetSymbolListsCacheManager(_connectionMaster);

            ToolStripMenuItem menuItem = (ToolStripMenuItem)sender;

            if (_isMultipleRowData)
            {
                foreach (RowData rd in _rowDataList)
                {
                    symbolListCacheManager.AddSymbol((int)menuItem.Tag, CommonAlertFields.GetSymbol(rd, ""));
                }
            }
            else
            {
                symbolListCacheManager.AddSymbol((int)menuItem.Tag, _symbol);   
            }
            
            // Relies on each id appearing at most once in the recents, since SingleOrDefault
            // throws otherwise. When the id is absent it yields 0.
            int listId = GuiEnvironment.RecentSymbolLists.SingleOrDefault(r => r == (int)menuItem.Tag);
            GuiEnvironment.RecentSymbolLists.Remove(listId);

            // Trims the oldest entry at the cap. Example with a cap of 3 and recents [5,7,9]:
            // choosing 9 gives [9,5,7], and choosing 4 gives [4,5,7].
            if (GuiEnvironment.RecentSymbolLists.Count == _maxRecentSymbolListCount)
            {
                GuiEnvironment.RecentSymbolLists.RemoveAt(GuiEnvironment.RecentSymbolLists.Count - 1);
            }

            GuiEnvironment.RecentSymbolLists.Insert(0, (int)menuItem.Tag);
        }

        /// <summary>
        /// Reuses the single shared symbol-list form, restoring it from minimized and placing it
        /// near the parent form before showing it.
        /// </summary>
        private void manageSymbolListsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowType + XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "MANAGE_SYMBOL_LISTS"), "use_TEXT", "***"), _sendManager);

            GuiEnvironment.symbolListForm.WindowState = FormWindowState.Normal;
            GuiEnvironment.SetWindowOpeningPosition(GuiEnvironment.symbolListForm, _parentForm);
            
            GuiEnvironment.symbolListForm.Visible       =  true;
            GuiEnvironment.symbolListForm.selectTheFont();
            GuiEnvironment.symbolListForm.BringToFront();
        }

        /// <summary>
        /// Switches the menu to one row and the given symbol. It leaves the source form and
        /// _windowType as the constructor set them.
        /// </summary>
        public void setRowData(RowData rowData, string config, string symbol, string exchange, IConnectionMaster connectionMaster, Image screenShot = null)
        {
            _screenShot = screenShot;
            
            _mostRecentRowData = rowData;

            _config = config;

            _symbol = symbol;
            _exchange = exchange;

            _connectionMaster = connectionMaster;

            // Leaving multi-row mode: restore first reveals the entries hidden for many rows, then
            // hide reapplies the rules that still hold, such as hiding external linking.
            if (_isMultipleRowData)
            {
                _isMultipleRowData = false;
                restoreMenuItemsForOtherForms();
                hideMenuItemsForOtherForms();
            }

            // Rebuilt on each call, so lists created or renamed since the last showing appear.
            makeSymbolListsmenuItems();
        }
      
        public void setRowDataList(List<RowData> rowDataList)
        {
            _rowDataList = new List<RowData>();

            // The flag must be set before hideMenuItemsForOtherForms, which reads it to hide the
            // entries that act on one symbol.
            _isMultipleRowData = true;
            _rowDataList = rowDataList;

            restoreMenuItemsForOtherForms();
            hideMenuItemsForOtherForms();

            makeSymbolListsmenuItems();
        }

        private void chartkWindowToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowType + XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CHART_WINDOW"), "use_TEXT", "***"), _sendManager);
            // A custom hook, when set, replaces the built-in chart window.
            if (GuiEnvironment.CustomSendToChartCode != null)
            {
                GuiEnvironment.CustomSendToChartCode(_symbol);
            }
            else
            {
                sendToChartWindow();
            }
        }

        private void sendToChartWindow()
        {
            Charts.OpenNewCharts(_symbol, _parentForm);
        }

        private void singleStockWindowToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowType + XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SINGLE_STOCK_WINDOW"), "use_TEXT", "***"), _sendManager);
            if (GuiEnvironment.CustomSendToSingleStockCode != null)
            {
                GuiEnvironment.CustomSendToSingleStockCode(_symbol);
            }
            else
            {
                sendToSingleStockWindow();
            }
        }

        private void sendToSingleStockWindow()
        {
            EnhancedSingleStockDockWindow.OpenNewSingleStockWindow(_symbol, _parentForm, false, "", "", "");
        }

        private void sendToTwitterToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowType + XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "TWITTER"), "use_TEXT", "***"), _sendManager);
            
            // Goes through the static helper, which uses the shared row, config and parent form.
            sendToTwitter(_mostRecentRowData, _config, _windowType);
        }

        public static void sendToTwitter(RowData mostRecentRowData, string config, string windowType) 
        {
            SendToForm sendToForm = new SendToForm(AlertForm.SocialNetwork.TWEET, mostRecentRowData, config, windowType, "");
            sendToForm.ShowDialog();
            GuiEnvironment.SetWindowOpeningPosition(sendToForm, _parentForm);
        }

        private void sendToFacebookToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowType + XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "FACEBOOK"), "use_TEXT", "***"), _sendManager);
            sendToFacebook(_mostRecentRowData, _config, _windowType);
        }

        public static void sendToFacebook(RowData mostRecentRowData, string config, string windowType)
        {
            // Modeless, so the form is positioned after it has been shown.
            SendToForm sendToForm = new SendToForm(AlertForm.SocialNetwork.FBOOK, mostRecentRowData, config, windowType, "");
            sendToForm.Show();
            GuiEnvironment.SetWindowOpeningPosition(sendToForm, _parentForm);
        }

        private void sendToStockTwitsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowType + XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "STOCK_TWITS"), "use_TEXT", "***"), _sendManager);
            // Chart windows pass their screenshot; other windows send the row data only.
            if (_windowType.Equals("CHART"))
            {
                sendToStockTwitsFromCharts(_mostRecentRowData, _config, _windowType, _screenShot);
            }
            else
            {
                sendToStockTwits(_mostRecentRowData, _config, _windowType);

            }
        }

        public static void sendToStockTwits(RowData mostRecentRowData, string config, string windowType) 
        {
            SendToForm sendToForm = new SendToForm(AlertForm.SocialNetwork.STWITS, mostRecentRowData, config, windowType, "");
            sendToForm.Show();
            GuiEnvironment.SetWindowOpeningPosition(sendToForm, _parentForm);
        }

        public static void sendToStockTwitsFromCharts(RowData mostRecentRowData, string config, string windowType, Image screenShot)
        {
            // Builds the form with empty config and window type and attaches the screenshot as its
            // Chart.
            SendToForm sendToForm = new SendToForm(AlertForm.SocialNetwork.STWITS, mostRecentRowData, "", "", "");
            sendToForm.Chart = screenShot;

            sendToForm.Show();
            GuiEnvironment.SetWindowOpeningPosition(sendToForm, _parentForm);
        }

        private void externalLinkingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowType + XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "EXTERNAL_LINKING"), "use_TEXT", "***"), _sendManager);
            // Only the first non-null source form among the alert, top-list and multi-strategy
            // forms is used; other window types do nothing.
            if(_alertForm != null) 
                _alertForm.SendToExternalLinking(_mostRecentRowData, true);
            else 
                if(_topListForm != null) 
                    _topListForm.SendToExternalLinking(_mostRecentRowData, true);
                else 
                    if(_multiStrategy != null) 
                        _multiStrategy.SendToExternalLinking(_mostRecentRowData, true);
                
        }

        private void linkDestinationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase(_windowType + XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "WEB"), "use_TEXT", "***"), _sendManager);
            // WebLink is a single shared window. It gets the symbol and, when the parent form
            // provides one, its link channel before navigate runs.
            WebLink webLink = WebLink.GetInstance();
            webLink.updateSymbol(_symbol);

            if (_parentForm is ISymbolLinkingChannel symbolLinkingChannel)
            {
                webLink.SetLinkChannel(symbolLinkingChannel.GetLinkChannel());
            }

            webLink.Show();
            // Restores a minimized or maximized window before positioning it.
            if(webLink.WindowState != FormWindowState.Normal)
            {
                webLink.WindowState = FormWindowState.Normal;
                webLink.BringToFront();
            }

            GuiEnvironment.SetWindowOpeningPosition(webLink, _parentForm);
            webLink.navigate();
        }

        /// <summary>
        /// Entries are matched by their localized display text, so any entry whose text equals a
        /// listed phrase is hidden too.
        /// </summary>
        private void hideMenuItemsForOtherForms()
        {
            if (_isStrategyTradeWindowOrRBIGBI)
            {
                foreach (ToolStripMenuItem menu in _item.DropDownItems)
                {
                    if (menu.Text.Equals(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "EXTERNAL_LINKING"), "TEXT", "***"))) menu.Visible = false;
                }
            }
            
            if (_isMultipleRowData)
            {
                foreach (ToolStripMenuItem menu in _item.DropDownItems)
                {
                    string menuText = menu.Text;
                    if (menuText.Equals(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "TWITTER"), "TEXT", "***")) ||
                        menuText.Equals(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "FACEBOOK"), "TEXT", "***")) ||
                        menuText.Equals(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "STOCK_TWITS"), "TEXT", "***")) ||
                        menuText.Equals(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CHART_WINDOW"), "TEXT", "***")) ||
                        menuText.Equals(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SINGLE_STOCK_WINDOW"), "TEXT", "***")) ||
                        menuText.Equals(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "WEB"), "TEXT", "***")) ||
                        menuText.Equals(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "EXTERNAL_LINKING"), "TEXT", "***"))
                        )
                        menu.Visible = false;
                }
            }
        }

        /// <summary>
        /// Makes visible again every entry the multi-row rule may hide. It runs before
        /// hideMenuItemsForOtherForms so that switching modes starts from visible entries.
        /// </summary>
        private void restoreMenuItemsForOtherForms()
        {
            foreach (ToolStripMenuItem menu in _item.DropDownItems)
            {
                string menuText = menu.Text;
                if (menuText.Equals(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "TWITTER"), "TEXT", "***")) ||
                    menuText.Equals(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "FACEBOOK"), "TEXT", "***")) ||
                    menuText.Equals(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "STOCK_TWITS"), "TEXT", "***")) ||
                    menuText.Equals(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CHART_WINDOW"), "TEXT", "***")) ||
                    menuText.Equals(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SINGLE_STOCK_WINDOW"), "TEXT", "***")) ||
                    menuText.Equals(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "WEB"), "TEXT", "***")) ||
                    menuText.Equals(XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "EXTERNAL_LINKING"), "TEXT", "***"))
                    )
                    menu.Visible = true;
            }
        }

    }
}
