using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.ModernConfig;

namespace CyleNia.TIProGUI.WelcomeV2
{
    /// <summary>
    /// The content behind the Welcome window: the channels, strategies and windows that
    /// live in named groups, the shelves those groups are shown in, and the one card with
    /// the steps.
    ///
    /// The board reaches for none of its sources itself; the host hands them in.
    /// </summary>
    public sealed class WelcomeBoard
    {
        /// <summary>The days a strategy keeps its "New" badge for.</summary>
        public const int NewDays = 7;

        /// <summary>The shelf the picks sit in.</summary>
        public const string PicksShelf = "CyleNia picks";

        public const string SharedShelf = "Shared by CyleNia";

        /// <summary>The shelf for the user's own windows saved in the cloud.</summary>
        public const string MyWindowsShelf = "My windows";

        /// <summary>The shelf for the user's own channels.</summary>
        public const string MyChannelsShelf = "My channels";

        public const string ChannelsShelf = "CyleNia channels";

        public const string PinnedShelf = "Pinned";
        public const string HelpShelf = "Get help";

        /// <summary>
        /// The shelves the help entries sit in, by their kind.
        /// </summary>
        public const string VideosShelf = "Videos";

        public const string PagesShelf = "Pages";

        private readonly WelcomeStore _store;

        public WelcomeBoard(WelcomeStore store)
        {
            if (store == null) throw new ArgumentNullException("store");
            _store = store;
        }

        public WelcomeStore Store { get { return _store; } }

        /// <summary>True while the board is being edited; hidden cards and tiles are shown then.</summary>
        public bool Editing { get; set; }

        /// <summary>The search box on the start page.</summary>
        public string Filter { get; set; } = "";

        /// <summary>
        /// The kind the Strategies card is shown for; "" shows them all.
        /// </summary>
        public string StrategyKind { get; set; } = "";

        /// <summary>
        /// Asked whether the host can run a command; a tile whose command it cannot run
        /// is not shown.
        /// </summary>
        public Func<string, bool> HostCommandAvailable { get; set; }

        // ---- What the host hands over ---------------------------------------

        private List<ChannelBarV2.ChannelItem> _ownChannels = new List<ChannelBarV2.ChannelItem>();
        private List<ChannelBarV2.ChannelItem> _channels = new List<ChannelBarV2.ChannelItem>();
        private HashSet<string> _onChannels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<StrategyPick> _picks = new List<StrategyPick>();
        private DateTime _today = DateTime.Today;
        private WelcomeCatalog _catalog = WelcomeCatalog.Empty;
        private List<WindowTypeInfo> _windowTypes = new List<WindowTypeInfo>();
        private List<LoadFromCloudV2.CloudItem> _cloud = new List<LoadFromCloudV2.CloudItem>();
        private readonly Dictionary<string, string> _status = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The channels: the client's own, the catalogue's, and which of them are on.
        /// </summary>
        public void SetChannels(IEnumerable<ChannelBarV2.ChannelItem> own, IEnumerable<ChannelBarV2.ChannelItem> catalog, IEnumerable<string> on)
        {
            _ownChannels = (own ?? Enumerable.Empty<ChannelBarV2.ChannelItem>()).Where(c => c != null).ToList();
            _channels = (catalog ?? Enumerable.Empty<ChannelBarV2.ChannelItem>()).Where(c => c != null).ToList();
            SetOnChannels(on);
        }

        /// <summary>Which channels are on right now. Sent on its own, as it changes more often
        /// than the catalogue.</summary>
        public void SetOnChannels(IEnumerable<string> on)
        {
            _onChannels = new HashSet<string>((on ?? Enumerable.Empty<string>()).Where(i => !string.IsNullOrEmpty(i)), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The host's own strategy picks, and the day the "New" badge is counted from.
        /// </summary>
        public void SetPicks(IEnumerable<StrategyPick> picks, DateTime today)
        {
            _picks = (picks ?? Enumerable.Empty<StrategyPick>()).Where(p => p != null).ToList();
            _today = today;
        }

        /// <summary>What the host is offering: the strategies, the shared windows and the help it knows about.</summary>
        public void SetCatalog(WelcomeCatalog catalog)
        {
            _catalog = catalog ?? WelcomeCatalog.Empty;
        }

        /// <summary>
        /// The window types the client can open from the Windows card.
        /// </summary>
        public void SetWindowTypes(IEnumerable<WindowTypeInfo> available)
        {
            _windowTypes = (available ?? Enumerable.Empty<WindowTypeInfo>()).Where(t => t != null).ToList();
        }

        /// <summary>What the user has saved in the cloud. Shown on the Windows card, capped to
        /// CloudShown items unless searching.</summary>
        public void SetCloud(IEnumerable<LoadFromCloudV2.CloudItem> items)
        {
            _cloud = (items ?? Enumerable.Empty<LoadFromCloudV2.CloudItem>()).Where(i => i != null).ToList();
        }

        /// <summary>Words a card shows instead of its tiles; empty text clears them.</summary>
        public void SetStatus(string cardId, string text)
        {
            if (string.IsNullOrEmpty(text)) _status.Remove(cardId ?? ""); else _status[cardId ?? ""] = text;
        }

        // ---- The steps card --------------------------------------------------

        /// <summary>
        /// The steps in the order they are numbered, each with whether it is done.
        /// </summary>
        public IReadOnlyList<WelcomeStepState> Steps()
        {
            // Done comes from the store per step id, in the order WelcomeContent lists the steps;
            // at most one step gets IsNext, and none when all are done.
            var steps = WelcomeContent.Steps.Select(s => new WelcomeStepState { Step = s, Done = _store.IsStepDone(s.Id) }).ToList();

            // The one to do next is the first that isn't done.
            var next = steps.FirstOrDefault(s => !s.Done);
            if (next != null) next.IsNext = true;
            return steps;
        }

        /// <summary>
        /// Whether the steps card is shown at all: not once dismissed, not once every step
        /// is done, and not while searching.
        /// </summary>
        public bool StartShowing
        {
            get { return !_store.StartDismissed && !_store.AllStepsDone && !Searching; }
        }

        /// <summary>True while the search box has any words in it.</summary>
        public bool Searching
        {
            // Searching counts words, not characters, so a filter of only spaces is not a search.
            get { return ClassicSearch.Words(Filter ?? "").Count > 0; }
        }

        /// <summary>
        /// The cards, in the order the user last left them. Hidden cards are left out
        /// unless editing, and while searching a card with no tiles is left out.
        /// </summary>
        public IReadOnlyList<WelcomeCard> Build()
        {
            var cards = new List<WelcomeCard>();
            var searching = Searching;

            // The store's order decides the card order; an id that CardFor does not know yields
            // null and is skipped, so a stored order may carry ids no longer built.
            foreach (var id in _store.CardOrder())
            {
                var card = CardFor(id);
                if (card == null) continue;

                // Visible is set even on cards that are then kept only for editing, so the edit
                // view can show which cards are hidden.
                card.Visible = _store.IsCardVisible(id);
                if (!Editing && !card.Visible) continue;

                // The steps card has no tiles, so the empty-while-searching rule would always drop
                // it; it follows StartShowing instead, which is already false while searching.
                if (id == "start")
                {
                    if (Editing || StartShowing) cards.Add(card);
                }
                else if (searching && card.TileCount == 0)
                {
                    // A card that has nothing to show is not shown while something is being
                    // looked for.
                }
                else
                {
                    cards.Add(card);
                }
            }
            return cards;
        }

        /// <summary>
        /// How many tiles the cards hold, the steps card aside.
        /// </summary>
        public int MatchCount(IEnumerable<WelcomeCard> cards)
        {
            return cards.Where(c => c.Id != "start").Sum(c => c.TileCount);
        }

        private WelcomeCard CardFor(string id)
        {
            var card = new WelcomeCard { Id = id, Title = WelcomeCards.TitleOf(id), Caption = WelcomeCards.CaptionOf(id) };
            switch (id)
            {
                case "favorites": FillFavorites(card); break;
                case "channels": FillChannels(card); break;
                case "strategies": FillStrategies(card); break;
                case "windows": FillWindows(card); break;
                case "help": FillHelp(card); break;
                case "start":
                    // This sets the steps card's status before the shared line below sets it again
                    // from the same source.
                    card.Status = _status.TryGetValue(id, out var st) ? st : "";
                    break;
                default: return null;
            }
            card.Status = _status.TryGetValue(id, out var s) ? s : "";
            // A card with no tiles shows its status in place of the stock empty text; a card with
            // tiles keeps an empty Empty.
            card.Empty = (card.TileCount == 0 && card.Status != "") ? card.Status : EmptyText(id, card);
            return card;
        }

        /// <summary>
        /// The words a card shows when it has nothing in it.
        /// </summary>
        private string EmptyText(string id, WelcomeCard card)
        {
            // Empty text is only for a card with no tiles, and never for the steps card.
            if (card.TileCount > 0 || id == "start") return "";
            if (Searching) return "Nothing here matches.";

            switch (id)
            {
                case "favorites": return "Pin a channel, a strategy or a window with its star, or add a link of your own. They collect here.";
                case "channels": return "No channels yet.";
                case "strategies": return "No strategies yet.";
                case "windows": return "No windows to open from here.";
                default: return "";
            }
        }

        /// <summary>
        /// Whether a tile is shown: a hidden one only while editing, and while searching
        /// only one that matches. Sets the tile's hidden and favorite flags on the way.
        /// </summary>
        private bool Shown(WelcomeTile tile)
        {
            // The flags are written onto the tile before the hidden check, so tiles shown while
            // editing carry them.
            tile.IsHidden = _store.IsHidden(tile.Id);
            tile.IsFavorite = _store.IsFavorite(tile.Id);

            if (tile.IsHidden && !Editing) return false;
            // ClassicSearch.Matches gets the raw Filter, while Searching reads Filter with null
            // taken as empty.
            return !Searching || ClassicSearch.Matches(Filter, tile.SearchTexts);
        }

        private static WelcomeShelf Shelf(List<WelcomeShelf> shelves, string title)
        {
            // Shelves are matched by exact title, so picks and catalogue entries naming the same
            // shelf share it; shelf order is the order each title is first met.
            var shelf = shelves.FirstOrDefault(s => s.Title == title);
            if (shelf == null)
            {
                shelf = new WelcomeShelf { Title = title };
                shelves.Add(shelf);
            }
            return shelf;
        }

        private void Add(WelcomeCard card, string shelfTitle, WelcomeTile tile)
        {
            // ChannelTile and the other tile builders return null for bad input, so null is
            // dropped here along with tiles that cannot open or are not shown.
            if (tile == null || !tile.CanOpen || !Shown(tile)) return;
            // A host command is checked only when a HostCommandAvailable callback is set; without
            // one every host tile is kept.
            if (tile.Open.Kind == WelcomeActionKind.Host && HostCommandAvailable != null && !HostCommandAvailable(tile.Open.Arg)) return;
            Shelf(card.Shelves, shelfTitle).Tiles.Add(tile);
        }

        private static void Describe(WelcomeCard card)
        {
            foreach (var shelf in card.Shelves)
            {
                // For example, one tile gives "1 item" and three give "3 items".
                shelf.Caption = shelf.Tiles.Count == 1 ? "1 item" : shelf.Tiles.Count + " items";
            }
        }

        // ---- Favorites --------------------------------------------------------

        /// <summary>
        /// The favorites card: everything the user has pinned, on the Pinned shelf.
        /// </summary>
        private void FillFavorites(WelcomeCard card)
        {
            foreach (var saved in _store.Favorites)
            {
                // Favorites are copied so the flags set below never change the stored ones.
                var tile = saved.Copy();
                tile.IsFavorite = true;
                tile.IsOwn = saved.IsOwn;

                // A pinned channel's on-state is looked up live by stripping the "channel:"
                // prefix, for example "channel:abc" is checked as "abc".
                if (tile.Kind == WelcomeKind.Channel && tile.Id.StartsWith("channel:", StringComparison.Ordinal))
                {
                    tile.IsOn = _onChannels.Contains(tile.Id.Substring("channel:".Length));
                }

                // Favorites skip Add, so a pinned tile is shown even when it is hidden, cannot
                // open, or names a host command the host cannot run; only the search filters them.
                if (Searching && !ClassicSearch.Matches(Filter, tile.SearchTexts)) continue;
                Shelf(card.Shelves, PinnedShelf).Tiles.Add(tile);
            }
        }

        // ---- Channels ---------------------------------------------------------

        private void FillChannels(WelcomeCard card)
        {
            foreach (var item in _ownChannels)
            {
                Add(card, MyChannelsShelf, ChannelTile(item, _onChannels.Contains(item.Id)));
            }

            foreach (var item in _channels)
            {
                Add(card, ChannelsShelf, ChannelTile(item, _onChannels.Contains(item.Id)));
            }
            Describe(card);
        }

        /// <summary>
        /// A bar item as a Welcome tile, with the id "channel:" + the item's id.
        /// </summary>
        public static WelcomeTile ChannelTile(ChannelBarV2.ChannelItem item, bool on)
        {
            // A tile needs an id and a command; without them there is nothing to open or pin, so
            // null is returned and Add drops it.
            if (item == null || item.Command == null || string.IsNullOrEmpty(item.Id)) return null;
            var open = WelcomeAction.None;

            switch (item.Command.Kind)
            {
                case ChannelBarV2.ChannelCommandKind.Cloud:
                    open = WelcomeAction.Cloud(item.Command.Code, item.Command.UseCase);
                    break;
                case ChannelBarV2.ChannelCommandKind.Link:
                    // A link that is not a web address gets no action, and the tile is then
                    // dropped by Add's CanOpen check.
                    var r = ChannelBarV2.ChannelLauncher.IsWebAddress(item.Command.Url) ? WelcomeAction.Link(item.Command.Url) : WelcomeAction.None;
                    open = r;
                    break;
                default:
                    // A custom command that loads from the cloud is handed to the host.
                    if ((item.Command.Raw ?? "").StartsWith("tipro:loadcloud", StringComparison.OrdinalIgnoreCase)) open = WelcomeAction.Host("load-cloud");
                    break;
            }

            return new WelcomeTile
            {
                Id = "channel:" + item.Id,
                Title = item.Title,
                Note = item.Tip ?? "",
                Kind = WelcomeKind.Channel,
                ImageUrl = item.ImageUrl ?? "",
                ArtDark = item.ArtDark ?? "",
                ArtLight = item.ArtLight ?? "",
                ChannelKind = item.Kind ?? "",
                ChannelIconName = item.IconName ?? "",
                ChannelHue = item.Hue,
                Open = open,
                IsOn = on,
                IsOwn = item.IsOwn,
            };
        }

        // ---- Strategies ------------------------------------------------------

        private bool KindShown(string kind)
        {
            return string.IsNullOrEmpty(StrategyKind)
                || string.Equals(kind, StrategyKind, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The kinds of strategy the picks and the catalogue hold, each once: alerts, top
        /// lists and multi-strategies first, the rest after them.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> StrategyKinds()
        {
            var kinds = new System.Collections.Generic.List<string>();
            foreach (var kind in _picks.Select(p => p.Kind).Concat(_catalog.Strategies.Select(s => s.Kind)))
            {
                // Each kind is kept once, in the order it is first seen, with picks before the
                // catalogue; the check is case-sensitive.
                if (!string.IsNullOrEmpty(kind) && !kinds.Contains(kind)) kinds.Add(kind);
            }
            var order = new[] { "alert", "toplist", "multistrategy" };
            // Kinds in order come first in that order; every other kind ranks order.Length, and
            // OrderBy is stable, so they keep their first-seen order after them.
            return kinds.OrderBy(k => System.Array.IndexOf(order, k) < 0 ? order.Length : System.Array.IndexOf(order, k)).ToList();
        }

        /// <summary>What a kind of strategy is called. A kind the client does not know is shown
        /// as it is handed.</summary>
        public static string KindName(string kind)
        {
            switch (kind)
            {
                case "alert": return "Alerts";
                case "toplist": return "Top lists";
                case "multistrategy": return "Multi-Strategy";
                default: return kind ?? "";
            }
        }

        private void FillStrategies(WelcomeCard card)
        {
            // A pick with a blank shelf goes on PicksShelf, matching the Shelf its tile records.
            foreach (var pick in _picks.Where(p => KindShown(p.Kind))) Add(card, string.IsNullOrWhiteSpace(pick.Shelf) ? PicksShelf : pick.Shelf, PickTile(pick, _today));
            // Catalogue entries are shelved by Folder, with "" going to "Ready-made", though the
            // tile records FolderName as its Shelf.
            foreach (var entry in _catalog.Strategies.Where(e => KindShown(e.Kind))) Add(card, entry.Folder == "" ? "Ready-made" : entry.Folder, StrategyTile(entry, _today));
            Describe(card);
        }

        /// <summary>One of the host's own strategy picks, as Welcome shows it.</summary>
        public static WelcomeTile PickTile(StrategyPick pick, DateTime today)
        {
            if (pick == null) return null;
            // Whole days are counted, so with NewDays 7 a pick added on the 1st is still New on
            // the 8th and not on the 9th; a future date also counts as New.
            bool isNew = pick.Added.HasValue && (today.Date - pick.Added.Value.Date).TotalDays <= NewDays;
            return new WelcomeTile
            {
                Id = "pick:" + pick.Id,
                Title = pick.Title,
                Note = pick.Note ?? "",
                Detail = pick.Note ?? "",
                Kind = WelcomeKind.Strategy,
                Shelf = string.IsNullOrWhiteSpace(pick.Shelf) ? PicksShelf : pick.Shelf,
                Folder = KindName(pick.Kind),
                Badge = isNew ? "New" : "",
                Icon = pick.Icon ?? "",
                Open = WelcomeAction.Setup(pick.Kind, pick.Config),
                Customize = WelcomeAction.Configure(pick.Kind, pick.Config),
                Added = pick.Added,
            };
        }

        public static WelcomeTile StrategyTile(StrategyEntry entry, DateTime today)
        {
            if (entry == null) return null;
            bool isNew = entry.Added.HasValue && (today.Date - entry.Added.Value.Date).TotalDays <= NewDays;
            // A cloud code wins over the setup action when both are present.
            var open = !string.IsNullOrWhiteSpace(entry.Cloud)
                ? WelcomeAction.Cloud(entry.Cloud, "")
                : WelcomeAction.Setup(entry.Kind, entry.Config);

            return new WelcomeTile
            {
                Id = "strategy:" + entry.Id,
                Title = entry.Title,
                Note = entry.Note,
                Detail = entry.Detail,
                Kind = WelcomeKind.Strategy,
                Shelf = entry.FolderName,
                Folder = entry.Folder,
                Badge = isNew ? "New" : "",
                Icon = entry.Icon,
                Open = open,
                Customize = WelcomeAction.Configure(entry.Kind, entry.Config),
                Added = entry.Added,
            };
        }

        // ---- Windows ----------------------------------------------------------

        /// <summary>
        /// How many of the user's cloud items the Windows card shows while not searching.
        /// </summary>
        public const int CloudShown = 12;

        private void FillWindows(WelcomeCard card)
        {
            foreach (var type in _windowTypes) Add(card, type.Group, WindowTile(type));
            foreach (var shared in _catalog.Windows) Add(card, string.IsNullOrWhiteSpace(shared.Shelf) ? SharedShelf : shared.Shelf, SharedTile(shared));
            var shownCount = 0;
            // Newest first; items with no date sort last as DateTime.MinValue.
            foreach (var item in _cloud.OrderByDescending(i => i.Created ?? DateTime.MinValue))
            {
                // The cap counts only tiles actually shown, so hidden items do not use up the 12
                // places; while searching every match is listed.
                if (!Searching && shownCount >= CloudShown) break;
                var tile = CloudTile(item);
                if (!Shown(tile)) continue;
                Shelf(card.Shelves, MyWindowsShelf).Tiles.Add(tile);
                shownCount++;
            }
            // The "All N" tile is added when the total exceeds the cap, even if hidden items left
            // fewer than 12 shown, and N counts every item, hidden ones included.
            if (!Searching && _cloud.Count > CloudShown)
            {
                Shelf(card.Shelves, MyWindowsShelf).Tiles.Add(new WelcomeTile
                {
                    Id = "window:load-cloud",
                    Title = "All " + _cloud.Count + " in my cloud",
                        Note = "Open Load from Cloud",
                        Kind = WelcomeKind.Cloud,
                        Icon = ChannelIcon.More.ToString(),
                        Open = WelcomeAction.Host("load-cloud"),
                });
            }
            Describe(card);
        }

        /// <summary>
        /// A window type as a tile that opens a window of that type.
        /// </summary>
        public static WelcomeTile WindowTile(WindowTypeInfo type)
        {
            if (type == null) return null;
            return new WelcomeTile
            {
                Id = "window:" + type.Id,
                Title = type.Title,
                Note = type.Note ?? "",
                Detail = type.Detail ?? "",
                Kind = WelcomeKind.Window,
                Shelf = type.Group ?? "",
                Icon = type.Icon.ToString(),
                Open = WelcomeAction.WindowType(type.Id)
            };
        }

        public static WelcomeTile SharedTile(SharedWindowEntry shared)
        {
            if (shared == null) return null;
            return new WelcomeTile
            {
                Id = "shared:" + shared.Id,
                Title = shared.Title,
                Note = shared.Note,
                Detail = shared.Detail,
                Kind = WelcomeKind.Cloud,
                Shelf = string.IsNullOrWhiteSpace(shared.Shelf) ? SharedShelf : shared.Shelf,
                Icon = shared.Icon,
                Open = !string.IsNullOrWhiteSpace(shared.Cloud)
                                        ? WelcomeAction.Cloud(shared.Cloud, "")
                                        : WelcomeAction.Link(shared.Url)
            };
        }

        public static WelcomeTile CloudTile(LoadFromCloudV2.CloudItem item)
        {
            if (item == null) return null;
            // A count of one or less is left out of the note; the date is formatted with the
            // invariant culture so "MMM d" reads the same in any locale, for example "Saved Mar
            // 4".
            string count = item.WindowCount <= 1 ? "" : item.WindowCount + " windows", saved = item.Created.HasValue ? "Saved " + item.Created.Value.ToString("MMM d", System.Globalization.CultureInfo.InvariantCulture) : "";
            return new WelcomeTile
            {
                Id = "cloud:" + item.Id,
                Title = item.Title,
                Note = string.Join(" · ", new[] { item.TypeName, count, saved }.Where(p => !string.IsNullOrEmpty(p))),
                Detail = item.Description ?? "",
                Kind = WelcomeKind.Cloud,
                Shelf = MyWindowsShelf,
                Icon = ChannelIcons.For(item.Title, item.TypeName, null).ToString(),
                Open = WelcomeAction.CloudItem(item.Id, item.Title)
            };
        }

        // ---- Get help ---------------------------------------------------------

        private void FillHelp(WelcomeCard card)
        {
            Add(card, HelpShelf, new WelcomeTile
            {
                Id = "help:ask",
                Title = "Ask the assistant",
                Note = "Questions about the platform, in plain words",
                Kind = WelcomeKind.Help,
                Icon = ChannelIcon.Sparkle.ToString(),
                Detail = "The assistant answers questions about how CyleNia works, and builds the window for what you describe.",
                Open = WelcomeAction.Assistant("What can I do with CyleNia?")
            });

            Add(card, HelpShelf, new WelcomeTile { Id = "help:support", Title = "Contact support", Note = "Reach the CyleNia team", Kind = WelcomeKind.Help, Icon = ChannelIcon.Heart.ToString(), Open = WelcomeAction.Host("contact-support") });

            Add(card, HelpShelf, new WelcomeTile
            {
                Id = "help:updates",
                Title = "Check for updates",
                Note = "See whether a newer version is out",
                Kind = WelcomeKind.Help,
                Icon = ChannelIcon.Reversal.ToString(),
                Open = WelcomeAction.Host("check-for-updates")
            });

            Add(card, HelpShelf, new WelcomeTile
            {
                Id = "help:about",
                Title = "About CyleNia",
                Note = "Version and credits",
                Kind = WelcomeKind.Help,
                Icon = ChannelIcon.News.ToString(),
                Open = WelcomeAction.Host("about")
            });

            // The host's help entries, or the built-in videos when it has none.
            var entries = _catalog.Help.Count > 0 ? _catalog.Help.AsEnumerable() : WelcomeContent.Videos;
            // Any kind other than "video" goes to the Pages shelf.
            foreach (var entry in entries) Add(card, entry.Kind == "video" ? VideosShelf : PagesShelf, HelpTile(entry));

            Describe(card);
        }

        public static WelcomeTile HelpTile(HelpEntry entry)
        {
            if (entry == null) return null;
            return new WelcomeTile
            {
                Id = "help:" + entry.Id,
                Title = entry.Title,
                // The page tile says what the link is; the video tile names the service it is on.
                Note = entry.Note != "" ? entry.Note : (entry.Kind == "video" ? "Watch on YouTube" : "Opens in your browser"),
                Kind = WelcomeKind.Help,
                Shelf = entry.Kind == "video" ? VideosShelf : PagesShelf,
                Icon = (entry.Kind == "video" ? ChannelIcon.Video : ChannelIcon.Book).ToString(),
                Open = ChannelBarV2.ChannelLauncher.IsWebAddress(entry.Url) ? WelcomeAction.Link(entry.Url) : WelcomeAction.None
            };
        }
    }
}
