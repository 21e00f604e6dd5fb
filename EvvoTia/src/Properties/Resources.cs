using System.Drawing;

namespace EvvoTia.Properties
{
    /// <summary>
    /// The extension's images. The first commit has none of the pictures, so each is a blank
    /// placeholder of the menu size.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap mm_icon { get { return blank(); } }
        internal static Bitmap paper { get { return blank(); } }
        internal static Bitmap connected { get { return blank(); } }
        internal static Bitmap disconnected { get { return blank(); } }
        internal static Bitmap settings { get { return blank(); } }

        private static Bitmap blank()
        {
            return new Bitmap(16, 16);
        }
    }
}
