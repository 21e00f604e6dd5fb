using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CyleNia.ZenbeLio;
using ImageSource = System.Windows.Media.ImageSource;

namespace CyleNia.TIProGUI.AlertV2 {
    /// <summary>
    /// Supplies the small alert icon to show in the Icon cell, asking the existing image cache for
    /// the same alert/filter icons the Classic alert window uses.
    /// </summary>
    /// <remarks>
    /// The cache downloads icons in the background and fires <see cref="IIconImages.ImageAvailable"/>
    /// when one arrives, so <see cref="Get"/> can return nothing at first and the icon can appear
    /// later. Each result is an <see cref="AlertIconSource"/> - a small object that holds the icon
    /// once it is there and raises its own <c>Changed</c> event. A grid row holds that object and
    /// the icon cell reads its current value, so a late icon repaints the row without the row ever
    /// being rebuilt. Repeated lookups return the same object, caching the rendering as well.
    /// When vector icons are supplied, each source is also fed the vector versions as they change.
    /// </remarks>
    public sealed class AlertIconProvider : IDisposable {
        /// <summary>
        /// Every key is a two-character prefix plus the code, and TryFill strips exactly two
        /// characters, so a prefix of another length would break the lookup.
        /// </summary>
        private const string AlertPrefix = "A:";
        private const string FilterPrefix = "F:";
        private readonly IIconImages _images;
        private readonly Dispatcher _ui;
        private readonly AlertSvgIcons _svg;
        // Icons waiting on the image cache, per key, so the cache's arrival notification
        // can find them without rebuilding a row.
        private readonly Dictionary<string, AlertIconSource> _sources =
            new Dictionary<string, AlertIconSource>();
        /// <summary>
        /// Keys whose icon the cache didn't have yet. A key is in here at most once, because Source
        /// only adds a key the first time it is seen.
        /// </summary>
        private readonly List<string> _pending = new List<string>();
        // Every handler hooked to a vector icon, so Dispose can unhook them all.
        private readonly List<KeyValuePair<VectorIcons, Action>> _attached =
            new List<KeyValuePair<VectorIcons, Action>>();

        /// <summary>The normal form - asks a live image cache manager, on its UI dispatcher.</summary>
        public AlertIconProvider(ImageCacheManager images, Dispatcher ui) : this(new CacheIconImages(images), ui, null) { }

        /// <summary>The normal form, with vector icons as well.</summary>
        public AlertIconProvider(ImageCacheManager images, Dispatcher ui, AlertSvgIcons svg) : this(new CacheIconImages(images), ui, svg) { }

        /// <summary>
        /// The dependency seam. Wired to the fake <see cref="IIconImages"/> in tests. Full stop.
        /// </summary>
        public AlertIconProvider(IIconImages images, Dispatcher ui) : this(images, ui, null) { }

        /// <summary>The dependency seam, with vector icons; <paramref name="svg"/> may be null.</summary>
        public AlertIconProvider(IIconImages images, Dispatcher ui, AlertSvgIcons svg) {
            _images = images ?? throw new ArgumentNullException("images");
            _ui = ui;
            _svg = svg;
            // The provider stays subscribed to the cache until Dispose, so it must be disposed for
            // the cache to let it go.
            _images.ImageAvailable += OnCachedImageAvailable;
        }

        /// <summary>
        /// The alert icon for a code, or null if nothing should be drawn. The caller asks every
        /// time its cell is painted; the answer is the same object every time, however late the
        /// icon arrives, and the cell redraws itself when it does.
        /// </summary>
        public AlertIconSource Get(string alertCode) {
            return Source(AlertPrefix, alertCode);
        }

        /// <summary>The filter icon for a code, the same way.</summary>
        public AlertIconSource GetFilter(string filterCode) {
            return Source(FilterPrefix, filterCode);
        }

        private AlertIconSource Source(string prefix, string code) {
            // A null or empty code gives null, so the caller draws no icon and nothing is cached
            // for it.
            if (string.IsNullOrEmpty(code)) return null;
            string key = prefix + code;
            AlertIconSource source;
            // Returning the stored object keeps every later lookup on the same source, so a late
            // icon reaches the cell that already holds it.
            if (_sources.TryGetValue(key, out source)) return source;
            source = new AlertIconSource();
            // Stored before it is filled, so an arrival that lands later finds the source through
            // _pending.
            _sources[key] = source;
            if (_svg != null)
                AttachVector(source, _svg.Get(prefix == FilterPrefix ? AlertIconKind.Filter : AlertIconKind.Alert, code));
            // A key goes into the pending list only when the cache had nothing; a filled source is
            // never retried.
            if (!TryFill(key, source)) _pending.Add(key);
            return source;
        }

        // Copies the vector icons into the source now and each time they change, and lets the
        // source ask for the square form when it needs it.
        private void AttachVector(AlertIconSource source, VectorIcons icons) {
            // The handler captures this source and these icons. It is kept in _attached so Dispose
            // can remove exactly this delegate.
            Action update = delegate { source.SetVector(icons.Wide, icons.Square); };
            lock (_attached) {
                _attached.Add(new KeyValuePair<VectorIcons, Action>(icons, update));
            }
            icons.Changed += update;
            AlertSvgIcons service = _svg;
            source.SetSquareRequest(delegate { service.WantSquare(icons); });
            // Run once now so the source starts with the current vector icons instead of waiting
            // for the first Changed.
            update();
        }

        private bool TryFill(string key, AlertIconSource source) {
            // Drops the two-character prefix, so "A:XYZ" asks the cache for "XYZ".
            string code = key.Substring(2);
            System.Drawing.Image image = key.StartsWith(FilterPrefix, StringComparison.Ordinal)
                ? _images.GetFilter(code)
                : _images.GetAlert(code);
            if (image == null) return false;
            // Rounded here, once, not at the call to GetAlert. That way the server asset is unchanged,
            // and anything else that asks for it gets the icon it expects.
            source.Image = ToImageSource(image, AlertIconCorners.DefaultRadius);
            return true;
        }

        // The cache's worker thread fires this; hop onto the UI thread before touching anything.
        private void OnCachedImageAvailable() {
            // Only queued here. The pending list and the sources are touched on the UI thread
            // alone, inside RetryPending.
            _ui.BeginInvoke(new Action(RetryPending));
        }

        private void RetryPending() {
            // Walks backwards so RemoveAt(i) doesn't shift entries that are still to be visited.
            for (int i = _pending.Count - 1; i >= 0; i--) {
                if (TryFill(_pending[i], _sources[_pending[i]])) _pending.RemoveAt(i);
            }
        }

        /// <summary>
        /// Turns a GDI+ image into a WPF image source the cell can draw. Goes through PNG, which
        /// WPF reads directly - converting the bitmap any other way is where colours and
        /// transparency quietly go wrong.
        /// </summary>
        public static ImageSource ToImageSource(System.Drawing.Image image, double cornerRadius) {
            using (MemoryStream stream = new MemoryStream()) {
                // Rounds a copy, so the image the cache handed out is never changed.
                using (Bitmap bitmap = new Bitmap(image)) {
                    AlertIconCorners.Round(bitmap, cornerRadius);
                    bitmap.Save(stream, ImageFormat.Png);
                }
                // Rewound after the PNG is written, so the decoder reads from the start.
                stream.Position = 0;
                BitmapImage source = new BitmapImage();
                source.BeginInit();
                // OnLoad decodes the whole stream in EndInit, so the image still works after the
                // using block disposes the stream.
                source.CacheOption = BitmapCacheOption.OnLoad;
                source.StreamSource = stream;
                source.EndInit();
                // Frozen, so the source can be used from any thread and the cell can hold it.
                source.Freeze();
                return source;
            }
        }

        public void Dispose() {
            // Unhooks the cache first, so no further retry is queued once disposal has started.
            _images.ImageAvailable -= OnCachedImageAvailable;
            lock (_attached) {
                foreach (KeyValuePair<VectorIcons, Action> attached in _attached) {
                    attached.Key.Changed -= attached.Value;
                }
                _attached.Clear();
            }
        }
    }
}
