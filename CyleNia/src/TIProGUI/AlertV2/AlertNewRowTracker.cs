using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.AlertV2
{
	// Which rows are still lit, and until when.
	public sealed class AlertNewRowTracker<T>
	{
		private readonly List<KeyValuePair<DateTime, T>> _lit =
			new List<KeyValuePair<DateTime, T>>();

		public int Count => _lit.Count;

		public void Add(T row, DateTime until)
		{
			_lit.Add(new KeyValuePair<DateTime, T>(until, row));
		}

		// Takes out and returns the rows whose time is up at this moment.
		public List<T> TakeExpired(DateTime now)
		{
			List<T> done = new List<T>();
			List<KeyValuePair<DateTime, T>> kept = new List<KeyValuePair<DateTime, T>>();
			foreach (KeyValuePair<DateTime, T> burn in _lit)
			{
				// A row whose time equals now counts as expired.
				if (burn.Key <= now)
				{
					done.Add(burn.Value);
				}
				else
				{
					kept.Add(burn);
				}
			}
			// Rebuilt rather than removed in place, so the list is not changed while it is being
			// walked.
			_lit.Clear();
			_lit.AddRange(kept);
			return done;
		}

		public void Clear()
		{
			_lit.Clear();
		}
	}
}
