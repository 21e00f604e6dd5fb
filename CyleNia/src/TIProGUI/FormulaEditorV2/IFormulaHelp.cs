using System;

namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>The formula help window, opened beside the editor.</summary>
    public interface IFormulaHelp : IDisposable
    {
        void Show();

        /// <summary>Points the help at the word around the caret: the text before, the selection, the text after.</summary>
        void Highlight(string before, string selection, string after);
    }
}
