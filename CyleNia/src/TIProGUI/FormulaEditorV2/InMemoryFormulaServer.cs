using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>
    /// An <see cref="IFormulaServer"/> that keeps everything in this computer's memory: the formulas, the
    /// records of what was sent, and the answers it gives.  It stands in for the server so the editor can
    /// be opened with made-up formulas, or tested, without an account and without talking to the server.
    /// 
    /// The answers do not have to arrive the instant they are asked for: give it a <see cref="Gate"/> -- a
    /// method that names what is being asked and then waits until whoever calls it says "go" -- and it will
    /// not answer until told.
    /// </summary>
    public sealed class InMemoryFormulaServer : IFormulaServer
    {
        private readonly Dictionary<string, FormulaRecord> _formulas =
            new Dictionary<string, FormulaRecord>();

        private readonly List<string> _checked = new List<string>();          // what was asked to be checked, in order
        private readonly List<FormulaRecord> _saved = new List<FormulaRecord>(); // each thing that was saved, in order
        private readonly List<string> _deleted = new List<string>();          // each code deleted, in order

        /// <summary>
        /// A formula whose code was already given replaces the earlier one, so the last one passed
        /// in for a code is the one kept.
        /// </summary>
        public InMemoryFormulaServer(params FormulaRecord[] formulas)
        {
            foreach (FormulaRecord formula in formulas)
                _formulas[formula.Code] = formula;
        }

        // =============================== What to find out ===============================

        /// <summary>
        /// Called before each request is answered, with the request's name: load, check, save or delete.  The
        /// request is not answered until the Task this returns completes, so this is how a test holds an
        /// answer back; leave it null and answers are immediate.  A request whose Task is faulted makes the
        /// call fail, which is how a test gives a server that is down.
        /// </summary>
        public Func<string, Task> Gate { get; set; }

        /// <summary>
        /// When set, the next load fails with this message (the flag then clears).  A save or a delete fails
        /// with its own message for as long as that one is set.
        /// </summary>
        public string FailLoad { get; set; }
        public string FailSave { get; set; }
        public string FailDelete { get; set; }

        /// <summary>When set, every check is answered "no answer", with this message.</summary>
        public string NoAnswerToChecks { get; set; }

        // =============================== What to read ===============================

        /// <summary>The texts that were asked to be checked, in order.</summary>
        public IReadOnlyList<string> Checked => _checked;

        /// <summary>Everything that was saved, in the order the saves were answered.</summary>
        public IReadOnlyList<FormulaRecord> Saved => _saved;

        /// <summary>The codes that were deleted, in the order.</summary>
        public IReadOnlyList<string> Deleted => _deleted;

        /// <summary>How many times the editor has asked for the list (a window asks once when it opens).</summary>
        public int Loads { get; private set; }

        /// <summary>The formulas as they stand now (a shallow copy, in code order).</summary>
        public IReadOnlyList<FormulaRecord> Stored
            => _formulas.Values.OrderBy(f => f.Code, Comparer<string>.Create(FormulaCodes.Compare)).ToList();

        private async Task Wait(string request)
        {
            // The gate is read once, so the null test and the call always use the same delegate
            // even if Gate is set again meanwhile.
            Func<string, Task> gate = Gate;
            if (gate != null)
                await gate(request);
        }

        // =============================== IFormulaServer ===============================

        public async Task<FormulaListResult> LoadAll()
        {
            // The wait comes first, so a held load is not counted in Loads, and does not use up
            // FailLoad, until the gate lets it through.
            await Wait("load");
            Loads++;
            // Only the first load to get past the gate sees the failure; the flag is cleared
            // before the next one.
            if (FailLoad is string error) { FailLoad = null; return FormulaListResult.Failed(error); }

            return FormulaListResult.Success(_formulas.Values.ToList());
        }

        public async Task<SyntaxVerdict> Check(string source)
        {
            await Wait("check");
            // Every check that gets past the gate is recorded, including the ones that are then
            // answered "no answer".
            _checked.Add(source);
            if (NoAnswerToChecks is string message) return SyntaxVerdict.NoAnswer(message);

            return Judge(source);
        }

        public async Task<ServerAnswer> Save(FormulaRecord formula)
        {
            await Wait("save");
            // A failed save leaves the store and Saved as they were. FailSave stays set, unlike
            // FailLoad.
            if (FailSave is string error) return ServerAnswer.Failed(error);

            // Saved keeps every save, repeats of the same code included; the dictionary keeps only
            // the latest one for each code.
            _saved.Add(formula);
            _formulas[formula.Code] = formula;
            return ServerAnswer.Success;
        }

        public async Task<ServerAnswer> Delete(string code)
        {
            await Wait("delete");
            if (FailDelete is string error) return ServerAnswer.Failed(error);

            // Deleting a code that is not stored still succeeds and is recorded.
            _deleted.Add(code);
            _formulas.Remove(code);
            return ServerAnswer.Success;
        }

        /// <summary>
        /// True when the text would be accepted, and, if it is, whether it can also be used in Top Lists --
        /// decided here so the editor works without a server.
        /// </summary>
        public static SyntaxVerdict Judge(string source)
        {
            // Null is judged like empty text. Text that is only whitespace is rejected at position
            // 0.
            source = source ?? "";
            if (source.Trim().Length == 0) return SyntaxVerdict.Invalid("There is no formula.", 0);

            var opened = new Stack<int>();     // where each ( is waiting for its )
            int inside_a_name = -1;            // where the name that is being read began, or -1

            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];

                // Inside [ ] only another [ is looked at: parentheses and any other character
                // pass. For example "[a(b]" is valid.
                if (inside_a_name >= 0)
                {
                    if (c == '[')
                        return SyntaxVerdict.Invalid("A field name cannot contain [.", i);
                    if (c == ']')
                        inside_a_name = -1;
                    continue;
                }

                // The bracket tests come before the parenthesis tests, so a ( inside a name never
                // reaches the stack.
                if (c == '[') { inside_a_name = i; continue; }
                if (c == ']') return SyntaxVerdict.Invalid("There is a ] with no [ before it.", i);
                if (c == '(')
                {
                    opened.Push(i);
                    continue;
                }
                if (c == ')')
                {
                    if (opened.Count == 0) return SyntaxVerdict.Invalid("There is a ) with no ( before it.", i);
                    opened.Pop();
                    continue;
                }

                // Besides these, letters, digits and whitespace are allowed, plus the ( ) [ ]
                // handled above.
                if (!char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c)
                    && "+-*/.,<>=!&|%@_".IndexOf(c) < 0)
                    return SyntaxVerdict.Invalid("Unexpected " + c + ".", i);
            }

            if (inside_a_name >= 0) return SyntaxVerdict.Invalid("This [ is never closed.", inside_a_name);
            // Peek gives the most recently opened ( that is still waiting. In "(a(b" that is the
            // one at 2.
            if (opened.Count > 0) return SyntaxVerdict.Invalid("This ( is never closed.", opened.Peek());

            // This is never empty, because whitespace-only text was rejected above.
            string rest = source.TrimEnd();
            // The location is source.Length, one past the end and past any trailing whitespace.
            // '.', '%', '@' and '_' are not in this list, so "a." is not rejected here.
            if ("+-*/<>=!&|,".IndexOf(rest[rest.Length - 1]) >= 0)
                return SyntaxVerdict.Invalid("The formula ends too soon.", source.Length);

            // Top Lists are allowed only when there is no '@' anywhere, a '@' inside a field name
            // included.
            return SyntaxVerdict.Valid(source.IndexOf('@') < 0);
        }
    }
}
