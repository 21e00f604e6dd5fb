/*
 * Event data for a colour change that carries the colour both as RGB and as HSL. Whichever
 * constructor is used, both fields are filled, so either getter is valid.
 */
using System;
using System.Drawing;

namespace CyleNia.TIProGUI.Charting.Controls.ColorHexagonPicker
{
    public class ColorChangedEventArgs : EventArgs
    {
        private Color selectedColor;
        private HslColor selectedHslColor;

        public ColorChangedEventArgs(Color selectedColor)
        {
            this.selectedColor = selectedColor;
            this.selectedHslColor = HslColor.FromColor(this.selectedColor);
        }

        public ColorChangedEventArgs(HslColor selectedHslColor)
        {
            // Derives the RGB form from the HSL value, so the two fields describe the same colour.
            this.selectedColor = selectedHslColor.RgbValue;
            this.selectedHslColor = selectedHslColor;
        }

        public Color SelectedColor
        {
            get { return this.selectedColor; }
        }

        public HslColor SelectedHslColor
        {
            get { return this.selectedHslColor; }
        }
    }
}
