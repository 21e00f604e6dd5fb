
namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The language the phrases are shown in; windows follow its CultureChanged.
    /// </summary>
    public static partial class GuiEnvironment
    {
        public static CultureManager CultureManager = new CultureManager();
    }
}
