namespace CyleNia.TIProGUI.TradeTicket
{
    // The backend a ticket uses when none is passed in.
    public static class TradingBackend
    {
        /// <summary>
        /// May be null; it is read only when a ticket is first opened.
        /// </summary>
        public static ITradingBackend Current { get; set; }
    }
}
