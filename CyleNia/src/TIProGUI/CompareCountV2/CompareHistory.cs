using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.CompareCountV2
{
	/// <summary>
	/// Pure data for the make-up from history: how far back a request for history ought to reach, how
	/// the alerts it brought in are then binned onto the grid, and where the stretch actually covered
	/// starts.  No server, no form — kept that way so it can be tested.
	/// </summary>
	public static class CompareHistory
	{
		public const int DefaultLookbackPoints = 180;
		public const int DefaultMaxRowsPerSide = 8000;

		/// <summary>
		/// The oldest time to ask for: the given number of steps before the grid's start, but never
		/// earlier than that day's midnight.
		/// </summary>
		public static DateTime LookbackBound(DateTime gridStart, int stepSeconds, int lookbackPoints)
		{
			// The product is taken in double so a large step times many points cannot overflow
			// int; 60 s by 180 points reaches back 3 hours.
			DateTime bound = gridStart - TimeSpan.FromSeconds((double)stepSeconds * lookbackPoints);
			DateTime midnight = gridStart.Date;
			// A grid starting at 01:30 with that step is held to midnight rather than reaching
			// into the previous day.
			return bound < midnight ? midnight : bound;
		}

		/// <summary>
		/// The oldest moment the stretch covered from: the one that was asked for when the server carried
		/// on all the way to it, otherwise the oldest alert that did arrive.  If nothing arrived the
		/// result is DateTime.MaxValue.
		/// </summary>
		public static DateTime CoveredFrom(bool reachedOldest, DateTime oldestAsked, IReadOnlyCollection<DateTime> times)
		{
			if (reachedOldest)
				return oldestAsked;
			// Nothing arrived and the server did not reach the end, so MaxValue is returned, later
			// than any real alert.
			DateTime oldest = DateTime.MaxValue;
			foreach (DateTime time in times)
				if (time < oldest)
					oldest = time;
			return oldest;
		}

		/// <summary>
		/// Drops each observation into the whole interval it falls in, counting back from gridStart.
		/// The returned intervals run oldest first and carry the same "full width to their left"
		/// convention as CrossingWriter.BuildOfficialIntervals, so they drop straight onto the
		/// existing grid.
		///
		/// gridStart must already be the newest whole interval, exactly as it is for
		/// BuildOfficialIntervals.
		/// </summary>
		public static List<HistoryInterval> Bucket(
			IEnumerable<DateTime> bullishTimes, IEnumerable<DateTime> bearishTimes,
			DateTime gridStart, int stepSeconds, DateTime earliest, int maxIntervals)
		{
			if (stepSeconds < 1)
				throw new ArgumentOutOfRangeException("stepSeconds");
			// Only whole intervals count: 3 hours and 50 seconds back at a 60 s step gives 180,
			// and the 50 seconds left over are dropped.
			int count = earliest >= gridStart ? 0 :
				(int)Math.Floor((gridStart - earliest).TotalSeconds / stepSeconds);
			if (count > maxIntervals)
				count = maxIntervals;
			// Zero or fewer intervals gives an empty list rather than an error, and so does a
			// maxIntervals of zero.
			var intervals = new List<HistoryInterval>(count);
			if (count <= 0)
				return intervals;
			var bullish = new int[count];
			var bearish = new int[count];
			// Only whole intervals between the oldest one counted and gridStart are filled, so an alert
			// dated past gridStart falls outside and brings nothing rather than being folded into a bar.
			Count(bullishTimes, gridStart, stepSeconds, bullish);
			Count(bearishTimes, gridStart, stepSeconds, bearish);
			// The arrays hold the newest interval at index 0, so reading them backwards hands the
			// list out oldest first.
			for (int i = count - 1; i >= 0; i--)
				intervals.Add(new HistoryInterval(
					gridStart - TimeSpan.FromSeconds(i * (double)stepSeconds), bullish[i], bearish[i]));
			return intervals;
		}

		private static void Count(IEnumerable<DateTime> times, DateTime gridStart, int stepSeconds, int[] intoNewestFirst)
		{
			if (times == null)
				return;
			foreach (DateTime time in times)
			{
				// An alert exactly at gridStart counts as 0 seconds behind and goes into index 0.
				double behind = (gridStart - time).TotalSeconds;
				if (behind >= 0)
				{
					int index = (int)Math.Floor(behind / stepSeconds);
					// Alerts older than the last counted interval fall past the end of the array
					// and are not counted.
					if (index < intoNewestFirst.Length)
						intoNewestFirst[index]++;
				}
			}
		}
	}
}
