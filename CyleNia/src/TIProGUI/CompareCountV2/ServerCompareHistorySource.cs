using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.CompareCountV2
{
	/// <summary>
	/// Reaches the server's alert history through HistoryManager, asking for further pages as they
	/// arrive until the server says it is finished, the limit is reached, or alerts older than the
	/// time asked for come back.
	///
	/// HistoryData arrives on the history reading's thread; everything handed to onPage and
	/// onFinished is dispatched to the window's own thread first.
	/// </summary>
	public sealed class ServerCompareHistorySource : ICompareHistorySource
	{
		// A page whose oldest alert is at least this far before the oldest time asked for ends the
		// attempt.
		static readonly TimeSpan OlderThanAsked = TimeSpan.FromSeconds(30);

		private readonly Func<HistoryRequest, History> _open;
		private readonly Action<Action> _post;
		private readonly Action<string> _log;
		private readonly List<Pending> _pending = new List<Pending>();
		// How many times each series has been asked for, numbered in the diary's label.
		private readonly int[] _attempts = new int[2];

		public ServerCompareHistorySource(HistoryManager manager, Control ui)
			: this(request => manager.GetHistory(request), action => PostTo(ui, action), SupportUploadLogger.Log)
		{
		}

		public ServerCompareHistorySource(Func<HistoryRequest, History> open, Action<Action> post, Action<string> log)
		{
			_open = open;
			_post = post;
			_log = log;
		}

		private static void PostTo(Control ui, Action action)
		{
			try
			{
				// BeginInvoke throws once the handle is gone, so a closed or not-yet-shown window
				// simply drops the action.
				if (ui.IsDisposed || !ui.IsHandleCreated)
					return;
				ui.BeginInvoke(action);
			}
			catch (InvalidOperationException)
			{
				// The window closed between the reading's thread finishing and this dispatch.
			}
		}

		/// <summary>
		/// Written into the support upload if it is being gathered, shown nowhere.  Failing to write
		/// to it is never a reason to let a request fail.
		/// </summary>
		private void Log(string line)
		{
			if (line == null)
				return;
			try
			{
				_log(line);
			}
			catch (Exception)
			{
			}
		}

		// ----- ICompareHistorySource, on the window's thread -----

		public void Request(CompareSide side, string config, DateTime newest, DateTime oldest, int maxRows,
			Action<IReadOnlyList<DateTime>> onPage, Action<bool, string> onFinished)
		{
			var pending = new Pending { MaxRows = maxRows, Oldest = oldest, OnPage = onPage, OnFinished = onFinished };
			try
			{
				// StartTime is the newest and EndTime the oldest because the server reads back
				// from StartTime; MaxCount stays null because the row limit is enforced here in
				// OnStatus.
				var request = new HistoryRequest
				{
					Config = config,
					StartTime = newest,
					EndTime = oldest,
					MaxCount = null
				};
				pending.History = _open(request);
				// The clock starts after the history is opened, so the times in the diary leave
				// out the time spent creating the request.
				pending.Clock = Stopwatch.StartNew();
				var diagnostics = pending.History as IHistoryDiagnostics;
				pending.Diary = new HistoryRequestDiary(
					diagnostics != null ? diagnostics.WindowId : "(no id)",
					side == CompareSide.Bullish ? "bullish" : "bearish",
					++_attempts[(int)side]);
				Log(pending.Diary.Asked(newest, oldest, maxRows, config));
				if (diagnostics != null)
					diagnostics.RawMessage += (history, kind, text) =>
						Log(pending.Diary.Raw(kind, text, pending.Clock.Elapsed.TotalSeconds));
				pending.History.HistoryData += (rows, source) =>
					Post(() => OnData(pending, rows));
				pending.History.HistoryStatus += source =>
				{
					// The disposition is read on the reading's thread, so the value handed on is
					// the one at the moment of the event.
					var disposition = source.HistoryDisposition;
					Post(() => OnStatus(pending, disposition));
				};
				// The attempt is listed before Start so that Cancel can reach it even if data
				// arrives at once.
				lock (_pending)
					_pending.Add(pending);
				pending.History.Start();
			}
			catch (Exception ex)
			{
				// A failure here may come before Diary exists; Finish checks for a null Diary, and
				// the callback still runs on the window's thread.
				Post(() => Finish(pending, false, ex.Message));
			}
		}

		public void Cancel()
		{
			Pending[] open;
			lock (_pending)
			{
				open = _pending.ToArray();
				_pending.Clear();
			}
			foreach (var pending in open)
			{
				// Only an attempt still running is noted as cancelled.
				if (!pending.Finished && !pending.Cancelled && pending.Diary != null)
					Log(pending.Diary.Done("cancelled", pending.Clock.Elapsed.TotalSeconds));
				// Marked even if already finished, so that callbacks still queued for the window's
				// thread are ignored.
				pending.Cancelled = true;
				try
				{
					if (pending.History != null)
						pending.History.Stop();
				}
				catch (Exception)
				{
					// Stop has been known to fail if the request never made it to the server.
				}
			}
		}

		private void Post(Action action)
		{
			_post(action);
		}

		// ----- On the UI thread -----

		private void OnData(Pending pending, List<RowData> rows)
		{
			// Pages queued before Cancel or Finish can still arrive afterwards and are dropped
			// here.
			if (pending.Cancelled || pending.Finished)
				return;
			var times = new List<DateTime>(rows.Count);
			DateTime oldest = DateTime.MaxValue;
			foreach (var row in rows)
			{
				DateTime? time = CommonAlertFields.GetTime(row);
				if (time == null)
					continue;
				times.Add(time.Value);
				if (time.Value < oldest)
					oldest = time.Value;
			}
			// Rows without a time still count towards the limit, though they add nothing to the
			// chart.
			pending.Rows += rows.Count;
			if (pending.Diary != null)
				pending.Diary.Page(rows.Count);
			pending.OnPage(times);
			// A page that already reaches well past the oldest time asked for covers the whole
			// stretch, so the attempt ends here.
			if (times.Count > 0 && oldest <= pending.Oldest - OlderThanAsked)
				Finish(pending, true, null, "the whole stretch: the server was sending alerts older than asked for, so it was ended there");
		}

		private void OnStatus(Pending pending, HistoryDisposition disposition)
		{
			if (pending.Cancelled || pending.Finished)
				return;
			if (disposition == HistoryDisposition.Done)
			{
				Finish(pending, true, null);
				return;
			}
			if (disposition == HistoryDisposition.MoreAvailable)
			{
				// The limit is checked only between pages, so the total can go past MaxRows by up
				// to one page.
				if (pending.Rows >= pending.MaxRows)
				{
					Finish(pending, false, null);
					return;
				}
				// Each MoreAvailable asks for the next page, so paging continues while data keeps
				// coming.
				if (pending.History.CanStart())
					pending.History.Start();
			}
		}

		private void Finish(Pending pending, bool reachedOldest, string problem, string how = null)
		{
			if (pending.Cancelled || pending.Finished)
				return;
			// This is set before Stop and the callbacks, so a nested Finish or late event cannot
			// end the attempt a second time.
			pending.Finished = true;
			try
			{
				if (pending.History != null)
					pending.History.Stop();
			}
			catch (Exception)
			{
			}
			// How this attempt ended: a problem, the reason given, or whether it reached back as far
			// as asked.
			if (pending.Diary != null)
			{
				string ending = problem != null ? "a problem: " + problem
					: (how ?? (reachedOldest ? "the whole stretch" : "stopped at the limit"));
				Log(pending.Diary.Done(ending, pending.Clock.Elapsed.TotalSeconds));
			}
			// A problem always reports false for reachedOldest, so a failed attempt is never read
			// as covering the full stretch.
			pending.OnFinished(reachedOldest, problem);
		}

		private sealed class Pending
		{
			public History History;
			public int Rows, MaxRows;
			public DateTime Oldest;
			public bool Finished, Cancelled;
			public Action<IReadOnlyList<DateTime>> OnPage;
			public Action<bool, string> OnFinished;
			public HistoryRequestDiary Diary;
			public Stopwatch Clock;
		}
	}
}
