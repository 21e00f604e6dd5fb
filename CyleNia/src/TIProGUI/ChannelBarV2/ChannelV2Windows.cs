using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace CyleNia.TIProGUI.ChannelBarV2
{
	/// <summary>
	/// Clean a Channel's layout before it is written.
	///
	/// <para>The classic Channel Bar page is swapped for the new Channel Bar,
	/// in its place. Windows a channel cannot have any more are taken out,
	/// and forms that were renamed get their new name.</para>
	///
	/// <para>The forms are taken out of the layout the way closing them with
	/// the X button takes them out: the window, its tab, and the pane it was
	/// the only one in.</para>
	/// </summary>
	public static class ChannelV2Windows
	{
		/// <summary>The new bar's own form type.</summary>
		public const string NewBar = "CHANNEL_BAR_V2";

		/// <summary>
		/// The windows a channel cannot have any more, and the words the notes
		/// use for them.
		/// </summary>
		public static readonly IDictionary<string, string> LeftOut = new Dictionary<string, string>()
		{
			{ "WELCOME_SCREEN", "the classic Channel Bar page" },
			{ "TRADING_STRATEGY_GRID", "classic Brokerage Plus" },
		};

		/// <summary>
		/// A form that has been renamed, old name -> the name it opens as now.
		/// </summary>
		public static readonly IDictionary<string, string> Renamed = new Dictionary<string, string>()
		{
			{ "LONG_TERM_STRATEGY_TRADES_FORM", "STRATEGY_TRADES_FORM" },
		};

		/// <summary>
		/// Each of these may appear in a layout only once; a later one is the
		/// same window again and is taken out.
		/// </summary>
		public static readonly ISet<string> Once = new HashSet<string>()
		{
			"AI_TRADES_WINDOW_V2",
			"AI_STRATEGY_WINDOW_V2",
		};

		/// <summary>A welcome screen whose URL is the classic Channel Bar page.</summary>
		public static bool IsChannelBarPage(XmlElement window)
		{
			// Any URL containing "channelbar", in any case, counts as the page.
			return window != null
				&& window.GetAttribute("FORM_TYPE") == "WELCOME_SCREEN"
				&& window.GetAttribute("URL").IndexOf("channelbar", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>Clean the layout; the returned notes are the windows cut out and what the doing of it looked like.</summary>
		public static List<string> Clean(XmlNode layout)
		{
			List<string> notes = new List<string>();
			if (layout == null)
				return notes;
			List<XmlElement> windows = Windows(layout);
			XmlDocument doc = layout as XmlDocument ?? layout.OwnerDocument;
			HashSet<XmlElement> replaced = new HashSet<XmlElement>();
			if (doc != null)
				foreach (XmlElement window in windows.Where(IsChannelBarPage))
				{
					// Done before removal, so a page replaced here is out of the layout and cannot
					// be passed to RemoveWindows.
					PutNewBar(layout, doc, window);
					replaced.Add(window);
				}
			// LeftOut also holds WELCOME_SCREEN, so welcome screens that are not the bar page are
			// removed as well.
			List<XmlElement> toRemove = windows.Where(w => !replaced.Contains(w) && LeftOut.ContainsKey(w.GetAttribute("FORM_TYPE"))).ToList();
			List<string> layoutNotes = new List<string>();
			// These are the windows actually removed; despite the name, a window not in this set
			// was kept because its dock could not be edited.
			HashSet<XmlElement> kept = new HashSet<XmlElement>(ChannelDockLayout.RemoveWindows(layout, toRemove, layoutNotes));
			foreach (XmlElement window in windows)
			{
				string formType = window.GetAttribute("FORM_TYPE");
				// say what became of the bar page and what replaced it
				if (replaced.Contains(window))
					notes.Add("the classic Channel Bar page" + Detail(window)
						+ " opens as the new Channel Bar, in its place");
				else
				{
					string what;
					if (LeftOut.TryGetValue(formType, out what))
					{
						// The note is written only for windows that really went; the dock's own
						// note explains the others.
						if (kept.Contains(window))
							notes.Add("left out " + what + Detail(window));
						continue;
					}
					string newName;
					if (!Renamed.TryGetValue(formType, out newName))
						continue;
					// Renaming happens after removal, so the Groups walk saw the old names; a
					// renamed form is numbered either way.
					window.SetAttribute("FORM_TYPE", newName);
					notes.Add(formType + " opens as " + newName + " (then its v2 window)");
				}
			}
			notes.AddRange(layoutNotes);
			return notes;
		}

		/// <summary>
		/// Put the new bar in the page's place, with the page's BASE settings.
		/// </summary>
		public static void PutNewBar(XmlNode layout, XmlDocument document, XmlElement page)
		{
			XmlElement bar = document.CreateElement("WINDOW");
			bar.SetAttribute("FORM_TYPE", NewBar);
			// the page's own BASE (its size and the title it had) is the new
			// bar's, too.
			XmlElement baseSettings = page.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.Name == "BASE");
			// Only BASE is carried over; the page's URL and other children are dropped with it.
			if (baseSettings != null)
				bar.AppendChild(baseSettings.CloneNode(true));
			// The bar takes the page's position, so it stays in the same dock group and keeps the
			// page's tab id.
			layout.ReplaceChild(bar, page);
		}

		/// <summary>
		/// The first classic Channel Bar page becomes the new Channel Bar,
		/// unless the layout has the new bar already; the other pages are
		/// taken out. The notes say what was done.
		/// </summary>
		public static List<string> ReplaceBarPages(XmlNode layout)
		{
			List<string> notes = new List<string>();
			if (layout == null)
				return notes;
			XmlDocument doc = layout as XmlDocument ?? layout.OwnerDocument;
			if (doc == null)
				return notes;
			List<XmlElement> windows = Windows(layout);
			List<XmlElement> pages = windows.Where(IsChannelBarPage).ToList();
			if (pages.Count == 0)
				return notes;
			List<XmlElement> toRemove = new List<XmlElement>(pages);
			// With a new bar already there, every page is removed rather than replaced.
			if (!windows.Any(w => w.GetAttribute("FORM_TYPE") == NewBar))
			{
				PutNewBar(layout, doc, pages[0]);
				notes.Add("the classic Channel Bar page" + Detail(pages[0]) + " opens as the new Channel Bar, in its place");
				toRemove.RemoveAt(0);
			}
			List<string> layoutNotes = new List<string>();
			foreach (XmlElement window in ChannelDockLayout.RemoveWindows(layout, toRemove, layoutNotes))
				notes.Add("left out the classic Channel Bar page" + Detail(window) + " (the layout has the new Channel Bar already)");
			notes.AddRange(layoutNotes);
			return notes;
		}

		/// <summary>
		/// Later instances of a form in Once go (the first is the one the
		/// layout had in mind), and what went is said.
		/// </summary>
		public static List<string> OneOfEach(XmlNode layout)
		{
			List<string> notes = new List<string>();
			if (layout == null)
				return notes;
			HashSet<string> seen = new HashSet<string>();
			List<XmlElement> toRemove = new List<XmlElement>();
			foreach (XmlElement window in Windows(layout))
			{
				string formType = window.GetAttribute("FORM_TYPE");
				// seen.Add fails from the second of a type on, so the first in document order is
				// kept.
				if (Once.Contains(formType) && !seen.Add(formType))
					toRemove.Add(window);
			}
			List<string> layoutNotes = new List<string>();
			foreach (XmlElement window in ChannelDockLayout.RemoveWindows(layout, toRemove, layoutNotes))
				notes.Add("left out a second " + window.GetAttribute("FORM_TYPE") + " (the same window again)");
			notes.AddRange(layoutNotes);
			return notes;
		}

		/// <summary>
		/// Take the new bar and the classic Channel Bar pages out of the layout.
		/// </summary>
		public static List<string> TakeOutBars(XmlNode layout)
		{
			List<string> notes = new List<string>();
			if (layout == null)
				return notes;
			List<XmlElement> toRemove = Windows(layout).Where(w => w.GetAttribute("FORM_TYPE") == NewBar || IsChannelBarPage(w)).ToList();
			if (toRemove.Count == 0)
				return notes;
			List<string> layoutNotes = new List<string>();
			foreach (XmlElement window in ChannelDockLayout.RemoveWindows(layout, toRemove, layoutNotes))
				notes.Add("left out the Channel Bar the channel carries (this bar stays as it is)");
			notes.AddRange(layoutNotes);
			return notes;
		}

		private static List<XmlElement> Windows(XmlNode layout)
		{
			return layout.ChildNodes.OfType<XmlElement>().Where(n => n.Name == "WINDOW").ToList();
		}

		private static string Detail(XmlElement window)
		{
			string url = window.GetAttribute("URL");
			// An empty or missing URL adds nothing to the note.
			return string.IsNullOrEmpty(url) ? "" : " (" + url + ")";
		}
	}
}
