using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.AlertV2 {
	/// <summary>
	/// How the alert table's available width is divided among its columns once every
	/// column has been asked how wide it would like to be. Pure arithmetic, kept here
	/// so it can be checked off the UI thread.
	/// </summary>
	public static class AlertColumnFit {
		public struct Column {
			/// <summary>
			/// A column's share of whatever room is left to hand out. It is a share,
			/// not a width.
			/// </summary>
			public double Weight;
			public double Minimum;
			/// <summary>
			/// A width the column has been given and keeps, never below its minimum,
			/// rather than taking a share by weight.
			/// </summary>
			public double? Chosen;
		}

		/// <summary>
		/// Every column's width, in the list's order. When every minimum fits, a column
		/// with a chosen width keeps it, one without weight gets its minimum, and the
		/// rest share what is left in proportion to weight, none below its minimum.
		/// When they do not all fit, columns without a chosen width get their minimums
		/// and those with one share what is left in proportion to it, none below its
		/// minimum.
		/// </summary>
		public static double[] Fit(IList<Column> columns, double available) {
			int n = columns.Count;
			var widths = new double[n];
			// A negative available width is treated as no room at all.
			double left = Math.Max(0, available);
			double held = 0, totalMinimum = 0;
			foreach (var column in columns) {
				if (column.Chosen is double wanted)
					held += Math.Max(wanted, column.Minimum);
				else
					totalMinimum += column.Minimum;
			}
			// Chosen widths, raised to their minimums, count against the room together with the
			// minimums of the unchosen columns.
			bool everyMinimumFits = held + totalMinimum <= left;
			var weights = new double[n];
			var locked = new bool[n];
			for (int i = 0; i < n; i++) {
				var column = columns[i];
				// When every minimum fits, chosen widths are fixed. When they do not, the chosen
				// columns become the weighted ones instead, sharing by their chosen width.
				if (column.Chosen is double kept && everyMinimumFits) {
					widths[i] = Math.Max(kept, column.Minimum);
				} else if (column.Chosen is null && (column.Weight <= 0 || !everyMinimumFits)) {
					widths[i] = column.Minimum;
				} else {
					weights[i] = column.Chosen is double settled ? Math.Max(settled, column.Minimum) : column.Weight;
					continue;
				}
				locked[i] = true;
				left -= widths[i];
			}
			// Each pass either fixes every column whose share would fall under its minimum and
			// shares out again, or hands out the final shares. A column fixed at its minimum is
			// never unfixed, so the loop ends.
			while (true) {
				double weight = 0;
				for (int i = 0; i < n; i++) {
					if (!locked[i])
						weight += weights[i];
				}
				if (weight <= 0)
					break;
				// With no room left, the share is 0, so every weighted column with a positive
				// minimum drops to its minimum.
				double share = left > 0 ? left / weight : 0;
				bool dropped = false;
				for (int i = 0; i < n; i++) {
					if (locked[i])
						continue;
					if (weights[i] * share >= columns[i].Minimum)
						continue;
					widths[i] = columns[i].Minimum;
					locked[i] = true;
					left -= widths[i];
					dropped = true;
				}
				if (dropped)
					continue;
				for (int i = 0; i < n; i++) {
					if (!locked[i])
						widths[i] = weights[i] * share;
				}
				break;
			}
			return widths;
		}

		/// <summary>
		/// Lays the widths along whole device pixels, <paramref name="scale"/> being
		/// device pixels per unit. Each width is floored, but never below its column's
		/// minimum in pixels. The pixels left of the available width go one at a time
		/// to the weighted columns without a chosen width, largest remainder first;
		/// when there are such columns, any overrun is taken back a pixel at a time
		/// from the widest column still above its minimum.
		/// </summary>
		public static double[] SnapToPixels(IList<Column> columns, double[] widths, double available, double scale) {
			if (!(scale > 0))
				scale = 1;
			int n = widths.Length;
			var whole = new long[n];
			var minimum = new long[n];
			var remainder = new double[n];
			long laidDown = 0, totalMinimum = 0;
			for (int i = 0; i < n; i++) {
				double exact = widths[i] * scale;
				// The 1e-6 nudges keep floating point error from losing or adding a pixel. For
				// example, 99.9999999 becomes 100, not 99.
				whole[i] = (long)Math.Floor(exact + 1e-6);
				remainder[i] = Math.Max(0, exact - whole[i]);
				minimum[i] = (long)Math.Ceiling(columns[i].Minimum * scale - 1e-6);
				if (whole[i] < minimum[i]) {
					whole[i] = minimum[i];
					remainder[i] = 0;
				}
				laidDown += whole[i];
				totalMinimum += minimum[i];
			}
			// The target is never below the sum of the pixel minimums, and a negative result is an
			// overrun to be taken back.
			long extras = Math.Max((long)Math.Floor(Math.Max(0, available) * scale + 1e-6), totalMinimum) - laidDown;
			var wanting = new List<int>();
			for (int i = 0; i < n; i++) {
				if (columns[i].Weight > 0) {
					var column = columns[i];
					if (!column.Chosen.HasValue)
						wanting.Add(i);
				}
			}
			// With no weighted unchosen columns, no extras are given out and no overrun is taken
			// back, so the total may differ from the available width.
			if (wanting.Count == 0)
				return ToDips(whole, scale);
			while (extras > 0) {
				int index = wanting[0];
				foreach (int other in wanting) {
					if (remainder[other] > remainder[index])
						index = other;
				}
				whole[index]++;
				// A column that has received a pixel is marked -1 so every other wanting column
				// gets one before it gets a second; once all are marked, the round resets.
				remainder[index] = -1;
				extras--;
				bool allSpent = true;
				foreach (int other in wanting) {
					if (remainder[other] >= 0) {
						allSpent = false;
						break;
					}
				}
				if (allSpent) {
					foreach (int other in wanting)
						remainder[other] = 0;
				}
			}
			while (extras < 0) {
				int index = -1;
				for (int i = 0; i < n; i++) {
					if (whole[i] <= minimum[i])
						continue;
					if (index < 0 || whole[i] > whole[index])
						index = i;
				}
				// Overrun that cannot be taken back because every column is at its minimum is left
				// in place.
				if (index < 0)
					break;
				whole[index]--;
				extras++;
			}
			return ToDips(whole, scale);
		}

		static double[] ToDips(long[] pixels, double scale) {
			var dips = new double[pixels.Length];
			for (int i = 0; i < pixels.Length; i++)
				dips[i] = pixels[i] / scale;
			return dips;
		}
	}
}
