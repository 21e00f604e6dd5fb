/*
 * Hosts one control that fills a tab page and gives the tab its caption from the control's Text.
 * Save writes a CONTROL node with the widget type and lets the control add its own settings when
 * it implements IRobotSaveable. Restore builds a new control for the stored widget type, restores
 * it from the given XML node and keeps it as the only child. RemoveTabFromParent detaches a page
 * from its TabControl and disposes it.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using CyleNia.XML;

namespace EvvoTia
{
    public class TabPageWithSingleControl : TabPage
    {
        /// <summary>
        /// The child whose Text becomes the caption and whose settings Save writes.
        /// </summary>
        private Control _control;
        private BrokerManagerWidget _widgetType;
        /// <summary>
        /// Passed to each grid that Restore builds; the treemap control is created without it.
        /// </summary>
        private CyleNia.ZenbeLio.Interfaces.IConnectionMaster _connectionMaster;

        public Control TheControl
        {
            get
            {
                return _control;
            }
        }
        public BrokerManagerWidget WidgetType
        {
            get
            {
                return _widgetType;
            }
            set
            {
                _widgetType = value;
            }
        }
        /// <summary>
        /// The control must not be null: it is docked, added and read for the caption straight
        /// away.
        /// </summary>
        public TabPageWithSingleControl(BrokerManagerWidget widgetType, Control control, CyleNia.ZenbeLio.Interfaces.IConnectionMaster connectionMaster)
        {
            _widgetType = widgetType;
            _connectionMaster = connectionMaster;

            _control = control;
            _control.Dock = DockStyle.Fill;
            this.Controls.Add(control);
            this.Text = _control.Text;
        }

        /// <summary>
        /// Acts only when no control is tracked; otherwise the call is ignored and the existing
        /// child stays.
        /// </summary>
        public void AddControl(Control control)
        {
            if (_control == null)
            {
                _control = control;
                _control.Dock = DockStyle.Fill;
                this.Controls.Clear();
                this.Controls.Add(control);
                this.Text = control.Text;
            }
        }

        /// <summary>
        /// Adds a new child for the widget type after any existing children and restores it from
        /// source; a widget type not listed adds nothing, so the current child stays.
        /// </summary>
        public void Restore(XmlNode source)
        {
                if (_widgetType == BrokerManagerWidget.Positions)
                {
                    PositionsGrid grid = new PositionsGrid(_connectionMaster);
                    grid.Dock = DockStyle.Fill;
                    grid.Restore(source);
                    this.Controls.Add(grid);
                }
                else if (_widgetType == BrokerManagerWidget.Summary)
                {
                    TradingSummary grid = new TradingSummary(_connectionMaster);
                    grid.Dock = DockStyle.Fill;
                    grid.Restore(source);
                    this.Controls.Add(grid);
                }
                else if (_widgetType == BrokerManagerWidget.Accounts)
                {
                    AccountsGrid grid = new AccountsGrid(_connectionMaster);
                    grid.Dock = DockStyle.Fill;
                    grid.Restore(source);
                    this.Controls.Add(grid);
                }
                else if (_widgetType == BrokerManagerWidget.Executions)
                {
                    ExecutionsGrid grid = new ExecutionsGrid(_connectionMaster);
                    grid.Dock = DockStyle.Fill;
                    grid.Restore(source);
                    this.Controls.Add(grid);
                }
                else if (_widgetType == BrokerManagerWidget.Messages)
                {
                    MessagesGrid grid = new MessagesGrid(_connectionMaster);
                    grid.Dock = DockStyle.Fill;
                    grid.Restore(source);
                    this.Controls.Add(grid);
                }
                else if (_widgetType == BrokerManagerWidget.MoneyMachineMessages)
                {
                    MoneyMachineMessagesGrid grid = new MoneyMachineMessagesGrid(_connectionMaster);
                    grid.Dock = DockStyle.Fill;
                    grid.Restore(source);
                    this.Controls.Add(grid);
                }
                else if (_widgetType == BrokerManagerWidget.MoneyMachineTreemapChart)
                {
                    ChromiumTreemapControl control = new ChromiumTreemapControl();
                    control.Dock = DockStyle.Fill;
                    control.Restore(source);
                    this.Controls.Add(control);
                }
                else if (_widgetType == BrokerManagerWidget.Orders)
                {
                    OrdersGrid grid = new OrdersGrid(_connectionMaster);
                    grid.Dock = DockStyle.Fill;
                    grid.Restore(source);
                    this.Controls.Add(grid);
                }
                else if (_widgetType == BrokerManagerWidget.Strategies)
                {
                    StrategyGrid stratGrid = new StrategyGrid(_connectionMaster);
                    stratGrid.Dock = DockStyle.Fill;
                    stratGrid.Restore(source);
                    this.Controls.Add(stratGrid);
                }

            // The last child becomes the tracked control and supplies the tab caption; older children are removed.
            if (this.Controls.Count > 0)
            {
                _control = this.Controls[this.Controls.Count - 1];
                // Removing index 0 repeatedly drops the constructor's control and any other
                // earlier children; for example, with three children, two removals leave only the
                // newest.
                while (this.Controls.Count > 1)
                {
                    this.Controls.RemoveAt(0);
                }
                this.Text = _control.Text;
            }
        }
        /// <summary>
        /// Always writes the CONTROL node and widget type, even when the control saves nothing of
        /// its own.
        /// </summary>
        public void Save(XmlNode destination)
        {
            XmlNode myNode = XmlHelper.NewNode(destination, "CONTROL");
            XmlHelper.SetProperty(myNode, "WIDGET_TYPE", WidgetType);
            if (_control != null)
            {
                if (_control is IRobotSaveable)
                {
                    ((IRobotSaveable)_control).Save(myNode);
                }
            }
        }

        /// <summary>
        /// Does nothing unless parent is a tab page of this type inside a TabControl. It hides the
        /// TabControl once its last page is gone, then disposes the page together with its child
        /// control.
        /// </summary>
        public static void RemoveTabFromParent(Control parent)
        {
            if (parent is TabPageWithSingleControl)
            {
                TabPageWithSingleControl control = (TabPageWithSingleControl)parent;
                if (control.Parent is TabControl)
                {
                    TabControl tabControl = (TabControl)control.Parent;
                    tabControl.TabPages.Remove(control);
                    if (tabControl.TabPages.Count == 0)
                    {
                        tabControl.Visible = false;
                    }
                    control.Dispose();
                }
            }
        }
    }
}
