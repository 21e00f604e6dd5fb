/*
 * Resolves one symbol's logo in two stages: a synchronous disk-cache lookup, and, when that gives
 * null, an async fetch through an injected delegate. A fetched body is checked as a picture and
 * written back to the cache either as its bytes or as a missing marker. HttpLogoFetch supplies a
 * shared HttpClient with a 15-second timeout and turns any exception into status 0, which
 * FromServerAsync reports as Failed without touching the cache.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace CyleNia.TIProGUI.SymbolPlus
{
	/// <summary>Loads one symbol logo, first from the disk cache and otherwise from the server.</summary>
	public sealed class LogoLoader
	{
		private readonly LogoDiskCache _disk;
		private readonly Func<string, Task<LogoFetch>> _fetch;
		private readonly Func<byte[], bool> _isPicture;

		public LogoLoader(LogoDiskCache disk, Func<string, Task<LogoFetch>> fetch, Func<byte[], bool> isPicture = null)
		{
			_disk = disk;
			_fetch = fetch;
			// A caller may pass its own picture check; otherwise the body is decoded with
			// System.Drawing.
			_isPicture = isPicture ?? IsPicture;
		}

		/// <summary>Non-blocking disk hit. Null means the UI thread should enqueue the background fetch.</summary>
		public LogoResult FromDisk(string symbol)
		{
			byte[] bytes;
			switch (_disk.Find(symbol, out bytes))
			{
				case LogoDiskCache.Lookup.Fresh: return new LogoResult { Outcome = LogoOutcome.Image, Bytes = bytes };
				case LogoDiskCache.Lookup.Stale: return new LogoResult { Outcome = LogoOutcome.Image, Bytes = bytes, Stale = true };
				case LogoDiskCache.Lookup.Missing: return new LogoResult { Outcome = LogoOutcome.NoLogo };
				// Any Lookup value other than these three yields null, which tells the caller to
				// fetch from the server.
				default: return null;
			}
		}

		/// <summary>Background fetch. A body that is not a picture, or a 403, 404 or 410, records the logo as missing.</summary>
		public async Task<LogoResult> FromServerAsync(string symbol)
		{
			LogoFetch response;
			// A null LogoFetch becomes an empty one with Status 0, so it ends as Failed; a thrown
			// exception also gives Failed, and neither case writes to the cache.
			try { response = await _fetch(symbol).ConfigureAwait(false) ?? new LogoFetch(); }
			catch (Exception) { return new LogoResult { Outcome = LogoOutcome.Failed }; }
			// A 200 with a null or empty body is not recorded as missing; it falls through to
			// Failed and leaves the cache untouched.
			if (response.Status == 200 && response.Bytes != null && response.Bytes.Length > 0)
			{
				if (_isPicture(response.Bytes))
				{
					_disk.Save(symbol, response.Bytes);
					return new LogoResult { Outcome = LogoOutcome.Image, Bytes = response.Bytes };
				}
				_disk.SaveMissing(symbol);
				return new LogoResult { Outcome = LogoOutcome.NoLogo };
			}
			// Only these three statuses cache a missing marker; any other status, including 0 from
			// a transport error or timeout, returns Failed without a write.
			if (response.Status == 403 || response.Status == 404 || response.Status == 410)
			{
				_disk.SaveMissing(symbol);
				return new LogoResult { Outcome = LogoOutcome.NoLogo };
			}
			return new LogoResult { Outcome = LogoOutcome.Failed };
		}

		public void Sweep(TimeSpan olderThan) { _disk.Sweep(olderThan); }

		private static bool IsPicture(byte[] bytes)
		{
			// The decode validates the image data; any decode exception or a zero width or height
			// counts as not a picture.
			try { using (var stream = new MemoryStream(bytes)) using (var image = Image.FromStream(stream, false, true)) return image.Width > 0 && image.Height > 0; }
			catch (Exception) { return false; }
		}
	}

	/// <summary>Shared client for the small logo downloads.</summary>
	public static class HttpLogoFetch
	{
		private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

		public static void Prepare(Uri address, int connections)
		{
			// Exceptions are swallowed, so setting the connection limit never throws to the
			// caller.
			try { ServicePointManager.FindServicePoint(address).ConnectionLimit = connections; }
			catch (Exception) { }
		}

		public static async Task<LogoFetch> Get(Uri url)
		{
			try
			{
				using (var response = await Client.GetAsync(url).ConfigureAwait(false))
				{
					// The body is read only on a success status; otherwise Bytes stays null and
					// only the status code is passed on.
					byte[] bytes = response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false) : null;
					return new LogoFetch { Status = (int)response.StatusCode, Bytes = bytes };
				}
			}
			catch (Exception) { return new LogoFetch { Status = 0 }; }
		}
	}
}
