using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using CyleNia.XML;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// One dictation connection to the relay. Owns the websocket, nothing else: no microphone, no text
    /// box. The service decides when a phrase ends and Final arrives - there is no silence timer here.
    /// A Final received in answer to Stop is the last one and completes FinishAsync. Cancelation aborts;
    /// dispose is safe from any thread.
    /// </summary>
    public sealed class SpeechSession : ISpeechSession, IDisposable
    {
        readonly string _url;
        readonly Func<bool, string> _token;
        readonly SpeechEncoding _encoding;
        /// <summary>
        /// Replaced whenever a connect attempt is retried, because a socket whose handshake failed
        /// cannot be connected again.
        /// </summary>
        ClientWebSocket _socket = new ClientWebSocket();
        readonly object _sendLock = new object();
        readonly TaskCompletionSource<bool> _final = new TaskCompletionSource<bool>();
        Task _sendTail = Task.CompletedTask;
        Task _receiveLoop = Task.CompletedTask;
        volatile bool _finishing, _over;
        int _closedRaised;
        string _transcript = "";

        public SpeechSession(string url, Func<bool, string> token, SpeechEncoding encoding)
        {
            _url = url;
            _token = token;
            _encoding = encoding;
        }

        public event Action Ready;
        public event Action<string, bool> Transcript;
        public event Action<string> Failed;
        public event Action Closed;

        public async Task ConnectAsync(System.Threading.CancellationToken cancel)
        {
            // The token may have expired: renew once and retry.
            for (int attempt = 0; ; attempt++)
            {
                // The first attempt passes false and the retry passes true, so the token source is
                // asked to renew only after a rejection. A null or empty token sends no
                // Authorization header at all.
                string token = _token(attempt > 0);
                if (!string.IsNullOrEmpty(token))
                    _socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
                try
                {
                    await _socket.ConnectAsync(new Uri(_url), cancel).ConfigureAwait(false);
                    break;
                }
                catch (WebSocketException ex)
                {
                    // Only the first unauthorized failure is retried. A second one surfaces as
                    // status 401, and any other failure surfaces as status 0 with the connection
                    // message.
                    bool unauthorized = IsUnauthorized(ex);
                    if (unauthorized && attempt == 0)
                    {
                        // The attempt is spent: a socket that has failed its handshake cannot be reused.
                        try { _socket.Dispose(); } catch (Exception) { }
                        _socket = new ClientWebSocket();
                        continue;
                    }
                    throw unauthorized
                        ? new AssistantServerException(401, "", null)
                        : new AssistantServerException(0, "",
                            "The speech service could not be reached. Check your connection, then try again.");
                }
            }
            // The receive loop starts only after a successful connect, so Ready and Transcript can
            // never fire for a socket that never opened.
            _receiveLoop = Task.Run(ReceiveLoop);
        }

        /// <summary>
        /// Walks the whole InnerException chain, because the handshake status is usually wrapped
        /// inside the WebSocketException. It matches either an HttpWebResponse with status 401 or
        /// the message text "(401)", "'401'" or "Unauthorized" in any case.
        /// </summary>
        public static bool IsUnauthorized(Exception error)
        {
            for (var e = error; e != null; e = e.InnerException)
            {
                var web = e as System.Net.WebException;
                var response = web == null ? null : web.Response as System.Net.HttpWebResponse;
                if (response != null && response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    return true;
                if (e.Message.IndexOf("(401)", StringComparison.Ordinal) >= 0
                    || e.Message.IndexOf("'401'", StringComparison.Ordinal) >= 0
                    || e.Message.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        public void Send(byte[] audio)
        {
            // Once a stop has been queued or the session is over, audio is dropped silently. Null
            // and empty chunks are also dropped.
            if (_finishing || _over || audio == null || audio.Length == 0) return;
            QueueSend(audio, WebSocketMessageType.Binary);
        }

        void QueueSend(byte[] data, WebSocketMessageType type)
        {
            // Sends are serialized: the socket API forbids two pending sends, and FinishAsync waits
            // for this queue to drain before closing.
            lock (_sendLock)
            {
                // Each send is chained after the previous one and runs even if that one faulted,
                // so one failed send does not block later sends. When the socket is no longer
                // open, or the session is over, the send is skipped.
                _sendTail = _sendTail.ContinueWith(previous =>
                    !_over && _socket.State == WebSocketState.Open
                        ? _socket.SendAsync(new ArraySegment<byte>(data), type, true, CancellationToken.None)
                        : Task.CompletedTask,
                    TaskScheduler.Default).Unwrap()
                    .ContinueWith(sent =>
                    {
                        // A failed send is read here so it does not surface as an unobserved task
                        // exception. It raises Closed, which fires at most once.
                        if (!sent.IsFaulted) return;
                        _ = sent.Exception; // observed
                        RaiseClosed();
                    }, TaskScheduler.Default);
            }
        }

        async Task ReceiveLoop()
        {
            // A message longer than 8192 bytes spans several receives. Decoding only the assembled
            // whole keeps a UTF-8 character split across two fragments intact.
            var buffer = new byte[8192];
            try
            {
                // CloseSent still counts as readable, so the last Final can still arrive after
                // FinishAsync has closed its side.
                while (!_over && (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseSent))
                {
                    using (var message = new System.IO.MemoryStream())
                    {
                        WebSocketReceiveResult received;
                        do
                        {
                            received = await _socket.ReceiveAsync(
                                new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                            // On a close from the server, the close is answered and the loop ends;
                            // the finally block then reports Closed.
                            if (received.MessageType == WebSocketMessageType.Close)
                            {
                                try { await _socket.CloseOutputAsync(
                                    WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None)
                                    .ConfigureAwait(false); } catch (Exception) { }
                                return;
                            }
                            message.Write(buffer, 0, received.Count);
                        } while (!received.EndOfMessage);
                        Handle(SpeechProtocol.Read(System.Text.Encoding.UTF8.GetString(message.ToArray())));
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                _final.TrySetResult(true); // never leave FinishAsync waiting on a socket that is gone
                // Closed is raised only for an unexpected end, not after a stop or an abort.
                if (!_over && !_finishing) RaiseClosed();
            }
        }

        void Handle(SpeechMessage message)
        {
            switch (message.Kind)
            {
                case SpeechMessageKind.Ready:
                    // WAV mode announces its sample layout once, before any audio.
                    if (_encoding == SpeechEncoding.Wav)
                        QueueSend(SpeechProtocol.WavHeader(), WebSocketMessageType.Binary);
                    var ready = Ready;
                    if (ready != null) ready();
                    return;
                case SpeechMessageKind.Partial:
                case SpeechMessageKind.Final:
                    // Each message carries the session's whole text so far, so it replaces the
                    // stored text rather than appending to it.
                    _transcript = message.Transcript;
                    var transcript = Transcript;
                    if (transcript != null) transcript(_transcript,
                        message.Kind == SpeechMessageKind.Final);
                    // A Final completes FinishAsync only after a stop has been sent; Finals during
                    // dictation only update the text.
                    if (message.Kind == SpeechMessageKind.Final && _finishing) _final.TrySetResult(true);
                    return;
                case SpeechMessageKind.Error:
                    var failed = Failed;
                    if (failed != null) failed(string.IsNullOrWhiteSpace(message.Error)
                        ? "The speech service could not transcribe that." : message.Error);
                    return;
            }
        }

        void RaiseClosed()
        {
            // The exchange makes Closed fire at most once, even when a failed send and the end of
            // the receive loop race.
            if (Interlocked.Exchange(ref _closedRaised, 1) == 0 && Closed != null) Closed();
        }

        public async Task<string> FinishAsync(TimeSpan waitForFinal)
        {
            // A repeated call after the session is over returns the last text without sending
            // another stop.
            if (_over) return _transcript;
            // Set before the stop is queued, so Send drops audio from here on and the end of the
            // receive loop does not raise Closed.
            _finishing = true;
            QueueSend(System.Text.Encoding.UTF8.GetBytes(SpeechProtocol.StopMessage), WebSocketMessageType.Text);
            // The wait for the Final starts only after the stop has actually been sent.
            try { await _sendTail.ConfigureAwait(false); } catch (Exception) { }
            // Bounded wait: it returns after waitForFinal even if no Final arrives, for example 3
            // s on a stop or 300 ms on a rollover.
            await Task.WhenAny(_final.Task, Task.Delay(waitForFinal)).ConfigureAwait(false);
            _over = true;
            if (_socket.State == WebSocketState.Open)
                try { await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure,
                    "dictation stopped", CancellationToken.None).ConfigureAwait(false); }
                catch (Exception) { }
            // The receive loop gets up to 1 s to finish the close handshake; the transcript is
            // returned either way.
            await Task.WhenAny(_receiveLoop, Task.Delay(TimeSpan.FromMilliseconds(1000))).ConfigureAwait(false);
            return _transcript;
        }

        public void Abort()
        {
            // Set before the abort, so the receive loop ends without raising Closed.
            _over = true;
            try { _socket.Abort(); } catch (Exception) { }
        }

        public void Dispose()
        {
            Abort();
            try { _socket.Dispose(); } catch (Exception) { }
        }
    }

    /// <summary>Durations of the dictation state machine's timers.</summary>
    public sealed class DictationTimeouts
    {
        /// <summary>The mic was open and not one word arrived. In continuous mode the session rolls over;
        /// in the pause modes dictation stops with a notice.</summary>
        public TimeSpan NoSpeech = TimeSpan.FromSeconds(12);
        /// <summary>After the last Final while dictation goes on, continuous mode rolls the session over.</summary>
        public TimeSpan AfterFinal = TimeSpan.FromSeconds(6);
        /// <summary>How long a stop waits for the session's last Final before closing its socket.</summary>
        public TimeSpan FinalWait = TimeSpan.FromSeconds(3);
        /// <summary>How long a rollover waits for the old session's last Final before closing its socket.</summary>
        public TimeSpan RolloverGrace = TimeSpan.FromMilliseconds(300);
        /// <summary>Audio kept for replaying into a new session.</summary>
        public TimeSpan Replay = TimeSpan.FromSeconds(4);
        /// <summary>Connecting to the relay should take well under this; past it the attempt fails.</summary>
        public TimeSpan Connect = TimeSpan.FromSeconds(15);
    }

    /// <summary>
    /// The single copy of the dictation state machine. A pure orchestration core: the microphone and
    /// the session socket are injected, nothing here touches the UI or a window, and every public action
    /// is safe from any thread - notifications go out through the supplied post action.
    /// <para>Modes (<see cref="DictationMode"/>): Continuous keeps dictating and rolls the session over
    /// after a finalized phrase or a stretch of no speech, so there is no length limit; Stop at pause ends
    /// on the first pause; Send at pause additionally hands over the text. In the pause modes no-speech
    /// ends the session with a notice.</para>
    /// <para>Text always appears as prefix (what was already in the box) plus the current session.</para>
    /// </summary>
    public sealed class DictationController : IDisposable
    {
        public DictationMode Mode { get; set; }

        /// <summary>Settings text to mode; anything unrecognized is the default.</summary>
        public static DictationMode ParseMode(string setting)
        {
            switch ((setting ?? "").Trim().ToLowerInvariant())
            {
                case "stop": return DictationMode.StopAtPause;
                case "send": return DictationMode.SendAtPause;
                default: return DictationMode.Continuous;
            }
        }

        public DictationState State { get { lock (_lock) return _state; } }
        public bool IsActive { get { lock (_lock) return _state != DictationState.Idle; } }
        /// <summary>prefix + current session: what the text box should show right now.</summary>
        public string Text { get { lock (_lock) return SpeechProtocol.Compose(_prefix, _sessionText); } }

        /// <summary>Every state change.</summary>
        public event Action StateChanged;
        /// <summary>The composed text; Final marks the end of a phrase or of dictation.</summary>
        public event Action<string, bool> TextChanged;
        public event Action<double> LevelChanged;
        /// <summary>A quiet explanation: "No speech was heard."</summary>
        public event Action<string> Notice;
        /// <summary>A short, human sentence; the dictation has been cleaned up when this fires.</summary>
        public event Action<string> Failed;
        /// <summary>Send mode only: the pause arrived with text.</summary>
        public event Action<string> PauseReached;

        readonly IAudioSource _audio;
        readonly Func<ISpeechSession> _sessions;
        readonly Action<Action> _post;
        readonly DictationTimeouts _timeouts;
        readonly object _lock = new object();
        /// <summary>Replay ring for new sessions: audio captured since the last Final, oldest first.</summary>
        readonly System.Collections.Generic.Queue<byte[]> _tail = new System.Collections.Generic.Queue<byte[]>();
        int _tailBytes;
        /// <summary>
        /// 16,000 samples × 2 bytes × 1 channel = 32,000 bytes per second. With the default 4 s
        /// Replay, the ring keeps 128,000 bytes.
        /// </summary>
        const int BytesPerSecond = 32000; // 16 kHz, 16-bit, mono

        DictationState _state = DictationState.Idle;
        ISpeechSession _session;
        bool _ready;
        int _generation;                  // bumps per dictation; stale paths drop out
        System.Threading.Timer _noSpeechTimer, _afterFinalTimer;
        bool _disposed;
        string _prefix = "";
        string _sessionText = "";
        DateTime _lastLevelPost = DateTime.MinValue;

        public DictationController(IAudioSource audio, Func<ISpeechSession> sessions, Action<Action> post,
            DictationMode mode = DictationMode.Continuous, DictationTimeouts timeouts = null)
        {
            _audio = audio;
            _sessions = sessions;
            // Without a post action, notifications run inline on the calling thread.
            _post = post ?? (a => a());
            Mode = mode;
            _timeouts = timeouts ?? new DictationTimeouts();
            // Subscribed for the controller's whole life; unsubscribed in Dispose.
            _audio.Data += OnAudio;
        }

        /// <summary>Idle to connecting; a no-op from any other state. <paramref name="existingText"/> is
        /// whatever is in the box right now and stays there untouched, the transcript is appended.</summary>
        public void Start(string existingText)
        {
            int generation;
            lock (_lock)
            {
                // Start works only from Idle, so a second Start during dictation is ignored.
                if (_disposed || _state != DictationState.Idle) return;
                _prefix = existingText ?? "";
                _sessionText = "";
                _tail.Clear();
                _tailBytes = 0;
                // A new generation makes timers and callbacks left over from an earlier dictation
                // drop out.
                generation = ++_generation;
                _state = DictationState.Connecting;
            }
            Post(() => { if (StateChanged != null) StateChanged(); });
            try { _audio.Start(); }
            catch (Exception ex)
            {
                // The generation check keeps this from resetting a dictation that started in the
                // meantime.
                lock (_lock) { if (_generation == generation) _state = DictationState.Idle; }
                Post(() => { if (StateChanged != null) StateChanged(); });
                Post(() => { if (Failed != null) Failed(MicrophoneProblem(ex)); });
                return;
            }
            OpenSession(generation);
        }

        static string MicrophoneProblem(Exception ex)
        {
            return ex is InvalidOperationException && ex.Message.IndexOf("microphone", StringComparison.OrdinalIgnoreCase) >= 0
                ? "No microphone was found."
                : "The microphone could not be started: " + ex.Message;
        }

        void OpenSession(int generation)
        {
            ISpeechSession session;
            lock (_lock)
            {
                // No session is opened once the controller is stopping, idle or disposed, or once
                // a newer dictation has begun. This covers a rollover racing a stop.
                if (_disposed || _generation != generation || _state == DictationState.Idle
                    || _state == DictationState.Finishing) return;
                session = _sessions();
                _session = session;
                _ready = false;
            }
            // Each handler captures its own session. Events from a session that has since been
            // replaced are dropped by the ReferenceEquals checks.
            session.Ready += () => OnReady(session);
            session.Transcript += (text, final) => OnTranscript(session, text, final);
            session.Failed += message => OnSessionFailed(session, message);
            session.Closed += () => OnSessionClosed(session);
            Task.Run(async () =>
            {
                try
                {
                    var connect = session.ConnectAsync(CancellationToken.None);
                    // The connect is not cancelled on timeout. The timeout is reported as a
                    // failure, and FailAndStop aborts the session if it is still current.
                    var winner = await Task.WhenAny(connect, Task.Delay(_timeouts.Connect)).ConfigureAwait(false);
                    if (winner != connect) throw new AssistantServerException(0, "",
                        "The speech service did not answer. Try again.");
                    // Awaited again so that a connect failure rethrows its own exception.
                    await connect.ConfigureAwait(false);
                }
                catch (Exception ex) { OnSessionFailed(session, AssistantErrors.Explain(ex)); }
            });
        }

        void OnAudio(byte[] chunk)
        {
            var level = SpeechProtocol.Level(chunk, chunk.Length);
            ISpeechSession sendTo = null;
            lock (_lock)
            {
                if (_state == DictationState.Idle || _disposed) return;
                _tail.Enqueue(chunk);
                _tailBytes += chunk.Length;
                var keep = (int)(_timeouts.Replay.TotalSeconds * BytesPerSecond);
                while (_tailBytes > keep && _tail.Count > 1) _tailBytes -= _tail.Dequeue().Length;
                // Audio waits in the replay ring while the socket is still handshaking; OnReady
                // flushes the ring before switching to live capture.
                if (_ready) sendTo = _session;
            }
            if (sendTo != null) sendTo.Send(chunk);
            var now = DateTime.UtcNow;
            // The level is posted at most once every 80 ms, about 12 times a second.
            if ((now - _lastLevelPost).TotalMilliseconds >= 80)
            {
                _lastLevelPost = now;
                Post(() => { if (LevelChanged != null) LevelChanged(level); });
            }
        }

        void OnReady(ISpeechSession session)
        {
            bool listening;
            lock (_lock)
            {
                if (!ReferenceEquals(session, _session) || _state == DictationState.Idle) return;
                // Replay what was spoken while the socket was still coming up.
                foreach (var chunk in _tail.ToArray()) session.Send(chunk);
                _ready = true;
                // Only the first session moves Connecting to Listening. After a rollover the state
                // is already Listening, so no StateChanged is raised.
                listening = _state == DictationState.Connecting;
                if (listening) _state = DictationState.Listening;
                DisposeTimer(ref _noSpeechTimer);
                DisposeTimer(ref _afterFinalTimer);
                // The no-speech window restarts for every new session.
                StartNoSpeechTimer();
            }
            if (listening) Post(() => { if (StateChanged != null) StateChanged(); });
        }

        void OnTranscript(ISpeechSession session, string text, bool final)
        {
            string display;
            lock (_lock)
            {
                if (!ReferenceEquals(session, _session) || _state == DictationState.Idle) return;
                _sessionText = text ?? "";
                display = SpeechProtocol.Compose(_prefix, _sessionText);
                DisposeTimer(ref _noSpeechTimer);
                DisposeTimer(ref _afterFinalTimer);
                if (final)
                {
                    // Audio before a Final never needs replaying, so the ring is cleared.
                    _tail.Clear(); // a finalized phrase never needs replaying
                    _tailBytes = 0;
                    // The after-final timer runs only while Listening, not while Finishing.
                    if (_state == DictationState.Listening) StartAfterFinalTimer();
                }
            }
            Post(() => { if (TextChanged != null) TextChanged(display, final); });
        }

        void OnSessionFailed(ISpeechSession session, string message)
        {
            lock (_lock) { if (!ReferenceEquals(session, _session) || _state == DictationState.Idle) return; }
            FailAndStop(message);
        }

        void OnSessionClosed(ISpeechSession session)
        {
            bool connecting;
            lock (_lock)
            {
                // A close is treated as a pause while Listening and as a failure while Connecting.
                // During Finishing it is ignored.
                if (!ReferenceEquals(session, _session)) return;
                connecting = _state == DictationState.Connecting;
                if (!connecting && _state != DictationState.Listening) return;
            }
            if (connecting) { FailAndStop("The speech service closed the connection. Try again."); return; }
            OnPause();
        }

        void StartNoSpeechTimer()
        {
            // The captured generation makes a timer from an earlier dictation do nothing.
            var generation = _generation;
            DisposeTimer(ref _noSpeechTimer);
            _noSpeechTimer = new System.Threading.Timer(
                _ => TimerFired(generation, true), null, _timeouts.NoSpeech, System.Threading.Timeout.InfiniteTimeSpan);
        }

        void StartAfterFinalTimer()
        {
            var generation = _generation;
            DisposeTimer(ref _afterFinalTimer);
            _afterFinalTimer = new System.Threading.Timer(
                _ => TimerFired(generation, false), null, _timeouts.AfterFinal, System.Threading.Timeout.InfiniteTimeSpan);
        }

        static void DisposeTimer(ref System.Threading.Timer timer)
        {
            var old = timer;
            timer = null;
            // Disposing a timer does not stop a callback that is already running; TimerFired
            // rechecks the state under the lock.
            if (old != null) old.Dispose();
        }

        void TimerFired(int generation, bool noSpeech)
        {
            lock (_lock)
            {
                if (_disposed || _generation != generation || _state != DictationState.Listening) return;
            }
            // Only the pause modes tell the user about silence; continuous mode rolls over
            // quietly.
            if (noSpeech && Mode != DictationMode.Continuous)
                Post(() => { if (Notice != null) Notice("No speech was heard."); });
            OnPause();
        }

        /// <summary>A natural pause, end of phrase, or no-speech: per mode there is either rollover
        /// (continuous) or a clean stop.</summary>
        void OnPause()
        {
            if (Mode == DictationMode.Continuous) { Rollover(); return; }
            // Stopping awaits the network, so it runs on the thread pool rather than on the timer
            // or socket thread that called this.
            Task.Run(() => StopInternal(byPause: true));
        }

        void Rollover()
        {
            ISpeechSession old;
            int generation;
            lock (_lock)
            {
                if (_disposed || _state != DictationState.Listening) return;
                // The session text is folded into the prefix, so the new session starts blank
                // while the shown text stays the same.
                _prefix = SpeechProtocol.Compose(_prefix, _sessionText);
                _sessionText = "";
                old = _session;
                _session = null;
                _ready = false;
                DisposeTimer(ref _noSpeechTimer);
                DisposeTimer(ref _afterFinalTimer);
                // The generation is kept, because a rollover continues the same dictation.
                generation = _generation;
            }
            if (old != null)
                Task.Run(async () =>
                {
                    // The old session finishes in the background with a short grace period while
                    // the new one opens at once. Its late events are ignored because it is no
                    // longer the current session.
                    try { await old.FinishAsync(_timeouts.RolloverGrace).ConfigureAwait(false); }
                    catch (Exception) { }
                    old.Dispose();
                });
            OpenSession(generation);
        }

        /// <summary>Sends a stop, lets the final text trickle in within a bounded wait, releases the
        /// microphone, closes the relay session.</summary>
        public Task StopAsync()
        {
            return Task.Run(() => StopInternal(false));
        }

        async Task StopInternal(bool byPause)
        {
            lock (_lock)
            {
                // A stop works only from Connecting or Listening, so a second stop, or a stop
                // after a failure, does nothing.
                if (_disposed || (_state != DictationState.Connecting && _state != DictationState.Listening)) return;
                _state = DictationState.Finishing;
                DisposeTimer(ref _noSpeechTimer);
                DisposeTimer(ref _afterFinalTimer);
            }
            Post(() => { if (StateChanged != null) StateChanged(); });
            // The microphone stops before the session finishes, so no audio follows the stop.
            try { _audio.Stop(); } catch (Exception) { }
            ISpeechSession session;
            bool ready;
            lock (_lock) { session = _session; ready = _ready; _session = null; _ready = false; }
            if (session != null)
            {
                try
                {
                    // A session that never became ready has no transcript to wait for, so it is
                    // aborted instead.
                    if (ready)
                    {
                        var last = await session.FinishAsync(_timeouts.FinalWait).ConfigureAwait(false);
                        // An empty final text keeps what was already shown.
                        if (!string.IsNullOrEmpty(last))
                            lock (_lock) { _sessionText = last; }
                    }
                    else session.Abort();
                }
                catch (Exception) { }
                session.Dispose();
            }
            string text;
            lock (_lock)
            {
                text = SpeechProtocol.Compose(_prefix, _sessionText);
                _state = DictationState.Idle;
                _tail.Clear();
                _tailBytes = 0;
            }
            Post(() => { if (TextChanged != null) TextChanged(text, true); });
            Post(() => { if (StateChanged != null) StateChanged(); });
            // PauseReached fires only for a pause stop in Send at pause mode, and only when the
            // text is not blank.
            if (byPause && Mode == DictationMode.SendAtPause && text.Trim().Length > 0)
                Post(() => { if (PauseReached != null) PauseReached(text); });
        }

        void FailAndStop(string message)
        {
            string text;
            ISpeechSession session;
            lock (_lock)
            {
                if (_disposed || _state == DictationState.Idle) return;
                // Idle is set first, so every callback racing the failure drops out.
                _state = DictationState.Idle;
                DisposeTimer(ref _noSpeechTimer);
                DisposeTimer(ref _afterFinalTimer);
                session = _session;
                _session = null;
                _ready = false;
            }
            try { _audio.Stop(); } catch (Exception) { }
            if (session != null) { session.Abort(); session.Dispose(); }
            lock (_lock)
            {
                text = SpeechProtocol.Compose(_prefix, _sessionText);
                _tail.Clear();
                _tailBytes = 0;
            }
            Post(() => { if (TextChanged != null) TextChanged(text, true); });
            Post(() => { if (StateChanged != null) StateChanged(); });
            Post(() => { if (Failed != null) Failed(message); });
        }

        void Post(Action action)
        {
            // A notification that cannot cross (the UI thread gone) never takes the controller down.
            try { _post(action); } catch (Exception) { }
        }

        public void Dispose()
        {
            ISpeechSession session;
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                _state = DictationState.Idle;
                DisposeTimer(ref _noSpeechTimer);
                DisposeTimer(ref _afterFinalTimer);
                session = _session;
                _session = null;
            }
            // Unsubscribed before stopping, so no chunk arrives after disposal.
            try { _audio.Data -= OnAudio; _audio.Stop(); } catch (Exception) { }
            if (session != null) { session.Abort(); session.Dispose(); }
        }
    }

    /// <summary>
    /// The single entry point for dictation: host, token cache, encoding and microphone wired
    /// from settings.
    /// </summary>
    public static class AssistantDictation
    {
        static readonly AssistantTokens SharedTokens = new AssistantTokens(null);

        /// <summary>True when a microphone is available; consumers hide their dictation affordance otherwise.</summary>
        public static bool IsAvailable()
        {
            return NAudioMicrophone.IsAvailable();
        }

        /// <summary>The pause mode from settings; continuous when unset.</summary>
        public static DictationMode ModeFromSettings()
        {
            string text = "";
            try
            {
                text = XmlHelper.Text(XmlHelper.Node(
                    XmlHelper.Node(GuiEnvironment.GlobalSettings, "AI_ASSISTANT"), "DICTATION"), "continuous");
            }
            catch (Exception) { }
            return DictationController.ParseMode(text);
        }

        /// <summary>The wire encoding from settings; WAV when unset.</summary>
        public static SpeechEncoding EncodingFromSettings()
        {
            string text = "";
            try
            {
                text = XmlHelper.Text(XmlHelper.Node(
                    XmlHelper.Node(GuiEnvironment.GlobalSettings, "AI_ASSISTANT"), "SPEECH_FORMAT"), "wav");
            }
            catch (Exception) { }
            return SpeechProtocol.ParseEncoding(text);
        }

        public static DictationController Create(Action<Action> post)
        {
            var host = HttpAssistantServer.SettingsHost();
            var encoding = EncodingFromSettings();
            var url = SpeechProtocol.WebSocketUrl(host, encoding);
            return new DictationController(new NAudioMicrophone(),
                () => new SpeechSession(url, renew => SharedTokens.Get(host, renew), encoding), post,
                ModeFromSettings());
        }
    }
}
