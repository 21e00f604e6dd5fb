using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyleNia.TIProGUI.ChannelBarV2
{
    /// <summary>
    /// The colour block and initials a channel shows when it has no drawn icon: a colour taken
    /// from its picture or, without one, seeded from its id, so a channel always looks the same.
    /// </summary>
    public static class ChannelIcon
    {
        /// <summary>A colour derived from a channel id; the same id always gives the same colour.</summary>
        public static Color FromId(string id)
        {
            // A stable hash (string.GetHashCode differs between runs).
            uint hash = 2166136261;
            foreach (char ch in id ?? "")
            {
                hash ^= ch;
                hash *= 16777619;
            }
            int hue = ChannelOwnArt.Hues[(int)(hash % (uint)ChannelOwnArt.Hues.Length)];
            return (Color)ColorConverter.ConvertFromString(ChannelOwnArt.InkHex(hue, false));
        }

        /// <summary>
        /// The channel's colour: the average colour of its picture when there is one, else the
        /// colour of its id.
        /// </summary>
        public static Color Accent(BitmapSource picture, string id)
        {
            if (picture == null || picture.PixelWidth == 0 || picture.PixelHeight == 0) return FromId(id);
            try
            {
                BitmapSource bgra = picture.Format == PixelFormats.Bgra32 ? picture
                    : new FormatConvertedBitmap(picture, PixelFormats.Bgra32, null, 0);
                int width = bgra.PixelWidth, height = bgra.PixelHeight, stride = width * 4;
                byte[] pixels = new byte[stride * height];
                bgra.CopyPixels(pixels, stride, 0);
                long r = 0, g = 0, b = 0, count = 0;
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    // Transparent pixels say nothing about the picture's colour.
                    if (pixels[i + 3] < 128) continue;
                    b += pixels[i]; g += pixels[i + 1]; r += pixels[i + 2]; count++;
                }
                if (count == 0) return FromId(id);
                return Color.FromRgb((byte)(r / count), (byte)(g / count), (byte)(b / count));
            }
            catch (Exception)
            {
                return FromId(id);
            }
        }

        /// <summary>Black or white, whichever reads better on the colour.</summary>
        public static Color TextOn(Color background)
        {
            double luminance = (0.299 * background.R + 0.587 * background.G + 0.114 * background.B) / 255;
            return luminance > 0.6 ? Colors.Black : Colors.White;
        }

        /// <summary>Up to two initials of a title: the first letters of its first two words.</summary>
        public static string Initials(string title)
        {
            string[] words = (title ?? "").Split(new[] { ' ', '-', '_', '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "?";
            string result = char.ToUpperInvariant(words[0][0]).ToString();
            if (words.Length > 1) result += char.ToUpperInvariant(words[1][0]);
            return result;
        }
    }
}
