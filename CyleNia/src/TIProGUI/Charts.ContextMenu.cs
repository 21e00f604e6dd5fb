/*
 * Builds the right-click menu of the chart form in one of three layouts and saves the size of the
 * Advanced OEP popout window. BuildContextMenu creates the full menu,
 * BuildContextMenuForPrimitiveMode adds only the browser items, and
 * BuildContextMenuForAdvancedOEPPopoutMode adds a short list of items. Each builder fills the
 * shared contextMenuStrip1 and attaches it to chart1, and all but the popout builder also attach
 * it to the menu panel. Labels are looked up by key in _phrases, and check marks start from the
 * form's own state fields. ClearContextMenuItems empties the strip so another builder can fill it
 * again.
 */
using CefSharp;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using CyleNia.TIProSpeechManager;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    public partial class Charts : System.Windows.Forms.Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {
        #region ContextMenu
        /// <summary>
        /// Adds the items of the full menu in a fixed order: limit alert, time frame, Send To,
        /// duplicate, separator, Markup, Properties, background colour, Pinned, the save items,
        /// Indicators, and then the browser items. Because it uses += with no matching -=, each
        /// extra call adds another copy of every handler. Calling it twice on the same strip also
        /// tries to add the same item objects a second time, so the strip should be cleared first.
        /// </summary>
        private void BuildContextMenu()
        {
            // The third argument to PropertyForCulture is "***" for nearly every label, and this
            // text is passed for any key that has no entry.
            _toolStripMenuItemTimeFrame.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "TIME_FRAME"), "TEXT", "***");
            _toolStripMenuItemMarkUp.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "MARKUP"), "TEXT", "***");
            _toolStripMenuItemProperties.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "PROPERTIES"), "TEXT", "***");
            // Adds one submenu entry for each ChartTimeframe value, in enum order. Every entry
            // uses menuItem_Click as its handler, and the handler can tell the entries apart by
            // the value each TimeframeToolStripMenuItem holds.
            foreach (ChartTimeframe value in Enum.GetValues(typeof(ChartTimeframe)))
            {
                string name = GetTimeframe(value);
                TimeframeToolStripMenuItem item = new TimeframeToolStripMenuItem(value);
                item.Text = name;
                item.Click += new EventHandler(menuItem_Click);
                _toolStripMenuItemTimeFrame.DropDownItems.Add(item);
            }

            _toolStripMenuItemCreateLimitAlert.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CREATE_LIMIT_ALERT"), "TEXT", "***");
            _toolStripMenuItemCreateLimitAlert.Checked = false;
            _toolStripMenuItemCreateLimitAlert.Click += _toolStripMenuItemCreateLimitAlert_Click;
            // Demo logins never see the limit alert item, while all other logins do. The item is
            // still added to the strip either way.
            if (_connectionMaster.LoginManager.IsDemo)
            {
                _toolStripMenuItemCreateLimitAlert.Visible = false;
            }
            else
            {
                _toolStripMenuItemCreateLimitAlert.Visible = true;
            }
            contextMenuStrip1.Items.Add(_toolStripMenuItemCreateLimitAlert);

            contextMenuStrip1.Items.Add(_toolStripMenuItemTimeFrame);
            // Unlike most labels, this one is fixed English text and is not looked up for the
            // current culture.
            _toolStripMenuItemSendTo.Text = "Send To...";
            contextMenuStrip1.Items.Add(_toolStripMenuItemSendTo);

            _toolStripMenuItemDuplicate.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "DUPLICATE"), "TEXT", "***");
            _toolStripMenuItemDuplicate.Checked = false;
            _toolStripMenuItemDuplicate.Click += _toolStripMenuItemDuplicate_Click;
            contextMenuStrip1.Items.Add(_toolStripMenuItemDuplicate);

            // Separates the top group (alert, time frame, send to, duplicate) from the markup and
            // properties submenus.
            ToolStripSeparator toolStripSeparator = new ToolStripSeparator();
            contextMenuStrip1.Items.Add(toolStripSeparator);

            // The markup submenu gets four insert items. The colour item and the remove-all item
            // start disabled, so something else has to enable them once markups exist.
            _toolStripMenuItemInsertHorizontalLine.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "INSERT_HORIZONTAL_LINE"), "TEXT", "***");
            _toolStripMenuItemInsertHorizontalLine.Checked = false;
            _toolStripMenuItemInsertHorizontalLine.Click += _toolStripMenuItemInsertHorizontalLine_Click;
            _toolStripMenuItemMarkUp.DropDownItems.Add(_toolStripMenuItemInsertHorizontalLine);

            _toolStripMenuItemInsertTextAnnotation.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "INSERT_TEXT_ANNOTATION"), "TEXT", "***");
            _toolStripMenuItemInsertTextAnnotation.Checked = false;
            _toolStripMenuItemInsertTextAnnotation.Click += _toolStripMenuItemInsertTextAnnotation_Click;
            _toolStripMenuItemMarkUp.DropDownItems.Add(_toolStripMenuItemInsertTextAnnotation);

            _toolStripMenuItemInsertTrendline.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "INSERT_TREND_LINE"), "TEXT", "***");
            _toolStripMenuItemInsertTrendline.Checked = false;
            _toolStripMenuItemInsertTrendline.Click += _toolStripMenuItemInsertTrendline_Click;
            _toolStripMenuItemMarkUp.DropDownItems.Add(_toolStripMenuItemInsertTrendline);

            _toolStripMenuItemInsertArrow.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "INSERT_LINE_WITH_ARROW"), "TEXT", "***");
            _toolStripMenuItemInsertArrow.Checked = false;
            _toolStripMenuItemInsertArrow.Click += _toolStripMenuItemInsertArrow_Click;
            _toolStripMenuItemMarkUp.DropDownItems.Add(_toolStripMenuItemInsertArrow);

            _toolStripMenuItemEditColor.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "EDIT_ANNOTATION_COLOR"), "TEXT", "***");
            // Starts disabled, so it cannot be clicked until some other code enables it.
            _toolStripMenuItemEditColor.Enabled = false;
            _toolStripMenuItemEditColor.Checked = false;
            _toolStripMenuItemEditColor.Click += _toolStripMenuItemEditColor_Click;
            _toolStripMenuItemMarkUp.DropDownItems.Add(_toolStripMenuItemEditColor);

            _toolStripMenuItemRemoveAllMarkups.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "REMOVE_ALL_MARKUPS"), "TEXT", "***");
            // Starts disabled in the same way as the colour item above.
            _toolStripMenuItemRemoveAllMarkups.Enabled = false;
            _toolStripMenuItemRemoveAllMarkups.Checked = false;
            _toolStripMenuItemRemoveAllMarkups.Click += _toolStripMenuItemRemoveAllMarkups_Click;
            _toolStripMenuItemMarkUp.DropDownItems.Add(_toolStripMenuItemRemoveAllMarkups);

            contextMenuStrip1.Items.Add(_toolStripMenuItemMarkUp);

            // Items in the Properties submenu use CheckOnClick, which means WinForms flips the
            // check mark before the Click handler runs. The handlers should therefore read Checked
            // as the new value.
            _toolStripMenuItemPreMarket.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_PRE_MARKET"), "TEXT", "***");
            _toolStripMenuItemPreMarket.Checked = _showPreMarket;
            _toolStripMenuItemPreMarket.CheckOnClick = true;
            _toolStripMenuItemPreMarket.Click += _toolStripMenuItemPreMarket_Click;
            _toolStripMenuItemProperties.DropDownItems.Add(_toolStripMenuItemPreMarket);
            // The pre-market item is always added to the submenu but is hidden when
            // IsPreMarketDisabled is set. The post-market item below works the same way with
            // IsPostMarketDisabled.
            if (IsPreMarketDisabled)
            {
                _toolStripMenuItemPreMarket.Visible = false;
            }

            _toolStripMenuItemPostMarket.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_POST_MARKET"), "TEXT", "***");
            _toolStripMenuItemPostMarket.Checked = _showPostMarket;
            _toolStripMenuItemPostMarket.CheckOnClick = true;
            _toolStripMenuItemPostMarket.Click += _toolStripMenuItemPostMarket_Click;
            _toolStripMenuItemProperties.DropDownItems.Add(_toolStripMenuItemPostMarket);
            if (IsPostMarketDisabled)
            {
                _toolStripMenuItemPostMarket.Visible = false;
            }

            _toolStripMenuItemSymbolLinking.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SYMBOL_LINKING"), "TEXT", "***");
            _toolStripMenuItemSymbolLinking.Checked = _linkingEnabled;
            _toolStripMenuItemSymbolLinking.CheckOnClick = true;
            _toolStripMenuItemSymbolLinking.Click += new System.EventHandler(_toolStripMenuItemSymbolLinking_Click);
            // The DropDownOpening handler is attached to the Properties submenu here. The popout
            // builder instead attaches the same handler to the symbol-linking item itself.
            _toolStripMenuItemProperties.DropDownOpening += new System.EventHandler(_toolStripMenuItemSymbolLinking_DropDownOpening);
            _toolStripMenuItemProperties.DropDownItems.Add(_toolStripMenuItemSymbolLinking);

            // Passes "Show Grid-Lines" as the third argument, while the other entries pass "***".
            _toolStripMenuItemShowGridLines.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_GRID_LINES"), "TEXT", "Show Grid-Lines");
            _toolStripMenuItemShowGridLines.Checked = _gridLineEnabled;
            _toolStripMenuItemShowGridLines.CheckOnClick = true;
            _toolStripMenuItemShowGridLines.Click += _toolStripMenuItemShowGridLines_Click;
            _toolStripMenuItemProperties.DropDownItems.Add(_toolStripMenuItemShowGridLines);

            _toolStripMenuItemShowCrossHairs.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_CROSS_HAIRS"), "TEXT", "***");
            // Both the cross-hair item and the cross-hair-sync item below take their starting
            // check mark from _crossHairSyncEnabled.
            _toolStripMenuItemShowCrossHairs.Checked = _crossHairSyncEnabled;
            _toolStripMenuItemShowCrossHairs.CheckOnClick = true;
            _toolStripMenuItemShowCrossHairs.Click += new System.EventHandler(_toolStripMenuItemShowCrossHairs_Click);
            _toolStripMenuItemProperties.DropDownItems.Add(_toolStripMenuItemShowCrossHairs);

            _toolStripMenuItemCrossHairSync.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CROSS_HAIR_SYNC"), "TEXT", "***");
            _toolStripMenuItemCrossHairSync.Checked = _crossHairSyncEnabled;
            _toolStripMenuItemCrossHairSync.CheckOnClick = true;
            _toolStripMenuItemCrossHairSync.Click += new System.EventHandler(_toolStripMenuItemCrossHairSync_Click);
            _toolStripMenuItemProperties.DropDownItems.Add(_toolStripMenuItemCrossHairSync);

            _toolStripMenuItemSmallBorders.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SMALL_BORDERS"), "TEXT", "***");
            _toolStripMenuItemSmallBorders.Checked = _useSmallBorders;
            _toolStripMenuItemSmallBorders.CheckOnClick = true;
            _toolStripMenuItemSmallBorders.Click += _toolStripMenuItemSmallBorders_Click;
            _toolStripMenuItemProperties.DropDownItems.Add(_toolStripMenuItemSmallBorders);

            _toolStripMenuItemShowWatermark.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_WATERMARK"), "TEXT", "***");
            _toolStripMenuItemShowWatermark.Checked = _showWatermark;
            _toolStripMenuItemShowWatermark.CheckOnClick = true;
            _toolStripMenuItemShowWatermark.Click += _toolStripMenuItemShowWatermark_Click;
            _toolStripMenuItemProperties.DropDownItems.Add(_toolStripMenuItemShowWatermark);

            _toolStripMenuItemDarkTheme.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "DARK_THEME"), "TEXT", "***");
            _toolStripMenuItemDarkTheme.Checked = _isDarkTheme;
            _toolStripMenuItemDarkTheme.CheckOnClick = true;
            _toolStripMenuItemDarkTheme.Click += _toolStripMenuItemDarkTheme_Click;
            _toolStripMenuItemProperties.DropDownItems.Add(_toolStripMenuItemDarkTheme);

            _toolStripMenuItemShowAiTrades.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_AI_TRADES"), "TEXT", "***");
            _toolStripMenuItemShowAiTrades.Checked = _showAiTrades;
            _toolStripMenuItemShowAiTrades.CheckOnClick = true;
            _toolStripMenuItemShowAiTrades.Click += _toolStripMenuItemShowAiTrades_Click;
            _toolStripMenuItemProperties.DropDownItems.Add(_toolStripMenuItemShowAiTrades);

            // Show Orders is a checkable item that also has a submenu. The item and each of its
            // four children all share _toolStripMenuItemShowOrders_Click, so that handler must
            // work out which item was clicked.
            _toolStripMenuItemShowOrders.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_ORDERS"), "TEXT", "***");
            _toolStripMenuItemShowOrders.Checked = _showOrders;
            _toolStripMenuItemShowOrders.CheckOnClick = true;
            _toolStripMenuItemShowOrders.Click += _toolStripMenuItemShowOrders_Click;
            _toolStripMenuItemProperties.DropDownItems.Add(_toolStripMenuItemShowOrders);

            _toolStripMenuItemShowOrdersAll.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_ORDERS_ALL"), "TEXT", "***");
            // Only the All child takes its check mark from _showOrders. The Live, Today and Most
            // Recent children keep whatever Checked value they already had.
            _toolStripMenuItemShowOrdersAll.Checked = _showOrders;
            _toolStripMenuItemShowOrdersAll.CheckOnClick = true;
            _toolStripMenuItemShowOrdersAll.Click += _toolStripMenuItemShowOrders_Click;
            _toolStripMenuItemShowOrders.DropDownItems.Add(_toolStripMenuItemShowOrdersAll);

            _toolStripMenuItemShowOrdersLive.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_ORDERS_LIVE"), "TEXT", "***");
            _toolStripMenuItemShowOrdersLive.CheckOnClick = true;
            _toolStripMenuItemShowOrdersLive.Click += _toolStripMenuItemShowOrders_Click;
            _toolStripMenuItemShowOrders.DropDownItems.Add(_toolStripMenuItemShowOrdersLive);

            _toolStripMenuItemShowOrdersToday.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_ORDERS_TODAY"), "TEXT", "***");
            _toolStripMenuItemShowOrdersToday.CheckOnClick = true;
            _toolStripMenuItemShowOrdersToday.Click += _toolStripMenuItemShowOrders_Click;
            _toolStripMenuItemShowOrders.DropDownItems.Add(_toolStripMenuItemShowOrdersToday);

            _toolStripMenuItemShowOrdersMostRecent.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_ORDERS_MOSTRECENT"), "TEXT", "***");
            _toolStripMenuItemShowOrdersMostRecent.CheckOnClick = true;
            _toolStripMenuItemShowOrdersMostRecent.Click += _toolStripMenuItemShowOrders_Click;
            _toolStripMenuItemShowOrders.DropDownItems.Add(_toolStripMenuItemShowOrdersMostRecent);

            _toolStripMenuItemShowIndicators.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_INDICATORS"), "TEXT", "***");
            _toolStripMenuItemShowIndicators.Checked = _showIndicatorsInMainChartArea;
            _toolStripMenuItemShowIndicators.CheckOnClick = true;
            _toolStripMenuItemShowIndicators.Click += new EventHandler(_toolStripMenuItemShowIndicators_Click);
            _toolStripMenuItemProperties.DropDownItems.Add(_toolStripMenuItemShowIndicators);

            _toolStripMenuItemShowExecutions.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_EXECUTIONS"), "TEXT", "***");
            _toolStripMenuItemShowExecutions.Checked = _showExecutions;
            _toolStripMenuItemShowExecutions.CheckOnClick = true;
            _toolStripMenuItemShowExecutions.Click += new EventHandler(_toolStripMenuItemShowExecutions_Click);
            _toolStripMenuItemProperties.DropDownItems.Add(_toolStripMenuItemShowExecutions);

            _toolStripMenuItemShowSmartRiskLevels.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_SMART_RISK_LEVELS"), "TEXT", "***");
            _toolStripMenuItemShowSmartRiskLevels.Checked = _showSmartRiskLevels;
            _toolStripMenuItemShowSmartRiskLevels.CheckOnClick = true;
            _toolStripMenuItemShowSmartRiskLevels.Click += new EventHandler(_toolStripMenuItemShowSmartRiskLevels_Click);
            _toolStripMenuItemProperties.DropDownItems.Add(_toolStripMenuItemShowSmartRiskLevels);

            // Properties is added to the strip while its submenu is still incomplete. The Long and
            // Short items added further down still appear, because the strip holds a reference to
            // the same item.
            contextMenuStrip1.Items.Add(_toolStripMenuItemProperties);

            // Adds the background-colour item right after Properties, so it appears before Pinned.
            AddSetBackgroundColorDialog(contextMenuStrip1);

            // Long and Short start with opposite check marks, both taken from
            // _isSmartRiskLevelsLong. For example, when the flag is true, Long is checked and
            // Short is not.
            _toolStripMenuItemLong.Text = "Long";
            _toolStripMenuItemLong.Checked = _isSmartRiskLevelsLong;
            _toolStripMenuItemLong.CheckOnClick = true;
            _toolStripMenuItemLong.Click += new EventHandler(_toolStripMenuItemLong_Click);
            _toolStripMenuItemShowSmartRiskLevels.DropDownItems.Add(_toolStripMenuItemLong);

            _toolStripMenuItemShort.Text = "Short";
            _toolStripMenuItemShort.Checked = !_isSmartRiskLevelsLong;
            _toolStripMenuItemShort.CheckOnClick = true;
            _toolStripMenuItemShort.Click += new EventHandler(_toolStripMenuItemShort_Click);
            _toolStripMenuItemShowSmartRiskLevels.DropDownItems.Add(_toolStripMenuItemShort);

            _toolStripMenuItemPinned.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "PINNED"), "TEXT", "***");
            _toolStripMenuItemPinned.Checked = _pinned;
            _toolStripMenuItemPinned.CheckOnClick = true;
            _toolStripMenuItemPinned.Click += new System.EventHandler(_toolStripMenuItemPinned_Click);
            contextMenuStrip1.Items.Add(_toolStripMenuItemPinned);

            contextMenuStrip1.Items.Add(new ToolStripSeparator());

            // Save to Cloud is the only item in this method that is given an image.
            _toolStripMenuItemSaveToCloud.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_TO_CLOUD"), "TEXT", "***");
            _toolStripMenuItemSaveToCloud.Click += _toolStripMenuItemSaveToCloud_Click;
            _toolStripMenuItemSaveToCloud.Image = _saveToCloudImage;
            contextMenuStrip1.Items.Add(_toolStripMenuItemSaveToCloud);

            _toolStripMenuItemSaveAs.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_AS"), "TEXT", "***");
            _toolStripMenuItemSaveAs.Click += _toolStripMenuItemSaveAs_Click;
            contextMenuStrip1.Items.Add(_toolStripMenuItemSaveAs);
            _toolStripMenuItemSaveAsDefault.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_AS_DEFAULT"), "TEXT", "***");
            _toolStripMenuItemSaveAsDefault.Click += _toolStripMenuItemSaveAsDefault_Click;
            contextMenuStrip1.Items.Add(_toolStripMenuItemSaveAsDefault);
            contextMenuStrip1.Items.Add(new ToolStripSeparator());
            
            // The item is added to the strip before its Click handler is attached. Either order
            // works, because the handler only runs once the menu is open.
            _indicatorManagerToolStripMenuItem.Text = "Indicators...";
            contextMenuStrip1.Items.Add(_indicatorManagerToolStripMenuItem);
            _indicatorManagerToolStripMenuItem.Click += new EventHandler(_indicatorManagerToolStripMenuItem_Click);

            // The Indicators_dev item is always set up disabled, but it is added only in
            // development mode. The parameter-editing item is wired up only in development mode
            // too.
            _indicatorsToolStripMenuItem.Text = "Indicators_dev";
            _indicatorsToolStripMenuItem.Enabled = false;
            if (GuiEnvironment.DevelopmentMode)
            {
                contextMenuStrip1.Items.Add(_indicatorsToolStripMenuItem);
                _modifyParameterToolStripMenuItem.Click += _modifyParameterToolStripMenuItem_Click;
                AddModifyIndicatorParameter();
            }

            // The browser items go last, then the strip is attached to both the chart and the menu
            // panel, so right-clicking either one opens the same menu.
            AddBrowserInterfaceMenuItems();
            chart1.ContextMenuStrip = contextMenuStrip1;
            flowLayoutPanelMenuContainer.ContextMenuStrip = contextMenuStrip1;
        }

        /// <summary>
        /// In primitive mode, AddBrowserInterfaceMenuItems skips the Use Browser Interface toggle,
        /// so this menu holds at most the dev-tools item.
        /// </summary>
        private void BuildContextMenuForPrimitiveMode()
        {
            AddBrowserInterfaceMenuItems();
            chart1.ContextMenuStrip = contextMenuStrip1;
            flowLayoutPanelMenuContainer.ContextMenuStrip = contextMenuStrip1;
        }

        /// <summary>
        /// Empties the strip and detaches ContextMenuStrip_Opening from the strips assigned to
        /// chart1 and to the panel. Both controls must already have a strip assigned, or reading
        /// .Opening throws NullReferenceException. Detaching a handler that was never attached does
        /// nothing.
        /// </summary>
        private void ClearContextMenuItems()
        {
            contextMenuStrip1.Items.Clear();
            chart1.ContextMenuStrip.Opening -= ContextMenuStrip_Opening;
            flowLayoutPanelMenuContainer.ContextMenuStrip.Opening -= ContextMenuStrip_Opening;
        }

        /// <summary>
        /// Builds the short popout menu: symbol linking, pinned, duplicate, then the browser items.
        /// Each handler is removed and then added again, so repeated rebuilds leave exactly one
        /// subscription. This strip is attached only to chart1, not to the menu panel.
        /// </summary>
        private void BuildContextMenuForAdvancedOEPPopoutMode()
        {
            _toolStripMenuItemSymbolLinking.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SYMBOL_LINKING"), "TEXT", "***");
            _toolStripMenuItemSymbolLinking.Checked = _linkingEnabled;
            _toolStripMenuItemSymbolLinking.CheckOnClick = true;
            _toolStripMenuItemSymbolLinking.Click -= new System.EventHandler(_toolStripMenuItemSymbolLinking_Click);
            _toolStripMenuItemSymbolLinking.Click += new System.EventHandler(_toolStripMenuItemSymbolLinking_Click);
            _toolStripMenuItemSymbolLinking.DropDownOpening -= new System.EventHandler(_toolStripMenuItemSymbolLinking_DropDownOpening);
            // In this layout the DropDownOpening handler is attached to the symbol-linking item
            // rather than to a Properties submenu.
            _toolStripMenuItemSymbolLinking.DropDownOpening += new System.EventHandler(_toolStripMenuItemSymbolLinking_DropDownOpening);
            contextMenuStrip1.Items.Add(_toolStripMenuItemSymbolLinking);

            _toolStripMenuItemPinned.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "PINNED"), "TEXT", "***");
            _toolStripMenuItemPinned.Checked = _pinned;
            _toolStripMenuItemPinned.CheckOnClick = true;
            _toolStripMenuItemPinned.Click -= new EventHandler(_toolStripMenuItemPinned_Click);
            _toolStripMenuItemPinned.Click += new EventHandler(_toolStripMenuItemPinned_Click);
            contextMenuStrip1.Items.Add(_toolStripMenuItemPinned);

            _toolStripMenuItemDuplicate.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "DUPLICATE"), "TEXT", "***");
            _toolStripMenuItemDuplicate.Checked = false;
            _toolStripMenuItemDuplicate.Click -= _toolStripMenuItemDuplicate_Click;
            _toolStripMenuItemDuplicate.Click += _toolStripMenuItemDuplicate_Click;
            contextMenuStrip1.Items.Add(_toolStripMenuItemDuplicate);

            // The Use Browser Interface toggle is skipped in this mode, so only the dev-tools item
            // can be added after these three.
            AddBrowserInterfaceMenuItems();
            chart1.ContextMenuStrip = contextMenuStrip1;
        }

        /// <summary>
        /// Adds the items that control the embedded browser, unless settings hide them or
        /// _webBrowser reports it is not valid. Both of its callers run this after adding their own
        /// items, so these items always come last.
        /// </summary>
        private void AddBrowserInterfaceMenuItems()
        {
            if (GetShouldHideUseBrowserInterfaceMenu() || _webBrowser.IsNotValidWebBrowser())
            {
                return;
            }
            // The Use Browser Interface toggle, with a separator before it, appears only in the
            // full menu and never in the primitive or popout layouts.
            if (!PrimitiveMode && !AdvancedOEPPopoutMode)
            { 
                contextMenuStrip1.Items.Add(new ToolStripSeparator());
                _toolStripMenuItemUseBrowserInterface.Text = "Use Browser Interface";
                _toolStripMenuItemUseBrowserInterface.Checked = _useBrowserInterface;
                _toolStripMenuItemUseBrowserInterface.CheckOnClick = true;
                // Plain += with no matching -= here, unlike the popout builder, so repeated calls
                // stack this handler. The dev-tools handler below is attached the same way.
                _toolStripMenuItemUseBrowserInterface.Click += new EventHandler(_toolStripMenuItemUseBrowserInterface_Click);
                contextMenuStrip1.Items.Add(_toolStripMenuItemUseBrowserInterface);
            }
            // The dev-tools toggle depends only on development mode, not on the menu layout.
            // Because of this, it is the one browser item that can appear in the primitive and
            // popout menus.
            if (GuiEnvironment.DevelopmentMode)
            {
                _toolStripMenuItemDisplayBrowserDevToolInterface.Text = "Display Browser Dev Tools";
                _toolStripMenuItemDisplayBrowserDevToolInterface.Checked = _displayBrowserDevTools;
                _toolStripMenuItemDisplayBrowserDevToolInterface.CheckOnClick = true;
                _toolStripMenuItemDisplayBrowserDevToolInterface.Click += new EventHandler(_toolStripMenuItemDisplayBrowserDevToolsInterface_Click);
                contextMenuStrip1.Items.Add(_toolStripMenuItemDisplayBrowserDevToolInterface);
            }
        }

        /// <summary>
        /// Chooses one of two settings flags depending on development mode. For example, with the
        /// development flag false and the normal flag true, development mode returns false, so the
        /// menu is shown, while a normal run returns true, so it is hidden.
        /// </summary>
        public static bool GetShouldHideUseBrowserInterfaceMenu()
        {
            bool shouldHideUseBrowserInterfaceMenu = ChartGlobalSettings.Charts.BrowserCharts.HIDE_USE_BROWSER_INTERFACE_MENU;
            bool shouldHideUseBrowserInterfaceMenuDev = ChartGlobalSettings.Charts.BrowserCharts.HIDE_USE_BROWSER_INTERFACE_MENU_DEVELOPMENT;
            return GuiEnvironment.DevelopmentMode ? shouldHideUseBrowserInterfaceMenuDev : shouldHideUseBrowserInterfaceMenu;
        }

        /// <summary>
        /// Returns the inverse of DISPLAY_DEV_TOOLS_MENU: when that setting is false, this returns
        /// true, meaning the dev-tools menu should be hidden.
        /// </summary>
        private static bool GetShouldHideUseBrowserDevToolInterfaceMenu()
        {
            return !ChartGlobalSettings.Charts.BrowserCharts.DISPLAY_DEV_TOOLS_MENU;
        }

        /// <summary>
        /// Stores the popout's current width and height in the shared ChartStyleUserSettings
        /// instance and saves it. It does nothing outside popout mode, when the size already
        /// matches what is stored, or when the size equals the default for the current table
        /// layout.
        /// </summary>
        private void SaveAdvancedOEPPopoutSize()
        {
            if (!AdvancedOEPPopoutMode)
            {
                return;
            }
            try
            {
                var obj = CyleNia.TIProGUI.Charting.ChartStyleUserSettings.GetInstance();

                // AdvancedOEPExpandedTable is a nullable bool here, and both null and false count
                // as the compact layout. The expanded flag decides which stored width and which
                // default width are used.
                bool isAdvancedOepTosExpandedTable = AdvancedOEPExpandedTable != null && AdvancedOEPExpandedTable == true;

                // The width is compared against the stored value for the current layout, but the
                // height is compared against a single stored height shared by both layouts. For
                // example, with 700 by 500 stored for the compact layout, a compact form of 700 by
                // 500 returns here without saving.
                if ((isAdvancedOepTosExpandedTable ? obj.AdvancedOEPExpandedWidth : obj.AdvancedOEPWidth) == this.Width &&
                    obj.AdvancedOEPHeight == this.Height)
                {
                    return;
                }

                int defaultWidth = isAdvancedOepTosExpandedTable ? ChartGlobalSettings.Charts.BrowserCharts.ADVANCED_OEP_EXPANED_WIDTH : ChartGlobalSettings.Charts.BrowserCharts.ADVANCED_OEP_WIDTH;
                int defaultHeight = isAdvancedOepTosExpandedTable ? ChartGlobalSettings.Charts.BrowserCharts.ADVANCED_OEP_EXPANED_HEIGHT : ChartGlobalSettings.Charts.BrowserCharts.ADVANCED_OEP_HEIGHT;
                // When the dev-mode setting is on and the table is expanded, the default width is
                // replaced, but the expanded default height stays the same.
                if (ChartGlobalSettings.Charts.BrowserCharts.ADVANCED_OEP_TOS_DEVMODE_ENABLED && isAdvancedOepTosExpandedTable)
                {
                    defaultWidth = ChartGlobalSettings.Charts.BrowserCharts.ADVANCED_OEP_DEVMODE_EXPANED_WIDTH;
                }
                
                // A form exactly at its default size is not written back. For example, if the
                // compact defaults were 640 by 480 and the form is 640 by 480, this returns and
                // leaves any earlier stored size as it was.
                if (this.Width == defaultWidth && this.Height == defaultHeight)
                {
                    return;
                }
                // Only the width for the current layout is overwritten, so the width saved for the
                // other layout is kept.
                if (isAdvancedOepTosExpandedTable)
                {
                    obj.AdvancedOEPExpandedWidth = this.Width;
                }
                else
                {
                    obj.AdvancedOEPWidth = this.Width;
                }
                // Height is saved to the shared field whichever layout is active, and then Save
                // writes the whole settings instance.
                obj.AdvancedOEPHeight = this.Height;
                obj.Save();
            }
            catch (Exception ex)
            {
                // Any exception from reading or saving the settings ends here and is not rethrown,
                // so the caller carries on as if nothing happened.
                var x = ex.StackTrace;
            }
        }
        #endregion //ContextMenu
    }
}
