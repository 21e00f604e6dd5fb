/*
 * Runs the chart style dialog. The constructor copies a ChartStylesDialogConfigModel into the
 * controls, tells each color picker which controls lie below it and which pickers are its
 * siblings, and then turns on theme tracking. Control events call the Handle* methods to keep
 * dependent controls consistent, then call ValueChanged, which raises OnPropertyChanged so the
 * owner can read the public getters while the dialog is open. Any edit that no longer matches the
 * selected theme switches the theme dropdown to the custom entry. The save and delete links add,
 * replace or remove user-defined themes through ChartThemesHelper.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting.Controls.ComparisonSymbol;

namespace CyleNia.TIProGUI.Charting.Controls.ColorHexagonPicker
{
    public partial class ChartStylesDialog : Form
    {
        /// <summary>
        /// These positions and heights are captured at the end of the constructor, after fonts are
        /// applied. SetButtonsLocation restores them when no picker is expanded. When a picker is
        /// expanded, it keeps only their X values.
        /// </summary>
        private Point DefaultSaveThemeButtonLocation = new Point();
        private Point DefaultApplyButtonLocation = new Point();
        private Point DefaultCancelButtonLocation = new Point();
        private int DefaultHeight = 0;
        private int DefaultTabControlHeight = 0;
        /// <summary>
        /// This is the background color the dialog opened with. colorPickerBackground_ColorChanged
        /// re-picks the watermark style only after the background differs from it.
        /// </summary>
        private Color DefaultSelectedBackgroundColor;
        /// <summary>
        /// This flag stays false until the constructor finishes loading values, and
        /// comboBoxChartThemes_Changed clears it again around ValueChanged. While it is false,
        /// SetChartThemeDropdownToCustom and HandleChartThemeDropdown return at once, so loading or
        /// applying a theme does not flip the dropdown to the custom entry.
        /// </summary>
        private bool UpdatingMainChartThemesCompleted;
        /// <summary>
        /// This flag is false while SetChartThemeDropdownOptions rebinds the theme combo. That way
        /// the SelectedIndexChanged raised by the rebind does not reach ValueChanged.
        /// </summary>
        private bool AddingComboBoxChartThemesCompleted;

        /// <summary>
        /// Each selected color is read from the swatch label's BackColor. The constructor,
        /// SetPropertyValueFromSaveTheme and the Handle* methods write that BackColor together with
        /// SetColorSliderColor.
        /// </summary>
        public Color BackgroundSelectedColor { get { return colorPicker_BackgroundColor.ddlLabelSelectedColor.BackColor; } }
        public Color GradientSelectedColor { get { return colorPicker_GradientColor.ddlLabelSelectedColor.BackColor; } }
        public Color PriceTextSelectedColor { get { return colorPicker_PriceTextColor.ddlLabelSelectedColor.BackColor; } }
        public Color DateTextSelectedColor { get { return colorPicker_DateTextColor.ddlLabelSelectedColor.BackColor; } }
        public Color StatusLineTextSelectedColor { get { return colorPicker_StatusLineTextColor.ddlLabelSelectedColor.BackColor; } }
        public Color UpCandleSelectedColor { get { return colorPicker_UpCandleColor.ddlLabelSelectedColor.BackColor; } }
        public Color DownCandleSelectedColor { get { return colorPicker_DownCandleColor.ddlLabelSelectedColor.BackColor; } }
        public Color OutlineWickSelectedColor { get { return colorPicker_OutlineWickColor.ddlLabelSelectedColor.BackColor; } }
        public Color LineSelectedColor { get { return colorPicker_LineColor.ddlLabelSelectedColor.BackColor; } }
        public Color DisplayPriorDayCloseSelectedColor { get { return colorPicker_DisplayPriorDayClose.ddlLabelSelectedColor.BackColor; } }
        public bool IsGradientChecked { get { return chkGradientColor.Checked; } }
        public bool IsGradientAreaColorChecked { get { return chkUseGradientAreaColor.Checked; } }
        public bool IsDisplayPriorDayCloseChecked { get { return chkDisplayPriorDayClose.Checked; } }
        /// <summary>
        /// Index 1 is the "Dark grey" item of comboBox_ColorStyle. Index 0 ("Off white") and no
        /// selection (-1) both read as false.
        /// </summary>
        public bool IsWatermarkDarkTheme { get { return comboBox_ColorStyle.SelectedIndex == 1; } }
        /// <summary>
        /// Index 1 is the "One Color" item. "Open vs Close" at index 0 reads as false.
        /// </summary>
        public bool IsOneColorMode { get { return this.comboBox_ColorOn.SelectedIndex == 1; } }
        public bool IsLogarithmicMode { get { return radio_Logarithmic.Checked; } }
        /// <summary>
        /// Both casts use the combo's item index directly, so the designer's item order must match
        /// the enum order: Percentage, Price for compare type, and CandleStick, Line, Bar, Area,
        /// HLC, OHLC for chart type. No selection gives -1 cast to the enum.
        /// </summary>
        public ComparisonSymbolCompareMode ComparisonSymbolCompareTypeMode { get { return (ComparisonSymbolCompareMode)comboBox_CompareType.SelectedIndex; } }
        public TIChartType ChartType { get { return (TIChartType)comboBox_ChartStyle.SelectedIndex; } }
        /// <summary>
        /// The slider values stay within the designer ranges. Both line widths run from 1 to 7,
        /// lowered to 4 for HLC and OHLC by HandleLineWidthEnabled. Watermark opacity runs from 0
        /// to 100.
        /// </summary>
        public int LineWidth { get { return slider_LineWidth.Value; } }
        public int ComparisonSymbolLineWidth { get { return slider_ComparisonSymbolLineWidth.Value; } }
        public int WatermarkOpacity { get { return slider_WatermarkOpacity.Value; } }

        /// <summary>
        /// This holds all fifteen pickers, including the one inside each comparison symbol control.
        /// It stays null until late in the constructor, which is why setWindowsLocation checks it;
        /// tabControl_Changed collapses every entry.
        /// </summary>
        private List<ColorPickerDropdownControl> ColorPickers { get; set; }

        /// <summary>
        /// A fresh list is built on each read, in control order 1 to 5, holding each control's
        /// current ComparisonSymbol model.
        /// </summary>
        public List<ComparisonSymbolModel> ComparisonSymbols
        {
            get
            {
                return new List<ComparisonSymbolModel>
                {
                    _addComparisonSymbolControl1.ComparisonSymbol,
                    _addComparisonSymbolControl2.ComparisonSymbol,
                    _addComparisonSymbolControl3.ComparisonSymbol,
                    _addComparisonSymbolControl4.ComparisonSymbol,
                    _addComparisonSymbolControl5.ComparisonSymbol
                };
            }
        }
        /// <summary>
        /// This is true when at least one of the five controls is enabled and has a non-empty
        /// symbol; an enabled control with an empty symbol does not count. HandleCompareTypeValue
        /// uses the negated form to lock or unlock the chart style combo in Percentage mode.
        /// </summary>
        public bool HasAtLeastOneComparisonSymbolEnabled => ComparisonSymbols.Any(x => x.Symbol.HasValue() && x.IsEnabled);
        public bool DoesNotHaveAnyComparisonSymbolsEnabled => !HasAtLeastOneComparisonSymbolEnabled;
        /// <summary>
        /// A fresh five-element list is built per read. Index i lines up with
        /// DefaultComparisonSymbolColors[i] in the constructor and in
        /// ClearComparisonSymbolControls, so that color list needs at least five entries.
        /// </summary>
        private List<ComparisonSymbolChartStyleControl> ComparisonSymbolControls
        {
            get
            {
                return new List<ComparisonSymbolChartStyleControl>
                {
                    _addComparisonSymbolControl1,
                    _addComparisonSymbolControl2,
                    _addComparisonSymbolControl3,
                    _addComparisonSymbolControl4,
                    _addComparisonSymbolControl5
                };
            }
        }
        /// <summary>
        /// These are the ten main-dialog pickers, without the comparison symbol pickers, rebuilt on
        /// each read. _isAnyPickerExpanded and _getExpandedColorPiker search them in this order.
        /// </summary>
        private List<ColorPickerDropdownControl> ColorPickerDropdownControls
        {
            get
            {
                return new List<ColorPickerDropdownControl>
                {
                    colorPicker_BackgroundColor,
                    colorPicker_GradientColor,
                    colorPicker_PriceTextColor,
                    colorPicker_DateTextColor,
                    colorPicker_StatusLineTextColor,
                    colorPicker_UpCandleColor,
                    colorPicker_DownCandleColor,
                    colorPicker_OutlineWickColor,
                    colorPicker_LineColor,
                    colorPicker_DisplayPriorDayClose
                };
            }
        }

        /// <summary>
        /// This casts the selected combo item back to the KeyValuePair bound in
        /// SetChartThemeDropdownOptions and returns its Value, which is the theme's DropDownValue.
        /// A null Value comes back as an empty string.
        /// </summary>
        public string SelectedChartThemeValue => ((KeyValuePair<string, string>)comboBox_ChartThemes.SelectedItem).Value ?? string.Empty;

        /// <summary>
        /// The config is kept for the save and delete links. Saving reads SelectedPIPChartStyle
        /// from it, and deleting writes SelectedChartThemeValue back into it.
        /// </summary>
        private ChartStylesDialogConfigModel ConfigsModel { get; set; }
        /// <summary>
        /// Both events pass only the dialog as sender, so subscribers read the new state through
        /// the public getters.
        /// </summary>
        public event OnPropertyChange OnPropertyChanged;
        public event OnSaveAsDefaultLayoutRequest OnSaveAsDefaultLayoutRequested;

        /// <summary>
        /// This is true when any of the ten main pickers, or any comparison symbol's picker, is
        /// expanded. setWindowsLocation uses it to choose between restoring the saved top and
        /// keeping the expanded form on screen.
        /// </summary>
        private bool _isAnyPickerExpanded
        {
            get
            {
                if (ColorPickerDropdownControls.Any(cp => cp.IsExpanded))
                {
                    return true;
                }
                else if (ComparisonSymbolControls.Any(cs => cs.ColorPicker.IsExpanded))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the first expanded main picker in ColorPickerDropdownControls order, or null.
        /// setWindowsLocation checks this before falling back to the comparison symbols.
        /// </summary>
        private ColorPickerDropdownControl _getExpandedColorPiker()
        {
            return ColorPickerDropdownControls.FirstOrDefault(ColorPicker => ColorPicker.IsExpanded == true);
        }

        /// <summary>
        /// Returns the first comparison symbol control whose inner picker is expanded, or null when
        /// none is.
        /// </summary>
        private ComparisonSymbolChartStyleControl _getExpandedCompaisionSymbol()
        {
            return ComparisonSymbolControls.FirstOrDefault(cs => cs.ColorPicker.IsExpanded == true);
        }

        /// <summary>
        /// Applies the shared GUI font to the form, then a bold variant of it to the labels,
        /// checkboxes and radio buttons. The constructor calls this before capturing DefaultHeight
        /// and the button positions, so those defaults include any rescaling the font change causes
        /// under AutoScaleMode.Font.
        /// </summary>
        private void selectTheFont()
        {
            this.Font = CyleNia.TIProGUI.GuiEnvironment.FontSettings;
            Font fBold = new Font(CyleNia.TIProGUI.GuiEnvironment.FontSettings, FontStyle.Bold);
            lbl_ChartStyle.Font = fBold;
            lbl_ColorOn.Font = fBold;
            lbl_LineWidth.Font = fBold;
            lbl_LineColor.Font = fBold;
            chkUseGradientAreaColor.Font = fBold;
            chkDisplayPriorDayClose.Font = fBold;
            lbl_ScaleType.Font = fBold;
            radio_Linear.Font = fBold;
            radio_Logarithmic.Font = fBold;
            lbl_ChartThemes.Font = fBold;
            lblBackgroundColor.Font = fBold;
            chkGradientColor.Font = fBold;
            lblPriceTextColor.Font = fBold;
            lblDateTextColor.Font = fBold;
            lblStatusLineTextColor.Font = fBold;
            lbl_UpCadleColor.Font = fBold;
            lbl_DownCandleColor.Font = fBold;
            lbl_OutlineWickColor.Font = fBold;
            lblWatermarkColor.Font = fBold;
            lblWatermarkOpacity.Font = fBold;
            lblCompareType.Font = fBold;
            lblCompareTypeLineWidth.Font = fBold;
        }

        /// <summary>
        /// These are per-chart-type settings: whether the type uses one color, its line width and
        /// its line color. The constructor replaces them with the config's dictionaries.
        /// HandleColorModeValue, HandleLineWidthValue and HandleLineColorValue look them up
        /// whenever the chart type changes and fall back to fixed values for missing types.
        /// </summary>
        private Dictionary<TIChartType, bool> ChartTypeColorMode { get; set; } = new Dictionary<TIChartType, bool>();
        private Dictionary<TIChartType, int> ChartTypeLineWidth { get; set; } = new Dictionary<TIChartType, int>();
        private Dictionary<TIChartType, Color> ChartTypeLineColor { get; set; } = new Dictionary<TIChartType, Color>();
        /// <summary>
        /// This holds the starting color for each comparison symbol slot, indexed by slot position.
        /// </summary>
        private List<Color> DefaultComparisonSymbolColors { get; set; } = new List<Color>();
        /// <summary>
        /// This is the theme list bound to the theme combo. The save and delete links change it in
        /// place.
        /// </summary>
        private List<ChartThemesModel> ChartThemes { get; set; } = new List<ChartThemesModel>();
        /// <summary>
        /// This supplies PriceModeChartStyle and PriceModeLineWidth, which the dialog restores when
        /// comparisons switch to Price mode or are reset.
        /// </summary>
        private ComparisonSymbolCurrentStateModel ComparisonSymbolState { get; set; } = new ComparisonSymbolCurrentStateModel();
        /// <summary>
        /// This is the form top saved before setWindowsLocation pushes the form up for an expanded
        /// picker. A Y of zero means nothing was saved.
        /// </summary>
        private Point originalLocation = new Point(0, 0);

        /// <summary>
        /// Loads the config into the controls in an order the event handlers depend on. The
        /// per-type dictionaries are set before the chart style index changes, because setting
        /// SelectedIndex raises comboBoxChartType_Changed, which reads them.
        /// UpdatingMainChartThemesCompleted stays false until theme setup is done, so none of these
        /// programmatic changes switch the theme to custom.
        /// </summary>
        public ChartStylesDialog(ChartStylesDialogConfigModel configs)
        {
            InitializeComponent();
            ConfigsModel = configs;
            Icon = CyleNia.TIProGUI.GuiEnvironment.DefaultIcon.Icon;

            // ColorPickers is still null here, so this call only sets StartPosition to
            // CenterParent and returns.
            setWindowsLocation();

            // setup the firts tab
            ChartThemes = configs.ChartThemes;

            // These assignments share the config's dictionaries and lists rather than copying
            // them, and so does the ChartThemes assignment above. Theme edits made later by the
            // save and delete links are therefore also visible through configs.ChartThemes.
            ChartTypeColorMode = configs.ChartTypeColorMode;
            ChartTypeLineWidth = configs.ChartTypeLineWidth;
            ChartTypeLineColor = configs.ChartTypeLineColor;
            DefaultComparisonSymbolColors = configs.DefaultComparisonSymbolColors;

            // Empty colors in the config are replaced with its defaults, and the result is written
            // back into configs, so the caller's model changes as a side effect. For example, an
            // unset up candle color becomes DefaultUpCandleColor both in configs and in the picker
            // below.
            configs.BackgroundSelectedColor = configs.BackgroundSelectedColor == Color.Empty ? configs.DefaultColor : configs.BackgroundSelectedColor;
            configs.GradientSelectedColor = configs.GradientSelectedColor == Color.Empty ? configs.DefaultColor : configs.GradientSelectedColor;
            configs.PriceTextSelectedColor = configs.PriceTextSelectedColor == Color.Empty ? configs.DefaultTextColor : configs.PriceTextSelectedColor;
            configs.DateTextSelectedColor = configs.DateTextSelectedColor == Color.Empty ? configs.DefaultTextColor : configs.DateTextSelectedColor;
            configs.StatusLineTextSelectedColor = configs.StatusLineTextSelectedColor == Color.Empty ? configs.DefaultStatusLineTextColor : configs.StatusLineTextSelectedColor;
            configs.UpCandleSelectedColor = configs.UpCandleSelectedColor == Color.Empty ? configs.DefaultUpCandleColor : configs.UpCandleSelectedColor;
            configs.DownCandleSelectedColor = configs.DownCandleSelectedColor == Color.Empty ? configs.DefaultDownCandleColor : configs.DownCandleSelectedColor;
            configs.OutlineWickSelectedColor = configs.OutlineWickSelectedColor == Color.Empty ? configs.DefaultOutlineWickColor : configs.OutlineWickSelectedColor;
            configs.DisplayPriorDayCloseSelectedColor = configs.DisplayPriorDayCloseSelectedColor == Color.Empty ? configs.DefaultDisplayPriorDayCloseSelectedColor : configs.DisplayPriorDayCloseSelectedColor;
            // Setting these values raises the controls' change events, and their handlers run now.
            // ValueChanged has no subscribers yet, and SetChartThemeDropdownToCustom returns early
            // because the setup flag is still false.
            chkGradientColor.Checked = configs.IsGradientChecked;
            chkUseGradientAreaColor.Checked = configs.IsGradientAreaColorChecked;
            chkDisplayPriorDayClose.Checked = configs.IsDisplayPriorDayCloseChecked;
            comboBox_ColorStyle.SelectedIndex = configs.IsWatermarkDarkTheme == true ? 1 : 0;
            // This raises comboBoxChartType_Changed, which loads color mode, line width and line
            // color for this type from the dictionaries assigned above.
            comboBox_ChartStyle.SelectedIndex = (int)configs.ChartType;
            // This raises comboBoxCompareType_Changed while ComparisonSymbolState still holds its
            // default-constructed model. HandleCompareTypeValue runs again below, once the state
            // from the config is assigned.
            comboBox_CompareType.SelectedIndex = (int)configs.ComparisonSymbolState.Mode;
            // Tab 0 is the designer's selection, so only a later tab needs selecting.
            if (configs.SelectedActiveTab > 0)
            {
                tabControl.SelectTab(configs.SelectedActiveTab);
            }
            // this never get execute becausein runtime wee use linear for real scale, but i created this code in case be thing that you want to use it.
            radio_Linear.Checked = true;
            // The scale type row is hidden and linear stays checked, so IsLogarithmicMode reads
            // false.
            lbl_ScaleType.Visible = false;
            radio_Logarithmic.Visible = false;
            radio_Linear.Visible = false;

            ComparisonSymbolState = configs.ComparisonSymbolState;

            // Remembered so colorPickerBackground_ColorChanged can tell a user change from the
            // opening value.
            DefaultSelectedBackgroundColor = configs.BackgroundSelectedColor;
            colorPicker_BackgroundColor.ddlLabelSelectedColor.BackColor = configs.BackgroundSelectedColor;
            colorPicker_BackgroundColor.SetColorSliderColor(configs.BackgroundSelectedColor);
            colorPicker_GradientColor.ddlLabelSelectedColor.BackColor = configs.GradientSelectedColor;
            colorPicker_GradientColor.SetColorSliderColor(configs.GradientSelectedColor);
            colorPicker_PriceTextColor.ddlLabelSelectedColor.BackColor = configs.PriceTextSelectedColor;
            colorPicker_PriceTextColor.SetColorSliderColor(configs.PriceTextSelectedColor);
            colorPicker_DateTextColor.ddlLabelSelectedColor.BackColor = configs.DateTextSelectedColor;
            colorPicker_DateTextColor.SetColorSliderColor(configs.DateTextSelectedColor);
            colorPicker_StatusLineTextColor.ddlLabelSelectedColor.BackColor = configs.StatusLineTextSelectedColor;
            colorPicker_StatusLineTextColor.SetColorSliderColor(configs.StatusLineTextSelectedColor);
            colorPicker_UpCandleColor.ddlLabelSelectedColor.BackColor = configs.UpCandleSelectedColor;
            colorPicker_UpCandleColor.SetColorSliderColor(configs.UpCandleSelectedColor);
            colorPicker_DownCandleColor.ddlLabelSelectedColor.BackColor = configs.DownCandleSelectedColor;
            colorPicker_DownCandleColor.SetColorSliderColor(configs.DownCandleSelectedColor);
            colorPicker_OutlineWickColor.ddlLabelSelectedColor.BackColor = configs.OutlineWickSelectedColor;
            colorPicker_OutlineWickColor.SetColorSliderColor(configs.OutlineWickSelectedColor);
            // The prior day close picker shows the configured color only when the option is
            // checked; otherwise it shows the default color.
            colorPicker_DisplayPriorDayClose.ddlLabelSelectedColor.BackColor = configs.IsDisplayPriorDayCloseChecked ? configs.DisplayPriorDayCloseSelectedColor : configs.DefaultDisplayPriorDayCloseSelectedColor;
            colorPicker_DisplayPriorDayClose.SetColorSliderColor(configs.IsDisplayPriorDayCloseChecked ? configs.DisplayPriorDayCloseSelectedColor : configs.DefaultDisplayPriorDayCloseSelectedColor);
            // These calls re-run the dependent logic now that the pickers carry the configured
            // colors and ComparisonSymbolState is set. Per-type values go first, then compare
            // mode, then the enabled state of the pickers and the width slider.
            HandleColorModeValue();
            HandleLineWidthValue();
            HandleLineColorValue();
            HandleCompareTypeValue();
            HandleGradientColorEnabled();
            HandlePriorDayCloseColorEnabled();
            HandleLineColorEnabled();
            HandleLineWidthEnabled();
            
            // The slider's Minimum is 1, and a TrackBar rejects a value below it. So a zero or
            // negative width from the config becomes 1, and that 1 is written back to configs.
            if(configs.ComparisonSymbolLineWidth <= 0)
            {
                configs.ComparisonSymbolLineWidth = 1;
            }

            slider_ComparisonSymbolLineWidth.Value = configs.ComparisonSymbolLineWidth;

            // Each picker receives two lists. ControlsToToHideOrShow holds the controls laid out
            // below it on its tab, and OtherColorPickerControl holds the dialog's other pickers.
            // The first list shrinks down the tab: the background picker at Y 35 lists everything
            // beneath it, while the outline wick picker at Y 218 lists only the watermark rows and
            // their dividers.
            colorPicker_BackgroundColor.ControlsToToHideOrShow = new List<Control>() {
                colorPicker_GradientColor,
                chkGradientColor,
                lblDivider,
                lblPriceTextColor,
                colorPicker_PriceTextColor,
                lblDateTextColor,
                colorPicker_DateTextColor,
                lblStatusLineTextColor,
                colorPicker_StatusLineTextColor,
                lblDivider2,
                lblWatermarkColor,
                lblWatermarkOpacity,
                lblDivider4,
                slider_WatermarkOpacity,
                textBoxWatermark,
                lblDivider3,
                lbl_UpCadleColor,
                lbl_DownCandleColor,
                lbl_OutlineWickColor,
                comboBox_ColorStyle,
                colorPicker_OutlineWickColor,
                colorPicker_DownCandleColor,
                colorPicker_UpCandleColor
            };
            colorPicker_BackgroundColor.OtherColorPickerControl = new List<ColorPickerDropdownControl>()
            {
                colorPicker_GradientColor,
                colorPicker_PriceTextColor,
                colorPicker_DateTextColor,
                colorPicker_StatusLineTextColor,
                colorPicker_OutlineWickColor,
                colorPicker_DownCandleColor,
                colorPicker_UpCandleColor
            };
            colorPicker_GradientColor.ControlsToToHideOrShow = new List<Control>() {
                lblDivider,
                lblPriceTextColor,
                colorPicker_PriceTextColor,
                lblDateTextColor,
                colorPicker_DateTextColor,
                lblStatusLineTextColor,
                colorPicker_StatusLineTextColor,
                lblDivider2,
                lblWatermarkColor,
                lblWatermarkOpacity,
                lblDivider4,
                slider_WatermarkOpacity,
                textBoxWatermark,
                lblDivider3,
                lbl_UpCadleColor,
                lbl_DownCandleColor,
                lbl_OutlineWickColor,
                comboBox_ColorStyle,
                colorPicker_OutlineWickColor,
                colorPicker_DownCandleColor,
                colorPicker_UpCandleColor
            };
            colorPicker_GradientColor.OtherColorPickerControl = new List<ColorPickerDropdownControl>()
            {
                colorPicker_BackgroundColor,
                colorPicker_PriceTextColor,
                colorPicker_DateTextColor,
                colorPicker_StatusLineTextColor,
                colorPicker_OutlineWickColor,
                colorPicker_DownCandleColor,
                colorPicker_UpCandleColor
            };
            colorPicker_PriceTextColor.ControlsToToHideOrShow = new List<Control>()
            {
                lblDateTextColor,
                colorPicker_DateTextColor,
                lblDivider2,
                lblWatermarkColor,
                lblWatermarkOpacity,
                lblDivider4,
                lblStatusLineTextColor,
                colorPicker_StatusLineTextColor,
                slider_WatermarkOpacity,
                textBoxWatermark,
                lblDivider3,
                lbl_UpCadleColor,
                lbl_DownCandleColor,
                lbl_OutlineWickColor,
                comboBox_ColorStyle,
                colorPicker_OutlineWickColor,
                colorPicker_DownCandleColor,
                colorPicker_UpCandleColor
            };
            colorPicker_PriceTextColor.OtherColorPickerControl = new List<ColorPickerDropdownControl>()
            {
                colorPicker_BackgroundColor,
                colorPicker_GradientColor,
                colorPicker_DateTextColor,
                colorPicker_StatusLineTextColor,
                colorPicker_OutlineWickColor,
                colorPicker_DownCandleColor,
                colorPicker_UpCandleColor
            };
            colorPicker_DateTextColor.ControlsToToHideOrShow = new List<Control>()
            {
                lblDivider2,
                lblWatermarkColor,
                lblWatermarkOpacity,
                lblDivider4,
                slider_WatermarkOpacity,
                lblStatusLineTextColor,
                colorPicker_StatusLineTextColor,
                textBoxWatermark,
                lblDivider3,
                lbl_UpCadleColor,
                lbl_DownCandleColor,
                lbl_OutlineWickColor,
                comboBox_ColorStyle,
                colorPicker_OutlineWickColor,
                colorPicker_DownCandleColor,
                colorPicker_UpCandleColor
            };
            colorPicker_DateTextColor.OtherColorPickerControl = new List<ColorPickerDropdownControl>()
            {
                colorPicker_BackgroundColor,
                colorPicker_GradientColor,
                colorPicker_PriceTextColor,
                colorPicker_StatusLineTextColor,
                colorPicker_OutlineWickColor,
                colorPicker_DownCandleColor,
                colorPicker_UpCandleColor
            };
            colorPicker_StatusLineTextColor.ControlsToToHideOrShow = new List<Control>()
            {
                lblDivider2,
                lblWatermarkColor,
                lblWatermarkOpacity,
                lblDivider4,
                slider_WatermarkOpacity,
                textBoxWatermark,
                lblDivider3,
                lbl_UpCadleColor,
                lbl_DownCandleColor,
                lbl_OutlineWickColor,
                comboBox_ColorStyle,
                colorPicker_OutlineWickColor,
                colorPicker_DownCandleColor,
                colorPicker_UpCandleColor
            };
            colorPicker_StatusLineTextColor.OtherColorPickerControl = new List<ColorPickerDropdownControl>()
            {
                colorPicker_BackgroundColor,
                colorPicker_GradientColor,
                colorPicker_PriceTextColor,
                colorPicker_DateTextColor,
                colorPicker_OutlineWickColor,
                colorPicker_DownCandleColor,
                colorPicker_UpCandleColor,
                colorPicker_OutlineWickColor,
                colorPicker_DownCandleColor,
                colorPicker_UpCandleColor
            };
            colorPicker_UpCandleColor.ControlsToToHideOrShow = new List<Control>
            {
                lblDivider3,
                lblWatermarkColor,
                lblWatermarkOpacity,
                lblDivider4,
                slider_WatermarkOpacity,
                textBoxWatermark,
                lbl_DownCandleColor,
                lbl_OutlineWickColor,
                comboBox_ColorStyle,
                colorPicker_OutlineWickColor,
                colorPicker_DownCandleColor
            };
            colorPicker_UpCandleColor.OtherColorPickerControl = new List<ColorPickerDropdownControl>()
            {
                colorPicker_BackgroundColor,
                colorPicker_GradientColor,
                colorPicker_PriceTextColor,
                colorPicker_DateTextColor,
                colorPicker_OutlineWickColor,
                colorPicker_DownCandleColor,
                colorPicker_StatusLineTextColor
            };
            colorPicker_DownCandleColor.ControlsToToHideOrShow = new List<Control>
            {
                lblDivider3,
                lblWatermarkColor,
                lblWatermarkOpacity,
                lblDivider4,
                slider_WatermarkOpacity,
                textBoxWatermark,
                lbl_OutlineWickColor,
                comboBox_ColorStyle,
                colorPicker_OutlineWickColor
            };
            colorPicker_DownCandleColor.OtherColorPickerControl = new List<ColorPickerDropdownControl>()
            {
               colorPicker_BackgroundColor,
                colorPicker_GradientColor,
                colorPicker_PriceTextColor,
                colorPicker_DateTextColor,
                colorPicker_OutlineWickColor,
                colorPicker_UpCandleColor,
                colorPicker_StatusLineTextColor
            };
            colorPicker_OutlineWickColor.ControlsToToHideOrShow = new List<Control>
            {
                lblDivider3,
                lblWatermarkColor,
                lblWatermarkOpacity,
                lblDivider4,
                slider_WatermarkOpacity,
                comboBox_ColorStyle,
                textBoxWatermark
            };
            colorPicker_OutlineWickColor.OtherColorPickerControl = new List<ColorPickerDropdownControl>()
            {
                colorPicker_BackgroundColor,
                colorPicker_GradientColor,
                colorPicker_PriceTextColor,
                colorPicker_DateTextColor,
                colorPicker_DownCandleColor,
                colorPicker_UpCandleColor,
                colorPicker_StatusLineTextColor,
                colorPicker_DisplayPriorDayClose,
                colorPicker_LineColor
            };
            // The line color picker gets only its siblings here. Its ControlsToToHideOrShow is set
            // in HandleGredientAreaCheckBoxEnabled, because the rows below it depend on whether
            // the gradient area checkbox is shown.
            colorPicker_LineColor.OtherColorPickerControl = new List<ColorPickerDropdownControl>()
            {
                colorPicker_BackgroundColor,
                colorPicker_GradientColor,
                colorPicker_PriceTextColor,
                colorPicker_DateTextColor,
                colorPicker_DownCandleColor,
                colorPicker_UpCandleColor,
                colorPicker_StatusLineTextColor,
                colorPicker_DisplayPriorDayClose,
                colorPicker_OutlineWickColor
            };
            // Only the divider below this picker is listed, because the scale type row beneath it
            // is hidden by the constructor.
            colorPicker_DisplayPriorDayClose.ControlsToToHideOrShow = new List<Control> { lblDivider7 };
            colorPicker_DisplayPriorDayClose.OtherColorPickerControl = new List<ColorPickerDropdownControl>()
            {
                colorPicker_BackgroundColor,
                colorPicker_GradientColor,
                colorPicker_PriceTextColor,
                colorPicker_DateTextColor,
                colorPicker_DownCandleColor,
                colorPicker_UpCandleColor,
                colorPicker_StatusLineTextColor,
                colorPicker_LineColor,
                colorPicker_OutlineWickColor
            };

            // The comparison symbol pickers follow the same scheme. Each one lists the symbol
            // controls below it plus the compare type and line width rows at the bottom of the
            // Comparisons tab. Each one names the other four symbol pickers as siblings.
            _addComparisonSymbolControl1.ColorPicker.ControlsToToHideOrShow = new List<Control>()
            {
                _addComparisonSymbolControl2,
                _addComparisonSymbolControl3,
                _addComparisonSymbolControl4,
                _addComparisonSymbolControl5,
                lblDivider8,
                slider_ComparisonSymbolLineWidth,
                comboBox_CompareType,
                lblCompareType,
                lblCompareTypeLineWidth
            };
            _addComparisonSymbolControl1.ColorPicker.OtherColorPickerControl = new List<ColorPickerDropdownControl>()
            {
                _addComparisonSymbolControl2.ColorPicker,
                _addComparisonSymbolControl3.ColorPicker,
                _addComparisonSymbolControl4.ColorPicker,
                _addComparisonSymbolControl5.ColorPicker
            };
            _addComparisonSymbolControl2.ColorPicker.ControlsToToHideOrShow = new List<Control>()
            {
                _addComparisonSymbolControl3,
                _addComparisonSymbolControl4,
                _addComparisonSymbolControl5,
                lblDivider8,
                slider_ComparisonSymbolLineWidth,
                comboBox_CompareType,
                lblCompareType,
                lblCompareTypeLineWidth
            };
            _addComparisonSymbolControl2.ColorPicker.OtherColorPickerControl = new List<ColorPickerDropdownControl>()
            {
                _addComparisonSymbolControl1.ColorPicker,
                _addComparisonSymbolControl3.ColorPicker,
                _addComparisonSymbolControl4.ColorPicker,
                _addComparisonSymbolControl5.ColorPicker
            };
            _addComparisonSymbolControl3.ColorPicker.ControlsToToHideOrShow = new List<Control>()
            {
                _addComparisonSymbolControl4,
                _addComparisonSymbolControl5,
                lblDivider8,
                slider_ComparisonSymbolLineWidth,
                comboBox_CompareType,
                lblCompareType,
                lblCompareTypeLineWidth
            };
            _addComparisonSymbolControl3.ColorPicker.OtherColorPickerControl = new List<ColorPickerDropdownControl>()
            {
                _addComparisonSymbolControl1.ColorPicker,
                _addComparisonSymbolControl2.ColorPicker,
                _addComparisonSymbolControl4.ColorPicker,
                _addComparisonSymbolControl5.ColorPicker
            };
            _addComparisonSymbolControl4.ColorPicker.ControlsToToHideOrShow = new List<Control>()
            {
                _addComparisonSymbolControl5,
                lblDivider8,
                slider_ComparisonSymbolLineWidth,
                comboBox_CompareType,
                lblCompareType,
                lblCompareTypeLineWidth
            };
            _addComparisonSymbolControl4.ColorPicker.OtherColorPickerControl = new List<ColorPickerDropdownControl>()
            {
                _addComparisonSymbolControl1.ColorPicker,
                _addComparisonSymbolControl2.ColorPicker,
                _addComparisonSymbolControl3.ColorPicker,
                _addComparisonSymbolControl5.ColorPicker
            };
            _addComparisonSymbolControl5.ColorPicker.ControlsToToHideOrShow = new List<Control>()
            {
                lblDivider8,
                slider_ComparisonSymbolLineWidth,
                comboBox_CompareType,
                lblCompareType,
                lblCompareTypeLineWidth
            };
            _addComparisonSymbolControl5.ColorPicker.OtherColorPickerControl = new List<ColorPickerDropdownControl>()
            {
                _addComparisonSymbolControl1.ColorPicker,
                _addComparisonSymbolControl2.ColorPicker,
                _addComparisonSymbolControl3.ColorPicker,
                _addComparisonSymbolControl4.ColorPicker
            };

            // The order here differs from ColorPickerDropdownControls. The list serves
            // tabControl_Changed, which collapses every picker, and the null check in
            // setWindowsLocation, which shows construction has reached this point.
            ColorPickers = new List<ColorPickerDropdownControl>()
            {
                colorPicker_BackgroundColor,
                colorPicker_GradientColor,
                colorPicker_PriceTextColor,
                colorPicker_DateTextColor,
                colorPicker_DownCandleColor,
                colorPicker_UpCandleColor,
                colorPicker_StatusLineTextColor,
                colorPicker_LineColor,
                colorPicker_OutlineWickColor,
                colorPicker_DisplayPriorDayClose,
                _addComparisonSymbolControl1.ColorPicker,
                _addComparisonSymbolControl2.ColorPicker,
                _addComparisonSymbolControl3.ColorPicker,
                _addComparisonSymbolControl4.ColorPicker,
                _addComparisonSymbolControl5.ColorPicker
            };

            // A null opacity leaves the designer default of 34. The cast value must lie between 0
            // and 100, or the TrackBar rejects it. Setting the text box raises
            // textboxWatermark_TextChanged, which sets the slider to the same value again.
            if (configs.WatermarkOpacity != null)
            {
                this.slider_WatermarkOpacity.Value = (int)configs.WatermarkOpacity;
                this.textBoxWatermark.Text = configs.WatermarkOpacity.ToString();
            }

            // Slots past the end of the configured symbol list get their default color and stay
            // empty. For example, with two configured symbols, slots 3 to 5 use
            // DefaultComparisonSymbolColors[2] to [4]. Configured slots take their color, their
            // symbol (only when it is non-empty), their enabled state and the checkbox flag.
            for (int i = 0; i < ComparisonSymbolControls.Count; i++)
            {
                var compareSymbol = ComparisonSymbolControls[i];
                // Placeholders are numbered from 1, so slot index 0 shows "Symbol 1".
                compareSymbol.SetPlaceholder("Symbol " + (i + 1).ToString());
                if (configs.ComparisonSymbols.Count <= i)
                {
                    var defaulColor = DefaultComparisonSymbolColors[i];
                    compareSymbol.ColorPicker.ddlLabelSelectedColor.BackColor = defaulColor;
                    compareSymbol.ColorPicker.SetColorSliderColor(defaulColor);
                }
                else
                {
                    var currentComparisonSymbolControl = configs.ComparisonSymbols[i];
                    compareSymbol.ColorPicker.ddlLabelSelectedColor.BackColor = currentComparisonSymbolControl.SelectedColor;
                    compareSymbol.ColorPicker.SetColorSliderColor(currentComparisonSymbolControl.SelectedColor);
                    if (currentComparisonSymbolControl.Symbol.HasValue())
                    {
                        compareSymbol.SetTheSymbol(currentComparisonSymbolControl.Symbol);
                    }
                    compareSymbol.SetEnable(currentComparisonSymbolControl.IsEnabled);
                    compareSymbol.SetHasAlreadySelectedCheckbox(currentComparisonSymbolControl.HasAlreadySelectedCheckbox);
                }
            }

            // Three cases decide the theme dropdown contents. The custom value rebuilds the list
            // with the custom entry appended, selects it and enables the save link. Any other
            // non-empty value selects that theme by DropDownValue. An empty value binds the themes
            // alone and selects the first entry.
            var selectedThemeValue = configs.SelectedChartThemeValue;
            if (ChartThemesHelper.CustomLayoutDropdownValue == selectedThemeValue)
            {
                SetChartThemeDropdownOptions(true, ChartThemesHelper.CustomLayoutDropdownValue);
                configs.SelectedChartThemeValue = selectedThemeValue;
                this.linkLbl_SaveTheme.Enabled = true;
            }
            else if (selectedThemeValue.HasValue())
            {
                SetChartThemeDropdownOptions(false, selectedThemeValue);
            }
            else
            {
                SetChartThemeDropdownOptions(false, null);
                comboBox_ChartThemes.SelectedIndex = 0;
            }
            // Theme tracking is switched on only after the dropdown and link labels are in place.
            // From here on, user edits can switch the theme to custom.
            ToggleThemeActionsLinkLabels();
            UpdatingMainChartThemesCompleted = true;
            this.selectTheFont();
            // These values are captured last, after selectTheFont, as the layout
            // SetButtonsLocation restores when every picker is collapsed.
            DefaultHeight = this.Height;
            DefaultTabControlHeight = tabControl.Height;
            DefaultSaveThemeButtonLocation = linkLbl_SaveTheme.Location;
            DefaultApplyButtonLocation = btnApply.Location;
            DefaultCancelButtonLocation = btnCancel.Location;
        }

        /// <summary>
        /// Pushes a saved layout's main-chart values into the checkboxes, watermark style, opacity
        /// slider and nine pickers; a null opacity becomes 0. The checkbox and combo changes raise
        /// their usual handlers. When this runs from an OnPropertyChanged handler raised by
        /// comboBoxChartThemes_Changed, UpdatingMainChartThemesCompleted is false, so those
        /// handlers do not switch the dropdown to custom.
        /// </summary>
        public void SetPropertyValueFromSaveTheme(LayoutChartStyleModel model)
        {
            this.chkGradientColor.Checked = model.ColorPickerIsGradientChecked;
            this.chkUseGradientAreaColor.Checked = model.ColorPickerIsGradientAreaColorChecked;
            this.comboBox_ColorStyle.SelectedIndex = model.IsWatermarkDarkTheme == true ? 1 : 0;
            this.slider_WatermarkOpacity.Value = model.WatermarkOpacity ?? 0;

            this.colorPicker_BackgroundColor.ddlLabelSelectedColor.BackColor = model.SelectedChartBackgroundColor;
            this.colorPicker_BackgroundColor.SetColorSliderColor(model.SelectedChartBackgroundColor);
            this.colorPicker_GradientColor.ddlLabelSelectedColor.BackColor = model.SelectedChartGradientColor;
            this.colorPicker_GradientColor.SetColorSliderColor(model.SelectedChartGradientColor);
            this.colorPicker_PriceTextColor.ddlLabelSelectedColor.BackColor = model.SelectedPriceTextColor;
            this.colorPicker_PriceTextColor.SetColorSliderColor(model.SelectedPriceTextColor);
            this.colorPicker_DateTextColor.ddlLabelSelectedColor.BackColor = model.SelectedDateTextColor;
            this.colorPicker_DateTextColor.SetColorSliderColor(model.SelectedDateTextColor);
            this.colorPicker_UpCandleColor.ddlLabelSelectedColor.BackColor = model.SelectedUpCandleColor;
            this.colorPicker_UpCandleColor.SetColorSliderColor(model.SelectedUpCandleColor);
            this.colorPicker_DownCandleColor.ddlLabelSelectedColor.BackColor = model.SelectedDownCandleColor;
            this.colorPicker_DownCandleColor.SetColorSliderColor(model.SelectedDownCandleColor);
            this.colorPicker_StatusLineTextColor.ddlLabelSelectedColor.BackColor = model.SelectedStatusLineTextColor;
            this.colorPicker_StatusLineTextColor.SetColorSliderColor(model.SelectedStatusLineTextColor);
            this.colorPicker_OutlineWickColor.ddlLabelSelectedColor.BackColor = model.SelectedOutlineWickColor;
            this.colorPicker_OutlineWickColor.SetColorSliderColor(model.SelectedOutlineWickColor);
            this.colorPicker_LineColor.ddlLabelSelectedColor.BackColor = model.SelectedLineColor;
            this.colorPicker_LineColor.SetColorSliderColor(model.SelectedLineColor);
        }

        /// <summary>
        /// Rebinds the theme combo from ChartThemes as Key-to-DropDownValue pairs, optionally
        /// appends the custom entry, and selects selectedValue when one is given.
        /// </summary>
        private void SetChartThemeDropdownOptions(bool addCustomOption, string selectedValue = null)
        {
            AddingComboBoxChartThemesCompleted = false;
            // A null theme list binds an empty set of options.
            var currentThemes = this.ChartThemes ?? new List<ChartThemesModel>();
            var options = new Dictionary<string, string>();
            // When keys repeat, the first theme wins. For example, two themes keyed "Dark" give
            // one entry carrying the first theme's DropDownValue.
            foreach (var theme in currentThemes)
            {
                if (!options.ContainsKey(theme.Key))
                {
                    options.Add(theme.Key, theme.DropDownValue);
                }
            }

            // The custom entry is added after every theme. HandleChartThemeDropdown relies on this
            // when it checks only the last item.
            if (addCustomOption && !options.ContainsKey(ChartThemesHelper.CustomLayoutKey))
            {
                options.Add(ChartThemesHelper.CustomLayoutKey, ChartThemesHelper.CustomLayoutDropdownValue);
            }

            // Binding an array of KeyValuePair lets other methods cast SelectedItem and Items back
            // to KeyValuePair<string, string>. Assigning DataSource can raise
            // SelectedIndexChanged. While AddingComboBoxChartThemesCompleted is false, the handler
            // skips ValueChanged.
            var source = options.ToArray();

            this.comboBox_ChartThemes.DisplayMember = "Value";
            this.comboBox_ChartThemes.ValueMember = "Key";
            this.comboBox_ChartThemes.DataSource = source;

            // The match on DropDownValue ignores case. When nothing matches, or selectedValue is
            // null or empty, the combo keeps whatever selection the binding produced.
            if (!string.IsNullOrEmpty(selectedValue))
            {
                var selectedIndex = options.Values.ToList().FindIndex(x => x.EqualsIgnoreCase(selectedValue));
                if(selectedIndex > -1)
                {
                    this.comboBox_ChartThemes.SelectedIndex = selectedIndex;
                }
            }
            AddingComboBoxChartThemesCompleted = true;
        }

        /// <summary>
        /// Only a user selection, not a rebind, raises ValueChanged. The setup flag is cleared
        /// around that call, so code reacting to the event can load the chosen theme into the
        /// controls without the dialog marking it custom. HandleChartThemeDropdown runs in both
        /// cases and returns early itself while the flag is false.
        /// </summary>
        private void comboBoxChartThemes_Changed(object sender, EventArgs e)
        {
            if (AddingComboBoxChartThemesCompleted)
            {
                UpdatingMainChartThemesCompleted = false;
                ValueChanged();
                UpdatingMainChartThemesCompleted = true;
            }
            HandleChartThemeDropdown();
        }

        /// <summary>
        /// Resets all five comparison slots: default colors, collapsed pickers, empty symbols,
        /// disabled, and the checkbox flag cleared. It then sets compare type to index 0
        /// (Percentage), which raises comboBoxCompareType_Changed. Finally it restores the Price
        /// mode chart style and comparison width and unlocks the chart style combo.
        /// </summary>
        private void ClearComparisonSymbolControls()
        {
            for (int i = 0; i < ComparisonSymbolControls.Count; i++)
            {
                var currentComparisonSymbolControl = ComparisonSymbolControls[i];
                var defaulColor = DefaultComparisonSymbolColors[i];

                currentComparisonSymbolControl.ColorPicker.ddlLabelSelectedColor.BackColor = defaulColor;
                currentComparisonSymbolControl.ColorPicker.SetColorSliderColor(defaulColor);
                currentComparisonSymbolControl.ColorPicker.Collapse(true);
                currentComparisonSymbolControl.SetTheSymbol(String.Empty);
                currentComparisonSymbolControl.SetEnable(false);
                currentComparisonSymbolControl.SetHasAlreadySelectedCheckbox(false);
            }
            comboBox_CompareType.SelectedIndex = 0;
            comboBox_ChartStyle.SelectedIndex = (int)ComparisonSymbolState.PriceModeChartStyle;
            comboBox_ChartStyle.Enabled = true;
            slider_ComparisonSymbolLineWidth.Value = ComparisonSymbolState.PriceModeLineWidth;
        }

        private void chkGradientColor_CheckedChanged(object sender, EventArgs e)
        {
            HandleGradientColorEnabled();
        }

        private void chkDisplayPriorDayClose_CheckedChanged(object sender, EventArgs e)
        {
            HandlePriorDayCloseColorEnabled();
        }

        /// <summary>
        /// Owner-draw handler for the watermark style combo. It paints a color swatch instead of
        /// text: WhiteSmoke for item 0 ("Off white") and DarkGray for every other index, including
        /// -1 when nothing is selected.
        /// </summary>
        private void comboBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            Graphics g = e.Graphics;
            Color color = Color.DarkGray;
            if (e.Index == 0)
            {
                color = Color.WhiteSmoke;
            }
            g.FillRectangle(new SolidBrush(color), e.Bounds);
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Draws the item's text in black on white for the chart style, color-on and compare type
        /// combos. Index -1 (no item) draws nothing.
        /// </summary>
        private void comboBox_DrawWhiteBackgroundItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0)
            {
                return;
            }
            Brush brush = Brushes.Black;
            var control = (ComboBox)sender;
            e.Graphics.FillRectangle(new SolidBrush(Color.White), e.Bounds);
            e.Graphics.DrawString(control.Items[e.Index].ToString(), e.Font, brush, e.Bounds, StringFormat.GenericDefault);
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// The theme combo items are the bound KeyValuePairs, and this handler draws the Key, not
        /// the DropDownValue. A saved theme named Night therefore shows as "Night", while selection
        /// matching uses its user-name-prefixed value.
        /// </summary>
        private void comboBoxChartTheme_DrawWhiteBackgroundItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0)
            {
                return;
            }
            Brush brush = Brushes.Black;
            var control = (ComboBox)sender;
            var data = (KeyValuePair<string, string>)control.Items[e.Index];
            e.Graphics.FillRectangle(new SolidBrush(Color.White), e.Bounds);
            e.Graphics.DrawString(data.Key.ToString(), e.Font, brush, e.Bounds, StringFormat.GenericDefault);
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Switching tabs collapses every picker first, so SetButtonsLocation finds none expanded
        /// and restores the default form height and button positions. The theme links are then
        /// hidden on the Comparisons tab and reset on the other tabs.
        /// </summary>
        private void tabControl_Changed(object sender, EventArgs e)
        {
            foreach (var c in ColorPickers)
            {
                c.Collapse();
            }
            SetButtonsLocation();
            ToggleThemeActionsLinkLabels();
        }

        private void radio_Changed(object sender, EventArgs e)
        {
            ValueChanged();
        }

        /// <summary>
        /// The line color picker and the area gradient checkbox both depend on One Color mode, so
        /// they are updated before listeners are notified.
        /// </summary>
        private void comboBoxColorOn_Changed(object sender, EventArgs e)
        {
            HandleLineColorEnabled();
            HandleGredientAreaCheckBoxEnabled();
            ValueChanged();
        }

        /// <summary>
        /// Loads the stored values for the new chart type, then updates what those values enable.
        /// Line width enabling runs after HandleLineWidthValue, so the HLC and OHLC cap of 4
        /// applies to the width just loaded.
        /// </summary>
        private void comboBoxChartType_Changed(object sender, EventArgs e)
        {
            HandleColorModeValue();
            HandleLineWidthValue();
            HandleLineColorValue();
            HandleGredientAreaCheckBoxEnabled();
            HandleLineColorEnabled();
            HandleLineWidthEnabled();
            ValueChanged();
        }

        private void comboBoxCompareType_Changed(object sender, EventArgs e)
        {
            // Compare mode can change the chart style and the comparison width. Setting the chart
            // style raises comboBoxChartType_Changed before listeners are notified here.
            HandleCompareTypeValue();
            ValueChanged();
        }

        /// <summary>
        /// Price mode restores the chart style and comparison width kept in ComparisonSymbolState
        /// and unlocks the chart style combo. Percentage mode forces chart style index 1 (Line) and
        /// width 2, and locks the combo while any symbol is enabled. With no symbol enabled, it
        /// returns to the Price mode style but keeps width 2. For example, Percentage with one
        /// enabled symbol gives a locked Line style.
        /// </summary>
        private void HandleCompareTypeValue()
        {
            if (ComparisonSymbolCompareTypeMode == ComparisonSymbolCompareMode.Price)
            {
                comboBox_ChartStyle.SelectedIndex = (int)ComparisonSymbolState.PriceModeChartStyle;
                comboBox_ChartStyle.Enabled = true;
                slider_ComparisonSymbolLineWidth.Value = ComparisonSymbolState.PriceModeLineWidth;
            }
            else
            {
                comboBox_ChartStyle.SelectedIndex = 1;
                slider_ComparisonSymbolLineWidth.Value = 2;
                comboBox_ChartStyle.Enabled = DoesNotHaveAnyComparisonSymbolsEnabled;
                if (DoesNotHaveAnyComparisonSymbolsEnabled)
                {
                    comboBox_ChartStyle.SelectedIndex = (int)ComparisonSymbolState.PriceModeChartStyle;
                }
            }
        }

        /// <summary>
        /// Runs for a watermark style change, whether made by the user or by
        /// colorPickerBackground_ColorChanged.
        /// </summary>
        private void comboBox_Changed(object sender, EventArgs e)
        {
            SetChartThemeDropdownToCustom();
            ValueChanged();
        }

        /// <summary>
        /// After the theme check and notification, a background that differs from the opening one
        /// picks the contrasting watermark style. A background the IsDark extension reports as dark
        /// selects index 0 ("Off white"); any other selects index 1 ("Dark grey"). The index change
        /// raises comboBox_Changed, which checks the theme and notifies again.
        /// </summary>
        private void colorPickerBackground_ColorChanged(object sender, EventArgs e)
        {
            SetChartThemeDropdownToCustom();
            ValueChanged();
            if (DefaultSelectedBackgroundColor != colorPicker_BackgroundColor.ddlLabelSelectedColor.BackColor)
            {
                bool isDark = colorPicker_BackgroundColor.ddlLabelSelectedColor.BackColor.IsDark();
                if (isDark)
                {
                    if (comboBox_ColorStyle.SelectedIndex != 0)
                    {
                        comboBox_ColorStyle.SelectedIndex = 0;
                    }
                }
                else
                {
                    if (comboBox_ColorStyle.SelectedIndex != 1)
                    {
                        comboBox_ColorStyle.SelectedIndex = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Shared by every picker except the background one, and by the five comparison symbol
        /// controls.
        /// </summary>
        private void colorPicker_ColorChanged(object sender, EventArgs e)
        {
            SetChartThemeDropdownToCustom();
            ValueChanged();
        }

        private void chkUseGradientAreaColor_CheckedChanged(object sender, EventArgs e)
        {
            SetChartThemeDropdownToCustom();
            ValueChanged();
        }

        /// <summary>
        /// Expanding or collapsing changes how much room the picker takes, so the buttons, form
        /// height and on-screen position are recomputed.
        /// </summary>
        private void colorPicker_OnExpand(object sender, EventArgs e)
        {
            SetButtonsLocation();
        }

        private void colorPicker_OnCollapse(object sender, EventArgs e)
        {
            SetButtonsLocation();
        }

        /// <summary>
        /// Wired to both Scroll and MouseUp, so releasing the mouse on the slider also notifies.
        /// </summary>
        private void sliderLineWidth_ValueChanged(object sender, EventArgs e)
        {
            SetChartThemeDropdownToCustom();
            ValueChanged();
        }

        private void sliderComparisonLineWidth_ValueChanged(object sender, EventArgs e)
        {
            SetChartThemeDropdownToCustom();
            ValueChanged();
        }

        /// <summary>
        /// Copies the slider value into the text box. That raises textboxWatermark_TextChanged,
        /// which sets the same value back and notifies, so one slider move reaches ValueChanged
        /// twice.
        /// </summary>
        private void sliderWatermark_ValueChanged(object sender, EventArgs e)
        {
            this.textBoxWatermark.Text = this.slider_WatermarkOpacity.Value.ToString();
            SetChartThemeDropdownToCustom();
            ValueChanged();
        }

        /// <summary>
        /// Accepts only whole numbers within the slider range of 0 to 100. For example, "45" moves
        /// the slider to 45, while "150", "4a" or an empty box leave the slider and the theme
        /// unchanged.
        /// </summary>
        private void textboxWatermark_TextChanged(object sender, EventArgs e)
        {
            var output = 0;
            var converted = int.TryParse(textBoxWatermark.Text, out output);
            if (converted && output >= slider_WatermarkOpacity.Minimum && output <= slider_WatermarkOpacity.Maximum)
            {
                this.slider_WatermarkOpacity.Value = output;
                SetChartThemeDropdownToCustom();
                ValueChanged();
            }
        }

        /// <summary>
        /// Reset touches only the Comparisons tab state plus the chart style restored for Price
        /// mode.
        /// </summary>
        private void linkLbl_ResetClick(object sender, EventArgs e)
        {
            ClearComparisonSymbolControls();
        }

        /// <summary>
        /// A chart type missing from ChartTypeColorMode counts as not one-color and selects "Open
        /// vs Close". Setting the index raises comboBoxColorOn_Changed when the index actually
        /// changes.
        /// </summary>
        private void HandleColorModeValue()
        {
            if (!ChartTypeColorMode.TryGetValue(ChartType, out var value))
            {
                value = false;
            }
            this.comboBox_ColorOn.SelectedIndex = value == true ? 1 : 0;
            SetChartThemeDropdownToCustom();
        }

        /// <summary>
        /// Without a stored width, Line starts at 2 and every other type at 1. Maximum is reset to
        /// 7 before the value is set, because HandleLineWidthEnabled may have lowered it to 4 for
        /// HLC or OHLC. For example, leaving OHLC for Line with a stored width of 6 needs the full
        /// range restored first.
        /// </summary>
        private void HandleLineWidthValue()
        {
            if (!ChartTypeLineWidth.TryGetValue(ChartType, out var value))
            {
                value = ChartType == TIChartType.Line ? 2 : 1;
            }
            slider_LineWidth.Maximum = 7;
            slider_LineWidth.Value = value;
            SetChartThemeDropdownToCustom();
        }

        /// <summary>
        /// Chart types without a stored line color fall back to this fixed ARGB value.
        /// </summary>
        private void HandleLineColorValue()
        {
            if (!ChartTypeLineColor.TryGetValue(ChartType, out var value))
            {
                value = System.Drawing.Color.FromArgb(255, 0, 91, 129);
            }
            colorPicker_LineColor.ddlLabelSelectedColor.BackColor = value;
            colorPicker_LineColor.SetColorSliderColor(value);
            SetChartThemeDropdownToCustom();
        }

        /// <summary>
        /// Returns early when the picker's Enabled already matches the checkbox, so ToggleEnabled
        /// runs only on a real change. Unchecking also collapses an open gradient picker.
        /// </summary>
        private void HandleGradientColorEnabled()
        {
            if (colorPicker_GradientColor.Enabled == chkGradientColor.Checked)
            {
                return;
            }
            colorPicker_GradientColor.Enabled = chkGradientColor.Checked;
            colorPicker_GradientColor.ToggleEnabled();
            if (!chkGradientColor.Checked && colorPicker_GradientColor.IsExpanded)
            {
                colorPicker_GradientColor.Collapse(true);
            }
            SetChartThemeDropdownToCustom();
        }

        /// <summary>
        /// Same guard as HandleGradientColorEnabled but without the theme check; prior day close is
        /// not among the values ShouldSelectedCustomThemeDropDown compares.
        /// </summary>
        private void HandlePriorDayCloseColorEnabled()
        {
            if (colorPicker_DisplayPriorDayClose.Enabled == chkDisplayPriorDayClose.Checked)
            {
                return;
            }
            colorPicker_DisplayPriorDayClose.Enabled = chkDisplayPriorDayClose.Checked;
            colorPicker_DisplayPriorDayClose.ToggleEnabled();
            if (!chkDisplayPriorDayClose.Checked && colorPicker_DisplayPriorDayClose.IsExpanded)
            {
                colorPicker_DisplayPriorDayClose.Collapse(true);
            }
        }

        /// <summary>
        /// The line color picker and its label are enabled only in One Color mode. There is no
        /// early-return guard here, so ToggleEnabled runs on every call.
        /// </summary>
        private void HandleLineColorEnabled()
        {
            var value = this.IsOneColorMode;
            colorPicker_LineColor.Enabled = value;
            lbl_LineColor.Enabled = value;
            colorPicker_LineColor.ToggleEnabled();

            if (!this.IsOneColorMode && colorPicker_LineColor.IsExpanded)
            {
                colorPicker_LineColor.Collapse(true);
            }

            SetChartThemeDropdownToCustom();
        }

        /// <summary>
        /// Shows the gradient area checkbox only for Area charts in One Color mode, then restacks
        /// the Style tab rows below it 3 pixels apart. With the checkbox at Y 142 and height 18,
        /// the divider goes to 163 when the checkbox is shown and to 142 when hidden; prior day
        /// close, the second divider and the scale type row follow from that divider's bottom. The
        /// line color picker lists the checkbox only while it is visible.
        /// </summary>
        private void HandleGredientAreaCheckBoxEnabled()
        {
            var isAreaOneColorMode = ChartType == TIChartType.Area && this.IsOneColorMode;
            var space = 3;
            chkUseGradientAreaColor.Visible = isAreaOneColorMode;

            if (isAreaOneColorMode)
            {
                lblDivider6.Location = new Point(6, chkUseGradientAreaColor.Bottom + space);
                colorPicker_LineColor.ControlsToToHideOrShow = new List<Control>() { lblDivider6, lblDivider7, chkDisplayPriorDayClose, chkUseGradientAreaColor, colorPicker_DisplayPriorDayClose };
            }
            else
            {
                lblDivider6.Location = new Point(6, chkUseGradientAreaColor.Top);
                colorPicker_LineColor.ControlsToToHideOrShow = new List<Control>() { lblDivider6, lblDivider7, chkDisplayPriorDayClose, colorPicker_DisplayPriorDayClose };
            }
            chkDisplayPriorDayClose.Location = new Point(11, lblDivider6.Bottom + space);
            colorPicker_DisplayPriorDayClose.Location = new Point(2, lblDivider6.Bottom + space);
            lblDivider7.Location = new Point(10, colorPicker_DisplayPriorDayClose.Bottom + space);

            lbl_ScaleType.Location = new Point(8, lblDivider7.Bottom + space);
            radio_Logarithmic.Location = new Point(193, radio_Linear.Bottom + space);
            radio_Linear.Location = new Point(192, lblDivider7.Bottom + space);
            SetChartThemeDropdownToCustom();
        }

        /// <summary>
        /// Width applies only to Line, Area, HLC and OHLC; CandleStick and Bar disable the slider.
        /// HLC and OHLC are capped at 4 with the value clamped first, so a width of 6 becomes 4.
        /// Other types get back the full range of 7.
        /// </summary>
        private void HandleLineWidthEnabled()
        {
            var value = ChartType == TIChartType.Line
                    || ChartType == TIChartType.Area
                    || ChartType == TIChartType.HLC
                    || ChartType == TIChartType.OHLC;
            this.slider_LineWidth.Enabled = value;
            lbl_LineWidth.Enabled = value;
            if (ChartType == TIChartType.OHLC || ChartType == TIChartType.HLC)
            {
                if (slider_LineWidth.Value > 4)
                {
                    slider_LineWidth.Value = 4;
                }
                slider_LineWidth.Maximum = 4;
            }
            else
            {
                slider_LineWidth.Maximum = 7;
            }
            SetChartThemeDropdownToCustom();
        }

        /// <summary>
        /// Raises OnPropertyChanged if anything subscribed. During construction no subscriber can
        /// exist yet, so nothing happens then.
        /// </summary>
        private void ValueChanged()
        {
            this.OnPropertyChanged?.Invoke(this);
        }

        /// <summary>
        /// Raised only after a theme is saved as the default layout.
        /// </summary>
        private void SaveAsDefaultLayoutRequested()
        {
            this.OnSaveAsDefaultLayoutRequested?.Invoke(this);
        }

        /// <summary>
        /// Runs after most edits. It does nothing until setup is complete, or when the selected
        /// entry has no theme model or main layout; that includes the custom entry when no theme
        /// carries its DropDownValue. Otherwise, when the controls no longer match the theme, it
        /// rebuilds the list with the custom entry selected.
        /// </summary>
        private void SetChartThemeDropdownToCustom()
        {
            if (!UpdatingMainChartThemesCompleted) { return; }
            var selectedTheme = this.GetSelectedChartThemesModel();

            if (selectedTheme == null || selectedTheme.Value == null || selectedTheme.Value.MainChartStyleLayout == null) { return; }

            if (ShouldSelectedCustomThemeDropDown(selectedTheme))
            {
                SetChartThemeDropdownOptions(true, ChartThemesHelper.CustomLayoutDropdownValue);
            }
        }

        /// <summary>
        /// Returns true when any compared value differs from the theme's main layout: the two
        /// gradient checkboxes, watermark opacity and style, and nine colors. Colors are compared
        /// with ToArgb, so a named color and an ARGB color with the same channels count as equal.
        /// Chart type, line width and color mode are not compared. For example, moving opacity from
        /// a theme's 34 to 40 returns true.
        /// </summary>
        private bool ShouldSelectedCustomThemeDropDown(ChartThemesModel model)
        {
            if (model == null || model.Value == null || model.Value.MainChartStyleLayout == null) { return true; }

            var result = this.chkGradientColor.Checked == model.Value.MainChartStyleLayout.ColorPickerIsGradientChecked;
            result = result && this.chkUseGradientAreaColor.Checked == model.Value.MainChartStyleLayout.ColorPickerIsGradientAreaColorChecked;
            result = result && this.WatermarkOpacity == model.Value.MainChartStyleLayout.WatermarkOpacity;
            result = result && this.comboBox_ColorStyle.SelectedIndex == (model.Value.MainChartStyleLayout.IsWatermarkDarkTheme == true ? 1 : 0);
            result = result && this.comboBox_ColorStyle.SelectedIndex == (model.Value.MainChartStyleLayout.IsWatermarkDarkTheme == true ? 1 : 0);

            result = result && this.colorPicker_BackgroundColor.ddlLabelSelectedColor.BackColor.ToArgb() == model.Value.MainChartStyleLayout.SelectedChartBackgroundColor.ToArgb();
            result = result && this.colorPicker_GradientColor.ddlLabelSelectedColor.BackColor.ToArgb() == model.Value.MainChartStyleLayout.SelectedChartGradientColor.ToArgb();
            result = result && this.colorPicker_PriceTextColor.ddlLabelSelectedColor.BackColor.ToArgb() == model.Value.MainChartStyleLayout.SelectedPriceTextColor.ToArgb();
            result = result && this.colorPicker_DateTextColor.ddlLabelSelectedColor.BackColor.ToArgb() == model.Value.MainChartStyleLayout.SelectedDateTextColor.ToArgb();
            result = result && this.colorPicker_UpCandleColor.ddlLabelSelectedColor.BackColor.ToArgb() == model.Value.MainChartStyleLayout.SelectedUpCandleColor.ToArgb();
            result = result && this.colorPicker_DownCandleColor.ddlLabelSelectedColor.BackColor.ToArgb() == model.Value.MainChartStyleLayout.SelectedDownCandleColor.ToArgb();
            result = result && this.colorPicker_OutlineWickColor.ddlLabelSelectedColor.BackColor.ToArgb() == model.Value.MainChartStyleLayout.SelectedOutlineWickColor.ToArgb();
            result = result && this.colorPicker_StatusLineTextColor.ddlLabelSelectedColor.BackColor.ToArgb() == model.Value.MainChartStyleLayout.SelectedStatusLineTextColor.ToArgb();
            result = result && this.colorPicker_LineColor.ddlLabelSelectedColor.BackColor.ToArgb() == model.Value.MainChartStyleLayout.SelectedLineColor.ToArgb();

            return !result;
        }

        /// <summary>
        /// Decides which theme link shows. When the custom entry is selected and still last in the
        /// list, Save is enabled and shown. Otherwise Save is disabled, a leftover custom entry is
        /// dropped by rebinding with the current value kept selected, and Delete replaces Save for
        /// user-defined themes.
        /// </summary>
        private void HandleChartThemeDropdown()
        {
            //If user if changing between themes, disable the prompt to save custom theme link label
            if (!UpdatingMainChartThemesCompleted) { return; }

            var options = this.comboBox_ChartThemes.Items.OfType<KeyValuePair<string, string>>().ToList();

            if (this.SelectedChartThemeValue == ChartThemesHelper.CustomLayoutDropdownValue && options.Count > 0)
            {
                //When a user changes the style in the dialog when the theme is set to something else than the custom option set
                var lastElement = options.LastOrDefault();
                if (lastElement.Value.EqualsIgnoreCase(ChartThemesHelper.CustomLayoutDropdownValue))
                {
                    this.linkLbl_SaveTheme.Enabled = true;
                    this.linkLbl_SaveTheme.Visible = true;
                    this.linkLbl_DeleteTheme.Visible = false;
                    return;
                }
            }

            this.linkLbl_SaveTheme.Enabled = false;
            if (options.Count > 0)
            {
                var lastElement = options.LastOrDefault();
                if (lastElement.Value.EqualsIgnoreCase(ChartThemesHelper.CustomLayoutDropdownValue))
                {
                    SetChartThemeDropdownOptions(false, this.SelectedChartThemeValue);
                }
            }

            var currentTheme = GetSelectedChartThemesModel();
            if (currentTheme != null && currentTheme.IsUserDefined)
            {
                linkLbl_DeleteTheme.Visible = true;
                linkLbl_SaveTheme.Visible = false;
            }
            else
            {
                linkLbl_DeleteTheme.Visible = false;
                linkLbl_SaveTheme.Visible = true;
            }
        }
        /// <summary>
        /// Sets visibility only, by selected tab and theme. Both links are hidden on Comparisons,
        /// Save shows for the custom or default entry, and Delete shows for any other theme. Save's
        /// Enabled state is left to HandleChartThemeDropdown.
        /// </summary>
        private void ToggleThemeActionsLinkLabels()
        {
            if(tabControl.SelectedTab == tabComparisons)
            {
                this.linkLbl_DeleteTheme.Visible = false;
                this.linkLbl_SaveTheme.Visible = false;
            }
            else if (this.SelectedChartThemeValue.EqualsIgnoreCase(ChartThemesHelper.CustomLayoutDropdownValue)
                || this.SelectedChartThemeValue.EqualsIgnoreCase(ChartThemesHelper.DefaultLayoutDropdownValue))
            {
                this.linkLbl_SaveTheme.Visible = true;
                this.linkLbl_DeleteTheme.Visible = false;
            }
            else
            {
                this.linkLbl_SaveTheme.Visible = false;
                this.linkLbl_DeleteTheme.Visible = true;
            }
        }

        /// <summary>
        /// Saves the current main-chart values as a user-defined theme under the name typed into
        /// AddThemeMessageBox. An empty name, or cancelling the box, does nothing.
        /// </summary>
        private void linkLbl_SaveThemeClick(object sender, EventArgs e)
        {
            var addThemeMessageBox = new AddThemeMessageBox();
            if (addThemeMessageBox.ShowDialog() == DialogResult.OK)
            {
                var key = addThemeMessageBox.ThemeName;
                if (String.IsNullOrEmpty(key))
                {
                    return;
                }
                // The dropdown value prefixes the session user name with an underscore. A theme
                // named Night is therefore listed by key "Night" and matched by its prefixed
                // value.
                var custonThemeName = $"{TIUserSession.UserName}_{key}";

                var currentUserDefinedThemes = this.ChartThemes.Where(x => x.IsUserDefined).ToList();

                // Captures exactly the fields ShouldSelectedCustomThemeDropDown compares, so the
                // new theme matches the controls right after saving.
                var model = new LayoutChartStyleModel
                {
                    ColorPickerIsGradientAreaColorChecked = this.IsGradientAreaColorChecked,
                    ColorPickerIsGradientChecked = this.IsGradientChecked,
                    SelectedChartBackgroundColor = this.BackgroundSelectedColor,
                    SelectedChartGradientColor = this.GradientSelectedColor,
                    IsWatermarkDarkTheme = this.IsWatermarkDarkTheme,
                    SelectedDateTextColor = this.DateTextSelectedColor,
                    SelectedPriceTextColor = this.PriceTextSelectedColor,
                    SelectedDownCandleColor = this.DownCandleSelectedColor,
                    SelectedOutlineWickColor = this.OutlineWickSelectedColor,
                    SelectedStatusLineTextColor = this.StatusLineTextSelectedColor,
                    SelectedUpCandleColor = this.UpCandleSelectedColor,
                    SelectedLineColor = this.LineSelectedColor,
                    WatermarkOpacity = this.WatermarkOpacity
                };
                var newMainChartTheme = new ChartThemesModel
                {
                    IsUserDefined = true,
                    Key = key,
                    DropDownValue = custonThemeName,
                    Value = new ChartThemeModel
                    {
                        MainChartStyleLayout = model
                    }
                };

                // When the config has a SelectedPIPChartStyle, that layout keeps its own gradient
                // settings, gradient color and line color. It takes background, text, candle and
                // watermark values from the dialog.
                if (ConfigsModel.SelectedPIPChartStyle != null)
                {
                    newMainChartTheme.Value.PipChartStyleLayout = new LayoutChartStyleModel
                    {
                        ColorPickerIsGradientAreaColorChecked = ConfigsModel.SelectedPIPChartStyle.ColorPickerIsGradientAreaColorChecked,
                        ColorPickerIsGradientChecked = ConfigsModel.SelectedPIPChartStyle.ColorPickerIsGradientChecked,
                        SelectedChartBackgroundColor = this.BackgroundSelectedColor,
                        SelectedChartGradientColor = ConfigsModel.SelectedPIPChartStyle.SelectedChartGradientColor,
                        IsWatermarkDarkTheme = this.IsWatermarkDarkTheme,
                        SelectedDateTextColor = this.DateTextSelectedColor,
                        SelectedPriceTextColor = this.PriceTextSelectedColor,
                        SelectedDownCandleColor = this.DownCandleSelectedColor,
                        SelectedOutlineWickColor = this.OutlineWickSelectedColor,
                        SelectedStatusLineTextColor = this.StatusLineTextSelectedColor,
                        SelectedUpCandleColor = this.UpCandleSelectedColor,
                        SelectedLineColor = ConfigsModel.SelectedPIPChartStyle.SelectedLineColor,
                        WatermarkOpacity = this.WatermarkOpacity
                    };
                }

                // A user theme with the same key, ignoring case, is replaced at its position in
                // both lists. A new theme goes first among user themes and at index 1 of
                // ChartThemes, right after the first entry, so ChartThemes needs at least one
                // entry.
                var existingTheme = currentUserDefinedThemes.FindIndex(x => x.Key.EqualsIgnoreCase(key));
                if (existingTheme > -1)
                {
                    var chartThemeIndex = ChartThemes.IndexOf(currentUserDefinedThemes[existingTheme]);
                    if (chartThemeIndex > -1)
                    {
                        ChartThemes[chartThemeIndex] = newMainChartTheme;
                    }
                    currentUserDefinedThemes[existingTheme] = newMainChartTheme;
                }
                else
                {
                    currentUserDefinedThemes.Insert(0, newMainChartTheme);
                    ChartThemes.Insert(1, newMainChartTheme);
                }

                // Only the user-defined themes are passed to ChartThemesHelper for saving.
                ChartThemesHelper.SaveUserDefinedThemes(currentUserDefinedThemes);

                // Saving as default also overwrites the main layout of the theme flagged
                // IsDefault, selects the Default entry and raises OnSaveAsDefaultLayoutRequested.
                // Otherwise the new theme is selected by its dropdown value.
                if (addThemeMessageBox.UseAsDefaultLayout)
                {
                    var existingDefaultTheme = this.ChartThemes.FirstOrDefault(x => x.IsDefault);
                    if (existingDefaultTheme != null)
                    {
                        if (existingDefaultTheme.Value != null)
                        {
                            existingDefaultTheme.Value.MainChartStyleLayout = model;
                        }
                    }
                    // Make sure to select the Default layout
                    this.SetChartThemeDropdownOptions(false, ChartThemesHelper.DefaultLayoutDropdownValue);

                    // save the theme as the new default
                    SaveAsDefaultLayoutRequested();
                }
                else
                {
                    this.SetChartThemeDropdownOptions(false, custonThemeName);
                }
            }
        }

        /// <summary>
        /// After a Yes, removes the selected theme and passes the remaining user-defined themes to
        /// ChartThemesHelper. It then rebinds the list without the custom entry and records the
        /// Default entry as selected in the config.
        /// </summary>
        private void linkLbl_DeleteThemeClick(object sender, EventArgs e)
        {
            var chartTheme = GetSelectedChartThemesModel();

            // The prompt shows the theme's Key, which is the name as typed when it was saved.
            var dialogResult = MessageBox.Show($"Are you sure you want to delete your \"{chartTheme.Key}\" custom theme?", "Delete Theme", MessageBoxButtons.YesNo);
            if (dialogResult == DialogResult.Yes)
            {
                ChartThemes.Remove(chartTheme);
                ChartThemesHelper.SaveUserDefinedThemes(this.ChartThemes.Where(x => x.IsUserDefined).ToList());
                this.comboBox_ChartThemes.SelectedIndex = 0;
                this.SetChartThemeDropdownOptions(false, null);
                ConfigsModel.SelectedChartThemeValue = ChartThemesHelper.DefaultLayoutDropdownValue;
            }
        }

        /// <summary>
        /// Matches the selected dropdown value exactly, case included, against each theme's
        /// DropDownValue. Returns null when none matches.
        /// </summary>
        public ChartThemesModel GetSelectedChartThemesModel()
        {
            return ChartThemes.FirstOrDefault(x => x.DropDownValue == this.SelectedChartThemeValue);
        }

        /// <summary>
        /// Keeps the form on screen while a picker is expanded. With nothing expanded, it goes back
        /// to the top saved before expanding. When an expanded picker pushes the bottom past the
        /// working area, it moves the form up. If the form is taller than the working area, it fits
        /// the form, tab control and expanded picker to that area and turns on vertical scrolling.
        /// </summary>
        private void setWindowsLocation()
        {
            Rectangle workingRectangle = Screen.GetWorkingArea(this);
            // Covers the first call from the constructor, before the pickers list exists.
            if (ColorPickers == null)
            {
                this.StartPosition = FormStartPosition.CenterParent;
                return;
            }
            if (!_isAnyPickerExpanded)
            {
                this.StartPosition = FormStartPosition.CenterParent;
                // A saved top of 0 is treated as nothing saved, so a form that sat at Y 0 is not
                // moved back.
                if ((Location.Y != originalLocation.Y) && originalLocation.Y != 0)
                {
                    Top = originalLocation.Y; //return to the place before expanding
                }
            }
            else if (Bottom > workingRectangle.Bottom)
            {
                originalLocation.Y = Top; //save the location before expanding
                this.StartPosition = FormStartPosition.Manual;
                // Example with a working area from 0 to 1040: a form 900 pixels high whose bottom
                // sits at 1100 moves to Top 140. A form 1200 pixels high goes to Top 0 with height
                // 1040.
                if (Height < workingRectangle.Height)
                {
                    Top = workingRectangle.Bottom - Height;
                }
                else
                {
                    Top = workingRectangle.Top;
                    Size = new Size(Width, workingRectangle.Height);
                    ColorPickerDropdownControl expandedControl = _getExpandedColorPiker();
                    if (expandedControl != null)
                    {
                        // Continuing that example for a picker at Y 35 on a tab control at Y 6:
                        // panel height is 1040 - 35 - 150 = 855 and tab height is 1040 - 6 - 100 =
                        // 934. The buttons then land at Y 949 and the links at Y 954.
                        expandedControl.ColorPickerMainPanelHeigth = workingRectangle.Bottom - expandedControl.Location.Y - 150;
                        tabControl.Height = workingRectangle.Bottom - tabControl.Top - 100;
                        expandedControl.EnableVerticalScroll(true);
                    }
                    else
                    {
                        ComparisonSymbolChartStyleControl expandedCompaisionSymbolControl = _getExpandedCompaisionSymbol();
                        if (expandedCompaisionSymbolControl != null)
                        {
                            expandedCompaisionSymbolControl.ColorPicker.ColorPickerMainPanelHeigth = workingRectangle.Bottom - expandedCompaisionSymbolControl.Location.Y - 150;
                            tabControl.Height = workingRectangle.Bottom - tabControl.Top - 100;
                            expandedCompaisionSymbolControl.ColorPicker.EnableVerticalScroll(true);
                        }
                    }
                    linkLbl_SaveTheme.Location = new Point(DefaultSaveThemeButtonLocation.X, tabControl.Height + 20);
                    linkLbl_DeleteTheme.Location = new Point(DefaultSaveThemeButtonLocation.X, tabControl.Height + 20);
                    btnApply.Location = new Point(DefaultApplyButtonLocation.X, tabControl.Height + 15);
                    btnCancel.Location = new Point(DefaultCancelButtonLocation.X, tabControl.Height + 15);
                }

            }
        }

        /// <summary>
        /// Finds the first expanded picker in a fixed order: candle and line pickers, then the
        /// comparison symbols from 5 down to 1, then the text, gradient and background pickers. It
        /// takes that picker's bottom edge and sizes the form, tab control and buttons from it.
        /// With nothing expanded it restores the defaults captured in the constructor, and it ends
        /// with setWindowsLocation so the resized form stays on screen.
        /// </summary>
        private void SetButtonsLocation()
        {
            int lowestHeaderCoordiate = 0;
            if (colorPicker_OutlineWickColor.IsExpanded == true)
            {
                lowestHeaderCoordiate = colorPicker_OutlineWickColor.Top;
                lowestHeaderCoordiate += colorPicker_OutlineWickColor.Height;
                colorPicker_OutlineWickColor.ColorPickerMainPanelHeigth = colorPicker_OutlineWickColor.Height;
            }
            else if (colorPicker_DownCandleColor.IsExpanded == true)
            {
                lowestHeaderCoordiate = colorPicker_DownCandleColor.Top;
                lowestHeaderCoordiate += colorPicker_DownCandleColor.Height;
                colorPicker_DownCandleColor.ColorPickerMainPanelHeigth = colorPicker_DownCandleColor.Height;
            }
            else if (colorPicker_UpCandleColor.IsExpanded == true)
            {
                lowestHeaderCoordiate = colorPicker_UpCandleColor.Top;
                lowestHeaderCoordiate += colorPicker_UpCandleColor.Height;
                colorPicker_UpCandleColor.ColorPickerMainPanelHeigth = colorPicker_UpCandleColor.Height;
            }
            else if (colorPicker_DisplayPriorDayClose.IsExpanded == true)
            {
                lowestHeaderCoordiate = colorPicker_DisplayPriorDayClose.Top;
                lowestHeaderCoordiate += colorPicker_DisplayPriorDayClose.Height;
                colorPicker_DisplayPriorDayClose.ColorPickerMainPanelHeigth = colorPicker_DisplayPriorDayClose.Height;
            }
            else if (colorPicker_LineColor.IsExpanded == true)
            {
                lowestHeaderCoordiate = colorPicker_LineColor.Top;
                lowestHeaderCoordiate += colorPicker_LineColor.Height;
                colorPicker_LineColor.ColorPickerMainPanelHeigth = colorPicker_LineColor.Height;
            }
            else if (_addComparisonSymbolControl5.ColorPicker.IsExpanded == true)
            {
                // For comparison symbols, the bottom edge comes from the whole symbol control, not
                // from its inner picker.
                lowestHeaderCoordiate = _addComparisonSymbolControl5.Top;
                lowestHeaderCoordiate += _addComparisonSymbolControl5.Height;
                _addComparisonSymbolControl5.ColorPickerMainPanelHeigth = _addComparisonSymbolControl5.Height;
            }
            else if (_addComparisonSymbolControl4.ColorPicker.IsExpanded == true)
            {
                lowestHeaderCoordiate = _addComparisonSymbolControl4.Top;
                lowestHeaderCoordiate += _addComparisonSymbolControl4.Height;
                _addComparisonSymbolControl4.ColorPickerMainPanelHeigth = _addComparisonSymbolControl4.Height;
            }
            else if (_addComparisonSymbolControl3.ColorPicker.IsExpanded == true)
            {
                lowestHeaderCoordiate = _addComparisonSymbolControl3.Top;
                lowestHeaderCoordiate += _addComparisonSymbolControl3.Height;
                _addComparisonSymbolControl3.ColorPickerMainPanelHeigth = _addComparisonSymbolControl3.Height;
            }
            else if (_addComparisonSymbolControl2.ColorPicker.IsExpanded == true)
            {
                lowestHeaderCoordiate = _addComparisonSymbolControl2.Top;
                lowestHeaderCoordiate += _addComparisonSymbolControl2.Height;
                _addComparisonSymbolControl2.ColorPickerMainPanelHeigth = _addComparisonSymbolControl2.Height;
            }
            else if (_addComparisonSymbolControl1.ColorPicker.IsExpanded == true)
            {
                lowestHeaderCoordiate = _addComparisonSymbolControl1.Top;
                lowestHeaderCoordiate += _addComparisonSymbolControl1.Height;
                _addComparisonSymbolControl1.ColorPickerMainPanelHeigth = _addComparisonSymbolControl1.Height;
            }
            else if (colorPicker_StatusLineTextColor.IsExpanded == true)
            {
                lowestHeaderCoordiate = colorPicker_StatusLineTextColor.Top;
                lowestHeaderCoordiate += colorPicker_StatusLineTextColor.Height;
                colorPicker_StatusLineTextColor.ColorPickerMainPanelHeigth = colorPicker_StatusLineTextColor.Height;
            }
            else if (colorPicker_DateTextColor.IsExpanded == true)
            {
                lowestHeaderCoordiate = colorPicker_DateTextColor.Top;
                lowestHeaderCoordiate += colorPicker_DateTextColor.Height;
                colorPicker_DateTextColor.ColorPickerMainPanelHeigth = colorPicker_DateTextColor.Height;
            }
            else if (colorPicker_PriceTextColor.IsExpanded == true)
            {
                lowestHeaderCoordiate = colorPicker_PriceTextColor.Top;
                lowestHeaderCoordiate += colorPicker_PriceTextColor.Height;
                colorPicker_PriceTextColor.ColorPickerMainPanelHeigth = colorPicker_PriceTextColor.Height;
            }
            else if (colorPicker_GradientColor.IsExpanded == true)
            {
                lowestHeaderCoordiate = colorPicker_GradientColor.Top;
                lowestHeaderCoordiate += colorPicker_GradientColor.Height;
                colorPicker_GradientColor.ColorPickerMainPanelHeigth = colorPicker_GradientColor.Height;
            }
            else if (colorPicker_BackgroundColor.IsExpanded == true)
            {
                lowestHeaderCoordiate = colorPicker_BackgroundColor.Top;
                lowestHeaderCoordiate += colorPicker_BackgroundColor.Height;
                colorPicker_BackgroundColor.ColorPickerMainPanelHeigth = colorPicker_BackgroundColor.Height;
            }
            // add 30 for the numbers at the top
            btnApply.Location = Point.Empty;
            // The buttons are parked at the origin and hidden while the layout changes, then shown
            // again at the end.
            btnCancel.Location = Point.Empty;
            btnApply.Visible = false;
            btnCancel.Visible = false;
            // For the outline wick picker at Top 218 with height 403: the bottom is 621, plus 30
            // gives 651. The links go to Y 681, the buttons to Y 674, the form height becomes 756
            // and the tab control height 661.
            if (lowestHeaderCoordiate > 0)
            {
                lowestHeaderCoordiate = lowestHeaderCoordiate + 30; // (selectedcolorbox heigh)
                linkLbl_SaveTheme.Location = new Point(DefaultSaveThemeButtonLocation.X, (lowestHeaderCoordiate + 30));
                linkLbl_DeleteTheme.Location = new Point(DefaultSaveThemeButtonLocation.X, (lowestHeaderCoordiate + 30));
                btnApply.Location = new Point(DefaultApplyButtonLocation.X, (lowestHeaderCoordiate + 23));
                btnCancel.Location = new Point(DefaultCancelButtonLocation.X, (lowestHeaderCoordiate + 23));
                Height = lowestHeaderCoordiate + 105;
                tabControl.Size = new Size(tabControl.Size.Width, lowestHeaderCoordiate + 10);
            }
            else
            {
                Height = DefaultHeight;
                tabControl.Size = new Size(tabControl.Size.Width, DefaultTabControlHeight);
                linkLbl_SaveTheme.Location = new Point(DefaultSaveThemeButtonLocation.X, DefaultSaveThemeButtonLocation.Y);
                linkLbl_DeleteTheme.Location = new Point(DefaultSaveThemeButtonLocation.X, DefaultSaveThemeButtonLocation.Y);
                btnApply.Location = new Point(DefaultApplyButtonLocation.X, DefaultApplyButtonLocation.Y);
                btnCancel.Location = new Point(DefaultCancelButtonLocation.X, DefaultCancelButtonLocation.Y);
            }
            btnApply.Visible = true;
            btnCancel.Visible = true;
            setWindowsLocation();
        }

        /// <summary>
        /// Enabling or disabling a symbol changes whether Percentage mode locks the chart style
        /// combo, so the compare mode logic runs again. This handler raises no change notification
        /// of its own.
        /// </summary>
        private void comparisonSymbol_OnCheckboxChanged(object sender, EventArgs e)
        {
            HandleCompareTypeValue();
        }

        public delegate void OnPropertyChange(object sender);
        public delegate void OnSaveAsDefaultLayoutRequest(object sender);
    }
}
