/*
 * Holds the three WPF colours for pre-market, regular market hours and post-market.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using CyleNia.ZenbeLio.Configuration;

namespace CyleNia.TIProGUI.CBT
{
    public struct DayColors
    {
        public System.Windows.Media.Color PreMarket;
        public System.Windows.Media.Color MarketHours;
        public System.Windows.Media.Color PostMarket;
    }
}
