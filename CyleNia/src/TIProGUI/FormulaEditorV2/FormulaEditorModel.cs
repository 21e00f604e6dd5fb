using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>The window: what is being edited, the state of its fields and lists, and the rules about all of it.</summary>
    /// <remarks>
    /// Nothing in here touches the screen -- the window puts what it asks for on the form.  The server sits
    /// behind <see cref="IFormulaServer"/>, and the wait before a check can be given, so tests can run
    /// everything without an account and without waiting.
    /// </remarks>
    public sealed class FormulaEditorModel : IDisposable
    {
        /// <summary>
        /// How long anything has to stop being typed before the server is asked about it -- so the server is asked
        /// about the text that is there, and not about each of the letters on the way to it.
        /// </summary>
        public const int DefaultCheckDelayMilliseconds = 250;

        private readonly Dictionary<string, FormulaRecord> _records =
            new Dictionary<string, FormulaRecord>();   // what the server had, by code

        private readonly IFormulaServer _server;
        private readonly Func<int, Task> _delay;
        private readonly int _checkDelay;

        private List<FormulaRecord> _existing = new List<FormulaRecord>();  // what is in _records, in code order
        private List<string> _free = new List<string>();                    // the codes that are not
        private string _target;
        private bool _targetExists;
        private string _source = "", _description = "", _units = "", _format = "p", _graphics = "";
        private FormulaRecord _baseline;           // the saved copy of the target: null = nothing saved to it
        private bool _deletedHere;                 // this window deleted _target and the text here is still not saved
        private int _loadTicket;                   // which load is still the one being waited for
        private int _checkTicket;                  // which check is still the one being waited for

        private Task _lastCheck = Task.FromResult(0);

        private bool _saving, _deleting, _disposed;
        private PromptKind _prompt;
        private string _promptCode;

        public FormulaEditorModel(IFormulaServer server, Func<int, Task> delay = null, int checkDelayMilliseconds = DefaultCheckDelayMilliseconds)
        {
            _server = server ?? throw new ArgumentNullException(nameof(server));
            // With no delay given, checks wait for real time; tests pass their own delay so they
            // do not wait.
            _delay = delay ?? (milliseconds => Task.Delay(milliseconds));
            _checkDelay = checkDelayMilliseconds;
            State = EditorState.Loading;
            LoadError = "";
            ErrorLocation = -1;
            CheckMessage = "";
            NoticeError = "";
        }

        // =============================== Something happened ===============================

        /// <summary>Anything has changed in what the window should show.</summary>
        public event Action Changed;

        /// <summary>A text was saved (Save), or was removed (Delete).</summary>
        public event Action<string, bool> StoreChanged;

        /// <summary>The user has chosen to leave, and the text is either saved or thrown away.</summary>
        public event Action LeaveConfirmed;

        /// <summary>Something of its own that is worth reporting (one line per event).</summary>
        public Action<string> Log { get; set; }

        // =============================== What is there ===============================

        public EditorState State { get; private set; }
        public string LoadError { get; private set; }

        /// <summary>The saved formulas, one per code: the order of the list.</summary>
        public IReadOnlyList<FormulaRecord> Existing => _existing;

        /// <summary>The codes with nothing saved to them: the order for the "new" lists.</summary>
        public IReadOnlyList<string> FreeCodes => _free;

        /// <summary>What the fields are about: the code of a saved formula, or of a free one.  Null until the load has finished.</summary>
        public string Target => _target;

        /// <summary>Whether that code has a saved formula.</summary>
        public bool TargetExists => _targetExists;

        /// <summary>How many times the fields have come to be the saved text of a formula.  The window refills them then.</summary>
        public int FieldsVersion { get; private set; }

        public string Source => _source;
        public string Description => _description;
        public string Units => _units;
        public string Format => _format;
        public string Graphics => _graphics;

        public IReadOnlyList<FormulaChoice> FormatChoices => FormulaChoices.With(FormulaChoices.Formats, _format);
        public IReadOnlyList<FormulaChoice> GraphicsChoices => FormulaChoices.With(FormulaChoices.GraphicsStyles, _graphics);

        // =============================== The check ===============================

        public CheckState Check { get; private set; }
        public string CheckMessage { get; private set; }
        public bool CheckTopList { get; private set; }

        /// <summary>Where the text is wrong, or -1: what the window marks in red.</summary>
        public int ErrorLocation { get; private set; }

        /// <summary>The piece the error mark should be on, or null when there is no mark.</summary>
        public ErrorSpan? ErrorMark
        {
            get
            {
                return Check == CheckState.Invalid ? FormulaTextRules.SpanFor(_source, ErrorLocation) : (ErrorSpan?)null;
            }
        }

        // =============================== Saving, deleting, leaving ===============================

        public NoticeKind Notice { get; private set; }
        public string NoticeError { get; private set; }

        public PromptKind Prompt => _prompt;
        public string PromptCode => _promptCode;

        public bool Busy => _saving || _deleting;

        /// <summary>
        /// This is always false while loading or before a target exists. For a free code the
        /// baseline is blank, so any text typed in counts as a change.
        /// </summary>
        public bool IsChanged =>
            State == EditorState.Ready && _baseline != null && !Draft().SameFieldsAs(_baseline);

        public FormulaStanding Standing
        {
            get
            {
                if (_targetExists) return IsChanged ? FormulaStanding.Edited : FormulaStanding.Saved;
                // Deleted lasts only while the text is exactly as it was at the delete; the first
                // edit turns it to New.
                return _deletedHere && !IsChanged ? FormulaStanding.Deleted : FormulaStanding.New;
            }
        }

        /// <summary>What to save, or to describe in a warning: the fields, as they currently are.</summary>
        public FormulaRecord Draft() => new FormulaRecord(_target ?? "", _source, _description, _units, _format, _graphics);

        /// <summary>True when the empty fields are there to be filled in.</summary>
        public bool CanEdit => State == EditorState.Ready && _target != null;

        /// <summary>True when the controls that change what is saved if they are pressed can be pressed: the list, Save and Delete.</summary>
        public bool CanChoose => CanEdit && !Busy && _prompt == PromptKind.None;

        /// <summary>
        /// A saved formula can be saved only when it was edited. A free code can be saved whenever
        /// the text is not blank.
        /// </summary>
        public bool CanSave => CanEdit && !Busy && _source.Trim().Length > 0 && (IsChanged || !_targetExists);
        public bool CanDelete => CanChoose && _targetExists;

        public string CaptionNote => FormulaEditorText.CaptionNote(_target, Standing);

        /// <summary>
        /// The check of the text that is in the fields NOW: a task that is completed when that check has
        /// been answered.  Every edit replaces it, so the window -- and a test -- waits on the latest one.
        /// </summary>
        public Task CheckSettled => _lastCheck;

        // =============================== Starting ===============================

        /// <summary>
        /// Reads the user's formulas, and shows the first one that exists, or the first free code when there
        /// is none.
        /// </summary>
        public async Task StartAsync()
        {
            // The ticket lets a later StartAsync, or Dispose, make this load's answer be ignored.
            int ticket = ++_loadTicket;
            State = EditorState.Loading;
            LoadError = "";
            RaiseChanged();

            FormulaListResult result;
            try { result = await _server.LoadAll(); }
            catch (Exception error) { result = FormulaListResult.Failed("Could not load your formulas."); LogLine("the list threw " + error.GetType().Name); }

            if (_disposed || ticket != _loadTicket) return;

            if (!result.Ok)
            {
                State = EditorState.LoadFailed;
                LoadError = result.Error;
                LogLine("could not load the formulas: " + result.Error);
                RaiseChanged();
                return;
            }

            _records.Clear();
            int bad_codes = 0;
            foreach (FormulaRecord formula in result.Formulas)
            {
                // Null records and codes that are not valid are dropped and only counted, so the
                // lists never hold them.
                if (formula == null || !FormulaCodes.IsValid(formula.Code)) { bad_codes++; continue; }
                _records[formula.Code] = formula;     // a duplicate on the server's answer: the later one wins
            }
            if (bad_codes > 0) LogLine(bad_codes + " formula(s) from the server have a code that is not U0 to U99 and are not shown");

            RebuildLists();
            State = EditorState.Ready;

            // The first existing formula in code order wins over any free code.
            if (_existing.Count > 0) Open(_existing[0].Code);
            else if (_free.Count > 0) UseFreeCode(_free[0]);
            else RaiseChanged();
        }

        private void RebuildLists()
        {
            _existing = _records.Values.OrderBy(f => f.Code, Comparer<string>.Create(FormulaCodes.Compare)).ToList();
            // The free codes keep the order FormulaCodes.All() gives.
            _free = FormulaCodes.All().Where(code => !_records.ContainsKey(code)).ToList();
        }

        // =============================== The user editing ===============================

        /// <summary>
        /// The text box for the formula itself.  Its line breaks are normalized, and a change is checked once
        /// the typing has paused.
        /// </summary>
        public void SetSource(string text)
        {
            // Breaks are normalized before the comparison, so a paste that differs only in its
            // line breaks is not an edit.
            text = FormulaTextRules.NormalizeBreaks(text);
            // Anything typed while loading, after a failed load, or before a target exists is
            // ignored.
            if (!CanEdit || text == _source) return;
            _source = text;
            EditedByPerson();
            ScheduleCheck(_checkDelay);
            RaiseChanged();
        }

        public void SetDescription(string text)
        {
            text = text ?? "";
            if (!CanEdit || text == _description) return;
            _description = text;
            EditedByPerson();
            RaiseChanged();
        }

        public void SetUnits(string text)
        {
            text = text ?? "";
            if (!CanEdit || text == _units) return;
            _units = text;
            EditedByPerson();
            RaiseChanged();
        }

        public void SetFormat(string format)
        {
            format = FormulaChoices.NormalizeFormat(format);
            if (!CanEdit || format == _format) return;
            _format = format;
            EditedByPerson();
            RaiseChanged();
        }

        public void SetGraphics(string graphics)
        {
            graphics = FormulaChoices.NormalizeGraphics(graphics);
            if (!CanEdit || graphics == _graphics) return;
            _graphics = graphics;
            EditedByPerson();
            RaiseChanged();
        }

        /// <summary>
        /// Something was typed or picked: any message left over from an earlier Save or Delete is taken off the
        /// screen, so a "Saved." that is still sitting there cannot be lying about what is in the box.  A save
        /// in the air is left alone -- its answer is going to come back whether or not anyone is typing now.
        /// </summary>
        private void EditedByPerson()
        {
            if (!_saving && !_deleting)
            {
                Notice = NoticeKind.None;
                NoticeError = "";
            }
        }

        // =============================== The lists ===============================

        /// <summary>The list of the codes that have something saved to them: one of them for editing.  False when the choice cannot be made now.</summary>
        public bool ChooseExisting(string code)
        {
            if (!CanChoose || !_records.ContainsKey(code)) return false;
            // Choosing the formula already open does nothing and reports success.
            if (_targetExists && code == _target) return true;

            // Nothing is opened here: the switch happens in AnswerPromptAsync, once the user has
            // answered.
            if (IsChanged)
            {
                _prompt = PromptKind.SwitchAway;
                _promptCode = code;
                RaiseChanged();
                return false;
            }

            Open(code);
            return true;
        }

        /// <summary>The list of the free codes: the text in the fields is to be saved under this one.</summary>
        public bool ChooseFree(string code)
        {
            if (!CanChoose || !_free.Contains(code)) return false;
            if (!_targetExists && code == _target) return true;

            // The fields keep their text. Against the blank baseline that text counts as a change,
            // so it is saved under the new code.
            UseFreeCode(code);
            return true;
        }

        private void UseFreeCode(string code)
        {
            // No check is scheduled and FieldsVersion is not bumped, because the text in the
            // fields is unchanged.
            _target = code;
            _targetExists = false;
            _baseline = FormulaRecord.Blank(code);
            _deletedHere = false;
            Notice = NoticeKind.None;
            NoticeError = "";
            RaiseChanged();
        }

        private void Open(string code)
        {
            // Open overwrites every field without asking; callers have already dealt with any
            // unsaved changes.
            FormulaRecord formula = _records[code];
            _target = code;
            _targetExists = true;
            _baseline = formula;
            _deletedHere = false;
            _source = formula.Source;
            _description = formula.Description;
            _units = formula.Units;
            _format = formula.Format;
            _graphics = formula.Graphics;
            Notice = NoticeKind.None;
            NoticeError = "";
            // Only here do the fields become saved text, so only here is the window told to refill
            // them.
            FieldsVersion++;
            ScheduleCheck(0);       // ask about the opened text at once
            RaiseChanged();
        }

        // =============================== Checking ===============================

        /// <summary>
        /// Asks the server about the text in the box after the given wait, so that a burst of keystrokes is
        /// asked about once; nothing is asked when the box is empty.  A newer check makes the answer to the
        /// older one be ignored.
        /// </summary>
        private void ScheduleCheck(int delayMilliseconds)
        {
            // The ticket goes up even when the box is empty, so the answer to a pending older
            // check is still dropped.
            int ticket = ++_checkTicket;
            ErrorLocation = -1;
            CheckMessage = "";

            if (_source.Trim().Length == 0)
            {
                Check = CheckState.Idle;
                // A completed task, so anything awaiting CheckSettled does not hang when there is
                // nothing to check.
                _lastCheck = Task.FromResult(0);
                return;
            }

            Check = CheckState.Checking;
            _lastCheck = RunCheck(ticket, delayMilliseconds);
        }

        private async Task RunCheck(int ticket, int delayMilliseconds)
        {
            // Any failure below must not become a task that nobody is awaiting: a check that could not run
            // is only written to the log.
            try
            {
                // A delay of 0, used when a formula is opened, skips the wait entirely.
                if (delayMilliseconds > 0) await _delay(delayMilliseconds);
                if (_disposed || ticket != _checkTicket) return;     // something was typed in the meantime

                // Any edit bumps the ticket, so if the ticket still matches after the answer, the
                // answer is about the text now in the box.
                string asked = _source;
                SyntaxVerdict verdict;
                try { verdict = await _server.Check(asked); }
                catch (Exception error)
                {
                    verdict = SyntaxVerdict.NoAnswer("The formula could not be checked.");
                    LogLine("a check threw " + error.GetType().Name);
                }
                if (_disposed || ticket != _checkTicket) return;

                switch (verdict.Outcome)
                {
                    case SyntaxOutcome.Valid:
                        // CheckMessage and ErrorLocation were already reset when the check was
                        // scheduled.
                        Check = CheckState.Valid;
                        CheckTopList = verdict.TopList;
                        break;
                    case SyntaxOutcome.Invalid:
                        Check = CheckState.Invalid;
                        CheckMessage = verdict.Message;
                        ErrorLocation = verdict.Location;
                        break;
                    default:
                        Check = CheckState.NoAnswer;
                        CheckMessage = verdict.Message;
                        break;
                }
                RaiseChanged();
            }
            catch (Exception error) { LogLine("the check failed: " + error.GetType().Name); }
        }

        // =============================== Save and Delete ===============================

        /// <summary>
        /// Saves the fields under their code.  True when the server has taken it.
        /// </summary>
        public async Task<bool> SaveAsync()
        {
            if (!CanSave) return false;

            // The draft is taken before the await, so what is saved is the text as it was when
            // Save was pressed. Edits made during the save stay counted as changes afterwards.
            FormulaRecord asked = Draft();
            _saving = true;
            Notice = NoticeKind.Saving;
            NoticeError = "";
            RaiseChanged();

            ServerAnswer answer;
            try { answer = await _server.Save(asked); }
            catch (Exception error) { answer = ServerAnswer.Failed("Could not save the formula."); LogLine("a save threw " + error.GetType().Name); }

            // Cleared before the disposed test, so a window that was closed mid-save is never left
            // busy.
            _saving = false;

            if (_disposed)
            {
                // The save went through whether or not anyone is left to hear about it, so the other
                // windows still have to be told that it is saved.
                if (answer.Ok) RaiseStoreChanged(asked.Code, false);
                return answer.Ok;
            }

            if (!answer.Ok)
            {
                Notice = NoticeKind.SaveFailed;
                NoticeError = answer.Error;
                LogLine("could not save " + asked.Code + ": " + answer.Error);
                RaiseChanged();
                return false;
            }

            // The answer's own draft becomes the record and the baseline, not the current fields.
            _records[asked.Code] = asked;
            RebuildLists();
            _baseline = asked;
            _targetExists = true;
            _deletedHere = false;
            Notice = NoticeKind.Saved;
            RaiseChanged();
            RaiseStoreChanged(asked.Code, false);
            return true;
        }

        public void BeginDelete()
        {
            if (!CanDelete) return;
            _prompt = PromptKind.Delete;
            _promptCode = _target;
            RaiseChanged();
        }

        private async Task<bool> DeleteAsync()
        {
            // The prompt is not tested here: AnswerPromptAsync has already cleared it before
            // calling.
            if (!CanEdit || Busy || !_targetExists) return false;
            string code = _target;

            _deleting = true;
            Notice = NoticeKind.Deleting;
            NoticeError = "";
            RaiseChanged();

            ServerAnswer answer;
            try { answer = await _server.Delete(code); }
            catch (Exception error) { answer = ServerAnswer.Failed("Could not delete the formula."); LogLine("a delete threw " + error.GetType().Name); }

            _deleting = false;

            if (_disposed)
            {
                if (answer.Ok) RaiseStoreChanged(code, true);
                return answer.Ok;
            }

            if (!answer.Ok)
            {
                // The deletion did not happen, so the formula is still saved under its code.
                Notice = NoticeKind.DeleteFailed;
                NoticeError = answer.Error;
                LogLine("could not delete " + code + ": " + answer.Error);
                RaiseChanged();
                return false;
            }

            _records.Remove(code);
            RebuildLists();
            _targetExists = false;
            // The text left in the fields becomes the baseline, so it does not count as a change,
            // and Standing is Deleted until it is edited.
            _baseline = Draft();
            _deletedHere = true;
            Notice = NoticeKind.Deleted;
            RaiseChanged();
            RaiseStoreChanged(code, true);
            return true;
        }

        // =============================== The questions ===============================

        /// <summary>The user's answer to the question that is being asked: switch away, leave, or delete.</summary>
        public async Task AnswerPromptAsync(PromptAnswer answer)
        {
            // The prompt is cleared before any await, so a second answer given while a save runs
            // returns at once.
            PromptKind kind = _prompt;
            string code = _promptCode;
            if (kind == PromptKind.None) return;

            _prompt = PromptKind.None;
            _promptCode = null;
            RaiseChanged();

            switch (kind)
            {
                case PromptKind.SwitchAway:
                    if (answer == PromptAnswer.Save)
                    {
                        // Open only when the save succeeded, nothing was typed during it, and the
                        // chosen code still has a saved formula.
                        if (await SaveAsync() && !IsChanged && _records.ContainsKey(code))
                            Open(code);
                    }
                    else if (answer == PromptAnswer.Discard && _records.ContainsKey(code))
                        Open(code);
                    break;
                case PromptKind.Leave:
                    if (answer == PromptAnswer.Save)
                    {
                        // The window is allowed to close only if the save succeeded and nothing
                        // was typed while it ran.
                        if (await SaveAsync() && !IsChanged)
                            RaiseLeaveConfirmed();
                    }
                    else if (answer == PromptAnswer.Discard)
                        RaiseLeaveConfirmed();
                    break;
                case PromptKind.Delete:
                    // Any answer but Confirm just closes the question.
                    if (answer == PromptAnswer.Confirm)
                        await DeleteAsync();
                    break;
            }
        }

        /// <summary>
        /// The window wants to close.  True when it may close now; false when a question about the changes
        /// that are not saved is being asked first.
        /// </summary>
        public bool RequestLeave()
        {
            if (_disposed) return true;
            // The question is already being asked, so it is not asked again.
            if (_prompt == PromptKind.Leave) return false;

            if (IsChanged)
            {
                _prompt = PromptKind.Leave;
                _promptCode = null;
                RaiseChanged();
                return false;
            }
            return true;
        }

        // =============================== Ending ===============================

        public void Dispose()
        {
            _disposed = true;
            // Raising both tickets makes the answers to any load or check still in the air be
            // ignored.
            _loadTicket++;
            _checkTicket++;
        }

        private void RaiseChanged()
        {
            if (_disposed) return;
            Changed?.Invoke();
        }

        private void RaiseStoreChanged(string code, bool deleted)
        {
            // This is not suppressed after Dispose; the save and delete paths rely on that.
            StoreChanged?.Invoke(code, deleted);
        }

        private void RaiseLeaveConfirmed()
        {
            if (_disposed) return;
            LeaveConfirmed?.Invoke();
        }

        private void LogLine(string line)
        {
            Action<string> log = Log;
            if (log == null) return;
            // An exception thrown by the log is swallowed, so logging can never break a load,
            // check, save or delete.
            try { log("FormulaEditorV2 - " + line); }
            catch (Exception) { }
        }
    }
}
