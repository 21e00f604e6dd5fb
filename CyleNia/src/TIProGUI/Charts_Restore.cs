/*
 * Restores one chart window from a saved layout XML node. It places the window, then reads display
 * flags and the browser-versus-native chart choice. It goes on to per-chart-type colors and
 * widths, the five comparison symbol slots, themes and the chart-area heights. Most values are
 * read into fields and properties first, and the calls near the end (RestoreIndicators,
 * SetTheSymbol, SetupWebBrowserInterface, UpdateBrowserChartStyles) run only after every setting
 * is in place. Theme and start-time values parked on ChartThemesHelper and
 * TemporaryBrowserStartTimeT are consumed and then reset, so they affect only the one restore that
 * reads them.
 */
using CefSharp.WinForms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting.Controls.ComparisonSymbol;
using CyleNia.XML;

using WeifenLuo.WinFormsUI.Docking;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Window to display one chart.
    /// @@@ Many instances of this window get saved in layout files!
    /// </summary>
    public partial class Charts : Form,
        IAcceptSymbolLinking,
        ISaveLayout,
        ISnapToGrid,
        IDemoMode,
        ICultureListener,
        IFont,
        IAccountStatusChanged,
        TopListRequest.Listener,
        IHandlesAIData,
        IContextMenuStrip,
        ISymbolLinkingChannel
    {
        /// <summary>
        /// Read the settings saved in a layout description and apply them to this window.
        /// </summary>
        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition = false, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            var uri = description.BaseURI.Split(Path.AltDirectorySeparatorChar);
            var layoutFileName = uri.Any() ? uri[uri.Length-1] : string.Empty;
            // The file name is re-rooted under the data directory with a backslash, whatever
            // folder the layout was actually loaded from.
            _layoutDescriptionFileName = GuiEnvironment.DataDirectory + "\\" + layoutFileName;

            //need popout mode as separate xml layout args comes in when re-opening the XML!
            if (XmlHelper.Property(description, "ADVANCED_OEP_POPOUT_MODE", false) || AdvancedOEPPopoutMode)
            {
                // Only the first switch into popout mode rebuilds the menu and restores the base
                // window layout. A window already in popout mode skips RestoreBase entirely and
                // keeps its current position and docking.
                if (!AdvancedOEPPopoutMode)
                {
                    AdvancedOEPPopoutMode = true;

                    // The existing menu items are cleared before the popout menu is built, so the
                    // two menus never stack.
                    ClearContextMenuItems();
                    BuildContextMenuForAdvancedOEPPopoutMode();

                    // The base restore runs here, inside the popout branch, because the check
                    // further down skips it once AdvancedOEPPopoutMode has been set to true.
                    LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, dockPanelMode:dockPanelMode, mainDockPanelName: mainDockPanelName, mainDockPanelTitle: mainDockPanelTitle, dockPanelID: dockPanelID);
                    _dockPanelMode = dockPanelMode;
                }

                // Dropping the expanded table and limit-in state lets the OEP panel start
                // collapsed before SetAdvancedOEPPanel(false) runs.
                AdvancedOEPExpandedTable = null;
                AdvancedOEPExpandedLimitIn = null;

                SetAdvancedOEPPanel(false);
            }

            // Normal windows get their base placement here; popout windows were handled, or
            // intentionally skipped, above.
            if (!AdvancedOEPPopoutMode)
            {
                LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, dockPanelMode: dockPanelMode, mainDockPanelName: mainDockPanelName, mainDockPanelTitle: mainDockPanelTitle, dockPanelID: dockPanelID);
                _dockPanelMode = dockPanelMode;
            }

            chart1.Update();

            // A missing TIMEFRAME key falls back to five-minute bars; the other flags fall back to
            // the defaults given in each call.
            ChartTimeframe = XmlHelper.PropertyEnum<ChartTimeframe>(description, "TIMEFRAME", ChartTimeframe.FiveMinute);
            _showPreMarket = XmlHelper.Property(description, "SHOW_PREMARKET", false);
            _showPostMarket = XmlHelper.Property(description, "SHOW_POSTMARKET", false);
            _showOrders = XmlHelper.Property(description, "SHOWORDERS", true);
            _showOrdersMode = XmlHelper.PropertyEnum<ShowOrdersMode>(description, "SHOWORDERSMODE", ShowOrdersMode.All);

            // The context menu check marks for orders are refreshed right after both order flags
            // are read, so the menu matches the restored values.
            UpdateContextMenuShowOrdersItems();

            _pinned = XmlHelper.Property(description, "PINNED", true);
            IsDarkTheme = XmlHelper.Property(description, "ISDARKTHEME", true);
            
            // The browser-interface decision is layered, and the last rule that matches wins. A
            // hidden menu forces native charts. Otherwise the saved flag is read only when the
            // PnP-by-default setting is on. An invalid browser then forces native, and popout mode
            // with a valid browser forces the browser back on.
            if (GetShouldHideUseBrowserInterfaceMenu())
            {
                _useBrowserInterface = false;
            }
            else
            {
                // This tests the browser chart settings held before this call. The layout's own
                // BROWSER_CHART_SETTINGS replace them only further down.
                if (_browserChartSettings.PnPBrowserChartsByDefault)
                {
                    _useBrowserInterface = XmlHelper.Property(description, "USE_BROWSER_INTERFACE", true);
                }
            }

            // Runs after the layout flag is read, so an unusable browser overrides whatever the
            // layout saved.
            if (ChromiumBrowserExtension.IsNotValidWebBrowser(_webBrowser))
            {
                _useBrowserInterface = false;
            }

            // Popout mode needs the browser chart, so it overrides every earlier choice as long as
            // the browser is valid.
            if (AdvancedOEPPopoutMode && ChromiumBrowserExtension.IsValidWebBrowser(_webBrowser))
            {
                _useBrowserInterface = true;
            }

            // Disabled pre-market and post-market sessions override the saved flags, so a layout
            // cannot re-enable them.
            if (IsPreMarketDisabled)
            {
                _showPreMarket = false;
            }

            if (IsPostMarketDisabled)
            {
                _showPostMarket = false;
            }

            _browserYAxisHeightState = XmlHelper.Property(description, "BROWSER_Y_AXIS_HEIGHT_STATE", string.Empty);
            // A missing zoom level reads as 0.
            _browserClientZoomLevel = XmlHelper.Property(description, "BROWSER_ZOOM_LEVEL", 0);

            // The PnP state is restored only when the model exists, and is otherwise left
            // untouched.
            if (PNPStateModel != null)
            {
                PNPStateModel.Position = XmlHelper.Property(description, "BROWSER_PNP_POSITION", "");
                PNPStateModel.Expanded = XmlHelper.Property(description, "BROWSER_PNP_EXPANDED", true);
                PNPStateModel.Timeframe = XmlHelper.PropertyEnum<ChartTimeframe>(description, "BROWSER_PNP_TIMEFRAME", ChartTimeframe.FiveMinute);

                // A missing or unparsable range falls back to one month.
                var pnpRange = XmlHelper.PropertyEnum<PnPChartTimeFrameRange>(description, "BROWSER_PNP_RANGE", PnPChartTimeFrameRange.OneMonthRange);

                // Enum values are compared by their underlying order, so any range that sorts
                // before OneHourRange is replaced by OneMonthRange before it is applied.
                if (pnpRange < PnPChartTimeFrameRange.OneHourRange)
                {
                    pnpRange = PnPChartTimeFrameRange.OneMonthRange;
                }

                PNPStateModel.SetTimeFrameFromRange(pnpRange);
            }

            string EmaCloudSettings = XmlHelper.Property(description, "EMA_CLOUD_SETTINGS", string.Empty);

            // An empty string leaves the current EMA cloud settings as they are.
            if (!string.IsNullOrEmpty(EmaCloudSettings))
            {
                // Malformed JSON is swallowed, so a bad saved value keeps the existing EMA cloud
                // settings instead of stopping the whole restore.
                try
                {
                    var settings = JsonConvert.DeserializeObject<EMACloudSettings>(EmaCloudSettings);
                    EmaCloudIndicator.SetEmaCloudSettings(settings);
                }
                catch { }
            }

            var chartSettingsJson = XmlHelper.Property(description, "BROWSER_CHART_SETTINGS", "");

            if (!string.IsNullOrEmpty(chartSettingsJson))
            {
                // Replaces the whole settings object only when the layout carries JSON; otherwise
                // the current settings stay.
                _browserChartSettings = BrowserChartSettings.GetBrowserChartSettings(chartSettingsJson);
            }

            var advancedOEPStateJSON = XmlHelper.Property(description, "ADVANCED_OEP_STATE", "");

            if (!string.IsNullOrEmpty(advancedOEPStateJSON))
            {
                // The raw OEP state JSON is only stored here, not parsed. An empty value keeps
                // whatever string the window already held.
                _perWindowAdvancedOEPStateJson = advancedOEPStateJSON;
            }

            SelectedHighchartIndicators = XmlHelper.Property(description, "SelectedHighchartIndicators", "");

            // Every color default below comes from this style, so a layout written before a key
            // existed gets that style's value.
            var currentChartStyle = defaultChartColorSettings;
            SelectedChartBackgroundColor = XmlHelper.Property(description, "SelectedChartBackgroundColor", currentChartStyle.BackgroundColor);
            // The gradient color defaults to the background color, which gives a flat background
            // when the key is missing.
            SelectedChartGradientColor = XmlHelper.Property(description, "SelectedChartGradientColor", currentChartStyle.BackgroundColor);
            SelectedPriceTextColor = XmlHelper.Property(description, "SelectedPriceTextColor", currentChartStyle.TextColor);
            SelectedDateTextColor = XmlHelper.Property(description, "SelectedDateTextColor", currentChartStyle.TextColor);
            SelectedUpCandleColor = XmlHelper.Property(description, "SelectedUpCandleColor", currentChartStyle.UpCandleColor);
            SelectedDownCandleColor = XmlHelper.Property(description, "SelectedDownCandleColor", currentChartStyle.DownCandleColor);
            SelectedOutlineWickColor = XmlHelper.Property(description, "SelectedOutlineWickColor", currentChartStyle.OutlineWickColor);
            SelectedDisplayPriorDayCloseColor = XmlHelper.Property(description, "SelectedDisplayPriorDayCloseColor", currentChartStyle.DisplayPriorDayCloseColor);
            SelectedStatusLineTextColor = XmlHelper.Property(description, "SelectedStatusLineTextColor", currentChartStyle.StatusLineTextColor);
            IsWatermarkDarkTheme = XmlHelper.Property(description, "IsWatermarkDarkTheme", currentChartStyle.IsWatermarkDarkTheme);
            ColorPickerIsGradientChecked = XmlHelper.Property(description, "ColorPickerIsGradientChecked", currentChartStyle.ColorPickerIsGradientChecked);
            ColorPickerIsGradientAreaColorChecked = XmlHelper.Property(description, "ColorPickerIsGradientAreaColorChecked", currentChartStyle.ColorPickerIsGradientAreaColorChecked);
            ColorPickerIsDisplayPriorDayCloseChecked = XmlHelper.Property(description, "ColorPickerIsDisplayPriorDayCloseChecked", currentChartStyle.ColorPickerIsDisplayPriorDayCloseChecked);
            IsLogarithmicMode = XmlHelper.Property(description, "IsLogarithmicMode", currentChartStyle.IsLogarithmicMode);

            // Chart's presentation style settings (for each TIChartTypes).
            ChartType = (TIChartType)XmlHelper.Property(description, "ChartType", (int)currentChartStyle.ChartType);
            // A color with all ARGB parts zero marks a saved color as unset. Values equal to it
            // are swapped for the style default below.
            var emptyColor = Color.FromArgb(0);

            // Reads three keys per chart type, named "ChartTypeColorMode.", "ChartTypeLineWidth."
            // and "ChartTypeLineColor." followed by the enum member name. Renaming an enum member
            // therefore orphans the values saved under the old name.
            foreach (var chartType in Enum.GetValues(typeof(TIChartType)).Cast<TIChartType>())
            {
                bool isOneColorModeChecked = XmlHelper.Property(description, "ChartTypeColorMode." + chartType.ToString(), currentChartStyle.IsOneColorMode(chartType));
                int lineWidth = XmlHelper.Property(description, "ChartTypeLineWidth." + chartType.ToString(), currentChartStyle.GetLineWidth(chartType));
                Color lineColor = XmlHelper.Property(description, "ChartTypeLineColor." + chartType.ToString(), currentChartStyle.GetLineColor(chartType));

                // Entries are added, not overwritten, so these per-type collections are expected
                // to hold no entries for these types when Restore runs.
                ChartTypeColorMode.Add(chartType, isOneColorModeChecked);
                ChartTypeLineWidth.Add(chartType, lineWidth);

                if (lineColor == emptyColor)
                {
                    lineColor = currentChartStyle.GetLineColor(ChartType);
                }
                ChartTypeLineColor.Add(chartType, lineColor);
            }

            // Comparison symbol settings retrieval
            ComparisonSymbolState.Mode = (ComparisonSymbolCompareMode)XmlHelper.Property(description, "ComparisonSymbolState.Mode", (int)currentChartStyle.ComparisonSymbolState.Mode);
            ComparisonSymbolState.PriceModeChartStyle = (TIChartType)XmlHelper.Property(description, "ComparisonSymbolState.PriceModeChartStyle", (int)currentChartStyle.ComparisonSymbolState.PriceModeChartStyle);
            ComparisonSymbolState.PriceModeLineWidth = XmlHelper.Property(description, "ComparisonSymbolState.PriceModeLineWidth", currentChartStyle.ComparisonSymbolState.PriceModeLineWidth);
            // Runs after ChartType has been read, so the restored chart type and the current line
            // width are passed to the comparison styles.
            ComparisonSymbolState.SetPriceModeChartStyles(ChartType, IsComparisonPercentageMode(), GetCurrentChartTypeLineWidth());

            // A missing key reads as 0. That value and any negative width are raised to 1 just
            // below, so comparison lines never draw with zero width.
            ComparisonSymbolLineWidth = XmlHelper.Property(description, "ChartComparisonSymbolsLineWidth", 0);

            if (ComparisonSymbolLineWidth <= 0)
            {
                ComparisonSymbolLineWidth = 1;
            }

            // The anchor settings choose how comparison symbols are lined up: by a start time, or
            // by a count of bars back when UseBarBack is true.
            _comparisonAnchorStartTime = XmlHelper.Property(description, "ChartComparisonSymbolsAnchorPointStartTime", 0);
            _comparisonAnchorTotalBarBack = XmlHelper.Property(description, $"ChartComparisonSymbolsAnchorPointTotalBarBack", 0);
            _comparisonAnchorUseBarBack = XmlHelper.Property(description, $"ChartComparisonSymbolsAnchorPointUseBarBack", false);
            // There are exactly five comparison slots, and keys are indexed 0 to 4, such as
            // "ChartComparisonSymbols.0.Symbol". The style's DefaultComparisonSymbolColors must
            // have at least five entries for this indexing.
            for (int i = 0; i < 5; i++)
            {
                var symbol = XmlHelper.Property(description, $"ChartComparisonSymbols.{i}.Symbol", string.Empty);
                var isEnabled = XmlHelper.Property(description, $"ChartComparisonSymbols.{i}.IsEnabled", false);
                var hasAlreadySelectedCheckbox = false;

                // The checkbox-selected flag is read only for a slot that has a symbol; empty
                // slots keep false.
                if (symbol.HasValue())
                {
                    hasAlreadySelectedCheckbox = XmlHelper.Property(description, $"ChartComparisonSymbols.{i}.HasAlreadySelectedCheckbox", false);
                }

                var selectedColor = XmlHelper.Property(description, $"ChartComparisonSymbols.{i}.SelectedColor", currentChartStyle.DefaultComparisonSymbolColors[i]);
                // A stored zero color falls back to this slot's default color, the same way as the
                // main colors below.
                if (selectedColor == emptyColor)
                {
                    selectedColor = currentChartStyle.DefaultComparisonSymbolColors[i];
                }

                // Slots are appended one per index, so ComparisonSymbols ends with one model per
                // slot, including empty ones.
                ComparisonSymbols.Add(new ComparisonSymbolModel
                {
                    Symbol = symbol,
                    IsEnabled = isEnabled,
                    HasAlreadySelectedCheckbox = hasAlreadySelectedCheckbox,
                    SelectedColor = selectedColor
                });
            }

            // These checks catch colors that were saved as zero, which the defaults in the reads
            // above do not replace. They run before the default theme below copies these colors.
            if (SelectedChartBackgroundColor == emptyColor)
            {
                SelectedChartBackgroundColor = currentChartStyle.BackgroundColor;
            }

            if (SelectedChartGradientColor == emptyColor)
            {
                SelectedChartGradientColor = currentChartStyle.BackgroundColor;
            }

            if (SelectedPriceTextColor == emptyColor)
            {
                SelectedPriceTextColor = currentChartStyle.TextColor;
            }

            if (SelectedDateTextColor == emptyColor)
            {
                SelectedDateTextColor = currentChartStyle.TextColor;
            }

            if (SelectedUpCandleColor == emptyColor)
            {
                SelectedUpCandleColor = currentChartStyle.UpCandleColor;
            }

            if (SelectedDownCandleColor == emptyColor)
            {
                SelectedDownCandleColor = currentChartStyle.DownCandleColor;
            }

            if (SelectedOutlineWickColor == emptyColor)
            {
                SelectedOutlineWickColor = currentChartStyle.OutlineWickColor;
            }

            if (SelectedStatusLineTextColor == emptyColor)
            {
                SelectedStatusLineTextColor = currentChartStyle.StatusLineTextColor;
            }

            if (SelectedDisplayPriorDayCloseColor == emptyColor)
            {
                SelectedDisplayPriorDayCloseColor = currentChartStyle.DisplayPriorDayCloseColor;
            }

            // The opacity is read as text so that an empty or non-numeric value clears it instead
            // of failing.
            var opacityString = XmlHelper.Property(description, $"WatermarkOpacity", currentChartStyle.WatermarkOpacity.ToString());
            // WatermarkOpacity stays null unless the string parses as an integer, for example "70"
            // gives 70 and "abc" gives null.
            WatermarkOpacity = null;
            if (!string.IsNullOrEmpty(opacityString))
            {
                if (int.TryParse(opacityString, out var opacity))
                {
                    WatermarkOpacity = opacity;
                }
            }
            _linkingEnabled = XmlHelper.Property(description, "SYMBOL_LINKING", true);
            _crossHairSyncEnabled = XmlHelper.Property(description, "CROSS_HAIR_SYNC", true);
            _gridLineEnabled = XmlHelper.Property(description, "GRID_LINE_ENABLED", true);
            _crossHairsEnabled = XmlHelper.Property(description, "CROSS_HAIR_ENABLED", true);
            _pixelsPerBarMinimum = XmlHelper.Property(description, "PIXELS_PER_BAR", 5.0);
            _useSmallBorders = XmlHelper.Property(description, "SMALL_BORDERS", false);
            _showBarDescription = XmlHelper.Property(description, "SHOW_BAR_DESCRIPTION", true);
            _showWatermark = XmlHelper.Property(description, "SHOW_WATERMARK", true);
            _showIndicatorsInMainChartArea = XmlHelper.Property(description, "SHOW_INDICATORS", true);
            _showExecutions = XmlHelper.Property(description, "SHOW_EXECUTIONS", true);
            _showSmartRiskLevels = XmlHelper.Property(description, "SHOW_SMART_RISK_LEVELS", true);
            _showAiTrades = XmlHelper.Property(description, "SHOW_AI_TRADES", true);
            _isSmartRiskLevelsLong = XmlHelper.Property(description, "SMART_RISK_LEVELS_IS_LONG", true);
            // The long and short menu items mirror one flag, so exactly one of them is checked
            // after a restore.
            _toolStripMenuItemShort.Checked = !_isSmartRiskLevelsLong;
            _toolStripMenuItemLong.Checked = _isSmartRiskLevelsLong;

            AdvancedOEPOpen = XmlHelper.Property(description, "AdvancedOEPOpen", false);
            BasicOEPOpen = XmlHelper.Property(description, "BasicOEPOpen", false);

            // nameof keeps each key equal to the property name, so renaming a property changes the
            // key it is saved under.
            SingleStockBaseColor = XmlHelper.Property(description, nameof(SingleStockBaseColor), string.Empty);
            SingleStockWindowState = XmlHelper.Property(description, nameof(SingleStockWindowState), string.Empty);
            CompanyProfileState = XmlHelper.Property(description, nameof(CompanyProfileState), string.Empty);

            // ---- CUSTOM CHART THEMES ----
            if (ChartThemesHelper.TemporaryDefaultLayout != null && ChartThemesHelper.TemporaryDefaultLayout.Value != null && ChartThemesHelper.TemporaryDefaultLayout.Value.MainChartStyleLayout != null)
            {
                // A default theme parked in ChartThemesHelper is used only when it has a main
                // style layout; it is cloned, not shared.
                DefaultChartTheme = ChartThemesMapper.CloneChartThemesModel(ChartThemesHelper.TemporaryDefaultLayout);
            }
            else
            {
                // Otherwise the default theme is built from the colors restored above, which is
                // why this block comes after the empty-color fallbacks.
                DefaultChartTheme = new ChartThemesModel
                {
                    Key = ChartThemesHelper.DefaultLayoutKey,
                    DropDownValue = ChartThemesHelper.DefaultLayoutDropdownValue,
                    IsDefault = true,
                    Value = new ChartThemeModel
                    {
                        MainChartStyleLayout = new LayoutChartStyleModel
                        {
                            SelectedPriceTextColor = SelectedPriceTextColor,
                            SelectedChartBackgroundColor = SelectedChartBackgroundColor,
                            SelectedChartGradientColor = SelectedChartGradientColor,
                            SelectedDateTextColor = SelectedDateTextColor,
                            SelectedUpCandleColor = SelectedUpCandleColor,
                            SelectedDownCandleColor = SelectedDownCandleColor,
                            SelectedOutlineWickColor = SelectedOutlineWickColor,
                            SelectedStatusLineTextColor = SelectedStatusLineTextColor,
                            SelectedLineColor = GetCurrentChartTypeLineColor(),
                            IsWatermarkDarkTheme = IsWatermarkDarkTheme,
                            WatermarkOpacity = WatermarkOpacity,
                            ColorPickerIsGradientAreaColorChecked = ColorPickerIsGradientAreaColorChecked,
                            ColorPickerIsGradientChecked = ColorPickerIsGradientChecked,
                            SingleStockBaseColor = SingleStockBaseColor,
                        }
                    }
                };
            }

            // A parked theme selection applies only to this window; the values are reset right
            // after.
            if (!string.IsNullOrEmpty(ChartThemesHelper.TemporarySelectedValue))
            {
                SelectedChartThemeValue = ChartThemesHelper.TemporarySelectedValue;
                SelectedPIPChartStyle = ChartThemesHelper.TemporarySelectedPIPChartStyle;
            }

            // Resetting the parked values means a later Restore without new parked values sees the
            // default dropdown value, no PIP style and no default layout.
            ChartThemesHelper.TemporarySelectedValue = ChartThemesHelper.DefaultLayoutDropdownValue;
            ChartThemesHelper.TemporarySelectedPIPChartStyle = null;
            ChartThemesHelper.TemporaryDefaultLayout = null;
            // The start time is handed over once, then cleared to 0 so the next window does not
            // reuse it.
            _browserStartTimeT = TemporaryBrowserStartTimeT;
            TemporaryBrowserStartTimeT = 0;

            new LayoutChartStyleModel();
            LayoutChartStyleModel? pipChartTheme = null;
            var isPreview = XmlHelper.Property(description, "ChartThemeGeneratorPreview", false);
            var isPIPPreview = XmlHelper.Property(description, "ChartThemeGeneratorPreviewHasPIPStyle", false);

            // Both preview flags must be set for a PIP style to be built. In that case the default
            // theme chosen above is replaced by one that carries the PIP style, even if it came
            // from a parked layout.
            if (isPreview && isPIPPreview)
            {
                // The PIP colors use their own "PreviewPIP" keys, with the same style defaults as
                // the main colors.
                var previewSelectedPriceTextColor = XmlHelper.Property(description, "PreviewPIPSelectedPriceTextColor", currentChartStyle.TextColor);
                var previewSelectedChartBackgroundColor = XmlHelper.Property(description, "PreviewPIPSelectedChartBackgroundColor", currentChartStyle.BackgroundColor);
                var previewSelectedChartGradientColor = XmlHelper.Property(description, "PreviewPIPSelectedChartGradientColor", currentChartStyle.BackgroundColor);
                var previewSelectedDateTextColor = XmlHelper.Property(description, "PreviewPIPSelectedDateTextColor", currentChartStyle.TextColor);
                var previewSelectedUpCandleColor = XmlHelper.Property(description, "PreviewPIPSelectedUpCandleColor", currentChartStyle.UpCandleColor);
                var previewSelectedDownCandleColor = XmlHelper.Property(description, "PreviewPIPSelectedDownCandleColor", currentChartStyle.DownCandleColor);
                var previewSelectedOutlineWickColor = XmlHelper.Property(description, "PreviewPIPSelectedOutlineWickColor", currentChartStyle.OutlineWickColor);
                var previewSelectedStatusLineTextColor = XmlHelper.Property(description, "PreviewPIPSelectedStatusLineTextColor", currentChartStyle.StatusLineTextColor);
                var previewSelectedLineColor = XmlHelper.Property(description, "PreviewPIPSelectedLineColor", currentChartStyle.GetLineColor(ChartType));
                // Unlike the main style, the PIP watermark and gradient flags default to false and
                // do not fall back to the style.
                var isPIPWatermarkDarkTheme = XmlHelper.Property(description, "PreviewPIPIsWatermarkDarkTheme", false);
                var isPIPColorPickerIsGradientAreaColorChecked = XmlHelper.Property(description, "PreviewPIPColorPickerIsGradientAreaColorChecked", false);
                var isPIPColorPickerIsGradientChecked = XmlHelper.Property(description, "PreviewPIPColorPickerIsGradientChecked", false);

                pipChartTheme = new LayoutChartStyleModel
                {
                    SelectedChartBackgroundColor = previewSelectedChartBackgroundColor,
                    SelectedChartGradientColor = previewSelectedChartGradientColor,
                    SelectedDateTextColor = previewSelectedDateTextColor,
                    SelectedPriceTextColor = previewSelectedPriceTextColor,
                    SelectedUpCandleColor = previewSelectedUpCandleColor,
                    SelectedDownCandleColor = previewSelectedDownCandleColor,
                    SelectedOutlineWickColor = previewSelectedOutlineWickColor,
                    SelectedStatusLineTextColor = previewSelectedStatusLineTextColor,
                    SelectedLineColor = previewSelectedLineColor,
                    IsWatermarkDarkTheme = isPIPWatermarkDarkTheme,
                    ColorPickerIsGradientChecked = isPIPColorPickerIsGradientChecked,
                    ColorPickerIsGradientAreaColorChecked = isPIPColorPickerIsGradientAreaColorChecked
                };

                // The PIP opacity reads the same "WatermarkOpacity" key as the main chart, so both
                // opacities start equal.
                var pipOpacityString = XmlHelper.Property(description, $"WatermarkOpacity", currentChartStyle.WatermarkOpacity.ToString());

                if (!string.IsNullOrEmpty(opacityString))
                {
                    if (int.TryParse(pipOpacityString, out var opacity))
                    {
                        pipChartTheme.WatermarkOpacity = opacity;
                    }
                }

                XmlHelper.Property(description, "ChartThemeGeneratorPreview", string.Empty);
                XmlHelper.Property(description, "ChartThemeGeneratorPreviewHasPIPStyle", string.Empty);
                XmlHelper.Property(description, "PreviewPIPSelectedPriceTextColor", string.Empty);
                XmlHelper.Property(description, "PreviewPIPSelectedChartBackgroundColor", string.Empty);
                XmlHelper.Property(description, "PreviewPIPSelectedChartGradientColor", string.Empty);
                XmlHelper.Property(description, "PreviewPIPSelectedDateTextColor", string.Empty);
                XmlHelper.Property(description, "PreviewPIPSelectedUpCandleColor", string.Empty);
                XmlHelper.Property(description, "PreviewPIPSelectedDownCandleColor", string.Empty);
                XmlHelper.Property(description, "PreviewPIPSelectedOutlineWickColor", string.Empty);
                XmlHelper.Property(description, "PreviewPIPSelectedStatusLineTextColor", string.Empty);
                XmlHelper.Property(description, "PreviewPIPIsWatermarkDarkTheme", string.Empty);
                XmlHelper.Property(description, "PreviewPIPColorPickerIsGradientAreaColorChecked", string.Empty);
                XmlHelper.Property(description, "PreviewPIPColorPickerIsGradientChecked", string.Empty);

                // The main style is rebuilt from the restored fields, and the PIP style built
                // above is attached to it.
                DefaultChartTheme = new ChartThemesModel
                {
                    Key = ChartThemesHelper.DefaultLayoutKey,
                    DropDownValue = ChartThemesHelper.DefaultLayoutDropdownValue,
                    IsDefault = true,
                    Value = new ChartThemeModel
                    {
                        MainChartStyleLayout = new LayoutChartStyleModel
                        {
                            SelectedPriceTextColor = SelectedPriceTextColor,
                            SelectedChartBackgroundColor = SelectedChartBackgroundColor,
                            SelectedChartGradientColor = SelectedChartGradientColor,
                            SelectedDateTextColor = SelectedDateTextColor,
                            SelectedUpCandleColor = SelectedUpCandleColor,
                            SelectedDownCandleColor = SelectedDownCandleColor,
                            SelectedOutlineWickColor = SelectedOutlineWickColor,
                            SelectedStatusLineTextColor = SelectedStatusLineTextColor,
                            SelectedLineColor = GetCurrentChartTypeLineColor(),
                            IsWatermarkDarkTheme = IsWatermarkDarkTheme,
                            WatermarkOpacity = WatermarkOpacity,
                            ColorPickerIsGradientAreaColorChecked = ColorPickerIsGradientAreaColorChecked,
                            ColorPickerIsGradientChecked = ColorPickerIsGradientChecked,
                            SingleStockBaseColor = SingleStockBaseColor,
                        },
                        PipChartStyleLayout = pipChartTheme
                    }
                };
            }

            // The default theme goes first, then user-defined themes, then built-in ones. The
            // position of each theme in ChartThemes follows this order.
            this.ChartThemes.Add(DefaultChartTheme);
            this.ChartThemes.AddRange(ChartThemesHelper.GetUserDefinedThemes());
            this.ChartThemes.AddRange(ChartThemesHelper.GetTiChartThemes());

            // Chart Area Setup
            var xmlCA = XmlHelper.Node(description, "CHART_AREAS");

            // Layouts without a PLATFORM value store each area's Y and height as chart
            // percentages. Layouts with a PLATFORM value store relative heights that are turned
            // into percentages in the branch below.
            if (XmlHelper.Property(description, "PLATFORM", "") == "")
            {
                if (xmlCA != null)
                {
                    // This is a running total of the heights placed so far, used to cap the
                    // stacked areas at 100 percent.
                    float totalPosition = 0;
                    foreach (XmlNode child in xmlCA.ChildNodes)
                    {
                        string sChartArea = XmlHelper.Property(child, "NAME", "");
                        // Once the areas already fill 100 percent, the remaining saved areas are
                        // skipped.
                        if (totalPosition == 100) //Double check
                        {
                            break;
                        }

                        ChartArea ca = new ChartArea();
                        ca.Name = sChartArea;
                        // The main area reuses the existing _chartArea object. Every other area is
                        // aligned with it, so they share its horizontal layout.
                        if (sChartArea == MAIN_CHARTAREA_NAME)
                        {
                            ca = _chartArea;
                        }
                        else
                        {
                            ca.AlignWithChartArea = _chartArea.Name;
                        }

                        ca.Position.Y = (float)XmlHelper.Property(child, "Y", 0.0);
                        ca.Position.Height = (float)XmlHelper.Property(child, "HEIGHT", 10.0);

                        // A stored height of 0 becomes 10, so an area is never restored with no
                        // height.
                        if (ca.Position.Height == 0)
                        {
                            ca.Position.Height = 10;
                        }

                        // The last area that fits is trimmed to the space left. For example,
                        // heights 70, 20 and 30 become 70, 20 and 10, and any further area is
                        // skipped.
                        if (totalPosition + ca.Position.Height > 100)
                        {
                            ca.Position.Height = (100 - totalPosition);
                        }

                        totalPosition += ca.Position.Height;
                        // Every area, the reused main one included, gets a resizer before it joins
                        // the chart.
                        AddChartAreaResizer(ca);

                        // The main area is already in the chart, so this check keeps it from being
                        // added twice.
                        if (!chart1.ChartAreas.Contains(ca))
                        {
                            chart1.ChartAreas.Add(ca);
                        }
                    }
                }
            }
            else
            {
                // In this branch the stored heights are weights, converted to rounded percentages
                // of their sum before the areas are placed.
                List<GwtHelper> gwtList = new List<GwtHelper>(); ;
                double totalGwtHeight = 0;
                float totalHeightPercent = 0;

                if (xmlCA != null)
                {
                    foreach (XmlNode child in xmlCA.ChildNodes)
                    {
                        var element = new GwtHelper();
                        element.Name = XmlHelper.Property(child, "NAME", "");

                        // The volume area is left out entirely. It adds neither a weight nor an
                        // area, so the remaining areas share 100 percent.
                        if (element.Name == "VolumeChartArea")
                        {
                            continue;
                        }

                        element.GWTHeight = (double)XmlHelper.Property(child, "HEIGHT", 10.0);
                        element.HeightPercent = 0;
                        totalGwtHeight += element.GWTHeight;
                        gwtList.Add(element);
                    }

                    for (int i = 0; i < gwtList.Count; i++)
                    {
                        // Each weight becomes its rounded share of the total. For example, weights
                        // 300 and 100 become 75 and 25.
                        gwtList[i].HeightPercent = (int)System.Math.Round((gwtList[i].GWTHeight / totalGwtHeight) * 100);
                    }

                    for (int i = 0; i < gwtList.Count; i++)
                    {
                        // Stops once the placed percentages reach 100, so later areas are dropped
                        // if rounding fills the chart early.
                        if (totalHeightPercent >= 100) //Double check
                        {
                            break;
                        }

                        ChartArea ca = new ChartArea();
                        ca.Name = gwtList[i].Name;
                        if (gwtList[i].Name == MAIN_CHARTAREA_NAME)
                        {
                            ca = _chartArea;
                        }
                        else
                        {
                            ca.AlignWithChartArea = _chartArea.Name;
                        }

                        if (gwtList[i].Name == MAIN_CHARTAREA_NAME)
                        {
                            // The main area is pinned to the top. Other areas are stacked at the
                            // running total, so each one starts where the previous one ends.
                            ca.Position.Y = 0;
                            ca.Position.Height = gwtList[i].HeightPercent;
                            totalHeightPercent += (float)gwtList[i].HeightPercent;
                        }
                        else
                        {
                            ca.Position.Y = totalHeightPercent;
                            ca.Position.Height = gwtList[i].HeightPercent;
                            totalHeightPercent += ca.Position.Height;
                        }

                        AddChartAreaResizer(ca);

                        if (!chart1.ChartAreas.Contains(ca))
                        {
                            chart1.ChartAreas.Add(ca);
                        }
                    }
                }
            }



            // These syncs and the indicator restore run only after all the chart areas exist.
            SyncDefaultTradeSizeWithOptions();
            SyncDefaultAlertsOnChart();

            RestoreIndicators(description);

            // The window title and the symbol both default to "SPY" when their keys are missing.
            this.Text = XmlHelper.Property(description, "SHORTWINDOWNAME", "SPY");
            XmlHelper.Property(description, "SYMBOL", "SPY");

            // The symbol is set after the indicators and chart areas are restored, and before the
            // browser interface is set up.
            SetTheSymbol(XmlHelper.Property(description, "SYMBOL", "SPY"), null);
            UpdateContextMenuState();

            // Browser setup, styling and trade data follow the symbol, so the browser chart uses
            // the restored symbol, flags and themes.
            SetupWebBrowserInterface();
            UpdateBrowserChartStyles();
            RefreshBrowserChartTradeData();

            SetLinkChannelIcon();

            // Small borders are applied only outside dock panel mode.
            if(!dockPanelMode)
                SetSmallBorders();

            // A layout saved with either OEP open triggers the shared chart-open callback. Nothing
            // happens when that callback is not set.
            if (BasicOEPOpen || AdvancedOEPOpen)
            {
                GuiEnvironment.ChartOpenRobotInstance?.Invoke();
            }

            // The OEP panel is set to collapsed at the end of every restore, whichever branch ran
            // above.
            SetAdvancedOEPPanel(false);
        }
    }
}
