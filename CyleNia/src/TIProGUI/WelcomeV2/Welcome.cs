/*
 * Turns a start page into one catalog of strategies, shared windows and help entries, from either
 * welcome JSON or the older hand-written HTML page, and caches it. WelcomeCatalogSource.Fetch
 * downloads the page and tries three sources in turn: the text as welcome JSON, then a JSON link
 * found in the text, then the HTML parser. It writes a non-empty result to a cache file through
 * ToJson, and LoadCached reads that file back through FromJson. Both parsers hand raw rows to the
 * WelcomeCatalog constructor, which drops invalid rows and repeated ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.WelcomeV2 {
	/// <summary>
	/// Everything the start page lists, in one shape whatever the source.
	/// Welcome json and the old hand-written page parse to the same thing.
	/// </summary>
	public sealed class WelcomeCatalog {
		public IList<StrategyEntry> Strategies { get; private set; }
		public IList<SharedWindowEntry> Windows { get; private set; }
		public IList<HelpEntry> Help { get; private set; }
		public string Headline { get; private set; }

		public WelcomeCatalog(IEnumerable<StrategyEntry> strategies = null, IEnumerable<SharedWindowEntry> windows = null, IEnumerable<HelpEntry> help = null, string headline = "") {
			// Each list keeps only rows that pass its check. Strategies and windows must report
			// CanOpen, and help rows need a non-blank Url. Ids are compared without case, so a
			// later "a1" is dropped after an earlier "A1".
			Strategies = Distinct(strategies, s => s != null && s.Id != "" && s.Title != "" && s.CanOpen, s => s.Id);
			Windows = Distinct(windows, w => w != null && w.Id != "" && w.Title != "" && w.CanOpen, w => w.Id);
			Help = Distinct(help, h => h != null && h.Id != "" && h.Title != "" && !string.IsNullOrWhiteSpace(h.Url), h => h.Id);
			Headline = headline ?? "";
		}

		/// <summary>
		/// Keeps input order and keeps the first row for each id. A null sequence gives an empty
		/// list.
		/// </summary>
		static IList<T> Distinct<T>(IEnumerable<T> items, Func<T, bool> valid, Func<T, string> id) {
			List<T> keep = new List<T>();
			HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (T item in items ?? Enumerable.Empty<T>()) {
				if (valid(item) && seen.Add(id(item)))
					keep.Add(item);
			}
			return keep;
		}

		/// <summary>
		/// Builds a new instance on every read, so callers never share one catalog's lists.
		/// </summary>
		public static WelcomeCatalog Empty {
			get { return new WelcomeCatalog(null, null, null, ""); }
		}

		/// <summary>
		/// Headline is ignored here, so a catalog that has only a headline counts as empty and is
		/// neither cached nor returned by Fetch or LoadCached.
		/// </summary>
		public bool IsEmpty {
			get { return Strategies.Count == 0 && Windows.Count == 0 && Help.Count == 0; }
		}

		/// <summary>
		/// Null for anything that is not welcome json, so the caller can fall
		/// back to the old page. An empty catalog is not welcome json either.
		/// </summary>
		public static WelcomeCatalog FromJson(string json) {
			if (string.IsNullOrWhiteSpace(json)) return null;
			JObject root;
			// A leading byte-order mark is stripped before parsing. Any parse failure returns
			// null, including valid JSON whose top level is not an object.
			try { root = JObject.Parse(json.TrimStart('\uFEFF')); }
			catch (Exception) { return null; }

			// A "schema" key or any one of the three lists as an array marks the text as welcome
			// JSON. Anything else returns null, so the caller can try another source.
			bool welcome = root["schema"] != null
				|| root["strategies"] is JArray
				|| root["windows"] is JArray
				|| root["help"] is JArray;
			if (!welcome) return null;

			List<StrategyEntry> strategies = new List<StrategyEntry>();
			foreach (JObject row in Rows(root, "strategies")) {
				// Kind is lower-cased and checked against three values. "Alert" becomes "alert",
				// while a row with kind "scan" or no kind is skipped entirely.
				string kind = Text(row, "kind").ToLowerInvariant();
				if (kind != "alert" && kind != "toplist" && kind != "multistrategy")
					continue;
				strategies.Add(new StrategyEntry {
					Id = Text(row, "id"),
					Kind = kind,
					Title = Text(row, "title"),
					Folder = FolderOf(row["folder"]),
					Note = Text(row, "note"),
					Detail = Text(row, "detail"),
					Cloud = Text(row, "cloud"),
					Config = Text(row, "config"),
					Icon = Text(row, "icon"),
					Added = DateTime.TryParse(Text(row, "added"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out DateTime when) ? (DateTime?)when : null
				});
			}

			// Windows have no kind filter here; the constructor's CanOpen check decides which rows
			// survive.
			List<SharedWindowEntry> windows = new List<SharedWindowEntry>();
			foreach (JObject row in Rows(root, "windows"))
				windows.Add(new SharedWindowEntry {
					Id = Text(row, "id"),
					Title = Text(row, "title"),
					Note = Text(row, "note"),
					Detail = Text(row, "detail"),
					Shelf = Text(row, "shelf"),
					Cloud = Text(row, "cloud"),
					Url = Text(row, "url"),
					Icon = Text(row, "icon")
				});

			List<HelpEntry> help = new List<HelpEntry>();
			foreach (JObject row in Rows(root, "help")) {
				// Any kind other than "video", including a missing one, is stored as "page".
				string kind = Text(row, "kind").ToLowerInvariant();
				help.Add(new HelpEntry {
					Id = Text(row, "id"),
					Title = Text(row, "title"),
					Note = Text(row, "note"),
					Url = Text(row, "url"),
					Kind = kind == "video" ? "video" : "page"
				});
			}

			// The constructor filters afterwards, so valid welcome JSON can still yield an empty
			// catalog. Callers check IsEmpty.
			return new WelcomeCatalog(strategies, windows, help, Text(root, "headline"));
		}

		public string ToJson() {
			// Writing schema 1 lets FromJson recognise this output even when every list is empty.
			// The folder is split on " › " into an array, and FolderOf joins it back: "Alerts ›
			// Gaps" becomes ["Alerts","Gaps"] and then "Alerts › Gaps" again. Added keeps only the
			// date, so any time of day is lost on reload.
			JObject root = new JObject {
				["schema"] = 1,
				["headline"] = Headline,
				["strategies"] = new JArray(Strategies.Select(s => new JObject {
					["id"] = s.Id,
					["kind"] = s.Kind,
					["title"] = s.Title,
					["folder"] = new JArray(s.Folder.Split(new string[] { " › " }, StringSplitOptions.RemoveEmptyEntries)),
					["note"] = s.Note,
					["detail"] = s.Detail,
					["cloud"] = s.Cloud,
					["config"] = s.Config,
					["icon"] = s.Icon,
				["added"] = s.Added.HasValue ? s.Added.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : ""
				})),
				["windows"] = new JArray(Windows.Select(w => new JObject {
					["id"] = w.Id,
					["title"] = w.Title,
					["note"] = w.Note,
					["detail"] = w.Detail,
					["shelf"] = w.Shelf,
					["cloud"] = w.Cloud,
					["url"] = w.Url,
					["icon"] = w.Icon
				})),
				["help"] = new JArray(Help.Select(h => new JObject {
					["id"] = h.Id,
					["title"] = h.Title,
					["note"] = h.Note,
					["url"] = h.Url,
					["kind"] = h.Kind
				}))
			};
			return root.ToString();
		}

		/// <summary>
		/// A missing key, or one that is not an array, yields no rows. Array elements that are not
		/// objects are skipped.
		/// </summary>
		static IEnumerable<JObject> Rows(JObject root, string name) {
			return root[name] is JArray rows ? rows.OfType<JObject>() : Enumerable.Empty<JObject>();
		}

		/// <summary>
		/// A missing key or a JSON null gives "". Any other token gives its text, trimmed, so the
		/// number 5 becomes "5".
		/// </summary>
		static string Text(JObject row, string name) {
			JToken token = row[name];
			return token == null || token.Type == JTokenType.Null ? "" : token.ToString().Trim();
		}

		/// <summary>
		/// Accepts either an array of parts or a single string. For example, ["Scans", " Gaps ",
		/// ""] becomes "Scans › Gaps", with blank parts dropped.
		/// </summary>
		static string FolderOf(JToken token) {
			if (token is JArray parts)
				return string.Join(" › ", parts.Select(p => p.ToString().Trim()).Where(p => p != ""));
			return token == null || token.Type == JTokenType.Null ? "" : token.ToString().Trim();
		}
	}

	/// <summary>
	/// The page CyleNia wrote by hand, shown to people who never got
	/// welcome json. It is a tree of anchors, so the strategies in it are the
	/// ones whose description has a form to open them: a cloud code or a config.
	/// </summary>
	public static class LegacyWelcomePage {
		/// <summary>
		/// Never returns null: blank input gives Empty. The old page supplies no shared windows and
		/// no headline.
		/// </summary>
		public static WelcomeCatalog Parse(string html) {
			if (string.IsNullOrWhiteSpace(html)) return WelcomeCatalog.Empty;
			HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
			doc.LoadHtml(html);
			return new WelcomeCatalog(Strategies(doc), null, Videos(doc));
		}

		static IEnumerable<StrategyEntry> Strategies(HtmlAgilityPack.HtmlDocument doc) {
			List<StrategyEntry> found = new List<StrategyEntry>();
			// Strategies are read only from the list with id "tree". Their descriptions are the
			// divs with an id and the class "toggle"; the first div wins when an id repeats,
			// compared without case.
			HtmlAgilityPack.HtmlNode root = doc.DocumentNode.SelectSingleNode("//ul[@id='tree']");
			if (root == null) return found;

			Dictionary<string, HtmlAgilityPack.HtmlNode> descriptions = new Dictionary<string, HtmlAgilityPack.HtmlNode>(StringComparer.OrdinalIgnoreCase);
			HtmlAgilityPack.HtmlNodeCollection toggles = doc.DocumentNode.SelectNodes("//div[@id]");
			if (toggles != null)
				foreach (HtmlAgilityPack.HtmlNode toggle in toggles)
					if (HasClass(toggle, "toggle") && !descriptions.ContainsKey(toggle.Id))
						descriptions[toggle.Id] = toggle;

			Walk(root, new List<string>(), "", descriptions, found);
			return found;
		}

		/// <summary>
		/// Only li items with a direct anchor carrying data-show count. An item with a nested ul is
		/// a folder: its title is added to the path and the walk recurses. A leaf whose target
		/// names a description becomes an entry. The kind is set only by items of the top list and
		/// is inherited below them. For example, "Alerts" (#alerts) containing "Gap up" (#gap_up)
		/// gives id "gap_up", kind "alert" and folder "Alerts".
		/// </summary>
		static void Walk(HtmlAgilityPack.HtmlNode list, List<string> path, string kind, Dictionary<string, HtmlAgilityPack.HtmlNode> descriptions, List<StrategyEntry> found) {
			foreach (HtmlAgilityPack.HtmlNode item in list.ChildNodes.Where(n => n.Name == "li")) {
				HtmlAgilityPack.HtmlNode label = item.ChildNodes.FirstOrDefault(n => n.Name == "a" && n.Attributes["data-show"] != null);
				if (label == null) continue;
				string title = Clean(label.InnerText);
				string target = label.GetAttributeValue("data-show", "").TrimStart('#');
				HtmlAgilityPack.HtmlNode sub = item.ChildNodes.FirstOrDefault(n => n.Name == "ul");
				string child = kind;
				if (path.Count == 0)
					child = KindOfRoot(target);
				if (sub != null) {
					List<string> nested = new List<string>(path) { title };
					Walk(sub, nested, child, descriptions, found);
				} else if (target != "" && descriptions.TryGetValue(target, out HtmlAgilityPack.HtmlNode description)) {
					StrategyEntry entry = Entry(target, title, child, path, description);
					if (entry != null)
						found.Add(entry);
				}
			}
		}

		/// <summary>
		/// An unknown root target gives an empty kind. ConfigOf then finds no config, so such
		/// strategies can open only through a cloud code.
		/// </summary>
		static string KindOfRoot(string target) {
			switch (target.ToLowerInvariant()) {
				case "alerts": return "alert";
				case "toplists": return "toplist";
				case "multi_strat": return "multistrategy";
				default: return "";
			}
		}

		/// <summary>
		/// Only the first usable form of each sort counts. A cloud form must parse as a Select
		/// command to supply Code. Any other form is tried as a config for this kind.
		/// </summary>
		static StrategyEntry Entry(string id, string treeTitle, string kind, List<string> path, HtmlAgilityPack.HtmlNode description) {
			string cloud = "";
			string config = "";
			HtmlAgilityPack.HtmlNodeCollection forms = description.SelectNodes(".//form[@action]");
			if (forms != null)
				foreach (HtmlAgilityPack.HtmlNode form in forms) {
					string action = HtmlAgilityPack.HtmlEntity.DeEntitize(form.GetAttributeValue("action", "")).Trim();
					if (action.StartsWith("tipro:cloud", StringComparison.OrdinalIgnoreCase)) {
						CyleNia.TIProGUI.ChannelBarV2.ChannelCommand command = CyleNia.TIProGUI.ChannelBarV2.ChannelCommand.Parse(action);
						if (command != null && command.Kind == CyleNia.TIProGUI.ChannelBarV2.ChannelCommandKind.Select && cloud == "")
							cloud = command.Code;
					} else {
						string found = ConfigOf(action, kind);
						if (found != "" && config == "")
							config = found;
					}
				}

			List<string> lines = new List<string>();
			HtmlAgilityPack.HtmlNodeCollection paragraphs = description.SelectNodes(".//p");
			if (paragraphs != null)
				foreach (HtmlAgilityPack.HtmlNode paragraph in paragraphs) {
					string text = Lines(paragraph);
					if (text != "")
						lines.Add(text);
				}
			HtmlAgilityPack.HtmlNode heading = description.SelectSingleNode(".//h4");
			// An h4 inside the description wins over the tree label when it has text.
			string title = heading != null && Clean(heading.InnerText) != "" ? Clean(heading.InnerText) : treeTitle;

			StrategyEntry entry = new StrategyEntry {
				Id = id,
				Kind = kind,
				Title = title,
				Folder = string.Join(" › ", path),
				Note = lines.Count > 0 ? FirstSentence(lines[0]) : "",
				Detail = string.Join("\n\n", lines),
				Cloud = cloud,
				Config = config
			};
			// Entries with neither a way to open them nor a valid CanOpen result are dropped here,
			// not left to the constructor.
			return entry.CanOpen ? entry : null;
		}

		static string ConfigOf(string action, string kind) {
			// Only alerts and toplists have a config prefix; any other kind returns "" at once.
			// The remainder goes through WelcomeAction.WithoutNoConfig, and then a leading
			// "default=" is removed, so a remainder of "default=abc" gives "abc".
			string prefix = kind == "alert" ? "tipro:alert/" : kind == "toplist" ? "tipro:toplist/" : "";
			if (prefix == "" || !action.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				return "";
			string rest = WelcomeAction.WithoutNoConfig(action.Substring(prefix.Length));
			if (rest.StartsWith("default=", StringComparison.OrdinalIgnoreCase))
				rest = rest.Substring("default=".Length);
			return rest;
		}

		/// <summary>
		/// Matches embed URLs on youtube.com or youtube-nocookie.com and captures an id of at least
		/// six letters, digits, "_" or "-".
		/// </summary>
		static readonly System.Text.RegularExpressions.Regex YouTube = new System.Text.RegularExpressions.Regex(
			@"youtube(?:-nocookie)?\.com/embed/([A-Za-z0-9_-]{6,})",
			System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

		/// <summary>
		/// Only iframes inside the div with id "help" are read, and frames whose src is not a
		/// matching embed are skipped. Repeated video ids are removed later by the constructor.
		/// </summary>
		static IEnumerable<HelpEntry> Videos(HtmlAgilityPack.HtmlDocument doc) {
			List<HelpEntry> found = new List<HelpEntry>();
			HtmlAgilityPack.HtmlNode help = doc.DocumentNode.SelectSingleNode("//div[@id='help']");
			if (help == null) return found;
			HtmlAgilityPack.HtmlNodeCollection frames = help.SelectNodes(".//iframe[@src]");
			if (frames == null) return found;
			foreach (HtmlAgilityPack.HtmlNode frame in frames) {
				string src = HtmlAgilityPack.HtmlEntity.DeEntitize(frame.GetAttributeValue("src", ""));
				System.Text.RegularExpressions.Match m = YouTube.Match(src);
				if (!m.Success) continue;
				string video = m.Groups[1].Value;
				string title = HeadingAfter(frame);
				found.Add(new HelpEntry {
					Id = video,
					Title = title != "" ? title : "More from CyleNia",
					Url = "https://www.youtube.com/watch?v=" + video,
					Kind = "video"
				});
			}
			return found;
		}

		/// <summary>
		/// Looks only at later siblings and stops at the next iframe, so the heading of the
		/// following video is never taken.
		/// </summary>
		static string HeadingAfter(HtmlAgilityPack.HtmlNode frame) {
			for (HtmlAgilityPack.HtmlNode node = frame.NextSibling; node != null; node = node.NextSibling) {
				if (node.Name == "iframe") break;
				if (node.Name == "h4") return Clean(node.InnerText);
			}
			return "";
		}

		static bool HasClass(HtmlAgilityPack.HtmlNode node, string name) {
			// Padding both sides with spaces makes "toggle" match in "a toggle b" but not in
			// "toggled".
			string classes = " " + node.GetAttributeValue("class", "") + " ";
			return classes.IndexOf(" " + name + " ", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// Entities decoded, non-breaking spaces and runs of white space folded
		/// to a single space.
		/// </summary>
		public static string Clean(string text) {
			if (text == null) return "";
			string plain = HtmlAgilityPack.HtmlEntity.DeEntitize(text).Replace('\u00A0', ' ');
			return System.Text.RegularExpressions.Regex.Replace(plain, @"\s+", " ").Trim();
		}

		static string Lines(HtmlAgilityPack.HtmlNode paragraph) {
			// A br becomes a line break and every other tag becomes a space. Each line's runs of
			// spaces, tabs and CRs are then folded, and blank lines are dropped, so "One<br/>
			// <b>Two</b>" becomes "One\nTwo".
			string html = System.Text.RegularExpressions.Regex.Replace(paragraph.InnerHtml, @"<br\s*/?>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			html = System.Text.RegularExpressions.Regex.Replace(html, @"<[^>]+>", " ");
			string[] lines = HtmlAgilityPack.HtmlEntity.DeEntitize(html).Replace('\u00A0', ' ').Split('\n');
			return string.Join("\n", lines.Select(l => System.Text.RegularExpressions.Regex.Replace(l, @"[ \t\r]+", " ").Trim()).Where(l => l != ""));
		}

		/// <summary>
		/// One sentence for a row - but not at "Not all stocks pass!", which is a
		/// whole row for somebody who can't see it.
		/// </summary>
		public static string FirstSentence(string text) {
			// Only the first line is used. It is cut after the first period that ends the text or
			// is followed by white space. "Buy gaps. Then sell" gives "Buy gaps.", while "v1.5 ok"
			// is not split, and "!" or "?" never ends the sentence.
			string first = (text ?? "").Split('\n')[0].Trim();
			for (int i = 0; i < first.Length; i++)
				if (first[i] == '.' && (i + 1 == first.Length || char.IsWhiteSpace(first[i + 1])))
					return first.Substring(0, i + 1);
			return first;
		}
	}

	/// <summary>
	/// Fetches and caches a page's catalog.
	/// </summary>
	public sealed class WelcomeCatalogSource {
		private readonly ChannelBarV2.IChannelWeb _web;
		private readonly string _folder;

		public WelcomeCatalogSource(ChannelBarV2.IChannelWeb web, string cacheFolder) {
			_web = web;
			// A null folder turns caching off, because CachePath then returns null.
			_folder = cacheFolder;
		}

		/// <summary>
		/// Returns null when there is no cache file, it cannot be read, it is not welcome JSON, or
		/// it parses to an empty catalog.
		/// </summary>
		public WelcomeCatalog LoadCached(Uri page) {
			string file = CachePath(page);
			if (file == null || !System.IO.File.Exists(file)) return null;
			try {
				WelcomeCatalog catalog = WelcomeCatalog.FromJson(System.IO.File.ReadAllText(file, System.Text.Encoding.UTF8));
				return catalog != null && !catalog.IsEmpty ? catalog : null;
			} catch (Exception) {
				return null;
			}
		}

		public WelcomeCatalog Fetch(Uri page) {
			if (page == null) return null;
			// The landed URI that GetText reports is the base for resolving a JSON link found in
			// the page.
			string text = _web.GetText(page, out Uri landed);
			if (string.IsNullOrWhiteSpace(text)) return null;

			WelcomeCatalog catalog = WelcomeCatalog.FromJson(text);
			if (catalog == null) {
				Uri json = ChannelBarV2.ChannelCatalog.FindJsonLink(text, landed);
				if (json != null)
					catalog = WelcomeCatalog.FromJson(_web.GetText(json, out Uri unused));
			}
			// The HTML parser runs on the same text whenever the JSON routes gave nothing or an
			// empty catalog.
			if (catalog == null || catalog.IsEmpty)
				catalog = LegacyWelcomePage.Parse(text);
			// An empty result is not cached, so an earlier cache file for this page stays in
			// place.
			if (catalog == null || catalog.IsEmpty) return null;

			// The cache key is the requested page, not the landed URI, so LoadCached finds it
			// under the same address.
			Keep(page, catalog);
			return catalog;
		}

		string CachePath(Uri page) {
			if (_folder == null || page == null) return null;
			// The file name is "welcome_" plus a hash of the absolute URI.
			string name = ChannelBarV2.ChannelCatalogSource.Hash(page.AbsoluteUri);
			return System.IO.Path.Combine(_folder, "welcome_" + name + ".json");
		}

		void Keep(Uri page, WelcomeCatalog catalog) {
			string file = CachePath(page);
			if (file == null) return;
			try {
				System.IO.Directory.CreateDirectory(_folder);
				// Writing a temporary file first keeps a half-written file off the cache path.
				// Between the delete and the move the file is briefly absent, which LoadCached
				// treats as no cache. Any error is swallowed, so a failed write never fails Fetch.
				string temp = file + ".tmp";
				System.IO.File.WriteAllText(temp, catalog.ToJson(), System.Text.Encoding.UTF8);
				if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
				System.IO.File.Move(temp, file);
			} catch (Exception) {
			}
		}
	}
}
