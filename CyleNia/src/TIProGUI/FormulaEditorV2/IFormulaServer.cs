using System.Threading.Tasks;

namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>Where the user's formulas live: list, syntax check, save and delete.</summary>
    public interface IFormulaServer
    {
        Task<FormulaListResult> LoadAll();

        Task<SyntaxVerdict> Check(string source);

        Task<ServerAnswer> Save(FormulaRecord formula);

        Task<ServerAnswer> Delete(string code);
    }
}
