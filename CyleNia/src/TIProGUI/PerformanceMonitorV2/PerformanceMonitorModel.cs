/*
 * Turns one pass of window and machine counts into a judged performance reading, and turns that
 * reading into text for the monitor window. Something else fills PerformanceCounts, which holds
 * one WindowTally per WindowKind. PerformanceRules.Evaluate then walks the fixed Definitions list,
 * reads each number through its delegate, looks up the server setting by type and judges the
 * number with LevelFor, giving one MonitorMetric per definition in list order. PerformanceReport
 * gathers those metrics, finds the worst level and the metric behind it, and indexes them by key.
 * PerformanceText formats a report, or a null one before the first reading, into a headline, a
 * detail sentence and a plain-text dump.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.PerformanceMonitorV2
{
    /// <summary>How many windows, grids and rows of one kind are open right now.</summary>
    public sealed class WindowCensusEntry
    {
        public WindowCensusEntry(WindowKind kind, int grids, int rows)
        {
            Kind = kind;
            Grids = grids;
            Rows = rows;
        }

        public WindowKind Kind { get; }
        public int Grids { get; }
        public int Rows { get; }
    }

    /// <summary>A running total of windows, grids and rows.</summary>
    public sealed class WindowTally
    {
        public int Windows { get; set; }
        public int Grids { get; set; }
        public int Rows { get; set; }

        /// <summary>
        /// Each entry counts as exactly one window, whatever its grids and rows. Adding entries
        /// with 3 and 2 grids gives Windows 2 and Grids 5.
        /// </summary>
        public void Add(WindowCensusEntry entry)
        {
            Windows++;
            Grids += entry.Grids;
            Rows += entry.Rows;
        }
    }

    /// <summary>
    /// Everything the monitor measured in one pass.  No judging in here: the builder reads
    /// the program and fills it in.
    /// </summary>
    public sealed class PerformanceCounts
    {
        /// <summary>
        /// The array has one slot per WindowKind value, and Tally indexes it by the kind's numeric
        /// value. Each kind must therefore be numbered from zero up to one less than the count of
        /// kinds, or Tally reads outside the array.
        /// </summary>
        private readonly WindowTally[] _tallies = new WindowTally[
            Enum.GetValues(typeof(WindowKind)).Length];

        /// <summary>
        /// Every slot is filled here, so Tally never hands back null and callers can add to any
        /// kind straight away.
        /// </summary>
        public PerformanceCounts()
        {
            for (int index = 0; index < _tallies.Length; index++)
            {
                _tallies[index] = new WindowTally();
            }
        }

        /// <summary>
        /// Returns the shared tally object itself, not a copy, so a builder calling Add on it
        /// changes what these counts report.
        /// </summary>
        public WindowTally Tally(WindowKind kind)
        {
            return _tallies[(int)kind];
        }

        public WindowTally Alerts => Tally(WindowKind.Alerts);
        public WindowTally PriceAlerts => Tally(WindowKind.PriceAlerts);
        public WindowTally TopLists => Tally(WindowKind.TopLists);
        public WindowTally BrokeragePlus => Tally(WindowKind.BrokeragePlus);
        public WindowTally SingleStocks => Tally(WindowKind.SingleStock);
        /// <summary>
        /// Charts has no grids or rows of interest, so only its window count is exposed, as a plain
        /// int.
        /// </summary>
        public int Charts => Tally(WindowKind.Chart).Windows;

        /// <summary>Windows showing this window's own symbol.</summary>
        public int SymbolLinks { get; set; }

        /// <summary>Windows held above the others.</summary>
        public int PinnedWindows { get; set; }

        /// <summary>Windows hidden away in the taskbar.</summary>
        public int MinimizedWindows { get; set; }

        /// <summary>Windows parked in a dock panel.</summary>
        public int DockPanelWindows { get; set; }

        /// <summary>The dock panels themselves, plus the windows sitting in them.</summary>
        public int DockedWindows { get; set; }

        public float AppCpuPercent { get; set; }
        public float TotalCpuPercent { get; set; }
        public float AppMemoryMb { get; set; }
        public float FreeMemoryMb { get; set; }
        public int GdiHandles { get; set; }
        public DateTime StartTime { get; set; }
        public int MinutesRunning { get; set; }
    }

    /// <summary>One number the monitor keeps an eye on, with the line it judged it against.</summary>
    public sealed class MonitorMetric
    {
        public MonitorMetric(string key, int value, PerformanceLevel level, bool judged,
            int warningLine, int criticalLine)
        {
            Key = key;
            Value = value;
            Level = level;
            Judged = judged;
            WarningLine = warningLine;
            CriticalLine = criticalLine;
        }

        /// <summary>The server's key: "alerts", "gdi_handles", "time_running_minutes", …</summary>
        public string Key { get; }

        public int Value { get; }
        public PerformanceLevel Level { get; }

        /// <summary>False when the server sent no line for it, so it was never judged.</summary>
        public bool Judged { get; }

        /// <summary>
        /// With a warning line of 10, a critical line of 20 and level Warning, Line gives 10; with
        /// level Good it gives 0, whatever the two lines hold.
        /// </summary>
        public int WarningLine { get; }
        public int CriticalLine { get; }

        /// <summary>The line the level was reached over, or 0 when still under warning.</summary>
        public int Line => Level == PerformanceLevel.Critical ? CriticalLine
            : Level == PerformanceLevel.Warning ? WarningLine : 0;
    }

    /// <summary>How the market-data connection looked at the moment of the reading.</summary>
    public sealed class MarketDataInfo
    {
        public MarketDataInfo(MarketDataState state, int subscriptions, int messages,
            string status, TimeSpan sinceLastMessage)
        {
            State = state;
            Subscriptions = subscriptions;
            Messages = messages;
            // A null status is stored as "", so PerformanceText.MarketData needs only an empty
            // check before falling back to "Not connected".
            Status = status ?? "";
            SinceLastMessage = sinceLastMessage;
        }

        /// <summary>
        /// Builds a new instance on every read; the value describes no connection, zero
        /// subscriptions and zero messages.
        /// </summary>
        public static MarketDataInfo NotInUse =>
            new MarketDataInfo(MarketDataState.NotInUse, 0, 0, "", TimeSpan.Zero);

        public MarketDataState State { get; }
        public int Subscriptions { get; }
        public int Messages { get; }

        /// <summary>What to show when disconnected.</summary>
        public string Status { get; }

        public TimeSpan SinceLastMessage { get; }
    }

    /// <summary>
    /// One reading of everything the monitor measured, judged against the server's
    /// thresholds.  Built once per refresh as a value, so every surface shows the same
    /// story.
    /// </summary>
    public sealed class PerformanceReport
    {
        private readonly Dictionary<string, MonitorMetric> _byKey;

        public PerformanceReport(PerformanceCounts counts, MarketDataInfo marketData,
            IReadOnlyList<MonitorMetric> metrics, DateTime at)
        {
            Counts = counts;
            // A missing market-data reading is shown as not in use rather than left null, so the
            // text methods can read MarketData.State without a check.
            MarketData = marketData ?? MarketDataInfo.NotInUse;
            Metrics = metrics;
            At = at;
            // ToDictionary throws on a repeated key, so every metric in the list needs a distinct
            // Key; the keys in PerformanceRules.Definitions are all different.
            _byKey = metrics.ToDictionary(m => m.Key);

            foreach (MonitorMetric metric in metrics)
            {
                // This relies on the enum ordering Good below Warning below Critical. Worst starts
                // at the enum's default value and can only rise.
                if (metric.Level > Worst)
                {
                    Worst = metric.Level;
                }

                // ExceededField takes the worst metric, the first in list order among equals, as
                // Worst and Detail do. A later Critical replaces an earlier Warning.
                if (metric.Level != PerformanceLevel.Good && (string.IsNullOrEmpty(ExceededField) || metric.Level > _byKey[ExceededField].Level))
                {
                    ExceededField = metric.Key;
                    ExceededThreshold = metric.Line;
                }
            }

            // When no metric is past a line, the loop never sets ExceededField and
            // ExceededThreshold stays 0. Null becomes "" here, as the summary promises.
            if (ExceededField == null)
            {
                ExceededField = "";
            }
        }

        public PerformanceCounts Counts { get; }
        public MarketDataInfo MarketData { get; }
        public IReadOnlyList<MonitorMetric> Metrics { get; }
        public DateTime At { get; }

        public PerformanceLevel Worst { get; }

        /// <summary>The key of the number the status follows, or "" when all are good.</summary>
        public string ExceededField { get; private set; }

        /// <summary>The line that number passed, or 0.</summary>
        public int ExceededThreshold { get; private set; }

        /// <summary>
        /// An unknown key gives a fresh unjudged metric with value and lines of 0 at level Good,
        /// never null, so callers can read it directly.
        /// </summary>
        public MonitorMetric Metric(string key)
        {
            return _byKey.TryGetValue(key, out MonitorMetric metric)
                ? metric
                : new MonitorMetric(key, 0, PerformanceLevel.Good, false, 0, 0);
        }
    }

    /// <summary>One number from the report and the line it is judged against.</summary>
    public sealed class MetricDefinition
    {
        internal MetricDefinition(string key, string label, string settingType, LineSet lines,
            Func<PerformanceCounts, int> read)
        {
            Key = key;
            Label = label;
            SettingType = settingType;
            Lines = lines;
            Read = read;
        }

        public string Key { get; }
        public string Label { get; }

        /// <summary>The server's PerformanceMonitorSetting type; null for the GDI constant.</summary>
        public string SettingType { get; }

        public LineSet Lines { get; }
        /// <summary>
        /// Pulls this definition's number out of a counts object. Evaluate calls it once per
        /// definition on each pass.
        /// </summary>
        internal Func<PerformanceCounts, int> Read { get; }
    }

    public static class PerformanceRules
    {
        /// <summary>Windows drawing up to this many GDI handles at once.</summary>
        public const int MaxGdiHandles = 10000;
        /// <summary>
        /// With MaxGdiHandles at 10000, these fractions put the GDI warning line at 7,500 and the
        /// critical line at 9,500.
        /// </summary>
        public const double WarningGdiFraction = 0.75;
        public const double CriticalGdiFraction = 0.95;

        /// <summary>The machine the server's lines are drawn for.</summary>
        public const int DefaultProfileCores = 2;
        public const double DefaultProfileMemoryGb = 8d;

        /// <summary>
        /// The order here becomes the order of every report's metrics. That order decides the tie
        /// among equal worst levels and the order of the "Past a line" list. Several entries share
        /// one SettingType and differ only in which LineSet they read from it.
        /// </summary>
        public static readonly IReadOnlyList<MetricDefinition> Definitions =
            new List<MetricDefinition>
            {
                new MetricDefinition("alerts", "Alert windows", "Alerts",
                    LineSet.Count, c => c.Alerts.Windows),
                new MetricDefinition("alert_grids", "Alert grids", "Alerts",
                    LineSet.Grids, c => c.Alerts.Grids),
                new MetricDefinition("alert_rows", "Alert rows", "Alerts",
                    LineSet.Rows, c => c.Alerts.Rows),
                new MetricDefinition("price_alerts", "Price alert windows", "PriceAlerts",
                    LineSet.Count, c => c.PriceAlerts.Windows),
                new MetricDefinition("price_alert_grids", "Price alert grids", "PriceAlerts",
                    LineSet.Grids, c => c.PriceAlerts.Grids),
                new MetricDefinition("price_alert_rows", "Price alert rows", "PriceAlerts",
                    LineSet.Rows, c => c.PriceAlerts.Rows),
                new MetricDefinition("top_lists", "Top list windows", "TopLists",
                    LineSet.Count, c => c.TopLists.Windows),
                new MetricDefinition("top_list_grids", "Top list grids", "TopLists",
                    LineSet.Grids, c => c.TopLists.Grids),
                new MetricDefinition("top_list_rows", "Top list rows", "TopLists",
                    LineSet.Rows, c => c.TopLists.Rows),
                new MetricDefinition("brokerage_plus", "Brokerage Plus windows", "BrokeragePlus",
                    LineSet.Count, c => c.BrokeragePlus.Windows),
                new MetricDefinition("brokerage_plus_grids", "Brokerage Plus grids", "BrokeragePlus",
                    LineSet.Grids, c => c.BrokeragePlus.Grids),
                new MetricDefinition("brokerage_plus_rows", "Brokerage Plus positions", "BrokeragePlus",
                    LineSet.Rows, c => c.BrokeragePlus.Rows),
                new MetricDefinition("ssws", "Single stock windows", "SSWs",
                    LineSet.Count, c => c.SingleStocks.Windows),
                new MetricDefinition("ssw_grids", "Single stock grids", "SSWs",
                    LineSet.Grids, c => c.SingleStocks.Grids),
                new MetricDefinition("ssw_rows", "Single stock rows", "SSWs",
                    LineSet.Rows, c => c.SingleStocks.Rows),
                new MetricDefinition("charts", "Charts", "Charts", LineSet.Count, c => c.Charts),
                new MetricDefinition("symbol_links", "Symbol linking", "SymbolLinking",
                    LineSet.Count, c => c.SymbolLinks),
                new MetricDefinition("pinned_windows", "Pinned windows", "PinnedWindows",
                    LineSet.Count, c => c.PinnedWindows),
                new MetricDefinition("minimized_windows", "Minimized windows", "MinimizedWindows",
                    LineSet.Count, c => c.MinimizedWindows),
                new MetricDefinition("dock_panel_windows", "Dock windows", "DockPanelWindows",
                    LineSet.Count, c => c.DockPanelWindows),
                new MetricDefinition("time_running_minutes", "Running time", "TimeRunningMinutes",
                    LineSet.Count, c => c.MinutesRunning),
                new MetricDefinition("gdi_handles", "GDI handles", null,
                    LineSet.Count, c => c.GdiHandles)
            };

        /// <summary>
        /// Must equal the key of the GDI entry in Definitions; Detail uses it to leave GDI out when
        /// asking whether the server's lines have arrived.
        /// </summary>
        public const string GdiKey = "gdi_handles";

        /// <summary>Where the GDI lines fall, as whole values for comparing and for saying.</summary>
        public static int GdiWarningLine => Convert.ToInt32(MaxGdiHandles * WarningGdiFraction);
        /// <summary>
        /// Convert.ToInt32 rounds to the nearest whole number instead of truncating. A product that
        /// lands a hair under 9,500 still gives 9,500 and not 9,499.
        /// </summary>
        public static int GdiCriticalLine => Convert.ToInt32(MaxGdiHandles * CriticalGdiFraction);

        /// <summary>
        /// Critical is checked first, and a value equal to a line counts as having reached it. A
        /// line of 0 or less is switched off. With warning 5 and critical 10, a value of 8 gives
        /// Warning and 10 gives Critical. With warning 0 and critical 10, a value of 7 gives Good.
        /// </summary>
        public static PerformanceLevel LevelFor(int value, int warningLine, int criticalLine)
        {
            if (criticalLine > 0 && value >= criticalLine)
            {
                return PerformanceLevel.Critical;
            }

            if (warningLine > 0 && value >= warningLine)
            {
                return PerformanceLevel.Warning;
            }

            return PerformanceLevel.Good;
        }

        /// <summary>
        /// GDI lines are fixed constants, not server settings, so this level can be judged even
        /// before any setting arrives.
        /// </summary>
        public static PerformanceLevel GdiLevel(int handles)
        {
            return LevelFor(handles, GdiWarningLine, GdiCriticalLine);
        }

        /// <summary>
        /// How many times the size the server's lines were drawn for the machine running the
        /// monitor.  The lines are drawn for a two-core, eight-gigabyte machine; a four-core,
        /// 16 GB machine therefore gets lines that are twice as high.
        /// </summary>
        public static int ProfileFactor(int cores, double memoryGb)
        {
            // Integer division drops any odd core, so 6 cores give 3 and 3 cores give 1.
            int byCores = cores / DefaultProfileCores;
            // Convert.ToInt32 rounds halves to even, so 12 GB (1.5) gives 2 and 4 GB (0.5) gives
            // 0. Six cores with 8 GB give max(3, 1) = 3. One core with 4 GB gives 0 and 0, which
            // the floor of 1 below lifts to 1.
            int byMemory = Convert.ToInt32(memoryGb / DefaultProfileMemoryGb);
            return Math.Max(1, Math.Max(byCores, byMemory));
        }

        /// <summary>
        /// The same setting with every count line multiplied by <paramref name="factor"/>.
        /// Links and URLs are left alone, and a factor of one (or no factor at all) gives
        /// back the setting the server sent.
        /// </summary>
        public static PerformanceMonitorSetting Scale(PerformanceMonitorSetting setting, int factor)
        {
            // A factor of 0, 1 or less, or a null setting, returns the very object passed in, not
            // a copy.
            if (setting == null || factor <= 1)
            {
                return setting;
            }

            // Scaling builds a new setting, so the object passed in keeps the server's numbers. A
            // line of 0 stays 0 and a negative one stays negative, so a line LevelFor treats as
            // off stays off after scaling.
            return new PerformanceMonitorSetting
            {
                Type = setting.Type,
                WarningThreshold = setting.WarningThreshold * factor,
                CriticalThreshold = setting.CriticalThreshold * factor,
                GridsWarningThreshold = setting.GridsWarningThreshold * factor,
                GridsCriticalThreshold = setting.GridsCriticalThreshold * factor,
                RowsWarningThreshold = setting.RowsWarningThreshold * factor,
                RowsCriticalThreshold = setting.RowsCriticalThreshold * factor,
                InfoURL = setting.InfoURL
            };
        }

        /// <summary>
        /// Judge <paramref name="counts"/> against the server's thresholds.  A number with
        /// no setting behind it is reported as good and not judged — a setting missing from
        /// the list says nothing, it does not say "no limit".
        /// </summary>
        public static PerformanceReport Evaluate(PerformanceCounts counts, MarketDataInfo marketData,
            Func<string, PerformanceMonitorSetting> settingFor, DateTime at)
        {
            // Sized to the definitions because exactly one metric is added per definition,
            // unjudged ones included.
            List<MonitorMetric> metrics = new List<MonitorMetric>(Definitions.Count);
            foreach (MetricDefinition definition in Definitions)
            {
                int value = definition.Read(counts);
                // A null SettingType marks the GDI entry, which is always judged against the fixed
                // GDI lines.
                if (definition.SettingType == null)
                {
                    metrics.Add(new MonitorMetric(definition.Key, value, GdiLevel(value),
                        true, GdiWarningLine, GdiCriticalLine));
                    continue;
                }

                // A null lookup function is treated as "no settings at all", so every
                // server-judged number comes out unjudged and Good.
                PerformanceMonitorSetting setting =
                    settingFor == null ? null : settingFor(definition.SettingType);
                // No setting means no judgement: the number is recorded as Good with lines of 0
                // and Judged false, which Detail uses to tell "all under their lines" from "no
                // lines yet".
                if (setting == null)
                {
                    metrics.Add(new MonitorMetric(definition.Key, value, PerformanceLevel.Good,
                        false, 0, 0));
                    continue;
                }

                // The same setting is looked up once for each definition sharing its type, such as
                // three times for Alerts. The LineSet picks which pair of thresholds applies.
                LinesOf(setting, definition.Lines, out int warning, out int critical);
                metrics.Add(new MonitorMetric(definition.Key, value,
                    LevelFor(value, warning, critical), true, warning, critical));
            }

            return new PerformanceReport(counts, marketData, metrics, at);
        }

        /// <summary>
        /// The setting must not be null; Evaluate only calls this after a null check.
        /// </summary>
        public static void LinesOf(PerformanceMonitorSetting setting, LineSet lines,
            out int warning, out int critical)
        {
            switch (lines)
            {
                case LineSet.Grids:
                    warning = setting.GridsWarningThreshold;
                    critical = setting.GridsCriticalThreshold;
                    break;
                case LineSet.Rows:
                    warning = setting.RowsWarningThreshold;
                    critical = setting.RowsCriticalThreshold;
                    break;
                // Any LineSet other than Grids or Rows, Count included, reads the setting's plain
                // window thresholds.
                default:
                    warning = setting.WarningThreshold;
                    critical = setting.CriticalThreshold;
                    break;
            }
        }

        /// <summary>Green, yellow or red, for what the colour setting stores.</summary>
        public static string StatusWord(PerformanceLevel level)
        {
            // Any level other than Warning or Critical maps to green.
            switch (level)
            {
                case PerformanceLevel.Warning:
                    return "yellow";
                case PerformanceLevel.Critical:
                    return "red";
                default:
                    return "green";
            }
        }

        /// <summary>True when the configured colours include the worst level reached.</summary>
        public static bool SendThresholdMet(string configured, PerformanceLevel worst)
        {
            // A null, empty or blank setting never matches, whatever the level.
            if (string.IsNullOrWhiteSpace(configured))
            {
                return false;
            }

            // The setting is a list of names split on '|'; each part is trimmed and compared
            // without regard to case.
            foreach (string part in configured.Split('|'))
            {
                string name = part.Trim().ToUpperInvariant();
                // Only names for the worst level count. For "Yellow | red", Critical matches
                // through RED, but Critical against "yellow" alone does not match. Any level
                // outside Warning and Critical is matched by the green names.
                bool met = worst == PerformanceLevel.Warning
                    ? name == "YELLOW" || name == "WARNING"
                    : (worst == PerformanceLevel.Critical
                        ? name == "RED" || name == "CRITICAL"
                        : name == "LIME" || name == "GREEN" || name == "GOOD");
                if (met)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>Words for the window and for the report.</summary>
    public static class PerformanceText
    {
        public static string Count(int value)
        {
            // "N0" adds the current culture's group separators with no decimals, so 8192 shows as
            // "8,192" under an English culture.
            return value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>"3 min", "5 h 12 min" or "4 d 12 h" — not down to the second.</summary>
        public static string Duration(TimeSpan span)
        {
            // A negative span is clamped to zero and shows as "just started".
            if (span < TimeSpan.Zero)
            {
                span = TimeSpan.Zero;
            }

            if (span.TotalMinutes < 1)
            {
                return "just started";
            }

            if (span.TotalHours < 1)
            {
                return ((int)span.TotalMinutes).ToString(System.Globalization.CultureInfo.CurrentCulture)
                    + " min";
            }

            // Whole hours are truncated, not rounded. 312 minutes gives "5 h 12 min", and 59
            // minutes 59 seconds still gives "59 min".
            if (span.TotalDays < 1)
            {
                return ((int)span.TotalHours).ToString(System.Globalization.CultureInfo.CurrentCulture)
                    + " h " + span.Minutes.ToString(System.Globalization.CultureInfo.CurrentCulture) + " min";
            }

            // One and a half days give "1 d 12 h"; the minutes are dropped from this point on.
            return ((int)span.TotalDays).ToString(System.Globalization.CultureInfo.CurrentCulture)
                + " d " + span.Hours.ToString(System.Globalization.CultureInfo.CurrentCulture) + " h";
        }

        /// <summary>This app, then the whole machine: "3 / 12%".</summary>
        public static string Cpu(float app, float total)
        {
            // Convert.ToInt32 on a float rounds to nearest with halves to even, so 2.5 shows as 2
            // and 3.5 as 4. Only the second number carries the percent sign.
            return Count(Convert.ToInt32(app)) + " / " + Count(Convert.ToInt32(total)) + "%";
        }

        /// <summary>This app, then free: "512 / 8,192 MB".</summary>
        public static string Memory(float appMb, float freeMb)
        {
            return Count(Convert.ToInt32(appMb)) + " / " + Count(Convert.ToInt32(freeMb)) + " MB";
        }

        /// <summary>Dock panels, then the windows parked in them: "2 / 5".</summary>
        public static string Docks(int docks, int docked)
        {
            return Count(docks) + " / " + Count(docked);
        }

        /// <summary>Subscriptions, then messages, with the broker's own words when there is no connection.</summary>
        public static string MarketData(MarketDataInfo info)
        {
            // Any state other than NotInUse or Disconnected shows the subscription and message
            // counts.
            switch (info.State)
            {
                case MarketDataState.NotInUse:
                    return "Not in use";
                case MarketDataState.Disconnected:
                    return string.IsNullOrEmpty(info.Status) ? "Not connected" : info.Status;
                default:
                    return Count(info.Subscriptions) + " / " + Count(info.Messages);
            }
        }

        /// <summary>
        /// A negative span is clamped to zero. Under 5 seconds gives "just now", 42 seconds gives
        /// "42 s ago", and 3,700 seconds gives "1 h ago". Hours are the largest unit, so two days
        /// show as "48 h ago".
        /// </summary>
        public static string Ago(TimeSpan span)
        {
            if (span < TimeSpan.Zero)
            {
                span = TimeSpan.Zero;
            }

            if (span.TotalSeconds < 5)
            {
                return "just now";
            }

            if (span.TotalMinutes < 1)
            {
                return ((int)span.TotalSeconds).ToString(System.Globalization.CultureInfo.CurrentCulture)
                    + " s ago";
            }

            if (span.TotalHours < 1)
            {
                return ((int)span.TotalMinutes).ToString(System.Globalization.CultureInfo.CurrentCulture)
                    + " min ago";
            }

            return ((int)span.TotalHours).ToString(System.Globalization.CultureInfo.CurrentCulture)
                + " h ago";
        }

        /// <summary>
        /// A linear search of Definitions; a key not found there is shown as the raw key.
        /// </summary>
        public static string LabelFor(string key)
        {
            MetricDefinition definition = PerformanceRules.Definitions.FirstOrDefault(
                d => d.Key == key);
            return definition == null ? key : definition.Label;
        }

        public static string Word(PerformanceLevel level)
        {
            switch (level)
            {
                case PerformanceLevel.Warning:
                    return "Warning";
                case PerformanceLevel.Critical:
                    return "Critical";
                default:
                    return "Good";
            }
        }

        /// <summary>One sentence for the window: what the worst number says.</summary>
        public static string Headline(PerformanceReport report)
        {
            // A null report stands for the time before the first reading has been built.
            if (report == null)
            {
                return "Taking the first reading…";
            }

            switch (report.Worst)
            {
                case PerformanceLevel.Warning:
                    return "Getting heavy";
                case PerformanceLevel.Critical:
                    return "Too much is open";
                default:
                    return "Running comfortably";
            }
        }

        /// <summary>The sentence after the headline, for the worst number specifically.</summary>
        public static string Detail(PerformanceReport report)
        {
            if (report == null)
            {
                return "The monitor looks every few seconds.";
            }

            // OrderByDescending keeps list order among equal levels, so this picks the same metric
            // the report's constructor stores as ExceededField.
            MonitorMetric worst = report.Metrics
                .Where(m => m.Level != PerformanceLevel.Good)
                .OrderByDescending(m => m.Level)
                .FirstOrDefault();

            if (worst == null)
            {
                // GDI is always judged against constants, so it is left out. Only server-judged
                // numbers show whether the server's lines have arrived.
                bool judged = report.Metrics.Any(m => m.Judged && m.Key != PerformanceRules.GdiKey);
                return judged
                    ? "Every number is under its warning line."
                    : "The server has not sent its lines yet, so only the drawing objects are judged.";
            }

            string label = LabelFor(worst.Key);
            // Running time is stored in minutes and is spelled as a duration, so 312 shows as "5 h
            // 12 min"; every other number is a plain count.
            string value = worst.Key == "time_running_minutes"
                ? Duration(TimeSpan.FromMinutes(worst.Value)) : Count(worst.Value);
            string line = worst.Key == "time_running_minutes"
                ? Duration(TimeSpan.FromMinutes(worst.Line)) : Count(worst.Line);
            // The worst metric itself is subtracted. Three metrics past a line give 2, and the
            // sentence ends " (2 others are past a line too)".
            int others = report.Metrics.Count(m => m.Level != PerformanceLevel.Good) - 1;
            string more = others > 0 ? " (" + others + (others == 1 ? " other is" : " others are")
                + " past a line too)" : "";

            // Gives, for example, "Alert windows: 12, past the warning line of 10." for a value of
            // 12 with a warning line of 10.
            return label + ": " + value + ", past the "
                + (worst.Level == PerformanceLevel.Critical ? "critical" : "warning")
                + " line of " + line + more + ".";
        }

        /// <summary>Plain text of everything the monitor knew: one reading, for copying out.</summary>
        public static string ReportText(PerformanceReport report)
        {
            if (report == null)
            {
                return "No reading yet.";
            }

            PerformanceCounts counts = report.Counts;
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            // Timestamps use a fixed format and the invariant culture, so copied reports read
            // alike on every machine; counts still follow the current culture.
            text.AppendLine("Performance Monitor — "
                + report.At.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            text.AppendLine("Status: " + Word(report.Worst) + " — " + Headline(report));
            text.AppendLine(Detail(report));
            text.AppendLine();
            text.AppendLine("Windows / grids / rows");
            AppendTally(text, "Alerts", counts.Alerts);
            AppendTally(text, "Price Alerts", counts.PriceAlerts);
            AppendTally(text, "Top Lists", counts.TopLists);
            AppendTally(text, "B+ Positions", counts.BrokeragePlus);
            AppendTally(text, "Single Stock", counts.SingleStocks);
            text.AppendLine();
            text.AppendLine("Charts: " + Count(counts.Charts));
            text.AppendLine("Symbol linking: " + Count(counts.SymbolLinks));
            text.AppendLine("Pinned windows: " + Count(counts.PinnedWindows));
            text.AppendLine("Minimized windows: " + Count(counts.MinimizedWindows));
            text.AppendLine("Docks / docked windows: " + Docks(counts.DockPanelWindows, counts.DockedWindows));
            text.AppendLine("CPU (this app / machine): " + Cpu(counts.AppCpuPercent, counts.TotalCpuPercent));
            text.AppendLine("Memory (this app / free): " + Memory(counts.AppMemoryMb, counts.FreeMemoryMb));
            text.AppendLine("GDI handles: " + Count(counts.GdiHandles) + " of "
                + Count(PerformanceRules.MaxGdiHandles));
            text.AppendLine("Market data (subscriptions / messages): " + MarketData(report.MarketData));
            // The start time and the running minutes are shown side by side but come from two
            // separate fields of the counts, both filled by the builder.
            text.AppendLine("Running since: " + counts.StartTime.ToString("yyyy-MM-dd HH:mm",
                System.Globalization.CultureInfo.InvariantCulture)
                + " (" + Duration(TimeSpan.FromMinutes(counts.MinutesRunning)) + ")");

            // Listed in Definitions order, not by severity, so a critical metric can appear after
            // a warning one.
            MonitorMetric[] past = report.Metrics.Where(
                m => m.Level != PerformanceLevel.Good).ToArray();
            if (past.Length > 0)
            {
                text.AppendLine();
                text.AppendLine("Past a line:");
                foreach (MonitorMetric metric in past)
                {
                    text.AppendLine("  " + LabelFor(metric.Key) + " " + Count(metric.Value)
                        + " (" + Word(metric.Level).ToLowerInvariant() + " at " + Count(metric.Line) + ")");
                }
            }

            return text.ToString();
        }

        /// <summary>
        /// Writes one indented line as windows, then grids, then rows, matching the column heading
        /// written above the tallies.
        /// </summary>
        private static void AppendTally(System.Text.StringBuilder text, string name, WindowTally tally)
        {
            text.AppendLine("  " + name + ": " + Count(tally.Windows) + " / " + Count(tally.Grids)
                + " / " + Count(tally.Rows));
        }
    }
}
