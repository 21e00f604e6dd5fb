/*
 * Turns a picture address into a frozen bitmap for a tile, looking in memory, then in a file under
 * the folder, then at the address itself. Request answers a blank address or a memory hit at once,
 * on the calling thread, and otherwise loads on a thread-pool thread and calls back there. Load
 * gets the bytes and writes fetched ones to the folder, and Decode scales and freezes them. Only
 * decoded pictures enter the locked dictionary, so a failed address is tried again on the next
 * request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Media.Imaging;

namespace CyleNia.TIProGUI.ChannelBarV2
{
    /// <summary>
    /// The pictures of the channel tiles: fetched once, kept on disk and in memory, scaled
    /// down to a largest side, and frozen so any thread can hand them on. The answer comes on
    /// a worker thread; a picture that cannot be had is answered with null.
    /// </summary>
    public sealed class ChannelImageCache
    {
        private readonly IChannelWeb _web;
        private readonly string _folder;
        private readonly int _maxPixels;
        /// <summary>
        /// Keys ignore case, so addresses that differ only in case share one picture.
        /// </summary>
        private readonly Dictionary<string, BitmapSource> _memory = new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);

        /// <param name="maxPixels">The largest side a picture is kept at; 0 keeps it as it is.</param>
        public ChannelImageCache(IChannelWeb web, string folder, int maxPixels)
        {
            _web = web;
            _folder = folder;
            // A negative limit becomes 0, which means no scaling.
            _maxPixels = Math.Max(0, maxPixels);
        }

        public void Request(string url, Action<string, BitmapSource> done)
        {
            if (done == null) return;
            if (string.IsNullOrWhiteSpace(url))
            {
                done(url, null);
                return;
            }
            BitmapSource known;
            lock (_memory)
            {
                if (_memory.TryGetValue(url, out known))
                {
                    // A hit is answered on the calling thread while the lock is still held.
                    done(url, known);
                    return;
                }
            }
            // Two requests for the same address made before either finishes each load it, and the
            // later store wins.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                BitmapSource picture = null;
                // Any failure, including one that Fetch does not catch, becomes a null answer.
                try { picture = Load(url); }
                catch (Exception) { picture = null; }
                if (picture != null)
                    lock (_memory) _memory[url] = picture;
                done(url, picture);
            });
        }

        private BitmapSource Load(string url)
        {
            string file = CachePath(url);
            byte[] bytes = null;
            if (file != null && File.Exists(file))
                bytes = File.ReadAllBytes(file);
            if (bytes == null)
            {
                bytes = Fetch(url);
                if (bytes == null) return null;
                if (file != null)
                {
                    // A failed write is ignored; the picture is still decoded and returned.
                    try
                    {
                        Directory.CreateDirectory(_folder);
                        File.WriteAllBytes(file, bytes);
                    }
                    catch (Exception) { }
                }
            }
            return Decode(bytes);
        }

        private static byte[] Fetch(string url)
        {
            Uri address;
            if (!Uri.TryCreate(url, UriKind.Absolute, out address)) return null;
            // A file address is read straight from disk, and any scheme other than http or https
            // gives null.
            if (address.IsFile)
                return File.Exists(address.LocalPath) ? File.ReadAllBytes(address.LocalPath) : null;
            if (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps) return null;
            try
            {
                using (WebClient client = new WebClient())
                    return client.DownloadData(address);
            }
            catch (WebException)
            {
                return null;
            }
        }

        private BitmapSource Decode(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the stream can be disposed when
                // this returns.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                BitmapSource picture = image;
                int side = Math.Max(image.PixelWidth, image.PixelHeight);
                if (_maxPixels > 0 && side > _maxPixels)
                {
                    // A 400 by 200 picture with a limit of 100 gets a scale of 0.25 and becomes
                    // 100 by 50.
                    double scale = (double)_maxPixels / side;
                    picture = new TransformedBitmap(image, new System.Windows.Media.ScaleTransform(scale, scale));
                }
                // Once frozen, the bitmap can be used on the UI thread even though it was made on
                // a worker thread.
                picture.Freeze();
                return picture;
            }
        }

        private string CachePath(string url)
        {
            // Without a folder nothing is kept on disk, so every miss in memory fetches again.
            if (_folder == null) return null;
            return Path.Combine(_folder, "picture_" + ChannelCatalogSource.Hash(url) + ".img");
        }
    }
}
