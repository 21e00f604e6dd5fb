
namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The icon of windows that have none of their own.
    /// </summary>
    public static partial class GuiEnvironment
    {
        public static WindowIconCache DefaultIcon = new WindowIconCache();
    }
}
