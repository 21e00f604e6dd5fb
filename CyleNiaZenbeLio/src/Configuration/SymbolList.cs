using System.Collections.Generic;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio.Configuration
{
    /// <summary>
    /// A symbol list, one element of CONFIG/SYMBOL_LISTS: ID, OWNER (0 for the user's own lists),
    /// NAME, DESCRIPTION and FOLDER, the folders it sits in joined by "/". The config key is
    /// SL_&lt;owner&gt;_&lt;id&gt;, written as SL_0_12=on.
    /// </summary>
    public class SymbolList
    {
        public string InternalCode { get; private set; }
        public int Id { get; private set; }
        public string ListName { get; private set; }
        public string Description { get; private set; }
        /// <summary>
        /// Outermost folder first; empty for a list outside any folder.
        /// </summary>
        public List<string> FolderPath { get; private set; }

        public SymbolList(XmlNode node)
        {
            Id = node.Property("ID", 0);
            InternalCode = node.Property("CODE", "SL_" + node.Property("OWNER", 0) + "_" + Id);
            ListName = node.PropertyForCulture("NAME", "");
            Description = node.PropertyForCulture("DESCRIPTION", ListName);
            FolderPath = new List<string>();
            foreach (string folder in node.Property("FOLDER", "").Split('/'))
                if (folder.Length > 0)
                    FolderPath.Add(folder);
        }

        /// <summary>
        /// A list the user just made, not yet sent by the server.
        /// </summary>
        public SymbolList(string name, int id, int owner)
        {
            Id = id;
            InternalCode = "SL_" + owner + "_" + id;
            ListName = name;
            Description = name;
            FolderPath = new List<string>();
        }

        public override string ToString()
        {
            return ListName;
        }
    }
}
