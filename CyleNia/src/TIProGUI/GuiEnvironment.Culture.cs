
namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The language the phrases are shown in; windows follow its CultureChanged.
    /// </summary>
    public static partial class GuiEnvironment
    {
        private static CultureManager _cultureManager;
        /// <summary>Made when first used, so that loading GuiEnvironment builds nothing else.</summary>
        public static CultureManager CultureManager
        {
            get { return _cultureManager ?? (_cultureManager = new CultureManager()); }
        }
    }
}
