/*
 * Supplies vector icons for symbol codes by fetching SVG files from a configured web address in
 * the background and caching them on disk through AlertIconDiskCache. Get returns one shared
 * VectorIcons record per kind and code straight away and queues its wide drawing, while WantSquare
 * queues the square drawing on demand. Up to four worker tasks drain the queue, and each job runs
 * Load, which tries the disk and then the web and posts rendered drawings to the UI dispatcher.
 * Queue, worker count and per-icon state change under _lock, and Failed requeues transient
 * failures after growing delays. Shared builds a process-wide instance lazily, and Use can replace
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using CyleNia.TIProGUI.SymbolPlus;
using CyleNia.XML;

namespace CyleNia.TIProGUI.AlertV2
{
    public sealed class AlertSvgIcons
    {
        public const string DefaultAddress = "https://www.alert-icons.example/cms_static/images/alerts/";
        /// <summary>
        /// Default age under which a cached picture is served without fetching it again.
        /// </summary>
        private static readonly TimeSpan DefaultFreshFor = TimeSpan.FromHours(6);
        /// <summary>
        /// How long a recorded no-icon answer suppresses new fetches for that file.
        /// </summary>
        private static readonly TimeSpan MissingFor = TimeSpan.FromMinutes(20);
        /// <summary>
        /// Cache files untouched for this long are removed by the sweep started in the constructor.
        /// </summary>
        private static readonly TimeSpan KeepFor = TimeSpan.FromDays(60);
        private static readonly object SharedLock = new object();
        private static AlertSvgIcons _shared;
        /// <summary>
        /// Maximum number of concurrent worker tasks; the same number is passed to
        /// HttpLogoFetch.Prepare.
        /// </summary>
        private const int Workers = 4;
        private readonly System.Windows.Threading.Dispatcher _ui;
        private readonly string _address;
        private readonly AlertIconDiskCache _disk;
        private readonly Func<Uri, Task<LogoFetch>> _fetch;
        private readonly Func<DateTime> _utcNow;
        private readonly object _lock = new object();
        /// <summary>
        /// One record per key, "A:" or "F:" plus the code; records are never removed, so repeated
        /// Get calls share state.
        /// </summary>
        private readonly Dictionary<string, VectorIcons> _icons = new Dictionary<string, VectorIcons>(StringComparer.Ordinal);
        /// <summary>
        /// Pending jobs; the bool is true for the square drawing and false for the wide one.
        /// </summary>
        private readonly Queue<KeyValuePair<VectorIcons, bool>> _waiting = new Queue<KeyValuePair<VectorIcons, bool>>();
        /// <summary>
        /// Live workers; Enqueue increments it and a worker decrements it only on finding the queue
        /// empty, both under _lock.
        /// </summary>
        private int _running;
        public static AlertSvgIcons Shared
        {
            get
            {
                lock (SharedLock)
                {
                    if (_shared != null)
                        return _shared;
                    // Null is returned without being cached, so a later call can still build the
                    // instance once settings arrive.
                    if (!GuiEnvironment.ReceivedGlobalSettings)
                        return null;
                    try
                    {
                        string address = DefaultAddress;
                        double hours = DefaultFreshFor.TotalHours;
                        // Errors while reading settings keep the defaults, but an explicit ENABLED
                        // of false returns null on every call, since nothing is cached.
                        try
                        {
                            var node = XmlHelper.Node(GuiEnvironment.GlobalSettings, "ALERT_ICONS");
                            if (!XmlHelper.Property(node, "ENABLED", true))
                                return null;
                            address = XmlHelper.Property(node, "SOURCE", address);
                            double configured;
                            if (double.TryParse(XmlHelper.Property(node, "FRESH_HOURS", ""),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out configured))
                                hours = configured;
                        }
                        catch (Exception) { }
                        // Freshness hours are clamped to between 0.05 and 720, so a configured
                        // 1000 becomes 720. The dispatcher captured belongs to the thread that
                        // makes the first successful call, and drawings are later posted to it.
                        _shared = new AlertSvgIcons(System.Windows.Threading.Dispatcher.CurrentDispatcher, DefaultDirectory,
                            address, HttpLogoFetch.Get, () => DateTime.UtcNow,
                            TimeSpan.FromHours(Math.Max(0.05, Math.Min(hours, 720))));
                        return _shared;
                    }
                    catch (Exception) { return null; }
                }
            }
        }
        /// <summary>
        /// Replaces the shared instance; passing null lets the next Shared call build one from
        /// settings.
        /// </summary>
        public static void Use(AlertSvgIcons service)
        {
            lock (SharedLock)
            {
                _shared = service;
            }
        }
        private static string DefaultDirectory
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyleNia", "AlertIcons");
            }
        }
        public AlertSvgIcons(System.Windows.Threading.Dispatcher ui, string cacheDirectory, string address, Func<Uri, Task<LogoFetch>> fetch,
            Func<DateTime> utcNow, TimeSpan? freshFor = null)
        {
            _ui = ui;
            // The address is trimmed and given a trailing slash so a file name can be appended
            // directly, turning "x/icons" into "x/icons/".
            _address = string.IsNullOrWhiteSpace(address) ? DefaultAddress : address.Trim();
            if (!_address.EndsWith("/", StringComparison.Ordinal))
                _address += "/";
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _disk = new AlertIconDiskCache(cacheDirectory, _utcNow, freshFor ?? DefaultFreshFor, MissingFor);
            _fetch = fetch ?? HttpLogoFetch.Get;
            try { HttpLogoFetch.Prepare(new Uri(_address), Workers); } catch (Exception) { } /* a bad address fails through the workers too */
            // Old cache files are swept in the background on every construction, without blocking
            // the caller.
            Task.Run(() => _disk.Sweep(KeepFor));
        }
        /* True when no icon is waiting or loading. */
        public bool Idle
        {
            get
            {
                // Busy is cleared while a retry delay in Failed runs, so an icon waiting there
                // does not make this false.
                lock (_lock)
                    foreach (var icon in _icons.Values)
                        if (icon.WideState.Busy || icon.SquareState.Busy)
                            return false;
                return true;
            }
        }

        /* The file name a symbol's icon is published under. */
        public static string FileName(string code, bool square)
        { return code + (square ? "_sq" : "") + ".svg"; }

        /* The code is spliced into an address and a file name. */
        public static bool IsSafeCode(string code)
        {
            // Empty codes and codes longer than 40 characters fail, as does any character outside
            // ASCII letters, digits, underscore and hyphen; "AB_1" passes and "A.B" fails.
            if (string.IsNullOrEmpty(code) || code.Length > 40)
                return false;
            foreach (var c in code)
                if (!(('A' <= c && c <= 'Z') || ('a' <= c && c <= 'z') || ('0' <= c && c <= '9') || c == '_' || c == '-'))
                    return false;
            return true;
        }

        /* The record for this code. It carries no drawing of its own, so asking is always safe;
         * the drawings - and the square one, only when asked - arrive later on the UI thread. */
        public VectorIcons Get(AlertIconKind kind, string code)
        {
            // Kinds get distinct key prefixes, so one code can hold both an Alert and a non-Alert
            // record.
            var key = (kind == AlertIconKind.Alert ? "A:" : "F:") + code;
            lock (_lock)
            {
                if (_icons.TryGetValue(key, out var icons))
                    return icons;
                icons = new VectorIcons(kind, code);
                _icons[key] = icons;
                // An unsafe code is stored with both states marked None, so it is never fetched
                // and later calls return the same empty record.
                if (!IsSafeCode(code))
                {
                    icons.WideState.None = true;
                    icons.SquareState.None = true;
                    return icons;
                }
                Enqueue(icons, false);
                return icons;
            }
        }
        public void WantSquare(VectorIcons icons)
        {
            // Square drawings exist only for the Alert kind, so other kinds ignore the request.
            if (icons == null || icons.Kind != AlertIconKind.Alert)
                return;
            lock (_lock)
            {
                var state = icons.SquareState;
                // Asked is set once and not cleared here, so repeated calls queue at most one
                // square job per record; later attempts come only from Failed.
                if (state.Asked || state.Busy || state.None || icons.Square != null)
                    return;
                state.Asked = true;
                Enqueue(icons, true);
            }
        }
        /// <summary>
        /// Callers must hold _lock. Busy is set before queueing so Idle and WantSquare see the job
        /// at once, and a new worker starts only while fewer than four run; otherwise a running
        /// worker picks the job up.
        /// </summary>
        private void Enqueue(VectorIcons icons, bool square)
        {
            (square ? icons.SquareState : icons.WideState).Busy = true;
            _waiting.Enqueue(new KeyValuePair<VectorIcons, bool>(icons, square));
            if (_running < Workers)
            {
                _running++;
                Task.Run(Work);
            }
        }
        private async Task Work()
        {
            while (true)
            {
                KeyValuePair<VectorIcons, bool> job;
                lock (_lock)
                {
                    // The empty check and decrement share the lock with Enqueue, so a job queued
                    // at that moment is either taken by this worker or starts a new one.
                    if (_waiting.Count == 0)
                    {
                        _running--;
                        return;
                    }
                    job = _waiting.Dequeue();
                }
                var state = job.Value ? job.Key.SquareState : job.Key.WideState;
                try
                {
                    await Load(job.Key, job.Value).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Any exception escaping Load counts as a transient failure and schedules a
                    // retry.
                    Failed(job.Key, job.Value);
                }
                finally
                {
                    // Busy is cleared after every job, successful or not; a requeue from Failed
                    // sets it again.
                    lock (_lock)
                        state.Busy = false;
                }
            }
        }

        /* Disk first, then the web; a drawing arrives as soon as it exists, and the disk copy
         * is refreshed afterwards. A stale drawing is shown meanwhile - a logo that is a few
         * hours old beats no logo while waiting on the network. */
        private async Task Load(VectorIcons icons, bool square)
        {
            // Code "ABC" with square set gives the name "ABC_sq.svg".
            var name = FileName(icons.Code, square);
            var state = square ? icons.SquareState : icons.WideState;
            var shown = false;
            var found = _disk.Find(icons.Kind, name, out var svg);
            if (found == AlertIconDiskCache.Lookup.Fresh || found == AlertIconDiskCache.Lookup.Stale)
            {
                var drawing = SvgIconRenderer.Render(svg);
                // A cached file that fails to render falls through to the web as if nothing were
                // cached.
                if (drawing != null)
                {
                    Show(icons, square, drawing);
                    // A fresh copy ends the job. A stale one stays shown while the web copy is
                    // fetched, and shown keeps a later no-icon answer from marking it None.
                    if (found == AlertIconDiskCache.Lookup.Fresh)
                        return;
                    shown = true;
                }
            }
            else if (found == AlertIconDiskCache.Lookup.Missing)
            {
                // A remembered no-icon answer settles the state without any network request.
                lock (_lock) state.None = true;
                return;
            }
            LogoFetch answer;
            // A null answer and a thrown fetch both become a new LogoFetch, so the status checks
            // below never see null.
            try { answer = await _fetch(new Uri(_address + name)).ConfigureAwait(false) ?? new LogoFetch(); }
            catch (Exception) { answer = new LogoFetch(); }
            // Only a 200 with content is rendered, and the bytes are saved only after they render,
            // so unreadable files never reach the disk cache.
            if (answer.Status == 200 && answer.Bytes != null && answer.Bytes.Length > 0)
            {
                var drawing = SvgIconRenderer.Render(Encoding.UTF8.GetString(answer.Bytes));
                if (drawing != null)
                {
                    _disk.Save(icons.Kind, name, answer.Bytes);
                    // Success resets the retry count.
                    lock (_lock) state.Failures = 0;
                    Show(icons, square, drawing);
                    return;
                }
                /* A fetched file the renderer cannot read counts as a symbol without a logo.
                 * Remembered, so the next layout does not fetch it again. */
                _disk.SaveMissing(icons.Kind, name);
                if (!shown)
                    lock (_lock) state.None = true;
            }
            else if (answer.Status == 403 || answer.Status == 404 || answer.Status == 410)
            {
                _disk.SaveMissing(icons.Kind, name);
                if (!shown)
                    lock (_lock) state.None = true;
            }
            else
                Failed(icons, square);
        }
        private void Show(VectorIcons icons, bool square, System.Windows.Media.ImageSource drawing)
        {
            // BeginInvoke posts without waiting, so the worker continues while the UI thread
            // assigns the drawing and calls Raise.
            _ui.BeginInvoke((Action)delegate
            {
                if (square)
                    icons.Square = drawing;
                else
                    icons.Wide = drawing;
                icons.Raise();
            });
        }

        /* Retries after a growing delay; after the fourth failure the icon is given up. */
        private void Failed(VectorIcons icons, bool square)
        {
            var state = square ? icons.SquareState : icons.WideState;
            int failures;
            lock (_lock)
                failures = ++state.Failures;
            // After the fourth failure no retry is scheduled, and the state is left without None.
            if (failures > 4)
                return;
            // Failures 1 to 4 wait 20, 90, 420 and 1800 seconds before requeueing.
            var wait = TimeSpan.FromSeconds(failures == 1 ? 20 : failures == 2 ? 90 : failures == 3 ? 420 : 1800);
            Task.Run(async delegate
            {
                await Task.Delay(wait).ConfigureAwait(false);
                lock (_lock)
                {
                    // The requeue is skipped if the icon is already queued or was settled as
                    // missing while the delay ran.
                    if (state.Busy || state.None)
                        return;
                    Enqueue(icons, square);
                }
            });
        }
    }
}
