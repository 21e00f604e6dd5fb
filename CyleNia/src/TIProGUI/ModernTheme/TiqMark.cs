using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// The TIQ mark: its strokes in the theme's text brush, with the orange dot drawn as its
    /// own filled path on top, scaled uniformly by a <see cref="Viewbox"/>.
    ///
    /// <see cref="RenderIcon(System.Windows.Media.Color, int)"/> draws the same mark, stroked
    /// in a given colour, straight into a Win32 icon.
    /// </summary>
    public sealed class TiqMark : Viewbox
    {
        /// <summary>The width of the mark's strokes.</summary>
        public const double StrokeWidth = 2.0;

        // The strokes follow the theme's text brush.
        public TiqMark()
        {
            Stretch = Stretch.Uniform;
            var strokes = Strokes();
            strokes.SetResourceReference(Shape.StrokeProperty, "TextBrush");
            // The 24 by 24 grid is the coordinate space of the icon geometries; the Viewbox scales
            // it uniformly.
            var grid = new Grid { Width = 24, Height = 24 };
            grid.Children.Add(strokes);
            // The dot is added after the strokes so it draws on top of them.
            grid.Children.Add(Dot());
            Child = grid;
        }

        // The mark's strokes, with round caps and joins; the geometry comes from ModernIcons.
        private static Path Strokes() => new Path
        {
            Data = ModernIcons.Get("Mc.Icon.TIQ"),
            StrokeThickness = StrokeWidth,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };

        // The orange dot, filled with a frozen brush; the geometry comes from ModernIcons.
        private static Path Dot()
        {
            var fill = new SolidColorBrush(DotColor);
            // The brush is frozen so it can be shared and read off the thread that made it.
            fill.Freeze();
            return new Path { Data = ModernIcons.Get("Mc.Icon.TIQDot"), Fill = fill };
        }

        #region TIQ is the orange mark

        /// <summary>The orange of the mark's dot.</summary>
        public static readonly System.Windows.Media.Color DotColor =
            System.Windows.Media.Color.FromRgb(0xF5, 0x8A, 0x1F);

        /// <summary>
        /// Releases a Win32 icon that <see cref="RenderIcon"/> handed out.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// Draws the mark, stroked in <paramref name="ink"/>, into a square Win32 icon of at
        /// least sixteen pixels. The caller releases it with <see cref="DestroyIcon"/>.
        /// </summary>
        public static IntPtr RenderIcon(System.Windows.Media.Color ink, int pixels)
        {
            // Sizes below 16 are raised to 16; for example, a request of 8 gives a 16×16 icon.
            pixels = Math.Max(16, pixels);

            var strokes = Strokes();
            var inkBrush = new SolidColorBrush(ink);
            inkBrush.Freeze();
            strokes.Stroke = inkBrush;
            var grid = new Grid { Width = 24, Height = 24 };
            grid.Children.Add(strokes);
            grid.Children.Add(Dot());

            // Lay the mark out at the icon's size without a window.
            var box = new Viewbox { Width = pixels, Height = pixels, Child = grid };
            // With no window, layout never runs on its own, and RenderTargetBitmap would draw an
            // unarranged, empty box.
            box.Measure(new Size(pixels, pixels));
            box.Arrange(new Rect(0, 0, pixels, pixels));

            // Rendered into Pbgra32, which is BGRA in memory.
            var bitmap = new RenderTargetBitmap(pixels, pixels, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(box);

            // Copy the pixels into a 32-bit premultiplied bitmap and make an icon from it.
            var stride = pixels * 4;
            var pixelsArray = new byte[stride * pixels];
            bitmap.CopyPixels(pixelsArray, stride, 0);

            // Format32bppPArgb is also premultiplied BGRA in memory, so the rendered bytes copy
            // across with no conversion.
            using (var section = new System.Drawing.Bitmap(
                       pixels, pixels, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
            {
                var locked = section.LockBits(
                    new System.Drawing.Rectangle(0, 0, pixels, pixels),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly,
                    section.PixelFormat);
                try
                {
                    // The copy assumes Scan0's stride equals pixels*4, which holds for a 32-bit
                    // format since every row is already a multiple of four bytes.
                    Marshal.Copy(pixelsArray, 0, locked.Scan0, pixelsArray.Length);
                }
                finally
                {
                    section.UnlockBits(locked);
                }
                // GetHicon makes an independent icon handle, so disposing the bitmap afterwards
                // leaves it valid; the caller frees it with DestroyIcon.
                return section.GetHicon();
            }
        }

        #endregion
    }
}
