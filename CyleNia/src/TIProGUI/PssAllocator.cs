using System;
using System.Runtime.InteropServices;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The PSS_ALLOCATOR that PssWalkMarkerCreate takes: a context and the two routines that
    /// allocate and free the walk's buffers. The field order is the native one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PssAllocator
    {
        public IntPtr Context;
        public IntPtr Alloc;
        public IntPtr Free;
    }
}
