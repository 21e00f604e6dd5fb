using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.LoadFromCloudV2 {
	/// <summary>
	/// The icon by which a row in the list is known, turned into something a WPF <see cref="System.Windows.Controls.Image"/> can show.
	/// <see cref="CloudItem.IconName"/> says which icon it is. The picture is taken from <see cref="WindowIconCache"/>, and made
	/// once per icon name.
	/// </summary>
	public sealed class CloudIconConverter : IValueConverter {
		/// <summary>One per name, kept for as long as the program runs. Nothing in this one is ever replaced: the pictures below are
		/// frozen.</summary>
		static readonly Dictionary<string, ImageSource> Made = new Dictionary<string, ImageSource>();

		/// <summary>
		/// This is a shared instance for use from XAML. It holds no state of its own beyond the
		/// static cache.
		/// </summary>
		public static readonly CloudIconConverter Instance = new CloudIconConverter();

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) { return For(value as string); }
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }

		public static ImageSource For(string iconName) {
			string name = iconName ?? "";
			// The lock keeps one picture per name when Convert is called from more than one
			// thread. A null result is cached too, so a failed icon is not tried again.
			lock (Made) {
				ImageSource image;
				if (!Made.TryGetValue(name, out image)) Made[name] = image = Make(name);
				return image;
			}
		}

		/// <summary>
		/// <see cref="WindowIconCache"/> gives a <see cref="Bitmap"/>, so its bits are copied out of it by hand into a WPF picture.
		/// </summary>
		static ImageSource Make(string iconName) {
			try {
				// A null or empty name is stored under "" and drawn as the "DEFAULT" icon.
				using (Bitmap pixmap = new WindowIconCache(iconName.Length == 0 ? "DEFAULT" : iconName).GetBitmap(new System.Drawing.Size(32, 32))) {
					if (pixmap == null) return null;
					Rectangle everything = new Rectangle(0, 0, pixmap.Width, pixmap.Height);
					// Format32bppArgb is laid out in memory as B, G, R, A bytes, which is what
					// Bgra32 expects, so the bits can be copied without converting them.
					BitmapData bits = pixmap.LockBits(everything, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
					try {
						// The buffer size is stride times height, with the stride taken from the
						// lock. Create copies the pixels, so the bitmap can be unlocked and
						// disposed afterwards.
						BitmapSource picture = BitmapSource.Create(pixmap.Width, pixmap.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, bits.Scan0, bits.Stride * pixmap.Height, bits.Stride);
						// A frozen picture can be used on any thread and never changes, which is
						// why a cached picture can be shared.
						picture.Freeze();
						return picture;
					} finally { pixmap.UnlockBits(bits); }
				}
			} catch (Exception) { return null; }
		}
	}
}
