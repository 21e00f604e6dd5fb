using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// A strategy's colors on their own card: the background of this strategy's rows and bar, and
    /// the text on it. The notes say when the Rows setting keeps the choice from showing.
    /// </summary>
    public partial class MsColorCard : UserControl
    {
        /// <summary>How much lighter a row's background has to be than its text, in the WCAG sense.</summary>
        public const double ReadableContrast = 3.0;

        private MsStrategy _strategy;
        private MsRowStyle _rowStyle;
        private bool _filling;

        public event Action Closed;

        /// <summary>The color actually put on the screen, so the preview and the check match the rows.</summary>
        private Func<System.Drawing.Color, System.Drawing.Color> _wash =
            color => color;

        /// <summary>
        /// The Custom buttons' color dialog, which the owner may replace. It is given the color
        /// currently in force and returns the chosen one, or null when cancelled.
        /// The default is a plain dialog.
        /// </summary>
        public Func<System.Drawing.Color, System.Drawing.Color?> PickColor { get; set; } =
            PickWithDialog;

        /// <summary>A plain dialog for the default <see cref="PickColor"/>; null when cancelled.</summary>
        private static System.Drawing.Color? PickWithDialog(System.Drawing.Color current)
        {
            using (var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true })
            {
                // An empty color would open the dialog on black, so it starts from white instead.
                dialog.Color = current.IsEmpty ? System.Drawing.Color.White : current;
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK
                    ? (System.Drawing.Color?)dialog.Color
                    : null;
            }
        }

        public MsColorCard()
        {
            InitializeComponent();
        }

        /// <summary>
        /// <paramref name="wash"/> turns a chosen color into the one the rows really show; without
        /// it the rows show the color as chosen. The bar is never washed.
        /// </summary>
        public void Show(MsStrategy strategy, MsRowStyle rowStyle,
            Func<System.Drawing.Color, System.Drawing.Color> wash = null)
        {
            _strategy = strategy;
            _rowStyle = rowStyle;
            // Null means no wash, and the rows show exactly the chosen color.
            _wash = wash ?? (color => color);
            note.Text = "The colors of " + strategy.Name + "'s alerts: its rows in the list, exactly " +
                        "as chosen, and its bar.";
            Refresh();
        }

        private void Refresh()
        {
            // Rebuilding checks radio buttons, and Text_Checked would write those values back;
            // _filling blocks that during the refresh.
            _filling = true;
            try
            {
                BuildSwatches();
                RefreshText();
                RefreshPreview();
            }
            finally
            {
                _filling = false;
            }
        }

        private void BuildSwatches()
        {
            swatches.Children.Clear();
            // The same palette the picker above offers, so a color picked there is found here too,
            // followed by the current color when it is a custom one.
            for (int i = 0; i < MsPalette.Colors.Count; i++)
                swatches.Children.Add(NewSwatch(MsBrushes.Solid(MsPalette.Colors[i]),
                    MsPalette.Colors[i], MsPalette.Names[i]));
            // A color that is not in the palette gets its own swatch, so the current choice still
            // shows as checked.
            if (_strategy.HasColor && MsPalette.NameOf(_strategy.Color) == "Custom")
                swatches.Children.Add(NewSwatch(MsBrushes.Solid(_strategy.Color),
                    _strategy.Color, "Custom"));
            swatches.Children.Add(NewSwatch(MsBrushes.NoColor, System.Drawing.Color.Empty, "No color"));

            bool custom = _strategy.HasColor && MsPalette.NameOf(_strategy.Color) == "Custom";
            backCustomChip.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
            if (custom) backCustomChip.Background = MsBrushes.Solid(_strategy.Color);
        }

        private RadioButton NewSwatch(Brush fill, System.Drawing.Color color, string name)
        {
            var button = new RadioButton
            {
                Style = (Style)FindResource("Mc.Swatch"),
                Background = fill,
                Tag = color,
                ToolTip = name,
                GroupName = "mscolorcard",
                Margin = new Thickness(0, 0, 0, 4),
                IsChecked = color.ToArgb() == _strategy.Color.ToArgb() ||
                            (color.IsEmpty && _strategy.Color.IsEmpty)
            };
            // This uses Click rather than Checked, so checking a swatch during a build never
            // changes the color; only a user click does.
            button.Click += (s, e) =>
            {
                _strategy.Color = (System.Drawing.Color)((RadioButton)s).Tag;
                // Refresh rebuilds this very button's parent panel, so after this line the sender
                // is no longer on the card.
                Refresh();
            };
            return button;
        }

        private void RefreshText()
        {
            bool hasColor = _strategy.HasColor;
            textRow.IsEnabled = hasColor;
            // The text choice only shows on a colored row, so with no background it is dimmed and
            // disabled.
            textRow.Opacity = hasColor ? 1 : 0.45;
            textLabel.Text = hasColor ? "TEXT" : "TEXT (choose a background first)";

            var text = _strategy.TextColor;
            textAuto.IsChecked = text.IsEmpty;
            textLight.IsChecked = !text.IsEmpty && text.ToArgb() == System.Drawing.Color.White.ToArgb();
            textDark.IsChecked = !text.IsEmpty && text.ToArgb() == System.Drawing.Color.Black.ToArgb();
            // IsChecked is bool?, and !x == true reads as (!x) == true, so false and null both
            // count as not checked.
            bool custom = !text.IsEmpty && !textLight.IsChecked == true && !textDark.IsChecked == true;
            textCustomChip.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
            if (custom) textCustomChip.Background = MsBrushes.Solid(text);
        }

        private void RefreshPreview()
        {
            if (!_strategy.HasColor)
            {
                preview.Background = System.Windows.Media.Brushes.Transparent;
                previewText.Foreground = (Brush)FindResource("TextBrush");
            }
            else
            {
                // The preview washes the color the same way the rows do, so it looks like a real
                // row and not like the raw swatch.
                var background = _wash(_strategy.Color);
                preview.Background = MsBrushes.Solid(background);
                previewText.Foreground = MsBrushes.Solid(MsRowLook.Text(_strategy, background));
            }

            hint.Visibility = Visibility.Collapsed;
            if (_strategy.HasColor)
            {
                var washed = _wash(_strategy.Color);
                // The check uses the washed background. For example, a ratio of 2.4 is under 3.0
                // and shows the hint, while 3.0 or more hides it.
                double ratio = Contrast(MsRowLook.Text(_strategy, washed), washed);
                if (ratio < ReadableContrast)
                {
                    var auto = MsPalette.InkOn(washed);
                    hint.Text = "Hard to read: the text and the background are too close (" +
                                ratio.ToString("0.0") + " to 1). Auto would use " +
                                (auto.R > 128 ? "white" : "black") + ".";
                    hint.Visibility = Visibility.Visible;
                }
            }

            // Two settings can sit between this swatch and the screen, and each has to be said:
            // Rows None shows nothing at all, and a wash softens the rows while leaving the bar.
            bool muted = _strategy.HasColor && _wash(_strategy.Color).ToArgb() !=
                         System.Drawing.Color.FromArgb(255, _strategy.Color.R, _strategy.Color.G,
                             _strategy.Color.B).ToArgb();
            // The order matters: None hides everything, Bar beats muted, and muted is noted only
            // when both of the others do not apply.
            rowsNote.Text = _rowStyle == MsRowStyle.None
                ? "Rows are set to show no strategy colors (Rows: None), so none of this will show " +
                  "until that is changed."
                : _rowStyle == MsRowStyle.BarOnly && _strategy.HasColor
                    ? "Rows are set to Bar, so only the bar takes the background and the rows keep " +
                      "the Colors setting. Choose Whole row in the Colors picker (Rows) to fill them."
                    : muted
                        ? "The colors are muted (Colors picker, Rows), so the rows show a softer " +
                          "version of this one; the bar is exact."
                        : "";
            rowsNote.Visibility = rowsNote.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>WCAG contrast between two colors, for the readability hint.</summary>
        public static double Contrast(System.Drawing.Color a, System.Drawing.Color b)
        {
            double la = ModernPalette.RelativeLuminance(
                System.Windows.Media.Color.FromRgb(a.R, a.G, a.B));
            double lb = ModernPalette.RelativeLuminance(
                System.Windows.Media.Color.FromRgb(b.R, b.G, b.B));
            // The 0.05 added to each luminance keeps the ratio finite when black is involved; the
            // ratio runs from 1 (the same color) to 21 (white on black).
            return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
        }

        private void BackCustom_Click(object sender, RoutedEventArgs e)
        {
            var picked = PickColor(_strategy.Color);
            // A cancelled dialog leaves the color unchanged and skips the refresh.
            if (picked == null) return;
            _strategy.Color = picked.Value;
            Refresh();
        }

        private void Text_Checked(object sender, RoutedEventArgs e)
        {
            if (_filling || _strategy == null) return;
            switch ((string)((RadioButton)sender).Tag)
            {
                case "auto":  _strategy.TextColor = System.Drawing.Color.Empty; break;
                case "light": _strategy.TextColor = System.Drawing.Color.White; break;
                case "dark":  _strategy.TextColor = System.Drawing.Color.Black; break;
            }
            Refresh();
        }

        private void TextCustom_Click(object sender, RoutedEventArgs e)
        {
            var picked = PickColor(_strategy.TextColor.IsEmpty
                ? _strategy.EffectiveText
                : _strategy.TextColor);
            if (picked == null) return;
            _strategy.TextColor = picked.Value;
            Refresh();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Closed?.Invoke();
        }
    }
}
