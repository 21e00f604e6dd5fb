/*
 * Fills a cell with a background color and, when both the fat and thin numeric inputs have values,
 * draws a triangle scaled from them. The constructor keeps the four caller factories as given for
 * encoding and equality, and also builds an adjusted list: fat and thin passed through
 * GuiDataNode.GetFactory, the color pair passed through FixColorFactories. GetData applies runtime
 * replacements to that adjusted list, and Paint reads the resulting entries by fixed index.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.XML;
using Factory = CyleNia.ZenbeLio.DataNode.Factory;

namespace CyleNia.TIProGUI {
    /// <summary>
    /// A viewer that draws a triangle.
    /// It shows a "fat" value and a "thin" value.
    /// It takes 4 inputs.  The fat value, the colors to use, and the thin value.
    /// </summary>
    [XmlSerializerInit("*")]
    public class DataNodeTriangleViewer : DataNodeViewer, XmlSerializer.Self {
        /// <summary>
        /// the input where we get the value for the fat bar
        /// </summary>
        public Factory FatValueFactory { get; private set; }
        /// <summary>
        /// the input where we get the color values
        /// </summary>
        public Factory ForegroundFactory { get; private set; }
        public Factory BackgroundFactory { get; private set; }
        public Factory ThinValueFactory { get; private set; }
        /// <summary>
        /// These indexes must match the argument order given to StaticList.Create in the
        /// constructor, since Paint reads the data list by position.
        /// </summary>
        const int FAT_VALUE_INDEX = 0;
        const int FOREGROUND_INDEX = 1;
        const int BACKGROUND_INDEX = 2;
        const int THIN_VALUE_INDEX = 3;
        /// <summary>
        /// This is what we give to DataNodeList.
        /// We use an array of factories to make DataNodeList.
        /// </summary>
        private readonly StaticList _effectiveFactories;
        public DataNodeTriangleViewer(
                                Factory fat,
                                Factory foreground,
                                Factory background,
                                Factory thin) {
            // The properties are set before the parameters are reassigned below, so Encode, Equals
            // and GetHashCode see the caller's factories rather than the adjusted ones.
            FatValueFactory = fat;
            ForegroundFactory = foreground;
            BackgroundFactory = background;
            ThinValueFactory = thin;
            fat = GuiDataNode.GetFactory(fat);
            thin = GuiDataNode.GetFactory(thin);
            FixColorFactories(ref foreground, ref background);
            _effectiveFactories = StaticList.Create(fat, foreground, background, thin);
        }

        /// <see cref="DataNodeViewer.GetData"/>
        public override DataNodeList GetData(Dictionary<string, object> replacements) {
            // Each call builds a new DataNodeList from the adjusted factories with the given
            // replacements applied.
            return DataNodeList.Create(_effectiveFactories.ReplaceWith(replacements));
        }

        /// <see cref="DataNodeViewer.GetForCopy"/>
        public override string GetForCopy(DataNodeList data) {
            return "";
        }

        /// <see cref="DataNodeViewer.Paint"/>
        protected override void Paint(DataNodeList data, Graphics graphics, Rectangle bounds, Color ForeColor, Color BackColor, bool alwaysUseTheseColors) {
            // Unless the caller forces its own colors, MergeColors may replace ForeColor and
            // BackColor with the color inputs from the data.
            if (!alwaysUseTheseColors) {
                MergeColors(ref ForeColor, ref BackColor, data[FOREGROUND_INDEX], data[BACKGROUND_INDEX]);
            }
            // The background is filled on every paint, so a cell whose fat or thin value is
            // missing still shows a plain background.
            using (Brush background = new SolidBrush(BackColor)) {
                graphics.FillRectangle(background, bounds);
            }
            double? fat = data.GetDouble(FAT_VALUE_INDEX);
            double? thin = data.GetDouble(THIN_VALUE_INDEX);
            if (fat.HasValue && thin.HasValue) {
                using (Brush foreground = new SolidBrush(ForeColor)) {
                    // Inputs are read as percentages: a fat value of 75 and a thin value of 40
                    // reach DrawTriangle as 0.75 and 0.4.
                    DrawTriangle(graphics, bounds, fat.Value / 100.0, thin.Value / 100.0, foreground);
                }
            }
        }

        #region xml serialization
        const string TYPE = "DATA_NODE_TRIANGLE_VIEWER";
        public void Encode(XmlElement body) {
            Encode(body, TYPE,
                FatValueFactory, ForegroundFactory, BackgroundFactory,
                ThinValueFactory);
        }
        static void XmlSerializerInit() {
            RegisterDecoder(TYPE, typeof(DataNodeTriangleViewer));
        }
        /// <summary>
        /// Equality compares the four caller factories, and GetHashCode hashes the same four, so
        /// equal viewers hash alike.
        /// </summary>
        public override bool Equals(object obj) {
            if (this == obj) {
                return true;
            }
            if (!(obj is DataNodeTriangleViewer)) {
                return false;
            }
            var that = (DataNodeTriangleViewer)obj;
            return Equals(FatValueFactory, that.FatValueFactory)
                && Equals(ForegroundFactory, that.ForegroundFactory)
                && Equals(BackgroundFactory, that.BackgroundFactory)
                && Equals(ThinValueFactory, that.ThinValueFactory);
        }
        public override int GetHashCode() {
            return MakeHashCode(
                FatValueFactory, ForegroundFactory, BackgroundFactory,
                ThinValueFactory);
        }
        #endregion xml serialization
    }
}
