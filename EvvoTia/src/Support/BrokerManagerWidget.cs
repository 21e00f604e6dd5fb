namespace EvvoTia
{
    /// <summary>
    /// The windows the Robot can open (Robot.StartWidget).
    /// </summary>
    public enum BrokerManagerWidget
    {
        Orders,
        Accounts,
        Executions,
        Messages,
        MoneyMachineMessages,
        MoneyMachineTreemapChart,
        Summary,
        Positions,
        Strategies,
        Holly,
        Calendar,
        Performance,
        DailyProfitLossSummaryChart,
        DailyProfitLossDetailChart
    }

    /// <summary>
    /// Whether a widget opens in a window of its own or as a tab of the Robot.
    /// </summary>
    public enum BrokerManagerWidgetStartType
    {
        Tab,
        Window
    }

    /// <summary>
    /// A widget that keeps its settings in the Robot's layout.
    /// </summary>
    public interface IRobotSaveable
    {
        void Save(System.Xml.XmlNode destination);
        void Restore(System.Xml.XmlNode source);
    }
}
