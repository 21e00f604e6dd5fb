/*
 * Wraps one ClientWebSocket. Connect opens it and starts a background loop that joins frames into
 * whole UTF-8 text messages for the message handlers, and SendMessageAsync sends text one message
 * at a time. Both Disconnect and the end of the loop lead to Ended, which acts once: it cancels
 * the shared token, aborts the socket and calls the disconnect handlers. Handlers added after
 * Connect may miss messages that arrive early.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalneVia.Clients.MarketData
{
    /// <summary>
    /// One web-socket connection: it reads text messages to the message handler and reports
    /// its end, whether the service, the network or Disconnect ended it, to the disconnect
    /// handler once. A wrapper is used for one connection only.
    /// </summary>
    internal class ClientWebSocketWrapper
    {
        readonly Uri _uri;
        readonly ClientWebSocket _ws = new ClientWebSocket();
        /// <summary>
        /// Shared by connect, send and receive; Ended cancels it so any of them still pending
        /// stops.
        /// </summary>
        readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// ClientWebSocket allows one send in flight at a time, so concurrent SendMessageAsync
        /// callers wait here.
        /// </summary>
        readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        Action<string, ClientWebSocketWrapper> _onMessage;
        Action<ClientWebSocketWrapper> _onDisconnect;
        /// <summary>
        /// 0 while live and 1 once Ended has run; Connected reads it, so the wrapper reports closed
        /// as soon as Ended starts.
        /// </summary>
        int _ended;

        ClientWebSocketWrapper(string url)
        {
            _uri = new Uri(url);
        }

        public static ClientWebSocketWrapper Create(string url)
        {
            return new ClientWebSocketWrapper(url);
        }

        public bool Connected { get { return _ended == 0 && _ws.State == WebSocketState.Open; } }

        public ClientWebSocketWrapper OnMessage(Action<string, ClientWebSocketWrapper> onMessage)
        {
            _onMessage += onMessage;
            return this;
        }

        public ClientWebSocketWrapper OnDisconnect(Action<ClientWebSocketWrapper> onDisconnect)
        {
            _onDisconnect += onDisconnect;
            return this;
        }

        /// <summary>Opens the connection and starts reading; throws when it cannot be opened.</summary>
        public async Task Connect()
        {
            await _ws.ConnectAsync(_uri, _cts.Token);

            // Not awaited: Connect returns once the socket is open, and the loop reports its own
            // end through Ended.
            Task.Run(ReceiveLoop);
        }

        public async Task SendMessageAsync(string message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message);

            await _sendLock.WaitAsync();
            try
            {
                await _ws.SendAsync(new ArraySegment<byte>(bytes), System.Net.WebSockets.WebSocketMessageType.Text, true, _cts.Token);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public void Disconnect()
        {
            try
            {
                // The close waits at most two seconds and any failure is ignored, so Ended always
                // runs.
                _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000);
            }
            catch (Exception)
            {
            }
            Ended();
        }

        async Task ReceiveLoop()
        {
            byte[] buffer = new byte[16 * 1024];
            MemoryStream message = new MemoryStream();
            try
            {
                while (_ws.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);
                    if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                    {
                        break;
                    }
                    // A message larger than the 16 KB buffer arrives over several reads; a
                    // 40,000-byte message takes at least three reads before EndOfMessage.
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        string text = Encoding.UTF8.GetString(message.ToArray());
                        // Empties the stream so the next message starts from nothing.
                        message.SetLength(0);
                        _onMessage?.Invoke(text, this);
                    }
                }
            }
            catch (Exception)
            {
                // A broken connection ends the loop like a close does.
            }
            Ended();
        }

        void Ended()
        {
            // Disconnect and the receive loop can both reach this point, in either order; only the
            // call that swaps 0 to 1 goes on, so the disconnect handlers run once.
            if (Interlocked.Exchange(ref _ended, 1) != 0)
            {
                return;
            }
            _cts.Cancel();
            _ws.Abort();
            _onDisconnect?.Invoke(this);
        }
    }
}
