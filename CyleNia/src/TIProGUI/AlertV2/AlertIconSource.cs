using System;
using System.ComponentModel;
using System.Windows.Media;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.AlertV2
{
    // The icon a row draws, held per row instead of reached for at paint time; the cell
    // binds to these properties and is told when they change.
    public sealed class AlertIconSource : INotifyPropertyChanged
    {
        private ImageSource _image;
        private ImageSource _wide;
        private ImageSource _square;
        private Action _squareWanted;

        public ImageSource Image
        {
            get { return _image; }
            // Raised on every set, even when the same image is set again.
            set { _image = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Image))); }
        }

        public ImageSource Wide { get { return _wide; } }
        public ImageSource Square { get { return _square; } }
        public bool HasVector { get { return _wide != null || _square != null; } }

        // Installed by whoever can load the square image; it runs only when asked for.
        internal void SetSquareRequest(Action request) { _squareWanted = request; }

        // Runs the pending request once. Idempotent.
        public void WantSquare()
        {
            // Cleared before it is invoked, so a request that calls WantSquare again, or fails,
            // never runs twice.
            Action wanted = _squareWanted;
            _squareWanted = null;
            if (wanted != null) wanted();
        }

        public void SetVector(ImageSource wide, ImageSource square)
        {
            if (ReferenceEquals(_wide, wide) && ReferenceEquals(_square, square)) return;
            _wide = wide;
            _square = square;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Wide)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Square)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasVector)));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    // Icon images served from the shared image cache.
    internal sealed class CacheIconImages : IIconImages
    {
        private readonly ImageCacheManager _cache;

        public CacheIconImages(ImageCacheManager cache)
        {
            _cache = cache ?? throw new ArgumentNullException("cache");
        }

        /// <summary>
        /// The false argument is passed on every request here.
        /// </summary>
        public System.Drawing.Image GetAlert(string internalCode) { return _cache.GetAlert(internalCode, false); }

        public System.Drawing.Image GetFilter(string internalCode) { return _cache.GetFilter(internalCode, false); }

        public event CachedImageAvailable ImageAvailable
        {
            add { _cache.CachedImageAvailable += value; }
            remove { _cache.CachedImageAvailable -= value; }
        }
    }
}
