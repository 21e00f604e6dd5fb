using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using CyleNia.MiscSupport;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The user's choices that many windows read: order entry defaults, position sizing, alert
    /// templates, OddsMaker and surfing numbers, social networks and the embedded browser.
    /// </summary>
    public static partial class GuiEnvironment
    {
        #region Trading
        /// <summary>How the Money Machine sizes a position. Older callers use the second names.</summary>
        public enum MMPositionSizing { Dollars, Shares, RiskDollars, DollarAmount = Dollars, Share = Shares }
        /// <summary>How an AI (Holly) trade is sized.</summary>
        public enum AiPositionSizing { FixedShares, FixedDollars, BasedOnStopLoss }

        public static MMPositionSizing MMPositionSizingMode = MMPositionSizing.Shares;
        public static int MMPositionSize = 100;
        public static AiPositionSizing AiPositionSizingType = AiPositionSizing.FixedShares;
        public static int AiSharesPerTrade = 100;
        public static double AiDollarsPerTrade = 10000;
        public static double AiRiskDollars = 100;
        public static double HollyDefaultDollars = 10000;
        public static bool ChartFollowsAiSignalTimeframe = true;

        /// <summary>The broker's orders, positions and executions, as the Brokerage Plus window last reported them.</summary>
        public static List<RowData> CurrentOrders = new List<RowData>();
        public static List<RowData> CurrentPositions = new List<RowData>();
        public static List<RowData> CurrentExecutions = new List<RowData>();
        public static List<RowData> CurrentAiTrades = new List<RowData>();
        /// <summary>Counted up each time the list above is replaced, so a chart knows to redraw.</summary>
        public static int CurrentOrdersVersion;
        public static int CurrentExecutionsVersion;

        public static BindingListWithRemoving<ChartTradeAccount> ChartTradeAccounts = new BindingListWithRemoving<ChartTradeAccount>();
        private static TradeRequirementsSettings _tradeRequirements;

        /// <summary>What a chart trade must meet before it is sent; made when first used.</summary>
        public static TradeRequirementsSettings TradeRequirements
        {
            get { return _tradeRequirements ?? (_tradeRequirements = new TradeRequirementsSettings()); }
            set { _tradeRequirements = value; }
        }
        public static string LastPriceAlertMoneyMachineStrategy { get; set; }

        /// <summary>Order entry panel defaults.</summary>
        public static decimal OEPDefaultOrderQuantity = 1000;
        public static string OEPDefaultOrderQuantityUnits = "Shares";
        public static bool OEPStopLoss;
        public static decimal OEPDefaultStopLossValue = 1;
        public static string OEPDefaultStopLossType = "$";
        public static bool OEPProfitTarget;
        public static decimal OEPDefaultProfitTargetValue = 1;
        public static string OEPDefaultProfitTargetType = "$";
        public static decimal OEPOrderMaximumDollars = 100000;
        public static decimal OEPOrderMaximumShares = 10000;
        #endregion

        #region Alerts, OddsMaker, surfing
        /// <summary>Double-clicking a symbol sends it to the linked programs on one click instead.</summary>
        public static bool IntegrationSupportSingleClick;
        public static bool IntegrationSupportUpDownKeys;
        public static int MaxLimitAlerts { get; set; } = 100;
        public static bool LimitAlertAfterHours { get; set; }
        public static bool LoadingLimitAlerts { get; set; }
        public static int MaxLimitCharts = 20;

        public static string DefaultAlertTemplate = "";
        public static string AlertWindowAlertTemplate = "";
        public static string MultiStrategyWindowAlertTemplate = "";
        public static string PriceAlertAlertTemplate = "";
        public static string RBI_GBIWindowAlertTemplate = "";
        public static string StrategyTradeWindowAlertTemplate = "";
        public static string ExecutionsGridAlertTemplate = "";

        public static List<string> OddsMakerFavoriteFilters { get; set; } = new List<string>();
        public static int ShareSize = 100;
        public static double Commission;
        public static double Slippage;
        public static double StartingEquity = 100000;

        public static int surfingItemsPerWindow = 10;
        /// <summary>Seconds each surfed strategy stays on screen.</summary>
        public static int timeBetweenSurfs = 10;

        /// <summary>
        /// Opens the help page for a filter or an alert type: the HELP node of the global
        /// settings gives the addresses, with the code in place of {0}.
        /// </summary>
        public static void gotoHelpForFilter(string code)
        {
            OpenHelp("FILTER_URL", code);
        }

        public static void gotoHelpForAlert(string code)
        {
            OpenHelp("ALERT_URL", code);
        }

        private static void OpenHelp(string kind, string code)
        {
            string address = XmlHelper.Property(XmlHelper.Node(GlobalSettings, "HELP"), kind, "");
            if (string.IsNullOrEmpty(address) || string.IsNullOrEmpty(code))
                return;
            try
            {
                System.Diagnostics.Process.Start(string.Format(address, Uri.EscapeDataString(code)));
            }
            catch (Exception e)
            {
                LogMessage("Help for " + code + " could not be opened: " + e.Message);
            }
        }
        #endregion

        #region Social networks
        public static System.Collections.Generic.List<string> TwitterHashtags = new System.Collections.Generic.List<string>();
        public static bool TwitterUseExternalComposer;
        public static bool isFacebookInintialized { get; set; }
        public static bool isStocktwitsInitialized { get; set; }
        public static bool stTwitter { get; set; }
        public static bool stFacebook { get; set; }
        public static bool stLinkedIn { get; set; }

        /// <summary>
        /// A short link for the address through the shortening service the TINY_URL setting
        /// names (its ADDRESS, with the long address in place of {0}); the long address when
        /// there is none or it fails.
        /// </summary>
        public static string makeTinyURL(string longUrl)
        {
            string service = XmlHelper.Property(XmlHelper.Node(GlobalSettings, "TINY_URL"), "ADDRESS", "");
            if (string.IsNullOrEmpty(service) || string.IsNullOrEmpty(longUrl))
                return longUrl;
            try
            {
                using (WebClient client = new WebClient())
                {
                    string shortUrl = client.DownloadString(string.Format(service, Uri.EscapeDataString(longUrl))).Trim();
                    return shortUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? shortUrl : longUrl;
                }
            }
            catch (Exception e)
            {
                LogMessage("makeTinyURL: " + e.Message);
                return longUrl;
            }
        }
        #endregion

        #region Embedded browser
        public static bool ShowDevTools;
        public static bool CefSharpDisableBrowserGPUAcceleration { get; set; }
        public static bool CefSharpVerboseLoggingEnabled;
        public static string CefSharpFeatureNotAvailableMessage = "This feature needs the embedded browser, which is not available.";
        public static string CefSharpInitializedFailedErrorMessage = "The embedded browser could not be started.";
        #endregion
    }
}
