/*
 * Uses the CLR's data access library to find which memory a minidump must hold so that the managed
 * stacks can be read back. HangDumpDac.Prepare loads the library and keeps its creation export.
 * Enumerate, which needs that export, hands the library a SnapshotDataTarget that reads from the
 * snapshot's clone of this process, and a RegionCollector that gathers each range the library
 * reports. The collector's sorted, merged ranges go back to the caller, to be fed to dbghelp one
 * at a time through the memory callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The CLR's data access interface, from mscordacwks.dll, that lists the memory a dump needs so that the managed
    /// stacks can be read from it.
    /// </summary>
    [ComImport]
    [Guid("471c35b4-7c2f-4ef0-a945-00f8c38056f1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICLRDataEnumMemoryRegions
    {
        /// <summary>
        /// Enumerate passes the dump's own flags as miniDumpFlags and 0 as clrFlags.
        /// </summary>
        int EnumMemoryRegions([MarshalAs(UnmanagedType.Interface)] ICLRDataEnumMemoryRegionsCallback callback, uint miniDumpFlags, uint clrFlags);
    }

    [ComImport]
    [Guid("BCDD6908-BA2D-4ec5-96CF-DF4D5CDCB4A4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICLRDataEnumMemoryRegionsCallback
    {
        /// <summary>
        /// Called once per region the library wants; RegionCollector drops a size of zero or a
        /// range that wraps past the top of the address space.
        /// </summary>
        int EnumMemoryRegion(ulong address, uint size);
    }

    /// <summary>
    /// The target the CLR's data access library reads the process through.
    /// </summary>
    [ComImport]
    [Guid("3E11CCEE-D08B-43e5-AF01-32717A64DA03")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICLRDataTarget
    {
        /// <summary>
        /// The methods of these COM interfaces must stay in this order, because declaration order
        /// is the order of the native method table.
        /// </summary>
        int GetMachineType(out uint machineType);
        int GetPointerSize(out uint pointerSize);
        int GetImageBase([MarshalAs(UnmanagedType.LPWStr)] string imagePath, out ulong baseAddress);
        int ReadVirtual(ulong address, IntPtr buffer, uint bytesRequested, out uint bytesRead);
        int WriteVirtual(ulong address, IntPtr buffer, uint bytesRequested, out uint bytesWritten);
        int GetTLSValue(uint threadId, uint index, out ulong value);
        int SetTLSValue(uint threadId, uint index, ulong value);
        int GetCurrentThreadID(out uint threadId);
        int GetThreadContext(uint threadId, uint contextFlags, uint contextSize, IntPtr context);
        int SetThreadContext(uint threadId, uint contextSize, IntPtr context);
        int Request(uint requestCode, uint inBufferSize, IntPtr inBuffer, uint outBufferSize, IntPtr outBuffer);
    }

    /// <summary>
    /// Loads the CLR's data access library and asks it which memory regions of a process snapshot a dump needs for the
    /// managed stacks.
    /// </summary>
    internal static class HangDumpDac
    {
        /// <summary>
        /// Shape of the CLRDataCreateInstance export: an interface id, the data target's COM
        /// pointer, and the created interface.
        /// </summary>
        private delegate int CreateInstanceFn(ref Guid iid, IntPtr target, out IntPtr iface);
        /// <summary>
        /// The same id as ICLRDataEnumMemoryRegions, the interface asked of the export.
        /// </summary>
        private static readonly Guid EnumMemoryRegionsIid = new Guid("471c35b4-7c2f-4ef0-a945-00f8c38056f1");
        /// <summary>
        /// Null until Prepare succeeds and reset to null when it fails; Enumerate reads it once
        /// into a local.
        /// </summary>
        private static CreateInstanceFn _create;

        public static string DacPath
        {
            // The library is taken from the directory of the runtime this process runs on.
            get { return Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "mscordacwks.dll"); }
        }

        /// <summary>
        /// Loads the library from the runtime directory and takes its CLRDataCreateInstance export.  Returns why that
        /// failed, or null.
        /// </summary>
        public static string Prepare()
        {
            try
            {
                var path = DacPath;
                // Checking for the file first gives a plainer reason than a failed load would.
                if (!File.Exists(path))
                    return "the CLR's data access library is not at " + path;
                // The module is not freed, since _create points into it for the rest of the run.
                var module = HangDumpNative.LoadLibrary(path);
                if (IntPtr.Zero == module)
                    return "could not load " + path + ": " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                var proc = HangDumpNative.GetProcAddr(module, "CLRDataCreateInstance");
                if (IntPtr.Zero == proc)
                    return path + " has no CLRDataCreateInstance";
                _create = (CreateInstanceFn)Marshal.GetDelegateForFunctionPointer(proc, typeof(CreateInstanceFn));

                // Makes sure the data target can be handed out as a COM interface before it is needed.
                var probe = Marshal.GetComInterfaceForObject(new SnapshotDataTarget(IntPtr.Zero, false), typeof(ICLRDataTarget));
                // The probe only proves that the wrapper can be made, so its reference is released
                // at once.
                Marshal.Release(probe);
                return null;
            }
            catch (Exception e)
            {
                // Clearing the delegate makes Enumerate report the library as not loaded.
                _create = null;
                return e.GetType().Name + ": " + e.Message;
            }
        }

        /// <summary>
        /// Returns the merged ranges, or null with a reason in problem; summary is set only on
        /// success. HangDumper.Write then notes the reason and writes the dump without the managed
        /// ranges.
        /// </summary>
        public static List<KeyValuePair<ulong, ulong>> Enumerate(IntPtr snapshot, uint miniDumpFlags, out string summary, out string problem)
        {
            summary = null;
            problem = null;
            try
            {
                var create = _create;
                if (create == null)
                {
                    problem = "the CLR's data access library is not loaded";
                    return null;
                }

                IntPtr clone;
                // A nonzero result or a zero handle means the snapshot has no clone to read; the
                // result is reported as a Win32 error code.
                var cloned = HangDumpNative.QueryCloneHandle(snapshot, out clone);
                if (cloned != 0 || IntPtr.Zero == clone)
                {
                    problem = "the snapshot has no address space copy to read (Win32 error " + cloned + ")";
                    return null;
                }

                var watch = Stopwatch.StartNew();
                // This target reads from the clone and records this process's module bases for
                // image lookups.
                var target = new SnapshotDataTarget(clone, true);
                // The snapshot and the target go to ReadThreadContexts before the library is
                // created; its result appears in the summary as the number of thread contexts.
                var contexts = HangDumpNative.ReadThreadContexts(snapshot, target);
                // A COM pointer to the target is handed to the library; this reference is released
                // in the finally block.
                var targetPointer = Marshal.GetComInterfaceForObject(target, typeof(ICLRDataTarget));
                IntPtr iface = IntPtr.Zero;
                object com = null;
                try
                {
                    var iid = EnumMemoryRegionsIid;
                    var hr = create(ref iid, targetPointer, out iface);
                    // A nonzero result and a null interface both count as failure.
                    if (hr != 0 || IntPtr.Zero == iface)
                    {
                        problem = "the CLR's data access library would not start (0x" + hr.ToString("X8") + ")";
                        return null;
                    }
                    // The raw pointer is wrapped so the enumeration can be called through the
                    // managed interface; the wrapper and the raw reference are both released
                    // below.
                    com = Marshal.GetObjectForIUnknown(iface);
                    var collector = new RegionCollector();
                    // Regions arrive through collector.EnumMemoryRegion while this call runs.
                    hr = ((ICLRDataEnumMemoryRegions)com).EnumMemoryRegions(collector, miniDumpFlags, 0);
                    if (hr != 0)
                    {
                        problem = "the CLR's data access library failed to list memory (0x" + hr.ToString("X8") + ")";
                        return null;
                    }
                    ulong total;
                    // Merging also sums the bytes for the summary line.
                    var merged = collector.Merged(out total);
                    summary = string.Format("managed regions {0:N0} ({1}) found in {2} ms from {3:N0} reads, {4} of {5} thread contexts served",
                        merged.Count, HangDumpCoordinator.FormatBytes((long)total), watch.ElapsedMilliseconds, target.Reads, target.ContextsServed, contexts);
                    // Keeps the target and the collector reachable until the library has finished
                    // with them.
                    GC.KeepAlive(target);
                    GC.KeepAlive(collector);
                    return merged;
                }
                finally
                {
                    if (com != null)
                        Marshal.ReleaseComObject(com);
                    if (IntPtr.Zero != iface)
                        Marshal.Release(iface);
                    Marshal.Release(targetPointer);
                }
            }
            catch (Exception e)
            {
                // Any exception ends with no ranges, and its type and message become the reason.
                problem = e.GetType().Name + ": " + e.Message;
                return null;
            }
        }
    }

    /// <summary>
    /// The data target handed to the CLR's data access library: memory is read from the snapshot's clone of this process,
    /// image bases come from this process's own module list, and thread contexts from those the caller supplied.  Anything
    /// else is refused.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    sealed class SnapshotDataTarget : ICLRDataTarget
    {
        private const int S_OK = 0;
        private const int E_FAIL = unchecked((int)0x80004005);
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        /// <summary>
        /// Handle of the snapshot's clone; every read goes through it, and this class never closes
        /// it.
        /// </summary>
        private readonly IntPtr _cloneProcess;

        /// <summary>
        /// Counters updated by ReadVirtual and GetThreadContext; Enumerate's summary shows Reads
        /// and ContextsServed.
        /// </summary>
        public long Reads { get; private set; }
        public long BytesRead { get; private set; }
        public long FailedReads { get; private set; }
        public long ContextsAsked { get; private set; }
        public long ContextsServed { get; private set; }

        /// <summary>
        /// With readModules false, as for Prepare's probe, no module list is taken and every image
        /// lookup fails.
        /// </summary>
        public SnapshotDataTarget(IntPtr cloneProcess, bool readModules)
        {
            _cloneProcess = cloneProcess;
            if (!readModules)
                return;
            // _modules is already set here, because field initializers run before the constructor
            // body.
            using (var process = Process.GetCurrentProcess())
                foreach (ProcessModule module in process.Modules)
                    try { _modules[module.ModuleName] = (ulong)module.BaseAddress.ToInt64(); } catch (Exception) { }
        }
        private readonly Dictionary<string, ulong> _modules = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<uint, byte[]> _contexts = new Dictionary<uint, byte[]>();
        #region The contexts the caller supplied

        /// <summary>
        /// Registers a thread's context, keyed by the thread's own id.
        /// </summary>
        public void AddContext(uint threadId, byte[] context)
        {
            // A second registration for the same id replaces the first.
            _contexts[threadId] = context;
        }

        public int ContextCount { get { return _contexts.Count; } }
        #endregion

        /// <summary>
        /// The machine type follows this process's pointer size: 8 bytes gives AMD64, and anything
        /// else gives I386.
        /// </summary>
        public int GetMachineType(out uint machineType) { machineType = IntPtr.Size == 8 ? 0x8664u : 0x014cu; return S_OK; } // IMAGE_FILE_MACHINE_AMD64 or _I386

        public int GetPointerSize(out uint pointerSize) { pointerSize = (uint)IntPtr.Size; return S_OK; }

        /// <summary>
        /// Looks up the base address of one of this process's modules by its file name.
        /// </summary>
        public int GetImageBase(string imagePath, out ulong baseAddress)
        {
            baseAddress = 0;
            try
            {
                // Only the file name is compared, ignoring case, so any directory in the path
                // plays no part; a null path looks up an empty name and fails.
                var name = Path.GetFileName(imagePath ?? "");
                return _modules.TryGetValue(name, out baseAddress) ? S_OK : E_FAIL;
            }
            catch (Exception)
            {
                return E_FAIL;
            }
        }

        /// <summary>
        /// Reads straight from the snapshot's clone into the caller's buffer.  A read that yields nothing fails.
        /// </summary>
        public int ReadVirtual(ulong address, IntPtr buffer, uint bytesRequested, out uint bytesRead)
        {
            bytesRead = 0;
            try
            {
                Reads++;
                UIntPtr read;
                // The call's own result is not used; the byte count decides. A partial read
                // returns S_OK with bytesRead below bytesRequested.
                HangDumpNative.ReadProcessMemory(_cloneProcess, new IntPtr((long)address), buffer, new UIntPtr(bytesRequested), out read);
                bytesRead = (uint)read.ToUInt64();
                BytesRead += bytesRead;
                if (bytesRead == 0)
                    FailedReads++;
                return bytesRead > 0 ? S_OK : E_FAIL;
            }
            catch (Exception)
            {
                // An exception counts as a failed read and returns E_FAIL.
                FailedReads++;
                return E_FAIL;
            }
        }

        /// <summary>
        /// Writing memory, thread-local storage, the current thread id, setting contexts and custom
        /// requests are all refused with E_NOTIMPL.
        /// </summary>
        public int WriteVirtual(ulong address, IntPtr buffer, uint bytesRequested, out uint bytesWritten)
        {
            bytesWritten = 0;
            return E_NOTIMPL;
        }

        public int GetTLSValue(uint threadId, uint index, out ulong value)
        {
            value = 0;
            return E_NOTIMPL;
        }

        public int SetTLSValue(uint threadId, uint index, ulong value)
        {
            return E_NOTIMPL;
        }

        public int GetCurrentThreadID(out uint threadId)
        {
            threadId = 0;
            return E_NOTIMPL;
        }

        /// <summary>
        /// Only threads registered through AddContext are answered, and contextFlags is not
        /// consulted. The copy is the smaller of the requested size and the stored bytes: with 100
        /// stored and 200 asked for, 100 are copied and the rest of the buffer is left as it was.
        /// </summary>
        public int GetThreadContext(uint threadId, uint contextFlags, uint contextSize, IntPtr context)
        {
            try
            {
                ContextsAsked++;
                byte[] data;
                if (!_contexts.TryGetValue(threadId, out data))
                    return E_FAIL;
                ContextsServed++;
                Marshal.Copy(data, 0, context, (int)Math.Min(contextSize, (uint)data.Length));
                return S_OK;
            }
            catch (Exception)
            {
                return E_FAIL;
            }
        }

        public int SetThreadContext(uint threadId, uint contextSize, IntPtr context)
        {
            return E_NOTIMPL;
        }

        public int Request(uint requestCode, uint inBufferSize, IntPtr inBuffer, uint outBufferSize, IntPtr outBuffer)
        {
            return E_NOTIMPL;
        }
    }

    /// <summary>
    /// Collects the ranges the CLR reports in their raw order, so the merged list can be built once the enumeration is over.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    sealed class RegionCollector : ICLRDataEnumMemoryRegionsCallback
    {
        /// <summary>
        /// Each entry holds a start and an exclusive end.
        /// </summary>
        private readonly List<KeyValuePair<ulong, ulong>> _raw = new List<KeyValuePair<ulong, ulong>>();

        /// <summary>
        /// Counts only the ranges that were kept.
        /// </summary>
        public int Callbacks { get { return _raw.Count; } }

        public int EnumMemoryRegion(ulong address, uint size)
        {
            try
            {
                // Drops zero sizes and ranges that would wrap past the top of the 64-bit space.
                // Example: 0xFFFFFFFFFFFFFFF0 with size 0x20 wraps to 0x10, which is not above the
                // start, so it is skipped.
                if (size != 0 && address + size > address)
                    _raw.Add(new KeyValuePair<ulong, ulong>(address, address + size));
            }
            catch (Exception)
            {
            }
            // Always returns 0, so an unusable range never stops the enumeration.
            return 0;
        }

        /// <summary>Sorted and with overlapping and touching ranges combined, so each region is written once.</summary>
        public List<KeyValuePair<ulong, ulong>> Merged(out ulong totalBytes)
        {
            totalBytes = 0;
            var merged = new List<KeyValuePair<ulong, ulong>>();
            // Sorts _raw in place by start alone, which is enough because the merge below keeps
            // the largest end seen.
            _raw.Sort(delegate(KeyValuePair<ulong, ulong> a, KeyValuePair<ulong, ulong> b) { return a.Key.CompareTo(b.Key); });
            ulong start = 0;
            ulong end = 0;
            bool open = false;
            foreach (var range in _raw)
            {
                // A range starting at or before the current end joins it, so touching ranges merge
                // too. Example: [100,200), [150,180) and [200,250) become one range [100,250) of
                // 150 bytes.
                if (open && range.Key <= end)
                {
                    if (range.Value > end)
                        end = range.Value;
                }
                else
                {
                    // A gap closes the open range, adds it and its length to the total, and starts
                    // a new one.
                    if (open)
                    {
                        merged.Add(new KeyValuePair<ulong, ulong>(start, end));
                        totalBytes += end - start;
                    }
                    start = range.Key;
                    end = range.Value;
                    open = true;
                }
            }
            // The last open range is flushed after the loop; with no raw ranges the result is
            // empty and the total is 0.
            if (open)
            {
                merged.Add(new KeyValuePair<ulong, ulong>(start, end));
                totalBytes += end - start;
            }
            return merged;
        }
    }
}
