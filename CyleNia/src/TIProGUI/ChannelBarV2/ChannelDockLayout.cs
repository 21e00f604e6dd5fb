using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace CyleNia.TIProGUI.ChannelBarV2
{
	/// <summary>
	/// Take windows out of the layout file, the way closing them with the X
	/// button would: the window goes, and inside its DockPanel layout the tab
	/// and its pane go, and the tab ids, pane ids and every id that points at
	/// them are sent back around so the layout still reads.
	/// </summary>
	public static class ChannelDockLayout
	{
		/// <summary>
		/// The forms that sit outside the dock panel: the main window, the
		/// symbol list, and external linking.
		/// </summary>
		private static readonly HashSet<string> NotNumbered = new HashSet<string>()
		{
			"MAIN_FORM", "SYMBOL_LIST_WINDOW", "EXTERNAL_LINKING",
		};

		/// <summary>
		/// Windows of this form type start a new group; the windows after one, up to the next, are
		/// numbered in it.
		/// </summary>
		private const string DockType = "DOCK_PANEL_FORM";

		/// <summary>
		/// A tab's PersistString must start with exactly this type name for its id to be read or
		/// moved.
		/// </summary>
		private static readonly string TabType = typeof(WindowDocumentDock).ToString();

		/// <summary>A dock panel in the layout and the windows numbered in it.</summary>
		private sealed class Group
		{
			public XmlElement Dock;
			public readonly List<XmlElement> Numbered = new List<XmlElement>();
		}

		/// <summary>
		/// Windows before the first dock panel belong to no group and are never counted, so
		/// RemoveWindows cannot edit a dock for them.
		/// </summary>
		private static List<Group> Groups(XmlNode layout)
		{
			List<Group> groups = new List<Group>();
			Group current = null;
			// Copied to a list first so the loop is not walking a child list that callers go on to
			// change.
			foreach (XmlElement node in layout.ChildNodes.OfType<XmlElement>().Where(n => n.Name == "WINDOW").ToList())
			{
				string formType = node.GetAttribute("FORM_TYPE");
				if (formType == DockType)
				{
					current = new Group() { Dock = node };
					groups.Add(current);
				}
				else if (!NotNumbered.Contains(formType) && current != null)
				{
					// The position in Numbered is the tab id the dock panel's PersistString
					// carries, so order here must match document order.
					current.Numbered.Add(node);
				}
			}
			return groups;
		}

		/// <summary>The windows taken out; those of a dock that could not be edited stay where they are.</summary>
		public static List<XmlElement> RemoveWindows(XmlNode layout, IEnumerable<XmlElement> windows, List<string> notes)
		{
			List<XmlElement> removed = new List<XmlElement>();
			if (layout == null || windows == null)
				return removed;
			// Only direct children of the layout are taken, and each element only once, so
			// RemoveChild below cannot fail on a foreign or repeated node.
			List<XmlElement> toRemove = windows.Where(w => w != null && w.ParentNode == layout).Distinct().ToList();
			if (toRemove.Count == 0)
				return removed;
			HashSet<XmlElement> keep = new HashSet<XmlElement>();
			try
			{
				// Every dock is tried before anything is removed; if one fails, only its own
				// windows are kept, and the other docks still go ahead.
				foreach (Group group in Groups(layout))
				{
					List<int> ids = new List<int>();
					for (int i = 0; i < group.Numbered.Count; i++)
						if (toRemove.Contains(group.Numbered[i]))
							ids.Add(i);
					if (ids.Count == 0)
						continue;
					string problem;
					if (!TryEditDock(group.Dock, ids, out problem))
					{
						foreach (int id in ids)
							keep.Add(group.Numbered[id]);
						if (notes != null)
							notes.Add("the dock \"" + group.Dock.GetAttribute("FORM_TITLE") + "\" could not be edited (" + problem + ")"
								+ ": its " + ids.Count + " window(s) to leave out were left as they were");
					}
				}
			}
			catch (Exception ex)
			{
				if (notes != null)
					notes.Add("the layout's docks could not be read (" + ex.GetType().Name + ": " + ex.Message + ")"
						+ ": its windows were left as they were");
				// On a read failure no window is removed at all, so the layout and its docks never
				// disagree.
				return removed;
			}
			// Windows are removed only after their dock XML was rewritten, so a failed edit leaves
			// the window and its tab together.
			foreach (XmlElement node in toRemove)
				if (!keep.Contains(node))
				{
					layout.RemoveChild(node);
					removed.Add(node);
				}
			return removed;
		}

		/// <summary>One dock panel's XML, with the numbered forms taken out.</summary>
		private static bool TryEditDock(XmlElement dock, List<int> removedIds, out string problem)
		{
			problem = "";
			try
			{
				XmlElement layout = dock.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.Name == "LAYOUT");
				// A dock with no LAYOUT or an empty VALUE has nothing to renumber and counts as
				// edited.
				string value = layout == null ? "" : layout.GetAttribute("VALUE");
				if (string.IsNullOrWhiteSpace(value))
					return true;
				string edited = EditDockPanelXml(value, removedIds);
				// An unchanged VALUE is not written back, so the text keeps its exact form.
				if (!string.Equals(edited, value, StringComparison.Ordinal))
					layout.SetAttribute("VALUE", edited);
				return true;
			}
			catch (Exception ex)
			{
				problem = ex.GetType().Name + ": " + ex.Message;
				return false;
			}
		}

		// ============================================================
		// The DockPanel's own XML: Contents and Panes, DockWindows and
		// FloatWindows. The tabs carry ids, and things point at tabs and
		// at panes; cut the tabs out and the ids have to be sent back
		// around in every one of those places.
		// ============================================================

		internal static string EditDockPanelXml(string value, List<int> removedIds)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(value);
			XmlElement root = document.DocumentElement;
			if (root == null || root.Name != "DockPanel")
				throw new InvalidDataException("not a DockPanel layout");
			XmlElement contents = Child(root, "Contents");
			XmlElement panes = Child(root, "Panes");
			if (contents == null || panes == null)
				throw new InvalidDataException("the layout has no Contents or Panes");

			// removedIds are positions in the group, which is the id in each tab's PersistString,
			// not the Content's index.
			HashSet<int> removed = new HashSet<int>(removedIds);
			List<XmlElement> tabs = Children(contents, "Content");
			int[] newTab = new int[tabs.Count];
			int nextTab = 0;
			bool changed = false;
			for (int i = 0; i < tabs.Count; i++)
			{
				int id;
				string[] parts;
				// A Content that is not a tab of this type is never removed, but it still takes a
				// new index.
				bool isTab = TryTab(tabs[i].GetAttribute("PersistString"), out parts, out id);
				if (isTab && removed.Contains(id))
				{
					newTab[i] = -1;
					changed = true;
					continue;
				}
				newTab[i] = nextTab++;
				// the id is inside the PersistString as well, so it has to
				// come out as other tabs go.
				if (isTab)
				{
					// Each removed id below this one shifts it down by one: with ids 2 and 5
					// removed, id 6 becomes 4 and id 3 becomes 2.
					int moved = id - removedIds.Count(r => r < id);
					if (moved != id)
					{
						parts[1] = moved.ToString(CultureInfo.InvariantCulture);
						tabs[i].SetAttribute("PersistString", string.Join(",", parts));
						changed = true;
					}
				}
			}
			// Nothing removed or shifted: the original string is returned untouched, with no panes
			// rewritten.
			if (!changed)
				return value;
			for (int i = 0; i < tabs.Count; i++)
				if (newTab[i] < 0)
					contents.RemoveChild(tabs[i]);
				else
					tabs[i].SetAttribute("ID", Text(newTab[i]));
			contents.SetAttribute("Count", Text(nextTab));

			// Read by old index, after removal; the removed elements still answer GetAttribute.
			bool[] hidden = new bool[tabs.Count];
			for (int i = 0; i < tabs.Count; i++)
				hidden[i] = string.Equals(tabs[i].GetAttribute("IsHidden"), "True", StringComparison.OrdinalIgnoreCase);
			List<XmlElement> paneNodes = Children(panes, "Pane");
			int[] newPane = new int[paneNodes.Count];
			bool[] paneHasVisible = new bool[paneNodes.Count];
			int nextPane = 0;
			// Go through the panes the same way the tabs were done, and keep
			// the map: what pane 7 became is what the things pointing at
			// pane 7 (and the panes nested in windows, which point at the
			// pane to their left) have to become as well.
			for (int p = 0; p < paneNodes.Count; p++)
			{
				// A pane's tabs are numbered from 0 in their own ID, and point at the new tab
				// indices through RefID.
				XmlElement pane = Child(paneNodes[p], "Contents");
				int count = 0;
				int firstVisible = -1;
				if (pane != null)
				{
					foreach (XmlElement content in Children(pane, "Content"))
					{
						int refId = Int(content.GetAttribute("RefID"), -1);
						if (refId < 0 || refId >= tabs.Count)
							throw new InvalidDataException("a pane holds content " + refId + ", which is not there");
						int now = newTab[refId];
						if (now < 0)
						{
							pane.RemoveChild(content);
							continue;
						}
						content.SetAttribute("ID", Text(count));
						content.SetAttribute("RefID", Text(now));
						if (firstVisible < 0 && !hidden[refId])
							firstVisible = now;
						count++;
					}
					pane.SetAttribute("Count", Text(count));
				}
				// A pane that had no Contents at all is removed too, since Validate rejects a pane
				// with no tab.
				if (count == 0)
				{
					// A pane left empty by this takes itself out, the way a
					// tab does.
					newPane[p] = -1;
					panes.RemoveChild(paneNodes[p]);
				}
				else
				{
					newPane[p] = nextPane;
					paneNodes[p].SetAttribute("ID", Text(nextPane++));
					paneHasVisible[p] = firstVisible >= 0;
					int activeContent = Int(paneNodes[p].GetAttribute("ActiveContent"), -1);
					// An ActiveContent of -1 stays -1; if the active tab went, the pane's first
					// visible tab takes it, or -1 if all are hidden.
					int activeNow = activeContent < 0 ? -1
						: ((activeContent < tabs.Count && newTab[activeContent] >= 0) ? newTab[activeContent] : firstVisible);
					paneNodes[p].SetAttribute("ActiveContent", Text(activeNow));
				}
			}
			panes.SetAttribute("Count", Text(nextPane));

			XmlElement dockWindows = Child(root, "DockWindows");
			if (dockWindows != null)
				foreach (XmlElement window in Children(dockWindows, "DockWindow"))
					FixNested(window, newPane);
			XmlElement floatWindows = Child(root, "FloatWindows");
			if (floatWindows != null)
			{
				int count = 0;
				foreach (XmlElement window in Children(floatWindows, "FloatWindow"))
				{
					// A float window that lost its nested panes with
					// these forms is an empty box in the layout; drop
					// it, as closing the forms one by one does once
					// the last one goes.
					if (FixNested(window, newPane) == 0)
						floatWindows.RemoveChild(window);
					else
						window.SetAttribute("ID", Text(count++));
				}
				floatWindows.SetAttribute("Count", Text(count));
			}
			// The index of the pane the focus was in, and of the pane the
			// active document belonged to: not the same value.
			Func<int, int> mapPane = delegate(int oldIndex)
			{
				int now = Remap(oldIndex, newPane);
				// A pane that is gone or has no visible tab left holds no focus.
				return (now >= 0 && oldIndex >= 0 && oldIndex < paneHasVisible.Length && paneHasVisible[oldIndex]) ? now : -1;
			};
			if (root.HasAttribute("ActiveDocumentPane"))
			{
				int now = mapPane(Int(root.GetAttribute("ActiveDocumentPane"), -1));
				// If the active document went with its pane, the first
				// document pane with a visible tab takes its place.
				if (now < 0)
				{
					int guess = -1;
					for (int p = 0; p < paneNodes.Count && guess < 0; p++)
						if (newPane[p] >= 0 && paneHasVisible[p] && paneNodes[p].GetAttribute("DockState") == "Document")
							guess = newPane[p];
					now = guess;
				}
				root.SetAttribute("ActiveDocumentPane", Text(now));
			}
			if (root.HasAttribute("ActivePane"))
				root.SetAttribute("ActivePane", Text(mapPane(Int(root.GetAttribute("ActivePane"), -1))));
			// Throws on any broken number, which TryEditDock turns into keeping the dock's windows
			// as they were.
			Validate(root);
			return document.OuterXml;
		}

		/// <summary>A window's panes: which to keep, and the pane to its left moved along with whatever is left out.</summary>
		private static int FixNested(XmlElement windowNode, int[] newPane)
		{
			XmlElement nested = Child(windowNode, "NestedPanes");
			if (nested == null)
				return 0;
			List<XmlElement> panes = Children(nested, "Pane");
			// A later Pane with the same RefID overwrites an earlier one here.
			Dictionary<int, int> prevPane = new Dictionary<int, int>();
			foreach (XmlElement pane in panes)
				// keyed by position: PrevPane names a position, not an ID.
				prevPane[Int(pane.GetAttribute("RefID"), -1)] = Int(pane.GetAttribute("PrevPane"), -1);
			int count = 0;
			foreach (XmlElement pane in panes)
			{
				int refId = Int(pane.GetAttribute("RefID"), -1);
				if (refId < 0 || refId >= newPane.Length)
					throw new InvalidDataException("a nested pane names pane " + refId + ", which is not there");
				if (newPane[refId] < 0)
				{
					nested.RemoveChild(pane);
					continue;
				}
				int left = Int(pane.GetAttribute("PrevPane"), -1);
				if (left >= newPane.Length)
					throw new InvalidDataException("a nested pane is placed against pane " + left + ", which is not there");
				// A pane placed against one that has gone goes against what was left of it.
				int steps = 0;
				// The step limit stops the walk if PrevPane links form a cycle; it then ends on a
				// removed pane and the check below gives -1.
				while (left >= 0 && newPane[left] < 0 && steps++ <= newPane.Length)
				{
					int before;
					left = prevPane.TryGetValue(left, out before) ? before : -1;
					// A chained PrevPane out of range ends the walk as "no pane to the left"
					// rather than throwing.
					if (left >= newPane.Length) left = -1;
				}
				pane.SetAttribute("ID", Text(count++));
				pane.SetAttribute("RefID", Text(newPane[refId]));
				// Still a removed index after the step limit, so it maps to -1 through newPane.
				pane.SetAttribute("PrevPane", Text(left >= 0 ? newPane[left] : -1));
			}
			nested.SetAttribute("Count", Text(count));
			return count;
		}

		/// <summary>Everything the layout names, checked: a number that is not there is worth finding here.</summary>
		private static void Validate(XmlElement root)
		{
			XmlElement contents = Child(root, "Contents");
			XmlElement panes = Child(root, "Panes");
			List<XmlElement> tabs = Children(contents, "Content");
			List<XmlElement> paneNodes = Children(panes, "Pane");
			// A missing or unparsable Count reads as -1 and always fails.
			if (Int(contents.GetAttribute("Count"), -1) != tabs.Count)
				throw new InvalidDataException("the count of tabs is wrong");
			if (Int(panes.GetAttribute("Count"), -1) != paneNodes.Count)
				throw new InvalidDataException("the count of panes is wrong");
			HashSet<int> tabIds = new HashSet<int>();
			for (int i = 0; i < tabs.Count; i++)
			{
				if (Int(tabs[i].GetAttribute("ID"), -1) != i)
					throw new InvalidDataException("the tabs are not numbered in order");
				string[] parts;
				int id;
				if (TryTab(tabs[i].GetAttribute("PersistString"), out parts, out id) && !tabIds.Add(id))
					throw new InvalidDataException("two tabs have the id " + id);
			}
			for (int p = 0; p < paneNodes.Count; p++)
			{
				if (Int(paneNodes[p].GetAttribute("ID"), -1) != p)
					throw new InvalidDataException("the panes are not numbered in order");
				XmlElement content = Child(paneNodes[p], "Contents");
				List<XmlElement> paneTabs = content == null ? new List<XmlElement>() : Children(content, "Content");
				if (paneTabs.Count == 0)
					throw new InvalidDataException("a pane has no tab");
				if (content != null && Int(content.GetAttribute("Count"), -1) != paneTabs.Count)
					throw new InvalidDataException("the count of a pane's tabs is wrong");
				foreach (XmlElement tab in paneTabs)
				{
					int refId = Int(tab.GetAttribute("RefID"), -1);
					if (refId < 0 || refId >= tabs.Count)
						throw new InvalidDataException("a pane holds a tab that is not there");
				}
				if (Int(paneNodes[p].GetAttribute("ActiveContent"), -1) >= tabs.Count)
					throw new InvalidDataException("a pane's active tab is not there");
			}
			foreach (string group in new[] { "DockWindows", "FloatWindows" })
			{
				XmlElement node = Child(root, group);
				if (node == null)
					continue;
				foreach (XmlElement window in node.ChildNodes.OfType<XmlElement>())
				{
					XmlElement nested = Child(window, "NestedPanes");
					if (nested == null)
						continue;
					List<XmlElement> list = Children(nested, "Pane");
					if (Int(nested.GetAttribute("Count"), -1) != list.Count)
						throw new InvalidDataException("the count of nested panes is wrong");
					foreach (XmlElement pane in list)
					{
						int refId = Int(pane.GetAttribute("RefID"), -1);
						int left = Int(pane.GetAttribute("PrevPane"), -1);
						if (refId < 0 || refId >= paneNodes.Count)
							throw new InvalidDataException("a nested pane names a pane that is not there");
						if (left >= paneNodes.Count)
							throw new InvalidDataException("a nested pane is placed against a pane that is not there");
					}
				}
			}
			foreach (string a in new[] { "ActiveDocumentPane", "ActivePane" })
				if (root.HasAttribute(a) && Int(root.GetAttribute(a), -1) >= paneNodes.Count)
					throw new InvalidDataException(a + " is not there");
		}

		private static bool TryTab(string persistString, out string[] parts, out int id)
		{
			id = -1;
			// A null PersistString splits into one part, so it is never a tab.
			parts = (persistString ?? "").Split(',');
			// Exactly three parts with a non-negative integer id in the middle; any other form is
			// left alone.
			return parts.Length == 3 && parts[0] == TabType
				&& int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id >= 0;
		}

		/// <summary>An old position's new one, or -1 if it goes.</summary>
		private static int Remap(int index, int[] map)
		{
			return (index >= 0 && index < map.Length) ? map[index] : -1;
		}

		private static XmlElement Child(XmlElement parent, string name)
		{
			return parent == null ? null : parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.Name == name);
		}

		private static List<XmlElement> Children(XmlElement parent, string name)
		{
			return parent == null ? new List<XmlElement>() : parent.ChildNodes.OfType<XmlElement>().Where(n => n.Name == name).ToList();
		}

		private static int Int(string text, int fallback)
		{
			int value;
			return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
		}

		private static string Text(int value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}
	}
}
