/*
 * Declares the callback signatures an AIStrategy uses to report a loaded cloud link, finished
 * history, new alert rows and new trades.
 */
namespace CyleNia.TIProGUI.AI
{
    public delegate void CloudLinkLoadedHandler(AIStrategy strategy);
    public delegate void HistoryCompleteHandler(AIStrategy strategy);
    public delegate void NewAlertHandler(CyleNia.MiscSupport.RowData rowData, AIStrategy strategy);
    public delegate void NewStrategyTradeHandler(StrategyTrade trade, AIStrategy strategy);
}
