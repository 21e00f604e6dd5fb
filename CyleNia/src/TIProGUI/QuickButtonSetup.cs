/*
 * Describes one configurable quick order button: its label, colours, order side, type and
 * quantity, time-in-force and time-stop choices, and an optional stop loss and profit target.
 * Every field is public and starts with a default, so a new instance begins as a market buy with
 * zero quantity. Copy produces an independent duplicate under a fresh identifier.
 */
using System;
using System.Drawing;

namespace CyleNia.TIProGUI
{
    public class QuickButtonSetup
    {
        /// <summary>
        /// Each instance, each copy included, gets its own random GUID string, so ID tells apart
        /// buttons that otherwise hold identical settings.
        /// </summary>
        public string ID = Guid.NewGuid().ToString();
        public string ButtonName;
        public Color BackgroundColor = Color.White;
        public Color TextColor = Color.Black;
        public string OrderApplyTo = "Symbol Linking";
        public decimal OrderQuantity = 0;
        public string OrderQuantityUnits = "Dollars";
        public string OrderSide = "Buy";
        public string OrderType = "Market";
        public decimal OrderLimitPriceOffset = 0;
        public string OrderDefaultPrice = "Last";
        public string TIFSetting = "Day";
        public int TIFCustomValue = 0;
        public string TIFCustomIncrement = "Seconds";
        public bool TIFFillAfterHours = false;
        public int TimeStopMinutes = 0;
        public string TimeStopSetting = "After Open";
        public int TimeStopDays = 0;
        public bool StopLoss = false;
        public decimal StopLossValue = 0;
        public string StopLossType = "$";
        public bool ProfitTarget = false;
        public decimal ProfitTargetValue = 0;
        public string ProfitTargetType = "$";
        public bool DefaultButton = false;
        /// <summary>
        /// Copies every setting field by field except ID, which is regenerated. Color is a struct
        /// and strings are immutable, so the copy shares no mutable state with the original. A
        /// field added to the class is not copied unless it is also added here.
        /// </summary>
        public QuickButtonSetup Copy()
        {
            return new QuickButtonSetup()
            {
                ID = Guid.NewGuid().ToString(),
                ButtonName = this.ButtonName,
                BackgroundColor = this.BackgroundColor,
                TextColor = this.TextColor,
                OrderApplyTo = this.OrderApplyTo,
                OrderQuantity = this.OrderQuantity,
                OrderQuantityUnits = this.OrderQuantityUnits,
                OrderSide = this.OrderSide,
                OrderType = this.OrderType,
                OrderLimitPriceOffset = this.OrderLimitPriceOffset,
                OrderDefaultPrice = this.OrderDefaultPrice,
                TIFSetting = this.TIFSetting,
                TIFCustomValue = this.TIFCustomValue,
                TIFCustomIncrement = this.TIFCustomIncrement,
                TIFFillAfterHours = this.TIFFillAfterHours,
                TimeStopMinutes = this.TimeStopMinutes,
                TimeStopSetting = this.TimeStopSetting,
                TimeStopDays = this.TimeStopDays,
                StopLoss = this.StopLoss,
                StopLossValue = this.StopLossValue,
                StopLossType = this.StopLossType,
                ProfitTarget = this.ProfitTarget,
                ProfitTargetValue = this.ProfitTargetValue,
                ProfitTargetType = this.ProfitTargetType,
                DefaultButton = this.DefaultButton
            };
        }
    }
}
