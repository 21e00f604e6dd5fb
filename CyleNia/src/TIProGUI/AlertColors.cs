using System.Drawing;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The row colors of a classic alert window: text and background for bullish, bearish and
    /// neutral alerts. Saved as a child node of the window's layout.
    /// </summary>
    public class AlertColors
    {
        public Color BullishFg { get; set; }
        public Color BullishBg { get; set; }
        public Color BearishFg { get; set; }
        public Color BearishBg { get; set; }
        public Color NeutralFg { get; set; }
        public Color NeutralBg { get; set; }

        /// <summary>
        /// A new set with the classic colors: black text on green, pink and blue.
        /// </summary>
        public static AlertColors Default
        {
            get
            {
                return new AlertColors
                {
                    BullishFg = Color.Black,
                    BullishBg = Color.Lime,
                    BearishFg = Color.Black,
                    BearishBg = Color.FromArgb(255, 128, 128),
                    NeutralFg = Color.Black,
                    NeutralBg = Color.FromArgb(128, 128, 255),
                };
            }
        }

        public AlertColors Clone()
        {
            return (AlertColors)MemberwiseClone();
        }

        /// <summary>
        /// Writes the colors as a new child of parent named name.
        /// </summary>
        public void Save(XmlNode parent, string name)
        {
            XmlNode node = XmlHelper.NewNode(parent, name);
            XmlHelper.SetProperty(node, "BULLISH_FG", BullishFg);
            XmlHelper.SetProperty(node, "BULLISH_BG", BullishBg);
            XmlHelper.SetProperty(node, "BEARISH_FG", BearishFg);
            XmlHelper.SetProperty(node, "BEARISH_BG", BearishBg);
            XmlHelper.SetProperty(node, "NEUTRAL_FG", NeutralFg);
            XmlHelper.SetProperty(node, "NEUTRAL_BG", NeutralBg);
        }

        /// <summary>
        /// Reads what Save wrote; a missing node or color gives the default.
        /// </summary>
        public static AlertColors Load(XmlNode node)
        {
            AlertColors colors = Default;
            if (node == null)
                return colors;
            colors.BullishFg = XmlHelper.Property(node, "BULLISH_FG", colors.BullishFg);
            colors.BullishBg = XmlHelper.Property(node, "BULLISH_BG", colors.BullishBg);
            colors.BearishFg = XmlHelper.Property(node, "BEARISH_FG", colors.BearishFg);
            colors.BearishBg = XmlHelper.Property(node, "BEARISH_BG", colors.BearishBg);
            colors.NeutralFg = XmlHelper.Property(node, "NEUTRAL_FG", colors.NeutralFg);
            colors.NeutralBg = XmlHelper.Property(node, "NEUTRAL_BG", colors.NeutralBg);
            return colors;
        }
    }
}
