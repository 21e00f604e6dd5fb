
namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The icon of windows that have none of their own.
    /// </summary>
    public static partial class GuiEnvironment
    {
        private static WindowIconCache _defaultIcon;
        /// <summary>Made when first used, so that loading GuiEnvironment builds nothing else.</summary>
        public static WindowIconCache DefaultIcon
        {
            get { return _defaultIcon ?? (_defaultIcon = new WindowIconCache()); }
        }
    }
}
