using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio.Configuration
{
    /// <summary>
    /// An alert type, one element of CONFIG/ALERT_TYPES: CODE (or the element's name),
    /// DESCRIPTION and QUALITY_NAME, the description of the alert's own filter (its quality), as
    /// general_info sends it. A strategy turns it on with Sh_&lt;code&gt;=on and sets the filter
    /// with Q&lt;code&gt;.
    /// </summary>
    public class Alert
    {
        public string InternalCode { get; private set; }
        public string Description { get; private set; }
        /// <summary>
        /// "" when the alert has no filter of its own.
        /// </summary>
        public string FilterDescription { get; private set; }

        public Alert(XmlNode node)
        {
            InternalCode = node.Property("CODE", node.SafeName());
            Description = node.PropertyForCulture("DESCRIPTION", InternalCode);
            FilterDescription = node.PropertyForCulture("QUALITY_NAME", "");
        }

        public bool HasFilter()
        {
            return !string.IsNullOrEmpty(FilterDescription);
        }

        public override string ToString()
        {
            return Description;
        }
    }
}
