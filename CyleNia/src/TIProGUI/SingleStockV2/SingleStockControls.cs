using System;
using System.Windows;

namespace CyleNia.TIProGUI.SingleStockV2
{
    /// <summary>
    /// Merges the prefixed controls layer: SingleStockControls.xaml is a
    /// ResourceDictionary-only file, loaded once per thread and shared.
    /// </summary>
    public sealed class SingleStockControls : ResourceDictionary
    {
        /// <summary>
        /// One instance per thread, because a WPF dictionary belongs to the thread that loaded it.
        /// </summary>
        [ThreadStatic]
        private static ResourceDictionary _shared;

        public SingleStockControls()
        {
            // Each instance merges the shared dictionary rather than loading the XAML again.
            MergedDictionaries.Add(Shared);
        }

        internal static ResourceDictionary Shared
        {
            get
            {
                return _shared ??
                    (_shared = (ResourceDictionary)System.Windows.Application.LoadComponent(
                        new Uri("/CyleNia;component/SingleStockV2/Themes/SingleStockControls.xaml", UriKind.Relative)));
            }
        }
    }
}
