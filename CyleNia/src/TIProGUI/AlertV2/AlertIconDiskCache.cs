/*
 * Keeps downloaded icon SVGs as files in one directory and reports whether a cached copy is fresh,
 * stale, recorded as missing, or unknown. Each icon has a picture file and can also have an empty
 * marker file. The marker's write time records when the icon was found to have no picture, and
 * Find compares both files' write times against the injected clock. Save writes through a uniquely
 * named temporary file, moves it into place and clears any marker, while SaveMissing refreshes the
 * marker. Sweep removes old files of the kinds this class writes, and file-system errors are
 * swallowed so callers get Unknown or a no-op instead of an exception.
 */
using System;
using System.IO;
using System.Text;

namespace CyleNia.TIProGUI.AlertV2
{
    public sealed class AlertIconDiskCache
    {
        /// <summary>
        /// Unknown means nothing usable was found or the disk could not be read; Missing means a
        /// marker younger than the missing window exists.
        /// </summary>
        public enum Lookup { Unknown, Fresh, Stale, Missing }

        private const string Extension = ".svg";
        private const string MissingExtension = ".none";
        private readonly string _directory;
        private readonly Func<DateTime> _utcNow;
        /// <summary>
        /// Age up to which a picture file counts as Fresh; an older one is still returned, but as
        /// Stale.
        /// </summary>
        private readonly TimeSpan _freshFor;
        /// <summary>
        /// How long a marker suppresses lookups; once it is older, Find ignores it and returns
        /// Unknown.
        /// </summary>
        private readonly TimeSpan _missingFor;

        public AlertIconDiskCache(string directory, Func<DateTime> utcNow, TimeSpan freshFor, TimeSpan missingFor)
        {
            _directory = directory;
            // A null clock falls back to the system UTC time, so tests can inject a clock and
            // other callers need not.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _freshFor = freshFor;
            _missingFor = missingFor;
        }

        public string Directory { get { return _directory; } }

        /* name is already only [A-Za-z0-9_-]*.svg (AlertSvgIcons.IsSafeCode guards the code),
         * so no path-tampering check is needed here. */
        private string StemFor(AlertIconKind kind, string name)
        {
            // The prefix separates kinds. For example, Alert "X.svg" becomes "A-X.svg", with marker
            // "A-X.svg.none".
            return (kind == AlertIconKind.Alert ? "A-" : "F-") + name;
        }

        private string PicturePath(AlertIconKind kind, string name)
        {
            return Path.Combine(_directory, StemFor(kind, name));
        }

        private string MissingPath(AlertIconKind kind, string name)
        {
            return Path.Combine(_directory, StemFor(kind, name) + MissingExtension);
        }

        public Lookup Find(AlertIconKind kind, string name, out string svg)
        {
            svg = null;
            try
            {
                // With a six-hour freshness window, a picture written five hours ago gives Fresh
                // and one written seven hours ago gives Stale.
                var path = PicturePath(kind, name);
                if (File.Exists(path))
                {
                    var bytes = File.ReadAllBytes(path);
                    // A zero-length picture file is treated as absent and falls through to the
                    // marker check.
                    if (bytes.Length > 0)
                    {
                        svg = Encoding.UTF8.GetString(bytes);
                        return (_utcNow() - File.GetLastWriteTimeUtc(path)) <= _freshFor ? Lookup.Fresh : Lookup.Stale;
                    }
                }
                var remembered = MissingPath(kind, name);
                if (File.Exists(remembered) && (_utcNow() - File.GetLastWriteTimeUtc(remembered)) <= _missingFor)
                    return Lookup.Missing;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Reached when neither file applies or when reading fails with an I/O or permission
            // error.
            return Lookup.Unknown;
        }

        public void Save(AlertIconKind kind, string name, byte[] bytes)
        {
            // Nothing is written for null or empty content, matching Find's rule that empty
            // pictures do not count.
            if (bytes == null || bytes.Length == 0)
                return;
            try
            {
                System.IO.Directory.CreateDirectory(_directory);
                var path = PicturePath(kind, name);
                var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; /* unique: two workers share the cache, and neither must be able to open (and overwrite) the other's bytes before they are fully written */
                File.WriteAllBytes(temp, bytes); /* a crash can never leave a half-written SVG that would be served next time */
                try
                {
                    // The old file is deleted first because File.Move throws when the destination
                    // already exists.
                    if (File.Exists(path))
                        File.Delete(path);
                    File.Move(temp, path);
                }
                catch (IOException)
                {
                    // If the delete or move fails, the temporary file is removed so it does not
                    // linger until a sweep.
                    TryDelete(temp);
                }
                // The marker is removed after every save attempt, even one whose move failed.
                TryDelete(MissingPath(kind, name));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public void SaveMissing(AlertIconKind kind, string name)
        {
            try
            {
                System.IO.Directory.CreateDirectory(_directory);
                File.WriteAllBytes(MissingPath(kind, name), new byte[0]); /* empty: only the time matters */
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public void Sweep(TimeSpan olderThan)
        {
            try
            {
                if (!System.IO.Directory.Exists(_directory))
                    return;
                // For example, a 60-day window removes only files last written more than 60 days
                // before now.
                var cutOff = _utcNow() - olderThan;
                foreach (var entry in System.IO.Directory.EnumerateFiles(_directory))
                {
                    // Each file has its own try, so one locked or vanished file is skipped without
                    // ending the sweep.
                    try
                    {
                        var extension = Path.GetExtension(entry);
                        // Temporary files end in .tmp because the GUID sits before that suffix, so
                        // all three kinds this class writes are matched.
                        if ((extension == Extension || extension == MissingExtension || extension == ".tmp") && File.GetLastWriteTimeUtc(entry) < cutOff)
                            File.Delete(entry);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
