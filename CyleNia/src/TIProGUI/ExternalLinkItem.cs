using System.Collections.Generic;
using AxCyleNiaGenericConnector3Proj1;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// One named external link: the connector control that passes symbols to the other program,
    /// the symbol translation rule it uses and the symbols waiting to be sent.
    /// </summary>
    public class ExternalLinkItem
    {
        public string Name;
        public string SymbolTranslationName;
        public AxCyleNiaGenericConnector3X Connector;
        public readonly List<string> Symbols = new List<string>();
    }
}
