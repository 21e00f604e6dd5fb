/*
 * Builds a read-only description of one saved cloud layout from an XML node, reading each property
 * by name with an empty-string default. Flags compare against "1", the creation time is decoded
 * from server format and stored as text, a zero window count becomes blank, and a display label
 * for the item type is derived from the icon. After construction, only InvalidateCode changes
 * state, by dropping the code.
 */
using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;
using CyleNia.XML;
using System.Windows.Forms;
using System.Xml;

namespace CyleNia.TIProGUI
{
    public class CloudLayoutItem
    {
        public bool ClearPreviousLayout { get; private set; }
        public bool FillScreen { get; private set; }
        public string Code { get; private set; }

        // After an update to some properties the code won't clear.
        public void InvalidateCode()
        {
            Code = null;
        }

        public string Icon { get; private set; }
        public string ID { get; private set; }
        public string LongDescription { get; private set; }
        public string ShortDescription { get; private set; }
        public string WindowCount { get; private set; }

        // Added for options popup
        public string FileType { get; private set; }

        // Added to get the creation date of the layout
        public string Creation { get; private set; }


        public CloudLayoutItem(XmlNode source)
        {
            // Only the exact text "1" sets the flag; a missing property reads as "" and gives
            // false, as do "0" and "true".
            ClearPreviousLayout = XmlHelper.Property(source, "CLEAR_PREVIOUS_LAYOUT", "") == "1";
            FillScreen = XmlHelper.Property(source, "FILL_SCREEN", "") == "1";
            Code = XmlHelper.Property(source, "CODE", "");
            Icon = XmlHelper.Property(source, "ICON", "");
            ID = XmlHelper.Property(source, "ID", "");
            LongDescription = XmlHelper.Property(source, "LONG_DESCRIPTION", "");
            ShortDescription = XmlHelper.Property(source, "SHORT_DESCRIPTION", "");
            WindowCount = XmlHelper.Property(source, "WINDOW_COUNT", "");

            // A missing or undecodable value leaves dt without a value, so Creation becomes an
            // empty string rather than a placeholder date.
            var dt = CyleNia.MiscSupport.ServerFormats.DecodeServerTime(XmlHelper.Property(source, "CREATION", ""));
            if (!dt.HasValue)
                Creation = "";
            else
            {
                DateTime dt2 = (DateTime)dt;
                // ToString() uses the current culture's default date and time pattern, so the
                // stored text varies with machine settings.
                var dt3 = dt2.ToString();
                Creation = dt3;
            }
                

            // A zero count is blanked so it shows as an empty cell; any other text, including
            // non-numeric text, is kept as it is.
            if (WindowCount == "0") WindowCount = "";

            // if clear layout = true then, layout
            if (ClearPreviousLayout)
            {
                FileType = "Layout";
            }
            else
            { 
                // Matching is exact and case-sensitive; for example, Icon "CHARTS" gives "Chart
                // Window", while "charts" or an unknown icon falls to the default and gives "".
                switch (Icon)
                {
                    case "ALERTS":
                        FileType = "Alert Window";
                        break;
                    case "TOP_LIST":
                        FileType = "Top List Window";
                        break;
                    case "MULTI_STRATEGY":
                        FileType = "Multi Strategy Window";
                        break;
                    case "COMPARE_COUNT":
                        FileType = "Compare Count Window";
                        break;
                    case "SINGLE_SYMBOL_WINDOW":
                        FileType = "Single Stock Window";
                        break;
                    case "CHARTS":
                        FileType = "Chart Window";
                        break;
                    case "END_OF_CANDLE":
                        FileType = "RBI/GBI Window";
                        break;
                    case "LIMIT_ALERTS_FORM":
                        FileType = "Price Alerts Window";
                        break;
                    case "LIMIT_ALERTS":
                        FileType = "Price Alerts";
                        break;
                    case "TRADING_STRATEGY_GRID":
                        FileType = "Brokerage Plus Window";
                        break;
                    case "MARKET_EXPLORER_FORM":
                        FileType = "Market Explorer Window";
                        break;
                    case "REAL_TIME_STOCK_RACE_WINDOW":
                        FileType = "Real-Time Stock Race Window";
                        break;
                    default:
                        FileType = "";
                        break;
                }
            }
        }
    }
}
