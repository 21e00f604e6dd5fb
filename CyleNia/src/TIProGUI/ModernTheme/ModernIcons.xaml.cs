using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// Code-behind for the icon geometry dictionary. Its geometries are read
    /// once, frozen, and handed out by key through <see cref="Get"/>.
    /// </summary>
    public partial class ModernIcons : ResourceDictionary
    {
        public ModernIcons()
        {
            InitializeComponent();
        }

        /// <summary>
        /// One set of geometries is shared by every thread, so it is built under this lock.
        /// </summary>
        static readonly object SharedLock = new object();
        static Dictionary<string, Geometry> _shared;

        /// <summary>The icon geometry stored under <paramref name="key"/>, or null.</summary>
        public static Geometry Get(string key)
        {
            lock (SharedLock)
            {
                // Built on the first call only; later calls read the finished map.
                if (_shared == null)
                {
                    Dictionary<string, Geometry> shared = new Dictionary<string, Geometry>();
                    ModernIcons shared_dictionary = new ModernIcons();
                    foreach (object dictionary_key in shared_dictionary.Keys)
                    {
                        // Entries that are not geometries are skipped.
                        if (!(shared_dictionary[dictionary_key] is Geometry shared_geometry))
                            continue;
                        // Frozen geometries can be read from any thread, which lets one set serve
                        // all threads.
                        if (shared_geometry.CanFreeze && !shared_geometry.IsFrozen)
                            shared_geometry.Freeze();
                        shared[dictionary_key.ToString()] = shared_geometry;
                    }
                    _shared = shared;
                }
                // A null or unknown key gives null.
                return key != null && _shared.TryGetValue(key, out Geometry geometry) ? geometry : null;
            }
        }
    }
}
