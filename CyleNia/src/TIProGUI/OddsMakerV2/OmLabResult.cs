/*
 * Builds one JSON object describing a finished quant run and turns it into indented text. ToJson
 * fills a root object with the run basis, setup, sizing, costs and thresholds. It hands the nested
 * shapes to helper builders for the exit, the stop and target levels, the thresholds, each window
 * and the verdict. Only windows flagged Available go into testDays, resultsByDays and robustness,
 * and the in/out-of-sample block appears only when the split is available. Doubles that may be NaN
 * or infinite pass through Num so they land as JSON null. ToText is a separate step, applied to
 * the object that ToJson returns.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    // The lab-file writer: a .json holding the run, the setup, the sizing, the windows, the
    // per-window verdict TEXT, and the robustness and in/out-of-sample detail.
    // The trade list is not part of the file.
    public static class OmLabResult
    {
        /// <summary>
        /// Written into the "schema" field of every object that ToJson builds.
        /// </summary>
        public const string SchemaName = "oddsmaker-lab-result/1";

        /// <summary>
        /// Only name and alertConfig are null-checked, and each null becomes an empty string. The
        /// code dereferences setup, sizing, quant, quant.Windows, quant.Verdict and
        /// quant.Thresholds directly, so all of them must be non-null. madeAt is written with the
        /// invariant culture and carries no time-zone suffix.
        /// </summary>
        public static JObject ToJson(string name, string alertConfig, OmSetup setup, OmSizing sizing,
            OmQuantResult quant, DateTime madeAt)
        {
            // dayBasis is "close" when the quant result counts by exit day and "entry" otherwise.
            // anchorDay becomes JSON null when the result has no anchor. testDays lists the Days
            // of each available window in the order of quant.Windows.
            var root = new JObject
            {
                ["schema"] = SchemaName,
                ["source"] = "desktop-slice",
                ["status"] = "completed",

                ["basis"] = new JObject
                {
                    ["dayBasis"] = quant.ByExitDay ? "close" : "entry",
                    ["windows"] = "last N trading days of the run's own calendar, ending on the run's last entry day, cut by entry day",
                    ["anchorDay"] = quant.AnchorDay.HasValue ? quant.AnchorDay.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : (string)null,
                    ["anchorInferred"] = quant.AnchorInferred,
                    ["runDays"] = quant.RunDays,
                    ["afterCosts"] = true,
                },

                ["name"] = name ?? "",
                ["madeAt"] = madeAt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),

                ["side"] = setup.Long ? "long" : "short",
                ["alertConfig"] = alertConfig ?? "",

                ["entry"] = new JObject
                {
                    ["startMinutesAfterOpen"] = setup.EntryStartMinutes,
                    ["endMinutesBeforeClose"] = setup.EntryEndMinutes,
                },
                ["exit"] = ExitJson(setup),
                ["stop"] = LevelJson(setup.UseStop, setup.StopMode, setup.StopValue, setup.StopFilter, setup.Percent),
                ["target"] = LevelJson(setup.UseTarget, setup.TargetMode, setup.TargetValue, setup.TargetFilter, setup.Percent),
                ["sizing"] = new JObject
                {
                    ["mode"] = sizing.Type == PositionSizingType.Dollars ? "dollars" : "shares",
                    ["amount"] = sizing.Value,
                },
                ["startingEquity"] = sizing.StartingEquity,
                ["commissionPerTrade"] = sizing.CommissionPerTrade,
                ["slippagePerShare"] = sizing.SlippagePerShare,

                ["testDays"] = new JArray(quant.Windows.Where(w => w.Available).Select(w => (object)w.Days).ToArray()),

                ["thresholds"] = ThresholdsJson(quant.Thresholds),
            };

            // Per-window: the figures, the anti-fool detail, and - at the longest window only -
            // the verdict TEXT.
            var byDays = new JObject();
            // Each available window is keyed by its day count as an invariant string, so a 64-day
            // window lands under "64". A later window with the same Days replaces the earlier one.
            // The verdict goes only to the window that is the very instance held in quant.Longest,
            // so at most one window carries verdict text.
            foreach (var w in quant.Windows.Where(x => x.Available))
                byDays[w.Days.ToString(CultureInfo.InvariantCulture)] = WindowJson(w, ReferenceEquals(w, quant.Longest) ? quant.Verdict : null);
            root["resultsByDays"] = byDays;

            // The profit factor per window, and whether the verdict found a 14-vs-64 collapse.
            var robustness = new JObject();
            // Keys are built as "pf" plus the day count, for example "pf14" and "pf64". A profit
            // factor that is NaN or infinite is written as null.
            foreach (var w in quant.Windows.Where(x => x.Available))
                robustness["pf" + w.Days.ToString(CultureInfo.InvariantCulture)] = Num(w.ProfitFactor);
            // The collapse flag and note depend only on whether any reason has the code
            // "Collapse". The first such reason supplies the note, and with none the flag is false
            // and the note is empty.
            OmReason collapse = quant.Verdict.Reasons.FirstOrDefault(r => r.Code == "Collapse");
            robustness["collapse14vs64"] = collapse != null;
            robustness["note"] = collapse != null ? collapse.Text : "";
            root["robustness"] = robustness;

            // When the split is unavailable, the "inOutOfSample" key is left out entirely rather
            // than written as null.
            if (quant.Split.Available)
            {
                root["inOutOfSample"] = new JObject
                {
                    ["inSampleShare"] = quant.Thresholds.InSampleShare,
                    ["splitDay"] = quant.Split.SplitDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["inSample"] = new JObject
                    {
                        ["days"] = quant.Split.InSample.TradingDays,
                        ["n"] = quant.Split.InSample.N,
                        ["pf"] = Num(quant.Split.InSample.ProfitFactor),
                        ["pfWinsorized"] = Num(quant.Split.InSample.WinsorizedProfitFactor),
                    },
                    ["outOfSample"] = new JObject
                    {
                        ["days"] = quant.Split.OutOfSample.TradingDays,
                        ["n"] = quant.Split.OutOfSample.N,
                        ["pf"] = Num(quant.Split.OutOfSample.ProfitFactor),
                        ["pfWinsorized"] = Num(quant.Split.OutOfSample.WinsorizedProfitFactor),
                    },
                    ["ratio"] = Num(quant.Split.Ratio),
                };
            }

            // Unlike the per-window copy, which holds only the reason texts, the top-level verdict
            // keeps each reason's severity and code as well.
            root["verdict"] = VerdictJson(quant.Verdict);

            return root;
        }

        public static string ToText(JObject result)
        {
            // Serializes whatever JObject is passed, with indented formatting.
            return result.ToString(Formatting.Indented);
        }

        // One window: the whole-window figures and the anti-fool detail, PLUS, for the longest
        // window only, the verdict text.
        static JObject WindowJson(OmWindow w, OmVerdict verdict)
        {
            // pfNoLosses records +infinity separately, because Num turns infinity into null just
            // as it does NaN. Without it, a reader could not tell "no losing trades" from an
            // undefined profit factor. Rounding keeps one decimal for the win rate (57.1428
            // becomes 57.1), two for dollar figures and three for expectancy and per-share
            // maximum.
            JObject j = new JObject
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
            };

            // Concentration detail: for the top trade, day, symbol-day and symbol, the share of
            // the result and its label, plus counts of positive, active and trading days and the
            // outlier days. tradingDays is repeated here from the window figures.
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
                    // Each outlier day is written as its date, profit, share and top symbol.
                    ["day"] = d.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["profit"] = d.Profit,
                    ["share"] = d.Share,
                    ["topSymbol"] = d.TopSymbol,
                }).ToArray()),
                ["firstThirdShare"] = Num(w.Shape.FirstThirdShare),
                ["lastThirdShare"] = Num(w.Shape.LastThirdShare),
                ["frontLoaded"] = w.Shape.FrontLoaded,
                ["givebackShare"] = Num(w.Shape.GivebackShare),
            };
            // The verdict is null for every window except the longest, so only that window's
            // antiFool gets "verdict" and "reasons".
            if (verdict != null)
            {
                antiFool["verdict"] = verdict.Word;
                antiFool["reasons"] = new JArray(verdict.Reasons.Select(r => (object)r.Text).ToArray());
            }
            j["antiFool"] = antiFool;

            return j;
        }

        static JObject VerdictJson(OmVerdict v)
        {
            return new JObject
            {
                ["verdict"] = v.Word,
                ["reasons"] = new JArray(v.Reasons.Select(r => (object)new JObject
                {
                    // The severity enum name is upper-cased with the invariant culture, so a value
                    // named Warn is written as "WARN".
                    ["severity"] = r.Severity.ToString().ToUpperInvariant(),
                    ["code"] = r.Code,
                    ["text"] = r.Text,
                }).ToArray()),
            };
        }

        /// <summary>
        /// Copies the thresholds carried on the quant result, grouping each warn/fail pair into a
        /// nested object.
        /// </summary>
        static JObject ThresholdsJson(OmQuantThresholds t)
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
                ["frontLoaded"] = new JObject { ["firstThird"] = t.FrontLoadedFirstThird, ["lastThird"] = t.FrontLoadedLastThird },
                ["minPositiveDays"] = t.MinPositiveDays,
                ["minSymbols"] = t.MinSymbols,
                ["collapseRatio"] = new JObject { ["warn"] = t.CollapseWarnRatio, ["fail"] = t.CollapseFailRatio },
                ["inSampleShare"] = t.InSampleShare,
            };
        }

        static JObject ExitJson(OmSetup s)
        {
            var exit = new JObject();

            // Any exit kind other than the three named cases falls to "minutes" and writes
            // minutesAfterEntry.
            switch (s.ExitKind)
            {
                case OmExitKind.TimeOfDay:
                    exit["mode"] = "tod";
                    exit["beforeCloseMinutes"] = s.MinutesBeforeClose;
                    break;
                case OmExitKind.FutureOpen:
                    exit["mode"] = "open";
                    exit["daysAhead"] = s.DaysAhead;
                    break;
                case OmExitKind.FutureClose:
                    exit["mode"] = "close";
                    exit["daysAhead"] = s.DaysAhead;
                    break;
                default:
                    exit["mode"] = "minutes";
                    exit["minutesAfterEntry"] = s.MinutesAfterEntry;
                    break;
            }

            // At most one advanced-exit key is added, and any other Advanced value adds nothing.
            switch (s.Advanced)
            {
                case OmAdvancedExit.TrailingBars:
                    exit["trailingBars"] = s.TrailingBars;
                    break;
                case OmAdvancedExit.TrailingPercent:
                    exit["trailingPercent"] = s.TrailingPercent;
                    break;
                case OmAdvancedExit.ExitAlert:
                    exit["exitAlert"] = s.ExitAlertConfig;
                    break;
            }

            return exit;
        }

        /// <summary>
        /// An unused level collapses to {"used": false}. In Filter mode the filter string replaces
        /// the numeric value. Stop and target share setup.Percent for their unit, so a used dollar
        /// stop of 0.5 becomes {"used": true, "unit": "dollars", "value": 0.5}.
        /// </summary>
        static JObject LevelJson(bool used, OmLevelMode mode, double value, string filter, bool percent)
        {
            if (!used)
                return new JObject { ["used"] = false };

            var j = new JObject
            {
                ["used"] = true,
                ["unit"] = percent ? "percent" : "dollars",
            };
            if (mode == OmLevelMode.Filter)
                j["filter"] = filter;
            else
                j["value"] = value;
            return j;
        }

        // Either a number, or null for a value that is not finite: NaN and infinity are not valid JSON.
        private static JToken Num(double value)
        {
            // NaN, +infinity and -infinity all map to null.
            if (double.IsNaN(value) || double.IsInfinity(value))
                return JValue.CreateNull();
            return new JValue(value);
        }
    }
}
