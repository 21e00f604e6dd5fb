/*
 * Hosts one Robot widget that fills this panel, and stores it by widget type. Save writes a
 * CONTROL node holding WIDGET_TYPE, and lets the widget add its own settings when it implements
 * IRobotSaveable. Restore drops the current widget and builds a new one of WidgetType through
 * WidgetFactory.
 */
using System.Windows.Forms;
using System.Xml;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;
using EvvoTia;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// One Robot widget docked as a document of the Robot's dock panel (Robot.AddTab). It knows
    /// its widget type so it can save and rebuild the widget.
    /// </summary>
    public class TITabPageWithSingleControl : Panel
    {
        private Control _control;
        private readonly IConnectionMaster _connectionMaster;

        public TITabPageWithSingleControl(BrokerManagerWidget widgetType, Control control, IConnectionMaster connectionMaster)
        {
            WidgetType = widgetType;
            _connectionMaster = connectionMaster;
            SetControl(control);
        }

        public BrokerManagerWidget WidgetType { get; set; }

        public Control TheControl
        {
            get { return _control; }
        }

        private void SetControl(Control control)
        {
            _control = control;
            Controls.Clear();
            if (_control == null)
                return;
            _control.Dock = DockStyle.Fill;
            Controls.Add(_control);
            // When the widget has no text, the tab title falls back to the widget type's name.
            Text = string.IsNullOrEmpty(_control.Text) ? WidgetType.ToString() : _control.Text;
        }

        public void Save(XmlNode destination)
        {
            XmlNode myNode = destination.NewNode("CONTROL");
            myNode.SetProperty("WIDGET_TYPE", WidgetType);
            IRobotSaveable saveable = _control as IRobotSaveable;
            if (saveable != null)
                saveable.Save(myNode);
        }

        public void Restore(XmlNode source)
        {
            // The source should be the CONTROL node that Save wrote, since the widget saved its
            // settings into that node. WidgetType is not read back from the node, so it must
            // already be set.
            SetControl(WidgetFactory.Create(WidgetType, _connectionMaster, source));
        }
    }
}
