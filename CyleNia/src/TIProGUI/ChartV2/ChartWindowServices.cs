/*
 * Delegates that a chart window calls to reach host features, along with the small state records
 * some of them return. These features cover duplicating and saving, linking, sending symbols
 * elsewhere, symbol lists, reading the chart and the aspect mode. No delegate field has an
 * initializer, so each one is null unless the host assigns it, and callers must check before
 * invoking it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ChartV2
{
    public sealed class ChartLinkChoice
    {
        public string Name = "";
        /// <summary>
        /// The color is gray until the host sets one.
        /// </summary>
        public Color Color = Colors.Gray;
    }

    public sealed class ChartLinkState
    {
        public bool Enabled;
        public string Channel = "";
        public List<ChartLinkChoice> Choices = new List<ChartLinkChoice>();
    }

    public sealed class ChartAspectState
    {
        public bool Available;
        public ChartAspectMode Mode;
        /// <summary>
        /// A new state starts with Available false but Enabled true, so the two flags are set
        /// independently.
        /// </summary>
        public bool Enabled = true;
    }

    public sealed class ChartSymbolList
    {
        public int Id;
        public string Name = "";
    }

    public sealed class ChartSymbolLists
    {
        public List<ChartSymbolList> Recent = new List<ChartSymbolList>();
        public List<ChartSymbolList> All = new List<ChartSymbolList>();
    }

    public sealed class ChartWindowServices
    {
        public Action Duplicate;
        public Action SaveAs;
        public Action SaveAsDefault;
        public Action ForgetSavedDefault;
        /// <summary>
        /// This returns a bool, unlike the plain Action members around it, so a caller can ask
        /// whether a saved default exists before offering ForgetSavedDefault.
        /// </summary>
        public Func<bool> HasSavedDefault;

        public Func<ChartLinkState> LinkState;
        public Action<bool> SetLinkEnabled;
        public Action<string> SetLinkChannel;
        public Action<string> SendToChart;
        public Action<string> SendToSingleStock;
        public Action<string> SendToX;
        public Action<string> SendToWeb;

        public Func<ChartSymbolLists> SymbolLists;
        /// <summary>
        /// This takes an int and a string, in that order.
        /// </summary>
        public Action<int, string> AddToSymbolList;
        public Action ClearRecentLists;
        public Action ManageSymbolLists;

        public Action ReadChart;

        public Func<ChartAspectState> AspectState;
        public Action<ChartAspectMode> SetAspect;
    }
}
