/*
 * Owns one server connection and reports on it. The constructor starts a background thread that
 * runs about every 501 ms until Dispose is called. While Status is Full, that thread rebuilds the
 * connection whenever it is missing or Dead. Status None is turned into Limited on the next tick,
 * which also disconnects. Disconnect and preview callbacks from the connection are passed on to
 * this class's events, and any exceptions the subscribers throw are swallowed.
 */
namespace CyleNia.ZenbeLio
{
	using System;
    using System.Threading;
    using CyleNia.ServerConnection;

    internal class ConnectionLifeCycle : ConnectionBase, CyleNia.ServerConnection.TalkWithServer.IListener, IDisposable
    {
        public event ConnectionStatusUpdate ConnectionStatusUpdate;
        public event Preview Preview;
        /// <summary>
        /// Volatile because the timer thread and GetServerConnection read it while callers may
        /// replace it through the ConnectionFactory property.
        /// </summary>
        private volatile IConnectionFactory _connectionFactory;
        public event Callback OnTimer;
        public event ConnectionCallback OnConnection;
        private object _mutex = new object();
        private TalkWithServer _serverConnection;
        public volatile ConnectionStatus Status = ConnectionStatus.None;
        private volatile bool _endThread;

        public ConnectionLifeCycle(IConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
            // The thread starts as soon as the object exists, so it can raise OnTimer before the
            // caller has subscribed to it.
            Thread item = new Thread(new ThreadStart(this.DoTimerThread));
            item.IsBackground = true;
            item.Start();
        }

        public IConnectionFactory ConnectionFactory
        {
            get
            {
                return this._connectionFactory;
            }
            set
            {
                if (this._connectionFactory != value)
                {
                    this._connectionFactory = value;
                    // Disconnects the current connection so that a later connection is built from
                    // the new factory; the field itself is left in place.
                    this.SoftReset();
                }
            }
        }

        /// <summary>
        /// Returns null when createIfRequired is false and no connection has been made yet.
        /// </summary>
        public TalkWithServer GetServerConnection(bool createIfRequired = true)
        {
            bool flag = false;
            TalkWithServer serverConnection = null;
            lock (this._mutex)
            {
                // A Dead connection is replaced rather than reused. The check, creation and
                // Connect all run under the mutex, so two threads cannot both create a connection.
                if (((this._serverConnection == null) || (this._serverConnection.GetStatus() == TalkWithServer.Status.Dead)) && createIfRequired)
                {
                    flag = true;
                    this._serverConnection = new TalkWithServer(this._connectionFactory, this);
                    serverConnection = this._serverConnection;
                    this._serverConnection.Connect();
                }
                else
                {
                    serverConnection = this._serverConnection;
                }
            }
            // OnConnection is raised outside the lock, and only by the call that made the new
            // connection.
            if (flag)
            {
                ConnectionCallback onConnection = this.OnConnection;
                if (onConnection != null)
                {
                    onConnection(this, serverConnection);
                }
            }
            return serverConnection;
        }

        public void SoftReset()
        {
            // Not taken under _mutex; the connection is disconnected but not cleared, so it is
            // replaced only once it reports Dead.
            if (this._serverConnection != null)
            {
                this._serverConnection.Disconnect();
            }
        }

        public void SetStatus(string statusMessage, bool error = false)
        {
            ConnectionStatusCallbackArgs args;
            args.message = statusMessage;
            args.isServerDisconnect = error;
            // Copying the event first means a subscriber removed between the null check and the
            // call cannot cause a null invocation.
            ConnectionStatusUpdate connectionStatusUpdate = this.ConnectionStatusUpdate;
            if (connectionStatusUpdate != null)
            {
                try
                {
                    connectionStatusUpdate(this, args);
                }
                catch
                {
                }
            }
        }

        private void DoTimerThread()
        {
            while (!this._endThread)
            {
                // None lasts at most one tick: it becomes Limited and any existing connection is
                // dropped. Limited never reconnects by itself.
                if (this.Status == ConnectionStatus.None)
                {
                    this.Status = ConnectionStatus.Limited;
                    this.SoftReset();
                }
                else if ((this.Status == ConnectionStatus.Full) && ((this._serverConnection == null) || (this._serverConnection.GetStatus() == TalkWithServer.Status.Dead)))
                {
                    this.GetServerConnection(true);
                }
                Callback onTimer = this.OnTimer;
                if (onTimer != null)
                {
                    onTimer(this);
                }
                // 0x1f5 is 501 milliseconds between ticks.
                Thread.Sleep(0x1f5);
            }
            // Runs once the loop ends after Dispose, so the connection is closed on this thread.
            if (this._serverConnection != null)
            {
                this._serverConnection.Disconnect();
            }
        }

        void CyleNia.ServerConnection.TalkWithServer.IListener.OnDisconnected(string errorMessage)
        {
            this.SetStatus(errorMessage, true);
        }

        void CyleNia.ServerConnection.TalkWithServer.IListener.OnAutoRetry(string errorMessage)
        {
        }

        void CyleNia.ServerConnection.TalkWithServer.IListener.OnMessagePreview(TalkWithServer.PreviewArgs origArgs)
        {
            if (this.Preview != null)
            {
                try
                {
                    PreviewArgs args;
                    // A null body is reported as goodMessage false with a null messageBody, rather
                    // than being dropped.
                    if (origArgs.body != null)
                    {
                        args.goodMessage = true;
                        args.messageBody = origArgs.body;
                    }
                    else
                    {
                        args.goodMessage = false;
                        args.messageBody = null;
                    }
                    args.originalTimestamp = origArgs.originalTimestamp;
                    args.originalRequest = origArgs.originalRequest;
                    this.Preview(this, args);
                }
                catch
                {
                }
            }
        }

        ~ConnectionLifeCycle()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            // Only signals the loop; the thread stops at its next check, up to one sleep later.
            this._endThread = true;
        }

        public enum ConnectionStatus
        {
            Full,
            Limited,
            None
        }

        public delegate void Callback(ConnectionLifeCycle source);

        public delegate void ConnectionCallback(ConnectionLifeCycle source, TalkWithServer serverConnection);
    }
}
