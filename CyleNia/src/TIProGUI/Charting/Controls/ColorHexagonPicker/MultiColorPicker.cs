using System;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.Charting.Controls.ColorHexagonPicker
{
    /// <summary>
    /// The body of a colour dropdown: a colour hexagon and a lightness slider under it. The colour
    /// picked (hexagon, then slider) is CurrentSelectedColor and is shown as the back colour of
    /// LabelToSet and PictureBoxToSet, which is how the dropdown learns of the change.
    /// </summary>
    public class MultiColorPicker : UserControl
    {
        private readonly ColorHexagon _hexagon;
        private readonly TrackBar _lightnessSlider;
        private HslColor _baseColor = HslColor.FromColor(Color.White);
        private Color _currentSelectedColor = Color.Empty;
        private bool _settingSlider;

        public MultiColorPicker()
        {
            _hexagon = new ColorHexagon { Location = new Point(3, 3), Size = new Size(256, 254) };
            _lightnessSlider = new TrackBar { Location = new Point(3, 262), Width = 256, Minimum = 0, Maximum = 100, TickStyle = TickStyle.None, Value = 50 };
            _hexagon.ColorChanged += (s, e) =>
            {
                _baseColor = e.SelectedHslColor;
                SetSlider(_baseColor.Lightness);
                Select(e.SelectedColor);
            };
            _lightnessSlider.ValueChanged += (s, e) =>
            {
                if (!_settingSlider)
                    Select(_baseColor.WithLightness(_lightnessSlider.Value / 100.0).RgbValue);
            };
            Controls.Add(_hexagon);
            Controls.Add(_lightnessSlider);
        }

        public Label LabelToSet { get; set; }

        public PictureBox PictureBoxToSet { get; set; }

        public Color CurrentSelectedColor
        {
            get { return _currentSelectedColor; }
            set { _currentSelectedColor = value; }
        }

        /// <summary>Starts the picker from a colour without reporting a change.</summary>
        public void SetColorSliderColor(Color color)
        {
            _currentSelectedColor = color;
            if (color.IsEmpty)
                return;
            _baseColor = HslColor.FromColor(color);
            _hexagon.SelectedColor = color;
            SetSlider(_baseColor.Lightness);
        }

        public void EnabledVerticalScroll(bool enabled)
        {
            AutoScroll = enabled;
        }

        private void SetSlider(double lightness)
        {
            _settingSlider = true;
            _lightnessSlider.Value = (int)Math.Round(lightness * 100);
            _settingSlider = false;
        }

        private void Select(Color color)
        {
            _currentSelectedColor = color;
            if (LabelToSet != null)
                LabelToSet.BackColor = color;
            if (PictureBoxToSet != null)
                PictureBoxToSet.BackColor = color;
        }
    }
}
