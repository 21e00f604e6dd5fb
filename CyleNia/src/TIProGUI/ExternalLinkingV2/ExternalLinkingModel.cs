using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI.ExternalLinkingV2
{
    // ------------------------------------------------------------------ The rules it can choose between

    /// <summary>
    /// One program a symbol can be typed into: a symbol-entry rule with its two settings.
    /// </summary>
    public sealed class LinkRule
    {
        public LinkRule(string id, string name, bool alternateMethod, bool beginningCutoff)
        {
            // Null id and name become empty strings so lookups and equality checks never meet
            // null.
            Id = id ?? "";
            Name = name ?? "";
            AlternateMethod = alternateMethod;
            BeginningCutoff = beginningCutoff;
        }

        /// <summary>The rule's stable identifier.</summary>
        public string Id { get; }

        public string Name { get; }

        public bool AlternateMethod { get; }

        public bool BeginningCutoff { get; }

        /// <summary>True for the programs that are not reached through a window at all.</summary>
        public bool UsesApi => LinkRuleBook.IsApi(Id);

        /// <summary>True for the rule that does nothing.</summary>
        public bool IsNone => Id == LinkRuleBook.NoneId;

        public override string ToString() => Name;
    }

    /// <summary>
    /// The set of programs this application can send symbols to.
    /// </summary>
    public sealed class LinkRuleBook
    {
        /// <summary>The rule that does nothing; the default for a link made from nothing.</summary>
        public const string NoneId = "NONE";

        private readonly List<LinkRule> _rules;

        public LinkRuleBook(IEnumerable<LinkRule> rules)
        {
            // A null list gives an empty book; the list is copied so later changes to the caller's
            // sequence do not reach it.
            _rules = (rules ?? Enumerable.Empty<LinkRule>()).ToList();
        }

        /// <summary>
        /// Every symbol-entry rule read from the symbol translation groups of the application's configuration.
        /// </summary>
        public static LinkRuleBook FromConfig(List<XmlNode> appConfig)
        {
            var rules = new List<LinkRule>();
            // Without a configuration the book is empty, and Default is then null.
            if (appConfig != null)
            {
                var table = XmlHelper.Node(appConfig, "SYMBOL_TRANSLATION");
                var groups = XmlHelper.Node(table, "SYMBOL_GROUPS");
                foreach (XmlElement group in XmlHelper.Enum(groups))
                    rules.Add(new LinkRule(
                        XmlHelper.Property(group, "NAME", ""),
                        XmlHelper.Property(group, "TEXT", ""),
                        XmlHelper.Property(group, "ALT_METHOD_CHECKED", 0) == 1,
                        XmlHelper.Property(group, "CUTOFF_CHECKED", 0) == 1));
            }
            return new LinkRuleBook(rules);
        }

        /// <summary>
        /// These two ids are the programs reached through their interface, not a window; every
        /// other id needs one.
        /// </summary>
        public static bool IsApi(string ruleId) => ruleId == "IB" || ruleId == "IBP";

        /// <summary>Every rule, in the order they were read.</summary>
        public IReadOnlyList<LinkRule> Rules => _rules;

        /// <summary>
        /// With duplicate names or ids the first rule in read order wins.
        /// </summary>
        public LinkRule ByName(string name) => _rules.FirstOrDefault(r => r.Name == name);

        public LinkRule ById(string id) => _rules.FirstOrDefault(r => r.Id == id);

        /// <summary>The new-link rule: "None", where the list has one, the first rule otherwise.</summary>
        public LinkRule Default => ById(NoneId) ?? _rules.FirstOrDefault();

        /// <summary>
        /// The rules the <i>Program</i> box should still offer while the user has typed this much. Nothing
        /// typed offers every rule.
        /// </summary>
        public IReadOnlyList<LinkRule> Matching(string typed)
        {
            var words = (typed ?? "").Trim();
            // Blank or whitespace-only text offers the whole list, not an empty one.
            if (words.Length == 0) return _rules;

            return _rules.Where(r => CyleNia.TIProGUI.ModernConfig.ClassicSearch.MatchesOrContains(words, new[] { r.Name })).ToList();
        }
    }

    // ------------------------------------------------------------------ What one panel row says

    /// <summary>A link being made or changed, before it has a place in the list.</summary>
    /// <remarks>
    /// It holds the window, the point clicked in it, the rule, and the two checkboxes. It works from a
    /// <see cref="LinkRuleBook"/> the caller has read and asks nothing of the screen.
    /// </remarks>
    public sealed class LinkDraft
    {
        private readonly LinkRuleBook _book;

        public LinkDraft(LinkRuleBook book, ExternalLink existing = null)
        {
            _book = book ?? throw new ArgumentNullException(nameof(book));
            if (existing == null)
            {
                // A new draft starts with no window and both checkboxes off, whatever the default
                // rule's own answers are.
                Rule = _book.Default;
                return;
            }

            Target = existing.TargetHandle;
            ClickPoint = existing.Point;
            // Two ways of finding the rule: by its name first, then by its id.
            Rule = _book.ByName(existing.Rule) ?? _book.ById(existing.RuleId) ?? _book.Default;
            AlternateMethod = existing.UseAlternateMethod;
            BeginningCutoff = existing.BeginningIsCutoff;
        }

        /// <summary>The window the link keeps sending to. <c>IntPtr.Zero</c> until one has been chosen.</summary>
        public IntPtr Target { get; private set; }

        /// <summary>Where in that window the click lands, if it does.</summary>
        public System.Drawing.Point? ClickPoint { get; private set; }

        public LinkRule Rule { get; private set; }

        public bool AlternateMethod { get; set; }

        public bool BeginningCutoff { get; set; }

        /// <summary>True once a window has been picked. Distinct from <see cref="NeedsWindow"/>, which is about the program rather than this link.</summary>
        public bool HasTarget => Target != IntPtr.Zero;

        /// <summary>True when the rule is reached through a window the user must still point at.</summary>
        public bool NeedsWindow => Rule == null || !Rule.UsesApi;

        /// <summary>True when <see cref="ToLink"/> will succeed.</summary>
        public bool CanSave => Rule != null && (HasTarget || !NeedsWindow);

        /// <summary>Takes a window and the point dropped on it.</summary>
        public void PickWindow(IntPtr window, System.Drawing.Point clientPoint)
        {
            Target = window;
            ClickPoint = clientPoint;
        }

        /// <summary>
        /// Picks a rule. A rule other than "None" also sets the two checkboxes to its own answers.
        /// </summary>
        public void ChooseRule(LinkRule rule)
        {
            if (rule == null) throw new ArgumentNullException(nameof(rule));
            Rule = rule;
            // Choosing "None" keeps whatever checkboxes are already set, so they are not reset by
            // it.
            if (!rule.IsNone)
            {
                AlternateMethod = rule.AlternateMethod;
                BeginningCutoff = rule.BeginningCutoff;
            }
        }

        /// <summary>
        /// The link this draft describes, switched on.
        /// </summary>
        public ExternalLink ToLink()
        {
            // An API rule saves with no window, so its link keeps TargetHandle zero and ClickPoint
            // null.
            if (!CanSave)
                throw new InvalidOperationException("The link has no window yet.");

            // Stores both name and id so a later draft can find the rule again if either one
            // changes.
            return new ExternalLink
            {
                TargetHandle = Target,
                Point = ClickPoint,
                Rule = Rule.Name,
                RuleId = Rule.Id,
                UseAlternateMethod = AlternateMethod,
                BeginningIsCutoff = BeginningCutoff,
                Enabled = true
            };
        }
    }

    // ------------------------------------------------------------------ The words the panel shows

    public static class ExternalLinkText
    {
        public const string Title = "External Linking";

        public const string Intro = "Every symbol you click in a CyleNia window is sent to the windows below, so a program such as your broker's platform shows the same stock.";

        public const string EmptyTitle = "No links yet";

        public const string EmptyBody = "Add a link, then drag the crosshair onto the window of the program you want to follow your clicks, and choose the program it is.";

        // External Linking says where a symbol is sent, this says which symbols it is sent to.
        public const string SurfingLabel = "Also send the symbols Idea Surfing\u2122 visits";

        public const string SurfingHint =
            "When Idea Surfing is running it moves through your windows on its own. With this on, each symbol it visits goes to the links too; with it off, only the symbols you click do.";

        public const string FindWindowInstructions = "Drag the crosshair onto the window you want to link, then let go.";

        public const string FindWindowPointing = "Move over the window to link";

        public const string NoWindowYet = "No window chosen yet";

        public const string ApiWindowName = "Trader Workstation (API)";

        public const string ApiNote = "This program is reached through its own interface, not through a window: there is nothing to point the crosshair at.";

        public const string AlternateLabel = "Use the alternate method";

        public const string AlternateHint = "Types the symbol a different way. Try it if the standard way does nothing in the program.";

        public const string RuleLabel = "Program";

        // What the list says for a window that has no title.
        public const string NoWindowName = "(No Name)";

        // ---- Status column ----

        public static string StatusText(LinkStatus status)
        {
            switch (status)
            {
                case LinkStatus.Off:
                    return "Off";
                case LinkStatus.Ready:
                    return "On";
                case LinkStatus.WindowGone:
                    return "Window not found";
                // Api and Ready read the same; IsProblem is what tells the rows apart.
                case LinkStatus.Api:
                    // An API link is on; it has no window to look for.
                    return "On";
                default:
                    return "";
            }
        }

        public static string MethodText(bool alternateMethod) => alternateMethod ? "Alternate" : "Standard";

        // ---- Whole-panel messages ----

        // The window's title; without one, the API name for an API program and "(No Name)" otherwise.
        public static string WindowName(string title, bool usesApi)
        {
            if (!string.IsNullOrWhiteSpace(title)) return title;
            return usesApi ? ApiWindowName : NoWindowName;
        }

        public static string DeleteTitle(int count) => count == 1 ? "Delete this link?" : "Delete " + count + " links?";

        public static string DeleteMessage(int count) => count == 1
            ? "Symbols will no longer be sent to it. The program itself is not touched."
            : "Symbols will no longer be sent to them. The programs themselves are not touched.";

        public static string CouldNotEnableTitle(int count) => count == 1
            ? "That link could not be switched on"
            : count + " links could not be switched on";

        public static string CouldNotEnableMessage(IEnumerable<string> windowNames)
        {
            // Listed once, since the sequence is counted and joined and may be lazy.
            var names = windowNames.ToList();
            var list = string.Join("\r\n", names.Select(n => "\u2022 " + n));
            var ones = names.Count == 1;
            return (ones ? "Its window cannot be found." : "Their windows cannot be found.") +
                   "\r\n\r\n" + list + "\r\n\r\n" +
                   "Choose Edit and drag the crosshair onto " + (ones ? "the window" : "each window") + " again.";
        }

        public static string Deleted(int count) => count == 1 ? "Link deleted" : count + " links deleted";

        public static string SwitchedOn(int count) => count == 1 ? "Link switched on" : count + " links switched on";

        public static string SwitchedOff(int count) => count == 1 ? "Link switched off" : count + " links switched off";
    }

    // ------------------------------------------------------------------ One row of the list

    /// <summary>One link as the panel's list shows it.</summary>
    public sealed class ExternalLinkRow
    {
        public ExternalLinkRow(ExternalLink link, string window, LinkStatus status)
        {
            Link = link;
            Window = window;
            // Shows the stored rule name, not the current book's name for the rule.
            Rule = link.Rule;
            Method = ExternalLinkText.MethodText(link.UseAlternateMethod);
            Status = status;
            StatusText = ExternalLinkText.StatusText(status);
        }

        /// <summary>The link itself, for the model to act on.</summary>
        public ExternalLink Link { get; }

        public string Window { get; }

        public string Rule { get; }

        public string Method { get; }

        public LinkStatus Status { get; }

        public string StatusText { get; }

        /// <summary>True while the link is going to happen, for whatever reason.</summary>
        public bool IsOn => Status == LinkStatus.Ready || Status == LinkStatus.Api;

        /// <summary>True when the link is on but can no longer happen.</summary>
        public bool IsProblem => Status == LinkStatus.WindowGone;
    }

    // ------------------------------------------------------------------ The model itself

    /// <summary>
    /// Everything the External Linking panel does, with no window under it.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item><b>Which links are there</b> - <see cref="Rows"/>, in the order the engine returns them.</item>
    /// <item><b>What a status reads</b> - <see cref="LinkStatus"/>, per link.</item>
    /// <item><b>Which buttons are on</b> - <see cref="CanEdit"/>, <see cref="CanDelete"/>, <see cref="CanEnable"/>
    ///       and <see cref="CanDisable"/>, worked out from the selection.</item>
    /// </list>
    /// <para>
    /// The engine's change notice is forwarded to whoever listens (<see cref="Changed"/>), with what survived
    /// of the selection, and <see cref="Dispose"/> takes the model off it.
    /// </para>
    /// </remarks>
    public sealed class ExternalLinkingModel : IDisposable
    {
        private readonly IExternalLinkEngine _engine;
        private bool _disposed;
        private List<ExternalLink> _selection = new List<ExternalLink>();
        private List<ExternalLinkRow> _rows = new List<ExternalLinkRow>();

        public ExternalLinkingModel(IExternalLinkEngine engine)
        {
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            // Subscribed to the engine; Dispose is what takes the model off, and without it the
            // engine keeps the model alive.
            _engine.LinksChanged += OnEngineChanged;
            Rebuild();
        }

        /// <summary>Raised whenever a panel should be redrawn.</summary>
        public event Action Changed;

        /// <summary>
        /// Raised when the rows have been rebuilt: after the engine reports a change, or on <see cref="Refresh"/>.
        /// </summary>
        public event Action RowsChanged;

        /// <summary>Something worth telling the user about, and whether it is a problem rather than something that happened.</summary>
        public event Action<string, bool> Notice;

        /// <summary>Raised when <see cref="Enable"/> could not switch on one or more links, with a title and a message.</summary>
        public event Action<string, string> CouldNotEnable;

        /// <summary>
        /// A new link is wanted. The model opens no dialog, so the view does that and hands the result
        /// back through <see cref="AddLink"/>.
        /// </summary>
        public event Action AddRequested;

        /// <summary>
        /// The selected link is wanted to change. The view hands the result back through <see cref="ReplaceLink"/>.
        /// </summary>
        public event Action<ExternalLink> EditRequested;

        public IReadOnlyList<ExternalLinkRow> Rows => _rows;

        public IReadOnlyList<ExternalLink> Selection => _selection;

        public bool HasLinks => _rows.Count > 0;

        public bool CanEdit => _selection.Count == 1;

        public bool CanDelete => _selection.Count > 0;

        public bool CanEnable => _selection.Any(l => !l.Enabled);

        public bool CanDisable => _selection.Any(l => l.Enabled);

        /// <summary>What the panel has highlighted, by the links rather than by rows, so the choice survives a refresh.</summary>
        public void SetSelection(IEnumerable<ExternalLink> links)
        {
            // Links not in the current rows are dropped, so a selection can only name links that
            // are listed.
            var chosen = (links ?? Enumerable.Empty<ExternalLink>())
                .Where(l => _rows.Any(r => ReferenceEquals(r.Link, l))).ToList();

            // An unchanged selection, compared by reference in any order, raises nothing, so a
            // view echoing its selection back does not loop.
            if (chosen.Count == _selection.Count && chosen.All(c => _selection.Any(s => ReferenceEquals(s, c)))) return;

            _selection = chosen;
            RaiseChanged();
        }

        // ------- The other side of the option -------

        /// <summary>
        /// Whether Idea Surfing's own visits are sent to the links. The engine keeps the setting.
        /// </summary>
        public bool Surfing
        {
            get => _engine.Surfing;
            set
            {
                // Assigning the same value does nothing and raises nothing.
                if (_engine.Surfing == value) return;

                _engine.Surfing = value;
                RaiseChanged();
            }
        }

        // ------- Commands -------

        /// <summary>Asks the view to start a new link.</summary>
        public void RequestAdd() => AddRequested?.Invoke();

        /// <summary>Asks the view to edit the selected link; with none or more than one selected, it does nothing.</summary>
        public void RequestEdit()
        {
            if (!CanEdit) return;
            EditRequested?.Invoke(_selection[0]);
        }

        /// <summary>Adds a link and selects it.</summary>
        public void AddLink(ExternalLink link)
        {
            _engine.Add(link);
            // Relies on the engine having already rebuilt the rows through LinksChanged, since
            // SetSelection drops links not yet in the rows.
            SetSelection(new[] { link });
        }

        /// <summary>Replaces a link with a changed version and selects it.</summary>
        public void ReplaceLink(ExternalLink old, ExternalLink changed)
        {
            _engine.Replace(old, changed);
            SetSelection(new[] { changed });
        }

        /// <summary>Deletes the selected links. The view asks about it first; this does not.</summary>
        public void Delete()
        {
            if (!CanDelete) return;
            var removed = _selection.ToList();
            // The engine's notice rebuilds the rows and prunes the selection, so nothing is
            // cleared here.
            _engine.Remove(removed);

            SayNotice(ExternalLinkText.Deleted(removed.Count), false);
        }

        /// <summary>
        /// Switches on the selected links that are off, and tells the user about the ones the engine could
        /// not switch on, named by their windows.
        /// </summary>
        public void Enable()
        {
            var toEnable = _selection.Where(l => !l.Enabled).ToList();
            if (toEnable.Count == 0) return;

            // Returns the links that stayed off; the count below assumes every one of them came
            // from toEnable.
            var stranded = _engine.Enable(toEnable);

            var switchedOn = toEnable.Count - stranded.Count;
            if (switchedOn > 0) SayNotice(ExternalLinkText.SwitchedOn(switchedOn), false);
            if (stranded.Count == 0) return;

            CouldNotEnable?.Invoke(
                ExternalLinkText.CouldNotEnableTitle(stranded.Count),
                ExternalLinkText.CouldNotEnableMessage(stranded.Select(NameOf)));
        }

        /// <summary>Switches off the selected links.</summary>
        public void Disable()
        {
            var toDisable = _selection.Where(l => l.Enabled).ToList();
            if (toDisable.Count == 0) return;
            _engine.Disable(toDisable);

            SayNotice(ExternalLinkText.SwitchedOff(toDisable.Count), false);
        }

        /// <summary>Switches the selected links off when any of them is on, otherwise on.</summary>
        public void Toggle()
        {
            // With a mix of on and off, the whole selection goes off.
            if (CanDisable) Disable();
            else Enable();
        }

        /// <summary>What a link's row names the window as.</summary>
        public string NameOf(ExternalLink link) =>
            ExternalLinkText.WindowName(_engine.WindowTitle(link.TargetHandle), LinkRuleBook.IsApi(link.RuleId));

        /// <summary>Rebuilds the rows and tells the listeners to draw everything again.</summary>
        public void Refresh()
        {
            Rebuild();
            RaiseRowsChanged();
            RaiseChanged();
        }

        // ------- The engine's notice -------

        private void OnEngineChanged()
        {
            if (_disposed) return;

            Rebuild();

            RaiseRowsChanged();
            RaiseChanged();
        }

        private void RaiseRowsChanged() => RowsChanged?.Invoke();

        /// <summary>
        /// Reads the rows back from the engine, and keeps only the selection that is still a link there is.
        /// </summary>
        private void Rebuild()
        {
            _rows = _engine.Links
                .Select(link => new ExternalLinkRow(link, NameOf(link), StatusOf(link)))
                .ToList();

            // Compared by reference: a link object replaced by the engine is a different link and
            // leaves the selection.
            _selection = _selection.Where(s => _rows.Any(r => ReferenceEquals(r.Link, s))).ToList();
        }

        private LinkStatus StatusOf(ExternalLink link)
        {
            // An off link is Off even if its window is gone, so WindowGone only marks links that
            // are meant to be working.
            if (!link.Enabled) return LinkStatus.Off;
            // API links are checked before the window because their handle is zero and would
            // always read as gone.
            if (LinkRuleBook.IsApi(link.RuleId)) return LinkStatus.Api;
            if (!_engine.WindowExists(link.TargetHandle)) return LinkStatus.WindowGone;
            return LinkStatus.Ready;
        }

        private void SayNotice(string text, bool problem) => Notice?.Invoke(text, problem);

        private void RaiseChanged() => Changed?.Invoke();

        public void Dispose()
        {
            if (_disposed) return;
            // Marked first so a notice already on its way returns without rebuilding.
            _disposed = true;
            _engine.LinksChanged -= OnEngineChanged;
        }
    }
}
