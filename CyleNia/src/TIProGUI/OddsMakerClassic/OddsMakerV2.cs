using System;
using System.Globalization;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    /// <summary>
    /// Settings of one test, written to and read from attributes of a single XML node; each saved
    /// attribute name must match the one Load reads.
    /// </summary>
    public sealed class OddsMakerV2Settings
    {
        public OmMode Mode;

        public OmSetup Setup = new OmSetup();

        /// <summary>
        /// Sizing starts from the current global environment values, so a description lacking these
        /// attributes keeps them rather than fixed numbers.
        /// </summary>
        public OmSizing Sizing = new OmSizing
        {
            Type = GuiEnvironment.PositionSizing,
            Value = GuiEnvironment.ShareSize,
            CommissionPerTrade = GuiEnvironment.Commission,
            SlippagePerShare = GuiEnvironment.Slippage,
            StartingEquity = GuiEnvironment.StartingEquity
        };

        public OmQuantThresholds Thresholds = new OmQuantThresholds();

        public bool QuantLongest = true;

        public bool QuantWideOpen = true;

        public static OddsMakerV2Settings Defaults()
        {
            return new OddsMakerV2Settings();
        }

        /// <summary>
        /// maxTestDays is accepted to mirror Load and is not used here.
        /// </summary>
        public void Save(XmlNode description, int maxTestDays)
        {
            XmlHelper.SetProperty(description, "OM_MODE", Mode.ToString());

            Setup.ToMemento().Save(description);

            // Numbers go through decimal when saved.
            XmlHelper.SetProperty(description, "COMMISSION", (decimal)Sizing.CommissionPerTrade);
            XmlHelper.SetProperty(description, "STARTING_EQUITY", (decimal)Sizing.StartingEquity);
            XmlHelper.SetProperty(description, "SHARE_SIZE", (decimal)Sizing.Value);
            XmlHelper.SetProperty(description, "SLIPPAGE", (decimal)Sizing.SlippagePerShare);
            XmlHelper.SetProperty(description, "POSITION_SIZING", Sizing.Type);
            XmlHelper.SetProperty(description, "USE_EXIT_DAY", Sizing.UseExitDay);

            XmlHelper.SetProperty(description, "Q_LONGEST", QuantLongest);
            XmlHelper.SetProperty(description, "Q_WIDE_OPEN", QuantWideOpen);
            XmlHelper.SetProperty(description, "Q_PLACEHOLDER", Thresholds.IsPlaceholder);
            XmlHelper.SetProperty(description, "Q_WINSOR_DOLLARS", Thresholds.WinsorCapPerShare);
            XmlHelper.SetProperty(description, "Q_WINSOR_PERCENT", Thresholds.WinsorCapPercent);
            XmlHelper.SetProperty(description, "Q_TOP_TRADE_WARN", Thresholds.TopTradeShareWarn);
            XmlHelper.SetProperty(description, "Q_TOP_TRADE_FAIL", Thresholds.TopTradeShareFail);
            XmlHelper.SetProperty(description, "Q_TOP_DAY_WARN", Thresholds.TopDayShareWarn);
            XmlHelper.SetProperty(description, "Q_TOP_DAY_FAIL", Thresholds.TopDayShareFail);
            XmlHelper.SetProperty(description, "Q_TOP_SYMDAY_WARN", Thresholds.TopSymbolDayShareWarn);
            XmlHelper.SetProperty(description, "Q_TOP_SYMDAY_FAIL", Thresholds.TopSymbolDayShareFail);
            XmlHelper.SetProperty(description, "Q_OUTLIER_MULTIPLE", Thresholds.OutlierDayMultiple);
            XmlHelper.SetProperty(description, "Q_MIN_TRADES", Thresholds.MinTrades);
            XmlHelper.SetProperty(description, "Q_COLLAPSE_WARN", Thresholds.CollapseWarnRatio);
            XmlHelper.SetProperty(description, "Q_COLLAPSE_FAIL", Thresholds.CollapseFailRatio);
        }

        /// <summary>
        /// Every read falls back to the current or default value when its attribute is absent, so
        /// older descriptions load without error.
        /// </summary>
        public void Load(XmlNode description, int maxTestDays)
        {
            OmMode mode;
            // A missing or unrecognised mode name falls back to Classic.
            Mode = Enum.TryParse<OmMode>(XmlHelper.Property(description, "OM_MODE", "Classic"), out mode)
                ? mode
                : OmMode.Classic;

            // The setup is replaced only when an ODDSMAKER node with attributes exists; otherwise
            // Setup keeps its present value.
            if (XmlHelper.Node(description, "ODDSMAKER") != null
                && XmlHelper.Node(description, "ODDSMAKER").Attributes != null
                && XmlHelper.Node(description, "ODDSMAKER").Attributes.Count > 0)
            {
                var memento = new OddsMakerConfiguration.OddsMakerConfigMemento();
                memento.Load(description);
                // 390 is passed through to the setup conversion alongside maxTestDays.
                Setup = OmSetup.FromMemento(memento, maxTestDays, 390);
            }

            Sizing.CommissionPerTrade = Number(description, "COMMISSION", Sizing.CommissionPerTrade);
            Sizing.StartingEquity = Number(description, "STARTING_EQUITY", Sizing.StartingEquity);
            // Share size is kept at least 1, and the fraction is dropped by the int cast.
            Sizing.Value = (int)Math.Max(1, Number(description, "SHARE_SIZE", Sizing.Value));
            Sizing.SlippagePerShare = Number(description, "SLIPPAGE", Sizing.SlippagePerShare);
            // Sizing type changes only when its attribute is present, so the environment default
            // survives.
            if (description.Attributes["POSITION_SIZING"] != null)
                Sizing.Type = XmlHelper.PropertyEnum(description, "POSITION_SIZING", PositionSizingType.Shares);
            Sizing.UseExitDay = XmlHelper.Property(description, "USE_EXIT_DAY", true);

            QuantLongest = XmlHelper.Property(description, "Q_LONGEST", true);
            QuantWideOpen = XmlHelper.Property(description, "Q_WIDE_OPEN", true);

            // A fresh thresholds object supplies the fallback for each missing attribute, so
            // unsaved thresholds take the class defaults, not the values held before Load.
            var fallback = new OmQuantThresholds();
            Thresholds = new OmQuantThresholds
            {
                IsPlaceholder = XmlHelper.Property(description, "Q_PLACEHOLDER", true),
                WinsorCapPerShare = Number(description, "Q_WINSOR_DOLLARS", fallback.WinsorCapPerShare),
                WinsorCapPercent = Number(description, "Q_WINSOR_PERCENT", fallback.WinsorCapPercent),
                TopTradeShareWarn = Number(description, "Q_TOP_TRADE_WARN", fallback.TopTradeShareWarn),
                TopTradeShareFail = Number(description, "Q_TOP_TRADE_FAIL", fallback.TopTradeShareFail),
                TopDayShareWarn = Number(description, "Q_TOP_DAY_WARN", fallback.TopDayShareWarn),
                TopDayShareFail = Number(description, "Q_TOP_DAY_FAIL", fallback.TopDayShareFail),
                TopSymbolDayShareWarn = Number(description, "Q_TOP_SYMDAY_WARN", fallback.TopSymbolDayShareWarn),
                TopSymbolDayShareFail = Number(description, "Q_TOP_SYMDAY_FAIL", fallback.TopSymbolDayShareFail),
                OutlierDayMultiple = Number(description, "Q_OUTLIER_MULTIPLE", fallback.OutlierDayMultiple),
                MinTrades = (int)Number(description, "Q_MIN_TRADES", fallback.MinTrades),
                CollapseWarnRatio = Number(description, "Q_COLLAPSE_WARN", fallback.CollapseWarnRatio),
                CollapseFailRatio = Number(description, "Q_COLLAPSE_FAIL", fallback.CollapseFailRatio)
            };
        }

        /// <summary>
        /// Checks the attribute exists first, so an absent attribute returns the fallback without
        /// consulting the helper.
        /// </summary>
        private static double Number(XmlNode node, string name, double fallback)
        {
            if (node.Attributes[name] == null)
                return fallback;
            return XmlHelper.Property(node, name, fallback);
        }
    }

    /// <summary>
    /// How well a comparison cell stands out from its column. Kind carries the meaning; Strength is
    /// 0..1.
    /// </summary>
    public struct OmHeat
    {
        public OmHeatKind Kind;

        public double Strength;

        public OmHeat(OmHeatKind kind, double strength)
        {
            Kind = kind;
            Strength = strength;
        }

        /// <summary>For a missing reading — meaning nothing, not worth painting.</summary>
        public static readonly OmHeat None = new OmHeat(OmHeatKind.None, 0);
    }

    /// <summary>
    /// The average each Profit and WinRate cell is measured against.
    /// </summary>
    public sealed class OmHeatMiddles
    {
        public double Gain;

        /// <summary>
        /// Neutral middles: a profit factor of 1 and a 50 percent win rate; Gain defaults to 0.
        /// </summary>
        public double ProfitFactor = 1;

        public double WinRate = 50;
    }

    /// <summary>
    /// One way of splitting a column into parts, rendered exactly as it will read once applied
    /// to the strategy.
    /// </summary>
    public sealed class OmRangeChoice
    {
        public string Code { get; set; }
        public string Description { get; set; }

        public double? Min { get; set; }
        public double? Max { get; set; }

        /// <summary>
        /// True when Min and Max describe the excluded range, not the one that stays in.
        /// </summary>
        public bool Excludes { get; set; }

        /// <summary>A copy that keeps only the lower bound.</summary>
        public OmRangeChoice WithMinOnly()
        {
            return new OmRangeChoice { Code = Code, Description = Description, Min = Min };
        }

        /// <summary>A copy that keeps only the upper bound.</summary>
        public OmRangeChoice WithMaxOnly()
        {
            return new OmRangeChoice { Code = Code, Description = Description, Max = Max };
        }

        /// <summary>A copy with neither bound.</summary>
        public OmRangeChoice WithNeither()
        {
            return new OmRangeChoice { Code = Code, Description = Description };
        }
    }

    /// <summary>
    /// The read-only half of the Optimize range-selection flow: working out the bounds to offer
    /// and the single sentence to show for each.
    /// </summary>
    public static class OmOptimize
    {
        /// <summary>
        /// Strength is 0 at the middle of each half-band and reaches 1 at the column extreme.
        /// Example: middle 1, columnMax 3, value 2.5 gives 2*(1.5/2)-1 = 0.5, Good.
        /// </summary>
        public static OmHeat Heat(PerformanceMetric metric, double value,
            double columnMin, double columnMax, OmHeatMiddles middles)
        {
            // NaN readings and missing middles are never painted.
            if (double.IsNaN(value) || middles == null)
                return OmHeat.None;

            // Count-like metrics have no good or bad side; they scale against the column maximum
            // alone, so values up to half of it get 0.
            if (metric == PerformanceMetric.NumTrades || metric == PerformanceMetric.PercentOfTotal)
            {
                // Written as !(x > 0) so a NaN maximum also returns None.
                if (!(columnMax > 0))
                    return OmHeat.None;
                return new OmHeat(OmHeatKind.Volume, Clamp(2 * (value / columnMax) - 1));
            }

            double middle;
            switch (metric)
            {
                case PerformanceMetric.PF: middle = middles.ProfitFactor; break;
                case PerformanceMetric.WinPercent: middle = middles.WinRate; break;
                // Every metric other than PF and WinPercent is measured against the average gain.
                default: middle = middles.Gain; break;
            }

            // An infinite reading gets the full strength straight away.
            if (double.IsPositiveInfinity(value))
                return new OmHeat(OmHeatKind.Good, 1);
            if (double.IsNegativeInfinity(value))
                return new OmHeat(OmHeatKind.Bad, 1);

            // A value exactly at the middle goes to the Bad branch, where it lands at or below
            // strength 0.
            if (value > middle)
            {
                var band = columnMax - middle;
                if (!(band > 0))
                    return OmHeat.None;
                return new OmHeat(OmHeatKind.Good, Clamp(2 * ((value - middle) / band) - 1));
            }

            // The Bad side mirrors the Good side: full strength at columnMin, 0 from halfway to
            // the middle onward.
            var floor = middle - columnMin;
            if (!(floor > 0))
                return OmHeat.None;
            return new OmHeat(OmHeatKind.Bad, Clamp(1 - 2 * ((value - columnMin) / floor)));
        }

        private static double Clamp(double v)
        {
            return v < 0 ? 0 : (v > 1 ? 1 : v);
        }

        /// <summary>
        /// The range one Classic performance row slices out of its column: from that row's lowest
        /// observed value up to just short of the next one, so the slice keeps this row's trades
        /// and no others. Null when there is no column to describe or no observed range.
        /// </summary>
        public static OmRangeChoice RangeOf(PerformanceResult row, string description)
        {
            if (row == null || string.IsNullOrEmpty(row.InternalCode))
                return null;
            if (!row.ReportMin.HasValue || !row.ReportMax.HasValue)
                return null;

            return RangeFromBounds(row.InternalCode, description, row.ReportMin.Value, row.ReportMax.Value);
        }

        /// <summary>
        /// Max is pulled just under top so the slice stops short of the next row's lowest value.
        /// Example: min 5, top 6 gives Max 5.99; min 0, top 0.05 gives Max 0.045.
        /// </summary>
        public static OmRangeChoice RangeFromBounds(string code, string description, double min, double top)
        {
            if (string.IsNullOrEmpty(code))
                return null;
            // Non-finite bounds give null rather than a range that could not be written to the
            // strategy.
            if (double.IsNaN(min) || double.IsInfinity(min)
                || double.IsNaN(top) || double.IsInfinity(top))
                return null;

            return new OmRangeChoice
            {
                Code = code,
                Description = description ?? code,
                Min = min,
                Max = top - Less(top - min),
            };
        }

        /// <summary>
        /// One group on its own, bounded by the extremes it actually holds. A group at an edge
        /// of the column gets no bound on that side, and only an inner side names a real one.
        /// </summary>
        public static OmRangeChoice KeepGroup(string code, string description,
            double groupMin, double groupMax, bool lowest, bool highest)
        {
            if (string.IsNullOrEmpty(code) || double.IsNaN(groupMin) || double.IsNaN(groupMax))
                return null;
            // A group that is both lowest and highest is the whole column, so keeping it adds no
            // limit.
            if (lowest && highest)
                return null;

            var r = new OmRangeChoice { Code = code, Description = description ?? code };
            if (!lowest)
                r.Min = groupMin;
            if (!highest)
                r.Max = groupMax;
            return r;
        }

        /// <summary>
        /// The whole column with one group left out. Min/Max describe the excluded range, so the
        /// text reads as such.
        /// </summary>
        public static OmRangeChoice LeaveOutGroup(string code, string description,
            double previousMax, double nextMin, bool lowest, bool highest)
        {
            if (string.IsNullOrEmpty(code) || (lowest && highest))
                return null;

            var r = new OmRangeChoice { Code = code, Description = description ?? code, Excludes = true };
            // Leaving out the lowest group keeps everything from nextMin up, so only Min is set.
            if (lowest)
            {
                if (double.IsNaN(nextMin))
                    return null;
                r.Min = nextMin;
            }
            else if (highest)
            {
                if (double.IsNaN(previousMax))
                    return null;
                r.Max = previousMax;
            }
            else
            {
                if (double.IsNaN(previousMax) || double.IsNaN(nextMin))
                    return null;
                r.Min = nextMin;
                r.Max = previousMax;
            }
            return r;
        }

        /// <summary>
        /// Gap subtracted from the top: 0.01 for widths of at least 0.1, a tenth of narrower
        /// widths, and 0 for zero or negative width.
        /// </summary>
        private static double Less(double width)
        {
            if (width >= 0.1)
                return 0.01;
            return width > 0 ? width / 10 : 0;
        }

        /// <summary>
        /// The number as the strategy will read it. 0.0095000000000374 is what min + width - width/10
        /// actually prints as; 0.0095 is what the condition means.
        /// </summary>
        public static string Format(double value)
        {
            // Rounding to six places and trimming zeros removes binary noise; invariant culture
            // keeps the decimal point a dot.
            var text = Math.Round(value, 6).ToString("0.######", CultureInfo.InvariantCulture);
            // Rounding a tiny negative value can print as "-0", which is shown as 0.
            return text == "-0" ? "0" : text;
        }

        /// <summary>
        /// The headline when the range has no Max.
        /// </summary>
        public static string MinOnlyText(OmRangeChoice r)
        {
            // Callers must only use this when Min has a value, or .Value throws.
            return "Set Strategy Min Value of " + r.Description + " to " + Format(r.Min.Value);
        }

        /// <summary>
        /// The headline when the range has no Min.
        /// </summary>
        public static string MaxOnlyText(OmRangeChoice r)
        {
            return "Set Strategy Max Value of " + r.Description + " to " + Format(r.Max.Value);
        }

        /// <summary>
        /// The headline when the range has both bounds — the normal case.
        /// </summary>
        public static string BothText(OmRangeChoice r)
        {
            return "Set Strategy Min Value of " + r.Description
                + " to " + Format(r.Min.Value)
                + " and Max Value to " + Format(r.Max.Value);
        }

        /// <summary>
        /// The Details headline before a side is chosen.
        /// </summary>
        public static string EditText(OmRangeChoice r)
        {
            return "Edit " + r.Description + " in Strategy";
        }
    }
}
