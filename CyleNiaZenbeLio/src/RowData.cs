using System;
using System.Collections.Generic;
using ServerFormats=CyleNia.MiscSupport.ServerFormats;
using CacheKeyValuesType=System.UInt64;

namespace CyleNia.MiscSupport
{
    /// <summary>
    /// Holds one decoded row; raw server values and parsed cached values share the one dictionary
    /// under different keys.
    /// </summary>
    public class RowData
    {
        private bool _isRecent=false;
        public Dictionary<Object, Object> Data=new Dictionary<Object,Object>();
        
        
        public Object GetAsObject(Object key)
        {
            if (Data.ContainsKey(key)) {
                return Data[key];
            } else {
                return null;
            }
        }

        /// <summary>
        /// Cached doubles are formatted through ServerFormats, so both raw and parsed entries print
        /// the same way.
        /// </summary>
        public String GetAsString(Object StringKey, String ifNotFound="")
        {
            if (Data.ContainsKey(StringKey))
            {
                double? numeric = Data[StringKey] as double?;
                if (numeric.HasValue)
                {
                    return ServerFormats.ToString(numeric.Value);
                }
                return Data[StringKey]?.ToString() ?? ifNotFound;
            }
            else
            {
                return ifNotFound;
            }
        }
        
        /// <summary>
        /// The value as a number: a stored double, int or long as is, text parsed by
        /// ServerFormats. Null when missing or not a number.
        /// </summary>
        public double? GetAsDouble(Object key)
        {
            Object value = GetAsObject(key);
            if (null == value)
                return null;
            if (value is double || value is int || value is long || value is float || value is decimal)
                return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            if (ServerFormats.TryParse(value.ToString(), out double result))
                return result;
            return null;
        }

        /// <summary>
        /// Like GetAsDouble(key), with defaultValue when missing or not a number. This is the
        /// overload a call such as GetAsDouble("Price", 0) means.
        /// </summary>
        public double GetAsDouble(Object key, double defaultValue)
        {
            return GetAsDouble(key) ?? defaultValue;
        }

        /// <summary>
        /// The parsed value, or null when parsing fails, is stored under CacheKey, so each field is
        /// parsed at most once. CacheKey must differ from StringKey, or the raw text is replaced.
        /// A null CacheKey parses every time and stores nothing.
        /// </summary>
        public double? GetAsDouble(Object StringKey, Object CacheKey)
        {
            if (null == CacheKey)
                return GetAsDouble(StringKey);
            if (Data.ContainsKey(CacheKey)) {
                // Throws if CacheKey already holds something that is not a double or null, such as
                // a cached int from GetAsInt with the same key.
                return (double?)Data[CacheKey];
            }
            double? result=null;
            if (Data.ContainsKey(StringKey) && ServerFormats.TryParse(Data[StringKey]?.ToString(), out double r)) {
                result = r;
            }
            Data[CacheKey]=result;
            return result;
        }
        public double GetAsDouble(Object StringKey, Object CacheKey, double defaultValue)
        {
            double? result = GetAsDouble(StringKey, CacheKey);
            if (null == result)
            {
                return defaultValue;
            }
            return result.GetValueOrDefault();
        }
        
        /// <summary>
        /// The value as a whole number, null when missing or not one.
        /// </summary>
        public int? GetAsInt(Object key)
        {
            Object value = GetAsObject(key);
            if (null == value)
                return null;
            if (value is int || value is long || value is short)
                return Convert.ToInt32(value);
            if (ServerFormats.TryParse(value.ToString(), out int result))
                return result;
            return null;
        }

        public int GetAsInt(Object key, int defaultValue)
        {
            return GetAsInt(key) ?? defaultValue;
        }

        public int? GetAsInt(Object StringKey, Object CacheKey)
        {
            if (null == CacheKey)
                return GetAsInt(StringKey);
            if (Data.ContainsKey(CacheKey)) {
                // Like GetAsDouble, so int and double caches need different keys.
                return (int?)Data[CacheKey];
            }
            int? result=null;
            if (Data.ContainsKey(StringKey) && ServerFormats.TryParse(Data[StringKey]?.ToString(), out int r)) {
                result = r;
            }
            Data[CacheKey]=result;
            return result;
        }
        public int GetAsInt(Object StringKey, Object CacheKey, int defaultValue)
        {
            int? result = GetAsInt(StringKey, CacheKey);
            if (null == result)
            {
                return defaultValue;
            }
            return result.GetValueOrDefault();
        }

        /// <summary>
        /// Non-string keys and values are tagged with their type, e.g. "[Double]3.5", to tell
        /// cached entries from raw strings.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder("RowData(");
            bool first = true;
            foreach (KeyValuePair<Object, Object> keyValue in Data)
            {
                if (first)
                    first = false;
                else
                    result.Append("; ");
                if (!(keyValue.Key is string))
                {
                    result.Append('[');
                    result.Append(keyValue.Key.GetType().Name);
                    result.Append(']');
                }
                result.Append(keyValue.Key.ToString());
                result.Append(" => ");
                if (keyValue.Value == null)
                {
                    result.Append("null");
                }
                else
                {
                    if (!(keyValue.Value is string))
                    {
                        result.Append('[');
                        result.Append(keyValue.Value.GetType().Name);
                        result.Append(']');
                    }
                    result.Append(keyValue.Value.ToString());
                }
            }
            result.Append(')');
            return result.ToString();
        }

        /// <summary>
        /// A stored DateTime as is; text holding a whole number is read as time_t, other text is
        /// parsed as a date in the invariant culture. Null when missing or not a time.
        /// </summary>
        public DateTime? GetAsDateTime(Object key)
        {
            Object value = GetAsObject(key);
            if (null == value)
                return null;
            if (value is DateTime time)
                return time;
            if (value is DateTime?)
                return (DateTime?)value;
            String text = value.ToString();
            if (long.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long timeT))
                return ServerFormats.FromTimeT(timeT);
            if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsed))
                return parsed;
            return null;
        }

        /// <summary>
        /// A stored bool as is; text "1"/"0" or "true"/"false" (any case). Null otherwise.
        /// </summary>
        public bool? GetAsBool(Object key)
        {
            Object value = GetAsObject(key);
            if (null == value)
                return null;
            if (value is bool flag)
                return flag;
            String text = value.ToString().Trim();
            if (text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase))
                return true;
            if (text == "0" || text.Equals("false", StringComparison.OrdinalIgnoreCase))
                return false;
            return null;
        }

        /// <summary>
        /// A new row with its own copy of Data (the values themselves are shared) and the same
        /// recent flag.
        /// </summary>
        public RowData Clone()
        {
            RowData result = new RowData();
            result.Data = new Dictionary<Object, Object>(Data);
            result._isRecent = _isRecent;
            return result;
        }

        public void setRecent(bool recent)
        {
            _isRecent=recent;
        }

        public bool isRecent()
        {
            return _isRecent;
        }
    }
}
