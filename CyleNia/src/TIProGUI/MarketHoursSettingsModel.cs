/*
 * Holds process-wide market-hour settings as static minute counts, seeded with defaults and
 * replaced by Initialize with the first model the market-data service returns. The label methods
 * add these minute counts to today's midnight, so they show the defaults until Initialize has run
 * and found a model.
 */
using System;
using System.Linq;
using DalneVia.Clients.MarketData;
using DalneVia.Models;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    public static class MarketHoursSettingsModel
    {
        // If multiple hours for different markets are ever supported, only this one property needs to change. Everything else is based on this.
        public static string MARKET { get; set; } = "us_equities";
        public static int MINUTES_UNTIL_MARKET_OPEN { get; set; } = 570;
        public static int MARKET_OPEN_MINUTES_FULL_DAY { get; set; } = 390;
        public static int MARKET_OPEN_MINUTES_HALF_DAY { get; set; } = 210;
        public static int PRE_MARKET_MINUTES { get; set; } = 330;
        public static int POST_MARKET_MINUTES { get; set; } = 240;

        public static void Initialize()
        {
            var webApiBaseUrl = XmlHelper.Text(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "MARKET_DATA"), "SERVICE_ENDPOINT"), "bws.example/BrokersWebService/v1");
            var marketDataClient = new SettingsClient(webApiBaseUrl);
            var response = marketDataClient.GetMarketHours();
            // Only the first returned model is used; an empty response leaves every property at
            // its current value.
            var marketModel = response.FirstOrDefault();

            if (marketModel == null)
            {
                return;
            }

            MARKET                       = marketModel.Market;
            MINUTES_UNTIL_MARKET_OPEN    = marketModel.MinutesUntilOpen;
            MARKET_OPEN_MINUTES_FULL_DAY = marketModel.FullDayOpenMinutes;
            MARKET_OPEN_MINUTES_HALF_DAY = marketModel.HalfDayOpenMinutes;
            PRE_MARKET_MINUTES           = marketModel.PreMarketMinutes;
            POST_MARKET_MINUTES          = marketModel.PostMarketMinutes;
        }
        
        public static string GetMarketOpenTimeLabel()
        {
            int minutes = MINUTES_UNTIL_MARKET_OPEN;
            // Adds the minute count to today's midnight and formats the result; the default 570
            // gives 9:30 AM.
            DateTime futureTime = DateTime.Today.AddMinutes(minutes);
            return futureTime.ToString("h:mm tt");
        }

        public static string GetMarketCloseTimeLabel()
        {
            // Close is the open offset plus the full-day length, so the defaults give 570 + 390 =
            // 960 minutes, 4:00 PM; the half-day length is not used here.
            int minutes = MINUTES_UNTIL_MARKET_OPEN + MARKET_OPEN_MINUTES_FULL_DAY;
            DateTime futureTime = DateTime.Today.AddMinutes(minutes);
            return futureTime.ToString("h:mm tt");
        }
    }
}
