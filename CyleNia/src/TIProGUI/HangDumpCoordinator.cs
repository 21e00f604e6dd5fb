/*
 * Decides, from repeated reports of how long the UI thread has been silent, whether a hang dump is
 * owed, then runs the write and keeps the per-run counts. Observe updates a continuous watch and,
 * when every limit allows, returns a request and marks a write as in progress. The caller passes
 * that request to Run, which writes through the supplied writer into a temporary file, renames it,
 * prunes older dumps and clears the mark. All mutable state sits behind one lock, but Run does its
 * file work outside it, so looks keep arriving during a long write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Watches how long the UI thread has gone without a message pump and decides when it is time to write a dump; one
    /// instance for the whole process.
    /// </summary>
    public sealed class HangDumpCoordinator
    {
        /// <summary>
        /// The longest gap between looks that still counts as one continuous watch.  After a longer gap the watch starts
        /// again from the silence seen at that look.
        /// </summary>
        public const long MaxWatchGapMs = 3000;

        /// <summary>
        /// How much less than the threshold the silence watched over may be when the watch started late.
        /// </summary>
        public const long WatchToleranceMs = 2000;

        /// <summary>
        /// Once a write has been attempted, how long to wait before trying again.
        /// </summary>
        public const long RetryAfterMs = 10000;

        /// <summary>
        /// How long after a dump was written before a further one may be taken.
        /// </summary>
        public const long SpacingAfterDumpMs = 30000;

        private readonly HangDumpSettings _settings;
        private readonly string _folder;
        private readonly Func<long> _clockMs;
        private readonly HangDumpWriter _writer;
        private readonly Func<DateTime> _now;
        private readonly int _processId;
        private readonly Func<int, bool> _isProcessRunning;
        private readonly long _startedMs;
        private readonly object _gate = new object();
        /// <summary>
        /// False until the first look, and the first look always starts a watch.
        /// </summary>
        private bool _watching;
        /// <summary>
        /// Silence reported at the first look of the current watch; it is subtracted from later
        /// silence to tell how much of the hang was actually watched.
        /// </summary>
        private long _watchStartedAtSilentMs;
        private long _lastLookClockMs;
        private long _lastLookSilentMs;
        private int _attempts;
        private int _written;
        /// <summary>
        /// Set by Observe when it hands out a request and cleared only by Run, so no second request
        /// is issued while one is being written.
        /// </summary>
        private bool _inProgress;
        private long _lastAttemptClockMs;
        /// <summary>
        /// Clock time at the end of the last successful write, the point that SpacingAfterDumpMs
        /// counts from.
        /// </summary>
        private long _lastWrittenClockMs;
        private string _lastWrittenPath;
        private string _lastError;

        /// <summary>
        /// Uses the local wall clock for file names, this process's id, and a live check through
        /// Process for leftover files.
        /// </summary>
        public HangDumpCoordinator(HangDumpSettings settings, string folder, Func<long> clockMs, HangDumpWriter writer)
            : this(settings, folder, clockMs, writer, () => DateTime.Now, CurrentProcessId(), IsProcessRunning)
        {
        }

        public HangDumpCoordinator(HangDumpSettings settings, string folder, Func<long> clockMs, HangDumpWriter writer,
                                   Func<DateTime> now, int processId, Func<int, bool> isProcessRunning)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            if (string.IsNullOrEmpty(folder)) throw new ArgumentException("a folder is needed", "folder");
            if (clockMs == null) throw new ArgumentNullException("clockMs");
            if (writer == null) throw new ArgumentNullException("writer");
            _settings = settings;
            _folder = folder;
            _clockMs = clockMs;
            _writer = writer;
            // A null clock for names falls back to the local wall clock.
            _now = now ?? new Func<DateTime>(() => DateTime.Now);
            _processId = processId;
            // With no process check supplied, every other process counts as stopped, so
            // CleanLeftovers deletes its temporary files too.
            _isProcessRunning = isProcessRunning ?? new Func<int, bool>(delegate { return false; });
            // Start of the startup window, measured on the supplied clock.
            _startedMs = clockMs();
        }

        public string Folder { get { return _folder; } }
        public HangDumpSettings Settings { get { return _settings; } }

        /// <summary>How many have been written this run.</summary>
        public int Written { get { lock (_gate) return _written; } }

        /// <summary>How many were attempted, including the failures.</summary>
        public int Attempts { get { lock (_gate) return _attempts; } }

        #region Observe

        /// <summary>
        /// One look at the UI thread, which has gone without a message pump for <paramref name="silentForMs"/>.  Returns a
        /// dump to take when one is owed, or null: the decision and everything to report it are in the request, so the
        /// caller only runs it.
        /// </summary>
        public HangDumpRequest Observe(long silentForMs)
        {
            try
            {
                lock (_gate)
                {
                    var now = _clockMs();
                    // The watch restarts at the current silence when none was running, when more
                    // than MaxWatchGapMs passed since the last look, or when the silence shrank,
                    // which means the pump ran in between.
                    if (!_watching || now - _lastLookClockMs > MaxWatchGapMs || silentForMs < _lastLookSilentMs)
                        _watchStartedAtSilentMs = silentForMs;
                    // The look is recorded before any early return, so the watch stays current
                    // even while dumps are off, in progress or used up.
                    _watching = true;
                    _lastLookClockMs = now;
                    _lastLookSilentMs = silentForMs;

                    if (!_settings.Enabled || _inProgress || _written >= _settings.MaxPerProcess || _attempts >= _settings.MaxAttempts)
                        return null;
                    // The startup threshold applies only while the clock is within StartupWindowMs
                    // of construction; a window of zero or less turns it off.
                    var duringStartup = _settings.StartupWindowMs > 0 && now - _startedMs < _settings.StartupWindowMs;
                    var threshold = duringStartup ? _settings.StartupThresholdMs : _settings.ThresholdMs;
                    // After the first dump the threshold is raised to LaterThresholdMs, but never
                    // lowered by it.
                    if (_written > 0)
                        threshold = Math.Max(threshold, _settings.LaterThresholdMs);
                    if (silentForMs < threshold)
                        return null;
                    // Refuses when too little of the silence was watched. Example: with a
                    // threshold of 10000 ms and a watch that started at 4000 ms of silence, a look
                    // at 11000 ms has watched only 7000 ms. That is under 10000 - 2000 = 8000, so
                    // nothing is owed. A look at 12000 ms has watched exactly 8000 ms and passes.
                    if (silentForMs - _watchStartedAtSilentMs < threshold - WatchToleranceMs)
                        return null;
                    // Any earlier attempt blocks another for RetryAfterMs, counted from when that
                    // attempt was handed out.
                    if (_attempts > 0 && now - _lastAttemptClockMs < RetryAfterMs)
                        return null;
                    if (_written > 0 && now - _lastWrittenClockMs < SpacingAfterDumpMs)
                        return null;

                    // Each request counts as an attempt before it is written, so failures use up
                    // MaxAttempts too. Every request returned must reach Run, the only place
                    // _inProgress is cleared.
                    _attempts++;
                    _inProgress = true;
                    _lastAttemptClockMs = now;
                    // The attempt number goes into the file name together with the wall-clock time
                    // and the process id.
                    var name = HangDumpFolder.FileName(_now(), _processId, _attempts);
                    var path = Path.Combine(_folder, name);
                    // DumpNumber is the number this write will have if it succeeds.
                    return new HangDumpRequest
                    {
                        Path = path,
                        TempPath = path + ".tmp",
                        SilentForMs = silentForMs,
                        ThresholdMs = threshold,
                        DuringStartup = duringStartup,
                        Attempt = _attempts,
                        DumpNumber = _written + 1,
                        MaxDumps = _settings.MaxPerProcess
                    };
                }
            }
            catch (Exception)
            {
                // Any failure while deciding is treated as nothing owed.
                return null;
            }
        }
        #endregion

        #region Run

        /// <summary>
        /// Writes the dump the request named, prunes older dumps, and records the result.  The file is written under a
        /// temporary name, moved onto the real name only once it has been checked, and removed again if any of that fails.
        /// </summary>
        public HangDumpOutcome Run(HangDumpRequest request)
        {
            // Path is filled in up front, so a failed outcome still names the intended file.
            var outcome = new HangDumpOutcome { Request = request, Path = request.Path };
            var started = _clockMs();
            try
            {
                string folderNote;
                // The folder is readied before the writer runs, and any note it returns is carried
                // on the outcome.
                HangDumpFolder.Prepare(_folder, out folderNote);
                outcome.FolderNote = folderNote;

                // The writer gets the temporary path and the byte limit. A null result, a reported
                // failure, or a missing, empty or oversized file each leave an error and no dump.
                var written = _writer(request.TempPath, _settings.MaxBytes);
                if (written == null)
                    outcome.Error = "the dump writer returned nothing";
                else if (!written.Succeeded)
                    outcome.Error = string.IsNullOrEmpty(written.Error) ? "the dump writer failed" : written.Error;
                else
                {
                    outcome.Detail = written.Detail;
                    // The file on disk is checked independently of what the writer reported.
                    // Example: an oversized file of 157,286,400 bytes is reported as 150 MB by
                    // integer division.
                    var info = new FileInfo(request.TempPath);
                    if (!info.Exists)
                        outcome.Error = "the dump writer reported success but left no file";
                    else if (info.Length == 0)
                        outcome.Error = "the dump file is empty";
                    else if (info.Length > _settings.MaxBytes)
                        outcome.Error = string.Format(CultureInfo.InvariantCulture,
                            "the dump came to {0} MB, more than the limit of {1} MB, so it was deleted",
                            info.Length / (1024 * 1024), _settings.MaxMegabytes);
                    else
                    {
                        // File.Move throws if the final name already exists; that lands in the
                        // catch below as the error.
                        File.Move(request.TempPath, request.Path);
                        outcome.Bytes = info.Length;
                        outcome.Written = true;
                    }
                }
            }
            catch (Exception e)
            {
                outcome.Error = e.GetType().Name + ": " + e.Message;
            }
            finally
            {
                try
                {
                    // After a successful move the temporary name is gone, so this only removes
                    // what a failed write left behind; a failed delete is ignored.
                    if (File.Exists(request.TempPath))
                        File.Delete(request.TempPath);
                }
                catch (Exception)
                {
                }
            }

            // Pruning runs only after a dump was written, and outside the lock.
            if (outcome.Written)
                outcome.Pruned.AddRange(Prune());
            outcome.ElapsedMs = _clockMs() - started;

            // Counts and the in-progress mark are updated together in one locked step, so Observe
            // sees the finished state all at once.
            lock (_gate)
            {
                _inProgress = false;
                if (outcome.Written)
                {
                    _written++;
                    _lastWrittenPath = outcome.Path;
                    // Spacing is measured from the end of the write, not from when it was
                    // requested.
                    _lastWrittenClockMs = _clockMs();
                }
                else
                    _lastError = outcome.Error;
            }
            return outcome;
        }
        #endregion

        #region Clean up leftovers

        /// <summary>
        /// Deletes the temporary files earlier writes left behind, except those of another process that is still running.
        /// </summary>
        public List<string> CleanLeftovers()
        {
            var removed = new List<string>();
            try
            {
                if (!Directory.Exists(_folder))
                    return removed;
                foreach (var path in Directory.GetFiles(_folder, "TIPro-hang-*.tmp"))
                {
                    var name = Path.GetFileName(path);
                    // The wildcard pattern is only a first filter; names that HangDumpFolder does
                    // not take for temporary files are left alone.
                    if (!HangDumpFolder.IsTemporary(name))
                        continue;
                    int pid;
                    // A file is kept only when its name yields the id of another process that is
                    // still running. Files of this process, of stopped processes, or with no
                    // readable id are deleted.
                    if (HangDumpFolder.TryGetProcessId(name, out pid) && pid != _processId && _isProcessRunning(pid))
                        continue;
                    try
                    {
                        // A file that cannot be deleted is skipped and not reported.
                        File.Delete(path);
                        removed.Add(name);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            return removed;
        }

        private List<string> Prune()
        {
            var removed = new List<string>();
            try
            {
                // Sorted newest first by last write time, with ties broken by name in descending
                // ordinal order, so the order is stable.
                var old = new DirectoryInfo(_folder).GetFiles("TIPro-hang-*")
                    .Where(delegate (FileInfo f) { return HangDumpFolder.IsDump(f.Name); })
                    .OrderByDescending(delegate (FileInfo f) { return f.LastWriteTimeUtc; })
                    .ThenByDescending(delegate (FileInfo f) { return f.Name; }, StringComparer.Ordinal)
                    .ToList();
                // The first KeepFiles entries survive. Example: KeepFiles of 3 with five dumps
                // deletes the two oldest; KeepFiles of 0 deletes every dump, including the one
                // just written.
                for (int i = _settings.KeepFiles; i < old.Count; i++)
                {
                    try
                    {
                        old[i].Delete();
                        removed.Add(old[i].Name);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            return removed;
        }
        #endregion

        #region Talking about it

        /// <summary>
        /// The checks run in priority order: off, all dumps written, attempts used up, writing now,
        /// then the two waiting states; the first match wins.
        /// </summary>
        public string StatusLine()
        {
            lock (_gate)
            {
                if (!_settings.Enabled)
                    return "hang dump: off";
                // The count is shown only when more than one dump is allowed.
                if (_written >= _settings.MaxPerProcess)
                    return "hang dump: already written this run"
                        + (_settings.MaxPerProcess > 1 ? " (" + _written + " of " + _settings.MaxPerProcess + ")" : "")
                        + (_lastWrittenPath == null ? "" : " (" + _lastWrittenPath + ")");
                if (_attempts >= _settings.MaxAttempts)
                    return "hang dump: gave up this run after " + _attempts + " attempt(s), " + _written + " written"
                        + (_lastError == null ? "" : " (last failure: " + _lastError + ")");
                if (_inProgress)
                    return "hang dump: being written now";
                if (_written > 0)
                    return string.Format(CultureInfo.InvariantCulture,
                        "hang dump: {0} of {1} written this run{2}; a further one needs {3} s of silence",
                        _written, _settings.MaxPerProcess, _lastWrittenPath == null ? "" : " (" + _lastWrittenPath + ")",
                        _settings.LaterThresholdSeconds);
                return string.Format(CultureInfo.InvariantCulture,
                    "hang dump: not yet written, will be after {0} s of silence", _settings.ThresholdSeconds);
            }
        }

        public static string StartLine(HangDumpRequest request)
        {
            // The extra text appears only from the second dump on. Example: a ThresholdMs of 60000
            // prints as 60 s, and a SilentForMs of 61234 as 61.2s.
            var after = request.DumpNumber > 1
                ? string.Format(CultureInfo.InvariantCulture,
                    " (dump {0} of at most {1} in this run: the silence has reached the {2:F0} s that a further one waits for)",
                    request.DumpNumber, request.MaxDumps, request.ThresholdMs / 1000.0)
                : "";
            return string.Format(CultureInfo.InvariantCulture,
                "UI THREAD STUCK - no message pump for {0:F1}s, writing a hang dump to {1}{2}",
                request.SilentForMs / 1000.0, request.Path, after);
        }

        public static string ResultLine(HangDumpOutcome outcome)
        {
            // The success line carries the writer's detail and the names of pruned dumps only when
            // there are any.
            if (outcome.Written)
                return string.Format(CultureInfo.InvariantCulture,
                    "UI THREAD STUCK - a dump was written to {0} ({1}, {2} ms{3}{4}). It is a copy of this process's memory: it stays on this machine and Support Files never includes it.",
                    outcome.Path, FormatBytes(outcome.Bytes), outcome.ElapsedMs,
                    string.IsNullOrEmpty(outcome.Detail) ? "" : "; " + outcome.Detail,
                    outcome.Pruned.Count == 0 ? "" : "; older dump(s) deleted: " + string.Join(", ", outcome.Pruned));
            return "UI THREAD STUCK - no hang dump was written: " + outcome.Error;
        }

        public static string FormatBytes(long bytes)
        {
            // Sizes of one mebibyte and above print with one decimal as MB, and smaller sizes as
            // whole KB. Example: 1,572,864 gives 1.5 MB, and 10,240 gives 10 KB.
            if (bytes >= 1024 * 1024)
                return (bytes / (1024.0 * 1024.0)).ToString("F1", CultureInfo.InvariantCulture) + " MB";
            return (bytes / 1024.0).ToString("F0", CultureInfo.InvariantCulture) + " KB";
        }
        #endregion

        #region Plumbing

        private static int CurrentProcessId()
        {
            // The Process object is disposed once its id has been read.
            using (var process = Process.GetCurrentProcess())
                return process.Id;
        }

        private static bool IsProcessRunning(int processId)
        {
            try
            {
                // Any failure, including an id with no process behind it, counts as not running.
                using (var process = Process.GetProcessById(processId))
                    return !process.HasExited;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion
    }
}
