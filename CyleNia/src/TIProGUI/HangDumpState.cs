using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// A process memory dump of the GUI, written when its window has stopped drawing.  It is not
    /// a screenshot and it is not a log: it is a copy of the program's private memory at that
    /// moment, readable in WinDbg, Visual Studio or dotnet-dump.
    /// 
    /// Being a copy of the program's memory it can contain account numbers, live session keys and
    /// anything else the program holds, so it stays on the machine: File > Send Files To Support
    /// does not look at this folder, and a developer is asked for one only on purpose.
    /// </summary>
    public static class HangDumpFolder
    {
        /// <summary>Under robotlogs in the data folder (see Resolve).</summary>
        public const string FolderName = "hangdumps";
        /// <summary>
        /// Every name the writer makes starts with this prefix, and NameShape requires it, so
        /// changing it would hide dumps that are already on disk.
        /// </summary>
        public const string FilePrefix = "TIPro-hang-";
        public const string DumpExtension = ".dmp";
        /// <summary>
        /// A name ending in this suffix is an unfinished file: IsDump rejects it and IsTemporary
        /// accepts it, so it is never counted as a dump.
        /// </summary>
        public const string TempSuffix = ".tmp";
        public const string ReadmeName = "README.txt";

        /// <summary>The data folder's robotlogs\hangdumps: TIPRO_DATA_DIR when it is set, otherwise the<br />
        /// program's data directory, otherwise the product's folder under Documents.</summary>
        public static string Resolve()
        {
            // The environment variable wins even over a configured data directory. A value that is
            // only blanks counts as not set.
            string dataFolder = Environment.GetEnvironmentVariable("TIPRO_DATA_DIR");
            if (string.IsNullOrWhiteSpace(dataFolder))
                dataFolder = !string.IsNullOrEmpty(GuiEnvironment.DataDirectory)
                    ? GuiEnvironment.DataDirectory
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        ProductIdentity.Current.DataFolderOrClassic);
            // Example: with TIPRO_DATA_DIR=D:\data this gives D:\data\robotlogs\hangdumps.
            return Path.Combine(dataFolder, "robotlogs", FolderName);
        }

        /// <summary>TIPro-hang-20260517-142355-pid4826.dmp, with -2, -3 added for a later sequence number.</summary>
        public static string FileName(DateTime localTime, int processId, int sequence)
        {
            // The invariant culture keeps the digits and separators fixed on every machine, so
            // NameShape still matches. Example: 17 May 2026 14:23:55, pid 4826 gives
            // TIPro-hang-20260517-142355-pid4826.
            string name = FilePrefix + localTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                + "-pid" + processId.ToString(CultureInfo.InvariantCulture);
            // Sequence 0 and 1 add nothing. Sequence 2 gives ...-pid4826-2.dmp.
            if (1 < sequence)
                name += "-" + sequence.ToString(CultureInfo.InvariantCulture);
            return name + DumpExtension;
        }
        /// <summary>Only names the writer could have made, so a neighbour's file is never<br />
        /// deleted, zipped or offered to a caller by accident.</summary>
        private static readonly Regex NameShape =
            new Regex("^TIPro-hang-\\d{8}-\\d{6}-pid(?<pid>\\d+)(-\\d+)?\\.dmp(\\.tmp)?$", RegexOptions.CultureInvariant);
        /// <summary>
        /// True only for finished dumps. Null, empty, a name of another shape and a .tmp file all
        /// give false.
        /// </summary>
        public static bool IsDump(string fileName)
        {
            return !string.IsNullOrEmpty(fileName) && NameShape.IsMatch(fileName)
                && !fileName.EndsWith(TempSuffix, StringComparison.Ordinal);
        }
        /// <summary>
        /// True only for an unfinished file of the writer's own shape, so a neighbour's .tmp file
        /// is never touched.
        /// </summary>
        public static bool IsTemporary(string fileName)
        {
            return !string.IsNullOrEmpty(fileName) && NameShape.IsMatch(fileName)
                && fileName.EndsWith(TempSuffix, StringComparison.Ordinal);
        }
        /// <summary>
        /// Reads the pid from the name. It is 0 and false for null, a name of another shape, or a
        /// pid too large for an int.
        /// </summary>
        public static bool TryGetProcessId(string fileName, out int processId)
        {
            processId = 0;
            if (string.IsNullOrEmpty(fileName))
                return false;
            Match match = NameShape.Match(fileName);
            return match.Success
                && int.TryParse(match.Groups["pid"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out processId);
        }
        public static string ReadmeText
        {
            get
            {
                return "These files are hang dumps, written by CyleNia Pro when its window stopped"
                    + " responding" + Environment.NewLine
                    + "(the UI thread watchdog, UiThreadWatchdog.cs). Each is a copy of the program's memory taken at that moment."
                    + Environment.NewLine + Environment.NewLine
                    + "That memory can contain account details and live session keys. So:" + Environment.NewLine
                    + "  - they stay on this machine; File > Send Files To Support does not include this folder, and nothing else sends it;" + Environment.NewLine
                    + "  - give one to a developer only on purpose, and delete it afterwards;" + Environment.NewLine
                    + "  - only the newest few are kept, older ones are deleted by the program;" + Environment.NewLine
                    + "  - up to two are written each time the program runs: one when the window stops responding, and a second"
                    + Environment.NewLine
                    + "    only if it is still stuck a minute later (or freezes again for that long), so the two can be compared."
                    + Environment.NewLine + Environment.NewLine
                    + "Which one belongs to which freeze: the program's WatchdogLog_<date>.log and SupportUploadLog_<date>.log in"
                    + Environment.NewLine
                    + "the folder above this one say 'a dump was written to <this folder>\\<file>' at the time, and which thread was the UI thread."
                    + Environment.NewLine
                    + "To read one: dotnet-dump analyze <file>, then 'clrthreads', 'setthread <n>', 'clrstack' and 'clrstack -all',"
                    + Environment.NewLine
                    + "or open it in WinDbg or Visual Studio."
                    + Environment.NewLine + Environment.NewLine
                    + "To turn this off, set the environment variable TIPRO_HANG_DUMP=0 (or ENABLED=\"0\" on GUI_LIB / HANG_DUMP in the configuration)."
                    + Environment.NewLine;
            }
        }
        /// <summary>Creates the folder, restricts it to this account and writes the README.</summary>
        /// <param name="notes">null, or why the folder could not be restricted; the folder is then left with<br />
        /// its parent's rights, and the caller logs the problem.</param>
        public static void Prepare(string folder, out string notes)
        {
            // Creating the folder is outside any try: if it cannot be created the caller gets the
            // exception, and no dump is written.
            notes = null;
            Directory.CreateDirectory(folder);
            try
            {
                // Restricting before anything is written means the README and every later dump
                // inherit the restricted rights.
                RestrictToCurrentUser(folder);
            }
            catch (Exception ex)
            {
                // A restriction failure is only noted. The folder stays usable with its parent's
                // rights.
                notes = "could not restrict " + folder + " to this account (" + ex.Message + ")";
            }
            try
            {
                string readme = Path.Combine(folder, ReadmeName);
                // An existing README is left as it is, so any change to ReadmeText reaches only
                // new folders.
                if (!File.Exists(readme))
                    File.WriteAllText(readme, ReadmeText);
            }
            catch (Exception)
            {
                // A missing README never stops a dump being written.
            }
        }
        /// <summary>A copy of the program's private memory holds everything this account can see, so it
        /// is kept somewhere the rest of the machine is not: this account, the local system, and the
        /// administrators.</summary>
        public static void RestrictToCurrentUser(string folder)
        {
            // A fresh DirectorySecurity holds only the rules added below, and SetAccessControl
            // replaces the folder's rules with them.
            DirectorySecurity rights = new DirectorySecurity();
            // Broken away from the parent's inheritance.  Administrators and the local system can
            // still look after the machine; other users cannot read it.
            rights.SetAccessRuleProtection(true, false);
            // Without these flags the rules would cover the folder itself but not the files
            // written into it.
            InheritanceFlags children = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            // The identity is disposed at once. Only its SID is kept in the rule.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                rights.AddAccessRule(new FileSystemAccessRule(identity.User,
                    FileSystemRights.FullControl, children, PropagationFlags.None, AccessControlType.Allow));
            rights.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl, children, PropagationFlags.None, AccessControlType.Allow));
            rights.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                FileSystemRights.FullControl, children, PropagationFlags.None, AccessControlType.Allow));
            new DirectoryInfo(folder).SetAccessControl(rights);
        }
    }

    /// <summary>
    /// The hang dump settings: the TIPRO_HANG_DUMP environment variables first, then GUI_LIB / HANG_DUMP
    /// in the configuration, then the defaults; each value is kept in range and every problem is noted.
    /// </summary>
    public sealed class HangDumpSettings
    {
        /// <summary>
        /// Stays true when ENABLED is missing or is not a yes or a no.
        /// </summary>
        public bool Enabled { get; set; } = true;
        /// <summary>Past this the window is taken as stuck, and a dump is written.</summary>
        public int ThresholdSeconds { get; set; } = 8;
        public const int DefaultThresholdSeconds = 8;
        /// <summary>The same limit while the program is still starting: the engine, the GUI,<br />
        /// database/license sign-in and the window all run on this thread before it has pumped a<br />
        /// single message, so a slow start is not a hang.</summary>
        public int StartupThresholdSeconds { get; set; } = 45;
        /// <summary>0 turns the relaxation off: the normal limit applies from the first second.</summary>
        public int StartupWindowSeconds { get; set; } = 180;
        public const int DefaultStartupThresholdSeconds = 45;
        public const int DefaultStartupWindowSeconds = 180;
        public int KeepFiles { get; set; } = 3;
        public const int DefaultKeepFiles = 3;
        /// <summary>How long a stuck window has to stay stuck before the later dump is taken.</summary>
        public int LaterThresholdSeconds { get; set; } = 60;
        public const int DefaultLaterThresholdSeconds = 60;
        /// <summary>At most this many dumps per run, so a window that stalls again and again cannot fill the disk.</summary>
        public int MaxPerProcess { get; set; } = 2;
        public const int DefaultMaxPerProcess = 2;
        /// <summary>
        /// One more than the dump limit. Example: the default 2 gives 3.
        /// </summary>
        public int MaxAttempts { get { return MaxPerProcess + 1; } }
        public int MaxMegabytes { get; set; } = 256;
        public const int DefaultMaxMegabytes = 256;
        /// <summary>Private memory as well: strings, cookies the browser works with, anything the<br />
        /// program holds.  Only for someone who needs it, and then the default size cap is larger.</summary>
        public bool IncludeHeap { get; set; }
        /// <summary>
        /// Used as the MAX_MB default only when HEAP is on. An explicit MAX_MB still overrides it.
        /// </summary>
        public const int DefaultHeapMaxMegabytes = 2048;
        /// <summary>
        /// Each entry is one problem found while loading. Nothing here throws because of a bad
        /// value.
        /// </summary>
        public List<string> Notes { get; } = new List<string>();

        /// <summary>
        /// The cast to long comes before the multiplication, so large values cannot overflow int.
        /// Example: 8 s gives 8000 ms.
        /// </summary>
        public long ThresholdMs { get { return (long)ThresholdSeconds * 1000; } }
        public long StartupThresholdMs { get { return (long)StartupThresholdSeconds * 1000; } }
        public long StartupWindowMs { get { return (long)StartupWindowSeconds * 1000; } }
        public long LaterThresholdMs { get { return (long)LaterThresholdSeconds * 1000; } }
        /// <summary>
        /// Example: 256 MB gives 268,435,456 bytes. The maximum of 8192 gives 8,589,934,592, which
        /// fits only because the cast to long comes first.
        /// </summary>
        public long MaxBytes { get { return (long)MaxMegabytes * 1024 * 1024; } }
        /// <summary>One line for the support file, so whoever reads it can see what the program was prepared to do.</summary>
        public string Describe(string folder)
        {
            if (!Enabled)
                return "Hang dump: off.";
            // A startup window of 0 means the relaxation is off, so it is left out of the line.
            string startup = 0 < StartupWindowSeconds
                ? " (" + StartupThresholdSeconds + " s during the first " + StartupWindowSeconds
                    + " s after start)"
                : "";
            // With only one dump per run there is no later dump to describe.
            string later = 1 < MaxPerProcess
                ? ", and a further one only when it has been stuck " + LaterThresholdSeconds + " s"
                : "";
            return "Hang dump: armed - written once the UI thread has been stuck " + ThresholdSeconds
                + " s" + startup + later + ", at most "
                + MaxPerProcess + " per run, the newest " + KeepFiles + " kept, each at most " + MaxMegabytes
                + " MB" + (IncludeHeap ? ", private memory included" : "") + ", in " + folder
                + ". It holds this process's memory: it stays on this machine and Support Files never includes it."
                + " Off with TIPRO_HANG_DUMP=0.";
        }

        /// <summary>Environment variable first, then the GUI_LIB attribute, then the built-in default.</summary>
        public static HangDumpSettings Load()
        {
            try
            {
                // Any exception while reading, including from the configuration lookup, falls back
                // to the full defaults below.
                return Parse(Environment.GetEnvironmentVariable, ConfigurationAttribute);
            }
            catch (Exception ex)
            {
                // A partly filled result is discarded: on failure every value is the default.
                HangDumpSettings settings = new HangDumpSettings();
                settings.Notes.Add("could not read the settings (" + ex.Message + "), using the defaults");
                return settings;
            }
        }
        private static string ConfigurationAttribute(string attribute)
        {
            List<System.Xml.XmlNode> document = GuiEnvironment.AppConfig;
            // No configuration loaded: only the environment variables count.
            if (document == null)
                return null;
            return XML.XmlHelper.Property(XML.XmlHelper.Node(XML.XmlHelper.Node(document, "GUI_LIB"), "HANG_DUMP"),
                attribute, null);
        }
        /// <summary>Reads every value from the given sources, so it can be called without a process<br />
        /// environment or a configuration file.</summary>
        public static HangDumpSettings Parse(Func<string, string> environment, Func<string, string> configuration)
        {
            HangDumpSettings settings = new HangDumpSettings();
            // Environment first, then configuration. A blank value at either source counts as
            // absent, and the result is trimmed or null.
            Func<string, string, string> text = (variable, attribute) =>
            {
                string fromEnvironment = environment == null ? null : environment(variable);
                if (!string.IsNullOrWhiteSpace(fromEnvironment))
                    return fromEnvironment.Trim();
                string fromConfiguration = configuration == null ? null : configuration(attribute);
                return string.IsNullOrWhiteSpace(fromConfiguration) ? null : fromConfiguration.Trim();
            };
            string enabled = text("TIPRO_HANG_DUMP", "ENABLED");
            if (enabled != null)
            {
                bool? value = ParseBool(enabled);
                if (value.HasValue)
                    settings.Enabled = value.Value;
                else
                    settings.Notes.Add("TIPRO_HANG_DUMP / ENABLED '" + enabled + "' is not a yes or a no - left on");
            }
            // HEAP is read before MAX_MB because the MAX_MB default depends on it.
            settings.IncludeHeap = ReadBool(text("TIPRO_HANG_DUMP_HEAP", "HEAP"), false, "HEAP", settings.Notes);
            // Out-of-range values are clamped to the nearest bound, not replaced by the default.
            // Example: SECONDS=1 gives 2.
            settings.ThresholdSeconds = ReadInt(text("TIPRO_HANG_DUMP_SECONDS", "SECONDS"), DefaultThresholdSeconds,
                2, 3600, "SECONDS", settings.Notes);
            settings.LaterThresholdSeconds = ReadInt(text("TIPRO_HANG_DUMP_LATER_SECONDS", "LATER_SECONDS"),
                DefaultLaterThresholdSeconds, 2, 3600, "LATER_SECONDS", settings.Notes);
            settings.StartupThresholdSeconds = ReadInt(text("TIPRO_HANG_DUMP_STARTUP_SECONDS", "STARTUP_SECONDS"),
                DefaultStartupThresholdSeconds, 2, 3600, "STARTUP_SECONDS", settings.Notes);
            settings.StartupWindowSeconds = ReadInt(text("TIPRO_HANG_DUMP_STARTUP_WINDOW_SECONDS", "STARTUP_WINDOW_SECONDS"),
                DefaultStartupWindowSeconds, 0, 86400, "STARTUP_WINDOW_SECONDS", settings.Notes);
            settings.KeepFiles = ReadInt(text("TIPRO_HANG_DUMP_KEEP", "KEEP"), DefaultKeepFiles,
                1, 20, "KEEP", settings.Notes);
            settings.MaxPerProcess = ReadInt(text("TIPRO_HANG_DUMP_MAX", "MAX_PER_PROCESS"), DefaultMaxPerProcess,
                1, 10, "MAX_PER_PROCESS", settings.Notes);
            // Example: with HEAP on and no MAX_MB, the cap is 2048 MB instead of 256.
            settings.MaxMegabytes = ReadInt(text("TIPRO_HANG_DUMP_MAX_MB", "MAX_MB"),
                settings.IncludeHeap ? DefaultHeapMaxMegabytes : DefaultMaxMegabytes,
                8, 8192, "MAX_MB", settings.Notes);
            // These checks come after clamping. A relaxed startup limit or a later dump limit
            // below the normal limit would make them stricter than the normal limit.
            if (settings.StartupThresholdSeconds < settings.ThresholdSeconds)
            {
                settings.Notes.Add("STARTUP_SECONDS " + settings.StartupThresholdSeconds
                    + " is below SECONDS " + settings.ThresholdSeconds + " - raised to match");
                settings.StartupThresholdSeconds = settings.ThresholdSeconds;
            }
            if (settings.LaterThresholdSeconds < settings.ThresholdSeconds)
            {
                settings.Notes.Add("LATER_SECONDS " + settings.LaterThresholdSeconds
                    + " is below SECONDS " + settings.ThresholdSeconds + " - raised to match");
                settings.LaterThresholdSeconds = settings.ThresholdSeconds;
            }
            return settings;
        }
        /// <returns>true/false, or null when the text is not a yes or a no this program understands.</returns>
        private static bool? ParseBool(string text)
        {
            // Case and surrounding spaces are ignored. Example: " YES " is true.
            switch (text.Trim().ToLowerInvariant())
            {
                case "off": case "false": case "no": case "0": case "n":
                    return false;
                case "yes": case "on": case "true": case "1": case "y":
                    return true;
                default:
                    // Anything else, including "2" or an empty string, is left for the caller to
                    // note.
                    return null;
            }
        }
        private static bool ReadBool(string text, bool def, string name, List<string> notes)
        {
            if (text == null)
                return def;
            bool? value = ParseBool(text);
            if (value != null)
                return value.Value;
            notes.Add(name + " '" + text + "' is not a yes or a no - using " + (def ? "yes" : "no"));
            return def;
        }
        private static int ReadInt(string text, int def, int min, int max, string name, List<string> notes)
        {
            if (text == null)
                return def;
            int value;
            // NumberStyles.Integer allows a leading sign and surrounding spaces. A decimal such as
            // "8.5" is rejected and the default is used.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                notes.Add(name + " '" + text + "' is not a whole number - using " + def);
                return def;
            }
            if (value < min || value > max)
            {
                // Example: KEEP=50 with range 1..20 gives 20.
                int bounded = value < min ? min : max;
                notes.Add(name + " " + value + " is outside " + min + ".." + max + " - using " + bounded);
                return bounded;
            }
            return value;
        }
    }
}
