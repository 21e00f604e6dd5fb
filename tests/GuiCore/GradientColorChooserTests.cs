/*
 * Checks that a gradient colour chooser keyed on one row field colours rows by that field's value,
 * leaves rows without the field alone, and comes back intact after a Save and Load through an XML
 * element. Every test starts from RedToGreenOnFcd, a two-stop gradient from red at -1 to green at
 * 1.
 */
using System.Drawing;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests.GuiCore
{
    public class GradientColorChooserTests
    {
        private static GradientColorChooser RedToGreenOnFcd()
        {
            GradientInfo gradient = new GradientInfo();
            gradient.Add(-1, Color.Red);
            gradient.Add(1, Color.Green);
            // The rows store the value under "c_" plus this code, so FieldInternalCode holds the
            // field's name without that prefix.
            return new GradientColorChooser { FieldInternalCode = "FCD", GradientInfo = gradient };
        }

        [Fact]
        public void RowIsColouredByItsFieldWithAReadableForeground()
        {
            RowData row = new RowData();
            row.Data["c_FCD"] = 5.0;
            // 5.0 lies above the top stop at 1, so the expected background is that stop's green,
            // with white text on it.
            GradientColorChooser.ColorPair? colors = RedToGreenOnFcd().GetColors(row);
            Assert.True(colors.HasValue);
            Assert.Equal(Color.Green.ToArgb(), colors.Value.BackGround.ToArgb());
            Assert.Equal(Color.White.ToArgb(), colors.Value.ForeGround.ToArgb());
        }

        [Fact]
        public void RowWithoutTheFieldKeepsTheGridColours()
        {
            // A row with no c_FCD value gets null rather than a colour pair, which leaves the
            // grid's own colours in place.
            Assert.False(RedToGreenOnFcd().GetColors(new RowData()).HasValue);
        }

        [Fact]
        public void LoadReadsWhatSaveWrote()
        {
            XmlDocument document = new XmlDocument();
            XmlElement node = document.CreateElement("COLORS");
            document.AppendChild(node);
            RedToGreenOnFcd().Save(node);

            GradientColorChooser loaded = new GradientColorChooser();
            int changes = 0;
            // The handler counts OnChange events, and the test expects Load to raise exactly one.
            loaded.OnChange += delegate { changes++; };
            loaded.Load(node);
            RowData row = new RowData();
            // -3.0 lies below the bottom stop, so red here shows that both stops survived the
            // round trip.
            row.Data["c_FCD"] = -3.0;
            Assert.Equal("FCD", loaded.FieldInternalCode);
            Assert.Equal(Color.Red.ToArgb(), loaded.GetColors(row).Value.BackGround.ToArgb());
            Assert.Equal(1, changes);
        }
    }
}
