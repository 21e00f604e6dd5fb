using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The classic Channel Bar page. Docks look for it by type and by the Name "ChannelBarForm"
    /// (MainDockForm keeps at most one and reuses it); the focused dock's page is the program's one.
    /// </summary>
    public class ChannelBarForm : Form
    {
        private static ChannelBarForm _instance;

        public ChannelBarForm()
        {
            Name = "ChannelBarForm";
            Text = "Channel Bar";
            Icon = GuiEnvironment.Icon;
        }

        /// <summary>Whether the page sits in a dock rather than floating.</summary>
        public bool Docked { get; set; }

        public static void SetInstance(ChannelBarForm channelBarForm)
        {
            _instance = channelBarForm;
        }
    }
}
