/*
 * Holds static values shared by all stock race windows and a nested record for historical data
 * settings: lane count, start index, one symbols string and an optional update time.
 */
using LumenWorks.Framework.IO.Csv;
using System;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using static CyleNia.ZenbeLio.TopListRequest;
using WeifenLuo.WinFormsUI.Docking;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    public partial class RealTimeStockRaceForm : Form, TopListRequest.Listener, ISymbolLinkingChannel, ISaveLayout, IContextMenuStrip, ISnapToGrid, IFont, IHandlesStrategies
    {
        /// <summary>
        /// Built once, when the type is first used, and shared by every instance.
        /// </summary>
        public static readonly WindowIconCache WindowIconCache = new WindowIconCache("REAL_TIME_STOCK_RACE_WINDOW");

        public static Color DarkModeTrackColor = Color.FromArgb(95, 94, 94);

        public class HistoricalDataSet
        {
            public int Lanes;
            public int StartIndex;
            public String Symbols;
            /// <summary>
            /// Null means no update time is set.
            /// </summary>
            public DateTime? Updated;
        }
    }
}
