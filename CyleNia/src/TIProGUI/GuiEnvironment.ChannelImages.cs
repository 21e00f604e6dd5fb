using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    public static partial class GuiEnvironment
    {
        private static ImageList _customChannelImageResourceList;

        /// <summary>
        /// The stock pictures a custom channel can use, keyed "ch_1", "ch_2", … as in the program's
        /// resources; the Custom Channel Editor finds a channel's picture by that key. Built once,
        /// at the pictures' own size.
        /// </summary>
        public static ImageList GetCustomChannelImageResourceList()
        {
            if (null == _customChannelImageResourceList)
            {
                ImageList list = new ImageList();
                list.ColorDepth = ColorDepth.Depth32Bit;
                for (int i = 1; ; i++)
                {
                    string key = "ch_" + i.ToString();
                    Image image = Properties.Resources.ResourceManager.GetObject(key, Properties.Resources.Culture) as Image;
                    if (null == image)
                        break;
                    if (1 == i)
                        list.ImageSize = image.Size;
                    list.Images.Add(key, image);
                }
                _customChannelImageResourceList = list;
            }
            return _customChannelImageResourceList;
        }
    }
}
