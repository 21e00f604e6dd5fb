using System;
using System.Collections.Generic;
using ServerFormats=CyleNia.MiscSupport.ServerFormats;
using CacheKeyValuesType=System.UInt64;

namespace CyleNia.ZenbeLio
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
                return Data[StringKey].ToString();
            }
            else
            {
                return ifNotFound;
            }
        }
        
        /// <summary>
        /// The parsed value, or null when parsing fails, is stored under CacheKey, so each field is
        /// parsed at most once. CacheKey must differ from StringKey, or the raw text is replaced.
        /// </summary>
        public double? GetAsDouble(Object StringKey, Object CacheKey)
        {
            if (Data.ContainsKey(CacheKey)) {
                // Throws if CacheKey already holds something that is not a double or null, such as
                // a cached int from GetAsInt with the same key.
                return (double?)Data[CacheKey];
            }
            double? result=null;
            if (Data.ContainsKey(StringKey) && ServerFormats.TryParse(Data[StringKey].ToString(), out double r)) {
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
        
        public int? GetAsInt(Object StringKey, Object CacheKey)
        {
            if (Data.ContainsKey(CacheKey)) {
                // Like GetAsDouble, so int and double caches need different keys.
                return (int?)Data[CacheKey];
            }
            int? result=null;
            if (Data.ContainsKey(StringKey) && ServerFormats.TryParse(Data[StringKey].ToString(), out int r)) {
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
