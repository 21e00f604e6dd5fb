using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio.Configuration
{
    /// <summary>
    /// A column that cannot be filtered, one element of CONFIG/DISPLAY_ONLY_FIELDS: CODE (or the
    /// element's name, for example D_Symbol) and DESCRIPTION.
    /// </summary>
    public class DisplayOnlyField : IDisplayColumn
    {
        public string InternalCode { get; private set; }
        public string Description { get; private set; }

        public DisplayOnlyField(XmlNode node)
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
