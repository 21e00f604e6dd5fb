using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// The strategy picks: reading the picks document, writing entries for it, deciding who may publish,
    /// and opening or announcing the picks it holds.
    /// </summary>
    public static class StrategyPicks
    {
        /// <summary>
        /// Parse a picks document. Returns null when the text is not one.
        /// Entries that cannot be opened by this application are dropped silently.
        /// </summary>
        public static List<StrategyPick> Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            JObject doc;
            try
            {
                // A byte order mark at the start of the text would make the parser reject the
                // document, so it is trimmed first.
                doc = JObject.Parse(json.TrimStart('\uFEFF'));
            }
            catch (JsonException)
            {
                return null;
            }
            // A document whose top level has no "strategies" array is not a picks document at all,
            // so the result is null rather than an empty list.
            var rows = doc["strategies"] as JArray;
            if (rows == null)
                return null;
            var picks = new List<StrategyPick>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Rows that are not objects (numbers, strings, nulls) are skipped without ending the
            // parse.
            foreach (var row in rows.OfType<JObject>())
            {
                var id = Text(row, "id");
                // Kinds are compared in lower case from here on, so "TopList" in the document
                // still opens as a top list.
                var kind = Text(row, "kind").ToLowerInvariant();
                var title = Text(row, "title");
                var config = Text(row, "config");
                var code = Text(row, "shareCode");
                // The payload is only kept for a lineup, as compact JSON; a lineup whose "lineup"
                // is missing or not an object has no payload and is dropped below.
                var payload = kind == "calrarel.lineup" && row["lineup"] is JObject lu ? lu.ToString(Formatting.None) : "";
                // Without the thing itself a pick is not a pick.
                var openable = (kind == "toplist" || kind == "alert") && config != ""
                            || kind == "layout" && code != ""
                            || kind == "calrarel.lineup" && payload != "";
                // Ids are unique without regard to case, and the first row with an id wins; later
                // rows with the same id are dropped even when they differ.
                if (id == "" || title == "" || !openable || !seen.Add(id))
                    continue;
                picks.Add(new StrategyPick
                {
                    Id = id,
                    Kind = kind,
                    Title = title,
                    Config = config,
                    ShareCode = code == "" ? null : code,
                    Payload = payload == "" ? null : payload,
                    Recipe = RecipeOf(row["recipe"], kind),
                    From = Day(Text(row, "from")),
                    Until = Day(Text(row, "until")),
                    Note = Text(row, "note"),
                    Shelf = Text(row, "shelf") == "" ? "CyleNia picks" : Text(row, "shelf"),
                    Icon = Text(row, "icon") == "" ? null : Text(row, "icon"),
                    // The day it appeared, or none when it cannot be read.
                    Added = DateTime.TryParse(
                        Text(row, "added"), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeLocal, out var added) ? added : (DateTime?)null,
                    // Only an explicit true announces a pick.
                    Announce = row["announce"]?.Type == JTokenType.Boolean && (bool)row["announce"],
                });
            }
            // The newest first; picks without a date go last, and picks on the same day keep the order
            // the document gives them.
            return picks.Select((p, i) => new { p, i })
                .OrderByDescending(x => x.p.Added.HasValue).ThenByDescending(x => x.p.Added).ThenBy(x => x.i)
                .Select(x => x.p).ToList();
        }

        /// <summary>
        /// Strings are taken as they stand; any other token, such as a number, becomes its JSON
        /// text, and a missing field becomes "", never null.
        /// </summary>
        private static string Text(JObject row, string name) =>
            (row[name]?.Type == JTokenType.String ? (string)row[name] : row[name]?.ToString()) ?? "";

        private static string RecipeOf(JToken recipe, string kind)
        {
            // With no recipe given, a lineup defaults to hidden and every other kind to visible;
            // for example a toplist row without "recipe" comes out "visible".
            if (recipe == null || recipe.Type == JTokenType.Null || recipe.Type == JTokenType.String && (string)recipe == "")
                return kind == "calrarel.lineup" ? "hidden" : "visible";
            // Any recipe other than exactly "visible", including "Visible" or a non-string, counts
            // as hidden.
            return recipe.Type == JTokenType.String && (string)recipe == "visible"
                ? "visible" : "hidden";
        }

        private static DateTime? Day(string text)
        {
            // A date that cannot be read is no date: the pick stays, it just is not scheduled.
            return DateTime.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var day) ? day : (DateTime?)null;
        }

        /// <summary>The pick of a kind that is live on a day, or null.</summary>
        public static StrategyPick FirstLive(IEnumerable<StrategyPick> picks, string kind, DateTime day) =>
            (picks ?? Enumerable.Empty<StrategyPick>()).FirstOrDefault(p => p.Kind == kind && p.LiveOn(day));

        /// <summary>
        /// One entry as the picks document writes it, as it belongs inside the "strategies" list - ending
        /// in the comma the list needs.
        /// </summary>
        public static string EntryFor(string kind, string title, string config, DateTime today, string note = "")
        {
            // The id comes from the raw title, so a blank title gives the id "pick" while the
            // title becomes "Untitled".
            var entry = new JObject
            {
                ["id"] = IdFor(title),
                ["kind"] = kind,
                ["title"] = string.IsNullOrWhiteSpace(title) ? "Untitled" : title.Trim(),
                ["note"] = note ?? "",
                ["added"] = today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                ["announce"] = true,
                ["config"] = config ?? "",
            };
            // The trailing comma lets the text be pasted straight into the middle of the
            // "strategies" array; anyone parsing it must strip the comma first.
            return entry.ToString(Formatting.Indented) + ",";
        }

        /// <summary>
        /// The same entry as one line of JSON, with the shelf it is published to (when not the default)
        /// and whether it is announced.
        /// </summary>
        public static string EntryJson(string kind, string title, string config, DateTime today,
            string note = "", string shelf = null, bool announce = true)
        {
            // The comma EntryFor adds is removed so the entry parses as a lone object.
            var entry = JObject.Parse(EntryFor(kind, title, config, today, note).TrimEnd(','));

            // The default shelf is left out so the reader's own default applies.
            if (!string.IsNullOrWhiteSpace(shelf) && shelf != "CyleNia picks")
                entry["shelf"] = shelf.Trim();
            entry["announce"] = announce;
            return entry.ToString(Formatting.None);
        }

        /// <summary>Who is using the application.</summary>
        public static Func<string> CurrentUser { get; set; }

        /// <summary>The names allowed to publish.</summary>
        public static Func<IEnumerable<string>> Publishers { get; set; }

        /// <summary>Whether the current user may publish picks.</summary>
        public static bool CanPublish()
        {
            // A failing user or publishers delegate counts as not allowed rather than letting the
            // error escape.
            try { return IsPublisher(CurrentUser?.Invoke(), Publishers?.Invoke()); }
            catch (Exception) { return false; }
        }

        public static bool IsPublisher(string user, IEnumerable<string> publishers) =>
            !string.IsNullOrWhiteSpace(user) && publishers != null &&
            publishers.Any(p => string.Equals((p ?? "").Trim(), user.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>A list of names read from text separated by commas, semicolons or white space.</summary>
        public static List<string> NamesIn(string text) =>
            (text ?? "").Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => n.Trim()).Where(n => n.Length > 0).ToList();

        /// <summary>
        /// What opening a pick does, per kind. Kinds without an opener cannot be opened.
        /// </summary>
        public static readonly Dictionary<string, Action<StrategyPick>> Openers =
            new Dictionary<string, Action<StrategyPick>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Whether a pick can be opened right now: its recipe is not hidden and its kind has an opener.</summary>
        public static bool CanOpen(StrategyPick pick) =>
            pick != null && !pick.IsRecipeHidden && Openers.ContainsKey(pick.Kind ?? "");

        /// <summary>Open a pick. A kind with no opener, or a hidden recipe, opens nothing.</summary>
        public static void Open(StrategyPick pick)
        {
            // Checked again with CanOpen so a hidden recipe or a kind removed from Openers opens
            // nothing.
            if (CanOpen(pick) && Openers.TryGetValue(pick.Kind ?? "", out var open))
                open(pick);
        }

        /// <summary>
        /// The picks worth announcing: ones that asked for it, are a top list or an alert, have a recipe
        /// that is not hidden, are live today and have not been announced yet. Nothing on the first read.
        /// </summary>
        public static List<StrategyPick> ToAnnounce(IEnumerable<StrategyPick> picks, ISet<string> told, bool firstRead) =>
            picks == null || firstRead ? new List<StrategyPick>() :
            picks.Where(p => p.Announce && (p.IsTopList || p.IsAlert) && !p.IsRecipeHidden
                && p.LiveOn(DateTime.Today) && (told == null || !told.Contains(p.Id))).ToList();

        /// <summary>An id made from a title: its letters and digits, lower case, joined by dashes.</summary>
        public static string IdFor(string title)
        {
            // Every character that is not a letter or digit becomes a space, so runs of
            // punctuation collapse into one dash; "Gap Up!! 5%" gives "gap-up-5".
            var safe = new string((title ?? "").ToLowerInvariant()
                .Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray());
            var id = string.Join("-", safe.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            return id == "" ? "pick" : id;
        }
    }
}
