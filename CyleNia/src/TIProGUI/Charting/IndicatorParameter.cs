using CyleNia.XML;
using System.Xml;

namespace CyleNia.TIProGUI.Charting {
    /// <summary>
    /// This class stores the description of indicator parameter from the indicator header.
    /// </summary>
    public class IndicatorParameter {

        // The parameter name.
        public string Name { get; set; }
        // A Reference number that references which column is needed as an Indicator parameter.
        public string ReferenceId { get; set; }
        // Indicates a parameter output format, i.e. general, percent, e.t.c.
        public string Format { get; set; }
        // Parameter description.
        public string Description { get; set; }
        // The minimum possible value of parameter
        public double Minimum { get; set; }
        // The maximum possible value of parameter
        public double Maximum { get; set; }
        // Indicates Column Id
        public int ColumnId { get; set; }
        // Indicates which value should be taken by Default.
        public double DefaultValue { get; set; }
        // The setting value
        public double Value { get; set; }

        public IndicatorParameter() {
        }

        /// <summary>
        /// Saves this specific indicator parameter object.
        /// </summary>
        /// <param name="parent">The parent XML node.</param>
        public void SaveLayout(XmlNode parent) {
            // Keys are written without an index suffix, so reading them back needs Restore with no
            // index.
            XmlHelper.SetProperty(parent, "NAME", Name);
            XmlHelper.SetProperty(parent, "REFERENCE_ID", ReferenceId);
            XmlHelper.SetProperty(parent, "DESCRIPTION", Description);
            XmlHelper.SetProperty(parent, "FORMAT", Format);
            XmlHelper.SetProperty(parent, "MINIMUM", Minimum);
            XmlHelper.SetProperty(parent, "MAXIMUM", Maximum);
            XmlHelper.SetProperty(parent, "DEFAULT_VALUE", DefaultValue);
            XmlHelper.SetProperty(parent, "VALUE", Value);
        }

        /// <summary>
        /// Restores parameter from the selected node.
        /// </summary>
        /// <param name="description">The description node.</param>
        /// <param name="index">The parameter index.</param>
        public void Restore(XmlNode description, int? index = null) {
            // With no index the keys are the bare names, e.g. "NAME"; with index 2 they become
            // "NAME2", so several parameters can share one description node.
            string indx = "";
            if (index != null) {
                indx = index.ToString();
            }
            Name = XmlHelper.Property(description, "NAME" + indx, "");
            ReferenceId = XmlHelper.Property(description, "REFERENCE_ID" + indx, "");
            Description = XmlHelper.Property(description, "DESCRIPTION" + indx, "");
            Format = XmlHelper.Property(description, "FORMAT" + indx, "");
            // A missing MINIMUM or MAXIMUM falls back to the range 1 to 100, while a missing
            // DEFAULT_VALUE falls back to 0, which lies outside that range.
            Minimum = XmlHelper.Property(description, "MINIMUM" + indx, 1.0);
            Maximum = XmlHelper.Property(description, "MAXIMUM" + indx, 100);
            DefaultValue = XmlHelper.Property(description, "DEFAULT_VALUE" + indx, 0.0);
            // ColumnId is read here but SaveLayout never writes it, so a layout saved and restored
            // by this class alone comes back with ColumnId 0 unless another writer stored
            // COLUMN_ID.
            ColumnId = XmlHelper.Property(description, "COLUMN_ID" + indx, 0);
            Value = XmlHelper.Property(description, "VALUE" + indx, double.NaN);
            // A missing VALUE reads as NaN, so a parameter never saved takes its default; a stored
            // NaN is treated the same way.
            if (double.IsNaN(Value)) {
                Value = DefaultValue; // and use the default value from the parameter description.
            }
        }

        /// <summary>
        /// Makes a deep copy of indicator parameter.
        /// </summary>
        /// <returns>The deep copy of indicator parameter.</returns>
        public IndicatorParameter DeepCopy() {
            // All members are strings or doubles, so copying each field gives an independent copy.
            return new IndicatorParameter() {
                Name = this.Name,
                ReferenceId = this.ReferenceId,
                Description = this.Description,
                Format = this.Format,
                Minimum = this.Minimum,
                Maximum = this.Maximum,
                DefaultValue = this.DefaultValue,
                ColumnId = this.ColumnId,
                Value = this.Value
            };
        }
    }

}
