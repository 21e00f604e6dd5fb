/*
 * Builds the chart window's toolbar buttons and runs the server subscriptions behind their status
 * displays. The builder methods each return a new button or drop menu whose click handlers call
 * other methods of the form, such as setting the chart type or starting a drawing tool.
 * Halt/resume alerts arrive through one cancelable server subscription and are shown both in the
 * status menu and in the browser chart. Streaming alerts for the current symbol, with a one-row
 * history request, are handed to a single alert manager whose events are marshalled to the UI
 * thread and forwarded to the JavaScript bridge. Support/resistance updates pick the nearest
 * recent line on each side of the last price.
 */
using Facebook;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Forms.Integration;
using System.Xml;
using TimeZoneConverter;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using static CyleNia.ZenbeLio.TopListRequest;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.Controls;
using CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;
using CyleNia.TIProGUI.Properties;
using CyleNia.XML;
using System.Xml.Linq;

namespace CyleNia.TIProGUI
{
    public partial class Charts : System.Windows.Forms.Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {
        #region ChartMenuToolBar

        #region ChartType
        /// <summary>
        /// Builds the drop-down button for switching chart type; its icon is the candlestick image.
        /// </summary>
        private PopperMenuButton GetChartTypeMenu()
        {
            List<CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.SubMenuButton> subMenuButtons = GetChartTypeSubmenu();

            // The button takes the submenu list first so that its SubMenuButtons collection can
            // seed the drop container created below.
            PopperMenuButton popperMenuButton = new PopperMenuButton(subMenuButtons)
            {
                DarkImage = Resources.chart_toolbar_area_submenu_dark_candle,
                LightImage = Resources.chart_toolbar_area_submenu_light_candle,
                ToolTipText = "Select Chart type",
            };

            // The drop container is tinted with the chart's current background color, so a later
            // theme change does not reach an already built container through this call.
            popperMenuButton.PopedContainer = new ExpandableDropMenu(popperMenuButton.SubMenuButtons, chart1.BackColor);

            return popperMenuButton;
        }

        /// <summary>
        /// Returns one button per chart type: Candlestick, OHLC, HLC, Area, Line and Bar, in that
        /// order, which is the order they appear in the drop menu.
        /// </summary>
        private List<SubMenuButton> GetChartTypeSubmenu()
        {
            return new List<SubMenuButton>()
            {
                new SubMenuButton()
                {
                    DarkImage = Resources.chart_toolbar_area_submenu_dark_candle,
                    LightImage = Resources.chart_toolbar_area_submenu_light_candle,
                    ClickSubscriber = (s,e)=>
                    {
                        // Each handler routes through SetChartTypeAndUpdateTheme so that the type
                        // change and the theme refresh happen together.
                        SetChartTypeAndUpdateTheme(TIChartType.Candlestick);
                    } ,
                    ToolTipText = "Cick to set Candle type",
                },

                new SubMenuButton()
                {
                    DarkImage = Resources.chart_toolbar_area_submenu_dark_ohlc,
                    LightImage = Resources.chart_toolbar_area_submenu_light_ohlc,
                    ClickSubscriber = (s,e)=>
                    {
                        SetChartTypeAndUpdateTheme(TIChartType.OHLC);
                    } ,
                    ToolTipText = "Cick to set OHLC type",
                },

                new SubMenuButton()
                {
                    DarkImage = Resources.chart_toolbar_area_submenu_dark_hlc,
                    LightImage = Resources.chart_toolbar_area_submenu_light_hlc,
                    ClickSubscriber = (s,e)=>
                    {
                        SetChartTypeAndUpdateTheme(TIChartType.HLC);
                    } ,
                    ToolTipText = "Cick to set HLC type",
                },

                new SubMenuButton()
                {
                    DarkImage = Resources.chart_toolbar_area_submenu_dark_area,
                    LightImage = Resources.chart_toolbar_area_submenu_light_area,
                    ClickSubscriber = (s,e)=>
                    {
                        SetChartTypeAndUpdateTheme(TIChartType.Area);
                    } ,
                    ToolTipText = "Cick to set Area type",
                },

                new SubMenuButton()
                {
                    DarkImage = Resources.chart_toolbar_area_submenu_dark_line,
                    LightImage = Resources.chart_toolbar_area_submenu_light_line,
                    ClickSubscriber = (s,e)=>
                    {
                        SetChartTypeAndUpdateTheme(TIChartType.Line);
                    } ,
                    ToolTipText = "Cick to set Line type",
                },

                new SubMenuButton()
                {
                    DarkImage = Resources.chart_toolbar_area_submenu_dark_bar,
                    LightImage = Resources.chart_toolbar_area_submenu_light_bar,
                    ClickSubscriber = (s,e)=>
                    {
                        SetChartTypeAndUpdateTheme(TIChartType.Bar);
                    } ,
                    ToolTipText = "Cick to set Bar type",
                }
            };
        }
        #endregion

        #region Pencil
        /// <summary>
        /// Builds the pencil drop-down that holds the drawing tools and the annotation color
        /// picker.
        /// </summary>
        private PopperMenuButton GetPencilToolBar()
        {
            List<CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.SubMenuButton> subMenuButtons = GetPencilToolBarSubmenu();

            PopperMenuButton popperMenuButton = new PopperMenuButton(subMenuButtons)
            {
                DarkImage = Resources.chart_toolbar_dark_pencil,
                LightImage = Resources.chart_toolbar_light_pencil,
                ToolTipText = "Set a Horizontal Line, Trend Line, Text, Arrow or Color",
            };

            // As with the chart type menu, the container takes the chart background color at build
            // time.
            popperMenuButton.PopedContainer = new ExpandableDropMenu(popperMenuButton.SubMenuButtons, chart1.BackColor);

            return popperMenuButton;
        }
        /// <summary>
        /// Returns six buttons: horizontal line, trend line, text, arrow, anchored VWAP and color;
        /// each click only calls the matching Toolbar*Selected method.
        /// </summary>
        private List<CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.SubMenuButton> GetPencilToolBarSubmenu()
        {
            List<CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.SubMenuButton> subMenus = new List<SubMenuButton>()
            {
                new SubMenuButton()
                {
                    DarkImage = Resources.chart_toolbar_pencil_submenu_dark_horizontal,
                    LightImage = Resources.chart_toolbar_pencil_submenu_light_horizontal,
                    ClickSubscriber = (s,e)=>
                    {
                        ToolbarHorizontalLineSelected();
                    } ,
                    ToolTipText = "Click to add Horizontal Line",
                },

                new SubMenuButton()
                {
                    DarkImage = Resources.chart_toolbar_pencil_submenu_dark_trend,
                    LightImage = Resources.chart_toolbar_pencil_submenu_light_trend,
                    ClickSubscriber = (s,e)=>
                    {
                        ToolbarTrendLineSelected();
                    } ,
                    ToolTipText = "Click to add Trend Line"
                },

                new SubMenuButton()
                {
                    DarkImage = Resources.chart_toolbar_pencil_submenu_dark_text,
                    LightImage = Resources.chart_toolbar_pencil_submenu_light_text,
                    ClickSubscriber = (s,e)=>
                    {
                        ToolbarTextSelected();
                    } ,
                    ToolTipText = "Click to add Text"
                },

                new SubMenuButton()
                {
                    DarkImage = Resources.chart_toolbar_pencil_submenu_dark_arrow,
                    LightImage = Resources.chart_toolbar_pencil_submenu_light_arrow,
                    ClickSubscriber = (s,e)=>
                    {
                        ToolbarArrowSelected();
                    } ,
                    ToolTipText = "Click to add an Arrow"
                },

                new SubMenuButton()
                {
                    DarkImage = Resources.chart_toolbar_pencil_submenu_dark_anchor,
                    LightImage = Resources.chart_toolbar_pencil_submenu_light_anchor,
                    ClickSubscriber = (s,e)=>
                    {
                        ToolbarAnchorSelected();
                    } ,
                    ToolTipText = "@examplecoach Anchored VWAP"
                },

                new SubMenuButton()
                {
                    DarkImage = Resources.chart_toolbar_pencil_submenu_dark_color,
                    LightImage = Resources.chart_toolbar_pencil_submenu_light_color,
                    ClickSubscriber = (s,e)=>
                    {
                        // The color entry acts on the currently selected annotation rather than
                        // adding a new one.
                        ToolbarColorSelected();
                    } ,
                    ToolTipText = "Click to change color of selected annotation"
                },
            };

            return subMenus;
        }
        #endregion


        /// <summary>
        /// Builds the toggle button for the symbol's liked state; its selected and unselected
        /// images come in dark and light variants.
        /// </summary>
        private SelectableMenuButton GetHeartToolBarMenu()
        {
            SelectableMenuButton heartButton = new SelectableMenuButton()
            {
                NotSelectedImageDark = Resources.chart_toolbar_dark_heart_unclicked,
                NotSelectedImageLight = Resources.chart_toolbar_light_heart_unclicked,
                SelectedImageDark = Resources.chart_toolbar_dark_heart_clicked,
                SelectedImageLight = Resources.chart_toolbar_light__heart_clicked,

                ClickSubscriber = (s, e) =>
                {
                    // The click does not flip the button's own state here; it sends a request, and
                    // the displayed state follows _heartIsLiked.
                    SetHeartLikedStatus();
                }
            };

            // Initial selection mirrors the cached liked flag at build time.
            heartButton.SetSelected(_heartIsLiked);

            return heartButton;
        }

        /// <summary>
        /// Marks the buy side as the hovered action before showing the shared context menu, so menu
        /// handlers can tell which side opened it.
        /// </summary>
        private void DisplayBuy()
        {
            // The two hover flags are kept mutually exclusive; the short flag is cleared first so
            // both are never true at once.
            _hoveringOnShort = false;
            _hoveringOnBuy = true;
            this.contextMenuStrip1.Show();
        }

        /// <summary>
        /// Mirror of DisplayBuy for the short side, using the same context menu.
        /// </summary>
        private void DisplayShort()
        {
            _hoveringOnBuy = false;
            _hoveringOnShort = true;
            this.contextMenuStrip1.Show();
        }

        /// <summary>
        /// Requests the opposite of the current liked state, for example false when _heartIsLiked
        /// is true; _heartIsLiked itself is not changed in this method.
        /// </summary>
        private void SetHeartLikedStatus()
        {
            HeartRequest request = new HeartRequest()
            {
                Symbol = _symbol,
                Like = !_heartIsLiked,
                UpdateSymbolList = true
            };


            SendHeartStatusRequest(request);
        }
        /// <summary>
        /// Plain button that opens the indicator manager; it reuses the same click handler as the
        /// indicator manager menu item.
        /// </summary>
        private MenuButton GetChartToolBarMenu()
        {
            return new MenuButton()
            {
                DarkImage = Resources.chart_toolbar_dark_chart,
                LightImage = Resources.chart_toolbar_light_indicator,
                ClickSubscriber = _indicatorManagerToolStripMenuItem_Click,
                ToolTipText = "Add/Remove Indicators",
            };
        }

        /// <summary>
        /// Registers a server listener for halt and resume events on the current Symbol.
        /// </summary>
        private void SubscribeHaltAlerts()
        {
            Dictionary<string, byte[]> msg = TalkWithServer.CreateMessage(
                "command", ChartGlobalSettings.Charts.HALT_RESUME_COMMAND,
                "subcommand", "haltresume_add_listener",
                "symbol", Symbol);
            // If the message cannot be built, the method returns before touching any existing
            // subscription, so an older listener stays active.
            if (msg == null)
                return;


            // Any earlier listener is cancelled first so that changing symbols never leaves two
            // halt listeners sending responses.
            UnSubscribeHaltAlerts();
            // A fresh token is stored so that UnSubscribeHaltAlerts can cancel exactly this
            // request later.
            _haltResumeCancelToken = new TalkWithServer.CancelToken();
            _connectionMaster.SendManager.SendMessage(msg, HaltResumeResponse, true, null, _haltResumeCancelToken);
        }

        private void UnSubscribeHaltAlerts()
        {
            if (_haltResumeCancelToken != null)
            {
                _connectionMaster.SendManager.CancelMessage(_haltResumeCancelToken);
                _haltResumeCancelToken = null;
            }
        }

        /// <summary>
        /// Callback for the halt listener; it turns each server reply into a show or hide of the
        /// halt notification.
        /// </summary>
        private void HaltResumeResponse(byte[] body, object clientId)
        {
            try
            {
                // A null body is treated as a lost subscription and triggers a full resubscribe,
                // which also cancels the old token.
                if (body == null)
                {
                    SubscribeHaltAlerts();
                    return;
                }

                // The reply is XML; only the first child element of the root is read.
                XmlNode root = XmlHelper.Get(body);
                XmlElement el = XmlHelper.Node(root, 0);

                // status defaults to 0 when absent, so a missing attribute counts as "not halted";
                // reason defaults to an empty string.
                int status = XmlHelper.Property(el, "status", 0);
                string description = XmlHelper.Property(el, "reason", string.Empty);

                // Only status 1 turns the notification on; any other value, including 0, hides it.
                ToggleHaltNotification(status == 1, description);

            }
            catch (Exception ex)
            {
                // Parsing errors are caught so a malformed reply does not escape the network
                // callback.
                ex.ToString();
            }
        }

        /// <summary>
        /// Shows or hides the halt notification on the UI thread and mirrors the same state into
        /// the browser chart.
        /// </summary>
        private void ToggleHaltNotification(bool onNotification, string description = null)
        {
            MiscHelper.BeginInvokeIfRequired(this, (MethodInvoker)(() =>
            {
                if (onNotification == true)
                {
                    // The reason text becomes the tooltip of both the first status label and the
                    // status picture, so hovering either shows why trading stopped.
                    this.toolTip1.SetToolTip(this._MenuToolBar.StatusMenu.LabelInformation.First(), description);
                    this.toolTip1.SetToolTip(this._MenuToolBar.StatusMenu.MenuPictureBox, description);
                    this._MenuToolBar.StatusMenu.Show();
                    // The earnings menu is toggled to collapse so the halt notice has room in the
                    // toolbar row.
                    _MenuToolBar.EarningsMenu.ToggleCollapse();
                    // Resizing runs after Show so the status menu's bounds are already laid out
                    // when they are measured.
                    ResizeStatusNotification();
                }
                else
                {
                    this._MenuToolBar.StatusMenu.Hide();
                    // When the halt clears, the earnings notice is resized to reclaim the freed
                    // space.
                    ResizeEarningsNotification();
                }

                // The bridge call runs in both branches; it is skipped only when the bridge object
                // is null.
                _chartJSBridgeExcuteScript?.ExecuteHaltedNotificationData(onNotification, description);
            }));
        }

        /// <summary>
        /// Restarts streaming alerts for the current symbol using the globally configured alert
        /// config.
        /// </summary>
        private void RequestStreamingAlerts()
        {
            // Returns only when the bridge exists and reports not ready; if the bridge object is
            // null the comparison yields null, not false, and the method continues.
            if (_chartJSBridgeInteractionObj?.ChartJsReady == false)
            {
                return;
            }

            string config = ChartGlobalSettings.Charts.BrowserCharts.ALERTS_CONFIG_STRING;

            // With no configured alert string there is nothing to subscribe to.
            if (config.DoesNotHaveValue())
            {
                return;
            }

            // Replaces any existing SingleSymbol filter with the current symbol. Example:
            // "a=1&SingleSymbol=X&b=2" has startAt 3 and endAt at "&b", so "&SingleSymbol=X" is
            // removed, leaving "a=1&b=2", and "&SingleSymbol=SYM" is then appended.
            string singleSymbolFilter = "&SingleSymbol=";
            var startAt = config.IndexOf(singleSymbolFilter);
            if (startAt != -1)
            {
                var length = config.Length;
                var endAt = config.IndexOf('&', startAt + singleSymbolFilter.Length);
                // When the filter is the last parameter, no '&' follows it and the removal runs to
                // the end of the string.
                if (endAt != -1)
                {
                    length = endAt;
                }
                config = config.Remove(startAt, length - startAt);
            }
            config += singleSymbolFilter + Symbol;

            // The previous manager is fully unsubscribed before being replaced, so events for the
            // old symbol stop arriving.
            if (_streamingAlertsManager != null)
            {
                _streamingAlertsManager.UnsubscribedAll();
                _streamingAlertsManager = null;
            }

            // History asks for at most one alert ending at the server's current date;
            // StreamingAlertHistory_HistoryData also keeps only the first row.
            var alertHistory = new HistoryRequest()
            {
                Config = config,
                EndTime = ServerFormats.Now.Date,
                MaxCount = 1
            };
            // No-repeat behaviour and its interval come from the global browser-chart settings and
            // are fixed for the life of this manager.
            _streamingAlertsManager = new AlertNoRepeatManager(_connectionMaster, new StreamingAlertsManagerNoRepeatSettings()
            {
                StreamingAlertConfig = config,
                NoRepeatEnabled = ChartGlobalSettings.Charts.BrowserCharts.ALERTS_NO_REPEAT_ENABLED,
                RepeatInterval = ChartGlobalSettings.Charts.BrowserCharts.ALERTS_NO_REPEAT_INTERVAL,
                StreamingAlertHistory = alertHistory
            });

            // Live streaming is wired before the history request; both depend on the manager just
            // created.
            SubscribeAlertSingleSymbol();
            SubscribeAlertHistorySingleSymbol();
        }

        /// <summary>
        /// Subscribe to receive streaming alert data
        /// </summary>
        private void SubscribeAlertSingleSymbol()
        {
            // Handlers are attached before StartStreamingAlerts so that the first config and data
            // events reach this form.
            _streamingAlertsManager.StreamingAlertsData += new CyleNia.ZenbeLio.StreamingAlertsData(StreamingAlerts_StreamingAlertsData);
            _streamingAlertsManager.StreamingAlertsConfig += new CyleNia.ZenbeLio.StreamingAlertsConfig(StreamingAlerts_StreamingAlertsConfig);

            _streamingAlertsManager.StartStreamingAlerts();
        }

        public void SubscribeAlertHistorySingleSymbol()
        {
            // Attaches the one-shot history handler and then starts the history request on the
            // current manager, which must already exist.
            _streamingAlertsManager.HistoryData += StreamingAlertHistory_HistoryData;

            _streamingAlertsManager.StartStreamingAlertsHistory();
        }

        /// <summary>
        /// Handles the history reply: sends only the newest alert, if any, to the chart, then stops
        /// listening for history.
        /// </summary>
        private void StreamingAlertHistory_HistoryData(List<RowData> alerts, CyleNia.ZenbeLio.History sender)
        {
            MiscHelper.BeginInvokeIfRequired(this, (MethodInvoker)(() =>
            {
                List<RowData> mostRecentRows = new List<RowData>();
                // A null or empty list still produces a call with an empty row list, so the chart
                // bridge and the support/resistance logic run either way.
                if (alerts != null && alerts.Count > 0)
                {
                    mostRecentRows.Add(alerts[0]);
                }
                var imageCashManager = _connectionMaster.ImageCacheManager;
                var generalInfo = GuiEnvironment.GetGeneralInfo(_connectionMaster.SendManager);
                _chartJSBridgeExcuteScript?.ExecuteStreamingAlertsData(mostRecentRows, imageCashManager, generalInfo);

                AddBrowserSupportResistanceLines(mostRecentRows);

            }));
            // This unsubscribe is outside the UI-thread lambda, so the history subscription ends
            // after the first reply whichever thread delivered it.
            UnsubscribeStreamingAlertHistory();
        }

        /// <summary>
        /// Unsubscribe from listening to alert data
        /// </summary>
        private void UnsubscribeStreamingAlertHistory()
        {
            // Guarded so it is harmless after the manager has been cleared by
            // RequestStreamingAlerts.
            if (_streamingAlertsManager != null)
            {
                _streamingAlertsManager.HistoryData -= StreamingAlertHistory_HistoryData;
                _streamingAlertsManager.UnsubscribeHistory();
            }
        }

        /// <summary>
        /// Marshalls columns on the Javascript side
        /// </summary>
        /// <param name="source">A streaming alert</param>
        private void StreamingAlerts_StreamingAlertsConfig(StreamingAlerts source)
        {
            // Column definitions are forwarded to the browser chart on the UI thread so the
            // following alert rows can be laid out against them.
            MiscHelper.BeginInvokeIfRequired(this, (MethodInvoker)(() =>
            {
                _chartJSBridgeExcuteScript?.ExecuteStreamingAlertsColumns(source.Columns);
            }));
        }
        /// <summary>
        /// Each batch of live alerts is sent to the chart and also fed into the browser
        /// support/resistance lines, the same two steps the history handler takes.
        /// </summary>
        private void StreamingAlerts_StreamingAlertsData(List<RowData> data, CyleNia.ZenbeLio.StreamingAlerts source)
        {
            MiscHelper.BeginInvokeIfRequired(this, (MethodInvoker)(() =>
            {
                var imageCashManager = _connectionMaster.ImageCacheManager;
                var generalInfo = GuiEnvironment.GetGeneralInfo(_connectionMaster.SendManager);
                _chartJSBridgeExcuteScript?.ExecuteStreamingAlertsData(data, imageCashManager, generalInfo);

                AddBrowserSupportResistanceLines(data);

            }));
        }

        /// <summary>
        /// Recomputes the nearest resistance above and support below the last price and sends them
        /// to the browser chart.
        /// </summary>
        void StreamingAlertsNextSupportResistanceManager_DataUpdated()
        {

            MiscHelper.BeginInvokeIfRequired(this, (MethodInvoker)(() =>
            {
                try
                {
                    var lastPrice = GetLastPrice();
                    var nextResistanceLines = _streamingAlertsNextSupportResistanceManager.GetNextResistanceLines(_symbol);
                    var nextSupportLines = _streamingAlertsNextSupportResistanceManager.GetNextSupportLines(_symbol);
                    // Lines are ordered by their To time, newest first, with a null To sorted as
                    // oldest; the first one above the last price wins. Example: with last price 50
                    // and lines at 52 (To today) and 55 (To yesterday), 52 is chosen.
                    var nextResistanceLine = nextResistanceLines?.OrderByDescending(x => x.To ?? DateTime.MinValue)
                        .Where(x => x.Price > lastPrice)
                            .FirstOrDefault();


                    // Despite its name, this list carries both the resistance and the support
                    // result.
                    var resistanceResults = new List<SupportResistanceLineViewModel>();

                    if (nextResistanceLine != null)
                    {
                        resistanceResults.Add(new SupportResistanceLineViewModel
                        {
                            Code = nextResistanceLine.Code,
                            Count = nextResistanceLines.Count,
                            From = nextResistanceLine.From,
                            IsSupport = nextResistanceLine.IsSupport,
                            Price = nextResistanceLine.Price,
                            Symbol = nextResistanceLine.Symbol,
                            To = nextResistanceLine.To,
                        });
                    }

                    if (nextSupportLines != null)
                    {
                        // Same selection as resistance but strictly below the last price; a line
                        // exactly at the last price is picked on neither side.
                        var nextSupportLine = nextSupportLines.OrderByDescending(x => x.To ?? DateTime.MinValue)
                            .Where(x => x.Price < lastPrice)
                            .FirstOrDefault();
                        if (nextSupportLine != null)
                        {
                            resistanceResults.Add(new SupportResistanceLineViewModel
                            {
                                Code = nextSupportLine.Code,
                                Count = nextSupportLines.Count,
                                From = nextSupportLine.From,
                                IsSupport = nextSupportLine.IsSupport,
                                Price = nextSupportLine.Price,
                                Symbol = nextSupportLine.Symbol,
                                To = nextSupportLine.To,
                            });
                        }
                    }

                    // Nothing is sent when neither side has a qualifying line, so the chart keeps
                    // whatever it showed before.
                    if (resistanceResults.Count == 0) return;

                    _chartJSBridgeExcuteScript?.ExecuteNextSupportResistanceLinesData(resistanceResults);
                }
                catch (Exception ex)
                {
                    // Exceptions are caught inside the UI-thread lambda so a failure here does not
                    // reach the message loop.
                    var innerEx = ex.InnerException;
                }
            }));
        }
        #region StatusMenu
        /// <summary>
        /// Initializes Statusmenu which notifies anytime symbol is halted/resumed trading.
        /// </summary>
        private ResizableAnnotationsMenu GetStatusMenu()
        {
            // The status menu holds one picture and one label; the label is named so it can later
            // be sized by name.
            ResizableAnnotationsMenu statusMenu = new ResizableAnnotationsMenu(
                new AnnotationsMenuCollection()
                {
                    MainMenuPicture = new MenuPictureBox()
                    {
                        DarkImage = Resources.HaltedStatus,
                        LightImage = Resources.HaltedStatus,
                        ToolTipText = "",
                    },
                    ListLabels = new List<Label>()
                    {
                        new Label()
                        {
                            // Label text comes from the localized phrase list, with "***" shown
                            // when the phrase is missing.
                            Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "ALERT_STATUS_HALTED"), "TEXT", "***"),
                            Name = "HaltedLabel",
                        },
                    },

                });

            // The menu's colors are derived against the chart background passed first, together
            // with the fixed colors that follow.
            statusMenu.SetDynamicBackgroundColor(chart1.BackColor, Color.FromArgb(255, 196, 196), Color.FromArgb(255, 0, 0), Color.FromArgb(230, 93, 93), Color.FromArgb(255, 196, 196));
            return statusMenu;
        }
        /// <summary>
        /// Expands or collapses the Status menu to fit the menu container
        /// </summary>
        private void ResizeStatusNotification()
        {
            // Layout is suspended while width and collapse state change so the flow panel reflows
            // only once at ResumeLayout.
            flowLayoutPanelMenuContainer.SuspendLayout();

            var containerWidth = flowLayoutPanelMenuContainer.Width;

            // The halted label is pinned to a width of 100 before measuring, so the expanded size
            // comparison below is stable.
            _MenuToolBar.StatusMenu.SetLabelWidth("HaltedLabel", 100);

            // && binds tighter than ||: collapse when an expanded menu overruns the container
            // width by the 10-pixel margin, or whenever the panel is more than 7 pixels taller
            // than the menu, meaning the row has wrapped. Example: menu height 30 and panel height
            // 40 collapses, since 40 > 37.
            if (_MenuToolBar.StatusMenu.IsExpanded && containerWidth < (_MenuToolBar.StatusMenu.Right + 10) || flowLayoutPanelMenuContainer.Height > _MenuToolBar.StatusMenu.Height + 7)
            {
                _MenuToolBar.StatusMenu.ToggleCollapse();
            }
            else if (_MenuToolBar.StatusMenu.IsCollapsed && containerWidth > _MenuToolBar.StatusMenu.ExpandedWidth + _MenuToolBar.StatusMenu.Left + 5
                && flowLayoutPanelMenuContainer.Height <= _MenuToolBar.StatusMenu.Height + 7)
            {
                _MenuToolBar.StatusMenu.ToggleExpand();
            }

            flowLayoutPanelMenuContainer.ResumeLayout();
        }

        #endregion

        #region EarningsMenu
        /// <summary>
        /// Builds the earnings notice; only the first label has fixed text, and the other four
        /// start empty and are addressed by name.
        /// </summary>
        private ResizableAnnotationsMenu GetEarningsMenu()
        {
            return new ResizableAnnotationsMenu(
                new AnnotationsMenuCollection()
                {
                    MainMenuPicture = new MenuPictureBox()
                    {
                        DarkImage = Resources.E_topOfChart_icon,
                        LightImage = Resources.E_topOfChart_icon,
                        ToolTipText = "",
                    },
                    ListLabels = new List<Label>()
                    {
                        new Label()
                        {
                            Text = "Earnings",
                            Name = "EarningsLabel"
                        },
                        new Label()
                        {
                            Name = "EarningsDaysLabel"
                        },
                        new Label()
                        {
                            Name = "EarningsFromNowOnLabel"
                        },
                        new Label()
                        {
                            Name = "EarningsDateLabel"
                        },
                        new Label()
                        {
                            Name = "EarningsMarketStatusLabel"
                        },
                    }
                });

        }
        #endregion

        #region BuyMenu

        /// <summary>
        /// Buy button with separate images for the defined, undefined and pressed states.
        /// </summary>
        private MenuDefinableButton GetBuyToolBarMenu()
        {
            MenuDefinableButton buyButton = new MenuDefinableButton()
            {
                DefinedImage = Resources.chart_toolbar_buy_active,
                UndefinedImage = Resources.chart_toolbar_buy_grey,
                DefinedMouseDownImage = Resources.chart_toolbar_buy_active_mouse_down,
                ClickSubscriber = (s, e) =>
                {
                    ToolbarBuySelected();
                },
                ToolTipText = "Click to initiate buy"
            };

            // The definition is taken from the current long trade requirements when the button is
            // built.
            buyButton.SetDefinition(GuiEnvironment.TradeRequirements.AllLongRequirements);

            return buyButton;
        }
        #endregion

        #region ShortMenu

        /// <summary>
        /// Short counterpart of the buy button, defined from the short trade requirements.
        /// </summary>
        private MenuDefinableButton GetShortToolBarMenu()
        {
            MenuDefinableButton shortButton = new MenuDefinableButton()
            {
                DefinedImage = Resources.chart_toolbar_sell_active,
                UndefinedImage = Resources.chart_toolbar_sell_grey,
                DefinedMouseDownImage = Resources.chart_toolbar_sell_active_mouse_down,
                ClickSubscriber = (s, e) =>
                {
                    ToolbarShortSelected();
                },
                ToolTipText = "Click to initiate short",
            };

            shortButton.SetDefinition(GuiEnvironment.TradeRequirements.AllShortRequirements);

            return shortButton;
        }

        #endregion

        #region PriceAlertMenu
        /// <summary>
        /// Plain button that reuses the chart menu's limit-alert handler to create a price alert.
        /// </summary>
        private MenuButton GetPriceAlertBarMenu()
        {
            return new MenuButton()
            {
                DarkImage = Resources.chart_toolbar_dark_pricealert,
                LightImage = Resources.chart_toolbar_light_pricealert,
                ClickSubscriber = CreateLimitAlertFromChartMenu_Click,
                ToolTipText = "Add Price Alert"
            };
        }


        #endregion


        #region CameraMenu
        /// <summary>
        /// Plain button that reuses the camera click handler to share a snapshot of the chart.
        /// </summary>
        private MenuButton GetCameraMenuButton()
        {
            return new MenuButton()
            {
                DarkImage = Resources.chart_toolbar_camera_white,
                LightImage = Resources.chart_toolbar_camera_black,
                ClickSubscriber = cameraButton_Click,
                ToolTipText = "Share Snapshot"
            };
        }
        #endregion

        #endregion

        /// <summary>
        /// The indicator menu is rebuilt on the UI thread whenever the column library arrives,
        /// since the callback may come from another thread.
        /// </summary>
        private void _columnManager_ColumnLibraryReceived()
        {
            MiscHelper.BeginInvokeIfRequired(this, (MethodInvoker)(() =>
            {
                BuildIndicatorMenu(_indicatorsToolStripMenuItem);
            }));
        }

        /// <summary>
        /// Keeps the status line at least one text line tall by placing a filler label holding a
        /// single space in it.
        /// </summary>
        private void SetStatusLineHeight()
        {
            _fillerLabel.SetText(" ");

            // The Contains check makes repeated calls idempotent, so the filler is added at most
            // once.
            if (!flowLayoutPanelStatusLine.Controls.Contains(_fillerLabel))
            {
                flowLayoutPanelStatusLine.Controls.Add(_fillerLabel);
            }
        }
    }
}
