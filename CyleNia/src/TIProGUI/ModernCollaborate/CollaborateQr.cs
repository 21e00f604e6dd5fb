using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyleNia.TIProGUI.ModernCollaborate
{
    /// <summary>
    /// A QR code as a picture to put in the panel.
    ///
    /// The encoder gives the matrix at its smallest size, one cell per module, and it is drawn
    /// here at a whole number of pixels per module so the edges stay sharp.
    /// </summary>
    public static class CollaborateQr
    {
        /// <summary>
        /// The fewest pixels a module is drawn as; below this the code is not drawn at all.
        /// </summary>
        public const int MinimumModulePixels = 2;

        /// <summary>
        /// The most pixels a module is drawn as, however much room there is.
        /// </summary>
        private const int MaximumModulePixels = 6;

        /// <summary>
        /// The modules of the code for <paramref name="text"/>, or null when there is nothing
        /// to encode or the encoder refuses it.
        ///
        /// Version and error correction are the encoder's.
        /// </summary>
        public static bool[,] Modules(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return null;
            }
            try
            {
                ZXing.Common.BitMatrix code =
                    new ZXing.QrCode.QRCodeWriter().encode(
                        text, ZXing.BarcodeFormat.QR_CODE, 1, 1, null);
                bool[,] modules = new bool[code.Width, code.Height];
                for (int y = 0; y < code.Height; y++)
                {
                    for (int x = 0; x < code.Width; x++)
                    {
                        // A set bit is a dark module.
                        modules[x, y] = code[x, y];
                    }
                }
                return modules;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// How many pixels one module is drawn as, or 0 when there are too many modules for
        /// <paramref name="targetPixels"/> to hold at the minimum.
        /// </summary>
        public static int ModulePixels(int moduleCount, int targetPixels)
        {
            if (moduleCount <= 0)
            {
                return 0;
            }
            // Integer division, so every module has the same whole pixel size; 25 modules in 120
            // pixels gives 4.
            int modulePixels = targetPixels / moduleCount;
            if (modulePixels < MinimumModulePixels)
            {
                return 0;
            }
            // For example 25 modules in 300 pixels would give 12, which is held to 6.
            return (modulePixels > MaximumModulePixels) ? MaximumModulePixels : modulePixels;
        }

        /// <summary>
        /// The code as a greyscale picture, at most <paramref name="targetPixels"/> across.
        ///
        /// Null when the code is empty or has more modules in it than
        /// <paramref name="targetPixels"/> can show at the minimum size.
        /// </summary>
        public static BitmapSource Render(bool[,] modules, int targetPixels)
        {
            if (modules == null)
            {
                return null;
            }
            // The matrix is square, so its width serves as both dimensions.
            int wide = modules.GetLength(0);
            int modulePixels = ModulePixels(wide, targetPixels);
            if (modulePixels == 0)
            {
                return null;
            }
            // The side can be less than the target; 25 modules at 4 pixels is 100 across in 120.
            int side = wide * modulePixels;
            byte[] grey = new byte[side * side];
            // Starts all white, 255 in Gray8, and only dark modules are painted, with 0.
            for (int i = 0; i < grey.Length; i++)
            {
                grey[i] = 255;
            }
            for (int y = 0; y < wide; y++)
            {
                for (int x = 0; x < wide; x++)
                {
                    if (!modules[x, y])
                    {
                        continue;
                    }
                    for (int dy = (y * modulePixels); dy < ((y + 1) * modulePixels); dy++)
                    {
                        for (int dx = (x * modulePixels); dx < ((x + 1) * modulePixels); dx++)
                        {
                            grey[(dy * side) + dx] = 0;
                        }
                    }
                }
            }
            BitmapSource image = BitmapSource.Create(
                side, side, 96, 96, PixelFormats.Gray8, null, grey, side);
            // Frozen, so the picture can be used from any thread and is not changed afterwards.
            image.Freeze();
            return image;
        }
    }
}
