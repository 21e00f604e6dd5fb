using System;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.EocV2
{
    /// <summary>
    /// The Premium menu's nesting: "Premium RBI and GBI v2" lists the
    /// preview windows directly and holds a Confirmed submenu with the
    /// same ladder. RBI first, 5 through 30.
    /// </summary>
    public static class EocMenu
    {
        public const string ClassicText = "Premium RBI and GBI";
        public const string Text = "Premium RBI and GBI v2";
        public const string ConfirmedText = "Confirmed";

        public static ToolStripMenuItem Create(Action<EocKind> open)
        {
            if (open == null) throw new ArgumentNullException(nameof(open));

            var top = new ToolStripMenuItem(Text);

            foreach (var kind in EocKind.All(preview: true))
                top.DropDownItems.Add(Item(kind, open));

            var confirmed = new ToolStripMenuItem(ConfirmedText);
            foreach (var kind in EocKind.All(preview: false))
                confirmed.DropDownItems.Add(Item(kind, open));
            // The Confirmed submenu is added after the six preview items, so it always sits last
            // in the list.
            top.DropDownItems.Add(confirmed);

            return top;
        }

        private static ToolStripMenuItem Item(EocKind kind, Action<EocKind> open)
        {
            var item = new ToolStripMenuItem(kind.MenuText);
            // Each item captures its own kind, so a click opens exactly the window it names.
            item.Click += (s, e) => open(kind);
            return item;
        }

        // -- The GUI-wide "Add" menu ------------------------------------------
        // The confirmed windows also appear in the GUI-wide "Add" menu, as
        // "Premium Confirmed GBI 15 Window v2" and so on.

        /// <summary>The "Add" menu's caption for one kind.</summary>
        public static string DockLabel(EocKind kind)
        {
            // Builds e.g. "Premium Confirmed GBI 15 Window v2"; this caption is the registration
            // label.
            return "Premium Confirmed " + kind.MenuText + " Window v2";
        }

        /// <summary>Registers every confirmed kind on the "Add" menu
        /// (DockAddMenu.Register), each with the action the factory returns
        /// for its kind.</summary>
        public static void RegisterInDockMenu(Func<EocKind, Action<MainDockForm>> addTo)
        {
            if (addTo == null) throw new ArgumentNullException(nameof(addTo));

            // Only confirmed kinds are registered; preview windows are reached through the Premium
            // menu alone.
            foreach (var kind in EocKind.All(preview: false))
                TIProGUI.DockV2.DockAddMenu.Register(DockLabel(kind), addTo(kind));
        }
    }
}
