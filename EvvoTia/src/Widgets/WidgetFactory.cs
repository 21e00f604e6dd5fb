using System.Windows.Forms;
using System.Xml;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;

namespace EvvoTia
{
    /// <summary>
    /// Builds a Robot widget from a saved layout node, the way TabPageWithSingleControl.Restore
    /// does, for the hosts that come back from a layout (FormWithSingleControl and
    /// TITabPageWithSingleControl). Null for a widget type that keeps no layout.
    /// </summary>
    public static class WidgetFactory
    {
        public static Control Create(BrokerManagerWidget widgetType, IConnectionMaster connectionMaster, XmlNode source)
        {
            Control control = null;
            switch (widgetType)
            {
                case BrokerManagerWidget.Positions: control = new PositionsGrid(connectionMaster); break;
                case BrokerManagerWidget.Summary: control = new TradingSummary(connectionMaster); break;
                case BrokerManagerWidget.Accounts: control = new AccountsGrid(connectionMaster); break;
                case BrokerManagerWidget.Executions: control = new ExecutionsGrid(connectionMaster); break;
                case BrokerManagerWidget.Messages: control = new MessagesGrid(connectionMaster); break;
                case BrokerManagerWidget.MoneyMachineMessages: control = new MoneyMachineMessagesGrid(connectionMaster); break;
                case BrokerManagerWidget.MoneyMachineTreemapChart: control = new ChromiumTreemapControl(); break;
                case BrokerManagerWidget.Orders: control = new OrdersGrid(connectionMaster); break;
                case BrokerManagerWidget.Strategies: control = new StrategyGrid(connectionMaster); break;
            }
            IRobotSaveable saveable = control as IRobotSaveable;
            if (saveable != null && source != null)
                saveable.Restore(source);
            return control;
        }
    }
}
