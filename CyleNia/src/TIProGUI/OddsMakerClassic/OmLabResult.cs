/*
 * Turns one lab run's setup, sizing and quant results into a JSON object with a fixed key layout,
 * and renders that object as indented text. ToJson builds the root from the run settings, then
 * adds per-window results keyed by day count, a flat robustness block, an optional
 * in-sample/out-of-sample block and the verdict. The private helpers each shape one sub-object,
 * and Num turns NaN and infinities into JSON null. Only windows marked Available appear in
 * testDays, resultsByDays and robustness, and only the window equal to quant.Longest carries the
 * verdict inside its antiFool block.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    /// <summary>
    /// The quant results, as data: the windows, warnings and verdict in a
    /// stable schema.
    /// </summary>
    public static class OmLabResult
    {
        /// <summary>
        /// Written into every result's "schema" field, so a reader can tell which key layout it is
        /// parsing.
        /// </summary>
        public const string SchemaName = "oddsmaker-lab-result/1";

        /// <summary>
        /// setup, sizing and quant, along with quant.Verdict, are dereferenced without checks, so
        /// none of them may be null. A null name or alertConfig is written as an empty string.
        /// madeAt is written to the second with no offset, so its zone is whatever the caller
        /// passed.
        /// </summary>
        public static JObject ToJson(string name, string alertConfig, OmSetup setup,
            OmSizing sizing, OmQuantResult quant, DateTime madeAt)
        {
            // Json.NET keeps insertion order, so the order of this initializer is the key order in
            // the text output. anchorDay is null when the anchor is unknown, and afterCosts is
            // always written as true.
            JObject root = new JObject
            {
                ["schema"] = SchemaName,
                ["source"] = "desktop-slice",
                ["status"] = "completed",

                ["basis"] = new JObject
                {
                    ["dayBasis"] = quant.ByExitDay ? "close" : "entry",
                    ["windows"] = "last N trading days of the run's own calendar, "
                        + "ending on the run's last entry day, cut by entry day",
                    ["anchorDay"] = quant.AnchorDay.HasValue
                        ? quant.AnchorDay.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        : null,
                    ["anchorInferred"] = quant.AnchorInferred,
                    ["runDays"] = quant.RunDays,
                    ["afterCosts"] = true
                },

                ["name"] = name ?? "",
                ["madeAt"] = madeAt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                ["side"] = setup.Long ? "long" : "short",
                ["alertConfig"] = alertConfig ?? "",
                ["entry"] = new JObject
                {
                    ["startMinutesAfterOpen"] = setup.EntryStartMinutes,
                    ["endMinutesBeforeClose"] = setup.EntryEndMinutes
                },
                ["exit"] = ExitJson(setup),
                ["stop"] = LevelJson(setup.UseStop, setup.StopMode, setup.StopValue,
                    setup.StopFilter, setup.Percent),
                ["target"] = LevelJson(setup.UseTarget, setup.TargetMode, setup.TargetValue,
                    setup.TargetFilter, setup.Percent),
                ["sizing"] = new JObject
                {
                    ["mode"] = sizing.Type == PositionSizingType.Dollars ? "dollars" : "shares",
                    ["amount"] = sizing.Value
                },
                ["startingEquity"] = sizing.StartingEquity,
                ["commissionPerTrade"] = sizing.CommissionPerTrade,
                ["slippagePerShare"] = sizing.SlippagePerShare,

                ["testDays"] = new JArray(quant.Windows
                    .Where(w => w.Available)
                    .Select(w => (object)w.Days).ToArray()),
                ["thresholds"] = ThresholdsJson(quant.Thresholds)
            };

            // Each available window is stored under its day count as an invariant string, so a
            // 64-day window becomes "64". If two windows had the same Days, the later one would
            // replace the earlier one.
            JObject results = new JObject();
            foreach (OmWindow window in quant.Windows.Where(x => x.Available))
                results[window.Days.ToString(CultureInfo.InvariantCulture)] =
                    WindowJson(window, window == quant.Longest ? quant.Verdict : null);
            root["resultsByDays"] = results;

            // The headline numbers, flat, so no nested paths are needed.
            JObject robustness = new JObject();
            // Keys take the form "pf" plus the day count, such as "pf14". A window whose profit
            // factor is infinite or NaN shows null here, so its pfNoLosses flag in resultsByDays
            // is the only way to tell those two cases apart.
            foreach (OmWindow window in quant.Windows.Where(x => x.Available))
                robustness["pf" + window.Days.ToString(CultureInfo.InvariantCulture)] =
                    Num(window.ProfitFactor);
            // Only the first reason whose Code is exactly "Collapse" is used.
            OmReason collapse = quant.Verdict.Reasons
                .FirstOrDefault(r => r.Code == "Collapse");
            // The flag only records whether a Collapse reason exists. Which windows were available
            // plays no part in it.
            robustness["collapse14vs64"] = collapse != null;
            // When there is no collapse, the note is an empty string rather than null.
            robustness["note"] = collapse != null ? collapse.Text : "";
            root["robustness"] = robustness;

            // When the split is unavailable, the key is left out altogether rather than set to
            // null, so a reader has to test whether the key is present.
            if (quant.Split.Available)
                root["inOutOfSample"] = new JObject
                {
                    ["inSampleShare"] = quant.Thresholds.InSampleShare,
                    ["splitDay"] = quant.Split.SplitDay.ToString("yyyy-MM-dd",
                        CultureInfo.InvariantCulture),
                    ["inSample"] = new JObject
                    {
                        ["days"] = quant.Split.InSample.TradingDays,
                        ["n"] = quant.Split.InSample.N,
                        ["pf"] = Num(quant.Split.InSample.ProfitFactor),
                        ["pfWinsorized"] = Num(quant.Split.InSample.WinsorizedProfitFactor)
                    },
                    ["outOfSample"] = new JObject
                    {
                        ["days"] = quant.Split.OutOfSample.TradingDays,
                        ["n"] = quant.Split.OutOfSample.N,
                        ["pf"] = Num(quant.Split.OutOfSample.ProfitFactor),
                        ["pfWinsorized"] = Num(quant.Split.OutOfSample.WinsorizedProfitFactor)
                    },
                    ["ratio"] = Num(quant.Split.Ratio)
                };

            // Added last, so the verdict comes at the end of the indented text.
            root["verdict"] = VerdictJson(quant.Verdict);
            return root;
        }

        /// <summary>
        /// Produces multi-line text with Json.NET's default settings. Values that Num turned into
        /// nulls print as null.
        /// </summary>
        public static string ToText(JObject result)
        {
            return result.ToString(Formatting.Indented);
        }

        /// <summary>
        /// verdict is null for every window except the longest. In that case the verdict and
        /// reasons keys are left out of antiFool. Reasons here are plain text only, while the
        /// top-level verdict also carries severity and code.
        /// </summary>
        private static JObject WindowJson(OmWindow w, OmVerdict verdict)
        {
            // Concentration checks for this window. Shares go through Num, while counts and labels
            // are copied as they are.
            JObject antiFool = new JObject
            {
                ["topTradeShare"] = Num(w.TopTrade.Share),
                ["topTrade"] = w.TopTrade.Label,
                ["topTradeOf"] = w.TopTrade.Of,
                ["topDayShare"] = Num(w.TopDay.Share),
                ["topDay"] = w.TopDay.Label,
                ["topDayOf"] = w.TopDay.Of,
                ["topSymDayShare"] = Num(w.TopSymbolDay.Share),
                ["topSymDay"] = w.TopSymbolDay.Label,
                ["topSymDayOf"] = w.TopSymbolDay.Of,
                ["topSymbolShare"] = Num(w.TopSymbol.Share),
                ["topSymbol"] = w.TopSymbol.Label,
                ["equalDayShare"] = Num(w.EqualDayShare),
                ["outlierThreshold"] = Num(w.OutlierThreshold),
                ["posDays"] = w.PositiveDays,
                ["activeDays"] = w.ActiveDays,
                ["tradingDays"] = w.TradingDays,
                ["nSymbols"] = w.PositiveSymbols,
                ["symbolsTraded"] = w.Symbols,
                ["outlierDays"] = new JArray(w.OutlierDays.Select(d => (object)new JObject
                {
                    // Each outlier day becomes its own object, with the date in invariant
                    // yyyy-MM-dd form.
                    ["day"] = d.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["profit"] = d.Profit,
                    ["share"] = d.Share,
                    ["topSymbol"] = d.TopSymbol
                }).ToArray()),
                ["firstThirdShare"] = Num(w.Shape.FirstThirdShare),
                ["lastThirdShare"] = Num(w.Shape.LastThirdShare),
                ["frontLoaded"] = w.Shape.FrontLoaded,
                ["givebackShare"] = Num(w.Shape.GivebackShare)
            };
            // A null verdict means this is not the longest window, so no verdict keys are added.
            if (verdict != null)
            {
                antiFool["verdict"] = verdict.Word;
                antiFool["reasons"] = new JArray(verdict.Reasons.Select(r => (object)r.Text)
                    .ToArray());
            }

            // pfNoLosses is true exactly when ProfitFactor is positive infinity, which Num writes
            // as null. A null pf with pfNoLosses false therefore means the value was NaN.
            // Math.Round uses banker's rounding by default, so for example 0.125 rounded to 2
            // places gives 0.12, not 0.13.
            return new JObject
            {
                ["from"] = w.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["to"] = w.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["pf"] = Num(w.ProfitFactor),
                ["pfNoLosses"] = double.IsPositiveInfinity(w.ProfitFactor),
                ["pfWinsorized"] = Num(w.WinsorizedProfitFactor),
                ["pfPercent"] = Num(w.PercentProfitFactor),
                ["pfPercentWinsorized"] = Num(w.WinsorizedPercentProfitFactor),
                ["tradingDays"] = w.TradingDays,
                ["daysWithNoEntries"] = w.DaysWithNoEntries,
                ["n"] = w.N,
                ["winPct"] = Math.Round(w.WinRatePercent, 1),
                ["avgWinner"] = Math.Round(w.AverageWinner, 2),
                ["avgLoser"] = Math.Round(w.AverageLoser, 2),
                ["netDollars"] = Math.Round(w.Net, 2),
                ["strategyReturnPct"] = Num(Math.Round(w.ReturnPercent, 2)),
                ["expectancyPct"] = Num(Math.Round(w.ExpectancyPercent, 3)),
                ["maxWinPerShare"] = Math.Round(w.MaxWinPerShare, 3),
                ["antiFool"] = antiFool
            };
        }

        /// <summary>
        /// Severity is written as the enum member's name, upper-cased with invariant rules so the
        /// result does not depend on culture. Each reason keeps its code and text.
        /// </summary>
        private static JObject VerdictJson(OmVerdict v)
        {
            return new JObject
            {
                ["verdict"] = v.Word,
                ["reasons"] = new JArray(v.Reasons.Select(r => (object)new JObject
                {
                    ["severity"] = r.Severity.ToString().ToUpperInvariant(),
                    ["code"] = r.Code,
                    ["text"] = r.Text
                }).ToArray())
            };
        }

        /// <summary>
        /// Threshold values are copied raw, not through Num. Paired warn and fail levels are
        /// grouped into sub-objects. Some keys differ from the property names, for example
        /// quietShare is filled from QuietShareWarn.
        /// </summary>
        private static JObject ThresholdsJson(OmQuantThresholds t)
        {
            return new JObject
            {
                ["placeholder"] = t.IsPlaceholder,
                ["winsorCapPerShare"] = t.WinsorCapPerShare,
                ["winsorCapPercent"] = t.WinsorCapPercent,
                ["winsorGapWarn"] = t.WinsorGapWarn,
                ["topTradeShare"] = new JObject { ["warn"] = t.TopTradeShareWarn, ["fail"] = t.TopTradeShareFail },
                ["topDayShare"] = new JObject { ["warn"] = t.TopDayShareWarn, ["fail"] = t.TopDayShareFail },
                ["topSymbolDayShare"] = new JObject { ["warn"] = t.TopSymbolDayShareWarn, ["fail"] = t.TopSymbolDayShareFail },
                ["outlierDayMultiple"] = t.OutlierDayMultiple,
                ["outlierDays"] = new JObject { ["warn"] = t.OutlierDaysWarn, ["fail"] = t.OutlierDaysFail },
                ["minTrades"] = t.MinTrades,
                ["minActiveDayFraction"] = t.MinActiveDayFraction,
                ["quietShare"] = t.QuietShareWarn,
                ["frontLoaded"] = new JObject
                {
                    ["firstThird"] = t.FrontLoadedFirstThird,
                    ["lastThird"] = t.FrontLoadedLastThird
                },
                ["minPositiveDays"] = t.MinPositiveDays,
                ["minSymbols"] = t.MinSymbols,
                ["collapseRatio"] = new JObject { ["warn"] = t.CollapseWarnRatio, ["fail"] = t.CollapseFailRatio },
                ["inSampleShare"] = t.InSampleShare
            };
        }

        /// <summary>
        /// The mode string comes from ExitKind, and any kind not named in the switch falls through
        /// to "minutes" with minutesAfterEntry. After that, at most one advanced-exit field is
        /// added. Advanced values not listed add nothing.
        /// </summary>
        private static JObject ExitJson(OmSetup s)
        {
            JObject o = new JObject();
            switch (s.ExitKind)
            {
                case OmExitKind.TimeOfDay:
                    o["mode"] = "tod";
                    o["beforeCloseMinutes"] = s.MinutesBeforeClose;
                    break;
                case OmExitKind.FutureOpen:
                    o["mode"] = "open";
                    o["daysAhead"] = s.DaysAhead;
                    break;
                case OmExitKind.FutureClose:
                    o["mode"] = "close";
                    o["daysAhead"] = s.DaysAhead;
                    break;
                default:
                    o["mode"] = "minutes";
                    o["minutesAfterEntry"] = s.MinutesAfterEntry;
                    break;
            }
            switch (s.Advanced)
            {
                case OmAdvancedExit.TrailingBars:
                    o["trailingBars"] = s.TrailingBars;
                    break;
                case OmAdvancedExit.TrailingPercent:
                    o["trailingPercent"] = s.TrailingPercent;
                    break;
                case OmAdvancedExit.ExitAlert:
                    o["exitAlert"] = s.ExitAlertConfig;
                    break;
            }
            return o;
        }

        /// <summary>
        /// A level that is not used reduces to {"used": false}. Stop and target both receive
        /// setup.Percent, so they always share the same unit. Filter mode writes the filter string,
        /// and any other mode writes the numeric value.
        /// </summary>
        private static JObject LevelJson(bool used, OmLevelMode mode, double value,
            string filter, bool percent)
        {
            if (!used) return new JObject { ["used"] = false };
            JObject o = new JObject { ["used"] = true, ["unit"] = percent ? "percent" : "dollars" };
            if (mode == OmLevelMode.Filter) o["filter"] = filter;
            else o["value"] = value;
            return o;
        }

        /// <summary>
        /// Infinite and NaN have no place in JSON, and null is how a caller
        /// knows a number simply was not there.
        /// </summary>
        private static JToken Num(double value)
        {
            // For example, double.PositiveInfinity or double.NaN comes out as null, while any
            // finite number passes through unchanged.
            if (double.IsNaN(value) || double.IsInfinity(value)) return JValue.CreateNull();
            return new JValue(value);
        }
    }
}
