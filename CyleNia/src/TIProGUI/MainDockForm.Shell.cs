using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// What the v2 dock (DockWindowV2) builds on: its look, its link colour, the panel itself,
    /// the hook after a window is added, and the channel-bar commands of the system menu.
    /// </summary>
    public partial class MainDockForm
    {
        /// <summary>The classic dock; the v2 dock answers Modern. Layouts store it to rebuild the right kind.</summary>
        public virtual DockLook Look
        {
            get { return DockLook.Classic; }
        }

        /// <summary>
        /// The colour that windows on the dock's own link channel wear. A classic dock has no
        /// colour of its own and keeps the default; the v2 dock lets the user pick one.
        /// </summary>
        public virtual string DockLinkColorName
        {
            get { return DockV2.DockLinkColors.Default; }
        }

        /// <summary>The dock panel that holds the windows.</summary>
        public DockPanel DockPanelControl
        {
            get { return dockPanel; }
        }

        /// <summary>Called at the end of AddChildForm, once the window sits in the dock.</summary>
        protected virtual void OnChildFormAdded(Form childForm)
        {
        }

        /// <summary>The "Edit Custom Channels" command of the system menu.</summary>
        public void EditCustomChannels()
        {
            using (CustomChannelList customChannelList = new CustomChannelList())
            {
                customChannelList.ShowDialog();
            }
        }

        /// <summary>The "Channel Descriptions" command of the system menu: opens the page named in the settings.</summary>
        public void ShowChannelDescriptions()
        {
            if (!string.IsNullOrEmpty(GuiEnvironment.ChannelDescriptionsLink))
            {
                System.Diagnostics.Process.Start(GuiEnvironment.ChannelDescriptionsLink);
            }
        }
    }
}
