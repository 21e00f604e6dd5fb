using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CyleNia.TIProGUI.ChannelBarV2
{
    /// <summary>
    /// Fetches a page's channel list and keeps the text of the last good answer on disk, one
    /// file per page, so the bar can show it at once the next time.
    /// </summary>
    public sealed class ChannelCatalogSource
    {
        private readonly IChannelWeb _web;
        private readonly string _folder;

        public ChannelCatalogSource(IChannelWeb web, string cacheFolder)
        {
            _web = web;
            _folder = cacheFolder;
        }

        /// <summary>A short file-name-safe hash of a text (hex of the first 8 bytes of its SHA-1).</summary>
        public static string Hash(string text)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                StringBuilder name = new StringBuilder();
                for (int i = 0; i < 8; i++)
                    name.Append(hash[i].ToString("x2"));
                return name.ToString();
            }
        }

        /// <summary>The list kept from the last good answer for this page, or null.</summary>
        public ChannelCatalog LoadCached(Uri page)
        {
            string file = CachePath(page);
            if (file == null || !File.Exists(file)) return null;
            try
            {
                ChannelCatalog catalog = Parse(File.ReadAllText(file, Encoding.UTF8), page, ChannelCatalog.DefaultTileClass);
                return catalog != null && !catalog.IsEmpty ? catalog : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Fetches the page's list; null when it could not be read or held no channels.</summary>
        public ChannelCatalog Fetch(Uri page, string tileClass)
        {
            bool unchanged;
            return Refresh(page, tileClass, false, out unchanged);
        }

        /// <summary>
        /// Fetches the page's list. When the answer is the same text as the one kept and the
        /// caller already shows that list, null comes back with unchanged set.
        /// </summary>
        public ChannelCatalog Refresh(Uri page, string tileClass, bool haveCurrent, out bool unchanged)
        {
            unchanged = false;
            if (page == null || _web == null) return null;
            Uri landed;
            string text = _web.GetText(page, out landed);
            if (string.IsNullOrWhiteSpace(text)) return null;
            string kept = ReadKept(page);
            if (haveCurrent && kept != null && kept == text)
            {
                unchanged = true;
                return null;
            }
            ChannelCatalog catalog = Parse(text, landed ?? page, tileClass);
            if (catalog == null || catalog.IsEmpty) return null;
            // Only a list with channels is kept, so a bad answer never replaces a good one.
            Keep(page, text);
            return catalog;
        }

        // A json list, a page linking to one, or a page of tiles.
        private ChannelCatalog Parse(string text, Uri page, string tileClass)
        {
            ChannelCatalog catalog = ChannelCatalog.FromJson(text, page);
            if (catalog == null || catalog.IsEmpty)
            {
                Uri json = ChannelCatalog.FindJsonLink(text, page);
                if (json != null && _web != null)
                {
                    Uri unused;
                    string linked = _web.GetText(json, out unused);
                    if (!string.IsNullOrWhiteSpace(linked))
                        catalog = ChannelCatalog.FromJson(linked, json);
                }
            }
            if (catalog == null || catalog.IsEmpty)
                catalog = ChannelCatalog.FromHtml(text, page, string.IsNullOrEmpty(tileClass) ? ChannelCatalog.DefaultTileClass : tileClass);
            return catalog;
        }

        private string CachePath(Uri page)
        {
            if (_folder == null || page == null) return null;
            return Path.Combine(_folder, "channels_" + Hash(page.AbsoluteUri) + ".txt");
        }

        private string ReadKept(Uri page)
        {
            string file = CachePath(page);
            try
            {
                return file != null && File.Exists(file) ? File.ReadAllText(file, Encoding.UTF8) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void Keep(Uri page, string text)
        {
            string file = CachePath(page);
            if (file == null) return;
            try
            {
                Directory.CreateDirectory(_folder);
                File.WriteAllText(file, text, Encoding.UTF8);
            }
            catch (Exception)
            {
                // A cache that cannot be written only costs the quick start next time.
            }
        }
    }
}
