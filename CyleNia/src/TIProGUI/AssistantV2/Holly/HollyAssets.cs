using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace CyleNia.TIProGUI.AssistantV2.Holly
{
    // Decodes an embedded picture from the assistant assembly into a cached, frozen bitmap. A missing picture gives null.
    // The cache holds weak references, so a picture no one uses any more can be collected and is decoded again on the next load.
    internal static class HollyAssets
    {
        /// <summary>
        /// Weak references keep the cache from pinning decoded pictures. Entries whose target was
        /// collected stay as keys and are overwritten on the next decode.
        /// </summary>
        private static readonly Dictionary<string, WeakReference<BitmapSource>> Cache = new Dictionary<string, WeakReference<BitmapSource>>();

        public static BitmapSource Load(string fileName)
        {
            lock (Cache)
            {
                // The lock covers only the lookup, not the decode. Two threads asking for the same
                // uncached file can both decode it, and the last one stored wins.
                if (Cache.TryGetValue(fileName, out WeakReference<BitmapSource> weak) && weak.TryGetTarget(out BitmapSource existing))
                    return existing;
            }
            Assembly assembly = typeof(HollyAssets).Assembly;
            // The leading dot means "HollyBlonde.jpg" matches "X.HollyBlonde.jpg" but not
            // "XHollyBlonde.jpg". If several resources match, the first listed is used.
            string resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n =>
                n.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
                return null;
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    return null;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, which is required because the
                // stream is disposed when the using block ends.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                // Freezing lets the bitmap, decoded on a worker thread, be used on the dispatcher
                // thread.
                image.Freeze();
                lock (Cache)
                    Cache[fileName] = new WeakReference<BitmapSource>(image);
                return image;
            }
        }
    }
}
