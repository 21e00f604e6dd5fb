/*
 * Maps a service identifier to the name shown to the user, by exact, case-sensitive match.
 */
namespace CyleNia.TIProGUI.AssistantV2
{
    // What a service name is called to the person using it. Unknown - or null, or empty - gives
    // nothing.
    public static class AssistantServiceNames
    {
        public static string Friendly(string service)
        {
            switch (service)
            {
                case "ai-alerts-assistant": return "Alerts and Top Lists";
                case "money-machine-assistant": return "Money Machine";
                case "gpt-service": return "CyleNia help";
                // Both chart services show as "Chart". Another casing, such as
                // "AI-Chart-Assistant", falls to the default case and gives null.
                case "ai-chart-assistant":
                case "ai-open-symbol-chart-assistant": return "Chart";
                case "ai-chart-analysis-assistant": return "Chart analysis";
                case "ai-chart-pricealert-assistant": return "Price alert";
                case "ai-compare-count-assistant": return "Compare Count";
                case "ai-compare-count-market-snapshot-assistant": return "Market snapshot";
                default: return null;
            }
        }
    }
}
