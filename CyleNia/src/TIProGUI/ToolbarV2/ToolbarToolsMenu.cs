/*
 * When the Tools menu holds a v2 Symbol Lists entry, Arrange drops the older Symbol Lists entries,
 * retitles the v2 ones through WithoutV2 and tidies the separators left behind. Otherwise the list
 * is returned untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.ToolbarV2
{
    public static class ToolbarToolsMenu
    {
        public const string MenuName = "toolsToolStripMenuItem";

        public static bool Applies(ToolStripItem menu)
        {
            return menu != null && menu.Name == MenuName;
        }

        public static List<ToolbarEntry> Arrange(List<ToolbarEntry> entries)
        {
            if (!entries.Any(e => !e.IsSeparator &&
                    ToolbarNewMenu.IsV2(e.Text) &&
                    ToolbarNewMenu.Key(e.Text) == "symbollists"))
                return entries;

            var trimmed = entries.Where(e => e.IsSeparator ||
                    ToolbarNewMenu.IsV2(e.Text) ||
                    ToolbarNewMenu.Key(e.Text) != "symbollists").ToList();

            foreach (ToolbarEntry v2 in trimmed.Where(e => !e.IsSeparator &&
                    ToolbarNewMenu.IsV2(e.Text) &&
                    ToolbarNewMenu.Key(e.Text) == "symbollists"))
            {
                v2.Retitle(ToolbarNewMenu.WithoutV2);
            }

            // Nothing was removed, so the original list, separators included, is returned as it
            // is.
            if (trimmed.Count == entries.Count) return entries;

            var cleaned = new List<ToolbarEntry>();
            foreach (ToolbarEntry e in trimmed)
            {
                // Leading and repeated separators are dropped here, and the loop below trims
                // trailing ones. For example, A, line, old, line, B becomes A, line, B once old is
                // removed.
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
