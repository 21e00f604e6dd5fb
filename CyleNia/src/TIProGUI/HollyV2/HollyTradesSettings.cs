/*
 * Holds the panel's remembered layout, sorting, history and announcement choices as public fields
 * with built-in defaults, and moves them to and from one HOLLY_TRADES XML node. Save writes every
 * field as a property, with enums as names, booleans as "1"/"0" and dates as yyyy-MM-dd; the two
 * arm strips and the decision list write themselves into the same node. Load reads each property
 * back and passes the field's current value as the default, so the instance's prior values act as
 * fallbacks, then clamps or parses before assigning. Load is therefore meant to run on an instance
 * whose fields already hold the wanted defaults.
 */
using System;
using System.Globalization;
using System.Xml;

using CyleNia.XML;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// What the panel remembers between sessions.
    /// </summary>
    public sealed class HollyTradesSettings
    {
        /// <summary>
        /// Bounds for TodayPercent: ClampTodayPercent keeps loaded values within 18..70 and turns
        /// NaN into 36.
        /// </summary>
        public const double DefaultTodayPercent = 36;
        public const double MinTodayPercent = 18;
        public const double MaxTodayPercent = 70;

        private const string NodeName = "HOLLY_TRADES";

        public double PulseHeight = 140;

        public System.Collections.Generic.HashSet<string> Panels = HollyPanels.Everything();

        public double TodayPercent = DefaultTodayPercent;

        /// <summary>
        /// Starts as the enum's default value; Load uses whatever it holds at that moment as its
        /// fallback.
        /// </summary>
        public CardDock CardDock;

        /// <summary>
        /// The bar between the tables and the chart. 0 until it is dragged.
        /// </summary>
        public double CardWidth;

        public HollySize Size = new HollySize();
        public SideFilter Side = SideFilter.Both;
        public TodayColumn TodaySort = TodayColumn.EntryTime;
        public bool TodaySortDescending = true;
        public HistColumn HistSort = HistColumn.DirPercent;
        public bool HistSortDescending = true;
        public HistMode HistMode = HistMode.Today;

        /// <summary>One view per list.</summary>
        public HollyListView TodayView;
        /// <summary>
        /// Both views start unset and go through HollyListViews.Format and Parse, with the current
        /// value as the fallback on load.
        /// </summary>
        public HollyListView HistView;

        public HistSource HistSource = HistSource.History;
        public HistoryRange HistRange = new HistoryRange();
        public HistResultBasis HistResult = HistResultBasis.TwentyMinutes;

        public bool AnnounceNew = true;
        public bool AnnounceStop = true;
        public bool AnnounceReentry = true;
        public bool AnnounceExit = true;

        // Each signal list has its own arm strip.
        public ArmStripModel ArmToday = new ArmStripModel { Title = "Holly · Today’s signals", Visible = false };
        public ArmStripModel ArmHistorical = new ArmStripModel { Title = "Holly · Historical signals", Visible = false };
        /// <summary>The operator's own judgment per signal, one list for both tables.</summary>
        public HollyDecisions Decisions = new HollyDecisions();

        /// <summary>
        /// Accepts only bounded finite widths.
        /// </summary>
        public static double ClampCardWidth(double width)
        {
            // NaN, either infinity, zero and any negative all become 0, the not-yet-dragged value,
            // so an infinite width reads as undragged rather than as the 900 maximum.
            if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0) { return 0; }
            // Rounds first, then bounds the result to 220..900: 150 gives 220, 500.6 gives 501 and
            // 1200 gives 900.
            return Math.Max(220, Math.Min(900, Math.Round(width)));
        }

        public static double ClampTodayPercent(double percent)
        {
            // Only NaN returns the default; an infinity falls through and clamps to the nearer
            // bound, so +infinity gives 70 and -infinity gives 18.
            if (double.IsNaN(percent)) { return DefaultTodayPercent; }
            // Rounds to one decimal before bounding: 50.26 gives 50.3 and 12 gives 18.
            return Math.Max(MinTodayPercent,
                            Math.Min(MaxTodayPercent, Math.Round(percent, 1)));
        }

        // ------------------------------------------------------------- XML

        public void Save(XmlNode destination)
        {
            XmlNode node = XmlHelper.NewNode(destination, NodeName);
            XmlHelper.SetProperty(node, "PULSE_HEIGHT", PulseHeight);
            XmlHelper.SetProperty(node, "PANELS",       HollyPanels.Format(Panels));
            XmlHelper.SetProperty(node, "CARD_DOCK", HollyCardDocks.Format(CardDock));
            XmlHelper.SetProperty(node, "CARD_WIDTH", CardWidth);
            XmlHelper.SetProperty(node, "TODAY_PERCENT", TodayPercent);
            XmlHelper.SetProperty(node, "SIZE_MODE",    Size.Mode.ToString());
            XmlHelper.SetProperty(node, "SIZE_AMOUNT",  Size.Amount);
            XmlHelper.SetProperty(node, "SIDE",         Side.ToString());
            XmlHelper.SetProperty(node, "TODAY_SORT",           TodaySort.ToString());
            XmlHelper.SetProperty(node, "TODAY_SORT_DESC",      TodaySortDescending ? "1" : "0");
            XmlHelper.SetProperty(node, "TODAY_SORT_VERSION",   "2");
            XmlHelper.SetProperty(node, "HIST_SORT",     HistSort.ToString());
            XmlHelper.SetProperty(node, "HIST_SORT_DESC", HistSortDescending ? "1" : "0");
            XmlHelper.SetProperty(node, "HIST_MODE",     HistMode.ToString());
            XmlHelper.SetProperty(node, "TODAY_VIEW",    HollyListViews.Format(TodayView));
            XmlHelper.SetProperty(node, "HIST_VIEW",     HollyListViews.Format(HistView));
            XmlHelper.SetProperty(node, "HIST_SOURCE",   HistSources.Format(HistSource));
            XmlHelper.SetProperty(node, "HIST_RANGE",    HistoryRange.PresetKey(HistRange.Preset));
            // An unset date, default(DateTime), is written as an empty string; any other date is
            // written as yyyy-MM-dd in the invariant culture, so the text does not depend on the
            // machine's locale.
            XmlHelper.SetProperty(node, "HIST_FROM",
                HistRange.From == default(DateTime)
                    ? "" : HistRange.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            XmlHelper.SetProperty(node, "HIST_TO",
                HistRange.To == default(DateTime)
                    ? "" : HistRange.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            XmlHelper.SetProperty(node, "HIST_RESULT",   HistResultBases.Format(HistResult));
            XmlHelper.SetProperty(node, "ANNOUNCE_NEW",    AnnounceNew    ? "1" : "0");
            XmlHelper.SetProperty(node, "ANNOUNCE_STOP",   AnnounceStop   ? "1" : "0");
            XmlHelper.SetProperty(node, "ANNOUNCE_REENTRY", AnnounceReentry ? "1" : "0");
            XmlHelper.SetProperty(node, "ANNOUNCE_EXIT",   AnnounceExit   ? "1" : "0");
            // Each arm strip saves under its own key inside this node, so the two lists keep
            // separate settings.
            ArmToday.Save(node, "ARM_TODAY");
            ArmHistorical.Save(node, "ARM_HISTORICAL");
            Decisions.Save(node);
        }

        public void Load(XmlNode source)
        {
            XmlNode node = XmlHelper.Node(source, NodeName);

            PulseHeight      = PulseStrip.ClampHeight(XmlHelper.Property(node, "PULSE_HEIGHT", PulseHeight));
            // Unlike the other reads, PANELS falls back to "all" and not to the current set, so a
            // missing entry does not keep a set that was changed earlier on this instance.
            Panels           = HollyPanels.Parse(XmlHelper.Property(node, "PANELS", "all"));
            CardDock         = HollyCardDocks.Parse(XmlHelper.Property(node, "CARD_DOCK", HollyCardDocks.Format(CardDock)), CardDock);
            CardWidth        = ClampCardWidth(XmlHelper.Property(node, "CARD_WIDTH", CardWidth));
            TodayPercent     = ClampTodayPercent(XmlHelper.Property(node, "TODAY_PERCENT", TodayPercent));
            // Size is rebuilt from its two stored parts; the mode and the amount each fall back to
            // the current Size's values.
            Size             = new HollySize(
                HollySize.ParseMode(XmlHelper.Property(node, "SIZE_MODE", Size.Mode.ToString()), Size.Mode),
                XmlHelper.Property(node, "SIZE_AMOUNT",  Size.Amount));
            Side             = Parse(XmlHelper.Property(node, "SIDE", Side.ToString()), Side);
            TodaySort        = Parse(XmlHelper.Property(node, "TODAY_SORT", TodaySort.ToString()), TodaySort);
            // Any stored text other than "0", even an empty or misspelled one, reads as true; the
            // same holds for every "1"/"0" flag below.
            TodaySortDescending = XmlHelper.Property(node, "TODAY_SORT_DESC", TodaySortDescending ? "1" : "0") != "0";
            // A file with no TODAY_SORT_VERSION and an ascending EntryTime sort loads as
            // descending. The same sort saved with version "2" stays ascending, and sorts on other
            // columns are never changed.
            if (XmlHelper.Property(node, "TODAY_SORT_VERSION", "1") != "2"
                && TodaySort == TodayColumn.EntryTime && TodaySortDescending == false)
            {
                // Older default was ascending; this panel is normally live.
                TodaySortDescending = true;
            }
            HistSort         = Parse(XmlHelper.Property(node, "HIST_SORT", HistSort.ToString()), HistSort);
            HistSortDescending = XmlHelper.Property(node, "HIST_SORT_DESC", HistSortDescending ? "1" : "0") != "0";
            HistMode         = Parse(XmlHelper.Property(node, "HIST_MODE", HistMode.ToString()), HistMode);
            TodayView        = HollyListViews.Parse(XmlHelper.Property(node, "TODAY_VIEW", HollyListViews.Format(TodayView)), TodayView);
            HistView         = HollyListViews.Parse(XmlHelper.Property(node, "HIST_VIEW", HollyListViews.Format(HistView)), HistView);
            HistSource       = HistSources.Parse(XmlHelper.Property(node, "HIST_SOURCE", HistSources.Format(HistSource)), HistSource);
            // HistRange is replaced rather than edited, so only the preset is taken from the file
            // here; From and To are filled in just below.
            HistRange        = new HistoryRange
            {
                Preset = HistoryRange.ParsePreset(
                    XmlHelper.Property(node, "HIST_RANGE", HistoryRange.PresetKey(HistRange.Preset)),
                    HistRange.Preset)
            };
            // From and To are assigned only when the stored text parses, so an empty or unreadable
            // date leaves the new range's own value in place.
            DateTime parsedDate;
            if (HistoryRanges.TryParseDate(XmlHelper.Property(node, "HIST_FROM", ""), out parsedDate))
                HistRange.From = parsedDate;
            if (HistoryRanges.TryParseDate(XmlHelper.Property(node, "HIST_TO", ""), out parsedDate))
                HistRange.To = parsedDate;
            if (HistRange.Preset == HistoryPreset.Custom
                && (HistRange.From == default(DateTime)
                    || HistRange.To == default(DateTime)))
            {
                // A saved Custom range without both of its dates would leave
                // HistoryRanges.Dates returning nothing, which Holly History
                // then read as "no date bound" -- i.e. all history. Fall back
                // to the default window instead.
                HistRange.Preset = HistoryPreset.LastDay;
            }
            HistResult       = HistResultBases.Parse(XmlHelper.Property(node, "HIST_RESULT", HistResultBases.Format(HistResult)), HistResult);
            AnnounceNew      = XmlHelper.Property(node, "ANNOUNCE_NEW",    AnnounceNew    ? "1" : "0") != "0";
            AnnounceStop     = XmlHelper.Property(node, "ANNOUNCE_STOP",   AnnounceStop   ? "1" : "0") != "0";
            AnnounceReentry  = XmlHelper.Property(node, "ANNOUNCE_REENTRY", AnnounceReentry ? "1" : "0") != "0";
            AnnounceExit     = XmlHelper.Property(node, "ANNOUNCE_EXIT",   AnnounceExit   ? "1" : "0") != "0";

            // The arm strips and the decisions read from the same HOLLY_TRADES node that Save
            // wrote them into, under the same keys.
            ArmToday.Load(node, "ARM_TODAY");
            ArmHistorical.Load(node, "ARM_HISTORICAL");
            Decisions.Load(node);
        }

        /// <summary>
        /// Matches enum names regardless of case and returns the fallback for anything
        /// Enum.TryParse rejects, such as an empty or unknown name. Enum.TryParse also accepts
        /// numeric text.
        /// </summary>
        internal static T Parse<T>(string text, T fallback) where T : struct
        {
            T value;
            return Enum.TryParse<T>(text, ignoreCase: true, out value) ? value : fallback;
        }
    }
}
