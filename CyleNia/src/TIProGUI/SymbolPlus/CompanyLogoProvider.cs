/*
 * Supplies company logos to bindable per-symbol sources by checking, in turn, the classic grids'
 * in-memory cache, a disk cache of pictures and no-logo markers, and then the server. Decoded
 * pictures are posted to the sources on the UI dispatcher. Requests go into a keyed queue drained
 * by up to eight worker tasks, and the workers share one lock with the source table. A source is
 * marked Busy from enqueue until its load ends. Freshness on disk is judged by file write time, so
 * a stale picture is shown at once and then fetched again. A failed request backs off per symbol
 * and is queued again only when the grid asks for that symbol after the wait.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CyleNia.XML;

namespace CyleNia.TIProGUI.SymbolPlus
{
    /// <summary>
    /// Unknown when no move is known; Flat for a move of exactly zero or a dollar move that rounds
    /// to zero at the shown precision.
    /// </summary>
    public enum ChangeDirection { Unknown, Up, Down, Flat }


    /// <summary>
    /// Remembers logo lookups on disk: a picture per symbol, or a marker that the
    /// symbol has none. Pictures are fresh for one period, markers for another.
    /// </summary>
    public sealed class LogoDiskCache
    {
        /// <summary>
        /// A picture and a no-logo marker for the same symbol share a file stem and differ only in
        /// extension, and Sweep deletes only these two extensions plus ".tmp".
        /// </summary>
        const string PictureExtension = ".png";
        const string MissingExtension = ".none";

        readonly string _directory;
        /// <summary>
        /// Injected clock that every age is measured against; a null argument falls back to
        /// DateTime.UtcNow.
        /// </summary>
        readonly Func<DateTime> _utcNow;
        readonly TimeSpan _freshFor;
        readonly TimeSpan _missingFor;

        public LogoDiskCache(string directory, Func<DateTime> utcNow,
            TimeSpan freshFor, TimeSpan missingFor)
        {
            _directory = directory;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _freshFor = freshFor;
            _missingFor = missingFor;
        }

        public string Directory => _directory;

        public static string FileStem(string symbol)
        {
            // Escape every byte not known to be safe, so no two symbols share a file name.
            var text = new StringBuilder("L-");
            // Works on UTF-8 bytes, so any byte of 0x80 or above is escaped because, cast to char,
            // it falls outside the safe ranges. For example, "BRK.B" gives "L-BRK.B" and "A/B"
            // gives "L-A%2FB". '%' is itself escaped as "%25", so an escape can never look like a
            // literal name.
            foreach (byte b in Encoding.UTF8.GetBytes(symbol ?? ""))
            {
                char c = (char)b;
                bool safe = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                         || (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '_';
                if (safe) text.Append(c);
                else text.Append('%').Append(b.ToString("X2"));
            }
            return text.ToString();
        }

        string PicturePath(string symbol) => Path.Combine(_directory, FileStem(symbol) + PictureExtension);
        string MissingPath(string symbol) => Path.Combine(_directory, FileStem(symbol) + MissingExtension);

        /// <summary>
        /// A stale picture is returned, not deleted: the server may be unreachable
        /// and an old logo is a better answer than a gap.
        /// </summary>
        public Lookup Find(string symbol, out byte[] picture)
        {
            picture = null;
            try
            {
                string path = PicturePath(symbol);
                if (File.Exists(path))
                {
                    byte[] bytes = File.ReadAllBytes(path);
                    // A zero-length picture file counts as absent, and the lookup falls through to
                    // the marker check.
                    if (bytes.Length > 0)
                    {
                        picture = bytes;
                        // With a 30-day freshness, a picture written 31 days ago comes back as
                        // Stale but is still handed out in picture.
                        TimeSpan age = _utcNow() - File.GetLastWriteTimeUtc(path);
                        return age <= _freshFor ? Lookup.Fresh : Lookup.Stale;
                    }
                }
                string missing = MissingPath(symbol);
                // A marker counts only within _missingFor. An expired marker gives Unknown, so the
                // caller asks the server again.
                if (File.Exists(missing) && _utcNow() - File.GetLastWriteTimeUtc(missing) <= _missingFor)
                    return Lookup.Missing;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // An I/O or permission failure also gives Unknown rather than an error.
            return Lookup.Unknown;
        }

        public void Save(string symbol, byte[] picture)
        {
            // An empty download is not stored as a picture; a missing logo is recorded through
            // SaveMissing instead.
            if (picture == null || picture.Length == 0) return;
            try
            {
                System.IO.Directory.CreateDirectory(_directory);
                string path = PicturePath(symbol);
                // The bytes go to a uniquely named temp file first, so the picture path never
                // holds partly written bytes, and concurrent saves of one symbol use different
                // temp names.
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(temp, picture);
                try
                {
                    // Replace the old picture by deleting it and moving the new one in.
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(temp, path);
                }
                catch (IOException) { TryDelete(temp); }
                // A saved picture supersedes any no-logo marker for the symbol, even when the move
                // above failed.
                TryDelete(MissingPath(symbol));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public void SaveMissing(string symbol)
        {
            try
            {
                System.IO.Directory.CreateDirectory(_directory);
                // The marker is an empty file; only its write time matters, and Find compares that
                // time with _missingFor.
                File.WriteAllBytes(MissingPath(symbol), new byte[0]);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>Called once, at startup, off the UI thread - never per request.</summary>
        public void Sweep(TimeSpan olderThan)
        {
            try
            {
                if (!System.IO.Directory.Exists(_directory)) return;
                // With 120 days, a file last written 121 days ago is deleted, while files with
                // other extensions are left alone.
                DateTime cutoff = _utcNow() - olderThan;
                foreach (string path in System.IO.Directory.EnumerateFiles(_directory))
                {
                    // Each file has its own try, so one locked file does not stop the rest of the
                    // sweep.
                    try
                    {
                        string extension = Path.GetExtension(path);
                        if ((extension == PictureExtension || extension == MissingExtension || extension == ".tmp")
                            && File.GetLastWriteTimeUtc(path) < cutoff)
                            File.Delete(path);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Unknown means the disk has no usable answer and the server should be asked.
        /// </summary>
        public enum Lookup { Unknown, Fresh, Stale, Missing }
    }

    /// <summary>
    /// The single fetch-and-cache path for everything that shows a company logo.
    ///
    /// A failed request is not proof that no logo exists. Fresh logos stay on
    /// disk for a month; missing results for a week.
    /// </summary>
    public sealed class CompanyLogoProvider
    {
        static readonly TimeSpan FreshFor = TimeSpan.FromDays(30);
        static readonly TimeSpan MissingFor = TimeSpan.FromDays(7);
        /// <summary>
        /// Sweep removes files untouched for 120 days. That is longer than both freshness periods,
        /// so a stale picture stays available as a fallback long after it stops being fresh.
        /// </summary>
        static readonly TimeSpan KeepFor = TimeSpan.FromDays(120);
        /// <summary>
        /// Caps the number of concurrent worker tasks, and is also passed to HttpLogoFetch.Prepare.
        /// </summary>
        const int Workers = 8;

        static readonly object SharedLock = new object();
        static CompanyLogoProvider _shared;

        readonly Dispatcher _ui;
        readonly LogoLoader _loader;
        /// <summary>
        /// One source per symbol, kept for the provider's lifetime; it is guarded by _lock together
        /// with _waiting and _running.
        /// </summary>
        readonly Dictionary<string, LogoSource> _sources = new Dictionary<string, LogoSource>();
        readonly LogoQueue<LogoSource> _waiting = new LogoQueue<LogoSource>();
        readonly object _lock = new object();
        /// <summary>
        /// The number of live worker tasks, never above Workers. Enqueue increments it, and only a
        /// worker that finds the queue empty decrements it, both under _lock.
        /// </summary>
        int _running;

        /// <summary>
        /// Created lazily on first read and bound to that thread's dispatcher, so whichever thread
        /// first reads Shared receives every image update.
        /// </summary>
        public static CompanyLogoProvider Shared
        {
            get
            {
                lock (SharedLock) return _shared ?? (_shared = new CompanyLogoProvider(Dispatcher.CurrentDispatcher));
            }
        }

        public CompanyLogoProvider(Dispatcher ui) : this(ui, DefaultDirectory) { }

        public CompanyLogoProvider(Dispatcher ui, string cacheDirectory)
        {
            _ui = ui;
            string baseAddress = "https://static.cylenia.com/CompanyLogos/";
            try
            {
                // If the settings node is missing or malformed, the catch keeps the built-in
                // address.
                baseAddress = XmlHelper.Property(
                    XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "SINGLE_STOCK_WINDOW"),
                        "SINGLE_STOCK_WINDOW_COMPANYLOGOS"),
                    "SOURCE", baseAddress);
            }
            catch { }
            // The trailing slash makes the symbol a path segment when base and symbol are
            // concatenated below.
            if (!baseAddress.EndsWith("/")) baseAddress += "/";

            HttpLogoFetch.Prepare(new Uri(baseAddress), Workers);
            _loader = new LogoLoader(
                new LogoDiskCache(cacheDirectory,
                    () => DateTime.UtcNow, FreshFor, MissingFor),
                symbol => HttpLogoFetch.Get(new Uri(baseAddress + WebUtility.UrlEncode(symbol) + ".png")),
                null);
            // The sweep runs once on a pool thread, so construction does not wait on enumerating
            // the cache directory.
            Task.Run(() => _loader.Sweep(KeepFor));
            Get("AAPL"); // one symbol is requested up front
        }

        static string DefaultDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CyleNia", "CompanyLogos");

        public bool Idle
        {
            get
            {
                // True only when no source is queued or loading. Busy is set in Enqueue and
                // cleared in Work's finally.
                lock (_lock)
                    foreach (LogoSource source in _sources.Values)
                        if (source.Busy)
                            return false;
                return true;
            }
        }

        /// <summary>
        /// The grid binds to a source and gets whatever it has right now - the
        /// fallback letter at first. A symbol whose last request failed is queued
        /// again once its retry time has passed.
        /// </summary>
        public LogoSource Get(string symbol)
        {
            // An empty symbol gets a throwaway source that is neither stored nor queued, and it
            // shows "?" on grey.
            if (string.IsNullOrEmpty(symbol)) return new LogoSource("");
            lock (_lock)
            {
                if (_sources.TryGetValue(symbol, out LogoSource source))
                {
                    // An existing source is queued again only when WantsAnotherTry holds. A loaded
                    // source, a source known to have no logo, or a busy source is returned
                    // unchanged.
                    if (source.WantsAnotherTry(DateTime.UtcNow)) Enqueue(source, false);
                    return source;
                }
                var created = new LogoSource(symbol);
                _sources[symbol] = created;
                Enqueue(created, false);
                return created;
            }
        }

        /// <summary>
        /// Moves the given symbols, if still waiting, to the front of the queue.
        /// </summary>
        public void Prioritize(IEnumerable<string> symbols)
        {
            // Only sources still waiting are reordered; a source a worker has already taken is
            // unaffected.
            lock (_lock) _waiting.Prioritize(symbols);
        }

        /// <summary>
        /// Callers hold _lock. The queue ignores a key that is already queued, so repeated Gets
        /// never duplicate work.
        /// </summary>
        void Enqueue(LogoSource source, bool atFront)
        {
            source.Busy = true;
            _waiting.Enqueue(source.Symbol, source, atFront);
            // A new worker starts only while fewer than Workers are running, so a burst of 100 new
            // symbols starts 8 workers that drain the one queue.
            if (_running < Workers)
            {
                _running++;
                Task.Run(Work);
            }
        }

        async Task Work()
        {
            while (true)
            {
                LogoSource source;
                lock (_lock)
                {
                    // The worker exits under the same lock that Enqueue uses to check _running. An
                    // item enqueued at that moment is therefore either dequeued here or starts a
                    // new worker.
                    if (!_waiting.TryDequeue(out source))
                    {
                        _running--;
                        break;
                    }
                }
                try { await Load(source).ConfigureAwait(false); }
                catch (Exception)
                {
                    // An unexpected exception is treated like a failed request and enters the same
                    // backoff.
                    Update(source, () => source.Failed(DateTime.UtcNow));
                }
                finally
                {
                    // Busy is cleared whatever the outcome, which lets WantsAnotherTry allow a
                    // later retry.
                    Update(source, () => source.Busy = false);
                }
            }
        }

        void Update(LogoSource source, Action change)
        {
            // Source fields are written under _lock so that Get and Idle read them consistently
            // with the queue.
            lock (_lock) change();
        }

        async Task Load(LogoSource source)
        {
            string symbol = source.Symbol;

            // A hit in the classic grids' cache ends the load without touching the disk or the
            // server.
            if (GuiEnvironment.CompanyLogoCache.TryGetValue(symbol, out Image classic))
            {
                Show(source, ToImageSource(classic));
                return;
            }

            // A null result means the disk has no usable answer, and the load goes on to the
            // server.
            LogoResult onDisk = _loader.FromDisk(symbol);
            if (onDisk != null)
            {
                if (onDisk.Outcome == LogoOutcome.NoLogo)
                {
                    Update(source, () => source.NoLogo = true);
                    return;
                }
                ImageSource decoded = Decode(onDisk.Bytes);
                // Setting onDisk to null makes a later server no-logo answer mark the source
                // NoLogo, since no picture was shown.
                if (decoded == null) onDisk = null; // corrupt cache entry - fall through to the server
                else
                {
                    Show(source, decoded);
                    if (!onDisk.Stale) return;
                }
                // A fresh picture stops here; a stale one is fetched again.
            }

            LogoResult fetched = await _loader.FromServerAsync(symbol).ConfigureAwait(false);
            switch (fetched.Outcome)
            {
                case LogoOutcome.Image:
                    // A success resets the failure count, so a later failure starts the backoff
                    // again at its shortest wait.
                    Update(source, () => source.Failures = 0);
                    Show(source, Decode(fetched.Bytes));
                    ShareWithClassicGrids(symbol, fetched.Bytes);
                    break;
                case LogoOutcome.NoLogo:
                    // Keep any stale picture already shown.
                    if (onDisk == null) Update(source, () => source.NoLogo = true);
                    break;
                default:
                    // Not a fact about the symbol: try again later, with backoff.
                    Update(source, () => source.Failed(DateTime.UtcNow));
                    break;
            }
        }

        void Show(LogoSource source, ImageSource picture)
        {
            // A null picture, such as a failed decode, leaves the fallback letter in place.
            if (picture == null) return;
            // The image is set on the UI dispatcher because the setter raises PropertyChanged,
            // which the bindings observe.
            _ui.BeginInvoke(new Action(() => { source.Image = picture; }));
        }

        static void ShareWithClassicGrids(string symbol, byte[] picture)
        {
            // A copy, not the loaded image itself: the cache belongs to the classic grids.
            try
            {
                // A picture the classic grids already hold is not replaced.
                if (GuiEnvironment.CompanyLogoCache.ContainsKey(symbol)) return;
                using (var stream = new MemoryStream(picture))
                using (Image probe = Image.FromStream(stream))
                    GuiEnvironment.CompanyLogoCache.TryAdd(symbol, new Bitmap(probe));
            }
            catch (Exception) { }
        }

        // BitmapCacheOption.OnLoad copies the pixels out, so the picture is not kept open by a stream.
        // DecodePixelWidth keeps each decoded logo small.
        static ImageSource Decode(byte[] picture)
        {
            try
            {
                var image = new BitmapImage();
                using (var stream = new MemoryStream(picture))
                {
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    // Only the width is set, so the decoder scales the height in proportion.
                    image.DecodePixelWidth = 96;
                    image.StreamSource = stream;
                    image.EndInit();
                }
                // Freezing lets a bitmap built on a worker thread be used on the UI thread.
                image.Freeze();
                return image;
            }
            catch (Exception) { return null; }
        }

        static ImageSource ToImageSource(Image image)
        {
            // Re-encodes the GDI image as PNG and decodes that through Decode, so the result is a
            // frozen WPF bitmap, or null if decoding fails.
            using (var stream = new MemoryStream())
            {
                using (var bitmap = new Bitmap(image)) bitmap.Save(stream, ImageFormat.Png);
                return Decode(stream.ToArray());
            }
        }
    }
}
