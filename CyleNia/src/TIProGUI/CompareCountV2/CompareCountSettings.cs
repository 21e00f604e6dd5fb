/*
 * Turns settings values into display strings (CompareText) and holds the page's saved settings
 * (CompareCountSettings). Defaults, WithStrategies and Load each finish by calling Clamp, so the
 * settings they produce have their weights, seconds, enums and configs inside the allowed ranges.
 * Save writes the same property names that Load reads. NeedsNewChartFrom compares two settings
 * objects to decide whether a change needs a rebuilt chart or only a redraw.
 */
using System;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI.CompareCountV2
{
    /// <summary>Human-readable text for fields and labels.</summary>
    public static class CompareText
    {
        /// <summary>How many fixed-length sample periods a recent weight covers.</summary>
        public static int Periods(double weight)
        {
            // Uses (2 - weight) / weight, rounded. For example, 0.01 gives 199 periods, 0.5 gives
            // 3 and 1.0 gives 1.
            return (int)Math.Round((2 - weight) / weight);
        }

        /// <summary>How much clock time that coverage represents.</summary>
        public static string Duration(double seconds)
        {
            // Anything under 90 seconds stays in seconds, so 75 gives "75 seconds". At 90 seconds,
            // 1.5 minutes rounds to even and gives "2 minutes".
            if (seconds < 90)
                return Count((int)Math.Round(seconds), "second");
            int minutes = (int)Math.Round(seconds / 60);
            if (minutes < 60)
                return Count(minutes, "minute");
            // Below 36 hours (2160 minutes) the text is in hours. Under 10 hours it keeps the
            // leftover minutes, so 125 minutes gives "2 hours 5 minutes".
            if (minutes < 60 * 36)
            {
                int hours = minutes / 60;
                int extra = minutes % 60;
                // From 10 hours up the minutes are dropped and the total is rounded, so 650
                // minutes (about 10.8 hours) gives "11 hours".
                if (hours >= 10)
                    return Count((int)Math.Round(minutes / 60.0), "hour");
                return extra == 0 ? Count(hours, "hour") : Count(hours, "hour") + " " + Count(extra, "minute");
            }
            // 36 hours or more becomes a rounded day count, for example 4320 minutes gives "about
            // 3 days".
            return "about " + Count((int)Math.Round(minutes / (60.0 * 24)), "day");
        }

        public static string Title(string bullish, string bearish)
        {
            if (string.IsNullOrWhiteSpace(bullish) || string.IsNullOrWhiteSpace(bearish))
                return "Compare Count v2";
            return "Compare Count - " + bullish + " vs. " + bearish;
        }

        /// <summary>
        /// Adds a plural "s" for every count except exactly 1, including 0.
        /// </summary>
        private static string Count(int n, string unit)
        {
            return n + " " + unit + (n == 1 ? "" : "s");
        }

        public static string Smoothing(double weight, int secondsPerPoint)
        {
            int periods = Periods(weight);
            string point = periods == 1 ? " point" : " points";
            // For example, weight 0.01 at 5 seconds per point gives 199 points and 995 seconds.
            // That rounds to 17 minutes: "199 points, about 17 minutes".
            return periods + point + ", about " + Duration(periods * (double)secondsPerPoint);
        }

        public static string History(int secondsPerPoint, int maxPoints = 720)
        {
            // With the default 720 points, 5 seconds per point gives "1 hour" and 120 seconds per
            // point gives "24 hours".
            return Duration(secondsPerPoint * (double)maxPoints);
        }

        /// <summary>
        /// Naturally formatted rate in the chosen unit, with fewer decimals for
        /// larger magnitudes.
        /// </summary>
        public static string Rate(double perSecond, RateUnit unit)
        {
            double value = unit == RateUnit.PerMinute ? perSecond * 60 : perSecond;
            if (value == 0)
                return "0";
            double magnitude = Math.Abs(value);
            // Values from 0.1 to under 10 both get two decimals. Below 0.1 gets three, so 0.05
            // shows as "0.050".
            string format = magnitude >= 100 ? "0"
                : magnitude >= 10 ? "0.0"
                : magnitude >= 1 ? "0.00"
                : magnitude >= 0.1 ? "0.00"
                : "0.000";
            return value.ToString(format, System.Globalization.CultureInfo.CurrentCulture);
        }

        public static string UnitSuffix(RateUnit unit)
        {
            return unit == RateUnit.PerMinute ? "/min" : "/s";
        }

        /// <summary>
        /// Whole share percentages that always add to 100. Ties go to bullish.
        /// An unavailable share is treated as 50/50.
        /// </summary>
        public static void ShareSplit(double bullishShare, out int bullish, out int bearish)
        {
            // A NaN share becomes 50, and the result is clamped to 0..100. Rounding is away from
            // zero, so 49.5 gives 50/50 and 62.5 gives 63/37. Bearish is the remainder, so the two
            // always sum to 100.
            double share = Math.Max(0, Math.Min(100, double.IsNaN(bullishShare) ? 50 : bullishShare));
            bullish = (int)Math.Round(share, MidpointRounding.AwayFromZero);
            bearish = 100 - bullish;
        }

        public static string Number(long n)
        {
            return n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Saved page settings. Strategy configs are opaque strings that round-trip
    /// byte-for-byte. Timing and presentation live here.
    /// </summary>
    public sealed class CompareCountSettings
    {
        /// <summary>
        /// SetConfig, WithStrategies and Clamp turn a null config into an empty string.
        /// </summary>
        public string BullishConfig = "";

        public string BearishConfig = "";

        /// <summary>
        /// Clamp keeps this within MinSeconds..MaxSeconds.
        /// </summary>
        public int SecondsPerPoint = 5;

        /// <summary>
        /// Both weights default to the same value, so a fresh object has OneLine set to true.
        /// </summary>
        public double FastWeight = 0.01;

        public double SlowWeight = 0.01;

        /// <summary>
        /// Starts at the enum's zero value. Clamp replaces an undefined value with Rate.
        /// </summary>
        public CompareDisplay Display;

        public RateUnit Unit;

        public bool ShowLegend = true;

        public bool ShowTicker = true;

        public const int MinSeconds = 5;

        public const int MaxSeconds = 120;

        public const int SecondsStep = 5;

        /// <summary>Finest smoothing allowed: about one to two hundred periods.</summary>
        public const double MinWeight = 0.01;

        public const double MaxWeight = 1.0;

        /// <summary>
        /// Uses exact floating-point equality between the two weights.
        /// </summary>
        public bool OneLine
        {
            get { return FastWeight == SlowWeight; }
        }

        public string Config(CompareSide side)
        {
            return side == CompareSide.Bullish ? BullishConfig : BearishConfig;
        }

        public void SetConfig(CompareSide side, string config)
        {
            if (side == CompareSide.Bullish)
                BullishConfig = config ?? "";
            else
                BearishConfig = config ?? "";
        }

        /// <summary>
        /// Copies every field. The fields are strings and value types, so changing the copy's
        /// fields leaves the original unchanged.
        /// </summary>
        public CompareCountSettings Clone()
        {
            return (CompareCountSettings)MemberwiseClone();
        }

        public void Clamp()
        {
            SecondsPerPoint = Math.Max(MinSeconds, Math.Min(MaxSeconds, SecondsPerPoint));
            FastWeight = ClampWeight(FastWeight);
            SlowWeight = ClampWeight(SlowWeight);
            if (!Enum.IsDefined(typeof(CompareDisplay), Display))
                Display = CompareDisplay.Rate;
            if (!Enum.IsDefined(typeof(RateUnit), Unit))
                Unit = RateUnit.PerSecond;
            if (BullishConfig == null)
                BullishConfig = "";
            if (BearishConfig == null)
                BearishConfig = "";
        }

        private static double ClampWeight(double w)
        {
            // This check comes before the clamp because Math.Max and Math.Min pass NaN straight
            // through. Both NaN and infinity, positive or negative, fall back to MinWeight.
            if (double.IsNaN(w) || double.IsInfinity(w))
                return MinWeight;
            return Math.Max(MinWeight, Math.Min(MaxWeight, w));
        }

        /// <summary>
        /// Display, Unit, ShowLegend and ShowTicker are left out of the comparison, so changing
        /// only presentation returns false. Passing null always returns true.
        /// </summary>
        public bool NeedsNewChartFrom(CompareCountSettings other)
        {
            if (other == null)
                return true;
            return BullishConfig != other.BullishConfig
                || BearishConfig != other.BearishConfig
                || SecondsPerPoint != other.SecondsPerPoint
                || FastWeight != other.FastWeight
                || SlowWeight != other.SlowWeight;
        }

        public static CompareCountSettings WithStrategies(string bullishConfig, string bearishConfig)
        {
            CompareCountSettings settings = new CompareCountSettings
            {
                BullishConfig = bullishConfig ?? "",
                BearishConfig = bearishConfig ?? "",
            };
            settings.Clamp();
            return settings;
        }

        public static CompareCountSettings Defaults()
        {
            // Any missing config entry falls back to MinSeconds, MinWeight, an empty string or
            // false.
            System.Collections.Generic.List<XmlNode> defaults =
                GuiEnvironment.XmlConfig.Node("COMPARE_COUNT").Node("DECENT_SAMPLE");
            CompareCountSettings settings = new CompareCountSettings
            {
                BullishConfig = defaults.Node("BULL_CONFIG").PropertyForCulture("TEXT", ""),
                BearishConfig = defaults.Node("BEAR_CONFIG").PropertyForCulture("TEXT", ""),
                SecondsPerPoint = defaults.Node("SECONDS_PER_DATA_POINT").Property("TEXT", MinSeconds),
                FastWeight = defaults.Node("FAST_RECENT_WEIGHT").Property("TEXT", MinWeight),
                SlowWeight = defaults.Node("SLOW_RECENT_WEIGHT").Property("TEXT", MinWeight),
            };
            bool both = defaults.Node("SHOW_BOTH").Property("TEXT", false);
            bool percent = defaults.Node("SHOW_PERCENT").Property("TEXT", false);
            // SHOW_BOTH takes priority over SHOW_PERCENT. If neither is set, the display is Rate.
            settings.Display = both ? CompareDisplay.RateAndPercent
                : percent ? CompareDisplay.Percent : CompareDisplay.Rate;
            settings.Clamp();
            return settings;
        }

        private const string NodeName = "SETTINGS";

        /// <summary>
        /// Each property is read with the current value as its fallback, so any entry missing from
        /// the XML leaves that field unchanged. Clamp then fixes out-of-range values.
        /// </summary>
        public void Load(XmlNode source)
        {
            XmlNode node = source.Node(NodeName);
            BullishConfig = node.Property("BULLISH", BullishConfig);
            BearishConfig = node.Property("BEARISH", BearishConfig);
            SecondsPerPoint = node.Property("SECONDS", SecondsPerPoint);
            FastWeight = node.Property("FAST_WEIGHT", FastWeight);
            SlowWeight = node.Property("SLOW_WEIGHT", SlowWeight);
            ShowLegend = node.Property("SHOW_LEGEND", ShowLegend);
            ShowTicker = node.Property("SHOW_TICKER", ShowTicker);
            // The enum is saved by name and parsed back without regard to case. Text that cannot
            // be parsed keeps the current value.
            Display = ParseEnum(node.Property("DISPLAY", Display.ToString()), Display);
            Unit = ParseEnum(node.Property("RATE_UNIT", Unit.ToString()), Unit);
            Clamp();
        }

        public void Save(XmlNode destination)
        {
            // The property names written here must match those read in Load, or saved values will
            // not come back.
            XmlElement node = destination.NewNode(NodeName);
            node.SetProperty("BULLISH", BullishConfig);
            node.SetProperty("BEARISH", BearishConfig);
            node.SetProperty("SECONDS", SecondsPerPoint);
            node.SetProperty("FAST_WEIGHT", FastWeight);
            node.SetProperty("SLOW_WEIGHT", SlowWeight);
            node.SetProperty("SHOW_LEGEND", ShowLegend);
            node.SetProperty("SHOW_TICKER", ShowTicker);
            node.SetProperty("DISPLAY", Display.ToString());
            node.SetProperty("RATE_UNIT", Unit.ToString());
        }

        private static T ParseEnum<T>(string text, T fallback) where T : struct
        {
            T value;
            // The IsDefined check is needed because TryParse also accepts numeric text such as "7"
            // that matches no member.
            if (!Enum.TryParse(text, true, out value) || !Enum.IsDefined(typeof(T), value))
                return fallback;
            return value;
        }
    }
}
