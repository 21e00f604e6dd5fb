/*
 * Converts chart indicators between TiqColumn objects and ManageIndicatorViewModel records, and
 * converts lists of those records to and from JSON text. From a view model, the indicator type
 * selects a library indicator by reference name and a deep copy of it is returned. From a column,
 * its name, chart area, colors and first two parameter values are copied out, and its reference
 * name is turned back into a type. The two private lookups hold the same table of reference names
 * in opposite directions, so adding or renaming an indicator type means editing both. The JSON
 * helpers swallow errors and return empty results instead.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Drawing;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Enums;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Mapper
{
    public static class BrowserChartManageIndicatorMapper
    {
        /// <summary>
        /// Only IndicatorType is read. The names, colors and values in the view model are not
        /// applied to the returned column, which is a fresh copy of the matching library indicator,
        /// or null when the type has no match.
        /// </summary>
        public static TiqColumn Map(ManageIndicatorViewModel manageIndicatorViewModel)
        {
            return GetInitialTiqColumn(manageIndicatorViewModel);
        }

        /// <summary>
        /// Reverse of the other Map. A null column yields a default view model rather than null.
        /// Fields with no source in the column keep the view model's defaults.
        /// </summary>
        public static ManageIndicatorViewModel Map(TiqColumn tiqColumn)
        {
            var manageIndicatorViewModel = new ManageIndicatorViewModel();
            if (tiqColumn == null)
            {
                return manageIndicatorViewModel;
            }

            manageIndicatorViewModel.Id = tiqColumn.HelperId;
            manageIndicatorViewModel.Name = tiqColumn.DisplayName;
            // A non-empty ChartAreaName wins. Otherwise the attached ChartArea's Name is used, and
            // if there is no ChartArea either, the target is an empty string.
            manageIndicatorViewModel.TargetChartArea =string.IsNullOrEmpty(tiqColumn.ChartAreaName) ? tiqColumn.ChartArea?.Name ?? string.Empty : tiqColumn.ChartAreaName;
            // Derived from ReferenceName by GetManageIndicatorType, so a column whose name is not
            // in that table reports Volume.
            manageIndicatorViewModel.IndicatorType = GetManageIndicatorType(tiqColumn);
            manageIndicatorViewModel.ColorTypeOne = tiqColumn.ColorType;
            // ColorTranslator.ToHtml gives a known color's name or a #RRGGBB string and drops
            // alpha. For example, the ARGB color (128, 255, 0, 128) becomes #FF0080.
            manageIndicatorViewModel.ColorOne = ColorTranslator.ToHtml(tiqColumn.Color);
            manageIndicatorViewModel.UpColorOne = ColorTranslator.ToHtml(tiqColumn.UpColor);
            manageIndicatorViewModel.DownColorOne = ColorTranslator.ToHtml(tiqColumn.DownColor);
            // Only the first two child indicators are read, filling the Two and Three color slots
            // in that order. Further children are ignored, and with no children those slots keep
            // their defaults.
            if (tiqColumn.ChildIndicators != null)
            {
                if (tiqColumn.ChildIndicators.Count > 0)
                {
                    manageIndicatorViewModel.ColorTwo = ColorTranslator.ToHtml(tiqColumn.ChildIndicators[0].Color);
                    manageIndicatorViewModel.UpColorTwo = ColorTranslator.ToHtml(tiqColumn.ChildIndicators[0].UpColor);
                    manageIndicatorViewModel.DownColorTwo = ColorTranslator.ToHtml(tiqColumn.ChildIndicators[0].DownColor);
                }

                if (tiqColumn.ChildIndicators.Count > 1)
                {
                    manageIndicatorViewModel.ColorThree = ColorTranslator.ToHtml(tiqColumn.ChildIndicators[1].Color);
                    manageIndicatorViewModel.UpColorThree = ColorTranslator.ToHtml(tiqColumn.ChildIndicators[1].UpColor);
                    manageIndicatorViewModel.DownColorThree = ColorTranslator.ToHtml(tiqColumn.ChildIndicators[1].DownColor);
                }
            }

            // Likewise, only the first two parameter values are carried over, into ValueOne and
            // ValueTwo. With one parameter, ValueTwo keeps its default.
            if (tiqColumn.Parameters != null)
            {
                if (tiqColumn.Parameters.Count > 0)
                {
                    manageIndicatorViewModel.ValueOne = tiqColumn.Parameters[0].Value;
                }

                if (tiqColumn.Parameters.Count > 1)
                {
                    manageIndicatorViewModel.ValueTwo = tiqColumn.Parameters[1].Value;
                }
            }

            return manageIndicatorViewModel;
        }

        /// <summary>
        /// Null or empty input and any deserialization error all give an empty list. The JSON
        /// literal null makes Newtonsoft return null, which is passed through unchanged.
        /// </summary>
        public static List<ManageIndicatorViewModel> ConvertToBrowserManageIndicators(string json)
        {
            try
            {
                if (!string.IsNullOrEmpty(json))
                {
                    return JsonConvert.DeserializeObject<List<ManageIndicatorViewModel>>(json);
                }
            }
            catch
            {
            }

            return new List<ManageIndicatorViewModel>();
        }

        /// <summary>
        /// A null list or a serialization error gives an empty string, not the text null, so
        /// callers should treat an empty result as nothing to send.
        /// </summary>
        public static string ConvertBrowserManageIndicatorsToJson(List<ManageIndicatorViewModel> items)
        {
            try
            {
                if (items != null)
                {
                    return JsonConvert.SerializeObject(items);
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        private static TiqColumn GetInitialTiqColumn(ManageIndicatorViewModel manageIndicatorViewModel)
        {
            // This is the shared list of library indicators. Entries are only searched here, never
            // modified, because the match is deep-copied before being returned.
            List<TiqColumn> libraryIndicators = Charts.AllLibraryIndicators;
            TiqColumn tiqColumn = null;
            // Each case takes the first library indicator whose reference name equals the listed
            // text, ignoring case. If nothing matches, or the type has no case, tiqColumn stays
            // null.
            switch (manageIndicatorViewModel.IndicatorType)
            {
                case ManageIndicatorType.Volume:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("VOLUME"));
                    break;

                case ManageIndicatorType.AverageVolume:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("AVG_VOLUME"));
                    break;

                case ManageIndicatorType.AverageDirectionIndex:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("ADX"));
                    break;

                case ManageIndicatorType.AverageTrueRange:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("ATR [periods]"));
                    break;

                case ManageIndicatorType.RSI:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("RSI [periods] CLOSE"));
                    break;

                case ManageIndicatorType.MACD:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("MACD_LINE [fast_periods] [slow_periods]"));
                    break;

                case ManageIndicatorType.DonchianChanel:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("DC TOP"));
                    break;

                case ManageIndicatorType.MoneyFlowIndex:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("MONEY_FLOW_INDEX [periods]"));
                    break;

                case ManageIndicatorType.MovingAverageEMA:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("EMA [periods] CLOSE"));
                    break;

                case ManageIndicatorType.MovingAverageSMA:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("SMA [periods] CLOSE"));
                    break;

                case ManageIndicatorType.MultiPeriodHigh:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("MP HIGH"));
                    break;

                case ManageIndicatorType.MultiPeriodLow:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("MP LOW"));
                    break;

                case ManageIndicatorType.PivotPoint:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("Pivot Point (P)"));
                    break;

                case ManageIndicatorType.RateOfChange:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("ROC [periods]"));
                    break;

                case ManageIndicatorType.RelativeVolume:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("REL_VOL"));
                    break;

                case ManageIndicatorType.DistanceFromEMA:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("Distance from EMA"));
                    break;

                case ManageIndicatorType.Stochastics:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("STOCH_K [periods]"));
                    break;

                case ManageIndicatorType.TIPatternRec:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("PAT_REC_INDEX [periods]"));
                    break;

                case ManageIndicatorType.TIStrength:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("TI_SCORE"));
                    break;

                case ManageIndicatorType.VWAP:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("VWAP"));
                    break;

                case ManageIndicatorType.WilliamR:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("Williams %R [periods]"));
                    break;
                case ManageIndicatorType.DollarVolume:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("Dollar Volume"));
                    break;
                case ManageIndicatorType.BBands:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("BB_TOP [periods] [std_dev]"));
                    break;
                case ManageIndicatorType.BBWidth:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("BB_WIDTH [periods] [std_dev]"));
                    break;
                case ManageIndicatorType.Drawdown:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("Drawdown"));
                    break;
                case ManageIndicatorType.KeltnerChannel:
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.EqualsIgnoreCase("KELTNER_TOP [periods]"));
                    break;

                case ManageIndicatorType.AVWAP:
                    // AVWAP matches by prefix, so the first library entry whose reference name
                    // starts with AVWAP is taken, whatever text follows the prefix.
                    tiqColumn = libraryIndicators.FirstOrDefault(x => x.ReferenceName.StartWithIgnoreCase("AVWAP"));
                    break;
            }
            // DeepCopy keeps later edits to the returned column from changing the shared library
            // entry. A null lookup result is passed on as null.
            return tiqColumn?.DeepCopy();
        }

        /// <summary>
        /// Inverse of the table in GetInitialTiqColumn, tested from top to bottom with the first
        /// match winning. Comparisons ignore case, so "adx" and "ADX" both give
        /// AverageDirectionIndex.
        /// </summary>
        private static ManageIndicatorType GetManageIndicatorType(TiqColumn tiqColumn)
        {
            string referenceName = tiqColumn.ReferenceName;
            if (referenceName.EqualsIgnoreCase("AVG_VOLUME"))
            {
                return ManageIndicatorType.AverageVolume;
            }
            if (referenceName.EqualsIgnoreCase("ADX"))
            {
                return ManageIndicatorType.AverageDirectionIndex;
            }
            if (referenceName.EqualsIgnoreCase("ATR [periods]"))
            {
                return ManageIndicatorType.AverageTrueRange;
            }
            if (referenceName.EqualsIgnoreCase("RSI [periods] CLOSE"))
            {
                return ManageIndicatorType.RSI;
            }
            if (referenceName.EqualsIgnoreCase("MACD_LINE [fast_periods] [slow_periods]"))
            {
                return ManageIndicatorType.MACD;
            }
            if (referenceName.EqualsIgnoreCase("DC TOP"))
            {
                return ManageIndicatorType.DonchianChanel;
            }
            if (referenceName.EqualsIgnoreCase("MONEY_FLOW_INDEX [periods]"))
            {
                return ManageIndicatorType.MoneyFlowIndex;
            }
            if (referenceName.EqualsIgnoreCase("EMA [periods] CLOSE"))
            {
                return ManageIndicatorType.MovingAverageEMA;
            }
            if (referenceName.EqualsIgnoreCase("SMA [periods] CLOSE"))
            {
                return ManageIndicatorType.MovingAverageSMA;
            }
            if (referenceName.EqualsIgnoreCase("MP HIGH"))
            {
                return ManageIndicatorType.MultiPeriodHigh;
            }
            if (referenceName.EqualsIgnoreCase("MP LOW"))
            {
                return ManageIndicatorType.MultiPeriodLow;
            }
            if (referenceName.EqualsIgnoreCase("Pivot Point (P)"))
            {
                return ManageIndicatorType.PivotPoint;
            }
            if (referenceName.EqualsIgnoreCase("ROC [periods]"))
            {
                return ManageIndicatorType.RateOfChange;
            }
            if (referenceName.EqualsIgnoreCase("REL_VOL"))
            {
                return ManageIndicatorType.RelativeVolume;
            }
            if (referenceName.EqualsIgnoreCase("Distance from EMA"))
            {
                return ManageIndicatorType.DistanceFromEMA;
            }
            if (referenceName.EqualsIgnoreCase("STOCH_K [periods]"))
            {
                return ManageIndicatorType.Stochastics;
            }
            if (referenceName.EqualsIgnoreCase("PAT_REC_INDEX [periods]"))
            {
                return ManageIndicatorType.TIPatternRec;
            }
            if (referenceName.EqualsIgnoreCase("TI_SCORE"))
            {
                return ManageIndicatorType.TIStrength;
            }
            if (referenceName.EqualsIgnoreCase("VWAP"))
            {
                return ManageIndicatorType.VWAP;
            }
            if (referenceName.EqualsIgnoreCase("Williams %R [periods]"))
            {
                return ManageIndicatorType.WilliamR;
            }
            if (referenceName.EqualsIgnoreCase("Dollar Volume"))
            {
                return ManageIndicatorType.DollarVolume;
            }
            if (referenceName.EqualsIgnoreCase("BB_TOP [periods] [std_dev]"))
            {
                return ManageIndicatorType.BBands;
            }
            if (referenceName.EqualsIgnoreCase("BB_WIDTH [periods] [std_dev]"))
            {
                return ManageIndicatorType.BBWidth;
            }
            if (referenceName.EqualsIgnoreCase("Drawdown"))
            {
                return ManageIndicatorType.Drawdown;
            }
            if (referenceName.EqualsIgnoreCase("KELTNER_TOP [periods]"))
            {
                return ManageIndicatorType.KeltnerChannel;
            }
            // Any reference name starting with AVWAP maps here, including names with extra text
            // after the prefix, matching the prefix lookup used when building a column.
            if (referenceName.StartWithIgnoreCase("AVWAP"))
            {
                return ManageIndicatorType.AVWAP;
            }
            // VOLUME has no test of its own. It and every unrecognised reference name fall through
            // to Volume, so an unknown indicator comes back as Volume rather than failing.
            return ManageIndicatorType.Volume;
        }
    }
}
