namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>
    /// The sentences of the editor, kept apart from the form, so the rule for each of them -- which check
    /// line to show, what the notice says, what the title does, what a change will ask -- can be tested
    /// without a screen.
    /// </summary>
    public static class FormulaEditorText
    {
        public const string WindowTitle = "Formula Editor";
        public const string LoadingLine = "Loading your formulas…";
        public const string NothingToCheck = "Type a formula above; it is checked as you type.";
        public const string Checking = "Checking…";

        /// <summary>What the check line says, given what the server has said about the text.</summary>
        public static string CheckLine(CheckState state, bool topList, string message)
        {
            switch (state)
            {
                case CheckState.Checking: return Checking;
                // For example, topList false gives "✔ Valid for Alerts only".
                case CheckState.Valid: return "✔ Valid for Alerts " + (topList ? "and Top Lists" : "only");
                case CheckState.Invalid: return "✘ " + message;
                case CheckState.NoAnswer:
                    // An empty message from the server falls back to a fixed sentence, so the line
                    // is never blank.
                    return string.IsNullOrEmpty(message) ? "The formula could not be checked." : message;
                // Idle, and any state not listed, shows the hint to type.
                default: return NothingToCheck;
            }
        }

        /// <summary>The one line under the buttons: what Save and Delete have been doing.</summary>
        public static string NoticeLine(NoticeKind kind, string code, string error)
        {
            switch (kind)
            {
                case NoticeKind.Saving: return "Saving " + code + "…";
                case NoticeKind.Saved: return "Saved " + code + ".";
                case NoticeKind.SaveFailed: return "Not saved. " + error;
                case NoticeKind.Deleting: return "Deleting " + code + "…";
                case NoticeKind.Deleted: return "Deleted " + code + ". The text is still here: Save puts it back.";
                case NoticeKind.DeleteFailed: return "Not deleted. " + error;
                // NoticeKind.None, and anything not listed, clears the line.
                default: return "";
            }
        }

        /// <summary>The small word above the text that says how it compares with the saved copy.</summary>
        public static string StandingWord(FormulaStanding standing)
        {
            switch (standing)
            {
                case FormulaStanding.Saved: return "Saved";
                case FormulaStanding.Edited: return "Edited";
                case FormulaStanding.Deleted: return "Deleted";
                // Every standing not listed above is shown as "New".
                default: return "New";
            }
        }

        /// <summary>Part of the window title, so two of these windows can be told apart: which formula, and how it stands.</summary>
        public static string CaptionNote(string target, FormulaStanding standing)
        {
            if (string.IsNullOrEmpty(target)) return "";
            // Only Saved shows the bare code. Edited and New both read "not saved", for example
            // "U3 · not saved"; Deleted reads "U3 · deleted".
            return standing == FormulaStanding.Saved ? target : target + " · " + (standing == FormulaStanding.Deleted ? "deleted" : "not saved");
        }

        /// <summary>The heading of the question a change of plan asks about.</summary>
        public static string PromptTitle(PromptKind kind, string code)
        {
            // Every kind other than Delete, so both Leave and SwitchAway, gets the save heading.
            return kind == PromptKind.Delete ? "Delete " + code + "?" : "Save changes to " + code + "?";
        }

        /// <summary>The sentence of that same question.</summary>
        public static string PromptBody(PromptKind kind, string title, string otherCode)
        {
            switch (kind)
            {
                case PromptKind.SwitchAway:
                    // The first word of the sentence is the title that is passed in, not a code.
                    return title + " has changes that are not saved. Save them before opening " + otherCode + "?";
                case PromptKind.Leave:
                    return title + " has changes that are not saved. Save them before the window closes?";
                case PromptKind.Delete:
                    return title + " will be removed from your account. Windows that use it may stop showing that column or filter. The text stays in the editor until you leave it, so Save can put it back.";
                default: return "";
            }
        }

        public static string SaveAnd(PromptKind kind, string otherCode)
        {
            // Every kind other than SwitchAway gets the wording for closing.
            return kind == PromptKind.SwitchAway ? "Save and open " + otherCode : "Save and close";
        }

        public static string DiscardWord(PromptKind kind)
        {
            // Same split as SaveAnd: only SwitchAway talks about discarding.
            return kind == PromptKind.SwitchAway ? "Discard changes" : "Close without saving";
        }
    }
}
