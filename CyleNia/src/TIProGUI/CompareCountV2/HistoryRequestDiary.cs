using System;
using System.Globalization;
using System.Text;

namespace CyleNia.TIProGUI.CompareCountV2
{
	/// <summary>
	/// What one attempt at making up a series' path from the server's history did, written down as it
	/// happens so that a support upload explains what the program was sent.
	///
	/// Written: the dates asked for, the config, the first few messages on the stream, every
	/// "finished" message, how many alerts arrived in how many messages, and how the attempt ended.
	/// </summary>
	public sealed class HistoryRequestDiary
	{
		public const int MaxRawCharacters = 700;
		public const int MaxConfigCharacters = 160;

		private readonly string _label;
		private readonly object _lock = new object();
		/// <summary>
		/// -1 means "not seen yet"; Done tests for a value of 0 or more, so an event at 0.0 s still
		/// counts as seen.
		/// </summary>
		private double _firstMessageSeconds = -1;
		private double _finishedSeconds = -1;
		private int _streamMessages;
		private int _alertMessages;
		private int _alerts;
		private int _rawLogged;

		public HistoryRequestDiary(string windowId, string side, int attempt)
		{
			_label = "CompareCountHistory — " + windowId + " " + side + " #" + attempt;
		}

		public string Asked(DateTime newest, DateTime oldest, int maxRows, string config)
		{
			return _label + ": asked from " + newest.ToString("yyyy-MM-dd HH:mm:ss") + " back to "
				+ oldest.ToString("yyyy-MM-dd HH:mm:ss") + ", at most " + maxRows + " alerts, config " + Clean(config, MaxConfigCharacters);
		}

		/// <summary>
		/// Counts a message and returns the line to log for it, or null when it is not worth writing
		/// out.  The text is only read when the line is written.
		/// </summary>
		public string Raw(string kind, Func<string> text, double seconds)
		{
			lock (_lock)
			{
				// "answer to the request" is the reading's own heading, not anything the server sent,
				// so it is not counted as a stream message.
				bool fromTheServer = kind != "answer to the request";
				bool first = false;
				if (fromTheServer)
				{
					// The first stream message is always written whatever its kind, so the log
					// shows what the stream opened with.
					first = ++_streamMessages == 1;
					if (first)
						_firstMessageSeconds = seconds;
					if (kind == "alerts")
						_alertMessages++;
					if (kind == "finished")
						_finishedSeconds = seconds;
				}
				// After the first message, alerts messages are only counted, and other kinds are
				// written out only while few lines have been written; "finished" always is.
				if (fromTheServer && !first && kind != "finished" && (kind == "alerts" || _rawLogged >= 6))
					return null;
				// The count covers every line written, headings included, so the six-line budget
				// is shared with them.
				_rawLogged++;
				string body;
				try
				{
					// The text is read inside the try because a faulty reader must not lose the
					// line or break the stream handler.
					body = text == null ? "" : text();
				}
				catch (Exception ex)
				{
					body = "(could not read it: " + ex.Message + ")";
				}
				return _label + ": "
					+ (fromTheServer ? "stream message #" + _streamMessages + " (" + (kind.Length == 0 ? "no type" : kind) + ")" : kind)
					+ " after " + Seconds(seconds) + ": " + Clean(body, MaxRawCharacters);
			}
		}

		public void Page(int alerts)
		{
			lock (_lock)
			{
				_alerts += alerts;
			}
		}

		public string Done(string how, double seconds)
		{
			lock (_lock)
			{
				// The closing line: how many alerts arrived, in how many messages, and when the first
				// and the finished message came, if they did.
				return _label + ": over after " + Seconds(seconds) + " (" + how + "): "
					+ _alerts + " alerts in " + _alertMessages + " alerts messages, " + _streamMessages
					+ " messages on the stream"
					+ (_firstMessageSeconds >= 0 ? ", the first after " + Seconds(_firstMessageSeconds) : ", none at all")
					+ (_finishedSeconds >= 0 ? ", the finished after " + Seconds(_finishedSeconds) : ", no finished");
			}
		}

		/// <summary>
		/// One line, short, with nothing in it but single spaces.  Newlines become spaces, runs of
		/// them one space, and anything longer than the maximum is cut with a note of how much was lost.
		/// </summary>
		public static string Clean(string text, int max)
		{
			if (string.IsNullOrEmpty(text))
				return "(empty)";
			// The capacity is capped at max + 1 so a very long message does not reserve a huge
			// buffer.
			var sb = new StringBuilder(Math.Min(text.Length, max + 1));
			bool space = false;
			foreach (char c in text)
			{
				if (c == '\r' || c == '\n' || c == '\t' || c == ' ')
				{
					// Leading whitespace sets no pending space because the builder is still empty,
					// and trailing whitespace is never appended.
					space = sb.Length > 0;
					continue;
				}
				if (space)
				{
					sb.Append(' ');
					space = false;
				}
				sb.Append(c);
				// Reading stops once the text is well past the cut, so a huge message costs
				// little; the note of what was lost uses the raw length, so it is only
				// approximate.
				if (sb.Length > max + 200) // well past the cut, no need to read on
					break;
			}
			string cleaned = sb.ToString();
			if (cleaned.Length <= max)
				return cleaned;
			return cleaned.Substring(0, max) + " … (cut; about " + (text.Length - max).ToString(CultureInfo.InvariantCulture) + " more characters)";
		}

		private static string Seconds(double seconds)
		{
			// The invariant culture always gives a dot as the decimal point, whatever the
			// machine's locale.
			return seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s";
		}
	}
}
