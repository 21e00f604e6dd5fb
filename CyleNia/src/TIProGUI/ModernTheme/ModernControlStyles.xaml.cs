using System.Windows;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// Shared control-style dictionary.
    ///
    /// Every public instance merges one shared per-thread instance, which is
    /// the only one that loads the dictionary's content.
    /// </summary>
    public partial class ModernControlStyles : ResourceDictionary
    {
        /// <summary>
        /// Per thread, since the loaded content belongs to the thread that created it.
        /// </summary>
        [System.ThreadStatic]
        static ModernControlStyles _shared;

        public ModernControlStyles()
        {
            MergedDictionaries.Add(Shared);
        }

        /// <summary>
        /// The bool only selects this loading constructor over the public one.
        /// </summary>
        ModernControlStyles(bool read)
        {
            InitializeComponent();
        }

        internal static ModernControlStyles Shared
        {
            get { return _shared ?? (_shared = new ModernControlStyles(true)); }
        }
    }
}
