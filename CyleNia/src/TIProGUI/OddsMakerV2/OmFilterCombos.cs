using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    // One way of cutting the setup, with the net and the profit factor before and after the cut.
    public sealed class OmFilterCut
    {
        public string Code = "";
        public bool IsMin;
        public double Threshold;
        public double NetBefore, NetAfter;
        /// <summary>
        /// NaN marks a profit factor that is not known, as opposed to zero.
        /// </summary>
        public double PfBefore = double.NaN, PfAfter = double.NaN;
        public int Total, Kept;
        public OmRangeChoice Range;
        public string Description = "", Header = "";
        public int HeldDays;
        public double HeldNetAll, HeldNetKept;
        public string Title = "";
    }
    public sealed class OmFilterCombo
    {
        public List<OmFilterCut> Cuts = new List<OmFilterCut>();
        public double NetBefore, NetAfter;
        public double PfBefore = double.NaN, PfAfter = double.NaN;
        public int TradesBefore, TradesAfter;
        public int HeldDays;
        // the titles of its cuts, joined
        public string Words { get { return string.Join(" · ", Cuts.Select(c => c.Title)); } }
    }
}
