using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.AlertV2 {
	/// <summary>
	/// Every alert a version 2 window has received, newest first.
	/// </summary>
	public sealed class AlertHistoryPage
	{
		/// <summary>
		/// The piece the last call to Add was given, newest first.
		/// </summary>
		public IReadOnlyList<AlertRowV2> LastPiece { get; private set; } = new List<AlertRowV2>();

		/// <summary>
		/// Kept newest first at all times; Add may swap in a newly sorted list, so callers holding
		/// Rows can be left with a stale list.
		/// </summary>
		List<AlertRowV2> _rows = new List<AlertRowV2>();

		public IReadOnlyList<AlertRowV2> Rows { get { return _rows; } }
		public int Count { get { return _rows.Count; } }

		/// <summary>
		/// New lists are made rather than cleared, so a list handed out earlier through Rows or
		/// LastPiece keeps its contents.
		/// </summary>
		public void Clear() { _rows = new List<AlertRowV2>(); LastPiece = new List<AlertRowV2>(); }

		/// <summary>
		/// A piece no newer than everything held goes straight to the end without
		/// sorting again; anything else puts the whole list back in newest first order.
		/// </summary>
		public Arrival Add(IEnumerable<AlertRowV2> piece)
		{
			List<AlertRowV2> fresh = NewestFirst(piece);
			LastPiece = fresh;
			// The first piece becomes the list as it is and reports Started even when it is empty.
			if (_rows.Count == 0) {
				_rows.AddRange(fresh);
				return Arrival.Started;
			}
			if (fresh.Count == 0)
				return Arrival.Continued;
			// If the newest incoming row is no newer than the oldest held row, appending keeps the
			// order. For example, held 10:05 and 10:00 plus incoming 09:58 is Continued, while
			// incoming 10:01 causes a full re-sort.
			bool newestAtTheTop = TimeOf(fresh[0]) <= TimeOf(_rows[_rows.Count - 1]);
			_rows.AddRange(fresh);
			if (newestAtTheTop)
				return Arrival.Continued;
			_rows = NewestFirst(_rows);
			return Arrival.Reordered;
		}

		public enum Arrival { Started, Continued, Reordered }

		/// <summary>
		/// A row without a time counts as DateTime.MinValue, so it sorts to the end.
		/// </summary>
		static DateTime TimeOf(AlertRowV2 row) { return CommonAlertFields.GetTime(row.Source, DateTime.MinValue); }

		/// <summary>
		/// Newest first; rows with the same time keep the order they came in.
		/// </summary>
		static List<AlertRowV2> NewestFirst(IEnumerable<AlertRowV2> rows) { return rows.OrderByDescending(TimeOf).ToList(); }
	}
}
