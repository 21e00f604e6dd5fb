/*
 * A color picker control with a two-way bindable SelectedColor, edited through palette swatches, a
 * hex box and three RGB sliders in a popup. Every input writes SelectedColor, and its change
 * callback calls Show, which pushes the color back into every display. While Show runs, _syncing
 * is set so that slider and text events raised by that push do not write the color again.
 * _swallowClick stops a click that closed the popup on the opener from reopening it at once.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace CyleNia.TIProGUI.QuickButtonEditorV2
{
    public partial class ColorChooser : UserControl
    {
        /// <summary>
        /// Defaults to white, and bindings write back without asking for TwoWay; each change runs
        /// OnColorChanged, which repaints the displays.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register(nameof(SelectedColor), typeof(Color), typeof(ColorChooser),
                new FrameworkPropertyMetadata(Colors.White,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnColorChanged));

        /// <summary>
        /// _syncing is true only inside Show; _swallowClick is set when the popup closes while the
        /// left button is held over Opener.
        /// </summary>
        private bool _syncing, _swallowClick;

        public ColorChooser()
        {
            InitializeComponent();
            PaletteGrid.ItemsSource = ColorMath.Palette().Select(c => new PaletteColor
            {
                Color = c,
                Brush = Freeze(c),
                Hex = ColorMath.ToHex(c)
            }).ToList();

            Opener.Click += (s, e) =>
            {
                // The popup closes on the mouse-down over Opener before Opener's Click fires, so
                // without this the same click would reopen it.
                if (_swallowClick) { _swallowClick = false; return; }
                Pop.IsOpen = true;
            };
            // Leaving the opener clears the flag so that a later, separate click is not eaten.
            Opener.MouseLeave += (s, e) => { _swallowClick = false; };

            Pop.Opened += (s, e) => { Show(); HexBox.Focus(); HexBox.SelectAll(); };
            Pop.Closed += (s, e) =>
            {
                _swallowClick = Opener.IsMouseOver && Mouse.LeftButton == MouseButtonState.Pressed;
                Show();
            };

            HexBox.TextChanged += (s, e) =>
            {
                if (_syncing) return;
                Color c;
                // Text that does not parse is ignored, so a half-typed hex value leaves the color
                // as it was until it parses.
                if (ColorMath.TryParseHex(HexBox.Text, out c)) SelectedColor = c;
            };
            // Show skips the hex box while it has focus, so on leaving it the box is rewritten
            // with the formatted hex of the current color.
            HexBox.LostKeyboardFocus += (s, e) => Show();
            HexBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return) { e.Handled = true; Pop.IsOpen = false; Opener.Focus(); }
            };
            Pop.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) { e.Handled = true; Pop.IsOpen = false; Opener.Focus(); }
            };
            RedSlider.ValueChanged += (s, e) => FromSliders();
            GreenSlider.ValueChanged += (s, e) => FromSliders();
            BlueSlider.ValueChanged += (s, e) => FromSliders();
            Show();
        }

        public Color SelectedColor
        {
            get { return (Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        /// <summary>
        /// Lets a host tell whether the popup is open, for example to decide what Escape should
        /// close.
        /// </summary>
        public bool IsPopupOpen { get { return Pop.IsOpen; } }
        public void SetPopupOpen(bool open) { Pop.IsOpen = open; }

        /// <summary>
        /// A frozen brush cannot be changed and can be shared by several elements.
        /// </summary>
        private static SolidColorBrush Freeze(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        private static void OnColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ColorChooser)d).Show();
        }

        /// <summary>
        /// Takes the palette entry from the clicked element's DataContext; any other DataContext is
        /// ignored.
        /// </summary>
        private void OnSwatch(object sender, RoutedEventArgs e)
        {
            var pc = ((FrameworkElement)sender).DataContext as PaletteColor;
            if (pc != null) SelectedColor = pc.Color;
        }

        private void FromSliders()
        {
            if (_syncing) return;
            // The double values are truncated to bytes, so 127.6 gives 127; FromRgb gives alpha
            // 255, so a slider edit makes the color opaque.
            SelectedColor = Color.FromRgb((byte)RedSlider.Value, (byte)GreenSlider.Value, (byte)BlueSlider.Value);
        }

        private void Show()
        {
            _syncing = true;
            try
            {
                var c = SelectedColor;
                var brush = Freeze(c);
                Swatch.Background = brush;
                Preview.Background = brush;
                HexText.Text = ColorMath.ToHex(c);
                // Skipped while the user is typing, so the text and caret are not replaced as each
                // parsed value comes back.
                if (!HexBox.IsKeyboardFocused) HexBox.Text = ColorMath.ToHex(c);
                // Setting a slider raises ValueChanged, and FromSliders returns at once because of
                // _syncing; otherwise setting red would write a color made from the old green and
                // blue.
                RedSlider.Value = c.R;
                GreenSlider.Value = c.G;
                BlueSlider.Value = c.B;
                RedText.Text = c.R.ToString();
                GreenText.Text = c.G.ToString();
                BlueText.Text = c.B.ToString();
            }
            finally
            {
                // Cleared in finally so that an exception in Show cannot leave every input
                // blocked.
                _syncing = false;
            }
        }
    }

    /// <summary>
    /// Turns a Color into a frozen brush for one-way bindings; a value that is not a Color gives
    /// UnsetValue, so the binding falls back.
    /// </summary>
    public sealed class ColorBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is Color)) return DependencyProperty.UnsetValue;
            var b = new SolidColorBrush((Color)value);
            b.Freeze();
            return b;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
