/*
 * Builds the list of channel tiles from either a JSON feed or an HTML page of tile divs, and
 * records which channels are marked on. Both readers drop rows without an id or a usable command,
 * keep the first row for each id compared case-insensitively, resolve image addresses against the
 * page address, and pass the results to the constructor, which filters again. FromJson returns
 * null when the feed cannot be used, while FromHtml returns an empty catalog, so a caller can tell
 * a bad feed from a page with no tiles. FindJsonLink finds the feed address a page advertises, and
 * TitleFromId supplies readable titles when none are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.ChannelBarV2
{
    public sealed class ChannelItem
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Tip { get; set; }
        public string Opens { get; set; }
        public string Group { get; set; }
        public ChannelCommand Command { get; set; }
        public ChannelCommand FloatingCommand { get; set; }
        /// <summary>
        /// The floating command is used only when not docked and one exists; otherwise Command
        /// serves both cases.
        /// </summary>
        public ChannelCommand CommandFor(bool docked)
        {
            return docked || FloatingCommand == null ? Command : FloatingCommand;
        }
        public string ImageUrl { get; set; }
        public string IconUrl { get; set; }
        public string Kind { get; set; }
        public string IconName { get; set; }
        public int? Hue { get; set; }
        public string ArtDark { get; set; }
        public string ArtLight { get; set; }
        public bool Summary { get; set; }
        public bool IsOwn { get; set; }
        public override string ToString()
        {
            return Id + " (" + Title + ") " + Command?.ToString();
        }
    }

    public sealed class ChannelCatalog
    {
        public static readonly string[] Kinds = new string[] { "ai", "move", "race", "theme", "session" };
        public const string DefaultTileClass = "channeldiv";

        public IList<ChannelItem> Items { get; private set; }
        public IList<string> OnIds { get; private set; }
        public string SummaryUrl { get; private set; }

        public ChannelCatalog(IEnumerable<ChannelItem> items, IEnumerable<string> onIds = null, string summaryUrl = "")
        {
            // Null entries and entries without an id are dropped here, but duplicate ids are not;
            // the two readers remove those themselves.
            this.Items = (items ?? Array.Empty<ChannelItem>()).Where(i => i != null && !string.IsNullOrEmpty(i.Id)).ToList();
            // Empty ids are dropped and repeats removed ignoring case, so "News" and "news" count
            // once.
            this.OnIds = (onIds ?? Array.Empty<string>()).Where(i => !string.IsNullOrEmpty(i)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            this.SummaryUrl = summaryUrl ?? "";
        }

        /// <summary>
        /// Each read builds a fresh empty catalog.
        /// </summary>
        public static ChannelCatalog Empty { get { return new ChannelCatalog(Array.Empty<ChannelItem>(), null, ""); } }
        public bool IsEmpty { get { return Items.Count == 0; } }

        public static ChannelCatalog FromJson(string json, Uri pageUri)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            Newtonsoft.Json.Linq.JObject root;
            try
            {
                // A leading byte-order mark is removed before parsing; any parse failure returns
                // null instead of throwing.
                root = Newtonsoft.Json.Linq.JObject.Parse(json.TrimStart('\uFEFF'));
            }
            catch (Exception)
            {
                return null;
            }
            Newtonsoft.Json.Linq.JArray channels = root["channels"] as Newtonsoft.Json.Linq.JArray;
            if (channels == null)
            {
                return null;
            }
            List<ChannelItem> items = new List<ChannelItem>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Newtonsoft.Json.Linq.JToken token in channels)
            {
                Newtonsoft.Json.Linq.JObject row = token as Newtonsoft.Json.Linq.JObject;
                if (row == null)
                {
                    continue;
                }
                string id = Text(row, "id");
                if (id == "")
                {
                    continue;
                }
                // Only a JSON boolean true hides a row; the string "true" does not.
                if (row["hidden"] != null && row["hidden"].Type == Newtonsoft.Json.Linq.JTokenType.Boolean && (bool)row["hidden"])
                {
                    continue;
                }
                if (!seen.Add(id))
                {
                    continue;
                }
                // "cloudDocked" wins over "cloud"; if neither is set, a floating code is promoted
                // to the main command and no separate floating command remains.
                string docked = Text(row, "cloudDocked", Text(row, "cloud"));
                string floating = Text(row, "cloudFloating");
                if (docked == "")
                {
                    docked = floating;
                    floating = "";
                }
                string url = Text(row, "url");
                // A cloud code takes precedence over "url"; the use case defaults to
                // "ChannelOpened." plus the id, so id "news" gives "ChannelOpened.news". A row
                // with neither code nor url is skipped.
                ChannelCommand command = docked != ""
                    ? ChannelCommand.Cloud(ChannelCommand.CodeFor(docked), Text(row, "uc", "ChannelOpened." + id), Text(row, "ucName"))
                    : url != "" ? ChannelCommand.Link(url) : null;
                if (command == null)
                {
                    continue;
                }
                ChannelCommand floatingCommand = floating != ""
                    ? ChannelCommand.Cloud(ChannelCommand.CodeFor(floating), Text(row, "uc", "ChannelOpened." + id), Text(row, "ucName"))
                    : null;
                string image = Text(row, "image");
                string icon = Text(row, "icon");
                // A value shaped like an icon name, for example "arrow-left", goes to IconName and
                // IconUrl stays null; any other value is resolved as an image address.
                string iconName = IsIconName(icon) ? icon : null;
                string artDark = null;
                string artLight = null;
                Newtonsoft.Json.Linq.JObject art = row["art"] as Newtonsoft.Json.Linq.JObject;
                if (art != null)
                {
                    artDark = NullIfEmpty(Resolve(pageUri, Text(art, "dark")));
                    artLight = NullIfEmpty(Resolve(pageUri, Text(art, "light")));
                    // Art is kept only as a pair; if either variant is missing, both are cleared.
                    if (artDark == null || artLight == null)
                    {
                        artLight = null;
                        artDark = null;
                    }
                }
                // Kind is lower-cased and kept only when it is one of the names in Kinds;
                // otherwise it is null.
                string kind = Text(row, "kind").ToLowerInvariant();
                items.Add(new ChannelItem
                {
                    Id = id,
                    Title = Text(row, "title", TitleFromId(id)),
                    Tip = Text(row, "tip"),
                    Opens = Text(row, "opens"),
                    Group = Text(row, "group"),
                    Command = command,
                    FloatingCommand = floatingCommand,
                    ImageUrl = Resolve(pageUri, image != "" ? image : "images/" + id + ".png"),
                    IconUrl = iconName != null ? null : NullIfEmpty(Resolve(pageUri, icon)),
                    IconName = iconName,
                    Kind = Array.IndexOf(Kinds, kind) >= 0 ? kind : null,
                    ArtDark = artDark,
                    ArtLight = artLight,
                    Summary = row["summary"] != null && row["summary"].Type == Newtonsoft.Json.Linq.JTokenType.Boolean && (bool)row["summary"],
                });
            }
            // On ids come from a top-level "on" array or single string, plus every row with "on":
            // true.
            List<string> onIds = new List<string>();
            Newtonsoft.Json.Linq.JToken shorthand = root["on"];
            if (shorthand is Newtonsoft.Json.Linq.JArray)
            {
                onIds.AddRange(((Newtonsoft.Json.Linq.JArray)shorthand).Select(x => (string)x));
            }
            else if (shorthand != null && shorthand.Type == Newtonsoft.Json.Linq.JTokenType.String)
            {
                onIds.Add((string)shorthand);
            }
            // This second pass covers every object row, including ones skipped above as hidden or
            // duplicate, so OnIds is not checked against Items.
            foreach (Newtonsoft.Json.Linq.JToken token in channels)
            {
                Newtonsoft.Json.Linq.JObject row = token as Newtonsoft.Json.Linq.JObject;
                if (row != null && row["on"] != null && row["on"].Type == Newtonsoft.Json.Linq.JTokenType.Boolean && (bool)row["on"] && !string.IsNullOrEmpty(Text(row, "id")))
                {
                    onIds.Add(Text(row, "id"));
                }
            }
            return new ChannelCatalog(items, onIds, Text(root, "summaryUrl"));
        }

        /// <summary>
        /// Missing keys, JSON null and values that are empty after trimming all return the
        /// fallback; other tokens are trimmed to their text form.
        /// </summary>
        private static string Text(Newtonsoft.Json.Linq.JObject row, string name, string fallback = "")
        {
            Newtonsoft.Json.Linq.JToken token = row[name];
            if (token == null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null)
            {
                return fallback;
            }
            string value = token.ToString().Trim();
            return value == "" ? fallback : value;
        }

        /// <summary>
        /// Returns Empty rather than null when there is nothing to read. Each tile needs a link and
        /// an image; its id comes from the command's use case or else from the image file name.
        /// </summary>
        public static ChannelCatalog FromHtml(string html, Uri pageUri, string tileClass = DefaultTileClass)
        {
            if (string.IsNullOrWhiteSpace(html))
            {
                return Empty;
            }
            HtmlAgilityPack.HtmlDocument document = new HtmlAgilityPack.HtmlDocument();
            document.LoadHtml(html);
            // XPath contains() matches substrings, so the class is checked again as a whole word
            // by HasClass below; single quotes are removed so the class name cannot close the
            // XPath string.
            HtmlAgilityPack.HtmlNodeCollection nodes = document.DocumentNode.SelectNodes("//div[contains(@class, '" + (tileClass ?? DefaultTileClass).Replace("'", "") + "')]");
            if (nodes == null)
            {
                return Empty;
            }
            List<ChannelItem> items = new List<ChannelItem>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> onIds = new List<string>();
            foreach (HtmlAgilityPack.HtmlNode node in nodes)
            {
                if (!HasClass(node, tileClass ?? DefaultTileClass))
                {
                    continue;
                }
                // A tile nested in another tile's div is skipped, so only the outer tile is read.
                if (node.ParentNode != null && node.ParentNode.Name == "div" && HasClass(node.ParentNode, tileClass))
                {
                    continue;
                }
                HtmlAgilityPack.HtmlNode link = node.SelectSingleNode(".//a[@href]");
                HtmlAgilityPack.HtmlNode image = node.SelectSingleNode(".//img[@src]");
                if (link == null || image == null)
                {
                    continue;
                }
                ChannelCommand command = ChannelCommand.Parse(HtmlAgilityPack.HtmlEntity.DeEntitize(link.GetAttributeValue("href", "")));
                if (command == null)
                {
                    continue;
                }
                string rawSource = HtmlAgilityPack.HtmlEntity.DeEntitize(image.GetAttributeValue("src", ""));
                // The query string is cut off before the file name is taken, so
                // "img/news_on.png?v=2" gives "news_on".
                string imageName = System.IO.Path.GetFileNameWithoutExtension(rawSource.Split('?')[0]);
                // A tile counts as on through a "channelon" class or an image named with an "_on"
                // suffix.
                bool indicatedOn = HasClass(node, "channelon") || imageName.EndsWith("_on", StringComparison.OrdinalIgnoreCase);
                string id = IdFor(command, imageName);
                if (id == "" || !seen.Add(id))
                {
                    continue;
                }
                if (indicatedOn)
                {
                    onIds.Add(id);
                }
                string alt = HtmlAgilityPack.HtmlEntity.DeEntitize(image.GetAttributeValue("alt", "")).Trim();
                string title = HtmlAgilityPack.HtmlEntity.DeEntitize(image.GetAttributeValue("title", "")).Trim();
                if (alt == "")
                {
                    alt = title;
                }
                // The tooltip is cleared when it only repeats the title.
                if (title == alt)
                {
                    title = "";
                }
                // On tiles use the plain image, so "news_on.png" becomes "news.png".
                string imageUrl = indicatedOn ? Resolve(pageUri, rawSource.Replace("_on.", ".")) : Resolve(pageUri, rawSource);
                items.Add(new ChannelItem
                {
                    Id = id,
                    Title = alt != "" ? alt : TitleFromId(id),
                    Tip = title,
                    Command = command,
                    ImageUrl = imageUrl,
                    Summary = node.SelectSingleNode(".//*[contains(@class, 'channel_summary')]") != null,
                });
            }
            return new ChannelCatalog(items, onIds, "");
        }

        /// <summary>
        /// Picks the first link element whose rel contains "alternate" and whose type contains
        /// "json", and whose href resolves to an absolute URI.
        /// </summary>
        public static Uri FindJsonLink(string html, Uri pageUri)
        {
            if (string.IsNullOrWhiteSpace(html))
            {
                return null;
            }
            HtmlAgilityPack.HtmlDocument document = new HtmlAgilityPack.HtmlDocument();
            document.LoadHtml(html);
            HtmlAgilityPack.HtmlNodeCollection links = document.DocumentNode.SelectNodes("//link[@href]");
            if (links == null)
            {
                return null;
            }
            foreach (HtmlAgilityPack.HtmlNode link in links)
            {
                string rel = link.GetAttributeValue("rel", "");
                string type = link.GetAttributeValue("type", "");
                if (rel.IndexOf("alternate", StringComparison.OrdinalIgnoreCase) >= 0 && type.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string href = Resolve(pageUri, HtmlAgilityPack.HtmlEntity.DeEntitize(link.GetAttributeValue("href", "")));
                    Uri jsonUri;
                    if (!string.IsNullOrEmpty(href) && Uri.TryCreate(href, UriKind.Absolute, out jsonUri))
                    {
                        return jsonUri;
                    }
                }
            }
            return null;
        }

        private static bool HasClass(HtmlAgilityPack.HtmlNode node, string className)
        {
            string value = node.GetAttributeValue("class", "");
            // Padding with spaces makes this a whole-word, case-insensitive match: "channeldiv
            // channelon" has "channelon", but "channeldivx" does not have "channeldiv".
            return (" " + value + " ").IndexOf(" " + className + " ", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// "ChannelOpened.news" gives "news" after the prefix and leading separators are removed;
        /// otherwise the image name is used with "_on" and then "_mask" removed, so "news_mask_on"
        /// gives "news".
        /// </summary>
        private static string IdFor(ChannelCommand command, string imageName)
        {
            string useCase = command.UseCase ?? "";
            if (useCase.StartsWith("ChannelOpened", StringComparison.OrdinalIgnoreCase))
            {
                string tail = useCase.Substring("ChannelOpened".Length).TrimStart('.', ' ', '_', '-');
                if (tail != "")
                {
                    return tail;
                }
            }
            string name = imageName ?? "";
            foreach (string suffix in new string[] { "_on", "_mask" })
            {
                if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    name = name.Substring(0, name.Length - suffix.Length);
                }
            }
            return name;
        }

        /// <summary>
        /// Underscores and hyphens become spaces, a space is added where a lower-case letter is
        /// followed by an upper-case one, and the first letter is capitalised: "myNews_feed"
        /// becomes "My News feed". If nothing is left after trimming, as for "__", the id is
        /// returned unchanged.
        /// </summary>
        public static string TitleFromId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return "";
            }
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                if (c == '_' || c == '-')
                {
                    builder.Append(' ');
                    continue;
                }
                if (i > 0 && char.IsUpper(c) && char.IsLower(id[i - 1]))
                {
                    builder.Append(' ');
                }
                builder.Append(c);
            }
            string text = builder.ToString().Trim();
            return text.Length == 0 ? id : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Blank input gives ""; absolute http, https or file addresses are returned in normalised
        /// form; anything else is combined with the page address when possible, and otherwise
        /// returned trimmed.
        /// </summary>
        public static string Resolve(Uri pageUri, string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return "";
            }
            address = address.Trim();
            Uri absolute;
            if (Uri.TryCreate(address, UriKind.Absolute, out absolute))
            {
                if (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps || absolute.Scheme == Uri.UriSchemeFile)
                {
                    return absolute.AbsoluteUri;
                }
            }
            Uri combined;
            if (pageUri != null && Uri.TryCreate(pageUri, address, out combined))
            {
                return combined.AbsoluteUri;
            }
            return address;
        }

        private static string NullIfEmpty(string text)
        {
            return string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>
        /// Accepts 1 to 40 characters of lower-case letters, digits and single inner hyphens:
        /// "arrow-left" passes, while "Arrow", "-x", "x-" and "a--b" do not.
        /// </summary>
        public static bool IsIconName(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length > 40)
            {
                return false;
            }
            if (text[0] == '-' || text[text.Length - 1] == '-' || text.Contains("--"))
            {
                return false;
            }
            foreach (char c in text)
            {
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-')
                {
                    return false;
                }
            }
            return true;
        }
    }
}
