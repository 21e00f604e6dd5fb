using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.XML;

namespace CyleNia.TIProGUI.LoadFromCloudV2 {
	/// <summary>
	/// All of the talking with the server that the Load and Save windows do, with no window anywhere near it.
	/// </summary>
	public sealed class CloudModel : IDisposable {
		/// <summary>How many times a request is sent to the server before it is given up on.</summary>
		public const int Attempts = 3;

		readonly ICloudWorld _world;
		readonly bool _selectMode;
		int _listGeneration;
		bool _disposed;
		bool _refreshAfterFailure;
		bool _listPending;
		bool _openAsV2;
		readonly Stopwatch _listTimer = new Stopwatch();
		List<CloudItem> _selection = new List<CloudItem>();
		string _importText = "";
		readonly Dictionary<string, int> _deletedAt = new Dictionary<string, int>();
		readonly Dictionary<string, int> _revokedAt = new Dictionary<string, int>();

		public CloudModel(ICloudWorld world, bool selectMode) {
			if (world == null) throw new ArgumentNullException("world");
			_world = world;
			_selectMode = selectMode;
		}

		/// <summary>The items, as they are searched, filtered and sorted.</summary>
		public CloudBook Book { get; private set; } = new CloudBook();
		public CloudPhase Phase { get; private set; }
		/// <summary>Whether the list is being asked for again in the background, with something already shown. This is the small note
		/// beside the search box, where <see cref="Phase"/> would put the whole list behind a spinner.</summary>
		public bool Refreshing { get; private set; }
		public bool SelectMode { get { return _selectMode; } }
		/// <summary>The item or items that have been chosen, in the order they are shown in.</summary>
		public IReadOnlyList<CloudItem> Selection { get { return _selection; } }
		/// <summary>The text in the Import box.</summary>
		public string ImportText { get { return _importText; } }
		public string Caption { get { return CloudText.BaseTitle(_selectMode) + CloudText.CaptionNote(Phase, Book.All.Count); } }
		public string WorkingOn { get; private set; } = "";
		public string FailureText { get; private set; } = "";
		/// <summary>The link chosen in the Save window.</summary>
		public string SelectedCloudLink { get; private set; } = "";

		/// <summary>Whether the windows of a loaded layout are opened.</summary>
		public bool CreateLayoutOnLoad { get; set; } = true;
		/// <summary>Whether the windows are to be made from the version 2 file. This is what the tick box in the Load window sets.</summary>
		public bool OpenAsV2 {
			get { return _openAsV2; }
			set { if (_openAsV2 != value) { _openAsV2 = value; if (Changed != null) Changed(); } }
		}
		/// <summary>Whether the choice is offered at all.</summary>
		public bool CanChooseV2 { get { return !_selectMode && CreateLayoutOnLoad && _world is ICloudWorldConverts; } }
		/// <summary>Whether those windows are what it would make anyway, so that the tick box is ticked and cannot be unticked.</summary>
		public bool V2Always { get { ICloudWorldConverts converts = _world as ICloudWorldConverts; return converts != null && converts.ConvertsAlways; } }
		/// <summary>The layout that was read from the server's answer.</summary>
		public XmlDocument ItemDefinition { get; private set; }

		/// <summary>Something has been done to the list that needs saying. This is what the two windows draw with, after calling
		/// <see cref="SetSelection"/>, <see cref="SetImportText"/> and so on.</summary>
		public event Action Changed;
		/// <summary>The items themselves, or which of them are shown and in what order, have changed.</summary>
		public event Action ListChanged;
		/// <summary>Something to tell the user, and whether it is an error.</summary>
		public event Action<string, bool> Notice;
		/// <summary>The window is done.</summary>
		public event Action<bool> Finished;

		/// <summary>Nothing is being asked of the server. Everything a button can do is off until this is true.</summary>
		bool Idle { get { return Phase != CloudPhase.Working; } }

		public bool CanLoad { get {
			if (!Idle) return false;
			bool typed = !String.IsNullOrWhiteSpace(_importText);
			return _selectMode ? typed : (_selection.Count == 1 || typed);
		} }
		public bool CanDelete { get { return !_selectMode && Idle && _selection.Count > 0; } }
		public bool CanShare { get { return !_selectMode && Idle && _selection.Count == 1 && _selection[0].IsShared; } }
		public bool CanRevoke { get { return !_selectMode && Idle && _selection.Any(item => item.IsShared); } }
		public string PrimaryText { get { return CloudText.PrimaryText(_selectMode, !String.IsNullOrWhiteSpace(_importText)); } }

		/// <summary>
		/// What the right-hand pane of the dialog shows.
		/// </summary>
		public CloudDetail Detail {
			get {
				if (_selection.Count > 1) return CloudDetail.Many;
				if (_selectMode && _selection.Count == 1) return CloudDetail.One;
				if (!String.IsNullOrWhiteSpace(_importText)) return CloudDetail.Import;
				return _selection.Count == 0 ? CloudDetail.Nothing : CloudDetail.One;
			}
		}

		/// <summary>What the window opens on: a cloud link on the clipboard goes in the Import box, unless a link is given.</summary>
		public void Start(string link) {
			string clipboard = null;
			try { clipboard = _world.ClipboardText(); } catch (Exception) { }
			if (CloudText.IsCloudLinkOnClipboard(clipboard)) _importText = clipboard.Trim();
			if (!String.IsNullOrWhiteSpace(link)) _importText = LoadFromCloud.ScrubCloudLink(link);
			Refresh();
		}

		public void Refresh() {
			if (_disposed) return;
			Refreshing = true;
			_listPending = true;
			if (Book.All.Count == 0 && Phase != CloudPhase.Working) Phase = CloudPhase.Loading;
			int generation = ++_listGeneration;
			RequestList(generation, 0);
			if (Changed != null) Changed();
		}

		void RequestList(int generation, int attempt) {
			_listTimer.Restart();
			_world.Send(TalkWithServer.CreateMessage("command", "cloud_list"), body => ListAnswered(body, generation, attempt));
		}

		void ListAnswered(byte[] body, int generation, int attempt) {
			// A later Refresh raises _listGeneration, so an answer to an older request is dropped
			// here and never overwrites a newer list or starts its own retries.
			if (_disposed || generation != _listGeneration) return;
			long serverMs = _listTimer.ElapsedMilliseconds;
			if (body == null) {
				// A null body means the request got no answer. With Attempts at 3 the list is
				// asked for at most three times in all (attempts 0, 1 and 2) before giving up.
				if (attempt + 1 < Attempts) { RequestList(generation, attempt + 1); return; }
				FailList("The server could not be reached. Check your connection and try again.");
				return;
			}
			Stopwatch parse = Stopwatch.StartNew();
			List<CloudItem> items;
			try {
				XmlDocument xml = XmlHelper.Get(body);
				if (xml == null) throw new FormatException("the server's answer is not XML");
				items = new List<CloudItem>();
				foreach (XmlNode row in XmlHelper.Enum(XmlHelper.Node(XmlHelper.Node(xml, 0), "ROWS"))) items.Add(CloudItem.From(row));
			} catch (Exception ex) {
				_world.Log("LoadFromCloudV2 - the list could not be read: " + ex.GetType().Name + ": " + ex.Message);
				FailList("The answer from the server could not be read. Try again in a moment.");
				return;
			}
			// A delete or a revocation made since this list was asked for may not be on what comes back yet, so it is applied again here.
			items = items.Where(item => !ChangedSince(_deletedAt, item.Id, generation)).ToList();
			// An item revoked while this list was being fetched may still come back marked as
			// shared, so it is revoked again on the copy just read.
			foreach (CloudItem item in items) if (ChangedSince(_revokedAt, item.Id, generation)) item.Revoke();
			// Changes stamped with an older generation were already known to the server when this
			// list was asked for, so they are dropped. Changes stamped with this generation or
			// later are kept for the next list.
			Forget(_deletedAt, generation);
			Forget(_revokedAt, generation);
			// The selection is kept by Id, not by object, because the list just read holds new
			// CloudItem objects for the same rows.
			HashSet<string> chosen = new HashSet<string>(_selection.Select(item => item.Id));
			Book.SetItems(items);
			_selection = Book.Shown.Where(item => chosen.Contains(item.Id)).ToList();
			// A load in progress keeps Working, so the buttons stay off until it answers.
			if (Phase != CloudPhase.Working) Phase = CloudPhase.Ready;
			Refreshing = false;
			_listPending = false;
			// A list has come back, so a later failed write may ask for a refresh again.
			_refreshAfterFailure = false;
			FailureText = "";
			_world.Log("LoadFromCloudV2 - the list came back after " + serverMs + " ms (the server, plus any wait for this program's own UI thread) with " + items.Count + " items, and filling it took " + parse.ElapsedMilliseconds + " ms");
			if (ListChanged != null) ListChanged();
			if (Changed != null) Changed();
		}

		static bool ChangedSince(Dictionary<string, int> changes, string id, int generation) {
			int at;
			// A change stamped at generation g was made after list g was asked for, so for that
			// list and any later one it still applies. For example, a delete at 4 hides the item
			// from lists 4 and 5 and is dropped once list 5 is read.
			return changes.TryGetValue(id, out at) && !(at < generation);
		}

		/// <summary>Drops the changes that are older than the list just read.</summary>
		static void Forget(Dictionary<string, int> changes, int generation) {
			foreach (string id in changes.Where(c => c.Value < generation).Select(c => c.Key).ToList()) changes.Remove(id);
		}

		void FailList(string why) {
			Refreshing = false;
			_listPending = false;
			_refreshAfterFailure = false;
			// With nothing shown yet, the failure takes over the whole list. With items already
			// shown, they stay, and the failure is only a notice.
			if (Book.All.Count == 0) { if (Phase != CloudPhase.Working) Phase = CloudPhase.Failed; FailureText = why; }
			else {
				if (Phase != CloudPhase.Working) Phase = CloudPhase.Ready;
				if (Notice != null) Notice(why, true);
			}
			if (Changed != null) Changed();
		}

		public void Search(string text) {
			if (Book.SetSearch(text)) ListShownChanged(); else if (Changed != null) Changed();
		}
		public void FilterType(string typeName) {
			if (Book.SetType(typeName)) ListShownChanged(); else if (Changed != null) Changed();
		}
		public void ToggleSort(CloudColumn column) { Book.ToggleSort(column); ListShownChanged(); }
		void ListShownChanged() {
			// Whatever was chosen and is now out of sight is no longer chosen.
			HashSet<CloudItem> chosen = new HashSet<CloudItem>(_selection);
			// Items are matched by reference here, because searching, filtering and sorting keep
			// the same objects.
			_selection = Book.Shown.Where(item => chosen.Contains(item)).ToList();
			if (ListChanged != null) ListChanged();
			if (Changed != null) Changed();
		}

		public void SetSelection(IEnumerable<CloudItem> items) {
			// Duplicates are removed so that Count means distinct items for the Can... rules.
			List<CloudItem> next = items == null ? new List<CloudItem>() : items.Distinct().ToList();
			// An unchanged selection returns early, so the Import box is not cleared and Changed
			// is not raised.
			if (next.SequenceEqual(_selection)) return;
			_selection = next;
			if (_selection.Count > 0) {
				_importText = "";
				// In select mode, choosing one shared item puts its link in the Import box,
				// because that text is what Load returns as SelectedCloudLink.
				if (_selectMode && _selection.Count == 1 && _selection[0].IsShared) _importText = _selection[0].Link;
			}
			if (Changed != null) Changed();
		}

		/// <summary>Text in the Import box clears the selection.</summary>
		public void SetImportText(string text) {
			text = text ?? "";
			if (text == _importText) return;
			_importText = text;
			if (!String.IsNullOrWhiteSpace(_importText)) _selection = new List<CloudItem>();
			if (Changed != null) Changed();
		}

		public void Paste() {
			string text = null;
			try { text = _world.ClipboardText(); } catch (Exception) { }
			if (String.IsNullOrWhiteSpace(text)) { if (Notice != null) Notice("There is nothing on the clipboard to paste.", true); return; }
			SetImportText(text.Trim());
		}

		/// <summary>
		/// Loads the chosen item or what the Import box holds.
		/// </summary>
		public void Load() {
			if (_disposed || !CanLoad) return;
			if (_selectMode) { SelectedCloudLink = _importText.Trim(); if (Finished != null) Finished(true); return; }
			string link = _importText.Trim();
			// A collaborate link is opened on this machine and never sent to the server, but only
			// when nothing is selected.
			if (CloudText.Classify(_importText) == ImportKind.CollaborateLink && _selection.Count == 0) { OpenCollaborateLink(link); return; }
			Dictionary<string, byte[]> ask;
			if (_selection.Count > 0) {
				// Only one item is ever loaded. CanLoad allows exactly one selected item when the
				// Import box is empty, and SetSelection empties the box whenever something is
				// selected.
				ask = TalkWithServer.CreateMessage("command", "cloud_load", "id", _selection[0].Id);
				WorkingOn = _selection[0].Title;
			} else {
				ask = TalkWithServer.CreateMessage("command", "cloud_import", "code", LoadFromCloud.ScrubCloudLink(_importText));
				WorkingOn = "the link";
			}
			Phase = CloudPhase.Working;
			if (Changed != null) Changed();
			SendWithRetry(ask, 0, LayoutAnswered);
		}

		void OpenCollaborateLink(string link) {
			string token, bookmark;
			CollaborateTarget target = CloudText.ReadCollaborateLink(link, out token, out bookmark);
			if (target == CollaborateTarget.Unrecognized) { if (Notice != null) Notice(bookmark, true); return; }
			try {
				ICloudWorldConverts converts = _world as ICloudWorldConverts;
				if (converts != null) converts.OpenCollaborate(target, token, _openAsV2 || converts.ConvertsAlways); else _world.OpenCollaborate(target, token);
			} catch (Exception ex) { _world.Log("LoadFromCloudV2 - a collaborate link could not be opened: " + ex.GetType().Name + ": " + ex.Message); if (Notice != null) Notice("That window could not be opened: " + ex.Message, true); return; }
			if (Finished != null) Finished(true);
		}

		void LayoutAnswered(byte[] body) {
			if (_disposed) return;
			if (body == null) { BackToReady(); if (Notice != null) Notice("The server could not be reached. Try again in a moment.", true); return; }
			bool clear = false, fill = false;
			string layout = "";
			XmlDocument definition = null;
			try {
				XmlNode node = XmlHelper.Node(XmlHelper.Node(XmlHelper.Get(body), 0), "LAYOUT");
				clear = XmlHelper.Property(node, "CLEAR_PREVIOUS", false);
				fill = XmlHelper.Property(node, "FILL_SCREEN", false);
				layout = XmlHelper.Text(node, "");
				definition = XmlHelper.Get(System.Text.Encoding.UTF8.GetBytes(layout));
			} catch (Exception ex) { _world.Log("LoadFromCloudV2 - the layout could not be read: " + ex.GetType().Name + ": " + ex.Message); }
			// A null definition covers an unreachable or unreadable answer as well as one that was
			// not XML. Empty layout text is reported as not found, and any other text as
			// corrupted.
			if (definition == null) { BackToReady(); if (Notice != null) Notice("Unable to load this item. " + (layout == "" ? "(Not found.)" : "(Corrupted.)"), true); return; }
			ItemDefinition = definition;
			if (CreateLayoutOnLoad) {
				try {
					ICloudWorldConverts converts = _world as ICloudWorldConverts;
					if (converts != null) converts.Restore(definition, clear, fill, _openAsV2); else _world.Restore(definition, clear, fill);
				} catch (Exception ex) { _world.Log("LoadFromCloudV2 - the windows of a layout could not be opened: " + ex.GetType().Name + ": " + ex.Message); BackToReady(); if (Notice != null) Notice("The windows could not be opened: " + ex.Message, true); return; }
			}
			if (Finished != null) Finished(true);
		}

		void BackToReady() {
			// After a failed load the phase goes back to whatever the list would show: Loading
			// while a list is still on its way with nothing shown, Failed if the last list failed
			// with nothing shown, and Ready otherwise.
			Phase = Book.All.Count == 0 && _listPending ? CloudPhase.Loading : (Book.All.Count == 0 && FailureText.Length > 0 ? CloudPhase.Failed : CloudPhase.Ready);
			WorkingOn = "";
			if (Changed != null) Changed();
		}

		public void Delete() {
			if (_disposed || !CanDelete) return;
			List<CloudItem> doomed = _selection.ToList();
			foreach (CloudItem item in doomed) {
				CloudItem gone = item;
				// The delete is stamped with the current generation, so any list already asked for
				// still hides the item even if the server's answer predates the delete.
				_deletedAt[gone.Id] = _listGeneration;
				SendWithRetry(TalkWithServer.CreateMessage("command", "cloud_delete", "id", gone.Id), 0, body => {
					// On failure the stamp is removed, so the refresh WriteFailed starts shows the
					// item again.
					if (body == null) { _deletedAt.Remove(gone.Id); WriteFailed("\"" + CloudText.Shorten(gone.Title) + "\" could not be deleted on the server."); }
				});
			}
			// The rows go at once, without waiting for the server. A failed delete is put right by
			// the refresh.
			Book.Remove(doomed);
			_selection = new List<CloudItem>();
			if (ListChanged != null) ListChanged();
			if (Changed != null) Changed();
			if (Notice != null) Notice(doomed.Count == 1 ? "Deleted \"" + CloudText.Shorten(doomed[0].Title) + "\"." : "Deleted " + doomed.Count.ToString("N0") + " items.", false);
		}
		public void Revoke() {
			if (_disposed || !CanRevoke) return;
			List<CloudItem> shared = _selection.Where(item => item.IsShared).ToList();
			foreach (CloudItem item in shared) {
				CloudItem revoked = item;
				revoked.Revoke();
				_revokedAt[revoked.Id] = _listGeneration;
				SendWithRetry(TalkWithServer.CreateMessage("command", "cloud_revoke", "id", revoked.Id), 0, body => {
					if (body == null) { _revokedAt.Remove(revoked.Id); WriteFailed("Sharing of \"" + CloudText.Shorten(revoked.Title) + "\" could not be revoked on the server."); }
				});
			}
			if (Changed != null) Changed();
			if (Notice != null) Notice(shared.Count == 1 ? "Sharing revoked." : "Sharing revoked for " + shared.Count.ToString("N0") + " items.", false);
		}
		public void CopyLink() {
			if (_disposed || !CanShare) return;
			bool ok = false;
			try { ok = _world.SetClipboardText(_selection[0].Link); } catch (Exception) { }
			if (Notice != null) Notice(ok ? "Link copied to the clipboard." : "The clipboard is busy. Try again in a moment.", !ok);
		}

		/// <summary>A write to the server has failed: says so and refreshes the list, once until a list has come back.</summary>
		void WriteFailed(string sentence) {
			if (_disposed) return;
			if (Notice != null) Notice(sentence + " The list is being refreshed.", true);
			// Many writes failing together produce one notice each but only one refresh. The flag
			// is cleared when a list answers or fails.
			if (_refreshAfterFailure) return;
			_refreshAfterFailure = true;
			Refresh();
		}

		void SendWithRetry(Dictionary<string, byte[]> message, int attempt, Action<byte[]> done) {
			_world.Send(message, body => {
				// After Dispose, neither retries nor callbacks run.
				if (_disposed) return;
				// A null body is retried up to Attempts sends in all. Only the last null reaches
				// done.
				if (body == null && attempt + 1 < Attempts) { SendWithRetry(message, attempt + 1, done); return; }
				done(body);
			});
		}

		/// <summary>
		/// Requests already sent are not cancelled. Their answers are ignored through _disposed.
		/// </summary>
		public void Dispose() { _disposed = true; }
	}
}
