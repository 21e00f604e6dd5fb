using System;
using System.Linq;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using DalneVia.Clients.MarketData;

namespace CyleNia.TIProGUI.PerformanceMonitorV2
{
    // The timer, the sampler and what gets sent. It samples once every
    // IntervalMilliseconds, whatever is subscribed to the monitor.

    // There is one copy of this timer in the process, not one per subscriber. The
    // sampler, the last time anything was sent and the server connection are all
    // single instances, so a second copy would duplicate both the work and the
    // sending.
    public static class PerformanceMonitorService
    {
        /// <summary>
        /// One counter of each kind for the whole process. Built once on its own
        /// thread: a PerformanceCounter takes real time to come up.
        ///
        /// CPU (total and this process) and memory (Megabytes of RAM left, and
        /// Megabytes this process is using), and GDI handles through
        /// User32.GetGuiResources.
        /// </summary>
        private static readonly ResourceSampler Sampler = new ResourceSampler();

        private static System.Windows.Forms.Timer _timer;

        private static IConnectionMaster _connectionMaster;

        /// <summary>When the last message actually went out, for the interval.</summary>
        private static DateTime _lastSent = DateTime.MinValue;

        private static DateTime _startTime;

        /// <summary>
        /// Fired on the UI thread once each sampling cycle, which is
        /// <see cref="IntervalMilliseconds"/> apart. A subscriber may close
        /// itself while handling this.
        /// </summary>
        public static event Action<PerformanceReport> Updated;

        private static PerformanceReport _latest;

        /// <summary>
        /// The report from the last cycle, for anything that was not subscribed when
        /// it was raised.
        /// </summary>
        public static PerformanceReport Latest { get { return _latest; } }

        /// <summary>When the monitoring began, for the time running line.</summary>
        public static DateTime StartTime { get { return _startTime; } }

        /// <summary>Whether the timer is running, which is to say whether the service started.</summary>
        public static bool Running { get { return _timer != null; } }

        public static void Start(IConnectionMaster connectionMaster)
        {
            // A second Start is ignored, along with its connection, so only one timer ever runs.
            if (_timer != null) return;
            _connectionMaster = connectionMaster;
            _startTime = DateTime.Now;
            // The counters and the hardware are read on their own threads.
            Sampler.Begin();
            _timer = new System.Windows.Forms.Timer { Interval = IntervalMilliseconds };
            _timer.Tick += OnTick;
            _timer.Start();
        }

        /// <summary>Stops the timer. Safe to call twice.</summary>
        public static void Stop()
        {
            System.Windows.Forms.Timer timer = _timer;
            // Cleared before stopping, so a tick already queued sees null and returns without
            // restarting.
            _timer = null;
            if (timer == null) return;
            timer.Stop();
            timer.Tick -= OnTick;
            timer.Dispose();
        }

        public const int IntervalMilliseconds = 5000;

        private static void OnTick(object sender, EventArgs e)
        {
            // Off while this runs, so a cycle that takes the whole interval is slow
            // rather than being a second one queued up behind it.
            System.Windows.Forms.Timer timer = _timer;
            if (timer == null) return;
            // Stopped so that a cycle which takes the whole interval does not have another tick
            // queued behind it.
            timer.Stop();
            try
            {
                // Before the count, every cycle, so windows in dock panels are seen.
                try { LayoutManager.Instance().MakeAllDockPanelChildWindowsVisible(); }
                catch (Exception) { }

                PerformanceReport report = Look();
                _latest = report;
                Raise(report);
                SendToServerIfDue(report);
            }
            catch (Exception)
            {
                // A failed reading must never stop the monitor: the next cycle is
                // five seconds away and the last good reading is still on screen.
            }
            finally
            {
                // In the finally so no path out of a cycle stops the timer for good.
                if (_timer != null) _timer.Start();
            }
        }

        /// <summary>
        /// One reading, counted and judged, without sending anything. Public so a
        /// plugin or a test can ask what the monitor would say right now without
        /// putting anything up.
        /// </summary>
        public static PerformanceReport Look()
        {
            // The form list is copied first, because handlers and dock code can open or close
            // forms while the count runs.
            PerformanceCounts counts = PerformanceCensus.Count(System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList());
            float totalCpu, appCpu, freeMemory, appMemory; int gdiHandles;
            // Takes the values from the previous reading, so the figures lag one cycle, about five
            // seconds.
            Sampler.Latest(out totalCpu, out appCpu, out freeMemory, out appMemory, out gdiHandles);
            Sampler.Sample();   // The next reading, taken off the UI thread.
            counts.TotalCpuPercent = totalCpu;
            counts.AppCpuPercent = appCpu;
            counts.FreeMemoryMb = freeMemory;
            counts.AppMemoryMb = appMemory;
            counts.GdiHandles = gdiHandles;
            DateTime now = DateTime.Now;
            // Before Start, the run time is measured from now, giving 0 minutes.
            counts.StartTime = _startTime == default(DateTime) ? now : _startTime;
            // Rounded to whole minutes: 90 seconds give 2 (the midpoint rounds to even).
            counts.MinutesRunning = Convert.ToInt32((now - counts.StartTime).TotalMinutes);

            // Only the default profile is scaled to the hardware.
            int factor = LineFactor();
            return PerformanceRules.Evaluate(counts, SafeMarketData(),
                type => Scaled(type, factor), now);
        }

        /// <summary>
        /// The factor the thresholds are scaled by: from the cores and installed
        /// memory under the default profile, once the hardware has been read, and
        /// 1 otherwise.
        /// </summary>
        public static int LineFactor()
        {
            // Any profile other than DEFAULT uses the thresholds as stored.
            if (GlobalDataSettings.PerformanceMonitorProfile != "DEFAULT" || !Sampler.ProfileKnown) return 1;
            return PerformanceRules.ProfileFactor(Sampler.Cores, Sampler.MemoryGb);
        }

        /// <summary>What the display shows for one line, scaled for the profile.</summary>
        public static PerformanceMonitorSetting SettingFor(string type)
        {
            return Scaled(type, LineFactor());
        }

        private static PerformanceMonitorSetting Scaled(string type, int factor)
        {
            return PerformanceRules.Scale(GlobalDataSettings.GetPerformanceMonitorSetting(type), factor);
        }

        private static void Raise(PerformanceReport report)
        {
            Action<PerformanceReport> handler = Updated;
            if (handler == null) return;
            // One subscriber throwing must not keep the rest from hearing a cycle.
            foreach (Action<PerformanceReport> single in handler.GetInvocationList().Cast<Action<PerformanceReport>>())
            {
                try { single(report); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The websocket's state, but a failed read of it cannot keep the monitor
        /// from showing one.
        /// </summary>
        private static MarketDataInfo SafeMarketData()
        {
            try { return MarketDataProbe == null ? MarketDataInfo.NotInUse : MarketDataProbe(); }
            catch (Exception) { return MarketDataInfo.NotInUse; }
        }

        /// <summary>
        /// Replaceable so a test can report a market data state without opening
        /// a connection.
        /// </summary>
        public static Func<MarketDataInfo> MarketDataProbe = ProbeMarketData;

        private static MarketDataInfo ProbeMarketData()
        {
            if (!MarketDataClient.Created) return MarketDataInfo.NotInUse;
            MarketDataClient client = MarketDataClient.Instance;
            if (!client.Connected) return new MarketDataInfo(MarketDataState.Disconnected, client.SubscriptionCount,
                client.MessageCount, client.Status, TimeSpan.Zero);
            TimeSpan since = client.SinceLastMessage;
            // Connected but with no message for 60 seconds or more counts as stale; 59.9 seconds
            // is still healthy.
            return new MarketDataInfo(since.TotalSeconds < 60 ? MarketDataState.Live : MarketDataState.Quiet,
                client.SubscriptionCount, client.MessageCount, client.Status, since);
        }

        /// <summary>The websocket client's own window, when the client exists.</summary>
        public static void ShowMarketDataWindow()
        {
            try
            {
                if (MarketDataClient.Created) MarketDataClient.Instance.Show();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Sends the report to the server when the user has turned sending on, the
        /// interval has passed, a threshold was exceeded at the level the user chose,
        /// and there is a connection to send it on.
        /// </summary>
        private static void SendToServerIfDue(PerformanceReport report)
        {
            if (!GlobalDataSettings.SendPerformanceDataToServer) return;
            int seconds = GlobalDataSettings.SendPerformanceDataSeconds;      // What the user set, in seconds.
            if (seconds <= 0) return;            // 0 turns it off, and must never read as "every cycle".
            // _lastSent starts at MinValue, so the first report that qualifies goes out at once.
            if ((DateTime.Now - _lastSent).TotalSeconds < seconds) return;
            // Only abnormal samples go out, and only once a threshold is crossed.
            if (string.IsNullOrEmpty(report.ExceededField)) return;
            // Checked after the cheaper tests above, and only when some field exceeded its
            // threshold.
            if (!PerformanceRules.SendThresholdMet(GlobalDataSettings.SendPerformanceDataThreshold, report.Worst)) return;
            // Nothing to send it on, which is the case before the connection has
            // been handed over.
            if (_connectionMaster == null) return;
            // A default profile's numbers are read from the hardware, so until that
            // reading has come back there is nothing true to send.
            if (GlobalDataSettings.PerformanceMonitorProfile == "DEFAULT" && !Sampler.ProfileKnown) return;

            _connectionMaster.SendManager.SendMessage(BuildServerMessage(report));
            // Set only after a send that did not throw; a throw leaves it as it was, so the next
            // cycle tries again.
            _lastSent = DateTime.Now;
        }

        /// <summary>
        /// The body that goes to the server: the status and every counter the
        /// monitor works from, under the names the server stores them with.
        /// Public so the test can look at what would be sent without a connection.
        ///
        /// Windows, grids and rows are each sent on their own. "exceeded_field" and
        /// "exceeded_threshold" say what crossed the lines.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, byte[]> BuildServerMessage(PerformanceReport report)
        {
            PerformanceCounts c = report.Counts;
            return TalkWithServer.CreateMessage(
                "command", "performance_monitor_message",
                "version", GuiEnvironment.GetProgramVersionId(),
                "status", PerformanceRules.StatusWord(report.Worst),
                "charts", c.Charts,
                "alerts", c.Alerts.Windows, "alert_grids", c.Alerts.Grids, "alert_rows", c.Alerts.Rows,
                "price_alerts", c.PriceAlerts.Windows, "price_alert_grids", c.PriceAlerts.Grids, "price_alert_rows", c.PriceAlerts.Rows,
                "top_lists", c.TopLists.Windows, "top_list_grids", c.TopLists.Grids, "top_list_rows", c.TopLists.Rows,
                "brokerage_plus", c.BrokeragePlus.Windows, "brokerage_plus_grids", c.BrokeragePlus.Grids, "brokerage_plus_rows", c.BrokeragePlus.Rows,
                "ssws", c.SingleStocks.Windows, "ssw_grids", c.SingleStocks.Grids, "ssw_rows", c.SingleStocks.Rows,
                "symbol_links", c.SymbolLinks,
                "pinned_windows", c.PinnedWindows,
                "minimized_windows", c.MinimizedWindows,
                "dock_panel_windows", c.DockPanelWindows,
                "docked_windows", c.DockedWindows,
                "total_cpu_usage", Convert.ToDouble(c.TotalCpuPercent),
                "app_cpu_usage", Convert.ToDouble(c.AppCpuPercent),
                "total_memory_usage", Convert.ToDouble(c.FreeMemoryMb),
                "app_memory_usage", Convert.ToDouble(c.AppMemoryMb),
                "time_running_minutes", c.MinutesRunning,
                "gdi_handles", c.GdiHandles,
                "exceeded_field", report.ExceededField,
                "exceeded_threshold", report.ExceededThreshold);
        }

        /// <summary>
        /// Opens the web page behind one line, passing which line and the
        /// thresholds in force. Silent while there is nothing to open to.
        /// </summary>
        public static void OpenInfoLink(PerformanceMonitorSetting setting)
        {
            string address = InfoAddress(setting);
            if (address == null) return;
            try { System.Diagnostics.Process.Start(address); }
            catch (Exception) { }
        }

        /// <summary>The page a line points at, or null when it points at none.</summary>
        public static string InfoAddress(PerformanceMonitorSetting setting)
        {
            if (setting == null || string.IsNullOrEmpty(setting.InfoURL)) return null;
            // Values are appended without URL encoding, so the type must not contain characters
            // that would need it.
            return setting.InfoURL
                + "?Type=" + setting.Type
                + "&WarningThreshold=" + setting.WarningThreshold
                + "&CriticalThreshold=" + setting.CriticalThreshold
                + "&GridsWarningThreshold=" + setting.GridsWarningThreshold
                + "&GridsCriticalThreshold=" + setting.GridsCriticalThreshold
                + "&RowsWarningThreshold=" + setting.RowsWarningThreshold
                + "&RowsCriticalThreshold=" + setting.RowsCriticalThreshold;
        }
    }
}
