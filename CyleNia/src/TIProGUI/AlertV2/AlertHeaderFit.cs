using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.AlertV2 {
	/// <summary>
	/// What a heading is shown as so nothing has to be clipped: the full heading, the
	/// abbreviated one instead, and the text at a smaller size or across more lines.
	/// Pure arithmetic; widths are measured through the caller's function, so the
	/// decisions can be checked off the UI thread.
	/// </summary>
	public static class AlertHeaderFit
	{
		/// <summary>How far below the asked size a heading may be drawn.</summary>
		public const double MostShrunk = 2.0;
		/// <summary>The size a heading is never shrunk below.</summary>
		public const double SmallestSize = 9;

		/// <summary>
		/// How much room a text must have beyond its measured width to count as
		/// fitting.
		/// </summary>
		const double Slack = 2.0;

		/// <summary>
		/// The smallest size a heading asked for at <paramref name="size"/> may be
		/// drawn at.
		/// </summary>
		public static double Floor(double size) {
			// Shrinks by at most 2 and never below 9, and never grows: 14 gives 12, 10 gives 9,
			// and 8 stays 8.
			return Math.Min(size, Math.Max(SmallestSize, size - MostShrunk));
		}

		/// <summary>
		/// What every heading in a header row is drawn as. A heading that fits its room
		/// at the asked size is shown in full, otherwise as its abbreviation. The row's
		/// height in lines is the most any such heading needs at the smallest size;
		/// every heading then takes the largest size, stepping down from the asked one,
		/// at which it needs no more lines than that. A heading with no measured room
		/// is shown in full at the asked size.
		/// </summary>
		/// <param name="width">The width of a text at a given size, in the unit the rooms are stated in.</param>
		public static Choice[] ChooseRow(IList<Heading> headings, double size, Func<string, double, double> width) {
			int count = headings.Count;
			var text = new string[count];
			var isFull = new bool[count];
			var hasRoom = new bool[count];
			int height = 1;
			double floor = Floor(size);
			for (int i = 0; i < count; i++) {
				var heading = headings[i];
				string full = heading.Full ?? "";
				// A missing abbreviation falls back to the full heading, which then counts as
				// IsFull.
				string abbreviated = string.IsNullOrEmpty(heading.Abbreviated) ? full : heading.Abbreviated;
				hasRoom[i] = heading.Room > 0;
				if (!hasRoom[i]) {
					text[i] = full;
					isFull[i] = true;
					continue;
				}
				bool hasIt = width(full, size) + Slack <= heading.Room;
				text[i] = hasIt ? full : abbreviated;
				isFull[i] = hasIt || abbreviated == full;
				// Only headings that did not fit set the row height, measured at the floor size
				// where they are most compact.
				if (!hasIt)
					height = Math.Max(height, Lines(text[i], floor, heading.Room, width));
			}
			var choices = new Choice[count];
			for (int i = 0; i < count; i++) {
				if (!hasRoom[i]) {
					choices[i] = new Choice {
						Text = text[i], Size = size, Lines = 2, IsFull = true
					};
					continue;
				}
				double room = headings[i].Room, chosen = floor;
				// Sizes step down by whole units from the asked size, so an asked 12.5 tries 12.5,
				// 11.5 and 10.5 against a floor of 10.5.
				for (double attempt = size; attempt >= floor - 1e-9; attempt--)
				{
					if (Lines(text[i], attempt, room, width) <= height) {
						chosen = attempt; break;
					}
				}
				choices[i] = new Choice {
					Text = text[i],
					Size = Math.Max(chosen, floor),
					Lines = Lines(text[i], Math.Max(chosen, floor), room, width),
					IsFull = isFull[i],
				};
			}
			return choices;
		}

		public static Choice Choose(string full, string abbreviated, double room, double size, Func<string, double, double> width) {
			return ChooseRow(new[] { new Heading { Full = full, Abbreviated = abbreviated, Room = room } }, size, width)[0];
		}
		/// <summary>
		/// How many lines a text needs at a size within the room, breaking only between
		/// words; a word wider than the room counts for as many lines as its width
		/// needs. A text that fits whole takes one line.
		/// </summary>
		public static int Lines(string text, double size, double room, Func<string, double, double> width) {
			if (string.IsNullOrWhiteSpace(text))
				return 1;
			if (width(text, size) + Slack <= room)
				return 1;
			string[] words = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			// The slack is taken off the capacity, which is held to at least 1 so the division
			// below cannot be by zero or a negative number.
			double gap = width(" ", size), capacity = Math.Max(1, room - Slack);
			int lines = 1;
			double laid = 0;
			foreach (var word in words) {
				double measured = width(word, size);
				if (measured > capacity) {
					if (laid > 0)
						lines++;
					// A word wider than the room takes whole lines of its own. For example, 250
					// within a capacity of 100 adds 3 lines, and the infinite laid width forces
					// the next word onto a new line.
					lines += (int)Math.Ceiling(measured / capacity) - 1;
					laid = double.PositiveInfinity;
				} else if (laid <= 0) {
					laid = measured;
				} else if (laid + gap + measured <= capacity) {
					laid += gap + measured;
				} else {
					lines++;
					laid = measured;
				}
			}
			return lines;
		}

		public struct Choice {
			public string Text;
			public double Size;
			public int Lines;
			/// <summary>
			/// False when the abbreviation is shown in place of a different full heading.
			/// </summary>
			public bool IsFull;
			/// <summary>
			/// Whether the text takes more than one line.
			/// </summary>
			public bool Wraps { get { return Lines > 1; } }
		}
		public struct Heading {
			public string Full;
			public string Abbreviated;
			/// <summary>The room the heading has, or 0 while none has been measured.</summary>
			public double Room;
		}
	}
}
