using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
	public static class PriceAlertMatrix
	{
		public const int DefaultClosest = 20;
		public const double DefaultWithin = 5;

		// How many of each waiting are drawn, and how far from the price an entry
		// may sit to be drawn at all.
		public static readonly int[] ClosestChoices = { 10, 20, 40, 80 };
		public static readonly double[] WithinChoices = { 1, 2, 5, 10, 25, 0 }; // 0 = any distance

		public static readonly PriceAlertState[] DefaultStates =
			new PriceAlertState[] { PriceAlertState.Working };

		public static readonly PriceAlertState[] AllStates =
			(PriceAlertState[])Enum.GetValues(typeof(PriceAlertState));

		// The nice values the vertical scale steps between.
		public static readonly double[] PercentSteps = { 0.5, 1, 2, 3, 5, 10, 20, 50 };

		public const double NearPercent = 0.5;

		// The rungs the time scale steps to: the window is the nearest one at or
		// beyond the oldest entry.
		public static readonly TimeSpan[] TimeWindows =
		{
			TimeSpan.FromMinutes(30), TimeSpan.FromHours(1), TimeSpan.FromHours(4),
			TimeSpan.FromDays(1), TimeSpan.FromDays(3), TimeSpan.FromDays(7),
			TimeSpan.FromDays(14), TimeSpan.FromDays(30), TimeSpan.FromDays(90),
			TimeSpan.FromDays(365),
		};

		public static readonly TimeSpan Knee = TimeSpan.FromMinutes(15);

		public static readonly TimeSpan[] TickLadder =
		{
			TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30), TimeSpan.FromHours(1),
			TimeSpan.FromHours(2), TimeSpan.FromHours(4), TimeSpan.FromHours(8),
			TimeSpan.FromDays(1), TimeSpan.FromDays(2), TimeSpan.FromDays(3),
			TimeSpan.FromDays(7), TimeSpan.FromDays(14), TimeSpan.FromDays(30),
			TimeSpan.FromDays(90), TimeSpan.FromDays(180), TimeSpan.FromDays(365),
		};

		// One entry as the chart wants it.
		public sealed class Dot
		{
			public PriceAlertRow Row;
			public double Percent;     // to go, signed
			public TimeSpan Age;
			public bool JustFired;
			public bool Settled;
			public bool Passed;        // past the level
			public string Key { get { return Row.Id; } }
			public string Symbol { get { return Row.Symbol; } }
			public PriceAlertState State { get { return Row.State; } }
			// Close enough to the price that its distance is worth reading.  A
			// settled entry's distance is frozen, so settling is not "near".
			public bool Near { get { return !Settled && (JustFired || Math.Abs(Percent) <= NearPercent); } }
		}

		public sealed class Picked
		{
			public readonly List<Dot> Dots = new List<Dot>();
			public readonly List<PriceAlertState> Wanted = new List<PriceAlertState>();
			public readonly Dictionary<PriceAlertState, int> SettledBy = new Dictionary<PriceAlertState, int>();
			public int Working;        // working alerts held at all
			public int NoPrice;        // of those, the ones without a quote yet
			public int Beyond;         // of the priced ones, the ones past `Within`
			public int Capped;         // of those inside `Within`, the ones past `Closest`
			public bool WorkingWanted;
			public int SettledCapped;
			public int Waiting { get { return Dots.Count(d => !d.JustFired && !d.Settled); } }
			public int Drawn(PriceAlertState state) { return Dots.Count(d => d.Settled && d.State == state); }
			public int Flashing { get { return Dots.Count(d => d.JustFired); } }
		}

		// Which alerts the chart asks about, and what is left out and why.  An
		// empty list is "ALL".
		//
		// `closest` is how many of the waiting are drawn, taking the ones nearest
		// the price first; the rest are counted and left out.
		public static Picked Pick(IEnumerable<PriceAlertRow> rows, DateTime now, int closest, double within)
		{
			return Pick(rows, now, closest, within, DefaultStates);
		}

		public static Picked Pick(IEnumerable<PriceAlertRow> rows, DateTime now, int closest, double within, IReadOnlyCollection<PriceAlertState> states)
		{
			Picked picked = new Picked();
			foreach (PriceAlertState state in AllStates)
				if (ShowsState(states, state)) picked.Wanted.Add(state);
			picked.WorkingWanted = picked.Wanted.Contains(PriceAlertState.Working);
			// Just-fired entries are taken when either Working or Triggered is asked for, because
			// they are still shown alongside the waiting ones.
			bool withSettled = picked.WorkingWanted || picked.Wanted.Contains(PriceAlertState.Triggered);
			List<Dot> waiting = new List<Dot>();
			List<Dot> flashing = new List<Dot>();
			List<Dot> settled = new List<Dot>();
			foreach (PriceAlertRow row in rows)
			{
				TimeSpan age = now - row.Created;
				// A creation time later than `now` would give a negative age; it is held at zero
				// so the time axis and the age text stay at their right-hand end.
				if (age < TimeSpan.Zero) age = TimeSpan.Zero;
				if (row.IsWorking)
				{
					if (!picked.WorkingWanted) continue;
					picked.Working++;
					double? percent = SignedPercent(row.Price, row.Current);
					if (percent == null)
					{
						picked.NoPrice++;
						continue;
					}
					// A `within` of 0 or less means any distance, so nothing is counted as beyond
					// it.
					if (within > 0 && Math.Abs(percent.Value) > within)
					{
						picked.Beyond++;
						continue;
					}
					// The percent is (level - price) / level, so a positive value means the price
					// is still below the level.  An alert rising from below has passed once that
					// value turns negative; one falling from above has passed once it turns
					// positive.
					bool passed = row.FromBelow ? percent.Value < 0 : percent.Value > 0;
					waiting.Add(new Dot { Row = row, Percent = percent.Value, Age = age, Passed = passed });
				}
				else if (row.State == PriceAlertState.Triggered && row.Cue == "Fired" && withSettled)
					flashing.Add(new Dot { Row = row, Percent = 0, Age = age, JustFired = true });
				else if (picked.Wanted.Contains(row.State))
				{
					int settledSoFar;
					picked.SettledBy.TryGetValue(row.State, out settledSoFar);
					picked.SettledBy[row.State] = settledSoFar + 1;
					settled.Add(new Dot { Row = row, Percent = 0, Age = age, Settled = true });
				}
			}
			// Waiting entries are ordered nearest the price first, then youngest, then by Id with
			// an ordinal compare so that ties always come out in the same order and the drawn set
			// does not flicker between refreshes.
			IEnumerable<Dot> chosen = waiting
				.OrderBy(d => Math.Abs(d.Percent))
				.ThenBy(d => d.Age)
				.ThenBy(d => d.Key, StringComparer.Ordinal);
			int keep = Math.Max(0, closest);
			picked.Dots.AddRange(chosen.Take(keep));
			picked.Capped = Math.Max(0, waiting.Count - keep);
			// Settled ones go after the waiting ones and are kept to the same count
			// as the waiting.  The ones shown are the most recently settled.
			IEnumerable<Dot> newSettled = settled
				.OrderByDescending(d => d.Row.Triggered ?? d.Row.Created)
				.ThenBy(d => d.Key, StringComparer.Ordinal);
			// Settled entries are capped by `closest` itself, not by how many waiting entries were
			// kept, so up to 2 × `closest` dots can be drawn before the just-fired ones are added.
			picked.Dots.AddRange(newSettled.Take(keep));
			picked.SettledCapped = Math.Max(0, settled.Count - keep);
			// Just-fired entries are never capped; every one of them is drawn, after the waiting
			// and the settled.
			picked.Dots.AddRange(flashing.OrderBy(d => d.Key, StringComparer.Ordinal));
			return picked;
		}

		public static bool ShowsState(IReadOnlyCollection<PriceAlertState> states, PriceAlertState state)
		{
			return states == null || states.Count == 0 || states.Contains(state);
		}

		// Whether a row is drawn at all, once the chart's own filter is applied.
		// An empty selection means every state.
		public static bool ShowsRow(IReadOnlyCollection<PriceAlertState> states, PriceAlertRow row)
		{
			if (ShowsState(states, row.State)) return true;
			return row.State == PriceAlertState.Triggered &&
				row.Cue == "Fired" &&
				ShowsState(states, PriceAlertState.Working);
		}

		// The nearest of the "Closest" choices to a value that came from somewhere
		// else (the shared default, a saved widget).
		public static int NearestClosest(int value)
		{
			return ClosestChoices
				.OrderBy(c => Math.Abs(c - value))
				.First();
		}

		// The nearest of the "Within" choices to a value that came from somewhere
		// else.  0 stays Any.
		public static double NearestWithin(double value)
		{
			if (value <= 0) return 0;
			return WithinChoices
				.Where(w => w > 0)
				.OrderBy(w => Math.Abs(w - value))
				.First();
		}

		// What the "Within" box says: "7.5%", or "Any distance" where there is no
		// bound at all.
		public static string WithinText(double within)
		{
			return within <= 0 ? "Any distance" : within.ToString("0.##", CultureInfo.InvariantCulture) + "%";
		}

		// How far the working price is from the level, as a share of the level, and
		// which way.  Null where there is no level to measure from or no price to
		// read one off.
		public static double? SignedPercent(double level, double? price)
		{
			if (price == null || price.Value <= 0 || level <= 0) return null;
			// Example: a level of 100 with a price of 98 gives +2; a price of 103 gives -3.
			return (level - price.Value) / level * 100;
		}

		// The smallest step at or above `largest`, kept at `current` where that is
		// larger unless the values clearly fit a smaller step.
		public static double PercentScale(double current, double largest)
		{
			largest = Math.Abs(largest);
			// A value beyond the last step still gets the last step, and Y then clamps it to the
			// edge.
			double step = PercentSteps.Last();
			foreach (double value in PercentSteps)
				if (largest <= value) { step = value; break; }
			// A step that is already larger than the current scale is taken at once, so the scale
			// grows as soon as a value needs it.
			if (step >= current) return step;
			// Shrink only when it clearly fits.
			foreach (double value in PercentSteps)
				if (largest <= value * 0.8) return Math.Min(value, current);
			return current;
		}

		// Clamped to the scale.
		public static double Y(double percent, double scale, double midY, double halfHeight)
		{
			if (scale <= 0) return midY;
			double clamped = Math.Max(-1, Math.Min(1, percent / scale));
			return midY - clamped * halfHeight;
		}

		// The percentages worth labelling: the bounds, the mark and optionally the
		// halves.
		public static List<KeyValuePair<double, string>> PercentLabels(double scale, bool halves)
		{
			var labels = new List<KeyValuePair<double, string>>();
			Action<double> add = share =>
			{
				double percent = share * scale;
				string text = share == 0 ? "0" : (percent > 0 ? "+" : "-") +
					Math.Abs(percent).ToString("0.##", CultureInfo.InvariantCulture) + "%";
				labels.Add(new KeyValuePair<double, string>(share, text));
			};
			add(1);
			if (halves) add(0.5);
			add(0);
			if (halves) add(-0.5);
			add(-1);
			return labels;
		}

		// The rung at or above the oldest entry, kept at `current` where that is
		// larger unless the oldest clearly fits a smaller rung.
		public static TimeSpan TimeWindow(TimeSpan current, TimeSpan oldest)
		{
			TimeSpan window = TimeWindows.Last();
			foreach (TimeSpan value in TimeWindows)
				if (oldest <= value) { window = value; break; }
			// A current window of zero or less means there is no earlier window yet, so the rung
			// found from the oldest entry is taken as it is.
			if (current <= TimeSpan.Zero || window >= current) return window;
			foreach (TimeSpan value in TimeWindows)
				if (value < current && oldest.TotalSeconds <= value.TotalSeconds * 0.8) return value;
			return current;
		}

		// How far along the axis an age sits, as the share of the width the window
		// gets, on a log scale.
		public static double TimeShare(TimeSpan age, TimeSpan window)
		{
			if (window <= TimeSpan.Zero) return 0;
			double span = Math.Max(0, age.TotalSeconds);
			// With a log scale of 1 + age / Knee, the last 15 minutes take as much room as the
			// long tail.  Example: in a 1-day window, an age of 15 minutes sits at log 2 / log 97,
			// about 15% of the width.
			return Math.Min(1, Math.Log(1 + span / Knee.TotalSeconds) /
				Math.Log(1 + window.TotalSeconds / Knee.TotalSeconds));
		}

		public static double TimeX(TimeSpan age, TimeSpan window, double left, double right)
		{
			// Age 0 sits at the right edge, and older entries are placed further left.
			return right - TimeShare(age, window) * (right - left);
		}

		// Every rung at or below the window that falls at least `minGap` apart.
		public static List<TimeSpan> Ticks(TimeSpan window, double width, double minGap)
		{
			var visible = new List<TimeSpan>();
			double previous = double.PositiveInfinity;
			// The rungs are walked from the largest down so that the window end keeps its label
			// and smaller ticks are dropped where they crowd it.  Ticks closer than `minGap` to
			// the right edge are skipped too.
			foreach (TimeSpan tick in TickLadder.Where(t => t <= window).Reverse())
			{
				double x = width * TimeShare(tick, window);
				if (x < minGap) continue;
				if (previous - x < minGap) continue;
				visible.Add(tick);
				previous = x;
			}
			visible.Reverse();
			return visible;
		}

		// "30m", "2h", "1d", "3mo", "1y", "18mo".
		public static string ShortSpan(TimeSpan span)
		{
			int minutes = (int)Math.Round(span.TotalMinutes);
			if (minutes < 60) return minutes + "m";
			if (minutes < 60 * 24)
			{
				// Example: 90 minutes gives "1h30m" and 120 minutes gives "2h".
				int hours = minutes / 60, left = minutes % 60;
				return hours + (left == 0 ? "h" : "h" + left + "m");
			}
			int days = (int)Math.Round(span.TotalDays);
			// Whole years are tried first, then 30-day months, then weeks, so 90 days reads "3mo"
			// and 14 days reads "2w".
			if (days >= 365 && days % 365 == 0) return days / 365 + "y";
			if (days >= 30 && days % 30 == 0) return days / 30 + "mo";
			if (days >= 7 && days % 7 == 0) return days / 7 + "w";
			return days + "d";
		}

		// "3 days ago", for a card.
		public static string AgeText(TimeSpan age)
		{
			if (age < TimeSpan.FromMinutes(1)) return "just now";
			if (age < TimeSpan.FromHours(1)) return (int)age.TotalMinutes + " min ago";
			if (age < TimeSpan.FromDays(1))
				return (int)age.TotalHours + " h" +
					(age.Minutes > 0 ? " " + age.Minutes + " min" : "") + " ago";
			if (age < TimeSpan.FromDays(14))
			{
				int days = (int)age.TotalDays;
				return days + (days == 1 ? " day ago" : " days ago");
			}
			if (age < TimeSpan.FromDays(60))
				return (int)(age.TotalDays / 7) + " weeks ago";
			int months = (int)(age.TotalDays / 30);
			return months + (months == 1 ? " month ago" : " months ago");
		}

		public const int Levels = 4;

		public static double TagHeight(int level, double scale = 1)
		{
			// Level 3 and above are plain dots, and a dot's size does not follow `scale`.
			if (level >= 3) return DotSize;
			return (level == 0 ? 22 : level == 1 ? 19 : 16) * scale;
		}

		// What a level can paint: level 0 a symbol and a distance ("SPY  -1.8%"),
		// levels 1 and 2 the symbol alone.  Level 3 and above are dots.
		public const double DotSize = 9;
		const double Gap = 2;

		public static double TagWidth(int level, double textWidth, double scale = 1)
		{
			if (level >= 3) return DotSize;
			return textWidth + (level == 0 ? 16 : level == 1 ? 12 : 8) * scale;
		}

		// Small distances need the room: "-0.3%" says nothing, "-0.31%" tells two
		// entries where to sit.  Big ones would read "+12.34%".
		public static string DistanceText(double percent)
		{
			double size = Math.Abs(percent);
			string format = size < 1 ? "0.00" : size < 10 ? "0.0" : "0";
			string text = size.ToString(format, CultureInfo.InvariantCulture);
			// A distance that rounds to nothing reads "0%" with no sign, so a level right at the
			// price never shows "+0.00%".
			return text == "0.00" || text == "0.0" || text == "0" ? "0%" :
				(percent < 0 ? "-" : "+") + text + "%";
		}

		public static string TagText(string symbol, double percent, int level, bool settled = false)
		{
			// A settled entry's distance is frozen, so even at level 0 only its symbol is shown.
			if (level == 0 && !settled) return symbol + "  " + DistanceText(percent);
			return level < 3 ? symbol : "";
		}

		// Moves the tags off the drawn points and pushes crowded ones apart,
		// dropping a level while any still overlap, and returns the level used.
		public static int Arrange(IList<Spot> spots, Func<string, int, double> textWidth, Area plot, double scale = 1)
		{
			if (spots.Count == 0) return 0;
			int level = 0;
			// Every spot is measured again at each level, because a smaller level gives a smaller
			// tag.  The last level is kept even when its tags still overlap.
			for (; level < Levels; level++)
			{
				foreach (Spot spot in spots)
				{
					spot.Level = level;
					spot.Height = TagHeight(level, scale);
					spot.Width = TagWidth(level, level >= 3 ? 0 : textWidth(TagText(spot.Symbol, spot.Percent, level, spot.Settled), level), scale);
					spot.TagX = Clamp(spot.X, plot.Left + spot.Width / 2, plot.Right - spot.Width / 2);
					spot.TagY = Clamp(spot.Y, plot.Top + spot.Height / 2, plot.Bottom - spot.Height / 2);
				}
				Spread(spots, plot);
				// The loop stops at the first level with no overlaps, so the level returned is the
				// richest one that fits.
				if (level == Levels - 1 || Overlaps(spots) == 0) break;
			}
			return level;
		}

		// Up to 24 sweeps; each collision moves the two tags apart by half their
		// overlap each.  Repair settles what is left.
		static void Spread(IList<Spot> spots, Area plot)
		{
			// Sorting by position and then by Key gives the same pushes on every run for the same
			// input.
			List<Spot> line = spots.OrderBy(s => s.TagX).ThenBy(s => s.Key, StringComparer.Ordinal).ToList();
			for (int sweep = 0; sweep < 24; sweep++)
			{
				bool moved = false;
				for (int i = 0; i < line.Count; i++)
				for (int j = i + 1; j < line.Count; j++)
				{
					Spot a = line[i], b = line[j];
					if (Math.Abs(b.TagY - a.TagY) >= (a.Height + b.Height) / 2 + Gap) continue;
					double needed = (a.Width + b.Width) / 2 + Gap;
					double dx = b.TagX - a.TagX;
					// The 0.01 slack stops two tags that already sit about exactly `needed` apart
					// from being nudged over and over by rounding.
					if (Math.Abs(dx) >= needed - 0.01) continue;
					double push = (needed - Math.Abs(dx)) / 2;
					double sign = dx < 0 ? -1 : 1;
					a.TagX = Clamp(a.TagX - push * sign, plot.Left + a.Width / 2, plot.Right - a.Width / 2);
					b.TagX = Clamp(b.TagX + push * sign, plot.Left + b.Width / 2, plot.Right - b.Width / 2);
					moved = true;
				}
				if (!moved) break;
			}
			Repair(line, plot);
		}

		static bool Touching(Spot a, Spot b) { return Math.Abs(b.TagY - a.TagY) < (a.Height + b.Height) / 2 + Gap; }
		static double Room(Spot a, Spot b) { return (a.Width + b.Width) / 2 + Gap; }
		static void Repair(IList<Spot> line, Area plot)
		{
			List<Spot> by = line.OrderBy(s => s.TagX).ThenBy(s => s.Key, StringComparer.Ordinal).ToList();
			// In the forward pass, each tag is pushed right of every earlier tag it touches on the
			// vertical axis.  The backward pass then pulls tags left from the right edge, and the
			// last clamp keeps them all inside the plot even if that brings back a little overlap.
			for (int i = 0; i < by.Count; i++)
				for (int k = 0; k < i; k++)
					if (Touching(by[k], by[i])) by[i].TagX = Math.Max(by[i].TagX, by[k].TagX + Room(by[k], by[i]));
			for (int i = by.Count - 1; i >= 0; i--)
			{
				Spot a = by[i];
				a.TagX = Math.Min(a.TagX, plot.Right - a.Width / 2);
				for (int k = i + 1; k < by.Count; k++)
					if (Touching(a, by[k])) a.TagX = Math.Min(a.TagX, by[k].TagX - Room(a, by[k]));
			}
			foreach (Spot a in by) a.TagX = Clamp(a.TagX, plot.Left + a.Width / 2, plot.Right - a.Width / 2);
		}

		public struct Area
		{
			public double Left, Top, Right, Bottom;
			public Area(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
		}

		public sealed class Spot
		{
			public string Key, Symbol;
			public double Percent;
			public bool Settled;
			public double X, Y;          // where the point is
			public double TagX, TagY;    // the middle of the tag
			public double Width, Height;
			public int Level;
		}

		// How many pairs of tags still overlap.
		public static int Overlaps(IList<Spot> spots)
		{
			int n = 0;
			for (int i = 0; i < spots.Count; i++)
				for (int j = i + 1; j < spots.Count; j++)
				{
					Spot a = spots[i], b = spots[j];
					// Overlaps uses the same 2-pixel gap as Spread with a 0.01 slack, so tags that
					// Spread has just separated are not counted again.
					if (Math.Abs(b.TagY - a.TagY) >= (a.Height + b.Height) / 2 + 2 - 0.01) continue;
					if (Math.Abs(b.TagX - a.TagX) >= (a.Width + b.Width) / 2 + 2 - 0.01) continue;
					n++;
				}
			return n;
		}

		// A range that cannot hold both ends has no right answer; the middle is
		// the least wrong one.
		public static double Clamp(double v, double lo, double hi)
		{
			// Where a tag is wider than the plot, lo is greater than hi, so the tag is centred
			// instead.
			return hi < lo ? (lo + hi) / 2 : Math.Max(lo, Math.Min(hi, v));
		}

		// What the head of the list says: how many of the ones it was given the
		// chart is showing, and what is left out.  Several versions, richest
		// first, so the head shows as much as there is room for.
		public static string[] Summaries(Picked picked, int closest, double within)
		{
			List<string> parts = new List<string>();
			if (picked.WorkingWanted)
				parts.Add(picked.Waiting + " of " + picked.Working + " working");
			foreach (PriceAlertState state in picked.Wanted)
			{
				if (state == PriceAlertState.Working) continue;
				int asked;
				picked.SettledBy.TryGetValue(state, out asked);
				int drawn = picked.Drawn(state);
				if (state == PriceAlertState.Triggered)
				{
					// Just-fired entries are Triggered too, so they are added to that state's
					// count of alerts asked for and drawn.
					asked += picked.Flashing;
					drawn += picked.Flashing;
				}
				if (asked == 0) continue;
				parts.Add((drawn < asked ? drawn + " of " + asked :
					asked.ToString(CultureInfo.InvariantCulture)) + " " + state.ToString().ToLowerInvariant());
			}
			string counted = parts.Count == 0 ? "0 alerts" : string.Join(", ", parts.ToArray());
			var left = new List<string>();
			if (picked.Beyond > 0) left.Add(picked.Beyond + " beyond " + WithinText(within));
			if (picked.Capped > 0) left.Add(picked.Capped + " past the closest " + closest);
			if (picked.SettledCapped > 0) left.Add(picked.SettledCapped + " past the newest " + closest);
			if (picked.NoPrice > 0) left.Add(picked.NoPrice + " waiting for a price");
			if (left.Count == 0) return new[] { counted };
			int rest = picked.Beyond + picked.Capped + picked.SettledCapped + picked.NoPrice;
			// The summaries are given longest first, so the head can fall back to a shorter form
			// when there is no room.
			return new[]
			{
				counted + "  ·  " + string.Join("  ·  ", left.ToArray()),
				counted + "  ·  " + rest + " left out",
				counted,
			};
		}

		// What the middle of the picture says when there is nothing to draw.
		public static string EmptyNote(Picked picked, double within)
		{
			if (picked.Dots.Count > 0) return null;   // something is drawn: the words next to them say how much is left out
			if (picked.WorkingWanted && picked.Working > 0)
			{
				// This is reached only when nothing is drawn, so a NoPrice count equal to Working
				// means no working alert had a quote.
				if (picked.NoPrice == picked.Working)
					return "Waiting for prices. The tags appear as the quotes arrive.";
				if (picked.Beyond > 0)
					return picked.Beyond + (picked.Beyond == 1 ? " alert is" : " alerts are") +
						" more than " + WithinText(within) + " from the price. Choose a larger \"Within\" to see " +
						(picked.Beyond == 1 ? "it." : "them.");
				return "Nothing to draw yet.";
			}
			if (picked.WorkingWanted && picked.Wanted.Count == 1)
				return "No working alerts. An alert that is waiting for its price appears here as a tag.";
			// An empty selection normalises to every state in Wanted, so it also gives the general
			// note.
			if (picked.Wanted.Count >= AllStates.Length) return "No alerts to show.";
			return "No " + StatesWords(picked.Wanted) + " alerts. Choose other states in the bar to see more.";
		}

		// The lines of a dot's card, top to bottom.
		public static List<string> CardLines(Dot dot, DateTime now)
		{
			PriceAlertRow row = dot.Row;
			List<string> lines = new List<string>();
			lines.Add(row.Symbol + (row.Company.Length > 0 ? "  ·  " + row.Company : ""));
			lines.Add((row.FromBelow ? "Rises to " : "Falls to ") + row.PriceText +
				(row.Current.HasValue ? "  ·  now " + row.CurrentText : ""));
			if (dot.JustFired)
				lines.Add("Just fired");
			else if (dot.Settled)
				lines.Add(SettledText(row, now));
			else if (dot.Passed)
				lines.Add("The price is past the level; the alert fires when the server confirms it");
			else
				lines.Add(DistanceText(Math.Abs(dot.Percent)).TrimStart('+') + " to go" +
					(row.ToGo.HasValue ? " (" + PriceAlertText.Number(Math.Abs(row.ToGo.Value), row.Price < 1 ? "N4" : "N2") + ")" : ""));
			lines.Add("Made " + AgeText(dot.Age) + "  ·  " + PriceAlertText.Moment(row.Created, now));
			if (!dot.Settled && row.Expires.HasValue && row.Expires.Value > now)
				lines.Add("Expires in " + PriceAlertText.Span(row.Expires.Value - now));
			if (!string.IsNullOrWhiteSpace(row.Notes))
				lines.Add(row.Notes.Length > 80 ? row.Notes.Substring(0, 79) + "…" : row.Notes);
			return lines;
		}

		static string SettledText(PriceAlertRow row, DateTime now)
		{
			switch (row.State)
			{
				case PriceAlertState.Triggered:
					string text = "Triggered" + (row.Triggered.HasValue ? " at " + PriceAlertText.Moment(row.Triggered.Value, now) : "");
					if (row.SinceTriggered.HasValue)
						text += "  ·  " + row.SinceTriggeredText + " since";
					return text;
				case PriceAlertState.Expired:
					return "Expired" + (row.Expires.HasValue ? " at " + PriceAlertText.Moment(row.Expires.Value, now) : "");
				default:
					return "Invalidated";
			}
		}

		public static string StatesKey(IReadOnlyCollection<PriceAlertState> states)
		{
			// The empty list is the stored form of all states, so it is written as "ALL", which
			// ParseStates reads back as the empty list.
			if (states.Count == 0) return "ALL";

			return string.Join(",", AllStates.Where(s => states.Contains(s)).Select(s => s.ToString().ToUpperInvariant()));
		}

		// For the window text: one word keeps its case, several join in enum order.
		public static string StatesText(IReadOnlyCollection<PriceAlertState> states, bool words)
		{
			if (states.Count == 0 || states.Count >= AllStates.Length)
				return words ? "All states" : "All";
			// With words on, two states are still short enough to be listed by name.
			if (states.Count == 1 || (words && states.Count == 2))
				return string.Join(", ", AllStates.Where(s => states.Contains(s)).Select(s => s.ToString()));
			return states.Count + " states";
		}

		public static string StatesWords(IEnumerable<PriceAlertState> states)
		{
			List<string> words = states.Select(s => s.ToString().ToLowerInvariant()).ToList();
			if (words.Count <= 1) return string.Concat(words);
			return string.Join(", ", words.Take(words.Count - 1)) + " or " + words[words.Count - 1];
		}

		public static List<PriceAlertState> NormalizeStates(IEnumerable<PriceAlertState> states)
		{
			HashSet<PriceAlertState> wanted = new HashSet<PriceAlertState>(states ?? Enumerable.Empty<PriceAlertState>());
			List<PriceAlertState> normalized = AllStates.Where(s => wanted.Contains(s)).ToList();
			// All is stored as the empty list.
			return normalized.Count == AllStates.Length ? new List<PriceAlertState>() : normalized;
		}

		public static bool IsDefaultStates(IReadOnlyCollection<PriceAlertState> states)
		{
			return states.Count == 1 && states.Contains(PriceAlertState.Working);
		}

		public static List<PriceAlertState> ParseStates(string text)
		{
			text = (text ?? "").Trim();

			// An empty text gives the default states (Working only), not all states.
			if (text.Length == 0) return new List<PriceAlertState>(DefaultStates);
			if (string.Equals(text, "ALL", StringComparison.OrdinalIgnoreCase)) return new List<PriceAlertState>();

			var states = new List<PriceAlertState>();
			foreach (string part in text.Split(','))
			{
				PriceAlertState state;
				// Enum.TryParse also takes numbers that name no member, so IsDefined drops them.
				if (Enum.TryParse(part.Trim(), true, out state) && Enum.IsDefined(typeof(PriceAlertState), state))
					states.Add(state);
			}

			// Text in which no part can be read falls back to the default states, not to all
			// states.
			return states.Count == 0 ? new List<PriceAlertState>(DefaultStates) : NormalizeStates(states);
		}
	}
}
