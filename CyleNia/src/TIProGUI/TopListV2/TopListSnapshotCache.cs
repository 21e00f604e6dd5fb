/*
 * Keeps the latest column layout and rows of each top list in memory, keyed by Key. Every Put,
 * Get, Save and Load trims entries older than Lifetime and, oldest first, any beyond Capacity. The
 * first Put or Get reads the XML file once, under the same lock that guards the map. Put marks the
 * map dirty and, for Shared only, starts a timer that writes every SaveEvery and again at
 * application exit. SaveIfChanged writes a temporary file and then swaps it in, and Load merges
 * restored lists, keeping whichever copy is newer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.TopListV2
{
    /// <summary>
    /// The rows each top list last sent, keyed by list. Kept on disk so a list
    /// is not empty after a restart; entries older than Lifetime are dropped.
    /// </summary>
    public sealed class TopListSnapshotCache
    {
        /// <summary>
        /// Received drives both expiry against Lifetime and eviction of the oldest entry when over
        /// Capacity.
        /// </summary>
        public sealed class Snapshot
        {
            public TopListInfo Info { get; }
            public List<RowData> Rows { get; }
            public DateTime Received { get; }

            public Snapshot(TopListInfo info, List<RowData> rows, DateTime received)
            {
                Info = info;
                Rows = rows;
                Received = received;
            }
        }

        /// <summary>
        /// Enough to bound memory.
        /// </summary>
        public const int Capacity = 40;

        /// <summary>
        /// An injected clock, so tests can control expiry; Shared uses DateTime.Now.
        /// </summary>
        readonly Func<DateTime> _now;
        readonly Dictionary<string, Snapshot> _snapshots = new Dictionary<string, Snapshot>();
        readonly object _mutex = new object();
        /// <summary>
        /// Null means no file: nothing is loaded or written.
        /// </summary>
        readonly string _path;
        // volatile, because it crosses threads and is read outside the lock.
        volatile bool _loaded;
        // Saved on a timer rather than on every arrival.
        bool _dirty;
        /// <summary>
        /// Created at most once, inside StartSaving and under _mutex.
        /// </summary>
        Timer _saveTimer;

        /// <summary>
        /// A 0/1 flag that Interlocked sets, so only the first WarmShared call queues a load.
        /// </summary>
        static int _warmStarted;

        /// <summary>
        /// For example, a list received Monday at 9:00 is dropped once now passes Friday at 9:00.
        /// </summary>
        public static readonly TimeSpan Lifetime = TimeSpan.FromDays(4);

        public static readonly TimeSpan SaveEvery = TimeSpan.FromMinutes(5);

        public static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyleNia", "TopListSnapshots.xml");

        /// <summary>
        /// StartSaving only arms the periodic save for this instance.
        /// </summary>
        public static readonly TopListSnapshotCache Shared =
            new TopListSnapshotCache(() => DateTime.Now, FilePath);

        public TopListSnapshotCache(Func<DateTime> now, string path = null)
        {
            _now = now ?? throw new ArgumentNullException(nameof(now));
            _path = path;
            // With no path there is nothing to read, so the cache counts as already loaded.
            _loaded = path == null;
        }

        /// <summary>
        /// The key for a list. Null means it keeps nothing: a historical
        /// list is not cached.
        /// </summary>
        public static string Key(string config, TopListTimeFrame frame)
        {
            // A null or historical frame gets no key, so Put and Get do nothing for it.
            if (frame == null || frame.IsHistorical)
            {
                return null;
            }
            // A blank name also gives null. Otherwise the key joins name, count and kind with
            // newlines; for example, name "X", count 5 and LiveAlways give "X\n5\nalways".
            string name = (TopListTimeFrame.Strip(config ?? "") ?? "").Trim();
            return name.Length == 0
                ? null
                : name + "\n"
                    + frame.Count.ToString(CultureInfo.InvariantCulture) + "\n"
                    + (frame.Kind == TimeFrameKind.LiveAlways ? "always" : "market");
        }

        public void Put(string key, TopListInfo info, List<RowData> rows)
        {
            // Lists without a key, columns or rows are not stored.
            if (key == null || info?.Columns == null || rows == null)
            {
                return;
            }
            // Loading comes first so the restored entries are already in the map, and Load's merge
            // cannot overwrite this newer one.
            EnsureLoaded();
            var now = _now();
            lock (_mutex)
            {
                // The list is copied, so adding or removing rows in the caller's list later leaves
                // the snapshot alone; the RowData objects themselves are shared.
                _snapshots[key] = new Snapshot(info, new List<RowData>(rows), now);
                // The new entry has the newest Received, so if this makes 41 entries, an older one
                // is evicted rather than this one.
                Trim(now);
                _dirty = true;
            }
            StartSaving();
        }

        public Snapshot Get(string key)
        {
            if (key == null)
            {
                return null;
            }
            EnsureLoaded();
            lock (_mutex)
            {
                // Trims first, so an expired snapshot is not returned even if no Put has happened
                // since it expired.
                Trim(_now());
                return _snapshots.TryGetValue(key, out Snapshot snapshot) ? snapshot : null;
            }
        }

        public int Count { get { lock (_mutex) return _snapshots.Count; } }

        /// <summary>
        /// The caller must hold _mutex. Expired keys are gathered with ToList before any removal,
        /// because a Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        void Trim(DateTime now)
        {
            foreach (var key in _snapshots.Where(pair => now - pair.Value.Received > Lifetime)
                .Select(pair => pair.Key).ToList())
            {
                _snapshots.Remove(key);
            }
            while (_snapshots.Count > Capacity)
            {
                _snapshots.Remove(_snapshots.OrderBy(pair => pair.Value.Received).First().Key);
            }
        }

        /// <summary>
        /// "Last update 9:27 AM", or "Last update Thu 3:04 PM" when it is not from today.
        /// </summary>
        public static string StaleNote(DateTime received) => StaleNote(received, DateTime.Now);

        /// <summary>
        /// For example, a list received Thursday 15:04 and viewed on Friday gives "Last update Thu
        /// 3:04 PM" in an en-US culture; on the same date only the time is shown. Both formats
        /// follow the current culture.
        /// </summary>
        public static string StaleNote(DateTime received, DateTime now)
        {
            return "Last update "
                + (received.Date == now.Date ? "" : received.ToString("ddd") + " ")
                + received.ToString("t");
        }

        /// <summary>
        /// Loads the saved lists ahead of first use.
        /// </summary>
        public void Warm() => EnsureLoaded();

        public static void WarmShared()
        {
            // Exchange returns the old value, so every call after the first returns here.
            if (Interlocked.Exchange(ref _warmStarted, 1) != 0)
            {
                return;
            }
            try
            {
                Task.Run(() => Shared.Warm());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Double-checked: the volatile flag is read without the lock, then checked again inside
        /// it. Load takes _mutex again, which works because C# locks are reentrant on the same
        /// thread. A missing or unreadable file is ignored, and the finally block still marks the
        /// cache loaded, so a bad file is not retried on every call.
        /// </summary>
        void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }
            lock (_mutex)
            {
                if (_loaded)
                {
                    return;
                }
                try
                {
                    if (File.Exists(_path))
                    {
                        using (var input = File.OpenRead(_path))
                        {
                            Load(input);
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    _loaded = true;
                }
            }
        }

        void StartSaving()
        {
            // Only Shared with a path gets a timer; any other instance is written only by explicit
            // SaveIfChanged or Save calls. The unlocked check is repeated under the lock.
            if (_path == null || _saveTimer != null || this != Shared)
            {
                return;
            }
            lock (_mutex)
            {
                if (_saveTimer != null)
                {
                    return;
                }
                // The first tick comes after SaveEvery and then repeats at that interval on a
                // thread-pool thread.
                _saveTimer = new Timer(_ => SaveIfChanged(), null, SaveEvery, SaveEvery);
                // Writes any changes still pending when the application exits.
                System.Windows.Forms.Application.ApplicationExit += (s, e) => SaveIfChanged();
            }
        }

        /// <summary>
        /// Clears _dirty before writing, so a Put that lands during the write sets it again and is
        /// saved on the next tick. If the write fails, _dirty is set back so the write is retried.
        /// </summary>
        public void SaveIfChanged()
        {
            if (_path == null)
            {
                return;
            }
            try
            {
                lock (_mutex)
                {
                    if (!_dirty)
                    {
                        return;
                    }
                    _dirty = false;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // Writing to a side file and then replacing or moving it keeps the existing file
                // from being left half-written.
                string temporary = _path + ".tmp";
                using (var output = File.Create(temporary))
                {
                    Save(output);
                }
                if (File.Exists(_path))
                {
                    File.Replace(temporary, _path, null);
                }
                else
                {
                    File.Move(temporary, _path);
                }
            }
            catch (Exception)
            {
                lock (_mutex)
                {
                    _dirty = true;
                }
            }
        }

        /// <summary>
        /// Copies the entries under the lock and builds the XML outside it, so Put and Get are not
        /// held up by serialization.
        /// </summary>
        public void Save(Stream stream)
        {
            List<KeyValuePair<string, Snapshot>> snapshots;
            var now = _now();
            lock (_mutex)
            {
                Trim(now);
                snapshots = _snapshots.ToList();
            }
            var document = new XmlDocument();
            var root = document.CreateElement("TOP_LIST_SNAPSHOTS");
            root.SetAttribute("VERSION", "1");
            document.AppendChild(root);
            foreach (var pair in snapshots)
            {
                try
                {
                    root.AppendChild(ListElement(document, pair.Key, pair.Value));
                }
                catch (Exception)
                {
                    // One list that will not write shouldn't cost the rest.
                }
            }
            document.Save(stream);
        }

        /// <summary>
        /// RECEIVED uses the round-trip "o" format, which Load parses with RoundtripKind. Each
        /// column becomes an element named by its wire name; flags are written as "1"/"0" and
        /// doubles as invariant "R" text.
        /// </summary>
        static XmlElement ListElement(XmlDocument document, string key, Snapshot snapshot)
        {
            var node = document.CreateElement("LIST");
            node.SetAttribute("KEY", key);
            node.SetAttribute("RECEIVED", snapshot.Received.ToString("o", CultureInfo.InvariantCulture));
            var info = snapshot.Info;
            if (info.Config != null) node.SetAttribute("CONFIG", info.Config);
            if (info.WindowName != null) node.SetAttribute("WINDOW_NAME", info.WindowName);
            if (info.ServerSort != null) node.SetAttribute("SERVER_SORT", info.ServerSort);

            var columns = document.CreateElement("COLUMNS");
            foreach (var column in info.Columns)
            {
                var element = TryElement(document, column.WireName);
                if (element == null)
                {
                    continue;
                }
                SetIf(element, "CODE", column.InternalCode);
                element.SetAttribute("TEXT_HEADER", column.TextHeader ? "1" : "0");
                SetIf(element, "FORMAT", column.Format);
                SetIf(element, "GRAPHICS", column.Graphics);
                element.SetAttribute("DEFAULT_VISIBLE", column.DefaultVisible ? "1" : "0");
                element.SetAttribute("REAL_TIME_UPDATES", column.RealTimeUpdates ? "1" : "0");
                SetIf(element, "SIZE_HINT", column.SizeHint);
                if (column.MinForColor.HasValue)
                        element.SetAttribute("MIN_FOR_COLOR", column.MinForColor.Value.ToString("R", CultureInfo.InvariantCulture));
                if (column.MidForColor.HasValue)
                    element.SetAttribute("MID_FOR_COLOR", column.MidForColor.Value.ToString("R", CultureInfo.InvariantCulture));
                if (column.MaxForColor.HasValue)
                    element.SetAttribute("MAX_FOR_COLOR", column.MaxForColor.Value.ToString("R", CultureInfo.InvariantCulture));
                    // Unlike the optional attributes, MINIMUMWIDTH is always written.
                    element.SetAttribute("MINIMUMWIDTH",
                        column.MinimumWidth.ToString(CultureInfo.InvariantCulture));
                SetIf(element, "DESCRIPTION", column.Description);
                SetIf(element, "UNITS", column.Units);
                columns.AppendChild(element);
            }
            node.AppendChild(columns);

            var rows = document.CreateElement("ROWS");
            foreach (RowData row in snapshot.Rows)
            {
                var element = document.CreateElement("ROW");
                foreach (var pair in row.Data)
                {
                    // Only string keys with string values are kept, and each key becomes the name
                    // of an attribute.
                    if (!(pair.Key is string wire) || !(pair.Value is string cell))
                    {
                        continue;
                    }
                    if (IsName(wire))
                    {
                        element.SetAttribute(wire, cell);
                    }
                }
                rows.AppendChild(element);
            }
            node.AppendChild(rows);
            return node;
        }

        /// <summary>
        /// Malformed XML throws out of document.Load to the caller, and EnsureLoaded swallows it.
        /// For each entry, a list with no KEY, an unparseable RECEIVED, an age over Lifetime, a
        /// future time, or no columns is skipped.
        /// </summary>
        public void Load(Stream stream)
        {
            var document = new XmlDocument();
            document.Load(stream);
            var now = _now();
            var loaded = new List<KeyValuePair<string, Snapshot>>();
            foreach (var node in Children(document.DocumentElement, "LIST"))
            {
                try
                {
                    var key = node.Attributes?["KEY"]?.Value;
                    if (string.IsNullOrEmpty(key))
                    {
                        continue;
                    }
                    if (!DateTime.TryParse(node.Attributes["RECEIVED"]?.Value,
                        CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime received))
                    {
                        continue;
                    }
                    // A timestamp in the future, for example after the clock was set back, is
                    // skipped as well.
                    if (now - received > Lifetime || received > now)
                    {
                        continue;
                    }
                    var columns = new List<ColumnInfo>();
                    foreach (var c in Children(node.SelectSingleNode("COLUMNS"), null))
                    {
                        // Every element child of COLUMNS becomes a column, whatever its name.
                        columns.Add(new ColumnInfo(c, "TOP_LIST_WINDOW"));
                    }
                    if (columns.Count == 0)
                    {
                        continue;
                    }
                    var rows = new List<RowData>();
                    foreach (var row in Children(node.SelectSingleNode("ROWS"), "ROW"))
                    {
                        var data = new RowData();
                        foreach (XmlAttribute attribute in row.Attributes)
                        {
                            // Every attribute of a ROW becomes a cell, keyed by its local name.
                            data.Data[attribute.LocalName] = attribute.Value;
                        }
                        rows.Add(data);
                    }
                    var info = new TopListInfo
                    {
                        Config = node.Attributes["CONFIG"]?.Value,
                        WindowName = node.Attributes["WINDOW_NAME"]?.Value,
                        ServerSort = node.Attributes["SERVER_SORT"]?.Value,
                        Columns = columns.AsReadOnly(),
                    };
                    loaded.Add(new KeyValuePair<string, Snapshot>(key, new Snapshot(info, rows, received)));
                }
                catch (Exception)
                {
                    // One broken entry loses that list; it doesn't cost the rest.
                }
            }
            lock (_mutex)
            {
                // A list received since start-up is newer, so it supersedes what was restored.
                foreach (var pair in loaded)
                {
                    if (!_snapshots.TryGetValue(pair.Key, out Snapshot existing)
                        || existing.Received < pair.Value.Received)
                    {
                        _snapshots[pair.Key] = pair.Value;
                    }
                }
                // The restored entries can push the count past Capacity, so the map is trimmed
                // after merging.
                Trim(now);
            }
        }

        /// <summary>
        /// A null parent gives an empty sequence, and a null name matches every element child.
        /// </summary>
        static IEnumerable<XmlElement> Children(XmlNode parent, string name)
        {
            if (parent == null)
            {
                return Enumerable.Empty<XmlElement>();
            }
            return parent.ChildNodes.OfType<XmlElement>()
                .Where(e => name == null || e.Name == name).ToList();
        }

        static void SetIf(XmlElement node, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                node.SetAttribute(name, value);
            }
        }

        static bool IsName(string name)
        {
            try
            {
                // VerifyName throws XmlException for a string that is not a valid XML name, for
                // example one that begins with a digit.
                XmlConvert.VerifyName(name);
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// A wire name is used as an element name, and XML will not take every name
        /// on the wire; one that is not a valid name is dropped rather than the list.
        /// </summary>
        static XmlElement TryElement(XmlDocument document, string name)
        {
            return string.IsNullOrEmpty(name) || !IsName(name) ? null : document.CreateElement(name);
        }
    }
}
