/*
 * Holds a signal's trade and outcome with a screen rectangle for each mark; each rectangle stays
 * Rect.Empty until it is assigned.
 */
namespace CyleNia.TIProGUI.ChartV2
{
    public sealed class AiSignalHit
    {
        public AiTrade Trade;
        public AiSignalOutcome Outcome;
        public System.Windows.Rect Entry = System.Windows.Rect.Empty;
        public System.Windows.Rect Now = System.Windows.Rect.Empty;
        public System.Windows.Rect Max = System.Windows.Rect.Empty;
        public System.Windows.Rect Stop = System.Windows.Rect.Empty;
        public System.Windows.Rect Saved = System.Windows.Rect.Empty;
    }
}
