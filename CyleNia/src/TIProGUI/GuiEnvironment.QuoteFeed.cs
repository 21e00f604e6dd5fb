
namespace CyleNia.TIProGUI
{
    /// <summary>
    /// One quote feed shared by the windows that show live prices.
    /// </summary>
    public static partial class GuiEnvironment
    {
        private static QuoteFeedManager _quoteFeedManager;
        /// <summary>Made when first used, so that loading GuiEnvironment builds nothing else.</summary>
        public static QuoteFeedManager QuoteFeedManager
        {
            get { return _quoteFeedManager ?? (_quoteFeedManager = new QuoteFeedManager()); }
        }
    }
}
