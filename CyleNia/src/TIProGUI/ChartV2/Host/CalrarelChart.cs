using System;
using System.Windows.Forms;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ChartV2.Host
{
    /// <summary>
    /// What a host can give the chart to trade with.  Without one the chart
    /// still runs every indicator; it simply has nothing to trade with.
    /// </summary>
    public static class CalrarelChart
    {
        /// <summary>(symbol, owner) - trade this symbol.</summary>
        public static Action<string, IWin32Window> TradeThis;

        /// <summary>(symbol, owner) - add to Calrarel's list.</summary>
        public static Action<string, IWin32Window> AddToCalrarel;

        /// <summary>(symbol, long limit, short limit, owner).</summary>
        public static Action<string, double, double, IWin32Window> TradeRsWithCalrarel;

        /// <summary>
        /// Each member is null until a host sets it; callers must check before invoking.
        /// </summary>
        public static ImageSource Icon;

        /// <summary>
        /// Only TradeThis decides availability; the other hooks may still be null when this is
        /// true.
        /// </summary>
        public static bool Available { get { return TradeThis != null; } }
    }
}
