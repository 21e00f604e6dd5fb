using System.Windows.Forms;

namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>What the formula editor window needs from the rest of the program.</summary>
    public interface IFormulaEditorWorld
    {
        IFormulaServer Server { get; }

        /// <summary>The connection's name, for the window's saved layout.</summary>
        string ConnectionName { get; }

        void RecordUse(string what);

        /// <summary>Asks the open windows to refresh, after a formula they may show changed.</summary>
        void RefreshWindows();

        IFormulaHelp OpenHelp(Form near);

        void Log(string line);
    }
}
