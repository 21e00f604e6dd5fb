/*
 * Sets up the process-wide Chromium runtime, hands out browser controls and later tears them down.
 * InitializeChromium reads the static flags, may kill leftover subprocesses and remove profile
 * locks, writes a startup marker file, builds CefSettings (log file, GPU switches from defaults
 * plus XML config) and calls Cef.Initialize. If that fails, it shows a message assembled from
 * dependency, version and architecture checks. It then wires a disposal timer, an application-exit
 * hook and a five-minute resource log. The Request methods create browsers that get a
 * zoom-blocking script on each main-frame load, RequestBrowserDisposal queues them for disposal on
 * a later timer tick, and CloseChromium stops the timers and shuts the runtime down.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CyleNia;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.XML;
using CyleNia.TIProGUI;
using static CyleNia.TIProGUI.GuiEnvironment;

namespace CyleNia.TIProGUI {
    public static class BrowserManager {

        /// <summary>
        /// Flag values passed as uiFlags to GetGuiResources to choose which per-process object
        /// count it returns; only LogMemoryUsage uses them.
        /// </summary>
        private const uint GR_GDIOBJECTS = 0; // GDI object count
        private const uint GR_USEROBJECTS = 1; // USER object count

        /// <summary>
        /// Win32 call that returns the number of GDI or USER objects currently held by the given
        /// process handle.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetGuiResources(IntPtr hProcess, uint uiFlags);

        /// <summary>
        /// Set before InitializeChromium; the crash-recovery step also forces it on when a previous
        /// startup left its marker file behind.
        /// </summary>
        public static bool CefSharpDisableGPU { get; set; }
        /// <summary>
        /// When true, InitializeChromium returns before any setup and both Request methods return
        /// null, so callers must cope with having no browser.
        /// </summary>
        public static bool CefSharpDisabled { get; set; }
        public static bool CefSharpCleanOnStartup { get; set; }

        public static void InitializeChromium() {
            try {
                // Returning here also skips registering the disposal and memory timers.
                if (CefSharpDisabled) {
                    SupportUploadLogger.Log("BrowserManager.InitializeChromium — CefSharpDisabled set, returning early");
                    return;
                }

                if (CefSharpCleanOnStartup) {
                    SupportUploadLogger.Log("BrowserManager.InitializeChromium — CEFSHARP_CLEAN flag set, running KillingOrphanedProcessAndCleanDataDirectories...");
                    KillingOrphanedProcessAndCleanDataDirectories();
                }

                // Must run before the CefSharpDisableGPU check below, because it can set that
                // flag; the marker it writes stays on disk until RemoveCefStartupTmpFlag runs
                // after Cef.Initialize returns.
                ApplyCefCrashRecoveryAndCreateStartupTmpFlag();

                const string CEF_LOG_DIR = "robotlogs";
                const string CEF_LOG_FILE_PREFIX = "cef_log";

                var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
                // Gives each run its own file, e.g.
                // robotlogs\cef_log_<yyyy-MM-dd_HHmmss>_<pid>.log under the data directory, so
                // concurrent instances do not share a log.
                var logFile = Path.Combine(GuiEnvironment.DataDirectory, CEF_LOG_DIR, $"{CEF_LOG_FILE_PREFIX}_{timestamp}_{Process.GetCurrentProcess().Id}.log");
                // Runs before CEF creates the new file, so only earlier runs' logs can be purged.
                PurgeOldCefLogs(Path.GetDirectoryName(logFile));

                var settings = new CefSharp.WinForms.CefSettings { LogSeverity = CefSharp.LogSeverity.Error, LogFile = logFile };
                SupportUploadLogger.Log($"BrowserManager.InitializeChromium — cef log path: {logFile}");

                SupportUploadLogger.Log("BrowserManager.InitializeChromium — calling GpuChecker.IsIntelArcPresent...");
                // A name match sets the shared GuiEnvironment switch directly rather than
                // CefSharpDisableGPU, so the DisableGPU value logged before Cef.Initialize can
                // read False even when the GPU switches were added.
                if (GpuChecker.IsIntelArcPresent(out string gpuName, out string driverVersion)) {
                    SupportUploadLogger.Log($"BrowserManager.InitializeChromium — Intel Arc detected: {gpuName}, Driver Version: {driverVersion}");
                    GuiEnvironment.CefSharpDisableBrowserGPUAcceleration = true;
                }

                var osBuild = Environment.OSVersion.Version.Build;
                // Only logged for diagnostics; the build number does not change any setting.
                if (osBuild >= 26100) {
                    SupportUploadLogger.Log($"BrowserManager.InitializeChromium — Windows 11 24H2+ detected (build {osBuild}) ...");
                }

                CheckAndLogForKnownWindowsUpdateIssues();

                //Disable GPU feature
                if (CefSharpDisableGPU) {
                    SupportUploadLogger.Log("BrowserManager.InitializeChromium — CefSharpDisableGPU set, disabling GPU acceleration...");
                    GuiEnvironment.CefSharpDisableBrowserGPUAcceleration = true;
                }


                // The switch may come from existing configuration, GPU detection, the user flag,
                // or crash recovery through CefSharpDisableGPU.
                if (GuiEnvironment.CefSharpDisableBrowserGPUAcceleration) {
                    AddCefSharpDisableBrowserGPUAccelerationSettingArgs(settings);
                }

                if (GuiEnvironment.CefSharpVerboseLoggingEnabled) {
                    settings.LogSeverity = CefSharp.LogSeverity.Verbose;
                    SupportUploadLogger.Log("BrowserManager.InitializeChromium — verbose CEF logging enabled");
                }

                // Makes window.gc() callable from page scripts.
                settings.JavascriptFlags = "--expose-gc";
                CefSharpSettings.ConcurrentTaskExecution = true;
                CefSharpSettings.SubprocessExitIfParentProcessClosed = true;
                CefSharpSettings.WcfEnabled = true;

                SupportUploadLogger.Log($"BrowserManager.InitializeChromium — CEF init starting, OS build: {osBuild}, DisableGPU: {CefSharpDisableGPU}");
                SupportUploadLogger.Log("BrowserManager.InitializeChromium — calling Cef.Initialize...");
                // With performDependencyCheck, CefSharp checks its required files before starting;
                // a false result means the runtime did not start and browsers will not work.
                bool success = Cef.Initialize(settings, performDependencyCheck: true, browserProcessHandler: null);
                // Deleting the marker as soon as Initialize returns, success or not, means only a
                // crash or kill during Initialize leaves it for the next startup to detect.
                RemoveCefStartupTmpFlag();
                SupportUploadLogger.Log($"BrowserManager.InitializeChromium — Cef.Initialize returned (success={success})");

                if (!success) {
                    var exitCode = Cef.GetExitCode();
                    SupportUploadLogger.Log($"BrowserManager.InitializeChromium — Cef.Initialize failed, exit code: {exitCode} ({GetCefExitCodeDescription(exitCode)})");
                    // The message starts with the configured text, gets a blank line only when
                    // that text is non-empty, and then has the dependency report appended.
                    var cefSharpInitializedFailedErrorMessage = GuiEnvironment.CefSharpInitializedFailedErrorMessage;
                    if (!string.IsNullOrEmpty(cefSharpInitializedFailedErrorMessage)) {
                        cefSharpInitializedFailedErrorMessage += Environment.NewLine + Environment.NewLine;
                    }


                    var cefSharpDependentsMessage = AttemptToCefSharpDepdencies();

                    if (cefSharpDependentsMessage.HasValue()) {
                        cefSharpInitializedFailedErrorMessage += Environment.NewLine + cefSharpDependentsMessage;
                    }

                    var ex = new ApplicationException(cefSharpInitializedFailedErrorMessage);
                    SupportUploadLogger.LogError(cefSharpInitializedFailedErrorMessage, ex);
                    MessageBox.Show(cefSharpInitializedFailedErrorMessage, "CefSharp brower Initialization Fail", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                }

                // Reached on both success and failure, so the timers and exit hook are wired
                // either way.
                SupportUploadLogger.Log("BrowserManager.InitializeChromium — initialization complete, registering timers");
                _removeBrowsersTimer.Tick += _removeBrowsersTimer_Tick;
                Application.ApplicationExit += Application_ApplicationExit;

                _memoryLogTimer.Tick += _memoryLogTimer_Tick;
                _memoryLogTimer.Start();
            } catch (Exception ex) {
                SupportUploadLogger.LogError($"BrowserManager.InitializeChromium — unexpected exception: {ex.Message}", ex);
            }
        }

        private static void CheckAndLogForKnownWindowsUpdateIssues() {
            var installedKBs = GetInstalledKBs();
            // GetInstalledKBs uses a case-insensitive set, so hotfix IDs match regardless of
            // letter case; an empty set from a failed query just logs nothing.
            if (installedKBs.Contains("KB5082417")) {
                SupportUploadLogger.Log("Detected Windows Update KB5082417 (NET Framework Security Update) - may contribute to CefSharp crash");
            }

            if (installedKBs.Contains("KB5083769")) {
                SupportUploadLogger.Log("Detected Windows Update KB5083769 (Security Update (26200.8246)) - may contribute to CefSharp crash");
            }
        }

        private static void AddCefSharpDisableBrowserGPUAccelerationSettingArgs(CefSharp.WinForms.CefSettings settings) {
            // Default GPU-related command-line switches; the XML node below can change their
            // values or add more.
            var defaultCefSharpCommandLineSettings = new Dictionary<string, string>() { { "disable-gpu-compositing", "1" }, { "disable-d3d11", "1" }, { "disable-accelerated-video-decode", "1" } };
            // Takes the first matching config node; if none exists, FirstOrDefault gives null and
            // the defaults are used unchanged.
            var cefSharpCommandLineSettingsConfig = GuiEnvironment.XmlConfig.Node("CEF_SHARP_DISABLE_BROWSER_GPU_ACCELERATION").FirstOrDefault();
            PopulateCefSharpSettingArgsFromXmlConfigs(defaultCefSharpCommandLineSettings, cefSharpCommandLineSettingsConfig);
            AddCefSharpSettingArgs(settings, defaultCefSharpCommandLineSettings);
        }

        private static void PopulateCefSharpSettingArgsFromXmlConfigs(Dictionary<string, string> settings, System.Xml.XmlNode xmlConfigs) {
            if (xmlConfigs == null || xmlConfigs.ChildNodes == null || xmlConfigs.ChildNodes.Count == 0) {
                return;
            }

            // Each child supplies a KEY/VALUE pair: a child with KEY disable-d3d11 and VALUE 0
            // replaces the default 1, and an unknown key is added; a later duplicate key
            // overwrites an earlier one.
            foreach (System.Xml.XmlNode node in xmlConfigs.ChildNodes) {
                var key = node.Property("KEY", "");
                var value = node.Property("VALUE", "");
                if (settings.ContainsKey(key)) {
                    settings[key] = value;
                } else {
                    settings.Add(key, value);
                }
            }
        }


        private static void AddCefSharpSettingArgs(CefSharp.WinForms.CefSettings settings, Dictionary<string, string> commandLineSettings) {
            foreach (var setting in commandLineSettings) {
                settings.CefCommandLineArgs.Add(setting.Key, setting.Value);
            }
        }

        private static string AttemptToCefSharpDepdencies() {
            // Joins the file/version report and the architecture report; the result is empty when
            // neither finds a problem.
            return CheckMissingDependencyFilesAndMismatchedVersions() + CheckOsArchitecture();

        }

        private static string CheckMissingDependencyFilesAndMismatchedVersions() {
            string cefSharpDependencyMessage = string.Empty;

            // Each file is looked up in the application's base directory and then compared against
            // Cef.CefSharpVersion.
            string[] filesToVerify = new string[] { "libcef.dll", "CefSharp.dll", "CefSharp.BrowserSubprocess.exe" };
            string assemblyPath = AppDomain.CurrentDomain.BaseDirectory;

            foreach (var fileToCheck in filesToVerify) {
                var depdencyFile = Path.Combine(assemblyPath, fileToCheck);
                if (!File.Exists(depdencyFile)) {
                    cefSharpDependencyMessage += "Missing dependency file: " + fileToCheck + ". " + Environment.NewLine;
                    var ex = new Exception(cefSharpDependencyMessage);
                    SupportUploadLogger.LogError(cefSharpDependencyMessage, ex);
                }

                // The version comparison runs for every listed file, and its text is appended
                // after any missing-file line.
                cefSharpDependencyMessage += CheckMismatchedVersions(depdencyFile, fileToCheck);
            }
            return cefSharpDependencyMessage;
        }

        private static string CheckMismatchedVersions(string filePath, string fileName) {
            string cefSharpVersionMismatchMessage = string.Empty;
            try {
                FileVersionInfo autoMapperInfo = FileVersionInfo.GetVersionInfo(filePath);
                // Both sides go through NormalizeVersion so the same four-part form is compared;
                // any read error is reported as text rather than thrown.
                string cefSharpVersion = NormalizeVersion(Cef.CefSharpVersion);
                string dependencyVersion = NormalizeVersion(($"{autoMapperInfo.FileMajorPart}.{autoMapperInfo.FileMinorPart}.{autoMapperInfo.FileBuildPart}.{autoMapperInfo.FilePrivatePart}"));

                if (autoMapperInfo != null && !cefSharpVersion.Equals(dependencyVersion)) {
                    cefSharpVersionMismatchMessage = $"Missing Dependency file: {fileName} FileVersion: {dependencyVersion}, CefVersion: {cefSharpVersion} " + Environment.NewLine;
                    var ex = new Exception(cefSharpVersionMismatchMessage);
                    SupportUploadLogger.LogError(cefSharpVersionMismatchMessage, ex);
                }
            } catch (Exception ex) {
                cefSharpVersionMismatchMessage = $"Error reading dependency version for {fileName}: {ex.Message}";
                SupportUploadLogger.LogError(cefSharpVersionMismatchMessage, ex);
            }
            return cefSharpVersionMismatchMessage;
        }

        private static string CheckOsArchitecture() {
            string cefSharpOsMessage = string.Empty;
            try {
                // Lower-casing and a substring test match both Arm and Arm64 values of
                // OSArchitecture.
                if (RuntimeInformation.OSArchitecture.ToString().ToLower().Trim().Contains("arm")) {
                    cefSharpOsMessage = "Cef.Initialize falied most likely due to failing dependency check. ARM is not supported with .Net 4.8.";
                    var ex = new Exception(cefSharpOsMessage);
                    SupportUploadLogger.LogError(ex.Message, ex);
                }
            } catch (Exception ex) {
                SupportUploadLogger.LogError(ex.Message, ex);
            }

            return cefSharpOsMessage;
        }

        private static string NormalizeVersion(string version) {
            if (string.IsNullOrEmpty(version)) return string.Empty;

            String[] splitVersions = version.Split('.');
            if (splitVersions.Length < 0) return string.Empty;

            string normalizedVersion = string.Empty;
            foreach (string str in splitVersions) {
                if (!string.IsNullOrEmpty(normalizedVersion)) {
                    normalizedVersion += ".";
                }

                int num;
                if (int.TryParse(str, out num)) {
                    if (num < 10) num *= 10;
                    normalizedVersion += num;
                } else {
                    normalizedVersion += str;
                }
            }
            return normalizedVersion;
        }

        /// <summary>
        /// Marker file in the data directory whose presence, not its content, signals an unfinished
        /// CEF startup.
        /// </summary>
        private static string CefStartupFlagTmpFile => Path.Combine(GuiEnvironment.DataDirectory, "cef_startup.tmp");

        private static void ApplyCefCrashRecoveryAndCreateStartupTmpFlag() {
            // A leftover marker means the previous run did not get past Cef.Initialize, so this
            // run turns GPU off and clears processes and locks before trying again.
            if (File.Exists(CefStartupFlagTmpFile)) {
                SupportUploadLogger.Log("BrowserManager.ApplyCefCrashRecoveryAndCreateStartupTmpFlag — Previous CEF startup crashed, disabling GPU automatically");
                CefSharpDisableGPU = true;
                SupportUploadLogger.Log("BrowserManager.ApplyCefCrashRecoveryAndCreateStartupTmpFlag — running KillingOrphanedProcessAndCleanDataDirectories...");
                KillingOrphanedProcessAndCleanDataDirectories();
                File.Delete(CefStartupFlagTmpFile);
            }
            // Recreated on every start; the timestamp inside is only informational.
            File.WriteAllText(CefStartupFlagTmpFile, DateTime.Now.ToString());
        }

        private static void RemoveCefStartupTmpFlag() {
            try {
                File.Delete(CefStartupFlagTmpFile);
            } catch (Exception ex) {
                SupportUploadLogger.LogError($"BrowserManager.RemoveCefStartupTmpFlag — could not delete {CefStartupFlagTmpFile}: {ex.Message}", ex);
            }
        }

        private static void KillingOrphanedProcessAndCleanDataDirectories() {
            // CefSharp.BrowserSubprocess uses process name; find and kill any that belong to this
            // application's directory — these are the ones that hold the CEF profile lock.
            // Other browser-based apps are not affected because their subprocesses run from their
            // own installation directories.
            var appDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CefSharp.BrowserSubprocess.exe");
            // Matches by process name, then by full executable path below, so only subprocesses
            // started from this application's folder are killed.
            foreach (var proc in Process.GetProcessesByName("CefSharp.BrowserSubprocess")) {
                try {
                    // Reading MainModule can throw for processes this one cannot inspect; the
                    // catch below skips those.
                    if (string.Equals(proc.MainModule?.FileName ?? string.Empty, appDir, StringComparison.OrdinalIgnoreCase)) {
                        SupportUploadLogger.Log($"BrowserManager.KillingOrphanedProcessAndCleanDataDirectories — Killing orphaned CefSharp.BrowserSubprocess PID {proc.Id}");
                        proc.Kill();
                    }
                } catch {
                    // Protected or already-exited processes — safe to ignore.
                }
            }

            // Remove stale profile lock files left behind by the killed process.
            var maybeStaleLockDirs = new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CEF", "User Data"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CefSharp", "Cache")
            };
            foreach (var dir in maybeStaleLockDirs) {
                try {
                    // Only the SingletonLock file is removed; the rest of each profile directory
                    // is left in place.
                    var lockFile = Path.Combine(dir, "SingletonLock");
                    if (File.Exists(lockFile)) {
                        SupportUploadLogger.Log($"BrowserManager.KillingOrphanedProcessAndCleanDataDirectories — Removing stale CEF SingletonLock: {lockFile}");
                        File.Delete(lockFile);
                    }
                } catch (Exception ex) {
                    SupportUploadLogger.LogError($"BrowserManager.KillingOrphanedProcessAndCleanDataDirectories — Error removing stale CEF lock in {dir}: {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// Maps a few CEF exit codes to readable text for the failure log; any other code reads as
        /// unknown.
        /// </summary>
        private static string GetCefExitCodeDescription(int exitCode) {
            switch (exitCode) {
                case 4: return "GpuDeadOnArrival — GPU process failed to start; try CEFSHARP_DISABLEGPU";
                case 21: return "ProfileInUse — CEF profile directory locked by another process";
                case 24: return "NormalExitProcessNotified — another instance already owns the CEF cache";
                case 34: return "GpuExitOnContextLost — GPU device was reset; try CEFSHARP_DISABLEGPU";
                default: return "unknown";
            }
        }

        /// <summary>
        /// Browsers waiting to be disposed; filled by RequestBrowserDisposal and drained on the UI
        /// timer tick.
        /// </summary>
        static Queue<ChromiumWebBrowser> _webBrowsersRemoval = new Queue<ChromiumWebBrowser>();
        /// <summary>
        /// A Windows Forms timer, so its Tick, and therefore disposal, runs on the UI thread about
        /// half a second after queuing.
        /// </summary>
        static System.Windows.Forms.Timer _removeBrowsersTimer = new System.Windows.Forms.Timer { Interval = 500 };
        /// <summary>
        /// Set once ApplicationExit fires; after that, new disposal requests are ignored and
        /// draining stops, leaving queued browsers to process shutdown.
        /// </summary>
        static bool _appIsClosing = false;
        /// <summary>
        /// 300000 ms gives one resource log line every five minutes.
        /// </summary>
        static readonly Timer _memoryLogTimer = new Timer { Interval = 300000 }; // 5 minutes
        /// <summary>
        /// Captured when the class is first used, so uptime in the log is measured from then.
        /// </summary>
        static readonly DateTime _startedAt = DateTime.Now;

        private static void Application_ApplicationExit(object sender, EventArgs e) {
            _appIsClosing = true;
        }

        /// <summary>
        /// crearte an instance of chromium browser
        /// </summary>
        /// <param name="url"></param>
        /// <returns>Returns null if initialization of Chromium webbrowser or setting of the CefOption failed</returns>
        public static ChromiumWebBrowser RequestChromiumWebBrowser(string url) {
            try {
                if (CefSharpDisabled) {
                    return null;
                }

                // Passing null for the request context uses the global context.
                var chromiumWebBrowser = new ChromiumWebBrowser(url, null);

                // The handler is removed again in DisposeBrowsers before each browser is disposed.
                chromiumWebBrowser.FrameLoadEnd += OnBrowserFrameLoadEnd;

                return chromiumWebBrowser;
            } catch (Exception e) {
                SupportUploadLogger.LogError(e.Message, e);
            }
            return null;
        }

        /// <summary>
        /// Same as RequestChromiumWebBrowser but builds the chart subclass, which ignores
        /// non-positive resize sizes.
        /// </summary>
        public static ChromiumWebBrowser RequestChartChromiumWebBrowser(string url) {
            try {
                if (CefSharpDisabled) {
                    return null;
                }

                var chromiumWebBrowser = new ChartChromiumWebBrowser(url, null);

                chromiumWebBrowser.FrameLoadEnd += OnBrowserFrameLoadEnd;

                return chromiumWebBrowser;
            } catch (Exception e) {
                SupportUploadLogger.LogError(e.Message, e);
            }
            return null;
        }

        public static void CloseChromium() {
            if (_removeBrowsersTimer.Enabled) {
                _removeBrowsersTimer.Stop();
            }
            // Unhooking after stopping keeps any later tick from disposing browsers or logging
            // after Cef.Shutdown.
            _removeBrowsersTimer.Tick -= _removeBrowsersTimer_Tick;

            if (_memoryLogTimer.Enabled) {
                _memoryLogTimer.Stop();
            }
            _memoryLogTimer.Tick -= _memoryLogTimer_Tick;

            // Logged before Shutdown so the final counts include the still-running CEF
            // subprocesses.
            LogMemoryUsage("shutdown");
            Cef.Shutdown();
        }

        private static void _memoryLogTimer_Tick(object sender, EventArgs e) {
            LogMemoryUsage("heartbeat");
        }

        private static void LogMemoryUsage(string reason) {
            try {
                var proc = Process.GetCurrentProcess();
                // Counts every process with this name on the machine, including those of other
                // applications.
                int cefChildCount = Process.GetProcessesByName("CefSharp.BrowserSubprocess").Length;
                int uptimeMinutes = (int)(DateTime.Now - _startedAt).TotalMinutes;
                uint gdiCount = GetGuiResources(proc.Handle, GR_GDIOBJECTS);
                uint userCount = GetGuiResources(proc.Handle, GR_USEROBJECTS);
                // Byte sizes use integer division by 1048576, so 157286400 bytes is logged as
                // 150MB.
                SupportUploadLogger.Log(
                    $"BrowserManager.LogMemoryUsage ({reason}) — gdi {gdiCount}, user {userCount}, " +
                    $"uptime {uptimeMinutes}m, working set {proc.WorkingSet64 / 1048576}MB, " +
                    $"private {proc.PrivateMemorySize64 / 1048576}MB, handles {proc.HandleCount}, " +
                    $"threads {proc.Threads.Count}, cef subprocesses {cefChildCount}, " +
                    $"pending disposal {_webBrowsersRemoval.Count}");
            } catch (Exception ex) {
                SupportUploadLogger.LogError($"BrowserManager.LogMemoryUsage — {ex.Message}", ex);
            }
        }

        private static void PurgeOldCefLogs(string logDirectory) {
            try {
                if (!Directory.Exists(logDirectory)) return;
                // Files whose last write is more than 14 days before now are deleted; the pattern
                // matches the name built in InitializeChromium.
                var cutoff = DateTime.Now.AddDays(-14);
                foreach (var file in Directory.GetFiles(logDirectory, "cef_log_*.log")) {
                    if (File.GetLastWriteTime(file) < cutoff) File.Delete(file);
                }
            } catch (Exception ex) {
                SupportUploadLogger.LogError($"BrowserManager.PurgeOldCefLogs — {ex.Message}", ex);
            }
        }

        public static void RequestBrowserDisposal(ChromiumWebBrowser chromiumWebBrowser) {
            if (_appIsClosing) {
                return;
            }
            // Queuing defers Dispose out of the caller's own stack to a later UI-thread tick.
            _webBrowsersRemoval.Enqueue(chromiumWebBrowser);
            // The timer runs only while work is pending, and one tick drains the whole queue.
            if (!_removeBrowsersTimer.Enabled) {
                _removeBrowsersTimer.Start();
            }
        }

        static void _removeBrowsersTimer_Tick(object sender, EventArgs e) {
            // Stopped first so one tick handles the queue; a later request starts it again.
            _removeBrowsersTimer.Stop();
            DisposeBrowsers();
        }

        private static void DisposeBrowsers() {
            while (_webBrowsersRemoval.Count > 0) {
                // Checked on each item so disposal halts as soon as the application begins
                // exiting.
                if (_appIsClosing) {
                    return;
                }
                ChromiumWebBrowser webBrowser = _webBrowsersRemoval.Dequeue();
                // A browser that is already disposing is dequeued and skipped.
                if (!webBrowser.Disposing) {
                    try {
                        webBrowser.FrameLoadEnd -= OnBrowserFrameLoadEnd;
                        webBrowser.Dispose();
                    } catch (Exception ex) {
                        SupportUploadLogger.LogError("BrowserManager.DisposeBrowsers — dispose failed: " + ex.Message, ex);
                    }
                }
            }
        }

        private static void OnBrowserFrameLoadEnd(object sender, FrameLoadEndEventArgs e) {
            // The listener must be non-passive for preventDefault to stop Ctrl+wheel page zoom.
            string disableScrollZoomScript = "document.addEventListener('wheel', function(e) { if(e.ctrlKey) { e.preventDefault(); } }, { passive: false });";
            var browser = sender as ChromiumWebBrowser;

            // Runs only for the main frame of a live browser; since each navigation loads a new
            // document, the listener is added again on every main-frame load.
            if (browser == null || browser.IsDisposed || !e.Frame.IsMain) {
                return;
            }

            try {
                // The script is sent asynchronously; this call does not wait for it to run.
                browser.ExecuteScriptAsync(disableScrollZoomScript);
            } catch (Exception) {
                //Currently doesn't support Older Cef versions - which would crash the browser
            }
        }

        private static HashSet<string> GetInstalledKBs() {
            var kbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try {
                // Queries installed hotfixes through WMI; any failure leaves the set empty.
                using (var searcher = new ManagementObjectSearcher("SELECT HotFixID FROM Win32_QuickFixEngineering")) {
                    foreach (ManagementObject mo in searcher.Get()) {
                        var kb = mo["HotFixID"]?.ToString();
                        if (!string.IsNullOrEmpty(kb)) {
                            kbs.Add(kb);
                        }
                    }
                }
            } catch {
                // WMI query may fail; supplemental logging only — ignore failures
            }
            return kbs;
        }


    }
}
