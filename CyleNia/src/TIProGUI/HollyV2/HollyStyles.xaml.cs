using System.Windows;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// The Holly cards' control styles (segment buttons, icon buttons and their glyphs, the
    /// chart's size and zoom buttons, menu rows, the logo tile). Every colour is a theme token,
    /// so the cards follow the palette. Each instance merges one shared per-thread copy, the only
    /// one that loads the markup.
    /// </summary>
    public partial class HollyStyles : ResourceDictionary
    {
        [System.ThreadStatic]
        static HollyStyles _shared;

        public HollyStyles()
        {
            MergedDictionaries.Add(Shared);
        }

        /// <summary>The bool only selects this loading constructor over the public one.</summary>
        HollyStyles(bool read)
        {
            InitializeComponent();
        }

        static HollyStyles Shared
        {
            get { return _shared ?? (_shared = new HollyStyles(true)); }
        }
    }
}
