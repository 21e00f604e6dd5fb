using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.SymbolListEditorV2
{
    public enum ListSort { Name, Size, Created }

    // Rows() is the table the dropdown shows; Symbols the members of one list.
    public interface ISymbolListServer
    {
        /// <summary>
        /// False until the server has the lists loaded.
        /// </summary>
        bool Ready { get; }
        /// <summary>
        /// Raised when the list table changes, so callers read Rows() again.
        /// </summary>
        event Action Changed;

        IReadOnlyList<SymbolListRow> Rows();
        HashSet<string> Symbols(int id);

        void Refresh();
        /// <summary>
        /// Returns the id of the new list.
        /// </summary>
        int Create(string name);
        void Rename(int id, string name);
        void Delete(int id);
        /// <summary>
        /// Saves the full membership together with what was added and removed since load.
        /// </summary>
        void Save(int id, IReadOnlyCollection<string> symbols,
                  IReadOnlyCollection<string> added, IReadOnlyCollection<string> removed);
    }

    // Union, Common, First Only.
    public enum SymbolSetOperation { Union, Common, FirstOnly }
}
