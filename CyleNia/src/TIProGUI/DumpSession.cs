/*
 * Serves as the callback dbghelp calls during a minidump write. The type of each call is read from
 * the input structure, and the matching answer is written into the output structure. Memory
 * callbacks hand out the supplied ranges one at a time. Cancel callbacks poll the size of the file
 * being written.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Answers dbghelp's callbacks while a dump is written: it says that the process being dumped is a snapshot, adds the
    /// memory ranges the CLR's data access library listed, and cancels the write once the file has grown past the limit.
    /// </summary>
    internal sealed class DumpSession
    {
        // MINIDUMP_CALLBACK_TYPE.
        private const int MemoryCallback = 5;
        private const int CancelCallback = 6;
        private const int IsProcessSnapshotCallback = 16;
        private const int S_FALSE = 1;

        private readonly IntPtr _file;
        private readonly long _maxBytes;
        private readonly List<KeyValuePair<ulong, ulong>> _regions;
        /// <summary>
        /// Index of the next range to hand out; it only moves forward, so each range is given to
        /// dbghelp once.
        /// </summary>
        private int _next;
        /// <summary>
        /// Counts cancel polls so that the file size is checked only on every 64th one.
        /// </summary>
        private int _cancelPolls;

        public bool Cancelled { get; private set; }
        public long SizeWhenCancelled { get; private set; }

        public DumpSession(IntPtr file, long maxBytes, List<KeyValuePair<ulong, ulong>> regions)
        {
            _file = file;
            _maxBytes = maxBytes;
            _regions = regions;
        }

        public bool Callback(IntPtr param, IntPtr input, IntPtr output)
        {
            try
            {
                var type = Marshal.ReadInt32(input, 12);
                switch (type)
                {
                    case MemoryCallback:
                        // A memory callback answers with a base address and a 32-bit size; a range
                        // longer than int.MaxValue bytes is cut to that length.
                        if (_regions != null && _next < _regions.Count)
                        {
                            var range = _regions[_next++];
                            var length = range.Value - range.Key;
                            Marshal.WriteInt64(output, 0, (long)range.Key);
                            Marshal.WriteInt32(output, 8, (int)Math.Min(length, int.MaxValue));
                        }
                        else
                        {
                            // A zero base and size tell dbghelp there are no more ranges to add;
                            // this is also the answer when no ranges were supplied.
                            Marshal.WriteInt64(output, 0, 0);
                            Marshal.WriteInt32(output, 8, 0);
                        }
                        break;
                    case CancelCallback:
                        Marshal.WriteInt32(output, 0, 1); // CheckCancel
                        Marshal.WriteInt32(output, 4, Cancelled ? 1 : 0); // Cancel
                        // Once cancelled, the flag written above stays set on every later poll.
                        // Example: polls 64, 128 and 192 read the file size, and the first size
                        // above _maxBytes is recorded and cancels the write.
                        if (!Cancelled && (++_cancelPolls & 63) == 0)
                        {
                            long size;
                            if (HangDumpNative.TryGetFileSize(_file, out size) && size > _maxBytes)
                            {
                                Cancelled = true;
                                SizeWhenCancelled = size;
                                Marshal.WriteInt32(output, 4, 1);
                            }
                        }
                        break;
                    case IsProcessSnapshotCallback:
                        Marshal.WriteInt32(output, 0, S_FALSE);
                        break;
                }
            }
            catch (Exception)
            {
                // No exception may reach dbghelp through the callback.
            }
            // True is returned whatever happened above, including after a swallowed exception.
            return true;
        }
    }
}
