using System;

namespace CyleNia.TIProGUI.WelcomeV2
{
    /// <summary>
    /// One thing a tile can be told to do.
    /// </summary>
    public sealed class WelcomeAction : IEquatable<WelcomeAction>
    {
        // Codes a Cloud action can carry as its Arg.

        public const string LoadCloud = "load-cloud";

        public const string ContactSupport = "contact-support";

        public const string About = "about";

        public const string CheckForUpdates = "check-for-updates";

        /// <summary>The action that does nothing.</summary>
        public static readonly WelcomeAction None = new WelcomeAction(WelcomeActionKind.None, "", "");

        /// <summary>What this does.</summary>
        public WelcomeActionKind Kind { get; }

        /// <summary>The action's main argument.</summary>
        public string Arg { get; }

        /// <summary>The action's second argument.</summary>
        public string Arg2 { get; }

        private WelcomeAction(WelcomeActionKind kind, string arg, string arg2)
        {
            Kind = kind;
            // Null arguments become empty strings, so Equals, GetHashCode and ToString never meet
            // null.
            Arg = arg ?? "";
            Arg2 = arg2 ?? "";
        }

        /// <summary>A named local action.</summary>
        public static WelcomeAction Cloud(string code, string useCase = "")
        {
            // A blank or whitespace code gives None, never a Cloud action without a code; the code
            // is trimmed, the use case is kept as given.
            return string.IsNullOrWhiteSpace(code) ? None : new WelcomeAction(WelcomeActionKind.Cloud, code.Trim(), useCase);
        }

        /// <summary>One cloud item, opened by its id.</summary>
        public static WelcomeAction CloudItem(string id, string name = "")
        {
            return string.IsNullOrWhiteSpace(id) ? None : new WelcomeAction(WelcomeActionKind.CloudItem, id.Trim(), name);
        }

        /// <summary>A web address.</summary>
        public static WelcomeAction Link(string url)
        {
            return string.IsNullOrWhiteSpace(url) ? None : new WelcomeAction(WelcomeActionKind.Link, url.Trim(), "");
        }

        /// <summary>Open an alert or TopList from a config file (kind alert or toplist; config is the file name).</summary>
        public static WelcomeAction Setup(string kind, string config)
        {
            // A leading "noconfig/" marker is not part of the file name.
            config = WithoutNoConfig(config);

            // The kind is stored lower case, so Setup("TopList", " noconfig/a.ini ") gives Arg
            // "toplist" and Arg2 "a.ini". A config that is only a marker ends up empty and gives
            // None.
            return IsSetupKind(kind) && config != "" ? new WelcomeAction(WelcomeActionKind.Setup, kind.ToLowerInvariant(), config) : None;
        }

        /// <summary>Configure an alert or TopList from a config file (kind alert or toplist; config is the file name).</summary>
        public static WelcomeAction Configure(string kind, string config)
        {
            config = WithoutNoConfig(config);
            return IsSetupKind(kind) && config != "" ? new WelcomeAction(WelcomeActionKind.Configure, kind.ToLowerInvariant(), config) : None;
        }

        /// <summary>
        /// The config name, trimmed, with any leading "noconfig/" markers removed.
        /// </summary>
        /// <param name="config">a config name that can carry an optional noconfig marker</param>
        /// <returns>the file name to open, never null</returns>
        public static string WithoutNoConfig(string config)
        {
            const string NoConfig = "noconfig/";
            string result = (config ?? "").Trim();
            // Loops so repeated markers all go, in any case and with spaces between: " NoConfig/
            // noconfig/a " gives "a".
            while (result.StartsWith(NoConfig, System.StringComparison.OrdinalIgnoreCase))
            {
                result = result.Substring(NoConfig.Length).Trim();
            }

            return result;
        }

        /// <summary>Open a window by its type name.</summary>
        public static WelcomeAction WindowType(string id)
        {
            return string.IsNullOrWhiteSpace(id) ? None : new WelcomeAction(WelcomeActionKind.WindowType, id.Trim(), "");
        }

        /// <summary>Ask the Assistant a question.</summary>
        public static WelcomeAction Assistant(string question)
        {
            return string.IsNullOrWhiteSpace(question) ? None : new WelcomeAction(WelcomeActionKind.Assistant, question.Trim(), "");
        }

        /// <summary>A command run through the host.</summary>
        public static WelcomeAction Host(string command)
        {
            return string.IsNullOrWhiteSpace(command) ? None : new WelcomeAction(WelcomeActionKind.Host, command.Trim(), "");
        }

        /// <summary>Reads a (kind, arg, arg2) trio and maps the kind string to a kind; an unknown string is None.</summary>
        /// <param name="kind">the kind as a string (any case); anything but this enum's names is None</param>
        /// <param name="arg">the kind's own argument, where it needs one</param>
        /// <param name="arg2">the kind's second argument, where it needs one</param>
        /// <returns>the action the trio names, or None</returns>
        public static WelcomeAction From(string kind, string arg, string arg2)
        {
            // Matching ignores case. A number string also parses; one that is not a named kind
            // falls to default and gives None, as does "None".
            if (!Enum.TryParse<WelcomeActionKind>(kind ?? "", true, out WelcomeActionKind k))
            {
                return None;
            }

            switch (k)
            {
                // Each kind goes through its own factory, so blank arguments and setup kinds other
                // than alert or toplist still give None.
                case WelcomeActionKind.Cloud:
                    return Cloud(arg, arg2);
                case WelcomeActionKind.CloudItem:
                    return CloudItem(arg, arg2);
                case WelcomeActionKind.Link:
                    return Link(arg);
                // For Setup and Configure, arg is the kind (alert or toplist) and arg2 the config
                // file name.
                case WelcomeActionKind.Setup:
                    return Setup(arg, arg2);
                case WelcomeActionKind.Configure:
                    return Configure(arg, arg2);
                case WelcomeActionKind.WindowType:
                    return WindowType(arg);
                case WelcomeActionKind.Assistant:
                    return Assistant(arg);
                case WelcomeActionKind.Host:
                    return Host(arg);
                default:
                    return None;
            }
        }

        private static bool IsSetupKind(string kind)
        {
            return string.Equals(kind, "alert", System.StringComparison.OrdinalIgnoreCase) || string.Equals(kind, "toplist", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when this does nothing.
        /// </summary>
        public bool IsNone => Kind == WelcomeActionKind.None;

        /// <summary>
        /// Same action and the same arguments is the same.
        /// </summary>
        public bool Equals(WelcomeAction other)
        {
            // Ordinal comparison; the factories trim arguments first, so surrounding spaces never
            // make two actions differ.
            return other != null && Kind == other.Kind && Arg == other.Arg && Arg2 == other.Arg2;
        }

        public override bool Equals(object obj) { return Equals(obj as WelcomeAction); }
        /// <summary>
        /// Arg2 is left out of the hash; equal actions still hash alike, since Equals needs the
        /// same Kind and Arg.
        /// </summary>
        public override int GetHashCode() { return Kind.GetHashCode() * 397 ^ Arg.GetHashCode(); }
        /// <summary>
        /// An action with no Arg prints only its kind, so None prints "None".
        /// </summary>
        public override string ToString() { return Kind + (Arg == "" ? "" : " " + Arg); }
    }

    /// <summary>
    /// One tile on the welcome page. <see cref="Copy"/> takes a private copy, which is what an edit
    /// is made on.
    /// </summary>
    public sealed class WelcomeTile
    {
        /// <summary>A stable id.</summary>
        public string Id { get; set; } = "";

        /// <summary>The title on the tile.</summary>
        public string Title { get; set; } = "";

        /// <summary>The text under the title.</summary>
        public string Note { get; set; } = "";

        /// <summary>An optional smaller line under the note.</summary>
        public string Detail { get; set; } = "";

        /// <summary>What kind of tile this is.</summary>
        public WelcomeKind Kind { get; set; }

        /// <summary>The shelf it sits on.</summary>
        public string Shelf { get; set; } = "";

        /// <summary>The folder it sits in.</summary>
        public string Folder { get; set; } = "";

        /// <summary>A short badge text (for example "New"), empty for none.</summary>
        public string Badge { get; set; } = "";

        /// <summary>An image address, empty for none.</summary>
        public string ImageUrl { get; set; } = "";

        /// <summary>A built-in icon name, empty for none.</summary>
        public string Icon { get; set; } = "";

        /// <summary>The tile's colour on a dark background.</summary>
        public string ArtDark { get; set; } = "";

        /// <summary>The tile's colour on a light background.</summary>
        public string ArtLight { get; set; } = "";

        /// <summary>The channel kind for a tile from the cloud.</summary>
        public string ChannelKind { get; set; } = "";

        /// <summary>The channel icon's name.</summary>
        public string ChannelIconName { get; set; } = "";

        /// <summary>The tile's colour as a hue, or nothing.</summary>
        public int? ChannelHue { get; set; }

        /// <summary>What it opens.</summary>
        public WelcomeAction Open { get; set; } = WelcomeAction.None;

        /// <summary>A second action.</summary>
        public WelcomeAction Customize { get; set; } = WelcomeAction.None;

        /// <summary>True for a window that is already open; the caller keeps this up to date.</summary>
        public bool IsOn { get; set; }

        /// <summary>True for a favorite.</summary>
        public bool IsFavorite { get; set; }

        /// <summary>True for a hidden tile.</summary>
        public bool IsHidden { get; set; }

        /// <summary>True for a tile the user added themselves.</summary>
        public bool IsOwn { get; set; }

        /// <summary>When this tile was added, or nothing.</summary>
        public DateTime? Added { get; set; }

        /// <summary>
        /// True when there is something to do with a click.
        /// </summary>
        public bool CanOpen => !Open.IsNone;

        /// <summary>
        /// The texts a free-text search is matched against.
        /// </summary>
        public string[] SearchTexts => new[] { Title, Note, Detail, Shelf, Folder };

        /// <summary>
        /// A copy that can be changed without the original changing.
        /// </summary>
        public WelcomeTile Copy()
        {
            // Open and Customize are shared, not copied; WelcomeAction has only getters, so the
            // copy cannot change them. IsOn starts false and is left for the caller to set.
            return new WelcomeTile
            {
                Id = Id,
                Title = Title,
                Note = Note,
                Detail = Detail,
                Kind = Kind,
                Shelf = Shelf,
                Folder = Folder,
                Badge = Badge,
                ImageUrl = ImageUrl,
                Icon = Icon,
                ArtDark = ArtDark,
                ArtLight = ArtLight,
                ChannelKind = ChannelKind,
                ChannelIconName = ChannelIconName,
                ChannelHue = ChannelHue,
                Open = Open,
                Customize = Customize,
                IsOn = false,
                IsFavorite = IsFavorite,
                IsOwn = IsOwn,
                Added = Added,
            };
        }
        public override string ToString() { return Id + " (" + Title + ") " + Open; }
    }

    // ------------------------------------------------------------------
    // Strategies, shared windows and help pages.
    // ------------------------------------------------------------------

    /// <summary>
    /// One strategy in the catalogue.
    /// </summary>
    public sealed class StrategyEntry
    {
        /// <summary>
        /// The Kind of a Multi-Strategy file.
        /// </summary>
        public const string MultiStrategyKind = "multistrategy";

        /// <summary>
        /// The separator between the levels of a folder path.
        /// </summary>
        public const string Separator = " › ";

        /// <summary>The strategy's id.</summary>
        public string Id { get; set; } = "";

        /// <summary>"alert", "toplist" or <see cref="MultiStrategyKind"/>.</summary>
        public string Kind { get; set; } = "";

        /// <summary>The strategy's full title.</summary>
        public string Title { get; set; } = "";

        /// <summary>The group it belongs to.</summary>
        public string Folder { get; set; } = "";

        /// <summary>A short note.</summary>
        public string Note { get; set; } = "";

        /// <summary>Extra detail; empty when there is none.</summary>
        public string Detail { get; set; } = "";

        /// <summary>The cloud address it opens; empty for none.</summary>
        public string Cloud { get; set; } = "";

        /// <summary>The config file it opens; empty for none.</summary>
        public string Config { get; set; } = "";

        /// <summary>A built-in icon name, or empty.</summary>
        public string Icon { get; set; } = "";

        /// <summary>When it was added, or nothing.</summary>
        public System.DateTime? Added { get; set; }

        /// <summary>The last level of the folder path.</summary>
        public string FolderName
        {
            get
            {
                // Ordinal search for the last separator: "Momentum › Gaps › Up" gives "Up"; a
                // folder with no separator is returned whole.
                int lastSeparator = Folder.LastIndexOf(Separator, StringComparison.Ordinal);
                return lastSeparator < 0 ? Folder : Folder.Substring(lastSeparator + Separator.Length);
            }
        }

        /// <summary>True when it has a cloud address, or is an alert or TopList with a config file.</summary>
        public bool CanOpen
        {
            get
            {
                // Kind is compared exactly, so only lower-case "alert" or "toplist" counts with a
                // config; any kind, multistrategy included, opens with a cloud address.
                return !string.IsNullOrWhiteSpace(Cloud) || ((Kind == "alert" || Kind == "toplist") && !string.IsNullOrWhiteSpace(Config));
            }
        }
    }

    /// <summary>
    /// One shared window.
    /// </summary>
    public sealed class SharedWindowEntry
    {
        /// <summary>The window's id.</summary>
        public string Id { get; set; } = "";

        /// <summary>The window's full title.</summary>
        public string Title { get; set; } = "";

        /// <summary>A short note.</summary>
        public string Note { get; set; } = "";

        /// <summary>Extra detail; empty when there is none.</summary>
        public string Detail { get; set; } = "";

        /// <summary>The shelf it sits on.</summary>
        public string Shelf { get; set; } = "";

        /// <summary>The cloud address it opens; empty for none.</summary>
        public string Cloud { get; set; } = "";

        /// <summary>A web address it is fetched from; empty for none.</summary>
        public string Url { get; set; } = "";

        /// <summary>A built-in icon name, or empty.</summary>
        public string Icon { get; set; } = "";

        /// <summary>
        /// True when it has a cloud address or a web address.
        /// </summary>
        public bool CanOpen
        {
            get
            {
                // An address that is only whitespace counts as none.
                return !string.IsNullOrWhiteSpace(Cloud) || !string.IsNullOrWhiteSpace(Url);
            }
        }
    }

    /// <summary>
    /// One page of help.
    /// </summary>
    public sealed class HelpEntry
    {
        /// <summary>The page's id.</summary>
        public string Id { get; set; } = "";

        /// <summary>The page's title.</summary>
        public string Title { get; set; } = "";

        /// <summary>A short note.</summary>
        public string Note { get; set; } = "";

        /// <summary>The documentation page's address.</summary>
        public string Url { get; set; } = "";

        /// <summary>What kind of page this is; "page" by default.</summary>
        public string Kind { get; set; } = "page";
    }
}
