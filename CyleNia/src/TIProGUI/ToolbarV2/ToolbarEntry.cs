using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CyleNia.TIProGUI.ModernTheme;
using WinFormsImage = System.Drawing.Image;

namespace CyleNia.TIProGUI.ToolbarV2 {
	/// <summary>
	/// One entry of the toolbar's menus, read from a live <see cref="ToolStripItem"/>. The model
	/// keeps the item, mirrors its display state, and invokes its own handlers.
	/// </summary>
	public sealed class ToolbarEntry : INotifyPropertyChanged {
		/// <summary>
		/// The table holds its image keys weakly, so a cached icon lives only as long as its source
		/// image.
		/// </summary>
		private static readonly ConditionalWeakTable<WinFormsImage, System.Windows.Media.ImageSource> Icons =
			new ConditionalWeakTable<WinFormsImage, System.Windows.Media.ImageSource>();
		/// <summary>
		/// Static, so a conversion failure is logged once per process.
		/// </summary>
		private static bool _iconFailureLogged;

		private readonly bool _top;
		private readonly Func<ToolStripItem, string, string> _label;
		private readonly IList<ToolbarEntry> _members;
		private System.Windows.Media.ImageSource _icon;
		/// <summary>An icon borrowed from another entry, used when the item has no image.</summary>
		private System.Windows.Media.ImageSource _borrowedIcon;
		private string _glyph;
		private string _text = "";
		private string _accessText = "";
		private bool _enabled = true;
		private bool _overflowed;
		private bool _imageOnly;
		private bool _available = true;
		private bool _checked;
		private bool _emphasis;
		private string _toolTip = "";
		private string _shortcut = "";
		private System.Windows.Media.Brush _ink;
		private Func<string, string> _retitle;

		/// <summary>A live entry over an item.</summary>
		/// <param name="top"><c>true</c> for the MenuBar entries, <c>false</c> for a drop-down's.</param>
		public ToolbarEntry(ToolStripItem source, bool top)
			: this(source, top, null, null) {
		}

		private ToolbarEntry(ToolStripItem source, bool top, Func<ToolStripItem, string, string> label,
			IList<ToolbarEntry> members) {
			Source = source ?? throw new ArgumentNullException(nameof(source));
			_top = top;
			_label = label;
			_members = members;
			IsSeparator = source is ToolStripSeparator;
			Children = new ObservableCollection<ToolbarEntry>();
			// A group is always a menu. A drop-down item is a menu if it has items, or if it is a
			// top entry with no click handler, since such a menu may fill itself when it opens.
			IsMenu = members != null
				|| (source is ToolStripDropDownItem menuSource
				&& (menuSource.HasDropDownItems || (top && !ToolStripPeek.HasClickHandler(source))));
			// Sync reads IsMenu for the glyph, so IsMenu must be set first.
			Sync();
			if (_members != null) {
				foreach (var member in _members) {
					Children.Add(member);
				}
			} else if (IsMenu) {
				FillChildren();
			}
		}

		internal static ToolbarEntry Group(string text, IList<ToolbarEntry> members) =>
			new ToolbarEntry(new ToolStripMenuItem(text), false, null, members);

		/// <summary>The overflow entry; its children are supplied by the owner.</summary>
		internal static ToolbarEntry OverflowMenu() {
			// The empty members list makes this a menu that Open never fills; the owner adds its
			// children.
			var entry = new ToolbarEntry(new ToolStripMenuItem("»") { ToolTipText = "More" }, false, null, new List<ToolbarEntry>()) {
				IsOverflowMenu = true
			};
			return entry;
		}

		/// <summary>An entry over a new item that runs an action when clicked.</summary>
		internal static ToolbarEntry ForAction(string text, Action what) {
			var item = new ToolStripMenuItem(text);
			item.Click += (s, e) => what();
			return new ToolbarEntry(item, false);
		}

		/// <summary>A separator (for example between a group's own members).</summary>
		internal static ToolbarEntry Line() => new ToolbarEntry(new ToolStripSeparator(), false);

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>The item this entry reads from.</summary>
		public ToolStripItem Source { get; }

		public bool IsSeparator { get; }

		/// <summary>Whether opening the entry produces a list of children.</summary>
		public bool IsMenu { get; }

		/// <summary>The entries of this entry's drop-down.</summary>
		public ObservableCollection<ToolbarEntry> Children { get; }

		/// <summary>The display text, without access characters.</summary>
		public string Text {
			get => _text;
			private set => Set(ref _text, value);
		}

		/// <summary>The WPF access form of the text: an underscore marks the access character.</summary>
		public string AccessText {
			get => _accessText;
			private set => Set(ref _accessText, value);
		}

		/// <summary>
		/// Converts a Windows Forms access string into the WPF spelling: literal underscores are
		/// doubled, an ampersand becomes an underscore, and a doubled ampersand becomes one.
		/// </summary>
		public static string ToAccessText(string text) {
			if (string.IsNullOrEmpty(text)) {
				return "";
			}
			var result = new StringBuilder(text.Length + 1);
			for (var i = 0; i < text.Length; i++) {
				var c = text[i];
				// "a_b" becomes "a__b" and "&File" becomes "_File", so WPF shows the underscore
				// and marks F.
				if (c == '_') {
					result.Append("__");
				} else if (c != '&') {
					result.Append(c);
				} else if (i + 1 < text.Length && text[i + 1] == '&') {
					result.Append('&');
					i++;
				} else if (i + 1 < text.Length) {
					result.Append('_');
				}
			}
			return result.ToString();
		}

		/// <summary>Set by the owner when the entry is moved into the overflow.</summary>
		public bool IsOverflowed {
			get => _overflowed;
			set => Set(ref _overflowed, value);
		}

		/// <summary>True only for the overflow entry.</summary>
		public bool IsOverflowMenu { get; private set; }

		/// <summary>The item's image as a WPF image; <c>null</c> means the fallback glyph is drawn.</summary>
		public System.Windows.Media.ImageSource Icon {
			get => _icon;
			private set => Set(ref _icon, value);
		}

		/// <summary>A glyph drawn where <see cref="Icon"/> is null; null when none fits the item.</summary>
		public string Glyph {
			get => _glyph;
			private set {
				if (_glyph == value) {
					return;
				}
				_glyph = value;
				// HasGlyph derives from Glyph, so both are announced together.
				if (PropertyChanged != null) {
					PropertyChanged(this, new PropertyChangedEventArgs(nameof(Glyph)));
					PropertyChanged(this, new PropertyChangedEventArgs(nameof(HasGlyph)));
				}
			}
		}

		public bool HasGlyph => _glyph != null;

		/// <summary>Uses another entry's icon while this entry's item has no image of its own.</summary>
		internal void BorrowIconFrom(ToolbarEntry other) {
			if (other == null || other.Icon == null) {
				return;
			}
			_borrowedIcon = other.Icon;
			// An item with its own image keeps it, so no re-read is needed.
			if (Source.Image == null) {
				Sync();
			}
		}

		public bool ImageOnly {
			get => _imageOnly;
			private set => Set(ref _imageOnly, value);
		}

		public bool IsEnabled {
			get => _enabled;
			private set => Set(ref _enabled, value);
		}

		/// <summary>Whether the item is available.</summary>
		public bool IsAvailable {
			get => _available;
			private set => Set(ref _available, value);
		}

		/// <summary>Whether the menu item is checked.</summary>
		public bool IsChecked {
			get => _checked;
			private set => Set(ref _checked, value);
		}

		/// <summary>True where the item of a top entry has a bold font.</summary>
		public bool IsEmphasis {
			get => _emphasis;
			private set => Set(ref _emphasis, value);
		}

		public string ToolTip {
			get => _toolTip;
			private set => Set(ref _toolTip, value);
		}

		public string Shortcut {
			get => _shortcut;
			private set => Set(ref _shortcut, value);
		}

		/// <summary>The item's own foreground colour, or null for the default.</summary>
		public System.Windows.Media.Brush Ink {
			get => _ink;
			private set {
				// A fresh brush with the same colour is not a change.
				if (ReferenceEquals(_ink, value) || _ink != null && value != null
					&& _ink is SolidColorBrush oldColor && value is SolidColorBrush newColor && oldColor.Color == newColor.Color) {
					return;
				}
				_ink = value;
				if (PropertyChanged != null) {
					PropertyChanged(this, new PropertyChangedEventArgs(nameof(Ink)));
					PropertyChanged(this, new PropertyChangedEventArgs(nameof(HasInk)));
				}
			}
		}

		public bool HasInk => _ink != null;

		/// <summary>Removes access characters; a doubled ampersand becomes one.</summary>
		public static string PlainText(string text) {
			if (string.IsNullOrEmpty(text)) {
				return "";
			}
			var result = new StringBuilder(text.Length);
			for (var i = 0; i < text.Length; i++) {
				var c = text[i];
				if (c != '&') {
					result.Append(c);
				} else if (i + 1 < text.Length && text[i + 1] == '&') {
					result.Append('&');
					i++;
				}
			}
			return result.ToString();
		}

		/// <summary>Changes this entry's displayed text through <see cref="Sync"/>.</summary>
		internal void Retitle(Func<string, string> change) {
			_retitle = change;
			Sync();
		}

		/// <summary>Re-reads one item. A refresh only: the tree, its command and its owner are the source's.</summary>
		public void Sync() {
			if (IsSeparator) {
				return;
			}
			var item = Source;
			var display = PlainText(item.Text);
			var text = _label != null ? _label(item, display) : display;
			if (_retitle != null) {
				text = _retitle(text);
			}
			Text = text;
			// Only the item's own text keeps its access character. Tooltip text and a model's
			// label have each ampersand doubled, so it shows literally and marks no access key.
			AccessText = string.IsNullOrWhiteSpace(display)
				? ToAccessText((item.ToolTipText ?? "").Replace("&", "&&")) // no label: the tooltip names it
				: text == display ? ToAccessText(item.Text)   // the item's own
					: ToAccessText(text.Replace("&", "&&"));  // a model's label
			ToolTip = item.ToolTipText ?? "";
			IsEnabled = item.Enabled;
			// Bold counts only for MenuBar entries.
			IsEmphasis = _top && item.Font != null && item.Font.Bold;
			ImageOnly = item.DisplayStyle == ToolStripItemDisplayStyle.Image;
			// The item's own image first, then a borrowed one.
			Icon = IconFor(item.Image) ?? _borrowedIcon;
			// A glyph only for drop-down entries.
			Glyph = _top ? null : ToolbarIcons.GlyphFor(display, IsMenu);
			var checkableItem = item as ToolStripMenuItem;
			IsChecked = checkableItem != null && checkableItem.Checked;
			Shortcut = checkableItem != null && checkableItem.ShowShortcutKeys
				&& checkableItem.ShortcutKeys != Keys.None ? ShortcutText(checkableItem) : "";
			// MenuBar entries always keep the default foreground.
			Ink = _top ? null : InkFor(item);
			IsAvailable = item.Available;
		}

		/// <summary>Opens one drop-down, copying its current layout.</summary>
		public void Open() {
			// A group's children are fixed, so only source-backed menus are copied again.
			if (!IsMenu || _members != null) {
				return;
			}
			var menu = (ToolStripDropDownItem)Source;
			// DropDownOpening is raised first, so a lazily filled menu has its items before they are copied.
			try {
				// A failing handler is logged, and whatever items the menu already has are still
				// copied.
				ToolStripPeek.RaiseDropDownOpening(menu);
			} catch (Exception ex) {
				ToolbarLog.Error("the drop-down of '" + Text + "' failed while opening", ex);
			}
			FillChildren();
		}

		/// <summary>Invokes the original item's own handlers. A drop-down level never calls this with a drop-down.</summary>
		public void Invoke() {
			if (IsSeparator || IsMenu) {
				return;
			}
			Source.PerformClick();
		}

		private void FillChildren() {
			var menu = Source as ToolStripDropDownItem;
			var layout = new List<ToolbarEntry>();
			var label = ToolbarNewMenu.Applies(Source) ? (Func<ToolStripItem, string, string>)ToolbarNewMenu.Label : null;
			if (menu != null) {
				// The loop runs over a copy, so changes to DropDownItems made while child entries
				// are built cannot break the enumeration.
				var snapshot = new ToolStripItem[menu.DropDownItems.Count];
				menu.DropDownItems.CopyTo(snapshot, 0);
				// Starting as true drops leading separators. Later, a run of separators collapses
				// to one, and hidden items are skipped before this check.
				var previousWasSeparator = true;
				foreach (var item in snapshot) {
					if (!item.Available) {
						continue;
					}
					if (item is ToolStripSeparator) {
						if (previousWasSeparator) {
							continue;
						}
						previousWasSeparator = true;
					} else {
						previousWasSeparator = false;
					}
					// Other kinds of item, such as text or combo boxes, get no entry.
					if (item is ToolStripSeparator || item is ToolStripMenuItem) {
						layout.Add(new ToolbarEntry(item, false, label, null));
					}
				}
				// A trailing separator is dropped.
				if (layout.Count > 0 && layout[layout.Count - 1].IsSeparator) {
					layout.RemoveAt(layout.Count - 1);
				}
				// The menu-specific arrangements see the list with its separators already cleaned
				// up.
				if (ToolbarNewMenu.Applies(Source)) {
					layout = ToolbarNewMenu.Arrange(layout);
				} else if (ToolbarToolsMenu.Applies(Source)) {
					layout = ToolbarToolsMenu.Arrange(layout);
				} else if (ToolbarWindowsMenu.Applies(Source)) {
					layout = ToolbarWindowsMenu.Arrange(layout);
				}
			}
			// A level is never left empty; its one row is a disabled item whose text is a single
			// space.
			if (layout.Count == 0) {
				// An empty level still shows one blank, disabled row.
				layout.Add(Blank());
			}
			// Each Open replaces the previous children with a fresh copy.
			Children.Clear();
			foreach (var entry in layout) {
				Children.Add(entry);
			}
		}

		private static ToolbarEntry Blank() =>
			new ToolbarEntry(new ToolStripMenuItem(" ") { Enabled = false }, false);

		/// <summary>
		/// The row's own foreground brush, or null where the item keeps the default foreground.
		/// </summary>
		private static System.Windows.Media.Brush InkFor(ToolStripItem item) {
			var provider = item.ForeColor;
			// These default colours give null, so the row follows the theme foreground.
			if (provider.IsEmpty || provider == SystemColors.ControlText
				|| provider == SystemColors.MenuText || provider == Control.DefaultForeColor) {
				return null;
			}
			// Measured against the current theme surface.
			var surface = ((System.Windows.Media.SolidColorBrush)ModernThemeService.Current["SurfaceBrush"]).Color;
			// The alpha channel is dropped. A target of 4.5 is the WCAG AA contrast ratio for
			// normal text.
			var ink = new System.Windows.Media.SolidColorBrush(ToolbarInk.Ensure(
				System.Windows.Media.Color.FromRgb(provider.R, provider.G, provider.B), surface, 4.5));
			// A frozen brush cannot change and can be used from any thread.
			ink.Freeze();
			return ink;
		}

		/// <summary>The item's shortcut display string, or its shortcut keys spelled by the keys converter.</summary>
		private static string ShortcutText(ToolStripMenuItem menu) {
			var display = menu.ShortcutKeyDisplayString;
			return !string.IsNullOrEmpty(display)
				? display
				: new KeysConverter().ConvertToString(menu.ShortcutKeys);
		}

		/// <summary>
		/// Converts an item's image to a frozen WPF image, cached per image. The copy keeps no
		/// link to the source picture.
		/// </summary>
		public static System.Windows.Media.ImageSource IconFor(WinFormsImage image) {
			if (image == null) {
				return null;
			}
			// A hit returns the same frozen instance, so equal images share one WPF image.
			if (Icons.TryGetValue(image, out var cached)) {
				return cached;
			}
			try {
				using (var stream = new MemoryStream()) {
					// PNG keeps the image's transparency.
					image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
					stream.Position = 0;
					var result = new BitmapImage();
					result.BeginInit();
					// OnLoad reads the whole stream during EndInit, so disposing the stream
					// afterwards leaves the image intact.
					result.CacheOption = BitmapCacheOption.OnLoad;
					result.StreamSource = stream;
					result.EndInit();
					result.Freeze();
					Icons.Add(image, result);
					return result;
				}
			} catch (Exception ex) {
				if (!_iconFailureLogged) {
					_iconFailureLogged = true;
					ToolbarLog.Error("a menu image could not be converted (the entry has no icon; not logged again)", ex);
				}
				return null;
			}
		}

		private void Set<T>(ref T field, T value, [CallerMemberName] string name = null) {
			// Equal values raise no PropertyChanged, so a repeated Sync sends notices only for
			// what changed.
			if (EqualityComparer<T>.Default.Equals(field, value)) {
				return;
			}
			field = value;
			var changed = PropertyChanged;
			if (changed != null) {
				changed(this, new PropertyChangedEventArgs(name));
			}
		}
	}
}
