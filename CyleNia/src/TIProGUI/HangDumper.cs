using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Writes a minidump of this process to a file with dbghelp.dll, from a snapshot of the process so that no thread has
    /// to be suspended while it is written.  When the CLR's data access library is available, the memory it lists for the
    /// managed stacks is added to the dump.
    ///
    /// <para>This type assumes an x64 process: the thread context flags and the machine type are the 64-bit ones.</para>
    /// </summary>
    internal static class HangDumper
    {
        // MINIDUMP_TYPE.
        private const uint MiniDumpWithPrivateReadWriteMemory = 0x00000200;
        private const uint MiniDumpWithUnloadedModules = 0x00000020;
        private const uint MiniDumpWithIndirectlyReferencedMemory = 0x00000040;
        private const uint MiniDumpWithProcessThreadData = 0x00000100;
        private const uint MiniDumpWithFullMemoryInfo = 0x00000800;
        private const uint MiniDumpWithThreadInfo = 0x00001000;
        private const uint MiniDumpIgnoreInaccessibleMemory = 0x00020000;
        private const uint ThreadsAndModules = MiniDumpWithIndirectlyReferencedMemory | MiniDumpWithProcessThreadData | MiniDumpWithUnloadedModules
                                             | MiniDumpWithThreadInfo | MiniDumpWithFullMemoryInfo | MiniDumpIgnoreInaccessibleMemory;

        /// <summary>
        /// These are the snapshot capture flags. The context flags that go with them are the x64
        /// CONTEXT_ALL.
        /// </summary>
        private const uint SnapshotFlags = 0xAC000381;
        private const uint ContextAllAmd64 = 0x0010001F;
        private static bool _prepared;
        private static string _problem;
        private static string _dacProblem;

        /// <summary>
        /// Prepares the native side once and reports why dumps cannot be written, or null when they can.  The CLR's data
        /// access library is prepared along with it.
        /// </summary>
        public static string Prepare()
        {
            lock (Gate)
            {
                // Preparation is attempted only once per process, and its result is cached,
                // failure included.
                if (_prepared)
                    return _problem;
                _prepared = true;
                try
                {
                    _problem = HangDumpNative.Prepare();
                    // The data access library is prepared only when the native side is ready. A
                    // failure here disables only the managed stacks, not the dump.
                    if (_problem == null)
                        _dacProblem = HangDumpDac.Prepare();
                }
                catch (Exception e)
                {
                    _problem = e.GetType().Name + ": " + e.Message;
                }
                return _problem;
            }
        }

        /// <summary>
        /// Why the managed stacks could not be made to work, or null when they can.
        /// </summary>
        public static string ManagedStacksProblem
        {
            get { lock (Gate) return _dacProblem; }
        }

        /// <summary>
        /// Takes a snapshot of the process and writes the dump to a brand new file.  Synchronous.
        /// </summary>
        public static HangDumpWriteResult Write(string path, long maxBytes, bool includeHeap)
        {
            var problem = Prepare();
            if (problem != null)
                return HangDumpWriteResult.Fail(problem);

            IntPtr snapshotHandle = IntPtr.Zero;
            try
            {
                // Without the heap, the private read-write memory is left out. The same flags go
                // to the data access library and to dbghelp.
                var flags = ThreadsAndModules | (includeHeap ? MiniDumpWithPrivateReadWriteMemory : 0);
                var notes = new StringBuilder();
                var timer = Stopwatch.StartNew();
                var handle = HangDumpNative.CaptureSnapshot(SnapshotFlags, ContextAllAmd64, out snapshotHandle);
                if (handle != 0)
                    return HangDumpWriteResult.Fail("could not take a snapshot of the process: " + new Win32Exception((int)handle).Message + " (Win32 error " + handle + ")");
                notes.Append("snapshot ").Append(timer.ElapsedMilliseconds).Append(" ms");

                List<KeyValuePair<ulong, ulong>> regions = null;
                problem = ManagedStacksProblem;
                if (problem == null)
                {
                    string summary, dacProblem;
                    regions = HangDumpDac.Enumerate(snapshotHandle, flags, out summary, out dacProblem);
                    if (summary != null)
                        notes.Append("; ").Append(summary);
                    if (dacProblem != null)
                        problem = dacProblem;
                }
                // A dump without the managed stacks is still written, with the reason noted.
                if (problem != null)
                    notes.Append("; MANAGED STACKS NOT INCLUDED: ").Append(problem);

                // CreateNew fails if the file already exists, so an earlier file is never
                // overwritten. The buffer size is 1, so the size check made during the write sees
                // the bytes already written.
                using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 1))
                {
                    var session = new DumpSession(file.SafeFileHandle.DangerousGetHandle(), maxBytes, regions);
                    timer = Stopwatch.StartNew();
                    var succeeded = HangDumpNative.WriteDump(snapshotHandle, flags, file.SafeFileHandle.DangerousGetHandle(), session);
                    // The last error must be read right after WriteDump, before any other call can
                    // overwrite it.
                    var error = Marshal.GetLastWin32Error();
                    notes.Append("; written in ").Append(timer.ElapsedMilliseconds).Append(" ms");
                    if (!succeeded)
                    {
                        // A write cancelled for size is reported as a limit failure rather than as
                        // a dbghelp error.
                        if (session.Cancelled)
                            return HangDumpWriteResult.Fail(string.Format("stopped at {0}: the dump was passing the limit of {1}",
                                HangDumpCoordinator.FormatBytes(session.SizeWhenCancelled), HangDumpCoordinator.FormatBytes(maxBytes)));
                        return HangDumpWriteResult.Fail("dbghelp could not write the dump: " + new Win32Exception(error).Message + " (0x" + error.ToString("X8") + ")");
                    }
                    return HangDumpWriteResult.Ok(notes.ToString());
                }
            }
            catch (Exception e)
            {
                return HangDumpWriteResult.Fail(e.GetType().Name + ": " + e.Message);
            }
            finally
            {
                // The snapshot is freed on every path, including early returns and exceptions.
                if (IntPtr.Zero != snapshotHandle)
                    HangDumpNative.FreeSnapshot(snapshotHandle);
            }
        }
        private static readonly object Gate = new object();
    }
}
