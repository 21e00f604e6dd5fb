using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Globalization;

namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>
    /// What this trader said about themselves, and when.
    ///
    /// XML rather than app.config: it is LTI-shaped like the rest of this folder, it can be dated
    /// or copied on its own, and a file that fails to load defaults with no visible cost: a
    /// settings-file problem costs an answer, not the Get Started setup.
    /// </summary>
    public sealed class FirstRunRecord
    {
        /// <summary>
        /// A set, so marking a step done twice stores it once.
        /// </summary>
        public HashSet<GetStartedStep> Done { get; } = new HashSet<GetStartedStep>();

        public const string FileName = "FIRST_RUN_V2.XML";

        /// <summary>What they said they are trading. Null until they have answered, or if they never do.</summary>
        public TradingStyle? Style { get; set; }
        /// <summary>When they answered.</summary>
        public DateTime Answered { get; set; }
        /// <summary>They put the card away.</summary>
        public bool Hidden { get; set; }
        /// <summary>Where they got to in the tour. 0: they have not started it.</summary>
        public int TourSeen { get; set; }
        public bool Returning { get; set; }

        /// <summary>True unless they put the card away, or have done everything on it.</summary>
        public bool ShowsGetStarted
        {
            // Reads the static FirstRunPlan.Current, so the answer changes when the current plan
            // does. A step that this plan does not show never holds the card open.
            get { return !Hidden && FirstRunPlan.Steps(FirstRunPlan.Current).Any(s => !Done.Contains(s.Key)); }
        }

        /// <summary>The card at start, for someone who is not returning.</summary>
        public bool ShowsGetStartedAtStart
        {
            get { return !Returning && ShowsGetStarted; }
        }

        /// <summary>
        /// Whether the welcome runs for this session: only with no record yet, and only in a test
        /// session or with the welcome turned on.
        /// </summary>
        public static bool ShouldWelcome(bool hasRecord, bool testSession, bool welcomeOn)
        {
            // Once a record exists the welcome never runs again, even in a test session.
            return !hasRecord && (testSession || welcomeOn);
        }

        public static string PathIn(string dataDirectory)
        {
            return Path.Combine(dataDirectory ?? "", FileName);
        }

        /// <summary>True if they have ever answered the question.</summary>
        public static bool ExistsIn(string dataDirectory)
        {
            // Any path or access error reads as "no record" rather than failing the start.
            try { return !string.IsNullOrEmpty(dataDirectory) && File.Exists(PathIn(dataDirectory)); }
            catch (Exception) { return false; }
        }

        /// <summary>The saved record, or null: none yet, or one that will not read.</summary>
        public static FirstRunRecord Load(string dataDirectory)
        {
            try
            {
                string path = PathIn(dataDirectory);
                if (!File.Exists(path)) return null;

                XmlDocument document = new XmlDocument();
                // A file that exists but will not parse lands in the catch and gives null, the
                // same as no file.
                document.Load(path);
                return Parse(document.DocumentElement);
            }
            catch (Exception) { return null; }
        }

        /// <summary>Write it where DataDirectory sits, which is where the sandbox is.</summary>
        public bool Save(string dataDirectory)
        {
            try
            {
                // With no directory there is nowhere to write; false, and the answer is lost.
                if (string.IsNullOrEmpty(dataDirectory)) return false;

                XmlDocument document = new XmlDocument();
                document.AppendChild(ToXml(document));
                // Overwrites the previous record whole.
                document.Save(PathIn(dataDirectory));
                return true;
            }
            catch (Exception error) { error.ToString(); return false; }
        }

        public XmlElement ToXml(XmlDocument doc)
        {
            XmlElement root = doc.CreateElement("FIRST_RUN");
            // An unanswered Style is written as an empty string, which Parse reads back as null.
            root.SetAttribute("STYLE", Style == null ? "" : Style.ToString());
            root.SetAttribute("ANSWERED", Answered.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            // Sorted so the same set always writes the same text.
            root.SetAttribute("DONE", string.Join(",", Done.OrderBy(s => s).Select(s => s.ToString())));
            root.SetAttribute("HIDDEN", Hidden ? "YES" : "NO");
            root.SetAttribute("TOUR_SEEN", TourSeen.ToString(CultureInfo.InvariantCulture));
            root.SetAttribute("RETURNING", Returning ? "YES" : "NO");
            return root;
        }

        public static FirstRunRecord Parse(XmlNode node)
        {
            FirstRunRecord record = new FirstRunRecord();
            if (node == null) return record;

            // The IsDefined check turns away numbers that parse but name no style, such as "99".
            if (Enum.TryParse(Attribute(node, "STYLE"), out TradingStyle style) && Enum.IsDefined(typeof(TradingStyle), style))
                record.Style = style;

            DateTime answered;
            if (DateTime.TryParseExact(Attribute(node, "ANSWERED"), "yyyy-MM-ddTHH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out answered))
                record.Answered = answered;

            // An empty DONE gives one empty word, which fails to parse, so no steps are added.
            foreach (string word in (Attribute(node, "DONE")).Split(','))
                if (Enum.TryParse(word.Trim(), out GetStartedStep step) && Enum.IsDefined(typeof(GetStartedStep), step))
                    record.Done.Add(step);

            record.Hidden = Attribute(node, "HIDDEN").Equals("YES", StringComparison.OrdinalIgnoreCase);

            // Zero, negatives and junk leave TourSeen at 0, which means not started.
            if (int.TryParse(Attribute(node, "TOUR_SEEN"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int seen) && seen > 0)
                record.TourSeen = seen;

            record.Returning = Attribute(node, "RETURNING").Equals("YES", StringComparison.OrdinalIgnoreCase);

            return record;
        }

        private static string Attribute(XmlNode node, string name)
        {
            return node.Attributes?[name]?.Value ?? "";
        }
    }

    /// <summary>
    /// A development-only sandbox for rehearsing the first run, in a folder beside the real data
    /// directory, with the real layout backed up first.
    /// </summary>
    public static class FirstRunSandbox
    {
        /// the switch that turns all of this on. Nothing else does.
        public const string Switch = "FIRST_RUN";
        /// the switch that starts the tour from zero
        public const string FreshSwitch = "FIRST_RUN_NEW";
        /// the folder this all happens in, next to the real one rather than on top of it
        public const string Suffix = "-FirstRun";
        /// where the toolbar's place is kept across a fresh start
        public const string PlaceFileName = "FIRST_RUN_PLACE.LTI";

        /// <summary>
        /// True only for a session that runs in the sandbox.
        /// </summary>
        public static bool Active { get; set; }

        /// <summary>A folder under wherever this session keeps its files, which is the sandbox when there is one.</summary>
        public static string LocalFolder(string name)
        {
            // Outside a sandbox session, or with no data directory, the folder goes under the
            // user's local application data.
            if (!Active || string.IsNullOrEmpty(GuiEnvironment.DataDirectory))
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), name);

            return Path.Combine(GuiEnvironment.DataDirectory, name);
        }

        /// Every setting back to its default value.
        public static void StartFromDefaults(ApplicationSettingsBase settings)
        {
            foreach (SettingsProperty property in settings.Properties)
                settings[property.Name] = new SettingsPropertyValue(property).PropertyValue;
        }

        /// <summary>
        /// True only when the product is a development build AND the switch is on the command line.
        /// </summary>
        public static bool IsRequested(string[] commandLine, bool developmentMode)
        {
            if (!developmentMode || commandLine == null) return false;
            // Any one of the folder's switches turns the sandbox on, including the plan switch
            // alone.
            return commandLine.Skip(1).Any(IsSwitch);
        }

        public static bool IsFreshRequested(string[] commandLine, bool developmentMode)
        {
            return developmentMode && commandLine?.Skip(1)
                .Any(a => Word(a).Equals(FreshSwitch, StringComparison.OrdinalIgnoreCase)) == true;
        }

        /// Any development switch of this folder's, in any casing, with either prefix.
        public static bool IsSwitch(string argument)
        {
            return Word(argument).Equals(Switch,      StringComparison.OrdinalIgnoreCase)
                || Word(argument).Equals(FreshSwitch, StringComparison.OrdinalIgnoreCase)
                || FirstRunPlan.IsSwitch(argument);
        }

        private static string Word(string argument)
        {
            return (argument ?? "").Trim().TrimStart('/', '-');
        }

        /// <summary>
        /// The sandbox folder beside the real data directory, named with <see cref="Suffix"/>.
        /// </summary>
        public static string SandboxFor(string realDataDirectory)
        {
            if (string.IsNullOrWhiteSpace(realDataDirectory)) return null;

            // Trailing separators are removed first, or GetFileName would return empty and the
            // suffix would attach to nothing. "C:\Data\" gives "C:\Data-FirstRun".
            string full = Path.GetFullPath(realDataDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string parent = Path.GetDirectoryName(full);
            // A drive root has no parent, so no sandbox can sit beside it.
            if (string.IsNullOrEmpty(parent)) return null;
            return Path.Combine(parent, Path.GetFileName(full) + Suffix);
        }

        /// <summary>
        /// True only for a folder that is unquestionably ours: named for this one, and not the real one.
        ///
        /// This is what every step, and the cleanup, is gated on.
        /// </summary>
        public static bool IsSandbox(string folder, string realDataDirectory)
        {
            if (string.IsNullOrWhiteSpace(folder)) return false;

            string sandbox = SandboxFor(realDataDirectory);
            if (sandbox == null) return false;

            string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string real = Path.GetFullPath(realDataDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // All three must hold; any deletion below depends on this refusing the real data
            // directory.
            return full.Equals(sandbox, StringComparison.OrdinalIgnoreCase)
                && !full.Equals(real, StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(full).EndsWith(Suffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The toolbar they left the sandbox on, by whichever of its two files still has one.</summary>
        public static Rectangle? SavedToolbar(string sandbox)
        {
            if (string.IsNullOrEmpty(sandbox)) return null;

            Rectangle? form = SplashPlacement.ReadSavedMainForm(Path.Combine(sandbox, "DEFAULT_LAYOUT.LTI"));
            // The sandbox's own layout wins; the kept place file is used only when the layout has
            // no toolbar.
            return form ?? SplashPlacement.ReadSavedMainForm(Path.Combine(sandbox, PlaceFileName));
        }

        /// <summary>Where their place was, for the next start to read back. Null if none was kept.</summary>
        public static string KeptPlace(string sandbox)
        {
            string path = string.IsNullOrEmpty(sandbox) ? null : Path.Combine(sandbox, PlaceFileName);
            return path != null && File.Exists(path) ? path : null;
        }

        /// <summary>
        /// Writes the toolbar's place as a one-window layout in the sandbox.
        /// </summary>
        public static void KeepPlace(string sandbox, Rectangle toolbar)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("LAYOUT");
                XmlElement window = doc.CreateElement("WINDOW");
                window.SetAttribute("FORM_TYPE", "MAIN_FORM");
                window.SetAttribute("Left", toolbar.Left.ToString(CultureInfo.InvariantCulture));
                window.SetAttribute("Top", toolbar.Top.ToString(CultureInfo.InvariantCulture));
                window.SetAttribute("Width", toolbar.Width.ToString(CultureInfo.InvariantCulture));
                window.SetAttribute("Height", toolbar.Height.ToString(CultureInfo.InvariantCulture));
                root.AppendChild(window);
                doc.AppendChild(root);
                // Written with the same window shape SavedToolbar reads, so the next fresh start
                // finds it.
                doc.Save(Path.Combine(sandbox, PlaceFileName));
            }
            catch (Exception error) { error.ToString(); }
        }

        /// <summary>
        /// the files worth a copy; everything else in there is settings they will be handed back anyway
        /// </summary>
        public static readonly string[] BackedUpFiles = { "DEFAULT_LAYOUT.LTI", "Custom4.xml" };

        /// <summary>A snapshot they can take their layout back out of, without asking us for one.</summary>
        public static string BackupFolderFor(string realDataDirectory, DateTime now)
        {
            return Path.Combine(realDataDirectory, "Backups", "FirstRun-" + now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Back up what is there, then start the sandbox from a folder that IS there.
        /// Null if it will not, which for a rehearsal means there is nothing honest to show them.
        ///
        /// Their layout files are copied first, into a dated folder of their own.
        /// </summary>
        public static string Prepare(string realDataDirectory, DateTime now, bool fresh = false)
        {
            try
            {
                string sandbox = SandboxFor(realDataDirectory);
                // Checked before anything is copied or deleted.
                if (sandbox == null || !IsSandbox(sandbox, realDataDirectory)) return null;

                string kept = BackupFolderFor(realDataDirectory, now);
                foreach (string name in BackedUpFiles)
                {
                    string file = Path.Combine(realDataDirectory, name);
                    if (!File.Exists(file)) continue;
                    // The dated backup folder is made only when there is a file to put in it, so
                    // empty backups never appear.
                    Directory.CreateDirectory(kept);
                    // Copied before the sandbox is touched, so a failure later still leaves the
                    // backup.
                    File.Copy(file, Path.Combine(kept, name), overwrite: true);
                }

                if (Directory.Exists(sandbox))
                {
                    // never follow a link out of the sandbox: nothing outside it may be deleted
                    if ((File.GetAttributes(sandbox) & FileAttributes.ReparsePoint) != 0) return null;

                    if (fresh)
                    {
                        // keep where the toolbar last was across the fresh start
                        Rectangle? saved = SavedToolbar(sandbox);
                        Directory.Delete(sandbox, recursive: true);
                        Directory.CreateDirectory(sandbox);
                        if (saved != null) KeepPlace(sandbox, saved.Value);
                    }

                    foreach (string name in FreshEveryStart)
                    {
                        string folder = Path.Combine(sandbox, name);
                        // Linked subfolders are left alone for the same reason as the sandbox
                        // itself.
                        if (Directory.Exists(folder) && (File.GetAttributes(folder) & FileAttributes.ReparsePoint) == 0)
                            Directory.Delete(folder, recursive: true);
                    }
                }

                // Recreates the folder whether or not it was just deleted; it is a no-op if the
                // folder is already there.
                Directory.CreateDirectory(sandbox);
                return sandbox;
            }
            catch (Exception error) { error.ToString(); return null; }
        }

        /// <summary>
        /// Folders in the sandbox cleared on every start, not only the first.
        /// </summary>
        public static readonly string[] FreshEveryStart = { "CalraRel", "BPlusV2" };
    }
}
