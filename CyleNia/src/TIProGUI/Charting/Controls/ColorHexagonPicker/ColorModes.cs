/*
 * Lists the channels a hexagon colour picker can work on: the red, green and blue components, plus
 * hue, saturation and luminance.
 */
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Drawing.Drawing2D;

using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.Charting;

namespace CyleNia.TIProGUI.Charting.Controls.ColorHexagonPicker
{
    public enum ColorModes
    {
        Red,
        Green,
        Blue,
        Hue,
        Saturation,
        Luminance
    }
}
