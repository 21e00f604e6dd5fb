/*
 * Shared lookup tables and small helper types for the alert window view. They hold fixed orderings
 * for the Symbol Plus and theme pickers, a list of element names, caches of column names and
 * brushes, and private records for per-column measuring state, header text and editor parts.
 * CellTint is the one type with real behavior: it is a binding converter that turns a row's number
 * in one column into a brush through that column's gradient. The other nested types only carry
 * fields that other parts of the view fill and read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.SymbolPlus;

namespace CyleNia.TIProGUI.AlertV2
{
    public partial class AlertWindowV2View : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Keys compare ordinally, so names that differ only in case are separate entries. The
        /// concurrent dictionary lets several threads read and add without an outer lock.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> KnownColumnNames = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        // The Symbol Plus layouts, in the order the choices are listed.
        private static readonly SymbolPlusLayout[] PlusChoicesInOrder = new SymbolPlusLayout[]
        {
            SymbolPlusLayout.Off, SymbolPlusLayout.Normal, SymbolPlusLayout.NoLogo,
            SymbolPlusLayout.SymbolLogo, SymbolPlusLayout.SymbolLogoSmall, SymbolPlusLayout.LogoOnly
        };

        /// <summary>
        /// Element names, grouped roughly by the overlay or card they belong to. The array is
        /// static and readonly, so one list serves every view.
        /// </summary>
        private static readonly string[] OverlayNames = new string[]
        {
            "railOverlay", "railCard", "railEdgeRight", "railEdgeLeft", "railEdgeTop", "railEdgeBottom",
            "railShowAlways", "railShowAutoHide", "railShowMenu", "railShowNote",
            "historyOverlay", "historyCard", "btnHistoryShow",
            "txtHistoryError", "txtHistoryNote", "histLive", "histToday", "histYesterday", "histDays", "txtDays",
            "histBetween", "pickFrom", "pickTo",
            "plusOverlay", "plusCard", "plusChoices", "plusSidePanel", "plusSideLeft", "plusSideRight",
            "plusBackgroundPanel", "plusBgCard", "plusBgRow", "plusBgBlack",
            "collaborateOverlay", "collaborate", "actionsOverlay", "actionsCard", "extraOverlay", "extraOverlayHost",
            "linkOverlay", "dockOverlay", "dockCard", "txtDockStatus", "dockChoices", "viewOverlay", "viewCard",
            "viewGrid", "viewTreemap", "viewScatter", "viewCards", "viewCharts", "colorLock", "viewRace",
            "timeFrameOverlay", "timeFrameCard", "txtTfError", "txtTfNote", "tfMarket", "tfAlways", "tfHistorical",
            "pickTfTime", "txtTfCount",
            "sortOverlay", "sortCard", "btnLeaderboard", "txtLeaderboardNote", "sortNewestFirst",
            "noRepeatPanel", "chkNoRepeat", "noRepeatPills",
            "sortCustom", "sortOptions", "grpAll", "grpNewest", "grpOldest", "listSortColumns",
            "dirDescending", "dirAscending", "txtSortError",
            "colorOverlay", "colorCard", "colorTabWindow", "colorTabRows", "colorTabColumns", "colorTabRace",
            "colorScrollWindow", "colorPanelWindow",
            "scopeSection", "scopeAll", "scopeOwn", "scopeNote",
            "themeSection", "themeChoices", "accentSection", "accentChoices", "spacingSection", "lsRoomy", "lsNormal", "lsCompact", "lsTight",
            "colorScrollRows", "colorPanelRows", "colorRowsExtra",
            "colorRowSection", "rowSectionLabel", "rowSectionNote",
            "rowSubtle", "rowTextOnly", "rowClassic", "rowCustom", "rowOff",
            "prevBullish", "prevBullishText", "prevBearish", "prevBearishText", "prevNeutral", "prevNeutralText", "customRowPanel",
            "swBullishBg", "swBullishFg", "swBearishBg", "swBearishFg", "swNeutralBg", "swNeutralFg",
            "newCueSection", "ncOff", "ncWash", "ncBar", "ncOutline", "ncSlideWash", "ncSlideBarWash",
            "stripedSection", "stripedOn", "stripedOff", "flashSection", "flashOn", "flashOff",
            "colorScrollColumns", "colorPanelColumns",
            "pirSection", "pirModern", "pirClassic", "pirNumbers", "pirBlurb",
            "colorColumnsHeader", "colorColumnsBlurb", "colorColumnList",
            "colorScrollRace", "raceUpChoices", "btnRaceUpCustom", "raceDownChoices", "btnRaceDownCustom"
        };

        /// <summary>
        /// Keyed by an int and held in a plain Dictionary, which, unlike KnownColumnNames, has no
        /// locking of its own. Being static, one instance is shared by every view.
        /// </summary>
        private static readonly Dictionary<int, System.Windows.Media.Brush> BrushCache = new Dictionary<int, System.Windows.Media.Brush>();

        // The themes, in the order the picker lists them.
        private static readonly ModernPalette[] ThemesInOrder = ModernPalette.PickerOrder;

        /// <summary>
        /// Per-column state for a value column. Seen is created with each instance and is readonly,
        /// so its set can be filled or cleared but never swapped for another.
        /// </summary>
        private sealed class ValueColumn
        {
            public int CellIndex;
            public DataGridColumn Column;
            public bool Bold;
            public double Widest;
            public double WidestWidth;
            public bool Plus;
            public double PriceProxy;
            public double ChangeProxy;
            public double SymbolWidth;
            public double PriceWidth;
            public double ChangeWidth;
            public readonly HashSet<string> Seen = new HashSet<string>();
        }
        /// <summary>
        /// Ties a grid column to its header TextBlock and to the full, short and tooltip texts the
        /// header can show.
        /// </summary>
        private sealed class HeaderCell
        {
            public DataGridColumn Column;
            public System.Windows.Controls.TextBlock Block;
            public string Full;
            public string Short;
            public string Tip;
            public bool Alone;
            public ColumnInfo Info;
            public bool Scored;
        }

        // Tints a cell from its column's value, run through the column's gradient, either as
        // the background ("bg") or as the text color that goes with that background.
        private sealed class CellTint : IValueConverter
        {
            private readonly ColumnInfo _column;
            private readonly GradientInfo _gradient;

            /// <summary>
            /// The column and gradient are captured once; each conversion reads whichever row it is
            /// handed.
            /// </summary>
            public CellTint(ColumnInfo column, GradientInfo gradient)
            {
                _column = column;
                _gradient = gradient;
            }

            /// <summary>
            /// Returns DependencyProperty.UnsetValue when the bound value is not a RowData or the
            /// column's text does not parse, which leaves the target property on its default or
            /// styled value. Otherwise the number picks a color from the gradient. A parameter of
            /// "bg" yields that color's brush, and any other string, or null, yields the brush for
            /// ColoringRules.TextFor of that color, so background and text are tinted as a pair.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // The value arrives as the row's data.
                if (!(value is RowData row) ||
                    !ServerFormats.TryParse(row.GetAsString(_column.WireName, ""), out double d))
                {
                    return DependencyProperty.UnsetValue;
                }
                System.Drawing.Color color = _gradient.GetColor(d);
                return BrushOf((string)parameter == "bg" ? color : ColoringRules.TextFor(color));
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Tints flow only from row data to the cell, so converting back is not supported.
                throw new NotSupportedException();
            }
        }
        private sealed class ValueEditor
        {
            public StackPanel Panel;
            public TextBlock Problem;
            public Border Strip;
            public ColumnInfo Column;
        }

        /// <summary>
        /// A struct, so assigning it copies all six brush references together as one set.
        /// </summary>
        private struct RowBrushes
        {
            public System.Windows.Media.Brush BullishBg, BullishFg, BearishBg, BearishFg, NeutralBg, NeutralFg;
        }

        /// <summary>
        /// Explicit values keep each member's integer fixed even if the members are reordered.
        /// </summary>
        private enum ScatterChoice { Across = 0, Up = 1, Color = 2 }

        /// <summary>
        /// Public settable properties that bindings can read, with a Code and a Title for each sort
        /// choice.
        /// </summary>
        public sealed class SortColumnChoice
        {
            public string Code { get; set; }
            public string Title { get; set; }
        }
    }
}
