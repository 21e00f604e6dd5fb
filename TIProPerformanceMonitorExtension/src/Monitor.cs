using System;
using System.Diagnostics;
using System.Windows.Forms;
using CyleNia.Extensions;

namespace TIProPerformanceMonitorExtension
{
    /// <summary>
    /// The Performance Monitor's shared state: the host program, the small read-out the host shows in its
    /// status strip, and the timer that samples this process once a second for it and for the monitor form.
    /// </summary>
    public static class Monitor
    {
        public static IMainProgram MainProgram { get; set; }

        private static Label _monitorControl;
        public static Control MonitorControl
        {
            get
            {
                if (null == _monitorControl)
                    _monitorControl = new Label { AutoSize = true, Text = "CPU --  Mem --" };
                return _monitorControl;
            }
        }

        /// <summary>The newest sample: processor use in percent of one core, and the working set in MB.</summary>
        public static double CpuPercent { get; private set; }
        public static double MemoryMB { get; private set; }
        public static event Action Sampled;

        private static Timer _timer;
        private static TimeSpan _lastCpu;
        private static DateTime _lastSample;

        public static void StartTimer()
        {
            if (null != _timer)
                return;
            Process process = Process.GetCurrentProcess();
            _lastCpu = process.TotalProcessorTime;
            _lastSample = DateTime.UtcNow;
            _timer = new Timer { Interval = 1000 };
            _timer.Tick += (sender, e) => Sample();
            _timer.Start();
        }

        private static void Sample()
        {
            Process process = Process.GetCurrentProcess();
            DateTime now = DateTime.UtcNow;
            TimeSpan cpu = process.TotalProcessorTime;
            double elapsed = (now - _lastSample).TotalMilliseconds;
            CpuPercent = elapsed > 0 ? 100.0 * (cpu - _lastCpu).TotalMilliseconds / elapsed : 0;
            MemoryMB = process.WorkingSet64 / (1024.0 * 1024.0);
            _lastCpu = cpu;
            _lastSample = now;
            MonitorControl.Text = string.Format("CPU {0:0}%  Mem {1:0} MB", CpuPercent, MemoryMB);
            Sampled?.Invoke();
        }

        private static MonitorForm _monitorForm;
        public static void ShowMonitorForm()
        {
            if (null == _monitorForm || _monitorForm.IsDisposed)
                _monitorForm = new MonitorForm();
            _monitorForm.Show();
            _monitorForm.BringToFront();
        }
    }
}
