using System.Collections.Generic;
using CyleNia.TIProGUI.Charting;

namespace CyleNia.TIProGUI
{
    public static partial class GuiEnvironment
    {
        /// <summary>
        /// Every TIQ column the server offers; the chart's indicator library counts them.
        /// </summary>
        public static List<TiqColumn> TiqColumns = new List<TiqColumn>();
    }
}
