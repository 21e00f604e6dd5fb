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

        public override string ToString()
        {
            return Description;
        }
    }
}
