using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.CompareCountV2
{
	// Where a Compare Count window gets the past alerts of one side. Callbacks arrive on
	// the window's thread.
	public interface ICompareHistorySource
	{
		// Asks for the alert times of config from newest back to oldest, at most maxRows.
		// onPage gets each page of times; onFinished gets whether it ended well and, if not,
		// why.
		void Request(CompareSide side, string config, DateTime newest, DateTime oldest, int maxRows,
			Action<IReadOnlyList<DateTime>> onPage, Action<bool, string> onFinished);

		// Drops every request still running.
		void Cancel();
	}
}
