using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// The assistant for one window: the provider it talks to, the transcript, and
    /// the conversation it is sending. It owns no user interface.
    /// </summary>
    public sealed class AssistantController
    {
        /// <summary>
        /// Used from worker threads through Task.Run, while every transcript change comes back
        /// through the post action.
        /// </summary>
        private readonly IAssistantServer _server;
        /// <summary>
        /// Every stream event and every ending runs through this, so the transcript and the events
        /// change on one thread; without one given, the work runs inline on the calling thread.
        /// </summary>
        private readonly Action<Action> _post;
        private readonly Func<string> _currentSetup;
        private string _sessionId;
        private string _snapshotAsOfUtc;
        private string _lastContext;
        private string _lastService;
        private AssistantSetup _lastSetup;
        /// <summary>
        /// Raised by each exchange and by a clear; an exchange whose number no longer matches may
        /// no longer touch the transcript.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Null whenever no exchange is in flight, so Stop then does nothing.
        /// </summary>
        private CancellationTokenSource _cancel;
        private bool _busy;
        private readonly AssistantHistory _history = new AssistantHistory();
        private readonly List<AssistantMessage> _messages = new List<AssistantMessage>();
        /// <summary>
        /// The server keeps its memory under this id; only a clear replaces it.
        /// </summary>
        private string _chatSessionId = Guid.NewGuid().ToString();

        /// <summary>
        /// The longest text sent for one turn, counting the setup added to the question.
        /// </summary>
        private const int MaxPromptLength = 10000;

        public AssistantController(IAssistantServer server, AssistantProfile profile,
            Action<Action> post, Func<string> currentSetup = null)
        {
            _server = server;
            Profile = profile;
            _post = post ?? (a => a());
            _currentSetup = currentSetup;
        }

        /// <summary>
        /// Where a failure that may be a bug in this client is reported.
        /// </summary>
        public static Action<string, Exception> ProblemWriter = (message, exception) => CyleNia.Logging.TILogger.Error(message, exception, "", "", (object)null);

        public AssistantProfile Profile { get; }

        /// <summary>
        /// The transcript, oldest first. This list outlives every view of it.
        /// </summary>
        public IReadOnlyList<AssistantMessage> Messages => _messages;

        public bool IsBusy => _busy;

        public event Action<AssistantMessage> MessageAdded;
        public event Action<AssistantMessage> MessageChanged;
        public event Action BusyChanged;
        public event Action Cleared;
        public event Action<AssistantMessage, AssistantSetup> SetupFound;

        private void SetBusy(bool busy)
        {
            // Raised only on a real change, so listeners never see busy repeated.
            if (_busy == busy) return;
            _busy = busy;
            BusyChanged?.Invoke();
        }

        /// <summary>
        /// Ask the assistant. Resolves when the exchange is settled — the answer
        /// finished, the student stopped it, or it failed — never streaming still.
        /// </summary>
        public Task SendAsync(string prompt)
        {
            return Send(prompt, build: false);
        }

        /// <summary>
        /// Ask it to build something; the question is routed as a build request.
        /// </summary>
        public Task BuildAsync(string prompt)
        {
            return Send(prompt, build: true);
        }

        /// <summary>
        /// The name the snapshot service gives itself in its Service event; a snapshot time is kept
        /// only while it answered last.
        /// </summary>
        public const string SnapshotService = "ai-compare-count-market-snapshot-assistant";

        /// <summary>
        /// The service ids sent in the request to pick who answers.
        /// </summary>
        public const int SnapshotServiceId = 5;

        public const int GeneralServiceId = 3;

        public const int ChartAnalysisServiceId = 8;

        /// <summary>
        /// Both what is sent and what the welcome's Question holds.
        /// </summary>
        public const string WelcomeSnapshotPrompt = "Market snapshot";

        /// <summary>
        /// Load the Welcome Message at the top of an empty pane, from the snapshot
        /// service. Nothing happens while busy, once the transcript has anything in
        /// it, or for a configuration profile.
        /// </summary>
        public Task WelcomeSnapshotAsync()
        {
            // The welcome belongs only at the top of an empty pane, so any message already there,
            // even an error, keeps it from loading.
            if (_busy || _messages.Count > 0 || Profile.IsConfiguration)
                return Task.CompletedTask;
            return Start(WelcomeSnapshotPrompt,
                new AssistantRoute { Intent = AssistantIntent.None, AIService = SnapshotServiceId, Message = WelcomeSnapshotPrompt },
                autoLoad: true);
        }

        /// <summary>
        /// Ask the assistant to read the window's chart. <paramref name="question"/> is
        /// what the transcript shows, <paramref name="message"/> what is sent. With the
        /// chart-analysis service on and a symbol given, the chart-analysis service
        /// answers; otherwise the general service reads the message.
        /// </summary>
        public Task ReadChartAsync(string question, string message, string symbol = null,
            int? timeframeMinutes = null, string briefing = null)
        {
            string shown = (question ?? "").Trim();
            string sent = (message ?? "").Trim();
            // Either part empty and nothing is read; an over-long message is cut to the limit
            // rather than refused, unlike a typed question.
            if (shown.Length == 0 || sent.Length == 0) return Task.CompletedTask;
            if (sent.Length > MaxPromptLength)
                sent = sent.Substring(0, MaxPromptLength);

            if (_busy)
            {
                // One read parks at a time and goes once the exchange in flight has
                // settled; a welcome still streaming is stopped for it.
                if (_pending != null) return Task.CompletedTask;
                // The live exchange is always the last message, since Start appends the answer
                // last.
                var live = _messages.Count == 0 ? null : _messages[_messages.Count - 1];
                _pending = () => ReadChartAsync(shown, sent, symbol, timeframeMinutes, briefing);
                _pendingDone = new TaskCompletionSource<bool>();
                // Only a welcome is stopped; any other exchange runs to its end and the read waits
                // for it.
                if (live != null && live.IsAutoLoad && live.IsStreaming)
                    Stop();
                return _pendingDone.Task;
            }

            // The chart-analysis service is sent what was shown plus the symbol, not the longer
            // message.
            if (UseChartAnalysisService && !string.IsNullOrWhiteSpace(symbol))
            {
                var chart = new AssistantChartRead
                {
                    Symbol = symbol.Trim().ToUpperInvariant(),
                    TimeframeMinutes = timeframeMinutes,
                    Briefing = briefing
                };
                return Start(shown,
                    new AssistantRoute { Intent = AssistantIntent.None, AIService = ChartAnalysisServiceId, Message = shown },
                    autoLoad: false, chartRead: true, chart: chart);
            }
            return Start(shown,
                new AssistantRoute { Intent = AssistantIntent.None, AIService = GeneralServiceId, Message = sent },
                autoLoad: false, chartRead: true);
        }

        /// <summary>
        /// True when a chart read can be offered: with the chart-analysis service on,
        /// or in development mode when reading there is allowed.
        /// </summary>
        public static bool ChartReadOffered => UseChartAnalysisService || GuiEnvironment.DevelopmentMode && ReadInDevelopment;

        /// <summary>
        /// True while a snapshot refresh is in flight.
        /// </summary>
        private bool _refreshing;

        /// <summary>
        /// Ask the snapshot service again and write its answer over the welcome already
        /// on screen. Nothing is added to the transcript or to the conversation's history.
        /// </summary>
        public Task RefreshWelcomeSnapshotAsync()
        {
            // Only a welcome that finished can be refreshed; one that failed or was stopped stays
            // as it is.
            var welcome = _messages.FirstOrDefault(m => m.IsAutoLoad && m.Status == AssistantMessageStatus.Done);
            if (welcome == null || _refreshing)
                return Task.CompletedTask;

            _refreshing = true;
            // A clear in the meantime raises the generation, and the fresh answer is then dropped.
            int generation = _generation;
            var fresh = new AssistantMessage
            {
                Role = AssistantRole.Assistant,
                Status = AssistantMessageStatus.Streaming,
                IsAutoLoad = true
            };
            var request = new AssistantRequest
            {
                Message = WelcomeSnapshotPrompt,
                AIService = SnapshotServiceId,
                ChatSessionId = _chatSessionId,
                TimeZone = TimeZoneOrNull(),
                IsAutoLoad = true,
            };

            // A refresh left hanging would block every later refresh, so it is given up after two
            // minutes.
            var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            var finished = new TaskCompletionSource<bool>();
            // No history and no session id go out, so the server's view of the conversation is
            // left alone.
            Task.Run(() => _server.StreamAsync(request, e => _post(() => Collect(fresh, e)), cancel.Token))
                .ContinueWith(t => _post(() =>
                {
                    try
                    {
                        // Cleared first so that any ending, failed or dropped, lets the next
                        // refresh start.
                        _refreshing = false;
                        // The welcome is only overwritten by a complete, non-empty answer for a
                        // transcript that still holds it.
                        if (t.IsFaulted || t.IsCanceled || fresh.Status != AssistantMessageStatus.Done
                            || fresh.Text.Length == 0 || generation != _generation || !_messages.Contains(welcome))
                            return;
                        welcome.Text = fresh.Text;
                        if (fresh.MarketSnapshotJson.Length > 0)
                            welcome.MarketSnapshotJson = fresh.MarketSnapshotJson;
                        if (fresh.SnapshotAsOfUtc.Length > 0)
                        {
                            welcome.SnapshotAsOfUtc = fresh.SnapshotAsOfUtc;
                            // The kept time is what the next question sends, so it follows the
                            // refresh only while the snapshot service answered last.
                            if (_lastService == SnapshotService)
                                _snapshotAsOfUtc = fresh.SnapshotAsOfUtc;
                        }
                        if (!string.IsNullOrEmpty(fresh.RequestId))
                            welcome.RequestId = fresh.RequestId;
                        MessageChanged?.Invoke(welcome);
                    }
                    catch (Exception e)
                    {
                        ProblemWriter("The assistant could not refresh the market snapshot: " + e.Message, e);
                    }
                    finally
                    {
                        cancel.Dispose();
                        finished.TrySetResult(true);
                    }
                }), TaskScheduler.Default);
            return finished.Task;
        }

        /// <summary>
        /// Fold one refresh frame into the message that collects it — display data only,
        /// never the server's memory.
        /// </summary>
        private static void Collect(AssistantMessage fresh, AssistantEvent e)
        {
            // A frame after Done or Error is ignored, so a closed refresh stays as it closed.
            if (!fresh.IsStreaming) return;
            switch (e.Kind)
            {
                case AssistantEventKind.Service: fresh.Service = e.Service; break;
                case AssistantEventKind.RequestId: fresh.RequestId = e.RequestId; break;
                case AssistantEventKind.Token: fresh.Text += e.Text; break;
                case AssistantEventKind.MarketSnapshotData: fresh.MarketSnapshotJson = e.Text; break;
                case AssistantEventKind.MarketSnapshotAsOf: fresh.SnapshotAsOfUtc = e.Text; break;
                case AssistantEventKind.Done: fresh.Status = AssistantMessageStatus.Done; break;
                case AssistantEventKind.Error: fresh.Status = AssistantMessageStatus.Error; break;
            }
        }

        private Task Send(string prompt, bool build)
        {
            string question = (prompt ?? "").Trim();
            if (question.Length == 0) return Task.CompletedTask;

            if (_busy)
            {
                // While the window's own welcome is still streaming, a question stops
                // it and is sent once it has settled; one question parks at a time.
                // Any other question asked while busy is not sent.
                var live = _messages.Count == 0 ? null : _messages[_messages.Count - 1];

                // A second question while one is parked is dropped, as is any question during a
                // student's own answer.
                if (live != null && live.IsAutoLoad && live.IsStreaming && _pending == null)
                {
                    _pending = () => Send(question, build);
                    _pendingDone = new TaskCompletionSource<bool>();
                    Stop();
                    return _pendingDone.Task;
                }
                return Task.CompletedTask;
            }

            // Reported, not sent: a question longer than the service takes.
            if (question.Length > MaxPromptLength)
            {
                // Both messages are shown so the student sees the question and why it was refused.
                var refused = new AssistantMessage { Role = AssistantRole.User, Text = question };
                var theReply = new AssistantMessage { Role = AssistantRole.Assistant, Question = question };
                _messages.Add(refused);
                _messages.Add(theReply);
                MessageAdded?.Invoke(refused);
                MessageAdded?.Invoke(theReply);
                MarkError(theReply, "A question can be at most " + MaxPromptLength.ToString("N0")
                    + " characters; this one is " + question.Length.ToString("N0") + ".");
                return Task.CompletedTask;
            }

            var route = build ? AssistantIntentRouter.Build(question, AssistantIntent.None)
                              : RouteFor(question);
            return Start(question, route, autoLoad: false);
        }

        /// <summary>
        /// Run one exchange — the student's own, the window's Welcome Message at the
        /// top of the pane, or a chart read. The answer shows in the transcript and
        /// streams in place.
        /// </summary>
        private Task Start(string question, AssistantRoute route, bool autoLoad,
            bool chartRead = false, AssistantChartRead chart = null)
        {
            // Incremented before anything is added, so events from an earlier exchange are dropped
            // from here on.
            int generation = ++_generation;
            var cancel = new CancellationTokenSource();
            _cancel = cancel;

            // The window's setup rides with what the student asked, not with a welcome
            // or a chart read.
            var context = autoLoad || chartRead ? "" : ContextFor(question);
            // The setup is appended after the routed text, so the router never sees it.
            var sent = route.Message + context;

            // One message the answer streams into in place.
            var answer = new AssistantMessage
            {
                Role = AssistantRole.Assistant,
                Status = AssistantMessageStatus.Streaming,
                Question = question,
                SentText = sent,
                Intent = route.Intent,
                IsAutoLoad = autoLoad,
                IsChartRead = chartRead,
            };
            // The welcome has no question bubble; the answer stands alone at the top.
            if (!autoLoad)
            {
                var asked = new AssistantMessage { Role = AssistantRole.User, Text = question };
                _messages.Add(asked);
                MessageAdded?.Invoke(asked);
            }
            _messages.Add(answer);
            MessageAdded?.Invoke(answer);
            SetBusy(true);

            // The history sent is taken before this answer, which joins it only once finished.
            var request = new AssistantRequest
            {
                Message = sent,
                AIService = route.AIService ?? Profile.AIService,
                SessionId = _sessionId,
                ChatSessionId = _chatSessionId,
                History = _history.Snapshot(),
                // The snapshot time only goes when the route left the service to the server.
                SnapshotAsOfUtc = route.AIService.HasValue ? null : _snapshotAsOfUtc,
                TimeZone = TimeZoneOrNull(),
                IsAutoLoad = autoLoad || chartRead,
                Symbol = chart?.Symbol,
                TimeframeMinutes = chart?.TimeframeMinutes,
                ClientBriefing = chart?.Briefing,
            };

            var finished = new TaskCompletionSource<bool>();
            // Events hop to the posting thread one by one, keeping their order as long as the post
            // action does.
            Task.Run(() => _server.StreamAsync(request, e => _post(() => OnEvent(generation, answer, e)), cancel.Token))
                .ContinueWith(t => _post(() =>
                {
                    try { Conclude(generation, answer, cancel, t); }
                    catch (Exception e)
                    {
                        ProblemWriter("The assistant could not finish an answer: " + e.Message, e);
                    }
                    finally
                    {
                        cancel.Dispose();
                        finished.TrySetResult(true);
                    }
                }), TaskScheduler.Default);
            return finished.Task;
        }

        /// <summary>
        /// The route the intent router chooses for a question — or, when the window's
        /// profile names its own service or the router fails, the question as it stands.
        /// </summary>
        private AssistantRoute RouteFor(string question)
        {
            // A profile with its own service skips routing; a null service makes the request use
            // the profile's.
            if (Profile.AIService != null) return new AssistantRoute { Intent = AssistantIntent.None, AIService = null, Message = question };
            try { return AssistantIntentRouter.Route(question, _lastService, _lastSetup); }
            catch (System.Exception e)
            {
                ProblemWriter("The assistant could not read the question: " + e.Message, e);
                return new AssistantRoute { Intent = AssistantIntent.None, AIService = null, Message = question };
            }
        }

        /// <summary>The student's time zone, or null when it cannot be read.</summary>
        private static string TimeZoneOrNull()
        {
            try { return TimeZoneProvider?.Invoke(); }
            catch (Exception) { return null; }
        }

        /// <summary>Where the student's time zone comes from.</summary>
        public static Func<string> TimeZoneProvider = () => AssistantTimeZone.Iana(TimeZoneInfo.Local);

        public static bool UseChartAnalysisService = false;

        public static bool ReadInDevelopment = false;

        private void Conclude(int generation, AssistantMessage answer, CancellationTokenSource cancel, Task stream)
        {
            // A cleared or replaced exchange leaves busy and the parked request to whatever
            // replaced it.
            if (generation != _generation) return;
            try
            {
                if (stream.IsCanceled) { Stopped(answer); return; }
                if (stream.IsFaulted)
                {
                    var error = stream.Exception.Flatten().InnerExceptions.First();
                    // A cancel can surface as a fault wrapping the cancellation; either way it
                    // counts as stopped, not failed.
                    if (error is OperationCanceledException || cancel.IsCancellationRequested)
                        Stopped(answer);
                    else
                        Failed(answer, error);
                    return;
                }
                // A stream that ended without Done or Error leaves the answer streaming, so it is
                // marked cut off.
                if (answer.IsStreaming)
                    Failed(answer, new AssistantServerException(0, "",
                        "The answer was cut off before it was finished. Try asking again."));
            }
            finally
            {
                // A setup sent with an answer that never joined the history is sent again next time.
                if (answer.Status != AssistantMessageStatus.Done)
                    _lastContext = null;
                _cancel = null;
                SetBusy(false);
                // Runs after busy drops, so the parked request starts as a fresh exchange instead
                // of parking again.
                SendPending();
            }
        }

        /// <summary>
        /// The window's current setup to send with a question — only when the profile
        /// sends it, only when there is one, only when it has changed since it was last
        /// sent, and only when question and setup fit together within the length limit.
        /// </summary>
        private string ContextFor(string question)
        {
            if (!Profile.SendsCurrentSetup || _currentSetup == null) return "";
            string setup;
            try { setup = _currentSetup(); }
            catch (Exception e)
            {
                ProblemWriter("The assistant could not read the window's setup: " + e.Message, e);
                return "";
            }
            if (string.IsNullOrWhiteSpace(setup)) return "";
            setup = setup.Trim();
            // An unchanged setup is not resent; the server already has it from the history.
            if (setup == _lastContext) return "";
            var addition = "\n\nThe window's current setup, as a configuration string " +
                "(change this one if the request is a change to it):\n" + setup;
            // Too long together and the setup is left out whole; not recording it means it is
            // tried again next time.
            if (question.Length + addition.Length > MaxPromptLength) return "";
            _lastContext = setup;
            return addition;
        }

        private void OnEvent(int generation, AssistantMessage answer, AssistantEvent e)
        {
            // An exchange that was stopped or cleared no longer edits the transcript.
            if (generation != _generation || !answer.IsStreaming) return;
            // Any event can carry a session id, and the newest one is kept for the next request.
            if (!string.IsNullOrEmpty(e.SessionId))
                _sessionId = e.SessionId;

            switch (e.Kind)
            {
                case AssistantEventKind.Service: answer.Service = e.Service; break;
                case AssistantEventKind.RequestId: answer.RequestId = e.RequestId; break;
                case AssistantEventKind.Token: answer.Text += e.Text; break;
                case AssistantEventKind.Links: answer.Links.AddRange(e.Links); break;
                case AssistantEventKind.MarketSnapshotData: answer.MarketSnapshotJson = e.Text; break;
                // Unlike the refresh, a snapshot time here always becomes the one sent next.
                case AssistantEventKind.MarketSnapshotAsOf: answer.SnapshotAsOfUtc = e.Text; _snapshotAsOfUtc = e.Text; break;
                // Both paths raise the change themselves, so they return before the shared call.
                case AssistantEventKind.Done: Finish(answer); return;
                case AssistantEventKind.Error: MarkError(answer, e.Text); return;
                default: return;
            }
            MessageChanged?.Invoke(answer);
        }

        private void Finish(AssistantMessage answer)
        {
            if (!answer.IsStreaming) return;
            // An empty answer is a failure, not a blank bubble.
            if (answer.Text.Length == 0)
            {
                MarkError(answer, "The assistant did not send an answer. Try asking again.");
                return;
            }
            answer.Status = AssistantMessageStatus.Done;

            // Kept here and resent with the next question.
            _history.Add(answer.Service, answer.SentText, answer.Text);

            // A question that already held a setup gets no setup from its answer.
            if (!AssistantSetupFinder.QuestionHoldsASetup(answer.Question))
            {
                answer.Setups = AssistantSetupFinder.FindAll(answer.Text, answer.Links);
                answer.Setup = AssistantSetupFinder.Choose(answer.Setups, Profile.Kind);
            }

            // An answer that never named its service leaves the routing memory as it was.
            if (!string.IsNullOrEmpty(answer.Service))
            {
                _lastService = answer.Service;
                _lastSetup = answer.Setup;
                if (answer.Service != SnapshotService)
                    _snapshotAsOfUtc = null;
            }
            MessageChanged?.Invoke(answer);
            if (answer.Setup != null)
                SetupFound?.Invoke(answer, answer.Setup);
        }

        private void MarkError(AssistantMessage answer, string why)
        {
            answer.ErrorText = why;
            // An answer that had streamed part of its text keeps it, with the reason in ErrorText.
            if (answer.Text.Length == 0) answer.Text = why;
            answer.Status = AssistantMessageStatus.Error;
            MessageChanged?.Invoke(answer);
        }

        private void Stopped(AssistantMessage answer)
        {
            if (!answer.IsStreaming) return;
            // A stopped welcome stays blank rather than saying it was stopped.
            if (answer.Text.Length == 0 && !answer.IsAutoLoad)
                answer.Text = "Stopped.";
            answer.Status = AssistantMessageStatus.Stopped;
            MessageChanged?.Invoke(answer);
        }

        private void Failed(AssistantMessage answer, Exception error)
        {
            // Reported even when the answer has already settled.
            ProblemWriter("The assistant could not answer: " + error.Message, error);
            if (!answer.IsStreaming) return;
            MarkError(answer, AssistantErrors.Explain(error));
        }

        /// <summary>
        /// Tell the server whether an answer was useful, carrying what the student
        /// wrote. Does nothing for a turn that cannot be rated.
        /// </summary>
        public Task VoteAsync(AssistantMessage answer, string vote, string comment = null)
        {
            if (answer == null || string.IsNullOrEmpty(answer.RequestId) || !answer.CanBeRated)
                return Task.CompletedTask;

            var before = answer.FeedbackVote;
            // Shown at once, and put back to the earlier vote if sending fails.
            answer.FeedbackVote = vote;
            MessageChanged?.Invoke(answer);

            var finished = new TaskCompletionSource<bool>();
            Task.Run(() => _server.SendFeedbackAsync(answer.RequestId, vote, comment, CancellationToken.None))
                .ContinueWith(t => _post(() =>
                {
                    if (!t.IsFaulted && !t.IsCanceled) { finished.TrySetResult(true); return; }
                    answer.FeedbackVote = before;
                    MessageChanged?.Invoke(answer);
                    if (t.IsCanceled) finished.TrySetCanceled();
                    else finished.TrySetException(t.Exception.Flatten().InnerExceptions);
                }), TaskScheduler.Default);
            return finished.Task;
        }

        // A request parked while another exchange is still in flight, sent the moment
        // that one settles. One at a time.
        private Func<Task> _pending;

        private TaskCompletionSource<bool> _pendingDone;

        private void SendPending()
        {
            var send = _pending;
            var done = _pendingDone;
            _pending = null;
            _pendingDone = null;
            if (send == null) return;
            // The parked caller's task settles once the request it parked has settled.
            send().ContinueWith(t => done.TrySetResult(true), TaskScheduler.Default);
        }

        /// <summary>
        /// Stop waiting for the answer.
        /// </summary>
        public void Stop()
        {
            var cancel = _cancel;
            if (cancel == null) return;
            // Stop only cancels; the exchange marks itself stopped when it ends.
            try { cancel.Cancel(); }
            catch (ObjectDisposedException) { /* settled between the read and the call */ }
        }

        /// <summary>
        /// Start over. Stops whatever is streaming first — a clear that left a
        /// request running would put its answer back into the empty transcript —
        /// and drops any request still parked.
        /// </summary>
        public void Clear()
        {
            // Raised before Stop, so the ending of the stopped exchange finds a stale number and
            // changes nothing.
            _generation++;
            Stop();
            _cancel = null;
            _messages.Clear();
            _history.Clear();
            _sessionId = null;
            _snapshotAsOfUtc = null;
            _lastContext = null;
            _lastService = null;
            _lastSetup = null;
            _pending = null;
            // A parked caller's task resolves, not fails, when its request is dropped.
            _pendingDone?.TrySetResult(true);
            _pendingDone = null;
            // The server's memory is keyed by the session it was told, so a clear
            // that kept the old id would keep what the student meant to throw away.
            _chatSessionId = Guid.NewGuid().ToString();
            SetBusy(false);
            Cleared?.Invoke();
        }
    }
}
