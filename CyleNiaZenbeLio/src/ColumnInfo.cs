using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// One column of a window: the server describes it in the COLUMNS list of a config reply, one
    /// element per column, and the GUI makes its own with an object initializer. The element's
    /// name is the wire name, the key of the column's value in each RowData, for example
    /// &lt;c_Price CODE="Price" DESCRIPTION="Price" UNITS="$" FORMAT="p"/&gt;.
    /// Treat a column that a TopListInfo or a window already holds as immutable; the GUI only sets
    /// its display settings (GradientInfo, DefaultVisible, ...) on columns it owns.
    /// </summary>
    public class ColumnInfo : CyleNia.ZenbeLio.Configuration.IDisplayColumn
    {
        /// <summary>
        /// The server's code for the field, for example "Price" or "FCP".
        /// </summary>
        public string InternalCode { get; set; }

        private string _wireName;
        /// <summary>
        /// The key of this column in each row. A column that was given only an InternalCode reads
        /// the top-list form of it, "c_" + InternalCode.
        /// </summary>
        public string WireName
        {
            get
            {
                if ((null == _wireName) && (null != InternalCode))
                    return "c_" + InternalCode;
                return _wireName;
            }
            set
            {
                _wireName = value;
            }
        }

        public string Description { get; set; }

        public string Units { get; set; }

        /// <summary>
        /// How to show the value: a number of decimals ("0".."7"), "p" for a price, or a named
        /// mode such as "percent", "t" or "symbolplus".
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// The header shows text instead of the column's icon.
        /// </summary>
        public bool TextHeader { get; set; }

        /// <summary>
        /// A graphics code for the cell, for example "Exch"; null for plain text.
        /// </summary>
        public string Graphics { get; set; }

        /// <summary>
        /// A sample text whose width is the column's starting width.
        /// </summary>
        public string SizeHint { get; set; }

        public int MinimumWidth { get; set; }

        /// <summary>
        /// The width the column starts with; 0 leaves it to SizeHint or the grid.
        /// </summary>
        public int PreferredWidth { get; set; }

        /// <summary>
        /// 0 means no limit.
        /// </summary>
        public int MaximumWidth { get; set; }

        public bool DefaultVisible { get; set; }

        public bool FillMode { get; set; }

        public bool WrapMode { get; set; }

        public bool HideProfitDigits { get; set; }

        /// <summary>
        /// The cells change between server messages (a clock, a live price) and are repainted on
        /// the window's timer.
        /// </summary>
        public bool RealTimeUpdates { get; set; }

        /// <summary>
        /// The values of a red-white-green colouring the column asks for; null when not given.
        /// </summary>
        public double? MinForColor { get; set; }
        public double? MidForColor { get; set; }
        public double? MaxForColor { get; set; }

        /// <summary>
        /// Numbers are coloured by this; null leaves the cells plain.
        /// </summary>
        public GradientInfo GradientInfo { get; set; }

        /// <summary>
        /// An empty cell of a coloured column is painted light gray.
        /// </summary>
        public bool UseEmptyColor { get; set; }

        /// <summary>
        /// When set, the cell's text picks its background colour.
        /// </summary>
        public Func<string, Color> CustomBackgroundColor { get; set; }

        public ColumnInfo()
        {
            DefaultVisible = true;
            UseEmptyColor = true;
        }

        /// <summary>
        /// Reads one element of the server's COLUMNS list (or of the GUI's own config). A null node
        /// gives an empty column.
        /// </summary>
        public ColumnInfo(XmlNode node) : this()
        {
            if (null == node)
                return;
            InternalCode = node.Property("CODE", (string)null);
            _wireName = node.SafeName(null);
            Description = node.PropertyForCulture("DESCRIPTION", "");
            Units = node.PropertyForCulture("UNITS", "");
            Format = node.Property("FORMAT", "");
            TextHeader = node.Property("TEXT_HEADER", false);
            Graphics = node.Property("GRAPHICS", (string)null);
            SizeHint = node.Property("SIZE_HINT", (string)null);
            MinimumWidth = node.Property("MINIMUMWIDTH", 0);
            MaximumWidth = node.Property("MAXIMUMWIDTH", 0);
            PreferredWidth = node.Property("PREFERREDWIDTH", 0);
            DefaultVisible = node.Property("DEFAULT_VISIBLE", true);
            FillMode = node.Property("FILL_MODE", false);
            WrapMode = node.Property("WRAP_MODE", false);
            HideProfitDigits = node.Property("HIDE_PROFIT_DIGITS", false);
            RealTimeUpdates = node.Property("REAL_TIME_UPDATES", false);
            MinForColor = node.PropertyDouble("MIN_FOR_COLOR");
            MidForColor = node.PropertyDouble("MID_FOR_COLOR");
            MaxForColor = node.PropertyDouble("MAX_FOR_COLOR");
        }

        /// <summary>
        /// A column that a window describes in its own config; formType names that window.
        /// </summary>
        public ColumnInfo(XmlNode node, string formType) : this(node)
        {
        }

        /// <summary>
        /// A column from the cascading config list: the first node of the list describes it.
        /// </summary>
        public ColumnInfo(List<XmlNode> nodes, string formType) : this(XmlHelper.Select(nodes))
        {
        }

        /// <summary>
        /// A decimal-count format or a price.
        /// </summary>
        public bool IsNumeric()
        {
            if (Format == "p")
                return true;
            int digits;
            return ServerFormats.TryParse(Format, out digits);
        }

        /// <summary>
        /// The description with its units, for example "Price ($)".
        /// </summary>
        public string LongDescription()
        {
            if (string.IsNullOrEmpty(Units))
                return Description;
            return Description + " (" + Units + ")";
        }

        public void DebugString(StringBuilder sb)
        {
            sb.Append("ColumnInfo(InternalCode=\"");
            sb.Append(InternalCode);
            sb.Append("\", WireName=\"");
            sb.Append(WireName);
            sb.Append("\", Description=\"");
            sb.Append(Description);
            sb.Append("\", Units=\"");
            sb.Append(Units);
            sb.Append("\", Format=\"");
            sb.Append(Format);
            sb.Append("\")");
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            DebugString(sb);
            return sb.ToString();
        }

        private bool SameAs(ColumnInfo other)
        {
            if (ReferenceEquals(this, other))
                return true;
            if (null == other)
                return false;
            return InternalCode == other.InternalCode && WireName == other.WireName
                && Description == other.Description && Units == other.Units && Format == other.Format
                && TextHeader == other.TextHeader && Graphics == other.Graphics;
        }

        /// <summary>
        /// Same columns in the same order, as the server describes them. Two nulls are equal.
        /// </summary>
        public static bool Equal(IList<ColumnInfo> a, IList<ColumnInfo> b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if ((null == a) || (null == b) || (a.Count != b.Count))
                return false;
            for (int i = 0; i < a.Count; i++)
            {
                if ((null == a[i]) ? (null != b[i]) : !a[i].SameAs(b[i]))
                    return false;
            }
            return true;
        }
    }
}
