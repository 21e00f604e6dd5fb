/*
 * Holds one quick button's settings as plain strings and numbers, and moves them to and from a
 * layout XML node. Save writes every setting as a named property, and the static Restore builds a
 * new instance from those same names. Restore falls back to the defaults the property initializers
 * use, so a node that lacks some properties still restores. The property names are the stored
 * format: a new setting needs a matching line in both Save and Restore, or it is lost on the next
 * restore.
 */
using System.Xml;
using CyleNia.XML;

namespace EvvoTia
{
    /// <summary>
    /// One quick button of the positions grid: what order a click sends (side, type, size,
    /// default price, time in force) and which exits and time stop go with it.
    /// </summary>
    public class QuickButtonSetup
    {
        public string ButtonName { get; set; } = "";
        /// <summary>"Buy" or "Sell".</summary>
        public string OrderSide { get; set; } = "Buy";
        /// <summary>"Market", "Limit", "Stop" or "Stop Limit".</summary>
        public string OrderType { get; set; } = "Market";
        /// <summary>"Last", "Ask", "Bid" or "Prompt".</summary>
        public string OrderDefaultPrice { get; set; } = "Last";
        /// <summary>
        /// Stored as given; nothing in this class checks its sign or size.
        /// </summary>
        public decimal OrderLimitPriceOffset { get; set; }
        /// <summary>
        /// Defaults to 100, both here and in Restore.
        /// </summary>
        public decimal OrderQuantity { get; set; } = 100;
        /// <summary>"Shares", "Dollars" or, on a position, "Percent" of it.</summary>
        public string OrderQuantityUnits { get; set; } = "Shares";

        /// <summary>"Day", "GTC" or "Custom".</summary>
        public string TIFSetting { get; set; } = "Day";
        /// <summary>
        /// The count that goes with TIFCustomIncrement; defaults to 0 here and in Restore.
        /// </summary>
        public int TIFCustomValue { get; set; }
        /// <summary>"Seconds", "Minutes", "Hours" or "Days".</summary>
        public string TIFCustomIncrement { get; set; } = "Minutes";
        public bool TIFFillAfterHours { get; set; }

        /// <summary>
        /// Turns the stop loss on; StopLossType and StopLossValue are saved and restored whether or
        /// not it is on.
        /// </summary>
        public bool StopLoss { get; set; }
        /// <summary>"$" or "%".</summary>
        public string StopLossType { get; set; } = "$";
        public decimal StopLossValue { get; set; }
        /// <summary>
        /// Turns the profit target on; ProfitTargetType takes the same "$" or "%" choices as
        /// StopLossType, with the same "$" default.
        /// </summary>
        public bool ProfitTarget { get; set; }
        public string ProfitTargetType { get; set; } = "$";
        public decimal ProfitTargetValue { get; set; }

        /// <summary>"None", "After Open" or "Before Close".</summary>
        public string TimeStopSetting { get; set; } = "None";
        /// <summary>
        /// Both time stop counts default to 0 here and in Restore.
        /// </summary>
        public int TimeStopMinutes { get; set; }
        public int TimeStopDays { get; set; }

        /// <summary>
        /// Writes every setting unconditionally, including defaults and switched-off exits, so a
        /// restore gives back exactly these values.
        /// </summary>
        public void Save(XmlNode description)
        {
            description.SetProperty("NAME", ButtonName);
            description.SetProperty("SIDE", OrderSide);
            description.SetProperty("TYPE", OrderType);
            description.SetProperty("DEFAULT_PRICE", OrderDefaultPrice);
            description.SetProperty("LIMIT_OFFSET", OrderLimitPriceOffset);
            description.SetProperty("QUANTITY", OrderQuantity);
            description.SetProperty("QUANTITY_UNITS", OrderQuantityUnits);
            description.SetProperty("TIF", TIFSetting);
            description.SetProperty("TIF_VALUE", TIFCustomValue);
            description.SetProperty("TIF_INCREMENT", TIFCustomIncrement);
            description.SetProperty("TIF_AFTER_HOURS", TIFFillAfterHours);
            description.SetProperty("STOP_LOSS", StopLoss);
            description.SetProperty("STOP_LOSS_TYPE", StopLossType);
            description.SetProperty("STOP_LOSS_VALUE", StopLossValue);
            description.SetProperty("PROFIT_TARGET", ProfitTarget);
            description.SetProperty("PROFIT_TARGET_TYPE", ProfitTargetType);
            description.SetProperty("PROFIT_TARGET_VALUE", ProfitTargetValue);
            description.SetProperty("TIME_STOP", TimeStopSetting);
            description.SetProperty("TIME_STOP_MINUTES", TimeStopMinutes);
            description.SetProperty("TIME_STOP_DAYS", TimeStopDays);
        }

        /// <summary>
        /// Returns a new instance rather than filling this one. The type of each default (0m, 0,
        /// false or a string) picks which Property overload reads the value.
        /// </summary>
        public static QuickButtonSetup Restore(XmlNode description)
        {
            return new QuickButtonSetup
            {
                ButtonName = description.Property("NAME", ""),
                OrderSide = description.Property("SIDE", "Buy"),
                OrderType = description.Property("TYPE", "Market"),
                OrderDefaultPrice = description.Property("DEFAULT_PRICE", "Last"),
                OrderLimitPriceOffset = description.Property("LIMIT_OFFSET", 0m),
                OrderQuantity = description.Property("QUANTITY", 100m),
                OrderQuantityUnits = description.Property("QUANTITY_UNITS", "Shares"),
                TIFSetting = description.Property("TIF", "Day"),
                TIFCustomValue = description.Property("TIF_VALUE", 0),
                TIFCustomIncrement = description.Property("TIF_INCREMENT", "Minutes"),
                TIFFillAfterHours = description.Property("TIF_AFTER_HOURS", false),
                StopLoss = description.Property("STOP_LOSS", false),
                StopLossType = description.Property("STOP_LOSS_TYPE", "$"),
                StopLossValue = description.Property("STOP_LOSS_VALUE", 0m),
                ProfitTarget = description.Property("PROFIT_TARGET", false),
                ProfitTargetType = description.Property("PROFIT_TARGET_TYPE", "$"),
                ProfitTargetValue = description.Property("PROFIT_TARGET_VALUE", 0m),
                TimeStopSetting = description.Property("TIME_STOP", "None"),
                TimeStopMinutes = description.Property("TIME_STOP_MINUTES", 0),
                TimeStopDays = description.Property("TIME_STOP_DAYS", 0)
            };
        }
    }
}
