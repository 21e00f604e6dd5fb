using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// A switch for measuring how long the stages of a run take.
    /// 
    /// It is off unless a measurement is being taken, and it writes its lines to a file on disk
    /// rather than to the screen so that it does not cost more than the work it is timing.
    /// </summary>
    public static class OmTiming
    {
        /// <summary>
        /// One clock for the whole process, so only one measurement can be taken at a time; a
        /// second Begin restarts it and drops the line in progress.
        /// </summary>
        private static readonly Stopwatch Clock = new Stopwatch();
        private static StringBuilder _line;
        private static long _last;

        /// <summary>Where the finished measurements are written.</summary>
        public static string LogFile
        {
            get { return Path.Combine(Path.GetTempPath(), "TIPro-OddsMaker-timing.log"); }
        }

        public static bool Active
        {
            // The line being built is the on switch: Begin creates it and End clears it, so Mark
            // and End do nothing outside a measurement.
            get { return _line != null; }
        }

        /// <summary>Called once, before the work being timed starts.</summary>
        public static void Begin(string what)
        {
            Clock.Restart();
            _last = 0;
            string stamp = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            _line = new StringBuilder(stamp).Append("  ").Append(what);
            // The start goes to the file at once, so a run that never reaches End still leaves a
            // trace of having begun.
            try { File.AppendAllText(LogFile, stamp + "  → " + what + " (started)" + Environment.NewLine); }
            catch { /* a log that cannot be written is not a reason to stop timing the work */ }
        }

        /// <summary>The time since the previous mark, on the line being built.</summary>
        public static void Mark(string stage)
        {
            if (_line == null)
                return;
            long now = Clock.ElapsedMilliseconds;
            _line.Append("  | ").Append(stage).Append(' ')
                 .Append((now - _last).ToString(CultureInfo.InvariantCulture)).Append(" ms");
            _last = now;
        }

        /// <summary>Writes the line that <see cref="Begin"/> started.</summary>
        public static void End(string note = "")
        {
            if (_line == null)
                return;
            // The total counts from Begin, so it is the sum of the marks plus any time after the
            // last one.
            _line.Append("  | TOTAL ").Append(Clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)).Append(" ms");
            if (!string.IsNullOrEmpty(note))
                _line.Append("  (").Append(note).Append(')');
            try { File.AppendAllText(LogFile, _line.ToString() + Environment.NewLine); }
            catch { /* as above */ }
            // Cleared even when the write failed, so the next Begin always starts on an empty
            // line.
            _line = null;
        }
    }
}
