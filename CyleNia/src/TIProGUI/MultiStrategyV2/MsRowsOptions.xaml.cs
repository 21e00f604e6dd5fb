/*
 * A WPF control that previews how up to four colored strategies will look as table rows under the
 * chosen row style and mute level. Show filters the strategies and stores a surface-color
 * callback. It then sets the radio buttons with _filling raised so their Checked handlers don't
 * redraw, and draws once. Refresh rebuilds one chip per strategy, washing each color against the
 * surface only in the whole-row style.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Drawing.Color;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    public partial class MsRowsOptions : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Caps the sample chips: six colored strategies yield the first four, in input order.
        /// </summary>
        public const int MostSamples = 4;
        private IList<MsStrategy> _strategies = new List<MsStrategy>();
        /// <summary>
        /// Invoked on every Refresh, so chips use the surface color current at redraw time.
        /// </summary>
        private Func<Color> _surface = () => Color.Black;
        /// <summary>
        /// True only while Show sets the radio buttons, so Style_Checked and Mute_Checked skip
        /// their redraw.
        /// </summary>
        private bool _filling;

        public MsRowsOptions() { InitializeComponent(); }

        public void Show(IEnumerable<MsStrategy> strategies, Func<Color> surface, MsRowStyle style, MsMute mute)
        {
            // Strategies without a color are dropped before the cap applies.
            _strategies = strategies.Where(s => s.HasColor).Take(MostSamples).ToList();
            _surface = surface;
            _filling = true;
            // The finally clears the flag even if a setter throws, so later clicks still redraw.
            try { RowStyle = style; Mute = mute; }
            finally { _filling = false; }
            Refresh();
        }

        public MsRowStyle RowStyle
        {
            // If neither styleBar nor styleNone is checked, the getter reports WholeRow.
            get => styleBar.IsChecked == true ? MsRowStyle.BarOnly : styleNone.IsChecked == true ? MsRowStyle.None : MsRowStyle.WholeRow;
            set => (value == MsRowStyle.BarOnly ? styleBar : value == MsRowStyle.None ? styleNone : styleWhole).IsChecked = true;
        }

        public MsMute Mute
        {
            get => muteStrong.IsChecked == true ? MsMute.Strong : muteMedium.IsChecked == true ? MsMute.Medium : muteSlight.IsChecked == true ? MsMute.Slight : MsMute.Off;
            set => (value == MsMute.Strong ? muteStrong : value == MsMute.Medium ? muteMedium : value == MsMute.Slight ? muteSlight : muteOff).IsChecked = true;
        }

        private void Style_Checked(object sender, RoutedEventArgs e) { if (!_filling) Refresh(); }
        private void Mute_Checked(object sender, RoutedEventArgs e) { if (!_filling) Refresh(); }

        /// <summary>Muting only colors the whole row, so its note fades outside "Whole row".</summary>
        private void Refresh()
        {
            bool whole = RowStyle == MsRowStyle.WholeRow;
            muteNote.Opacity = whole ? 1 : 0.5;

            samples.Children.Clear();
            // With no strategies the grid is cleared and collapsed, and nothing else is drawn.
            samples.Visibility = _strategies.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (_strategies.Count == 0)
                return;
            // One column per chip, so they share the width equally.
            samples.Columns = _strategies.Count;

            Color surface = _surface();
            for (int i = 0; i < _strategies.Count; i++)
            {
                MsStrategy s = _strategies[i];
                Color shown = MsRowLook.Wash(s.Color, surface, Mute);
                // Only the last chip has no right margin, leaving 6-unit gaps only between chips.
                var chip = new Border { CornerRadius = new CornerRadius(5), Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 0, i == _strategies.Count - 1 ? 0 : 6, 0), ToolTip = s.Name };
                var text = new TextBlock { Text = s.Name, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 11.5 };
                // Outside the whole-row style, the else branch gives chips the theme's
                // SurfaceBrush and TextBrush resources.
                if (whole)
                {
                    chip.Background = MsBrushes.Solid(shown);
                    text.Foreground = MsBrushes.Solid(MsRowLook.Text(s, shown));
                }
                else { chip.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush"); text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush"); }
                // The left bar always uses the unwashed color, whatever the mute level.
                chip.BorderBrush = MsBrushes.Solid(s.Color);
                chip.BorderThickness = new Thickness(3, 0, 0, 0);
                chip.Child = text;
                samples.Children.Add(chip);
            }
        }
    }
}
