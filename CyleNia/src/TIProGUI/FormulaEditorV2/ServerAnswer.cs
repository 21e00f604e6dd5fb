/*
 * Talks to a formula server through HTTP form posts and turns every outcome into a result object
 * instead of an exception. FormulaServer builds a POST to one of four scripts under Root and sends
 * it through Send, which bounds the wait with its own cancellation token because the client's
 * timeout is infinite. Failed status codes become text through StatusText, and caught exceptions
 * become text through Describe. LoadAll parses the XML reply into FormulaRecord objects, and Check
 * hands its XML reply to SyntaxVerdict.FromXml. LoadAll, Save and Delete first need a non-empty
 * username from the login manager and post the username and password with the form, while Check
 * sends only the source.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>How one server exchange came out, whatever the exchange was.</summary>
    public sealed class ServerAnswer
    {
        /// <summary>
        /// A null error is stored as an empty string, so Error is never null.
        /// </summary>
        private ServerAnswer(bool ok, string error)
        {
            Ok = ok;
            Error = error ?? "";
        }

        public bool Ok { get; private set; }

        /// <summary>For the window's message; <see cref="String.Empty" /> when <see cref="Ok" />.</summary>
        public string Error { get; private set; }

        public static ServerAnswer Failed(string error)
        {
            // Blank or whitespace-only text is replaced by a default sentence, so a failed answer
            // always has something to show.
            return new ServerAnswer(false, string.IsNullOrWhiteSpace(error)
                ? "The server did not answer." : error);
        }

        /// <summary>
        /// One shared instance serves every success, with Ok true and an empty Error.
        /// </summary>
        public static readonly ServerAnswer Success = new ServerAnswer(true, "");
    }

    /// <summary>How the catalog came out.</summary>
    public sealed class FormulaListResult
    {
        private FormulaListResult(bool ok, string error, IReadOnlyList<FormulaRecord> formulas)
        {
            Ok = ok;
            Error = error ?? "";
            // A null list becomes an empty one, so a failed result still has a non-null Formulas
            // that callers can enumerate.
            Formulas = formulas ?? new List<FormulaRecord>();
        }

        public bool Ok { get; private set; }
        public string Error { get; private set; }
        public IReadOnlyList<FormulaRecord> Formulas { get; private set; }

        public static FormulaListResult Success(IReadOnlyList<FormulaRecord> formulas)
        { return new FormulaListResult(true, "", formulas); }

        public static FormulaListResult Failed(string error)
        {
            // Like ServerAnswer.Failed, blank text gets the default sentence, and the formula list
            // is left empty.
            return new FormulaListResult(false, string.IsNullOrWhiteSpace(error)
                ? "The server did not answer." : error, null);
        }
    }

    /// <summary>What <c>Check.php</c> said about a formula's source.</summary>
    public sealed class SyntaxVerdict
    {
        /// <summary>
        /// Message is never null, because a null message is stored as an empty string.
        /// </summary>
        private SyntaxVerdict(SyntaxOutcome outcome, bool topList, string message, int location)
        {
            Outcome = outcome;
            TopList = topList;
            Message = message ?? "";
            Location = location;
        }

        public SyntaxOutcome Outcome { get; private set; }

        public bool TopList { get; private set; }

        public string Message { get; private set; }

        /// <summary>Offset in the source, or <c>-1</c>.</summary>
        public int Location { get; private set; }

        /// <summary>
        /// A valid verdict has no message and a Location of -1.
        /// </summary>
        public static SyntaxVerdict Valid(bool topList)
        { return new SyntaxVerdict(SyntaxOutcome.Valid, topList, "", -1); }

        public static SyntaxVerdict Invalid(string message, int location)
        {
            // TopList is always false here, and a blank message becomes "Unknown Error." so the
            // window always has text to show.
            return new SyntaxVerdict(SyntaxOutcome.Invalid, false,
                string.IsNullOrWhiteSpace(message) ? "Unknown Error." : message, location);
        }

        public static SyntaxVerdict NoAnswer(string reason)
        { return new SyntaxVerdict(SyntaxOutcome.NoAnswer, false, reason, -1); }

        public static SyntaxVerdict FromXml(XmlElement element)
        {
            // A document with no root element counts as no answer, not as a syntax error.
            if (element == null) return NoAnswer("The server's answer could not be read.");

            // Each value is read through XML.XmlHelper.Property with the default given as its last
            // argument, so a missing "valid" counts as invalid.
            if (XML.XmlHelper.Property(element, "valid", false))
            {
                return Valid(XML.XmlHelper.Property(element, "top-list", false));
            }
            string message = XML.XmlHelper.Property(element, "error-message", "");
            // When there is no "error-message", the element's own text is used. For example, an
            // element with valid false, no error-message and the text "x" gives the message "x",
            // and its location stays -1 if "error-location" is missing.
            if (string.IsNullOrWhiteSpace(message) && !string.IsNullOrWhiteSpace(element.InnerText))
            {
                message = element.InnerText;
            }
            return Invalid(message, XML.XmlHelper.Property(element, "error-location", -1));
        }
    }

    /// <summary>
    /// The formula catalog, over the server's <c>FormulaEditorAPI</c> scripts
    /// (<c>List.php</c>, <c>Check.php</c>, <c>Save.php</c>, <c>Remove.php</c>).
    /// </summary>
    public sealed class FormulaServer : IFormulaServer
    {
        private const string Root = "https://www.formula-host.example/FormulaEditorAPI/";

        /// <summary>The one shared client; <see cref="HttpClient.Timeout" /> is always infinite.</summary>
        private static readonly HttpClient SharedClient = MakeClient(null);

        private readonly CyleNia.ZenbeLio.Interfaces.ILoginManager _loginManager;
        private readonly HttpClient _client;
        /// <summary>
        /// Time limit for LoadAll, Save and Delete.
        /// </summary>
        private readonly TimeSpan _asking;
        /// <summary>
        /// Time limit for Check, which is shorter under the default constructor.
        /// </summary>
        private readonly TimeSpan _checking;

        private const string NotSignedInText = "You are not signed in yet.";

        public FormulaServer(CyleNia.ZenbeLio.Interfaces.ILoginManager loginManager)
          : this(loginManager, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(15), null)
        { }

        /// <param name="handler"><c>null</c> for the shared client.</param>
        public FormulaServer(CyleNia.ZenbeLio.Interfaces.ILoginManager loginManager,
            TimeSpan asking, TimeSpan checking, HttpMessageHandler handler)
        {
            if (loginManager == null) throw new ArgumentNullException("loginManager");
            _loginManager = loginManager;
            _asking = asking;
            _checking = checking;
            // A given handler gets its own client, while every instance without a handler uses the
            // one static client.
            _client = handler == null ? SharedClient : MakeClient(handler);
        }

        private static HttpClient MakeClient(HttpMessageHandler handler)
        {
            HttpClient client = handler == null ? new HttpClient() : new HttpClient(handler);
            // With an infinite timeout, only the token that Send creates decides how long a
            // request may take.
            client.Timeout = Timeout.InfiniteTimeSpan;
            // The body is sent at once, without first waiting for a 100 Continue reply.
            client.DefaultRequestHeaders.ExpectContinue = false;
            return client;
        }

        /// <summary>
        /// Only the username is checked, so an empty password still counts as signed in.
        /// </summary>
        private bool NotSignedIn { get { return string.IsNullOrEmpty(_loginManager.Username); } }

        /// <remarks>
        /// Bounded by <see cref="_asking" />.
        /// </remarks>
        public async Task<FormulaListResult> LoadAll()
        {
            if (NotSignedIn) return FormulaListResult.Failed(NotSignedInText);

            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Root + "List.php");
                // The literal "*" is posted as internal_code, together with the credentials.
                request.Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("internal_code", "*"),
                    new KeyValuePair<string, string>("username", _loginManager.Username ?? ""),
                    new KeyValuePair<string, string>("password", _loginManager.Password ?? ""),
                });

                string text;
                // ConfigureAwait(true) resumes on the captured context, so the result comes back
                // where the caller awaited it.
                using (HttpResponseMessage response = await Send(request, _asking).ConfigureAwait(true))
                {
                    // On a failed status the body is not read, and the result carries only the
                    // status line.
                    if (!response.IsSuccessStatusCode)
                    {
                        return FormulaListResult.Failed(StatusText(response));
                    }
                    text = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
                }

                XmlDocument document = new XmlDocument();
                // Malformed text throws XmlException here, and the outer catch turns it into "the
                // server's answer could not be read".
                document.LoadXml(text);
                List<FormulaRecord> formulas = new List<FormulaRecord>();
                foreach (XmlElement element in XML.XmlHelper.Enum(document.DocumentElement))
                {
                    formulas.Add(FormulaRecord.FromXml(element));
                }
                // An empty list that carries a message or an error is not a catalog.
                if (formulas.Count == 0 && LooksLikeAMessage(document.DocumentElement))
                {
                    return FormulaListResult.Failed("Could not load your formulas: the server did not answer with a list.");
                }
                // An empty root with no text and no error attribute is a real, empty catalog.
                return FormulaListResult.Success(formulas);
            }
            catch (Exception x)
            {
                return FormulaListResult.Failed(Describe(x, "load your formulas"));
            }
        }

        /// <summary>
        /// No sign-in check and no credentials are needed, and any failure comes back as a NoAnswer
        /// verdict, never as an exception.
        /// </summary>
        public async Task<SyntaxVerdict> Check(string source)
        {
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Root + "Check.php");
                request.Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("source", source ?? ""),
                });
                using (HttpResponseMessage response = await Send(request, _checking).ConfigureAwait(true))
                {
                    // The body is read even on a failed status, because the server may still send
                    // an XML verdict with it.
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
                    try
                    {
                        XmlDocument document = new XmlDocument();
                        document.LoadXml(text);
                        return SyntaxVerdict.FromXml(document.DocumentElement);
                    }
                    catch (XmlException)
                    {
                        // An unreadable body is blamed on the answer when the status was
                        // successful, and otherwise on the status line.
                        return SyntaxVerdict.NoAnswer(response.IsSuccessStatusCode
                            ? "The server's answer could not be read." : StatusText(response));
                    }
                }
            }
            catch (Exception x)
            {
                // Timeouts from Send and network errors end here as NoAnswer with a sentence from
                // Describe.
                return SyntaxVerdict.NoAnswer(Describe(x, "check the formula"));
            }
        }

        public async Task<ServerAnswer> Save(FormulaRecord formula)
        {
            if (NotSignedIn) return ServerAnswer.Failed(NotSignedInText);
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Root + "Save.php");
                // A null formula would throw while this form is built, inside the try, and end as
                // "Could not save the formula."
                request.Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("username", _loginManager.Username ?? ""),
                    new KeyValuePair<string, string>("password", _loginManager.Password ?? ""),
                    new KeyValuePair<string, string>("internal_code", formula.Code),
                    new KeyValuePair<string, string>("source", formula.Source),
                    new KeyValuePair<string, string>("description", formula.Description),
                    new KeyValuePair<string, string>("units", formula.Units),
                    new KeyValuePair<string, string>("format", formula.Format),
                    new KeyValuePair<string, string>("graphics", formula.Graphics),
                });
                using (HttpResponseMessage response = await Send(request, _asking).ConfigureAwait(true))
                {
                    // Only the status code decides success, and the body is not read.
                    return response.IsSuccessStatusCode ? ServerAnswer.Success : ServerAnswer.Failed(StatusText(response));
                }
            }
            catch (Exception x)
            {
                return ServerAnswer.Failed(Describe(x, "save the formula"));
            }
        }

        public async Task<ServerAnswer> Delete(string code)
        {
            if (NotSignedIn) return ServerAnswer.Failed(NotSignedInText);
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Root + "Remove.php");
                request.Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("username", _loginManager.Username ?? ""),
                    new KeyValuePair<string, string>("password", _loginManager.Password ?? ""),
                    new KeyValuePair<string, string>("internal_code", code),
                });
                using (HttpResponseMessage response = await Send(request, _asking).ConfigureAwait(true))
                {
                    // As with Save, a successful status is enough, whatever the body says.
                    return response.IsSuccessStatusCode ? ServerAnswer.Success : ServerAnswer.Failed(StatusText(response));
                }
            }
            catch (Exception x)
            {
                return ServerAnswer.Failed(Describe(x, "delete the formula"));
            }
        }

        /// <remarks>
        /// Stops waiting after <paramref name="allowed" />.
        /// </remarks>
        private async Task<HttpResponseMessage> Send(HttpRequestMessage request, TimeSpan allowed)
        {
            // The timer starts when the source is built, and the source is disposed once the send
            // finishes or fails.
            using (CancellationTokenSource limit = new CancellationTokenSource(allowed))
            {
                try
                {
                    // With the default completion option, SendAsync buffers the whole body, so the
                    // limit covers the download too.
                    return await _client.SendAsync(request, limit.Token).ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                {
                    // Every cancellation becomes a TimeoutException, so Describe reports it as a
                    // slow server.
                    throw new TimeoutException("The server took too long to answer.");
                }
            }
        }

        /// <remarks>
        /// Text, or an error attribute other than "0" or "false", makes the answer a message.
        /// </remarks>
        private static bool LooksLikeAMessage(XmlElement root)
        {
            // InnerText includes text in any descendant, so text anywhere under the root makes the
            // answer a message.
            if (!string.IsNullOrWhiteSpace(root.InnerText)) return true;
            foreach (XmlAttribute attribute in root.Attributes)
            {
                // The attribute name only has to contain "error", in any case. For example,
                // ErrorCode="1" makes a message, while error="0", error="false" or an empty value
                // does not.
                if (attribute.Name.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0
                    && !string.IsNullOrWhiteSpace(attribute.Value) && attribute.Value != "0"
                    && attribute.Value != "false")
                {
                    return true;
                }
            }
            return false;
        }

        private static string StatusText(HttpResponseMessage response)
        {
            // For example, a 404 reply with the reason "Not Found" gives "The server answered 404
            // Not Found.", and an empty reason drops the trailing phrase.
            return "The server answered " + (int)response.StatusCode
                + (string.IsNullOrEmpty(response.ReasonPhrase)
                   ? "" : " " + response.ReasonPhrase) + ".";
        }

        /// <remarks>
        /// A timeout, an unreachable server and an unreadable answer each get their own sentence.
        /// </remarks>
        private static string Describe(Exception e, string doing)
        {
            // For example, a timeout while saving gives "Could not save the formula: the server
            // took too long to answer."
            if (e is TimeoutException) return "Could not " + doing + ": the server took too long to answer.";
            if (e is HttpRequestException || e is WebException) return "Could not " + doing + ": the server could not be reached.";
            if (e is XmlException) return "Could not " + doing + ": the server's answer could not be read.";
            // Any other exception, such as one from a null formula, gets only the general
            // sentence.
            return "Could not " + doing + ".";
        }
    }
}
