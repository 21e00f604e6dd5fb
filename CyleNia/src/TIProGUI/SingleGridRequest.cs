/*
 * Builds one chart-data request for a primary symbol plus optional comparison symbols, sends it at
 * construction, and delivers each parsed reply to the caller's callback on the owner control's
 * thread. Server replies arrive in GetDataResponse, are marshalled to ResponseInThread, parsed by
 * PopulateResponseSymbolData into a Response, and counted. Once the count of valid replies equals
 * ExpectedCallbackCount, the listener is cancelled. Abort clears the callback so that later
 * replies are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;

namespace CyleNia.TIProGUI 
{
    public enum ChartTimeframe
    {
        OneMinute,
        TwoMinute,
        ThreeMinute,
        FiveMinute,
        TenMinute,
        FifteenMinute,
        ThirtyMinute,
        SixtyMinute,
        Daily,
        Weekly,
        Monthly,
        Unspecified
    }

    /// <summary>
    /// Each instance sends its message only once, from the constructor. There is no separate send
    /// method, so constructing the object starts the request.
    /// </summary>
    public class SingleGridRequest 
    {
        private Dictionary<string, byte[]> _message;
        private Control _owner;
        private ISendManager _sendManager;
        private Action<Response> _callBack;
        /// <summary>
        /// Created just before sending so that CancelListenerCallback can stop listening. It is set
        /// to null after the first cancel, which makes later cancels do nothing.
        /// </summary>
        private TalkWithServer.CancelToken _cancelTokenForMessageRequests;
        /// <summary>
        /// Counts only valid replies since the last resend. It is compared with
        /// ExpectedCallbackCount to decide when to stop listening.
        /// </summary>
        private int CallbackCount = 0; 

        public readonly string PrimarySymbol;
        public List<string> ComparisonSymbols;
        
        /// <summary>
        /// Space-separated symbol list with the primary symbol first. For example, primary "A" with
        /// comparisons ["B","C"] gives "A B C". A null or empty comparison list gives just "A".
        /// </summary>
        public string AllSymbolsMessageRequest
        {
            get
            {
                var allSymbols = new List<string> {PrimarySymbol};
                if(ComparisonSymbols != null && ComparisonSymbols.Any())
                {
                    allSymbols.AddRange(ComparisonSymbols);
                }
                return string.Join(" ", allSymbols);
            }
        }

        /// <summary>
        /// One reply per symbol. For example, a primary symbol plus two comparisons gives 3.
        /// </summary>
        public int ExpectedCallbackCount
        {
            get
            {
                var count = 1;
                count += ComparisonSymbols != null ? ComparisonSymbols.Count() :  0;
                return count;
            }
        }
        
        public SingleGridRequest(string primarySymbol, string prototype, int rowCount, int extraRowCount, DateTime? startBefore, DateTime? sinceDate, DateTime? oldestAnchor, ISendManager sendManager, Control owner, Action<Response> callBack, List<string> comparisonSymbols = null)
        {
            PrimarySymbol = primarySymbol;
            ComparisonSymbols = comparisonSymbols;
            // A null owner is replaced by a fresh Control, so GetDataResponse always has something
            // to invoke through.
            _owner = owner ?? new Control();
            _sendManager = sendManager;
            _callBack = callBack;
            
            long? startAtTime = null;
            if (startBefore != null)
            {
                startAtTime = startBefore.ToTimeT();
                startBefore.Value.ToString("yyyy-MM-dd hh:mm"); // 2016-11-30 12:00
            }
            
            long? sinceTime = null;
            if (sinceDate != null)
            {
                sinceTime = sinceDate.ToTimeT();
                sinceDate.Value.ToString("yyyy-MM-dd hh:mm"); // 2016-11-30 12:00
            }

            long? oldestAnchorTime = null;

            // The pattern match is false for a null nullable, which leaves oldestAnchorTime null.
            if (oldestAnchor is DateTime anchorDateTime)
            {
                oldestAnchorTime = ServerFormats.ToTimeT(new DateTime?(anchorDateTime));
            }

            // Alternating key/value pairs passed to TalkWithServer.CreateMessage. The command and
            // subcommand are read from the CHARTS node of the global settings, falling back to the
            // defaults shown.
            var request = new object[]
            {
                #region standard singlechart grid addtional request settings
                "command", XmlHelper.Property(XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "TIQ_COMMAND", "candles_command"), // usually set to "candles_command"
                "subcommand", XmlHelper.Property(XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "TIQ_SUBCOMMAND", "chart_data"), // usually set to "chart_data"
                #endregion

                #region request specific settings
                "prototype", prototype, // Example: "5 Minute - 80 Bars"
                "symbols", AllSymbolsMessageRequest, // request specific symbols
                "start_before", startAtTime, // override start at
                "at_least_from", oldestAnchorTime, // request from given date, but at least oldest data needed to represent prototype
                "since", sinceTime, // request specific timeframe
                "row_count", rowCount,
                "extra_row_count", extraRowCount
                #endregion
            };
            
            _cancelTokenForMessageRequests = new TalkWithServer.CancelToken();
            
            _message = TalkWithServer.CreateMessage(request);
            
            // GetDataResponse receives each reply. The token passed here is the one
            // CancelListenerCallback later cancels.
            _sendManager.SendMessage(_message, GetDataResponse, true, null, _cancelTokenForMessageRequests);
        }
        
        
        public void Abort()
        {
            // With the callback gone, ResponseInThread returns at its first check for any reply
            // still arriving.
            _callBack = null;

            _message?.Clear();
            _message = null;
            _sendManager = null;
        }

        public void CancelListenerCallback()
        {
            if (_cancelTokenForMessageRequests != null)
            {
                _sendManager.CancelMessage(_cancelTokenForMessageRequests);
                _cancelTokenForMessageRequests = null;
            }
        }
        
        private void GetDataResponse(byte[] body, object clientId)
        {
            // give it a context on the GUI thread.
            _owner.BeginInvokeIfRequired(() => ResponseInThread(body));
        }

        /// <summary>
        /// A null body triggers a resend of the same message. Any other body is parsed and counted
        /// if valid, and every parsed reply is passed to the callback, including invalid ones.
        /// </summary>
        private void ResponseInThread(byte[] body)
        {
            if (_callBack == null)
            {
                return;
            }
            
            if (body == null)
            {
                //
                // Now the server is busy. In the future we might do something smarter
                // here.  But for now keep making requests as fast as possible until the
                // response is OK. When it works it will be magically fast!
                //
                _sendManager.SendMessage(_message, GetDataResponse, false, null, null);
                // The resend starts a fresh round, so valid replies counted before it are
                // discarded.
                CallbackCount = 0;
                return;
            }
            
            var response = PopulateResponseSymbolData(body);

            if (response.IsValid)
            {
                CallbackCount += 1;
            }

            // For example, with two comparison symbols the listener is cancelled on the third
            // valid reply. That reply is still delivered by the line below.
            if (CallbackCount == ExpectedCallbackCount)
            {
                CancelListenerCallback();
            }
            
            _callBack(response);
        }

        /// <summary>
        /// Maps a root element named API. Its symbol and type attributes fill Symbol and Type, and
        /// its text content fills CsvData.
        /// </summary>
        [XmlRoot("API")]
        public class SingleGridResponse
        {
            #region deserialize properties
            
            [XmlAttribute("symbol")]
            public string Symbol;
            
            [XmlAttribute("type")]
            public string Type;

            [XmlText]
            public string CsvData;

            #endregion
            
        }
        
        public class Response
        {
            public bool IsPrimarySymbol { get; set; }
            /// <summary>
            /// Anything not matching the primary symbol counts as a comparison, including an
            /// unexpected symbol.
            /// </summary>
            public bool IsComparisonSymbol => !IsPrimarySymbol;
            public string Symbol;
            public string CsvData;
            /// <summary>
            /// Both a symbol and non-empty CSV are needed. A reply whose type was not "result" has
            /// empty CSV and is therefore invalid.
            /// </summary>
            public bool IsValid => Symbol.HasValue() && CsvData.HasValue();
        }
        
        private Response PopulateResponseSymbolData(byte[] body)
        {
            var doc = XmlHelper.Get(body);
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(SingleGridResponse));

            #region populate parent node

            SingleGridResponse theData = null;
            
            using (XmlReader reader = new XmlNodeReader(doc))
            {
                theData = (SingleGridResponse)serializer.Deserialize(reader);
            }

            
            // Uses string ==, an exact case-sensitive match against the symbol given at
            // construction.
            var isPrimarySymbol = theData.Symbol == PrimarySymbol;

            // Only a reply typed "result" keeps its CSV text. Any other type yields an empty
            // string.
            var csvData = theData.Type == "result" ? theData.CsvData : string.Empty;

            return new Response
            {
                Symbol = theData.Symbol,
                CsvData = csvData,
                IsPrimarySymbol = isPrimarySymbol
            };

            #endregion
        }
    }

}
