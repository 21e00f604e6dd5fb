using System;

namespace CyleNia.TIProGUI.AlertV2
{
	/// <summary>
	/// Rules for the notice bar above the alert table: when it is wanted, when it
	/// may fold to a line, and which status texts are news rather than ordinary
	/// connection or market states.
	/// </summary>
	public static class AlertNotice
	{
		/// <summary>The status shown when the data is not live because the market is closed.</summary>
		public const string PastData = "Market closed";

		public enum BarShape
		{
			/// <summary>The bar is gone.</summary>
			Hidden,
			/// <summary>A thin accent line above the table.</summary>
			Line,
			/// <summary>The whole bar.</summary>
			Whole,
		}

		/// <summary>True when any controller wants the bar.</summary>
		public static bool BarWanted(bool backToLive, bool newestFirst, bool loadMore,
			bool waiting = false, bool pastData = false)
		{
			return backToLive || newestFirst || loadMore || waiting || pastData;
		}

		/// <summary>False while any controller needs the bar shown in full, or columns are excluded.</summary>
		public static bool CanFold(bool backToLive, bool loadMore, bool waiting,
			bool excluded)
		{
			// Only newest-first and past data allow folding; the other controllers keep the bar
			// whole.
			return !backToLive && !loadMore && !waiting && !excluded;
		}

		/// <summary>The shape the controllers and folding decide together.</summary>
		public static BarShape ShapeOf(bool wanted, bool canFold, bool folded)
		{
			if (!wanted)
				return BarShape.Hidden;
			return canFold && folded ? BarShape.Line : BarShape.Whole;
		}

		/// <summary>Folded, as the setting remembers it: an absent or unrecognized word reads open.</summary>
		public static bool FoldFromSaved(string text)
		{
			bool folded;
			return !string.IsNullOrWhiteSpace(text)
				&& bool.TryParse(text.Trim(), out folded) && folded;
		}

		public static string FoldToSaved(bool folded)
		{
			// Unfolded saves null, which FoldFromSaved reads back as open.
			return folded ? bool.TrueString : null;
		}

		/// <summary>A status that is not one of the ordinary spellings is news.</summary>
		public static bool IsNews(string status)
		{
			return !IsOrdinary(status);
		}

		/// <summary>True for an empty status or a live connection state.</summary>
		public static bool IsOrdinary(string status)
		{
			// The ordinal comparison takes only the exact "Live" or "Live " with a space after it;
			// other spellings, including past-data statuses, count as news.
			return string.IsNullOrEmpty(status) || status == "Live"
				|| status.StartsWith("Live ", StringComparison.Ordinal);
		}

		/// <summary>True when the status says the data is from a closed or extended session.</summary>
		public static bool IsPastData(string status)
		{
			return !string.IsNullOrEmpty(status)
				&& (status.StartsWith(PastData, StringComparison.Ordinal)
					|| status.StartsWith(PreMarketPastData, StringComparison.Ordinal)
					|| status.StartsWith(AfterHoursPastData, StringComparison.Ordinal));
		}

		const string PreMarketPastData = "Pre-market · ";
		const string AfterHoursPastData = "After hours · ";

		public static string CaptionNote(string status)
		{
			// Ordinary statuses give an empty string, never null.
			return IsNews(status) ? status : "";
		}
	}
}
