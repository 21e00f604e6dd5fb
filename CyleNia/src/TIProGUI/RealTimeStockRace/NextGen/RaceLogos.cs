using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CyleNia.XML;

namespace CyleNia.TIProGUI.RealTimeStockRace.NextGen
{
	/// <summary>
	/// A runner's face: its logo from the logo server, or a colour derived
	/// from the symbol that a runner with no logo can still be remembered by.
	///
	/// Cached: each symbol is fetched once.
	/// </summary>
	public static class RaceLogos
	{
		/// <summary>Every logo already fetched or known to be missing.</summary>
		private static readonly Dictionary<string, ImageSource> _known = new Dictionary<string, ImageSource>();

		private const string DefaultSource = "https://static.logos.example/CompanyLogos/";

		public static void Fetch(string symbol, Action<ImageSource> arrived)
		{
			if (string.IsNullOrWhiteSpace(symbol) || arrived == null) return;
			ImageSource known;
			// A cached null means a logo already known to be missing; the caller gets null
			// straight away without a new request.
			if (_known.TryGetValue(symbol, out known)) { arrived(known); return; }

			try
			{
				string source = XmlHelper.Property(
					XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "SINGLE_STOCK_WINDOW"), "SINGLE_STOCK_WINDOW_COMPANYLOGOS"),
					"SOURCE", DefaultSource);
				// The symbol is URL-encoded so characters such as dots or slashes stay part of the
				// file name.
				string url = source + WebUtility.UrlEncode(symbol) + ".png";
				BitmapImage image = new BitmapImage();
				image.BeginInit();
				image.CacheOption = BitmapCacheOption.OnLoad;   // load now rather than when a cell asks
				image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
				image.UriSource = new Uri(url);
				// A remote image downloads in the background; it is handed over only once it has
				// arrived, and a failed download or decode is treated as a missing logo.
				bool settled = false;
				Action<ImageSource> settle = logo =>
				{
					if (settled) return;
					settled = true;
					// The image is cached before the callback, so a symbol asked for again is served
					// from the cache.
					_known[symbol] = logo;
					arrived(logo);
				};
				image.DownloadFailed += (s, e) => settle(null);
				image.DecodeFailed += (s, e) => settle(null);
				image.DownloadCompleted += (s, e) => settle(image);
				image.EndInit();
				if (!image.IsDownloading)
					settle(image);
			}
			catch
			{
				_known[symbol] = null;              // no trying again for a missing logo
				arrived(null);
			}
		}

		/// <summary>A stable colour for a symbol with no logo. Brightened: a logo
		/// that cannot be drawn is a car that has to stay memorable.</summary>
		public static Brush ColorFor(string symbol)
		{
			using (MD5 md5 = MD5.Create())
			{
				// The same symbol always hashes to the same bytes, so its colour never changes
				// between runs; null hashes as an empty symbol.
				byte[] digest = md5.ComputeHash(Encoding.UTF8.GetBytes(symbol ?? ""));
				byte red = Lift(digest[0]), green = Lift(digest[1]), blue = Lift(digest[2]);
				SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
				// A frozen brush cannot be changed and can be shared across threads.
				brush.Freeze();
				return brush;
			}
		}

		/// <summary>
		/// Maps 0..255 onto 90..255 so no channel is too dark: 0 gives 90, 128 gives 172, 255 gives
		/// 255. The byte is widened to int, so the product cannot overflow.
		/// </summary>
		private static byte Lift(byte value) { return (byte)(90 + value * 165 / 255); }
	}
}
