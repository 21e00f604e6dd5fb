using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.ToolbarV2
{
    // Reflection access to non-public WinForms members, used to inspect and raise tool strip and control
    // events.
    public static class ToolStripPeek
    {
        /// <summary>
        /// Each lookup is null when the field or method isn't found; every method checks for that
        /// and does nothing instead of throwing.
        /// </summary>
        private static readonly FieldInfo ClickKey = typeof(ToolStripItem).GetField("EventClick",
            BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly PropertyInfo Events = typeof(Component).GetProperty("Events",
            BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly MethodInfo DropDownShow = typeof(ToolStripDropDownItem).GetMethod(
            "OnDropDownShow", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly MethodInfo Click = typeof(Control).GetMethod("OnClick",
            BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly MethodInfo MouseDoubleClick = typeof(Control).GetMethod("OnMouseDoubleClick",
            BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// True only when all five members were found.
        /// </summary>
        public static bool Works => ClickKey != null && Events != null && DropDownShow != null
            && Click != null && MouseDoubleClick != null;

        // Whether a Click handler is wired on this item. False when the reflection is unavailable.
        public static bool HasClickHandler(ToolStripItem item)
        {
            if (item == null || ClickKey == null || Events == null) return false;
            // The item's Events list is keyed by the static EventClick object; a non-null entry
            // means at least one Click handler.
            var handlers = (EventHandlerList)Events.GetValue(item, null);
            return handlers != null && handlers[ClickKey.GetValue(null)] != null;
        }

        // Raises the item's drop-down show notification, so handlers can populate it on demand.
        public static void RaiseDropDownOpening(ToolStripDropDownItem item)
        {
            if (item == null || DropDownShow == null) return;
            // A null item or missing method makes this a silent no-op.
            DropDownShow.Invoke(item, new object[] { EventArgs.Empty });
        }

        // Raises a control's protected OnClick without a mouse.
        public static void RaiseClick(Control control)
        {
            if (control != null && Click != null) Click.Invoke(control, new object[] { EventArgs.Empty });
        }

        // Raises a control's protected OnMouseDoubleClick with a left-button double click.
        public static void RaiseDoubleClick(Control control)
        {
            if (control == null || MouseDoubleClick == null) return;
            // Left button, two clicks, at 0,0 with no wheel delta.
            MouseDoubleClick.Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) });
        }
    }
}
