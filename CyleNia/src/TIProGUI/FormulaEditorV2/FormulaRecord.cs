using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>One formula as the catalog holds it.</summary>
    /// <remarks>
    /// <see cref="Format" /> and <see cref="Graphics" /> are the <em>internal</em> values
    /// (<c>p</c>, <c>%R</c>, <c>RBCone</c>).
    /// </remarks>
    public sealed class FormulaRecord
    {
        /// <param name="source">
        /// Line breaks are stored as <c>"\r\n"</c>.
        /// </param>
        public FormulaRecord(string code, string source, string description, string units,
            string format, string graphics)
        {
            // Every field is non-null from here on, so IsBlank, Title and SameFieldsAs use them
            // without null checks.
            Code = code ?? "";
            // Every break is stored as "\r\n", so "a\nb" and "a\r\nb" compare equal in
            // SameFieldsAs.
            Source = FormulaTextRules.NormalizeBreaks(source);
            Description = description ?? "";
            Units = units ?? "";
            // A blank format is stored as "p", so a blank format read from XML and the one Blank
            // gives are the same.
            Format = FormulaChoices.NormalizeFormat(format);
            Graphics = FormulaChoices.NormalizeGraphics(graphics);
        }

        /// <summary>Internal code — <c>U0</c> to <c>U99</c>.</summary>
        public string Code { get; private set; }

        public string Source { get; private set; }
        public string Description { get; private set; }
        public string Units { get; private set; }

        /// <summary>Internal value, <c>p</c> when blank.</summary>
        public string Format { get; private set; }

        /// <summary>Internal value, <c>""</c> for none.</summary>
        public string Graphics { get; private set; }

        /// <summary>
        /// An empty formula under <paramref name="code" />.
        /// </summary>
        public static FormulaRecord Blank(string code)
        { return new FormulaRecord(code, "", "", "", "p", ""); }

        public static FormulaRecord FromXml(XmlElement element)
        {
            return new FormulaRecord(
                XmlHelper.Property(element, "internal_code", ""),
                XmlHelper.Property(element, "source", ""),
                XmlHelper.Property(element, "description", ""),
                XmlHelper.Property(element, "units", ""),
                XmlHelper.Property(element, "format", ""),
                XmlHelper.Property(element, "graphics", ""));
        }

        /// <summary>
        /// No source, no description and no units.
        /// </summary>
        public bool IsBlank
        {
            get
            {
                // Format and Graphics are not looked at; a record with only a graphics style still
                // counts as blank.
                return Source.Length == 0 && Description.Length == 0 && Units.Length == 0;
            }
        }

        /// <summary>
        /// Every field but the code is the same.
        /// </summary>
        public bool SameFieldsAs(FormulaRecord other)
        {
            // Code is left out, so a record moved with WithCode still matches its original.
            return other != null
                && Source == other.Source && Description == other.Description
                && Units == other.Units && Format == other.Format
                && Graphics == other.Graphics;
        }

        /// <summary>The same contents under <paramref name="code" />.</summary>
        public FormulaRecord WithCode(string code)
        {
            return new FormulaRecord(code, Source, Description, Units, Format, Graphics);
        }

        /// <summary>
        /// The code, with the description and units when there are any.
        /// </summary>
        public string Title
        {
            get
            {
                string title = Code;
                if (Description.Length > 0)
                {
                    title += " — " + Description;
                    // Units show only after a description, e.g. "U3 — Spread (bp)"; units alone
                    // give just "U3".
                    if (Units.Length > 0) title += " (" + Units + ")";
                }
                return title;
            }
        }

        public override string ToString()
        { return Title; }
    }
}
