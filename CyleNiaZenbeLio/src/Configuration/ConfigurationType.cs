namespace CyleNia.ZenbeLio.Configuration
{
    /// <summary>
    /// Kind of window a configuration belongs to.
    /// </summary>
    public enum ConfigurationType
    {
        Alerts,
        TopList,
        MultiStrategy,
        // Window modes the configuration windows tell apart; the server sees them as top-list
        // requests (ConfigurationWindowManager asks with edit_config_new only for Alerts).
        Columns,
        GuiWindowsSpecificFilters,
        GuiToolsToBeCreatedFromColumns,
        AdjustableStrategy,
        SortStrategy,
        Custom,
        HighlightColor,
        Classic,
        Scanner,
        Chart,
        Grid,
        MoneyMachine,
        All,
        // Other names callers use for the same kinds.
        Alert = Alerts,
        ALERT = Alerts,
        ALERTS = Alerts,
        AlertWindow = Alerts,
        ALERT_WINDOW = Alerts,
        STREAMING_ALERTS = Alerts,
        AlertConditions = Alerts,
        AlertsFilters = Alerts,
        ALERT_FILTER = Alerts,
        FILTER = Alerts,
        Strategy = Alerts,
        LIST = Alerts,
        Scan = Alerts,
        TopLists = TopList,
        TOP_LISTS = TopList,
        TOP_LIST = TopList,
        TopListWindow = TopList,
        TopListStrategy = TopList,
        TopListSettings = TopList,
        TopListConfiguration = TopList,
        SINGLE_STOCK = TopList,
        StockRace = TopList,
        SERVER_SNAPSHOT = TopList,
        Screening = TopList,
        Multi = MultiStrategy,
        MultiConfig = MultiStrategy,
        // The custom-column chooser (a grid's own columns): one mode under these names.
        FilterColumnChooser = GuiToolsToBeCreatedFromColumns,
        AIConfig = GuiToolsToBeCreatedFromColumns,
        BUTTON = GuiToolsToBeCreatedFromColumns,
        LIMIT_ALERTS = GuiToolsToBeCreatedFromColumns
    }
}
