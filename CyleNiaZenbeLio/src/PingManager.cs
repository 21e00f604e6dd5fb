using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CyleNia.ServerConnection;
using CyleNia.MiscSupport;

namespace CyleNia.ZenbeLio
{
    public class PingManager
    {
        /// <summary>
        /// A stopwatch that we use to measure the round trip time of a ping message.
        /// </summary>
        private Stopwatch _stopwatch = new Stopwatch();

        public event PingUpdate PingUpdate;

        /// <summary>
        /// The last time we sent one of these ping messages.
        /// </summary>
        private DateTime _lastSendTime;
        /// <summary>
        /// The next time we want to send one of these ping messages.
        /// </summary>
        private DateTime _nextSendTime;

        private DateTime _cutOffTime;

        private void ResetCutOffTime()
        {
            // The connection is treated as dead if no ping reply arrives for 20 seconds; with one
            // ping every 5 seconds that allows several missed replies before a reset.
            _cutOffTime = DateTime.Now.AddSeconds(20);
        }

        /// <summary>
        /// Sends a request for a ping response immediately.
        /// </summary>
        private void SendNow( )
        {
            TalkWithServer serverConnection = _serverConnection;
            if (null ==  serverConnection )
                return ;
            // The next ping is scheduled from the time of sending, not from the reply, so pings
            // keep going every 5 seconds while replies are missing.
            _lastSendTime = DateTime.Now;
            _nextSendTime = _lastSendTime.AddSeconds( 5 );
            // Reset before Start so each measurement covers only the newest ping, not time left
            // over from an earlier one.
            _stopwatch.Reset();
            _stopwatch.Start();
            Dictionary<string, byte[]> toSend = TalkWithServer.CreateMessage("command", "ping", "response", "1");
            serverConnection.SendMessage(toSend, PingResponse, false, null);
        }

        /// <summary>
        /// Process the response from a Ping message.  This time we care about the message going from us to the server and back.  This lets us compensate 
        /// for various network delays.
        /// </summary>
        /// <param name="body">What the server returned or null if there was a bad connection.</param>
        /// <param name="unused">Just a place holder.</param>
        private void PingResponse(byte[] body, object unused)
        {
            // A null body is a failed send; the cutoff is not reset, so enough failures lead to a
            // soft reset from OnTimer.
            if (null != body)
            {
                _stopwatch.Stop();
                long roundTrip = _stopwatch.Elapsed.Ticks;
                // Latency is half the round trip, assuming equal delay each way; for example a 120
                // ms round trip is reported as 60 ms.
                TimeSpan latency = TimeSpan.FromTicks(roundTrip / 2);
                //we got our reply, that's a sign that the server is alive, so reset the timer.
                ResetCutOffTime();
                _connectionLifeCycle.SetStatus(String.Concat("Working:  ", ServerFormats.Now.ToString()), false);
                PingUpdate temp = PingUpdate;
                if (null != temp)
                {
                    // A throwing listener is ignored so it cannot break processing of the server
                    // reply.
                    try
                    {
                        temp(latency);
                    }
                    catch
                    {

                    }
                }
            }
        }

        internal PingManager(ConnectionLifeCycle connectionLifeCycle)
        {
            _connectionLifeCycle = connectionLifeCycle;
            _connectionLifeCycle.OnConnection += OnConnect;
            _connectionLifeCycle.OnTimer += OnTimer;
            ResetCutOffTime();
        }

        private TalkWithServer _serverConnection = null;

        private ConnectionLifeCycle _connectionLifeCycle;

        /// <summary>
        /// Respond to a change in connection state.  This just means we need talk to a different server connection.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="serverConnection"></param>
        private void OnConnect(ConnectionLifeCycle sender, TalkWithServer serverConnection)
        {
            // Connection events in any state other than Full are ignored, so pinging starts
            // only on a working connection.
            if (ConnectionLifeCycle.ConnectionStatus.Full != sender.Status)
                return;
            _serverConnection = serverConnection;
            // A new connection gets a full 20 seconds before it can be judged dead.
            ResetCutOffTime();
            SendNow();
        }

        /// <summary>
        /// This is used to keep track of how long it has been since the last transmission.  If it has been too long without any response, we
        /// will assume something went wrong and do a soft reset.
        /// </summary>
        private void OnTimer(ConnectionLifeCycle sender)
        {
            if (ConnectionLifeCycle.ConnectionStatus.Full != sender.Status)
                return;
            DateTime now = DateTime.Now;
            if (now >= _cutOffTime)
            {
                _connectionLifeCycle.SoftReset();
                // Starting a new 20 second window after a reset stops a reset on every timer tick
                // while the connection comes back.
                ResetCutOffTime();
                return;
            }
            if (now >= _nextSendTime)
            {
                SendNow();
            }
        }
    }
}
