// Stand-in for CefSharp's start-up types: Cef, CefSharp.WinForms.CefSettings and CefSharpSettings. The
// stand-in has no browser process to start, so Initialize succeeds at once.
using System.Collections.Generic;

namespace CefSharp
{
    public static class Cef
    {
        /// <summary>The version the stand-in reports.</summary>
        public const string CefSharpVersion = "0.0.0.0";

        public static bool Initialize(CefSharp.WinForms.CefSettings settings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler)
        {
            return true;
        }

        /// <summary>The exit code of a failed start; the stand-in never fails.</summary>
        public static int GetExitCode()
        {
            return 0;
        }

        public static void Shutdown()
        {
        }
    }

    public interface IBrowserProcessHandler
    {
    }

    public static class CefSharpSettings
    {
        public static bool ConcurrentTaskExecution { get; set; }
        public static bool SubprocessExitIfParentProcessClosed { get; set; }
        public static bool WcfEnabled { get; set; }
    }
}

namespace CefSharp.WinForms
{
    public class CefSettings
    {
        public LogSeverity LogSeverity { get; set; }
        public string LogFile { get; set; }
        public string JavascriptFlags { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }
}
