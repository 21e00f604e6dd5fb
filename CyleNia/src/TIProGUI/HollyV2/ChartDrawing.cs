using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CyleNia.TIProGUI.ChartV2;

namespace CyleNia.TIProGUI.HollyV2
{
    // One point the snapshot wants drawn: a signal's entry and exit, or a level a system
    // stopped at. Held in the data, not in the pixels, so the rules can be checked off screen.
    public sealed class SnapshotPoint
    {
        public double Price;
        public DateTime Time;
        public SnapshotKind Kind;
        public Tone Tone;
        public string Label = "";
    }

    // What one tile of the snapshot grid shows: its text, its tones and the prices its chart marks.
    public sealed class SnapshotItem
    {
        public string Id = "";
        public string Symbol = "";
        public string SideText = "";
        public string Hero = "";
        public string Pnl = "";
        public string FootLeft = "";
        public string SubLine = "";
        public string ToolTip = "";
        /// <summary>
        /// Compared by the tile to decide whether its text needs redrawing, so anything shown
        /// should change this key.
        /// </summary>
        public string Key = "";
        public bool IsLong = true;
        public bool IsToday;
        public Tone HeroTone;
        public Tone PnlTone;
        public List<RowChip> Chips = new List<RowChip>();

        public DateTime EntryTime;
        public DateTime EndTime;
        public double Entry;
        /// <summary>
        /// Each null price is left off the chart rather than drawn at zero.
        /// </summary>
        public double? Stop;
        public double? Last;
        public double? Peak;
        public double? Trough;
        public double? ExitPrice;
        public double? Day1Close;
        public double? NextOpen;
        public DateTime? ExitTime;
        public DateTime? Day1Time;
        public DateTime? NextOpenTime;
        public string ExitLabel = "Exit";

        /// <summary>
        /// Minutes, Rows and BeforeTimeT choose which bars the tile loads.
        /// </summary>
        public int Minutes;
        public int Rows;
        public long? BeforeTimeT;

        /// <summary>
        /// Identifies the bar request. Two items with the same key can share bars. BeforeTimeT is
        /// added only when it is set, so a bar set anchored to a time never collides with an
        /// unanchored one.
        /// </summary>
        public string BarsKey
        {
            get
            {
                return Symbol + "|" + Minutes.ToString(CultureInfo.InvariantCulture) + "|" +
                    Rows.ToString(CultureInfo.InvariantCulture) +
                    (BeforeTimeT.HasValue ? "|" + BeforeTimeT.Value.ToString(CultureInfo.InvariantCulture) : "");
            }
        }
    }
}
