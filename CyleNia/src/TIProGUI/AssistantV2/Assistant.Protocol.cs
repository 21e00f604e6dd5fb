using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.TIProGUI.ModernConfig;

namespace CyleNia.TIProGUI.AssistantV2
{
    // ---- Request: built as JObject and serialized ----

    public sealed class AssistantHistoryEntry
    {
        // The service this entry answered.
        public string Service;
        public string Role; // "user" | "assistant"
        public string Content;
    }

    public sealed class AssistantRequest
    {
        public string Message;
        public int? AIService;
        public string SessionId;
        public string ChatSessionId;
        public IReadOnlyList<AssistantHistoryEntry> History;
        public const int DefaultThinkingLevel = 1;
        public int ThinkingLevel = DefaultThinkingLevel;
        public string TimeZone;
        public string SnapshotAsOfUtc;
        /// <summary>
        /// ToJson does not check this length.
        /// </summary>
        public const int MaxMessageLength = 10000;

        // A reading the client took before sending.
        public bool IsAutoLoad;
        public string Symbol;
        public int? TimeframeMinutes;

        // What a chart read saw, as text the browser drew from the same 1-minute bars the model
        // read.
        public string ClientBriefing;

        /// <summary>
        /// "message" is always written, even when it is null. "thinkingLevel" is always written, 1
        /// by default. The other fields are left out when they are null or empty.
        /// </summary>
        public string ToJson()
        {
            var obj = new JObject { ["message"] = Message };
            if (AIService != null) obj["aiService"] = AIService.Value;
            if (!string.IsNullOrEmpty(SessionId)) obj["sessionId"] = SessionId;
            if (!string.IsNullOrEmpty(ChatSessionId)) obj["chatSessionId"] = ChatSessionId;
            if (History != null && History.Count > 0)
            {
                var arr = new JArray();
                // A null Service goes out as "", so every entry has the field. Role and content go
                // as they are, nulls included.
                foreach (var h in History)
                    arr.Add(new JObject
                    {
                        ["service"] = h.Service ?? "",
                        ["role"] = h.Role,
                        ["content"] = h.Content
                    });
                obj["history"] = arr;
            }
            obj["thinkingLevel"] = ThinkingLevel;
            if (!string.IsNullOrEmpty(TimeZone)) obj["timeZone"] = TimeZone;
            if (!string.IsNullOrEmpty(SnapshotAsOfUtc)) obj["snapshotAsOfUtc"] = SnapshotAsOfUtc;
            // Only true is sent. A false flag leaves the key out.
            if (IsAutoLoad) obj["isAutoLoad"] = true;
            if (!string.IsNullOrEmpty(Symbol)) obj["symbol"] = Symbol;
            if (TimeframeMinutes != null) obj["timeframeMinutes"] = TimeframeMinutes.Value;
            if (!string.IsNullOrEmpty(ClientBriefing)) obj["clientBriefing"] = ClientBriefing;
            return JsonConvert.SerializeObject(obj, Formatting.None);
        }
    }

    // What a chart read saw: the symbol and bar width beside the text the browser drew.
    public sealed class AssistantChartRead
    {
        public string Symbol;
        public int? TimeframeMinutes;
        public string Briefing;
    }

    public sealed class AssistantLinkRef
    {
        public string Href;
        public string Title;
    }

    public sealed class AssistantEvent
    {
        public AssistantEventKind Kind;
        public string Text;        // token text / market snapshot text / as-of value / error text
        public string Service;     // service event
        public string RequestId;
        public string SessionId;
        /// <summary>
        /// Starts as an empty array, so readers get an empty list rather than null when there are
        /// no links.
        /// </summary>
        public IReadOnlyList<AssistantLinkRef> Links = new AssistantLinkRef[0];
    }

    public sealed class SseMessage
    {
        public string Event = "";
        public string Data = "";
        public string Id = "";
    }

    // CRLF, LF and CR each end one line - also a CRLF pair split across chunks.
    public sealed class SseParser
    {
        private readonly Action<SseMessage> _onMessage;
        private readonly StringBuilder _line = new StringBuilder();
        private readonly StringBuilder _data = new StringBuilder();
        private string _event;
        private string _id;
        private bool _hasData;
        /// <summary>
        /// This carries across Feed calls, so a CR at the end of one chunk swallows an LF at the
        /// start of the next.
        /// </summary>
        private bool _lastWasCarriageReturn;

        public SseParser(Action<SseMessage> onMessage)
        {
            _onMessage = onMessage;
        }

        public void Feed(string chunk)
        {
            // Returns before touching _lastWasCarriageReturn, so CR, then an empty chunk, then LF
            // is still one line end.
            if (string.IsNullOrEmpty(chunk)) return;
            foreach (var current in chunk)
            {
                if (_lastWasCarriageReturn)
                {
                    // a pair split across chunks is one line end, not a line plus a blank line
                    _lastWasCarriageReturn = false;
                    if (current == '\n') continue;
                }
                if (current == '\r') { EndLine(); _lastWasCarriageReturn = true; }
                else if (current == '\n') EndLine();
                else _line.Append(current);
            }
        }

        // A reply that ended mid-line is still read as far as what it said
        public void Finish()
        {
            // An unterminated last line counts, and the pending message is sent without the
            // closing blank line.
            if (_line.Length > 0) EndLine();
            Dispatch();
        }

        private void EndLine()
        {
            var line = _line.ToString();
            _line.Clear();
            // A blank line ends the message being built.
            if (line.Length == 0) { Dispatch(); return; }
            if (line[0] == ':') return; // comment
            // A line with no colon is a field with an empty value. A bare "data" line still marks
            // data, so it yields a message whose Data is "".
            var colon = line.IndexOf(':');
            var field = colon < 0 ? line : line.Substring(0, colon);
            var value = colon < 0 ? "" : line.Substring(colon + 1);
            // Only one leading space is removed. "data:  x" gives " x".
            if (value.StartsWith(" ", StringComparison.Ordinal)) value = value.Substring(1);
            switch (field)
            {
                case "event": _event = value; break;
                case "data":
                    // Several data lines are joined with '\n', with none at the end. Two lines "a"
                    // and "b" give "a\nb".
                    if (_hasData) _data.Append('\n');
                    _data.Append(value);
                    _hasData = true;
                    break;
                case "id": _id = value; break;
                default: break; // unknown fields are ignored
            }
        }

        private void Dispatch()
        {
            // A message with neither data nor event, such as only id lines, is dropped. An event
            // with no data is sent with Data "".
            if (_hasData || !string.IsNullOrEmpty(_event))
                _onMessage(new SseMessage { Event = _event ?? "", Data = _data.ToString(), Id = _id ?? "" });
            _data.Clear();
            _event = null;
            // The id is reset for each message, so Id holds only an id given inside that message.
            _id = null;
            _hasData = false;
        }
    }

    public static class AssistantEventReader
    {
        // What an answer that stopped short should read as.
        public const string UnfinishedAnswer =
            "The assistant's answer stopped before it was finished.";

        /// <summary>
        /// Null in gives null out. "done" and "error" come from the SSE event name, trimmed and
        /// case-insensitive. Every other message needs a JSON object in its data, or it reads as
        /// null.
        /// </summary>
        public static AssistantEvent Read(SseMessage message)
        {
            if (message == null) return null;
            var type = (message.Event ?? "").Trim();
            if (type.Equals("done", StringComparison.OrdinalIgnoreCase))
                return new AssistantEvent { Kind = AssistantEventKind.Done };
            if (type.Equals("error", StringComparison.OrdinalIgnoreCase))
            {
                // Data that is unreadable or has no error text still gives an Error event, with
                // UnfinishedAnswer as its text.
                var clientError = Text(ParseObject(message.Data), "error", "Error");
                return new AssistantEvent
                {
                    Kind = AssistantEventKind.Error,
                    Text = string.IsNullOrEmpty(clientError) ? UnfinishedAnswer : clientError
                };
            }
            var json = ParseObject(message.Data);
            if (json == null) return null;
            // sessionId is read from every event. Kind becomes SessionId only for the "sessionid"
            // type.
            var result = new AssistantEvent { Kind = AssistantEventKind.Other, SessionId = Text(json, "sessionId", "SessionId") };
            // The type is lowercased, so "Token" and "sessionId" match. A known type whose key
            // field is empty, or an unknown type, stays Kind Other.
            switch ((Text(json, "type", "Type") ?? "").Trim().ToLowerInvariant())
            {
                case "request_id":
                    result.RequestId = Text(json, "requestId", "RequestId");
                    if (!string.IsNullOrEmpty(result.RequestId)) result.Kind = AssistantEventKind.RequestId;
                    break;
                case "sessionid":
                    if (!string.IsNullOrEmpty(result.SessionId)) result.Kind = AssistantEventKind.SessionId;
                    break;
                case "service":
                    result.Service = Text(json, "service", "Service");
                    if (!string.IsNullOrEmpty(result.Service)) result.Kind = AssistantEventKind.Service;
                    break;
                case "token":
                    result.Text = Text(json, "text", "Text");
                    if (!string.IsNullOrEmpty(result.Text)) result.Kind = AssistantEventKind.Token;
                    break;
                case "links":
                    var links = ReadLinks(Get(json, "links", "Links"));
                    if (links.Count > 0) { result.Links = links; result.Kind = AssistantEventKind.Links; }
                    break;
                case "market-snapshot-data":
                    result.Text = Text(json, "text", "Text");
                    if (!string.IsNullOrEmpty(result.Text)) result.Kind = AssistantEventKind.MarketSnapshotData;
                    break;
                case "market-snapshot-as-of":
                    result.Text = Text(json, "marketSnapshotAsOfUtc", "MarketSnapshotAsOfUtc");
                    if (!string.IsNullOrEmpty(result.Text)) result.Kind = AssistantEventKind.MarketSnapshotAsOf;
                    break;
                case "error":
                    result.Service = Text(json, "service", "Service");
                    result.Text = Text(json, "text", "Text");
                    if (string.IsNullOrEmpty(result.Text)) result.Text = UnfinishedAnswer;
                    // A server error is always an Error event, even without service or text.
                    result.Kind = AssistantEventKind.Error;
                    break;
            }
            return result;
        }

        // links reads as strings or objects. Anything else is skipped.
        private static List<AssistantLinkRef> ReadLinks(JToken token)
        {
            var result = new List<AssistantLinkRef>();
            var array = token as JArray;
            if (array == null) return result;
            foreach (var item in array)
            {
                // Plain strings are hrefs with no title. Objects give url and text. Numbers,
                // nulls, arrays and empty urls are skipped.
                if (item.Type == JTokenType.String)
                {
                    var href = (string)item;
                    if (!string.IsNullOrEmpty(href)) result.Add(new AssistantLinkRef { Href = href });
                    continue;
                }
                var obj = item as JObject;
                if (obj == null) continue;
                var linkHref = Text(obj, "url", "Url");
                if (!string.IsNullOrEmpty(linkHref))
                    result.Add(new AssistantLinkRef { Href = linkHref, Title = Text(obj, "text", "Text") });
            }
            return result;
        }

        public static JObject ParseObject(string data)
        {
            if (string.IsNullOrWhiteSpace(data)) return null;
            try
            {
                // dates as text end to end: a snapshot timestamp must come back exactly as sent,
                // not reformatted by a DateTime round-trip.
                using (var reader = new JsonTextReader(new System.IO.StringReader(data)) { DateParseHandling = DateParseHandling.None })
                    return JToken.Load(reader) as JObject;
            }
            catch (JsonException) { return null; }   // malformed data -> ignored event, later pieces kept
        }

        // The first name, then the second
        private static JToken Get(JObject obj, string first, string second)
        {
            if (obj == null) return null;
            JToken value;
            // Only these two exact spellings are tried. "SESSIONID" is not found. A key that is
            // present with a JSON null is used, and the second name is never tried.
            if (!obj.TryGetValue(first, StringComparison.Ordinal, out value) && !obj.TryGetValue(second, StringComparison.Ordinal, out value)) return null;
            return value;
        }

        private static string Text(JObject obj, string first, string second)
        {
            var value = Get(obj, first, second);
            if (value == null || value.Type == JTokenType.Null) return null;
            // Values that are not strings are turned into text: 42 gives "42" and true gives
            // "True".
            return value.Type == JTokenType.String ? (string)value : value.ToString();
        }
    }

    // ---- Local history ----

    public sealed class AssistantHistory
    {
        // The open-symbol chart's conversation is not remembered.
        public const string OpenSymbolChartService = "ai-open-symbol-chart-assistant";
        /// <summary>
        /// Add always appends a question and answer pair, and the limit is even. Trimming therefore
        /// drops one whole pair, and the list always starts with a user entry. Adding a pair to 20
        /// entries gives 22, then the oldest 2 are removed.
        /// </summary>
        public const int MaxEntries = 20;    // keep the latest 20 entries = 10 turns

        public int Count
        {
            get { return _entries.Count; }
        }

        public IReadOnlyList<AssistantHistoryEntry> Snapshot()
        {
            // Null when empty, so ToJson leaves history out. The list is a copy, so later Adds
            // don't change a request already built.
            return _entries.Count == 0 ? null : _entries.ToList();
        }

        /// <summary>
        /// Null or empty services are not remembered. The comparison is ordinal and case-sensitive.
        /// </summary>
        public static bool IsRemembered(string service)
        {
            return !string.IsNullOrEmpty(service)
                && !string.Equals(service, OpenSymbolChartService, StringComparison.Ordinal);
        }

        public void Add(string service, string question, string answer)
        {
            if (!IsRemembered(service)) return;
            _entries.Add(new AssistantHistoryEntry { Service = service, Role = "user", Content = question });
            _entries.Add(new AssistantHistoryEntry { Service = service, Role = "assistant", Content = answer });
            while (_entries.Count > MaxEntries) _entries.RemoveAt(0);
        }

        public void Clear()
        {
            _entries.Clear();
        }

        private readonly List<AssistantHistoryEntry> _entries = new List<AssistantHistoryEntry>();
    }

    // ---- The setup an answer's words describe (a bare config, or a link made from one) ----

    public sealed class AssistantSetup
    {
        // The link to open the config: the one the answer gave, or one made from its config text.
        public string Href { get; set; }
        public string Config { get; set; }
        public ConfigurationType? Kind { get; set; }
        public string Name { get; set; }
    }

    public static class AssistantSetupFinder
    {
        /// <summary>
        /// IsCollaborateLink matches these names with exact case. KindOf ignores case.
        /// </summary>
        private static readonly string[] CollaboratePages =
        {
            "_TopListResult.html",
            "View.php",
            "MultiStrategy.html"
        };

        /// <summary>
        /// Stops at whitespace, angle brackets, ")" and quotes, so a link written in parentheses
        /// ends before the ")". Trailing punctuation stays in the match for TrimTail to remove.
        /// </summary>
        private static readonly Regex Address = new Regex(
            @"https?://[^\s<>)""']+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // A configuration written out as text: "form=1" and what follows it.
        private static readonly Regex BareConfig = new Regex(
            @"\bform=1[^\s<>)""']*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex HasColumns = new Regex(
            @"\bshow\d+=",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Whether text looks like a configuration at all - unlike HasColumns, it needs no columns,
        // since an alert can be set with none.
        private static readonly Regex LooksLikeConfig = new Regex(
            @"\bform=1\b|\bshow\d+=|\bcol_ver=",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // A page address that ends right where a configuration starts.
        private static readonly Regex AddressBefore = new Regex(
            @"(https?://[^\s<>)""']*?(?:View\.php|_TopListResult\.html|MultiStrategy\.html))\?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static bool IsCollaborateLink(string href)
        {
            if (string.IsNullOrWhiteSpace(href)) return false;
            string path;
            Uri uri;
            if (Uri.TryCreate(href.Trim(), UriKind.Absolute, out uri)) path = uri.AbsolutePath;
            else
            {
                // A page link given without its address - "_TopListResult.html?form=1&...", or just
                // "_TopListResult.html?" with the configuration to follow in its arguments. Everything
                // after the "?" is the arguments, not the page, so only what comes before it can say
                // which page this is.
                var at = href.IndexOf('?');
                path = at < 0 ? href : href.Substring(0, at);
            }
            // A substring test, so "MyView.php" also counts.
            foreach (var page in CollaboratePages)
                if (path.IndexOf(page, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        // The name a setup gives its own window: WN=. The row that shows the setup labels it with
        // the same name the window goes by.
        public static string NameOf(string config)
        {
            if (string.IsNullOrEmpty(config)) return null;
            var match = WindowName.Match(config);
            if (!match.Success) return null;
            try
            {
                // '+' becomes a space before unescaping: "Breaking+out+on+Volume" gives "Breaking
                // out on Volume". A literal plus sent as %2B survives.
                var name = Uri.UnescapeDataString(match.Groups[1].Value.Replace('+', ' ')).Trim();
                return name.Length == 0 ? null : name;
            }
            catch (UriFormatException) { return null; }
        }

        /// <summary>
        /// Case-insensitive, and only at the start or after '&amp;', so "XWN=" does not match. The
        /// first WN= wins.
        /// </summary>
        private static readonly Regex WindowName = new Regex(
            @"(?:^|&)WN=([^&]*)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // The tokens that pin a configuration to an earlier moment.
        private static readonly Regex PinnedTime = new Regex(
            @"(?:^|&)(?:hist|exact_time)=[^&]*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Words in a question that ask about an earlier moment: a clock time, a date, or a phrase
        // like "as of" or "replay".
        private static readonly Regex PastMoment = new Regex(
            @"\b\d{1,2}(?::\d{2})?\s*(?:am|pm|a\.m\.|p\.m\.)(?!\w)|\b\d{1,2}:\d{2}\b|\b\d{1,2}/\d{1,2}(?:/\d{2,4})?\b|\b(?:as of|back at|at the time|historical|history|replay|rewind)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static bool QuestionHoldsASetup(string question)
        {
            // A page address anywhere in the question counts, as do config markers even without
            // "form=1".
            return !string.IsNullOrEmpty(question)
                && (LastCollaborateAddress(question) != null || LooksLikeConfig.IsMatch(question));
        }

        // The last setup the answer describes.
        public static AssistantSetup Find(string text, IEnumerable<AssistantLinkRef> links)
        {
            // Setups from links come after those from the text, so a link's setup wins when both
            // exist. Returns null when there are none.
            var all = FindAll(text, links);
            return all.Count == 0 ? null : all[all.Count - 1];
        }

        // Every setup the answer describes, in the order it gave them.
        public static IReadOnlyList<AssistantSetup> FindAll(string text, IEnumerable<AssistantLinkRef> links)
        {
            var result = new List<AssistantSetup>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(text))
            {
                // The configurations written in the text first. Trailing punctuation is taken off
                // the end - the model ending an address with a full stop, or a comma before the next
                // one, must give the same config.
                foreach (Match match in BareConfig.Matches(text))
                {
                    var config = TrimTail(match.Value);
                    // The page address the config came with says what KIND of setup it is, so it
                    // decides when there is one.
                    var before = text.Substring(Math.Max(0, match.Index - 400), Math.Min(400, match.Index));
                    var address = AddressBefore.Match(before);
                    var href = address.Success ? address.Groups[1].Value + "?" + config : null;
                    var kind = address.Success ? KindOf(address.Groups[1].Value) : (ConfigurationType?)null;
                    // Text without a page address is kept only when it names columns.
                    if (!address.Success && !HasColumns.IsMatch(config)) continue;
                    // Duplicates are matched by exact config text. The first occurrence wins,
                    // keeping its Href and Kind.
                    if (!seen.Add(config)) continue;
                    result.Add(new AssistantSetup { Href = href, Config = config, Kind = kind, Name = NameOf(config) });
                }
            }
            foreach (var it in links ?? new AssistantLinkRef[0])
            {
                if (it == null || !IsCollaborateLink(it.Href)) continue;
                var setup = FromAddress(it.Href);
                // A link whose config already came from the text is dropped.
                if (setup != null && seen.Add(setup.Config)) result.Add(setup);
            }
            return result;
        }

        /// <summary>
        /// Returns the newest setup whose kind matches or is unknown, else the newest of any kind.
        /// A null kind returns the newest.
        /// </summary>
        public static AssistantSetup Choose(IReadOnlyList<AssistantSetup> setups, ConfigurationType? kind)
        {
            if (setups == null || setups.Count == 0) return null;
            if (kind != null)
                for (var it = setups.Count - 1; it >= 0; it--)
                    if (setups[it].Kind == null || setups[it].Kind == kind) return setups[it];
            return setups[setups.Count - 1];
        }

        private static AssistantSetup FromAddress(string href)
        {
            // When AssistantLink.Parse gives nothing, the text after the first '?' is the config.
            // No '?', or nothing after it, gives null.
            var address = TrimTail(href.Trim());
            var link = AssistantLink.Parse(address);
            if (link != null) return new AssistantSetup { Href = address, Config = link.Config, Kind = link.Kind, Name = NameOf(link.Config) };
            var at = address.IndexOf('?');
            var config = at < 0 || at == address.Length - 1 ? null : address.Substring(at + 1);
            return config == null ? null : new AssistantSetup { Href = address, Config = config, Kind = KindOf(address), Name = NameOf(config) };
        }

        // The page an address names says what kind of configuration it is: a top list's link is
        // _TopListResult.html, an alert window's is View.php, and a Money Machine's is
        // MultiStrategy.html.
        private static ConfigurationType? KindOf(string href)
        {
            // Checked in this order, ignoring case. The first page name found decides the kind.
            if (href.IndexOf("_TopListResult.html", StringComparison.OrdinalIgnoreCase) >= 0)
                return ConfigurationType.TopListWindow;
            if (href.IndexOf("View.php", StringComparison.OrdinalIgnoreCase) >= 0)
                return ConfigurationType.AlertWindow;
            if (href.IndexOf("MultiStrategy.html", StringComparison.OrdinalIgnoreCase) >= 0)
                return ConfigurationType.MoneyMachine;
            return null;
        }

        /// <summary>
        /// Scans from the last address back and trims trailing punctuation before each check.
        /// </summary>
        private static string LastCollaborateAddress(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var matches = Address.Matches(text);
            for (var it = matches.Count - 1; it >= 0; it--)
            {
                var candidate = TrimTail(matches[it].Value);
                if (IsCollaborateLink(candidate)) return candidate;
            }
            return null;
        }

        // Takes the pinned moment off a configuration, unless the question asked about an earlier
        // time.
        public static string LiveUnlessAsked(string config, string question)
        {
            // A config without pinned tokens comes back unchanged, as does one whose question
            // names a past moment.
            if (string.IsNullOrEmpty(config) || !PinnedTime.IsMatch(config)) return config;
            if (!string.IsNullOrEmpty(question) && PastMoment.IsMatch(question)) return config;
            // "hist=1&form=1" gives "form=1", and "form=1&exact_time=x&WN=a" gives "form=1&WN=a".
            // If nothing is left, the original is returned, so the result is never empty.
            var stripped = PinnedTime.Replace(config, "").TrimStart('&');
            return stripped.Length == 0 ? config : stripped;
        }

        private static string TrimTail(string value)
        {
            // Only the end is trimmed, and repeats too: "x.," gives "x". A trailing '?' goes as
            // well, so "View.php?" becomes "View.php".
            return value.TrimEnd('.', ',', ';', ':', '!', '?');
        }
    }
}
