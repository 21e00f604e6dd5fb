using System.Drawing;

namespace BrokerInterfaceAlpaca.Properties
{
    /// <summary>
    /// The plug-in's images. The first commit has none of the pictures, so each is a blank
    /// placeholder of the toolbar size.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap settings { get { return blank(); } }
        internal static Bitmap alpaca { get { return blank(); } }
        internal static Bitmap alpaca_paper { get { return blank(); } }
        internal static Bitmap connected { get { return blank(); } }
        internal static Bitmap disconnected { get { return blank(); } }

        private static Bitmap blank()
        {
            return new Bitmap(16, 16);
        }
    }
}
