using System;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace CyleNia.TIProGUI.PerformanceMonitorV2
{
    /// <summary>
    /// Reads CPU, memory and GDI handle counts off the UI thread and keeps the
    /// last reading for the monitor to pick up. Also reads the number of cores and
    /// the installed memory once, for the default profile.
    /// </summary>
    internal sealed class ResourceSampler
    {
        private PerformanceCounter _totalCpu;
        private PerformanceCounter _appCpu;
        private PerformanceCounter _freeMemory;
        private PerformanceCounter _appMemory;

        /// <summary>1 while a reading is running, so readings never pile up.</summary>
        private int _reading;

        private volatile float _totalCpuPercent;
        private volatile float _appCpuPercent;
        private volatile float _freeMemoryMb;
        private volatile float _appMemoryMb;
        private volatile int _gdiHandles;
        private volatile int _cores;
        private double _memoryGb;
        private volatile bool _profileKnown;

        private readonly object _readLock = new object();

        /// <summary>
        /// Flag 0 asks for the GDI object count of the process.
        /// </summary>
        [DllImport("User32", EntryPoint = "GetGuiResources")]
        private static extern int GetGuiResources(IntPtr hProcess, int uiFlags);

        /// <summary>The values from the last reading that finished.</summary>
        public void Latest(out float totalCpu, out float appCpu, out float freeMemoryMb, out float appMemoryMb, out int gdiHandles)
        {
            totalCpu = _totalCpuPercent;
            appCpu = _appCpuPercent;
            freeMemoryMb = _freeMemoryMb;
            appMemoryMb = _appMemoryMb;
            gdiHandles = _gdiHandles;
        }

        /// <summary>True once the cores and installed memory have been read.</summary>
        public bool ProfileKnown { get { return _profileKnown; } }

        public int Cores { get { return _cores; } }

        /// <summary>Installed memory in gigabytes, or 0 when it could not be read.</summary>
        public double MemoryGb { get { return _memoryGb; } }

        /// <summary>
        /// Creates the counters and reads the hardware, each on its own thread,
        /// since a PerformanceCounter takes real time to come up.
        /// </summary>
        public void Begin()
        {
            // Both tasks are started without waiting, so Begin returns at once; until each
            // finishes, readings stay at 0 and ProfileKnown is false.
            Task.Run(() =>
            {
                try
                {
                    string processName;
                    using (Process process = Process.GetCurrentProcess())
                        processName = process.ProcessName;
                    // Counters are created per instance name; if creation throws, the fields after
                    // it stay null and ReadNow skips them.
                    _totalCpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                    _appCpu = new PerformanceCounter("Process", "% Processor Time", processName);
                    _freeMemory = new PerformanceCounter("Memory", "Available MBytes");
                    _appMemory = new PerformanceCounter("Process", "Working Set", processName);
                    // The first NextValue of a CPU counter reads 0, so this primes it and the
                    // following Sample gives a real figure.
                    ReadNow();
                }
                catch (Exception) { }
            });
            Task.Run(() =>
            {
                // Core count is set even when the memory query fails.
                _cores = Environment.ProcessorCount;
                try
                {
                    ulong capacity = 0;
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory"))
                    using (ManagementObjectCollection modules = searcher.Get())
                    {
                        foreach (ManagementBaseObject module in modules)
                        {
                            // Capacity is in bytes per memory module; summed over modules, two 8
                            // GB modules give 17179869184.
                            capacity += Convert.ToUInt64(module.Properties["Capacity"].Value);
                            module.Dispose();
                        }
                    }
                    // 1073741824 is 2^30, so 17179869184 bytes become 16.00 GB, rounded to two
                    // places.
                    _memoryGb = Math.Round(Convert.ToDouble(capacity) / 1073741824.0, 2);
                }
                catch (Exception)
                {
                    _memoryGb = 0;
                }
                // Set even after a failed read, with MemoryGb at 0, so callers do not wait forever
                // for the profile.
                _profileKnown = true;
            });
        }

        /// <summary>Starts the next reading on another thread, unless one is already running.</summary>
        public void Sample()
        {
            // Only one reading runs at a time; a tick that arrives while one is still running
            // starts nothing.
            if (Interlocked.CompareExchange(ref _reading, 1, 0) != 0) return;
            Task.Run(() =>
            {
                try { ReadNow(); }
                finally { Interlocked.Exchange(ref _reading, 0); }
            });
        }

        private void ReadNow()
        {
            // Also taken by the priming read in Begin, which can overlap a Sample.
            lock (_readLock)
            {
                if (_totalCpu != null)
                {
                    try { _totalCpuPercent = _totalCpu.NextValue(); }
                    catch (Exception) { }
                }
                if (_appCpu != null)
                {
                    try { _appCpuPercent = _appCpu.NextValue(); }
                    catch (Exception) { }
                }
                if (_freeMemory != null)
                {
                    try { _freeMemoryMb = _freeMemory.NextValue(); }
                    catch (Exception) { }
                }
                if (_appMemory != null)
                {
                    // Working Set is in bytes and divided by 10^6, so 250,000,000 bytes read as
                    // 250 MB in decimal units.
                    try { _appMemoryMb = _appMemory.NextValue() / 1000000f; }
                    catch (Exception) { }
                }
                try
                {
                    using (Process process = Process.GetCurrentProcess())
                        _gdiHandles = GetGuiResources(process.Handle, 0);
                }
                catch (Exception) { }
            }
        }
    }
}
