using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using CyleNia.XML;
using EvvoTia;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// A Robot widget in a window of its own (Robot.AddWidgetToForm). The window saves its
    /// widget with the layout and comes back from it.
    /// </summary>
    public class FormWithSingleControl : Form, ISaveLayout
    {
        public const string FORM_TYPE = "ROBOT_WIDGET";
        private static readonly WindowIconCache _windowIconCache = new WindowIconCache("ROBOT");

        private Control _control;

        public FormWithSingleControl(BrokerManagerWidget widgetType, Control control)
        {
            WidgetType = widgetType;
            _control = control;
            if (_control != null)
            {
                _control.Dock = DockStyle.Fill;
                Controls.Add(_control);
                Text = string.IsNullOrEmpty(_control.Text) ? widgetType.ToString() : _control.Text;
            }
            _windowIconCache.SetIcon(this);
            FormClosed += delegate
            {
                ICleanup cleanup = _control as ICleanup;
                if (cleanup != null)
                    cleanup.Cleanup();
            };
        }

        public BrokerManagerWidget WidgetType { get; private set; }

        public Control TheControl
        {
            get { return _control; }
        }

        public WindowIconCache WindowIconCache
        {
            get { return _windowIconCache; }
        }

        public bool Pinned { get; set; }

        public void SaveLayout(XmlNode parent)
        {
            XmlNode description = LayoutManager.SaveBase(parent, this, FORM_TYPE);
            description.SetProperty("WIDGET_TYPE", WidgetType);
            description.SetProperty("PINNED", Pinned);
            IRobotSaveable saveable = _control as IRobotSaveable;
            if (saveable != null)
                saveable.Save(description.NewNode("CONTROL"));
        }

        /// <summary>
        /// A saved widget window comes back with its widget, which joins the open Robot's data
        /// (RobotUtils.FindExistingRobotForm) when there is one.
        /// </summary>
        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, delegate (XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID)
            {
                BrokerManagerWidget widgetType = description.PropertyEnum("WIDGET_TYPE", BrokerManagerWidget.Positions);
                Robot robot = RobotUtils.FindExistingRobotForm();
                if (robot != null)
                {
                    robot.StartWidget(widgetType, BrokerManagerWidgetStartType.Window);
                    return;
                }
                var connectionMaster = GuiEnvironment.FindConnectionMaster(description.Property("CONNECTION", ""));
                if (connectionMaster == null)
                    return;
                Control control = WidgetFactory.Create(widgetType, connectionMaster, description.Node("CONTROL"));
                if (control == null)
                    return;
                FormWithSingleControl form = new FormWithSingleControl(widgetType, control);
                form.Pinned = description.Property("PINNED", false);
                LayoutManager.RestoreBase(description, form, ignorePosition, cascadePosition);
                form.Show();
            });
        }
    }
}
