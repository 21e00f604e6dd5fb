namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// Which code list the panel shows.
    /// </summary>
    public enum StockPanelSet { Fundamentals, Options }
}
