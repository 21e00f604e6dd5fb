/*
 * Applies the chart's light or dark theme and the user's chosen colors to the chart control, the
 * price series, the axes, the watermark and the prior-day-close line. SetThemeColors is the
 * central pass. It picks theme constants from IsDarkTheme, lets saved custom colors override them,
 * then calls the narrower setters here and elsewhere to restyle labels, candles, points and
 * overlays. DarkThemeClick_ResetSelectedBackgroundColors refills the Selected* properties from a
 * saved theme layout or from defaults, and later passes read those values. Several methods return
 * early in AdvancedOEPPopoutMode, and the watermark and trade-data checks keep earlier results in
 * fields so they can skip repeated work.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Properties;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    public partial class Charts : IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {
        /// <summary>
        /// Resets every Selected* color property to match the current light or dark theme. It uses
        /// the theme entry's main layout when one exists and the built-in defaults otherwise. Only
        /// properties are assigned here; nothing is repainted until a pass such as SetThemeColors
        /// reads them.
        /// </summary>
        private void DarkThemeClick_ResetSelectedBackgroundColors()
        {
            // Themes are matched by type rather than by dropdown value. LastOrDefault means that
            // when several entries share a type, the one added last wins.
            var lookupThemeType = IsDarkTheme ? ChartThemesHelper.TIDarkThemeType : ChartThemesHelper.TILightThemeType;
            var themeLayout = ChartThemes.LastOrDefault(x =>
                x.TIThemeType.EqualsIgnoreCase(lookupThemeType));

            // A missing theme or a theme without a main layout falls through to the defaults
            // branch below.
            if (ChartThemesHelper.HasMainChartStyleLayout(themeLayout))
            {
                SelectedChartBackgroundColor = themeLayout.Value.MainChartStyleLayout.SelectedChartBackgroundColor;
                SelectedChartGradientColor = themeLayout.Value.MainChartStyleLayout.SelectedChartGradientColor;
                SelectedPriceTextColor = themeLayout.Value.MainChartStyleLayout.SelectedPriceTextColor;
                SelectedDateTextColor = themeLayout.Value.MainChartStyleLayout.SelectedDateTextColor;
                SelectedStatusLineTextColor = themeLayout.Value.MainChartStyleLayout.SelectedStatusLineTextColor;
                SelectedDownCandleColor = themeLayout.Value.MainChartStyleLayout.SelectedDownCandleColor;
                SelectedUpCandleColor = themeLayout.Value.MainChartStyleLayout.SelectedUpCandleColor;
                SelectedOutlineWickColor = themeLayout.Value.MainChartStyleLayout.SelectedOutlineWickColor;
                WatermarkOpacity = themeLayout.Value.MainChartStyleLayout.WatermarkOpacity;
                ColorPickerIsGradientChecked = themeLayout.Value.MainChartStyleLayout.ColorPickerIsGradientChecked;
                ColorPickerIsGradientAreaColorChecked = themeLayout.Value.MainChartStyleLayout.ColorPickerIsGradientAreaColorChecked;
                IsWatermarkDarkTheme = themeLayout.Value.MainChartStyleLayout.IsWatermarkDarkTheme;
                SetCurrentChartTypeLineColor(themeLayout.Value.MainChartStyleLayout.SelectedLineColor);
                // The PIP style is taken as the whole layout object from the theme, not copied
                // field by field.
                SelectedPIPChartStyle = themeLayout.Value.PipChartStyleLayout;
                SelectedChartThemeValue = themeLayout.DropDownValue;
            }
            else
            {
                // Defaults branch: the colors come from defaultChartColorSettings, and the line
                // settings come per current ChartType.
                var chartColors = defaultChartColorSettings;

                // The gradient color is set equal to the background color, so a gradient, if
                // enabled, renders flat until the user picks a second color.
                SelectedChartGradientColor = chartColors.BackgroundColor;
                SelectedChartBackgroundColor = chartColors.BackgroundColor;
                SelectedPriceTextColor = chartColors.TextColor;
                SelectedDateTextColor = chartColors.TextColor;
                SelectedStatusLineTextColor = chartColors.StatusLineTextColor;
                SelectedUpCandleColor = chartColors.UpCandleColor;
                SelectedDownCandleColor = chartColors.DownCandleColor;
                SelectedOutlineWickColor = chartColors.OutlineWickColor;
                SelectedDisplayPriorDayCloseColor = chartColors.DisplayPriorDayCloseColor;
                WatermarkOpacity = chartColors.WatermarkOpacity;
                ColorPickerIsGradientChecked = chartColors.ColorPickerIsGradientChecked;
                ColorPickerIsGradientAreaColorChecked = chartColors.ColorPickerIsGradientAreaColorChecked;
                ColorPickerIsDisplayPriorDayCloseChecked = chartColors.ColorPickerIsDisplayPriorDayCloseChecked;
                IsWatermarkDarkTheme = chartColors.IsWatermarkDarkTheme;
                IsLogarithmicMode = chartColors.IsLogarithmicMode;
                SetCurrentChartTypeLineColor(chartColors.GetLineColor(ChartType));
                SetCurrentChartTypeLineWidth(chartColors.GetLineWidth(ChartType));
                SetCurrentChartTypeColorOnMode(chartColors.IsOneColorMode(ChartType));

                // Snapshot of the values just assigned, used as the new PIP chart style.
                var layout = new LayoutChartStyleModel
                {
                    SelectedChartBackgroundColor = SelectedChartBackgroundColor,
                    SelectedChartGradientColor = SelectedChartGradientColor,
                    SelectedPriceTextColor = SelectedPriceTextColor,
                    SelectedDateTextColor = SelectedDateTextColor,
                    ColorPickerIsGradientAreaColorChecked = ColorPickerIsGradientAreaColorChecked,
                    ColorPickerIsGradientChecked = ColorPickerIsGradientChecked,
                    SelectedUpCandleColor = SelectedUpCandleColor,
                    SelectedDownCandleColor = SelectedDownCandleColor,
                    SelectedOutlineWickColor = SelectedOutlineWickColor,
                    SelectedStatusLineTextColor = SelectedStatusLineTextColor,
                    WatermarkOpacity = WatermarkOpacity,
                    IsWatermarkDarkTheme = IsWatermarkDarkTheme
                };

                // Unlike the lookup above, this one matches the current dropdown selection and
                // takes the first hit.
                var themeHavingPIPStyleLayout = ChartThemes.FirstOrDefault(x => x.DropDownValue.EqualsIgnoreCase(SelectedChartThemeValue));
                if (ChartThemesHelper.HasPIPChartStyleLayout(themeHavingPIPStyleLayout))
                {
                    // The theme's existing PIP line color is carried over so the reset does not
                    // change the PIP line. The theme then gets the fresh layout in place of its
                    // old one.
                    layout.SelectedLineColor = themeHavingPIPStyleLayout.Value.PipChartStyleLayout.SelectedLineColor;
                    themeHavingPIPStyleLayout.Value.PipChartStyleLayout = layout;
                }
            }
        }

        /// <summary>
        /// Pushes the price-series display mode and up/down colors to the chart series from the
        /// current chart type, one-color mode and candle selections. It does nothing in popout mode
        /// or before the series exists.
        /// </summary>
        private void SetChartUpDownCandleColors()
        {
            if (AdvancedOEPPopoutMode)
            {
                return;
            }

            if (_priceSeries != null)
            {
                // For the charting library's stock series, ShowOpenClose picks which ticks are
                // drawn: HLC shows only the close tick, and OHLC shows both.
                if (ChartType == TIChartType.HLC)
                {
                    _priceSeries["ShowOpenClose"] = "Close";
                }
                else if (ChartType == TIChartType.OHLC)
                {
                    _priceSeries["ShowOpenClose"] = "Both";
                }
                else
                {
                    // For other chart types the property is cleared, so a leftover HLC/OHLC
                    // setting does not carry over after a type switch.
                    if (_priceSeries["ShowOpenClose"] != null)
                    {
                        _priceSeries["ShowOpenClose"] = null;
                    }
                }

                // A color built from ARGB value 0 serves as the "unset" marker in the comparisons
                // below; an unset line or candle color falls back to fixed named colors.
                var transparent = Color.FromArgb(0);
                var currentLineColor = GetCurrentChartTypeLineColor();
                var isColorOnOneColorMode = IsCurrentChartTypeColorOnOneColorMode();
                // A gradient fill is used only for an Area chart in one-color mode with the
                // gradient option checked and a line color set. Any other combination resets to a
                // plain fill.
                if (ChartType == TIChartType.Area
                    && isColorOnOneColorMode
                    && ColorPickerIsGradientAreaColorChecked
                    && currentLineColor != transparent)
                {
                    _priceSeries.BackGradientStyle = GradientStyle.TopBottom;
                    // The fill fades from alpha 180 at the top to alpha 20 at the bottom of the
                    // same hue. For example, a line color of pure blue gives a mostly opaque blue
                    // top and a faint blue bottom.
                    _priceSeries.Color = Color.FromArgb(180, currentLineColor);
                    _priceSeries.BackSecondaryColor = Color.FromArgb(20, currentLineColor);
                }
                else
                {
                    // Plain fill: the gradient and secondary color are cleared so a previous Area
                    // gradient does not linger.
                    _priceSeries.BackGradientStyle = GradientStyle.None;
                    _priceSeries.BackSecondaryColor = Color.Empty;
                    _priceSeries.Color = Color.Black;
                }

                // In one-color mode, up and down candles share the line color, with Lime for both
                // when no line color is set. The early return skips the separate up/down choices
                // below.
                if (isColorOnOneColorMode)
                {
                    if (currentLineColor != transparent)
                    {
                        // Custom properties take strings, so the color goes in as its signed ARGB
                        // integer written as text.
                        _priceSeries.SetCustomProperty("PriceUpColor", currentLineColor.ToArgb().ToString());
                        _priceSeries.SetCustomProperty("PriceDownColor", currentLineColor.ToArgb().ToString());
                    }
                    else
                    {
                        _priceSeries.SetCustomProperty("PriceUpColor", "Lime");
                        _priceSeries.SetCustomProperty("PriceDownColor", "Lime");
                    }

                    return;
                }
                
                // Two-color mode: each side falls back on its own, up to Lime and down to Red,
                // when its selection is unset.
                if (SelectedUpCandleColor != transparent)
                {
                    _priceSeries.SetCustomProperty("PriceUpColor", SelectedUpCandleColor.ToArgb().ToString());
                }
                else
                {
                    _priceSeries.SetCustomProperty("PriceUpColor", "Lime");
                }

                if (SelectedDownCandleColor != transparent)
                {
                    _priceSeries.SetCustomProperty("PriceDownColor", SelectedDownCandleColor.ToArgb().ToString());
                }
                else
                {
                    _priceSeries.SetCustomProperty("PriceDownColor", "Red");
                }
            }
        }

        /// <summary>
        /// Full restyle for the current theme. It sets the control, chart and area colors, swaps
        /// the logos, and stores the theme colors in fields. It applies any saved custom overrides,
        /// then calls the dependent setters so labels, points, candles, volume, watermark, trade
        /// drawings and browser styles match. Call it after IsDarkTheme or any Selected* value
        /// changes.
        /// </summary>
        private void SetThemeColors()
        {
            // The theme background also becomes the chart's secondary color, and the gradient is
            // turned off, so a gradient left from SetChartBackgroundColors is cleared.
            Color backColor = IsDarkTheme ? THEME_BACKGROUND_COLOR_DARK : THEME_BACKGROUND_COLOR_LIGHT;

            chart1.BackSecondaryColor = backColor;
            chart1.BackGradientStyle = GradientStyle.None;
            // A user-chosen background wins over the theme background for the series.
            if (SelectedChartBackgroundColor != Color.Empty)
            {
                SetSeriesBackgroundColor(SelectedChartBackgroundColor);
            }
            else 
            {
                SetSeriesBackgroundColor(backColor);
            }

            if (_isDarkTheme)
            {
                _logo_SPC = Resources.SPC_logo_dark;
                _logo_MIBEVIO = Resources.MIBEVIO_logo1_dark;
                _logo_QuadaRo = Resources.QuadaRo;
                this.BackColor = THEME_BACKGROUND_COLOR_DARK;
                chart1.BackColor = THEME_BACKGROUND_COLOR_DARK;
                // Status labels are restyled after BackColor is set, so StyleStatusLabel sees the
                // new control color.
                StyleStatusSection();

                // Configure the chart colors
                foreach (var chartArea in chart1.ChartAreas.ToList())
                {
                    chartArea.BackColor = THEME_BACKGROUND_COLOR_DARK;
                    chartArea.AxisX.LineColor = THEME_AXIS_COLOR_DARK;
                    chartArea.AxisY2.LineColor = THEME_AXIS_COLOR_DARK;
                    chartArea.AxisX.MajorGrid.LineColor = THEME_AXIS_COLOR_DARK;
                    chartArea.AxisY2.MajorGrid.LineColor = THEME_AXIS_COLOR_DARK;
                    chartArea.AxisX.MajorTickMark.LineColor = THEME_AXIS_COLOR_DARK;
                    chartArea.AxisY2.MajorTickMark.LineColor = THEME_AXIS_COLOR_DARK;
                    chartArea.AxisX.LabelStyle.ForeColor = THEME_AXISLABEL_COLOR_DARK;
                    chartArea.AxisY2.LabelStyle.ForeColor = THEME_AXISLABEL_COLOR_DARK;
                    // The area ends transparent, overriding the assignment at the top of the loop,
                    // so the chart background and any gradient show through.
                    chartArea.BackColor = Color.Transparent;
                }
                _currentPreMarketColor = THEME_PREMARKET_COLOR_DARK;
                _currentPostMarketColor = THEME_POSTMARKET_COLOR_DARK;
                _barDescriptionForeColor = THEME_AXISLABEL_COLOR_DARK;
                SetBarDescriptionTheme();
                _colorVolumeUpBar = THEME_VOLUMEUP_BAR_COLOR_DARK;
                _colorVolumeUpBarBorder = THEME_VOLUMEUP_BORDER_COLOR_DARK;
                _colorVolumeDownBar = THEME_VOLUMEDOWN_BAR_COLOR_DARK;
                _colorVolumeDownBarBorder = THEME_VOLUMEDOWN_BORDER_COLOR_DARK;
                this._colorVolumeAvg = THEME_VOLUMEAVG_COLOR_DARK;
                // The average series keeps its own color, so the new field value is copied onto it
                // at once.
                _volumeAvgSeries.Color = _colorVolumeAvg;
                this._colorArrow = THEME_ARROW_COLOR_DARK;
                SetArrowTheme();
            }
            else
            {
                _logo_SPC = Resources.SPC_logo_light;
                _logo_MIBEVIO = Resources.MIBEVIO_logo1_light;
                _logo_QuadaRo = Resources.QuadaRo;
                this.BackColor = THEME_BACKGROUND_COLOR_LIGHT;
                chart1.BackColor = THEME_BACKGROUND_COLOR_LIGHT;
                StyleStatusSection();

                // Configure the chart colors
                foreach (var chartArea in chart1.ChartAreas.ToList())
                {
                    chartArea.BackColor = THEME_BACKGROUND_COLOR_LIGHT;
                    chartArea.AxisX.LineColor = THEME_AXIS_COLOR_LIGHT;
                    chartArea.AxisY2.LineColor = THEME_AXIS_COLOR_LIGHT;
                    chartArea.AxisX.MajorGrid.LineColor = THEME_AXIS_COLOR_LIGHT;
                    chartArea.AxisY2.MajorGrid.LineColor = THEME_AXIS_COLOR_LIGHT;
                    // In the light theme, tick marks use the gridline color, not the axis color
                    // used in the dark branch.
                    chartArea.AxisX.MajorTickMark.LineColor = THEME_GRIDLINES_COLOR_LIGHT;
                    chartArea.AxisY2.MajorTickMark.LineColor = THEME_GRIDLINES_COLOR_LIGHT;
                    chartArea.AxisX.LabelStyle.ForeColor = THEME_AXISLABEL_COLOR_LIGHT;
                    chartArea.AxisY2.LabelStyle.ForeColor = THEME_AXISLABEL_COLOR_LIGHT;
                    chartArea.BackColor = Color.Transparent;
                }
                _currentPreMarketColor = THEME_PREMARKET_COLOR_LIGHT;
                _currentPostMarketColor = THEME_POSTMARKET_COLOR_LIGHT;
                _barDescriptionForeColor = THEME_AXISLABEL_COLOR_LIGHT;
                SetBarDescriptionTheme();
                _colorVolumeUpBar = THEME_VOLUMEUP_BAR_COLOR_LIGHT;
                _colorVolumeUpBarBorder = THEME_VOLUMEUP_BORDER_COLOR_LIGHT;
                _colorVolumeDownBar = THEME_VOLUMEDOWN_BAR_COLOR_LIGHT;
                _colorVolumeDownBarBorder = THEME_VOLUMEDOWN_BORDER_COLOR_LIGHT;
                this._colorVolumeAvg = THEME_VOLUMEAVG_COLOR_LIGHT;
                _volumeAvgSeries.Color = _colorVolumeAvg;
                this._colorArrow = THEME_ARROW_COLOR_LIGHT;
                SetArrowTheme();
            }

            // The watermark color follows its own dark/light flag, which is separate from
            // IsDarkTheme.
            if (IsWatermarkDarkTheme) 
            {
                _watermarkColor = THEME_WATERMARK_COLOR_DARK;
            }
            else
            {
                _watermarkColor = THEME_WATERMARK_COLOR_LIGHT;
            }

            // The custom colors are applied after the theme defaults, so saved overrides always
            // win over theme constants.
            if (_custom_WatermarkColor != XmlHelper.InvalidColor)
            {
                _watermarkColor = _custom_WatermarkColor;
                // A custom watermark color forces full opacity, which AdjustSymbolWatermarkOpacity
                // below then turns into alpha 255.
                WatermarkOpacity = 100;
            }

            if (_custom_PreMarketColor != XmlHelper.InvalidColor)
            {
                _currentPreMarketColor = _custom_PreMarketColor;
            }

            if (_custom_PostMarketColor != XmlHelper.InvalidColor)
            {
                _currentPostMarketColor = _custom_PostMarketColor;
            }

            // Existing AI annotations are removed before the gradient is re-themed against the
            // background; AddHistoricalAiTrades below redraws AI trades afterward.
            if (_aiTradeGradient != null)
            {
                RemoveAiAnnotations();
                _aiTradeGradient.SetTheme(SelectedChartBackgroundColor);
            }

            if (_smartRiskTradeGradient != null)
            {
                RemoveSmartStopAnnotations();
                _smartRiskTradeGradient.SetTheme(SelectedChartBackgroundColor);
            }

            SetToolbarTheme();
            HighlightPrePostMarket();
            SetVolumeBarTheme();
            SetVolumeAvgTheme();
            AddHistoricalAiTrades();
            Invalidate();

            UpdatePointColors();
            AdjustSymbolWatermarkOpacity();
            SetChartDateTextColor();
            SetChartPriceTextColor();
            // Redraws the prior-close line from the last cached price, since the line color may
            // have changed.
            SetChartPriorDayCloseFromLastPriceListener(_current_last_Price);
            SetChartUpDownCandleColors();
            SetComparisonSymbolAnchorControlBackgroundColor();
            // All B+ annotations are deleted before trades are redrawn, and trade drawing runs
            // only when NeedsToDrawTradeData finds a reason.
            DeleteAllBPlusAnnotations();

            if (NeedsToDrawTradeData())
            {
                DrawTrade(_tradeData);
            }
            AddSmartStopLines();
            // Recording the opacity applied here lets AdjustSymbolWatermarkOpacity skip rebuilding
            // the logo when it is called again with the same value.
            _previousWaterOpacity = WatermarkOpacity;
            UpdateBrowserChartStyles();
        }

        /// <summary>
        /// Syncs the price series chart type with CurrentSeriesChartType and recolors every point,
        /// both visible and hidden. When the type changed, each point's Y value is re-derived for
        /// the new type first.
        /// </summary>
        private void UpdatePointColors()
        {
            if (AdvancedOEPPopoutMode)
            {
                return;
            }

            var chartTypeChanged = false;
            // The flag is set only when a change happens, so the costly Y-value rework is skipped
            // on a plain recolor.
            if (_priceSeries.ChartType != CurrentSeriesChartType)
            {
                _priceSeries.ChartType = CurrentSeriesChartType;
                chartTypeChanged = true;
            }

            if (chart1.HasSeries() && _priceSeries.HasPoints())
            {
                // Points are copied to a list, and only TIDataPoint entries are kept; other point
                // types are left untouched.
                var points = _priceSeries.Points.OfType<TIDataPoint>().ToList();

                for (int i = 0; i < points.Count; i++)
                {
                    var point = points[i];
                    if (chartTypeChanged)
                    {
                        point.SetYAxisValueForChartType(ChartType);
                    }
                    SetPointColors(point);
                }

                // Hidden price points are held as separate groups and get the same treatment, so
                // they match if shown again.
                if (_hiddenPricePoints.Count > 0)
                {
                    for (int i = 0; i < _hiddenPricePoints.Count; i++)
                    {
                        var hiddenPoints = _hiddenPricePoints[i].OfType<TIDataPoint>().ToList();

                        foreach (var hiddenPoint in hiddenPoints)
                        {
                            if (chartTypeChanged)
                            {
                                hiddenPoint.SetYAxisValueForChartType(ChartType);
                            }
                            SetPointColors(hiddenPoint);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the user's background choice, if any, as the chart gradient. An empty selection
        /// leaves the theme colors from SetThemeColors in place.
        /// </summary>
        private void SetChartBackgroundColorsFromSelectedIfSet()
        {
            if(IsSelectedBackgroundColorEmpty(SelectedChartBackgroundColor))
            {
                return;
            }
            // With the gradient unchecked, the same color is passed twice, giving a flat fill
            // through the same TopBottom gradient path.
            if (ColorPickerIsGradientChecked)
            {
                SetChartBackgroundColors(SelectedChartBackgroundColor, SelectedChartGradientColor);
            }
            else
            {
                SetChartBackgroundColors(SelectedChartBackgroundColor, SelectedChartBackgroundColor);
            }
        }

        /// <summary>
        /// Converts WatermarkOpacity (a percentage) into the watermark color's alpha and rebuilds
        /// the brand logo at that opacity when the value or the logo is new.
        /// </summary>
        private void AdjustSymbolWatermarkOpacity()
        {
            var maxColorValue = 255;
            if (AdvancedOEPPopoutMode)
            {
                return;
            }
            // A percent is scaled to 0–255, with 34% used when the opacity is null. For example,
            // 50 gives 127.5, which Convert.ToInt32 rounds to even as 128; null gives 86.7, which
            // becomes 87.
            var alpha = Convert.ToInt32(((WatermarkOpacity / 100M ?? .34M) * maxColorValue));
            _watermarkColor = Color.FromArgb(alpha, _watermarkColor.R, _watermarkColor.G, _watermarkColor.B);
            // The logo rebuild is skipped when the opacity matches the value stored at the end of
            // SetThemeColors and a logo already exists.
            if (_previousWaterOpacity == WatermarkOpacity && _current_Logo != null) { return; }

            // The environment flags are checked in this order, and the first match picks the logo;
            // under OPTIMA, with no earlier flag set, the current logo is kept.
            if (GuiEnvironment.SPC)
            {
                _current_Logo = ImageOpacity(_logo_SPC, WatermarkOpacity);
            }
            else if (GuiEnvironment.QUADARO)
            {
                _current_Logo = ImageOpacity(_logo_QuadaRo, WatermarkOpacity);
            }
            else if (GuiEnvironment.MIBEVIO)
            {
                _current_Logo = ImageOpacity(_logo_MIBEVIO, WatermarkOpacity);
            }
            else if (!GuiEnvironment.OPTIMA)
            {
                _current_Logo = ImageOpacity(_logo, WatermarkOpacity);
            }
            UpdateWebBrowserTICompanyLogo();
        }

        /// <summary>
        /// Returns a new bitmap drawn from bmpIn with its alpha scaled. A null opacity or a null
        /// bitmap returns the input as-is.
        /// </summary>
        public Bitmap ImageOpacity(Bitmap bmpIn, int? opacity)
        {
            if (!opacity.HasValue || bmpIn == null) { return bmpIn; }

            Bitmap bmpOut = new Bitmap(bmpIn.Width, bmpIn.Height);
            // The opacity is divided by 20 to get the alpha multiplier, so an opacity of 10 gives
            // 0.5 and halves every pixel's alpha.
            float newOpacity = (float)(opacity.Value) / 20;

            int width = bmpIn.Width;
            int height = bmpIn.Height;

            Rectangle rect = new Rectangle(0, 0, width, height);

            ColorMatrix cmPicture = new ColorMatrix();
            // Matrix33 in a GDI+ color matrix scales the alpha channel; the identity defaults
            // leave RGB unchanged.
            cmPicture.Matrix33 = newOpacity;

            ImageAttributes imageAttributes = new ImageAttributes();
            imageAttributes.SetColorMatrix(cmPicture, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

            using (Graphics gp = Graphics.FromImage(bmpOut))
            {
                // Drawing through the ImageAttributes applies the matrix to each pixel as it is
                // copied into bmpOut.
                gp.DrawImage(bmpIn, rect, rect.X, rect.Y, rect.Width, rect.Height, GraphicsUnit.Pixel, imageAttributes);
            }

            return bmpOut;
        }

        /// <summary>
        /// Colors the X-axis custom labels with the user's date text color, or with the theme label
        /// color when none is chosen. Only the main _chartArea is covered, unlike the price labels,
        /// which cover every area.
        /// </summary>
        private void SetChartDateTextColor()
        {
            Color color = IsDarkTheme ? THEME_TEXTLABEL_COLOR_DARK : THEME_TEXTLABEL_COLOR_LIGHT;
            if (SelectedDateTextColor != Color.Empty) { color = SelectedDateTextColor; }

            foreach (var customLabel in _chartArea.AxisX.CustomLabels)
            {
                customLabel.ForeColor = color;
            }
        }

        /// <summary>
        /// Replaces the prior-day-close strip line by computing the close from the loaded bars. It
        /// does nothing when the price series has no points.
        /// </summary>
        private void SetChartPriorDayCloseFromBars()
        {
            if (_priceSeries.HasPoints())
            {
                if (_chartArea.AxisY2.StripLines != null)
                {
                    // Existing lines are matched by the tag text, so every line tagged by an
                    // earlier call is removed before a new one is added.
                    var stripLines = _chartArea.AxisY2.StripLines.Where(x => x.Tag.ToString().Contains(priorDayCloseCacheManager.PriorDayCloseStripTagName)).ToList();
                    if (stripLines.Count > 0)
                    {
                        for (int i = 0; i < stripLines.Count; ++i)
                        {
                            _chartArea.AxisY2.StripLines.Remove(stripLines[i]);
                        }
                    }
                }

                // The removal above runs before this check, so turning the option off clears the
                // line.
                if (!ColorPickerIsDisplayPriorDayCloseChecked)
                {
                    return;
                }

                // The cache manager is given the current time in its Eastern time zone to decide
                // which session counts as the prior day.
                var currentDateTimeOffset = TimeZoneInfo.ConvertTime(DateTimeOffset.Now, priorDayCloseCacheManager.EasternTimeZoneInfo);
                var points = _priceSeries.Points;
                var hiddenPointsOnLeft = _hiddenPricePoints.SelectMany(x => x);
                // Visible and hidden points are combined so the prior close can be found even when
                // the earlier session is scrolled off screen.
                var bars = points.Concat(hiddenPointsOnLeft).OfType<TIDataPoint>().ToList();
                var priorDayClose = priorDayCloseCacheManager.GetPriorDayClose(_symbol, currentDateTimeOffset, ChartTimeframe, bars);

                if (priorDayClose != null)
                {
                    var stripLine = new StripLine();
                    stripLine.Tag = priorDayCloseCacheManager.PriorDayCloseStripTagName;
                    // With Interval 0 the strip line is drawn once at IntervalOffset, and
                    // BorderWidth 1 makes it a thin horizontal line at that price.
                    stripLine.Interval = 0;
                    stripLine.IntervalOffset = priorDayClose.PriorDayClose;
                    stripLine.BorderColor = SelectedDisplayPriorDayCloseColor;
                    stripLine.BorderWidth = 1;
                    _chartArea.AxisY2.StripLines.Add(stripLine);
                }
            }
        }

        /// <summary>
        /// Stores the latest price and redraws the reference strip line at that price when the
        /// display option is on. SetThemeColors calls it with the cached price to pick up color
        /// changes.
        /// </summary>
        private void SetChartPriorDayCloseFromLastPriceListener(double last_price)
        {
            if (AdvancedOEPPopoutMode)
            {
                return;
            }

            // Old strip lines carrying this tag are removed first so repeated price updates do not
            // stack lines.
            if (_chartArea.AxisY2.StripLines != null)
            {
                var stripLines = _chartArea.AxisY2.StripLines.Where(x => x.Tag.ToString().Contains(_priorDayCloseStripTagName)).ToList();
                if (stripLines.Count > 0)
                {
                    for (int i = 0; i < stripLines.Count; ++i)
                    {
                        _chartArea.AxisY2.StripLines.Remove(stripLines[i]);
                    }
                }
            }

            // The price is cached before the option check, so SetThemeColors can redraw the line
            // later even when it is hidden now.
            _current_last_Price = last_price;

            if (!ColorPickerIsDisplayPriorDayCloseChecked)
            {
                return;
            }

            // Zero or negative prices add no line.
            if (last_price > 0)
            {
                var stripLine = new StripLine();
                stripLine.Tag = priorDayCloseCacheManager.PriorDayCloseStripTagName;
                stripLine.Interval = 0;
                stripLine.IntervalOffset = last_price;
                stripLine.BorderColor = SelectedDisplayPriorDayCloseColor;
                stripLine.BorderWidth = 1;
                _chartArea.AxisY2.StripLines.Add(stripLine);
            }

            _current_last_Price = last_price;
            if (!ColorPickerIsDisplayPriorDayCloseChecked)
            {
                return;
            }

            if (last_price > 0)
            {
                var stripLine = new StripLine();
                stripLine.Tag = priorDayCloseCacheManager.PriorDayCloseStripTagName;
                stripLine.Interval = 0;
                stripLine.IntervalOffset = last_price;
                stripLine.BorderColor = SelectedDisplayPriorDayCloseColor;
                stripLine.BorderWidth = 1;
                _chartArea.AxisY2.StripLines.Add(stripLine);
            }
        }

        /// <summary>
        /// Colors the Y2-axis custom labels in every chart area with the user's price text color,
        /// falling back to the theme label color.
        /// </summary>
        private void SetChartPriceTextColor()
        {
            Color color = IsDarkTheme ? THEME_TEXTLABEL_COLOR_DARK : THEME_TEXTLABEL_COLOR_LIGHT;
            if (SelectedPriceTextColor != Color.Empty) { color = SelectedPriceTextColor; }
            foreach (var chartArea in chart1.ChartAreas.ToList())
            {
                foreach (var customLabel in chartArea.AxisY2.CustomLabels)
                {
                    customLabel.ForeColor = color;
                }
            }
        }

        /// <summary>
        /// Sets the control and chart background to a top-to-bottom gradient between the two colors
        /// and makes every area transparent so the gradient shows. It then passes the new
        /// background to the earnings and status menus.
        /// </summary>
        private void SetChartBackgroundColors(Color colorPickerBackgroundColor, Color colorPickerGradientColor)
        {
            this.BackColor = colorPickerBackgroundColor;
            chart1.BackColor = colorPickerBackgroundColor;
            foreach (var chartArea in chart1.ChartAreas.ToList())
            {
                chartArea.BackColor = Color.Transparent;
            }

            chart1.BackSecondaryColor = colorPickerGradientColor;
            // SetThemeColors turns the gradient back off, so the last of the two methods to run
            // decides whether the gradient is shown.
            chart1.BackGradientStyle = GradientStyle.TopBottom;
            _MenuToolBar.EarningsMenu.SetBackgroundColor(chart1.BackColor);
            // The status menu receives the new background plus fixed colors it chooses between.
            _MenuToolBar.StatusMenu.SetDynamicBackgroundColor(chart1.BackColor, Color.FromArgb(255, 0xC4, 0xC4), Color.FromArgb(255, 0, 0), Color.FromArgb(0xE6, 0x5D, 0x5D), Color.FromArgb(255, 0xC4, 0xC4));
        }

        /// <summary>
        /// Reports whether trade drawings are needed for _symbol: trade data is loaded, or some
        /// execution, order or position is for the symbol. The scan result is cached against
        /// version counters.
        /// </summary>
        private bool NeedsToDrawTradeData()
        {
            // Loaded trade data always means drawing, with no scan or cache update.
            if (_tradeData != null) return true;

            int execVersion = GuiEnvironment.CurrentExecutionsVersion;
            int ordersVersion = GuiEnvironment.CurrentOrdersVersion;
            int positionsCount = GuiEnvironment.CurrentPositions?.Count ?? 0;

            // The cached answer is reused only while the executions and orders versions, the
            // position count and the symbol are all unchanged since the last scan.
            if (execVersion == _cachedNeedsTradeDataExecVersion &&
                ordersVersion == _cachedNeedsTradeDataOrdersVersion &&
                positionsCount == _cachedNeedsTradeDataPositionsCount &&
                _symbol == _cachedNeedsTradeDataSymbol)
            {
                return _cachedNeedsToDrawTradeData;
            }

            // Symbols are compared with an empty default, so records without a symbol never match
            // a real symbol.
            bool result = GuiEnvironment.CurrentExecutions.Any(x => CommonAlertFields.GetSymbol(x, "") == _symbol)
                || GuiEnvironment.CurrentOrders.Any(x => CommonAlertFields.GetSymbol(x, "") == _symbol)
                || GuiEnvironment.CurrentPositions.Any(x => CommonAlertFields.GetSymbol(x, "") == _symbol);

            // The cache keys and the result are stored together so the next call can
            // short-circuit.
            _cachedNeedsTradeDataExecVersion = execVersion;
            _cachedNeedsTradeDataOrdersVersion = ordersVersion;
            _cachedNeedsTradeDataPositionsCount = positionsCount;
            _cachedNeedsTradeDataSymbol = _symbol;
            _cachedNeedsToDrawTradeData = result;
            return result;
        }

        /// <summary>
        /// Restyles each StatusLabel in the status line. A copy of the list is iterated, so
        /// StyleStatusLabel can change the panel's controls without breaking the loop.
        /// </summary>
        private void StyleStatusSection()
        {
            foreach (var sl in flowLayoutPanelStatusLine.Controls.OfType<StatusLabel>().ToList())
            {
                StyleStatusLabel(sl);
            }
        }
    }
}
