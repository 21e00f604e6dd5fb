using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// The Past Shelf, on a disk: <c>ODDSMAKER_RECENT.json</c>, in the folder
    /// given by <see cref="Folder"/>.
    /// </summary>
    public static class OmRecentStore
    {
        public const string FileName = "ODDSMAKER_RECENT.json";

        private static List<OmStrategySnapshot> _all;

        // Set when the file exists but could not be read, so it is not overwritten with a partial list.
        private static bool _readFailed;

        /// <summary>Folder to read and write. Wired at layout time; tests point it at a temp folder.</summary>
        public static Func<string> Folder { get; set; }

        /// <summary>Fires after anything on disk changed, so an open drawer redraws.</summary>
        public static event Action Changed;

        public static List<OmStrategySnapshot> All
        {
            get
            {
                Load();
                return _all;
            }
        }

        /// <summary>One row per setup. A later test of the same setup replaces the earlier one rather than stacking a second copy.</summary>
        public static void Put(OmStrategySnapshot s)
        {
            if (s == null || string.IsNullOrWhiteSpace(s.Config)) return;
            Load();
            // A pinned strategy stays pinned when it is saved again.
            s.Pinned = s.Pinned || _all.Any(h => h.Config == s.Config && h.Pinned);
            var before = _all.FirstOrDefault(h => h.Config == s.Config);
            // Saving the same run object again keeps its original time and number, so it does not
            // count as a new run.
            if (before != null && ReferenceEquals(before.Run, s.Run) && before.RunNumber > 0)
            {
                s.SavedAt = before.SavedAt;
                s.RunNumber = before.RunNumber;
            }
            else if (s.RunNumber <= 0)
            {
                s.RunNumber = OmHistoryShelf.NextRun(_all, s.Name);
            }
            // Every row with this config is removed before the new one is put at the top, so the
            // store keeps one row per config.
            _all.RemoveAll(h => h.Config == s.Config);
            _all.Insert(0, s);
            // Trimming runs after the insert, so the new unpinned row is the newest and is never
            // the one cut.
            OmHistoryShelf.Trim(_all);
            Changed_();
        }

        public static void Remove(OmStrategySnapshot s)
        {
            Load();
            if (s == null) return;
            // Removing by reference is tried first. If that fails, matching by config catches a
            // different copy of the same row.
            if (_all.Remove(s) || _all.RemoveAll(h => h.Config == s.Config) > 0) Changed_();
        }

        /// <summary>Several in one save, so a select-then-delete is one rewrite and one redraw rather than one per row.</summary>
        public static int Remove(IEnumerable<OmStrategySnapshot> some)
        {
            Load();
            var removed = 0;
            foreach (var s in (some ?? Enumerable.Empty<OmStrategySnapshot>()).ToList())
            {
                if (s == null) continue;
                if (_all.Remove(s) || _all.RemoveAll(h => h.Config == s.Config) > 0) removed++;
            }
            if (removed > 0) Changed_();
            return removed;
        }

        /// <summary>Save and announce after a caller changed rows of <see cref="All"/> directly.</summary>
        /// <summary>The kept runs a search, a day range and the favourites flag leave, newest first.</summary>
        public static OmStrategySnapshot[] Search(string search, OmPastDays days, bool starredOnly)
        {
            return OmHistoryShelf.Filter(All, search ?? "", starredOnly, days, DateTime.Now).ToArray();
        }

        public static void Touched()
        {
            Load();
            Changed_();
        }

        /// <summary>Forget what was read, so the next use reads the file again.</summary>
        public static void Reset()
        {
            _all = null;
        }

        private static void Changed_()
        {
            Save();
            Changed?.Invoke();
        }

        private static string Path()
        {
            string f = null;
            // If the folder delegate throws, this is treated the same as having no folder: nothing
            // is read or saved.
            try { f = Folder?.Invoke(); } catch (Exception) { /* Nowhere to keep it is the same as not keeping it this time. */ }
            return string.IsNullOrWhiteSpace(f) ? null : System.IO.Path.Combine(f, FileName);
        }

        private static void Load()
        {
            if (_all != null) return;
            // The list is set before the read, so a missing file or a failed read still leaves an
            // empty list and does not retry on every access.
            _all = new List<OmStrategySnapshot>();
            _readFailed = false;
            var p = Path();
            if (p == null) return;
            try
            {
                if (File.Exists(p)) _all = OmHistoryShelf.FromJson(File.ReadAllText(p));
            }
            catch (Exception)
            {
                _all = new List<OmStrategySnapshot>();
                _readFailed = true;
            }
            // Rows read from older files may have no run number, so they are numbered once here as
            // they are loaded.
            OmHistoryShelf.Number(_all);
        }

        private static void Save()
        {
            var p = Path();
            if (p == null || _readFailed) return;
            // WriteAllText replaces the whole file.
            try { File.WriteAllText(p, OmHistoryShelf.ToJson(_all)); }
            catch (Exception)
            {
                // Not saving this time is not worth stopping for.
            }
        }
    }
}
