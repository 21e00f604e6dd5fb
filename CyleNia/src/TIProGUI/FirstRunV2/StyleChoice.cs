namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>One answer to "how do you trade?" on the welcome card.</summary>
    public sealed class StyleChoice
    {
        public StyleChoice(TradingStyle style, string title, string detail)
        {
            Style = style;
            Title = title;
            Detail = detail;
        }

        public TradingStyle Style { get; }
        public string Title { get; }
        public string Detail { get; }
    }
}
