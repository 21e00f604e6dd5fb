using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace CyleNia.TIProGUI.WelcomeV2
{
	/// <summary>
	/// Where the Welcome window keeps what it has learned about you, and nowhere else.
	///
	/// <para>This store writes its own file, which holds no account name, no password and no token.
	/// It writes when something changes, it writes atomically so a crash never leaves the file
	/// half written, and anything it cannot read or write it treats as "use the default"
	/// rather than as an error.</para>
	/// </summary>
	public sealed class WelcomeStore
	{
		/// <summary>
		/// Changing this name makes every user start from defaults, because the old file is no
		/// longer read.
		/// </summary>
		public const string FileName = "WELCOME_USER_V2.XML";

		/// <summary>How wide the assistant panel starts: enough for prompts to read.</summary>
		public const double DefaultAssistantWidth = 380;
		/// <summary>
		/// Widths outside 280 to 720 are pulled to the nearer bound by ClampWidth.
		/// </summary>
		public const double MinAssistantWidth = 280;
		public const double MaxAssistantWidth = 720;

		/// <summary>Longest explanation kept.</summary>
		private const int MostDetail = 1200;

		/// <summary>
		/// Null when no folder was given; every save then does nothing and state lives only in
		/// memory.
		/// </summary>
		private readonly string _path;

		/// <summary>
		/// Raised after every change that was written, even when writing failed.
		/// </summary>
		public event EventHandler Changed;

		/// <summary>The order the cards were put in, by card id.</summary>
		private readonly List<string> _order = new List<string>();
		/// <summary>
		/// Compared without regard to case, unlike _order, which uses exact matching.
		/// </summary>
		private readonly HashSet<string> _hiddenCards = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		private readonly List<WelcomeTile> _favorites = new List<WelcomeTile>();

		private readonly HashSet<string> _hiddenTiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// May hold ids read from the file that are no longer steps; StepsDone counts only current
		/// ones.
		/// </summary>
		private readonly HashSet<string> _doneSteps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private bool _startDismissed;

		private bool _assistantOpen = true;
		private double _assistantWidth = DefaultAssistantWidth;

		/// <param name="folder">the regular user folder; <c>null</c> keeps everything in memory only</param>
		public WelcomeStore(string folder)
		{
			// Load runs in the constructor, so a new store always already reflects the file.
			if (!string.IsNullOrEmpty(folder)) _path = Path.Combine(folder, FileName);
			Load();
		}

		// ------------------------------------------------------------------ cards

		/// <summary>Every card, shown or not, in the order the user put them in.</summary>
		public IReadOnlyList<string> CardOrder()
		{
			// Saved ids that are no longer default cards are dropped and duplicates kept once; new
			// default cards go at the end.
			List<string> order = new List<string>();
			foreach (string id in _order)
				if (WelcomeCards.Default.Contains(id) && !order.Contains(id)) order.Add(id);
			foreach (string id in WelcomeCards.Default)
				if (!order.Contains(id)) order.Add(id);
			return order;
		}

		public bool IsCardVisible(string id)
		{
			return !_hiddenCards.Contains(id ?? "");
		}

		public void SetCardVisible(string id, bool visible)
		{
			// Unknown card ids are ignored, so the hidden set cannot grow with names that would
			// never be shown.
			if (!WelcomeCards.Default.Contains(id)) return;
			// HashSet Add and Remove return false when nothing changed, so an unchanged state is
			// not saved again.
			if (visible ? _hiddenCards.Remove(id) : _hiddenCards.Add(id)) Saved();
		}

		/// <param name="by">-1 up, +1 down</param>
		public void MoveCard(string id, int by)
		{
			// Works on the cleaned order, so the move index matches what the user sees.
			List<string> order = CardOrder().ToList();
			int from = order.IndexOf(id);
			int to = from + by;
			// Moving past either end does nothing rather than wrapping round.
			if (from < 0 || to < 0 || to >= order.Count) return;
			order.RemoveAt(from);
			order.Insert(to, id);
			_order.Clear();
			// After the first move the full order is stored, fixing the place of every current
			// card.
			_order.AddRange(order);
			Saved();
		}

		/// <summary>Back to the layout the window starts with, for people who mixed things up.</summary>
		public void ResetCards()
		{
			_order.Clear();
			_hiddenCards.Clear();
			Saved();
		}

		// ------------------------------------------------------------ my windows

		/// <summary>Pinned windows, in the order they were pinned.</summary>
		public IReadOnlyList<WelcomeTile> Favorites { get { return _favorites.AsReadOnly(); } }

		/// <summary>Whether a window of this type is pinned. Used to show it once.</summary>
		public bool IsFavorite(string id)
		{
			return _favorites.Any(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>Pin a window. A window can be pinned once however many times it is asked for.</summary>
		public bool Pin(WelcomeTile tile)
		{
			// A tile that cannot open is refused, because it would be dropped again on the next
			// load anyway.
			if (tile == null || string.IsNullOrEmpty(tile.Id) || !tile.CanOpen || IsFavorite(tile.Id)) return false;
			// A copy is kept, so later changes to the caller's tile do not alter what is stored.
			WelcomeTile kept = tile.Copy();
			kept.IsFavorite = true;
			_favorites.Add(kept);
			Saved();
			return true;
		}

		public void Unpin(string id)
		{
			if (_favorites.RemoveAll(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase)) > 0) Saved();
		}

		/// <param name="by">-1 up, +1 down</param>
		public void MoveFavorite(string id, int by)
		{
			int from = _favorites.FindIndex(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));
			int to = from + by;
			if (from < 0 || to < 0 || to >= _favorites.Count) return;
			WelcomeTile tile = _favorites[from];
			_favorites.RemoveAt(from);
			_favorites.Insert(to, tile);
			Saved();
		}

		// -------------------------------------------------------------- own windows

		/// <summary>
		/// Keep a window the user made by hand, so it goes on the grid and runs again next time.
		/// It is also pinned, because making one is a way of saying you will want it back.
		/// </summary>
		public bool SaveOwn(WelcomeTile tile)
		{
			if (tile == null || !tile.CanOpen || string.IsNullOrWhiteSpace(tile.Title)) return false;
			// A tile without an id gets a fresh "my:" id; this also changes the caller's own tile
			// so it can be found again.
			if (string.IsNullOrEmpty(tile.Id)) tile.Id = "my:" + Guid.NewGuid().ToString("N");
			WelcomeTile kept = tile.Copy();
			kept.IsOwn = true;
			kept.IsFavorite = true;
			int at = _favorites.FindIndex(f => string.Equals(f.Id, kept.Id, StringComparison.OrdinalIgnoreCase));
			// Saving a tile whose id is already pinned replaces it in place, keeping its position.
			if (at >= 0) _favorites[at] = kept; else _favorites.Add(kept);
			Saved();
			return true;
		}

		// ------------------------------------------------------------- hidden things

		/// <summary>Tiles the user has taken off the shelves, by <see cref="WelcomeTile.Id"/>.</summary>
		public bool IsHidden(string id)
		{
			return _hiddenTiles.Contains(id ?? "");
		}

		/// <summary>How many are hidden, so the lid can say so.</summary>
		public int HiddenCount { get { return _hiddenTiles.Count; } }

		public void Hide(string id)
		{
			// Empty ids are refused; null and empty both count as not hidden.
			if (!string.IsNullOrEmpty(id) && _hiddenTiles.Add(id)) Saved();
		}

		public void Unhide(string id)
		{
			if (_hiddenTiles.Remove(id ?? "")) Saved();
		}

		/// <summary>Put every hidden one back, for people who lost one and cannot find it.</summary>
		public void RestoreHidden()
		{
			if (_hiddenTiles.Count == 0) return;
			_hiddenTiles.Clear();
			Saved();
		}

		// -------------------------------------------------------------- getting started

		public bool IsStepDone(string id)
		{
			return _doneSteps.Contains(id ?? "");
		}

		/// <summary>
		/// Only ids that are real steps count, so the figure never passes Steps.Count.
		/// </summary>
		public int StepsDone { get { return WelcomeContent.Steps.Count(s => _doneSteps.Contains(s.Id)); } }

		public bool AllStepsDone { get { return StepsDone >= WelcomeContent.Steps.Count; } }

		/// <summary>Tick one off, because the user has done it and said so.</summary>
		public void MarkStep(string id)
		{
			// Matching here is case-sensitive, so "Channel" is refused although lookups ignore
			// case.
			if (!WelcomeContent.Steps.Any(s => s.Id == id)) return;
			if (_doneSteps.Add(id)) Saved();
		}

		public void ResetSteps()
		{
			_doneSteps.Clear();
			// Resetting the list also shows it again.
			_startDismissed = false;
			Saved();
		}

		public bool StartDismissed { get { return _startDismissed; } }

		public void SetStartDismissed(bool dismissed)
		{
			if (_startDismissed == dismissed) return;
			_startDismissed = dismissed;
			Saved();
		}

		// ------------------------------------------------------------------ assistant

		/// <summary>Whether the side panel is showing.</summary>
		public bool AssistantOpen
		{
			get { return _assistantOpen; }
			set
			{
				if (_assistantOpen == value) return;
				_assistantOpen = value;
				Saved();
			}
		}

		/// <summary>How wide the side panel is, in this screen's pixels, kept sensible.</summary>
		public double AssistantWidth
		{
			get { return _assistantWidth; }
			set
			{
				double width = ClampWidth(value);
				// Changes under half a pixel are ignored, so dragging does not write the file for
				// tiny steps.
				if (Math.Abs(width - _assistantWidth) < 0.5) return;
				_assistantWidth = width;
				Saved();
			}
		}

		public static double ClampWidth(double width)
		{
			// NaN and infinity fall back to the default width.
			if (double.IsNaN(width) || double.IsInfinity(width)) return DefaultAssistantWidth;
			return Math.Max(MinAssistantWidth, Math.Min(MaxAssistantWidth, width));
		}

		// ------------------------------------------------------------------ disk

		private void Saved()
		{
			// The file is written before listeners hear of the change, so they can rely on it
			// being on disk.
			Save();
			EventHandler changed = Changed;
			if (changed != null) changed(this, EventArgs.Empty);
		}

		private void Load()
		{
			// With no file, the starting values stand; those are the defaults.
			if (_path == null || !File.Exists(_path)) return;
			// A bad preference file must not stop the window from opening: everything
			// can be built again by hand, and nobody should have to delete a file to
			// get past it.
			try
			{
				XmlDocument document = new XmlDocument();
				document.Load(_path);
				XmlElement root = document.DocumentElement;
				if (root == null) return;
				foreach (XmlElement card in Children(root, "CARD"))
				{
					string id = card.GetAttribute("ID");
					// Cards with no id are skipped. Order is read as stored and cleaned later by
					// CardOrder.
					if (id == "") continue;
					_order.Add(id);
					if (card.GetAttribute("VISIBLE") == "false") _hiddenCards.Add(id);
				}
				foreach (XmlElement fav in Children(root, "FAVORITE"))
				{
					WelcomeTile tile = ReadTile(fav);
					// Unreadable tiles are skipped, and only the first tile with a given id is
					// kept.
					if (tile != null && !IsFavorite(tile.Id)) _favorites.Add(tile);
				}
				foreach (XmlElement hidden in Children(root, "HIDDEN"))
					if (hidden.GetAttribute("ID") != "") _hiddenTiles.Add(hidden.GetAttribute("ID"));
				foreach (XmlElement step in Children(root, "STEP"))
					if (step.GetAttribute("DONE") == "true" && step.GetAttribute("ID") != "") _doneSteps.Add(step.GetAttribute("ID"));
				// Only the exact text "true" counts; anything else is false.
				_startDismissed = root.GetAttribute("START_DISMISSED") == "true";
				// The panel is on unless someone has said otherwise: a new user should
				// see that there is an assistant to ask things of.
				if (root.GetAttribute("ASSISTANT_OPEN") != "") _assistantOpen = root.GetAttribute("ASSISTANT_OPEN") != "false";
				double width;
				// Invariant culture matches what Save writes, so "380.5" reads back the same under
				// any locale.
				if (double.TryParse(root.GetAttribute("ASSISTANT_WIDTH"), NumberStyles.Float, CultureInfo.InvariantCulture, out width))
					_assistantWidth = ClampWidth(width);
			}
			catch (Exception)
			{
				// A half read file is thrown away whole, so the window never opens with a mix of
				// saved and default state.
				_order.Clear();
				_hiddenCards.Clear();
				_favorites.Clear();
				_hiddenTiles.Clear();
				_doneSteps.Clear();
				_startDismissed = false;
				_assistantOpen = true;
				_assistantWidth = DefaultAssistantWidth;
			}
		}

		private static IEnumerable<XmlElement> Children(XmlElement root, string name)
		{
			// Only direct children of the root are read; elements nested deeper are ignored.
			return root.ChildNodes.OfType<XmlElement>().Where(n => n.Name == name);
		}

		/// <returns><c>null</c> when the entry is not something worth keeping</returns>
		private static WelcomeTile ReadTile(XmlElement e)
		{
			WelcomeKind kind;
			// An unknown or missing kind reads as Link rather than dropping the tile.
			if (!Enum.TryParse(e.GetAttribute("KIND"), true, out kind)) kind = WelcomeKind.Link;
			WelcomeTile tile = new WelcomeTile
			{
				Id = e.GetAttribute("ID"),
				Title = e.GetAttribute("TITLE"),
				Note = e.GetAttribute("NOTE"),
				Detail = e.GetAttribute("DETAIL"),
				Kind = kind,
				Shelf = e.GetAttribute("SHELF"),
				Folder = e.GetAttribute("FOLDER"),
				Icon = e.GetAttribute("ICON"),
				ImageUrl = e.GetAttribute("IMAGE"),
				ArtDark = e.GetAttribute("ART_DARK"),
				ArtLight = e.GetAttribute("ART_LIGHT"),
				ChannelKind = e.GetAttribute("CHANNEL_KIND"),
				ChannelIconName = e.GetAttribute("CHANNEL_ICON"),
				ChannelHue = int.TryParse(e.GetAttribute("CHANNEL_HUE"), out int hue) ? (int?)hue : null,
				IsOwn = e.GetAttribute("OWN") == "true",
				IsFavorite = true,
				Open = WelcomeAction.From(e.GetAttribute("OPEN"), e.GetAttribute("OPEN_ARG"), e.GetAttribute("OPEN_ARG2")),
				Customize = WelcomeAction.From(e.GetAttribute("CUSTOMIZE"), e.GetAttribute("CUSTOMIZE_ARG"), e.GetAttribute("CUSTOMIZE_ARG2"))
			};
			// A tile needs an id, a title and a way to open, or it is left out.
			return tile.Id == "" || tile.Title == "" || !tile.CanOpen ? null : tile;
		}

		private void Save()
		{
			if (_path == null) return;
			try
			{
				// The folder is created first, since a new user may have none yet.
				Directory.CreateDirectory(Path.GetDirectoryName(_path));
				XmlDocument document = new XmlDocument();
				XmlElement root = document.CreateElement("WELCOME_USER");
				root.SetAttribute("VERSION", "1");
				root.SetAttribute("START_DISMISSED", _startDismissed ? "true" : "false");
				root.SetAttribute("ASSISTANT_OPEN", _assistantOpen ? "true" : "false");
				// At most one decimal is kept: 412.37 is written as "412.4".
				root.SetAttribute("ASSISTANT_WIDTH", _assistantWidth.ToString("0.#", CultureInfo.InvariantCulture));
				document.AppendChild(root);
				foreach (string id in CardOrder())
				{
					XmlElement card = document.CreateElement("CARD");
					card.SetAttribute("ID", id);
					card.SetAttribute("VISIBLE", _hiddenCards.Contains(id) ? "false" : "true");
					root.AppendChild(card);
				}
				foreach (WelcomeTile tile in _favorites)
				{
					XmlElement fav = document.CreateElement("FAVORITE");
					Set(fav, "ID", tile.Id);
					Set(fav, "TITLE", tile.Title);
					Set(fav, "NOTE", tile.Note);
					// Detail longer than 1200 characters is cut to 1200 so one entry cannot swell
					// the file.
					Set(fav, "DETAIL", tile.Detail != null && tile.Detail.Length > MostDetail ? tile.Detail.Substring(0, MostDetail) : tile.Detail);
					Set(fav, "KIND", tile.Kind.ToString());
					Set(fav, "SHELF", tile.Shelf);
					Set(fav, "FOLDER", tile.Folder);
					Set(fav, "ICON", tile.Icon);
					Set(fav, "IMAGE", tile.ImageUrl);
					Set(fav, "ART_DARK", tile.ArtDark);
					Set(fav, "ART_LIGHT", tile.ArtLight);
					Set(fav, "CHANNEL_KIND", tile.ChannelKind);
					Set(fav, "CHANNEL_ICON", tile.ChannelIconName);
					// No hue means the attribute is left out, which reads back as null.
					if (tile.ChannelHue.HasValue) Set(fav, "CHANNEL_HUE", tile.ChannelHue.Value.ToString(CultureInfo.InvariantCulture));
					Set(fav, "OWN", tile.IsOwn ? "true" : "false");
					Set(fav, "OPEN", tile.Open.Kind.ToString());
					Set(fav, "OPEN_ARG", tile.Open.Arg);
					Set(fav, "OPEN_ARG2", tile.Open.Arg2);
					Set(fav, "CUSTOMIZE", tile.Customize.Kind.ToString());
					Set(fav, "CUSTOMIZE_ARG", tile.Customize.Arg);
					Set(fav, "CUSTOMIZE_ARG2", tile.Customize.Arg2);
					root.AppendChild(fav);
				}
				// Sorted so the same state always writes the same file.
				foreach (string hidden in _hiddenTiles.OrderBy(i => i, StringComparer.OrdinalIgnoreCase))
				{
					XmlElement el = document.CreateElement("HIDDEN");
					Set(el, "ID", hidden);
					root.AppendChild(el);
				}
				foreach (string step in _doneSteps.OrderBy(i => i, StringComparer.OrdinalIgnoreCase))
				{
					XmlElement el = document.CreateElement("STEP");
					Set(el, "ID", step);
					el.SetAttribute("DONE", "true");
					root.AppendChild(el);
				}
				// Write beside the real file and swap it in, so a crash while saving
				// never leaves someone with an empty or half written preference file.
				string temp = _path + ".tmp";
				document.Save(temp);
				// Delete then Move leaves a short gap with no main file; a crash there leaves only
				// the .tmp, which Load does not read.
				if (File.Exists(_path)) File.Delete(_path);
				File.Move(temp, _path);
			}
			catch (Exception)
			{
				// Nowhere to write. The window works without it.
			}
		}

		/// <summary>
		/// Never write a character XML cannot hold: one entry that will not serialise must
		/// not lose someone the whole rest of their list on the next save. Anything outside
		/// XmlConvert.IsXmlChar, other than a whole surrogate pair, is dropped.
		/// </summary>
		private static void Set(XmlElement e, string name, string value)
		{
			e.SetAttribute(name, Clean(value));
		}

		/// <summary>
		/// Null and empty both become "", so no attribute is ever written null.
		/// </summary>
		private static string Clean(string text)
		{
			if (string.IsNullOrEmpty(text)) return "";
			StringBuilder kept = new StringBuilder(text.Length);
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (char.IsHighSurrogate(c) && i + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[i + 1], c))
				{
					kept.Append(c).Append(text[i + 1]);
					i++;
				}
				else if (XmlConvert.IsXmlChar(c)) kept.Append(c);
			}
			return kept.ToString();
		}
	}
}
