/*
 * Removes the two close-all entries, matched by item name, from the Windows menu. It then
 * collapses the separators around the gap, dropping leading, doubled and trailing ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.ToolbarV2
{
    public static class ToolbarWindowsMenu
    {
        public const string MenuName = "windowsToolStripMenuItem";

        public const string CloseAllUnpinnedName = "closeAllUnpinnedToolStripMenuItem";

        public const string CloseAllPinnedName = "closeAllPinnedToolStripMenuItem";

        public static bool Applies(ToolStripItem menu)
        {
            return menu != null && menu.Name == MenuName;
        }

        public static List<ToolbarEntry> Arrange(List<ToolbarEntry> entries)
        {
            // Separators are kept here whatever their source and are only cleaned up below.
            var kept = entries.Where(e => e.IsSeparator ||
                    (e.Source.Name != CloseAllUnpinnedName && e.Source.Name != CloseAllPinnedName))
                .ToList();

            // When neither close-all entry is present, the list is returned unchanged and its
            // separators are not touched.
            if (kept.Count == entries.Count) return entries;

            var cleaned = new List<ToolbarEntry>();
            foreach (ToolbarEntry e in kept)
            {
                if (e.IsSeparator && (cleaned.Count == 0 || cleaned[cleaned.Count - 1].IsSeparator))
                    continue;
                cleaned.Add(e);
            }
            while (cleaned.Count > 0 && cleaned[cleaned.Count - 1].IsSeparator)
                cleaned.RemoveAt(cleaned.Count - 1);
            return cleaned;
        }
    }
}
