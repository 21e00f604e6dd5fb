using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CyleNia.ServerConnection;
using CyleNia.TIProGUI.ModernCollaborate;

namespace CyleNia.TIProGUI.SaveToCloudV2
{
	/// <summary>
	/// Everything the dialog does, not knowing about the screen.  Turning a
	/// panel on and off carries it to the windows in it; choosing a window
	/// in a panel picks the panel too; with nothing chosen Save cannot be
	/// done.  A reply is checked against the state it was asked in.
	/// </summary>
	public sealed class SaveModel : IDisposable
	{
		/// <summary>
		/// How many times a message is sent before a missing answer counts
		/// as a problem.
		/// </summary>
		public const int Attempts = 3;

		private readonly ISaveCloudWorld _world;
		private readonly List<SaveRow> _rows = new List<SaveRow>();
		private bool _clearPrevious;
		private string _title = "";
		private string _description = "";
		private bool _fillScreen;
		private bool _hasPrivateList;
		private int _generation;
		private string _problem = "";
		private string _link = "";
		private bool _disposed;

		public SaveModel(ISaveCloudWorld world)
		{
			if (world == null)
			{
				throw new ArgumentNullException("world");
			}
			_world = world;
			// A null list from the world counts as no windows.
			IList<SaveWindowInfo> windows = world.Windows() ?? new List<SaveWindowInfo>();
			// The row of the panel each window belongs to, by the panel.
			Dictionary<object, int> panels = new Dictionary<object, int>();
			foreach (SaveWindowInfo info in windows)
			{
				int dock;
				// A window whose panel has no row before it gets -1, so it is carried by no panel.
				if (info.Kind != SaveRowKind.DockChild || info.DockHandle == null || !panels.TryGetValue(info.DockHandle, out dock))
				{
					dock = -1;
				}
				SaveRow row = new SaveRow(_rows.Count, info, dock);
				row.Toggled = Toggle;
				// Only the first row of a panel is recorded, so a repeated handle never moves its
				// windows to another row.
				if (info.Kind == SaveRowKind.Dock && info.Handle != null && !panels.ContainsKey(info.Handle))
				{
					panels.Add(info.Handle, row.Number);
				}
				_rows.Add(row);
			}
		}

		/// <summary>
		/// Fired on the screen's thread whenever anything the screen shows
		/// changed.
		/// </summary>
		public event Action Changed;

		/// <summary>A message about what was just done: saved or not.</summary>
		public event Action<string, bool> Notice;

		public SavePhase Phase { get; private set; }
		public IReadOnlyList<SaveRow> Rows { get { return _rows; } }

		/// <summary>The window caption names the state the dialog is in.</summary>
		public string Caption
		{
			get { return Phase == SavePhase.Saving ? "Save or Share to Cloud (Saving)" : "Save or Share to Cloud"; }
		}

		public string Title
		{
			get { return _title; }
			set
			{
				string v = value ?? "";
				if (v == _title)
				{
					return;
				}
				_title = v;
				Raise();
			}
		}

		public string Description
		{
			get { return _description; }
			set
			{
				string v = value ?? "";
				if (v == _description)
				{
					return;
				}
				_description = v;
				Raise();
			}
		}

		/// <summary>
		/// Whether the layout on the server is cleared before a new one is
		/// put there.
		/// </summary>
		public bool ClearPrevious
		{
			get { return _clearPrevious; }
			set
			{
				if (value == _clearPrevious)
				{
					return;
				}
				_clearPrevious = value;
				Raise();
			}
		}

		public bool FillScreenOffered { get { return _world.FillScreenOffered; } }

		public bool FillScreen
		{
			get { return _fillScreen; }
			set
			{
				if (value == _fillScreen)
				{
					return;
				}
				_fillScreen = value;
				Raise();
			}
		}

		/// <summary>
		/// Offered only when the chosen windows are on one display.
		/// </summary>
		public bool FillScreenAvailable { get { return FillScreenOffered && _world.OnOneScreen(CheckedHandles()); } }

		/// <summary>
		/// Includes the special row; CheckedWindowCount leaves it out.
		/// </summary>
		public int CheckedCount { get { return _rows.Count(r => r.IsChecked); } }
		public int CheckedWindowCount { get { return _rows.Count(r => r.IsChecked && r.Kind != SaveRowKind.Special); } }
		public bool SpecialChecked { get { return _rows.Any(r => r.IsChecked && r.Kind == SaveRowKind.Special); } }
		public int V2OnlyChecked { get { return _rows.Count(r => r.IsChecked && r.V2Only); } }

		/// <summary>
		/// Why nothing can be saved, or null.
		/// </summary>
		public string Unavailable { get { return _world.Unavailable(); } }

		public bool CanSave { get { return Phase == SavePhase.Ready && CheckedCount > 0 && Unavailable == null; } }
		public string Problem { get { return _problem; } }
		public string Link { get { return _link; } }

		/// <summary>
		/// The private list warning, shown once a layout with a private list
		/// has been saved.
		/// </summary>
		public string Warning
		{
			get { return Phase == SavePhase.Done && _hasPrivateList ? (_world.PrivateListWarning() ?? "") : ""; }
		}

		/// <summary>What is being saved.</summary>
		public string Summary
		{
			get { return SaveCloudText.Chosen(CheckedWindowCount, SpecialChecked); }
		}

		private List<object> CheckedHandles()
		{
			return _rows.Where(r => r.IsChecked && r.Kind != SaveRowKind.Special && r.Handle != null).Select(r => r.Handle).ToList();
		}

		/// <summary>
		/// One checkbox, with its relatives carried along.  The row is set
		/// first and the carry works from what the rows say.
		/// </summary>
		private void Toggle(SaveRow row, bool value)
		{
			if (_disposed || Phase != SavePhase.Ready)
			{
				return;
			}
			row.Apply(value);
			// The first window chosen names the layout.
			if (value && _title.Length == 0)
			{
				_title = row.Title;
			}
			// An empty chosen list with no description takes the title away.
			if (CheckedCount == 0 && _description.Length == 0)
			{
				_title = "";
				_description = "";
			}
			// With nothing left checked there is nothing to carry, so the cleared row stays the
			// only change.
			if (CheckedCount > 0)
			{
				Cascade(row);
			}
			Raise();
		}

		private void Cascade(SaveRow row)
		{
			if (row.Kind == SaveRowKind.Dock)
			{
				// Every window in a panel follows its panel.
				foreach (SaveRow r in _rows.Where(r => r.DockNumber == row.Number))
				{
					r.Apply(row.IsChecked);
				}
			}
			else if (row.Kind == SaveRowKind.DockChild && row.DockNumber >= 0 && row.DockNumber < _rows.Count)
			{
				SaveRow dock = _rows[row.DockNumber];
				foreach (SaveRow r in _rows.Where(r => r.DockNumber == row.DockNumber))
				{
					r.Apply(row.IsChecked);
				}
				_title = dock.Title;
				dock.Apply(row.IsChecked);
			}
		}

		public void SelectAll()
		{
			if (_disposed || Phase != SavePhase.Ready)
			{
				return;
			}
			if (_title.Length == 0)
			{
				_title = "Layout";
			}
			foreach (SaveRow row in _rows)
			{
				row.Apply(true);
			}
			// Select all also clears the server's layout; select none turns that back off.
			_clearPrevious = true;
			Raise();
		}

		public void SelectNone()
		{
			if (_disposed || Phase != SavePhase.Ready)
			{
				return;
			}
			foreach (SaveRow row in _rows)
			{
				row.Apply(false);
			}
			_clearPrevious = false;
			_title = "";
			_description = "";
			Raise();
		}

		/// <summary>
		/// Checks the row of this window, found by its window rather than
		/// its place in the list.
		/// </summary>
		public void Check(object handle)
		{
			// Found by reference, so two rows of the same window match the first.
			SaveRow row = _rows.FirstOrDefault(r => r.Handle != null && r.Handle == handle);
			if (row != null)
			{
				// Through the toggle, so the others are carried too.
				row.IsChecked = true;
			}
		}

		/// <summary>
		/// The layout is made and sent.
		/// </summary>
		public void Save()
		{
			if (_disposed || !CanSave)
			{
				return;
			}
			List<object> handles = CheckedHandles();
			List<SaveRow> chosen = _rows.Where(r => r.IsChecked && r.Kind != SaveRowKind.Special).ToList();
			// Names are compared as a set: three rows of one window name give one name and that
			// name becomes the icon; two names give none.
			HashSet<string> names = new HashSet<string>(chosen.Where(r => r.WindowName.Length > 0).Select(r => r.WindowName));
			// A single window name among the chosen names the icon; anything
			// else leaves it empty.
			string icon = names.Count == 1 ? names.First() : "";
			SaveLayoutResult made;
			try
			{
				made = _world.BuildLayout(handles, SpecialChecked) ?? new SaveLayoutResult();
			}
			catch (Exception error)
			{
				_world.Log("SaveToCloudV2 - the layout could not be made: " + error.GetType().Name + ": " + error.Message);
				Fail("The layout could not be made: " + error.Message);
				return;
			}
			if (made.Problem != null)
			{
				Fail(made.Problem);
				return;
			}
			if (string.IsNullOrEmpty(made.Layout))
			{
				Fail("Unable to save this layout to the cloud. The layout is empty.");
				return;
			}
			// Counted in UTF-8 bytes, not characters, so a layout of many non-ASCII characters
			// fails sooner than its length says.
			if (Encoding.UTF8.GetByteCount(made.Layout) > 500000)
			{
				Fail("Unable to save this layout to the cloud. It is too big: leave some windows out.");
				return;
			}
			_hasPrivateList = made.HasPrivateList;
			Dictionary<string, byte[]> message = TalkWithServer.CreateMessage(
				"command", "save_to_cloud",
				"layout", made.Layout,
				"icon", icon,
				"window_count", chosen.Count,
				"clear_previous_layout", _clearPrevious,
				"fill_screen", _fillScreen && FillScreenAvailable,
				"short_description", _title,
				"long_description", _description);
			_problem = "";
			Phase = SavePhase.Saving;
			// Each save gets a new number; an answer carrying an older number is ignored.
			_generation++;
			Raise();
			// Starts at attempt 0, so with Attempts at 3 the message goes out at most three times.
			Send(message, _generation, 0, chosen.Count);
		}

		private void Send(Dictionary<string, byte[]> message, int generation, int attempt, int windowCount)
		{
			_world.Send(message, delegate(byte[] body)
				{
					// A late answer after cancel, close or a newer save does nothing.
					if (_disposed || generation != _generation || Phase != SavePhase.Saving)
					{
						return;
					}
					// A null body is a timeout or a disconnect: try again.
					if (body == null && attempt + 1 < Attempts)
					{
						// The retry keeps the same generation, so a cancel during it still
						// discards the answer.
						Send(message, generation, attempt + 1, windowCount);
						return;
					}
					CloudSaveOutcome outcome;
					try
					{
						outcome = CloudSaveRules.Outcome(body);
					}
					catch (Exception error)
					{
						outcome = new CloudSaveOutcome { Problem = "The answer could not be read: " + error.Message };
					}
					// No link means failure, whatever else the outcome holds; a null problem is
					// shown as empty.
					if (outcome.Link == null)
					{
						Fail(outcome.Problem);
						return;
					}
					_link = outcome.Link;
					Phase = SavePhase.Done;
					_problem = "";
					// The link is kept and shown even when the clipboard is busy; the notice then
					// asks for a manual copy.
					bool copied = _world.SetClipboardText(_link);
					_world.Log("SaveToCloudV2 - saved " + windowCount + " window(s) to the cloud");
					Raise();
					if (Notice != null)
					{
						Notice(copied ? "Saved. The link is on your clipboard." : "Saved. The clipboard was busy, so copy the link from the box.", !copied);
					}
				});
		}

		private void Fail(string problem)
		{
			_problem = problem ?? "";
			// A failure returns to Ready, so the choices stay and Save can be tried again.
			Phase = SavePhase.Ready;
			Raise();
			if (Notice != null)
			{
				Notice(_problem, true);
			}
		}

		public void CancelSave()
		{
			if (_disposed || Phase != SavePhase.Saving)
			{
				return;
			}
			// Giving up the wait does not send anything.
			_generation++;
			Phase = SavePhase.Ready;
			Raise();
		}

		public void ShareMore()
		{
			if (_disposed || _link.Length == 0)
			{
				return;
			}
			_world.ShowClassicShare(_link, _hasPrivateList);
		}

		public void CopyLink()
		{
			if (_disposed || _link.Length == 0)
			{
				return;
			}
			bool copied = _world.SetClipboardText(_link);
			if (Notice != null)
			{
				Notice(copied ? "Link copied." : "The clipboard is busy. Select the link in the box and copy it from there.", !copied);
			}
		}

		private void Raise()
		{
			if (_disposed)
			{
				return;
			}
			if (Changed != null)
			{
				Changed();
			}
		}

		/// <summary>
		/// The dialog is closing: the wait does not outlive it.
		/// </summary>
		public void Dispose()
		{
			_disposed = true;
			// Also moves the generation, so a reply after close finds nothing to update.
			_generation++;
		}
	}
}
