using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio.Configuration
{
    /// <summary>
    /// A window-specific filter, one element of CONFIG/WINDOW_SPECIFIC_FILTERS: CODE (or the
    /// element's name), DESCRIPTION and UNITS. A strategy limits it with Min&lt;code&gt; and
    /// Max&lt;code&gt; and can show it as a column.
    /// </summary>
    public class Filter : IDisplayColumn
    {
        public string InternalCode { get; private set; }
        public string Description { get; private set; }
        public string Units { get; private set; }

        public Filter(XmlNode node)
        {
            InternalCode = node.Property("CODE", node.SafeName());
            Description = node.PropertyForCulture("DESCRIPTION", InternalCode);
            Units = node.PropertyForCulture("UNITS", "");
        }

        /// <summary>
        /// The description with its units, for example "Price ($)".
        /// </summary>
        public string LongDescription
        {
            get
            {
                if (string.IsNullOrEmpty(Units))
                    return Description;
                return Description + " (" + Units + ")";
            }
        }

        /// <summary>
        /// The config key of the lower limit, also the name of its icon.
        /// </summary>
        public string MinCode
        {
            get { return "Min" + InternalCode; }
        }

        /// <summary>
        /// The config key of the upper limit, also the name of its icon.
        /// </summary>
        public string MaxCode
        {
            get { return "Max" + InternalCode; }
        }

        public override string ToString()
        {
            return LongDescription;
        }
    }
}
