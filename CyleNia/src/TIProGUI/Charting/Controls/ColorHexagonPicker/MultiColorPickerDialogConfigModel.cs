namespace CyleNia.TIProGUI.Charting.Controls.ColorHexagonPicker
{
    /// <summary>
    /// What MultiColorPickerDialog opens with: the chart-styles dialog's settings (Color.Empty where
    /// no colour was chosen, so the matching default applies).
    /// </summary>
    public class MultiColorPickerDialogConfigModel : ChartStylesDialogConfigModel
    {
    }
}
