/*
 * Takes a snapshot of this process and writes it as a minidump, calling kernel32 and dbghelp
 * through function pointers looked up at run time. Prepare must run first and return null: it
 * stores every function in a static delegate field, and the other methods call those fields
 * directly, so calling them without it throws on a null delegate. The handle from CaptureSnapshot
 * is what QueryCloneHandle, ReadThreadContexts and WriteDump take, and FreeSnapshot releases it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI
{
    #region dbghelp.dll, resolved by hand
    /// <summary>
    /// The native calls behind a hang dump: the process snapshot functions in kernel32.dll and
    /// MiniDumpWriteDump in dbghelp.dll.  They are bound at run time with GetProcAddress, so a
    /// process that is not 64-bit, a Windows without process snapshots or a dbghelp.dll without
    /// MiniDumpWriteDump is reported by Prepare instead of failing when the class is first used.
    /// </summary>
    internal static class HangDumpNative
    {
        #region the loaded code
        #region the functions themselves
        /// <summary>
        /// These return a Win32 error code, 0 for success, which the thread walk compares against
        /// ERROR_NO_MORE_ITEMS; the signatures must match the exports exactly, since
        /// GetDelegateForFunctionPointer cannot check them.
        /// </summary>
        private delegate uint PssCaptureSnapshotFn(IntPtr process, uint captureFlags, uint contextFlags,
            out IntPtr snapshot);
        private delegate uint PssFreeSnapshotFn(IntPtr process, IntPtr snapshot);
        private delegate uint PssQuerySnapshotFn(IntPtr snapshot, int informationClass,
            out IntPtr buffer, uint size);
        private delegate uint PssWalkMarkerCreateFn(ref PssAllocator allocator, out IntPtr marker);
        private delegate uint PssWalkMarkerFreeFn(IntPtr marker);
        private delegate uint PssWalkSnapshotFn(IntPtr snapshot, int informationClass, IntPtr marker,
            out PssThreadEntry buffer, uint size);
        private delegate bool ReadProcessMemoryFn(IntPtr process, IntPtr address, IntPtr buffer,
            UIntPtr size, out UIntPtr read);
        private delegate bool GetFileSizeExFn(IntPtr file, out long size);
        /// <summary>
        /// SetLastError lets a caller read the failure with Marshal.GetLastWin32Error after a false
        /// return; the other delegates here do not carry it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
        private delegate bool MiniDumpWriteDumpFn(IntPtr process, uint processId, IntPtr file, uint dumpType,
            IntPtr exception, IntPtr userStreams, ref CallbackInformation callback);

        /// <summary>
        /// Laid out as dbghelp's callback information: a function pointer, then the value handed
        /// back to it; the delegate field becomes that pointer, which is why WriteDump keeps the
        /// session alive.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CallbackInformation
        {
            public MiniDumpCallbackRoutine Routine;
            public IntPtr Param;
        }
        private delegate bool MiniDumpCallbackRoutine(IntPtr param, IntPtr input, IntPtr output);
        /// <summary>
        /// PssWalkMarkerCreate takes an allocator holding these two as function pointers; the
        /// context argument goes unused because Context is zero.
        /// </summary>
        private delegate IntPtr AllocFn(IntPtr context, uint size);
        private delegate void FreeFn(IntPtr context, IntPtr address);
        #endregion

        #region kernel32.dll
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string fileName);
        /// <summary>
        /// ExactSpelling because there is only the one GetProcAddress export, and it takes the
        /// function name as an ANSI string.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandleW(string name);
        public static IntPtr LoadLibrary(string path)
        {
            return LoadLibraryW(path);
        }
        public static IntPtr GetProcAddr(IntPtr module, string name)
        {
            return GetProcAddress(module, name);
        }
        #endregion
        #endregion
        // PSS_QUERY_VA_CLONE_INFORMATION, for PssQuerySnapshot.
        private const int PSS_QUERY_VA_CLONE_INFORMATION = 1;

        // PSS_WALK_THREADS, for PssWalkSnapshot.
        private const int PSS_WALK_THREADS = 3;

        // ERROR_NO_MORE_ITEMS in winerror.h: the walk's normal end, not a failure.
        private const uint ERROR_NO_MORE_ITEMS = 259;

        // The bound delegates, or null when the library does not have one of them.
        private static PssCaptureSnapshotFn _capture;
        private static PssFreeSnapshotFn _free;
        private static PssQuerySnapshotFn _query;
        private static PssWalkMarkerCreateFn _markerCreate;
        private static PssWalkMarkerFreeFn _markerFree;
        private static PssWalkSnapshotFn _walk;
        private static ReadProcessMemoryFn _readProcessMemory;
        private static GetFileSizeExFn _getFileSizeEx;
        private static MiniDumpWriteDumpFn _writeDump;

        /// <summary>The pseudo handle of this process.</summary>
        private static readonly IntPtr ThisProcess = new IntPtr(-1);

        /// <summary>This process's id.</summary>
        private static readonly int ProcessId = CurrentProcessId();
        /// <summary>
        /// Read once when the type is initialised, disposing the Process object at once.
        /// </summary>
        private static int CurrentProcessId()
        {
            using (Process current = Process.GetCurrentProcess())
                return current.Id;
        }

        /// <summary>Binds every function a hang dump needs.</summary>
        /// <returns>null when everything is there, otherwise why no hang dump can be written.</returns>
        public static string Prepare()
        {
            // Each check returns a reason and stops, so no delegate is bound until everything
            // checked here has been found; a 32-bit process stops at this first check.
            if (!Environment.Is64BitProcess)
                return "hang dumps are only written by the 64-bit application";
            // The handle found here is the module that every Bind call below searches.
            IntPtr ntdll = GetModuleHandleW("kernel32.dll");
            if (IntPtr.Zero == ntdll)
                return "kernel32.dll is not loaded?";
            IntPtr captureAddress = GetProcAddress(ntdll, "PssCaptureSnapshot");
            // PssCaptureSnapshot alone is looked up before dbghelp is loaded, as the test of
            // whether this Windows has process snapshots at all.
            if (IntPtr.Zero == captureAddress)
                return "this Windows has no process snapshots (Windows 8.1 or later is needed); no hang dump will be written";
            // A full path under the system directory loads that copy rather than whichever
            // dbghelp.dll the search order meets first; the module is never freed, so the bound
            // pointer stays valid.
            string dbghelpPath = Path.Combine(Environment.SystemDirectory, "dbghelp.dll");
            IntPtr dbghelp = LoadLibraryW(dbghelpPath);
            if (IntPtr.Zero == dbghelp)
                return "could not load " + dbghelpPath + ": "
                    + new Win32Exception(Marshal.GetLastWin32Error()).Message;
            IntPtr dumpAddress = GetProcAddress(dbghelp, "MiniDumpWriteDump");
            if (IntPtr.Zero == dumpAddress)
                return dbghelpPath + " has no MiniDumpWriteDump";
            // Fields are assigned before the null check below, so after a failed Prepare some
            // delegates can be set while others are null; only a null return means every one can
            // be called.
            _capture = (PssCaptureSnapshotFn)Marshal.GetDelegateForFunctionPointer(captureAddress,
                typeof(PssCaptureSnapshotFn));
            _free = Bind<PssFreeSnapshotFn>(ntdll, "PssFreeSnapshot");
            _query = Bind<PssQuerySnapshotFn>(ntdll, "PssQuerySnapshot");
            _markerCreate = Bind<PssWalkMarkerCreateFn>(ntdll, "PssWalkMarkerCreate");
            _markerFree = Bind<PssWalkMarkerFreeFn>(ntdll, "PssWalkMarkerFree");
            _walk = Bind<PssWalkSnapshotFn>(ntdll, "PssWalkSnapshot");
            _readProcessMemory = Bind<ReadProcessMemoryFn>(ntdll, "ReadProcessMemory");
            _getFileSizeEx = Bind<GetFileSizeExFn>(ntdll, "GetFileSizeEx");
            _writeDump = (MiniDumpWriteDumpFn)Marshal.GetDelegateForFunctionPointer(dumpAddress,
                typeof(MiniDumpWriteDumpFn));
            if (null == _free || null == _query || null == _markerCreate || null == _markerFree
                || null == _walk || null == _readProcessMemory || null == _getFileSizeEx)
                return "kernel32.dll is missing a process snapshot function; no hang dump will be written";
            return null;
        }
        /// <returns>The delegate, or null when this Windows does not have the function.</returns>
        private static T Bind<T>(IntPtr module, string name) where T : class
        {
            IntPtr address = GetProcAddress(module, name);
            return IntPtr.Zero == address ? null
                : Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
        }

        #region kernel32.dll, process snapshots
        public static uint CaptureSnapshot(uint flags, uint contextFlags, out IntPtr snapshot)
        {
            // The snapshot is of this process, through the pseudo handle; the error code comes
            // back unchanged and the caller owns the handle.
            return _capture(ThisProcess, flags, contextFlags, out snapshot);
        }
        public static void FreeSnapshot(IntPtr snapshot)
        {
            // Exceptions are swallowed, including the null delegate when Prepare never succeeded,
            // and the returned code is ignored.
            try
            {
                _free(ThisProcess, snapshot);
            }
            catch (Exception)
            {
                // Nothing more can be done about a snapshot that cannot be freed.
            }
        }
        public static uint QueryCloneHandle(IntPtr snapshot, out IntPtr cloneProcess)
        {
            // The information asked for is one handle, so the buffer size is one pointer: 8 bytes
            // in the 64-bit process Prepare requires.
            return _query(snapshot, PSS_QUERY_VA_CLONE_INFORMATION, out cloneProcess,
                (uint)IntPtr.Size);
        }
        public static bool ReadProcessMemory(IntPtr process, IntPtr address, IntPtr buffer,
            UIntPtr size, out UIntPtr read)
        {
            return _readProcessMemory(process, address, buffer, size, out read);
        }
        public static bool TryGetFileSize(IntPtr file, out long size)
        {
            return _getFileSizeEx(file, out size);
        }
        /// <summary>Walks the snapshot's threads and hands each thread's context to the target.</summary>
        /// <returns>How many threads the snapshot has.</returns>
        public static int ReadThreadContexts(IntPtr snapshot, SnapshotDataTarget target)
        {
            // The marker allocates with AllocHGlobal through these delegates; GC.KeepAlive in the
            // finally block keeps them from being collected while native code holds their
            // pointers, up to PssWalkMarkerFree.
            AllocFn alloc = (context, size) => Marshal.AllocHGlobal((int)size);
            FreeFn free = (context, address) => Marshal.FreeHGlobal(address);
            PssAllocator allocator = new PssAllocator
            {
                Context = IntPtr.Zero,
                Alloc = Marshal.GetFunctionPointerForDelegate(alloc),
                Free = Marshal.GetFunctionPointerForDelegate(free)
            };
            IntPtr marker;
            // A marker that cannot be made gives 0, the same result as a snapshot with no threads.
            if (0 != _markerCreate(ref allocator, out marker))
                return 0;
            int count = 0;
            try
            {
                uint entrySize = (uint)Marshal.SizeOf(typeof(PssThreadEntry));
                for (; ; )
                {
                    PssThreadEntry entry;
                    uint status = _walk(snapshot, PSS_WALK_THREADS, marker, out entry, entrySize);
                    // ERROR_NO_MORE_ITEMS is the normal end; any other nonzero status also ends
                    // the walk, and the threads counted so far are returned.
                    if (ERROR_NO_MORE_ITEMS == status)
                        break;
                    if (0 != status)
                        break;
                    // Counted before the context check, so a thread without a context still
                    // counts: five threads, one without a context, give 5 and four AddContext
                    // calls.
                    ++count;
                    if (IntPtr.Zero == entry.ContextRecord || 0 >= entry.SizeOfContextRecord)
                        continue;
                    // Copied into a managed array, so the target keeps nothing that depends on the
                    // snapshot's native memory staying allocated.
                    byte[] raw = new byte[entry.SizeOfContextRecord];
                    Marshal.Copy(entry.ContextRecord, raw, 0, raw.Length);
                    target.AddContext(entry.ThreadId, raw);
                }
            }
            finally
            {
                _markerFree(marker);
                GC.KeepAlive(alloc);
                GC.KeepAlive(free);
            }
            return count;
        }
        #endregion

        /// <summary>Writes the snapshot into the file with dbghelp's MiniDumpWriteDump, the session's<br />
        /// callback deciding what goes in.</summary>
        /// <returns>Whether dbghelp wrote the dump.</returns>
        public static bool WriteDump(IntPtr snapshot, uint dumpType, IntPtr file, DumpSession session)
        {
            // Param stays zero, so the callback receives no per-call value and has to reach what
            // it needs through the session it belongs to.
            CallbackInformation callback = new CallbackInformation
            {
                Routine = session.Callback,
                Param = IntPtr.Zero
            };
            try
            {
                // The snapshot handle takes the place of the process handle, with this process's
                // cached id; no exception or user streams are passed.
                return _writeDump(snapshot, (uint)ProcessId, file, dumpType, IntPtr.Zero, IntPtr.Zero,
                    ref callback);
            }
            finally
            {
                // Keeps the session, and with it the callback delegate marshaled into the struct,
                // from being collected before the native call returns.
                GC.KeepAlive(session);
            }
        }
    }
    #endregion
}
