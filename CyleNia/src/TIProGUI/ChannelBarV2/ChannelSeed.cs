using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CyleNia.TIProGUI.ChannelBarV2
{
    /// <summary>
    /// The channel list that comes with the program (ChannelSeed.json beside it), shown when
    /// neither the page nor the cache has a list.
    /// </summary>
    public static class ChannelSeed
    {
        public const string FileName = "ChannelSeed.json";

        /// <summary>The list in the given file, or in the program's own when null; null when there is none.</summary>
        public static ChannelCatalog Catalog(string file)
        {
            string path = file ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
            try
            {
                if (!File.Exists(path)) return null;
                ChannelCatalog catalog = ChannelCatalog.FromJson(File.ReadAllText(path, Encoding.UTF8), new Uri(path));
                return catalog == null || catalog.IsEmpty ? null : catalog;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The list without the channels whose ids are hidden; null for no list.</summary>
        public static ChannelCatalog Shown(ChannelCatalog catalog, IEnumerable<string> hiddenIds)
        {
            if (catalog == null) return null;
            if (hiddenIds == null) return catalog;
            HashSet<string> hidden = new HashSet<string>(hiddenIds, StringComparer.OrdinalIgnoreCase);
            return new ChannelCatalog(catalog.Items.Where(i => !hidden.Contains(i.Id)), catalog.OnIds, catalog.SummaryUrl);
        }
    }
}
