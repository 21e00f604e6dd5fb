// Stand-in for the data server (see Program.cs): the framing of PROTOCOL.md, server side.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DataServerStandIn
{
    /// <summary>
    /// One request as received: its id, whether it streams or cancels, and its fields.
    /// </summary>
    public class Request
    {
        public const byte ONE_SHOT = 1, STREAMING = 2, CANCEL = 3;
        public byte Kind;
        public long Id;
        public Dictionary<string, string> Fields = new Dictionary<string, string>();

        public string Get(string key, string ifMissing = "")
        {
            string value;
            return Fields.TryGetValue(key, out value) ? value : ifMissing;
        }
    }

    public static class Wire
    {
        private const int MAX_FRAME = 64 * 1024 * 1024;

        /// <summary>
        /// The next request, or null at a clean end of stream.
        /// </summary>
        public static Request Read(Stream stream)
        {
            byte[] length = new byte[4];
            if (!ReadFully(stream, length, true))
                return null;
            int size = (int)GetUInt32(length, 0);
            if (size < 9 || size > MAX_FRAME)
                throw new IOException("Bad frame length " + size);
            byte[] frame = new byte[size];
            ReadFully(stream, frame, false);
            Request request = new Request { Kind = frame[0], Id = GetInt64(frame, 1) };
            if (request.Kind == Request.CANCEL)
                return request;
            int at = 9;
            int count = (int)GetUInt32(frame, at);
            at += 4;
            for (int i = 0; i < count; i++)
            {
                int keyLength = (int)GetUInt32(frame, at);
                string key = Encoding.UTF8.GetString(frame, at + 4, keyLength);
                at += 4 + keyLength;
                int valueLength = (int)GetUInt32(frame, at);
                string value = Encoding.UTF8.GetString(frame, at + 4, valueLength);
                at += 4 + valueLength;
                request.Fields[key] = value;
            }
            return request;
        }

        public static void WriteReply(Stream stream, long id, byte[] body)
        {
            byte[] frame = new byte[4 + 9 + body.Length];
            PutUInt32(frame, 0, (uint)(9 + body.Length));
            frame[4] = 1;
            for (int i = 0; i < 8; i++)
                frame[5 + i] = (byte)(id >> (56 - 8 * i));
            Buffer.BlockCopy(body, 0, frame, 13, body.Length);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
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

        private static uint GetUInt32(byte[] buffer, int at)
        {
            return ((uint)buffer[at] << 24) | ((uint)buffer[at + 1] << 16) | ((uint)buffer[at + 2] << 8) | buffer[at + 3];
        }

        private static long GetInt64(byte[] buffer, int at)
        {
            long result = 0;
            for (int i = 0; i < 8; i++)
                result = (result << 8) | buffer[at + i];
            return result;
        }

        private static void PutUInt32(byte[] buffer, int at, uint value)
        {
            buffer[at] = (byte)(value >> 24);
            buffer[at + 1] = (byte)(value >> 16);
            buffer[at + 2] = (byte)(value >> 8);
            buffer[at + 3] = (byte)value;
        }
    }
}
