using System.Collections.Generic;

namespace CyleNia.TIProGUI
{
    public static partial class GuiEnvironment
    {
        private static readonly List<TIToolStripMenuItem> _extraMenuItems = new List<TIToolStripMenuItem>();

        /// <summary>
        /// The context-menu items extensions registered for the alert, top list, multi-strategy and
        /// compare count windows. An extension adds its templates to this list; each window picks
        /// the ones for its TIFormType and adds clones of them to its own menu.
        /// </summary>
        public static List<TIToolStripMenuItem> GetExtraMenuItems()
        {
            return _extraMenuItems;
        }
    }
}
