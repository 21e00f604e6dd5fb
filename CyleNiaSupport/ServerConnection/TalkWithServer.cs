using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace CyleNia.ServerConnection
{
    /// <summary>
    /// One link to the data server. A request is a Dictionary of lower-case keys to byte values
    /// (see CreateMessage); each request gets a message id, and every reply the server sends with
    /// that id goes to the request's Response. A one-shot request gets one reply; a streaming
    /// request keeps its Response until it is cancelled or the link dies. When the link dies every
    /// waiting Response is called once with a null body. The framing is in
    /// stubs/DataServer/PROTOCOL.md.
    /// </summary>
    public class TalkWithServer
    {
        /// <summary>
        /// Called with the body of a reply, or with null when the request failed (the link went
        /// down before the reply). clientId is the value given to SendMessage.
        /// </summary>
        public delegate void Response(byte[] body, object clientId);

        /// <summary>
        /// Handed to SendMessage so the request can later be dropped by CancelMessage. After the
        /// cancel its Response is never called again.
        /// </summary>
        public class CancelToken
        {
            internal readonly object Mutex = new object();
            internal bool Cancelled;
            internal TalkWithServer Connection;
            internal long MessageId;

            internal bool IsCancelled
            {
                get { lock (Mutex) return Cancelled; }
            }

            /// <summary>
            /// Same as CancelMessage on the link the request went out on (or, before it went out,
            /// keeps it from being sent).
            /// </summary>
            public void Cancel()
            {
                TalkWithServer connection;
                lock (Mutex)
                {
                    Cancelled = true;
                    connection = Connection;
                }
                if (null != connection)
                    connection.CancelMessage(this);
            }
        }

        /// <summary>
        /// Told about the link: when it dies, when it will retry, and about each reply received.
        /// </summary>
        public interface IListener
        {
            void OnDisconnected(string errorMessage);
            void OnAutoRetry(string errorMessage);
            void OnMessagePreview(PreviewArgs args);
        }

        /// <summary>
        /// One reply (body null for a failed request) with the request it answers.
        /// </summary>
        public struct PreviewArgs
        {
            public byte[] body;
            public DateTime originalTimestamp;
            public Dictionary<string, byte[]> originalRequest;
        }

        /// <summary>
        /// NEITHER: connecting, messages are held until the link is up. Connected: messages go
        /// out at once. Dead: the link is gone and is never reused.
        /// </summary>
        public enum Status
        {
            NEITHER,
            Connected,
            Dead
        }

        internal const byte KIND_REQUEST = 1;
        internal const byte KIND_STREAMING_REQUEST = 2;
        internal const byte KIND_CANCEL = 3;
        internal const byte KIND_REPLY = 1;
        /// <summary>
        /// A frame larger than this is taken as a broken stream.
        /// </summary>
        internal const int MAX_FRAME = 64 * 1024 * 1024;

        private class Pending
        {
            public Response Response;
            public object ClientId;
            public bool Streaming;
            public DateTime Timestamp;
            public Dictionary<string, byte[]> Request;
            public CancelToken Token;
        }

        private readonly IConnectionFactory _factory;
        private readonly IListener _listener;
        private readonly object _mutex = new object();
        private readonly object _writeMutex = new object();
        private readonly Dictionary<long, Pending> _pending = new Dictionary<long, Pending>();
        /// <summary>
        /// Frames sent while connecting, written in order as soon as the link is up.
        /// </summary>
        private List<byte[]> _held = new List<byte[]>();
        private long _lastId;
        private Stream _stream;
        private volatile Status _status = Status.NEITHER;
        private bool _started;

        public TalkWithServer(IConnectionFactory factory, IListener listener)
        {
            _factory = factory;
            _listener = listener;
        }

        /// <summary>
        /// Starts connecting on a background thread and returns at once. Messages sent before the
        /// link is up are held and go out in order when it is.
        /// </summary>
        public void Connect()
        {
            lock (_mutex)
            {
                if (_started)
                    return;
                _started = true;
            }
            Thread thread = new Thread(ConnectAndRead);
            thread.IsBackground = true;
            thread.Name = "TalkWithServer";
            thread.Start();
        }

        /// <summary>
        /// Drops the link. Waiting requests get a null body.
        /// </summary>
        public void Disconnect()
        {
            Die("Disconnected");
        }

        public Status GetStatus()
        {
            return _status;
        }

        /// <summary>
        /// Sends one request. response may be null when no reply is wanted. With streaming the
        /// response stays registered for every reply until the token is cancelled.
        /// </summary>
        public void SendMessage(Dictionary<string, byte[]> message, Response response = null, bool streaming = false, object clientId = null, CancelToken token = null)
        {
            Pending pending = new Pending
            {
                Response = response,
                ClientId = clientId,
                Streaming = streaming,
                Timestamp = DateTime.Now,
                Request = message,
                Token = token
            };
            long id;
            bool dead;
            byte[] frame = null;
            lock (_mutex)
            {
                id = ++_lastId;
                if (null != token)
                {
                    lock (token.Mutex)
                    {
                        if (token.Cancelled)
                            return;
                        token.Connection = this;
                        token.MessageId = id;
                    }
                }
                dead = _status == Status.Dead;
                if (!dead)
                {
                    if (null != response)
                        _pending[id] = pending;
                    frame = EncodeRequest(id, streaming ? KIND_STREAMING_REQUEST : KIND_REQUEST, message);
                    if (_status == Status.NEITHER)
                    {
                        _held.Add(frame);
                        frame = null;
                    }
                }
            }
            if (dead)
            {
                // The caller's thread may hold its own locks, so the failure is reported from
                // another thread.
                if (null != response)
                    ThreadPool.QueueUserWorkItem(delegate { Deliver(pending, null); });
                return;
            }
            if (null != frame)
                Write(frame);
        }

        /// <summary>
        /// Drops the request sent with this token: its Response is not called again and the
        /// server is told to stop.
        /// </summary>
        public void CancelMessage(CancelToken token)
        {
            if (null == token)
                return;
            long id;
            lock (token.Mutex)
            {
                token.Cancelled = true;
                if (token.Connection != this)
                    return;
                id = token.MessageId;
            }
            byte[] frame;
            lock (_mutex)
            {
                _pending.Remove(id);
                if (_status == Status.Dead)
                    return;
                frame = EncodeRequest(id, KIND_CANCEL, null);
                if (_status == Status.NEITHER)
                {
                    _held.Add(frame);
                    return;
                }
            }
            Write(frame);
        }

        /// <summary>
        /// Builds a request from alternating keys and values: CreateMessage("command", "ping",
        /// "response", 1). A null value leaves its key out. See ToBytes for how values are written.
        /// </summary>
        public static Dictionary<string, byte[]> CreateMessage(params object[] keysAndValues)
        {
            return CreateMessageFromArray(keysAndValues);
        }

        public static Dictionary<string, byte[]> CreateMessageFromArray(object[] keysAndValues)
        {
            Dictionary<string, byte[]> result = new Dictionary<string, byte[]>();
            if (null == keysAndValues)
                return result;
            for (int i = 0; i + 1 < keysAndValues.Length; i += 2)
            {
                object key = keysAndValues[i];
                byte[] value = ToBytes(keysAndValues[i + 1]);
                if (null == key || null == value)
                    continue;
                result[key.ToString()] = value;
            }
            return result;
        }

        /// <summary>
        /// Strings as UTF-8; byte[] as is; bool as "1" or "0"; DateTime as time_t (seconds since
        /// 1970 UTC, a time not marked UTC read in ServerFormats.CurrentTimeZone); other values in
        /// the invariant culture.
        /// </summary>
        private static byte[] ToBytes(object value)
        {
            if (null == value)
                return null;
            if (value is byte[] bytes)
                return bytes;
            string text;
            if (value is bool b)
                text = b ? "1" : "0";
            else if (value is DateTime time)
                text = CyleNia.MiscSupport.ServerFormats.ToTimeT(time).ToString(CultureInfo.InvariantCulture);
            else if (value is double d)
                text = d.ToString("R", CultureInfo.InvariantCulture);
            else if (value is IFormattable formattable)
                text = formattable.ToString(null, CultureInfo.InvariantCulture);
            else
                text = value.ToString();
            return Encoding.UTF8.GetBytes(text);
        }

        private void ConnectAndRead()
        {
            Stream stream;
            try
            {
                stream = _factory.Connect();
            }
            catch (Exception ex)
            {
                Die("Unable to connect: " + ex.Message);
                return;
            }
            try
            {
                lock (_mutex)
                {
                    if (_status == Status.Dead)
                    {
                        stream.Close();
                        return;
                    }
                    _stream = stream;
                    // Held frames are written before the status changes and under the lock, so
                    // nothing sent meanwhile can overtake them.
                    lock (_writeMutex)
                    {
                        foreach (byte[] frame in _held)
                            WriteFrame(stream, frame);
                        stream.Flush();
                    }
                    _held = null;
                    _status = Status.Connected;
                }
                while (true)
                {
                    byte[] frame = ReadFrame(stream);
                    if (null == frame)
                    {
                        Die("Connection closed by server");
                        return;
                    }
                    OnFrame(frame);
                }
            }
            catch (Exception ex)
            {
                Die(ex.Message);
            }
        }

        private void OnFrame(byte[] frame)
        {
            if (frame.Length < 9 || frame[0] != KIND_REPLY)
                return;
            long id = ReadInt64(frame, 1);
            byte[] body = new byte[frame.Length - 9];
            Buffer.BlockCopy(frame, 9, body, 0, body.Length);
            Pending pending;
            lock (_mutex)
            {
                if (!_pending.TryGetValue(id, out pending))
                    return;
                if (!pending.Streaming)
                    _pending.Remove(id);
            }
            Deliver(pending, body);
        }

        private void Deliver(Pending pending, byte[] body)
        {
            if (null != pending.Token && pending.Token.IsCancelled)
                return;
            if (null != _listener)
            {
                try
                {
                    _listener.OnMessagePreview(new PreviewArgs
                    {
                        body = body,
                        originalTimestamp = pending.Timestamp,
                        originalRequest = pending.Request
                    });
                }
                catch
                {
                }
            }
            if (null != pending.Response)
            {
                // A throwing handler must not stop the reader thread.
                try
                {
                    pending.Response(body, pending.ClientId);
                }
                catch
                {
                }
            }
        }

        private void Write(byte[] frame)
        {
            Stream stream = _stream;
            try
            {
                lock (_writeMutex)
                {
                    WriteFrame(stream, frame);
                    stream.Flush();
                }
            }
            catch (Exception ex)
            {
                Die(ex.Message);
            }
        }

        private void Die(string reason)
        {
            List<Pending> failed;
            Stream stream;
            lock (_mutex)
            {
                if (_status == Status.Dead)
                    return;
                _status = Status.Dead;
                stream = _stream;
                _stream = null;
                _held = null;
                failed = new List<Pending>(_pending.Values);
                _pending.Clear();
            }
            if (null != stream)
            {
                try
                {
                    stream.Close();
                }
                catch
                {
                }
            }
            if (null != _listener)
            {
                try
                {
                    _listener.OnDisconnected(reason);
                }
                catch
                {
                }
            }
            if (failed.Count > 0)
            {
                // Callers often resend from their Response; they must not run inside a lock held
                // by whoever called Disconnect.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    foreach (Pending pending in failed)
                        Deliver(pending, null);
                });
            }
        }

        private static byte[] EncodeRequest(long id, byte kind, Dictionary<string, byte[]> message)
        {
            MemoryStream result = new MemoryStream();
            result.WriteByte(kind);
            WriteInt64(result, id);
            if (kind != KIND_CANCEL)
            {
                WriteInt32(result, null == message ? 0 : message.Count);
                if (null != message)
                {
                    foreach (KeyValuePair<string, byte[]> pair in message)
                    {
                        byte[] key = Encoding.UTF8.GetBytes(pair.Key);
                        byte[] value = pair.Value ?? new byte[0];
                        WriteInt32(result, key.Length);
                        result.Write(key, 0, key.Length);
                        WriteInt32(result, value.Length);
                        result.Write(value, 0, value.Length);
                    }
                }
            }
            return result.ToArray();
        }

        private static void WriteFrame(Stream stream, byte[] frame)
        {
            byte[] length = new byte[4];
            PutInt32(length, 0, frame.Length);
            stream.Write(length, 0, 4);
            stream.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Null at a clean end of stream between frames.
        /// </summary>
        private static byte[] ReadFrame(Stream stream)
        {
            byte[] length = new byte[4];
            if (!ReadFully(stream, length, true))
                return null;
            int size = (length[0] << 24) | (length[1] << 16) | (length[2] << 8) | length[3];
            if (size < 0 || size > MAX_FRAME)
                throw new IOException("Bad frame length " + size);
            byte[] frame = new byte[size];
            ReadFully(stream, frame, false);
            return frame;
        }

        private static bool ReadFully(Stream stream, byte[] buffer, bool endAllowed)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                int count = stream.Read(buffer, done, buffer.Length - done);
                if (count <= 0)
                {
                    if (done == 0 && endAllowed)
                        return false;
                    throw new EndOfStreamException();
                }
                done += count;
            }
            return true;
        }

        private static void WriteInt32(Stream stream, int value)
        {
            byte[] buffer = new byte[4];
            PutInt32(buffer, 0, value);
            stream.Write(buffer, 0, 4);
        }

        private static void PutInt32(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static void WriteInt64(Stream stream, long value)
        {
            for (int shift = 56; shift >= 0; shift -= 8)
                stream.WriteByte((byte)(value >> shift));
        }

        private static long ReadInt64(byte[] buffer, int offset)
        {
            long result = 0;
            for (int i = 0; i < 8; i++)
                result = (result << 8) | buffer[offset + i];
            return result;
        }
    }
}
