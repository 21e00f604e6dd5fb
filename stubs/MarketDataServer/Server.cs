// Stands in for the market-data web service that DalneVia.Clients.MarketData.MarketDataClient and SettingsClient
// call: POST /Administration/logon, GET /MarketData/snapshot, GET /MarketData/halts, the web socket
// /MarketData/throttled-marketdata and GET .../settings/market-hours. It listens on 127.0.0.1 only and speaks
// HTTPS and WSS (TLS with the certificate make-cert.sh makes). Keys, halts and market hours come from its data file;
// the symbols are the data server stand-in's (its market.xml, copied beside this program as DataServerData/market.xml),
// each starting at its last daily close. Prices move by a random walk, and every stream gets a trade quote for each
// symbol it subscribed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MarketDataServer
{
    public sealed class Server
    {
        // Message types of the stream, as the client reads them.
        const int MESSAGE_CONNECTED = 0;
        const int MESSAGE_HEARTBEAT = 1;
        const int MESSAGE_TRADE_QUOTE = 2;

        readonly DataFile _data;
        readonly X509Certificate2 _certificate;
        readonly Dictionary<string, Price> _prices = new Dictionary<string, Price>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _tokens = new Dictionary<string, string>();
        readonly List<Stream_> _streams = new List<Stream_>();
        readonly List<TcpClient> _connections = new List<TcpClient>();
        readonly List<string> _subscriptionLog = new List<string>();
        readonly Random _random = new Random();
        readonly object _lock = new object();
        readonly DateTime _started = DateTime.UtcNow;

        TcpListener _listener;
        Timer _ticker;
        Timer _heartbeat;
        int _logons;
        int _streamsOpened;

        /// <summary>Reads the data file and the certificate; both default to files beside this program.</summary>
        public Server(string dataFile = null, string certificateFile = null)
        {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            _data = JsonConvert.DeserializeObject<DataFile>(File.ReadAllText(dataFile ?? Path.Combine(dir, "MarketDataServer.json")));
            string pfx = certificateFile ?? Path.Combine(dir, "marketdata.pfx");
            if (!File.Exists(pfx))
            {
                throw new FileNotFoundException("No certificate: run stubs/MarketDataServer/make-cert.sh first", pfx);
            }
            _certificate = new X509Certificate2(pfx, "");
            XmlDocument market = new XmlDocument();
            market.Load(Path.Combine(dir, "DataServerData", "market.xml"));
            foreach (XmlElement s in market.SelectNodes("/MARKET/SYMBOLS/SYMBOL"))
            {
                string symbol = s.GetAttribute("SYMBOL");
                // The previous close is the last daily bar's close, as the data server has it.
                XmlElement bar = market.SelectNodes("/MARKET/BARS/BAR[@SYMBOL='" + symbol + "']").Cast<XmlElement>().OrderBy(b => b.GetAttribute("DATE")).LastOrDefault();
                decimal close = bar == null ? 10m : decimal.Parse(bar.GetAttribute("CLOSE"), CultureInfo.InvariantCulture);
                _prices[symbol] = new Price { Symbol = symbol, PreviousClose = close, Last = close, Open = close, High = close, Low = close };
            }
        }

        public int Port { get; private set; }

        /// <summary>Successful and failed logons so far.</summary>
        public int Logons { get { return _logons; } }

        /// <summary>Streams accepted so far, counting reconnections.</summary>
        public int StreamsOpened { get { return _streamsOpened; } }

        /// <summary>Every subscription message the streams sent, as "stream number: json".</summary>
        public List<string> SubscriptionLog { get { lock (_lock) { return _subscriptionLog.ToList(); } } }

        /// <summary>Listens on 127.0.0.1 (port 0 takes a free one) and starts the price walk.</summary>
        public void Start(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ticker = new Timer(_ => Tick(), null, _data.TickMilliseconds, _data.TickMilliseconds);
            _heartbeat = new Timer(_ => Heartbeat(), null, _data.HeartbeatSeconds * 1000, _data.HeartbeatSeconds * 1000);
            Task.Run(AcceptLoop);
        }

        public void Stop()
        {
            _ticker?.Dispose();
            _heartbeat?.Dispose();
            _listener?.Stop();
            DropStreams();
            lock (_lock)
            {
                foreach (TcpClient client in _connections)
                {
                    client.Close();
                }
                _connections.Clear();
            }
        }

        /// <summary>Cuts every open stream without a closing handshake, as a lost connection would.</summary>
        public void DropStreams()
        {
            List<Stream_> streams;
            lock (_lock)
            {
                streams = _streams.ToList();
                _streams.Clear();
            }
            foreach (Stream_ s in streams)
            {
                s.Client.Close();
            }
        }

        async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                Task.Run(() => Serve(client));
            }
        }

        async Task Serve(TcpClient client)
        {
            lock (_lock)
            {
                _connections.Add(client);
            }
            try
            {
                SslStream ssl = new SslStream(client.GetStream(), false);
                await ssl.AuthenticateAsServerAsync(_certificate, false, SslProtocols.Tls12, false);
                Reader reader = new Reader(ssl);
                // One connection carries requests one after another until the client closes it.
                while (true)
                {
                    Request request = await ReadRequest(reader);
                    if (request == null)
                    {
                        break;
                    }
                    if (request.Path == "/MarketData/throttled-marketdata")
                    {
                        await RunStream(client, reader, request);
                        break;
                    }
                    Answer(ssl, request);
                }
            }
            catch (Exception)
            {
                // A client that goes away mid-request ends only its own connection.
            }
            lock (_lock)
            {
                _connections.Remove(client);
            }
            client.Close();
        }

        void Answer(Stream stream, Request request)
        {
            if (request.Method == "POST" && request.Path == "/Administration/logon")
            {
                JObject logon = JObject.Parse(request.Body);
                ApiKeyEntry key = _data.ApiKeys.FirstOrDefault(k => k.Key == (string)logon["apiKey"]);
                Interlocked.Increment(ref _logons);
                if (key == null)
                {
                    Respond(stream, 401, "Invalid API key");
                }
                else if (!key.MarketData)
                {
                    Respond(stream, 403, "No market data rights");
                }
                else
                {
                    string token = Guid.NewGuid().ToString("N");
                    lock (_lock)
                    {
                        _tokens[token] = key.UserName;
                    }
                    Respond(stream, 200, JsonConvert.SerializeObject(new { Data = new { Token = token, SessionId = _logons.ToString() } }));
                }
            }
            else if (request.Method == "GET" && request.Path.EndsWith("/settings/market-hours", StringComparison.OrdinalIgnoreCase))
            {
                Respond(stream, 200, JsonConvert.SerializeObject(new { Data = _data.MarketHours }));
            }
            else if (request.Method == "GET" && (request.Path == "/MarketData/snapshot" || request.Path == "/MarketData/halts"))
            {
                string auth;
                request.Headers.TryGetValue("authorization", out auth);
                if (!ValidToken((auth ?? "").Replace("Bearer ", "")))
                {
                    Respond(stream, 401, "Not logged on");
                    return;
                }
                string[] symbols = (request.Query("symbols") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (request.Path == "/MarketData/snapshot")
                {
                    Respond(stream, 200, JsonConvert.SerializeObject(new { Data = Snapshots(symbols) }));
                }
                else
                {
                    Respond(stream, 200, JsonConvert.SerializeObject(new { Obj = Halts(symbols, request.Query("types")) }));
                }
            }
            else
            {
                Respond(stream, 404, "Not found");
            }
        }

        bool ValidToken(string token)
        {
            lock (_lock)
            {
                return token != null && _tokens.ContainsKey(token);
            }
        }

        List<object> Snapshots(string[] symbols)
        {
            List<object> result = new List<object>();
            lock (_lock)
            {
                foreach (string symbol in symbols)
                {
                    Price p;
                    if (_prices.TryGetValue(symbol, out p))
                    {
                        result.Add(new
                        {
                            Time = p.Time == DateTime.MinValue ? _started : p.Time,
                            Type = "Trade",
                            Symbol = p.Symbol,
                            ReportingExchange = "Q",
                            Last = p.Last,
                            Size = p.Size,
                            TickVolume = p.Size,
                            TotalVolume = p.Volume,
                            Open = p.Open,
                            High = p.High,
                            Low = p.Low,
                            BidSize = 100,
                            Bid = p.Last - 0.01m,
                            AskSize = 100,
                            Ask = p.Last + 0.01m
                        });
                    }
                }
            }
            return result;
        }

        // Type 0 is a halt and type 2 a resume; a halt not yet resumed carries the epoch in New York time as
        // its resume date, which the callers read as "still halted".
        List<object> Halts(string[] symbols, string types)
        {
            List<string> wanted = (types ?? "0,2").Split(',').ToList();
            DateTime notResumed = new DateTime(1969, 12, 31, 19, 0, 0);
            List<object> result = new List<object>();
            foreach (HaltEntry halt in _data.Halts.Where(h => symbols.Contains(h.Symbol, StringComparer.OrdinalIgnoreCase)))
            {
                DateTime resume = _started.AddSeconds(halt.ResumeAfterSeconds);
                bool resumed = DateTime.UtcNow >= resume;
                if (!wanted.Contains(resumed ? "2" : "0"))
                {
                    continue;
                }
                result.Add(new
                {
                    Symbol = halt.Symbol,
                    Type = resumed ? "Resumed" : "Halted",
                    Reason = halt.Reason,
                    Time = resumed ? resume : _started,
                    ResumeDate = resumed ? resume : notResumed
                });
            }
            return result;
        }

        bool Halted(string symbol, out HaltEntry halt)
        {
            halt = _data.Halts.FirstOrDefault(h => string.Equals(h.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
            return halt != null && DateTime.UtcNow < _started.AddSeconds(halt.ResumeAfterSeconds);
        }

        async Task RunStream(TcpClient client, Reader reader, Request request)
        {
            Stream stream = reader.Stream;
            string key;
            if (!ValidToken(request.Query("access_token")) || !request.Headers.TryGetValue("sec-websocket-key", out key))
            {
                Respond(stream, 401, "Not logged on");
                return;
            }
            string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key.Trim() + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(head, 0, head.Length);

            int throttle;
            int.TryParse(request.Query("throttleMS"), out throttle);
            Stream_ s = new Stream_ { Client = client, Net = stream, In = reader, Number = Interlocked.Increment(ref _streamsOpened), ThrottleMS = throttle };
            lock (_lock)
            {
                _streams.Add(s);
            }
            s.Send(JsonConvert.SerializeObject(new { MessageType = MESSAGE_CONNECTED }));

            try
            {
                while (true)
                {
                    string message = await s.Receive();
                    if (message == null)
                    {
                        break;
                    }
                    Subscribe(s, message);
                }
            }
            catch (Exception)
            {
            }
            lock (_lock)
            {
                _streams.Remove(s);
            }
        }

        // Subscribe, unsubscribe and type-change messages name symbols and market data types; types pair with
        // symbols by position when there is one per symbol, otherwise the first applies to all.
        void Subscribe(Stream_ s, string message)
        {
            JObject jo = JObject.Parse(message);
            string action = (string)jo["Action"];
            List<string> symbols = jo["Symbols"]?.ToObject<List<string>>() ?? new List<string>();
            List<int> types = jo["MarketDataTypes"]?.ToObject<List<int>>() ?? new List<int>();
            lock (_lock)
            {
                _subscriptionLog.Add(s.Number + ": " + message);
                for (int i = 0; i < symbols.Count; i++)
                {
                    if (action == "unsubscribe")
                    {
                        s.Symbols.Remove(symbols[i]);
                    }
                    else
                    {
                        s.Symbols[symbols[i]] = types.Count == symbols.Count ? types[i] : types.FirstOrDefault();
                    }
                }
            }
        }

        void Tick()
        {
            List<string> messages = new List<string>();
            Dictionary<string, string> quotes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<Stream_> streams;
            lock (_lock)
            {
                foreach (Price p in _prices.Values)
                {
                    HaltEntry halt;
                    if (Halted(p.Symbol, out halt))
                    {
                        continue;
                    }
                    // A halted symbol trades again with its first print marked as the resume.
                    string haltStatus = null;
                    DateTime? haltTime = null;
                    if (halt != null && !p.ResumeSent)
                    {
                        p.ResumeSent = true;
                        haltStatus = "Resume";
                        haltTime = _started.AddSeconds(halt.ResumeAfterSeconds);
                    }
                    decimal step = (decimal)((_random.NextDouble() - 0.5) * 0.002);
                    p.Last = Math.Max(0.01m, Math.Round(p.Last * (1 + step), 2));
                    p.High = Math.Max(p.High, p.Last);
                    p.Low = Math.Min(p.Low, p.Last);
                    p.Size = 100 * _random.Next(1, 10);
                    p.Volume += p.Size;
                    p.Sequence++;
                    p.Time = DateTime.UtcNow;
                    quotes[p.Symbol] = JsonConvert.SerializeObject(new
                    {
                        MessageType = MESSAGE_TRADE_QUOTE,
                        Data = new
                        {
                            Symbol = p.Symbol,
                            TradeSequenceIdentifier = p.Sequence,
                            TradePrice = p.Last,
                            TradeSize = p.Size,
                            TradeTimeUTC = p.Time,
                            Bid = p.Last - 0.01m,
                            BidSize = 100,
                            BidParticipantCount = 1,
                            BidParticipantSize = 100,
                            Ask = p.Last + 0.01m,
                            AskSize = 100,
                            AskParticipantCount = 1,
                            AskParticipantSize = 100,
                            QuoteTimeUTC = p.Time,
                            PreviousClosePrice = p.PreviousClose,
                            Volume = p.Volume,
                            HaltResumeStatus = haltStatus,
                            HaltResumeTime = haltTime
                        }
                    });
                }
                streams = _streams.ToList();
            }
            DateTime now = DateTime.UtcNow;
            foreach (Stream_ s in streams)
            {
                List<string> symbols;
                lock (_lock)
                {
                    symbols = s.Symbols.Keys.ToList();
                }
                foreach (string symbol in symbols)
                {
                    string quote;
                    DateTime last;
                    if (!quotes.TryGetValue(symbol, out quote) || (s.LastSent.TryGetValue(symbol, out last) && now < last.AddMilliseconds(s.ThrottleMS)))
                    {
                        continue;
                    }
                    s.LastSent[symbol] = now;
                    s.TrySend(quote);
                }
            }
        }

        void Heartbeat()
        {
            List<Stream_> streams;
            lock (_lock)
            {
                streams = _streams.ToList();
            }
            foreach (Stream_ s in streams)
            {
                s.TrySend(JsonConvert.SerializeObject(new { MessageType = MESSAGE_HEARTBEAT }));
            }
        }

        static async Task<Request> ReadRequest(Reader reader)
        {
            Stream stream = reader.Stream;
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = await reader.ReadByte();
                if (b < 0)
                {
                    return null;
                }
                head.Append((char)b);
            }
            string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] first = lines[0].Split(' ');
            Request request = new Request { Method = first[0] };
            int q = first[1].IndexOf('?');
            request.Path = q < 0 ? first[1] : first[1].Substring(0, q);
            request.QueryString = q < 0 ? "" : first[1].Substring(q + 1);
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    request.Headers[line.Substring(0, colon).Trim().ToLowerInvariant()] = line.Substring(colon + 1).Trim();
                }
            }
            string expect;
            if (request.Headers.TryGetValue("expect", out expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(cont, 0, cont.Length);
            }
            string length;
            if (request.Headers.TryGetValue("content-length", out length))
            {
                request.Body = Encoding.UTF8.GetString(await reader.ReadExactly(int.Parse(length)));
            }
            return request;
        }

        /// <summary>Buffered reads that wait without holding a thread.</summary>
        sealed class Reader
        {
            readonly byte[] _buffer = new byte[8192];
            int _pos;
            int _len;

            public Reader(Stream stream)
            {
                Stream = stream;
            }

            public Stream Stream { get; private set; }

            /// <summary>The next byte, or -1 at the end of the stream.</summary>
            public async Task<int> ReadByte()
            {
                if (_pos == _len)
                {
                    _len = await Stream.ReadAsync(_buffer, 0, _buffer.Length);
                    _pos = 0;
                    if (_len <= 0)
                    {
                        _len = 0;
                        return -1;
                    }
                }
                return _buffer[_pos++];
            }

            public async Task<byte[]> ReadExactly(int count)
            {
                byte[] result = new byte[count];
                for (int i = 0; i < count; i++)
                {
                    int b = await ReadByte();
                    if (b < 0)
                    {
                        throw new EndOfStreamException();
                    }
                    result[i] = (byte)b;
                }
                return result;
            }
        }

        static void Respond(Stream stream, int status, string body)
        {
            byte[] content = Encoding.UTF8.GetBytes(body);
            string reason = status == 200 ? "OK" : status == 401 ? "Unauthorized" : status == 403 ? "Forbidden" : "Not Found";
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: " +
                (status == 200 ? "application/json" : "text/plain") + "\r\nContent-Length: " + content.Length + "\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(content, 0, content.Length);
            stream.Flush();
        }

        sealed class Request
        {
            public string Method;
            public string Path;
            public string QueryString;
            public string Body;
            public Dictionary<string, string> Headers = new Dictionary<string, string>();

            public string Query(string name)
            {
                foreach (string pair in QueryString.Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0 && pair.Substring(0, eq) == name)
                    {
                        return Uri.UnescapeDataString(pair.Substring(eq + 1));
                    }
                }
                return null;
            }
        }

        /// <summary>One open web socket: its subscriptions and its frames.</summary>
        sealed class Stream_
        {
            public TcpClient Client;
            public Stream Net;
            public Reader In;
            public int Number;
            public int ThrottleMS;
            public readonly Dictionary<string, int> Symbols = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, DateTime> LastSent = new Dictionary<string, DateTime>();
            readonly object _sendLock = new object();

            public void TrySend(string text)
            {
                try
                {
                    Send(text);
                }
                catch (Exception)
                {
                    // The reading side notices the broken connection and removes the stream.
                }
            }

            public void Send(string text)
            {
                byte[] payload = Encoding.UTF8.GetBytes(text);
                List<byte> frame = new List<byte> { 0x81 };
                if (payload.Length < 126)
                {
                    frame.Add((byte)payload.Length);
                }
                else
                {
                    frame.Add(126);
                    frame.Add((byte)(payload.Length >> 8));
                    frame.Add((byte)payload.Length);
                }
                frame.AddRange(payload);
                lock (_sendLock)
                {
                    Net.Write(frame.ToArray(), 0, frame.Count);
                    Net.Flush();
                }
            }

            /// <summary>The next text message, or null once the client closes.</summary>
            public async Task<string> Receive()
            {
                List<byte> message = new List<byte>();
                while (true)
                {
                    byte[] head = await In.ReadExactly(2);
                    bool fin = (head[0] & 0x80) != 0;
                    int opcode = head[0] & 0x0F;
                    long length = head[1] & 0x7F;
                    if (length == 126)
                    {
                        byte[] l = await In.ReadExactly(2);
                        length = (l[0] << 8) | l[1];
                    }
                    else if (length == 127)
                    {
                        byte[] l = await In.ReadExactly(8);
                        length = 0;
                        foreach (byte b in l)
                        {
                            length = (length << 8) | b;
                        }
                    }
                    // An unmasked client frame is read here with a zero mask, whereas a WebSocket
                    // server is required to close the connection on one.
                    byte[] mask = (head[1] & 0x80) != 0 ? await In.ReadExactly(4) : new byte[4];
                    byte[] payload = await In.ReadExactly((int)length);
                    for (int i = 0; i < payload.Length; i++)
                    {
                        payload[i] ^= mask[i % 4];
                    }
                    if (opcode == 8)
                    {
                        lock (_sendLock)
                        {
                            Net.Write(new byte[] { 0x88, 0 }, 0, 2);
                        }
                        return null;
                    }
                    if (opcode == 9)
                    {
                        lock (_sendLock)
                        {
                            Net.Write(new byte[] { 0x8A, (byte)payload.Length }, 0, 2);
                            Net.Write(payload, 0, payload.Length);
                        }
                        continue;
                    }
                    if (opcode == 10)
                    {
                        continue;
                    }
                    message.AddRange(payload);
                    if (fin)
                    {
                        return Encoding.UTF8.GetString(message.ToArray());
                    }
                }
            }
        }

        sealed class Price
        {
            public string Symbol;
            public decimal PreviousClose;
            public decimal Last;
            public decimal Open;
            public decimal High;
            public decimal Low;
            public long Volume;
            public int Size;
            public long Sequence;
            public DateTime Time;
            public bool ResumeSent;
        }

        sealed class DataFile
        {
            public List<ApiKeyEntry> ApiKeys = new List<ApiKeyEntry>();
            public int TickMilliseconds = 250;
            public int HeartbeatSeconds = 10;
            public List<HaltEntry> Halts = new List<HaltEntry>();
            public List<JObject> MarketHours = new List<JObject>();
        }

        sealed class ApiKeyEntry
        {
            public string Key;
            public string UserName;
            public bool MarketData;
        }

        sealed class HaltEntry
        {
            public string Symbol;
            public string Reason;
            public int ResumeAfterSeconds;
        }
    }
}
