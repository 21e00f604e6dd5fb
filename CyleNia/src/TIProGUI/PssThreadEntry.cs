using System;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// One thread of a process snapshot (the native PSS_THREAD_ENTRY) as PssWalkSnapshot fills it.
    /// The field order and sizes are the native ones.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PssThreadEntry
    {
        public uint ExitStatus;
        public IntPtr TebBaseAddress;
        public uint ProcessId;
        public uint ThreadId;
        public UIntPtr AffinityMask;
        public int Priority;
        public int BasePriority;
        public IntPtr LastSyscallFirstArgument;
        public ushort LastSyscallNumber;
        public FILETIME CreateTime;
        public FILETIME ExitTime;
        public FILETIME KernelTime;
        public FILETIME UserTime;
        public IntPtr Win32StartAddress;
        public FILETIME CaptureTime;
        public uint Flags;
        public ushort SuspendCount;
        public ushort SizeOfContextRecord;
        public IntPtr ContextRecord;
    }
}
