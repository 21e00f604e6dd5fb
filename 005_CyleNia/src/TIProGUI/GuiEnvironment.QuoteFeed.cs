
namespace CyleNia.TIProGUI
{
    /// <summary>
    /// One quote feed shared by the windows that show live prices.
    /// </summary>
    public static partial class GuiEnvironment
    {
        public static QuoteFeedManager QuoteFeedManager = new QuoteFeedManager();
    }
}
