using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio.Configuration
{
    /// <summary>
    /// An exchange a strategy can include, one element of CONFIG/EXCHANGES: CODE (or the
    /// element's name) is the config key, for example X_NYSE or XN, written as X_NYSE=on.
    /// </summary>
    public class Exchange
    {
        public string InternalCode { get; private set; }
        public string Description { get; private set; }

        public Exchange(XmlNode node)
        {
            InternalCode = node.Property("CODE", node.SafeName());
            Description = node.PropertyForCulture("DESCRIPTION", InternalCode);
        }

        /// <summary>
        /// An exchange is the same exchange whichever config it was read from: each strategy of a
        /// Configure All is read into its own objects, and the exchanges ticked or unticked there
        /// are found in each strategy by code.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (obj as Exchange)?.InternalCode == InternalCode;
        }

        public override int GetHashCode()
        {
            return InternalCode == null ? 0 : InternalCode.GetHashCode();
        }

        public override string ToString()
        {
            return Description;
        }
    }
}
