using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;
using ServerFormats = CyleNia.MiscSupport.ServerFormats;
namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Holds alert type, exchange and day-count data from general_info; every table is replaced
    /// whole per response, so readers need no lock.
    /// </summary>
    public class GeneralInfo
    {
        private const int ODDSMAKER_DAYS_DEFAULT = 30;
        private volatile int _oddsmakerDays = ODDSMAKER_DAYS_DEFAULT;
        public bool DataReady { get; private set; }
        public bool LastResponseGood { get; private set; }
        /// <summary>
        /// These fields are volatile and swapped whole, so a reader copies the reference once and
        /// then sees one consistent table.
        /// </summary>
        private volatile Dictionary<string,AlertColorType> _colors = new Dictionary<string,AlertColorType>();
        private volatile Dictionary<string, XmlNode> _alertInfo = new Dictionary<String, XmlNode>();
        private volatile Dictionary<string, XmlNode> _exchangeInfo = new Dictionary<String, XmlNode>();
        private DateTime? _lastGoodResponseTime;
        public TimeSpan LastGoodResponseAge
        {
            get
            {
                // With no good response yet the age is TimeSpan.MaxValue, so any test for
                // staleness treats it as stale.
                if (!_lastGoodResponseTime.HasValue)
                    return TimeSpan.MaxValue;
                else
                    return DateTime.Now - _lastGoodResponseTime.Value;
            }
        }
        int _debugCountBad=0, _debugCountGood=0;
        public void RequestNow(ISendManager sendManager)
        {
            sendManager.SendMessage(
                TalkWithServer.CreateMessage(
                    "command", "general_info"
                ),
                Response);
        }
        /// <summary>
        /// This is an event.  Up to one callback when we get the response from the server.
        /// This should be called when the data is ready.  The first time you attempt to use
        /// this class the data isn't there yet.  Also, for this class specifically, if you
        /// ask too soon, you will get incomplete results without this ever getting called.  If you ask again after this is called you will have all the data.  For other classes, this could just be something
        /// to reduce latency.
        /// </summary>
        public event GeneralInfoReceived Received;
        private void Response(byte[] body, Object clientId)
        {
            // A failed response keeps the old tables and DataReady, and only marks the last
            // response bad.
            if (null == body)
            {
                _debugCountBad++;
                LastResponseGood = false;
                return;
            }
            _debugCountGood++;
            XmlDocument response = XmlHelper.Get(body);
            XmlNode alertTypes = XmlHelper.Node(XmlHelper.Node(response, 0), "ALERT_TYPES");
            Dictionary<String, AlertColorType> newColors = new Dictionary<string, AlertColorType>();
            Dictionary<String, XmlNode> newAlertInfo = new Dictionary<String, XmlNode>();
            List<String> newAlertInfoInOrder = new List<String>();
            foreach (XmlNode alert in XmlHelper.Enum(alertTypes))
            {
                // Types are stored in server order as well as by code, and a repeated code keeps
                // the last node while still showing up twice in the ordered list.
                String internalCode = XmlHelper.SafeName(alert);
                newAlertInfoInOrder.Add(internalCode);
                newAlertInfo[internalCode] = alert;
                switch (XmlHelper.Property(alert, "DIRECTION", ""))
                {
                    case "+":
                        newColors[internalCode] = AlertColorType.Bullish;
                        break;
                    case "-":
                        newColors[internalCode] = AlertColorType.Bearish;
                        break;
                    // Any DIRECTION other than + or - counts as Neutral; Unknown is used only for
                    // codes that are absent.
                    default:
                        newColors[internalCode] = AlertColorType.Neutral;
                        break;
                }
            }
            _colors = newColors;
            _alertInfo = newAlertInfo;
            _alertsInOrder = newAlertInfoInOrder.AsReadOnly();
            
            XmlNode exchanges = XmlHelper.Node(XmlHelper.Node(response, 0), "EXCHANGES");
            Dictionary<String, XmlNode> newExchangeInfo = new Dictionary<String, XmlNode>();
            foreach (XmlNode exchange in XmlHelper.Enum(exchanges))
            {
                String code = XmlHelper.Property(exchange, "CODE", "");
                newExchangeInfo[code] = exchange;
            }
            _exchangeInfo = newExchangeInfo;
            XmlNode daysOddsmaker = XmlHelper.Node(XmlHelper.Node(response, 0), "OM_DAY_COUNT");
            XmlNode count = XmlHelper.Node(daysOddsmaker, "COUNT");
            // If OM_DAY_COUNT or its DAYS value is missing, the default of 30 days applies.
            _oddsmakerDays = XmlHelper.Property(count, "DAYS", ODDSMAKER_DAYS_DEFAULT);
            // OLDEST_ALERT@TIME (time_t) is the oldest alert history can reach; without it the
            // oldest alert is unknown.
            long oldest = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(response, 0), "OLDEST_ALERT"), "TIME", 0L);
            _oldestAlert = (oldest > 0) ? ServerFormats.FromTimeT(oldest) : (DateTime?)null;
            // DataReady is set only once every table has been replaced, so a listener sees
            // complete data.
            DataReady = true;
            LastResponseGood = true;
            _lastGoodResponseTime = DateTime.Now;
            GeneralInfoReceived callback = Received;
            if (null != callback)
            {
                try
                {
                    callback(this);
                }
                catch
                { }
            }
        }
        public AlertColorType GetAlertColor(String internalCode)
        {
            var colors = _colors;
            if (null == colors)
                return AlertColorType.Unknown;
            if (!colors.ContainsKey(internalCode))
                return AlertColorType.Unknown;
            return colors[internalCode];
        }
        public String GetAlertName(String internalCode)
        {
            Dictionary<string, XmlNode> alertInfo = _alertInfo;
            if (null == alertInfo)
                return "";
            if (!alertInfo.ContainsKey(internalCode))
                return "";
            XmlNode xmlNode = alertInfo[internalCode];
            return XmlHelper.PropertyForCulture(xmlNode, "DESCRIPTION", "");
        }
        public String GetAlertFilter(String internalCode)
        {
            Dictionary<string, XmlNode> alertInfo = _alertInfo;
            if (null == alertInfo)
                return "";
            if (!alertInfo.ContainsKey(internalCode))
                return "";
            XmlNode xmlNode = alertInfo[internalCode];
            return XmlHelper.PropertyForCulture(xmlNode, "QUALITY_NAME", "");
        }
        /// <summary>
        /// This is a format to use when displaying this alert type's quality column.  This is usually, but
        /// not always something like "#,###.00".  For quality this is almost never appropriate.  However,
        /// for PTMF and SR_FRACTAL this returns something useful.
        /// After nulls are taken care of we return the text that we get from
        /// the server.
        /// </summary>
        public String GetQualityFormat(String internalCode)
        {
            Dictionary<string, XmlNode> alertInfo = _alertInfo;
            if (null == alertInfo)
                return "";
            if (!alertInfo.ContainsKey(internalCode))
                return "";
            XmlNode xmlNode = alertInfo[internalCode];
            return XmlHelper.PropertyForCulture(xmlNode, "QUALITY_FORMAT", "");
        }
        /// <summary>
        /// Stays null until the first good response, so callers of GetAlertsInOrder must allow for
        /// null.
        /// </summary>
        private volatile IList<String> _alertsInOrder = null;
        /// <summary>
        /// Unfiltered, the same for all users and it can't change once it is set.
        /// The these list are sorted by index from the server.
        /// </summary>
        public IList<String> GetAlertsInOrder()
        {
            return _alertsInOrder;
        }
        public String GetExchangeName(String internalCode, String defaultValue = null)
        {
            // With no default given, an unknown exchange code is returned as its own name.
            if (null == defaultValue)
                defaultValue = internalCode;
            Dictionary<string, XmlNode> exchangeInfo = _exchangeInfo;
            if (null == exchangeInfo)
                return defaultValue;
            if (!exchangeInfo.ContainsKey(internalCode))
                return defaultValue;
            XmlNode xmlNode = exchangeInfo[internalCode];
            return XmlHelper.PropertyForCulture(xmlNode, "DESCRIPTION", defaultValue);
        }
        public int GetOddsMakerDays()
        {
            return _oddsmakerDays;
        }
        /// <summary>
        /// The exchange's SHORT_NAME. With no default given, an unknown exchange code or one
        /// without a short name is returned as it is.
        /// </summary>
        public String GetShortExchangeName(String internalCode, String defaultValue = "")
        {
            if ("" == defaultValue)
                defaultValue = internalCode;
            Dictionary<string, XmlNode> exchangeInfo = _exchangeInfo;
            if ((null == exchangeInfo) || (null == internalCode) || !exchangeInfo.ContainsKey(internalCode))
                return defaultValue;
            return XmlHelper.PropertyForCulture(exchangeInfo[internalCode], "SHORT_NAME", defaultValue);
        }
        private DateTime? _oldestAlert;
        /// <summary>
        /// The time of the oldest alert the server keeps, or null when it did not say.
        /// </summary>
        public DateTime? GetOldestAlert()
        {
            return _oldestAlert;
        }
    }
}
