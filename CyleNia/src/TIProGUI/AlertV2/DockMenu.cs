using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.AlertV2 {
    /// <summary>
    /// One entry in a dock window's right-click menu. Not a WinForms <c>ToolStripItem</c> - like
    /// <see cref="SearchMenuItem"/>, the decision happens here, in a type that can be built in a test,
    /// and the menu the user sees is dressed by the code that calls <see cref="DockMenu.Build"/>.
    /// </summary>
    public sealed class DockMenuItem {
        /// <param name="dockIndex">The dock a move or a duplicate goes into. -1 for the entries where there isn't one.</param>
        public DockMenuItem(DockAction action, DockGroup group, string label, int dockIndex) {
            Action = action;
            Group = group;
            Label = label;
            DockIndex = dockIndex;
        }

        /// <summary>What choosing it does.</summary>
        public DockAction Action { get; }

        /// <summary>Which of the two groups it goes in. The caller puts a separator between them - this type doesn't know what a toolstrip is.</summary>
        public DockGroup Group { get; }

        /// <summary>The text the user reads, including the name of any dock they'd be sending it to.</summary>
        public string Label { get; }

        /// <summary>The dock it applies to - the destination for a move or a duplicate, -1 for the ones where there isn't one.</summary>
        public int DockIndex { get; }
    }

    /// <summary>
    /// What a dock window's right-click menu offers - saying which dock a window is in, and the
    /// things you can do with it. Docks with the same title are told apart by a number.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The ways to send a window somewhere are in group 1, and the ways to send a copy somewhere
    /// are in group 2.
    /// </para>
    /// <para>
    /// Built, not decided - same shape as <see cref="SearchMenu"/> and <see cref="FilterEditMenu"/>,
    /// so the menu the user sees can't say something different from what the tests check.
    /// </para>
    /// </remarks>
    public static class DockMenu {
        /// <summary>The first line of the Dock Window section - which dock a window is in, or the window is free-floating.</summary>
        public static string Describe(bool docked, string dockTitle) {
            // What the user sees, which is the window's title. The fallback is for the one window
            // that genuinely has no title.
            return !docked ? "This window is floating."
                : "This window is in " + (string.IsNullOrEmpty(dockTitle) ? "a dock window" : dockTitle) + ".";
        }

        /// <summary>
        /// What the menu offers, in the order it is shown: the group 1 entries, then the group 2
        /// entries.
        /// </summary>
        /// <param name="docked">Whether this window is in one.</param>
        /// <param name="currentDock">Which one - so it isn't sent to itself, and duplicating "into" a dock it is already in is a colder thing to say than "here". -1 for none.</param>
        /// <param name="dockTitles">Every dock there is, as the user sees them, in index order.</param>
        public static IReadOnlyList<DockMenuItem> Build(bool docked, int currentDock, IReadOnlyList<string> dockTitles) {
            // The list the user chooses from can have the same title twice - "Dock Window", as
            // the window's own tab reads, until something else takes the name (Docking.GetTitle).
            // Two windows that are both called Dock Window there would be a menu they can't
            // make a choice from.
            IReadOnlyList<string> titles = Distinct(dockTitles);
            List<DockMenuItem> items = new List<DockMenuItem>();

            // Undock is the inverse of Dock, so it sits with the things you do next rather than at the
            // end of group 2, which is copies. It isn't offered when the window isn't in a dock - there
            // is nothing for it to undo.
            if (docked) items.Add(new DockMenuItem(DockAction.Undock,                DockGroup.Move, "Undock",                              -1));

            for (int i = 0; i < titles.Count; i++) {
                // Skips the window's own dock. When it isn't in a dock, currentDock is -1 and
                // every dock is listed.
                if (i == currentDock) continue;
                // The index is the position in dockTitles, so the numbered display title still
                // maps to the right dock.
                items.Add(new DockMenuItem(DockAction.SendToDock, DockGroup.Move, "Send to " + titles[i], i));
            }
            items.Add(new DockMenuItem(DockAction.SendToNewDock, DockGroup.Move, "Send to New Dock Window", -1));

            // Both "here" duplicates need a current dock, so a floating window gets neither.
            if (docked) items.Add(new DockMenuItem(DockAction.DuplicateHere,         DockGroup.Copy, "Duplicate Here", -1));
            if (docked) items.Add(new DockMenuItem(DockAction.DuplicateFloating,     DockGroup.Copy, "Duplicate into Free Floating Window", -1));
            for (int i = 0; i < titles.Count; i++) {
                if (i == currentDock) continue;
                items.Add(new DockMenuItem(DockAction.DuplicateIntoDock, DockGroup.Copy, "Duplicate into " + titles[i], i));
            }
            items.Add(new DockMenuItem(DockAction.DuplicateIntoNewDock, DockGroup.Copy, "Duplicate into New Dock Window", -1));
            return items;
        }

        /// <summary>
        /// Each title once - a later one gets a number after it, the way Windows numbers copies
        /// ("Dock Window", "Dock Window (2)"), because every dock window is called "Dock Window" until
        /// something else takes the name (<c>Docking.GetTitle</c>).
        /// </summary>
        public static IReadOnlyList<string> Distinct(IReadOnlyList<string> titles) {
            List<string> result = new List<string>(titles.Count);
            Dictionary<string, int> seen = new Dictionary<string, int>();
            foreach (string title in titles) {
                // A blank title is shown as "Dock Window" and is numbered together with docks that
                // really carry that name.
                string key = string.IsNullOrWhiteSpace(title) ? "Dock Window" : title;
                int count;
                seen.TryGetValue(key, out count);
                // Counts per display title. The first keeps its plain name and later ones get
                // their position: "A", "A", "A" becomes "A", "A (2)", "A (3)".
                seen[key] = count + 1;
                // The output has one entry per input, in the same order, so indexes line up with
                // the docks.
                result.Add(count == 0 ? key : key + " (" + (count + 1) + ")");
            }
            return result;
        }
    }
}
