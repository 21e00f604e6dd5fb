/*
 * Runs a chart-style dialog with Style, Color / Grid and Comparisons tabs, whose public getters
 * read the current value straight off each control. The constructor takes per-chart-type
 * dictionaries and default comparison colors from the config model, fills empty colors with
 * defaults, seeds the controls, and then links each dropdown color picker to the controls laid out
 * below it and to its sibling pickers. Changing the chart style reloads the saved color mode, line
 * width and line color for that type, then works out again what is enabled and where the Style
 * tab's lower controls sit. Most edits end in ValueChanged, which raises OnPropertyChanged so a
 * listener can react before the dialog closes. Expanding or collapsing a picker, or switching
 * tabs, runs SetButtonsLocation, which resizes the form and tab control and moves the OK and
 * Cancel buttons to fit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.Charting.Controls.ColorHexagonPicker
{
    public partial class MultiColorPickerDialog : Form
    {
        /// <summary>
        /// These color getters return whatever the picker's selected-color label currently shows as
        /// its BackColor, so they reflect live edits rather than a snapshot taken when the dialog
        /// closes.
        /// </summary>
        public Color BackgroundSelectedColor => colorPicker_BackgroundColor.ddlLabelSelectedColor.BackColor;

        public Color GradientSelectedColor => colorPicker_GradientColor.ddlLabelSelectedColor.BackColor;

        public Color PriceTextSelectedColor => colorPicker_PriceTextColor.ddlLabelSelectedColor.BackColor;

        public Color DateTextSelectedColor => colorPicker_DateTextColor.ddlLabelSelectedColor.BackColor;

        public Color StatusLineTextSelectedColor => colorPicker_StatusLineTextColor.ddlLabelSelectedColor.BackColor;

        public Color UpCandleSelectedColor => colorPicker_UpCandleColor.ddlLabelSelectedColor.BackColor;

        public Color DownCandleSelectedColor => colorPicker_DownCandleColor.ddlLabelSelectedColor.BackColor;

        public Color OutlineWickSelectedColor => colorPicker_OutlineWickColor.ddlLabelSelectedColor.BackColor;

        public Color LineSelectedColor => colorPicker_LineColor.ddlLabelSelectedColor.BackColor;

        public Color DisplayPriorDayCloseSelectedColor => colorPicker_DisplayPriorDayClose.ddlLabelSelectedColor.BackColor;

        public bool IsGradientChecked => chkGradientColor.Checked;

        public bool IsGradientAreaColorChecked => chkUseGradientAreaColor.Checked;

        public bool IsDisplayPriorDayCloseChecked => chkDisplayPriorDayClose.Checked;

        /// <summary>
        /// Index 1 of the color-style combo is its second item, "Dark grey"; index 0, "Off white",
        /// or no selection gives false.
        /// </summary>
        public bool IsWatermarkDarkTheme => comboBox_ColorStyle.SelectedIndex == 1;

        /// <summary>
        /// Index 1 of the color-on combo is "One Color"; "Open vs Close" at index 0 gives false.
        /// </summary>
        public bool IsOneColorMode => comboBox_ColorOn.SelectedIndex == 1;

        /// <summary>
        /// The constructor checks the Linear radio and hides both radios, and nothing in this class
        /// checks the Logarithmic one, so in practice this reads false.
        /// </summary>
        public bool IsLogarithmicMode => radio_Logarithmic.Checked;

        /// <summary>
        /// The cast relies on the designer's item order (CandleStick, Line, Bar, Area, HLC, OHLC)
        /// matching the numeric values of TIChartType, so the combo items and the enum must be kept
        /// in step.
        /// </summary>
        public TIChartType ChartType => (TIChartType)comboBox_ChartStyle.SelectedIndex;

        /// <summary>
        /// Bounded by the slider's range, 1 to 7, or 1 to 4 while HLC or OHLC is selected.
        /// </summary>
        public int LineWidth => slider_LineWidth.Value;

        /// <summary>
        /// The slider's range is 0 to 100, so values outside it cannot be returned.
        /// </summary>
        public int WatermarkOpacity => slider_WatermarkOpacity.Value;

        /// <summary>
        /// Builds a new list on each call, always five entries in control order 1 to 5, whether or
        /// not a slot holds a symbol.
        /// </summary>
        public List<ComparisonSymbol.ComparisonSymbolModel> ComparisonSymbols => new List<ComparisonSymbol.ComparisonSymbolModel> { _addComparisonSymbolControl1.ComparisonSymbol, _addComparisonSymbolControl2.ComparisonSymbol, _addComparisonSymbolControl3.ComparisonSymbol, _addComparisonSymbolControl4.ComparisonSymbol, _addComparisonSymbolControl5.ComparisonSymbol };

        /// <summary>
        /// Every dropdown picker in the dialog, comparison pickers included; filled at the end of
        /// the constructor and used by tabControl_Changed to collapse them all.
        /// </summary>
        private List<ColorPickerDropdownControl> ColorPickers { get; set; }

        /// <summary>
        /// Per chart type, true means one-color mode; this reference comes from the config model
        /// and is only read here, with missing types treated as false.
        /// </summary>
        private Dictionary<TIChartType, bool> ChartTypeColorMode { get; set; } = new Dictionary<TIChartType, bool>();

        private Dictionary<TIChartType, int> ChartTypeLineWidth { get; set; } = new Dictionary<TIChartType, int>();

        /// <summary>
        /// Saved line or area color per chart type; types without an entry fall back to a fixed
        /// color in HandleLineColorValue.
        /// </summary>
        private Dictionary<TIChartType, Color> ChartTypeLineColor { get; set; } = new Dictionary<TIChartType, Color>();

        /// <summary>
        /// Built fresh on each access in the fixed order 1 to 5, so index i here matches index i in
        /// DefaultComparisonSymbolColors and in the config's symbol list.
        /// </summary>
        private List<ComparisonSymbol.ComparisonSymbolChartStyleControl> ComparisonSymbolControls => new List<ComparisonSymbol.ComparisonSymbolChartStyleControl> { _addComparisonSymbolControl1, _addComparisonSymbolControl2, _addComparisonSymbolControl3, _addComparisonSymbolControl4, _addComparisonSymbolControl5 };

        /// <summary>
        /// Indexed by comparison slot, so it must hold at least five colors: both the constructor
        /// and ClearComparisonSymbolControls read it for every slot.
        /// </summary>
        private List<Color> DefaultComparisonSymbolColors { get; set; } = new List<Color>();

        /// <summary>
        /// These layout values are captured in the constructor before any resize, and
        /// SetButtonsLocation restores them when no picker is expanded.
        /// </summary>
        private Point DefaultApplyButtonLocation;

        private Point DefaultCancelButtonLocation;

        private int DefaultHeight;

        private int DefaultTabControlHeight;

        public delegate void OnPropertyChange(object sender);

        /// <summary>
        /// Raised with this dialog as sender; no handler can be attached during construction, so
        /// changes raised from inside the constructor reach nobody.
        /// </summary>
        public event OnPropertyChange OnPropertyChanged;

        public MultiColorPickerDialog(MultiColorPickerDialogConfigModel configs)
        {
            // Must run first: every later step reads or writes controls that it creates, and it
            // attaches the change handlers that the setters below may fire.
            InitializeComponent();

            Icon = GuiEnvironment.DefaultIcon.Icon;
            // Overrides the designer's CenterScreen setting.
            StartPosition = FormStartPosition.CenterParent;

            // These are the caller's collection instances, not copies; the dialog only reads them.
            ChartTypeColorMode = configs.ChartTypeColorMode;
            ChartTypeLineWidth = configs.ChartTypeLineWidth;
            ChartTypeLineColor = configs.ChartTypeLineColor;
            DefaultComparisonSymbolColors = configs.DefaultComparisonSymbolColors;

            // Each color left as Color.Empty is replaced by its default before the pickers are
            // seeded, so no picker starts on an empty color.
            configs.BackgroundSelectedColor = configs.BackgroundSelectedColor == Color.Empty ? configs.DefaultColor : configs.BackgroundSelectedColor;
            configs.GradientSelectedColor = configs.GradientSelectedColor == Color.Empty ? configs.DefaultColor : configs.GradientSelectedColor;
            configs.PriceTextSelectedColor = configs.PriceTextSelectedColor == Color.Empty ? configs.DefaultTextColor : configs.PriceTextSelectedColor;
            configs.DateTextSelectedColor = configs.DateTextSelectedColor == Color.Empty ? configs.DefaultTextColor : configs.DateTextSelectedColor;
            configs.StatusLineTextSelectedColor = configs.StatusLineTextSelectedColor == Color.Empty ? configs.DefaultStatusLineTextColor : configs.StatusLineTextSelectedColor;
            configs.UpCandleSelectedColor = configs.UpCandleSelectedColor == Color.Empty ? configs.DefaultUpCandleColor : configs.UpCandleSelectedColor;
            configs.DownCandleSelectedColor = configs.DownCandleSelectedColor == Color.Empty ? configs.DefaultDownCandleColor : configs.DownCandleSelectedColor;
            configs.OutlineWickSelectedColor = configs.OutlineWickSelectedColor == Color.Empty ? configs.DefaultOutlineWickColor : configs.OutlineWickSelectedColor;
            configs.DisplayPriorDayCloseSelectedColor = configs.DisplayPriorDayCloseSelectedColor == Color.Empty ? configs.DefaultDisplayPriorDayCloseSelectedColor : configs.DisplayPriorDayCloseSelectedColor;

            // Setting Checked fires CheckedChanged only when the value differs from the designer's
            // unchecked state, which is why the Handle...Enabled methods are also called directly
            // below.
            chkGradientColor.Checked = configs.IsGradientChecked;
            chkUseGradientAreaColor.Checked = configs.IsGradientAreaColorChecked;
            chkDisplayPriorDayClose.Checked = configs.IsDisplayPriorDayCloseChecked;
            // Setting this from the initial -1 raises SelectedIndexChanged, which calls
            // ValueChanged while OnPropertyChanged still has no subscribers.
            comboBox_ColorStyle.SelectedIndex = configs.IsWatermarkDarkTheme ? 1 : 0;
            // This raises comboBoxChartType_Changed, which already loads the per-type values; the
            // explicit calls further down keep the result right even when no change event fires.
            comboBox_ChartStyle.SelectedIndex = (int)configs.ChartType;
            // Scale type is pinned to linear and its controls are hidden, so IsLogarithmicMode
            // stays false.
            radio_Linear.Checked = true;
            lbl_ScaleType.Visible = false;
            radio_Logarithmic.Visible = false;
            radio_Linear.Visible = false;
            // Captured while the form still has its designer size, before SetButtonsLocation can
            // move or resize anything.
            DefaultApplyButtonLocation = btnApply.Location;
            DefaultCancelButtonLocation = btnCancel.Location;
            DefaultHeight = Height;
            DefaultTabControlHeight = tabControl.Height;

            // Each picker gets the color twice: once on the visible label, which the public
            // getters read, and once on its slider through SetColorSliderColor.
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
            // While prior-day close is off, the picker shows the default color rather than the
            // stored one, although both were filled in above.
            colorPicker_DisplayPriorDayClose.ddlLabelSelectedColor.BackColor = configs.IsDisplayPriorDayCloseChecked ? configs.DisplayPriorDayCloseSelectedColor : configs.DefaultDisplayPriorDayCloseSelectedColor;
            colorPicker_DisplayPriorDayClose.SetColorSliderColor(configs.IsDisplayPriorDayCloseChecked ? configs.DisplayPriorDayCloseSelectedColor : configs.DefaultDisplayPriorDayCloseSelectedColor);

            // These load the per-chart-type color mode, line width and line color for the chart
            // type just selected; the width must be set before HandleLineWidthEnabled clamps it
            // for HLC or OHLC.
            HandleColorModeValue();
            HandleLineWidthValue();
            HandleLineColorValue();

            // Example: with gradient unchecked, the picker starts enabled by default, so
            // HandleGradientColorEnabled sees a mismatch, disables it and calls ToggleEnabled
            // once.
            HandleGradientColorEnabled();
            HandlePriorDayCloseColorEnabled();
            HandleLineColorEnabled();
            HandleLineWidthEnabled();

            // Each picker's hide list holds the controls placed below it on the same tab; the
            // background picker at the top therefore lists almost the whole Color / Grid tab,
            // while pickers lower down list fewer.
            colorPicker_BackgroundColor.ControlsToToHideOrShow = new List<Control> { colorPicker_GradientColor, chkGradientColor, lblDivider, lblPriceTextColor, colorPicker_PriceTextColor, lblDateTextColor, colorPicker_DateTextColor, lblStatusLineTextColor, colorPicker_StatusLineTextColor, lblDivider2, lblWatermarkColor, lblWatermarkOpacity, lblDivider4, slider_WatermarkOpacity, textBoxWatermark, lblDivider3, lbl_UpCadleColor, lbl_DownCandleColor, lbl_OutlineWickColor, comboBox_ColorStyle, colorPicker_OutlineWickColor, colorPicker_DownCandleColor, colorPicker_UpCandleColor };
            // Each picker is also given the other pickers on its tab.
            colorPicker_BackgroundColor.OtherColorPickerControl = new List<ColorPickerDropdownControl> { colorPicker_GradientColor, colorPicker_PriceTextColor, colorPicker_DateTextColor, colorPicker_StatusLineTextColor, colorPicker_OutlineWickColor, colorPicker_DownCandleColor, colorPicker_UpCandleColor };

            colorPicker_GradientColor.ControlsToToHideOrShow = new List<Control> { lblDivider, lblPriceTextColor, colorPicker_PriceTextColor, lblDateTextColor, colorPicker_DateTextColor, lblStatusLineTextColor, colorPicker_StatusLineTextColor, lblDivider2, lblWatermarkColor, lblWatermarkOpacity, lblDivider4, slider_WatermarkOpacity, textBoxWatermark, lblDivider3, lbl_UpCadleColor, lbl_DownCandleColor, lbl_OutlineWickColor, comboBox_ColorStyle, colorPicker_OutlineWickColor, colorPicker_DownCandleColor, colorPicker_UpCandleColor };
            colorPicker_GradientColor.OtherColorPickerControl = new List<ColorPickerDropdownControl> { colorPicker_BackgroundColor, colorPicker_PriceTextColor, colorPicker_DateTextColor, colorPicker_StatusLineTextColor, colorPicker_OutlineWickColor, colorPicker_DownCandleColor, colorPicker_UpCandleColor };

            colorPicker_PriceTextColor.ControlsToToHideOrShow = new List<Control> { lblDateTextColor, colorPicker_DateTextColor, lblDivider2, lblWatermarkColor, lblWatermarkOpacity, lblDivider4, lblStatusLineTextColor, colorPicker_StatusLineTextColor, slider_WatermarkOpacity, textBoxWatermark, lblDivider3, lbl_UpCadleColor, lbl_DownCandleColor, lbl_OutlineWickColor, comboBox_ColorStyle, colorPicker_OutlineWickColor, colorPicker_DownCandleColor, colorPicker_UpCandleColor };
            colorPicker_PriceTextColor.OtherColorPickerControl = new List<ColorPickerDropdownControl> { colorPicker_BackgroundColor, colorPicker_GradientColor, colorPicker_DateTextColor, colorPicker_StatusLineTextColor, colorPicker_OutlineWickColor, colorPicker_DownCandleColor, colorPicker_UpCandleColor };

            colorPicker_DateTextColor.ControlsToToHideOrShow = new List<Control> { lblDivider2, lblWatermarkColor, lblWatermarkOpacity, lblDivider4, slider_WatermarkOpacity, lblStatusLineTextColor, colorPicker_StatusLineTextColor, textBoxWatermark, lblDivider3, lbl_UpCadleColor, lbl_DownCandleColor, lbl_OutlineWickColor, comboBox_ColorStyle, colorPicker_OutlineWickColor, colorPicker_DownCandleColor, colorPicker_UpCandleColor };
            colorPicker_DateTextColor.OtherColorPickerControl = new List<ColorPickerDropdownControl> { colorPicker_BackgroundColor, colorPicker_GradientColor, colorPicker_PriceTextColor, colorPicker_StatusLineTextColor, colorPicker_OutlineWickColor, colorPicker_DownCandleColor, colorPicker_UpCandleColor };

            colorPicker_StatusLineTextColor.ControlsToToHideOrShow = new List<Control> { lblDivider2, lblWatermarkColor, lblWatermarkOpacity, lblDivider4, slider_WatermarkOpacity, textBoxWatermark, lblDivider3, lbl_UpCadleColor, lbl_DownCandleColor, lbl_OutlineWickColor, comboBox_ColorStyle, colorPicker_OutlineWickColor, colorPicker_DownCandleColor, colorPicker_UpCandleColor };
            colorPicker_StatusLineTextColor.OtherColorPickerControl = new List<ColorPickerDropdownControl> { colorPicker_BackgroundColor, colorPicker_GradientColor, colorPicker_PriceTextColor, colorPicker_DateTextColor, colorPicker_OutlineWickColor, colorPicker_DownCandleColor, colorPicker_UpCandleColor, colorPicker_OutlineWickColor, colorPicker_DownCandleColor, colorPicker_UpCandleColor };

            // The candle pickers list only the candle rows below them plus the watermark block,
            // because the text-color rows sit above them.
            colorPicker_UpCandleColor.ControlsToToHideOrShow = new List<Control> { lblDivider3, lblWatermarkColor, lblWatermarkOpacity, lblDivider4, slider_WatermarkOpacity, textBoxWatermark, lbl_DownCandleColor, lbl_OutlineWickColor, comboBox_ColorStyle, colorPicker_OutlineWickColor, colorPicker_DownCandleColor };
            colorPicker_UpCandleColor.OtherColorPickerControl = new List<ColorPickerDropdownControl> { colorPicker_BackgroundColor, colorPicker_GradientColor, colorPicker_PriceTextColor, colorPicker_DateTextColor, colorPicker_OutlineWickColor, colorPicker_DownCandleColor, colorPicker_StatusLineTextColor };

            colorPicker_DownCandleColor.ControlsToToHideOrShow = new List<Control> { lblDivider3, lblWatermarkColor, lblWatermarkOpacity, lblDivider4, slider_WatermarkOpacity, textBoxWatermark, lbl_OutlineWickColor, comboBox_ColorStyle, colorPicker_OutlineWickColor };
            colorPicker_DownCandleColor.OtherColorPickerControl = new List<ColorPickerDropdownControl> { colorPicker_BackgroundColor, colorPicker_GradientColor, colorPicker_PriceTextColor, colorPicker_DateTextColor, colorPicker_OutlineWickColor, colorPicker_UpCandleColor, colorPicker_StatusLineTextColor };

            colorPicker_OutlineWickColor.ControlsToToHideOrShow = new List<Control> { lblDivider3, lblWatermarkColor, lblWatermarkOpacity, lblDivider4, slider_WatermarkOpacity, comboBox_ColorStyle, textBoxWatermark };
            colorPicker_OutlineWickColor.OtherColorPickerControl = new List<ColorPickerDropdownControl> { colorPicker_BackgroundColor, colorPicker_GradientColor, colorPicker_PriceTextColor, colorPicker_DateTextColor, colorPicker_DownCandleColor, colorPicker_UpCandleColor, colorPicker_StatusLineTextColor, colorPicker_DisplayPriorDayClose, colorPicker_LineColor };

            colorPicker_LineColor.OtherColorPickerControl = new List<ColorPickerDropdownControl> { colorPicker_BackgroundColor, colorPicker_GradientColor, colorPicker_PriceTextColor, colorPicker_DateTextColor, colorPicker_DownCandleColor, colorPicker_UpCandleColor, colorPicker_StatusLineTextColor, colorPicker_DisplayPriorDayClose, colorPicker_OutlineWickColor };

            // Only the divider under it is listed; the scale-type controls below it are hidden
            // anyway.
            colorPicker_DisplayPriorDayClose.ControlsToToHideOrShow = new List<Control> { lblDivider7 };
            colorPicker_DisplayPriorDayClose.OtherColorPickerControl = new List<ColorPickerDropdownControl> { colorPicker_BackgroundColor, colorPicker_GradientColor, colorPicker_PriceTextColor, colorPicker_DateTextColor, colorPicker_DownCandleColor, colorPicker_UpCandleColor, colorPicker_StatusLineTextColor, colorPicker_LineColor, colorPicker_OutlineWickColor };

            // Comparison slots are stacked 36 pixels apart, so slot n hides slots n+1 to 5; slot 5
            // is last and keeps the designer's null hide list.
            _addComparisonSymbolControl1.ColorPicker.ControlsToToHideOrShow = new List<Control> { _addComparisonSymbolControl2, _addComparisonSymbolControl3, _addComparisonSymbolControl4, _addComparisonSymbolControl5 };
            _addComparisonSymbolControl1.ColorPicker.OtherColorPickerControl = new List<ColorPickerDropdownControl> { _addComparisonSymbolControl2.ColorPicker, _addComparisonSymbolControl3.ColorPicker, _addComparisonSymbolControl4.ColorPicker, _addComparisonSymbolControl5.ColorPicker };

            _addComparisonSymbolControl2.ColorPicker.ControlsToToHideOrShow = new List<Control> { _addComparisonSymbolControl3, _addComparisonSymbolControl4, _addComparisonSymbolControl5 };
            _addComparisonSymbolControl2.ColorPicker.OtherColorPickerControl = new List<ColorPickerDropdownControl> { _addComparisonSymbolControl1.ColorPicker, _addComparisonSymbolControl3.ColorPicker, _addComparisonSymbolControl4.ColorPicker, _addComparisonSymbolControl5.ColorPicker };

            _addComparisonSymbolControl3.ColorPicker.ControlsToToHideOrShow = new List<Control> { _addComparisonSymbolControl4, _addComparisonSymbolControl5 };
            _addComparisonSymbolControl3.ColorPicker.OtherColorPickerControl = new List<ColorPickerDropdownControl> { _addComparisonSymbolControl1.ColorPicker, _addComparisonSymbolControl2.ColorPicker, _addComparisonSymbolControl4.ColorPicker, _addComparisonSymbolControl5.ColorPicker };

            _addComparisonSymbolControl4.ColorPicker.ControlsToToHideOrShow = new List<Control> { _addComparisonSymbolControl5 };
            _addComparisonSymbolControl4.ColorPicker.OtherColorPickerControl = new List<ColorPickerDropdownControl> { _addComparisonSymbolControl1.ColorPicker, _addComparisonSymbolControl2.ColorPicker, _addComparisonSymbolControl3.ColorPicker, _addComparisonSymbolControl5.ColorPicker };

            _addComparisonSymbolControl5.ColorPicker.OtherColorPickerControl = new List<ColorPickerDropdownControl> { _addComparisonSymbolControl1.ColorPicker, _addComparisonSymbolControl2.ColorPicker, _addComparisonSymbolControl3.ColorPicker, _addComparisonSymbolControl4.ColorPicker };

            // Fifteen pickers: the ten on the Style and Color / Grid tabs plus the picker inside
            // each of the five comparison slots.
            ColorPickers = new List<ColorPickerDropdownControl> { colorPicker_BackgroundColor, colorPicker_GradientColor, colorPicker_PriceTextColor, colorPicker_DateTextColor, colorPicker_DownCandleColor, colorPicker_UpCandleColor, colorPicker_StatusLineTextColor, colorPicker_LineColor, colorPicker_OutlineWickColor, colorPicker_DisplayPriorDayClose, _addComparisonSymbolControl1.ColorPicker, _addComparisonSymbolControl2.ColorPicker, _addComparisonSymbolControl3.ColorPicker, _addComparisonSymbolControl4.ColorPicker, _addComparisonSymbolControl5.ColorPicker };

            // Without a saved opacity the designer's 34 stays; a saved value outside 0 to 100
            // would make the TrackBar setter throw ArgumentOutOfRangeException.
            if (configs.WatermarkOpacity.HasValue)
            {
                slider_WatermarkOpacity.Value = configs.WatermarkOpacity.Value;
                // Setting the text raises textboxWatermark_TextChanged, which writes the same
                // value back to the slider.
                textBoxWatermark.Text = configs.WatermarkOpacity.Value.ToString();
            }

            // Slots beyond the saved symbol count get only their default color; slots with a saved
            // model are restored from it.
            for (int i = 0; i < ComparisonSymbolControls.Count; i++)
            {
                var comparisonSymbolChartStyleControl = ComparisonSymbolControls[i];
                // Placeholders are numbered from 1, so slot index 0 reads "Symbol 1".
                comparisonSymbolChartStyleControl.SetPlaceholder("Symbol " + (i + 1));
                ComparisonSymbol.ComparisonSymbolModel comparisonSymbol;
                // Example: with two saved symbols, slots 0 and 1 load their models, and slots 2 to
                // 4 take DefaultComparisonSymbolColors[2] to [4].
                if (configs.ComparisonSymbols.Count <= i)
                {
                    var color = DefaultComparisonSymbolColors[i];
                    comparisonSymbolChartStyleControl.ColorPicker.ddlLabelSelectedColor.BackColor = color;
                    comparisonSymbolChartStyleControl.ColorPicker.SetColorSliderColor(color);
                }
                else
                {
                    comparisonSymbol = configs.ComparisonSymbols[i];
                    comparisonSymbolChartStyleControl.ColorPicker.ddlLabelSelectedColor.BackColor = comparisonSymbol.SelectedColor;
                    comparisonSymbolChartStyleControl.ColorPicker.SetColorSliderColor(comparisonSymbol.SelectedColor);
                    // A blank symbol is not pushed to the control, so the placeholder stays
                    // visible.
                    if (StringExtensions.HasValue(comparisonSymbol.Symbol))
                    {
                        comparisonSymbolChartStyleControl.SetTheSymbol(comparisonSymbol.Symbol);
                    }
                    comparisonSymbolChartStyleControl.SetEnable(comparisonSymbol.IsEnabled);
                    comparisonSymbolChartStyleControl.SetHasAlreadySelectedCheckbox(comparisonSymbol.HasAlreadySelectedCheckbox);
                }
            }
        }

        /// <summary>
        /// Backs the Reset link: returns every comparison slot to its default color, an empty
        /// symbol, disabled and unticked, and collapses its picker.
        /// </summary>
        private void ClearComparisonSymbolControls()
        {
            for (int i = 0; i < ComparisonSymbolControls.Count; i++)
            {
                var control = ComparisonSymbolControls[i];
                var color = DefaultComparisonSymbolColors[i];
                control.ColorPicker.ddlLabelSelectedColor.BackColor = color;
                control.ColorPicker.SetColorSliderColor(color);
                // Collapsing here keeps a reset slot's picker from staying open.
                control.ColorPicker.Collapse(true);
                control.SetTheSymbol(string.Empty);
                control.SetEnable(false);
                control.SetHasAlreadySelectedCheckbox(false);
            }
        }

        private void chkGradientColor_CheckedChanged(object sender, EventArgs e) => HandleGradientColorEnabled();

        private void chkDisplayPriorDayClose_CheckedChanged(object sender, EventArgs e) => HandlePriorDayCloseColorEnabled();

        /// <summary>
        /// Owner-draws the color-style combo as plain swatches with no text: the first item ("Off
        /// white") is drawn in WhiteSmoke and every other index, including -1 when nothing is
        /// selected, in DarkGray.
        /// </summary>
        private void comboBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            Graphics g = e.Graphics;
            Color backColor = Color.DarkGray;
            if (e.Index == 0)
            {
                backColor = Color.WhiteSmoke;
            }
            g.FillRectangle(new SolidBrush(backColor), e.Bounds);
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Owner-draws the chart-style and color-on combos as black text on white; DrawBackground
        /// is never called, so the selected item gets no highlight color, only the focus rectangle.
        /// </summary>
        private void comboBox_DrawWhiteBackgroundItem(object sender, DrawItemEventArgs e)
        {
            Brush brush = Brushes.Black;
            ComboBox comboBox = (ComboBox)sender;
            e.Graphics.FillRectangle(new SolidBrush(Color.White), e.Bounds);
            // Reads the item at e.Index, so it expects a valid index.
            e.Graphics.DrawString(comboBox.Items[e.Index].ToString(), e.Font, brush, e.Bounds, StringFormat.GenericDefault);
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Collapses every picker before relaying out, because SetButtonsLocation checks IsExpanded
        /// on all pickers regardless of tab, and a picker left open on a hidden tab would still
        /// keep the form enlarged.
        /// </summary>
        private void tabControl_Changed(object sender, EventArgs e)
        {
            foreach (var control in ColorPickers)
            {
                control.Collapse(true);
            }
            SetButtonsLocation();
        }

        private void radio_Changed(object sender, EventArgs e) => ValueChanged();

        /// <summary>
        /// Switching between "Open vs Close" and "One Color" changes whether the line color picker
        /// is usable and whether the Area gradient checkbox shows.
        /// </summary>
        private void comboBoxColorOn_Changed(object sender, EventArgs e)
        {
            HandleLineColorEnabled();
            HandleGredientAreaCheckBoxEnabled();
            ValueChanged();
        }

        /// <summary>
        /// The order matters: the per-type values are loaded first, with the slider maximum reset
        /// to 7, and only then does HandleLineWidthEnabled clamp the width for HLC or OHLC.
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

        private void comboBox_Changed(object sender, EventArgs e) => ValueChanged();

        private void colorPicker_ColorChanged(object sender, EventArgs e) => ValueChanged();

        private void chkUseGradientAreaColor_CheckedChanged(object sender, EventArgs e) => ValueChanged();

        private void colorPicker_OnExpand(object sender, EventArgs e) => SetButtonsLocation();

        private void colorPicker_OnCollapse(object sender, EventArgs e) => SetButtonsLocation();

        private void sliderLineWidth_ValueChanged(object sender, EventArgs e) => ValueChanged();

        /// <summary>
        /// Wired to both Scroll and MouseUp. When the text actually changes,
        /// textboxWatermark_TextChanged also raises ValueChanged, so one slider move can notify
        /// listeners twice.
        /// </summary>
        private void sliderWatermark_ValueChanged(object sender, EventArgs e)
        {
            textBoxWatermark.Text = slider_WatermarkOpacity.Value.ToString();
            ValueChanged();
        }

        /// <summary>
        /// Input that is not a number or lies outside 0 to 100, such as "150" or "abc", is ignored:
        /// the slider keeps its value and the text is not corrected.
        /// </summary>
        private void textboxWatermark_TextChanged(object sender, EventArgs e)
        {
            if (int.TryParse(textBoxWatermark.Text, out int value) && value >= slider_WatermarkOpacity.Minimum && value <= slider_WatermarkOpacity.Maximum)
            {
                slider_WatermarkOpacity.Value = value;
                ValueChanged();
            }
        }

        private void linkLbl_ResetClick(object sender, EventArgs e) => ClearComparisonSymbolControls();

        /// <summary>
        /// Example: a chart type with no entry in ChartTypeColorMode gets false, so the combo shows
        /// "Open vs Close"; a changed index then fires comboBoxColorOn_Changed.
        /// </summary>
        private void HandleColorModeValue()
        {
            if (!ChartTypeColorMode.TryGetValue(ChartType, out bool colorMode))
            {
                colorMode = false;
            }
            comboBox_ColorOn.SelectedIndex = colorMode ? 1 : 0;
        }

        /// <summary>
        /// Without a saved width, Line defaults to 2 and every other type to 1.
        /// </summary>
        private void HandleLineWidthValue()
        {
            if (!ChartTypeLineWidth.TryGetValue(ChartType, out int lineWidth))
            {
                lineWidth = ChartType == TIChartType.Line ? 2 : 1;
            }
            // The designer's maximum of 7 comes back first; HandleLineWidthEnabled lowers it again for HLC/OHLC.
            slider_LineWidth.Maximum = 7;
            slider_LineWidth.Value = lineWidth;
        }

        /// <summary>
        /// Without a saved color for the current chart type, a fixed fallback color is used.
        /// </summary>
        private void HandleLineColorValue()
        {
            if (!ChartTypeLineColor.TryGetValue(ChartType, out Color color))
            {
                color = Color.FromArgb(255, 0, 91, 129);
            }
            colorPicker_LineColor.ddlLabelSelectedColor.BackColor = color;
            colorPicker_LineColor.SetColorSliderColor(color);
        }

        /// <summary>
        /// Keeps the gradient picker's enabled state in line with its checkbox and collapses the
        /// picker when it becomes disabled.
        /// </summary>
        private void HandleGradientColorEnabled()
        {
            // The early return means ToggleEnabled runs only on a real change, so the direct
            // constructor call and the CheckedChanged event cannot toggle the picker twice.
            if (colorPicker_GradientColor.Enabled == chkGradientColor.Checked)
                return;
            colorPicker_GradientColor.Enabled = chkGradientColor.Checked;
            colorPicker_GradientColor.ToggleEnabled();
            if (!chkGradientColor.Checked && colorPicker_GradientColor.IsExpanded)
            {
                colorPicker_GradientColor.Collapse(true);
            }
        }

        /// <summary>
        /// Same pattern as HandleGradientColorEnabled, driven by the prior-day-close checkbox.
        /// </summary>
        private void HandlePriorDayCloseColorEnabled()
        {
            if (colorPicker_DisplayPriorDayClose.Enabled == chkDisplayPriorDayClose.Checked)
                return;
            colorPicker_DisplayPriorDayClose.Enabled = chkDisplayPriorDayClose.Checked;
            colorPicker_DisplayPriorDayClose.ToggleEnabled();
            if (!chkDisplayPriorDayClose.Checked && colorPicker_DisplayPriorDayClose.IsExpanded)
            {
                colorPicker_DisplayPriorDayClose.Collapse(true);
            }
        }

        /// <summary>
        /// The line color picker and its label are usable only in One Color mode; unlike the
        /// gradient handler, this runs ToggleEnabled on every call without comparing the old state.
        /// </summary>
        private void HandleLineColorEnabled()
        {
            var enable = IsOneColorMode;
            colorPicker_LineColor.Enabled = enable;
            lbl_LineColor.Enabled = enable;
            colorPicker_LineColor.ToggleEnabled();
            if (!IsOneColorMode && colorPicker_LineColor.IsExpanded)
            {
                colorPicker_LineColor.Collapse(true);
            }
        }

        /// <summary>
        /// The "Use Gradient for Area Color" checkbox appears only for Area charts in One Color
        /// mode, and the controls below it are shifted to leave room for it.
        /// </summary>
        private void HandleGredientAreaCheckBoxEnabled()
        {
            var enable = ChartType == TIChartType.Area && IsOneColorMode;
            chkUseGradientAreaColor.Visible = enable;
            if (enable)
            {
                // With the checkbox showing, each lower control sits 25 to 30 pixels further down
                // than in the other layout; for example the prior-day-close checkbox moves from y
                // 143 to 173.
                lblDivider6.Location = new Point(6, 169);
                chkDisplayPriorDayClose.Location = new Point(11, 173);
                colorPicker_DisplayPriorDayClose.Location = new Point(2, 181);
                lblDivider7.Location = new Point(10, 216);
                lbl_ScaleType.Location = new Point(8, 230);
                radio_Logarithmic.Location = new Point(193, 255);
                radio_Linear.Location = new Point(192, 228);
                // The checkbox is hidden along with the others while the line color picker is
                // expanded, but only when it is visible; otherwise it is left out.
                colorPicker_LineColor.ControlsToToHideOrShow = new List<Control> { lblDivider6, lblDivider7, chkDisplayPriorDayClose, chkUseGradientAreaColor, colorPicker_DisplayPriorDayClose };
            }
            else
            {
                lblDivider6.Location = new Point(6, 141);
                chkDisplayPriorDayClose.Location = new Point(11, 143);
                colorPicker_DisplayPriorDayClose.Location = new Point(2, 151);
                lblDivider7.Location = new Point(10, 186);
                lbl_ScaleType.Location = new Point(8, 205);
                radio_Logarithmic.Location = new Point(193, 230);
                radio_Linear.Location = new Point(192, 203);
                colorPicker_LineColor.ControlsToToHideOrShow = new List<Control> { lblDivider6, lblDivider7, chkDisplayPriorDayClose, colorPicker_DisplayPriorDayClose };
            }
        }

        /// <summary>
        /// The width slider is usable for Line, Area, HLC and OHLC, and disabled for CandleStick
        /// and Bar.
        /// </summary>
        private void HandleLineWidthEnabled()
        {
            var enable = ChartType == TIChartType.Line || ChartType == TIChartType.Area || ChartType == TIChartType.HLC || ChartType == TIChartType.OHLC;
            slider_LineWidth.Enabled = enable;
            lbl_LineWidth.Enabled = enable;
            // For HLC and OHLC the width is capped at 4: a loaded width of 6 is first lowered to 4
            // and then the maximum drops to 4.
            if (ChartType == TIChartType.OHLC || ChartType == TIChartType.HLC)
            {
                if (slider_LineWidth.Value > 4)
                {
                    slider_LineWidth.Value = 4;
                }
                slider_LineWidth.Maximum = 4;
                return;
            }
            slider_LineWidth.Maximum = 7;
        }

        /// <summary>
        /// Single point through which edits reach listeners; the null check makes it a no-op when
        /// nobody has subscribed.
        /// </summary>
        private void ValueChanged() => OnPropertyChanged?.Invoke(this);

        /// <summary>
        /// Resizes the form and tab control for the expanded picker and moves the buttons below it,
        /// or restores the captured default layout when none is expanded.
        /// </summary>
        private void SetButtonsLocation()
        {
            // Zero means no picker is expanded; every expanded case yields at least 1, so y > 0
            // below tells the two apart.
            int y = 0;
            // Pickers are checked in a fixed order, and if more than one reports expanded, the
            // first match decides the offset.
            if (colorPicker_OutlineWickColor.IsExpanded)
            {
                y = 180;
            }
            else if (colorPicker_DownCandleColor.IsExpanded)
            {
                y = 160;
            }
            else if (colorPicker_UpCandleColor.IsExpanded)
            {
                y = 135;
            }
            else if (colorPicker_DisplayPriorDayClose.IsExpanded)
            {
                // The prior-day-close picker sits 30 pixels lower when the Area gradient checkbox
                // is showing, so it needs a larger offset.
                y = 135;
                if (chkUseGradientAreaColor.Visible)
                {
                    y = 175;
                }
            }
            else if (colorPicker_LineColor.IsExpanded)
            {
                y = 103;
            }
            else if (_addComparisonSymbolControl5.ColorPicker.IsExpanded)
            {
                y = 140;
            }
            else if (_addComparisonSymbolControl4.ColorPicker.IsExpanded)
            {
                y = 110;
            }
            else if (_addComparisonSymbolControl3.ColorPicker.IsExpanded)
            {
                y = 90;
            }
            else if (_addComparisonSymbolControl2.ColorPicker.IsExpanded)
            {
                y = 50;
            }
            else if (_addComparisonSymbolControl1.ColorPicker.IsExpanded)
            {
                y = 30;
            }
            else if (colorPicker_StatusLineTextColor.IsExpanded)
            {
                y = 105;
            }
            else if (colorPicker_DateTextColor.IsExpanded)
            {
                y = 80;
            }
            else if (colorPicker_PriceTextColor.IsExpanded)
            {
                y = 60;
            }
            else if (colorPicker_GradientColor.IsExpanded)
            {
                y = 20;
            }
            else if (colorPicker_BackgroundColor.IsExpanded)
            {
                y = 1;
            }

            // The buttons are hidden and parked at the origin while the form and tab control
            // change size, then shown again at the end.
            btnApply.Location = Point.Empty;
            btnCancel.Location = Point.Empty;
            btnApply.Visible = false;
            btnCancel.Visible = false;
            if (y > 0)
            {
                // Example: with the outline/wick picker expanded, y is 180 and becomes 600, so the
                // buttons go to y 623, the form height to 705 and the tab control height to 610.
                y += 420;
                btnApply.Location = new Point(DefaultApplyButtonLocation.X, y + 23);
                btnCancel.Location = new Point(DefaultCancelButtonLocation.X, y + 23);
                Height = y + 105;
                tabControl.Size = new Size(tabControl.Size.Width, y + 10);
            }
            else
            {
                // Restores the values captured in the constructor, undoing any earlier expansion.
                Height = DefaultHeight;
                tabControl.Size = new Size(tabControl.Size.Width, DefaultTabControlHeight);
                btnApply.Location = new Point(DefaultApplyButtonLocation.X, DefaultApplyButtonLocation.Y);
                btnCancel.Location = new Point(DefaultCancelButtonLocation.X, DefaultCancelButtonLocation.Y);
            }
            btnApply.Visible = true;
            btnCancel.Visible = true;
        }
    }
}
