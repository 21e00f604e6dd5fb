using System;
using System.Collections.Generic;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Asks the server how many symbols fall at or around each value of one filter. The subclass
    /// supplies the config to send and the filter code to look for in the reply.
    /// </summary>
    public abstract class HistogramRequest
    {
        private readonly ISendManager _sendManager;

        /// <summary>
        /// Once we get a response from the server, this method is called.
        /// It may be on a different thread.
        /// </summary>
        public event Action<HistogramRequest> ResponseFromServer;

        protected abstract string GetFilterString();

        protected abstract string GetConfigString();

        public HistogramRequest(ISendManager sendManager)
        {
            _sendManager = sendManager;
        }

        public void SendRequest()
        {
            // The reply can come from any thread; the listener should not assume it runs on the
            // caller's thread.
            Dictionary<string, byte[]> buf = TalkWithServer.CreateMessage("command", "symbol_count_request", "long_form", GetConfigString());
            _sendManager.SendMessage(buf, Response, false);
        }

        private void Response(byte[] body, Object unused)
        {
            // TotalCount is reset on every reply, so it stays 0 when there is no body or no filter
            // in the reply matches.
            TotalCount = 0;
            // A null body means no data was received; Result is then null rather than an empty
            // list.
            if (null == body)
            {
                Result = null;
            }
            else
            {
                Result = new List<HistogramSelection>();
                string filterString = GetFilterString();
                XmlNode response = XmlHelper.Get(body);
                foreach (XmlNode filter in XmlHelper.Enum(XmlHelper.Node(XmlHelper.Node(response, 0), "FILTERS")))
                {
                    // Only the first filter whose code matches is used; all others are skipped.
                    if (filterString == XmlHelper.Property(filter, "CODE", ""))
                    {
                        TotalCount = XmlHelper.Property(filter, "TOTAL", 0);
                        foreach (XmlNode range in XmlHelper.Enum(filter))
                        {
                            HistogramSelection hs;
                            hs.value = XmlHelper.Property(range, "VALUE", 0.0);
                            hs.cumulativeLessCount = XmlHelper.Property(range, "LESS", 0);
                            // When NOT_MORE is missing it takes the LESS count, so a range with no
                            // upper count reads as having no symbols equal to the value.
                            hs.cumulativeMoreCount = XmlHelper.Property(range, "NOT_MORE", hs.cumulativeLessCount);
                            Result.Add(hs);
                        }
                        break;
                    }
                }
            }
            var c = ResponseFromServer;
            if (null != c)
                c(this);
        }

        /// <summary>
        /// Results, or null for no results.
        /// </summary>
        public List<HistogramSelection> Result { get; private set; }

        /// <summary>
        /// The size of the entire results set that we are subsetting.
        /// Not valid until after the response comes back.
        /// </summary>
        public int TotalCount { get; private set; }
    }

    /// <summary>
    /// Builds the histogram config from a filter and an optional base strategy.
    /// </summary>
    public class HistogramRequestBuilder : HistogramRequest
    {
        private readonly ConfigurationWindowManager _configurationWindowManager;

        /// <summary>
        /// The filter that the histogram describes.
        /// </summary>
        public Filter Filter;

        /// <summary>
        /// If non-null, this strategy will filter the histogram.  Only symbols
        /// on this list will be included in the histogram.
        /// </summary>
        public TopListStrategy BaseStrategy;

        public HistogramRequestBuilder(ConfigurationWindowManager configurationWindowManager,
            ISendManager sendManager)
            : base(sendManager)
        {
            _configurationWindowManager = configurationWindowManager;
        }

        public string FilterString
        {
            get
            {
                return null == Filter ? null : Filter.InternalCode;
            }
            set
            {
                // Setting the code looks up the filter; a code it cannot find leaves Filter as
                // whatever the lookup returns.
                Filter = _configurationWindowManager.FindFilter(value);
            }
        }

        protected override string GetFilterString()
        {
            return FilterString;
        }

        protected override string GetConfigString()
        {
            TopListStrategy strategy;
            if (null == BaseStrategy)
                strategy = new TopListStrategy();
            else
            {
                // The base strategy is copied so it is not changed. Its columns and any min or max
                // limit on this filter are dropped, so the histogram covers the filter's whole
                // range over the remaining symbols.
                strategy = new TopListStrategy(BaseStrategy);
                strategy.Columns.Clear();
                strategy.MinFilters.Remove(Filter);
                strategy.MaxFilters.Remove(Filter);
            }
            strategy.Columns.Add(Filter);
            return strategy.MakeConfigString();
        }
    }

    /// <summary>
    /// Send a histogram request to the server using a fixed config string
    /// and filter code.
    /// </summary>
    public class HistogramRequestFixed : HistogramRequest
    {
        private readonly string _configString;
        private readonly string _filterString;

        protected override string GetConfigString()
        {
            return _configString;
        }

        protected override string GetFilterString()
        {
            return _filterString;
        }

        public HistogramRequestFixed(string configStringString, string filterString, ISendManager sendManager)
            : base(sendManager)
        {
            _configString = configStringString;
            _filterString = filterString;
        }
    }
}
