using System;

namespace CyleNia.TIProGUI.AlertV2 {
	/// <summary>
	/// What is allowed of one header row's fitting: the same call decided twice in a
	/// row says nothing measured has changed, and more than a handful of them in a
	/// second is an oscillation this stops, because writing the chosen size back
	/// changes what the next call is asked and back again.
	/// </summary>
	public sealed class HeaderFitGuard
	{
		/// <summary>How far a width may change and still be the same span to decide a row from.</summary>
		public const double SameRoom = 0.5;
		/// <summary>How many decisions are allowed in any one window before the next one waits it out.</summary>
		public const int MostChoices = 4;
		public const double WindowMs = 1000;

		readonly double[] _times = new double[MostChoices];
		bool _any;
		double _room;
		string _full;
		string _abbreviated;
		string _font;
		int _count;
		double _retryAtMs;

		/// <summary>Whether the last asking was turned back by the rate rather than by the spans.</summary>
		public bool Capped { get; private set; }

		public double RetryAfterMs(double nowMs) { return Math.Max(1, _retryAtMs - nowMs); }

		public bool Allow(double room, string full, string abbreviated, string font, double nowMs) {
			Capped = false;
			// An unchanged request is refused without counting against the rate, so repeated
			// layout passes cost nothing.
			if (_any && Math.Abs(room - _room) < SameRoom
				&& string.Equals(full, _full, StringComparison.Ordinal)
				&& string.Equals(abbreviated, _abbreviated, StringComparison.Ordinal)
				&& string.Equals(font, _font, StringComparison.Ordinal))
			{
				return false;
			}
			// Timestamps older than the window are dropped while keeping the order, so _times[0]
			// is always the oldest one still counted.
			int kept = 0;
			for (int i = 0; i < _count; i++) {
				if (nowMs - _times[i] < WindowMs)
					_times[kept++] = _times[i];
			}
			_count = kept;
			if (_count >= MostChoices) {
				Capped = true;
				// Retry when the oldest counted decision leaves the window. RetryAfterMs reports
				// at least 1 ms.
				_retryAtMs = _times[0] + WindowMs;
				return false;
			}
			// Only an allowed decision is remembered, so a capped request with new values is not
			// treated as a repeat the next time.
			_times[_count++] = nowMs;
			_any = true;
			_room = room;
			_full = full;
			_abbreviated = abbreviated;
			_font = font;
			return true;
		}
	}
}
