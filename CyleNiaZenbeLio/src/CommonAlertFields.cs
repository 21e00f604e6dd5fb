using System;
using CyleNia.MiscSupport;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Encapsulates some strings that the server is likey to send us.  Don't assume the 
    /// server will send us these things.  Rather think of this as a list of things the client 
    /// might want to ask for.  
    /// </summary>
    public static class CommonAlertFields
    {
        /// <summary>
        /// Typed as Object, unlike the others, so it fits RowData's Object keys directly.
        /// </summary>
        public static readonly Object 
            ALERT_TYPE = "TYPE";
        /// <summary>
        /// Text in English describing the alert.  
        /// </summary>
        public static readonly String 
            DESCRIPTION = "DESCRIPTION";
        /// <summary>
        /// The data in this alert came before the user logged in.  This happens if the 
        /// server keeps track of your data, and then sends any remaining alerts after 
        /// you reconnect.  
        /// </summary>
        public static readonly String 
            HISTORICAL = "HISTORICAL";
        /// <summary>
        /// Every row, alert or top list, names its symbol under this key.
        /// </summary>
        public static readonly String
            FieldSymbol = "SYMBOL";
        /// <summary>
        /// Text the server wrote for this one alert, when it differs from the type's description.
        /// </summary>
        public static readonly String
            ALT_DESCRIPTION = "ALT_DESCRIPTION";
        public static readonly String
            PRICE = "PRICE";
        /// <summary>
        /// The alert's quality, the value of its own filter.
        /// </summary>
        public static readonly String
            QUALITY = "QUALITY";
        /// <summary>
        /// The time of the alert as a time_t.
        /// </summary>
        public static readonly String
            TIME = "TIME";
        public static readonly String
            EXCHANGE = "EXCHANGE";
        public static readonly String
            RANK = "RANK";

        /// <summary>
        /// The key under which a top list sends the value of the filter, for example c_Price.
        /// </summary>
        public static String GetFilterWireName(String internalCode)
        {
            return "c_" + internalCode;
        }

        /// <summary>
        /// The first key the row has, in order.
        /// </summary>
        private static String Find(RowData row, String defaultValue, params String[] keys)
        {
            if (null == row)
                return defaultValue;
            foreach (String key in keys)
                if (row.Data.ContainsKey(key))
                    return row.GetAsString(key, defaultValue);
            return defaultValue;
        }

        /// <summary>
        /// Alerts send SYMBOL; a top list column of symbols is c_D_Symbol.
        /// </summary>
        public static String GetSymbol(this RowData row, String defaultValue = "")
        {
            return Find(row, defaultValue, FieldSymbol, GetFilterWireName("D_Symbol"));
        }

        public static String GetExchange(this RowData row, String defaultValue = "")
        {
            return Find(row, defaultValue, EXCHANGE, GetFilterWireName("D_Exch"));
        }

        public static String GetCompanyName(this RowData row, String defaultValue = "")
        {
            return Find(row, defaultValue, GetFilterWireName("D_Name"));
        }

        public static String GetAlertType(this RowData row, String defaultValue = "")
        {
            return Find(row, defaultValue, (String)ALERT_TYPE);
        }

        public static String GetQualityString(this RowData row, String defaultValue = "")
        {
            return Find(row, defaultValue, QUALITY);
        }

        /// <summary>
        /// An alert's PRICE, else the c_Price column of a top list.
        /// </summary>
        public static double GetPrice(this RowData row, double defaultValue = 0.0)
        {
            if (null == row)
                return defaultValue;
            double? price = row.GetAsDouble(PRICE);
            if (!price.HasValue)
                price = row.GetAsDouble(GetFilterWireName("Price"));
            return price ?? defaultValue;
        }

        /// <summary>
        /// 0 when the row has no time.
        /// </summary>
        public static long GetTimeT(this RowData row)
        {
            if (null == row)
                return 0;
            double? timeT = row.GetAsDouble(TIME);
            return timeT.HasValue ? (long)timeT.Value : 0;
        }

        /// <summary>
        /// Null when the row has no time.
        /// </summary>
        public static DateTime? GetTime(this RowData row)
        {
            if (null == row)
                return null;
            return ServerFormats.DecodeServerTime(row.GetAsString(TIME, ""));
        }

        public static DateTime GetTime(this RowData row, DateTime defaultValue)
        {
            return GetTime(row) ?? defaultValue;
        }

        public static int GetRank(this RowData row, int defaultValue)
        {
            if (null == row)
                return defaultValue;
            return row.GetAsInt(RANK) ?? defaultValue;
        }
    }
}
