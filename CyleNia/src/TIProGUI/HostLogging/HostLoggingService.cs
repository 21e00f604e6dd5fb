using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.RemoteLogging;
using CyleNia.XML;
using Timer = System.Threading.Timer;

namespace CyleNia.TIProGUI.HostLogging
{
    /// <summary>
    /// Remote logging for the desktop host.
    /// It starts off and follows the LOGGING part of the global settings, which are
    /// read again every 30 seconds: ENABLED switches it on and off, MIN_LEVEL sets
    /// how much is sent. While it is on, start, stop and crashes are reported, and
    /// a counter line goes to the support log every 10 minutes and at exit.
    /// Everything here runs under a try: remote logging must never take down the GUI.
    /// </summary>
    public static class HostLoggingService
    {
        public const string LoggerSource = "TIProGUI.Host";

        const string DefaultSource = "TIProGUI";

        /// <summary>A counter line every 20 settings passes, which is every 10 minutes.</summary>
        const int PassesPerCounterLine = 20;

        /// <summary>
        /// Guards only s_started; the other statics rely on the timer's single pass and on
        /// Interlocked.
        /// </summary>
        static readonly object Gate = new object();
        static bool s_started;
        static Timer s_timer;
        static DateTime s_processStartUtc;
        static int s_passRunning;
        /// <summary>
        /// 0 while running, 1 after StopOnce; set with Interlocked so only the first exit path
        /// acts.
        /// </summary>
        static int s_stopped;
        /// <summary>
        /// Only the timer pass changes this, and s_passRunning keeps passes from overlapping.
        /// </summary>
        static int s_passes;
        static bool s_startedEntryWritten;
        static bool s_clientFailureReported;
        static bool s_passFailureReported;

        /// <summary>Volatile: read by the logging client on its own threads.</summary>
        static volatile bool s_enabled;

        public static void Start()
        {
            try
            {
                lock (Gate)
                {
                    // Start is a no-op after the first call, so handlers are never hooked twice.
                    if (s_started)
                    {
                        return;
                    }
                    s_started = true;
                }
                s_processStartUtc = ReadProcessStartUtc();
                bool settingsAlreadyHere = GuiEnvironment.ReceivedGlobalSettings;

                Application.ThreadException += OnThreadException;
                AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
                Application.ApplicationExit += OnApplicationExit;
                AppDomain.CurrentDomain.ProcessExit += OnProcessExit;

                // First pass after 5 seconds, then every 30.
                s_timer = new Timer(OnTimer, null, FirstPassDelay, PassInterval);

                SupportUploadLogger.Log("HostLogging.Start: remote logging is ready and stays off until LOGGING / ENABLED is true in the global settings (settings received so far:"
                    + " " + settingsAlreadyHere + ").");
            }
            catch (Exception ex)
            {
                ReportInSupportLog("HostLogging.Start failed; remote logging stays off.", ex);
            }
        }

        public static void Stop()
        {
            StopOnce("Program.Main, after Application.Run returned");
        }

        static void OnTimer(object state)
        {
            // A settings pass while another is still running would only repeat the
            // work; skipping it is always right.
            if (Interlocked.CompareExchange(ref s_passRunning, 1, 0) != 0)
            {
                return;
            }
            try
            {
                RunPass();
            }
            catch (Exception ex)
            {
                // Reported once only, so a pass that keeps failing does not fill the support log
                // every 30 seconds.
                if (!s_passFailureReported)
                {
                    s_passFailureReported = true;
                    ReportInSupportLog("HostLogging: a settings pass failed; the last good settings stay in force.", ex);
                }
            }
            finally
            {
                // Reset in finally so a failed pass does not block every later one.
                Volatile.Write(ref s_passRunning, 0);
            }
        }

        static void RunPass()
        {
            // After exit no pass may restart the client or change the level.
            if (Volatile.Read(ref s_stopped) != 0)
            {
                return;
            }

            HostLogSettings fresh = ReadGlobalSettings(HostLogSettings.FromNodes, null);
            if (fresh != null)
            {
                // When the global settings could not be read, the last good settings stay.
                s_lastGood = fresh;
            }
            Apply(s_lastGood);

            s_passes++;
            // 20 passes of 30 seconds is 10 minutes.
            if (s_passes % PassesPerCounterLine == 0)
            {
                WriteCounterLine(RemoteLog.Client, "every 10 minutes");
            }
        }

        /// <summary>
        /// Reads the global settings, trying up to three times when they change while
        /// being read.
        /// </summary>
        static T ReadGlobalSettings<T>(Func<List<XmlNode>, T> read, T fallback)
        {
            // Gives up after three InvalidOperationExceptions; any other exception goes up to the
            // caller.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    return read(GuiEnvironment.GlobalSettings);
                }
                catch (InvalidOperationException)
                {
                    // Swapped mid read: take another sample.
                }
            }
            return fallback;
        }

        static void Apply(HostLogSettings settings)
        {
            // Levels are applied even while off, so the first switch-on already uses them.
            s_minimumLevel = (int)settings.MinimumLevel;
            // The bridge reads the same answer, under its own level.
            HostLogBridge.Shared.MinimumLevel = settings.BridgeMinimumLevel;

            if (settings.Enabled)
            {
                // If the client cannot start, s_enabled stays false and the next pass tries again.
                if (!EnsureClient())
                {
                    return;
                }
                if (!s_enabled)
                {
                    s_enabled = true;
                    WriteSwitchedOnEntry(settings);
                }
            }
            else if (s_enabled)
            {
                // Written before s_enabled goes false, while the entry can still be sent.
                Logger.Information("Remote logging switched off by the settings.");
                s_enabled = false;
                SupportUploadLogger.Log("HostLogging: remote logging switched off by the settings.");
            }
        }

        static bool EnsureClient()
        {
            if (RemoteLog.IsStarted)
            {
                return true;
            }
            // Never starts a client after StopOnce, which has already shut it down.
            if (Volatile.Read(ref s_stopped) != 0)
            {
                return false;
            }
            try
            {
                LoggingClientOptions options = BuildOptions();
                RemoteLog.Start(options);
                // TILogger entries reach the remote log from here on; see HostLogBridge.
                HostLogBridge.Attach();
                SupportUploadLogger.Log("HostLogging: remote logging client started for "
                    + options.ApiBaseUrl + " as " + options.ApplicationName + ".");
                return true;
            }
            catch (Exception ex)
            {
                if (!s_clientFailureReported)
                {
                    s_clientFailureReported = true;
                    ReportInSupportLog("HostLogging: remote logging could not start and stays off.", ex);
                }
                return false;
            }
        }

        /// <summary>
        /// The base the GUI itself uses, read from the global settings' own API
        /// element, once, when the client is about to start.
        /// </summary>
        static LoggingClientOptions BuildOptions()
        {
            // Read once when the client starts; a later change to API/BASE_URL has no effect until
            // restart.
            string apiUrl = ReadGlobalSettings(
                nodes => HostLogSettings.ResolveApiBaseUrl(
                    XmlHelper.Text(XmlHelper.Node(XmlHelper.Node(nodes, "API"), "BASE_URL"), null)),
                HostLogSettings.DefaultApiBaseUrl);
            return new LoggingClientOptions
            {
                ApiBaseUrl = apiUrl,
                ApplicationName = "prov2-desktop-csharp",
                ApplicationVersion = TIUserSession.ApplicationVersion,
                DefaultSource = DefaultSource,
                TokenSource = HostLogTokenSource.ForHost(),
                MinimumLevelProvider = () => (RemoteLogLevel)s_minimumLevel,
                EnabledProvider = () => s_enabled,
                ConnectionTypeProvider = () => HostLogConnectionTypes.FromClassName(TIUserSession.ConnectionType),
                Diagnostics = text => SupportUploadLogger.Log(text),
            };
        }

        static void WriteSwitchedOnEntry(HostLogSettings settings)
        {
            SupportUploadLogger.Log("HostLogging: remote logging switched on (" + (settings?.ToString()) + ").");
            // "TI Pro started." is written only the first time; later switch-ons write a shorter
            // entry.
            if (!s_startedEntryWritten)
            {
                s_startedEntryWritten = true;
                Logger.Information("TI Pro started.", StartedContext(settings));
            }
            else
            {
                Logger.Information("Remote logging switched on by the settings.", new { minLevel = settings.MinimumLevel.ToString() });
            }
        }

        /// <summary>
        /// Each environment read is wrapped, so one that throws leaves a null field rather than
        /// losing the entry.
        /// </summary>
        static object StartedContext(HostLogSettings settings)
        {
            return new
            {
                secondsSinceProcessStart = SecondsSinceProcessStart(),
                osVersion = Safe(() => Environment.OSVersion.VersionString),
                is64BitProcess = Environment.Is64BitProcess,
                is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
                runtimeVersion = Safe(() => Environment.Version.ToString()),
                cultureName = Safe(() => CultureInfo.CurrentCulture.Name),
                timeZone = Safe(() => TimeZoneInfo.Local.Id),
                utcOffsetMinutes = SafeNumber(() => (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes),
                screens = SafeNumber(() => Screen.AllScreens.Length),
                primaryScreen = Safe(() => Screen.PrimaryScreen.Bounds.Width.ToString(CultureInfo.InvariantCulture)
                    + "x" + Screen.PrimaryScreen.Bounds.Height.ToString(CultureInfo.InvariantCulture)),
                minLevel = settings.MinimumLevel.ToString(),
            };
        }

        static string Safe(Func<string> read)
        {
            try
            {
                return read();
            }
            catch (Exception)
            {
                return null;
            }
        }

        static int? SafeNumber(Func<int> read)
        {
            try
            {
                return read();
            }
            catch (Exception)
            {
                return null;
            }
        }

        static DateTime ReadProcessStartUtc()
        {
            try
            {
                using (var process = System.Diagnostics.Process.GetCurrentProcess())
                {
                    return process.StartTime.ToUniversalTime();
                }
            }
            catch (Exception)
            {
                // Falls back to now, so secondsSinceProcessStart then counts from Start rather
                // than from launch.
                return DateTime.UtcNow;
            }
        }

        static int SecondsSinceProcessStart()
        {
            DateTime start = s_processStartUtc;
            if (start == DateTime.MinValue)
            {
                return 0;
            }
            double seconds = (DateTime.UtcNow - start).TotalSeconds;
            // Clamped at zero in case the clock moved back since start.
            return seconds < 0 ? 0 : (int)seconds;
        }

        static void WriteCounterLine(LoggingClient client, string when)
        {
            if (client == null)
            {
                return;
            }
            LoggingClientStats stats = client.GetStats();
            SupportUploadLogger.Log(HostLogCounters.Describe(when, s_enabled, stats.Enqueued, stats.Sent, stats.Pending,
                stats.DroppedOverflow, stats.DroppedInvalid, stats.RejectedByServer, stats.FailedRequests, stats.LastError));

            // What the bridge did with what was offered to it.
            SupportUploadLogger.Log(HostLogBridge.Shared.Describe(when));
        }

        static void ReportInSupportLog(string message, Exception ex)
        {
            // A failure before the support logger is set up must not be the thing that
            // turns a started host into one that does not start.
            try
            {
                SupportUploadLogger.LogError(message + " " + ex.GetType().Name + ": " + ex.Message, ex);
            }
            catch (Exception)
            {
                // Nothing left to report to.
            }
        }

        static void OnThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            ReportCrash(RemoteLogLevel.Error, "An unhandled exception reached the UI thread's exception handler.", e == null ? null : e.Exception, false);
        }

        static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            bool terminating = e != null && e.IsTerminating;
            Exception exception = e == null ? null : e.ExceptionObject as Exception;
            ReportCrash(terminating ? RemoteLogLevel.Critical : RemoteLogLevel.Error,
                terminating ? "An unhandled exception is ending TI Pro." : "An unhandled exception on a background thread.",
                exception, terminating);
        }

        static void ReportCrash(RemoteLogLevel level, string message, Exception exception, bool waitForIt)
        {
            try
            {
                LoggingClient client = RemoteLog.Client;
                // Nothing is written when off or before the client exists.
                if (client == null || !s_enabled)
                {
                    return;
                }
                Logger.Log(level, message, exception, new { secondsSinceProcessStart = SecondsSinceProcessStart() });
                // Only a terminating crash waits up to 1.5 seconds for the entry to go out.
                if (waitForIt)
                {
                    client.Flush(CrashWait);
                }
            }
            catch (Exception)
            {
                // The handler that calls this can add nothing by throwing.
            }
        }

        static void OnApplicationExit(object sender, EventArgs e)
        {
            StopOnce("Application.ApplicationExit");
        }

        static void OnProcessExit(object sender, EventArgs e)
        {
            StopOnce("AppDomain.ProcessExit");
        }

        /// <summary>
        /// ApplicationExit, AppDomain.ProcessExit and Program.Main can all call this:
        /// only the first one does anything, so an unusual exit still flushes.
        /// </summary>
        static void StopOnce(string how)
        {
            if (Interlocked.Exchange(ref s_stopped, 1) != 0)
            {
                return;
            }
            try
            {
                Timer timer = s_timer;
                s_timer = null;
                // The timer is stopped first so no pass runs during shutdown.
                timer?.Dispose();

                LoggingClient client = RemoteLog.Client;
                if (client == null)
                {
                    return;
                }
                if (s_enabled)
                {
                    Logger.Information("TI Pro stopped.", new
                    {
                        secondsSinceProcessStart = SecondsSinceProcessStart(),
                        exitWith = how,
                    });
                }
                // Waits at most 2 seconds; the counter line afterwards reflects what was sent or
                // dropped.
                bool flushed = RemoteLog.Shutdown(ExitWait);
                WriteCounterLine(client, "at exit");
                SupportUploadLogger.Log("HostLogging: remote logging stopped (" + how + ")"
                    + (flushed ? "." : "; entries that were not sent in time are dropped."));
                // Flushed last so the shutdown lines above reach the support log.
                SupportUploadLogger.Flush();
            }
            catch (Exception)
            {
                // Exit is exit; there is no one left to tell.
            }
        }

        static readonly TimeSpan FirstPassDelay = TimeSpan.FromSeconds(5);
        static readonly TimeSpan PassInterval = TimeSpan.FromSeconds(30);
        static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(2);
        static readonly TimeSpan CrashWait = TimeSpan.FromSeconds(1.5);

        static readonly IRemoteLogger Logger = RemoteLog.GetLogger(LoggerSource);

        /// <summary>The settings last read successfully; off until the first read.</summary>
        static HostLogSettings s_lastGood = HostLogSettings.Off;

        /// <summary>Volatile: read by the logging client on its own threads.</summary>
        static volatile int s_minimumLevel = (int)HostLogSettings.DefaultLevel;
    }
}
