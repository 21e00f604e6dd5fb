using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyleNia.XML;

namespace CyleNia.TIProGUI.SymbolListEditorV2
{
    /// <summary>
    /// The outcome of a window-level action the view asked for: making a list, renaming one,
    /// importing a file. It says what to tell the person.
    /// </summary>
    public sealed class EditorResult
    {
        public bool Ok;
        public string Message = "";
        public int Id;

        public static EditorResult Success(string message, int id = 0)
        {
            return new EditorResult { Ok = true, Message = message ?? "", Id = id };
        }

        public static EditorResult Failure(string message)
        {
            return new EditorResult { Ok = false, Message = message ?? "" };
        }
    }

    /// <summary>
    /// What the editor shows and does, minus the drawing: the lists, searched and sorted; the one
    /// list open, with its editable draft of symbols; importing, exporting, saving, making, renaming
    /// and removing lists; combining lists into a new one; and adding symbols to, or removing them
    /// from, several lists at once.
    /// </summary>
    /// <remarks>
    /// Nothing here draws, so the behaviour, including the parts that answer the server, can be
    /// checked against <see cref="InMemorySymbolListServer"/>. Every action comes back with
    /// something to say to the person.
    /// </remarks>
    public sealed class SymbolListEditorModel : IDisposable
    {
        private readonly ISymbolListServer _server;

        private List<SymbolListRow> _rows = new List<SymbolListRow>();
        private string _search = "";
        private ListSort _sort;
        private List<int> _selection = new List<int>();

        private SymbolListDraft _draft;
        private int _draftId;
        private bool _serverChanged;
        private bool _saving;
        private bool _disposed;

        public SymbolListEditorModel(ISymbolListServer server)
        {
            if (server == null)
            {
                throw new ArgumentNullException("server");
            }
            _server = server;
            // Rows are read once here; afterwards they are refreshed on server changes and after
            // each write this model makes.
            _rows = server.Rows().ToList();
            server.Changed += OnServerChanged;
        }

        /// <summary>The lists changed: made, renamed, deleted, or the search or sort moved.</summary>
        public event Action ListsChanged;
        /// <summary>The selection changed, and with it the list open.</summary>
        public event Action SelectionChanged;
        /// <summary>The open list's symbols, its unsaved state, or something said to the person.</summary>
        public event Action DraftChanged;
        /// <summary>Something to tell the person that is not about the open list, say a list removed elsewhere.</summary>
        public event Action<string> Notice;

        public bool Ready { get { return _server.Ready; } }

        public IReadOnlyList<SymbolListRow> AllRows { get { return _rows; } }
        public IReadOnlyList<SymbolListRow> VisibleRows { get { return SymbolListBook.View(_rows, _search, _sort); } }

        public string Search
        {
            get { return _search; }
            set
            {
                string next = value ?? "";
                // Null is taken as empty, and an unchanged value raises nothing.
                if (next == _search)
                {
                    return;
                }
                _search = next;
                Raise(ListsChanged);
            }
        }

        public ListSort Sort
        {
            get { return _sort; }
            set
            {
                if (value == _sort)
                {
                    return;
                }
                _sort = value;
                Raise(ListsChanged);
            }
        }

        /// <summary>The list ids selected, in the order they were selected.</summary>
        public IReadOnlyList<int> Selection { get { return _selection; } }
        public IReadOnlyList<SymbolListRow> SelectedRows
        {
            // Ids whose list has gone are skipped rather than given as null rows.
            get { return _selection.Select(Row).Where(r => r != null).ToList(); }
        }

        /// <summary>The list open: the one selected when exactly one is. Null when none, or several, are.</summary>
        public SymbolListDraft Draft { get { return _draft; } }
        public SymbolListRow DraftRow { get { return _draft == null ? null : Row(_draftId); } }
        public bool DraftIsReadOnly
        {
            get
            {
                SymbolListRow row = DraftRow;
                // With no row, say the open list was just deleted, the draft is treated as
                // unchangeable.
                return row == null || row.ReadOnly;
            }
        }
        public bool HasUnsavedChanges { get { return _draft != null && _draft.IsDirty; } }

        /// <summary>Another screen changed the open list while this one had unsaved changes.</summary>
        public bool ServerChangedUnderDraft { get { return _serverChanged; } }

        public SymbolListRow Row(int id)
        {
            return _rows.FirstOrDefault(r => r.Id == id);
        }

        /// <summary>
        /// Ids that are not lists are left out.
        /// Returns false, and changes nothing, when the open list holds changes: throwing them away
        /// is a decision for the person.
        /// </summary>
        public bool Select(IEnumerable<int> ids)
        {
            // Duplicates and unknown ids are dropped before comparing, so reselecting the same
            // lists is a no-op that succeeds even with unsaved changes.
            var chosen = ids.Distinct().Where(id => Row(id) != null).ToList();
            // Order counts: the same ids picked in another order is a new selection.
            if (chosen.SequenceEqual(_selection))
            {
                return true;
            }
            if (HasUnsavedChanges)
            {
                return false;
            }
            _selection = chosen;
            StartDraft();
            Raise(SelectionChanged);
            Raise(DraftChanged);
            return true;
        }

        /// <summary>One list is open at a time; what was open before is thrown away.</summary>
        private void StartDraft()
        {
            if (_draft != null)
            {
                // Unhooked so a thrown-away draft can no longer raise DraftChanged.
                _draft.Changed -= OnDraftChanged;
            }
            // The warning belongs to the old draft and is cleared with it.
            _serverChanged = false;
            if (_selection.Count == 1)
            {
                _draftId = _selection[0];
                _draft = new SymbolListDraft(_server.Symbols(_draftId));
                _draft.Changed += OnDraftChanged;
            }
            else
            {
                _draft = null;
            }
        }

        private void OnDraftChanged()
        {
            Raise(DraftChanged);
        }

        /// <summary>Back to what the server holds.</summary>
        public void DiscardDraft()
        {
            if (_draft == null)
            {
                return;
            }
            _serverChanged = false;
            _draft.Reload(_server.Symbols(_draftId));
        }

        /// <summary>When the server changes anything.</summary>
        private void OnServerChanged()
        {
            // While saving, the server's own echo of this model's write is ignored; the write's
            // caller reloads rows afterwards.
            if (_disposed || _saving)
            {
                return;
            }
            if (!_server.Ready)
            {
                // Rows are kept as they were until the server is ready, since it may not hold them
                // all yet.
                Raise(ListsChanged);
                return;
            }

            _rows = _server.Rows().ToList();

            // The person is told when the list open was deleted elsewhere; other lists that vanished
            // simply drop out of the selection.
            string notice = null;
            bool selectionChanged = false;
            var keepSelected = _selection.Where(id => Row(id) != null).ToList();
            if (keepSelected.Count != _selection.Count)
            {
                if (_draft != null && Row(_draftId) == null)
                {
                    notice = "The list you were editing was deleted from somewhere else.";
                }
                _selection = keepSelected;
                StartDraft();
                selectionChanged = true;
            }
            else if (_draft != null)
            {
                var onServer = _server.Symbols(_draftId);
                // A clean draft simply follows the server; a dirty one keeps its edits and only
                // raises the warning once.
                if (_draft.ServerChanged(onServer))
                {
                    if (_draft.IsDirty)
                    {
                        // A warning, since saving will merge in what was done elsewhere.
                        if (!_serverChanged)
                        {
                            _serverChanged = true;
                            Raise(DraftChanged);
                        }
                    }
                    else
                    {
                        _draft.Reload(onServer);
                    }
                }
                else if (_serverChanged)
                {
                    _serverChanged = false;
                    Raise(DraftChanged);
                }
            }

            Raise(ListsChanged);
            if (selectionChanged)
            {
                Raise(SelectionChanged);
                Raise(DraftChanged);
            }
            if (notice != null && Notice != null)
            {
                Notice(notice);
            }
        }

        public void Refresh()
        {
            _server.Refresh();
        }

        // --- the symbols in the open list --------------------------------------------------------

        /// <summary>
        /// Adds what is in the text and says what was added. Returns null, and changes nothing, when
        /// no list is open or it cannot be changed.
        /// </summary>
        public string AddText(string text)
        {
            if (_draft == null || DraftIsReadOnly)
            {
                return null;
            }
            SymbolParseResult parsed = SymbolListText.Parse(text, false);
            int newOnes;
            // The count passed on is the new symbols plus the repeats in the text, so the summary
            // can say how many were already there.
            return SymbolListText.AddedSummary(_draft.Add(parsed.Symbols, out newOnes), newOnes + parsed.Repeats, parsed);
        }

        public int RemoveSymbols(IEnumerable<string> symbols)
        {
            if (_draft == null || DraftIsReadOnly)
            {
                return 0;
            }
            return _draft.Remove(symbols);
        }

        /// <summary>
        /// The text, replacing what the list holds. Returns a note about pieces that were not symbols,
        /// for the person to decide whether that is what they meant; null when every piece was one or
        /// the list could not be changed.
        /// </summary>
        public string ApplyText(string text)
        {
            if (_draft == null || DraftIsReadOnly)
            {
                return null;
            }
            SymbolParseResult parsed = SymbolListText.Parse(text, false);
            _draft.ReplaceAll(parsed.Symbols);
            if (parsed.RejectedCount == 0)
            {
                return null;
            }
            // At most three rejected pieces are shown; an ellipsis stands for the rest.
            string examples = string.Join(", ", parsed.Rejected.Take(3));
            return (parsed.RejectedCount == 1 ? "1 piece is not a symbol and was left out (" : parsed.RejectedCount + " pieces are not symbols and were left out (")
                + examples + (parsed.Rejected.Count > 3 ? ", …" : "") + ")";
        }

        public void ClearSymbols()
        {
            if (_draft == null || DraftIsReadOnly)
            {
                return;
            }
            _draft.Clear();
        }

        // --- files -------------------------------------------------------------------------------

        /// <summary>
        /// Adds the file's symbols to the open list, or replaces what it holds with them.
        /// </summary>
        public EditorResult ImportFile(string path, bool replace)
        {
            if (_draft == null || DraftIsReadOnly)
            {
                return EditorResult.Failure("This list cannot be changed.");
            }
            SymbolParseResult parsed;
            try
            {
                parsed = SymbolListFiles.Read(path);
            }
            catch (Exception ex)
            {
                return EditorResult.Failure("The file could not be read: " + ex.Message);
            }
            // An empty file fails without touching the draft, so replace cannot empty the list by
            // accident.
            if (parsed.Symbols.Count == 0)
            {
                return EditorResult.Failure("No symbols were found in that file.");
            }
            if (replace)
            {
                _draft.ReplaceAll(parsed.Symbols);
                return EditorResult.Success("The list now holds the " + SymbolListText.Count(parsed.Symbols.Count, "symbol")
                    + " in the file" + Rejected(parsed));
            }
            int newOnes;
            return EditorResult.Success(SymbolListText.AddedSummary(_draft.Add(parsed.Symbols, out newOnes),
                newOnes + parsed.Repeats, parsed));
        }

        private static string Rejected(SymbolParseResult parsed)
        {
            return parsed.RejectedCount == 0 ? ""
                : " · " + parsed.RejectedCount.ToString("N0") + (parsed.RejectedCount == 1 ? " piece was not a symbol" : " pieces were not symbols");
        }

        /// <summary>Writes the open list, including anything not yet saved, to a file.</summary>
        public EditorResult ExportFile(string path)
        {
            // Read-only lists may still be exported; only a missing draft stops it.
            if (_draft == null)
            {
                return EditorResult.Failure("There is no list open.");
            }
            try
            {
                SymbolListFiles.Write(path, _draft.Symbols);
            }
            catch (Exception ex)
            {
                return EditorResult.Failure("The file could not be written: " + ex.Message);
            }
            return EditorResult.Success("Saved " + SymbolListText.Count(_draft.Count, "symbol") + " to " + Path.GetFileName(path));
        }

        // --- saving ------------------------------------------------------------------------------

        public EditorResult SaveDraft()
        {
            SymbolListRow row = DraftRow;
            if (_draft == null || row == null)
            {
                return EditorResult.Failure("There is no list open.");
            }
            if (row.ReadOnly)
            {
                return EditorResult.Failure("“" + row.Name + "” is kept by TI Pro and cannot be changed.");
            }
            if (!_server.Ready)
            {
                return EditorResult.Failure("The lists are still loading. Try again in a moment.");
            }
            // Checked before the server is read, so an unchanged draft never causes a write.
            if (!_draft.IsDirty)
            {
                return EditorResult.Success("Nothing to save");
            }

            // What was done since the screen last looked: merged in before the difference is sent,
            // so each end sends only what it did.
            string merged = "";
            var onServer = _server.Symbols(_draftId);
            if (_draft.ServerChanged(onServer))
            {
                // Merged before the size check, so the check covers what will really be stored.
                _draft.MergeServer(onServer);
                merged = " (with the changes made elsewhere)";
            }

            if (!SymbolListText.FitsOnServer(_draft.Symbols))
            {
                return EditorResult.Failure("This list is too long for the server: it keeps about "
                    + SymbolListText.RoughCapacity(_draft.Symbols).ToString("N0") + " symbols of this length, and this one has "
                    + _draft.Count.ToString("N0") + ". Take some out.");
            }

            string summary = _draft.ChangeSummary();
            // The flag silences OnServerChanged for the server's change events during the write;
            // it is always cleared in finally.
            _saving = true;
            try
            {
                _server.Save(_draftId, _draft.Symbols, _draft.Added, _draft.Removed);
            }
            catch (Exception ex)
            {
                // On failure the draft stays dirty, so nothing typed is lost.
                return EditorResult.Failure("The list could not be saved: " + ex.Message);
            }
            finally
            {
                _saving = false;
            }

            // Marked saved only after the server took the write.
            _draft.MarkSaved();
            _serverChanged = false;
            _rows = _server.Rows().ToList();
            Raise(ListsChanged);
            Raise(DraftChanged);
            return EditorResult.Success("Saved " + row.Name + " · " + summary + merged, row.Id);
        }

        public EditorResult CreateList(string name, IReadOnlyCollection<string> symbols = null)
        {
            if (!_server.Ready)
            {
                return EditorResult.Failure("The lists are still loading. Try again in a moment.");
            }
            // The name is checked against every list, not only the visible ones.
            string problem = SymbolListBook.NameProblem(name, _rows, null);
            if (problem != null)
            {
                return EditorResult.Failure(problem);
            }
            if (symbols != null && !SymbolListText.FitsOnServer(symbols))
            {
                return EditorResult.Failure("That is too many symbols for one list: the server keeps about "
                    + SymbolListText.RoughCapacity(symbols.ToList()).ToString("N0") + " of this length.");
            }

            _saving = true;
            int id;
            try
            {
                // Stored trimmed; the checks above see the untrimmed name.
                id = _server.Create(name.Trim());
                if (id < 0)
                {
                    return EditorResult.Failure("The list could not be made. Try again in a moment.");
                }
                if (symbols != null && symbols.Count > 0)
                {
                    // A new list is empty, so every symbol is sent as added and none as removed.
                    _server.Save(id, symbols, symbols, new string[0]);
                }
            }
            finally
            {
                _saving = false;
            }

            _rows = _server.Rows().ToList();
            Raise(ListsChanged);
            return EditorResult.Success("Made " + name.Trim() + (symbols != null && symbols.Count > 0
                ? " with " + SymbolListText.Count(symbols.Count, "symbol") : ""), id);
        }

        public EditorResult RenameList(int id, string name)
        {
            SymbolListRow row = Row(id);
            if (row == null)
            {
                return EditorResult.Failure("That list is gone.");
            }
            if (row.ReadOnly)
            {
                return EditorResult.Failure("“" + row.Name + "” is kept by TI Pro and cannot be renamed.");
            }
            if (!_server.Ready)
            {
                return EditorResult.Failure("The lists are still loading. Try again in a moment.");
            }
            string problem = SymbolListBook.NameProblem(name, _rows, id);
            if (problem != null)
            {
                return EditorResult.Failure(problem);
            }

            _saving = true;
            try
            {
                _server.Rename(id, name.Trim());
            }
            finally
            {
                _saving = false;
            }
            _rows = _server.Rows().ToList();
            Raise(ListsChanged);
            return EditorResult.Success("Renamed to " + name.Trim(), id);
        }

        /// <summary>Removes the lists that can be removed; the rest are left alone.</summary>
        public EditorResult DeleteLists(IEnumerable<int> ids)
        {
            if (!_server.Ready)
            {
                return EditorResult.Failure("The lists are still loading. Try again in a moment.");
            }
            // Read-only and unknown ids are dropped silently; only when none remain is it a
            // failure.
            List<SymbolListRow> deleting = ids.Select(Row).Where(r => r != null && !r.ReadOnly).ToList();
            if (deleting.Count == 0)
            {
                return EditorResult.Failure("None of those lists can be deleted.");
            }

            _saving = true;
            try
            {
                foreach (SymbolListRow row in deleting)
                {
                    _server.Delete(row.Id);
                }
            }
            finally
            {
                _saving = false;
            }

            _rows = _server.Rows().ToList();
            // Deleted lists leave the selection; the draft is restarted only if the selection
            // shrank.
            var keepSelected = _selection.Where(id => Row(id) != null).ToList();
            bool selectionChanged = keepSelected.Count != _selection.Count;
            _selection = keepSelected;
            if (selectionChanged)
            {
                StartDraft();
            }
            Raise(ListsChanged);
            if (selectionChanged)
            {
                Raise(SelectionChanged);
                Raise(DraftChanged);
            }
            return EditorResult.Success(deleting.Count == 1 ? "Deleted " + deleting[0].Name : "Deleted " + deleting.Count + " lists");
        }

        // --- combining and the rest --------------------------------------------------------------

        /// <summary>The symbols a combination of the lists would hold, for the preview.</summary>
        public List<string> Combined(IEnumerable<int> ids, SymbolSetOperation operation)
        {
            // Lists that have gone are left out of the combination rather than counted as empty.
            return SymbolListSets.Combine(ids.Where(id => Row(id) != null)
                .Select(id => (IReadOnlyCollection<string>)_server.Symbols(id)).ToList(), operation);
        }

        /// <summary>The combination, made into a new list. The open list is left as it was.</summary>
        public EditorResult MakeCombinedList(IReadOnlyList<int> ids, SymbolSetOperation operation, string name)
        {
            List<string> symbols = Combined(ids, operation);
            // CreateList does the readiness, name and size checks, so a failure here comes back
            // unchanged.
            EditorResult created = CreateList(name, symbols);
            if (!created.Ok)
            {
                return created;
            }
            return EditorResult.Success("Made " + name.Trim() + " with " + SymbolListText.Count(symbols.Count, "symbol"), created.Id);
        }

        public string SuggestName(IReadOnlyList<int> ids, SymbolSetOperation operation)
        {
            return SymbolListSets.SuggestName(operation,
                ids.Select(Row).Where(r => r != null).Select(r => r.Name).ToList(), _rows);
        }

        /// <summary>Adds what is in the text to each of the lists, the ones that can be changed.</summary>
        public EditorResult AddToLists(IEnumerable<int> ids, string text)
        {
            SymbolParseResult parsed = SymbolListText.Parse(text, false);
            if (parsed.Symbols.Count == 0)
            {
                return EditorResult.Failure("No symbols to add.");
            }
            return ChangeLists(ids, parsed, add: true);
        }

        public EditorResult RemoveFromLists(IEnumerable<int> ids, string text)
        {
            SymbolParseResult parsed = SymbolListText.Parse(text, false);
            if (parsed.Symbols.Count == 0)
            {
                return EditorResult.Failure("No symbols to remove.");
            }
            return ChangeLists(ids, parsed, add: false);
        }

        private EditorResult ChangeLists(IEnumerable<int> ids, SymbolParseResult parsed, bool add)
        {
            if (!_server.Ready)
            {
                return EditorResult.Failure("The lists are still loading. Try again in a moment.");
            }
            List<SymbolListRow> changing = ids.Select(Row).Where(r => r != null && !r.ReadOnly).ToList();
            if (changing.Count == 0)
            {
                return EditorResult.Failure("None of the selected lists can be changed.");
            }

            int changed = 0, skipped = 0;
            _saving = true;
            try
            {
                foreach (SymbolListRow row in changing)
                {
                    var onServer = _server.Symbols(row.Id);
                    // Only symbols that would really change the list are kept, so lists already as
                    // wanted are skipped without a write.
                    List<string> actual = add
                        ? parsed.Symbols.Where(s => !onServer.Contains(s)).ToList()
                        : parsed.Symbols.Where(onServer.Contains).ToList();
                    if (actual.Count == 0)
                    {
                        continue;
                    }
                    // Copied so the size check can be made on the result before anything is sent.
                    var result = new HashSet<string>(onServer);
                    if (add)
                    {
                        result.UnionWith(actual);
                    }
                    else
                    {
                        result.ExceptWith(actual);
                    }

                    // A list the change would make too long is left as it was and counted, without
                    // stopping the others.
                    if (!SymbolListText.FitsOnServer(result))
                    {
                        skipped++;
                        continue;
                    }
                    _server.Save(row.Id, result, add ? actual : new List<string>(), add ? new List<string>() : actual);
                    changed++;
                }
            }
            finally
            {
                _saving = false;
            }

            _rows = _server.Rows().ToList();
            // The open list is reloaded only when it holds no edits; a dirty draft keeps its
            // edits.
            if (_draft != null && _server.Ready && !_draft.IsDirty && _draft.ServerChanged(_server.Symbols(_draftId)))
            {
                _draft.Reload(_server.Symbols(_draftId));
            }
            Raise(ListsChanged);

            string result2 = (add ? "Added to " : "Removed from ");
            // With changed at zero and skips only, the message starts with Nothing changed, then
            // names the skipped lists.
            string summary = changed == 0
                ? "Nothing changed: every list " + (add ? "already had" : "had none of") + " those symbols"
                : result2 + (changed == 1 ? "1 list" : changed + " lists");
            if (skipped > 0)
            {
                summary += " · " + skipped + (skipped == 1 ? " list was too long for the server and was left alone"
                    : " lists were too long for the server and were left alone");
            }
            return EditorResult.Success(summary);
        }

        private static void Raise(Action handler)
        {
            if (handler != null)
            {
                handler();
            }
        }

        /// <summary>Stops listening to the server.</summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Unhooked so a model closed with its window no longer answers the server.
            _server.Changed -= OnServerChanged;
            if (_draft != null)
            {
                _draft.Changed -= OnDraftChanged;
            }
        }
    }

    /// <summary>
    /// What the editor remembers about the last time it was used: the order of the lists, whether the
    /// symbols were shown as a list or as the plain text, and the list that was open.
    /// </summary>
    public sealed class SymbolListEditorSettings
    {
        public ListSort Sort;
        public bool TextView;
        public int LastListId;

        private const string NodeName = "SETTINGS";

        public SymbolListEditorSettings Clone()
        {
            // A shallow copy; every field is a value type, so the copy shares nothing.
            return (SymbolListEditorSettings)MemberwiseClone();
        }

        public void Load(System.Xml.XmlNode source)
        {
            System.Xml.XmlNode node = XmlHelper.Node(source, NodeName);
            // The current values are the defaults, so a missing or unreadable entry keeps what was
            // there.
            Sort = ParseSort(XmlHelper.Property(node, "SORT", Sort.ToString()), Sort);
            TextView = XmlHelper.Property(node, "TEXT_VIEW", TextView);
            LastListId = XmlHelper.Property(node, "LAST_LIST", LastListId);
        }

        public void Save(System.Xml.XmlNode destination)
        {
            System.Xml.XmlNode node = XmlHelper.NewNode(destination, NodeName);
            XmlHelper.SetProperty(node, "SORT", Sort.ToString());
            XmlHelper.SetProperty(node, "TEXT_VIEW", TextView);
            // Zero is left out of the file, so it is read back as whatever LastListId held before.
            if (LastListId != 0)
            {
                XmlHelper.SetProperty(node, "LAST_LIST", LastListId);
            }
        }

        private static ListSort ParseSort(string text, ListSort fallback)
        {
            ListSort value;
            // Enum.TryParse accepts any number; IsDefined turns an undefined value into the
            // fallback.
            return Enum.TryParse(text, ignoreCase: true, result: out value) && Enum.IsDefined(typeof(ListSort), value)
                ? value : fallback;
        }
    }
}
