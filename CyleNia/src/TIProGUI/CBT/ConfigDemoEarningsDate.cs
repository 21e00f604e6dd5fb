using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace CyleNia.TIProGUI.CBT
{
    /// <summary>
    /// The Calendar tab of the earnings date filter (EarningD): the WPF EarningsDate calendar,
    /// hosted in the WinForms tab, growing with it.
    /// </summary>
    [ToolboxItem(false)]
    public class ConfigDemoEarningsDate : UserControl, IChild
    {
        /// <summary>The tab's height the calendar is drawn for; taller tabs grow it.</summary>
        private const int DEFAULT_TAB_HEIGHT = 537;

        private readonly EarningsDate _calendar;

        public ConfigDemoEarningsDate(IContainer container)
        {
            _calendar = new EarningsDate();
            ElementHost host = new ElementHost { Dock = DockStyle.Fill, Child = _calendar };
            Controls.Add(host);
            _calendar.setContainer(container);
            // The calendar takes most of the height; the rest is its labels.
            Resize += delegate { _calendar.resizeWPFElements(Height, 0.85, DEFAULT_TAB_HEIGHT); };
        }

        string IChild.Name { get { return "Calendar"; } }
        Control IChild.Body { get { return this; } }
        bool IChild.CanShowExample { get { return false; } }
        void IChild.OnShow() { }
    }
}
