using System;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.CompareCountV2
{
	// What a history reading may also offer for the request diary: the id of the window it reads
	// for, and each raw message the server sent it. A reading without it is logged as "(no id)"
	// with no raw lines.
	public interface IHistoryDiagnostics
	{
		string WindowId { get; }

		// Raised for each message read: the reading, the kind of message, and its text, which is
		// only built when the diary writes it out.
		event Action<History, string, Func<string>> RawMessage;
	}
}
