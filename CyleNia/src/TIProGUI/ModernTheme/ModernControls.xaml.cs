using System.Windows;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// Shared dictionary of the modern control styles.
    /// </summary>
    public partial class ModernControls : ResourceDictionary
    {
        /// <summary>
        /// Each thread builds its own copy, since WPF objects belong to the thread that created
        /// them.
        /// </summary>
        [System.ThreadStatic]
        static ModernControls _shared;

        public ModernControls()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Style for <paramref name="key"/> out of the shared per-thread instance,
        /// so a control can pin its own style to its own key rather than to a
        /// TargetType several controls resolve.
        /// </summary>
        internal static Style StyleOf(string key)
        {
            // The first call on a thread loads the dictionary. A key that is not there gives null.
            return (Style)(_shared ?? (_shared = new ModernControls()))[key];
        }
    }
}
