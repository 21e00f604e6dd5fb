/*
 * Reorders the entries of the New menu and decides their labels. Arrange pins the upgrade entries
 * at the top and sorts the remaining windows by title. It moves older windows that have a v2
 * counterpart into a Classic group, and development-assembly tools, apart from the listed
 * exceptions, into a Development group. Key reduces a title to a comparison key so an older window
 * and its v2 can be matched. Development tools are recognised through items passed earlier to
 * MarkDevelopmentTool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.ToolbarV2
{
    public static class ToolbarNewMenu
    {
        public const string MenuName = "newToolStripMenuItem";

        public const string NextGenRaceName = "newNextGenStockRaceToolStripMenuItem";
        public const string NextGenRaceText = "Real-time Stockrace v2";
        public const string ClassicGroupText = "Classic";

        public const string DevelopmentGroupText = "Development";

        public const string UpgradeNowName = "upgradeNowToolStripMenuItem";
        public const string UpgradeNowLineName = "upgradeNowSeperatorToolStripMenuItem";

        public const string BrokeragePanelText = "Brokerage Panel";
        public const string BrokeragePanelShownAs = "Brokerage Plus Panel";

        /// <summary>
        /// Compares the plain, trimmed text against StayAmongTheTools, ignoring case; null counts
        /// as empty.
        /// </summary>
        public static bool StaysAmongTheTools(string text)
        {
            string plain = ToolbarEntry.PlainText(text ?? "").Trim();
            return StayAmongTheTools.Any(n => string.Equals(n, plain, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsNotOnTheBar(string text)
        {
            string plain = ToolbarEntry.PlainText(text ?? "").Trim();
            return NotOnTheBar.Any(n => string.Equals(n, plain, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Each pair names an older window and a v2 window that replaces it under a different key,
        /// so the older one still counts as superseded.
        /// </summary>
        public static readonly string[][] CoveredByAnotherV2 = new[]
        {
            new[] { "Premium AI Long Term Strategy Trades Window", "Premium AI Strategy Trades Window v2" }
        };

        public static readonly string[] DevelopmentAssemblies =
        {
            "TIProDevExtension",
            "SampleTIProExtension",
            "ClaudeBotExtension",
            "TIProSkunkWorksExtension"
        };

        public static readonly string[] StayAmongTheTools =
        {
            "Start Surfing!"
        };

        public static readonly string[] NotOnTheBar =
        {
            "Welcome Screen..."
        };

        /// <summary>
        /// A weakly keyed set of marked items: an entry does not keep its item alive, and the
        /// stored object only signals membership.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ToolStripItem, object> DevelopmentTools
            = new System.Runtime.CompilerServices.ConditionalWeakTable<ToolStripItem, object>();

        /// <summary>
        /// Removes a trailing " ver2" or " v2", ignoring case, so "Chart v2 " becomes "Chart". Text
        /// without the suffix comes back unchanged, trailing spaces included.
        /// </summary>
        public static string WithoutV2(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string trimmed = text.TrimEnd();
            foreach (string suffix in new[] { " ver2", " v2" })
            {
                if (trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return trimmed.Substring(0, trimmed.Length - suffix.Length).TrimEnd();
            }
            return text;
        }

        public static bool IsDevelopmentAssembly(string assemblyName)
        {
            return assemblyName != null &&
                DevelopmentAssemblies.Any(n => string.Equals(n, assemblyName, StringComparison.OrdinalIgnoreCase));
        }

        public static void MarkDevelopmentTool(ToolStripItem item)
        {
            if (item == null) return;
            // The lock makes the lookup and the Add a single step, since Add throws when the item
            // is already present.
            lock (DevelopmentTools)
            {
                object ignored;
                if (!DevelopmentTools.TryGetValue(item, out ignored))
                    DevelopmentTools.Add(item, new object());
            }
        }

        public static bool IsDevelopmentTool(ToolStripItem item)
        {
            if (item == null) return false;
            lock (DevelopmentTools)
            {
                object ignored;
                return DevelopmentTools.TryGetValue(item, out ignored);
            }
        }

        public static bool Applies(ToolStripItem menu)
        {
            return menu != null && menu.Name == MenuName;
        }

        /// <summary>
        /// The checks run in order: the item name comes first, then the brokerage title, then
        /// next-gen race text. Only v2 titles lose a leading "New ", so "New Chart v2" becomes
        /// "Chart v2".
        /// </summary>
        public static string Label(ToolStripItem item, string plainText)
        {
            if (item != null && item.Name == NextGenRaceName)
                return NextGenRaceText;
            if (plainText != null &&
                string.Equals(plainText.Trim(), BrokeragePanelText, StringComparison.OrdinalIgnoreCase))
                return BrokeragePanelShownAs;
            if (IsNextGenRaceText(plainText))
                return NextGenRaceText;
            if (IsV2(plainText) && StartsWithNew(plainText))
                return plainText.Substring("New ".Length).TrimStart();

            return plainText;
        }

        public static bool IsV2(string text)
        {
            return text != null &&
                (text.TrimEnd().EndsWith(" v2", StringComparison.OrdinalIgnoreCase) ||
                 text.TrimEnd().EndsWith(" ver2", StringComparison.OrdinalIgnoreCase));
        }

        private static bool StartsWithNew(string text)
        {
            return text.StartsWith("New ", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNextGenRaceText(string text)
        {
            return text != null &&
                text.IndexOf("Stock Race (Next-Gen)", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Example: "New Symbol Lists v2" lowers to "new symbol lists v2", loses "new " and " v2",
        /// then keeps only letters and digits, giving "symbollists". The v2 suffix is removed
        /// before " window", so "Trades Window v2" keys as "trades", and "Docked" maps to "dock".
        /// </summary>
        public static string Key(string text)
        {
            string key = ToolbarEntry.PlainText(text ?? "").Trim().ToLowerInvariant();

            if (key.StartsWith("new ", StringComparison.Ordinal)) key = key.Substring("new ".Length);
            if (key.EndsWith(" v2", StringComparison.Ordinal)) key = key.Substring(0, key.Length - " v2".Length);
            else if (key.EndsWith(" ver2", StringComparison.Ordinal)) key = key.Substring(0, key.Length - " ver2".Length);
            if (key.EndsWith(" window", StringComparison.Ordinal)) key = key.Substring(0, key.Length - " window".Length);

            var letters = new StringBuilder(key.Length);
            foreach (char c in key) if (char.IsLetterOrDigit(c)) letters.Append(c);
            return letters.ToString() == "docked" ? "dock" : letters.ToString();
        }

        /// <summary>
        /// True when the text's key belongs to a v2 entry directly, or when a CoveredByAnotherV2
        /// pair names this text as the older window and its v2 partner is present.
        /// </summary>
        private static bool HasV2Window(string text, HashSet<string> v2Keys)
        {
            string key = Key(text);
            return v2Keys.Contains(key) ||
                CoveredByAnotherV2.Any(pair => Key(pair[0]) == key && v2Keys.Contains(Key(pair[1])));
        }

        /// <summary>
        /// Separators are dropped unless they are one of the two upgrade entries, and both upgrade
        /// entries keep their original order at the top.
        /// </summary>
        public static List<ToolbarEntry> Arrange(List<ToolbarEntry> entries)
        {
            var fixedLines = new List<ToolbarEntry>();
            var developmentShownByWindows = new List<ToolbarEntry>();
            var developmentOnTheTools = new List<ToolbarEntry>();
            var designerShelf = new List<ToolbarEntry>();

            foreach (ToolbarEntry e in entries)
            {
                string source = e.Source == null ? null : e.Source.Name;
                if (source == UpgradeNowName || source == UpgradeNowLineName)
                {
                    fixedLines.Add(e);
                }
                else if (!e.IsSeparator)
                {
                    // Development tools named in NotOnTheBar are left out entirely. The rest go to
                    // the Development group unless StayAmongTheTools lists them, in which case
                    // they join the sorted main list.
                    if (IsDevelopmentTool(e.Source) && IsNotOnTheBar(e.Text))
                        continue;

                    if (IsDevelopmentTool(e.Source) && !StaysAmongTheTools(e.Text))
                        developmentShownByWindows.Add(e);
                    else if (IsDevelopmentTool(e.Source))
                        developmentOnTheTools.Add(e);
                    else
                        designerShelf.Add(e);
                }
            }

            // Holds the keys of the v2 entries on the shelf; a non-v2 entry whose key, or whose
            // CoveredByAnotherV2 partner, appears here is treated as an older copy.
            var v2Keys = new HashSet<string>(
                designerShelf.Where(e => IsV2(e.Text)).Select(e => Key(e.Text)));

            var oldCopies = new List<ToolbarEntry>();
            var newestWindows = new List<ToolbarEntry>();
            foreach (ToolbarEntry e in designerShelf)
            {
                if (!IsV2(e.Text) && HasV2Window(e.Text, v2Keys))
                    oldCopies.Add(e);
                else
                    newestWindows.Add(e);
            }
            // A v2 entry takes its icon from the first older copy with the same key; pairs matched
            // only through CoveredByAnotherV2 do not share icons.
            foreach (ToolbarEntry v2 in designerShelf.Where(e => IsV2(e.Text)))
            {
                ToolbarEntry older = oldCopies.FirstOrDefault(c => Key(c.Text) == Key(v2.Text));
                if (older != null) v2.BorrowIconFrom(older);
            }
            // Shown windows are retitled through WithoutV2 before the sort. A v2 window therefore
            // sorts and reads under its plain name, while its older copy sits in Classic.
            foreach (ToolbarEntry window in newestWindows)
                window.Retitle(WithoutV2);
            newestWindows.AddRange(developmentOnTheTools);

            var arranged = new List<ToolbarEntry>(fixedLines);
            arranged.AddRange(newestWindows.OrderBy(e => e.Text,
                StringComparer.Create(System.Globalization.CultureInfo.InvariantCulture, true)));

            if (oldCopies.Count > 0)
            {
                // A separator line goes before each group unless the list already ends with one;
                // nothing is added to an empty list.
                if (arranged.Count > 0 && !arranged[arranged.Count - 1].IsSeparator)
                    arranged.Add(ToolbarEntry.Line());
                arranged.Add(ToolbarEntry.Group(ClassicGroupText, oldCopies));
            }

            if (developmentShownByWindows.Count > 0)
            {
                if (arranged.Count > 0 && !arranged[arranged.Count - 1].IsSeparator)
                    arranged.Add(ToolbarEntry.Line());
                arranged.Add(ToolbarEntry.Group(DevelopmentGroupText, developmentShownByWindows));
            }
            return arranged;
        }
    }
}
