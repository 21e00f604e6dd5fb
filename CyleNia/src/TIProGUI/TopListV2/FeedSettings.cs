/*
 * Holds one window's treemap and scatter choices and writes them to, or reads them from, the
 * window's saved layout description. Save writes nothing when IsDefault holds; otherwise it writes
 * only what differs from a blank setting. Load reads each key with a false or empty fallback, so a
 * description without these keys loads as the default settings. The smallest-tile choice is stored
 * as its enum name: Parse turns that text back into a value, and MinTile turns the value into a
 * width and height.
 */
using System;
using System.Windows;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI.TopListV2
{
    /// <summary>The smallest tile size each setting allows, and reading that setting back from text.</summary>
    public static class TreemapSmallestBoxes
    {
        /// <summary>
        /// Off gives a zero size. Small and Large give fixed sizes, and the default branch gives
        /// Medium's size for Medium or any other value. The sizes grow in the order Small, Medium,
        /// Large.
        /// </summary>
        public static Size MinTile(TreemapSmallest smallest)
        {
            switch (smallest)
            {
                case TreemapSmallest.Off:
                    return new Size(0.0, 0.0);
                case TreemapSmallest.Small:
                    return new Size(54.0, 34.0);
                case TreemapSmallest.Large:
                    return new Size(96.0, 58.0);
                default:
                    return new Size(72.0, 44.0);
            }
        }
        /// <summary>
        /// Falls back to Medium for null, empty or any text that isn't a defined name, so a bad
        /// saved value never throws. The name check is case-sensitive: "Large" gives Large, but
        /// "large" gives Medium. Returns the chosen value's name, for example "Medium" for an empty
        /// input.
        /// </summary>
        public static string Parse(string text, out TreemapSmallest smallest)
        {
            smallest = TreemapSmallest.Medium;
            if (!string.IsNullOrEmpty(text) && Enum.IsDefined(typeof(TreemapSmallest), text))
                smallest = (TreemapSmallest)Enum.Parse(typeof(TreemapSmallest), text);
            return smallest.ToString();
        }
    }

    /// <summary>One window's treemap and scatter choices, as saved with its layout.</summary>
    public sealed class TreemapSettings
    {
        public bool On { get; set; }
        public string SizeColumn { get; set; }
        public TreemapSmallest Smallest { get; set; } = TreemapSmallest.Medium;
        public bool ThreeD { get; set; }
        public bool Scatter { get; set; }
        public string ScatterX { get; set; }
        public string ScatterY { get; set; }
        public string ScatterColor { get; set; }

        /// <summary>
        /// Strings are shared, which is harmless because C# strings are immutable, so changing the
        /// copy never changes this instance.
        /// </summary>
        public TreemapSettings Copy()
        {
            return new TreemapSettings
            {
                On = On,
                SizeColumn = SizeColumn,
                Smallest = Smallest,
                ThreeD = ThreeD,
                Scatter = Scatter,
                ScatterX = ScatterX,
                ScatterY = ScatterY,
                ScatterColor = ScatterColor
            };
        }

        /// <summary>
        /// True only when both flags and Scatter are off, Smallest is Medium and every column name
        /// is null or empty. Save relies on this to leave a default window's description without
        /// any of these keys.
        /// </summary>
        public bool IsDefault
        {
            get
            {
                return !On && string.IsNullOrEmpty(SizeColumn) && Smallest == TreemapSmallest.Medium && !ThreeD
                    && !Scatter && string.IsNullOrEmpty(ScatterX) && string.IsNullOrEmpty(ScatterY)
                    && string.IsNullOrEmpty(ScatterColor);
            }
        }

        /// <summary>
        /// TREEMAP and TREEMAP_SMALLEST are written whenever anything differs from default, and
        /// every other key only when it is set. A cleared property is simply not written; this
        /// method removes nothing from description.
        /// </summary>
        public void Save(XmlNode description)
        {
            if (IsDefault)
                return;
            XmlHelper.SetProperty(description, "TREEMAP", On.ToString());
            if (!string.IsNullOrEmpty(SizeColumn))
                XmlHelper.SetProperty(description, "TREEMAP_SIZE_BY", SizeColumn);
            XmlHelper.SetProperty(description, "TREEMAP_SMALLEST", Smallest.ToString());
            if (ThreeD)
                XmlHelper.SetProperty(description, "TREEMAP_3D", true.ToString());
            if (Scatter)
                XmlHelper.SetProperty(description, "TREEMAP_SCATTER", true.ToString());
            if (!string.IsNullOrEmpty(ScatterX))
                XmlHelper.SetProperty(description, "SCATTER_X", ScatterX);
            if (!string.IsNullOrEmpty(ScatterY))
                XmlHelper.SetProperty(description, "SCATTER_Y", ScatterY);
            if (!string.IsNullOrEmpty(ScatterColor))
                XmlHelper.SetProperty(description, "SCATTER_COLOR", ScatterColor);
        }

        /// <summary>
        /// Empty strings read from description are left as null rather than stored as "", so a
        /// loaded blank setting still counts as default for IsDefault and Save.
        /// </summary>
        public static TreemapSettings Load(XmlNode description)
        {
            TreemapSettings settings = new TreemapSettings
            {
                On = XmlHelper.Property(description, "TREEMAP", false),
                ThreeD = XmlHelper.Property(description, "TREEMAP_3D", false)
            };
            string sizeBy = XmlHelper.Property(description, "TREEMAP_SIZE_BY", "");
            if (!string.IsNullOrEmpty(sizeBy))
                settings.SizeColumn = sizeBy;
            // An unknown or missing name becomes Medium inside Parse. Its returned name isn't
            // needed here and is discarded.
            TreemapSmallestBoxes.Parse(XmlHelper.Property(description, "TREEMAP_SMALLEST", ""), out TreemapSmallest smallest);
            settings.Smallest = smallest;
            settings.Scatter = XmlHelper.Property(description, "TREEMAP_SCATTER", false);
            string x = XmlHelper.Property(description, "SCATTER_X", "");
            string y = XmlHelper.Property(description, "SCATTER_Y", "");
            string color = XmlHelper.Property(description, "SCATTER_COLOR", "");
            if (!string.IsNullOrEmpty(x))
                settings.ScatterX = x;
            if (!string.IsNullOrEmpty(y))
                settings.ScatterY = y;
            if (!string.IsNullOrEmpty(color))
                settings.ScatterColor = color;
            return settings;
        }
    }
}
